using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using SelnoNex.Terminal;
using SelnoNex.Ui;
using Xunit;

namespace SelnoNex.Tests
{
    public class TerminalTests
    {
        private const string E = "\u001b";

        /// <summary>
        /// Builds a cols×rows buffer and runs text through a fresh parser, so any SGR or cursor
        /// state starts from defaults.
        /// </summary>
        private static TerminalBuffer Term(int cols, int rows, string text)
        {
            var buf = new TerminalBuffer(cols, rows);
            Feed(buf, new AnsiParser(buf), text);
            return buf;
        }

        /// <summary>
        /// Text goes in as UTF-8 bytes, the form the parser reads from a session.
        /// </summary>
        private static void Feed(TerminalBuffer buf, AnsiParser p, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            p.Feed(bytes, bytes.Length);
        }

        /// <summary>
        /// Skips continuation cells so a wide character appears once. Trailing blanks are trimmed,
        /// so an empty row reads as "".
        /// </summary>
        private static string Row(TerminalBuffer buf, int y)
        {
            var sb = new StringBuilder();
            for (int x = 0; x < buf.Cols; x++)
                if (!buf.Get(x, y).Cont) sb.Append(buf.Get(x, y).Char);
            return sb.ToString().TrimEnd();
        }

        [Fact]
        public void SgrIsStampedAndLongLinesWrap()
        {
            // The row is 10 wide, so "0123456789XY" fills row 1 and wraps "XY" to row 2, leaving
            // the cursor at column 2.
            var buf = Term(10, 3, E + "[31mA" + E + "[1mB" + E + "[38;5;196mC" + E + "[0mD\r\n0123456789XY");

            Assert.Equal(1, buf.Get(0, 0).Fg);
            Assert.False(buf.Get(0, 0).Bold);
            Assert.True(buf.Get(1, 0).Bold);
            Assert.Equal(196, buf.Get(2, 0).Fg);
            // After reset the foreground is back to 7 and bold is off.
            Assert.Equal(7, buf.Get(3, 0).Fg);
            Assert.False(buf.Get(3, 0).Bold);
            Assert.Equal("ABCD", Row(buf, 0));
            Assert.Equal("0123456789", Row(buf, 1));
            Assert.Equal("XY", Row(buf, 2));
            Assert.Equal(2, buf.CursorX);
        }

        [Fact]
        public void LinesLeavingTheTopGoToHistoryButNotInsideARegion()
        {
            // Six lines on five rows push exactly "1" into history.
            var buf = Term(20, 5, "1\r\n2\r\n3\r\n4\r\n5\r\n6");
            Assert.Equal(1, buf.HistoryCount);
            Assert.Equal('1', buf.HistoryCell(0, 0).Char);
            // Reading past the end of a history line gives a blank, not an exception.
            Assert.Equal(' ', buf.HistoryCell(0, 50).Char);

            var p = new AnsiParser(buf);
            // The region covers rows 2 to 4 with the cursor on its bottom row. The line feed
            // scrolls only the region, so "3" is dropped rather than saved and row 5 keeps "6".
            Feed(buf, p, E + "[2;4r" + E + "[4;1H\nX");

            Assert.Equal(1, buf.HistoryCount);
            Assert.Equal(new[] { "2", "4", "5", "X", "6" },
                new[] { Row(buf, 0), Row(buf, 1), Row(buf, 2), Row(buf, 3), Row(buf, 4) });
        }

