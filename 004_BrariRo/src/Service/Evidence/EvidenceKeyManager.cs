/*
 * Loads or creates the Ed25519 pair used to sign evidence, holds it in memory, and exposes its id,
 * public key and a hashed machine name. The constructor reads the key file under the common data
 * root and, on Windows, unprotects it with machine-scope DPAPI. Sixty-four bytes are split into
 * the public and private halves. Anything else leads to a new pair, which is written back and
 * recorded in a JSON keyring. If setup throws, the fields keep their defaults of empty arrays and
 * an empty id. Initialization and SignMessage share one lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrariRo.Shared.Evidence;
using BrariRo.Shared.Sanitization;

namespace BrariRo.Service.Evidence;

/// <summary>
/// One record of keyring.json; the attributes fix the camelCase property names used both when
/// writing and when reading.
/// </summary>
public sealed class KeyringEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("keyId")]
    public string KeyId { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("publicKeyHex")]
    public string PublicKeyHex { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("createdUtc")]
    public string CreatedUtc { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "ED25519";

    [System.Text.Json.Serialization.JsonPropertyName("machineHash")]
    public string MachineHash { get; set; } = "";
}

/// <summary>
/// Holds one Ed25519 pair for evidence signing, stored encrypted with machine scope, so any account
/// on the same machine can unprotect it. Where DPAPI does not exist (off Windows) the pair is kept
/// in a file that only its owner can read.
/// </summary>
public sealed class EvidenceKeyManager
{
    private readonly string _keysDir;
    private readonly string _privateKeyPath;
    private readonly string _keyringPath;
    private readonly object _lock = new();

    private byte[] _publicKey = Array.Empty<byte>();
    private byte[] _privateKey = Array.Empty<byte>();
    private string _keyId = "";
    private string _machineHash = "";

    public string KeyId => _keyId;
    /// <summary>
    /// Upper-case hex of the 32-byte public key, or empty if no key was loaded.
    /// </summary>
    public string PublicKeyHex => Convert.ToHexString(_publicKey);
    public string MachineHash => _machineHash;

    public EvidenceKeyManager()
    {
        _keysDir = Path.Combine(
            ServicePaths.CommonDataRoot,
            "BrariRo", "keys");
        _privateKeyPath = Path.Combine(_keysDir, "evidence_signing.key");
        _keyringPath = Path.Combine(_keysDir, "keyring.json");

        // Compute pseudonymized machine identity hash
        _machineHash = PiiSanitizer.HashMachineIdentifier(Environment.MachineName, "brariro-evidence");

        // Key setup runs synchronously during construction, so building this object reads and may
        // write files.
        InitializeKeys();
    }

    private void InitializeKeys()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_keysDir);

                if (File.Exists(_privateKeyPath))
                {
                    // Starts empty, so a read or unprotect failure leaves length 0 and leads to
                    // generation.
                    var storedKeyBytes = Array.Empty<byte>();
                    try
                    {
                        var encryptedBytes = File.ReadAllBytes(_privateKeyPath);
                        // Off Windows the file bytes are used as they are, matching the raw write
                        // below.
                        storedKeyBytes = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine) : encryptedBytes;
                    }
                    catch (Exception) { }
                    
                    // The stored blob is the 32-byte public key followed by the 32-byte private
                    // key; any other length, or a file that cannot be read or unprotected, falls
                    // through and a new pair replaces the file.
                    if (storedKeyBytes.Length == 64)
                    {
                        _publicKey = new byte[32];
                        _privateKey = new byte[32];
                        Array.Copy(storedKeyBytes, 0, _publicKey, 0, 32);
                        Array.Copy(storedKeyBytes, 32, _privateKey, 0, 32);
                        
                        // The id is "LW-KEY-" plus the first 8 hex digits, that is, the first 4
                        // bytes of the public key.
                        _keyId = "LW-KEY-" + Convert.ToHexString(_publicKey)[..8];
                        return;
                    }
                }

                // Generate new pair
                var (pubKey, privKey) = Ed25519Signer.GenerateKeyPair();
                _publicKey = pubKey;
                _privateKey = privKey;
                _keyId = "LW-KEY-" + Convert.ToHexString(pubKey)[..8];

                // The public key goes first and then the private key, the layout the load path
                // splits at offset 32.
                var rawKeyBytes = new byte[64];
                Array.Copy(pubKey, 0, rawKeyBytes, 0, 32);
                Array.Copy(privKey, 0, rawKeyBytes, 32, 32);

                var protectedBytes = OperatingSystem.IsWindows() ? ProtectedData.Protect(rawKeyBytes, null, DataProtectionScope.LocalMachine) : rawKeyBytes;
                File.WriteAllBytes(_privateKeyPath, protectedBytes);
                // Off Windows the raw pair file is limited to owner read and write.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_privateKeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

                // Update keyring
                UpdateKeyring();
            }
            catch (Exception)
            {
            }
        }
    }

    private void UpdateKeyring()
    {
        try
        {
            List<KeyringEntry> keyring = new();
            if (File.Exists(_keyringPath))
            {
                try
                {
                    var json = File.ReadAllText(_keyringPath);
                    keyring = JsonSerializer.Deserialize<List<KeyringEntry>>(json) ?? new();
                }
                catch { }
            }

            // An id already present is not added again. A keyring that cannot be read or parsed
            // starts over as an empty list, and the write then replaces the file with only the new
            // entry.
            if (!keyring.Any(k => k.KeyId == _keyId))
            {
                keyring.Add(new KeyringEntry
                {
                    KeyId = _keyId,
                    PublicKeyHex = Convert.ToHexString(_publicKey),
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                    Algorithm = "ED25519",
                    MachineHash = _machineHash
                });

                var json = JsonSerializer.Serialize(keyring, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_keyringPath, json);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Signs with the pair currently loaded, under the same lock as initialization, and returns the
    /// signature as base64url text.
    /// </summary>
    public string SignMessage(byte[] messageBytes)
    {
        lock (_lock)
        {
            var signature = Ed25519Signer.Sign(_privateKey, _publicKey, messageBytes);
            return Failsafe.Licensing.Verify.Ed25519Core.Base64UrlEncode(signature);
        }
    }
}
