using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelnoNex.Core
{
    /// <summary>
    /// Fully owner-drawn dark dropdown. Replaces WinForms ComboBox whose native popup ignores
    /// our theme and renders as a light native list.
    /// </summary>
    internal sealed class DarkComboBox : Control
    {
        /// <summary>
        /// Items are stored as plain objects; the visible text is each item's ToString, and the
        /// original object comes back through ItemAt or SelectedItem.
        /// </summary>
        private readonly List<object> _items = new List<object>();
        /// <summary>
        /// -1 means nothing selected; with a non-empty list the setter can never produce -1 again,
        /// only ClearItems can.
        /// </summary>
        private int _selected = -1;
        private bool _hover;
        private bool _open;
        /// <summary>
        /// Latest popup, kept so it can be disposed on the next open or together with the control.
        /// </summary>
        private ToolStripDropDown _drop;

        public event EventHandler SelectedIndexChanged;

        public DarkComboBox()
        {
            // All drawing happens in OnPaint, and the layout depends on Width and Height, so a
            // resize must repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 46;
            Font = Theme.Ui;
            Cursor = Cursors.Hand;
            TabStop = true;
            BackColor = Theme.Bg;
        }

        public int Count { get { return _items.Count; } }

        public void ClearItems()
        {
            _items.Clear();
            // Selection is reset silently here: SelectedIndexChanged is not raised.
            _selected = -1;
            Invalidate();
        }

        public void AddItem(object item)
        {
            // Adding does not select anything; the box stays blank until SelectedIndex is set.
            _items.Add(item);
            Invalidate();
        }

        public object ItemAt(int index) { return _items[index]; }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Out-of-range values are clamped rather than rejected: with 3 items, 7 becomes 2
                // and -5 becomes 0; an empty list always gives -1.
                int next = _items.Count == 0 ? -1 : Math.Max(0, Math.Min(_items.Count - 1, value));
                // Re-picking the current item repaints nothing and raises no event.
                if (next == _selected) return;
                _selected = next;
                Invalidate();
                if (SelectedIndexChanged != null)
                {
                    SelectedIndexChanged(this, EventArgs.Empty);
                }
            }
        }

        public object SelectedItem
        {
            get
            {
                if (_selected < 0 || _selected >= _items.Count) return null;
                return _items[_selected];
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); }

        protected override void OnClick(EventArgs e)
        {
            if (Enabled) ShowDrop();
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            using (var bg = new SolidBrush(BackColor))
            {
                g.FillRectangle(bg, ClientRectangle);
            }
            // The input frame is highlighted only while enabled and either hovered or open.
            Theme.PaintInput(g, ClientRectangle, Enabled && (_hover || _open));

            string text = SelectedItem != null ? SelectedItem.ToString() : "";
            // Text starts at x 14 and ends at Width-34, which leaves room for the chevron drawn
            // between Width-28 and Width-16.
            var textRect = new Rectangle(14, 0, Math.Max(20, Width - 48), Height);
            TextRenderer.DrawText(g, text, Theme.Ui, textRect,
                Enabled ? Theme.Text : Theme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Chevron
            using (var pen = new Pen(Enabled ? Theme.Muted : Theme.Border, 1.6f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // For the default height 46, cy is 23 and the V runs (W-28,21) to (W-22,27) to
                // (W-16,21): 12 px wide, 6 px deep.
                int cx = Width - 22;
                int cy = Height / 2;
                g.DrawLines(pen, new[] {
                    new Point(cx - 6, cy - 2),
                    new Point(cx,     cy + 4),
                    new Point(cx + 6, cy - 2)
                });
            }
        }

        private void ShowDrop()
        {
            // The Closed handler clears _open, so a click while the popup is up does nothing.
            if (_open) return;
            // Only the newest dropdown is kept; the one before it goes now, the last with the box.
            if (_drop != null) _drop.Dispose();
            var menu = _drop = new ToolStripDropDown();
            Theme.StyleMenu(menu);
            menu.Padding = new Padding(6);
            // The popup is never narrower than the box itself.
            menu.MinimumSize = new Size(Width, 0);

            if (_items.Count == 0)
            {
                // A disabled placeholder keeps the popup from opening empty and cannot be picked.
                var empty = new ToolStripMenuItem("(пусто)") { Enabled = false };
                menu.Items.Add(empty);
            }
            else
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    // Copied per iteration so each click handler captures its own index instead of
                    // the shared loop variable.
                    int idx = i;
                    // Width-12 offsets the 6 px padding on each side; for a 300 px box, each row
                    // is 288 px, and never below 200.
                    var item = new ToolStripMenuItem(_items[i] != null ? _items[i].ToString() : "")
                    {
                        AutoSize = false,
                        Width = Math.Max(200, Width - 12),
                        Height = 34,
                        Font = Theme.Ui,
                        ForeColor = (idx == _selected) ? Color.White : Theme.Text
                    };
                    // Going through the setter applies the clamp, the repaint and the event.
                    item.Click += delegate { SelectedIndex = idx; };
                    menu.Items.Add(item);
                }
            }
            // Resetting _open here is what lets the next click open the popup again and drops the
            // highlight.
            menu.Closed += delegate { _open = false; Invalidate(); };
            _open = true;
            Invalidate();
            // Shown one pixel up, so the popup overlaps the box's bottom edge.
            menu.Show(this, new Point(0, Height - 1));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _drop != null) _drop.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Owner-drawn checkbox. The native WinForms CheckBox never updates its theme colors,
    /// so the box stays a white Windows rectangle on a dark background.
    /// </summary>
    internal sealed class DarkCheckBox : Control
    {
        private bool _checked;
        private bool _hover;

        public event EventHandler CheckedChanged;

        public DarkCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 32;
            Cursor = Cursors.Hand;
            Font = Theme.Ui;
            BackColor = Theme.Bg;
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                if (CheckedChanged != null)
                {
                    CheckedChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Sets the width (minimum 80) and fits the height to the wrapped text using the same
        /// Width-40 text area as OnPaint; e.g. width 300 measures within 260 px, and two lines of
        /// about 36 px give a height of 44.
        /// </summary>
        public void WrapToWidth(int width)
        {
            Width = Math.Max(80, width);
            TextFormatFlags flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            Size measured = TextRenderer.MeasureText(Text ?? "", Font,
                new Size(Math.Max(40, Width - 40), 2000), flags);
            // The 8 px matches the 4 px top and bottom margins of the text rectangle; 36 keeps
            // room for the box.
            Height = Math.Max(36, measured.Height + 8);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Same measurement as WrapToWidth but without resizing; a proposed width of 10 or less
            // falls back to the current width.
            int width = proposedSize.Width > 10 ? proposedSize.Width : Math.Max(Width, 80);
            TextFormatFlags flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            Size measured = TextRenderer.MeasureText(Text ?? "", Font,
                new Size(Math.Max(40, width - 40), 2000), flags);
            return new Size(width, Math.Max(36, measured.Height + 8));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); }

        protected override void OnClick(EventArgs e)
        {
            // Toggling through the setter means every click raises CheckedChanged.
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            using (var bg = new SolidBrush(BackColor))
            {
                g.FillRectangle(bg, ClientRectangle);
            }

            // At the default height 32 the 20 px box sits centered with 6 px above and below.
            var box = new Rectangle(0, 6, 20, 20);
            Theme.FillRound(g, box, 5, _checked ? Theme.Accent : Theme.InputBg);
            // Border is AccentHot when checked, otherwise Accent on hover and Border at rest.
            Theme.DrawRound(g, box, 5, _checked ? Theme.AccentHot : (_hover ? Theme.Accent : Theme.Border), 1f);

            if (_checked)
            {
                using (var pen = new Pen(Color.White, 1.8f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLines(pen, new[] {
                        new Point(box.X + 4, box.Y + 10),
                        new Point(box.X + 8, box.Y + 14),
                        new Point(box.X + 15, box.Y + 6)
                    });
                }
            }

            // Text begins 12 px right of the box; the trailing 8 px and the 4 px margins match the
            // measuring code.
            var textRect = new Rectangle(32, 4, Math.Max(20, Width - 40), Height - 8);
            TextRenderer.DrawText(g, Text, Font, textRect, Theme.Text,
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        }
    }

    /// <summary>
    /// Dark in-theme message dialog. The native WinForms MessageBox renders with
    /// the stock light Windows caption bar and light body. Usage mirrors
    /// System.Windows.Forms.MessageBox.Show so call sites barely change.
    /// </summary>
    internal static class DarkDialog
    {
        public static DialogResult Show(IWin32Window owner, string text, string title,
                                        MessageBoxButtons buttons = MessageBoxButtons.OK,
                                        bool danger = false)
        {
            using (var form = new Form())
            {
                Theme.StyleForm(form);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                // Provisional size; the final height is set after layout.
                form.ClientSize = new Size(500, 240);
                form.Text = title;
                form.Padding = new Padding(32);

                // The body width 436 leaves the 32 px margin on both sides of the 500 px form.
                var body = Theme.WrapText(text, 32, 24, 436, Theme.Text, Theme.Ui);
                form.Controls.Add(body);

                // Buttons sit at least at y 150 or 28 px below the text: a body ending at 90 gives
                // 150, one ending at 200 gives 228.
                int rowTop = Math.Max(150, body.Bottom + 28);
                var primary = new DarkButton
                {
                    Text = "OK",
                    Primary = true,
                    Bounds = new Rectangle(348, rowTop, 120, 44)
                };
                if (danger) primary.AccentColor = Theme.Danger;
                // For YesNo, a second handler added below runs after this one and overwrites OK
                // with Yes.
                primary.Click += delegate { form.DialogResult = DialogResult.OK; form.Close(); };

                if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNo)
                {
                    primary.Text = buttons == MessageBoxButtons.YesNo ? "Да" : "OK";
                    var secondary = new DarkButton
                    {
                        Text = buttons == MessageBoxButtons.YesNo ? "Нет" : "Отмена",
                        Primary = false,
                        Bounds = new Rectangle(216, rowTop, 120, 44)
                    };
                    secondary.Click += delegate
                    {
                        form.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
                        form.Close();
                    };
                    form.Controls.Add(secondary);
                    // Zero-size rather than hidden: a hidden button can't be clicked, so Esc and
                    // Enter would do nothing.
                    var esc = new Button { DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel, Size = Size.Empty };
                    // Esc clicks this button, whose DialogResult closes the modal form with No or
                    // Cancel.
                    form.CancelButton = esc;
                    form.Controls.Add(esc);
                    if (buttons == MessageBoxButtons.YesNo)
                    {
                        primary.Click += delegate { form.DialogResult = DialogResult.Yes; };
                    }
                }

                form.Controls.Add(primary);
                // Enter closes with Yes or OK directly, without running the primary button's Click
                // handlers.
                var enter = new Button { DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK, Size = Size.Empty };
                form.AcceptButton = enter;
                form.Controls.Add(enter);

                var link = Theme.SiteLink();
                // 52 px below the row puts the link 8 px under the 44 px buttons.
                link.Location = new Point(32, rowTop + 52);
                form.Controls.Add(link);

                // Final height fits the link plus a 24 px bottom margin.
                form.ClientSize = new Size(500, link.Bottom + 24);
                // The using block disposes the form once the modal call returns.
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }
    }
}
