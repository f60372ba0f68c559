/*
 * The main window for SSH sessions: a host sidebar, a toolbar, session tabs, a content area that
 * shows one session workspace at a time, and a status bar. Each opened host becomes a LiveSession,
 * stored in _live under its tab id. Connecting runs on a pool thread, and every SSH event is
 * passed back through Ui before it touches a control. Hosts, snippets, keys and settings live in
 * the store; each edit is saved there, and then the sidebar or snippet list is rebuilt. Locking
 * closes the form with Relock set, either on request or when a 15-second timer finds no input for
 * the configured minutes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelnoNex.Core;
using SelnoNex.Ssh;
using SelnoNex.Terminal;
using SelnoNex.Ui;

namespace SelnoNex
{
    internal class Form1 : Form
    {
        /// <summary>
        /// Source of hosts, snippets, keys and settings; every change made from this form is
        /// followed by _store.Save().
        /// </summary>
        private readonly VaultStore _store;
        private readonly HostSidebar _sidebar;
        private readonly SessionTabs _tabs;
        private readonly Panel _content;
        private readonly Panel _empty;
        private readonly Label _status;
        private readonly Label _stats;
        /// <summary>
        /// Item 0 is a placeholder, followed by the stored snippets and then the edit entry; after
        /// any pick the selection returns to item 0.
        /// </summary>
        private readonly DarkComboBox _snippets;
        /// <summary>
        /// A single shared sentinel that SendSnippet recognises by reference; its ToString supplies
        /// the text shown in the list.
        /// </summary>
        private static readonly object EditSnippetsItem = new SnippetMenuAction();
        private readonly Timer _lockTimer;
        private readonly DarkButton _recBtn;
        private readonly Label _statusBarStats;
        private readonly Panel _toolbar;
        /// <summary>
        /// Same order as the left-to-right placement in LayoutToolbar.
        /// </summary>
        private readonly DarkButton[] _toolButtons;
        /// <summary>
        /// True while the toolbar has room for the stats label. When false, the same text is
        /// mirrored into _statusBarStats in the status bar.
        /// </summary>
        private bool _statsInToolbar = true;
        /// <summary>
        /// The window state seen by the previous Resize, used to detect a restore from minimized.
        /// </summary>
        private FormWindowState _lastState;
        /// <summary>
        /// Set while minimized; the first Resize or Activated that sees the window restored clears
        /// it and queues RelayoutSessions.
        /// </summary>
        private bool _relayoutOnShow;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Records the time of the last user input for CheckAutoLock; ProcessCmdKey also touches
        /// it.
        /// </summary>
        private readonly ActivityMonitor _activity = new ActivityMonitor();
        /// <summary>
        /// Set only by DoLock just before Close, so after the window closes it tells whether it
        /// closed because of a lock.
        /// </summary>
        public bool Relock { get; private set; }

        /// <summary>
        /// Per-tab state. Term and Workspace are made once per tab, Ssh is replaced on each
        /// reconnect, and the SFTP panel and splitter are made on first use.
        /// </summary>
        private sealed class LiveSession
        {
            public SessionTab Tab;
            public SshHost Host;
            public SshSession Ssh;
            public Panel Workspace;
            public TerminalControl Term;
            public SftpPanel Sftp;
            public Splitter SftpSplitter;
            /// <summary>
            /// Set once the user drags the splitter, after which FitSftpWidth shrinks the panel
            /// when needed but no longer grows it back to 440.
            /// </summary>
            public bool SftpUserSized;
            public bool SftpMode;
            /// <summary>
            /// Null until the first latency report and again after the session closes; RefreshStats
            /// shows null as "… ms" in the muted colour.
            /// </summary>
            public long? LatencyMs;
            /// <summary>
            /// Null when not recording; receives the same bytes, in the same order, that are fed to
            /// the terminal.
            /// </summary>
            public SessionRecorder Recorder;
        }

        private sealed class SnippetMenuAction
        {
            public override string ToString() { return "Изменить сниппеты…"; }
        }

        /// <summary>
        /// Keyed by SessionTab.Id; CloseTab removes entries, while OnFormClosing tears sessions
        /// down without removing them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, LiveSession> _live =
            new System.Collections.Generic.Dictionary<string, LiveSession>();

        /// <summary>
        /// Builds the whole UI in code; the Controls.Add order further down decides how the docked
        /// panels share space.
        /// </summary>
        public Form1(VaultStore store)
        {
            _store = store;
            InitializeComponent();

            Text = "BelviVan v1.1";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(980, 620);
            Theme.StyleForm(this);
            // Lets the form see key events before the focused child, such as the terminal.
            KeyPreview = true;

            _sidebar = new HostSidebar();
            // A null host tells EditHost to create a new one.
            _sidebar.AddHost += () => EditHost(null);
            _sidebar.ConnectHost += h => OpenSsh(h);
            _sidebar.EditHost += h => EditHost(h);
            _sidebar.DeleteHost += DeleteHost;
            _sidebar.DuplicateHost += DuplicateHost;
            _sidebar.OpenSftp += h => OpenSftp(h);

            var actions = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // The toolbar is 60 px tall and its paint handler draws a one-pixel border along its
            // bottom edge.
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg };
            toolbar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Border))
                    e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };
            // The 118×40 size is provisional; LayoutToolbar replaces every button's bounds on each
            // toolbar resize.
            var btnSftp = Tool("SFTP", false);
            var btnReconnect = Tool("Reconnect", false);
            var btnRec = Tool("Record", false);
            _recBtn = btnRec;
            var btnKeys = Tool("Ключи", false);
            var btnSettings = Tool("Настройки", false);
            var btnLock = Tool("Блок", false);
            btnLock.AccentColor = Theme.Warning;
            _snippets = new DarkComboBox { Width = 180, Height = 40 };
            // Also fires when RefreshSnippets or SendSnippet resets the index to 0; SendSnippet
            // ignores index 0, so those resets send nothing.
            _snippets.SelectedIndexChanged += (s, e) => SendSnippet();
            _stats = new Label
            {
                AutoSize = false, Size = new Size(220, 40),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Theme.Muted, Font = Theme.UiSmall, BackColor = Theme.Bg, Text = ""
            };

            // Bounds for all of these are set in LayoutToolbar, not here.
            toolbar.Controls.AddRange(new Control[] { btnSftp, btnReconnect, btnRec, btnKeys, btnSettings, btnLock, _stats, _snippets });
            _toolbar = toolbar;
            _toolButtons = new[] { btnSftp, btnReconnect, btnRec, btnKeys, btnSettings, btnLock };
            toolbar.Resize += (s, e) => LayoutToolbar();
            // Toggles SFTP for the current tab: hides a visible panel, otherwise opens or
            // reattaches SFTP for that tab's host.
            btnSftp.Click += (s, e) =>
            {
                var live = Current();
                if (live?.Host == null) return;
                if (live.Sftp != null && live.Sftp.Visible) CloseSftp(live);
                else OpenSftp(live.Host);
            };
            btnReconnect.Click += (s, e) => Reconnect();
            btnRec.Click += (s, e) => ToggleRecord(btnRec);
            // Modal key manager, disposed when the dialog returns.
            btnKeys.Click += (s, e) => { using (var f = new KeyManagerForm(_store)) f.ShowDialog(this); };
            btnSettings.Click += (s, e) => OpenSettings();
            btnLock.Click += (s, e) => DoLock();

            _tabs = new SessionTabs();
            _tabs.SelectionChanged += OnTabSelected;
            _tabs.TabClose += CloseTab;

            // Holds the _empty placeholder plus one workspace per session; ShowContent decides
            // which one is visible.
            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.TerminalBg };
            _empty = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _empty.Paint += PaintEmpty;
            _content.Controls.Add(_empty);

            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Theme.Sidebar };
            statusBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, statusBar.Width, 0);
            };
            _status = new Label
            {
                Dock = DockStyle.Fill, BackColor = Theme.Sidebar, ForeColor = Theme.Muted,
                Font = Theme.UiSmall, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0)
            };
            // Hidden until LayoutToolbar finds no room for the stats label in the toolbar, after
            // which SyncStatusBarStats shows the same text here.
            _statusBarStats = new Label
            {
                Dock = DockStyle.Right, AutoSize = false, Width = 260,
                BackColor = Theme.Sidebar, ForeColor = Theme.Muted, Font = Theme.UiSmall,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 14, 0),
                Visible = false
            };
            statusBar.Controls.Add(_status);
            statusBar.Controls.Add(_statusBarStats);

            // Controls added later sit further back in the z-order and are docked first, so the
            // toolbar takes the top edge before the tabs, and _content, added first, fills what
            // remains.
            actions.Controls.Add(_content);
            actions.Controls.Add(_tabs);
            actions.Controls.Add(toolbar);

            Controls.Add(actions);
            Controls.Add(_sidebar);
            // Added last, so the status bar claims the bottom edge before the sidebar and the
            // actions panel are laid out.
            Controls.Add(statusBar);

            // Checked every 15 s, so auto-lock fires up to 15 s after the idle limit has passed.
            // In components, so disposing the window stops it.
            _lockTimer = new Timer(components) { Interval = 15000 };
            _lockTimer.Tick += (s, e) => CheckAutoLock();
            _lockTimer.Start();

            // The filter sees input for every window of the application, dialogs included; it is
            // removed on close so it does not outlive the form.
            Application.AddMessageFilter(_activity);
            FormClosed += (s, e) => Application.RemoveMessageFilter(_activity);

            // Runs once the handle exists, so the Ui calls made by sessions auto-started here are
            // not dropped.
            Load += (s, e) =>
            {
                ApplyTerminalChrome();
                RefreshSnippets();
                RefreshHosts();
                UpdateStatus("Готово · portable · " + _store.DataDirectory);
                // Авто-подключение только там, где это явно включено на хосте.
                if (_store.Vault.Settings.AutoConnectOnStart)
                {
                    // A host auto-connects only when both the global setting and its own
                    // AutoConnect flag are on; each such host gets its own tab.
                    foreach (var h in _store.Vault.Hosts.Where(x => x.AutoConnect).ToList())
                        OpenSsh(h);
                }
            };
            FormClosing += OnFormClosing;

            _lastState = WindowState;
            // Минимизация/восстановление часто не даёт финальный Resize при том же клиентском размере.
            Resize += (s, e) =>
            {
                // While minimized, only mark that a relayout is owed, because terminal sizes
                // measured now would be wrong.
                if (WindowState == FormWindowState.Minimized) { _relayoutOnShow = true; _lastState = WindowState; return; }
                bool restored = _lastState == FormWindowState.Minimized || _relayoutOnShow;
                _lastState = WindowState;
                // BeginInvoke defers the relayout until this resize message is finished, so the
                // terminals measure the final client size.
                if (restored) { _relayoutOnShow = false; BeginInvoke(new Action(RelayoutSessions)); }
            };
            // Covers ordinary drag resizes, which end with ResizeEnd.
            ResizeEnd += (s, e) => { if (WindowState != FormWindowState.Minimized) RelayoutSessions(); };
            // Fallback for a restore that produced no usable Resize: the relayout runs on the next
            // activation.
            Activated += (s, e) =>
            {
                if (_relayoutOnShow && WindowState != FormWindowState.Minimized)
                {
                    _relayoutOnShow = false;
                    BeginInvoke(new Action(RelayoutSessions));
                }
            };
        }

        /// <summary>
        /// Tears down every session so recorders, SFTP channels and SSH connections are closed
        /// before the window goes; the tabs themselves are not removed.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (var live in _live.Values.ToList())
                TearDown(live);
        }

        /// <summary>
        /// Restores a minimized window to maximized rather than to its earlier normal size.
        /// </summary>
        internal void BringToFrontFromSecondInstance()
        {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Maximized;
            Show();
            Activate();
            BringToFront();
        }

        /// <summary>Фоновые потоки терминала/SFTP не должны вешать UI после закрытия окна.</summary>
        private void Ui(Action action)
        {
            // Actions are dropped before the handle exists or after disposal. From a worker thread
            // the action is queued without waiting; on the UI thread it runs at once. Exceptions
            // raised while posting to a closing window are swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Buttons start at 118×40; the primary flag is passed straight to DarkButton.
        /// </summary>
        private DarkButton Tool(string text, bool primary)
        {
            return new DarkButton { Text = text, Primary = primary, Size = new Size(118, 40) };
        }

        /// <summary>
        /// Places the six buttons, the stats label and the snippet box. It tries four density steps
        /// {extra padding, gap}, first with the stats label and then without it. If none fits, it
        /// uses the tightest step and shrinks the snippet box.
        /// </summary>
        private void LayoutToolbar()
        {
            var bar = _toolbar;
            if (bar == null || _toolButtons == null) return;
            int barW = bar.ClientSize.Width;
            const int margin = 16;

            int gap = 10;
            int snipW = 188;
            int statsMin = 150;
            // Measured from the widest text expected, so the label keeps its width as latency and
            // grid size change.
            var sample = StatsSample();
            var ms = TextRenderer.MeasureText(sample, Theme.UiSmall);
            int statsW = Math.Max(statsMin, ms.Width + 12);

            // Ширина каждой кнопки — ровно под свой текст (без больших пустот).
            int[] natural = _toolButtons.Select(b =>
                Math.Max(TextRenderer.MeasureText(b.Text, b.Font).Width,
                         TextRenderer.MeasureText("● Rec", b.Font).Width)).ToArray();

            int[] widths = new int[_toolButtons.Length];
            // A padding of 0 means the fixed 118 px width; otherwise natural width plus padding,
            // at least 56 px. Each call also sets the gap.
            void Apply(int[] step)
            {
                gap = step[1];
                for (int i = 0; i < widths.Length; i++)
                    widths[i] = step[0] == 0 ? 118 : Math.Max(natural[i] + step[0], 56);
            }
            // Example with six buttons of natural width 60, step {28,10} and statsW 150:
            // 16+528+50+16+188+16 = 814 without stats and 980 with stats. A 900 px bar therefore
            // drops the stats label and keeps 88 px buttons.
            int Need(bool includeStats)
            {
                return margin + widths.Sum() + gap * (widths.Length - 1)
                       + margin + (includeStats ? statsW + margin : 0) + snipW + margin;
            }

            // Ordered from roomiest to tightest, so the first step that fits gives the widest
            // buttons that still fit.
            var steps = new[] { new[] { 0, 10 }, new[] { 28, 10 }, new[] { 28, 6 }, new[] { 20, 6 } };
            bool showStats = false;
            int[] chosen = null;
            foreach (var step in steps)
            {
                Apply(step);
                if (Need(true) <= barW) { chosen = step; showStats = true; break; }
            }
            if (chosen == null)
            {
                foreach (var step in steps)
                {
                    Apply(step);
                    if (Need(false) <= barW) { chosen = step; break; }
                }
            }
            // Last resort: the snippet box loses the remaining overflow but keeps at least 132 px,
            // so a very narrow bar can still overflow.
            if (chosen == null)
            {
                Apply(steps[steps.Length - 1]);
                snipW = Math.Max(132, snipW - (Need(false) - barW));
            }

            int left = margin;
            for (int i = 0; i < _toolButtons.Length; i++)
            {
                _toolButtons[i].Bounds = new Rectangle(left, 10, widths[i], 40);
                left += widths[i] + gap;
            }
            // The snippet box is right-aligned, but never closer than one margin to the last
            // button.
            int snipLeft = Math.Max(left - gap + margin, barW - margin - snipW);
            _snippets.Bounds = new Rectangle(snipLeft, 10, snipW, 40);

            // When the stats label is hidden here, SyncStatusBarStats moves its text to the status
            // bar.
            _statsInToolbar = showStats;
            _stats.Visible = showStats;
            if (showStats)
                _stats.Bounds = new Rectangle(snipLeft - margin - statsW, 10, statsW, 40);
            SyncStatusBarStats();
        }

        private static string StatsSample() { return "9999 ms   ·   400×120   ·   UTF-8"; }

        /// <summary>
        /// The dark title bar is applied once the window has been shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Theme.ApplyDarkTitleBar(this);
        }

        /// <summary>
        /// Every command key counts as user activity for auto-lock. Ctrl+N, Ctrl+L and Ctrl+W are
        /// consumed here and never reach the terminal, and Ctrl+W is consumed even with no tab
        /// open.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            _activity.Touch();
            if (keyData == (Keys.N | Keys.Control)) { EditHost(null); return true; }
            if (keyData == (Keys.L | Keys.Control)) { DoLock(); return true; }
            if (keyData == (Keys.W | Keys.Control))
            {
                if (_tabs.Selected != null) CloseTab(_tabs.Selected);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void RefreshHosts()
        {
            _sidebar.SetHosts(_store.Vault.Hosts);
        }

        /// <summary>
        /// Rebuilds the list in a fixed order: placeholder, snippets, edit entry. The final reset
        /// to index 0 re-enters SendSnippet, which then returns at once.
        /// </summary>
        private void RefreshSnippets()
        {
            _snippets.ClearItems();
            _snippets.AddItem("Сниппеты…");
            foreach (var sn in _store.Vault.Snippets)
                _snippets.AddItem(sn);
            _snippets.AddItem(EditSnippetsItem);
            _snippets.SelectedIndex = 0;
        }

        /// <summary>
        /// The item is read before the index is reset, because the reset raises
        /// SelectedIndexChanged again and that nested call must see index 0.
        /// </summary>
        private void SendSnippet()
        {
            var item = _snippets.SelectedItem;
            if (item == null) return;
            if (_snippets.SelectedIndex == 0) return;
            _snippets.SelectedIndex = 0;

            if (item == EditSnippetsItem)
            {
                // Deferred so the dialog opens after the combo box has finished handling the
                // selection.
                BeginInvoke(new Action(EditSnippets));
                return;
            }

            var live = Current();
            if (item is Snippet snip && live?.Term != null && live.Ssh != null && live.Ssh.IsConnected)
            {
                // Line endings are normalised and trailing newlines trimmed; Enter is then added
                // back as one "\n" if SendEnter is set. For example, "ls\r\n" becomes "ls", then
                // "ls\n".
                var cmd = (snip.Command ?? "").Replace("\r\n", "\n").TrimEnd('\n', '\r');
                if (cmd.Length == 0) return;
                var text = cmd + (snip.SendEnter ? "\n" : "");
                // Sent straight to the SSH channel as UTF-8, not through the terminal control.
                live.Ssh.Write(System.Text.Encoding.UTF8.GetBytes(text));
                live.Term.Focus();
            }
            else if (item is Snippet)
            {
                UpdateStatus("Сниппет: нет активной SSH-сессии");
            }
        }

        /// <summary>
        /// Reloads the combo box only when the dialog returns OK.
        /// </summary>
        internal void EditSnippets()
        {
            using (var f = new SnippetsForm(_store))
                if (f.ShowDialog(this) == DialogResult.OK)
                    RefreshSnippets();
        }

        /// <summary>
        /// For an existing host the dialog works on that object, so only a new host is appended.
        /// Either way the vault is saved and the sidebar rebuilt, while open tabs keep their own
        /// host reference.
        /// </summary>
        private void EditHost(SshHost existing)
        {
            bool isNew = existing == null;
            using (var f = new HostEditForm(_store.Vault, existing))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (isNew) _store.Vault.Hosts.Add(f.Host);
                _store.Save();
                RefreshHosts();
            }
        }

        private void DuplicateHost(SshHost host)
        {
            var copy = host.Clone();
            _store.Vault.Hosts.Add(copy);
            _store.Save();
            RefreshHosts();
        }

        /// <summary>
        /// Asks for confirmation first. Tabs already open for the host stay open.
        /// </summary>
        private void DeleteHost(SshHost host)
        {
            if (DarkDialog.Show(this, "Удалить «" + host.DisplayName + "»?", "Хост",
                MessageBoxButtons.YesNo, true) != DialogResult.Yes) return;
            _store.Vault.Hosts.Remove(host);
            _store.Save();
            RefreshHosts();
        }

        /// <summary>
        /// Reports setup failures raised synchronously; connection failures are reported later by
        /// StartConnect on the UI thread.
        /// </summary>
        private void OpenSsh(SshHost host)
        {
            try { OpenSshCore(host); }
            catch (Exception ex)
            {
                UpdateStatus("Ошибка · " + ex.Message);
                DarkDialog.Show(this, ex.Message, "SSH", MessageBoxButtons.OK, true);
            }
        }

        private void OpenSshCore(SshHost host)
        {
            // Builds the terminal and workspace, registers the session, and starts the connection
            // last, so output events always find a terminal.
            var live = new LiveSession { Host = host };

            live.Term = new TerminalControl { Dock = DockStyle.Fill };
            live.Workspace = new Panel { Dock = DockStyle.Fill, BackColor = Theme.TerminalBg };
            live.Workspace.Controls.Add(live.Term);

            // If font or theme settings fail to apply, the error is ignored and the terminal keeps
            // its defaults; the font size is never below 9.
            try
            {
                live.Term.ApplyFont(new Font(_store.Vault.Settings.FontName ?? "Consolas",
                    Math.Max(9, _store.Vault.Settings.FontSize)));
                live.Term.ApplyTheme(TermThemes.Select(_store.Vault.Settings.TerminalTheme));
                live.Term.ApplyCopySettings(_store.Vault.Settings);
            }
            catch { }

            // The tab stays not Alive until the background connect succeeds.
            live.Tab = new SessionTab { Title = host.DisplayName, Content = live.Workspace, Alive = false };
            live.Ssh = new SshSession(host);
            BindSession(live);

            live.Term.DataReady += data =>
            {
                try { live.Ssh?.Write(data); } catch { }
            };
            // The PTY is resized only once connected; before that, StartConnect passes the current
            // cols and rows to Connect.
            live.Term.SizeChangedPty += (c, r) =>
            {
                try { if (live.Term != null && live.Term.Connected) live.Ssh?.Resize(c, r); } catch { }
                RefreshStats();
            };

            // Registered before the tab is added, so if adding the tab selects it, OnTabSelected
            // finds the session in _live.
            _live[live.Tab.Id] = live;
            _tabs.Add(live.Tab);
            ShowContent(live.Workspace);
            StartConnect(live);
        }

        private void OpenSftp(SshHost host)
        {
            // Reuses a connected tab of the same host. Otherwise it opens a new tab and takes the
            // selected tab, which is expected to be the new one.
            var live = _live.Values.FirstOrDefault(x => x.Host.Id == host.Id
                && x.Ssh != null && x.Ssh.IsConnected);
            if (live == null)
            {
                OpenSsh(host);
                live = Current();
            }
            if (live == null) return;

            Task.Run(() =>
            {
                try
                {
                    // Waits at most 40 × 100 ms = 4 s for the connection, then tries CreateSftp
                    // anyway; any failure ends in the error dialog.
                    for (int i = 0; i < 40 && (live.Ssh == null || !live.Ssh.IsConnected); i++)
                        System.Threading.Thread.Sleep(100);

                    var sftp = live.Ssh.CreateSftp();
                    Ui(() =>
                    {
                        // If the tab was closed while the channel was opening, the channel is
                        // disposed and nothing is shown.
                        if (live.Term == null || live.Term.IsDisposed) { try { sftp.Dispose(); } catch { } return; }
                        EnsureSftpPanel(live);
                        live.Sftp.Attach(sftp);
                        live.Sftp.Visible = true;
                        live.SftpSplitter.Visible = true;
                        live.SftpMode = true;
                        ShowContent(live.Workspace);
                    });
                }
                catch (Exception ex)
                {
                    Ui(() => DarkDialog.Show(this, "SFTP: " + ex.Message, "SFTP", MessageBoxButtons.OK, true));
                }
            });
        }

        /// <summary>
        /// Creates the panel and splitter once per session. Sending the splitter and then the panel
        /// to the back makes the panel dock first at the right edge, with the splitter just left of
        /// it. The terminal is brought to the front so its Fill takes the rest.
        /// </summary>
        private void EnsureSftpPanel(LiveSession live)
        {
            if (live.Sftp != null) return;
            live.Sftp = new SftpPanel { Dock = DockStyle.Right, Width = 440, Visible = false };
            live.SftpSplitter = new Splitter
            {
                Dock = DockStyle.Right, Width = 5, MinSize = 300, MinExtra = 360,
                BackColor = Theme.SurfaceAlt, Visible = false
            };
            live.Sftp.CloseRequested += () => CloseSftp(live);
            live.SftpSplitter.SplitterMoved += (s, e) => { live.SftpUserSized = true; };
            live.Workspace.SuspendLayout();
            live.Workspace.Controls.Add(live.Sftp);
            live.Workspace.Controls.Add(live.SftpSplitter);
            live.SftpSplitter.SendToBack();
            live.Sftp.SendToBack();
            live.Term.BringToFront();
            live.Workspace.Resize += (s, e) => FitSftpWidth(live);
            live.Sftp.VisibleChanged += (s, e) => FitSftpWidth(live);
            live.Workspace.ResumeLayout(true);
        }

        /// <summary>Ширина панели SFTP — до 440 px, но так, чтобы терминалу осталось место.</summary>
        private static void FitSftpWidth(LiveSession live)
        {
            if (live.Sftp == null || !live.Sftp.Visible || live.Workspace == null) return;
            int total = live.Workspace.ClientSize.Width;
            if (total <= 0) return;
            int maxW = Math.Max(300, total - 365);
            if (live.Sftp.Width > maxW)
            {
                live.Sftp.Width = maxW;
                return;
            }
            if (live.Sftp.Width < 440 && live.Sftp.Width < maxW && !live.SftpUserSized)
                live.Sftp.Width = Math.Min(440, maxW);
        }

        /// <summary>
        /// Hides the panel and detaches its channel, but keeps both controls for reuse, then
        /// returns focus to the terminal.
        /// </summary>
        private void CloseSftp(LiveSession live)
        {
            if (live?.Sftp == null) return;
            try { live.Sftp.Detach(); } catch { }
            live.Sftp.Visible = false;
            if (live.SftpSplitter != null) live.SftpSplitter.Visible = false;
            live.SftpMode = false;
            if (live.Term != null && !live.Term.IsDisposed) live.Term.Focus();
        }

        /// <summary>
        /// The passphrase prompt runs on the UI thread before the blocking connect moves to a pool
        /// thread.
        /// </summary>
        private void StartConnect(LiveSession live)
        {
            var host = live.Host;
            var key = _store.Vault.FindKey(host.KeyId);
            // Ключ с passphrase спрашиваем до подключения ОДИН раз и держим в памяти.
            if (key != null && host.Auth != AuthKind.Password && !EnsureKeyPassphrase(key))
            {
                UpdateStatus(host.DisplayName + " · ключ «" + key.Name + "» не открыт");
                // With key-only auth there is nothing to fall back on, so the attempt stops. Other
                // non-password modes continue with no key.
                if (host.Auth == AuthKind.PrivateKey) { live.Tab.Alive = false; _tabs.RefreshTitles(); return; }
                key = null;
            }
            // Falls back to 80×24 when there is no terminal, and to a 30 s keep-alive when
            // settings are missing.
            int cols = live.Term != null ? live.Term.Cols : 80;
            int rows = live.Term != null ? live.Term.Rows : 24;
            int keep = _store.Vault.Settings != null ? _store.Vault.Settings.KeepAliveSeconds : 30;
            UpdateStatus("Подключение к " + host.DisplayName + "…");

            Task.Run(() =>
            {
                try
                {
                    // Blocks the pool thread until connected or failed; the save that follows also
                    // runs on that thread.
                    live.Ssh.Connect(key, keep, cols, rows);
                    host.LastConnectedUtc = DateTime.UtcNow;
                    _store.Save();
                    Ui(() =>
                    {
                        // The tab may have been closed during the connect; a disposed terminal
                        // means there is nothing left to update.
                        if (live.Term == null || live.Term.IsDisposed) return;
                        live.Tab.Alive = true;
                        live.Term.Connected = true;
                        // The grid is recomputed and the PTY resized again, because the window may
                        // have changed size while connecting.
                        live.Term.ForceGrid();
                        try { live.Ssh?.Resize(live.Term.Cols, live.Term.Rows); } catch { }
                        live.Term.Focus();
                        _sidebar.SetConnected(host.Id, true);
                        _tabs.RefreshTitles();
                        UpdateStatus("Подключено · " + host.Username + "@" + host.Address);
                        RefreshStats();
                    });
                }
                catch (Exception ex)
                {
                    Ui(() =>
                    {
                        live.Tab.Alive = false;
                        _tabs.RefreshTitles();
                        UpdateStatus("Ошибка · " + ex.Message);
                        DarkDialog.Show(this, ex.Message, "SSH", MessageBoxButtons.OK, true);
                    });
                }
            });
        }

        /// <summary>Спрашивает пароль ключа один раз до подключения и проверяет, что он подходит.</summary>
        private bool EnsureKeyPassphrase(StoredKey key)
        {
            if (key == null || string.IsNullOrWhiteSpace(key.PrivatePem)) return true;
            if (key.HasPassphrase || !KeyCodec.LooksEncrypted(key.PrivatePem)) return true;
            var pass = PassphraseForm.Ask(this, key.Name, "Нужен для подключения.",
                pwd =>
                {
                    var probe = KeyCodec.Probe(key.PrivatePem, pwd, key.Name);
                    if (probe.Status == KeyProbeStatus.WrongPassphrase) return "Неверный пароль ключа.";
                    return probe.Status == KeyProbeStatus.Ok ? null : probe.Error;
                });
            if (pass == null) return false;
            key.Passphrase = pass;
            // Fills in a missing OpenSSH public key from the now-decryptable private key before
            // saving.
            if (string.IsNullOrWhiteSpace(key.PublicOpenSsh))
                key.PublicOpenSsh = KeyCodec.Probe(key.PrivatePem, pass, key.Name).PublicOpenSsh;
            _store.Save();
            return true;
        }

        /// <summary>
        /// A fresh SshSession is created because the old one has been disconnected. Its handlers
        /// are bound again, and the terminal is cleared before output from the new connection
        /// arrives.
        /// </summary>
        private void Reconnect()
        {
            var live = Current();
            if (live == null) return;
            live.Ssh?.Disconnect();
            live.Term.Clear();
            live.Ssh = new SshSession(live.Host);
            BindSession(live);
            StartConnect(live);
        }

        /// <summary>
        /// All four handlers run on the session's own threads, and each hops to the UI through Ui.
        /// </summary>
        private void BindSession(LiveSession live)
        {
            live.Ssh.Output += (buf, n) =>
            {
                if (IsDisposed || n <= 0) return;
                // Copied because the queued action runs after this handler returns, and buf
                // belongs to the caller.
                var copy = new byte[n];
                Buffer.BlockCopy(buf, 0, copy, 0, n);
                Ui(() =>
                {
                    if (live.Term != null && !live.Term.IsDisposed)
                        live.Term.Feed(copy, copy.Length);
                    // The recorder gets exactly the bytes the terminal received; a recording error
                    // never interrupts the display.
                    try { live.Recorder?.Write(copy, copy.Length); } catch { }
                });
            };
            live.Ssh.Status += msg => Ui(() =>
            {
                if (live.Tab == null) return;
                live.Tab.Title = live.Host.DisplayName;
                UpdateStatus(live.Host.DisplayName + " · " + msg);
                _tabs.RefreshTitles();
            });
            // A closed connection marks the tab dead but keeps its terminal and panel, so
            // Reconnect can reuse them.
            live.Ssh.Closed += msg => Ui(() =>
            {
                if (live.Tab == null) return;
                live.Tab.Alive = false;
                if (live.Term != null && !live.Term.IsDisposed) live.Term.Connected = false;
                live.LatencyMs = null;
                try { live.Sftp?.Detach(); } catch { }
                _sidebar.SetConnected(live.Host.Id, false);
                _tabs.RefreshTitles();
                UpdateStatus(live.Host.DisplayName + " · " + msg);
                RefreshStats();
            });
            // Latency is stored for every session, but the stats display updates only for the
            // selected tab.
            live.Ssh.Latency += ms => Ui(() =>
            {
                live.LatencyMs = ms;
                if (ReferenceEquals(Current(), live)) RefreshStats();
            });
        }

        /// <summary>
        /// Teardown comes first, then removal from _live and the tab strip. The content area then
        /// shows the newly selected tab or the placeholder.
        /// </summary>
        private void CloseTab(SessionTab tab)
        {
            LiveSession live;
            if (!_live.TryGetValue(tab.Id, out live)) return;
            TearDown(live);
            _live.Remove(tab.Id);
            _tabs.Remove(tab);

            LiveSession next;
            if (_tabs.Selected != null && _live.TryGetValue(_tabs.Selected.Id, out next))
                ShowContent(next.Workspace);
            else
                ShowContent(_empty);
        }

        /// <summary>
        /// The recorder is closed first, then SFTP and SSH, then the controls. Disposing the
        /// workspace also disposes the splitter and removes it from _content.
        /// </summary>
        private void TearDown(LiveSession live)
        {
            try { live.Recorder?.Dispose(); } catch { }
            live.Recorder = null;
            try { live.Sftp?.Detach(); } catch { }
            try { live.Ssh?.Dispose(); } catch { }
            _sidebar.SetConnected(live.Host.Id, false);
            if (live.Term != null) { live.Term.Connected = false; live.Term.Dispose(); }
            live.Sftp?.Dispose();
            // The workspace goes too, with the splitter, and leaves _content.
            live.Workspace?.Dispose();
            SyncRecordButton();
        }

        private void OnTabSelected(SessionTab tab)
        {
            LiveSession live;
            if (tab == null || !_live.TryGetValue(tab.Id, out live))
            {
                ShowContent(_empty);
                return;
            }
            ShowContent(live.Workspace);
            live.Term.Focus();
            RefreshStats();
            SyncRecordButton();
        }

        /// <summary>Пересчитать сетку всех вкладок после изменения размера окна.</summary>
        private void RelayoutSessions()
        {
            if (WindowState == FormWindowState.Minimized) return;
            foreach (var live in _live.Values)
            {
                try
                {
                    if (live.Term == null || live.Term.IsDisposed) continue;
                    live.Term.ForceGrid();
                    if (live.Ssh != null && live.Ssh.IsConnected)
                        live.Ssh.Resize(live.Term.Cols, live.Term.Rows);
                }
                catch { }
            }
            RefreshStats();
        }

        /// <summary>
        /// At most one Fill child stays visible. New workspaces are added to _content on first
        /// show, and the shown control is brought to the front.
        /// </summary>
        private void ShowContent(Control c)
        {
            _content.SuspendLayout();
            foreach (Control o in _content.Controls)
                o.Visible = ReferenceEquals(o, c) || (ReferenceEquals(o, _empty) && ReferenceEquals(c, _empty));
            // Ровно один дочерний контрол Fill — иначе WinForms оставляет старые Z-Order и видны оставшиеся терминалы.
            if (!ReferenceEquals(c.Parent, _content))
            {
                _content.Controls.Add(c);
                c.Dock = DockStyle.Fill;
            }
            c.Visible = true;
            c.BringToFront();
            _empty.Visible = ReferenceEquals(c, _empty);
            _content.ResumeLayout(true);
        }

        /// <summary>
        /// Returns null when no tab is selected or the selected tab has no session.
        /// </summary>
        private LiveSession Current()
        {
            var tab = _tabs.Selected;
            if (tab == null) return null;
            LiveSession live;
            _live.TryGetValue(tab.Id, out live);
            return live;
        }

        /// <summary>
        /// The snippet list is rebuilt whatever the dialog result; chrome is reapplied only on OK.
        /// </summary>
        private void OpenSettings()
        {
            using (var f = new SettingsForm(_store))
            {
                bool ok = f.ShowDialog(this) == DialogResult.OK;
                RefreshSnippets();
                if (ok)
                {
                    ApplyTerminalChrome();
                    if (f.RelockAfter) DoLock();
                }
            }
        }

        /// <summary>
        /// The content background follows the terminal theme, so any gap around a terminal shows
        /// the same colour.
        /// </summary>
        private void ApplyTerminalChrome()
        {
            var theme = TermThemes.Select(_store.Vault.Settings.TerminalTheme);
            _content.BackColor = theme.Background;
            foreach (var live in _live.Values)
            {
                try { live.Term.ApplyFont(new Font(_store.Vault.Settings.FontName ?? "Consolas",
                    Math.Max(9, _store.Vault.Settings.FontSize))); } catch { }
                live.Term.ApplyTheme(theme);
                live.Term.ApplyCopySettings(_store.Vault.Settings);
                if (live.Workspace != null) live.Workspace.BackColor = theme.Background;
            }
        }

        /// <summary>
        /// Stopping shows the file's location; starting creates a new recorder, whose Start returns
        /// the file path shown in the status bar.
        /// </summary>
        private void ToggleRecord(DarkButton btn)
        {
            var live = Current();
            if (live == null || live.Term == null)
            {
                DarkDialog.Show(this, "Сначала откройте сессию.", "Record", MessageBoxButtons.OK, false);
                return;
            }
            if (live.Recorder != null && live.Recorder.IsRecording)
            {
                var path = live.Recorder.FilePath;
                live.Recorder.Stop();
                live.Recorder = null;
                UpdateStatus("Record остановлен · " + path);
                RevealInExplorer(path);
            }
            else
            {
                live.Recorder = new SessionRecorder();
                var file = live.Recorder.Start(live.Host.DisplayName);
                UpdateStatus("Record · " + file);
            }
            SyncRecordButton();
        }

        /// <summary>
        /// Selects the file in Explorer if it exists; otherwise it opens its folder, or a logs
        /// folder next to the executable, creating it if needed. All errors are ignored.
        /// </summary>
        private static void RevealInExplorer(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (File.Exists(path))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + path.Replace('/', '\\') + "\"",
                        UseShellExecute = true
                    });
                    return;
                }
                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dir, UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Reflects the selected tab, so switching tabs updates the button label and colour.
        /// </summary>
        private void SyncRecordButton()
        {
            bool recording = Current()?.Recorder != null && Current().Recorder.IsRecording;
            _recBtn.Text = recording ? "● Rec" : "Record";
            _recBtn.AccentColor = recording ? Theme.Danger : Theme.Accent;
            _recBtn.Primary = recording;
            _recBtn.Invalidate();
        }

        /// <summary>
        /// Close raises FormClosing, which tears down every session.
        /// </summary>
        private void DoLock()
        {
            Relock = true;
            Close();
        }

        /// <summary>
        /// Example: with AutoLockMinutes 5 and the last input 5 min 10 s ago, the next tick locks.
        /// </summary>
        private void CheckAutoLock()
        {
            // 0 = никогда не блокировать (Settings.AutoLockMinutes = 0).
            int min = _store.Vault?.Settings?.AutoLockMinutes ?? 0;
            if (min <= 0) return;
            if (ModalFormsOpen()) return;
            if ((DateTime.UtcNow - _activity.LastInputUtc).TotalMinutes >= min) DoLock();
        }

        /// <summary>
        /// Any other visible form counts, whether or not it was opened as modal.
        /// </summary>
        private bool ModalFormsOpen()
        {
            foreach (var f in Application.OpenForms.Cast<Form>())
                if (!ReferenceEquals(f, this) && f.Visible) return true;
            return false;
        }

        /// <summary>
        /// Appends the host count and the number of Alive sessions, then refreshes the stats.
        /// </summary>
        private void UpdateStatus(string text)
        {
            int hosts = _store.Vault.Hosts.Count;
            int sessions = _live.Values.Count(x => x.Tab.Alive);
            _status.Text = text + "    ·    " + hosts + " хостов    ·    сессий: " + sessions + "    ·    calvivio.example";
            RefreshStats();
        }

        /// <summary>
        /// Colour thresholds: up to 40 ms is success, up to 120 ms warning, above that danger; for
        /// example, 85 ms shows in the warning colour.
        /// </summary>
        private void RefreshStats()
        {
            var live = Current();
            if (live?.Term == null || live.Tab == null || !live.Tab.Alive)
            {
                _stats.Text = "";
                _stats.ForeColor = Theme.Muted;
                SyncStatusBarStats();
                return;
            }
            string lat = live.LatencyMs.HasValue ? live.LatencyMs.Value + " ms" : "… ms";
            _stats.Text = lat + "   ·   " + live.Term.Cols + "×" + live.Term.Rows + "   ·   UTF-8";
            if (!live.LatencyMs.HasValue) _stats.ForeColor = Theme.Muted;
            else if (live.LatencyMs.Value <= 40) _stats.ForeColor = Theme.Success;
            else if (live.LatencyMs.Value <= 120) _stats.ForeColor = Theme.Warning;
            else _stats.ForeColor = Theme.Danger;
            SyncStatusBarStats();
        }

        /// <summary>
        /// The status-bar copy is shown only when the toolbar has hidden its own label and there is
        /// text to show.
        /// </summary>
        private void SyncStatusBarStats()
        {
            if (_statusBarStats == null) return;
            _statusBarStats.Text = _stats.Text;
            _statusBarStats.ForeColor = _stats.ForeColor;
            _statusBarStats.Visible = !_statsInToolbar && !string.IsNullOrEmpty(_stats.Text);
        }

        /// <summary>
        /// The logo is 72 px, centred and at least 40 px from the top; the title and hint depend on
        /// whether any hosts exist.
        /// </summary>
        private void PaintEmpty(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            Theme.DrawBackdrop(g, _empty.ClientRectangle);
            var area = _empty.ClientRectangle;
            if (Theme.Logo != null)
            {
                var box = new Rectangle((area.Width - 72) / 2, Math.Max(40, area.Height / 2 - 130), 72, 72);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(Theme.Logo, box);
            }
            string title = _store.Vault.Hosts.Count == 0 ? "Добавьте первый хост" : "Нет открытых сессий";
            string hint = _store.Vault.Hosts.Count == 0
                ? "Слева внизу — «Новый хост». Всё сохранится в папке data рядом с программой."
                : "Двойной клик по хосту слева — подключение. Хосты с кольцом подключаются автоматически.";
            TextRenderer.DrawText(g, title, Theme.Title,
                new Rectangle(48, area.Height / 2 - 28, area.Width - 96, 40), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(g, hint, Theme.Ui,
                new Rectangle(80, area.Height / 2 + 24, area.Width - 160, 56), Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(g, "calvivio.example", Theme.UiSmall,
                new Rectangle(80, area.Height / 2 + 88, area.Width - 160, 24), Theme.Accent,
                TextFormatFlags.HorizontalCenter);
        }

        /// <summary>
        /// components owns the lock timer, so disposing the form stops it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// DPI scaling uses a 96 dpi base; the 1280×800 client size is replaced when the
        /// constructor maximizes the window.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(1280, 800);
            Text = "BelviVan v1.1";
        }
    }
}
