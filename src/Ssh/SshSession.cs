using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using SelnoNex.Core;

namespace SelnoNex.Ssh
{
    /// <summary>
    /// One interactive shell on one SSH connection (SSH.NET). Connect runs once per instance;
    /// reconnecting means a new SshSession. Events come on background threads.
    /// Closed is raised at most once, and only when the session ends from the other side (the
    /// shell exits or the connection drops): Disconnect and Dispose are the user's own doing and
    /// raise nothing.
    /// </summary>
    internal sealed class SshSession : IDisposable
    {
        /// <summary>How often the latency probe runs once connected.</summary>
        private const int LatencyPeriodMs = 5000;
        private const int ReadBufferSize = 32 * 1024;

        private readonly SshHost _host;
        private readonly object _gate = new object();
        private readonly object _writeGate = new object();
        private volatile SshClient _client;
        private volatile ShellStream _shell;
        private PrivateKeyFile _keyFile;
        private Thread _reader;
        private Timer _latencyTimer;
        private int _probing;
        private int _keepAliveSeconds;
        private volatile bool _userClosed;
        private volatile bool _ended;
        private volatile bool _ready;
        private int _closedRaised;
        private int _connectCalled;

        public event Action<byte[], int> Output;
        public event Action<string> Status;
        public event Action<string> Closed;
        public event Action<long> Latency;

