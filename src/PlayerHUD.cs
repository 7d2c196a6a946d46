/*
 * Draws the local player's 2D overlay every frame through Unity's immediate-mode OnGUI, reading
 * live state from components on the same GameObject and from static game managers. Other code
 * posts short-lived messages through the static methods Toast, Feed, Banner, ScreenTint, HitMarker
 * and Announce, which store the text with the current Time.time. Each draw pass fades or drops
 * these messages by their age. Update watches for health drops to trigger the hurt flash, sound
 * and camera shake. OnGUI draws full-screen tints, banners and the scoreboard first, then returns
 * early for spectators, knocked-out players or an open menu before drawing the crosshair, bars,
 * hotbar and text lists.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// All 2D overlay: health, potion picker, ingredients, messages, crosshair hints.
/// </summary>
public class PlayerHUD : MonoBehaviour
{
    /// <summary>
    /// Awake caches these from the same GameObject. Health, effects and kills are read from me, and
    /// the hotbar and ingredient list read inv, without null checks; hands and interactor are
    /// null-checked where they are used.
    /// </summary>
    private Combatant me;
    private PlayerInventory inv;
    private PotionHands hands;
    private PlayerInteractor interactor;

    /// <summary>
    /// time holds the Time.time at which the message was posted, so each draw can work out its age
    /// for fading and expiry.
    /// </summary>
    private struct Msg { public string text; public Color color; public float time; }
    /// <summary>
    /// Toast keeps at most 4 entries and drops the oldest first; DrawMessages removes entries older
    /// than 3.5 s.
    /// </summary>
    private readonly List<Msg> toasts = new List<Msg>();
    /// <summary>
    /// Feed keeps at most 5 entries; DrawMessages removes entries older than 6 s.
    /// </summary>
    private readonly List<Msg> feed = new List<Msg>();

    /// <summary>
    /// These timestamps start in the past so every age check is already expired at startup. For
    /// example, with Time.time at 0 the hit-marker age is 9, well past its 0.25 s window.
    /// </summary>
    private float hitMarkerTime = -9f;
    private Color tint;
    private float tintTime = -9f;
    /// <summary>
    /// Holds the previous frame's health so Update can tell a drop from a heal.
    /// </summary>
    private float lastHealth;
    private string bannerTitle;
    private string bannerSub;
    private Color bannerColor;
    private float bannerTime = -99f;
    private float hurtTime = -9f;

    /// <summary>
    /// The instance is looked up again on every call instead of being cached. It is null when there
    /// is no local combatant or it has no PlayerHUD, and in that case the static posters below
    /// silently drop their message.
    /// </summary>
    private static PlayerHUD instance =>
        Combatant.Local != null ? Combatant.Local.GetComponent<PlayerHUD>() : null;

    /// <summary>
    /// The subscription exists only while the component is enabled, so profile notices are ignored
    /// while it is disabled.
    /// </summary>
    void OnEnable() { Profile.OnNotice += OnProfileNotice; }
    void OnDisable() { Profile.OnNotice -= OnProfileNotice; }

    static void OnProfileNotice(string text, Color c)
    {
        // A notice starting with LEVEL becomes a banner. The title is made from the first two
        // space-separated words, and the subtitle is everything after the first space at or beyond
        // index 6. For example, "LEVEL 12 Master" gives the title "LEVEL 12", finds the space at
        // index 8 and gives the subtitle "Master". Searching from index 6 skips the space after
        // LEVEL. The text needs at least two words for parts[1] to exist.
        if (text.StartsWith("LEVEL"))
        {
            // "LEVEL 7 Title"
            var parts = text.Split(' ');
            Banner(parts[0] + " " + parts[1], text.Substring(text.IndexOf(' ', 6) + 1), c);
        }
        else Toast(text, c);
    }

    void Awake()
    {
        me = GetComponent<Combatant>();
        inv = GetComponent<PlayerInventory>();
        hands = GetComponent<PotionHands>();
        interactor = GetComponent<PlayerInteractor>();
    }

    void Start()
    {
        // Seeds lastHealth from the real starting health, so the first Update compares against an
        // actual value.
        lastHealth = me.Health;
    }

    public static void Toast(string text, Color c)
    {
        if (instance == null) return;
        // Each toast is stamped with the current time and appended, so the newest one is drawn
        // lowest in the stack.
        instance.toasts.Add(new Msg { text = text, color = c, time = Time.time });
        // Only one item is added per call, so removing a single oldest entry keeps the list at 4.
        if (instance.toasts.Count > 4) instance.toasts.RemoveAt(0);
    }

    public static void Feed(string text)
    {
        if (instance == null) return;
        // Feed lines are always white; only toasts carry their own colour.
        instance.feed.Add(new Msg { text = text, color = Color.white, time = Time.time });
        if (instance.feed.Count > 5) instance.feed.RemoveAt(0);
    }

    /// <summary>Live solo-mode line. ModeLineTime marks its refresh; it hides when not refreshed.</summary>
    public static string ModeLine = "", ModeSub = "";
    /// <summary>
    /// A setter refreshes this timestamp together with ModeLine. DrawModeLine hides the line once 2
    /// s pass without a refresh.
    /// </summary>
    public static float ModeLineTime = -99f;

    /// <summary>
    /// The announce state is static, unlike toasts and banners, so Announce works and plays its
    /// sound even when no local HUD exists.
    /// </summary>
    static string announceText = "";
    static float announceTime = -9f;
    static Color announceColor = Color.white;
    /// <summary>
    /// Stamps the time so OnGUI draws four corner marks around the crosshair for 0.25 s. Both the
    /// stamp and the sound are skipped when there is no instance.
    /// </summary>
    public static void HitMarker()
    {
        if (instance == null) return;
        instance.hitMarkerTime = Time.time;
        SoundFX.Play2D(SoundFX.Hit, 0.5f);
    }

    public static void Announce(string text, Color c)
    {
        announceText = text; announceTime = Time.time; announceColor = c;
        SoundFX.Play2D(SoundFX.Win, 0.45f);
    }

    void DrawAnnounce(float W, float H)
    {
        float age = Time.time - announceTime;
        // The announcement shows for 1.6 s after Announce is called.
        if (age > 1.6f || announceText.Length == 0) return;
        // Alpha stays at 1 until age 1.6 − 1/3 ≈ 1.27 s and then fades to 0. At age 1.4 it is (0.2
        // × 3) = 0.6.
        float a = Mathf.Clamp01((1.6f - age) * 3f);
        // For the first 0.12 s the text shrinks from 1.8× to 1×. After that it wobbles with an
        // amplitude of (0.4 − age) × 0.1, which reaches 0 at 0.4 s. At age 0.2 the scale swings by
        // ±0.02.
        float scale = age < 0.12f ? Mathf.Lerp(1.8f, 1f, age / 0.12f) : 1f + Mathf.Sin(age * 20f) * Mathf.Max(0, 0.4f - age) * 0.1f;
        // Font size follows screen height. On a 1080-pixel screen at scale 1 it is 1080 × 0.085 =
        // 91.8, rounded to 92.
        var big = new GUIStyle(UI.CenterBig) { fontSize = Mathf.RoundToInt(H * 0.085f * scale) };
        var m = GUI.matrix;
        // Tilts everything drawn after this line by −4° around the text's centre. The matrix saved
        // above is restored at the end; without that, every later HUD element would be drawn
        // rotated.
        GUIUtility.RotateAroundPivot(-4f, new Vector2(W / 2, H * 0.36f));
        // Chunky outline.
        var o = new GUIStyle(big); o.normal.textColor = new Color(0.1f, 0.04f, 0.15f, a);
        // Draws eight dark copies at 45° steps, 4 pixels from centre, before the coloured text so
        // they form an outline around it. The copies share the main text's fading alpha.
        for (int i = 0; i < 8; i++)
        {
            float an = i * Mathf.PI / 4f;
            GUI.Label(new Rect(Mathf.Cos(an) * 4, H * 0.30f + Mathf.Sin(an) * 4, W, H * 0.12f), announceText, o);
        }
        big.normal.textColor = new Color(announceColor.r, announceColor.g, announceColor.b, a);
        GUI.Label(new Rect(0, H * 0.30f, W, H * 0.12f), announceText, big);
        GUI.matrix = m;
    }

    /// <summary>Wave count / world end / live mode headline.</summary>
    void DrawModeLine(float W, float H)
    {
        // Only drawn while ModeLine is non-empty and was refreshed within the last 2 s.
        if (Time.time - ModeLineTime > 2.0f || ModeLine.Length == 0) return;
        var style = new GUIStyle(UI.Center) { fontSize = 22 };
        style.normal.textColor = new Color(1f, 0.85f, 0.45f);
        // The 660-pixel panel is centred horizontally and grows from 36 to 58 pixels tall when
        // there is a subtitle line.
        var r = new Rect(W / 2f - 330, 34, 660, ModeSub.Length > 0 ? 58 : 36);
        UI.Row(r, new Color(0.08f, 0.05f, 0.14f, 0.7f));
        UI.ShadowLabel(new Rect(r.x, r.y + 4, r.width, 28), ModeLine, style);
        if (ModeSub.Length > 0)
            UI.ShadowLabel(new Rect(r.x, r.y + 30, r.width, 24), ModeSub, new GUIStyle(UI.Center) { fontSize = 15 });
    }

    /// <summary>
    /// Stores a single banner, so a new call replaces any banner still showing. DrawBanner shows it
    /// for 4.5 s from bannerTime.
    /// </summary>
    public static void Banner(string title, string sub, Color c)
    {
        if (instance == null) return;
        instance.bannerTitle = title; instance.bannerSub = sub; instance.bannerColor = c;
        instance.bannerTime = Time.time;
    }

    /// <summary>
    /// The tint fades out over 0.8 s in OnGUI, and a new call restarts it with the new colour.
    /// </summary>
    public static void ScreenTint(Color c)
    {
        if (instance == null) return;
        instance.tint = c; instance.tintTime = Time.time;
    }

    void Update()
    {
        // Only drops larger than 0.5 count as hurt, so tiny ticks and any heal only update
        // lastHealth.
        if (me.Health < lastHealth - 0.5f)
        {
            hurtTime = Time.time;
            SoundFX.Play2D(SoundFX.Hurt, 0.6f);
            // Shake grows with damage: (damage / 40) clamped to 0..1, times 0.6, plus 0.1, so it
            // ranges from 0.1 to 0.7. A 20-point hit gives 0.5 × 0.6 + 0.1 = 0.4.
            ScreenFX.Shake(Mathf.Clamp01((lastHealth - me.Health) / 40f) * 0.6f + 0.1f);
        }
        lastHealth = me.Health;
        // Prunes floating texts once they are older than 1.1 s.
        FloatingText.Items.RemoveAll(i => Time.time - i.born > 1.1f);
    }

    void OnGUI()
    {
        // When Lobby.CleanShots is set, the whole HUD is hidden.
        if (Lobby.CleanShots) return;
        // UI.Init runs before any UI style is copied or used below.
        UI.Init();
        float W = Screen.width, H = Screen.height;

        // Tint overlay.
        float tintAge = 1f - (Time.time - tintTime) / 0.8f;
        // tintAge falls linearly from 1 to 0 over 0.8 s. At 0.4 s it is 0.5, giving an alpha of
        // 0.125.
        if (tintAge > 0f)
            UI.Fill(new Rect(0, 0, W, H), new Color(tint.r, tint.g, tint.b, 0.25f * tintAge));

        // The red hurt flash fades from an alpha of 0.22 to 0 over 0.5 s.
        float hurtAge = 1f - (Time.time - hurtTime) / 0.5f;
        if (hurtAge > 0f) UI.Fill(new Rect(0, 0, W, H), new Color(0.8f, 0, 0, 0.22f * hurtAge));

        // Status vignettes.
        if (me.Has(EffectType.Slow)) UI.Fill(new Rect(0, 0, W, H), new Color(0.7f, 0.9f, 1f, 0.12f));
        // Each active effect adds its own translucent full-screen fill, so several effects stack
        // their colours.
        if (me.Has(EffectType.Poison)) UI.Fill(new Rect(0, 0, W, H), new Color(0.3f, 0.6f, 0.1f, 0.10f));
        // The burn overlay pulses between an alpha of 0.05 and 0.11.
        if (me.Has(EffectType.Burn)) UI.Fill(new Rect(0, 0, W, H), new Color(1f, 0.4f, 0f, 0.08f + Mathf.Sin(Time.time * 12f) * 0.03f));
        if (me.Has(EffectType.Invisible)) UI.Fill(new Rect(0, 0, W, H), new Color(0.6f, 0.5f, 0.9f, 0.16f));
        // Shield is drawn as a 6-pixel border on all four edges instead of a full-screen fill.
        if (me.Has(EffectType.Shield))
        {
            var sc = new Color(1f, 0.8f, 0.3f, 0.35f);
            UI.Fill(new Rect(0, 0, W, 6), sc); UI.Fill(new Rect(0, H - 6, W, 6), sc);
            UI.Fill(new Rect(0, 0, 6, H), sc); UI.Fill(new Rect(W - 6, 0, 6, H), sc);
        }

        // The calls up to the scoreboard run even for spectators and knocked-out players, because
        // the early returns come after them.
        DrawWorldStuff();
        DrawBanner(W, H);
        DrawAnnounce(W, H);
        DrawModeLine(W, H);
        if (Input.GetKey(KeyCode.Tab) || Pad.Scoreboard) DrawScoreboard(W, H);

        // Spectators see only the overlays drawn above.
        if (Spectator.Active) return;

        // A knocked-out player gets a dark overlay and a message, and no gameplay HUD.
        if (me.Dead)
        {
            UI.Fill(new Rect(0, 0, W, H), new Color(0.1f, 0, 0, 0.45f));
            UI.ShadowLabel(new Rect(0, H / 2 - 40, W, 50), "Knocked out!", UI.CenterBig);
            UI.ShadowLabel(new Rect(0, H / 2 + 10, W, 30), "Respawning...", UI.Center);
            return;
        }
        // An open menu hides the crosshair and everything after it.
        if (FirstPersonController.MenuOpen) return;

        // Crosshair + hit marker.
        UI.Fill(new Rect(W / 2 - 2, H / 2 - 2, 4, 4), new Color(1, 1, 1, 0.85f));
        // The four markers sit 9 pixels out on each diagonal. i = 0 and 1 are the top pair (sy =
        // −1) and i = 2 and 3 the bottom pair; even i goes left and odd i goes right.
        if (Time.time - hitMarkerTime < 0.25f)
        {
            var hc = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < 4; i++)
            {
                float sx = i % 2 == 0 ? -1 : 1, sy = i < 2 ? -1 : 1;
                UI.Fill(new Rect(W / 2 + sx * 9 - 3, H / 2 + sy * 9 - 3, 6, 6), hc);
            }
        }

        // Prompt.
        if (interactor != null && interactor.CurrentPrompt != null)
            UI.ShadowLabel(new Rect(0, H / 2 + 30, W, 30), Pad.Localize(interactor.CurrentPrompt), UI.Center);

        // Drink progress bar above prompt.
        if (hands != null && hands.DrinkProgress > 0f)
            UI.Bar(new Rect(W / 2 - 90, H / 2 + 60, 180, 14), hands.DrinkProgress, new Color(1f, 0.8f, 0.4f), "");

        // "Click to play" appears only while the cursor is not locked and the pause menu is not
        // open.
        if (Cursor.lockState != CursorLockMode.Locked && !PauseMenu3D.Open)
            UI.ShadowLabel(new Rect(0, H / 2 - 70, W, 30), "Click to play", UI.Center);

        // Later calls draw on top of earlier ones wherever they overlap.
        DrawHealth(W, H);
        DrawMana(W, H);
        DrawProgress(W, H);
        DrawQuests(W, H);
        DrawBoss(W, H);
        DrawHotbar(W, H);
        DrawIngredients(W, H);
        DrawMessages(W, H);
        DrawHelp(W, H);
        DrawScoreLine(W);
        DrawVoice(W, H);
        DrawDuel(W, H);
    }

    void DrawHealth(float W, float H)
    {
        // The fill colour moves from red at 0 health to green at full health. The label rounds
        // health up, so 0.3 remaining still reads as 1.
        UI.Bar(new Rect(24, H - 56, 260, 26), me.Health / me.maxHealth,
            Color.Lerp(new Color(0.9f, 0.2f, 0.25f), new Color(0.35f, 0.85f, 0.4f), me.Health / me.maxHealth),
            Mathf.CeilToInt(me.Health) + " / " + me.maxHealth);

        // Active effects.
        float x = 24;
        // Walks every EffectType value in declaration order. Each active effect gets a 92-pixel
        // chip, and chips are placed 98 pixels apart from the left.
        foreach (EffectType t in System.Enum.GetValues(typeof(EffectType)))
        {
            if (!me.Has(t)) continue;
            var r = new Rect(x, H - 90, 92, 26);
            UI.Fill(r, new Color(0, 0, 0, 0.55f));
            // The underline shows the remaining time out of 10 s: 5 s left fills half, and 10 s or
            // more fills it completely.
            UI.Fill(new Rect(r.x, r.yMax - 3, r.width * Mathf.Clamp01(me.Remaining(t) / 10f), 3), PotionLibrary.EffectColor(t));
            var es = new GUIStyle(UI.Center) { fontSize = 13 };
            es.normal.textColor = PotionLibrary.EffectColor(t);
            GUI.Label(r, $"{PotionLibrary.EffectName(t)} {Mathf.CeilToInt(me.Remaining(t))}s", es);
            x += 98;
        }
    }

    void DrawProgress(float W, float H)
    {
        var p = Profile.Data;
        // Nothing is drawn until a profile is loaded.
        if (p == null) return;
        var r = new Rect(24, H - 162, 260, 30);
        UI.Fill(new Rect(r.x, r.y, 34, 30), new Color(1f, 0.75f, 0.3f));
        var ls = new GUIStyle(UI.Center) { fontSize = 15 };
        ls.normal.textColor = new Color(0.15f, 0.08f, 0.2f);
        GUI.Label(new Rect(r.x, r.y, 34, 30), p.level.ToString(), ls);
        float need = Profile.XpForLevel(p.level);
        // The XP bar fills by p.xp divided by Profile.XpForLevel(p.level), and the label rounds
        // that divisor.
        UI.Bar(new Rect(r.x + 38, r.y + 6, 222, 18), p.xp / need, new Color(0.75f, 0.55f, 1f),
               $"{p.xp} / {Mathf.RoundToInt(need)} XP");
        var gs = new GUIStyle(UI.Body) { fontSize = 14 };
        gs.normal.textColor = new Color(1f, 0.85f, 0.35f);
        UI.ShadowLabel(new Rect(r.x, r.y - 24, 260, 22),
            $"{p.gold} gold    {p.dust} dust    {Profile.League(p.elo)} {p.elo}", gs);
    }

    void DrawQuests(float W, float H)
    {
        var p = Profile.Data;
        // The list is skipped when there are no daily quests, even if a weekly quest exists.
        if (p == null || p.daily.Count == 0) return;
        float y = 150;
        var title = new GUIStyle(UI.Small) { fontSize = 11, alignment = TextAnchor.UpperRight };
        title.normal.textColor = new Color(0.75f, 0.95f, 0.6f);
        UI.ShadowLabel(new Rect(W - 330, y, 310, 18), "DAILY QUESTS", title);
        y += 20;
        var qs = new GUIStyle(UI.BodyRight) { fontSize = 13 };
        // Copies the daily list before appending the weekly quest, so the profile's own list is
        // left unchanged. The weekly entry is tagged by reference equality.
        var all = new List<QuestState>(p.daily);
        if (p.weekly != null) all.Add(p.weekly);
        foreach (var q in all)
        {
            qs.normal.textColor = q.done ? new Color(0.6f, 1f, 0.6f, 0.7f) : Color.white;
            UI.ShadowLabel(new Rect(W - 330, y, 310, 20),
                (q == p.weekly ? "[weekly] " : "") + q.text + "  " +
                (q.done ? "done" : $"{q.progress}/{q.target}"), qs);
            y += 20;
        }
    }

    void DrawBoss(float W, float H)
    {
        // Shows the first living, spawned boss within 45 units, in Combatant.All order. The return
        // means at most one boss bar is drawn.
        foreach (var c in Combatant.All)
        {
            if (c.isPlayer || c.Dead || !c.IsSpawned) continue;
            var m = c.GetComponent<Monster>();
            if (m == null || !m.IsBoss) continue;
            if (Vector3.Distance(c.transform.position, me.transform.position) > 45) continue;
            UI.Bar(new Rect(W / 2 - 260, 92, 520, 22), c.Health / c.maxHealth,
                   new Color(0.9f, 0.25f, 0.35f), $"{c.Name}   {Mathf.CeilToInt(c.Health)} / {c.maxHealth}");
            return;
        }
    }

    void DrawMana(float W, float H)
    {
        // Mana is drawn as a thin bar under health, with no label.
        UI.Bar(new Rect(24, H - 26, 260, 12), PlayerWand.Mana / SpellBook.MaxMana,
               new Color(0.35f, 0.55f, 1f), "");
    }

    void DrawSpellbar(float W, float H)
    {
        float size = 62, gap = 8;
        int n = SpellBook.All.Length;
        // Centres the slots. With 5 spells the row is 5 × 62 + 4 × 8 = 342 pixels wide, starting
        // at (W − 342) / 2.
        float total = n * size + (n - 1) * gap;
        float x0 = (W - total) / 2;
        float y = H - size - 22;
        for (int i = 0; i < n; i++)
        {
            var s = SpellBook.All[i];
            var r = new Rect(x0 + i * (size + gap), y, size, size);
            // The selected spell's slot border takes the spell colour; the others get a dark
            // border.
            bool on = PlayerWand.Selected == s.spell;
            UI.Fill(r, on ? s.color : new Color(0, 0, 0, 0.4f));
            var inner = new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6);
            UI.Fill(inner, new Color(0.08f, 0.06f, 0.12f, 0.85f));
            // Element swatch — a spell is a colour, drawn as one.
            UI.Fill(new Rect(inner.center.x - 11, inner.y + 12, 22, 22), s.color);
            UI.Fill(new Rect(inner.center.x - 5, inner.y + 18, 10, 10), Color.Lerp(s.color, Color.white, 0.6f));
            // Cooldown / unaffordable / locked.
            float cd = PlayerWand.CooldownLeft(s.spell);
            bool broke = PlayerWand.Mana < s.cost;
            bool locked = !SpellBook.Unlocked(s.spell);
            // Dims a slot that is on cooldown, too costly for current mana, or locked. Locked
            // slots are darker and show the level they need.
            if (cd > 0 || broke || locked) UI.Fill(inner, new Color(0, 0, 0.1f, locked ? 0.8f : 0.55f));
            if (locked) GUI.Label(inner, "Lv " + s.level, UI.Center);
            var ns = new GUIStyle(UI.Small) { fontSize = 11 };
            GUI.Label(new Rect(inner.x + 3, inner.y + 1, 20, 16), (i + 1).ToString(), ns);
            var cs = new GUIStyle(UI.BodyRight) { fontSize = 11, alignment = TextAnchor.LowerRight };
            cs.normal.textColor = broke ? new Color(1f, 0.4f, 0.4f) : new Color(0.6f, 0.75f, 1f);
            // The cost is drawn as an integer and turns red when mana is short.
            GUI.Label(new Rect(inner.x, inner.y, inner.width - 3, inner.height - 1), ((int)s.cost).ToString(), cs);
        }
        // The selected spell's name and description sit in the same two rows the potion hotbar
        // uses.
        var sel = SpellBook.Get(PlayerWand.Selected);
        var name = new GUIStyle(UI.Center);
        name.normal.textColor = sel.color;
        UI.ShadowLabel(new Rect(0, y - 50, W, 24), sel.name + "  (wand)", name);
        var desc = new GUIStyle(UI.Center) { fontSize = 12, fontStyle = FontStyle.Normal };
        UI.ShadowLabel(new Rect(0, y - 28, W, 20), Pad.Localize(sel.desc + "   |   " + (int)sel.cost + " mana   |   Q = back to potions"), desc);
    }

    void DrawHotbar(float W, float H)
    {
        // Wand mode swaps the potion hotbar for the spell bar.
        if (PlayerWand.WandMode) { DrawSpellbar(W, H); return; }
        float size = 62, gap = 8;
        float total = 5 * size + 4 * gap;
        float x0 = (W - total) / 2;
        float y = H - size - 22;
        // Always draws five slots, which relies on inv.slots holding at least five entries.
        for (int i = 0; i < 5; i++)
        {
            var slot = inv.slots[i];
            var r = new Rect(x0 + i * (size + gap), y, size, size);
            bool sel = i == inv.selected;
            UI.Fill(r, sel ? new Color(1f, 0.75f, 0.4f, 0.9f) : new Color(0, 0, 0, 0.4f));
            var inner = new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6);
            UI.Fill(inner, new Color(0.08f, 0.06f, 0.12f, 0.85f));
            if (!slot.Empty)
            {
                var info = PotionLibrary.Get(slot.type);
                // The bottle is built from three rectangles: a body in the potion colour, a pale
                // neck, and a brown cork on top.
                UI.Fill(new Rect(inner.center.x - 12, inner.y + 18, 24, 26), info.color);
                UI.Fill(new Rect(inner.center.x - 5, inner.y + 8, 10, 11), new Color(0.85f, 0.95f, 1f, 0.6f));
                UI.Fill(new Rect(inner.center.x - 5, inner.y + 5, 10, 4), new Color(0.6f, 0.4f, 0.25f));
                var cs = new GUIStyle(UI.BodyRight) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
                UI.ShadowLabel(new Rect(inner.x, inner.y, inner.width - 3, inner.height - 1), "x" + slot.count, cs);
            }
            var ns = new GUIStyle(UI.Small) { fontSize = 11 };
            GUI.Label(new Rect(inner.x + 3, inner.y + 1, 20, 16), (i + 1).ToString(), ns);
        }
        // Selected potion name.
        var picked = inv.Selected;
        // An empty selected slot shows no name or description.
        if (!picked.Empty)
        {
            var info = PotionLibrary.Get(picked.type);
            var name = new GUIStyle(UI.Center);
            name.normal.textColor = info.color;
            UI.ShadowLabel(new Rect(0, y - 50, W, 24), info.name, name);
            var desc = new GUIStyle(UI.Center) { fontSize = 12, fontStyle = FontStyle.Normal };
            UI.ShadowLabel(new Rect(0, y - 28, W, 20), $"Throw: {info.splashText}   |   Drink: {info.drinkText}", desc);
        }
    }

    void DrawIngredients(float W, float H)
    {
        // The column starts high enough that it ends 110 pixels above the bottom, at 22 pixels per
        // ingredient. With 6 ingredients the first row is at H − 242.
        float y = H - 110 - System.Enum.GetValues(typeof(Ingredient)).Length * 22;
        var s = new GUIStyle(UI.BodyRight) { fontSize = 14 };
        foreach (Ingredient ing in System.Enum.GetValues(typeof(Ingredient)))
        {
            int n = inv.Count(ing);
            var info = PotionLibrary.Ingredients[ing];
            // Ingredients you don't have are still listed but drawn faded.
            UI.Swatch(new Rect(W - 40, y + 4, 14, 14), info.color, n > 0 ? 1f : 0.3f);
            var ss = new GUIStyle(s);
            ss.normal.textColor = n > 0 ? Color.white : new Color(1, 1, 1, 0.35f);
            UI.ShadowLabel(new Rect(W - 260, y, 210, 22), $"{info.name}  x{n}", ss);
            y += 22;
        }
    }

    void DrawMessages(float W, float H)
    {
        // Toasts stack downward from 28% of screen height, 26 pixels apart.
        float y = H * 0.28f;
        // Toasts.
        toasts.RemoveAll(t => Time.time - t.time > 3.5f);
        foreach (var t in toasts)
        {
            float age = Time.time - t.time;
            // Alpha stays at 1 until age 2.5 s, then fades over the last second before the 3.5 s
            // expiry.
            float a = Mathf.Clamp01(3.5f - age);
            var s = new GUIStyle(UI.Center) { fontSize = 17 };
            s.normal.textColor = new Color(t.color.r, t.color.g, t.color.b, a);
            UI.ShadowLabel(new Rect(0, y, W, 26), t.text, s);
            y += 26;
        }
        // Kill feed top-right.
        y = 20;
        // Feed lines don't fade; each one vanishes when it is 6 s old.
        feed.RemoveAll(f => Time.time - f.time > 6f);
        foreach (var f in feed)
        {
            var s = new GUIStyle(UI.BodyRight) { fontSize = 14 };
            UI.ShadowLabel(new Rect(W - 420, y, 400, 22), f.text, s);
            y += 22;
        }
    }

    void DrawHelp(float W, float H)
    {
        var s = new GUIStyle(UI.Small) { fontSize = 12, fontStyle = FontStyle.Normal };
        s.normal.textColor = new Color(1, 1, 1, 0.55f);
        // The control hints switch between pad names from Pad.Name and fixed keyboard text. Dev
        // mode adds the F1 hint to the keyboard version.
        UI.ShadowLabel(new Rect(20, 16, 520, 90),
            Pad.UsingPad
            ? $"Left stick move · {Pad.Name("jump")} jump (x2) · L3 sprint · {Pad.Name("dash")} dash · {Pad.Name("crouch")} crouch\n" +
              $"{Pad.Name("prev")}/{Pad.Name("next")} choose potion · {Pad.Name("fire")} throw · Hold {Pad.Name("alt")} drink · {Pad.Name("wand")} magic wand\n" +
              $"{Pad.Name("interact")} pick up / YEET · D-pad right dance · {Pad.Name("score")} scoreboard · {Pad.Name("pause")} pause"
            : "WASD move · Space jump (twice!) · R dash · Shift sprint · Ctrl crouch\n" +
              "1-5 / wheel choose potion · Left click throw · Hold right click drink · Q magic wand\n" +
              "E pick up / cauldron / 1v1 · F YEET · T dance · G laugh · B taunt · Tab scoreboard · Esc pause" +
              (Lobby.DevMode ? " · F1 test keys" : ""), s);
    }

    // Draw a little speaker so the state is readable without colour alone.
    static void DrawSpeaker(Rect r, Color c)
    {
        // The speaker body fills the left quarter of the rect, covering the middle 40% of its
        // height.
        UI.Fill(new Rect(r.x, r.y + r.height * 0.3f, r.width * 0.25f, r.height * 0.4f), c);
        // Waves pulse while talking — cheap "it's live" feedback.
        for (int i = 0; i < 3; i++)
        {
            // Each bar's height swings between 30% and 100% of the rect, and each bar is
            // phase-shifted by 1.7 radians from the previous one. The bars are centred vertically.
            float p = r.height * (0.3f + 0.7f * Mathf.Abs(Mathf.Sin(Time.time * 12f + i * 1.7f)));
            UI.Fill(new Rect(r.x + r.width * (0.4f + i * 0.2f), r.y + (r.height - p) / 2f, r.width * 0.12f, p), c);
        }
    }

    void DrawVoice(float W, float H)
    {
        var r = new Rect(24, H - 126, 260, 26);
        string mode = VoiceChat.CurrentMode == VoiceChat.Mode.OpenMic ? "Open mic"
                    : VoiceChat.CurrentMode == VoiceChat.Mode.PushToTalk ? Pad.Localize("Hold V to talk")
                    : "Voice off";
        // A microphone error replaces the mode text unless voice is off.
        if (VoiceChat.MicError != null && VoiceChat.CurrentMode != VoiceChat.Mode.Off) mode = VoiceChat.MicError;
        // Green with an animated speaker while transmitting; otherwise a dim, static block.
        var col = VoiceChat.Transmitting ? new Color(0.5f, 1f, 0.6f) : new Color(1, 1, 1, 0.6f);
        if (VoiceChat.Transmitting) DrawSpeaker(new Rect(r.x, r.y + 3, 26, 20), col);
        else UI.Fill(new Rect(r.x + 8, r.y + 6, 10, 14), col);
        var s = new GUIStyle(UI.Body) { fontSize = 13 };
        s.normal.textColor = col;
        UI.ShadowLabel(new Rect(r.x + 34, r.y, 200, r.height), mode + (VoiceChat.MuteOthers ? "  (others muted)" : ""), s);
        // Live level meter so you can see you're being heard without asking.
        if (VoiceChat.CurrentMode != VoiceChat.Mode.Off)
            UI.Fill(new Rect(r.x + 34, r.yMax - 2, Mathf.Clamp01(VoiceChat.MicLevel * 12f) * 120, 3), col);
    }

    void DrawBanner(float W, float H)
    {
        // The banner lasts 4.5 s. Alpha rises over the first 0.25 s and falls over the last
        // second.
        float age = Time.time - bannerTime;
        if (age > 4.5f) return;
        float a = Mathf.Clamp01(4.5f - age) * Mathf.Clamp01(age * 4f);
        // The scale starts at 1 + 0.25 × 1.5 = 1.375 and settles at 1 by 0.25 s, so the title
        // starts at 52 × 1.375 = 71.5, which rounds to 72.
        float scale = 1f + Mathf.Max(0, 0.25f - age) * 1.5f;
        var s = new GUIStyle(UI.CenterBig) { fontSize = Mathf.RoundToInt(52 * scale) };
        s.normal.textColor = new Color(bannerColor.r, bannerColor.g, bannerColor.b, a);
        UI.Fill(new Rect(0, H * 0.22f, W, 120), new Color(0, 0, 0, 0.45f * a));
        UI.ShadowLabel(new Rect(0, H * 0.22f + 10, W, 66), bannerTitle, s);
        var sub = new GUIStyle(UI.Center) { fontSize = 18 };
        sub.normal.textColor = new Color(1, 1, 1, a);
        UI.ShadowLabel(new Rect(0, H * 0.22f + 76, W, 30), bannerSub, sub);
    }

    /// <summary>
    /// Collects spawned fighters, ranked by kills from most to fewest, then by fewer deaths. With A
    /// at 3 kills and 2 deaths and B at 3 kills and 1 death, B comes first.
    /// </summary>
    static List<Combatant> Players()
    {
        var list = new List<Combatant>();
        foreach (var c in Combatant.All) if (c.IsFighter && c.IsSpawned) list.Add(c);
        list.Sort((a, b) => b.Kills != a.Kills ? b.Kills.CompareTo(a.Kills) : a.Deaths.CompareTo(b.Deaths));
        return list;
    }

    void DrawDuel(float W, float H)
    {
        // Challenge prompt in the middle of the screen.
        if (DuelManager.PromptFrom != null)
        {
            // Multiplying the colour by pulse scales its alpha as well as its RGB, so the text
            // breathes between 0.7 and 1.0.
            float pulse = 0.85f + Mathf.Sin(Time.time * 6f) * 0.15f;
            var r = new Rect(W / 2 - 230, H * 0.62f, 460, 70);
            UI.Panel(r);
            var big = new GUIStyle(UI.Center) { fontSize = 18 };
            big.normal.textColor = new Color(1f, 0.8f, 0.4f) * pulse;
            GUI.Label(new Rect(r.x, r.y + 8, r.width, 26), DuelManager.PromptFrom + " challenges you to a 1v1!", big);
            var sub = new GUIStyle(UI.Center) { fontSize = 15 };
            // Counts down 15 s from PromptTime, rounded up. 2.1 s after the prompt it shows 13.
            int secs = Mathf.CeilToInt(15 - (Time.time - DuelManager.PromptTime));
            GUI.Label(new Rect(r.x, r.y + 36, r.width, 24), Pad.Localize("[Y] Accept     [N] Decline") + $"     ({secs})", sub);
        }

        // The score bar appears only while the local player is in a duel.
        if (!DuelManager.InMyDuel) return;

        // Score bar.
        var bar = new Rect(W / 2 - 170, 34, 340, 50);
        // The duel scoreboard is placed at the top centre of the screen.
        UI.Fill(bar, new Color(0.08f, 0.06f, 0.12f, 0.75f));
        UI.Fill(new Rect(bar.x, bar.yMax - 3, bar.width, 3), new Color(1f, 0.6f, 0.25f, 0.9f));
        var score = new GUIStyle(UI.Center) { fontSize = 22, fontStyle = FontStyle.Bold };
        GUI.Label(new Rect(bar.x, bar.y + 2, bar.width, 28),
            $"You  {DuelManager.MyScore} : {DuelManager.TheirScore}  {DuelManager.Opponent}", score);
        var sub2 = new GUIStyle(UI.Center) { fontSize = 12 };
        sub2.normal.textColor = new Color(1, 1, 1, 0.7f);
        GUI.Label(new Rect(bar.x, bar.y + 28, bar.width, 18),
            $"{DuelManager.ArenaName}  ·  Round {DuelManager.Round}  ·  first to {DuelManager.WinsNeeded}", sub2);
    }

    void DrawScoreLine(float W)
    {
        if (DuelManager.InMyDuel) return;   // the HUD above is the duel's own
        // Only shown in the Lobby and Brawl party states, and only when at least two players are
        // listed.
        if (PartyManager.State != PartyState.Lobby && PartyManager.State != PartyState.Brawl) return;
        var players = Players();
        if (players.Count < 2) return;
        // The leader is the top entry of the Players ranking.
        var leader = players[0];
        var s = new GUIStyle(UI.Small) { fontSize = 13 };
        s.normal.textColor = new Color(1f, 0.85f, 0.5f);
        UI.ShadowLabel(new Rect(20, 76, 520, 20),
            $"First to {Combatant.KillsToWin} knockouts  ·  You {me.Kills}  ·  Leader {leader.Name} {leader.Kills}" + Pad.Localize("   (hold Tab)"), s);
    }

    /// <summary>Tab scoreboard.</summary>
    void DrawScoreboard(float W, float H)
    {
        // The panel height is 70 plus 30 per player, so 4 players give 190 pixels.
        var players = Players();
        float rowH = 30;
        float w = 420, h = 70 + players.Count * rowH;
        var r = new Rect((W - w) / 2, H * 0.18f, w, h);
        UI.Panel(r);
        GUI.Label(new Rect(r.x + 20, r.y + 12, w - 40, 28), "Scoreboard", UI.Title);
        var head = new GUIStyle(UI.Small) { alignment = TextAnchor.UpperRight };
        GUI.Label(new Rect(r.xMax - 170, r.y + 18, 70, 20), "KO", head);
        GUI.Label(new Rect(r.xMax - 90,  r.y + 18, 70, 20), "DEATHS", head);
        float y = r.y + 50;
        foreach (var c in players)
        {
            // The local player's row gets a soft highlight, and a player combatant owned by the
            // server is tagged as host.
            if (c == me) UI.Fill(new Rect(r.x + 10, y, w - 20, rowH - 2), new Color(1f, 0.75f, 0.4f, 0.15f));
            GUI.Label(new Rect(r.x + 20, y, w - 200, rowH), c.Name + (c.isPlayer && c.IsOwnedByServer ? "  (host)" : ""), UI.Body);
            GUI.Label(new Rect(r.xMax - 170, y, 70, rowH), c.Kills.ToString(), UI.BodyRight);
            GUI.Label(new Rect(r.xMax - 90, y, 70, rowH), c.Deaths.ToString(), UI.BodyRight);
            y += rowH;
        }
    }

    void DrawWorldStuff()
    {
    }
}
