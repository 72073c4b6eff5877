using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Platform;

/// <summary>
/// Writer for the small FAT volume on the rescue medium that is readable on every machine.
///
/// The partition holds the remote key it is bound to and the installer itself. A machine that does
/// not start from the medium gets them from <c>VELSANIA-KE:\VelsaNia\</c>, and the installer can be started
/// from there.
/// </summary>
public static class RescueKeyVolume
{
    /// <summary>The volume name the installer and its environment look it up by.</summary>
    public const string Label = "VELSANIA-KE";

    /// <summary>The folder the files are kept in, on the volume and in the installer's environment.</summary>
    public const string Folder = "VelsaNia";

    /// <summary>
    /// The file GRUB keeps between runs on this volume.
    /// </summary>
    public const string GrubEnvironmentFile = "grubenv";

    // The fixed size of GRUB's environment block; grub-editenv rewrites the whole block, hence the
    // padding.
    private const int EnvironmentBlockBytes = 1024;

    /// <summary>
    /// Whether the volume can take the installer as well. About 4 MiB of the volume go to the file
    /// system's own overhead, so it has to fit with room to spare — <c>VELSANIA-KE</c> is FAT32.
    /// </summary>
    public static bool InstallerFits(long sizeBytes, string? installerPath) =>
        !string.IsNullOrWhiteSpace(installerPath)
        && File.Exists(installerPath)
        && new FileInfo(installerPath).Length + 4 * 1024 * 1024 <= sizeBytes;

    /// <summary>
    /// The environment block GRUB is started with when no medium drive is there: the language only.
    /// Any language other than Czech falls back to English rather than failing.
    /// </summary>
    public static byte[] GrubEnvironment(string? language)
    {
        // Only "cs" is kept, matched in any letter case. Null, empty or any other code becomes
        // "en".
        var chosen = string.Equals(language, "cs", StringComparison.OrdinalIgnoreCase) ? "cs" : "en";
        var bytes = new byte[EnvironmentBlockBytes];
        Array.Fill(bytes, (byte)'#');
        // The header and the language line go at the start, and the rest of the block stays '#'.
        // The block is always exactly 1024 bytes, as grub-editenv requires, provided the text
        // stays shorter than that.
        System.Text.Encoding.ASCII.GetBytes("# GRUB Environment Block\n" + $"velsania_lang={chosen}\n").CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// The partition's contents: the installer first, the key, and the settings the machine is to hold.
    /// </summary>
    public static byte[] Create(long sizeBytes, string? keyFileJson, string? settingsJson = null,
        string? installerPath = null)
    {
        var files = new List<VolumeFile>();
        // An installer that does not fit is left out silently. The key and settings are still
        // written.
        if (InstallerFits(sizeBytes, installerPath))
        {
            // The installer goes to the volume's root under its own file name, not into the VelsaNia
            // folder.
            files.Add(new VolumeFile(Path.GetFileName(installerPath)!, string.Empty)
            {
                Content = File.ReadAllBytes(installerPath!),
            });
        }

        // A null or empty key writes no key file. The volume is still created without it.
        if (!string.IsNullOrEmpty(keyFileJson))
            files.Add(new VolumeFile($"{Folder}/velsania-rescue.key", string.Empty) { Content = System.Text.Encoding.UTF8.GetBytes(keyFileJson) });

        // grubenv is written only together with the settings file, so a volume without settings
        // has neither.
        if (!string.IsNullOrEmpty(settingsJson))
        {
            files.Add(new VolumeFile($"{Folder}/{RescueMediumSettings.FileName}", string.Empty)
            {
                Content = System.Text.Encoding.UTF8.GetBytes(settingsJson),
            });

            // Settings that do not parse give a null language, so grubenv is still written, with
            // "en".
            var language = RescueMediumSettings.TryParse(settingsJson)?.Language;
            files.Add(new VolumeFile($"{Folder}/{GrubEnvironmentFile}", string.Empty)
            {
                Content = GrubEnvironment(language),
            });
        }

        // FAT32, which anything that reads it on a machine without a medium drive (GRUB does) supports.
        return FatBootImage.CreateFat32(files, Label, sizeBytes, (uint)Guid.NewGuid().GetHashCode());
    }
}

/// <summary>
/// Whether a medium that already carries the tool needs writing again rather than being kept.
///
/// The medium isn't revalidated against the remote: that needs the store password again, and a medium
/// someone has in hand ought to start even without network. The version the medium was made with is
/// compared to the newest one known.
/// </summary>
public static class RescueMediumFreshness
{
    /// <param name="newestKnown">The version the manifest names, or null when none is known.</param>
    public static bool Needed(DateTime? madeUtc, string? madeVersion, string? newestKnown)
    {
        // Made before the partition carried its time — writing once more is the only way of knowing.
        if (madeUtc is null)
            return true;

        // With nothing to compare against, whatever the partition carries is as good as anything.
        if (!Version.TryParse(newestKnown, out var newest))
            return false;

        // A medium whose version cannot be parsed counts as older than any known version, so it is
        // written again.
        return !Version.TryParse(madeVersion, out var made) || made < newest;
    }
}

/// <summary>
/// The partition table of the rescue medium once the installer and the key volume are in it, worked out
/// from the bytes a tool <i>writes</i> rather than read off the device.
///
/// The writer's device is the whole physical drive, but the image ends where it does; the key volume
/// goes into its own partition past the image, in front of the backup table at the device's end.
///
/// The volume gets its own partition rather than a stretch of the installer's: a type GUID is what
/// Windows uses to decide whether to give a partition a drive letter (<see cref="PartitionTypes.BasicData"/>).
/// </summary>
public static class RescueMediumLayout
{
    /// <summary>
    /// How small the key volume may be: the least a compressed installer needs to fit beside the key in
    /// <see cref="RescueKeyVolume.Create"/>.
    /// </summary>
    public const long KeyPartitionMinimumBytes = 120L << 20;

