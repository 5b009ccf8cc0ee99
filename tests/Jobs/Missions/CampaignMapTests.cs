using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The campaign map as the keys open it from the campaign entries: only the chosen campaign's missions are there to pick.
public class CampaignMapTests
{
	[Fact]
	public void TheCampaignMapShowsTheChosenCampaignsMissionsAlone()
	{
		MenuJobsTests.StartGame();
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return })
		{
			MenuJobsTests.Press(key);
		}
		Assert.Equal(Campaign.German, MetaGameSingleton<MetaGame>.instance.currentCampagin);
		string[] shown = MonoBehaviourSingleton<CampaignMenuUI>.instance.GetComponentsInChildren<Button>().Select(button => button.name).Where(name => name != "BackButton").ToArray();
		Assert.Contains("GE01", shown);
		Assert.All(shown, name => Assert.StartsWith("GE", name));
	}
}
