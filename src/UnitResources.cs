/*
 * Tracks one unit's ammunition, fuel, supplies and extra equipment against the capacities of its
 * prototype. Standard ammo, fuel and supply are stored as fractions from 0 to 1 and turned into
 * round counts by multiplying by the prototype's capacity, while extra equipment, torpedoes and
 * naval aircraft are stored as plain counts. SetDefaultAmmo fills the fractions from the
 * prototype, SetInfantryMaxExtraEquipment records the current extra-equipment counts as maxima,
 * and after that GetAmmoCount, AddAmmo and Shoot read, refill and spend stock. Refills of extra
 * equipment and the maxima reported for it depend on the global
 * DamageSystemPrototype.instance.infantryExtraEquipmentResupplyAllowed flag.
 */
using System;
using UnityEngine;
using UnitModules;
using Conditions;

[Serializable]
public class UnitResources
{
    /// <summary>
    /// Source of every capacity used below; nearly every method dereferences it, so it must be
    /// assigned before SetDefaultAmmo, GetAmmoCount, AddAmmo, Shoot or IsOutOfFuel run.
    /// </summary>
    internal UnitPrototype prototype;

    /// <summary>
    /// Each value here is a fraction of the prototype's matching capacity: ammoAP 0.5 with a
    /// capacity of 40 means 20 rounds.
    /// </summary>
    [Header("Default equipments (0 - 1)")]
    public float ammoAP;
    public float ammoHE;
    public float ammoBullet;
    public float ammoFlame;
    public float ammoBomb;
    public float ammoAPBomb;
    public float fuel;

    /// <summary>
    /// Absolute counts, read and spent one unit at a time rather than scaled by the prototype.
    /// </summary>
    [Header("Extra equipments (exact numbers)")]
    public int apcrAmmo;
    public int improvedHEAmmo;
    public int grenade;
    public int panzerfaust;
    public int grenadeAT;
    public int tnt;
    public int smokeGrenade;
    public int mine;
    public int improvedFirePower2Ammo;
    public int reinforce;
    // only for foot units
    public int satchelCharge;
    public int shovel;
    /// <summary>
    /// GetAmmoCount reports this as 1 for any value other than None and 0 for None.
    /// </summary>
    public HeavyGunType heavyGun;

    [ConditionalHide(new string[] { "prototype.type", "prototype.watercraftType" },
        new ConditionMode[] { ConditionMode.And, ConditionMode.OrNot },
        new int[] { 4, 0 },
        new ConditionMode[] { ConditionMode.Or, ConditionMode.Or }
    )]
    public int ammoTorpedo;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalFighter;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalBomber;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalTorpedoBomber;

    public bool medkit;
    public bool repairkit;
    public bool binoculars;
    public bool extraFuel;
    public bool extraAmmo;
    public bool emergencySupplies;

    /// <summary>
    /// Ceilings for infantry extra equipment, filled by SetInfantryMaxExtraEquipment and reported
    /// by GetMaxAmmoCount only while the resupply flag is on; AddAmmo does not check them.
    /// </summary>
    internal int grenadeMax;
    internal int panzerfaustMax;
    internal int grenadeATMax;
    internal int tntMax;
    internal int smokeGrenadeMax;
    internal int mineMax;
    internal int satchelChargeMax;

    /// <summary>
    /// Holds fractions of the prototype's supply capacities, in the same 0 to 1 form as the default
    /// equipment.
    /// </summary>
    public Supply supply = new Supply();