        [Fact]
        public void AlternateScreenRoundTripRestoresMainScreen()
        {
            var buf = Term(20, 4, "hello\r\nab");
            var p = new AnsiParser(buf);

            Feed(buf, p, E + "[?1049h");
            Assert.True(buf.AltScreen);
            Assert.Equal("", Row(buf, 0));
            // Five line feeds on a 4-row alternate screen scroll it, yet nothing may reach
            // history.
            Feed(buf, p, E + "[HALT\r\n\r\n\r\n\r\n\r\nend");
            Assert.Equal(0, buf.HistoryCount);

            Feed(buf, p, E + "[?1049l");
            Assert.False(buf.AltScreen);
            Assert.Equal("hello", Row(buf, 0));
            Assert.Equal("ab", Row(buf, 1));
            // Leaving the alternate screen restores the main cursor at (2,1) as well as the text.
            Assert.Equal(2, buf.CursorX);
            Assert.Equal(1, buf.CursorY);
            Assert.Equal(0, buf.HistoryCount);
        }

        [Fact]
        public void ResizeKeepsTextAndTheCursorLine()
        {
            var buf = Term(10, 5, "one\r\ntwo\r\nthree\r\nfour\r\nfive");

            // Shrinking to 3 rows moves "one" and "two" into history in order, and the cursor
            // stays on "five".
            buf.Resize(6, 3);
            Assert.Equal(2, buf.HistoryCount);
            Assert.Equal('t', buf.HistoryCell(1, 0).Char);
            Assert.Equal("three", Row(buf, 0));
            Assert.Equal("five", Row(buf, 2));
            Assert.Equal(2, buf.CursorY);

            // Growing does not pull lines back out of history, and the cursor keeps its column
            // after "five".
            buf.Resize(12, 6);
            Assert.Equal("three", Row(buf, 0));
            Assert.Equal("five", Row(buf, 2));
            Assert.Equal(4, buf.CursorX);
        }

        [Fact]
        public void Utf8NarrowWideAndSurrogatesIncludingSplitReads()
        {
            var buf = new TerminalBuffer(10, 2);
            var p = new AnsiParser(buf);
            // я takes column 0, 中 takes 1–2, and the emoji takes 3–4 as a surrogate pair split
            // over Char and Low.
            Feed(buf, p, "я中\U0001F600");
            byte[] zhe = Encoding.UTF8.GetBytes("ж");
            // ж is split across two reads, so the decoder must carry the partial sequence between
            // Feed calls.
            p.Feed(new[] { zhe[0] }, 1);
            p.Feed(new[] { zhe[1] }, 1);

            Assert.Equal('я', buf.Get(0, 0).Char);
            Assert.Equal('中', buf.Get(1, 0).Char);
            Assert.True(buf.Get(2, 0).Cont);
            Assert.Equal('\uD83D', buf.Get(3, 0).Char);
            Assert.Equal('\uDE00', buf.Get(3, 0).Low);
            Assert.True(buf.Get(4, 0).Cont);
            Assert.Equal('ж', buf.Get(5, 0).Char);
            Assert.Equal(6, buf.CursorX);
        }

        [Fact]
        public void BadUtf8KeepsTheAsciiByteAndCursorMovesClamp()
        {
            var buf = new TerminalBuffer(10, 3);
            var p = new AnsiParser(buf);
            // 0xD0 starts a two-byte sequence that 'A' does not continue. The lead byte is dropped
            // and 'A' still prints.
            p.Feed(new byte[] { 0xD0, (byte)'A' }, 2);
            Assert.Equal("A", Row(buf, 0));

            Feed(buf, p, E + "[99A");
            Assert.Equal(0, buf.CursorY);
            // Both coordinates clamp to the last column and row, 9 and 2.
            Feed(buf, p, E + "[999;999H");
            Assert.Equal(9, buf.CursorX);
            Assert.Equal(2, buf.CursorY);
        }

