using System;
using System.IO;
using System.Text;

namespace SelnoNex.Terminal
{
    /// <summary>
    /// Writes a session's raw output bytes, escape sequences included, to a file in "logs"
    /// beside the program, so `cat` on the file replays what the terminal showed. Write may come
    /// from any thread.
    /// </summary>
    internal sealed class SessionRecorder : IDisposable
    {
        private readonly object _gate = new object();
        private FileStream _stream;

        public bool IsRecording { get { lock (_gate) return _stream != null; } }
        /// <summary>The file of the current or last recording; null before the first Start.</summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Starts a new file "logs/&lt;name&gt;_yyyyMMdd-HHmmss.log" and returns its full path. A name
        /// taken in the same second gets "-2", "-3"… appended. A recording already running is
        /// stopped first.
        /// </summary>
        public string Start(string name)
        {
            lock (_gate)
            {
                StopCore();
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                var stem = Sanitize(name) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                for (int n = 1; ; n++)
                {
                    var path = Path.Combine(dir, stem + (n == 1 ? "" : "-" + n) + ".log");
                    try
                    {
                        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        FilePath = path;
                        return path;
                    }
                    catch (IOException) when (File.Exists(path) && n < 100) { }
                }
            }
        }

        /// <summary>Appends exactly buffer[0..count). Ignored while not recording.</summary>
        public void Write(byte[] buffer, int count)
        {
            if (buffer == null || count <= 0) return;
            lock (_gate)
            {
                if (_stream == null) return;
                _stream.Write(buffer, 0, Math.Min(count, buffer.Length));
                // Flushed on every write so the file can be read while recording goes on.
                _stream.Flush();
            }
        }

        public void Stop()
        {
            lock (_gate) StopCore();
        }

        public void Dispose()
        {
            Stop();
        }

        private void StopCore()
        {
            if (_stream == null) return;
            try { _stream.Dispose(); }
            finally { _stream = null; }
        }

        /// <summary>
        /// Keeps the name usable as a file name on Windows as well: characters Windows forbids and
        /// control characters become '_', and the result is at most 60 characters.
        /// </summary>
        private static string Sanitize(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
            {
                bool bad = c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0
                    || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0;
                sb.Append(bad ? '_' : c);
            }
            var s = sb.ToString().Trim('.', ' ');
            if (s.Length > 60) s = s.Substring(0, 60);
            return s.Length == 0 ? "session" : s;
        }
    }
}
