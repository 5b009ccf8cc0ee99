/*
 * Summarises each selected player's skirmish AI in one tinted row per player, sorted by team. The
 * auto-test panel, with the mission summary and random seed, is shown only while the auto-test
 * state is SkirmishTest.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkirmishDebugSummaryTab : SkirmishDebugDominationTabBase
{
	public GameObject autoTestSummary;
	public Text levelLabel;
	public InputField randomSeedInput;
	
	public override void Refresh(bool resetBefore = false)
	{
		base.Refresh(resetBefore);

		// AutoTest //

		EnableAutoTestSummary(MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest);

		// Populate PlayerAI Rows //
		foreach (Player player in SelectedPlayers)
		{
			SkirmishDebugRow playerRow = AddUpdateRow(player.ident.ToString(), player.GetSkirmishSummary());
			UpdatePlayerRow(player, playerRow);

			var color = UIColorPalettes.GetUnitColorNineCMP(player.ident);
			color = new Color(color.r, color.g, color.b, .15f);
			playerRow.SetBackgroundColor(color);
		}

		SortRowsByPlayer();
	}

	/// <summary>
	/// The panel texts are rewritten only while it is enabled; while hidden they keep their last
	/// values.
	/// </summary>
	private void EnableAutoTestSummary(bool doEnable)
	{
		autoTestSummary.SetActive(doEnable);
		if (doEnable)
		{
			levelLabel.text = SkirmishAutoTestManager.GetMissionSummaryString();

			randomSeedInput.text = GameLogic.instance.randomSeed.ToString();
		}
	}

}
