using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using VelsaNia.Engine.Chunking;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Writes a <see cref="FileSnapshot"/>: every file in the tree is read in blocks of the repository's
/// block size, each block keyed by the repository's hasher and stored once. A file touched while it is
/// read is backed up as it is, at whatever moment its bytes were taken.
/// </summary>
public sealed class FileBackupOperation
{
    private readonly BackupRepository _repository;

    // Cloud placeholders: reading one starts a download from the provider, which a backup must not trigger.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000; // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;       // FILE_ATTRIBUTE_RECALL_ON_OPEN

    public FileBackupOperation(BackupRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <param name="root">
    ///   The directory the snapshot represents — a drive letter, a folder, a network share. Entries are
    ///   stored relative to it, so <paramref name="readFrom"/> may point at something that only looks
    ///   like it: an image of the same volume, or a shadow copy of it.
    /// </param>
    /// <param name="readFrom">
    ///   Where the bytes are taken from. Null reads from <paramref name="root"/> itself.
    /// </param>
    public FileBackupResult Run(string root, string id, string machine,
        string? readFrom = null, Action<FileBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This clock only times a failed run for the history record; RunCore keeps its own for the
        // result.
        var clock = Stopwatch.StartNew();
        try
        {
            return RunCore(root, id, machine, readFrom, progress, cancellationToken);
        }
        catch (Exception ex)
        {
            // Arguments are checked inside RunCore, so root can still be null here and is recorded
            // as empty. The exception is rethrown unchanged.
            RepositoryHistory.RecordFailedBackup(_repository.Layout, root ?? string.Empty, ex, clock.Elapsed);
            throw;
        }
    }

    private FileBackupResult RunCore(string root, string id, string machine,
        string? readFrom, Action<FileBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The write lock is taken before the arguments are checked and held through enumeration,
        // reading and commit. The using releases it on return or throw.
        using var lease = _repository.Lock(RepositoryAccess.Write);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        var clock = Stopwatch.StartNew();
        var source = Path.GetFullPath(root);
        var readRoot = string.IsNullOrWhiteSpace(readFrom) ? source : readFrom;
        // Files are listed from readRoot, but the snapshot's Source is the full path of root.
        var (files, skipped) = Enumerate(readRoot);

        // Sizes come from enumeration. A file that grows while it is read can push bytesProcessed
        // past this total.
        var totalBytes = files.Sum(file => file.Length);
        var blockSize = _repository.Config.BlockSize;
        var hasher = _repository.NewHasher();
        var entries = new List<FileSnapshotEntry>(files.Count);
        var skippedFiles = 0;
        long bytesProcessed = 0;

        using (var store = _repository.OpenStore())
        using (var codec = _repository.NewCodec())
        {
            var buffer = ArrayPool<byte>.Shared.Rent(blockSize);
            // The codec writes its encoded output here, which is given room beyond one block.
            var scratch = ArrayPool<byte>.Shared.Rent(blockSize + BlockCodec.Overhead);
            try
            {
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Invoke(new FileBackupProgress(file.FullName, entries.Count, files.Count,
                        bytesProcessed, totalBytes, clock.Elapsed));

                    // Each file gets a fresh list, so a file skipped midway leaves no entry.
                    // Blocks already stored for it stay in the store.
                    var blocks = new List<string>();
                    try
                    {
                        // The share flags let other processes keep writing to or deleting the file
                        // while it is read.
                        using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        int read;
                        // The last read may be short, and block ids cover exactly the bytes read.
                        // With 4 MiB blocks, a 10 MiB file gives blocks of 4, 4 and 2 MiB. An
                        // empty file gets no blocks but still gets an entry.
                        while ((read = stream.Read(buffer, 0, blockSize)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var chunk = buffer.AsSpan(0, read);
                            var blockId = hasher.Compute(chunk);
                            blocks.Add(blockId.ToString());

                            if (!_repository.Contains(blockId))
                            {
                                var result = codec.Encode(chunk, blockId, scratch);
                                store.Store(blockId, scratch.AsSpan(0, result.StoredLength));
                            }
                            else
                                store.BlocksReusedAdd(1);

                            bytesProcessed += read;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A file that vanished between enumeration and reading, or one locked against
                        // even a share-everything open: skipped, never fatal.
                        skippedFiles++;
                        continue;
                    }

                    // Length, time and read-only flag are taken from enumeration, not from the
                    // bytes just read.
                    entries.Add(new FileSnapshotEntry(
                        FileSnapshot.NormalizePath(readRoot, file.FullName),
                        file.Length,
                        new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                        blocks,
                        (file.Attributes & FileAttributes.ReadOnly) != 0));
                }
                // Commit only runs after every file is done. Cancellation or any fatal error skips
                // it.
                store.Commit();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                ArrayPool<byte>.Shared.Return(scratch);
            }

            clock.Stop();
            return new FileBackupResult(
                new FileSnapshot
                {
                    Id = id,
                    Created = DateTimeOffset.UtcNow,
                    Machine = machine,
                    Source = source,
                    Files = entries,
                },
                bytesProcessed,
                store.BytesWritten,
                store.BlocksStored,
                store.BlocksReused,
                skippedFiles,
                clock.Elapsed,
                skipped);
        }

    }

    /// <summary>
    /// Every backable file below the root: hidden, system and read-only files are included. Symbolic
    /// links and junctions are skipped — a shortcut to the same tree doubles the data for no benefit.
    /// Cloud placeholders are left out as well, and reported by count, so a summary does not pass off
    /// a partial snapshot as the whole thing.
    /// </summary>
    private static (List<FileInfo> Files, int Skipped) Enumerate(string root)
    {
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
        };

        var files = new List<FileInfo>();
        var skipped = 0;
        // The walk is breadth-first over a queue, so deep trees cost no recursion depth.
        var pending = new Queue<DirectoryInfo>([new DirectoryInfo(root)]);
        while (pending.TryDequeue(out var directory))
        {
            foreach (var item in directory.EnumerateFileSystemInfos("*", options))
            {
                // Only reparse points are probed for a link target. Other entries skip that I/O.
                var isLink = item.Attributes.HasFlag(FileAttributes.ReparsePoint);
                if (isLink && IsLink(item))
                    continue;
                if (item is DirectoryInfo subdirectory)
                    pending.Enqueue(subdirectory);
                else if (item is FileInfo file)
                {
                    // Placeholders are counted in the skipped total, never added to the file list.
                    if ((file.Attributes & (RecallOnDataAccess | RecallOnOpen)) != 0)
                        skipped++;
                    else if (!isLink || file.Length > 0)
                        // A reparse point that is not a link but holds nothing is an archived stub,
                        // and opening one starts a recall: skipped.
                        files.Add(file);
                }
            }
        }
        return (files, skipped);
    }

    /// <summary>
    /// Symbolic links and junctions. A reparse point whose target cannot be read counts as a link:
    /// leaving such an entry out of the snapshot is the safe outcome either way.
    /// </summary>
    private static bool IsLink(FileSystemInfo item)
    {
        try { return item.LinkTarget != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
