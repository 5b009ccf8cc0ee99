// The start program (dotnet run --project host): plays the engine's part for the game. It loads the
// game's first scene, "MetaGame", through the host's scene table (Scenes.cs), then runs the engine's
// frame loop until Application.Quit, feeding the console's keys to Input. The engine's log (Debug)
// prints to the console by itself.
//   --frames N      stop after N frames (tests and CI)
//   --realtime      pace frames to the wall clock (two processes playing over loopback need it)
//   --mission NAME  fills MetaGame.startSceneName, the designers' start-scene field: the game then
//                   loads that scene (a Missions name such as GE01 or MP01) instead of the main menu
//                   (an add-on's mission the game does not show playable is refused: exit code 1)
//   --autotest MODE chain|mission|benchmark|skirmish: once the main menu is up, starts the game's auto
//                   test of that mode (AutoTestSystem), as the debug menu's button does
//   --chat-server HOST  the global chat's IRC server (IRCClient.server) instead of the game's own name
// The game reads its own switches (-2k, -forcewebm) from the same command line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
	const string Usage = "usage: dotnet run --project host [-- [--frames N] [--realtime] [--mission NAME] [--chat-server HOST] [--autotest chain|mission|benchmark|skirmish]]";
	static volatile bool interrupted;
	static string autotest;

	static int Main(string[] args)
	{
		int maxFrames = int.MaxValue;
		bool realtime = false;
		for (int i = 0; i < args.Length; i++)
		{
			bool hasValue = i + 1 < args.Length;
			if (args[i] == "--frames" && hasValue && int.TryParse(args[i + 1], out maxFrames) && maxFrames >= 0)
			{
				i++;
			}
			else if (args[i] == "--mission" && hasValue)
			{
				Scenes.startSceneName = args[++i];
			}
			else if (args[i] == "--autotest" && hasValue && AutoTests.ContainsKey(args[i + 1]))
			{
				autotest = args[++i];
			}
			else if (args[i] == "--chat-server" && hasValue)
			{
				IRCClient.server = args[++i];
			}
			else if (args[i] == "--realtime")
			{
				realtime = true;
			}
			else if (args[i] == "--frames" || args[i] == "--mission" || args[i] == "--autotest" || args[i] == "--chat-server" || args[i] == "--help")
			{
				Console.WriteLine(Usage);
				return args[i] == "--help" ? 0 : 2;
			}
		}

		// Ctrl+C quits the way closing the game's window does: the next frame quits, so the game gets
		// OnApplicationQuit and the player prefs are saved. A second Ctrl+C ends the process.
		Console.CancelKeyPress += (sender, e) =>
		{
			e.Cancel = !interrupted;
			interrupted = true;
		};

		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");

		Stopwatch clock = Stopwatch.StartNew();
		int frames = 0;
		while (frames < maxFrames && !EngineLoop.quitRequested)
		{
			if (interrupted && !EngineLoop.quitRequested)
			{
				Application.Quit();
			}
			Keyboard.Feed();
			EngineLoop.Frame();
			frames++;
			// A mission scene the scene table refused (an add-on the game does not show playable) ends the run.
			if (Scenes.refused != null)
			{
				Console.WriteLine("host: the mission was refused, the run ends");
				return 1;
			}
			StartAutoTest();
			foreach (string line in Shown.Changes())
			{
				Console.WriteLine("host: frame " + frames + ": " + line);
			}
			if (realtime)
			{
				double wait = frames * (double)EngineLoop.frameLength - clock.Elapsed.TotalSeconds;
				if (wait > 0)
				{
					Thread.Sleep(TimeSpan.FromSeconds(wait));
				}
			}
		}
		bool quit = EngineLoop.quitRequested;
		if (!quit)
		{
			// At the frame limit the game is closed as closing its window would: it gets
			// OnApplicationQuit, which also stops the server thread of a running mission.
			Application.Quit();
			EngineLoop.Frame();
		}
		Console.WriteLine("host: " + frames + " frames run, " + (quit ? "the game quit" : "frame limit reached"));
		return 0;
	}

	// The auto tests the --autotest switch names, started once the main menu is up.
	static readonly Dictionary<string, Action<AutoTestSystem>> AutoTests = new Dictionary<string, Action<AutoTestSystem>>
	{
		["chain"] = tests => tests.StartFullChainLoadingTest(),
		["mission"] = tests => tests.StartFullMissionTest(),
		["benchmark"] = tests => tests.StartFullBenchmarkTest(),
		["skirmish"] = tests => tests.StartFullSkirmishTest(),
	};

	static void StartAutoTest()
	{
		MainMenuUI mainMenu = MonoBehaviourSingleton<MainMenuUI>.instance;
		if (autotest != null && mainMenu && mainMenu.isActiveAndEnabled)
		{
			// The game logs errors only (MetaGame.Start); the test's own lines are plain log lines.
			UnityEngine.Debug.unityLogger.filterLogType = LogType.Log;
			AutoTests[autotest](MetaGameSingleton<AutoTestSystem>.instance);
			autotest = null;
		}
	}

	// What the game shows: the meta-game state, the active scene, whether the main menu is up and whether the game is paused.
	internal static string DescribeState()
	{
		MetaGame metaGame = MetaGameSingleton<MetaGame>.instance;
		MainMenuUI mainMenu = MonoBehaviourSingleton<MainMenuUI>.instance;
		return "game state " + (metaGame ? metaGame.gameState.ToString() : "none") + ", scene " + SceneManager.GetActiveScene().name + (mainMenu && mainMenu.isActiveAndEnabled ? ", main menu up" : "") + (metaGame && metaGame.isPaused ? ", paused" : "");
	}

	// What the game's screen shows, one line for each part that changed since the last call ("none" when
	// it went away): the state, the open panel, the selected item, a message box, the loading screen and
	// its prompt, a mission's message and chatter line, the chat's newest line (the lobby's, else the game's), the multiplayer
	// page's view, and the global chat's newest line and users.
	internal static class Shown
	{
		static readonly Dictionary<string, string> last = new Dictionary<string, string>();

		internal static List<string> Changes()
		{
			List<string> lines = new List<string>();
			foreach ((string part, string text) in Parts())
			{
				// Rich text shows its colour, not its tags.
				string now = string.IsNullOrEmpty(text) ? null : Regex.Replace(text, "</?color[^>]*>", "");
				if (last.TryGetValue(part, out string before) ? before != now : now != null)
				{
					last[part] = now;
					lines.Add(part + (now ?? "none"));
				}
			}
			return lines;
		}

		static (string, string)[] Parts()
		{
			CommonUI common = MetaGameSingleton<CommonUI>.instance;
			MessageBoxUI box = MonoBehaviourSingleton<MessageBoxUI>.instance;
			LoadingUI loading = MonoBehaviourSingleton<LoadingUI>.instance;
			InGameUI inGame = MetaGameSingleton<InGameUI>.instance;
			GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
			ChatUI chat = MultiplayerMenuChatUI.instance ? MultiplayerMenuChatUI.instance : InGameChatUI.instance;
			Transform lines = chat ? chat.transform.Find("Background/ChatList/ListBox/Grid") : null;
			GlobalChatUI global = MonoBehaviourSingleton<GlobalChatUI>.instance;
			Transform message = inGame && inGame.messagePanel && inGame.messagePanel.activeInHierarchy ? inGame.messagePanel.transform.Find("Text") : null;
			Transform chatter = inGame && inGame.missionChatterPanel && inGame.missionChatterPanel.activeInHierarchy ? inGame.missionChatterPanel.transform.Find("Text") : null;
			return new[]
			{
				("", DescribeState()),
				("panel ", common && common.currentPanel ? common.currentPanel.name : null),
				("selected ", selected ? Label(selected) : null),
				("message box: ", box && box.isActive && box.panel.text ? box.panel.text.text : null),
				("loading screen: ", !loading ? null : loading.pressSpaceText && loading.pressSpaceText.activeInHierarchy ? "loaded, press Space to start" : "loading"),
				("message: ", message ? message.GetComponent<Text>().text : null),
				("mission chatter: ", chatter ? chatter.GetComponent<Text>().text : null),
				("units: ", Units()),
				("chat: ", Newest(lines)),
				("lobby: ", Lobby()),
				("global chat: ", global ? Newest(global.transform.Find("Background/ChatList/ListBox/Grid")) : null),
				("global chat users: ", global ? string.Join(", ", global.transform.Find("Background/UserList/ListBox/Grid").GetComponentsInChildren<Text>().Select(t => t.text)) : null),
			};
		}

		// Each player's number of units, as the game's client holds them (its active units).
		static string Units()
		{
			GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
			if (!logic || !logic.initializedSucceeded)
			{
				return null;
			}
			return string.Join(", ", logic.players.Select(p => p.ident + " " + logic.activeClientUnits.Count(u => u.state.player == p.ident)));
		}

		static string Newest(Transform lines) => lines && lines.childCount > 0 ? lines.GetChild(lines.childCount - 1).GetComponent<Text>().text : null;

		// The multiplayer page's view (map list, lobby list, room or quick-match queue), its map and game
		// type, in a room each shown slot as its dropdown shows it, with its ready mark, and the time limits,
		// and the queue's text while quick match waits in it.
		static string Lobby()
		{
			Code.MainMenu.MultiplayerUI ui = MonoBehaviourSingleton<Code.MainMenu.MultiplayerUI>.instance;
			if (!ui || !ui.isActiveAndEnabled || ui.state == MPUIState.Init)
			{
				return null;
			}
			var room = ui.createGamePanel;
			IEnumerable<string> slots = Enumerable.Range(0, room.playerDropdowns.Length).Where(i => room.playerDropdowns[i].gameObject.activeInHierarchy && room.playerDropdowns[i].options.Count > 0)
				.Select(i => room.playerDropdowns[i].options[room.playerDropdowns[i].value].text + (room.ready[i].activeSelf ? " (ready)" : ""));
			bool map = ui.state == MPUIState.SelectMap || ui.state == MPUIState.CreateGame;
			var settings = ui.gameSettings;
			string type = ui.state == MPUIState.SelectMap ? settings.gameTypeText.text : room.hintText.text;
			string limits = ", time until defeat " + settings.timeUntilDefeatText.text
				+ (settings.timeUntilCaptureZeppelinPanel.activeSelf || settings.timeUntilCaptureZeppelinPanelController.activeSelf ? ", until zeppelin capture " + settings.timeUntilCaptureZeppelinText.text : "");
			GameObject queue = ui.quickMatchPanel.playersInQueueGameObject;
			return ui.state + (map ? ", map " + ui.mapName.text + ", " + type : "") + (ui.state == MPUIState.CreateGame ? ": " + string.Join(", ", slots) + limits : "")
				+ (ui.state == MPUIState.QuickMatch && queue.activeSelf ? ": " + ui.quickMatchPanel.playersInQueue.text : "");
		}

		// A selectable's label: a dropdown's name and shown option, else the text under it, else its name;
		// a setting's with its value (a list box's shown option, a slider's position, a toggle's on or off), a key binding's command and key.
		static string Label(GameObject selected)
		{
			Dropdown dropdown = selected.GetComponent<Dropdown>();
			if (dropdown && dropdown.shownOption != null)
			{
				return selected.name + ": " + dropdown.shownOption;
			}
			Text text = selected.GetComponentInChildren<Text>();
			string label = text && text.text.Length > 0 ? text.text : selected.name;
			LayoutKeybindingButton binding = selected.GetComponent<LayoutKeybindingButton>();
			ListBoxUI listBox = selected.GetComponent<ListBoxUI>();
			SliderUI slider = selected.GetComponent<SliderUI>();
			Toggle toggle = selected.GetComponent<Toggle>();
			string value = listBox && listBox.valueText ? listBox.valueText.text : slider && slider.slider ? slider.slider.value.ToString("0.##") : toggle ? (toggle.isOn ? "on" : "off") : null;
			return binding ? binding.KeyboardCommand + ": " + label : label + (value != null ? ": " + value : "");
		}
	}

	// The keyboard: a key typed in the console is down for one frame, then up.
	static class Keyboard
	{
		static readonly List<KeyCode> down = new List<KeyCode>();

		internal static void Feed()
		{
			foreach (KeyCode key in down)
			{
				EngineLoop.SetKey(key, false);
			}
			down.Clear();
			if (Console.IsInputRedirected)
			{
				return;
			}
			while (Console.KeyAvailable)
			{
				ConsoleKeyInfo info = Console.ReadKey(true);
				KeyCode key = KeyOf(info.Key);
				if (key != KeyCode.None && !down.Contains(key))
				{
					EngineLoop.SetKey(key, true);
					down.Add(key);
				}
				if (!char.IsControl(info.KeyChar))
				{
					EngineLoop.TypeText(info.KeyChar.ToString());
				}
			}
		}

		static KeyCode KeyOf(ConsoleKey key)
		{
			if (key >= ConsoleKey.A && key <= ConsoleKey.Z) return KeyCode.A + (key - ConsoleKey.A);
			if (key >= ConsoleKey.D0 && key <= ConsoleKey.D9) return KeyCode.Alpha0 + (key - ConsoleKey.D0);
			if (key >= ConsoleKey.F1 && key <= ConsoleKey.F12) return KeyCode.F1 + (key - ConsoleKey.F1);
			switch (key)
			{
				case ConsoleKey.Spacebar: return KeyCode.Space;
				case ConsoleKey.Enter: return KeyCode.Return;
				case ConsoleKey.Escape: return KeyCode.Escape;
				case ConsoleKey.Backspace: return KeyCode.Backspace;
				case ConsoleKey.Tab: return KeyCode.Tab;
				// The console has no pointer: Insert and Delete are the left and right mouse buttons.
				case ConsoleKey.Insert: return KeyCode.Mouse0;
				case ConsoleKey.Delete: return KeyCode.Mouse1;
				case ConsoleKey.UpArrow: return KeyCode.UpArrow;
				case ConsoleKey.DownArrow: return KeyCode.DownArrow;
				case ConsoleKey.LeftArrow: return KeyCode.LeftArrow;
				case ConsoleKey.RightArrow: return KeyCode.RightArrow;
				case ConsoleKey.Home: return KeyCode.Home;
				case ConsoleKey.End: return KeyCode.End;
				case ConsoleKey.PageUp: return KeyCode.PageUp;
				case ConsoleKey.PageDown: return KeyCode.PageDown;
				default: return KeyCode.None;
			}
		}
	}
}
