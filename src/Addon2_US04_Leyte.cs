/*
 * Runs a naval mission in which the US ships of Player1 and Player3 (Team1) face a Japanese group
 * (Player2, Team2) steered by scripted WarshipLink AI. OnStart resolves the player ships' server
 * units, hands shared flak and torpedo settings to the enemy links before initializing them, and
 * encloses the play area with four half-space bodies. OnServerUpdate keeps a whole-second timer
 * that queues the opening radio chatter; the end of that chatter creates both objectives and
 * starts a chain of tutorial prompts advanced by OnTutorialServerEvent and OnTutorialEvent. Obj1
 * drives the enemy AI each frame and settles the mission on the Zuikaku's death or escape, while
 * Obj2 loses it when the Enterprise dies.
 */
using UnityEngine;
using Kite;

public class Addon2_US04_Leyte : Mission
{
    /// <summary>
    /// Frames counted within the current second; OnServerUpdate resets it to zero each time it
    /// reaches a multiple of GameLogic.serverFPS.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Whole seconds since start; both the opening chatter trigger and the tutorial cooldown
    /// compare against it.
    /// </summary>
    internal ulong missionTimerSec;
    /// <summary>
    /// Number of carrier popups shown so far, running from 0 to 3; destroyerTutorialCount below
    /// runs from 0 to 2.
    /// </summary>
    internal int carrierTutorialCount;
    internal bool cruiserTutorialHappened;
    internal bool moveTutorialHappened;
    internal int destroyerTutorialCount;
    /// <summary>
    /// Mission second at which the latest tutorial popup appeared; OnTutorialEvent holds back
    /// further popups until more than 3 seconds have passed since then.
    /// </summary>
    internal ulong lastTutorialMessage;
    [Header("Player: US Navy")]
    [KiteSerializer.Transient]
    public GameObject enterprise;
    internal ServerUnit serverentErprise;
    [KiteSerializer.Transient]
    public GameObject oakland1;
    internal ServerUnit serverentOakland1;
    [KiteSerializer.Transient]
    public GameObject oakland2;
    internal ServerUnit serverentOakland2;
    [KiteSerializer.Transient]
    public GameObject mahan1;
    internal ServerUnit serverMahan1;
    [KiteSerializer.Transient]
    public GameObject mahan2;
    internal ServerUnit serverMahan2;
    [KiteSerializer.Transient]
    public GameObject mahan3;
    internal ServerUnit serverMahan3;
    [KiteSerializer.Transient]
    public GameObject mahan4;
    internal ServerUnit serverMahan4;

    [Header("Enemy: Japanese Navy")]
    public WarshipLink zuikaku;
    public WarshipLink takao;
    public WarshipLink takao2;
    public WarshipLink shigure1;
    public WarshipLink shigure2;
    public WarshipLink shigure3;
    public WarshipLink shigure4;

    [Header("Cruiser AI")]
    public FLAKHandlerProperties flakProperties;

    [Header("Destroyer AI")]
    public TorpedoHandlerProperties torpedoLauncherProperties;
    public AttackerProperties destroyerBackupAttacker;

