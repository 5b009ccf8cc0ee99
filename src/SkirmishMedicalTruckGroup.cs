using System.Collections.Generic;

/// <summary>
/// The medical trucks of a skirmish AI group; lost trucks drop out.
/// </summary>
public class SkirmishMedicalTruckGroup
{
	private readonly UnitGroup unitGroup;

	internal List<SkirmishMedicalTruck> medicalTrucks = new List<SkirmishMedicalTruck>();

	internal SkirmishMedicalTruckGroup(UnitGroup unitGroup)
	{
		this.unitGroup = unitGroup;
	}

	internal void Update()
	{
		medicalTrucks.RemoveAll(truck => !truck.IsValid || truck.Truck.unitGroup != unitGroup);
		foreach (SkirmishMedicalTruck truck in medicalTrucks)
		{
			truck.Update();
		}
	}
}
