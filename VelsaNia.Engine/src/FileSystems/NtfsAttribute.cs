using System.Buffers.Binary;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Attribute of the file record - view into a part of the file record buffer.
/// </summary>
public sealed class NtfsAttribute
{
    private readonly byte[] _record;
    private readonly int _offset;
    private readonly int _length;

    internal NtfsAttribute(byte[] record, int offset, int length)
    {
        _record = record;
        _offset = offset;
        _length = length;
    }

    /// <summary>
    /// Part of the record containing the attribute.
    /// </summary>
    private ReadOnlySpan<byte> Span => _record.AsSpan(_offset, _length);

    /// <summary>
    /// Type of the attribute.
    /// </summary>
    public NtfsAttributeType Type => (NtfsAttributeType)BinaryPrimitives.ReadUInt32LittleEndian(Span);

    /// <summary>
    /// True if the attribute value is not stored in the record, but in clusters.
    /// </summary>
    public bool IsNonResident => Span[8] != 0;

    /// <summary>
    /// Attribute name - empty for the main attributes, set for the extra ones (data streams etc.).
    /// </summary>
    public string Name
    {
        get
        {
            byte nameLength = Span[9];
            if (nameLength == 0)
            {
                return string.Empty;
            }

            ushort nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(Span[10..]);
            // A name that would run past the attribute is treated as absent rather than read from
            // the next attribute's bytes.
            if (nameOffset + nameLength * 2 > _length)
            {
                return string.Empty;
            }

            var name = new char[nameLength];
            for (int i = 0; i < nameLength; i++)
            {
                // UTF-16 Little Endian - like everything in the NTFS layout.
                name[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(Span[(nameOffset + i * 2)..]);
            }

            return new string(name);
        }
    }

    /// <summary>
    /// Length of the value in bytes - data size of the value for a non-resident attribute and its length in a resident one.
    /// </summary>
    public long DataLength => IsNonResident ? BinaryPrimitives.ReadInt64LittleEndian(Span[48..]) : BinaryPrimitives.ReadUInt32LittleEndian(Span[16..]);

    /// <summary>
    /// Value of a resident attribute straight from the record.
    /// </summary>
    public ReadOnlySpan<byte> ResidentValue
    {
        get
        {
            if (IsNonResident)
            {
                throw new InvalidOperationException("The attribute is non-resident - its value lies on disk, not in the record.");
            }

            int valueLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(Span[16..]);
            ushort valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(Span[20..]);
            // A length above int.MaxValue turns negative after the cast, which is why the negative
            // check is here.
            if (valueLength < 0 || valueOffset + valueLength > _length)
            {
                throw new InvalidDataException("The value of a resident attribute runs past its own length.");
            }

            return Span.Slice(valueOffset, valueLength);
        }
    }

    /// <summary>
    /// Data runs of a non-resident attribute.
    /// </summary>
    public List<NtfsDataRun> ReadDataRuns()
    {
        if (!IsNonResident)
        {
            throw new InvalidOperationException("The attribute is resident - its value sits in the record itself, it has no runs.");
        }

        ushort runsOffset = BinaryPrimitives.ReadUInt16LittleEndian(Span[32..]);
        // Only the start is checked here; runs that overrun the slice are rejected by the parser
        // itself.
        if (runsOffset >= _length)
        {
            throw new InvalidDataException("The data runs start past the end of the attribute.");
        }

        return NtfsDataRuns.Parse(Span[runsOffset..]);
    }

    public override string ToString()
    {
        return $"{Type}{(Name.Length > 0 ? ":" + Name : "")} ({(IsNonResident ? "non-resident" : "resident")}, {DataLength} B)";
    }
}
