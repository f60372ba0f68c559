/*
 * Draws its own horizontal strip of session tabs and turns mouse input into selection and close
 * requests. The tab list and the selected index live here. Add, Remove and SelectIndex keep the
 * index valid and raise SelectionChanged, while OnPaint and Hit compute the same tab geometry so
 * clicks land on what was drawn. Hover state from mouse movement only changes colours. Clicking ×
 * raises TabClose but removes nothing, so removal is left to the handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    internal sealed class SessionTabs : Panel
    {
        private readonly List<SessionTab> _tabs = new List<SessionTab>();
        public IReadOnlyList<SessionTab> Tabs => _tabs;
        /// <summary>
        /// -1 means none for each field: no selection, no hovered tab, no hovered close button.
        /// _hoverClose holds the index of the tab whose × is under the cursor.
        /// </summary>
        private int _selected = -1, _hover = -1, _hoverClose = -1;
        public int SelectedIndex => _selected;
        public SessionTab Selected => _selected >= 0 && _selected < _tabs.Count ? _tabs[_selected] : null;
        public event Action<SessionTab> SelectionChanged;
        public event Action<SessionTab> TabClose;

        public SessionTabs()
        {
            Height = 42;
            Dock = DockStyle.Top;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Each added tab becomes selected, which raises SelectionChanged for it.
        /// </summary>
        public void Add(SessionTab tab) { _tabs.Add(tab); SelectIndex(_tabs.Count - 1); Invalidate(); }

        public void Remove(SessionTab tab)
        {
            var i = _tabs.IndexOf(tab);
            if (i < 0) return;
            _tabs.RemoveAt(i);
            // Removing a tab before the selected one shifts the index with it, so the same tab
            // stays selected. Removing the selected tab selects the one that slid into its slot,
            // or the new last one at the end. An empty list gives -1.
            if (i < _selected) _selected--;
            if (_selected >= _tabs.Count) _selected = _tabs.Count - 1;
            // Raised on every successful removal, even when the same tab stays selected, and with
            // null once the list is empty.
            SelectionChanged?.Invoke(Selected);
            Invalidate();
        }

        public void SelectIndex(int i)
        {
            // Any out-of-range index, including -1, clears the selection and reports null instead
            // of throwing.
            if (i < 0 || i >= _tabs.Count) { _selected = -1; SelectionChanged?.Invoke(null); Invalidate(); return; }
            _selected = i; SelectionChanged?.Invoke(Selected); Invalidate();
        }

        public void RefreshTitles() => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Prepare(g);
            g.Clear(Theme.Bg);
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            int x = 10;
            for (int i = 0; i < _tabs.Count; i++)
            {
                var t = _tabs[i];
                // Width is the title width plus 48 px for the dot, the padding and the ×, capped
                // at 220, so a 100 px title gives a 148 px tab. A null title is measured and drawn
                // as "SSH". Hit repeats this formula, so the two must change together.
                int w = System.Math.Min(220, TextRenderer.MeasureText(t.Title ?? "SSH", Theme.UiSmall).Width + 48);
                var r = new Rectangle(x, 6, w, Height - 10);
                bool sel = i == _selected;
                Theme.FillRound(g, r, 8, sel ? Theme.SurfaceAlt : (i == _hover ? Theme.Surface : Theme.Bg));
                using (var b = new SolidBrush(t.Alive ? Theme.Success : Theme.Muted))
                    g.FillEllipse(b, r.X + 10, r.Y + (r.Height - 7) / 2, 7, 7);
                TextRenderer.DrawText(g, t.Title ?? "SSH", Theme.UiSmall, new Rectangle(r.X + 22, r.Y, r.Width - 40, r.Height),
                    sel ? Theme.Text : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // The drawn × box is 14 px square, but Hit treats the whole right 20 px of the
                // tab, at full height, as the close zone.
                var cb = new Rectangle(r.Right - 20, r.Y + (r.Height - 14) / 2, 14, 14);
                TextRenderer.DrawText(g, "×", Theme.UiSmall, cb, i == _hoverClose ? Theme.Danger : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x += w + 6;
            }
            if (_tabs.Count == 0)
                TextRenderer.DrawText(g, "Нет сессий — выберите хост слева или создайте новый", Theme.UiSmall,
                    new Rectangle(16, 0, Width - 32, Height), Theme.Muted, TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Hit(e.Location, out var i, out var close);
            // Repaints only when the hovered tab or the close-hover state changes, not on every
            // mouse move.
            if (i != _hover || (close ? i : -1) != _hoverClose) { _hover = i; _hoverClose = close ? i : -1; Invalidate(); }
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e) { _hover = _hoverClose = -1; Invalidate(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            Hit(e.Location, out var i, out var close);
            if (i < 0) return;
            if (close) TabClose?.Invoke(_tabs[i]);
            else SelectIndex(i);
        }

        /// <summary>
        /// Walks the tabs with the same start x, gap and width as OnPaint. A point between tabs or
        /// past the last one leaves tab at -1.
        /// </summary>
        private void Hit(Point p, out int tab, out bool close)
        {
            tab = -1; close = false;
            int x = 10;
            for (int i = 0; i < _tabs.Count; i++)
            {
                int w = System.Math.Min(220, TextRenderer.MeasureText(_tabs[i].Title ?? "SSH", Theme.UiSmall).Width + 48);
                var r = new Rectangle(x, 6, w, Height - 10);
                if (r.Contains(p)) { tab = i; close = new Rectangle(r.Right - 20, r.Y, 20, r.Height).Contains(p); return; }
                x += w + 6;
            }
        }
    }
}
