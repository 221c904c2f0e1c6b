/*
 * Gathers what the borderless skin shares. UiKit loads the executable's icon once, converts 96-DPI
 * lengths to the current DPI, rounds window corners through DWM and flashes the taskbar button; it
 * catches failures of these platform calls. TaskbarProgress drives the taskbar progress bar
 * through the shell's COM list. ThemedDialog is a ChromeForm message box sized to its text.
 * FlatCheck, DarkCombo and NewsRow paint themselves, scale their geometry with UiKit.K and repaint
 * on hover and focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenleTec
{
    // Shared helpers for the borderless skin: application icon, DPI scaling,
    // rounded corners through DWM and taskbar flashing.
    internal static class UiKit
    {
        /// <summary>
        /// The loaded flag is set before the attempt, so a failed extraction is not retried.
        /// appIcon then stays null and the forms skip setting Icon.
        /// </summary>
        private static Icon appIcon;
        private static bool appIconLoaded;
        // The window's own icon, taken from the executable, with a fallback so a
        // missing icon never breaks construction of every form.
        public static Icon AppIcon
        {
            get
            {
                if (!appIconLoaded)
                {
                    appIconLoaded = true;
                    try
                    {
                        appIcon = Icon.ExtractAssociatedIcon(
                            Assembly.GetExecutingAssembly().Location);
                    }
                    catch (Exception) { }
                }
                return appIcon;
            }
        }

        /// <summary>
        /// Scales a 96-DPI length to the control's DPI: 44 becomes 55 at 120 DPI and 66 at 144.
        /// Where the DPI cannot be read, the default 96 leaves 44 unchanged.
        /// </summary>
        public static int S(Control c, int v)
        {
            int dpi = 96;
            try { dpi = DeviceDpi(c); } catch (Exception) { }
            return (int)Math.Round(v * dpi / 96.0);
        }

        // Its own method, so a framework without Control.DeviceDpi (Mono) fails inside S's try.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int DeviceDpi(Control c) { return c.DeviceDpi; }

        // Scale factor of the surface being painted: 1f at 96 DPI, 1.25f at
        // 120 and 1.5f at 144.
        public static float K(Graphics g)
        {
            return g.DpiX / 96f;
        }

        // DPI scale of the current display, independent of any particular form.
        public static float SystemK()
        {
            try
            {
                // A Graphics for the null window handle measures the screen. Any failure falls
                // back to 1f, which the callers treat as 96 DPI.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX / 96f;
            }
            catch (Exception) { return 1f; }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // DWMWA_WINDOW_CORNER_PREFERENCE: DWMWCP_ROUND
        public static void RoundCorners(IntPtr hwnd)
        {
            // Where dwmapi or the attribute is absent, the call throws or returns an error. Both
            // are ignored, and the window keeps square corners.
            try { int pref = 2; DwmSetWindowAttribute(hwnd, 33, ref pref, 4); }
            catch (Exception) { }
        }

        public static void Flash(Form f)
        {
            try
            {
                FLASHWINFO fi = new FLASHWINFO();
                // cbSize must hold the structure's own marshalled size, which Win32 expects before
                // it reads the rest.
                fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                fi.hwnd = f.Handle;
                fi.dwFlags = 0x0000000E; // FLASHW_TRAY | FLASHW_TIMERNOFG
                // dwTimeout is left 0, so the system's default flash rate is used.
                fi.uCount = 3;
                FlashWindowEx(ref fi);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Field order and types follow the Win32 FLASHWINFO, so sequential layout marshals it the
        /// way FlashWindowEx expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO info);
    }

    // Shows progress on the program's taskbar button.
    internal sealed class TaskbarProgress
    {
        /// <summary>
        /// These are passed straight to SetProgressState as the shell's progress flags; None
        /// removes the bar from the button.
        /// </summary>
        public const int None = 0;
        public const int Indeterminate = 1;
        public const int Normal = 2;
        public const int Error = 4;
        public const int Paused = 8;

        private ITaskbarList3 list;
        /// <summary>
        /// Set after the first failure, so later calls return at once instead of trying the COM
        /// object again.
        /// </summary>
        private bool broken;

        public void Set(IntPtr hwnd, int state, float value)
        {
            if (broken || hwnd == IntPtr.Zero) return;
            try
            {
                // The COM list is created and initialised on first use, then reused by every later
                // call.
                if (list == null)
                {
                    list = (ITaskbarList3)new TaskbarListClass();
                    list.HrInit();
                }
                list.SetProgressState(hwnd, state);
                // Only these states carry a value. The value is clamped to 0..1 and sent as
                // thousandths, so 0.42 shows 420 of 1000 and 1.3 shows a full bar.
                if (state == Normal || state == Paused || state == Error)
                    list.SetProgressValue(hwnd,
                        (ulong)(Math.Max(0f, Math.Min(1f, value)) * 1000f), 1000);
            }
            catch (Exception) { broken = true; }
        }
    }

    // The shell's taskbar button list (ITaskbarList3), as TaskbarProgress calls it.
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskbarList3
    {
        /// <summary>
        /// Methods must stay in the interface's vtable order. The earlier ones are declared so that
        /// SetProgressValue and SetProgressState land in their own slots.
        /// </summary>
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int state);
    }

    /// <summary>
    /// Creating it with new starts the COM object for this class id, which TaskbarProgress then
    /// casts to ITaskbarList3.
    /// </summary>
    [ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
    internal class TaskbarListClass
    {
    }

    // A themed message box in the launcher's dark chrome, used in place of the
    // stock MessageBox.
    internal sealed class ThemedDialog : ChromeForm
    {
        /// <summary>
        /// Kept as a field so ProcessCmdKey and OnShown can reach the OK button.
        /// </summary>
        private readonly FlatButton okButton = new FlatButton();

        private ThemedDialog(string title, string text, string ok, string cancel, bool warn)
        {
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            if (UiKit.AppIcon != null) Icon = UiKit.AppIcon;
            // Measure the text at the system DPI scale, then scale the height
            // back down.
            float k = UiKit.SystemK();
            Size textSize = TextRenderer.MeasureText(text, Theme.Body,
                new Size((int)(440 * k), 4000),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // At a scale of 1.25 the text is measured 550 pixels wide; a 100-pixel height becomes
            // 80 + 6 = 86. A single short line still gets the 24-pixel minimum.
            int textHeight = Math.Max(24, (int)Math.Ceiling(textSize.Height / k) + 6);
            // The height is 66 for the title band, then the text, a 28 gap, 52 for the buttons and
            // a 20 bottom margin. A 40-pixel text gives 206, with the buttons at y 134.
            ClientSize = new Size(480, 66 + textHeight + 28 + 52 + 20);
            // warn picks the amber title colour instead of gold.
            AddTitle(title.ToUpperInvariant()).ForeColor = warn ? Theme.AmberBright : Theme.GoldBright;
            AddCaptionButtons(false, (s, ev) =>
            {
                DialogResult = DialogResult.Cancel; Close();
            });

            Label lbl = new Label();
            lbl.Text = text;
            lbl.Bounds = new Rectangle(20, 66, 440, textHeight);
            lbl.ForeColor = Theme.Text;
            lbl.BackColor = Color.Transparent;
            lbl.UseMnemonic = false;
            Controls.Add(lbl);

            int by = ClientSize.Height - 52 - 20;
            okButton.Text = ok;
            okButton.Primary = true;
            okButton.Bounds = new Rectangle(310, by, 150, 44);
            okButton.Click += (s, ev) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(okButton);
            // Without a cancel caption only OK is shown, as in Info. Closing by the glyph or by
            // Escape still returns Cancel.
            if (cancel != null)
            {
                FlatButton cancelBtn = new FlatButton();
                cancelBtn.Text = cancel;
                cancelBtn.Bounds = new Rectangle(178, by + 3, 120, 38);
                cancelBtn.Click += (s, ev) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(cancelBtn);
            }
        }

        protected override void OnEscape()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Return presses OK unless a FlatButton has focus, so Return on the Cancel button is
            // left to that button.
            if (keyData == Keys.Return && !(ActiveControl is FlatButton))
            {
                okButton.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Focus the OK button once the dialog is shown.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            okButton.Focus();
        }

        public static bool Confirm(IWin32Window owner, string title, string text,
            string ok, string cancel, bool warn)
        {
            // True only for OK; Cancel, the close glyph and Escape all give false. The using block
            // disposes the dialog once ShowDialog returns.
            using (ThemedDialog d = new ThemedDialog(title, text, ok, cancel, warn))
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        public static void Info(IWin32Window owner, string title, string text, bool warn)
        {
            using (ThemedDialog d = new ThemedDialog(title, text, "OK", null, warn))
                d.ShowDialog(owner);
        }
    }

    // Teal checkbox with a gold border on the dark slab.
    internal sealed class FlatCheck : Control
    {
        private bool isChecked;
        private bool hover;

        public FlatCheck()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Font = Theme.Body;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Repaints only on a real change of state.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            Focus();
            // Toggles before base.OnClick, so Click handlers already see the new state.
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Space toggles on release and is marked handled; other keys pass through untouched.
            if (e.KeyCode == Keys.Space)
            {
                Checked = !Checked;
                e.Handled = true;
            }
            base.OnKeyUp(e);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = UiKit.K(g);
            // The box is 18 pixels at 96 DPI and 22 at 120. The rectangle is one pixel smaller so
            // its outline fits inside the box, centred vertically at the left edge.
            int box = (int)(18 * k);
            Rectangle r = new Rectangle(0, (Height - box) / 2, box - 1, box - 1);
            // The first FromArgb argument is alpha, so the checked fill is translucent (70) and
            // the unchecked fill is nearly opaque (200).
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(isChecked ? 70 : 200,
                isChecked ? 40 : 8, isChecked ? 120 : 26, isChecked ? 116 : 30)))
                g.FillRectangle(fill, r);
            // The outline turns bright gold while the box is hovered or focused.
            using (Pen pen = new Pen((hover || Focused) ? Theme.GoldBright : Theme.Line))
                g.DrawRectangle(pen, r);
            if (isChecked)
            {
                // The tick runs from the middle of the left side down near the bottom, then up to
                // the top right, with each offset scaled by k.
                using (Pen check = new Pen(Theme.GoldBright, 2f * k))
                    g.DrawLines(check, new PointF[] {
                        new PointF(r.X + 4 * k, r.Y + box / 2f), new PointF(r.X + 7.5f * k, r.Y + box - 5 * k),
                        new PointF(r.X + box - 4 * k, r.Y + 5 * k) });
            }
            // The text starts 10 scaled pixels right of the box and ends with an ellipsis when it
            // is too wide.
            int tx = box + (int)(10 * k);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, 0, Math.Max(10, Width - tx), Height),
                ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // Dark combo box that pops a themed list instead of the stock white one.
    internal sealed class DarkCombo : Control
    {
        private string selected;
        private bool hover;
        private ToolStripDropDown open;
        /// <summary>
        /// The caller fills this list; SelectedItem need not be one of its entries.
        /// </summary>
        public readonly List<string> Items = new List<string>();

        public DarkCombo()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Font = Theme.Body;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            BackColor = Color.FromArgb(12, 32, 36);
        }

        public string SelectedItem
        {
            get { return selected; }
            // The setter does not check Items, so a value absent from the list still shows. There
            // is no change event, so callers read the value when they need it.
            set { selected = value; Invalidate(); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marking Up and Down as input keys keeps them from moving focus to another control,
            // so OnKeyDown can step the selection.
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnClick(EventArgs e)
        {
            Focus();
            ShowList();
            base.OnClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // i is -1 when the selection is not in Items: Down then picks the first item and Up
            // does nothing. At the last item Down does nothing.
            int i = Items.IndexOf(selected);
            if (e.KeyCode == Keys.Down && i < Items.Count - 1)
            {
                selected = Items[i + 1]; Invalidate(); e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up && i > 0)
            {
                selected = Items[i - 1]; Invalidate(); e.Handled = true;
            }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.F4)
            {
                // Space and F4 open the list in place of stepping.
                ShowList(); e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        private void ShowList()
        {
            // Nothing opens for an empty list, and a second open while one is already showing is
            // ignored.
            if (Items.Count == 0) return;
            if (open != null && !open.IsDisposed && open.Visible) return;
            int rowH = UiKit.S(this, 24);
            ListBox lb = new ListBox();
            lb.BorderStyle = BorderStyle.None;
            lb.DrawMode = DrawMode.OwnerDrawFixed;
            lb.ItemHeight = rowH;
            lb.BackColor = Color.FromArgb(12, 32, 36);
            lb.Font = Font;
            foreach (string it in Items) lb.Items.Add(it);
            // Up to 8 rows show before the list scrolls, plus 2 pixels: 5 items at 96 DPI give 122
            // pixels, and 12 items give 194.
            lb.Size = new Size(Width, Math.Min(Items.Count, 8) * rowH + 2);
            // Highlights the current value when the list opens; a value not in the list leaves no
            // row highlighted.
            lb.SelectedItem = selected;
            lb.DrawItem += delegate(object o, DrawItemEventArgs ev)
            {
                // An index of -1 can arrive for an empty list, and nothing is drawn then.
                if (ev.Index < 0) return;
                bool sel = (ev.State & DrawItemState.Selected) != 0;
                using (SolidBrush b = new SolidBrush(sel ? Color.FromArgb(30, 84, 88) : Color.FromArgb(12, 32, 36)))
                    ev.Graphics.FillRectangle(b, ev.Bounds);
                TextRenderer.DrawText(ev.Graphics, Convert.ToString(lb.Items[ev.Index]), Font,
                    new Rectangle(ev.Bounds.X + 8, ev.Bounds.Y, ev.Bounds.Width - 8, ev.Bounds.Height),
                    Theme.Text, TextFormatFlags.VerticalCenter);
            };
            ToolStripDropDown dd = new ToolStripDropDown();
            dd.Padding = Padding.Empty;
            dd.DropShadowEnabled = false;
            dd.BackColor = Theme.Line;
            ToolStripControlHost host = new ToolStripControlHost(lb);
            host.Margin = Padding.Empty;
            host.Padding = Padding.Empty;
            host.AutoSize = false;
            host.Size = lb.Size;
            dd.Items.Add(host);
            // Guards against closing a list that is already closed or disposed, since both the
            // mouse path and the keyboard path call it.
            MethodInvoker close = delegate
            {
                if (!dd.IsDisposed && dd.Visible) dd.Close();
            };
            lb.MouseUp += delegate(object o, MouseEventArgs ev)
            {
                int ix = lb.IndexFromPoint(ev.Location);
                // A release outside any row gives -1, so the list closes and the old value stays.
                if (ix >= 0) { selected = Convert.ToString(lb.Items[ix]); Invalidate(); }
                close();
            };
            lb.KeyDown += delegate(object o, KeyEventArgs ev)
            {
                if (ev.KeyCode != Keys.Return) return;
                if (lb.SelectedIndex >= 0) { selected = Convert.ToString(lb.SelectedItem); Invalidate(); }
                close();
                ev.Handled = true;
            };
            // Clears open only while it still refers to this drop-down, so a newer list is not
            // forgotten.
            dd.Closed += (s, ev) =>
            {
                if (ReferenceEquals(open, dd)) open = null;
                // Not disposed: Mono's message loop keeps the closed list as its keyboard capture and
                // reads its handle at the next click or key. Mono also leaves the focus in the hidden list.
                Focus();
            };
            open = dd;
            // Shown one pixel higher, so the list's top covers the combo's bottom border. Focus
            // then moves into the list so arrows and Return work there.
            dd.Show(this, new Point(0, Height - 1));
            lb.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = UiKit.K(g);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (SolidBrush fill = new SolidBrush(hover ? Color.FromArgb(20, 54, 58) : Color.FromArgb(12, 32, 36)))
                g.FillRectangle(fill, r);
            using (Pen pen = new Pen(hover || Focused ? Theme.Gold : Theme.Line))
                g.DrawRectangle(pen, r);
            // 28 scaled pixels on the right are kept for the arrow; the text ends with an ellipsis
            // before them.
            int arrow = (int)(28 * k);
            TextRenderer.DrawText(g, selected ?? "", Font,
                new Rectangle((int)(8 * k), 0, Width - arrow - (int)(8 * k), Height),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            using (Pen p = new Pen(Theme.Gold, 1.8f * k))
            {
                // The chevron is centred in the arrow area and is 8 scaled pixels wide.
                float cx = Width - arrow / 2f, cy = Height / 2f, wi = 4 * k;
                g.DrawLines(p, new PointF[] { new PointF(cx - wi, cy - wi / 2), new PointF(cx, cy + wi / 2), new PointF(cx + wi, cy - wi / 2) });
            }
        }
    }

    // One row of the "Latest News" card: date, title and a NEW nub.
    internal sealed class NewsRow : Control
    {
        /// <summary>
        /// Shows the NEW nub and narrows the title to make room for it.
        /// </summary>
        public bool IsNew;
        private bool hover;
        /// <summary>
        /// These fields are read at paint time; setting them does not repaint the row by itself.
        /// </summary>
        public string Date = "";
        public string Title = "";

        public NewsRow()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Space or Return on release raises Click, so the keyboard can open a row just as the
            // mouse does.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float k = UiKit.K(g);
            if (hover || Focused)
            {
                // Hover or focus gives a translucent fill and a gold outline. The outline is
                // fainter while hovered (alpha 120) than with focus alone (200).
                using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 40, 120, 116)))
                    g.FillRectangle(b, 0, 0, Width, Height);
                using (Pen p = new Pen(Color.FromArgb(hover ? 120 : 200, Theme.Gold)))
                    g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
            int dateX = (int)(8 * k), dateW = (int)(54 * k);
            int nubW = IsNew ? (int)(40 * k) : 0;
            TextRenderer.DrawText(g, Date, Theme.Small,
                new Rectangle(dateX, 0, dateW, Height), Theme.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            int titleX = dateX + dateW + (int)(6 * k);
            // At k 1 and width 300 with the nub, the title starts at 68 and is 178 wide, ending 6
            // pixels before the nub at 252.
            int titleW = Width - titleX - dateX - (nubW > 0 ? nubW + (int)(6 * k) : 0);
            TextRenderer.DrawText(g, Title, Theme.Body,
                new Rectangle(titleX, 0, Math.Max(10, titleW), Height),
                hover ? Theme.GoldBright : Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (IsNew)
            {
                int nubH = (int)(16 * k);
                // The nub is right-aligned with the same 8-pixel margin that the date has on the
                // left.
                Rectangle nub = new Rectangle(Width - dateX - nubW, (Height - nubH) / 2, nubW, nubH);
                using (SolidBrush b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, nub);
                TextRenderer.DrawText(g, "NEW", Theme.Small, nub, Color.FromArgb(28, 18, 6),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
