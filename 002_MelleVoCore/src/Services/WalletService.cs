using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelleVo.Core.Models;
using MelleVo.Core.Security;

namespace MelleVo.Core.Services;

/// <summary>Outcome of a restore or an import.</summary>
public class RestoreResult
{
    public bool Success { get; set; }
    public string? Address { get; set; }
    public string? Error { get; set; }
}

/// <summary>A wallet just made: what the user must back up.</summary>
public class CreatedWallet
{
    public string Address { get; set; } = "";
    public string Mnemonic { get; set; } = "";
    public string[] Words => Mnemonic.Split(' ');
    public string KyberPrivateKeyHex { get; set; } = "";
}

/// <summary>
/// Keeps up to five wallets, one a file in the wallet data folder (QuantumArk.dat, Eclipse.dat,
/// Entanglement.dat, celestial.dat, silence.dat). The name, address and public keys of each are
/// readable while locked; its recovery phrase and Kyber768 private key are sealed with the
/// wallet password (PassphraseCipher). Unlocking puts the keys in memory until ClearCachedKeys.
/// </summary>
public class WalletService
{
    private static readonly Lazy<WalletService> _instance = new(() => new WalletService());
    public static WalletService Instance => _instance.Value;

    public const int MaxWallets = 5;
    public static readonly IReadOnlyList<string> WalletFileNames =
        ["QuantumArk.dat", "Eclipse.dat", "Entanglement.dat", "celestial.dat", "silence.dat"];

    /// <summary>Wrong passwords allowed before the unlock waits out <see cref="PasswordLockout"/>.</summary>
    public const int MaxPasswordAttempts = 5;
    public static readonly TimeSpan PasswordLockout = TimeSpan.FromMinutes(5);

    /// <summary>IXLAZA burned (daemon flame score) from which the Oracle asks for no burn.</summary>
    public const ulong OracleBypassFlameScore = 50;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _sync = new();
    private readonly List<Wallet> _wallets = new();
    private readonly Dictionary<string, WalletKeys> _keys = new();
    private string? _sessionPassword;
    private bool _loaded;

    public WalletService()
    {
    }

    /// <summary>Raised with the new address when the selected wallet changes.</summary>
    public event Action<string>? OnAddressChanged;

    /// <summary>The wallets in slot order (a copy of the list; the items are the live ones).</summary>
    public IReadOnlyList<Wallet> Wallets
    {
        get
        {
            EnsureLoaded();
            lock (_sync) return _wallets.ToList();
        }
    }

    /// <summary>The selected wallet's address, or the first wallet's.</summary>
    public string? CurrentAddress => GetSelectedAddress() ?? Wallets.FirstOrDefault()?.Address;

    /// <summary>True once a flag set by the faith proof (SetBlockchainChosen) is on.</summary>
    public bool IsBlockchainChosen => LoadState().BlockchainChosen;

    private static string WalletFolder => CrossPlatformFileSystemService.Instance.GetWalletDataPath();
    private static string StatePath => Path.Combine(WalletFolder, "wallet_state.json");

    #region Loading and saving

    /// <summary>Loads the wallet files (once); with a password, also unlocks each wallet it opens.</summary>
    public async Task InitializeAsync(string? password = null)
    {
        EnsureLoaded();
        if (password == null)
            return;
        foreach (var wallet in Wallets)
            await UnlockWalletAsync(wallet.Id, password, false);
    }

    /// <summary>True when a wallet file exists, loaded or not.</summary>
    public bool HasAnyWallet()
    {
        lock (_sync)
        {
            if (_wallets.Count > 0) return true;
        }
        return WalletFileNames.Any(name => File.Exists(Path.Combine(WalletFolder, name)));
    }

    /// <summary>Writes every wallet's public part (name, privacy, view key) back to its file.</summary>
    public async Task SaveWalletsAsync()
    {
        foreach (var wallet in Wallets)
        {
            var file = await ReadFileAsync(wallet.Id);
            if (file == null) continue;
            file.Wallet = wallet;
            await WriteFileAsync(wallet.Id, file);
        }
    }

