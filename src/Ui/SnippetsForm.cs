/*
 * Lets the user edit the vault's snippet list in a dialog that works on copies, so nothing reaches
 * the store until Save. The constructor copies each snippet into _items and builds the list and
 * editor panels. ReloadList(0) then fills the ListBox, and LoadSelected pushes the selected
 * snippet into the editor fields. The field change handlers write back into Current unless
 * _loading is set, which LoadSelected raises while it fills the fields. Add, delete and move
 * change _items and rebuild the list through ReloadList. SaveAll filters and normalizes the
 * copies, then replaces the vault's list and saves; Cancel or Escape closes without touching the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    // Те же пункты, что в меню «Сниппеты» вкладки. Текст уходит как есть; Enter — на усмотрение.
    internal sealed class SnippetsForm : Form
    {
        private readonly VaultStore _store;
        private readonly List<Snippet> _items;
        private readonly ListBox _list;
        private readonly DarkTextBox _name;
        private readonly TextBox _command;
        private readonly DarkCheckBox _enter;
        private readonly Panel _editor;
        /// <summary>
        /// Raised by LoadSelected while it fills the editor so the change handlers do not copy the
        /// loaded values back. Without it, loading would rewrite Command with Environment.NewLine
        /// line endings.
        /// </summary>
        private bool _loading;

        private Snippet Current
        {
            // Null when nothing is selected (index -1) or the index falls outside _items. Every
            // handler treats null as "no snippet to edit".
            get { return _list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count ? null : _items[_list.SelectedIndex]; }
        }

        public SnippetsForm(VaultStore store)
        {
            _store = store;
            // Works on copies so that edits and Cancel leave the vault untouched until SaveAll. A
            // null Snippets list is treated as empty.
            _items = (store.Vault.Snippets ?? new List<Snippet>()).Select(delegate(Snippet s) { return s.Copy(); }).ToList();

            Text = "Сниппеты"; ClientSize = new Size(800, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Theme.StyleForm(this); KeyPreview = true;

            // --- список ---
            Controls.Add(Theme.Caption("Сниппеты · порядок как в меню", 24, 16, 280));
            Panel box = Frame(new Rectangle(24, 40, 280, 404));
            // ItemHeight 50 fits the two text rows that DrawSnippet paints, the name at +5 and the
            // command preview at +26.
            _list = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.InputBg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
                Font = Theme.Ui, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 50 };
            _list.DrawItem += new DrawItemEventHandler(DrawSnippet);
            // Picking another row refills the editor from that snippet.
            _list.SelectedIndexChanged += new EventHandler(delegate { LoadSelected(); });
            Theme.UseDarkExplorerTheme(_list);
            box.Controls.Add(_list);
            Controls.Add(box);

            DarkButton add = new DarkButton { Text = "+ Добавить", Bounds = new Rectangle(24, 456, 136, 40) };
            DarkButton del = new DarkButton { Text = "Удалить", Primary = false, Bounds = new Rectangle(168, 456, 136, 40), AccentColor = Theme.Danger };
            DarkButton up = new DarkButton { Text = "▲  Выше", Primary = false, Bounds = new Rectangle(24, 504, 136, 36) };
            DarkButton down = new DarkButton { Text = "▼  Ниже", Primary = false, Bounds = new Rectangle(168, 504, 136, 36) };
            add.Click += new EventHandler(delegate { AddNew(); });
            del.Click += new EventHandler(delegate { DeleteSelected(); });
            up.Click += new EventHandler(delegate { MoveSelected(-1); });
            down.Click += new EventHandler(delegate { MoveSelected(1); });
            Controls.AddRange(new Control[] { add, del, up, down });

            // --- редактор ---
            _editor = new Panel { Bounds = new Rectangle(324, 16, 456, 430), BackColor = Theme.Bg };
            _editor.Controls.Add(Theme.Caption("Название в меню", 0, 0, 456));
            _name = new DarkTextBox { Bounds = new Rectangle(0, 24, 456, 46), Placeholder = "например: Логи nginx" };
            _name.TextChanged += new EventHandler(delegate
            {
                if (Current != null && !_loading)
                {
                    Current.Name = _name.Text;
                    // The ListBox holds the same Snippet objects as _items, so a repaint shows the
                    // new name without rebuilding the list.
                    _list.Invalidate();
                }
            });
            _editor.Controls.Add(_name);

            _editor.Controls.Add(Theme.Caption("Команда", 0, 86, 456));
            Panel cmdFrame = Frame(new Rectangle(0, 110, 456, 170));
            _command = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = false,
                ScrollBars = ScrollBars.Vertical, WordWrap = true, BackColor = Theme.InputBg, ForeColor = Theme.Text,
                Font = Theme.Mono, BorderStyle = BorderStyle.None
            };
            _command.TextChanged += new EventHandler(delegate
            {
                if (Current != null && !_loading)
                {
                    Current.Command = _command.Text;
                    _list.Invalidate();
                }
            });
            Theme.UseDarkExplorerTheme(_command);
            cmdFrame.Controls.Add(_command);
            _editor.Controls.Add(cmdFrame);

            _enter = new DarkCheckBox { Text = "Нажимать Enter после команды", Location = new Point(0, 294) };
            _enter.WrapToWidth(456);
            _enter.CheckedChanged += new EventHandler(delegate { if (Current != null && !_loading) Current.SendEnter = _enter.Checked; });
            _editor.Controls.Add(_enter);

            // Placed from _enter.Bottom, so the hint follows the checkbox's height after wrapping.
            _editor.Controls.Add(Theme.WrapText("Сниппет отправляется в терминал текущей вкладки как есть. Без Enter команда просто окажется в строке ввода — удобно, если её надо дописать. Несколько строк уйдут построчно.",
                0, _enter.Bottom + 10, 456, Theme.Muted, Theme.UiSmall));
            Controls.Add(_editor);

            DarkButton cancel = new DarkButton { Text = "Отмена", Primary = false, Bounds = new Rectangle(324, 496, 220, 44) };
            DarkButton ok = new DarkButton { Text = "Сохранить", Bounds = new Rectangle(560, 496, 220, 44) };
            cancel.Click += new EventHandler(delegate { DialogResult = DialogResult.Cancel; Close(); });
            ok.Click += new EventHandler(delegate { SaveAll(); });
            Controls.Add(cancel); Controls.Add(ok);

            // Selects the first snippet if there is one; with an empty list the editor stays
            // disabled.
            ReloadList(0);
        }

        /// <summary>
        /// Panel with inner padding that paints itself as an input field; it frames both the
        /// snippet list and the command box.
        /// </summary>
        internal static Panel Frame(Rectangle bounds)
        {
            Panel p = new Panel { Bounds = bounds, BackColor = Theme.InputBg, Padding = new Padding(10, 8, 10, 8) };
            p.Paint += new PaintEventHandler(delegate(object s, PaintEventArgs e) { Theme.Prepare(e.Graphics); Theme.PaintInput(e.Graphics, p.ClientRectangle, false); });
            return p;
        }

        /// <summary>
        /// Rebuilds the rows from _items and clamps select into range. For example, deleting the
        /// last of three items passes 2, which clamps to 1. LoadSelected is called directly so the
        /// editor is also refreshed when the list is empty and no selection gets set.
        /// </summary>
        private void ReloadList(int select)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (Snippet s in _items) _list.Items.Add(s);
            _list.EndUpdate();
            if (_items.Count > 0) _list.SelectedIndex = Math.Max(0, Math.Min(_items.Count - 1, select));
            LoadSelected();
        }

        private void LoadSelected()
        {
            Snippet s = Current;
            _loading = true;
            _name.Text = s != null ? s.Name ?? "" : "";
            // Converts both CRLF and LF to Environment.NewLine so the multiline TextBox shows the
            // breaks. "a\nb" and "a\r\nb" both show as two lines; SaveAll turns them back into
            // "\n".
            _command.Text = s != null ? (s.Command ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine) : "";
            // With no snippet the box shows checked, the same default AddNew gives new snippets.
            _enter.Checked = s == null || s.SendEnter;
            _loading = false;
            _editor.Enabled = s != null;
        }

        private void DrawSnippet(object sender, DrawItemEventArgs e)
        {
            // Skips indexes outside _items, such as -1 on an empty list.
            if (e.Index < 0 || e.Index >= _items.Count) return;
            Snippet s = _items[e.Index];
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            using (SolidBrush bg = new SolidBrush(Theme.InputBg)) g.FillRectangle(bg, e.Bounds);
            Rectangle r = new Rectangle(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width - 2, e.Bounds.Height - 4);
            if ((e.State & DrawItemState.Selected) != 0) Theme.FillRound(g, r, 8, Theme.SurfaceHover);

            string name = string.IsNullOrWhiteSpace(s.Name) ? "(без названия)" : s.Name;
            // Flattens the command to one preview line: "cd /var\nls" becomes "cd /var ⏎ ls".
            string body = (s.Command ?? "").Replace("\r", "").Replace("\n", " ⏎ ");
            // When SendEnter is set, reserves 22 px at the right for the ↵ mark so the name is cut
            // before it.
            int arrow = 0;
            if (s.SendEnter)
            {
                arrow = 22;
                TextRenderer.DrawText(g, "↵", Theme.Ui, new Rectangle(r.Right - 26, r.Y + 5, 20, 22), Theme.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            TextRenderer.DrawText(g, name, Theme.Ui, new Rectangle(r.X + 10, r.Y + 5, r.Width - 22 - arrow, 22),
                string.IsNullOrWhiteSpace(s.Name) ? Theme.Muted : Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, body, Theme.UiSmall, new Rectangle(r.X + 10, r.Y + 26, r.Width - 20, 18), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        private void AddNew()
        {
            _items.Add(new Snippet { Name = "Новый сниппет", Command = "", SendEnter = true });
            ReloadList(_items.Count - 1);
            _name.FocusInput();
        }

        private void DeleteSelected()
        {
            int i = _list.SelectedIndex;
            if (i < 0) return;
            _items.RemoveAt(i);
            // The same index now points to the item that moved up; ReloadList clamps it to the new
            // last item when the last one was removed.
            ReloadList(i);
        }

        private void MoveSelected(int delta)
        {
            int i = _list.SelectedIndex, j = i + delta;
            // Does nothing when no row is selected or the move would leave the list; ▲ on the
            // first item is ignored.
            if (i < 0 || j < 0 || j >= _items.Count) return;
            Snippet tmp = _items[i]; _items[i] = _items[j]; _items[j] = tmp;
            ReloadList(j);
        }

        /// <summary>
        /// Drops snippets whose command is blank and names unnamed ones after the first line of the
        /// trimmed command, cut to 28 characters plus "…". For example, "tail -f
        /// /var/log/nginx/access.log" (33 chars) becomes "tail -f /var/log/nginx/acces…".
        /// </summary>
        private void SaveAll()
        {
            List<Snippet> clean = new List<Snippet>();
            foreach (Snippet s in _items)
            {
                string cmd = (s.Command ?? "").Replace("\r\n", "\n");
                if (string.IsNullOrWhiteSpace(cmd)) continue;
                string name = (s.Name ?? "").Trim();
                if (name.Length == 0)
                {
                    string first = cmd.Trim().Split('\n')[0];
                    name = first.Length > 28 ? first.Substring(0, 28) + "…" : first;
                }
                // Keeps the Id. The order of clean is the order shown in the list.
                clean.Add(new Snippet { Id = s.Id, Name = name, Command = cmd, SendEnter = s.SendEnter });
            }
            int dropped = _items.Count - clean.Count;
            // If the user declines, the method returns and the dialog stays open with all edits
            // intact.
            if (dropped > 0 && DarkDialog.Show(this, "Сниппеты без команды (" + dropped + ") не сохранятся. Продолжить?",
                    "Сниппеты", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // Replaces the whole list, so deleted snippets are gone from the vault after Save.
            _store.Vault.Snippets = clean;
            _store.Save();
            DialogResult = DialogResult.OK; Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels from any control, including the command box.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            // Alt+arrows and Delete act only while the list has focus, so Delete inside the text
            // fields still edits text.
            if (_list.Focused)
            {
                if (keyData == (Keys.Alt | Keys.Up)) { MoveSelected(-1); return true; }
                if (keyData == (Keys.Alt | Keys.Down)) { MoveSelected(1); return true; }
                if (keyData == Keys.Delete) { DeleteSelected(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
