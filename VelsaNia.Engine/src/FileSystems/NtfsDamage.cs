namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// What of the user's files was affected by the recorded damage.
/// </summary>
public sealed record NtfsDamage(IReadOnlyList<string> Files, int FileCount, bool SystemArea);

/// <summary>
/// Mapping of a range of clusters of an NTFS volume onto the files (and to the metadata) that use them - so that recovery does not end with a silent "the files will be OK" although some of them are destroyed.
/// </summary>
public static class NtfsDamageMap
{
    /// <summary>
    /// MFT record of the root directory.
    /// </summary>
    private const long RootRecord = 5;

    /// <summary>
    /// First record of user files - the ones below it are system files and reserved records.
    /// </summary>
    private const long FirstUserRecord = 16;

    /// <summary>
    /// Reference from the MFT world is 48-bit record number and 16-bit sequence.
    /// </summary>
    private const long ReferenceMask = 0xFFFF_FFFF_FFFFL;

    /// <summary>
    /// Which files of this volume use any of the damaged cluster ranges.
    /// </summary>
    /// <param name="volume">Mounted volume.</param>
    /// <param name="ranges">Damaged parts of the disk: position and length in bytes from the start of the volume.</param>
    /// <param name="maxFiles">How many paths to return - the count of all is given by the report separately.</param>
    /// <remarks>Hits in system records, in attributes other than data and in files under $Extend are reported only as damage to the system area.
    /// The paths are sorted case-insensitively.</remarks>
    public static NtfsDamage Find(NtfsVolume volume, IReadOnlyList<(long Offset, long Length)> ranges, int maxFiles = 30)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(ranges);

        int cluster = volume.Boot.BytesPerCluster;

        // We go through the ranges sorted by start so that we would not search every file record through the whole range of the damaged disk.
        (long First, long Last)[] damaged = ranges
            .Where(r => r.Length > 0)
            .Select(r => (First: r.Offset / cluster, Last: (r.Offset + r.Length + cluster - 1) / cluster))
            .OrderBy(r => r.First)
            .ToArray();

        bool systemArea = false;
        var found = new HashSet<long>();

        // Enumeration goes across all records - the attribute list (a file divided into more record segments) may lie in any other record of the MFT.
        foreach ((long number, NtfsFileRecord record) in volume.Records())
        {
            if (!record.IsInUse)
            {
                continue;
            }

            // Only the 48-bit record number is kept; the sequence number in the top 16 bits is
            // masked off.
            long reference = record.BaseRecordReference & ReferenceMask;
            // An extension segment has a nonzero base reference, so its hits are credited to the
            // base file, not to the segment.
            long owner = reference == 0 ? number : reference;

            foreach (NtfsAttribute attribute in record.Attributes())
            {
                // Resident attributes live inside the MFT record and take no clusters of their
                // own, so they cannot be hit by a cluster range.
                if (!attribute.IsNonResident || !Hits(attribute, damaged))
                {
                    continue;
                }

                // System records and attributes other than data count as metadata.
                if (owner is < FirstUserRecord || attribute.Type != NtfsAttributeType.Data)
                {
                    systemArea = true;
                    continue;
                }

                found.Add(owner);
            }
        }

        var all = new List<string>();
        foreach (long number in found)
        {
            string path = Path(volume, number);

            // Files under $Extend hold service data - it would not be something the user would look for among their files.
            if (path.StartsWith("$Extend\\", StringComparison.OrdinalIgnoreCase))
            {
                systemArea = true;
                continue;
            }

            all.Add(path);
        }

        all.Sort(StringComparer.OrdinalIgnoreCase);
        // The count in the result is taken before this cut, so it stays the full number even when
        // fewer paths are shown.
        IReadOnlyList<string> shown = [.. all.Take(maxFiles)];

        return new NtfsDamage(shown, all.Count, systemArea);
    }

    /// <summary>
    /// Do any of the attribute data runs run over the damaged area - the damaged ranges are sorted by start, so each run stops at the first range behind it.
    /// </summary>
    private static bool Hits(NtfsAttribute attribute, (long First, long Last)[] damaged)
    {
        List<NtfsDataRun> runs;
        try
        {
            runs = attribute.ReadDataRuns();
        }
        catch (InvalidDataException)
        {
            // Damaged runs cannot be checked against anything - and a file with damaged metadata cannot be recovered anyway, so there is nothing to report.
            return false;
        }

        foreach (NtfsDataRun run in runs)
        {
            // Sparse runs have no physical clusters and cannot overlap damage.
            if (run.FirstCluster is not long first)
            {
                continue;
            }

            // Last is exclusive here as well, so the overlap test is a half-open interval check.
            long last = first + run.ClusterCount;
            foreach ((long areaFirst, long areaLast) in damaged)
            {
                if (areaFirst >= last)
                {
                    // Sorted by start - nothing of the damaged disk starts any more in this run.
                    break;
                }

                // Ranges are sorted by start but not by end, so every range starting before this
                // run's end still has to be tested.
                if (areaLast > first)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Path to a file from the root (e.g. "Dokumenty\\faktura.pdf") - directories in it are built from their own file name records.
    /// </summary>
    private static string Path(NtfsVolume volume, long number)
    {
        var parts = new List<string>();
        // The depth limit stops a cycle of parent references from looping forever.
        for (int depth = 0; depth < 256 && number != RootRecord; depth++)
        {
            if (Name(volume, number) is not { } entry)
            {
                // An unreadable parent ends the path with an ellipsis so the part that is known is
                // still reported.
                parts.Add("…");
                break;
            }

            parts.Add(entry.Name);
            number = entry.Parent;
        }

        parts.Reverse();
        return string.Join('\\', parts);
    }

    /// <summary>
    /// File name and its parent from one file record - the most "human" name is used when there is more of them (long, not the DOS 8.3).
    /// </summary>
    private static (string Name, long Parent)? Name(NtfsVolume volume, long number)
    {
        NtfsFileRecord record;
        try
        {
            record = volume.ReadMftRecord(number);
        }
        catch (Exception e) when (e is NtfsException or IOException)
        {
            return null;
        }

        (string Name, long Parent)? result = null;
        foreach (NtfsAttribute attribute in record.Attributes())
        {
            if (attribute.Type != NtfsAttributeType.FileName || attribute.IsNonResident)
            {
                continue;
            }

            ReadOnlySpan<byte> value = attribute.ResidentValue;
            // 66 is the fixed header of the name value; the UTF-16 name follows it.
            if (value.Length < 66)
            {
                // Damaged name attribute - we will use another one, from which at least something will appear in the report.
                continue;
            }

            long parent = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(value) & ReferenceMask;
            byte length = value[64];
            byte nameSpace = value[65];
            if (66 + length * 2 > value.Length)
            {
                continue;
            }

            var name = new char[length];
            for (int i = 0; i < length; i++)
            {
                name[i] = (char)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(value[(66 + i * 2)..]);
            }

            // Namespace 2 is the DOS short name: it is taken only when nothing better has been
            // seen, and any other name replaces it.
            if (result is null || nameSpace != 2)
            {
                result = (new string(name), parent);
            }

            // A name other than the DOS one is final - there is nothing more to look at.
            if (nameSpace != 2)
            {
                break;
            }
        }

        return result;
    }
}