    // The largest key volume written: 2 TiB less one megabyte.
    private const long KeyPartitionMaximumBytes = 2199022206976L;

    /// <summary>
    /// What even a drive too small for the installer leaves on the medium beyond the file itself.
    /// Measured for the writer's 512-byte sectors.
    /// </summary>
    public const long MinimumDiskBytes = 632L << 20;

    /// <summary>The name of the key partition. GPT gives each one.</summary>
    public const string KeyPartitionName = "VELSANIA KEY";

    // Where the volume starts after the image: the 1 MiB boundary, whole sectors of every sector size
    // in use.
    private const long Alignment = 1L << 20;

    // The sectors GPT keeps at the end for the backup table.
    private const int TailSectors = 33;

    // GPT attribute bit 63: tells Windows not to give the partition a drive letter.
    private const ulong NoDriveLetter = 1UL << 63;

    private static bool JeEfi(string? typeId) => Guid.TryParse(typeId, out var typ) && typ == PartitionTypes.EfiSystem;

    /// <summary>What writing this planned volume into a device of this size gives; null when it cannot be done.</summary>
    /// <param name="fromImage">The image's own table, in full — its partitions are what the layout keeps.</param>
    /// <param name="imageBytes">How large the image is.</param>
    /// <param name="deviceBytes">How large the device is, which may be larger than the image: the writer pads it.</param>
    public static Plan? For(PartitionTable? fromImage, long imageBytes, long deviceBytes)
    {
        // Only GPT images are laid out. An MBR image or a null table yields no plan.
        if (fromImage is not { Style: PartitionStyle.Gpt })
            return null;

        // A table that reports no sector size is treated as having 512-byte sectors. WritesFor
        // falls back the same way.
        var sectorBytes = fromImage.BytesPerSector > 0 ? fromImage.BytesPerSector : 512;
        // The device must be strictly larger than the image, or there is nowhere past the image
        // for the key partition to go.
        if (imageBytes <= 0 || deviceBytes <= imageBytes)
            return null;

        // Rounds the image's end up to the next 1 MiB boundary, so the key partition starts
        // aligned for 512- and 4096-byte sectors alike. For example, an image of 700,000,000 bytes
        // puts the key partition at 668 MiB, which is 700,448,768 bytes.
        var offset = (imageBytes + Alignment - 1) / Alignment * Alignment;
        // Keeps the last 33 sectors free for the backup GPT, rounded down to a whole sector. For
        // example, 8,000,000,000 bytes with 512-byte sectors gives 7,999,983,104.
        var limit = (deviceBytes - TailSectors * sectorBytes) / sectorBytes * sectorBytes;
        // A plan is refused unless at least 120 MiB fit between the aligned start and the backup
        // table.
        if (limit - offset < KeyPartitionMinimumBytes)
            return null;

        var key = new PartitionInfo(
            fromImage.Partitions.Count(oddil => JeEfi(oddil.TypeId)) + 1,
            offset,
            Math.Min(limit - offset, KeyPartitionMaximumBytes),
            PartitionRole.BasicData,
            PartitionTypes.BasicData.ToString(),
            Guid.NewGuid(),
            KeyPartitionName,
            false,
            0UL);

        // The image's EFI partitions come before the key in the list, renumbered, with no drive letter
        // and an identity of their own.
        var movedEfi = fromImage.Partitions
            .Where(oddil => JeEfi(oddil.TypeId))
            .Select((oddil, poradi) => oddil with
            {
                Number = poradi + 1,
                Attributes = oddil.Attributes | NoDriveLetter,
                PartitionId = Guid.NewGuid(),
            })
            .ToList();

        // A fresh identity for the disk: a second disk carrying the same GUID confuses Windows.
        var table = new PartitionTable(
            fromImage.Style,
            Guid.NewGuid().ToString(),
            sectorBytes,
            deviceBytes,
            movedEfi.Append(key).ToArray());

        return new Plan(table, key);
    }

