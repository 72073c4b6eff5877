using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Clone of a whole disk onto another disk, partition by partition. Of an NTFS partition only the
/// bytes its allocation bitmap marks as used are carried (<see cref="ExtentMap"/>), together with
/// a bounded tail past the end of the volume. Any other partition, and an NTFS partition whose
/// bitmap cannot be read, is carried in full.
/// <para/>
/// The source is confirmed to be the disk the caller selected before anything is read, and the
/// target is checked against <see cref="PartitionTable.RequiredBytes"/> before anything is written.
/// The target's partition table is cleared, the partitions are copied, and the partition table
/// and the disk head are written last.
/// <para/>
/// A sector the source cannot read does not stop the clone - see <see cref="ResilientReader"/>;
/// the unreadable bytes and their count are reported with the result.
/// <para/>
/// Copied chunks are recorded as SHA-256 hashes: every chunk of a partition at most
/// <see cref="_celyDo"/> long, every <see cref="_kazdyKus"/>-th chunk of a longer one, and always
/// a partition's last chunk. When the copy is done the target is read back and checked against
/// them, together with its partition table and its head.
/// <para/>
/// The transfer unit is 32 MiB; one buffer of that size is reused for the whole disk.
/// </summary>
public sealed class DiskCloneOperation
{
	/// <summary>
	/// The most of a partition's tail past the end of its NTFS volume that is carried along.
	/// </summary>
	private const long OcasNtfs = 1024L * 1024;

	/// <summary>
	/// A partition at most this long has every chunk hashed; a longer one has every
	/// <see cref="KazdyKusVychozi"/>-th chunk hashed, and always its last one.
	/// </summary>
	private const long CelyDoVychozi = 1024L * 1024 * 1024;

	/// <summary>
	/// Past CelyDoVychozi, one chunk in this many is hashed: with 32 MiB chunks, one every 1 GiB.
	/// </summary>
	private const int KazdyKusVychozi = 32;

	/// <summary>
	/// 32 MiB, a multiple of both 512 and 4096 byte sectors, so every chunk but an extent's last
	/// stays sector-aligned.
	/// </summary>
	private const int DavkaVychozi = 32 * 1024 * 1024;

	private readonly IPlatform _platform;

	/// <summary>The transfer unit: a multiple of the sector size - 33 554 432.</summary>
	private readonly int _davka;

	/// <summary>Up to this partition length every chunk is hashed - 1 073 741 824.</summary>
	private readonly long _celyDo;

	/// <summary>How often a partition longer than <see cref="_celyDo"/> is checked - 32.</summary>
	private readonly int _kazdyKus;

	public DiskCloneOperation(IPlatform platform)
		: this(platform, DavkaVychozi, CelyDoVychozi, KazdyKusVychozi)
	{
	}

	/// <param name="davka">The size of a transfer, in bytes; a multiple of the sector size.</param>
	/// <param name="celyDo">
	/// A partition at most this long has every chunk hashed; a longer one is spot-checked.
	/// </param>
	/// <param name="kazdyKus">
	/// How often a partition longer than <paramref name="celyDo"/> is hashed - every
	/// <paramref name="kazdyKus"/>-th transfer.
	/// </param>
	internal DiskCloneOperation(IPlatform platform, int davka, long celyDo, int kazdyKus)
	{
		ArgumentNullException.ThrowIfNull(platform);
		// A transfer shorter than one 512-byte sector could not be a multiple of the sector size.
		ArgumentOutOfRangeException.ThrowIfLessThan(davka, 512);
		// Zero would make the modulo in Run divide by zero.
		ArgumentOutOfRangeException.ThrowIfLessThan(kazdyKus, 1);
		_platform = platform;
		_davka = davka;
		_celyDo = celyDo;
		_kazdyKus = kazdyKus;
	}

