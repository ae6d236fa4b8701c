/*
 * A custom-painted, clickable tile that shows one cue: its title, a countdown timer, a state line,
 * pause and repeat glyphs in the bottom corners, and a progress bar while playing. Outside code
 * sets the public fields, and the tile reads them only when it paints. Corner maps a click point
 * onto the same bottom corner zones that OnPaint draws. Hover is tracked privately and triggers a
 * repaint on mouse enter and leave.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BELNONEX
{
    public sealed class Pad : Control
    {
        /// <summary>
        /// The Cue being null marks an empty pad. Progress is treated as a 0..1 fraction, and
        /// Remaining is in the same units as the cue's times.
        /// </summary>
        public Cue Cue; public int Number; public bool Blink, Playing, Paused, Missing; public double Progress, Remaining; public string Hotkey; public int TimerFontSize = 14, TitleFontSize = 14;
        bool hover;
        /// <summary>
        /// User painting with optimized double buffering draws each frame off screen, and
        /// ResizeRedraw repaints the whole tile whenever its size changes.
        /// </summary>
        public Pad() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; TabStop = true; AccessibleRole = AccessibleRole.PushButton; }
        /// <summary>
        /// -1 for the pause corner at the bottom left, 1 for the repeat corner at the bottom right,
        /// 0 elsewhere or on an empty pad.
        /// </summary>
        public int Corner(Point p) { return Cue == null || p.Y < Height - 38 ? 0 : p.X < 52 ? -1 : p.X > Width - 56 ? 1 : 0; }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The rectangle is inset so there is room for the shadow box, which is drawn 2 pixels
            // lower.
            Graphics g = e.Graphics; g.Clear(Look.Background); g.SmoothingMode = SmoothingMode.AntiAlias; Rectangle r = new Rectangle(1, 1, Width - 5, Height - 6);
            // Below 10 pixels the tile stays cleared to the background and nothing else is drawn.
            if (r.Width < 10 || r.Height < 10) return;
            bool empty = Cue == null;
            Color baseColor = empty ? Look.Surface : Color.FromArgb(Cue.Color);
            Color txt = empty ? Look.Muted : Look.Mix(baseColor, Look.Ink, .48f); Color fill = empty ? Color.FromArgb(243, 245, 243) : Look.Mix(baseColor, Color.FromArgb(253, 252, 247), .68f);
            if (Look.IsDark) { txt = empty ? Look.Muted : Look.Mix(baseColor, Look.Ink, .65f); fill = empty ? Look.Surface : Look.Mix(baseColor, Look.Surface, .78f); }
            if (hover) fill = Look.Mix(fill, Look.Ink, .07f);
            // Playing replaces any hover tint, and an active blink below replaces the playing
            // fill.
            if (Playing) fill = Look.IsDark ? Color.FromArgb(34, 69, 58) : Color.FromArgb(217, 236, 222);
            if (!empty) Look.Box(g, new RectangleF(r.X, r.Y + 2, r.Width, r.Height), 12, Look.IsDark ? Color.FromArgb(16, 21, 25) : Color.FromArgb(218, 224, 220), Color.Empty);
            // The blink fill is blue for a looping cue and red otherwise.
            if (Playing && !Paused && Blink) fill = Cue != null && Cue.Loop ? Color.FromArgb(35, 104, 205) : Color.FromArgb(193, 48, 57);
            // The outline is chosen in priority order: playing, then focused, then empty, then the
            // cue color.
            Look.Box(g, r, 12, fill, Playing ? Color.FromArgb(72, 137, 98) : Focused ? Look.Accent : empty ? Look.Line : Look.Mix(baseColor, Look.Line, .45f));
            // An empty pad shows only a centered glyph, which matches Corner returning 0 for it.
            if (empty) { Look.Icon(g, "\uE710", new Rectangle(Width / 2 - 10, Height / 2 - 10, 20, 20), Look.Muted, 14); return; }
            // With TimerFontSize 14, topHeight is (int)22.4 + 8 = 30 and titleTop is max(45, 35) =
            // 45.
            int topHeight = (int)(TimerFontSize * 1.6) + 8; int titleTop = Math.Max(45, topHeight + 5);
            Rectangle t = new Rectangle(12, titleTop, Width - 24, Math.Max(20, Height - titleTop * 2));
            using (Font titleFont = new Font("Segoe UI", TitleFontSize, FontStyle.Bold))
                Look.Text(g, Cue.Title, titleFont, t, Playing && !Paused && Blink ? Color.White : Look.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            // If End is set, the range runs from Start to End; otherwise it runs from Start to
            // Duration. For example, Start 5, End 0 and Duration 65 give a range of 60. The result
            // is never negative.
            double range = Math.Max(0, Cue.End > 0 ? Cue.End - Cue.Start : Cue.Duration - Cue.Start);
            // While playing, Remaining is rounded up, so 12.3 shows as 13; otherwise both sides
            // show the full range.
            string timer = MainForm.TimeText(Playing ? Math.Ceiling(Remaining) : range) + "/" + MainForm.TimeText(range);
            using (Font timerFont = new Font("Segoe UI", TimerFontSize, FontStyle.Bold))
                Look.Text(g, timer, timerFont, new Rectangle(8, 3, Width - 16, topHeight), Playing && !Paused && Blink ? Color.White : txt, TextFormatFlags.HorizontalCenter);
            // The missing-file text takes precedence over the pause text.
            string state = Missing ? "Нет файла" : Paused ? "Пауза" : "";
            using (Font f = new Font("Segoe UI", 9)) Look.Text(g, state, f, new Rectangle(50, Height - 31, Math.Max(1, Width - 100), 19), Missing ? Color.IndianRed : txt, TextFormatFlags.EndEllipsis);
            // The bottom corners pause this track (▶ / Ⅱ) and switch its repeat (∞, marked when on).
            using (Font f = new Font("Segoe UI", 12, FontStyle.Bold)) { Look.Text(g, Playing && !Paused ? "Ⅱ" : "▶", f, new Rectangle(6, Height - 36, 44, 28), txt, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); Look.Text(g, "∞", f, new Rectangle(Width - 54, Height - 36, 44, 28), Cue.Loop ? Look.Accent : Look.Mix(txt, fill, .45f), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
            // Progress is clamped to 0..1, so with a Width of 200 and a Progress of 0.5 the bar is
            // 84 pixels wide.
            if (Playing) { using (SolidBrush b = new SolidBrush(Color.FromArgb(64, 126, 92))) g.FillRectangle(b, 14, Height - 10, (int)((Width - 32) * Math.Max(0, Math.Min(1, Progress))), 3); }
        }
    }
}
