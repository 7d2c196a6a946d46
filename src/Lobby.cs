/*
 * Runs the game's front door: a fallback on-screen main menu, local practice and solo hosting, LAN
 * hosting or joining by IP, and online hosting or joining through Unity Relay with a short join
 * code. Every start path stores the player's name, sets the transport's connection or relay data,
 * then starts NGO as host or client. NGO's client-stopped callback turns the disconnect reason
 * into a readable status line. Command-line switches can start a session and drive scripted tests
 * that act on timers measured from the local player's spawn and save screenshots. The pause panel
 * is drawn only while a match runs and the cursor is free.
 */
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

/// <summary>
/// Puts a wizard front end in front of NGO: main menu, online play through Unity Relay
/// (you get a short code to give your friends), with LAN IP as a fallback, and on-screen
/// connection errors instead of silently nothing.
/// Also adds the pause menu, music, screen effects and online services to this object.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
public class Lobby : MonoBehaviour
{
    /// <summary>
    /// Fixed port used by the practice, solo, LAN and IP-join paths, and shown in the menu labels.
    /// </summary>
    public const ushort Port = 7777;
    /// <summary>
    /// Counts the host as well: the Relay allocation asks for MaxPlayers - 1 = 7 connections for
    /// the other players.
    /// </summary>
    public const int MaxPlayers = 8;

    /// <summary>Join code of the current online party, if any.</summary>
    public static string JoinCode;

    /// <summary>Stable name shown above your head.</summary>
    public static string PlayerName = "Wizard";

    /// <summary>
    /// Text shown on the menu and connecting screens; OnStopped rewrites it from its previous
    /// value, so its wording matters.
    /// </summary>
    public string Status { get => status; set => status = value; }
    /// <summary>
    /// True while a Relay host or join is waiting on sign-in or allocation; it greys out the start
    /// menu and blocks a second JoinWithCode.
    /// </summary>
    public bool Busy => busy;

    /// <summary>
    /// The three text boxes of the start menu; only Remember and the start methods read them.
    /// </summary>
    public string NameInput { get => nameInput; set => nameInput = value; }
    public string CodeInput { get => codeInput; set => codeInput = value; }
    public string IpInput { get => ipInput; set => ipInput = value; }

    /// <summary>
    /// A shutdown still in progress counts as connected, so a join cannot start while the old
    /// session is closing.
    /// </summary>
    public bool Connected => nm != null && (nm.IsListening || nm.ShutdownInProgress);
    public bool Playing => playing;

    /// <summary>
    /// Set in Awake, so if several Lobby objects exist, the last one to wake is the one the static
    /// helpers use.
    /// </summary>
    static Lobby instance;
    public static Lobby I => instance;

    /// <summary>
    /// From a window it switches to borderless fullscreen at the desktop resolution; from any other
    /// mode it drops to a 1280x720 window.
    /// </summary>
    public static void ToggleFullscreen()
    {
        if (Screen.fullScreenMode == FullScreenMode.Windowed)
        {
            var r = Screen.currentResolution;
            Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
        }
        else
        {
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
        }
    }

    /// <summary>
    /// Any mode other than Windowed counts as fullscreen, including exclusive fullscreen and
    /// maximized window.
    /// </summary>
    public static bool IsFullscreen => Screen.fullScreenMode != FullScreenMode.Windowed;

    public const string DiscordInvite = "https://discord.gg/example-invite";

    public const string Website = "https://game-site.example";
    public const string SupportEmail = "support@game-site.example";

    /// <summary>Opens the community Discord in the browser; until there is one, the button shows a toast instead.</summary>
    public static void OpenDiscord()
    {
        // With an empty invite link, the status line and a toast stand in for opening the browser.
        if (string.IsNullOrEmpty(DiscordInvite))
        {
            if (instance != null) instance.status = "Discord link coming soon!";
            PlayerHUD.Toast("Discord link coming soon!", new Color(0.55f, 0.6f, 1f));
            return;
        }
        Application.OpenURL(DiscordInvite);
        if (instance != null) instance.status = "Opening Discord in your browser ...";
    }

    /// <summary>
    /// False when no Lobby has woken yet, so other components can read it at any time.
    /// </summary>
    public static bool AutoTestOn => instance != null && instance.autotest;

    /// <summary>Party mode: everyone starts as a background wizard and rotates into the soccer match.</summary>
    public static bool StartAsParty = false;
    /// <summary>
    /// StartSolo sets it to 3 and the other host paths set it to 0; JoinIp and JoinWithCode leave
    /// it unchanged.
    /// </summary>
    public static int SoloBots = 0;

    NetworkManager nm;
    UnityTransport transport;

    string nameInput;
    string ipInput;
    string codeInput = "";
    string status = "";
    bool busy;
    bool playing;
    bool autotest;
    /// <summary>
    /// Time.time when the local player spawned; every automated test measures its timeline from
    /// here.
    /// </summary>
    float spawnedAt;
    /// <summary>
    /// Label shown in the in-game header, such as "Practice" or "Connected to &lt;ip&gt;".
    /// </summary>
    string mode = "";
    /// <summary>
    /// The -menushot screenshot fires once Time.time passes 4 s.
    /// </summary>
    float menuShotAt = 4f;
    /// <summary>
    /// Static so a -profile value from the command line survives until DoSignIn reads it.
    /// </summary>
    static string authProfile;
    /// <summary>
    /// Shared sign-in task; static so Relay play and other callers wait on one attempt.
    /// </summary>
    static Task signInTask;
    /// <summary>
    /// Set by Leave and read and reset by FriendlyReason, so only the stop that follows a
    /// deliberate leave reports "You left the game."
    /// </summary>
    bool leftOnPurpose;

    static GUIStyle field;

    /// <summary>
    /// instance is set before the helper components are added, so their own Awake code can already
    /// reach Lobby.I.
    /// </summary>
    void Awake()
    {
        instance = this;
        // Each helper is added only if missing, so a scene that already carries one keeps its
        // configured copy.
        if (GetComponent<PauseMenu3D>() == null) gameObject.AddComponent<PauseMenu3D>();
        if (GetComponent<DevKeys>() == null) gameObject.AddComponent<DevKeys>();
        if (GetComponent<MusicPlayer>() == null) gameObject.AddComponent<MusicPlayer>();
        if (GetComponent<ScreenFX>() == null) gameObject.AddComponent<ScreenFX>();
        if (GetComponent<OnlineServices>() == null) gameObject.AddComponent<OnlineServices>();
        if (GetComponent<TutorialHints>() == null) gameObject.AddComponent<TutorialHints>();
        if (GetComponent<Pad>() == null) gameObject.AddComponent<Pad>();
        if (GetComponent<Spectator>() == null) gameObject.AddComponent<Spectator>();
        if (GetComponent<FunRunner>() == null) gameObject.AddComponent<FunRunner>();
        GameSettings.Load();
        nm = GetComponent<NetworkManager>();
        transport = GetComponent<UnityTransport>();
        // A first-time name is "Wizard" plus 10 to 98, since the int Random.Range excludes its
        // maximum, giving for example "Wizard42".
        nameInput = Load("name", "Wizard" + Random.Range(10, 99));
        ipInput = Load("ip", "127.0.0.1");

        // Every stop of the local client, whether a failed connect, a kick or Leave, goes through
        // OnStopped.
        nm.OnClientStopped += _ => OnStopped();
        // This status can be replaced right afterwards when the client stops and OnStopped reworks
        // it.
        nm.OnTransportFailure += () => status = "Connection failed.";
    }

