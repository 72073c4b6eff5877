using System.Buffers.Binary;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

public sealed class RepositoryIndex
{
    private static readonly byte[] Magic = "MOBIDX\0\0"u8.ToArray();
    private const int Version = 1;
    private const int HeaderSize = 12;
    private const int RecordSize = 48;

    private const int ChunkRecords = 65536;            // đọc index theo cụm 3 MiB
    private const int MaxStoredBlock = 64 * 1024 * 1024;
    private readonly Dictionary<ChunkId, BlockLocation> _entries;
    private readonly string _path;
    private readonly string _copyPath;
    private long _common;
    private bool _copyGaveUp;

    private const string TooNewMark = "VelsaNia.IndexTooNew";

    private RepositoryIndex(string path, Loaded loaded)
    {
        _path = path;
        _copyPath = CopyPathOf(path);
        _entries = loaded.Entries;
        CopyState = loaded.State;
        _common = loaded.Common;
    }

    public int Count => _entries.Count;

    public IndexCopyState CopyState { get; private set; }

    /// <summary>Path of the index's spare copy, derived from the index's own path.</summary>
    public static string CopyPathOf(string path) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            Path.GetFileNameWithoutExtension(path) + ".copy" + Path.GetExtension(path));

    public static RepositoryIndex Create(string path)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], Version);
        foreach (var target in new[] { path, CopyPathOf(path) })
        {
            // CreateNew throws if either file already exists, so an existing index is never
            // overwritten here.
            using var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            stream.Write(header);
        }
        return new RepositoryIndex(path, new Loaded(new Dictionary<ChunkId, BlockLocation>(), 0,
            IndexCopyState.Same, HeaderSize));
    }

    public static (RepositoryIndex Index, int Discarded) Open(string path)
    {
        var loaded = Load(path, CopyPathOf(path));
        return (new RepositoryIndex(path, loaded), loaded.Discarded);
    }

    /// <summary>Đọc lại từ đĩa, nuốt nguyên record cuối còn dang dở nếu có.</summary>
    public void Reload()
    {
        var loaded = Load(_path, _copyPath);
        // The same dictionary instance is refilled, so the Entries view handed out earlier keeps
        // following the index.
        _entries.Clear();
        foreach (var (id, location) in loaded.Entries) _entries[id] = location;
        CopyState = loaded.State;
        _common = loaded.Common;
        // A reload measures the copy again, so an earlier failure to append to it no longer blocks
        // syncing.
        _copyGaveUp = false;
    }

    // ------------------------------------------------------------------
    // The index and its copy take separate writes, so the file that matters may be fine while its
    // copy was cut off mid-record, or the other way round: take a file as it is first, and only when
    // it ends in such bad shape, or is no index at all, read the other to decide the case.
    // ------------------------------------------------------------------
    private static Loaded Load(string path, string copyPath)
    {
        Parsed? primary = null;
        Exception? primaryError = null;
        try { primary = Parse(path, copyPath); }
        catch (Exception x) when (IsDamage(x)) { primaryError = x; }
        // A primary that parses with plausible records wins, even if it ended in a torn record;
        // the copy is then only compared, never read as the source.
        if (primary is { Sensible: true })
            return new Loaded(primary.Entries, primary.Discarded, primary.CopyState, primary.Common);

        Parsed? copy = null;
        try { copy = Parse(copyPath, null); }
        catch (Exception x) when (IsDamage(x)) { }
        if (copy is { Sensible: true })
            return new Loaded(copy.Entries, copy.Discarded, IndexCopyState.ReadFromCopy, 0);

        // Neither side was plausible but the primary at least parsed, so its records are used as
        // they are rather than failing the open.
        if (primary != null) return new Loaded(primary.Entries, primary.Discarded, primary.CopyState, primary.Common);
        // The primary's own error is rethrown with its original stack, because the copy's failure
        // says nothing about the file that matters.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(primaryError!);
        // Never reached, because ExceptionDispatchInfo.Throw always throws; this line only lets
        // the method end without returning a value.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// A too-new version is not counted as damage. It propagates to the caller instead of falling
    /// back to the copy, since an older copy would silently hide newer records.
    /// </summary>
    private static bool IsDamage(Exception e) =>
        e is IOException || (e is InvalidDataException d && !d.Data.Contains(TooNewMark));

    // A record appended near a crash can be cut off or left partly unwritten. Nothing later lived
    // there, so the usable part is read and that torn record is dropped, instead of refusing to
    // open a repository that is otherwise fine.
    //
    // compareWith: keep the primary and the copy under one pass, feeding exactly the records the
    // primary hands in. Measuring the two separately means loading each twice and re-slicing it,
    // and on a large archive that turns one slow second into several.
    private static Parsed Parse(string path, string? compareWith)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[HeaderSize];
        file.ReadExactly(header);
        if (!header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException(Strings.ErrorRepoIndexBadMagic);
        var version = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
        if (version > Version)
            throw new InvalidDataException(Strings.ErrorRepoIndexTooNew(version, Version))
            { Data = { [TooNewMark] = true } };

        var body = file.Length - HeaderSize;
        // A trailing partial record is left out of count. For example, a file of 176 bytes gives a
        // body of 164, so count is 3 with 20 bytes left over, and discarded is 1.
        var count = (int)(body / RecordSize);
        // At most one record can be torn, since only the tail of an append-only file is ever cut
        // off.
        var discarded = body % RecordSize == 0 ? 0 : 1;

        // The comparer is given the primary's length without the torn tail, so the two files are
        // measured on whole records only.
        using var comparer = compareWith == null ? null : new CopyComparer(compareWith, header, HeaderSize + count * (long)RecordSize);
        var entries = new Dictionary<ChunkId, BlockLocation>(count);
        // At least one record long so the buffer is never empty, and at most 65536 × 48 =
        // 3,145,728 bytes however large the index.
        var chunk = new byte[Math.Min(Math.Max(count, 1), ChunkRecords) * RecordSize];
        var sensible = true;   // false once a record holds a negative position or a size no stored block can have
        for (int done = 0; done < count; done += ChunkRecords)
        {
            var n = Math.Min(ChunkRecords, count - done);
            var span = chunk.AsSpan(0, n * RecordSize);
            file.ReadExactly(span);
            // The copy is compared with the raw bytes, before any parsing, so records that later
            // duplicate an id still count byte for byte.
            comparer?.Feed(span);
            for (int k = 0; k < n; k++)
            {
                var record = span.Slice(k * RecordSize, RecordSize);
                var id = ChunkId.FromBytes(record[..32]);
                var packNumber = BinaryPrimitives.ReadInt32LittleEndian(record[32..]);
                var offset = BinaryPrimitives.ReadInt64LittleEndian(record[36..]);
                var length = BinaryPrimitives.ReadInt32LittleEndian(record[44..]);
                // Reading goes on after an implausible record, so the comparer still sees the
                // whole file; the flag only decides which side Load prefers.
                if (packNumber < 0 || offset < 0 || length <= 0 || length > MaxStoredBlock) sensible = false;
                // A repeated id keeps the location from the later record, the same result that
                // replaying the appends would give.
                entries[id] = new BlockLocation(packNumber, offset, length);
            }
        }
        var (state, common) = comparer == null ? (IndexCopyState.Same, 0L) : comparer.Finish();
        return new Parsed(entries, discarded, sensible, state, common);
    }

    public bool Contains(ChunkId id) => _entries.ContainsKey(id);

    public bool TryGet(ChunkId id, out BlockLocation location) => _entries.TryGetValue(id, out location);

    /// <summary>Read-only view of every indexed block, for repair work, never for changing the index.</summary>
    public IEnumerable<KeyValuePair<ChunkId, BlockLocation>> Entries => _entries;

    public void Append(IReadOnlyList<(ChunkId Id, BlockLocation Location)> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (records.Count == 0) return;

        var buffer = new byte[records.Count * RecordSize];
        for (int i = 0; i < records.Count; i++)
            Write(buffer.AsSpan(i * RecordSize), records[i]);

        // The copy must be back in step before the new records are appended to both, or the same
        // buffer would land at different offsets in the two files.
        Synchronize();
        // A failure here throws before the map is touched, so memory never holds records the
        // primary lacks.
        AppendTo(_path, buffer);
        if (CopyState == IndexCopyState.Same)
        {
            // If the copy cannot take the records the primary kept, the two now differ. Bringing it
            // back in step would mean re-reading everything from the already-slow disk on every
            // Append, so the copy is instead written off. The primary still carries the new
            // records, and the next Open measures the copy again.
            try
            {
                AppendTo(_copyPath, buffer);
                // Common only advances when both files took the same bytes, which keeps it a point
                // up to which they are known to be equal.
                _common += buffer.Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                CopyState = IndexCopyState.Differs;
                _copyGaveUp = true;
            }
        }
        // The map is updated last, after the files, so later duplicate ids in the batch override
        // earlier ones just as they would on reload.
        foreach (var (id, location) in records) _entries[id] = location;
    }

    private static void AppendTo(string path, byte[] buffer)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        var length = file.Length;
        if (length < HeaderSize) throw new InvalidDataException(Strings.ErrorRepoIndexBadMagic);
        // A previous close may have left a torn record behind; it is already dropped from the map,
        // so writing after it would shift every new record out of place.
        var whole = HeaderSize + (length - HeaderSize) / RecordSize * RecordSize;
        if (length != whole) file.SetLength(whole);   // a torn record is there to drop, not to keep
        file.Seek(0, SeekOrigin.End);
        file.Write(buffer);
        // Flush(true) pushes the write through to the disk before returning, so a crash afterwards
        // cannot tear these records.
        file.Flush(true);
    }

    // When the index and its copy no longer match, bring them back in step before new records
    // are appended to both.
    private void Synchronize()
    {
        if (CopyState == IndexCopyState.Same) return;
        if (CopyState == IndexCopyState.ReadFromCopy)
        {
            // It was the copy being loaded because the primary could not be used. Bring the primary
            // up by copying the spare, even when the primary is the longer of the two: the copy holds
            // the state that was loaded.
            _common = Mirror(_copyPath, _path, 0);
            // From here on the primary is treated as matching the copy that was loaded.
            CopyState = IndexCopyState.Same;
            return;
        }
        // The primary got ahead of its copy earlier, or a save dropped the copy. If appending to the
        // copy failed once it will fail again, and re-reading the whole index from the already slow
        // disk before every record is far worse than letting it fall behind until the next backup.
        if (_copyGaveUp) return;
        try
        {
            // A Missing copy is no copy at all, not an empty one, so it is rebuilt from the start.
            _common = Mirror(_path, _copyPath, CopyState == IndexCopyState.Missing ? 0 : _common);
            CopyState = IndexCopyState.Same;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _copyGaveUp = true; }
    }

    // Starting below 12 would make `to` begin inside the header, not at the first record.
    /// <summary>
    /// Bring <paramref name="to"/> in step with <paramref name="from"/>, copying only what has
    /// changed since the two last matched.
    /// </summary>
    /// <param name="common">
    /// How far the two are known to be equal. Records only ever get appended, and a save or a repair
    /// rewrites the whole file, updating its record, so everything before that point is unchanged
    /// and needs no reading or writing. From the start it is the whole file.
    /// </param>
    private static long Mirror(string from, string to, long common)
    {
        using var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only whole records of the source are copied; a torn tail in it is never carried over to
        // the target.
        var end = HeaderSize + (source.Length - HeaderSize) / RecordSize * RecordSize;
        using var target = new FileStream(to, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        // Start can be neither beyond what the target actually has nor beyond the source's
        // whole-record end.
        var start = Math.Clamp(common, 0, Math.Min(target.Length, end));
        // A start inside the header rewrites the file from byte 0, so the header itself is copied
        // as well.
        if (start < HeaderSize) start = 0;
        target.SetLength(start);                // the part that did not match is rewritten too
        target.Seek(start, SeekOrigin.Begin);
        source.Seek(start, SeekOrigin.Begin);

        var buffer = new byte[3 << 20];
        long remaining = end - start;
        while (remaining > 0)
        {
            var n = (int)Math.Min(buffer.Length, remaining);
            source.ReadExactly(buffer, 0, n);
            target.Write(buffer, 0, n);
            remaining -= n;
        }
        target.Flush(true);
        // The returned end is the new length at which both files are known to be equal.
        return end;
    }

    /// <summary>Ghi lại toàn bộ chỉ mục từ tập thực sự còn dùng được.</summary>
    public void Rewrite(IReadOnlyList<(ChunkId Id, BlockLocation Location)> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var copyOk = true;
        // The copy is written first and a failure there is tolerated; only the primary's failure
        // stops the rewrite.
        try { WriteWhole(_copyPath, entries, FileShare.Read); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { copyOk = false; }
        var temp = _path + ".new";
        // The primary is built in a side file and moved over, so a crash leaves either the old
        // index or the new one whole.
        WriteWhole(temp, entries, FileShare.None);
        File.Move(temp, _path, overwrite: true);
        CopyState = copyOk ? IndexCopyState.Same : IndexCopyState.Differs;
        // With a failed copy, common is 0, so the next Synchronize rebuilds the copy from its
        // start.
        _common = copyOk ? HeaderSize + entries.Count * (long)RecordSize : 0;
        _entries.Clear();
        foreach (var (id, location) in entries) _entries[id] = location;
    }

    private static void WriteWhole(string path, IReadOnlyList<(ChunkId, BlockLocation)> entries, FileShare share)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, share);
        Span<byte> header = stackalloc byte[HeaderSize];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], Version);
        file.Write(header);

        // An empty list gives a zero-length buffer, and the loop writes only the header.
        var chunk = new byte[Math.Min(entries.Count, ChunkRecords) * RecordSize];
        for (int done = 0; done < entries.Count; done += ChunkRecords)
        {
            var n = Math.Min(ChunkRecords, entries.Count - done);
            for (int k = 0; k < n; k++)
                Write(chunk.AsSpan(k * RecordSize), entries[done + k]);
            file.Write(chunk.AsSpan(0, n * RecordSize));
        }
        file.Flush(true);
    }
    // record 48 byte: 32 byte ChunkId | PackNumber 4 | Offset 8 | Length 4 (little-endian), like this from v1
    private static void Write(Span<byte> span, (ChunkId Id, BlockLocation Location) record)
    {
        var (id, location) = record;
        // The id takes bytes 0 to 31, and the fields after it start at 32, matching what Parse
        // reads.
        id.WriteTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[32..], location.PackNumber);
        BinaryPrimitives.WriteInt64LittleEndian(span[36..], location.Offset);
        BinaryPrimitives.WriteInt32LittleEndian(span[44..], location.Length);
    }

    private sealed record Loaded(Dictionary<ChunkId, BlockLocation> Entries, int Discarded,
        IndexCopyState State, long Common);

    private sealed record Parsed(Dictionary<ChunkId, BlockLocation> Entries, int Discarded,
        bool Sensible, IndexCopyState CopyState, long Common);

    /// <summary>
    /// Reads the index's copy in the same pass that reads the index, comparing the records that
    /// arrive with the copy's own at the same place. The bytes held at once are three megabytes
    /// at most, one read's worth, bounded independently of the index's size.
    /// </summary>
    private sealed class CopyComparer : IDisposable
    {
        private readonly FileStream? _copy;
        private readonly long _primaryLength, _copyLength;
        private IndexCopyState? _verdict;
        private long _position;
        private readonly byte[] _buffer = new byte[3 << 20];

        public CopyComparer(string copyPath, byte[] header, long primaryLength)
        {
            _primaryLength = primaryLength;
            try
            {
                _copy = new FileStream(copyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var rawLength = _copy.Length;
                // A file shorter than the header counts as length 0 and is judged Differs. A torn
                // tail is ignored, the same way Parse ignores one.
                _copyLength = rawLength < HeaderSize ? 0 : HeaderSize + (rawLength - HeaderSize) / RecordSize * RecordSize;
                Span<byte> theirs = stackalloc byte[HeaderSize];
                // A header that differs, including in version, makes the whole copy Differs
                // without comparing any records.
                if (_copyLength == 0 || _copy.ReadAtLeast(theirs, HeaderSize, false) < HeaderSize
                    || !((ReadOnlySpan<byte>)theirs).SequenceEqual(header))
                {
                    _verdict = IndexCopyState.Differs;
                    return;
                }
                _position = HeaderSize;
            }
            catch (Exception x) when (x is FileNotFoundException or DirectoryNotFoundException)
            { _verdict = IndexCopyState.Missing; }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            { _verdict = IndexCopyState.Differs; }
        }

        /// <summary>
        /// <paramref name="chunk"/> is the primary's next records, matched against the copy from
        /// the same position for as far as the copy reaches.
        /// </summary>
        public void Feed(ReadOnlySpan<byte> chunk)
        {
            if (_verdict != null || _copy == null) return;
            // n is 0 once the copy has ended; that case is then reported as Behind below.
            var n = (int)Math.Min(chunk.Length, _copyLength - _position);
            try
            {
                var theirs = _buffer.AsSpan(0, n);
                _copy.ReadExactly(theirs);
                var differ = chunk[..n].CommonPrefixLength(theirs);
                if (differ < n)                     // the copy is wrong somewhere before its own end
                {
                    // The position is rounded down to the start of the first record that differs.
                    // A mismatch at byte 100 of the chunk, for example, adds 96.
                    _position += differ / RecordSize * RecordSize;
                    _verdict = IndexCopyState.Differs;
                    return;
                }
                _position += n;
                // The copy ran out while its bytes still matched, so it is a prefix of the
                // primary.
                if (n < chunk.Length)               // its end came first: behind, not different
                    _verdict = IndexCopyState.Behind;
            }
            catch (IOException) { _verdict = IndexCopyState.Differs; }
        }

        public (IndexCopyState State, long Common) Finish()
        {
            if (_verdict is { } fixed_)
                return (fixed_, fixed_ == IndexCopyState.Missing ? 0 : Math.Max(_position, 0));
            // Every byte the two share is known to match, and the larger file's own length is the
            // only place a difference is left.
            if (_copyLength != _primaryLength) return (IndexCopyState.Differs, _position);
            return (IndexCopyState.Same, _position);
        }

        public void Dispose() => _copy?.Dispose();
    }
}
