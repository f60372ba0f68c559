/*
 * Builds a fixed-size dialog whose fields are filled from the given host, or from a fresh SshHost
 * when none is passed. Enter in any text box, or the save button, runs Save; Save checks address
 * and port through the static Validate first and shows the message instead of closing when it
 * fails. On success every field is copied back onto one host object, which is exposed through
 * Host, and the dialog closes with OK. The colour and key combos hold small wrapper items, so Save
 * reads the selection by type rather than by index.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    /// <summary>
    /// Adds or edits one host. Nothing is written to the host until Save passes Validate; an
    /// existing host is changed in place, a new one is only returned through Host (the caller adds
    /// it to the vault and saves).
    /// </summary>
    internal sealed class HostEditForm : Form
    {
        /// <summary>
        /// Null when adding; Save then builds a new SshHost instead of editing this one.
        /// </summary>
        private readonly SshHost _existing;
        private readonly DarkTextBox _name, _address, _port, _user, _password, _group;
        private readonly DarkComboBox _color, _auth, _key;
        private readonly Panel _swatch;
        private readonly DarkCheckBox _autoConnect;

        /// <summary>The saved host after OK; null otherwise.</summary>
        public SshHost Host { get; private set; }

        public HostEditForm(Vault vault, SshHost existing)
        {
            _existing = existing;
            var h = existing ?? new SshHost();
            Text = existing == null ? "Новый хост" : "Изменить хост";
            ClientSize = new Size(560, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            Theme.StyleForm(this);
            KeyPreview = true;

            // Two columns start at L and R, each Half wide; each row is a 28-pixel caption band, a
            // 46-pixel control and spacing, so y advances 90 per row.
            const int L = 32, R = 288, Half = 240;
            int y = 24;
            _name = Field("Название", L, y, 496, h.Name, "например: web-01");
            y += 90;
            _address = Field("Адрес", L, y, 376, h.Address, "host.example или 10.0.0.5");
            // Invariant culture keeps the port as plain digits, matching how Validate and Save
            // parse it back.
            _port = Field("Порт", 424, y, 104, h.Port.ToString(CultureInfo.InvariantCulture), null);
            _port.TextAlign = HorizontalAlignment.Center;
            y += 90;
            _user = Field("Пользователь", L, y, Half, h.Username, "root");
            _password = Field("Пароль", R, y, Half, h.Password, null);
            _password.UseSystemPasswordChar = true;
            y += 90;
            _group = Field("Группа", L, y, Half, h.Group, "Общее");

            Controls.Add(Theme.Caption("Цвет", R, y, Half));
            _color = new DarkComboBox { Bounds = new Rectangle(R, y + 28, Half - 56, 46) };
            foreach (var c in Presets) _color.AddItem(c);
            // Matching ignores case, so a stored "#3fa7ff" selects the blue preset.
            int ci = Array.FindIndex(Presets, p => string.Equals(p.Html, h.Color, StringComparison.OrdinalIgnoreCase));
            if (ci < 0 && !string.IsNullOrWhiteSpace(h.Color))
            {
                // A colour set outside this form stays selectable, so opening and saving keeps it.
                _color.AddItem(new ColorItem("Свой " + h.Color, h.Color));
                ci = _color.Count - 1;
            }
            // When the host has no colour, ci stays -1 and Math.Max picks index 0, the preset
            // whose Html is null.
            _color.SelectedIndex = Math.Max(0, ci);
            // The swatch draws the current selection's colour next to the combo.
            _swatch = new Panel { Bounds = new Rectangle(R + Half - 46, y + 28, 46, 46), BackColor = Theme.Bg };
            _swatch.Paint += (s, e) =>
            {
                Theme.Prepare(e.Graphics);
                Theme.FillRound(e.Graphics, new Rectangle(4, 4, 38, 38), 10, SwatchColor());
            };
            // Invalidate makes Paint run again, and SwatchColor reads the new selection then.
            _color.SelectedIndexChanged += (s, e) => _swatch.Invalidate();
            Controls.Add(_color);
            Controls.Add(_swatch);
            y += 90;

            Controls.Add(Theme.Caption("Вход", L, y, Half));
            _auth = new DarkComboBox { Bounds = new Rectangle(L, y + 28, Half, 46) };
            // Same order as AuthKind, so the index is the value.
            _auth.AddItem("Пароль");
            _auth.AddItem("Ключ");
            _auth.AddItem("Ключ, затем пароль");
            _auth.SelectedIndex = (int)h.Auth;
            Controls.Add(_auth);

            Controls.Add(Theme.Caption("Ключ", R, y, Half));
            _key = new DarkComboBox { Bounds = new Rectangle(R, y + 28, Half, 46) };
            _key.AddItem("(нет)");
            // Index 0 is the "(нет)" string, so a KeyId that matches no vault key leaves it
            // selected, and saving then writes a null KeyId.
            int ki = 0;
            foreach (var k in vault.Keys)
            {
                _key.AddItem(new KeyItem(k));
                if (k.Id == h.KeyId) ki = _key.Count - 1;
            }
            _key.SelectedIndex = ki;
            // Only the password method disables the key combo; disabling keeps the selection, so
            // Save still stores the chosen key.
            _key.Enabled = h.Auth != AuthKind.Password;
            _auth.SelectedIndexChanged += (s, e) => _key.Enabled = _auth.SelectedIndex != (int)AuthKind.Password;
            Controls.Add(_key);
            y += 90;

            _autoConnect = new DarkCheckBox { Text = "Автоподключение при запуске", Checked = h.AutoConnect };
            _autoConnect.Location = new Point(L, y);
            _autoConnect.WrapToWidth(496);
            Controls.Add(_autoConnect);
            y = _autoConnect.Bottom + 24;

            var cancel = new DarkButton { Text = "Отмена", Primary = false, Bounds = new Rectangle(L, y, 232, 44) };
            var ok = new DarkButton { Text = "Сохранить", Bounds = new Rectangle(296, y, 232, 44) };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ok.Click += (s, e) => Save();
            Controls.Add(cancel);
            Controls.Add(ok);
            // Enter in any of these boxes saves, the same as the save button.
            foreach (var tb in new[] { _name, _address, _port, _user, _password, _group })
                tb.InputEnter += (s, e) => Save();

            // The height is set again from the button row because WrapToWidth decides how tall the
            // checkbox is.
            ClientSize = new Size(560, ok.Bottom + 28);
            // A new host starts at the address, since a name is optional; an existing one starts
            // at its name.
            Shown += (s, e) => (existing == null ? _address : _name).FocusInput();
        }

        /// <summary>Null when the values can be saved, otherwise the message to show.</summary>
        internal static string Validate(string address, string port)
        {
            // Whitespace alone counts as no address.
            if (string.IsNullOrWhiteSpace(address)) return "Укажите адрес хоста.";
            int p;
            // NumberStyles.None allows digits only, so "+22", "2 2" and "22.0" fail, while " 22 "
            // passes after Trim; 0 and 65536 fail the range check.
            if (!int.TryParse((port ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out p) || p < 1 || p > 65535)
                return "Порт — целое число от 1 до 65535.";
            return null;
        }

        private void Save()
        {
            string error = Validate(_address.Text, _port.Text);
            if (error != null)
            {
                DarkDialog.Show(this, error, "Хост");
                return;
            }
            // Validate runs before this line, so a rejected value never reaches the host.
            var h = _existing ?? new SshHost();
            // An empty name or group is stored as null, while the username stays an empty string.
            h.Name = Blank((_name.Text ?? "").Trim());
            h.Address = _address.Text.Trim();
            // Cannot throw: Validate already parsed the same trimmed text with the same style and
            // culture.
            h.Port = int.Parse(_port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
            h.Username = (_user.Text ?? "").Trim();
            // Not trimmed, so spaces inside or around a password are kept.
            h.Password = _password.Text ?? "";
            h.Group = Blank((_group.Text ?? "").Trim());
            var color = _color.SelectedItem as ColorItem;
            // The default preset has a null Html, so choosing it clears any custom colour.
            h.Color = color != null ? color.Html : null;
            // An unset selection (-1) becomes 0, the password method.
            h.Auth = (AuthKind)Math.Max(0, _auth.SelectedIndex);
            var key = _key.SelectedItem as KeyItem;
            // The "(нет)" entry is a string, not a KeyItem, so it saves a null KeyId.
            h.KeyId = key != null ? key.Key.Id : null;
            h.AutoConnect = _autoConnect.Checked;
            // Host stays null unless this line is reached, which tells the caller whether OK was
            // pressed.
            Host = h;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string Blank(string s) { return s.Length == 0 ? null : s; }

        /// <summary>
        /// Adds a caption at y and a 46-pixel box 28 pixels below it, and returns the box so the
        /// caller can change it further.
        /// </summary>
        private DarkTextBox Field(string caption, int x, int y, int width, string text, string placeholder)
        {
            Controls.Add(Theme.Caption(caption, x, y, width));
            var tb = new DarkTextBox { Bounds = new Rectangle(x, y + 28, width, 46), Text = text ?? "" };
            if (placeholder != null) tb.Placeholder = placeholder;
            Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// Falls back to the theme accent both for the default preset and for a custom Html string
        /// that ColorTranslator cannot parse, so painting never throws.
        /// </summary>
        private Color SwatchColor()
        {
            var c = _color.SelectedItem as ColorItem;
            if (c == null || string.IsNullOrEmpty(c.Html)) return Theme.Accent;
            try { return ColorTranslator.FromHtml(c.Html); } catch { return Theme.Accent; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // KeyPreview lets Escape close the dialog from any focused field without saving.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>The first item (Html null) leaves the card in the theme's accent colour.</summary>
        private static readonly ColorItem[] Presets =
        {
            new ColorItem("По умолчанию", null),
            new ColorItem("Синий", "#3FA7FF"),
            new ColorItem("Бирюзовый", "#2EC4B6"),
            new ColorItem("Зелёный", "#4CAF50"),
            new ColorItem("Жёлтый", "#FFB020"),
            new ColorItem("Оранжевый", "#FF7A45"),
            new ColorItem("Красный", "#FF4D6D"),
            new ColorItem("Серый", "#8A8F98")
        };

        /// <summary>
        /// ToString supplies the text the combo shows; Html is what gets stored on the host.
        /// </summary>
        private sealed class ColorItem
        {
            public readonly string Name, Html;
            public ColorItem(string name, string html) { Name = name; Html = html; }
            public override string ToString() { return Name; }
        }

        private sealed class KeyItem
        {
            public readonly StoredKey Key;
            public KeyItem(StoredKey key) { Key = key; }
            /// <summary>
            /// Keys with a blank name still get a visible label in the combo.
            /// </summary>
            public override string ToString() { return string.IsNullOrWhiteSpace(Key.Name) ? "(без названия)" : Key.Name; }
        }
    }
}