    void Start()
    {
        // The switches are read in two passes: the first sets names, the auth profile, test flags
        // and the screenshot folder, and the second starts sessions. That way "-joinip x -name y"
        // still joins as y, and shotDir is known before any test begins.
        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-name" && i + 1 < args.Length) nameInput = args[i + 1];
            if (args[i] == "-profile" && i + 1 < args.Length) authProfile = args[i + 1]; // separate account on this PC
            if (args[i] == "-autotest") autotest = true;
            if (args[i] == "-voicetest") VoiceChat.TestTone = true;
            if (args[i] == "-dueltest") dueltest = true;
            if (args[i] == "-shots" && i + 1 < args.Length) shotDir = args[i + 1];
        }
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-practice") StartPractice();
            // Hosts a party on loopback without resetting SoloBots, so a value set earlier stays
            // in effect.
            if (args[i] == "-partyhost") { StartAsParty = true; Remember(); mode = "Party (test)"; transport.SetConnectionData("127.0.0.1", Port, "127.0.0.1"); nm.StartHost(); }
            if (args[i] == "-partytest") partytest = true;
            if (args[i] == "-wandtest") wandtest = true;
            if (args[i] == "-menushot") menushot = true;
            if (args[i] == "-menutour") MenuTour = true;
            if (args[i] == "-skinlineup") SkinLineup = true;
            if (args[i] == "-dev") DevMode = true;
            // The mode name is stored before StartSolo; ModeTest then starts that mode once bots
            // are in the lobby.
            if (args[i] == "-modetest" && i + 1 < args.Length) { modeTest = args[i + 1]; StartSolo(); }
            if (args[i] == "-cleanshots") { CleanShots = true; }
            if (args[i] == "-trailer" && i + 1 < args.Length) TrailerDirector.Begin(args[i + 1]);
            if (args[i] == "-thumbnail" && i + 1 < args.Length) TrailerDirector.BeginThumbnail(args[i + 1]);
            if (args[i] == "-keyart" && i + 1 < args.Length) TrailerDirector.BeginKeyArt(args[i + 1]);
            if (args[i] == "-padtest") gameObject.AddComponent<PadTest>();
            if (args[i] == "-gameshot") gameShot = true;
            if (args[i] == "-publicjointest") PublicJoinTest = true;
            if (args[i] == "-publichost") HostOnline(true);
            if (args[i] == "-hostip") HostIp();
            if (args[i] == "-joinip" && i + 1 < args.Length) { ipInput = args[i + 1]; JoinIp(); }
        }
    }

    /// <summary>
    /// Falls back to the default when PlayerPrefs throws as well as when the key is missing.
    /// </summary>
    static string Load(string key, string def)
    {
        try { return PlayerPrefs.GetString(key, def); } catch { return def; }
    }

    /// <summary>
    /// Publishes the typed name as PlayerName, trimmed, or "Wizard" when blank, and saves both the
    /// name and the IP. Every start path calls this first, so the name in use is always the last
    /// one typed.
    /// </summary>
    void Remember()
    {
        PlayerName = string.IsNullOrWhiteSpace(nameInput) ? "Wizard" : nameInput.Trim();
        // Failure to save is ignored; the session still starts with the in-memory name.
        try { PlayerPrefs.SetString("name", PlayerName); PlayerPrefs.SetString("ip", ipInput); PlayerPrefs.Save(); }
        catch { }
    }

    /// <summary>Single player: host of your own game with practice bots in the party lobby.</summary>
    public void StartSolo()
    {
        StartAsParty = true;
        SoloBots = 3;
        Remember();
        // Clears the code of any previous online party so the HUD does not show a stale join code.
        JoinCode = null;
        mode = "Solo party";
        // Loopback on Port: the host accepts only connections from this machine.
        transport.SetConnectionData("127.0.0.1", Port, "127.0.0.1");
        if (!nm.StartHost()) status = "Could not start.";
    }

    /// <summary>Single player: a host of your own for practice, no other wizards.</summary>
    public void StartPractice()
    {
        SoloBots = 0;
        StartAsParty = false;
        Remember();
        JoinCode = null;
        mode = "Practice";
        transport.SetConnectionData("127.0.0.1", Port, "127.0.0.1");
        if (!nm.StartHost()) status = "Could not start.";
    }

    // ---------- direct IP (fallback) ----------

    public void HostIp()
    {
        SoloBots = 0;
        StartAsParty = true;
        Remember();
        JoinCode = null;
        mode = "LAN party (port " + Port + ")";
        // Listen on all interfaces so friends on the same network can reach this host.
        transport.SetConnectionData("127.0.0.1", Port, "0.0.0.0");
        if (!nm.StartHost()) status = "Could not start a host. Is port " + Port + " already in use?";
    }

    /// <summary>
    /// No check for an empty IP here; a bad address shows up as a failed StartClient or later as a
    /// failed connect.
    /// </summary>
    public void JoinIp()
    {
        Remember();
        JoinCode = null;
        mode = "Connected to " + ipInput;
        // The "Connecting" prefix is what FriendlyReason uses to tell a failed attempt from a
        // dropped game.
        status = "Connecting to " + ipInput + " ...";
        transport.SetConnectionData(ipInput.Trim(), Port);
        if (!nm.StartClient()) status = "Could not connect.";
    }

    // ---------- online (Unity Relay) ----------

    public void HostOnline() => HostOnline(false);

    /// <summary>
    /// async void, so the menu button gets no task back; every error is caught inside and turned
    /// into the status text. Order: sign in, allocate, fetch the code, hand the relay data to the
    /// transport, then StartHost.
    /// </summary>
    public async void HostOnline(bool isPublic)
    {
        SoloBots = 0;
        StartAsParty = true;
        Remember();
        busy = true;
        status = "Creating your party ...";
        try
        {
            await SignIn();
            // The host itself does not use one of the allocation's connections, so it asks for
            // MaxPlayers - 1.
            var alloc = await Unity.Services.Relay.RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
            JoinCode = await Unity.Services.Relay.RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
            // "dtls" selects encrypted relay traffic; the client path uses the same type so both
            // ends agree.
            transport.SetRelayServerData(Unity.Services.Relay.Models.AllocationUtils.ToRelayServerData(alloc, "dtls"));
            mode = isPublic ? "Public party" : "Online party";
            if (!nm.StartHost()) { status = "Could not start the host."; }
            else
            {
                status = "";
                // The public listing is made only after the host runs, so a failed start never
                // advertises a code.
                if (isPublic && OnlineServices.I != null)
                    await OnlineServices.I.AdvertiseLobby(JoinCode, true);
            }
        }
        catch (System.Exception e) { status = OnlineError(e); JoinCode = null; }
        // Reached on success and after a caught error alike, so the menu always unlocks.
        busy = false;
    }

    public void JoinOnline() => JoinWithCode(codeInput);

    public async void JoinWithCode(string codeIn)
    {
        // Ignores repeat presses while a join is running or a session is live.
        if (busy || Connected) return;
        Remember();
        // Null becomes empty and the code is trimmed and upper-cased, so " ab12cd " is sent as
        // "AB12CD".
        string code = (codeIn ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0) { status = "Type the join code first."; return; }
        busy = true;
        // The "Joining" prefix lets FriendlyReason report a join that never completed.
        status = "Joining " + code + " ...";
        try
        {
            await SignIn();
            var alloc = await Unity.Services.Relay.RelayService.Instance.JoinAllocationAsync(code);
            transport.SetRelayServerData(Unity.Services.Relay.Models.AllocationUtils.ToRelayServerData(alloc, "dtls"));
            // Stored only after the relay accepted the code, so the HUD shows codes that really
            // exist.
            JoinCode = code;
            mode = "Online";
            if (!nm.StartClient()) status = "Could not connect.";
        }
        catch (System.Exception e) { status = OnlineError(e); JoinCode = null; }
        busy = false;
    }

    /// <summary>Shared between Relay play and the voice-chat lobby.</summary>
    public static Task SignIn()
    {
        // Concurrent callers share one running task, while a faulted or canceled attempt is
        // replaced so a later call can retry.
        if (signInTask == null || signInTask.IsFaulted || signInTask.IsCanceled) signInTask = DoSignIn();
        return signInTask;
    }

    /// <summary>
    /// Services are initialized only once per run, so the auth profile applies to the first
    /// initialization only; sign-in is skipped when already signed in.
    /// </summary>
    static async Task DoSignIn()
    {
        if (Unity.Services.Core.UnityServices.State != Unity.Services.Core.ServicesInitializationState.Initialized)
        {
            // A stable profile per install, random the first time; it only tells the account IDs apart.
            if (string.IsNullOrEmpty(authProfile)) authProfile = Load("authProfile", "");
            // Order of choice: the -profile switch, then the saved value, then a new one. A new
            // one is "w" plus 100000 to 999998.
            if (string.IsNullOrEmpty(authProfile))
            {
                authProfile = "w" + Random.Range(100000, 999999);
                // If saving fails, the run still uses this profile, but the next launch makes
                // another one.
                try { PlayerPrefs.SetString("authProfile", authProfile); PlayerPrefs.Save(); } catch { }
            }
            await Unity.Services.Core.UnityServices.InitializeAsync(
                Unity.Services.Authentication.AuthenticationExtensions.SetProfile(new Unity.Services.Core.InitializationOptions(), authProfile));
        }
        if (!Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
            await Unity.Services.Authentication.AuthenticationService.Instance.SignInAnonymouslyAsync();
    }

    /// <summary>
    /// Matches keywords in the exception text case-insensitively and in a fixed order. A message
    /// naming both the project and "not found" gets the setup hint. A null message falls back to
    /// the exception's type name.
    /// </summary>
    static string OnlineError(System.Exception e)
    {
        string m = e.Message ?? e.GetType().Name;
        if (m.IndexOf("project", System.StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("cloud", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return "Online play is not set up: link the project to Unity Cloud (Edit > Project Settings > Services). " + m;
        if (m.IndexOf("join code", System.StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("not found", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return "That join code does not exist (any more).";
        // Anything unrecognised is shown with its raw message so it can still be reported.
        return "Online error: " + m;
    }

    // ---------- in game ----------

    public static void OnLocalPlayerSpawned()
    {
        if (instance == null) return;
        instance.playing = true;
        instance.status = "";
        // Starts the clock that every automated test step is timed against.
        instance.spawnedAt = Time.time;
        ScreenFX.FadeFlash(1.6f);
        MenuCamera.Show(false);
        PartyManager.RefreshLocal();
    }

    public static void OnLocalPlayerGone()
    {
        if (instance == null) return;
        instance.playing = false;
        MenuCamera.Show(true);
    }

    /// <summary>
    /// Runs on every local client stop, host included. It resets the match flags, frees the cursor
    /// and brings back the menu camera.
    /// </summary>
    void OnStopped()
    {
        playing = false;
        JoinCode = null;
        FirstPersonController.MenuOpen = false;
        FirstPersonController.SetCursorLocked(false);
        MenuCamera.Show(true);
        // The reason is derived from the status before this stop, so "Connecting ..." turns into
        // the could-not-join message.
        status = FriendlyReason(nm.DisconnectReason, status);
    }

    string FriendlyReason(string reason, string before)
    {
        // The first match wins: an unfinished connect attempt, then a deliberate leave, then the
        // disconnect reason text. leftOnPurpose is spent by this stop, whichever branch answers.
        bool left = leftOnPurpose; leftOnPurpose = false;
        if (before.StartsWith("Connecting") || before.StartsWith("Joining"))
            return "Could not join - check the code / IP and try again.";
        if (left) return "You left the game.";
        if (string.IsNullOrEmpty(reason)) return "The game ended.";
        // Keywords are checked on the lowercased reason: "Host shutdown" hits the first rule and
        // gives "The party leader ended the game", and any reason containing "host" matches there
        // before the timeout rule.
        var r = reason.ToLowerInvariant();
        if (r.Contains("shutdown") || r.Contains("host")) return "The party leader ended the game.";
        if (r.Contains("timeout") || r.Contains("timed out")) return "Connection lost (timeout).";
        if (r.Contains("full") || r.Contains("approval")) return "The party is full.";
        return "Disconnected.";
    }

    /// <summary>
    /// leftOnPurpose must be set before Shutdown, because the stop callback that reads it can come
    /// from the shutdown.
    /// </summary>
    public void Leave()
    {
        leftOnPurpose = true;
        if (OnlineServices.I != null) OnlineServices.I.CloseMyLobby(); // pull our public-lobby listing
        nm.Shutdown(); // back to the menu
    }

    // ---------- headless sanity test ----------

    void Update()
    {
        // Works in menus and in matches alike.
        if (Input.GetKeyDown(KeyCode.F11)) ToggleFullscreen();
        // One-shot: the flag is cleared, and the app quits 1 s later so the screenshot has time to
        // be written.
        if (menushot && shotDir != null && Time.time > menuShotAt) { Shot("main_menu"); menushot = false; Invoke(nameof(QuitNow), 1f); }
        if (autotest) AutoTest();
        // Runs only while the local player exists, with the time since spawn.
        if (modeTest != null && playing) ModeTest(Time.time - spawnedAt);
        // Seven seconds after spawn: logs the cursor state and lobby flag, saves the HUD
        // screenshot and quits.
        if (gameShot && playing && Time.time > spawnedAt + 7f)
        {
            gameShot = false;
            Debug.Log("AUTOTEST cursor " + Cursor.lockState + " visible " + Cursor.visible + " lobby " + PartyManager.InLobby);
            Shot("game_hud");
            Invoke(nameof(QuitNow), 1.5f);
        }
    }

    /// <summary>
    /// Per-test progress. Step counters advance one stage at a time, and the -1 defaults mean "not
    /// yet happened".
    /// </summary>
    bool testThrown;
    bool testLogged;
    bool dueltest;
    bool partytest;
    bool menushot;
    bool wandtest;
    int wandStep;
    int partyStep;
    float partyStart = -1f;
    float twoSince = -1f;
    float nextBlast;
    int duelStep;
    float duelStart = -1f;
    float ragdollSeen = -1f;
    public static bool MenuTour;
    public static bool PublicJoinTest;
    public static bool SkinLineup;
    /// <summary>
    /// In the editor it defaults to on; builds need the -dev switch.
    /// </summary>
    public static bool DevMode = Application.isEditor;
    string modeTest;
    float modeStartedAt = -1f;
    int lastLogSec = -1;
    bool funApplied;
    bool celebrated;
    int modeShot;
    public static bool CleanShots;
    bool gameShot;

    /// <summary>
    /// Two-instance spell test driven by wandStep, so each action fires once when its time t
    /// passes. It expects Combatant.Local to exist, which AutoTest checks first.
    /// </summary>
    void WandTest(float t)
    {
        var me = Combatant.Local;
        var net = me.GetComponent<PlayerNet>();
        Combatant other = null;
        // Keeps the last spawned player other than the local one; with two instances that is the
        // only other player.
        foreach (var c in Combatant.All) if (c.isPlayer && c != me && c.IsSpawned) other = c;

        if (!nm.IsHost)
        {
            if (wandStep == 0 && t > 3f) { net.TeleportTo(new Vector3(0, 0.35f, -4), Quaternion.Euler(0, 180f, 0)); wandStep = 1; }
            // the client casts a fireball, then a wobble blast at the host
            if (wandStep == 1 && t > 6.5f && other != null)
            {
                var origin = me.transform.position + Vector3.up * 1.5f;
                // Aims from 1.5 m above the caster's feet at 1 m above the target's feet.
                net.Cast(Spell.Fireball, origin, ((other.transform.position + Vector3.up) - origin).normalized);
                Debug.Log("AUTOTEST client cast fireball"); wandStep = 2;
            }
            if (wandStep == 2 && t > 8.5f && other != null)
            {
                var origin = me.transform.position + Vector3.up * 1.5f;
                net.Cast(Spell.WobbleBlast, origin, ((other.transform.position + Vector3.up) - origin).normalized);
                Debug.Log("AUTOTEST client cast wobble blast"); wandStep = 3;
            }
            if (t > 22f) Application.Quit();
            return;
        }

        // host: take the hits, then screenshots of the wand, the pause menu and the village
        var fp = me.GetComponent<FirstPersonController>();
        if (wandStep == 0 && t > 9f)
        {
            net.TeleportTo(new Vector3(0, 0.35f, -7.5f), Quaternion.identity);
            fp.SetPitch(-4);
            wandStep = 1;
        }
        if (wandStep == 1 && t > 10.5f) { Shot("wizard_close"); wandStep = 2; }
        // The host records the ragdoll only if it appears while waiting at step 2.
        if (wandStep == 2 && me.GetComponent<PlayerRagdoll>().Active) { Debug.Log("AUTOTEST host is a ragdoll (wobble blast)"); wandStep = 3; }
        // Accepts step 2 as well as 3, so a missing ragdoll still lets the test go on and log the
        // health.
        if ((wandStep == 2 || wandStep == 3) && t > 16f) { Debug.Log("AUTOTEST host hp after spells " + me.Health); wandStep = 4; }
        if (wandStep == 4 && t > 16.5f) { PlayerWand.WandMode = true; PlayerWand.Selected = Spell.Fireball; wandStep = 5; }
        if (wandStep == 5 && t > 18f) { Shot("wand_fp"); wandStep = 6; }
        // Frees the cursor, then logs PauseMenu3D.Open after 1.5 s to show whether the pause menu
        // came up.
        if (wandStep == 6 && t > 18.5f) { FirstPersonController.SetCursorLocked(false); wandStep = 7; }
        if (wandStep == 7 && t > 20f) { Shot("pause3d"); Debug.Log("AUTOTEST pause menu open " + PauseMenu3D.Open); wandStep = 8; }
        if (wandStep == 8 && t > 20.5f)
        {
            FirstPersonController.SetCursorLocked(true);
            PlayerWand.WandMode = false;
            net.TeleportTo(new Vector3(8f, 0.35f, -9f), Quaternion.Euler(0, 175f, 0));
            fp.SetPitch(4);
            wandStep = 9;
        }
        if (wandStep == 9 && t > 22.5f) { Shot("village"); wandStep = 10; }
        if (t > 24f) Application.Quit();
    }

    /// <summary>
    /// Host and client check the party flow: lobby, a knock-off round, and back to the lobby, with
    /// logs and screenshots.
    /// </summary>
    void PartyTest(float t)
    {
        var me = Combatant.Local;
        if (nm.IsHost)
        {
            int players = 0;
            foreach (var c in Combatant.All) if (c.isPlayer && c.IsSpawned) players++;
            // twoSince keeps the first moment two players were present; the first step waits 3 s
            // past it.
            if (players >= 2 && twoSince < 0) twoSince = Time.time;
            if (partyStep == 0 && players >= 2 && Time.time - twoSince > 3f)
            {
                Debug.Log("AUTOTEST host party lobby, state " + PartyManager.State + ", players " + players);
                foreach (var c in Combatant.All)
                    if (c.isPlayer) Debug.Log("AUTOTEST host sees " + c.Name + " at " + c.transform.position
                        + " renderersOn=" + (c.GetComponent<PlayerNet>().body.GetComponentInChildren<Renderer>() != null
                            ? c.GetComponent<PlayerNet>().body.GetComponentInChildren<Renderer>().enabled.ToString() : "none")
                        + " bodyActive=" + c.GetComponent<PlayerNet>().body.gameObject.activeInHierarchy);
                Shot("party_lobby"); partyStep = 1; partyStart = Time.time;
            }
            if (partyStep == 1 && Time.time - partyStart > 2f)
            {
                PartyManager.I.StartMode(PartyState.KnockOff);
                Debug.Log("AUTOTEST host started knock-off"); partyStep = 2;
            }
            if (partyStep == 2 && Time.time - partyStart > 5.5f) { Shot("knockoff"); partyStep = 3; }
            // Step 9 marks the return to the lobby and keeps this log from repeating.
            if (partyStep >= 2 && PartyManager.State == PartyState.Lobby && partyStep < 9)
            { Debug.Log("AUTOTEST host back in lobby after knock-off"); partyStep = 9; }
            // Measured from spawn directly, the same clock as t; the client quits 5 s earlier than
            // the host.
            if (Time.time - spawnedAt > 75f) Application.Quit();
            return;
        }

        // Client
        if (partyStep == 0 && PartyManager.InLobby)
        {
            Debug.Log("AUTOTEST client in party lobby, menu cam " + (MenuCamera.Instance != null && MenuCamera.Instance.gameObject.activeSelf)
                + " my pos " + me.transform.position);
            partyStep = 1;
        }
        if (PartyManager.State == PartyState.KnockOff && Time.time > nextBlast && !me.Dead)
        {
            // One volley every 2.5 s while the local player is alive.
            nextBlast = Time.time + 2.5f;
            // throw a gust beside every other player, on the side toward the centre, to push them outward
            foreach (var c in Combatant.All)
                if (c.isPlayer && c != me && !c.Dead)
                {
                    var centre = PartyManager.I.knockCenter.position;
                    var toCentre = c.transform.position - centre; toCentre.y = 0;
                    // With the centre at the origin and a player at (5,0,0), toCentre is (5,0,0)
                    // and the spot is (3.8,3,0): 1.2 m on the centre side and 3 m up, thrown down
                    // at 7 m/s.
                    var spot = c.transform.position - toCentre.normalized * 1.2f + Vector3.up * 3f;
                    me.GetComponent<PlayerNet>().Throw(PotionType.Gust, spot, Vector3.down * 7f, 1f);
                }
        }
        if (partyStep == 1 && PartyManager.State == PartyState.KnockOff) { Debug.Log("AUTOTEST client sees knock-off"); partyStep = 2; }
        if (Time.time - spawnedAt > 70f) Application.Quit();
    }

    // The versus loop, done in real networked games on this machine: the client challenges the host and
    // throws a gust at it, the host knocks itself out to lose the round, then takes screenshots of the arenas.
    void DuelTest(float t)
    {
        var me = Combatant.Local;
        if (!nm.IsHost)
        {
            // the client fights for real: wait for the duel to be going on, then throw a gust at every other player
            if (duelStep == 0 && t > 3f) { DuelManager.I.Challenge(0); duelStep = 1; Debug.Log("AUTOTEST client challenged host"); }
            if (DuelManager.InMyDuel && duelStart < 0)
            { duelStart = Time.time; Debug.Log("AUTOTEST client in duel vs " + DuelManager.Opponent + " arena " + DuelManager.ArenaName); }
            // duelStart > 0 works as "the duel has begun", because Time.time is positive once
            // frames run.
            if (duelStart > 0 && duelStep == 1 && Time.time - duelStart > 3f)
            {
                foreach (var c in Combatant.All)
                    if (c.isPlayer && c != me)
                    { me.GetComponent<PlayerNet>().Throw(PotionType.Gust, c.transform.position + Vector3.up * 3.5f, Vector3.down * 6f, 1f);
                      Debug.Log("AUTOTEST client threw gust at " + c.Name); }
                duelStep = 2;
            }
            // ragdollSeen is set once, on the first frame another player's ragdoll is active.
            foreach (var c in Combatant.All)
                if (c.isPlayer && c != me && c.GetComponent<PlayerRagdoll>() != null && c.GetComponent<PlayerRagdoll>().Active && ragdollSeen < 0)
                { ragdollSeen = Time.time; Debug.Log("AUTOTEST client sees " + c.Name + " as ragdoll"); }
            if (duelStart > 0 && duelStep == 2 && Time.time - duelStart > 11f)
            { Debug.Log("AUTOTEST client duel score me " + DuelManager.MyScore + " them " + DuelManager.TheirScore + " round " + DuelManager.Round); duelStep = 3; }
            if (t > 30f) Application.Quit();
            return;
        }
        // host: answers the invite, then should be pushed around
        if (DuelManager.PromptFrom != null) { Debug.Log("AUTOTEST host got challenge from " + DuelManager.PromptFrom); DuelManager.I.Answer(true); }
        if (DuelManager.InMyDuel && duelStart < 0)
        { duelStart = Time.time; Debug.Log("AUTOTEST host in duel arena " + DuelManager.ArenaName); }
        // while in a duel the host should be visibly a ragdoll (that's what gust did to it); afterwards it dies
        if (duelStart < 0) return;
        float inDuel = Time.time - duelStart;
        var rag = me.GetComponent<PlayerRagdoll>();
        if (rag != null && rag.Active && ragdollSeen < 0) { ragdollSeen = Time.time; Debug.Log("AUTOTEST host is a ragdoll"); }
        if (duelStep == 0 && inDuel > 1.5f) { Shot("duel_arena_start"); duelStep = 1; }
        if (duelStep == 1 && ragdollSeen > 0 && Time.time - ragdollSeen > 0.5f) { Shot("ragdoll"); duelStep = 2; }
        // 9999 damage is meant to knock the host out so it loses the round.
        if (duelStep == 2 && inDuel > 8f)
        { me.Damage(9999f, null); Debug.Log("AUTOTEST host knocked out on purpose"); duelStep = 3; }
        if (duelStep == 3 && inDuel > 12.5f)
        { Debug.Log("AUTOTEST host duel score me " + DuelManager.MyScore + " them " + DuelManager.TheirScore + " round " + DuelManager.Round); duelStep = 4; }
        // then visit each arena for a screenshot
        var room = new string[] { "duel_sky_islands", "duel_frost_ring", "duel_mushroom_grove" };
        // Each arena takes two steps: teleport at 14, 16 and 18 s into the duel, and screenshot 1
        // s after that. duelStep goes 4 to 6, 6 to 8, 8 to 10.
        for (int seq = 0; seq < 3; seq++)
        {
            float delay = 14f + seq * 2f;
            if (duelStep == 4 + seq * 2 && inDuel > delay)
            {
                // the arenas sit in a row at x = -1200
                var here = new Vector3(-1200f, 0, (seq + 1 - 1.5f) * 260f);
                // The camera stands 3 m back and 13 m (first arena) or 10 m (others) to the west,
                // looking 75 degrees off north.
                me.GetComponent<PlayerNet>().TeleportTo(here + new Vector3(seq == 0 ? -13f : -10f, 0.4f, -3f), Quaternion.Euler(0, 75f, 0));
                me.GetComponent<FirstPersonController>().SetPitch(8f);
                duelStep = 5 + seq * 2;
            }
            if (duelStep == 5 + seq * 2 && inDuel > delay + 1f) { Shot(room[seq]); duelStep = 6 + seq * 2; }
        }
        if (inDuel > 22f) Application.Quit();
    }

    /// <summary>
    /// Runs a named party mode with bots and records it. Before the start it logs the bots once per
    /// second. After the start it traces them every half second, applies fun effects, and takes
    /// four timed screenshots.
    /// </summary>
    void ModeTest(float t)
    {
        if (modeStartedAt < 0)
        {
            // Logs at most once per whole second, starting after 1.5 s.
            if (Mathf.FloorToInt(t) != lastLogSec && t > 1.5f)
            {
                lastLogSec = Mathf.FloorToInt(t);
                var bots = new System.Collections.Generic.List<string>();
                foreach (var b in BotWizard.AllBots)
                    if (b.Active) bots.Add(b.name + " " + b.transform.position.ToString("F1"));
                Debug.Log("AUTOTEST lobby t=" + lastLogSec + " bots: " + string.Join("; ", bots));
            }
            if (t > 4f && PartyManager.I != null && BotWizard.ActiveCount() >= 3)
            {
                // An unknown mode name makes Enum.Parse throw here, and the exception escapes the
                // test step.
                var want = (PartyState)System.Enum.Parse(typeof(PartyState), modeTest);
                FirstPersonController.MenuOpen = false;
                PartyManager.I.StartMode(want);
                modeStartedAt = Time.time;
                Debug.Log("AUTOTEST mode started " + want + " bots " + BotWizard.ActiveCount());
            }
            return;
        }
        float m = Time.time - modeStartedAt;
        // quick trace of where the bots are during the first ten seconds
        if (m < 10f && Mathf.FloorToInt(m * 2f) != lastLogSec)
        {
            lastLogSec = Mathf.FloorToInt(m * 2f);
            var bots = new System.Collections.Generic.List<string>();
            foreach (var b in BotWizard.AllBots)
                if (b.Active) { var rb = b.GetComponent<Rigidbody>(); bots.Add(b.name + " " + b.transform.position.ToString("F1") + " v" + rb.linearVelocity.ToString("F0") + (rb.isKinematic ? " K" : "") + (b.GetComponent<Combatant>().Dead ? " DEAD" : "")); }
            if (SoccerBall.I != null) bots.Add("ball " + SoccerBall.I.transform.position.ToString("F1"));
            Debug.Log("AUTOTEST trace " + m.ToString("F1") + " " + string.Join("; ", bots));
        }
        // Reads the command line again on every call.
        bool funTest = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-funtest2") >= 0;
        // -funtest2: briefly cream the local player's face
        if (funTest && m > 1.6f && m < 1.7f && Combatant.Local != null)
            Combatant.Local.AddEffect(EffectType.Creamed, 6f);
        // celebrated makes the celebration happen once, after 10 s.
        if (funTest && m > 10f && !celebrated)
        {
            celebrated = true;
            // then celebrate the local player
            PartyManager.I.Celebrate(new Combatant[] { Combatant.Local });
        }
        // funApplied is set only when one of the fun switches is present, so without them this
        // check runs again each frame and changes nothing.
        if (m > 1.5f && !funApplied)
        {
            // give every active bot a silly effect and a line to say
            if (funTest || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-funtest") >= 0)
            {
                funApplied = true;
                var list = new System.Collections.Generic.List<BotWizard>();
                foreach (var b in BotWizard.AllBots) if (b.Active) list.Add(b);
                if (funTest)
                {
                    // one bot dances, one stomps the local player, the rest get cream in the face
                    for (int i = 0; i < list.Count; i++)
                    {
                        var c = list[i].GetComponent<Combatant>();
                        // List order decides the role: index 0 dances, index 1 stomps, and every
                        // later bot is creamed.
                        if (i == 0) { c.AddEffect(EffectType.Dancing, 20f); c.Say("I CAN'T STOP!"); }
                        else if (i == 1) { c.Stomp(Combatant.Local); }
                        else { c.AddEffect(EffectType.Creamed, 20f); c.Say("MY FACE!"); }
                    }
                }
                else
                {
                    foreach (var b in list)
                    {
                        var c = b.GetComponent<Combatant>();
                        // The first bot gets Chicken, the second BigHead and the rest Levitate, each
                        // for 20 s.
                        c.AddEffect(list.IndexOf(b) == 1 ? EffectType.BigHead : list.IndexOf(b) == 0 ? EffectType.Chicken : EffectType.Levitate, 20f);
                        c.Say(list.IndexOf(b) == 1 ? "MY HEAD FEELS BIG!" : list.IndexOf(b) == 0 ? "BAWK?!" : "WHEEE I'M FLOATING!");
                    }
                }
            }
        }
        // -funclose: line the bots up in front of the local player so the effects are in shot.
        if (funApplied && m > 2f && m < 4.2f && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-funclose") >= 0)
        {
            // Runs every frame from 2 s to 4.2 s, so bots are held in place while the player
            // turns.
            var me = Combatant.Local;
            var bots = new System.Collections.Generic.List<BotWizard>();
            foreach (var b in BotWizard.AllBots) if (b.Active) bots.Add(b);
            int seq = 0;
            foreach (var b in bots)
            {
                // seq 0, 1 and 2 sit 1.8 m left, centred and 1.8 m right, 4.5 m ahead; a fourth
                // bot would stand 3.6 m right.
                var spot = me.transform.position + me.transform.forward * 4.5f
                    + me.transform.right * (seq - 1) * 1.8f;
                b.Place(spot, Quaternion.LookRotation(-me.transform.forward));
                seq++;
            }
        }
        // Screenshot times in seconds after the mode starts; modeShot points at the next one due.
        float[] shots = new float[] { 4f, 9f, 16f, 24f };
        if (modeShot < shots.Length && m > shots[modeShot])
        {
            Shot("mode_" + modeTest + "_" + modeShot);
            var names = new System.Collections.Generic.List<string>();
            foreach (var c in Combatant.All)
                if (c.IsFighter) names.Add(c.Name + " hp" + Mathf.RoundToInt(c.Health) + " ko" + c.Kills
                    + " d" + c.Deaths + " @" + c.transform.position.ToString("F0"));
            Debug.Log("AUTOTEST spectating=" + Spectator.Active + " out=" + Spectator.OutOfRound + " dead=" + (Combatant.Local != null && Combatant.Local.Dead));
            Debug.Log("AUTOTEST " + modeTest + " t=" + Mathf.RoundToInt(m) + " state=" + PartyManager.State
                + " line=" + PlayerHUD.ModeLine + " | " + PlayerHUD.ModeSub + " || " + string.Join("; ", names));
            modeShot++;
        }
        // Clearing modeTest stops Update from calling this test again before QuitNow runs 1 s
        // later.
        if (m > 26f) { modeTest = null; Invoke(nameof(QuitNow), 1f); }
    }

    void QuitNow() { Application.Quit(); }

    /// Public hook for tools: grab the current frame now (only when screenshots are on).
    public void ShotPublic(string name) { Shot(name); }
    public void QuitSoon() { Invoke(nameof(QuitNow), 1f); }

    /// <summary>
    /// Without -shots this only returns, so test steps can call it freely.
    /// </summary>
    void Shot(string name)
    {
        if (shotDir == null) return;
        UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotDir, name + ".png"));
        Debug.Log("AUTOTEST shot " + name);
    }

    /// <summary>
    /// Default two-instance test, used when no other test flag is set: duel, then party, then wand.
    /// It waits for the spawned local player.
    /// </summary>
    void AutoTest()
    {
        if (!playing || Combatant.Local == null) return;
        float age = Time.time - spawnedAt;
        if (dueltest) { DuelTest(age); return; }
        if (partytest) { PartyTest(age); return; }
        if (wandtest) { WandTest(age); return; }
        // A client throws one potion at someone else shortly after spawning; later, both sides log what they see.
        if (!nm.IsHost && !testThrown && age > 4f)
        {
            // Only the first other player found is targeted, and testThrown keeps the throw to
            // one.
            foreach (var c in Combatant.All)
            {
                if (c.isPlayer && c != Combatant.Local)
                {
                    var spot = c.transform.position + Vector3.up * 3.5f;
                    Combatant.Local.GetComponent<PlayerNet>().Throw(PotionType.Lightning, spot, Vector3.down * 6f, 1f);
                    Debug.Log("AUTOTEST client threw lightning at " + c.Name);
                    testThrown = true;
                    break;
                }
            }
        }

        // The host walks through the world for screenshots, moving to each spot 0.6 s before its shot.
        if (shotDir != null && nm.IsHost && shotIndex < Shots.Length && age > Shots[shotIndex].at - 0.6f && !shotPlaced)
        {
            var s = Shots[shotIndex];
            Combatant.Local.GetComponent<PlayerNet>().TeleportTo(s.spot, Quaternion.Euler(0, s.yaw, 0));
            Combatant.Local.GetComponent<FirstPersonController>().SetPitch(s.pitch);
            shotPlaced = true;
        }
        if (shotDir != null && nm.IsHost && shotIndex < Shots.Length && age > Shots[shotIndex].at)
        {
            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotDir, Shots[shotIndex].file + ".png"));
            Debug.Log("AUTOTEST shot " + Shots[shotIndex].file);
            // Moves on to the next stop, so Shots must be in time order.
            shotIndex++;
            shotPlaced = false;
        }

        // With screenshots on, the host reports at 21 s, after the last stop at 19.5 s, and quits
        // at 23 s. Without them it reports at 16 and quits at 18, and a client at 9 and 12.
        float reportAt = nm.IsHost ? (shotDir != null ? 21f : 16f) : 9f;
        float quitAt = nm.IsHost ? (shotDir != null ? 23f : 18f) : 12f;
        if (!testLogged && age > reportAt)
        {
            testLogged = true;
            foreach (var c in Combatant.All)
            {
                var vc = c.GetComponent<VoiceChat>();
                Debug.Log("AUTOTEST " + (nm.IsHost ? "host" : "client") + " sees " + c.Name
                          + " hp=" + c.Health + " burning=" + c.Has(EffectType.Burn)
                          + (vc != null ? " voicePackets=" + vc.PacketsReceived : ""));
            }
        }
        if (age > quitAt) Application.Quit();
    }

    /// <summary>
    /// IMGUI fallback. When a 3D menu exists, this draws nothing in menus or the party lobby. With
    /// no session it shows the start menu. While connecting it shows the status and a Cancel
    /// button. In a match it draws the overlay.
    /// </summary>
    void OnGUI()
    {
        UI.Init();
        GameSettings.DrawFps();
        // the 3D menu draws its own UI outside of matches
        if (Menu3D.I != null) { if (!playing || PartyManager.InLobby) return; }
        // A closing session still counts here, so the start menu returns only after shutdown ends.
        if (!nm.IsListening && !nm.ShutdownInProgress) { DrawStartMenu(); return; }

        if (!playing)
        {
            // An empty status shows the default "Connecting ..." text.
            UI.ShadowLabel(new Rect(0, Screen.height / 2f - 20, Screen.width, 40), status.Length > 0 ? status : "Connecting ...", UI.CenterBig);
            // Cancel goes through Leave, so the stop that follows reports the could-not-join
            // message while the status still says Connecting or Joining.
            if (GUI.Button(new Rect(Screen.width / 2f - 70, Screen.height / 2f + 40, 140, 34), "Cancel", UI.Button)) Leave();
            return;
        }

        DrawInGame();
    }

    string shotDir;
    bool shotPlaced;
    int shotIndex;

    // One stop per screenshot: time, position, yaw, pitch and file name.
    static readonly (float at, Vector3 spot, float yaw, float pitch, string file)[] Shots =
    {
        (7.5f,  new Vector3(0.3f, 0.35f, 7.6f),   0f,   4f,  "wizard_face"),
        (9.5f,  new Vector3(-12f, 0.35f, 10f),  -69f,   2f,  "hub_portal"),
        (11.5f, new Vector3(1209f, 0.5f, -15f), -35f,   0f,  "wild_plaza"),
        (13.5f, new Vector3(1250f, 12f, 0f),     90f,   8f,  "wild_volcano"),
        (15.5f, new Vector3(1165f, 8f, -20f),   -150f,  10f, "wild_forest_swamp"),
        (17.5f, new Vector3(1205f, 10f, 40f),    0f,    8f,  "wild_frost"),
        (19.5f, new Vector3(12f, 0.4f, 8f),      49f,    3f,  "hub_pond"),
    };

    /// <summary>
    /// Draws the header line of mode, join code and player count, then, only while the cursor is
    /// free and no other menu is up, the pause panel.
    /// </summary>
    void DrawInGame()
    {
        if (CleanShots) return; // clean screenshots: no overlay at all

        string line = mode + "  ·  " + PlayerCount() + " player" + (PlayerCount() == 1 ? "" : "s");
        if (!string.IsNullOrEmpty(JoinCode)) line = "Join code: " + JoinCode + "   ·   " + line;
        UI.ShadowLabel(new Rect(0, 8, Screen.width, 22), line, new GUIStyle(UI.Center) { fontSize = 14 });

        // A locked cursor means the player is in play, so only the header line is shown.
        if (Cursor.lockState == CursorLockMode.Locked || FirstPersonController.MenuOpen || PauseMenu3D.I != null)
            return;

        float w = 360;
        bool duelRow = DuelManager.InMyDuel;
        bool hostParty = nm.IsHost && PartyManager.IsParty;
        // Base 240 px, or 290 with a code row; then 34 px each for the duel row, the invite-link
        // row and a host's party row. A party host with a code and no duel gets 290 + 34 + 34 =
        // 358.
        float pausePanelH = (string.IsNullOrEmpty(JoinCode) ? 240 : 290) + (duelRow ? 34 : 0) + 34 + (hostParty ? 34 : 0);
        var panel = new Rect((Screen.width - w) / 2f, 60, w, pausePanelH);
        UI.Panel(panel);
        float y = panel.y + 16;
        GUI.Label(new Rect(panel.x + 20, y, w - 40, 28), "Paused", UI.Title); y += 40;

        if (!string.IsNullOrEmpty(JoinCode))
        {
            GUI.Label(new Rect(panel.x + 20, y, w - 140, 34), JoinCode, new GUIStyle(UI.Title) { fontSize = 26 });
            if (GUI.Button(new Rect(panel.xMax - 120, y, 100, 32), "Copy code", UI.Button)) GUIUtility.systemCopyBuffer = JoinCode;
            y += 48;
        }

        GUI.Label(new Rect(panel.x + 20, y, w - 40, 20), "VOICE CHAT" + (VoiceChat.MicName.Length > 0 ? "  ·  " + VoiceChat.MicName : ""), UI.Small); y += 22;
        string modeLabel = VoiceChat.CurrentMode == VoiceChat.Mode.OpenMic ? "Mic: Open"
            : VoiceChat.CurrentMode == VoiceChat.Mode.PushToTalk ? "Mic: Push to talk (V)" : "Mic: Off";
        // The two mic buttons share w - 50 in a 62/38 split with a 10 px gap: at w = 360 they are
        // about 192 and 118 px wide.
        if (GUI.Button(new Rect(panel.x + 20, y, (w - 50) * 0.62f, 32), modeLabel, UI.Button))
        { VoiceChat.CurrentMode = (VoiceChat.Mode)(((int)VoiceChat.CurrentMode + 1) % 3); VoiceChat.SaveSettings(); }
        if (GUI.Button(new Rect(panel.x + 30 + (w - 50) * 0.62f, y, (w - 50) * 0.38f, 32), VoiceChat.MuteOthers ? "Unmute all" : "Mute all", UI.Button))
        { VoiceChat.MuteOthers = !VoiceChat.MuteOthers; VoiceChat.SaveSettings(); }
        y += 46;

        if (DuelManager.InMyDuel && DuelManager.I != null)
        {
            if (GUI.Button(new Rect(panel.x + 20, y - 4, w - 40, 30), "Give up the duel", UI.Button))
            { DuelManager.I.GiveUp(); FirstPersonController.SetCursorLocked(true); }
            y += 34;
        }
        if (hostParty)
        {
            if (GUI.Button(new Rect(panel.x + 20, y - 4, w - 40, 30), "Back to the party lobby", UI.Button))
                PartyManager.I.BackToLobby();
            y += 34;
        }
        if (GUI.Button(new Rect(panel.x + 20, y - 4, w - 40, 30), "Join our Discord", UI.Button)) OpenDiscord();
        y += 34;

        // Resuming just locks the cursor again, and the locked cursor hides this panel on the next
        // frame.
        if (GUI.Button(new Rect(panel.x + 20, y, (w - 50) / 2, 36), "Resume", UI.Button)) FirstPersonController.SetCursorLocked(true);
        if (GUI.Button(new Rect(panel.x + 30 + (w - 50) / 2, y, (w - 50) / 2, 36), nm.IsHost ? "End game" : "Leave", UI.Button)) Leave();
    }

    /// <summary>
    /// Counts spawned combatants flagged as players; combatants without the flag are left out.
    /// </summary>
    int PlayerCount()
    {
        int n = 0;
        foreach (var c in Combatant.All) if (c.isPlayer && c.IsSpawned) n++;
        return n;
    }

    void DrawStartMenu()
    {
        // The panel is at most 560 px wide with a 16 px margin each side, and its top never goes
        // above 16 px on short screens.
        float pw = Mathf.Min(560, Screen.width - 32), ph = 520;
        var panel = new Rect((Screen.width - pw) / 2f, Mathf.Max(16, (Screen.height - ph) / 2f), pw, ph);
        UI.Panel(panel);

        float x = panel.x + 24, w = pw - 48;
        float y = panel.y + 18;
        var title = new GUIStyle(UI.Title) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        GUI.Label(new Rect(x, y, w, 44), "WOBBLE WIZARDS", title); y += 50;

        GUI.Label(new Rect(x, y, w, 20), "YOUR NAME", UI.Small);
        // The name box holds up to 24 characters.
        nameInput = GUI.TextField(new Rect(x, y + 22, w, 30), nameInput, 24, Field());
        y += 66;

        // While a Relay call is busy, every button and text box below is disabled; it is
        // re-enabled before the status text.
        GUI.enabled = !busy;

        if (GUI.Button(new Rect(x, y, w, 42), "Practice alone", UI.BigButton)) StartPractice();
        y += 56;

        GUI.Label(new Rect(x, y, w, 20), "ONLINE WITH FRIENDS  (join code)", UI.Small); y += 22;
        if (GUI.Button(new Rect(x, y, w * 0.42f, 34), "Host game", UI.Button)) HostOnline();
        // Upper-cased on every frame and limited to 8 characters, so a code shows as it is typed
        // and JoinWithCode gets it in capitals.
        codeInput = GUI.TextField(new Rect(x + w * 0.46f, y, w * 0.30f, 34), codeInput.ToUpperInvariant(), 8, Field());
        if (GUI.Button(new Rect(x + w * 0.78f, y, w * 0.22f, 34), "Join", UI.Button)) JoinOnline();
        y += 50;

        GUI.Label(new Rect(x, y, w, 20), "SAME NETWORK / IP ADDRESS  (port " + Port + ")", UI.Small); y += 22;
        if (GUI.Button(new Rect(x, y, w * 0.42f, 34), "Host on LAN", UI.Button)) HostIp();
        ipInput = GUI.TextField(new Rect(x + w * 0.46f, y, w * 0.30f, 34), ipInput, 64, Field());
        if (GUI.Button(new Rect(x + w * 0.78f, y, w * 0.22f, 34), "Join", UI.Button)) JoinIp();

        GUI.enabled = true;
        y += 50;

        if (status.Length > 0)
        {
            var statusStyle = new GUIStyle(UI.Body) { fontSize = 14 };
            statusStyle.normal.textColor = new Color(1f, 0.8f, 0.55f);
            GUI.Label(new Rect(x, y, w, 70), status, statusStyle);
        }
        y += 74;

        var hint = new GUIStyle(UI.Small) { fontStyle = FontStyle.Normal };
        GUI.Label(new Rect(x, y, w, 60),
            "Host game: you get a code, your friends type it in and press Join.\nLAN: friends on your Wi-Fi type your local IP address.",
            hint);
    }

    /// <summary>
    /// Created lazily and cached, because GUI.skin can only be read inside OnGUI; the first call
    /// has to come from there.
    /// </summary>
    static GUIStyle Field()
    {
        if (field != null) return field;
        field = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 16,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(8, 8, 4, 4),
        };
        return field;
    }
}
