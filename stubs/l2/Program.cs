// Stand-in for the game client (system/l2.exe), a host program that can't be had here. Started by
// the launcher with system/ as its working folder, it reads launch.tok, deletes it, appends what it
// read to l2.log beside it and stays open like a game window for a minute (L2_STANDIN_SECONDS).
// Started without launch.tok, it starts ../MibeVio.exe --play, as the real client does.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace L2StandIn
{
    internal static class Program
    {
        private static void Main()
        {
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string ticket = Path.Combine(Environment.CurrentDirectory, "launch.tok");
            if (!File.Exists(ticket))
            {
                string launcher = Path.Combine(Path.GetDirectoryName(here), "MibeVio.exe");
                Process.Start(new ProcessStartInfo(launcher, "--play") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(here) });
                return;
            }
            string text = File.ReadAllText(ticket);
            File.Delete(ticket);
            File.AppendAllText(Path.Combine(here, "l2.log"), "started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " pid " + Process.GetCurrentProcess().Id + "\n" + text);
            int seconds;
            if (!int.TryParse(Environment.GetEnvironmentVariable("L2_STANDIN_SECONDS"), out seconds)) seconds = 60;
            Thread.Sleep(seconds * 1000);
        }
    }
}
