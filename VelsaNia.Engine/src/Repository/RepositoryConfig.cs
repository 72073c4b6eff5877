using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Resources;


namespace VelsaNia.Engine.Repository;


/// <summary>
/// The plain description of a repository — what lives unencrypted at <c>config</c> — plus
/// the wrapped encryption key it carries. The key is the real one; the password is only
/// what is used to unwrap it. LOCKED v1 format.
/// </summary>
public sealed record RepositoryConfig
{
    /// <summary>
    /// Format version written into every new config; FromJson rejects any file whose format is
    /// above this, so raising it makes older binaries refuse repositories written by newer ones.
    /// </summary>
    public const int CurrentFormat = 1;
    /// <summary>
    /// Name of the unencrypted file at the repository root; TryRead combines it with the folder
    /// path, so renaming it makes every existing repository invisible to the finder.
    /// </summary>
    public const string FileName = "config";

    /// <summary>
    /// The pack size of a new repository whose packs directory can punch holes (see
    /// <see cref="NewPackSize"/>); 64 GiB leaves room to spare. Compaction then frees dead
    /// blocks inside a pack, and fewer, larger packs mean fewer files to open.
    /// </summary>
    public const long LargePackSize = 64L * 1024 * 1024 * 1024;

    /// <summary>
    /// The default when the packs directory cannot punch holes: 1 MiB under 4 GiB, within
    /// FAT32's 4 GiB - 1 ceiling. Still far bigger than <see cref="LegacyPackSize"/>; a
    /// repository's pack size is not changed later.
    /// </summary>
    public const long SmallPackSize = 4L * 1024 * 1024 * 1024 - 1024 * 1024;

    /// <summary>
    /// What a repository without the <c>packSize</c> key means: what it was created with.
    /// The key is how one repository can carry the right size for the drive underneath it.
    ///
    /// This is the right number for those repositories, not a placeholder: the format version
    /// did not change when the key was added. Changing it would have been equivalent in
    /// practice — every pack since that era was written by a binary whose own size was the
    /// same 64 MiB, so a repository's fullest pack always opened at 64 MiB regardless — but
    /// the constant stays because the number describes what such a repository IS.
    /// </summary>
    public const long LegacyPackSize = 64L * 1024 * 1024;

    /// <summary>
    /// The pack size of a new repository, chosen once at creation from the hole unit that
    /// <see cref="PackHoles.Probe"/> measured in its packs directory: <see cref="LargePackSize"/>
    /// when holes can be punched there, otherwise <see cref="SmallPackSize"/>.
    ///
    /// The fallback is the small number rather than the large one, and that is deliberate: a
    /// unit that could not be measured (<c>null</c>) or a file system that gives nothing back
    /// (0) gets packs within FAT32's 4 GiB - 1 ceiling.
    ///
    /// Deliberately a free function of the measured unit: keeping the decision where its inputs
    /// live keeps it testable without a repository or a filesystem in the room.
    /// </summary>
    public static long NewPackSize(long? holeUnit)
        => holeUnit is > 0 ? LargePackSize : SmallPackSize;


    /// <summary>
    /// The initializer only applies when the key is absent from the JSON, so a config written
    /// without "format" reads as format 1 and passes the version check.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; init; } = CurrentFormat;
    /// <summary>
    /// A fresh Guid per new instance; deserialization overwrites it with the stored id. The finder
    /// deduplicates on this value, so two folders sharing an id are reported once.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Stored as DateTimeOffset and used by Search to sort newest first; a config missing the key
    /// would read as the moment it was loaded.
    /// </summary>
    [JsonPropertyName("created")] public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// 1 * 1024 * 1024 = 1,048,576 bytes; like the other keys, a stored value replaces this default
    /// on read.
    /// </summary>
    [JsonPropertyName("blockSize")] public int BlockSize { get; init; } = 1 * 1024 * 1024;

    /// <summary>
    /// The maximum size of one pack: <see cref="PackWriter"/> starts a new pack when the next
    /// block would take the current one past this; a larger block still gets a pack of its own.
    ///
    /// This is a <em>write parameter</em>, not a format property: blocks are found through the
    /// index, never through the pack size, so a repository's packs may be different sizes.
    ///
    /// A repository WITHOUT the key keeps reading as the legacy default, which is why this is
    /// an optional key rather than a format bump: <see cref="PackSizeOrDefault"/> is what a
    /// <em>writer</em> uses when it is unset.
    /// </summary>
    [JsonPropertyName("packSize")] public long? PackSize { get; init; }

    /// <summary>
    /// What write paths use when <see cref="PackSize"/> is unset: <see cref="LegacyPackSize"/>
    /// for a repository without the key — on purpose, not because no other number was better.
    /// Changing the default for them would have been equivalent in practice (see the constant),
    /// but "what they always did" is also the honest description of them: a repository counts
    /// as old when it predates the key, so they get the size every one of them was written at.
    /// </summary>
    [JsonIgnore] public long PackSizeOrDefault => PackSize is > 0 ? PackSize.Value : LegacyPackSize;

    /// <summary>
    /// Kept apart from Hash, whose default is "hmac-sha256", so the keyed and unkeyed hash names
    /// are never mixed up.
    /// </summary>
    public const string PlainHash = "sha256";

