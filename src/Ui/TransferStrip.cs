/*
 * A self-painted status strip with two text lines, a thin progress bar and a cancel button that
 * raises Cancel. Show sets the text, detail and fraction. A negative fraction runs a 40 ms timer
 * that advances _phase to slide a segment along the bar; a value of 0 or more fills the bar in
 * proportion. The timer stops whenever the strip is hidden.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelnoNex.Ui
{
    // Лёгкая полоса прогресса: бегущий отрезок при неопределённом размере,
    // полоса при известном. Всё рисуется само, без ProgressBar.
    internal sealed class TransferStrip : Control
    {
        private string _text = "";
        private string _detail = "";
        private double _fraction = -1; // -1 — неизвестно, 0..1 — идёт
        /// <summary>
        /// Position of the sliding segment in 0..999, advanced by 6 per tick, so one pass takes
        /// about 167 ticks, roughly 6.7 s.
        /// </summary>
        private int _phase;
        private readonly Timer _anim;
        private readonly Core.DarkButton _cancel;

        public event Action Cancel;

        public TransferStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 58;
            BackColor = Core.Theme.Surface;

            _cancel = new Core.DarkButton { Text = "Отмена", Primary = false, Size = new Size(86, 30), Font = Core.Theme.UiSmall };
            _cancel.Click += new EventHandler(delegate { if (Cancel != null) Cancel(); });
            Controls.Add(_cancel);

            _anim = new Timer { Interval = 40 };
            _anim.Tick += new EventHandler(delegate { _phase = (_phase + 6) % 1000; Invalidate(); });
        }

        public void Show(string text, double fraction, string detail)
        {
            _text = text ?? ""; _detail = detail ?? ""; _fraction = fraction;
            // The timer runs only while the strip is visible. A hidden strip is first shown, and
            // then the timer is set for an unknown fraction.
            _anim.Enabled = fraction < 0 && Visible;
            if (!Visible) { Visible = true; _anim.Enabled = fraction < 0; }
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) _anim.Enabled = false;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // _cancel is still null when setting Height in the constructor triggers layout, before
            // the button is created.
            if (_cancel != null) _cancel.Location = new Point(Width - _cancel.Width - 10, 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Core.Theme.Prepare(g);
            g.Clear(BackColor);
            using (Pen line = new Pen(Core.Theme.Border)) g.DrawLine(line, 0, 0, Width, 0);

            // Leaves room for the button plus 10 px margins on each side and between.
            int textW = Width - _cancel.Width - 30;
            TextRenderer.DrawText(g, _text, Core.Theme.UiSmall, new Rectangle(10, 6, textW, 18), Core.Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, _detail, Core.Theme.UiSmall, new Rectangle(10, 24, textW, 16), Core.Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            Rectangle bar = new Rectangle(10, Height - 12, Width - 20, 5);
            Core.Theme.FillRound(g, bar, 2, Core.Theme.SurfaceHover);
            if (_fraction >= 0)
            {
                // Fractions above 1 are capped at 1; at width 380 a fraction of 0.5 gives 190 px.
                // Fills of 3 px or less are not drawn.
                int w = (int)Math.Round(bar.Width * Math.Min(1, _fraction));
                if (w > 3) Core.Theme.FillRound(g, new Rectangle(bar.X, bar.Y, w, bar.Height), 2, Core.Theme.Accent);
            }
            else
            {
                int seg = bar.Width / 4;
                // x runs from bar.X - seg up to the bar's right end, so the segment slides in from
                // the left and out on the right, clipped by Intersect. With width 400, seg 100 and
                // phase 500: x = 10 + 250 - 100 = 160.
                int x = bar.X + (int)((bar.Width + seg) * (_phase / 1000.0)) - seg;
                Rectangle r = Rectangle.Intersect(bar, new Rectangle(x, bar.Y, seg, bar.Height));
                if (r.Width > 3) Core.Theme.FillRound(g, r, 2, Core.Theme.Accent);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed together with the control.
            if (disposing) _anim.Dispose();
            base.Dispose(disposing);
        }
    }
}
