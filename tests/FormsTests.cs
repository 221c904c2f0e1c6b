using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using RenleTec;
using StandIn;
using Xunit;

namespace MibeVio.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// Shows the form and waits, up to Pump's 30 seconds, until its state has left Checking and
        /// the news fetch is no longer busy, so assertions read finished results; a timeout fails
        /// the test here.
        /// </summary>
        static MainForm Open(string root, bool play)
        {
            MainForm form = new MainForm(root, play);
            form.Show();
            Assert.True(Env.Pump(() => Env.Get(form, "state").ToString() != "Checking" && !(bool)Env.Get(form, "newsBusy")));
            return form;
        }

        static string Status(MainForm form) { return ((Label)Env.Get(form, "statusLine")).Text; }

        /// <summary>
        /// Collects what the panel shows: a NewsRow's Title, any other control's Text.
        /// </summary>
        static List<string> Texts(MainForm form, string box)
        {
            List<string> texts = new List<string>();
            foreach (Control c in ((Panel)Env.Get(form, box)).Controls)
                texts.Add(c is NewsRow ? ((NewsRow)c).Title : c.Text);
            return texts;
        }

        [Fact]
        public void Install_refuses_an_empty_field_and_a_foreign_folder_then_installs_into_a_new_one()
        {
            string self = Path.Combine(Env.Temp(), "MibeVio.exe");
            File.WriteAllText(self, "launcher");
            string foreign = Env.Temp(), target = Path.Combine(Env.Temp(), "Games");
            File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
            using (InstallForm form = new InstallForm(self))
            {
                // No server runs in this test; manifestOk is set directly on the form.
                Env.Set(form, "manifestOk", true);
                TextBox folder = (TextBox)Env.Get(form, "folder");
                Label problem = (Label)Env.Get(form, "problemLine");
                Control install = (Control)Env.Get(form, "installButton");
                // The asserts right after each assignment expect the text change to update
                // problemLine and the button at once, without pumping.
                folder.Text = "";
                Assert.Equal("Pick a folder.", problem.Text);
                Assert.False(install.Enabled);
                // foreign holds notes.txt, so it counts as not empty; target, a Games folder
                // inside a fresh temp folder, does not exist yet.
                folder.Text = foreign;
                Assert.Contains("not empty", problem.Text);
                Assert.False(install.Enabled);

                folder.Text = target;
                Assert.True(install.Enabled);
                // Install is called directly rather than through the button; it is expected to
                // copy self, whose text is launcher, and write the marker file in target.
                Env.Call(form, "Install");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(target, form.Target);
                Assert.False(form.SameFolder);
                Assert.Equal("launcher", File.ReadAllText(Path.Combine(target, "MibeVio.exe")));
                Assert.True(File.Exists(Path.Combine(target, InstallForm.Marker)));
            }
        }

        [Fact]
        public void News_and_status_show_the_site_and_say_when_it_cannot_be_reached()
        {
            // Nothing is expected to listen on port 9 of localhost, so every request the form
            // makes fails.
            Settings.Site = "http://localhost:9";
            Settings.PatchBases = new List<string> { "http://localhost:9/patch/" };
            using (MainForm down = Open(Env.Temp(), false))
            {
                Assert.Contains("Can't reach the update server", Status(down));
                Assert.Contains("News are not available right now.", Texts(down, "newsBox"));
                Assert.Contains("Status not available.", Texts(down, "statusBox"));
            }
            StandInServer s = Env.Serve(Env.Game(), 2);
            try
            {
                using (MainForm form = Open(Env.Temp(), false))
                {
                    Assert.Equal("Client is up to date (v2).", Status(form));
                    Assert.Contains("Winter event: the frozen harbour opens", Texts(form, "newsBox"));
                    List<string> status = Texts(form, "statusBox");
                    Assert.Contains("Aden", status);
                    Assert.Contains("ONLINE", status);
                    Assert.Contains("MAINTENANCE", status);
                    Assert.Equal(3, Env.Get(form, "maxWindows"));
                }
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Background_check_announces_a_newer_patch_without_applying_it()
        {
            string game = Env.Game();
            StandInServer s = Env.Serve(game, 1);
            int port = new Uri(s.Url).Port;
            try
            {
                using (MainForm form = Open(Env.Temp(), false))
                {
                    // The form stays open while the server restarts on the same port with v2, so
                    // its settings still reach it; s now names the new server, the one finally
                    // stops.
                    s.Stop();
                    s = Env.Serve(game, 2, port);
                    // A check run on its own is expected only to announce v2 and leave the install
                    // as it is.
                    Env.Call(form, "CheckForUpdateAsync");
                    Assert.True(Env.Pump(() => Status(form) == "An update is available (v2)."));
                    Assert.Contains("Press Refresh", ((Control)Env.Get(form, "noticeLine")).Text);
                }
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Play_starts_one_window_per_account_and_refuses_more_than_the_limit()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                using (MainForm form = Open(root, false))
                {
                    string log = Path.Combine(root, "system", "l2.log");
                    // Four accounts against a limit of 3 windows: the message asks to untick 4 - 3
                    // = 1 account, and no game starts, so no l2.log appears.
                    Env.Call(form, "Play", new List<string> { "a", "b", "c", "d" });
                    Assert.Equal("Your PC can open 3 game windows. Untick 1 account.", Status(form));
                    Assert.False(File.Exists(log));

                    Env.Call(form, "Play", new List<string> { "hero", "guard" });
                    Assert.True(Env.Pump(() => Status(form) == "2 game windows started."));
                    string started = File.ReadAllText(log);
                    Assert.Contains("pipe=" + GameSessions.PipeName + "\naccount=hero\n", started);
                    Assert.Contains("account=guard\n", started);
                    Assert.False(File.Exists(Path.Combine(root, "system", "launch.tok")));
                }
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Closed_while_a_game_runs_the_launcher_waits_in_the_tray_comes_back_whole_and_quits_after_the_game()
        {
            StandInServer s = Env.Serve(Env.Game(), 1);
            Environment.SetEnvironmentVariable("L2_STANDIN_SECONDS", "10");
            try
            {
                Accounts.Load();
                Assert.Null(Accounts.Add("hero", "sunrise1", "").Error);
                using (MainForm form = Open(Env.Temp(), false))
                {
                    // Play with no list uses the saved accounts; hero was just added and is
                    // ticked.
                    Env.Call(form, "Play");
                    Assert.True(Env.Pump(() => Status(form) == "Game started."));
                    form.Close();
                    // Closed with a game running, the form stays in the tray: inTray still holds
                    // after 2 seconds, so Pump returns false.
                    Assert.False(Env.Pump(() => !(bool)Env.Get(form, "inTray"), 2));
                    Assert.False(Env.Viewable(form));

                    // Back through the tray menu's own item; the player clicks where hero's row shows, which unticks it.
                    foreach (ToolStripItem item in ((NotifyIcon)Env.Get(form, "tray")).ContextMenuStrip.Items)
                        if (item.Text == "Open launcher") item.PerformClick();
                    Assert.True(Env.Pump(() => Env.Viewable(form)));
                    Panel list = (Panel)Env.Get(form, "accountList");
                    // The X click lands on the first row, hero's, and is expected to untick it in
                    // Accounts.
                    Env.Click(list, list.Controls[0].Bounds);
                    Assert.True(Env.Pump(() => !Accounts.Find("hero").Ticked, 5));

                    // Closed again, the form goes to the tray and disposes itself once the
                    // 10-second game exits, within Pump's 30 seconds.
                    form.Close();
                    Assert.True((bool)Env.Get(form, "inTray"));
                    Assert.True(Env.Pump(() => form.IsDisposed));
                }
            }
            finally
            {
                Accounts.Remove("hero");
                Environment.SetEnvironmentVariable("L2_STANDIN_SECONDS", "3");
                s.Stop();
            }
        }

        [Fact]
        public void Started_with_play_the_launcher_updates_then_starts_the_game()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                // With play set on an empty root, the form is expected to install v1 first and
                // then start the game; the form is disposed before the log is read.
                using (MainForm form = Open(root, true))
                    Assert.True(Env.Pump(() => Status(form) == "Game started."));
                Assert.Contains("pipe=" + GameSessions.PipeName, File.ReadAllText(Path.Combine(root, "system", "l2.log")));
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Settings_dialog_writes_both_files_on_save_and_nothing_on_cancel()
        {
            string root = Env.Game();
            string options = Path.Combine(root, "system", "Option.ini");
            try
            {
                // The site's trailing slash is dropped, each space-separated patch base gets one,
                // autosave=0 turns auto-saving off, and with no line for it CloseOnPlay stays
                // false.
                File.WriteAllText(Settings.FilePath, "site=http://localhost:1/\npatch=http://localhost:1/a http://localhost:2/b/\nautosave=0\n");
                Settings.Load();
                Assert.Equal("http://localhost:1", Settings.Site);
                Assert.Equal(new[] { "http://localhost:1/a/", "http://localhost:2/b/" }, Settings.PatchBases.ToArray());
                Assert.False(Settings.AutoSaveAccounts);
                Assert.False(Settings.CloseOnPlay);

                using (SettingsForm cancelled = new SettingsForm(root))
                {
                    ((FlatCheck)Env.Get(cancelled, "closeOnPlay")).Checked = true;
                    // Escape closes the dialog without saving, so the reloaded file still has
                    // CloseOnPlay false.
                    Env.Call(cancelled, "OnEscape");
                }
                Settings.Load();
                Assert.False(Settings.CloseOnPlay);

                using (SettingsForm form = new SettingsForm(root))
                {
                    DarkCombo size = (DarkCombo)Env.Get(form, "windowSize");
                    Assert.Equal("1280 x 720", size.SelectedItem);
                    ((FlatCheck)Env.Get(form, "closeOnPlay")).Checked = true;
                    ((FlatCheck)Env.Get(form, "fullScreen")).Checked = true;
                    // ShowDialog blocks in its own message loop, so the clicks run from Shown,
                    // inside that loop; the drop-down's list box sits in the first item of the
                    // private open drop-down.
                    form.Shown += delegate
                    {
                        // As the player does, once the dialog shows: the box, a row of its list, then SAVE, whose click the dialog's own loop takes.
                        Assert.True(Env.Pump(() => Env.Viewable(form)));
                        Env.Click(size, size.ClientRectangle);
                        Assert.True(Env.Pump(() => Env.Get(size, "open") != null));
                        ListBox rows = (ListBox)((ToolStripControlHost)((ToolStripDropDown)Env.Get(size, "open")).Items[0]).Control;
                        Env.Click(rows, rows.GetItemRectangle(rows.Items.IndexOf("1920 x 1080")));
                        Assert.True(Env.Pump(() => Env.Get(size, "open") == null && size.SelectedItem == "1920 x 1080"));
                        foreach (Control c in form.Controls)
                            if (c.Text == "SAVE") Env.Click(c, c.ClientRectangle);
                    };
                    // The SAVE click is expected to close the dialog with OK after writing both
                    // files.
                    Assert.Equal(DialogResult.OK, form.ShowDialog());
                }
                Settings.Load();
                Assert.True(Settings.CloseOnPlay);
                // Saving keeps what the dialog did not touch: autosave stays off and both patch
                // bases stay as loaded.
                Assert.False(Settings.AutoSaveAccounts);
                Assert.Equal(new[] { "http://localhost:1/a/", "http://localhost:2/b/" }, Settings.PatchBases.ToArray());
                // Option.ini gets the new viewport and full-screen keys under [Video], while the
                // [Sound] section stays as it was.
                Assert.Equal(new[] { "[Video]", "GamePlayViewportX=1920", "GamePlayViewportY=1080", "StartupFullScreen=true", "", "[Sound]", "Volume=80" },
                    File.ReadAllLines(options));

                File.Delete(Settings.FilePath);
                File.Delete(options);
                // With both files gone, Load falls back to PublicSite, its /patch/ base and
                // auto-saving on.
                Settings.Load();
                Assert.Equal(Settings.PublicSite, Settings.Site);
                Assert.Equal(new[] { Settings.PublicSite + "/patch/" }, Settings.PatchBases.ToArray());
                Assert.True(Settings.AutoSaveAccounts);
                // SetVideo on a missing Option.ini writes a file holding only the [Video] section
                // and the given key.
                GameOptions.SetVideo(root, new Dictionary<string, string> { { "StartupFullScreen", "false" } });
                Assert.Equal(new[] { "[Video]", "StartupFullScreen=false" }, File.ReadAllLines(options));
            }
            finally
            {
                // Deleting the settings file and reloading brings the defaults back for the tests
                // that follow.
                File.Delete(Settings.FilePath);
                Settings.Load();
            }
        }

        [Fact]
        public void Add_account_dialog_checks_the_login_first_and_tells_a_wrong_password()
        {
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                Accounts.Load();
                using (AddAccountForm form = new AddAccountForm())
                {
                    // Reading Handle creates the form's window without showing it.
                    IntPtr handle = form.Handle;
                    Label problem = (Label)Env.Get(form, "problemLine");
                    ((FlatText)Env.Get(form, "login")).Text = "no such login!";
                    // A login with spaces and ! fails the local check, so the message is there at
                    // once, with no server answer to wait for.
                    Env.Call(form, "Save");
                    Assert.Equal("Enter your login: up to 14 letters, digits or _.", problem.Text);

                    ((FlatText)Env.Get(form, "login")).Text = "hero";
                    ((FlatText)Env.Get(form, "password")).Text = "wrong";
                    Env.Call(form, "Save");
                    Assert.True(Env.Pump(() => problem.Text.StartsWith("The login or the password is wrong.")));

                    ((FlatText)Env.Get(form, "password")).Text = "sunrise1";
                    Env.Call(form, "Save");
                    // With the right password the dialog closes itself with OK and names the saved
                    // login; hero is removed afterwards so later tests start without it.
                    Assert.True(Env.Pump(() => form.DialogResult == DialogResult.OK));
                    Assert.Equal("hero", form.Saved);
                }
                Accounts.Remove("hero");
            }
            finally { s.Stop(); }
        }
    }
}
