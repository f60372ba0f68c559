using System;
using System.Globalization;

namespace SelnoNex.Terminal
{
    /// <summary>
    /// One character cell. A blank is a space in colours 7 on 0; default(TermCell) has Char 0 and
    /// is never stored in a grid.
    /// </summary>
    internal struct TermCell
    {
        public char Char;
        /// <summary>Low surrogate of a code point above U+FFFF (Char then holds the high one); 0 otherwise.</summary>
        public char Low;
        public int Fg;
        public int Bg;
        public bool Bold;
        public bool Underline;
        public bool Inverse;
        /// <summary>Right half of a wide glyph that starts in the cell to the left; not painted or copied.</summary>
        public bool Cont;
    }

    /// <summary>
    /// Screen model that AnsiParser writes and TerminalControl paints: main and alternate grids,
    /// cursor, scroll region, modes, SGR state and scroll-back history. Rows and columns are
    /// 0-based here; the 1-based stream values are converted by the parser.
    /// </summary>
    internal sealed class TerminalBuffer
    {
        private const int HistoryMax = 5000;

        private TermCell[][] _main;
        private TermCell[][] _alt;
        private TermCell[][] _lines;    // the grid on screen: _main or _alt
        private bool _altOn;
        private int _cx, _cy;
        /// <summary>
        /// Set after a character lands in the last column with AutoWrap on. The cursor stays on that
        /// column and the wrap happens only when the next printable character arrives, as in xterm,
        /// so a full-width line followed by CR LF does not leave an empty line.
        /// </summary>
        private bool _wrapPending;
        private int _top, _bottom;

        // History is a ring: _hist[(_histStart + i) % HistoryMax] is line i, 0 = oldest.
        private readonly TermCell[][] _hist = new TermCell[HistoryMax][];
        private int _histStart, _histCount;

        private struct Saved
        {
            public int X, Y, Fg, Bg;
            public bool Bold, Underline, Inverse;
        }
        /// <summary>DECSC slots, one per screen (0 main, 1 alternate), as xterm keeps them.</summary>
        private readonly Saved[] _saved = new Saved[2];

        public TerminalBuffer(int cols, int rows)
        {
            Cols = Math.Max(1, cols);
            Rows = Math.Max(1, rows);
            Reset();
        }

        public int Cols { get; private set; }
        public int Rows { get; private set; }

        public int CursorX
        {
            get { return _cx; }
            set { _cx = Clamp(value, 0, Cols - 1); _wrapPending = false; }
        }
        public int CursorY { get { return _cy; } }

        public bool AltScreen { get { return _altOn; } }
        public int HistoryCount { get { return _histCount; } }
        public string WindowTitle { get; set; }

        public bool AutoWrap { get; set; }
        public bool InsertMode { get; set; }
        public bool CursorVisible { get; set; }
        public bool ApplicationCursorKeys { get; set; }
        public bool ApplicationKeypad { get; set; }
        public bool BracketedPaste { get; set; }
        public bool ReverseVideo { get; set; }

        public int Fg { get; set; }
        public int Bg { get; set; }
        public bool Bold { get; set; }
        public bool Underline { get; set; }
        public bool Inverse { get; set; }

        public TermCell Get(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Cols || y >= Rows) return DefaultBlank();
            return _lines[y][x];
        }

        /// <summary>Row 0 is the oldest line. A line keeps the width it had, so columns past it read as blanks.</summary>
        public TermCell HistoryCell(int row, int col)
        {
            if (row < 0 || row >= _histCount || col < 0) return DefaultBlank();
            TermCell[] line = _hist[(_histStart + row) % HistoryMax];
            return col < line.Length ? line[col] : DefaultBlank();
        }

        public void ResetSgr()
        {
            Fg = 7;
            Bg = 0;
            Bold = Underline = Inverse = false;
        }

        /// <summary>RIS: blank screens, no history, cursor home, default modes and attributes. The title is kept.</summary>
        public void Reset()
        {
            _main = NewGrid(Cols, Rows);
            _alt = NewGrid(Cols, Rows);
            _lines = _main;
            _altOn = false;
            ClearHistory();
            _cx = _cy = 0;
            _wrapPending = false;
            _top = 0;
            _bottom = Rows - 1;
            AutoWrap = true;
            CursorVisible = true;
            InsertMode = ApplicationCursorKeys = ApplicationKeypad = BracketedPaste = ReverseVideo = false;
            ResetSgr();
            _saved[0] = _saved[1] = new Saved { Fg = 7 };
        }

