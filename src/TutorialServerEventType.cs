/// <summary>
/// Thirteen tutorial server event kinds, numbered from zero in the order declared.
/// </summary>
public enum TutorialServerEventType
{
	MoveCommand,
	SkillUsed,
	TNTPlaced,
	UnitDrown,
	UnitBogged,
	SufferingStarted,
	HelpProjectileShot,
	FuelLow,
	AmmoLow,
	FormationUsed,
	Deflect,
	CriticalDamage,
	CombatEnded
}
