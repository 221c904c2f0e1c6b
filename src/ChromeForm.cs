/*
 * Turns a Form into a borderless, double-buffered window whose background comes from
 * Theme.PaintBackdrop and whose corners are rounded once a handle exists. Subclasses set
 * ClientSize, then call AddTitle and AddCaptionButtons to place the title and the top-right
 * buttons. ProcessCmdKey sends Escape to their OnEscape override. A left-button drag that starts
 * inside the top strip, on the form or on the title label, moves the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenleTec
{
    // The launcher's borderless window: Theme.PaintBackdrop paints it, its title strip moves it,
    // the caption buttons sit at the top right and Escape goes to OnEscape.
    internal class ChromeForm : Form
    {
        private const int Strip = 44;     // the title strip Theme.PaintBackdrop leaves dark
        /// <summary>
        /// Pointer position at button-down, in the coordinates of the control that was pressed.
        /// </summary>
        private Point dragFrom;
        private bool dragging;

        public ChromeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            // Only the form itself is hooked here; AddTitle hooks the title label, and other
            // controls do not start drags.
            Drag(this);
        }

        /// <summary>
        /// The base fill is not called, so the backdrop is the whole background, and children with
        /// a transparent BackColor show it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Theme.PaintBackdrop(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// Rounding needs a window handle, so it is applied here and again whenever the handle is
        /// recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UiKit.RoundCorners(Handle);
        }

        protected Label AddTitle(string text)
        {
            Label title = new Label();
            title.Text = text;
            title.Font = Theme.Title;
            title.ForeColor = Theme.GoldBright;
            title.BackColor = Color.Transparent;
            title.AutoSize = true;
            title.Location = new Point(18, 9);
            title.UseMnemonic = false;
            Drag(title);
            Controls.Add(title);
            return title;
        }

        protected void AddCaptionButtons(bool minimize, EventHandler close)
        {
            FlatButton closeButton = new FlatButton();
            closeButton.Glyph = FlatButton.Glyphs.Close;
            closeButton.Flat = true;
            closeButton.Danger = true;
            closeButton.TabStop = false;
            // Positions come from ClientSize.Width at call time, so this must run after ClientSize
            // is set; the right anchor keeps the buttons in place on later resizes. On a 440-wide
            // form the close button sits at x 396 and a minimize button at 358.
            closeButton.Bounds = new Rectangle(ClientSize.Width - 44, 6, 36, 30);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.Click += close;
            Controls.Add(closeButton);
            if (!minimize) return;
            FlatButton minimizeButton = new FlatButton();
            minimizeButton.Glyph = FlatButton.Glyphs.Minimize;
            minimizeButton.Flat = true;
            minimizeButton.TabStop = false;
            minimizeButton.Bounds = new Rectangle(ClientSize.Width - 82, 6, 36, 30);
            minimizeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(minimizeButton);
        }

        protected virtual void OnEscape() { }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                OnEscape();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Dragging the title strip moves the window.
        private void Drag(Control c)
        {
            // The press point is converted to form coordinates so a press on the label is tested
            // against the same strip. Strip is scaled with UiKit.S, so at 120 DPI the strip is 55
            // pixels tall.
            c.MouseDown += delegate(object s, MouseEventArgs e)
            {
                Point p = PointToClient(((Control)s).PointToScreen(e.Location));
                dragging = e.Button == MouseButtons.Left && p.Y < UiKit.S(this, Strip);
                dragFrom = e.Location;
            };
            c.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // The window moves by the pointer's offset from dragFrom. The control moves with
                // the window, so that offset stays small and the point under the pointer stays
                // put.
                if (dragging) Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
            };
            c.MouseUp += delegate { dragging = false; };
        }
    }
}
