/*
 * Tracks progress against a fixed table of 61 achievements and passes every unlock to a
 * SteamStatsAndAchievements component that it adds to its own GameObject. Game code reports events
 * through OnUnitDied, OnCampaignMissionCompleted and OnMultiplayerMissionCompleted. The campaign
 * handler copies counters from PlayerProfile into this class's fields, then walks the table and
 * unlocks entries whose thresholds are met, many of them only while the matching campaign pack is
 * active. Kill counts are batched: OnUnitDied only raises a flag, and Update checks the two kill
 * achievements at most once every 30 seconds. Each unlock path ends in CheckMasterAchievement, and
 * the handlers and Update do nothing until Initialize has run.
 */
using UnityEngine;

internal class AchievementSystem : MetaGameSingleton<AchievementSystem> {
    /// <summary>
    /// Created in OnAwake, so it exists before any handler can run; every unlock, stat store and
    /// reset goes through it.
    /// </summary>
    private SteamStatsAndAchievements steam;
    /// <summary>
    /// Set only by Initialize. Update, Reset and all three event handlers return at once while it
    /// is false.
    /// </summary>
    internal bool initialized;
    /// <summary>
    /// The counter fields below are snapshots that OnCampaignMissionCompleted refreshes from
    /// PlayerProfile before it evaluates thresholds. They appear in the same order as the StatsID
    /// members at the end of the class.
    /// </summary>
    internal int starsEarnedInTheGermanCampaign;
    internal int starsEarnedInTheSovietCampaign;
    internal int starsEarnedInTheAlliedCampaign;
    internal int missionsCompletedInTheGermanCampaign;
    internal int missionsCompletedInTheSovietCampaign;
    internal int missionsCompletedInTheAlliedCampaign;
    internal int missionsCompletedWithInfantryCommander;
    internal int missionsCompletedWithTankCommander;
    internal int missionsCompletedWithSupportCommander;
    /// <summary>
    /// Incremented only by OnUnitDied. It is also written to PlayerProfile so the profile holds the
    /// same running total.
    /// </summary>
    internal int unitsDestroyed;
    /// <summary>
    /// Last count of achieved base-game entries seen by CheckMasterAchievement. The master entry is
    /// only re-evaluated when this value changes.
    /// </summary>
    internal int achievementsCompleted;
    internal int addon1StarsEarnedInTheGermanCampaign;
    internal int addon1StarsEarnedInTheAlliedCampaign;
    internal int addon1MissionsCompletedInTheGermanCampaign;
    internal int addon1MissionsCompletedInTheAlliedCampaign;
    internal int addon3StarsEarnedInTheFinnishCampaign;
    internal int addon3StarsEarnedInTheSovietCampaign;
    internal int addon3MissionsCompletedInTheFinnishCampaign;
    internal int addon3MissionsCompletedOnNormalInTheFinnishCampaign;
    internal int addon3MissionsCompletedInTheSovietCampaign;
    internal int addon3MissionsCompletedOnNormalInTheSovietCampaign;
    internal int addon4StarsEarnedInTheAxisCampaign;
    internal int addon4StarsEarnedInTheAlliedCampaign;
    internal int addon4MissionsCompletedInTheAxisCampaign;
    internal int addon4MissionsCompletedOnNormalInTheAxisCampaign;
    internal int addon4MissionsCompletedInTheAlliedCampaign;
    internal int addon4MissionsCompletedOnNormalInTheAlliedCampaign;
    internal int addon2StarsEarnedInTheUSCampaign;
    internal int addon2StarsEarnedInTheJapanieseCampaign;
    internal int addon2MissionsCompletedInTheUSCampaign;
    internal int addon2MissionsCompletedInTheJapanieseCampaign;
    internal int addon2MissionsCompletedWithInfantryCommander;
    internal int addon2MissionsCompletedWithTankCommander;
    internal int addon2MissionsCompletedWithSupportCommander;
    internal int addon2ChallangeMissionsCompletedInTheUSCampaign;
    internal int addon2ChallangeMissionsCompletedInTheJapanieseCampaign;
    /// <summary>
    /// Measured in Time.unscaledTime, so pausing or changing the time scale does not lengthen the
    /// wait between kill checks.
    /// </summary>
    private const float unitsDestroyedUpdateInterval = 30f;
    /// <summary>
    /// Time of the last kill-achievement check. Update compares it with
    /// unitsDestroyedUpdateInterval to throttle the checks.
    /// </summary>
    private float lastUnitsDestroyedUpdateTime;
    /// <summary>
    /// Raised by OnUnitDied and cleared by Update. Many kills inside one interval therefore cause a
    /// single check.
    /// </summary>
    private bool needUnitsDestroyedUpdate;
    /// <summary>
    /// The length matches AchievementID.COUNT (61). Entries stay null until InitializeAchievements
    /// fills index i with the entry for id i.
    /// </summary>
    internal AchievementSystem.Achievement[] achievements = new AchievementSystem.Achievement[61];

