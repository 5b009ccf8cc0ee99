using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The news page by keys, with the remote setting NewsEnabled on in this machine's copy of the remote settings.
public class NewsKeysTests
{
	[Fact]
	public void WithNewsOnTheNewsButtonBesideTheMenuOpensTheNewsAndEscapeGoesBackToTheMenu()
	{
		string data = Path.Combine(Path.GetTempPath(), "news-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(data);
		File.WriteAllText(Path.Combine(data, "RemoteSettings.txt"), "NewsEnabled=true\n");
		MenuJobsTests.StartGame(data);
		NewsMenuUI news = MonoBehaviourSingleton<NewsMenuUI>.instance;
		CommonUI common = MetaGameSingleton<CommonUI>.instance;
		// A news version not seen yet opens the page by itself.
		Assert.Same(news.panel, common.currentPanel);
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Null(common.currentPanel);

		// The first key selects the first entry; the news button stands to its right.
		foreach (KeyCode key in new[] { KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.Return })
		{
			MenuJobsTests.Press(key);
		}
		Assert.Same(news.panel, common.currentPanel);
		Assert.Equal("News", news.listBoxGrid.transform.GetChild(0).Find("Title").GetComponent<Text>().text);
		MenuJobsTests.Press(KeyCode.Escape);
		Assert.Null(common.currentPanel);
		Assert.Equal(MetaGame.GameState.MainMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		Assert.True(news.newsButton.activeSelf);
	}
}
