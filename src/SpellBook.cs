/*
 * Holds the static table of spell stats and turns the saved wand tier and player level into mana,
 * regeneration, cooldown scaling and spell unlocks.
 */
using UnityEngine;

public class SpellInfo
{
    public Spell spell;
    public string name, desc;
    public Color color;
    public float cost, cooldown;
    public int level = 1;   // tower level that unlocks it
}

public static class SpellBook
{
    /// <summary>
    /// Get indexes this array by the Spell enum's integer value, so entries must stay in enum order
    /// with no gaps.
    /// </summary>
    public static readonly SpellInfo[] All = new SpellInfo[]
    {
        new SpellInfo { spell = Spell.Zap,         name = "Zap",    desc = "Fast magic bolt, 12 damage", color = new Color(0.5f, 0.8f, 1f), cost = 10, cooldown = 0.3f },
        new SpellInfo { spell = Spell.Fireball,    name = "Fireball", desc = "Explodes: 18 damage + burning", color = new Color(1f, 0.5f, 0.15f), cost = 30, cooldown = 0.9f },
        new SpellInfo { spell = Spell.WobbleBlast, name = "Wobble Blast", desc = "Blasts everyone in front of you away (ragdoll!)", color = new Color(1f, 0.55f, 0.9f), cost = 35, cooldown = 1.5f },
        new SpellInfo { spell = Spell.Blink,       name = "Blink", desc = "Teleport 7 m forward", color = new Color(0.4f, 0.95f, 0.85f), cost = 25, cooldown = 1.2f },
        new SpellInfo { spell = Spell.Heal,        name = "Heal",   desc = "Heal 25 HP + regeneration", color = new Color(0.45f, 1f, 0.5f), cost = 45, cooldown = 3f },
        new SpellInfo { spell = Spell.Meteor,      name = "Meteor", desc = "Calls a meteor down where you aim: 30 damage, ragdolls", color = new Color(1f, 0.35f, 0.1f), cost = 60, cooldown = 6f, level = 8 },
    };

    static int Tier
    {
        get
        {
            // With no profile loaded the first wand tier is used; otherwise the saved tier is
            // clamped into the WandTiers range so a bad save value can't index past the table.
            if (Profile.Data == null) return 0;
            return Mathf.Clamp(Profile.Data.wandTier, 0, Cosmetics.WandTiers.Length - 1);
        }
    }
    public static float MaxMana       => Cosmetics.WandTiers[Tier].mana;   // bigger pool on better wands
    public static float ManaRegen     => Cosmetics.WandTiers[Tier].refill;
    public static float CooldownFactor => Cosmetics.WandTiers[Tier].cd;  // <1 = spells recharge faster
    /// Level-locked spells (Meteor) aren't offered until you've reached their tower level.
    public static bool Unlocked(Spell s) => Profile.Data == null || Profile.Data.level >= Get(s).level;

    /// <summary>
    /// Unlocked also uses this: a missing profile unlocks everything, otherwise the profile level
    /// must reach the entry's level, so Meteor needs level 8.
    /// </summary>
    public static SpellInfo Get(Spell s) { return All[(int)s]; }
}
