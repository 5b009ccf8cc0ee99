/*
 * Checks menu-side lookups: which campaign or pack a mission falls in, how a list setting handles
 * saved strings, how the text language setting strips a suffix, which language column localized
 * strings come from, and which command buttons a panel position maps to. The text-language test
 * changes the shared settings array and puts it back in finally, so later tests see its first
 * option.
 */
using UnityEngine;
using Xunit;

public class MenusTests
{
	[Fact]
	public void EachMissionBelongsToTheCampaignAndPackOfItsRange()
	{
		// The campaign menu, the profile's star counts and the skill trees all rest on this mapping.
		Assert.Equal(Campaign.Soviet, MetaGame.GetMissionCampaign(Missions.SU03));
		Assert.Equal(Campaign.PacificJapan, MetaGame.GetMissionCampaign(Missions.Addon2_JP03_Bataan));
		Assert.Equal(Campaign.FinlandSoviet, MetaGame.GetMissionCampaign(Missions.Addon3_SU03_Mannerheim));
		Assert.Equal(CampaignPack.Addon4, MetaGame.GetMissionCampaignPack(Missions.Addon4_AX03_Kasserine));
		Assert.Null(MetaGame.GetMissionCampaign(Missions.MP01));
	}

	[Fact]
	public void ASavedChoiceThatIsNoLongerOfferedFallsBackToTheFirstOption()
	{
		// The saved "german" matches the third option even though its case differs, so value is
		// its index 2.
		var item = new SettingsUI.SettingItem(SettingsUI.SubGroup.Language, SettingsUI.ControlType.ListBox, new[] { "Native", "SameAsText", "German" }, "german");
		Assert.Equal(2f, item.value);
		// A string not in the list resets value to 0 and the string to the first option.
		item.ApplyStringValue("Klingon");
		Assert.Equal(0f, item.value);
		Assert.Equal("Native", item.stringValue);
	}

	[Fact]
	public void TheChosenTextLanguageDropsTheTranslatedSuffix()
	{
		var setting = SettingsUI.settingsArray[(int)SettingsUI.SettingType.TextLanguage];
		string[] list = setting.list;
		setting.AppendItems(new[] { "GermanTranslated" });
		setting.ApplyStringValue("GermanTranslated");
		try
		{
			Assert.Equal("German", LanguageSettings.textLanguage);
		}
		finally
		{
			setting.list = list;
			setting.ApplyStringValue(list[0]);
		}
	}

	[Fact]
	public void StringsComeFromTheLanguageColumnWithTheFirstLanguageAsFallback()
	{
		// The header row names the columns, and the Quit row has no German cell, so its text falls
		// back to the English column.
		const string table = "<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"S\"><Table>"
			+ "<Row><Cell><Data ss:Type=\"String\">Key</Data></Cell><Cell><Data ss:Type=\"String\">English</Data></Cell><Cell><Data ss:Type=\"String\">German</Data></Cell></Row>"
			+ "<Row><Cell><Data ss:Type=\"String\">Back</Data></Cell><Cell><Data ss:Type=\"String\">Back</Data></Cell><Cell><Data ss:Type=\"String\">Zurück</Data></Cell></Row>"
			+ "<Row><Cell><Data ss:Type=\"String\">Quit</Data></Cell><Cell><Data ss:Type=\"String\">Quit</Data></Cell></Row>"
			+ "</Table></Worksheet></Workbook>";
		Localization localization = new GameObject("Localization").AddComponent<Localization>();
		localization.LoadStrings("German", new TextAsset(table));
		Assert.Equal("Zurück", localization.GetLocalizedText("Back"));
		Assert.Equal("Quit", localization.GetLocalizedText("Quit"));
		// A key missing from the table comes back unchanged and is not counted as a key.
		Assert.Equal("12:30", localization.GetLocalizedText("12:30"));
		Assert.False(localization.ContainsKey("12:30"));
	}

	[Fact]
	public void ACommandPanelPositionIsItsKeyboardCommand()
	{
		// The hotkeys of the command panel are looked up by casting the panel position.
		Assert.Contains(InGameUI.CommandButtonType.StopButton, KeyboardLayoutSchemes.GetButtonTypesByCommandPanelPosition(0));
		// Position 19 maps to a set that includes the paratrooper plane button.
		Assert.Contains(InGameUI.CommandButtonType.ParatrooperPlaneButton, KeyboardLayoutSchemes.GetButtonTypesByCommandPanelPosition(19));
	}
}
