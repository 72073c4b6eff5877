/*
 * Builds FAT12 and FAT32 disk images in memory from a list of files. FatNode.Build turns the file
 * paths into a tree of directories and files kept in sorted order. Allocate then walks that tree
 * breadth first and stores a first cluster and a cluster count on each node, so it must run with
 * the final cluster size before anything is written. The boot sector writers record the layout
 * that Create, CreateFixed or CreateFat32 chose. The FAT, directory and file writers then read the
 * cluster numbers left on the nodes; each allocation is one contiguous run of clusters.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Writes a boot image that a guest can read without a driver of its own. When the content is
/// small, it is a 1.44 MB floppy with FAT12. Otherwise it is a partitionless FAT12 volume with
/// clusters of 512 B to 32 KB, or a FAT32 volume for larger sizes. Long file names are written
/// alongside the 8.3 alias.
/// </summary>
public sealed class FatBootImage
{
    /// <summary>
    /// Bytes per sector: written into both boot sectors and used for every conversion from sector
    /// number to byte offset.
    /// </summary>
    public const int SectorSize = 512;

    private const int ReservedSectors = 1;

    private const int FatCount = 2;

    /// <summary>
    /// Entries in the fixed FAT12 root region: 224 × 32 B = 7168 B, which is exactly the 14 sectors
    /// of RootSectors.
    /// </summary>
    private const int RootEntries = 224;

    private const int EntryBytes = 32;

    /// <summary>
    /// Most clusters a FAT12 volume here may have; Create and CreateFixed reject any cluster size
    /// that would need more.
    /// </summary>
    private const int MaxClusters = 4084;

    private const int MaxClusterSectors = 64;

    /// <summary>
    /// 2880 × 512 = 1,474,560 bytes, with the 18 sectors per track and 2 heads that WriteBootSector
    /// records for a floppy.
    /// </summary>
    private const int FloppySectors = 2880;

    /// <summary>
    /// FatSectors gives 9 for the floppy's 2847 data clusters: (2849 × 3 + 1) / 2 = 4274 bytes,
    /// rounded up to 9 sectors.
    /// </summary>
    private const int FloppyFatSectors = 9;

    private const int RootSectors = 14;

    /// <summary>
    /// 12-bit end-of-chain marker, also stored in FAT entry 1.
    /// </summary>
    private const int EndOfChain = 0xFFF;

    private const uint DefaultVolumeId = 0x4D4F0000;

    // FAT32
    private const int Fat32ReservedSectors = 32;

    private const int Fat32InfoSector = 1;

    private const int Fat32BackupSector = 6;

    /// <summary>
    /// CreateFat32 rejects a volume that would have fewer data clusters than this.
    /// </summary>
    private const int Fat32MinClusters = 65525;

    private const int Fat32EndOfChain = 0xFFFFFFF;

    /// <summary>
    /// UTF-16 code units held by one long-name entry.
    /// </summary>
    private const int LongNameChars = 13;

    /// <summary>
    /// Builds an image holding <paramref name="files"/> at their <see cref="VolumeFile.Path"/>s.
    /// Given <b>totalBytes</b>, the image has exactly that size, with the smallest cluster size
    /// that holds the content. Without it the image is the smallest that holds the content.
    /// </summary>
    /// <remarks>
    /// The volume is partitionless. It starts with a jump and an OEM "MSDOS5.0" name and has
    /// 512 B sectors, one reserved sector, two FATs, 224 root entries and the 0x55AA signature.
    /// Content that fits is written as a 1.44 MB floppy. Any other image gets 63 sectors per
    /// track and 255 heads, with FAT12 clusters of 1-64 sectors. The label occupies the root's
    /// first directory slot as a volume name.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="files"/> exceeds the FAT12 limits.</exception>
    public static byte[] Create(IReadOnlyList<VolumeFile> files, string volumeLabel = "VELSANIA_BOOT", long totalBytes = 0, uint? volumeId = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeLabel);

        FatNode root = FatNode.Build(files);

        // With a fixed size, CreateFixed finds the layout; otherwise the image is sized to the
        // content below.
        if (totalBytes > 0)
        {
            return CreateFixed(root, files, volumeLabel, totalBytes, volumeId ?? DefaultVolumeId);
        }

        // Start from one-sector clusters and double until the content needs at most MaxClusters.
        // For example, 3 MiB in one file needs 6144 one-sector clusters, too many, but only 3072
        // two-sector ones. Each Allocate call overwrites the cluster fields on the tree, so the
        // last call matches the size actually used.
        int clusterSectors = 1;
        int clusters = Allocate(root, clusterSectors);
        while (clusters > MaxClusters)
        {
            clusterSectors *= 2;
            if (clusterSectors > MaxClusterSectors)
            {
                throw new ArgumentException("The content is too large for a FAT12 boot image.", nameof(files));
            }
            clusters = Allocate(root, clusterSectors);
        }

        int fatSectors = FatSectors(clusters);
        // The floppy layout is used when one-sector clusters suffice and the exact layout fits in
        // 2880 sectors. For example, 100 clusters need a one-sector FAT, and 1 + 2 + 14 + 100 =
        // 117 sectors fit.
        bool floppy = clusterSectors == 1 && ReservedSectors + FatCount * fatSectors + RootSectors + clusters <= FloppySectors;
        if (floppy)
        {
            fatSectors = FloppyFatSectors;
            // The floppy keeps its standard geometry, 2880 − 1 − 18 − 14 = 2847 clusters, so the
            // clusters the content doesn't use stay free (zero) in the FAT.
            clusters = FloppySectors - ReservedSectors - FatCount * FloppyFatSectors - RootSectors;
        }

        // Sectors before cluster 2: the reserved sector, both FATs, then the 14 root sectors.
        int dataSector = ReservedSectors + FatCount * fatSectors + RootSectors;
        // Outside the floppy case the image has no spare clusters: its size is exactly the layout
        // plus the clusters the content takes.
        byte[] image = new byte[(dataSector + clusters * clusterSectors) * SectorSize];

        WriteBootSector(image, volumeLabel, clusterSectors, fatSectors, image.Length / SectorSize, floppy, volumeId ?? DefaultVolumeId);
        WriteFat(image, root, fatSectors, floppy);
        WriteDirectories(image, root, volumeLabel, dataSector, clusterSectors);
        WriteFiles(image, root, dataSector, clusterSectors);

        return image;
    }

    private static byte[] CreateFixed(FatNode root, IReadOnlyList<VolumeFile> files, string volumeLabel, long totalBytes, uint volumeId)
    {
        // Only whole sectors count, so trailing bytes are dropped. Sizes beyond int.MaxValue
        // sectors are clamped, and those then exceed MaxClusters at every cluster size.
        int totalSectors = (int)Math.Min(totalBytes / SectorSize, int.MaxValue);
        // There must be room for the reserved sector, at least one sector per FAT and the root
        // region.
        if (totalSectors <= ReservedSectors + FatCount + RootSectors)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBytes), "The volume is too small for FAT12.");
        }

        // Cluster sizes are tried from smallest upward, and the first that stays within
        // MaxClusters and holds the content wins. For example, 20480 sectors give more than 4084
        // clusters at 1, 2 and 4 sectors per cluster, so 8 is the first size checked for fit.
        for (int clusterSectors = 1; clusterSectors <= MaxClusterSectors; clusterSectors *= 2)
        {
            (int clusters, int fatSectors) = Fit(totalSectors, clusterSectors);
            if (clusters <= 0 || clusters > MaxClusters)
            {
                continue;
            }

            // Allocate reruns for each candidate, so the tree holds the layout of the size that is
            // finally written.
            int fit = Allocate(root, clusterSectors);
            if (fit <= clusters)
            {
                int dataSector = ReservedSectors + FatCount * fatSectors + RootSectors;
                // Computed in long so a large size doesn't wrap in int arithmetic; the whole
                // volume is allocated, with clusters past the content left free.
                byte[] image = new byte[totalSectors * (long)SectorSize];
                WriteBootSector(image, volumeLabel, clusterSectors, fatSectors, totalSectors, false, volumeId);
                WriteFat(image, root, fatSectors, false);
                WriteDirectories(image, root, volumeLabel, dataSector, clusterSectors);
                WriteFiles(image, root, dataSector, clusterSectors);
                return image;
            }
        }

        throw new ArgumentException("The volume is too large for FAT12.", nameof(files));
    }

    /// <summary>
    /// Cluster count and FAT size depend on each other, so this iterates. It starts with no FAT,
    /// sizes the FAT for that count, recomputes the clusters without the FAT space, and stops once
    /// the FAT size repeats or after eight passes. Example: 20480 sectors at 8 per cluster give
    /// 2558 clusters, then 8 FAT sectors, then 2556 clusters, still 8 FAT sectors, so the result is
    /// (2556, 8).
    /// </summary>
    private static (int Clusters, int FatSectors) Fit(int totalSectors, int clusterSectors)
    {
        int clusters = (totalSectors - ReservedSectors - RootSectors) / clusterSectors;
        int fatSectors = 0;
        for (int pass = 0; pass < 8; pass++)
        {
            // Math.Max keeps a negative count, from a volume too small for this cluster size, out
            // of FatSectors; the negative count is still returned and the caller skips it.
            int needed = FatSectors(Math.Max(clusters, 0));
            if (needed == fatSectors)
            {
                break;
            }
            fatSectors = needed;
            clusters = (totalSectors - ReservedSectors - RootSectors - FatCount * fatSectors) / clusterSectors;
        }
        return (clusters, fatSectors);
    }

    /// <summary>
    /// Builds a FAT32 volume of <paramref name="totalBytes"/> with <paramref name="volumeId"/> as
    /// its serial. The returned bytes end with the last cluster of the content.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="files"/> exceeds <paramref name="totalBytes"/>.</exception>
    public static byte[] CreateFat32(IReadOnlyList<VolumeFile> files, string volumeLabel, long totalBytes, uint volumeId)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeLabel);

        long totalSectors = totalBytes / SectorSize;
        // The 32-bit total-sectors field holds at most uint.MaxValue sectors.
        if (totalSectors > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBytes), "FAT32 holds at most 2 TiB.");
        }

        // For example, 1,048,576 sectors (512 MiB) fall in the second band and get 8-sector
        // clusters.
        int clusterSectors = Fat32ClusterSectors(totalSectors);
        // The volume holds two copies of the table, sized for the whole volume. The reserved
        // area is padded so that the data region starts on a cluster boundary.
        long fitCount = (256L * clusterSectors + FatCount) / FatCount;
        int fatSectors = (int)((totalSectors - Fat32ReservedSectors + fitCount - 1) / fitCount);
        // Example continued: 32 + 2 × 1023 = 2078, and 2078 mod 8 = 6, so 2 sectors are added.
        // That gives 34 reserved sectors and a data region at sector 2080 = 260 × 8.
        int reserved = Fat32ReservedSectors + (clusterSectors - (Fat32ReservedSectors + FatCount * fatSectors) % clusterSectors) % clusterSectors;
        int dataSector = reserved + FatCount * fatSectors;
        // Example continued: (1,048,576 − 2080) / 8 = 130,812 clusters, above the FAT32 minimum.
        long clusters = (totalSectors - dataSector) / clusterSectors;
        if (clusters < Fat32MinClusters)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBytes), "The volume is too small for FAT32.");
        }

        FatNode root = FatNode.Build(files);
        // Here the root directory lives in the data region at cluster 2, ahead of every other
        // node.
        int used = Allocate(root, clusterSectors, rootInData: true);
        if (used > clusters)
        {
            throw new ArgumentException("The content does not fit on the volume.", nameof(files));
        }

        // The array stops after the last used cluster, while the boot sector and the info sector's
        // free count describe the full totalBytes.
        byte[] image = new byte[(dataSector + (long)used * clusterSectors) * SectorSize];
        WriteBootSector32(image, volumeLabel, clusterSectors, reserved, fatSectors, totalSectors, volumeId);
        // Allocation is contiguous from cluster 2, so the free count is the volume's clusters
        // minus those used, and the next free cluster is the one right after the content.
        WriteInfoSector32(image.AsSpan(SectorSize, SectorSize), clusters - used, 2U + used);
        // Must follow both writes above so the copy at sector 6 holds the finished boot and info
        // sectors; the FATs start at sector 32 or later, so they can't overlap it.
        image.AsSpan(0, 1024).CopyTo(image.AsSpan(Fat32BackupSector * SectorSize)); // the backup boot sector and info sector
        WriteFat32(image, root, reserved, fatSectors);
        WriteDirectories(image, root, volumeLabel, dataSector, clusterSectors);
        WriteFiles(image, root, dataSector, clusterSectors);
        return image;
    }

    /// <summary>
    /// Cluster size in sectors, picked from the volume's total sector count.
    /// </summary>
    private static int Fat32ClusterSectors(long totalSectors) => totalSectors switch
    {
        <= 532480 => 1,           // <= 260 MiB
        <= 16777216 => 8,         // <= 8 GiB
        <= 33554432 => 16,        // and under 16 GiB
        <= 67108864 => 32,        // and under 32 GiB
        _ => MaxClusterSectors,   // 32 KiB clusters beyond
    };

    /// <summary>
    /// Fields not set here stay zero from the new array: the 16-bit total sectors, the 16-bit FAT
    /// size, the root entry count and the hidden sectors. FAT32 requires the root entry count and
    /// 16-bit FAT size to be zero.
    /// </summary>
    private static void WriteBootSector32(byte[] head, string volumeLabel, int clusterSectors, int reserved, int fatSectors, long totalSectors, uint volumeId)
    {
        Span<byte> boot = head.AsSpan(0, SectorSize);
        // Jump past the 90-byte FAT32 header: 0x58 + 2 = 90.
        boot[0] = 0xEB;
        boot[1] = 0x58;
        boot[2] = 0x90;
        Ascii("MSWIN4.1", boot.Slice(3, 8));
        WriteLittle16(SectorSize, boot.Slice(11));
        boot[13] = (byte)clusterSectors;
        WriteLittle16((ushort)reserved, boot.Slice(14));
        boot[16] = FatCount;
        boot[21] = MediaDescriptor(floppy: false);
        WriteLittle16(63, boot.Slice(24)); // sectors per track, like Create's fixed geometry
        WriteLittle16(255, boot.Slice(26)); // heads
        // The cast keeps the low 32 bits, which hold the whole value because totalSectors was
        // checked against uint.MaxValue.
        WriteLittle32((int)totalSectors, boot.Slice(32));
        WriteLittle32(fatSectors, boot.Slice(36));
        WriteLittle32(2, boot.Slice(44)); // cluster of the root directory, its first
        WriteLittle16((ushort)Fat32InfoSector, boot.Slice(48));
        WriteLittle16((ushort)Fat32BackupSector, boot.Slice(50));
        // 0x80 is the BIOS drive number of a fixed disk; 0x29 is the extended boot signature
        // marking the serial, label and type fields as present.
        boot[64] = 0x80;
        boot[66] = 0x29;
        WriteLittle32((int)volumeId, boot.Slice(67));
        Ascii(volumeLabel, boot.Slice(71, 11));
        Ascii("FAT32", boot.Slice(82, 8));
        boot[510] = 0x55;
        boot[511] = 0xAA;
    }

    /// <summary>
    /// Fills the FSInfo sector: the lead and structure signatures at offsets 0 and 484, the
    /// free-cluster count, the next-free hint and the sector signature.
    /// </summary>
    private static void WriteInfoSector32(Span<byte> sector, long free, long nextFree)
    {
        WriteLittle32(0x41615252, sector);
        WriteLittle32(0x61417272, sector.Slice(484));
        WriteLittle32((int)free, sector.Slice(488));
        WriteLittle32((int)nextFree, sector.Slice(492));
        sector[510] = 0x55;
        sector[511] = 0xAA;
    }

    private static void WriteFat32(byte[] head, FatNode root, int reserved, int fatSectors)
    {
        Span<byte> fat = head.AsSpan(reserved * SectorSize, fatSectors * SectorSize);
        // Entry 0 carries the media byte in its low bits, giving 0x0FFFFFF8; entry 1 is an
        // end-of-chain marker.
        WriteLittle32(0x0FFFFF00 | MediaDescriptor(floppy: false), fat);
        WriteLittle32(Fat32EndOfChain, fat[4..]);
        // Each run is contiguous, so every entry points to the next cluster and the last ends the
        // chain. For example, a run of 3 at cluster 5 gives 5→6, 6→7 and 7→end, each entry at byte
        // 4 × cluster.
        foreach ((int cluster, int clusters) in Chains(root))
        {
            for (int i = 0; i < clusters; i++)
            {
                int position = cluster + i;
                WriteLittle32(i == clusters - 1 ? Fat32EndOfChain : position + 1, fat.Slice(position * 4));
            }
        }

        // The second FAT starts right after the first and gets an identical copy.
        fat.CopyTo(head.AsSpan((reserved + fatSectors) * SectorSize));
    }

    /// <summary>
    /// Gives each directory and file its first cluster and length in clusters, in the order the
    /// FAT and the directories are written, and returns how many are taken up. A directory's
    /// clusters hold its entries; a file's hold its content.
    /// </summary>
    private static int Allocate(FatNode root, int clusterSectors, bool rootInData = false)
    {
        int clusterBytes = clusterSectors * SectorSize;
        // FAT12 keeps the root in its fixed region, where it takes no cluster; FAT32 places it at
        // cluster 2, sized from its entry count.
        root.FirstCluster = rootInData ? 2 : 0;
        root.Clusters = rootInData ? Ceiling(root.EntryCount * EntryBytes, clusterBytes) : 0;
        // Data clusters are numbered from 2.
        int next = 2 + root.Clusters;
        Queue<FatNode> pending = new();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            FatNode node = pending.Dequeue();
            // Breadth first, with subdirectories before files and each in sorted key order; Chains
            // and WriteFiles walk the tree the same way.
            foreach (FatNode child in node.Directories.Values)
            {
                child.FirstCluster = next;
                // A directory always holds "." and "..", so it takes at least one cluster. For
                // example, those two plus three 8.3 files make 5 × 32 = 160 bytes, one cluster.
                child.Clusters = Ceiling(child.EntryCount * EntryBytes, clusterBytes);
                next += child.Clusters;
                pending.Enqueue(child);
            }
            foreach (FatFile file in node.Files.Values)
            {
                // For example, a 5000-byte file in 2048-byte clusters takes 3. An empty file takes
                // none and gets cluster 0, which its directory entry records.
                file.Clusters = Ceiling(file.Length, clusterBytes);
                file.FirstCluster = file.Clusters == 0 ? 0 : next;
                next += file.Clusters;
            }
        }
        // Clusters used, not counting the two reserved FAT entries.
        return next - 2;
    }

    /// <summary>
    /// Each FAT12 entry takes 1.5 bytes and entries 0 and 1 are reserved, so n clusters need ((n +
    /// 2) × 3 + 1) / 2 bytes, the half byte rounded up, then rounded up to whole sectors.
    /// </summary>
    private static int FatSectors(int clusters) => Ceiling(((clusters + 2) * 3 + 1) / 2, SectorSize);

    private static void WriteBootSector(byte[] image, string volumeLabel, int clusterSectors, int fatSectors, int totalSectors, bool floppy, uint volumeId)
    {
        Span<byte> boot = image.AsSpan(0, SectorSize);
        // Jump past the 62-byte FAT12 header: 0x3C + 2 = 62.
        boot[0] = 0xEB;
        boot[1] = 0x3C;
        boot[2] = 0x90;
        Ascii("MSDOS5.0", boot.Slice(3, 8));
        WriteLittle16(SectorSize, boot.Slice(11));
        boot[13] = (byte)clusterSectors;
        WriteLittle16(ReservedSectors, boot.Slice(14));
        boot[16] = FatCount;
        WriteLittle16(RootEntries, boot.Slice(17));
        // Total sectors go in this 16-bit field when they fit, else in the 32-bit field at 32 with
        // this one zero. The floppy's 2880 lands here, while 131,072 sectors would go in the
        // 32-bit field.
        WriteLittle16(totalSectors <= 0xFFFF ? (ushort)totalSectors : (ushort)0, boot.Slice(19));
        boot[21] = MediaDescriptor(floppy);
        WriteLittle16((ushort)fatSectors, boot.Slice(22));
        WriteLittle16(floppy ? (ushort)18 : (ushort)63, boot.Slice(24)); // sectors per track
        WriteLittle16(floppy ? (ushort)2 : (ushort)255, boot.Slice(26)); // heads
        WriteLittle32(0, boot.Slice(28)); // no hidden sectors: a partitionless volume at sector zero
        WriteLittle32(totalSectors <= 0xFFFF ? 0 : totalSectors, boot.Slice(32));
        boot[36] = 0x00; // drive number
        // Extended boot signature: marks the serial, label and type fields that follow as present.
        boot[38] = 0x29;
        WriteLittle32((int)volumeId, boot.Slice(39));
        Ascii(volumeLabel, boot.Slice(43, 11));
        Ascii("FAT12", boot.Slice(54, 8));
        boot[510] = 0x55;
        boot[511] = 0xAA;
    }

    private static void WriteFat(byte[] image, FatNode root, int fatSectors, bool floppy)
    {
        // Built once and copied to both FAT positions; unassigned entries stay zero, meaning free.
        byte[] fat = new byte[fatSectors * SectorSize];
        // Gives 0xFF0 on a floppy and 0xFF8 otherwise.
        SetEntry(fat, 0, 0xF00 | MediaDescriptor(floppy));
        SetEntry(fat, 1, EndOfChain);

        foreach ((int cluster, int clusters) in Chains(root))
        {
            for (int i = 0; i < clusters; i++)
            {
                SetEntry(fat, cluster + i, i == clusters - 1 ? EndOfChain : cluster + i + 1);
            }
        }

        for (int copy = 0; copy < FatCount; copy++)
        {
            fat.CopyTo(image, (ReservedSectors + copy * fatSectors) * SectorSize);
        }
    }

    /// <summary>
    /// Packs 12-bit entries two per three bytes, starting at byte ⌊1.5n⌋. An even entry takes that
    /// byte and the low nibble of the next; an odd one takes the high nibble of that byte and all
    /// of the next. Example: 0x123 at cluster 3 goes to offset 4, where fat[4]'s high nibble
    /// becomes 3 and fat[5] becomes 0x12; fat[4]'s low nibble belongs to cluster 2 and is kept.
    /// </summary>
    internal static void SetEntry(byte[] fat, int cluster, int value)
    {
        int offset = cluster + cluster / 2;
        if (cluster % 2 == 0)
        {
            fat[offset] = (byte)value;
            fat[offset + 1] = (byte)(fat[offset + 1] & 0xF0 | value >> 8 & 0x0F);
        }
        else
        {
            fat[offset] = (byte)(fat[offset] & 0x0F | (value & 0x0F) << 4);
            fat[offset + 1] = (byte)(value >> 4);
        }
    }

    /// <summary>
    /// Reverses SetEntry: for cluster 3, fat[4] &gt;&gt; 4 gives 0x3 and fat[5] &lt;&lt; 4 gives
    /// 0x120, together 0x123.
    /// </summary>
    internal static int GetEntry(byte[] fat, int cluster)
    {
        int offset = cluster + cluster / 2;
        return cluster % 2 == 0 ? fat[offset] | (fat[offset + 1] & 0x0F) << 8 : fat[offset] >> 4 | fat[offset + 1] << 4;
    }

    /// <summary>
    /// Lazily yields each allocated run as (first cluster, length), in the order Allocate assigned
    /// them. The root comes first when it lives in the data region, then directories and non-empty
    /// files breadth first. Both FAT writers turn these runs into chains.
    /// </summary>
    private static IEnumerable<(int Cluster, int Clusters)> Chains(FatNode root)
    {
        if (root.Clusters > 0)
        {
            yield return (root.FirstCluster, root.Clusters);
        }

        Queue<FatNode> pending = new();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            FatNode node = pending.Dequeue();
            foreach (FatNode child in node.Directories.Values)
            {
                yield return (child.FirstCluster, child.Clusters);
                pending.Enqueue(child);
            }
            foreach (FatFile file in node.Files.Values.Where(file => file.Clusters > 0))
            {
                yield return (file.FirstCluster, file.Clusters);
            }
        }
    }

    private static void WriteDirectories(byte[] image, FatNode root, string volumeLabel, int dataSector, int clusterSectors)
    {
        // FAT12's root is the 14 sectors just before the data region; FAT32's is cluster 2.
        int rootStart = root.Clusters > 0 ? ClusterOffset(root.FirstCluster, dataSector, clusterSectors) : (dataSector - RootSectors) * SectorSize;
        // Entry 0 of the root is the volume label.
        WriteEntry(image, rootStart, volumeLabel.PadRight(11)[..11], 0x08, 0, 0);
        // The label took the first 32-byte slot with attribute 0x08, so the root's children start
        // at the second.
        int rootCursor = rootStart + EntryBytes;
        // Only the fixed FAT12 root has a limit; the count includes the label and every long-name
        // entry.
        if (root.Clusters == 0 && root.EntryCount > RootEntries)
        {
            throw new ArgumentException("The root directory holds at most 224 entries.", nameof(root));
        }

        WriteChildren(image, root, rootCursor);

        Queue<FatNode> pending = new();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            FatNode node = pending.Dequeue();
            foreach (FatNode child in node.Directories.Values)
            {
                int position = ClusterOffset(child.FirstCluster, dataSector, clusterSectors);
                FatNode parent = child.Parent!;
                WriteEntry(image, position, ".".PadRight(11), 0x10, child.FirstCluster, 0);
                // ".." records 0 when the parent is the root, even on FAT32 where the root has a
                // real cluster.
                WriteEntry(image, position + EntryBytes, "..".PadRight(11), 0x10, parent.Parent == null ? 0 : parent.FirstCluster, 0);
                // Children follow the two dot entries, which EntryCount counts as 2.
                WriteChildren(image, child, position + 2 * EntryBytes);
                pending.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// Writes directories and then files back to back, advancing by each name's long and short
    /// entries. The cluster sizes derived from EntryCount leave room for all of them. 0x10 marks a
    /// directory and 0x20 a file; directories record length 0.
    /// </summary>
    private static void WriteChildren(byte[] image, FatNode directory, int position)
    {
        foreach (FatNode child in directory.Directories.Values)
        {
            position += WriteNamed(image, position, child.Name, 0x10, child.FirstCluster, 0);
        }

        foreach (FatFile file in directory.Files.Values)
        {
            position += WriteNamed(image, position, file.Name, 0x20, file.FirstCluster, file.Length);
        }
    }

    /// <summary>Writes the long name entries, if any, then the 8.3 one, returning the bytes used.</summary>
    private static int WriteNamed(byte[] image, int position, FatName name, byte attributes, int cluster, long length)
    {
        int offset = 0;
        if (name.Long is not null)
        {
            // Parts are written highest first, each tagged with the 8.3 name's checksum, with the
            // 8.3 entry last. For example, a 20-character name needs 2 parts, written as part 2,
            // part 1, then the 8.3 entry: 96 bytes, matching a FatName.Slots of 3.
            int parts = Ceiling(name.Long.Length, LongNameChars);
            byte checksum = ShortNameChecksum(name.Short);
            for (int part = parts; part >= 1; part--)
            {
                WriteLongNamePart(image, position + offset, name.Long, part, parts, checksum);
                offset += EntryBytes;
            }
        }

        WriteEntry(image, position + offset, name.Short, attributes, cluster, length);
        return offset + EntryBytes;
    }

    private static void WriteLongNamePart(byte[] image, int offset, string name, int part, int parts, byte checksum)
    {
        Span<byte> entry = image.AsSpan(offset, EntryBytes);
        entry.Clear();
        // The highest part, which is written first, carries flag 0x40, so part 2 of 2 is stored as
        // 0x42.
        entry[0] = (byte)(part == parts ? part | 0x40 : part);
        // Attribute 0x0F marks a long-name entry; byte 12 is its type, and the cluster field at 26
        // is kept zero.
        entry[11] = 0x0F;
        entry[12] = 0;
        entry[13] = checksum;
        WriteLittle16(0, entry.Slice(26));

        // Byte offsets of the 13 UTF-16 units, in runs of 5, 6 and 2 around the attribute, type,
        // checksum and cluster fields.
        ReadOnlySpan<int> offsets = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        for (int i = 0; i < LongNameChars; i++)
        {
            int c = (part - 1) * LongNameChars + i;
            // The last character is followed by one 0x0000 terminator, then 0xFFFF padding. For
            // example, part 2 of a 20-character name holds characters 13–19, the terminator at
            // index 20 and 0xFFFF for 21–25. A name that fills its last part exactly gets no
            // terminator.
            WriteLittle16(c < name.Length ? name[c] : c == name.Length ? (ushort)0 : (ushort)0xFFFF, entry.Slice(offsets[i]));
        }
    }

    private static void WriteEntry(byte[] image, int offset, string shortName, byte attributes, int cluster, long length)
    {
        Span<byte> entry = image.AsSpan(offset, EntryBytes);
        // The name is expected as 11 ASCII characters: the padded 8.3 name with no dot.
        Encoding.ASCII.GetBytes(shortName).CopyTo(entry);
        entry[11] = attributes;
        WriteLittle16(0, entry.Slice(22)); // time 0:00:00
        // The date packs (year − 1980) << 9, month << 5 and day: 512 + 32 + 1 = 545.
        WriteLittle16(545, entry.Slice(24)); // 1 January 1981
        // The first cluster's high word goes at 20 and its low word at 26; FAT12 cluster numbers
        // fit in the low word alone.
        WriteLittle16((ushort)(cluster >> 16), entry.Slice(20));
        WriteLittle16((ushort)cluster, entry.Slice(26));
        // The size field holds 32 bits.
        WriteLittle32((int)length, entry.Slice(28));
    }

    private static void WriteFiles(byte[] image, FatNode root, int dataSector, int clusterSectors)
    {
        Queue<FatNode> pending = new();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            FatNode node = pending.Dequeue();
            foreach (FatNode child in node.Directories.Values)
            {
                pending.Enqueue(child);
            }
            // Empty files have no clusters and nothing to copy; the rest of a file's last cluster
            // stays zero.
            foreach (FatFile file in node.Files.Values.Where(file => file.Clusters > 0))
            {
                int position = ClusterOffset(file.FirstCluster, dataSector, clusterSectors);
                // In-memory content is copied as it is; otherwise the source file is read.
                if (file.Content is not null)
                {
                    file.Content.CopyTo(image, position);
                    continue;
                }
                using FileStream stream = File.OpenRead(file.Source);
                // Reads exactly the length recorded when the tree was built; ReadExactly throws if
                // the file now holds fewer bytes.
                stream.ReadExactly(image.AsSpan(position, (int)file.Length));
            }
        }
    }

    /// <summary>
    /// The same byte goes into the boot sector and FAT entry 0.
    /// </summary>
    private static byte MediaDescriptor(bool floppy) => (byte)(floppy ? 0xF0 : 0xF8);
    /// <summary>
    /// Cluster 2 starts at dataSector. For example, the floppy's data begins at sector 1 + 18 + 14
    /// = 33, so cluster 5 sits at (33 + 3) × 512 = 18,432.
    /// </summary>
    private static int ClusterOffset(int cluster, int dataSector, int clusterSectors) => (dataSector + (cluster - 2) * clusterSectors) * SectorSize;

    /// <summary>
    /// Rounds up: 0 gives 0, and 5000 over 2048 gives 3.
    /// </summary>
    private static int Ceiling(long value, int unit) => (int)((value + unit - 1) / unit);

    /// <summary>
    /// The 8.3 directory-entry name for <paramref name="name"/> and, when the name is not an
    /// uppercase 8.3 name already, the long name it stands for.
    /// </summary>
    /// <remarks>
    /// <paramref name="ordinal"/> is the number after "~" in a generated short name.
    /// </remarks>
    internal static FatName NameOf(string name, int ordinal = 1)
    {
        // The extension is whatever follows the last dot.
        int dot = name.LastIndexOf('.');
        string stem = (dot < 0 ? name : name[..dot]).ToUpperInvariant();
        string extension = (dot < 0 ? string.Empty : name[(dot + 1)..]).ToUpperInvariant();
        // A name with nothing before its last dot, such as ".cfg", gets no 8.3 name.
        if (stem.Length == 0)
        {
            throw new ArgumentException($"'{name}' cannot be stored in a FAT boot image.", nameof(name));
        }

        // Names with a short stem and extension and no lowercase letters are stored as 8.3 only,
        // e.g. "README.TXT" as "README  TXT".
        bool standard = stem.Length <= 8 && extension.Length <= 3 && !name.Any(char.IsLower);
        if (standard)
        {
            return new FatName(stem.PadRight(8) + extension.PadRight(3), null);
        }

        // Otherwise any character that is not an ASCII letter or digit becomes '_', and the stem
        // is cut to leave room for "~" and the ordinal. For example, "bootloader.conf" with
        // ordinal 1 gives "BOOTLO~1" and "CON"; ordinal 10 would give "BOOTL~10".
        string base83 = new(stem.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        string tail = '~' + ordinal.ToString(CultureInfo.InvariantCulture);
        string short83 = base83[..Math.Min(base83.Length, 8 - tail.Length)] + tail;
        // Only an extension longer than three characters is cut and has its characters replaced.
        if (extension.Length > 3)
        {
            extension = new string(extension[..3].Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        }
        return new FatName(short83.PadRight(8) + extension.PadRight(3), name);
    }

    /// <summary>The LFN entries' checksum of the 8.3 name they go with.</summary>
    internal static byte ShortNameChecksum(string shortName)
    {
        byte sum = 0;
        foreach (char ch in shortName)
        {
            // Rotates the sum right by one bit, then adds the next character, across all 11
            // characters of the padded name.
            sum = (byte)((sum & 1) << 7 | sum >> 1);
            sum += (byte)ch;
        }
        return sum;
    }

    /// <summary>
    /// Least significant byte first, the order of every multi-byte FAT field.
    /// </summary>
    private static void WriteLittle32(int value, Span<byte> destination)
    {
        destination[0] = (byte)value;
        destination[1] = (byte)(value >> 8);
        destination[2] = (byte)(value >> 16);
        destination[3] = (byte)(value >> 24);
    }

    private static void WriteLittle16(ushort value, Span<byte> destination)
    {
        destination[0] = (byte)value;
        destination[1] = (byte)(value >> 8);
    }

    private static void Ascii(string text, Span<byte> destination)
    {
        // Space-filling first pads short text and cuts long text: "FAT12" becomes "FAT12   " and
        // the default label "VELSANIA_BOOT" becomes "VELSANIA_BO".
        destination.Fill((byte)' ');
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        bytes.AsSpan(0, Math.Min(bytes.Length, destination.Length)).CopyTo(destination);
    }

    /// <summary>An 8.3 entry name - the padded uppercase stem followed by the padded extension - with the long name it stands for, if any.</summary>
    internal sealed record FatName(string Short, string? Long)
    {
        /// <summary>The directory entries the name takes: the 8.3 one plus its long name entries.</summary>
        public int Slots => Long is null ? 1 : 1 + Ceiling(Long.Length, LongNameChars);
    }

    /// <summary>
    /// Length is fixed when the tree is built, taken from Content or from the source file's size.
    /// </summary>
    private sealed class FatFile(FatName name, string source, long length)
    {
        public FatName Name { get; } = name;

        public string Source { get; } = source;

        public long Length { get; } = length;

        /// <summary>Bytes already in memory, written instead of reading <see cref="Source"/>.</summary>
        public byte[]? Content { get; init; }

        /// <summary>
        /// Set by Allocate; 0 for an empty file.
        /// </summary>
        public int FirstCluster { get; set; }

        public int Clusters { get; set; }
    }

    private sealed class FatNode(FatName name, FatNode? parent)
    {
        public FatName Name { get; } = name;

        /// <summary>
        /// Null only for the root, which is how EntryCount and WriteDirectories tell the root
        /// apart.
        /// </summary>
        public FatNode? Parent { get; } = parent;

        /// <summary>
        /// Keys are uppercased names compared ordinally, so names differing only in case share an
        /// entry and every walk visits them sorted.
        /// </summary>
        public SortedDictionary<string, FatNode> Directories { get; } = new(StringComparer.Ordinal);

        public SortedDictionary<string, FatFile> Files { get; } = new(StringComparer.Ordinal);

        public int FirstCluster { get; set; }

        public int Clusters { get; set; }

        /// <summary>Directory entries this one needs: the volume label's for the root, "." and ".." for any other, plus those of its children.</summary>
        public int EntryCount => (Parent == null ? 1 : 2) + Directories.Values.Sum(child => child.Name.Slots) + Files.Values.Sum(file => file.Name.Slots);

        public static FatNode Build(IReadOnlyList<VolumeFile> files)
        {
            FatNode root = new(new FatName(string.Empty, null), null);
            foreach (VolumeFile volumeFile in files)
            {
                // Backslashes also separate segments and empty segments are dropped, so
                // "EFI\\BOOT//x.efi" gives three. All but the last are directories, created as
                // needed.
                string[] segments = volumeFile.Path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                FatNode directory = root;
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    string key = segments[i].ToUpperInvariant();
                    if (!directory.Directories.TryGetValue(key, out FatNode? child))
                    {
                        child = new FatNode(NameOf(segments[i], directory), directory);
                        directory.Directories[key] = child;
                    }
                    directory = child;
                }
                string leaf = segments[^1];
                FatName name = NameOf(leaf, directory);
                // A later file with the same path, case aside, replaces the earlier one.
                directory.Files[leaf.ToUpperInvariant()] = new FatFile(name, volumeFile.Source, volumeFile.Content?.Length ?? new FileInfo(volumeFile.Source).Length)
                {
                    Content = volumeFile.Content,
                };
            }

            return root;
        }

        /// <summary>
        /// The ordinal is one more than the directory's current entry count, so each new name in a
        /// directory gets a different number.
        /// </summary>
        private static FatName NameOf(string name, FatNode directory) =>
            FatBootImage.NameOf(name, directory.Directories.Count + directory.Files.Count + 1);
    }
}
