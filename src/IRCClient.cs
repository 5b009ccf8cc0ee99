/*
 * A minimal IRC client over a raw TCP socket. It registers a prefixed nick, joins one fixed
 * channel and turns incoming lines into chat text and a sorted list of game users. Connect starts
 * an asynchronous connect. Its callback opens the streams and sends USER, NICK, JOIN and NAMES.
 * The owner calls Update once per frame: it sends a keep-alive PING every ten seconds and reads
 * the available bytes through Listen. Only while isAway is true does it flush the message buffer
 * and user list through the two delegates. SendMessage writes outgoing text and also echoes it
 * into the same buffer. The isAway flag chooses the nick prefix returned by GetUserName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using UnityEngine;

class IRCClient
{
    /// <summary>
    /// Lines waiting for delivery, filled by SendMessage and Listen; Update empties it only while
    /// isAway is true.
    /// </summary>
    private List<string> messageBuffer;
    /// <summary>
    /// Nicks carrying either prefix, kept unique and sorted by AddUser.
    /// </summary>
    private List<string> users;

    internal System.Action<string> globalChatMessage;
    internal System.Action<List<string>> globalChatUpdateUsers;

    /// <summary>
    /// AddUser ignores any nick that starts with neither of these two prefixes.
    /// </summary>
    internal static readonly string nickPrefix = "[SuS4]";
    internal static readonly string nickAwayPrefix = "[SuS4-]";

    // The start may point the chat at another server (the host's --chat-server).
    internal static string server = "irc.freenode.net";
    const int port = 6667;
    const string USER = "USER __NAME_HERE__ 0 * :NameTest";
    const string channel = "##SuS4";
    const string ping = "PING :";
    const float pingTimeout = 10;
    const string pong = "PONG :";

    float pingTimer;
    string nick;
    /// <summary>
    /// Empty until the server says the nick is in use. It then holds the counter as text, so the
    /// first retry appends "2".
    /// </summary>
    string nickSuffix;
    int nickSuffixCounter;

    TcpClient client;
    StreamWriter writer;
    StreamReader reader;
    /// <summary>
    /// Decoded text not yet ended by a newline, carried over between Listen calls.
    /// </summary>
    string received = string.Empty;
    /// <summary>
    /// One decoder is kept across reads, so a UTF-8 character split between two reads still decodes
    /// whole.
    /// </summary>
    readonly System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();

    /// <summary>
    /// Set when the user list changes or by the owner; a delivering Update sends the list and
    /// clears the flag.
    /// </summary>
    internal bool changeInUsers;
    bool isAway;

    public IRCClient()
    {
        messageBuffer = new List<string>();
        users = new List<string>();

        globalChatMessage = (a) => { };
        globalChatUpdateUsers = (a) => { };

        isAway = true;

        nick = string.Empty;
        nickSuffix = string.Empty;
        nickSuffixCounter = 1;
    }

    internal bool IsConnected
    {
        get { return client != null && client.Connected; }
    }

    internal void Init(string nickName)
    {
        // IRC nicks cannot hold spaces, so "Big Tom" becomes "BigTom".
        nickName = nickName.Replace(" ", string.Empty);

        nick = nickName;

        Connect();
    }

    void Connect()
    {
        if (!IsConnected)
        {
            try
            {
                client = new TcpClient();

                // The call returns at once and the callback runs later, away from the calling
                // frame. A failure here is swallowed and leaves the client unconnected.
                client.BeginConnect(server, port, ConnectCallback, client);
            }
            catch (Exception)
            {
            }
        }
    }

    internal void SetAway(bool state)
    {
        // NICK is re-sent only on a real change, and GetUserName already sees the new flag.
        // Without a live connection and writer, only the flag changes.
        if (isAway != state)
        {
            isAway = state;

            if (IsConnected && client.Available >= 0 && writer != null)
            {
                try
                {
                    writer.WriteLine("NICK " + GetUserName());
                    writer.Flush();
                }
                catch { }
            }
        }
    }

    void ConnectCallback(IAsyncResult ar)
    {
        if (!ar.IsCompleted)
        {
            return;
        }

        try
        {
            // A second TcpClient is opened to the same server and replaces the field. The streams
            // come from this one. Registration goes USER, NICK, JOIN, then NAMES. NAMES asks for
            // the member list, which Listen reads from the 353 replies.
            client = new TcpClient(server, port);
            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream());
            writer.WriteLine(USER.Replace("__NAME_HERE__", GetUserName()));
            writer.Flush();
            writer.WriteLine("NICK " + nickPrefix + nick);
            writer.Flush();
            writer.WriteLine("JOIN " + channel);
            writer.Flush();
            writer.WriteLine("NAMES " + channel);
            writer.Flush();
        }
        catch { }
    }

    internal void Update()
    {
        // Frames before the callback has set up the reader and writer do nothing.
        if (client == null || !client.Connected || client.Available < 0 || writer == null || reader == null)
        {
            return;
        }

        // Unscaled time keeps the ping pace when the game's time scale is slowed or paused.
        pingTimer += Time.unscaledDeltaTime;
        if (pingTimer > pingTimeout)
        {
            pingTimer = 0f;

            try
            {
                writer.WriteLine("PING :irc.freenode.net");
                writer.Flush();
            }
            catch { }
        }

        Listen();

        // While isAway is false, messages stay buffered. They are flushed in order once it turns
        // true again.
        if (isAway)
        {
            if (messageBuffer.Count > 0)
            {
                foreach (string message in messageBuffer)
                {
                    globalChatMessage(message);
                }

                messageBuffer.Clear();
            }

            if (changeInUsers)
            {
                globalChatUpdateUsers(users);
                changeInUsers = false;
            }
        }
    }

    internal void Disconnect()
    {
        if (client != null && client.Connected)
        {
            client.GetStream().Close();
            client.Close();
        }

        // Clearing the list and flagging the change makes the next delivering Update send an empty
        // list.
        users.Clear();
        changeInUsers = true;
    }

    private string GetUserName()
    {
        string name = string.Empty;

        // With isAway true the prefix is nickPrefix. For example, nick "Tom" with isAway false and
        // suffix "2" gives "[SuS4-]Tom2".
        if (isAway)
            name = nickPrefix + nick;
        else
            name = nickAwayPrefix + nick;

        return name + nickSuffix;
    }

    internal void SendMessage(string msg)
    {
        try
        {
            if (IsConnected)
            {
                // Line breaks are replaced so the text cannot end the PRIVMSG line early and start
                // another command.
                msg = msg.Replace("\r", " ").Replace("\n", " ");

                if (msg.StartsWith("/quit "))
                {
                    Disconnect();
                }
                else if (msg.StartsWith("/msg "))
                {
                    // For "/msg Tom hi there", secondNick is "Tom" and 5+3+1=9 characters are
                    // removed, leaving "hi there". With nothing after the nick, Remove throws and
                    // the catch drops the message.
                    string secondNick = msg.Remove(0, 5).Split(new char[] { ' ' })[0];
                    string whisper = msg.Remove(0, 5 + secondNick.Length + 1);

                    // Only prefixed game nicks are addressed, so the prefix is added to the typed
                    // name: the away prefix when the listed user is away.
                    writer.WriteLine("PRIVMSG " + (users.Contains(nickAwayPrefix + secondNick) ? nickAwayPrefix : nickPrefix) + secondNick + " :" + whisper);

                    // The local echo uses the bare nick, matching how Listen formats received
                    // lines.
                    messageBuffer.Add("*" + nick + "* " + whisper);

                    writer.Flush();
                }
                else
                {
                    writer.WriteLine("PRIVMSG " + channel + " :" + msg);

                    messageBuffer.Add("<" + nick + "> " + msg);

                    writer.Flush();
                }
            }
        }
        catch { }
    }

    void RecieveMessage(string msg)
    {
        messageBuffer.Add(msg);
    }

    void OnDestroy()
    {
        Disconnect();
    }

    void RenameUser(string oldName, string newName)
    {
        RemoveUser(oldName);
        AddUser(newName);
    }

    void AddUser(string user)
    {
        if (user.StartsWith(nickPrefix) || user.StartsWith(nickAwayPrefix))
        {
            // Duplicates are skipped and the list is re-sorted after each insert.
            if (!users.Contains(user))
            {
                users.Add(user);
                users.Sort();

                changeInUsers = true;
            }
        }
    }

    void RemoveUser(string user)
    {
        users.Remove(user);

        // The change is flagged even when the user was not in the list.
        changeInUsers = true;
    }

    void Listen()
    {
        try
        {
            // Only the data that has arrived is read, which keeps reading from blocking the frame. It
            // is taken in whole (a reader would hold lines that came together, unseen by Available),
            // and each complete line is handled.
            while (client.Available > 0)
            {
                byte[] bytes = new byte[client.Available];
                int count = client.GetStream().Read(bytes, 0, bytes.Length);
                char[] chars = new char[count];
                received += new string(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0));
            }
            // For received "a\r\nb", "a" is handled and "b" waits until its newline arrives.
            for (int end = received.IndexOf('\n'); end >= 0; end = received.IndexOf('\n'))
            {
                string message = received.Substring(0, end).TrimEnd('\r');
                received = received.Substring(end + 1);

                // The channel may come as the trailing parameter (":##SuS4").
                if (message.EndsWith("JOIN " + channel) || message.EndsWith("JOIN :" + channel))
                {
                    // From ":Tom!u@h JOIN ##SuS4", the text between the leading colon and '!'
                    // gives "Tom".
                    string newUser = message.Substring(1, message.IndexOf("!") - 1);

                    AddUser(newUser);
                }
                else if (message.StartsWith("ERROR :Closing Link:") && message.Contains("(Connection timed out)"))
                {
                    // Connect itself checks IsConnected before starting a new attempt.
                    Connect();
                }
                else if (message.Contains("* " + GetUserName() + " :Nickname is already in use."))
                {
                    // The counter gives suffixes "2", "3" and so on. The match uses the current
                    // full nick, so the reply has to name exactly that nick.
                    nickSuffixCounter += 1;
                    nickSuffix = nickSuffixCounter.ToString();
                    writer.WriteLine("NICK " + GetUserName());
                    writer.Flush();
                    writer.WriteLine("JOIN " + channel);
                    writer.Flush();
                }
                else
                {
                    // User-originated lines look like "nick!user@host ...", so checkNick is the
                    // sender. A 353 server reply has no '!' and is recognised by its
                    // "<x>.freenode.net 353 " start.
                    string namesStart = message.Remove(0, 1);

                    string[] splitIndex = namesStart.Split(new char[] { '!' });

                    string checkNick = splitIndex[0];

                    string myNick = GetUserName();

                    if ((splitIndex.Length > 1 && !checkNick.Contains(" PONG ")) || splitIndex[0].StartsWith(splitIndex[0].Split(new char[] { '.' })[0] + ".freenode.net 353 "))
                    {
                        // Splitting on ':' leaves the command part in [0] and the first trailing
                        // text in [1]. For ":Tom!u@h PRIVMSG ##SuS4 :hi", this gives ["u@h PRIVMSG
                        // ##SuS4 ", "hi"].
                        if (splitIndex.Length > 1)
                            splitIndex = splitIndex[1].Split(new char[] { ':' });
                        else
                            splitIndex = splitIndex[0].Split(new char[] { ':' });

                        if (splitIndex[0].Contains(" PING "))
                        {
                            writer.WriteLine(pong + splitIndex[1]);
                            writer.Flush();
                        }
                        else if (splitIndex[0].Contains(" QUIT "))
                        {
                            if (checkNick != nick)
                            {
                                RemoveUser(checkNick);
                            }
                        }
                        else if (splitIndex[0].Contains("PRIVMSG"))
                        {
                            // check is the target, either the channel or a nick. The offset 3
                            // covers the leading ':', the '!' and the trailing ':'. In the example
                            // that is 3+19+3=25, giving "hi". Colons inside the text survive
                            // because content comes from message.
                            string check = splitIndex[0].Split(new string[] { " PRIVMSG " }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new char[] { ' ' })[0];

                            string content = message.Substring(checkNick.Length + splitIndex[0].Length + 3);

                            if (checkNick.StartsWith(nickPrefix))
                                checkNick = checkNick.Remove(0, nickPrefix.Length);
                            else if (checkNick.StartsWith(nickAwayPrefix))
                                checkNick = checkNick.Remove(0, nickAwayPrefix.Length);

                            // Lines from that nick are dropped. Only channel lines and lines
                            // addressed to this client's full nick are buffered.
                            if (checkNick != "freenode-connect")
                            {
                                if (check == channel)
                                {
                                    RecieveMessage("<" + checkNick + "> " + content);
                                }
                                else if (check == myNick)
                                {
                                    RecieveMessage("*" + checkNick + "* " + content);
                                }
                            }
                        }
                        else if (splitIndex[0].Contains(" NICK "))
                        {
                            string oldNick = checkNick;
                            string newNick = splitIndex[1];

                            // The old nick is removed; the new one is added only if it still
                            // carries a prefix.
                            RenameUser(oldNick, newNick);
                        }
                        else if (checkNick.StartsWith(checkNick.Split(new char[] { '.' })[0] + ".freenode.net 353 "))
                        {
                            // The nick list is the space-separated text after the first colon.
                            string[] allNames = message.Remove(0, 1).Split(new char[] { ':' })[1].Split(new char[] { ' ' });

                            foreach (string n in allNames)
                            {
                                // A channel operator or voiced user is listed with its mark first.
                                AddUser(n.TrimStart('@', '+'));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any read or parse error becomes a chat line instead of stopping Update. Lines
            // already taken from received are not retried.
            RecieveMessage(e.ToString());
        }
    }
}
