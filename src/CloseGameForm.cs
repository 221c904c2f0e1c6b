/*
 * Lists the game windows that GameSessions reports for one folder, one row per window with its own
 * Close button, and sizes itself to the row count. Pressing a row's Close asks GameSessions.Kill
 * to end that process and closes the dialog with OK. Result and Failed then tell the caller what
 * to show. Done, the close glyph and Escape close with Cancel and leave Result null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RenleTec
{
    // "Close game": the game windows started from this folder, each with its own Close button.
    internal sealed class CloseGameForm : ChromeForm
    {
        readonly string root;
        public string Result;    // a sentence for the status line; null when nothing was done
        /// <summary>
        /// True when GameSessions.Kill returned a problem; Result then holds that problem text
        /// instead of the success sentence.
        /// </summary>
        public bool Failed;

        public CloseGameForm(string root)
        {
            this.root = root;
            Text = "Close game";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;
            List<GameSessions.GameWindow> windows = GameSessions.ListInFolder(root);
            // Height grows 40 per row, with room for one row when none is open: three windows give
            // 62 + 120 + 70 = 252, and none gives 172.
            ClientSize = new Size(480, 62 + Math.Max(1, windows.Count) * 40 + 70);
            AddTitle("CLOSE GAME");
            AddCaptionButtons(false, delegate { OnEscape(); });

            int y = 62;
            if (windows.Count == 0)
                Controls.Add(Make("No game window from this folder is open.", 20, y + 8, 440, Theme.Muted));
            foreach (GameSessions.GameWindow w in windows)
            {
                // A missing login reads "no account" and an unknown start time reads "-"; a window
                // that is not responding gets an orange row.
                string line = (w.Login ?? "no account") + "    started " +
                    (w.Started == DateTime.MinValue ? "-" : w.Started.ToString("HH:mm")) + (w.Responding ? "" : "    not responding");
                Controls.Add(Make(line, 20, y + 8, 320, w.Responding ? Theme.Text : Theme.Orange));
                FlatButton close = new FlatButton(); close.Text = "Close"; close.Danger = true; close.Bounds = new Rectangle(360, y, 100, 34);
                // Copied out of the row so each button's handler keeps its own process id and
                // login.
                int pid = w.Pid;
                string login = w.Login;
                close.Click += delegate { Kill(pid, login); };
                Controls.Add(close);
                y += 40;
            }
            FlatButton done = new FlatButton(); done.Text = "Done"; done.Bounds = new Rectangle(340, ClientSize.Height - 56, 120, 38);
            done.Click += delegate { OnEscape(); };
            Controls.Add(done);
        }

        static Label Make(string text, int x, int y, int w, Color color)
        {
            return new Label { Text = text, Bounds = new Rectangle(x, y, w, 20), ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true, UseMnemonic = false };
        }

        protected override void OnEscape() { DialogResult = DialogResult.Cancel; Close(); }

        void Kill(int pid, string login)
        {
            string problem = GameSessions.Kill(pid, root);
            Failed = problem != null;
            Result = problem ?? "Game window" + (login != null ? " of " + login : "") + " closed.";
            // OK is returned for success and failure alike, so callers read Failed rather than the
            // dialog result.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
