using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SelnoNex.Core
{
    /// <summary>
    /// Persistence metadata stored in the clear in the vault file header.
    /// </summary>
    internal sealed class VaultHeader
    {
        /// <summary>
        /// Read and written without a password. ReadHeader checks it against a MAC keyed from the
        /// salt alone.
        /// </summary>
        public string VaultId { get; set; }
        public int Iterations { get; set; }
        public byte[] Salt { get; set; }
        public byte[] Iv { get; set; }
        public int FailedAttempts { get; set; }
        public int MaxFailedAttempts { get; set; }
        public bool WipeEnabled { get; set; }
    }

    /// <summary>
    /// Encrypted vault store.
    ///
    /// <para>The data key is derived from the master password over a random salt,
    /// combined with a random 256-bit seal kept in a separate file next to the vault.
    /// The IV and ciphertext are authenticated with an HMAC-SHA256 keyed from the data
    /// key and the salt, and the whole file is authenticated with a header MAC keyed
    /// from the salt. Tampered or truncated files fail instead of decrypting to garbage.</para>
    ///
    /// <para>Writes go through <c>tmp -> flush -> atomic replace</c>, with a
    /// parked backup in the fallback path so an interrupted save can be recovered.</para>
    /// </summary>
    internal sealed class VaultStore
    {
        /// <summary>
        /// Four ASCII bytes at the start of the vault file. ReadHeader rejects anything else.
        /// </summary>
        public const string Magic = "TLR1";
        public static readonly byte[] SealMagic = Encoding.ASCII.GetBytes("SEAL");

        private Vault _vault;
        private string _password;
        private byte[] _seal;
        private VaultHeader _header;

        /// <summary>
        /// The default data directory sits next to the executable.
        /// </summary>
        public VaultStore() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"))
        {
        }

        internal VaultStore(string dataDirectory)
        {
            DataDirectory = dataDirectory;

            // A previous process may have died between the backup move and the
            // tmp-file move, leaving a consistent vault parked under a .bak name.
            // Recover it here, before anything else looks at the file.
            RecoverInterruptedSave();
        }

        public string DataDirectory { get; private set; }
        public string VaultPath { get { return Path.Combine(DataDirectory, "vault.tlr"); } }
        public string SealPath { get { return Path.Combine(DataDirectory, "vault.seal"); } }
        // Only the vault file decides: a vault whose seal is missing must reach Unlock and its seal
        // message, not the first-run path that would create a new vault over it.
        public bool Exists { get { return File.Exists(VaultPath); } }
        public bool IsUnlocked { get { return _vault != null; } }
        public Vault Vault { get { return _vault; } }

        /// <summary>
        /// Header of the locked vault, readable without a password so the unlock
        /// screen can show how many attempts remain before a wipe.
        /// </summary>
        public VaultHeader LockedHeader { get; private set; }

        /// <summary>
        /// Move leftover tmp/bak generations back into place. Only acts when the live
        /// filename is missing, so a healthy vault is never rolled back,
        /// and stale .bak/.tmp files are cleaned once their canonical name is back.
        /// </summary>
        internal void RecoverInterruptedSave()
        {
            foreach (string p in new[] { VaultPath, SealPath })
            {
                try
                {
                    string tmp = p + ".tmp", bak = p + ".bak";
                    bool hasLive = File.Exists(p);
                    if (!hasLive)
                    {
                        if (File.Exists(tmp) && File.Exists(bak))
                        {
                            // Both a tmp and a .bak exist: the new generation was
                            // already written, so it takes the live name.
                            File.Move(tmp, p);
                        }
                        else if (File.Exists(bak))
                        {
                            // Only a .bak exists, so the previous generation is restored.
                            File.Move(bak, p);
                        }
                    }
                    // Cleanup runs only once the live name is present. A lone tmp with neither
                    // live file nor .bak is left untouched.
                    if (File.Exists(p))
                    {
                        if (File.Exists(bak)) File.Delete(bak);
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                }
                catch
                {
                    // Recovery is best effort; a genuinely unusable file surfaces
                    // later as Corrupt/SealMismatch instead of disappearing here.
                }
            }
        }

        /// <summary>
        /// Reads and verifies the vault header without a password.
        /// </summary>
        public void LoadLockedHeader()
        {
            // Cleared first, so any failure below leaves it null.
            LockedHeader = null;
            if (!File.Exists(VaultPath)) return;

            try
            {
                using (var fs = File.OpenRead(VaultPath))
                {
                    byte[] cipher, dataMac, headerMac;
                    LockedHeader = ReadHeader(fs, out cipher, out dataMac, out headerMac);
                }
            }
            catch
            {
                // Any parse or MAC failure leaves no header, so no remaining-attempts count can be
                // shown.
                LockedHeader = null;
            }
        }

        public void Create(string password, bool wipeEnabled, int maxAttempts)
        {
            Directory.CreateDirectory(DataDirectory);

            var vault = new Vault();
            vault.Settings.WipeOnFailedAttempts = wipeEnabled;
            // Fewer than 2 is raised to 2: 0 or 1 both store 2.
            vault.Settings.MaxFailedAttempts = Math.Max(2, maxAttempts);

            // Starter library so the feature is discoverable on first run.
            vault.Snippets.Add(new Snippet { Name = "Обновление", Command = "sudo apt update && sudo apt upgrade -y" });
            vault.Snippets.Add(new Snippet { Name = "Диск", Command = "df -h" });
            vault.Snippets.Add(new Snippet { Name = "Память", Command = "free -h" });
            vault.Snippets.Add(new Snippet { Name = "Процессы", Command = "htop" });

            // 32-byte seal, 16-byte salt and IV, 180000 derivation iterations.
            _seal = CryptoService.RandomBytes(32);
            _header = new VaultHeader
            {
                VaultId = vault.VaultId,
                Iterations = 180000,
                Salt = CryptoService.RandomBytes(16),
                Iv = CryptoService.RandomBytes(16),
                FailedAttempts = 0,
                MaxFailedAttempts = vault.Settings.MaxFailedAttempts,
                WipeEnabled = wipeEnabled
            };

            _vault = vault;
            _password = password;
            // Persist replaces any file already at VaultPath.
            Persist();
        }

        public UnlockResult Unlock(string password)
        {
            if (!Exists) return UnlockResult.Missing;

            byte[] cipher = null, dataMac = null;
            VaultHeader header;
            try
            {
                using (var fs = File.OpenRead(VaultPath))
                {
                    byte[] headerMac;
                    header = ReadHeader(fs, out cipher, out dataMac, out headerMac);
                }
            }
            catch
            {
                // An unreadable header is not counted as a failed attempt.
                return UnlockResult.Corrupt;
            }

            byte[] seal;
            try
            {
                seal = ReadSeal(header.VaultId);
            }
            catch
            {
                // Seal problems never increment the attempt counter.
                return UnlockResult.SealMismatch;
            }

            if (seal == null) return UnlockResult.SealMismatch;

            byte[] kek = null, dek = null;
            try
            {
                kek = CryptoService.DeriveKek(password, header.Salt, header.Iterations);
                dek = CryptoService.DeriveDek(kek, seal, header.VaultId);

                byte[] expectedMac = CryptoService.Hmac(MixMacKey(dek, header.Salt),
                    Concat(header.Iv, cipher));
                // A wrong password shows up here as a MAC mismatch, which counts as a failed
                // attempt.
                if (!CryptoService.FixedEquals(expectedMac, dataMac))
                {
                    return RegisterFailure(header);
                }

                byte[] plain;
                try
                {
                    plain = CryptoService.Decrypt(dek, header.Iv, cipher);
                }
                catch
                {
                    // The MAC should already have caught this, but never let a padding
                    // failure slip through to a partial deserialization.
                    return RegisterFailure(header);
                }

                string json = Encoding.UTF8.GetString(plain);
                // The prefix added by Persist must lead the decrypted text.
                if (!json.StartsWith("TORSANIA-VAULT|", StringComparison.Ordinal))
                {
                    return RegisterFailure(header);
                }
                json = json.Substring("TORSANIA-VAULT|".Length);

                var vault = JsonConvert.DeserializeObject<Vault>(json);
                // The vault inside must carry the same id as the header it was stored under.
                if (vault == null || vault.VaultId != header.VaultId)
                {
                    return RegisterFailure(header);
                }

                // On success the counter resets, and the decrypted settings replace the header's
                // copies.
                header.FailedAttempts = 0;
                header.WipeEnabled = vault.Settings.WipeOnFailedAttempts;
                header.MaxFailedAttempts = vault.Settings.MaxFailedAttempts;

                _header = header;
                _seal = seal;
                _vault = vault;
                _password = password;

                // Rewrites both files with a fresh IV and the reset counter.
                Persist();
                return UnlockResult.Ok;
            }
            finally
            {
                // Runs on every return path above, including failures.
                CryptoService.Clear(kek);
                CryptoService.Clear(dek);
            }
        }

        public void Save()
        {
            // Does nothing while locked.
            if (!IsUnlocked) return;
            _header.WipeEnabled = _vault.Settings.WipeOnFailedAttempts;
            _header.MaxFailedAttempts = Math.Max(2, _vault.Settings.MaxFailedAttempts);
            Persist();
        }

        public bool VerifyPassword(string password)
        {
            // Always false while locked or for a null candidate.
            if (_password == null || password == null) return false;
            var a = Encoding.UTF8.GetBytes(_password);
            var b = Encoding.UTF8.GetBytes(password);
            try { return CryptoService.FixedEquals(a, b); }
            finally
            {
                CryptoService.Clear(a);
                CryptoService.Clear(b);
            }
        }

        public void ChangePassword(string currentPassword, string newPassword)
        {
            if (!IsUnlocked) throw new InvalidOperationException("Vault is locked.");
            // Checked before any state changes.
            if (!VerifyPassword(currentPassword)) throw new InvalidOperationException("Текущий пароль неверен.");

            // Re-derive keys with a fresh salt; the seal is kept.
            _password = newPassword;
            _header.Salt = CryptoService.RandomBytes(16);
            _header.Iv = CryptoService.RandomBytes(16);
            _header.Iterations = 180000;
            Persist();
        }

        public void Lock()
        {
            // LockedHeader is left as it was.
            _vault = null;
            _password = null;
            // The seal bytes are zeroed before the reference is dropped.
            CryptoService.Clear(_seal);
            _seal = null;
            _header = null;
        }

        /// <summary>
        /// Destroy the seal and the vault file, then the other files in the data
        /// directory, and lock the store. The vault becomes undecryptable.
        /// </summary>
        public void DestroyAll()
        {
            CryptoService.SecureWipeFile(VaultPath);
            CryptoService.SecureWipeFile(SealPath);
            foreach (string f in Directory.Exists(DataDirectory)
                ? Directory.GetFiles(DataDirectory, "*.*", SearchOption.AllDirectories)
                : new string[0])
            {
                // Any file ending in .tlr or .seal, at any depth, is skipped by this loop.
                if (f.EndsWith(".tlr", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".seal", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                CryptoService.SecureWipeFile(f);
            }
            // Locks after wiping, so the store holds no key material afterwards.
            Lock();
        }

        /// <summary>Copy the vault (and seal) next to a user-chosen path.</summary>
        public string ExportBackup(string destinationPath)
        {
            if (!IsUnlocked) throw new InvalidOperationException("Vault is locked.");
            string dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            File.Copy(VaultPath, destinationPath, true);
            // The seal copy takes the destination's name with a .seal extension: backup.tlr gives
            // backup.seal. The returned value is that seal path.
            string sealCopy = Path.ChangeExtension(destinationPath, ".seal");
            File.Copy(SealPath, sealCopy, true);
            return sealCopy;
        }

        // ---------------------------------------------------------------- internals

        private UnlockResult RegisterFailure(VaultHeader header)
        {
            // With MaxFailedAttempts 5 and wiping on, the fifth consecutive failure wipes.
            header.FailedAttempts++;

            // Policy: when enabled, wiping triggers once attempts reach the threshold.
            bool threshold = header.WipeEnabled && header.FailedAttempts >= header.MaxFailedAttempts;

            try
            {
                // The new count is written before wiping or returning, so it persists across
                // restarts.
                RewriteAttempts(header);
            }
            catch
            {
                // Recording the counter is best effort; the wipe decision above stands.
            }

            if (threshold)
            {
                DestroyAll();
                return UnlockResult.Wiped;
            }

            // Lets the unlock screen show the updated count without rereading the file.
            LockedHeader = header;
            return UnlockResult.WrongPassword;
        }

        private void Persist()
        {
            Directory.CreateDirectory(DataDirectory);

            // Unlock checks this prefix after decrypting.
            string json = "TORSANIA-VAULT|" + JsonConvert.SerializeObject(_vault, Formatting.None);
            byte[] plain = Encoding.UTF8.GetBytes(json);

            // Every write gets a new IV, even when the key is unchanged.
            _header.Iv = CryptoService.RandomBytes(16);

            byte[] kek = null, dek = null;
            try
            {
                kek = CryptoService.DeriveKek(_password, _header.Salt, _header.Iterations);
                dek = CryptoService.DeriveDek(kek, _seal, _header.VaultId);

                byte[] cipher = CryptoService.Encrypt(dek, _header.Iv, plain);
                // Bind IV and ciphertext together so the IV is authenticated as well.
                byte[] mac = CryptoService.Hmac(MixMacKey(dek, _header.Salt),
                    Concat(_header.Iv, cipher));

                // The vault is written before the seal. After Create the seal bytes and vault id
                // do not change.
                WriteVaultFile(_header, cipher, mac);
                WriteSeal(_header.VaultId, _seal);
            }
            finally
            {
                CryptoService.Clear(kek);
                CryptoService.Clear(dek);
                CryptoService.Clear(plain);
            }
        }

        /// <summary>
        /// Durably replace the vault: build the complete record set, write it to a
        /// tmp file with a flush, and only then move it over the live filename.
        /// </summary>
        private void WriteVaultFile(VaultHeader header, byte[] cipher, byte[] dataMac)
        {
            byte[] file;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // Layout: magic, version 1, header fields, cipher length, cipher, 32-byte data
                // MAC. WriteDurable then appends the 32-byte header MAC.
                w.Write(Encoding.ASCII.GetBytes(Magic));
                w.Write((ushort)1);
                WriteHeaderBody(w, header);
                w.Write(cipher.Length);
                w.Write(cipher);
                w.Write(dataMac);
                w.Flush();
                // file does not yet include the header MAC that is appended after it.
                file = ms.ToArray();
            }

            // Header MAC over the entire preceding byte range, including the data MAC.
            byte[] headerMac = CryptoService.Hmac(CryptoService.HeaderMacKey(header.Salt), file);

            string tmp = VaultPath + ".tmp";
            WriteDurable(tmp, file, headerMac);
            AtomicReplace(tmp, VaultPath);
        }

        /// <summary>
        /// Rewrite only the attempt counters without re-encrypting the record set
        /// (the salt/IV/ciphertext and data MAC are unchanged).
        /// Rebuilds the whole file atomically rather than seeking into an open handle.
        /// </summary>
        private void RewriteAttempts(VaultHeader header)
        {
            byte[] cipher, dataMac, headerMac;
            using (var fs = File.OpenRead(VaultPath))
            {
                // ReadHeader verifies the header MAC and throws on mismatch. RegisterFailure
                // catches that.
                ReadHeader(fs, out cipher, out dataMac, out headerMac);
            }
            // fs disposed before the atomic swap so the replace can proceed.
            WriteVaultFile(header, cipher, dataMac);
        }

        /// <summary>
        /// Moves a written tmp file over the destination using File.Replace,
        /// with a manual .bak swap as fallback.
        /// </summary>
        internal static void AtomicReplace(string tmp, string dest)
        {
            // With no existing destination, a plain move is enough.
            if (!File.Exists(dest)) { File.Move(tmp, dest); return; }

            try
            {
                // No backup file is requested. true ignores metadata merge errors.
                File.Replace(tmp, dest, null, true);
                return;
            }
            catch (IOException)
            {
                // NTFS Replace can be flaky; fall through to the manual swap.
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }

            // A missing tmp means nothing is left to move.
            if (!File.Exists(tmp)) return;
            if (!File.Exists(dest)) { File.Move(tmp, dest); return; }
            string bak = dest + ".bak";
            // Move fails when the target exists, so an old .bak is removed first.
            if (File.Exists(bak)) File.Delete(bak);
            // A crash between these two moves leaves a .bak and a tmp with no live file.
            // RecoverInterruptedSave handles that case.
            File.Move(dest, bak);
            File.Move(tmp, dest);
            try
            {
                File.Delete(bak);
            }
            catch
            {
                // .bak cleanup is cosmetic; failing to remove it must not look like
                // a failed save once the real file has already been replaced.
            }
        }

        private void WriteSeal(string vaultId, byte[] seal)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(SealMagic);
                byte[] id = Encoding.UTF8.GetBytes(vaultId);
                // Layout: "SEAL", id length as ushort, id, seal length as one byte, seal, then the
                // 32-byte file MAC appended by WriteDurable.
                w.Write((ushort)id.Length);
                w.Write(id);
                w.Write((byte)seal.Length);
                w.Write(seal);
                w.Flush();
                bytes = ms.ToArray();
            }

            // Authenticate the whole seal file, not just a body prefix.
            byte[] fileMac = CryptoService.Hmac(CryptoService.HeaderMacKey(seal), bytes);

            string tmp = SealPath + ".tmp";
            WriteDurable(tmp, bytes, fileMac);
            AtomicReplace(tmp, SealPath);
        }

        private byte[] ReadSeal(string expectedVaultId)
        {
            if (!File.Exists(SealPath)) return null;
            byte[] bytes = File.ReadAllBytes(SealPath);
            // Any file WriteSeal produces with a 32-byte seal is at least 71 bytes.
            if (bytes.Length < 40) return null;

            using (var ms = new MemoryStream(bytes, false))
            using (var r = new BinaryReader(ms))
            {
                byte[] magic = r.ReadBytes(4);
                if (!CryptoService.FixedEquals(magic, SealMagic)) return null;

                ushort idLen = r.ReadUInt16();
                string storedId = Encoding.UTF8.GetString(r.ReadBytes(idLen));
                byte sealLen = r.ReadByte();
                byte[] seal = r.ReadBytes(sealLen);
                // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                // truncated file fails the comparison below.
                byte[] mac = r.ReadBytes(32);

                // MAC the exact body bytes as produced by WriteSeal.
                var fileLen = bytes.Length - 32;
                var fileBytes = new byte[fileLen];
                Buffer.BlockCopy(bytes, 0, fileBytes, 0, fileLen);

                byte[] key = CryptoService.HeaderMacKey(seal);
                byte[] expectedMac = CryptoService.Hmac(key, fileBytes);
                if (!CryptoService.FixedEquals(mac, expectedMac)) return null;

                // A seal carrying a different vault id than the vault file is invalid.
                if (!string.Equals(storedId, expectedVaultId, StringComparison.Ordinal)) return null;

                return seal;
            }
        }


        /// <summary>
        /// The MAC key is SHA-256 of dek followed by salt: a 32-byte key distinct from the
        /// encryption key.
        /// </summary>
        private static byte[] MixMacKey(byte[] dek, byte[] salt)
        {
            using (var sha = SHA256.Create())
            {
                byte[] combined = new byte[dek.Length + salt.Length];
                Buffer.BlockCopy(dek, 0, combined, 0, dek.Length);
                Buffer.BlockCopy(salt, 0, combined, dek.Length, salt.Length);
                return sha.ComputeHash(combined);
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var combined = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, combined, 0, a.Length);
            Buffer.BlockCopy(b, 0, combined, a.Length, b.Length);
            return combined;
        }

        /// <summary>
        /// FileMode.Create truncates a leftover tmp. WriteThrough plus Flush(true) pushes the bytes
        /// to disk before AtomicReplace renames them.
        /// </summary>
        private static void WriteDurable(string path, byte[] first, byte[] second)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                                           4096, FileOptions.WriteThrough))
            {
                fs.Write(first, 0, first.Length);
                fs.Write(second, 0, second.Length);
                fs.Flush(true); // flush buffers down to disk
            }
        }

        /// <summary>
        /// Field order must match ReadHeader exactly. Salt and IV lengths are single bytes, so each
        /// must be at most 255 bytes. A null VaultId is written as zero length.
        /// </summary>
        private static void WriteHeaderBody(BinaryWriter w, VaultHeader header)
        {
            byte[] id = Encoding.UTF8.GetBytes(header.VaultId ?? "");
            w.Write((ushort)id.Length);
            w.Write(id);
            w.Write(header.Iterations);
            w.Write((byte)header.Salt.Length);
            w.Write(header.Salt);
            w.Write((byte)header.Iv.Length);
            w.Write(header.Iv);
            w.Write(header.FailedAttempts);
            w.Write(header.MaxFailedAttempts);
            w.Write(header.WipeEnabled);
        }

        /// <summary>
        /// Parses the on-disk header written by <see cref="WriteVaultFile"/> and
        /// verifies its HMAC before returning. A short or mismatched header MAC is
        /// treated as corruption, never a silent best-effort read.
        /// </summary>
        private static VaultHeader ReadHeader(Stream fs, out byte[] cipher, out byte[] dataMac, out byte[] headerMac)
        {
            byte[] all = ReadAll(fs);
            if (all.Length < 32) throw new InvalidDataException("short");

            using (var ms = new MemoryStream(all, false))
            using (var r = new BinaryReader(ms, Encoding.UTF8))
            {
                byte[] magic = r.ReadBytes(4);
                if (Encoding.ASCII.GetString(magic) != Magic) throw new InvalidDataException("bad magic");
                // The version is read and not checked.
                r.ReadUInt16();

                var header = new VaultHeader();
                ushort idLen = r.ReadUInt16();
                header.VaultId = Encoding.UTF8.GetString(r.ReadBytes(idLen));
                header.Iterations = r.ReadInt32();
                header.Salt = r.ReadBytes(r.ReadByte());
                header.Iv = r.ReadBytes(r.ReadByte());

                header.FailedAttempts = r.ReadInt32();
                header.MaxFailedAttempts = r.ReadInt32();
                header.WipeEnabled = r.ReadBoolean();

                int cipherLen = r.ReadInt32();
                // Upper bound of 64 MiB (67,108,864 bytes) before allocating the ciphertext.
                if (cipherLen < 0 || cipherLen > 64 * 1024 * 1024) throw new InvalidDataException("cipher");
                cipher = r.ReadBytes(cipherLen);
                dataMac = r.ReadBytes(32);
                // Everything before this offset is covered by the header MAC, including the data
                // MAC.
                int bodyEnd = (int)ms.Position;
                headerMac = r.ReadBytes(32);

                var body = new byte[bodyEnd];
                Buffer.BlockCopy(all, 0, body, 0, bodyEnd);
                // Constant-time header MAC check; mismatch == corruption.
                if (!CryptoService.FixedEquals(CryptoService.Hmac(CryptoService.HeaderMacKey(header.Salt), body), headerMac))
                {
                    throw new InvalidDataException("header mac");
                }

                return header;
            }
        }

        private static byte[] ReadAll(Stream fs)
        {
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

}
