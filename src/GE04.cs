/*
 * Runs one scripted scenario: OnStart sets up teams, nations and air support, caches the unit
 * groups and scatters six enemy platoons at random over eight locations. OnServerUpdate counts
 * frames into whole seconds and fires the timed start events and chatter. GE04_Obj1 and GE04_Obj2
 * read and write the mission's shared fields (contentOfPlace, discoveredPlace, ptnMark, the
 * counters and the flags) through the field m. Each objective moves through its state steps from
 * OnChatterEnded, so a chatter line must finish before the next step runs. The last step of an
 * objective creates the next one. Wipe-out, death and location callbacks update the counters,
 * remove markers, decide surrender and pass reinforcement groups to Player1.
 */
using System;
using UnityEngine;

public class GE04 : Mission
{
	public UnitPrototype storch;

	public UnitPrototype[] infSpawn;

	public UnitPrototype[] tankSpawn;

	public UnitPrototype[] repairSpawn;

	public UnitPrototype[] ammoSpawn;

	public UnitPrototype[] artiSpawn;

	public UnitPrototype[] hqSpawn;

	public UnitPrototype[] trainSpawn;

	public UnitPrototype[] playerSpawn;

	/// <summary>
	/// Maps each of the eight L_rnd locations to the index of the platoon placed there, and -1
	/// means empty. OnStart fills six slots, a wiped platoon sets its slot back to -1, and CheckLoc
	/// reads it to decide whether recon found something.
	/// </summary>
	internal readonly int[] contentOfPlace = new int[]
	{
		-1,
		-1,
		-1,
		-1,
		-1,
		-1,
		-1,
		-1
	};

	/// <summary>
	/// Set by CheckLoc once a location has been reconned, whether it held a platoon or not;
	/// AircraftArrived skips locations already set.
	/// </summary>
	internal readonly bool[] discoveredPlace = new bool[8];

	/// <summary>
	/// GE04_Obj1 fills slots 0 to 7 with one marker per L_rnd location, and CheckLoc destroys the
	/// marker for the location it checks.
	/// </summary>
	internal readonly Marker[] ptnMark = new Marker[10];

	/// <summary>
	/// Frames since the last whole second; OnServerUpdate sets it back to 0 each second, and the
	/// objectives test it with a modulo to act only on some frames.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Whole seconds since the mission began, raised once every GameLogic.serverFPS frames; all
	/// timed steps compare against it.
	/// </summary>
	internal ulong missionTimerSec;

	internal const int RndPlatoonNum = 6;

	internal const int FixPlatoonNum = 2;

	private const int PlaceLocNum = 8;

	internal bool discoveredAirfield;

	internal bool discoveredTrain;

	/// <summary>
	/// The reverse of contentOfPlace: the location index of each of the six platoons, set to -1
	/// once that platoon is wiped.
	/// </summary>
	internal int[] placeOfPlatoon;

	/// <summary>
	/// Number of platoons found by recon. It appears in the objective text as the first of the two
	/// values, against a fixed 6, and reaching 6 completes GE04_Obj1.
	/// </summary>
	internal int discoverCounter;

	internal bool airAlive = true;

	internal bool trainAlive = true;

	internal Marker trainMark;

	internal Marker airMark;

	private ServerUnit tugHt;

	private ServerUnit towedArti;

	internal bool platoonsWiped;

	/// <summary>
	/// Counts wiped platoons plus the airfield and train defender groups; together with
	/// wipedFrontCounter it triggers the weather change at 8.
	/// </summary>
	internal int wipedPtnCounter;

	internal int wipedFrontCounter;

	internal bool atWeakest;

	internal bool frontWiped;

	internal readonly Marker[] frontMark = new Marker[10];

	/// <summary>
	/// State of each surrender section, indexed like G_surr and L_surr: 0 while it stands, 1 once
	/// its group is wiped. CheckSurrender acts only while the state is 0.
	/// </summary>
	internal readonly int[] frontSection = new int[10];

