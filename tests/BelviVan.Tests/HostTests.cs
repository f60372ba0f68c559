using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using SelnoNex.Core;
using SelnoNex.Ui;
using Xunit;

namespace SelnoNex.Tests
{
    /// <summary>Hosts outside a drawn window: the vault keeps them, Clone, HostEditForm's checks.</summary>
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
                Name = "web-01", Address = "db.example", Port = 2222, Username = "deploy", Password = "pw",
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
            Assert.Equal("db.example", back.Address);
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

        [Fact]
        public void EditFormRejectsEmptyAddressAndBadPort()
        {
            Assert.NotNull(HostEditForm.Validate("  ", "22"));
            Assert.NotNull(HostEditForm.Validate("db.example", "65536"));
            Assert.NotNull(HostEditForm.Validate("db.example", "22a"));
            Assert.Null(HostEditForm.Validate("db.example", " 65535 "));
        }

        [Fact]
        public void SidebarSearchFiltersByNameAddressUserAndGroup()
        {
            var other = new SshHost { Name = "backup", Address = "store.example", Username = "root" };
            using (var sidebar = new HostSidebar())
            {
                sidebar.SetHosts(new[] { Sample(), other });
                var search = (DarkTextBox)Field(sidebar, "_search");
                foreach (var query in new[] { "WEB-0", "db.exa", "deplo", "prod" })
                {
                    search.Text = query;
                    Assert.Equal(new[] { "web-01" }, HostRows(sidebar));
                }
                search.Text = "";
                // Hosts without a group go under "Общее".
                Assert.Equal(new[] { "Prod", "web-01", "Общее", "backup" }, AllRows(sidebar));

                // The selection follows its host to a new row, and goes when the host is filtered out.
                Click(sidebar, 3);
                search.Text = "back";
                Assert.Same(other, sidebar.SelectedHost);
                search.Text = "web";
                Assert.Null(sidebar.SelectedHost);
            }
        }

        private static void Click(HostSidebar sidebar, int row)
        {
            var rows = (IList)Field(sidebar, "_rows");
            var bounds = (System.Drawing.Rectangle)rows[row].GetType().GetField("Bounds").GetValue(rows[row]);
            var args = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, bounds.X + 20, bounds.Y + 20, 0);
            typeof(HostSidebar).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(object), args.GetType() }, null).Invoke(sidebar, new object[] { null, args });
        }

        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static string[] AllRows(HostSidebar sidebar)
        {
            return ((IEnumerable)Field(sidebar, "_rows")).Cast<object>().Select(r =>
            {
                var host = (SshHost)r.GetType().GetField("Host").GetValue(r);
                return host != null ? host.Name : (string)r.GetType().GetField("Group").GetValue(r);
            }).ToArray();
        }

        private static string[] HostRows(HostSidebar sidebar)
        {
            return ((IEnumerable)Field(sidebar, "_rows")).Cast<object>()
                .Select(r => (SshHost)r.GetType().GetField("Host").GetValue(r))
                .Where(h => h != null).Select(h => h.Name).ToArray();
        }
    }
}
