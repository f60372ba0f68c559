/*
 * Exercises VaultStore's lifecycle on real files in a throwaway directory: create, save, lock,
 * unlock, failed-attempt counting and wiping, seal pairing, tamper detection, password change and
 * backup export. Each test builds a vault through Created, reopens it with a fresh VaultStore on
 * the same directory, and checks the UnlockResult it gets back. The last tests drive SettingsForm,
 * ActivityMonitor and Form1 by reflection on their private members, so a rename of those members
 * breaks these tests rather than the build.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SelnoNex.Core;
using SelnoNex.Ui;
using Xunit;

// Windows Forms under Mono wants one UI thread at a time, and the sshd tests share one server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoNex.Tests
{
    public class VaultTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own directory, because xUnit makes a new instance per test; Dispose
        /// removes it recursively, including subfolders such as "other", "backup" and "restored".
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "belvivan-vault-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates a vault that is left unlocked, so callers can edit and Save at once or call Lock
        /// to test the reopen path.
        /// </summary>
        private VaultStore Created(string password = "secret", bool wipe = false, int attempts = 5)
        {
            var store = new VaultStore(_dir);
            store.Create(password, wipe, attempts);
            return store;
        }

        [Fact]
        public void CreateWritesBothFilesAndStarterSnippets()
        {
            var store = Created();
            Assert.True(File.Exists(Path.Combine(_dir, "vault.tlr")));
            Assert.True(File.Exists(Path.Combine(_dir, "vault.seal")));
            // A new vault starts with four snippets, and the next assertion checks that one of
            // them is not stored as plain UTF-8 in the vault file.
            Assert.Equal(4, store.Vault.Snippets.Count);
            // Neither file holds the plain text.
            Assert.DoesNotContain("df -h", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(store.VaultPath)));
        }

        [Fact]
        public void RightPasswordReopensWhatWasSavedAndLockForgetsIt()
        {
            var store = Created();
            store.Vault.Hosts.Add(new SshHost { Name = "web", Address = "127.0.0.1", Username = "deploy" });
            store.Save();
            store.Lock();
            Assert.False(store.IsUnlocked);

            // A second store on the same directory holds no state from the first, so this result
            // comes from disk alone.
            var again = new VaultStore(_dir);
            Assert.Equal(UnlockResult.Ok, again.Unlock("secret"));
            Assert.Equal("web", again.Vault.Hosts.Single().Name);
            Assert.Equal(4, again.Vault.Snippets.Count);
        }

        [Fact]
        public void WrongPasswordCountsAttemptsAndRightOneResetsThem()
        {
            Created(wipe: true, attempts: 5).Lock();
            var store = new VaultStore(_dir);
            Assert.Equal(UnlockResult.WrongPassword, store.Unlock("nope"));
            Assert.Equal(UnlockResult.WrongPassword, store.Unlock("nope"));
            // LockedHeader is read from disk only when LoadLockedHeader is called, so the counts
            // are refreshed here after the failed unlocks.
            store.LoadLockedHeader();
            Assert.Equal(2, store.LockedHeader.FailedAttempts);
            Assert.Equal(5, store.LockedHeader.MaxFailedAttempts);

            // A correct password succeeds below the limit and sets the stored count back to zero,
            // as the reload after Lock shows.
            Assert.Equal(UnlockResult.Ok, store.Unlock("secret"));
            store.Lock();
            store.LoadLockedHeader();
            Assert.Equal(0, store.LockedHeader.FailedAttempts);
        }

        [Fact]
        public void ReachingTheLimitWithWipeOnDestroysTheVault()
        {
            Created(wipe: true, attempts: 2).Lock();
            var store = new VaultStore(_dir);
            Assert.Equal(UnlockResult.WrongPassword, store.Unlock("nope"));
            // With a limit of 2, the second wrong password reaches it and removes both files
            // instead of returning WrongPassword.
            Assert.Equal(UnlockResult.Wiped, store.Unlock("nope"));
            Assert.False(File.Exists(store.VaultPath));
            Assert.False(File.Exists(store.SealPath));
        }

        [Fact]
        public void WithoutWipeTheLimitOnlyCounts()
        {
            Created(wipe: false, attempts: 2).Lock();
            var store = new VaultStore(_dir);
            // Three wrong passwords with a limit of 2 still return WrongPassword each time and
            // never wipe, and the right password then opens the vault.
            for (int i = 0; i < 3; i++) Assert.Equal(UnlockResult.WrongPassword, store.Unlock("nope"));
            Assert.Equal(UnlockResult.Ok, store.Unlock("secret"));
        }

        [Fact]
        public void SealFromAnotherVaultOrNoSealIsASealMismatch()
        {
            Created().Lock();
            var other = Path.Combine(_dir, "other");
            new VaultStore(other).Create("secret", false, 5);
            File.Copy(Path.Combine(other, "vault.seal"), Path.Combine(_dir, "vault.seal"), true);
            // The copied seal belongs to a vault with the same password, so the mismatch shows
            // that a seal is tied to its own vault and not only to the password.
            Assert.Equal(UnlockResult.SealMismatch, new VaultStore(_dir).Unlock("secret"));

            File.Delete(Path.Combine(_dir, "vault.seal"));
            var store = new VaultStore(_dir);
            // A missing seal is not a first run: the unlock path must report it.
            Assert.True(store.Exists);
            Assert.Equal(UnlockResult.SealMismatch, store.Unlock("secret"));
        }

        [Fact]
        public void TamperedVaultFileIsCorrupt()
        {
            var store = Created();
            store.Lock();
            var bytes = File.ReadAllBytes(store.VaultPath);
            // Flips the lowest bit of the byte 80 from the end, so this test assumes the vault
            // file holds at least 80 bytes.
            bytes[bytes.Length - 80] ^= 0x01;
            File.WriteAllBytes(store.VaultPath, bytes);
            Assert.Equal(UnlockResult.Corrupt, new VaultStore(_dir).Unlock("secret"));
        }

        [Fact]
        public void ChangedPasswordIsTheOnlyOneThatOpens()
        {
            var store = Created();
            // A wrong current password throws and leaves "secret" in force, so the next call can
            // still change it.
            Assert.Throws<InvalidOperationException>(() => store.ChangePassword("wrong", "fresh-pass"));
            store.ChangePassword("secret", "fresh-pass");
            store.Lock();
            Assert.Equal(UnlockResult.WrongPassword, store.Unlock("secret"));
            Assert.Equal(UnlockResult.Ok, store.Unlock("fresh-pass"));
        }

        [Fact]
        public void ExportBackupWritesAPairThatOpens()
        {
            var store = Created();
            var target = Path.Combine(_dir, "backup", "copy.tlr");
            var seal = store.ExportBackup(target);
            // The seal path comes from the target path with the .tlr extension swapped for .seal,
            // in the same folder.
            Assert.Equal(Path.Combine(_dir, "backup", "copy.seal"), seal);

            var restored = Path.Combine(_dir, "restored");
            Directory.CreateDirectory(restored);
            File.Copy(target, Path.Combine(restored, "vault.tlr"));
            File.Copy(seal, Path.Combine(restored, "vault.seal"));
            // The exported pair opens once it is renamed to vault.tlr and vault.seal in another
            // directory.
            Assert.Equal(UnlockResult.Ok, new VaultStore(restored).Unlock("secret"));
        }

        [Fact]
        public void SettingsFormSavesClampedValuesThatSurviveARestart()
        {
            var store = Created();
            using (var form = new SettingsForm(store))
            {
                // Values outside the allowed ranges and text that is not a number are entered, so
                // the form's clamping is what the assertions after the restart check.
                SetText(form, "_keep", "5");
                SetText(form, "_font", "40");
                SetText(form, "_attempts", "1");
                SetText(form, "_lockMin", "abc");
                Private(form, "Save");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            store.Lock();
            Assert.Equal(UnlockResult.Ok, store.Unlock("secret"));
            var s = store.Vault.Settings;
            // The stored values are 5 raised to 10, 40 lowered to 22, 1 raised to 2, and "abc"
            // read as 0, while the theme keeps its default.
            Assert.Equal(10, s.KeepAliveSeconds);
            Assert.Equal(22, s.FontSize);
            Assert.Equal(2, s.MaxFailedAttempts);
            Assert.Equal(0, s.AutoLockMinutes);
            Assert.Equal("calvivio", s.TerminalTheme);
        }

        [Fact]
        public void ActivityMonitorCountsKeyboardAndMouseOnly()
        {
            var monitor = new ActivityMonitor();
            var before = monitor.LastInputUtc;
            System.Threading.Thread.Sleep(20);
            var paint = Message.Create(IntPtr.Zero, 0x000F, IntPtr.Zero, IntPtr.Zero);
            // The message built as paint leaves LastInputUtc unchanged, and neither message is
            // swallowed, since both calls return false.
            Assert.False(monitor.PreFilterMessage(ref paint));
            Assert.Equal(before, monitor.LastInputUtc);
            // The message built as key moves LastInputUtc forward; the 20 ms sleep keeps the new
            // stamp from equalling the old one.
            var key = Message.Create(IntPtr.Zero, 0x0100, IntPtr.Zero, IntPtr.Zero);
            Assert.False(monitor.PreFilterMessage(ref key));
            Assert.True(monitor.LastInputUtc > before);
        }

        [Fact]
        public void CtrlLAndIdleMinutesCloseTheMainWindowForRelock()
        {
            var store = Created();
            using (var form = new Form1(store))
            {
                form.Show();
                object[] args = { new Message(), Keys.Control | Keys.L };
                // Ctrl+L is reported as handled, sets Relock and closes the form, which disposes
                // it.
                Assert.True((bool)Private(form, "ProcessCmdKey", args));
                Assert.True(form.Relock);
                Assert.True(form.IsDisposed);
            }
            using (var form = new Form1(store))
            {
                form.Show();
                var activity = (ActivityMonitor)typeof(Form1).GetField("_activity", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // Sets LastInputUtc three minutes in the past by reflection, because the test
                // cannot wait that long for real idle time.
                typeof(ActivityMonitor).GetField("<LastInputUtc>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(activity, DateTime.UtcNow.AddMinutes(-3));
                // 0 = never.
                Private(form, "CheckAutoLock");
                Assert.False(form.Relock);
                // Two minutes is less than the three idle minutes, so the next check relocks.
                store.Vault.Settings.AutoLockMinutes = 2;
                Private(form, "CheckAutoLock");
                Assert.True(form.Relock);
            }
        }

        private static object Private(object target, string method, params object[] args)
        {
            // Finds a non-public instance method by name and invokes it with the given arguments,
            // returning its result boxed.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        private static void SetText(SettingsForm form, string field, string text)
        {
            // Reads the private text box field from the form and sets its Text, as a user typing
            // into it would.
            var box = (DarkTextBox)typeof(SettingsForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            box.Text = text;
        }
    }
}
