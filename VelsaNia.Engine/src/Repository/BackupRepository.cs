using System.IO;
using System.Security.Cryptography;
using VelsaNia.Engine;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// An open repository: its acquired layout, its key, and its block index.
/// The store is not thread-safe: one thread reads, one thread writes at most.
/// </summary>
public sealed class BackupRepository : IDisposable
{
    private readonly RepositoryIndex _index;

    private BackupRepository(RepositoryLayout layout, RepositoryConfig config,
        RepositoryKeys keys, RepositoryIndex index)
    {
        Layout = layout;
        Config = config;
        Keys = keys;
        _index = index;
    }

    public RepositoryLayout Layout { get; }
    public RepositoryConfig Config { get; private set; }
    public RepositoryKeys Keys { get; }
    public int KnownBlocks => _index.Count;

    /// <summary>How many records at the end of the index were discarded as unfinished.</summary>
    public int DiscardedIndexRecords { get; private init; }

    /// <summary>
    /// What kind of copy the index is.
    /// </summary>
    public IndexCopyState IndexCopyState => _index.CopyState;

    // ------------------------------------------------------------------
    // Opening and initialization
    // ------------------------------------------------------------------

    /// <summary>Initializes a new encrypted repository under the entered path.</summary>
    public static BackupRepository Create(string root, string passphrase)
    {
        // A blank or whitespace passphrase is refused here; the only way to get a repository
        // without one is CreateUnencrypted.
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        return Create(root, passphrase, encrypted: true);
    }

    /// <summary>
    /// Initializes a new repository without encryption. The data is protected
    /// only by file system permissions.
    /// </summary>
    public static BackupRepository CreateUnencrypted(string root) =>
        Create(root, passphrase: null, encrypted: false);

    private static BackupRepository Create(string root, string? passphrase, bool encrypted)
    {
        // The check runs before any directory is created, so a refused root is left as it was.
        if (!RepositoryLayout.CanInitialize(root, out var reason))
        {
            throw new RepositoryException(reason);
        }

        var layout = new RepositoryLayout(root);
        layout.CreateDirectories();

        var keys = RepositoryKeys.Create();
        var config = new RepositoryConfig
        {
            PackSize = RepositoryConfig.NewPackSize(PackHoles.Probe(layout.PacksDirectory)),
        };

        if (!encrypted)
        {
            // The keys are still generated; the config marks the repository
            // as unencrypted.
            config = config with { Cipher = "none", Hash = "sha256" };
            // No wrapped key or recovery envelope is written, so the generated keys are never
            // persisted; Open creates fresh ones for an unencrypted repository.
            File.WriteAllText(layout.ConfigFile, config.ToJson());

            return new BackupRepository(layout, config, keys, RepositoryIndex.Create(layout.IndexFile));
        }

        // The recovery key is wrapped alongside the passphrase key, so either one can unwrap the
        // same master key.
        var recoveryKey = RecoveryKey.Generate();
        // 32 random bytes, Base64-encoded, as the salt for the recovery wrap.
        var recoverySalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        config = config with
        {
            WrappedKey = keys.Wrap(passphrase!, config),
            RecoverySalt = recoverySalt,
            RecoveryWrappedKey = keys.WrapWithRecoveryKey(recoveryKey, config, recoverySalt),
        };
        // The config is written with the key envelopes already inside, before the index file
        // exists, so a repository with an index always has its keys on disk.
        File.WriteAllText(layout.ConfigFile, config.ToJson());

        var index = RepositoryIndex.Create(layout.IndexFile);
        // Only this instance carries the recovery key; it is never stored in plain form, so the
        // caller must show it now.
        return new BackupRepository(layout, config, keys, index) { IssuedRecoveryKey = recoveryKey };
    }

    public bool IsEncrypted => Config.IsEncrypted;

    /// <summary>Starts a codec according to the repository: raw in the open one, protected in the encrypted one.</summary>
    public BlockCodec NewCodec() =>
        IsEncrypted ? new BlockCodec(Keys.CipherKey) : BlockCodec.Unencrypted();

