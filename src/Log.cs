using System;
using System.IO;
using System.Reflection;

namespace RenleTec
{
    // launcher.log beside the exe: one line a call, with its time. Logging never stops the launcher.
    internal static class Log
    {
        public static readonly string Path = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "launcher.log");
        private static readonly object Lock = new object();

        public static void Write(string line)
        {
            try
            {
                lock (Lock)
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
