/*
 * A Unity component that owns one IRC client and makes it available through a static instance.
 * StartGlobalChat creates and connects the client with the player's name, and Update pumps it
 * every frame. EnabledGlobalChat passes the client's message and user-list events on to this
 * component's own delegates, and DisableGlobalChat stops that. OnDisable disconnects the client
 * and drops it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GlobalChat : MonoBehaviour
{
    /// <summary>
    /// Only the first component to wake is stored; later ones leave it unchanged.
    /// </summary>
    internal static GlobalChat instance;

    internal bool isGlobalChatEnabled;

    private IRCClient ircClient;

    /// <summary>
    /// These start as empty lambdas, so the forwarders can invoke them without a null check.
    /// </summary>
    internal System.Action<string> globalChatMessage = (a) => { };
    internal System.Action<List<string>> globalChatUpdateUsers = (a) => { };

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    void Start()
    {
        // Until Start runs the flag is false, so StartGlobalChat called earlier creates no client.
        isGlobalChatEnabled = true;
    }

    void OnDisable()
    {
        if (ircClient != null)
        {
            ircClient.Disconnect();
            // Clearing the reference lets a later StartGlobalChat build a fresh client.
            ircClient = null;
        }
    }

    internal void StartGlobalChat()
    {
        if (isGlobalChatEnabled)
        {
            if (ircClient == null)
            {
                ircClient = new IRCClient();
                ircClient.Init(Multiplayer.instance.playerName);
            }
        }
    }

    internal bool IsGlobalChatConnected()
    {
        return ircClient != null && ircClient.IsConnected;
    }

    internal void EnabledGlobalChat()
    {
        if (ircClient != null)
        {
            // Removing before adding keeps each handler attached once, however often this is
            // called.
            ircClient.globalChatMessage -= ForwardGlobalChatMessage;
            ircClient.globalChatUpdateUsers -= ForwardGlobalChatUpdateUsers;

            ircClient.globalChatMessage += ForwardGlobalChatMessage;
            ircClient.globalChatUpdateUsers += ForwardGlobalChatUpdateUsers;

            // With away set to true, the client's Update delivers buffered messages; the flag
            // makes it send the current user list on the next frame.
            ircClient.SetAway(true);
            ircClient.changeInUsers = true;
        }
    }
    
    internal void DisableGlobalChat()
    {
        if (ircClient != null)
        {
            ircClient.globalChatMessage -= ForwardGlobalChatMessage;
            ircClient.globalChatUpdateUsers -= ForwardGlobalChatUpdateUsers;
            // Once away is false the client keeps buffering messages but delivers nothing.
            ircClient.SetAway(false);
        }
    }

    private void ForwardGlobalChatMessage(string message)
    {
        globalChatMessage(message);
    }

    private void ForwardGlobalChatUpdateUsers(List<string> users)
    {
        globalChatUpdateUsers(users);
    }

    void Update()
    {
        if (ircClient != null)
        {
            ircClient.Update();
        }
    }

    internal void SendGlobalChat(string text)
    {
        if (ircClient != null)
        {
            ircClient.SendMessage(text);
        }
    }
}
