using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The multiplayer and skirmish jobs, through the game's own code as the start program joins it: the
// host's MetaGame scene (with its Multiplayer object), the lobby, then frames of the engine loop.
public class MultiplayerJobTests : IDisposable
{
	readonly string data;

	public MultiplayerJobTests()
	{
		EngineLoop.Reset();
		data = Path.Combine(Path.GetTempPath(), "mpjob-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(data);
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", data);
		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");
		EngineLoop.Frame();
	}

	public void Dispose()
	{
		EngineLoop.Reset();
		Directory.Delete(data, true);
	}

	// Frames paced near the wall clock, as --realtime runs them, so the LAN broadcasts keep up.
	static void RunUntil(Func<bool> done, int maxFrames = 600) => MenuJobsTests.RunUntil(done, maxFrames);

	// The host plays on the MetaGame scene's Multiplayer; another game in this process gets one of its
	// own, kept over the menu's scene loads as its Start keeps the scene's one.
	static Multiplayer Game(string playerName)
	{
		Multiplayer game = Multiplayer.instance;
		if (playerName != "Host")
		{
			GameObject other = new GameObject("Multiplayer " + playerName);
			UnityEngine.Object.DontDestroyOnLoad(other);
			game = other.AddComponent<Multiplayer>();
			EngineLoop.Frame();
		}
		game.playerName = playerName;
		game.SetMultiplayerType(MultiplayerGameType.LAN);
		return game;
	}

	static Multiplayer HostLan()
	{
		Multiplayer host = Game("Host");
		bool created = false;
		host.serverCreated = () => created = true;
		host.lobbySettings.mission = Missions.MP01;
		host.CreateLANMatch();
		RunUntil(() => created);
		return host;
	}

	static MatchInfo FindAndJoin(Multiplayer client)
	{
		MatchInfo found = null;
		client.matchListRecieved = matches => found = found ?? matches.FirstOrDefault();
		client.StartSearchingForMatches();
		RunUntil(() => found != null);
		client.StopSearchingForMatches();
		client.JoinMatch(found, string.Empty);
		return found;
	}

	[Fact]
	public void AHostedLanLobbyIsFoundAndJoinedAndBothSeeThePlayer()
	{
		Multiplayer host = HostLan();
		Multiplayer client = Game("Guest");
		FindAndJoin(client);
		RunUntil(() => client.lobbySettings.slots?[1].playerName == "Guest");

		Assert.True(host.IsServer && client.IsClient);
		Assert.Equal(MultiplayerLobby.SlotState.Human, host.lobbySettings.slots[1].state);
		Assert.Equal("Guest", host.lobbySettings.slots[1].playerName);
		Assert.Equal("Host", client.lobbySettings.slots[0].playerName);
		Assert.Equal(PlayerId.Player2, client.localPlayerId);
	}

	[Fact]
	public void AFullLobbyRefusesAJoinAndALeavingPlayerFreesItsSlot()
	{
		Multiplayer host = HostLan();
		for (int i = 2; i < 8; i++)
		{
			host.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.Closed;
		}
		Multiplayer guest = Game("Guest");
		MatchInfo match = FindAndJoin(guest);
		RunUntil(() => host.lobbySettings.slots[1].playerName == "Guest");

		Multiplayer late = Game("Late");
		DisconnectReason? refused = null;
		late.disconnectedFromServer = reason => refused = reason;
		late.JoinMatch(match, string.Empty);
		RunUntil(() => refused != null);
		Assert.Equal(DisconnectReason.ServerIsFull, refused);

		guest.Disconnect();
		RunUntil(() => host.lobbySettings.slots[1].state == MultiplayerLobby.SlotState.Open);
		Assert.Equal(MultiplayerLobby.SlotState.Open, host.lobbySettings.slots[1].state);
		Assert.Equal(string.Empty, host.lobbySettings.slots[1].playerName);
	}

	[Fact]
	public void WithoutTheOnlineServiceAnInternetMatchFailsAndNoLobbyIsHosted()
	{
		Multiplayer game = Multiplayer.instance;
		game.SetMultiplayerType(MultiplayerGameType.InternetMatch);
		CommunicationResult? result = null;
		game.serverCreatedFailed = r => result = r;
		game.CreateRelayMatch();
		RunUntil(() => result != null);
		Assert.NotNull(result);
		Assert.NotEqual(CommunicationResult.OK, result.Value);
		Assert.False(game.IsConnected);
	}

	// A skirmish from the lobby: the game loads the map and its start hands the computer slot to the
	// skirmish AI of its team. The map's generals are the host's blank ones (its data part); the first
	// one's computer player prefers a tank for its main group.
	static GameLogic StartSkirmish(GameType gameType)
	{
		EngineLoop.sceneBuilder = scene =>
		{
			bool known = Scenes.Build(scene);
			GameLogic logic = UnityEngine.Object.FindObjectOfType<GameLogic>();
			logic?.multiplayerPrototype.generals[0].skirmishAI.dominationAIBehaviour.purchaseTiers[0].mainGroupPreferences.Add(new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.Tank });
			return known;
		};
		// The main menu is up first (once up, it reopens the lobby of a game that has started).
		EngineLoop.Run(30);
		Multiplayer game = Multiplayer.instance;
		game.SetMultiplayerType(MultiplayerGameType.Skirmish);
		game.CreateSkirmish();
		game.lobbySettings.mission = Missions.MP01;
		game.lobbySettings.gameType = gameType;
		game.lobbySettings.slots[1].state = MultiplayerLobby.SlotState.ComputerNormal;
		game.lobbySettings.slots[3].state = MultiplayerLobby.SlotState.ComputerHard;
		game.StartGame();
		// The player dismisses the loading screen once it asks for Space.
		RunUntil(() => LoadingUI.instance && LoadingUI.instance.pressSpaceText.activeSelf);
		EngineLoop.SetKey(KeyCode.Space, true);
		EngineLoop.Frame();
		EngineLoop.SetKey(KeyCode.Space, false);
		RunUntil(() => MonoBehaviourSingleton<GameLogic>.instance != null && MonoBehaviourSingleton<GameLogic>.instance.frameCount > 0);
		// The server steps on its own thread; the test steps it in the frames (the game's switch).
		MonoBehaviourSingleton<GameLogic>.instance.SwitchMultiThreadedUpdate();
		return MonoBehaviourSingleton<GameLogic>.instance;
	}

