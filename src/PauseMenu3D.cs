/*
 * A pause menu built from 3D buttons parented to the local player's camera. It opens whenever play
 * is active, no other menu is open and the cursor is unlocked. Each frame Update decides
 * visibility, rebuilds the buttons when the state that shapes their labels changes, plays a
 * pop-in, raycasts the mouse to find the hovered button, and turns clicks and gamepad up/down into
 * hover and presses. OnGUI draws a screen-edge vignette, an optional settings panel and a hint
 * line. The panel's rectangle from OnGUI is used by the next Update to block clicks that land on
 * it.
 */
using Unity.Netcode;
using UnityEngine;

public class PauseMenu3D : MonoBehaviour
{
    /// <summary>
    /// Static so other code can check whether the pause menu is showing.
    /// </summary>
    public static bool Open { get; private set; }
    public static PauseMenu3D I;

    Transform root;
    /// <summary>
    /// The Signature value the current buttons were built from; an empty string forces a rebuild.
    /// </summary>
    string builtFor = "";
    MenuButton3D hovered;
    float openTime;
    bool showSettings;
    /// <summary>
    /// Written in OnGUI and read in Update, so a click test uses the rectangle from the previous
    /// GUI pass.
    /// </summary>
    Rect settingsRect;

    void Awake() { I = this; }

    /// <summary>
    /// All conditions must hold. An unlocked cursor during play is what opens the menu, and
    /// Combatant.Local must exist because Update reads its camera.
    /// </summary>
    bool ShouldShow()
    {
        var lob = Lobby.I;
        return lob != null && lob.Playing && !PartyManager.InLobby
            && !FirstPersonController.MenuOpen && Cursor.lockState != CursorLockMode.Locked
            && Combatant.Local != null;
    }