	internal bool frontsActive;

	/// <summary>
	/// Mission second on which the first commander line plays.
	/// </summary>
	private ulong startDelay;

	/// <summary>
	/// Opening chatter sequence: 0 before it starts, 1 while cmdr01 plays, 2 while cmdr02 plays, 3
	/// once the first objective exists.
	/// </summary>
	private int startingChatState;

	private bool finalWords;

	private bool finalWordsSaid;

	private bool firstShotFired;

	private bool weatherChanged;

	private UnitGroup coreGroup;

	private UnitGroup groupPt0;

	private UnitGroup groupPt1;

	private UnitGroup groupPt2;

	private UnitGroup groupPt3;

	private UnitGroup groupPt4;

	private UnitGroup groupPt5;

	private UnitGroup groupSurr0;

	private UnitGroup groupSurr1;

	private UnitGroup groupSurr2;

	private UnitGroup groupSurr3;

	private UnitGroup groupSurr4;

	private UnitGroup groupSurr5;

	private UnitGroup groupSurr6;

	private UnitGroup groupSurr7;

	private UnitGroup groupSurr8;

	private UnitGroup groupSurr9;

	private UnitGroup groupAirDef;

	private UnitGroup groupTrainDef;

	private UnitGroup groupAirfieldPatrol1;

	private UnitGroup groupAirfieldPatrol2;

	private UnitGroup groupAirfieldPatrol3;

	internal bool isControllerUsed;

	private bool tutorialGrenadeEnabled;

	private bool tutorialGrenadeUsed;

	private int tutorialWipedCount;

	private bool grenadeTutorialStarted;

	private int rnd;

