/*
 * Collects a login, password and optional code, checks the login's shape locally, then calls
 * Accounts.Add on a background thread so the window stays responsive. The answer comes back to the
 * UI thread through BeginInvoke. On success the returned login goes into Saved and the dialog
 * closes with OK. On an error, Sentence turns the code into text on the problem line and the
 * dialog stays open. Cancel, the close glyph and Escape close with Cancel and leave Saved null.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RenleTec
{
    // "+ Add account": the site checks login, password and code and hands this device a token.
    internal sealed class AddAccountForm : ChromeForm
    {
        readonly FlatText login = new FlatText(), password = new FlatText(), code = new FlatText();
        readonly Label problemLine = new Label();
        readonly FlatButton saveButton = new FlatButton();
        /// <summary>
        /// Set only on success, from the login in the site's answer rather than from the text box.
        /// </summary>
        public string Saved;

        public AddAccountForm()
        {
            Text = "Add account";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 380);
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;
            AddTitle("ADD ACCOUNT");
            // ClientSize is set first because AddCaptionButtons places the close button from the
            // current client width.
            AddCaptionButtons(false, delegate { OnEscape(); });

            // Each field takes 64 pixels: its caption at y and its box at y + 24, so the three
            // fields end above the problem line at 254.
            AddField("Login", login, 62);
            login.MaxLength = 14;
            AddField("Password", password, 126);
            password.Password = true;
            AddField("Code (only if your account asks for one)", code, 190);

            problemLine.Bounds = new Rectangle(20, 254, 400, 52); problemLine.ForeColor = Theme.Red; problemLine.BackColor = Color.Transparent;
            Controls.Add(problemLine);

            FlatButton cancel = new FlatButton(); cancel.Text = "Cancel"; cancel.Bounds = new Rectangle(150, 326, 120, 38);
            cancel.Click += delegate { OnEscape(); };
            Controls.Add(cancel);
            saveButton.Text = "SAVE"; saveButton.Primary = true; saveButton.Bounds = new Rectangle(280, 320, 140, 46);
            saveButton.Click += delegate { Save(); };
            Controls.Add(saveButton);
        }

        void AddField(string caption, FlatText box, int y)
        {
            Controls.Add(new Label { Text = caption, Bounds = new Rectangle(20, y, 400, 20), ForeColor = Theme.Muted, BackColor = Color.Transparent });
            box.Bounds = new Rectangle(20, y + 24, 400, 30);
            Controls.Add(box);
        }

        protected override void OnEscape() { DialogResult = DialogResult.Cancel; Close(); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Return anywhere in the form presses SAVE. Every other key, Escape included, goes on
            // to ChromeForm, which sends Escape to OnEscape.
            if (keyData == Keys.Return) { saveButton.PerformClick(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void Save()
        {
            // Login and code are trimmed, but the password is taken exactly as typed, so spaces in
            // it count.
            string name = login.Text.Trim(), pass = password.Text, pin = code.Text.Trim();
            if (!Accounts.IsLogin(name))
            {
                problemLine.Text = "Enter your login: up to 14 letters, digits or _.";
                return;
            }
            // The button stays disabled while the check runs, so Return or a second click cannot
            // start a second request.
            saveButton.Enabled = false;
            problemLine.ForeColor = Theme.Muted;
            problemLine.Text = "Checking the account...";
            new Thread(delegate()
            {
                // Runs off the UI thread because it waits on the site; the answer is only used on
                // the UI thread below.
                Accounts.Answer r = Accounts.Add(name, pass, pin);
                // If the form was closed or its handle destroyed while the request ran,
                // BeginInvoke throws and the answer is dropped.
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        saveButton.Enabled = true;
                        if (r.Error == null)
                        {
                            Saved = r.Login;
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                        problemLine.ForeColor = Theme.Red;
                        problemLine.Text = Sentence(r.Error);
                    });
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Maps the error codes an answer can carry to sentences. An unknown code is shown in
        /// parentheses, so "timeout" gives "...right now (timeout). Try again in a few minutes."
        /// </summary>
        internal static string Sentence(string error)
        {
            switch (error)
            {
                case "wrong": return "The login or the password is wrong. Check both and press SAVE again.";
                case "need_code": return "This account asks for its code. Enter it in the Code field and press SAVE again.";
                case "bad_code": return "The code is wrong. Check it and press SAVE again.";
                case "too_many": return "Too many tries. Wait a few minutes, then try again.";
                case "offline": return "The site can't be reached. Check your connection and try again.";
                default: return "The site could not save the account right now (" + error + "). Try again in a few minutes.";
            }
        }
    }
}
