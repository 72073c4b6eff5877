using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Chunking;

/// <summary>
/// Dávkové čtení disku/obrazu místo bloku po bloku. Dávkování je čistě I/O detail —
/// identita bloku na zarovnaném bloku nezávisí na dávce, kterou byl přečten.
/// </summary>
internal static class BlockPlan
{
    /// <summary>
    /// 64 MiB per read.
    /// </summary>
    public const int BatchSize = 64 * 1024 * 1024;

    /// <summary>
    /// Zarovnané bloky mapy seskupené do souvislých dávkových čtení. Konec každého bloku se
    /// ořízne na délku svazku. Dávka nikdy nepřekročí <see cref="BatchSize"/>; jeden blok
    /// je vždy celý v jedné dávce.
    /// </summary>
    public static IEnumerable<Extent> Batches(ExtentMap map, long volumeLength, int blockSize)
    {
        ArgumentNullException.ThrowIfNull(map);

        // −1 means no batch is open yet.
        var batchOffset = -1L;
        var batchEnd = 0L;
        foreach (var block in map.ToAlignedBlocks(blockSize))
        {
            // Blocks are clipped to the volume length; a block lying wholly past it is skipped.
            var blockEnd = Math.Min(block.End, volumeLength);
            if (blockEnd <= block.Offset)
                continue;

            if (batchOffset < 0)
            {
                batchOffset = block.Offset;
                batchEnd = blockEnd;
                continue;
            }

            // Merges only adjacent blocks that keep the batch within BatchSize. With 4 MiB blocks,
            // 20 contiguous ones give batches of 64 MiB and 16 MiB.
            if (block.Offset == batchEnd && blockEnd - batchOffset <= BatchSize)
                batchEnd = blockEnd;
            else
            {
                yield return new Extent(batchOffset, batchEnd - batchOffset);
                batchOffset = block.Offset;
                batchEnd = blockEnd;
            }
        }

        // Flushes the last open batch; an empty map yields nothing.
        if (batchOffset >= 0)
            yield return new Extent(batchOffset, batchEnd - batchOffset);
    }

    /// <summary>Celkový počet bajtů, které dávky přečtou.</summary>
    public static long PlannedBytes(ExtentMap map, long volumeLength, int blockSize)
    {
        var planned = 0L;
        // Re-runs the whole plan, enumerating the map again.
        foreach (var batch in Batches(map, volumeLength, blockSize))
            planned += batch.Length;

        return planned;
    }

    /// <summary>
    /// Ceiling division counts a clipped tail as a block: a 10 MiB batch with 4 MiB blocks gives 3.
    /// </summary>
    public static int BlocksIn(long batchLength, int blockSize)
        => (int)((batchLength + blockSize - 1) / blockSize);
}
