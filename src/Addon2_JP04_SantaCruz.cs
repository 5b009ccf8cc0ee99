/*
 * Sets up a naval mission with AI-driven enemy warships, a walled arena and a staged tutorial,
 * then hands play to two objectives. OnStart gives each warship link its handler settings before
 * initializing it. OnServerUpdate turns frames into whole seconds and queues the opening commander
 * chatter; when the third line ends, the objectives are created and the navigation popup opens. A
 * move command then unlocks the tips for each ship type in OnTutorialEvent, spaced apart by
 * lastTutorialMessage. The first objective steps the warship AI, runs the Enterprise escape and
 * grants victory, and the second ends in defeat when the Zuikaku is lost.
 */
using UnityEngine;
using Kite;
using Kite.Physics2D;

public class Addon2_JP04_SantaCruz : Mission
{
	/// <summary>
	/// Frames since the last whole second; it is reset each time it reaches a multiple of
	/// GameLogic.serverFPS, so missionTimerSec counts seconds.
	/// </summary>
	internal ulong serverFrameCount;
	internal ulong missionTimerSec;
	/// <summary>
	/// Progress through the tutorial chains: the carrier count runs 0 to 3, the destroyer count 0
	/// to 2 and the cruiser flag flips once; when all three reach their ends the tip loop stops.
	/// </summary>
	internal int carrierTutorialCount;
	internal bool cruiserTutorialHappened;
	internal bool moveTutorialHappened;
	internal int destroyerTutorialCount;
	/// <summary>
	/// Second at which the last tutorial popup opened; OnTutorialEvent holds back new popups until
	/// more than three seconds have passed.
	/// </summary>
	internal ulong lastTutorialMessage;

	[Header("Enemy: US Navy Offense")]
	public WarshipLink OffenseOakland;
	public WarshipLink OffenseMahan1;
	public WarshipLink OffenseMahan2;

	[Header("Enemy: US Navy Support")]
	public WarshipLink SupportOakland;
	public WarshipLink SupportMahan;
	
	[Header("Enemy: US Navy Carrier Support")]
	public WarshipLink SupportHornet;
	
	[Header("Enemy: US Navy Scout")]
	public WarshipLink ReinforceOakland;
	public WarshipLink ReinforceMahan1;
	public WarshipLink ReinforceMahan2;
	
	[Header("Enemy: US Navy Defense")]
	public WarshipLink DefenseEnterprise;
	public WarshipLink DefenseMahan1;
	public WarshipLink DefenseMahan2;

	[Header("Offense parameters")]
	public AttackerProperties attackerProperties;

	public AttackerProperties carrierBackupAttacker;
	/// <summary>
	/// Given to every destroyer link that takes attack settings, while the cruisers get
	/// attackerProperties.
	/// </summary>
	public AttackerProperties destroyerBackupAttacker;

	[Header("Cruiser AI")]
	// Cruiser AI
	public FLAKHandlerProperties flakProperties;

	[Header("Destroyer AI")]
	// Destroyer AI
	public TorpedoHandlerProperties torpedoLauncherProperties;

	private const float escortHalfRange = 75f;

	/// <summary>
	/// Each link gets its settings before Initialize: cruisers take the flak handler and destroyers
	/// the torpedo handler, while both carriers are initialized with neither and the defense
	/// destroyers get no attacker properties.
	/// </summary>
	internal override void OnStart()
	{
		secondStarThreshold = 60 * 1000;
		thirdStarThreshold = 80 * 1000;

		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);

