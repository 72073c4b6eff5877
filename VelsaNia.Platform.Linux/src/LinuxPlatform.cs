using System.Runtime.InteropServices;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using Microsoft.Win32.SafeHandles;

namespace VelsaNia.Platform.Linux;

/// <summary>
/// IPlatform implemented against sysfs, /proc and block IOCTLs.
///
/// Block devices are ordinary files; capacity comes from sysfs; after a partition table
/// is written the kernel is asked to re-read it via BLKRRPART; there is no snapshot
/// mechanism, hence no snapshot provider.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxPlatform : IPlatform
{
	private readonly string _sysBlock;
	private readonly string _mounts;

	public LinuxPlatform(string? sysBlockRoot = null, string? mountsPath = null)
	{
		_sysBlock = sysBlockRoot ?? "/sys/block";
		_mounts = mountsPath ?? ProcMounts.DefaultPath;
		Snapshots = new UnsupportedSnapshotProvider();
	}

	public string Name => "Linux";

	public bool IsElevated => LinuxRawDevice.IsRoot();

	/// <summary>
	/// Physical drives as entries of /sys/block (which exclude partitions by construction),
	/// each carrying the partition table scanned from the disk itself. An unreadable table
	/// leaves the record tableless rather than failing the enumeration.
	/// </summary>
	public IReadOnlyList<DiskInfo> EnumerateDisks()
	{
		var list = new List<DiskInfo>();
		foreach (var d in SysBlock.Disks(_sysBlock))
		{
			var table = ReadTable(d);
			list.Add(new DiskInfo(
				d.Number,
				d.Model,
				d.SerialNumber,
				d.BusType,
				d.SizeBytes,
				d.BytesPerSector,
				table?.Style ?? PartitionStyle.Raw,
				table?.DiskId,
				table?.Partitions ?? [],
				d.IsRemovable)
			{ Device = d.Device });
		}
		return list;
	}

	private static PartitionTable? ReadTable(SysDisk disk)
	{
		try
		{
			using var reader = new LinuxDeviceReader(disk.Device);
			return PartitionTableReader.Read(reader, disk.BytesPerSector, disk.SizeBytes);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// The table image is built by PartitionTableImage, written and flushed; the device is
	/// closed before the kernel is asked to re-read the table (BLKRRPART).
	/// </summary>
	public void WritePartitionTable(string devicePath, PartitionTable table)
	{
		ArgumentNullException.ThrowIfNull(table);
		// Capacity comes from sysfs, or the file length as fallback, so it can be known before the
		// device is opened for writing.
		var diskLength = LinuxRawDevice.Length(devicePath);
		var layout = PartitionTableImage.Build(table, diskLength);
		// The writer is disposed before the re-read, so the kernel is not asked to re-read a table
		// while this process still holds the device open for writing.
		using (var writer = new LinuxDeviceWriter(devicePath))
		{
			layout.WriteTo(writer);
			// Flushed explicitly so a write error surfaces here; Dispose would swallow an
			// IOException from its own flush.
			writer.Flush();
		}
		// The bool result is ignored: a busy disk that refuses BLKRRPART leaves the table written
		// on disk, and no error is raised here.
		LinuxRawDevice.RereadPartitions(devicePath);
	}

	/// <summary>
	/// Writes an empty table image, then has the kernel re-read the table.
	/// </summary>
	public void ClearPartitionTable(string devicePath, PartitionTable table)
	{
		ArgumentNullException.ThrowIfNull(table);
		var diskLength = LinuxRawDevice.Length(devicePath);
		var layout = PartitionTableImage.BuildEmpty(table, diskLength);
		// Same order as WritePartitionTable: write, flush, close, then re-read.
		using (var writer = new LinuxDeviceWriter(devicePath))
		{
			layout.WriteTo(writer);
			writer.Flush();
		}
		LinuxRawDevice.RereadPartitions(devicePath);
	}

	public IRandomAccessWriter OpenDiskWriter(string devicePath) => new LinuxDeviceWriter(devicePath);

	public IRandomAccessWriter OpenWriter(string devicePath) => new LinuxDeviceWriter(devicePath);

	public IRandomAccessReader OpenReader(string devicePath) => new LinuxDeviceReader(devicePath);

	/// <remarks>Drops the device's buffer cache first (<c>BLKFLSBUF</c>), so the read sees what the disk kept.</remarks>
	public IRandomAccessReader OpenUncachedReader(string devicePath)
	{
		LinuxRawDevice.DropCache(devicePath);
		return new LinuxDeviceReader(devicePath);
	}

	public long DeviceLength(string devicePath) => LinuxRawDevice.Length(devicePath);

	public int ReadRaw(string devicePath, long offset, Span<byte> buffer)
	{
		using var reader = new LinuxDeviceReader(devicePath);
		reader.ReadExact(offset, buffer);
		return buffer.Length;
	}

	/// <summary>
	/// No-op on Linux; the file is left as it is.
	/// </summary>
	public void MakeSparse(SafeFileHandle file) { }

	public IReadOnlyList<VolumeInfo> EnumerateVolumes() => ProcMounts.Volumes(_sysBlock, _mounts);

	/// <summary>
	/// Always true on Linux, as no snapshot is taken first.
	/// </summary>
	public bool SourcesAreQuiescent => true;

	public ISnapshotProvider Snapshots { get; }

	private sealed class UnsupportedSnapshotProvider : ISnapshotProvider
	{
		public bool IsVolumeSupported(string volumeId) => false;

		public IVolumeSnapshot CreateSnapshot(string volumeId) =>
			throw new PlatformNotSupportedException(
				"VelsaNia on Linux can restore but not back up yet: volume snapshots are not implemented.");
	}
}

/// <summary>
/// Opening block devices, asking their size, and the block-device ioctls.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class LinuxRawDevice
{
	/// <summary>
	/// BLKRRPART and BLKFLSBUF request codes from the Linux block ioctl set; both take no argument,
	/// hence 0 as the third parameter.
	/// </summary>
	private const uint BlkRrPart = 0x0000125f;
	private const uint BlkFlsBuf = 0x00001261;

	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
	private static extern int ioctl_void(int fd, ulong request, ulong argument);

	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "geteuid", SetLastError = true)]
	private static extern uint geteuid();

	/// <summary>
	/// Effective user id 0 is root; only the effective id is checked, not capabilities.
	/// </summary>
	public static bool IsRoot() => geteuid() == 0;

	public static FileStream OpenRead(string devicePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
		try
		{
			// bufferSize 0 disables FileStream buffering so every read goes straight to the device
			// at the requested offset; FileShare.ReadWrite lets other openers of the device
			// coexist.
			return new FileStream(devicePath, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite, bufferSize: 0);
		}
		catch (UnauthorizedAccessException e)
		{
			// Access denied is rethrown as IOException so callers that catch IOException, such as
			// ReadTable, also skip unreadable devices.
			throw new IOException(Strings.ErrorDeviceAccessDenied(devicePath), e);
		}
	}

	public static FileStream OpenWrite(string devicePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
		try
		{
			return new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite,
				FileShare.ReadWrite, bufferSize: 0);
		}
		catch (UnauthorizedAccessException e)
		{
			throw new IOException(Strings.ErrorDeviceAccessDenied(devicePath), e);
		}
	}

	/// <summary>
	/// Prefers sysfs — it needs no device permission, so planning works for any user —
	/// and falls back to the file length.
	/// </summary>
	public static long Length(string devicePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
		var name = Path.GetFileName(devicePath);
		// The sysfs size file counts 512-byte units whatever the device's logical sector size, so
		// a 4Kn disk of 1,000,000 sectors reports 8,000,000 here.
		var sectors = SysBlock.Cislo($"/sys/class/block/{name}/size");
		// Zero means no sysfs entry or an unreadable value; the file length is used instead, and a
		// missing device yields 0.
		if (sectors > 0)
			return sectors * 512L;
		var info = new FileInfo(devicePath);
		return info.Exists ? info.Length : 0;
	}

	/// <summary>
	/// Flushes the kernel's buffer cache for the device, so the following read sees the
	/// bytes the disk really kept rather than pages still held in memory.
	/// </summary>
	public static void DropCache(string devicePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
		using var handle = File.OpenHandle(devicePath, FileMode.Open, FileAccess.Read,
			FileShare.ReadWrite);
		// The descriptor is only borrowed; the using on the handle closes it after the ioctl.
		var rc = ioctl_void((int)handle.DangerousGetHandle(), BlkFlsBuf, 0);
		// Unlike RereadPartitions, a failure here throws, so an uncached reader is never opened
		// over a cache that was not dropped.
		if (rc != 0)
			throw new IOException(Strings.ErrorDeviceDropCache(devicePath,
				Marshal.GetLastPInvokeError()));
	}

	/// <summary>
	/// Asks the kernel to re-read the partition table; false when the device can't be
	/// opened or the ioctl fails.
	/// </summary>
	public static bool RereadPartitions(string devicePath)
	{
		try
		{
			// FileShare.Read with write access: opening fails if another opener already writes to
			// the device, and that failure returns false.
			using var disk = File.OpenHandle(devicePath, FileMode.Open, FileAccess.ReadWrite,
				FileShare.Read);
			return ioctl_void((int)disk.DangerousGetHandle(), BlkRrPart, 0) == 0;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}
}

