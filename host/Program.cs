// The start program (dotnet run --project host): plays the engine's part for the game. It loads the
// game's first scene, "MetaGame", through the host's scene table (Scenes.cs), then runs the engine's
// frame loop until Application.Quit, feeding the console's keys to Input. The engine's log (Debug)
// prints to the console by itself.
//   --frames N      stop after N frames (tests and CI)
//   --realtime      pace frames to the wall clock (two processes playing over loopback need it)
//   --mission NAME  fills MetaGame.startSceneName, the designers' start-scene field: the game then
//                   loads that scene (a Missions name such as GE01 or MP01) instead of the main menu
//   --chat-server HOST  the global chat's IRC server (IRCClient.server) instead of the game's own name
// The game reads its own switches (-2k, -forcewebm) from the same command line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
	const string Usage = "usage: dotnet run --project host [-- [--frames N] [--realtime] [--mission NAME] [--chat-server HOST]]";
	static volatile bool interrupted;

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
			else if (args[i] == "--chat-server" && hasValue)
			{
				IRCClient.server = args[++i];
			}
			else if (args[i] == "--realtime")
			{
				realtime = true;
			}
			else if (args[i] == "--frames" || args[i] == "--mission" || args[i] == "--chat-server" || args[i] == "--help")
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
		string shownState = null;
		while (frames < maxFrames && !EngineLoop.quitRequested)
		{
			if (interrupted && !EngineLoop.quitRequested)
			{
				Application.Quit();
			}
			Keyboard.Feed();
			EngineLoop.Frame();
			frames++;
			string state = DescribeState();
			if (state != shownState)
			{
				Console.WriteLine("host: frame " + frames + ": " + state);
				shownState = state;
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

	// What the game shows: the meta-game state, the active scene and whether the main menu is up.
	internal static string DescribeState()
	{
		MetaGame metaGame = MetaGameSingleton<MetaGame>.instance;
		MainMenuUI mainMenu = MonoBehaviourSingleton<MainMenuUI>.instance;
		return "game state " + (metaGame ? metaGame.gameState.ToString() : "none") + ", scene " + SceneManager.GetActiveScene().name + (mainMenu && mainMenu.isActiveAndEnabled ? ", main menu up" : "");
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
				case ConsoleKey.Delete: return KeyCode.Delete;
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
