using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// The stand-in Discord client (stubs/Discord), spoken to as DiscordPresence does: frames of opcode, length and JSON over the local pipe.
public class DiscordTests
{
    static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "DiscordStandIn.dll");

    static void Send(Stream s, int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json), head = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(head, op);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), body.Length);
        s.Write(head); s.Write(body); s.Flush();
    }

    static (int op, JsonNode json) Receive(Stream s)
    {
        byte[] head = new byte[8];
        s.ReadExactly(head);
        byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4))];
        s.ReadExactly(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(head), JsonNode.Parse(body));
    }

    [Fact]
    public void HandshakeGetsReadyAndActivityIsPrintedAndAcknowledged()
    {
        string pipeName = "discord-ipc-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{StandIn}\" {pipeName}") { RedirectStandardOutput = true });
        try
        {
            Assert.StartsWith("Discord stand-in listening", standIn.StandardOutput.ReadLine());
            for (int client = 0; client < 2; client++)   // one after another
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                pipe.Connect(5000);
                Send(pipe, 0, "{\"v\":1,\"client_id\":\"123\"}");
                var ready = Receive(pipe);
                Assert.Equal((1, "READY"), (ready.op, (string)ready.json["evt"]));
                Send(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":1,\"activity\":{\"details\":\"In the main menu\"}},\"nonce\":\"n" + client + "\"}");
                var ack = Receive(pipe);
                Assert.Equal(("SET_ACTIVITY", "n" + client, "In the main menu"), ((string)ack.json["cmd"], (string)ack.json["nonce"], (string)ack.json["data"]["details"]));
                Send(pipe, 3, "{\"ping\":" + client + "}");
                var pong = Receive(pipe);
                Assert.Equal((4, client), (pong.op, (int)pong.json["ping"]));
                string line;
                while ((line = standIn.StandardOutput.ReadLine()) != null && !line.StartsWith("SET_ACTIVITY")) { }
                Assert.Equal("SET_ACTIVITY {\"details\":\"In the main menu\"}", line);
            }
        }
        finally { standIn.Kill(); standIn.WaitForExit(); File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName)); }   // a killed listener leaves its socket file
    }

    [Fact]
    public void CommandBeforeHandshakeIsClosed()
    {
        string pipeName = "discord-ipc-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{StandIn}\" {pipeName}") { RedirectStandardOutput = true });
        try
        {
            standIn.StandardOutput.ReadLine();
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(5000);
            Send(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{},\"nonce\":\"x\"}");
            Assert.Equal(2, Receive(pipe).op);
        }
        finally { standIn.Kill(); standIn.WaitForExit(); File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName)); }   // a killed listener leaves its socket file
    }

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
