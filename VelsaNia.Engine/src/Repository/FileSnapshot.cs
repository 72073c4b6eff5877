using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// One captured file. Its content is referenced through <see cref="Blocks"/>.
/// </summary>
public sealed record FileSnapshotEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("length")] long Length,
    [property: JsonPropertyName("modified")] DateTimeOffset Modified,
    [property: JsonPropertyName("blocks")] IReadOnlyList<string> Blocks,
    [property: JsonPropertyName("readonly")] bool ReadOnly = false);

/// <summary>
/// The sealed form of a folder backup's file list.
/// </summary>
public sealed record SealedBytes(
    [property: JsonPropertyName("length")] int Length,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("data")] string Data);

/// <summary>
/// The full listing of one folder backup — the small file we keep so we can say exactly what a backup
/// holds without reading any of the (possibly large) data.
/// </summary>
public sealed record FileSnapshot
{
    /// <summary>The file extension of a folder backup's manifest.</summary>
    public const string Extension = ".files";

    /// <summary>The version this build writes, and the newest one it will accept.</summary>
    public const int Version = 2;

    /// <summary>The format version of a manifest whose contents have been sealed.</summary>
    public const int SealedFormat = 2;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Defaults to 1 when the key is absent.
    /// </summary>
    [JsonPropertyName("format")]
    public int Format { get; init; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; init; }

    [JsonPropertyName("machine")]
    public string Machine { get; init; } = string.Empty;

    /// <summary>The path that was captured — the selected root, or a single file within it.</summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<FileSnapshotEntry> Files { get; init; } = [];

    /// <summary>Present when the file list itself is sealed.</summary>
    [JsonPropertyName("sealed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SealedBytes? Sealed { get; init; }

    /// <summary>The sum of file lengths.</summary>
    [JsonIgnore]
    public long TotalBytes => Files.Sum(file => file.Length);

    [JsonIgnore]
    public int Count => Files.Count;

    public void Save(string path) => Save(path, seal: null);

    /// <param name="seal">Encrypts the file list.</param>
    internal void Save(string path, Func<byte[], SealedBytes>? seal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A sealed manifest writes only the header fields plus the sealed list, so no "files" key
        // appears in plain text; the unsealed form drops any stale sealed block.
        var envelope = seal is null
            ? JsonSerializer.Serialize(this with { Sealed = null }, Options)
            : JsonSerializer.Serialize(
                new SealedManifest(SealedFormat, Id, Created, Machine, Source, seal(JsonSerializer.SerializeToUtf8Bytes(Files))),
                Options);

        var temp = path + ".tmp";
        File.WriteAllText(temp, envelope);
        // The move replaces the target in one step, so a crash mid-write leaves the old manifest
        // intact and only a stray .tmp file behind.
        File.Move(temp, path, overwrite: true);
    }

    public static FileSnapshot Load(string path) => Load(path, unseal: null);

    /// <param name="unseal">Recovers the file list of a manifest that records sealed structure.</param>
    internal static FileSnapshot Load(string path, Func<SealedBytes, byte[]>? unseal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var snapshot = JsonSerializer.Deserialize<FileSnapshot>(File.ReadAllText(path))
                       ?? throw new InvalidDataException(Strings.ErrorFileSnapshotDamaged);

        // Older formats are accepted; only a newer format than this build writes is refused.
        if (snapshot.Format > Version)
        {
            throw new InvalidDataException(Strings.ErrorFileSnapshotTooNew(snapshot.Format, Version));
        }

        // An unsealed manifest is returned as read, with its file list taken straight from the
        // JSON.
        if (snapshot.Sealed is null)
        {
            return snapshot;
        }

        if (unseal is null)
        {
            // Without a way to unseal it the file list is unknown, so this has to fail loudly.
            throw new InvalidOperationException("A sealed folder backup must be read through its backup storage.");
        }

        // Bad JSON inside the unsealed bytes is reported as a damaged snapshot, like a null
        // top-level document.
        try
        {
            var files = JsonSerializer.Deserialize<List<FileSnapshotEntry>>(unseal(snapshot.Sealed));
            // Sealed is cleared so the returned snapshot looks like an unsealed one and saves as
            // plain text unless sealed again.
            return snapshot with
            {
                Files = files ?? throw new InvalidDataException(Strings.ErrorFileSnapshotDamaged),
                Sealed = null,
            };
        } catch (JsonException ex)
        {
            throw new InvalidDataException(Strings.ErrorFileSnapshotDamaged, ex);
        }
    }

    /// <summary>
    /// The path a node is recorded under, relative to the selection's root.
    /// </summary>
    public static string NormalizePath(string root, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var rootSegments = Split(root);
        var pathSegments = Split(path);

        // A path is inside only if it has more segments than the root and every root segment
        // matches case-insensitively; the root itself counts as outside.
        var inside = pathSegments.Length > rootSegments.Length;
        for (var i = 0; inside && i < rootSegments.Length; i++)
        {
            inside = string.Equals(rootSegments[i], pathSegments[i], StringComparison.OrdinalIgnoreCase);
        }

        if (!inside)
        {
            // Paths outside the root, and the root itself, fall back to the platform's relative
            // path with forward slashes, so the root alone yields "." and a sibling yields a "../"
            // form.
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            return relative.StartsWith("./", StringComparison.Ordinal) ? relative[2..] : relative;
        }

        // Empty and repeated separators were dropped by the split, so "C:\a\\b\" under root "C:\a"
        // records as "b".
        return string.Join('/', pathSegments[rootSegments.Length..]);
    }

    private static string[] Split(string path)
        => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Where <paramref name="root"/> appears under <paramref name="devicePath"/> once the volume mounted at
    /// <paramref name="mountPoint"/> is reached through that device path instead.
    /// </summary>
    public static string ShadowRoot(string root, string mountPoint, string devicePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(mountPoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);

        var full = Path.GetFullPath(root);
        var mount = mountPoint.EndsWith(Path.DirectorySeparatorChar)
            ? mountPoint
            : mountPoint + Path.DirectorySeparatorChar;

        // The mount point is given a trailing separator first so that a mount of "C:\Vol" does not
        // match a root of "C:\Volume".
        if (!full.StartsWith(mount, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"'{root}' does not lie on volume '{mountPoint}'.", nameof(root));
        }

        var rest = full[mount.Length..];
        // For a root equal to the mount point the device path itself is returned; otherwise the
        // device path's trailing separators are trimmed so exactly one separator joins it to the
        // rest, e.g. mount "C:\", root "C:\Data\A" and device "\\?\X\" give "\\?\X\Data\A".
        return rest.Length == 0 ? devicePath : devicePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + rest;
    }

    /// <summary>The manifest as written when its file list is sealed.</summary>
    private sealed record SealedManifest(
        [property: JsonPropertyName("format")] int Format,
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("created")] DateTimeOffset Created,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("sealed")] SealedBytes Sealed);
}