    /// <summary>
    /// If Initialize has already run, the table is rebuilt so every slot holds an entry again.
    /// </summary>
    protected override void OnAwake() {
        this.steam = base.gameObject.AddComponent<SteamStatsAndAchievements>();
        if (this.initialized) {
            this.InitializeAchievements();
        }
    }

    /// <summary>
    /// The table is built before the flag is set, so no handler that passes the initialized check
    /// can meet a null slot.
    /// </summary>
    internal void Initialize() {
        this.InitializeAchievements();
        this.initialized = true;
    }

    private void Update() {
        if (!this.initialized) {
            return;
        }
        // Runs only when a kill was reported and more than 30 unscaled seconds have passed since
        // the last check. Example: kills at 10 s and 20 s after a check at 0 s are both handled by
        // the first frame after 30 s.
        if (this.needUnitsDestroyedUpdate && Time.unscaledTime > this.lastUnitsDestroyedUpdateTime + AchievementSystem.unitsDestroyedUpdateInterval) {
            // A stat store is requested before the unlock checks run.
            this.RequireStatStore(true);
            // Example: with 1500 kills, GetPercent(1500, 1000) clamps to 100 and unlocks the
            // entry, while GetPercent(1500, 10000) gives 15 and does nothing.
            this.UpdateAchievement(this.GetAchievement(AchievementSystem.AchievementID.Destroy1000Units), this.GetPercent(this.unitsDestroyed, 1000));
            this.UpdateAchievement(this.GetAchievement(AchievementSystem.AchievementID.Destroy10000Units), this.GetPercent(this.unitsDestroyed, 10000));
            // A kill unlock can raise the base-game count, so the master entry is checked next.
            this.CheckMasterAchievement();
            // The timestamp is reset and the flag cleared, so kills during the next 30 seconds
            // only raise the flag again.
            this.lastUnitsDestroyedUpdateTime = Time.unscaledTime;
            this.needUnitsDestroyedUpdate = false;
        }
    }

    /// <summary>
    /// The hard-coded 61 must match both the array length and AchievementID.COUNT. Because index i
    /// gets id i, the table order follows the enum order.
    /// </summary>
    private void InitializeAchievements() {
        for (int i = 0, iLength = 61; i < iLength; i++) {
            this.achievements[i] = new AchievementSystem.Achievement((AchievementSystem.AchievementID)i);
        }
    }

    /// <summary>
    /// Marks the entry achieved locally before passing it to the Steam component. This method does
    /// not check the flag first, and Update and CheckMasterAchievement call it without checking the
    /// flag either.
    /// </summary>
    internal void UnlockAchievement(AchievementSystem.Achievement achievement) {
        achievement.achieved = true;
        this.steam.UnlockAchievement(achievement);
    }

    /// <summary>
    /// A value below 100 is dropped, so partial progress is never reported. Only a reading of 100
    /// or more from GetPercent leads to an unlock.
    /// </summary>
    internal void UpdateAchievement(AchievementSystem.Achievement achievement, uint percent) {
        if (percent >= 100u) {
            this.UnlockAchievement(achievement);
        }
    }

    internal void DebugFillAchievementUIData() {
        this.steam.DebugFillAchievementUIData();
    }