    /// <summary>
    /// An encrypted repository keys its block ids with HMAC, so equal content hashes differently
    /// across repositories; an open one uses plain SHA-256.
    /// </summary>
    public IContentHasher NewHasher() =>
        IsEncrypted ? new HmacSha256Hasher(Keys.HashKey) : new Sha256Hasher();

    /// <summary>
    /// The recovery key issued when this repository was created, in grouped form.
    /// Present only on the instance returned by creation. Null otherwise.
    /// </summary>
    public string? IssuedRecoveryKey { get; private init; }

    /// <summary>
    /// Issues a new recovery key and rewraps the key under it.
    /// Rewrapping:
    /// the data itself is not rewritten. Only the master key needs to be encrypted again.
    ///
    /// The old recovery key stops working. The key must be printed,
    /// read back and verified before calling this.
    /// </summary>
    public string IssueRecoveryKey()
    {
        var recoveryKey = RecoveryKey.Generate();
        var recoverySalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        // The recovery wrap is computed from the config read under the lock, not from the copy
        // held in memory.
        SaveConfig(popis => popis with
        {
            RecoverySalt = recoverySalt,
            RecoveryWrappedKey = Keys.WrapWithRecoveryKey(recoveryKey, popis, recoverySalt),
        });

        return recoveryKey;
    }

    /// <summary>
    /// Issues a NEW, independent recovery key as its own envelope (its own
    /// key and salt),
    /// and keeps the master key and EVERY existing recovery key valid. Never disturbs
    /// the legacy `RecoveryWrappedKey` (unlike <see cref="IssueRecoveryKey"/>, which
    /// rewraps and invalidates).
    /// Returns the key once (grouped, for printing) and the envelope's
    /// id (for revocation).
    /// </summary>
    public (string RecoveryKey, string EnvelopeId) IssueMediumKey(string? label = null)
    {
        var recoveryKey = RecoveryKey.Generate();
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var id = Guid.NewGuid().ToString("N");
        SaveConfig(popis =>
        {
            // The array is one slot longer than the existing envelopes; they are copied in order
            // and the new one goes last.
            var envelopes = new RecoveryEnvelope[popis.RecoveryEnvelopes.Count + 1];
            var i = 0;
            foreach (var envelope in popis.RecoveryEnvelopes)
            {
                envelopes[i++] = envelope;
            }
            // The envelope gets a fresh 32-character id, used later to revoke it.
            envelopes[i] = new RecoveryEnvelope(
                id, salt, Keys.WrapWithRecoveryKey(recoveryKey, popis, salt), label,
                DateTimeOffset.UtcNow);
            return popis with { RecoveryEnvelopes = envelopes };
        });
        return (recoveryKey, id);
    }

