using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Gives units the equipment of their player's skills: grenades, panzerfausts, special ammo,
/// smoke, mines, satchel charges, shovels, medkits, repair kits, binoculars and emergency
/// supplies. Which subtypes a skill can reach is read from the prototype's default skill table.
/// </summary>
public class SkillSystem : MonoBehaviourSingleton<SkillSystem>
{
	/// <summary>
	/// The subtypes each skill applies to, from SkillSystemPrototype.defaultSkills.
	/// </summary>
	private readonly Dictionary<SkillType, Subtype> accessibleSubtypes = new Dictionary<SkillType, Subtype>();

	private static SkillSystemPrototype prototype
	{
		get { return SkillSystemPrototype.instance; }
	}

	/// <summary>
	/// Reads the table of subtypes per skill; each field of DefaultSkills is named after its skill.
	/// </summary>
	internal void InitDefaultSkills()
	{
		accessibleSubtypes.Clear();
		foreach (FieldInfo field in typeof(SkillSystemPrototype.DefaultSkills).GetFields())
		{
			SkillType skill;
			if (System.Enum.TryParse(field.Name, out skill))
			{
				accessibleSubtypes[skill] = (Subtype)field.GetValue(prototype.defaultSkills);
			}
		}
	}

	internal bool IsSkillAccessible(SkillType skill, Subtype subtype)
	{
		Subtype subtypes;
		return accessibleSubtypes.TryGetValue(skill, out subtypes) && (subtypes & subtype) != 0;
	}

	/// <summary>
	/// Equips every unit of the game; missions call it after they have set up the players.
	/// </summary>
	internal void InitSkills()
	{
		foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			InitSkill(unit);
		}
	}

	internal void UnitCreated(ServerUnit unit)
	{
		InitSkill(unit);
	}

	private static bool Has(ServerUnit unit, SkillType skill)
	{
		return MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, skill, unit.prototype.subtype);
	}

	/// <summary>
	/// Sets the unit's skill equipment from scratch, so calling it again does not add more.
	/// </summary>
	internal void InitSkill(ServerUnit unit)
	{
		UnitResources resources = unit.state.resources;
		int backpack = Has(unit, SkillType.Backpack) ? prototype.skillParams.backpack : 0;
		if (Has(unit, SkillType.HandGrenade))
		{
			resources.grenade = prototype.grenadeEquipCount + backpack;
		}
		if (Has(unit, SkillType.ATEquipments))
		{
			resources.panzerfaust = prototype.panzerfaustEquipCount + backpack;
		}
		if (Has(unit, SkillType.APCRAmmo) && unit.prototype.ammoAP > 0)
		{
			resources.apcrAmmo = prototype.apcrCount;
		}
		if (Has(unit, SkillType.ImprovedHEAmmo) && unit.prototype.ammoHE > 0)
		{
			resources.improvedHEAmmo = prototype.improvedHECount;
		}
		if (Has(unit, SkillType.FirePower2) && unit.prototype.ammoHE > 0)
		{
			resources.improvedFirePower2Ammo = prototype.improvedFirePower2Count;
		}
		if (Has(unit, SkillType.SmokeGrenadeSoldier) || Has(unit, SkillType.SmokeGrenadeTank))
		{
			resources.smokeGrenade = prototype.smokeEquipCount;
		}
		if (Has(unit, SkillType.Mine))
		{
			resources.mine = prototype.mineEquipCount + backpack;
		}
		if (Has(unit, SkillType.SatchelCharge))
		{
			resources.satchelCharge = prototype.skillParams.satchelChargeEquipCount;
		}
		if (Has(unit, SkillType.MilitaryShovel))
		{
			resources.shovel = prototype.skillParams.militaryShovelEquipCount;
		}
		resources.medkit |= Has(unit, SkillType.FirstAid);
		resources.repairkit |= Has(unit, SkillType.RepairKit);
		resources.binoculars |= Has(unit, SkillType.Binoculars);
		resources.emergencySupplies |= Has(unit, SkillType.EmergencySupplies);
		if (unit.IsInfantry())
		{
			resources.SetInfantryMaxExtraEquipment();
		}
		unit.isSkillsReceived = true;
	}

	/// <summary>
	/// A medical truck gets a nurse of its nurse type, and a second one with the field hospital
	/// skill.
	/// </summary>
	internal void EquipMedicalTruckWithNurses(ServerUnit truck)
	{
		UnitPrototype nurseType = truck.prototype.nurseCrewType;
		if (nurseType == null)
		{
			return;
		}
		int nurses = Has(truck, SkillType.FieldHospital) ? 2 : 1;
		for (int i = 0; i < nurses; i++)
		{
			ServerUnit nurse = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(nurseType, truck.ServerPosition, truck.ServerRotation, truck.state.player);
			truck.crewManager.AddUnit(nurse);
			truck.AddEvent(new OnLoadUnit(nurse));
		}
	}
}
