using System;
using System.Security.Cryptography;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Outcome of a whole-disk clone: bytes copied, partitions handled, source bytes that could not be
/// read (and how many unreadable extents there were), elapsed time and bytes verified.
/// </summary>
public sealed record DiskCloneResult(
    long BytesCopied, int Partitions, long UnreadableBytes, long UnreadableCount, TimeSpan Elapsed,
    long BytesVerified = 0)
{
    /// <summary>True when any unreadable source bytes were recorded.</summary>
    public bool HasHoles => UnreadableBytes > 0;
}

/// <summary>
/// Progress of a disk clone.
/// </summary>
/// <param name="Elapsed">Wall time since the clone began.</param>
/// <param name="Verifying">True while the verification pass is running.</param>
public readonly record struct DiskCloneProgress(
    int PartIndex, int PartCount, PartitionInfo? Partition,
    long BytesCopied, long BytesTotal, TimeSpan Elapsed, bool Verifying = false)
{
    /// <summary>0.0-100.0 (0 when the total is unknown).</summary>
    public double Percent => BytesTotal > 0 ? BytesCopied * 100.0 / BytesTotal : 0;

    /// <summary>Average throughput since the clone began, or 0 before any time has elapsed.</summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesCopied / Elapsed.TotalSeconds : 0;

    /// <summary>
    /// Estimated time to go, extrapolated from <see cref="BytesPerSecond"/> (zero until any bytes have
    /// moved).
    /// </summary>
    public TimeSpan Remaining =>
        BytesPerSecond > 0 ? TimeSpan.FromSeconds((BytesTotal - BytesCopied) / BytesPerSecond) : TimeSpan.Zero;
}
