/*
 * Adds developer hotkeys, a key-list panel and a screenshot key, all run from one component. In
 * Update, F1 (only in dev mode) and F12 work for anyone. F2-F10 need a local combatant, dev mode
 * and host status, and a non-host gets a refusal toast. Each cheat acts on the local combatant or
 * one of its inventory, network or controller components. potionPage and teleportIndex carry
 * cycling state from one press to the next. OnGUI draws the key list while showHelp is set.
 */
using UnityEngine;
using Unity.Netcode;

/// <summary>Developer testing keys. Host-only (or solo-session) so they never touch other players' games.</summary>
public class DevKeys : MonoBehaviour
{
    bool showHelp;
    int potionPage, teleportIndex;

    static readonly (string name, Vector3 pos, float yaw)[] Places = new[]
    {
        ("Arena", new Vector3(0f, 0.4f, -9f), 0f),
        ("Alchemy Hut", new Vector3(-17f, 0.4f, -6f), -90f),
        ("Village", new Vector3(8f, 0.4f, -10f), 175f),
        ("Wild Lands", new Vector3(1200f, 0.5f, -3f), 0f),
        ("Volcano", new Vector3(1270f, 8f, 0f), 90f),
        ("Frost Peaks", new Vector3(1200f, 6f, 60f), 0f),
        ("Enchanted Forest", new Vector3(1130f, 4f, 0f), -90f),
        ("Stinky Swamp", new Vector3(1205f, 2f, -70f), 180f),
        ("Duel: Lava Pit", new Vector3(-1208f, 0.4f, -390f), 90f),
        ("Duel: Sky Islands", new Vector3(-1213f, 0.4f, -130f), 90f),
        ("Duel: Mushroom Grove", new Vector3(-1210f, 0.4f, 390f), 90f),
        ("Knock-Off Platform", new Vector3(0f, 0.4f, 1593f), 0f),
    };

    bool CheatsAllowed
    {
        get
        {
            NetworkManager net = NetworkManager.Singleton;
            // Needs dev mode and this peer to be the host; a client connected to another player's
            // host fails this check.
            return Lobby.DevMode && net != null && net.IsHost;
        }
    }

    void Update()
    {
        // F1 is always available (harmless): shows what the keys do
        if (Input.GetKeyDown(KeyCode.F1) && Lobby.DevMode) showHelp = !showHelp;
        if (Input.GetKeyDown(KeyCode.F12)) Screenshot();   // works anywhere, even with dev mode off

        Combatant me = Combatant.Local;
        if (me == null) return;
        // Returns unless one of F2-F10 went down this frame, so the dev-mode and host checks, and
        // the refusal toast, only run on a cheat key press.
        if (!(Input.GetKeyDown(KeyCode.F2) || Input.GetKeyDown(KeyCode.F3) || Input.GetKeyDown(KeyCode.F4) ||
              Input.GetKeyDown(KeyCode.F5) || Input.GetKeyDown(KeyCode.F6) || Input.GetKeyDown(KeyCode.F7) ||
              Input.GetKeyDown(KeyCode.F8) || Input.GetKeyDown(KeyCode.F9) || Input.GetKeyDown(KeyCode.F10))) return;

        if (!Lobby.DevMode) return;    // these change your inventory and abilities, silently ignored otherwise
        if (!CheatsAllowed)
        {
            PlayerHUD.Toast("Test keys only work for the host / when playing alone", new Color(1f, 0.6f, 0.5f));
            return;
        }
        PlayerInventory inv = me.GetComponent<PlayerInventory>();
        PlayerNet net = me.GetComponent<PlayerNet>();
        FirstPersonController fpc = me.GetComponent<FirstPersonController>();

        // F1 is the help toggle above; F2 fills the hotbar, page by page
        if (Input.GetKeyDown(KeyCode.F2))
        {
            var list = PotionLibrary.Potions;
            // Every slot is emptied first, then five potions from the current page are added at
            // full stack. The index wraps: with 12 potions, page 2 adds entries 10, 11, 0, 1, 2
            // and the toast reads "Potions 11-3 of 12".
            foreach (PotionStack s in inv.slots) { s.type = PotionType.None; s.count = 0; }
            for (int i = 0; i < 5; i++) inv.AddPotion(list[(potionPage * 5 + i) % list.Count].type, PotionLibrary.MaxStack, false);
            Toast("Potions " + (potionPage * 5 % list.Count + 1) + "-" + ((potionPage * 5 + 4) % list.Count + 1) + " of " + list.Count);
            potionPage++;
        }
        // F2 again for the next five - one press per page

        if (Input.GetKeyDown(KeyCode.F3))
        {
            // Walks every value of the Ingredient enum, so new ingredients are covered without
            // changing this line.
            foreach (Ingredient i in System.Enum.GetValues(typeof(Ingredient))) inv.AddIngredient(i, 10);
            Toast("+10 of every ingredient");
        }
        if (Input.GetKeyDown(KeyCode.F4))
        {
            me.ResetForRound();
            // Mana lives in a static on PlayerWand, so it is refilled apart from the combatant
            // reset.
            PlayerWand.Mana = SpellBook.MaxMana;
            Toast("Full health + mana");
        }
        if (Input.GetKeyDown(KeyCode.F5))
        {
            foreach (PotionInfo p in PotionLibrary.Potions) inv.known.Add(p.type);
            Toast("All " + PotionLibrary.Potions.Count + " recipes unlocked");
        }
        if (Input.GetKeyDown(KeyCode.F6))
        {
            me.godMode = !me.godMode;
            Toast(me.godMode ? "God mode ON (no damage)" : "God mode OFF");
        }
        if (Input.GetKeyDown(KeyCode.F7))
        {
            // teleportIndex only grows; the modulo steps through the twelve Places in order and
            // wraps back to the first.
            var place = Places[teleportIndex % Places.Length];
            teleportIndex++;
            net.TeleportTo(place.pos, Quaternion.Euler(0, place.yaw, 0));
            PlayerHUD.Banner(place.name, "F7 = next place", new Color(0.8f, 0.7f, 1f));
        }
        if (Input.GetKeyDown(KeyCode.F8))
        {
            fpc.Fly = !fpc.Fly;
            Toast(fpc.Fly ? "Fly mode ON (Space up, Ctrl down)" : "Fly mode OFF");
        }
        if (Input.GetKeyDown(KeyCode.F9))
        {
            // Launches the player backwards and upward: 7 against the facing direction plus 9 up.
            me.Knockback(-me.transform.forward * 7f + Vector3.up * 9f, true);
            Toast("Wheee!");
        }
        if (Input.GetKeyDown(KeyCode.F10))
        {
            slowMo = slowMo < 1f ? 1f : 0.3f;
            // Time.timeScale is global, so every system driven by scaled time slows down, not only
            // the player.
            Time.timeScale = slowMo;
            Toast(slowMo < 1f ? "Slow motion ON" : "Slow motion OFF");
        }
    }
    /// <summary>
    /// The toggle reads this field, not Time.timeScale, so the first F10 press always sets 0.3
    /// whatever the time scale was before.
    /// </summary>
    float slowMo = 1f;

