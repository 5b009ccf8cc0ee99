using System.Collections.Generic;

/// <summary>
/// Reinforcing vehicle weapon: it sends out engineer crews that reinforce a stationary target
/// (its hp above full, as far as the reinforce skill allows), with the Reinforce flag.
/// </summary>
public class ServerReinforceManager : ServerRepairManager
{
	internal override List<ServerUnit> ownedEngineers { get { return unit.ownedReinforceEngineerUnits; } }

	internal override string engineerNameSuffix { get { return " reinforce engineer"; } }

	internal override CommandFlags engineerFlags { get { return CommandFlags.Reinforce; } }

	internal override ServerUnit GetEngineerAtWork(ServerUnit target)
	{
		return target.reinforcerUnit;
	}

	internal override bool NeedsWork(ServerUnit target)
	{
		return target.CanBeReinforced();
	}
}
