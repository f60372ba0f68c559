/*
 * A left-docked WinForms panel that lists SSH hosts as cards grouped under collapsible headers,
 * with a search box above and an add button below. SetHosts stores the full host list, and Rebuild
 * turns it into a flat list of rows by filtering on the search text, grouping and sorting.
 * LayoutRows gives each row its on-screen rectangle from the scroll offset, and PaintList draws
 * from those rectangles. Mouse handlers find rows by hit-testing the same rectangles, so hover and
 * selection are indexes into the current row list. User actions are raised as events and handled
 * outside this class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    internal sealed class HostSidebar : Panel
    {
        /// <summary>
        /// Every host event receives the host the action was taken on; the context menu reads it
        /// from SelectedHost, and double-click uses the row under the cursor.
        /// </summary>
        public event Action<SshHost> ConnectHost, EditHost, DeleteHost, DuplicateHost, OpenSftp;
        public event Action AddHost;
        /// <summary>
        /// -1 (nothing selected) yields null, and so does a group header row, which has no Host.
        /// </summary>
        public SshHost SelectedHost => _selected >= 0 && _selected < _rows.Count ? _rows[_selected].Host : null;

        private List<SshHost> _all = new List<SshHost>();
        /// <summary>
        /// Headers and host cards in display order; _hover and _selected index this list and go
        /// stale whenever it is rebuilt.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private int _hover = -1, _selected = -1;
        /// <summary>
        /// Keys are group labels, including the fallback label for hosts without a group, and they
        /// persist across searches and SetHosts calls.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>();
        /// <summary>
        /// Host Id values for which a green dot is drawn; SetConnected maintains it and nothing
        /// here clears it.
        /// </summary>
        private readonly HashSet<string> _connected = new HashSet<string>();
        private readonly DarkTextBox _search;
        private readonly Panel _listHost;
        private readonly DarkScrollBar _scroll;

        public HostSidebar()
        {
            Width = 300; Dock = DockStyle.Left; BackColor = Theme.Sidebar; Padding = new Padding(0);
            DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true);

            // Host list with its own scrollbar
            _listHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Sidebar };
            _scroll = new DarkScrollBar { Dock = DockStyle.Right, Width = 12 };
            // Scrolling only moves row rectangles; the row list itself stays the same.
            _scroll.ValueChanged += (_, __) => LayoutRows();
            _listHost.Controls.Add(_scroll);
            _listHost.Paint += PaintList;
            _listHost.Resize += (_, __) => LayoutRows();
            _listHost.MouseMove += OnMove;
            _listHost.MouseLeave += (_, __) => { _hover = -1; _listHost.Invalidate(); };
            // Focus the list when hovered (so the wheel scrolls the list), but never steal focus from the search box.
            _listHost.MouseEnter += (_, __) => { if (!_search.ContainsFocus) _listHost.Focus(); };
            _listHost.MouseClick += OnClick;
            _listHost.MouseDoubleClick += (_, e) => { var h = Hit(e.Location); if (h?.Host != null) ConnectHost?.Invoke(h.Host); };
            _listHost.MouseWheel += (_, e) => _scroll.Wheel(e.Delta);

            var menu = new ContextMenuStrip(); Theme.StyleMenu(menu);
            // Menu items do nothing when the selection is empty or is a group header.
            menu.Items.Add("Подключить", null, (_, __) => { if (SelectedHost != null) ConnectHost?.Invoke(SelectedHost); });
            menu.Items.Add("SFTP", null, (_, __) => { if (SelectedHost != null) OpenSftp?.Invoke(SelectedHost); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Изменить", null, (_, __) => { if (SelectedHost != null) EditHost?.Invoke(SelectedHost); });
            menu.Items.Add("Дублировать", null, (_, __) => { if (SelectedHost != null) DuplicateHost?.Invoke(SelectedHost); });
            menu.Items.Add("Удалить", null, (_, __) => { if (SelectedHost != null) DeleteHost?.Invoke(SelectedHost); });
            _listHost.ContextMenuStrip = menu;

            Controls.Add(_listHost);

            // Footer button
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Sidebar };
            footer.Paint += (_, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 16, 0, footer.Width - 16, 0); };
            var add = new DarkButton { Text = "+  Новый хост", Bounds = new Rectangle(16, 14, 268, 44) };
            add.Click += (_, __) => AddHost?.Invoke();
            footer.Controls.Add(add);
            footer.Resize += (_, __) => add.Width = Math.Max(80, footer.Width - 32);
            Controls.Add(footer);

            // Header: logo + search. Added last => docks to Top above the list.
            var header = new Panel { Dock = DockStyle.Top, Height = 136, BackColor = Theme.Sidebar };
            header.Paint += (_, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 16, header.Height - 1, header.Width - 16, header.Height - 1); };
            var logo = new PictureBox { Bounds = new Rectangle(16, 16, 40, 40), SizeMode = PictureBoxSizeMode.Zoom, Image = Theme.Logo, BackColor = Color.Transparent };
            var appName = new Label { Text = "BelviVan", Font = Theme.UiBold, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = true, Location = new Point(66, 16) };
            var tag = new Label { Text = "v1.1 · vendor.example", Font = Theme.UiSmall, ForeColor = Theme.Muted, BackColor = Color.Transparent, AutoSize = true, Location = new Point(66, 40) };
            header.Controls.Add(logo); header.Controls.Add(appName); header.Controls.Add(tag);
            _search = new DarkTextBox { Bounds = new Rectangle(16, 78, 268, 46), Placeholder = "Поиск хостов…" };
            _search.TextChanged += (_, __) => Rebuild();
            header.Controls.Add(_search);
            header.Resize += (_, __) => _search.Width = Math.Max(80, header.Width - 32);
            Controls.Add(header);

            Paint += (_, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height); };

            // Panel exposes DoubleBuffered only to subclasses, so reflection turns it on for the
            // inner list panel, which is repainted on every hover change.
            typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_listHost, true, null);
        }

        /// <summary>
        /// The sequence is copied into a new list, so later changes to the caller's collection are
        /// not seen until the next call.
        /// </summary>
        public void SetHosts(IEnumerable<SshHost> hosts) { _all = hosts.ToList(); Rebuild(); }
        /// <summary>
        /// Only repaints, because connection state changes the status dot and not the row layout.
        /// </summary>
        public void SetConnected(string hostId, bool on) { if (on) _connected.Add(hostId); else _connected.Remove(hostId); _listHost.Invalidate(); }

        private void Rebuild()
        {
            // Captured before the rows are cleared, because SelectedHost reads through _rows.
            var selected = SelectedHost;
            _rows.Clear();
            // An empty or whitespace query keeps every host; otherwise a host stays if the
            // lowercased query is a substring of its name, address, username or raw group.
            var q = (_search.Text ?? "").Trim().ToLowerInvariant();
            var filtered = _all.Where(h => q.Length == 0 ||
                (h.Name ?? "").ToLowerInvariant().Contains(q) || (h.Address ?? "").ToLowerInvariant().Contains(q) ||
                (h.Username ?? "").ToLowerInvariant().Contains(q) || (h.Group ?? "").ToLowerInvariant().Contains(q)).ToList();
            // Blank groups share one fallback label, but the filter above checks the raw group, so
            // searching for that label does not match those hosts.
            var byGroup = filtered.GroupBy(h => string.IsNullOrWhiteSpace(h.Group) ? "Общее" : h.Group).OrderBy(g => g.Key);
            foreach (var g in byGroup)
            {
                _rows.Add(new Row { Group = g.Key });
                // A collapsed group still gets its header row, so it can be clicked open again.
                if (_collapsed.Contains(g.Key)) continue;
                foreach (var h in g.OrderBy(x => x.DisplayName)) _rows.Add(new Row { Host = h, Group = g.Key });
            }
            // The selection follows its host to the host's new row, or is gone with it; the hover
            // waits for the next mouse move.
            _selected = selected == null ? -1 : _rows.FindIndex(r => r.Host == selected);
            _hover = -1;
            LayoutRows();
        }

        /// <summary>
        /// These heights are measured from the current theme fonts on every access, with fixed
        /// minimums: a host card is at least 14+26+2+20+14 = 76 pixels.
        /// </summary>
        private static int NameLineHeight => Math.Max(26, TextRenderer.MeasureText("Ay", Theme.UiBold).Height + 4);
        private static int SubLineHeight => Math.Max(20, TextRenderer.MeasureText("Ay", Theme.UiSmall).Height + 4);
        private static int HostCardHeight => 14 + NameLineHeight + 2 + SubLineHeight + 14;
        private static int GroupRowHeight => Math.Max(36, TextRenderer.MeasureText("Ay", Theme.UiSmall).Height + 12);

        private void LayoutRows()
        {
            // The right margin leaves room for the scrollbar when it is visible.
            int right = (_scroll.Visible ? _scroll.Width + 8 : 14);
            // Rows start 12 pixels down, shifted up by the scroll value, with a 10-pixel gap after
            // each row.
            int top = 12 - _scroll.Value;
            foreach (var r in _rows)
            {
                int h = r.Host == null ? GroupRowHeight : HostCardHeight;
                r.Bounds = new Rectangle(14, top, Math.Max(40, _listHost.ClientSize.Width - 14 - right), h);
                top += h + 10;
            }
            // Adding the scroll value back gives the unscrolled content height; one header and two
            // cards at minimum size give 12+46+86+86+8 = 238, so a 200-pixel list gets a Maximum
            // of 38.
            int contentH = Math.Max(0, top + _scroll.Value + 8);
            int max = Math.Max(0, contentH - _listHost.Height);
            _scroll.ViewportSize = Math.Max(1, _listHost.Height);
            _scroll.Maximum = max;
            _listHost.Invalidate();
        }

        private void PaintList(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Prepare(g);
            g.Clear(Theme.Sidebar);
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                var rc = r.Bounds;
                // Rows entirely above or below the visible area are skipped.
                if (rc.Bottom < 0 || rc.Top > _listHost.Height) continue;
                if (r.Host == null)
                {
                    // group header
                    string arrow = _collapsed.Contains(r.Group) ? "▸   " : "▾   ";
                    TextRenderer.DrawText(g, arrow + r.Group.ToUpperInvariant(), Theme.UiSmall, rc, Theme.Muted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    // Hover and selection share the same highlight; group headers are never
                    // highlighted.
                    bool sel = i == _hover || i == _selected;
                    Theme.FillRound(g, rc, 12, sel ? Theme.SurfaceHover : Theme.Surface);
                    using (var acc = new SolidBrush(ColorFrom(r.Host.Color)))
                        g.FillRectangle(acc, new Rectangle(rc.X, rc.Y + 16, 3, rc.Height - 32));
                    var nm = new Rectangle(rc.X + 16, rc.Y + 12, rc.Width - 42, NameLineHeight);
                    TextRenderer.DrawText(g, r.Host.DisplayName, Theme.UiBold, nm, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    var sub = r.Host.Username + "@" + r.Host.Address + ":" + r.Host.Port;
                    var sb = new Rectangle(rc.X + 16, nm.Bottom + 2, rc.Width - 42, SubLineHeight);
                    TextRenderer.DrawText(g, sub, Theme.UiSmall, sb, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // A filled dot marks a connected host; an outlined dot marks an auto-connect
                    // host that is not connected yet.
                    if (_connected.Contains(r.Host.Id))
                        using (var dr = new SolidBrush(Theme.Success)) g.FillEllipse(dr, rc.Right - 18, rc.Y + 16, 8, 8);
                    else if (r.Host.AutoConnect)
                        using (var dr = new Pen(Theme.Accent)) g.DrawEllipse(dr, rc.Right - 18, rc.Y + 16, 8, 8);
                }
            }
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            int idx = IndexAt(e.Location);
            if (idx != _hover) { _hover = idx; _listHost.Invalidate(); }
            // The hand cursor shows over headers as well as cards; the gaps between rows give -1.
            _listHost.Cursor = idx >= 0 ? Cursors.Hand : Cursors.Default;
        }
        private void OnClick(object sender, MouseEventArgs e)
        {
            var h = Hit(e.Location);
            int idx = IndexAt(e.Location);
            // Any mouse button sets the selection, including -1 on empty space, and this is what
            // the context menu actions read through SelectedHost.
            _selected = idx;
            // A left click on a header toggles collapse, since Add returns false when the group is
            // already present. Rebuild then resets the selection to -1, because a header has no
            // host to follow.
            if (h != null && h.Host == null && e.Button == MouseButtons.Left) { if (!_collapsed.Add(h.Group)) _collapsed.Remove(h.Group); Rebuild(); return; }
            _listHost.Invalidate();
        }
        private Row Hit(Point p) { int i = IndexAt(p); return i < 0 ? null : _rows[i]; }
        /// <summary>
        /// Linear scan in row order, returning the first rectangle that contains the point.
        /// </summary>
        private int IndexAt(Point p) { for (int i = 0; i < _rows.Count; i++) if (_rows[i].Bounds.Contains(p)) return i; return -1; }
        /// <summary>
        /// A null or empty color, or one ColorTranslator cannot parse, falls back to the theme
        /// accent instead of throwing during paint.
        /// </summary>
        private static Color ColorFrom(string hex) { try { return string.IsNullOrEmpty(hex) ? Theme.Accent : ColorTranslator.FromHtml(hex); } catch { return Theme.Accent; } }

        /// <summary>
        /// Host is null for a group header; Bounds is rewritten by every LayoutRows call.
        /// </summary>
        private sealed class Row { public string Group; public SshHost Host; public Rectangle Bounds; }
    }
}
