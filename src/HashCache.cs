/*
 * Keeps one line per file in a text cache: full path, size, UTC write ticks and SHA-256, separated
 * by tabs. Load reads it once. Hash answers from the cache while size and write time still match;
 * otherwise it hashes the file and records the result through Put. Save writes everything back. A
 * lock guards the dictionary, so several threads may call Hash and Put at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenleTec
{
    // launcher.cache: each game file's SHA-256 with the size and write time it had, so a later
    // scan hashes only the files that changed since.
    internal sealed class HashCache
    {
        private sealed class Entry
        {
            public long Size;
            public long Ticks;
            public string Sha256;
        }

        private readonly string path;
        /// <summary>
        /// Keyed by full path, compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();

        private HashCache(string path) { this.path = path; }

        // A missing or damaged cache only means every file is hashed once.
        public static HashCache Load(string path)
        {
            HashCache c = new HashCache(path);
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] part = line.Split('\t');
                        Entry e = new Entry();
                        // A line is kept only when it has exactly four fields and both numbers
                        // parse; anything else is skipped without failing the load. A later line
                        // for the same path replaces an earlier one.
                        if (part.Length == 4 && long.TryParse(part[1], out e.Size) && long.TryParse(part[2], out e.Ticks))
                        {
                            e.Sha256 = part[3];
                            c.entries[part[0]] = e;
                        }
                    }
            }
            catch (Exception e) { Log.Write("Hash cache not read (" + e.Message + "): every file is checked"); }
            return c;
        }

        // The file's SHA-256; force hashes it even when size and write time are unchanged.
        public string Hash(string file, bool force)
        {
            FileInfo info = new FileInfo(file);
            Entry e;
            // A cache hit needs both the length and the UTC write ticks to equal the stored ones;
            // a change to either one re-hashes the file.
            lock (sync)
                if (!force && entries.TryGetValue(info.FullName, out e) && e.Size == info.Length && e.Ticks == info.LastWriteTimeUtc.Ticks)
                    return e.Sha256;
            string sha;
            // Hashing runs outside the lock, so one large file does not block other threads.
            // ReadWrite sharing lets it open a file that another process still has open for
            // writing.
            using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            using (SHA256 h = SHA256.Create())
                sha = Updater.Hex(h.ComputeHash(s));
            Put(file, sha);
            return sha;
        }

        /// <summary>
        /// Records a hash against the file's current size and write time without reading the file,
        /// so the given hash must belong to the file as it is now.
        /// </summary>
        public void Put(string file, string sha256)
        {
            FileInfo info = new FileInfo(file);
            Entry e = new Entry();
            e.Size = info.Length;
            e.Ticks = info.LastWriteTimeUtc.Ticks;
            e.Sha256 = sha256;
            lock (sync) entries[info.FullName] = e;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            lock (sync)
                foreach (KeyValuePair<string, Entry> kv in entries)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
                      .Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Sha256).Append('\n');
            // Rewrites the whole cache file from memory; a failed write is only logged.
            try { File.WriteAllText(path, sb.ToString()); }
            catch (Exception e) { Log.Write("Hash cache not written: " + e.Message); }
        }
    }
}
