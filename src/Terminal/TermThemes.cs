using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace SelnoNex.Terminal
{
    /// <summary>Встроенные темы терминала и палитра xterm 256.</summary>
    internal static class TermThemes
    {
        private const string DefaultId = "calvivio";

        /// <summary>
        /// The xterm 256-colour palette: 0..15 the standard xterm colours, 16..231 the 6x6x6 cube
        /// with levels 0, 95, 135, 175, 215, 255 (index 16 + 36r + 6g + b), 232..255 greys 8 + 10i.
        /// </summary>
        public static readonly Color[] Cube = BuildCube();

        /// <summary>Темы в порядке списка настроек; первая - фирменная "calvivio".</summary>
        public static readonly IReadOnlyList<TermTheme> All = new ReadOnlyCollection<TermTheme>(new[]
        {
            new TermTheme(DefaultId, "Calvivio", Hex(0x120C1C), Hex(0xE4DCEF), Hex(0xA66CFF), Hex(0x3B2A57), new[]
            {
                Hex(0x120C1C), Hex(0xFF5C7A), Hex(0x5FD7A0), Hex(0xF2C46D), Hex(0x7AA2F7), Hex(0xC08CFF), Hex(0x5FD7D7), Hex(0xE4DCEF),
                Hex(0x5E5173), Hex(0xFF8099), Hex(0x82E8BA), Hex(0xFFD98A), Hex(0x9DBAFF), Hex(0xD8AEFF), Hex(0x8AE8E8), Hex(0xFFFFFF)
            }),
            new TermTheme("xterm", "Классическая xterm", Hex(0x000000), Hex(0xE5E5E5), Hex(0xE5E5E5), Hex(0x4A4A4A), Standard16()),
            new TermTheme("solarized-dark", "Solarized тёмная", Hex(0x002B36), Hex(0x93A1A1), Hex(0x93A1A1), Hex(0x0E4A5A), new[]
            {
                Hex(0x073642), Hex(0xDC322F), Hex(0x859900), Hex(0xB58900), Hex(0x268BD2), Hex(0xD33682), Hex(0x2AA198), Hex(0xEEE8D5),
                Hex(0x586E75), Hex(0xCB4B16), Hex(0x93A61A), Hex(0xC9A227), Hex(0x839496), Hex(0x6C71C4), Hex(0x93A1A1), Hex(0xFDF6E3)
            }),
            new TermTheme("light", "Светлая", Hex(0xFAFAFA), Hex(0x383A42), Hex(0x526FFF), Hex(0xCCD6F0), new[]
            {
                Hex(0xFAFAFA), Hex(0xE45649), Hex(0x50A14F), Hex(0xC18401), Hex(0x4078F2), Hex(0xA626A4), Hex(0x0184BC), Hex(0x383A42),
                // Bright white would vanish on the light background, so 15 is a dark grey here.
                Hex(0x8E9099), Hex(0xCA1243), Hex(0x3E8A3D), Hex(0x986801), Hex(0x2B5FD9), Hex(0x8A1F88), Hex(0x0A6F9C), Hex(0x202227)
            })
        });

        private static TermTheme _current = All[0];

        /// <summary>Тема, выбранная последней через Select; по умолчанию "calvivio".</summary>
        public static TermTheme Current { get { return _current; } }

        /// <summary>Makes the theme with this id current and returns it; an unknown or null id selects "calvivio".</summary>
        public static TermTheme Select(string id)
        {
            TermTheme found = All[0];
            foreach (TermTheme t in All)
                if (string.Equals(t.Id, id, StringComparison.Ordinal)) found = t;
            _current = found;
            return found;
        }

        private static Color Hex(int rgb)
        {
            return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>A fresh array each call, because TermTheme overwrites entries 0 and 7 of the one it gets.</summary>
        private static Color[] Standard16()
        {
            return new[]
            {
                Hex(0x000000), Hex(0xCD0000), Hex(0x00CD00), Hex(0xCDCD00), Hex(0x0000EE), Hex(0xCD00CD), Hex(0x00CDCD), Hex(0xE5E5E5),
                Hex(0x7F7F7F), Hex(0xFF0000), Hex(0x00FF00), Hex(0xFFFF00), Hex(0x5C5CFF), Hex(0xFF00FF), Hex(0x00FFFF), Hex(0xFFFFFF)
            };
        }

        private static Color[] BuildCube()
        {
            Color[] c = new Color[256];
            Array.Copy(Standard16(), c, 16);
            int[] level = { 0, 95, 135, 175, 215, 255 };
            for (int i = 0; i < 216; i++)
                c[16 + i] = Color.FromArgb(level[i / 36], level[i / 6 % 6], level[i % 6]);
            for (int i = 0; i < 24; i++)
            {
                int v = 8 + 10 * i;
                c[232 + i] = Color.FromArgb(v, v, v);
            }
            return c;
        }
    }
}