    void Update()
    {
        // Close runs every frame the menu is hidden; it only clears state, so repeating it is
        // harmless.
        if (!ShouldShow()) { Close(); return; }
        var cam = Combatant.Local.GetComponent<PlayerNet>().cameraRoot;
        string sig = Signature();
        // Rebuilds when labels are stale or when the camera changed, for example after a new local
        // player object appears.
        if (root == null || sig != builtFor || root.parent != cam) Build(cam, sig);
        if (!Open)
        {
            Open = true;
            openTime = Time.time;
            SoundFX.Play2D(SoundFX.Plop, 0.4f);
        }
        float t = Mathf.Clamp01((Time.time - openTime) * 5f);
        // The pop-in lasts 0.2 s. sin(t·0.75π)/sin(135°) is 0 at t=0, about 1.41 at t=2/3 and
        // exactly 1 at t=1, so the menu overshoots and then settles at the 0.27 base scale.
        root.localScale = Vector3.one * 0.27f * (t < 1f ? Mathf.Sin(t * Mathf.PI * 0.75f) / Mathf.Sin(135f * Mathf.Deg2Rad) : 1f);
        MenuButton3D over = null;
        var camera = cam.GetComponent<Camera>();
        var ray = camera.ScreenPointToRay(Input.mousePosition);
        float best = float.MaxValue;
        // Pushes the menu's pose (moved with the camera this frame) to the physics scene so the ray sees it.
        Physics.SyncTransforms();
        // Hits on all layers, triggers included, up to 5 units away. Only the nearest MenuButton3D
        // under this menu's root counts; all other hits are ignored.
        foreach (var rh in Physics.RaycastAll(ray, 5f, ~0, QueryTriggerInteraction.Collide))
        {
            var b = rh.collider.GetComponent<MenuButton3D>();
            if (b != null && b.transform.IsChildOf(root) && rh.distance < best) { best = rh.distance; over = b; }
        }
        if (hovered != over)
        {
            if (hovered != null) hovered.SetHover(false);
            hovered = over;
            if (hovered != null) hovered.SetHover(true);
        }
        // GUI y runs downward, so the mouse y is flipped. The hover highlight stays, but a click
        // over the settings panel doesn't reach the button behind it.
        if (showSettings && settingsRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y))) over = null;
        if (over != null && Input.GetMouseButtonDown(0)) over.Click();
        // Buttons are sorted from top to bottom, so down is +1. With nothing hovered, the first
        // press picks the top button. The pointer is moved onto the button, and the next frame's
        // raycast turns that into hover.
        int padDir = Pad.UsingPad ? (Pad.DownDown ? 1 : Pad.UpDown ? -1 : 0) : 0;
        if (padDir != 0)
        {
            var buttons = new System.Collections.Generic.List<MenuButton3D>(root.GetComponentsInChildren<MenuButton3D>());
            buttons.Sort((a, b) => b.transform.localPosition.y.CompareTo(a.transform.localPosition.y));
            int i = hovered != null ? buttons.IndexOf(hovered) : -1;
            i = i < 0 ? 0 : Mathf.Clamp(i + padDir, 0, buttons.Count - 1);
            if (buttons.Count > 0)
            {
                var sp = camera.WorldToScreenPoint(buttons[i].transform.position);
                Pad.PointAt(new Vector2(sp.x, sp.y));
                SoundFX.Play2D(SoundFX.Plop, 0.2f);
            }
        }
    }

    void Close()
    {
        if (root != null) Destroy(root.gameObject);
        root = null;
        // Clearing the signature makes the next opening build fresh buttons.
        builtFor = "";
        hovered = null;
        Open = false;
        showSettings = false;
    }

    /// <summary>
    /// Joins every value that decides a label or whether a button exists. Toggling mute, for
    /// instance, changes the string, so the next Update rebuilds with "UNMUTE ALL".
    /// </summary>
    string Signature()
    {
        var nm = NetworkManager.Singleton;
        return MusicPlayer.MusicOn + "|" + Lobby.IsFullscreen + "|" + VoiceChat.CurrentMode + "|" + VoiceChat.MuteOthers
            + "|" + DuelManager.InMyDuel + "|" + PartyManager.IsParty + "|" + (nm != null && nm.IsHost) + "|" + Lobby.JoinCode;
    }

    void Build(Transform cam, string sig)
    {
        if (root != null) Destroy(root.gameObject);
        builtFor = sig;
        root = new GameObject("PauseMenu3D").transform;
        root.SetParent(cam, false);
        root.localPosition = new Vector3(0f, 0.06f, 1.75f);
        root.localRotation = Quaternion.identity;
        root.localScale = Vector3.one * 0.27f;
        var nm = NetworkManager.Singleton;
        bool isHost = nm != null && nm.IsHost;

        // Title with a subtle extruded drop shadow.
        var title = new GameObject("Title");
        title.transform.SetParent(root, false);
        title.transform.localPosition = new Vector3(0f, 3.35f, 0f);
        // Five copies are drawn from back to front. Each step of k moves a layer 0.02 right, 0.02
        // down and 0.04 farther away, and only the front layer (k=0) is gold.
        for (int k = 4; k >= 0; k--)
        {
            var sh = new GameObject("Layer");
            sh.transform.SetParent(title.transform, false);
            sh.transform.localPosition = new Vector3(k * 0.02f, -k * 0.02f, k * 0.04f);
            var tm = sh.AddComponent<TextMesh>();
            tm.text = "PAUSED";
            FontKit.Apply(tm, true);
            tm.fontSize = 120; tm.characterSize = 0.09f;
            tm.fontStyle = FontStyle.Normal; tm.anchor = TextAnchor.MiddleCenter;
            tm.color = k == 0 ? new Color(1f, 0.82f, 0.25f) : new Color(0.5f, 0.22f, 0.08f);
        }
        if (!string.IsNullOrEmpty(Lobby.JoinCode))
        {
            var code = new GameObject("Code");
            code.transform.SetParent(root, false);
            code.transform.localPosition = new Vector3(0f, 2.55f, 0f);
            var tm = code.AddComponent<TextMesh>();
            tm.text = "Party code: " + Lobby.JoinCode;
            FontKit.Apply(tm, false);
            tm.fontSize = 80; tm.characterSize = 0.045f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.color = new Color(0.85f, 0.8f, 1f);
        }
        // Buttons stack downward from y 1.9 in steps of 0.76; the lambda captures y and lowers it
        // after each button.
        float y = 1.9f;
        System.Action<string, Color, System.Action, MenuIcon> add = (label, c, act, icon) =>
        {
            var b = MenuButton3D.Create(root, Vector3.zero, Quaternion.identity, label, c, act, icon);
            b.transform.localPosition = new Vector3(0f, y, 0f);
            b.transform.localRotation = Quaternion.identity;
            b.transform.localScale = Vector3.one;
            foreach (var r in b.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            y -= 0.76f;
        };
        add("RESUME", new Color(0.35f, 0.7f, 0.35f), () => FirstPersonController.SetCursorLocked(true), MenuIcon.Arrow);
        if (!string.IsNullOrEmpty(Lobby.JoinCode))
            add("COPY CODE", new Color(0.2f, 0.7f, 0.7f), () =>
            {
                GUIUtility.systemCopyBuffer = Lobby.JoinCode;
                PlayerHUD.Toast("Code copied!", Color.white);
            }, MenuIcon.Copy);
        string micLabel = VoiceChat.CurrentMode == VoiceChat.Mode.OpenMic ? "MIC: OPEN" : VoiceChat.CurrentMode == VoiceChat.Mode.PushToTalk ? "MIC: HOLD V" : "MIC: OFF";
        add(micLabel, new Color(0.3f, 0.55f, 0.9f), () =>
        {
            // Steps through the mode enum's integer values 0, 1 and 2, then wraps to 0, and saves
            // right away. The new mode changes the signature, so the label updates on the next
            // frame.
            VoiceChat.CurrentMode = (VoiceChat.Mode)(((int)VoiceChat.CurrentMode + 1) % 3);
            VoiceChat.SaveSettings();
        }, MenuIcon.Signal);
        // The panel toggle isn't part of the signature, so it doesn't rebuild the buttons.
        add("SETTINGS", new Color(0.95f, 0.7f, 0.25f), () => showSettings = !showSettings, MenuIcon.Signal);
        add(VoiceChat.MuteOthers ? "UNMUTE ALL" : "MUTE ALL", new Color(0.45f, 0.45f, 0.52f), () =>
        {
            VoiceChat.MuteOthers = !VoiceChat.MuteOthers;
            VoiceChat.SaveSettings();
        }, MenuIcon.Chat);
        if (isHost && PartyManager.IsParty)
            add("PARTY LOBBY", new Color(0.55f, 0.35f, 0.9f), () => PartyManager.I.BackToLobby(), MenuIcon.PartyHat);
        if (DuelManager.InMyDuel && DuelManager.I != null)
            add("GIVE UP DUEL", new Color(0.95f, 0.55f, 0.2f), () => { DuelManager.I.GiveUp(); FirstPersonController.SetCursorLocked(true); }, MenuIcon.Cross);
        add("WISHLIST ON STEAM", new Color(1f, 0.78f, 0.25f), Demo.Wishlist, MenuIcon.Key);
        add("DISCORD", new Color(0.36f, 0.4f, 0.95f), Lobby.OpenDiscord, MenuIcon.Chat);
        // Only the label depends on host and party state; every variant calls Lobby.I.Leave.
        add(isHost ? (PartyManager.IsParty ? "END PARTY" : "MAIN MENU") : "LEAVE",
            new Color(0.85f, 0.3f, 0.3f), () => Lobby.I.Leave(), MenuIcon.Cross);
    }

    void OnGUI()
    {
        if (!Open) return;
        UI.Init();
        float w = Screen.width, h = Screen.height;
        // Dim vignette around the menu.
        for (int i = 0; i < 8; i++)
        {
            // The alpha, a·3, falls from 0.21 at the outermost 14-pixel band to about 0.026 at the
            // eighth. The side bands overlap the top and bottom ones, which makes the corners
            // darker.
            float a = 0.07f * (8 - i) / 8f;
            float e = i * 14f;
            UI.Fill(new Rect(0, e, w, 14f), new Color(0.06f, 0.03f, 0.12f, a * 3f));
            UI.Fill(new Rect(0, h - e - 14f, w, 14f), new Color(0.06f, 0.03f, 0.12f, a * 3f));
            UI.Fill(new Rect(e, 0, 14f, h), new Color(0.06f, 0.03f, 0.12f, a * 3f));
            UI.Fill(new Rect(w - e - 14f, 0, 14f, h), new Color(0.06f, 0.03f, 0.12f, a * 3f));
        }
        if (showSettings)
        {
            // Pinned 24 px from the left and centered for a 640-pixel height, but never above y
            // 24. On 1920×1080 this gives (24, 220, 560, 640).
            settingsRect = new Rect(24f, Mathf.Max(24f, h / 2f - 320f), Mathf.Min(560f, w * 0.4f), Mathf.Min(640f, h - 48f));
            GameSettings.Draw(settingsRect);
        }
        var hintStyle = new GUIStyle(UI.Center){fontSize = 13};
        hintStyle.normal.textColor = new Color(1, 1, 1, 0.6f);
        UI.ShadowLabel(new Rect(0, 40f, w, 24f),
            Pad.UsingPad ? "Left stick + " + Pad.Name("jump") + " to choose  ·  " + Pad.Name("pause") + " or " + Pad.Name("back") + " to continue"
                          : "Click a button  ·  Esc or RESUME to continue", hintStyle);
    }
}
