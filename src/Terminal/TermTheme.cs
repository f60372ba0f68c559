using System.Drawing;

namespace SelnoNex.Terminal
{
    /// <summary>Палитра ANSI-цветов 16+: фон/текст/курсор + 16 цветов. Включая id/название.</summary>
    internal sealed class TermTheme
    {
        public string Id { get; }
        public string Name { get; }
        public Color Background { get; }
        public Color Foreground { get; }
        public Color Cursor { get; }
        public Color Selection { get; }
        private readonly Color[] _ansi; // ровно 16

        public TermTheme(string id, string name, Color bg, Color fg, Color cursor, Color selection, Color[] ansi16)
        {
            Id = id; Name = name; Background = bg; Foreground = fg;
            Cursor = cursor; Selection = selection;
            _ansi = ansi16;
            // The array passed in is kept, not copied, and its entries 0 and 7 are overwritten
            // with the background and text colours, so default cells (7 on 0) use the theme's own
            // pair. It must hold at least 16 colours.
            _ansi[0] = bg;    // чёрный = фон
            _ansi[7] = fg;    // белый = текст
        }

        /// <summary>Цвет ANSI-индекса 0..7 или 8..15; при Bold - +8.</summary>
        public Color Get(int index, bool bold = false)
        {
            // A negative index means the default text colour.
            if (index < 0) return Foreground;
            // Bold moves a base colour to its bright counterpart, so index 1 becomes 9. Bold does
            // not change indices 8 to 15.
            if (index < 8) { if (bold) index += 8; else return _ansi[index]; }
            if (index < 16) return _ansi[index];
            // Индекс >= 16 относится к палитре xterm 256 (куб 6x6x6 и оттенки серого).
            if (index < 256) return TermThemes.Cube[index];
            // Any index past 255 falls back to the text colour.
            return Foreground;
        }

        public override string ToString() { return Name; }
    }
}
