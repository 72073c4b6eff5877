/*
 * Holds a snapshot's metadata as a JSON record whose property names are fixed by JsonPropertyName
 * attributes, with every property init-only.
 */
using System.Text.Json.Serialization;
using VelsaNia.Engine.FileSystems;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Metaúdaje snímku.
/// </summary>
public sealed record SnapshotHeader
{
    /// <summary>
    /// Sets the three volume strings to empty here, while the other strings use initializers;
    /// either way they stay non-null unless an initializer or the deserializer overrides them.
    /// </summary>
    public SnapshotHeader()
    {
        VolumeName = string.Empty;
        VolumeId = string.Empty;
        FileSystem = string.Empty;
    }

    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; init; }

    [JsonPropertyName("machine")]
    public string Machine { get; init; } = string.Empty;

    [JsonPropertyName("volumeName")]
    public string VolumeName { get; init; }

    [JsonPropertyName("volumeId")]
    public string VolumeId { get; init; }

    [JsonPropertyName("fileSystem")]
    public string FileSystem { get; init; }

    /// <summary>
    /// RestoreOperation rejects a non-empty target shorter than this value and also uses it to plan
    /// the batches.
    /// </summary>
    [JsonPropertyName("volumeBytes")]
    public long VolumeBytes { get; init; }

    [JsonPropertyName("occupiedBytes")]
    public long OccupiedBytes { get; init; }

    /// <summary>
    /// A value of zero or less makes RestoreOperation fall back to the repository's configured
    /// block size.
    /// </summary>
    [JsonPropertyName("blockSize")]
    public int BlockSize { get; init; }

    [JsonPropertyName("blockCount")]
    public long BlockCount { get; init; }

    /// <summary>Kolik bajtů kontejnerů snímek přidal zapsáním.</summary>
    [JsonPropertyName("storedBytes")]
    public long StoredBytes { get; init; }

    /// <summary>Kolikrát stačilo doplnit odkaz bez nového zápisu; odpovídá tomu, kolik obsahu v úložišti už bylo.</summary>
    [JsonPropertyName("reusedBlocks")]
    public long ReusedBlocks { get; init; }

    /// <summary>
    /// Defaults to an empty collection, so it can be enumerated without a null check when the
    /// header is built in code or the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("unreadable")]
    public IReadOnlyList<UnreadableRange> Unreadable { get; init; } = [];

    [JsonPropertyName("unreadableBytes")]
    public long UnreadableBytes { get; init; }

    /// <summary>
    /// Svazek zálohovaný v době, kdy ho chránil BitLocker.
    /// </summary>
    [JsonPropertyName("bitLocker")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EncryptedByBitLocker { get; init; }
}