    /// <summary>
    /// These algorithm names are stored as strings and are not checked here; FromJson accepts any
    /// value, so callers must deal with names they do not recognise.
    /// </summary>
    [JsonPropertyName("hash")] public string Hash { get; init; } = "hmac-sha256";

    [JsonPropertyName("cipher")] public string Cipher { get; init; } = "aes-256-gcm";

    [JsonPropertyName("compression")] public string Compression { get; init; } = "zstd-3";

    /// <summary>
    /// Compared case-insensitively in IsEncrypted, so "None" and "NONE" also mean unencrypted; any
    /// other value, including an empty string, counts as encrypted.
    /// </summary>
    public const string NoCipher = "none";

    /// <summary>
    /// <c>false</c> only for a repository whose cipher is the explicit <c>"none"</c>.
    /// Written once at creation, like every key here.
    /// </summary>
    [JsonIgnore] public bool IsEncrypted
        => !string.Equals(Cipher, NoCipher, StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Together with KdfIterations and KdfSalt, this is what is needed to re-derive the key that
    /// unwraps WrappedKey; changing any one of them on an existing repository means the password no
    /// longer opens it.
    /// </summary>
    [JsonPropertyName("kdf")] public string Kdf { get; init; } = "pbkdf2-sha512";
    /// <summary>
    /// Read back from the file rather than assumed, so a repository created with a different count
    /// keeps working if this default later changes.
    /// </summary>
    [JsonPropertyName("kdfIterations")] public int KdfIterations { get; init; } = 600_000;
    /// <summary>
    /// A new 32-byte random salt is generated for each instance; deserialization replaces it with
    /// the stored salt, so the default only matters when a repository is created.
    /// </summary>
    [JsonPropertyName("kdfSalt")]
    public string KdfSalt { get; init; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Empty by default; the serializer writes the empty string rather than leaving the key out,
    /// because DefaultIgnoreCondition is Never.
    /// </summary>
    [JsonPropertyName("wrappedKey")] public string WrappedKey { get; init; } = string.Empty;

    /// <summary>Base64 salt for the recovery key's OWN wrap — distinct from <see cref="KdfSalt"/>,
    /// which belongs to the repository-password wrap. Empty on a repository that never had a
    /// recovery key generated.</summary>
    [JsonPropertyName("recoverySalt")] public string RecoverySalt { get; init; } = string.Empty;

    /// <summary>The repository's data key (<see cref="WrappedKey"/>) wrapped under the recovery
    /// key's own derived wrap key — the same "wrap the data key under a different password"
    /// shape <see cref="WrappedKey"/> already uses for the repository password, so restoring data
    /// with the recovery key opens nothing except the one key it was generated for. Empty when no
    /// recovery key exists for this repository.</summary>
    [JsonPropertyName("recoveryKey")] public string RecoveryWrappedKey { get; init; } = string.Empty;

    /// <summary>
    /// Any number of recovery keys, each wrapping the SAME data key independently
    /// (<see cref="RecoveryEnvelope"/> exists ONLY for this — <see cref="RecoveryWrappedKey"/>'s
    /// one-key-per-repository shape is unchanged and still what a repository without envelopes
    /// reads from). Empty for every repository created before envelopes existed AND for any
    /// repository that has never had a recovery key generated — <see cref="HasRecoveryKey"/>
    /// accounts for both, so neither older shape ever leaves a caller thinking there is no
    /// recovery key when there is one.
    /// </summary>
    [JsonPropertyName("recoveryEnvelopes")]
    public IReadOnlyList<RecoveryEnvelope> RecoveryEnvelopes { get; init; } = [];

    /// <summary>Whether at least one recovery key exists — either the pre-envelope single
    /// <see cref="RecoveryWrappedKey"/> shape or any entry in <see cref="RecoveryEnvelopes"/>,
    /// so a repository that has BOTH cannot read as "no recovery key" just because the envelope
    /// list happens to be empty while the older key is still present.</summary>
    [JsonIgnore] public bool HasRecoveryKey
        => RecoveryWrappedKey.Length > 0 && RecoverySalt.Length > 0 || RecoveryEnvelopes.Count > 0;


    /// <summary>
    /// Uses the indented, never-ignore options, so every property, including null PackSize and
    /// empty recovery fields, appears in the file; JsonIgnore members such as IsEncrypted are not
    /// written.
    /// </summary>
    public string ToJson()
        => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// The only check is the version; a lower or missing format is accepted as is, and field values
    /// are not validated.
    /// </summary>
    public static RepositoryConfig FromJson(string json)
    {
        // Deserialize returns null for the literal JSON "null"; that case is turned into
        // InvalidDataException so callers catch one exception type. These are default options, not
        // Options, so property-name matching stays case-sensitive.
        var config = JsonSerializer.Deserialize<RepositoryConfig>(json)
            ?? throw new InvalidDataException(Strings.ErrorRepoConfigUnreadable);
        // A file from a newer format is refused instead of being read partly, because keys it does
        // not know would be silently dropped.
        if (config.Format > CurrentFormat)
            throw new InvalidDataException(Strings.ErrorRepoFormatTooNew(config.Format, CurrentFormat));
        return config;
    }

    /// <summary>
    /// Shared and static because JsonSerializerOptions caches metadata after first use; making new
    /// options for each call would throw that cache away.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
