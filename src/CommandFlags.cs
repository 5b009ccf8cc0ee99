using System;

/// <summary>
/// Options of a unit command, one bit each; they travel as one int in the command stream.
/// Add is the shift-queued command of the UI, and EnqueueToBack the queueing flag.
/// </summary>
[Flags]
public enum CommandFlags
{
	None = 0,
	PlayerCommand = 1 << 0,
	Internal = 1 << 1,
	ShiftCommand = 1 << 2,
	Add = ShiftCommand,
	QueueCommand = 1 << 3,
	EnqueueToBack = QueueCommand,
	EnqueueToFront = 1 << 4,
	QueueOriginated = 1 << 5,
	GroupQueueOriginated = 1 << 6,
	GroupDefault = 1 << 7,
	SuppressVoice = 1 << 8,
	Rush = 1 << 9,
	Cruise = 1 << 10,
	Patrol = 1 << 11,
	Flee = 1 << 12,
	Deploy = 1 << 13,
	Transfer = 1 << 14,
	Reinforce = 1 << 15,
	UseDubinsPath = 1 << 16,
	APCRAttack = 1 << 17,
	ImprovedHEAttack = 1 << 18,
	ImprovedFirePower2Attack = 1 << 19,
	ForceGroupFormation = 1 << 20,
	Intro = 1 << 21,
	IntroCompletionDelegate = 1 << 22,
	IgnoreForcedDirection = 1 << 23,
	ForcedDirection = 1 << 24,
	ValidateTurretAlignment = 1 << 25,
	UseRangeForArrive = 1 << 26,
	TargetCrew = 1 << 27,
	SkipAlignmentCheck = 1 << 28,
	SingleAction = 1 << 29,
	Dependent = 1 << 30,
	Instant = 1 << 31,
	AssistAttacker = 1 << 32
}