	public DiskCloneResult Run(
		DiskInfo source,
		IDiskTarget target,
		Action<DiskCloneProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(target);

		// The number seen in the list is not the disk being cloned until it has been confirmed -
		// which disk that number is can change between the selection and this run.
		DiskInfo zdroj = DiskIdentity.Verify(_platform, source);

		// With no partitions there is nothing to clone, and dily[^1] after the copy would throw.
		if (zdroj.Partitions.Count == 0)
		{
			throw new InvalidOperationException(Strings.ErrorDiskBackupNoPartitions(zdroj.DisplayName));
		}

		// The partition table is taken from the disk before anything is written - the target is
		// checked against its size, and the same table is written out again at the end.
		PartitionTable tabulka = PartitionTable.FromDisk(zdroj);
		// A disk that reports no sector size is treated as having 512-byte sectors, for both the
		// reader's retries and the head.
		int sektor = zdroj.BytesPerSector > 0 ? zdroj.BytesPerSector : 512;

		// Checked before ClearPartitionTable, so a target that is too small is left untouched.
		if (tabulka.RequiredBytes > target.Length)
		{
			throw new InvalidOperationException(Strings.ErrorCloneTargetTooSmall(target.DisplayName, Format.Size(tabulka.RequiredBytes)));
		}

		// The head is read from the source before anything is written to the target.
		byte[]? hlava = DiskHead.Read(_platform, zdroj);

		// Only what at least one partition carries is cloned: the extended child table on a DOS
		// disk is written out again by the table, not carried as extents - see MbrExtended.
		List<(PartitionInfo Diel, ExtentMap Mapa)> dily =
		[
			.. zdroj.Partitions.Where(p => MbrExtended.CarriesData(tabulka, p))
				.Select(p => (Diel: p, Mapa: Mapa(zdroj, p))),
		];
		// The progress total is the mapped bytes, not the partitions' lengths: an NTFS partition
		// counts only its used bytes plus its tail.
		long kSeznamu = dily.Sum(m => m.Mapa.TotalBytes);

		Stopwatch stopky = Stopwatch.StartNew();
		long kopirovano = 0;
		long nectenych = 0;
		long nektere = 0;

		// The target's old partition table is cleared before any partition is written.
		target.ClearPartitionTable();

		// One chunk's buffer for the whole disk rather than an allocation per chunk.
		byte[] vyrovnavaci = ArrayPool<byte>.Shared.Rent(_davka);
		// Positions here are disk offsets (partition offset plus offset in the partition), because
		// Overit reads back through one reader of the whole target.
		List<Kus> celyDisk = [];

		try
		{
			int cislo = 0;
			foreach ((PartitionInfo oddil, ExtentMap mapa) in dily)
			{
				cislo++;

				// Each partition is read through its own reader of the source disk.
				using PartitionReader zdrojOddil = new(_platform.OpenReader(zdroj.DevicePath), oddil.Offset, oddil.Length);

				// A source that cannot be read at a given position is no reason to stop a clone:
				// see ResilientReader. Its tally is published with the clone's result.
				using ResilientReader cteni = new(zdrojOddil, sektor);
				using PartitionWriter cil = new(target, oddil.Offset, oddil.Length);

				// Every chunk is hashed while the partition is at most _celyDo long; past that
				// every _kazdyKus-th chunk, always together with the partition's last chunk.
				bool vse = oddil.Length <= _celyDo;

				// The partition's last extent, whose final chunk is always recorded.
				Extent posledni = mapa.Extents.Count > 0 ? mapa.Extents[^1] : default;
				// Counts chunks across all of a partition's extents, so the spot-check spacing
				// does not restart at each extent.
				int poradi = 0;

				foreach (Extent kus in mapa.Extents)
				{
					for (long pohled = kus.Offset; pohled < kus.End;)
					{
						cancellationToken.ThrowIfCancellationRequested();

						// The length stays a multiple of the sector size as long as the total
						// does.
						int delka = (int)Math.Min(_davka, kus.End - pohled);
						Span<byte> vyrez = vyrovnavaci.AsSpan(0, delka);
						cteni.ReadExact(pohled, vyrez);
						cil.WriteExact(pohled, vyrez);

						// Compared by value: an empty map leaves posledni as default, and the loop
						// never runs.
						bool konecOddilu = kus == posledni && pohled + delka >= kus.End;

						// poradi starts at 0, so a long partition always has its first chunk
						// hashed too: chunks 0, 32, 64 and so on, plus its last.
						if (vse || poradi % _kazdyKus == 0 || konecOddilu)
						{
							celyDisk.Add(new Kus(oddil.Offset + pohled, delka, SHA256.HashData(vyrez)));
						}

						poradi++;
						pohled += delka;
						kopirovano += delka;

						progress?.Invoke(new DiskCloneProgress(cislo, dily.Count, oddil, kopirovano, kSeznamu, stopky.Elapsed));
					}
				}

				// Taken only after the partition finished; a cancellation or I/O error leaves
				// these totals unreported.
				nectenych += cteni.UnreadableBytes;
				nektere += cteni.UnreadableCount;
			}
		}
		finally
		{
			// The rented array can be longer than _davka; only the first delka bytes of it are
			// ever used.
			ArrayPool<byte>.Shared.Return(vyrovnavaci);
		}

		// The partition table is written out again from the layout read at the start, only now
		// that every partition it carries has been written.
		target.WritePartitionTable();

		// The head goes after the table: its first sector is built from the table's image
		// (see DiskHead.Write).
		if (hlava is not null)
		{
			DiskHead.Write(target, hlava, tabulka);
		}

		target.Flush();

		// The target is read back and checked against what was recorded while it was written.
		long overeno = Overit(target, tabulka, hlava, celyDisk, dily[^1].Item1, dily.Count, progress, cancellationToken);
		stopky.Stop();
		return new DiskCloneResult(kopirovano, dily.Count, nectenych, nektere, stopky.Elapsed, overeno);
	}

