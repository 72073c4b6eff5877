/*
 * Protects a repository recovery key with a PIN. IssueFor asks the repository for a new recovery
 * key and its envelope, then Create derives an AES-GCM key from the trimmed PIN with PBKDF2-SHA512
 * over a fresh 32-byte salt and stores nonce, ciphertext and tag as one base64 string in Wrapped.
 * Unlock reverses this using the salt, KDF name and iteration count stored in the record itself.
 * Save and TryRead move the record as indented JSON under the fixed FileName. A wrong PIN, an
 * incomplete record or a missing or unreadable file gives null rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Záchranný soubor: obsahuje klíč pro obnovu repozitáře zašifrovaný klíčem odvozeným z PINu.
/// Bez PINu je soubor k ničemu.
/// </summary>
public sealed record RescueKeyFile
{
    public const string FileName = "velsania-rescue.key";

    /// <summary>Počet iterací PBKDF2 pro odvození klíče z PINu.</summary>
    public const int PinIterations = 2_400_000;

    public const int MinimumPinLength = 6;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    [JsonPropertyName("repository")] public Guid Repository { get; init; }
    [JsonPropertyName("envelope")] public string Envelope { get; init; } = string.Empty;
    [JsonPropertyName("note")] public string Note { get; init; } = "VelsaNia rescue key. Useless without the PIN.";
    [JsonPropertyName("kdf")] public string Kdf { get; init; } = "pbkdf2-sha512";
    /// <summary>
    /// The count is saved in each file and Derive reads it from there, so changing PinIterations
    /// affects only newly created files.
    /// </summary>
    [JsonPropertyName("iterations")] public int Iterations { get; init; } = PinIterations;
    [JsonPropertyName("salt")] public string Salt { get; init; } = string.Empty;
    [JsonPropertyName("wrapped")] public string Wrapped { get; init; } = string.Empty;

    /// <summary>
    /// Vydá pro repozitář nový klíč pro obnovu a zabalí ho do záchranného souboru chráněného PINem.
    /// Vrací soubor i vydaný klíč.
    /// </summary>
    public static (RescueKeyFile File, string RecoveryKey) IssueFor(BackupRepository repository, string pin, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        RequireUsablePin(pin);
        (string recoveryKey, string envelope) = repository.IssueMediumKey(label);
        // Create leaves Envelope empty; the envelope returned by the repository is copied in
        // afterwards with a with-expression.
        return (Create(repository.Config.Id, recoveryKey, pin) with { Envelope = envelope }, recoveryKey);
    }

    /// <summary>
    /// Vytvoří záchranný soubor: klíč pro obnovu zašifruje klíčem odvozeným z PINu.
    /// </summary>
    public static RescueKeyFile Create(Guid repository, string recoveryKey, string pin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryKey);
        RequireUsablePin(pin);

        byte[] salt = RandomNumberGenerator.GetBytes(32);
        // The salt is put on the record before Derive because Derive takes Kdf and Iterations from
        // the record, here still their defaults.
        var file = new RescueKeyFile { Repository = repository, Salt = Convert.ToBase64String(salt) };
        byte[] derived = Derive(pin, file, salt);

        // The normalized form is encrypted, so Unlock returns the normalized key, not the spelling
        // that was passed in.
        byte[] plain = Encoding.UTF8.GetBytes(RecoveryKey.Normalize(recoveryKey));
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using var gcm = new AesGcm(derived, tag.Length);
        gcm.Encrypt(nonce, plain, cipher, tag);

        // Layout is a 12-byte nonce, ciphertext as long as the plaintext, then a 16-byte tag; for
        // example, a 40-byte key gives a 68-byte bundle.
        byte[] bundle = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(bundle, 0);
        cipher.CopyTo(bundle, nonce.Length);
        tag.CopyTo(bundle, nonce.Length + cipher.Length);
        return file with { Wrapped = Convert.ToBase64String(bundle) };
    }

    /// <summary>
    /// Vrátí klíč pro obnovu, nebo null, když PIN nesedí nebo soubor není úplný.
    /// </summary>
    public string? Unlock(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin) || Wrapped.Length == 0 || Salt.Length == 0) return null;

        byte[] bundle = Convert.FromBase64String(Wrapped);
        // 28 bytes is the nonce plus the tag; anything shorter cannot hold both.
        if (bundle.Length < 12 + 16) return null;

        byte[] derived = Derive(pin, this, Convert.FromBase64String(Salt));
        ReadOnlySpan<byte> nonce = bundle.AsSpan(0, 12);
        // The tag is read from the end because the ciphertext length varies with the key.
        ReadOnlySpan<byte> tag = bundle.AsSpan(bundle.Length - 16, 16);
        ReadOnlySpan<byte> cipher = bundle.AsSpan(12, bundle.Length - 12 - 16);
        byte[] plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(derived, tag.Length);
            gcm.Decrypt(nonce, cipher, tag, plain);
        }
        catch (CryptographicException)
        {
            // A wrong PIN or altered data fails the GCM tag check and lands here.
            return null;
        }

        return Encoding.UTF8.GetString(plain);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Uloží soubor do složky pod pevným názvem.</summary>
    public void Save(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, FileName), ToJson());
    }

    /// <summary>Načte soubor ze složky; když chybí nebo je nečitelný, vrátí null.</summary>
    public static RescueKeyFile? TryRead(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string path = Path.Combine(folder, FileName);
        try
        {
            // Properties absent from the JSON keep their initializer defaults, for example the KDF
            // name and iteration count.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<RescueKeyFile>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Je PIN dost dlouhý? Prázdný PIN se nepřijímá.</summary>
    public static bool IsUsablePin(string pin) => !string.IsNullOrWhiteSpace(pin) && pin.Trim().Length >= MinimumPinLength;

    private static void RequireUsablePin(string pin)
    {
        if (!IsUsablePin(pin))
            throw new ArgumentException(Strings.ErrorPinTooShort(MinimumPinLength), nameof(pin));
    }

    private static byte[] Derive(string pin, RescueKeyFile file, byte[] salt) =>
        file.Kdf switch
        {
            "pbkdf2-sha512" => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin.Trim()), salt, file.Iterations,
                HashAlgorithmName.SHA512, 32),
            _ => throw new InvalidDataException(Strings.ErrorRepoUnknownKdf(file.Kdf)),
        };
}
