using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The single-process play jobs that start from a menu button or a key: the start runs in this
/// process, and the test clicks the 3D buttons and presses keys through the stand-in's input.
/// </summary>
[Collection("engine")]
public class PlayJobTestsInProcess : IDisposable
{
    /// <summary>Stops the game (and its host on port 7777) and clears the statics a run leaves set.</summary>
    public void Dispose()
    {
        PlayerLoop.Reset();
        Lobby.DevMode = Lobby.StartAsParty = false;
        Lobby.SoloBots = 0;
        Spectator.SetOut(false);
    }

    static readonly List<string> Log = new List<string>();
    static PlayJobTestsInProcess() { Application.logMessageReceived += (m, st, t) => { lock (Log) Log.Add(m); }; }

    static void Boot()
    {
        lock (Log) Log.Clear();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", GameRun.NewDir("pj"));
        PlayerLoop.Reset();
        PlayerLoop.Boot(typeof(Lobby).Assembly);
        PlayerLoop.Step(30);
    }

    static void Until(Func<bool> done, int frames = 900)
    {
        for (int i = 0; i < frames && !done(); i++) PlayerLoop.Step();
        lock (Log) Assert.True(done(), "status '" + Lobby.I?.Status + "', log:\n" + string.Join("\n", Log.TakeLast(15)));
    }

    /// <summary>Starts a session; another game on this machine may hold port 7777 for a while.</summary>
    static void Hosted(Action start)
    {
        for (var until = DateTime.UtcNow.AddMinutes(3); ; System.Threading.Thread.Sleep(2000))
        {
            start();
            PlayerLoop.Step();
            if (Unity.Netcode.NetworkManager.Singleton.IsListening) return;
            Assert.True(DateTime.UtcNow < until, "could not host: " + Lobby.I.Status);
        }
    }

    static void Press(KeyCode key)
    {
        Input.SimulateKey(key, true);
        PlayerLoop.Step();
        Input.SimulateKey(key, false);
        PlayerLoop.Step();
    }

    static void Click(string label, Camera cam) => MenuButtons.Click(label, cam);

