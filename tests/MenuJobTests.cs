using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Issue 7's jobs: the game starts to its main menu, keeps its profile and settings, sells cosmetics,
/// walks its menu screens and makes its music and sounds. Jobs with a flag run the built host; the others
/// click the 3D menu in-process (<see cref="InProcess"/>).</summary>
public class MenuJobTests
{
    const string ErrorLine = @"(?m)^(Error: |\w*Exception: )";
    static string Day(int offset) => DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd");
    static string MenuShot => "-menushot -shots \"" + GameRun.NewDir("shots") + "\"";

    static string ProfileFile(string home) => Path.Combine(home, "unity3d", "DefaultCompany", "Game", "wizard_profile.json");
    static JsonObject ReadProfile(string home) => (JsonObject)JsonNode.Parse(File.ReadAllText(ProfileFile(home)));

    // Runs the menu in the given config folder until -menushot ends it.
    static void RunMenu(string home)
    {
        using var run = new GameRun(MenuShot, home);
        Assert.Equal(0, run.WaitExit());
    }

    // Job 1: -menushot shoots the main menu and the run ends by itself; job 6: with no error in its log.
    [Fact]
    public void MenuShotRunShootsTheMainMenuAndEndsByItself()
    {
        using var run = new GameRun(MenuShot);
        Assert.NotNull(run.WaitFor("^AUTOTEST shot main_menu$"));
        Assert.Equal(0, run.WaitExit());
        Assert.DoesNotMatch(ErrorLine, run.Log);
    }

