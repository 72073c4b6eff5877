using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// BitLocker detection for volumes. The first sector of a BitLocker-encrypted volume is an NTFS-style
/// boot sector whose file-system label is replaced by '-FVE-FS-'.
/// <see cref="IsEncrypted(IPlatform, DiskInfo, long)"/> reads a volume's first sector straight off the
/// physical disk, with no file-system interface involved. <see cref="DecryptedBy(BackupRepository, DiskSnapshot)"/>/
/// <see cref="DecryptedBy(SnapshotHeader)"/> name the source volumes that were BitLocker-encrypted,
/// from the repository's own per-volume snapshot headers.
/// </summary>
/// <remarks>
/// <see cref="RequireEncryptedStorage(BackupRepository, IPlatform, IEnumerable{VolumeInfo}, IReadOnlyList{DiskInfo}?)"/>/
/// <see cref="RequireEncryptedStorageForFolders(BackupRepository, IPlatform, IEnumerable{string})"/> throw a
/// <see cref="RepositoryException"/> when an unencrypted repository would be written to an encrypted volume.
/// </remarks>
public static class BitLocker
{
    /// <summary>The encrypted-volume signature ("-FVE-FS-"), at offset 3 of the boot sector.</summary>
    private static ReadOnlySpan<byte> Signature => "-FVE-FS-"u8;

    /// <summary>True when <paramref name="firstSector"/> carries the BitLocker signature.</summary>
    public static bool HasSignature(ReadOnlySpan<byte> firstSector)
        => firstSector.Length >= 3 + Signature.Length
           && firstSector.Slice(3, Signature.Length).SequenceEqual(Signature);

