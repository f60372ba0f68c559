/*
 * Turns a byte stream from a terminal host into calls on a TerminalBuffer. It decodes UTF-8 text
 * and interprets C0 controls and ESC, CSI, OSC, DCS and charset sequences. Feed pushes each byte
 * through FeedByte, which first finishes any pending UTF-8 character and otherwise dispatches on
 * the current state. Each per-state handler moves the state back to Ground once its sequence
 * completes. State, collected CSI parameters and OSC text persist between Feed calls, so a
 * sequence split across two reads is still parsed as one. A finished CSI goes to DispatchCsi,
 * which routes it to cursor and erase calls, to Private for DEC modes, or to Sgr for attributes
 * and colours.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelnoNex.Terminal
{
    internal sealed class AnsiParser
    {
        /// <summary>
        /// Every decoded character and command is applied to this buffer; the parser itself keeps
        /// only parsing state.
        /// </summary>
        private readonly TerminalBuffer _buf;
        /// <summary>
        /// Ground prints text, Escape handles the byte after ESC, Csi collects parameters for ESC
        /// [, Osc collects text for ESC ], Charset swallows the designator byte after ESC ( ) * +,
        /// and Dcs skips an ESC P payload until BEL or ESC.
        /// </summary>
        private enum State { Ground, Escape, Csi, Osc, Charset, Dcs }
        private State _state = State.Ground;

        /// <summary>
        /// Completed CSI parameters in order; an empty field is stored as -1 so P can substitute
        /// the command's own default.
        /// </summary>
        private readonly List<int> _params = new List<int>();
        private readonly StringBuilder _osc = new StringBuilder();
        /// <summary>
        /// Parameter being built from digits; -1 means no digit has been seen yet, which keeps an
        /// empty field distinct from an explicit 0.
        /// </summary>
        private int _curParam = -1;
        /// <summary>
        /// Set by '?' inside a CSI; DispatchCsi then sends the final byte to Private instead of the
        /// standard commands.
        /// </summary>
        private bool _csiQ;
        /// <summary>
        /// Non-zero once '&lt;', '&gt;', '=', '!' or ':' has appeared, which makes DispatchCsi drop
        /// the whole sequence.
        /// </summary>
        private char _csiPrivate;

        // UTF-8 multibyte buffer
        private int _utfCp;
        /// <summary>
        /// Total byte length (2 to 4) of the character being decoded, used to pick the minimum
        /// allowed code point.
        /// </summary>
        private int _utfLen;
        /// <summary>
        /// Continuation bytes still expected; while this is above zero, FeedByte treats every byte
        /// as part of the character.
        /// </summary>
        private int _utfNeed;

        public AnsiParser(TerminalBuffer buffer)
        {
            _buf = buffer;
        }

        /// <summary>
        /// Processes the first count bytes of data in order, so a reused read buffer can be passed
        /// with the number of bytes actually read.
        /// </summary>
        public void Feed(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
                FeedByte(data[i]);
        }

        private void FeedByte(byte b)
        {
            // Continuation phase: each byte must have the form 10xxxxxx and contributes its low
            // six bits to the code point.
            if (_utfNeed > 0)
            {
                // A byte that is not a continuation abandons the partial character without output
                // and is processed again from scratch, so an ESC arriving mid-character still
                // starts an escape sequence.
                if ((b & 0xC0) != 0x80) { _utfNeed = 0; FeedByte(b); return; }
                _utfCp = (_utfCp << 6) | (b & 0x3F);
                if (--_utfNeed == 0)
                {
                    int cp = _utfCp;
                    // Smallest code point each length may encode; anything smaller is an overlong
                    // form and is dropped. For example, C0 80 decodes to 0 against a minimum of
                    // 0x80, so nothing is printed.
                    int min = _utfLen == 2 ? 0x80 : _utfLen == 3 ? 0x800 : 0x10000;
                    // Values below 0xA0, which are C1 controls written as two bytes, and values
                    // above 0x10FFFF are discarded as well.
                    if (cp >= min && cp >= 0xA0 && cp <= 0x10FFFF)
                    {
                        // UTF-16 surrogate code points are not valid scalar values and are
                        // dropped.
                        if (cp < 0xD800 || cp > 0xDFFF)
                            _buf.PutCodepoint(cp);
                    }
                }
                return;
            }
            // Lead bytes C2 to F4 start a multibyte character only in Ground; inside an escape
            // state they reach the state handler as single bytes.
            if (_state == State.Ground && b >= 0xC2 && b <= 0xF4)
            {
                // The lead byte gives the length: C2 to DF means 2, E0 to EF means 3, F0 to F4
                // means 4. The mask keeps its payload bits, so E2 82 AC builds ((2<<6)|2)<<6 |
                // 0x2C = 0x20AC.
                _utfLen = b < 0xE0 ? 2 : b < 0xF0 ? 3 : 4;
                _utfNeed = _utfLen - 1;
                _utfCp = b & (_utfLen == 2 ? 0x1F : _utfLen == 3 ? 0x0F : 0x07);
                return;
            }
            switch (_state)
            {
                case State.Ground:
                    Ground(b);
                    break;
                case State.Escape:
                    Escape(b);
                    break;
                case State.Csi:
                    Csi(b);
                    break;
                case State.Osc:
                    Osc(b);
                    break;
                case State.Charset:
                    // consume one more byte (e.g. ESC ( B)
                    _state = State.Ground;
                    break;
                // An ESC inside the payload switches to Escape, so the backslash that follows,
                // forming ST, returns to Ground through Escape.
                case State.Dcs:
                    // consume until ST or BEL
                    if (b == 0x1B) _state = State.Escape;
                    else if (b == 0x07) _state = State.Ground;
                    break;
            }
        }

        /// <summary>
        /// Handles C0 controls and single-byte characters that arrive outside any sequence.
        /// </summary>
        private void Ground(byte b)
        {
            switch (b)
            {
                case 0x00:
                    break; // NUL — ignore
                case 0x07:
                    break; // BEL
                case 0x08:
                    _buf.Backspace();
                    break;
                case 0x09:
                    _buf.Tab();
                    break;
                // LF, VT and FF all act as a line feed.
                case 0x0A:
                case 0x0B:
                case 0x0C:
                    _buf.LineFeed();
                    break;
                case 0x0D:
                    _buf.CarriageReturn();
                    break;
                case 0x0E:
                    break; // SO shift out (G1)
                case 0x0F:
                    break; // SI shift in (G0)
                case 0x1B:
                    _state = State.Escape;
                    break;
                default:
                    // Bytes from 0x20 upward that did not start a UTF-8 character are printed as
                    // the character with the same value, e.g. 0x41 prints 'A'; lower controls not
                    // listed above are ignored.
                    if (b >= 0x20)
                    {
                        // printable, may be multibyte UTF-8 continuation handled above
                        _buf.PutChar((char)b);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles the byte after ESC; every branch that does not enter another sequence state
        /// returns to Ground, so an unknown byte ends the escape with no output.
        /// </summary>
        private void Escape(byte b)
        {
            char c = (char)b;
            switch (c)
            {
                // Clears all CSI collection state so that nothing from an earlier sequence carries
                // into this one.
                case '[':
                    _state = State.Csi;
                    _params.Clear();
                    _curParam = -1;
                    _csiQ = false;
                    _csiPrivate = '\0';
                    break;
                case ']':
                    _state = State.Osc;
                    _osc.Clear();
                    break;
                case 'P':
                    _state = State.Dcs;
                    break;
                // ESC \ is the string terminator; it arrives here after Osc or Dcs has seen ESC,
                // and from Ground it is simply consumed.
                case '\\':
                    _state = State.Ground;
                    break;
                case '(':
                case ')':
                case '*':
                case '+':
                    _state = State.Charset;
                    break;
                case '7':
                    _buf.SaveCursor();
                    _state = State.Ground;
                    break;
                case '8':
                    _buf.RestoreCursor();
                    _state = State.Ground;
                    break;
                case 'D':
                    _buf.LineFeed();
                    _state = State.Ground;
                    break;
                case 'M':
                    _buf.ReverseIndex();
                    _state = State.Ground;
                    break;
                // NEL performs a carriage return and then a line feed, moving to the start of the
                // next line.
                case 'E':
                    _buf.CarriageReturn();
                    _buf.LineFeed();
                    _state = State.Ground;
                    break;
                case 'c':
                    _buf.Reset();
                    _state = State.Ground;
                    break;
                case '=':
                    _buf.ApplicationKeypad = true;
                    _state = State.Ground;
                    break;
                case '>':
                    _buf.ApplicationKeypad = false;
                    _state = State.Ground;
                    break;
                default:
                    _state = State.Ground;
                    break;
            }
        }

        /// <summary>
        /// Collects OSC text until BEL, the 8-bit ST byte 0x9C, or ESC. On ESC the text is applied
        /// at once and the next byte, normally '\', is handled by Escape.
        /// </summary>
        private void Osc(byte b)
        {
            if (b == 0x07 || b == 0x9C)
            {
                ApplyOsc();
                _state = State.Ground;
                return;
            }
            if (b == 0x1B)
            {
                ApplyOsc();
                _state = State.Escape;
                return;
            }
            // Characters beyond 2048 are dropped, but the sequence still runs to its terminator,
            // so the builder stops growing at that size.
            if (_osc.Length < 2048)
                _osc.Append((char)b);
        }

        /// <summary>
        /// Splits at the first ';': the prefix is the OSC number and the rest is the payload. Text
        /// without ';' is ignored. A prefix that does not parse leaves code at 0, because TryParse
        /// sets 0 on failure. Only codes 0 and 2 set WindowTitle, so "2;build" sets the title to
        /// "build".
        /// </summary>
        private void ApplyOsc()
        {
            string s = _osc.ToString();
            int semi = s.IndexOf(';');
            if (semi < 0) return;
            int code;
            int.TryParse(s.Substring(0, semi), out code);
            if (code == 0 || code == 2)
                _buf.WindowTitle = s.Substring(semi + 1);
        }

        private void Csi(byte b)
        {
            char c = (char)b;
            // '?' marks a DEC private mode and sends the final byte to Private. A sequence with
            // '<', '>', '=', '!' or a ':' sub-parameter is ignored whole, so ESC [ > 4 ; 2 m does
            // not act as SGR 4;2, and ESC [ < u and ESC [ 4 : 3 m print nothing.
            if (c == '?')
            {
                _csiQ = true;
                return;
            }
            if (c == '<' || c == '>' || c == '=' || c == '!' || c == ':')
            {
                _csiPrivate = c;
                return;
            }
            // Intermediate bytes (space to '/') are skipped, so ESC [ 2 SP q ends at 'q'.
            if (c >= ' ' && c <= '/')
            {
                return;
            }
            // Digits accumulate in decimal: "12" gives 0*10+1, then 1*10+2 = 12.
            if (c >= '0' && c <= '9')
            {
                if (_curParam < 0) _curParam = 0;
                _curParam = _curParam * 10 + (c - '0');
                return;
            }
            // A ';' closes the current parameter, storing -1 if it had no digits, so "ESC [ ; 5 H"
            // yields [-1, 5].
            if (c == ';')
            {
                _params.Add(_curParam < 0 ? -1 : _curParam);
                _curParam = -1;
                return;
            }
            // Any other byte is the final byte. The last parameter is stored the same way, so even
            // "ESC [ m" leaves one -1 entry, and the command runs before the state returns to
            // Ground.
            _params.Add(_curParam < 0 ? -1 : _curParam);
            _curParam = -1;
            DispatchCsi(c);
            _state = State.Ground;
        }

        /// <summary>
        /// Returns the parameter at index, or fallback when it is missing or was empty; an explicit
        /// 0 comes back as 0, which is why relative moves wrap it in Math.Max(1, ...).
        /// </summary>
        private int P(int index, int fallback)
        {
            if (index >= _params.Count) return fallback;
            int v = _params[index];
            return v < 0 ? fallback : v;
        }

        /// <summary>
        /// Executes a completed CSI; sequence values are one-based, while the row and column values
        /// passed to the buffer are zero-based.
        /// </summary>
        private void DispatchCsi(char cmd)
        {
            if (_csiPrivate != '\0') return;
            if (_csiQ)
            {
                Private(cmd);
                return;
            }
            switch (cmd)
            {
                case 'A':
                    // Relative moves treat a missing, empty or 0 count as 1, so "ESC [ 0 A" moves
                    // up one row.
                    _buf.MoveCursor(0, -Math.Max(1, P(0, 1)));
                    break;
                case 'B':
                    _buf.MoveCursor(0, Math.Max(1, P(0, 1)));
                    break;
                case 'C':
                    _buf.MoveCursor(Math.Max(1, P(0, 1)), 0);
                    break;
                case 'D':
                    _buf.MoveCursor(-Math.Max(1, P(0, 1)), 0);
                    break;
                case 'E':
                    _buf.MoveCursor(0, Math.Max(1, P(0, 1)));
                    _buf.CarriageReturn();
                    break;
                case 'F':
                    _buf.MoveCursor(0, -Math.Max(1, P(0, 1)));
                    _buf.CarriageReturn();
                    break;
                case 'G':
                    // CHA turns a one-based column into a zero-based one clamped to 0..Cols-1, so
                    // "ESC [ 500 G" on an 80-column buffer lands on column 79.
                    _buf.CursorX = Math.Max(0, Math.Min(_buf.Cols - 1, P(0, 1) - 1));
                    break;
                case 'H':
                case 'f':
                    // CUP takes the row and then the column, each defaulting to 1, so "ESC [ ; 5
                    // H" moves to row 0, column 4.
                    _buf.SetCursor(Math.Max(0, P(0, 1) - 1), Math.Max(0, P(1, 1) - 1));
                    break;
                case 'd':
                    // VPA changes only the row and keeps the current column.
                    _buf.SetCursor(Math.Max(0, P(0, 1) - 1), _buf.CursorX);
                    break;
                case 'J':
                    // Erase modes default to 0 when the parameter is missing or empty.
                    _buf.EraseInDisplay(P(0, 0));
                    break;
                case 'K':
                    _buf.EraseInLine(P(0, 0));
                    break;
                case 'L':
                    _buf.InsertLines(P(0, 1));
                    break;
                case 'M':
                    _buf.DeleteLines(P(0, 1));
                    break;
                case 'P':
                    _buf.DeleteChars(P(0, 1));
                    break;
                case 'X':
                    _buf.EraseChars(P(0, 1));
                    break;
                case '@':
                    _buf.InsertChars(P(0, 1));
                    break;
                case 'S':
                    _buf.ScrollUp(P(0, 1));
                    break;
                case 'T':
                    _buf.ScrollDown(P(0, 1));
                    break;
                case 'r':
                    // DECSTBM defaults the bottom to the buffer's row count, so a bare "ESC [ r"
                    // passes 0 and Rows-1.
                    _buf.SetScrollRegion(Math.Max(0, P(0, 1) - 1), Math.Max(0, P(1, _buf.Rows) - 1));
                    break;
                case 'm':
                    Sgr();
                    break;
                case 's':
                    _buf.SaveCursor();
                    break;
                case 'u':
                    _buf.RestoreCursor();
                    break;
                case 'h':
                    // Without '?', only mode 4 (insert) is recognised, and only when it is the
                    // first parameter.
                    if (P(0, 0) == 4) _buf.InsertMode = true;
                    break;
                case 'l':
                    if (P(0, 0) == 4) _buf.InsertMode = false;
                    break;
            }
        }

        /// <summary>
        /// Applies DEC private modes for '?...h' (set) and '?...l' (reset), handling each listed
        /// parameter in order; any other final byte is ignored.
        /// </summary>
        private void Private(char cmd)
        {
            bool enable = cmd == 'h';
            switch (cmd)
            {
                case 'h':
                case 'l':
                    foreach (int p in _params)
                    {
                        // An empty parameter counts as 0, which matches no mode.
                        int code = p < 0 ? 0 : p;
                        switch (code)
                        {
                            case 1:
                                _buf.ApplicationCursorKeys = enable;
                                break;
                            case 7:
                                _buf.AutoWrap = enable;
                                break;
                            case 25:
                                _buf.CursorVisible = enable;
                                break;
                            // Entering the alternate screen saves the cursor first, and leaving
                            // restores it after switching back, so the main screen's cursor
                            // survives a full-screen program.
                            case 47:
                            case 1047:
                            case 1049:
                                if (enable) _buf.SaveCursor();
                                _buf.UseAltScreen(enable);
                                if (!enable) _buf.RestoreCursor();
                                break;
                            case 2004:
                                _buf.BracketedPaste = enable;
                                break;
                            case 12:
                                break; // blinking cursor
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies SGR attributes in parameter order, so within one sequence a later value
        /// overrides an earlier one.
        /// </summary>
        private void Sgr()
        {
            // A bare "ESC [ m" stores a single -1 and resets. An empty field inside a longer list
            // also counts as 0, which resets.
            if (_params.Count == 0 || (_params.Count == 1 && _params[0] < 0))
            {
                _buf.ResetSgr();
                return;
            }
            for (int i = 0; i < _params.Count; i++)
            {
                int p = _params[i] < 0 ? 0 : _params[i];
                switch (p)
                {
                    case 0: _buf.ResetSgr(); break;
                    case 1: _buf.Bold = true; break;
                    case 4: _buf.Underline = true; break;
                    case 2: break;   // dim
                    case 3: break;   // italic
                    case 7: _buf.Inverse = true; break;
                    case 22: _buf.Bold = false; break;
                    case 24: _buf.Underline = false; break;
                    case 27: _buf.Inverse = false; break;
                    // 39 and 49 restore the default colours, index 7 for foreground and 0 for
                    // background.
                    case 39: _buf.Fg = 7; break;
                    case 49: _buf.Bg = 0; break;
                    default:
                        // Basic colours map to indexes 0-7 and bright ones to 8-15, so 91 sets Fg
                        // to 9 and 104 sets Bg to 12.
                        if (p >= 30 && p <= 37) _buf.Fg = p - 30;
                        else if (p >= 40 && p <= 47) _buf.Bg = p - 40;
                        else if (p >= 90 && p <= 97) _buf.Fg = (p - 90) + 8;
                        else if (p >= 100 && p <= 107) _buf.Bg = (p - 100) + 8;
                        else if (p == 38 || p == 48)
                        {
                            // 38/48 followed by 5 takes the value two places ahead as a palette
                            // index and skips it, so "38;5;208" sets Fg to 208. If neither the 5
                            // nor the 2 form matches, only the 38 or 48 itself is consumed.
                            bool fg = p == 38;
                            if (i + 1 < _params.Count && _params[i + 1] == 5 && i + 2 < _params.Count)
                            {
                                int idx = _params[i + 2];
                                if (fg) _buf.Fg = idx; else _buf.Bg = idx;
                                i += 2;
                            }
                            else if (i + 1 < _params.Count && _params[i + 1] == 2 && i + 4 < _params.Count)
                            {
                                // Direct-colour form: the 2 and its three components are skipped,
                                // so they are not read as separate attributes and no colour is
                                // set.
                                i += 4;
                            }
                        }
                        break;
                }
            }
        }
    }
}