    /// <summary>
    /// The frequent argument is not passed on; each caller gets the same RequireStatStore call on
    /// the Steam component.
    /// </summary>
    private void RequireStatStore(bool frequent) {
        this.steam.RequireStatStore();
    }

    /// <summary>
    /// The ContextMenu attribute lists this method in the component's context menu in the Unity
    /// Inspector, where it can be run by hand.
    /// </summary>
    [ContextMenu("Reset achievements")]
    internal void Reset() {
        if (!this.initialized) {
            return;
        }
        this.steam.ResetStatsAndAchievements();
    }

    /// <summary>
    /// Counts achieved entries in slots 0 to 25, which hold CompleteAllOtherAchievements through
    /// Destroy1000Units in enum order. The range includes the master entry at slot 0, and the
    /// Length check guards against a shorter table.
    /// </summary>
    private int GetNumberOfUnlockedBaseGameAchievements() {
        int unlockedCount = 0;
        for (int i = 0; i < this.achievements.Length && i < 26; i++) {
            if (this.achievements[i].achieved) {
                unlockedCount++;
            }
        }
        return unlockedCount;
    }

    /// <summary>
    /// Linear search by id. It returns null when no entry carries the id, and callers pass the
    /// result straight to UpdateAchievement.
    /// </summary>
    private AchievementSystem.Achievement GetAchievement(AchievementSystem.AchievementID id) {
        for (int i = 0; i < this.achievements.Length; i++) {
            if (this.achievements[i].id == id) {
                return this.achievements[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Only the victim matters here. It is counted when it is not null and its owner is not an ally
    /// of the local player.
    /// </summary>
    internal void OnUnitDied(Unit attacker, Unit unit) {
        if (!this.initialized) {
            return;
        }
        if (unit != null && !MonoBehaviourSingleton<GameLogic>.instance.IsAlly(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, unit.state.player)) {
            this.unitsDestroyed++;
            MetaGameSingleton<PlayerProfile>.instance.unitsDestroyed = this.unitsDestroyed;
            // The kill achievements are not evaluated here. Update picks them up once the throttle
            // interval has passed.
            this.needUnitsDestroyedUpdate = true;
        }
    }

    /// <summary>
    /// Refreshes every counter from PlayerProfile, works out which campaign pack is active, and
    /// then tests each entry that is not yet achieved. Finally it requests a stat store and checks
    /// the master entry.
    /// </summary>
    internal void OnCampaignMissionCompleted() {
        if (!this.initialized) {
            return;
        }
        this.starsEarnedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.German);
        this.starsEarnedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.Soviet);
        this.starsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.Allied);
        // The base-game campaigns pass false as the second argument. The addon totals pass true,
        // and the addon OnNormal fields pass false for the same campaigns.
        this.missionsCompletedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.German, false);
        this.missionsCompletedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.Soviet, false);
        this.missionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.Allied, false);
        // These commander counts are taken for the base-game pack, whichever pack is active now.
        this.missionsCompletedWithInfantryCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Infantry);
        this.missionsCompletedWithTankCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Tank);
        this.missionsCompletedWithSupportCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Support);
        this.addon1StarsEarnedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.DunkirkGerman);
        this.addon1StarsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.DunkirkAllied);
        this.addon1MissionsCompletedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.DunkirkGerman, true);
        this.addon1MissionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.DunkirkAllied, true);
        this.addon3StarsEarnedInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.FinlandFinn);
        this.addon3StarsEarnedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.FinlandSoviet);
        this.addon3MissionsCompletedInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandFinn, true);
        this.addon3MissionsCompletedOnNormalInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandFinn, false);
        this.addon3MissionsCompletedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandSoviet, true);
        this.addon3MissionsCompletedOnNormalInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandSoviet, false);
        this.addon4StarsEarnedInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.AfricaAxis);
        this.addon4StarsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.AfricaAllied);
        this.addon4MissionsCompletedInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAxis, true);
        this.addon4MissionsCompletedOnNormalInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAxis, false);
        this.addon4MissionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAllied, true);
        this.addon4MissionsCompletedOnNormalInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAllied, false);
        this.addon2StarsEarnedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.PacificUs);
        this.addon2StarsEarnedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.PacificJapan);
        this.addon2MissionsCompletedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.PacificUs, true);
        this.addon2MissionsCompletedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.PacificJapan, true);
        this.addon2MissionsCompletedWithInfantryCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Infantry);
        this.addon2MissionsCompletedWithTankCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Tank);
        this.addon2MissionsCompletedWithSupportCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Support);
        // The challenge counts are taken separately for each Pacific campaign. JungleWarfare and
        // PushingToTheLimit each need three of their own.
        this.addon2ChallangeMissionsCompletedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted(new Campaign?(Campaign.PacificUs));
        this.addon2ChallangeMissionsCompletedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted(new Campaign?(Campaign.PacificJapan));
        // Each flag compares the same campaignPack value, so at most one of the five can be true.
        bool isBaseGame = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.BaseGame;
        bool isAddon1 = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1;
        bool isAddon3 = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon3;
        bool isAddon4 = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4;
        bool isAddon2 = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2;
        // Each case below ends with continue and moves on to the next entry. Only
        // PushingToTheLimit uses break, which leaves the switch and reaches the check after it.
        foreach (AchievementSystem.Achievement item in this.achievements) {
            if (!item.achieved) {
                AchievementSystem.AchievementID id = item.id;
                switch (id) {
                // The base-game star and completion entries are only checked while the base-game
                // pack is active. Example: 20 of 28 stars gives floor(71.4) = 71 and nothing
                // happens, while 28 or more gives 100 and unlocks.
                case AchievementSystem.AchievementID.Earn28StarsInTheGermanCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.starsEarnedInTheGermanCampaign, 28));
                    continue;
                case AchievementSystem.AchievementID.Earn28StarsInTheSovietCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.starsEarnedInTheSovietCampaign, 28));
                    continue;
                case AchievementSystem.AchievementID.Earn28StarsInTheAlliedCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.starsEarnedInTheAlliedCampaign, 28));
                    continue;
                case AchievementSystem.AchievementID.CompleteTheGermanCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    // Seven missions are needed. Six completed gives floor(85.7) = 85, so the
                    // entry stays locked until the seventh.
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedInTheGermanCampaign, 7));
                    continue;
                case AchievementSystem.AchievementID.CompleteTheSovietCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedInTheSovietCampaign, 7));
                    continue;
                case AchievementSystem.AchievementID.CompleteTheAlliedCampaign:
                    if (!isBaseGame) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedInTheAlliedCampaign, 7));
                    continue;
                case AchievementSystem.AchievementID.SteelWallX10OnASingleMission:
                    // The badge entries sum the normal and extended badge counts from
                    // StatisticsSystem and are not tied to a campaign pack. Example: 6 SteelWall
                    // plus 4 SteelWallExtended makes 10 and unlocks.
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.SteelWall) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.SteelWallExtended) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.TankHunterX10OnASingleMission:
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.KilledVehicleByInfantry) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.KilledVehicleByInfantryExtended) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.BackstabberX10OnASingleMission:
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Backstab) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.BackstabExtended) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.PillagerX10OnASingleMission:
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.CaptureEnemyUnit) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.CaptureEnemyUnitExtended) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.DeadeyeX10OnASingleMission:
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Headshot) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.HeadshotExtended) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.CombatMedicX10OnASingleMission:
                    // This is the only badge entry that reads a single badge type, with no
                    // extended count added.
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Wounded) < 10) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                // The commander entries are not tied to a pack, and they use the base-game
                // commander counts. Example: 3 infantry-commander missions gives 60, so the
                // 5-mission entry stays locked.
                case AchievementSystem.AchievementID.Complete5MissionsWithAnInfantryCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithInfantryCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.Complete5MissionsWithATankCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithTankCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.Complete5MissionsWithASupportCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithSupportCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.Complete21MissionsWithAnInfantryCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithInfantryCommander, 21));
                    continue;
                case AchievementSystem.AchievementID.Complete21MissionsWithATankCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithTankCommander, 21));
                    continue;
                case AchievementSystem.AchievementID.Complete21MissionsWithASupportCommander:
                    this.UpdateAchievement(item, this.GetPercent(this.missionsCompletedWithSupportCommander, 21));
                    continue;
                case AchievementSystem.AchievementID.Collect25BadgesOnASingleMission:
                    // Needs a total of at least 25 from GetAllBadgeNumber across all badge types.
                    if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetAllBadgeNumber() < 25) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Complete1CampaignMission:
                    // Unlocks once the profile reports at least one available star from any
                    // campaign.
                    if (MetaGameSingleton<PlayerProfile>.instance.GetAvaliableStars() < 1) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Complete1CampaignMissionChallange:
                    if (MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted(null) < 1) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Complete1CampaignMissionFor3Stars:
                    if (MetaGameSingleton<PlayerProfile>.instance.GetNumberOfThreeStarMissions() < 1) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                // Both kill entries are skipped here because Update evaluates them from
                // unitsDestroyed.
                case AchievementSystem.AchievementID.Destroy10000Units:
                    continue;
                case AchievementSystem.AchievementID.Destroy1000Units:
                    continue;
                case AchievementSystem.AchievementID.LastStand:
                    // The Addon1 mission entries need the Addon1 pack active and at least one star
                    // earned on that mission. A value of zero or less leaves the entry locked.
                    if (!isAddon1 || MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_AL01) <= 0) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.ExtractionPoint:
                    if (!isAddon1 || MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_AL02) <= 0) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Encirclement:
                    if (!isAddon1 || MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_GE01) <= 0) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.RelentlessAssault:
                    if (!isAddon1 || MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_GE02) <= 0) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Historian:
                    if (!isAddon1) {
                        continue;
                    }
                    // Missions from both Addon1 sides are added together. Example: 3 German plus 1
                    // Allied makes 4 of 4, which gives 100 and unlocks.
                    int addon1MissionsCompleted = this.addon1MissionsCompletedInTheGermanCampaign + this.addon1MissionsCompletedInTheAlliedCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon1MissionsCompleted, 4));
                    continue;
                case AchievementSystem.AchievementID.HeroOfDunkirk:
                    if (!isAddon1) {
                        continue;
                    }
                    // Stars from both sides are added together against 16. Example: 10 plus 4
                    // gives 14, floor(87.5) = 87, and nothing happens.
                    int addon1StarsEarned = this.addon1StarsEarnedInTheGermanCampaign + this.addon1StarsEarnedInTheAlliedCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon1StarsEarned, 16));
                    continue;
                case AchievementSystem.AchievementID.AlphaUrsaeMinoris:
                    if (!isAddon3) {
                        continue;
                    }
                    // Stars from both Addon3 sides are added together and compared against 24.
                    int addon3StarsEarned = this.addon3StarsEarnedInTheFinnishCampaign + this.addon3StarsEarnedInTheSovietCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon3StarsEarned, 24));
                    continue;
                case AchievementSystem.AchievementID.ArcticTrip:
                    if (!isAddon3) {
                        continue;
                    }
                    // Missions from both Addon3 sides are added together and compared against 6.
                    int addon3MissionsCompleted = this.addon3MissionsCompletedInTheFinnishCampaign + this.addon3MissionsCompletedInTheSovietCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon3MissionsCompleted, 6));
                    continue;
                case AchievementSystem.AchievementID.NordicDefiance:
                    if (!isAddon3) {
                        continue;
                    }
                    // Reads the count taken with false as the second argument, and needs 3 for the
                    // Finnish side.
                    this.UpdateAchievement(item, this.GetPercent(this.addon3MissionsCompletedOnNormalInTheFinnishCampaign, 3));
                    continue;
                case AchievementSystem.AchievementID.WinterMarch:
                    if (!isAddon3) {
                        continue;
                    }
                    // This is the same test against the Soviet side's false-argument count.
                    this.UpdateAchievement(item, this.GetPercent(this.addon3MissionsCompletedOnNormalInTheSovietCampaign, 3));
                    continue;
                case AchievementSystem.AchievementID.Grounded:
                    // Each of these entries needs the Addon3 pack active and challenge mode
                    // completed on one named mission.
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI01_Suomussalmi)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.PainAndSuffering:
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI02_Mannerheim)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.FinalCountdown:
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI03_Tali)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.HungrySnipers:
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU01_Suomussalmi)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.TrueHunters:
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU02_Salla)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.Scavenger:
                    if (!isAddon3 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU03_Mannerheim)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.HowlsOfSirocco:
                    if (!isAddon4) {
                        continue;
                    }
                    // Stars from both Addon4 sides are added together against 24. Example: 12 plus
                    // 11 gives 23, floor(95.8) = 95, so the entry stays locked.
                    int addon4StarsEarned = this.addon4StarsEarnedInTheAxisCampaign + this.addon4StarsEarnedInTheAlliedCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon4StarsEarned, 24));
                    continue;
                case AchievementSystem.AchievementID.WhenDustSettles:
                    if (!isAddon4) {
                        continue;
                    }
                    // Missions from both Addon4 sides are added together and compared against 6.
                    int addon4MissionsCompleted = this.addon4MissionsCompletedInTheAxisCampaign + this.addon4MissionsCompletedInTheAlliedCampaign;
                    this.UpdateAchievement(item, this.GetPercent(addon4MissionsCompleted, 6));
                    continue;
                case AchievementSystem.AchievementID.AfricaCorps:
                    if (!isAddon4) {
                        continue;
                    }
                    // Uses the Axis count taken with false as the second argument, compared
                    // against 3.
                    this.UpdateAchievement(item, this.GetPercent(this.addon4MissionsCompletedOnNormalInTheAxisCampaign, 3));
                    continue;
                case AchievementSystem.AchievementID.DesertRats:
                    if (!isAddon4) {
                        continue;
                    }
                    // Uses the Allied count taken with false as the second argument, compared
                    // against 3.
                    this.UpdateAchievement(item, this.GetPercent(this.addon4MissionsCompletedOnNormalInTheAlliedCampaign, 3));
                    continue;
                case AchievementSystem.AchievementID.NoFlyBoys:
                    // Each of these entries needs the Addon4 pack active and challenge mode
                    // completed on one named mission.
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX01_Sidi)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.AngryStings:
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX02_Tobruk)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.FreeLootDenied:
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX03_Kasserine)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.StandingAlone:
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL01_Sidi)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.EliteArmy:
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL02_Elalamein)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.NoIronbirds:
                    if (!isAddon4 || !MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL03_Mareth_Line)) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.SemperFidelis:
                    if (!isAddon2) {
                        continue;
                    }
                    // The Addon2 star entries are checked per side and not combined. Each side
                    // needs 20 stars on its own.
                    this.UpdateAchievement(item, this.GetPercent(this.addon2StarsEarnedInTheUSCampaign, 20));
                    continue;
                case AchievementSystem.AchievementID.NeverSurrender:
                    if (!isAddon2) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.addon2StarsEarnedInTheJapanieseCampaign, 20));
                    continue;
                case AchievementSystem.AchievementID.FinalTour:
                    if (!isAddon2) {
                        continue;
                    }
                    // Each Addon2 side needs 5 completed missions of its own.
                    this.UpdateAchievement(item, this.GetPercent(this.addon2MissionsCompletedInTheUSCampaign, 5));
                    continue;
                case AchievementSystem.AchievementID.DavidAgainstGoliath:
                    if (!isAddon2) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.addon2MissionsCompletedInTheJapanieseCampaign, 5));
                    continue;
                case AchievementSystem.AchievementID.FieldCommand:
                    if (!isAddon2) {
                        continue;
                    }
                    // FieldCommand reads the Addon2 tank-commander count, and FleetCommand below
                    // reads the infantry-commander count.
                    this.UpdateAchievement(item, this.GetPercent(this.addon2MissionsCompletedWithTankCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.FleetCommand:
                    if (!isAddon2) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.addon2MissionsCompletedWithInfantryCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.AuxiliaryCommand:
                    if (!isAddon2) {
                        continue;
                    }
                    this.UpdateAchievement(item, this.GetPercent(this.addon2MissionsCompletedWithSupportCommander, 5));
                    continue;
                case AchievementSystem.AchievementID.JungleWarfare:
                    // Needs the Addon2 pack active and at least 3 challenge missions completed in
                    // the US campaign.
                    if (!isAddon2 || this.addon2ChallangeMissionsCompletedInTheUSCampaign < 3) {
                        continue;
                    }
                    this.UnlockAchievement(item);
                    continue;
                case AchievementSystem.AchievementID.PushingToTheLimit:
                    // break leaves the switch and reaches the Japanese challenge test below. The
                    // default case skips every id without a case, such as WinASkirmishBattle and
                    // CompleteAllOtherAchievements, which other methods handle.
                    break;
                default:
                    continue;
                }
                // Reached only for PushingToTheLimit. It needs the Addon2 pack active and at least
                // 3 challenge missions in the Japanese campaign.
                if (isAddon2 && this.addon2ChallangeMissionsCompletedInTheJapanieseCampaign >= 3) {
                    this.UnlockAchievement(item);
                }
            }
        }
        // The master check comes after the loop, so it sees every unlock made during this pass.
        this.RequireStatStore(false);
        this.CheckMasterAchievement();
    }

    /// <summary>
    /// Unlocks the skirmish entry if it is not yet achieved. The loop checks every entry but
    /// matches only that one id.
    /// </summary>
    internal void OnMultiplayerMissionCompleted() {
        if (!this.initialized) {
            return;
        }
        foreach (AchievementSystem.Achievement item in this.achievements) {
            if (!item.achieved && item.id == AchievementSystem.AchievementID.WinASkirmishBattle) {
                this.UnlockAchievement(item);
            }
        }
        this.RequireStatStore(false);
        this.CheckMasterAchievement();
    }

    /// <summary>
    /// The master entry is only re-evaluated when the base-game count differs from the cached
    /// value. Example: a change from 24 to 25 gives GetPercent(25, 25) = 100 and unlocks it, and an
    /// unchanged count skips the lookup.
    /// </summary>
    public void CheckMasterAchievement() {
        int numberOfUnlockedBaseGameAchievements = this.GetNumberOfUnlockedBaseGameAchievements();
        if (numberOfUnlockedBaseGameAchievements != this.achievementsCompleted) {
            this.achievementsCompleted = numberOfUnlockedBaseGameAchievements;
            this.UpdateAchievement(this.GetAchievement(AchievementSystem.AchievementID.CompleteAllOtherAchievements), this.GetPercent(this.achievementsCompleted, 25));
        }
    }

    /// <summary>
    /// Clamps max to be at least 0, clamps current into the range 0 to max, and floors the ratio
    /// times 100. Example: GetPercent(20, 28) gives floor(71.43) = 71, and GetPercent(30, 28)
    /// clamps to 28 and gives 100.
    /// </summary>
    private uint GetPercent(int current, int max) {
        max = Mathf.Max(0, max);
        current = Mathf.Clamp(current, 0, max);
        return (uint)Mathf.FloorToInt((float)current / (float)max * 100f);
    }

    /// <summary>
    /// One table entry. The handlers read and set only id and achieved, and InitializeAchievements
    /// uses the id-only constructor.
    /// </summary>
    internal class Achievement {
        public AchievementSystem.AchievementID id;
        public string name;
        public string description;
        public bool achieved;

        /// <summary>
        /// Both constructors start the entry with achieved set to true. The campaign and
        /// multiplayer loops only evaluate entries whose flag is false.
        /// </summary>
        public Achievement(AchievementSystem.AchievementID achievementID) {
            this.id = achievementID;
            this.name = string.Empty;
            this.description = string.Empty;
            this.achieved = true;
        }

        /// <summary>
        /// This overload also takes a display name and description, which are stored as given.
        /// </summary>
        public Achievement(AchievementSystem.AchievementID achievementID, string name, string desc) {
            this.id = achievementID;
            this.name = name;
            this.description = desc;
            this.achieved = true;
        }
    }

    /// <summary>
    /// The member order sets each entry's table slot. The first 26 members are the range that
    /// GetNumberOfUnlockedBaseGameAchievements counts, so inserting or reordering members shifts
    /// that range. COUNT is 61, which matches the table size.
    /// </summary>
    internal enum AchievementID {
        CompleteAllOtherAchievements,
        Earn28StarsInTheGermanCampaign,
        Earn28StarsInTheSovietCampaign,
        Earn28StarsInTheAlliedCampaign,
        CompleteTheGermanCampaign,
        CompleteTheSovietCampaign,
        CompleteTheAlliedCampaign,
        SteelWallX10OnASingleMission,
        TankHunterX10OnASingleMission,
        BackstabberX10OnASingleMission,
        PillagerX10OnASingleMission,
        DeadeyeX10OnASingleMission,
        CombatMedicX10OnASingleMission,
        WinASkirmishBattle,
        Complete5MissionsWithAnInfantryCommander,
        Complete5MissionsWithATankCommander,
        Complete5MissionsWithASupportCommander,
        Complete21MissionsWithAnInfantryCommander,
        Complete21MissionsWithATankCommander,
        Complete21MissionsWithASupportCommander,
        Collect25BadgesOnASingleMission,
        Complete1CampaignMission,
        Complete1CampaignMissionChallange,
        Complete1CampaignMissionFor3Stars,
        Destroy10000Units,
        Destroy1000Units,
        LastStand,
        ExtractionPoint,
        Encirclement,
        RelentlessAssault,
        Historian,
        HeroOfDunkirk,
        AlphaUrsaeMinoris,
        ArcticTrip,
        NordicDefiance,
        WinterMarch,
        Grounded,
        PainAndSuffering,
        FinalCountdown,
        HungrySnipers,
        TrueHunters,
        Scavenger,
        HowlsOfSirocco,
        WhenDustSettles,
        AfricaCorps,
        DesertRats,
        NoFlyBoys,
        AngryStings,
        FreeLootDenied,
        StandingAlone,
        EliteArmy,
        NoIronbirds,
        SemperFidelis,
        NeverSurrender,
        FinalTour,
        DavidAgainstGoliath,
        FieldCommand,
        FleetCommand,
        AuxiliaryCommand,
        JungleWarfare,
        PushingToTheLimit,
        COUNT
    }

    /// <summary>
    /// Has one member for each counter field above, in the same declaration order, followed by
    /// COUNT.
    /// </summary>
    internal enum StatsID {
        starsEarnedInTheGermanCampaign,
        starsEarnedInTheSovietCampaign,
        starsEarnedInTheAlliedCampaign,
        missionsCompletedInTheGermanCampaign,
        missionsCompletedInTheSovietCampaign,
        missionsCompletedInTheAlliedCampaign,
        missionsCompletedWithInfantryCommander,
        missionsCompletedWithTankCommander,
        missionsCompletedWithSupportCommander,
        unitsDestroyed,
        achievementsCompleted,
        addon1StarsEarnedInTheGermanCampaign,
        addon1StarsEarnedInTheAlliedCampaign,
        addon1MissionsCompletedInTheGermanCampaign,
        addon1MissionsCompletedInTheAlliedCampaign,
        addon3StarsEarnedInTheFinnishCampaign,
        addon3StarsEarnedInTheSovietCampaign,
        addon3MissionsCompletedInTheFinnishCampaign,
        addon3MissionsCompletedOnNormalInTheFinnishCampaign,
        addon3MissionsCompletedInTheSovietCampaign,
        addon3MissionsCompletedOnNormalInTheSovietCampaign,
        addon4StarsEarnedInTheAxisCampaign,
        addon4StarsEarnedInTheAlliedCampaign,
        addon4MissionsCompletedInTheAxisCampaign,
        addon4MissionsCompletedOnNormalInTheAxisCampaign,
        addon4MissionsCompletedInTheAlliedCampaign,
        addon4MissionsCompletedOnNormalInTheAlliedCampaign,
        addon2StarsEarnedInTheUSCampaign,
        addon2StarsEarnedInTheJapanieseCampaign,
        addon2MissionsCompletedInTheUSCampaign,
        addon2MissionsCompletedInTheJapanieseCampaign,
        addon2MissionsCompletedWithInfantryCommander,
        addon2MissionsCompletedWithTankCommander,
        addon2MissionsCompletedWithSupportCommander,
        addon2ChallangeMissionsCompletedInTheUSCampaign,
        addon2ChallangeMissionsCompletedInTheJapanieseCampaign,
        COUNT
    }
}