	/// <summary>
	/// Reads the target back and establishes that it carries what the clone wrote: its own
	/// partition table against the one written in place (see <see cref="StejnaTabulka"/>), its
	/// head, and the same bytes - compared by hash - at every recorded chunk. Returns the number
	/// of bytes checked.
	/// </summary>
	private static long Overit(
		IDiskTarget target,
		PartitionTable tabulka,
		byte[]? hlava,
		List<Kus> kusy,
		PartitionInfo posledniOddil,
		int oddilu,
		Action<DiskCloneProgress>? progress,
		CancellationToken cancellationToken)
	{
		int sektor = tabulka.BytesPerSector > 0 ? tabulka.BytesPerSector : 512;
		long kSeznamu = kusy.Sum(static k => (long)k.Delka);
		Stopwatch stopky = Stopwatch.StartNew();
		long overeno = 0;

		// One buffer as long as the longest chunk serves every read-back.
		byte[] vyrovnavaci = ArrayPool<byte>.Shared.Rent(kusy.Count == 0 ? 1 : kusy.Max(static k => k.Delka));

		try
		{
			using IRandomAccessReader zpet = target.OpenReadBack();

			// The table read back from the target must be the one that was written.
			if (!StejnaTabulka(tabulka, PartitionTableReader.Read(zpet, sektor, target.Length)))
			{
				throw new InvalidDataException(Strings.ErrorCloneVerifyTable(target.DisplayName));
			}

			if (hlava is not null)
			{
				OveritHlavu(zpet, hlava, tabulka, sektor, target.DisplayName);
			}

			foreach (Kus kus in kusy)
			{
				cancellationToken.ThrowIfCancellationRequested();

				Span<byte> vyrez = vyrovnavaci.AsSpan(0, kus.Delka);
				zpet.ReadExact(kus.Pozice, vyrez);

				if (!SHA256.HashData(vyrez).AsSpan().SequenceEqual(kus.Otisk))
				{
					throw new InvalidDataException(Strings.ErrorCloneVerifyMismatch(target.DisplayName, Format.Size(kus.Pozice)));
				}

				overeno += kus.Delka;
				progress?.Invoke(new DiskCloneProgress(oddilu, oddilu, posledniOddil, overeno, kSeznamu, stopky.Elapsed, Verifying: true));
			}
		}
		catch (IOException chyba)
		{
			// Any read failure during read-back is rethrown with the target's name; the original
			// stays as the inner exception.
			throw new IOException(Strings.ErrorCloneVerifyUnreadable(target.DisplayName, chyba.Message), chyba);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(vyrovnavaci);
		}

		return overeno;
	}

	/// <summary>
	/// The boot code and, on an MBR disk, the rest of the head up to the first partition must
	/// read back as carried in <paramref name="hlava"/>.
	/// </summary>
	private static void OveritHlavu(IRandomAccessReader zpet, byte[] hlava, PartitionTable tabulka, int sektor, string cil)
	{
		// On an MBR disk the head runs up to the first partition; otherwise it is one sector.
		int delka = tabulka.Style == PartitionStyle.Mbr && tabulka.Partitions.Count > 0
			? (int)Math.Min(hlava.Length, tabulka.Partitions.Min(static p => p.Offset))
			: sektor;

		byte[] precteno = new byte[delka];
		zpet.ReadExact(0, precteno);

		// Only the boot code is compared in sector 0: its remaining bytes come from the table
		// image, not the source. Past sector 0 the whole rest of the head is compared.
		if (!precteno.AsSpan(0, DiskHead.BootCodeBytes).SequenceEqual(hlava.AsSpan(0, DiskHead.BootCodeBytes))
			|| delka > sektor && !precteno.AsSpan(sektor).SequenceEqual(hlava.AsSpan(sektor, delka - sektor)))
		{
			throw new InvalidDataException(Strings.ErrorCloneVerifyMismatch(cil, Format.Size(0L)));
		}
	}

