namespace VelsaNia.Engine.Repository;

/// <summary>
/// Where a stored block lies: its PACK file, the offset of its encoded body in that file and the
/// body's length. The index keeps it in bytes 32 to 47 of each record (int32, int64, int32,
/// little-endian).
/// </summary>
/// <param name="PackNumber">Number of the PACK file, as in 000042.pack.</param>
/// <param name="Offset">Offset of the encoded body from the start of the pack, past its header.</param>
/// <param name="Length">Length of the encoded body (codec byte, payload and tag).</param>
public readonly record struct BlockLocation(int PackNumber, long Offset, int Length);
