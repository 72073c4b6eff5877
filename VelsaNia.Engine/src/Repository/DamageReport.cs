using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// What one restored part lost: the bytes and places that could not be recovered, and - when the
/// part reads as NTFS - the files (and whether the system area) they belong to. It travels as JSON
/// in a restore job's result.
/// </summary>
public sealed record DamagedPart(int Part, long Bytes, int Places, bool FilesKnown,
    IReadOnlyList<string> Files, int FileCount, bool SystemArea);

/// <summary>
/// Turns the damaged ranges of a restore into the files they hit, read back from what was written,
/// and into the text the person is shown.
/// </summary>
public static class DamageReport
{
    /// <summary>
    /// One entry a part that has damage. <paramref name="openPart"/> opens the restored part by its
    /// number for reading; null, or a part that does not read as NTFS, leaves its files unknown.
    /// </summary>
    public static IReadOnlyList<DamagedPart> Build(IReadOnlyList<DamagedRange> ranges,
        Func<int, IRandomAccessReader?> openPart)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        ArgumentNullException.ThrowIfNull(openPart);
        var parts = new List<DamagedPart>();
        foreach (var group in ranges.GroupBy(r => r.Part).OrderBy(g => g.Key))
        {
            NtfsDamage? damage = null;
            try
            {
                using var reader = openPart(group.Key);
                if (reader is not null)
                    damage = NtfsDamageMap.Find(NtfsVolume.Open(reader), group.Select(r => (r.Offset, r.Length)).ToList());
            }
            catch (Exception ex) when (ex is NtfsException or IOException or InvalidDataException
                                           or UnauthorizedAccessException or NotSupportedException)
            {
                // Not NTFS, or not readable back: the bytes are still reported, the files are not.
            }
            parts.Add(new DamagedPart(group.Key, group.Sum(r => r.Length), group.Count(), damage is not null,
                damage?.Files ?? [], damage?.FileCount ?? 0, damage?.SystemArea ?? false));
        }
        return parts;
    }

    /// <summary>The report of <see cref="Build"/>, one line per statement.</summary>
    public static string Describe(IReadOnlyList<DamagedPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var lines = new List<string>
        {
            Strings.DamageMissing(Format.Size(parts.Sum(p => p.Bytes)), Format.Counted(parts.Sum(p => p.Places),
                Strings.PlacesOne, Strings.PlacesFew, Strings.PlacesMany)),
        };
        foreach (var part in parts)
        {
            if (parts.Count > 1)
                lines.Add(Strings.DamageMissingPart(part.Part, Format.Size(part.Bytes)));
            if (!part.FilesKnown) continue;
            if (part.FileCount > 0)
            {
                lines.Add(parts.Count > 1
                    ? Strings.DamageMissingFilesInVolume(Format.Files(part.FileCount))
                    : Strings.DamageMissingFiles(Format.Files(part.FileCount)));
                AddFiles(lines, part.Files, part.FileCount);
            }
            if (part.SystemArea)
                lines.Add(Strings.DamageMissingSystemArea);
            else if (part.FileCount == 0)
                lines.Add(Strings.DamageMissingFreeSpace);
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The report of a file restore: the files it had to leave out.</summary>
    public static string DescribeFiles(IReadOnlyList<string> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var lines = new List<string> { Strings.DamageMissingFiles(Format.Files(files.Count)) };
        AddFiles(lines, files.Take(MaxFiles).ToList(), files.Count);
        return string.Join(Environment.NewLine, lines);
    }

    // The same cap as NtfsDamageMap.Find's default.
    private const int MaxFiles = 30;

    private static void AddFiles(List<string> lines, IReadOnlyList<string> files, int count)
    {
        lines.AddRange(files.Select(f => "  " + f));
        if (count > files.Count)
            lines.Add(Strings.DamageMoreFiles(count - files.Count));
    }
}
