using UnityEngine;

/// <summary>
/// Settings of the mission AI's groups: how far a hit group spreads out and how long it waits
/// before it reorganizes. Times are in seconds.
/// </summary>
public class AIPrototype : ScriptableObject
{
	[Tooltip("Units farther than this from the hit point do not spread")]
	public float spreadingMaxRange = 20f;

	[Tooltip("How far a unit moves away from the hit point")]
	public float spreadingDistance = 10f;

	public float reorganizationDelay = 10f;

	/// <summary>
	/// The asset of the running game.
	/// </summary>
	public static AIPrototype instance
	{
		get
		{
			return MonoBehaviourSingleton<GameLogic>.instance.aiPrototype;
		}
	}
}