        /// <summary>Row first, then column, both clamped into the grid.</summary>
        public void SetCursor(int row, int col)
        {
            _cy = Clamp(row, 0, Rows - 1);
            _cx = Clamp(col, 0, Cols - 1);
            _wrapPending = false;
        }

        /// <summary>
        /// Stops at the screen edges. A vertical move that starts inside the scroll region stops at
        /// its margin, as CUU/CUD do in xterm.
        /// </summary>
        public void MoveCursor(int dx, int dy)
        {
            int minY = _cy >= _top ? _top : 0;
            int maxY = _cy <= _bottom ? _bottom : Rows - 1;
            _cx = Clamp(_cx + dx, 0, Cols - 1);
            _cy = Clamp(_cy + dy, minY, maxY);
            _wrapPending = false;
        }

        public void SaveCursor()
        {
            _saved[_altOn ? 1 : 0] = new Saved
            {
                X = _cx, Y = _cy, Fg = Fg, Bg = Bg, Bold = Bold, Underline = Underline, Inverse = Inverse
            };
        }

        public void RestoreCursor()
        {
            Saved s = _saved[_altOn ? 1 : 0];
            SetCursor(s.Y, s.X);
            Fg = s.Fg;
            Bg = s.Bg;
            Bold = s.Bold;
            Underline = s.Underline;
            Inverse = s.Inverse;
        }

        public void Backspace()
        {
            if (_cx > 0) _cx--;
            _wrapPending = false;
        }

        public void Tab()
        {
            _cx = Math.Min(Cols - 1, (_cx / 8 + 1) * 8);
            _wrapPending = false;
        }

        public void CarriageReturn()
        {
            _cx = 0;
            _wrapPending = false;
        }

        /// <summary>Moves down a row; on the region's bottom row the region scrolls up instead.</summary>
        public void LineFeed()
        {
            _wrapPending = false;
            Index();
        }

        /// <summary>Moves up a row; on the region's top row the region scrolls down instead.</summary>
        public void ReverseIndex()
        {
            _wrapPending = false;
            if (_cy == _top) ScrollDownRange(_top, _bottom, 1);
            else if (_cy > 0) _cy--;
        }

        private void Index()
        {
            if (_cy == _bottom) ScrollUpRange(_top, _bottom, 1, true);
            else if (_cy < Rows - 1) _cy++;
        }

        /// <summary>
        /// Rows top..bottom, 0-based and inclusive. A bottom past the screen is clamped to the last
        /// row; a region under two rows means the full screen. The cursor goes home, as with DECSTBM.
        /// </summary>
        public void SetScrollRegion(int top, int bottom)
        {
            bottom = Math.Min(bottom, Rows - 1);
            if (top < 0 || top >= bottom)
            {
                top = 0;
                bottom = Rows - 1;
            }
            _top = top;
            _bottom = bottom;
            SetCursor(0, 0);
        }

        public void ScrollUp(int n)
        {
            ScrollUpRange(_top, _bottom, n, true);
        }

        public void ScrollDown(int n)
        {
            ScrollDownRange(_top, _bottom, n);
        }

        /// <summary>
        /// Lines leave at the top and blanks enter at the bottom. With toHistory set they are kept
        /// in the history, but only on the main screen and only when the range starts at row 0.
        /// </summary>
        private void ScrollUpRange(int top, int bottom, int n, bool toHistory)
        {
            n = Clamp(n, 1, bottom - top + 1);
            bool keep = toHistory && !_altOn && top == 0;
            for (int i = 0; i < n; i++)
            {
                TermCell[] gone = _lines[top];
                Array.Copy(_lines, top + 1, _lines, top, bottom - top);
                if (keep)
                {
                    PushHistory(gone);
                    gone = new TermCell[Cols];
                }
                Fill(gone, 0, Cols, Blank());
                _lines[bottom] = gone;
            }
        }

        private void ScrollDownRange(int top, int bottom, int n)
        {
            n = Clamp(n, 1, bottom - top + 1);
            for (int i = 0; i < n; i++)
            {
                TermCell[] gone = _lines[bottom];
                Array.Copy(_lines, top, _lines, top + 1, bottom - top);
                Fill(gone, 0, Cols, Blank());
                _lines[top] = gone;
            }
        }

