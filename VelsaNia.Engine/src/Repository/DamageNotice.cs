namespace VelsaNia.Engine.Repository;

/// <summary>What went wrong and which file it concerns. Passed to the callback that decides whether to continue (<c>--recover</c>).</summary>
public sealed record DamageNotice(string Message, string? File = null);

/// <summary>A byte range of a restored file whose content could not be recovered.</summary>
public sealed record DamagedRange(int Part, long Offset, long Length);

/// <summary>
/// Damage met while restoring one backup: byte ranges of restored files that could not be recovered,
/// and files the restore skipped entirely.
/// </summary>
public sealed class DamagePolicy(Func<DamageNotice, bool> ask)
{
    private readonly Func<DamageNotice, bool> _ask = ask;
    private readonly Lock _zamek = new();
    private readonly List<DamagedRange> _ranges = [];
    private readonly List<string> _files = [];
    /// <summary>
    /// Null means the callback has not been asked yet; once set, the answer holds for the rest of
    /// the restore.
    /// </summary>
    private bool? _decision;

    /// <summary>Position of the file currently being written; damaged ranges are tagged by it.</summary>
    public int Part { get; set; }

    public IReadOnlyList<DamagedRange> Ranges
    {
        // A copy is returned under the lock so callers can enumerate while workers keep adding.
        get { lock (_zamek) return [.. _ranges]; }
    }

    public IReadOnlyList<string> Files
    {
        get { lock (_zamek) return [.. _files]; }
    }

    /// <summary>
    /// Each read takes a fresh snapshot, so Bytes and Ranges may disagree if workers are still
    /// adding.
    /// </summary>
    public long Bytes => Ranges.Sum(r => r.Length);

    public bool Any => Ranges.Count > 0 || Files.Count > 0;

    /// <summary>
    /// The callback is asked once per restore, on the first damage; the answer is then reused for the rest
    /// so that several workers do not ask in parallel.
    /// </summary>
    internal bool Continue(DamageNotice notice)
    {
        lock (_zamek)
            return _decision ??= _ask?.Invoke(notice) ?? false;
    }

    internal void AddRange(long offset, long length)
    {
        lock (_zamek)
        {
            // Workers deliver lost blocks one at a time, so the same hole would otherwise be
            // reported as several rows. A range continues the previous one if it starts where
            // that one ends and belongs to the same file.
            if (_ranges.Count > 0)
            {
                var last = _ranges[^1];
                // Only the last range is compared, so adjacent ranges that arrive out of order
                // stay separate rows. For example, 0+4096 followed by 4096+4096 becomes one range,
                // 0+8192.
                if (last.Part == Part && last.Offset + last.Length == offset)
                {
                    _ranges[^1] = last with { Length = last.Length + length };
                    return;
                }
            }

            _ranges.Add(new DamagedRange(Part, offset, length));
        }
    }

    internal void AddFile(string path)
    {
        lock (_zamek)
            _files.Add(path);
    }
}