		SetPlayerCountry(PlayerId.Player1, Country.Japan);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player3, Country.Japan);

		OffenseOakland.attackerProperties = attackerProperties;
		OffenseOakland.flakHandlerProperties = flakProperties;
		OffenseOakland.Initialize();
		
		OffenseMahan1.attackerProperties = destroyerBackupAttacker;
		OffenseMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
		OffenseMahan1.Initialize();
		
		OffenseMahan2.attackerProperties = destroyerBackupAttacker;
		OffenseMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
		OffenseMahan2.Initialize();

		SupportOakland.attackerProperties = attackerProperties;
		SupportOakland.flakHandlerProperties = flakProperties;
		SupportOakland.Initialize();
		
		SupportMahan.attackerProperties = destroyerBackupAttacker;
		SupportMahan.torpedoHandlerProperties = torpedoLauncherProperties;
		SupportMahan.Initialize();
		
		SupportHornet.Initialize(); // does not need any AI

		ReinforceOakland.attackerProperties = attackerProperties;
		ReinforceOakland.flakHandlerProperties = flakProperties;
		ReinforceOakland.Initialize();
		
		ReinforceMahan1.attackerProperties = destroyerBackupAttacker;
		ReinforceMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
		ReinforceMahan1.Initialize();
		
		ReinforceMahan2.attackerProperties = destroyerBackupAttacker;
		ReinforceMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
		ReinforceMahan2.Initialize();

		DefenseEnterprise.Initialize();

		DefenseMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
		DefenseMahan1.Initialize();
		
		DefenseMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
		DefenseMahan2.Initialize();

		// Four half-space World bodies sit 1700 units out along each axis at angles 180, 0, -90
		// and 90 degrees, edging a square around the origin; a restitution of 0.9 bounces most
		// speed back on contact.
		Body body;
		BodyPrototype prototype = new BodyPrototype();
		prototype.shape = Shape.ShapeType.HalfSpace;
		prototype.density = 0;
		prototype.restitution = 0.9f;
		prototype.dragCoefficient = Vec2.zero;
		prototype.size = Vector3.zero;

		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype, null, new Vec2(0, 1700), Angle.FromDegrees(180));
		body.SetBodyClass(Body.BodyClass.World);
		
		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype, null, new Vec2(0, -1700), Angle.FromDegrees(0));
		body.SetBodyClass(Body.BodyClass.World);
		
		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype, null, new Vec2(1700, 0), Angle.FromDegrees(-90));
		body.SetBodyClass(Body.BodyClass.World);

		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype, null, new Vec2(-1700, 0), Angle.FromDegrees(90));
		body.SetBodyClass(Body.BodyClass.World);
		
		StartCutscene();
		
		// set planes
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			// In the First challenge only, both carriers get 6 of each of the three naval plane
			// types; otherwise their stocks stay as the units hold them.
			GetUnitByName("IJN_Zuikaku").state.resources.navalBomber = 6;
			GetUnitByName("IJN_Zuikaku").state.resources.navalFighter = 6;
			GetUnitByName("IJN_Zuikaku").state.resources.navalTorpedoBomber = 6;
			
			GetUnitByName("IJN_Shokaku").state.resources.navalBomber = 6;
			GetUnitByName("IJN_Shokaku").state.resources.navalFighter = 6;
			GetUnitByName("IJN_Shokaku").state.resources.navalTorpedoBomber = 6;
		}
	}
	
	void StartCutscene()
	{
	}
	
	void SkipCutscene()
	{
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		// Runs once every serverFPS frames; the equality test below then fires a single time, e.g.
		// with titleDelaySec of 3 the three commander lines queue at second 8.
		if (serverFrameCount % GameLogic.serverFPS == 0)
		{
			serverFrameCount = 0;
			missionTimerSec++;
			if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
			{
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr01", 0, 2);
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr02", 0, 2);
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr03", 0, 2);
			}
		}
	}
	
	internal override void OnChatterEnded()
	{
		// Only the end of the third opening line moves play on: objectives start, the navigation
		// popup opens, its second is recorded for popup spacing and move commands begin raising
		// server events.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_jp04_cmdr03")
		{
			CreateObjective<Addon2_JP04_SantaCruz_Obj1>("a2_jp04_obj1");
			CreateObjective<Addon2_JP04_SantaCruz_Obj2>("a2_jp04_obj2");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_Navigation", "a2_tutorial_navigation");
			lastTutorialMessage = missionTimerSec;
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.MoveCommand);
		}
	}

	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		// Only the first move command counts: the event is disabled right after, the navigation
		// popup is stopped and moveTutorialHappened lets OnTutorialEvent show tips for each ship
		// type.
		if (type != TutorialServerEventType.MoveCommand)
			return;

		MissionHelper helper = MonoBehaviourSingleton<MissionHelper>.instance;
		helper.StopTutorial();
		helper.DisableServerEvent(TutorialServerEventType.MoveCommand);
		moveTutorialHappened = true;
		helper.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
		Debug.Log("started select tutorial");
	}

	/// <summary>
	/// Every path re-arms the TipNavalSelect tip unless all chains have finished, so selecting
	/// another ship type keeps raising events here.
	/// </summary>
	internal override void OnTutorialEvent(TutorialType type)
	{
		MissionHelper helper = MonoBehaviourSingleton<MissionHelper>.instance;
		if (type == TutorialType.TutorialPopupEnded)
		{
			helper.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
			return;
		}

		Debug.Log("LastTutorial: " + lastTutorialMessage);
		Debug.Log("missiontimer: " + missionTimerSec);

		// Select tips that arrive before the first move command are dropped without re-arming.
		if (!moveTutorialHappened)
			return;

		// wait a few seconds between two tutorial popups
		if (lastTutorialMessage + 3 >= missionTimerSec)
		{
			// A popup opened at second 40 blocks new popups through second 43; from second 44 the
			// switch below may show the next one.
			helper.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
			return;
		}

		switch (type)
		{
			case TutorialType.TipSelectDestroyer:
				// Destroyer selections walk two popups in order, TorpedoLaunch then SeaMine; later
				// selections show nothing.
				if (destroyerTutorialCount == 0)
				{
					ShowTutorialPopup("A2_Tutorial_TorpedoLaunch", "a2_tutorial_torpedoLaunch");
					destroyerTutorialCount++;
				}
				else if (destroyerTutorialCount == 1)
				{
					ShowTutorialPopup("A2_Tutorial_SeaMine", "a2_tutorial_seamine");
					destroyerTutorialCount++;
				}
				break;

			case TutorialType.TipSelectCrusier:
				if (!cruiserTutorialHappened)
				{
					Debug.Log("cruiser tutorial happened");
					ShowTutorialPopup("A2_Tutorial_FlakBarrage", "a2_tutorial_flakbarrage");
					cruiserTutorialHappened = true;
				}
				break;

			case TutorialType.TipSelectCarrier:
				// Carrier selections walk three popups in order: TacBomber, Fighter,
				// TorpedoBomber.
				if (carrierTutorialCount == 0)
				{
					ShowTutorialPopup("A2_Tutorial_TacBomber", "a2_tutorial_tacbomber");
					carrierTutorialCount++;
				}
				else if (carrierTutorialCount == 1)
				{
					ShowTutorialPopup("A2_Tutorial_Fighter", "a2_tutorial_fighter");
					carrierTutorialCount++;
				}
				else if (carrierTutorialCount == 2)
				{
					ShowTutorialPopup("A2_Tutorial_TorpedoBomber", "a2_tutorial_torpedobomber");
					carrierTutorialCount++;
				}
				break;
		}

		// With every chain at its end the tip loop stops; otherwise the tip is started again to
		// catch the next selection.
		if (destroyerTutorialCount == 2 && cruiserTutorialHappened && carrierTutorialCount == 3)
		{
			helper.StopTutorial();
		}
		else
		{
			helper.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
		}
	}

	/// <summary>
	/// Opens a popup and stamps its second into lastTutorialMessage, so the three-second spacing
	/// counts from here.
	/// </summary>
	void ShowTutorialPopup(string popupName, string textCode)
	{
		MissionHelper helper = MonoBehaviourSingleton<MissionHelper>.instance;
		helper.StartTutorialPopup(popupName, textCode);
		lastTutorialMessage = missionTimerSec;
		helper.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
	}

	/// <summary>
	/// Win objective: round-robins the enemy AI, makes the Enterprise invulnerable and steers it to
	/// L_EnterpriseEscape once its hp falls below 0.5 or the Hornet dies, and grants victory after
	/// the Hornet chatter ends.
	/// </summary>
	public class Addon2_JP04_SantaCruz_Obj1 : ObjectiveLogic
	{
		private Addon2_JP04_SantaCruz m;

		/// <summary>
		/// Total AI sequences across all twelve links, summed once in OnStart; OnServerUpdate takes
		/// the frame count modulo this, so it must be above zero.
		/// </summary>
		private int aiCount = 0;

		/// <summary>
		/// Set once and never cleared; it stops the Enterprise's AI updates and starts its escape
		/// steering, which EnterpriseArrived later ends.
		/// </summary>
		private bool EnterpriseEscaped;
		private bool EnterpriseArrived;

		private const string enterpriseEscapeLocation = "L_EnterpriseEscape";
		/// <summary>
		/// 150 squared: the Enterprise counts as arrived only when it is closer than 150 units to
		/// the escape point.
		/// </summary>
		private const float enterpriseArriveDistanceSqr = 22500f;

		public override void OnStart()
		{
			m = ((Addon2_JP04_SantaCruz)MonoBehaviourSingleton<Mission>.instance);
			
			aiCount += m.OffenseOakland.CountSequences();
			aiCount += m.OffenseMahan1.CountSequences();
			aiCount += m.OffenseMahan2.CountSequences();
			
			aiCount += m.SupportOakland.CountSequences();
			aiCount += m.SupportHornet.CountSequences();
			aiCount += m.SupportMahan.CountSequences();
			
			aiCount += m.ReinforceOakland.CountSequences();
			aiCount += m.ReinforceMahan1.CountSequences();
			aiCount += m.ReinforceMahan2.CountSequences();
			
			aiCount += m.DefenseEnterprise.CountSequences();
			aiCount += m.DefenseMahan1.CountSequences();
			aiCount += m.DefenseMahan2.CountSequences();
		}

		public override void OnServerUpdate()
		{
			// One slot per frame, e.g. with 12 sequences frame 25 gives index 1; every link gets
			// that slot and the same runningIndex by reference, so the counter carries from one
			// link to the next in this call order.
			int index = (int)(MonoBehaviourSingleton<GameLogic>.instance.frameCount % aiCount);
			int runningIndex = 0;
			
			m.OffenseOakland.ServerUpdate(index, ref runningIndex);
			m.OffenseMahan1.ServerUpdate(index, ref runningIndex);
			m.OffenseMahan2.ServerUpdate(index, ref runningIndex);
			
			m.SupportOakland.ServerUpdate(index, ref runningIndex);
			m.SupportMahan.ServerUpdate(index, ref runningIndex);
			m.SupportHornet.ServerUpdate(index, ref runningIndex);
			
			m.ReinforceOakland.ServerUpdate(index, ref runningIndex);
			m.ReinforceMahan1.ServerUpdate(index, ref runningIndex);
			m.ReinforceMahan2.ServerUpdate(index, ref runningIndex);
			
			// Once the escape starts, the Enterprise link is skipped, so its sequences no longer
			// advance runningIndex.
			if (!EnterpriseEscaped)
			{
				m.DefenseEnterprise.ServerUpdate(index, ref runningIndex);
			}
			m.DefenseMahan1.ServerUpdate(index, ref runningIndex);
			m.DefenseMahan2.ServerUpdate(index, ref runningIndex);

			// CV-Enterprise escaping
			if (!EnterpriseEscaped && m.DefenseEnterprise.server.state.hp < 0.5f)
			{
				// Checked every frame but guarded by EnterpriseEscaped, so this chatter and the
				// invulnerability happen once; if the Hornet dies first, this branch never runs.
				MissionChatter(Portrait.JP_NavySergeant, "a2_jp04_officer02", 0, 2);
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr05", 0, 2);
				m.DefenseEnterprise.server.state.isInvulnerable = true;
				EnterpriseEscaped = true;
			}

			UpdateEnterpriseEscape();
		}
		
		public override void OnUnitDied(ServerUnit unit)
		{
			// Losing the Hornet queues the chatter whose end triggers victory, and starts the
			// Enterprise escape if the hp check has not already done so.
			if (unit.name == "USS_HornetCV-8")
			{
				MissionChatter(Portrait.JP_NavySergeant, "a2_jp04_officer01", 0, 2);
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr04", 0, 2);
				if (!EnterpriseEscaped)
				{
					m.DefenseEnterprise.server.state.isInvulnerable = true;
					EnterpriseEscaped = true;
				}
			}
		}
		
		public override void OnChatterEnded()
		{
			// Victory waits for the second Hornet line to finish, not for the death itself.
			if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_jp04_cmdr04")
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			}
		}

		void UpdateEnterpriseEscape()
		{
			// Runs every frame during the escape; the move is reissued whenever the Enterprise's
			// command is missing, is not a movement or targets another point, so an interrupted
			// order is restored.
			if (!EnterpriseEscaped || EnterpriseArrived)
				return;

			Location escapeLocation = GetLocation(enterpriseEscapeLocation);
			ServerUnit enterprise = m.DefenseEnterprise.server;
			UnitCommand command = enterprise.currentCommand;
			if (command == null || !command.IsMovementType() || !Vec2.Approximately((Vec2)command.targetPoint, (Vec2)escapeLocation.position))
			{
				MoveToLocation(enterprise, enterpriseEscapeLocation, MoveMode.EdgeWalk, EnterpriseArrivedDelegate);
			}
		}

		/// <summary>
		/// Completion callback for the escape move; if the ship stops 150 or more units short,
		/// EnterpriseArrived stays false and the next frame's check reissues the move.
		/// </summary>
		void EnterpriseArrivedDelegate(ServerUnit executor, UnitCommand command)
		{
			Location escapeLocation = GetLocation(enterpriseEscapeLocation);
			ServerUnit enterprise = m.DefenseEnterprise.server;
			if ((escapeLocation.position - enterprise.ServerPosition).sqrMagnitude < enterpriseArriveDistanceSqr)
			{
				EnterpriseArrived = true;
			}
		}
	}
	
	/// <summary>
	/// Loss objective: the Zuikaku's death queues a commander line, and defeat follows only when
	/// that line ends.
	/// </summary>
	public class Addon2_JP04_SantaCruz_Obj2 : ObjectiveLogic
	{
		public override void OnUnitDied(ServerUnit unit)
		{
			if (unit.name == "IJN_Zuikaku")
			{
				MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr06", 0, 2);
			}
		}
		
		public override void OnChatterEnded()
		{
			if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_jp04_cmdr06")
			{
				Defeat();
			}
		}
	}
}
