/// <summary>
/// One skirmish auto test: a skirmish level played by the AI alone in one game type.
/// </summary>
public class SkirmishAutoTest
{
	/// <summary>
	/// The result line of a skirmish test in the report: mission, game type, result, game time,
	/// seed, the frames the game took, and the logs.
	/// </summary>
	internal class SkirmishResultRecord : AutoTestSystem.ResultRecord
	{
		internal GameType gameType;

		internal int frames;

		internal SkirmishResultRecord(SkirmishAutoTest test, Result result, string logs) : base(test.Mission, result, logs)
		{
			gameType = test.GameType;
			frames = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		}

		public override string ToShortString()
		{
			return mission + " (" + gameType + "): " + result;
		}

		public override string ToString()
		{
			return string.Join(",", mission, gameType, result, time, seed, frames, "\"" + (logs ?? string.Empty).Replace("\"", "'") + "\"");
		}
	}

	internal Missions Mission { get; private set; }

	internal GameType GameType { get; private set; }

	/// <summary>
	/// Tests only the AI's buying in a domination game.
	/// </summary>
	internal bool isBuyingLogicTest;

	internal SkirmishAutoTest(Missions mission, GameType gameType, bool isBuyingLogicTest = false)
	{
		Mission = mission;
		GameType = gameType;
		this.isBuyingLogicTest = isBuyingLogicTest;
	}
}
