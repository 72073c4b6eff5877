/*
 * Checks Windows platform helpers one at a time: JSON messages sent line by line over a stream,
 * the byte layouts the partition table writer builds for GPT and MBR disks, shared volume locks,
 * and RGB565 screenshots turned into BMP files. Each test builds its input, calls one routine,
 * then reads fields back at fixed byte offsets or compares records by value.
 */
using System.Buffers.Binary;
using System.Text.Json;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows;
using VelsaNia.Platform.Windows.HyperV;
using Xunit;

namespace VelsaNia.Tests;

public sealed class WindowsPlatformTests
{
    /// <summary>
    /// The shift is an int; the long field makes products such as 1024 * MiB long arithmetic.
    /// </summary>
    private const long MiB = 1 << 20;

    [Fact]
    public async Task PipeLinesCarryARestoreRequestItsEventsAndItsAnswer()
    {
        var disk = new DiskInfo(2, "Stick", "S1", StorageBusType.Usb, 64 * MiB, 512, PartitionStyle.Gpt, Guid.NewGuid().ToString(),
            [new PartitionInfo(1, MiB, 8 * MiB, PartitionRole.BasicData, PartitionTypes.BasicData.ToString(), Guid.NewGuid(), "data", false)], true);
        // The newline in Secret checks that JSON escapes it, so the secret cannot split the
        // one-object-per-line stream.
        var request = new ServiceRequest
        {
            Op = "restore", Secret = "pass\nword", Lang = "cs",
            Restore = new RestoreRequest { Repository = @"\\nas\backups", SnapshotId = "s1", Target = RestoreTarget.Disk, Disk = disk },
        };
        var progress = new ServiceResponse { Event = "progress", Progress = new RestoreJobProgress(1, 2, 50, 4 * MiB, MiB, TimeSpan.FromSeconds(4)) };
        var answer = new ServiceResponse { Error = "gone", Problem = new FriendlyError(ErrorKind.Gone, ErrorSide.Target, "gone", null, "raw") };

        // Client and service write on the same kind of stream the pipe is; one object per line.
        var pipe = new MemoryStream();
        await ServicePipe.WriteLineAsync(pipe, JsonSerializer.Serialize(request, ServicePipe.Json));
        await ServicePipe.WriteLineAsync(pipe, JsonSerializer.Serialize(progress, ServicePipe.Json));
        await ServicePipe.WriteLineAsync(pipe, JsonSerializer.Serialize(answer, ServicePipe.Json));
        // Rewinds so the reads start at the first line written.
        pipe.Position = 0;

        var read = JsonSerializer.Deserialize<ServiceRequest>((await ServicePipe.ReadLineAsync(pipe))!, ServicePipe.Json)!;
        var readProgress = JsonSerializer.Deserialize<ServiceResponse>((await ServicePipe.ReadLineAsync(pipe))!, ServicePipe.Json)!;
        var readAnswer = JsonSerializer.Deserialize<ServiceResponse>((await ServicePipe.ReadLineAsync(pipe))!, ServicePipe.Json)!;

        Assert.Equal("pass\nword", read.Secret);
        // Disk is nulled on both sides because a record compares its partition list by reference,
        // and the list read back is a new one; the partition is compared separately below.
        Assert.Equal(request.Restore with { Disk = null }, read.Restore! with { Disk = null });
        Assert.Equal(disk.Partitions[0], read.Restore!.Disk!.Partitions.Single());
        Assert.Equal(progress, readProgress);
        Assert.Equal(answer, readAnswer);
        // After the three lines, the end of the stream reads as null.
        Assert.Null(await ServicePipe.ReadLineAsync(pipe));
    }

    [Fact]
    public void GptLayoutListsEveryPartitionInItsEntry()
    {
        var diskId = Guid.NewGuid();
        var efi = new PartitionInfo(1, MiB, 100 * MiB, PartitionRole.EfiSystem, PartitionTypes.EfiSystem.ToString(), Guid.NewGuid(), "EFI", false);
        var data = new PartitionInfo(2, 101 * MiB, 500 * MiB, PartitionRole.BasicData, PartitionTypes.BasicData.ToString(), Guid.NewGuid(), "data", false, 1UL << 63);
        // The partitions are listed out of disk order, data at 101 MiB before EFI at 1 MiB, so the
        // check on the second entry shows that Layout sorts them.
        var table = new PartitionTable(PartitionStyle.Gpt, diskId.ToString(), 512, 1024 * MiB, [data, efi]);

        byte[] layout = WindowsPartitionTableWriter.Layout(table, 1024 * MiB);

        // A 48-byte header plus one 144-byte entry per partition: 48 + 2 * 144 = 336.
        Assert.Equal(48 + 2 * 144, layout.Length);
        Assert.Equal(2, BinaryPrimitives.ReadInt32LittleEndian(layout.AsSpan(4)));
        Assert.Equal(diskId, new Guid(layout.AsSpan(8, 16)));
        // The offset is stored in bytes: 34 sectors of 512 bytes, 17408.
        Assert.Equal(34 * 512, BinaryPrimitives.ReadInt64LittleEndian(layout.AsSpan(24)));
        // Entries in disk order.
        Span<byte> second = layout.AsSpan(48 + 144, 144);
        Assert.Equal(data.Offset, BinaryPrimitives.ReadInt64LittleEndian(second[8..]));
        Assert.Equal(data.Length, BinaryPrimitives.ReadInt64LittleEndian(second[16..]));
        Assert.Equal(PartitionTypes.BasicData, new Guid(second.Slice(32, 16)));
        Assert.Equal(data.PartitionId, new Guid(second.Slice(48, 16)));
        Assert.Equal(data.Attributes, BinaryPrimitives.ReadUInt64LittleEndian(second[64..]));
        // "data" in UTF-16 takes 8 bytes.
        Assert.Equal("data", System.Text.Encoding.Unicode.GetString(second.Slice(72, 8)));
    }