    /// <summary>Everything writing the volume to a device of this size consists of: its table, and the partition the volume goes in.</summary>
    public sealed record Plan(PartitionTable Table, PartitionInfo KeyPartition);

    /// <summary>What the writer must copy once it has the volume: the volume into its partition, and the regenerated table over the medium's own.</summary>
    /// <remarks>
    /// <see cref="PartitionTableImage.Build"/> regenerates the table rather than keeping the image's
    /// own, since this layout's table has another disk identity in it.
    /// </remarks>
    public static IReadOnlyList<Write> WritesFor(Plan plan, long deviceBytes, byte[]? keyVolume = null)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var sectorBytes = plan.Table.BytesPerSector > 0 ? plan.Table.BytesPerSector : 512;
        var layout = PartitionTableImage.Build(plan.Table, deviceBytes);
        var writes = new List<Write>();
        // The volume's own write comes first, and it is skipped when no volume bytes are given.
        // Then only the table is written.
        if (keyVolume is { Length: > 0 })
            writes.Add(new Write(plan.KeyPartition.Offset, keyVolume));

        // The head keeps its whole first block — the protective MBR's code is used; everything after
        // it is written from the regenerated table.
        writes.AddRange([new Write(sectorBytes, layout.Head[sectorBytes..])]);
        // The tail holds the backup table at the device's end. An empty tail adds no write.
        if (layout.Tail.Length > 0)
            writes.Add(new Write(layout.TailOffset, layout.Tail));

        return writes;
    }

    /// <param name="Bytes">What to write — a slice of a buffer this struct does not own.</param>
    public readonly record struct Write(long Offset, byte[] Bytes);
}

/// <summary>
/// The settings the rescue medium's own boot scripts agree on, written where every machine that runs
/// it can read them: the VELSANIA-KE volume.
///
/// They are stored in <c>VELSANIA-KE:\VelsaNia\velsania-rescue.json</c>, which the medium reads before it has put
/// its own screen up.
/// </summary>
public sealed record RescueMediumSettings
{
    /// <summary>The file's name on the volume and in a folder read from it.</summary>
    public const string FileName = "velsania-rescue.json";

    /// <summary>The two-letter code of the language the scripts answer in and take their keyboard map from.</summary>
    [JsonPropertyName("language")]
    public string? Language { get; init; }

    /// <summary>The keyboard layout to select by name.</summary>
    [JsonPropertyName("keyboard")]
    public string? Keyboard { get; init; }

