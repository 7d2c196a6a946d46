// Stands in for the Discord desktop client's local IPC: listens on discord-ipc-0, answers the handshake with READY, acknowledges and prints each SET_ACTIVITY, answers PING with PONG.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class Program
{
    const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

    /// Usage: DiscordStandIn [pipe name], discord-ipc-0 by default. Runs until killed.
    static int Main(string[] args)
    {
        string name = args.Length > 0 ? args[0] : "discord-ipc-0";
        bool first = true;
        while (true)
        {
            // A new listening instance waits while earlier clients are served, so clients are taken one after another.
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            if (first) { Console.WriteLine("Discord stand-in listening on " + name); first = false; }
            pipe.WaitForConnection();
            new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
        }
    }

    static void Serve(NamedPipeServerStream pipe)
    {
        int id = pipe.GetHashCode();
        Console.WriteLine("client " + id + " connected");
        bool ready = false;
        try
        {
            while (true)
            {
                byte[] head = Read(pipe, 8);
                if (head == null) break;
                int op = BinaryPrimitives.ReadInt32LittleEndian(head), len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
                if (len < 0 || len > 1 << 20) { Send(pipe, Close, Error(4000, "Bad frame length")); break; }
                byte[] body = Read(pipe, len);
                if (body == null) break;
                string text = Encoding.UTF8.GetString(body);
                JsonNode msg = null;
                try { msg = JsonNode.Parse(text); } catch (Exception) { }
                if (op == Ping) { Send(pipe, Pong, text); continue; }
                if (op == Pong) continue;
                if (op == Close) break;
                if (msg == null) { Send(pipe, Close, Error(4000, "Payload is not JSON")); break; }
                if (op == Handshake)
                {
                    string client = (string)msg["client_id"];
                    // Any non-empty client_id is accepted here as long as v is 1. The Discord
                    // client also closes the connection for an ID that belongs to no application.
                    if ((int?)msg["v"] != 1 || string.IsNullOrEmpty(client)) { Send(pipe, Close, Error(4000, "Invalid client ID or version")); break; }
                    ready = true;
                    Console.WriteLine("HANDSHAKE " + client);
                    // READY always names the same fixed user with id "0", whereas the Discord
                    // client sends the signed-in user and its config.
                    var data = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "0", ["username"] = "stand-in" } };
                    Send(pipe, Frame, new JsonObject { ["cmd"] = "DISPATCH", ["data"] = data, ["evt"] = "READY", ["nonce"] = null }.ToJsonString());
                }
                else if (op == Frame && ready)
                {
                    string cmd = (string)msg["cmd"];
                    JsonNode nonce = msg["nonce"]?.DeepClone();
                    if (cmd == "SET_ACTIVITY")
                    {
                        JsonNode activity = msg["args"]?["activity"]?.DeepClone();
                        Console.WriteLine("SET_ACTIVITY " + (activity?.ToJsonString() ?? "null"));
                        Send(pipe, Frame, new JsonObject { ["cmd"] = cmd, ["data"] = activity, ["evt"] = null, ["nonce"] = nonce }.ToJsonString());
                    }
                    else
                        Send(pipe, Frame, new JsonObject { ["cmd"] = cmd, ["data"] = JsonNode.Parse(Error(4000, "Unknown command " + cmd)),
                            ["evt"] = "ERROR", ["nonce"] = nonce }.ToJsonString());
                }
                else { Send(pipe, Close, Error(4000, "Handshake first")); break; }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        try { pipe.Dispose(); } catch (Exception) { }
        Console.WriteLine("client " + id + " gone");
    }

    static string Error(int code, string message) => new JsonObject { ["code"] = code, ["message"] = message }.ToJsonString();

    static void Send(Stream s, int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        s.Write(frame, 0, frame.Length);
        s.Flush();
    }

    /// Exactly n bytes, or null when the client has gone.
    static byte[] Read(Stream s, int n)
    {
        byte[] buf = new byte[n];
        for (int got = 0; got < n;)
        {
            int k = s.Read(buf, got, n - got);
            if (k <= 0) return null;
            got += k;
        }
        return buf;
    }
}
