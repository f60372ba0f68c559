using System;
using System.IO;
using System.Text;
using System.Threading;
using SelnoNex.Core;
using SelnoNex.Ssh;
using SelnoNex.Terminal;
using Xunit;

namespace SelnoNex.Tests
{
    /// <summary>SshSession, KeyCodec and SessionRecorder against the real sshd of SshdFixture.</summary>
    [Collection("sshd")]
    public sealed class SshTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private readonly SshdFixture _sshd;

        public SshTests(SshdFixture sshd)
        {
            _sshd = sshd;
        }

        [Fact]
        public void PasswordLoginRunsCommandAndOutputArrives()
        {
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.Password)))
            {
                var output = Capture(session);
                session.Connect(null, 30, 100, 30);
                Assert.True(session.IsConnected);
                session.Write(Encoding.UTF8.GetBytes("echo marker-$((6*7))\n"));
                Assert.True(WaitFor(() => Text(output).Contains("marker-42")), Text(output));
            }
        }

        [Fact]
        public void EncryptedEd25519KeyProbedThenLogsIn()
        {
            var pem = _sshd.AddKey("ed25519", "key-secret");
            Assert.Equal(KeyProbeStatus.WrongPassphrase, KeyCodec.Probe(pem, "not-it", "test").Status);
            var probe = KeyCodec.Probe(pem, "key-secret", "test");
            Assert.Equal(KeyProbeStatus.Ok, probe.Status);
            Assert.StartsWith("ssh-ed25519 ", probe.PublicOpenSsh);
            Assert.Contains(probe.PublicOpenSsh.Split(' ')[1], File.ReadAllText(_sshd.AuthorizedKeysPath));

            var key = new StoredKey { Name = "test", PrivatePem = pem, PublicOpenSsh = probe.PublicOpenSsh };
            key.Passphrase = "key-secret";
            // No password at all: only the key can log in.
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.PrivateKey, "")))
            {
                session.Connect(key, 30, 80, 24);
                Assert.True(session.IsConnected);
            }
        }

        [Fact]
        public void WrongPasswordThrowsAndStaysDisconnected()
        {
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.Password, "wrong-password")))
            {
                var ex = Assert.ThrowsAny<Exception>(() => session.Connect(null, 30, 80, 24));
                Assert.False(string.IsNullOrWhiteSpace(ex.Message));
                Assert.False(session.IsConnected);
            }
        }

        [Fact]
        public void KeyThenPasswordWithoutKeyUsesPassword()
        {
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.KeyThenPassword)))
            {
                var output = Capture(session);
                session.Connect(null, 30, 80, 24);
                session.Write(Encoding.UTF8.GetBytes("echo fallback-$((40+2))\n"));
                Assert.True(WaitFor(() => Text(output).Contains("fallback-42")), Text(output));
            }
        }

        [Fact]
        public void ClosedRaisedOnceWhenShellExits()
        {
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.Password)))
            {
                int count = 0;
                string message = null;
                var closed = new ManualResetEventSlim();
                session.Closed += msg => { message = msg; Interlocked.Increment(ref count); closed.Set(); };
                session.Connect(null, 30, 80, 24);
                session.Write(Encoding.UTF8.GetBytes("exit\n"));
                Assert.True(closed.Wait(Wait));
                Assert.Equal("Сессия закрыта", message);
                Assert.False(session.IsConnected);
                Thread.Sleep(300);
                Assert.Equal(1, count);
            }
        }

        [Fact]
        public void LatencyMeasuredAfterConnect()
        {
            using (var session = new SshSession(_sshd.CreateHost(AuthKind.Password)))
            {
                long latency = -1;
                var got = new ManualResetEventSlim();
                session.Latency += ms => { Interlocked.Exchange(ref latency, ms); got.Set(); };
                session.Connect(null, 30, 80, 24);
                Assert.True(got.Wait(Wait));
                Assert.InRange(Interlocked.Read(ref latency), 0, 10000);
            }
        }

        [Fact]
        public void KeyCodecReadsRsaPemAndSeesEncryption()
        {
            var rsa = _sshd.AddKey("rsa", "", pem: true);
            Assert.Contains("BEGIN RSA PRIVATE KEY", rsa);
            Assert.False(KeyCodec.LooksEncrypted(rsa));
            var probe = KeyCodec.Probe(rsa, null, "rsa-test");
            Assert.Equal(KeyProbeStatus.Ok, probe.Status);
            Assert.StartsWith("ssh-rsa ", probe.PublicOpenSsh);
            Assert.EndsWith(" rsa-test", probe.PublicOpenSsh);

            var ed = _sshd.AddKey("ed25519", "key-secret");
            Assert.True(KeyCodec.LooksEncrypted(ed));
            Assert.False(KeyCodec.LooksEncrypted(_sshd.AddKey("ed25519")));
        }

        [Fact]
        public void RecorderFileHoldsExactlyTheBytes()
        {
            var bytes = new byte[] { 0x1b, (byte)'[', (byte)'3', (byte)'1', (byte)'m', 0xd0, 0x9f, 0x00, 0xff, (byte)'\n' };
            string path;
            using (var rec = new SessionRecorder())
            {
                path = rec.Start("user@host: test/1");
                rec.Write(bytes, 5);
                rec.Write(new byte[] { 0xd0, 0x9f, 0x00, 0xff, (byte)'\n', 0x42 }, 5);
                rec.Stop();
            }
            try
            {
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), Path.GetDirectoryName(path));
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static StringBuilder Capture(SshSession session)
        {
            var sb = new StringBuilder();
            session.Output += (buf, n) => { lock (sb) sb.Append(Encoding.UTF8.GetString(buf, 0, n)); };
            return sb;
        }

        private static string Text(StringBuilder sb)
        {
            lock (sb) return sb.ToString();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < deadline)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
