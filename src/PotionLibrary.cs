/*
 * Holds the fixed ingredient and potion tables and applies each potion's effect to combatants. A
 * brew looks up a recipe in the Potions list. Drinking applies a self-effect through Drink. A
 * thrown splash goes through Splash: it first tries an element reaction in Combo against the
 * effects the target already carries, and only falls back to the plain per-type effect in
 * SplashBase when no reaction fires. Chaos-style potions reroll through RandomPotion, which never
 * returns a reroll type, so recursion stops after one level. Everything is static; the only state
 * is the read-only tables.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PotionLibrary
{
    public const int SlotCount = 5;
    public const int MaxStack = 8;
    public const int PotionsPerBrew = 2;
    /// <summary>
    /// Default splash reach, returned by RadiusFor for every type it does not single out.
    /// </summary>
    public const float SplashRadius = 3.8f;

    /// <summary>
    /// Display name and tint for each ingredient, keyed by the enum value.
    /// </summary>
    public static readonly Dictionary<Ingredient, IngredientInfo> Ingredients = new Dictionary<Ingredient, IngredientInfo>
    {
        { Ingredient.EmberRoot, new IngredientInfo { name = "Ember Root", color = new Color(1, 0.35f, 0.12f) } },
        { Ingredient.MoonDew, new IngredientInfo { name = "Moon Dew", color = new Color(0.3f, 0.5f, 1f) } },
        { Ingredient.GlowShroom, new IngredientInfo { name = "Glow Shroom", color = new Color(0.45f, 1f, 0.35f) } },
        { Ingredient.WindFeather, new IngredientInfo { name = "Wind Feather", color = new Color(0.95f, 0.95f, 0.9f) } },
        { Ingredient.FrostLeaf, new IngredientInfo { name = "Frost Leaf", color = new Color(0.55f, 0.95f, 1f) } },
        { Ingredient.ShadowCrystal, new IngredientInfo { name = "Shadow Crystal", color = new Color(0.6f, 0.3f, 0.95f) } },
        { Ingredient.StarDust, new IngredientInfo { name = "Star Dust", color = new Color(1f, 0.92f, 0.45f) } },
        { Ingredient.TrollToenail, new IngredientInfo { name = "Troll Toenail", color = new Color(0.62f, 0.66f, 0.3f) } },
        { Ingredient.BubbleFruit, new IngredientInfo { name = "Bubble Fruit", color = new Color(1f, 0.5f, 0.8f) } },
        { Ingredient.VoidPearl, new IngredientInfo { name = "Void Pearl", color = new Color(0.15f, 0.85f, 0.75f) } },
    };

    /// <summary>
    /// Recipe table and display data. Order matters: Get and both Brew overloads return the first
    /// matching entry, and RandomPotion picks uniformly by entry, so each row has the same weight.
    /// Non-secret rows use only a and b; secret rows also set c and are matched only by the
    /// three-ingredient Brew.
    /// </summary>
    public static readonly List<PotionInfo> Potions = new List<PotionInfo>
    {
        new PotionInfo { type = PotionType.Healing, name = "Healing Potion", color = new Color(1f, 0.25f, 0.4f), a = Ingredient.GlowShroom, b = Ingredient.MoonDew, drinkText = "Heals 35 HP + regeneration", splashText = "Heals everyone in the splash" },
        new PotionInfo { type = PotionType.Swiftness, name = "Swiftness Potion", color = new Color(0.35f, 0.85f, 1f), a = Ingredient.WindFeather, b = Ingredient.MoonDew, drinkText = "Run 45 % faster for 10 s", splashText = "Speeds up everyone hit" },
        new PotionInfo { type = PotionType.Leaping, name = "Leaping Potion", color = new Color(0.6f, 1f, 0.3f), a = Ingredient.WindFeather, b = Ingredient.GlowShroom, drinkText = "Jump twice as high for 10 s", splashText = "Super jumps for everyone hit" },
        new PotionInfo { type = PotionType.Fire, name = "Fire Potion", color = new Color(1f, 0.45f, 0.08f), a = Ingredient.EmberRoot, b = Ingredient.ShadowCrystal, drinkText = "Bad idea: you catch fire", splashText = "20 damage + burning" },
        new PotionInfo { type = PotionType.Frost, name = "Frost Potion", color = new Color(0.75f, 0.95f, 1f), a = Ingredient.FrostLeaf, b = Ingredient.MoonDew, drinkText = "Bad idea: you freeze", splashText = "12 damage + slows for 4 s" },
        new PotionInfo { type = PotionType.Poison, name = "Poison Potion", color = new Color(0.4f, 0.75f, 0.15f), a = Ingredient.GlowShroom, b = Ingredient.ShadowCrystal, drinkText = "Bad idea: you get poisoned", splashText = "Poison for 6 s" },
        new PotionInfo { type = PotionType.Gust, name = "Gust Potion", color = new Color(0.85f, 0.9f, 0.95f), a = Ingredient.WindFeather, b = Ingredient.EmberRoot, drinkText = "Launches you into the air", splashText = "Blasts everyone away" },
        new PotionInfo { type = PotionType.Shield, name = "Stoneskin Potion", color = new Color(1f, 0.8f, 0.3f), a = Ingredient.GlowShroom, b = Ingredient.FrostLeaf, drinkText = "Take half damage for 8 s", splashText = "Shields everyone hit for 5 s" },
        new PotionInfo { type = PotionType.Invisibility, name = "Invisibility Potion", color = new Color(0.78f, 0.7f, 1f), a = Ingredient.ShadowCrystal, b = Ingredient.FrostLeaf, drinkText = "Invisible for 6 s (throwing breaks it)", splashText = "Makes everyone hit invisible" },
        new PotionInfo { type = PotionType.Lightning, name = "Lightning Potion", color = new Color(0.5f, 0.6f, 1f), a = Ingredient.WindFeather, b = Ingredient.ShadowCrystal, drinkText = "Bad idea: you get struck", splashText = "Lightning strike: 28 damage" },
        new PotionInfo { type = PotionType.Smoke, name = "Smoke Potion", color = new Color(0.55f, 0.55f, 0.6f), a = Ingredient.MoonDew, b = Ingredient.ShadowCrystal, drinkText = "Smoke cloud around you", splashText = "Thick smoke cloud for 8 s" },
        new PotionInfo { type = PotionType.Teleport, name = "Blink Potion", color = new Color(0.4f, 0.95f, 0.85f), a = Ingredient.StarDust, b = Ingredient.MoonDew, drinkText = "Blink 8 m forward", splashText = "YOU teleport to where it lands" },
        new PotionInfo { type = PotionType.Giant, name = "Giant Potion", color = new Color(0.85f, 0.55f, 0.25f), a = Ingredient.TrollToenail, b = Ingredient.GlowShroom, drinkText = "Huge for 10 s: less damage + knockback, slower", splashText = "Makes enemies huge (easy target)" },
        new PotionInfo { type = PotionType.Shrink, name = "Shrink Potion", color = new Color(0.95f, 0.6f, 0.95f), a = Ingredient.TrollToenail, b = Ingredient.FrostLeaf, drinkText = "Tiny and fast for 10 s (hard to hit)", splashText = "Shrinks everyone hit" },
        new PotionInfo { type = PotionType.Confusion, name = "Confusion Potion", color = new Color(1f, 0.4f, 0.65f), a = Ingredient.BubbleFruit, b = Ingredient.ShadowCrystal, drinkText = "Bad idea: controls go crazy", splashText = "Reversed controls + wobbly view 5 s" },
        new PotionInfo { type = PotionType.Levitation, name = "Levitation Potion", color = new Color(0.85f, 0.9f, 1f), a = Ingredient.BubbleFruit, b = Ingredient.WindFeather, drinkText = "Float up for 4 s", splashText = "Everyone hit floats helplessly" },
        new PotionInfo { type = PotionType.Vortex, name = "Vortex Potion", color = new Color(0.2f, 0.75f, 0.7f), a = Ingredient.VoidPearl, b = Ingredient.WindFeather, drinkText = "Pulls everyone near you to you", splashText = "Sucks everyone in (big radius)" },
        new PotionInfo { type = PotionType.Chaos, name = "Chaos Potion", color = new Color(1f, 1f, 1f), a = Ingredient.StarDust, b = Ingredient.TrollToenail, drinkText = "Something random happens", splashText = "A random potion effect!" },

        // COMEDY POTIONS — silly, harmless, great for clips
        new PotionInfo { type = PotionType.Chicken, name = "Chicken Potion", color = new Color(1f, 0.95f, 0.8f), a = Ingredient.TrollToenail, b = Ingredient.BubbleFruit, drinkText = "You become a chicken. Why would you?", splashText = "Turns everyone hit into a clucking chicken" },
        new PotionInfo { type = PotionType.Balloon, name = "Balloon Potion", color = new Color(1f, 0.4f, 0.55f), a = Ingredient.BubbleFruit, b = Ingredient.MoonDew, drinkText = "Puff up and float away", splashText = "Everyone hit inflates and floats off (any hit pops them)" },
        new PotionInfo { type = PotionType.BigHead, name = "Big Head Potion", color = new Color(1f, 0.75f, 0.5f), a = Ingredient.StarDust, b = Ingredient.FrostLeaf, drinkText = "Enormous head, tiny voice", splashText = "Gives everyone hit a gigantic head" },
        new PotionInfo { type = PotionType.Sneeze, name = "Sneezing Powder", color = new Color(0.95f, 0.9f, 0.55f), a = Ingredient.EmberRoot, b = Ingredient.BubbleFruit, drinkText = "ACHOO! You sneeze yourself around", splashText = "Everyone hit sneezes uncontrollably" },
        new PotionInfo { type = PotionType.Banana, name = "Banana Slime", color = new Color(1f, 0.9f, 0.2f), a = Ingredient.FrostLeaf, b = Ingredient.VoidPearl, drinkText = "Your feet get slippery", splashText = "Everyone hit slides around like on a banana peel" },
        new PotionInfo { type = PotionType.Pie, name = "Cream Pie", color = new Color(1f, 0.97f, 0.88f), a = Ingredient.GlowShroom, b = Ingredient.BubbleFruit, drinkText = "You eat it. Delicious. Your face is a mess", splashText = "Cream in the face: their screen is covered" },
        new PotionInfo { type = PotionType.Disco, name = "Disco Fever", color = new Color(0.95f, 0.35f, 1f), a = Ingredient.StarDust, b = Ingredient.VoidPearl, drinkText = "You can't stop dancing", splashText = "Everyone hit has to dance for 3 s (no moving, no throwing)" },

        // SECRET BREWS
        new PotionInfo { type = PotionType.MegaWobble, name = "Mega Wobble Brew", color = new Color(1f, 0.55f, 0.95f), secret = true, a = Ingredient.WindFeather, b = Ingredient.VoidPearl, c = Ingredient.BubbleFruit, drinkText = "You become a rocket", splashText = "EVERYONE in 10 m flies away as a ragdoll" },
        new PotionInfo { type = PotionType.RainbowChaos, name = "Rainbow Chaos", color = new Color(0.4f, 1f, 0.9f), secret = true, a = Ingredient.StarDust, b = Ingredient.BubbleFruit, c = Ingredient.EmberRoot, drinkText = "Three random effects at once", splashText = "Three random potion effects at once" },
        new PotionInfo { type = PotionType.Phoenix, name = "Phoenix Brew", color = new Color(1f, 0.6f, 0.15f), secret = true, a = Ingredient.EmberRoot, b = Ingredient.GlowShroom, c = Ingredient.StarDust, drinkText = "Full heal + speed + stoneskin", splashText = "Heals and shields everyone hit" },
    };

    /// <summary>
    /// Reaction lines for Pie and Disco splashes, picked at random only when the target did not
    /// already have the matching effect.
    /// </summary>
    static readonly string[] PieLines = { "MY FACE!", "WHO THREW THAT?!", "...is this vanilla?", "I CAN'T SEE!", "MMH, TASTY", "NOT THE BEARD!" };
    static readonly string[] DiscoLines = { "I CAN'T STOP!", "MY FEET!", "OOH YEAH!", "HELP, IT'S GROOVY!", "*funky noises*" };

    // Some potions hit harder: their splash reaches further
    public static float RadiusFor(PotionType t) => t == PotionType.Phoenix ? 6f : (t == PotionType.MegaWobble ? 10f : (t == PotionType.Vortex ? 8f : SplashRadius));

    /// <summary>Random potion effect for chaos splashes — comedy ones included!</summary>
    public static PotionType RandomPotion()
    {
        // Rejection sampling: draws any of the 28 entries and redraws while the pick is one of
        // five excluded types, so 23 types can come out, each with equal chance. Excluding Chaos
        // and RainbowChaos is what keeps the Chaos branches in Drink and SplashBase from recursing
        // more than one level.
        PotionType p;
        do
        {
            p = Potions[Random.Range(0, Potions.Count)].type;
        } while (p == PotionType.Chaos || p == PotionType.Teleport || p == PotionType.RainbowChaos || p == PotionType.MegaWobble || p == PotionType.Phoenix);
        return p;
    }

    /// <summary>
    /// Linear search by type; returns null when no entry has that type, for example
    /// PotionType.None.
    /// </summary>
    public static PotionInfo Get(PotionType t)
    {
        foreach (var p in Potions) if (p.type == t) return p;
        return null;
    }

    /// <summary>
    /// Three-ingredient recipe lookup, matched only against secret rows and independent of argument
    /// order. Both triples are sorted by enum value and compared position by position, so
    /// (BubbleFruit, StarDust, EmberRoot) finds Rainbow Chaos however the secret row lists them.
    /// Returns None when nothing matches.
    /// </summary>
    public static PotionType Brew(Ingredient x, Ingredient y, Ingredient z)
    {
        var list = new List<Ingredient> { x, y, z };
        list.Sort();
        foreach (var p in Potions)
        {
            // Regular rows leave c at its default, so they are skipped here rather than compared.
            if (!p.secret) continue;
            var r = new List<Ingredient> { p.a, p.b, p.c };
            r.Sort();
            if (r[0] == list[0] && r[1] == list[1] && r[2] == list[2]) return p.type;
        }
        return PotionType.None;
    }

    /// <summary>
    /// Two-ingredient recipe lookup over non-secret rows only. Each pair is tried in both orders,
    /// so Brew(MoonDew, GlowShroom) returns Healing. Passing the same ingredient twice finds no row
    /// and gives None. Skipping secret rows keeps the Mega Wobble pair (WindFeather, VoidPearl)
    /// from shadowing Vortex, which uses the same two ingredients.
    /// </summary>
    public static PotionType Brew(Ingredient x, Ingredient y)
    {
        foreach (var p in Potions)
        {
            if (p.secret) continue;
            if ((p.a == x && p.b == y) || (p.a == y && p.b == x)) return p.type;
        }
        return PotionType.None;
    }

    /// <summary>
    /// Applies the self-targeted effect of drinking type t to c. Each call rolls its own burp: 30 %
    /// in all, split 18 % short and 12 % long. Chaos and Rainbow Chaos call back in, so they can
    /// burp more than once. Types with no case here, such as None, do nothing beyond the burp roll.
    /// </summary>
    public static void Drink(PotionType t, Combatant c)
    {
        if (Random.value < 0.3f)
            c.Say(Random.value < 0.6f ? "*BURP*" : "*BUUUURP* ...pardon me");
        switch (t)
        {
            case PotionType.Healing:
                c.Heal(35f);
                c.AddEffect(EffectType.Regen, 4f);
                break;
            case PotionType.Swiftness:
                c.AddEffect(EffectType.Speed, 10f);
                break;
            case PotionType.Leaping:
                c.AddEffect(EffectType.Leap, 10f);
                break;
            case PotionType.Fire:
                c.Damage(8f, c);
                c.AddEffect(EffectType.Burn, 3f);
                break;
            case PotionType.Frost:
                c.AddEffect(EffectType.Slow, 4f);
                break;
            case PotionType.Poison:
                c.AddEffect(EffectType.Poison, 5f);
                break;
            case PotionType.Gust:
                // Pure upward impulse of 16, with the third argument false, unlike the splash
                // knockbacks, which pass true.
                c.Knockback(Vector3.up * 16f, false);
                c.AddEffect(EffectType.Leap, 3f);
                break;
            case PotionType.Shield:
                c.AddEffect(EffectType.Shield, 8f);
                break;
            case PotionType.Invisibility:
                c.AddEffect(EffectType.Invisible, 6f);
                break;
            case PotionType.Lightning:
                // The drinker is both the victim and the damage source here, as it is for Fire.
                c.PlayFx(t, c.transform.position);
                c.Damage(15f, c);
                break;
            case PotionType.Smoke:
                c.PlayFx(t, c.transform.position + Vector3.up);
                break;
            case PotionType.Teleport:
            {
                // Flattens the facing to the ground plane so the blink stays level. A facing with
                // no horizontal part normalizes to zero, and the blink then only lifts by 0.2.
                Vector3 fwd = c.transform.forward; fwd.y = 0; fwd.Normalize();
                // Casts from one unit above the feet, up to 8 against all layers and ignoring
                // triggers. On a hit the blink stops 0.6 short of the obstacle, so a wall at 5
                // gives 4.4; with no hit it goes the full 8.
                float dist = Physics.Raycast(c.transform.position + Vector3.up, fwd, out RaycastHit hit, 8f, ~0, QueryTriggerInteraction.Ignore) ? hit.distance - 0.6f : 8f;
                c.PlayFx(t, c.transform.position + Vector3.up);
                // Mathf.Max clamps a hit closer than 0.6 to zero, so a blink into a nearby wall
                // never moves backwards. The 0.2 lift sets the arrival just above the ground.
                c.TeleportTo(c.transform.position + fwd * Mathf.Max(0f, dist) + Vector3.up * 0.2f);
                break;
            }
            case PotionType.Giant:
                c.AddEffect(EffectType.Giant, 10f);
                break;
            case PotionType.Shrink:
                c.AddEffect(EffectType.Tiny, 10f);
                break;
            case PotionType.Confusion:
                c.AddEffect(EffectType.Confused, 5f);
                break;
            case PotionType.Levitation:
                c.AddEffect(EffectType.Levitate, 4f);
                break;
            case PotionType.Vortex:
                c.PlayFx(t, c.transform.position + Vector3.up);
                // Pulls every other live, spawned combatant within 9 toward the drinker. d points
                // from the other combatant to the drinker, so the impulse of 11 along it, plus 5
                // up, drags them in.
                foreach (var o in Combatant.All.ToArray())
                {
                    if (o == c || o.Dead || !o.IsSpawned) continue;
                    Vector3 d = c.transform.position - o.transform.position;
                    if (d.magnitude < 9f) o.Knockback(d.normalized * 11f + Vector3.up * 5f, true);
                }
                break;
            case PotionType.Chaos:
                // RandomPotion never returns Chaos, so this recursion is one level deep.
                Drink(RandomPotion(), c);
                break;
            case PotionType.MegaWobble:
                c.Knockback(Vector3.up * 20f + Random.insideUnitSphere * 4f, true);
                break;
            case PotionType.RainbowChaos:
                // Three independent draws, which may repeat a type. Each nested Drink also rolls
                // its own burp.
                for (int i = 0; i < 3; i++) Drink(RandomPotion(), c);
                break;
            case PotionType.Chicken:
                c.AddEffect(EffectType.Chicken, 8f);
                c.Say("BAWK?!");
                break;
            case PotionType.Balloon:
                c.AddEffect(EffectType.Balloon, 5f);
                break;
            case PotionType.BigHead:
                c.AddEffect(EffectType.BigHead, 12f);
                break;
            case PotionType.Sneeze:
                c.AddEffect(EffectType.Sneezy, 8f);
                break;
            case PotionType.Banana:
                c.AddEffect(EffectType.Slippery, 7f);
                break;
            case PotionType.Pie:
                c.AddEffect(EffectType.Creamed, 4f);
                c.Heal(10f);
                c.Say("MMMH, CREAMY!");
                break;
            case PotionType.Disco:
                c.AddEffect(EffectType.Dancing, 4f);
                c.Say("DISCO TIME!");
                break;
            // The Phoenix drink reuses the Fire visual; there is no Phoenix-specific effect here.
            case PotionType.Phoenix:
                c.Heal(100f);
                c.AddEffect(EffectType.Speed, 10f);
                c.AddEffect(EffectType.Shield, 10f);
                c.AddEffect(EffectType.Regen, 6f);
                c.PlayFx(PotionType.Fire, c.transform.position + Vector3.up);
                break;
        }
    }

    /// <summary>
    /// Entry point for one splashed target. When Combo fires a reaction, that reaction replaces the
    /// normal effect of t on this target entirely.
    /// </summary>
    public static void Splash(PotionType t, Combatant c, Vector3 center, float falloff, Combatant thrower)
    {
        if (Combo(t, c, thrower)) return;
        SplashBase(t, c, center, falloff, thrower);
    }

    /// <summary>Co-combos: elements that react with what the target already carries (status-element reactions).</summary>
    static bool Combo(PotionType t, Combatant c, Combatant thrower)
    {
        // Checks an if/else-if chain in which at most one reaction can fire. Order decides ties: a
        // target that is both frozen and floating gets SHATTER rather than SKY ZAP, and Fire on a
        // frozen, creamed target gets STEAM BLAST. Returns true after the shared shake, reward and
        // text steps.
        string combo = null;
        Vector3 p = c.transform.position;

        // SHATTER and STEAM BLAST consume the Slow they react with, so a second Lightning or Fire
        // splash on the same target takes the normal path.
        if (t == PotionType.Lightning && c.Has(EffectType.Slow))
        {
            combo = "SHATTER";
            c.RemoveEffect(EffectType.Slow);
            c.Damage(32f, thrower);
            c.PlayFx(PotionType.Frost, p + Vector3.up);
            c.Knockback(Vector3.up * 13f + Random.insideUnitSphere * 4f, true);
        }
        else if (t == PotionType.Gust && c.Has(EffectType.Burn))
        {
            combo = "FIRESTORM";
            c.PlayFx(PotionType.Fire, p + Vector3.up);
            // FIRESTORM sets everyone live and spawned within 6 of the target burning, the target
            // and thrower included. Only the others take the extra 10 damage; the target is hit by
            // the knockback instead.
            foreach (var o in Combatant.All.ToArray())
            {
                if (o.Dead || !o.IsSpawned || Vector3.Distance(o.transform.position, p) > 6f) continue;
                o.AddEffect(EffectType.Burn, 5f);
                if (o != c) o.Damage(10f, thrower);
            }
            c.Knockback(Vector3.up * 9f + Random.insideUnitSphere * 5f, true);
        }
        else if (t == PotionType.Fire && c.Has(EffectType.Slow))
        {
            combo = "STEAM BLAST";
            c.RemoveEffect(EffectType.Slow);
            c.PlayFx(PotionType.Smoke, p + Vector3.up);
            c.Damage(26f, thrower);
            c.Knockback(Vector3.up * 11f + Random.insideUnitSphere * 6f, true);
        }
        else if (t == PotionType.MegaWobble && c.Has(EffectType.Giant))
        {
            combo = "EARTHQUAKE";
            c.PlayFx(PotionType.MegaWobble, p);
            // EARTHQUAKE pushes every other combatant within 12 away from the giant target. d
            // keeps its vertical part before normalizing, so the push is 12 along that direction
            // plus 12 straight up.
            foreach (var o in Combatant.All.ToArray())
            {
                if (o == c || o.Dead || !o.IsSpawned) continue;
                Vector3 d = o.transform.position - p;
                if (d.magnitude < 12f) o.Knockback(d.normalized * 12f + Vector3.up * 12f, true);
            }
        }
        else if (t == PotionType.Lightning && c.Has(EffectType.Levitate))
        {
            // Unlike SHATTER, SKY ZAP does not remove the effect it reacted with, and neither do
            // WOOZY or DISCO INFERNO.
            combo = "SKY ZAP";
            c.Damage(40f, thrower);
            c.PlayFx(PotionType.Lightning, p);
        }
        else if (t == PotionType.Poison && c.Has(EffectType.Confused))
        {
            combo = "WOOZY";
            c.AddEffect(EffectType.Poison, 8f);
            c.AddEffect(EffectType.Slow, 3f);
            c.Damage(12f, thrower);
        }
        else if (t == PotionType.Fire && c.Has(EffectType.Creamed))
        {
            combo = "FRESHLY BAKED";
            c.RemoveEffect(EffectType.Creamed);
            c.Damage(26f, thrower);
            c.PlayFx(PotionType.Fire, p + Vector3.up);
            c.Knockback(Vector3.up * 9f + Random.insideUnitSphere * 5f, true);
            c.Say("I AM A PIE NOW");
        }
        else if (t == PotionType.Lightning && c.Has(EffectType.Dancing))
        {
            combo = "DISCO INFERNO";
            c.Damage(20f, thrower);
            c.Knockback(Vector3.up * 15f, true);
            c.Say("STAYIN' ALIVE!");
        }

        // No reaction matched, so Splash goes on to SplashBase.
        if (combo == null) return false;

        ScreenFX.ShakeAt(p, 0.5f, 18f);
        // The combo reward goes only to a thrower hitting someone else: a null thrower or a
        // self-splash still shows the reaction but earns nothing.
        if (thrower != null && thrower != c) thrower.Reward("combo:" + combo, 1);
        c.ComboText(combo);
        return true;
    }

    /// <summary>
    /// Applies the ordinary per-target effect. falloff scales damage, healing and some impulses, so
    /// a target hit at falloff 0.5 by Fire takes 10 rather than 20. Smoke, Teleport and None have
    /// no case here and leave the target untouched.
    /// </summary>
    static void SplashBase(PotionType t, Combatant c, Vector3 center, float falloff, Combatant thrower)
    {
        // Horizontal direction from the splash centre out to the target, used by the push-away
        // cases.
        Vector3 away = c.transform.position - center; away.y = 0;
        // A target within 0.1 of the centre (squared length under 0.01) gets a zero direction
        // instead of a normalized near-zero vector, so Gust and Mega Wobble then push it straight
        // up and Banana does not push at all.
        away = away.sqrMagnitude < 0.01f ? Vector3.zero : away.normalized;
        switch (t)
        {
            case PotionType.Healing:
                c.Heal(25f * falloff);
                break;
            case PotionType.Swiftness:
                c.AddEffect(EffectType.Speed, 6f);
                break;
            case PotionType.Leaping:
                c.AddEffect(EffectType.Leap, 6f);
                break;
            case PotionType.Fire:
                c.Damage(20f * falloff, thrower);
                c.AddEffect(EffectType.Burn, 4f);
                break;
            case PotionType.Frost:
                c.Damage(12f * falloff, thrower);
                c.AddEffect(EffectType.Slow, 4f);
                break;
            case PotionType.Poison:
                c.Damage(4f * falloff, thrower);
                c.AddEffect(EffectType.Poison, 6f);
                break;
            case PotionType.Gust:
                c.Damage(6f * falloff, thrower);
                // Both the outward and the upward parts scale with falloff, so a target at the rim
                // is barely lifted.
                c.Knockback(away * 11f * falloff + Vector3.up * 8f * falloff, true);
                break;
            case PotionType.Shield:
                c.AddEffect(EffectType.Shield, 5f);
                break;
            case PotionType.Invisibility:
                c.AddEffect(EffectType.Invisible, 4f);
                break;
            case PotionType.Lightning:
                // Falloff is applied twice, so damage drops off faster than the other types: at
                // falloff 0.5 the hit is 28 × 0.25 = 7.
                c.Damage(28f * falloff * falloff, thrower);
                c.Knockback(Vector3.up * 6f + Random.insideUnitSphere * 2f, true);
                break;
            case PotionType.Giant:
                c.AddEffect(EffectType.Giant, 8f);
                break;
            case PotionType.Shrink:
                c.AddEffect(EffectType.Tiny, 8f);
                break;
            case PotionType.Confusion:
                c.Damage(4f * falloff, thrower);
                c.AddEffect(EffectType.Confused, 5f);
                break;
            case PotionType.Levitation:
                c.AddEffect(EffectType.Levitate, 3f);
                break;
            case PotionType.Vortex:
                // Pull toward the centre on the ground plane. Its strength is twice the distance,
                // capped at 12, so a target 3 away gets 6 and one 7 away gets 12, plus 5 up. A
                // target exactly at the centre gets only the upward part.
                Vector3 pull = center - c.transform.position; pull.y = 0;
                c.Damage(6f * falloff, thrower);
                c.Knockback(pull.normalized * Mathf.Min(12f, pull.magnitude * 2f) + Vector3.up * 5f, true);
                c.AddEffect(EffectType.Slow, 1.5f);
                break;
            case PotionType.Chaos:
                // Rerolls straight into SplashBase, so a random effect never triggers a Combo
                // reaction. RandomPotion excludes Chaos, so this recurses once at most.
                SplashBase(RandomPotion(), c, center, falloff, thrower);
                break;
            case PotionType.MegaWobble:
                c.Damage(10f * falloff, thrower);
                c.Knockback(away * 14f * falloff + Vector3.up * 11f * falloff, true);
                c.AddEffect(EffectType.Confused, 3f);
                break;
            case PotionType.RainbowChaos:
                // Three independent rerolls on the same target with the same falloff; a type can
                // repeat and stack.
                for (int i = 0; i < 3; i++) SplashBase(RandomPotion(), c, center, falloff, thrower);
                break;
            case PotionType.Phoenix:
                c.Heal(50f * falloff);
                c.AddEffect(EffectType.Shield, 6f);
                break;
            case PotionType.Chicken:
                // Has is checked before AddEffect, so the line and the chicken stat count only
                // when the effect starts, not when it is refreshed. The stat is skipped when
                // PartyManager.I is null.
                if (!c.Has(EffectType.Chicken)) { c.Say("BAWK?!"); PartyManager.I?.Stat(c, "chicken", 1); }
                c.AddEffect(EffectType.Chicken, 7f);
                break;
            case PotionType.Balloon:
                c.AddEffect(EffectType.Balloon, 5f);
                c.Knockback(Vector3.up * 3f, false);
                break;
            case PotionType.BigHead:
                c.AddEffect(EffectType.BigHead, 10f);
                break;
            case PotionType.Sneeze:
                c.AddEffect(EffectType.Sneezy, 8f);
                break;
            case PotionType.Banana:
                c.AddEffect(EffectType.Slippery, 6f);
                c.Knockback(away * 4f, false);
                break;
            case PotionType.Pie:
                c.Damage(4f * falloff, thrower);
                // Same first-hit-only pattern as Chicken: the line and the pie stat happen once,
                // while the damage and the effect refresh apply on every hit.
                if (!c.Has(EffectType.Creamed)) { c.Say(PieLines[Random.Range(0, PieLines.Length)]); PartyManager.I?.Stat(c, "pie", 1); }
                c.AddEffect(EffectType.Creamed, 5.5f);
                break;
            case PotionType.Disco:
                // Only the first hit speaks; repeat hits just refresh the 3-second Dancing effect.
                if (!c.Has(EffectType.Dancing)) c.Say(DiscoLines[Random.Range(0, DiscoLines.Length)]);
                c.AddEffect(EffectType.Dancing, 3f);
                break;
        }
    }

    /// <summary>
    /// Status label for an effect type. The default branch answers "Regen", so Regen and any
    /// unlisted value share that label.
    /// </summary>
    public static string EffectName(EffectType e)
    {
        switch (e)
        {
            case EffectType.Speed: return "Swift";
            case EffectType.Leap: return "Leaping";
            case EffectType.Slow: return "Frozen";
            case EffectType.Burn: return "Burning";
            case EffectType.Poison: return "Poisoned";
            case EffectType.Shield: return "Stoneskin";
            case EffectType.Invisible: return "Invisible";
            case EffectType.Giant: return "Giant";
            case EffectType.Tiny: return "Tiny";
            case EffectType.Confused: return "Confused";
            case EffectType.Levitate: return "Floating";
            case EffectType.Chicken: return "Chicken";
            case EffectType.Balloon: return "Balloon";
            case EffectType.BigHead: return "Big Head";
            case EffectType.Sneezy: return "Sneezy";
            case EffectType.Slippery: return "Slippery";
            case EffectType.Creamed: return "Creamed";
            case EffectType.Dancing: return "Dancing";
            case EffectType.Flat: return "Pancake";
            default: return "Regen";
        }
    }

    /// <summary>
    /// Status tint per effect, mostly matching the colour of the potion that causes it. As in
    /// EffectName, the default colour serves Regen and any unlisted value.
    /// </summary>
    public static Color EffectColor(EffectType e)
    {
        switch (e)
        {
            case EffectType.Speed: return new Color(0.35f, 0.85f, 1f);
            case EffectType.Leap: return new Color(0.6f, 1f, 0.3f);
            case EffectType.Slow: return new Color(0.75f, 0.95f, 1f);
            case EffectType.Burn: return new Color(1f, 0.45f, 0.08f);
            case EffectType.Poison: return new Color(0.4f, 0.75f, 0.15f);
            case EffectType.Shield: return new Color(1f, 0.8f, 0.3f);
            case EffectType.Invisible: return new Color(0.78f, 0.7f, 1f);
            case EffectType.Giant: return new Color(0.85f, 0.55f, 0.25f);
            case EffectType.Tiny: return new Color(0.95f, 0.6f, 0.95f);
            case EffectType.Confused: return new Color(1f, 0.4f, 0.65f);
            case EffectType.Levitate: return new Color(0.85f, 0.9f, 1f);
            case EffectType.Chicken: return new Color(1f, 0.95f, 0.8f);
            case EffectType.Balloon: return new Color(1f, 0.4f, 0.55f);
            case EffectType.BigHead: return new Color(1f, 0.75f, 0.5f);
            case EffectType.Sneezy: return new Color(0.95f, 0.9f, 0.55f);
            case EffectType.Slippery: return new Color(1f, 0.9f, 0.2f);
            case EffectType.Creamed: return new Color(1f, 0.97f, 0.88f);
            case EffectType.Dancing: return new Color(0.95f, 0.35f, 1f);
            case EffectType.Flat: return new Color(0.9f, 0.7f, 0.45f);
            default: return new Color(1f, 0.35f, 0.5f);
        }
    }
}
