using System;
using System.IO;
using System.Linq;
using SelnoNex.Core;
using SelnoNex.Ui;
using Xunit;

namespace SelnoNex.Tests
{
    /// <summary>Issue 5 outside a drawn window: the vault keeps hosts, Clone, HostEditForm's checks.</summary>
    public sealed class HostTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "belvivan-hosts-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private static SshHost Sample()
        {
            return new SshHost
            {
                Name = "web-01", Address = "10.0.0.5", Port = 2222, Username = "deploy", Password = "pw",
                Group = "Prod", Color = "#4CAF50", AutoConnect = true, KeyId = "k1", Auth = AuthKind.KeyThenPassword
            };
        }

        [Fact]
        public void NewHostIsKeptThroughSaveLockUnlock()
        {
            var store = new VaultStore(_dir);
            store.Create("master", false, 5);
            var host = Sample();
            store.Vault.Hosts.Add(host);
            store.Save();
            store.Lock();
            Assert.Null(store.Vault);

            Assert.Equal(UnlockResult.Ok, store.Unlock("master"));
            var back = store.Vault.Hosts.Single();
            Assert.Equal(host.Id, back.Id);
            Assert.Equal("10.0.0.5", back.Address);
            Assert.Equal(2222, back.Port);
            Assert.Equal("Prod", back.Group);
            Assert.Equal(AuthKind.KeyThenPassword, back.Auth);
            Assert.True(back.AutoConnect);
        }

        [Fact]
        public void CloneHasOwnIdAndSameSettings()
        {
            var host = Sample();
            var copy = host.Clone();
            Assert.NotEqual(host.Id, copy.Id);
            Assert.False(string.IsNullOrEmpty(copy.Id));
            Assert.Equal(host.Name, copy.Name);
            Assert.Equal(host.Address, copy.Address);
            Assert.Equal(host.Port, copy.Port);
            Assert.Equal(host.Username, copy.Username);
            Assert.Equal(host.Password, copy.Password);
            Assert.Equal(host.Group, copy.Group);
            Assert.Equal(host.Color, copy.Color);
            Assert.Equal(host.KeyId, copy.KeyId);
            Assert.Equal(host.Auth, copy.Auth);
            Assert.Equal(host.AutoConnect, copy.AutoConnect);
        }

        [Theory]
        [InlineData("", "22")]
        [InlineData("   ", "22")]
        [InlineData(null, "22")]
        public void EditFormRejectsEmptyAddress(string address, string port)
        {
            Assert.NotNull(HostEditForm.Validate(address, port));
        }

        [Theory]
        [InlineData("0")]
        [InlineData("65536")]
        [InlineData("-22")]
        [InlineData("22a")]
        [InlineData("")]
        public void EditFormRejectsBadPort(string port)
        {
            Assert.NotNull(HostEditForm.Validate("example.org", port));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("22")]
        [InlineData(" 65535 ")]
        public void EditFormAcceptsGoodHost(string port)
        {
            Assert.Null(HostEditForm.Validate("example.org", port));
        }
    }
}