    /// <summary>Deletes every wallet file and forgets the wallets, their keys and the selection.</summary>
    public Task EraseAllWalletsAsync()
    {
        lock (_sync)
        {
            foreach (var name in WalletFileNames)
            {
                var path = Path.Combine(WalletFolder, name);
                if (File.Exists(path)) File.Delete(path);
            }
            _wallets.Clear();
            _loaded = true;
        }
        ClearCachedKeys();
        SettingsService.Instance.Settings.SelectedAddress = null;
        SettingsService.Instance.SaveSettings();
        LogService.Instance.LogInfo("WALLET", "All wallets erased");
        return Task.CompletedTask;
    }

    private void EnsureLoaded()
    {
        lock (_sync)
        {
            if (_loaded) return;
            for (int slot = 0; slot < MaxWallets; slot++)
            {
                var path = Path.Combine(WalletFolder, WalletFileNames[slot]);
                if (!File.Exists(path)) continue;
                try
                {
                    var file = JsonSerializer.Deserialize<WalletFile>(File.ReadAllText(path));
                    if (file?.Wallet == null) continue;
                    file.Wallet.Id = slot;
                    _wallets.Add(file.Wallet);
                }
                catch (Exception ex)
                {
                    LogService.Instance.LogError("WALLET", $"Wallet file {WalletFileNames[slot]} unreadable", ex);
                }
            }
            _loaded = true;
        }
    }

    private static async Task<WalletFile?> ReadFileAsync(int slot)
    {
        var path = Path.Combine(WalletFolder, WalletFileNames[slot]);
        if (!File.Exists(path)) return null;
        var file = JsonSerializer.Deserialize<WalletFile>(await File.ReadAllTextAsync(path));
        if (file?.Wallet != null) file.Wallet.Id = slot;
        return file;
    }

