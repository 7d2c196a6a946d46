/*
 * Runs the main menu as a small state machine of screens. Each frame `Update` asks `Wanted` which
 * screen the network state calls for, and `Show` rebuilds the 3D button column only when that
 * answer changes. 3D buttons are hit by mouse raycasts or by the pad moving the cursor onto them.
 * Panels, lists and the shop are drawn in immediate-mode `OnGUI`, which records its panel rects so
 * `Update` can ignore raycasts under them. Scripted screenshot runs (`Tour`, `PublicJoinTest`,
 * `SkinLineupTest`) switch on through flags on `Lobby` and drive the same `Show` and drawing code
 * on a clock.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// The main menu: 3D panels + a little wobbly title on an open stage,
/// plus the online layer - public lobbies (mode, players, quick join),
/// friends with friend names - and the wizard shop with a live preview.
/// </summary>
public class Menu3D : MonoBehaviour
{
    /// <summary>
    /// Singleton handle, set in `Awake`, so other scripts can reach the menu without a scene
    /// lookup.
    /// </summary>
    public static Menu3D I;

    /// <summary>
    /// Top of the button column; `Show` stacks buttons downward from here and `Add` copies its
    /// rotation onto each button.
    /// </summary>
    public Transform buttonAnchor;
    public Transform titleAnchor;
    /// <summary>
    /// Only element 0 is read here; `Start` uses it as the reference point for the 3D stage.
    /// </summary>
    public Transform[] npcSpots;
    public Transform signAnchor;

    WobbleTitle title;
    TextMesh signText;
    MenuButton3D hovered;
    MenuActors actors;
    Vector3 stage;
    /// <summary>
    /// Rotating shop preview wizard; it exists only while the Shop screen is up and is destroyed by
    /// `Show` on leaving it.
    /// </summary>
    Transform preview;

    enum Screen { Main, Join, Lobby, Hidden, Public, Friends, Shop, Settings, Credits, Modes }
    /// <summary>
    /// Casting -1 gives a value no real screen has, so the first `Show(Wanted())` never hits the
    /// early return.
    /// </summary>
    Screen screen = (Screen)(-1);   // no screen yet, so the first Show() builds the main one
    /// <summary>
    /// The 3D buttons of the current screen, in top-to-bottom order; `padIndex` indexes into this
    /// list.
    /// </summary>
    readonly List<MenuButton3D> buttons = new List<MenuButton3D>();
    /// <summary>
    /// Encoded look the preview was last built from; `UpdatePreview` rebuilds only when the wanted
    /// look differs from it.
    /// </summary>
    string previewCode = "";
    /// <summary>
    /// Encoded look of the shop row under the mouse, or null to show the saved look; written by
    /// `DrawShop` only on Repaint.
    /// </summary>
    string tryOnCode;
    string friendInput = "";
    int shopTab;
    /// <summary>
    /// Time at which the Public screen next refreshes the lobby list by itself, 12 seconds after
    /// the last refresh.
    /// </summary>
    float lobbyRefreshAt;

    int padIndex = -1;   // controller menu selection (-1 = follow the mouse)

    void Awake() { I = this; }

    /// <summary>
    /// Loads the profile before anything reads `Profile.Data`, then builds the title under its
    /// anchor and the actors on a stage placed relative to the first NPC spot. Subtracting (-3.3,
    /// 0.4, 0.5) moves the stage 3.3 units along +x, 0.4 down and 0.5 along -z from that spot. The
    /// party sign text starts empty and is filled in each frame by `Update`.
    /// </summary>
    void Start()
    {
        Profile.Load();
        var tgo = new GameObject("Title");
        tgo.transform.SetParent(titleAnchor, false);
        title = tgo.AddComponent<WobbleTitle>();
        title.Build();

        // 3D stage out on the terrace, beside the first NPC spot
        stage = npcSpots[0].position - new Vector3(-3.3f, 0.4f, 0.5f);
        actors = new GameObject("MenuActors").AddComponent<MenuActors>();
        actors.transform.SetParent(transform, false);
        // The actors get the title so they can work with it; the title must be built first, which
        // is why it comes above.
        actors.Build(stage, title);

        var sgo = new GameObject("PartySign");
        sgo.transform.SetParent(signAnchor, false);
        signText = sgo.AddComponent<TextMesh>();
        FontKit.Apply(signText, true);
        signText.fontSize = 90;
        signText.characterSize = 0.045f;
        signText.fontStyle = FontStyle.Normal;
        signText.anchor = TextAnchor.MiddleCenter;
        signText.color = new Color(1f, 0.9f, 0.6f);
    }

    static readonly Color Orange = new Color(0.95f, 0.55f, 0.2f);
    static readonly Color Purple = new Color(0.55f, 0.35f, 0.9f);
    static readonly Color Teal = new Color(0.2f, 0.7f, 0.7f);
    static readonly Color Green = new Color(0.35f, 0.7f, 0.35f);
    static readonly Color Blurple = new Color(0.36f, 0.4f, 0.95f);
    static readonly Color Red = new Color(0.85f, 0.3f, 0.3f);
    static readonly Color Grey = new Color(0.45f, 0.45f, 0.52f);
    static readonly Color Gold = new Color(0.95f, 0.75f, 0.2f);
    static readonly Color Pink = new Color(0.9f, 0.4f, 0.6f);

    // ---------- screens ----------

    public void OnPartyChanged() { }

    static readonly string[] Tabs =
    { "Skins", "Robes", "Hat Colors", "Hats", "Beards", "Wands", "Ragdoll Screams", "Titles", "Wand Power" };

    // Screens the player walked to by hand from the main menu; they stay
    // put while not connected instead of snapping back to the main screen.
    static bool OffScreen(Screen s) =>
        s == Screen.Join || s == Screen.Public || s == Screen.Friends || s == Screen.Shop
        || s == Screen.Settings || s == Screen.Credits;

    /// <summary>
    /// Picks the screen for the current connection state. Without a `Lobby` the answer is Main.
    /// When not connected, a screen the player opened by hand stays, and anything else falls back
    /// to Main, so leaving a party lands on Main. When connected, being in the party lobby with a
    /// local combatant gives Lobby, or keeps Modes if it is already open. While a match is playing
    /// the menu is Hidden. Otherwise Main or a hand-opened screen stays put.
    /// </summary>
    Screen Wanted()
    {
        var l = Lobby.I;
        if (l == null) return Screen.Main;
        // Modes is not an off-screen, so losing the connection while picking a game falls back to
        // Main.
        if (!l.Connected) return OffScreen(screen) ? screen : Screen.Main;
        if (PartyManager.InLobby && Combatant.Local != null)
            return screen == Screen.Modes ? Screen.Modes : Screen.Lobby;
        if (l.Playing) return Screen.Hidden;
        return (OffScreen(screen) || screen == Screen.Main) ? screen : Screen.Main;
    }

    /// <summary>
    /// Rebuilds the button column for a new screen. It is called every frame from `Update` with
    /// `Wanted()`, so the early return on an unchanged screen is what stops buttons being destroyed
    /// and recreated 60 times a second. Hover and scroll are reset because they belong to the old
    /// screen's widgets. Some screens also start online work as they open.
    /// </summary>
    void Show(Screen s)
    {
        // The screen is stored before the switch, so a button action that calls `Show` again later
        // compares against the new screen.
        if (s == screen) return;
        screen = s;
        foreach (var b in buttons) if (b != null) Destroy(b.gameObject);
        buttons.Clear();
        hovered = null;
        scroll = Vector2.zero;
        // `host` only decides which buttons the Lobby screen gets; it is read once here, so
        // becoming host later does not change the buttons until the screen is rebuilt.
        bool host = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        switch (s)
        {
            case Screen.Main:
                Add("PLAY ALONE", Orange, () => Lobby.I.StartSolo(), MenuIcon.Potion);
                Add("WISHLIST ON STEAM", Gold, Demo.Wishlist, MenuIcon.Key);
                Add("PUBLIC LOBBIES", Green, () => Show(Screen.Public), MenuIcon.Signal);
                Add("CREATE PARTY", Purple, () => Lobby.I.HostOnline(), MenuIcon.PartyHat);
                Add("JOIN PARTY", Teal, () => Show(Screen.Join), MenuIcon.Arrow);
                Add("FRIENDS", Pink, () => Show(Screen.Friends), MenuIcon.Chat);
                Add("SHOP", Gold, () => Show(Screen.Shop), MenuIcon.Key);
                Add("SETTINGS", Grey, () => Show(Screen.Settings), MenuIcon.Signal);
                Add("QUIT", Red, Application.Quit, MenuIcon.Cross);
                break;

            case Screen.Join:
                Add("JOIN WITH CODE", Teal, () => Lobby.I.JoinOnline(), MenuIcon.Key);
                Add("JOIN BY IP", Green, () => Lobby.I.JoinIp(), MenuIcon.Signal);
                Add("HOST LAN PARTY", Purple, () => Lobby.I.HostIp(), MenuIcon.PartyHat);
                Add("BACK", Grey, () => Show(Screen.Main), MenuIcon.ArrowBack);
                break;

            case Screen.Public:
                Add("CREATE PUBLIC", Green, () => Lobby.I.HostOnline(true), MenuIcon.PartyHat);
                Add("REFRESH", Teal, () => OnlineServices.I.RefreshLobbies(), MenuIcon.Arrow);
                Add("BACK", Grey, () => Show(Screen.Main), MenuIcon.ArrowBack);
                // Opening the list starts a refresh at once and sets the 12-second timer that
                // `Update` uses for later refreshes.
                OnlineServices.I.RefreshLobbies();
                lobbyRefreshAt = Time.time + 12f;
                break;

            case Screen.Friends:
                Add("REFRESH", Teal, () => OnlineServices.I.RefreshFriends(), MenuIcon.Arrow);
                Add("BACK", Grey, () => Show(Screen.Main), MenuIcon.ArrowBack);
                // Opening Friends starts the friend service; `DrawFriends` shows `FriendStatus`
                // until `FriendsReady` turns true.
                OnlineServices.I.InitFriends();
                break;

            case Screen.Shop:
            case Screen.Settings:
            case Screen.Credits:
                Add("BACK", Grey, () => Show(Screen.Main), MenuIcon.ArrowBack);
                break;

            case Screen.Modes:
                Add("BRAWL", Red, () => PartyManager.I.StartMode(PartyState.Brawl), MenuIcon.Fire);
                Add("HOT POTION", Orange, () => PartyManager.I.StartMode(PartyState.HotPotion), MenuIcon.Potion);
                Add("KING OF THE HILL", Grey, () => Demo.Locked("King of the Hill"), MenuIcon.Key);
                Add("KNOCK-OFF", Grey, () => Demo.Locked("Knock-Off"), MenuIcon.Key);
                Add("SHRINKING CIRCLE", Grey, () => Demo.Locked("Shrinking Circle"), MenuIcon.Key);
                Add("WIZARD SOCCER", Blurple, () => PartyManager.I.StartMode(PartyState.Soccer), MenuIcon.Arrow);
                Add("WILD LANDS", Grey, () => Demo.Locked("The Wild Lands"), MenuIcon.Key);
                Add("BACK", Grey, () => Show(Screen.Lobby), MenuIcon.ArrowBack);
                break;

            case Screen.Lobby:
                // Only the host gets mode picking and bot control; every player gets copy code,
                // the chat link and leave, and the leave label follows the same host flag.
                if (host)
                {
                    Add("PICK A GAME", Red, () => Show(Screen.Modes), MenuIcon.Fire);
                    Add("ADD BOT", Green, () => PartyManager.I.AddBot(), MenuIcon.PartyHat);
                    Add("REMOVE BOT", Orange, () => PartyManager.I.RemoveBot(), MenuIcon.Cross);
                }
                // A LAN party has no join code, so the copy button is left out there.
                if (!string.IsNullOrEmpty(Lobby.JoinCode))
                    Add("COPY CODE", Teal, () => {
                        GUIUtility.systemCopyBuffer = Lobby.JoinCode;
                        Lobby.I.Status = "Code copied!";
                    }, MenuIcon.Copy);
                Add("DISCORD", Blurple, Lobby.OpenDiscord, MenuIcon.Chat);
                Add(host ? "END PARTY" : "LEAVE PARTY", Grey, () => Lobby.I.Leave(), MenuIcon.Cross);
                break;
        }

        // stack the buttons down from the anchor, compacting a crowded screen
        bool dense = buttons.Count > 6;
        // More than six buttons switches to the compact layout. Main has nine and Modes eight, so
        // they use it. For example, the ninth Main button lands 8 × 0.6 = 4.8 units below an
        // origin raised 0.1 and moved 0.25 right, at 0.84 scale. Join has four buttons and keeps
        // the 0.74 spacing.
        float gap = dense ? 0.6f : 0.74f;
        var origin = buttonAnchor.position + Vector3.up * (dense ? 0.1f : 0f)
                     + buttonAnchor.right * (dense ? 0.25f : 0f);
        for (int i = 0; i < buttons.Count; i++)
        {
            // This overrides the position `Add` gave each button, so the final layout is decided
            // here after all buttons exist.
            buttons[i].transform.position = origin + Vector3.down * gap * i;
            if (dense) buttons[i].transform.localScale = Vector3.one * 0.84f;
        }

        // The actors are hidden on screens that need the stage or the view for something else: the
        // lobby, a running match, the shop preview and mode picking.
        if (actors != null) actors.gameObject.SetActive(s != Screen.Lobby && s != Screen.Hidden
                        && s != Screen.Shop && s != Screen.Modes);
        // Leaving the shop drops the preview and clears `previewCode`, so coming back always
        // builds a fresh one.
        if (preview != null && s != Screen.Shop) { Destroy(preview.gameObject); preview = null; previewCode = ""; }
    }

    /// <summary>
    /// Creates one 3D button with a fixed width of 2.8 and appends it. The position here is
    /// provisional, because `Show` repositions every button after the switch. The button is
    /// parented to this menu, so `Show` must destroy it when the screen changes.
    /// </summary>
    void Add(string label, Color color, System.Action action, MenuIcon icon = MenuIcon.None)
    {
        Vector3 pos = buttonAnchor.position + Vector3.down * 0.74f * buttons.Count;
        buttons.Add(MenuButton3D.Create(transform, pos, buttonAnchor.rotation, label, color, action, icon, 2.8f));
    }

    /// <summary>
    /// Per-frame driver. It syncs the screen to the network state, saves the profile at most every
    /// 2 seconds, advances any scripted test run, refreshes the public list on its timer, updates
    /// the shop preview and party sign, and then resolves mouse and pad hover. The test runs come
    /// after `Show(Wanted())`, so a screen a test opens is only kept if `Wanted` accepts it, which
    /// it does for off-screens while not connected.
    /// </summary>
    void Update()
    {
        Show(Wanted());
        // `saveAt` starts at 0, so the first save check happens on the first frame and then every
        // 2 seconds.
        if (Time.time > saveAt) { saveAt = Time.time + 2f; Profile.SaveIfNeeded(false); }
        if (Lobby.MenuTour) Tour();
        if (Lobby.PublicJoinTest) PublicJoinTest();
        if (Lobby.SkinLineup) SkinLineupTest();

        var mcam = MenuCamera.Instance;
        // Hover and pad input need the menu camera to be active; during a match (Hidden) both are
        // skipped.
        bool visible = screen != Screen.Hidden && mcam != null && mcam.gameObject.activeInHierarchy;

        if (screen == Screen.Public && Time.time > lobbyRefreshAt)
        {
            lobbyRefreshAt = Time.time + 12f;
            OnlineServices.I.RefreshLobbies();
        }
        if (screen == Screen.Shop) UpdatePreview();

        // the sign names the party you are in and how full it is - so a
        // tester knows whether friends can actually join them.
        if (signText != null)
        {
            if (screen == Screen.Lobby || screen == Screen.Modes)
            {
                // Counts spawned fighters only, so combatants that are not fighters are left out;
                // the limit shown is a fixed 8, giving text such as "3 / 8 wizards".
                int fighters = 0;
                foreach (var c in Combatant.All) if (c.IsFighter && c.IsSpawned) fighters++;
                // No join code means a LAN/IP party; otherwise the label depends on whether the
                // online service reports a public lobby, followed by the code.
                string top = string.IsNullOrEmpty(Lobby.JoinCode) ? "LAN PARTY"
                    : (OnlineServices.I != null && OnlineServices.I.HasPublicLobby
                        ? "PUBLIC PARTY:  " : "PARTY CODE:  ") + Lobby.JoinCode;
                signText.text = top + "\n" + fighters + " / " + 8
                    + " wizards";
            }
            else signText.text = "";
        }

        // hover the wobbly buttons; the title wobbles as you pass it
        MenuButton3D over = null;
        // Skipped while the mouse is over an IMGUI panel, so clicking a panel button does not also
        // press a 3D button behind it.
        if (visible && mcam.Cam != null && !MouseOverPanel())
        {
            var ray = mcam.Cam.ScreenPointToRay(Input.mousePosition);
            float best = float.MaxValue;
            // `RaycastAll` returns hits in no set order, so the loop keeps the closest button by
            // distance. Trigger colliders are included. Every title letter along the ray is poked,
            // not just the nearest one.
            foreach (var hit in Physics.RaycastAll(ray, 60f, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                var btn = hit.collider.GetComponent<MenuButton3D>();
                if (btn != null && hit.distance < best) { best = hit.distance; over = btn; }
                if (hit.collider.transform.parent != null && hit.collider.transform.parent.GetComponent<WobbleTitle>() != null)
                    title.Poke(hit.collider.transform);
            }
        }
        // Hover highlighting changes only on a real change of target, so `SetHover` is called once
        // per enter and once per exit.
        if (hovered != over)
        {
            if (hovered != null) hovered.SetHover(false);
            hovered = over;
            if (hovered != null) hovered.SetHover(true);
        }
        // A press acts only on the frame the left button goes down, on the button under the cursor
        // in that same frame.
        if (over != null && Input.GetMouseButtonDown(0))
        {
            // don't double-press while an online call is in flight
            if (Lobby.I == null || !Lobby.I.Busy) over.Click();
        }

        if (visible) PadNavigation(mcam.Cam);
    }

    // The wobbly buttons work from a controller too: the pad moves the cursor
    // onto a button, so hovering and clicking behave just like the mouse.
    void PadNavigation(Camera cam)
    {
        // Does nothing unless the pad is the active input, there is a camera, and the screen has
        // buttons to move between.
        if (!Pad.UsingPad || cam == null || buttons.Count == 0) return;
        // Back returns to Main only from screens opened from Main, and only when no text field has
        // keyboard focus, so Back does not leave a screen while the player is typing.
        if (Pad.BackDown && OffScreen(screen) && GUIUtility.keyboardControl == 0)
        {
            Show(Screen.Main);
            padIndex = -1;
            return;
        }
        // Down wins if both are pressed on the same frame; with neither pressed nothing moves.
        int step = Pad.DownDown ? 1 : Pad.UpDown ? -1 : 0;
        if (step == 0) return;
        // With no valid selection: if the mouse already hovers a button, selection starts there
        // and the step is applied (hovering button 3 and pressing down selects 4). Otherwise the
        // first press only selects the top button. An index left over from a longer button list
        // also lands here.
        if (padIndex < 0 || padIndex >= buttons.Count)
        {
            padIndex = 0;
            if (hovered != null) padIndex = Mathf.Max(0, buttons.IndexOf(hovered));
            else step = 0;   // first press just finds the top button
        }
        // Clamping rather than wrapping makes the top and bottom buttons stops; with 4 buttons,
        // pressing down from index 3 stays at 3.
        padIndex = Mathf.Clamp(padIndex + step, 0, buttons.Count - 1);
        var b = buttons[padIndex];
        if (b == null) return;
        var sp = cam.WorldToScreenPoint(b.transform.position);
        // Selection works by moving the cursor to the button's screen point, so the raycast hover
        // and click code above handle the rest.
        Pad.PointAt(new Vector2(sp.x, sp.y));
        SoundFX.Play2D(SoundFX.Plop, 0.2f);
    }

    // ?skinlineup= : every skin in a row, half of them at a time, and each
    // half screenshotted. Handy for spotting a beard skin that clips the robes.
    void SkinLineupTest()
    {
        // Runs one step every 2 seconds from 4 s after start: step 0 at 4 s, 1 at 6 s, 2 at 8 s, 3
        // at 10 s and 4 at 12 s, then stops once `lineupStep` passes 4.
        if (lineupStep > 4 || Time.time < 4f + lineupStep * 2f) return;
        // Rounding up puts the odd skin in the first half; with 9 skins, `per` is 5, so the first
        // shot holds skins 0–4 and the second skins 5–8.
        int per = (Cosmetics.Skins.Length + 1) / 2;          // split in two screenshots
        if (lineupStep == 0 || lineupStep == 2)
        {
            // Building the second half destroys the first lineup, so each screenshot shows only
            // its own half.
            if (lineup != null) Destroy(lineup.gameObject);
            actors.gameObject.SetActive(false);
            lineup = new GameObject("Lineup").transform;
            int lo = lineupStep == 0 ? 0 : per;
            int hi = lineupStep == 0 ? per : Cosmetics.Skins.Length;
            for (int i = lo; i < hi; i++)
            {
                var holder = new GameObject("Skin" + i).transform;
                holder.SetParent(lineup, false);
                // Each dummy is spaced 1.25 units apart in x from -4.6, and every other one is set
                // 0.5 further along z so neighbours don't overlap.
                holder.position = stage + new Vector3(-4.6f + (i - lo) * 1.25f, 0.4f,
                                     -1.2f + ((i - lo) % 2) * 0.5f);
                // Each dummy turns 6 degrees more than the one before; the fourth (k = 3) faces
                // exactly 180 degrees.
                holder.rotation = Quaternion.Euler(0, 180f + (i - lo - 3) * 6f, 0f);
                holder.localScale = Vector3.one * 1.15f;
                // Robe and hat stay fixed so that only the skin differs between dummies.
                var look = new WizardLook { skin = i, robe = 2, hat = 0 };
                CrazyWizard.Build(holder, look, 30 + i);
            }
            foreach (var b in buttons) if (b != null) b.gameObject.SetActive(false);
            title.gameObject.SetActive(false);
        }
        // Screenshots are taken one step (2 seconds) after each half is built, so the dummies have
        // had time to appear before the shot.
        if (lineupStep == 1) Lobby.I.ShotPublic("skins_1");
        if (lineupStep == 3) Lobby.I.ShotPublic("skins_2");
        if (lineupStep == 4) Lobby.I.QuitSoon();
        lineupStep++;
    }

    // ---------- friends + public lobbies, proved end to end ----------

    // ?publicjoin : open Public games, shoot the listing, JOIN the first lobby
    // and shoot the game the host was playing.
    int pjStep;
    /// <summary>
    /// Time the next timed step of `PublicJoinTest` waits for; it is reused for the 1-second pause
    /// before joining and the 14-second wait after it.
    /// </summary>
    float joinAt;

    /// <summary>
    /// Step machine in `pjStep`. At 5 s it opens Public. From 9 s, once no refresh is running, it
    /// shoots the list if there is a lobby, or else asks for a new refresh, and gives up and quits
    /// after 40 s. A second later it joins the first lobby by code, and 14 s after that it logs the
    /// connection state and quits. Setting `pjStep` to 9 ends the run, because no branch matches 9.
    /// </summary>
    void PublicJoinTest()
    {
        var o = OnlineServices.I;
        if (pjStep == 0 && Time.time > 5f) { Show(Screen.Public); pjStep = 1; return; }
        if (pjStep == 1 && Time.time > 9f && !o.Refreshing)
        {
            if (o.Lobbies.Count > 0)
            {
                Lobby.I.ShotPublic("public_list");
                Debug.Log("AUTOTEST public lobbies " + o.Lobbies.Count + " first " + o.Lobbies[0].name);
                pjStep = 2; joinAt = Time.time + 1f;
            }
            else if (Time.time > 40f) { Debug.Log("AUTOTEST public lobbies none"); Lobby.I.QuitSoon(); pjStep = 9; }
            else o.RefreshLobbies();
            return;
        }
        // Joins `o.Lobbies[0]` as it stands at this moment, which is read again rather than kept
        // from the time of the screenshot.
        if (pjStep == 2 && Time.time > joinAt) { Lobby.I.JoinWithCode(o.Lobbies[0].code); pjStep = 3; joinAt = Time.time + 14f; }
        else if (pjStep == 3 && Time.time > joinAt)
        {
            Lobby.I.ShotPublic("public_joined");
            Debug.Log("AUTOTEST public joined connected=" + Lobby.I.Connected + " players=" + Combatant.All.Count);
            Lobby.I.QuitSoon(); pjStep = 9;
        }
    }

    // menu tour : walk every menu screen and shoot it.
    int tourStep;

    /// <summary>
    /// Each index into `at` is the time in seconds at which that step fires, and only one step runs
    /// per frame. Step 6 at 13 s matches no case, so it just advances and leaves the public screen
    /// up from 12 s until its shot at 16 s. The last step shoots the credits and asks to quit.
    /// </summary>
    void Tour()
    {
        float[] at = { 6f, 7f, 9f, 10f, 10.5f, 12f, 13f, 16f, 17f, 20f, 21f, 22f, 23f, 24f };
        if (tourStep >= at.Length || Time.time < at[tourStep]) return;
        switch (tourStep)
        {
            case 0: Lobby.I.ShotPublic("menu_main"); break;
            // `Show` does not touch `shopTab`, so the tour resets it itself to start on Skins.
            case 1: Show(Screen.Shop); shopTab = 0; break;
            case 2: Lobby.I.ShotPublic("menu_shop"); break;
            // Index 7 of `Tabs` is "Titles", which `DrawShop` sends to `DrawTitles`.
            case 3: shopTab = 7; break;                    // titles
            case 4: Lobby.I.ShotPublic("menu_shop_titles"); break;
            case 5: Show(Screen.Public); break;
            case 7: Lobby.I.ShotPublic("menu_public"); break;
            case 8: Show(Screen.Friends); break;
            case 9: Lobby.I.ShotPublic("menu_friends"); break;
            case 10: Show(Screen.Settings); break;
            case 11: Lobby.I.ShotPublic("menu_settings"); break;
            case 12: Show(Screen.Credits); break;
            case 13: Lobby.I.ShotPublic("menu_credits"); Lobby.I.QuitSoon(); break;
        }
        tourStep++;
    }

    /// <summary>
    /// Next time `Update` calls `Profile.SaveIfNeeded(false)`.
    /// </summary>
    float saveAt;
    int lineupStep;
    Transform lineup;

    /// <summary>
    /// On quit the save is called with true, unlike the timed saves in `Update`, which pass false.
    /// </summary>
    void OnApplicationQuit() { Profile.SaveIfNeeded(true); }

    /// <summary>
    /// Keeps the rotating shop wizard in step with the look to show: the hovered try-on if there is
    /// one, or else the saved look. It is rebuilt only when that encoded look changes, and it keeps
    /// its current rotation, so it carries on spinning where it was. A try-on rebuild plays a
    /// cheer. It turns at 25 degrees per second, one full turn in 14.4 seconds.
    /// </summary>
    void UpdatePreview()
    {
        string look = tryOnCode ?? Profile.Data.look;
        if (preview == null || look != previewCode)
        {
            var keepRot = preview != null ? preview.rotation : Quaternion.Euler(0, 180f, 0);
            if (preview != null) Destroy(preview.gameObject);
            preview = new GameObject("ShopPreview").transform;
            preview.SetParent(transform, false);
            // The +0.4 in y cancels the stage's -0.4 offset, so the preview stands at the height
            // of the first NPC spot.
            preview.position = stage + new Vector3(0.9f, 0.4f, -2.4f);
            preview.rotation = keepRot;
            preview.localScale = Vector3.one * 1.35f;
            var wiz = CrazyWizard.Build(preview, WizardLook.Decode(look), 7);
            wiz.SetHeld(100);
            previewCode = look;
            if (tryOnCode != null) wiz.Play(WizardAnim.Cheer);
        }
        preview.Rotate(0, Time.deltaTime * 25f, 0);
    }

    /// <summary>
    /// Panel rects drawn in the last GUI pass, in GUI coordinates; cleared on each Layout event and
    /// read by `Update` through `MouseOverPanel`.
    /// </summary>
    readonly List<Rect> panels = new List<Rect>();
    bool MouseOverPanel()
    {
        // `Input.mousePosition` has y counted up from the bottom, while GUI rects count down from
        // the top; at a height of 1080, mouse y 100 becomes GUI y 980.
        var m = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
        foreach (var r in panels) if (r.Contains(m)) return true;
        return false;
    }
    /// <summary>
    /// Draws a panel and records it, so the 3D hover code ignores the mouse over it.
    /// </summary>
    Rect Panel(Rect r) { UI.Panel(r); panels.Add(r); return r; }

    /// <summary>
    /// Static styles built once on first use, after `UI.Init()` has run in `OnGUI`.
    /// </summary>
    static GUIStyle field, rowName, rowSmall, smallBtn, tabOn, tabOff, head;
    void Styles()
    {
        // `field` is set first and works as the built-once flag for all the other styles.
        if (field != null) return;
        field = UI.Field;
        rowName = new GUIStyle(UI.Body) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
        rowSmall = new GUIStyle(UI.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
        smallBtn = new GUIStyle(UI.Button) { fontSize = 15 };
        tabOff = UI.Tab;
        tabOn = UI.TabOn;
        head = new GUIStyle(UI.Title) { fontSize = 28, alignment = TextAnchor.MiddleLeft };
    }

    bool introSkipped;

    /// <summary>
    /// Draws the GUI layer for the current screen: name and profile cards on Main, code/IP fields
    /// on Join, the central list panels, settings, credits, the intro curtain, and the status line.
    /// Unity calls it several times per frame (Layout, Repaint, input), so `panels` is cleared only
    /// on Layout and then refilled by that frame's passes.
    /// </summary>
    void OnGUI()
    {
        var l = Lobby.I;
        if (Event.current.type == EventType.Layout) panels.Clear();
        // The clear above comes before this return, so on the Hidden screen `panels` ends up
        // empty.
        if (l == null || screen == Screen.Hidden) return;
        UI.Init();
        Styles();
        float W = UnityEngine.Screen.width, H = UnityEngine.Screen.height;

        if (screen == Screen.Main)
        {
            var card = Panel(new Rect(24, H - 112, 320, 88));
            GUI.Label(new Rect(card.x + 16, card.y + 10, 280, 20), "YOUR WIZARD NAME", UI.Small);
            // The name is limited to 24 characters and written straight into `Lobby.NameInput` on
            // every GUI pass.
            l.NameInput = GUI.TextField(new Rect(card.x + 16, card.y + 34, 288, 36), l.NameInput, 24, field);
            // The profile card sits 12 pixels above the 112-pixel name card at the bottom-left.
            DrawProfileCard(new Rect(24, H - 112 - 12 - 196, 320, 196));
        }
        if (screen == Screen.Join)
        {
            var card = Panel(new Rect(24, H * 0.5f - 90, 340, 190));
            GUI.Label(new Rect(card.x + 16, card.y + 12, 300, 20), "PARTY CODE (from your friend)", UI.Small);
            // The code is upper-cased before it is shown and edited, so what is stored is always
            // upper case, and it is limited to 8 characters.
            l.CodeInput = GUI.TextField(new Rect(card.x + 16, card.y + 36, 308, 40), l.CodeInput.ToUpperInvariant(), 8, field);
            GUI.Label(new Rect(card.x + 16, card.y + 96, 300, 20), "OR IP ADDRESS (same Wi-Fi)", UI.Small);
            l.IpInput = GUI.TextField(new Rect(card.x + 16, card.y + 120, 308, 40), l.IpInput, 64, field);
        }
        var central = new Rect(24, 96, Mathf.Min(620, W * 0.55f), H - 96 - 90);
        if (screen == Screen.Public) DrawPublic(central);
        if (screen == Screen.Friends) DrawFriends(central);
        if (screen == Screen.Shop) DrawShop(new Rect(24, 80, Mathf.Min(600, W * 0.5f), H - 80 - 80));
        if (screen == Screen.Settings)
        {
            // Settings draws its own panel, so the rect is only recorded here to block 3D hover
            // under it.
            var r = new Rect(24, 90, Mathf.Min(620, W * 0.55f), Mathf.Min(640, H - 90 - 70));
            panels.Add(r);
            GameSettings.Draw(r);
        }
        if (screen == Screen.Credits)
            DrawCredits(new Rect(24, 96, Mathf.Min(620, W * 0.55f), Mathf.Min(560, H - 96 - 90)));

        // ---- footer: version + where to find us ----
        if (screen == Screen.Main)
        {
            var foot = new Rect(W - 24 - 300, H - 54, 300, 36);
            panels.Add(foot);
            if (GUI.Button(new Rect(foot.x, foot.y, 145, 36), "Discord", UI.Button)) Lobby.OpenDiscord();
            if (GUI.Button(new Rect(foot.x + 155, foot.y, 145, 36), "Credits", UI.Button)) Show(Screen.Credits);
            var ver = new GUIStyle(UI.Small) { alignment = TextAnchor.LowerRight };
            ver.normal.textColor = new Color(1, 1, 1, 0.45f);
            GUI.Label(new Rect(W - 24 - 300, H - 76, 300, 18), "Wobble Wizards  v" + Application.version + "  DEMO", ver);
        }

        // Drawn after the screen content, and `DrawIntro` sets a depth of -100, so the curtain
        // covers it.
        DrawIntro(W, H);

        // skin-lineup test: name each dummy above their head
        if (lineup != null) DrawLineupNames(W, H);

        // party status + mode select
        if (screen == Screen.Lobby || screen == Screen.Modes)
        {
            bool host = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
            var hint = new GUIStyle(UI.Center) { fontSize = 18 };
            UI.ShadowLabel(new Rect(0, H - 60, W, 30), host
                ? "You are the party leader - pick a game on the right!"
                : "Waiting for the party leader to pick a game ...", hint);
        }

        // While connected and not playing, the status line (or "Connecting ...") sits in the
        // bottom strip. When not connected, a non-empty status is shown in a warm warning colour,
        // moved right of the name card. On the Lobby screen the status goes above the leader hint,
        // at H-90.
        if (l.Connected && !l.Playing)
        {
            UI.ShadowLabel(new Rect(0, H - 60, W, 30), l.Status.Length > 0 ? l.Status : "Connecting ...", UI.Center);
        }
        else if (l.Status.Length > 0 && screen != Screen.Lobby)
        {
            var warn = new GUIStyle(UI.Center) { fontSize = 16 };
            warn.normal.textColor = new Color(1, 0.85f, 0.55f);
            UI.ShadowLabel(new Rect(360, H - 60, W - 380, 30), l.Status, warn);
        }
        else if (l.Status.Length > 0 && screen == Screen.Lobby)
        {
            UI.ShadowLabel(new Rect(0, H - 90, W, 26), l.Status, UI.Center);
        }
    }

    /// <summary>
    /// Labels each lineup dummy with its skin name, coloured by rarity, 2.9 units above its holder.
    /// The holder names are "Skin" plus the index, so `Substring(4)` gives back the index into
    /// `Cosmetics.Skins`.
    /// </summary>
    void DrawLineupNames(float W, float H)
    {
        var cam = MenuCamera.Instance != null ? MenuCamera.Instance.Cam : null;
        if (cam == null) return;
        foreach (Transform h in lineup)
        {
            int idx = int.Parse(h.name.Substring(4));
            // `WorldToScreenPoint` counts y up from the bottom, so the label's y is flipped with
            // `H - sp.y`.
            var sp = cam.WorldToScreenPoint(h.position + Vector3.up * 2.9f);
            var skin = Cosmetics.Skins[idx];
            var st = new GUIStyle(UI.Center) { fontSize = 15 };
            st.normal.textColor = Cosmetics.RarityColors[skin.rarity];
            UI.ShadowLabel(new Rect(sp.x - 80, H - sp.y - 12f, 160, 24), skin.name, st);
        }
    }

    // The curtain: "WOBBLE WIZARDS" GROWS out of nothing with an overshoot,
    // then fades into the menu. Any click or key skips it.
    void DrawIntro(float W, float H)
    {
        float t = Time.time;
        // The curtain is tied to time since the game started, not since the menu opened, and ends
        // at 3.4 s. It is skipped for good once dismissed and never shown during the tour or the
        // public-join run.
        if (introSkipped || t > 3.4f || Lobby.MenuTour || Lobby.PublicJoinTest) return;
        var ev = Event.current;
        if (ev.type == EventType.MouseDown || (ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None))
        {
            introSkipped = true;
            return;
        }
        // Opacity stays at 1 until 2.5 s, then falls to 0 at 3.4 s; at 3.0 s it is (3.4 − 3.0) /
        // 0.9 ≈ 0.44.
        float a = Mathf.Clamp01((3.4f - t) / 0.9f);       // fade out near the end
        GUI.depth = -100;
        UI.Fill(new Rect(0, 0, W, H), new Color(0.05f, 0.03f, 0.1f, a));
        // `g` goes from 0 to 1 between 0.3 s and 0.7 s.
        float g = Mathf.Clamp01((t - 0.3f) * 2.5f);       // grow in
        // Dividing by sin(0.75π) makes the curve end at 1 but peak above it: at g ≈ 0.667,
        // sin(0.5π) / 0.707 ≈ 1.41, so the title overshoots to about 141% size before settling.
        float back = g < 1f ? Mathf.Sin(g * Mathf.PI * 0.75f) / Mathf.Sin(Mathf.PI * 0.75f) : 1f;
        // The base size follows the smaller of the width and 1.6 × the height; at 1920×1080 that
        // is min(1920, 1728) × 0.085 ≈ 147 pt. `Max(1, …)` keeps the size above zero while `back`
        // is near 0.
        var titleStyle = new GUIStyle(UI.CenterBig) { fontSize = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(W, H * 1.6f) * 0.085f * back)) };
        titleStyle.normal.textColor = new Color(1f, 0.82f, 0.3f, a * g);
        UI.ShadowLabel(new Rect(0, H * 0.38f, W, H * 0.16f), "WOBBLE WIZARDS", titleStyle);
        var tag = new GUIStyle(UI.Center) { fontSize = Mathf.RoundToInt(Mathf.Min(W, H * 1.6f) * 0.022f) };
        // The tagline fades in from 1.0 s to 1.5 s and also fades out with the curtain.
        tag.normal.textColor = new Color(0.9f, 0.85f, 1f, a * Mathf.Clamp01((t - 1.0f) * 2f));
        GUI.Label(new Rect(0, H * 0.54f, W, 40), "brew it  -  throw it  -  wobble", tag);
    }

    Vector2 scroll;

    public const string CreditsName = "The Wobble Wizards team";

    /// <summary>A full credits screen: design, testers, fonts, engine, support.</summary>
    void DrawCredits(Rect r)
    {
        // The credits are plain text sections stacked down a single panel.
        Panel(r);
        float x = r.x + 22, w = r.width - 44, y = r.y + 14;
        GUI.Label(new Rect(x, y, w, 34), "CREDITS", head);
        y += 48;
        var body = new GUIStyle(UI.Body) { fontSize = 16, wordWrap = true, alignment = TextAnchor.UpperLeft };
        var gold = new GUIStyle(UI.Title) { fontSize = 19, alignment = TextAnchor.MiddleLeft };
        gold.normal.textColor = UI.Gold;
        // The local function captures `x`, `w` and `y`; each call draws a heading and a body of
        // the given height, then moves the shared `y` down by 28 + height + 10.
        void Section(string title, string text, float hh)
        {
            GUI.Label(new Rect(x, y, w, 26), title, gold);
            y += 28;
            GUI.Label(new Rect(x, y, w, hh), text, body);
            y += hh + 10;
        }
        Section("Game design & development", CreditsName, 24);
        Section("Testers", "The Moonbrook community and everyone on the Wobble Wizards Discord", 44);
        Section("Font & sounds", "Lilita One by Juan Montoreano (SIL OFL 1.1)  -  Sound effects by Kenney.nl (CC0)", 24);
        Section("Engine", "Made with Unity  -  Netcode for GameObjects, Unity Relay, Lobby & Friends", 44);
        Section("Support", "support@potionparty.example  -  potionparty.example  -  or report bugs on our Discord", 44);
        Section("Thank you!", "for playing. Now go throw a potion at someone.", 24);
    }

    // The wizard's progress card: his level, league and today's orders.

    void DrawProfileCard(Rect r)
    {
        // Lays out, top to bottom: level with league and rating on the same line, the XP bar,
        // currencies and streak, one line per daily quest, and the weekly quest if there is one.
        Panel(r);
        var d = Profile.Data;
        float px = r.x + 16, py = r.y + 10, pw = r.width - 32;
        var lvl = new GUIStyle(UI.Title) { fontSize = 22, alignment = TextAnchor.MiddleLeft };
        GUI.Label(new Rect(px, py, pw, 28), "Level " + d.level, lvl);
        var eloStyle = new GUIStyle(UI.BodyRight) { fontSize = 16 };
        eloStyle.normal.textColor = Profile.LeagueColor(d.elo);
        GUI.Label(new Rect(px, py + 2, pw, 24), Profile.League(d.elo) + "  " + d.elo, eloStyle);
        py += 30;
        // The fill is the XP so far over the XP needed for the current level; the cast to float
        // keeps the division from being done in integers.
        UI.Bar(new Rect(px, py, pw, 14), (float)d.xp / Profile.XpForLevel(d.level),
            new Color(0.5f, 0.8f, 1f), d.xp + " / " + Profile.XpForLevel(d.level) + " XP");
        py += 22;
        // The streak is counted in days, with "day" only for exactly 1.
        GUI.Label(new Rect(px, py, pw, 22), d.gold + " gold     " + d.dust + " star dust     streak "
                  + d.streak + (d.streak == 1 ? " day" : " days"), UI.Small);
        py += 24;
        foreach (var q in d.daily)
        {
            DrawQuestLine(new Rect(px, py, pw, 20), q);
            py += 21;
        }
        if (d.weekly != null) DrawQuestLine(new Rect(px, py, pw, 20), d.weekly, true);
    }

    void DrawQuestLine(Rect r, QuestState q, bool weekly = false)
    {
        var st = new GUIStyle(rowSmall);
        // Done quests show green whether daily or weekly; an open weekly quest gets amber and a
        // "[week]" tag.
        st.normal.textColor = q.done ? new Color(0.5f, 0.95f, 0.5f)
                            : weekly ? new Color(1f, 0.8f, 0.45f) : new Color(0.9f, 0.88f, 0.95f);
        // Progress is capped at the target, so 7 of 5 shows as "5/5".
        GUI.Label(r, (q.done ? "[done] " : weekly ? "[week] " : "") + q.text + "  "
                     + Mathf.Min(q.progress, q.target) + "/" + q.target, st);
    }

    /// <summary>
    /// Lists public lobbies as 50-pixel rows in a scroll view; the status line reads "Searching
    /// ..." while a refresh is running.
    /// </summary>
    void DrawPublic(Rect r)
    {
        Panel(r);
        var o = OnlineServices.I;
        float x = r.x + 18, w = r.width - 36, y = r.y + 12;
        GUI.Label(new Rect(x, y, w, 34), "PUBLIC LOBBIES", head);
        y += 38;
        GUI.Label(new Rect(x, y, w, 20), o.Refreshing ? "Searching ..." : o.LobbyStatus, UI.Small);
        y += 28;
        var list = new Rect(x, y, w, r.yMax - y - 12);
        float row = 50f;
        // The content is at least as tall as the view, so a short list doesn't scroll; 20 pixels
        // are left for the scrollbar.
        scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, w - 20, Mathf.Max(list.height, o.Lobbies.Count * row)));
        for (int i = 0; i < o.Lobbies.Count; i++)
        {
            var e = o.Lobbies[i];
            var rr = new Rect(0, i * row, w - 20, row - 6);
            UI.Row(rr, new Color(1, 1, 1, i % 2 == 0 ? 0.06f : 0.03f));
            GUI.Label(new Rect(10, rr.y + 2, rr.width - 150, 24), e.name, rowName);
            GUI.Label(new Rect(10, rr.y + 24, rr.width - 150, 18), e.mode + "   -   " + e.players + " / " + e.max + " wizards", rowSmall);
            // JOIN is disabled while an online call is running or the lobby is full, and
            // `GUI.enabled` is restored after each row so the next widgets are not greyed out.
            GUI.enabled = !Lobby.I.Busy && e.players < e.max;
            if (GUI.Button(new Rect(rr.xMax - 120, rr.y + 6, 110, 32), "JOIN", smallBtn))
                Lobby.I.JoinWithCode(e.code);
            GUI.enabled = true;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Before the friend service is ready, only its status text is shown. After that come your own
    /// friend name with a copy button, an add-friend box, the status line, and a scrolling list
    /// with actions that depend on the request state.
    /// </summary>
    void DrawFriends(Rect r)
    {
        Panel(r);
        var o = OnlineServices.I;
        float x = r.x + 18, w = r.width - 36, y = r.y + 12;
        GUI.Label(new Rect(x, y, w, 34), "FRIENDS", head);
        y += 40;
        if (!o.FriendsReady)
        {
            GUI.Label(new Rect(x, y, w, 60), string.IsNullOrEmpty(o.FriendStatus) ? "Connecting ..." : o.FriendStatus,
                new GUIStyle(UI.Body) { wordWrap = true });
            return;
        }
        GUI.Label(new Rect(x, y, w, 20), "YOUR FRIEND NAME (give it to your friends)", UI.Small);
        y += 22;
        GUI.Label(new Rect(x, y, w - 110, 30), o.MyFriendName, new GUIStyle(rowName) { fontSize = 22 });
        if (GUI.Button(new Rect(x + w - 100, y, 100, 30), "COPY", smallBtn)) { GUIUtility.systemCopyBuffer = o.MyFriendName; o.FriendStatus = "Copied " + o.MyFriendName; }
        y += 40;
        GUI.Label(new Rect(x, y, w, 20), "ADD A FRIEND (like Merlin#1234)", UI.Small);
        y += 22;
        friendInput = GUI.TextField(new Rect(x, y, w - 150, 36), friendInput, 60, field);
        // The input box is cleared as soon as the request is handed to `AddFriend`.
        if (GUI.Button(new Rect(x + w - 140, y, 140, 36), "ADD FRIEND", smallBtn)) { o.AddFriend(friendInput); friendInput = ""; }
        y += 42;
        var warn = new GUIStyle(UI.Small);
        warn.normal.textColor = new Color(1, 0.85f, 0.55f);
        GUI.Label(new Rect(x, y, w, 20), o.FriendStatus, warn);
        y += 26;
        var list = new Rect(x, y, w, r.yMax - y - 12);
        float row = 50f;
        if (o.Friends.Count == 0)
            GUI.Label(new Rect(x, y, w, 40), "No friends yet - add someone with their friend name!", UI.Small);
        scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, w - 20, Mathf.Max(list.height, o.Friends.Count * row)));
        for (int i = 0; i < o.Friends.Count; i++)
        {
            var f = o.Friends[i];
            var rr = new Rect(0, i * row, w - 20, row - 6);
            UI.Row(rr, new Color(1, 1, 1, i % 2 == 0 ? 0.06f : 0.03f));
            // Status dot: green when online, amber for an incoming request, grey for anything
            // else.
            UI.Fill(new Rect(rr.x + 8, rr.y + 16, 12, 12),
                f.online ? new Color(0.4f, 0.95f, 0.45f) : (f.incoming ? new Color(1f, 0.8f, 0.3f) : new Color(0.5f, 0.5f, 0.55f)));
            GUI.Label(new Rect(28, rr.y + 2, rr.width - 260, 24), f.name, rowName);
            GUI.Label(new Rect(28, rr.y + 24, rr.width - 260, 18), f.status + (string.IsNullOrEmpty(f.code) ? "" : "  (" + f.code + ")"), rowSmall);
            // Row buttons are placed right to left from `bx`, each one moving it left by its width
            // plus a gap.
            float bx = rr.xMax - 10;
            if (f.incoming)
            {
                bx -= 100;
                // The second argument of `Decline` is false for turning down an incoming request
                // and true when cancelling your own outgoing one.
                if (GUI.Button(new Rect(bx, rr.y + 6, 100, 32), "DECLINE", smallBtn)) o.Decline(f.id, false);
                bx -= 110;
                if (GUI.Button(new Rect(bx, rr.y + 6, 100, 32), "ACCEPT", smallBtn)) o.Accept(f.id);
            }
            else if (f.outgoing)
            {
                bx -= 100;
                if (GUI.Button(new Rect(bx, rr.y + 6, 100, 32), "CANCEL", smallBtn)) o.Decline(f.id, true);
            }
            else
            {
                bx -= 44;
                if (GUI.Button(new Rect(bx, rr.y + 6, 40, 32), "X", smallBtn)) o.Remove(f.id);
                if (f.online && !string.IsNullOrEmpty(f.code))
                {
                    // JOIN shows only for friends who are online with a code, and it is disabled
                    // while a call is running or while already connected.
                    GUI.enabled = !Lobby.I.Busy && !Lobby.I.Connected;
                    bx -= 100;
                    if (GUI.Button(new Rect(bx, rr.y + 6, 92, 32), "JOIN", smallBtn))
                        Lobby.I.JoinWithCode(f.code);
                    GUI.enabled = true;
                }
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws the shop header, the tab grid and the active tab's content, then sets the try-on look
    /// for `UpdatePreview`.
    /// </summary>
    void DrawShop(Rect r)
    {
        Panel(r);
        var d = Profile.Data;
        float x = r.x + 18, w = r.width - 36, y = r.y + 12;
        GUI.Label(new Rect(x, y, w, 34), "WIZARD SHOP", head);
        var gold = new GUIStyle(UI.BodyRight) { fontSize = 18 };
        gold.normal.textColor = new Color(1f, 0.85f, 0.35f);
        GUI.Label(new Rect(x, y + 4, w, 28), d.gold + " gold   " + d.dust + " dust   Lv " + d.level, gold);
        y += 42;
        // Five tabs per row with 3-pixel gaps: four gaps take 12 pixels, so each tab is (w − 12) /
        // 5 wide.
        float tw = (w - 12) / 5f;
        for (int i = 0; i < Tabs.Length; i++)
        {
            // Nine tabs fill two rows, 0–4 and 5–8; `i / 5` picks the row, 34 pixels apart.
            // Changing tab resets the scroll.
            if (GUI.Button(new Rect(x + (i % 5) * (tw + 3), y + (i / 5) * 34, tw, 30), Tabs[i], i == shopTab ? tabOn : tabOff))
            { shopTab = i; scroll = Vector2.zero; }
        }
        // 74 pixels clears both tab rows (2 × 34 plus a margin).
        y += 74;
        var list = new Rect(x, y, w, r.yMax - y - 12);
        string tryOn = null;
        // Indices 0–6 are cosmetic categories matched by name in `DrawItems`; 7 is Titles and 8 is
        // Wand Power, which never set a try-on, so the preview goes back to the saved look.
        if (shopTab < Tabs.Length - 2) tryOn = DrawItems(list, Tabs[shopTab]);
        else if (shopTab == Tabs.Length - 2) DrawTitles(list);
        else DrawWandPower(list);
        // Hover results differ between GUI events in the same frame; taking only the Repaint
        // pass's result stops the preview flipping between a try-on and the saved look.
        if (Event.current.type == EventType.Repaint) tryOnCode = tryOn;   // hover preview
    }

    /// <summary>Draws one shop category as rows; returns a look to dress the preview in.</summary>
    string DrawItems(Rect list, string category)
    {
        var d = Profile.Data;
        var items = new List<Cosmetics.Item>();
        foreach (var it in Cosmetics.All) if (it.category == category) items.Add(it);
        float row = 46f;
        string tryOn = null;
        // The mouse position is read after `BeginScrollView`, so it is in the same coordinates as
        // the rows and `rr.Contains(mouse)` finds the hovered row.
        scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, list.width - 20, Mathf.Max(list.height, items.Count * row)));
        // Read inside the scroll view, so the pointer is in the rows' coordinates.
        var mouse = Event.current.mousePosition;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var rr = new Rect(0, i * row, list.width - 20, row - 5);
            bool owned = Cosmetics.Owned(it), on = Cosmetics.Equipped(it);
            // An owned item is never locked; an unowned one is locked by level or by an
            // achievement.
            bool locked = !owned && (d.level < it.level || Cosmetics.AchievementLocked(it));
            UI.Row(rr, on ? new Color(1, 0.85f, 0.35f, 0.14f) : new Color(1, 1, 1, i % 2 == 0 ? 0.06f : 0.03f));
            float tx = 10;
            bool swatch = category == "Robes" || category == "Hat Colors" || category == "Skins";
            // Robes, hat colours and skins show a colour swatch, dimmed to 40% when locked, and
            // the name moves right to make room.
            if (swatch) { UI.Swatch(new Rect(10, rr.y + 8, 26, 26), it.color, locked ? 0.4f : 1f); tx = 46; }
            if (category == "Skins")   // rarity badge on the right
            {
                var badge = new GUIStyle(rowSmall) { alignment = TextAnchor.MiddleRight };
                badge.normal.textColor = Cosmetics.RarityColors[it.rarity];
                GUI.Label(new Rect(rr.xMax - 250, rr.y + 8, 104, 26),
                    Cosmetics.RarityNames[it.rarity].ToUpperInvariant(), badge);
            }
            var name = new GUIStyle(rowName);
            if (locked) name.normal.textColor = new Color(0.6f, 0.6f, 0.65f);
            GUI.Label(new Rect(tx, rr.y + 8, rr.width - tx - 150, 26), it.name, name);
            var b = new Rect(rr.xMax - 136, rr.y + 6, 128, 30);
            if (on)
                GUI.Label(b, "EQUIPPED", new GUIStyle(UI.Center) { fontSize = 15 });
            else if (owned)
            {
                if (GUI.Button(b, "EQUIP", smallBtn)) { Cosmetics.Equip(it); SoundFX.Play2D(SoundFX.Pickup, 0.4f); }
            }
            else if (locked && Cosmetics.AchievementLocked(it))
            {
                GUI.Label(b, "Achievement", new GUIStyle(UI.Center) { fontSize = 15 });
                if (rr.Contains(mouse))
                    GUI.Label(new Rect(tx, rr.y + 26, rr.width - tx - 150, 16), Cosmetics.AchievementName(it), rowSmall);
            }
            else if (locked)
                GUI.Label(b, "Level " + it.level, new GUIStyle(UI.Center) { fontSize = 15 });
            else
            {
                // BUY is greyed out when gold is short of the price.
                GUI.enabled = d.gold >= it.price;
                if (GUI.Button(b, "BUY  " + it.price + "g", smallBtn)) Cosmetics.Buy(it);
                GUI.enabled = true;
            }
            // The look is taken from the saved look each time, so only the hovered row's field
            // differs from what is equipped; hovering the equipped row leaves `tryOn` unset.
            if (rr.Contains(mouse) && !on)
            {
                var look = WizardLook.Decode(d.look);
                switch (category)
                {
                    case "Robes": look.robe = it.index; break;
                    case "Hat Colors": look.hat = it.index; break;
                    case "Hats": look.hatStyle = it.index; break;
                    case "Beards": look.beard = it.index; break;
                    case "Wands": look.wand = it.index; break;
                    case "Skins": look.skin = it.index; break;
                }
                // Screams don't change the wizard's appearance, so hovering one leaves the preview
                // on the saved look.
                if (category != "Ragdoll Screams") tryOn = look.Encode();
            }
        }
        GUI.EndScrollView();
        return tryOn;
    }

    /// <summary>
    /// Row 0 is "No title" and achievement `i` sits in row `i + 1`. Stripes use `i % 2 == 1` so
    /// they keep alternating after the extra first row. Setting a title only changes `d.title`
    /// before `Profile.Changed()` is called.
    /// </summary>
    void DrawTitles(Rect list)
    {
        var d = Profile.Data;
        float row = 46f;
        // One extra row for "No title".
        int total = Achievements.All.Length + 1;
        scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, list.width - 20, Mathf.Max(list.height, total * row)));
        // none
        var none = new Rect(0, 0, list.width - 20, row - 5);
        // An empty title counts as wearing no title, so that row is highlighted and has no EQUIP
        // button.
        UI.Row(none, string.IsNullOrEmpty(d.title) ? new Color(1, 0.85f, 0.35f, 0.14f) : new Color(1, 1, 1, 0.06f));
        GUI.Label(new Rect(10, 8, none.width - 150, 26), "No title", rowName);
        if (!string.IsNullOrEmpty(d.title) && GUI.Button(new Rect(none.xMax - 136, 6, 128, 30), "EQUIP", smallBtn))
        { d.title = ""; Profile.Changed(); }
        for (int i = 0; i < Achievements.All.Length; i++)
        {
            var a = Achievements.All[i];
            var rr = new Rect(0, (i + 1) * row, list.width - 20, row - 5);
            // A title counts as equipped when its text matches `d.title` and its achievement is
            // owned.
            bool has = d.achievements.Contains(a.id), on = has && d.title == a.title;
            UI.Row(rr, on ? new Color(1, 0.85f, 0.35f, 0.14f) : new Color(1, 1, 1, i % 2 == 1 ? 0.06f : 0.03f));
            var name = new GUIStyle(rowName) { fontSize = 16 };
            if (!has) name.normal.textColor = new Color(0.6f, 0.6f, 0.65f);
            GUI.Label(new Rect(10, rr.y + 1, rr.width - 150, 22), "\"" + a.title + "\"", name);
            // Unearned titles show progress capped at the target, for example "(3/10)".
            GUI.Label(new Rect(10, rr.y + 21, rr.width - 150, 18),
                a.name + " - " + a.desc + (has ? "" : "  (" + Mathf.Min(Achievements.Progress(a), a.target) + "/" + a.target + ")"), rowSmall);
            var b = new Rect(rr.xMax - 136, rr.y + 6, 128, 30);
            if (on) GUI.Label(b, "EQUIPPED", new GUIStyle(UI.Center) { fontSize = 15 });
            else if (has)
            {
                if (GUI.Button(b, "EQUIP", smallBtn)) { d.title = a.title; Profile.Changed(); SoundFX.Play2D(SoundFX.Pickup, 0.4f); }
            }
            else GUI.Label(b, "locked", new GUIStyle(UI.Center) { fontSize = 15 });
        }
        GUI.EndScrollView();
    }

    void DrawWandPower(Rect list)
    {
        var d = Profile.Data;
        var tiers = Cosmetics.WandTiers;
        // The stored tier is clamped, so a value outside the table still indexes a valid tier.
        int cur = Mathf.Clamp(d.wandTier, 0, tiers.Length - 1);
        float x = list.x, y = list.y, w = list.width;
        var body = new GUIStyle(UI.Body) { fontSize = 17, wordWrap = true };
        GUI.Label(new Rect(x, y, w, 26), "Wand power tier " + (cur + 1) + " / " + tiers.Length,
            new GUIStyle(UI.Title) { fontSize = 22, alignment = TextAnchor.MiddleLeft });
        y += 34;
        // The cooldown factor is shown as a percentage; a `cd` of 0.85 shows as "85%".
        GUI.Label(new Rect(x, y, w, 24), "Mana " + tiers[cur].mana + "   Refill " + tiers[cur].refill
            + "/s   Cooldowns " + Mathf.RoundToInt(tiers[cur].cd * 100) + "%", body);
        y += 34;
        // At the last tier there is no next tier to show or buy, so the method stops here.
        if (cur + 1 >= tiers.Length)
        {
            GUI.Label(new Rect(x, y, w, 30), "Your wand is fully upgraded. Truly terrifying.", body);
            return;
        }
        var nt = tiers[cur + 1];
        GUI.Label(new Rect(x, y, w, 24), "Next: Mana " + nt.mana + "   Refill " + nt.refill
            + "/s   Cooldowns " + Mathf.RoundToInt(nt.cd * 100) + "%", body);
        y += 30;
        GUI.Label(new Rect(x, y, w, 24), "Cost: " + nt.gold + " gold + " + nt.dust + " star dust", body);
        y += 36;
        // The button is greyed out unless both costs are covered, and the tier goes up only if
        // `Profile.Spend` also returns true.
        GUI.enabled = d.gold >= nt.gold && d.dust >= nt.dust;
        if (GUI.Button(new Rect(x, y, 220, 40), "UPGRADE WAND", UI.BigButton) && Profile.Spend(nt.gold, nt.dust))
        {
            d.wandTier = cur + 1;
            Profile.Changed();
            SoundFX.Play2D(SoundFX.Win, 0.6f);
            // An upgrade makes the shop preview wizard, if there is one, play its cast animation.
            if (preview != null)
            {
                var wz = preview.GetComponentInChildren<CrazyWizard>();
                if (wz != null) wz.Play(WizardAnim.Cast);
            }
        }
        GUI.enabled = true;
        y += 54;
        GUI.Label(new Rect(x, y, w, 60), "Star dust comes from rare ingredients in the Wild Lands and from monsters.",
            new GUIStyle(UI.Small) { wordWrap = true });
    }
}