    [Fact]
    public void MbrLayoutDescribesEachLogicalPartitionInAGroupOfFour()
    {
        var extended = new PartitionInfo(2, 100 * MiB, 300 * MiB, PartitionRole.Unknown, "0f", null, null, false);
        var first = new PartitionInfo(5, 101 * MiB, 100 * MiB, PartitionRole.BasicData, "07", null, null, false);
        var second = new PartitionInfo(6, 202 * MiB, 100 * MiB, PartitionRole.BasicData, "07", null, null, false);
        var primary = new PartitionInfo(1, MiB, 99 * MiB, PartitionRole.BasicData, "07", null, null, true);
        // The two logical partitions, numbers 5 and 6, lie inside the extended partition, which
        // runs from 100 MiB to 400 MiB.
        var table = new PartitionTable(PartitionStyle.Mbr, "1a2b3c4d", 512, 1024 * MiB, [primary, extended, first, second]);

        byte[] layout = WindowsPartitionTableWriter.Layout(table, 1024 * MiB);
        Span<byte> Entry(int i) => layout.AsSpan(48 + i * 144, 144);

        // Four slots for the primary table, then a group of four for each logical partition: 4 + 2
        // * 4 = 12.
        Assert.Equal(12, BinaryPrimitives.ReadInt32LittleEndian(layout.AsSpan(4)));
        Assert.Equal(0x1a2b3c4du, BinaryPrimitives.ReadUInt32LittleEndian(layout.AsSpan(8)));
        Assert.Equal(1, Entry(0)[33]);
        Assert.Equal(0x0f, Entry(1)[32]);
        Assert.Equal(0, Entry(2)[32]);
        // The first logical partition's boot record opens the extended partition.
        Assert.Equal(first.Offset, BinaryPrimitives.ReadInt64LittleEndian(Entry(4)[8..]));
        // The first logical partition begins 1 MiB after the extended partition starts, so the gap
        // is 1048576 / 512 = 2048 sectors.
        Assert.Equal(MiB / 512, BinaryPrimitives.ReadUInt32LittleEndian(Entry(4)[36..]));
        // The link to the second one's boot record, which lies as far before it.
        Assert.Equal(0x05, Entry(5)[32]);
        Assert.Equal(second.Offset - MiB, BinaryPrimitives.ReadInt64LittleEndian(Entry(5)[8..]));
        // The second partition ends at 302 MiB and its link starts at 201 MiB, so the link covers
        // 101 MiB.
        Assert.Equal(second.End - (second.Offset - MiB), BinaryPrimitives.ReadInt64LittleEndian(Entry(5)[16..]));
        Assert.Equal(second.Offset, BinaryPrimitives.ReadInt64LittleEndian(Entry(8)[8..]));
        // The last logical partition has no link after it, so that slot stays empty.
        Assert.Equal(0, Entry(9)[32]);
    }

    [Fact]
    public void AVolumeStaysLockedUntilTheLastInstanceThatJoinedItsLockIsDisposed()
    {
        var volume = new VolumeInfo(@"\\?\Volume{" + Guid.NewGuid() + @"}\", [], "data", "NTFS", VolumeKind.Fixed, MiB, 0, 4096, false, false, [], VolumeExclusionReason.None);
        var device = new OneHandleDevice();

        // The owner takes the device's single lock.
        var owner = new VolumeLocks([volume], device, TimeSpan.Zero, TimeSpan.Zero);
        // The device is already locked, so this instance cannot take a lock of its own and must
        // join the owner's.
        using var joined = new VolumeLocks([volume], device, TimeSpan.Zero, TimeSpan.Zero);
        owner.Dispose();

        // The lock is still held, because joined has not been disposed yet.
        Assert.True(device.Locked);
        joined.Dispose();
        Assert.False(device.Locked);
    }

    /// <summary>A volume that, like a real one, takes one exclusive lock at a time.</summary>
    private sealed class OneHandleDevice : IZamykaniSvazku, IDisposable
    {
        public bool Locked { get; private set; }

        /// <summary>
        /// When the device is free, it marks itself locked and returns itself as the lock handle,
        /// so disposing that handle frees it again. When it is already locked, no handle comes
        /// back.
        /// </summary>
        public (IDisposable? Zamek, bool Zkusim) Zkusit(string volumeId)
        {
            if (Locked)
                return (null, true);
            Locked = true;
            return (this, true);
        }

        public void Dispose() => Locked = false;
    }

    [Fact]
    public void ScreenshotBecomesABottomUpBitmap()
    {
        // Two rows of one pixel each: red above blue.
        byte[] pixels = [0x00, 0xF8, 0x1F, 0x00];

        byte[] bmp = Rgb565Bitmap.ToBmp(pixels, 1, 2);

        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
        Assert.Equal(bmp.Length, BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(2)));
        // A 54-byte header, then two rows of one pixel each: three colour bytes padded to four.
        Assert.Equal(54 + 2 * 4, bmp.Length);
        // Rows are stored bottom up in blue-green-red order, so the first row in the file is the
        // blue pixel.
        Assert.Equal(new byte[] { 0xFF, 0, 0 }, bmp[54..57]);
        Assert.Equal(new byte[] { 0, 0, 0xFF }, bmp[58..61]);
    }
}
