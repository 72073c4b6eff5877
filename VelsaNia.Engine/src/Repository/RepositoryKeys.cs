using System.Security.Cryptography;
using System.Text;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Klíče repozitáře. Data (packy) šifruje symetrický master klíč. Obalený je heslem (PBKDF2),
/// takže syrový klíč není nikde v repozitáři – jen v paměti po odemčení. Z master klíče se přes
/// HKDF odvozuje klíč pro fingerprint bloků (deduplikace) a klíč pro šifrování bloků.
/// </summary>
public sealed class RepositoryKeys
{
    /// <summary>
    /// The master key, both HKDF outputs and every PBKDF2-derived wrapping key are 32 bytes, so
    /// every AesGcm here runs as AES-256.
    /// </summary>
    private const int KeySize = 32;
    private const int WrapNonceSize = 12;

    /// <summary>
    /// Both subkeys are derived once from the master with different info strings, so they are
    /// independent. Changing either string changes every fingerprint or block key derived from the
    /// same master.
    /// </summary>
    private RepositoryKeys(byte[] master)
    {
        Master = master;
        HashKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, KeySize, info: Encoding.UTF8.GetBytes("VelsaNia block fingerprint"));
        CipherKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, KeySize, info: Encoding.UTF8.GetBytes("VelsaNia block encryption"));
    }

    /// <summary>Syrový master klíč. Smí žít jen v paměti, do souboru nikdy.</summary>
    public byte[] Master { get; }

    /// <summary>Klíč pro fingerprint bloků.</summary>
    public byte[] HashKey { get; }

    /// <summary>Klíč pro šifrování bloků. Odlišný od HashKey.</summary>
    public byte[] CipherKey { get; }

    /// <summary>Vygeneruje nový náhodný master klíč.</summary>
    public static RepositoryKeys Create() => new(RandomNumberGenerator.GetBytes(KeySize));

    /// <summary>Obalí master klíč heslem, vrací base64 pro uložení do konfigurace.</summary>
    public string Wrap(string passphrase, RepositoryConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return Wrap(DeriveFromPassphrase(passphrase, config));
    }

    /// <summary>
    /// Obalí stejný master klíč klíčem odvozeným z klíče pro obnovu. Nejde o nové šifrování dat;
    /// je to jen další klíč k témuž obsahu.
    /// </summary>
    public string WrapWithRecoveryKey(string recoveryKey, RepositoryConfig config, string salt)
    {
        ArgumentNullException.ThrowIfNull(config);
        return Wrap(DeriveFromRecoveryKey(recoveryKey, config, salt));
    }

    /// <summary>
    /// Bundle layout is a 12-byte nonce, a 32-byte ciphertext, then a 16-byte tag. The 60 bytes
    /// encode to 80 base64 characters, and TryUnwrap relies on this exact order and length.
    /// </summary>
    private string Wrap(byte[] derived)
    {
        // A fresh random nonce for each wrap means rewrapping with the same derived key never
        // repeats a nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(WrapNonceSize);
        byte[] cipher = new byte[Master.Length];
        // TagByteSizes.MaxSize is 16, the full GCM tag.
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using var gcm = new AesGcm(derived, tag.Length);
        gcm.Encrypt(nonce, Master, cipher, tag);

        byte[] bundle = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(bundle, 0);
        cipher.CopyTo(bundle, nonce.Length);
        tag.CopyTo(bundle, nonce.Length + cipher.Length);
        return Convert.ToBase64String(bundle);
    }

    /// <summary>
    /// Rozbalí master klíč zadaným heslem nebo klíčem pro obnovu. Špatné heslo i špatný klíč
    /// končí stejnou, nerozlišující chybou.
    /// </summary>
    public static RepositoryKeys Unwrap(string secret, RepositoryConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (string.IsNullOrEmpty(config.WrappedKey))
            throw new InvalidDataException(Strings.ErrorRepoNoWrappedKey);

        // Nejdřív se zkusí heslo; když vstup vypadá jako klíč pro obnovu, zkusí se
        // i všechny obálky pro obnovu.
        RepositoryKeys? byPassphrase = TryUnwrap(config.WrappedKey, DeriveFromPassphrase(secret, config));
        // The passphrase path always runs first and costs one full PBKDF2 derivation, even when
        // the secret is a recovery key.
        if (byPassphrase != null) return byPassphrase;

        // Only input shaped like a recovery key is tried against the recovery wraps. Each
        // candidate costs another full derivation at the configured iteration count.
        if (RecoveryKey.LooksLikeKey(secret))
        {
            // The single salt and wrapped-key pair stored directly on the config is tried before
            // the envelope list. Empty strings mean that pair is absent.
            if (config.RecoverySalt.Length > 0 && config.RecoveryWrappedKey.Length > 0)
            {
                RepositoryKeys? byLegacyRecovery = TryUnwrap(config.RecoveryWrappedKey, DeriveFromRecoveryKey(secret, config, config.RecoverySalt));
                if (byLegacyRecovery != null) return byLegacyRecovery;
            }

            foreach (RecoveryEnvelope envelope in config.RecoveryEnvelopes)
            {
                // An incomplete envelope is skipped instead of failing the whole unlock.
                if (envelope.Salt.Length == 0 || envelope.WrappedKey.Length == 0) continue;
                RepositoryKeys? byKey = TryUnwrap(envelope.WrappedKey, DeriveFromRecoveryKey(secret, config, envelope.Salt));
                if (byKey != null) return byKey;
            }
        }

        // The same exception is thrown whether the passphrase, the recovery key or every envelope
        // failed, so the caller cannot tell which check came close.
        throw new RepositoryPassphraseException();
    }

    /// <summary>
    /// Pokusí se klíčem rozbalit obálku. Špatný klíč je u GCM očekávaný výsledek, ne chyba
    /// programu: vrací null, ať volající zkusí další obálku.
    /// </summary>
    private static RepositoryKeys? TryUnwrap(string wrapped, byte[] derived)
    {
        // Bad base64 throws FormatException and a wrong length throws InvalidDataException. These
        // mean a damaged config, unlike a wrong key, which returns null.
        byte[] bundle = Convert.FromBase64String(wrapped);
        if (bundle.Length != WrapNonceSize + KeySize + AesGcm.TagByteSizes.MaxSize)
            throw new InvalidDataException(Strings.ErrorRepoWrappedKeyLength);

        ReadOnlySpan<byte> nonce = bundle.AsSpan(0, WrapNonceSize);
        ReadOnlySpan<byte> cipher = bundle.AsSpan(WrapNonceSize, KeySize);
        ReadOnlySpan<byte> tag = bundle.AsSpan(WrapNonceSize + KeySize);
        byte[] master = new byte[KeySize];

        try
        {
            using var gcm = new AesGcm(derived, tag.Length);
            // GCM checks the tag before releasing output. A wrong derived key throws
            // CryptographicException, and master is then not used.
            gcm.Decrypt(nonce, cipher, tag, master);
        }
        catch (CryptographicException)
        {
            return null;
        }

        return new RepositoryKeys(master);
    }

    private static byte[] DeriveFromRecoveryKey(string recoveryKey, RepositoryConfig config, string salt)
    {
        // Normalizing first makes differently formatted entries of the same recovery key derive
        // the same wrapping key.
        string normalized = RecoveryKey.Normalize(recoveryKey);
        ArgumentException.ThrowIfNullOrEmpty(normalized);

        // Only "pbkdf2-sha512" is recognized. Any other Kdf value in the config stops the unlock
        // with InvalidDataException.
        return config.Kdf switch
        {
            "pbkdf2-sha512" => Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(normalized),
                Convert.FromBase64String(salt),
                config.KdfIterations,
                HashAlgorithmName.SHA512,
                KeySize),
            _ => throw new InvalidDataException(Strings.ErrorRepoUnknownKdf(config.Kdf)),
        };
    }

    private static byte[] DeriveFromPassphrase(string passphrase, RepositoryConfig config)
    {
        // Null or empty passphrases are rejected before the costly derivation.
        ArgumentException.ThrowIfNullOrEmpty(passphrase);
        byte[] salt = Convert.FromBase64String(config.KdfSalt);

        return config.Kdf switch
        {
            "pbkdf2-sha512" => Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(passphrase), salt, config.KdfIterations, HashAlgorithmName.SHA512, KeySize),
            _ => throw new InvalidDataException(Strings.ErrorRepoUnknownKdf(config.Kdf)),
        };
    }
}

/// <summary>Heslo k otevření repozitáře nesedí. Záměrně jedna, nerozlišující hláška.</summary>
public sealed class RepositoryPassphraseException : Exception
{
    public RepositoryPassphraseException() : base(Strings.ErrorRepoWrongPassphrase) { }
}