    /// <summary>
    /// Revokes one recovery envelope independently of the others — lost or retired medium.
    /// Locked, verifies, then rewrites the config atomically; the
    /// master key and the remaining envelopes are untouched.
    /// </summary>
    public bool RevokeRecoveryEnvelope(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var removed = false;
        SaveConfig(popis =>
        {
            // Ids are matched without regard to case; an id that matches nothing leaves the list
            // unchanged and the method returns false.
            var kept = popis.RecoveryEnvelopes.Where(envelope =>
                !string.Equals(envelope.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
            // Captured from inside the lambda, so the result reflects the config as it was read
            // under the lock.
            removed = kept.Count != popis.RecoveryEnvelopes.Count;
            return popis with { RecoveryEnvelopes = kept };
        });
        return removed;
    }

    /// <summary>
    /// Changes the key without re-encrypting the data.
    ///
    /// Writes it to a new file, checks that it can be read back, and only then overwrites the current one. At
    /// every moment there is still a working one. Must be called with exclusive access to the repository.
    /// </summary>
    public void ChangePassphrase(string newPassphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newPassphrase);

        SaveConfig(popis =>
        {
            // A fresh KDF salt goes into the config first, because the wrap below derives its key
            // from that config.
            var tocena = popis with
            {
                KdfSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            };
            // The wrap must see the new salt, so it is applied to the record that already holds
            // it.
            return tocena with { WrappedKey = Keys.Wrap(newPassphrase, tocena) };
        });
    }

    /// <summary>
    /// Writes the config so that readers see all of it or none of it: a new
    /// file is prepared, then put in place of the old one.
    /// At any moment there is still a working config.
    /// </summary>
    private void SaveConfig(Func<RepositoryConfig, RepositoryConfig> zmena)
    {
        // The write lock also checks that the config on disk still has the Id this instance
        // opened.
        using var zamek = Lock(RepositoryAccess.Write);
        // The change is computed from what is actually in the repository, not
        // from the copy read when it was opened: the keys located there correspond
        // to that older copy, and applying them here would overwrite the current
        // block keys and leave every block in the repository unreadable.
        var novy = zmena(PopisNaDisku() ?? throw new RepositoryException(Strings.ErrorRepoConfigUnreadable));
        // The new config goes to a side file first; the real config is touched only by the move.
        var temporary = Layout.ConfigFile + ".new";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(novy.ToJson());
            writer.Flush();
            // Flushing to disk before the move ensures that the file swapped in holds the whole
            // JSON, not just whatever reached the OS cache.
            stream.Flush(flushToDisk: true);
        }

        // The move with overwrite replaces the old config in one step, so readers see either the
        // old file or the new one.
        File.Move(temporary, Layout.ConfigFile, overwrite: true);
        // The in-memory config is updated only after the file is in place; if any earlier step
        // throws, it keeps the old value.
        Config = novy;
    }

