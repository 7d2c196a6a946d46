/*
 * Shows the player's current activity in a locally running Discord client through its named-pipe
 * IPC. Boot creates one persistent instance, on Windows only. Every 5 unscaled seconds on the main
 * thread, Update builds an activity JSON from game state and passes it through the volatile
 * pending field, but only when the JSON changed. A worker thread connects with throttled retries,
 * sends the handshake, and sends SET_ACTIVITY whenever pending differs from what it last sent. A
 * read thread per connection logs replies and answers pings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Shows what someone is doing in Wobble Wizards on their Discord profile ("Playing X - In a party", with a button
/// linking to the community Discord). Talks Discord's local IPC protocol in plain C# - no plugin, no
/// extra file to ship, and it simply sits quiet when Discord isn't running. Replies are only logged.
/// </summary>
public class DiscordPresence : MonoBehaviour
{
    public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    static DiscordPresence instance;

    /// <summary>
    /// Serialises whole frames written by the worker and by the read thread's ping replies, so
    /// frames never interleave on the pipe.
    /// </summary>
    readonly object writeLock = new object();
    NamedPipeClientStream pipe;
    Thread worker;
    volatile bool running;
    /// <summary>
    /// Update stores only the newest JSON and the worker sends whatever is there, so an activity
    /// replaced within one worker cycle is never sent.
    /// </summary>
    volatile string pending;          // latest activity JSON for the worker to send
    string lastSent = "";
    string lastStateKey = "";
    float nextUpdate;
    long sessionStart;                // how long in the lobby
    long stateStart;                  // per part/match, so "started 3 minutes ago" means that game
    int pid;
    DateTime lastConnect = DateTime.MinValue;
    /// <summary>
    /// The worker's record of what it sent on the current connection; it is cleared after each
    /// connect so the current activity is sent again.
    /// </summary>
    string lastSentByWorker;

    static string AppId
    {
        get
        {
            // -discordid lets someone else's Discord app own the presence (handy for testing)
            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end, so a trailing -discordid with no value is ignored and
            // args[i + 1] stays in range.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-discordid") return args[i + 1];
            return ApplicationId;
        }
    }

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (string.IsNullOrEmpty(AppId)) return;
        if (Application.platform != RuntimePlatform.WindowsPlayer &&
            Application.platform != RuntimePlatform.WindowsEditor) return;
        if (instance != null) return;
        GameObject go = new GameObject("DiscordPresence");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<DiscordPresence>();
    }

    void Start()
    {
        pid = Process.GetCurrentProcess().Id;
        sessionStart = stateStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        running = true;
        worker = new Thread(Work) { IsBackground = true, Name = "DiscordPresence" };
        worker.Start();
    }

    void Update()
    {
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + 5f;

        Describe(out string details, out string state, out int size, out int max, out string key);
        // The timer resets only when the key (the party state name, or "menu") changes, so a
        // change in details such as the knockout count keeps the same start time.
        if (key != lastStateKey) { lastStateKey = key; stateStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"details\":\"").Append(Esc(details)).Append("\",\"state\":\"").Append(Esc(state)).Append('"');
        sb.Append(",\"timestamps\":{\"start\":").Append(key == "menu" ? sessionStart : stateStart).Append('}');
        sb.Append(",\"assets\":{\"large_image\":\"logo\",\"large_text\":\"Wobble Wizards").Append(Demo.On ? " Demo" : "").Append("\"}");
        // size is 0 only in the menu, so the party block is left out there; the party id is built
        // from this process id.
        if (size > 0)
            sb.Append(",\"party\":{\"id\":\"ww-").Append(pid).Append("\",\"size\":[").Append(size).Append(',').Append(max).Append("]}");
        sb.Append(",\"buttons\":[{\"label\":\"Join the Discord\",\"url\":\"").Append(Esc("https://community.example/discord")).Append("\"}]}");

        string json = sb.ToString();
        // Unchanged JSON is not passed to the worker, so a steady state sends nothing new.
        if (json == lastSent) return;
        lastSent = json;
        pending = json;
    }

    static void Describe(out string details, out string state, out int size, out int max, out string key)
    {
        NetworkManager net = NetworkManager.Singleton;
        size = 0; max = Lobby.MaxPlayers;
        if (net == null || !net.IsListening || Combatant.Local == null)
        {
            details = "In the main menu";
            state = "Brewing silly potions";
            key = "menu";
            return;
        }
        int humans = 0;
        foreach (Combatant c in Combatant.All) if (c != null && c.isPlayer) humans++;
        int bots = BotWizard.ActiveCount();
        // Counts humans plus active bots and never goes below 1; one human, two bots and no join
        // code give the state "Solo vs 2 bots".
        size = Mathf.Max(1, humans + bots);
        // Solo practice shows "Solo"; once a join code is set, friends can come in, so it counts as a party
        bool alone = humans <= 1 && string.IsNullOrEmpty(Lobby.JoinCode);
        state = alone ? (bots > 0 ? "Solo vs " + bots + (bots == 1 ? " bot" : " bots") : "Solo") : "In a party";
        if (Spectator.Active) state += " - spectating";

        switch (PartyManager.State)
        {
            case PartyState.Lobby: details = "In the party lobby"; break;
            case PartyState.Brawl: details = "Brawl - " + Combatant.Local.Kills + " knockouts"; break;
            case PartyState.HotPotion: details = "Playing Hot Potion"; break;
            case PartyState.King: details = "Playing King of the Hill"; break;
            case PartyState.KnockOff: details = "Playing Knock-Off"; break;
            case PartyState.Shrinking: details = "Playing Shrinking Circle"; break;
            case PartyState.Soccer: details = "Playing Wizard Soccer"; break;
            case PartyState.Wild: details = "Exploring the Wild Lands"; break;
            default: details = "Wobbling around"; break;
        }
        if (Combatant.Local.Has(EffectType.Chicken)) details += " (as a chicken)";
        key = PartyManager.State.ToString();
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled:
    /// a"b becomes a\"b.
    /// </summary>
    static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    // ---- Discord IPC: frame = int32 opcode + int32 length + JSON --------------------------------
    void Work()
    {
        while (running)
        {
            try
            {
                if (pipe == null || !pipe.IsConnected)
                {
                    pipe?.Dispose();
                    pipe = null;
                    // Connection attempts are at least 30 seconds apart; between them the loop
                    // wakes every 2 seconds, and a failed scan waits 15 more.
                    if ((DateTime.UtcNow - lastConnect).TotalSeconds < 30) { Thread.Sleep(2000); continue; }
                    lastConnect = DateTime.UtcNow;
                    if (!Connect()) { Thread.Sleep(15000); continue; }
                    lastSentByWorker = null;
                }
                string json = pending;
                if (json != null && json != lastSentByWorker)
                {
                    lastSentByWorker = json;
                    // Opcode 1 carries commands, and each request gets a fresh nonce.
                    Send(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":" + json
                        + "},\"nonce\":\"" + System.Guid.NewGuid() + "\"}");
                }
                Thread.Sleep(500);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Discord presence: " + e.Message);
                try { pipe?.Dispose(); } catch { }
                pipe = null;
                // Any error, including a write to a broken pipe, drops the connection and waits 10
                // seconds before the reconnect logic above runs again.
                Thread.Sleep(10000);
            }
        }
    }

    bool Connect()
    {
        // Tries discord-ipc-0 to discord-ipc-9 with a 300 ms timeout each and keeps the first that
        // accepts. The handshake (opcode 0, version 1, client id) is sent before the reader thread
        // starts on that same pipe.
        for (int i = 0; i < 10; i++)
        {
            NamedPipeClientStream p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try { p.Connect(300); }
            catch { p.Dispose(); continue; }
            pipe = p;
            Send(0, "{\"v\":1,\"client_id\":\"" + AppId + "\"}");
            new Thread(ReadLoop) { IsBackground = true, Name = "DiscordPresenceRead" }.Start(p);
            UnityEngine.Debug.Log("Discord presence: connected to discord-ipc-" + i);
            return true;
        }
        return false;
    }

    void Send(int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // Frame layout: a 4-byte opcode, a 4-byte body length, then the UTF-8 body; a 40-byte body
        // makes a 48-byte frame with 40 in bytes 4-7. BitConverter uses the machine's byte order,
        // which is little-endian on Windows.
        byte[] frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        lock (writeLock) { pipe.Write(frame, 0, frame.Length); pipe.Flush(); }
    }

    bool loggedSet;
    void ReadLoop(object o)
    {
        NamedPipeClientStream p = (NamedPipeClientStream)o;
        byte[] head = new byte[8];
        try
        {
            while (running && p.IsConnected)
            {
                if (!ReadAll(p, head, 8)) break;
                int op = BitConverter.ToInt32(head, 0);
                int len = BitConverter.ToInt32(head, 4);
                // Rejects negative lengths and bodies over 1,048,576 bytes before allocating.
                if (len < 0 || len > 1 << 20) break;
                byte[] body = new byte[len];
                if (!ReadAll(p, body, len)) break;
                string text = Encoding.UTF8.GetString(body);
                // Opcode 2 is logged and then ends the loop; only the first SET_ACTIVITY reply is
                // logged, which loggedSet tracks.
                if (op == 2 || text.Contains("\"evt\":\"ERROR\"")) UnityEngine.Debug.Log("Discord presence: " + text);
                else if (text.Contains("\"evt\":\"READY\"")) UnityEngine.Debug.Log("Discord presence: ready");
                else if (text.Contains("SET_ACTIVITY") && !loggedSet) { loggedSet = true; UnityEngine.Debug.Log("Discord presence: status shown"); }
                if (op == 3) Send(4, text);               // PING -> PONG, keeps Discord from dropping us
                if (op == 2) break;
            }
        }
        catch { }
        try { p.Dispose(); } catch { }
    }

    static bool ReadAll(Stream s, byte[] buf, int n)
    {
        int got = 0;
        while (got < n)
        {
            // Read can return fewer bytes than asked, so this loops until n bytes arrive; a return
            // of 0 means the pipe closed and gives false.
            int k = s.Read(buf, got, n - got);
            if (k <= 0) return false;
            got += k;
        }
        return true;
    }

    void OnApplicationQuit()
    {
        // Clearing running ends both loops at their next check, and as background threads they
        // don't keep the process alive.
        running = false;
        try { pipe?.Dispose(); } catch { }
    }
}
