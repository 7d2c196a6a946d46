using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// The Discord presence job, with the stand-in Discord client (stubs/Discord) listening on the local pipe.
public class DiscordTests
{
    static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "DiscordStandIn.dll");

    /// Issue 12's job: a running game with a DiscordPresence component (added as its Boot adds it; Boot's Windows
    /// check is left aside) shows its activity in the stand-in client listening on discord-ipc-0.
    [Collection("port7777")]
    public class Presence : OnlineJobTests.Game
    {
        static string Pipe0 => Path.Combine(Path.GetTempPath(), "CoreFxPipe_discord-ipc-0");

        string[] Said() => Logged.Split('\n').Where(l => l.Contains("Discord presence")).ToArray();

        void Start()
        {
            Boot("discord");
            new GameObject("DiscordPresence").AddComponent<DiscordPresence>();
        }

        /// The player closes the game: the presence's threads end (OnApplicationQuit).
        void Quit()
        {
            Lobby.I.QuitSoon();
            PlayerLoop.Step(90);
        }

        [Fact]
        public void GameShowsTheMenuThenItsPartyInTheStandInClient()
        {
            var got = new List<string>();
            using var client = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{StandIn}\"") { RedirectStandardOutput = true } };
            client.OutputDataReceived += (_, e) => { if (e.Data != null) lock (got) got.Add(e.Data); };
            bool Sent(string pattern) { lock (got) return got.Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^SET_ACTIVITY .*" + pattern)); }
            client.Start();
            client.BeginOutputReadLine();
            try
            {
                Assert.True(StepUntil(() => { lock (got) return got.Count > 0; }, 10));
                Start();
                Assert.True(StepUntil(() => Said().Length == 3 && Sent("\"details\":\"In the main menu\""), 20), Logged);
                Assert.Equal(new[] { "Log Discord presence: connected to discord-ipc-0", "Log Discord presence: ready",
                    "Log Discord presence: status shown" }, Said().Order());   // the reader may log "ready" before "connected"
                Click("PLAY ALONE");
                Assert.True(StepUntil(() => Sent(@"""details"":""In the party lobby"",""state"":""Solo vs 3 bots"".*""party"":\{""id"":""ww-\d+"",""size"":\[4,8\]\}"), 30),
                    string.Join("\n", got));
                Quit();
            }
            finally { client.Kill(); client.WaitForExit(); File.Delete(Pipe0); }   // a killed listener leaves its socket file
        }

        [Fact]
        public void WithNoClientListeningTheGameRunsOnQuietly()
        {
            Start();
            var until = DateTime.UtcNow.AddSeconds(4);                 // the presence tries discord-ipc-0 to 9 meanwhile
            for (int frame = 0; frame < 300 || DateTime.UtcNow < until; frame++) PlayerLoop.Step();
            Assert.Empty(Said());
            Assert.DoesNotContain(Logged.Split('\n'), l => l.StartsWith("Error") || l.StartsWith("Exception"));
            Quit();
        }
    }
}