        [Fact]
        public void EditingLikeVimAndLess()
        {
            var buf = Term(10, 4, "abcdef\r\nline2\r\nline3");
            var p = new AnsiParser(buf);

            Feed(buf, p, E + "[1;3H" + E + "[2P");           // delete "cd"
            Assert.Equal("abef", Row(buf, 0));
            Feed(buf, p, E + "[1@Z");                          // insert a blank, then type into it
            Assert.Equal("abZef", Row(buf, 0));
            Feed(buf, p, E + "[2;1H" + E + "[L");             // open a line above line2
            Assert.Equal(new[] { "", "line2", "line3" }, new[] { Row(buf, 1), Row(buf, 2), Row(buf, 3) });
            Feed(buf, p, E + "[M");                            // and close it again
            Assert.Equal("line2", Row(buf, 1));
            // Erase to end of line fills with the current background, so cleared cells carry Bg 4.
            Feed(buf, p, E + "[1;2H" + E + "[44m" + E + "[K");
            Assert.Equal("a", Row(buf, 0));
            Assert.Equal(4, buf.Get(5, 0).Bg);
        }

        [Fact]
        public void MarkedAndSubParameterSequencesPrintNothing()
        {
            // Subparameters, private markers and intermediates are consumed whole. No parameter
            // byte prints, and the 4 inside them never turns on underline.
            var buf = Term(20, 2, "A" + E + "[4:3mB" + E + "[0m C" + E + "[<uD E" + E + "[>4;2mF" + E + "[0m G" + E + "[2 qH");

            Assert.Equal("AB CD EF GH", Row(buf, 0));
            Assert.False(buf.Get(1, 0).Underline);
            Assert.False(buf.Get(7, 0).Underline);
        }

        [Fact]
        public void ModifiersAltGrAndClicksKeepWhatTheUserMeant()
        {
            // CopyCtrlC is on, so the last step checks that Ctrl+C with nothing selected still
            // sends the interrupt byte.
            using (var term = new TerminalControl { CopyCtrlC = true })
            {
                var sent = new List<string>();
                term.DataReady += data => sent.Add(Encoding.UTF8.GetString(data));
                var text = new StringBuilder();
                // Sixty lines give enough history for Shift+PageUp to scroll the view.
                for (int i = 0; i < 60; i++) text.Append("line").Append(i).Append("\r\n");
                byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
                term.Feed(bytes, bytes.Length);

                // Ctrl pressed alone on the way to Ctrl+Shift+C leaves the view in history.
                Call(term, "OnKeyDown", new KeyEventArgs(Keys.Shift | Keys.PageUp));
                Call(term, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.ControlKey));
                // Reads the private scroll offset by name, so renaming _viewOff breaks this test.
                Assert.Equal(term.Rows - 1, (int)typeof(TerminalControl).GetField("_viewOff", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(term));

                // AltGr comes as Ctrl+Alt: its character is typed, not a control byte.
                var altGr = new KeyEventArgs(Keys.Control | Keys.Alt | Keys.Q);
                Call(term, "OnKeyDown", altGr);
                Assert.False(altGr.SuppressKeyPress);
                Call(term, "OnKeyPress", new KeyPressEventArgs('@'));
                Assert.Equal(new[] { "@" }, sent);

                // A click on a letter selects nothing, so Ctrl+C still interrupts.
                var click = new MouseEventArgs(MouseButtons.Left, 1, 14, 14, 0);
                Call(term, "OnMouseDown", click);
                Call(term, "OnMouseUp", click);
                Call(term, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                Assert.Equal(new[] { "@", "\u0003" }, sent);
            }
        }

        [Fact]
        public void ClosingATabLeftOfTheSelectedOneKeepsTheSelection()
        {
            using (var tabs = new SessionTabs())
            {
                var a = new SessionTab { Title = "a" };
                var b = new SessionTab { Title = "b" };
                tabs.Add(a);
                tabs.Add(b);
                tabs.Add(new SessionTab { Title = "c" });
                // Selects "b". Removing "a" shifts it to index 0, and the selection must follow
                // the tab, not the index.
                tabs.SelectIndex(1);

                tabs.Remove(a);
                Assert.Same(b, tabs.Selected);
            }
        }

        private static void Call(object target, string method, object args)
        {
            // GetMethod returns null for a renamed private method, so the test then fails with a
            // NullReferenceException.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new[] { args });
        }
    }
}
