using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Failures while reading the NTFS metadata files.
/// </summary>
public sealed class NtfsException : Exception
{
    /// <summary>Creates an exception with the given message.</summary>
    public NtfsException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// A mounted NTFS volume, as far as this engine needs it.
/// </summary>
/// <remarks>
/// Namespace context: NTFS stores its own table of contents — the Master File Table, $MFT — as
/// fixed-size records, and the bitmap of used clusters as a single file, $Bitmap (MFT record 6).
/// The file records come from $MFT and the allocated space from $Bitmap.
///
/// The MFT itself is a file, so reaching MFT record <c>n</c> is a matter of mapping
/// <c>n × MFT_RECORD_SIZE</c> onto the byte runs of $MFT's data. Those runs are what bootstraps
/// the reader: there is nothing to find a record by until the runs are known, and the runs are
/// inside a record.
///
/// Encoding source: `ntfsprogs` — specifically `libntfs-3g/mst.c` (`ntfs_mst_post_read_fixup`),
/// `libntfs-3g/inode.c`, `libntfs-3g/runlist.c` and `libntfs-3g/bitmap.c`.
/// </remarks>
public sealed class NtfsVolume
{
    private const long BitmapRecordNumber = 6; // $Bitmap, fixed by the format.

    private readonly IRandomAccessReader _reader;
    private readonly List<NtfsDataRun> _mftRuns;

    private NtfsVolume(IRandomAccessReader reader, NtfsBootSector boot, List<NtfsDataRun> mftRuns)
    {
        _reader = reader;
        Boot = boot;
        _mftRuns = mftRuns;
    }

    /// <summary>The boot-sector fields used (size of a cluster, of a record).</summary>
    public NtfsBootSector Boot { get; }

    /// <summary>How many clusters the volume holds.</summary>
    public long TotalClusters => Boot.VolumeBytes / Boot.BytesPerCluster;

    /// <summary>How many fragments (data runs) the MFT itself has; used for diagnostics.</summary>
    public int MftFragments => _mftRuns.Count;

    /// <summary>
    /// Reads the boot sector, locates the MFT through it, and reads $MFT record 0 to find out how
    /// the MFT's own data is arranged.
    /// </summary>
    public static NtfsVolume Open(IRandomAccessReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Only the fixed-size boot sector is read here, before anything else about the volume is
        // known.
        Span<byte> boot = stackalloc byte[NtfsBootSector.Size];
        reader.ReadExact(0, boot);
        if (!NtfsBootSector.TryParse(boot, out var bootSector) || bootSector is null)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsNoBootSector);
        }

        // Example: MFT start cluster 4 with 4096-byte clusters gives byte offset 16384.
        var mftOffset = bootSector.MftStartCluster * bootSector.BytesPerCluster;
        // Record 0 is read straight from the MFT's first cluster because no runs are known yet to
        // map record numbers.
        var mft = ReadRecordAt(reader, mftOffset, bootSector, "$MFT (" + Resources.Strings.NtfsRecordLabel(0) + ")");

