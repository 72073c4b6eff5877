using System.Text.Json.Serialization;
using VelsaNia.Engine.Volumes;          // DiskInfo

namespace VelsaNia.Engine.Jobs;

/// <summary>
/// What tells a disk apart from others after a reboot. The disk index is only the order the disks
/// were enumerated in; a different cable layout flips the indexes and the new 0 is the OTHER disk.
/// The serial the drive reports is the identity; model, size and disk id are a second test for
/// disks without a serial. Empty fields are not matched, so a match never comes from what was not read.
/// </summary>
public sealed record JobDisk
{
    /// <summary>The drive's own serial number; null where nothing trustworthy came back.</summary>
    [JsonPropertyName("serial")] public string? SerialNumber { get; init; }

    /// <summary>Vendor + product, trimmed; may be null.</summary>
    [JsonPropertyName("model")] public string? Model { get; init; }

    /// <summary>Bytes; must match exactly for the same disk.</summary>
    [JsonPropertyName("size")] public long SizeBytes { get; init; }

    /// <summary>Disk identifier, used for disks without a serial; may be null.</summary>
    [JsonPropertyName("diskId")] public string? DiskId { get; init; }

    /// <summary>Take the identity of a disk, with blank fields stored as null.</summary>
    public static JobDisk From(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // Blank strings become null, so Matches treats an empty serial as unread rather than as a
        // value.
        return new JobDisk { SerialNumber = Text(disk.SerialNumber), Model = Text(disk.Model), SizeBytes = disk.SizeBytes, DiskId = Text(disk.DiskId) };
    }

    /// <summary>Same disk as this one was recorded as: size always; identity is the serial when one
    /// was recorded, else — only for a disk that reports no serial — the disk id and the model.</summary>
    public bool Matches(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // Size is compared first and must be exact; a disk of another size never matches, whatever
        // its serial.
        if (disk.SizeBytes != SizeBytes)
            return false;
        // When a serial was recorded it alone decides; a disk id or model match cannot override a
        // serial mismatch.
        if (Text(SerialNumber) is not null)
            return Stejne(disk.SerialNumber, SerialNumber);
        // The fallback needs the live disk to report no serial and a recorded disk id; model is
        // compared too, and two null models count as equal.
        return Text(disk.SerialNumber) is null
            && Text(DiskId) is not null && Stejne(disk.DiskId, DiskId)
            && Stejne(disk.Model, Model);
    }

    /// <summary>
    /// The disk this job points at, and how many disks qualified. For a job without a disk it is the
    /// disk with the number in <see cref="BackupJob.What"/>, so old jobs are unchanged. For one with a
    /// disk, every disk that <see cref="Matches"/> it counts, and only a single match is returned.
    /// </summary>
    public static (DiskInfo? Disk, int Count) Find(BackupJob job, IEnumerable<DiskInfo> disks)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(disks);
        if (job.Disk is null)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 2" give -1 and
            // no disk is chosen.
            int cislo = int.TryParse(job.What, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : -1;
            var d = cislo < 0 ? null : disks.FirstOrDefault(dd => dd.Number == cislo);
            return (d, d is null ? 0 : 1);
        }
        // All matches are counted so the caller can tell "none" (0) from "ambiguous" (2 or more);
        // both return a null disk.
        var shody = disks.Where(job.Disk.Matches).ToList();
        return (shody.Count == 1 ? shody[0] : null, shody.Count);
    }

    static string? Text(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    static bool Stejne(string? a, string? b)
        => string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
}
