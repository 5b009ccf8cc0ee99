using UnityEngine;

/// <summary>
/// An enemy mining run: the truck drives along the path and the miner following it lays a mine
/// every few seconds, up to the given count. If one of the two is killed, the survivor falls back
/// to the fallback location and the run is over.
/// </summary>
public class MineOperation
{
	private const int secondsBetweenMines = 3;

	private readonly ServerUnit truck;

	private readonly ServerUnit miner;

	private readonly string pathName;

	private readonly Location fallbackLocation;

	private int minesLeft;

	private bool isRunning;

	private int seconds;

	internal MineOperation(ServerUnit truck, ServerUnit miner, string pathName, int mineCount, Location fallbackLocation)
	{
		this.truck = truck;
		this.miner = miner;
		this.pathName = pathName;
		this.minesLeft = mineCount;
		this.fallbackLocation = fallbackLocation;
	}

	private static Mission mission
	{
		get { return MonoBehaviourSingleton<Mission>.instance; }
	}

	internal void StartMineOperation()
	{
		if (!truck.IsAlive() || !miner.IsAlive())
		{
			return;
		}
		isRunning = true;
		miner.state.resources.mine = minesLeft;
		mission.MoveOnPath(truck, pathName, MoveMode.Normal, (ServerUnit unit, UnitCommand command) => isRunning = false);
	}

	/// <summary>
	/// Once a second the miner catches up with the truck, and every few seconds lays a mine where
	/// it stands.
	/// </summary>
	internal void Update(ulong serverFrameCount)
	{
		if (!isRunning || serverFrameCount % GameLogic.serverFPS != 0)
		{
			return;
		}
		seconds++;
		if (minesLeft > 0 && seconds % secondsBetweenMines == 0)
		{
			UnitCommand layMine = new UnitCommand(UnitCommandType.LayMine);
			layMine.targetPoint = miner.ServerPosition;
			miner.ExecuteCommand(layMine);
			minesLeft--;
		}
		else
		{
			mission.MoveToPoint(miner, truck.ServerPosition);
		}
		if (minesLeft == 0)
		{
			isRunning = false;
			mission.MoveToPoint(miner, fallbackLocation.position);
		}
	}

	internal void OnUnitDied(ServerUnit unit)
	{
		if (unit != truck && unit != miner)
		{
			return;
		}
		isRunning = false;
		ServerUnit survivor = unit == truck ? miner : truck;
		if (survivor.IsAlive())
		{
			mission.MoveToPoint(survivor, fallbackLocation.position, MoveMode.EdgeWalk);
		}
	}
}
