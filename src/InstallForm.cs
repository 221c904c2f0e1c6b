/*
 * Walks a first-time user through picking an install folder, checks that it can be used, and
 * prepares it for the launcher. Once the window is shown, `LoadManifest` fetches the file list on
 * a background thread and turns the summed sizes into `needed`. After that, `Recheck` revalidates
 * the typed folder on every edit and enables INSTALL only when `Validate` finds no problem.
 * `Install` validates again and checks write access, then copies the running exe unless it already
 * sits in that folder. It writes the marker, optionally makes a desktop shortcut, and hands
 * `Target` and `SameFolder` back to the caller with `DialogResult.OK`.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RenleTec
{
    // First run: confirms the install folder and copies the exe into it.
    internal sealed class InstallForm : ChromeForm
    {
        /// <summary>
        /// Name of the marker file that `Install` writes with a round-trip UTC timestamp; its
        /// presence lets `IsOkToUse` accept a folder that is not empty.
        /// </summary>
        public const string Marker = "MibeVio.install";

        // Suggested folder: C:\Games is not owned by any special Windows account, so the
        // launcher can update there without administrator (Updater.CheckWritable explains)
        public const string DefaultFolder = @"C:\Games\MibeVio";
        /// <summary>
        /// `self` is the path of the running exe and `selfDir` its folder; both feed the in-place
        /// checks in `IsOkToUse` and `Install`.
        /// </summary>
        readonly string self, selfDir;
        readonly TextBox folder = new TextBox();
        readonly Label spaceLine = new Label(), problemLine = new Label();
        readonly FlatCheck shortcut = new FlatCheck();
        readonly FlatButton installButton = new FlatButton();
        /// <summary>
        /// Bytes the install needs, zero until a manifest loads; `manifestOk` gates both `Recheck`
        /// and `Install` on it.
        /// </summary>
        long needed;
        bool manifestOk;
        /// <summary>
        /// Results for the caller, filled in only by a successful `Install` just before the form
        /// closes with OK.
        /// </summary>
        public string Target;
        public bool SameFolder;

        public InstallForm(string self)
        {
            this.self = self;
            selfDir = Path.GetDirectoryName(self);
            Text = "Install mibevio.com";
            ClientSize = new Size(640, 360);
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;
            AddTitle("INSTALL MIBEVIO.COM");
            AddCaptionButtons(false, delegate { DialogResult = DialogResult.Cancel; Close(); });

            Controls.Add(Make("mibevio.com downloads the whole game (about 3.6 GB to download, 7.6 GB on disk) and keeps it up to date.",
                20, 58, 600, 40, Theme.Body, Theme.Text));
            Controls.Add(Make("Install into this folder:", 20, 108, 400, 20, Theme.Body, Theme.Muted));

            folder.Bounds = new Rectangle(20, 132, 500, 26);
            folder.Text = DefaultFolder;
            folder.BackColor = Color.FromArgb(12, 32, 36);
            folder.ForeColor = Theme.Text;
            folder.BorderStyle = BorderStyle.FixedSingle;
            folder.Font = Theme.Body;
            // Every keystroke reruns the full validation, including the drive and free-space
            // queries.
            folder.TextChanged += delegate { Recheck(); };
            Controls.Add(folder);

            FlatButton browse = new FlatButton(); browse.Text = "Browse"; browse.Bounds = new Rectangle(530, 130, 90, 30);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Pick or create the folder for the game (not inside Program Files).";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            Controls.Add(browse);

            spaceLine.Bounds = new Rectangle(20, 168, 600, 20); spaceLine.ForeColor = Theme.Muted; spaceLine.BackColor = Color.Transparent;
            Controls.Add(spaceLine);
            problemLine.Bounds = new Rectangle(20, 192, 600, 56); problemLine.ForeColor = Theme.Red; problemLine.BackColor = Color.Transparent;
            Controls.Add(problemLine);

            shortcut.Text = "Create a desktop shortcut";
            shortcut.Bounds = new Rectangle(20, 262, 300, 24);
            shortcut.Checked = true;
            Controls.Add(shortcut);

            FlatButton cancel = new FlatButton(); cancel.Text = "Cancel"; cancel.Bounds = new Rectangle(330, 306, 130, 40);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            installButton.Text = "INSTALL"; installButton.Primary = true; installButton.Bounds = new Rectangle(470, 300, 150, 52); installButton.Font = Theme.Play;
            installButton.Click += delegate { Install(); };
            Controls.Add(installButton);

            // Waiting for `Shown` means the window handle exists before the worker thread calls
            // `BeginInvoke`.
            Shown += delegate { LoadManifest(); };
        }

        static Label Make(string text, int x, int y, int w, int h, Font font, Color color)
        {
            return new Label { Text = text, Bounds = new Rectangle(x, y, w, h), Font = font, ForeColor = color, BackColor = Color.Transparent };
        }

        protected override void OnEscape() { DialogResult = DialogResult.Cancel; Close(); }

        // the game size comes from the file list; the install is refused until it is known
        void LoadManifest()
        {
            spaceLine.Text = "Checking the download size...";
            installButton.Enabled = false;
            // The fetch runs off the UI thread so the window stays responsive; as a background
            // thread it does not keep the process alive after the form closes.
            new Thread(delegate()
            {
                string failure;
                Manifest manifest = Updater.QuickManifest(out failure);
                // The result is applied on the UI thread; the empty catch drops it if the form was
                // closed and its handle is gone before the fetch finished.
                try { BeginInvoke((MethodInvoker)delegate
                {
                    if (manifest == null)
                    {
                        manifestOk = false;
                        problemLine.Text = failure;
                        // While `manifestOk` is false, pressing this button makes `Install` call
                        // `LoadManifest` again instead of installing.
                        installButton.Text = "RETRY";
                        installButton.Enabled = true;
                        spaceLine.Text = "";
                        return;
                    }
                    long total = 0;
                    foreach (ManifestFile f in manifest.Files) total += f.Size;
                    // The 400 MiB is 419,430,400 bytes; for files totalling 7.6 GiB, `needed`
                    // shows as "8.0 GB".
                    needed = total + 400L * 1024 * 1024; // spare room for the .new files and the backups
                    manifestOk = true;
                    installButton.Text = "INSTALL";
                    Recheck();
                }); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Recheck()
        {
            // Until the size is known the button stays disabled from `LoadManifest`, so validation
            // is skipped.
            if (!manifestOk) return;
            string dir = folder.Text.Trim();
            string reason = Validate(dir);
            problemLine.Text = reason ?? "";
            installButton.Enabled = reason == null;
            // The space line is only informational: any failure reading the drive falls back to
            // showing just the requirement.
            try
            {
                string root = Path.GetPathRoot(dir);
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                {
                    long free = new DriveInfo(root).AvailableFreeSpace;
                    spaceLine.Text = "Needs " + Gb(needed) + " on disk. Free on " + root + " " + Gb(free) + ".";
                }
                else spaceLine.Text = "Needs " + Gb(needed) + " on disk.";
            }
            catch (Exception) { spaceLine.Text = "Needs " + Gb(needed) + " on disk."; }
        }

        /// <summary>
        /// Returns null when the folder is usable, otherwise the message to show. The checks run in
        /// order and the first failure wins; errors from the drive and folder checks become a
        /// message instead of escaping.
        /// </summary>
        string Validate(string dir)
        {
            if (dir.Length == 0) return "Pick a folder.";
            string full;
            try { full = Path.GetFullPath(dir); }
            catch (Exception) { return "That is not a valid folder path."; }
            // Refuses relative input such as "Games", which `GetFullPath` would resolve against
            // the current directory. Also refuses a bare drive such as "C:\", whose path root
            // equals the full path.
            if (!Path.IsPathRooted(dir) || Path.GetPathRoot(full) == full)
                return "Pick a folder, for example C:\\Games\\MibeVio.";
            if (Updater.IsProgramFiles(full))
                return "Not inside Program Files or Windows: Windows blocks game updates there. Use e.g. C:\\Games\\MibeVio.";
            // Matches Temp only as a whole path segment, so "...\Local\Temp\Game" and "D:\Temp"
            // are refused, but "C:\Temporary" is not.
            if (full.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) >= 0 || full.EndsWith("\\Temp", StringComparison.OrdinalIgnoreCase))
                return "Not inside a Temp folder: Windows cleans it. Pick another folder.";
            try
            {
                string root = Path.GetPathRoot(full);
                if (!Directory.Exists(root)) return "The drive " + root + " does not exist.";
                DriveInfo drive = new DriveInfo(root);
                if (drive.AvailableFreeSpace < needed)
                    return "Not enough free space on " + root + ": needs " + Gb(needed) + ", free " + Gb(drive.AvailableFreeSpace) + ".";
                // A folder that does not exist yet passes here.
                if (Directory.Exists(full) && !IsOkToUse(full))
                    return "This folder is not empty and is not an mibevio.com install. Pick an empty folder or a new one.";
            }
            catch (Exception ex) { return "This folder cannot be used: " + ex.Message; }
            return null;
        }

        /// <summary>
        /// A folder holding the marker or `system\l2.exe` counts as an existing install. Otherwise
        /// every entry must be a launcher file, and only in the folder this copy runs from.
        /// Anywhere else any entry fails, so only an empty folder (no entries, loop skipped)
        /// passes.
        /// </summary>
        bool IsOkToUse(string dir)
        {
            if (File.Exists(Path.Combine(dir, Marker)) || File.Exists(Path.Combine(dir, @"system\l2.exe"))) return true;
            // an empty folder, or the one this copy is running in, holding only launcher files
            string path = Path.GetFullPath(dir).TrimEnd('\\');
            bool sameAsSelf = string.Equals(path, selfDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            foreach (string entry in Directory.GetFileSystemEntries(dir))
            {
                string name = Path.GetFileName(entry).ToLowerInvariant();
                // Names are lowercased first, so the comparison ignores case; the "launcher."
                // prefix admits any file starting with "launcher.".
                if (!(sameAsSelf && (name == "mibevio.exe" || name == "mibevio.ini" || name.StartsWith("launcher.") || name == "mibevio.exe.old" || name == "mibevio.exe.new")))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Binary gigabytes with one decimal: 419,430,400 bytes gives 0.390625, shown as "0.4 GB".
        /// </summary>
        static string Gb(long bytes) { return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB"; }

        void Install()
        {
            // Reached when the button reads RETRY after a failed size check.
            if (!manifestOk) { LoadManifest(); return; }
            string dir = Path.GetFullPath(folder.Text.Trim());
            // Validation is repeated because free space or the folder contents may have changed
            // since the last `Recheck`.
            string reason = Validate(dir);
            if (reason != null) { problemLine.Text = reason; return; }
            string problem;
            if (!Updater.CheckWritable(dir, out problem)) // before any file is copied
            {
                // The form stays open with the reason shown, so the user can pick another folder.
                problemLine.Text = Updater.WriteMessage(dir, problem);
                Log.Write("Install refused: " + problemLine.Text);
                return;
            }
            try
            {
                // Compared case-insensitively with trailing backslashes removed, so
                // "C:\Games\MibeVio\" matches a copy running from "C:\Games\MibeVio".
                SameFolder = string.Equals(dir.TrimEnd('\\'), selfDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                string exe = SameFolder ? self : Path.Combine(dir, "MibeVio.exe");
                // Overwrite is allowed so reinstalling over an existing install replaces its
                // MibeVio.exe; when the folder is the same, the running exe is used as is.
                if (!SameFolder) File.Copy(self, exe, true);
                // Written after the copy, so the marker appears only once the exe is in place; on
                // later runs this folder passes `IsOkToUse`.
                File.WriteAllText(Path.Combine(dir, Marker), DateTime.UtcNow.ToString("o"));
                // A failed shortcut never aborts the install, because `MakeShortcut` logs its own
                // errors.
                if (shortcut.Checked) MakeShortcut(exe, dir);
                Log.Write("Install folder " + dir + (SameFolder ? " (this folder)" : ""));
                Target = dir;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { problemLine.Text = "Could not prepare the folder: " + ex.Message; Log.Write("Install failed: " + ex.Message); }
        }

        /// <summary>
        /// Creates "mibevio.com.lnk" on the user's desktop through the WScript.Shell COM object,
        /// called by late binding via reflection. It sets the target, working folder and
        /// description, then saves; any failure is only logged.
        /// </summary>
        static void MakeShortcut(string exe, string dir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "mibevio.com.lnk");
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dir });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "mibevio.com" });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception ex) { Log.Write("Shortcut not created: " + ex.Message); }
        }
    }
}
