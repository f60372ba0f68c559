/*
 * Draws and drives a vertical scrollbar whose Value runs from 0 to Maximum, with ViewportSize
 * setting both the thumb's share of the track and the paging and wheel steps. Every change to
 * Value goes through its setter, which clamps, repaints and raises ValueChanged only when the
 * number actually changes. ThumbRect turns that state into pixels for painting, hit-testing and
 * dragging. A drag records the pointer Y and value on mouse down and recomputes Value from the
 * offset on each move until mouse up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelnoNex.Core
{
    // Custom dark owner-painted vertical scrollbar.
    internal sealed class DarkScrollBar : Control
    {
        private int _max;
        private int _value;
        private int _view = 1;
        private bool _drag;
        private int _dragY;
        private int _dragStart;
        private bool _hover;

        public event EventHandler ValueChanged;

        public int Maximum
        {
            get { return _max; }
            // Lowering Maximum pulls Value down through its setter, so listeners hear of the
            // clamp.
            set { _max = Math.Max(0, value); if (_value > _max) Value = _max; Invalidate(); }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamps into 0.._max; with _max at 0 every assignment becomes 0.
                int v = Math.Max(0, Math.Min(_max, value));
                if (v == _value) return;
                _value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public int ViewportSize
        {
            get { return _view; }
            set { _view = Math.Max(1, value); Invalidate(); }
        }

        public DarkScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = 12;
            TabStop = false;
            BackColor = Theme.Sidebar;
        }

        private Rectangle ThumbRect()
        {
            Rectangle track = new Rectangle(2, 6, Width - 4, Math.Max(8, Height - 12));
            if (_max <= 0) return Rectangle.Empty;
            // Thumb height is the visible share of the content, at least 28 px. Example: Height
            // 200 gives track 188; view 100, max 300 gives 188*100/400 = 47.
            int thumbH = Math.Max(28, (int)(track.Height * (double)_view / (_view + _max)));
            thumbH = Math.Min(track.Height, thumbH);
            int range = track.Height - thumbH;
            // Continuing the example, range is 141 and value 150 puts the thumb 70 px down, at Y
            // 76.
            int thumbY = track.Y + (_max == 0 ? 0 : (int)(range * ((double)_value / _max)));
            return new Rectangle(track.X, thumbY, track.Width, thumbH);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            e.Graphics.Clear(BackColor);
            if (_max <= 0) return;
            var track = new Rectangle(3, 8, Math.Max(4, Width - 6), Height - 16);
            Theme.FillRound(e.Graphics, track, 4, Color.FromArgb(18, 12, 28));
            var thumb = ThumbRect();
            if (thumb.Height > 0)
                Theme.FillRound(e.Graphics, thumb, 4, _hover || _drag ? Theme.Accent : Color.FromArgb(120, Theme.Accent));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
        /// <summary>
        /// While dragging, hover stays set so the thumb keeps its bright colour if the pointer
        /// leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { if (!_drag) { _hover = false; Invalidate(); } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            var thumb = ThumbRect();
            if (thumb.Contains(e.Location))
            {
                _drag = true;
                _dragY = e.Y;
                _dragStart = _value;
                Capture = true;
                return;
            }
            // A click off the thumb pages one viewport toward the click.
            if (e.Y < thumb.Y) Value -= _view; else Value += _view;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_drag) return;
            var track = new Rectangle(2, 6, Width - 4, Height - 12);
            int thumbH = ThumbRect().Height;
            int range = Math.Max(1, track.Height - thumbH);
            int dy = e.Y - _dragY;
            // Pixel offset scales to value by _max/range: with range 141 and max 300, dragging 47
            // px adds 100.
            Value = _dragStart + (int)(dy / (double)range * _max);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _drag = false;
            Capture = false;
            // Hover was frozen during the drag, so it is recomputed from the cursor's current
            // position.
            _hover = ClientRectangle.Contains(PointToClient(MousePosition));
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each notch moves a quarter viewport, at least 1; positive delta (wheel up) lowers
            // Value.
            int step = Math.Max(1, _view / 4);
            Value -= Math.Sign(e.Delta) * step;
            var hme = e as HandledMouseEventArgs;
            // Marks the wheel event handled once it has been used here.
            if (hme != null) hme.Handled = true;
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Lets other controls forward wheel deltas and scroll by the same step as OnMouseWheel.
        /// </summary>
        public void Wheel(int delta)
        {
            int step = Math.Max(1, _view / 4);
            Value -= Math.Sign(delta) * step;
        }
    }
}