    /// <summary>
    /// Copies each field of this class into dest; prototype is shared by reference, while supply
    /// values are written into dest's own Supply instance, so later changes to one unit's supply
    /// don't reach the other.
    /// </summary>
    internal void CopyTo(UnitResources dest)
    {
        dest.prototype = prototype;
        dest.ammoAP = ammoAP;
        dest.ammoHE = ammoHE;
        dest.ammoBullet = ammoBullet;
        dest.ammoFlame = ammoFlame;
        dest.ammoBomb = ammoBomb;
        dest.ammoAPBomb = ammoAPBomb;
        dest.fuel = fuel;
        dest.ammoTorpedo = ammoTorpedo;
        dest.supply.ammo = supply.ammo;
        dest.supply.fuel = supply.fuel;
        dest.supply.parts = supply.parts;
        dest.supply.medicine = supply.medicine;

        dest.apcrAmmo = apcrAmmo;
        dest.improvedHEAmmo = improvedHEAmmo;
        dest.grenade = grenade;
        dest.panzerfaust = panzerfaust;
        dest.grenadeAT = grenadeAT;
        dest.tnt = tnt;
        dest.smokeGrenade = smokeGrenade;
        dest.mine = mine;
        dest.improvedFirePower2Ammo = improvedFirePower2Ammo;
        dest.satchelCharge = satchelCharge;
        dest.shovel = shovel;
        dest.heavyGun = heavyGun;
        dest.navalFighter = navalFighter;
        dest.navalBomber = navalBomber;
        dest.navalTorpedoBomber = navalTorpedoBomber;
        dest.medkit = medkit;
        dest.repairkit = repairkit;
        dest.binoculars = binoculars;
        dest.extraFuel = extraFuel;
        dest.extraAmmo = extraAmmo;
        dest.emergencySupplies = emergencySupplies;
        dest.grenadeMax = grenadeMax;
        dest.panzerfaustMax = panzerfaustMax;
        dest.grenadeATMax = grenadeATMax;
        dest.tntMax = tntMax;
        dest.smokeGrenadeMax = smokeGrenadeMax;
        dest.mineMax = mineMax;
        dest.satchelChargeMax = satchelChargeMax;
        dest.reinforce = reinforce;

    }

    public UnitResources() { }

    internal void OnEditorCreated()
    {
    }

    /// <summary>
    /// Resets a unit to full standard stock: each fraction becomes 1 when the prototype has a
    /// positive capacity and 0 otherwise, so a prototype with ammoHE 0 leaves ammoHE at 0.
    /// </summary>
    internal void SetDefaultAmmo()
    {
        ammoAP = prototype.ammoAP <= 0 ? 0 : 1;
        ammoHE = prototype.ammoHE <= 0 ? 0 : 1;
        ammoBullet = prototype.ammoBullet <= 0 ? 0 : 1;
        ammoFlame = prototype.ammoFlame <= 0 ? 0 : 1;
        ammoBomb = prototype.ammoBomb <= 0 ? 0 : 1;
        ammoAPBomb = prototype.ammoAPBomb <= 0 ? 0 : 1;
        fuel = prototype.fuel <= 0 ? 0 : 1;
        // Torpedoes and the naval aircraft below are counts, so they take the prototype's numbers
        // directly instead of a fraction.
        ammoTorpedo = prototype.torpedo;

        supply.ammo = prototype.supply.ammo > 0 ? 1 : 0;
        supply.fuel = prototype.supply.fuel > 0 ? 1 : 0;
        supply.parts = prototype.supply.parts > 0 ? 1 : 0;
        supply.medicine = prototype.supply.medicine > 0 ? 1 : 0;

        navalFighter = prototype.navalFighterCount;
        navalBomber = prototype.navalBomberCount;
        navalTorpedoBomber = prototype.navalTorpedoBomberCount;

        // Only these extras are zeroed; tnt, smokeGrenade, mine, satchelCharge, shovel and
        // heavyGun keep whatever values they already hold.
        apcrAmmo = improvedHEAmmo = grenade = panzerfaust = grenadeAT
            = improvedFirePower2Ammo = reinforce = 0;
        medkit = repairkit = binoculars = extraFuel = extraAmmo = emergencySupplies = false;

        // Until SetInfantryMaxExtraEquipment runs again, the extra-equipment maxima stay 0, so
        // GetAllAmmoCount leaves those items out.
        grenadeMax = panzerfaustMax = grenadeATMax = tntMax
            = smokeGrenadeMax = mineMax = satchelChargeMax = 0;
    }

    /// <summary>
    /// Snapshots the current counts as ceilings, so it has to run after the counts are set; calling
    /// it after items were spent lowers the ceilings.
    /// </summary>
    internal void SetInfantryMaxExtraEquipment()
    {
        grenadeMax = grenade;
        panzerfaustMax = panzerfaust;
        grenadeATMax = grenadeAT;
        tntMax = tnt;
        smokeGrenadeMax = smokeGrenade;
        mineMax = mine;
        satchelChargeMax = satchelCharge;
    }

