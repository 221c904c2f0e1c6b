// Stand-in for the launcher's two servers, which can't be had here: the update server (a signed
// manifest.json of a game folder and each file gzipped under files/<sha256>.gz) and the site's
// launcher API (news and status, ticket, device, claim, code, revoke). It signs with its own key
// (standin-key.xml); the launcher keeps its real key, so only a run or test that points Updater's
// MetaPublicKey at this key by reflection accepts its lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public sealed class StandInServer
    {
        public static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin");

        private readonly int port;
        private readonly string gameDir;
        private readonly int version;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> packed = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();     // token -> login
        private readonly Dictionary<string, string> deviceTokens = new Dictionary<string, string>(); // login/device -> token
        private readonly Dictionary<string, string> claims = new Dictionary<string, string>();     // sha256(secret) -> login
        private readonly object sync = new object();
        private byte[] manifest;
        private string signature;

        public string LauncherFile;     // a newer launcher build to publish, or null
        public int LauncherVersion = 19;

        public StandInServer(int port, string gameDir, int version)
        {
            this.port = port;
            this.gameDir = Path.GetFullPath(gameDir);
            this.version = version;
        }

        public string Url { get { return "http://localhost:" + port; } }

        public static string PublicKeyXml
        {
            get
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(Path.Combine(DataDir, "standin-key.xml")));
                    return rsa.ToXmlString(false);
                }
            }
        }

        public void Start()
        {
            Publish();
            foreach (string line in File.ReadAllLines(Path.Combine(DataDir, "accounts.txt")))
            {
                string[] part = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (part.Length >= 2 && !part[0].StartsWith("#")) accounts[part[0]] = part;
            }
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        // manifest.json of every file in the game folder, each file gzipped, then signed.
        private void Publish()
        {
            List<object> files = new List<object>();
            foreach (string full in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories))
            {
                string rel = full.Substring(gameDir.Length + 1).Replace('\\', '/');
                byte[] data = File.ReadAllBytes(full);
                string sha = Pack(data);
                Dictionary<string, object> f = new Dictionary<string, object>();
                f["path"] = rel;
                f["size"] = data.Length;
                f["packed"] = packed[sha].Length;
                f["sha256"] = sha;
                f["user"] = rel == "system/Option.ini";
                files.Add(f);
            }
            Dictionary<string, object> launcher = new Dictionary<string, object>();
            launcher["version"] = LauncherVersion;
            if (LauncherFile != null)
            {
                byte[] exe = File.ReadAllBytes(LauncherFile);
                launcher["sha256"] = Pack(exe);
                launcher["size"] = exe.Length;
            }
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["version"] = version;
            m["launcher"] = launcher;
            m["files"] = files;
            m["protect"] = new string[] { "system" };
            m["cleanExt"] = new string[] { ".dll", ".exe" };
            m["allow"] = new string[] { "system/extra.dll" };
            manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(DataDir, "standin-key.xml")));
                signature = Convert.ToBase64String(rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256")));
            }
            Console.WriteLine("Stand-in publishes v" + version + ": " + files.Count + " file(s) from " + gameDir);
        }

        private string Pack(byte[] data)
        {
            string sha;
            using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            using (MemoryStream m = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(m, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
                packed[sha] = m.ToArray();
            }
            return sha;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Handle(c); }
                    catch (Exception e) { Console.WriteLine("Stand-in: " + e.Message); }
                    finally { try { c.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        private void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            if (c.Request.HttpMethod == "GET")
            {
                if (path == "/patch/manifest.json") Send(c, 200, manifest, 0);
                else if (path == "/patch/manifest.json.sig") Send(c, 200, Encoding.ASCII.GetBytes(signature), 0);
                else if (path == "/api/launcher") Send(c, 200, File.ReadAllBytes(Path.Combine(DataDir, "site.json")), 0);
                else if (path.StartsWith("/patch/files/") && path.EndsWith(".gz") && packed.ContainsKey(path.Substring(13, path.Length - 16)))
                {
                    string range = c.Request.Headers["Range"];
                    long from = 0;
                    if (range != null && range.StartsWith("bytes=")) long.TryParse(range.Substring(6).TrimEnd('-'), out from);
                    Send(c, from > 0 ? 206 : 200, packed[path.Substring(13, path.Length - 16)], from);
                }
                else Send(c, 404, Encoding.ASCII.GetBytes("not found"), 0);
                return;
            }
            Dictionary<string, object> q;
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                q = new JavaScriptSerializer().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
            Dictionary<string, object> a;
            lock (sync) a = Answer(path, q);
            if (a == null) { Send(c, 404, Encoding.ASCII.GetBytes("not found"), 0); return; }
            Send(c, 200, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(a)), 0);
        }

        private Dictionary<string, object> Answer(string path, Dictionary<string, object> q)
        {
            string login = Str(q, "login");
            string[] account;
            switch (path)
            {
                case "/api/launcher/ticket":
                    return Str(q, "version") == version.ToString() ? Ok() : Error("old_version");
                case "/api/launcher/device":
                    if (!accounts.TryGetValue(login, out account) || account[1] != Str(q, "password")) return Error("wrong");
                    if (account.Length > 2 && Str(q, "code").Length == 0) return Error("need_code");
                    if (account.Length > 2 && account[2] != Str(q, "code")) return Error("bad_code");
                    return Issue(account[0], Str(q, "device"));
                case "/api/launcher/claim":
                    string hash = Sha256Hex(Str(q, "secret"));
                    if (!claims.TryGetValue(hash, out login)) return Error("none");
                    claims.Remove(hash);
                    return Issue(login, Str(q, "device"));
                case "/api/launcher/code":
                    string owner;
                    if (!tokens.TryGetValue(Str(q, "token"), out owner) || !string.Equals(owner, login, StringComparison.OrdinalIgnoreCase)) return Error("revoked");
                    Dictionary<string, object> code = Ok();
                    code["login"] = owner;
                    code["code"] = Random(8);
                    return code;
                case "/api/launcher/revoke":
                    tokens.Remove(Str(q, "token"));
                    return Ok();
                case "/standin/typed":
                    // The game's login server: a login typed in the game under the launcher's secret hash.
                    if (!accounts.TryGetValue(login, out account) || account[1] != Str(q, "password")) return Error("wrong");
                    claims[Str(q, "hash")] = account[0];
                    return Ok();
            }
            return null;
        }

        // A new token for this login on this device; the device's previous one stops working.
        private Dictionary<string, object> Issue(string login, string device)
        {
            string old, key = login.ToLowerInvariant() + "/" + device;
            if (deviceTokens.TryGetValue(key, out old)) tokens.Remove(old);
            string token = Random(32);
            tokens[token] = login;
            deviceTokens[key] = token;
            Dictionary<string, object> a = Ok();
            a["login"] = login;
            a["token"] = token;
            return a;
        }

        private static Dictionary<string, object> Ok()
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["ok"] = true;
            return a;
        }

        private static Dictionary<string, object> Error(string code)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["ok"] = false;
            a["error"] = code;
            return a;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        public static string Sha256Hex(string s)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        private static string Random(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        private static void Send(HttpListenerContext c, int status, byte[] body, long from)
        {
            c.Response.StatusCode = status;
            if (status == 206) c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
            c.Response.ContentLength64 = body.Length - from;
            c.Response.OutputStream.Write(body, (int)from, (int)(body.Length - from));
        }
    }
}
