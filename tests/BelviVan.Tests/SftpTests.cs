using System;
using System.IO;
using System.Linq;
using Renci.SshNet;
using SelnoNex.Ui;
using Xunit;

namespace SelnoNex.Tests
{
    /// <summary>SftpPanel's own listing and transfer code against the real sshd of SshdFixture.</summary>
    [Collection("sshd")]
    public sealed class SftpTests : IDisposable
    {
        private readonly SftpClient _client;
        private readonly string _remote;
        private readonly string _local = Path.Combine(Path.GetTempPath(), "belvivan-sftp-" + Guid.NewGuid().ToString("N"));

        public SftpTests(SshdFixture sshd)
        {
            _client = new SftpClient("127.0.0.1", sshd.Port, sshd.User, sshd.Password);
            _client.Connect();
            _remote = SftpPanel.Combine(_client.WorkingDirectory, "belvi-sftp-" + Guid.NewGuid().ToString("N"));
            _client.CreateDirectory(_remote);
            Directory.CreateDirectory(_local);
        }

        public void Dispose()
        {
            try
            {
                foreach (var e in SftpPanel.List(_client, _remote))
                    if (e.IsDirectory) _client.DeleteDirectory(e.FullPath); else _client.DeleteFile(e.FullPath);
                _client.DeleteDirectory(_remote);
            }
            finally
            {
                _client.Dispose();
                Directory.Delete(_local, true);
            }
        }

        private static byte[] Bytes(int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void ListShowsFoldersFirstWithSizes()
        {
            _client.WriteAllBytes(SftpPanel.Combine(_remote, "a.txt"), Bytes(123));
            _client.CreateDirectory(SftpPanel.Combine(_remote, "zeta"));
            _client.CreateDirectory(SftpPanel.Combine(_remote, "Beta"));

            var list = SftpPanel.List(_client, _remote);

            Assert.Equal(new[] { "Beta", "zeta", "a.txt" }, list.Select(e => e.Name).ToArray());
            Assert.True(list[0].IsDirectory && list[1].IsDirectory && !list[2].IsDirectory);
            Assert.Equal(123, list[2].Size);
            Assert.Equal(SftpPanel.Combine(_remote, "a.txt"), list[2].FullPath);
        }

        [Fact]
        public void DownloadAndUploadArriveByteForByte()
        {
            var data = Bytes(100 * 1024 + 17);
            var remoteSrc = SftpPanel.Combine(_remote, "src.bin");
            _client.WriteAllBytes(remoteSrc, data);
            long last = -1, total = 0;

            var local = Path.Combine(_local, "down.bin");
            Assert.True(SftpPanel.Download(_client, remoteSrc, local, () => false, (d, t) => { last = d; total = t; }));
            Assert.Equal(data, File.ReadAllBytes(local));
            Assert.Equal(data.Length, last);
            Assert.Equal(data.Length, total);

            var remoteDst = SftpPanel.Combine(_remote, "up.bin");
            Assert.True(SftpPanel.Upload(_client, local, remoteDst, () => false, null));
            Assert.Equal(data, _client.ReadAllBytes(remoteDst));
        }

        [Fact]
        public void CancelledTransfersLeaveNoPartialFile()
        {
            var data = Bytes(1024 * 1024);
            var remoteSrc = SftpPanel.Combine(_remote, "big.bin");
            _client.WriteAllBytes(remoteSrc, data);

            // Cancelled once the first chunk has gone through.
            bool started = false;
            var local = Path.Combine(_local, "big.bin");
            Assert.False(SftpPanel.Download(_client, remoteSrc, local, () => started, (d, t) => started |= d > 0));
            Assert.False(File.Exists(local));

            File.WriteAllBytes(local, data);
            started = false;
            var remoteDst = SftpPanel.Combine(_remote, "big-up.bin");
            Assert.False(SftpPanel.Upload(_client, local, remoteDst, () => started, (d, t) => started |= d > 0));
            Assert.False(_client.Exists(remoteDst));
        }
    }
}
