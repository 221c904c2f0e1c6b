/*
 * Holds the launcher's settings as static fields. Load fills them from an ini file beside the
 * executable, and Save writes them back whole. Load resets every field, so a value missing from
 * the file returns to its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace RenleTec
{
    // mibevio.ini beside the exe, one key=value a line; a missing file or key keeps the default.
    internal static class Settings
    {
        public const string PublicSite = "https://mibevio.com";

        public static string Site = PublicSite;
        public static List<string> PatchBases = new List<string> { PublicSite + "/patch/" };
        public static bool AutoSaveAccounts = true;
        public static bool CloseOnPlay;

        public static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "mibevio.ini"); }
        }

        public static void Load()
        {
            Dictionary<string, string> ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        // Splits at the first '=', so a value may itself contain '='. Lines with
                        // no '=' or nothing before it are ignored, and a repeated key keeps its
                        // last value.
                        if (eq > 0) ini[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch (Exception e) { Log.Write("Settings could not be read (" + e.Message + "): using the defaults"); }
            string v;
            // Trailing slashes are removed: "X/" is stored as "X", and the default patch base then
            // becomes "X/patch/".
            Site = ini.TryGetValue("site", out v) && v.Length > 0 ? v.TrimEnd('/') : PublicSite;
            PatchBases = new List<string>();
            // The value is a space-separated list, and each base gets a trailing slash if it lacks
            // one.
            if (ini.TryGetValue("patch", out v))
                foreach (string b in v.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    PatchBases.Add(b.EndsWith("/") ? b : b + "/");
            if (PatchBases.Count == 0) PatchBases.Add(Site + "/patch/");
            // Auto-save stays on unless the value is exactly "0"; close-on-play stays off unless
            // it is exactly "1".
            AutoSaveAccounts = !ini.TryGetValue("autosave", out v) || v != "0";
            CloseOnPlay = ini.TryGetValue("closeonplay", out v) && v == "1";
        }

        public static void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("site=").Append(Site).Append("\r\n");
            // The bases are written out even when they were derived from the site, so a later
            // change of site no longer moves them.
            sb.Append("patch=").Append(string.Join(" ", PatchBases.ToArray())).Append("\r\n");
            sb.Append("autosave=").Append(AutoSaveAccounts ? "1" : "0").Append("\r\n");
            sb.Append("closeonplay=").Append(CloseOnPlay ? "1" : "0").Append("\r\n");
            // Only these four keys are written, so any other line in the file is lost. A write
            // failure throws to the caller, unlike Load.
            File.WriteAllText(FilePath, sb.ToString());
            Log.Write("Settings saved");
        }
    }
}
