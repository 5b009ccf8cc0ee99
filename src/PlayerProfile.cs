/*
 * Holds the player's lasting progress: the general chosen for each campaign, a skill tree per
 * campaign and general, stars, challenges and scores per mission, counters, addon flags and key
 * bindings. It writes all of this to a profile file under the persistent data path and copies it
 * to Steam Cloud after each save. Awake sizes every array from enum counts and sets
 * preInitialized, and the next Update then runs Initialize once, which loads the file or falls
 * back to a backup or a fresh profile through message boxes. Skill checks read activeSkills, which
 * InitGeneral copies out of the flat skills table, or multiSkills in multiplayer. Progress setters
 * update missionProgress and save at once, and replay methods carry the mission, generals and
 * active skills inside the replay stream.
 */
using Kite.Cs;
using Kite.Event;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.SceneManagement;

/// <summary>
/// Reached as MetaGameSingleton&lt;PlayerProfile&gt;.instance. ProfileState's constructor reads the
/// max counts from that instance, so those counts must be set before any ProfileState is built.
/// </summary>
public class PlayerProfile : MetaGameSingleton<PlayerProfile>
{
	public SkillSystemPrototype skillSystemPrototype;

	/// <summary>
	/// Indexed by campaign. GetSelectedGeneral and SetGeneral read and write the slot for
	/// MetaGame's current campaign.
	/// </summary>
	private GeneralType[] selectedGenerals;

	/// <summary>
	/// Flat table of skill flags laid out by campaign, then general, then skill, so a skill's entry
	/// sits at campaign*maxSkill*maxGeneralType + general*maxSkill + skill. With, say, maxSkill 10
	/// and maxGeneralType 3, campaign 2, general 1 and skill 4 land at entry 60 + 10 + 4 = 74.
	/// Loading a profile may replace this array with the deserialized one, so its reference should
	/// not be cached elsewhere.
	/// </summary>
	internal int[] skills;

	/// <summary>
	/// One entry per skill for the current campaign and general. InitGeneral copies it out of
	/// skills, and SetSkills and replay reading set it directly. In single player, a value above
	/// zero means the skill is usable.
	/// </summary>
	internal int[] activeSkills;

	/// <summary>
	/// Multiplayer skill flags, with maxSkill entries per multiplayer general in the order of
	/// MultiplayerPrototype's generals list. It stays null until InitMultiSkillTree runs, and
	/// IsSkillAvaliable reads it in multiplayer games.
	/// </summary>
	internal int[] multiSkills;

	/// <summary>
	/// Initialize sets this to Campaign. All and None override activeSkills in single-player
	/// checks.
	/// </summary>
	internal DebugSettings.SkillMode skillsModeDebug;

	/// <summary>
	/// One entry per Missions value, indexed by the cast enum value.
	/// </summary>
	internal MissionProgress[] missionProgress;

	/// <summary>
	/// Counts of enum values, filled in by PreInitializeAsync. They size the arrays that are
	/// indexed by cast enum values, so each enum's values must run from zero without gaps.
	/// </summary>
	internal int maxNation;

	internal int maxCampaigns;

	internal int maxSkill;

	internal int maxGeneralType;

	internal int maxMission;

	internal const int freeSkillsNum = 4;

	internal int unitsDestroyed;

	internal int badgesEarned;

	/// <summary>
	/// Written into the file. LoadFromFile accepts only files whose stored version is at least this
	/// value and resets the profile otherwise.
	/// </summary>
	internal float profileVersion = 1.06f;

	internal float newsVersion = 1.09f;

	/// <summary>
	/// A stored profile whose skill version differs from this value keeps its mission progress but
	/// has every skill tree rebuilt by ResetSkills.
	/// </summary>
	private float skillVersion = 1.1f;

	internal bool generalTooltip;

	internal int starsTooltipCounter;

	internal readonly bool isDeveloperMode;

	internal readonly bool addonDebug;

	/// <summary>
	/// Five flags. PlayerPrefs stores them under MenuType names 0 to 4, and the profile file stores
	/// them as an array.
	/// </summary>
	internal bool[] addonWarningChecked;

	/// <summary>
	/// UpdateAddonAvailability leaves slot 0 at its default, because GetAddonState answers index 0
	/// itself. Slots 1 to 4 follow the addon bundles and slot 5 the preorder bundle.
	/// </summary>
	private AddonVisibilityState[] addonVisibilities = new AddonVisibilityState[6];

	/// <summary>
	/// Bundle checked for each addon slot. UpdateAddonAvailability reads only entries 1 to 4.
	/// </summary>
	private AssetBundleManager.AssetBundleNames[] addonDataNames = new AssetBundleManager.AssetBundleNames[]
	{
		AssetBundleManager.AssetBundleNames.BaseScenes,
		AssetBundleManager.AssetBundleNames.Addon1Voices,
		AssetBundleManager.AssetBundleNames.Addon2Scenes,
		AssetBundleManager.AssetBundleNames.Addon3Voices,
		AssetBundleManager.AssetBundleNames.Addon4Scenes
	};

	/// <summary>
	/// An addon whose entry is false is reported Unavailable whatever its bundle state.
	/// </summary>
	private bool[] addonReleaseStates = new bool[5]
	{
		true,
		true,
		true,
		true,
		true
	};

	/// <summary>
	/// Decides whether an addon without its bundle is offered for purchase. Entry 2 starts false,
	/// and Initialize sets it true unless the platform reports a restricted region.
	/// </summary>
	private bool[] addonStoreStates = new bool[5]
	{
		true,
		true,
		false,
		true,
		true
	};

	/// <summary>
	/// Default for lastSelectedMPGeneralID. It is used on reset, when PlayerPrefs lack the key, and
	/// when a loaded file holds zero.
	/// </summary>
	internal const int germanInfantryGeneralID = -1088930211;

	internal int lastSelectedMPGeneralID;

	/// <summary>
	/// Set when the main profile file exists but cannot be read. While it is set, LoadFromFile
	/// given no state does nothing, which leaves the message box flow to restore the backup or
	/// reset.
	/// </summary>
	private bool invalidProfile;

	/// <summary>
	/// Set by the pre-initialization callback. Update waits for it before running Initialize.
	/// </summary>
	internal bool preInitialized
	{
		get;
		private set;
	}

	/// <summary>
	/// Set at the end of Initialize, so Update runs Initialize only once.
	/// </summary>
	internal bool initialized
	{
		get;
		private set;
	}

	/// <summary>
	/// Two dictionaries, one per keyboard layout scheme: index 0 is Classic and index 1 is
	/// SuddenStrike, which is how ResetProfile and LoadKeybindingProfiles fill them.
	/// </summary>
	internal Dictionary<KeyboardCommand, KeyCode>[] keyBindingProfiles;

	/// <summary>
	/// Picks the profile by casting ControlSettings.keyboardLayoutScheme to int. That value must
	/// fall within the array, which holds two entries when it is built here.
	/// </summary>
	internal Dictionary<KeyboardCommand, KeyCode> KeyBindings
	{
		get
		{
			int num = (int)ControlSettings.keyboardLayoutScheme;
			return this.keyBindingProfiles[num];
		}
		set
		{
			int num = (int)ControlSettings.keyboardLayoutScheme;
			this.keyBindingProfiles[num] = value;
		}
	}

	internal int lastEarnedStar;

	/// <summary>
	/// Start of the current campaign and general's block in skills, recomputed by InitGeneral.
	/// </summary>
	private int currentSkillOffset;

	/// <summary>
	/// The callback runs before PreInitializeAsync returns, so preInitialized is already set when
	/// Awake ends. Loading waits for the first Update.
	/// </summary>
	protected override void OnAwake()
	{
		base.OnAwake();
		this.PreInitializeAsync(delegate(bool success)
		{
			if (success)
			{
				this.preInitialized = true;
			}
			else
			{
				Debug.LogError("PlayerProfile pre-initialization failed");
			}
		});
	}

