using System.Buffers.Binary;
using System.Text;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// The 512-byte footer that turns an ordinary file into a Microsoft VHD.
/// </summary>
/// <remarks>
/// Namespace context: VHD — Virtual Hard Disk — is the hard-disk format Virtual PC invented
/// and Hyper-V inherited. A fixed VHD is the raw disk content followed by this footer.
///
/// Byte order: every footer field is BIG-endian, the opposite of the rest of Windows.
/// </remarks>
public static class VhdFooter
{
    /// <summary>VHD footer size: exactly one sector.</summary>
    public const int Size = 512;

    /// <summary>The largest disk size a VHD can hold: 2040 GiB.</summary>
    public const long MaxLength = 2040L * 1024 * 1024 * 1024; // 2 190 433 320 960 B

    /// <summary><c>DataOffset</c> of a dynamic disk: right after the footer copy at the start of the file.</summary>
    public const long DynamicHeaderOffset = Size;

    /// <summary>The cookie every VHD footer starts with.</summary>
    private static readonly byte[] Cookie = "conectix"u8.ToArray();

    /// <summary>Footer timestamps count seconds since January 1, 2000 12:00:00 AM in UTC.</summary>
    private static readonly DateTimeOffset Epoch = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Builds the footer of a VHD of the given length.</summary>
    /// <param name="length">The disk length in bytes — a positive multiple of <see cref="Size"/> bytes, at most <see cref="MaxLength"/>.</param>
    /// <param name="created">When the disk was created.</param>
    /// <param name="dynamic">Dynamic disk: points to a header that lists the blocks and their bitmaps.</param>
    public static byte[] Create(long length, DateTimeOffset created, bool dynamic = false)
    {
        // The footer describes whole 512-byte sectors only.
        if (length <= 0 || length % Size != 0)
        {
            throw new ArgumentException("A VHD disk size must be a positive multiple of 512 bytes.", nameof(length));
        }

        if (length > MaxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, "The disk does not fit into a VHD.");
        }

        var footer = new byte[Size];
        var span = footer.AsSpan();

        Cookie.CopyTo(span);

        BinaryPrimitives.WriteUInt32BigEndian(span[8..], 0x0000_0002); // Features: the mandatory bit
        BinaryPrimitives.WriteUInt32BigEndian(span[12..], 0x0001_0000); // FileFormatVersion: 1.0

        // Cast to ulong, -1 becomes all ones, which marks a fixed disk. A dynamic disk points to
        // offset 512.
        BinaryPrimitives.WriteUInt64BigEndian(span[16..], (ulong)(dynamic ? DynamicHeaderOffset : -1L)); // DataOffset: none for a fixed disk

        // Example: 2000-01-01 00:01:40 UTC gives 100. Earlier times are clamped to 0 below.
        var secondsSince2000 = (long)(created.ToUniversalTime() - Epoch).TotalSeconds;
        BinaryPrimitives.WriteUInt32BigEndian(span[24..], (uint)Math.Max(0, secondsSince2000));

        Encoding.ASCII.GetBytes("VelsaNia ").CopyTo(span[28..]);
        BinaryPrimitives.WriteUInt32BigEndian(span[32..], 0x0001_0000); // CreatorVersion
        Encoding.ASCII.GetBytes("Wi2k").CopyTo(span[36..]); // Creator host OS: Windows

        BinaryPrimitives.WriteInt64BigEndian(span[40..], length); // OriginalSize
        BinaryPrimitives.WriteInt64BigEndian(span[48..], length); // CurrentSize

        // Example: 1 GiB is 2 097 152 sectors.
        WriteGeometry(span[56..], length / Size);

        BinaryPrimitives.WriteUInt32BigEndian(span[60..], dynamic ? 3u : 2u); // Fixed = 2, Dynamic = 3
        // The checksum field must be zero while the checksum is summed.
        BinaryPrimitives.WriteUInt32BigEndian(span[64..], 0);
        // A new 16-byte identifier, in bytes 68 to 83, for each footer built.
        Guid.NewGuid().ToByteArray().CopyTo(span[68..]);
        span[84] = 0; // SavedState

        // This must stay the last field write, since any later change would invalidate the
        // checksum.
        BinaryPrimitives.WriteUInt32BigEndian(span[64..], Checksum(footer));
        return footer;
    }

    /// <summary>
    /// Emulated CHS geometry, by the algorithm of the VHD specification. The sector count is
    /// capped at 65535 × 16 × 255, the largest geometry the fields can express.
    /// </summary>
    private static void WriteGeometry(Span<byte> destination, long totalSectors)
    {
        // Larger disks are clamped to the largest geometry, so every field still fits.
        totalSectors = Math.Min(totalSectors, 65535L * 16 * 255);

        long cylinders, heads, sectorsPerTrack;

        if (totalSectors > 65535L * 16 * 63)
        {
            // Beyond what 16 heads × 63 sectors can address, the geometry switches to
            // 16 heads × 255 sectors per track.
            sectorsPerTrack = 255;
            heads = 16;
            cylinders = totalSectors / sectorsPerTrack;
        }
        else
        {
            // Example, 1 GiB: 17 sectors give 123 361 and 121 heads, past 16. Then 31 sectors give
            // 67 650, still too many. Then 63 sectors give 33 288, written as 2080/16/63.
            sectorsPerTrack = 17;
            cylinders = totalSectors / sectorsPerTrack;
            heads = Math.Max(4, (cylinders + 1023) / 1024);

            if (cylinders >= heads * 1024 || heads > 16)
            {
                sectorsPerTrack = 31;
                heads = 16;
                cylinders = totalSectors / sectorsPerTrack;
            }

            if (cylinders >= heads * 1024)
            {
                sectorsPerTrack = 63;
                heads = 16;
                cylinders = totalSectors / sectorsPerTrack;
            }
        }

        // Here cylinders holds cylinders × heads, so dividing by heads gives the cylinder count.
        // 33 288 / 16 = 2080.
        BinaryPrimitives.WriteUInt16BigEndian(destination, (ushort)(cylinders / heads));
        destination[2] = (byte)heads;
        destination[3] = (byte)sectorsPerTrack;
    }

    /// <summary>
    /// One's complement of the sum of all footer bytes, taken while the checksum field is zero.
    /// </summary>
    private static uint Checksum(byte[] footer)
    {
        uint sum = 0;
        // At most 512 × 255 = 130 560, so the sum never wraps.
        foreach (var b in footer)
        {
            sum += b;
        }

        return ~sum;
    }
}