    private static async Task WriteFileAsync(int slot, WalletFile file)
    {
        var path = Path.Combine(WalletFolder, WalletFileNames[slot]);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(file, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    private static WalletSecrets? OpenSecrets(WalletFile file, string password)
    {
        var plain = PassphraseCipher.Decrypt(Convert.FromBase64String(file.Secrets), password);
        if (plain == null) return null;
        try
        {
            return JsonSerializer.Deserialize<WalletSecrets>(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static string SealSecrets(WalletSecrets secrets, string password) =>
        Convert.ToBase64String(PassphraseCipher.Encrypt(JsonSerializer.SerializeToUtf8Bytes(secrets), password));

    #endregion

    #region Create, restore, import

    /// <summary>
    /// Makes a wallet with a new 25-word phrase and stores it in the next free slot. The password
    /// may be left out once a wallet is unlocked (a further address from the Receive page): the
    /// new wallet then takes the unlocked one's password.
    /// </summary>
    public async Task<CreatedWallet> CreateWalletAsync(string name, string? password = null, bool privacyEnabled = false)
    {
        password ??= _sessionPassword ?? throw new InvalidOperationException("Unlock the wallet before adding an address.");
        var mnemonic = BIP39Service.GenerateMnemonic();
        var keys = await Task.Run(() => WalletKeys.FromMnemonic(mnemonic));
        await AddWalletAsync(name, keys, mnemonic, password, privacyEnabled);
        return new CreatedWallet { Address = keys.Address, Mnemonic = mnemonic, KyberPrivateKeyHex = keys.KyberPrivateKeyHex };
    }

    /// <summary>
    /// Restores a wallet from its 25-word phrase, under the seed-recovery guard's limits.
    /// Throws InvalidOperationException ("... already exists") for a wallet already held.
    /// </summary>
    public async Task<RestoreResult?> RestoreWalletAsync(string walletName, string mnemonic, string password)
    {
        if (!SeedRecoveryGuard.TryBeginAttempt(out var retryAfter))
            return Failed($"Too many recovery attempts. Try again in {SeedRecoveryGuard.Describe(retryAfter)}.");
        if (!BIP39Service.ValidateMnemonic(mnemonic))
            return Failed("Invalid recovery phrase: it must be 25 valid words with a matching checksum.");
        if (!SeedRecoveryGuard.TryRecover(mnemonic, out var wait, out _))
            return Failed($"Too many different recovery phrases tried. Try again in {SeedRecoveryGuard.Describe(wait)}.");

        var keys = await Task.Run(() => WalletKeys.FromMnemonic(mnemonic));
        return await AddWalletAsync(walletName, keys, mnemonic, password, false);
    }

    /// <summary>
    /// Imports a wallet from its Kyber768 private key (4800 hex). From a USB control file
    /// (ImportedWalletData) pass its Address, and its SeedPhrase when it has one: both must match
    /// the key. Throws InvalidOperationException ("... already exists") for a wallet already held.
    /// </summary>
    public async Task<RestoreResult?> ImportWalletAsync(string walletName, string kyberPrivateKeyHex, string password,
        string? expectedAddress = null, string? seedPhrase = null)
    {
        WalletKeys keys;
        try
        {
            keys = await Task.Run(() => WalletKeys.FromKyberPrivateKeyHex(kyberPrivateKeyHex));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return Failed("Invalid Kyber768 private key: " + ex.Message);
        }
        if (!string.IsNullOrEmpty(expectedAddress) && expectedAddress != keys.Address)
            return Failed("The file's address does not belong to its private key.");
        if (!string.IsNullOrEmpty(seedPhrase)
            && (!BIP39Service.ValidateMnemonic(seedPhrase) || WalletKeys.FromMnemonic(seedPhrase).Address != keys.Address))
            return Failed("The file's recovery phrase does not belong to its private key.");
        return await AddWalletAsync(walletName, keys, string.IsNullOrEmpty(seedPhrase) ? null : seedPhrase, password, false);
    }

    private async Task<RestoreResult> AddWalletAsync(string name, WalletKeys keys, string? mnemonic, string password, bool privacyEnabled)
    {
        EnsureLoaded();
        Wallet wallet;
        lock (_sync)
        {
            if (_wallets.Any(w => w.Address == keys.Address))
                throw new InvalidOperationException($"Wallet {keys.Address} already exists.");
            var used = _wallets.Select(w => w.Id).ToHashSet();
            int slot = Enumerable.Range(0, MaxWallets).FirstOrDefault(i => !used.Contains(i), -1);
            if (slot < 0)
                throw new InvalidOperationException($"All {MaxWallets} wallet slots are in use.");
            wallet = new Wallet
            {
                Id = slot,
                Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(WalletFileNames[slot]) : name.Trim(),
                Address = keys.Address,
                IsPrivacyEnabled = privacyEnabled,
                PublicKeyHex = keys.KyberPublicKeyHex,
                SphincsPublicKeyHex = keys.SphincsPublicKeyHex,
                CreatedAt = DateTime.UtcNow
            };
            _wallets.Add(wallet);
            _wallets.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        try
        {
            var secrets = new WalletSecrets { SeedPhrase = mnemonic, KyberPrivateKeyHex = keys.KyberPrivateKeyHex };
            var sealedSecrets = await Task.Run(() => SealSecrets(secrets, password));
            await WriteFileAsync(wallet.Id, new WalletFile { Wallet = wallet, Secrets = sealedSecrets });
        }
        catch
        {
            lock (_sync) _wallets.Remove(wallet);
            throw;
        }

        lock (_sync)
        {
            _keys[keys.Address] = keys;
            _sessionPassword = password;
        }
        if (GetSelectedAddress() == null)
            SetSelectedAddress(keys.Address);
        LogService.Instance.LogInfo("WALLET", $"Wallet {wallet.Name} stored in {WalletFileNames[wallet.Id]}");
        return new RestoreResult { Success = true, Address = keys.Address };
    }

    private static RestoreResult Failed(string error) => new() { Success = false, Error = error };

    /// <summary>Takes back the privacy mode the daemon holds for a restored address.</summary>
    public async Task RestorePrivacyFromDaemonAsync(RestoreResult result)
    {
        if (result is not { Success: true, Address: not null }) return;
        try
        {
            var status = await DaemonHttpService.Instance.GetPrivacyStatusAsync(result.Address);
            var wallet = Wallets.FirstOrDefault(w => w.Address == result.Address);
            if (status == null || wallet == null || !status.Enabled) return;
            wallet.IsPrivacyEnabled = true;
            wallet.ViewKeyHash = status.ViewKeyHash;
            await SaveWalletsAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("WALLET", $"Privacy state not restored from the daemon: {ex.Message}");
        }
    }

    #endregion

    #region Selection

    public string? GetSelectedAddress()
    {
        var selected = SettingsService.Instance.Settings.SelectedAddress;
        return !string.IsNullOrEmpty(selected) && Wallets.Any(w => w.Address == selected) ? selected : null;
    }

    public void SetSelectedAddress(string address)
    {
        if (SettingsService.Instance.Settings.SelectedAddress == address) return;
        SettingsService.Instance.Settings.SelectedAddress = address;
        SettingsService.Instance.SaveSettings();
        OnAddressChanged?.Invoke(address);
    }

    #endregion

    #region Passwords and keys

    /// <summary>Opens wallet <paramref name="index"/> with the password and keeps its keys in memory.</summary>
    public async Task<bool> UnlockWalletAsync(int index, string password, bool registerWithDaemon)
    {
        var wallets = Wallets;
        if (index < 0 || index >= wallets.Count || GetRemainingPasswordAttempts() <= 0)
            return false;
        var wallet = wallets[index];
        var file = await ReadFileAsync(wallet.Id);
        var secrets = file == null ? null : await Task.Run(() => OpenSecrets(file, password));
        if (secrets == null)
            return false;

        var keys = await Task.Run(() => WalletKeys.FromKyberPrivateKeyHex(secrets.KyberPrivateKeyHex));
        if (keys.Address != wallet.Address)
        {
            LogService.Instance.LogError("WALLET", $"{WalletFileNames[wallet.Id]}: the key does not give the stored address");
            return false;
        }
        lock (_sync)
        {
            _keys[keys.Address] = keys;
            _sessionPassword = password;
        }
        UpdateState(s => { s.FailedPasswordAttempts = 0; s.LockedUntilUtc = null; });
        if (registerWithDaemon)
            await EnsureWalletRegisteredAsync(wallet.Address);
        return true;
    }

    /// <summary>Checks the password against the selected wallet, without unlocking anything.</summary>
    public async Task<bool> VerifyPasswordAsync(string password)
    {
        var wallet = Wallets.FirstOrDefault(w => w.Address == CurrentAddress);
        var file = wallet == null ? null : await ReadFileAsync(wallet.Id);
        return file != null && await Task.Run(() => OpenSecrets(file, password)) != null;
    }

    /// <summary>Re-seals every wallet that the current password opens under the new one.</summary>
    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        if (!await VerifyPasswordAsync(currentPassword))
            return false;
        foreach (var wallet in Wallets)
        {
            var file = await ReadFileAsync(wallet.Id);
            var secrets = file == null ? null : OpenSecrets(file, currentPassword);
            if (secrets == null) continue;
            file!.Secrets = SealSecrets(secrets, newPassword);
            await WriteFileAsync(wallet.Id, file);
        }
        lock (_sync)
        {
            if (_sessionPassword == currentPassword) _sessionPassword = newPassword;
        }
        LogService.Instance.LogInfo("WALLET", "Wallet password changed");
        return true;
    }

    public void RecordFailedPasswordAttempt()
    {
        UpdateState(s =>
        {
            if (s.LockedUntilUtc > DateTime.UtcNow) return;
            s.FailedPasswordAttempts++;
            if (s.FailedPasswordAttempts >= MaxPasswordAttempts)
                s.LockedUntilUtc = DateTime.UtcNow + PasswordLockout;
        });
    }

    /// <summary>Wrong passwords left before the lockout; 0 while it lasts.</summary>
    public int GetRemainingPasswordAttempts()
    {
        var state = LoadState();
        if (state.LockedUntilUtc > DateTime.UtcNow) return 0;
        if (state.LockedUntilUtc != null)
        {
            UpdateState(s => { s.FailedPasswordAttempts = 0; s.LockedUntilUtc = null; });
            return MaxPasswordAttempts;
        }
        return Math.Max(0, MaxPasswordAttempts - state.FailedPasswordAttempts);
    }

    /// <summary>Drops every decrypted key and the session password (the wallet locks).</summary>
    public void ClearCachedKeys()
    {
        lock (_sync)
        {
            foreach (var keys in _keys.Values)
                CryptographicOperations.ZeroMemory(keys.KyberPrivateKey);
            _keys.Clear();
            _sessionPassword = null;
        }
    }

    /// <summary>(Kyber private key hex, recovery phrase) of wallet <paramref name="walletIndex"/>; (null, null) for a wrong password.</summary>
    public async Task<(string? privateKey, string? seedPhrase)> GetPrivateKeysAsync(int walletIndex, string password)
    {
        var wallets = Wallets;
        if (walletIndex < 0 || walletIndex >= wallets.Count) return (null, null);
        var file = await ReadFileAsync(wallets[walletIndex].Id);
        var secrets = file == null ? null : await Task.Run(() => OpenSecrets(file, password));
        return (secrets?.KyberPrivateKeyHex, secrets?.SeedPhrase);
    }

    /// <summary>The recovery phrase of wallet <paramref name="walletIndex"/>, or null.</summary>
    public async Task<string?> GetSeedPhraseAsync(string password, int walletIndex) =>
        (await GetPrivateKeysAsync(walletIndex, password)).seedPhrase;

    /// <summary>The Kyber768 private key (hex) of an address of the unlocked session, or null while locked.</summary>
    public async Task<string?> GetDecryptedPrivateKeyAsync(string address)
    {
        await EnsureSphincsKeyAsync(address);
        lock (_sync) return _keys.TryGetValue(address, out var keys) ? keys.KyberPrivateKeyHex : null;
    }

    /// <summary>The SPHINCS+ public key (hex) of the address, or of the current wallet.</summary>
    public string? GetSphincsPublicKey(string? address = null)
    {
        address ??= CurrentAddress;
        return Wallets.FirstOrDefault(w => w.Address == address)?.SphincsPublicKeyHex;
    }

    /// <summary>
    /// Makes sure the address's signing key is in memory, opening its file with the unlocked
    /// session's password when needed. While locked the key stays absent and signing fails.
    /// </summary>
    public async Task EnsureSphincsKeyAsync(string address)
    {
        string? password;
        lock (_sync)
        {
            if (_keys.ContainsKey(address)) return;
            password = _sessionPassword;
        }
        var wallet = Wallets.FirstOrDefault(w => w.Address == address);
        if (wallet == null || password == null) return;
        var file = await ReadFileAsync(wallet.Id);
        var secrets = file == null ? null : await Task.Run(() => OpenSecrets(file, password));
        if (secrets == null)
        {
            LogService.Instance.LogWarning("WALLET", $"{wallet.Name} does not open with the session password");
            return;
        }
        var keys = await Task.Run(() => WalletKeys.FromKyberPrivateKeyHex(secrets.KyberPrivateKeyHex));
        lock (_sync) _keys[address] = keys;
    }

    /// <summary>
    /// Signs a payload with the address's SPHINCS+ key: (Base64 signature, runes of its
    /// SHA-256). Both are empty when the key is not in memory.
    /// </summary>
    public (string signature, string runes) SignTxWithRunes(byte[] payload, string address)
    {
        WalletKeys? keys;
        lock (_sync) _keys.TryGetValue(address ?? "", out keys);
        if (keys == null)
            return ("", "");
        var signature = keys.Sign(payload);
        return (signature, WalletKeys.RunesOf(Convert.FromBase64String(signature)));
    }

    #endregion

    #region Daemon

    /// <summary>Registers the address's SPHINCS+ public key with the daemon, which checks sends against it.</summary>
    public async Task EnsureWalletRegisteredAsync(string address)
    {
        var publicKey = GetSphincsPublicKey(address);
        if (string.IsNullOrEmpty(publicKey)) return;
        if (!await DaemonHttpService.Instance.RegisterWalletAsync(address, publicKey))
            LogService.Instance.LogWarning("WALLET", $"The daemon did not register {address}");
    }

    /// <summary>Balance of the current wallet from the daemon.</summary>
    public Task<decimal> GetBalanceAsync() =>
        CurrentAddress is { } address ? GetBalanceAsync(address) : Task.FromResult(0m);

    /// <summary>Balance of an address from the daemon (throws when the daemon can't be reached).</summary>
    public async Task<decimal> GetBalanceAsync(string address)
    {
        var (balance, _) = await DaemonHttpService.Instance.GetBalanceAsync(address);
        var wallet = Wallets.FirstOrDefault(w => w.Address == address);
        if (wallet != null) wallet.Balance = balance;
        return balance;
    }

    /// <summary>IXLAZA the address (or the current wallet) has burned, per the daemon; 0 when it can't say.</summary>
    public async Task<ulong> GetDaemonFlameScoreAsync(string? address = null)
    {
        address ??= CurrentAddress;
        if (string.IsNullOrEmpty(address)) return 0;
        try
        {
            return await DaemonHttpService.Instance.GetFlameScoreAsync(address);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("WALLET", $"Flame score unavailable: {ex.Message}");
            return 0;
        }
    }

    public void SetBlockchainChosen(bool chosen) => UpdateState(s => s.BlockchainChosen = chosen);

    #endregion

    #region Oracle counters

    public int GetOraclePromptCount() => LoadState().OraclePromptCount;

    public void IncrementOraclePromptCount() => UpdateState(s => s.OraclePromptCount++);

    public void ResetOraclePromptCount() => UpdateState(s => s.OraclePromptCount = 0);

    /// <summary>UTC time of the last Oracle burn, or DateTime.MinValue.</summary>
    public DateTime GetLastOracleBurnTime() => LoadState().LastOracleBurnUtc ?? DateTime.MinValue;

    /// <summary>UTC time the Oracle burn was declined, or DateTime.MinValue.</summary>
    public DateTime GetOracleDeclineTime() => LoadState().OracleDeclineUtc ?? DateTime.MinValue;

    public void ClearOracleDeclineTime() => UpdateState(s => s.OracleDeclineUtc = null);

    /// <summary>A paid Oracle burn: 24 hours of prompts, the count starts over.</summary>
    public void RecordOracleBurn() => UpdateState(s =>
    {
        s.LastOracleBurnUtc = DateTime.UtcNow;
        s.OraclePromptCount = 0;
        s.OracleDeclineUtc = null;
    });

    /// <summary>The user declined the Oracle burn now.</summary>
    public void RecordOracleDecline() => UpdateState(s => s.OracleDeclineUtc = DateTime.UtcNow);

    /// <summary>True when the current wallet's flame score reaches <see cref="OracleBypassFlameScore"/>.</summary>
    public async Task<bool> ShouldBypassOracleBurnAsync() =>
        await GetDaemonFlameScoreAsync() >= OracleBypassFlameScore;

    #endregion

    #region State file

    private WalletState LoadState()
    {
        lock (_sync)
        {
            try
            {
                if (File.Exists(StatePath))
                    return JsonSerializer.Deserialize<WalletState>(File.ReadAllText(StatePath)) ?? new WalletState();
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("WALLET", "wallet_state.json unreadable", ex);
            }
            return new WalletState();
        }
    }

    private void UpdateState(Action<WalletState> change)
    {
        lock (_sync)
        {
            var state = LoadState();
            change(state);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOptions));
        }
    }

    /// <summary>One wallet file: the public wallet and its sealed secrets (Base64 PassphraseCipher blob).</summary>
    private sealed class WalletFile
    {
        public int Version { get; set; } = 1;
        public Wallet Wallet { get; set; } = new();
        public string Secrets { get; set; } = "";
    }

    private sealed class WalletSecrets
    {
        public string? SeedPhrase { get; set; }
        public string KyberPrivateKeyHex { get; set; } = "";
    }

    /// <summary>wallet_state.json: the unlock limit, the faith-proof flag and the Oracle counters.</summary>
    private sealed class WalletState
    {
        public int FailedPasswordAttempts { get; set; }
        public DateTime? LockedUntilUtc { get; set; }
        public bool BlockchainChosen { get; set; }
        public int OraclePromptCount { get; set; }
        public DateTime? LastOracleBurnUtc { get; set; }
        public DateTime? OracleDeclineUtc { get; set; }
    }

    #endregion
}
