using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Issue 10's jobs: a game carried between two processes on loopback. Each test starts a host and then a
/// client, each with its own config folder, and reads the AUTOTEST lines the game prints.
/// </summary>
public class NetJobTests
{
    internal static bool Listening() =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Lobby.Port);

    internal static void Until(Func<bool> done, double seconds, string what)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < until, what);
    }

    /// <summary>Starts the host, waits for it to listen on the game's port, then after the delay starts the client.</summary>
    static (GameRun host, GameRun client) Pair(string hostFlags, string clientFlags, double delay)
    {
        Until(() => !Listening(), 300, "port " + Lobby.Port + " stays in use");
        var svc = GameRun.NewDir("svc");
        var host = new GameRun(hostFlags + " -name Hosty", null, svc);
        Until(Listening, 120, "the host never listened:\n" + host.Log);
        Thread.Sleep(TimeSpan.FromSeconds(delay));
        Assert.DoesNotContain("could not listen", host.Log);
        return (host, new GameRun(clientFlags + " -name Joiny", null, svc));
    }

    static string Need(GameRun run, string pattern, double seconds = 90)
    {
        var line = run.WaitFor(pattern, seconds);
        Assert.True(line != null, "no line /" + pattern + "/ in:\n" + run.Log);
        return line;
    }

    static float Num(string line, string pattern) =>
        float.Parse(Regex.Match(line, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    // Job 1: a LAN party host (-hostip) and a joiner by IP both stand in the party lobby, two players.
    [Fact]
    public void LanHostAndJoinByIp()
    {
        var (host, client) = Pair("-hostip -autotest -partytest", "-joinip 127.0.0.1 -autotest -partytest", 1);
        using (host) using (client)
        {
            Need(host, @"AUTOTEST host party lobby, state Lobby, players 2");
            Need(host, @"AUTOTEST host sees Hosty at ");
            Need(host, @"AUTOTEST host sees Joiny at ");
            Need(client, @"AUTOTEST client in party lobby");
        }
    }

    // Job 3: the client's lightning shatters on the host, who owns the outcome, and each side reports the other's hp.
    // The script runs on clocks from each side's spawn (host reports at 16 s, quits at 18 s; client throws at 4 s,
    // reports at 9 s, quits at 12 s): the client must spawn 4-9 s after the host, hence the 6 s start delay.
    [Fact]
    public void AutotestLightningAndHp()
    {
        var (host, client) = Pair("-practice -autotest", "-joinip 127.0.0.1 -autotest", 6);
        using (host) using (client)
        {
            Need(client, @"AUTOTEST client threw lightning at Hosty");
            Need(host, @"AUTOTEST potion Lightning shattered at .* authoritative=True");
            Need(client, @"AUTOTEST client sees Hosty hp=[\d.]+ ");
            Need(host, @"AUTOTEST host sees Joiny hp=[\d.]+ ");
        }
    }

    // Job 4: the client's fireball and wobble blast reach the host: a ragdoll, and hurt.
    [Fact]
    public void WandSpellsReachTheHost()
    {
        var (host, client) = Pair("-practice -autotest -wandtest", "-joinip 127.0.0.1 -autotest -wandtest", 1);
        using (host) using (client)
        {
            Need(client, @"AUTOTEST client cast fireball");
            Need(client, @"AUTOTEST client cast wobble blast");
            Need(host, @"AUTOTEST host is a ragdoll \(wobble blast\)");
            Assert.True(Num(Need(host, @"AUTOTEST host hp after spells"), @"spells ([\d.]+)") < 100f, host.Log);
        }
    }

    // Job 5: challenge, answer, the duel in an arena, a round lost by the host's knock-out, the scores. The
    // scripted duel (first to 3) is still 1:0 when the host quits; Elo is written when a duel ends, so the client
    // then leaves mid-duel, forfeiting it: the host wins and its profile gains +16 (1000 against a leaver's 1000).
    [Fact]
    public void DuelOverTheNetwork()
    {
        var (host, client) = Pair("-practice -autotest -dueltest", "-joinip 127.0.0.1 -autotest -dueltest", 1);
        using (host) using (client)
        {
            Need(client, @"AUTOTEST client challenged host");
            Need(host, @"AUTOTEST host got challenge from Joiny");
            string arena = Regex.Match(Need(host, @"AUTOTEST host in duel arena \S"), @"arena (.+)$").Groups[1].Value;
            Need(client, @"AUTOTEST client in duel vs Hosty arena " + Regex.Escape(arena) + "$");
            Need(host, @"AUTOTEST host knocked out on purpose");
            Need(client, @"AUTOTEST client duel score me 1 them 0 round [12]");
            Need(host, @"AUTOTEST host duel score me 0 them 1 round 2");
            Assert.Contains("\"elo\":1000,", File.ReadAllText(Path.Combine(client.ProfileDir, "wizard_profile.json")));
            client.Dispose();
            Assert.Equal(0, host.WaitExit(90));
            Assert.Contains("\"elo\":1016,", File.ReadAllText(Path.Combine(host.ProfileDir, "wizard_profile.json")));
        }
    }

    // Job 6: both in the party lobby; the demo refuses Knock-Off, so the lobby stays and the client never sees it.
    [Fact]
    public void PartyLobbyRefusesKnockOff()
    {
        var (host, client) = Pair("-partyhost -autotest -partytest", "-joinip 127.0.0.1 -autotest -partytest", 1);
        using (host) using (client)
        {
            Need(host, @"AUTOTEST host party lobby, state Lobby, players 2");
            Need(client, @"AUTOTEST client in party lobby");
            Need(host, @"AUTOTEST host started knock-off");
            Need(host, @"AUTOTEST host back in lobby after knock-off", 5);
            Thread.Sleep(3000);
            Assert.Null(client.WaitFor(@"client sees knock-off", 0));
        }
    }

    // Job 7: voice chat: with the test tone on both sides, each receives the other's voice packets.
    [Fact]
    public void VoiceChatCarriesPackets()
    {
        var (host, client) = Pair("-practice -autotest -voicetest", "-joinip 127.0.0.1 -autotest -voicetest", 6);
        using (host) using (client)
        {
            Assert.True(Num(Need(client, @"AUTOTEST client sees Hosty .*voicePackets="), @"voicePackets=(\d+)") > 0, client.Log);
            Assert.True(Num(Need(host, @"AUTOTEST host sees Joiny .*voicePackets="), @"voicePackets=(\d+)") > 0, host.Log);
        }
    }
}

/// <summary>Jobs whose result is only drawn (the menu's status line): the client runs in this process.</summary>
[Collection("engine")]
public class NetJobTestsInProcess
{
    static void Boot()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", GameRun.NewDir("nj"));
        PlayerLoop.Reset();
        Lobby.DevMode = false;
        PlayerLoop.Boot(typeof(Lobby).Assembly);
        PlayerLoop.Step(30);
    }

    /// <summary>Steps frames at about real speed, as the other process runs in real time.</summary>
    static void Until(Func<bool> done, double seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.UtcNow < until, "status '" + Lobby.I.Status + "'");
            PlayerLoop.Step();
        }
    }

    static bool AtMainMenu() => !Lobby.I.Connected && MenuCamera.Instance.gameObject.activeSelf
        && Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None).Any(b => b.name == "Button_PLAY ALONE");

    // Job 2: JOIN BY IP where no host listens: the status says so and the main menu is back.
    [Fact]
    public void JoinWithNoHost()
    {
        NetJobTests.Until(() => !NetJobTests.Listening(), 300, "port in use");
        Boot();
        Lobby.I.IpInput = "127.0.0.1";
        Lobby.I.JoinIp();
        Assert.StartsWith("Connecting", Lobby.I.Status);
        Until(() => !Lobby.I.Connected, 30);
        PlayerLoop.Step(5);
        Assert.Equal("Could not join - check the code / IP and try again.", Lobby.I.Status);
        Assert.True(AtMainMenu());
    }

    // Job 8: the host (a -practice -autotest run, which quits by itself) ends the game under a joined client.
    [Fact]
    public void HostEndsTheGame()
    {
        NetJobTests.Until(() => !NetJobTests.Listening(), 300, "port in use");
        using (var host = new GameRun("-practice -autotest"))
        {
            NetJobTests.Until(NetJobTests.Listening, 120, "the host never listened:\n" + host.Log);
            Boot();
            Lobby.I.IpInput = "127.0.0.1";
            Lobby.I.JoinIp();
            Lobby.I.Leave();                                  // Cancel while "Connecting": that stop spends the leave
            Until(() => !Lobby.I.Connected, 30);
            Lobby.I.JoinIp();
            Until(() => Lobby.I.Playing, 60);
            Until(() => !Lobby.I.Connected, 90);
            PlayerLoop.Step(5);
            Assert.Equal("The party leader ended the game.", Lobby.I.Status);
            Assert.True(AtMainMenu());
            Assert.Equal(0, host.WaitExit(30));
        }
    }
}
