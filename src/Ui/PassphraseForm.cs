/*
 * Shows a modal dialog that asks for a passphrase and closes with OK only after the caller's
 * validator accepts the text. Ask builds the form, shows it modally and returns the text that
 * Accept stored, or null for any other result. Accept runs on Enter in the field or on the OK
 * button. A non-null string from the validator, or an exception's message, keeps the dialog open
 * and shows that text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    /// <summary>
    /// Asks for a key's passphrase. The dialog closes with OK only once the caller's validator
    /// accepts the text; its error text is shown in the dialog and the field stays open for
    /// another try.
    /// </summary>
    internal sealed class PassphraseForm : Form
    {
        /// <summary>
        /// Returns null to accept the text, or an error text to show. When no validator is given,
        /// any text is accepted.
        /// </summary>
        private readonly Func<string, string> _validator;
        private readonly DarkTextBox _box;
        private readonly Label _error;
        /// <summary>
        /// Set only by Accept, just before the dialog closes with OK. Ask reads it after ShowDialog
        /// returns and before the form is disposed.
        /// </summary>
        private string _result;

        private PassphraseForm(string keyName, string hint, Func<string, string> validator)
        {
            _validator = validator;
            Text = "Пароль ключа";
            ClientSize = new Size(460, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            Theme.StyleForm(this);
            KeyPreview = true;

            // Running top coordinate: each control is placed at y, then y moves past its bottom,
            // so a missing hint moves everything below it up.
            int y = 24;
            var title = Theme.WrapText("Ключ «" + (keyName ?? "") + "»", 32, y, 396, Theme.Text, Theme.UiBold);
            Controls.Add(title);
            y = title.Bottom + 4;
            if (!string.IsNullOrWhiteSpace(hint))
            {
                var h = Theme.WrapText(hint, 32, y, 396, Theme.Muted, Theme.UiSmall);
                Controls.Add(h);
                y = h.Bottom;
            }
            y += 14;
            Controls.Add(Theme.Caption("Пароль ключа", 32, y, 396));
            _box = new DarkTextBox { Bounds = new Rectangle(32, y + 28, 396, 46), UseSystemPasswordChar = true };
            _box.InputEnter += (s, e) => Accept();
            Controls.Add(_box);
            y = _box.Bottom + 8;
            _error = new Label
            {
                Bounds = new Rectangle(32, y, 396, 40), AutoSize = false, Font = Theme.UiSmall,
                ForeColor = Theme.Danger, BackColor = Color.Transparent
            };
            Controls.Add(_error);
            y = _error.Bottom + 8;

            var cancel = new DarkButton { Text = "Отмена", Primary = false, Bounds = new Rectangle(32, y, 190, 44) };
            var ok = new DarkButton { Text = "OK", Bounds = new Rectangle(238, y, 190, 44) };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ok.Click += (s, e) => Accept();
            Controls.Add(cancel);
            Controls.Add(ok);
            // The height is recomputed from the OK button, so the dialog fits with or without a
            // hint and the initial 300 is replaced.
            ClientSize = new Size(460, ok.Bottom + 24);
            // Focus is given once the window is visible, because focusing during construction
            // would not take effect.
            Shown += (s, e) => _box.FocusInput();
        }

        /// <summary>The accepted passphrase, or null when the user cancels.</summary>
        public static string Ask(IWin32Window owner, string keyName, string hint, Func<string, string> validator)
        {
            using (var f = new PassphraseForm(keyName, hint, validator))
            {
                var r = owner == null ? f.ShowDialog() : f.ShowDialog(owner);
                // _result is read inside the using block, before Dispose runs.
                return r == DialogResult.OK ? f._result : null;
            }
        }

        private void Accept()
        {
            string text = _box.Text ?? "";
            string error;
            // Opening a key with a strong KDF can take a moment.
            Cursor = Cursors.WaitCursor;
            // The validator runs synchronously on the UI thread. The finally block restores the
            // cursor even when the validator throws.
            try { error = _validator != null ? _validator(text) : null; }
            catch (Exception ex) { error = ex.Message; }
            finally { Cursor = Cursors.Default; }
            // Any non-null value rejects the text, including an empty string, which leaves the
            // error label blank.
            if (error != null)
            {
                _error.Text = error;
                _box.FocusInput();
                return;
            }
            _result = text;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is caught here whichever control has focus, and it closes the dialog the same
            // way the Cancel button does.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
