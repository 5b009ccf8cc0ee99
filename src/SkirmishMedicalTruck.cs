/// <summary>
/// A skirmish AI group's medical truck: while idle it sends its nurses to the nearest wounded
/// soldier of its group within its helping radius.
/// </summary>
public class SkirmishMedicalTruck
{
	internal UnitGroup UnitGroup { get; private set; }

	internal ServerUnit Truck { get; private set; }

	internal SkirmishMedicalTruck(UnitGroup unitGroup, ServerUnit truck)
	{
		UnitGroup = unitGroup;
		Truck = truck;
	}

	internal bool IsValid
	{
		get { return Truck != null && !Truck.IsDeadOrDestroyed; }
	}

	internal void Update()
	{
		if (!IsValid || Truck.currentCommand != null)
		{
			return;
		}
		ServerUnit patient = null;
		float bestDistance = UnitGroup.helpGivingRadius * UnitGroup.helpGivingRadius;
		foreach (ServerUnit unit in UnitGroup.units)
		{
			if (!unit.IsInfantry())
			{
				continue;
			}
			HealthStatus health = unit.GetHealthStatus();
			if (health != HealthStatus.Injured && health != HealthStatus.Suffering)
			{
				continue;
			}
			float distance = (unit.ServerPosition - Truck.ServerPosition).sqrMagnitude;
			if (distance <= bestDistance)
			{
				patient = unit;
				bestDistance = distance;
			}
		}
		if (patient != null)
		{
			Truck.ExecuteCommand(new UnitCommand(UnitCommandType.MedicineHeal, patient), true);
		}
	}
}