	[Fact]
	public void ASkirmishComputerSlotIsLedByItsTeamsAIWhichPlansPurchasesForItsGroup()
	{
		GameLogic logic = StartSkirmish(GameType.Normal);
		Player computer = logic.players[1];
		NormalSkirmishAI ai = Assert.IsType<NormalSkirmishAI>(Assert.Single(logic.skirmishAIs));
		Assert.Equal(Player.ControlType.Computer, computer.control);
		Assert.Equal(computer.team, ai.Team);
		Assert.Same(ai, computer.SkirmishAI);
		Assert.NotNull(computer.DominationAIBehaviour);
		Assert.Null(logic.players[0].SkirmishAI);

		// A group of the computer player goes to the same AI, which saves up for a tank from the shop
		// (dearer than its prestige) for that group.
		var tank = ScriptableObject.CreateInstance<UnitPrototype>();
		tank.type = UnitType.Vehicle | UnitType.Armor;
		tank.subtype = Subtype.MediumTank;
		logic.multiplayerPrototype.generals[0].factoryBase.units = new[] { new MultiplayerUnitList.UnitListMember { prototype = tank, price = 100000, crew = new MultiplayerUnitList.UnitData[0] } };
		UnitGroup group = new GameObject("P2 Main").AddComponent<UnitGroup>();
		group.name = group.gameObject.name;
		group.type = UnitGroup.UnitGroupType.Freelancer;
		group.SetPlayer(PlayerId.Player2);
		Assert.Same(ai, logic.GetCreateNormalSkirmishAI(computer.team, new System.Collections.Generic.List<UnitGroup> { group }));
		Assert.Same(ai, group.skirmishAI);
		int start = logic.frameCount;
		RunUntil(() => logic.frameCount > start + 25);
		NormalSkirmishAI.BuyingPreferenceInfo buying = ai.buyingPreferenceInfos[computer];
		Assert.Equal(SkirmishOrderPrototype.SkirmishUnitType.Tank, buying.CurrentCandidate.unitPreference.GetUnitType());
		Assert.Equal("P2 Main", buying.CurrentCandidateTargetGroupName);
	}