        public SshSession(SshHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>True from a successful Connect until the shell or the connection ends.</summary>
        public bool IsConnected
        {
            get
            {
                var client = _client;
                return _ready && !_ended && !_userClosed && client != null && client.IsConnected;
            }
        }

        /// <summary>
        /// Logs in and opens the shell; blocks until both are done. Failures throw with a text
        /// for the user. Auth follows host.Auth: Password sends the password, and answers a
        /// keyboard-interactive prompt with it too; PrivateKey needs key; KeyThenPassword offers
        /// the key when there is one that opens, then the password.
        /// </summary>
        public void Connect(StoredKey key, int keepAliveSeconds, int cols, int rows)
        {
            if (_userClosed) throw new ObjectDisposedException(nameof(SshSession));
            if (Interlocked.Exchange(ref _connectCalled, 1) != 0)
                throw new InvalidOperationException("Подключение этой сессии уже запущено.");
            if (string.IsNullOrWhiteSpace(_host.Address)) throw new InvalidOperationException("Не указан адрес хоста.");
            if (string.IsNullOrWhiteSpace(_host.Username)) throw new InvalidOperationException("Не указан пользователь.");
            _keepAliveSeconds = keepAliveSeconds;

            RaiseStatus("Подключение…");
            try
            {
                _keyFile = OpenKey(key);
                var client = new SshClient(BuildConnectionInfo());
                client.KeepAliveInterval = keepAliveSeconds > 0
                    ? TimeSpan.FromSeconds(keepAliveSeconds) : TimeSpan.FromMilliseconds(-1);
                client.ErrorOccurred += (s, e) => RaiseClosed("Соединение потеряно: " + e.Exception.Message);
                lock (_gate)
                {
                    // Disconnect may run on the UI thread while this one is still logging in; it
                    // disposes the client stored here, which makes client.Connect below fail.
                    if (_userClosed) { client.Dispose(); throw Cancelled(); }
                    _client = client;
                }

                RaiseStatus("Вход…");
                client.Connect();
                RaiseStatus("Открытие терминала…");
                var modes = new Dictionary<TerminalModes, uint> { { TerminalModes.IUTF8, 1 } };
                var shell = client.CreateShellStream("xterm-256color", (uint)Math.Max(1, cols),
                    (uint)Math.Max(1, rows), 0, 0, ReadBufferSize, modes);
                lock (_gate)
                {
                    if (_userClosed) { shell.Dispose(); throw Cancelled(); }
                    _shell = shell;
                    _ready = true;
                }
            }
            catch (Exception ex)
            {
                // Read before Disconnect below sets the flag: was it the user who closed?
                bool cancelled = _userClosed;
                Disconnect();
                if (ex is OperationCanceledException) throw;
                if (cancelled) throw Cancelled();
                throw Readable(ex);
            }

            _reader = new Thread(OutputLoop) { IsBackground = true, Name = "ssh-read " + _host.Address };
            _reader.Start();
            lock (_gate)
            {
                // The first probe runs at once, then every LatencyPeriodMs. Not started when the
                // session already ended or was closed: nothing would stop it then.
                if (!_userClosed && !_ended)
                    _latencyTimer = new Timer(_ => ProbeLatency(), null, 0, LatencyPeriodMs);
            }
        }

        /// <summary>Sends bytes to the shell. Ignored once the session is closed or the connection is gone.</summary>
        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            var shell = _shell;
            if (shell == null || _ended || _userClosed) return;
            lock (_writeGate)
            {
                try
                {
                    shell.Write(data, 0, data.Length);
                    // ShellStream buffers writes until Flush.
                    shell.Flush();
                }
                // A connection that just died: Closed reports it, the keystroke is dropped.
                catch (InvalidOperationException) { }
                catch (SshException) { }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        /// <summary>PTY window change; ignored while not connected.</summary>
        public void Resize(int cols, int rows)
        {
            var shell = _shell;
            if (shell == null || cols <= 0 || rows <= 0 || !IsConnected) return;
            try { shell.ChangeWindowSize((uint)cols, (uint)rows, 0, 0); }
            catch (InvalidOperationException) { }
            catch (SshException) { }
            catch (SocketException) { }
        }

        /// <summary>
        /// A connected SFTP client on a second SSH connection with the same host and
        /// credentials (SSH.NET has no SFTP over an existing connection). The caller disposes it.
        /// </summary>
        public SftpClient CreateSftp()
        {
            if (!IsConnected) throw new InvalidOperationException("Сессия не подключена.");
            var sftp = new SftpClient(BuildConnectionInfo());
            if (_keepAliveSeconds > 0) sftp.KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds);
            try
            {
                sftp.Connect();
                return sftp;
            }
            catch (Exception ex)
            {
                sftp.Dispose();
                throw Readable(ex);
            }
        }

        /// <summary>Closes the shell and the connection without raising Closed. Safe to repeat.</summary>
        public void Disconnect()
        {
            SshClient client;
            ShellStream shell;
            PrivateKeyFile keyFile;
            lock (_gate)
            {
                _userClosed = true;
                client = _client;
                shell = _shell;
                keyFile = _keyFile;
                _keyFile = null;
            }
            StopLatency();
            Release(shell, client);
            try { keyFile?.Dispose(); } catch { }
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void OutputLoop()
        {
            var shell = _shell;
            var buf = new byte[ReadBufferSize];
            try
            {
                while (true)
                {
                    // Read blocks until data comes; it returns 0 once the channel is closed and
                    // everything before the close has been read.
                    int n = shell.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    if (_userClosed) return;
                    Output?.Invoke(buf, n);
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                RaiseClosed("Соединение потеряно: " + ex.Message);
                return;
            }
            // The shell stream also ends when the whole connection is lost; the client then no
            // longer counts as connected.
            var client = _client;
            bool connectionUp = client != null && SafeIsConnected(client);
            RaiseClosed(connectionUp ? "Сессия закрыта" : "Соединение потеряно: сервер закрыл соединение");
        }

        /// <summary>
        /// SSH.NET has no public ping, so the probe times real request/reply exchanges on this
        /// connection: ExecuteAsync of "true" returns once the server has confirmed the channel
        /// open and then replied to the exec request, two round trips one after the other. Half
        /// of that time is reported. The command itself is then waited for (bounded) and
        /// dropped; a probe still running when the next tick comes makes that tick skip.
        /// </summary>
        private void ProbeLatency()
        {
            if (Interlocked.Exchange(ref _probing, 1) != 0) return;
            try
            {
                var client = _client;
                if (!IsConnected || client == null) return;
                using (var cmd = client.CreateCommand("true"))
                {
                    cmd.CommandTimeout = TimeSpan.FromSeconds(15);
                    var sw = Stopwatch.StartNew();
                    var run = cmd.ExecuteAsync();
                    sw.Stop();
                    long ms = (long)Math.Round(sw.Elapsed.TotalMilliseconds / 2);
                    if (IsConnected) Latency?.Invoke(ms);
                    try { run.Wait(TimeSpan.FromSeconds(15)); } catch { }
                }
            }
            catch
            {
                // A failed probe reports nothing; a lost connection is reported by Closed.
            }
            finally
            {
                Interlocked.Exchange(ref _probing, 0);
            }
        }

        private void StopLatency()
        {
            var timer = Interlocked.Exchange(ref _latencyTimer, null);
            try { timer?.Dispose(); } catch { }
        }

        /// <summary>
        /// Raises Closed once, unless the user closed the session. The shell and the client are
        /// released on a pool thread: this may run on SSH.NET's own receive thread, where
        /// disconnecting would wait for itself.
        /// </summary>
        private void RaiseClosed(string message)
        {
            if (_userClosed || !_ready) return;
            if (Interlocked.Exchange(ref _closedRaised, 1) != 0) return;
            lock (_gate) _ended = true;
            StopLatency();
            ThreadPool.QueueUserWorkItem(_ => Release(_shell, _client));
            Closed?.Invoke(message);
        }

        private static void Release(ShellStream shell, SshClient client)
        {
            try { shell?.Dispose(); } catch { }
            try { if (client != null && client.IsConnected) client.Disconnect(); } catch { }
            try { client?.Dispose(); } catch { }
        }

        private static bool SafeIsConnected(SshClient client)
        {
            try { return client.IsConnected; }
            catch (ObjectDisposedException) { return false; }
        }

        /// <summary>
        /// The key file for this connect, or null when the auth kind uses no key. PrivateKey
        /// without a key that opens throws; KeyThenPassword then just goes on with the password.
        /// </summary>
        private PrivateKeyFile OpenKey(StoredKey key)
        {
            if (_host.Auth == AuthKind.Password) return null;
            bool required = _host.Auth == AuthKind.PrivateKey;
            if (key == null || string.IsNullOrWhiteSpace(key.PrivatePem))
            {
                if (required) throw new InvalidOperationException("Для хоста «" + _host.DisplayName + "» не выбран ключ.");
                return null;
            }
            try
            {
                return KeyCodec.Open(key.PrivatePem, key.Passphrase);
            }
            catch (Exception ex)
            {
                if (!required) return null;
                var probe = KeyCodec.Probe(key.PrivatePem, key.Passphrase, key.Name);
                string why = probe.Status == KeyProbeStatus.Ok ? ex.Message : probe.Error;
                throw new InvalidOperationException("Ключ «" + key.Name + "» не открыт: " + why, ex);
            }
        }

        /// <summary>Fresh auth methods each time: SSH.NET methods keep per-login state.</summary>
        private ConnectionInfo BuildConnectionInfo()
        {
            var user = _host.Username.Trim();
            var methods = new List<AuthenticationMethod>();
            if (_keyFile != null) methods.Add(new PrivateKeyAuthenticationMethod(user, _keyFile));
            if (_host.Auth != AuthKind.PrivateKey)
            {
                var password = _host.Password ?? "";
                methods.Add(new PasswordAuthenticationMethod(user, password));
                // Many sshd setups (PAM) offer only keyboard-interactive: every prompt gets the
                // password.
                var kbd = new KeyboardInteractiveAuthenticationMethod(user);
                kbd.AuthenticationPrompt += (s, e) =>
                {
                    foreach (var prompt in e.Prompts) prompt.Response = password;
                };
                methods.Add(kbd);
            }
            int port = _host.Port > 0 ? _host.Port : 22;
            return new ConnectionInfo(_host.Address.Trim(), port, user, methods.ToArray())
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
        }

        private static Exception Cancelled()
        {
            return new OperationCanceledException("Подключение отменено.");
        }

        /// <summary>The SSH.NET or socket error rewritten for the dialog; the original is kept as inner.</summary>
        private Exception Readable(Exception ex)
        {
            var target = _host.Address + ":" + (_host.Port > 0 ? _host.Port : 22);
            if (ex is SshAuthenticationException)
                return new InvalidOperationException("Вход отклонён сервером: неверный пользователь, пароль или ключ (" + ex.Message + ")", ex);
            if (ex is SocketException)
                return new InvalidOperationException("Не удалось подключиться к " + target + ": " + ex.Message, ex);
            if (ex is SshOperationTimeoutException)
                return new InvalidOperationException("Сервер " + target + " не ответил вовремя.", ex);
            if (ex is SshConnectionException)
                return new InvalidOperationException("Соединение с " + target + " прервано: " + ex.Message, ex);
            if (ex is InvalidOperationException) return ex;
            return new InvalidOperationException("Ошибка SSH (" + target + "): " + ex.Message, ex);
        }

        private void RaiseStatus(string text)
        {
            Status?.Invoke(text);
        }
    }
}
