using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SelnoNex.Core
{
    /// <summary>
    /// Everything the vault file holds. Serialised as one JSON document by VaultStore; new
    /// vaults get a fresh VaultId that the header and the seal must both carry.
    /// </summary>
    internal sealed class Vault
    {
        public string VaultId { get; set; } = Guid.NewGuid().ToString("N");
        public AppSettings Settings { get; set; } = new AppSettings();
        public List<SshHost> Hosts { get; set; } = new List<SshHost>();
        public List<StoredKey> Keys { get; set; } = new List<StoredKey>();
        public List<Snippet> Snippets { get; set; } = new List<Snippet>();

        /// <summary>Null for a null id or an id no stored key has.</summary>
        public StoredKey FindKey(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Keys.FirstOrDefault(k => k.Id == id);
        }
    }

    /// <summary>
    /// Defaults match the fallbacks in SettingsForm.Save and TerminalControl.
    /// </summary>
    internal sealed class AppSettings
    {
        public bool WipeOnFailedAttempts { get; set; }
        public int MaxFailedAttempts { get; set; } = 5;
        public bool AutoConnectOnStart { get; set; } = true;
        public int KeepAliveSeconds { get; set; } = 30;
        /// <summary>Null means the terminal's own default (Consolas).</summary>
        public string FontName { get; set; }
        public int FontSize { get; set; } = 11;
        public string TerminalTheme { get; set; } = "calvivio";
        public bool CopyOnSelect { get; set; }
        public bool CopyRightClick { get; set; } = true;
        public bool CopyCtrlShift { get; set; } = true;
        public bool CopyCtrlC { get; set; }
        /// <summary>0 = never.</summary>
        public int AutoLockMinutes { get; set; }
    }

    internal sealed class Snippet
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Command { get; set; }
        public bool SendEnter { get; set; } = true;

        public Snippet Copy() { return (Snippet)MemberwiseClone(); }

        /// <summary>What the toolbar combo shows.</summary>
        public override string ToString() { return Name ?? ""; }
    }

    internal enum AuthKind
    {
        Password,
        PrivateKey,
        /// <summary>The key first; its password when the key can't be opened.</summary>
        KeyThenPassword
    }

    internal sealed class SshHost
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; } = 22;
        public string Username { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        /// <summary>Html colour of the card's accent bar, for example "#7C5CFF".</summary>
        public string Color { get; set; }
        public bool AutoConnect { get; set; }
        public string KeyId { get; set; }
        public AuthKind Auth { get; set; }
        public DateTime? LastConnectedUtc { get; set; }

        [JsonIgnore]
        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(Name) ? Username + "@" + Address : Name; }
        }

        /// <summary>A copy with every setting and its own Id.</summary>
        public SshHost Clone()
        {
            var copy = (SshHost)MemberwiseClone();
            copy.Id = Guid.NewGuid().ToString("N");
            return copy;
        }
    }

    internal sealed class StoredKey
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string PrivatePem { get; set; }
        /// <summary>Kept once the user has given it, so later connects don't ask again.</summary>
        public string Passphrase { get; set; }
        public string PublicOpenSsh { get; set; }

        [JsonIgnore]
        public bool HasPassphrase { get { return !string.IsNullOrEmpty(Passphrase); } }
    }

    internal enum UnlockResult
    {
        Ok,
        Missing,
        Corrupt,
        SealMismatch,
        WrongPassword,
        Wiped
    }
}
