using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene link to one AI warship: the mission sets the handler properties it wants the ship to
/// use and calls Initialize, which starts an attacker, a FLAK handler and a torpedo handler for
/// each property set given. Each handler is one AI sequence; the mission updates one sequence per
/// frame over all its ships.
/// </summary>
public class WarshipLink : MonoBehaviour
{
	/// <summary>
	/// The ship's unit in the scene.
	/// </summary>
	public Unit unit;

	/// <summary>
	/// The unit the attacker keeps its approach relative to, if any.
	/// </summary>
	public Unit reference;

	internal AttackerProperties attackerProperties;

	internal FLAKHandlerProperties flakHandlerProperties;

	internal TorpedoHandlerProperties torpedoHandlerProperties;

	private readonly List<WeaponHandler> handlers = new List<WeaponHandler>();

	internal ServerUnit server
	{
		get { return unit.serverUnit; }
	}

	internal void Initialize()
	{
		if (attackerProperties != null)
		{
			Attacker attacker = new Attacker();
			attacker.ServerStart(server, reference != null ? reference.serverUnit : null, attackerProperties);
			handlers.Add(attacker);
		}
		if (flakHandlerProperties != null)
		{
			FLAKHandler flakHandler = new FLAKHandler();
			flakHandler.ServerStart(server, flakHandlerProperties);
			handlers.Add(flakHandler);
		}
		if (torpedoHandlerProperties != null)
		{
			TorpedoHandler torpedoHandler = new TorpedoHandler();
			torpedoHandler.ServerStart(server, torpedoHandlerProperties);
			handlers.Add(torpedoHandler);
		}
	}

	internal int CountSequences()
	{
		return handlers.Count;
	}

	/// <summary>
	/// Each handler takes the next sequence number; only the one whose number is due runs its
	/// full update.
	/// </summary>
	internal void ServerUpdate(int sequenceToUpdate, ref int currentIndex)
	{
		foreach (WeaponHandler handler in handlers)
		{
			handler.ServerUpdate(sequenceToUpdate, currentIndex);
			currentIndex++;
		}
	}
}
