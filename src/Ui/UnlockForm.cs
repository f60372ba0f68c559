/*
 * Modal window that either creates a new vault or unlocks an existing one, chosen once at
 * construction from whether the store already exists. The constructor stacks rows into a
 * single-column table through AddFixed and AddAuto. Confirmation, wipe and attempt-count rows are
 * added only on first run, and a final percent-height filler takes the leftover space. Enter in a
 * password box or the button calls Submit, which validates input and then calls Create or Unlock
 * on the store. Success closes with DialogResult.OK, a wipe closes with Cancel, and other failures
 * show a dialog and keep the form open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    internal sealed class UnlockForm : Form
    {
        /// <summary>
        /// Vault being created or opened; Submit calls into it and HintForExisting reads its locked
        /// header.
        /// </summary>
        private readonly VaultStore _store;
        private DarkTextBox _pass;
        /// <summary>
        /// The confirmation box, wipe check box and attempt field are created only on first run and
        /// stay null otherwise.
        /// </summary>
        private DarkTextBox _pass2;
        private DarkCheckBox _wipe;
        private DarkTextBox _attempts;
        private Label _hint;
        /// <summary>
        /// Set once from store.Exists; it decides which rows are built and which path Submit takes.
        /// </summary>
        private readonly bool _firstRun;

        public UnlockForm(VaultStore store)
        {
            _store = store;
            _firstRun = !store.Exists;
            Text = "BelviVan v1.1";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            // First run gets a taller client area to fit the three extra rows.
            ClientSize = new Size(560, _firstRun ? 760 : 480);
            MinimumSize = new Size(560, _firstRun ? 640 : 440);
            Theme.StyleForm(this);

            var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // The page paints the backdrop and card outline, and its padding sets where PaintCard
            // places the card frame.
            page.Paint += PaintCard;
            page.Padding = new Padding(32, 24, 32, 24);
            Controls.Add(page);

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                BackColor = Theme.Surface,
                Padding = new Padding(32, 20, 32, 20)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            page.Controls.Add(table);

            // Rows are appended in display order; each helper adds a row style and places its
            // control at the current RowCount.
            AddFixed(table, BuildHeader(), 104, 16);
            AddFixed(table, Field("Мастер-пароль", _pass = PasswordBox()), 72, 12);
            if (_firstRun)
            {
                AddFixed(table, Field("Повторите пароль", _pass2 = PasswordBox()), 72, 8);
                _wipe = new DarkCheckBox { Text = "Удалить все данные после N неверных попыток" };
                AddAuto(table, _wipe, 6);
                AddFixed(table, BuildAttempts(), 48, 12);
            }

            _hint = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = Theme.UiSmall,
                BackColor = Theme.Surface,
                Text = _firstRun
                    ? "Хранилище portable: папка data рядом с программой. Ключи SSH живут только внутри шифрованного vault — без пары vault.tlr + vault.seal они бесполезны."
                    : HintForExisting()
            };
            AddAuto(table, _hint, 16);

            var go = new DarkButton { Text = _firstRun ? "Создать хранилище" : "Войти", Dock = DockStyle.Top, Height = 48 };
            go.Click += (s, e) => Submit();
            AddFixed(table, go, 48, 8);

            var linkPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            var site = Theme.SiteLink();
            site.Location = new Point(0, 4);
            linkPanel.Controls.Add(site);
            AddFixed(table, linkPanel, 28, 0);

            var filler = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            // The final percent row absorbs leftover height, so the fixed and auto rows stay
            // packed at the top.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.Controls.Add(filler, 0, table.RowCount);
            table.RowCount++;

            // Widths are refitted on each resize and once on Shown, when the table has its final
            // size, before focus goes to the password box.
            table.Resize += (s, e) => FitWidths(table);
            Shown += (s, e) =>
            {
                FitWidths(table);
                _pass.FocusInput();
            };

            // Enter in either password box submits, just like the button.
            _pass.InputEnter += (s, e) => Submit();
            if (_pass2 != null) _pass2.InputEnter += (s, e) => Submit();
        }

        /// <summary>
        /// Header panel with absolute bounds: logo at the left, title and subtitle starting 72 px
        /// in.
        /// </summary>
        private Control BuildHeader()
        {
            var head = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            var logo = new PictureBox
            {
                Bounds = new Rectangle(0, 24, 56, 56),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Theme.Logo,
                BackColor = Theme.Surface
            };
            var title = new Label
            {
                Text = "BelviVan",
                Font = Theme.Title,
                ForeColor = Theme.Text,
                BackColor = Theme.Surface,
                AutoSize = false,
                Bounds = new Rectangle(72, 16, 400, 40),
                TextAlign = ContentAlignment.TopLeft
            };
            var sub = new Label
            {
                Text = _firstRun ? "calvivio.example · создание хранилища" : "calvivio.example · AES-256 · локальный пароль",
                Font = Theme.UiSmall,
                ForeColor = Theme.Muted,
                BackColor = Theme.Surface,
                AutoSize = false,
                Bounds = new Rectangle(72, 72, 400, 24),
                TextAlign = ContentAlignment.TopLeft
            };
            head.Controls.Add(logo);
            head.Controls.Add(title);
            head.Controls.Add(sub);
            // Keeps the labels stretched to the panel's right edge, never narrower than 80 px.
            head.Resize += (s, e) =>
            {
                int w = Math.Max(80, head.ClientSize.Width - 72);
                title.Width = w;
                sub.Width = w;
            };
            return head;
        }

        /// <summary>
        /// Two-column row: the caption takes the remaining width and the attempt field a fixed 120
        /// px, prefilled with 5.
        /// </summary>
        private Control BuildAttempts()
        {
            var t = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, 120F)
                }
            };
            var lab = new Label
            {
                Text = "Попыток до очистки",
                Font = Theme.UiSmall,
                ForeColor = Theme.Muted,
                BackColor = Theme.Surface,
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 16, 0),
                Padding = Padding.Empty
            };
            _attempts = new DarkTextBox
            {
                Dock = DockStyle.Fill,
                Text = "5",
                TextAlign = HorizontalAlignment.Center,
                Margin = Padding.Empty
            };
            t.Controls.Add(lab, 0, 0);
            t.Controls.Add(_attempts, 1, 0);
            return t;
        }

        /// <summary>
        /// Builds a captioned input: a 24 px label above a 46 px box, both docked to the top of the
        /// panel.
        /// </summary>
        private static Panel Field(string caption, DarkTextBox box)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            var lab = new Label
            {
                Text = caption,
                Dock = DockStyle.Top,
                Height = 24,
                AutoSize = false,
                Font = Theme.UiSmall,
                ForeColor = Theme.Muted,
                BackColor = Theme.Surface,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            box.Dock = DockStyle.Top;
            box.Height = 46;
            box.Margin = Padding.Empty;
            // The label is added last, so docking processes it first along the top edge and the
            // box sits below it.
            panel.Controls.Add(box);
            panel.Controls.Add(lab);
            return panel;
        }

        private static DarkTextBox PasswordBox()
        {
            return new DarkTextBox { UseSystemPasswordChar = true };
        }

        /// <summary>
        /// Row height is height plus bottomGap because the gap becomes the control's bottom margin
        /// inside the row; the header row, for example, is 104 + 16 = 120 px.
        /// </summary>
        private static void AddFixed(TableLayoutPanel table, Control c, int height, int bottomGap)
        {
            c.Margin = new Padding(0, 0, 0, bottomGap);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Buttons dock to the top with an explicit height, while other controls fill their
            // row.
            if (c is DarkButton)
            {
                c.Dock = DockStyle.Top;
                c.Height = height;
            }
            else
            {
                c.Dock = DockStyle.Fill;
            }
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, height + bottomGap));
            table.Controls.Add(c, 0, table.RowCount);
            table.RowCount++;
        }

        /// <summary>
        /// Auto-size row for controls whose height depends on wrapped text.
        /// </summary>
        private static void AddAuto(TableLayoutPanel table, Control c, int bottomGap)
        {
            c.Margin = new Padding(0, 0, 0, bottomGap);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(c, 0, table.RowCount);
            table.RowCount++;
        }

        /// <summary>
        /// Re-reads the locked header on every call, so the counts reflect the latest failed
        /// attempt. With no header, only the data directory is shown. Otherwise it shows the
        /// directory, a blank line and the wipe status, e.g. a limit of 5 and 2 failures shows both
        /// numbers.
        /// </summary>
        private string HintForExisting()
        {
            _store.LoadLockedHeader();
            var h = _store.LockedHeader;
            string dir = _store.DataDirectory;
            if (h == null) return "Файл хранилища: " + dir;
            string wipeInfo = h.WipeEnabled
                ? "Очистка после " + h.MaxFailedAttempts + " попыток · уже " + h.FailedAttempts
                : "Очистка выключена";
            return dir + Environment.NewLine + Environment.NewLine + wipeInfo;
        }

        private void Submit()
        {
            // Passwords shorter than 4 characters are rejected in both modes before the store is
            // touched.
            string pass = _pass.Text ?? "";
            if (pass.Length < 4)
            {
                DarkDialog.Show(this, "Пароль не короче 4 символов.", "Пароль", MessageBoxButtons.OK, false);
                return;
            }
            if (_firstRun)
            {
                if (pass != (_pass2.Text ?? ""))
                {
                    DarkDialog.Show(this, "Пароли не совпадают.", "Пароль", MessageBoxButtons.OK, false);
                    return;
                }
                int attempts;
                // An unparsable count falls back to 5, and every value is clamped to 2..20, so
                // "50" becomes 20 and "1" becomes 2.
                if (!int.TryParse(_attempts.Text, out attempts)) attempts = 5;
                attempts = Math.Max(2, Math.Min(20, attempts));
                // If Create throws, the message is shown and the form stays open for another try.
                try
                {
                    _store.Create(pass, _wipe.Checked, attempts);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    DarkDialog.Show(this, "Не удалось создать хранилище: " + ex.Message, "Ошибка", MessageBoxButtons.OK, true);
                }
                return;
            }

            UnlockResult r = _store.Unlock(pass);
            switch (r)
            {
                case UnlockResult.Ok:
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
                // Reloads the header to show the remaining tries as limit minus failures, never
                // below 0, then refreshes the hint and clears the field for the next entry.
                case UnlockResult.WrongPassword:
                    _store.LoadLockedHeader();
                    var h = _store.LockedHeader;
                    string left = h != null && h.WipeEnabled
                        ? Environment.NewLine + "Осталось попыток: " + Math.Max(0, h.MaxFailedAttempts - h.FailedAttempts)
                        : "";
                    DarkDialog.Show(this, "Неверный пароль." + left, "Вход", MessageBoxButtons.OK, true);
                    _hint.Text = HintForExisting();
                    _pass.Text = "";
                    _pass.FocusInput();
                    break;
                // After a wipe the form closes with Cancel, so the caller sees a failure rather
                // than an opened vault.
                case UnlockResult.Wiped:
                    DarkDialog.Show(this, "Слишком много неверных попыток. Хранилище уничтожено.", "Очистка", MessageBoxButtons.OK, true);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    break;
                // A seal mismatch and any other result leave the form open.
                case UnlockResult.SealMismatch:
                    DarkDialog.Show(this, "Нет пары vault.seal или она от другого хранилища. Скопируйте всю папку data целиком.", "Связка файлов", MessageBoxButtons.OK, true);
                    break;
                default:
                    DarkDialog.Show(this, "Хранилище повреждено.", "Ошибка", MessageBoxButtons.OK, true);
                    break;
            }
        }

        private void FitWidths(TableLayoutPanel table)
        {
            // Usable width is the table's client width minus its padding, at least 120 px.
            int width = Math.Max(120, table.ClientSize.Width - table.Padding.Horizontal);
            if (_wipe != null)
            {
                _wipe.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _wipe.WrapToWidth(width);
            }
            // A zero height in MaximumSize leaves the height unbounded, so the hint wraps at the
            // width and grows downward; PerformLayout then re-measures the auto-size rows.
            _hint.MaximumSize = new Size(width, 0);
            _hint.AutoSize = true;
            table.PerformLayout();
        }

        /// <summary>
        /// Draws the backdrop over the whole page, then a rounded accent outline at alpha 80 that
        /// extends 8 px beyond the padding on each side, so it frames the table.
        /// </summary>
        private void PaintCard(object sender, PaintEventArgs e)
        {
            var c = (Control)sender;
            Theme.Prepare(e.Graphics);
            Theme.DrawBackdrop(e.Graphics, new Rectangle(0, 0, c.Width, c.Height));
            var pad = c.Padding;
            var card = new Rectangle(pad.Left - 8, pad.Top - 8, c.Width - pad.Horizontal + 16, c.Height - pad.Vertical + 16);
            Theme.DrawRound(e.Graphics, card, 18, Color.FromArgb(80, Theme.Accent), 1F);
        }
    }
}
