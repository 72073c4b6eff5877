using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Makes a rescue medium out of a disk: the live image written over it byte for byte, then the
/// VELSANIA-KE volume with the key, the settings and the installer in a partition of its own past
/// the image (<see cref="RescueMediumLayout"/>), then a read-back of all that was written.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsImageMediumWriter
{
    private const int ChunkBytes = 4 << 20;

    /// <summary>How long Windows is given to mount the new key volume before its id is named instead of a letter.</summary>
    private static readonly TimeSpan MountWait = TimeSpan.FromSeconds(15);

    /// <returns>
    /// Where the key volume is mounted, such as <c>E:\</c> (its volume id when it got no letter),
    /// or null when the disk had no room past the image for it.
    /// </returns>
    public static string? Write(
        DiskInfo disk,
        string imagePath,
        string? keyFileJson,
        RescueMediumSettings settings,
        string? installerPath,
        Action<RescueMediaProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(settings);

        if (!File.Exists(imagePath))
            throw new FileNotFoundException(Strings.ErrorRescueImageMissing(imagePath), imagePath);

        var platform = new WindowsPlatform();
        List<VolumeInfo> volumes = VolumesOn(platform, disk.Number);
        if (volumes.Any(volume => volume.IsSystem))
            throw new IOException(Strings.ErrorRescueMediumSystemDisk(disk.Number, disk.DisplayName));

        long imageBytes = new FileInfo(imagePath).Length;
        if (disk.SizeBytes < imageBytes)
            throw new IOException(Strings.ErrorRescueMediumTooSmall(Format.Size(imageBytes), Format.Size(disk.SizeBytes)));

        // The old table goes first, so Windows lets go of the disk's volumes before their space
        // is written over.
        progress?.Invoke(new RescueMediaProgress(RescueMediaStep.Partitioning, string.Empty));
        WindowsPartitionTableWriter.Clear(disk.DevicePath, PartitionTable.FromDisk(disk), volumes);

        RescueMediumLayout.Plan? plan;
        IReadOnlyList<RescueMediumLayout.Write> writes = [];
        using (var writer = new WindowsDiskWriter(disk.DevicePath, []))
        {
            CopyImage(imagePath, imageBytes, writer, progress, cancellationToken);

            using (var image = new ImageFile(imagePath))
                plan = RescueMediumLayout.For(PartitionTableReader.Read(image, 0, imageBytes), imageBytes, writer.Length);

            // No room past the image: the medium starts all the same, only without the key.
            if (plan is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(new RescueMediaProgress(RescueMediaStep.WritingKey, string.Empty));
                byte[] keyVolume = RescueKeyVolume.Create(plan.KeyPartition.Length, keyFileJson, settings.ToJson(), installerPath);
                writes = RescueMediumLayout.WritesFor(plan, writer.Length, keyVolume);
                foreach (RescueMediumLayout.Write write in writes)
                    writer.WriteExact(write.Offset, write.Bytes);
            }

            writer.Flush();
        }

        Verify(disk, imagePath, imageBytes, writes, progress, cancellationToken);

        WindowsPartitionTableWriter.Refresh(disk.DevicePath);
        string? keyRoot = plan is null ? null : WaitForKeyVolume(platform, disk.Number, plan.KeyPartition.Offset);

        progress?.Invoke(new RescueMediaProgress(RescueMediaStep.Done, string.Empty));
        return keyRoot;
    }

    /// <summary>Writes the image from the start of the disk.</summary>
    private static void CopyImage(string imagePath, long imageBytes, IRandomAccessWriter writer,
        Action<RescueMediaProgress>? progress, CancellationToken cancellationToken)
    {
        using FileStream image = new(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, FileOptions.SequentialScan);
        byte[] chunk = new byte[ChunkBytes];
        long done = 0;
        int reported = -1;

        Report(progress, RescueMediaStep.ApplyingImage, 0, imageBytes, ref reported);
        int read;
        while ((read = image.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteExact(done, chunk.AsSpan(0, read));
            done += read;
            Report(progress, RescueMediaStep.ApplyingImage, done, imageBytes, ref reported);
        }
    }

    /// <summary>
    /// Reads back what was written and compares it: the image, with the table and key writes that
    /// replaced some of its sectors laid over it, then the writes past its end.
    /// </summary>
    private static void Verify(DiskInfo disk, string imagePath, long imageBytes, IReadOnlyList<RescueMediumLayout.Write> writes,
        Action<RescueMediaProgress>? progress, CancellationToken cancellationToken)
    {
        using SafeFileHandle device = WindowsRawDevice.Open(disk.DevicePath);
        using SafeFileHandle image = File.OpenHandle(imagePath);
        int sector = disk.BytesPerSector > 0 ? disk.BytesPerSector : 512;
        List<RescueMediumLayout.Write> beyond = writes.Where(write => write.Offset >= imageBytes).ToList();
        long total = imageBytes + beyond.Sum(write => (long)write.Bytes.Length);
        byte[] expected = new byte[ChunkBytes];
        byte[] actual = new byte[ChunkBytes + 2 * sector];
        long done = 0;
        int reported = -1;

        Report(progress, RescueMediaStep.Verifying, 0, total, ref reported);
        for (long at = 0; at < imageBytes; at += ChunkBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int length = (int)Math.Min(ChunkBytes, imageBytes - at);
            if (RandomAccess.Read(image, expected.AsSpan(0, length), at) < length)
                throw new IOException(Strings.ErrorRescueMediumVerifyFailed(imagePath));
            foreach (RescueMediumLayout.Write write in writes)
                Overlay(expected, at, length, write);

            Check(device, at, expected.AsSpan(0, length), actual, sector, disk.DisplayName);
            done += length;
            Report(progress, RescueMediaStep.Verifying, done, total, ref reported);
        }

        foreach (RescueMediumLayout.Write write in beyond)
        {
            for (int from = 0; from < write.Bytes.Length; from += ChunkBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int length = Math.Min(ChunkBytes, write.Bytes.Length - from);
                Check(device, write.Offset + from, write.Bytes.AsSpan(from, length), actual, sector, disk.DisplayName);
                done += length;
                Report(progress, RescueMediaStep.Verifying, done, total, ref reported);
            }
        }
    }

    /// <summary>Lays the part of <paramref name="write"/> that falls into the chunk at <paramref name="at"/> over it.</summary>
    private static void Overlay(byte[] chunk, long at, int length, RescueMediumLayout.Write write)
    {
        long from = Math.Max(at, write.Offset);
        long to = Math.Min(at + length, write.Offset + write.Bytes.Length);
        if (from < to)
            write.Bytes.AsSpan((int)(from - write.Offset), (int)(to - from)).CopyTo(chunk.AsSpan((int)(from - at)));
    }

    /// <summary>Reads the device at <paramref name="offset"/>, in whole sectors, and compares.</summary>
    private static void Check(SafeFileHandle device, long offset, ReadOnlySpan<byte> expected, byte[] buffer, int sector, string where)
    {
        long start = offset / sector * sector;
        int lead = (int)(offset - start);
        int length = (lead + expected.Length + sector - 1) / sector * sector;

        int read = WindowsRawDevice.Read(device, start, buffer.AsSpan(0, length));
        if (read < lead + expected.Length || !buffer.AsSpan(lead, expected.Length).SequenceEqual(expected))
            throw new IOException(Strings.ErrorRescueMediumVerifyFailed(where));
    }

    /// <summary>Reports a step's percentage, once per whole percent.</summary>
    private static void Report(Action<RescueMediaProgress>? progress, RescueMediaStep step, long done, long total, ref int reported)
    {
        int percent = total > 0 ? (int)(done * 100 / total) : 100;
        if (progress is null || percent == reported)
            return;

        reported = percent;
        progress(new RescueMediaProgress(step, percent.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Waits for Windows to mount the key partition and names where it went.</summary>
    private static string? WaitForKeyVolume(WindowsPlatform platform, int diskNumber, long offset)
    {
        DateTime until = DateTime.UtcNow + MountWait;
        VolumeInfo? key = null;

        while (true)
        {
            key = VolumesOn(platform, diskNumber).FirstOrDefault(volume
                => volume.DiskExtents.Any(extent => extent.DiskNumber == diskNumber && extent.Offset == offset));

            if (key is { MountPoints.Count: > 0 })
                return key.MountPoints[0];
            if (DateTime.UtcNow >= until)
                return key?.Id;

            Thread.Sleep(500);
        }
    }

    private static List<VolumeInfo> VolumesOn(WindowsPlatform platform, int diskNumber)
        => platform.EnumerateVolumes().Where(volume => volume.DiskNumbers.Contains(diskNumber)).ToList();

    /// <summary>The image file, read at any offset, for reading the partition table in it.</summary>
    private sealed class ImageFile(string path) : IRandomAccessReader
    {
        private readonly SafeFileHandle _handle = File.OpenHandle(path);

        public long Length => RandomAccess.GetLength(_handle);

        public void ReadExact(long offset, Span<byte> buffer)
        {
            if (RandomAccess.Read(_handle, buffer, offset) < buffer.Length)
                throw new EndOfStreamException();
        }

        public void Dispose() => _handle.Dispose();
    }
}
