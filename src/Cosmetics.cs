/*
 * Holds the cosmetics catalogue and the wizard's chosen look, which is saved in Profile.Data.look
 * as a short encoded string. Each cosmetic is an Item that All builds on first use from the name
 * arrays and local price and level tables, and the same list is then reused. Equipped and Equip
 * decode the saved look, read or set the one field that matches the item's category, and Equip
 * encodes it back. Buy checks ownership, level and achievement, spends gold, records the item's id
 * in Profile.Data.owned and then equips it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The wizard's look, encoded to and decoded from a short string.</summary>
public struct WizardLook
{
    /// <summary>
    /// Each field is an index into a catalogue array; skin indexes Skins, where 0 is the Classic
    /// Wizard entry that Skin() maps to null.
    /// </summary>
    public int robe, hat, hatStyle, beard, wand, scream, skin;

    public string Encode()
    {
        // For example, robe 2, hat 0, hatStyle 1, beard 3, wand 0, scream 2 and skin 0 encode to
        // "r2|h0|hs1|b3|w0|s2"; the skin part is added only when skin is above 0, so any lower
        // skin decodes back as 0.
        return "r" + robe + "|h" + hat + "|hs" + hatStyle + "|b" + beard + "|w" + wand + "|s" + scream + (skin > 0 ? "|k" + skin : "");
    }

    public static WizardLook Decode(string s)
    {
        WizardLook l = new WizardLook();
        // A null or empty string gives a look with every field at 0.
        if (string.IsNullOrEmpty(s)) return l;
        foreach (string part in s.Split('|'))
        {
            // "hs" must be tested before "h", because "hs1" also starts with "h" and would
            // otherwise set hat from "s1", which fails to parse and sets hat to 0. A failed parse
            // always writes 0, parts with unknown prefixes are skipped, and a repeated prefix
            // keeps the last value.
            if (part.StartsWith("hs")) int.TryParse(part.Substring(2), out l.hatStyle);
            else if (part.StartsWith("r")) int.TryParse(part.Substring(1), out l.robe);
            else if (part.StartsWith("h")) int.TryParse(part.Substring(1), out l.hat);
            else if (part.StartsWith("b")) int.TryParse(part.Substring(1), out l.beard);
            else if (part.StartsWith("w")) int.TryParse(part.Substring(1), out l.wand);
            else if (part.StartsWith("s")) int.TryParse(part.Substring(1), out l.scream);
            else if (part.StartsWith("k")) int.TryParse(part.Substring(1), out l.skin);
        }
        return l;
    }

    /// <summary>
    /// The clamp keeps any index inside Colors: robe 20 gives Rainbow Gold (index 11) and robe -1
    /// gives Ruby.
    /// </summary>
    public Color RobeColor { get { return Cosmetics.Colors[Mathf.Clamp(robe, 0, Cosmetics.Colors.Length - 1)].Item2; } }
    public Color HatColor { get { return Cosmetics.Colors[Mathf.Clamp(hat, 0, Cosmetics.Colors.Length - 1)].Item2; } }
}

/// <summary>The cosmetics catalogue: colors, styles, prices and level gates.</summary>
public static class Cosmetics
{
    /// <summary>
    /// One entry in the shop; id is a category prefix plus index, using the same prefixes as the
    /// encoded look, and index is the value written into that look field.
    /// </summary>
    public class Item
    {
        public string id, name, category;
        public int price;
        public int level;
        public int index;
        public int rarity; // 0 Common 1 Rare 2 Epic 3 Legendary
        public string achievement; // also needs this achievement to buy, if set
        public Color color;
    }

    public static readonly string[] RarityNames = { "Common", "Rare", "Epic", "Legendary" };
    public static readonly Color[] RarityColors = { new Color(0.85f, 0.85f, 0.9f), new Color(0.4f, 0.7f, 1f), new Color(0.8f, 0.45f, 1f), new Color(1f, 0.78f, 0.3f) };

    // Complete costumes: each changes the whole look at once.
    public class SkinDef
    {
        public string name;
        public int rarity;
        public int price; // 0 = free
        public int level;
        public string achievement; // also needs this achievement to buy, if set
        /// <summary>
        /// Colors that a costume applies to the whole look at once.
        /// </summary>
        public Color robe, hat, skinTone, hair, aura;
        public float robeGlow; // glow amount
        public int hatStyle, beard;
    }
    /// <summary>
    /// Tone and White are shared by several skins; None has alpha 0 and is used as the aura of
    /// several skins.
    /// </summary>
    private static readonly Color Tone = new Color(1f, 0.76f, 0.62f), White = new Color(0.93f, 0.93f, 0.96f), None = new Color(0, 0, 0, 0);
    /// <summary>
    /// The array position is the skin value saved in looks and the number in item ids "k"+i, so
    /// reordering entries changes what saved profiles show. Entry 0 leaves everything at default
    /// values, so its level is 0 and its colors are all zero.
    /// </summary>
    public static readonly SkinDef[] Skins =
    {
        new SkinDef { name = "Classic Wizard", rarity = 0 },
        new SkinDef { name = "Frost Archmage", rarity = 1, price = 800, level = 4, robe = C(0.55f,0.8f,1f), hat = C(0.92f,0.97f,1f), skinTone = C(0.8f,0.9f,1f), hair = C(0.85f,0.95f,1f), robeGlow = 0.15f, hatStyle = 1, beard = 0, aura = C(0.7f,0.9f,1f) },
        new SkinDef { name = "Fire Lord", rarity = 2, price = 1500, level = 7, robe = C(0.55f,0.08f,0.05f), hat = C(0.12f,0.08f,0.08f), skinTone = C(1f,0.62f,0.45f), hair = C(1f,0.5f,0.1f), robeGlow = 0.35f, hatStyle = 1, beard = 1, aura = C(1f,0.45f,0.1f) },
        new SkinDef { name = "Bone Mage", rarity = 2, price = 500, level = 1, achievement = "wobble_100", robe = C(0.12f,0.1f,0.14f), hat = C(0.18f,0.15f,0.2f), skinTone = C(0.93f,0.91f,0.82f), hair = C(0.6f,0.6f,0.6f), hatStyle = 0, beard = -1, aura = C(0.4f,1f,0.5f) },
        new SkinDef { name = "Swamp Frog", rarity = 1, price = 600, level = 3, robe = C(0.45f,0.6f,0.25f), hat = C(0.3f,0.65f,0.3f), skinTone = C(0.45f,0.8f,0.35f), hair = C(0.3f,0.55f,0.25f), hatStyle = 2, beard = -1, aura = None },
        new SkinDef { name = "Captain Potionbeard", rarity = 1, price = 900, level = 5, robe = C(0.15f,0.2f,0.42f), hat = C(0.1f,0.08f,0.1f), skinTone = C(0.95f,0.7f,0.55f), hair = C(0.12f,0.1f,0.1f), hatStyle = 2, beard = 2, aura = None },
        new SkinDef { name = "Robo-Wizard 3000", rarity = 2, price = 1800, level = 9, robe = C(0.6f,0.63f,0.68f), hat = C(0.45f,0.48f,0.55f), skinTone = C(0.72f,0.75f,0.8f), hair = C(0.3f,0.32f,0.36f), robeGlow = 0.05f, hatStyle = 1, beard = 3, aura = None },
        new SkinDef { name = "Pumpkin King", rarity = 2, price = 1400, level = 6, robe = C(0.25f,0.15f,0.3f), hat = C(0.2f,0.4f,0.15f), skinTone = C(1f,0.55f,0.12f), hair = C(0.35f,0.22f,0.1f), hatStyle = 0, beard = -1, aura = C(1f,0.6f,0.15f) },
        new SkinDef { name = "Galaxy Sage", rarity = 3, price = 4000, level = 14, robe = C(0.2f,0.08f,0.4f), hat = C(0.08f,0.06f,0.25f), skinTone = C(0.75f,0.7f,1f), hair = C(0.95f,0.9f,1f), robeGlow = 0.45f, hatStyle = 1, beard = 0, aura = C(0.8f,0.6f,1f) },
        new SkinDef { name = "Golden Emperor", rarity = 3, price = 2500, level = 1, achievement = "boss_1", robe = C(1f,0.75f,0.2f), hat = C(1f,0.8f,0.25f), skinTone = Tone, hair = White, robeGlow = 0.5f, hatStyle = 3, beard = 4, aura = C(1f,0.85f,0.35f) },
        new SkinDef { name = "Candy Witch", rarity = 1, price = 700, level = 2, robe = C(1f,0.55f,0.75f), hat = C(0.5f,0.95f,0.85f), skinTone = Tone, hair = C(1f,0.85f,0.95f), hatStyle = 4, beard = 3, aura = C(1f,0.6f,0.85f) },
        new SkinDef { name = "Santa Wizard", rarity = 1, price = 1000, level = 5, robe = C(0.85f,0.12f,0.15f), hat = C(0.85f,0.12f,0.15f), skinTone = Tone, hair = White, hatStyle = 4, beard = 4, aura = C(1f,1f,1f) },
        new SkinDef { name = "Shadow Ninja", rarity = 2, price = 1600, level = 8, robe = C(0.08f,0.07f,0.1f), hat = C(0.1f,0.08f,0.12f), skinTone = C(0.85f,0.65f,0.5f), hair = C(0.1f,0.08f,0.1f), hatStyle = 0, beard = -1, aura = None },
        new SkinDef { name = "Mushroom Sprite", rarity = 0, price = 300, level = 1, robe = C(0.9f,0.82f,0.65f), hat = C(0.9f,0.2f,0.22f), skinTone = Tone, hair = C(0.55f,0.38f,0.25f), hatStyle = 2, beard = 1, aura = None },
    };
    /// <summary>
    /// Index 0 and any out-of-range index give null; for example Skin(1) is Frost Archmage and
    /// Skin(0) is null.
    /// </summary>
    public static SkinDef Skin(int i) { return (i <= 0 || i >= Skins.Length) ? null : Skins[i]; }

    /// <summary>
    /// Robe and hat values index this array, and All reads its local prices and levels tables at
    /// the same positions, so those tables need at least as many entries as this array.
    /// </summary>
    public static readonly (string, Color)[] Colors =
    {
        ("Ruby", new Color(0.85f,0.3f,0.32f)), ("Royal Purple", new Color(0.5f,0.32f,0.85f)),
        ("Ocean", new Color(0.25f,0.55f,0.9f)), ("Moss", new Color(0.35f,0.7f,0.35f)),
        ("Pumpkin", new Color(0.95f,0.6f,0.2f)), ("Bubblegum", new Color(0.95f,0.45f,0.75f)),
        ("Teal", new Color(0.2f,0.7f,0.65f)), ("Midnight", new Color(0.2f,0.18f,0.35f)),
        ("Snow", new Color(0.92f,0.92f,0.97f)), ("Sunflower", new Color(1f,0.82f,0.25f)),
        ("Shadow", new Color(0.12f,0.1f,0.12f)), ("Rainbow Gold", new Color(1f,0.72f,0.2f)),
    };
    /// <summary>
    /// These arrays are indexed by look fields, and All pairs each one with price and level tables
    /// of the same length.
    /// </summary>
    public static readonly string[] HatStyles = { "Floppy Classic", "Tall Tower", "Witchy Wide", "Golden Crown", "Party Cone" };
    public static readonly string[] Beards = { "Long Wavy", "Short Fluffy", "Braided", "Mustache Only", "Huge Santa" };
    public static readonly string[] Wands = { "Oak", "Ebony", "Crystal", "Golden", "Candy Cane" };
    public static readonly string[] Screams = { "Classic Yelp", "Squeaky Mouse", "Deep Troll", "Opera Diva" };

    /// <summary>
    /// These strings must match the category values set in All, because Equipped and Equip switch
    /// on them.
    /// </summary>
    public static readonly string[] Categories = { "Skins", "Robes", "Hat Colors", "Hats", "Beards", "Wands", "Ragdoll Screams" };

    // Wand tiers: { gold, star dust, max mana, mana refill per s, cooldown multiplier }.
    public static readonly (int gold, int dust, float mana, float refill, float cd)[] WandTiers =
    {
        (0,    0,   100, 14, 1),
        (300,  10,  120, 16, 1.0f),
        (800,  30,  140, 19, 0.9f),
        (2000, 80,  170, 22, 0.8f),
    };

    /// <summary>
    /// Filled once by All and returned on every later access.
    /// </summary>
    private static List<Item> items;

    private static Color C(float r, float g, float b) { return new Color(r, g, b); }

    public static List<Item> All
    {
        get
        {
            // The list is built only on first access; items added to or removed from the returned
            // list change the catalogue for every caller.
            if (items != null) return items;
            items = new List<Item>();
            // Hat colors cost half the robe price with integer division, so index 2 costs 100 as a
            // robe and 50 as a hat, and Rainbow Gold costs 1500 and 750.
            int[] prices = { 0, 0, 100, 100, 150, 200, 200, 300, 300, 400, 600, 1500 };
            int[] levels = { 1, 1, 1, 2, 3, 4, 5, 6, 8, 10, 12, 20 };
            for (int i = 0; i < Colors.Length; i++)
            {
                items.Add(new Item { id = "robe" + i, name = Colors[i].Item1 + " Robe", category = "Robes", price = prices[i], level = levels[i], index = i, color = Colors[i].Item2 });
                items.Add(new Item { id = "hat" + i, name = Colors[i].Item1 + " Hat", category = "Hat Colors", price = prices[i] / 2, level = levels[i], index = i, color = Colors[i].Item2 });
            }
            int[] hp = { 0, 400, 600, 2500, 800 }, hl = { 1, 3, 6, 15, 9 };
            for (int i = 0; i < HatStyles.Length; i++) items.Add(new Item { id = "hs" + i, name = HatStyles[i], category = "Hats", price = hp[i], level = hl[i], index = i });
            int[] bp = { 0, 300, 500, 400, 900 }, bl = { 1, 2, 5, 4, 11 };
            for (int i = 0; i < Beards.Length; i++) items.Add(new Item { id = "b" + i, name = Beards[i], category = "Beards", price = bp[i], level = bl[i], index = i });
            int[] wp = { 0, 350, 900, 2000, 1200 }, wl = { 1, 3, 8, 16, 12 };
            for (int i = 0; i < Wands.Length; i++) items.Add(new Item { id = "w" + i, name = Wands[i] + " Wand", category = "Wands", price = wp[i], level = wl[i], index = i });
            int[] sp = { 0, 300, 300, 700 }, sl = { 1, 2, 4, 7 };
            for (int i = 0; i < Screams.Length; i++) items.Add(new Item { id = "s" + i, name = Screams[i], category = "Ragdoll Screams", price = sp[i], level = sl[i], index = i });
            // Skin levels are raised to at least 1, so Classic Wizard needs level 1. Its color
            // uses Ruby because its own robe color is all zero.
            for (int i = 0; i < Skins.Length; i++)
                items.Add(new Item { id = "k" + i, name = Skins[i].name, category = "Skins", price = Skins[i].price, level = Mathf.Max(1, Skins[i].level), index = i, rarity = Skins[i].rarity, achievement = Skins[i].achievement, color = i == 0 ? Colors[0].Item2 : Skins[i].robe });
            return items;
        }
    }

    /// <summary>Items a new wizard owns for free.</summary>
    public static IEnumerable<string> FreeItems
    {
        // All yields nine ids: robe0, robe1, hat0, hat1, hs0, b0, w0, s0 and k0. The ids are
        // produced lazily, each time the property is enumerated.
        get { foreach (Item i in All) if (i.price == 0) yield return i.id; }
    }

    /// <summary>True while an item needs an achievement the player has not earned.</summary>
    public static bool AchievementLocked(Item i)
    {
        // An item with no achievement set is never locked.
        return !string.IsNullOrEmpty(i.achievement) && !Profile.Data.achievements.Contains(i.achievement);
    }
    public static string AchievementName(Item i)
    {
        // If no achievement definition has the item's id, the raw id is returned instead.
        foreach (Achievements.Def a in Achievements.All) if (a.id == i.achievement) return a.name + ": " + a.desc;
        return i.achievement;
    }
    public static bool Owned(Item i) { return Profile.Data.owned.Contains(i.id); }
    public static bool Equipped(Item i)
    {
        // The saved look is decoded on every call, so the result always reflects the current
        // profile.
        WizardLook l = WizardLook.Decode(Profile.Data.look);
        switch (i.category)
        {
            case "Robes": return l.robe == i.index;
            case "Hat Colors": return l.hat == i.index;
            case "Hats": return l.hatStyle == i.index;
            case "Beards": return l.beard == i.index;
            case "Wands": return l.wand == i.index;
            case "Skins": return l.skin == i.index;
            // The default case covers "Ragdoll Screams" and any other category.
            default: return l.scream == i.index;
        }
    }
    public static void Equip(Item i)
    {
        // Equip sets the field without checking ownership; Buy checks ownership before it calls
        // Equip.
        WizardLook l = WizardLook.Decode(Profile.Data.look);
        switch (i.category)
        {
            case "Robes": l.robe = i.index; break;
            case "Hat Colors": l.hat = i.index; break;
            case "Hats": l.hatStyle = i.index; break;
            case "Beards": l.beard = i.index; break;
            case "Wands": l.wand = i.index; break;
            case "Skins": l.skin = i.index; break;
            default: l.scream = i.index; break;
        }
        // The look is encoded again and saved, then reported through Profile.Changed.
        Profile.Data.look = l.Encode();
        Profile.Changed();
    }
    /// <summary>Buy an item with gold. Returns false if it can't be bought.</summary>
    public static bool Buy(Item i)
    {
        // Ownership, level and achievement are all checked before any gold is spent, so a refused
        // purchase costs nothing.
        if (Owned(i) || Profile.Data.level < i.level || AchievementLocked(i)) return false;
        // If Spend returns false, the item is neither added nor equipped.
        if (!Profile.Spend(i.price, 0)) return false;
        Profile.Data.owned.Add(i.id);
        Equip(i);
        SoundFX.Play2D(SoundFX.Coins, 0.8f);
        return true;
    }

    /// <summary>What unlocking at a given level gives you.</summary>
    public static string UnlockText(int level)
    {
        List<string> found = new List<string>();
        // Items with price 0 are left out. For level 8 this gives Snow Robe, Snow Hat, Crystal
        // Wand and Shadow Ninja, and the line below adds Meteor spell.
        foreach (Item i in All) if (i.level == level && i.price > 0) found.Add(i.name);
        if (level == 8) found.Add("Meteor spell");
        // null means nothing unlocks at that level.
        return found.Count > 0 ? string.Join(", ", found) : null;
    }

    /// <summary>Voice pitch for each scream.</summary>
    public static float ScreamPitch(int scream)
    {
        // The index is clamped to 0..3, so scream 5 gets pitch 1.25 and scream -1 gets 1.
        return new float[] { 1f, 1.7f, 0.55f, 1.25f }[Mathf.Clamp(scream, 0, 3)];
    }
}