    // Job 2: the first start writes the profile with the day's login gold; the second start reads it back.
    [Fact]
    public void ProfileIsWrittenAtFirstStartAndReadBackAtTheNext()
    {
        var home = GameRun.NewDir("cfg");
        RunMenu(home);
        var p = ReadProfile(home);
        Assert.Equal(150 + 25, (int)p["gold"]);           // a new wizard's 150 and day 1 of the login streak
        Assert.Equal(1, (int)p["streak"]);
        Assert.Equal(Day(0), (string)p["lastLogin"]);

        p["gold"] = 777;                                  // what the second start reads, kept on the same day
        File.WriteAllText(ProfileFile(home), p.ToJsonString());
        RunMenu(home);
        p = ReadProfile(home);
        Assert.Equal(777, (int)p["gold"]);
        Assert.Equal(1, (int)p["streak"]);

        // A start that finds the file locked by another program plays on, but saves nothing over it at its quit.
        using (var run = new GameRun(MenuShot, home))
        {
            using (new FileStream(ProfileFile(home), FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.NotNull(run.WaitFor("^AUTOTEST shot main_menu$"));
            Assert.Equal(0, run.WaitExit());
        }
        Assert.Equal(777, (int)ReadProfile(home)["gold"]);
    }

    // Profile.CheckDayAndSeason: a login the day after extends the streak (the 7th day pays 25 * 7 + 300), a gap
    // restarts it, and a new month pays the last season's league and halves the rating's distance from 1000.
    [Theory]
    [InlineData(-1, 6, 7, 1000 + 175 + 300)]
    [InlineData(-3, 6, 1, 1000 + 25)]
    public void LoginStreakAndSeasonPayAtTheFirstStartOfADay(int lastLogin, int streak, int newStreak, int gold)
    {
        var home = GameRun.NewDir("cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile(home)));
        var month = DateTime.Now.ToString("yyyy-MM");
        File.WriteAllText(ProfileFile(home), new JsonObject
        {
            ["gold"] = 1000, ["streak"] = streak, ["bestStreak"] = streak, ["lastLogin"] = Day(lastLogin),
            ["season"] = lastLogin == -1 ? month : "2000-01", ["elo"] = 1400, ["bestEloThisSeason"] = 1300,
        }.ToJsonString());
        RunMenu(home);
        var p = ReadProfile(home);
        bool newSeason = lastLogin != -1;
        Assert.Equal(newStreak, (int)p["streak"]);
        Assert.Equal(gold + (newSeason ? 500 : 0), (int)p["gold"]);    // Gold league (1300) pays 500
        Assert.Equal(newSeason ? 1200 : 1400, (int)p["elo"]);
        Assert.Equal(month, (string)p["season"]);
    }

    // Job 5: the game's own menu tour (-menutour) walks the shop, settings and credits screens.
    [Fact]
    public void MenuTourWalksTheShopSettingsAndCredits()
    {
        using var run = new GameRun("-menutour -shots \"" + GameRun.NewDir("shots") + "\"");
        foreach (var screen in new[] { "menu_main", "menu_shop", "menu_settings", "menu_credits" })
            Assert.NotNull(run.WaitFor("^AUTOTEST shot " + screen + "$", 60));
        Assert.Equal(0, run.WaitExit());
    }

    /// <summary>Jobs started from menu buttons, and the rules of settings and the shop, in this process.</summary>
    [Collection("engine")]
    public class InProcess : IDisposable
    {
        readonly string home = GameRun.NewDir("inproc");
        readonly string oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly List<string> log = new List<string>();

        public InProcess()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            PlayerLoop.Reset();                            // also frees the port a solo host took
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldHome);
        }

        void OnLog(string message, string stack, LogType type) { lock (log) log.Add(type + " " + message); }

        // The start, as the player runs it, up to the main menu.
        static void Boot()
        {
            PlayerLoop.Reset();
            PlayerLoop.Boot(typeof(Lobby).Assembly);
            PlayerLoop.Step(5);
        }

        static string[] Labels() => MenuButtons.Labels();
        static void Click(string label) => MenuButtons.Click(label);

        static readonly string[] Main =
        { "PLAY ALONE", "WISHLIST ON STEAM", "PUBLIC LOBBIES", "CREATE PARTY", "JOIN PARTY", "FRIENDS", "SHOP", "SETTINGS", "QUIT" };

        // Job 1: the start builds the title (a collidable letter per character) and the nine main buttons.
        [Fact]
        public void StartBuildsTheTitleAndTheNineMainButtons()
        {
            Boot();
            var title = Object.FindFirstObjectByType<WobbleTitle>();
            Assert.NotNull(title);
            Assert.Equal(WobbleTitle.Text.Count(c => c != ' '), title.GetComponentsInChildren<BoxCollider>().Length);
            Assert.Equal(Main, Labels());
        }

        // Job 5: each main button does what Menu3D wires it to, and so does the footer's Credits; BACK returns; QUIT ends the run
        // with the profile saved.
        [Fact]
        public void MainButtonsOpenTheirScreensAndQuitSavesTheProfile()
        {
            Boot();
            Click("SHOP");
            Assert.Equal(new[] { "BACK" }, Labels());
            Assert.NotNull(GameObject.Find("ShopPreview"));
            Click("BACK");
            Assert.Equal(Main, Labels());
            Click("SETTINGS");
            Assert.Equal(new[] { "BACK" }, Labels());
            Click("BACK");
            Click("JOIN PARTY");
            Assert.Equal(new[] { "JOIN WITH CODE", "JOIN BY IP", "HOST LAN PARTY", "BACK" }, Labels());
            Click("BACK");
            Assert.Equal(Main, Labels());
            MenuButtons.ClickGui("Credits");
            Assert.Equal(new[] { "BACK" }, Labels());
            Assert.Empty(GUI.Drawn);                       // the credits draw no control, unlike the shop and settings
            Click("BACK");
            Click("WISHLIST ON STEAM");
            lock (log) Assert.Contains("Log OpenURL: " + Demo.StoreUrl, log);

            var file = ProfileFile(home);
            if (File.Exists(file)) File.Delete(file);
            Click("QUIT");
            Assert.True(PlayerLoop.quitRequested);
            Assert.Equal(Profile.Data.gold, (int)ReadProfile(home)["gold"]);
        }

        // Job 5, the party lobby's DISCORD button: PLAY ALONE, then DISCORD.
        // The solo host listens on port 7777, so this waits until no other run holds it (and tries again if one took it).
        [Fact]
        public void DiscordButtonPrintsTheInvite()
        {
            for (int attempt = 0; attempt < 5 && !Labels().Contains("DISCORD"); attempt++)
            {
                WaitPortFree();
                Boot();
                Click("PLAY ALONE");
                for (int i = 0; i < 300 && !Labels().Contains("DISCORD") && Lobby.I.Connected; i++) PlayerLoop.Step();
            }
            Click("DISCORD");
            lock (log) Assert.Contains("Log OpenURL: " + Lobby.DiscordInvite, log);
        }

        static void WaitPortFree()
        {
            for (var until = DateTime.UtcNow.AddSeconds(180); DateTime.UtcNow < until; Thread.Sleep(200))
            {
                try { var l = new TcpListener(IPAddress.Loopback, Lobby.Port); l.Start(); l.Stop(); return; }
                catch (SocketException) { }
            }
        }

        // Job 3: a first start loads the defaults (those of the RESET button) from empty PlayerPrefs; in SETTINGS, a click on the
        // Controls tab, on the mouse sensitivity slider's middle and on the Invert mouse Y toggle saves both, and the next start
        // loads them back.
        [Fact]
        public void SettingsClickedAreSavedAndReadBackAtTheNextStart()
        {
            var gs = FreshStart();
            gs.GetMethod("Load").Invoke(null, null);
            Assert.Equal(new object[] { 1f, 0.8f, 1f, 1f, 2.2f, 75f, 1f, false, false, true, 2, 1, 1f, true, true }, Settings(gs));
            Boot();
            Click("SETTINGS");
            MenuButtons.ClickGui("Controls");
            bool invert = GameSettings.InvertY;
            MenuButtons.ClickGui("");                      // the first slider: mouse sensitivity, 0.3 to 6
            MenuButtons.ClickGui(invert ? "ON" : "OFF");   // the first toggle: Invert mouse Y
            Assert.Equal(!invert, GameSettings.InvertY);

            var next = FreshStart();
            next.GetMethod("Load").Invoke(null, null);
            Assert.Equal(3.15f, (float)next.GetField("Sensitivity").GetValue(null), 0.05f);
            Assert.Equal(!invert, next.GetField("InvertY").GetValue(null));
        }

        static readonly string[] Fields = { "Master", "Music", "Sfx", "Voice", "Sensitivity", "Fov", "Shake", "InvertY", "ShowFps",
            "VSync", "Quality", "FpsCap", "PadSensitivity", "AimAssist", "Vibration" };
        static object[] Settings(Type gs) => Fields.Select(f => gs.GetField(f).GetValue(null)).ToArray();

        // GameSettings as a new start of the game has it: Game.dll and the engine stand-in loaded afresh, their statics new.
        static Type FreshStart() =>
            new Restart().LoadFromAssemblyPath(typeof(Lobby).Assembly.Location).GetType("GameSettings");

        sealed class Restart : AssemblyLoadContext
        {
            public Restart() : base(true) { }
            protected override Assembly Load(AssemblyName n) => n.Name == "Stubs"
                ? LoadFromAssemblyPath(Path.Combine(Path.GetDirectoryName(typeof(Lobby).Assembly.Location), "Stubs.dll")) : null;
        }

        // Job 4: in SHOP's Robes tab, the robe row under the pointer dresses the preview in it; BUY with too little gold changes
        // nothing; with enough it takes the price, owns the robe and dresses the wizard in it; EQUIP on the robe worn before puts it back on.
        [Fact]
        public void ShopBuyTakesTheGoldOwnsAndEquipsAndEquipChangesTheLook()
        {
            Boot();
            Click("SHOP");
            MenuButtons.ClickGui("Robes");
            var d = Profile.Data;
            var robe = Cosmetics.All.First(i => i.category == "Robes" && !Cosmetics.Owned(i));
            int worn = WizardLook.Decode(d.look).robe;
            d.gold = robe.price - 1;
            MenuButtons.ClickGui("BUY  " + robe.price + "g");
            Assert.Equal(robe.price - 1, d.gold);
            Assert.False(Cosmetics.Owned(robe));
            var tryOn = WizardLook.Decode(d.look);
            tryOn.robe = robe.index;
            Assert.Equal(tryOn.Encode(), typeof(Menu3D).GetField("tryOnCode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Menu3D.I));

            d.gold = robe.price + 5;
            MenuButtons.ClickGui("BUY  " + robe.price + "g");
            Assert.Equal(5, d.gold);
            Assert.True(Cosmetics.Owned(robe) && Cosmetics.Equipped(robe));
            Assert.Equal(robe.index, WizardLook.Decode(d.look).robe);
            MenuButtons.ClickGui("EQUIP", worn);           // the owned robes before the bought one: the free ones
            Assert.Equal(worn, WizardLook.Decode(d.look).robe);
        }

        // Cosmetics.Buy refuses too little gold, a level above the wizard's, a missing achievement and an owned
        // item, and then changes nothing.
        [Fact]
        public void RefusedPurchasesChangeNothing()
        {
            Profile.Load();
            var d = Profile.Data;
            Cosmetics.Item Unowned(Func<Cosmetics.Item, bool> f) => Cosmetics.All.First(i => !Cosmetics.Owned(i) && i.price > 0 && f(i));
            var cheap = Unowned(i => i.achievement == null);
            var high = Unowned(i => i.achievement == null && i.level > 1);
            var locked = Unowned(i => i.achievement != null);
            var owned = Cosmetics.All.First(Cosmetics.Owned);
            var kept = (d.level, d.gold);
            foreach (var (item, level, gold) in new[] { (cheap, 99, cheap.price - 1), (high, high.level - 1, 99999),
                (locked, 99, 99999), (owned, 99, 99999) })
            {
                d.level = level;
                d.gold = gold;
                var before = (d.look, d.owned.Count);
                Assert.False(Cosmetics.Buy(item), item.id);
                Assert.Equal((gold, before), (d.gold, (d.look, d.owned.Count)));
            }
            (d.level, d.gold) = kept;
        }

        // Job 6: the music's three themes are composed and playing, and every sound effect has samples; no error.
        [Fact]
        public void MusicIsComposedAndSoundsAreSynthesised()
        {
            Boot();
            var sources = MusicPlayer.I.GetComponents<AudioSource>();
            for (var until = DateTime.UtcNow.AddSeconds(120); sources.Any(s => s.clip == null) && DateTime.UtcNow < until;)
            {
                Thread.Sleep(20);
                PlayerLoop.Step();
            }
            Assert.Equal(new[] { "MenuTheme", "GameTheme", "Wind" }, sources.Select(s => s.clip?.name));
            Assert.All(sources, s => Assert.True(s.isPlaying && s.clip.samples > 32000));
            var clips = typeof(SoundFX).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(AudioClip)).Select(p => (AudioClip)p.GetValue(null)).Where(c => c != null).ToArray();
            Assert.True(clips.Length > 20);
            Assert.All(clips, c =>
            {
                var data = new float[c.samples * c.channels];
                c.GetData(data, 0);
                Assert.Contains(data, v => v != 0f);
            });
            lock (log) Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
        }
    }
}
