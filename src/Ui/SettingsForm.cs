/*
 * Builds a scrollable settings dialog over the store's vault settings. On Save it validates the
 * typed values, optionally changes the master password and persists the vault. The constructor
 * lays controls out top to bottom with a running y coordinate that Hdr and Field advance, so each
 * block sits below the previous one. Values are read from Settings when the form opens and written
 * back only in Save. RelockAfter tells the caller that a password change succeeded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelnoNex.Core;
using SelnoNex.Terminal;

namespace SelnoNex.Ui
{
    internal sealed class SettingsForm : Form
    {
        private readonly VaultStore _store;
        private readonly DarkCheckBox _wipe, _auto;
        private readonly DarkTextBox _attempts, _keep, _font;
        private readonly Panel _themePreview;
        private readonly DarkCheckBox _copySelect, _copyRight, _copyShift, _copyCtrlC;
        private readonly DarkTextBox _lockMin;
        private readonly DarkTextBox _oldPass, _newPass, _newPass2;
        /// <summary>
        /// Set only after ChangePassword returns without throwing.
        /// </summary>
        public bool RelockAfter { get; private set; }

        public SettingsForm(VaultStore store)
        {
            _store = store;
            Text = "Настройки";
            ClientSize = new Size(560, 720);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AutoScroll = true;
            Theme.StyleForm(this);
            var s = store.Vault.Settings;
            // Running vertical position. Each block sets it from the previous control's Bottom
            // plus a gap, so inserting a control means adjusting the steps that follow.
            int y = 28;
            Controls.Add(Hdr("Безопасность", ref y));
            _wipe = new DarkCheckBox { Text = "Удалять хранилище после N неверных паролей", Checked = s.WipeOnFailedAttempts };
            _wipe.Location = new Point(32, y); _wipe.WrapToWidth(496); Controls.Add(_wipe);
            y = _wipe.Bottom + 18;
            // Captions sit 12 px lower than the 46 px-tall text box on the same row, so they line
            // up with its text.
            Controls.Add(Theme.Caption("N попыток", 32, y + 12, 200));
            _attempts = new DarkTextBox { Bounds = new Rectangle(408, y, 120, 46), Text = s.MaxFailedAttempts.ToString(), TextAlign = HorizontalAlignment.Center };
            Controls.Add(_attempts);
            y = _attempts.Bottom + 22;
            _auto = new DarkCheckBox { Text = "Автоподключение хостов с галочкой Auto", Checked = s.AutoConnectOnStart };
            _auto.Location = new Point(32, y); _auto.WrapToWidth(496); Controls.Add(_auto);
            y = _auto.Bottom + 20;
            Controls.Add(Theme.Caption("Keep-alive, сек", 32, y + 12, 240));
            _keep = new DarkTextBox { Bounds = new Rectangle(408, y, 120, 46), Text = s.KeepAliveSeconds.ToString(), TextAlign = HorizontalAlignment.Center };
            Controls.Add(_keep);
            y = _keep.Bottom + 18;
            Controls.Add(Theme.Caption("Шрифт терминала, pt", 32, y + 12, 240));
            _font = new DarkTextBox { Bounds = new Rectangle(408, y, 120, 46), Text = s.FontSize.ToString(), TextAlign = HorizontalAlignment.Center };
            Controls.Add(_font);
            y = _font.Bottom + 18;
            Controls.Add(Theme.Caption("Тема терминала", 32, y, 496)); y += 24;
            // _termTheme is initialised at its declaration below the constructor. Field
            // initialisers run before the constructor body, so it already exists here.
            foreach (var t in TermThemes.All) _termTheme.AddItem(t);
            _termTheme.Bounds = new Rectangle(32, y, 496, 46);
            for (int i = 0; i < _termTheme.Count; i++)
                if (_termTheme.ItemAt(i) is TermTheme tt && tt.Id == (s.TerminalTheme ?? "calvivio")) _termTheme.SelectedIndex = i;
            if (_termTheme.SelectedIndex < 0) _termTheme.SelectedIndex = 0;
            Controls.Add(_termTheme);
            y = _termTheme.Bottom + 10;
            _themePreview = new Panel { Bounds = new Rectangle(32, y, 496, 36), BackColor = Theme.Bg };
            _themePreview.Paint += PaintThemePreview;
            // The preview reads the combo's current selection when it paints, so invalidating it
            // on each change is enough to show the new palette.
            _termTheme.SelectedIndexChanged += (s2, e) => _themePreview.Invalidate();
            Controls.Add(_themePreview);
            y = _themePreview.Bottom + 16;
            Controls.Add(Hdr("Копирование в терминале", ref y));
            _copyShift = new DarkCheckBox { Text = "Ctrl+Shift+C / Ctrl+Shift+V  и  Ctrl+Insert / Shift+Insert", Checked = s.CopyCtrlShift };
            _copyShift.Location = new Point(32, y); _copyShift.WrapToWidth(496); Controls.Add(_copyShift);
            y = _copyShift.Bottom + 8;
            _copyRight = new DarkCheckBox { Text = "Правый клик копирует выделенное, иначе вставляет", Checked = s.CopyRightClick };
            _copyRight.Location = new Point(32, y); _copyRight.WrapToWidth(496); Controls.Add(_copyRight);
            y = _copyRight.Bottom + 8;
            _copySelect = new DarkCheckBox { Text = "Копировать сразу при выделении мышью", Checked = s.CopyOnSelect };
            _copySelect.Location = new Point(32, y); _copySelect.WrapToWidth(496); Controls.Add(_copySelect);
            y = _copySelect.Bottom + 8;
            _copyCtrlC = new DarkCheckBox { Text = "Ctrl+C копирует выделенное (иначе как в SSH — прерывание)", Checked = s.CopyCtrlC };
            _copyCtrlC.Location = new Point(32, y); _copyCtrlC.WrapToWidth(496); Controls.Add(_copyCtrlC);
            y = _copyCtrlC.Bottom + 18;
            Controls.Add(Theme.Caption("Автоблок, мин (0 = нет)", 32, y + 12, 280));
            _lockMin = new DarkTextBox { Bounds = new Rectangle(408, y, 120, 46), Text = s.AutoLockMinutes.ToString(), TextAlign = HorizontalAlignment.Center };
            Controls.Add(_lockMin);
            y = _lockMin.Bottom + 6;
            var actHint = Theme.WrapText("Считаются клавиатура и мышь в любом окне программы.", 32, y, 496, Theme.Muted, Theme.UiSmall);
            Controls.Add(actHint);
            y = actHint.Bottom + 22;
            Controls.Add(Hdr("Сниппеты", ref y));
            // The snippet count is shown at open time and rewritten by the button handler when the
            // editor closes with OK. A null Snippets list is counted as 0 here.
            var snipInfo = Theme.WrapText("Команды из выпадающего списка на панели: "
                + (store.Vault.Snippets?.Count ?? 0) + " шт. Порядок, текст и Enter после команды настраиваются в редакторе.",
                32, y, 300, Theme.Muted, Theme.UiSmall);
            Controls.Add(snipInfo);
            var snipBtn = new DarkButton { Text = "Сниппеты…", Primary = false, Bounds = new Rectangle(348, y, 180, 44) };
            snipBtn.Click += delegate
            {
                using (var sf = new SnippetsForm(_store))
                {
                    if (sf.ShowDialog(this) == DialogResult.OK)
                        snipInfo.Text = "Команды из выпадающего списка на панели: " + _store.Vault.Snippets.Count
                            + " шт. Порядок, текст и Enter после команды настраиваются в редакторе.";
                }
            };
            Controls.Add(snipBtn);
            // Uses whichever of the text and the button ends lower, because the wrapped text can
            // be taller than the 44 px button.
            y = Math.Max(snipInfo.Bottom, snipBtn.Bottom) + 28;
            Controls.Add(Hdr("Сменить мастер-пароль", ref y));
            _oldPass = Field("Текущий", ref y, true);
            _newPass = Field("Новый", ref y, true);
            _newPass2 = Field("Повтор", ref y, true);
            var info = Theme.WrapText("Данные: " + store.DataDirectory + Environment.NewLine + Environment.NewLine + "Нужны оба файла: vault.tlr и vault.seal", 32, y, 496);
            Controls.Add(info);
            y = info.Bottom + 24;
            var save = new DarkButton { Text = "Сохранить", Bounds = new Rectangle(308, y, 220, 44) };
            var backup = new DarkButton { Text = "Экспорт backup", Primary = false, Bounds = new Rectangle(32, y, 220, 44) };
            save.Click += (s2, e) => Save();
            backup.Click += (s2, e) => Backup();
            Controls.Add(save); Controls.Add(backup);
            y += 56;
            var site = Theme.WrapText("BelviVan v1.1  ·  portable SSH-клиент", 32, y, 496, Theme.Muted, Theme.UiSmall);
            Controls.Add(site); y = site.Bottom + 6;
            var link = Theme.SiteLink();
            link.Location = new Point(32, y);
            Controls.Add(link);
            // Total content height. The window is shrunk to the screen's working area minus 80 px,
            // never below 560, and AutoScrollMinSize lets the rest scroll. If the screen query
            // throws, the cap is 720.
            int need = link.Bottom + 28;
            AutoScrollMinSize = new Size(0, need);
            int screenH = 720;
            try { screenH = Math.Max(560, Screen.PrimaryScreen.WorkingArea.Height - 80); } catch { }
            ClientSize = new Size(560, Math.Min(need, screenH));
        }
        private readonly DarkComboBox _termTheme = new DarkComboBox();

        private void Save()
        {
            var s = _store.Vault.Settings;
            s.WipeOnFailedAttempts = _wipe.Checked;
            // A failed parse leaves 0, which is treated as empty and replaced by a default. For
            // attempts, "abc" gives 5, "1" gives 2 and "50" gives 20.
            int.TryParse(_attempts.Text, out int n); s.MaxFailedAttempts = Math.Max(2, Math.Min(20, n == 0 ? 5 : n));
            s.AutoConnectOnStart = _auto.Checked;
            // Keep-alive has only a lower bound: "5" becomes 10, empty becomes 30, and large
            // values pass through.
            int.TryParse(_keep.Text, out int k); s.KeepAliveSeconds = Math.Max(10, k == 0 ? 30 : k);
            // Font size defaults to 11 and is clamped to 9–22.
            int.TryParse(_font.Text, out int f); s.FontSize = Math.Max(9, Math.Min(22, f == 0 ? 11 : f));
            // Stores "calvivio" when no theme is selected.
            s.TerminalTheme = _termTheme.SelectedItem is TermTheme tt ? tt.Id : "calvivio";
            s.CopyCtrlShift = _copyShift.Checked;
            s.CopyRightClick = _copyRight.Checked;
            s.CopyOnSelect = _copySelect.Checked;
            s.CopyCtrlC = _copyCtrlC.Checked;
            // Here 0 is a real value, so an unparsable entry becomes 0. The range is 0–120.
            int.TryParse(_lockMin.Text, out int m); s.AutoLockMinutes = Math.Max(0, Math.Min(120, m));
            // The password section runs only when a new password was typed. The current-password
            // field alone does nothing.
            if (!string.IsNullOrEmpty(_newPass.Text))
            {
                // Each check returns before _store.Save and Close, so the dialog stays open for
                // correction.
                if (_newPass.Text.Length < 4) { DarkDialog.Show(this, "Новый пароль слишком короткий.", "Пароль"); return; }
                if (_newPass.Text != _newPass2.Text) { DarkDialog.Show(this, "Новые пароли не совпадают.", "Пароль"); return; }
                // If ChangePassword throws, its message is shown and the method returns without
                // saving or closing.
                try { _store.ChangePassword(_oldPass.Text ?? "", _newPass.Text); RelockAfter = true; }
                catch (Exception ex) { DarkDialog.Show(this, ex.Message, "Пароль", MessageBoxButtons.OK, true); return; }
            }
            // Reached with or without a password change, and persists every setting assigned
            // above.
            _store.Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Backup()
        {
            using (var d = new SaveFileDialog { Filter = "Calvivio vault|*.tlr", FileName = "calvivio-backup.tlr" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The text returned by ExportBackup is shown to the user unchanged in the
                // confirmation.
                var info = _store.ExportBackup(d.FileName);
                DarkDialog.Show(this, "Сохранено:\n" + d.FileName + "\n" + info + "\nОба файла нужно хранить вместе.", "Backup");
            }
        }

        /// <summary>
        /// Adds a caption and a full-width text box at y, then moves y past the box plus a 16 px
        /// gap.
        /// </summary>
        private DarkTextBox Field(string caption, ref int y, bool pwd)
        {
            Controls.Add(Theme.Caption(caption, 32, y, 496));
            y += 28;
            var tb = new DarkTextBox { Bounds = new Rectangle(32, y, 496, 46), UseSystemPasswordChar = pwd };
            Controls.Add(tb);
            y = tb.Bottom + 16;
            return tb;
        }

        /// <summary>
        /// Returns the header without adding it, so callers must add it to Controls. y advances a
        /// fixed 32 px whatever the font height.
        /// </summary>
        private Label Hdr(string t, ref int y)
        {
            var l = new Label { Text = t, Location = new Point(32, y), AutoSize = true, ForeColor = Theme.AccentHot, Font = Theme.UiBold, Padding = new Padding(0, 0, 0, 8) };
            y += 32;
            return l;
        }

        private void PaintThemePreview(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // Falls back to the current terminal theme when the combo has no selected item.
            var th = _termTheme.SelectedItem as TermTheme ?? TermThemes.Current;
            g.Clear(th.Background);
            using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, 0, 0, _themePreview.Width - 1, _themePreview.Height - 1);
            int x = 10;
            // Paints colour codes 1–7 as 18×16 swatches 22 px apart, starting at x 10, so the
            // prompt text begins at x 172.
            foreach (int code in new[] { 1, 2, 3, 4, 5, 6, 7 })
            {
                using (var b = new SolidBrush(th.Get(code, false))) g.FillRectangle(b, x, 10, 18, 16);
                x += 22;
            }
            TextRenderer.DrawText(g, "root@host:~#", Theme.Mono, new Rectangle(x + 8, 0, 280, _themePreview.Height),
                th.Foreground, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