    static void Toast(string text) { PlayerHUD.Toast(text, new Color(1f, 0.9f, 0.5f)); }

    static void Screenshot()
    {
        string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
        // Falls back to persistentDataPath when the system reports no Pictures folder;
        // CreateDirectory does nothing if the folder already exists.
        if (string.IsNullOrEmpty(dir)) dir = Application.persistentDataPath;
        dir = System.IO.Path.Combine(dir, "Wobble Wizards");
        System.IO.Directory.CreateDirectory(dir);
        // The file name carries the local time to the second.
        string path = System.IO.Path.Combine(dir,
            "WobbleWizards_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
        ScreenCapture.CaptureScreenshot(path);
        PlayerHUD.Toast("Screenshot saved to Pictures/Wobble Wizards", Color.white);
        SoundFX.Play2D(SoundFX.Pickup, 0.5f);
    }

    void OnGUI()
    {
        if (!showHelp) return;
        UI.Init();
        float w = 470f, h = 470f;
        // The panel is centred vertically but never starts above y = 20, so screens shorter than
        // 510 px pin it at the top.
        Rect panel = new Rect(20f, Mathf.Max(20f, (Screen.height - h) / 2f), w, h);
        UI.Panel(panel);
        GUI.Label(new Rect(panel.x + 20f, panel.y + 14f, w - 40f, 32f), "Keys", UI.Title);
        string[,] lines = {
            { "WASD / Space / Shift / Ctrl", "move, jump, sprint, crouch" },
            { "Left click / hold right click", "throw / drink potion" },
            { "1-5 or mouse wheel", "choose potion or spell" },
            { "Q", "switch potions <-> magic wand" },
            { "E", "pick up, cauldron, challenge a player" },
            { "Tab  /  Esc", "scoreboard  /  pause menu" },
            { "V", "push to talk (if set)" },
            { "F11  /  F12", "fullscreen  /  screenshot" },
            { "TEST KEYS (host only)", "" },
            { "F2", "fill hotbar with potions (again = next)" },
            { "F3  /  F5", "+10 ingredients  /  unlock all recipes" },
            { "F4  /  F6", "full health + mana  /  god mode" },
            { "F7", "teleport tour (next place)" },
            { "F8  /  F9  /  F10", "fly  /  ragdoll yourself  /  slow motion" },
        };
        float y = panel.y + 58f;
        var key = new GUIStyle(UI.Body) { fontSize = 14 }; key.normal.textColor = new Color(1f, 0.82f, 0.45f);
        var desc = new GUIStyle(UI.Body) { fontSize = 14 };
        for (int i = 0; i < lines.GetLength(0); i++)
        {
            // A row with an empty description is a section heading: it is drawn in the small style
            // across the full width, with extra space above and below.
            if (lines[i, 1] == "") { y += 6f; GUI.Label(new Rect(panel.x + 20f, y, w - 40f, 22f), lines[i, 0], UI.Small); y += 24f; continue; }
            GUI.Label(new Rect(panel.x + 20f, y, 200f, 24f), lines[i, 0], key);
            GUI.Label(new Rect(panel.x + 225f, y, w - 245f, 24f), lines[i, 1], desc);
            // Rows step 26 px from y + 58; the fourteen rows, one of them a 30 px heading, end at
            // y + 426, just above the hint at y + 440.
            y += 26f;
        }
        var hint = new GUIStyle(UI.Small) { fontStyle = FontStyle.Normal };
        GUI.Label(new Rect(panel.x + 20f, panel.yMax - 30f, w - 40f, 20f), "F1 closes this list", hint);
    }
}