    /// <summary>The layout's variant, when it has one.</summary>
    [JsonPropertyName("keyboardVariant")]
    public string? KeyboardVariant { get; init; }

    /// <summary>The zone the medium's clock is set to, where no network answers.</summary>
    [JsonPropertyName("timeZone")]
    public string? TimeZone { get; init; }

    /// <summary>
    /// Where the repository folder is on the store share.
    /// </summary>
    [JsonPropertyName("repositoryPath")]
    public string? RepositoryPath { get; init; }

    /// <summary>The store's address, which the scripts resolve themselves.</summary>
    [JsonPropertyName("share")]
    public string? Share { get; init; }

    /// <summary>The repository folder as the remote path the sharing protocol asks for: the drive letter gone, the folder left.</summary>
    /// <remarks>
    /// A path that names no drive has no share folder at all, and the scripts are left to ask.
    /// </remarks>
    public static string? RelativeRepositoryPath(string? repositoryPath)
    {
        // Only paths of the form letter, colon, rest qualify. "D:\Backups\PC" gives "Backups/PC",
        // while "D:" or "D:\" gives null, and so does a UNC path such as "\\server\share".
        if (repositoryPath is not [var drive, ':', ..] || !char.IsAsciiLetter(drive))
            return null;

        // Backslashes become forward slashes, and slashes are trimmed at both ends. An empty
        // remainder means the repository sits at the drive's root, which yields null.
        var path = repositoryPath[2..].Replace('\\', '/').Trim('/');
        return path is { Length: > 0 } ? path : null;
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Null when the text is not what this release asks of a medium.</summary>
    public static RescueMediumSettings? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Text that is valid JSON but reads as the literal null also yields null. Only
        // JsonException is caught, so other exceptions propagate.
        try { return JsonSerializer.Deserialize<RescueMediumSettings>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Null when there is no settings file in this folder.</summary>
    public static RescueMediumSettings? TryRead(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;

        var file = Path.Combine(folder, FileName);
        // A file that vanishes or cannot be read between the check and the read yields null rather
        // than an exception.
        try { return File.Exists(file) ? TryParse(File.ReadAllText(file)) : null; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Worked out from the machine's own settings, which is where they come from (see <see cref="KeyboardLayout"/>).</summary>
    public static RescueMediumSettings For(
        System.Globalization.CultureInfo culture,
        string? windowsLayoutId,
        TimeZoneInfo? zone = null,
        string? region = null,
        string? repositoryPath = null)
    {
        ArgumentNullException.ThrowIfNull(culture);

        // variant is "" when no variant applies. It is stored as null so the JSON omits a
        // meaningful value. Share is set only when ShareOf recognises the path as being on a
        // share.
        var (layout, variant) = KeyboardLayout.FromWindows(windowsLayoutId);
        return new RescueMediumSettings
        {
            Language = culture.TwoLetterISOLanguageName,
            Keyboard = layout,
            KeyboardVariant = variant.Length == 0 ? null : variant,
            TimeZone = IanaTimeZone(zone ?? TimeZoneInfo.Local, region ?? System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName),
            RepositoryPath = RelativeRepositoryPath(repositoryPath),
            Share = ShareAddress.Parse(ShareCredentials.ShareOf(repositoryPath) is null ? null : repositoryPath)?.Unc,
        };
    }

    /// <summary>
    /// The zone's name in its tzdata form.
    ///
    /// Windows names zones with its own ids (<c>Central Europe Standard Time</c>). Converted with the
    /// country the region says the machine is in, since one Windows zone can be several.
    /// </summary>
    public static string? IanaTimeZone(TimeZoneInfo zone, string? region)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (zone.HasIanaId)
            return zone.Id;

        // The region-specific mapping is tried first, since one Windows zone maps to different
        // IANA zones per country. Without a region, or without a match, the zone's default IANA id
        // is used, and null if there is none.
        return !string.IsNullOrWhiteSpace(region) && TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, region, out var inCountry)
            ? inCountry
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var any) ? any : null;
    }
}

/// <summary>
/// The keyboard map each supported Windows keyboard layout corresponds to.
///
/// A US-QWERTY map is harmless on a US keyboard — and on a QWERTZ layout it swaps what "Y" means with
/// what "Z" means, which turns typed confirmations into something else.
/// </summary>
public static class KeyboardLayout
{
    /// <summary>
    /// The layout used where the Windows layout id is unknown.
    /// </summary>
    public const string Fallback = "us";

