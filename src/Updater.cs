/*
 * Brings a local game folder in line with a signed remote manifest and reports how the caller
 * should proceed. Run drives the whole sequence: it probes that the folder is writable, fetches
 * and verifies the manifest (falling back to a verified cached copy when offline), and may replace
 * the launcher itself. It then scans local files against the manifest, removes unlisted binaries
 * from protected folders and downloads what is missing on a small thread pool. Every downloaded
 * object is resumed into a part file, decompressed and hash-checked before it replaces the target.
 * The cancel flag, the hash cache and the Manifest field are shared by all these steps, so Run
 * must be the entry point that loads them first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RenleTec {
    /// <summary>
    /// Run returns Launch or LaunchOffline when nothing needed downloading (online or from the
    /// cached manifest), Updated after a download, Restart after the launcher replaced itself,
    /// Cancelled when Cancel was seen, and Failed with Error set.
    /// </summary>
    public enum UpdateResult { Launch, Updated, Restart, LaunchOffline, Cancelled, Failed }

    /// <summary>
    /// Brings a game folder up to date with the update server and hands back the manifest needed to launch.
    /// </summary>
    public sealed class Updater {
        /// <summary>
        /// Upper bound on download threads; Download uses fewer when there are fewer files, and
        /// Shared sizes its per-worker progress array from this value.
        /// </summary>
        private const int Workers = 4;
        /// <summary>
        /// Applied to both the manifest and its signature request, so one dead source costs at most
        /// two timeouts before the next source is tried.
        /// </summary>
        private const int ManifestTimeoutMs = 10000;
        /// <summary>
        /// RSA public key in XML form, passed to Manifest.VerifySignature for both a freshly
        /// fetched manifest and the cached copy on disk.
        /// </summary>
        private static readonly string MetaPublicKey = "<RSAKeyValue><Modulus>s9FYdrfPj5D75hsTseJjuVFqUDbx2TnbZ8JsJBIkBLYRy5ZmCGUnrS4r9U9kbyHdIXxc3MWYJnU4ldTIOz5/BehljPy4VZ5Bb6LjytTIDBtk8/YRekTJIQ3q+X7JtqR6ZsCJqY3Oh7pkS3fA07JbK8kZ6wtMGlJyR1/kwBM5sf/A8T9g3osvayh1FtMQ5CySzvqIuxQMbZE91GeK8D3OETFmcmae0HRI7Y/a7bZF+kgrOZ0fve3k37LKIVuz4WaupiPPJ2GqCoLTFx0nBHZgPmK39VfVo37yEBLpYlBiIZaO+TgYdjn6gDa3iioz04G4kVYlSzKhs3NNJdn1kYIz1VQ9XUqRt/GpKkXNo5DfGckpd8Vlk7ZvZ8uyD8mYnuEI1iOLqT/Sl+0mh0iEBZbSw2pLZeBKxTGLXBdSWZ637PfSM3JdyB8tbYPpTRn3RTXddxUjYcJ2/JkNtL2eWzZ+9NAitfgUNholTWaBRkwoCDtVXGPiyYdIdHgmH8n9qSMd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public delegate void StatusHandler(string line);
        /// <summary>
        /// Fired for each scanned file with scanning true and bytesPerSecond 0, then from download
        /// workers with scanning false, so handlers may run on several threads at once.
        /// </summary>
        public delegate void ProgressHandler(bool scanning, long done, long total, int fileIndex, int fileCount, string file, double bytesPerSecond);
        public event StatusHandler Status;
        public event ProgressHandler Progress;

        /// <summary>
        /// Game folder; every relative manifest path, the cache files and patch.ver are resolved
        /// under it.
        /// </summary>
        public string Root;
        public bool Repair;                    // hash every local file instead of trusting the change cache
        public Manifest Manifest;
        public List<string> Removed = new List<string>();    // "user" files moved to launcher_removed
        public List<string> Outdated = new List<string>();   // deleted, a new build replaces them
        public string Error;                   // set on Failed
        public bool GameRunning;               // a game window from this folder blocks the update
        public bool Offline;                   // could not reach the server, used the cached manifest
        /// <summary>
        /// Base URL whose manifest passed verification; DownloadFile and SelfUpdate fetch objects
        /// from it first.
        /// </summary>
        public string Source;
        public int Downloaded;                 // files fetched
        /// <summary>
        /// Volatile because the UI thread sets it while download workers and the scan loop poll it.
        /// </summary>
        private volatile bool cancel;
        /// <summary>
        /// Loaded in Run after the manifest is known; Scan and DownloadFile read and update it, so
        /// it is null before that point.
        /// </summary>
        private HashCache cache;

        public void Cancel() { cancel = true; }

        /// <summary>
        /// The order matters: the writable probe and the running-game check happen before any
        /// network call, and the manifest is parsed before the self-update check, the scan or any
        /// cleanup can run.
        /// </summary>
        public UpdateResult Run() {
            try {
                string why;
                if (!CheckWritable(Root, out why)) return Fail(WriteMessage(Root, why));
                bool running = GameIsRunning(Root);
                Say("Checking for updates...");
                byte[] manifestBytes; string manifestSig;
                string fail;
                // On failure the out parameter fail holds either the literal marker "signature" or
                // a ready user message from FetchManifest.
                if (!FetchManifest(out manifestBytes, out manifestSig, out Source, out fail)) {
                    // The install stays playable offline: keep the last manifest we were given and check
                    // the game against it. Game files are never downloaded without a signed manifest.
                    if (fail == "signature") return Fail("The update list failed its signature check. Nothing was changed. Try again in a few minutes or ask on Discord.");
                    // When no verified cached copy exists the network failure message is shown as
                    // is.
                    if (!LoadCachedManifest(out manifestBytes, out manifestSig)) return Fail(fail);
                    Offline = true;
                    Log.Write("Update server unreachable (" + fail + "), using the cached manifest");
                } else {
                    // Only a verified manifest reaches this point, so the cached copy is always
                    // one that passed its signature check.
                    SaveCachedManifest(manifestBytes, manifestSig);
                }
                Manifest = Manifest.Parse(manifestBytes);

                // Self-update is skipped offline, for manifests listing a launcher version of 19
                // or lower, and when no launcher hash is published.
                if (!Offline && Manifest.LauncherVersion > 19 && !string.IsNullOrEmpty(Manifest.LauncherSha256)) {
                    // The comparison by hash handles the repair case: the manifest may already be new
                    // while the file on disk is an old one replaced by hand.
                    if (!IsSelf(Manifest.LauncherSha256)) return SelfUpdate() ? UpdateResult.Restart : UpdateResult.Failed;
                    Log.Write("Manifest lists launcher v" + Manifest.LauncherVersion + " but its file is this launcher (v" + 19 + "): self-update skipped");
                }

                // The cache lives in the game folder and is saved after the scan and after
                // downloads so hashes survive a crash or cancel.
                cache = HashCache.Load(Path.Combine(Root, "launcher.cache"));
                // Game is open: check first and stay out of the way.
                List<ManifestFile> missing;
                try { missing = Scan(); }
                catch (IOException) {
                    // Without a running game the sharing error is a real IO failure and falls
                    // through to the outer IOException handler.
                    if (!running) throw;
                    // A sharing error while the game runs is reported as the open game.
                    return GameRunningFail();
                }
                // A cancelled scan returns a partial list, so nothing after this line may act on
                // it.
                if (cancel) return UpdateResult.Cancelled;
                cache.Save();

                // With the game open nothing is deleted or downloaded; only the version file is
                // written when all files already match.
                if (running) {
                    if (missing.Count > 0) return GameRunningFail();
                    WritePatchVer();
                    Log.Write("Game open from this folder, files current: another window may start");
                    return Offline ? UpdateResult.LaunchOffline : UpdateResult.Launch;
                }

                // Cleanup runs only when the game is closed, and before downloads, so an unlisted
                // binary cannot stay beside freshly placed files.
                CleanProtected();
                if (missing.Count == 0) {
                    WritePatchVer();
                    return Offline ? UpdateResult.LaunchOffline : UpdateResult.Launch;
                }
                // Offline mode never downloads; the message names the first missing file and adds
                // an ellipsis when there are more, e.g. two files give "system/a.dll, ...".
                if (Offline) return Fail("The update server can't be reached and " + missing.Count + " game file(s) are missing or changed (" + missing[0].Path + (missing.Count > 1 ? ", ..." : "") + "). Connect to the internet and press RETRY.");
                Download(missing);
                cache.Save();
                WritePatchVer();
                return UpdateResult.Updated;
            } catch (WebException e) {
                if (cancel) return UpdateResult.Cancelled;
                int status = Http.StatusOf(e);
                // A 403 or 404 means the server answered but the object is absent, which is
                // reported as a publish in progress rather than a connection problem.
                return Fail(status == 403 || status == 404
                    ? "A game file is not on the update server (" + status + "). The update is being published - try again in a few minutes."
                    : "Can't reach the update server - check your connection. (" + e.Message + ")");
            } catch (UnauthorizedAccessException e) {
                if (cancel) return UpdateResult.Cancelled;
                // CleanProtected and Place deliberately raise this type for locked or protected
                // files so they get this message.
                return Fail("Windows refused to change a game file: " + e.Message + " Close the game and check that your antivirus / Controlled folder access allows MibeVio.exe.");
            } catch (IOException e) {
                if (cancel) return UpdateResult.Cancelled;
                return Fail("A file could not be written: " + e.Message + " Close the game, check free disk space and press RETRY.");
            } catch (Exception e) {
                if (cancel) return UpdateResult.Cancelled;
                return Fail("Update failed: " + e.Message);
            }
        }

        // Writing the signed manifest copy is best effort; a read only run must not fail because of it
        private string CachePath(string name) { return Path.Combine(Root, name); }

        /// <summary>
        /// Failures are logged and swallowed; the manifest copy is only an offline fallback.
        /// </summary>
        private void SaveCachedManifest(byte[] manifest, string sig) {
            try {
                File.WriteAllBytes(CachePath("launcher.manifest"), manifest);
                File.WriteAllText(CachePath("launcher.manifest.sig"), sig, Encoding.ASCII);
            } catch (Exception e) { Log.Write("Could not keep the manifest copy: " + e.Message); }
        }

        /// <summary>
        /// Returns false on any missing file, read error or failed signature, so a tampered cache
        /// is treated the same as no cache.
        /// </summary>
        private bool LoadCachedManifest(out byte[] manifest, out string sig) {
            manifest = null; sig = null;
            try {
                if (!File.Exists(CachePath("launcher.manifest")) || !File.Exists(CachePath("launcher.manifest.sig"))) return false;
                byte[] m = File.ReadAllBytes(CachePath("launcher.manifest"));
                string s = File.ReadAllText(CachePath("launcher.manifest.sig"), Encoding.ASCII);
                if (!Manifest.VerifySignature(m, s, MetaPublicKey)) return false;
                manifest = m; sig = s; return true;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Fetches and verifies the signed manifest, trying each source in turn.
        /// Fails closed: no copy of the game is ever downloaded on a signature that cannot be checked.
        /// </summary>
        public static bool FetchManifest(out byte[] manifest, out string sig, out string source, out string failure) {
            manifest = null; sig = null; source = null; failure = null;
            // anySigFailure takes priority over network errors in the final message; reached
            // records that at least one source gave an HTTP status.
            bool anySigFailure = false, reached = false;
            int lastStatus = 0; string lastDetail = "";
            // Sources are tried in Settings order and the first one whose manifest verifies wins.
            foreach (string baseUrl in Settings.PatchBases) {
                try {
                    byte[] m = Http.GetBytes(baseUrl + "manifest.json", ManifestTimeoutMs);
                    string s = Encoding.ASCII.GetString(Http.GetBytes(baseUrl + "manifest.json.sig", ManifestTimeoutMs));
                    if (!Manifest.VerifySignature(m, s, MetaPublicKey)) {
                        anySigFailure = true;
                        Log.Write("Signature check failed for " + baseUrl);
                        // A bad signature from one source does not stop the loop, so a valid
                        // mirror can still succeed.
                        continue;
                    }
                    manifest = m; sig = s; source = baseUrl;
                    return true;
                } catch (WebException e) {
                    // lastStatus and lastDetail are overwritten per source, so the message
                    // reflects the last source tried.
                    lastStatus = Http.StatusOf(e);
                    lastDetail = e.Message;
                    // A zero status means no HTTP response at all, e.g. DNS or timeout, which does
                    // not count as reaching the server.
                    if (lastStatus != 0) reached = true;
                    Log.Write("Source " + baseUrl + ": " + e.Message);
                } catch (Exception e) {
                    lastDetail = e.Message;
                    Log.Write("Source " + baseUrl + ": " + e.Message);
                }
            }
            // The bare "signature" string is a marker the callers test for and replace with their
            // own wording.
            if (anySigFailure) failure = "signature";
            else if (reached && (lastStatus == 403 || lastStatus == 404)) failure = "No update is published on the server right now. Try again in a few minutes. (" + lastStatus + ")";
            else failure = "Can't reach the update server - check your connection. (" + lastDetail + ")";
            return false;
        }

        /// <summary>
        /// Walks the manifest and fills the list of files to download.
        /// A missing file, a size difference or a (cached) hash difference means re-download.
        /// </summary>
        private List<ManifestFile> Scan() {
            List<ManifestFile> missing = new List<ManifestFile>();
            long total = 0, done = 0;
            // Progress is measured in uncompressed bytes, with each file counted as done when its
            // check starts, so skipped files still advance the bar.
            foreach (ManifestFile f in Manifest.Files) total += f.Size;
            int i = 0, hashed = 0;
            for (int n = 0; n < Manifest.Files.Count; n++) {
                if (cancel) break;
                ManifestFile f = Manifest.Files[n];
                i++; done += f.Size;
                string local = Local(f.Path);
                Report(true, done, total, i, Manifest.Files.Count, f.Path, 0);
                // A missing file is queued even when it is a user file, so user files are
                // installed once and then left alone.
                if (!File.Exists(local)) { missing.Add(f); continue; }
                if (f.User) continue;           // may change, not part of the contract
                // With Repair false the cache may return a stored hash for an unchanged file
                // instead of reading it again.
                string hash = cache.Hash(local, Repair);
                if (hash != f.Sha256) missing.Add(f);
                // Saving every 200 hashed files keeps most of a long scan's work if the launcher
                // is closed mid-scan.
                if ((++hashed % 200) == 0) cache.Save();
            }
            return missing;
        }

        private void Download(List<ManifestFile> todo) {
            // Largest on the wire first so slow links keep busy instead of a tail of huge files
            todo.Sort((a, b) => b.Packed.CompareTo(a.Packed));
            long total = 0;
            foreach (ManifestFile f in todo) total += f.Packed;
            Say("Downloading " + todo.Count + " file(s)...");
            Shared sh = new Shared();
            DateTime start = DateTime.UtcNow;
            // With one file only one thread is created; an empty list never reaches here because
            // Run returns earlier.
            int workers = Math.Min(Workers, todo.Count);
            Thread[] pool = new Thread[workers];
            for (int w = 0; w < workers; w++) {
                int me = w;
                // Each worker pulls the next index under the lock until the list ends, another
                // worker records an error, or cancel is set.
                pool[w] = new Thread(delegate() {
                    while (true) {
                        ManifestFile f; int fileNo;
                        lock (sh.Lock) {
                            if (sh.Error != null || cancel || sh.Next >= todo.Count) return;
                            f = todo[sh.Next++];
                            fileNo = ++sh.Started;
                            // Clearing this worker's slot before the next file keeps the summed
                            // progress from counting the previous file twice.
                            sh.Current[me] = 0;
                        }
                        try {
                            DownloadFile(f, delegate(long got) {
                                long sum;
                                // Overall progress is finished bytes plus each worker's current
                                // partial count, e.g. Completed 10 MB plus slots 3 MB and 1 MB
                                // gives 14 MB.
                                lock (sh.Lock) { sh.Current[me] = got; sum = sh.Completed; for (int x = 0; x < sh.Current.Length; x++) sum += sh.Current[x]; }
                                // The half-second floor stops an early burst from showing a huge
                                // rate, e.g. 1 MB after 0.2 s reads as 2 MB/s, not 5 MB/s.
                                double elapsed = Math.Max(0.5, (DateTime.UtcNow - start).TotalSeconds);
                                Report(false, sum, total, fileNo, todo.Count, f.Path, sum / elapsed);
                            });
                        } catch (Exception e) {
                            // Only the first error is kept; the other workers see it on their next
                            // loop and stop taking files.
                            lock (sh.Lock) { if (sh.Error == null) sh.Error = e; }
                            return;
                        }
                        lock (sh.Lock) { sh.Completed += f.Packed; sh.Current[me] = 0; Downloaded++; }
                    }
                });
                // Background threads do not keep the process alive if the window closes during a
                // download.
                pool[w].IsBackground = true;
                pool[w].Start();
            }
            // All workers are joined before any error is thrown, so no thread is still writing
            // when Run handles it.
            foreach (Thread t in pool) t.Join();
            if (cancel) throw new OperationCanceledException();
            if (sh.Error != null) {
                // A cancelled worker is reported as a stop
                if (sh.Error is OperationCanceledException) throw new IOException("Cancelled.");
                // Rethrowing through ExceptionDispatchInfo keeps the worker's original exception
                // type and stack, so Run's WebException and IOException handlers still match.
                ExceptionDispatchInfo.Capture(sh.Error).Throw();
            }
            if (cancel) throw new IOException("Cancelled.");
        }

        /// <summary>
        /// State shared by the download workers; every field except Lock is read and written only
        /// while holding Lock.
        /// </summary>
        private sealed class Shared {
            public int Next;
            public int Started;
            public long Completed;
            public Exception Error;
            public readonly object Lock = new object();
            public readonly long[] Current = new long[Workers];
        }

        /// <summary>
        /// Objects are addressed by content hash, and the part and tmp files sit next to the target
        /// so the final move stays within one volume.
        /// </summary>
        private void DownloadFile(ManifestFile f, Got progress) {
            string local = Local(f.Path);
            string dir = Path.GetDirectoryName(local);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string part = local + ".l2vpart", tmp = local + ".l2vtmp";
            Exception last = null;
            // Up to five attempts; the loop also ends as soon as cancel is set.
            for (int attempt = 0; attempt < 5 && !cancel; attempt++) {
                // After two failures on the primary source, fail over to the other sources when there are some.
                string baseUrl = attempt < 2 || Settings.PatchBases.Count == 1 ? Source : Settings.PatchBases[(attempt - 1) % Settings.PatchBases.Count];
                try {
                    Fetch(baseUrl + "files/" + f.Sha256 + ".gz", part, f.Packed, progress);
                    // The target is replaced only after Unpack confirms hash and size, and the
                    // cache is updated with the manifest hash so the next scan trusts it.
                    if (Unpack(part, tmp, f)) { Place(tmp, local, f.Path); TryDelete(part); cache.Put(local, f.Sha256); return; }
                    // The part file is dropped so the next attempt downloads from scratch instead
                    // of resuming corrupt data.
                    TryDelete(part); last = new InvalidDataException("checksum mismatch");
                    Log.Write("Checksum mismatch, fetching again: " + f.Path);
                } catch (OperationCanceledException) { TryDelete(tmp); throw; } catch (UnauthorizedAccessException) { TryDelete(tmp); throw; } catch (Exception e) {
                    TryDelete(tmp);
                    if (cancel) throw new OperationCanceledException();
                    last = e; Log.Write("Retry " + f.Path + " (" + e.Message + ")");
                    // Back-off grows with each attempt: 1.2 s, 2.4 s, 3.6 s and so on.
                    Thread.Sleep(1200 * (attempt + 1));
                }
            }
            if (cancel) throw new OperationCanceledException();
            // A final web error is rethrown unchanged so Run can read its HTTP status.
            WebException web = last as WebException;
            if (web != null) throw web;
            throw new IOException(f.Path + ": " + (last == null ? "failed" : last.Message), last);
        }

        /// <summary>Streams (a piece of) one object to a .part file, resuming a partial download.</summary>
        private void Fetch(string url, string part, long size, Got progress) {
            // An existing part file's length is the resume offset.
            long start = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part larger than the expected object cannot be a prefix of it and is discarded.
            if (start > size) { TryDelete(part); start = 0; }
            // A part already of full size is reported complete without any request, and Unpack
            // then checks it.
            if (start == size) { progress(size); return; }
            HttpWebRequest req = Http.Request(url);
            if (start > 0) req.AddRange(start);
            using (HttpWebResponse res = (HttpWebResponse) req.GetResponse()) {
                // Only a 206 response is a real resume; a server that ignores the range sends the
                // whole object, so the file is recreated from offset 0.
                bool resumed = start > 0 && res.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) start = 0;
                using (Stream rs = res.GetResponseStream())
                using (FileStream fs = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                    byte[] buf = new byte[65536];
                    int n; long got = start;
                    progress(got);
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                        if (cancel) throw new OperationCanceledException();
                        got += n;
                        // Stops a response that exceeds the manifest's compressed size before it
                        // is written to disk.
                        if (got > size) throw new InvalidDataException("too large");
                        fs.Write(buf, 0, n);
                        progress(got);
                    }
                    // A stream that ends short leaves the part file in place, so the next attempt
                    // resumes from where this one stopped.
                    if (got != size) throw new IOException("connection closed early (" + got + " of " + size + " bytes)");
                }
            }
        }

        /// <summary>Decompresses the object and checks its SHA-256 and size.</summary>
        private bool Unpack(string part, string tmp, ManifestFile f) {
            // Counts decompressed bytes so the size is checked alongside the hash.
            long read = 0;
            string got;
            try {
                using (FileStream fs = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (FileStream outS = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                using (SHA256 sha = SHA256.Create()) {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0) {
                        if (cancel) throw new OperationCanceledException();
                        read += n;
                        // Stops decompression as soon as output exceeds the manifest size, so a
                        // bad object cannot fill the disk.
                        if (read > f.Size) return false;
                        outS.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                    }
                    // Finishes the incremental SHA-256 over all bytes fed in by TransformBlock.
                    sha.TransformFinalBlock(buf, 0, 0);
                    got = Hex(sha.Hash);
                }
            } catch (InvalidDataException) { TryDelete(tmp); return false; }
            // Hex produces lowercase, so the manifest's Sha256 must be lowercase for this string
            // comparison to succeed.
            if (got == f.Sha256 && read == f.Size) return true;
            TryDelete(tmp);
            return false;
        }

        /// <summary>
        /// Tries up to ten times, one second apart, to move the verified file into place while the
        /// game or a scanner still holds the old one.
        /// </summary>
        private static void Place(string tmp, string target, string rel) {
            Exception last = null;
            for (int attempt = 0; attempt < 10; attempt++) {
                try {
                    if (File.Exists(target)) {
                        // Clearing the attributes first lets a read-only target be replaced.
                        File.SetAttributes(target, FileAttributes.Normal);
                        try { File.Replace(tmp, target, null, true); return; }
                        catch (IOException) { File.Delete(target); File.Move(tmp, target); return; }
                    }
                    File.Move(tmp, target);
                    return;
                } catch (IOException e) { last = e; Thread.Sleep(1000); }
                catch (UnauthorizedAccessException e) { last = e; Thread.Sleep(1000); }
            }
            // Access errors keep their type so Run shows the antivirus and folder-access message.
            if (last is UnauthorizedAccessException) throw new UnauthorizedAccessException(rel + ": " + last.Message);
            throw new IOException("Cannot replace " + rel + ": " + last.Message + " (is the game or an antivirus using it?)", last);
        }

        /// <summary>Removes or moves out retired game binaries that no build lists any more.</summary>
        private void CleanProtected() {
            // Cleaning is opt-in: the manifest must list both protected folders and extensions.
            if (Manifest.Protect.Count == 0 || Manifest.CleanExt.Count == 0) return;
            // Files listed in the manifest plus its allow list are kept, compared
            // case-insensitively as Windows paths are.
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in Manifest.Files) known.Add(f.Path);
            foreach (string a in Manifest.Allow) known.Add(a);
            foreach (string dir in Manifest.Protect) {
                string local = Local(dir);
                if (!Directory.Exists(local)) continue;
                // Only the top level of each protected folder is examined; subfolders are never
                // touched.
                foreach (string p in Directory.GetFiles(local, "*", SearchOption.TopDirectoryOnly)) {
                    string ext = Path.GetExtension(p).ToLowerInvariant();
                    if (!Manifest.CleanExt.Contains(ext)) continue;
                    string rel = dir + "/" + Path.GetFileName(p);
                    if (known.Contains(rel)) continue;
                    // Unknown files under system are moved rather than deleted, and are listed in
                    // Removed so the caller can report them.
                    if (dir.Equals("system", StringComparison.OrdinalIgnoreCase)) {
                        // Never destroyed: game programs sit in system. Moved aside, restorable
                        string dest = Path.Combine(Root, "launcher_removed");
                        Directory.CreateDirectory(dest);
                        string target = Path.Combine(dest, Path.GetFileName(p));
                        // On a name clash in launcher_removed the moved file gets a local
                        // timestamp prefix, so earlier copies are not overwritten.
                        if (File.Exists(target)) target = Path.Combine(dest, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + Path.GetFileName(p));
                        try { File.SetAttributes(p, FileAttributes.Normal); File.Move(p, target); Removed.Add(rel); Log.Write("Moved unknown file " + rel + " to launcher_removed"); }
                        catch (Exception e) { throw new UnauthorizedAccessException("Unknown file " + rel + " could not be removed (" + e.Message + ")"); }
                    } else {
                        try { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); Outdated.Add(rel); Log.Write("Deleted old game file " + rel); }
                        catch (Exception e) { throw new UnauthorizedAccessException("Old game file " + rel + " could not be deleted (" + e.Message + ")"); }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the running assembly's SHA-256 equals the given hash, compared in
        /// lowercase; a read failure returns false, which leads Run to attempt a self-update.
        /// </summary>
        private static bool IsSelf(string sha256) {
            try {
                using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location))) == sha256.ToLowerInvariant();
            } catch (Exception e) { Log.Write("Could not hash the launcher: " + e.Message); return false; }
        }

        /// <summary>Fetches the new launcher, checks it and swaps it in for the running exe.</summary>
        private bool SelfUpdate() {
            Say("Updating the launcher...");
            string self = Assembly.GetExecutingAssembly().Location;
            string fresh = self + ".new", old = self + ".old";

            using (MemoryStream tmp = new MemoryStream()) {
                HttpWebRequest req = Http.Request(Source + "files/" + Manifest.LauncherSha256 + ".gz");
                using (HttpWebResponse res = (HttpWebResponse) req.GetResponse()) using (GZipStream gz = new GZipStream(res.GetResponseStream(), CompressionMode.Decompress)) gz.CopyTo(tmp);
                byte[] data = tmp.ToArray();
                // On mismatch Fail records the message and nothing on disk has changed yet.
                using (SHA256 sha = SHA256.Create()) if (Hex(sha.ComputeHash(data)) != Manifest.LauncherSha256.ToLowerInvariant() || data.Length != Manifest.LauncherSize)
                    { Fail("The new launcher failed its checksum. Try again later."); return false; }
                File.WriteAllBytes(fresh, data);
            }

            // The .old left by a previous self-update is removed first so the rename of the
            // running file can succeed.
            TryDelete(old);
            File.Move(self, old);
            File.Move(fresh, self);
            return true;
        }

        /// <summary>Records the manifest version in system/patch.ver.</summary>
        private void WritePatchVer() {
            string sys = Local("system");
            Directory.CreateDirectory(sys);
            File.WriteAllText(Path.Combine(sys, "patch.ver"), Manifest.Version.ToString());
        }

        /// <summary>Probes the folder by writing and deleting a small file.</summary>
        public static bool CheckWritable(string dir, out string why) {
            why = null;
            try {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".l2v_write_test");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            } catch (Exception e) { why = e.Message; return false; }
        }

        /// <summary>
        /// A prefix match against Program Files, Program Files (x86) and Windows; empty folder
        /// paths are skipped so they cannot match everything.
        /// </summary>
        public static bool IsProgramFiles(string dir) {
            string full = Path.GetFullPath(dir);
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows }) {
                string p = Environment.GetFolderPath(f);
                if (p.Length > 0 && full.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses between the Program Files explanation and a generic message that quotes the
        /// probe's error.
        /// </summary>
        public static string WriteMessage(string dir, string why) {
            if (IsProgramFiles(dir)) return "The game folder is inside Program Files / Windows, where Windows " +
                "blocks changes. Move the game to e.g. C:\\Games\\MibeVio (an antivirus or Controlled folder access can also block it).";
            return "The launcher cannot write to " + dir + " (" + why + "). Check that your antivirus / Controlled folder access allows MibeVio.exe.";
        }

        /// <summary>A live l2.exe inside the folder: file changes are off the table until it is closed.</summary>
        public static bool GameIsRunning(string root) {
            try {
                string prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                foreach (Process p in Process.GetProcessesByName("l2")) {
                    using (p) {
                        try {
                            // MainModule throws for processes this user cannot inspect; those are
                            // ignored rather than treated as running.
                            string path = p.MainModule.FileName;
                            if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                        } catch (Exception) { }
                    }
                }
            } catch (Exception) { }
            return false;
        }

        /// <summary>Fetches and parses the manifest only (patch ver display without downloading files).</summary>
        public static Manifest QuickManifest(out string failure) {
            byte[] manifest; string sig, src;
            if (!FetchManifest(out manifest, out sig, out src, out failure)) {
                if (failure == "signature") failure = "The update list failed its signature check. Try again in a few minutes.";
                return null;
            }
            try { return Manifest.Parse(manifest); } catch (Exception e) { failure = "The update list is not readable: " + e.Message; return null; }
        }

        /// <summary>
        /// Manifest paths use forward slashes and are converted to the local separator before
        /// combining with Root.
        /// </summary>
        private string Local(string rel) { return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Sets Error, logs it and returns Failed, letting callers write return Fail(...) in one
        /// step.
        /// </summary>
        private UpdateResult Fail(string reason) { Error = reason; Log.Write("FAILED: " + reason); return UpdateResult.Failed; }

        /// <summary>An update is needed but the open game blocks it.</summary>
        private UpdateResult GameRunningFail() {
            // GameRunning tells the caller this failure is cleared by closing the game rather than
            // by fixing a network or disk problem.
            GameRunning = true;
            return Fail("An update is ready. Close every game window started from this folder, then press RETRY.");
        }

        /// <summary>
        /// Status handlers are raised on the thread calling Run.
        /// </summary>
        private void Say(string s) { Log.Write(s); if (Status != null) Status(s); }
        private void Report(bool scanning, long done, long total, int i, int n, string file, double bps) {
            if (Progress != null) Progress(scanning, done, total, i, n, file, bps);
        }

        /// <summary>
        /// Best effort: any error while deleting is ignored, since callers use it only to clear
        /// leftovers.
        /// </summary>
        internal static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { } }

        /// <summary>
        /// Lowercase two-digit hex per byte, e.g. bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        internal static string Hex(byte[] b) { StringBuilder s = new StringBuilder(b.Length * 2); foreach (byte v in b) s.Append(v.ToString("x2")); return s.ToString(); }

        // Reports the running count of bytes read through it.
        private sealed class CountingStream : Stream {
            private readonly Stream inner;
            private readonly Got got; private long count;
            public CountingStream(Stream inner, Got got) { this.inner = inner; this.got = got; }
            public override int Read(byte[] buffer, int offset, int len) { int n = inner.Read(buffer, offset, len); count += n; got(count); return n; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return count; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Progress callback passed to Fetch; the count includes bytes resumed from an existing
        /// part file.
        /// </summary>
        private delegate void Got(long bytes); // raw bytes received so far
    }
}