        /// <summary>0 cursor to end, 1 start to cursor, 2 whole screen, 3 whole screen and history.</summary>
        public void EraseInDisplay(int mode)
        {
            _wrapPending = false;
            TermCell b = Blank();
            switch (mode)
            {
                case 0:
                    Fill(_lines[_cy], _cx, Cols, b);
                    for (int y = _cy + 1; y < Rows; y++) Fill(_lines[y], 0, Cols, b);
                    break;
                case 1:
                    for (int y = 0; y < _cy; y++) Fill(_lines[y], 0, Cols, b);
                    Fill(_lines[_cy], 0, _cx + 1, b);
                    break;
                case 2:
                case 3:
                    for (int y = 0; y < Rows; y++) Fill(_lines[y], 0, Cols, b);
                    if (mode == 3) ClearHistory();
                    break;
            }
        }

        /// <summary>0 cursor to end of line, 1 start of line to cursor, 2 whole line.</summary>
        public void EraseInLine(int mode)
        {
            _wrapPending = false;
            TermCell[] line = _lines[_cy];
            if (mode == 0) Fill(line, _cx, Cols, Blank());
            else if (mode == 1) Fill(line, 0, _cx + 1, Blank());
            else if (mode == 2) Fill(line, 0, Cols, Blank());
        }

        public void EraseChars(int n)
        {
            n = Clamp(n, 1, Cols - _cx);
            Fill(_lines[_cy], _cx, _cx + n, Blank());
            _wrapPending = false;
        }

        /// <summary>Shifts the rest of the line right; cells pushed past the last column are lost.</summary>
        public void InsertChars(int n)
        {
            n = Clamp(n, 1, Cols - _cx);
            TermCell[] line = _lines[_cy];
            Array.Copy(line, _cx, line, _cx + n, Cols - _cx - n);
            Fill(line, _cx, _cx + n, Blank());
            _wrapPending = false;
        }

        public void DeleteChars(int n)
        {
            n = Clamp(n, 1, Cols - _cx);
            TermCell[] line = _lines[_cy];
            Array.Copy(line, _cx + n, line, _cx, Cols - _cx - n);
            Fill(line, Cols - n, Cols, Blank());
            _wrapPending = false;
        }

        /// <summary>Acts on the cursor row to the region's bottom, only with the cursor inside the region; the cursor goes to column 0.</summary>
        public void InsertLines(int n)
        {
            if (_cy < _top || _cy > _bottom) return;
            ScrollDownRange(_cy, _bottom, n);
            CarriageReturn();
        }

        public void DeleteLines(int n)
        {
            if (_cy < _top || _cy > _bottom) return;
            ScrollUpRange(_cy, _bottom, n, false);
            CarriageReturn();
        }

        /// <summary>Single bytes from the parser. Control characters (C0, DEL, C1) have no glyph and are dropped.</summary>
        public void PutChar(char c)
        {
            PutCodepoint(c);
        }

        public void PutCodepoint(int cp)
        {
            if (cp < 0x20 || (cp >= 0x7F && cp < 0xA0) || cp > 0x10FFFF) return;
            if (IsZeroWidth(cp)) return;
            int w = Cols >= 2 && IsWide(cp) ? 2 : 1;
            if (_wrapPending)
            {
                _wrapPending = false;
                if (AutoWrap)
                {
                    _cx = 0;
                    Index();
                }
            }
            // A wide glyph never straddles the line end: it wraps first, or without AutoWrap it
            // takes the last two columns.
            if (_cx + w > Cols)
            {
                if (AutoWrap)
                {
                    _cx = 0;
                    Index();
                }
                else _cx = Cols - w;
            }
            TermCell[] line = _lines[_cy];
            if (InsertMode) Array.Copy(line, _cx, line, _cx + w, Cols - _cx - w);
            // Overwriting half of an existing wide glyph blanks its other half.
            if (line[_cx].Cont && _cx > 0) line[_cx - 1] = Blank();
            if (_cx + w < Cols && line[_cx + w].Cont) line[_cx + w] = Blank();

            TermCell cell = new TermCell { Fg = Fg, Bg = Bg, Bold = Bold, Underline = Underline, Inverse = Inverse };
            if (cp > 0xFFFF)
            {
                cell.Char = (char)(0xD800 + ((cp - 0x10000) >> 10));
                cell.Low = (char)(0xDC00 + ((cp - 0x10000) & 0x3FF));
            }
            else cell.Char = (char)cp;
            line[_cx] = cell;
            if (w == 2)
            {
                cell.Char = ' ';
                cell.Low = '\0';
                cell.Cont = true;
                line[_cx + 1] = cell;
            }
            _cx += w;
            if (_cx >= Cols)
            {
                _cx = Cols - 1;
                _wrapPending = AutoWrap;
            }
        }

