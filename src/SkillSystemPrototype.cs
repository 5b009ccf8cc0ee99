/*
 * Holds the skill system's tuning as a Unity ScriptableObject asset: cost tables per tier, numeric
 * parameters per skill, default Subtype masks and description strings for each skill, and one
 * SkillTree per campaign side and general type, plus three bonus-mission trees. Almost everything
 * is public serialized data edited on the asset, and the only logic is lookup. Callers reach the
 * asset through the static instance property, which reads it off the PlayerProfile, pick a tree
 * with GetSkillTree or GetBonusMissionSkillTree, then list that tree's filled slots with
 * GetBaseSkills or GetAllSkills. Both tree lookups log an error and return null when nothing
 * matches.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Global skill tree system data. 
/// </summary>
public class SkillSystemPrototype : ScriptableObject
{
    /// <summary>
    /// One whole-number cost for each of six tiers, tier1Cost to tier6Cost. The class is marked
    /// Serializable so Unity stores it inside the asset and shows it in the inspector. The same
    /// shape is reused for the base game and for addons 1, 3 and 4 in the fields further down.
    /// </summary>
    [Serializable]
    public class SkillCostTable
    {
        public int tier1Cost;
        public int tier2Cost;
        public int tier3Cost;
        public int tier4Cost;
        public int tier5Cost;
        public int tier6Cost;
    }

    /// <summary>
    /// Parameters for the Repair skill, with units given by the tooltips. With the defaults, 4
    /// units of repair are applied per 1-second repair time, at a part cost of 5. The percent
    /// threshold is a whole number, so 50 means 50% hp.
    /// </summary>
    [Serializable]
    public class Repair
    {
        [Tooltip("% hp")]
        public int repairThreshold = 50;
        [Tooltip("Sec")]
        public float repairTime = 1f;
        [Tooltip("Amount of repair per repair time")]
        public float repairAmount = 4f;
        [Tooltip("Amount of repair part cost")]
        public float repairCost = 5;
    }

    /// <summary>
    /// Unity's serialized values on the asset replace these field initializers, so the defaults
    /// here only seed new assets or newly added fields. Percent fields hold whole numbers, such as
    /// 20 for 20%, not fractions like 0.2. Fields without a tooltip state no unit in this class.
    /// </summary>
    [Serializable]
    public class SkillParams
    {
        [Tooltip("%")]
        public int infantryTrainingAimBonus = 20;
        [Tooltip("%")]
        public int infantryTrainingTrackBonus = 20;
        [Tooltip("%")]
        public int extraMagazine = 20;
        [Tooltip("%")]
        public int armyTelemeter = 50;
        [Tooltip("%")]
        public int precisionAttack = 50;
        [Tooltip("%")]
        public int fastLoading = 20;
        [Tooltip("%")]
        public int firePower = 20;
        [Tooltip("m")]
        public float periscopeSightRange = 38;
        [Tooltip("m")]
        public float outsideCrewSightRange = 38;
        [Tooltip("m")]
        public int binocularsExtraRange = 20;
        [Tooltip("sec after stop")]
        public int binocularsTime = 2;
        [Tooltip("reveal cloak")]
        public bool binocularsRevealCloak = true;
        /// <summary>
        /// Per its tooltip, this value is added to the base speed in KPH rather than multiplying
        /// it. With the default, a base speed of 20 becomes 24.
        /// </summary>
        [Tooltip("base speed + extra KPH")]
        public float sprintExtraMoveSpeed = 4f;
        public float scatterExtraMoveSpeed = 4.5f;
        /// <summary>
        /// These two are factors rather than offsets. At the default 0.75, a base value of 4
        /// becomes 3.
        /// </summary>
        public float highQualityFuelTurnRadiusMultiplier = 0.75f;
        public float highQualityFuelTimeToFullSpeedMultiplier = 0.75f;
        [Tooltip("sec")]
        public int smokeGrenadeTime = 10;
        [Tooltip("sec")]
        public int satchelChargeCountDownTime = 10;
        [Tooltip("sec")]
        public int satchelChargeEquipCount;
        public float ramDamageMultiplier = 0.5f;
        /// <summary>
        /// The repair-kit duration and delay, and the self-destruction time, default to 0 here, so
        /// any non-zero behaviour comes only from the values stored on the asset.
        /// </summary>
        [Tooltip("sec")]
        public float repairKitUseDuration = 0;
        [Tooltip("sec")]
        public float repairKitAIUseDelay = 0;
        [Tooltip("sec")]
        public float selfDestructionTime = 0;
        [Tooltip("%")]
        public int medkitExtraHP = 50;
        /// <summary>
        /// One number applied to each item type named in the tooltip. With the default of 1, every
        /// listed item type gains one extra.
        /// </summary>
        [Tooltip("extra grenade, tnt, at, mine, smoke count")]
        public int backpack = 1;
        [Tooltip("%")]
        public float smokeGrenadeUsageHPThreshold = 0;
        [Tooltip("sec")]
        public float smokeGrenadeUsageCooldown = 0;
        [Tooltip("Number of military shovel received from Dig in skill (per infantry units)")]
        public int militaryShovelEquipCount;

        [Tooltip("%")]
        public int emergencySuppliesAmmo = 50;
        [Tooltip("%")]
        public int emergencySuppliesFuel = 50;
        [Tooltip("%")]
        public int extraShield2HP = 50;
        [Tooltip("%")]
        public int battlefieldPillagerChance = 50;
        [Tooltip("%")]
        public int battlefieldPillagerCriticalDamageHPLimit = 20;
        [Tooltip("Sec")]
        public float battlefieldPillagerTempInvulnerableTimer = 2;
        [Tooltip("%")]
        public int advancedCombustionBonusTime = 50;
        [Tooltip("%")]
        public int supportGunnerFastLoading = 50;
    }

    /// <summary>
    /// Parameters grouped for addon 2. Per-unit mine counts live here, while most other equip
    /// counts sit at the top level of the class.
    /// </summary>
    [Serializable]
    public class Addon2SkillParams
    {
        [Tooltip("Number of mine received from SeaMine skill (per units)")]
        public int seaMineEquipCount;
        [Tooltip("%")]
        public int sufferLimitForRepairPacific = 50;
        /// <summary>
        /// repairRegenTime and repairRegenHP are read together as "y seconds per x% hp". With the
        /// defaults 5 and 1, that is 1% hp every 5 seconds.
        /// </summary>
        [Tooltip("y Sec / x% hp")]
        public float repairRegenTime = 5;
        [Tooltip("y Sec / x% hp")]
        public int repairRegenHP = 1;
        [Tooltip("%")]
        public int improvedExtraPayloadDamageIncrease = 30;
    }

    /// <summary>
    /// Parameters grouped for addon 4. They cover equip counts, a suffer limit in percent, a second
    /// backpack-style extra count, and the reinforce hp percent and time.
    /// </summary>
    [Serializable]
    public class Addon4SkillParams
    {
        [Tooltip("Number of reinforce ammo received from reinforce skill")]
        public int reinforceCount;
        [Tooltip("Number of mine received from Mine2 skill (per infantry units)")]
        public int mine2EquipCount;
        [Tooltip("Number of grenades received from Fragrenade skill (per infantry units)")]
        public int fragGrenadeEquipCount;
        [Tooltip("%")]
        public int sufferLimitForFieldMedic = 50;
        [Tooltip("extra frag grenade, tnt, at, mine, smoke count")]
        public int explosiveUpgrade2Backpack = 1;
        [Tooltip("%")]
        public int reinforceHP = 50;
        [Tooltip("Sec")]
        public float reinforceTime = 5;
    }

    /// <summary>
    /// A tree is four base slots plus five tiers of two slots each, 14 slots in all, and
    /// SkillType.Empty marks an unused slot. Both getters read every public field by reflection and
    /// cast it to SkillType. Every public field of this class must therefore stay a SkillType, or
    /// the cast throws InvalidCastException the first time a getter runs.
    /// </summary>
    [Serializable]
    public class SkillTree
    {
        public SkillType base1;
        public SkillType base2;
        public SkillType base3;
        public SkillType base4;

        public SkillType tier1Skill1;
        public SkillType tier1Skill2;

        public SkillType tier2Skill1;
        public SkillType tier2Skill2;

        public SkillType tier3Skill1;
        public SkillType tier3Skill2;
        
        public SkillType tier4Skill1;
        public SkillType tier4Skill2;
        
        public SkillType tier5Skill1;
        public SkillType tier5Skill2;

        /// <summary>
        /// Picks the slots by field name, not by position, so any field whose name starts with
        /// "base" counts as a base skill. Renaming base1 to base4 would silently drop that slot.
        /// </summary>
        public SkillType[] GetBaseSkills()
        {
            // GetFields with no arguments returns the public fields, and the order of the result
            // follows what reflection yields.
            var fields = typeof(SkillTree).GetFields();

            // For example, if base1 holds a skill A, base2 is Empty, base3 holds a skill B and
            // base4 is Empty, the result is the two entries A and B, and Empty entries never
            // appear.
            return fields.Where(f => f.Name.StartsWith("base")).
                          Select(f => (SkillType)f.GetValue(this)).
                          Where(s => s != SkillType.Empty).ToArray();
        }

        /// <summary>
        /// Returns the base slots as well as the tier slots, up to 14 entries. Duplicates are kept,
        /// so a skill set in both base1 and tier1Skill1 appears twice.
        /// </summary>
        public SkillType[] GetAllSkills()
        {
            // Same reflection read as GetBaseSkills, but with no name filter.
            var fields = typeof(SkillTree).GetFields();

            return fields.Select(field => (SkillType)field.GetValue(this)).
                          Where(skill => skill != SkillType.Empty).ToArray();
        }
    }

    /// <summary>
    /// One Subtype field per skill, each tagged with BitMask given the Subtype type. The field
    /// names and their order match SkillsDescription one for one, so a skill added to one class is
    /// normally added to the other as well.
    /// </summary>
    [Serializable]
    public class DefaultSkills
    {
        [BitMask(typeof(Subtype))]
        public Subtype Empty;
        [BitMask(typeof(Subtype))]
        public Subtype Survive;
        [BitMask(typeof(Subtype))]
        public Subtype FireExtinguiser;
        [BitMask(typeof(Subtype))]
        public Subtype PerpetumMobile;
        [BitMask(typeof(Subtype))]
        public Subtype InfantryTraining;
        [BitMask(typeof(Subtype))]
        public Subtype ExtraMagazine;
        [BitMask(typeof(Subtype))]
        public Subtype Resistance;
        [BitMask(typeof(Subtype))]
        public Subtype ArmyTelemeter;
        [BitMask(typeof(Subtype))]
        public Subtype FastLoading;
        [BitMask(typeof(Subtype))]
        public Subtype Firepower;
        [BitMask(typeof(Subtype))]
        public Subtype APCRAmmo;
        [BitMask(typeof(Subtype))]
        public Subtype ImprovedHEAmmo;
        [BitMask(typeof(Subtype))]
        public Subtype ATEquipments;
        [BitMask(typeof(Subtype))]
        public Subtype MilitaryShovel;
        [BitMask(typeof(Subtype))]
        public Subtype HandGrenade;
        [BitMask(typeof(Subtype))]
        public Subtype Mine;
        [BitMask(typeof(Subtype))]
        public Subtype TNT;
        [BitMask(typeof(Subtype))]
        public Subtype SmokeGrenadeTank;
        [BitMask(typeof(Subtype))]
        public Subtype SmokeGrenadeSoldier;
        [BitMask(typeof(Subtype))]
        public Subtype HandheldWeaponTraining;
        [BitMask(typeof(Subtype))]
        public Subtype Sprint;
        [BitMask(typeof(Subtype))]
        public Subtype HighQualityFuel;
        [BitMask(typeof(Subtype))]
        public Subtype SandbagCover;
        [BitMask(typeof(Subtype))]
        public Subtype SandbagBunker;
        [BitMask(typeof(Subtype))]
        public Subtype ExtraShield;
        [BitMask(typeof(Subtype))]
        public Subtype CamouflageOnVehicle;
        [BitMask(typeof(Subtype))]
        public Subtype FirstAid;
        [BitMask(typeof(Subtype))]
        public Subtype RepairKit;
        [BitMask(typeof(Subtype))]
        public Subtype Hook;
        [BitMask(typeof(Subtype))]
        public Subtype AAvsGroundAttack;
        [BitMask(typeof(Subtype))]
        public Subtype AssaultGun;
        [BitMask(typeof(Subtype))]
        public Subtype Hiding;
        [BitMask(typeof(Subtype))]
        public Subtype Periscope;
        [BitMask(typeof(Subtype))]
        public Subtype RAM;
        [BitMask(typeof(Subtype))]
        public Subtype Repair;
        [BitMask(typeof(Subtype))]
        public Subtype CallEliteSquad;
        [BitMask(typeof(Subtype))]
        public Subtype UseHatch;
        [BitMask(typeof(Subtype))]
        public Subtype TravelOnVehicles;
        [BitMask(typeof(Subtype))]
        public Subtype ExtendedCamouflage;
        [BitMask(typeof(Subtype))]
        public Subtype Binoculars;
        [BitMask(typeof(Subtype))]
        public Subtype ToughGuy;
        [BitMask(typeof(Subtype))]
        public Subtype ExplosiveEquipmentsUpgrade;
        [BitMask(typeof(Subtype))]
        public Subtype PrecisionAttack;
        [BitMask(typeof(Subtype))]
        public Subtype Backpack;
        [BitMask(typeof(Subtype))]
        public Subtype SupportGunner;
        [BitMask(typeof(Subtype))]
        public Subtype SeaMine;
        [BitMask(typeof(Subtype))]
        public Subtype ExtraPayload;
        [BitMask(typeof(Subtype))]
        public Subtype BanzaiCharge;
        [BitMask(typeof(Subtype))]
        public Subtype ExplosiveUpgrade;
        [BitMask(typeof(Subtype))]
        public Subtype InfantryCamofluage;
        [BitMask(typeof(Subtype))]
        public Subtype SatchelCharge;
        [BitMask(typeof(Subtype))]
        public Subtype AdvancedCombustion;
        [BitMask(typeof(Subtype))]
        public Subtype WarVeterans;
        [BitMask(typeof(Subtype))]
        public Subtype RepairPacific;
        [BitMask(typeof(Subtype))]
        public Subtype PerpetumMobile2;
        [BitMask(typeof(Subtype))]
        public Subtype ExtraShield2;
        [BitMask(typeof(Subtype))]
        public Subtype BattlefieldPillager;
        [BitMask(typeof(Subtype))]
        public Subtype FirePower2;
        [BitMask(typeof(Subtype))]
        public Subtype EmergencySupplies;
        [BitMask(typeof(Subtype))]
        public Subtype FragGrenades;
        [BitMask(typeof(Subtype))]
        public Subtype AmbushTactics;
        [BitMask(typeof(Subtype))]
        public Subtype FieldMedic;
        [BitMask(typeof(Subtype))]
        public Subtype FieldHospital;
        [BitMask(typeof(Subtype))]
        public Subtype Reinforce;
        [BitMask(typeof(Subtype))]
        public Subtype Mine2;
        [BitMask(typeof(Subtype))]
        public Subtype ExplosiveEquipmentsUpgrade2;
    }

    /// <summary>
    /// One string per skill, with the same names as DefaultSkills. Each default is the field name
    /// followed by "_Desc", for example Hook gives "Hook_Desc". Values saved on the asset take
    /// precedence over these initializers.
    /// </summary>
    [Serializable]
    public class SkillsDescription
    {
        public string Empty = "Empty_Desc";
        public string Survive = "Survive_Desc";
        public string FireExtinguiser = "FireExtinguiser_Desc";
        public string PerpetumMobile = "PerpetumMobile_Desc";
        public string InfantryTraining = "InfantryTraining_Desc";
        public string ExtraMagazine = "ExtraMagazine_Desc";
        public string Resistance = "Resistance_Desc";
        public string ArmyTelemeter = "ArmyTelemeter_Desc";
        public string FastLoading = "FastLoading_Desc";
        public string Firepower = "Firepower_Desc";
        public string APCRAmmo = "APCRAmmo_Desc";
        public string ImprovedHEAmmo = "ImprovedHEAmmo_Desc";
        public string ATEquipments = "ATEquipments_Desc";
        public string MilitaryShovel = "MilitaryShovel_Desc";
        public string HandGrenade = "HandGrenade_Desc";
        public string Mine = "Mine_Desc";
        public string TNT = "TNT_Desc";
        public string SmokeGrenadeTank = "SmokeGrenadeTank_Desc";
        public string SmokeGrenadeSoldier = "SmokeGrenadeSoldier_Desc";
        public string HandheldWeaponTraining = "HandheldWeaponTraining_Desc";
        public string Sprint = "Sprint_Desc";
        public string HighQualityFuel = "HighQualityFuel_Desc";
        public string SandbagCover = "SandbagCover_Desc";
        public string SandbagBunker = "SandbagBunker_Desc";
        public string ExtraShield = "ExtraShield_Desc";
        public string CamouflageOnVehicle = "CamouflageOnVehicle_Desc";
        public string FirstAid = "FirstAid_Desc";
        public string RepairKit = "RepairKit_Desc";
        public string Hook = "Hook_Desc";
        public string AAvsGroundAttack = "AAvsGroundAttack_Desc";
        public string AssaultGun = "AssaultGun_Desc";
        public string Hiding = "Hiding_Desc";
        public string Periscope = "Periscope_Desc";
        public string RAM = "RAM_Desc";
        public string Repair = "Repair_Desc";
        public string CallEliteSquad = "CallEliteSquad_Desc";
        public string UseHatch = "UseHatch_Desc";
        public string TravelOnVehicles = "TravelOnVehicles_Desc";
        public string ExtendedCamouflage = "ExtendedCamouflage_Desc";
        public string Binoculars = "Binoculars_Desc";
        public string ToughGuy = "ToughGuy_Desc";
        public string ExplosiveEquipmentsUpgrade = "ExplosiveEquipmentsUpgrade_Desc";
        public string PrecisionAttack = "PrecisionAttack_Desc";
        public string Backpack = "Backpack_Desc";
        public string SupportGunner = "SupportGunner_Desc";
        public string SeaMine = "SeaMine_Desc";
        public string ExtraPayload = "ExtraPayload_Desc";
        public string BanzaiCharge = "BanzaiCharge_Desc";
        public string ExplosiveUpgrade = "ExplosiveUpgrade_Desc";
        public string InfantryCamofluage = "InfantryCamofluage_Desc";
        public string SatchelCharge = "SatchelCharge_Desc";
        public string AdvancedCombustion = "AdvancedCombustion_Desc";
        public string WarVeterans = "WarVeterans_Desc";
        public string RepairPacific = "RepairPacific_Desc";
        public string PerpetumMobile2 = "PerpetumMobile2_Desc";
        public string ExtraShield2 = "ExtraShield2_Desc";
        public string BattlefieldPillager = "BattlefieldPillager_Desc";
        public string FirePower2 = "FirePower2_Desc";
        public string EmergencySupplies = "EmergencySupplies_Desc";
        public string FragGrenades = "FragGrenades_Desc";
        public string AmbushTactics = "AmbushTactics_Desc";
        public string FieldMedic = "FieldMedic_Desc";
        public string FieldHospital = "FieldHospital_Desc";
        public string Reinforce = "Reinforce_Desc";
        public string Mine2 = "Mine2_Desc";
        public string ExplosiveEquipmentsUpgrade2 = "ExplosiveEquipmentsUpgrade2_Desc";
    }

    /// <summary>
    /// Four separate cost tables: the base game and addons 1, 3 and 4. Callers choose which table
    /// to read, because nothing in this class maps a campaign to its cost table.
    /// </summary>
    [Tooltip("Costs of the skills of different tiers")]
    public SkillCostTable skillCosts;

    [Tooltip("Addon1: Costs of the skills of different tiers")]
    public SkillCostTable addon1SkillCosts;

    [Tooltip("Addon3: Costs of the skills of different tiers")]
    public SkillCostTable addon3SkillCosts;

    [Tooltip("Addon4: Costs of the skills of different tiers")]
    public SkillCostTable addon4SkillCosts;

    [Tooltip("Repair Skill Params")]
    public Repair repairSkill;

    [Tooltip("Skill Params")]
    public SkillParams skillParams;

    [Tooltip("Addon2 Skill Params")]
    public Addon2SkillParams addon2SkillParams;

    [Tooltip("Addon4 Skill Params")]
    public Addon4SkillParams addon4SkillParams;

    /// <summary>
    /// These per-unit equip counts sit at the top level, while the counts for sea mines, Mine2 and
    /// frag grenades live in the addon parameter classes. When adjusting a count, check both
    /// places.
    /// </summary>
    [Tooltip("Number of grenades received from HandGrenade skill (per infantry units)")]
    public int grenadeEquipCount;
    [Tooltip("Number of panzerfausts received from ATEquip skill (per SMG/Rifle units)")]
    public int panzerfaustEquipCount;
    [Tooltip("Number of APCR ammo received from APCRAmmo skill (per AP vehicles)")]
    public int apcrCount;
    [Tooltip("Number of Improved HE ammo received from ImprovedHEAmmo skill (per HE vehicles)")]
    public int improvedHECount;
    [Tooltip("Number of FirePower2 ammo received from FirePower2 skill (per HE vehicles)")]
    public int improvedFirePower2Count;
    [Tooltip("Number of smoke grenade received from SmokeGrenadeSoldier/SmokeGrenadeTank skill (per SMG/Rifle units)")]
    public int smokeEquipCount;
    [Tooltip("Number of mine received from Mine skill (per infantry units)")]
    public int mineEquipCount;
    /// <summary>
    /// These three fields carry no tooltip, so their units are not stated in this class.
    /// </summary>
    public float airSupportCooldownTime;
    public float equipmentUsageEasyPlayerDelay;
    public float equipmentUsageNormalPlayerDelay;
    
    /// <summary>
    /// Eleven campaign sides with three trees each, 33 fields in all, and each is returned by
    /// exactly one campaign and general pair in GetSkillTree. Renaming a field here also needs the
    /// matching case changed there. Unity keeps saved data by field name, so a plain rename loses
    /// the value stored on the asset.
    /// </summary>
    public SkillTree germanInfantrySkillTree;
    public SkillTree germanTankSkillTree;
    public SkillTree germanSupportSkillTree;

    public SkillTree alliedInfantrySkillTree;
    public SkillTree alliedTankSkillTree;
    public SkillTree alliedSupportSkillTree;

    public SkillTree russianInfantrySkillTree;
    public SkillTree russianTankSkillTree;
    public SkillTree russianSupportSkillTree;

    public SkillTree addon1GermanInfantrySkillTree;
    public SkillTree addon1GermanTankSkillTree;
    public SkillTree addon1GermanSupportSkillTree;

    public SkillTree addon1AlliedInfantrySkillTree;
    public SkillTree addon1AlliedTankSkillTree;
    public SkillTree addon1AlliedSupportSkillTree;

    public SkillTree addon2JapanNavySkillTree;
    public SkillTree addon2JapanArmySkillTree;
    public SkillTree addon2JapanSupportSkillTree;

    public SkillTree addon2USNavySkillTree;
    public SkillTree addon2USArmySkillTree;
    public SkillTree addon2USSupportSkillTree;

    public SkillTree addon3FinnInfantrySkillTree;
    public SkillTree addon3FinnTankSkillTree;
    public SkillTree addon3FinnSupportSupportSkillTree;

    public SkillTree addon3RussianInfantrySkillTree;
    public SkillTree addon3RussianTankSkillTree;
    public SkillTree addon3RussianSupportSupportSkillTree;
    
    public SkillTree addon4AxisInfantrySkillTree;
    public SkillTree addon4AxisTankSkillTree;
    public SkillTree addon4AxisSupportSupportSkillTree;

    public SkillTree addon4AlliedInfantrySkillTree;
    public SkillTree addon4AlliedTankSkillTree;
    public SkillTree addon4AlliedSupportSupportSkillTree;

    /// <summary>
    /// Trees reached only through GetBonusMissionSkillTree, one per bonus mission case.
    /// </summary>
    public SkillTree b01SkillTree;
    public SkillTree b02SkillTree;
    public SkillTree b03SkillTree;

    public DefaultSkills defaultSkills;

    public  SkillsDescription skillsDescription;

    /// <summary>
    /// The outer switch picks the campaign and the inner switch picks the general. For example,
    /// PacificJapan with Infantry returns addon2JapanNavySkillTree, while Tank returns
    /// addon2JapanArmySkillTree, so for the Pacific sides Infantry maps to the Navy tree. A
    /// campaign with no case, or a general other than the three listed, falls through to the error
    /// log.
    /// </summary>
    public SkillTree GetSkillTree(Campaign campaign, GeneralType general)
    {
        switch (campaign)
        {
            case Campaign.German:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return germanInfantrySkillTree;
                    case GeneralType.Tank:
                        return germanTankSkillTree;
                    case GeneralType.Support:
                        return germanSupportSkillTree;
                }
                // Reached only when the general matched none of the three inner cases. Each inner
                // break leaves the outer switch and goes straight to the error path below.
                break;
            case Campaign.Allied:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return alliedInfantrySkillTree;
                    case GeneralType.Tank:
                        return alliedTankSkillTree;
                    case GeneralType.Support:
                        return alliedSupportSkillTree;
                }
                break;
            case Campaign.Soviet:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return russianInfantrySkillTree;
                    case GeneralType.Tank:
                        return russianTankSkillTree;
                    case GeneralType.Support:
                        return russianSupportSkillTree;
                }
                break;
            case Campaign.DunkirkGerman:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon1GermanInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon1GermanTankSkillTree;
                    case GeneralType.Support:
                        return addon1GermanSupportSkillTree;
                }
                break;
            case Campaign.DunkirkAllied:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon1AlliedInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon1AlliedTankSkillTree;
                    case GeneralType.Support:
                        return addon1AlliedSupportSkillTree;
                }
                break;
            case Campaign.PacificJapan:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon2JapanNavySkillTree;
                    case GeneralType.Tank:
                        return addon2JapanArmySkillTree;
                    case GeneralType.Support:
                        return addon2JapanSupportSkillTree;
                }
                break;
            case Campaign.PacificUs:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon2USNavySkillTree;
                    case GeneralType.Tank:
                        return addon2USArmySkillTree;
                    case GeneralType.Support:
                        return addon2USSupportSkillTree;
                }
                break;
            case Campaign.FinlandFinn:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon3FinnInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon3FinnTankSkillTree;
                    case GeneralType.Support:
                        return addon3FinnSupportSupportSkillTree;
                }
                break;
            case Campaign.FinlandSoviet:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon3RussianInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon3RussianTankSkillTree;
                    case GeneralType.Support:
                        return addon3RussianSupportSupportSkillTree;
                }
                break;
            case Campaign.AfricaAxis:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon4AxisInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon4AxisTankSkillTree;
                    case GeneralType.Support:
                        return addon4AxisSupportSupportSkillTree;
                }
                break;
            case Campaign.AfricaAllied:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon4AlliedInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon4AlliedTankSkillTree;
                    case GeneralType.Support:
                        return addon4AlliedSupportSupportSkillTree;
                }
                break;
        }

        // The null return is part of the contract, so callers must check the result before reading
        // skills from it.
        Debug.LogError("Could not find SkillTree for Campaign: " +campaign + ", General: " + general);
        return null;
    }

    /// <summary>
    /// Only B01_Falais, B02_BEL and B03_DesertRaid have trees. Every other mission value logs an
    /// error and returns null.
    /// </summary>
    public SkillTree GetBonusMissionSkillTree(Missions mission)
    {
        switch(mission)
        {
             case Missions.B01_Falais:
                return b01SkillTree;
            case Missions.B02_BEL:
                return b02SkillTree;
            case Missions.B03_DesertRaid:
                return b03SkillTree;
        }

         Debug.LogError("Could not find SkillTree for Bonus mission: " + mission);
         return null;
    }

    /// <summary>
    /// Static accessor that returns the asset referenced by the current PlayerProfile, so the asset
    /// is reachable only while a PlayerProfile exists.
    /// </summary>
    public static SkillSystemPrototype instance
    {
        get
        {
            var pp = MetaGameSingleton<PlayerProfile>.instance;
            // The check uses Unity's Object bool conversion, which also treats a destroyed
            // PlayerProfile as missing. In that case the code falls back to searching loaded
            // objects with FindObjectOfType, which is slower than the singleton read.
            if (!pp)
                pp = GameObject.FindObjectOfType<PlayerProfile>();
            // If neither the singleton nor the search yields a PlayerProfile, pp is null here and
            // this access throws a NullReferenceException.
            return pp.skillSystemPrototype;
        }
    }
}
