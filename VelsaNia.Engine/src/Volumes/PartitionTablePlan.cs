namespace VelsaNia.Engine.Volumes;

/// <summary>A plan for writing a <see cref="PartitionTable" /> on a disk. It does not touch the disk — it only describes
/// whether the table can be written as is (the known styles, at least one partition, the sector size, the
/// MBR limit of primary partitions, the size of the target).</summary>
public sealed record PartitionTablePlan(PartitionTable Table, IReadOnlyList<PartitionTableProblem> Problems)
{
	public bool CanWrite => Problems.Count == 0;
	public long RequiredBytes => Table.RequiredBytes;

	public static PartitionTablePlan For(PartitionTable table, DiskInfo target)
	{
		ArgumentNullException.ThrowIfNull(table);
		ArgumentNullException.ThrowIfNull(target);

		var problems = new List<PartitionTableProblem>();
		if (table.Style is not (PartitionStyle.Mbr or PartitionStyle.Gpt)) problems.Add(PartitionTableProblem.UnknownStyle);
		if (table.Partitions.Count == 0) problems.Add(PartitionTableProblem.NoPartitions);

		var chain = MbrExtended.Of(table);
		// Only MBR is bound by the primary limit; the chain is computed even for GPT but used only
		// for the overlap check.
		if (table.Style == PartitionStyle.Mbr && chain.Primary.Count > PartitionTable.MbrPrimaryPartitionLimit) problems.Add(PartitionTableProblem.TooManyMbrPartitions);
		if (target.BytesPerSector > 0 && table.BytesPerSector > 0 && target.BytesPerSector != table.BytesPerSector) problems.Add(PartitionTableProblem.SectorSizeDiffers);
		// Alignment is checked only when the table knows its sector size, as the remainder would
		// otherwise divide by zero.
		if (table.BytesPerSector > 0 && IsMisaligned(table)) problems.Add(PartitionTableProblem.MisalignedPartition);
		// overlaps among the primary partitions, among the logical ones, or a chain found broken
		if (Overlaps(chain.Primary) || Overlaps(chain.Logical) || chain.Broken) problems.Add(PartitionTableProblem.OverlappingPartitions);
		// A target of unknown size (0) is not reported as too small.
		if (target.SizeBytes > 0 && table.RequiredBytes > target.SizeBytes) problems.Add(PartitionTableProblem.TargetTooSmall);
		return new(table, problems);
	}

	static bool IsMisaligned(PartitionTable table)
	{
		foreach (var partition in table.Partitions)
			if (partition.Offset % table.BytesPerSector != 0 || partition.Length % table.BytesPerSector != 0) return true;
		return false;
	}

	static bool Overlaps(IReadOnlyList<PartitionInfo> partitions)
	{
		// After sorting by offset it is enough to compare each partition with the one before it;
		// partitions that only touch, where End equals the next Offset, do not count as
		// overlapping.
		var ordered = partitions.OrderBy(p => p.Offset).ToList();
		for (var i = 1; i < ordered.Count; i++)
			if (ordered[i].Offset < ordered[i - 1].End) return true;
		return false;
	}
}
