using System.Buffers.Binary;

namespace VelsaNia.Engine.FileSystems;

/// <summary>A read-only view of one MFT record — one "file record".</summary>
/// <remarks>
/// Encoding source: `ntfsprogs` — specifically `include/ntfs-3g/layout.h`, the `MFT_RECORD`
/// struct and the `MFT_RECORD_IN_USE` constant.
///
/// An MFT record is a fixed-size block (usually 1024 B) made of a small header, followed by
/// however many attributes the file has. Each attribute has a type, a name, and — because a
/// file's data can itself outgrow a cluster-pointer list — may be non-resident, in which case
/// its content lives elsewhere and is reached through data runs (see `NtfsDataRun`).
/// </remarks>
public sealed class NtfsFileRecord
{
    /// <summary>The four bytes every in-use MFT record starts with ("FILE").</summary>
    public const uint Magic = 0x454C_4946;

    /// <summary>
    /// Flag bits of the 16-bit flags word read by Flags; IsInUse and IsDirectory test them
    /// independently, so a record can carry both.
    /// </summary>
    private const ushort FlagInUse = 0x0001;
    private const ushort FlagDirectory = 0x0002;

    private readonly byte[] _data;

    private NtfsFileRecord(byte[] data) => _data = data;

    /// <summary>True while the record is in use; a freed record keeps its slot but not this flag.</summary>
    public bool IsInUse => (Flags & FlagInUse) != 0;

    /// <summary>True for a directory record, false for a file.</summary>
    public bool IsDirectory => (Flags & FlagDirectory) != 0;

    /// <summary>
    /// For an ordinary record, 0. For an extension record — the extra records a file gets when
    /// its attributes no longer fit into one — the MFT reference (number plus sequence) of the
    /// record that owns this one. The low 48 bits are the record number.
    /// </summary>
    public long BaseRecordReference => BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(32));

    /// <summary>
    /// Header layout as read here: fixup offset at 4, fixup count at 6, first attribute offset at
    /// 20, flags at 22, used size at 24, base reference at 32.
    /// </summary>
    private ushort Flags => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(22));

    private ushort FirstAttributeOffset => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(20));

    private uint UsedSize => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(24));

    /// <summary>
    /// Parses one MFT record, or returns false if the bytes are not a valid one.
    /// `MFT_RECORD_SIZE` may be less than a cluster; the caller slices out the records itself.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> record, int bytesPerSector, out NtfsFileRecord? result)
    {
        result = null;
        // 48 bytes cover every header field this class reads, the last being BaseRecordReference
        // at bytes 32 to 39.
        if (record.Length < 48 || bytesPerSector <= 0)
        {
            return false;
        }

        // The magic is checked on the caller's span, so a slot that is not a record is rejected
        // before anything is copied.
        if (BinaryPrimitives.ReadUInt32LittleEndian(record) != Magic)
        {
            return false;
        }

        // The fixups rewrite bytes, so they work on a private copy and the caller's buffer is left
        // as it was.
        var data = record.ToArray();
        if (!ApplyFixups(data))
        {
            return false;
        }

        return TryFinish(data, out result);
    }

    private static bool TryFinish(byte[] data, out NtfsFileRecord? result)
    {
        result = null;
        var record = new NtfsFileRecord(data);

        // Below 42 the first attribute would overlap the header fields, and at or past the end
        // Attributes would start outside the record.
        if (record.FirstAttributeOffset < 42 || record.FirstAttributeOffset >= data.Length)
        {
            return false;
        }

        // UsedSize bounds the attribute walk, so it may not claim more bytes than were read.
        if (record.UsedSize > data.Length)
        {
            return false;
        }

        result = record;
        return true;
    }

    /// <summary>
    /// Undoes the Update Sequence Array protection.
    ///
    /// A fixup exists to detect a torn write: NTFS overwrites the last two bytes of every
    /// 512-byte stride of a record with a shared signature, and keeps the real bytes in the fixup
    /// array. Reading a record therefore means putting those bytes back, and — being
    /// read-only — checking that each signature still matches. A mismatch means the record was
    /// interrupted mid-write; it is reported rather than returned with a whole sector of
    /// garbage inside it.
    /// </summary>
    private static bool ApplyFixups(byte[] data)
    {
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));

        // The array holds one entry per 512-byte stride, whatever the sector size, plus the signature itself.
        if (count < 1)
        {
            return false;
        }

        // The first entry is the signature and the rest are one per stride. A 1024-byte record has
        // count 3, giving 2 strides whose saved bytes sit at offset+2 and offset+4.
        var sectors = count - 1;
        if (sectors * 512 > data.Length)
        {
            return false;
        }

        // The whole array, signature included, has to lie inside the record, or the reads below
        // would run past its end.
        if (offset + (count * 2) > data.Length)
        {
            return false;
        }

        var signature = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));

        for (var i = 0; i < sectors; i++)
        {
            // The last two bytes of each 512-byte stride: 510 for stride 0, 1022 for stride 1.
            var sectorEnd = ((i + 1) * 512) - 2;
            if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(sectorEnd)) != signature)
            {
                return false;
            }

            var realBytes = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 2 + (i * 2)));
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(sectorEnd), realBytes);
        }

        return true;
    }

    /// <summary>The record's attributes, in on-disk order. The list ends at the 0xFFFFFFFF terminator.</summary>
    public IEnumerable<NtfsAttribute> Attributes()
    {
        int offset = FirstAttributeOffset;
        // The walk stops at whichever is smaller, the size the header claims or the bytes actually
        // held.
        var limit = Math.Min((int)UsedSize, _data.Length);

        // At least 8 bytes are needed to read an attribute's type and length.
        while (offset + 8 <= limit)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset)) == uint.MaxValue)
            {
                yield break;
            }

            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset + 4));
            // Without the 16-byte minimum a zero length would never advance the offset. A damaged
            // attribute ends the list quietly instead of throwing.
            if (length < 16 || offset + length > limit)
            {
                yield break;
            }

            yield return new NtfsAttribute(_data, offset, length);
            offset += length;
        }
    }

    /// <summary>
    /// The first attribute with this type and name in this record. For a file that is too
    /// fragmented for one record, attributes can live in extension records listed by an
    /// AttributeList attribute; that list is not followed here.
    /// </summary>
    public NtfsAttribute? FindAttribute(NtfsAttributeType type, string name = "")
    {
        foreach (var attribute in Attributes())
        {
            // Names compare ordinally and exactly. The default "" matches only an unnamed
            // attribute.
            if (attribute.Type == type &&
                string.Equals(attribute.Name, name, StringComparison.Ordinal))
            {
                return attribute;
            }
        }

        return null;
    }
}
