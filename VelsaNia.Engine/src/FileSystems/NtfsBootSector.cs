using System.Buffers.Binary;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// NTFS disk layout - everything that can be read just from the boot sector.
/// </summary>
public sealed record NtfsBootSector
{
    public const int Size = 512;

    private NtfsBootSector(int bytesPerSector, int sectorsPerCluster, long totalSectors, long mftStartCluster, long mftMirrorStartCluster, int mftRecordSize, ulong serialNumber)
    {
        BytesPerSector = bytesPerSector;
        SectorsPerCluster = sectorsPerCluster;
        TotalSectors = totalSectors;
        MftStartCluster = mftStartCluster;
        MftMirrorStartCluster = mftMirrorStartCluster;
        MftRecordSize = mftRecordSize;
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// Size of the sector in bytes (a power of 2).
    /// </summary>
    public int BytesPerSector { get; }

    /// <summary>
    /// Sectors per cluster - the absolute count, not the encoded power of 2.
    /// </summary>
    public int SectorsPerCluster { get; }

    /// <summary>
    /// Total number of sectors in the volume.
    /// </summary>
    public long TotalSectors { get; }

    /// <summary>
    /// Cluster at which the MFT starts.
    /// </summary>
    public long MftStartCluster { get; }

    /// <summary>
    /// Cluster at which the copy of the MFT start is.
    /// </summary>
    public long MftMirrorStartCluster { get; }

    /// <summary>
    /// Size of one MFT record in bytes.
    /// </summary>
    public int MftRecordSize { get; }

    /// <summary>
    /// NTFS volume serial number.
    /// </summary>
    public ulong SerialNumber { get; }

    public int BytesPerCluster => BytesPerSector * SectorsPerCluster;

    /// <summary>
    /// Volume size in bytes, rounded down to whole clusters.
    /// </summary>
    public long VolumeBytes => TotalSectors * BytesPerSector / BytesPerCluster * BytesPerCluster;

    /// <summary>
    /// Offset of the MFT start in bytes from the start of the disk.
    /// </summary>
    public long MftOffset => MftStartCluster * BytesPerCluster;

    /// <summary>
    /// Will parse the boot sector - returns false if the sector is not an NTFS boot sector.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> sector, out NtfsBootSector? result)
    {
        result = null;
        if (sector.Length < Size)
        {
            return false;
        }

        // OEM ID at the start of the layout - distinguishes NTFS from other file systems.
        if (!sector.Slice(3, 8).SequenceEqual("NTFS    "u8))
        {
            return false;
        }

        // End signature 0x55AA - without it it is not a readable boot record.
        if (sector[510] != 0x55 || sector[511] != 0xAA)
        {
            return false;
        }

        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[11..]);
        int sectorsPerCluster = sector[13];
        if (bytesPerSector < 256 || bytesPerSector > 8192 || !IsPowerOfTwo(bytesPerSector))
        {
            return false;
        }

        // A value above 128 encodes the cluster size as a power of 2 in bytes: 256 minus the value is the exponent.
        if (sectorsPerCluster > 128)
        {
            int exponent = 256 - sectorsPerCluster;
            // The exponent here is always 1 to 127; the upper limit stops 1 << exponent from
            // overflowing int.
            if (exponent < 0 || exponent > 30)
            {
                return false;
            }

            // Example: a byte of 0xF4 (244) gives exponent 12, so a 4096 B cluster, which is 8
            // sectors of 512 B.
            sectorsPerCluster = (1 << exponent) / bytesPerSector;
        }

        // A cluster smaller than a sector divides to 0 and is rejected here.
        if (sectorsPerCluster <= 0 || !IsPowerOfTwo(sectorsPerCluster))
        {
            return false;
        }

        long totalSectors = BinaryPrimitives.ReadInt64LittleEndian(sector[40..]);
        long mftStartCluster = BinaryPrimitives.ReadInt64LittleEndian(sector[48..]);
        long mftMirrorStartCluster = BinaryPrimitives.ReadInt64LittleEndian(sector[56..]);
        ulong serialNumber = BinaryPrimitives.ReadUInt64LittleEndian(sector[72..]);
        if (totalSectors < 0 || mftStartCluster < 0 || mftMirrorStartCluster < 0)
        {
            return false;
        }

        // Size of one MFT record is either a count of clusters or, when negative, a power of 2 in bytes.
        if (!TryReadSizeField(sector[64], bytesPerSector * sectorsPerCluster, out int mftRecordSize))
        {
            return false;
        }

        result = new NtfsBootSector(bytesPerSector, sectorsPerCluster, totalSectors, mftStartCluster, mftMirrorStartCluster, mftRecordSize, serialNumber);
        return true;
    }

    /// <summary>
    /// Will read a size field - a positive value is a count of clusters, a negative one the negated exponent of a power of 2 in bytes.
    /// </summary>
    private static bool TryReadSizeField(byte raw, int bytesPerCluster, out int size)
    {
        size = 0;
        // The byte is signed, so 0xF6 reads as -10 and means 1 << 10 = 1024 B.
        sbyte value = (sbyte)raw;
        if (value > 0)
        {
            long result = value * (long)bytesPerCluster;
            // A positive count is multiplied in long so a large cluster size cannot overflow
            // before the range check.
            if (result is < 256 or > 1024 * 1024)
            {
                return false;
            }

            size = (int)result;
            return true;
        }

        int exponent = -value;
        // A zero byte gives exponent 0 and fails this check, so a zero size is never accepted.
        if (exponent is < 8 or > 20)
        {
            return false;
        }

        size = 1 << exponent;
        return true;
    }

    private static bool IsPowerOfTwo(int value)
    {
        return value > 0 && (value & (value - 1)) == 0;
    }
}
