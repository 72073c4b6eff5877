/*
 * Reads the kernel's mount list and turns each mounted block device into a volume record placed on
 * a physical disk. Volumes takes the parsed entries from Read and groups them by device, so a
 * device mounted in several places yields at most one record. It then matches the device name
 * either to a whole disk or to a partition directory under a disk in sysfs to get its byte extent.
 * Place supplies size and free space.
 */
using System.Text;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Platform.Linux;

/// <summary>
/// /proc/self/mounts — what is mounted and where, and, through the device names, which
/// filesystems live on which disk. Network mounts (<c>//server/share</c>) are read only on request.
/// </summary>
internal static class ProcMounts
{
	public const string DefaultPath = "/proc/self/mounts";

	/// <summary>Unit of the sysfs start and size values.</summary>
	private const int SysfsUnit = 512;

	public static List<VolumeInfo> Volumes(string? sysBlockRoot = null, string? mountsPath = null)
	{
		var sysBlock = string.IsNullOrWhiteSpace(sysBlockRoot) ? "/sys/block" : sysBlockRoot;
		var disks = SysBlock.Disks(sysBlock);
		var list = new List<VolumeInfo>();
		// A device that names neither a disk nor a partition under one is skipped and produces no
		// record.
		foreach (var group in Read(mountsPath).GroupBy(m => m.Device, StringComparer.Ordinal))
		{
			var devName = Path.GetFileName(group.Key);
			foreach (var disk in disks)
			{
				long start;
				long length;
				if (string.Equals(devName, disk.Name, StringComparison.Ordinal))
				{
					start = 0;
					length = disk.SizeBytes;
				}
				else if (Directory.Exists(Path.Combine(sysBlock, disk.Name, devName)))
				{
					var partition = Path.Combine(sysBlock, disk.Name, devName);
					// Example: a start file holding 2048 gives an offset of 2048 * 512 = 1048576
					// bytes.
					start = SysBlock.Cislo(Path.Combine(partition, "start")) * SysfsUnit;
					length = SysBlock.Cislo(Path.Combine(partition, "size")) * SysfsUnit;
				}
				else
					continue;

				var first = group.First();
				// Size and free space come from the first mount point only; a failed query gives
				// zeros rather than aborting the enumeration.
				var (total, free) = Place(first.MountPoint);
				list.Add(new VolumeInfo(
					Id: group.Key,
					MountPoints: [.. group.Select(m => m.MountPoint)],
					Label: string.Empty,
					FileSystem: first.FileSystem,
					Kind: disk.IsRemovable ? VolumeKind.Removable : VolumeKind.Fixed,
					TotalBytes: total,
					FreeBytes: free,
					BytesPerCluster: 0,
					IsSystem: group.Any(m => m.MountPoint == "/"
						|| m.MountPoint == "/run/velsania/medium"
						|| m.MountPoint.StartsWith("/run/velsania/medium/", StringComparison.Ordinal)),
					IsReadOnly: group.All(m => m.ReadOnly),
					DiskExtents: [new VolumeDiskExtent(disk.Number, start, length)],
					ExclusionReason: VolumeExclusionReason.None));
				// Stop at the first matching disk so the device is added only once.
				break;
			}
		}
		return list;
	}

	/// <summary>
	/// Keeps lines whose source starts with /dev/, plus //-sources when network is true. An
	/// unreadable file yields an empty list.
	/// </summary>
	internal static List<Mount> Read(string? path = null, bool network = false)
	{
		var mountsPath = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
		var mounts = new List<Mount>();
		string[] lines;
		try
		{
			lines = File.ReadAllLines(mountsPath);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return mounts;
		}

		foreach (var line in lines)
		{
			var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (fields.Length < 4)
				continue;
			if (!fields[0].StartsWith("/dev/", StringComparison.Ordinal)
				&& !(network && fields[0].StartsWith("//", StringComparison.Ordinal)))
				continue;
			// Read-only only when "ro" appears as an exact option in the comma-separated fourth
			// field.
			mounts.Add(new Mount(
				Device: Unescape(fields[0]),
				MountPoint: Unescape(fields[1]),
				FileSystem: fields[2],
				ReadOnly: fields[3].Split(',').Contains("ro", StringComparer.Ordinal)));
		}
		return mounts;
	}

	/// <summary>
	/// The kernel octal-escapes separators inside paths — a mount point like
	/// <c>/mnt/my drive</c> appears <c>/mnt/my\040drive</c>.
	/// </summary>
	internal static string Unescape(string text)
	{
		if (!text.Contains('\\', StringComparison.Ordinal))
			return text;
		var builder = new StringBuilder(text.Length);
		for (var i = 0; i < text.Length; i++)
		{
			// Example: "\040" is octal 40, decimal 32, a space; a backslash not followed by three
			// octal digits is copied as is.
			if (text[i] == '\\' && HasOctal(text, i + 1))
			{
				builder.Append((char)Convert.ToInt32(text.Substring(i + 1, 3), 8));
				// Together with the loop increment, this skips the backslash and all three digits.
				i += 3;
			}
			else
				builder.Append(text[i]);
		}
		return builder.ToString();
	}

	private static bool HasOctal(string text, int from) =>
		from + 3 <= text.Length && text[from] is >= '0' and <= '7'
		&& text[from + 1] is >= '0' and <= '7' && text[from + 2] is >= '0' and <= '7';

	private static (long Total, long Free) Place(string mountPoint)
	{
		try
		{
			var drive = new DriveInfo(mountPoint);
			return (drive.TotalSize, drive.AvailableFreeSpace);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return (0, 0);
		}
	}
}

internal sealed record Mount(string Device, string MountPoint, string FileSystem,
	bool ReadOnly);
