// The stand-in's command line.
//   StandIn.exe serve  --port P --game DIR --version N [--launcher FILE --launcher-version N]
//       serves DIR as the update server's game and the site's API on localhost:P until stopped.
//   StandIn.exe launch --launcher-dir DIR <the serve options> [--play]
//       starts "serve" as a child process, runs DIR/MibeVio.exe's Main in this process with Updater's
//       MetaPublicKey pointed at the stand-in's key, and stops the child when the launcher closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace StandIn
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Dictionary<string, string> opt = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2) opt[args[i]] = args[i + 1];
            int port = int.Parse(Get(opt, "--port", "8407"));
            if (args.Length > 0 && args[0] == "serve")
            {
                StandInServer server = new StandInServer(port, Get(opt, "--game", "game"), int.Parse(Get(opt, "--version", "1")));
                server.LauncherFile = Get(opt, "--launcher", null);
                server.LauncherVersion = int.Parse(Get(opt, "--launcher-version", "19"));
                server.Start();
                Console.WriteLine("Stand-in server on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            if (args.Length == 0 || args[0] != "launch")
            {
                Console.Error.WriteLine("usage: StandIn.exe serve|launch [options] (see the README)");
                return 2;
            }
            List<string> serveArgs = new List<string> { "serve" };
            foreach (KeyValuePair<string, string> kv in opt)
                if (kv.Key != "--launcher-dir") { serveArgs.Add(kv.Key); serveArgs.Add("\"" + kv.Value + "\""); }
            Process child = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, string.Join(" ", serveArgs.ToArray())) { UseShellExecute = false });
            try
            {
                WaitFor("http://localhost:" + port + "/patch/manifest.json");
                Assembly launcher = Assembly.LoadFrom(Path.Combine(Path.GetFullPath(Get(opt, "--launcher-dir", ".")), "MibeVio.exe"));
                launcher.GetType("RenleTec.Updater").GetField("MetaPublicKey", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, StandInServer.PublicKeyXml);
                launcher.EntryPoint.Invoke(null, new object[] { Array.IndexOf(args, "--play") >= 0 ? new string[] { "--play" } : new string[0] });
            }
            finally
            {
                try { child.Kill(); } catch (Exception) { }
            }
            return 0;
        }

        private static string Get(Dictionary<string, string> opt, string key, string fallback)
        {
            string v;
            return opt.TryGetValue(key, out v) ? v : fallback;
        }

        private static void WaitFor(string url)
        {
            for (int i = 0; ; i++)
            {
                try { using (new WebClient().OpenRead(url)) return; }
                catch (WebException) { if (i > 100) throw; Thread.Sleep(200); }
            }
        }
    }
}