	[Fact]
	public void AClassicSkirmishSeatsTheLobbySlotsAndGivesEachComputerGroupItsRole()
	{
		GameLogic logic = StartSkirmish(GameType.Classic);
		ClassicSkirmishAI ai = Assert.IsType<ClassicSkirmishAI>(Assert.Single(logic.skirmishAIs));
		// Odd slots play on the second side; open slots are nobody's; both computers share one AI.
		Assert.Equal(new[] { Player.ControlType.Human, Player.ControlType.Computer, Player.ControlType.Neutral, Player.ControlType.Computer }, logic.players.Take(4).Select(p => p.control));
		Assert.Equal(Player.AIStrength.Hard, logic.players[3].aiStrength);
		Assert.Equal(TeamId.Resistance, ai.Team);
		Assert.Same(ai, logic.players[3].SkirmishAI);

		// The first freelancer of a player leads, scouts capture, support groups support, the rest guard.
		var groups = new System.Collections.Generic.List<UnitGroup>();
		foreach (UnitGroup.UnitGroupType type in new[] { UnitGroup.UnitGroupType.Freelancer, UnitGroup.UnitGroupType.Freelancer, UnitGroup.UnitGroupType.Scout, UnitGroup.UnitGroupType.Support })
		{
			UnitGroup group = new GameObject("P4 " + groups.Count).AddComponent<UnitGroup>();
			group.type = type;
			group.SetPlayer(PlayerId.Player4);
			groups.Add(group);
		}
		logic.GetCreateClassicSkirmishAI(TeamId.Resistance, groups);
		Assert.Equal(new[] { ClassicSkirmishAI.SkirmishGroupType.Main, ClassicSkirmishAI.SkirmishGroupType.Guard, ClassicSkirmishAI.SkirmishGroupType.Capturer, ClassicSkirmishAI.SkirmishGroupType.Support }, ai.allGroups.Select(g => g.groupType));
		Assert.Same(groups[3], ai.GetSupportGroupToReinforce(logic.players[3]));
	}

	// A domination skirmish with the time until defeat off (the lobby's first choice): a team whose
	// defeat timer is asked to start plays on.
	[Fact]
	public void WithTheTimeUntilDefeatOffADominationDefeatTimerDoesNotEndTheMatch()
	{
		GameLogic logic = StartSkirmish(GameType.Normal);
		Assert.Equal(0, Multiplayer.instance.lobbySettings.timeUntilDefeat);
		MP mission = Assert.IsType<MP>(Mission.instance);
		RunUntil(() => logic.countDownProecessEnded);
		mission.AddCommand("defeat timer", () => mission.StartDefeatTimer(TeamId.Team1));
		int start = logic.frameCount;
		RunUntil(() => logic.frameCount > start + 10 || ResultsMenuUI.instance.isActive);
		Assert.False(ResultsMenuUI.instance.isActive);
	}

	// A skirmish set up from the main menu, as a player clicks it: the Skirmish entry opens the map
	// list, Create opens the lobby, a slot's dropdown seats a computer, and Start plays the map with
	// that computer led by the skirmish AI.
	[Fact]
	public void TheMenusSkirmishEntryOpensALobbyWhoseStartPlaysTheMapAgainstAComputer()
	{
		EngineLoop.Run(30);
		MainMenuUI menu = MonoBehaviourSingleton<MainMenuUI>.instance;
		void Click(GameObject button)
		{
			button.GetComponent<Button>().onClick.Invoke();
			EngineLoop.Frame();
		}
		Click(menu.mainMenuPanel.backButton);
		Click(menu.GetComponentsInChildren<MenuButtonUI>().First(b => b.buttonType == (int)MenuType.Skirmish).gameObject);
		Code.MainMenu.MultiplayerUI lobby = Code.MainMenu.MultiplayerUI.instance;
		Assert.Equal(MPUIState.SelectMap, lobby.state);
		EngineLoop.Run(5);
		Click(lobby.createButton);
		Assert.Equal(MPUIState.CreateGame, lobby.state);
		// The slot's dropdown by keys: Space opens its list, Down three times reaches Computer Normal, Space picks it.
		lobby.createGamePanel.playerDropdowns[1].Select();
		foreach (KeyCode key in new[] { KeyCode.Space, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Space })
		{
			EngineLoop.SetKey(key, true);
			EngineLoop.Frame();
			EngineLoop.SetKey(key, false);
			EngineLoop.Frame();
		}
		Assert.Equal(MultiplayerLobby.SlotState.ComputerNormal, Multiplayer.instance.lobbySettings.slots[1].state);
		EngineLoop.Run(5);

		Click(lobby.startGameButton);
		RunUntil(() => MonoBehaviourSingleton<GameLogic>.instance != null && MonoBehaviourSingleton<GameLogic>.instance.frameCount > 0);
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		logic.SwitchMultiThreadedUpdate();
		Assert.Equal(Multiplayer.instance.lobbySettings.mission.ToString(), UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
		Assert.Equal(Player.ControlType.Computer, logic.players[1].control);
		Assert.Same(Assert.Single(logic.skirmishAIs), logic.players[1].SkirmishAI);
	}
}