        /// <summary>
        /// Combining marks, format characters (ZWJ, ZWSP) and variation selectors take no column in
        /// the server's wcwidth, so they are dropped to keep the cursor in step. The soft hyphen
        /// (U+00AD) is format too but takes a column.
        /// </summary>
        private static bool IsZeroWidth(int cp)
        {
            if (cp > 0xFFFF) return cp >= 0xE0000 && cp <= 0xE0FFF;
            if (cp == 0xAD) return false;
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory((char)cp);
            return cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.EnclosingMark || cat == UnicodeCategory.Format;
        }

        /// <summary>
        /// East Asian Wide and Fullwidth code points (CJK, kana, Hangul, fullwidth forms) and the
        /// emoji with default emoji presentation: the ones a server's wcwidth counts as 2 columns.
        /// </summary>
        private static bool IsWide(int cp)
        {
            if (cp < 0x1100) return false;
            if (cp <= 0x115F) return true;                      // Hangul Jamo leading consonants
            if (cp < 0x231A) return false;
            if (cp < 0x2E80) return IsWideSymbol(cp);
            if (cp <= 0x303E) return true;                      // CJK radicals, ideographic punctuation
            if (cp >= 0x3041 && cp <= 0x33FF) return true;      // kana, Bopomofo, Hangul compatibility, CJK compatibility
            if (cp >= 0x3400 && cp <= 0x4DBF) return true;      // CJK extension A
            if (cp >= 0x4E00 && cp <= 0xA4CF) return true;      // CJK unified ideographs, Yi
            if (cp >= 0xA960 && cp <= 0xA97F) return true;      // Hangul Jamo extended A
            if (cp >= 0xAC00 && cp <= 0xD7A3) return true;      // Hangul syllables
            if (cp >= 0xF900 && cp <= 0xFAFF) return true;      // CJK compatibility ideographs
            if (cp >= 0xFE10 && cp <= 0xFE19) return true;      // vertical forms
            if (cp >= 0xFE30 && cp <= 0xFE6F) return true;      // CJK compatibility and small forms
            if (cp >= 0xFF00 && cp <= 0xFF60) return true;      // fullwidth forms
            if (cp >= 0xFFE0 && cp <= 0xFFE6) return true;
            if (cp < 0x16FE0) return false;
            if (cp <= 0x18AFF) return true;                     // Tangut and friends
            if (cp >= 0x1B000 && cp <= 0x1B2FF) return true;    // kana supplement
            if (cp == 0x1F004 || cp == 0x1F0CF || cp == 0x1F18E) return true;
            if (cp >= 0x1F191 && cp <= 0x1F19A) return true;
            if (cp >= 0x1F200 && cp <= 0x1F2FF) return true;    // enclosed ideographic supplement
            if (cp >= 0x1F300 && cp <= 0x1F64F) return true;    // pictographs, emoticons
            if (cp >= 0x1F680 && cp <= 0x1F6FF) return true;    // transport and map
            if (cp >= 0x1F7E0 && cp <= 0x1F7EB) return true;    // coloured circles and squares
            if (cp >= 0x1F900 && cp <= 0x1FAFF) return true;    // supplemental pictographs
            if (cp >= 0x20000 && cp <= 0x3FFFD) return true;    // CJK extensions B and later
            return false;
        }

        private static readonly int[] WideSymbols =
        {
            0x231A, 0x231B, 0x2329, 0x232A, 0x23E9, 0x23EC, 0x23F0, 0x23F0, 0x23F3, 0x23F3,
            0x25FD, 0x25FE, 0x2614, 0x2615, 0x2648, 0x2653, 0x267F, 0x267F, 0x2693, 0x2693,
            0x26A1, 0x26A1, 0x26AA, 0x26AB, 0x26BD, 0x26BE, 0x26C4, 0x26C5, 0x26CE, 0x26CE,
            0x26D4, 0x26D4, 0x26EA, 0x26EA, 0x26F2, 0x26F3, 0x26F5, 0x26F5, 0x26FA, 0x26FA,
            0x26FD, 0x26FD, 0x2705, 0x2705, 0x270A, 0x270B, 0x2728, 0x2728, 0x274C, 0x274C,
            0x274E, 0x274E, 0x2753, 0x2755, 0x2757, 0x2757, 0x2795, 0x2797, 0x27B0, 0x27B0,
            0x27BF, 0x27BF, 0x2B1B, 0x2B1C, 0x2B50, 0x2B50, 0x2B55, 0x2B55
        };

