using System.Collections.Generic;

/// <summary>
/// The repair and supply vehicles of a skirmish AI support group. The group's field units call
/// them: the nearest vehicle that can give what a unit asks for drives to it, and returns to the
/// support group when its work is done.
/// </summary>
public class SkirmishSupportGroup
{
	private readonly UnitGroup unitGroup;

	private readonly List<SkirmishSupportUnit> supportUnits = new List<SkirmishSupportUnit>();

	internal SkirmishSupportGroup(UnitGroup unitGroup)
	{
		this.unitGroup = unitGroup;
	}

	/// <summary>
	/// Whether some vehicle is free to help.
	/// </summary>
	internal bool HasAnyAvailableSupportUnits
	{
		get { return supportUnits.Exists(s => s.IsOperational && !s.IsSupportInProgress); }
	}

	internal void AddSupportUnit(ServerUnit unit)
	{
		if (!supportUnits.Exists(s => s.Unit == unit))
		{
			supportUnits.Add(new SkirmishSupportUnit(unit));
		}
	}

	/// <summary>
	/// Sends the nearest free vehicle that can give what the target needs.
	/// </summary>
	internal void FindAssignSupportUnitToTarget(ServerUnit target)
	{
		if (target.state.incomingSkirmishSupportUnit != null)
		{
			return;
		}
		SupportRequestTypes need = target.GetSupportRequestTypes();
		SkirmishSupportUnit best = null;
		float bestDistance = float.MaxValue;
		foreach (SkirmishSupportUnit support in supportUnits)
		{
			if (!support.IsOperational || support.IsSupportInProgress || !support.CanProvideSupportOfType(need))
			{
				continue;
			}
			float distance = (support.Unit.ServerPosition - target.ServerPosition).sqrMagnitude;
			if (distance < bestDistance)
			{
				best = support;
				bestDistance = distance;
			}
		}
		if (best != null)
		{
			best.SendToSupport(target, null);
		}
	}

	/// <summary>
	/// Vehicles whose work ended (or whose target is gone) come back; lost vehicles are dropped.
	/// </summary>
	internal void Update()
	{
		for (int i = supportUnits.Count - 1; i >= 0; i--)
		{
			SkirmishSupportUnit support = supportUnits[i];
			if (support.IsSupportInProgress && (support.SupportFinalized || support.Target == null || support.Target.IsDeadOrDestroyed || !support.IsValid))
			{
				support.ReturnToSupportGroup();
			}
			if (support.Unit == null || support.Unit.IsDeadOrDestroyed)
			{
				supportUnits.RemoveAt(i);
			}
		}
	}
}