/// <summary>
/// Unbuffered random-access reads from a block device.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxDeviceReader : IRandomAccessReader
{
	private readonly FileStream _stream;

	public LinuxDeviceReader(string devicePath)
	{
		_stream = LinuxRawDevice.OpenRead(devicePath);
		Length = LinuxRawDevice.Length(devicePath);
	}

	public long Length { get; }

	public void ReadExact(long offset, Span<byte> buffer)
	{
		var total = 0;
		// RandomAccess.Read may return fewer bytes than asked, so the loop resumes at offset +
		// total until the span is full.
		while (total < buffer.Length)
		{
			var read = RandomAccess.Read(_stream.SafeFileHandle, buffer[total..], offset + total);
			// Zero means end of device; a read past Length throws rather than leaving the rest of
			// the buffer unfilled.
			if (read <= 0)
				throw new IOException(Strings.ErrorDeviceShortRead(offset + total, read,
					buffer.Length - total));
			total += read;
		}
	}

	public void Dispose() => _stream.Dispose();
}

/// <summary>
/// Unbuffered random-access writes to a block device.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxDeviceWriter : IRandomAccessWriter
{
	private readonly FileStream _stream;

	public LinuxDeviceWriter(string devicePath)
	{
		_stream = LinuxRawDevice.OpenWrite(devicePath);
		Length = LinuxRawDevice.Length(devicePath);
	}

	public long Length { get; }

	/// <summary>
	/// A single RandomAccess.Write call; short writes are not looped here as they are in ReadExact.
	/// </summary>
	public void WriteExact(long offset, ReadOnlySpan<byte> data)
		=> RandomAccess.Write(_stream.SafeFileHandle, data, offset);

	public void Flush()
	{
		// flushToDisk pushes any stream state to the OS, then FlushToDisk issues fsync on the
		// handle so the bytes reach the device.
		_stream.Flush(flushToDisk: true);
		RandomAccess.FlushToDisk(_stream.SafeFileHandle);
	}

	public void Dispose()
	{
		// A flush failure during Dispose is swallowed so the handle is always released; callers
		// wanting the error must call Flush themselves.
		try
		{
			Flush();
		}
		catch (IOException)
		{
		}
		_stream.Dispose();
	}
}

/// <summary>
/// Maps a disk and a byte offset to the partition device that starts there.
/// </summary>
public static class PartitionDevice
{
	/// <summary>
	/// Looks through the disk's partition entries in sysfs for one whose start sector
	/// matches the offset; null when none does.
	/// </summary>
	public static string? AtOffset(string diskDevice, long offset, string? sysBlockRoot = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(diskDevice);
		var sys = Path.Combine(string.IsNullOrWhiteSpace(sysBlockRoot) ? "/sys/block" : sysBlockRoot,
			Path.GetFileName(diskDevice));
		if (!Directory.Exists(sys))
			return null;
		// Ordinal order makes the result deterministic when several entries match; partition
		// entries are the subdirectories that have a start file.
		foreach (var dir in Directory.GetDirectories(sys).OrderBy(d => d, StringComparer.Ordinal))
		{
			var start = Path.Combine(dir, "start");
			if (File.Exists(start)
				&& SysBlock.Cislo(start) * 512L == offset)
				return "/dev/" + Path.GetFileName(dir);
		}
		return null;
	}
}
