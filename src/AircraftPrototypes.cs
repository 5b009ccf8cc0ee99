/// <summary>
/// The air support of a country or a multiplayer general: one aircraft prototype per
/// AircraftType, indexed by its value, and the squad that paratrooper planes drop.
/// </summary>
[System.Serializable]
public class AircraftPrototypes
{
	public UnitPrototype[] airplanes;
	public UnitPrototype[] paratroopers;
}
