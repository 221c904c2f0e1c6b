/*
 * Reads and writes key=value lines in system\Option.ini under a given root folder, with Path
 * giving the location that Get and SetVideo both use. Get scans every line regardless of section
 * and returns the trimmed text after the first matching key, or the fallback when the file or key
 * is absent. SetVideo loads all lines, edits or inserts keys, then rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenleTec
{
    // system\Option.ini is the client's own settings file.
    internal static class GameOptions
    {
        public static string Path(string root)
        {
            return System.IO.Path.Combine(root, "system", "Option.ini");
        }

        public static string Get(string root, string key, string fallback)
        {
            string p = Path(root);
            if (!File.Exists(p)) return fallback;
            // The key prefix match is case-insensitive and only the value is trimmed, so a line
            // "width=  800" gives "800" for key "Width".
            foreach (string line in File.ReadAllLines(p))
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(key.Length + 1).Trim();
            return fallback;
        }

        // Rewrites keys inside the [Video] section only, leaving the other
        // sections alone. Creates the file and section when missing.
        public static void SetVideo(string root, Dictionary<string, string> values)
        {
            string p = Path(root);
            List<string> lines = File.Exists(p)
                ? new List<string>(File.ReadAllLines(p))
                : new List<string>();
            // Section headers match after trimming and ignoring case, so "  [video]" counts.
            int start = lines.FindIndex(l => l.Trim().Equals("[Video]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Insert(0, "[Video]");
                start = 0;
            }
            // The section runs up to the next header or the end of the file; with lines [Video],
            // W=1, [Sound] the range is start 0, end 2.
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            foreach (var kv in values)
            {
                bool done = false;
                for (int i = start + 1; i < end; i++)
                {
                    if (lines[i].StartsWith(kv.Key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = kv.Key + "=" + kv.Value;
                        done = true;
                        break;
                    }
                }
                if (!done)
                {
                    // Missing keys go just before the next header, and end grows so the range
                    // still covers every line of the section.
                    lines.Insert(end, kv.Key + "=" + kv.Value);
                    end++;
                }
            }
            // Creates the system folder so writing works on a root that has none yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            File.WriteAllLines(p, lines.ToArray());
        }
    }
}
