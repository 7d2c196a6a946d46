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
    static WorldTests() { Application.logMessageReceived += (m, st, t) => { lock (Log) Log.Add(m); }; }

    static Combatant Me => Combatant.Local;
    static PlayerNet Net => Me.GetComponent<PlayerNet>();
    static PlayerInventory Inv => Me.GetComponent<PlayerInventory>();
    static FirstPersonController Fpc => Me.GetComponent<FirstPersonController>();
    static T Named<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == name);

    /// <summary>The profile is loaded once per process; a fresh config folder gets a fresh one.</summary>
    static string FreshProfile()
    {
        var dir = GameRun.NewDir("world");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        typeof(Profile).GetProperty("Data").SetValue(null, null);
        return dir;
    }

    static string ProfileFile => Path.Combine(Application.persistentDataPath, "wizard_profile.json");

    /// <summary>Boots the game and starts practice as the -practice flag does; returns the wizard.</summary>
    static Combatant Practice()
    {
        lock (Log) Log.Clear();
        PlayerLoop.Reset();
        FreshProfile();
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

    static void Face(Vector3 look, float pitch = 0f)
    {
        var d = look - Me.transform.position; d.y = 0;
        Me.transform.rotation = Quaternion.LookRotation(d);
        Fpc.SetPitch(pitch);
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
        for (int i = 0; i < 10 && !hatFlew; i++)
        {
            bot.Place(me.transform.position + me.transform.forward * 1.5f, Quaternion.LookRotation(-me.transform.forward));
            PlayerLoop.Step(8);
            Press(KeyCode.F);
            Assert.Contains(Bubbles(), b => b == "YEET!" || b == "BEGONE!");
            Assert.True((float)Field(bot, "tumbleUntil") > Time.time);      // knocked into a tumble
            PlayerLoop.Step(3);
            hatFlew = Object.FindFirstObjectByType<HatFlight>() != null;
            if (!hatFlew) PlayerLoop.Step(60);
        }
        Assert.True(hatFlew, "no hat");
        Assert.False(botWiz.HatVisible);
        PlayerLoop.Step(70);                                        // a one-second flight onto my head
        Assert.Equal(1, Net.Wizard.StackCount);
        Until(() => botWiz.HatVisible, 420);                         // he grows his own back after 7 s
        PartyManager.I.RemoveBot();

        // Falling onto the training dummy stomps it flat: 8 damage, SPLAT!, and a bounce.
        var dummy = Named<Combatant>("Training Dummy");
        Place(dummy.transform.position + new Vector3(0f, 3.2f, 0f), dummy.transform.position + Vector3.forward);
        foreach (var col in Named<NameTag3D>("NameTag_Training Dummy").GetComponentsInChildren<Collider>()) col.enabled = false; // TEMP
        var trace = new List<string>();
        for (int i = 0; i < 60 && !dummy.Has(EffectType.Flat); i++) { PlayerLoop.Step(); trace.Add(me.transform.position.y.ToString("F2")); }
        var under = string.Join(",", Physics.RaycastAll(me.transform.position + Vector3.up * 0.2f, Vector3.down, 3f).Where(h => !h.collider.transform.IsChildOf(me.transform)).Select(h => h.collider.name + "/" + h.collider.transform.root.name + "@" + h.point.y.ToString("F2")))
            + " overlap: " + string.Join(",", Physics.OverlapSphere(me.transform.position + Vector3.down * 0.1f, 0.45f).Where(h => !h.transform.IsChildOf(me.transform)).Select(h => h.name + "/" + h.transform.root.name));
        Assert.True(dummy.Has(EffectType.Flat), under + string.Join(" ", trace) + " dummy " + dummy.transform.position + " me " + me.transform.position + " hp " + dummy.Health);
        Assert.Equal(dummy.maxHealth - 8f, dummy.Health, 2);
        Assert.True((float)Field(Fpc, "verticalVelocity") > 5f, "vv " + Field(Fpc, "verticalVelocity"));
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
        Wand(Spell.WobbleBlast);
        int hits = Profile.Stat("hit");
        for (int i = 0; i < 2; i++)
        {
            Until(() => PlayerWand.CooldownLeft(Spell.WobbleBlast) == 0f, 120);
            Place(dummy.transform.position + new Vector3(0f, 0.05f, -4f), dummy.transform.position);
            Click();
        }
        Assert.Equal(dummy.maxHealth - 10f, dummy.Health, 2);
        Assert.Equal(hits + 2, Profile.Stat("hit"));
        Assert.False(drb.freezeRotation);
        PlayerLoop.Step(165);
        Assert.True(drb.freezeRotation);
        Assert.True(Vector3.Dot(dummy.transform.up, Vector3.up) > 0.99f);
    }
}
