/// <summary>
/// The tutorial tips a mission or the input can start, and the events that end them.
/// </summary>
public enum TutorialType
{
	TutorialPopupEnded,
	CameraNavigationMidcore,
	MoveCameraToSipan,
	MoveCameraToMainBase,
	AttackMidcore,
	UseAltMidcore,
	EnterGunsMidcore,
	ExitBuildingMidcore,
	SendSoldierIntoHouseMidcore,
	LayingMineMidcore,
	LightVegetationMidcore,
	TipAirstrikeMidcore,
	FireAtWillHardcore,
	TipSkillHardcore,
	TipSkillHardcoreNoHatch,
	TipNavalSelect,
	TipSelectCarrier,
	TipSelectCrusier,
	TipSelectDestroyer
}
