/*
 * Builds GET requests with a fixed user agent and timeouts, and reads whole responses into memory.
 * Failures surface as the WebException that GetResponse throws, which StatusOf turns into a status
 * code.
 */
using System;
using System.IO;
using System.Net;

namespace RenleTec
{
    // GET requests to the update server and the site.
    internal static class Http
    {
        private const int TimeoutMs = 30000;

        public static HttpWebRequest Request(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "RenleTec/" + 19;
            // Timeout bounds the wait for the response; ReadWriteTimeout bounds each read of the
            // body.
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            return req;
        }

        public static byte[] GetBytes(string url)
        {
            return GetBytes(url, TimeoutMs);
        }

        public static byte[] GetBytes(string url, int timeoutMs)
        {
            HttpWebRequest req = Request(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (WebResponse res = req.GetResponse())
            using (Stream s = res.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                // The whole body is held in memory before it is returned, so large downloads cost
                // their full size in RAM.
                return m.ToArray();
            }
        }

        // The HTTP status of a failed request, 0 when no answer came.
        public static int StatusOf(WebException e)
        {
            HttpWebResponse res = e.Response as HttpWebResponse;
            // A 404 answer gives 404; a timeout or an unreachable host leaves Response null and
            // gives 0.
            return res == null ? 0 : (int)res.StatusCode;
        }
    }
}
