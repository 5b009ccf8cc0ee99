/*
 * Keeps a match's combat statistics and turns them into scores. OnUnitDied is the main entry
 * point: it sorts a destroyed unit into a DestroyedUnitType, adds its HP and a count to the local
 * player's totals, and advances badges through OnBadgeProgress. It separately updates the
 * per-player PlayerStats used in multiplayer and advances their badges through
 * OnBadgeProgressMultiplayer. GetTotalScore and GetMultiplayerTotalScore combine the damage totals
 * with badge counts capped at 10, and LogScores prints a breakdown in developer mode. IssueCommand
 * records which special commands were used, and ReportCommands and ReportBadges send those
 * commands and the earned badges as Unity Analytics custom events. Start allocates the per-player
 * records and the command flags, so it must run before any of these are used.
 */
using Kite;
using UnityEngine;
using UnityEngine.Analytics;
using System;
using System.Collections.Generic;

/// <summary>
/// 点数系統
/// 1. 点数計算
/// 2. バッチ達成時のイベント
/// 3. 被撃破内容
/// </summary>
class StatisticsSystem : MonoBehaviourSingleton<StatisticsSystem>
{
    /// <summary>
    /// Holds every BadgeType value, filled once by the static constructor in the order
    /// Enum.GetValues returns them. The score methods loop over this array.
    /// </summary>
    static BadgeType[] badgeTypes;
    /// <summary>
    /// Holds the counters for one player in multiplayer, with one instance per playerStats slot.
    /// The arrays are indexed by casting a DestroyedUnitType or BadgeType to int, so the values of
    /// those enums must run from 0 up to their count minus one.
    /// </summary>
    internal class PlayerStats {
        internal int damageCaused;
        internal int damageReceived;
        internal int[] destroyedUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];
        /// <summary>
        /// Counts units this player destroyed that were allied to them. GetDestroyedUnitsNumber
        /// shows this count in parentheses.
        /// </summary>
        internal int[] destroyedAlliledUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];   // 同盟ユニット被撃破
        internal int[] lostUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];       // 被撃破

        internal int[] badgeStatus = new int[Enum.GetValues(typeof(BadgeType)).Length];
    }


    static StatisticsSystem()
    {
        var values = Enum.GetValues(typeof(BadgeType));
        badgeTypes = new BadgeType[values.Length];

        for (int i = 0, max = values.Length; i < max; i++)
        {
            badgeTypes[i] = (BadgeType)values.GetValue(i);
        }
    }

    /// <summary>
    /// A flat bonus that GetTotalScore and GetMultiplayerTotalScore add after the badge bonuses. No
    /// code in this class changes it.
    /// </summary>
    internal int extraScore;    // 点数
    /// <summary>
    /// The sum of GetFullHP over enemy units destroyed, seen from the local player's side.
    /// </summary>
    internal int damageCaused;  // 击破点
    /// <summary>
    /// The sum of GetFullHP over the local player's own units that were lost.
    /// </summary>
    internal int damageReceived; // 損傷点

    /// <summary>
    /// The local player's badge counts, indexed by (int)BadgeType. Only OnBadgeProgress increments
    /// them.
    /// </summary>
    int[] badgeStatus = new int[Enum.GetValues(typeof(BadgeType)).Length]; // 達成状況

    /// <summary>
    /// Indexed by (int)DestroyedUnitType, so this fixed length must cover every value of that enum.
    /// </summary>
    internal int[] destroyedUnits = new int[8];   // 撃破
    internal int[] lostUnits = new int[8];       // 被撃破

    /// <summary>
    /// One slot per (int)PlayerId. The entries stay null until Start creates them, so OnUnitDied
    /// and the multiplayer getters must not run before Start.
    /// </summary>
    internal PlayerStats[] playerStats = new PlayerStats[8];

    /// <summary>
    /// Holds one flag per AnalyticsCommand value. Start allocates it, IssueCommand sets it and
    /// ReportCommands reads it.
    /// </summary>
    internal bool[] usedAnalyticsCommands;

    /// <summary>
    /// Start
    /// </summary>
    void Start()
    {
        for (int i = 0, max = 8; i < max; i++)
        {
            playerStats[i] = new PlayerStats();
        }

        usedAnalyticsCommands = new bool[Enum.GetValues(typeof(AnalyticsCommand)).Length];
    }

    /// <summary>
    /// Sends one GameStat event for each badge type earned at least once. The event carries only
    /// the badge name, so a badge earned five times still yields a single event.
    /// </summary>
    internal void ReportBadges()
    {
        int numBadges = Enum.GetValues(typeof(BadgeType)).Length;
        for(int i = 0, max = numBadges; i < max; i++)
        {
            var badge = (BadgeType)i;
            var number = GetBadgeNumber(badge);
            if (number > 0)
            {
                Analytics.CustomEvent(AnalyticsType.GameStat.ToString(), new Dictionary<string, object>
                {
                    { AnalyticsSubType.Badge.ToString(), badge.ToString() },
                });
            }
        }
    }

    /// <summary>
    /// Sends one GameStat event for each command that IssueCommand flagged, however many times that
    /// command was issued.
    /// </summary>
    internal void ReportCommands()
    {
        for(int i = 0; i < usedAnalyticsCommands.Length; i++)
        {
            if (usedAnalyticsCommands[i])
            {
                var cmd = (AnalyticsCommand)i;
                Analytics.CustomEvent(AnalyticsType.GameStat.ToString(), new Dictionary<string, object>
                {
                    { AnalyticsSubType.Commands.ToString(), cmd.ToString() },
                });
            }
        }
    }

    /// <summary>
    /// Maps a unit command to the AnalyticsCommand it counts as. Plain attacks count only when
    /// their special-ammo flag is set, and Repair counts only with the Reinforce flag. Commands
    /// that are not listed, or listed ones missing their flag, stay None and record nothing. For
    /// example, AttackUnit with APCRAttack sets the APCRAmmo flag, while AttackUnit without that
    /// flag is ignored.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, CommandFlags flags = CommandFlags.None)
    {
        AnalyticsCommand analyticsCommand = AnalyticsCommand.None;

        switch (commandType)
        {
            case UnitCommandType.AttackUnit:
                if ((flags & CommandFlags.APCRAttack) != 0)
                {
                    analyticsCommand = AnalyticsCommand.APCRAmmo;
                }
                break;
            case UnitCommandType.AttackGround:
                if ((flags & CommandFlags.ImprovedHEAttack) != 0)
                {
                    analyticsCommand = AnalyticsCommand.ImprovedHEAmmo;
                }
                break;
            case UnitCommandType.AttackUnitWithGrenade:
            case UnitCommandType.AttackGroundWithGrenade:
                analyticsCommand = AnalyticsCommand.Grenade;
                break;
            case UnitCommandType.AttackUnitWithPanzersfaust:
            case UnitCommandType.AttackGroundWithPanzerfaust:
                analyticsCommand = AnalyticsCommand.Panzerfaust;
                break;
            case UnitCommandType.AttackUnitWithGrenadeAT:
            case UnitCommandType.AttackGroundWithGrenadeAT:
                analyticsCommand = AnalyticsCommand.ATGrenade;
                break;
            case UnitCommandType.LayTNT:
                analyticsCommand = AnalyticsCommand.LayTNT;
                break;
            case UnitCommandType.LayMine:
                analyticsCommand = AnalyticsCommand.LayMine;
                break;
            case UnitCommandType.UseMedkit:
                analyticsCommand = AnalyticsCommand.Medkit;
                break;
            case UnitCommandType.UseRepairkit:
                analyticsCommand = AnalyticsCommand.RepairKit;
                break;
            case UnitCommandType.SetFortified:
                analyticsCommand = AnalyticsCommand.Fortify;
                break;
            case UnitCommandType.AttackGroundWithSmokeGrenade:
                analyticsCommand = AnalyticsCommand.SmokeGrenade;
                break;
            case UnitCommandType.UseSmokeGrenade:
                analyticsCommand = AnalyticsCommand.SmokeCharge;
                break;
            case UnitCommandType.AttackUnitWithRAM:
                analyticsCommand = AnalyticsCommand.Ram;
                break;
            case UnitCommandType.AttackUnitWithFirepower2:
                analyticsCommand = AnalyticsCommand.FirePower2;
                break;
            case UnitCommandType.UseEmergencySupplies:
                analyticsCommand = AnalyticsCommand.EmergencySupplies;
                break;
            case UnitCommandType.OpenHatch:
                analyticsCommand = AnalyticsCommand.OpenHatch;
                break;
            case UnitCommandType.Repair:
                if ((flags & CommandFlags.Reinforce) != 0)
                {
                    analyticsCommand = AnalyticsCommand.ReinforceUnit;
                }
                break;
        }

        if (analyticsCommand == AnalyticsCommand.None)
        {
            return;
        }

        // The flag is only ever set to true, so repeated commands are harmless, and no code here
        // clears it.
        usedAnalyticsCommands[(int)analyticsCommand] = true;
    }

    /// <summary>
    /// Records a destruction in two ways: first in the local player's totals and badges, then in
    /// the per-player multiplayer stats. The attacker may be null; in that case only the victim's
    /// loss is recorded.
    /// </summary>
    internal void OnUnitDied(ServerUnit attacker, ServerUnit unit)
    {
        // 部分的なメカは除く
        if (unit.IsAbandoned() || unit.scoreGranted || unit.prototype.IsBuilding() || unit.IsWarshipModule())
        {
            return;
        }
        // Marking the unit as scored makes any later call for the same unit return at the guard
        // above, so a unit reported dead twice is counted once. Abandoned units, buildings and
        // warship modules are never counted.
        unit.scoreGranted = true;

        DestroyedUnitType destroyedUnitType = GetDestroyedUnitType(unit.prototype.subtype);

        // 自ユニットの場合
        if (IsOwnUnit(unit.state.player))
        {
            // An own loss adds the unit's full HP and one loss in its category. For example, a
            // tank with 400 full HP adds 400 to damageReceived and 1 to lostUnits[Tank].
            damageReceived += unit.GetFullHP();
            lostUnits[(int)destroyedUnitType]++;
        }
        else if (!MonoBehaviourSingleton<GameLogic>.instance.IsAlly(
                MonoBehaviourSingleton<GameLogic>.instance.localPlayer,
                unit.state.player))
        {
            // Only units not allied with the local player count as enemy kills. The loss of an
            // ally who is not the local player changes neither local total.
            damageCaused += unit.GetFullHP();
            destroyedUnits[(int)destroyedUnitType]++;

            if(attacker != null)
            {
                // The Housing badge requires that the victim died inside a building that still has
                // HP, is not a trench and has no active crew left.
                if(unit.IsInBuilding() &&
                    unit.ownerUnit.state.hp > 0 &&
                    unit.ownerUnit.GetUnitType() != UnitType.Trench &&
                    unit.ownerUnit.crewManager.GetActiveCrewNumber() == 0)
                {
                    OnBadgeProgress(BadgeType.Housing, attacker);
                }

                // Demolisher needs a ground vehicle destroyed by a mine or TNT unit acting as the
                // attacker, and AirSupport needs a ground vehicle destroyed by an aircraft.
                // OnBadgeProgress ignores both unless the attacker belongs to the local player.
                if( unit.IsGroundVehicle() &&
                    (attacker.GetUnitType() == UnitType.Mine || attacker.GetUnitType() == UnitType.TNT))
                {
                    OnBadgeProgress(BadgeType.Demolisher, attacker);
                }
                if( unit.IsGroundVehicle() && attacker.GetUnitType() == UnitType.Aircraft )
                {
                    OnBadgeProgress(BadgeType.AirSupport, attacker);
                }
            }
        }

        int playerIndex;
        // マルチ用

        // 破壊ユニットの統計
        if (attacker != null)
        {
            // The multiplayer stats use the attacker's PlayerId as the playerStats index, and they
            // add prototype hp rather than GetFullHP.
            playerIndex = (int)attacker.state.player;

            // Applies the same badge conditions as above, but credits whichever player attacked,
            // with no local-player filter.
            if (!MonoBehaviourSingleton<GameLogic>.instance.IsAlly(attacker.state.player, unit.state.player))
            {
                playerStats[playerIndex].destroyedUnits[(int)destroyedUnitType]++;
                playerStats[playerIndex].damageCaused += unit.prototype.hp;

                if (unit.IsInBuilding() &&
                       unit.ownerUnit.state.hp > 0 &&
                       unit.ownerUnit.GetUnitType() != UnitType.Trench &&
                       unit.ownerUnit.crewManager.GetActiveCrewNumber() == 0)
                {
                    OnBadgeProgressMultiplayer(BadgeType.Housing, attacker);
                }

                if (unit.IsGroundVehicle() &&
                    (attacker.GetUnitType() == UnitType.Mine || attacker.GetUnitType() == UnitType.TNT))
                {
                    OnBadgeProgressMultiplayer(BadgeType.Demolisher, attacker);
                }
                if (unit.IsGroundVehicle() && attacker.GetUnitType() == UnitType.Aircraft)
                {
                    OnBadgeProgressMultiplayer(BadgeType.AirSupport, attacker);
                }
            }
            else
            {
                // Killing an ally still counts, but only in this separate tally, with no damage
                // and no badges.
                playerStats[playerIndex].destroyedAlliledUnits[(int)destroyedUnitType]++;
            }
        }

        // 損失ユニットの統計
        playerIndex = (int)unit.state.player;
        // The victim's owner always records the loss, whether or not an attacker was given.
        playerStats[playerIndex].damageReceived += unit.prototype.hp;
        playerStats[playerIndex].lostUnits[(int)destroyedUnitType]++;
    }

    /// <summary>
    /// 計算結果
    /// </summary>
    internal void LogScores()
    {
        // This output is only for diagnostics, and nothing is logged outside developer mode.
        if (!PlayerProfile.instance.isDeveloperMode)
        {
            return;
        }

        // 基本点
        float baseScore = damageCaused - damageReceived * 1f;
        Debug.Log("Base Score: damageCaused - damageReceived * Multiplier =  Score: " + damageCaused + "-" + damageReceived + "*" + 1f + " = " + baseScore + "\n");

        // バッチ点
        foreach (var type in badgeTypes)
        {
            // Uses the capped count, as the score does. Each line shows baseScore × count × the
            // rate of its case below, and the last line reports the result of GetTotalScore.
            var num = GetBadgeNumberForScore(type);
            switch (type)
            {
                case BadgeType.CaptureEnemyUnit:

                    Debug.Log(" + " + type.ToString() + " num: " + num + " score: " + (baseScore * num * 0.005f) + "\n");
                    break;
                case BadgeType.SteelWall:
                case BadgeType.KilledVehicleByInfantry:
                case BadgeType.Backstab:
                case BadgeType.Wounded:
                case BadgeType.DestoryAirplane:
                case BadgeType.Headshot:
                case BadgeType.AirSupport:
                    Debug.Log(" + " + type.ToString() + " num: " + num + " score: " + (baseScore * num * 0.01f) + "\n");
                    break;
                case BadgeType.SteelWallExtended:
                case BadgeType.KilledVehicleByInfantryExtended:
                case BadgeType.BackstabExtended:
                case BadgeType.CaptureEnemyUnitExtended:
                case BadgeType.HeadshotExtended:
                case BadgeType.Housing:
                case BadgeType.Demolisher:
                    Debug.Log(" + " + type.ToString() + " num: " + num + " score: " + (baseScore * num * 0.03f) + "\n");
                    break;
            }
        }

        // 最終得点
        Debug.Log("Total Score: " + GetTotalScore() + "\n");
    }


    /// <summary>
    /// 最終点数の取得
    /// </summary>
    internal int GetTotalScore()
    {
        // The base score is damage dealt minus damage received. Each badge then adds 0.5%, 1% or
        // 3% of that base, depending on its group, for each time it was earned, counting up to 10
        // times. Badges that are not listed add nothing. Example: damageCaused 1000 and
        // damageReceived 200 give a base of 800. Three Headshot badges add 800×3×0.005 = 12.
        // Twelve Demolisher badges are capped to 10 and add 800×10×0.03 = 240. With extraScore 50
        // the result is 1102.
        float score = damageCaused - damageReceived * 1f;
        // Bonuses are computed from this fixed copy of the base, so they don't compound on each
        // other.
        float baseScore = score;

        foreach (var type in badgeTypes)
        {
            switch (type)
            {
                case BadgeType.SteelWall:
                case BadgeType.CaptureEnemyUnit:
                case BadgeType.Headshot:
                case BadgeType.Wounded:
                    score += baseScore * GetBadgeNumberForScore(type) * 0.005f;
                    break;
                case BadgeType.SteelWallExtended:
                case BadgeType.KilledVehicleByInfantry:
                case BadgeType.Backstab:
                case BadgeType.CaptureEnemyUnitExtended:
                case BadgeType.HeadshotExtended:
                case BadgeType.DestoryAirplane:
                case BadgeType.Housing:
                case BadgeType.AirSupport:
                    score += baseScore * GetBadgeNumberForScore(type) * 0.01f;
                    break;
                case BadgeType.KilledVehicleByInfantryExtended:
                case BadgeType.BackstabExtended:
                case BadgeType.Demolisher:
                    score += baseScore * GetBadgeNumberForScore(type) * 0.03f;
                    break;
            }
        }

        score += extraScore;

        // A negative base also makes every badge bonus negative, and clamping keeps the returned
        // score at 0 or above. The cast then truncates toward zero, so 12.9 becomes 12.
        if (score < 0)
        {
            score = 0;
        }

        return (int)score;
    }

    internal int GetMultiplayerTotalScore(PlayerId player)
    {
        // The multiplayer base is the player's damageCaused alone, and losses don't subtract from
        // it. The badge rates and the cap of 10 are the same as in GetTotalScore, but the badge
        // counts are that player's own.
        float score = playerStats[(int)player].damageCaused;
        float baseScore = score;

        foreach (var type in badgeTypes)
        {
            switch (type)
            {
                case BadgeType.SteelWall:
                case BadgeType.CaptureEnemyUnit:
                case BadgeType.Headshot:
                case BadgeType.Wounded:
                    score += baseScore * GetBadgeNumberForScore(player, type) * 0.005f;
                    break;
                case BadgeType.SteelWallExtended:
                case BadgeType.KilledVehicleByInfantry:
                case BadgeType.Backstab:
                case BadgeType.CaptureEnemyUnitExtended:
                case BadgeType.HeadshotExtended:
                case BadgeType.DestoryAirplane:
                case BadgeType.Housing:
                case BadgeType.AirSupport:
                    score += baseScore * GetBadgeNumberForScore(player, type) * 0.01f;
                    break;
                case BadgeType.KilledVehicleByInfantryExtended:
                case BadgeType.BackstabExtended:
                case BadgeType.Demolisher:
                    score += baseScore * GetBadgeNumberForScore(player, type) * 0.03f;
                    break;
            }
        }

        // The same extraScore is added for every player.
        score += extraScore;

        if (score < 0)
        {
            score = 0;
        }

        return (int)score;
    }

    /// <summary>
    /// バッチ件数の取得
    /// 点数計算用
    /// </summary>
    /// <param name="type">バッチ種類</param>
    /// <returns>件数</returns>
    internal int GetBadgeNumberForScore(BadgeType type)
    {
        // Caps the count at 10, so further badges stop raising the score; a count of 14 is used as
        // 10.
        return Mathf.Min(GetBadgeNumber(type), 10);
    }

    internal int GetBadgeNumber(BadgeType type)
    {
        return badgeStatus[(int)type];
    }

    internal int GetBadgeNumberForScore(PlayerId player, BadgeType type)
    {
        return Mathf.Min(GetBadgeNumber(player, type), 10);
    }

    internal int GetBadgeNumber(PlayerId player, BadgeType type)
    {
        return playerStats[(int)player].badgeStatus[(int)type];
    }

    /// <summary>
    /// Returns the uncapped total of all local badges, unlike the capped counts the score uses.
    /// </summary>
    internal int GetAllBadgeNumber()
    {
        int total = 0;
        for (int i = 0, max = badgeStatus.Length; i < max; i++)
        {
            total += GetBadgeNumber((BadgeType)i);
        }
        return total;
    }

    /// <summary>
    /// バッチ達成
    /// </summary>
    /// <param name="type">バッジ種類</param>
    /// <param name="unit">ユニット</param>
    internal void OnBadgeProgress(BadgeType type, ServerUnit unit)
    {
        // Only badges earned by the local player's units are counted and raise an OnBadgeEvent;
        // all others are dropped.
        if (!IsOwnUnit(unit.state.player))
        {
            return;
        }

        badgeStatus[(int)type]++;

        // バッジ獲得時のイベント
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnBadgeEvent(type, unit));
    }

    internal void OnBadgeProgressMultiplayer(BadgeType type, ServerUnit unit)
    {
        // Indexes by the ident of the unit's player and has no ownership filter, so any player's
        // units progress here.
        int playerIndex = (int)unit.GetPlayer().ident;
        playerStats[playerIndex].badgeStatus[(int)type]++;
    }

    /// <summary>
    /// 自分のユニットかのチェック
    /// </summary>
    /// <param name="player">ユニットのプレイヤー</param>
    bool IsOwnUnit(PlayerId player)
    {
        return player == MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
    }

    /// <summary>
    /// Returns the player's total enemy kills as text, followed by allied kills in parentheses when
    /// there are any. For example, 5 enemy and 2 allied kills give 5(2), while 5 and 0 give 5.
    /// </summary>
    internal string GetDestroyedUnitsNumber(int player)
    {
        string retStr = string.Empty;

        int numKillUnits = 0;
        for(int i = 0, max = Enum.GetValues(typeof(DestroyedUnitType)).Length; i < max; i++)
        {
            numKillUnits += playerStats[player].destroyedUnits[i];
        }
        retStr += numKillUnits;
        numKillUnits = 0;
        for (int i = 0, max = Enum.GetValues(typeof(DestroyedUnitType)).Length; i < max; i++)
        {
            numKillUnits += playerStats[player].destroyedAlliledUnits[i];
        }
        if (numKillUnits > 0)
        {
            retStr += "(" + numKillUnits + ")";
        }
        return retStr;
    }

    /// <summary>
    /// Sums the player's losses over all DestroyedUnitType categories.
    /// </summary>
    internal int GetLostUnitsNumber(int player)
    {
        int total = 0;
        for (int i = 0, max = Enum.GetValues(typeof(DestroyedUnitType)).Length; i < max; i++)
        {
            total += playerStats[player].lostUnits[i];
        }
        return total;
    }

    /// <summary>
    /// Sorts unit subtypes into the categories that OnUnitDied counts. Any subtype not listed falls
    /// into Other.
    /// </summary>
    DestroyedUnitType GetDestroyedUnitType(Subtype type)
    {
        switch (type)
        {
            case Subtype.Rifle:
            case Subtype.SMG:
            case Subtype.MG:
            case Subtype.TankCrew:
            case Subtype.Sniper:
            case Subtype.Medic:
            case Subtype.Officer:
            case Subtype.Mortar:
            case Subtype.ATRifle:
            case Subtype.Panzerschreck:
            case Subtype.Pilot:
            case Subtype.Paratrooper:
            case Subtype.Engineer:
                return DestroyedUnitType.Infantry;

            case Subtype.LightTank:
            case Subtype.MediumTank:
            case Subtype.HeavyTank:
                return DestroyedUnitType.Tank;

            case Subtype.SPAntiTank:
            case Subtype.TowedAntiTank:
                return DestroyedUnitType.AntiTank;

            case Subtype.SPArtillery:
            case Subtype.SPAA:
            case Subtype.AA:
                return DestroyedUnitType.Artillery;

            case Subtype.ReconCar:
            case Subtype.Transporter:
            case Subtype.Repair:
            case Subtype.Supply:
                return DestroyedUnitType.Vehicle;

            case Subtype.Airplane:
                return DestroyedUnitType.Aircraft;

        }
        return DestroyedUnitType.Other;
    }
}
