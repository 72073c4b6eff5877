using System.Buffers.Binary;
using System.Globalization;
using VelsaNia.Engine.FileSystems;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Rozšířený oddíl v MBR a zřetězený seznam logických oddílů v něm (EBR - Extended Boot Record).
/// Rozšířený oddíl s logickými oddíly je jen kontejner; data nesou logické oddíly. Prázdný
/// rozšířený oddíl se bere jako běžný oddíl.
/// </summary>
public static class MbrExtended
{
    /// <summary>
    /// Strop počtu logických oddílů při čtení řetězu. Chrání před zacykleným nebo poškozeným
    /// seznamem.
    /// </summary>
    public const int MaxLogicalPartitions = 128;

    public const int ContainerNumber = 0;

    /// <summary>Typ je <c>0x05</c>, <c>0x0F</c> (LBA) nebo <c>0x85</c> (Linux extended).</summary>
    public static bool IsContainerType(byte type)
        => type is 0x05 or 0x0F or 0x85;

    /// <summary>Typ jako hexadecimální text, <c>"0x0F"</c> nebo jen <c>"0f"</c>.</summary>
    public static bool IsContainerType(string typeId)
        => TryParseType(typeId, out var type) && IsContainerType(type);

    /// <summary>
    /// Obnovují se z oddílu data? Rozšířený oddíl s logickými oddíly je jen kontejner, prázdný
    /// rozšířený oddíl se obnovuje jako běžný oddíl.
    /// </summary>
    public static bool RestoresData(PartitionTable table, string typeId)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Non-MBR tables always restore data; an MBR extended partition restores data only when it
        // holds no logical partitions.
        return table.Style != PartitionStyle.Mbr || !IsContainerType(typeId) || Of(table).Logical.Count == 0;
    }

    /// <summary>Je oddíl rozšířeným oddílem MBR? U GPT se typ nevyhodnocuje.</summary>
    public static bool IsContainer(PartitionStyle style, PartitionInfo partition)
    {
        ArgumentNullException.ThrowIfNull(partition);
        return style == PartitionStyle.Mbr && TryParseType(partition.TypeId, out var type) && IsContainerType(type);
    }

    /// <summary>Z tabulky vyčte, kde rozšířený oddíl a jeho řetěz leží.</summary>
    public static Layout Of(PartitionTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        // Sorting by offset makes the logical list follow disk order, which the EBR chain and the
        // gap check below rely on.
        var setrizene = table.Partitions.OrderBy(p => p.Offset).ToList();
        if (table.Style != PartitionStyle.Mbr)
            return new Layout(setrizene, null, Array.Empty<PartitionInfo>(), false);

        // Vnořené rozšířené oddíly se nepočítají; víc než jeden vnější znamená poškozenou tabulku.
        var ramy = Vnejsi(setrizene.Where(p => IsContainer(table.Style, p)).ToList());
        // More than one outer extended partition cannot be laid out as a single chain, so the
        // table is marked damaged.
        var broken = ramy.Count > 1;
        var ramec = ramy.Count > 0 ? ramy[0] : null;
        var primary = new List<PartitionInfo>();
        var logical = new List<PartitionInfo>();
        foreach (var p in setrizene)
        {
            if (IsContainer(table.Style, p))
            {
                // Only outer extended partitions are kept as primary; nested ones are just chain
                // links and are dropped.
                if (ramy.Contains(p)) primary.Add(p);
            }
            else if (ramec is not null && p.Offset >= ramec.Offset && p.End <= ramec.End)
            {
                // The range test already ensures Offset >= container Offset, so this catches a
                // logical partition starting exactly at the container start, where no sector is
                // left for its EBR.
                broken |= p.Offset <= ramec.Offset;
                logical.Add(p);
            }
            else
            {
                // Primární oddíl; překryv s rozšířeným oddílem znamená poškozenou tabulku.
                broken |= ramec is not null && p.Offset < ramec.End && p.End > ramec.Offset;
                primary.Add(p);
            }
        }

        // Mezi sousedními logickými oddíly musí zbýt aspoň jeden sektor pro EBR.
        var bytesPerSector = table.BytesPerSector > 0 ? table.BytesPerSector : 512;
        for (var i = 1; i < logical.Count; i++)
            broken |= logical[i].Offset - bytesPerSector < logical[i - 1].End;

        return new Layout(primary, ramec, logical, broken);
    }

    /// <summary>
    /// Ponechá jen rozšířené oddíly, které neleží uvnitř jiného, seřazené podle polohy.
    /// </summary>
    private static List<PartitionInfo> Vnejsi(List<PartitionInfo> ramy)
    {
        // Records compare by value, so duplicates would not exclude each other and both would
        // survive as two outer frames.
        var ruzne = ramy.Distinct().ToList();
        return ruzne.Where(r => !ruzne.Any(jiny => jiny != r && jiny.Offset <= r.Offset && jiny.End >= r.End))
                    .OrderBy(r => r.Offset).ToList();
    }

    /// <summary>Zřetězený seznam logických oddílů jako sektory (jeden na logický oddíl).</summary>
    public static IReadOnlyList<Sector> Chain(PartitionTable table, int sectorSize)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);

        var layout = Of(table);
        if (layout.Container is not { } container || layout.Logical.Count == 0)
            return Array.Empty<Sector>();
        if (layout.Broken)
            throw new ArgumentException("The extended partition is damaged - logical partitions do not fit in it.", nameof(table));

        var logical = layout.Logical;
        var starts = new long[logical.Count];
        // Odstup EBR před oddílem se převezme z prvního logického oddílu; nevejde-li se, leží EBR
        // v sektoru těsně před oddílem.
        var odstupBytes = logical[0].Offset - container.Offset;
        // The first EBR always sits in the first sector of the extended partition.
        starts[0] = container.Offset;
        for (var i = 1; i < logical.Count; i++)
        {
            var start = logical[i].Offset - odstupBytes;
            if (start < logical[i - 1].End)
                start = logical[i].Offset - sectorSize;
            if (start < logical[i - 1].End)
                throw new ArgumentException("Two logical partitions touch - there is no room for the table between them.", nameof(table));
            starts[i] = start;
        }

        var result = new List<Sector>(logical.Count);
        for (var i = 0; i < logical.Count; i++)
        {
            var bytes = new byte[sectorSize];
            var partition = logical[i];
            var item = bytes.AsSpan(446, 16);
            // A type id that cannot be parsed is written as 0x07.
            WriteEntry(item, partition.IsBootable, TryParseType(partition.TypeId, out var type) ? type : (byte)0x07,
                (partition.Offset - starts[i]) / sectorSize, partition.Length / sectorSize);
            // The last EBR leaves its second entry all zero, which ends the chain.
            if (i + 1 < logical.Count)
            {
                // Ukazatel ve druhé položce je relativní k rozšířenému oddílu, ne k tomuto EBR.
                WriteEntry(bytes.AsSpan(462, 16), false, 0x05,
                    (starts[i + 1] - container.Offset) / sectorSize, (logical[i + 1].End - starts[i + 1]) / sectorSize);
            }
            // Without the 0x55AA signature, ReadChain stops at this sector.
            bytes[510] = 0x55;
            bytes[511] = 0xAA;
            result.Add(new Sector(starts[i], bytes));
        }
        return result;
    }

    /// <summary>Přečte řetěz EBR od začátku rozšířeného oddílu, dokud sektor nese podpis.</summary>
    public static IReadOnlyList<PartitionInfo> ReadChain(
        IRandomAccessReader device,
        PartitionInfo container,
        int sectorSize,
        int firstNumber)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(container);

        var result = new List<PartitionInfo>();
        // Offsets already visited end the loop, so a link pointing back cannot cycle forever.
        var seen = new HashSet<long>();
        var offset = container.Offset;
        var ebr = new byte[sectorSize];

        while (result.Count < MaxLogicalPartitions && seen.Add(offset))
        {
            // An IOException on read ends the list without an error; the partitions found so far
            // are returned.
            try { device.ReadExact(offset, ebr); }
            catch (IOException) { break; } // mimo čitelnou plochu, seznam tím končí
            if (ebr[510] != 0x55 || ebr[511] != 0xAA)
                break;

            var first = ebr.AsSpan(446, 16);
            var type = first[4];
            var relative = BinaryPrimitives.ReadUInt32LittleEndian(first[8..]);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(first[12..]);
            // An empty, nested-container, zero-length or zero-start entry is skipped, but its link
            // is still followed.
            if (type != 0 && !IsContainerType(type) && length > 0 && relative > 0)
            {
                // Začátek je relativní k tomuto EBR; oddíl musí ležet celý uvnitř rozšířeného oddílu.
                var start = offset + (long)relative * sectorSize;
                var bytesLength = (long)length * sectorSize;
                // A partition reaching past the extended partition ends the whole chain, not just
                // this entry.
                if (start + bytesLength > container.End)
                    break;

                result.Add(new PartitionInfo(
                    firstNumber + result.Count,
                    start,
                    bytesLength,
                    PartitionTypes.RoleOf(type),
                    type.ToString("x2", CultureInfo.InvariantCulture),
                    null,
                    null,
                    (first[0] & 0x80) != 0));
            }

            var second = ebr.AsSpan(462, 16);
            var linkType = second[4];
            var linkRelative = BinaryPrimitives.ReadUInt32LittleEndian(second[8..]);
            if (!IsContainerType(linkType) || linkRelative == 0)
                break;

            // Unlike the data entry, the link is relative to the start of the extended partition.
            var next = container.Offset + (long)linkRelative * sectorSize;
            if (next >= container.End)
                break;
            offset = next;
        }

        return result;
    }

    /// <summary>Seznam oddílů bez vnořených rozšířených oddílů, které jsou jen články řetězu EBR.</summary>
    public static IReadOnlyList<PartitionInfo> WithoutChainLinks(
        PartitionStyle style,
        IReadOnlyList<PartitionInfo> partitions)
    {
        ArgumentNullException.ThrowIfNull(partitions);
        if (style != PartitionStyle.Mbr)
            return partitions;

        var vnejsi = Vnejsi(partitions.Where(p => IsContainer(style, p)).ToList());
        var result = new List<PartitionInfo>(partitions.Count);
        // The input order is kept; only nested extended partitions are removed.
        result.AddRange(partitions.Where(p => !IsContainer(style, p) || vnejsi.Contains(p)));
        return result;
    }

    /// <summary>Nese oddíl vlastní data? Rozšířený oddíl jen tehdy, když je prázdný.</summary>
    public static bool CarriesData(PartitionTable table, PartitionInfo partition)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(partition);
        if (!IsContainer(table.Style, partition))
            return true;

        var layout = Of(table);
        // Only the outer extended partition can carry data, and only when it holds no logical
        // partitions.
        return layout.Logical.Count == 0 && layout.Container == partition;
    }

    private static void WriteEntry(
        Span<byte> slot,
        bool bootable,
        byte type,
        long startSectors,
        long lengthSectors)
    {
        slot[0] = bootable ? (byte)0x80 : (byte)0;
        slot[1] = 0xFE; slot[2] = 0xFF; slot[3] = 0xFF; // CHS se nevyplňuje, platí jen LBA.
        slot[4] = type;
        slot[5] = 0xFE; slot[6] = 0xFF; slot[7] = 0xFF;
        // MBR fields are 32-bit, so larger values are clamped to uint.MaxValue rather than
        // wrapping.
        BinaryPrimitives.WriteUInt32LittleEndian(slot[8..], (uint)Math.Min(startSectors, uint.MaxValue));
        BinaryPrimitives.WriteUInt32LittleEndian(slot[12..], (uint)Math.Min(lengthSectors, uint.MaxValue));
    }

    private static bool TryParseType(string? typeId, out byte type)
    {
        var trimmed = typeId?.Trim();
        // A leading "0x" in either case is stripped, so "0x0F" and "0f" both parse. Null, empty or
        // blank text fails.
        return byte.TryParse(trimmed is { Length: > 0 } && trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? trimmed[2..] : typeId?.Trim(),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type);
    }

    /// <summary>
    /// Rozdělení MBR: primární oddíly (včetně vnějšího rozšířeného), rozšířený oddíl, logické
    /// oddíly v něm a zda je tabulka poškozená.
    /// </summary>
    public sealed record Layout(
        IReadOnlyList<PartitionInfo> Primary,
        PartitionInfo? Container,
        IReadOnlyList<PartitionInfo> Logical,
        bool Broken);

    /// <summary>Jeden sektor EBR a jeho poloha na disku.</summary>
    /// <param name="Offset">Poloha sektoru na disku v bajtech.</param>
    public sealed record Sector(long Offset, byte[] Bytes);
}
