/*
 * Serializable data classes for a player profile: level, currencies, rating, streaks, daily and
 * weekly quests, named stats, unlocks, recipe knowledge, appearance and inventory slots, with
 * field initialisers giving a new player's starting values.
 */
using System.Collections.Generic;

[System.Serializable]
public class StatEntry { public string key; public int value; }

[System.Serializable]
public class QuestState { public string key; public int target; public int progress; public int gold; public int xp; public string text; public bool done; }

[System.Serializable]
public class SavedSlot { public int type; public int count; public bool golden; }

[System.Serializable]
public class ProfileData
{
    /// <summary>
    /// A new profile starts at level 1 with 150 gold and a rating of 1000.
    /// </summary>
    public int level = 1, xp = 0, gold = 150, elo = 1000, bestEloThisSeason = 1000;
    public int dust = 0;
    public int streak = 0, bestStreak = 0;
    public string season = "";
    public string lastLogin = "", questDay = "", questWeek = "";
    public QuestState weekly;
    public List<QuestState> daily = new List<QuestState>();
    public List<StatEntry> stats = new List<StatEntry>();
    public List<string> owned = new List<string>();
    public List<string> achievements = new List<string>();
    public List<string> secrets = new List<string>();
    /// <summary>
    /// Recipes are kept as ints rather than enum values.
    /// </summary>
    public List<int> knownRecipes = new List<int>();  // store ints
    /// <summary>
    /// Fixed-size arrays keep their length through serialization, so indices stay valid.
    /// </summary>
    public int[] mastery = new int[64];
    /// <summary>
    /// Appearance is a single pipe-separated string of six tagged values.
    /// </summary>
    public string look = "r0|h0|hs0|b0|w0|s0";
    public string title = "";
    /// <summary>
    /// Ingredient and golden counts are both indexed over 16 positions.
    /// </summary>
    public int[] ingredients = new int[16];
    public int[] golden = new int[16];
    public List<SavedSlot> slots = new List<SavedSlot>();
    public int wandTier = 0;
}
