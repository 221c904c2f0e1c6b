/*
 * Edits two launcher switches plus the game's window size and full-screen flag. The constructor
 * reads the current values from Settings and GameOptions. Save writes the switches through
 * Settings.Save, then the video keys through GameOptions.SetVideo, and closes with OK. If either
 * write throws, the message stays on the problem line and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RenleTec
{
    // The launcher's own settings (mibevio.ini) and the game's window (system\Option.ini).
    internal sealed class SettingsForm : ChromeForm
    {
        /// <summary>
        /// Each entry is "W x H" with single spaces, the same shape built for the current size
        /// below, so plain string comparison finds a match.
        /// </summary>
        static readonly string[] Sizes = { "1024 x 768", "1280 x 720", "1280 x 1024", "1366 x 768", "1600 x 900", "1920 x 1080", "2560 x 1440" };
        readonly string root;
        readonly FlatCheck autoSave = new FlatCheck(), closeOnPlay = new FlatCheck(), fullScreen = new FlatCheck();
        readonly DarkCombo windowSize = new DarkCombo();
        readonly Label problemLine = new Label();

        public SettingsForm(string root)
        {
            this.root = root;
            Text = "Settings";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 340);
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;
            AddTitle("SETTINGS");
            AddCaptionButtons(false, delegate { OnEscape(); });

            autoSave.Text = "Save the accounts I log in with in the game";
            autoSave.Bounds = new Rectangle(20, 62, 480, 24);
            autoSave.Checked = Settings.AutoSaveAccounts;
            Controls.Add(autoSave);
            closeOnPlay.Text = "Close the launcher when the game starts";
            closeOnPlay.Bounds = new Rectangle(20, 94, 480, 24);
            closeOnPlay.Checked = Settings.CloseOnPlay;
            Controls.Add(closeOnPlay);

            Controls.Add(new Label { Text = "Game window size", Bounds = new Rectangle(20, 140, 200, 20), ForeColor = Theme.Muted, BackColor = Color.Transparent });
            // Falls back to 1280 x 720 when the game's options lack either value.
            string current = GameOptions.Get(root, "GamePlayViewportX", "1280") + " x " + GameOptions.Get(root, "GamePlayViewportY", "720");
            windowSize.Items.AddRange(Sizes);
            // A size not in the list, such as "1440 x 900", is put first so the combo can still
            // show it.
            if (!windowSize.Items.Contains(current)) windowSize.Items.Insert(0, current);
            windowSize.SelectedItem = current;
            windowSize.Bounds = new Rectangle(20, 164, 220, 28);
            Controls.Add(windowSize);
            fullScreen.Text = "Start the game in full screen";
            fullScreen.Bounds = new Rectangle(20, 204, 480, 24);
            // Any casing of "true" ticks the box; any other value, or none, leaves it clear.
            fullScreen.Checked = string.Equals(GameOptions.Get(root, "StartupFullScreen", "false"), "true", StringComparison.OrdinalIgnoreCase);
            Controls.Add(fullScreen);

            problemLine.Bounds = new Rectangle(20, 236, 480, 34); problemLine.ForeColor = Theme.Red; problemLine.BackColor = Color.Transparent;
            Controls.Add(problemLine);

            FlatButton cancel = new FlatButton(); cancel.Text = "Cancel"; cancel.Bounds = new Rectangle(230, 286, 120, 38);
            cancel.Click += delegate { OnEscape(); };
            Controls.Add(cancel);
            FlatButton save = new FlatButton(); save.Text = "SAVE"; save.Primary = true; save.Bounds = new Rectangle(360, 280, 140, 46);
            save.Click += delegate { Save(); };
            Controls.Add(save);
        }

        protected override void OnEscape() { DialogResult = DialogResult.Cancel; Close(); }

        void Save()
        {
            try
            {
                Settings.AutoSaveAccounts = autoSave.Checked;
                Settings.CloseOnPlay = closeOnPlay.Checked;
                // The launcher settings are written first, so if the game's options then fail to
                // save, the two switches are already stored.
                Settings.Save();
                // "1280 x 720" splits into "1280 " and " 720", which are trimmed below.
                string[] size = windowSize.SelectedItem.Split('x');
                Dictionary<string, string> video = new Dictionary<string, string>();
                video["GamePlayViewportX"] = size[0].Trim();
                video["GamePlayViewportY"] = size[1].Trim();
                video["StartupFullScreen"] = fullScreen.Checked ? "true" : "false";
                GameOptions.SetVideo(root, video);
                Log.Write("Game window set to " + windowSize.SelectedItem + (fullScreen.Checked ? ", full screen" : ""));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The message goes on the problem line and the dialog does not close, so the
                // player can fix the folder and press SAVE again.
                problemLine.Text = "The settings could not be saved: " + ex.Message + " Check that the game folder can be written and try again.";
                Log.Write("Settings not saved: " + ex.Message);
            }
        }
    }
}
