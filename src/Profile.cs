/*
 * Keeps one lazily loaded player profile in memory, read from a JSON file by Load, which every
 * public entry point calls first so callers never see a null profile. Each change goes through
 * Changed, which bumps Version and marks the data dirty; SaveIfNeeded later writes it, throttled.
 * Count is the hub for gameplay events: it tallies stats, pays per-event gold and XP, advances
 * daily and weekly quests and runs achievement checks. Messages reach the UI only through the
 * OnNotice event. A small component at the end passes ragdoll collision speeds to its
 * WizardRagdoll.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

// Persistent wizard profile: saved as JSON in the game's user folder. Drives login streaks,
// quests, the season, ranked ELO, potion mastery and the saved inventory.
public static class Profile
{
    /// <summary>
    /// Measured in unscaled time, so the save throttle keeps running while the game is paused or
    /// slowed.
    /// </summary>
    static float lastSave;
    /// <summary>
    /// dirty means unsaved changes exist; unreadable blocks every save for the rest of the run.
    /// </summary>
    static bool dirty, unreadable;

    /// <summary>
    /// Null until the first Load; Load leaves it non-null.
    /// </summary>
    public static ProfileData Data { get; private set; }
    public static int Version { get; private set; } // bumped on change
    public static event System.Action<string, Color> OnNotice;
    static string PathFile => Path.Combine(Application.persistentDataPath, "wizard_profile.json");

    public static void Load()
    {
        // Makes Load idempotent, so calling it at the top of every public method only costs a null
        // check after the first time.
        if (Data != null) return;

        // A fresh data folder with no profile yet starts from a copy of the main
        // game folder's profile, if there is one.
        try
        {
            // Goes two directories above the data folder, then down a fixed folder path to another
            // profile file. The copy is made only when this folder has no profile yet. Any failure
            // is swallowed.
            var main = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(
                Application.persistentDataPath)), "DefaultCompany", "Wobble Wizards",
                "wizard_profile.json");
            if (!File.Exists(PathFile) && File.Exists(main))
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.Copy(main, PathFile);
            }
        }
        catch { }

        // An unparsable file leaves Data null and a fresh profile is used; the next save then
        // replaces that file. A file that exists but can't be read (locked, a read error) is kept:
        // nothing is saved over it in this run.
        try { if (File.Exists(PathFile)) Data = JsonUtility.FromJson<ProfileData>(File.ReadAllText(PathFile)); }
        catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException) { unreadable = true; }
        catch { }
        if (Data == null) Data = new ProfileData();
        // Resize keeps the mastery counts already stored and pads with zeros. The two lines below
        // instead replace a short array with a fresh one of 16, dropping its old counts.
        if (Data.mastery == null || Data.mastery.Length < 64) System.Array.Resize(ref Data.mastery, 64);
        if (Data.ingredients == null || Data.ingredients.Length < 16) Data.ingredients = new int[16];
        if (Data.golden == null || Data.golden.Length < 16) Data.golden = new int[16];
        foreach (string free in Cosmetics.FreeItems)
            if (!Data.owned.Contains(free)) Data.owned.Add(free);
        // Must run after the arrays and lists are ready, because it writes gold, quests and ELO
        // into Data.
        CheckDayAndSeason();
        // Marks the freshly loaded data dirty, so the first save writes back defaults, free items
        // and any login or season rewards.
        Changed();
    }

    public static void Changed() { Version++; dirty = true; }

    public static void SaveIfNeeded(bool force = false)
    {
        if (Data == null || unreadable || (!dirty && !force)) return;
        // A throttled call leaves dirty set, so a later call after the five seconds still writes.
        if (!force && Time.unscaledTime - lastSave < 5f) return;
        lastSave = Time.unscaledTime;
        dirty = false;
        try { File.WriteAllText(PathFile, JsonUtility.ToJson(Data)); }
        catch { }
    }

    static void Notice(string text, Color c) { OnNotice?.Invoke(text, c); }

    // ---------- XP / gold ----------

    public static int XpForLevel(int level) => Mathf.RoundToInt(100f * Mathf.Pow(level, 1.35f));

    /// <summary>
    /// The loop handles several level-ups from one large grant. XpForLevel(1) is 100 and
    /// XpForLevel(2) is 255. Reaching level 2 pays 50 + 2*10 = 70 gold.
    /// </summary>
    public static void AddXP(int amount)
    {
        Load();
        Data.xp += amount;
        while (Data.xp >= XpForLevel(Data.level))
        {
            Data.xp -= XpForLevel(Data.level);
            Data.level++;
            int bonus = 50 + Data.level * 10;
            Data.gold += bonus;
            Notice("LEVEL " + Data.level + "!  +" + bonus + " gold", new Color(1f, 0.82f, 0.3f));
            string unlock = Cosmetics.UnlockText(Data.level);
            if (unlock != null) Notice("Unlocked: " + unlock, new Color(0.7f, 0.9f, 1f));
            SoundFX.Play2D(SoundFX.Win, 0.6f);
            // With n = 0, Count records no stat or reward. It only runs the achievement check and
            // marks the change.
            Count("level", 0);
        }
        Changed();
    }

    public static void AddGold(int amount) { Load(); Data.gold += amount; Changed(); }
    public static bool Spend(int gold, int dust = 0)
    {
        Load();
        // Nothing is deducted unless both balances cover the cost, so a failed purchase leaves
        // gold and dust untouched.
        if (Data.gold < gold || Data.dust < dust) return false;
        Data.gold -= gold;
        Data.dust -= dust;
        Changed();
        return true;
    }

    // ---------- events / quests / season ----------

    public static int Stat(string key) { Load(); foreach (var s in Data.stats) if (s.key == key) return s.value; return 0; }

    /// <summary>
    /// Rewards are per unit and are multiplied by n in Count. Keys missing here, such as
    /// "ragdolled" or "level", still count toward stats and quests but pay nothing.
    /// </summary>
    static readonly Dictionary<string, (int xp, int gold)> EventRewards = new Dictionary<string, (int, int)>
    {
        { "gather", (5, 1) }, { "brew", (10, 2) }, { "hit", (4, 1) }, { "ko", (40, 15) },
        { "ko_monster", (25, 10) }, { "boss_kill", (250, 300) }, { "duel_win", (100, 80) },
        { "knockoff_win", (60, 40) }, { "drink", (3, 0) }, { "cast", (2, 0) }, { "rare_find", (15, 5) },
        { "golden_find", (80, 50) }, { "secret_found", (150, 150) }
    };

    public static void Count(string key, int n = 1)
    {
        Load();
        // Zero or negative n skips stats, rewards and quests. Achievements are still checked and
        // the profile still marked changed.
        if (n > 0)
        {
            var st = Data.stats.Find(s => s.key == key);
            if (st == null) { st = new StatEntry { key = key }; Data.stats.Add(st); }
            st.value += n;

            if (EventRewards.TryGetValue(key, out var r))
            {
                if (r.gold > 0) Data.gold += r.gold * n;
                // AddXP may level up, and its own Count("level", 0) call comes back here with n =
                // 0.
                if (r.xp > 0) AddXP(r.xp * n);
            }
            foreach (var q in Data.daily) Advance(q, key, n);
            if (Data.weekly != null) Advance(Data.weekly, key, n);
        }
        Achievements.Check();
        Changed();
    }

    static void Advance(QuestState q, string key, int n)
    {
        // Finished quests and quests for other keys are ignored.
        if (q.done || q.key != key) return;
        // Progress is clamped, so an overshoot of 25 on a target of 20 is stored as 20.
        q.progress = Mathf.Min(q.target, q.progress + n);
        if (q.progress >= q.target)
        {
            q.done = true;
            Data.gold += q.gold;
            Notice("Quest done: " + q.text + "  +" + q.gold + " gold", new Color(0.6f, 1f, 0.6f));
            SoundFX.Play2D(SoundFX.Brew, 0.7f);
            AddXP(q.xp);
            // The "quests" stat is raised directly rather than through Count, so finishing a quest
            // never pays event rewards or advances other quests.
            var qd = Data.stats.Find(s => s.key == "quests");
            if (qd == null) { qd = new StatEntry { key = "quests" }; Data.stats.Add(qd); }
            qd.value++;
        }
    }

    /// <summary>
    /// Three distinct entries are drawn from this pool each day. The weekly quest uses one entry
    /// from the pool below.
    /// </summary>
    static readonly (string key, int target, string text, int gold, int xp)[] DailyPool =
    {
        ("gather", 20, "Gather 20 ingredients", 60, 80),
        ("brew", 5, "Brew 5 potions", 60, 80),
        ("hit", 15, "Hit 15 targets", 50, 70),
        ("ko", 3, "Knock out 3 wizards", 90, 120),
        ("ko_monster", 5, "Defeat 5 monsters", 80, 100),
        ("duel_win", 1, "Win a duel", 100, 120),
        ("cast", 30, "Cast 30 spells", 50, 60),
        ("drink", 5, "Drink 5 potions", 40, 50),
        ("knockoff_win", 1, "Win a Knock-Off round", 90, 110),
        ("rare_find", 2, "Find 2 rare ingredients", 70, 90),
        ("ragdolled", 5, "Get ragdolled 5 times", 40, 50)
    };
    static readonly (string key, int target, string text, int gold, int xp)[] WeeklyPool =
    {
        ("ko", 25, "Knock out 25 wizards", 500, 600),
        ("brew", 40, "Brew 40 potions", 400, 500),
        ("ko_monster", 40, "Defeat 40 monsters", 450, 550),
        ("boss_kill", 1, "Defeat the Mushroom King", 600, 700)
    };

    static QuestState MakeQuest((string key, int target, string text, int gold, int xp) t) =>
        new QuestState { key = t.key, target = t.target, text = t.text, gold = t.gold, xp = t.xp };

    static void CheckDayAndSeason()
    {
        // Uses local time, so the day, week and month keys below follow the player's clock.
        string today = System.DateTime.Now.ToString("yyyy-MM-dd");
        if (Data.lastLogin != today)
        {
            string yesterday = System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            // The streak grows only if the last login was exactly the previous calendar day. A gap
            // or a first login resets it to 1.
            Data.streak = Data.lastLogin == yesterday ? Data.streak + 1 : 1;
            Data.bestStreak = Mathf.Max(Data.bestStreak, Data.streak);
            Data.lastLogin = today;
            // Day 3 pays 75 gold and day 8 pays 175. Days 7 and 14 pay 175 + 300 = 475.
            int reward = 25 * Mathf.Min(Data.streak, 7) + (Data.streak % 7 == 0 ? 300 : 0);
            Data.gold += reward;
            // Kept pending because Load can run before any OnNotice listener is attached.
            // ShowPendingNotices delivers it later.
            pendingStreakNotice = "Day " + Data.streak + " login streak!  +" + reward + " gold";
        }

        if (Data.questDay != today)
        {
            Data.questDay = today;
            Data.daily.Clear();
            // Drawing without replacement from an index list ensures the three daily quests
            // differ. The seed is the day key's hash.
            var rng = new System.Random(today.GetHashCode());
            var pool = new List<int>();
            for (int i = 0; i < DailyPool.Length; i++) pool.Add(i);
            for (int i = 0; i < 3; i++)
            {
                int idx = rng.Next(pool.Count);
                Data.daily.Add(MakeQuest(DailyPool[pool[idx]]));
                pool.RemoveAt(idx);
            }
        }
        // ISO weeks: they start on Monday, week 1 is the first week with four or more days in the
        // year, and a week that spans the new year keeps one key, with the year it belongs to.
        string week = ISOWeek.GetYear(System.DateTime.Now) + "-W" + ISOWeek.GetWeekOfYear(System.DateTime.Now);
        if (Data.questWeek != week)
        {
            Data.questWeek = week;
            // The weekly quest is the key's hash taken modulo the four weekly entries.
            Data.weekly = MakeQuest(WeeklyPool[Mathf.Abs(week.GetHashCode()) % WeeklyPool.Length]);
        }

        string month = System.DateTime.Now.ToString("yyyy-MM");
        if (Data.season != month)
        {
            // Skipped on the first load, when no season was stored, so there is no end-of-season
            // payout or reset then.
            if (!string.IsNullOrEmpty(Data.season))
            {
                int[] ends = { 100, 250, 500, 1000, 2000 };
                // Paid by the best ELO of the season. A best of 1300 is Gold, index 2, which pays
                // 500.
                int got = ends[LeagueIndex(Data.bestEloThisSeason)];
                Data.gold += got;
                pendingSeasonNotice = "New season! Last season: " + League(Data.bestEloThisSeason) + "  +" + got + " gold";
                // Halves the distance from 1000: 1400 becomes 1200 and 800 becomes 900.
                Data.elo = 1000 + (Data.elo - 1000) / 2; // soft reset
            }
            Data.season = month;
            // The new season's best starts at the rating after the reset.
            Data.bestEloThisSeason = Data.elo;
        }
    }

    static string pendingStreakNotice, pendingSeasonNotice;
    /// <summary>
    /// Each notice is shown once and then cleared.
    /// </summary>
    public static void ShowPendingNotices()
    {
        if (pendingStreakNotice != null) { Notice(pendingStreakNotice, new Color(1f, 0.75f, 0.35f)); pendingStreakNotice = null; }
        if (pendingSeasonNotice != null) { Notice(pendingSeasonNotice, new Color(0.7f, 0.9f, 1f)); pendingSeasonNotice = null; }
    }

    // ---------- ranked ----------

    static readonly string[] Leagues = { "Bronze", "Silver", "Gold", "Diamond", "Archmage" };
    /// <summary>
    /// Bounds are exclusive upper limits: 1099 is Bronze, 1100 is Silver, and 1600 or more is
    /// Archmage.
    /// </summary>
    public static int LeagueIndex(int elo) => elo < 1100 ? 0 : elo < 1250 ? 1 : elo < 1400 ? 2 : elo < 1600 ? 3 : 4;
    public static string League(int elo) => Leagues[LeagueIndex(elo)];
    public static Color LeagueColor(int elo) => new[] { new Color(0.8f, 0.5f, 0.3f), new Color(0.8f, 0.85f, 0.9f),
        new Color(1f, 0.8f, 0.3f), new Color(0.5f, 0.9f, 1f), new Color(0.85f, 0.5f, 1f) }[LeagueIndex(elo)];

    public static void DuelResult(bool won, int opponentElo)
    {
        Load();
        // Standard Elo expected score with K = 32. Against an equal rating, expected is 0.5, so a
        // win gives +16 and a loss gives -16.
        float expected = 1f / (1f + Mathf.Pow(10f, (opponentElo - Data.elo) / 400f));
        int delta = Mathf.RoundToInt(32f * ((won ? 1f : 0f) - expected));
        int before = LeagueIndex(Data.elo);
        // The rating never goes below 0.
        Data.elo = Mathf.Max(0, Data.elo + delta);
        Data.bestEloThisSeason = Mathf.Max(Data.bestEloThisSeason, Data.elo);
        Notice("Ranked: " + (delta >= 0 ? "+" : "") + delta + "  (" + Data.elo + " " + League(Data.elo) + ")", LeagueColor(Data.elo));
        // Only upward league changes get a notice. A demotion shows just the rating line.
        if (LeagueIndex(Data.elo) > before) Notice("Promoted to " + League(Data.elo) + "!", LeagueColor(Data.elo));
        Changed();
    }

    // ---------- mastery ----------

    static readonly int[] MasteryNeeded = { 10, 30, 75, 150, 300 };
    public static int MasteryTier(PotionType t)
    {
        Load();
        // Mastery is indexed by the enum value, and Load sizes the array to at least 64.
        int uses = Data.mastery[(int)t], tier = 0;
        // The tier is the number of thresholds met, 0 to 5. For example, 75 uses gives tier 3, so
        // MasteryPower is 1.15.
        foreach (int n in MasteryNeeded) if (uses >= n) tier++;
        return tier;
    }
    public static float MasteryPower(PotionType t) => 1f + MasteryTier(t) * 0.05f;
    public static void UsePotion(PotionType t)
    {
        Load();
        int before = MasteryTier(t);
        Data.mastery[(int)t]++;
        int after = MasteryTier(t);
        // The stars shown equal the new tier.
        if (after > before) Notice(PotionLibrary.Get(t).name + " mastery " + new string('*', after), new Color(1f, 0.85f, 0.4f));
        Changed();
    }

    // ---------- inventory persistence ----------

    public static void SaveInventory(PlayerInventory inv)
    {
        Load();
        // Copies only up to the shorter of the two arrays.
        for (int i = 0; i < inv.ingredients.Length && i < Data.ingredients.Length; i++) Data.ingredients[i] = inv.ingredients[i];
        for (int i = 0; i < inv.golden.Length && i < Data.golden.Length; i++) Data.golden[i] = inv.golden[i];
        // Slots and known recipes are rebuilt from scratch as plain ints. The file is written only
        // by a later SaveIfNeeded.
        Data.slots.Clear();
        foreach (var s in inv.slots) Data.slots.Add(new SavedSlot { type = (int)s.type, count = s.count, golden = s.golden });
        Data.knownRecipes.Clear();
        foreach (var k in inv.known) Data.knownRecipes.Add((int)k);
        Changed();
    }
}

// Forwards Rigidbody bonks from ANY ragdoll part to the arbitrating WizardRagdoll.
public class RagdollBonk : MonoBehaviour
{
    public WizardRagdoll doll;
    /// <summary>
    /// Passes only the impact speed. If doll is unassigned, collisions are ignored.
    /// </summary>
    void OnCollisionEnter(Collision c) { if (doll != null) doll.Bonk(c.relativeVelocity.magnitude); }
}
