using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>One backed-up partition: its number on the disk and how it was captured.</summary>
public sealed record DiskSnapshotPart(
    [property: JsonPropertyName("partition")] int PartitionNumber,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("snapshot")] string SnapshotId)
{
    /// <summary>The capture kind, defaulting to raw when the metadata is unreadable.</summary>
    [JsonIgnore]
    public PartitionBackupKind KindValue =>
        Enum.TryParse<PartitionBackupKind>(Kind, true, out var value) ? value : PartitionBackupKind.Raw;
}

/// <summary>The sectors before the first partition.</summary>
public sealed record DiskSnapshotHead(
    [property: JsonPropertyName("length")] int Length,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("data")] string Data);

/// <summary>A restorable picture of a whole disk: its layout plus a snapshot of every partition.</summary>
public sealed record DiskSnapshot
{
    /// <summary>File extension identifying a disk snapshot.</summary>
    public const string Extension = ".disk";

    /// <summary>Manifest format version; raised only for an incompatible change.</summary>
    public const int Version = 1;

    /// <summary>The scope of a whole-system snapshot - the full OS and boot volumes.</summary>
    public const string SystemScope = "system";

    /// <summary>
    /// Shared across calls because the serializer caches type metadata per options instance.
    /// Indented output keeps the manifest readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Defaults to the current version, so every newly built snapshot is stamped with it. A file
    /// missing this field reads back as version 1.
    /// </summary>
    [JsonPropertyName("format")]
    public int Format { get; init; } = Version;
    /// <summary>Stable unique identifier assigned at capture time.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;
    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; init; }
    [JsonPropertyName("machine")]
    public string Machine { get; init; } = string.Empty;
    /// <summary>What this snapshot covers - "system" for the full OS and boot volumes.</summary>
    [JsonPropertyName("scope")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Scope { get; init; }

    /// <summary>True when this snapshot is of the whole-system kind.</summary>
    [JsonIgnore]
    public bool IsSystemVolume => string.Equals(Scope, SystemScope, StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("disk")]
    public DiskLayout Disk { get; init; } = new();
    /// <summary>
    /// Defaults to an empty list so callers can enumerate the parts without a null check when the
    /// field is absent.
    /// </summary>
    [JsonPropertyName("parts")]
    public IReadOnlyList<DiskSnapshotPart> Parts { get; init; } = Array.Empty<DiskSnapshotPart>();
    /// <summary>The reserved region before the first partition, when present.</summary>
    [JsonPropertyName("head")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DiskSnapshotHead? Head { get; init; }

    /// <summary>The size of the whole disk in bytes.</summary>
    [JsonIgnore]
    public long DiskBytes => Disk.SizeBytes;

    /// <summary>Writes the snapshot atomically, so an interrupted capture leaves no corrupt file.</summary>
    public void Save(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A leftover .tmp file from an interrupted save is simply overwritten here.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
        // Overwrite is required because a previous snapshot may already exist at the path. The
        // temporary file sits beside the target, so the move stays on the same volume and replaces
        // the target in one step. A crash before this line leaves only the .tmp file behind.
        File.Move(temporary, path, true);
    }

    /// <summary>Reads a snapshot back. Refuses files written in a newer format.</summary>
    public static DiskSnapshot Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A file holding the JSON literal null deserializes to null rather than throwing, so that
        // case is turned into the same unreadable-data error.
        var snapshot = JsonSerializer.Deserialize<DiskSnapshot>(File.ReadAllText(path))
            ?? throw new InvalidDataException(Strings.ErrorDiskSnapshotUnreadable);
        // Older or equal formats load as they are. A newer file could carry fields or meanings
        // this build would silently drop, so it is rejected rather than half-read.
        if (snapshot.Format > Version)
        {
            throw new InvalidDataException(Strings.ErrorDiskSnapshotTooNew(snapshot.Format, Version));
        }

        return snapshot;
    }
}

/// <summary>Progress of whole-disk encryption, counted in blocks. <paramref name="Checking"/> is true during the finish check.</summary>
public readonly record struct EncryptProgress(
    long BlocksDone,
    long BlocksTotal,
    TimeSpan Elapsed,
    bool Checking = false)
{
    /// <summary>Completion 0-100; 0 while the total is unknown.</summary>
    public double Percent => BlocksTotal > 0 ? BlocksDone * 100.0 / BlocksTotal : 0;
}

/// <summary>What an encryption covers and whether it fits in the free space.</summary>
public sealed record EncryptPlan(long Blocks, long Bytes, long FreeBytes, bool Fits);
