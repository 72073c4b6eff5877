using System.Buffers.Binary;
using System.Globalization;

namespace VelsaNia.Engine.Chunking;

/// <summary>
/// The fingerprint of one chunk: 32 bytes, like a SHA-256 digest.
///
/// <para>This is a value type so a chunk index needs no object per entry, and so it already has an
/// equality and a hash code. Stored big-endian, four 64-bit values rather than an array.</para>
/// </summary>
public readonly struct ChunkId : IEquatable<ChunkId>, IComparable<ChunkId>
{
    /// <summary>
    /// Fixed at 32 so a SHA-256 or HMAC-SHA256 digest fits exactly; FromBytes rejects any other
    /// length.
    /// </summary>
    public const int Size = 32;

    /// <summary>
    /// Four words hold bytes 0-7, 8-15, 16-23 and 24-31, each read big-endian, so comparing _a
    /// first and _d last orders by the first byte first.
    /// </summary>
    private readonly ulong _a;
    private readonly ulong _b;
    private readonly ulong _c;
    private readonly ulong _d;

    private ChunkId(ulong a, ulong b, ulong c, ulong d)
    {
        _a = a;
        _b = b;
        _c = c;
        _d = d;
    }

    /// <summary>The zero fingerprint.</summary>
    public static ChunkId Empty => default;

    /// <summary>True for the zero fingerprint.</summary>
    public bool IsEmpty => (_a | _b | _c | _d) == 0;

    /// <summary>Reads a fingerprint from 32 bytes.</summary>
    public static ChunkId FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Exact length only: a shorter span would make ReadUInt64BigEndian throw partway, and a
        // longer one would drop its tail without a word.
        if (bytes.Length != Size)
            throw new ArgumentException($"A fingerprint must be exactly {Size} bytes, got {bytes.Length}.", nameof(bytes));

        return new ChunkId(
            BinaryPrimitives.ReadUInt64BigEndian(bytes),
            BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]),
            BinaryPrimitives.ReadUInt64BigEndian(bytes[16..]),
            BinaryPrimitives.ReadUInt64BigEndian(bytes[24..]));
    }

    /// <summary>Writes the 32 bytes into <paramref name="destination"/>, which must be long enough.</summary>
    public void WriteTo(Span<byte> destination)
    {
        // Longer destinations are allowed; only the first 32 bytes are written and the rest are
        // left as they were.
        if (destination.Length < Size)
            throw new ArgumentException($"Destination must be at least {Size} bytes.", nameof(destination));

        BinaryPrimitives.WriteUInt64BigEndian(destination, _a);
        BinaryPrimitives.WriteUInt64BigEndian(destination[8..], _b);
        BinaryPrimitives.WriteUInt64BigEndian(destination[16..], _c);
        BinaryPrimitives.WriteUInt64BigEndian(destination[24..], _d);
    }

    /// <summary>The first two lower-case hex characters of the fingerprint.</summary>
    public string Prefix => ToString()[..2];

    public override string ToString()
    {
        // Stack memory is enough here, since the size is a fixed 32 bytes.
        Span<byte> bytes = stackalloc byte[Size];
        WriteTo(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>Parses 64 hex characters.</summary>
    public static ChunkId Parse(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);

        // Length is checked before parsing, so a 63- or 65-character string fails here and not
        // inside byte.Parse.
        if (hex.Length != Size * 2)
            throw new FormatException($"A fingerprint must have {Size * 2} hex characters, got {hex.Length}.");

        Span<byte> bytes = stackalloc byte[Size];
        // Each pair of characters makes one byte, so "0a..." gives 0x0A as byte 0; upper- and
        // lower-case hex are both accepted.
        for (var i = 0; i < Size; i++)
            bytes[i] = byte.Parse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        return FromBytes(bytes);
    }

    public bool Equals(ChunkId other) =>
        _a == other._a && _b == other._b && _c == other._c && _d == other._d;

    public override bool Equals(object? obj) => obj is ChunkId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_a, _b, _c, _d);

    /// <summary>Compares two fingerprints as 32-byte strings, first byte first.</summary>
    public int CompareTo(ChunkId other)
    {
        // Unsigned comparison of the big-endian words matches comparing the 32 bytes as unsigned
        // bytes, in order.
        var comparison = _a.CompareTo(other._a);
        if (comparison != 0) return comparison;

        comparison = _b.CompareTo(other._b);
        if (comparison != 0) return comparison;

        comparison = _c.CompareTo(other._c);
        return comparison != 0 ? comparison : _d.CompareTo(other._d);
    }

    public static bool operator ==(ChunkId left, ChunkId right) => left.Equals(right);
    public static bool operator !=(ChunkId left, ChunkId right) => !left.Equals(right);
    public static bool operator <(ChunkId left, ChunkId right) => left.CompareTo(right) < 0;
    public static bool operator >(ChunkId left, ChunkId right) => left.CompareTo(right) > 0;
    public static bool operator <=(ChunkId left, ChunkId right) => left.CompareTo(right) <= 0;
    public static bool operator >=(ChunkId left, ChunkId right) => left.CompareTo(right) >= 0;
}