	internal override void OnStart()
	{
		year = 1941;
		month = 6;
		secondStarThreshold = 27000;
		thirdStarThreshold = 35400;
		// The opening chatter waits three seconds past the title delay; OnServerUpdate compares
		// this against missionTimerSec.
		startDelay = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3UL;
		// Defeat stays off until the core group reaches L_reinfSensor, where OnUnitEnteredLocation
		// turns it back on.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		// Player3 is a second German player on Team1. Groups held by Player3 are handed to Player1
		// when they reach the reinforcement sensor.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Russian);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerCountry(PlayerId.Player1, Country.Germany);
		SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player3, Country.Germany);
		SetAirSupport(PlayerId.Player2, AircraftType.Recon, 30, 30);
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 30, 30);
		placeOfPlatoon = new int[RndPlatoonNum];
		groupPt0 = GetUnitGroup("G_pt0");
		groupPt1 = GetUnitGroup("G_pt1");
		groupPt2 = GetUnitGroup("G_pt2");
		groupPt3 = GetUnitGroup("G_pt3");
		groupPt4 = GetUnitGroup("G_pt4");
		groupPt5 = GetUnitGroup("G_pt5");
		groupSurr0 = GetUnitGroup("G_surr0");
		groupSurr1 = GetUnitGroup("G_surr1");
		groupSurr2 = GetUnitGroup("G_surr2");
		groupSurr3 = GetUnitGroup("G_surr3");
		groupSurr4 = GetUnitGroup("G_surr4");
		groupSurr5 = GetUnitGroup("G_surr5");
		groupSurr6 = GetUnitGroup("G_surr6");
		groupSurr7 = GetUnitGroup("G_surr7");
		groupSurr8 = GetUnitGroup("G_surr8");
		groupSurr9 = GetUnitGroup("G_surr9");
		groupAirDef = GetUnitGroup("G_airfieldDefenders");
		groupTrainDef = GetUnitGroup("G_trainDefenders");
		groupAirfieldPatrol1 = GetUnitGroup("G_airfieldPatrol1");
		groupAirfieldPatrol2 = GetUnitGroup("G_airfieldPatrol2");
		groupAirfieldPatrol3 = GetUnitGroup("G_airfieldPatrol3");
		coreGroup = GetUnitGroup("G_player1_Core");
		tugHt = coreGroup.GetUnitByName("GE_tugHT");
		towedArti = coreGroup.GetUnitByName("GE_towedArti");
		this.MoveOnPath("G_airfieldPatrol1", "P_patrol1", MoveMode.Normal, null);
		this.MoveOnPath("G_airfieldPatrol2", "P_patrol1", MoveMode.Normal, null);
		this.MoveOnPath("G_airfieldPatrol3", "P_patrol1", MoveMode.Normal, null);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
		// The grenade tutorial in OnUnitGroupWipedOut can only start if Player1 has the hand
		// grenade skill.
		tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade);
		// Hides the seven groups G_playerReinf0 to G_playerReinf6.
		for (int i = 0; i <= 6; i++)
		{
			ShowUnitGroup("G_playerReinf" + i, false);
		}
		// Each platoon draws random locations until it finds one still marked -1. Six platoons go
		// into eight slots, so a free slot is always left. The groups are linked both ways in
		// contentOfPlace and placeOfPlatoon and then teleported to L_rnd plus the drawn index.
		for (int platoon = 0; platoon < RndPlatoonNum; platoon++)
		{
			int place;
			do
			{
				place = Kite.ServerRandom.Range(0, PlaceLocNum);
			}
			while (contentOfPlace[place] != -1);
			contentOfPlace[place] = platoon;
			placeOfPlatoon[platoon] = place;
			TeleportGroupInFormation("G_pt" + platoon, "L_rnd" + place);
		}
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		// The rest runs once per second of game time. For example, with serverFPS at 10 it runs on
		// every tenth frame, and the count then restarts from 0.
		if (serverFrameCount % GameLogic.serverFPS != 0UL)
		{
			return;
		}
		serverFrameCount = 0UL;
		missionTimerSec++;
		// Seconds 1, 3 and 5 in order: hand the core group to Player3, hitch the artillery to the
		// half-track, then hide the group until GE04_Obj1 shows and teleports it.
		if (missionTimerSec == 1UL)
		{
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		}
		else if (missionTimerSec == 3UL)
		{
			Hitch(tugHt, towedArti, HitchOptions.TeleportTrailer, null);
		}
		else if (missionTimerSec == 5UL)
		{
			ShowUnitGroup("G_player1_Core", false);
		}
		// Starts the opening dialogue. OnChatterEnded moves startingChatState forward and finally
		// creates GE04_Obj1.
		if (startingChatState == 0 && missionTimerSec == startDelay)
		{
			startingChatState = 1;
			MissionChatter(Portrait.GE_Commander, "ge04_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
		}
		// This runs once, on the first tick when both flags hold. The "ge04_cmdr08" line plays and
		// finalWords is raised, and OnChatterEnded clears finalWords.
		if (frontWiped && platoonsWiped && !finalWordsSaid)
		{
			finalWordsSaid = true;
			finalWords = true;
			MissionChatter(Portrait.GE_Commander, "ge04_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
		}
		// Every 20 seconds the three airfield patrol groups are refilled to full fuel, so they
		// keep moving on P_patrol1.
		if (missionTimerSec % 20UL == 0UL)
		{
			foreach (ServerUnit unit in groupAirfieldPatrol1.units)
			{
				unit.state.resources.fuel = 1f;
			}
			foreach (ServerUnit unit in groupAirfieldPatrol2.units)
			{
				unit.state.resources.fuel = 1f;
			}
			foreach (ServerUnit unit in groupAirfieldPatrol3.units)
			{
				unit.state.resources.fuel = 1f;
			}
		}
	}

	/// <summary>
	/// Runs its body only the first time any unit enters combat: the airfield defenders get full
	/// bullet ammo and switch to the Defender group type.
	/// </summary>
	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (!firstShotFired)
		{
			firstShotFired = true;
			foreach (ServerUnit defender in GetUnitGroup("G_airfieldDefenders").units)
			{
				defender.state.resources.ammoBullet = 1f;
			}
			ChangeUnitGroupType("G_airfieldDefenders", UnitGroup.UnitGroupType.Defender);
		}
	}

	internal override void OnSetControllerMode(bool state)
	{
		isControllerUsed = state;
	}

	/// <summary>
	/// A grenade command by Player1 marks the tutorial as used. Any other SkillUsed event turns the
	/// event back on so the mission keeps listening.
	/// </summary>
	internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
	{
		if (type == TutorialServerEventType.SkillUsed && unit.state.player == PlayerId.Player1
			&& (commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade))
		{
			tutorialGrenadeUsed = true;
			return;
		}
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
	}

	/// <summary>
	/// When the grenade popup that OnUnitGroupWipedOut opened is closed, the matching in-game tip
	/// starts for 20 seconds.
	/// </summary>
	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TutorialPopupEnded && grenadeTutorialStarted)
		{
			grenadeTutorialStarted = false;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20f);
		}
	}

	/// <summary>
	/// Builds a new array each call. Index i matches G_surr i, L_surr i, frontSection[i] and
	/// frontMark[i].
	/// </summary>
	private UnitGroup[] SurrGroups()
	{
		return new UnitGroup[]
		{
			groupSurr0, groupSurr1, groupSurr2, groupSurr3, groupSurr4,
			groupSurr5, groupSurr6, groupSurr7, groupSurr8, groupSurr9
		};
	}

	/// <summary>
	/// Surrender groups are checked first, then the airfield and train defenders, then the six
	/// platoons. Each group counts only once because its state is flipped when it is counted. A
	/// wiped group that matches none of these still counts toward the tutorial.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		UnitGroup[] surrGroups = SurrGroups();
		UnitGroup[] ptGroups = new UnitGroup[] { groupPt0, groupPt1, groupPt2, groupPt3, groupPt4, groupPt5 };
		bool handled = false;
		// Wiping section 0 sets atWeakest, which GE04_Obj2 uses to choose its praise line; the
		// location of the wiped section is disabled so it no longer triggers surrender checks.
		for (int i = 0; i < surrGroups.Length; i++)
		{
			if (frontSection[i] != 1 && wipedGroup == surrGroups[i])
			{
				if (i == 0)
				{
					atWeakest = true;
				}
				frontSection[i] = 1;
				if (frontMark[i] != null)
				{
					frontMark[i].Destroy();
				}
				wipedFrontCounter++;
				DisableLocation("L_surr" + i);
				handled = true;
				break;
			}
		}
		if (!handled)
		{
			if (airAlive && wipedGroup == groupAirDef)
			{
				wipedPtnCounter++;
				if (airMark != null)
				{
					airMark.Destroy();
				}
				airAlive = false;
			}
			else if (trainAlive && wipedGroup == groupTrainDef)
			{
				wipedPtnCounter++;
				if (trainMark != null)
				{
					trainMark.Destroy();
				}
				trainAlive = false;
			}
			else
			{
				for (int i = 0; i < ptGroups.Length; i++)
				{
					if (placeOfPlatoon[i] != -1 && wipedGroup == ptGroups[i])
					{
						wipedPtnCounter++;
						if (ptnMark[i] != null)
						{
							ptnMark[i].Destroy();
						}
						// Frees the platoon's location and marks the platoon as gone, so a later
						// wipe report for the same group does not match.
						contentOfPlace[placeOfPlatoon[i]] = -1;
						placeOfPlatoon[i] = -1;
						break;
					}
				}
			}
		}
		// Fires once when the front and platoon counts together reach 8, for example 3 sections
		// plus 5 platoons, and moves to the next weather over 300 seconds.
		if (!weatherChanged && 8 <= wipedFrontCounter + wipedPtnCounter)
		{
			weatherChanged = true;
			ChangeToNextWeather(300f);
		}
		// Counts every wiped group of any owner; the grenade tip pops up on the second one unless
		// the skill is missing or a grenade has already been used.
		tutorialWipedCount++;
		if (tutorialGrenadeEnabled && !tutorialGrenadeUsed && tutorialWipedCount == 2)
		{
			tutorialGrenadeUsed = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_ge_grenade");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20f);
			grenadeTutorialStarted = true;
		}
	}

	/// <summary>
	/// Player1 units entering a surrender location only matter after GE04_Obj2 sets frontsActive.
	/// Player2 units with no group that enter L_reserve join G_reserve.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1 && frontsActive)
		{
			for (int i = 0; i < 10; i++)
			{
				if (locationName == "L_surr" + i)
				{
					CheckSurrender(i);
					break;
				}
			}
		}
		else if (unit.state.player == PlayerId.Player2 && unit.unitGroup == null && locationName == "L_reserve")
		{
			SetUnitGroup(unit, "G_reserve");
		}
		else if (unit.state.player == PlayerId.Player3 && unit.unitGroup != null && locationName == "L_reinfSensor")
		{
			// Non-core reinforcement groups pass to Player1, give a minimap warning and are
			// stopped where they are. The core group instead moves the camera there and turns
			// defeat back on.
			if (unit.unitGroup != coreGroup)
			{
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfSensor");
				foreach (ServerUnit member in unit.unitGroup.units)
				{
					StopUnit(member);
				}
			}
			else
			{
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				MoveCameraToLocation("L_reinfSensor");
				MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
			}
		}
	}

	/// <summary>
	/// The death of a Player2 unit in a surrender group lowers that section's defender count, so
	/// the surrender ratio is checked again.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player2 && unit.unitGroup != null)
		{
			UnitGroup[] surrGroups = SurrGroups();
			for (int i = 0; i < surrGroups.Length; i++)
			{
				if (unit.unitGroup == surrGroups[i])
				{
					CheckSurrender(i);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Compares Player1 and Player2 unit counts inside L_surr for this section. A section already
	/// wiped (state 1) is skipped.
	/// </summary>
	internal void CheckSurrender(int groupNumber)
	{
		if (frontSection[groupNumber] == 0)
		{
			int attackers = GetPlayerUnitCount(PlayerId.Player1, "L_surr" + groupNumber);
			int defenders = GetPlayerUnitCount(PlayerId.Player2, "L_surr" + groupNumber);
			// With no defenders left the ratio is not computed, so a zero divisor never occurs.
			if (defenders != 0)
			{
				float ratio = (float)attackers / (float)defenders;
				// Attackers must outnumber defenders by at least 1.5 to 1 for the group to turn
				// Coward. For example, 6 attackers against 4 defenders gives 1.5 and succeeds,
				// while 5 against 4 gives 1.25 and does not.
				if (1.5f <= ratio)
				{
					GetUnitGroup("G_surr" + groupNumber).surrenderCourage = UnitGroup.CourageLevel.Coward;
				}
			}
		}
	}

	/// <summary>
	/// Chains the opening lines: the end of cmdr01 plays cmdr02, and the end of cmdr02 creates
	/// GE04_Obj1. The closing line's end calls RatingsAndVictory.
	/// </summary>
	internal override void OnChatterEnded()
	{
		if (startingChatState == 1)
		{
			startingChatState = 2;
			MissionChatter(Portrait.GE_Commander, "ge04_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (startingChatState == 2)
		{
			startingChatState = 3;
			this.CreateObjective<GE04_Obj1>("ge04_obj01", new object[] { discoverCounter, 6 });
		}
		if (finalWords)
		{
			finalWords = false;
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
/// <summary>
/// Recon objective: Player1 gets eight recon planes with eight film rolls. Each arrival near an
/// unchecked L_rnd location checks it, and finding all six platoons leads through a chain of
/// chatter lines to the core group's arrival and GE04_Obj2.
/// </summary>
[global::System.Serializable]
    public class GE04_Obj1 : ObjectiveLogic
    {
        private int stateObj1;

        private GE04 m;

        private readonly int planeNumber = 8;

        /// <summary>
        /// Film rolls left as counted here. When it reaches 0, one plane and one roll are added
        /// back after addFilmDelay seconds.
        /// </summary>
        private int filmRoll = 8;

        /// <summary>
        /// Mission second on which film ran out; 0 means no refill is pending.
        /// </summary>
        private ulong giveFilmStartSec;

        private readonly ulong addFilmDelay = 5UL;

        private readonly Vector3[] posRnd = new Vector3[8];

        private bool tutorialEnabled = true;

        public override void OnStart()
        {
            stateObj1 = 1;
            m = (GE04)MonoBehaviourSingleton<Mission>.instance;
            SetAirSupport(PlayerId.Player1, AircraftType.Recon, planeNumber, filmRoll);
            for (int i = 0; i <= 7; i++)
            {
                m.ptnMark[i] = objective.AddMarker("L_rnd" + i, MarkerType.Normal, MarkerSize.Large);
                posRnd[i] = GetLocation("L_rnd" + i).position;
            }
            SetAircraftListener(AircraftArrived);
            // The airstrike tip shows after 2 seconds; the video popup follows at 17 seconds only
            // if no recon plane has been called yet.
            StartTimer("TipStart", 2f, null);
            StartTimer("StartVideo", 17f, null);
        }

        public override void OnTimerEnded(string name)
        {
            if (name == "TipStart")
            {
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipAirstrikeMidcore, false, 20f);
            }
            if (name == "StartVideo" && tutorialEnabled)
            {
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipAirstrikeMidcore", "ge04_reconplane");
            }
        }

        /// <summary>
        /// Only Player1 aircraft count. The first unchecked location within 29 units of the plane
        /// is checked, and at most one per arrival.
        /// </summary>
        private void AircraftArrived(ServerUnit airplaneUnit, Vector3 airplanePos)
        {
            if (airplaneUnit.state.player != PlayerId.Player1)
            {
                return;
            }
            for (int i = 0; i < posRnd.Length; i++)
            {
                if (!m.discoveredPlace[i] && (airplanePos - posRnd[i]).magnitude <= 29f)
                {
                    CheckLoc(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the counter text. At six finds the state becomes 2, but the objective only
        /// succeeds in OnChatterEnded, after the pilot line that CheckLoc starts has finished.
        /// </summary>
        internal void FoundNew()
        {
            m.discoverCounter++;
            UpdateObjectiveText("ge04_obj01", new object[] { m.discoverCounter, 6 });
            if (m.discoverCounter == 6)
            {
                stateObj1 = 2;
            }
        }

        internal void CheckLoc(int locN)
        {
            if (m.discoveredPlace[locN])
            {
                return;
            }
            m.discoveredPlace[locN] = true;
            m.ptnMark[locN].Destroy();
            int content = m.contentOfPlace[locN];
            if (content == -1)
            {
                return;
            }
            FoundNew();
            string line = null;
            if (content == 0)
            {
                line = "ge04_pilot01";
            }
            else if (content == 1)
            {
                line = "ge04_pilot02";
            }
            else if (content == 2)
            {
                line = "ge04_pilot03";
            }
            else if (content == 3)
            {
                line = "ge04_pilot04";
            }
            else if (content == 4)
            {
                line = "ge04_pilot05";
            }
            else if (content == 5)
            {
                line = "ge04_pilot06";
            }
            if (line != null)
            {
                MissionChatter(Portrait.GE_Pilot, line, 0f, 2f, MissionVoiceMode.Normal);
                SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
            }
        }

        /// <summary>
        /// Each Player1 call uses one film; calling any recon plane also cancels the pending video
        /// popup.
        /// </summary>
        public override void OnAirCalled(ServerUnit airplane)
        {
            if (airplane.state.player == PlayerId.Player1)
            {
                filmRoll--;
                if (filmRoll == 0)
                {
                    giveFilmStartSec = m.missionTimerSec;
                }
            }
            if (airplane.aircraftType == AircraftType.Recon)
            {
                tutorialEnabled = false;
            }
        }

        /// <summary>
        /// Checked on whole-second ticks. For example, film running out at second 100 restores one
        /// plane and roll from second 105 on, and the reset to 0 stops a second refill.
        /// </summary>
        public override void OnServerUpdate()
        {
            if (m.serverFrameCount % GameLogic.serverFPS == 0UL && giveFilmStartSec != 0UL && giveFilmStartSec + addFilmDelay <= m.missionTimerSec)
            {
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
                filmRoll++;
                giveFilmStartSec = 0UL;
            }
        }

        /// <summary>
        /// Steps 2 to 5 each run when a line ends. Step 2 succeeds, stops listening for aircraft
        /// and brings the core group in at L_reinf. Steps 3 and 4 play cmdr03 and cmdr04, and step
        /// 5 creates GE04_Obj2 and removes this one.
        /// </summary>
        public override void OnChatterEnded()
        {
            if (stateObj1 == 2)
            {
                stateObj1 = 3;
                SetAircraftListener(null);
                SetObjectiveSuccess();
                MissionChatter(Portrait.GE_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Normal);
                ShowUnitGroup("G_player1_Core", true);
                TeleportGroupInFormation("G_player1_Core", "L_reinf");
                MoveToLocation("G_player1_Core", "L_reinf_target3", MoveMode.EdgeWalk, null, -1);
            }
            else if (stateObj1 == 3)
            {
                stateObj1 = 4;
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (stateObj1 == 4)
            {
                stateObj1 = 5;
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (stateObj1 == 5)
            {
                stateObj1 = 6;
                this.CreateObjective<GE04_Obj2>("ge04_obj02", new object[0]);
                DestroyObjective();
            }
        }
}
/// <summary>
/// Front objective: marks L_weakMarker0 and turns on surrender checks in OnUnitEnteredLocation. It
/// waits for the first wiped section, then runs a chain of chatter lines that creates the next
/// objectives.
/// </summary>
[global::System.Serializable]
    public class GE04_Obj2 : ObjectiveLogic
    {
        private int stateObj2;

        private Marker markerObj2;

        private GE04 m;

        public override void OnStart()
        {
            m = (GE04)MonoBehaviourSingleton<Mission>.instance;
            markerObj2 = objective.AddMarker("L_weakMarker0", MarkerType.Normal, MarkerSize.Large);
            stateObj2 = 1;
            m.frontsActive = true;
        }

        public override void OnServerUpdate()
        {
            // Polled on every twentieth frame. The first wiped section of any index completes the
            // objective, and atWeakest chooses whether the praise or the ge04_cmdr05 line plays.
            if (m.serverFrameCount % 20UL == 0UL && stateObj2 == 1 && 0 < m.wipedFrontCounter)
            {
                stateObj2 = 2;
                markerObj2.Destroy();
                SetObjectiveSuccess();
                if (m.atWeakest)
                {
                    MissionChatter(Portrait.GE_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
                }
                else
                {
                    MissionChatter(Portrait.GE_Commander, "ge04_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }

        public override void OnChatterEnded()
        {
            if (stateObj2 == 2)
            {
                stateObj2 = 3;
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (stateObj2 == 3)
            {
                stateObj2 = 4;
                // The next objective starts with the values 0 and 8.
                this.CreateObjective<GE04_Obj3>("ge04_obj03", new object[] { 0, 8 });
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (stateObj2 == 4)
            {
                stateObj2 = 5;
                // Passes ten times the wiped section count, for example 30 after three sections.
                this.CreateObjective<GE04_Obj4>("ge04_obj04", new object[] { m.wipedFrontCounter * 10 });
                DestroyObjective();
            }
        }
}