	/// <summary>
	/// Whether the table that was just read off the device is the one the clone wrote.
	/// </summary>
	/// <remarks>
	/// The style, the disk id and every partition's offset, length, id and type are compared, and
	/// on an MBR disk its boot flag.
	/// </remarks>
	private static bool StejnaTabulka(PartitionTable zapsana, PartitionTable? prectena)
	{
		// Different partition counts also keep the pairwise loop below within range.
		if (prectena is null || prectena.Style != zapsana.Style
			|| prectena.Partitions.Count != zapsana.Partitions.Count
			|| Id(prectena.DiskId) != Id(zapsana.DiskId))
		{
			return false;
		}

		// Partitions are matched by their offsets, not their numbers.
		List<PartitionInfo> mistaZ = [.. zapsana.Partitions.OrderBy(static p => p.Offset)];
		List<PartitionInfo> mistaP = [.. prectena.Partitions.OrderBy(static p => p.Offset)];

		for (int i = 0; i < mistaZ.Count; i++)
		{
			PartitionInfo z = mistaZ[i];
			PartitionInfo p = mistaP[i];

			// A written partition without an id puts no rule on the id read back.
			if (z.Offset != p.Offset || z.Length != p.Length || (z.PartitionId is not null && p.PartitionId != z.PartitionId)
				|| Id(z.TypeId) != Id(p.TypeId) || zapsana.Style == PartitionStyle.Mbr && z.IsBootable != p.IsBootable)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Equal inputs map equal: "{...}" and "N" GUID forms match, and "0x07", "07" and "7" all give
	/// "7". An empty or zero type yields the empty string.
	/// </summary>
	private static string? Id(string? id)
	{
		// GUIDs in parentheses, braces or raw hex are the same bytes.
		if (Guid.TryParse(id, out Guid g))
		{
			return g.ToString("N");
		}

		// MBR types are hex bytes: "0x07" and "7" are the same type.
		string o = (id ?? string.Empty).Trim();

		if (o.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
		{
			o = o[2..];
		}

		return o.TrimStart('0').ToLowerInvariant();
	}

	/// <summary>
	/// The used bytes of an NTFS partition, falling back to the whole partition whenever the
	/// bitmap cannot be read or the sources are not quiescent
	/// (<see cref="IPlatform.SourcesAreQuiescent"/>).
	/// </summary>
	private ExtentMap Mapa(DiskInfo disk, PartitionInfo oddil)
	{
		// A source that may still be changing could have a bitmap that no longer matches its data,
		// so it is copied in full.
		if (!_platform.SourcesAreQuiescent)
		{
			return ExtentMap.Full(oddil.Length);
		}

		try
		{
			using PartitionReader kanal = new(_platform.OpenReader(disk.DevicePath), oddil.Offset, oddil.Length);
			NtfsVolume svazek = NtfsVolume.Open(kanal);
			ExtentMap mapa = svazek.ReadAllocationMap();

			// The partition's tail past the end of the NTFS volume is kept, up to OcasNtfs.
			long konec = svazek.Boot.VolumeBytes;

			// A volume that fills its partition has no tail, and nothing is added.
			if (konec < oddil.Length)
			{
				mapa.Add(konec, Math.Min(oddil.Length - konec, OcasNtfs));
				// The tail may touch or overlap an extent the bitmap already lists.
				mapa.Normalize();
			}

			return mapa;
		}
		catch (Exception chyba) when (chyba is NtfsException or IOException or UnauthorizedAccessException or InvalidDataException)
		{
			return ExtentMap.Full(oddil.Length);
		}
	}

	/// <summary>
	/// One spot-checked chunk of the disk being cloned: where it sits on the device, how long it
	/// is and the hash of its bytes. <see cref="Overit"/> reads back with the same lengths the
	/// clone wrote with, because the hashes only compare at the lengths they were made over.
	/// </summary>
	private readonly record struct Kus(long Pozice, int Delka, byte[] Otisk);
}