    public static (string Layout, string Variant) FromWindows(string? layoutId)
    {
        // The id is read as hex, as Windows writes it. For example, "00000405" gives 0x405, which
        // maps to "cz". Text that is not hex, or too long for a uint, gets the fallback.
        if (string.IsNullOrWhiteSpace(layoutId) || !uint.TryParse(layoutId.Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var id))
            return (Fallback, string.Empty);

        // The whole id first — Windows' layouts with their own in the upper word exist (QWERTZ and
        // QWERTY variants of the same language); the rest are reached by their low word alone.
        if (Layouty.TryGetValue(id, out var layout))
            return layout;

        // Ids not listed in full are looked up by their low word. For example, 0x00010407 is not
        // listed, falls to 0x0407 and gives "de". An id whose low word is unknown falls back to
        // "us".
        return Layouty.TryGetValue(id & 0xFFFFu, out layout) ? layout : (Fallback, string.Empty);
    }

    /// <summary>The Windows layout ids with a known keyboard map.</summary>
    private static readonly Dictionary<uint, (string Layout, string Variant)> Layouty = new()
    {
        [0x0405] = ("cz", ""),
        [0x10405] = ("cz", "qwerty"),
        [0x20405] = ("us", ""),
        [0x041B] = ("sk", ""),
        [0x1041B] = ("sk", "qwerty"),
        [0x0409] = ("us", ""),
        [0x20409] = ("us", "intl"),
        [0x0809] = ("gb", ""),
        [0x0407] = ("de", ""),
        [0x0807] = ("ch", ""),
        [0x100C] = ("ch", "fr"),
        [0x040C] = ("fr", ""),
        [0x080C] = ("be", ""),
        [0x0410] = ("it", ""),
        [0x040A] = ("es", ""),
        [0x0816] = ("pt", ""),
        [0x0416] = ("br", ""),
        [0x0413] = ("nl", ""),
        [0x0415] = ("pl", "qwertz"),
        [0x10415] = ("pl", ""),
        [0x040E] = ("hu", ""),
        [0x0406] = ("dk", ""),
        [0x041D] = ("se", ""),
        [0x0414] = ("no", ""),
        [0x040B] = ("fi", ""),
        [0x0419] = ("ru", ""),
        [0x0422] = ("ua", ""),
    };
}

/// <summary>
/// The check the writer makes once the medium has been written and flushed: the drive itself is read
/// back and compared with the image and with what was written on top of it.
///
/// The stretch the regenerated primary table covers is not compared against the image, since the
/// writes put another table there; those writes are compared on their own.
/// </summary>
public static class RescueMediumVerification
{
    // The chunk the image and the drive are read in.
    private const int ChunkBytes = 1 << 20;

