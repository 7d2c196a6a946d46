// Netcode stand-in internals: one TCP connection carrying length-prefixed messages; a reader thread queues them for the main thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    /// <summary>What a socket thread hands to the main thread.</summary>
    internal sealed class NetEvent
    {
        internal enum Kind { Data, Closed, Accepted, Connected, ConnectFailed }
        internal Kind What;
        internal Link Link;
        internal byte[] Body;
        internal string Error;
    }

    internal sealed class Link
    {
        internal ulong ClientId;
        internal bool Synced;
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly ConcurrentQueue<NetEvent> queue;
        readonly object sendLock = new object();
        volatile bool closed;

        internal Link(TcpClient tcp, ConcurrentQueue<NetEvent> queue)
        {
            this.tcp = tcp;
            this.queue = queue;
            tcp.NoDelay = true;
            tcp.SendTimeout = 5000;   // a peer that stops reading is dropped rather than freezing the game
            stream = tcp.GetStream();
        }

        internal void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "netcode-read" }.Start();
        }

        void ReadLoop()
        {
            string error = null;
            try
            {
                var head = new byte[4];
                while (true)
                {
                    if (!ReadExact(head)) break;
                    int len = BitConverter.ToInt32(head, 0);
                    if (len <= 0 || len > 64 * 1024 * 1024) throw new IOException("bad message length " + len);
                    var body = new byte[len];
                    if (!ReadExact(body)) break;
                    queue.Enqueue(new NetEvent { What = NetEvent.Kind.Data, Link = this, Body = body });
                }
            }
            catch (Exception e) { error = e.Message; }
            Close();
            queue.Enqueue(new NetEvent { What = NetEvent.Kind.Closed, Link = this, Error = error });
        }

        bool ReadExact(byte[] buf)
        {
            int off = 0;
            while (off < buf.Length)
            {
                int n = stream.Read(buf, off, buf.Length - off);
                if (n <= 0) return false;
                off += n;
            }
            return true;
        }

        /// <summary>Sends one message made by NetMsg (already length-prefixed).</summary>
        internal void Send(byte[] framed)
        {
            if (closed) return;
            lock (sendLock)
            {
                try { stream.Write(framed, 0, framed.Length); }
                catch { Close(); }
            }
        }

        /// <summary>Sends what is queued, then says no more; the reader drains until the peer closes (or 2 s pass).</summary>
        internal void CloseAfterSending()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
            System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ => Close());
        }

        internal void Close()
        {
            closed = true;
            try { tcp.Close(); } catch { }
        }
    }

    /// <summary>Builds one framed message: int32 length, a type byte, then the payload.</summary>
    internal sealed class NetMsg
    {
        internal const byte Welcome = 1, Spawn = 2, Despawn = 3, Variable = 4, Pose = 5, Rpc = 6, Disconnect = 7;
        readonly MemoryStream ms = new MemoryStream();
        internal readonly BinaryWriter W;

        internal NetMsg(byte type)
        {
            W = new BinaryWriter(ms);
            W.Write(0);
            W.Write(type);
        }

        internal byte[] Framed()
        {
            W.Flush();
            var b = ms.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(b, 0, 4), b.Length - 4);
            return b;
        }
    }
}
