using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RenleTec;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MibeVio.Tests
{
    // What every test shares: the stand-in's key in Updater, the saved accounts in a temporary
    // folder, a stand-in server on a free port serving a temporary copy of the stand-in game.
    internal static class Env
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string RealKey = (string)KeyField.GetValue(null);

        private static readonly List<string> Made = new List<string>();

        static Env()
        {
            // Every temporary folder goes when the tests end, the saved accounts file with them.
            EventHandler clean = delegate { foreach (string d in Made) try { Directory.Delete(d, true); } catch (Exception) { } };
            AppDomain.CurrentDomain.ProcessExit += clean;
            AppDomain.CurrentDomain.DomainUnload += clean;
            // accounts.dat goes to LocalApplicationData, which Mono takes from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
            Environment.SetEnvironmentVariable("L2_STANDIN_SECONDS", "3");
            KeyField.SetValue(null, StandInServer.PublicKeyXml);
        }

        public static FieldInfo KeyField
        {
            get { return typeof(Updater).GetField("MetaPublicKey", BindingFlags.NonPublic | BindingFlags.Static); }
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mibevio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            lock (Made) Made.Add(dir);
            return dir;
        }

        // A copy of the stand-in game folder with the built stand-in client as system/l2.exe.
        public static string Game()
        {
            string dir = Temp();
            string from = Path.Combine(StandInServer.DataDir, "game");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            File.Copy(Path.Combine(Bin, "l2.exe"), Path.Combine(dir, "system", "l2.exe"));
            return dir;
        }

        // Starts a stand-in serving gameDir and points the launcher's settings at it.
        public static StandInServer Serve(string gameDir, int version, int port = 0, string newerLauncher = null)
        {
            if (port == 0)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            }
            StandInServer s = new StandInServer(port, gameDir, version);
            if (newerLauncher != null) { s.LauncherFile = newerLauncher; s.LauncherVersion = 20; }
            s.Start();
            Settings.Site = s.Url;
            Settings.PatchBases = new List<string> { s.Url + "/patch/" };
            return s;
        }

        public static Updater Updater(string root, bool repair = false)
        {
            Updater u = new Updater();
            u.Root = root;
            u.Repair = repair;
            return u;
        }

        public static string Post(StandInServer s, string path, string json)
        {
            using (WebClient c = new WebClient())
            {
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                return c.UploadString(s.Url + path, json);
            }
        }

        public static object Get(object o, string field)
        {
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        public static object Call(object o, string method, params object[] args)
        {
            foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == method && m.GetParameters().Length == args.Length)
                    return m.Invoke(o, args);
            throw new MissingMethodException(method);
        }

        // Runs the window's messages until the condition holds; false after the timeout.
        public static bool Pump(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Clicks the middle of an area of the control through the X server, as the player does (Debian's xdotool);
        // under Mono a control's Handle is its X window, wherever the window manager put it.
        public static void Click(Control c, Rectangle area)
        {
            using (Process x = Process.Start("xdotool", "mousemove --window " + c.Handle + " " + (area.X + area.Width / 2) + " " + (area.Y + area.Height / 2) + " click 1"))
                x.WaitForExit();
        }

        // Whether the X server shows the window: hidden or minimized, it is not viewable (xwininfo, x11-utils).
        public static bool Viewable(Control c)
        {
            ProcessStartInfo info = new ProcessStartInfo("xwininfo", "-id " + c.Handle) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process x = Process.Start(info))
            {
                string state = x.StandardOutput.ReadToEnd();
                x.WaitForExit();
                return state.Contains("IsViewable");
            }
        }

        public static bool Wait(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