    /// <param name="device">The drive, reading past whatever a caching layer still remembers of it.</param>
    /// <param name="image">What the drive should hold, read the same way it was written.</param>
    /// <param name="imageBytes">How much of the image to compare.</param>
    /// <param name="sectorBytes">The drive's sector size, which places the primary table.</param>
    /// <param name="writes">What <see cref="RescueMediumLayout.WritesFor"/> puts in the places it puts it.</param>
    /// <param name="progress">How much of both has been read, in per cent.</param>
    public static long? FindMismatch(IRandomAccessReader device, IRandomAccessReader image, long imageBytes, int sectorBytes, IReadOnlyList<RescueMediumLayout.Write> writes, Action<int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(writes);

        // The primary GPT header and its entries, which the writes regenerate.
        var start = (long)sectorBytes;
        // The excluded stretch is [sectorBytes, 34 sectors): the primary header in sector 1 and
        // the entry array after it. With 512-byte sectors that is bytes 512 to 17,408. Sector 0,
        // the protective MBR, is still compared against the image.
        var tail = 34L * sectorBytes;

        var chunk = new byte[ChunkBytes];
        var actual = new byte[ChunkBytes];

        // Progress is measured against the image and the writes together.
        var verification = new Verification
        {
            Progress = progress,
            Total = imageBytes + writes.Sum(zapis => (long)zapis.Bytes.Length),
            Read = 0,
            Reported = -1,
        };

        for (long o = 0; o < imageBytes; o += ChunkBytes)
        {
            var chunkBytes = (int)Math.Min(ChunkBytes, imageBytes - o);
            // The image is read into chunk and the drive into actual, so offsets returned below
            // are drive offsets of the first byte that differs.
            image.ReadExact(o, chunk.AsSpan(0, chunkBytes));
            device.ReadExact(o, actual.AsSpan(0, chunkBytes));

            var inconsistentAt = FirstInconsistent(chunk.AsSpan(0, chunkBytes), actual.AsSpan(0, chunkBytes), o, start, tail);
            if (inconsistentAt is not null)
                return inconsistentAt;

            // Progress advances only after a chunk has matched. A mismatch returns before any
            // progress for that chunk is counted.
            Count(chunkBytes, ref verification);
        }

        // What was put on top of the image: the key volume and the table regenerated for it.
        foreach (var zapis in writes)
        {
            var stored = new byte[zapis.Bytes.Length];
            device.ReadExact(zapis.Offset, stored);
            // The common prefix length is the index of the first differing byte. If it equals the
            // length, the write is intact.
            var matching = stored.AsSpan().CommonPrefixLength(zapis.Bytes);
            // Returns the absolute drive offset of the first byte that differs from what was
            // written.
            if (matching < stored.Length)
                return zapis.Offset + matching;

            Count(zapis.Bytes.Length, ref verification);
        }

        return null;
    }

    /// <param name="pos">Where in the drive this window begins.</param>
    private static long? FirstInconsistent(ReadOnlySpan<byte> expected, ReadOnlySpan<byte> actual, long pos, long excludeFrom, long excludeTo)
    {
        // This is the absolute drive offset just past this window.
        var windowEnd = pos + expected.Length;

        // Everything before the excluded stretch is compared, and everything after it.
        var lo = (int)Math.Clamp(excludeFrom - pos, 0, expected.Length);
        // The first differing byte is reported as an absolute drive offset, not as a position in
        // the window.
        var matching = expected[..lo].CommonPrefixLength(actual[..lo]);
        if (matching < lo)
            return pos + matching;

        // hi is the window-relative end of the excluded stretch, clamped to the window.
        var hi = (int)Math.Clamp(excludeTo - pos, 0, expected.Length);
        // The part after the excluded stretch is compared only when this window reaches past its
        // end. A window lying wholly inside the stretch is skipped, and for a window starting
        // after it, hi is 0, so the whole window is compared.
        if (windowEnd > excludeTo || pos >= excludeTo)
        {
            matching = expected[hi..].CommonPrefixLength(actual[hi..]);
            if (hi + matching < expected.Length)
                return pos + hi + matching;
        }

        return null;
    }

    private static void Count(long bytesCount, ref Verification verification)
    {
        verification.Read += bytesCount;
        // The percentage is truncated, so 100 is reported only once everything has been read. A
        // zero total reports 100 at once.
        var percent = verification.Total <= 0 ? 100 : (int)(100 * verification.Read / verification.Total);
        // A figure is reported only when it changes, so callers see each percentage at most once.
        if (percent != verification.Reported)
        {
            verification.Reported = percent;
            verification.Progress?.Invoke(percent);
        }
    }

    /// <summary>The read-back's progress, which only means anything against how much is to be read.</summary>
    private struct Verification
    {
        /// <summary>How much has been read so far.</summary>
        public long Read;

        /// <summary>How much is to be read: the image and the writes on top of it.</summary>
        public long Total;

        /// <summary>The last percentage reported, so the same figure is never reported twice.</summary>
        public int Reported;

        public Action<int>? Progress;
    }
}
