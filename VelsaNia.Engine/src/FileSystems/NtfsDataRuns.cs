using System.Buffers.Binary;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Parsing of mapping pairs - the runs list of a non-resident attribute of the NTFS file record.
/// </summary>
/// <remarks>The list is terminated by a 0 byte; the values are little-endian, each block is prefixed with a byte with lengths of its own fields - the lower half stores
/// the length of the run length field and the higher one the length of the cluster field.
/// All cluster values are relative (signed) to the cluster of the previous run.</remarks>
public static class NtfsDataRuns
{
    /// <summary>
    /// Upper bound on the number of runs - more than any sane attribute has.
    /// </summary>
    private const int MaxRuns = 1_000_000;

    /// <summary>
    /// Parse runs of an attribute up to its terminator byte (or to the end of the data) - leftover bytes after the terminator will not disturb it.
    /// </summary>
    public static List<NtfsDataRun> Parse(ReadOnlySpan<byte> data)
    {
        var result = new List<NtfsDataRun>();
        int position = 0;
        long cluster = 0;

        while (position < data.Length)
        {
            byte header = data[position++];
            if (header == 0)
            {
                break;
            }

            int lengthSize = header & 0x0F;
            // Example: header 0x31 means 1 byte of length followed by 3 bytes of relative cluster.
            int clusterSize = header >> 4;
            if (lengthSize is > 8 or 0 || clusterSize > 8)
            {
                // A field longer than 8 bytes does not fit into 64 bits and a run needs a length - the header is damaged.
                throw new InvalidDataException($"Damaged data run header 0x{header:X2} at offset {position - 1}.");
            }

            // The sum is checked before any slice so that a truncated run throws
            // InvalidDataException, not an out-of-range exception.
            if (position + lengthSize + clusterSize > data.Length)
            {
                throw new InvalidDataException($"A data run runs past the end of the data.");
            }

            long length = ReadUnsigned(data.Slice(position, lengthSize));
            position += lengthSize;

            // An 8-byte length with its top bit set reads as negative and is refused here.
            if (length <= 0)
            {
                // An empty or negative run is not valid - it can only come from damaged data.
                throw new InvalidDataException($"A data run claims a nonsensical length of {length}.");
            }

            if (clusterSize == 0)
            {
                // The hole has no physical clusters - the attribute reads as zeros through it.
                result.Add(new NtfsDataRun(null, length));
            }
            else
            {
                // The cluster is relative, so it accumulates; a sparse run leaves the running
                // cluster unchanged for the next run.
                cluster += ReadSigned(data.Slice(position, clusterSize));
                position += clusterSize;

                if (cluster < 0)
                {
                    // A negative cluster lies outside the volume - the runs are damaged, so we stop here.
                    throw new InvalidDataException($"A data run points at negative cluster {cluster}.");
                }

                result.Add(new NtfsDataRun(cluster, length));
            }

            if (result.Count > MaxRuns)
            {
                throw new InvalidDataException($"There are more than {MaxRuns} data runs - the data looks damaged.");
            }
        }

        return result;
    }

    /// <summary>
    /// Sum of all runs in clusters.
    /// </summary>
    public static long TotalClusters(IEnumerable<NtfsDataRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);

        long total = 0;
        foreach (NtfsDataRun run in runs)
        {
            total += run.ClusterCount;
        }

        return total;
    }

    /// <summary>
    /// Byte position on the volume that a byte of the file maps to - <c>null</c> in a hole (there it reads just as zeros).
    /// </summary>
    /// <param name="offsetInFile">Position in bytes from the start of the file.</param>
    public static long? MapToVolumeOffset(IReadOnlyList<NtfsDataRun> runs, long offsetInFile, int bytesPerCluster)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentOutOfRangeException.ThrowIfNegative(offsetInFile);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerCluster);

        long cluster = offsetInFile / bytesPerCluster;
        long offsetWithinCluster = offsetInFile % bytesPerCluster;

        long walked = 0;
        foreach (NtfsDataRun run in runs)
        {
            // Example: runs of 4 and 6 clusters with cluster 5 requested skip the first run and
            // map to the second run's start plus 1.
            if (cluster < walked + run.ClusterCount)
            {
                if (run.FirstCluster is not long first)
                {
                    return null;
                }

                return ((first + (cluster - walked)) * bytesPerCluster) + offsetWithinCluster;
            }

            walked += run.ClusterCount;
        }

        // Reaching here means the offset lies past the last cluster that any run covers.
        throw new ArgumentOutOfRangeException(nameof(offsetInFile), $"Pozice {offsetInFile} je za koncem souboru ({walked * bytesPerCluster} B).");
    }

    private static long ReadUnsigned(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        for (int i = bytes.Length - 1; i >= 0; i--)
        {
            value = (value << 8) | bytes[i];
        }

        return value;
    }

    private static long ReadSigned(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        for (int i = bytes.Length - 1; i >= 0; i--)
        {
            value = (value << 8) | bytes[i];
        }

        // Runs store the signed cluster only in the size in which it fits - the top bit then extends its sign up to the full 64-bit range.
        int bits = bytes.Length * 8;
        // Example: one byte 0xFF has bit 7 set and extends to -1; an 8-byte field already fills
        // the long and is left as read.
        if (bits < 64 && (value & (1L << (bits - 1))) != 0)
        {
            value |= -1L << bits;
        }

        return value;
    }
}
