/*
 * Debug overlay that lists every achievement and stat side by side. The Local column is read from
 * the AchievementSystem singleton, and the Server column from this object's own achievements and
 * stats arrays. Update calls AchievementSystem.DebugFillAchievementUIData about once a second,
 * while OnGUI redraws every frame from whatever the arrays hold at that moment. The buttons call
 * back into AchievementSystem to reset or unlock, and achievement rows appear only once that
 * system reports initialized.
 */
using UnityEngine;

public class AchievementUI : MetaGameSingleton<AchievementUI>
{
	protected Steamworks.Callback<Steamworks.UserStatsReceived_t> userStatsReceivedCallback;

	/// <summary>
	/// IDs are cast straight from loop indices, so these counts must match the AchievementID and
	/// StatsID enums, numbered from zero without gaps.
	/// </summary>
	const int achievementCount = 61;
	const int statCount = 36;

	const int rowHeight = 20;
	const int spacerMargin = 10;
	const int topMargin = 2;
	const int column1x = 100;
	const int column1w = 300;
	const int column2x = 350;
	const int column2w = 100;
	const int column3x = 450;
	const int column3w = 50;
	const int column4x = 510;
	const int column4w = 70;
	const int column5x = 580;
	const int column5w = 10;
	const int column6x = 600;
	const int column6w = 300;
	const int column7x = 900;
	const int column7w = 50;
	const int column8x = 950;
	const int column8w = 50;

	const float requestInterval = 1.0f;

	internal AchievementSystem.Achievement[] achievements = new AchievementSystem.Achievement[achievementCount];
	internal int[] stats = new int[statCount];

	/// <summary>
	/// Starting at the interval makes the first Update exceed it: for example 1.0 + 0.016 = 1.016
	/// &gt; 1.0, so the first refresh happens on the first frame instead of a second later.
	/// </summary>
	float time = requestInterval;

	void OnEnable()
	{
		for (int i = 0; i < achievementCount; i++)
			achievements[i] = new AchievementSystem.Achievement((AchievementSystem.AchievementID)i);
	}

	void Update()
	{
		time += UnityEngine.Time.deltaTime;

		if (time > requestInterval)
		{
			MetaGameSingleton<AchievementSystem>.instance.DebugFillAchievementUIData();
			time = 0;
		}
	}

	void OnGUI()
	{
		GUI.Box(new Rect(90, -8, 920, rowHeight * 63 + 4), string.Empty);

		int y = topMargin + 1;
		GUI.Label(new Rect(column1x, y, column1w, rowHeight), "Achievement");
		GUI.skin.label.alignment = TextAnchor.UpperRight;
		GUI.Label(new Rect(column2x, y, column2w, rowHeight), "Local");
		GUI.Label(new Rect(column3x, y, column3w, rowHeight), "Server");

		// RepeatButton returns true on every frame the button is held, so Reset, and Unlock below,
		// may run several times in one press.
		if (GUI.RepeatButton(new Rect(column4x, y, column4w, rowHeight), "Lock All"))
		{
			MetaGameSingleton<AchievementSystem>.instance.Reset();
		}
		GUI.skin.label.alignment = TextAnchor.UpperLeft;
		GUI.Label(new Rect(column5x, y, column5w * 7, rowHeight), string.Empty);

		if (MetaGameSingleton<AchievementSystem>.instance.initialized)
		{
			for (int i = 0; i < achievementCount; i++)
			{
				string achievementString = ((AchievementSystem.AchievementID)i).ToString();
				// Row 0 sits at 24 and row 60 at 1224. The stat loop uses the same formula, so
				// stat i lines up beside achievement i.
				int rowY = i * rowHeight + rowHeight + 4;
				GUI.Label(new Rect(column1x, rowY, column1w, rowHeight), achievementString);
				GUI.skin.label.alignment = TextAnchor.UpperRight;
				GUI.Label(new Rect(column2x, rowY, column2w, rowHeight), MetaGameSingleton<AchievementSystem>.instance.achievements[i].achieved.ToString());
				GUI.Label(new Rect(column3x, rowY, column3w, rowHeight), achievements[i].achieved.ToString());

				if (GUI.RepeatButton(new Rect(column4x, rowY, column4w, rowHeight), "Unlock"))
				{
					MetaGameSingleton<AchievementSystem>.instance.UnlockAchievement(achievements[i]);
				}
				GUI.skin.label.alignment = TextAnchor.UpperLeft;
				GUI.Label(new Rect(column5x, rowY, column5w, rowHeight), "|");
			}
		}

		GUI.Label(new Rect(column6x, y, column6w, rowHeight), "Stat");
		GUI.Label(new Rect(column7x, y, column7w, rowHeight), "Local");
		GUI.Label(new Rect(column8x, y, column8w, rowHeight), "Server");

		for (int i = 0; i < statCount; i++)
		{
			string statString = ((AchievementSystem.StatsID)i).ToString();
			y = i * rowHeight + rowHeight + 4;
			GUI.Label(new Rect(column6x, y, column6w, rowHeight), statString);

			// The local value is read by reflection from a non-public instance field of
			// AchievementSystem named exactly like the StatsID member. If no such field exists,
			// GetField returns null and this line throws; a field that is not an int fails the
			// unboxing cast.
			var value = (int)typeof(AchievementSystem).GetField(statString, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(MetaGameSingleton<AchievementSystem>.instance);

			GUI.Label(new Rect(column7x, y, column7w, rowHeight), GetStatPlatformSpecificStat(value.ToString()));
			GUI.Label(new Rect(column8x, y, column8w, rowHeight), GetStatPlatformSpecificStat(stats[i].ToString()));
		}
	}

	/// <summary>
	/// Returns its argument unchanged, for both stat columns.
	/// </summary>
	string GetStatPlatformSpecificStat(string oneServerStat)
	{
		return oneServerStat;
	}
}
