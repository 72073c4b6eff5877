using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Gets a destructive operation onto the exact device the caller confirmed, and nothing else.
/// </summary>
/// <remarks>
/// A device's number is assigned by the enumeration and can shift between two enumerations: a
/// removable disk's arrival or removal can put a different disk at the selected number while a
/// selection still holds the old one. The run lists the disks again and compares the one at that
/// number with the one it was asked about; any difference ends the run before the device is
/// opened.
/// </remarks>
public static class DiskIdentity
{
	/// <summary>
	/// The name of the first field by which <paramref name="now"/> differs from
	/// <paramref name="confirmed"/>, or <c>null</c> when they agree.
	/// </summary>
	public static string? Difference(DiskInfo confirmed, DiskInfo? now)
	{
		ArgumentNullException.ThrowIfNull(confirmed);

		if (now is null)
		{
			// A device missing from the fresh listing counts as a difference.
			return nameof(now);
		}

		if (now.Number != confirmed.Number)
		{
			return nameof(DiskInfo.Number);
		}

		if (now.SizeBytes != confirmed.SizeBytes)
		{
			return nameof(DiskInfo.SizeBytes);
		}

		if (now.BytesPerSector != confirmed.BytesPerSector)
		{
			return nameof(DiskInfo.BytesPerSector);
		}

		if (now.BusType != confirmed.BusType)
		{
			return nameof(DiskInfo.BusType);
		}

		if (now.IsRemovableMedia != confirmed.IsRemovableMedia)
		{
			return nameof(DiskInfo.IsRemovableMedia);
		}

		// Blank and missing values compare equal, ignoring case and surrounding spaces.
		if (!Stejne(now.SerialNumber, confirmed.SerialNumber))
		{
			return nameof(DiskInfo.SerialNumber);
		}

		if (!Stejne(now.Model, confirmed.Model))
		{
			return nameof(DiskInfo.Model);
		}

		if (!Stejne(now.DiskId, confirmed.DiskId))
		{
			return nameof(DiskInfo.DiskId);
		}

		return null;
	}

	/// <summary>
	/// Whether the device at <paramref name="confirmed"/>'s number is still the same one: the
	/// disks are listed afresh and its identity must not have changed.
	/// </summary>
	/// <returns>The device as it is listed now, for the run's own work on it.</returns>
	public static DiskInfo Verify(IPlatform platform, DiskInfo confirmed)
	{
		ArgumentNullException.ThrowIfNull(platform);
		ArgumentNullException.ThrowIfNull(confirmed);

		// Only the first device at that number is compared; a device that is gone is an error of
		// its own, not a difference.
		DiskInfo now = platform.EnumerateDisks().FirstOrDefault(d => d.Number == confirmed.Number)
			?? throw new InvalidOperationException(Strings.ErrorDiskGone(confirmed.DisplayName));

		// Any difference ends the run; the message names both disks.
		return Difference(confirmed, now) is not null
			? throw new InvalidOperationException(Strings.ErrorDiskChanged(confirmed.DisplayName, now.DisplayName))
			: now;
	}

	private static bool Stejne(string? a, string? b) =>
		string.Equals(string.IsNullOrWhiteSpace(a) ? string.Empty : a.Trim(), string.IsNullOrWhiteSpace(b) ? string.Empty : b.Trim(), StringComparison.OrdinalIgnoreCase);
}
