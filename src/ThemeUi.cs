/*
 * Draws a set of owner-painted WinForms controls whose visual state lives in private flags. Mouse,
 * key and focus handlers change those flags and then call Invalidate, so OnPaint redraws from the
 * flags alone. Each control turns on double buffering, and most allow a transparent BackColor so
 * they can sit over a painted background. Hit rectangles are built with UiKit.S, and drawn sizes
 * are multiplied by the factor from UiKit.K(g). Colors and fonts come from Theme, and the controls
 * share no state with each other.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RenleTec
{
    // Алертный баннер с крестиком. Text = "" скрывает (Visible = false); присвоение любого
    // текста показывает снова; X закрывает.
    internal sealed class Banner : Control
    {
        /// <summary>
        /// Starts hidden, so the banner takes no visible space until some text is assigned.
        /// </summary>
        public Banner()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = Theme.Small;
            Visible = false;
        }

        /// <summary>
        /// The Text setter is the only place that sets Visible after construction, so showing and
        /// hiding the banner always goes through Text.
        /// </summary>
        public override string Text
        {
            get { return base.Text; }
            set
            {
                // Null is stored as the empty string, so the Length check below never throws and
                // null hides the banner just as "" does.
                base.Text = value ?? "";
                Visible = base.Text.Length > 0;
                Invalidate();
            }
        }

        /// <summary>
        /// Builds the close-button hit box as a square in the top-right corner. Both the hit test
        /// and the cross drawing use it, so moving it keeps clicks and the picture in step.
        /// </summary>
        private Rectangle CloseRect()
        {
            int sz = UiKit.S(this, 22);
            return new Rectangle(Width - sz - UiKit.S(this, 6), UiKit.S(this, 6), sz, sz);
        }

        private bool overClose;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The flag and cursor change only when the pointer crosses the box edge, which avoids
            // a repaint on every mouse move inside or outside it.
            bool over = CloseRect().Contains(e.Location);
            if (over != overClose)
            {
                overClose = over;
                Cursor = over ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the control can skip the last move event that would clear the hover, so it
            // is cleared here.
            overClose = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (CloseRect().Contains(e.Location))
            {
                // Assigning "" hides the control through the Text setter. The hover flag and Hand
                // cursor are reset so they don't carry over when the banner is shown again.
                Text = "";
                overClose = false;
                Cursor = Cursors.Default;
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = UiKit.K(g);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The semi-transparent dark fill keeps orange text readable over whatever is drawn
            // behind the control.
            using (var back = new SolidBrush(Color.FromArgb(170, 28, 20, 8)))
                g.FillRectangle(back, rect);
            // Оранжевые рамка и полоса слева.
            using (var border = new Pen(Color.FromArgb(120, Theme.Orange)))
                g.DrawRectangle(border, rect);
            // The strip width is 4 times k, so with k = 1.5 it is 6 px wide.
            using (var strip = new SolidBrush(Theme.Orange))
                g.FillRectangle(strip, 0, 0, (int)(4 * k), Height);
            var close = CloseRect();
            // The cross is brighter while the pointer is over the close box.
            using (var cross = new Pen(overClose ? Theme.AmberBright : Theme.Muted, 1.5f * k))
            {
                // An inset of 7·k on each side keeps the cross inside the square. With k = 1 and a
                // 22 px box, each stroke spans 8 px.
                int m = (int)(7 * k);
                g.DrawLine(cross, close.X + m, close.Y + m, close.Right - m, close.Bottom - m);
                g.DrawLine(cross, close.X + m, close.Bottom - m, close.Right - m, close.Y + m);
            }
            // Текст не заходит на крестик.
            int pad = (int)(14 * k);
            // The text box width ends 6·k before the close box and never drops below 10 px, so a
            // narrow banner still gets a non-empty rectangle.
            var textRect = new Rectangle(pad, (int)(3 * k),
                Math.Max(10, close.X - pad - (int)(6 * k)), Height - (int)(6 * k));
            // WordBreak lets long alerts wrap onto a second line, and EndEllipsis cuts off what
            // still doesn't fit.
            TextRenderer.DrawText(g, Text, Font, textRect, Theme.Orange,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak |
                TextFormatFlags.EndEllipsis);
        }
    }

    // Процент-бар загрузки: заливка слева по значению, процент цифрами по центру;
    // неопределённый этап — короткий блик, бегущий слева направо.
    internal sealed class ProgressStrip : Control
    {
        /// <summary>
        /// The fill fraction, always kept in 0..1 by the Value setter.
        /// </summary>
        private float value;
        private bool indeterminate;
        /// <summary>
        /// The glint's left edge as a fraction of the inner width. It runs from -0.3 to past 1, so
        /// the glint starts fully off the left edge and leaves fully off the right.
        /// </summary>
        private float sweep;
        // true — заливка красным.
        public bool Error;
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the UI thread and can call Invalidate
        /// directly.
        /// </summary>
        private readonly Timer timer = new Timer();

        public ProgressStrip()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            // At 33 ms per tick the sweep moves 0.012 a tick, so one pass from -0.3 to 1.0 takes
            // about 109 ticks, close to 3.6 s.
            timer.Interval = 33;
            timer.Tick += delegate
            {
                sweep += 0.012f;
                // Wrapping back to -0.3 rather than 0 makes the next pass enter from off-screen,
                // because the glint is 30% of the width.
                if (sweep > 1.0f) sweep = -0.3f;
                Invalidate();
            };
        }

        public float Value
        {
            get { return value; }
            set
            {
                // Out-of-range input is clamped: -0.2 becomes 0 and 1.5 becomes 1.
                this.value = Math.Max(0f, Math.Min(1f, value));
                Invalidate();
            }
        }

        public bool Indeterminate
        {
            get { return indeterminate; }
            set
            {
                // Repeating the same value does nothing, so the sweep isn't restarted from the
                // left while it is already running.
                if (indeterminate != value)
                {
                    indeterminate = value;
                    if (value) { sweep = -0.3f; timer.Start(); }
                    else timer.Stop();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// The timer is a field rather than a child component, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            var box = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var track = new SolidBrush(Color.FromArgb(200, 4, 14, 18)))
                g.FillRectangle(track, box);
            // In indeterminate mode the fill and percent are not drawn, whatever Value holds.
            if (indeterminate)
            {
                // Блик: прозрачные края, яркий центр.
                int w = Math.Max(4, (int)((Width - 2) * 0.30f));
                // For example, with Width 200 the glint width is 59 px. At sweep -0.3, x = 1 +
                // (int)(-59.4) = -58, so the glint's right edge sits at the inner left edge.
                int x = 1 + (int)((Width - 2) * sweep);
                using (var b = new LinearGradientBrush(new Rectangle(x, 0, w, Height), Theme.Gold, Theme.Gold, 0f))
                {
                    // The three stops fade the alpha 0 → 210 → 0 across the glint, giving soft
                    // edges.
                    var h = new ColorBlend(3);
                    h.Colors = new[] { Color.FromArgb(0, Theme.Gold), Color.FromArgb(210, Theme.Gold),
                        Color.FromArgb(0, Theme.Gold) };
                    h.Positions = new float[] { 0f, 0.5f, 1f };
                    b.InterpolationColors = h;
                    // The clip keeps the part of the glint that lies off either end from covering
                    // the border drawn last.
                    g.SetClip(new Rectangle(1, 1, Width - 2, Height - 2));
                    g.FillRectangle(b, x, 1, w, Height - 2);
                    g.ResetClip();
                }
            }
            else
            {
                // The fill is measured inside the 1 px border. With Width 200 and value 0.5, fill
                // = 99 px.
                int fill = (int)((Width - 2) * value);
                if (fill > 0)
                {
                    var fr = new Rectangle(1, 1, fill, Height - 2);
                    // Вертикальный градиент: Gold (или Red при ошибке) сверху к тёмному низу.
                    Color cStart, cEnd;
                    if (Error) { cStart = Theme.Red; cEnd = Color.FromArgb(150, 50, 50); }
                    else { cStart = Theme.Gold; cEnd = Color.FromArgb(40, 120, 116); }
                    // An angle of 90 degrees runs the gradient from top to bottom.
                    using (var b = new LinearGradientBrush(fr, cStart, cEnd, 90f))
                        g.FillRectangle(b, fr);
                }
                // This also hides the label for the values that produce "0 %" and "100 %" exactly.
                if (value > 0 && value < 1)  // на крайних значениях процент не пишем
                {
                    // Процент с тенью по центру.
                    string pct = (int)(value * 100) + " %";
                    var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                    // The black copy is offset by 1 px and drawn first, so it shows as a shadow
                    // under the main text.
                    TextRenderer.DrawText(g, pct, Theme.Small, new Rectangle(1, 1, Width, Height), Color.FromArgb(0, 0, 0), flags);
                    TextRenderer.DrawText(g, pct, Theme.Small, new Rectangle(0, 0, Width, Height), Theme.Text, flags);
                }
            }
            // The border is drawn last so neither the fill nor the glint covers it.
            using (var pen = new Pen(Theme.Line))
                g.DrawRectangle(pen, box);
        }
    }

    // Кнопка с кастомной отрисовкой: primary — Amber-заливка с рамкой AmberBright;
    // Flat — прозрачная, заливка и рамка появляются при наведении; вторичная — тёмная
    // заливка с рамкой Line, при наведении рамка Gold; фокус — пунктир внутри рамки.
    internal sealed class FlatButton : Control
    {
        /// <summary>
        /// The style is chosen in OnPaint in the order: disabled, Primary, Flat, secondary. Primary
        /// wins if both flags are set.
        /// </summary>
        public bool Primary;
        public bool Flat;
        /// <summary>
        /// Danger is read only in the Flat branch of OnPaint, so it changes nothing on Primary or
        /// secondary buttons.
        /// </summary>
        public bool Danger;       // red fill + red frame on hover
        /// <summary>
        /// With Minimize or Close, the glyph is drawn instead of Text.
        /// </summary>
        public enum Glyphs { None, Minimize, Close }
        public Glyphs Glyph;
        private bool mouseDown;
        private bool mouseOver;
        public FlatButton()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Font = Theme.Button;
            // Selectable lets the button take focus so Space can reach OnKeyDown and OnKeyUp.
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Does nothing on a disabled or hidden button, so keyboard code can't fire a click that
        /// the mouse couldn't.
        /// </summary>
        public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }

        public bool FocusVisible { get { return Focused && ShowFocusCues; } }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { mouseOver = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears the pressed look too, so dragging out with the button held doesn't leave
        /// it drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { mouseOver = false; mouseDown = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { mouseDown = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { mouseDown = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// The cursor falls back to the arrow while disabled, matching the grey disabled style.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); Cursor = Enabled ? Cursors.Hand : Cursors.Default; base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        // Пробел — Button semantics (press on keydown, click on keyup); Enter stays on
        // the form's AcceptButton, as with standard buttons
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // This only changes the look to pressed. The click itself waits for the key-up.
            if (e.KeyCode == Keys.Space) { mouseDown = true; Invalidate(); e.Handled = true; }
            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Releasing Space goes through PerformClick, so it respects Enabled and Visible.
            if (e.KeyCode == Keys.Space) { mouseDown = false; Invalidate(); PerformClick(); e.Handled = true; }
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = UiKit.K(g);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill, border, text;
            // Disabled colors apply before any style flag, so a disabled Primary button looks the
            // same as any other disabled button.
            if (!Enabled) { fill = Color.FromArgb(190, 22, 34, 38); border = Color.FromArgb(52, 72, 76); text = Color.FromArgb(136, 136, 136); }
            else if (Primary) { fill = mouseDown ? Color.FromArgb(176, 120, 44) : (mouseOver ? Theme.AmberBright : Theme.Amber); border = Theme.AmberBright; text = Color.FromArgb(28, 18, 6); }
            else if (Flat)
            {
                // Pressing a Flat button uses the same dark teal in Danger mode too. Only hover
                // turns red.
                fill = mouseDown ? Color.FromArgb(230, 16, 52, 56) : (mouseOver ? (Danger ? Color.FromArgb(220, 150, 40, 40) : Color.FromArgb(225, 20, 62, 66)) : Color.Transparent);
                border = mouseOver ? (Danger ? Theme.Red : Theme.Gold) : Color.Transparent;
                text = Theme.Text;
            }
            else
            {
                // Второстепенная: тёмная заливка, при наведении светлее и рамка Gold.
                fill = mouseDown ? Color.FromArgb(230, 16, 52, 56) : (mouseOver ? Color.FromArgb(225, 20, 62, 66) : Color.FromArgb(200, 8, 26, 30));
                border = mouseOver ? Theme.Gold : Theme.Line;
                text = Theme.Text;
            }
            // Fully transparent fill or border is skipped, so an idle Flat button paints nothing
            // but its label.
            if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillRectangle(b, rect);
            if (border.A > 0) using (var pen = new Pen(border)) g.DrawRectangle(pen, rect);
            if (Glyph == Glyphs.None)
                TextRenderer.DrawText(g, Text, Font, rect, text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            else
            {
                // Оконный глиф по центру кнопки: черта (свернуть) или крестик (закрыть).
                using (var pen = new Pen(text, 1.6f * k))
                {
                    float cx = Width / 2f, cy = Height / 2f;
                    float n = 5 * k;
                    if (Glyph == Glyphs.Minimize)
                        g.DrawLine(pen, cx - n, cy + n * 0.6f, cx + n, cy + n * 0.6f);
                    else
                    {
                        g.DrawLine(pen, cx - n, cy - n, cx + n, cy + n);
                        g.DrawLine(pen, cx - n, cy + n, cx + n, cy - n);
                    }
                }
            }
            // An inset of 3 px with width minus 7 leaves a gap inside the 1 px frame, so the
            // dotted rectangle never overlaps it.
            if (Focused && Enabled && ShowFocusCues)
                using (var pen = new Pen(Color.FromArgb(200, Theme.GoldBright)) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(pen, 3, 3, Width - 7, Height - 7);  // внутри рамки, не поверх
        }
    }

    // Текстовое поле: обёртка с рамкой (Gold в фокусе, иначе Line) вокруг TextBox без рамки.
    internal sealed class FlatText : Control
    {
        /// <summary>
        /// The inner TextBox does the real editing. The wrapper only draws the frame and places the
        /// box.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        public FlatText()
        {
            DoubleBuffered = true;
            // The box copies this color once here, so setting BackColor later doesn't recolor the
            // box.
            BackColor = Color.FromArgb(12, 32, 36);
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = BackColor;
            Box.ForeColor = Theme.Text;
            Box.Font = Theme.Body;
            // The wrapper itself rarely holds focus, so it repaints when the inner box gains or
            // loses focus and the frame color follows.
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            Controls.Add(Box);
        }

        /// <summary>
        /// Text is read from and written to the inner box only, so the wrapper's own base text
        /// stays unused.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value; } }
        public bool Password { get { return Box.UseSystemPasswordChar; } set { Box.UseSystemPasswordChar = value; } }
        public int MaxLength { get { return Box.MaxLength; } set { Box.MaxLength = value; } }

        /// <summary>
        /// Focus given to the wrapper, for example by tab order, is passed on to the inner box.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Box.Focus(); base.OnGotFocus(e); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            int pad = UiKit.S(this, 8);
            // Centers the box vertically. With Height 30 and PreferredHeight 20, the box sits at y
            // = 5. If the control is shorter than the box, y stays 0.
            Box.Bounds = new Rectangle(pad, Math.Max(0, (Height - Box.PreferredHeight) / 2),
                Math.Max(10, Width - 2 * pad), Box.PreferredHeight);
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Only the frame is drawn. The background comes from BackColor, and the box covers the
            // middle.
            using (var pen = new Pen(Box.Focused ? Theme.Gold : Theme.Line))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // Строка аккаунта: чек-бокс-квадрат, Login и под ним Sub, справа значок корзины.
    // Клик или пробел переключает галку (CheckedChanged); корзина или Delete — RemoveClicked.
    internal sealed class AccountRow : Control
    {
        /// <summary>
        /// Plain fields with no repaint, so set them before the row is first shown or call
        /// Invalidate after changing them.
        /// </summary>
        public string Login = "", Sub = "";
        /// <summary>
        /// tickLocked blocks only setting the check. An already-checked row can still be
        /// unchecked.
        /// </summary>
        private bool isChecked, hover, overBin, tickLocked;

        public AccountRow()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        public bool Checked
        {
            get { return isChecked; }
            // Setting Checked from code repaints the row but doesn't raise CheckedChanged. Only
            // user toggles do.
            set { if (isChecked != value) { isChecked = value; Invalidate(); } }
        }

        public bool TickLocked
        {
            get { return tickLocked; }
            set { tickLocked = value; Invalidate(); }
        }

        public event EventHandler RemoveClicked, CheckedChanged;

        /// <summary>
        /// A 26-unit square near the right edge, centered vertically. Clicks inside it remove the
        /// row instead of toggling the check.
        /// </summary>
        private Rectangle BinRect()
        {
            int sz = UiKit.S(this, 26);
            return new Rectangle(Width - sz - UiKit.S(this, 4), (Height - sz) / 2, sz, sz);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool over = BinRect().Contains(e.Location);
            if (over != overBin) { overBin = over; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; overBin = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Focus comes first so that later Space or Delete presses reach this row.
            Focus();
            // Any click outside the bin toggles the check, including clicks on the text.
            if (BinRect().Contains(e.Location)) { if (RemoveClicked != null) RemoveClicked(this, EventArgs.Empty); }
            else Toggle();
            base.OnMouseClick(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Delete is marked handled only when a handler is attached. Otherwise the key passes
            // through.
            if (e.KeyCode == Keys.Space) { Toggle(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete && RemoveClicked != null) { RemoveClicked(this, EventArgs.Empty); e.Handled = true; }
            base.OnKeyUp(e);
        }

        private void Toggle()
        {
            // Returning here also skips CheckedChanged, so a blocked attempt raises no event.
            if (!isChecked && tickLocked) return;  // галка заблокирована — поставить нельзя
            Checked = !Checked;
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = UiKit.K(g);
            if (hover || Focused)
                using (var b = new SolidBrush(Color.FromArgb(60, 40, 120, 116)))
                    g.FillRectangle(b, 0, 0, Width, Height);
            // Locked means unchecked with the tick blocked. A checked row with TickLocked set
            // still draws normally.
            bool locked = !isChecked && tickLocked;
            {
                int box = (int)(18 * k);
                int gap = (int)(8 * k);
                // The square is inset by gap from the left and centered vertically. The -1 keeps
                // its right and bottom edges inside the box size when it is outlined.
                var sq = new Rectangle(gap, (Height - box) / 2, box - 1, box - 1);
                using (var fill = new SolidBrush(isChecked ? Color.FromArgb(70, 40, 120, 116) : Color.FromArgb(200, 8, 26, 30)))
                    g.FillRectangle(fill, sq);
                using (var pen = new Pen(locked ? Color.FromArgb(52, 72, 76) : ((hover || Focused) ? Theme.GoldBright : Theme.Line)))
                    g.DrawRectangle(pen, sq);
                if (isChecked)
                    using (var ptick = new Pen(Theme.GoldBright, 2 * k))
                        g.DrawLines(ptick, new[] { new PointF(sq.X + 4 * k, sq.Y + box / 2f), new PointF(sq.X + 7.5f * k, sq.Y + box - 5 * k), new PointF(sq.X + box - 4 * k, sq.Y + 5 * k) });
                var bin = BinRect();
                int left = sq.Right + (int)(10 * k);
                // The text stops 4·k before the bin and is never narrower than 10 px.
                int textW = Math.Max(10, bin.X - left - (int)(4 * k));
                var textFmt = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
                // Login is bottom-aligned above the middle line, with 2·k of overlap, and Sub
                // starts at the middle line. With Height 40 and k = 1, Login gets rows 0–21 and
                // Sub gets rows 20–39.
                int splitY = Height / 2;
                TextRenderer.DrawText(g, Login, Theme.Body,
                    new Rectangle(left, 0, textW, splitY + (int)(2 * k)),
                    locked ? Theme.Muted : Theme.Text, textFmt | TextFormatFlags.Bottom);
                TextRenderer.DrawText(g, Sub, Theme.Small,
                    new Rectangle(left, splitY, textW, splitY), Theme.Muted, textFmt);
                // The bin is red when the pointer is over it, plain Muted while the row is
                // hovered, and faint otherwise.
                Color binCol = overBin ? Theme.Red : (hover ? Theme.Muted : Color.FromArgb(110, Theme.Muted));
                using (var pen = new Pen(binCol, 1.5f * k))
                {
                    float cx = bin.X + bin.Width / 2f, cy = bin.Y + bin.Height / 2f;
                    float a = 5 * k, h = 6 * k;
                    g.DrawLine(pen, cx - a - 1.5f * k, cy - h, cx + a + 1.5f * k, cy - h);
                    g.DrawLine(pen, cx - 2 * k, cy - h - 2 * k, cx + 2 * k, cy - h - 2 * k);
                    g.DrawRectangle(pen, cx - a, cy - h + 2 * k, 2 * a, 2 * h - 1 * k);
                    // The two inner lines at ±1.8·k stand for the ribs of the bin.
                    g.DrawLine(pen, cx - 1.8f * k, cy - h + 4.5f * k, cx - 1.8f * k, cy + h - 2.5f * k);
                    g.DrawLine(pen, cx + 1.8f * k, cy - h + 4.5f * k, cx + 1.8f * k, cy + h - 2.5f * k);
                }
            }
        }
    }
}
