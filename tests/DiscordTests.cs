using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

/// The stand-in Discord client (stubs/Discord), spoken to as DiscordPresence does: frames of opcode, length and JSON over the local pipe.
public class DiscordTests
{
    static string Repo([CallerFilePath] string here = "") => Path.GetDirectoryName(Path.GetDirectoryName(here));

    /// The stand-in's dll: beside the tests when they reference it, else built once into a temp folder.
    static string StandIn()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "DiscordStandIn.dll");
        if (File.Exists(beside)) return beside;
        string art = Path.Combine(Path.GetTempPath(), "discord-standin-build");
        var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Path.Combine(Repo(), "stubs", "Discord", "DiscordStandIn.csproj")}\" --artifacts-path \"{art}\" -v q")
            { RedirectStandardOutput = true });
        string log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, log);
        return Path.Combine(art, "bin", "DiscordStandIn", "debug", "DiscordStandIn.dll");
    }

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
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{StandIn()}\" {pipeName}") { RedirectStandardOutput = true });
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
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{StandIn()}\" {pipeName}") { RedirectStandardOutput = true });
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
}