	/// <summary>
	/// All work happens synchronously, and the only call to the callback reports success. Each
	/// MissionProgress is created here because ResetProfile writes into existing entries rather
	/// than replacing them.
	/// </summary>
	private void PreInitializeAsync(OnPreInitializeComplete callback)
	{
		this.maxNation = Enum.GetValues(typeof(Nation)).Length;
		this.maxCampaigns = Enum.GetValues(typeof(Campaign)).Length;
		this.maxSkill = Enum.GetValues(typeof(SkillType)).Length;
		this.maxGeneralType = Enum.GetValues(typeof(GeneralType)).Length;
		this.maxMission = Enum.GetValues(typeof(Missions)).Length;
		this.selectedGenerals = new GeneralType[this.maxCampaigns];
		this.skills = new int[this.maxSkill * this.maxCampaigns * this.maxGeneralType];
		this.activeSkills = new int[this.maxSkill];
		this.missionProgress = new MissionProgress[this.maxMission];
		for (int i = 0; i < this.maxMission; i++)
		{
			this.missionProgress[i] = new MissionProgress();
		}
		this.addonWarningChecked = new bool[5];
		callback(true);
	}

	/// <summary>
	/// Opens the store flag for addon slot 2 before loading. Load then either restores the saved
	/// profile or creates and saves a fresh one.
	/// </summary>
	private void Initialize()
	{
		if (!MetaGameSingleton<Platform>.instance.IsInRestrictedRegion())
		{
			this.addonStoreStates[2] = true;
		}
		this.Load();
		this.InitAnalytics();
		this.skillsModeDebug = DebugSettings.SkillMode.Campaign;
		this.initialized = true;
	}

