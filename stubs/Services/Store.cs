// Stands in for the Unity Gaming Services' servers: their records, kept as JSON files in a folder this machine's processes share.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Unity.Services.Core
{
    internal static class Store
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        static readonly Random rng = new Random();

        /// For in-process tests: a folder of their own, and a clock they can move (the environment is left alone for the processes they start).
        internal static string DirOverride;
        internal static Func<DateTime> Now = () => DateTime.UtcNow;

        /// $STANDIN_SERVICES_DIR, else <temp>/unity-services-standin.
        internal static string Dir
        {
            get
            {
                string d = DirOverride ?? Environment.GetEnvironmentVariable("STANDIN_SERVICES_DIR");
                return string.IsNullOrEmpty(d) ? Path.Combine(Path.GetTempPath(), "unity-services-standin") : d;
            }
        }

        static string PathOf(string kind, string key)
        {
            string dir = Path.Combine(Dir, kind);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, key + ".json");
        }

        internal static T Read<T>(string kind, string key) where T : class
        {
            string path = PathOf(kind, key);
            for (int tries = 0; ; tries++)
            {
                try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
                catch (FileNotFoundException) { return null; }
                catch (IOException) when (tries < 20) { Thread.Sleep(10); }
            }
        }

        /// Written to a temporary file, then renamed over the record: a reader sees the old or the new record, never half of one.
        internal static void Write<T>(string kind, string key, T value)
        {
            string tmp = Temp(kind, value);
            File.Move(tmp, PathOf(kind, key), true);
        }

        /// Creates the record only if none exists (atomic between processes); false if it was already there.
        internal static bool Create<T>(string kind, string key, T value)
        {
            string tmp = Temp(kind, value);
            try { File.Move(tmp, PathOf(kind, key), false); return true; }
            catch (IOException) { File.Delete(tmp); return false; }
        }

        static string Temp<T>(string kind, T value)
        {
            string tmp = PathOf(kind, "." + Guid.NewGuid().ToString("N")) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            return tmp;
        }

        internal static bool Delete(string kind, string key)
        {
            string path = PathOf(kind, key);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        internal static bool Exists(string kind, string key) => File.Exists(PathOf(kind, key));

        /// The keys of a kind's records whose key matches the pattern (* and ?).
        internal static List<string> Keys(string kind, string pattern = "*")
        {
            var keys = new List<string>();
            string dir = Path.Combine(Dir, kind);
            if (!Directory.Exists(dir)) return keys;
            foreach (string f in Directory.GetFiles(dir, pattern + ".json")) keys.Add(Path.GetFileNameWithoutExtension(f));
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        /// Read, change and write one record under an exclusive lock file, so two processes never interleave their changes.
        internal static T Update<T>(string kind, string key, Action<T> change) where T : class
        {
            string lockPath = PathOf(kind, key) + ".lock";
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        T value = Read<T>(kind, key);
                        if (value == null) return null;
                        change(value);
                        Write(kind, key, value);
                        return value;
                    }
                }
                catch (IOException) when (tries < 200) { Thread.Sleep(10); }
            }
        }

        /// A random id of letters and digits.
        internal static string NewId(int length, string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789")
        {
            var c = new char[length];
            lock (rng) for (int i = 0; i < length; i++) c[i] = alphabet[rng.Next(alphabet.Length)];
            return new string(c);
        }

        internal static int Next(int min, int max) { lock (rng) return rng.Next(min, max); }

        /// This process, as a record names it: its id and start time (together they outlive id reuse).
        internal static int Pid => Environment.ProcessId;
        internal static long Started { get { using (var p = Process.GetCurrentProcess()) return p.StartTime.ToUniversalTime().Ticks; } }

        /// Whether the process a record names is still running.
        internal static bool Alive(int pid, long started)
        {
            if (pid == Pid) return true;
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited && Math.Abs(p.StartTime.ToUniversalTime().Ticks - started) < TimeSpan.TicksPerSecond; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        internal static bool ValidKey(string s) => !string.IsNullOrEmpty(s) && s.Length <= 64
            && s.IndexOfAny(new[] { '/', '\\', '*', '?', '.', ' ' }) < 0;
    }
}
