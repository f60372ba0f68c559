/*
 * A WinForms control that shows a terminal character grid and turns keyboard, mouse and clipboard
 * actions into bytes for the connection. Server bytes go through Feed to the parser, which updates
 * the buffer. RequestPaint then merges many updates into one repaint, and OnPaint reads each cell
 * through CellAtView, shifted back into history by _viewOff. Keys are turned into bytes in two
 * ways: MapKey in OnKeyDown handles special keys, and OnKeyPress handles printable characters;
 * both pass the bytes to Send, which raises DataReady. RecalcGrid works out columns and rows from
 * the client size and the cell size set by MeasureCells, then resizes the buffer and reports the
 * size through SizeChangedPty. _viewOff and the scrollbar are kept in step by SyncScroll.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Terminal
{
    /// <summary>
    /// IMessageFilter is implemented so that PreFilterMessage can catch wheel messages before the
    /// form gets them.
    /// </summary>
    internal sealed class TerminalControl : Control, IMessageFilter
    {
        public bool CopyOnSelect { get; set; }
        public bool CopyRightClick { get; set; } = true;
        public bool CopyCtrlShift { get; set; } = true;
        public bool CopyCtrlC { get; set; }

        /// <summary>
        /// The buffer is created with 80x24 cells and is resized only by RecalcGrid.
        /// </summary>
        private readonly TerminalBuffer _buffer;
        private readonly AnsiParser _parser;
        private Font _font;                 // регулярный, ячейка = глиф
        /// <summary>
        /// These cell sizes are defaults used until MeasureCells runs, which needs a window handle.
        /// </summary>
        private int _cellW = 8, _cellH = 16, _ascent;
        private bool _blink;
        private readonly Timer _blinkTimer, _ptyTimer;
        /// <summary>
        /// Selection ends are view cell coordinates (column, row on screen); X = -1 means there is
        /// no selection.
        /// </summary>
        private Point _selStart = new Point(-1, -1), _selEnd = new Point(-1, -1);
        private bool _selecting;
        private readonly Timer _paintCoalesce;
        /// <summary>
        /// Set by RequestPaint and cleared by the coalesce tick, so bytes that arrive between ticks
        /// lead to only one Invalidate.
        /// </summary>
        private bool _paintPending;
        private readonly StringFormat _glyph;
        private readonly DarkScrollBar _scroll;
        /// <summary>
        /// The number of lines scrolled back from live output, kept in the range 0..HistoryCount by
        /// ScrollView and the scrollbar handler.
        /// </summary>
        private int _viewOff;                 // >0 смотрим историю
        private bool _filterAdded;
        private TermTheme _theme = TermThemes.Current;
        private const int Pad = 12; // равные отступы: слева/сверху и справа/снизу

        public int Cols { get { return _buffer.Cols; } }
        public int Rows { get { return _buffer.Rows; } }
        public bool Connected { get; set; }

        public event Action<byte[]> DataReady;           // байты к SSH
        public event Action<int, int> SizeChangedPty;    // новый размер грида в символах

        public TerminalControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;

            _glyph = (StringFormat)StringFormat.GenericTypographic.Clone();
            _glyph.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            _glyph.Alignment = StringAlignment.Near;
            _glyph.LineAlignment = StringAlignment.Near;

            _buffer = new TerminalBuffer(80, 24);
            _parser = new AnsiParser(_buffer);
            _scroll = new DarkScrollBar { Dock = DockStyle.Right, Width = Pad };
            // The scrollbar holds the inverse of the offset: with Maximum 200, Value 200 means
            // live output and Value 170 means 30 lines back.
            _scroll.ValueChanged += delegate { _viewOff = Math.Max(0, _scroll.Maximum - _scroll.Value); Invalidate(); };
            Controls.Add(_scroll);

            ApplyTheme(TermThemes.Current);
            ApplyFont(Theme.Mono);

            _blinkTimer = new Timer { Interval = 530 };
            // Мигает только курсор, а не весь экран, иначе терминал мерцает раз в полсекунды
            _blinkTimer.Tick += delegate { _blink = !_blink; InvalidateCursor(); };
            _blinkTimer.Start();

            // Не перерисовываем терминал на каждый байт из сокета: OutputLoop может дать
            // сотни Feed() в секунду на быстром обмене. Invalidate склеиваем в один общий тик.
            _paintCoalesce = new Timer { Interval = 16 };
            // The timer stops itself on each tick, so it runs only while a paint is pending, and
            // there is at most one Invalidate per 16 ms.
            _paintCoalesce.Tick += delegate { _paintCoalesce.Stop(); if (_paintPending) { _paintPending = false; Invalidate(); } };
            _ptyTimer = new Timer { Interval = 40 };
            // RecalcGrid restarts this timer on every resize, so only the size that holds after 40
            // ms without a resize reaches SizeChangedPty.
            _ptyTimer.Tick += delegate { _ptyTimer.Stop(); if (SizeChangedPty != null) SizeChangedPty(_buffer.Cols, _buffer.Rows); };
        }

        /// <summary>
        /// forcePty skips the CanLayout check and reports the size at once, even if the grid did
        /// not change.
        /// </summary>
        public void ForceGrid() { RecalcGrid(false, true); }

        public void ApplyCopySettings(AppSettings s)
        {
            if (s == null) return;
            CopyOnSelect = s.CopyOnSelect;
            CopyRightClick = s.CopyRightClick;
            CopyCtrlShift = s.CopyCtrlShift;
            CopyCtrlC = s.CopyCtrlC;
        }

        /// <summary>Сменить шрифт; ячейка = измеренный глиф. Определение ТОЛЬКО здесь.</summary>
        public void ApplyFont(Font font)
        {
            // The old font is disposed and a new regular-style copy is made, so the caller keeps
            // ownership of the Font it passes in.
            if (_font != null) _font.Dispose();
            _font = new Font(font.FontFamily, font.Size, FontStyle.Regular, GraphicsUnit.Point); // терминал без bold
            if (_emojiFont != null) _emojiFont.Dispose();
            // The emoji font is 85% of the terminal font size, but never below 7 pt: 10 pt gives
            // 8.5 pt, 6 pt gives 7 pt. If it cannot be created it stays null, and DrawSurrogate
            // then draws nothing.
            try { _emojiFont = new Font("Segoe UI Emoji", Math.Max(7f, font.Size * 0.85f), FontStyle.Regular, GraphicsUnit.Point); }
            catch { _emojiFont = null; }
            // Without a handle MeasureCells returns early; OnHandleCreated measures again once a
            // handle exists.
            MeasureCells();
            RecalcGrid(false);
        }

        /// <summary>
        /// Measuring needs CreateGraphics, so cell size and grid are worked out again here. The
        /// wheel filter is hooked only if a parent already exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); MeasureCells(); RecalcGrid(false); HookWheelFilter(); }
        protected override void OnHandleDestroyed(EventArgs e) { UnhookWheelFilter(); base.OnHandleDestroyed(e); }

        // ГЛОБАЛЬНЫЙ перехват колёс мыши: WinForms отдаёт колесо под курсором ФОРМЕ,
        // а не ближайшему потомку; фильтр сообщений перехватывает WM_MOUSEWHEEL до
        // этого правила и направляет в нашу реализацию OnMouseWheel.
        private void HookWheelFilter()
        {
            // The flag prevents a second registration. With no parent yet, nothing is registered
            // until the handle is created again.
            if (_filterAdded || Parent == null) return;
            try { Application.AddMessageFilter(this); _filterAdded = true; } catch { }
        }
        private void UnhookWheelFilter()
        {
            if (!_filterAdded) return;
            try { Application.RemoveMessageFilter(this); } catch { }
            _filterAdded = false;
        }
        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                if (m.Msg != 0x020A) return false; // WM_MOUSEWHEEL
                if (!Visible || !IsHandleCreated || IsDisposed || Parent == null) return false;
                // Only wheel messages with the mouse pointer inside this control on screen are
                // taken; all other messages go on as normal.
                Rectangle pt = RectangleToScreen(ClientRectangle);
                if (!pt.Contains(Control.MousePosition)) return false;
                // The high word of WParam is the signed wheel delta: 0xFF88 read as a short is
                // -120, one notch down.
                int delta = unchecked((short)((m.WParam.ToInt64() >> 16) & 0xFFFF));
                // Returning true uses up the message, so the form under the pointer never scrolls
                // for it.
                OnMouseWheel(new HandledMouseEventArgs(MouseButtons.None, 0, 0, 0, delta));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Измерить ячейку по реальному глифу (MeasureString). Ключ выравнивания.</summary>
        private void MeasureCells()
        {
            if (_font == null || !IsHandleCreated) return;
            using (Graphics g = CreateGraphics())
            {
                // Eighty glyphs are measured and divided by 80, which averages out rounding per
                // glyph. A width of 640.4 gives 8 px. The width is never below 7 px and the height
                // never below 16 px.
                SizeF s = g.MeasureString(new string('X', 80), _font, PointF.Empty, _glyph);
                _cellW = Math.Max(7, (int)Math.Round(s.Width / 80.0));
                _cellH = Math.Max(16, (int)Math.Ceiling(_font.GetHeight(g)) + 1);
                // This is the point size converted to pixels: 10 pt at 96 DPI gives 13.
                _ascent = (int)(_font.Size * g.DpiY / 72f);
            }
        }

        /// <summary>ANSI-палитра по активной теме: палитра и форма курсора - данные, без перепайки рендера.</summary>
        public void ApplyTheme(TermTheme theme)
        {
            // A null theme falls back to the current global theme.
            _theme = theme ?? TermThemes.Current;
            BackColor = _theme.Background;
            if (_scroll != null) _scroll.BackColor = _theme.Background;
            // Фон подтягивает панель-контейнер: равные отступы по краям от бордюра
            if (Parent != null) Parent.BackColor = _theme.Background;
            Invalidate();
        }

        /// <summary>Вход: байты с сервера → парсер → перерисовка. Вся сеть - UTF-8.</summary>
        public void Feed(byte[] data, int count)
        {
            if (IsDisposed) return;
            // Live view stays live after new output. When the user has scrolled back, the offset
            // is left as it is.
            bool wasBottom = _viewOff == 0;
            _parser.Feed(data, count);
            if (wasBottom) _viewOff = 0;
            // The parser may have added history lines, so the scrollbar maximum must be updated.
            SyncScroll();
            RequestPaint();
        }

        /// <summary>Буфер очищается СИНХРОННО.</summary>
        public void Clear()
        {
            _buffer.Reset();
            _viewOff = 0;
            SyncScroll();
            // The control is invalidated at once instead of through the coalescing timer, so the
            // cleared screen shows without the 16 ms delay.
            Invalidate();
        }

        public void CopySelection()
        {
            string txt = GetSelectedText();
            // Any clipboard exception is dropped, and the copy then does nothing.
            if (!string.IsNullOrEmpty(txt)) { try { Clipboard.SetText(txt); } catch { } }
        }
        public void Paste()
        {
            try
            {
                if (!Clipboard.ContainsText()) return;
                string t = Clipboard.GetText();
                if (string.IsNullOrEmpty(t)) return;
                // Every line break becomes CR, as Enter sends: "a\r\nb\n" becomes "a\rb\r".
                t = t.Replace("\r\n", "\n").Replace('\n', '\r');
                // When the buffer reports bracketed paste mode, the text is wrapped in the start
                // and end paste markers, so the remote program can tell pasted text from typing.
                if (_buffer.BracketedPaste) t = "\u001b[200~" + t + "\u001b[201~";
                Send(Encoding.UTF8.GetBytes(t));
            }
            catch { }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); if (CanLayout()) RecalcGrid(true); }
        /// <summary>
        /// Layout is skipped without a handle, while the form is minimized, or when the client area
        /// is below 80x48 px, so a tiny or collapsed window cannot shrink the grid.
        /// </summary>
        private bool CanLayout()
        {
            if (!IsHandleCreated) return false;
            Form f = FindForm();
            if (f != null && f.WindowState == FormWindowState.Minimized) return false;
            return ClientSize.Width >= 80 && ClientSize.Height >= 48;
        }

        /// <summary>Пересчитать кол-во символов из размера окна; PTY - только после дебаунса.</summary>
        private void RecalcGrid(bool debouncePty, bool forcePty = false)
        {
            if (_cellW <= 0 || _cellH <= 0) return;
            if (!CanLayout() && !forcePty) return;
            int scW = _scroll != null ? _scroll.Width : 0;
            // The usable area is the client size minus padding on both sides and the scrollbar
            // width. For 800x600 with a 12 px scrollbar and 8x16 cells: width 764 gives 95
            // columns, height 576 gives 36 rows. The grid is never below 20x8.
            int cw = Math.Max(40, ClientSize.Width - Pad * 2 - scW);
            int ch = Math.Max(40, ClientSize.Height - Pad * 2);
            int newCols = Math.Max(20, cw / _cellW);
            int newRows = Math.Max(8, ch / _cellH);
            bool changed = newCols != _buffer.Cols || newRows != _buffer.Rows;
            if (changed) _buffer.Resize(newCols, newRows);
            // The non-short-circuit | still reports an unchanged size when forced. Debounced calls
            // restart the PTY timer; others raise the event at once.
            if (changed | forcePty)
            {
                if (debouncePty) { _ptyTimer.Stop(); _ptyTimer.Start(); }
                else if (SizeChangedPty != null) SizeChangedPty(_buffer.Cols, _buffer.Rows);
            }
            SyncScroll();
            Invalidate();
        }

        /// <summary>
        /// Keeps the scrollbar in line with the buffer: Maximum is the history count and Value is
        /// history minus offset. With 200 history lines and offset 30, Value is 170. Value is set
        /// only when it differs.
        /// </summary>
        private void SyncScroll()
        {
            if (_scroll == null) return;
            int hist = _buffer.HistoryCount;
            _scroll.ViewportSize = Math.Max(1, _buffer.Rows);
            _scroll.Maximum = hist; // Value = hist - off
            int want = Math.Max(0, hist - _viewOff);
            if (_scroll.Value != want) _scroll.Value = want;
        }

        /// <summary>Ячейка для отрисовки с учётом прокрутки истории.</summary>
        private TermCell CellAtView(int x, int y)
        {
            int absRow = _buffer.HistoryCount - _viewOff + y;
            if (absRow < _buffer.HistoryCount) return _buffer.HistoryCell(absRow, x);
            int vr = absRow - _buffer.HistoryCount;
            return (vr >= 0 && vr < _buffer.Rows && x >= 0 && x < _buffer.Cols)
                ? _buffer.Get(x, vr)
                : new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(_theme.Background);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.None;

            int ox = Pad, oy = Pad;
            Rectangle clip = e.ClipRectangle;
            // Only rows that meet the clip rectangle are drawn, with one extra row below. Clip top
            // 100 with padding 12 and 16 px cells starts at row 5. Columns are always drawn in
            // full.
            int ystart = Math.Max(0, (clip.Top - oy) / _cellH);
            int yend = Math.Min(_buffer.Rows - 1, (clip.Bottom - oy) / _cellH + 1);
            for (int y = ystart; y <= yend && y < _buffer.Rows; y++)
            {
                int x = 0;
                while (x < _buffer.Cols)
                {
                    TermCell cell = CellAtView(x, y);
                    int fgIdx = cell.Fg, bgIdx = cell.Bg;
                    bool rev = cell.Inverse || _buffer.ReverseVideo;
                    // Inverse, or reverse video for the whole screen, swaps the colour indexes
                    // before the theme lookup. Bold applies only to the foreground, where it
                    // brightens indexes 0..7.
                    if (rev) { int t = fgIdx; fgIdx = bgIdx; bgIdx = t; }
                    Color fg = _theme.Get(fgIdx, cell.Bold);
                    Color bg = _theme.Get(bgIdx, false);
                    // Selected cells ignore their own colours and use the theme's selection and
                    // foreground colours.
                    if (InSelection(x, y)) { bg = _theme.Selection; fg = _theme.Foreground; }
                    // Сгруппировать подряд идущие ячейки с одинаковыми цветом и атрибутами.
                    int n = 1;
                    while (x + n < _buffer.Cols)
                    {
                        TermCell c2 = CellAtView(x + n, y);
                        int f2 = c2.Fg, b2 = c2.Bg; bool r2 = c2.Inverse || _buffer.ReverseVideo;
                        if (r2) { int t2 = f2; f2 = b2; b2 = t2; }
                        bool sel2 = InSelection(x + n, y), selsame = sel2 == InSelection(x, y);
                        // A run ends when bold, underline or selection state changes. For
                        // unselected cells it also ends when the swapped colour indexes change.
                        // Inside a selection colours are not compared, since the selection colours
                        // replace them.
                        if (c2.Bold != cell.Bold || c2.Underline != cell.Underline || (!sel2 && (f2 != fgIdx || b2 != bgIdx || r2 != rev)) || !selsame)
                            break;
                        n++;
                    }
                    // One rectangle covers the whole run, so its background is filled once before
                    // glyphs are drawn.
                    Rectangle rect = new Rectangle(ox + x * _cellW, oy + y * _cellH, n * _cellW, _cellH);
                    using (SolidBrush bb = new SolidBrush(bg)) g.FillRectangle(bb, rect);
                    using (SolidBrush fb = new SolidBrush(fg))
                    {
                        for (int gx = 0; gx < n; gx++)
                        {
                            TermCell c3 = CellAtView(x + gx, y);
                            // A continuation cell has no glyph of its own; the wide glyph drawn
                            // from the cell before it spills over, since clipping is off.
                            if (c3.Cont) continue; // продолжение широкого глифа - клетку пропускаем
                            char ch = c3.Char;
                            // Empty and space cells need no glyph, because the background is
                            // already filled.
                            if (ch == 0 || ch == ' ') continue;
                            // Суррогатная пара SMP: второй суррогат лежит в Low; рисуем всю пару
                            // через TextRenderer.DrawText (GDI+ DrawString режет суррогат на пробелы).
                            if (c3.Low != 0)
                            {
                                // A pair followed by a continuation cell is centred across two
                                // cells instead of one.
                                bool dwide = x + gx + 1 < _buffer.Cols && CellAtView(x + gx + 1, y).Cont;
                                DrawSurrogate(g, ch, c3.Low, fg, ox + (x + gx) * _cellW, oy + y * _cellH, dwide ? 2 : 1);
                                continue;
                            }
                            // Each glyph is drawn at its own cell origin instead of as one string
                            // for the run, so columns stay on the _cellW grid whatever advance the
                            // font has.
                            g.DrawString(ch.ToString(), _font, fb, ox + (x + gx) * _cellW, oy + y * _cellH, _glyph);
                        }
                    }
                    if (cell.Underline)
                        using (Pen up = new Pen(fg)) g.DrawLine(up, rect.Left, rect.Bottom - 2, rect.Right, rect.Bottom - 2);
                    x += n;
                }
            }
            // Курсор - только в живом виде и пока терминал подключён (в disconnected мигал бы пустой чёрный терминал).
            if (_viewOff == 0 && Focused && Connected && _buffer.CursorVisible && _blink)
            {
                // The cursor is a bar a fifth of the cell wide, at least 2 px: 8 px cells give 2
                // px, 15 px cells give 3 px.
                Rectangle cr = new Rectangle(ox + _buffer.CursorX * _cellW, oy + _buffer.CursorY * _cellH, Math.Max(2, _cellW / 5), _cellH - 2);
                using (SolidBrush cb = new SolidBrush(Color.FromArgb(220, _theme.Cursor))) g.FillRectangle(cb, cr);
            }
        }

        // Шрифт моноширинный и без эмодзи-глифов: суррогатную пару (эмодзи SMP)
        // рисует отдельный шрифт эмодзи
        private Font _emojiFont;
        /// <summary>
        /// Draws a surrogate pair with the emoji font, centred in one or two cells. Nothing is
        /// drawn when that font is missing.
        /// </summary>
        private void DrawSurrogate(Graphics g, char hi, char lo, Color fg, int px, int py, int cells)
        {
            if (_emojiFont == null) return;
            string s = new string(new char[] { hi, lo });
            Rectangle rect = new Rectangle(px, py, _cellW * cells, _cellH);
            TextRenderer.DrawText(g, s, _emojiFont, rect, fg,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.NoClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        /// <summary>
        /// Positions become linear indexes, so the selection flows across line ends like text and
        /// the drag direction does not matter. With 80 columns, dragging from (70,2) to (5,3)
        /// covers indexes 230..245, so (79,2) is in it and (10,3) is not.
        /// </summary>
        private bool InSelection(int x, int y)
        {
            if (_selStart.X < 0 || _selEnd.X < 0) return false;
            int a = _selStart.Y * _buffer.Cols + _selStart.X, b = _selEnd.Y * _buffer.Cols + _selEnd.X;
            if (a > b) { int t = a; a = b; b = t; }
            int k = y * _buffer.Cols + x;
            return k >= a && k <= b;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // On the alternate screen the wheel sends one arrow key per 120 units of delta, at
            // least one: a delta of -240 sends two Down keys. On the normal screen it scrolls
            // history 5 lines.
            if (_buffer.AltScreen)
            {
                // Вторичный экран (nano/vim): колесо уходит приложению
                // СТРОКАМИ КЛАВИШ вверх/вниз, в её формате курсорных клавиш.
                string key = e.Delta > 0
                    ? (_buffer.ApplicationCursorKeys ? "\x1bOA" : "\x1b[A")
                    : (_buffer.ApplicationCursorKeys ? "\x1bOB" : "\x1b[B");
                int n = Math.Max(1, Math.Abs(e.Delta) / 120);
                for (int i = 0; i < n; i++) Send(Encoding.UTF8.GetBytes(key));
            }
            else ScrollView(e.Delta > 0 ? 5 : -5);
            HandledMouseEventArgs hm = e as HandledMouseEventArgs;
            if (hm != null) hm.Handled = true; // не пузырится в FlowLayoutPanel и не прокручивает её
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Positive values move back into history. The offset is clamped to 0..HistoryCount, so
        /// with 3 history lines, +5 from live stops at 3.
        /// </summary>
        private void ScrollView(int lines)
        {
            int hist = _buffer.HistoryCount;
            _viewOff = Math.Max(0, Math.Min(hist, _viewOff + lines));
            SyncScroll();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken on any click so that the keys that follow reach OnKeyDown.
            Focus();
            // A left press starts a selection with both ends on the clicked cell; OnMouseMove
            // moves the end while the button is held.
            if (e.Button == MouseButtons.Left) { _selecting = true; _selStart = _selEnd = CellAt(e.Location); Invalidate(); }
            else if (e.Button == MouseButtons.Right)
            {
                // PuTTY/SecureCRT-конвенция: ПКМ = вставка, а не вызов меню терминала.
                // Если на правый клик есть выделение - скопировать его.
                if (CopyRightClick && _selStart.X >= 0 && !string.IsNullOrEmpty(GetSelectedText())) CopySelection();
                else Paste();
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) { if (_selecting) { _selEnd = CellAt(e.Location); Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _selecting = false;
            // A click that did not drag selects nothing, so right-click and Ctrl+C go on to paste
            // and interrupt.
            if (e.Button == MouseButtons.Left && _selStart == _selEnd) { _selStart = _selEnd = new Point(-1, -1); Invalidate(); }
            // After a plain click the selection was just cleared, so CopySelection finds empty
            // text and copies nothing.
            if (e.Button == MouseButtons.Left && CopyOnSelect) CopySelection();
            base.OnMouseUp(e);
        }
        /// <summary>
        /// A double click copies whatever selection already exists; it selects no word here.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) { CopySelection(); base.OnMouseDoubleClick(e); }

        private Point CellAt(Point loc)
        {
            // Pixel positions are clamped to the grid. Points inside the left padding truncate
            // toward zero and become column 0: x = 5 gives (5-12)/8 = 0.
            int x = Math.Max(0, Math.Min(_buffer.Cols - 1, (loc.X - Pad) / _cellW));
            int y = Math.Max(0, Math.Min(_buffer.Rows - 1, (loc.Y - Pad) / _cellH));
            return new Point(x, y);
        }
        /// <summary>
        /// Reads through CellAtView, so it copies what is shown at the current scroll position.
        /// Continuation cells are skipped so a wide character appears once, and NUL becomes a
        /// space. A newline follows each full row except the last, and only the end of the whole
        /// text is trimmed.
        /// </summary>
        private string GetSelectedText()
        {
            if (_selStart.X < 0 || _selEnd.X < 0) return "";
            int a = _selStart.Y * _buffer.Cols + _selStart.X, b = _selEnd.Y * _buffer.Cols + _selEnd.X;
            if (a > b) { int t = a; a = b; b = t; }
            StringBuilder sb = new StringBuilder();
            for (int k = a; k <= b; k++)
            {
                int x = k % _buffer.Cols, y = k / _buffer.Cols;
                if (y >= _buffer.Rows) break;
                TermCell c = CellAtView(x, y);
                if (!c.Cont)
                {
                    sb.Append(c.Char == 0 ? ' ' : c.Char);
                    if (c.Low != 0) sb.Append(c.Low);
                }
                if (x == _buffer.Cols - 1 && k != b) sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // These keys are marked as input so they reach OnKeyDown instead of moving focus or
            // closing dialogs.
            if (k == Keys.Tab || k == Keys.Up || k == Keys.Down || k == Keys.Left || k == Keys.Right ||
                k == Keys.Return || k == Keys.Escape || k == Keys.Back || k == Keys.Prior || k == Keys.Next)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Копирование: Ctrl+Shift+C и Ctrl+Insert; вставка: Ctrl+Shift+V и Shift+Insert.
            // Обычный Ctrl+C уходит на сервер (SIGINT) и копирует, только когда
            // CopyCtrlC включён в настройках и есть выделение.
            if (CopyCtrlShift && e.Control && e.Shift && e.KeyCode == Keys.C) { CopySelection(); e.Handled = true; return; }
            if (CopyCtrlShift && e.Control && e.Shift && e.KeyCode == Keys.V) { Paste(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Insert) { CopySelection(); e.Handled = true; return; }
            if (e.Shift && e.KeyCode == Keys.Insert) { Paste(); e.Handled = true; return; }
            if (CopyCtrlC && e.Control && !e.Shift && e.KeyCode == Keys.C && _selStart.X >= 0 && !string.IsNullOrEmpty(GetSelectedText()))
            {
                CopySelection();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Shift+PageUp/PageDown scroll one screen less one line, keeping one line of overlap:
            // 24 rows scroll 23.
            if (e.Shift && e.KeyCode == Keys.Prior) { ScrollView(_buffer.Rows - 1); e.Handled = true; return; }
            if (e.Shift && e.KeyCode == Keys.Next) { ScrollView(-(_buffer.Rows - 1)); e.Handled = true; return; }
            // Any other key returns the view to live output before it is sent; a modifier pressed
            // alone is not such a key, or Shift+PageUp and Ctrl+Shift+C could not act on history.
            if (e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Menu) { _viewOff = 0; SyncScroll(); }
            string mapped = MapKey(e);
            // SuppressKeyPress stops OnKeyPress from sending the same key a second time as a
            // character.
            if (mapped != null) { Send(Encoding.UTF8.GetBytes(mapped)); e.Handled = true; e.SuppressKeyPress = true; }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Holds a high surrogate until its low surrogate arrives; '\0' means none is waiting.
        /// </summary>
        private char _pendingHigh;
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Суррогатная пара (SMP): High приходит отдельным KeyPress, Low - следом.
            // Без склейки слались бы два суррогата по отдельности.
            if (char.IsHighSurrogate(e.KeyChar)) { _pendingHigh = e.KeyChar; e.Handled = true; return; }
            if (char.IsLowSurrogate(e.KeyChar))
            {
                // A low surrogate without a waiting high surrogate is dropped.
                if (_pendingHigh != 0) Send(Encoding.UTF8.GetBytes(new char[] { _pendingHigh, e.KeyChar }));
                _pendingHigh = '\0';
                e.Handled = true; return;
            }
            _pendingHigh = '\0';
            if (char.IsControl(e.KeyChar) && e.KeyChar != '\r' && e.KeyChar != '\n' && e.KeyChar != '\t' && e.KeyChar != (char)127)
            {
                // Управляющие символы - только 1..26 (Ctrl-комбинации)
                if (e.KeyChar >= 1 && e.KeyChar <= 26) { Send(new byte[] { (byte)e.KeyChar }); e.Handled = true; }
                return;
            }
            // Both CR and LF go out as a single CR byte.
            if (e.KeyChar == '\r' || e.KeyChar == '\n') { Send(new byte[] { 13 }); e.Handled = true; return; }
            Send(Encoding.UTF8.GetBytes(new char[] { e.KeyChar })); e.Handled = true;
        }
        /// <summary>KeyDown: спец-клавиши → ESC-последовательность xterm; KeyPress: печатные.</summary>
        private string MapKey(KeyEventArgs e)
        {
            // In application cursor mode the arrow, Home and End keys use the ESC O forms instead
            // of ESC [.
            bool app = _buffer.ApplicationCursorKeys;
            switch (e.KeyCode)
            {
                case Keys.Back: return "\x7f";
                case Keys.Tab: return e.Shift ? "\x1b[Z" : "\t";
                case Keys.Escape: return "\x1b";
                case Keys.Return: return "\r";
                case Keys.Up: return app ? "\x1bOA" : "\x1b[A";
                case Keys.Down: return app ? "\x1bOB" : "\x1b[B";
                case Keys.Right: return app ? "\x1bOC" : "\x1b[C";
                case Keys.Left: return app ? "\x1bOD" : "\x1b[D";
                case Keys.Home: return app ? "\x1bOH" : "\x1b[H";
                case Keys.End: return app ? "\x1bOF" : "\x1b[F";
                // Shift+Insert gives null here, so no escape sequence is sent for it.
                case Keys.Insert: return e.Shift ? null : "\x1b[2~";
                case Keys.Delete: return "\x1b[3~";
                case Keys.PageUp: return "\x1b[5~";
                case Keys.PageDown: return "\x1b[6~";
                case Keys.F1: return "\x1bOP";
                case Keys.F2: return "\x1bOQ";
                case Keys.F3: return "\x1bOR";
                case Keys.F4: return "\x1bOS";
                case Keys.F5: return "\x1b[15~";
                case Keys.F6: return "\x1b[17~";
                case Keys.F7: return "\x1b[18~";
                case Keys.F8: return "\x1b[19~";
                case Keys.F9: return "\x1b[20~";
                case Keys.F10: return "\x1b[21~";
                case Keys.F11: return "\x1b[23~";
                case Keys.F12: return "\x1b[24~";
                default:
                    // Ctrl+буква; Ctrl+Alt is AltGr, whose character comes through OnKeyPress.
                    if (e.Control && e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z && !e.Shift && !e.Alt)
                        return ((char)(e.KeyCode - Keys.A + 1)).ToString();
                    return null; // печатное - в OnKeyPress
            }
        }

        /// <summary>
        /// With no DataReady subscriber the bytes are dropped.
        /// </summary>
        private void Send(byte[] data) { if (DataReady != null) DataReady(data); }

        private void RequestPaint()
        {
            _paintPending = true;
            // The timer is started only if it is not running, so the 16 ms window is counted from
            // the first request.
            if (!_paintCoalesce.Enabled) _paintCoalesce.Start();
        }

        /// <summary>Перерисовать только область курсора (дешёвый мигающий курсор без полной перерисовки).</summary>
        private void InvalidateCursor()
        {
            // No cursor is drawn while history is shown, so there is nothing to invalidate.
            if (_viewOff != 0) return;
            int ox = Pad, oy = Pad;
            // The rectangle is widened by 1 px on each side around the cursor cell.
            Rectangle cr = new Rectangle(ox + _buffer.CursorX * _cellW - 1, oy + _buffer.CursorY * _cellH - 1, _cellW + 2, _cellH + 2);
            Invalidate(cr);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The filter is removed first, because Application keeps a reference to every
                // registered filter and would go on sending messages to a disposed control.
                UnhookWheelFilter();
                _blinkTimer.Dispose(); _paintCoalesce.Dispose(); _ptyTimer.Dispose();
                if (_font != null) _font.Dispose();
                if (_emojiFont != null) _emojiFont.Dispose();
                if (_glyph != null) _glyph.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
