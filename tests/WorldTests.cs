using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The world jobs of a practice game (issue 9, jobs 6-10): monsters, slapstick, world props,
/// progression and the tutorial. Each test starts practice in this process as the game does, with a
/// fresh profile, moves the wizard through the game's own teleport, presses keys and mouse buttons
/// through the stand-in's input and lets the world act over frames. Then the rules they rest on.
/// </summary>
[Collection("engine")]
public class WorldTests
{
    static readonly List<string> Log = new List<string>();
    static readonly List<string> Notices = new List<string>();
    static WorldTests()
    {
        Application.logMessageReceived += (m, st, t) => { lock (Log) Log.Add(m); };
        Profile.OnNotice += (m, c) => Notices.Add(m);
    }

    static Combatant Me => Combatant.Local;
    static PlayerNet Net => Me.GetComponent<PlayerNet>();
    static PlayerInventory Inv => Me.GetComponent<PlayerInventory>();
    static FirstPersonController Fpc => Me.GetComponent<FirstPersonController>();
    static T Named<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == name);

    /// <summary>The profile is loaded once per process (and its save clock runs on): a fresh config
    /// folder gets a fresh one, as a new game process would.</summary>
    static string FreshProfile()
    {
        var dir = GameRun.NewDir("world");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        typeof(Profile).GetProperty("Data").SetValue(null, null);
        typeof(Profile).GetField("lastSave", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, float.NegativeInfinity);
        return dir;
    }

    static string ProfileFile => Path.Combine(Application.persistentDataPath, "wizard_profile.json");

    static string Week(DateTime d) => System.Globalization.ISOWeek.GetYear(d) + "-W" + System.Globalization.ISOWeek.GetWeekOfYear(d);

    /// <summary>A profile as the game saves it, last played today (no login, quest or season rollover due).</summary>
    static ProfileData SavedToday()
    {
        var now = DateTime.Now;
        return new ProfileData { lastLogin = now.ToString("yyyy-MM-dd"), questDay = now.ToString("yyyy-MM-dd"),
            questWeek = Week(now), season = now.ToString("yyyy-MM"), streak = 1, bestStreak = 1 };
    }

    static void Save(ProfileData p)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(ProfileFile, JsonUtility.ToJson(p));
    }

    /// <summary>Boots the game and starts practice as the -practice flag does, with a fresh profile
    /// or the given saved one; returns the wizard.</summary>
    static Combatant Practice(ProfileData saved = null)
    {
        lock (Log) Log.Clear();
        Notices.Clear();
        PlayerLoop.Reset();
        FreshProfile();
        if (saved != null) Save(saved);
        Lobby.DevMode = false;
        PlayerLoop.Boot(typeof(Lobby).Assembly);
        PlayerLoop.Step(10);
        Lobby.I.StartPractice();
        Until(() => Lobby.I.Playing && Combatant.Local != null, 300);
        PlayerLoop.Step(10);
        return Me;
    }

    static void Until(Func<bool> done, int frames)
    {
        for (int i = 0; i < frames && !done(); i++) PlayerLoop.Step();
        lock (Log) Assert.True(done(), "not within " + frames + " frames; log:\n" + string.Join("\n", Log.TakeLast(12)));
    }

    static void Press(KeyCode key)
    {
        Input.SimulateKey(key, true);
        PlayerLoop.Step();
        Input.SimulateKey(key, false);
        PlayerLoop.Step();
    }

    static void Click(int button = 0)
    {
        Input.SimulateMouseButton(button, true);
        PlayerLoop.Step();
        Input.SimulateMouseButton(button, false);
        PlayerLoop.Step();
    }

    /// <summary>Puts the wizard at pos facing toward look (the game's own teleport), camera pitched.</summary>
    static void Place(Vector3 pos, Vector3 look, float pitch = 0f)
    {
        var d = look - pos; d.y = 0;
        Net.TeleportTo(pos, Quaternion.LookRotation(d.sqrMagnitude > 0.001f ? d : Vector3.forward));
        Fpc.SetPitch(pitch);
        PlayerLoop.Step();
    }

    /// <summary>Takes out the wand (Q) and picks a spell with its number key.</summary>
    static void Wand(Spell s)
    {
        if (!PlayerWand.WandMode) Press(KeyCode.Q);
        Press(KeyCode.Alpha1 + (int)s);
        Assert.True(PlayerWand.WandMode);
        Assert.Equal(s, PlayerWand.Selected);
    }

    static object Field(object o, string name) =>
        (o is Type t ? t : o.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .GetValue(o is Type ? null : o);

    static string BannerTitle => (string)Field(Me.GetComponent<PlayerHUD>(), "bannerTitle");

    static List<string> Toasts() =>
        ((System.Collections.IList)Field(Me.GetComponent<PlayerHUD>(), "toasts")).Cast<object>()
            .Select(m => (string)m.GetType().GetField("text").GetValue(m)).ToList();

    /// <summary>Texts of the speech bubbles now shown.</summary>
    static List<string> Bubbles() => Object.FindObjectsByType<SpeechBubble>(FindObjectsSortMode.None)
        .SelectMany(b => b.GetComponentsInChildren<TextMesh>(true)).Select(t => t.text).ToList();

    static int LootCount(Ingredient[] loot, int[] counts) => loot.Distinct().Sum(i => counts[(int)i]);

    /// <summary>Finishes the target with a Wobble Blast from dist away (the long fight before it is cut
    /// short: the target is worn down to 2 hp first). A wizard knocked into a ragdoll meanwhile
    /// waits until it stands again.</summary>
    static void BlastUntilDead(Combatant target, float dist)
    {
        for (int i = 0; i < 4 && !target.Dead; i++)
        {
            Until(() => !Me.GetComponent<PlayerRagdoll>().Active && PlayerWand.CooldownLeft(Spell.WobbleBlast) == 0f, 300);
            var at = target.transform.position;
            Place(new Vector3(at.x - dist, 0.05f, at.z), at);
            target.Damage(target.Health - 2f, null);
            Click();
            PlayerLoop.Step(2);
        }
        Assert.True(target.Dead, target.Name + " hp " + target.Health);
    }

    /// <summary>Wobble-blasts the training dummy n times, first from its far side, then from alternate
    /// sides, so that its tumbles keep it on the hub's floor and the wizard out of the Mushroom
    /// King's aggro range.</summary>
    static void BlastDummy(Combatant dummy, int n)
    {
        Wand(Spell.WobbleBlast);
        for (int i = 0; i < n; i++)
        {
            Until(() => PlayerWand.CooldownLeft(Spell.WobbleBlast) == 0f && !dummy.Dead && !Fpc.Ragdolled, 300);
            var at = dummy.transform.position;
            Place(new Vector3(at.x, 0.05f, at.z + (i % 2 == 0 ? 5f : -5f)), at);
            Click();
        }
    }

    // ---------- job 6: monsters ----------

    [Fact]
    public void MonstersChaseHitAreKilledPayLootAndComeBack()
    {
        var me = Practice();
        var slime = Named<Monster>("Slime");
        var sc = slime.GetComponent<Combatant>();
        var home = slime.transform.position;

        // Within its aggro range the slime hops over and bites (7, no knockback).
        Place(home + new Vector3(7f, 0.05f, 0f), home);
        float hp = me.Health;
        Until(() => me.Health < hp, 400);
        Assert.True(Vector3.Distance(slime.transform.position, me.transform.position) < 3f);
        Assert.Equal(hp - 7f, me.Health, 2);
        Assert.False(me.GetComponent<PlayerRagdoll>().Active);

        // Worn down, it is finished by the wizard's Wobble Blast: the kill pays loot and the profile.
        int ko = Profile.Stat("ko_monster"), gold = Profile.Data.gold;
        int ing = LootCount(slime.loot, Inv.ingredients), gld = LootCount(slime.loot, Inv.golden);
        me.godMode = true;
        Wand(Spell.WobbleBlast);
        BlastUntilDead(sc, 4f);
        PlayerLoop.Step(2);
        Assert.Equal(ko + 1, Profile.Stat("ko_monster"));
        Assert.True(Profile.Data.gold >= gold + 10);
        int got = LootCount(slime.loot, Inv.ingredients) - ing, gotGold = LootCount(slime.loot, Inv.golden) - gld;
        Assert.True(got == 2 || gotGold == 1, "loot +" + got + " golden +" + gotGold);
        Assert.Contains(Toasts(), t => t.StartsWith("Loot: "));

        // It comes back home at full health after its respawn time (3 s).
        PlayerLoop.Step(150);
        Assert.True(sc.Dead);
        Until(() => !sc.Dead, 60);
        Assert.Equal(sc.maxHealth, sc.Health);
        Assert.True(Vector3.Distance(slime.transform.position, home) < 1.5f);

        // A troll's club knocks the wizard into a ragdoll as well as hurting (16).
        me.godMode = false;
        var troll = Named<Monster>("Troll");
        Place(troll.transform.position + new Vector3(-6f, 0.05f, 0f), troll.transform.position);
        hp = me.Health;
        Until(() => me.Health <= hp - 16f, 400);
        Assert.True(me.GetComponent<PlayerRagdoll>().Active);
    }

    [Fact]
    public void MushroomKingFightsBackPaysEveryoneWhoFoughtLevelsUpAndReturns()
    {
        var me = Practice();
        var king = Named<Monster>("Mushroom King");
        var kc = king.GetComponent<Combatant>();
        var home = king.transform.position;
        Assert.True(king.IsBoss);

        // The wizard opens with a Wobble Blast from 6 m; the King chases and hits back.
        Wand(Spell.WobbleBlast);
        Place(home + new Vector3(-6f, 0.05f, 0f), home);
        Click();
        Assert.Equal(kc.maxHealth - 5f, kc.Health, 2);
        Until(() => me.Health < me.maxHealth, 300);

        // Worn down, he falls to the wizard's next blast: everyone who fought gets the boss reward.
        var d = Profile.Data;
        int level = d.level, gold = d.gold;
        int ing = LootCount(king.loot, Inv.ingredients), gld = LootCount(king.loot, Inv.golden);
        me.godMode = true;
        BlastUntilDead(kc, 6f);
        Assert.Equal("The Mushroom King is defeated!", BannerTitle);
        Assert.Equal(1, Profile.Stat("boss_kill"));
        int got = LootCount(king.loot, Inv.ingredients) - ing, gotGold = LootCount(king.loot, Inv.golden) - gld;
        Assert.Equal(3, got / 3 + gotGold);                              // three drops of 3, or golden
        // 250 XP crosses level 1's 100: each new level pays 50 + 10 * level gold on top of the 300.
        Assert.True(d.level > level);
        int bonus = Enumerable.Range(level + 1, d.level - level).Sum(l => 50 + 10 * l);
        Assert.True(d.gold >= gold + 300 + bonus, "gold " + gold + " -> " + d.gold);
        Assert.Contains("boss_1", d.achievements);
        if (d.weekly.key == "boss_kill") Assert.True(d.weekly.done);

        // Saved to the profile within the game's 5 s save interval.
        PlayerLoop.Step(320);
        var saved = JsonUtility.FromJson<ProfileData>(File.ReadAllText(ProfileFile));
        Assert.Equal(1, saved.stats.Single(s => s.key == "boss_kill").value);
        Assert.Equal(d.level, saved.level);
        Assert.Contains("boss_1", saved.achievements);

        // He returns in 4 minutes, not before (game time sped up 20x).
        Assert.Equal(240f, kc.respawnSeconds);
        Assert.True(kc.Dead);
        Time.timeScale = 20f;
        try
        {
            PlayerLoop.Step(600);                                       // 200 s
            Assert.True(kc.Dead);
            Until(() => !kc.Dead, 150);
        }
        finally { Time.timeScale = 1f; }
        Assert.Equal(kc.maxHealth, kc.Health);
        Assert.True(Vector3.Distance(king.transform.position, home) < 1.5f);
    }

    // ---------- job 7: slapstick ----------

    [Fact]
    public void GustAtTheFeetTurnsTheWizardIntoARagdollThatGetsUp()
    {
        var me = Practice();
        var rag = me.GetComponent<PlayerRagdoll>();
        PlayerLoop.Step(30);
        Press(KeyCode.Alpha2);                                      // the start kit's Gust slot
        Assert.Equal(PotionType.Gust, Inv.Selected.type);
        Fpc.SetPitch(80f);
        PlayerLoop.Step();                                          // the camera takes the pitch in the controller's Update
        Click();
        Until(() => rag.Active, 60);
        var doll = Object.FindFirstObjectByType<WizardRagdoll>();
        Assert.NotNull(doll);
        Assert.True(me.Health < me.maxHealth);                      // 6 x falloff
        Assert.False(Net.body.gameObject.activeSelf);
        Assert.True(Fpc.Ragdolled);
        Assert.False(me.GetComponent<CharacterController>().enabled);
        Assert.Equal(1, Profile.Stat("ragdolled"));
        Assert.True(doll.Torso.linearVelocity.y > 1f || doll.Torso.position.y > 1.2f);

        // It flops, lands, and the wizard gets up again within 4 s.
        Until(() => !rag.Active, 260);
        PlayerLoop.Step();
        Assert.True(doll == null);
        Assert.True(Net.body.gameObject.activeSelf);
        Assert.False(Fpc.Ragdolled);
        Assert.True(me.GetComponent<CharacterController>().enabled);
        Assert.InRange(me.transform.position.y, -0.1f, 1.5f);

        // On a deck 3 m over the floor (within the ground probe's reach), the wizard's feet stay on the deck, not under it.
        var deck = new GameObject("Deck").AddComponent<BoxCollider>();
        deck.size = new Vector3(60f, 1f, 60f);
        deck.transform.position = me.transform.position + new Vector3(0f, 2.5f, 0f);
        float top = deck.transform.position.y + 0.5f, low = float.MaxValue;
        Place(new Vector3(me.transform.position.x, top + 0.05f, me.transform.position.z), me.transform.position + me.transform.forward, 80f);
        PlayerLoop.Step(30);
        Press(KeyCode.Alpha2);
        Click();
        Until(() => rag.Active, 60);
        for (int i = 0; i < 260 && rag.Active; i++) { PlayerLoop.Step(); low = Mathf.Min(low, me.transform.position.y); }
        Assert.False(rag.Active);
        Assert.InRange(low, top - 0.001f, top + 10f);
    }

    [Fact]
    public void DanceStompYeetSpeechBubblesAndTheFlyingHat()
    {
        var me = Practice();
        PlayerLoop.Step(60);                                        // past the first yeet's 1.1 s wait

        // T dances with a line in a speech bubble.
        Press(KeyCode.T);
        Assert.Equal(WizardAnim.Dance, (WizardAnim)Field(Net.Wizard, "oneShot"));
        var dances = (string[])Field(typeof(Lines), "Dances");
        Assert.Contains(Bubbles(), b => dances.Contains(b));

        // F yeets the wizard in front (a bot added as the menu's ADD BOT does) into a tumble, with a
        // YEET!; a wobbled wizard may lose his hat to the nearest wizard (45%, so tried a few times).
        Place(new Vector3(6f, 0.05f, -6f), new Vector3(6f, 0f, 0f));
        PartyManager.I.AddBot();
        PlayerLoop.Step(5);
        var bot = BotWizard.AllBots.First(b => b.Active);
        var botWiz = HatFX.WizardOf(bot.GetComponent<Combatant>());
        Assert.True(botWiz.HatVisible, "bot hat");
        bool hatFlew = false;
        int yeets = 0;
        for (int i = 0; i < 12 && !hatFlew; i++)
        {
            Until(() => !me.GetComponent<PlayerRagdoll>().Active, 300);
            Place(new Vector3(6f, 0.05f, -6f), new Vector3(6f, 0f, 0f));
            bot.Place(me.transform.position + me.transform.forward * 1.5f, Quaternion.LookRotation(-me.transform.forward));
            PlayerLoop.Step(8);
            Press(KeyCode.F);
            if ((float)Field(me, "lastYeet") > Time.time - 0.1f)
            {
                yeets++;
                Assert.Contains(Bubbles(), b => b == "YEET!" || b == "BEGONE!");
                Assert.True((float)Field(bot, "tumbleUntil") > Time.time);  // knocked into a tumble
            }
            PlayerLoop.Step(3);
            hatFlew = !botWiz.HatVisible;
            if (!hatFlew) PlayerLoop.Step(60);
        }
        Assert.True(yeets > 0);
        Assert.True(hatFlew, "no hat");
        Assert.NotNull(Object.FindFirstObjectByType<HatFlight>());
        PlayerLoop.Step(70);                                        // a one-second flight onto my head
        Assert.Equal(1, Net.Wizard.StackCount);
        Until(() => botWiz.HatVisible, 420);                         // he grows his own back after 7 s
        PartyManager.I.RemoveBot();

        // Falling onto the training dummy stomps it flat: 8 damage and a bounce.
        // The bot's potions (a Balloon floats the wizard up) wear off first, and a wizard they
        // knocked out stands up again: the dead stomp no one.
        var dummy = Named<Combatant>("Training Dummy");
        Until(() => !me.Dead && !me.GetComponent<PlayerRagdoll>().Active && !me.effects.Values.Any(t => t > Time.time), 600);
        Place(dummy.transform.position + new Vector3(0f, 3.2f, 0f), dummy.transform.position + Vector3.forward);
        for (int i = 0; i < 60 && !dummy.Has(EffectType.Flat); i++) PlayerLoop.Step();
        Assert.True(dummy.Has(EffectType.Flat), "no stomp: the wizard is at " + me.transform.position);
        Assert.Equal(dummy.maxHealth - 8f, dummy.Health, 2);
        Assert.True((float)Field(Fpc, "verticalVelocity") > 5f);
    }

    // ---------- job 8: world props ----------

    [Fact]
    public void PortalJumpPadTrampolineAndLava()
    {
        var me = Practice();
        var portal = Named<Portal>("Portal");
        Place(portal.transform.position + Vector3.up * 0.05f, portal.transform.position + portal.transform.forward);
        Until(() => Vector3.Distance(me.transform.position, portal.destination.position) < 1f, 10);
        Assert.Equal("Alchemy Hut", BannerTitle);

        var pad = Named<JumpPad>("JumpPad");
        Place(pad.transform.position + Vector3.up * 0.05f, Vector3.zero);
        Until(() => me.transform.position.y > 3f, 60);              // 15 up

        var shroom = Named<TrampolineMushroom>("TrampolineMushroom");
        Place(shroom.transform.position + Vector3.up * 0.05f, Vector3.zero);
        Until(() => me.transform.position.y > 4f, 60);              // 19 up

        var lava = Named<LavaPool>("LavaPool");
        Place(lava.transform.position + Vector3.up * 0.05f, Vector3.zero);
        float hp = me.Health;
        Until(() => me.Health <= hp - 5f, 40);                       // 5 every 0.5 s, and burning
        Assert.True(me.Has(EffectType.Burn));
        PlayerLoop.Step(60);
        Assert.True(me.Health <= hp - 10f - 3f);
    }

    [Fact]
    public void BarrelExplodesAndComesBackTrainingDummyTakesHits()
    {
        var me = Practice();

        // A Fire potion thrown at the barrel's feet sets it off: a blast that hurts and ragdolls
        // those near; it is back 15 s later.
        var barrel = Named<ExplodingBarrel>("ExplodingBarrel");
        var keg = barrel.GetComponent<Collider>();
        var visual = barrel.transform.Find("BarrelVisual").gameObject;
        Place(barrel.transform.position + new Vector3(-3f, 0.05f, 0f), barrel.transform.position, 45f);
        Press(KeyCode.Alpha1);
        Assert.Equal(PotionType.Fire, Inv.Selected.type);
        float hp = me.Health;
        Click();
        Until(() => !visual.activeSelf, 60);
        Assert.False(keg.enabled);
        PlayerLoop.Step(2);
        Assert.True(me.Health < hp);
        Assert.True(me.GetComponent<PlayerRagdoll>().Active);
        PlayerLoop.Step(840);
        Assert.False(visual.activeSelf);
        Until(() => visual.activeSelf, 60);
        Assert.True(keg.enabled);

        // Wobble Blasts hit the dummy (5 each) and count as hits; the big knock tumbles it, and it
        // stands up again 2.6 s later.
        var dummy = Named<Combatant>("Training Dummy");
        var drb = dummy.GetComponent<Rigidbody>();
        Until(() => !me.GetComponent<PlayerRagdoll>().Active, 300);
        int hits = Profile.Stat("hit");
        BlastDummy(dummy, 2);
        Assert.Equal(dummy.maxHealth - 10f, dummy.Health, 2);
        Assert.Equal(hits + 2, Profile.Stat("hit"));
        Assert.False(drb.freezeRotation);
        PlayerLoop.Step(165);
        Assert.True(drb.freezeRotation);
        Assert.True(Vector3.Dot(dummy.transform.up, Vector3.up) > 0.99f);
    }

    // ---------- job 9: progression through play ----------

    [Fact]
    public void QuestsAdvanceThroughPlayPayXpLevelsGoldAndAreSaved()
    {
        var saved = SavedToday();
        saved.stats.Add(new StatEntry { key = "tutorial_done", value = 1 });
        saved.daily.Add(new QuestState { key = "cast", target = 5, text = "Cast 5 spells", gold = 50, xp = 60 });
        saved.daily.Add(new QuestState { key = "drink", target = 5, text = "Drink 5 potions", gold = 40, xp = 50 });
        saved.weekly = new QuestState { key = "hit", target = 2, text = "Hit 2 targets", gold = 500, xp = 600 };
        var me = Practice(saved);
        var d = Profile.Data;
        Assert.Equal(150, d.gold);

        // Two Wobble Blasts on the dummy (2 casts, 2 hits), three Zaps into the sky, one potion drunk.
        var dummy = Named<Combatant>("Training Dummy");
        BlastDummy(dummy, 2);
        PlayerLoop.Step(15);                                        // 0.2 s between any two casts
        Wand(Spell.Zap);
        Fpc.SetPitch(-60f);
        PlayerLoop.Step();
        for (int i = 0; i < 3; i++) { Click(); PlayerLoop.Step(20); }
        Press(KeyCode.Q);
        Press(KeyCode.Alpha3);
        Input.SimulateMouseButton(1, true);
        PlayerLoop.Step(60);
        Input.SimulateMouseButton(1, false);
        PlayerLoop.Step();

        Assert.Equal(5, Profile.Stat("cast"));
        Assert.Equal(2, Profile.Stat("hit"));
        Assert.Equal(1, Profile.Stat("drink"));
        Assert.True(d.daily[0].done);
        Assert.Equal(new[] { 1, 5 }, new[] { d.daily[1].progress, d.daily[1].target });
        Assert.False(d.daily[1].done);
        Assert.True(d.weekly.done);
        Assert.Equal(2, Profile.Stat("quests"));
        Assert.Contains("Quest done: Hit 2 targets  +500 gold", Notices);
        Assert.Contains("LEVEL 3!  +80 gold", Notices);
        // XP: 5 casts x 2 + 2 hits x 4 + 1 drink x 3 + quests 60 + 600 = 681 -> level 3 (100 + 255), 326 over.
        Assert.Equal(3, d.level);
        Assert.Equal(326, d.xp);
        // Gold: 150 + 2 hits x 1 + quests 50 + 500 + levels 2 and 3 (70 + 80).
        Assert.Equal(150 + 2 + 550 + 150, d.gold);

        PlayerLoop.Step(320);                                       // the game saves every 5 s
        var file = JsonUtility.FromJson<ProfileData>(File.ReadAllText(ProfileFile));
        Assert.Equal(d.gold, file.gold);
        Assert.Equal(3, file.level);
        Assert.True(file.weekly.done);
        Assert.Equal(1, file.daily[1].progress);
        Assert.Equal(5, file.stats.Single(x => x.key == "cast").value);
    }

    // ---------- job 10: tutorial and trophy shelf ----------

    [Fact]
    public void TutorialAdvancesStepByStepAndPaysAtTheEnd()
    {
        var me = Practice();
        var tut = Object.FindFirstObjectByType<TutorialHints>();
        int Step() => (int)Field(tut, "step");
        PlayerLoop.Step();
        Assert.Equal(0, Step());

        // 1: walk more than 5 m.
        Input.SimulateKey(KeyCode.W, true);
        Until(() => Step() == 1, 150);
        Input.SimulateKey(KeyCode.W, false);

        // 2: gather twice (E at two sources).
        foreach (var ing in new[] { Ingredient.WindFeather, Ingredient.EmberRoot })
        {
            var src = Named<IngredientSource>(ing.ToString());
            Place(src.transform.position + new Vector3(0f, 0.05f, 1.5f), src.transform.position, 30f);
            int had = Inv.Count(ing);
            Press(KeyCode.E);
            Assert.True(Inv.Count(ing) > had, "no " + ing);
        }
        Assert.Equal(2, Step());

        // 3: brew at the cauldron: E opens its panel, then its ingredient cells and Brew are clicked.
        var cauldron = Named<Cauldron>("Cauldron");
        Place(cauldron.transform.position + new Vector3(0f, 0.05f, 2f), cauldron.transform.position, 30f);
        Press(KeyCode.E);
        Assert.True(FirstPersonController.MenuOpen);
        MenuButtons.ClickGui("", (int)Ingredient.WindFeather);
        MenuButtons.ClickGui("", (int)Ingredient.EmberRoot);
        MenuButtons.ClickGui("Brew");
        Until(() => Step() == 3, 150);
        Place(cauldron.transform.position + new Vector3(0f, 0.05f, 8f), cauldron.transform.position);  // walking away closes it
        PlayerLoop.Step();
        Assert.False(FirstPersonController.MenuOpen);
        Assert.Equal(PotionType.Gust, Inv.slots[1].type);
        Assert.Equal(4, Inv.slots[1].count);                           // the kit's 2 and the brew's 2

        // 4: drink a potion (hold the right button).
        Press(KeyCode.Alpha3);
        Input.SimulateMouseButton(1, true);
        Until(() => Step() == 4, 90);
        Input.SimulateMouseButton(1, false);

        // 5: cast three spells.
        Wand(Spell.Zap);
        Fpc.SetPitch(-60f);
        PlayerLoop.Step();
        for (int i = 0; i < 3; i++) { Click(); PlayerLoop.Step(20); }
        Assert.Equal(5, Step());

        // 6: hit three times; the end pays 100 gold.
        int gold = Profile.Data.gold;
        var dummy = Named<Combatant>("Training Dummy");
        BlastDummy(dummy, 3);
        PlayerLoop.Step();
        Assert.Equal(-1, Step());
        Assert.Equal("Tutorial complete!", BannerTitle);
        Assert.Equal(1, Profile.Stat("tutorial_done"));
        Assert.Equal(gold + 100 + 3, Profile.Data.gold);             // + 3 hits x 1 gold
    }

    [Fact]
    public void TrophyShelfShowsLeagueAchievementStarsAndMasteredPotions()
    {
        var saved = SavedToday();
        saved.elo = saved.bestEloThisSeason = 1450;
        saved.achievements.AddRange(Achievements.All.Take(13).Select(a => a.id));
        saved.mastery[(int)PotionType.Fire] = 300;
        saved.mastery[(int)PotionType.Gust] = 299;
        var me = Practice(saved);
        var shelf = Named<TrophyShelf>("TrophyShelf");
        PlayerLoop.Step();
        TextMesh Sign() => shelf.GetComponentsInChildren<TextMesh>().Single();
        Assert.Equal("YOUR TROPHIES  -  Level 1  -  Diamond\n13 achievements   1 mastered potions", Sign().text);
        Assert.Equal(12, shelf.GetComponentsInChildren<Transform>().Count(t => t.name == "Star"));

        // Throwing a 300th Gust masters it: the shelf rebuilds with a second bottle.
        Press(KeyCode.Alpha2);
        Fpc.SetPitch(-40f);
        PlayerLoop.Step();
        Click();
        PlayerLoop.Step(2);
        Assert.Equal(5, Profile.MasteryTier(PotionType.Gust));
        Assert.EndsWith("2 mastered potions", Sign().text);
        Assert.Contains("Gust Potion mastery *****", Notices);
    }

    // ---------- rules the jobs rest on ----------

    /// <summary>Loads the given saved profile (or a new one) the way the game does on first use.</summary>
    static ProfileData Load(ProfileData saved = null)
    {
        PlayerLoop.Reset();
        FreshProfile();
        Notices.Clear();
        if (saved != null) Save(saved);
        Profile.Load();
        return Profile.Data;
    }

    [Fact]
    public void XpLevelsCostMoreEachTimeAndPayGold()
    {
        var d = Load(SavedToday());
        Assert.Equal(new[] { 100, 255, 441, 2239 }, new[] { 1, 2, 3, 10 }.Select(Profile.XpForLevel));
        Profile.AddXP(99);
        Assert.Equal((1, 99, 150), (d.level, d.xp, d.gold));
        Profile.AddXP(1);
        Assert.Equal((2, 0, 150 + 70), (d.level, d.xp, d.gold));
        Profile.AddXP(255 + 441 + 5);                                // one grant crosses two levels
        Assert.Equal((4, 5, 220 + 80 + 90), (d.level, d.xp, d.gold));
        Assert.Equal(new[] { "LEVEL 2!  +70 gold", "LEVEL 3!  +80 gold", "LEVEL 4!  +90 gold" },
            Notices.Where(n => n.StartsWith("LEVEL")));
        // Events pay their XP and gold per unit; unlisted keys only count.
        Profile.Count("ko_monster", 2);
        Profile.Count("ragdolled", 3);
        Assert.Equal((55, 390 + 20), (d.xp, d.gold));
        Assert.Equal(3, Profile.Stat("ragdolled"));
    }

    [Theory]
    [InlineData(1, 6, 7, 475)]                                      // 7th day in a row: 7 x 25 + 300
    [InlineData(1, 7, 8, 175)]
    [InlineData(2, 6, 1, 25)]                                       // a day missed starts again
    public void LoginStreakPaysByDay(int daysAgo, int streak, int newStreak, int reward)
    {
        var saved = SavedToday();
        saved.lastLogin = DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd");
        saved.streak = saved.bestStreak = streak;
        saved.gold = 0;
        var d = Load(saved);
        Assert.Equal((newStreak, Math.Max(streak, newStreak), reward), (d.streak, d.bestStreak, d.gold));
    }

    [Fact]
    public void NewDayWeekAndSeasonRollTheQuestsAndTheRating()
    {
        var saved = SavedToday();
        saved.questDay = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        saved.daily.Add(new QuestState { key = "brew", target = 5, progress = 5, done = true });
        saved.questWeek = "2000-W1";
        saved.weekly = new QuestState { key = "ko", target = 25, progress = 3 };
        saved.season = "2000-01";
        saved.elo = 1401;
        saved.bestEloThisSeason = 1450;                             // Diamond: 1000 gold at the season's end
        saved.gold = 0;
        var d = Load(saved);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), d.questDay);
        Assert.Equal(3, d.daily.Select(q => q.key).Distinct().Count());
        Assert.All(d.daily, q => Assert.True(!q.done && q.progress == 0 && q.target > 0 && q.gold > 0));
        Assert.Equal(Week(DateTime.Now), d.questWeek);
        Assert.True(d.weekly.progress == 0 && !d.weekly.done);
        Assert.Contains(d.weekly.key, new[] { "ko", "brew", "ko_monster", "boss_kill" });
        Assert.Equal((1000, 1200, 1200), (d.gold, d.elo, d.bestEloThisSeason));

        // The same day and week keep them: a quest caps at its target and pays once.
        var q = d.daily[0];
        int gold = d.gold;
        Profile.Count(q.key, q.target + 10);
        Assert.Equal((q.target, true), (q.progress, q.done));
        Profile.Count(q.key, 1);
        Assert.Equal(1, Profile.Stat("quests"));
        Assert.Single(Notices, n => n.StartsWith("Quest done: " + q.text));
        Profile.SaveIfNeeded(true);
        d = Load(JsonUtility.FromJson<ProfileData>(File.ReadAllText(ProfileFile)));
        Assert.Equal(q.key, d.daily[0].key);
        Assert.True(d.daily[0].done);
    }

    [Fact]
    public void AchievementsUnlockOnceAtTheirThresholds()
    {
        var d = Load(SavedToday());
        Profile.Count("brew");
        Assert.Equal(new[] { "first_brew" }, d.achievements);
        Profile.Count("brew", 98);
        Assert.DoesNotContain("brew_100", d.achievements);
        Profile.Count("brew");
        Assert.Contains("brew_100", d.achievements);
        Profile.AddXP(Enumerable.Range(1, 9).Sum(Profile.XpForLevel));   // level 10 ("#level")
        Assert.Contains("level_10", d.achievements);
        d.bestStreak = 7;                                            // "#streak" reads the best streak
        d.streak = 1;
        Achievements.Check();
        Achievements.Check();
        Assert.Equal(new[] { "first_brew", "brew_100", "level_10", "streak_7" }, d.achievements);
        Assert.Equal(new[] { "Apprentice", "Potion Master", "Seasoned Wizard", "Loyal" }, Achievements.UnlockedTitles());
    }
}
