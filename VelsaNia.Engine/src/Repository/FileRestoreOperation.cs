using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

public sealed record FileRestoreResult(
    int Files,
    long BytesWritten,
    TimeSpan Elapsed);

public readonly record struct FileRestoreProgress(
    string File,
    int Done,
    int Total,
    long BytesWritten);

/// <summary>
/// Rebuilds a file snapshot at a target folder. Every file is written fresh,
/// whatever it held before, then gets its last-write time and read-only flag back.
/// </summary>
public sealed class FileRestoreOperation
{
    private readonly BackupRepository _repository;

    public FileRestoreOperation(BackupRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public FileRestoreResult Run(
        FileSnapshot snapshot,
        string target,
        string? only = null,
        Action<FileRestoreProgress>? progress = null,
        CancellationToken cancellationToken = default)
      => Run(snapshot, target, only, damage: null, progress, cancellationToken);

    /// <summary>
    /// <paramref name="only"/> narrows the restore to one backed-up file, stored relative to the snapshot
    /// root with forward slashes; nothing else of the snapshot is written. Null restores it all.
    /// </summary>
    public FileRestoreResult Run(
        FileSnapshot snapshot,
        string target,
        string? only,
        DamagePolicy? damage,
        Action<FileRestoreProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The read lock is taken before the arguments are checked and held for the whole restore.
        using var lease = _repository.Lock(RepositoryAccess.Read);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        var clock = Stopwatch.StartNew();
        IReadOnlyList<FileSnapshotEntry> entries;
        if (!string.IsNullOrWhiteSpace(only))
        {
            // Matching ignores case, so entries whose paths differ only in case are all restored.
            entries = new List<FileSnapshotEntry>(
                snapshot.Files.Where(f => string.Equals(f.Path, only, StringComparison.OrdinalIgnoreCase)));
        }
        else
            entries = snapshot.Files;
        // This also throws for a snapshot with no files when only is null; the message then gets
        // an empty name.
        if (entries.Count == 0)
            throw new RepositoryException(Strings.ErrorRestoreFileNotInSnapshot(only ?? string.Empty));
        Directory.CreateDirectory(target);
        using var reader = new BlockReader(_repository);
        var buffer = ArrayPool<byte>.Shared.Rent(_repository.Config.BlockSize);
        try
        {
            int restored = 0;
            long bytesWritten = 0;
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An entry whose path leads outside target stops the whole restore before its file
                // is opened. Files already restored stay.
                var destination = Path.GetFullPath(Path.Combine(target,
                    entry.Path.Replace('/', Path.DirectorySeparatorChar)));
                // Normalized before the prefix test: a relative target or a drive root would otherwise
                // reject every entry.
                var root = Path.GetFullPath(target);
                var inside = (root.EndsWith(Path.DirectorySeparatorChar)
                    ? root : root + Path.DirectorySeparatorChar);
                if (!destination.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                    throw new RepositoryException(Strings.ErrorRestoreFileOutside(entry.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                progress?.Invoke(new FileRestoreProgress(entry.Path, restored, entries.Count, bytesWritten));

                DamagedBackupException? lost = null;
                var remaining = entry.Length;
                // I/O errors while the file is restored are marked as the target's.
                try
                {
                    // Create truncates an existing file. A read-only flag left on an existing file
                    // is cleared first so it can be opened.
                    if (File.Exists(destination))
                    {
                        var existing = File.GetAttributes(destination);
                        if ((existing & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(destination, existing & ~FileAttributes.ReadOnly);
                    }
                    using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write,
                        FileShare.None);
                    foreach (var id in entry.Blocks)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var chunk = ChunkId.Parse(id);
                        // Checking the block's location first gives an error that names the
                        // missing block, rather than a read failure.
                        if (!_repository.TryLocate(chunk, out _))
                        {
                            lost = new DamagedBackupException(Strings.ErrorRestoreFileMissingBlock(entry.Path, id));
                            break;
                        }
                        int length;
                        try { length = reader.Read(chunk, buffer); }
                        catch (DamagedBackupException damaged) { lost = damaged; break; }
                        // The entry's length caps what is written.
                        var keep = (int)Math.Min((long)length, remaining);
                        stream.Write(buffer, 0, keep);
                        remaining -= keep;
                        bytesWritten += keep;
                    }
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                    && FriendlyErrors.Mark(ex, ErrorSide.Target))
                {
                    throw;
                }
                // Blocks that ran out before the recorded length mean a truncated file.
                if (lost is null && remaining != 0)
                    lost = new DamagedBackupException(Strings.ErrorRestoreFileTruncated(entry.Path, entry.Length, entry.Length - remaining));
                if (lost is not null)
                {
                    // A damaged file leaves no half-written copy pretending to be whole, and the
                    // restore goes on only when the damage policy allows it.
                    bytesWritten -= entry.Length - remaining;
                    TryDelete(destination);
                    if (damage is null || !damage.Continue(new DamageNotice(lost.Message, entry.Path)))
                        throw lost;
                    damage.AddFile(entry.Path);
                    continue;
                }
                // Both run after the stream is closed. The read-only flag is set last, and it
                // replaces all other attributes.
                File.SetLastWriteTimeUtc(destination, entry.Modified.UtcDateTime);
                if (entry.ReadOnly)
                    File.SetAttributes(destination, FileAttributes.ReadOnly);
                restored++;
            }
            clock.Stop();
            return new FileRestoreResult(restored, bytesWritten, clock.Elapsed);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
