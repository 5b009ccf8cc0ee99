/*
 * Runs the game's multiplayer session as a single scene-persistent component: it picks a LAN or
 * regional relay matchmaker, creates or joins matches, and wires every new connection manager to a
 * fixed set of reliable message handlers through InitConnectionManager. The host owns the lobby
 * and sends it to each client, which replace their copy and recompute their own slot. When the
 * game starts, each peer builds its networkHumanPlayers list, stores per-frame game packets from
 * every player and, when someone drops, reports the last frame it holds so the host can confirm
 * one shared cutoff. Losing the host mid-game starts a migration, either by recreating the match
 * or by promoting a peer in place. networkHumanPlayers doubles as the lock object for changes to
 * player state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public class Multiplayer : MonoBehaviour
{
    /// <summary>
    /// Neither version constant is read in this class; the matchmaker constructors and the
    /// analytics payload use the literal 13 directly.
    /// </summary>
    private const int multiplayerMinorVersion = 13;
    private const int multiplayerVersion = 13;
    /// <summary>
    /// Set by Awake to the first component that wakes; later instances leave it unchanged.
    /// </summary>
    internal static Multiplayer instance;
    public const int maxPlayers = 8;
    /// <summary>
    /// Quick matches are created with this many slots, and GetPlayerSlotCount returns 2 for the
    /// QuickMatch type.
    /// </summary>
    internal const int maxQuickmatchPlayers = 2;
    /// <summary>
    /// Replaced on every create, join, skirmish or migration, and set to null while disconnected or
    /// between host-migration steps; each new value must go through InitConnectionManager before it
    /// can send or receive messages.
    /// </summary>
    internal IConnectionManager connectionManager;
    /// <summary>
    /// The host edits this copy and broadcasts it; on clients, HandleLobbyMessage replaces the
    /// whole object with each lobby message from the host.
    /// </summary>
    internal MultiplayerLobby lobbySettings = new MultiplayerLobby();
    /// <summary>
    /// Selects the manager used for listing and joining. During a host migration it keeps the
    /// manager the match was made with, so the rejoin search stays on the same service. Otherwise
    /// LAN uses the LAN manager, and quick and internet matches use the regional manager or, with
    /// no region chosen, the composite that searches all three regions at once. Every other type
    /// gets null.
    /// </summary>
    private IMatchmakingManager currentMatchmakerForSearch
    {
        get
        {
            if (hostMigrationInProgress)
            {
                return currentMatchmaker;
            }
            MultiplayerGameType type = this.type;
            if (type != MultiplayerGameType.LAN)
            {
                if (type != MultiplayerGameType.QuickMatch && type != MultiplayerGameType.InternetMatch)
                {
                    return null;
                }
                switch (region)
                {
                    case Region.RegionEU:
                        return matchmakingManagerRelayEu;
                    case Region.RegionUS:
                        return matchmakingManagerRelayUs;
                    case Region.RegionAP:
                        return matchmakingManagerRelayAp;
                    default:
                        return matchmakingManagerRelayComposite;
                }
            }
            else
            {
                return matchmakingManagerLan;
            }
        }
    }
    /// <summary>
    /// The manager that made or served the current match; StartHostMigration reuses it to create
    /// the replacement match.
    /// </summary>
    internal IMatchmakingManager currentMatchmaker { get; private set; }
    private IMatchmakingManager matchmakingManagerLan;
    private IMatchmakingManager matchmakingManagerRelayAutomatic;
    private IMatchmakingManager matchmakingManagerRelayEu;
    private IMatchmakingManager matchmakingManagerRelayUs;
    private IMatchmakingManager matchmakingManagerRelayAp;
    /// <summary>
    /// Searches the EU, US and AP managers together; it is used only for searching, while creating
    /// with no region goes through the automatic manager.
    /// </summary>
    private MatchmakingManagerComposite matchmakingManagerRelayComposite;
    private Match match;
    /// <summary>
    /// Slot count of the match that was last created, kept so a host migration recreates a match of
    /// the same size.
    /// </summary>
    private int maxPlayersInMatch = 8;
    /// <summary>
    /// These message ids are filled by InitConnectionManager and replaced each time it runs, so
    /// they only hold for the current connection manager.
    /// </summary>
    private NetworkMessageType introductionMessage;
    private NetworkMessageType lobbyMessage;
    private NetworkMessageType chatClientMessage;
    private NetworkMessageType chatServerMessage;
    private NetworkMessageType startGameMessage;
    private NetworkMessageType gameMessage;
    private NetworkMessageType lastReceivedFrameMessage;
    private NetworkMessageType confirmedLastFrameMessage;
    private NetworkMessageType hostMigrationIntroductionMessage;
    private NetworkMessageType hostMigrationEndedMessage;
    private NetworkMessageType setReadyMessage;
    private NetworkMessageType selectGeneralMessage;
    private NetworkMessageType sendCanStartCountDownMessage;
    private NetworkMessageType swapPlayersMessage;
    private NetworkMessageType minimapWarningMessage;
    private NetworkMessageType leaveGameMessage;
    /// <summary>
    /// Set by HandleStartGameMessage and ReplaySkirmish and cleared by OnGameStop; disconnect
    /// handling branches on it between lobby behaviour and in-game recovery.
    /// </summary>
    internal bool gameStarted;
    internal PlayerId localPlayerId;
    /// <summary>
    /// UI callbacks start as no-ops so they can be invoked without null checks; SearchQuickMatch
    /// replaces some of them, and HandleStartGameMessage resets them all to no-ops.
    /// </summary>
    internal System.Action serverCreated = (() => { });
    internal System.Action lobbyUpdated = (() => { });
    internal System.Action<DisconnectReason> disconnectedFromServer = ((DisconnectReason a) => { });
    internal System.Action<List<MatchInfo>> matchListRecieved = ((List<MatchInfo> a) => { });
    internal System.Action<CommunicationResult> serverCreatedFailed = ((CommunicationResult a) => { });
    internal System.Action<CommunicationResult> joinMatchFailed = ((CommunicationResult a) => { });
    /// <summary>
    /// One entry per human peer in the running game, built when the game starts; the list object is
    /// also the lock used around changes to players' peer ids, states and packets.
    /// </summary>
    internal List<NetworkHumanPlayer> networkHumanPlayers = new List<NetworkHumanPlayer>();
    /// <summary>
    /// Seconds a host migration may wait for the other players to rejoin before the new host ends
    /// it with whoever has arrived.
    /// </summary>
    private const float HostMigrationTimeout = 15f;
    private bool hostMigrationInProgress;
    /// <summary>
    /// Set while an in-place server change is pending (no match is recreated), and cleared by the
    /// migration-ended message.
    /// </summary>
    private bool hostMigrationLiteInProgress;
    /// <summary>
    /// Name of the replacement match: the host-migration prefix followed by the new host's player
    /// id, so every survivor can find the same match by name.
    /// </summary>
    private string hostMigrationMatchName;
    /// <summary>
    /// Deadline on Time.realtimeSinceStartup; Update checks it to end the migration on the host or
    /// to retry it on a client.
    /// </summary>
    private float hostMigrationEndTime = 0f;
    private const string quickMatchName = "QuickMatch";
    private const string hostMigrationPrefix = "###";
    internal string playerName;
    /// <summary>
    /// Chat messages that arrived while neither chat UI was available; Update flushes them once the
    /// in-game chat UI and GameLogic exist.
    /// </summary>
    internal List<ChatMsgData> chatBuffer = new List<ChatMsgData>();

    /// <summary>
    /// Linear search; returns null when no player has that peer id, which is common after
    /// migrations reset peer ids to Invalid.
    /// </summary>
    internal NetworkHumanPlayer GetPlayerByPeerId(PeerId peerId)
    {
        return networkHumanPlayers.Find((NetworkHumanPlayer player) => player.peerId == peerId);
    }

    internal NetworkHumanPlayer GetPlayerByPlayerId(PlayerId playerId)
    {
        return networkHumanPlayers.Find((NetworkHumanPlayer player) => player.playerId == playerId);
    }

    /// <summary>
    /// Lobby slot index doubles as the player id, so a peer in slot 2 yields (PlayerId)2; a peer
    /// with no slot yields PlayerId.Invalid.
    /// </summary>
    internal PlayerId GetPlayerByPeerIdFromLobbySettings(PeerId peerId)
    {
        for (int i = 0, count = lobbySettings.slots.Length; i < count; i++)
        {
            if (lobbySettings.slots[i].peerId == peerId)
            {
                return (PlayerId)i;
            }
        }
        return PlayerId.Invalid;
    }

    private void Awake()
    {
        // The first component to wake becomes the shared instance; later ones never replace it.
        if (instance == null)
        {
            instance = this;
        }
    }

    private void OnEnable()
    {
        // The transport must be initialised before any matchmaker or connection is created;
        // OnDisable shuts it down again.
        NetworkTransport.Init();
        matchmakingManagerLan = new MatchmakingManagerLan(13);
        // Each relay manager gets its own NetworkMatch component with its own base URI: one
        // automatic, then EU, US and AP.
        var matchmaker = gameObject.AddComponent<NetworkMatch>();
        matchmaker.baseUri = new Uri("https://mm.unet.unity3d.com");
        matchmakingManagerRelayAutomatic = new MatchmakingManagerRelay(matchmaker, 13);
        var matchmakerEu = gameObject.AddComponent<NetworkMatch>();
        matchmakerEu.baseUri = new Uri("https://eu1-mm.unet.unity3d.com");
        matchmakingManagerRelayEu = new MatchmakingManagerRelay(matchmakerEu, 13);
        var matchmakerUs = gameObject.AddComponent<NetworkMatch>();
        matchmakerUs.baseUri = new Uri("https://us1-mm.unet.unity3d.com");
        matchmakingManagerRelayUs = new MatchmakingManagerRelay(matchmakerUs, 13);
        var matchmakerAp = gameObject.AddComponent<NetworkMatch>();
        matchmakerAp.baseUri = new Uri("https://ap1-mm.unet.unity3d.com");
        matchmakingManagerRelayAp = new MatchmakingManagerRelay(matchmakerAp, 13);
        // Only the three regional managers join the composite, so searching with no region covers
        // all regions while the automatic manager is used only to create matches.
        matchmakingManagerRelayComposite = new MatchmakingManagerComposite();
        matchmakingManagerRelayComposite.Add(matchmakingManagerRelayEu);
        matchmakingManagerRelayComposite.Add(matchmakingManagerRelayUs);
        matchmakingManagerRelayComposite.Add(matchmakingManagerRelayAp);
    }

    private void OnDisable()
    {
        // Disconnect runs first so the match and connection are closed while the transport is
        // still up.
        Disconnect();
        NetworkTransport.Shutdown();
    }

    internal void SetMultiplayerType(MultiplayerGameType _type)
    {
        type = _type;
    }

    public void StartSearchingForMatches()
    {
        // The callback branches on hostMigrationInProgress. During a migration the list is not
        // shown: the entry whose name equals hostMigrationMatchName is joined with the shared
        // password, and the new connection is wired up, which later fires OnLocalPeerIdRecieved
        // and the rejoin introduction. Otherwise the list goes to matchListRecieved. Failed
        // searches and failed rejoins are silently ignored, and the Update timeout retries.
        currentMatchmakerForSearch.StartSearchingForMatches(delegate (CommunicationResult result, List<MatchInfo> matchList)
        {
            if (result == CommunicationResult.OK)
            {
                if (hostMigrationInProgress)
                {
                    MatchInfo MatchInfo = matchList.Find((MatchInfo matchInfo) => matchInfo.name == hostMigrationMatchName);
                    if (MatchInfo != null)
                    {
                        currentMatchmakerForSearch.JoinMatch(MatchInfo, secretPassword, delegate (CommunicationResult result2, Match newMatch)
                        {
                            if (result2 != CommunicationResult.OK)
                            {
                                return;
                            }
                            match = newMatch;
                            connectionManager = match.connectionManager;
                            InitConnectionManager();
                        });
                    }
                }
                else
                {
                    matchListRecieved(matchList);
                }
            }
        });
    }

    public void StopSearchingForMatches()
    {
        // currentMatchmakerForSearch is null for game types without a matchmaker, such as
        // skirmish.
        if (currentMatchmakerForSearch != null)
        {
            currentMatchmakerForSearch.StopSearchingForMatches();
        }
    }

    internal void CreateLANMatch()
    {
        localPlayerId = PlayerId.Player1;
        // The localized template is filled with the player's name; the added null character ends
        // the visible name in the LAN match string.
        string matchName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("GameName");
        matchName = string.Format(matchName, playerName);
        matchName += '\0';
        // The advertised name is a prefix of mission, numeric game type and a password flag,
        // followed by the display name. LAN matches always use flag "0" and an empty password.
        string matchTypeStr = lobbySettings.mission.ToString() + ((int)lobbySettings.gameType).ToString() + "0" + matchName;
        // Slot count is 8, or 2 for quick match, capped by the mission's limit.
        int maxPlayers = GetPlayerSlotCount();
        CreateMatch(matchTypeStr, maxPlayers, string.Empty, matchmakingManagerLan);
    }

    internal void CreateRelayMatch()
    {
        localPlayerId = PlayerId.Player1;
        string matchPassword = lobbySettings.password;
        string matchName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("GameName");
        matchName = string.Format(matchName, playerName);
        // The third character marks whether the match has a password, "1" for a non-empty password
        // and "0" otherwise, so listings can show a lock without knowing the password. Example:
        // mission text, then "1" for the game type, then "1" for password "abc", then the display
        // name.
        string matchTypeStr = lobbySettings.mission.ToString() + ((int)lobbySettings.gameType).ToString() + ((matchPassword.Length <= 0) ? "0" : "1") + matchName;
        IMatchmakingManager m;
        // A chosen region creates on that region's manager; otherwise the automatic manager picks,
        // unlike searching, which uses the composite.
        switch (region)
        {
            case Region.RegionEU:
                m = matchmakingManagerRelayEu;
                break;
            case Region.RegionUS:
                m = matchmakingManagerRelayUs;
                break;
            case Region.RegionAP:
                m = matchmakingManagerRelayAp;
                break;
            default:
                m = matchmakingManagerRelayAutomatic;
                break;
        }
        int maxPlayers = GetPlayerSlotCount();
        CreateMatch(matchTypeStr, maxPlayers, lobbySettings.password, m);
    }

    /// <summary>
    /// Offline game: the lobby is set up as host and a null connection manager stands in for
    /// networking, so the message paths run without a real network.
    /// </summary>
    internal void CreateSkirmish()
    {
        localPlayerId = PlayerId.Player1;
        int maxPlayers = GetPlayerSlotCount();
        lobbySettings.InitAsServer(maxPlayers, playerName, string.Empty, MetaGameSingleton<PlayerProfile>.instance.lastSelectedMPGeneralID);
        lobbySettings.password = string.Empty;
        connectionManager = new ConnectionManagerNull();
        InitConnectionManager();
    }

    internal void ReplaySkirmish()
    {
        // Disconnect clears gameStarted and the player list, so they are rebuilt below from the
        // same lobby settings.
        Disconnect();
        connectionManager = new ConnectionManagerNull();
        InitConnectionManager();
        gameStarted = true;
        // The player list is rebuilt the same way HandleStartGameMessage does it, but without
        // loading or analytics.
        localPlayerId = lobbySettings.GetPlayerId(connectionManager.LocalPeerId);
        foreach (PeerInfo peerInfo in connectionManager.ValidPeersIncludingLocal)
        {
            List<NetworkHumanPlayer> list = networkHumanPlayers;
            NetworkHumanPlayer networkHumanPlayer = new NetworkHumanPlayer();
            networkHumanPlayer.peerId = peerInfo.peerId;
            networkHumanPlayer.playerId = lobbySettings.GetPlayerId(peerInfo.peerId);
            list.Add(networkHumanPlayer);
        }
        
    }

    /// <summary>
    /// Rewires three callbacks so quick match runs by itself: create a match, search as soon as it
    /// exists, and join a better match from the results. If a join fails, a new match is created.
    /// </summary>
    internal void SearchQuickMatch()
    {
        serverCreated = this.OnQuickMatchScreated;
        joinMatchFailed = this.OnQuickJoinMatchFailed;
        matchListRecieved = this.OnQuickMatchListRecieved;
        CreateQuickMatch();
    }

    void OnQuickMatchScreated() 
    {
        StartSearchingForMatches();
    }

    void OnQuickJoinMatchFailed(CommunicationResult result) 
    {
        CreateQuickMatch();
    }

    /// <summary>
    /// Chooses between hosting and joining when two players are both searching. Once anyone has
    /// joined, the list is ignored. Otherwise a match named with the quick-match prefix is joined
    /// when this player has no connection, or when its network id is lower than this player's own
    /// as unsigned numbers. Example: two hosts with ids 500 and 300 each see the other; only the
    /// host with 500 leaves its match to join 300, and the host with 300 keeps waiting. Its own
    /// match is never picked because its id is not lower than itself.
    /// </summary>
    void OnQuickMatchListRecieved(List<MatchInfo> matchList) 
    {
        if (connectionManager != null && connectionManager.ValidPeers.Count() > 0) 
        {
            return;
        }
        // With no connection manager the own id is treated as zero, but the IsConnected check
        // below already lets such a player join any quick match.
        NetworkID networkId = (connectionManager != null) ? connectionManager.GetRelayInfo().networkId : ((NetworkID)0L);
        for (int i = 0, count = matchList.Count; i < count; i++)
        {
            if (matchList[i].name.StartsWith("QuickMatch"))
            {
                if (!IsConnected || (uint) matchList[i].networkId < (uint) networkId)
                {
                    // The own match is closed before joining; isMatchCreateInProgress is set again
                    // because Disconnect clears it.
                    Disconnect();
                    isMatchCreateInProgress = true;
                    StopSearchingForMatches();
                    JoinMatch(matchList[i], secretPassword);
                    break;
                }
            }
        }
    }

    internal void CreateQuickMatch() 
	{
        // Marks the request as pending so CreateMatch's callback keeps the result; a Disconnect
        // before the reply clears the flag and the new match is thrown away.
        isMatchCreateInProgress = true;
        // Quick matches use a random multiplayer mission, normal rules and the shared password,
        // and listeners are told before the match is requested.
        lobbySettings.mission = GameParams.multiplayerMissions[UnityEngine.Random.Range(0, GameParams.multiplayerMissions.Length)];
        lobbySettings.gameType = GameType.Normal;
        lobbySettings.password = secretPassword;
        lobbyUpdated();
        // Starts with the quick-match prefix so OnQuickMatchListRecieved can recognise it and
        // IsValidMatchName can hide it from normal listings; the random number up to 99999 makes
        // same-named players less likely to collide.
        string matchName = "QuickMatch" + playerName + UnityEngine.Random.Range(0, 100000).ToString();
        IMatchmakingManager m;
        switch (region)
        {
            case Region.RegionEU:
                m = matchmakingManagerRelayEu;
                break;
            case Region.RegionUS:
                m = matchmakingManagerRelayUs;
                break;
            case Region.RegionAP:
                m = matchmakingManagerRelayAp;
                break;
            default:
                m = matchmakingManagerRelayAutomatic;
                break;
        }
        CreateMatch(matchName, 2, lobbySettings.password, m);
        UpdateChatChannels(); 
    }

    /// <summary>
    /// Shared by all three ways to host. Failure clears the pending flag and reports through
    /// serverCreatedFailed. Success is discarded if Disconnect ran while the request was pending;
    /// otherwise the match and its connection manager are adopted, handlers are registered, the
    /// lobby becomes a host lobby of maxPlayers slots, and serverCreated fires, which starts
    /// searching in quick match.
    /// </summary>
    private void CreateMatch(string matchName, int maxPlayers, string matchPassword, IMatchmakingManager matchmakingManager)
    {
        maxPlayersInMatch = maxPlayers;
        currentMatchmaker = matchmakingManager;
        isMatchCreateInProgress = true;
        matchmakingManager.CreateMatch(matchName, maxPlayersInMatch, matchPassword, delegate (CommunicationResult result, Match newMatch)
        {
            if (result != CommunicationResult.OK)
            {
                isMatchCreateInProgress = false;
                serverCreatedFailed(result);
                return;
            }
            // Disconnect clears this flag, so a reply that arrives after the user left shuts down
            // and destroys the match it made.
            if (!isMatchCreateInProgress)
            {
                newMatch.connectionManager.Disconnect();
                newMatch.Destroy();
                return;
            }
            match = newMatch;
            connectionManager = match.connectionManager;
            InitConnectionManager();
            lobbySettings.InitAsServer(maxPlayersInMatch, playerName, string.Empty, MetaGameSingleton<PlayerProfile>.instance.lastSelectedMPGeneralID);
            serverCreated();
        });
    }

    /// <summary>
    /// Slot assignment comes later from the host's lobby message; Player1 is only a placeholder
    /// until then.
    /// </summary>
    public void JoinMatch(MatchInfo matchInfo, string matchPassword)
    {
        localPlayerId = PlayerId.Player1;
        lobbySettings.InitAsClient();
        currentMatchmakerForSearch.JoinMatch(matchInfo, matchPassword, delegate (CommunicationResult result, Match newMatch)
        {
            if (result != CommunicationResult.OK)
            {
                joinMatchFailed(result);
                return;
            }
            // A match found through the composite records which regional manager listed it; that
            // manager becomes the current one so migration later recreates the match in the same
            // region.
            currentMatchmaker = (matchInfo.origin ?? currentMatchmakerForSearch);
            match = newMatch;
            connectionManager = match.connectionManager;
            InitConnectionManager();
        });
    }

    /// <summary>
    /// Before the game starts, the host destroys its match so it leaves the listing; in every other
    /// case the match is only left. The connection manager is dropped and player state reset only
    /// when one exists.
    /// </summary>
    internal void Disconnect()
    {
        isMatchCreateInProgress = false;
        StopSearchingForMatches();
        if (match != null && !gameStarted && IsServer)
        {
            match.Destroy();
            match = null;
        }
        else
        {
            if (match != null)
            {
                match.Leave();
                match = null;
            }
        }
        if (connectionManager != null)
        {
            connectionManager.Disconnect();
            connectionManager = null;
            OnGameStop();
        }
    }

    /// <summary>
    /// Hides the match and locks connections so no new peers join, then broadcasts the start
    /// message; the switch into the game happens when HandleStartGameMessage receives it.
    /// </summary>
    internal void StartGame()
    {
        if (gameStarted)
        {
            return;
        }
        if (match != null)
        {
            match.Hide();
        }
        if (connectionManager != null)
        {
            connectionManager.ConnectionsLocked = true;
        }
        SendStartGameMessageToAll();
        // Lobby chat still waiting is dropped so it doesn't show in the game's chat.
        chatBuffer.Clear();
    }

    /// <summary>
    /// Same hiding and locking as StartGame but without starting; the lobby flag lets clients see
    /// that the game is locked.
    /// </summary>
    internal void LockGame()
    {
        if (match != null)
        {
            match.Hide();
        }
        if (connectionManager != null)
        {
            connectionManager.ConnectionsLocked = true;
        }
        lobbySettings.gameLocked = true;
    }

    private void Update()
    {
        // Both the search manager and the connection manager are updated here every frame.
        if (currentMatchmakerForSearch != null)
        {
            currentMatchmakerForSearch.Update();
        }
        // Timeout handling: the new host ends the migration with whoever rejoined, and a client
        // that still has no connection starts the migration again with searching marked as
        // running, which re-picks a host among players still marked connected and sets a new
        // deadline.
        if (hostMigrationInProgress)
        {
            if (IsServer)
            {
                if (hostMigrationEndTime < Time.realtimeSinceStartup)
                {
                    EndHostMigration();
                }
            }
            else if (connectionManager == null && hostMigrationEndTime < Time.realtimeSinceStartup)
            {
                StartHostMigration(true);
            }
        }
        if (connectionManager != null)
        {
            connectionManager.Update();
        }
        // Buffered chat is sent to the in-game chat only once both the chat UI and GameLogic
        // exist, and is cleared after all items are sent.
        if ((bool)MonoBehaviourChatUISingleton<InGameChatUI>.instance && (bool)MonoBehaviourSingleton<GameLogic>.instance && 0 < chatBuffer.Count)
        {
            foreach (ChatMsgData item in chatBuffer)
            {
                MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddChatText(item.sender, item.text, item.type, item.team, item.target);
            }
            chatBuffer.Clear();
        }
        CheckInconsistency();
    }

    /// <summary>
    /// Adds this class's handlers to the new connection manager's events and registers every
    /// message type on a reliable sequenced channel. It must run once for each new connection
    /// manager before any message is sent, because the message id fields used by the senders are
    /// only valid for the manager that issued them.
    /// </summary>
    private void InitConnectionManager()
    {
        IConnectionManager obj = connectionManager;
        obj.LocalPeerIdRecieved = (System.Action)Delegate.Combine(obj.LocalPeerIdRecieved, new System.Action(OnLocalPeerIdRecieved));
        IConnectionManager obj2 = connectionManager;
        obj2.PeerDisconnectedFromServer = (System.Action<PeerId>)Delegate.Combine(obj2.PeerDisconnectedFromServer, new System.Action<PeerId>(OnPeerDisconnectedFromServer));
        IConnectionManager obj3 = connectionManager;
        obj3.DisconnectedFromServer = (Action<DisconnectReason>)Delegate.Combine(obj3.DisconnectedFromServer, new Action<DisconnectReason>(OnDisconnectedFromServerNotUnity));
        IConnectionManager obj4 = connectionManager;
        obj4.ServerChanged = (Action<PeerId>)Delegate.Combine(obj4.ServerChanged, new Action<PeerId>(OnServerChanged));
        IConnectionManager obj5 = connectionManager;
        obj5.PeerDisconnected = (Action<PeerId>)Delegate.Combine(obj5.PeerDisconnected, new Action<PeerId>(OnPeerDisconnected));
        introductionMessage = connectionManager.RegisterMessageType("IntroductionMessage", NetworkChannelType.ReliableSequenced, HandleIntroductionMessage);
        lobbyMessage = connectionManager.RegisterMessageType("LobbyMessage", NetworkChannelType.ReliableSequenced, HandleLobbyMessage);
        chatClientMessage = connectionManager.RegisterMessageType("ChatClientMessage", NetworkChannelType.ReliableSequenced, HandleChatClientMessage);
        chatServerMessage = connectionManager.RegisterMessageType("ChatServerMessage", NetworkChannelType.ReliableSequenced, HandleChatServerMessage);
        startGameMessage = connectionManager.RegisterMessageType("StartGameMessage", NetworkChannelType.ReliableSequenced, HandleStartGameMessage);
        gameMessage = connectionManager.RegisterMessageType("GameMessage", NetworkChannelType.ReliableSequenced, HandleGameMessage);
        lastReceivedFrameMessage = connectionManager.RegisterMessageType("LastReceivedFrameMessage", NetworkChannelType.ReliableSequenced, HandleLastReceivedFrameMessage);
        confirmedLastFrameMessage = connectionManager.RegisterMessageType("ConfirmedLastFrameMessage", NetworkChannelType.ReliableSequenced, HandleConfirmedLastFrameMessage);
        hostMigrationIntroductionMessage = connectionManager.RegisterMessageType("HostMigrationIntroductionMessage", NetworkChannelType.ReliableSequenced, HandleHostMigrationIntroductionMessage);
        hostMigrationEndedMessage = connectionManager.RegisterMessageType("HostMigrationEndedMessage", NetworkChannelType.ReliableSequenced, HandleHostMigrationEndedMessage);
        setReadyMessage = connectionManager.RegisterMessageType("SetReadyMessage", NetworkChannelType.ReliableSequenced, HandleSetReadyMessage);
        selectGeneralMessage = connectionManager.RegisterMessageType("SelectGeneralMessage", NetworkChannelType.ReliableSequenced, HandleSelectGeneralMessage);
        sendCanStartCountDownMessage = connectionManager.RegisterMessageType("SendCanStartCountDown", NetworkChannelType.ReliableSequenced, HandleSendCanStartCountDownMessage);
        swapPlayersMessage = connectionManager.RegisterMessageType("SwapPlayersMessage", NetworkChannelType.ReliableSequenced, HandleSwapPlayersMessage);
        minimapWarningMessage = connectionManager.RegisterMessageType("MinimapWarningMessage", NetworkChannelType.ReliableSequenced, HandleMinimapWarningMessage);
        leaveGameMessage = connectionManager.RegisterMessageType("LeaveGameMessage", NetworkChannelType.ReliableSequenced, HandleLeaveGameMessage);
    }

    /// <summary>
    /// In the lobby a lost host means a full disconnect and a callback to the UI. In game, a
    /// voluntary leave approved by the host ends quietly; any other reason starts recovery,
    /// recreating the match for relay games or promoting a peer in place for other connection
    /// types.
    /// </summary>
    private void OnDisconnectedFromServerNotUnity(DisconnectReason disconnectReason)
    {
        if (gameStarted)
        {
            if (disconnectReason != DisconnectReason.OkToLeaveGame)
            {
                if (currentMatchmaker is MatchmakingManagerRelay)
                {
                    StartHostMigration(false);
                }
                else
                {
                    StartHostMigrationLite();
                }
            }
        }
        else
        {
            Disconnect();
            disconnectedFromServer(disconnectReason);
        }
    }

    /// <summary>
    /// During an in-place migration, every further drop re-runs the host choice, so if the
    /// preferred candidate also leaves, the next one in line can take over.
    /// </summary>
    private void OnPeerDisconnected(PeerId peerId)
    {
        if (hostMigrationLiteInProgress)
        {
            StartHostMigrationLite();
        }
    }

    /// <summary>
    /// Picks the host without any messages: a peer waits if any connected player with a lower
    /// player id still has a connected peer. Otherwise it makes itself the server, broadcasts the
    /// migration-ended message and resolves players that were mid-disconnect. Example: players 1, 2
    /// and 3 lose host 1; player 2 finds no lower live player and promotes itself, while player 3
    /// sees player 2 and waits.
    /// </summary>
    private void StartHostMigrationLite()
    {
        hostMigrationLiteInProgress = true;
        foreach (NetworkHumanPlayer player in networkHumanPlayers)
        {
            if (player.connectionState == NetworkHumanPlayer.ConnectionState.Connected && player.peerId != PeerId.Invalid && player.playerId < localPlayerId)
            {
                PeerInfo peer = connectionManager.GetPeer(player.peerId);
                if (peer != null && peer.connectionState == PeerInfo.ConnectionState.Connected)
                {
                    Debug.Log("StartHostMigrationLite: Found " + player.playerId + " to be a better host waiting");
                    return;
                }
            }
        }
        Debug.Log("StartHostMigrationLite: Becoming the new host");
        connectionManager.ChangeServer(connectionManager.LocalPeerId);
        connectionManager.SendMessageToAll(hostMigrationEndedMessage, null);
        UpdateDisconnectingPlayers();
    }

    /// <summary>
    /// Relabels peer ids after an in-place server change: the old host's records lose their peer id
    /// and the new host's records take PeerId.Server, in both the player list and the lobby slots.
    /// </summary>
    private void OnServerChanged(PeerId newServerPeerId)
    {
        hostMigrationLiteInProgress = true;
        object humanPlayersLocker = networkHumanPlayers;
        Monitor.Enter(humanPlayersLocker);
        try
        {
            GetPlayerByPeerId(PeerId.Server).peerId = PeerId.Invalid;
            lobbySettings.GetSlot(PeerId.Server).peerId = PeerId.Invalid;
            GetPlayerByPeerId(newServerPeerId).peerId = PeerId.Server;
            lobbySettings.GetSlot(newServerPeerId).peerId = PeerId.Server;
        }
        finally
        {
            Monitor.Exit(humanPlayersLocker);
        }
    }

    /// <summary>
    /// Full migration for relay games. The old match and connection are dropped, the former host is
    /// marked disconnecting, and the lowest player id among players still connected becomes the new
    /// host. A peer left alone keeps playing offline on a null connection manager. Otherwise every
    /// player's peer id is reset and their confirmed frame set back to unconfirmed, the new host
    /// creates a match named with the migration prefix and its player id, and the others search for
    /// that name until the 15-second deadline.
    /// </summary>
    private void StartHostMigration(bool searchingForMatchesIsRunning)
    {
        if (match != null)
        {
            match.Leave();
        }
        if (connectionManager != null)
        {
            connectionManager.Disconnect();
        }
        connectionManager = null;
        PlayerId newHostId = PlayerId.Invalid;
        int connectedPlayers = 0;
        NetworkHumanPlayer formerHost = GetPlayerByPeerId(PeerId.Server);
        if (formerHost != null)
        {
            Debug.Log("StartHostMigration former host = " + formerHost.playerId);
            // Marking the former host as disconnecting keeps it out of the host choice and the
            // connected count below.
            formerHost.connectionState = NetworkHumanPlayer.ConnectionState.Disconnecting;
        }
        foreach (NetworkHumanPlayer player in networkHumanPlayers)
        {
            if (player.connectionState != NetworkHumanPlayer.ConnectionState.Connected)
            {
                continue;
            }
            // Keeps the lowest id seen. Example: former host Player1 is disconnecting and Player2
            // and Player3 are connected, so Player2 is chosen and the match is named with the
            // prefix followed by Player2.
            if (newHostId > player.playerId || newHostId == PlayerId.Invalid)
            {
                newHostId = player.playerId;
            }
            connectedPlayers++;
        }
        // One connected player means only this peer is left.
        if (connectedPlayers <= 1)
        {
            Debug.Log("StartHostMigration: I'm alone!");
            if (searchingForMatchesIsRunning)
            {
                StopSearchingForMatches();
            }
            hostMigrationInProgress = false;
            object humanPlayersLocker = networkHumanPlayers;
            Monitor.Enter(humanPlayersLocker);
            try
            {
                foreach (NetworkHumanPlayer player2 in networkHumanPlayers)
                {
                    if (player2.playerId != localPlayerId)
                    {
                        player2.connectionState = NetworkHumanPlayer.ConnectionState.Disconnected;
                    }
                }
            }
            finally
            {
                Monitor.Exit(humanPlayersLocker);
            }
            // The local player takes over as server in the player list and lobby so host-only
            // code, such as UpdateDisconnectingPlayers, works on the null connection manager.
            GetPlayerByPeerId(PeerId.Server).peerId = PeerId.Invalid;
            lobbySettings.GetSlot(PeerId.Server).peerId = PeerId.Invalid;
            lobbySettings.GetSlot(newHostId).peerId = PeerId.Server;
            GetPlayerByPlayerId(newHostId).peerId = PeerId.Server;
            connectionManager = new ConnectionManagerNull();
            InitConnectionManager();
            return;
        }
        object humanPlayersLocker2 = networkHumanPlayers;
        Monitor.Enter(humanPlayersLocker2);
        try
        {
            foreach (NetworkHumanPlayer player3 in networkHumanPlayers)
            {
                lobbySettings.GetSlot(player3.playerId).peerId = PeerId.Invalid;
                player3.peerId = PeerId.Invalid;
                // int.MinValue marks the frame as unconfirmed, so UpdateDisconnectingPlayers
                // handles these players again after the migration.
                player3.confirmedLastFrame = int.MinValue;
            }
        }
        finally
        {
            Monitor.Exit(humanPlayersLocker2);
        }
        hostMigrationInProgress = true;
        hostMigrationMatchName = "###" + newHostId;
        hostMigrationEndTime = Time.realtimeSinceStartup + 15f;
        lobbySettings.GetSlot(newHostId).peerId = PeerId.Server;
        GetPlayerByPlayerId(newHostId).peerId = PeerId.Server;
        // Only the chosen host creates the replacement match; a failed create drops everyone else
        // and carries on offline, just like the alone case.
        if (newHostId == localPlayerId)
        {
            if (searchingForMatchesIsRunning)
            {
                StopSearchingForMatches();
            }
            currentMatchmaker.CreateMatch(hostMigrationMatchName, maxPlayersInMatch, secretPassword, delegate (CommunicationResult result, Match newMatch)
            {
                if (result != CommunicationResult.OK)
                {
                    Debug.Log("StartHostMigration: Can't create new game!");
                    hostMigrationInProgress = false;
                    object humanPlayersLocker2 = networkHumanPlayers;
                    Monitor.Enter(humanPlayersLocker2);
                    try
                    {
                        foreach (NetworkHumanPlayer player in networkHumanPlayers)
                        {
                            if (player.playerId != localPlayerId)
                            {
                                player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnected;
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(humanPlayersLocker2);
                    }
                    connectionManager = new ConnectionManagerNull();
                    InitConnectionManager();
                }
                else
                {
                    match = newMatch;
                    connectionManager = match.connectionManager;
                    InitConnectionManager();
                }
            });
        }
        else if (!searchingForMatchesIsRunning)
        {
            StartSearchingForMatches();
        }
    }

    /// <summary>
    /// Fires once the new connection knows its local peer id. A normal join sends name and general
    /// to the host; a rejoin during migration stops searching and tells the new host which player
    /// id this peer had.
    /// </summary>
    private void OnLocalPeerIdRecieved()
    {
        if (hostMigrationInProgress)
        {
            StopSearchingForMatches();
            SendHostMigrationIntroductionMessageToServer();
        }
        else
        {
            SendIntroductionMessageToServer();
        }
    }

    private void SendIntroductionMessageToServer()
    {
        // Payload: name, an empty id string, then the selected general id, read in the same order
        // by HandleIntroductionMessage.
        connectionManager.SendMessage(introductionMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write(playerName);
            writer.Write(string.Empty);
            writer.Write(MetaGameSingleton<PlayerProfile>.instance.lastSelectedMPGeneralID);
        });
    }

    /// <summary>
    /// Runs on the host. Handled only when the target is zero. A peer gets a free lobby slot and
    /// its general, and everyone gets the new lobby; with no free slot the peer is disconnected
    /// with a server-full reason.
    /// </summary>
    private void HandleIntroductionMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (target != 0)
        {
            return;
        }
        string newPlayerName = reader.ReadString();
        string newPlayerId = reader.ReadString();
        int newSelectedGeneralId = reader.ReadInt32();
        if (lobbySettings.AddPeer(source, newPlayerName, newPlayerId))
        {
            lobbySettings.GetSlot(source).selectedGeneralID = newSelectedGeneralId;
            SendLobbyMessageToAll();
            return;
        }
        Debug.Log("Could not find open slot for peer: " + source);
        connectionManager.SendDisconnectMessage(source, DisconnectReason.ServerIsFull);
    }

    private void SendHostMigrationIntroductionMessageToServer()
    {
        connectionManager.SendMessage(hostMigrationIntroductionMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write((byte)((int)localPlayerId));
        });
    }

    /// <summary>
    /// The new host binds a rejoining peer back to its previous player id in both the player list
    /// and the lobby. An unknown id is ignored. Once no connected player lacks a peer, the
    /// migration ends before the timeout.
    /// </summary>
    private void HandleHostMigrationIntroductionMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId playerId = (PlayerId)reader.ReadByte();
        NetworkHumanPlayer player = GetPlayerByPlayerId(playerId);
        MultiplayerLobby.SlotInfo slot = lobbySettings.GetSlot(playerId);
        if (player == null || slot == null)
        {
            return;
        }
        player.peerId = source;
        slot.peerId = source;
        SendLobbyMessageToAll();
        if (UpdateHostMigration())
        {
            EndHostMigration();
        }
    }

    /// <summary>
    /// Tells all peers that migration is over, hides the match, locks connections, and starts
    /// resolving players who never rejoined. It uses match without a null check, so it relies on
    /// the replacement match having been created.
    /// </summary>
    private void EndHostMigration()
    {
        Debug.Log("EndHostMigration");
        connectionManager.SendMessageToAll(hostMigrationEndedMessage, null);
        match.Hide();
        connectionManager.ConnectionsLocked = true;
        UpdateDisconnectingPlayers();
    }

    /// <summary>
    /// Players still marked connected but without a peer did not rejoin, so they become
    /// disconnecting and their frame sync starts. Then every packet stored for the local player is
    /// re-sent to all others; this includes frames created while there was no connection, which
    /// SendGameMessageToAll stored locally.
    /// </summary>
    private void HandleHostMigrationEndedMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        hostMigrationInProgress = false;
        hostMigrationLiteInProgress = false;
        object humanPlayersLocker = networkHumanPlayers;
        Monitor.Enter(humanPlayersLocker);
        try
        {
            foreach (NetworkHumanPlayer player in networkHumanPlayers)
            {
                if (player.connectionState == NetworkHumanPlayer.ConnectionState.Connected && player.peerId == PeerId.Invalid)
                {
                    player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnecting;
                }
            }
            foreach (NetworkHumanPlayer player2 in networkHumanPlayers)
            {
                if (player2.connectionState == NetworkHumanPlayer.ConnectionState.Disconnecting)
                {
                    StartSyncAfterDisconnect(player2);
                }
            }
        }
        finally
        {
            Monitor.Exit(humanPlayersLocker);
        }
        foreach (KeyValuePair<int, Packet> receivedPacket in GetPlayerByPlayerId(localPlayerId).receivedPackets)
        {
            SendSomeonesGameMessageToAllOther(localPlayerId, receivedPacket.Key, receivedPacket.Value);
        }
    }

    /// <summary>
    /// The host edits its own slot and broadcasts; a client asks the host, which applies the change
    /// in HandleSetReadyMessage.
    /// </summary>
    internal void SendSetReadyMessageMessage(bool state)
    {
        Debug.Log("SetReadyMessageMessage");
        if (IsServer)
        {
            lobbySettings.slots[(int)localPlayerId].ready = state;
            SendLobbyMessageToAll();
            return;
        }
        connectionManager.SendMessage(setReadyMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write(state);
        });
    }

    private void HandleSetReadyMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        // The sender's slot comes from its peer id, so a client can only change its own ready
        // flag; peers without a slot are ignored.
        PlayerId sender = GetPlayerByPeerIdFromLobbySettings(source);
        if (sender == PlayerId.Invalid)
        {
            return;
        }
        lobbySettings.slots[(int)sender].ready = reader.ReadBoolean();
        SendLobbyMessageToAll();
    }

    /// <summary>
    /// The host writes the index it is given; a client sends only the general id, and the host
    /// applies it to the sender's own slot.
    /// </summary>
    internal void SendSelectGeneralMessage(int index, int generalID)
    {
        Debug.Log("SetReadyMessageMessage");
        if (IsServer)
        {
            SelectGeneral(index, generalID);
            SendLobbyMessageToAll();
            return;
        }
        connectionManager.SendMessage(selectGeneralMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write(generalID);
        });
    }

    private void HandleSelectGeneralMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId sender = GetPlayerByPeerIdFromLobbySettings(source);
        if (sender == PlayerId.Invalid)
        {
            return;
        }
        SelectGeneral((int)sender, reader.ReadInt32());
        SendLobbyMessageToAll();
    }

    internal void SendCanStartCountDownMessage()
    {
        // Countdown end is a frame number: seconds times server frames per second, added to the
        // current frame. Example: 5 seconds at 10 fps from frame 200 ends at frame 250. Sending
        // the absolute frame lets every peer end on the same frame.
        int count = MultiplayerPrototype.instance.secondsInStartTime * GameLogic.serverFPS;
        MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount + count;
        Debug.LogError(playerName + " COUNTDOWN SENT MF: " + MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame);
        connectionManager.SendMessageToAll(sendCanStartCountDownMessage, delegate (BinaryWriter writer)
        {
            writer.Write(MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame);
        });
    }

    private void HandleSendCanStartCountDownMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        MetaGameSingleton<InGameUI>.instance.countdownTimer.canStartCountDownMessageSent = true;
        MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame = reader.ReadInt32();
        Debug.LogError(playerName + " COUNTDOWN RECEIVED YO: " + MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame);
    }

    /// <summary>
    /// Run by the host. Broadcasts the two slot indices, swaps the slot fields locally, then sends
    /// the whole lobby. Receivers use the swap message only to follow their own player id; their
    /// slot contents come from the lobby message.
    /// </summary>
    internal void SwapPlayersMessage(int playerId1, int playerId2)
    {
        connectionManager.SendMessageToAll(swapPlayersMessage, delegate (BinaryWriter writer)
        {
            writer.Write((int)playerId1);
            writer.Write((int)playerId2);
        });
        Utils.Swap<MultiplayerLobby.SlotState>(ref lobbySettings.slots[playerId1].state, ref lobbySettings.slots[playerId2].state);
        Utils.Swap<int>(ref lobbySettings.slots[playerId1].selectedGeneralID, ref lobbySettings.slots[playerId2].selectedGeneralID);
        Utils.Swap<string>(ref lobbySettings.slots[playerId1].playerName, ref lobbySettings.slots[playerId2].playerName);
        Utils.Swap<bool>(ref lobbySettings.slots[playerId1].ready, ref lobbySettings.slots[playerId2].ready);
        Utils.Swap<PeerId>(ref lobbySettings.slots[playerId1].peerId, ref lobbySettings.slots[playerId2].peerId);
        Utils.Swap<string>(ref lobbySettings.slots[playerId1].id, ref lobbySettings.slots[playerId2].id);
        SendLobbyMessageToAll();
    }

    /// <summary>
    /// If the local player was in either swapped slot, it moves to the other one; otherwise nothing
    /// changes.
    /// </summary>
    private void HandleSwapPlayersMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId oldFirst = (PlayerId)reader.ReadInt32();
        PlayerId oldSecond = (PlayerId)reader.ReadInt32();
        if (localPlayerId == oldFirst)
        {
            localPlayerId = oldSecond;
        }
        else if (localPlayerId == oldSecond)
        {
            localPlayerId = oldFirst;
        }
    }

    /// <summary>
    /// Sends the warning only to peers (the local one included) whose player is an ally of the
    /// local player. Payload: player byte, warning type byte, then x, y and z as floats.
    /// </summary>
    internal void SendMinimapWarningMessage(MinimapWarningType type, Vector3 position, PlayerId playerId)
    {

        foreach (var peer in connectionManager.ValidPeersIncludingLocal)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsAlly(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, GetPlayerByPeerId(peer.peerId).playerId))
            {
                Action<BinaryWriter> messageWriter = delegate (BinaryWriter writer) {
                    writer.Write((byte)(int)playerId);
                    writer.Write((byte)(int)type);
                    writer.Write(position.x);
                    writer.Write(position.y);
                    writer.Write(position.z);
                };
                connectionManager.SendMessage(minimapWarningMessage, peer.peerId, messageWriter);
            }
        }
    }

    private void HandleMinimapWarningMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId playerId = (PlayerId)reader.ReadByte();
        MinimapWarningType type = (MinimapWarningType)reader.ReadByte();
        Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        MonoBehaviourSingleton<MiniMap>.instance.RegisterWarning(type, position, playerId);

    }

    /// <summary>
    /// Only clients send this; the host answers with a disconnect whose reason tells the client not
    /// to start host migration.
    /// </summary>
    internal void SendLeaveGameMessage()
    {
        if (IsClient) {
            connectionManager.SendMessage(leaveGameMessage, PeerId.Server, delegate (BinaryWriter writer) {
            });
        }
    }

    private void HandleLeaveGameMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        connectionManager.SendDisconnectMessage(source, DisconnectReason.OkToLeaveGame);
    }

    /// <summary>
    /// In game, the dropped player is marked disconnecting; unless an in-place migration is
    /// running, its frame sync starts now, otherwise the migration-ended message starts it. In the
    /// lobby, the host frees the slot and broadcasts the lobby when a slot was actually removed.
    /// </summary>
    private void OnPeerDisconnectedFromServer(PeerId peerId)
    {
        if (gameStarted)
        {
            object humanPlayersLocker = networkHumanPlayers;
            Monitor.Enter(humanPlayersLocker);
            try
            {
                NetworkHumanPlayer player = GetPlayerByPeerId(peerId);
                if (player == null)
                {
                    return;
                }
                player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnecting;
                if (!hostMigrationLiteInProgress)
                {
                    StartSyncAfterDisconnect(player);
                    UpdateDisconnectingPlayers();
                }
            }
            finally
            {
                Monitor.Exit(humanPlayersLocker);
            }
        }
        else
        {
            if (IsServer && lobbySettings.RemovePeer(peerId))
            {
                SendLobbyMessageToAll();
            }
        }
    }

    /// <summary>
    /// Two halves of the sync: tell the host the last frame held from the leaving player, and
    /// forward that player's stored packets to all others, so every survivor ends with at least the
    /// frames anyone received.
    /// </summary>
    private void StartSyncAfterDisconnect(NetworkHumanPlayer player)
    {
        SendLastReceivedFrameMessageToServer(player);
        foreach (KeyValuePair<int, Packet> receivedPacket in player.receivedPackets)
        {
            SendSomeonesGameMessageToAllOther(player.playerId, receivedPacket.Key, receivedPacket.Value);
        }
    }

    /// <summary>
    /// Fires lobbyUpdated locally first, then sends the serialized lobby separately to each peer
    /// that has a slot; peers without a slot are skipped.
    /// </summary>
    internal void SendLobbyMessageToAll()
    {
        lobbyUpdated();
        foreach (PeerInfo peer in connectionManager.ValidPeers)
        {
            if (lobbySettings.GetSlot(peer.peerId) != null)
            {
                connectionManager.SendMessage(lobbyMessage, peer.peerId, delegate (BinaryWriter writer)
                {
                    lobbySettings.Serialize(writer);
                });
            }
        }
        UpdateChatChannels();
    }

    /// <summary>
    /// Accepted only when the source is zero. The received lobby replaces the local one and the
    /// local player id is recomputed, since swaps or rejoins can move this peer to another slot.
    /// </summary>
    private void HandleLobbyMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (source != 0)
        {
            return;
        }
        // During migration the new lobby's peer ids are copied into the player list so routing by
        // peer id works again.
        lobbySettings = MultiplayerLobby.Deserialize(reader);
        localPlayerId = lobbySettings.GetPlayerId(connectionManager.LocalPeerId);
        lobbyUpdated();
        if (hostMigrationInProgress)
        {
            UpdateHostMigration();
        }
        UpdateChatChannels();
    }

    /// <summary>
    /// Copies each connected player's peer id from its lobby slot and returns true only when none
    /// is still Invalid, meaning every surviving player has rejoined.
    /// </summary>
    private bool UpdateHostMigration()
    {
        int missingPlayers = 0;
        foreach (NetworkHumanPlayer player in networkHumanPlayers)
        {
            if (player.connectionState != NetworkHumanPlayer.ConnectionState.Connected)
            {
                continue;
            }
            player.peerId = lobbySettings.GetSlot(player.playerId).peerId;
            if (player.peerId == PeerId.Invalid)
            {
                missingPlayers++;
            }
        }
        return missingPlayers == 0;
    }

    internal void UpdateChatChannels()
    {
        
    }

    /// <summary>
    /// Clients send chat to the host; the host re-sends it to everyone with the sender's player id
    /// attached.
    /// </summary>
    internal void SendChatClientMessage(string text, ChatType type, TeamId team = TeamId.Team1, PlayerId target = PlayerId.Invalid)
    {
        connectionManager.SendMessage(chatClientMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write(text);
            writer.Write((byte)((int)type));
            writer.Write((byte)((int)team));
            writer.Write((byte)((int)target));
        });
    }

    /// <summary>
    /// Reads text, chat type, team and target in the order SendChatClientMessage wrote them.
    /// </summary>
    private void HandleChatClientMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        SendChatServerMessageToAll(source, reader.ReadString(), (ChatType)reader.ReadByte(), (TeamId)reader.ReadByte(), (PlayerId)reader.ReadByte());
    }

    private void SendChatServerMessageToAll(PeerId source, string text, ChatType chatType, TeamId team = TeamId.Team1, PlayerId target = PlayerId.Invalid)
    {
        // The sender id comes from the source's lobby slot, not from the payload.
        PlayerId playerId = GetPlayerByPeerIdFromLobbySettings(source);
        connectionManager.SendMessageToAll(chatServerMessage, delegate (BinaryWriter writer)
        {
            writer.Write((byte)((int)playerId));
            writer.Write(text);
            writer.Write((byte)((int)chatType));
            writer.Write((byte)((int)team));
            writer.Write((byte)((int)target));
        });
    }

    private void HandleChatServerMessage(PeerId sourcePeerId, PeerId targetPeerId, BinaryReader reader)
    {
        PlayerId playerId = (PlayerId)reader.ReadByte();
        string text = reader.ReadString();
        ChatType type = (ChatType)reader.ReadByte();
        TeamId team = (TeamId)reader.ReadByte();
        PlayerId target = (PlayerId)reader.ReadByte();
        CommitChatMessage(playerId, text, type, team, target);
    }

    internal void CommitChatMessage(PlayerId sender, string text, ChatType chatType, TeamId team, PlayerId target)
    {
        CommitVerifiedChatMessage(sender, text, chatType, team, target);
    }

    /// <summary>
    /// Delivers to the lobby chat if present, otherwise to the in-game chat when both it and
    /// GameLogic exist, otherwise holds the message in chatBuffer for Update.
    /// </summary>
    internal void CommitVerifiedChatMessage(PlayerId sender, string text, ChatType chatType, TeamId team, PlayerId target)
    {
        if ((bool)MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance)
        {
            MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.OnChatMessageRecieved(sender, text, chatType, team, target);
        }
        else if ((bool)MonoBehaviourChatUISingleton<InGameChatUI>.instance && (bool)MonoBehaviourSingleton<GameLogic>.instance)
        {
            MonoBehaviourChatUISingleton<InGameChatUI>.instance.OnChatMessageRecieved(sender, text, chatType, team, target);
        }
        else
        {
            chatBuffer.Add(new ChatMsgData(sender, text, chatType, team, target));
        }
    }

    private void SendStartGameMessageToAll()
    {
        connectionManager.SendMessageToAll(startGameMessage, null);
    }

    /// <summary>
    /// Every peer starts here: the player list is built from all valid peers including the local
    /// one, the mission loads, analytics are sent, and all UI callbacks are reset to no-ops.
    /// </summary>
    private void HandleStartGameMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        IsMultiplayerGame = true;
        gameStarted = true;
        networkHumanPlayers.Clear();
        localPlayerId = lobbySettings.GetPlayerId(connectionManager.LocalPeerId);
        foreach (PeerInfo peerInfo in connectionManager.ValidPeersIncludingLocal)
        {
            List<NetworkHumanPlayer> list = networkHumanPlayers;
            NetworkHumanPlayer networkHumanPlayer = new NetworkHumanPlayer();
            networkHumanPlayer.peerId = peerInfo.peerId;
            networkHumanPlayer.playerId = lobbySettings.GetPlayerId(peerInfo.peerId);
            list.Add(networkHumanPlayer);
        }
        MetaGameSingleton<MetaGame>.instance.currentMission = lobbySettings.mission;
        MetaGameSingleton<MetaGame>.instance.StartLoading();
        ReportProgress();
        matchListRecieved = ((List<MatchInfo> a) => { });
        serverCreated = (() => { });
        lobbyUpdated = (() => { });
        disconnectedFromServer = ((DisconnectReason a) => { });
        serverCreatedFailed = ((CommunicationResult a) => { });
        joinMatchFailed = ((CommunicationResult a) => { });
    }

    /// <summary>
    /// Called after every disconnect that had a connection manager, so a later game starts with a
    /// fresh player list.
    /// </summary>
    private void OnGameStop()
    {
        gameStarted = false;
        networkHumanPlayers.Clear();
    }

    /// <summary>
    /// Relays another player's packet with the original player id and frame, so receivers store it
    /// as if it came from that player.
    /// </summary>
    private void SendSomeonesGameMessageToAllOther(PlayerId sourcePlayerId, int frameCount, Packet content)
    {
        connectionManager.SendMessageToAllOthers(gameMessage, delegate (BinaryWriter writer)
        {
            writer.Write((byte)((int)sourcePlayerId));
            writer.Write(frameCount);
            writer.Write(content.bufferLength);
            writer.Write(content.buffer, 0, content.bufferLength);
        });
    }

    /// <summary>
    /// Payload is player byte, frame int, length int, then the bytes. With no connection (during
    /// migration) the packet is stored for the local player instead, and
    /// HandleHostMigrationEndedMessage re-sends it later.
    /// </summary>
    internal void SendGameMessageToAll(int frameCount, Packet content)
    {
        if (connectionManager != null)
        {
            connectionManager.SendMessageToAll(gameMessage, delegate (BinaryWriter writer)
            {
                writer.Write((byte)((int)localPlayerId));
                writer.Write(frameCount);
                writer.Write(content.bufferLength);
                writer.Write(content.buffer, 0, content.bufferLength);
            });
        }
        else
        {
            StoreGameMessage(localPlayerId, content, frameCount);
        }
    }

    private void HandleGameMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId playerId = (PlayerId)reader.ReadByte();
        int frameCount = reader.ReadInt32();
        Packet packet = default(Packet);
        int bufferLength = reader.ReadInt32();
        // Drops packets with a negative length or, on seekable streams, a length larger than the
        // bytes left. Example: length 10 with 6 bytes remaining is dropped instead of read short.
        if (bufferLength < 0 || (reader.BaseStream.CanSeek && bufferLength > reader.BaseStream.Length - reader.BaseStream.Position))
        {
            return;
        }
        packet.buffer = reader.ReadBytes(bufferLength);
        // The length is taken from the bytes actually read, not from the header.
        packet.bufferLength = packet.buffer.Length;
        StoreGameMessage(playerId, packet, frameCount);
    }

    /// <summary>
    /// The first packet for each frame is kept and later duplicates, such as relayed copies during
    /// a sync, are ignored. Unknown players are skipped, and the highest frame seen is tracked.
    /// </summary>
    private void StoreGameMessage(PlayerId sourcePlayerId, Packet packet, int frameCount)
    {
        object humanPlayersLocker = networkHumanPlayers;
        Monitor.Enter(humanPlayersLocker);
        try
        {
            NetworkHumanPlayer player = GetPlayerByPlayerId(sourcePlayerId);
            if (player != null && !player.receivedPackets.ContainsKey(frameCount))
            {
                player.receivedPackets.Add(frameCount, packet);
                if (player.maxReceivedFrameCount < frameCount)
                {
                    player.maxReceivedFrameCount = frameCount;
                }
            }
        }
        finally
        {
            Monitor.Exit(humanPlayersLocker);
        }
    }

    private void SendLastReceivedFrameMessageToServer(NetworkHumanPlayer disconnectingPlayer)
    {
        // -1 means nothing was received from that player; otherwise the last key in the packet
        // collection's key order is used.
        int lastReceivedFrame = -1;
        if (disconnectingPlayer.receivedPackets.Count > 0)
        {
            IList<int> keys = disconnectingPlayer.receivedPackets.Keys;
            lastReceivedFrame = keys[keys.Count - 1];
        }
        Debug.Log("SendLastReceivedFrameMessageToServer, " + disconnectingPlayer.playerId + " " + lastReceivedFrame);
        connectionManager.SendMessage(lastReceivedFrameMessage, PeerId.Server, delegate (BinaryWriter writer)
        {
            writer.Write((byte)((int)disconnectingPlayer.playerId));
            writer.Write(lastReceivedFrame);
        });
    }

    /// <summary>
    /// Runs on the host. The reporting player is found from its peer id and the report is stored
    /// under that player for the disconnecting one, then the host checks whether all reports are
    /// in.
    /// </summary>
    private void HandleLastReceivedFrameMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId disconnectingPlayerId = (PlayerId)reader.ReadByte();
        int lastReceivedFrame = reader.ReadInt32();
        NetworkHumanPlayer sourcePlayer = GetPlayerByPeerId(source);
        if (sourcePlayer == null)
        {
            return;
        }
        PlayerId remotePlayerId = sourcePlayer.playerId;
        NetworkHumanPlayer disconnectingPlayer = GetPlayerByPlayerId(disconnectingPlayerId);
        NetworkHumanPlayer remotePlayer = GetPlayerByPlayerId(remotePlayerId);
        if (disconnectingPlayer == null || remotePlayer == null)
        {
            return;
        }
        disconnectingPlayer.lastFramesRecievedByOthers[remotePlayer] = lastReceivedFrame;
        Debug.Log("HandleLastReceivedFrameMessage, " + disconnectingPlayer.playerId + " " + lastReceivedFrame);
        UpdateDisconnectingPlayers();
    }

    /// <summary>
    /// Only the host confirms frames, and only for disconnecting players without a confirmed frame.
    /// </summary>
    private void UpdateDisconnectingPlayers()
    {
        if (!IsServer)
        {
            return;
        }
        foreach (NetworkHumanPlayer player in networkHumanPlayers)
        {
            if (player.connectionState == NetworkHumanPlayer.ConnectionState.Disconnecting && player.confirmedLastFrame == int.MinValue)
            {
                UpdateDisconnectingPlayer(player);
            }
        }
    }

    /// <summary>
    /// Waits until every connected player has reported, then confirms the highest reported frame,
    /// which every survivor will hold after the packet relay. Example: reports of 118, 120 and 121
    /// confirm 121.
    /// </summary>
    private void UpdateDisconnectingPlayer(NetworkHumanPlayer disconnectingPlayer)
    {
        Dictionary<NetworkHumanPlayer, int> lastFramesRecievedByOthers = disconnectingPlayer.lastFramesRecievedByOthers;
        foreach (NetworkHumanPlayer player in networkHumanPlayers)
        {
            if (player.connectionState == NetworkHumanPlayer.ConnectionState.Connected && !lastFramesRecievedByOthers.ContainsKey(player))
            {
                return;
            }
        }
        int confirmedLastFrame = lastFramesRecievedByOthers.Values.Max();
        SendConfirmedLastFrameMessageToAll(disconnectingPlayer.playerId, confirmedLastFrame);
    }

    private void SendConfirmedLastFrameMessageToAll(PlayerId disconnectingPlayerId, int confirmedLastFrame)
    {
        Debug.Log("SendConfirmedLastFrameMessageToAll, " + disconnectingPlayerId + " " + confirmedLastFrame);
        connectionManager.SendMessageToAll(confirmedLastFrameMessage, delegate (BinaryWriter writer)
        {
            writer.Write((byte)((int)disconnectingPlayerId));
            writer.Write(confirmedLastFrame);
        });
    }

    /// <summary>
    /// Stores the host's cutoff frame on the disconnecting player; unknown ids are ignored.
    /// </summary>
    private void HandleConfirmedLastFrameMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        PlayerId disconnectingPlayerId = (PlayerId)reader.ReadByte();
        int confirmedLastFrame = reader.ReadInt32();
        Debug.Log("HandleConfirmedLastFrameMessage, " + disconnectingPlayerId + " " + confirmedLastFrame);
        NetworkHumanPlayer disconnectingPlayer = GetPlayerByPlayerId(disconnectingPlayerId);
        if (disconnectingPlayer == null)
        {
            return;
        }
        disconnectingPlayer.confirmedLastFrame = confirmedLastFrame;
    }

    private bool isMultiplayerGame;
    internal bool isMatchCreateInProgress;
    /// <summary>
    /// Read by both matchmaker choices; SetRegion changes it while keeping the search on the right
    /// manager.
    /// </summary>
    internal Region region;
    internal bool stopReconnect;
    private const int maxReconnect = 5;
    /// <summary>
    /// Password used when creating and joining quick-match and host-migration matches.
    /// </summary>
    private const string secretPassword = "MATCH_PASSWORD_PLACEHOLDER";
    internal const int mapNamePrefixLength = 4;
    internal const int gameTypePrefixLength = 1;
    internal const int passwordPrefixLength = 1;

    internal bool IsMultiplayerGame
    {
        get
        {
            return isMultiplayerGame;
        }
        set
        {
            isMultiplayerGame = value;
        }
    }

    internal MultiplayerGameType type { get; private set; }

    internal bool IsServer
    {
        get
        {
            // The server role is read from the connection's local peer id, so it is false while
            // there is no connection, such as mid-migration.
            return connectionManager != null && connectionManager.LocalPeerId == PeerId.Server;
        }
    }

    internal bool IsClient
    {
        get
        {
            return connectionManager != null && connectionManager.LocalPeerId != PeerId.Server;
        }
    }

    internal bool IsConnected
    {
        get
        {
            // A connection whose local peer id is not yet known doesn't count as connected.
            return connectionManager != null && connectionManager.LocalPeerId != PeerId.Invalid;
        }
    }

    internal bool IsMultiplayerType
    {
        get
        {
            return (type == MultiplayerGameType.InternetMatch || type == MultiplayerGameType.LAN || type == MultiplayerGameType.QuickMatch);
        }
    }   

    internal bool IsAnotherPlayerConnected
    {
        get
        {
            // Stays true during a host migration even without any connection.
            return (IsConnected && connectionManager.ValidPeers.Count() > 0) || hostMigrationInProgress;
        }
    }

    private void Start()
    {
        // The component lives across scene loads so the session survives the move from menu to
        // game.
        UnityEngine.Object.DontDestroyOnLoad(this.gameObject);
        SetPlayerName();
    }

    /// <summary>
    /// Does nothing outside multiplayer. Copies each of the 8 lobby slots onto the game's players
    /// as human, computer with a strength, or neutral for other states, along with team and
    /// general. The local player is the lobby's player id when connected, or else the first human
    /// slot.
    /// </summary>
    internal void ServerStart()
    {
        if (!isMultiplayerGame)
        {
            return;
        }
        MetaGameSingleton<PlayerProfile>.instance.InitMultiSkillTree();
        MonoBehaviourSingleton<GameLogic>.instance.AuthenticatePlayer(PlayerId.Player8);
        for (int i = 0, count = 8; i < count; i++)
        {
            switch (lobbySettings.slots[i].state)
            {
                case MultiplayerLobby.SlotState.Human:
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Human;
                    break;
                case MultiplayerLobby.SlotState.ComputerEasy:
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Computer;
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].aiStrength = Player.AIStrength.Easy;
                    break;
                case MultiplayerLobby.SlotState.ComputerNormal:
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Computer;
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].aiStrength = Player.AIStrength.Normal;
                    break;
                case MultiplayerLobby.SlotState.ComputerHard:
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Computer;
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].aiStrength = Player.AIStrength.Hard;
                    break;
                default:
                    MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Neutral;
                    break;
            }
            MonoBehaviourSingleton<GameLogic>.instance.players[i].team = lobbySettings.slots[i].team;
            MonoBehaviourSingleton<GameLogic>.instance.players[i].SetMultiplayerGeneral(lobbySettings.slots[i].selectedGeneralID);
        }
        if (IsConnected)
        {
            MonoBehaviourSingleton<GameLogic>.instance.localPlayer = localPlayerId;
        }
        else
        {
            for (int j = 0, count2 = 8; j < count2; j++)
            {
                if (lobbySettings.slots[j].state == MultiplayerLobby.SlotState.Human)
                {
                    MonoBehaviourSingleton<GameLogic>.instance.localPlayer = (PlayerId)j;
                    break;
                }
            }
        }
        // The table value is multiplied by 60, so a value of 10 becomes 600 seconds.
        timeUntilCaptureZeppelin = GameParams.multiplayerTimeUntilCaptureZeppelin[lobbySettings.timeUntilCaptureZeppelin] * 60f;
        
    }

    internal float timeUntilCaptureZeppelin;

    private void SetPlayerName()
    {
        // The name is read now if the platform has it; otherwise it is filled in when the async
        // call completes, and playerName can be null until then.
        if (MetaGameSingleton<Platform>.instance.PlayerNameInitialized)
        {
            playerName = MetaGameSingleton<Platform>.instance.PlayerName;
        }
        else
        {
            MetaGameSingleton<Platform>.instance.GetPlayerNameAsync(delegate (string name)
            {
                playerName = name;
            });
        }
    }

    internal void NetworkManagerDisconnect()
    {
    }

    internal bool IsValidMatchName(string name)
    {
        // Hides host-migration and quick-match entries and names of five characters or fewer from
        // normal listings; the LAN check below has no length limit.
        return name.Length > 5 && !name.StartsWith("###") && !name.StartsWith("QuickMatch");
    }

    internal bool IsValidLANMatchName(string name)
    {
        return !name.StartsWith("###") && !name.StartsWith("QuickMatch");
    }

    internal string RemoveUnnecessaryChars(string name)
    {
        // Turns bracketed sequences back into the single characters they wrap; "[[]" is handled
        // last, so it becomes "[".
        name = name.Replace("[_]", "_");
        name = name.Replace("[%]", "%");
        name = name.Replace("[[]", "[");
        return name;
    }

    internal void KickPlayer(PlayerId playerId)
    {        
        // Disconnects the peer in that slot with the kicked reason; the slot itself is freed later
        // in OnPeerDisconnectedFromServer.
        connectionManager.SendDisconnectMessage(lobbySettings.GetSlot(playerId).peerId, DisconnectReason.KickedFromGame);
    }

    /// <summary>
    /// Clears state, name and ready flag; the slot's peer id and general are left as they are.
    /// </summary>
    internal void ResetPlayer(int index)
    {
        lobbySettings.slots[index].state = MultiplayerLobby.SlotState.Open;
        lobbySettings.slots[index].playerName = string.Empty;
        lobbySettings.slots[index].ready = false;
    }

    /// <summary>
    /// One chat message held in chatBuffer until an in-game chat UI can show it.
    /// </summary>
    internal struct ChatMsgData
    {
        public PlayerId sender;

        public string text;

        public ChatType type;

        public TeamId team;

        public PlayerId target;

        public ChatMsgData(PlayerId sender, string text, ChatType type, TeamId team, PlayerId target)
        {
            this.sender = sender;
            this.text = text;
            this.type = type;
            this.team = team;
            this.target = target;
        }
    }

    /// <summary>
    /// Counts computer and human slots out of 8. Start events are sent only by the host or when
    /// offline, to avoid one event per client, with a separate event for normal and classic rules;
    /// a debug event is added whenever at least two humans play.
    /// </summary>
    internal void ReportProgress()
    {
        int computerPlayers = 0;
        int humanPlayers = 0;
        for (int i = 0, count = 8; i < count; i++)
        {
            if (lobbySettings.IsComputer(i))
            {
                computerPlayers++;
            }
            if (lobbySettings.IsHuman(i))
            {
                humanPlayers++;
            }
        }
        if (!IsConnected || IsServer)
        {
            string eventName = AnalyticsType.MultiplayerStarted.ToString();
            Dictionary<string, object> eventContent = new Dictionary<string, object>();
            eventContent.Add(AnalyticsSubType.Scene.ToString(), MetaGameSingleton<MetaGame>.instance.currentMission.ToString());
            eventContent.Add(AnalyticsSubType.MultiplayerType.ToString(), type.ToString());
            eventContent.Add(AnalyticsSubType.PlayerNumber.ToString(), humanPlayers.ToString());
            eventContent.Add(AnalyticsSubType.ComputerNumber.ToString(), computerPlayers.ToString());
            eventContent.Add(AnalyticsSubType.MultiplayerVersion.ToString(), 13.ToString());
            Analytics.CustomEvent(eventName, eventContent);
            if (lobbySettings.gameType == GameType.Normal)
            {
                Analytics.CustomEvent(AnalyticsType.MultiplayerNormal.ToString(), new Dictionary<string, object>
                {
                    {
                        AnalyticsSubType.Scene.ToString(),
                        MetaGameSingleton<MetaGame>.instance.currentMission.ToString()
                    },
                    {
                        AnalyticsSubType.MultiplayerType.ToString(),
                        type.ToString()
                    },
                    {
                        AnalyticsSubType.PlayerNumber.ToString(),
                        humanPlayers.ToString()
                    },
                    {
                        AnalyticsSubType.ComputerNumber.ToString(),
                        computerPlayers.ToString()
                    },
                    {
                        AnalyticsSubType.MultiplayerVersion.ToString(),
                        13.ToString()
                    }
                });
            } else
            {
                Analytics.CustomEvent(AnalyticsType.MultiplayerClassic.ToString(), new Dictionary<string, object>
                {
                    {
                        AnalyticsSubType.Scene.ToString(),
                        MetaGameSingleton<MetaGame>.instance.currentMission.ToString()
                    },
                    {
                        AnalyticsSubType.MultiplayerType.ToString(),
                        type.ToString()
                    },
                    {
                        AnalyticsSubType.PlayerNumber.ToString(),
                        humanPlayers.ToString()
                    },
                    {
                        AnalyticsSubType.ComputerNumber.ToString(),
                        computerPlayers.ToString()
                    },
                    {
                        AnalyticsSubType.MultiplayerVersion.ToString(),
                        13.ToString()
                    }
                });
            }
        }

       

        if (humanPlayers >= 2)
        {
            Analytics.CustomEvent(AnalyticsType.MultiplayerDebug.ToString(), new Dictionary<string, object>
            {
                {
                    AnalyticsSubType.Started.ToString(),
                    MetaGameSingleton<MetaGame>.instance.currentMission.ToString()
                }
            });
        }
    }

    /// <summary>
    /// Sends the finish event only for multiplayer games with at least two human slots.
    /// </summary>
    internal void ReportMultiplayerEnd(AnalyticsMultiplayerFinished type)
    {
        if (!isMultiplayerGame)
        {
            return;
        }
        int humanPlayers = 0;
        for (int i = 0, count = 8; i < count; i++)
        {
            if (lobbySettings.IsHuman(i))
            {
                humanPlayers++;
            }
        }
        if (humanPlayers < 2)
        {
            return;
        }
        Analytics.CustomEvent(AnalyticsType.MultiplayerDebug.ToString(), new Dictionary<string, object>
        {
            {
                AnalyticsSubType.Finished.ToString(),
                type.ToString()
            }
        });
    }

    internal string GetPlayerName(int index)
    {
        return lobbySettings.slots[index].playerName;
    }

    /// <summary>
    /// Humans show their lobby name; computers show localized text for their strength, filled with
    /// the 1-based slot number, so slot index 2 gives 3. Open, closed and other states give an
    /// empty string.
    /// </summary>
    internal string GetPlayerOrComputerName(PlayerId player)
    {
        MultiplayerLobby.SlotState state = lobbySettings.slots[(int)player].state;
        switch (state)
        {
            case MultiplayerLobby.SlotState.Human:
                return GetPlayerName((int)player);
            case MultiplayerLobby.SlotState.ComputerEasy:
            case MultiplayerLobby.SlotState.ComputerNormal:
            case MultiplayerLobby.SlotState.ComputerHard:
                {
                    string computerText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(lobbySettings.slots[(int)player].state.ToString());
                    return string.Format(computerText, (int)(player + 1));
                }
            case MultiplayerLobby.SlotState.Closed:
            case MultiplayerLobby.SlotState.Open:
                return string.Empty;
        }
        return string.Empty;
    }

    internal void SelectGeneral(int index, int gidx)
    {
        lobbySettings.slots[index].selectedGeneralID = gidx;
    }

    /// <summary>
    /// The search is stopped before the region changes because currentMatchmakerForSearch depends
    /// on the region; stopping afterwards would leave the old region's search running.
    /// </summary>
    internal void SetRegion(Region region)
    {
        StopSearchingForMatches();
        this.region = region;
        StartSearchingForMatches();
    }

    /// <summary>
    /// Counts players not marked disconnected by whether they report an inconsistency. With at
    /// least one inconsistent player while connected: a client that sees more than one on each side
    /// logs an error event, and when exactly one player is consistent an inconsistency event is
    /// logged.
    /// </summary>
    private void CheckInconsistency()
    {
        if (networkHumanPlayers == null)
        {
            return;
        }
        int consistents = 0;
        int inconsistents = 0;
        for (int i = 0, count = networkHumanPlayers.Count; i < count; i++)
        {
            if (networkHumanPlayers[i].disconnected)
            {
                continue;
            }
            if (networkHumanPlayers[i].hasInconsistency)
            {
                inconsistents++;
            }
            else
            {
                consistents++;
            }
        }
        if (IsConnected && inconsistents > 0)
        {
            if (!IsServer && consistents > 1 && inconsistents > 1)
            {
                Analytics.CustomEvent(AnalyticsType.MultiplayerError.ToString(), new Dictionary<string, object>
                {
                    {
                        "Language",
                        Platform.GetLanguage()
                    }
                });
               
                NetworkManagerDisconnect();
            } 
            else if (consistents == 1)
            {          
                NetworkManagerDisconnect();
                Analytics.CustomEvent(AnalyticsType.MultiplayerInconsistency.ToString(), new Dictionary<string, object>
                {
                    {
                        "Language",
                        Platform.GetLanguage()
                    }
                });
            }
        }
    }

    internal bool IsNormalModeMultiplayerGame()
    {
        return IsMultiplayerGame && lobbySettings.gameType == GameType.Normal;
    }

    internal bool IsClassicModeMultiplayerGame()
    {
        // Classic mode also counts in skirmish test mode, even when the game isn't multiplayer.
        return (IsMultiplayerGame || MissionHelper.IsSkirmishTestMode()) && lobbySettings.gameType == GameType.Classic;
    }

    /// <summary>
    /// Starts from 8 slots, or 2 for quick match, and caps it by the mission's limit from the
    /// classic or normal table; a mission with no entry keeps the base count. Example: a normal
    /// mission limited to 4 gives 4, and in quick match it still gives 2.
    /// </summary>
    internal int GetPlayerSlotCount()
    {
        int count = (type != MultiplayerGameType.QuickMatch) ? 8 : 2;
        int limit = count;
        Dictionary<Missions, int> missionLimit;
        if (lobbySettings.gameType == GameType.Classic) {
            missionLimit = GameParams.classicMultiplayerSlotLimits;
        } else {
            missionLimit = GameParams.multiplayerSlotLimits;
        }
        if (!missionLimit.TryGetValue(lobbySettings.mission, out limit))
        {
            limit = count;
        }
        return Mathf.Min(count, limit);
    }

}
