/*
 * Runs the launcher's main window. On first show it starts an update pass on a background Updater,
 * loads news and server status from the site, and starts timers for the news refresh, game-window
 * tracking and a quiet update check. Updater callbacks and worker threads hand their results back
 * through Ui, which marshals them onto the UI thread, and SetState then decides which buttons
 * work. PLAY writes a ticket file for each window and starts one game process per ticked account,
 * within a window limit the server can send. While game windows run, the form can hide in the
 * tray, and a named event lets a second launcher copy bring it forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenleTec
{
    // Main launcher window: news, server status, saved accounts, update
    // progress and the play button.
    internal sealed class MainForm : ChromeForm
    {
        /// <summary>
        /// Checking and Updating lock PLAY and Ready allows it. Error and Paused turn PLAY into
        /// RETRY and RESUME, and both of those start a fresh update pass (see SetState and Play).
        /// </summary>
        enum State { Checking, Updating, Paused, Ready, Error }
        /// <summary>
        /// The layout numbers are pixels for a client area this wide; K scales everything from it.
        /// </summary>
        private const int DesignWidth = 1120;

        /// <summary>
        /// The game install folder. Every game path, such as the system subfolder, the launch
        /// ticket and patch.ver, is built from it.
        /// </summary>
        private readonly string root;
        private bool autoPlay;   // started with --play: update, then start the game

        /// <summary>
        /// Only SetState writes this. Other code reads it to refuse actions that would overlap an
        /// update or a launch.
        /// </summary>
        private State state;
        /// <summary>
        /// Replaced by each StartUpdate. Its Manifest stays readable after Finished and supplies
        /// the version used by PLAY, tickets and the update check.
        /// </summary>
        private Updater updater;
        /// <summary>
        /// Set to true only by Pause, so Finished can tell a player's pause from the cancel issued
        /// while the form closes.
        /// </summary>
        private bool pauseRequested;
        /// <summary>
        /// Keeps RegisterTicket to one background send at a time. It is cleared on the UI thread
        /// when the send returns.
        /// </summary>
        private bool ticketBusy;

        private readonly Label statusLine = new Label();
        private readonly Banner noticeLine = new Banner();
        private readonly ProgressStrip progress = new ProgressStrip();
        private readonly Label progressInfo = new Label();
        private readonly Label playHint = new Label();
        private readonly FlatButton playButton = new FlatButton(), repairButton = new FlatButton(), settingsButton = new FlatButton();
        private readonly FlatButton refreshButton = new FlatButton(), closeGameButton = new FlatButton();
        /// <summary>
        /// Asks the server for a newer manifest and announces it without applying it.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateCheck = new System.Windows.Forms.Timer();
        private bool updateCheckBusy;
        /// <summary>
        /// The highest patch and launcher versions already announced, so each newer version is
        /// shown once per session.
        /// </summary>
        private int notifiedPatch, notifiedLauncher;

        private readonly Panel newsBox = new Panel();
        private readonly Panel statusBox = new Panel();
        private readonly Label clientLine = new Label();
        private readonly Label checkedLine = new Label();
        /// <summary>
        /// Mirrors the update state onto the taskbar button through UpdateTaskbar.
        /// </summary>
        private readonly TaskbarProgress taskbar = new TaskbarProgress();
        /// <summary>
        /// Reloads news and status every minute while the window is not minimised.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer();

        /// <summary>
        /// Ratio of the current client width to the design width.
        /// </summary>
        private float K { get { return ClientSize.Width / (float)DesignWidth; } }
        /// <summary>
        /// Example: at the design width K is 1.0 and the rectangle comes back unchanged. At 1400
        /// wide K is 1.25, so R(14, 232, 240, 20) becomes (18, 290, 300, 25), because Math.Round
        /// sends 17.5 to the even 18.
        /// </summary>
        private Rectangle R(int x, int y, int w, int h)
        {
            var k = K;
            return new Rectangle((int)Math.Round(x * k), (int)Math.Round(y * k),
                                 (int)Math.Round(w * k), (int)Math.Round(h * k));
        }

        public MainForm(string root, bool autoPlay)
        {
            this.root = root;
            this.autoPlay = autoPlay;
            Text = "mibevio.com";
            ClientSize = new Size(DesignWidth, 560);
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;

            // Saved accounts must be loaded before BuildAccounts lists them.
            Accounts.Load();
            BuildTitleBar();
            BuildPanels();
            BuildAccounts();
            // The handler goes through Ui, so a Changed event raised on any thread rebuilds the
            // list on the UI thread.
            Accounts.Changed += delegate { Ui(delegate { RefreshAccounts(); }); };
            BuildBottom();
            BuildTray();
            // Started after the tray is built, since a signal can call FromTray.
            WatchShowSignal(root);

            // Network work and timers wait for Shown, so that results marshalled through Ui and
            // the taskbar calls find a window handle.
            Shown += delegate
            {
                StartUpdate(false);
                LoadNewsAsync();
                refresh.Start();
                gamesTimer.Start();
                updateCheck.Start();
            };
            updateCheck.Interval = 900000;          // 15 minutes
            updateCheck.Tick += delegate { CheckForUpdateAsync(); };
            refresh.Interval = 60000;
            // Skips the tick while a previous load is still in flight or the window is minimised.
            refresh.Tick += delegate { if (WindowState != FormWindowState.Minimized && !newsBusy) LoadNewsAsync(); };
            // A close goes through three gates in order. It hides to the tray if games need the
            // launcher, then asks before stopping a running download, then stops the timers, tray
            // icon, show-signal thread and updater.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // quitting is set by the code paths that close on purpose (tray menu, restart,
                // close-on-play, games timer), so those skip the tray detour. Only a close by the
                // user is redirected.
                if (!quitting && e.CloseReason == CloseReason.UserClosing && KeepForGames())
                {
                    e.Cancel = true;
                    ToTray();
                    return;
                }
                // Only a close by the user in the Updating state asks. Paused has already stopped
                // the download.
                if (state == State.Updating && e.CloseReason == CloseReason.UserClosing &&
                    !ThemedDialog.Confirm(this, "mibevio.com", "The download is running. It continues where it stopped the next time you start the launcher.\r\n\r\nClose now?", "Close now", "Keep downloading", true))
                {
                    e.Cancel = true;
                    return;
                }
                refresh.Stop();
                gamesTimer.Stop();
                updateCheck.Stop();
                tray.Visible = false;
                quitting = true;     // lets the show-signal thread end cleanly
                // Waking the wait lets the watcher thread see quitting and return.
                if (showSignal != null)
                    try { showSignal.Set(); } catch (Exception) { }
                // Because pauseRequested is false here, a Cancelled result that reaches Finished
                // does not switch to Paused.
                if (updater != null) updater.Cancel();
            };
        }

        /// <summary>
        /// The title-bar links sit at fixed coordinates and do not go through R.
        /// </summary>
        private void BuildTitleBar()
        {
            AddTitle("MIBEVIO.COM");
            // The caption close button goes through Close, so FormClosing's tray and download
            // checks still apply.
            AddCaptionButtons(true, delegate { Close(); });
            var website = new FlatButton();
            website.Text = "Website";
            website.Flat = true;
            website.Bounds = new Rectangle(868, 8, 80, 26);
            website.Click += delegate { OpenUrl(Settings.Site); };
            var discord = new FlatButton();
            discord.Text = "Discord";
            discord.Flat = true;
            discord.Bounds = new Rectangle(952, 8, 80, 26);
            discord.Click += delegate { OpenUrl("https://discord.gg/example-invite"); };
            Controls.Add(website);
            Controls.Add(discord);
        }

        /// <summary>
        /// Panel borders are painted by hand in the theme line colour. Each panel's first child is
        /// its header label, which ClearBelowHeader keeps at index 0.
        /// </summary>
        private void BuildPanels()
        {
            newsBox.Bounds = new Rectangle(20, 56, 500, 300);
            statusBox.Bounds = new Rectangle(536, 56, 264, 300);
            accountsBox.Bounds = new Rectangle(816, 56, 284, 300);
            foreach (Panel panel in new Panel[] { newsBox, statusBox, accountsBox })
            {
                panel.BackColor = Theme.Panel;
                panel.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (Pen p = new Pen(Theme.Line))
                        e.Graphics.DrawRectangle(p, 0, 0, ((Control)s).Width - 1, ((Control)s).Height - 1);
                };
                Controls.Add(panel);
            }
            newsBox.Controls.Add(MakeLabel("NEWS", 14, 10, 300, 22, Theme.Head, Theme.Gold));
            newsBox.Controls.Add(MakeLabel("Loading news...", 14, 44, 470, 20, Theme.Body, Theme.Muted));
            statusBox.Controls.Add(MakeLabel("SERVER STATUS", 14, 10, 236, 22, Theme.Head, Theme.Gold));
            statusBox.Controls.Add(MakeLabel("Loading...", 14, 44, 236, 20, Theme.Body, Theme.Muted));

            // Controls tagged "keep" survive ClearBelowHeader when news and status are redrawn.
            clientLine.Bounds = R(14, 232, 240, 20);
            clientLine.ForeColor = Theme.Text;
            clientLine.Font = Theme.Small;
            clientLine.AutoEllipsis = true;
            clientLine.BackColor = Color.Transparent;
            // Reads patch.ver from disk until an update pass reports the manifest version.
            clientLine.Text = ClientText(InstalledVersionText(), "");
            clientLine.Tag = "keep";
            statusBox.Controls.Add(clientLine);

            checkedLine.Bounds = R(14, 252, 240, 18);
            checkedLine.ForeColor = Theme.Muted;
            checkedLine.BackColor = Color.Transparent;
            checkedLine.Font = Theme.Small;
            checkedLine.Tag = "keep";
            statusBox.Controls.Add(checkedLine);

            LinkLabel folder = MakeLink("Game folder", 14, 274, 110, Theme.Gold);
            folder.Tag = "keep";
            folder.LinkClicked += delegate { OpenInExplorer(root, false); };
            statusBox.Controls.Add(folder);
            LinkLabel log = MakeLink("Launcher log", 134, 274, 120, Theme.Gold);
            log.Tag = "keep";
            log.LinkClicked += delegate { OpenInExplorer(Log.Path, true); };
            statusBox.Controls.Add(log);
        }

        /// <summary>
        /// Ends in SetState(Checking) so the buttons start locked. UpdateTaskbar skips that call
        /// because no handle exists yet.
        /// </summary>
        private void BuildBottom()
        {
            statusLine.Bounds = new Rectangle(20, 372, 1080, 22);
            statusLine.ForeColor = Theme.Text;
            statusLine.BackColor = Color.Transparent;
            statusLine.AutoEllipsis = true;
            Controls.Add(statusLine);
            progress.Bounds = new Rectangle(20, 398, 1080, 20);
            Controls.Add(progress);
            progressInfo.Bounds = new Rectangle(20, 422, 1080, 20);
            progressInfo.ForeColor = Theme.Muted;
            progressInfo.BackColor = Color.Transparent;
            progressInfo.Font = Theme.Small;
            Controls.Add(progressInfo);
            noticeLine.Bounds = new Rectangle(20, 446, 1080, 40);
            Controls.Add(noticeLine);

            repairButton.Text = "Repair";
            repairButton.Bounds = new Rectangle(20, 500, 110, 38);
            repairButton.Click += delegate
            {
                // While Updating, this button reads Pause and pauses instead of repairing.
                if (state == State.Updating) { Pause(); return; }
                if (state == State.Checking || state == State.Paused) return;
                // Repair mode is handed to the Updater, and the status and progress texts then say
                // Repair.
                if (ThemedDialog.Confirm(this, "Repair", "Repair checks every game file (7 GB) and downloads the broken ones. It can take a few minutes.", "Start repair", "Cancel", false))
                    StartUpdate(true);
            };
            Controls.Add(repairButton);

            settingsButton.Text = "Settings";
            settingsButton.Bounds = new Rectangle(138, 500, 110, 38);
            settingsButton.Click += delegate
            {
                using (SettingsForm form = new SettingsForm(root))
                    form.ShowDialog(this);
            };
            Controls.Add(settingsButton);

            refreshButton.Text = "Refresh";
            refreshButton.Bounds = new Rectangle(256, 500, 110, 38);
            refreshButton.Click += delegate { RefreshAll(); };
            Controls.Add(refreshButton);

            closeGameButton.Text = "Close game";
            closeGameButton.Bounds = new Rectangle(374, 500, 110, 38);
            // Shown once a launch starts a window. The games timer and CloseGame keep it in step
            // with Updater.GameIsRunning.
            closeGameButton.Visible = false;
            closeGameButton.Click += delegate { CloseGame(); };
            Controls.Add(closeGameButton);

            playHint.Bounds = new Rectangle(496, 508, 414, 22);
            playHint.TextAlign = ContentAlignment.MiddleRight;
            playHint.ForeColor = Theme.Muted;
            playHint.BackColor = Color.Transparent;
            playHint.Font = Theme.Small;
            playHint.AutoEllipsis = true;
            Controls.Add(playHint);

            playButton.Text = "PLAY";
            playButton.Font = Theme.Play;
            playButton.Bounds = new Rectangle(920, 492, 180, 52);
            playButton.Primary = true;
            playButton.Click += delegate { Play(); };
            Controls.Add(playButton);

            SetState(State.Checking, "Checking for updates...");
        }

        /// <summary>
        /// Positions go through R, so they scale with K.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, int w, int h, Font font, Color color)
        {
            return new Label { Text = text, Bounds = R(x, y, w, h), Font = font, ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true };
        }

        private LinkLabel MakeLink(string text, int x, int y, int w, Color color)
        {
            return new LinkLabel
            {
                Text = text,
                Bounds = R(x, y, w, 20),
                LinkColor = color,
                ActiveLinkColor = Theme.GoldBright,
                VisitedLinkColor = color,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
            };
        }

        /// <summary>
        /// Enter clicks the focused button when its focus cue is visible and it is enabled. News
        /// rows and links keep their own Enter handling. Otherwise Enter presses PLAY if it is
        /// enabled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return)
            {
                FlatButton focused = ActiveControl as FlatButton;
                if (focused != null && focused.FocusVisible && focused.Enabled)
                { focused.PerformClick(); return true; }
                if (ActiveControl is NewsRow || ActiveControl is LinkLabel)
                    return base.ProcessCmdKey(ref msg, keyData);
                if (playButton.Enabled) { playButton.PerformClick(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- update ----------------------------------------------------
        private void StartUpdate(bool repair)
        {
            // Clears the previous pass's notice and progress, then shows Checking, which locks
            // PLAY until Finished runs.
            noticeLine.Text = "";
            progress.Value = 0;
            progressInfo.Text = "";
            SetState(State.Checking, repair ? "Repair: checking every file..."
                : autoPlay ? "Started from l2.exe - checking for updates, the game starts by itself."
                : "Checking for updates...");
            // Each pass gets a new Updater. Its Status and Progress events fire on the worker
            // thread, so both handlers marshal through Ui.
            updater = new Updater();
            updater.Root = root;
            updater.Repair = repair;
            updater.Status += delegate(string line)
            {
                Ui(delegate { statusLine.Text = line; });
            };
            updater.Progress += OnProgress;
            // Run blocks until the pass ends, and the worker then queues Finished onto the UI
            // thread with the result.
            new Thread(delegate()
            {
                UpdateResult result = updater.Run();
                Ui(delegate { Finished(result); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Tick of the last progress repaint, which OnProgress compares against for its 10 Hz
        /// throttle.
        /// </summary>
        private long lastUi;
        private readonly Eta eta = new Eta();

        // A phase restarts its own estimate: scanning measures files checked per
        // second, downloading measures bytes per second. Short phase, no estimate.
        internal sealed class Eta
        {
            /// <summary>
            /// The last phase seen; true while scanning.
            /// </summary>
            bool phase;
            bool started;
            /// <summary>
            /// t0 marks the start of the phase; lastT and lastDone hold the last sample used for
            /// the rate.
            /// </summary>
            long t0, lastT, lastDone;
            /// <summary>
            /// Smoothed rate per second, counted in files while scanning and in bytes while
            /// downloading.
            /// </summary>
            double rate;

            /// <summary>
            /// The first call, a change of phase, or a drop in done resets the estimate and returns
            /// empty. After that a sample is taken at most once a second and blended 75/25 into
            /// rate. Example: a rate of 2,000,000 B/s and a new sample of 4,000,000 B/s give
            /// 2,500,000 B/s.
            /// </summary>
            public string Update(bool scanning, long done, long total)
            {
                long now = Environment.TickCount;
                if (!started || scanning != phase || done < lastDone)
                {
                    started = true; phase = scanning; t0 = lastT = now; lastDone = done; rate = 0;
                    return "";
                }
                long dt = now - lastT;
                if (dt >= 1000)
                {
                    double inst = (done - lastDone) * 1000.0 / dt;
                    rate = rate <= 0 ? inst : rate * 0.75 + inst * 0.25;
                    lastT = now; lastDone = done;
                }
                // No estimate appears in the first three seconds of a phase, before any rate
                // exists, or once done reaches total.
                if (now - t0 < 3000 || rate <= 0 || total <= done) return "";
                // Example: 300 MB left at 2 MB/s gives 150 s, shown as 3 min.
                double left = (total - done) / rate;
                // The text is dropped when less than five seconds remain.
                if (left < 5) return "";
                if (left > 99 * 3600) return "   calculating time left...";   // over 99 hours is noise
                return "   about " + Span(left) + " left, done at " + DateTime.Now.AddSeconds(left).ToString("HH:mm");
            }

            /// <summary>
            /// Under a minute, the time rounds to the nearest 5 s with 5 s as the floor: 37 s gives
            /// 35 s and 2 s gives 5 s. Under an hour, minutes round up: 150 s gives 3 min. Longer
            /// times split into hours plus rounded-up minutes: 3700 s gives 1 h 2 min.
            /// </summary>
            private static string Span(double secs)
            {
                if (secs < 60) return Math.Max(5, (int)Math.Round(secs / 5) * 5) + " s";
                if (secs < 3600) return (int)Math.Ceiling(secs / 60) + " min";
                int h = (int)(secs / 3600), m = (int)Math.Ceiling((secs - h * 3600) / 60);
                // Rounding up can reach 60 minutes: 7190 s gives h 1 and m 60, which is shown as 2
                // h 0 min.
                if (m == 60) { h++; m = 0; }
                return h + " h " + m + " min";
            }
        }

        /// <summary>
        /// Called by the Updater off the UI thread. The throttle runs before marshalling, so
        /// dropped calls never queue work. A call with done at or past total always passes, so the
        /// bar reaches its end.
        /// </summary>
        private void OnProgress(bool scanning, long done, long total, int i, int n, string file, double bps)
        {
            long now = Environment.TickCount;
            if (now - lastUi < 100 && done < total) return;   // taskbar + UI at 10 Hz
            lastUi = now;
	            Ui(delegate()
	            {
	                // The Eta state is touched only inside this marshalled delegate, so it lives
	                // on the UI thread.
	                string eta = this.eta.Update(scanning, done, total);
	                // Scanning keeps the Checking state. Its progress counts bytes checked, with i
	                // of n files.
	                if (scanning)
	                {
	                    statusLine.Text = (updater.Repair ? "Repair: checking game files  " : "Checking game files  ") + i + " of " + n;
	                    if (total > 0) { progress.Indeterminate = false; progress.Value = (float)done / total; }
	                    progressInfo.Text = Mb(done) + " / " + Mb(total) + eta
	                        + "   First start checks every file once - later starts take seconds.";
	                }
                else if (total > 0)
                {
                    // The first download report moves to Updating, which turns Repair into Pause
                    // and fills the taskbar bar.
                    if (state != State.Updating) SetState(State.Updating, "");
                    statusLine.Text = "Updating: " + file + "    " + i + " of " + n + " files";
                    progress.Indeterminate = false;
                    progress.Value = (float)done / total;
                    // Example: 512 MB of 2 GB at 3 MB/s reads "25%   512.0 MB / 2.0 GB   3.0
                    // MB/s", followed by the estimate.
                    progressInfo.Text = string.Format("{0:0}%   {1} / {2}   {3}/s",
                        100.0 * done / total, Mb(done), Mb(total), Mb((long)bps)) + eta;
                }
                // Runs for every report that passes the throttle, in both phases.
                UpdateTaskbar();
            });
        }

        /// <summary>
        /// Runs on the UI thread once per pass. The removed-file notice takes priority over the
        /// outdated-file one, so at most one of the two is shown. A failed ticket send can later
        /// append to it.
        /// </summary>
        private void Finished(UpdateResult result)
        {
            progress.Indeterminate = false;
            if (updater.Removed.Count > 0)
                noticeLine.Text = "Removed " + updater.Removed.Count + " unknown file(s) from the game folder (" + string.Join(", ", updater.Removed.ToArray()) + "). Add-ons and injected DLLs are not allowed. They were moved to the launcher_removed folder.";
            else if (updater.Outdated.Count > 0)
                noticeLine.Text = "Cleaned the game folder: deleted " + updater.Outdated.Count + " old game file(s) the current client no longer uses.";

            switch (result)
            {
                // The new launcher is started with --updated and keeps --play, so an auto-start
                // carries over. Setting quitting lets Close skip the tray detour.
                case UpdateResult.Restart:
                    statusLine.Text = "Launcher updated - restarting...";
                    try { Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, autoPlay ? "--updated --play" : "--updated"); }
                    catch (Exception ex) { Log.Write("Could not restart the updated launcher: " + ex.Message); MessageBox.Show("The launcher was updated. Start MibeVio.exe again.", "mibevio.com", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    quitting = true;
                    Close();
                    break;
                case UpdateResult.Cancelled:
                    // Any cancel ends auto-play, so a resumed pass will not start the game by
                    // itself.
                    autoPlay = false;
                    if (!pauseRequested) break;     // the launcher is closing itself
                    pauseRequested = false;
                    SetState(State.Paused, "Paused. Press RESUME to continue - nothing downloaded so far is lost.");
                    break;
                // Leaves PLAY as RETRY, which starts a new pass.
                case UpdateResult.Failed:
                    progress.Value = 0;
                    progressInfo.Text = "Details: " + Log.Path;
                    SetState(State.Error, updater.Error);
                    NotifyIfBackground();
                    autoPlay = false;
                    break;
                // The client is playable from the installed manifest but is marked offline, in
                // orange.
                case UpdateResult.LaunchOffline:
                    progress.Value = 1;
                    progressInfo.Text = "";
                    clientLine.Text = ClientText("v" + updater.Manifest.Version, "offline");
                    SetState(State.Ready, "Update server unreachable - playing with v" + updater.Manifest.Version + ". Updates download next time.");
                    statusLine.ForeColor = Theme.Orange;
                    // With --play the game starts at once. Otherwise the launch ticket is
                    // registered ahead of time.
                    if (AutoPlayNow()) break;
                    RegisterTicket();
                    break;
                // The up-to-date and Updated results land here. The install marker file is deleted
                // once the client is current.
                default:
                    progress.Value = 1;
                    // The downloaded count is shown only when files were actually fetched.
                    progressInfo.Text = result == UpdateResult.Updated ? updater.Downloaded + " file(s) updated." : "";
                    clientLine.Text = ClientText("v" + updater.Manifest.Version, "latest");
                    SetState(State.Ready, "Client is up to date (v" + updater.Manifest.Version + ").");
                    Updater.TryDelete(Path.Combine(root, InstallForm.Marker));
                    if (result == UpdateResult.Updated) NotifyIfBackground();
                    if (AutoPlayNow()) break;
                    RegisterTicket();
                    break;
            }
        }

        // Flashes the taskbar button when the launcher is not the active window.
        private void NotifyIfBackground()
        {
            if (Form.ActiveForm != this) UiKit.Flash(this);
        }

        /// <summary>
        /// One-shot: it clears autoPlay before calling Play, so a later pass never starts the game
        /// again. Returning true tells Finished to skip RegisterTicket, since Play sends its own
        /// ticket.
        /// </summary>
        private bool AutoPlayNow()
        {
            if (!autoPlay) return false;
            autoPlay = false;
            Log.Write("Auto start (--play)");
            Play();
            return true;
        }

        // Sends the launch ticket in the background; a failure is shown in the
        // notice line.
        private void RegisterTicket()
        {
            // Skips while a send is running or no manifest exists yet. The version is captured
            // here, so the worker never reads updater, which a new pass may replace.
            if (ticketBusy || updater == null || updater.Manifest == null) return;
            ticketBusy = true;
            int version = updater.Manifest.Version;
            new Thread(delegate()
            {
                string info;
                bool ok = Ticket.Send(version, out info);
                Log.Write("Ticket for v" + version + ": " + (ok ? "ok" : "failed (" + info + ")"));
                Ui(delegate()
                {
                    ticketBusy = false;
                    // Appends to any notice already shown instead of replacing it.
                    if (!ok)
                        noticeLine.Text = (noticeLine.Text.Length > 0 ? noticeLine.Text + "  " : "")
                            + "Could not register with the game servers (" + info + "). You may be asked to restart the launcher at login.";
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The single place that maps a state onto status colour, button texts and enablement, the
        /// play hint and the taskbar. An empty line keeps the current status text. Example: Paused
        /// gives an orange status, an enabled RESUME, and Repair and Refresh disabled.
        /// </summary>
        private void SetState(State s, string line)
        {
            state = s;
            if (line.Length > 0) statusLine.Text = line;
            statusLine.ForeColor = s == State.Error ? Theme.Red : s == State.Ready ? Theme.Green : Theme.Text;
            if (s == State.Paused) statusLine.ForeColor = Theme.Orange;
            playButton.Text = s == State.Error ? "RETRY" : s == State.Paused ? "RESUME" : "PLAY";
            playButton.Enabled = s == State.Ready || s == State.Error || s == State.Paused;
            repairButton.Text = s == State.Updating ? "Pause" : "Repair";
            repairButton.Enabled = s == State.Ready || s == State.Error || s == State.Updating;
            refreshButton.Enabled = s == State.Ready || s == State.Error;   // never two updates at once
            progress.Error = s == State.Error;
            progress.Indeterminate = s == State.Checking;
            playHint.Text = s == State.Paused ? "Download paused"
                : s == State.Updating ? "Downloading the update - PLAY unlocks when it is done"
                : s == State.Checking ? "Checking for updates - PLAY unlocks when the client is current" : "";
            playButton.Invalidate();
            UpdateTaskbar();
            // Ready recomputes the PLAY label and the window limit, which may disable PLAY again.
            if (s == State.Ready) RefreshPlayCount();
        }

        // Taskbar state carries the whole story when the window is behind the
        // game: pulsing while checking, filled while downloading, red on error.
        private void UpdateTaskbar()
        {
            // SetState also runs from the constructor, before a window handle exists.
            if (!IsHandleCreated) return;
            switch (state)
            {
                case State.Checking:
                    // Checking can carry a determinate bar once scanning reports totals, so the
                    // taskbar follows the progress strip.
                    if (progress.Indeterminate) taskbar.Set(Handle, TaskbarProgress.Indeterminate, 0);
                    else taskbar.Set(Handle, TaskbarProgress.Normal, progress.Value);
                    break;
                case State.Updating:
                    taskbar.Set(Handle, TaskbarProgress.Normal, progress.Value);
                    break;
                case State.Paused:
                    taskbar.Set(Handle, TaskbarProgress.Paused, progress.Value);
                    break;
                case State.Error:
                    // Error shows a full red bar whatever the progress.
                    taskbar.Set(Handle, TaskbarProgress.Error, 1);
                    break;
                // Ready clears the taskbar bar.
                default:
                    taskbar.Set(Handle, TaskbarProgress.None, 0);
                    break;
            }
        }

        /// <summary>
        /// Acts only while Updating. The Paused state itself is set later by Finished, when the
        /// worker reports Cancelled with pauseRequested set.
        /// </summary>
        private void Pause()
        {
            if (updater == null || state != State.Updating) return;
            pauseRequested = true;
            // Disabled so a second click cannot request the pause again while the cancel is
            // pending.
            repairButton.Enabled = false;
            statusLine.Text = "Pausing...";
            updater.Cancel();
            Log.Write("Paused by the player");
        }

        // ---- play ------------------------------------------------------
        private void Play()
        {
            // Ticked accounts, in the order Accounts.Snapshot returns them. An empty list still
            // opens one window.
            var selected = new List<string>();
            foreach (SavedAccount a in Accounts.Snapshot()) if (a.Ticked) selected.Add(a.Login);
            Play(selected);
        }

        private void Play(List<string> logins)
        {
            // RETRY and RESUME share the PLAY button, so in those states a click starts a fresh
            // update pass instead of the game.
            if (state == State.Error || state == State.Paused) { StartUpdate(false); return; }
            // starting blocks a second launch while the worker thread is still opening windows.
            if (state != State.Ready || starting) return;
            string exe = Path.Combine(root, "system", "l2.exe");
            if (!File.Exists(exe))
            {
                SetState(State.Error, "system\\l2.exe is missing. Use Repair.");
                return;
            }
            // No accounts counts as one window.
            string denied = WindowLimitProblem(exe, Math.Max(1, logins.Count));
            if (denied != null)
            {
                statusLine.Text = denied;
                statusLine.ForeColor = Theme.Orange;
                return;
            }
            starting = true;
            playButton.Enabled = false;
            repairButton.Enabled = false;
            refreshButton.Enabled = false;      // game files must not change mid-launch
            statusLine.Text = logins.Count > 1 ? "Starting " + logins.Count + " game windows..." : "Starting the game...";
            // Ready is reached only after Finished has read updater.Manifest, so updater is set
            // here.
            int version = updater.Manifest.Version;
            new Thread(delegate()
            {
                string ticketProblem;
                // A failed ticket does not stop the launch; it is reported after the windows
                // start.
                bool ticketOk = Ticket.Send(version, out ticketProblem);
                Log.Write("Ticket at PLAY for v" + version + ": " + (ticketOk ? "ok" : "failed (" + ticketProblem + ")"));
                // The client reads its launch file at start-up, so it cannot pick
                // up an account for a window it has not opened yet: one process
                // per account.
                string problem = null;
                int started = 0;
                // A null login writes a ticket with no account line, so the client opens without
                // an account.
                if (logins.Count == 0) logins.Add(null);
                foreach (string login in logins)
                {
                    // Windows start one after another. The first failure stops the rest, and
                    // started counts only the successes.
                    problem = StartGame(exe, login);
                    if (problem != null) break;
                    started++;
                }
                Log.Write("Game started (v" + version + "), " + started + " window(s)");
                Ui(delegate { Started(started, problem, ticketOk ? null : ticketProblem); });
            }) { IsBackground = true }.Start();
        }

        // Drops the login ticket and launcher state, then starts one game window.
        // Returns a message for the player, or null on success. Must be called
        // off the UI thread because it waits for the client to read its files.
        private string StartGame(string exe, string login)
        {
            // Every window shares this one ticket path, which is why the method waits for the file
            // to go before the next account overwrites it.
            string ticket = Path.Combine(root, "system", "launch.tok");
            try
            {
                // Seconds since the Unix epoch in UTC, written with invariant digits.
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The file lines are the timestamp, pipe= with the session pipe name, and account=
                // only when a login is given.
                File.WriteAllText(ticket, now.ToString(CultureInfo.InvariantCulture) + "\npipe=" + GameSessions.PipeName + (login != null ? "\naccount=" + login : "") + "\n");
                var info = new ProcessStartInfo(exe);
                info.WorkingDirectory = Path.Combine(root, "system");
                // With shell execution off, the executable starts directly, with the system folder
                // as its working directory.
                info.UseShellExecute = false;
                var process = Process.Start(info);
                // Tracked processes feed GameSessions.Running and OpenInFolder, which drive the
                // tray exit and the window limit.
                if (process != null) GameSessions.Track(process, exe, login);
                // Polls every 100 ms for up to 300 tries, about 30 seconds. The method returns
                // null whether the file vanished or the wait ran out.
                for (int i = 0; i < 300 && File.Exists(ticket); i++) Thread.Sleep(100);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from writing the ticket or starting the process becomes the
                // message shown to the player.
                return "The game did not start: " + ex.Message + " Add the game folder to your antivirus exclusions.";
            }
        }

        /// <summary>
        /// True from the PLAY click until Started runs. It blocks refresh, the update check and a
        /// second launch.
        /// </summary>
        private bool starting;

        /// <summary>
        /// Runs on the UI thread after the launch worker. No window started means Error. If some
        /// windows started before a failure, the state stays Ready and the failure text is shown.
        /// </summary>
        private void Started(int started, string problem, string ticketProblem)
        {
            starting = false;
            refreshButton.Enabled = true;
            if (started > 0) closeGameButton.Visible = true;
            if (problem != null && started == 0)
            {
                SetState(State.Error, problem);
                return;
            }
            // With close-on-play set, the launcher either hides in the tray or quits, and a ticket
            // problem is not shown in this branch.
            if (Settings.CloseOnPlay)
            {
                // Keep the launcher in the tray while game windows are open.
                if (KeepForGames())
                {
                    SetState(State.Ready, "Game started.");
                    ToTray();
                    return;
                }
                quitting = true;
                Close();
                return;
            }
            SetState(State.Ready, problem ?? (started > 1 ? started + " game windows started." : "Game started."));
            // Overwrites the notice line, unlike RegisterTicket, which appends.
            if (ticketProblem != null)
                noticeLine.Text = "Could not register with the game servers (" + ticketProblem + "). You may be asked to restart the launcher at login.";
        }

        // Re-checks the client and reloads news. Never restarts during an update
        // or a launch, never doubles a news request already in flight.
        private void RefreshAll()
        {
            // The same states that enable the Refresh button in SetState.
            if ((state != State.Ready && state != State.Error) || starting) return;
            Log.Write("Refresh by the player");
            StartUpdate(false);
            if (!newsBusy) LoadNewsAsync();
        }

        // Looks for a newer patch or launcher in the background; it is only
        // announced, never applied.
        private void CheckForUpdateAsync()
        {
            // Runs only when Ready, idle and holding a manifest, so an announcement never overlaps
            // a pass or a launch.
            if (updateCheckBusy || state != State.Ready || starting || updater == null || updater.Manifest == null) return;
            updateCheckBusy = true;
            // The installed patch version is captured for comparison when the worker returns.
            int have = updater.Manifest.Version;
            new Thread(delegate()
            {
                string info;
                Manifest m = Updater.QuickManifest(out info);
                if (m == null) Log.Write("Update check: " + info);
                Ui(delegate()
                {
                    updateCheckBusy = false;
                    // The state is checked again because a pass or launch may have begun while the
                    // request ran.
                    if (m == null || state != State.Ready) return;
                    bool patch = m.Version > have && m.Version > notifiedPatch;
                    // 19 is the fixed launcher number that ClientText also shows. A manifest
                    // launcher version above it counts as newer.
                    bool launcher = m.LauncherVersion > 19 && m.LauncherVersion > notifiedLauncher;
                    if (!patch && !launcher) return;
                    if (patch) notifiedPatch = m.Version;
                    if (launcher) notifiedLauncher = m.LauncherVersion;
                    Log.Write("Update available: patch v" + m.Version + " (have v" + have
                        + "), launcher v" + m.LauncherVersion + " (have v" + 19 + ")");
                    // A launcher-only update gets its own wording. Anything with a newer patch is
                    // announced as an update.
                    NotifyUpdate(launcher && !patch
                        ? "A new launcher (v" + m.LauncherVersion + ") is available."
                        : "An update is available (v" + m.Version + ").");
                });
            }) { IsBackground = true }.Start();
        }

        // While the launcher waits in the tray a balloon lands where the player
        // will see it; in front, the status line does.
        private void NotifyUpdate(string what)
        {
            noticeLine.Text = what + " Press Refresh to download it.";
            statusLine.Text = what;
            statusLine.ForeColor = Theme.Amber;
            if (inTray)
                tray.ShowBalloonTip(8000, "mibevio.com", what + " Open the launcher and press Refresh once your game windows are closed.", ToolTipIcon.Info);
            else
                NotifyIfBackground();
        }

        /// <summary>
        /// newsBusy is set before the thread starts and cleared in ShowNews, so the minute timer
        /// and Refresh skip while a request runs. Any download or parse error leaves data null.
        /// </summary>
        private void LoadNewsAsync()
        {
            newsBusy = true;
            new Thread(delegate()
            {
                Dictionary<string, object> data = null;
                try
                {
                    string json = Encoding.UTF8.GetString(Http.GetBytes(Settings.Site + "/api/launcher"));
                    // Anything other than a JSON object at the top level becomes null through the
                    // as cast.
                    data = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                }
                catch (Exception ex) { Log.Write("News: " + ex.Message); }
                Ui(delegate { ShowNews(data); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rebuilds both the news panel and the status panel from one response.
        /// </summary>
        private void ShowNews(Dictionary<string, object> data)
        {
            newsBusy = false;
            if (data == null && hadData) return;     // keep the last good list
            // After one good response, later failures keep the old panels. Before any good
            // response, a failure shows the not-available texts.
            hadData = hadData || data != null;
            newsBox.SuspendLayout();
            statusBox.SuspendLayout();
            // Keeps each panel's header and the "keep"-tagged client line, checked line and folder
            // links.
            ClearBelowHeader(newsBox);
            ClearBelowHeader(statusBox);
            if (data == null)
            {
                newsBox.Controls.Add(MakeLabel("News are not available right now.", 14, 44, 470, 20, Theme.Body, Theme.Muted));
                statusBox.Controls.Add(MakeLabel("Status not available.", 14, 44, 236, 20, Theme.Body, Theme.Muted));
                checkedLine.Text = "";
                newsBox.ResumeLayout();
                statusBox.ResumeLayout();
                return;
            }
            int y = 44;
            if (data.ContainsKey("news") && data["news"] is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)data["news"])
                {
                    var row = o as Dictionary<string, object>;
                    // Rows start at y 44 and step 30, so they land at 44 through 194 and at most
                    // six are shown. The loop still walks the remaining items.
                    if (row == null || y > 220) continue;   // the box holds a few lines; the rest are on the site
                    string url = Str(row, "url");
                    var item = new NewsRow();
                    item.Date = Str(row, "date");
                    item.Title = Str(row, "title");
                    item.IsNew = IsRecent(Str(row, "created"));
                    item.Bounds = R(8, y, 484, 28);
                    item.Click += delegate { OpenUrl(url); };
                    newsBox.Controls.Add(item);
                    y += 30;
                }
            }
            // An unchanged y means no news row was added.
            if (y == 44) newsBox.Controls.Add(MakeLabel("No news yet.", 14, 44, 470, 20, Theme.Body, Theme.Muted));

            LinkLabel more = MakeLink("More news", 14, 266, 200, Theme.Gold);
            more.LinkClicked += delegate { OpenUrl(Settings.Site + "/news"); };
            newsBox.Controls.Add(more);

            y = 44;
            bool anyServer = false;
            if (data.ContainsKey("servers") && data["servers"] is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)data["servers"])
                {
                    var row = o as Dictionary<string, object>;
                    // Server rows step 28 from 44, so up to seven fit before y passes 220.
                    if (row == null || y > 220) continue;
                    anyServer = true;
                    string state = Str(row, "state");
                    // "online" is green, "maintenance" and "soon" are orange, and any other value
                    // is red, shown as the raw state in upper case.
                    Color col = state == "online" ? Theme.Green : (state == "maintenance" || state == "soon") ? Theme.Orange : Theme.Red;
                    string word = state == "online" ? "ONLINE" : (state == "soon" ? "SOON" : state.ToUpperInvariant());
                    statusBox.Controls.Add(MakeLabel("●", 14, y, 18, 20, Theme.Body, col));
                    statusBox.Controls.Add(MakeLabel(Str(row, "name"), 34, y, 92, 20, Theme.Body, Theme.Text));
                    statusBox.Controls.Add(MakeLabel(word, 128, y, 62, 20, Theme.SmallBold, col));
                    string online = Str(row, "online");
                    // The player count is shown only when the server sends one.
                    if (online.Length > 0) statusBox.Controls.Add(MakeLabel(online, 190, y, 64, 20, Theme.Small, Theme.Muted));
                    y += 28;
                }
            }
            if (!anyServer) statusBox.Controls.Add(MakeLabel("No server listed.", 14, 44, 236, 20, Theme.Body, Theme.Muted));

            int limit;
            // A negative or unparsable maxWindows is ignored and the old limit stays. 0 turns the
            // limit off, because WindowLimitProblem returns null for it.
            if (data.ContainsKey("maxWindows") && int.TryParse(Str(data, "maxWindows"), out limit) && limit >= 0 && limit != maxWindows)
            {
                maxWindows = limit;       // server-side switch, no client release needed
                RefreshPlayCount();
            }
            checkedLine.Text = "Status updated " + DateTime.Now.ToString("HH:mm");
            newsBox.ResumeLayout();
            statusBox.ResumeLayout();
        }

        /// <summary>
        /// newsBusy guards against overlapping loads. hadData records that at least one response
        /// has succeeded.
        /// </summary>
        private bool newsBusy, hadData;

        /// <summary>
        /// Parses the timestamp as UTC. Posts from up to one day in the future to just under three
        /// days old count as new: 2.5 days old is new, 3 days is not. Empty or unparsable text is
        /// never new.
        /// </summary>
        private static bool IsRecent(string iso)
        {
            DateTime posted;
            if (iso.Length == 0 || !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out posted)) return false;
            double days = (DateTime.UtcNow - posted).TotalDays;
            return days >= -1 && days < 3;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift controls still to be visited. Index 0, the
        /// header, is never visited, and removed controls are disposed.
        /// </summary>
        private static void ClearBelowHeader(Panel p)
        {
            for (int i = p.Controls.Count - 1; i >= 1; i--)
            {
                Control c = p.Controls[i];
                if ("keep".Equals(c.Tag)) continue;
                p.Controls.RemoveAt(i);
                c.Dispose();
            }
        }

        /// <summary>
        /// Missing keys and JSON nulls give an empty string; other values go through
        /// Convert.ToString.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Example: ("v42", "latest") gives "Client  v42 (latest)    Launcher  v19". An empty tag
        /// drops the brackets.
        /// </summary>
        private static string ClientText(string client, string tag)
        {
            return "Client  " + client + (tag.Length > 0 ? " (" + tag + ")" : "") + "    Launcher  v" + 19;
        }

        /// <summary>
        /// A missing file or any read error gives a dash.
        /// </summary>
        private string InstalledVersionText()
        {
            try
            {
                string path = Path.Combine(root, "system", "patch.ver");
                if (File.Exists(path)) return "v" + File.ReadAllText(path).Trim();
            }
            catch (Exception) { }
            return "-";
        }

        private static void OpenUrl(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
                return;
            if (url.IndexOf('"') >= 0) return;   // would break out of the quoted argument
            try { Process.Start("explorer.exe", "\"" + url + "\""); }
            catch (Exception) { }
        }

        /// <summary>
        /// With selectFile and an existing file, Explorer opens its folder with the file
        /// highlighted. Otherwise an existing directory is opened, and a path matching neither does
        /// nothing.
        /// </summary>
        internal static void OpenInExplorer(string path, bool selectFile)
        {
            try
            {
                if (selectFile && File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Binary units, where 1 GB is 1024^3 bytes. Example: 1,610,612,736 bytes gives 1.5 GB and
        /// 5,242,880 gives 5.0 MB.
        /// </summary>
        private static string Mb(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return (bytes / (1024 * 1024 * 1024.0)).ToString("0.0") + " GB";
            return (bytes / (1024 * 1024.0)).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Runs the delegate at once on the UI thread, or queues it with BeginInvoke from other
        /// threads. A disposed form, or one with no handle, turns the call into a no-op, so worker
        /// results that arrive after closing are dropped.
        /// </summary>
        private void Ui(MethodInvoker method)
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(method);
                else method();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ---- accounts and tray -----------------------------------------
        private readonly Panel accountsBox = new Panel(), accountList = new Panel();
        /// <summary>
        /// The summary under the list: the ticked count and the window limit.
        /// </summary>
        private readonly Label accountsLine = new Label();

        /// <summary>
        /// The list panel scrolls. "Play without account" passes an empty list, which ignores the
        /// ticks and opens one window.
        /// </summary>
        private void BuildAccounts()
        {
            accountsBox.Controls.Add(MakeLabel("ACCOUNTS", 14, 10, 256, 22, Theme.Head, Theme.Gold));
            accountList.Bounds = R(4, 38, 276, 196);
            accountList.BackColor = Color.Transparent;
            accountList.AutoScroll = true;
            accountsBox.Controls.Add(accountList);
            LinkLabel add = MakeLink("+ Add account", 14, 238, 150, Theme.Gold);
            add.LinkClicked += delegate { AddAccount(); };
            accountsBox.Controls.Add(add);
            accountsLine.Bounds = R(14, 258, 256, 18);
            accountsLine.ForeColor = Theme.Muted;
            accountsLine.BackColor = Color.Transparent;
            accountsLine.Font = Theme.Small;
            accountsLine.AutoEllipsis = true;
            accountsBox.Controls.Add(accountsLine);
            LinkLabel withoutAccount = MakeLink("Play without account", 14, 276, 200, Theme.Gold);
            withoutAccount.LinkClicked += delegate { Play(new List<string>()); };   // force: no accounts at all
            accountsBox.Controls.Add(withoutAccount);
            RefreshAccounts();
        }

        /// <summary>
        /// Rebuilds every row from a snapshot and disposes the old rows, then reapplies the tick
        /// lock and the PLAY label.
        /// </summary>
        private void RefreshAccounts()
        {
            accountList.SuspendLayout();
            for (int i = accountList.Controls.Count - 1; i >= 0; i--)
            {
                Control c = accountList.Controls[i];
                accountList.Controls.RemoveAt(i);
                c.Dispose();
            }
            // With no saved accounts, only this hint is shown.
            if (Accounts.List.Count == 0)
                accountList.Controls.Add(MakeLabel("Save an account to log in without typing your password.", 10, 6, 256, 44, Theme.Body, Theme.Muted));
            int y = 0;
            foreach (SavedAccount a in Accounts.Snapshot())
            {
                // A local copy, so each row's handlers hold their own account.
                SavedAccount acc = a;
                var row = new AccountRow();
                row.Login = acc.Login;
                // DateTime.MinValue marks an account that was never used.
                row.Sub = acc.LastUsed == DateTime.MinValue ? "never used" : "last used " + When(acc.LastUsed);
                row.Checked = acc.Ticked;
                row.Bounds = R(0, y, 258, 40);
                // Each tick change is saved at once and re-checks the window limit.
                row.CheckedChanged += delegate { acc.Ticked = row.Checked; Accounts.Save(); RefreshPlayCount(); };
                row.RemoveClicked += delegate { RemoveAccount(acc.Login); };
                accountList.Controls.Add(row);
                // Rows are 40 high with a 2-pixel gap, before scaling.
                y += 42;
            }
            accountList.ResumeLayout();
            RefreshPlayCount();
        }

        /// <summary>
        /// Compares calendar days in local time. A stamp from late yesterday gives "yesterday" even
        /// if it is under 24 hours old, and future dates give "today".
        /// </summary>
        private static string When(DateTime utc)
        {
            int days = (DateTime.Today - utc.ToLocalTime().Date).Days;
            return days <= 0 ? "today" : (days == 1 ? "yesterday" : days + " days ago");
        }

        /// <summary>
        /// The tick lock, summary line and PLAY state all follow from the ticked count, the open
        /// windows and maxWindows.
        /// </summary>
        private void RefreshPlayCount()
        {
            int selected = 0;
            foreach (SavedAccount a in Accounts.Snapshot()) if (a.Ticked) selected++;
            string exe = Path.Combine(root, "system", "l2.exe");
            int open = maxWindows > 0 ? GameSessions.OpenInFolder(exe) : 0;
            // Ticking is locked once the ticked accounts fill every free window.
            bool full = maxWindows > 0 && selected + open >= maxWindows;
            // Example: with a limit of 3, 1 window open and 2 accounts ticked, full is true and
            // every row is tick-locked.
            foreach (Control c in accountList.Controls)
            {
                var row = c as AccountRow;
                if (row != null) row.TickLocked = full;
            }
            accountsLine.Text = Accounts.List.Count == 0 ? ""
                : selected == 0 ? "No account ticked: PLAY opens one window."
                : (selected == 1 ? "1 account" : selected + " accounts") + " selected" + (maxWindows > 0 ? " - your PC can open " + maxWindows : "");
            // Only in Ready and not launching, so the label and enablement set by other states are
            // left alone.
            if (state == State.Ready && !starting)
            {
                playButton.Text = selected > 1 ? "PLAY " + selected : "PLAY";
                // No ticks still counts as one window.
                string denied = WindowLimitProblem(exe, Math.Max(1, selected));
                playHint.Text = denied ?? "";
                playButton.Enabled = denied == null;
                playButton.Invalidate();
            }
        }

        /// <summary>
        /// Returns null when within the limit or when no limit is set, otherwise a message for the
        /// player. Example: a limit of 3, 2 open and 2 more gives extra 1, asking to untick 1
        /// account. With 3 open it asks to close one first.
        /// </summary>
        private string WindowLimitProblem(string exe, int more)
        {
            if (maxWindows <= 0) return null;
            int open = GameSessions.OpenInFolder(exe);
            if (open + more <= maxWindows) return null;
            string have = "Your PC can open " + maxWindows + " game window" + (maxWindows == 1 ? "" : "s");
            if (open >= maxWindows) return have + " and " + open + (open == 1 ? " is" : " are") + " open. Close one first.";
            int extra = open + more - maxWindows;
            return have + (open > 0 ? " (" + open + " open)" : "") + ". Untick " + extra + " account" + (extra == 1 ? "" : "s") + ".";
        }

        /// <summary>
        /// The list is rebuilt only when the dialog returns OK, and Saved names the saved login.
        /// </summary>
        private void AddAccount()
        {
            using (AddAccountForm form = new AddAccountForm())
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                RefreshAccounts();
                statusLine.Text = form.Saved + " saved.";
                statusLine.ForeColor = Theme.Green;
            }
        }

        /// <summary>
        /// After confirmation the removal runs on a worker, since the dialog says the key is
        /// revoked on the server too. The list and status update back on the UI thread.
        /// </summary>
        private void RemoveAccount(string login)
        {
            if (!ThemedDialog.Confirm(this, "Remove account", "Remove " + login + " from this launcher?\r\nThe key is revoked on the server too.", "Remove", "Cancel", true)) return;
            new Thread(delegate()
            {
                Accounts.Remove(login);
                Ui(delegate { RefreshAccounts(); statusLine.Text = login + " removed."; statusLine.ForeColor = Theme.Text; });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Visible only while the window is hidden in the tray.
        /// </summary>
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Every 5 seconds: quits from the tray when no game runs, refreshes the window count, and
        /// shows or hides Close game.
        /// </summary>
        private readonly System.Windows.Forms.Timer gamesTimer = new System.Windows.Forms.Timer();
        private int maxWindows;     // 0 = the server listed no figure this time
        /// <summary>
        /// inTray tells the timers and the signal that the window is hidden. quitting lets
        /// FormClosing skip the tray detour and ends the signal thread. trayTipShown limits the
        /// first-time balloon to once per run.
        /// </summary>
        private bool inTray, quitting, trayTipShown;

        /// <summary>
        /// The disabled first menu item shows the running game count, refreshed each time the menu
        /// opens.
        /// </summary>
        private void BuildTray()
        {
            tray.Text = "mibevio.com";
            if (UiKit.AppIcon != null) tray.Icon = UiKit.AppIcon;
            var menu = new ContextMenuStrip();
            var count = new ToolStripMenuItem("");
            count.Enabled = false;
            menu.Items.Add(count);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open launcher", null, delegate { FromTray(); });
            menu.Items.Add("Close game...", null, delegate { FromTray(); CloseGame(); });
            // Sets quitting so the close goes through even with games running.
            menu.Items.Add("Quit (games stay open)", null, delegate { quitting = true; Close(); });
            menu.Opening += delegate
            {
                int g = GameSessions.Running;
                count.Text = g == 1 ? "1 game window open" : g + " game windows open";
            };
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { FromTray(); };
            gamesTimer.Interval = 5000;
            gamesTimer.Tick += delegate
            {
                // Once the last game closes while the window is hidden, the launcher quits.
                if (inTray && GameSessions.Running == 0) { quitting = true; Close(); return; }
                // Picks up windows closed since the last account change.
                if (!inTray && Accounts.List.Count > 0 && maxWindows > 0) RefreshPlayCount();
                // Checked only when the window is visible, so a hidden or minimised window skips
                // the check.
                if (!inTray && WindowState != FormWindowState.Minimized)
                    closeGameButton.Visible = Updater.GameIsRunning(root);
            };
        }

        // Lets the player close running game windows.
        private void CloseGame()
        {
            // A null Result means nothing to report, and Failed picks red over green. Afterwards
            // the button and the window count are checked again.
            using (CloseGameForm form = new CloseGameForm(root))
            {
                form.ShowDialog(this);
                if (form.Result != null) { statusLine.Text = form.Result; statusLine.ForeColor = form.Failed ? Theme.Red : Theme.Green; }
            }
            closeGameButton.Visible = Updater.GameIsRunning(root);
            if (state == State.Ready && !starting) RefreshPlayCount();
        }

        // ---- second instance hands over here ---------------------------
        // A second copy of the launcher sets this named event; a background
        // thread waits for it and brings this window forward.
        private EventWaitHandle showSignal;

        /// <summary>
        /// The event name is derived from the root through Program.ShowEventName. Auto-reset means
        /// each Set wakes the wait once. If the event cannot be created, a second copy simply
        /// cannot hand over.
        /// </summary>
        private void WatchShowSignal(string root)
        {
            EventWaitHandle sig;
            try { sig = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName(root)); }
            catch (Exception ex) { Log.Write("Show signal unavailable: " + ex.Message); return; }
            showSignal = sig;
            new Thread(delegate()
            {
                while (true)
                {
                    // An error from the wait ends the thread.
                    try { sig.WaitOne(); } catch (Exception) { return; }
                    // FormClosing sets quitting before waking the wait, so the thread ends here.
                    if (quitting || IsDisposed) return;
                    Ui(delegate { BringToFront(); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Restores the window from the tray or from minimised, then activates it and asks Windows
        /// to bring it to the foreground.
        /// </summary>
        private void BringToFront()
        {
            if (inTray) FromTray();
            else if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            Program.SetForegroundWindow(Handle);
        }

        /// <summary>
        /// The launcher stays in the tray only while games run and there are saved accounts or
        /// auto-save is on. Otherwise a close or close-on-play quits.
        /// </summary>
        private bool KeepForGames()
        {
            return GameSessions.Running > 0 &&
                   (Accounts.List.Count > 0 || Settings.AutoSaveAccounts);
        }

        /// <summary>
        /// Hides the window and shows the tray icon. The explanatory balloon appears only on the
        /// first hide of a run.
        /// </summary>
        private void ToTray()
        {
            inTray = true;
            tray.Visible = true;
            WindowState = FormWindowState.Minimized;
            Hide();
            if (!trayTipShown)
            {
                trayTipShown = true;
                tray.ShowBalloonTip(5000, "mibevio.com", "The launcher waits here while you play, so the game can log you back in without typing.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Does nothing unless the window is hidden. Accounts are rebuilt on return so the window
        /// count reflects games closed in the meantime.
        /// </summary>
        private void FromTray()
        {
            if (!inTray) return;
            inTray = false;
            Show();
            WindowState = FormWindowState.Normal;
            tray.Visible = false;
            Activate();
            RefreshAccounts();
        }
    }
}