	/// <summary>
	/// Sends the build number, then the platform label as a second event under the same General
	/// type.
	/// </summary>
	private void InitAnalytics()
	{
		Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
		{
			{
				AnalyticsSubType.BuildNumber.ToString(),
				"Release: " + BuildInfo.buildNumber.ToString()
			}
		});
		string text = string.Empty;
		text = "STEAM";
		text += "_INTEGRATION";
		if (text.Length != 0)
		{
			Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
			{
				{
					AnalyticsSubType.Platform.ToString(),
					text
				}
			});
		}
	}

	/// <summary>
	/// Creates the Profile folder on first use, so callers can write to the returned path directly.
	/// Backup paths are built by inserting "backup_" after the last slash of this path.
	/// </summary>
	private static string GetProfileFilePath()
	{
		if (!Directory.Exists(Application.persistentDataPath + "/Profile"))
		{
			Directory.CreateDirectory(Application.persistentDataPath + "/Profile");
		}
		return Application.persistentDataPath + "/Profile/profile.savegame";
	}

	/// <summary>
	/// Indexes by MetaGame's current campaign, so the result changes when that campaign changes.
	/// </summary>
	internal GeneralType GetSelectedGeneral()
	{
		return this.selectedGenerals[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin];
	}

	/// <summary>
	/// Stores the general for the current campaign, then refreshes activeSkills from that general's
	/// block.
	/// </summary>
	internal void SetGeneral(GeneralType type)
	{
		this.selectedGenerals[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin] = type;
		this.InitGeneral();
	}

	/// <summary>
	/// Copies maxSkill entries into activeSkills, starting at the computed offset. Example with
	/// maxSkill 10 and maxGeneralType 3: campaign 1 with general 2 gives 1*10*3 + 2*10 = 50, so
	/// activeSkills receives entries 50 to 59. Later edits to skills are not seen until this runs
	/// again.
	/// </summary>
	internal void InitGeneral()
	{
		this.currentSkillOffset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * this.maxSkill * this.maxGeneralType + (int)this.GetSelectedGeneral() * this.maxSkill;
		for (int i = 0; i < this.maxSkill; i++)
		{
			this.activeSkills[i] = this.skills[this.currentSkillOffset + i];
		}
	}

	/// <summary>
	/// Writes newskills from the start of the current campaign's block, covering the campaign's
	/// generals in general-then-skill order. The caller's array length sets how many entries
	/// change. activeSkills is not refreshed here and nothing is saved.
	/// </summary>
	internal void SaveSkillsFromGeneralUI(int[] newskills)
	{
		int num = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * this.maxSkill * this.maxGeneralType;
		for (int i = 0; i < newskills.Length; i++)
		{
			this.skills[num + i] = newskills[i];
		}
	}

	/// <summary>
	/// Clears every active flag, then sets 1 for each listed skill, so duplicates are harmless. The
	/// stored skills table is neither read nor saved.
	/// </summary>
	internal void SetSkills(SkillType[] skillsToSet)
	{
		int i = 0;
		int num = this.activeSkills.Length;
		while (i < num)
		{
			this.activeSkills[i] = 0;
			i++;
		}
		SkillType[] array = skillsToSet;
		foreach (SkillType skillType in array)
		{
			this.activeSkills[(int)skillType] = 1;
		}
	}

	/// <summary>
	/// Answers in three ways. Mission GE01 disables every skill. In multiplayer the player's own
	/// row of multiSkills decides, and a missing player, an invalid AI strength or a negative
	/// general index yields false. In single player only the human player has skills, the debug
	/// mode can force all or none, and otherwise activeSkills decides.
	/// </summary>
	internal bool IsSkillAvaliable(PlayerId player, SkillType skill)
	{
		if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01)
		{
			return false;
		}
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			Player player2 = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(player);
			if (player2 == null || player2.aiStrength == Player.AIStrength.Invalid || player2.mpGeneralIndex < 0)
			{
				return false;
			}
			// Example with maxSkill 10: general index 2 and skill 4 read the flag at 2*10 + 4 =
			// 24.
			int num = player2.mpGeneralIndex * this.maxSkill;
			return this.multiSkills[num + (int)skill] > 0;
		}
		else
		{
			if (player != PlayerId.Human)
			{
				return false;
			}
			if (this.skillsModeDebug == DebugSettings.SkillMode.All)
			{
				return true;
			}
			if (this.skillsModeDebug == DebugSettings.SkillMode.None)
			{
				return false;
			}
			return this.activeSkills[(int)skill] > 0;
		}
	}

	/// <summary>
	/// Adds the skill system's accessibility check for a subtype. Because of short-circuiting, that
	/// check runs only when the player has the skill.
	/// </summary>
	internal bool IsSkillAvaliable(PlayerId player, SkillType skill, Subtype subtype)
	{
		return this.IsSkillAvaliable(player, skill) && MonoBehaviourSingleton<SkillSystem>.instance.IsSkillAccessible(skill, subtype);
	}

	/// <summary>
	/// Counts 4 possible stars for each non-bonus mission of the current campaign, so six such
	/// missions give 24.
	/// </summary>
	internal int GetMaxStars()
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			Campaign? missionCampaign = MetaGame.GetMissionCampaign((Missions)i);
			if (MetaGameSingleton<MetaGame>.instance.currentCampagin == missionCampaign && missionCampaign.HasValue && !GameParams.IsBonusMission((Missions)i))
			{
				num += 4;
			}
		}
		return num;
	}

	/// <summary>
	/// Sums GetEarnedStar over the campaign's non-bonus missions. Missions with no campaign never
	/// match, because the lifted comparison with null is false.
	/// </summary>
	internal int GetAvailableStars(Campaign campaign)
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			Campaign? missionCampaign = MetaGame.GetMissionCampaign((Missions)i);
			if (campaign == missionCampaign && missionCampaign.HasValue && !GameParams.IsBonusMission((Missions)i))
			{
				num += this.GetEarnedStar(i);
			}
		}
		return num;
	}

	internal int GetAvaliableStars()
	{
		return this.GetAvailableStars(MetaGameSingleton<MetaGame>.instance.currentCampagin);
	}

	/// <summary>
	/// Takes the better of the normal and easy-mode stars and adds one for the first challenge.
	/// Example: star 2, silverStar 3 and challenge1 set give 3 + 1 = 4.
	/// </summary>
	internal int GetEarnedStar(int index)
	{
		MissionProgress missionProgress = this.missionProgress[index];
		return Mathf.Max(missionProgress.star, missionProgress.silverStar) + (missionProgress.challenge1 ? 1 : 0);
	}

	internal int GetEarnedStar(Missions mission)
	{
		return this.GetEarnedStar((int)mission);
	}

	internal int GetEarnedStar()
	{
		return this.GetEarnedStar(MetaGameSingleton<MetaGame>.instance.currentMission);
	}

	internal int GetNormalStar(int index)
	{
		MissionProgress missionProgress = this.missionProgress[index];
		return missionProgress.star;
	}

	internal int GetNormalStar(Missions mission)
	{
		return this.GetNormalStar((int)mission);
	}

	internal int GetNormalStar()
	{
		return this.GetNormalStar((int)MetaGameSingleton<MetaGame>.instance.currentMission);
	}

	internal int GetSilverStar()
	{
		MissionProgress missionProgress = this.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission];
		return missionProgress.silverStar;
	}

	internal bool IsChallangeModeCompleted(Missions mission)
	{
		MissionProgress missionProgress = this.missionProgress[(int)mission];
		return missionProgress.challenge1;
	}

	/// <summary>
	/// Unlocked only when the normal-mode star count is exactly 3. Easy-mode stars do not count.
	/// </summary>
	internal bool IsChallengeModeUnlocked()
	{
		return this.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star == 3;
	}

	/// <summary>
	/// A mission counts once if it has a normal star. With includeEasy, an easy-mode star also
	/// counts when there is no normal star. Bonus missions and missions outside the campaign are
	/// skipped.
	/// </summary>
	internal int GetNumberOfMissionsCompletedInCampaign(Campaign campaign, bool includeEasy = false)
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			Campaign? missionCampaign = MetaGame.GetMissionCampaign((Missions)i);
			if (campaign == missionCampaign && missionCampaign.HasValue && !GameParams.IsBonusMission((Missions)i))
			{
				if (this.missionProgress[i].star > 0)
				{
					num++;
				}
				else if (includeEasy && this.missionProgress[i].silverStar > 0)
				{
					num++;
				}
			}
		}
		return num;
	}

	/// <summary>
	/// Same rule as the per-campaign count, applied to every mission that belongs to some campaign.
	/// </summary>
	internal int GetNumberOfMissionsCompletedInAnyCampaign(bool includeEasy = false)
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			if (MetaGame.GetMissionCampaign((Missions)i).HasValue && !GameParams.IsBonusMission((Missions)i))
			{
				if (this.missionProgress[i].star > 0)
				{
					num++;
				}
				else if (includeEasy && this.missionProgress[i].silverStar > 0)
				{
					num++;
				}
			}
		}
		return num;
	}

	/// <summary>
	/// Counts the pack's non-bonus missions finished at least once with the given general.
	/// isCompletedWithGeneral is indexed by the general's enum value.
	/// </summary>
	internal int GetNumberOfMissionsCompletedWithGeneral(CampaignPack campaignPack, GeneralType general)
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			if (MetaGame.GetMissionCampaign((Missions)i).HasValue && MetaGame.GetMissionCampaignPack((Missions)i) == campaignPack && !GameParams.IsBonusMission((Missions)i) && this.missionProgress[i].isCompletedWithGeneral[(int)general])
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Each mission adds up to two, one per completed challenge. A null campaign counts every
	/// campaign.
	/// </summary>
	internal int GetNumberOfChallangesCompleted(Campaign? campaign = null)
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			Campaign? missionCampaign = MetaGame.GetMissionCampaign((Missions)i);
			if (missionCampaign.HasValue && (campaign == null || missionCampaign == campaign) && !GameParams.IsBonusMission((Missions)i))
			{
				if (this.missionProgress[i].challenge1)
				{
					num++;
				}
				if (this.missionProgress[i].challenge2)
				{
					num++;
				}
			}
		}
		return num;
	}

	/// <summary>
	/// Only normal-mode stars are read. A mission counts when it has 3 or more.
	/// </summary>
	internal int GetNumberOfThreeStarMissions()
	{
		int num = 0;
		for (int i = 0; i < this.maxMission; i++)
		{
			if (MetaGame.GetMissionCampaign((Missions)i).HasValue && !GameParams.IsBonusMission((Missions)i) && this.missionProgress[i].star >= 3)
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Fills maxSkill entries starting at offset. Entries past the end of the given array become 0,
	/// and given entries beyond maxSkill are ignored.
	/// </summary>
	internal void SetMultiSkillTree(int offset, int[] skills)
	{
		int num = skills.Length;
		for (int i = 0; i < this.maxSkill; i++)
		{
			if (i < num)
			{
				this.multiSkills[i + offset] = skills[i];
			}
			else
			{
				this.multiSkills[i + offset] = 0;
			}
		}
	}

	/// <summary>
	/// Reallocates multiSkills to fit the prototype's generals and fills one row each, discarding
	/// any earlier contents. It must run before multiplayer skill checks.
	/// </summary>
	internal void InitMultiSkillTree()
	{
		this.multiSkills = new int[this.maxSkill * MultiplayerPrototype.instance.generals.Length];
		int i = 0;
		int num = MultiplayerPrototype.instance.generals.Length;
		while (i < num)
		{
			this.SetMultiSkillTree(i * this.maxSkill, MultiplayerPrototype.instance.generals[i].skills);
			i++;
		}
	}

	/// <summary>
	/// Clears one general's block and grants the tree's four base skills. The skill enum values are
	/// added to offset, so each must be below maxSkill to stay inside the block.
	/// </summary>
	internal void ResetSkillTree(int offset, SkillSystemPrototype.SkillTree skillTree)
	{
		for (int i = offset; i < offset + this.maxSkill; i++)
		{
			this.skills[i] = 0;
		}
		this.skills[offset + (int)skillTree.base1] = 1;
		this.skills[offset + (int)skillTree.base2] = 1;
		this.skills[offset + (int)skillTree.base3] = 1;
		this.skills[offset + (int)skillTree.base4] = 1;
	}

	/// <summary>
	/// Like ResetSkillTree, but it also grants the first two skills of tiers 1 and 2, eight skills
	/// in all.
	/// </summary>
	internal void ResetAddon1SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree)
	{
		for (int i = offset; i < offset + this.maxSkill; i++)
		{
			this.skills[i] = 0;
		}
		this.skills[offset + (int)skillTree.base1] = 1;
		this.skills[offset + (int)skillTree.base2] = 1;
		this.skills[offset + (int)skillTree.base3] = 1;
		this.skills[offset + (int)skillTree.base4] = 1;
		this.skills[offset + (int)skillTree.tier1Skill1] = 1;
		this.skills[offset + (int)skillTree.tier1Skill2] = 1;
		this.skills[offset + (int)skillTree.tier2Skill1] = 1;
		this.skills[offset + (int)skillTree.tier2Skill2] = 1;
	}

	/// <summary>
	/// Grants only the four base skills, the same as ResetSkillTree.
	/// </summary>
	internal void ResetAddon2SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree)
	{
		for (int i = offset; i < offset + this.maxSkill; i++)
		{
			this.skills[i] = 0;
		}
		this.skills[offset + (int)skillTree.base1] = 1;
		this.skills[offset + (int)skillTree.base2] = 1;
		this.skills[offset + (int)skillTree.base3] = 1;
		this.skills[offset + (int)skillTree.base4] = 1;
	}

	/// <summary>
	/// Grants the four base skills plus the first two tier-1 skills.
	/// </summary>
	internal void ResetAddon3SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree)
	{
		for (int i = offset; i < offset + this.maxSkill; i++)
		{
			this.skills[i] = 0;
		}
		this.skills[offset + (int)skillTree.base1] = 1;
		this.skills[offset + (int)skillTree.base2] = 1;
		this.skills[offset + (int)skillTree.base3] = 1;
		this.skills[offset + (int)skillTree.base4] = 1;
		this.skills[offset + (int)skillTree.tier1Skill1] = 1;
		this.skills[offset + (int)skillTree.tier1Skill2] = 1;
	}

	/// <summary>
	/// Grants the four base skills plus the first two tier-1 skills.
	/// </summary>
	internal void ResetAddon4SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree)
	{
		for (int i = offset; i < offset + this.maxSkill; i++)
		{
			this.skills[i] = 0;
		}
		this.skills[offset + (int)skillTree.base1] = 1;
		this.skills[offset + (int)skillTree.base2] = 1;
		this.skills[offset + (int)skillTree.base3] = 1;
		this.skills[offset + (int)skillTree.base4] = 1;
		this.skills[offset + (int)skillTree.tier1Skill1] = 1;
		this.skills[offset + (int)skillTree.tier1Skill2] = 1;
	}

	/// <summary>
	/// Rebuilds every general's block with the default tree for its campaign group. The offset
	/// advances by maxSkill for each campaign and general in walk order. It matches InitGeneral's
	/// formula only while these campaign ranges follow each other in enum order from zero and
	/// Infantry to Motorized covers every general type. activeSkills is not touched and nothing is
	/// saved.
	/// </summary>
	internal void ResetSkills()
	{
		int num = 0;
		for (Campaign campaign = Campaign.German; campaign <= Campaign.Soviet; campaign++)
		{
			GeneralType generalType = GeneralType.Infantry;
			while (generalType <= GeneralType.Motorized)
			{
				this.ResetSkillTree(num, SkillSystemPrototype.instance.GetSkillTree(campaign, generalType));
				num += this.maxSkill;
				generalType++;
			}
		}
		for (Campaign campaign2 = Campaign.DunkirkGerman; campaign2 <= Campaign.DunkirkGreatBritain; campaign2++)
		{
			GeneralType generalType2 = GeneralType.Infantry;
			while (generalType2 <= GeneralType.Motorized)
			{
				this.ResetAddon1SkillTree(num, SkillSystemPrototype.instance.GetSkillTree(campaign2, generalType2));
				num += this.maxSkill;
				generalType2++;
			}
		}
		for (Campaign campaign3 = Campaign.PacificJapan; campaign3 <= Campaign.PacificAmerica; campaign3++)
		{
			GeneralType generalType3 = GeneralType.Infantry;
			while (generalType3 <= GeneralType.Motorized)
			{
				this.ResetAddon2SkillTree(num, SkillSystemPrototype.instance.GetSkillTree(campaign3, generalType3));
				num += this.maxSkill;
				generalType3++;
			}
		}
		for (Campaign campaign4 = Campaign.FinlandFinn; campaign4 <= Campaign.FinlandRussian; campaign4++)
		{
			GeneralType generalType4 = GeneralType.Infantry;
			while (generalType4 <= GeneralType.Motorized)
			{
				this.ResetAddon3SkillTree(num, SkillSystemPrototype.instance.GetSkillTree(campaign4, generalType4));
				num += this.maxSkill;
				generalType4++;
			}
		}
		for (Campaign campaign5 = Campaign.AfricaAxis; campaign5 <= Campaign.AfricaAlly; campaign5++)
		{
			GeneralType generalType5 = GeneralType.Infantry;
			while (generalType5 <= GeneralType.Motorized)
			{
				this.ResetAddon4SkillTree(num, SkillSystemPrototype.instance.GetSkillTree(campaign5, generalType5));
				num += this.maxSkill;
				generalType5++;
			}
		}
	}

	/// <summary>
	/// Sends a one-off system analytics event, returns every field to its default, and saves, which
	/// overwrites the profile file.
	/// </summary>
	internal void ResetProfile()
	{
		Analytics.CustomEvent(AnalyticsType.system.ToString(), new Dictionary<string, object>
		{
			{
				"Language",
				Platform.GetLanguage()
			},
			{
				"CPU",
				SystemInfo.processorType
			},
			{
				"Model",
				SystemInfo.deviceModel
			},
			{
				"Vendor",
				SystemInfo.graphicsDeviceVendor
			},
			{
				"CPU Count",
				SystemInfo.processorCount.ToString()
			},
			{
				"GraphicsDeviceName",
				SystemInfo.graphicsDeviceName
			},
			{
				"Version",
				SystemInfo.graphicsDeviceVersion
			},
			{
				"GraphicsMemorySize",
				CommonUI.MBtoGB(SystemInfo.graphicsMemorySize)
			},
			{
				"ScreenSize",
				Screen.width.ToString() + "x" + Screen.height
			},
			{
				"OS",
				SystemInfo.operatingSystem
			}
		});
		for (int i = 0; i < this.maxCampaigns; i++)
		{
			// Every campaign starts with the Tank general.
			this.selectedGenerals[i] = GeneralType.Tank;
		}
		this.ResetSkills();
		for (int j = 0; j < this.maxMission; j++)
		{
			this.missionProgress[j].star = 0;
			this.missionProgress[j].silverStar = 0;
			this.missionProgress[j].easyModeSelected = false;
			this.missionProgress[j].challenge1 = false;
			this.missionProgress[j].challenge2 = false;
			this.missionProgress[j].bestScore = 0;
			int k = 0;
			int num = this.missionProgress[j].isCompletedWithGeneral.Length;
			while (k < num)
			{
				this.missionProgress[j].isCompletedWithGeneral[k] = false;
				k++;
			}
			this.missionProgress[j].extraContentWasVisited = false;
		}
		this.generalTooltip = false;
		this.starsTooltipCounter = 3;
		this.lastSelectedMPGeneralID = -1088930211;
		// Mission index 7 starts with one normal star, so the completion counters count it
		// whenever it is a non-bonus campaign mission.
		this.missionProgress[7].star = 1;
		// Built fresh from the default schemes, which discards any edited bindings.
		this.keyBindingProfiles = new Dictionary<KeyboardCommand, KeyCode>[2];
		this.keyBindingProfiles[0] = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.Classic);
		this.keyBindingProfiles[1] = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.SuddenStrike);
		this.Save();
	}

	/// <summary>
	/// Overwrites the normal star of every mission, even a higher one, marks general 0 as having
	/// completed it, and saves.
	/// </summary>
	internal void FinishAllMission(int star)
	{
		for (int i = 0; i < this.maxMission; i++)
		{
			this.missionProgress[i].star = star;
			this.missionProgress[i].isCompletedWithGeneral[0] = true;
		}
		this.Save();
	}

	/// <summary>
	/// Applies a result to the current mission. Stars and best score only rise, so stored star 2
	/// with result 1 keeps 2 while result 3 raises it to 3. The general used is always marked, the
	/// best general changes only with a new best score, and the flag for the challenge being played
	/// is set. The profile is saved at the end.
	/// </summary>
	internal void SetProgress(int star, int score, bool isEasyMode)
	{
		int num = (int)MetaGameSingleton<MetaGame>.instance.currentMission;
		if (isEasyMode)
		{
			if (this.missionProgress[num].silverStar < star)
			{
				this.missionProgress[num].silverStar = star;
			}
		}
		else if (this.missionProgress[num].star < star)
		{
			this.missionProgress[num].star = star;
		}
		GeneralType selectedGeneral = this.GetSelectedGeneral();
		if (this.missionProgress[num].bestScore < score)
		{
			this.missionProgress[num].bestScore = score;
			this.missionProgress[num].bestGeneral = selectedGeneral;
		}
		this.missionProgress[num].isCompletedWithGeneral[(int)selectedGeneral] = true;
		if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.First)
		{
			this.missionProgress[num].challenge1 = true;
		}
		else if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.Secondary)
		{
			this.missionProgress[num].challenge2 = true;
		}
		this.Save();
	}

	internal void SetExtraContentVisited(Missions mission)
	{
		this.missionProgress[(int)mission].extraContentWasVisited = true;
		this.Save();
	}

	public void Load()
	{
		this.LoadFromFile();
	}

	/// <summary>
	/// Reads the one-key-per-field PlayerPrefs layout. A stored version that differs from
	/// profileVersion resets and saves the whole profile, while a differing skill version rebuilds
	/// only the skill trees.
	/// </summary>
	private void LoadFromPlayerPrefs()
	{
		float @float = PlayerPrefs.GetFloat("profileVersion", 0f);
		if (@float == this.profileVersion)
		{
			for (int i = 0; i < this.maxCampaigns; i++)
			{
				// A missing key defaults to general value 1.
				this.selectedGenerals[i] = (GeneralType)PlayerPrefs.GetInt("selectedGeneral" + i, 1);
			}
			float @float2 = PlayerPrefs.GetFloat("skillVersion", 0f);
			if (@float2 == this.skillVersion)
			{
				for (int j = 0; j < this.skills.Length; j++)
				{
					this.skills[j] = PlayerPrefs.GetInt("skills_" + j, 0);
				}
			}
			else
			{
				this.ResetSkills();
			}
			for (int k = 0; k < this.maxMission; k++)
			{
				this.missionProgress[k].star = PlayerPrefs.GetInt("missionProgress_star_" + ((Missions)k).ToString(), 0);
				this.missionProgress[k].silverStar = PlayerPrefs.GetInt("missionProgress_silverStar_" + ((Missions)k).ToString(), 0);
				this.missionProgress[k].easyModeSelected = (PlayerPrefs.GetInt("missionProgress_easyModeSelected_" + ((Missions)k).ToString(), 0) > 0);
				this.missionProgress[k].challenge1 = (PlayerPrefs.GetInt("missionProgress_challenge1_" + ((Missions)k).ToString(), 0) > 0);
				this.missionProgress[k].challenge2 = (PlayerPrefs.GetInt("missionProgress_challenge2_" + ((Missions)k).ToString(), 0) > 0);
				this.missionProgress[k].bestScore = PlayerPrefs.GetInt("missionProgress_bestScore_" + ((Missions)k).ToString(), 0);
				this.missionProgress[k].bestGeneral = (GeneralType)PlayerPrefs.GetInt("missionProgress_bestGeneral_" + ((Missions)k).ToString(), 0);
				for (int l = 0; l < this.maxGeneralType; l++)
				{
					// This read passes no default, so a missing key reads as 0, which means false.
					this.missionProgress[k].isCompletedWithGeneral[l] = (PlayerPrefs.GetInt("missionProgress_isCompletedWithGeneral_" + ((Missions)k).ToString() + "_" + l.ToString()) > 0);
				}
				this.missionProgress[k].extraContentWasVisited = (PlayerPrefs.GetInt("missionProgress_extraContentWasVisited" + ((Missions)k).ToString(), 0) > 0);
			}
			this.unitsDestroyed = PlayerPrefs.GetInt("unitsDestroyed", 0);
			this.badgesEarned = PlayerPrefs.GetInt("badgesEarned", 0);
			this.generalTooltip = (PlayerPrefs.GetInt("generalTooltip", 0) > 0);
			this.starsTooltipCounter = PlayerPrefs.GetInt("starsTooltipCounter", 3);
			for (int m = 0; m < 5; m++)
			{
				MenuType key = (MenuType)m;
				// Keys are the MenuType name followed by "Avaliable", for menu values 0 to 4.
				this.addonWarningChecked[m] = (PlayerPrefs.GetInt(key + "Avaliable", 0) > 0);
			}
			this.lastSelectedMPGeneralID = PlayerPrefs.GetInt("lastSelecteMPGeneralID", -1088930211);
		}
		else
		{
			this.ResetProfile();
		}
	}

	private void LoadFromFile()
	{
		ProfileState localProfileState = this.GetLocalProfileState();
		this.LoadFromFile(localProfileState);
	}

	/// <summary>
	/// Has three outcomes. A null state after a failed read returns at once, because the message
	/// box flow will restore a backup or reset later. A state at least as new as profileVersion is
	/// copied in. Anything else, including having no file at all, resets and saves a fresh profile.
	/// </summary>
	private void LoadFromFile(ProfileState localProfile)
	{
		if (localProfile == null && this.invalidProfile)
		{
			return;
		}
		if (localProfile != null && this.profileVersion <= localProfile.profileVersion)
		{
			// Copies as many generals as both arrays hold. Slots beyond the stored length default
			// to Tank.
			Array.Copy(localProfile.selectedGenerals, this.selectedGenerals, Mathf.Min(localProfile.selectedGenerals.Length, this.selectedGenerals.Length));
			for (int i = localProfile.selectedGenerals.Length; i < this.selectedGenerals.Length; i++)
			{
				this.selectedGenerals[i] = GeneralType.Tank;
			}
			if (localProfile.skillVersion == this.skillVersion)
			{
				// Takes the loaded array by reference. It must already have the current length,
				// because only the skill version guards its layout.
				this.skills = localProfile.skills;
			}
			else
			{
				this.ResetSkills();
			}
			// Copies the shorter of the two lengths: with 40 stored and 45 current, the last five
			// keep the entries created in PreInitializeAsync. Entries are replaced by the loaded
			// objects, not copied field by field.
			int num = (this.missionProgress.Length >= localProfile.missionProgress.Length) ? localProfile.missionProgress.Length : this.missionProgress.Length;
			for (int j = 0; j < num; j++)
			{
				this.missionProgress[j] = localProfile.missionProgress[j];
			}
			this.unitsDestroyed = localProfile.unitsDestroyed;
			this.badgesEarned = localProfile.badgesEarned;
			this.generalTooltip = localProfile.generalTooltip;
			this.starsTooltipCounter = localProfile.starsTooltipCounter;
			// The stored array's length bounds the loop, so it must not exceed the five entries
			// allocated here.
			for (int k = 0; k < localProfile.addonWarningChecked.Length; k++)
			{
				this.addonWarningChecked[k] = localProfile.addonWarningChecked[k];
			}
			this.lastSelectedMPGeneralID = localProfile.lastSelecteMPGeneralID;
			// Zero counts as not set and is replaced with the default general ID.
			if (this.lastSelectedMPGeneralID == 0)
			{
				this.lastSelectedMPGeneralID = -1088930211;
			}
			this.LoadKeybindingProfiles(localProfile);
		}
		else
		{
			this.ResetProfile();
		}
	}

	/// <summary>
	/// Keeps the stored bindings and adds a default key only for commands they lack, so user
	/// rebinds survive while commands missing from the file get defaults. A file without bindings
	/// gets both default schemes. A non-null stored array must hold at least two dictionaries.
	/// </summary>
	private void LoadKeybindingProfiles(ProfileState localProfile)
	{
		this.keyBindingProfiles = localProfile.keyBindingProfiles;
		Dictionary<KeyboardCommand, KeyCode> scheme = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.Classic);
		Dictionary<KeyboardCommand, KeyCode> scheme2 = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.SuddenStrike);
		if (this.keyBindingProfiles == null)
		{
			this.keyBindingProfiles = new Dictionary<KeyboardCommand, KeyCode>[2];
			this.keyBindingProfiles[0] = scheme;
			this.keyBindingProfiles[1] = scheme2;
		}
		foreach (KeyValuePair<KeyboardCommand, KeyCode> current in scheme)
		{
			KeyboardCommand key = current.Key;
			KeyCode value = current.Value;
			if (!this.keyBindingProfiles[0].ContainsKey(key))
			{
				this.keyBindingProfiles[0].Add(key, value);
			}
		}
		foreach (KeyValuePair<KeyboardCommand, KeyCode> current2 in scheme2)
		{
			KeyboardCommand key2 = current2.Key;
			KeyCode value2 = current2.Value;
			if (!this.keyBindingProfiles[1].ContainsKey(key2))
			{
				this.keyBindingProfiles[1].Add(key2, value2);
			}
		}
	}

	public void Save()
	{
		this.SaveToFile();
	}

	/// <summary>
	/// The constructor's own arrays are replaced by references to the live arrays, so serialization
	/// reads the current values directly. The local write must come first, because the cloud upload
	/// reads the file back from disk.
	/// </summary>
	private void SaveToFile()
	{
		ProfileState profileState = new ProfileState();
		profileState.profileVersion = this.profileVersion;
		profileState.skillVersion = this.skillVersion;
		profileState.selectedGenerals = this.selectedGenerals;
		profileState.skills = this.skills;
		profileState.missionProgress = this.missionProgress;
		profileState.unitsDestroyed = this.unitsDestroyed;
		profileState.badgesEarned = this.badgesEarned;
		profileState.generalTooltip = this.generalTooltip;
		profileState.starsTooltipCounter = this.starsTooltipCounter;
		profileState.isDeveloperMode = this.isDeveloperMode;
		profileState.addonDebug = this.addonDebug;
		profileState.addonWarningChecked = this.addonWarningChecked;
		profileState.lastSelecteMPGeneralID = this.lastSelectedMPGeneralID;
		profileState.keyBindingProfiles = this.keyBindingProfiles;
		SaveGameSerializer.SaveProfile(GetProfileFilePath(), profileState);
		this.PropagateSaveProfileToSteamCloud();
	}

	/// <summary>
	/// Counterpart of LoadFromPlayerPrefs, one key per field. Its keys must match the ones read
	/// there, including the names built from each Missions value.
	/// </summary>
	private void SaveToPlayerPrefs()
	{
		PlayerPrefs.SetFloat("profileVersion", this.profileVersion);
		PlayerPrefs.SetFloat("skillVersion", this.skillVersion);
		for (int i = 0; i < this.maxCampaigns; i++)
		{
			PlayerPrefs.SetInt("selectedGeneral" + i, (int)this.selectedGenerals[i]);
		}
		for (int j = 0; j < this.skills.Length; j++)
		{
			PlayerPrefs.SetInt("skills_" + j, this.skills[j]);
		}
		for (int k = 0; k < this.maxMission; k++)
		{
			PlayerPrefs.SetInt("missionProgress_star_" + ((Missions)k).ToString(), this.missionProgress[k].star);
			PlayerPrefs.SetInt("missionProgress_silverStar_" + ((Missions)k).ToString(), this.missionProgress[k].silverStar);
			PlayerPrefs.SetInt("missionProgress_easyModeSelected_" + ((Missions)k).ToString(), (!this.missionProgress[k].easyModeSelected) ? 0 : 1);
			PlayerPrefs.SetInt("missionProgress_challenge1_" + ((Missions)k).ToString(), (!this.missionProgress[k].challenge1) ? 0 : 1);
			PlayerPrefs.SetInt("missionProgress_challenge2_" + ((Missions)k).ToString(), (!this.missionProgress[k].challenge2) ? 0 : 1);
			PlayerPrefs.SetInt("missionProgress_bestScore_" + ((Missions)k).ToString(), this.missionProgress[k].bestScore);
			PlayerPrefs.SetInt("missionProgress_bestGeneral_" + ((Missions)k).ToString(), (int)this.missionProgress[k].bestGeneral);
			for (int l = 0; l < this.maxGeneralType; l++)
			{
				PlayerPrefs.SetInt("missionProgress_isCompletedWithGeneral_" + ((Missions)k).ToString() + "_" + l.ToString(), (!this.missionProgress[k].isCompletedWithGeneral[l]) ? 0 : 1);
			}
			PlayerPrefs.SetInt("missionProgress_extraContentWasVisited" + ((Missions)k).ToString(), (!this.missionProgress[k].extraContentWasVisited) ? 0 : 1);
		}
		PlayerPrefs.SetInt("unitsDestroyed", this.unitsDestroyed);
		PlayerPrefs.SetInt("badgesEarned", this.badgesEarned);
		PlayerPrefs.SetInt("generalTooltip", (!this.generalTooltip) ? 0 : 1);
		PlayerPrefs.SetInt("starsTooltipCounter", this.starsTooltipCounter);
		PlayerPrefs.SetInt("isDeveloperMode", (!this.isDeveloperMode) ? 0 : 1);
		for (int m = 0; m < 5; m++)
		{
			MenuType key = (MenuType)m;
			PlayerPrefs.SetInt(key + "Avaliable", (!this.addonWarningChecked[m]) ? 0 : 1);
		}
		PlayerPrefs.SetInt("lastSelecteMPGeneralID", this.lastSelectedMPGeneralID);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// The first string is either a SaveGameVersion name or, in legacy streams, the scene name
	/// itself. Enum.Parse throws on an unknown name, which selects Legacy and reuses that string as
	/// the scene. Only newer streams carry a second string for the scene name, matching the two
	/// strings WriteProfileToReplay writes.
	/// </summary>
	internal SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(BinaryReader reader, ref string sceneName)
	{
		string a = reader.ReadString();
		SaveGameSerializer.SaveGameVersion result;
		try
		{
			result = (SaveGameSerializer.SaveGameVersion)Enum.Parse(typeof(SaveGameSerializer.SaveGameVersion), a);
		}
		catch
		{
			result = SaveGameSerializer.SaveGameVersion.Legacy;
		}
		if (result == SaveGameSerializer.SaveGameVersion.Legacy)
		{
			sceneName = a;
		}
		else
		{
			sceneName = reader.ReadString();
		}
		return result;
	}

	/// <summary>
	/// Expects the layout written by WriteProfileToReplay: two leading strings, which are skipped,
	/// then one serialized SaveGameProfileState. The campaign is derived from the stored mission
	/// and falls back to German when the mission has no campaign.
	/// </summary>
	internal void ReadProfileFromReplay(BinaryReader replayReader)
	{
		replayReader.ReadString();
		replayReader.ReadString();
		KiteSerializer.ObjectReader objectReader = new KiteSerializer.ObjectReader();
		objectReader.reader = replayReader;
		SaveGameProfileState saveGameProfileState = (SaveGameProfileState)objectReader.ReadObjectResult();
		MetaGameSingleton<MetaGame>.instance.currentMission = saveGameProfileState.currentMission;
		MetaGame instance = MetaGameSingleton<MetaGame>.instance;
		Campaign? missionCampaign = MetaGame.GetMissionCampaign(MetaGameSingleton<MetaGame>.instance.currentMission);
		instance.currentCampagin = ((!missionCampaign.HasValue) ? Campaign.German : missionCampaign.Value);
		Array.Copy(saveGameProfileState.selectedGenerals, this.selectedGenerals, Mathf.Min(saveGameProfileState.selectedGenerals.Length, this.selectedGenerals.Length));
		// Cleared first so that entries the replay does not supply end up as 0.
		Array.Clear(this.activeSkills, 0, this.maxSkill);
		if (saveGameProfileState.activeSkills != null)
		{
			// Copies the stored length, so a stored array must be no longer than activeSkills.
			Array.Copy(saveGameProfileState.activeSkills, this.activeSkills, saveGameProfileState.activeSkills.Length);
		}
		else
		{
			// Older replays stored whole skill tables. The slice for the current campaign and
			// general is located with a per-general stride of 44 rather than maxSkill, and when
			// the addon table is present its slice replaces the one taken from skills.
			int num = 44;
			int num2 = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * num * this.maxGeneralType + (int)this.GetSelectedGeneral() * num;
			Array.Copy(saveGameProfileState.skills, num2, this.activeSkills, 0, num);
			if (saveGameProfileState.addon1Skills != null)
			{
				Array.Copy(saveGameProfileState.addon1Skills, num2, this.activeSkills, 0, num);
			}
		}
	}

	/// <summary>
	/// Reads the oldest layout field by field: it skips a string and an int, reads the mission,
	/// skips four ints, then reads one general per nation and two int blocks of 44 entries per
	/// nation per general type. Every value must be consumed in this order so the reader ends up
	/// positioned after the profile.
	/// </summary>
	internal void ReadProfileFromLegacyReplay(BinaryReader replayReader)
	{
		replayReader.ReadString();
		replayReader.ReadInt32();
		MetaGameSingleton<MetaGame>.instance.currentMission = (Missions)replayReader.ReadInt32();
		MetaGame instance = MetaGameSingleton<MetaGame>.instance;
		Campaign? missionCampaign = MetaGame.GetMissionCampaign(MetaGameSingleton<MetaGame>.instance.currentMission);
		instance.currentCampagin = ((!missionCampaign.HasValue) ? Campaign.German : missionCampaign.Value);
		replayReader.ReadInt32();
		replayReader.ReadInt32();
		replayReader.ReadInt32();
		replayReader.ReadInt32();
		for (int i = 0; i < this.maxNation; i++)
		{
			this.selectedGenerals[i] = (GeneralType)replayReader.ReadInt32();
		}
		int num = 44;
		int num2 = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * num * this.maxGeneralType + (int)this.GetSelectedGeneral() * num;
		int num3 = num * this.maxNation * this.maxGeneralType;
		int[] array = new int[num3];
		int[] array2 = new int[num3];
		for (int j = 0; j < array.Length; j++)
		{
			array[j] = replayReader.ReadInt32();
		}
		for (int k = 0; k < array2.Length; k++)
		{
			array2[k] = replayReader.ReadInt32();
		}
		// Both blocks are sliced at the same offset. The second copy overwrites the first, so the
		// second block's slice is what remains.
		Array.Copy(array, num2, this.activeSkills, 0, num);
		Array.Copy(array2, num2, this.activeSkills, 0, num);
	}

	/// <summary>
	/// Writes the version string, the scene name and the serialized state. When called from the
	/// Loading scene, the mission name replaces the scene name. The debug fields are fixed, so a
	/// replay always records campaign skill mode and normal damage.
	/// </summary>
	internal void WriteProfileToReplay(BinaryWriter replayWriter, string versionString)
	{
		replayWriter.Write(versionString);
		string text = SceneManager.GetActiveScene().name;
		if (text == "Loading")
		{
			Missions currentMission = MetaGameSingleton<MetaGame>.instance.currentMission;
			text = currentMission.ToString();
		}
		replayWriter.Write(text);
		SaveGameProfileState saveGameProfileState = new SaveGameProfileState();
		saveGameProfileState.currentMission = MetaGameSingleton<MetaGame>.instance.currentMission;
		saveGameProfileState.isDeveloperMode = this.isDeveloperMode;
		saveGameProfileState.freeControlEnabled = false;
		saveGameProfileState.skillModeDebug = DebugSettings.SkillMode.Campaign;
		saveGameProfileState.damageModeDebug = DebugSettings.DamageMode.Normal;
		saveGameProfileState.selectedGenerals = this.selectedGenerals;
		saveGameProfileState.activeSkills = this.activeSkills;
		KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
		objectWriter.writer = replayWriter;
		objectWriter.WriteObject(saveGameProfileState, true);
	}

	/// <summary>
	/// Polls each frame until pre-initialization has finished, then initializes once.
	/// </summary>
	private void Update()
	{
		if (this.preInitialized && !this.initialized)
		{
			this.Initialize();
		}
	}

	/// <summary>
	/// Any nation other than German, Allied and Russian maps to Great Britain.
	/// </summary>
	public static Country GetDefaultCountry(Nation nation)
	{
		switch (nation)
		{
		case Nation.German:
			return Country.Germany;
		case Nation.Allied:
			return Country.UnitedStates;
		case Nation.Russian:
			return Country.SovietUnion;
		default:
			return Country.GreatBritain;
		}
	}

	/// <summary>
	/// Does nothing when Steam is not initialized. It reads the file SaveToFile has just written,
	/// so it must run after the local write. A failed cloud write is only logged.
	/// </summary>
	public void PropagateSaveProfileToSteamCloud()
	{
		if (!SteamManager.Initialized)
		{
			return;
		}
		byte[] bytes = File.ReadAllBytes(Application.persistentDataPath + "/Profile/profile.savegame");
		if (!SteamRemoteStorage.FileWrite("profile.savegame", bytes, bytes.Length))
		{
			Debug.LogError("PlayerProfile: cannot save Profile to Steam Cloud");
		}
	}

	/// <summary>
	/// Chooses the state to load. With no main file, the backup is read if present; otherwise the
	/// result is null, which makes LoadFromFile create a new profile. A main file that exists but
	/// fails to deserialize sets invalidProfile, keeps a timestamped copy of the backup, and starts
	/// a message box that offers to restore the backup when one exists or to start over. Null is
	/// then returned so loading waits for the player's choice.
	/// </summary>
	private ProfileState GetLocalProfileState()
	{
		string profileFilePath = GetProfileFilePath();
		// For example, .../Profile/profile.savegame becomes .../Profile/backup_profile.savegame.
		profileFilePath = profileFilePath.Insert(profileFilePath.LastIndexOf("/") + 1, "backup_");
		ProfileState state = null;
		if (!File.Exists(GetProfileFilePath()))
		{
			if (File.Exists(profileFilePath))
			{
				state = (SaveGameSerializer.LoadProfile(profileFilePath) as ProfileState);
			}
			return state;
		}
		state = (SaveGameSerializer.LoadProfile(GetProfileFilePath()) as ProfileState);
		if (state == null)
		{
			this.invalidProfile = true;
			this.SaveBackupProfileWithUniqueName();
			if (File.Exists(profileFilePath))
			{
				base.StartCoroutine(this.ShowLoadLastProfileMessageBox());
			}
			else
			{
				base.StartCoroutine(this.ShowNewProfileMessageBox());
			}
			return null;
		}
		return state;
	}

	/// <summary>
	/// Waits frame by frame for the message box singleton to exist. Confirming copies the backup
	/// over the main file, ignoring copy errors, then loads the backup, and shows the new-profile
	/// box if that also fails. The other choice quits.
	/// </summary>
	private IEnumerator ShowLoadLastProfileMessageBox()
	{
		while (MonoBehaviourSingleton<MessageBoxUI>.instance == null)
		{
			yield return 0;
		}
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesQuit, "FailedToLoadProfile", true);
		MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = delegate
		{
			string profileFilePath = PlayerProfile.GetProfileFilePath();
			profileFilePath = profileFilePath.Insert(profileFilePath.LastIndexOf("/") + 1, "backup_");
			try
			{
				File.Copy(profileFilePath, PlayerProfile.GetProfileFilePath(), true);
			}
			catch (Exception)
			{
			}
			// Reads from the backup path itself, so a failed copy does not stop the restore.
			ProfileState profileState = SaveGameSerializer.LoadProfile(profileFilePath) as ProfileState;
			if (profileState == null)
			{
				base.StartCoroutine(this.ShowNewProfileMessageBox());
			}
			else
			{
				this.invalidProfile = false;
				this.LoadFromFile(profileState);
			}
		};
		MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = delegate
		{
			Application.Quit();
		};
		yield break;
	}

	/// <summary>
	/// Waits for the message box and then for the end of a frame before showing it. Confirming
	/// clears invalidProfile and resets, which saves a fresh profile over the unreadable one. The
	/// other choice quits.
	/// </summary>
	private IEnumerator ShowNewProfileMessageBox()
	{
		while (MonoBehaviourSingleton<MessageBoxUI>.instance == null)
		{
			yield return 0;
		}
		yield return new WaitForEndOfFrame();
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesQuit, "FailedToLoadBackupProfile", true);
		MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = delegate
		{
			this.invalidProfile = false;
			this.ResetProfile();
		};
		MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = delegate
		{
			Application.Quit();
		};
		yield break;
	}

	/// <summary>
	/// Keeps the current backup under a name prefixed with the local time as year, two-digit month,
	/// day, hour, minute and second, followed by "_backup_". The file becomes
	/// "&lt;stamp&gt;_backup_backup_profile.savegame" in the same folder. Errors are swallowed so a
	/// failed copy does not block loading.
	/// </summary>
	private void SaveBackupProfileWithUniqueName()
	{
		try
		{
			string path = PlayerProfile.GetProfileFilePath();
			path = path.Insert(path.LastIndexOf("/") + 1, "backup_");
			if (File.Exists(path))
			{
				DateTime now = DateTime.Now;
				string str = string.Concat(new string[]
				{
					now.Year.ToString(),
					now.Month.ToString("00"),
					now.Day.ToString("00"),
					now.Hour.ToString("00"),
					now.Minute.ToString("00"),
					now.Second.ToString("00"),
					"_backup_"
				});
				string uniquePath = path.Insert(path.LastIndexOf("/") + 1, str);
				File.Copy(path, uniquePath, true);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Scans Steam Cloud's file list for "profile.savegame" and deserializes its bytes. It returns
	/// null when Steam is not initialized or the file is absent.
	/// </summary>
	private ProfileState GetRemoteProfileState()
	{
		if (!SteamManager.Initialized)
		{
			return null;
		}
		int fileCount = SteamRemoteStorage.GetFileCount();
		for (int i = 0; i < fileCount; i++)
		{
			int num;
			string fileNameAndSize = SteamRemoteStorage.GetFileNameAndSize(i, out num);
			if ("profile.savegame" == fileNameAndSize)
			{
				byte[] array = new byte[num];
				SteamRemoteStorage.FileRead(fileNameAndSize, array, num);
				return SaveGameSerializer.LoadProfile(array) as ProfileState;
			}
		}
		return null;
	}

	/// <summary>
	/// Uses whichever of the local and cloud states exists and merges them when both do.
	/// GetLocalProfileState may start message boxes as a side effect.
	/// </summary>
	private ProfileState GetMergedProfile()
	{
		ProfileState localProfileState = this.GetLocalProfileState();
		ProfileState remoteProfileState = this.GetRemoteProfileState();
		if (localProfileState == null && remoteProfileState == null)
		{
			return null;
		}
		if (remoteProfileState == null)
		{
			return localProfileState;
		}
		if (localProfileState == null)
		{
			return remoteProfileState;
		}
		return ProfileState.MergeProfileStates(localProfileState, remoteProfileState);
	}

	/// <summary>
	/// Index 0 is always Playable, indexes 1 to 5 come from UpdateAddonAvailability's table, and
	/// anything else is Unavailable.
	/// </summary>
	internal AddonVisibilityState GetAddonState(int index)
	{
		if (index == 0)
		{
			return AddonVisibilityState.Playable;
		}
		if (index > 0 && index <= 5)
		{
			return this.addonVisibilities[index];
		}
		return AddonVisibilityState.Unavailable;
	}

	/// <summary>
	/// For addons 1 to 4, an unreleased addon is Unavailable. A released addon with its bundle
	/// present is Playable. A released addon without its bundle is Purchaseable when its store flag
	/// allows, and Unavailable otherwise. Slot 5 depends on the preorder bundle alone.
	/// </summary>
	internal void UpdateAddonAvailability()
	{
		for (int i = 1; i < 5; i++)
		{
			if (!this.addonReleaseStates[i])
			{
				this.addonVisibilities[i] = AddonVisibilityState.Unavailable;
			}
			else
			{
				bool flag = AssetBundleManager.HaveAssetBundle(this.addonDataNames[i], string.Empty);
				if (flag)
				{
					this.addonVisibilities[i] = AddonVisibilityState.Playable;
				}
				else if (this.addonStoreStates[i])
				{
					this.addonVisibilities[i] = AddonVisibilityState.Purchaseable;
				}
				else
				{
					this.addonVisibilities[i] = AddonVisibilityState.Unavailable;
				}
			}
		}
		int num = 5;
		bool flag2 = AssetBundleManager.HaveAssetBundle(AssetBundleManager.AssetBundleNames.AddonPreorder, string.Empty);
		if (flag2)
		{
			this.addonVisibilities[num] = AddonVisibilityState.Playable;
		}
		else
		{
			this.addonVisibilities[num] = AddonVisibilityState.Unavailable;
		}
	}

	/// <summary>
	/// Serialized shape of the profile file. SaveToFile fills it from the live fields, and its
	/// version fields drive LoadFromFile's checks.
	/// </summary>
	private class ProfileState
	{
		internal float profileVersion;

		internal float skillVersion;

		internal GeneralType[] selectedGenerals;

		internal int[] skills;

		internal DebugSettings.SkillMode skillsModeDebug;

		internal MissionProgress[] missionProgress;

		internal int unitsDestroyed;

		internal int badgesEarned;

		internal bool generalTooltip;

		internal int starsTooltipCounter;

		internal bool isDeveloperMode;

		internal bool addonDebug;

		internal bool[] addonWarningChecked;

		internal int lastSelecteMPGeneralID;

		internal Dictionary<KeyboardCommand, KeyCode>[] keyBindingProfiles;

		/// <summary>
		/// Sizes its arrays from the singleton's counts, so pre-initialization must have run first.
		/// The missionProgress entries are left null.
		/// </summary>
		internal ProfileState()
		{
			PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
			this.selectedGenerals = new GeneralType[profile.maxCampaigns];
			this.skills = new int[profile.maxSkill * profile.maxCampaigns * profile.maxGeneralType];
			this.missionProgress = new MissionProgress[profile.maxMission];
			this.addonWarningChecked = new bool[5];
		}

		/// <summary>
		/// Writes into p1 and returns it, so p1 is changed in place. Versions, stars, silver stars
		/// and best score take the higher value, for example stars 2 and 3 give 3. Flags are
		/// combined with OR, and unitsDestroyed takes the higher count. General choices, skills,
		/// completed-with-general flags and the best general stay as in p1. Both arrays need at
		/// least maxMission non-null entries.
		/// </summary>
		internal static ProfileState MergeProfileStates(ProfileState p1, ProfileState p2)
		{
			ProfileState merged = p1;
			merged.profileVersion = (p1.profileVersion > p2.profileVersion) ? p1.profileVersion : p2.profileVersion;
			merged.skillVersion = (p1.skillVersion > p2.skillVersion) ? p1.skillVersion : p2.skillVersion;
			for (int i = 0; i < MetaGameSingleton<PlayerProfile>.instance.maxMission; i++)
			{
				MissionProgress first = p1.missionProgress[i];
				MissionProgress second = p2.missionProgress[i];
				MissionProgress target = merged.missionProgress[i];
				target.bestScore = (first.bestScore > second.bestScore) ? first.bestScore : second.bestScore;
				target.star = (first.star > second.star) ? first.star : second.star;
				target.silverStar = (first.silverStar > second.silverStar) ? first.silverStar : second.silverStar;
				target.challenge1 = first.challenge1 || second.challenge1;
				target.challenge2 = first.challenge2 || second.challenge2;
				target.extraContentWasVisited = first.extraContentWasVisited || second.extraContentWasVisited;
			}
			merged.unitsDestroyed = Mathf.Max(p1.unitsDestroyed, p2.unitsDestroyed);
			return merged;
		}
	}

	/// <summary>
	/// Profile data embedded in replays. The tables marked obsolete are read only when activeSkills
	/// is absent.
	/// </summary>
	private class SaveGameProfileState
	{
		internal Missions currentMission;

		internal bool isDeveloperMode;

		internal bool freeControlEnabled;

		internal DebugSettings.SkillMode skillModeDebug;

		internal DebugSettings.DamageMode damageModeDebug;

		internal GeneralType[] selectedGenerals;

		[KiteSerializer.Obsolete]
		internal int[] skills;

		[KiteSerializer.Obsolete]
		internal int[] addon1Skills;

		internal int[] activeSkills;
	}

	internal enum AddonVisibilityState
	{
		Unavailable,
		Available,
		Purchaseable,
		Playable,
		Hidden
	}

	/// <summary>
	/// Callback for PreInitializeAsync. True means the arrays were sized.
	/// </summary>
	private delegate void OnPreInitializeComplete(bool success);
}