    /// <summary>
    /// True if at the path there is a repository initialized without encryption.
    /// Read-only; no key is needed. Also false if there is nothing suitable there.
    /// The dialog uses it to keep the "unencrypted" checkbox in sync.
    /// </summary>
    public static bool IsUnencryptedAt(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            var layout = new RepositoryLayout(root.Trim());
            // A missing config or one that fails to parse counts as not unencrypted, not as an
            // error.
            return File.Exists(layout.ConfigFile)
                   && !RepositoryConfig.FromJson(File.ReadAllText(layout.ConfigFile)).IsEncrypted;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Opens an existing repository.</summary>
    public static BackupRepository Open(string root, string passphrase)
    {
        var layout = new RepositoryLayout(root);
        if (!File.Exists(layout.ConfigFile))
        {
            throw new RepositoryException(Strings.ErrorRepoNotFound(layout.Root));
        }

        var config = RepositoryConfig.FromJson(File.ReadAllText(layout.ConfigFile));
        // An unencrypted repository accepts any passphrase, including an empty one:
        // fresh keys are generated instead of unwrapped.
        var keys = config.IsEncrypted
            ? RepositoryKeys.Unwrap(passphrase, config)
            : RepositoryKeys.Create();
        // Unfinished records at the end of the index are dropped while opening, and their count is
        // reported.
        var (index, discarded) = RepositoryIndex.Open(layout.IndexFile);

        return new BackupRepository(layout, config, keys, index) { DiscardedIndexRecords = discarded };
    }

    // ------------------------------------------------------------------
    // Already acquired blocks
    // ------------------------------------------------------------------

    /// <summary>
    /// Rewrites the index from the given content. Used when the index is damaged: the blocks
    /// are already in the PACK files and the index can be rebuilt from them.
    /// </summary>
    public void RewriteIndex(IReadOnlyList<(ChunkId, BlockLocation)> entries) =>
        _index.Rewrite(entries);

    public bool Contains(ChunkId id) => _index.Contains(id);

    public bool TryLocate(ChunkId id, out BlockLocation location) => _index.TryGet(id, out location);

    /// <summary>The index contents, for a full review of the stored blocks.</summary>
    public IEnumerable<KeyValuePair<ChunkId, BlockLocation>> Blocks => _index.Entries;

    /// <summary>Block snapshot files, from the most recent one to the oldest.</summary>
    public IReadOnlyList<string> SnapshotFiles()
    {
        if (!Directory.Exists(Layout.SnapshotsDirectory))
        {
            return [];
        }

        var files = Directory.GetFiles(Layout.SnapshotsDirectory, "*.snapshot");
        // Names are compared in reverse ordinal order, so the newest comes first only as long as
        // the file names sort by time.
        Array.Sort(files, (x, y) => string.CompareOrdinal(y, x));
        return files;
    }

    /// <summary>
    /// All snapshots that hold blocks: block and file snapshots mixed, from the most recent one to the oldest.
    /// </summary>
    public IReadOnlyList<string> BlockHoldingSnapshotFiles()
    {
        var files = new List<string>(SnapshotFiles());
        files.AddRange(FileSnapshotFiles());
        // Both kinds are sorted together by name, so the ordering rests on the two naming schemes
        // sorting consistently.
        files.Sort((x, y) => string.CompareOrdinal(y, x));
        return files;
    }

    /// <summary>
    /// The blocks referenced by one snapshot, whatever its kind.
    /// </summary>
    public IReadOnlyList<ChunkId> BlocksOf(string snapshotFile)
    {
        ArgumentNullException.ThrowIfNull(snapshotFile);
        // Anything not ending in .files, case-insensitive, is read as a block snapshot manifest.
        if (!snapshotFile.EndsWith(".files", StringComparison.OrdinalIgnoreCase))
        {
            return SnapshotManifest.Load(snapshotFile).Blocks;
        }

        var snapshot = LoadFileSnapshot(snapshotFile);
        var ids = new List<ChunkId>();
        foreach (var entry in snapshot.Files)
        {
            foreach (var text in entry.Blocks)
            {
                // The ids are kept in file order with repeats, so a block shared between files
                // appears more than once.
                ids.Add(ChunkId.Parse(text));
            }
        }

        return ids;
    }

    /// <summary>File snapshot files, from the most recent one to the oldest.</summary>
    public IReadOnlyList<string> FileSnapshotFiles()
    {
        if (!Directory.Exists(Layout.SnapshotsDirectory))
        {
            return [];
        }

        var files = Directory.GetFiles(Layout.SnapshotsDirectory, "*.files");
        Array.Sort(files, (x, y) => string.CompareOrdinal(y, x));
        return files;
    }

    /// <summary>Disk snapshot files, from the most recent one to the oldest.</summary>
    public IReadOnlyList<string> DiskSnapshotFiles()
    {
        if (!Directory.Exists(Layout.SnapshotsDirectory))
        {
            return [];
        }

        var files = Directory.GetFiles(Layout.SnapshotsDirectory, "*.disk");
        Array.Sort(files, (x, y) => string.CompareOrdinal(y, x));
        return files;
    }

    /// <summary>All parseable disk snapshots in the repository.</summary>
    public IReadOnlyList<DiskSnapshot> ListDiskSnapshots()
    {
        var snapshots = new List<DiskSnapshot>();
        foreach (var file in DiskSnapshotFiles())
        {
            try
            {
                snapshots.Add(DiskSnapshot.Load(file));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
            {
                // A damaged snapshot does not prevent listing the rest.
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Saves the disk snapshot and records the repository history. A system volume backup
    /// does not enter the history.
    /// </summary>
    public string SaveDiskSnapshot(DiskSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var path = Layout.DiskSnapshotFile(snapshot.Id);
        snapshot.Save(path);
        if (!snapshot.IsSystemVolume)
        {
            RepositoryHistory.Record(Layout, HistoryEventKind.Backup, HistoryOutcome.Succeeded,
                snapshot.Disk.Model ?? Strings.HistoryWholeDisk(snapshot.Disk.DiskNumber), null, 0, snapshot.DiskBytes, default);
        }

        return path;
    }

    /// <summary>
    /// Takes the disk head the same way a file block is taken: sealed with
    /// the repository keys when the repository is encrypted, plain otherwise, and
    /// checked against its own identifier when it comes back.
    /// </summary>
    public DiskSnapshotHead EncodeDiskHead(ReadOnlySpan<byte> head)
    {
        var zapeceteno = Seal(head);
        return new DiskSnapshotHead(zapeceteno.Length, zapeceteno.Id, zapeceteno.Data);
    }

    /// <summary>What <see cref="EncodeDiskHead"/> stored, turned back into the head.</summary>
    public byte[] DecodeDiskHead(DiskSnapshotHead head)
    {
        ArgumentNullException.ThrowIfNull(head);
        return Unseal(new SealedBytes(head.Length, head.Id, head.Data), Strings.ErrorDiskHeadDamaged);
    }

    /// <summary>
    /// Encrypts (if the repository requires it) or just frames the
    /// content without encrypting it, so that it can be read back with its identifier. Does not
    /// check whether the content was already known: that serves a block, this one replaces
    /// a copy that already exists.
    /// </summary>
    internal SealedBytes Seal(ReadOnlySpan<byte> content)
    {
        using var codec = NewCodec();
        return Seal(content, NewHasher(), codec);
    }

    /// <summary>The same sealing under the given hasher and codec, as encryption does with the new keys.</summary>
    internal static SealedBytes Seal(ReadOnlySpan<byte> content, IContentHasher hasher, BlockCodec codec)
    {
        var id = hasher.Compute(content);
        // 17 extra bytes over the content length is the room the codec is given for its framing
        // and any encryption overhead.
        var buffer = new byte[content.Length + BlockCodec.Overhead];
        var result = codec.Encode(content, id, buffer);
        return new SealedBytes(content.Length, id.ToString(),
            Convert.ToBase64String(buffer, 0, result.StoredLength));
    }

    /// <summary>What <see cref="Seal"/> produced, turned back into the content.</summary>
    internal byte[] Unseal(SealedBytes zapeceteno, string damaged)
    {
        try
        {
            var id = ChunkId.Parse(zapeceteno.Id);
            var content = new byte[zapeceteno.Length];
            using var codec = NewCodec();
            // The decoded length and a recomputed hash are both checked, so a body that decodes
            // but was swapped for another one is still caught.
            var stored = codec.Decode(Convert.FromBase64String(zapeceteno.Data), id, content);
            if (stored != zapeceteno.Length || NewHasher().Compute(content) != id)
            {
                throw new InvalidDataException(damaged);
            }

            return content;
        }
        catch (Exception e) when (e is FormatException or ArgumentException
                                     or CryptographicException or OverflowException
                                     or ZstdSharp.ZstdException)
        {
            throw new InvalidDataException(damaged, e);
        }
    }

    /// <summary>
    /// Saves the file snapshot. If the repository requires it, the file is
    /// encrypted — otherwise the paths, attributes and list of blocks would leak file names
    /// and sizes even though the data content is encrypted.
    /// </summary>
    public string SaveFileSnapshot(FileSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var path = Layout.FileSnapshotFile(snapshot.Id);
        // Only an encrypted repository passes a sealer; an open one saves the snapshot as it is.
        snapshot.Save(path, IsEncrypted
            ? content => Seal(content)
            : null);
        RepositoryHistory.Record(Layout, HistoryEventKind.Backup, HistoryOutcome.Succeeded,
            snapshot.Source, null, 0, snapshot.TotalBytes, default);
        return path;
    }

    public FileSnapshot LoadFileSnapshot(string path) =>
        FileSnapshot.Load(path, zapeceteno => Unseal(zapeceteno, Strings.ErrorFileSnapshotDamaged));

    /// <summary>All parseable file snapshots in the repository.</summary>
    public IReadOnlyList<FileSnapshot> ListFileSnapshots()
    {
        if (!Directory.Exists(Layout.SnapshotsDirectory))
        {
            return [];
        }

        var files = Directory.GetFiles(Layout.SnapshotsDirectory, "*.files");
        Array.Sort(files, (x, y) => string.CompareOrdinal(y, x));
        var snapshots = new List<FileSnapshot>();
        foreach (var file in files)
        {
            try
            {
                snapshots.Add(LoadFileSnapshot(file));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
            {
                // A damaged snapshot does not prevent listing the rest.
            }
        }

        return snapshots;
    }

    // ------------------------------------------------------------------
    // Writing block by block
    // ------------------------------------------------------------------

    /// <summary>
    /// Opens writing: takes the write lock and loads the index. That lock is held until
    /// the store is disposed.
    /// </summary>
    public BlockStore OpenStore()
    {
        // The index is reloaded under the lock, so that it holds what other
        // writers committed. If loading fails, the lock is released again.
        var zamek = Lock(RepositoryAccess.Write);
        try
        {
            _index.Reload();
            return new BlockStore(this, _index, zamek);
        }
        catch
        {
            zamek.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes the repository lock. If the repository config on disk is no longer the one
    /// this instance opened, releases the lock and reports it as <see cref="RepositoryBusyException"/>.
    /// </summary>
    public RepositoryLock Lock(RepositoryAccess access)
    {
        var zamek = RepositoryLock.Acquire(Layout, access);
        // A config that cannot be read gives null, and that also counts as a changed repository.
        if (PopisNaDisku()?.Id != Config.Id)
        {
            zamek.Dispose();
            throw new RepositoryBusyException(Strings.ErrorRepositoryChanged(Layout.Root), null, true);
        }
        return zamek;
    }

    private RepositoryConfig? PopisNaDisku()
    {
        try
        {
            return RepositoryConfig.FromJson(File.ReadAllText(Layout.ConfigFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                     or InvalidDataException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loads the index from disk again.
    /// </summary>
    public void ReloadIndex() => _index.Reload();

    // ------------------------------------------------------------------
    // Snapshots
    // ------------------------------------------------------------------

    /// <summary>
    /// Stores the snapshot and, when <paramref name="recordHistory"/> is set, records it
    /// in the repository history.
    /// </summary>
    public string SaveSnapshot(SnapshotManifest manifest, bool recordHistory = true)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var path = Layout.SnapshotFile(manifest.Header.Id);
        manifest.Save(path);
        if (recordHistory)
        {
            RepositoryHistory.Record(Layout, HistoryEventKind.Backup, HistoryOutcome.Succeeded,
                manifest.Header.VolumeName, null, 0, manifest.Header.OccupiedBytes, default);
        }

        return path;
    }

    /// <summary>All readable snapshot headers, from the most recent one to the oldest.</summary>
    public IReadOnlyList<SnapshotHeader> ListSnapshots()
    {
        if (!Directory.Exists(Layout.SnapshotsDirectory))
        {
            return [];
        }

        var headers = new List<SnapshotHeader>();
        foreach (var file in Directory.EnumerateFiles(Layout.SnapshotsDirectory, "*.snapshot"))
        {
            try
            {
                headers.Add(SnapshotManifest.ReadHeader(file));
            }
            catch (InvalidDataException)
            {
                // A damaged snapshot does not prevent listing the rest.
            }
        }

        // Headers are sorted by their Created time, not by file name, unlike the other listings.
        headers.Sort((x, y) => y.Created.CompareTo(x.Created));
        return headers;
    }

    /// <summary>Bytes consumed on disk by the whole repository.</summary>
    public long MeasureSize()
    {
        if (!Directory.Exists(Layout.Root))
        {
            return 0;
        }

        long total = 0;
        foreach (var file in Directory.EnumerateFiles(Layout.Root, "*", SearchOption.AllDirectories))
        {
            // Allocated size is counted, not length, so sparse regions in pack files are not
            // included.
            total += PackHoles.Allocated(file);
        }

        return total;
    }

    public void Dispose()
    {
        // The index has not kept anything open outside each access. The lock is given
        // to the BlockStore that holds it.
    }

    /// <summary>
    /// Receives acquired blocks, newly stored only. Writes durably every
    /// <see cref="CommitEvery"/> bytes, so that a run broken by a power loss
    /// can resume without storing again the data already written.
    /// </summary>
    public sealed class BlockStore : IDisposable
    {
        private readonly BackupRepository _repository;
        private readonly RepositoryIndex _index;
        private readonly PackWriter _packs;
        private readonly RepositoryLock _zamek;

        /// <summary>
        /// How many bytes of new blocks to accumulate between durable writes. Smaller means losing
        /// less work on a break, and more flushes.
        /// </summary>
        internal const long CommitEvery = 64L * 1024 * 1024;
        /// <summary>
        /// Bytes stored since the last commit; compared with CommitEvery.
        /// </summary>
        private long _nezapsano;

        private readonly List<(ChunkId, BlockLocation)> _pending = [];

        internal BlockStore(BackupRepository repository, RepositoryIndex index, RepositoryLock zamek)
        {
            _repository = repository;
            _index = index;
            _zamek = zamek;
            _packs = new PackWriter(repository.Layout, repository.Config.PackSizeOrDefault,
                KonecPoslednihoBaliku(index));
        }

        // If the index already has blocks, the last PACK file may not be full: the writer
        // continues it from the end of its last block instead of writing past it.
        private static long? KonecPoslednihoBaliku(RepositoryIndex index)
        {
            int posledni = -1;
            long konec = 0;
            foreach (var (_, z) in index.Entries)
            {
                // Entries are not assumed to be ordered; on reaching a higher pack number the
                // running end is reset to zero.
                if (z.PackNumber > posledni)
                {
                    posledni = z.PackNumber;
                    konec = 0;
                }

                if (z.PackNumber == posledni)
                {
                    // The end is the farthest Offset + Length in that pack; for blocks at 12+100
                    // and 112+50 it is 162.
                    konec = Math.Max(konec, z.Offset + z.Length);
                }
            }

            return posledni < 0 ? null : konec;
        }

        public long BlocksStored { get; private set; }
        public long BlocksReused { get; private set; }

        /// <summary>Blocks reused because an earlier file in the same snapshot already wrote them.</summary>
        internal void BlocksReusedAdd(long count) => BlocksReused += count;
        public long BytesWritten => _packs.BytesWritten;
        public int PacksCreated => _packs.PacksCreated;

        /// <summary>
        /// Stores the block if it was not already known. Returns true if it was new.
        /// </summary>
        public bool Store(ChunkId id, ReadOnlySpan<byte> encoded)
        {
            // Pending blocks are checked too, because they are not in the index until Commit.
            if (_index.Contains(id) || _pending.Exists(p => p.Item1 == id))
            {
                BlocksReused++;
                return false;
            }

            _pending.Add((id, _packs.Write(encoded)));
            _nezapsano += encoded.Length;
            BlocksStored++;

            // The check comes after adding, so one batch may exceed 64 MiB by up to one block.
            if (_nezapsano >= CommitEvery)
            {
                Commit();
            }

            return true;
        }

        /// <summary>
        /// Makes durable everything that has been stored: first the PACK data and
        /// then the index. In that order, so that no index entry points at data that does
        /// not yet exist.
        /// </summary>
        public void Commit()
        {
            if (_pending.Count == 0)
            {
                return;
            }

            // Pack data first, then the index: a crash in between leaves data with no entry
            // pointing to it, never an entry that points at nothing.
            _packs.Flush();
            _index.Append(_pending);
            _pending.Clear();
            _nezapsano = 0;
        }

        public void Dispose()
        {
            try
            {
                // The final commit runs before the lock is released; if it throws, the finally
                // block still releases the lock.
                Commit();
                _packs.Dispose();
            }
            finally
            {
                _zamek.Dispose();
            }
        }
    }
}
