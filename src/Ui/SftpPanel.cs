/*
 * Browses a remote folder through an SSH.NET SftpClient and copies single files between it and the
 * local disk. UI-thread handlers capture the current client and pass the work to Task.Run. The
 * static List, Download, Upload and Copy do the remote I/O, and results come back through Ui,
 * which marshals them with BeginInvoke. Two fields let callbacks recognise stale results: _listGen
 * numbers the latest listing and _transfer marks the running transfer. A callback whose number or
 * token no longer matches does nothing. Attach must come before any navigation. Detach, which
 * Dispose also calls, invalidates both fields and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;
using SelnoNex.Core;

namespace SelnoNex.Ui
{
    /// <summary>
    /// Remote file browser docked beside the terminal. Listing and transfers run on worker
    /// threads through the static List, Download and Upload; their results come back through Ui
    /// and are dropped when the panel has been detached (or re-attached) in the meantime.
    /// </summary>
    internal sealed class SftpPanel : Control
    {
        /// <summary>
        /// One listed row. For folders, and for links that resolve to folders, Size is zeroed by
        /// List.
        /// </summary>
        internal sealed class Entry
        {
            public string Name;
            public string FullPath;
            public bool IsDirectory;
            public long Size;
        }

        /// <summary>
        /// Buffer size for each Read/Write in Copy. Progress is reported once per chunk.
        /// </summary>
        private const int ChunkSize = 64 * 1024;
        /// <summary>
        /// Sized for the header's three bands: path at y 6–46, buttons at 52–86 and the status line
        /// at 92–112.
        /// </summary>
        private const int HeaderHeight = 120;

        private readonly Panel _header;
        private readonly EntryView _view;
        private readonly TransferStrip _strip;
        private readonly DarkButton _up, _refresh, _download, _upload, _close;
        private SftpClient _client;
        /// <summary>
        /// Empty means no folder has been listed yet. In that state the header shows a dash,
        /// UploadFile refuses and Refresh falls back to Home.
        /// </summary>
        private string _path = "";
        private string _status = "";
        private bool _statusError;
        /// <summary>Bumped by every listing and by Detach; a listing whose number is stale is dropped.</summary>
        private int _listGen;
        /// <summary>The running transfer's token, null when none runs. Detach cancels and clears it.</summary>
        private CancellationTokenSource _transfer;
        /// <summary>
        /// Kept across downloads to preset the folder dialog.
        /// </summary>
        private string _lastLocalFolder;

        public event Action CloseRequested;

        public SftpPanel()
        {
            BackColor = Theme.Sidebar;

            // The list is added first so that its Fill docking takes the space left after the
            // header and the transfer strip.
            _view = new EntryView { Dock = DockStyle.Fill };
            // Double-clicking a file does nothing; only folders are opened.
            _view.OpenEntry += e => { if (e.IsDirectory) Navigate(e.FullPath); };
            Controls.Add(_view);

            _strip = new TransferStrip { Dock = DockStyle.Bottom, Visible = false };
            // This only requests cancellation. Copy checks the token between chunks, so the
            // transfer stops at the next chunk boundary.
            _strip.Cancel += () => { if (_transfer != null) _transfer.Cancel(); };
            Controls.Add(_strip);

            _header = new Panel { Dock = DockStyle.Top, Height = HeaderHeight, BackColor = Theme.Sidebar };
            _header.Paint += PaintHeader;
            _up = HeaderButton("↑");
            _refresh = HeaderButton("Обновить");
            _download = HeaderButton("Скачать");
            _upload = HeaderButton("Загрузить");
            _close = HeaderButton("×");
            _up.Font = Theme.UiBold;
            _close.Font = Theme.UiBold;
            // ParentOf("/") returns "/", so Up at the root lists the root again.
            _up.Click += (s, e) => { if (_client != null) Navigate(ParentOf(_path)); };
            _refresh.Click += (s, e) => { if (_client != null) Navigate(_path.Length > 0 ? _path : Home()); };
            _download.Click += (s, e) => DownloadSelected();
            _upload.Click += (s, e) => UploadFile();
            _close.Click += (s, e) => { if (CloseRequested != null) CloseRequested(); };
            _header.Resize += (s, e) => LayoutHeader();
            Controls.Add(_header);
            LayoutHeader();
        }

        /// <summary>Takes ownership of the client (Detach disposes it) and lists its home folder.</summary>
        public void Attach(SftpClient client)
        {
            // Re-attaching the same client keeps it open; a different client replaces the old one
            // and disposes it.
            if (_client != null && !ReferenceEquals(_client, client)) Detach();
            _client = client;
            // The path stays empty until the first listing succeeds.
            _path = "";
            _view.SetItems(new List<Entry>());
            // Form1 attaches while the panel is still hidden; without a handle the listing's
            // BeginInvoke would be dropped.
            if (!IsHandleCreated) CreateHandle();
            Navigate(Home());
        }

        /// <summary>Stops a running transfer, disposes the client and clears the list.</summary>
        public void Detach()
        {
            // Clearing _transfer makes the worker's final callback see a mismatch and skip. The
            // strip is therefore hidden here instead.
            if (_transfer != null) { _transfer.Cancel(); _transfer = null; }
            // Any listing still in flight now carries an older number and is dropped on return.
            _listGen++;
            var c = _client;
            _client = null;
            if (c != null) { try { c.Dispose(); } catch { } }
            _path = "";
            _view.SetItems(new List<Entry>());
            _strip.Visible = false;
            // The "disconnected" status is shown only when a client was actually attached.
            SetStatus(c != null ? "Отключено." : "", false);
        }

        // ------------------------------------------------------------ remote work (any thread)

        /// <summary>The folder's entries without "." and "..": folders first, then files, each by name.</summary>
        internal static List<Entry> List(SftpClient client, string path)
        {
            var result = new List<Entry>();
            foreach (var f in client.ListDirectory(path))
            {
                if (f.Name == "." || f.Name == "..") continue;
                var e = new Entry { Name = f.Name, FullPath = f.FullName, IsDirectory = f.IsDirectory, Size = f.Length };
                if (f.IsSymbolicLink)
                {
                    // The listing describes the link itself; a link to a folder opens like a folder.
                    try
                    {
                        // GetAttributes follows the link to its target. If that fails, the entry
                        // keeps the link's own listing values.
                        var a = client.GetAttributes(f.FullName);
                        e.IsDirectory = a.IsDirectory;
                        e.Size = a.Size;
                    }
                    catch { }
                }
                if (e.IsDirectory) e.Size = 0;
                result.Add(e);
            }
            // Folders first, then case-insensitive ordinal name order. For example, file b.txt,
            // folder A and file a.log sort as A, a.log, b.txt.
            result.Sort((a, b) => a.IsDirectory != b.IsDirectory
                ? (a.IsDirectory ? -1 : 1)
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Copies a remote file to localPath. Returns false when cancelled; a cancelled or failed
        /// download removes the partial local file (an existing file is only touched once the
        /// remote one is open).
        /// </summary>
        internal static bool Download(SftpClient client, string remotePath, string localPath,
            Func<bool> cancelled, Action<long, long> progress)
        {
            bool created = false, complete = false;
            try
            {
                // The remote file is opened first. If that throws, created stays false and an
                // existing local file is left untouched.
                using (var src = client.OpenRead(remotePath))
                {
                    long total = -1;
                    // Length may not be available; -1 marks the total as unknown, and the progress
                    // text then omits it.
                    try { total = src.Length; } catch { }
                    using (var dst = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // FileMode.Create has already truncated any existing file, so from here on
                        // a failure deletes the local path.
                        created = true;
                        complete = Copy(src, dst, total, cancelled, progress);
                    }
                }
            }
            finally
            {
                // Runs on cancel and on any exception from Copy. A failed delete is ignored and
                // the original exception still propagates.
                if (created && !complete) { try { File.Delete(localPath); } catch { } }
            }
            return complete;
        }

        /// <summary>
        /// Copies a local file to remotePath (replacing it). Returns false when cancelled; a
        /// cancelled or failed upload removes the partial remote file.
        /// </summary>
        internal static bool Upload(SftpClient client, string localPath, string remotePath,
            Func<bool> cancelled, Action<long, long> progress)
        {
            bool created = false, complete = false;
            try
            {
                // Both streams must open before created is set. If the remote Open throws, no
                // remote delete is attempted.
                using (var src = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dst = client.Open(remotePath, FileMode.Create, FileAccess.Write))
                {
                    created = true;
                    complete = Copy(src, dst, src.Length, cancelled, progress);
                }
            }
            finally
            {
                // FileMode.Create had already truncated any earlier remote file, so after a cancel
                // or failure nothing remains at remotePath.
                if (created && !complete) { try { client.DeleteFile(remotePath); } catch { } }
            }
            return complete;
        }

        /// <summary>
        /// Progress is reported as (0, total) first, then after each chunk. Cancellation is checked
        /// before every read. For a 150 KiB file the reads return 64, 64 and 22 KiB, then 0, and
        /// progress sees 0, 65536, 131072 and 153600.
        /// </summary>
        private static bool Copy(Stream src, Stream dst, long total, Func<bool> cancelled, Action<long, long> progress)
        {
            var buf = new byte[ChunkSize];
            long done = 0;
            if (progress != null) progress(0, total);
            while (true)
            {
                // A cancelled copy returns without flushing; the caller then deletes the partial
                // file.
                if (cancelled != null && cancelled()) return false;
                int n = src.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                dst.Write(buf, 0, n);
                done += n;
                if (progress != null) progress(done, total);
            }
            dst.Flush();
            return true;
        }

        /// <summary>
        /// "" + "a" gives "/a", "/home/u" + "a" gives "/home/u/a", and "/" + "a" gives "/a".
        /// </summary>
        internal static string Combine(string folder, string name)
        {
            if (string.IsNullOrEmpty(folder)) return "/" + name;
            return folder.EndsWith("/", StringComparison.Ordinal) ? folder + name : folder + "/" + name;
        }

        internal static string ParentOf(string path)
        {
            // Trailing slashes are dropped before the search. "/home/u/" becomes "/home"; "/home"
            // and "x" both become "/".
            if (string.IsNullOrEmpty(path)) return "/";
            string p = path.TrimEnd('/');
            int i = p.LastIndexOf('/');
            return i <= 0 ? "/" : p.Substring(0, i);
        }

        internal static string FormatSize(long bytes)
        {
            // 1536 gives "1.5 КБ" (with the culture's decimal separator) and 20480 gives "20 КБ".
            // Values below 10 keep one decimal. The unit never goes past ТБ.
            if (bytes < 1024) return bytes + " Б";
            string[] units = { "КБ", "МБ", "ГБ", "ТБ" };
            double v = bytes;
            int u = -1;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(v < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + units[u];
        }

        private static string Describe(Exception ex)
        {
            // Unwraps one level of AggregateException before the type checks.
            if (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            if (ex is SftpPermissionDeniedException) return "Нет доступа: " + ex.Message;
            if (ex is SftpPathNotFoundException) return "Не найдено: " + ex.Message;
            // A disposed client, as after Detach, is reported as a lost connection.
            if (ex is SshConnectionException || ex is ObjectDisposedException) return "Соединение потеряно: " + ex.Message;
            return ex.Message;
        }

        // ------------------------------------------------------------ UI thread

        private string Home()
        {
            try
            {
                // Reading WorkingDirectory can throw; any failure falls back to the root.
                string home = _client != null ? _client.WorkingDirectory : null;
                return string.IsNullOrEmpty(home) ? "/" : home;
            }
            catch { return "/"; }
        }

        private void Navigate(string path)
        {
            // The captured client is the one the worker uses. The callbacks compare it with
            // _client, so results from a replaced client are ignored.
            var client = _client;
            if (client == null) return;
            // Only the newest call applies its result. If A gets number 5 and B gets 6, A's
            // listing arriving after B is dropped.
            int gen = ++_listGen;
            SetStatus("Загрузка…", false);
            Task.Run(() =>
            {
                try
                {
                    var items = List(client, path);
                    Ui(() =>
                    {
                        if (gen != _listGen || !ReferenceEquals(client, _client)) return;
                        // _path changes only after a successful listing, so the header never names
                        // a folder whose contents were not loaded.
                        _path = path;
                        _view.SetItems(items);
                        int dirs = items.Count(x => x.IsDirectory);
                        SetStatus("Папок: " + dirs + " · файлов: " + (items.Count - dirs), false);
                    });
                }
                catch (Exception ex)
                {
                    // The folder that was shown stays shown, so the panel remains usable.
                    Ui(() =>
                    {
                        if (gen != _listGen || !ReferenceEquals(client, _client)) return;
                        SetStatus(Describe(ex), true);
                    });
                }
            });
        }

        private void DownloadSelected()
        {
            if (_client == null) return;
            var entry = _view.SelectedEntry;
            if (entry == null || entry.IsDirectory) { SetStatus("Выберите файл в списке.", true); return; }
            // Only one transfer runs at a time; _transfer is cleared by the completion callback or
            // by Detach.
            if (_transfer != null) { SetStatus("Дождитесь окончания передачи.", true); return; }

            string local;
            using (var d = new FolderBrowserDialog { Description = "Куда сохранить «" + entry.Name + "»" })
            {
                if (!string.IsNullOrEmpty(_lastLocalFolder)) d.SelectedPath = _lastLocalFolder;
                if (d.ShowDialog(FindForm()) != DialogResult.OK || string.IsNullOrEmpty(d.SelectedPath)) return;
                _lastLocalFolder = d.SelectedPath;
                // Remote names may hold characters Windows does not allow in a file name.
                string safe = new string(entry.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
                local = Path.Combine(d.SelectedPath, safe);
            }
            // The overwrite check uses the sanitized local path.
            if (File.Exists(local) && DarkDialog.Show(FindForm(), "Файл «" + Path.GetFileName(local) + "» уже есть. Заменить?",
                    "SFTP", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            string remote = entry.FullPath;
            // The file is opened by Download only after the user confirms. The done callback runs
            // only when the download completed.
            RunTransfer("Скачивание", entry.Name,
                (c, cancelled, progress) => Download(c, remote, local, cancelled, progress),
                () => SetStatus("Сохранено: " + local, false));
        }

        private void UploadFile()
        {
            if (_client == null) return;
            // An upload needs a listed folder to build the remote path from.
            if (_path.Length == 0) { SetStatus("Папка не открыта.", true); return; }
            if (_transfer != null) { SetStatus("Дождитесь окончания передачи.", true); return; }

            string local;
            using (var d = new OpenFileDialog { Title = "Загрузить в " + _path, CheckFileExists = true })
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                local = d.FileName;
            }
            string name = Path.GetFileName(local);
            // Compares exact names against the displayed listing, which reflects the folder as of
            // its last refresh.
            var existing = _view.Items.FirstOrDefault(x => x.Name == name);
            if (existing != null && existing.IsDirectory) { SetStatus("В папке уже есть каталог «" + name + "».", true); return; }
            if (existing != null && DarkDialog.Show(FindForm(), "«" + name + "» уже есть в этой папке. Заменить?",
                    "SFTP", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // The target folder is captured so completion re-lists it only if the user is still
            // viewing it.
            string folder = _path;
            string remote = Combine(folder, name);
            RunTransfer("Загрузка", name,
                (c, cancelled, progress) => Upload(c, local, remote, cancelled, progress),
                () =>
                {
                    if (_path == folder) Navigate(folder);
                    SetStatus("Загружено: " + remote, false);
                });
        }

        /// <summary>
        /// Runs one transfer on a worker thread with progress in the strip. done runs on the UI
        /// thread after a complete transfer; errors become a message and the status line.
        /// </summary>
        private void RunTransfer(string verb, string name, Func<SftpClient, Func<bool>, Action<long, long>, bool> work, Action done)
        {
            // If Detach disposes this client mid-transfer, the worker fails, but its callback is
            // dropped because _transfer no longer equals cts.
            var client = _client;
            var cts = new CancellationTokenSource();
            _transfer = cts;
            string title = verb + ": " + name;
            // Starts with fraction -1, the same value used below when the total is unknown.
            _strip.Show(title, -1, "");
            var clock = Stopwatch.StartNew();
            // Starting 1000 ms back lets the first progress call through immediately.
            long lastMs = -1000;
            Action<long, long> progress = (sent, total) =>
            {
                // At most ten repaints a second, plus the last one.
                long now = clock.ElapsedMilliseconds;
                // sent == total forces the final update through. When the total is unknown (-1),
                // no final update is forced.
                if (now - lastMs < 100 && sent != total) return;
                lastMs = now;
                // For example, 32768 of 131072 bytes gives 0.25; the fraction is capped at 1 if
                // more than the expected total arrives.
                double fraction = total > 0 ? Math.Min(1.0, (double)sent / total) : -1;
                string detail = FormatSize(sent) + (total >= 0 ? " из " + FormatSize(total) : "");
                // Progress from a transfer that is no longer current is discarded.
                Ui(() => { if (_transfer == cts) _strip.Show(title, fraction, detail); });
            };
            Task.Run(() =>
            {
                bool ok = false;
                Exception error = null;
                try { ok = work(client, () => cts.IsCancellationRequested, progress); }
                catch (Exception ex) { error = ex; }
                Ui(() =>
                {
                    // After Detach or a newer transfer, this result belongs to nobody and is
                    // ignored.
                    if (_transfer != cts) return;
                    _transfer = null;
                    _strip.Visible = false;
                    if (error != null)
                    {
                        SetStatus(verb + ": " + Describe(error), true);
                        DarkDialog.Show(FindForm(), verb + " «" + name + "» не удалось.\n" + Describe(error), "SFTP", MessageBoxButtons.OK, true);
                    }
                    else if (!ok) SetStatus(verb + " отменено.", false);
                    else done();
                });
            });
        }

        private void SetStatus(string text, bool error)
        {
            _status = text ?? "";
            _statusError = error;
            // The status is drawn by PaintHeader, so changing it only needs a repaint.
            _header.Invalidate();
        }

        /// <summary>Same guard as Form1.Ui: calls after disposal are dropped.</summary>
        private void Ui(Action action)
        {
            // Calls are dropped when the panel is gone or has no handle yet. Worker threads go
            // through BeginInvoke; calls on the UI thread run at once. Exceptions from disposal
            // racing the call are ignored.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private DarkButton HeaderButton(string text)
        {
            var b = new DarkButton { Text = text, Primary = false, Font = Theme.UiSmall };
            _header.Controls.Add(b);
            return b;
        }

        private void LayoutHeader()
        {
            int w = _header.Width;
            _close.Bounds = new Rectangle(w - 12 - 36, 10, 36, 32);
            _up.Bounds = new Rectangle(12, 52, 40, 34);
            // The three text buttons share what is left of the row.
            int each = Math.Max(40, (w - 12 - 52 - 8 - 16) / 3);
            int x = 60;
            foreach (var b in new[] { _refresh, _download, _upload })
            {
                b.Bounds = new Rectangle(x, 52, each, 34);
                x += each + 8;
            }
            _header.Invalidate();
        }

        private void PaintHeader(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(_header.BackColor);
            int w = _header.Width;
            TextRenderer.DrawText(g, "SFTP", Theme.UiSmall, new Rectangle(12, 6, 60, 16), Theme.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Leaves 56 px on the right for the close button. PathEllipsis shortens long paths in
            // the middle.
            TextRenderer.DrawText(g, _path.Length > 0 ? _path : "—", Theme.UiBold, new Rectangle(12, 22, w - 12 - 56, 24), Theme.Text,
                TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, _status, Theme.UiSmall, new Rectangle(12, 92, w - 24, 20), _statusError ? Theme.Danger : Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            // Separator line along the header's bottom edge.
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, 12, _header.Height - 1, w - 12, _header.Height - 1);
        }

        protected override void Dispose(bool disposing)
        {
            // Detach disposes the client here, which is what makes the panel its owner.
            if (disposing) Detach();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The entry list: owner-painted rows with a DarkScrollBar. Double-click raises OpenEntry.
        /// </summary>
        private sealed class EntryView : Control
        {
            private const int RowHeight = 34;
            private const int Top0 = 6;
            private readonly DarkScrollBar _scroll;
            private List<Entry> _items = new List<Entry>();
            private int _selected = -1, _hover = -1;

            public event Action<Entry> OpenEntry;

            public EntryView()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
                BackColor = Theme.Sidebar;
                _scroll = new DarkScrollBar { Dock = DockStyle.Right, Width = 12, BackColor = Theme.Sidebar };
                _scroll.ValueChanged += (s, e) => Invalidate();
                Controls.Add(_scroll);
            }

            public List<Entry> Items { get { return _items; } }
            public Entry SelectedEntry { get { return _selected >= 0 && _selected < _items.Count ? _items[_selected] : null; } }

            /// <summary>
            /// Selection, hover and scroll position reset with every new listing.
            /// </summary>
            public void SetItems(List<Entry> items)
            {
                _items = items ?? new List<Entry>();
                _selected = _hover = -1;
                _scroll.Value = 0;
                UpdateScroll();
                Invalidate();
            }

            private void UpdateScroll()
            {
                _scroll.ViewportSize = Math.Max(1, Height);
                // Content height minus the visible height. With 10 rows and a height of 200, that
                // is 12 + 340 − 200 = 152.
                _scroll.Maximum = Math.Max(0, Top0 * 2 + _items.Count * RowHeight - Height);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                UpdateScroll();
            }

            private Rectangle RowRect(int i)
            {
                // Rows move up by the scroll offset. Each row is 2 px shorter than the step,
                // leaving a gap between rows.
                return new Rectangle(8, Top0 + i * RowHeight - _scroll.Value, Math.Max(40, Width - _scroll.Width - 14), RowHeight - 2);
            }

            private int IndexAt(Point p)
            {
                // Points over the scrollbar column belong to no row.
                if (p.X >= Width - _scroll.Width) return -1;
                // With no scroll, Y 50 gives 44, which is row 1. Points above the first row or
                // below the last give -1.
                int y = p.Y - Top0 + _scroll.Value;
                if (y < 0) return -1;
                int i = y / RowHeight;
                return i < _items.Count ? i : -1;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Theme.Prepare(g);
                g.Clear(BackColor);
                if (_items.Count == 0)
                {
                    TextRenderer.DrawText(g, "Пусто", Theme.UiSmall, new Rectangle(0, 16, Width - _scroll.Width, 24), Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                    return;
                }
                // Painting starts at the first row that can be visible and stops once a row's top
                // is below the control.
                int first = Math.Max(0, (_scroll.Value - Top0) / RowHeight);
                for (int i = first; i < _items.Count; i++)
                {
                    var r = RowRect(i);
                    if (r.Top > Height) break;
                    var item = _items[i];
                    if (i == _selected) Theme.FillRound(g, r, 8, Theme.SurfaceHover);
                    else if (i == _hover) Theme.FillRound(g, r, 8, Theme.Surface);

                    int iy = r.Y + (r.Height - 14) / 2;
                    if (item.IsDirectory)
                    {
                        Theme.FillRound(g, new Rectangle(r.X + 10, iy - 2, 8, 5), 2, Theme.Accent);
                        Theme.FillRound(g, new Rectangle(r.X + 10, iy, 18, 14), 3, Theme.Accent);
                    }
                    else
                    {
                        Theme.DrawRound(g, new Rectangle(r.X + 13, iy - 2, 13, 17), 3, Theme.Muted, 1.2f);
                    }
                    // Files reserve 80 px on the right for the size text; folders give the name
                    // the full width.
                    int sizeW = item.IsDirectory ? 0 : 80;
                    TextRenderer.DrawText(g, item.Name, Theme.Ui, new Rectangle(r.X + 38, r.Y, r.Width - 46 - sizeW, r.Height), Theme.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    if (!item.IsDirectory)
                        TextRenderer.DrawText(g, FormatSize(item.Size), Theme.UiSmall, new Rectangle(r.Right - sizeW - 10, r.Y, sizeW, r.Height), Theme.Muted,
                            TextFormatFlags.Right | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int i = IndexAt(e.Location);
                if (i != _hover) { _hover = i; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_hover != -1) { _hover = -1; Invalidate(); }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                Focus();
                // Clicking empty space or the scrollbar column clears the selection.
                _selected = IndexAt(e.Location);
                Invalidate();
            }

            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                // Relies on the selection that the preceding mouse-down set.
                var item = e.Button == MouseButtons.Left ? SelectedEntry : null;
                if (item != null && OpenEntry != null) OpenEntry(item);
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                // DarkScrollBar.Wheel handles the wheel; ValueChanged then repaints the list.
                _scroll.Wheel(e.Delta);
            }
        }
    }
}
