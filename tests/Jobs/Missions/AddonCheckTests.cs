using System;
using System.Reflection;
using UnityEngine;
using Xunit;

// An add-on's mission is paid content: the host's scene table builds it only when the game's own
// add-on check shows it playable, which here only the test's own call (an installed bundle) does.
public class AddonCheckTests : IDisposable
{
	static readonly FieldInfo bundles = typeof(AssetBundleManager).GetField("assetBundles", BindingFlags.Static | BindingFlags.NonPublic);

	public AddonCheckTests()
	{
		MenuJobsTests.StartGame();
	}

	public void Dispose()
	{
		((AssetBundle[])bundles.GetValue(null))[(int)AssetBundleManager.AssetBundleNames.Addon2Scenes] = null;
		Scenes.refused = null;
		EngineLoop.Reset();
	}

	static bool RunUntil(Func<bool> done) => MenuJobsTests.RunUntil(done);

	[Fact]
	public void AnAddonMissionIsRefusedUntilTheGamesCheckShowsItPlayable()
	{
		MetaGame.instance.LoadMission(Missions.Addon2_JP03_Bataan);
		Assert.True(RunUntil(() => Scenes.refused != null));
		Assert.Contains("Purchaseable", Scenes.refused);
		Assert.Null(Mission.instance);

		Scenes.refused = null;
		((AssetBundle[])bundles.GetValue(null))[(int)AssetBundleManager.AssetBundleNames.Addon2Scenes] = (AssetBundle)Activator.CreateInstance(typeof(AssetBundle), true);
		MetaGame.instance.LoadMission(Missions.Addon2_JP03_Bataan);
		Assert.True(RunUntil(() => Mission.instance is Addon2_JP03_Bataan));
		Assert.Null(Scenes.refused);
	}
}