    /// <summary>
    /// Reads the first sector at <paramref name="partitionOffset"/> (a volume's <see cref="VolumeDiskExtent.Offset"/>)
    /// and reports whether it carries the BitLocker signature.
    /// </summary>
    public static bool IsEncrypted(IPlatform platform, DiskInfo disk, long partitionOffset)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(disk);
        // The signature needs only the first 11 bytes (offset 3 plus 8), so 512 is a safe fallback
        // when the disk reports no sector size.
        byte[] sector = new byte[disk.BytesPerSector > 0 ? disk.BytesPerSector : 512];
        using (IRandomAccessReader reader = platform.OpenReader(disk.DevicePath))
        {
            // The offset is from the start of the raw device, so this reads the volume's own boot
            // sector, not the disk's.
            reader.ReadExact(partitionOffset, sector);
            return HasSignature(sector);
        }
    }

    /// <summary>
    /// Reads the BitLocker signature off a volume's real-data extent.
    /// </summary>
    public static bool IsEncrypted(IPlatform platform, VolumeInfo volume, IReadOnlyList<DiskInfo> disks)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(disks);
        // A zero-length extent has no sector to read, so such a volume, or one whose disk number
        // isn't in the list, counts as not encrypted instead of throwing.
        VolumeDiskExtent extent = volume.DiskExtents.FirstOrDefault(static e => e.CoversRealSpace);
        DiskInfo? disk = extent.Length == 0
            ? null
            : disks.FirstOrDefault(d => d.Number == extent.DiskNumber);
        return disk is not null && IsEncrypted(platform, disk, extent.Offset);
    }

    /// <summary>
    /// The note-facing variant: a volume whose raw layout can't be read right now reads as "not
    /// flaggable" rather than "encrypted but unconfirmed", so it never shows a misleading note.
    /// </summary>
    public static bool IsEncryptedForNote(IPlatform platform, DiskInfo disk, long partitionOffset)
    {
        try
        {
            return IsEncrypted(platform, disk, partitionOffset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed; anything else still propagates.
            return false;
        }
    }

    public static bool IsEncryptedForNote(IPlatform platform, VolumeInfo volume)
    {
        try
        {
            // Disk enumeration sits inside the try, so its I/O or access failures also read as
            // false.
            return IsEncrypted(platform, volume, platform.EnumerateDisks());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The volume names of <paramref name="point"/>'s parts whose snapshot headers mark them as
    /// BitLocker-encrypted. Empty when none was.
    /// </summary>
    public static IReadOnlyList<string> DecryptedBy(BackupRepository repository, DiskSnapshot point)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(point);
        // Every part's header is read from the repository, so a missing or unreadable snapshot
        // file fails the whole call.
        return point.Parts
            .Select(part => SnapshotManifest.ReadHeader(repository.Layout.SnapshotFile(part.SnapshotId)))
            .Where(static header => header.EncryptedByBitLocker)
            .Select(static header => header.VolumeName)
            .ToList();
    }

    /// <inheritdoc cref="DecryptedBy(BackupRepository, DiskSnapshot)"/>
    public static IReadOnlyList<string> DecryptedBy(SnapshotHeader point)
    {
        ArgumentNullException.ThrowIfNull(point);
        return point.EncryptedByBitLocker ? [point.VolumeName] : [];
    }

    /// <summary>
    /// Every <see cref="VolumeKind.Fixed"/> volume of <paramref name="platform"/> that carries the
    /// BitLocker signature; volumes whose raw layout can't be read are skipped.
    /// </summary>
    public static IReadOnlyList<VolumeInfo> EncryptedVolumes(IPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(platform);
        IReadOnlyList<DiskInfo> disks = platform.EnumerateDisks();
        List<VolumeInfo> encrypted = [];
        // Only fixed volumes are probed; other kinds are never listed.
        foreach (VolumeInfo volume in platform.EnumerateVolumes().Where(static v => v.Kind == VolumeKind.Fixed))
        {
            try
            {
                if (IsEncrypted(platform, volume, disks)) encrypted.Add(volume);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Couldn't read a volume's raw layout right now — not a reason to block the caller.
            }
        }
        return encrypted;
    }

    /// <summary>
    /// Throws a <see cref="RepositoryException"/> when <paramref name="repository"/> is an *unencrypted*
    /// repository and any of <paramref name="volumes"/> carries the BitLocker signature.
    /// </summary>
    public static void RequireEncryptedStorage(
        BackupRepository repository,
        IPlatform platform,
        IEnumerable<VolumeInfo> volumes,
        IReadOnlyList<DiskInfo>? disks = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(volumes);
        // An encrypted repository may go on any volume, so no disk is read at all.
        if (repository.IsEncrypted) return;
        List<VolumeInfo> covered = volumes.ToList();
        // Returning before enumerating disks avoids raw device access when nothing would be
        // checked.
        if (covered.Count == 0) return;
        // Callers that already hold the disk list can pass it in and skip a second enumeration.
        disks ??= platform.EnumerateDisks();
        // Unlike EncryptedVolumes, a read failure here propagates, so an unreadable volume stops
        // the write rather than letting it through.
        List<string> encrypted = covered.Where(v => IsEncrypted(platform, v, disks)).Select(v => v.DisplayName).ToList();
        if (encrypted.Count > 0)
            throw new RepositoryException(Strings.ErrorBitLockerNeedsPassphrase(string.Join(", ", encrypted)), null);
    }

    /// <summary>
    /// <see cref="RequireEncryptedStorage(BackupRepository, IPlatform, IEnumerable{VolumeInfo}, IReadOnlyList{DiskInfo}?)"/>
    /// for a set of backup root folders — mapped to their containing volumes (deduplicated) and then
    /// checked; a folder whose volume couldn't be resolved is simply not counted as covering any
    /// volume.
    /// </summary>
    public static void RequireEncryptedStorageForFolders(
        BackupRepository repository,
        IPlatform platform,
        IEnumerable<string> folders)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(folders);
        if (repository.IsEncrypted) return;
        IReadOnlyList<VolumeInfo> volumes = platform.EnumerateVolumes();
        // Folders with no resolvable volume yield null and are dropped by OfType, so they never
        // trigger the check.
        IEnumerable<VolumeInfo?> containing = folders.Select(folder => VolumeInfo.Containing(volumes, folder));
        RequireEncryptedStorage(repository, platform,
            containing.OfType<VolumeInfo>().DistinctBy(static v => v.Id));
    }
}
