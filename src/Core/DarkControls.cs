using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelnoNex.Core
{
    /// <summary>
    /// Owner-drawn rounded button. Primary buttons are filled with AccentColor; the others are
    /// outlined in it.
    /// </summary>
    internal sealed class DarkButton : Control
    {
        private bool _hover, _down;

        public bool Primary { get; set; } = true;
        public Color AccentColor { get; set; } = Theme.Accent;

        public DarkButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            Size = new Size(118, 40);
            Font = Theme.Ui;
            Cursor = Cursors.Hand;
            BackColor = Color.Transparent;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            var r = new Rectangle(0, 0, Width, Height);
            Color text;
            if (!Enabled)
            {
                Theme.FillRound(g, r, 10, Theme.Surface);
                text = Theme.Muted;
            }
            else if (Primary)
            {
                Color fill = _down ? ControlPaint.Dark(AccentColor, 0.1f) : _hover ? ControlPaint.Light(AccentColor, 0.25f) : AccentColor;
                Theme.FillRound(g, r, 10, fill);
                text = Color.White;
            }
            else
            {
                Theme.FillRound(g, r, 10, _hover || _down ? Theme.SurfaceHover : Theme.SurfaceAlt);
                Theme.DrawRound(g, r, 10, _hover ? AccentColor : Theme.Border, 1f);
                text = Theme.Text;
            }
            TextRenderer.DrawText(g, Text, Font, r, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Dark rounded frame around a borderless TextBox. Text, TextChanged and focus belong to the
    /// inner box; Enter in it raises InputEnter instead of the system beep.
    /// </summary>
    internal sealed class DarkTextBox : Control
    {
        // Created in the initializer, before the base constructor, which may already read Text.
        private readonly TextBox _box = new TextBox();
        private readonly Label _placeholder;

        public event EventHandler InputEnter;

        public DarkTextBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            _box.BorderStyle = BorderStyle.None;
            _box.BackColor = Theme.InputBg;
            _box.ForeColor = Theme.Text;
            _box.Font = Theme.Ui;
            _placeholder = new Label
            {
                AutoSize = false, BackColor = Theme.InputBg, ForeColor = Theme.Muted, Font = Theme.Ui,
                TextAlign = ContentAlignment.MiddleLeft, Visible = false, Cursor = Cursors.IBeam
            };
            _box.TextChanged += (s, e) => { SyncPlaceholder(); OnTextChanged(e); };
            _box.GotFocus += (s, e) => Invalidate();
            _box.LostFocus += (s, e) => { SyncPlaceholder(); Invalidate(); };
            _box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                InputEnter?.Invoke(this, EventArgs.Empty);
            };
            _placeholder.Click += (s, e) => FocusInput();
            Controls.Add(_placeholder);
            Controls.Add(_box);
            Height = 46;
        }

        public override string Text
        {
            get { return _box.Text; }
            set { _box.Text = value; }
        }

        public bool UseSystemPasswordChar
        {
            get { return _box.UseSystemPasswordChar; }
            set { _box.UseSystemPasswordChar = value; }
        }

        public HorizontalAlignment TextAlign
        {
            get { return _box.TextAlign; }
            set { _box.TextAlign = value; }
        }

        public string Placeholder
        {
            get { return _placeholder.Text; }
            set { _placeholder.Text = value; SyncPlaceholder(); }
        }

        public void FocusInput()
        {
            _placeholder.Visible = false;
            _box.Visible = true;
            _box.Focus();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); FocusInput(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The single-line box keeps its font height; it is centred vertically inside the frame.
            int h = _box.PreferredHeight;
            _box.Bounds = new Rectangle(14, Math.Max(2, (Height - h) / 2), Math.Max(10, Width - 28), h);
            _placeholder.Bounds = new Rectangle(_box.Left, 2, _box.Width, Math.Max(h, Height - 4));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            Theme.PaintInput(g, ClientRectangle, _box.Focused);
        }

        /// <summary>
        /// The placeholder takes the box's place rather than lying over it, since sibling z-order
        /// is not kept on every platform; a click on it brings the box back.
        /// </summary>
        private void SyncPlaceholder()
        {
            bool show = !string.IsNullOrEmpty(_placeholder.Text) && _box.TextLength == 0 && !_box.Focused;
            _placeholder.Visible = show;
            _box.Visible = !show;
        }
    }
}
