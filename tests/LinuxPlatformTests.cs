/*
 * Checks the Linux platform against input it is handed instead of the system's: a made-up sysfs
 * block tree and mounts file for disks and volumes, blkid export text for the rescue mount plan,
 * mount.cifs error text, and LAN name lookup packets. One test runs the real blkid on a key volume
 * the engine writes, to check that the engine and the rescue planner agree on the key.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Linux;
using Xunit;
using MountKind = VelsaNia.Platform.Linux.RescueMounts.MountKind;

namespace VelsaNia.Tests;

public sealed class LinuxPlatformTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-linux-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes a file under the temp root, creating its folders first.
    /// </summary>
    private void Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void DisksAndVolumesComeFromSysfsAndTheMountsFile()
    {
        // Names that exist in no /dev, so the partition-table read finds nothing.
        Write("block/vzzb/size", "2000000\n");
        // Removable, 4096-byte logical blocks and a model padded with spaces, which must come back
        // trimmed.
        Write("block/vzzb/removable", "1\n");
        Write("block/vzzb/queue/logical_block_size", "4096\n");
        Write("block/vzzb/device/model", "Stick X        \n");
        // Start and size count 512-byte units even on this 4096-byte disk: the extent below is
        // 2048 × 512 bytes in and 1000 × 512 long, the disk 2000000 × 512 = 1024000000 bytes.
        Write("block/vzzb/vzzb1/start", "2048\n");
        Write("block/vzzb/vzzb1/size", "1000\n");
        Write("block/vzza/size", "100\n");
        // loop0 must not appear among the disks.
        Write("block/loop0/size", "100\n");
        // \040 is an octal-escaped space; the two vzzb1 lines form one volume with two mount
        // points, and the proc and loop0 lines give no volume.
        Write("mounts",
            "proc /proc proc rw 0 0\n" +
            "/dev/vzzb1 /media/my\\040stick ext4 ro 0 0\n" +
            "/dev/vzzb1 /srv/bind ext4 ro 0 0\n" +
            "/dev/loop0 /snap/x squashfs ro 0 0\n");
        var platform = new LinuxPlatform(Path.Combine(_root, "block"), Path.Combine(_root, "mounts"));

        var disks = platform.EnumerateDisks();
        var volumes = platform.EnumerateVolumes();

        // Disks come back sorted by name, so vzzb is second and numbered 1.
        Assert.Equal(["vzza", "vzzb"], disks.Select(d => Path.GetFileName(d.DevicePath)));
        var stick = disks[1];
        Assert.Equal((1, "Stick X", 1_024_000_000L, 4096, PartitionStyle.Raw, true),
            (stick.Number, stick.Model, stick.SizeBytes, stick.BytesPerSector, stick.PartitionStyle, stick.IsRemovableMedia));
        var volume = Assert.Single(volumes);
        Assert.Equal("/dev/vzzb1", volume.Id);
        Assert.Equal(["/media/my stick", "/srv/bind"], volume.MountPoints);
        // Removable follows the removable flag; read-only follows the ro option.
        Assert.Equal((VolumeKind.Removable, true), (volume.Kind, volume.IsReadOnly));
        Assert.Equal(new VolumeDiskExtent(1, 2048 * 512, 1000 * 512), Assert.Single(volume.DiskExtents));
    }

    [Fact]
    public void RescuePlanMountsKeyFirstImageAndOtherDisksReadOnly()
    {
        const string blkid =
            "DEVNAME=/dev/sda1\nUUID=AB12\nTYPE=ntfs\nLABEL=Windows\n\n" +
            "DEVNAME=/dev/sda2\nTYPE=swap\n\n" +
            "DEVNAME=/dev/sdb1\nLABEL=VELSANIA-KE\nTYPE=vfat\n" +
            "DEVNAME=/dev/sdb2\nLABEL=Data\nTYPE=ext4\n\n" +
            "DEVNAME=/dev/sr0\nLABEL=VELSANIA_RESCUE\nTYPE=iso9660\n\n" +
            "DEVNAME=/dev/sr1\nLABEL=VELSANIA_RESCUE\nTYPE=iso9660\n\n" +
            "DEVNAME=/dev/loop0\nTYPE=squashfs\n\n" +
            "DEVNAME=/dev/nvme0n1p2\nLABEL=My\\ Disk\nTYPE=ext4\n";

        var systems = RescueMounts.ParseBlkid(blkid);
        var plan = RescueMounts.Plan(systems);

        // The backslash escape in the label is removed.
        Assert.Equal("My Disk", systems[^1].Label);
        // sdb2 shares the key's disk, swap and squashfs have no mount, the second image is ignored.
        Assert.Equal(
            [("/dev/sda1", MountKind.Search), ("/dev/sdb1", MountKind.Key),
             ("/dev/sr0", MountKind.Image), ("/dev/nvme0n1p2", MountKind.Search)],
            plan.Select(p => (p.Device, p.Kind)));
        Assert.Equal(RescueMounts.SearchRoot + "/sda1", plan[0].Folder);
        // NTFS is tried with ntfs3 and then ntfs-3g, both read-only; ext4 mounts read-only with
        // noload.
        Assert.Equal([("ntfs3", "ro"), ("ntfs-3g", "ro")], plan[0].Attempts);
        Assert.Equal([("ext4", "ro,noload")], plan[3].Attempts);
    }

    [Fact]
    public void KeyVolumeTheEngineWritesIsTheOneTheRescueSystemMountsAsKey()
    {
        var image = Path.Combine(_root, "sdb1");
        // blkid -p probes the 64 MiB file itself, so the plan sees the file path as the device and
        // must mark it as the key.
        File.WriteAllBytes(image, RescueKeyVolume.Create(64L << 20, "{}"));
        var output = ChildProcess.Run(new System.Diagnostics.ProcessStartInfo("blkid", ["-p", "-o", "export", image])).Output;

        var mount = Assert.Single(RescueMounts.Plan(RescueMounts.ParseBlkid(output)));
        Assert.Equal((image, MountKind.Key), (mount.Device, mount.Kind));
    }

    [Fact]
    public void ShareErrorsFromMountCifsMapToWhatTheUserIsTold()
    {
        // This text and the NoShare one both contain mount error(2); the name-resolution wording
        // decides this one.
        Assert.Equal(ShareMountError.UnknownName, RescueMounts.ClassifyShareError("could not resolve address for nas: mount error(2)"));
        Assert.Equal(ShareMountError.BadLogin, RescueMounts.ClassifyShareError("mount error(13): Permission denied"));
        Assert.Equal(ShareMountError.NoShare, RescueMounts.ClassifyShareError("mount error(2): No such file or directory"));
        Assert.Equal(ShareMountError.Unreachable, RescueMounts.ClassifyShareError("mount error(113): No route to host"));
    }

    [Fact]
    public void NamePacketsAskEachLanProtocolAndOnlyTheMatchingReplyAnswers()
    {
        // Ids count up from the one given, one per protocol.
        var queries = LanNames.Queries("nas", 100);

        Assert.Equal(
            [(LanNames.Protocol.NetBios, (ushort)100), (LanNames.Protocol.Llmnr, (ushort)101), (LanNames.Protocol.Mdns, (ushort)102)],
            queries.Select(q => (q.Protocol, q.Id)));
        // The NetBIOS query holds the name as 32 ASCII characters from offset 13.
        Assert.Equal("EOEBFD" + string.Concat(Enumerable.Repeat("CA", 13)), Encoding.ASCII.GetString(queries[0].Packet, 13, 32));
        // A .local name asks only mDNS, and a dotted name outside it asks nothing.
        Assert.Equal(LanNames.Protocol.Mdns, Assert.Single(LanNames.Queries("nas.local", 1)).Protocol);
        Assert.Empty(LanNames.Queries("nas.example.com", 1));

        var mdns = queries[2];
        // Appends one answer record, whose address is the one asserted below, to the mDNS query.
        var reply = mdns.Packet.Concat(new byte[] { 0xc0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 0, 0, 7 }).ToArray();
        // Sets the response bit in the flags; the next line sets the answer count to 1.
        reply[2] |= 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(6), 1);
        Assert.Equal(IPAddress.Parse("10.0.0.7"), LanNames.ParseAnswer(reply, mdns));
        // The same reply does not answer the LLMNR query, which has another id and protocol.
        Assert.Null(LanNames.ParseAnswer(reply, queries[1]));
    }
}
