using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Code.MainMenu;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The multiplayer menu's messages and global chat, as the start program joins them: the host's scene
// table, the main menu's Multiplayer entry and its Internet or LAN page, then frames of the engine loop.
public class ChatJobTests : StartedGameTests
{
	// Frames paced near the wall clock, so the network keeps up.
	static void RunUntil(Func<bool> done, Action eachFrame = null) => MenuJobsTests.RunUntil(done, 1000, eachFrame: eachFrame);

	static void Click(GameObject button)
	{
		button.GetComponent<Button>().onClick.Invoke();
		EngineLoop.Frame();
	}

	// The main menu's Multiplayer entry, then the page of that entry.
	static MultiplayerUI OpenMultiplayer(MenuType page)
	{
		MainMenuUI menu = MonoBehaviourSingleton<MainMenuUI>.instance;
		GameObject Entry(MenuType type) => menu.GetComponentsInChildren<MenuButtonUI>().First(b => b.buttonType == (int)type).gameObject;
		Click(menu.mainMenuPanel.backButton);
		Click(Entry(MenuType.Multiplayer));
		EngineLoop.Run(5);
		Click(Entry(page));
		EngineLoop.Run(5);
		return MultiplayerUI.instance;
	}

	[Fact]
	public void AJoinThatAFullLobbyRefusesShowsItsMessageBox()
	{
		MultiplayerUI ui = OpenMultiplayer(MenuType.LAN);
		// Another game on this machine hosts a LAN lobby with every other slot closed.
		GameObject other = new GameObject("Multiplayer Host");
		UnityEngine.Object.DontDestroyOnLoad(other);
		Multiplayer host = other.AddComponent<Multiplayer>();
		EngineLoop.Frame();
		host.playerName = "Host";
		host.SetMultiplayerType(MultiplayerGameType.LAN);
		host.lobbySettings.mission = Missions.MP01;
		bool created = false;
		host.serverCreated = () => created = true;
		host.CreateLANMatch();
		RunUntil(() => created);
		for (int i = 1; i < 8; i++)
		{
			host.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.Closed;
		}

		// Its row shows in the menu's list; choosing the row joins it.
		LoadListItem row = null;
		RunUntil(() => (row = ui.listBoxGrid.GetComponentInChildren<LoadListItem>()) != null);
		row.GetComponent<Toggle>().isOn = true;
		RunUntil(() => MonoBehaviourSingleton<MessageBoxUI>.instance.isActive);
		Assert.True(MonoBehaviourSingleton<MessageBoxUI>.instance.isActive);
		Assert.Equal(MultiMessage.LobbyFull.ToString(), MonoBehaviourSingleton<MessageBoxUI>.instance.panel.text.text);
		Assert.Equal(MPUIState.LobbyMenu, ui.state);
	}

	// The chat server on this machine that .ci/run starts (.ci/ircd.conf); the start's --chat-server
	// points the game at it.
	const string ChatServer = "127.0.0.1";

	static string[] Lines(GlobalChatUI chat, string list) => chat.transform.Find("Background/" + list + "/ListBox/Grid").GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

	[Fact]
	public void GlobalChatLinesAndUsersPassThroughTheChatServer()
	{
		using (TcpClient probe = new TcpClient())
		{
			Assert.True(probe.ConnectAsync(ChatServer, 6667).Wait(2000), "No chat server on " + ChatServer + ":6667: .ci/run starts one with .ci/ircd.conf.");
		}
		IRCClient.server = ChatServer;
		string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
		Multiplayer.instance.playerName = "Tester" + suffix;
		MultiplayerUI ui = OpenMultiplayer(MenuType.Internet);
		GlobalChatUI chat = MonoBehaviourSingleton<GlobalChatUI>.instance;
		RunUntil(() => Lines(chat, "UserList").Contains("Tester" + suffix));

		// Another copy's chat client joins after this one.
		IRCClient peer = new IRCClient();
		List<string> peerLines = new List<string>();
		List<string> peerUsers = new List<string>();
		peer.globalChatMessage = peerLines.Add;
		peer.globalChatUpdateUsers = users => peerUsers = users.ToList();
		peer.Init("Peer" + suffix);
		RunUntil(() => Lines(chat, "UserList").Contains("Peer" + suffix) && peerUsers.Contains(IRCClient.nickPrefix + "Tester" + suffix), peer.Update);
		Assert.Contains("Peer" + suffix, Lines(chat, "UserList"));
		Assert.Contains(IRCClient.nickPrefix + "Tester" + suffix, peerUsers);

		peer.SendMessage("hello from the peer");
		RunUntil(() => Lines(chat, "ChatList").Contains("<Peer" + suffix + "> hello from the peer"), peer.Update);
		Assert.Contains("<Peer" + suffix + "> hello from the peer", Lines(chat, "ChatList"));

		// Enter opens the chat's input, the typed line goes with the next Enter.
		foreach (string typed in new[] { null, "hello from the menu", null })
		{
			EngineLoop.SetKey(KeyCode.Return, typed == null);
			EngineLoop.TypeText(typed ?? "");
			EngineLoop.Frame();
			EngineLoop.SetKey(KeyCode.Return, false);
			EngineLoop.Frame();
		}
		RunUntil(() => peerLines.Contains("<Tester" + suffix + "> hello from the menu"), peer.Update);
		Assert.Contains("<Tester" + suffix + "> hello from the menu", peerLines);
		Assert.Equal(MPUIState.LobbyMenu, ui.state);

		// A whisper typed to the peer while it is away (its row grey) reaches it once it is back.
		peer.SetAway(false);
		Text PeerRow() => chat.transform.Find("Background/UserList/ListBox/Grid").GetComponentsInChildren<Text>().First(t => t.text == "Peer" + suffix);
		RunUntil(() => PeerRow().color == Color.gray, peer.Update);
		foreach (string typed in new[] { null, "/msg Peer" + suffix + " psst", null })
		{
			EngineLoop.SetKey(KeyCode.Return, typed == null);
			EngineLoop.TypeText(typed ?? "");
			EngineLoop.Frame();
			EngineLoop.SetKey(KeyCode.Return, false);
			EngineLoop.Frame();
		}
		var sent = System.Diagnostics.Stopwatch.StartNew();
		RunUntil(() => sent.ElapsedMilliseconds > 500, peer.Update);
		peer.SetAway(true);
		RunUntil(() => peerLines.Contains("*Tester" + suffix + "* psst"), peer.Update);
		Assert.Contains("*Tester" + suffix + "* psst", peerLines);
		peer.Disconnect();
	}
}
