/// <summary>
/// Where a crew member is protected: inside, or as MG gunner.
/// </summary>
public enum CrewProtectionType
{
	Inside,
	MGGunner
}