        var data = mft.FindAttribute(NtfsAttributeType.Data);
        if (data is null)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsMftNoData);
        }

        if (!data.IsNonResident)
        {
            // $MFT's data outgrows its own record, so it cannot be resident there.
            throw new NtfsException(Resources.Strings.ErrorNtfsMftResident);
        }

        // Runs from a record that has an attribute list could be incomplete, so they are refused
        // before they are used.
        RejectAttributeList(mft, "$MFT");

        var runs = data.ReadDataRuns();
        // With no runs, no record number could ever be mapped to the volume.
        if (runs.Count == 0)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsMftNoRuns);
        }

        return new NtfsVolume(reader, bootSector, runs);
    }

    /// <summary>Reads the $Bitmap allocation bitmap into an <see cref="ExtentMap"/> of set clusters.</summary>
    public ExtentMap ReadAllocationMap()
    {
        // $Bitmap is reached by number through the MFT runs, so Open must have succeeded first.
        var record = ReadMftRecord(BitmapRecordNumber, "$Bitmap (" + Resources.Strings.NtfsRecordLabel(BitmapRecordNumber) + ")");
        RejectAttributeList(record, "$Bitmap");

        var data = record.FindAttribute(NtfsAttributeType.Data)
            ?? throw new NtfsException(Resources.Strings.ErrorNtfsBitmapNoData);

        // TotalClusters limits how many bits count, so padding bits past the last cluster are
        // ignored.
        return BuildMap(ReadAttributeData(data), TotalClusters, Boot.BytesPerCluster);
    }

    /// <summary>Converts the bitmap — one bit per cluster — into maximal runs of set bits.</summary>
    internal static ExtentMap BuildMap(ReadOnlySpan<byte> bitmap, long totalClusters, int bytesPerCluster)
    {
        var map = new ExtentMap();
        var runStart = -1L; // first set cluster of the current run; -1 = not in one

        // Example: a 128-byte bitmap holds 1024 bits, and on a 1000-cluster volume only the first
        // 1000 are examined.
        var available = Math.Min(totalClusters, (long)bitmap.Length * 8);
        for (long i = 0; i < available; i++)
        {
            // Cluster i is bit i & 7 of byte i >> 3, least significant bit first. Cluster 10 is
            // byte 1, bit 2.
            var set = (bitmap[(int)(i >> 3)] & (1 << (int)(i & 7))) != 0;
            if (set)
            {
                if (runStart < 0)
                {
                    runStart = i;
                }
            }
            else if (runStart >= 0)
            {
                // The first clear bit closes the run. Set bits at 3, 4 and 5 with 6 clear give
                // start 3, count 3.
                map.AddClusters(runStart, i - runStart, bytesPerCluster);
                runStart = -1;
            }
        }

        // A run that reaches the last examined cluster never meets a clear bit, so it is closed
        // here.
        if (runStart >= 0)
        {
            map.AddClusters(runStart, available - runStart, bytesPerCluster);
        }

        map.Normalize();
        return map;
    }

    /// <summary>
    /// Reads and post-fixup-checks one MFT record. Throws <see cref="NtfsException"/> when the
    /// record lies in a sparse part of the MFT or is torn.
    /// </summary>
    public NtfsFileRecord ReadMftRecord(long number, string? description = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(number);

        // Example: record 6 with 1024-byte records lies 6144 bytes into $MFT's data.
        var logicalOffset = number * Boot.MftRecordSize;
        var volumeOffset = NtfsDataRuns.MapToVolumeOffset(_mftRuns, logicalOffset, Boot.BytesPerCluster);
        // A null mapping is reported as a record in a sparse part of the MFT.
        if (volumeOffset is null)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsRecordInSparse(number));
        }

        return ReadRecordAt(_reader, volumeOffset.Value, Boot,
            description ?? Resources.Strings.NtfsRecordLabel(number));
    }

    /// <summary>Every record of the MFT that parses, with its number. Unreadable or torn records are skipped.</summary>
    public IEnumerable<(long Number, NtfsFileRecord Record)> Records()
    {
        var cluster = Boot.BytesPerCluster;
        var recordSize = Boot.MftRecordSize;
        const int ChunkBytes = 4 * 1024 * 1024;
        // Clusters per chunk, at least 1 even when a cluster exceeds 4 MiB. With 4096-byte
        // clusters this is 1024 clusters, a 4 MiB buffer.
        var piece = Math.Max(1, ChunkBytes / cluster);
        var buffer = new byte[piece * cluster];

        long number = 0;
        foreach (var run in _mftRuns)
        {
            if (run.FirstCluster is not { } firstCluster)
            {
                // A sparse run in $MFT's own data holds no records on disk; there is nothing
                // there to read, only numbers to skip.
                number += (run.ClusterCount * cluster) / recordSize;
                continue;
            }

            long done = 0;
            while (done < run.ClusterCount)
            {
                // The last chunk of a run may be shorter than a full piece.
                var pulled = (int)Math.Min(piece, run.ClusterCount - done) * cluster;

                var read = true;
                try
                {
                    _reader.ReadExact((firstCluster + done) * cluster, buffer.AsSpan(0, pulled));
                }
                catch (IOException)
                {
                    // A failed chunk still advances the record numbers below, so later records
                    // keep their true numbers.
                    read = false;
                }

                var position = 0;
                // Numbers advance for every record slot, parsed or not, so each yielded number
                // matches its place in $MFT.
                while (position + recordSize <= pulled)
                {
                    if (read &&
                        NtfsFileRecord.TryParse(buffer.AsSpan(position, recordSize), Boot.BytesPerSector, out var record)
                        && record is not null)
                    {
                        yield return (number, record);
                    }

                    position += recordSize;
                    number++;
                }

                // On the last chunk this may pass ClusterCount, which only ends the loop.
                done += piece;
            }
        }
    }

    /// <summary>Concatenates an attribute's data — resident content or all of its runs — into a byte array.</summary>
    private byte[] ReadAttributeData(NtfsAttribute attribute)
    {
        if (!attribute.IsNonResident)
        {
            return attribute.ResidentValue.ToArray();
        }

        var length = attribute.DataLength;
        // The data goes into one array, so its length must be positive and fit an int.
        if (length <= 0 || length > int.MaxValue)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsAttributeSize(length));
        }

        var data = new byte[length];
        var runs = attribute.ReadDataRuns();

        long written = 0;
        foreach (var run in runs)
        {
            // The copy is clamped to DataLength, so clusters past the end of the data are never
            // copied.
            var toCopy = (int)Math.Min(run.ClusterCount * Boot.BytesPerCluster, length - written);
            if (toCopy <= 0)
            {
                break;
            }

            if (run.FirstCluster is { } firstCluster)
            {
                // The run still occupies whole clusters on disk; only the last one is partial.
                var onDisk = new byte[AlignUp(toCopy, Boot.BytesPerCluster)];
                _reader.ReadExact(firstCluster * Boot.BytesPerCluster, onDisk);
                onDisk.AsSpan(0, toCopy).CopyTo(data.AsSpan((int)written));
            }

            // A sparse run contributes zeros.
            written += toCopy;
        }

        return data;
    }

    private static NtfsFileRecord ReadRecordAt(IRandomAccessReader reader, long offset, NtfsBootSector boot, string description)
    {
        var buffer = new byte[boot.MftRecordSize];
        reader.ReadExact(offset, buffer);

        if (!NtfsFileRecord.TryParse(buffer, boot.BytesPerSector, out var record) || record is null)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsBadRecord(offset, description));
        }

        return record;
    }

    /// <summary>
    /// Refuses an attribute list rather than losing data, for the NTFS metadata files the volume
    /// reads by record number ($MFT, $Bitmap). Their data must be complete, and an attribute list
    /// would scatter it across extension records that are not followed here.
    /// </summary>
    private static void RejectAttributeList(NtfsFileRecord record, string what)
    {
        if (record.FindAttribute(NtfsAttributeType.AttributeList) is not null)
        {
            throw new NtfsException(Resources.Strings.ErrorNtfsAttributeList(what));
        }
    }

    /// <summary>
    /// Rounds up to whole clusters. Example: 5000 bytes with 4096-byte clusters gives (5000 + 4095)
    /// / 4096 × 4096 = 8192.
    /// </summary>
    private static int AlignUp(int value, int alignment) => (value + alignment - 1) / alignment * alignment;
}
