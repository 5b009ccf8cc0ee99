/// <summary>
/// Which automatic test the game runs, if any.
/// </summary>
public enum AutoTestState
{
	None,
	MissionTest,
	ChainLoading,
	SkirmishTest,
	BenchmarkTest
}
