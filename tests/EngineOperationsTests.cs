/*
 * Drives engine operations directly, with no CLI, and checks their bytes with external tools. A
 * disk clone and a file-browse restore are each written as VHDX, converted to raw by qemu-img and
 * compared with their source. A repository search and glance run over a temp tree, and QR matrices
 * are checked for size, finder patterns, dark module and format bits. Volumes are made with mkntfs
 * and ntfscp, so those tools and qemu-img must be installed.
 */
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Donation;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Volumes;
using Xunit;

namespace VelsaNia.Tests;

/// <summary>Engine operations no command reaches: clone, browse image, finder, glance, QR.</summary>
public sealed class EngineOperationsTests : IDisposable
{
    /// <summary>
    /// Temp root for images and repositories, removed in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-ops-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>One disk held in memory; only what a clone asks of the platform.</summary>
    private sealed class OneDisk(DiskInfo disk, byte[] bytes) : IPlatform
    {
        /// <summary>
        /// Only disk listing and reading are backed by data; every other member throws, so a clone
        /// that asked for more would fail the test.
        /// </summary>
        public IReadOnlyList<DiskInfo> EnumerateDisks() => [disk];
        public IRandomAccessReader OpenReader(string devicePath) => new MemoryReader(bytes);
        public string Name => throw new NotSupportedException();
        public bool IsElevated => throw new NotSupportedException();
        public IReadOnlyList<VolumeInfo> EnumerateVolumes() => throw new NotSupportedException();
        public void WritePartitionTable(string devicePath, PartitionTable table) => throw new NotSupportedException();
        public void ClearPartitionTable(string devicePath, PartitionTable table) => throw new NotSupportedException();
        public IRandomAccessWriter OpenDiskWriter(string devicePath) => throw new NotSupportedException();
        public void MakeSparse(SafeFileHandle file) => throw new NotSupportedException();
        public ISnapshotProvider Snapshots => throw new NotSupportedException();
        public int ReadRaw(string devicePath, long offset, Span<byte> buffer) => throw new NotSupportedException();
        public long DeviceLength(string devicePath) => throw new NotSupportedException();
        public IRandomAccessWriter OpenWriter(string devicePath) => throw new NotSupportedException();
    }

    /// <summary>The partition ends at the last usable sector: the GPT tail (16 KiB of entries and a header) follows it.</summary>
    [Theory]
    [InlineData(512)]
    [InlineData(4096)]
    public void DiskCloneCopiesADiskOntoAVhdxImageTarget(int sector)
    {
        const long size = 8 << 20;
        // With 512-byte sectors the tail is 16384 / 512 + 1 = 33 sectors, 16896 bytes, so the
        // length is 8388608 − 1048576 − 16896 = 7323136; with 4096 it is 5 sectors, 20480 bytes,
        // giving 7319552.
        var partition = new PartitionInfo(1, 1 << 20, size - (1 << 20) - (16384 / sector + 1) * sector, PartitionRole.BasicData, PartitionTypes.BasicData.ToString(), Guid.NewGuid(), "data", false);
        var disk = new DiskInfo(0, "Source", "S1", StorageBusType.Virtual, size, sector, PartitionStyle.Gpt, Guid.NewGuid().ToString(), [partition], false);
        var source = new MemoryWriter(size);
        // Writes the GPT, then random partition content so any byte copied to the wrong place
        // shows in the comparison.
        PartitionTableImage.Build(PartitionTable.FromDisk(disk), size).WriteTo(source);
        source.WriteExact(partition.Offset, RandomNumberGenerator.GetBytes((int)partition.Length));
        var image = Path.Combine(_root, "clone.vhdx");

        DiskCloneResult result;
        // The using block disposes the target before qemu-img reads the file.
        using (var target = new ImageDiskTarget(image, PartitionTable.FromDisk(disk), size))
            result = new DiskCloneOperation(new OneDisk(disk, source.Data)).Run(disk, target);

        RepositoryTests.Run("qemu-img", "convert", "-f", "vhdx", "-O", "raw", image, image + ".raw");

        // Only the partition counts as verified, but the whole raw disk, tables included, must
        // equal the source.
        Assert.Equal(partition.Length, result.BytesVerified);
        Assert.Equal(source.Data, File.ReadAllBytes(image + ".raw"));
    }

