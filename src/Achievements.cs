/*
 * Defines a fixed list of achievements, each tying a profile counter to a threshold and a title
 * reward. Check reads every entry's current count through Progress and compares it with the
 * target. It records each newly met entry by id in the profile's achievement list and announces it
 * with a banner and sound. UnlockedTitles reads that same list to return the earned titles in
 * table order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Achievements
{
    public class Def
    {
        /// <summary>
        /// stat names a counter passed to Profile.Stat, except the two values starting with '#',
        /// which Progress maps to profile fields instead.
        /// </summary>
        public string id, name, desc, title, stat;
        public int target;
    }

    /// <summary>
    /// Unlocks are stored by id, so ids must stay unique and unchanged; several entries may share
    /// one stat, so a single counter can cross both the 100 and the 1000 ragdoll thresholds.
    /// </summary>
    public static readonly Def[] All = new[]
    {
        new Def { id = "first_brew", name = "First Bubbles", desc = "Brew your first potion", title = "Apprentice", stat = "brew", target = 1 },
        new Def { id = "brew_100", name = "Potion Factory", desc = "Brew 100 potions", title = "Potion Master", stat = "brew", target = 100 },
        new Def { id = "ko_50", name = "Wand Slinger", desc = "Knock out 50 wizards", title = "Wizard Slayer", stat = "ko", target = 50 },
        new Def { id = "wobble_100", name = "Wobbly", desc = "Get ragdolled 100 times", title = "Ragdoll Master", stat = "ragdolled", target = 100 },
        new Def { id = "wobble_1000", name = "Jelly Bones", desc = "Get ragdolled 1000 times", title = "Professional Wobbler", stat = "ragdolled", target = 1000 },
        new Def { id = "monster_100", name = "Monster Hunter", desc = "Defeat 100 monsters", title = "Monster Hunter", stat = "ko_monster", target = 100 },
        new Def { id = "boss_1", name = "King Toppler", desc = "Defeat the Mushroom King", title = "Boss Breaker", stat = "boss_kill", target = 1 },
        new Def { id = "duel_10", name = "Duelist", desc = "Win 10 duels", title = "Duelist", stat = "duel_win", target = 10 },
        new Def { id = "golden_1", name = "Shiny!", desc = "Find a golden ingredient", title = "Gold Digger", stat = "golden_find", target = 1 },
        new Def { id = "secrets", name = "Chaos Theory", desc = "Discover all secret recipes", title = "Chaos Brewer", stat = "secret_found", target = 3 },
        new Def { id = "level_10", name = "Seasoned", desc = "Reach level 10", title = "Seasoned Wizard", stat = "#level", target = 10 },
        new Def { id = "level_25", name = "Archwizard", desc = "Reach level 25", title = "Archwizard", stat = "#level", target = 25 },
        new Def { id = "streak_7", name = "Loyal", desc = "Play 7 days in a row", title = "Loyal", stat = "#streak", target = 7 },
        new Def { id = "knockoff_10", name = "King of the Hill", desc = "Win 10 Knock-Off rounds", title = "King of the Hill", stat = "knockoff_win", target = 10 },
        new Def { id = "quests_25", name = "Busy Bee", desc = "Finish 25 quests", title = "Errand Wizard", stat = "quests", target = 25 }
    };

    public static int Progress(Def d)
    {
        if (d.stat == "#level")
        {
            return Profile.Data.level;
        }
        if (d.stat == "#streak")
        {
            // The best streak is used rather than the current one, so a seven-day run still counts
            // after it is broken.
            return Profile.Data.bestStreak;
        }
        return Profile.Stat(d.stat);
    }

    public static void Check()
    {
        ProfileData p = Profile.Data;
        // With no loaded profile there is nothing to compare against or record into.
        if (p == null)
        {
            return;
        }
        foreach (Def d in All)
        {
            // The Contains test makes each unlock happen once: a brew stat of 100 with target 100
            // unlocks brew_100 on the first call, and later calls skip it. Several entries can
            // unlock in one call, each with its own banner.
            if (!p.achievements.Contains(d.id) && Progress(d) >= d.target)
            {
                p.achievements.Add(d.id);
                PlayerHUD.Banner("Achievement: " + d.name, "New title: \"" + d.title + "\"  (equip it in the Shop)", new Color(1f, 0.8f, 0.3f));
                SoundFX.Play2D(SoundFX.Win, 0.6f);
            }
        }
    }

    public static string[] UnlockedTitles()
    {
        List<string> list = new List<string>();
        foreach (Def d in All)
        {
            if (Profile.Data.achievements.Contains(d.id))
            {
                list.Add(d.title);
            }
        }
        return list.ToArray();
    }
}