    /// <summary>
    /// Converts stored stock into a round count. For fraction-based types the count is the fraction
    /// times capacity passed through Mathf.RoundToInt, e.g. ammoBullet 0.3 with capacity 200 gives
    /// 60; count-based types return their field unchanged.
    /// </summary>
    internal int GetAmmoCount(AmmoType ammo)
    {
        switch (ammo)
        {
            case AmmoType.AP:
                return Mathf.RoundToInt(ammoAP * prototype.ammoAP);

            case AmmoType.HE:
                return Mathf.RoundToInt(ammoHE * prototype.ammoHE);

            case AmmoType.Bullet:
                return Mathf.RoundToInt(ammoBullet * prototype.ammoBullet);

            case AmmoType.Flame:
                return Mathf.RoundToInt(ammoFlame * prototype.ammoFlame);

            case AmmoType.Bomb:
                return Mathf.RoundToInt(ammoBomb * prototype.ammoBomb);

            case AmmoType.APBomb:
                return Mathf.RoundToInt(ammoAPBomb * prototype.ammoAPBomb);

            case AmmoType.Grenade:
                return grenade;

            case AmmoType.GrenadeAP:
                return grenadeAT;

            case AmmoType.Panzerfaust:
                return panzerfaust;

            // Extra ammos
            case AmmoType.APCR:
                return apcrAmmo;
            case AmmoType.ImprovedHE:
                return improvedHEAmmo;
            case AmmoType.ImprovedFirePower2:
                return improvedFirePower2Ammo;

            // Supply
            case AmmoType.SupplyAmmo:
                return Mathf.RoundToInt(supply.ammo * prototype.supply.ammo);

            case AmmoType.SupplyFuel:
                return Mathf.RoundToInt(supply.fuel * prototype.supply.fuel);

            case AmmoType.SupplyParts:
                return Mathf.RoundToInt(supply.parts * prototype.supply.parts);

            case AmmoType.Medicine:
                return Mathf.RoundToInt(supply.medicine * prototype.supply.medicine);

            case AmmoType.TNT:
                return tnt;

            case AmmoType.SmokeGrenade:
                return smokeGrenade;

            case AmmoType.Mine:
                return mine;
            case AmmoType.SatchelCharge:
                return satchelCharge;
            case AmmoType.Shovel:
                return shovel;
            case AmmoType.HeavyGun:
                // Reported as a single item whenever a heavy gun type is present.
                return heavyGun == HeavyGunType.None ? 0 : 1;

            case AmmoType.NavalFighter:
                return navalFighter;

            case AmmoType.NavalBomber:
                return navalBomber;

            case AmmoType.NavalTorpedoBomber:
                return navalTorpedoBomber;

            case AmmoType.Torpedo:
                return ammoTorpedo;

            case AmmoType.Reinforce:
                return reinforce;

            // no ammolimit
            case AmmoType.None:
                // None returns 1 so a request for ammo of type None always appears to have stock.
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Sums counts only for types whose GetMaxAmmoCount is positive, so types without a reported
    /// maximum, such as APCR, shovel or naval aircraft, never add to the total.
    /// </summary>
    internal int GetAllAmmoCount()
    {
        int sum = 0;
        foreach (AmmoType ammo in Enum.GetValues(typeof(AmmoType)))
        {
            // For extra equipment this is positive only while the resupply flag is on and a
            // maximum has been recorded.
            if (GetMaxAmmoCount(ammo) > 0)
                sum += GetAmmoCount(ammo);
        }
        return sum;
    }

    /// <summary>
    /// Without bullet
    /// </summary>
    internal int GetSpecialAmmoCount()
    {
        // Adds the six listed types; Bullet, Flame, Bomb, supplies and the remaining extras are
        // left out.
        int sum = 0;
        sum += GetAmmoCount(AmmoType.AP);
        sum += GetAmmoCount(AmmoType.APBomb);
        sum += GetAmmoCount(AmmoType.Grenade);
        sum += GetAmmoCount(AmmoType.GrenadeAP);
        sum += GetAmmoCount(AmmoType.HE);
        sum += GetAmmoCount(AmmoType.Panzerfaust);
        return sum;
    }

    /// <summary>
    /// Only for display, do not use it to calculate!
    /// </summary>
    internal int GetMaxAmmoCount(AmmoType ammo)
    {
        // Standard ammo and torpedoes report the prototype's capacity, supplies report it
        // truncated to an int, and infantry extras report the recorded ceilings only when the
        // resupply flag is on.
        switch (ammo)
        {
            case AmmoType.AP:
                return prototype.ammoAP;

            case AmmoType.HE:
                return prototype.ammoHE;

            case AmmoType.Bullet:
                return prototype.ammoBullet;

            case AmmoType.Flame:
                return prototype.ammoFlame;

            case AmmoType.Bomb:
                return prototype.ammoBomb;

            case AmmoType.APBomb:
                return prototype.ammoAPBomb;

            // Supply
            case AmmoType.SupplyAmmo:
                // The cast truncates, so a capacity of 12.8 is reported as 12 while GetAmmoCount
                // rounds with the unrounded value.
                return (int)prototype.supply.ammo;

            case AmmoType.SupplyFuel:
                return (int)prototype.supply.fuel;

            case AmmoType.SupplyParts:
                return (int)prototype.supply.parts;

            case AmmoType.Medicine:
                return (int)prototype.supply.medicine;
            case AmmoType.Torpedo:
                return prototype.torpedo;

            default:
                if (DamageSystemPrototype.instance.infantryExtraEquipmentResupplyAllowed)
                {
                    switch (ammo)
                    {
                        case AmmoType.Grenade:
                            return grenadeMax;
                        case AmmoType.Panzerfaust:
                            return panzerfaustMax;
                        case AmmoType.GrenadeAP:
                            return grenadeATMax;
                        case AmmoType.TNT:
                            return tntMax;
                        case AmmoType.SmokeGrenade:
                            return smokeGrenadeMax;
                        case AmmoType.Mine:
                            return mineMax;
                        case AmmoType.SatchelCharge:
                            return satchelChargeMax;
                    }
                }
                // Also reached for extras when the flag is off and for types with no maximum, such
                // as APCR or Reinforce.
                return 0;
        }
    }

    /// <summary>
    /// amount is in absolute units and is converted to a fraction by dividing by capacity, then
    /// capped at 1; with ammoAP 0.5, capacity 40 and amount 10 the result is 0.5 + 0.25 = 0.75.
    /// </summary>
    internal void AddAmmo(AmmoType ammo, float amount)
    {
        switch (ammo)
        {
            case AmmoType.AP:
                // When the prototype has no capacity the cap is 0, so a positive amount divided by
                // 0 gives infinity and Mathf.Min still yields 0.
                ammoAP = Mathf.Min(ammoAP + amount / prototype.ammoAP, (prototype.ammoAP <= 0 ? 0 : 1));
                break;
            case AmmoType.HE:
                ammoHE = Mathf.Min(ammoHE + amount / prototype.ammoHE, (prototype.ammoHE <= 0 ? 0 : 1));
                break;
            case AmmoType.Bullet:
                ammoBullet = Mathf.Min(ammoBullet + amount / prototype.ammoBullet,
                    (prototype.ammoBullet <= 0 ? 0 : 1));
                break;
            case AmmoType.Flame:
                ammoFlame = Mathf.Min(ammoFlame + amount / prototype.ammoFlame, (prototype.ammoFlame <= 0 ? 0 : 1));
                break;
            case AmmoType.Bomb:
                ammoBomb = Mathf.Min(ammoBomb + amount / prototype.ammoBomb, (prototype.ammoBomb <= 0 ? 0 : 1));
                break;
            case AmmoType.APBomb:
                ammoAPBomb = Mathf.Min(ammoAPBomb + amount / prototype.ammoAPBomb,
                    (prototype.ammoAPBomb <= 0 ? 0 : 1));
                break;
            default:
                // Extras ignore amount and rise by exactly one per call, only while the flag is
                // on; supply, torpedo, naval and other types fall through unchanged.
                if (DamageSystemPrototype.instance.infantryExtraEquipmentResupplyAllowed)
                {
                    switch (ammo)
                    {
                        case AmmoType.Grenade:
                            grenade++;
                            break;
                        case AmmoType.Panzerfaust:
                            panzerfaust++;
                            break;
                        case AmmoType.GrenadeAP:
                            grenadeAT++;
                            break;
                        case AmmoType.TNT:
                            tnt++;
                            break;
                        case AmmoType.SmokeGrenade:
                            smokeGrenade++;
                            break;
                        case AmmoType.Mine:
                            mine++;
                            break;
                        case AmmoType.SatchelCharge:
                            satchelCharge++;
                            break;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Spends stock of one type. The three damage flags replace the requested type, checked in the
    /// order APCR, ImprovedHE, ImprovedFirePower2, so apcrDamage wins if several are set.
    /// </summary>
    internal void Shoot(AmmoType ammo, float amount = 1f,
        bool apcrDamage = false, bool improvedHEDamage = false, bool improvedFirePower2Damage = false,
        ServerUnit unit = null)
    {
        if (apcrDamage) ammo = AmmoType.APCR;
        else if (improvedHEDamage) ammo = AmmoType.ImprovedHE;
        else if (improvedFirePower2Damage) ammo = AmmoType.ImprovedFirePower2;

        switch (ammo)
        {
            case AmmoType.AP:
                // Fraction types lose amount divided by capacity and are clamped at 0; with
                // capacity 40, firing 1 round removes 0.025.
                ammoAP -= amount / prototype.ammoAP;
                if (ammoAP < 0f) ammoAP = 0f;
                break;

            case AmmoType.HE:
                ammoHE -= amount / prototype.ammoHE;
                if (ammoHE < 0f) ammoHE = 0f;
                break;

            case AmmoType.Bullet:
                // When a unit is passed, its own AmmoBullet value is the divisor instead of the
                // prototype's, so the same amount can remove a different fraction.
                if (unit != null) ammoBullet -= amount / unit.AmmoBullet;
                else ammoBullet -= amount / prototype.ammoBullet;
                if (ammoBullet < 0f) ammoBullet = 0f;
                break;

            case AmmoType.Flame:
                ammoFlame -= amount / prototype.ammoFlame;
                if (ammoFlame < 0f) ammoFlame = 0f;
                break;

            case AmmoType.Bomb:
                ammoBomb -= amount / prototype.ammoBomb;
                if (ammoBomb < 0f) ammoBomb = 0f;
                break;

            case AmmoType.APBomb:
                ammoAPBomb -= amount / prototype.ammoAPBomb;
                if (ammoAPBomb < 0f) ammoAPBomb = 0f;
                break;

            case AmmoType.Grenade:
                // Count-based types drop by exactly one whatever amount is, and no lower bound is
                // applied here.
                grenade--;
                break;

            case AmmoType.GrenadeAP:
                grenadeAT--;
                break;

            case AmmoType.Panzerfaust:
                panzerfaust--;
                break;

            // Supply
            case AmmoType.SupplyAmmo:
                // Supply is spent in the same fractional way as standard ammo, using the
                // prototype's supply capacity.
                supply.ammo -= amount / prototype.supply.ammo;
                if (supply.ammo < 0f) supply.ammo = 0f;
                break;

            case AmmoType.SupplyFuel:
                supply.fuel -= amount / prototype.supply.fuel;
                if (supply.fuel < 0f) supply.fuel = 0f;
                break;

            case AmmoType.SupplyParts:
                supply.parts -= amount / prototype.supply.parts;
                if (supply.parts < 0f) supply.parts = 0f;
                break;

            case AmmoType.Medicine:
                supply.medicine -= amount / prototype.supply.medicine;
                if (supply.medicine < 0f) supply.medicine = 0f;
                break;

            // Extra ammos
            case AmmoType.APCR:
                apcrAmmo--;
                break;
            case AmmoType.ImprovedHE:
                improvedHEAmmo--;
                break;
            case AmmoType.ImprovedFirePower2:
                improvedFirePower2Ammo--;
                break;

            case AmmoType.TNT:
                tnt--;
                break;

            case AmmoType.SmokeGrenade:
                smokeGrenade--;
                break;

            case AmmoType.Mine:
                mine--;
                break;
            case AmmoType.SatchelCharge:
                satchelCharge--;
                break;
            case AmmoType.Shovel:
                shovel--;
                break;

            case AmmoType.NavalFighter:
                navalFighter--;
                break;

            case AmmoType.NavalBomber:
                navalBomber--;
                break;

            case AmmoType.NavalTorpedoBomber:
                navalTorpedoBomber--;
                break;

            case AmmoType.Torpedo:
                ammoTorpedo--;
                break;

            case AmmoType.Reinforce:
                reinforce--;
                break;
        }
    }

    /// <summary>
    /// Units whose prototype has no fuel capacity never report empty; others do once the fuel
    /// fraction is at or below indicatorLimit, e.g. a limit of 0.1 with fuel 0.08 returns true.
    /// </summary>
    internal bool IsOutOfFuel(float indicatorLimit = 0f)
    {
        if (prototype.fuel > 0 && fuel <= indicatorLimit)
            return true;

        return false;
    }
}
