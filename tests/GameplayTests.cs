using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The gameplay jobs 1-5 of the hub (gather, brew, pedestal, throw and drink, wand spells), played
/// in this process as -practice starts them: the test walks the local wizard up to the piece, aims
/// its camera and presses the keys and mouse buttons the game's own Update reads.
/// </summary>
[Collection("engine")]
public class GameplayTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>Leaves no game and no loaded profile behind for the next engine test.</summary>
    public void Dispose()
    {
        PlayerLoop.Reset();
        typeof(Profile).GetProperty("Data").SetValue(null, null);
        FirstPersonController.MenuOpen = false;
    }

    // ---------- the start and the player's hands ----------

    /// <summary>A fresh -practice game with a fresh profile; returns the local wizard.</summary>
    static Combatant Practice()
    {
        PlayerLoop.Reset();                                   // the last game's player saves its profile here
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", GameRun.NewDir("gp"));
        // The game's statics outlive a Reset; a new process would start them afresh.
        typeof(Profile).GetProperty("Data").SetValue(null, null);
        FirstPersonController.MenuOpen = false;
        Spectator.SetOut(false);
        DuelManager.InMyDuel = false;
        Combatant.KnockbackScale = 1f;
        Lobby.DevMode = false;
        PlayerLoop.Boot(typeof(Lobby).Assembly);
        PlayerLoop.Step(30);
        Lobby.I.StartPractice();
        Until(() => Lobby.I.Playing && Combatant.Local != null);
        PlayerLoop.Step(60);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        return Combatant.Local;
    }

    static void Until(Func<bool> done, int frames = 900)
    {
        for (int i = 0; i < frames && !done(); i++) PlayerLoop.Step();
        Assert.True(done());
    }

    static void Seconds(float s) => PlayerLoop.Step(Mathf.CeilToInt(s * 60f));

    static void Press(KeyCode key)
    {
        Input.SimulateKey(key, true);
        PlayerLoop.Step();
        Input.SimulateKey(key, false);
        PlayerLoop.Step();
    }

    static void Click(int button, float hold = 0f)
    {
        Input.SimulateMouseButton(button, true);
        PlayerLoop.Step();
        Seconds(hold);
        Input.SimulateMouseButton(button, false);
        PlayerLoop.Step();
    }

    static Combatant Me => Combatant.Local;
    static PlayerInventory Inv => Me.GetComponent<PlayerInventory>();
    static Transform Cam => Me.GetComponent<FirstPersonController>().cameraRoot;
    static string Prompt => Me.GetComponent<PlayerInteractor>().CurrentPrompt;

    /// <summary>Teleports the wizard (the game's own PlayerNet.TeleportTo) and aims its camera at target.</summary>
    static void StandAndAim(Vector3 feet, Vector3 target)
    {
        var flat = target - feet; flat.y = 0;
        Me.GetComponent<PlayerNet>().TeleportTo(feet, Quaternion.LookRotation(flat));
        PlayerLoop.Step(20);
        var d = target - Cam.position;
        Me.GetComponent<FirstPersonController>().SetPitch(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
        PlayerLoop.Step(2);
    }

    static int Potions(PotionType t) => Inv.slots.Where(s => s.type == t).Sum(s => s.count);

    /// <summary>Picks the hotbar slot holding t with its number key.</summary>
    static void Select(PotionType t)
    {
        int i = Array.FindIndex(Inv.slots, s => s.type == t && s.count > 0);
        Assert.True(i >= 0, "no " + t + " in the hotbar");
        Press(KeyCode.Alpha1 + i);
        Assert.Equal(i, Inv.selected);
    }

    static List<string> Toasts(string field = "toasts")
    {
        var hud = Me.GetComponent<PlayerHUD>();
        var list = (IList)typeof(PlayerHUD).GetField(field, Any).GetValue(hud);
        return list.Cast<object>().Select(m => (string)m.GetType().GetField("text").GetValue(m)).ToList();
    }

    static string Announced => (string)typeof(PlayerHUD).GetField("announceText", Any).GetValue(null);

    /// <summary>The texts of the floating numbers and callouts now in the world.</summary>
    static List<string> Floaters() => Object.FindObjectsByType<FloatNumber>(FindObjectsSortMode.None)
        .Select(f => f.GetComponentInChildren<TextMesh>().text).ToList();

    static Combatant Dummy => Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None).Single().GetComponent<Combatant>();

    // ---------- job 1: gather ----------

    [Fact]
    public void GatherAddsTheIngredientAndRegrows()
    {
        Practice();
        var src = Object.FindObjectsByType<IngredientSource>(FindObjectsSortMode.None).Single(s => s.ingredient == Ingredient.FrostLeaf);
        src.goldenChance = 0f; src.rareChance = 0f;          // the plain find (the rolls are the code's)
        var at = src.transform.position;
        StandAndAim(at + new Vector3(0, 0.05f, 1.8f), at + Vector3.up * src.height);
        Assert.Equal("[E] Pick up Frost Leaf", Prompt);
        int gathered = Profile.Stat("gather"), gold = Profile.Data.gold;

        Press(KeyCode.E);
        Assert.Equal(2, Inv.Count(Ingredient.FrostLeaf));
        Assert.Equal(gathered + 1, Profile.Stat("gather"));
        Assert.True(Profile.Data.gold > gold);
        Assert.Contains("+2 Frost Leaf", Toasts());
        Assert.Null(Prompt);                                  // picked: nothing to take
        Press(KeyCode.E);
        Assert.Equal(2, Inv.Count(Ingredient.FrostLeaf));

        Seconds(src.regrowSeconds - 1.5f);
        Assert.Null(Prompt);
        Seconds(1.5f);
        Assert.Equal("[E] Pick up Frost Leaf", Prompt);
        Press(KeyCode.E);
        Assert.Equal(4, Inv.Count(Ingredient.FrostLeaf));
        Seconds(5.1f);                                        // PlayerNet saves the inventory every 5 s
        Assert.Equal(4, Profile.Data.ingredients[(int)Ingredient.FrostLeaf]);
    }

    // ---------- job 2: brew ----------

    static string LastResult(Cauldron c) => (string)typeof(Cauldron).GetField("lastResult", Any).GetValue(c);

    /// <summary>Clicks the panel's ingredient cells (unlabelled buttons, in the Ingredient order) and Brew, then waits out the brew.</summary>
    static string Brew(Cauldron c, params Ingredient[] pot)
    {
        foreach (var i in pot) MenuButtons.ClickGui("", (int)i);
        MenuButtons.ClickGui("Brew");
        Seconds(c.brewSeconds - 0.2f);
        Assert.Null(LastResult(c));                           // still brewing
        Seconds(0.3f);
        return LastResult(c);
    }

    [Fact]
    public void BrewAPairLearnsItAWrongMixIsSludgeASecretIsFoundOnce()
    {
        Practice();
        var cauldron = Object.FindObjectsByType<Cauldron>(FindObjectsSortMode.None).Single();
        Inv.AddIngredient(Ingredient.WindFeather, 3); Inv.AddIngredient(Ingredient.MoonDew, 2);
        Inv.AddIngredient(Ingredient.EmberRoot, 1); Inv.AddIngredient(Ingredient.VoidPearl, 2);
        Inv.AddIngredient(Ingredient.BubbleFruit, 2);
        var at = cauldron.transform.position;
        StandAndAim(at + new Vector3(0, 0.05f, 2.5f), at + Vector3.up * 0.6f);
        Assert.Equal("[E] Brew potions", Prompt);
        Press(KeyCode.E);
        Assert.True(FirstPersonController.MenuOpen);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        int brews = Profile.Stat("brew");

        Assert.DoesNotContain(PotionType.Swiftness, Inv.known);
        Assert.Equal("New recipe! 2x Swiftness Potion", Brew(cauldron, Ingredient.WindFeather, Ingredient.MoonDew));
        Assert.Equal(2, Potions(PotionType.Swiftness));
        Assert.Contains(PotionType.Swiftness, Inv.known);
        Assert.Equal(2, Inv.Count(Ingredient.WindFeather));

        int all = Inv.slots.Sum(s => s.count);
        Assert.Equal("Sludge! That mix does not work.", Brew(cauldron, Ingredient.EmberRoot, Ingredient.MoonDew));
        Assert.Equal(all, Inv.slots.Sum(s => s.count));
        Assert.Equal(0, Inv.Count(Ingredient.EmberRoot));     // a failed mix still uses them up
        Assert.Equal(0, Inv.Count(Ingredient.MoonDew));

        Assert.Equal("SECRET RECIPE! 2x Mega Wobble Brew", Brew(cauldron, Ingredient.BubbleFruit, Ingredient.WindFeather, Ingredient.VoidPearl));
        Assert.Contains("MegaWobble", Profile.Data.secrets);
        Assert.Equal(1, Profile.Stat("secret_found"));
        Assert.Equal("2x Mega Wobble Brew", Brew(cauldron, Ingredient.VoidPearl, Ingredient.BubbleFruit, Ingredient.WindFeather));
        Assert.Equal(1, Profile.Stat("secret_found"));
        Assert.Equal(4, Potions(PotionType.MegaWobble));
        Assert.Equal(brews + 3, Profile.Stat("brew"));

        // E closes the panel and it stays closed; Esc closes it without pausing; so do Close and walking away
        Press(KeyCode.E);
        Assert.False(FirstPersonController.MenuOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Press(KeyCode.E);
        Assert.True(FirstPersonController.MenuOpen);
        Press(KeyCode.Escape);
        Assert.False(FirstPersonController.MenuOpen);
        Assert.False(PauseMenu3D.Open);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Press(KeyCode.E);
        MenuButtons.ClickGui("Close");
        Assert.False(FirstPersonController.MenuOpen);
        Press(KeyCode.E);
        Me.GetComponent<PlayerNet>().TeleportTo(at + new Vector3(0, 0.05f, 6f), Quaternion.identity);
        PlayerLoop.Step(2);
        Assert.False(FirstPersonController.MenuOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    // ---------- job 3: pedestal ----------

    [Fact]
    public void PedestalGivesTwoWithinReachAndRefills()
    {
        Practice();
        var ped = Object.FindObjectsByType<PotionPedestal>(FindObjectsSortMode.None).Single();
        var held = typeof(PotionPedestal).GetField("potion", Any).GetValue(ped);
        PotionType Held() => (PotionType)(int)held.GetType().GetProperty("Value").GetValue(held);
        var at = ped.transform.position;
        var type = Held();
        Assert.NotEqual(PotionType.None, type);

        Me.GetComponent<PlayerNet>().TeleportTo(at + new Vector3(-6f, 0.05f, 0), Quaternion.identity);
        ped.Interact(Inv);                                    // 6 m away: out of reach
        PlayerLoop.Step(2);
        Assert.Equal(type, Held());

        StandAndAim(at + new Vector3(0, 0.05f, 2f), at + Vector3.up * 1.3f);
        Assert.Equal("[E] Take 2x " + PotionLibrary.Get(type).name, Prompt);
        int before = Potions(type);
        Press(KeyCode.E);
        PlayerLoop.Step(2);
        Assert.Equal(before + 2, Potions(type));
        Assert.Equal(PotionType.None, Held());
        Assert.Null(Prompt);

        Seconds(ped.respawnSeconds - 0.5f);
        Assert.Equal(PotionType.None, Held());
        Seconds(1f);
        Assert.NotEqual(PotionType.None, Held());
        Assert.StartsWith("[E] Take 2x ", Prompt);
    }

    // ---------- job 4: throw and drink ----------

    /// <summary>Throws the selected potion with a left click; returns its flight (position, velocity) until it shatters.</summary>
    static List<(Vector3 pos, Vector3 vel)> Throw()
    {
        Seconds(0.6f);                                        // the throw cooldown
        Input.SimulateMouseButton(0, true);
        PlayerLoop.Step();
        Input.SimulateMouseButton(0, false);
        var tp = Object.FindObjectsByType<ThrownPotion>(FindObjectsSortMode.None).Single();
        var rb = tp.GetComponent<Rigidbody>();
        var flight = new List<(Vector3, Vector3)>();
        for (int i = 0; i < 240 && tp != null; i++)
        {
            flight.Add((tp.transform.position, rb.linearVelocity));
            PlayerLoop.Step();
        }
        Assert.True(tp == null, "the potion never shattered");
        return flight;
    }

    [Fact]
    public void ThrownPotionsFlyShatterSplashAndComboDrinkingHeals()
    {
        var me = Practice();
        var dummy = Dummy;
        var d = dummy.transform.position;
        Inv.AddPotion(PotionType.Frost, 1);
        StandAndAim(d + new Vector3(0, 0.05f, -7f), d + Vector3.up * 1.1f);

        // Fire at the dummy: flies under gravity, shatters on it, 20 damage scaled by the falloff + burning
        Select(PotionType.Fire);
        int hits = Profile.Stat("hit");
        var flight = Throw();
        Assert.True(flight.Count > 12);
        float g = (flight[12].vel.y - flight[0].vel.y) / 0.2f;
        Assert.InRange(g, -11f, -8.5f);
        Assert.InRange(flight[^1].pos.z, d.z - 1.5f, d.z);
        Assert.InRange(dummy.Health, 80f, 90f);
        Assert.True(dummy.Has(EffectType.Burn));
        Assert.Equal(2, Potions(PotionType.Fire));
        Assert.Equal(hits + 1, Profile.Stat("hit"));

        // Gust on a burning wizard: the FIRESTORM combo, announced to the thrower and above the target
        Select(PotionType.Gust);
        Throw();
        PlayerLoop.Step(2);
        Assert.Equal("COMBO: FIRESTORM!", Announced);
        Assert.Contains("FIRESTORM!", Floaters());
        Assert.Equal(1, Profile.Stat("combo"));

        // Frost at the floor with nobody near: it shatters on the floor and harms no one
        Seconds(5f);                                          // the burning is over
        float hp = dummy.Health;
        StandAndAim(d + new Vector3(0, 0.05f, -12f), d + new Vector3(0, 0, -7f));
        Select(PotionType.Frost);
        flight = Throw();
        Assert.InRange(flight[^1].pos.y, -0.1f, 0.6f);
        Assert.InRange(flight[^1].pos.z, d.z - 8f, d.z - 4.5f);
        Assert.Equal(hp, dummy.Health);
        Assert.False(dummy.Has(EffectType.Slow));
        Assert.False(me.Has(EffectType.Slow));

        // Drink: hold the right button for the drink time; letting go early cancels it
        me.Damage(50f, null);
        Select(PotionType.Healing);
        Click(1, 0.5f);
        Assert.Equal(2, Potions(PotionType.Healing));
        Assert.Equal(50f, me.Health);
        int drinks = Profile.Stat("drink");
        Click(1, 1f);
        Assert.Equal(1, Potions(PotionType.Healing));
        Assert.InRange(me.Health, 85f, 92f);
        Assert.True(me.Has(EffectType.Regen));
        Assert.Equal(drinks + 1, Profile.Stat("drink"));
        Assert.Contains("Drank Healing Potion: Heals 35 HP + regeneration", Toasts());
    }

    // ---------- job 5: wand spells ----------

    static void Cast(Spell s)
    {
        Seconds(0.25f);                                       // the gap between any two casts
        Press(KeyCode.Alpha1 + (int)s);
        Assert.Equal(s, PlayerWand.Selected);
        Click(0);
    }

    static void AimAtDummy(float back = 7f)
    {
        var d = Dummy.transform.position;
        StandAndAim(new Vector3(d.x, 0.05f, d.z - back), d + Vector3.up * 1.1f);
    }

    [Fact]
    public void WandCastsTheSixSpellsWithManaCooldownsAndMeteorsLevel()
    {
        var me = Practice();
        var dummy = Dummy;
        AimAtDummy();
        Press(KeyCode.Q);
        Assert.True(PlayerWand.WandMode);
        Assert.Equal(100f, PlayerWand.Mana);

        // Wobble Blast: 5 damage and a shove away, within 7.5 m in front
        var at = dummy.transform.position;
        Cast(Spell.WobbleBlast);
        Assert.InRange(PlayerWand.Mana, 65f, 66f);
        Assert.True(PlayerWand.CooldownLeft(Spell.WobbleBlast) > 1f);
        PlayerLoop.Step(10);
        Assert.Equal(95f, dummy.Health);
        Assert.True(dummy.transform.position.z > at.z + 0.3f);
        Assert.Equal(1, Profile.Stat("cast"));
        Cast(Spell.WobbleBlast);                              // within its cooldown: nothing
        Assert.Equal(1, Profile.Stat("cast"));

        // Not enough mana: nothing is cast
        Seconds(1f);
        PlayerWand.Mana = 0f;
        Cast(Spell.Heal);
        Assert.Contains("Not enough mana!", Toasts());
        Assert.Equal(1, Profile.Stat("cast"));

        // Blink: 7 m ahead over open floor
        Until(() => PlayerWand.Mana >= 100f);
        var from = me.transform.position;
        StandAndAim(from, from + new Vector3(0, 1.6f, -10f));
        from = me.transform.position;
        Cast(Spell.Blink);
        Assert.InRange(Vector3.Distance(from, me.transform.position), 6.5f, 7.5f);
        Assert.True(me.transform.position.z < from.z - 6.5f);

        // Heal: 25 hp and regeneration
        me.Damage(50f, null);
        Seconds(0.3f);
        Cast(Spell.Heal);
        Assert.InRange(me.Health, 75f, 77.5f);
        Assert.True(me.Has(EffectType.Regen));

        // Meteor is locked below level 8
        Cast(Spell.Meteor);
        Assert.Contains("Meteor unlocks at level 8", Toasts());
        Assert.Empty(Object.FindObjectsByType<SpellBolt>(FindObjectsSortMode.None));

        // Zap: a bolt down the line of sight, 12 damage on the target it meets
        Seconds(3f);                                          // the dummy is back on its feet
        AimAtDummy();
        float hp = dummy.Health;
        Cast(Spell.Zap);
        Assert.Single(Object.FindObjectsByType<SpellBolt>(FindObjectsSortMode.None));
        Seconds(0.4f);
        Assert.Equal(hp - 12f, dummy.Health);

        // Fireball: up to 18 and burning
        Seconds(0.5f);
        hp = dummy.Health;
        Cast(Spell.Fireball);
        Seconds(0.6f);
        Assert.True(dummy.Has(EffectType.Burn));
        Assert.InRange(dummy.Health, hp - 18f - 4f, hp - 7f);

        // Meteor past level 8: it falls from the sky where the wizard aims
        while (Profile.Data.level < 8) Profile.AddXP(Profile.XpForLevel(Profile.Data.level));
        Seconds(4f);
        AimAtDummy(8f);
        Until(() => PlayerWand.Mana >= 100f);
        hp = dummy.Health;
        Cast(Spell.Meteor);
        Assert.True(PlayerWand.Mana < 41f);
        var meteor = Object.FindObjectsByType<SpellBolt>(FindObjectsSortMode.None).Single();
        Assert.True(meteor.transform.position.y > 20f);
        Until(() => meteor == null, 300);
        Assert.True(dummy.Health < hp - 10f);
        Assert.True(dummy.Has(EffectType.Burn));
    }

    // ---------- the rules the jobs rest on ----------

    [Theory]
    [InlineData(Ingredient.GlowShroom, Ingredient.MoonDew, PotionType.Healing)]
    [InlineData(Ingredient.MoonDew, Ingredient.GlowShroom, PotionType.Healing)]
    [InlineData(Ingredient.ShadowCrystal, Ingredient.EmberRoot, PotionType.Fire)]
    [InlineData(Ingredient.WindFeather, Ingredient.VoidPearl, PotionType.Vortex)]   // a pair out of a secret triple is its own recipe
    [InlineData(Ingredient.EmberRoot, Ingredient.MoonDew, PotionType.None)]
    [InlineData(Ingredient.MoonDew, Ingredient.MoonDew, PotionType.None)]
    public void BrewPairsMatchInEitherOrderElseSludge(Ingredient a, Ingredient b, PotionType brewed)
        => Assert.Equal(brewed, PotionLibrary.Brew(a, b));

    [Fact]
    public void BrewTriplesFindOnlySecretsInAnyOrder()
    {
        Assert.Equal(PotionType.Phoenix, PotionLibrary.Brew(Ingredient.StarDust, Ingredient.EmberRoot, Ingredient.GlowShroom));
        Assert.Equal(PotionType.RainbowChaos, PotionLibrary.Brew(Ingredient.EmberRoot, Ingredient.BubbleFruit, Ingredient.StarDust));
        Assert.Equal(PotionType.None, PotionLibrary.Brew(Ingredient.GlowShroom, Ingredient.MoonDew, Ingredient.WindFeather));
        Assert.Equal(PotionType.None, PotionLibrary.Brew(Ingredient.StarDust, Ingredient.StarDust, Ingredient.EmberRoot));
    }

    /// <summary>Drops a bottle (no thrower) beside the dummy and waits for it to shatter on the floor.</summary>
    static void DropBeside(PotionType t, float dx)
    {
        var tp = ThrownPotion.Launch(t, null, Dummy.transform.position + new Vector3(dx, 0.6f, 0), Vector3.down * 3f, true);
        Until(() => tp == null, 120);
    }

    [Fact]
    public void SplashFallsOffToHalfAtItsRadiusAndCombosConsumeTheirEffect()
    {
        Practice();
        var dummy = Dummy;
        // 2.5 m aside: 12 x Lerp(1, 0.5, 2.66 / 3.8) = 7.8 frost damage and the slow
        DropBeside(PotionType.Frost, 2.5f);
        Assert.InRange(dummy.Health, 100f - 8.2f, 100f - 7.5f);
        Assert.True(dummy.Has(EffectType.Slow));
        float hp = dummy.Health;
        DropBeside(PotionType.Frost, 4.5f);                   // beyond the 3.8 m radius
        Assert.Equal(hp, dummy.Health);

        // Lightning on a slowed wizard: SHATTER (32) uses the slow up; the next one is the plain
        // splash, whose damage falls off squared (28 x 0.5^2 = 7)
        PotionLibrary.Splash(PotionType.Lightning, dummy, dummy.transform.position, 0.5f, null);
        PlayerLoop.Step();
        Assert.Equal(hp - 32f, dummy.Health, 3);
        Assert.False(dummy.Has(EffectType.Slow));
        Assert.Contains("SHATTER!", Floaters());
        PotionLibrary.Splash(PotionType.Lightning, dummy, dummy.transform.position, 0.5f, null);
        Assert.Equal(hp - 39f, dummy.Health, 3);
    }

    // A fall out of the world is told as a fall even when Shield halves its 9999.
    [Fact]
    public void AShieldedWizardsFallIsAFall()
    {
        Practice();
        Me.AddEffect(EffectType.Shield, 10f);
        Me.GetComponent<PlayerNet>().TeleportTo(new Vector3(0, -40f, 0), Quaternion.identity);
        Until(() => Me.Dead, 60);
        Assert.Contains("Gravity: 1  -  " + Me.Name + ": 0", Toasts("feed"));
    }

    // Normal potions never go on a golden stack, so it is no room for the pedestal's two.
    [Fact]
    public void PedestalFindsNoRoomOnAGoldenStackOfItsType()
    {
        Practice();
        var ped = Object.FindObjectsByType<PotionPedestal>(FindObjectsSortMode.None).Single();
        var held = typeof(PotionPedestal).GetField("potion", Any).GetValue(ped);
        var type = (PotionType)(int)held.GetType().GetProperty("Value").GetValue(held);
        var others = Enum.GetValues<PotionType>().Where(t => t != PotionType.None && t != type).ToArray();
        for (int i = 0; i < Inv.slots.Length; i++)
            Inv.slots[i] = new PotionStack { type = i == 0 ? type : others[i], count = i == 0 ? 1 : 8, golden = i == 0 };
        var at = ped.transform.position;
        StandAndAim(at + new Vector3(0, 0.05f, 2f), at + Vector3.up * 1.3f);
        Assert.Equal("Hotbar full", Prompt);
    }
}
