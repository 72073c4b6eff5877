using System.Globalization;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Platform.Linux;

/// <summary>
/// /sys/block — the kernel's list of whole block devices, read into <see cref="SysDisk"/>
/// records. Devices that are no disk of their own (loop, device-mapper, RAM, md, floppy,
/// optical) are left out.
/// </summary>
internal static class SysBlock
{
	/// <summary>Unit of the sysfs size value, whatever the device's sector size.</summary>
	private const int SysfsUnit = 512;

	/// <summary>
	/// The disks under <paramref name="sysBlockRoot"/>, numbered from 0 in ordinal order of
	/// their names, so the same set of disks always gets the same numbers. A missing root
	/// yields an empty list.
	/// </summary>
	public static List<SysDisk> Disks(string sysBlockRoot)
	{
		var list = new List<SysDisk>();
		if (!Directory.Exists(sysBlockRoot))
			return list;
		var names = Directory.EnumerateDirectories(sysBlockRoot)
			.Select(Path.GetFileName)
			.OfType<string>()
			.Where(n => !Skipped(n))
			.OrderBy(n => n, StringComparer.Ordinal);
		foreach (var name in names)
		{
			var dir = Path.Combine(sysBlockRoot, name);
			var sector = (int)Cislo(Path.Combine(dir, "queue", "logical_block_size"));
			list.Add(new SysDisk(
				Number: list.Count,
				Name: name,
				Device: "/dev/" + name,
				SizeBytes: Cislo(Path.Combine(dir, "size")) * SysfsUnit,
				BytesPerSector: sector > 0 ? sector : SysfsUnit,
				// SCSI pads model and serial with spaces; MMC cards name themselves in "name".
				Model: Text(Path.Combine(dir, "device", "model"))
					?? Text(Path.Combine(dir, "device", "name")) ?? string.Empty,
				// NVMe and MMC keep the serial with the device, virtio-blk beside the disk.
				SerialNumber: Text(Path.Combine(dir, "device", "serial"))
					?? Text(Path.Combine(dir, "serial")) ?? string.Empty,
				IsRemovable: Cislo(Path.Combine(dir, "removable")) == 1,
				IsReadOnly: Cislo(Path.Combine(dir, "ro")) == 1,
				BusType: Bus(name, dir)));
		}
		return list;
	}

	/// <summary>
	/// The decimal number in a sysfs file, or 0 when the file is missing, unreadable or holds
	/// no number.
	/// </summary>
	public static long Cislo(string path) =>
		long.TryParse(Text(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
			? value
			: 0;

	/// <summary>The trimmed text of a sysfs file; null when missing, unreadable or blank.</summary>
	private static string? Text(string path)
	{
		try
		{
			var text = File.ReadAllText(path).Trim();
			return text.Length == 0 ? null : text;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>The same families RescueMounts never mounts, plus optical drives.</summary>
	private static bool Skipped(string name) =>
		name.StartsWith("loop", StringComparison.Ordinal)
		|| name.StartsWith("ram", StringComparison.Ordinal)
		|| name.StartsWith("zram", StringComparison.Ordinal)
		|| name.StartsWith("dm-", StringComparison.Ordinal)
		|| name.StartsWith("md", StringComparison.Ordinal)
		|| name.StartsWith("fd", StringComparison.Ordinal)
		|| name.StartsWith("sr", StringComparison.Ordinal);

	/// <summary>
	/// The bus from the device name and from the path the /sys/block entry links to
	/// (<c>…/usb2/…/block/sdb</c>, <c>…/ata1/…/block/sda</c>). USB is checked first, so a
	/// disk in a USB enclosure counts as USB whatever it is inside.
	/// </summary>
	private static StorageBusType Bus(string name, string dir)
	{
		string path;
		try
		{
			path = new DirectoryInfo(dir).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? dir;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			path = dir;
		}
		if (path.Contains("/usb", StringComparison.Ordinal))
			return StorageBusType.Usb;
		if (name.StartsWith("nvme", StringComparison.Ordinal))
			return StorageBusType.Nvme;
		if (name.StartsWith("mmcblk", StringComparison.Ordinal))
			return StorageBusType.Mmc;
		if (path.Contains("/ata", StringComparison.Ordinal))
			return StorageBusType.Sata;
		return name.StartsWith("sd", StringComparison.Ordinal) ? StorageBusType.Scsi : StorageBusType.Unknown;
	}
}
