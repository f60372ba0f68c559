/*
 * Lists the vault's stored private keys, shows the selected key's OpenSSH public line, and imports
 * or deletes keys. Every change edits _store.Vault directly, calls _store.Save, and then
 * ReloadList rebuilds the list and keeps a valid selection. Import reads a file of bounded size,
 * probes it through KeyCodec, and asks for a passphrase when the key needs one. Deleting also
 * clears the key from every host that uses it, so no host is left pointing at a missing key.
 * ShowSelected keeps the text box and both buttons in step with whatever is selected, including
 * when nothing is.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SelnoNex.Core;
using SelnoNex.Ssh;

namespace SelnoNex.Ui
{
    /// <summary>
    /// The vault's private keys: import, public line to copy, delete. Every change is saved to the
    /// vault at once; there is nothing to cancel.
    /// </summary>
    internal sealed class KeyManagerForm : Form
    {
        /// <summary>Private key files are a few KB; anything this large is not one.</summary>
        private const long MaxKeyFileBytes = 256 * 1024;

        /// <summary>
        /// Owns the vault; each change is followed by its Save.
        /// </summary>
        private readonly VaultStore _store;
        private readonly ListBox _list;
        private readonly TextBox _public;
        private readonly DarkButton _delete, _copy;

        /// <summary>
        /// Null when the list is empty or nothing is selected; the list holds the StoredKey objects
        /// themselves.
        /// </summary>
        private StoredKey Current
        {
            get { return _list.SelectedItem as StoredKey; }
        }

        public KeyManagerForm(VaultStore store)
        {
            _store = store;
            Text = "Ключи";
            ClientSize = new Size(800, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            Theme.StyleForm(this);
            KeyPreview = true;

            // --- список ---
            Controls.Add(Theme.Caption("Ключи в хранилище", 24, 16, 280));
            Panel box = SnippetsForm.Frame(new Rectangle(24, 40, 280, 392));
            _list = new ListBox
            {
                Dock = DockStyle.Fill, BackColor = Theme.InputBg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
                Font = Theme.Ui, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 50
            };
            _list.DrawItem += DrawKey;
            _list.SelectedIndexChanged += (s, e) => ShowSelected();
            Theme.UseDarkExplorerTheme(_list);
            box.Controls.Add(_list);
            Controls.Add(box);

            var import = new DarkButton { Text = "Импорт…", Bounds = new Rectangle(24, 444, 136, 40) };
            _delete = new DarkButton { Text = "Удалить", Primary = false, Bounds = new Rectangle(168, 444, 136, 40), AccentColor = Theme.Danger };
            import.Click += (s, e) => ImportFromFile();
            _delete.Click += (s, e) => DeleteSelected();
            Controls.Add(import);
            Controls.Add(_delete);

            // --- публичный ключ ---
            Controls.Add(Theme.Caption("Публичный ключ · OpenSSH", 324, 16, 452));
            Panel pubFrame = SnippetsForm.Frame(new Rectangle(324, 40, 452, 220));
            _public = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Theme.InputBg, ForeColor = Theme.Text, Font = Theme.Mono, BorderStyle = BorderStyle.None
            };
            Theme.UseDarkExplorerTheme(_public);
            pubFrame.Controls.Add(_public);
            Controls.Add(pubFrame);
            _copy = new DarkButton { Text = "Копировать", Primary = false, Bounds = new Rectangle(324, 272, 160, 40) };
            _copy.Click += (s, e) => CopyPublic();
            Controls.Add(_copy);
            Controls.Add(Theme.WrapText("Строку добавьте в ~/.ssh/authorized_keys на сервере. Импортируется приватный ключ OpenSSH или PEM (RSA, ed25519); "
                + "пароль ключа спрашивается при импорте и хранится вместе с ключом в зашифрованном хранилище.",
                324, 328, 452, Theme.Muted, Theme.UiSmall));

            var close = new DarkButton { Text = "Закрыть", Primary = false, Bounds = new Rectangle(556, 444, 220, 40) };
            close.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(close);

            ReloadList(0);
        }

        /// <summary>
        /// The requested index is clamped to the new list, so after deleting the last of three keys
        /// ReloadList(2) selects index 1.
        /// </summary>
        private void ReloadList(int select)
        {
            var keys = _store.Vault.Keys;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var k in keys) _list.Items.Add(k);
            _list.EndUpdate();
            // With no keys no index is set, so the explicit ShowSelected call below is what clears
            // the text and disables the buttons.
            if (keys.Count > 0) _list.SelectedIndex = Math.Max(0, Math.Min(keys.Count - 1, select));
            ShowSelected();
        }

        private void ShowSelected()
        {
            var k = Current;
            // Copy is enabled only when there is a public line, so a key without one can still be
            // deleted but not copied.
            _public.Text = k != null ? k.PublicOpenSsh ?? "" : "";
            _delete.Enabled = k != null;
            _copy.Enabled = k != null && !string.IsNullOrEmpty(k.PublicOpenSsh);
        }

        private void ImportFromFile()
        {
            string path;
            using (var d = new OpenFileDialog { Title = "Приватный ключ (OpenSSH или PEM)", Filter = "Все файлы|*.*", CheckFileExists = true })
            {
                // Starts in the user's .ssh folder when it exists, otherwise the dialog keeps its
                // default folder.
                string ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
                if (Directory.Exists(ssh)) d.InitialDirectory = ssh;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }

            string pem;
            try
            {
                // The size check throws into the same catch as read errors, so an oversized file
                // is reported through the same message.
                if (new FileInfo(path).Length > MaxKeyFileBytes) throw new InvalidDataException("Файл слишком большой для ключа.");
                pem = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                DarkDialog.Show(this, "Не удалось прочитать файл: " + ex.Message, "Ключи", MessageBoxButtons.OK, true);
                return;
            }

            string name = Path.GetFileName(path);
            string passphrase = null;
            // A key that already looks encrypted skips the probe without a passphrase and goes
            // straight to the prompt.
            KeyProbeResult probe = KeyCodec.LooksEncrypted(pem) ? null : KeyCodec.Probe(pem, null, name);
            // LooksEncrypted can miss a format; the probe then asks for the passphrase itself.
            if (probe == null || probe.Status == KeyProbeStatus.NeedPassphrase)
            {
                passphrase = PassphraseForm.Ask(this, name, "Ключ защищён паролем. Пароль сохранится в хранилище вместе с ключом.",
                    pwd =>
                    {
                        var r = KeyCodec.Probe(pem, pwd, name);
                        if (r.Status == KeyProbeStatus.WrongPassphrase) return "Неверный пароль ключа.";
                        if (r.Status == KeyProbeStatus.NeedPassphrase) return "Введите пароль ключа.";
                        // An unreadable key closes the dialog; the error is shown below.
                        return null;
                    });
                // A null passphrase ends the import with nothing added.
                if (passphrase == null) return;
                // Probing again with the accepted passphrase gives the final status and public
                // line that are checked below.
                probe = KeyCodec.Probe(pem, passphrase, name);
            }
            if (probe.Status != KeyProbeStatus.Ok)
            {
                // A probe without an error text gets a generic not-recognised message.
                DarkDialog.Show(this, "Ключ не импортирован. " + (probe.Error ?? "Формат не распознан."), "Ключи", MessageBoxButtons.OK, true);
                return;
            }

            // The file name becomes the key's name; Passphrase stays null for an unprotected key.
            var key = new StoredKey { Name = name, PrivatePem = pem, Passphrase = passphrase, PublicOpenSsh = probe.PublicOpenSsh };
            _store.Vault.Keys.Add(key);
            _store.Save();
            // Selects the new key, which was appended at the end.
            ReloadList(_store.Vault.Keys.Count - 1);
        }

        private void DeleteSelected()
        {
            var k = Current;
            if (k == null) return;
            // Hosts using this key are collected first, so the confirmation can give their count
            // and the same list can be cleared afterwards.
            var users = _store.Vault.Hosts.Where(h => h.KeyId == k.Id).ToList();
            string text = "Удалить ключ «" + k.Name + "»?";
            if (users.Count > 0) text += " Хостов с этим ключом: " + users.Count + " — у них ключ будет снят.";
            if (DarkDialog.Show(this, text, "Ключи", MessageBoxButtons.YesNo, true) != DialogResult.Yes) return;
            // The index is taken before the list changes, so ReloadList can select the neighbour
            // that takes its place.
            int i = _list.SelectedIndex;
            // Hosts are cleared before the key is removed, and both changes go out in the one Save
            // below.
            foreach (var h in users) h.KeyId = null;
            _store.Vault.Keys.Remove(k);
            _store.Save();
            ReloadList(i);
        }

        private void CopyPublic()
        {
            var k = Current;
            if (k == null || string.IsNullOrEmpty(k.PublicOpenSsh)) return;
            // Clipboard errors are shown in a dialog instead of escaping the click handler.
            try { Clipboard.SetText(k.PublicOpenSsh); }
            catch (Exception ex) { DarkDialog.Show(this, "Буфер обмена недоступен: " + ex.Message, "Ключи", MessageBoxButtons.OK, true); }
        }

        private void DrawKey(object sender, DrawItemEventArgs e)
        {
            // Owner-draw events can arrive with an index outside the items, for example for an
            // empty list, so those are ignored.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            var k = (StoredKey)_list.Items[e.Index];
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            using (var bg = new SolidBrush(Theme.InputBg)) g.FillRectangle(bg, e.Bounds);
            // The row is inset 2 pixels at top and bottom so rounded selection highlights don't
            // touch each other.
            var r = new Rectangle(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width - 2, e.Bounds.Height - 4);
            if ((e.State & DrawItemState.Selected) != 0) Theme.FillRound(g, r, 8, Theme.SurfaceHover);

            string name = string.IsNullOrWhiteSpace(k.Name) ? "(без названия)" : k.Name;
            string pub = k.PublicOpenSsh ?? "";
            // The second line shows the text before the first space of the public line, so
            // "ssh-ed25519 AAAA… comment" shows "ssh-ed25519"; with no space, or a space at
            // position 0, a generic label is used.
            int sp = pub.IndexOf(' ');
            string sub = (sp > 0 ? pub.Substring(0, sp) : "ключ") + (k.HasPassphrase ? " · с паролем" : "");
            TextRenderer.DrawText(g, name, Theme.Ui, new Rectangle(r.X + 10, r.Y + 5, r.Width - 20, 22), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, sub, Theme.UiSmall, new Rectangle(r.X + 10, r.Y + 26, r.Width - 20, 18), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape returns OK, the same as the close button, because every change has already
            // been saved.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.OK; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
