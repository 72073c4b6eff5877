using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// The part of a disk that belongs to no partition: the boot code in sector 0 and, on an MBR
/// disk, whatever lies between sector 0 and the first partition. A clone carries it across from
/// the source so that the target boots as the source did.
/// </summary>
public static class DiskHead
{
	/// <summary>
	/// The boot code: sector 0's first 440 bytes. The disk signature that follows stays the
	/// target's own.
	/// </summary>
	public const int BootCodeBytes = 440;

	/// <summary>
	/// The most a head is ever read for: 8 MiB between sector 0 and the first partition.
	/// </summary>
	public const long MaxBytes = 8L * 1024 * 1024;

	/// <summary>
	/// The source disk's head, or <c>null</c> when there is nothing worth carrying: a disk with
	/// no partitions, a disk that is neither MBR nor GPT, or a head that holds only zeros.
	/// </summary>
	public static byte[]? Read(IPlatform platform, DiskInfo disk)
	{
		ArgumentNullException.ThrowIfNull(platform);
		ArgumentNullException.ThrowIfNull(disk);

		// Any other style has no head this class knows how to carry; a disk with no partitions has
		// no first partition to end the head.
		if (disk.Partitions.Count == 0 || disk.PartitionStyle is not (PartitionStyle.Mbr or PartitionStyle.Gpt))
		{
			return null;
		}

		// Must match the sector size Write and OveritHlavu use to split sector 0 from the rest.
		int sektor = disk.BytesPerSector > 0 ? disk.BytesPerSector : 512;

		using IRandomAccessReader zdroj = platform.OpenReader(disk.DevicePath);

		// An unreadable sector in the head does not stop the read - see ResilientReader.
		using ResilientReader vstup = new(zdroj, sektor);

		if (disk.PartitionStyle == PartitionStyle.Mbr)
		{
			// The head runs to the first partition, whatever its length, up to MaxBytes.
			byte[] zacatek = new byte[Math.Min(disk.Partitions.Min(static p => p.Offset), MaxBytes)];
			vstup.ReadExact(0, zacatek);

			// Not just the boot code: the bytes after sector 0 up to the first partition are part
			// of the head as well.
			return zacatek.AsSpan(0, BootCodeBytes).ContainsAnyExcept((byte)0)
				|| zacatek.Length > sektor && zacatek.AsSpan(sektor).ContainsAnyExcept((byte)0)
				? zacatek : null;
		}

		// A GPT disk carries only the boot code of its protective MBR in sector 0.
		byte[] usek = new byte[sektor];
		vstup.ReadExact(0, usek);
		return usek.AsSpan(0, BootCodeBytes).ContainsAnyExcept((byte)0) ? usek : null;
	}

	/// <summary>
	/// Writes <paramref name="head"/> onto <paramref name="target"/>. Sector 0 is the first sector
	/// of <paramref name="table"/>'s own image with the source's boot code - the first
	/// <see cref="BootCodeBytes"/> bytes - laid over it; on an MBR disk the rest of the head up to
	/// the first partition follows as it is. Called only after the partition table has been
	/// written.
	/// </summary>
	public static void Write(IDiskTarget target, ReadOnlySpan<byte> head, PartitionTable table)
	{
		ArgumentNullException.ThrowIfNull(target);
		ArgumentNullException.ThrowIfNull(table);
		int sektor = table.BytesPerSector > 0 ? table.BytesPerSector : 512;

		// The head is cut at one sector below; a shorter one could not fill sector 0.
		if (head.Length < sektor)
		{
			throw new InvalidDataException($"The disk head has {head.Length} B, less than one sector ({sektor} B).");
		}

		// Sector 0 is the table image's own; only its boot code region is replaced by the
		// source's.
		byte[] cile = PartitionTableImage.Build(table, target.Length).Head[..sektor];
		head[..BootCodeBytes].CopyTo(cile);
		target.WriteExact(0, cile);

		// A GPT head is sector 0 alone.
		if (table.Style != PartitionStyle.Mbr || table.Partitions.Count == 0)
		{
			return;
		}

		// The rest of the head after sector 0, up to the first partition.
		int konec = (int)Math.Min(head.Length, table.Partitions.Min(static p => p.Offset));

		if (konec > sektor)
		{
			target.WriteExact(sektor, head[sektor..konec]);
		}
	}
}
