/*
 * Debug tab that shows the auto-test mission summary and the game's random seed. It refreshes when
 * enabled and on each Refresh.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkirmishDebugAutoTestTab : SkirmishDebugTabBase
{
	public Text levelLabel;
	public InputField randomSeedInput;

	private void OnEnable()
	{
		Refresh( false );
	}

	public override void Refresh(bool resetBefore = false)
	{
		base.Refresh(resetBefore);

		levelLabel.text = SkirmishAutoTestManager.GetMissionSummaryString();
		randomSeedInput.text = MonoBehaviourSingleton<GameLogic>.instance.randomSeed.ToString();
	}
}
