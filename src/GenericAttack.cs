using System.Collections.Generic;

/// <summary>
/// Chooses the side of each wave of a repeated attack: the sides take turns, and a side is left
/// out once the player has no unit left at its attack location; with no side left the attack is
/// over.
/// </summary>
public class GenericAttack
{
	private readonly List<AttackSide> availableAttackSides = new List<AttackSide>();

	private int nextSideIndex;

	internal void AddAvailableAttackSide(AttackSide attackSide)
	{
		availableAttackSides.Add(attackSide);
	}

	internal AttackSide GetNextAttackSide()
	{
		Mission mission = MonoBehaviourSingleton<Mission>.instance;
		availableAttackSides.RemoveAll(side => mission.GetPlayerUnitCount(PlayerId.Player1, side.attackLocationName) == 0);
		if (availableAttackSides.Count == 0)
		{
			return null;
		}
		AttackSide attackSide = availableAttackSides[nextSideIndex % availableAttackSides.Count];
		nextSideIndex++;
		return attackSide;
	}
}
