using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenleTec
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool play = Array.IndexOf(args, "--play") >= 0;        // the game client started us
            bool updated = Array.IndexOf(args, "--updated") >= 0;  // a self-update just restarted us
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string self = Assembly.GetExecutingAssembly().Location;
            string root = Path.GetDirectoryName(self);
            Settings.Load();
            Log.Write("Launcher v" + 19 + " started" + (play ? " (--play)" : "") + (updated ? " (--updated)" : ""));

            if (!File.Exists(Path.Combine(root, InstallForm.Marker)) && !File.Exists(Path.Combine(root, "system", "l2.exe")))
            {
                using (InstallForm install = new InstallForm(self))
                {
                    if (install.ShowDialog() != DialogResult.OK) return;
                    if (!install.SameFolder)
                    {
                        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(install.Target, "MibeVio.exe"));
                        info.WorkingDirectory = install.Target;
                        info.UseShellExecute = false;
                        Process.Start(info);
                        return;
                    }
                    root = install.Target;
                }
            }

            // One launcher per game folder: a second one brings the first forward and leaves.
            // After a self-update the old instance may still be closing: give it a few seconds.
            bool created = true;
            EventWaitHandle show = null;
            for (int i = 0; i < 50; i++)
            {
                try { show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName(root), out created); }
                catch (Exception e) { Log.Write("Single instance check unavailable: " + e.Message); break; }
                if (created || !updated || i == 49) break;
                show.Dispose();
                Thread.Sleep(200);
            }
            if (!created)
            {
                show.Set();
                Log.Write("Another launcher runs from this folder: brought it forward");
                return;
            }
            if (updated) Updater.TryDelete(self + ".old");
            Application.Run(new MainForm(root, play));
            GC.KeepAlive(show);
        }

        // The named event of the launcher that owns this game folder.
        public static string ShowEventName(string root)
        {
            using (SHA256 s = SHA256.Create())
                return "MibeVio.show." + BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(root).TrimEnd('\\', '/').ToLowerInvariant())), 0, 16).Replace("-", "");
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);
    }

    // One login this device saved, with the token the server issued for it to this device.
    // A code asked with that token opens only the accounts this device saved.
    internal sealed class SavedAccount
    {
        public string Login = "";
        public string Token = "";
        public bool Ticked;
        // Last time this line produced a code in the game; drives the list's most recent order.
        public DateTime LastUsed;
    }

    internal static class Accounts
    {
        public static readonly List<SavedAccount> List = new List<SavedAccount>();
        // Which device this is; every saved login is recorded together with it on the server.
        public static string DeviceId = "";
        // Both the list and the device id are read by the pipe threads while another thread may add a
        // login or take one away, so every use takes this lock. Held only for quick memory work,
        // never across a call to the server.
        private static readonly object Lock = new object();

        public static event Action Changed;

        private static string FilePath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeVio"), "accounts.dat");
            }
        }

        // Bound into the encrypted blob, so the file is useless when copied to another
        // Windows account or another computer, and altering it does not decrypt.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("mibevio.saved-logins.v1");

        // A missing, damaged or undecryptable file simply means "no saved logins".
        public static void Load()
        {
            lock (Lock)
            {
                List.Clear();
                DeviceId = "";
                try
                {
                    if (File.Exists(FilePath))
                    {
                        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                                                               DataProtectionScope.CurrentUser);
                        string text = Encoding.UTF8.GetString(plain);
                        foreach (string raw in text.Split('\n'))
                        {
                            string line = raw.TrimEnd('\r');
                            string[] part = line.Split('\t');
                            if (part.Length == 2 && part[0] == "device" && IsHex(part[1], 32))
                                DeviceId = part[1];
                            else if (part.Length >= 3 && part[0] == "acc" && IsLogin(part[1]) && IsHex(part[2], 64))
                            {
                                SavedAccount a = new SavedAccount();
                                a.Login = part[1];
                                a.Token = part[2];
                                a.Ticked = part.Length > 3 && part[3] == "1";
                                // Missing or damaged, it just sorts with the rest until it is first used.
                                if (part.Length > 4)
                                {
                                    long ticks;
                                    if (long.TryParse(part[4], out ticks) && ticks > 0)
                                        a.LastUsed = new DateTime(ticks, DateTimeKind.Utc);
                                }
                                List.Add(a);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write("Saved accounts could not be read (" + e.Message + "): starting with none");
                    List.Clear();
                }
                if (DeviceId.Length == 0)
                {
                    byte[] d = new byte[16];
                    using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                        r.GetBytes(d);
                    DeviceId = BitConverter.ToString(d).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        public static void Save()
        {
            lock (Lock)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("device\t").Append(DeviceId).Append('\n');
                    foreach (SavedAccount a in List)
                        sb.Append("acc\t").Append(a.Login).Append('\t').Append(a.Token)
                          .Append('\t').Append(a.Ticked ? "1" : "0")
                          .Append('\t').Append(a.LastUsed.Ticks)
                          .Append('\n');
                    byte[] plain = Encoding.UTF8.GetBytes(sb.ToString());
                    byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    string tmp = FilePath + ".tmp";
                    File.WriteAllBytes(tmp, cipher);
                    if (File.Exists(FilePath))
                        File.Replace(tmp, FilePath, null);
                    else
                        File.Move(tmp, FilePath);
                }
                catch (Exception e)
                {
                    Log.Write("Saved accounts could not be written: " + e.Message);
                }
            }
        }

        public static SavedAccount Find(string login)
        {
            lock (Lock)
            {
                foreach (SavedAccount a in List)
                    if (string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase))
                        return a;
            }
            return null;
        }

        public static SavedAccount[] Snapshot()
        {
            lock (Lock) return List.ToArray();
        }

        public static List<string> Logins()
        {
            List<string> names = new List<string>();
            lock (Lock)
                foreach (SavedAccount a in List)
                    names.Add(a.Login);
            return names;
        }

        // Tells the listeners that the saved list changed.
        private static void RaiseChanged()
        {
            Action h = Changed;
            if (h != null)
            {
                // Swallowed: a bug in a listener must not kill the thread it was raised on.
                try { h(); }
                catch (Exception) { }
            }
        }

        // ----------- Saved logins of this device -------------
        //
        //   ListLines     the saved logins with their last use, for the game,
        //   Claim         saving a login that was just typed in the game client,
        //   Add / Code    the saved form itself and the next code of a saved login.

        // One answer from the account endpoints: a login name on OK, an error code on ERR.
        public sealed class Answer
        {
            public string Error;      // null on OK
            public string Login;      // OK only
            public string Value;      // as requested: the token (Claim, Add) or the code (Code)
        }

        // login<TAB>last used in Unix seconds, most recently used first; the tokens stay
        // out of the lines sent to the game.
        public static List<string> ListLines()
        {
            List<SavedAccount> copy;
            lock (Lock) copy = new List<SavedAccount>(List);
            copy.Sort(delegate (SavedAccount x, SavedAccount y) { return y.LastUsed.CompareTo(x.LastUsed); });
            List<string> lines = new List<string>();
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (SavedAccount a in copy)
                lines.Add(a.Login + "\t" + (a.LastUsed > epoch ? (long)(a.LastUsed - epoch).TotalSeconds : 0));
            return lines;
        }

        // A short tag derived from the device id, never the id itself.
        public static string DeviceTag()
        {
            using (SHA256 s = SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(DeviceId)), 0, 16)
                          .Replace("-", "").ToLowerInvariant();
        }

        // Called after a login was typed in the game: the client proved the credentials, so
        // the server can hand this device this login's token and remember that this device
        // saved it.
        public static Answer Claim(string secret)
        {
            string name = Environment.MachineName ?? "";
            string req = "{\"secret\":" + PostV4.Quote(secret) +
                         ",\"device\":" + PostV4.Quote(DeviceId) +
                         ",\"name\":" + PostV4.Quote(name.Length > 32 ? name.Substring(0, 32) : name) + "}";
            Answer r = Call("/api/launcher/claim", req, "token");
            if (r.Error == null)
            {
                if (!IsLogin(r.Login) || !IsHex(r.Value, 64))
                    r.Error = "server_error";
            }
            if (r.Error == null)
            {
                lock (Lock)
                {
                    SavedAccount a = Find(r.Login);
                    if (a == null)
                    {
                        a = new SavedAccount();
                        a.Login = r.Login;
                        List.Add(a);
                    }
                    a.Token = r.Value;
                    a.LastUsed = DateTime.UtcNow;
                }
                Save();
                Log.Write("Account saved after a typed login: " + r.Login);
                RaiseChanged();
            }
            else Log.Write("Typed login not saved: " + r.Error);
            return r;
        }

        // The in-game REMOVE asked for a login: removed here and revoked on the server.
        public static void RemoveFromGame(string login)
        {
            Remove(login);
            RaiseChanged();
        }

        // The saved form was submitted: the server checks the credentials and hands back
        // this device's token for the login.
        public static Answer Add(string login, string password, string code)
        {
            string name = Environment.MachineName ?? "";
            string req = "{\"login\":" + PostV4.Quote(login) +
                         ",\"password\":" + PostV4.Quote(password) +
                         ",\"code\":" + PostV4.Quote(code ?? "") +
                         ",\"device\":" + PostV4.Quote(DeviceId) +
                         ",\"name\":" + PostV4.Quote(name.Length > 32 ? name.Substring(0, 32) : name) + "}";
            Answer r = Call("/api/launcher/device", req, "token");
            if (r.Error == null)
            {
                if (!IsLogin(r.Login) || !IsHex(r.Value, 64))
                    r.Error = "server_error";
            }
            if (r.Error == null)
            {
                lock (Lock)
                {
                    SavedAccount a = Find(r.Login);
                    if (a == null)
                    {
                        a = new SavedAccount();
                        a.Login = r.Login;
                        a.Ticked = true;       // it has asked for codes: tick it by default
                        List.Add(a);
                    }
                    a.Token = r.Value;
                    a.LastUsed = DateTime.UtcNow;
                }
                Save();
                Log.Write("Account saved: " + r.Login);
            }
            else Log.Write("Account not saved: " + r.Error);
            return r;
        }

        // The game repaste path: this login's next code, asked of the server with this
        // device's token. A login the server has revoked is dropped from the list.
        public static Answer Code(string login)
        {
            SavedAccount a = Find(login);
            Answer r = new Answer();
            if (a == null) { r.Error = "revoked"; return r; }
            Answer g = Call("/api/launcher/code", "{\"login\":" + PostV4.Quote(a.Login) +
                                           ",\"token\":" + PostV4.Quote(a.Token) + "}", "code");
            if (g.Error == null)
            {
                if (g.Value == null || g.Value.Length != 16) g.Error = "server_error";
            }
            if (g.Error == null)
            {
                a.LastUsed = DateTime.UtcNow;     // it produced a code: most recently used in the list
                Save();
            }
            else if (g.Error == "revoked")
            {
                lock (Lock) List.Remove(a);
                Save();
                Log.Write("Saved account " + a.Login + " was revoked on the server: removed");
                RaiseChanged();
            }
            Log.Write("Login code for " + a.Login + ": " + (g.Error ?? "ok"));
            return g;
        }

        public static void Remove(string login)
        {
            SavedAccount a = Find(login);
            if (a == null) return;
            lock (Lock) List.Remove(a);
            Save();
            try
            {
                Call("/api/launcher/revoke", "{\"login\":" + PostV4.Quote(a.Login) +
                             ",\"token\":" + PostV4.Quote(a.Token) + "}", "ok");
            }
            catch (Exception) { }
            Log.Write("Account removed: " + a.Login);
        }

        // Posts to the server; the answer carries an error code, or the login and the requested field.
        private static Answer Call(string path, string json, string field)
        {
            Answer r = new Answer();
            try
            {
                string body;
                int http = PostV4.Send(path, json, 15000, out body);
                Dictionary<string, object> d = null;
                try { d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; }
                catch (Exception) { }
                if (d == null) { r.Error = http == 429 ? "too_many" : "offline"; return r; }
                object ok;
                if (d.TryGetValue("ok", out ok) && ok is bool && (bool)ok)
                {
                    object v, e;
                    r.Login = d.TryGetValue("login", out v) ? Convert.ToString(v) : null;
                    r.Value = d.TryGetValue(field, out e) ? Convert.ToString(e) : null;
                    return r;
                }
                object er;
                r.Error = d.TryGetValue("error", out er) && er != null ? Convert.ToString(er) : "server_error";
            }
            catch (Exception ex)
            {
                r.Error = "offline";
                Log.Write("Saved login call " + path + ": " + ex.Message);
            }
            return r;
        }

        private static bool IsHex(string s, int n)
        {
            if (s == null || s.Length != n) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        public static bool IsLogin(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 14) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_'))
                    return false;
            return true;
        }
    }

}
