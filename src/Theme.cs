using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace RenleTec
{
    internal static class Theme
    {
        static Image backdrop;
        static bool backdropLoaded;

        public static Image Backdrop
        {
            get
            {
                if (!backdropLoaded)
                {
                    backdropLoaded = true;
                    try
                    {
                        Stream s = typeof(Theme).Assembly.GetManifestResourceStream("bg.jpg");
                        if (s != null) backdrop = Image.FromStream(s);
                    }
                    catch (Exception) { }
                }
                return backdrop;
            }
        }

        // Every window's background: the artwork filling the client behind a light scrim, so
        // the text stays readable. Without the file it falls back to a plain gradient.
        // The top strip is left dark: Chrome draws the window title text there, and the
        // sunrise would bury it. r is in the window's own pixels; dpi scales the strip.
        public static void PaintBackdrop(Graphics g, Rectangle r)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            int strip = (int)Math.Round(44f * g.DpiX / 96f);
            Image image = Backdrop;
            if (image != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // cover the whole client, cropping the overflow so the picture is not stretched
                float scale = Math.Max((float)r.Width / image.Width, (float)r.Height / image.Height);
                int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
                g.DrawImage(image, (r.Width - w) / 2, (r.Height - h) / 2, w, h);
                using (LinearGradientBrush shade = new LinearGradientBrush(r,
                    Color.FromArgb(35, 4, 12, 16), Color.FromArgb(190, 4, 12, 16), 90f))
                    g.FillRectangle(shade, r);
            }
            else
                using (LinearGradientBrush top = new LinearGradientBrush(r, Color.FromArgb(18, 40, 44), Bg, 90f))
                    g.FillRectangle(top, r);
            using (SolidBrush band = new SolidBrush(Color.FromArgb(120, 3, 10, 13)))
                g.FillRectangle(band, 0, 0, r.Width, strip);
            using (Pen line = new Pen(Line))
            {
                g.DrawRectangle(line, 0, 0, r.Width - 1, r.Height - 1);
                g.DrawLine(line, 0, strip, r.Width, strip);
            }
        }

        public static readonly Color Bg = Color.FromArgb(7, 17, 20);
        public static readonly Color Panel = Color.FromArgb(150, 6, 18, 22);
        public static readonly Color Line = Color.FromArgb(58, 104, 108);
        // Colors keep their old names from the gold theme, but the values now match the
        // artwork: gold trim, amber Play button, dark teal browser sunken into the scene
        public static readonly Color Gold = Color.FromArgb(104, 200, 188);
        public static readonly Color GoldBright = Color.FromArgb(168, 238, 224);
        public static readonly Color Amber = Color.FromArgb(232, 168, 72);
        public static readonly Color AmberBright = Color.FromArgb(250, 200, 110);
        public static readonly Color Text = Color.FromArgb(226, 240, 238);
        public static readonly Color Muted = Color.FromArgb(166, 192, 192);
        public static readonly Color Green = Color.FromArgb(86, 206, 128);
        public static readonly Color Red = Color.FromArgb(236, 96, 96);
        public static readonly Color Orange = Color.FromArgb(240, 164, 70);

        public static readonly Font Title = new Font("Georgia", 16, FontStyle.Bold);
        public static readonly Font Head = new Font("Georgia", 11, FontStyle.Bold);
        public static readonly Font Body = new Font("Segoe UI", 9.5f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font SmallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        public static readonly Font Button = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        public static readonly Font Play = new Font("Georgia", 15, FontStyle.Bold);
    }
}