    static Camera MenuCam => MenuCamera.Instance.Cam;
    static Camera PlayerCam => Combatant.Local.GetComponent<PlayerNet>().cameraRoot.GetComponent<Camera>();
    static bool HasButton(string label) => Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None).Any(b => b.name == "Button_" + label);

    /// <summary>The toasts queued on the local HUD (newest last).</summary>
    static List<string> Toasts()
    {
        var hud = Combatant.Local.GetComponent<PlayerHUD>();
        var list = (IList)typeof(PlayerHUD).GetField("toasts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud);
        return list.Cast<object>().Select(m => (string)m.GetType().GetField("text").GetValue(m)).ToList();
    }

    /// <summary>The top line Lobby.DrawInGame draws in a running game.</summary>
    static string TopLine()
    {
        var l = Lobby.I;
        string mode = (string)typeof(Lobby).GetField("mode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l);
        int n = (int)typeof(Lobby).GetMethod("PlayerCount", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(l, null);
        return mode + "  ·  " + n + " player" + (n == 1 ? "" : "s");
    }

    [Fact]
    public void PracticeSpawnsOnTheFloorAndPlaysFreely()
    {
        Boot();
        Hosted(() => Lobby.I.StartPractice());  // what -practice calls
        Until(() => Lobby.I.Playing && Combatant.Local != null);
        PlayerLoop.Step(90);
        var me = Combatant.Local;
        Assert.Equal(PartyState.Free, PartyManager.State);
        Assert.InRange(me.transform.position.y, -0.1f, 0.7f);
        Assert.True(me.GetComponent<CharacterController>().isGrounded);
        Assert.Equal("Practice  ·  1 player", TopLine());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // free play: W walks the wizard
        var from = me.transform.position;
        Input.SimulateKey(KeyCode.W, true);
        PlayerLoop.Step(60);
        Input.SimulateKey(KeyCode.W, false);
        Assert.True(Vector3.Distance(from, me.transform.position) > 1f);
    }

    [Fact]
    public void DevKeysF2ToF10WorkForTheHostWithDev()
    {
        Boot();
        Hosted(() => Lobby.I.StartPractice());
        Until(() => Lobby.I.Playing && Combatant.Local != null);
        PlayerLoop.Step(30);
        var me = Combatant.Local;
        var inv = me.GetComponent<PlayerInventory>();
        var fpc = me.GetComponent<FirstPersonController>();
        var before = inv.slots.Select(s => s.type + "x" + s.count).ToArray();
        Press(KeyCode.F2);                    // without -dev the test keys do nothing
        Assert.Equal(before, inv.slots.Select(s => s.type + "x" + s.count).ToArray());

        Lobby.DevMode = true;                 // what -dev sets
        Press(KeyCode.F2);
        Assert.All(inv.slots, s => Assert.Equal(8, s.count));
        Assert.Equal(PotionLibrary.Potions.Take(5).Select(p => p.type), inv.slots.Select(s => s.type));
        Press(KeyCode.F2);
        Assert.Equal(PotionLibrary.Potions.Skip(5).Take(5).Select(p => p.type), inv.slots.Select(s => s.type));
        int ing = inv.Count(Ingredient.GlowShroom);
        Press(KeyCode.F3);
        Assert.Equal(ing + 10, inv.Count(Ingredient.GlowShroom));
        me.Damage(30f, null);
        PlayerLoop.Step();
        Assert.True(me.Health < me.maxHealth);
        Press(KeyCode.F4);
        Assert.Equal(me.maxHealth, me.Health);
        Press(KeyCode.F5);
        Assert.Equal(PotionLibrary.Potions.Count, inv.known.Count);
        Press(KeyCode.F6);
        Assert.True(me.godMode);
        Press(KeyCode.F7);
        Assert.True(Vector3.Distance(me.transform.position, new Vector3(0f, 0.4f, -9f)) < 1.5f);
        Press(KeyCode.F8);
        Assert.True(fpc.Fly);
        Press(KeyCode.F8);
        Press(KeyCode.F10);
        Assert.Equal(0.3f, Time.timeScale, 3);
        Press(KeyCode.F10);
        Assert.Equal(1f, Time.timeScale, 3);
        var at = me.transform.position;
        Press(KeyCode.F9);
        PlayerLoop.Step(20);
        Assert.True(me.transform.position.y > at.y + 0.5f);
        Assert.Contains("Wheee!", Toasts());
    }

    [Fact]
    public void PlayAloneLobbyBotsDemoLockModeSpectateAndEndParty()
    {
        Boot();
        Hosted(() => Click("PLAY ALONE", MenuCam));
        Until(() => PartyManager.InLobby && BotWizard.ActiveCount() == 3);
        Assert.True(Lobby.I.Playing);

        // add bots up to 8 fighters, one more is refused; remove one
        for (int i = 0; i < 5; i++) Click("ADD BOT", MenuCam);
        Assert.Equal(7, BotWizard.ActiveCount());
        Assert.Contains("The party is full (8 wizards)", Toasts());
        Click("REMOVE BOT", MenuCam);
        Assert.Equal(6, BotWizard.ActiveCount());

        // the demo lock: the locked mode buttons and StartMode itself refuse, the state stays Lobby
        Click("PICK A GAME", MenuCam);
        foreach (var b in new[] { "KING OF THE HILL", "KNOCK-OFF", "SHRINKING CIRCLE", "WILD LANDS" })
        {
            Click(b, MenuCam);
            Assert.Equal(PartyState.Lobby, PartyManager.State);
            Assert.EndsWith("is in the full game - wishlist Wobble Wizards on Steam!", Toasts().Last());
        }
        foreach (var m in new[] { PartyState.King, PartyState.KnockOff, PartyState.Shrinking, PartyState.Wild })
        {
            PartyManager.I.StartMode(m);
            PlayerLoop.Step();
            Assert.Equal(PartyState.Lobby, PartyManager.State);
            Assert.StartsWith(m + " is in the full game", Toasts().Last());
        }

        // Hot Potion from its button; the pause menu opens on Escape
        Click("HOT POTION", MenuCam);
        Until(() => PartyManager.State == PartyState.HotPotion);
        PlayerLoop.Step(120);
        Press(KeyCode.Escape);
        PlayerLoop.Step(15);
        Assert.True(PauseMenu3D.Open);
        Assert.True(HasButton("END PARTY"));
        Click("RESUME", PlayerCam);
        Assert.False(PauseMenu3D.Open);

        // knocked out by a fall below the kill height, as a knock-off is: the wizard spectates for the rest of the round
        // while its body goes on falling
        Combatant.Local.TeleportTo(PartyManager.I.HillCenter + Vector3.down * 12f, Quaternion.identity);
        PlayerLoop.Step(10);
        Assert.True(Spectator.Active);
        Assert.True(Spectator.OutOfRound);

        // end the party from the pause menu: back to the main menu
        Press(KeyCode.Escape);
        PlayerLoop.Step(15);
        Click("END PARTY", PlayerCam);
        Until(() => !Lobby.I.Connected && HasButton("PLAY ALONE"));
        Assert.Equal("You left the game.", Lobby.I.Status);
        Assert.False(Lobby.I.Playing);

        // the next game starts afresh: nobody is out of a round in practice
        Hosted(() => Lobby.I.StartPractice());
        Until(() => Lobby.I.Playing);
        PlayerLoop.Step(5);
        Assert.False(Spectator.Active, "still spectating after the party ended (Spectator.OutOfRound=" + Spectator.OutOfRound + ")");
    }

    [Fact]
    public void BrawlKnockoutsScoreAndTheFifthWinsTheMatch()
    {
        Boot();
        Hosted(() => Lobby.I.StartSolo());
        Until(() => BotWizard.ActiveCount() == 3);
        PartyManager.I.StartMode(PartyState.Brawl);
        PlayerLoop.Step();
        var me = Combatant.Local;
        var bot = BotWizard.AllBots.First(b => b.Active).GetComponent<Combatant>();
        me.godMode = true;                      // DevKeys' F6: the bots can't knock me out meanwhile

        // a knockout scores for the fighter who landed it and counts a death for the fallen
        bot.Damage(9999f, me);
        Assert.Equal(1, me.Kills);
        Assert.Equal(1, bot.Deaths);
        Assert.Equal(0, bot.Kills);

        // the fifth wins the match: a celebration, then everyone's score starts again from 0
        for (int i = 1; i < Combatant.KillsToWin; i++)
        {
            Until(() => !bot.Dead);
            bot.Damage(9999f, me);
        }
        PlayerLoop.Step();
        Assert.Equal(Combatant.KillsToWin, me.Kills);
        Assert.True(me.Has(EffectType.Giant) && me.Has(EffectType.Dancing));
        PlayerLoop.Step(5 * 60 + 10);
        Assert.Equal(0, me.Kills);
        Assert.Equal(0, bot.Deaths);
        Assert.False(me.Has(EffectType.Giant));
    }

    [Fact]
    public void CelebrationAndAwardsFollowTheRoundStats()
    {
        Boot();
        Hosted(() => Lobby.I.StartSolo());      // what PLAY ALONE calls
        Until(() => BotWizard.ActiveCount() == 3);
        var pm = PartyManager.I;
        var me = Combatant.Local;
        var bots = BotWizard.AllBots.Where(b => b.Active).Select(b => b.GetComponent<Combatant>()).ToList();
        pm.Celebrate(new[] { me });
        PlayerLoop.Step();
        Assert.True(me.Has(EffectType.Giant) && me.Has(EffectType.Dancing));
        Assert.All(bots, b => Assert.True(b.Has(EffectType.Chicken)));

        // each title goes to the highest total of its stat, at most five titles, stats cleared after
        pm.Stat(bots[0], "ko", 2); pm.Stat(bots[1], "ko", 3);
        pm.Stat(me, "stomp"); pm.Stat(bots[2], "pie", 4); pm.Stat(bots[0], "yeet");
        pm.Stat(me, "wobble"); pm.Stat(bots[1], "self");
        pm.ShowAwards();
        PlayerLoop.Step();
        var awards = ((IList)typeof(AwardsUI).GetField("awards", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            .Cast<object>().Select(a => a.GetType().GetField("title").GetValue(a) + "|" + a.GetType().GetField("name").GetValue(a)).ToList();
        Assert.Equal(new[] { "Knockout King|" + bots[1].Name, "Most Wobbled|" + me.Name, "Self-Destructor|" + bots[1].Name,
            "Master Yeeter|" + bots[0].Name, "Head Stomper|" + me.Name }, awards);
        pm.ShowAwards();                      // nothing left to award: the cards stay as they were
        Assert.Equal(5, ((IList)typeof(AwardsUI).GetField("awards", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count);
    }
}

/// <summary>
/// The single-process play jobs that have a flag: the built host runs with the game's own flags,
/// and the test reads the AUTOTEST and TRAILER lines the game prints.
/// </summary>
[Collection("port7777")]
public class PlayJobTests
{
    /// <summary>Starts the game and waits for its first expected line. Another game on this
    /// machine may hold port 7777 for a while: the run is then tried again.</summary>
    static GameRun Start(string flags, string first, double seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddMinutes(3); ; System.Threading.Thread.Sleep(2000))
        {
            var run = new GameRun(flags);
            var line = run.WaitFor(first + "|could not listen on", seconds);
            if (line != null && !line.Contains("could not listen on")) return run;
            run.Dispose();
            Assert.True(line != null && DateTime.UtcNow < until, "no line matching " + first + " in:\n" + run.Log);
        }
    }

    /// <summary>The "AUTOTEST MODE t=.. state=.. line=.. || fighters" lines of a -modetest run.</summary>
    static List<string> ModeLines(GameRun run, string mode) => run.Lines.ToArray().Where(l => l.StartsWith("AUTOTEST " + mode + " t=")).ToList();

    static IEnumerable<int> Hps(string line) =>
        Regex.Matches(line, @" hp(-?\d+) ").Select(m => int.Parse(m.Groups[1].Value));

    [Fact]
    public void ModeTestBrawlFightsWithThreeBotsAndEndsByItself()
    {
        using var run = Start("-modetest Brawl", @"AUTOTEST lobby t=\d+ bots: Bot0 .*; Bot1 .*; Bot2 ");
        Assert.NotNull(run.WaitFor("AUTOTEST mode started Brawl bots 3", 30));
        Assert.Equal(0, run.WaitExit(60));
        var lines = ModeLines(run, "Brawl");
        Assert.Equal(4, lines.Count);
        Assert.All(lines, l => Assert.Contains("state=Brawl line=BRAWL  -  first to 5 knockouts", l));
        // the fight goes on: hit points drop (whether a knockout lands in 24 s is up to the bots;
        // BrawlKnockoutsScoreAndTheFifthWinsTheMatch counts them)
        Assert.True(lines.Any(l => Hps(l).Any(hp => hp < 100)), run.Log);
    }

    [Fact]
    public void ModeTestHotPotionPassesTheBombAndSpectatesTheKnockedOut()
    {
        using var run = Start("-modetest HotPotion", "AUTOTEST mode started HotPotion bots 3");
        Assert.Equal(0, run.WaitExit(60));
        var lines = ModeLines(run, "HotPotion");
        Assert.All(lines, l => Assert.Matches(@"state=HotPotion line=Hot Potion  -  Round \d/3 \| ", l));
        // the bomb changes hands or goes off (its fuse ends 12 to 18 s into the round): another holder, a later round (it
        // starts with a fresh random holder), or a holder who died at 0 (a blast that ends the round leaves its line up)
        var bomb = lines.Select(l => Regex.Match(l, @"Round (\d)/3 \| (?:Hot potion: (.+?)  \((\d+)\))?")).ToList();
        string Deaths(int i) => Regex.Match(lines[i], Regex.Escape(bomb[i].Groups[2].Value) + @" hp-?\d+ ko\d+ d(\d+)").Groups[1].Value;
        Assert.True(bomb.Select(m => m.Groups[2].Value).Where(h => h.Length > 0).Distinct().Count() >= 2
            || bomb.Select(m => m.Groups[1].Value).Distinct().Count() >= 2
            || bomb.Where((m, i) => m.Groups[3].Value == "0" && Deaths(i) != Deaths(0)).Any(), run.Log);
        var spect = run.Lines.ToArray().Where(l => l.StartsWith("AUTOTEST spectating=")).ToList();
        Assert.Equal(4, spect.Count);
        Assert.All(spect, l => Assert.True(!l.EndsWith("dead=True") || l.StartsWith("AUTOTEST spectating=True"), l));
    }

    [Fact]
    public void ModeTestSoccerMovesTheBallOnThePitch()
    {
        using var run = Start("-modetest Soccer", "AUTOTEST mode started Soccer bots 3");
        Assert.Equal(0, run.WaitExit(60));
        var lines = ModeLines(run, "Soccer");
        Assert.Equal(4, lines.Count);
        Assert.All(lines, l => Assert.Matches(@"state=Soccer line=Wizard Soccer  -  \d+s \| RED \d  :  \d BLUE", l));
        var balls = run.Lines.ToArray().Where(l => l.StartsWith("AUTOTEST trace")).Select(l => l.Substring(l.IndexOf("ball"))).Distinct();
        Assert.True(balls.Count() > 2);
        // the fighters play on the pitch, 60 by 20 round (0, 0, 1200) inside its boards, on it or in
        // the air above it; a gust may fling one over the boards now and then (he falls and is put
        // back on his half)
        var spots = lines.SelectMany(l => Regex.Matches(l, @"@\((-?\d+), (-?\d+), (-?\d+)\)")).ToList();
        Assert.Equal(16, spots.Count);
        Assert.True(spots.Count(m => Math.Abs(int.Parse(m.Groups[1].Value)) > 29 || int.Parse(m.Groups[2].Value) < -2
            || Math.Abs(int.Parse(m.Groups[3].Value) - 1200) > 11) <= 2, run.Log);
    }

    [Fact]
    public void ModeTestKingIsRefusedByTheDemoAndTheGameShotEndsTheRun()
    {
        using var run = Start("-modetest King -gameshot -shots " + GameRun.NewDir("shots"), "AUTOTEST mode started King bots 3");
        Assert.Matches("AUTOTEST cursor None visible True lobby True", run.WaitFor("AUTOTEST cursor", 20));
        Assert.NotNull(run.WaitFor("AUTOTEST shot game_hud", 5));
        Assert.Equal(0, run.WaitExit(20));
    }

    [Fact]
    public void PracticeWithTheVirtualGamepadWalksThrowsAndPauses()
    {
        using var run = Start("-practice -padtest", "AUTOTEST pad moved");
        var moved = Regex.Match(run.Lines.ToArray().First(l => l.StartsWith("AUTOTEST pad moved")),
            @"moved ([\d.]+) m, turned (\d+) deg, usingPad True");
        Assert.True(moved.Success && float.Parse(moved.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 1f
            && int.Parse(moved.Groups[2].Value) > 10, run.Log);
        Assert.Matches(@"AUTOTEST pad throws [1-9]", run.WaitFor("AUTOTEST pad throws", 10));
        Assert.NotNull(run.WaitFor("AUTOTEST pad wand mode True", 10));
        Assert.NotNull(run.WaitFor("AUTOTEST pad pause open True", 10));
        Assert.Equal(0, run.WaitExit(20));
    }

    [Theory]
    [InlineData("-trailer", "TRAILER done: 1800 frames", "frame_*.jpg", 1800)]   // a file for each frame it logs
    [InlineData("-thumbnail", "TRAILER thumbnails done", "thumbnail_*.png", 3)]
    [InlineData("-keyart", "TRAILER keyart done", "*", 0)]
    public void CaptureToolsStageTheirShotsAndEnd(string flag, string done, string files, int count)
    {
        // The frames and thumbnails are written as (empty) image files; the key art goes through
        // ScreenCapture, which writes no picture here.
        var dir = GameRun.NewDir("cap");
        using var run = Start("-practice " + flag + " " + dir, "TRAILER screen 1280x720", 40);
        Assert.NotNull(run.WaitFor(done, 150));
        Assert.Equal(0, run.WaitExit(20));
        Assert.Equal(count, System.IO.Directory.GetFiles(dir, files).Length);
        System.IO.Directory.Delete(dir, true);
    }
}