        /// <summary>BMP symbols with emoji presentation (watch, hourglass, ✅, ❌, ⭐…), as pairs of inclusive bounds.</summary>
        private static bool IsWideSymbol(int cp)
        {
            for (int i = 0; i < WideSymbols.Length; i += 2)
                if (cp >= WideSymbols[i] && cp <= WideSymbols[i + 1]) return true;
            return false;
        }

        /// <summary>
        /// Switches to a blank alternate grid, or back to the main grid as it was left. The cursor
        /// position is kept; AnsiParser saves and restores it around 1049.
        /// </summary>
        public void UseAltScreen(bool on)
        {
            if (on == _altOn) return;
            _altOn = on;
            _wrapPending = false;
            if (on)
            {
                TermCell b = Blank();
                for (int y = 0; y < Rows; y++) Fill(_alt[y], 0, Cols, b);
                _lines = _alt;
            }
            else _lines = _main;
        }

        /// <summary>
        /// Keeps the overlapping text of both grids. When rows shrink, the main grid's top lines
        /// that no longer fit go to the history, just enough to keep the cursor's line on screen.
        /// Rows added at the bottom start blank. The scroll region becomes the full screen.
        /// </summary>
        public void Resize(int cols, int rows)
        {
            cols = Math.Max(1, cols);
            rows = Math.Max(1, rows);
            if (cols == Cols && rows == Rows) return;
            int mainY = _altOn ? _saved[0].Y : _cy;
            int shiftMain = Math.Max(0, mainY - rows + 1);
            int shiftAlt = _altOn ? Math.Max(0, _cy - rows + 1) : 0;
            for (int i = 0; i < shiftMain; i++) PushHistory(_main[i]);
            _main = CopyGrid(_main, shiftMain, cols, rows);
            _alt = CopyGrid(_alt, shiftAlt, cols, rows);
            _lines = _altOn ? _alt : _main;
            _saved[0].Y -= shiftMain;
            if (_altOn) _saved[1].Y -= shiftAlt;
            _cy -= _altOn ? shiftAlt : shiftMain;
            Cols = cols;
            Rows = rows;
            _cx = Clamp(_cx, 0, cols - 1);
            _cy = Clamp(_cy, 0, rows - 1);
            _wrapPending = false;
            _top = 0;
            _bottom = rows - 1;
        }

        /// <summary>Erased and scrolled-in cells carry the current background, as in xterm.</summary>
        private TermCell Blank()
        {
            return new TermCell { Char = ' ', Fg = 7, Bg = Bg };
        }

        private static TermCell DefaultBlank()
        {
            return new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        }

        private static void Fill(TermCell[] line, int from, int to, TermCell cell)
        {
            to = Math.Min(to, line.Length);
            for (int x = Math.Max(0, from); x < to; x++) line[x] = cell;
        }

        private static TermCell[][] NewGrid(int cols, int rows)
        {
            TermCell[][] g = new TermCell[rows][];
            for (int y = 0; y < rows; y++)
            {
                g[y] = new TermCell[cols];
                Fill(g[y], 0, cols, DefaultBlank());
            }
            return g;
        }

        /// <summary>New grid holding the old rows from firstRow on, cut or padded with blanks.</summary>
        private static TermCell[][] CopyGrid(TermCell[][] old, int firstRow, int cols, int rows)
        {
            TermCell[][] g = NewGrid(cols, rows);
            for (int y = 0; y < rows && firstRow + y < old.Length; y++)
            {
                TermCell[] src = old[firstRow + y];
                Array.Copy(src, g[y], Math.Min(cols, src.Length));
            }
            return g;
        }

        private void PushHistory(TermCell[] line)
        {
            if (_histCount < HistoryMax)
            {
                _hist[(_histStart + _histCount) % HistoryMax] = line;
                _histCount++;
            }
            else
            {
                _hist[_histStart] = line;
                _histStart = (_histStart + 1) % HistoryMax;
            }
        }

        private void ClearHistory()
        {
            Array.Clear(_hist, 0, _hist.Length);
            _histStart = _histCount = 0;
        }

        private static int Clamp(int v, int min, int max)
        {
            return v < min ? min : v > max ? max : v;
        }
    }
}
