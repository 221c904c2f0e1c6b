using System;

namespace RenleTec
{
    // Asks the server to accept this launcher version before login. Success is
    // an HTTP 200 whose body contains "ok":true.
    internal static class Ticket
    {
        public static bool Send(int version, out string info)
        {
            try
            {
                string text;
                int code = PostV4.Send("/api/launcher/ticket",
                    "{\"version\":" + version + "}", 10000, out text);
                bool ok = code == 200 && text.Contains("\"ok\":true");
                info = ok ? "ok" : ("refused: " + (code == 0 ? "no answer"
                    : code.ToString()));
                return ok;
            }
            catch (Exception ex)
            {
                info = ex.Message;
                return false;
            }
        }
    }
}
