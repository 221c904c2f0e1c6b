/*
 * Turns the server's JSON list into a Manifest and checks an RSA signature over its raw bytes.
 * Parsing is lenient: a missing number reads 0, a missing string reads empty, a missing or
 * non-list array reads as empty, and non-object entries under files are skipped. Only a top level
 * that is not a JSON object throws FormatException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RenleTec
{
    // One game file of the signed list.
    public sealed class ManifestFile
    {
        public string Path;        // relative, with '/'
        public long Size;          // of the file
        public long Packed;        // of its .gz on the server
        public string Sha256;      // lowercase hex of the file
        public bool User;          // the player may change it: only its presence is checked
    }

    // The update server's manifest.json: the game build, the launcher build and the folder rules.
    public sealed class Manifest
    {
        public int Version;
        public int LauncherVersion;
        public string LauncherSha256;
        public long LauncherSize;
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Protect = new List<string>();
        public List<string> CleanExt = new List<string>();
        public List<string> Allow = new List<string>();

        public static Manifest Parse(byte[] data)
        {
            // MaxJsonLength is raised so a long file list is not rejected by the serializer's
            // default limit.
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
            if (d == null) throw new FormatException("the update list is not a JSON object");
            Manifest m = new Manifest();
            m.Version = (int)Number(d, "version");
            Dictionary<string, object> l = Get(d, "launcher") as Dictionary<string, object>;
            // Without a "launcher" object, the launcher version, hash and size stay 0, null and 0.
            if (l != null)
            {
                m.LauncherVersion = (int)Number(l, "version");
                m.LauncherSha256 = Convert.ToString(Get(l, "sha256"));
                m.LauncherSize = Number(l, "size");
            }
            foreach (object o in Items(d, "files"))
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null) continue;
                ManifestFile file = new ManifestFile();
                file.Path = Convert.ToString(Get(f, "path"));
                file.Size = Number(f, "size");
                file.Packed = Number(f, "packed");
                // Convert.ToString gives "" for a missing value, so a file without sha256 gets an
                // empty hash rather than null.
                file.Sha256 = Convert.ToString(Get(f, "sha256")).ToLowerInvariant();
                // Only a JSON true counts; the string "true" or the number 1 leaves User false.
                file.User = true.Equals(Get(f, "user"));
                m.Files.Add(file);
            }
            foreach (object o in Items(d, "protect")) m.Protect.Add(Convert.ToString(o));
            // Extensions are lowercased for comparison, while protect and allow entries are kept
            // exactly as written.
            foreach (object o in Items(d, "cleanExt")) m.CleanExt.Add(Convert.ToString(o).ToLowerInvariant());
            foreach (object o in Items(d, "allow")) m.Allow.Add(Convert.ToString(o));
            return m;
        }

        // sig is the base64 RSA PKCS#1 v1.5 SHA-256 signature of the exact bytes of data.
        public static bool VerifySignature(byte[] data, string sig, string publicKeyXml)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKeyXml);
                    // Trim drops whitespace, such as a trailing newline, around the base64 text.
                    // Any failure, including bad key XML or bad base64, is logged and reported as
                    // not verified.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig.Trim()));
                }
            }
            catch (Exception e)
            {
                Log.Write("Signature not readable: " + e.Message);
                return false;
            }
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static long Number(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            // JSON numbers arrive as int, long or decimal, and Convert.ToInt64 accepts each, so
            // "size": 1024 and 1024.0 both give 1024.
            return v == null ? 0 : Convert.ToInt64(v);
        }

        private static IEnumerable Items(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as IEnumerable ?? new object[0];
        }
    }
}