    internal override void OnStart()
    {
        // Score thresholds for the second and third star ratings.
        secondStarThreshold = 40000;
        thirdStarThreshold = 65000;

        // Initialize teams
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player2, Country.Japan);
        SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);

        // Each lookup below is skipped silently when the object or its Unit component is missing.
        Unit tempUnit;
        if (enterprise)
        {
            tempUnit = enterprise.GetComponent<Unit>();
            if (tempUnit)
                serverentErprise = tempUnit.serverUnit;
        }
        if (oakland1)
        {
            tempUnit = oakland1.GetComponent<Unit>();
            if (tempUnit)
                serverentOakland1 = tempUnit.serverUnit;
        }
        if (oakland2)
        {
            tempUnit = oakland2.GetComponent<Unit>();
            if (tempUnit)
                serverentOakland2 = tempUnit.serverUnit;
        }
        if (mahan1)
        {
            tempUnit = mahan1.GetComponent<Unit>();
            if (tempUnit)
                serverMahan1 = tempUnit.serverUnit;
        }
        if (mahan2)
        {
            tempUnit = mahan2.GetComponent<Unit>();
            if (tempUnit)
                serverMahan2 = tempUnit.serverUnit;
        }
        if (mahan3)
        {
            tempUnit = mahan3.GetComponent<Unit>();
            if (tempUnit)
                serverMahan3 = tempUnit.serverUnit;
        }
        if (mahan4)
        {
            tempUnit = mahan4.GetComponent<Unit>();
            if (tempUnit)
                serverMahan4 = tempUnit.serverUnit;
        }

        // Properties are set before each Initialize call, so Initialize already sees the flak,
        // torpedo and attacker settings.
        zuikaku.Initialize();
        takao.flakHandlerProperties = flakProperties;
        takao.Initialize();
        takao2.flakHandlerProperties = flakProperties;
        takao2.Initialize();
        shigure1.torpedoHandlerProperties = torpedoLauncherProperties;
        shigure1.attackerProperties = destroyerBackupAttacker;
        shigure1.Initialize();
        shigure2.torpedoHandlerProperties = torpedoLauncherProperties;
        shigure2.attackerProperties = destroyerBackupAttacker;
        shigure2.Initialize();
        shigure3.torpedoHandlerProperties = torpedoLauncherProperties;
        shigure3.attackerProperties = destroyerBackupAttacker;
        shigure3.Initialize();
        shigure4.torpedoHandlerProperties = torpedoLauncherProperties;
        shigure4.attackerProperties = destroyerBackupAttacker;
        shigure4.Initialize();

        // Four half-space bodies sit 1700 units from the origin along each axis, rotated 180, 0,
        // -90 and 90 degrees; zero density and restitution 0.9 make them static boundaries that
        // return most of a ship's speed on contact.
        Kite.Physics2D.Body body;
        Kite.Physics2D.BodyPrototype proto = new Kite.Physics2D.BodyPrototype();

        proto.shape = Kite.Physics2D.Shape.ShapeType.HalfSpace;
        proto.density = 0.0f;
        proto.restitution = 0.9f;
        proto.dragCoefficient = Vec2.zero;
        proto.size = Vector3.zero;
        body = GameLogic.instance.physicsWorld.AddBody(proto , null , new Vec2(0 , 1700) , Angle.FromDegrees(180) , false);
		body.SetBodyClass(Kite.Physics2D.Body.BodyClass.World);

        proto = new Kite.Physics2D.BodyPrototype();
		proto.shape = Kite.Physics2D.Shape.ShapeType.HalfSpace;
        proto.density = 0.0f;
        proto.restitution = 0.9f;
        proto.dragCoefficient = Vec2.zero;
        proto.size = Vector3.zero;
        body = GameLogic.instance.physicsWorld.AddBody(proto , null , new Vec2(0 , -1700) , Angle.FromDegrees(0) , false);
		body.SetBodyClass(Kite.Physics2D.Body.BodyClass.World);

        proto = new Kite.Physics2D.BodyPrototype();
		proto.shape = Kite.Physics2D.Shape.ShapeType.HalfSpace;
        proto.density = 0.0f;
        proto.restitution = 0.9f;
        proto.dragCoefficient = Vec2.zero;
        proto.size = Vector3.zero;
        body = GameLogic.instance.physicsWorld.AddBody(proto , null , new Vec2(1700 , 0) , Angle.FromDegrees(-90) , false);
		body.SetBodyClass(Kite.Physics2D.Body.BodyClass.World);

        proto = new Kite.Physics2D.BodyPrototype();
		proto.shape = Kite.Physics2D.Shape.ShapeType.HalfSpace;
        proto.density = 0.0f;
        proto.restitution = 0.9f;
        proto.dragCoefficient = Vec2.zero;
        proto.size = Vector3.zero;
        body = GameLogic.instance.physicsWorld.AddBody(proto , null , new Vec2(-1700 , 0) , Angle.FromDegrees(90) , false);
		body.SetBodyClass(Kite.Physics2D.Body.BodyClass.World);

        StartCutscene();

        // On the first challenge the Zuikaku starts with its engineDamaged flag cleared.
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            zuikaku.server.state.engineDamaged = false;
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
        // Worked example: if serverFPS were 30, the 30th frame resets the counter and raises
        // missionTimerSec to 1.
        serverFrameCount++;
        if (serverFrameCount % GameLogic.serverFPS == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
            // The equality test makes this fire exactly once; the four lines are queued in order,
            // and the end of the last one, cmdr03, is what OnChatterEnded waits for.
            if (missionTimerSec == (MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5))
            {
                MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr01", 0, 2, MissionVoiceMode.Normal);
                MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr02", 0, 2, MissionVoiceMode.Normal);
                MissionChatter(Portrait.US_NavySergeant, "a2_us04_sailor01", 0, 2, MissionVoiceMode.Normal);
                MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr03", 0, 2, MissionVoiceMode.Normal);

            }
        }
    }

    internal override void OnChatterEnded()
    {
        // After the final opening line, both objectives are created, the navigation popup is shown
        // and time-stamped, and the MoveCommand event is enabled so the first move order reaches
        // OnTutorialServerEvent.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr03")
        {
            CreateObjective<Addon2_US04_Leyte_Obj1>("a2_us04_obj1");
            CreateObjective<Addon2_US04_Leyte_Obj2>("a2_us04_obj2");
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_Navigation", "a2_tutorial_navigation");
            lastTutorialMessage = missionTimerSec;
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.MoveCommand);
		}

	}
	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
        // Disabling the event right away makes this run once; setting moveTutorialHappened is what
        // unlocks the ship-specific popups in OnTutorialEvent.
        if (type == TutorialServerEventType.MoveCommand)
		{
            MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.MoveCommand);
            moveTutorialHappened = true;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
            Debug.Log("started select tutorial");
        }
	}
	internal override void OnTutorialEvent(TutorialType type)
	{
        // Whenever a popup closes, the select tip is re-armed and the cooldown logic below is
        // skipped.
        if(type == TutorialType.TutorialPopupEnded)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
            return;
        }
        Debug.Log("LastTutorial: " + lastTutorialMessage);
        Debug.Log("missiontimer: " + missionTimerSec);
        // Until the first move command, selection events are ignored.
        if (moveTutorialHappened)
        {
            // Cooldown example: with lastTutorialMessage at 20, a selection at second 23 fails 20
            // + 3 < 23 and only re-arms the select tip, while one at second 24 proceeds.
            if (lastTutorialMessage + 3 < missionTimerSec)
            {
                switch (type)
			    {
                    // Destroyer selections show the torpedo popup and then the sea mine popup;
                    // later selections do nothing here.
                    case TutorialType.TipSelectDestroyer:
                        if (destroyerTutorialCount == 0)
                        {
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TorpedoLaunch", "a2_tutorial_torpedoLaunch");
                            lastTutorialMessage = missionTimerSec;
                            destroyerTutorialCount++;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                        else if (destroyerTutorialCount == 1)
                        {
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_SeaMine", "a2_tutorial_seamine");
                            lastTutorialMessage = missionTimerSec;
                            destroyerTutorialCount++;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                    break;
                    // The flak barrage popup is shown on the first cruiser selection only.
                    case TutorialType.TipSelectCrusier:
                        if (!cruiserTutorialHappened )
                        {
                            Debug.Log("cruiser tutorial happened");
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_FlakBarrage", "a2_tutorial_flakbarrage");
                            lastTutorialMessage = missionTimerSec;
                            cruiserTutorialHappened = true;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                    break;
                    // Carrier selections walk through tactical bomber, fighter and torpedo bomber
                    // popups in that order, one per selection.
                    case TutorialType.TipSelectCarrier:
                        if (carrierTutorialCount == 0)
                        {
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TacBomber", "a2_tutorial_tacbomber");
                            lastTutorialMessage = missionTimerSec;
                            carrierTutorialCount++;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                        else if (carrierTutorialCount == 1)
                        {
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_Fighter", "a2_tutorial_fighter");
                            lastTutorialMessage = missionTimerSec;
                            carrierTutorialCount++;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                        else if(carrierTutorialCount == 2)
                        {
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TorpedoBomber", "a2_tutorial_torpedobomber");
                            lastTutorialMessage = missionTimerSec;
                            carrierTutorialCount++;
                            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
						}
                    break;
                }
                // Once all six popups have been shown, the tutorial is stopped; this check runs
                // after every selection that passes the cooldown.
                if(destroyerTutorialCount == 2 && cruiserTutorialHappened && carrierTutorialCount == 3)
                {
                    MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
                }
            }
            else
            {
                // Inside the cooldown window the selection tip is simply re-armed.
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
            }
        }
	}

    /// <summary>
    /// Loss objective: the Enterprise's death queues cmdr05, and defeat is declared only after that
    /// line finishes.
    /// </summary>
    public class Addon2_US04_Leyte_Obj2 : ObjectiveLogic
    {
        public override void OnUnitDied(ServerUnit unit)
        {
            // Matched by exact unit name, so renaming the unit in the scene breaks this condition.
            if (unit.name == "USS_EnterpriseCV-6-Late")
            {
                MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr05", 0, 2, MissionVoiceMode.Normal);
            }
        }
        public override void OnChatterEnded()
        {
            if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr05")
            {
                Defeat();
            }
        }
    }

    public class Addon2_US04_Leyte_Obj1 : ObjectiveLogic
    {
        /// <summary>
        /// Mission singleton cast to this mission type so the enemy links can be reached.
        /// </summary>
        Addon2_US04_Leyte m;
        /// <summary>
        /// Total AI sequences across all seven links, summed in OnStart and used as the modulus in
        /// OnServerUpdate; it must end up above zero.
        /// </summary>
        int aiCount;

        public override void OnStart()
        {
            m = (Addon2_US04_Leyte)MonoBehaviourSingleton<Mission>.instance;
            aiCount += m.zuikaku.CountSequences();
            aiCount += m.takao.CountSequences();
            aiCount += m.takao2.CountSequences();
            aiCount += m.shigure1.CountSequences();
            aiCount += m.shigure2.CountSequences();
            aiCount += m.shigure3.CountSequences();
            aiCount += m.shigure4.CountSequences();
        }

        public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
        {
            // The Zuikaku reaching L_Escape queues cmdr06, and the mission is lost when that line
            // ends.
            if (locationName == "L_Escape")
            {
                if (unit.name == "IJN_Zuikaku")
                {
                    MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr06", 0, 2, MissionVoiceMode.Normal);
                }
            }
        }

        public override void OnChatterEnded()
        {
            // Each outcome waits for its chatter line to end: cmdr06 (escape) gives defeat, cmdr04
            // (sinking) gives ratings and victory.
            if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr06")
            {
                Defeat();
            }
            if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr04")
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            }
        }

        public override void OnUnitDied(ServerUnit unit)
        {
            // Sinking the Zuikaku is the win condition; victory follows once cmdr04 finishes.
            if (unit.name == "IJN_Zuikaku")
            {
                MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr04", 0, 2, MissionVoiceMode.Normal);
            }
        }

        public override void OnServerUpdate()
        {
            // Example: with aiCount 12 on frame 50, aiToUpdate is 2; the links are called with a
            // shared running currentIndex, so they must be called in the same order their
            // sequences were counted in OnStart.
            int aiToUpdate = GameLogic.instance.frameCount % aiCount;
            int currentIndex = 0;
            m.zuikaku.ServerUpdate(aiToUpdate, ref currentIndex);
            m.takao.ServerUpdate(aiToUpdate, ref currentIndex);
            m.takao2.ServerUpdate(aiToUpdate, ref currentIndex);
            m.shigure1.ServerUpdate(aiToUpdate, ref currentIndex);
            m.shigure2.ServerUpdate(aiToUpdate, ref currentIndex);
            m.shigure3.ServerUpdate(aiToUpdate, ref currentIndex);
            m.shigure4.ServerUpdate(aiToUpdate, ref currentIndex);
        }
    }
}
