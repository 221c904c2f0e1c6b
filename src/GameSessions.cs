using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RenleTec
{
    // The processes of games this session started, and the channel the game's credential
    // dialog asks the launcher over: the typed login is saved, and a repasted login gives
    // the code that belongs next, for as long as the game is still open.
    internal static class GameSessions
    {
        // A named pipe, because the game and the launcher run as the same account and the
        // channel is never outside this machine, and a pipe is free for this tiny request:
        // no port, no firewall prompt, no open socket.
        public static readonly string PipeName = "mibevio.login." + Process.GetCurrentProcess().Id;

        private static readonly Dictionary<int, Process> Games = new Dictionary<int, Process>();
        private static readonly object Lock = new object();
        // The login each tracked process was started with.
        private static readonly Dictionary<int, string> Logins = new Dictionary<int, string>();
        private static string exePath;
        private static Thread server;

        public static void Track(Process p, string exe, string login)
        {
            lock (Lock)
            {
                exePath = exe;
                Games[p.Id] = p;
                if (login != null) Logins[p.Id] = login;
            }
            Start();
        }

        // One game window; no handle is kept (PIDs are reused the moment a process exits).
        internal sealed class GameWindow
        {
            public int Pid;
            public string Login;
            public DateTime Started;
            public bool Responding;
        }

        // Every running process whose executable lives in root, with the login it was started with.
        // Any field of a process can go away between looking and asking, so each probe is
        // caught and the process left out.
        public static List<GameWindow> ListInFolder(string root)
        {
            List<GameWindow> result = new List<GameWindow>();
            string prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            Process[] all;
            try { all = Process.GetProcessesByName("l2"); }
            catch (Exception) { return result; }
            foreach (Process p in all)
            {
                try
                {
                    if (!InFolder(p, prefix)) continue;
                    GameWindow w = new GameWindow();
                    w.Pid = p.Id;
                    try { w.Started = p.StartTime; } catch (Exception) { w.Started = DateTime.MinValue; }
                    try { w.Responding = p.Responding; } catch (Exception) { w.Responding = true; }
                    string login;
                    lock (Lock) { if (Logins.TryGetValue(p.Id, out login)) w.Login = login; }
                    result.Add(w);
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            }
            result.Sort(delegate(GameWindow a, GameWindow b) { return a.Started.CompareTo(b.Started); });
            return result;
        }

        // Close one window of the given folder. Anything that changed since the list was
        // built is refused: the PID no longer exists, or it is reused by another program, or it
        // now runs from a different folder.
        public static string Kill(int pid, string root)
        {
            string prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            Process p;
            try { p = Process.GetProcessById(pid); }
            catch (ArgumentException) { return null; }
            try
            {
                if (!string.Equals(p.ProcessName, "l2", StringComparison.OrdinalIgnoreCase) ||
                    !InFolder(p, prefix))
                    return null;
                p.Kill();
                if (!p.WaitForExit(5000))
                    return "Windows did not close the game window in time. Try again or restart the PC.";
                Log.Write("Game window " + pid + " closed by the player (Close game)");
                return null;
            }
            catch (InvalidOperationException) { return null; }
            catch (Exception e) { Log.Write("Close game " + pid + " failed: " + e.Message); return "Could not close the game window: " + e.Message; }
            finally
            {
                lock (Lock) { Logins.Remove(pid); }
                p.Dispose();
            }
        }

        // True when the process runs from the given folder. A process whose
        // executable cannot be read (gone, or protected) is none of ours.
        private static bool InFolder(Process p, string prefix)
        {
            try
            {
                string path = p.MainModule.FileName;
                return path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // How many of this launcher's games are still open; exited ones are dropped.
        public static int Running
        {
            get
            {
                lock (Lock)
                {
                    List<int> gone = new List<int>();
                    foreach (var kv in Games)
                    {
                        bool exited;
                        try { exited = kv.Value.HasExited; }
                        catch (Exception) { exited = true; }
                        if (exited) gone.Add(kv.Key);
                    }
                    foreach (int id in gone)
                    {
                        try { Games[id].Dispose(); } catch (Exception) { }
                        Games.Remove(id);
                        Logins.Remove(id);
                    }
                    return Games.Count;
                }
            }
        }

        // How many running game processes use exactly this executable.
        public static int OpenInFolder(string exe)
        {
            int n = 0;
            try
            {
                foreach (Process p in Process.GetProcessesByName("l2"))
                {
                    try
                    {
                        // probing another account's game: a protected process has no readable path
                        try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) n++; }
                        catch (Exception) { }
                    }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception) { }
            return n;
        }

        // ------------------------------------------------------------------ pipe
        private static void Start()
        {
            lock (Lock)
            {
                if (server != null) return;
                server = new Thread(Serve);
                server.IsBackground = true;
                server.Start();
            }
        }

        // The pipe gets the client's executable checked (GetNamedPipeClientProcessId ->
        // Games), but the name stays guessable, so the ACL drops network access: only a
        // process running as this account, on this machine, gets through.
        private static PipeSecurity Security()
        {
            PipeSecurity acl = new PipeSecurity();
            SecurityIdentifier me = WindowsIdentity.GetCurrent().User;
            acl.AddAccessRule(new PipeAccessRule(me,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions |
                PipeAccessRights.Synchronize, AccessControlType.Allow));
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            return acl;
        }

        private static void Serve()
        {
            Log.Write("Login pipe open: " + PipeName);
            while (true)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 8,
                        PipeTransmissionMode.Byte, PipeOptions.None, 1024, 1024, Security());
                    pipe.WaitForConnection();
                    NamedPipeServerStream client = pipe;
                    pipe = null;
                    new Thread(delegate() { Handle(client); }) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    Log.Write("Login pipe: " + e.Message);
                    if (pipe != null) pipe.Dispose();
                    Thread.Sleep(1000);
                }
            }
        }

        // Only a connection from one of OUR games counts: the client's PID is taken from the
        // pipe itself and must be a game this launcher started, still running our executable.
        private static void Handle(NamedPipeServerStream pipe)
        {
            string reply;
            try
            {
                uint pid;
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid) || !IsOurGame((int)pid))
                {
                    Log.Write("Login pipe: refused process " + pid);
                    return;
                }
                string req = ReadLine(pipe);
                if (req == "LIST") reply = "OK\n" + string.Join("\n", Accounts.Logins().ToArray()) + "\n";
                else if (req == "LIST2") reply = "OK\n" + string.Join("\n", Accounts.ListLines().ToArray()) + "\n";
                else if (req.StartsWith("CODE ") && Accounts.IsLogin(req.Substring(5)))
                {
                    Accounts.Answer a = Accounts.Code(req.Substring(5));
                    reply = a.Error == null ? "OK " + a.Value + "\n" : "ERR " + a.Error + "\n";
                }
                else if (req.StartsWith("REMOVE ") && Accounts.IsLogin(req.Substring(7)))
                {
                    Accounts.RemoveFromGame(req.Substring(7));
                    reply = "OK\n";
                }
                else if (req == "CLAIM") reply = NewClaim((int)pid);
                else if (req == "SAVE") reply = CollectClaim((int)pid);
                else reply = "ERR bad_request\n";
                if (req != "LIST" && req != "LIST2")
                    Log.Write("Login pipe: " + (req.StartsWith("CODE ") ? "CODE" : req.Split(' ')[0]) + " -> " + (reply.StartsWith("OK") ? "OK" : reply.Trim()));
                byte[] b = Encoding.UTF8.GetBytes(reply);
                pipe.Write(b, 0, b.Length);
                pipe.Flush();
                pipe.WaitForPipeDrain();       // the game reads until EOF: the answer must arrive
            }
            catch (Exception e)
            {
                Log.Write("Login pipe request: " + e.Message);
            }
            finally { pipe.Dispose(); }
        }

        // One pending claim per game process; a new CLAIM from the same process replaces it.
        private static readonly Dictionary<int, string> Claims = new Dictionary<int, string>();

        // With saved logins off in Settings no NEW claim is started; a claim already
        // issued is still collected.
        private static string NewClaim(int pid)
        {
            if (!Settings.AutoSaveAccounts) return "ERR off\n";
            byte[] secret = new byte[32];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(secret);
            string s = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
            string hash;
            using (SHA256 sh = SHA256.Create()) hash = BitConverter.ToString(sh.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
            lock (Lock) Claims[pid] = s;
            return "OK " + hash + " " + Accounts.DeviceTag() + "\n";
        }

        // Returns OK at once and finishes in the background: saving must not delay the
        // client's next questions. The claim is taken once; when the server has none yet or
        // cannot be reached, it is tried once more after five seconds.
        private static string CollectClaim(int pid)
        {
            string secret;
            lock (Lock)
            {
                if (!Claims.TryGetValue(pid, out secret)) return "ERR none\n";
                Claims.Remove(pid);
            }
            new Thread(delegate()
            {
                Accounts.Answer r = Accounts.Claim(secret);
                if (r.Error == "none" || r.Error == "offline")
                {
                    Thread.Sleep(5000);
                    Accounts.Claim(secret);
                }
            }) { IsBackground = true }.Start();
            return "OK\n";
        }

        private static bool IsOurGame(int pid)
        {
            lock (Lock)
            {
                Process p;
                if (!Games.TryGetValue(pid, out p)) return false;
                try { return !p.HasExited && string.Equals(p.MainModule.FileName, exePath, StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { return false; }
            }
        }

        // A request is one line; bounded well below the largest one the client can send.
        private static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            byte[] one = new byte[1];
            while (sb.Length < 64 && s.Read(one, 0, 1) == 1)
            {
                if (one[0] == '\n') break;
                if (one[0] != '\r') sb.Append((char)one[0]);
            }
            return sb.ToString();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    }
}