    [Theory]
    [InlineData("512")]
    [InlineData("4096")]
    public void FileBrowseImageIsAVhdxHoldingTheBackedUpVolume(string sectorSize)
    {
        var volume = Path.Combine(_root, "ntfs.img");
        File.WriteAllBytes(volume, new byte[16 << 20]);
        File.WriteAllText(Path.Combine(_root, "hello.txt"), "hello from the volume");
        // Formats with the given sector size and copies one file in, so the volume holds more than
        // its metadata.
        RepositoryTests.Run("mkntfs", "-F", "-Q", "-q", "-s", sectorSize, volume);
        RepositoryTests.Run("ntfscp", volume, Path.Combine(_root, "hello.txt"), "hello.txt");
        var bytes = File.ReadAllBytes(volume);
        using var repository = BackupRepository.CreateUnencrypted(Path.Combine(_root, "repo"));
        using (var reader = new MemoryReader(bytes))
        {
            var ntfs = NtfsVolume.Open(reader);
            var header = new SnapshotHeader { Id = "volume-1", Created = DateTimeOffset.UtcNow, VolumeName = "D:", FileSystem = "NTFS", VolumeBytes = ntfs.Boot.VolumeBytes };
            // Backs up the clusters the allocation map reports, with a header carrying the
            // volume's size.
            new BackupOperation(repository).Run(reader, ntfs.ReadAllocationMap(), header, ntfs.Boot.VolumeBytes);
        }

        // The single snapshot gives a single candidate, whose plan lays the volume out as a
        // partition of a disk for the VHDX.
        var plan = FileBrowseImage.Plan(repository, FileBrowseImage.Candidates(repository, null, repository.ListSnapshots().Single()).Single());
        var vhdx = FileBrowseImage.Restore(repository, plan, Path.Combine(_root, FileBrowseImage.FolderName));
        RepositoryTests.Run("qemu-img", "convert", "-f", "vhdx", "-O", "raw", vhdx, vhdx + ".raw");

        var offset = (int)plan.Disk.Partitions.Single().Offset;
        var volumeBytes = (int)repository.ListSnapshots().Single().VolumeBytes;
        // Compares the original image with the raw disk at the partition offset, over the
        // snapshot's volume length.
        Assert.Equal(bytes.AsSpan(0, volumeBytes), File.ReadAllBytes(vhdx + ".raw").AsSpan(offset, volumeBytes));
    }

    [Fact]
    public void FinderFindsRepositoriesAndGlanceSumsOneUp()
    {
        // Two repositories, one encrypted and one level deeper, beside a plain folder; the search
        // must return exactly their two ids, in any order.
        using var first = BackupRepository.CreateUnencrypted(Path.Combine(_root, "first"));
        using var second = BackupRepository.Create(Path.Combine(_root, "drive", "second"), RepositoryTests.Passphrase);
        Directory.CreateDirectory(Path.Combine(_root, "drive", "photos"));
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        RepositoryTests.Backup(first, source);

        var found = RepositoryFinder.Search([_root]);
        var glance = RepositoryGlance.Read(first.Layout.Root);

        Assert.Equal(new[] { first.Config.Id, second.Config.Id }.Order(), found.Select(f => f.Id).Order());
        // One backup and no verify yet: the glance names the backed-up folder, reads health as
        // never verified and suggests verifying.
        Assert.True(glance.Exists && glance.IsUnencrypted);
        Assert.Equal(source, glance.Points.Single().What);
        Assert.Equal(HealthVerdict.NeverVerified, glance.Health.Verdict);
        Assert.Equal(HealthAction.Verify, glance.Action);
    }

    [Fact]
    public void QrMatrixHasTheFormatsFindersSizeAndFormatInformation()
    {
        // Version 3 is 17 + 4 × 3 = 29 modules a side.
        var matrix = QrEncoder.Encode("https://example.org/donate");   // 26 bytes: version 3
        var n = matrix.Length;

        Assert.Equal(29, n);
        Assert.All(matrix, row => Assert.Equal(n, row.Length));
        // Each corner finder is a dark 7×7 ring, a light ring inside it and a dark 3×3 centre.
        foreach (var (top, left) in new[] { (0, 0), (0, n - 7), (n - 7, 0) })
            for (var r = 0; r < 7; r++)
                for (var c = 0; c < 7; c++)
                    Assert.Equal(r is 0 or 6 || c is 0 or 6 || (r is >= 2 and <= 4 && c is >= 2 and <= 4), matrix[top + r][left + c]);
        Assert.True(matrix[n - 8][8]);   // the dark module

        // Both copies of the 15 format bits agree; unmasked they are a BCH(15,5) code word of level M (00).
        int vertical = 0, horizontal = 0;
        for (var i = 0; i < 15; i++)
        {
            // The vertical copy runs down column 8: bits 0-5 in rows 0-5, bits 6-7 in rows 7-8
            // skipping row 6, bits 8-14 in the bottom seven rows; the horizontal copy runs along
            // row 8 from column n−1 leftwards, then column 7, then columns 5 to 0, skipping column
            // 6.
            vertical |= (matrix[i < 6 ? i : i < 8 ? i + 1 : n - 15 + i][8] ? 1 : 0) << i;
            horizontal |= (matrix[8][i < 8 ? n - 1 - i : i == 8 ? 7 : 14 - i] ? 1 : 0) << i;
        }
        // XOR removes the mask; the loop then divides by the generator, clearing each set bit from
        // 14 down to 10, and a valid code word leaves remainder 0.
        var format = vertical ^ 0x5412;
        var remainder = format;
        for (var bit = 14; bit >= 10; bit--)
            if ((remainder >> bit & 1) == 1)
                remainder ^= 0x537 << (bit - 10);

        Assert.Equal(vertical, horizontal);
        Assert.Equal(0, remainder);
        // The top two bits hold the error correction level, which must be 00.
        Assert.Equal(0, format >> 13);
    }

    [Fact]
    public void QrTextWithACharacterOutsideTheBmpTakesTheVersionOfItsUtf8Count()
    {
        // Seven ASCII bytes plus the four-byte emoji make 11, which fits version 1: 17 + 4 = 21
        // modules.
        var matrix = QrEncoder.Encode("thanks \U0001F600");   // 11 UTF-8 bytes: version 1

        Assert.Equal(21, matrix.Length);
    }
}
