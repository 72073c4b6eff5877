using System.Text.Json;
using System.Text.Json.Serialization;

using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Tabulka částí disku pořízená při zálohování celého disku. Bez ní se disk nedá obnovit
/// na jiný disk - synchronizační výkaz nerozlišuje sektory partitiny od mezer mezi nimi.
/// </summary>
public sealed record DiskLayout
{
    /// <summary>
    /// Compact output, because the layout is stored as one JSON string.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    /// <summary>Číslo disku v systému.</summary>
    [JsonPropertyName("diskNumber")]
    public int DiskNumber { get; init; }

    /// <summary>Model disku; null, když ho disk neuvádí.</summary>
    [JsonPropertyName("model")]
    public string? Model { get; init => field = string.IsNullOrEmpty(value) ? null : value; }

    /// <summary>Tabulka částí (MBR, GPT).</summary>
    [JsonPropertyName("style")]
    public string Style { get; init; } = "Unknown";

    /// <summary>Identifikace disku v dané tabulce částí.</summary>
    [JsonPropertyName("diskId")]
    public string DiskId { get; init; } = "";

    /// <summary>Velikost disku v bajtech.</summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    /// <summary>Velikost sektoru.</summary>
    [JsonPropertyName("bytesPerSector")]
    public int BytesPerSector { get; init; }

    /// <summary>
    /// Číslo partiny, ze které se disk zálohoval.
    /// </summary>
    [JsonPropertyName("sourcePartition")]
    public int SourcePartition { get; init; }

    /// <summary>Části disku.</summary>
    [JsonPropertyName("partitions")]
    public IReadOnlyList<PartitionLayout> Partitions { get; init; } = Array.Empty<PartitionLayout>();

    /// <summary>Je disk běžný systémový? Vyžaduje nejspíš strojový režim.</summary>
    [JsonIgnore]
    public bool LooksBootable => Partitions.Any(p => p.Role == "EfiSystem" || p.IsBootable);

    /// <summary>Část disku, ze které je celá záloha pořízená.</summary>
    [JsonIgnore]
    public PartitionLayout? Source => Partitions.FirstOrDefault(p => p.Number == SourcePartition);

    /// <summary>Tabulka částí jako <see cref="PartitionStyle"/>.</summary>
    [JsonIgnore]
    public PartitionStyle StyleValue =>
        Enum.TryParse<PartitionStyle>(Style, ignoreCase: true, out PartitionStyle style) ? style : PartitionStyle.Unknown;

    /// <summary>Tabulka částí v podobě, kterou umí popisovat <see cref="DiskHead"/>.</summary>
    public PartitionTable ToPartitionTable()
    {
        // Ordering by offset gives the table partitions in disk order whatever order the manifest
        // lists them in; an unknown role string becomes Unknown rather than failing.
        List<PartitionInfo> partitions = Partitions
            .OrderBy(p => p.Offset)
            .Select(p => new PartitionInfo(
                p.Number,
                p.Offset,
                p.Length,
                Enum.TryParse<PartitionRole>(p.Role, ignoreCase: true, out PartitionRole role) ? role : PartitionRole.Unknown,
                p.TypeId,
                p.PartitionId,
                p.Name,
                p.IsBootable,
                p.Attributes))
            .ToList();

        // StyleValue parses the stored string on every read, so it is read once here and the same
        // value goes to both uses.
        PartitionStyle style = StyleValue;

        // Chain-link entries of an MBR extended layout are dropped here; the table describes only
        // real partitions.
        return new PartitionTable(style, DiskId, BytesPerSector, SizeBytes, MbrExtended.WithoutChainLinks(style, partitions));
    }

    /// <summary>Tabulka částí pořízená ze živého disku.</summary>
    public static DiskLayout From(DiskInfo disk, long volumeOffset = -1)
    {
        // A null disk throws here instead of inside the partition projection.
        ArgumentNullException.ThrowIfNull(disk);

        // Role and style are stored as enum names so the JSON stays readable; they are parsed back
        // case-insensitively.
        List<PartitionLayout> parts = disk.Partitions
            .Select(p => new PartitionLayout(p.Number, p.Offset, p.Length, p.Role.ToString(), p.TypeId, p.PartitionId,
                p.Name, p.IsBootable, p.Attributes))
            .ToList();

        // The source partition is matched by its exact start offset; if none starts at
        // volumeOffset, SourcePartition is 0 and Source returns null.
        PartitionInfo? source = disk.Partitions.FirstOrDefault(p => p.Offset == volumeOffset);

        // All values are copied at capture time, so later changes to the live disk do not alter
        // this record.
        return new DiskLayout
        {
            DiskNumber = disk.Number,
            Model = disk.Model,
            Style = disk.PartitionStyle.ToString(),
            DiskId = disk.DiskId,
            SizeBytes = disk.SizeBytes,
            BytesPerSector = disk.BytesPerSector,
            SourcePartition = source?.Number ?? 0,
            Partitions = parts
        };
    }

    /// <summary>Převod do JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Načtení z JSON.</summary>
    public static DiskLayout FromJson(string json) => JsonSerializer.Deserialize<DiskLayout>(json)!;
}
