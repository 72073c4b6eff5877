using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Turns an unencrypted repository into an encrypted one. An encrypted repository names its
/// blocks with a keyed fingerprint, so every block is decoded, named again, encoded under the new
/// key into new packs and read back; only then are the restore points, the index and the config
/// switched, and the old packs removed last. Until the switch the repository is left as it was.
/// </summary>
public sealed class EncryptOperation
{
    private readonly string _path;

    /// <param name="path">Root of the unencrypted repository.</param>
    public EncryptOperation(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>What the encryption copies and whether the copy fits beside the old packs. Changes nothing.</summary>
    public EncryptPlan Plan()
    {
        using var repository = Open();
        return PlanFor(repository);
    }

    /// <summary>
    /// Encrypts the repository under <paramref name="passphrase"/> and returns the recovery key
    /// issued with it, which is stored nowhere in plain form.
    /// </summary>
    public string Run(string passphrase, Action<EncryptProgress>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        using var repository = Open();
        using var _ = repository.Lock(RepositoryAccess.Exclusive);
        repository.ReloadIndex();
        var plan = PlanFor(repository);
        if (!plan.Fits)
            throw new RepositoryException(Strings.ErrorEncryptNoRoom(Format.Size(plan.Bytes), Format.Size(plan.FreeBytes)));

        var layout = repository.Layout;
        // Every restore point is read before anything is written, so a broken one refuses the run
        // while the repository is still untouched.
        var manifests = Load(repository.SnapshotFiles(), SnapshotManifest.Load);
        var fileSnapshots = Load(repository.FileSnapshotFiles(), repository.LoadFileSnapshot);
        var diskSnapshots = Load(repository.DiskSnapshotFiles(), file =>
        {
            var snapshot = DiskSnapshot.Load(file);
            return (snapshot, snapshot.Head is null ? null : repository.DecodeDiskHead(snapshot.Head));
        });

        var keys = RepositoryKeys.Create();
        var recoveryKey = RecoveryKey.Generate();
        var recoverySalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var encrypted = new RepositoryConfig();
        var config = repository.Config with { Cipher = encrypted.Cipher, Hash = encrypted.Hash };
        config = config with
        {
            WrappedKey = keys.Wrap(passphrase, config),
            RecoverySalt = recoverySalt,
            RecoveryWrappedKey = keys.WrapWithRecoveryKey(recoveryKey, config, recoverySalt),
        };

        var oldPacks = layout.PackFiles().ToList();
        var hasher = new HmacSha256Hasher(keys.HashKey);
        using var codec = new BlockCodec(keys.CipherKey);
        var renamed = new Dictionary<ChunkId, ChunkId>();
        var written = new List<(ChunkId Id, BlockLocation Location)>();
        var content = ArrayPool<byte>.Shared.Rent(repository.Config.BlockSize);
        var writer = new PackWriter(layout, repository.Config.PackSizeOrDefault);
        var clock = Stopwatch.StartNew();
        var prepared = new List<string>();
        var switching = false;
        try
        {
            using (var reader = new BlockReader(repository))
            {
                var plain = repository.NewHasher();
                var encoded = new byte[repository.Config.BlockSize + BlockCodec.Overhead];
                foreach (var id in repository.Blocks.Select(entry => entry.Key).ToList())
                {
                    int length;
                    try
                    {
                        length = reader.Read(id, content);
                    }
                    catch (DamagedBackupException e)
                    {
                        throw new RepositoryException(Strings.ErrorEncryptSourceDamaged, e);
                    }

                    if (plain.Compute(content.AsSpan(0, length)) != id)
                        throw new RepositoryException(Strings.ErrorEncryptSourceDamaged);

                    var newId = hasher.Compute(content.AsSpan(0, length));
                    var stored = codec.Encode(content.AsSpan(0, length), newId, encoded).StoredLength;
                    written.Add((newId, writer.Write(encoded.AsSpan(0, stored))));
                    renamed[id] = newId;
                    progress?.Invoke(new EncryptProgress(written.Count, plan.Blocks, clock.Elapsed));
                }
            }

            writer.Dispose();
            Check(layout, written, codec, hasher, content, done => progress?.Invoke(
                new EncryptProgress(done, written.Count, clock.Elapsed, Checking: true)));

            // The new restore points go beside the old ones first; the switch below only moves them.
            foreach (var (file, manifest) in manifests)
            {
                Prepare(file, prepared);
                new SnapshotManifest
                {
                    Header = manifest.Header, Disk = manifest.Disk, Extents = manifest.Extents,
                    Blocks = manifest.Blocks.Select(id => Renamed(renamed, id, file)).ToList(),
                }.Save(file + ".new");
            }

            foreach (var (file, snapshot) in fileSnapshots)
            {
                Prepare(file, prepared);
                (snapshot with
                {
                    Files = snapshot.Files.Select(entry => entry with
                    {
                        Blocks = entry.Blocks.Select(id => Renamed(renamed, ChunkId.Parse(id), file).ToString()).ToList(),
                    }).ToList(),
                }).Save(file + ".new", bytes => BackupRepository.Seal(bytes, hasher, codec));
            }

            foreach (var (file, (snapshot, head)) in diskSnapshots)
            {
                Prepare(file, prepared);
                var sealedHead = head is null ? null : BackupRepository.Seal(head, hasher, codec);
                (snapshot with
                {
                    Head = sealedHead is null ? null : new DiskSnapshotHead(sealedHead.Length, sealedHead.Id, sealedHead.Data),
                }).Save(file + ".new");
            }

            // The switch: the index names the new blocks, the config holds the wrapped keys, the
            // restore points name the new blocks; the old packs go only after all of that is in place.
            switching = true;
            repository.RewriteIndex(written);
            var temporary = layout.ConfigFile + ".new";
            File.WriteAllText(temporary, config.ToJson());
            File.Move(temporary, layout.ConfigFile, overwrite: true);
            foreach (var file in prepared)
                File.Move(file + ".new", file, overwrite: true);
        }
        catch
        {
            writer.Dispose();
            // Before the switch the repository is as it was: the copies are taken away again.
            if (!switching)
            {
                foreach (var number in writer.CreatedPacks)
                    layout.DeleteFile(layout.PackFile(number));
                foreach (var file in prepared)
                    File.Delete(file + ".new");
            }

            throw;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(content);
        }

        foreach (var pack in oldPacks)
            layout.DeleteFile(pack);

        return recoveryKey;
    }

    private BackupRepository Open()
    {
        var layout = new RepositoryLayout(_path);
        if (File.Exists(layout.ConfigFile) && RepositoryConfig.FromJson(File.ReadAllText(layout.ConfigFile)).IsEncrypted)
            throw new RepositoryException(Strings.ErrorEncryptAlreadyEncrypted);

        // An unencrypted repository opens with any passphrase.
        return BackupRepository.Open(_path, string.Empty);
    }

    /// <summary>
    /// The new packs take as much room as the old ones: the same payload, the same framing.
    /// Where the free space cannot be measured (a network share), the run is not refused.
    /// </summary>
    private static EncryptPlan PlanFor(BackupRepository repository)
    {
        long blocks = 0, bytes = 0;
        foreach (var (_, location) in repository.Blocks)
        {
            blocks++;
            bytes += location.Length;
        }

        long? free;
        try
        {
            free = new DriveInfo(repository.Layout.Root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            free = null;
        }

        return new EncryptPlan(blocks, bytes, free ?? 0, free is null || bytes <= free);
    }

    private static List<(string File, T Value)> Load<T>(IReadOnlyList<string> files, Func<string, T> load)
    {
        var loaded = new List<(string, T)>();
        foreach (var file in files)
        {
            try
            {
                loaded.Add((file, load(file)));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
            {
                throw new RepositoryException(Strings.ErrorEncryptBrokenRestorePoint(Path.GetFileNameWithoutExtension(file)), e);
            }
        }

        return loaded;
    }

    /// <summary>A block a restore point names but the index does not know makes that restore point broken.</summary>
    private static ChunkId Renamed(Dictionary<ChunkId, ChunkId> renamed, ChunkId id, string file) =>
        renamed.TryGetValue(id, out var newId)
            ? newId
            : throw new RepositoryException(Strings.ErrorEncryptBrokenRestorePoint(Path.GetFileNameWithoutExtension(file)));

    private static void Prepare(string file, List<string> prepared)
    {
        // SnapshotManifest.Save never overwrites, so a side file left by an interrupted run goes first.
        File.Delete(file + ".new");
        prepared.Add(file);
    }

    /// <summary>Reads every new block back from its pack and checks that it decodes to its new name.</summary>
    private static void Check(RepositoryLayout layout, List<(ChunkId Id, BlockLocation Location)> written,
        BlockCodec codec, IContentHasher hasher, byte[] content, Action<int> progress)
    {
        Microsoft.Win32.SafeHandles.SafeFileHandle? pack = null;
        var open = -1;
        try
        {
            for (var i = 0; i < written.Count; i++)
            {
                var (id, location) = written[i];
                if (location.PackNumber != open)
                {
                    pack?.Dispose();
                    pack = File.OpenHandle(layout.PackFile(location.PackNumber));
                    open = location.PackNumber;
                }

                var stored = new byte[location.Length];
                try
                {
                    if (RandomAccess.Read(pack!, stored, location.Offset) != stored.Length
                        || hasher.Compute(content.AsSpan(0, codec.Decode(stored, id, content))) != id)
                        throw new RepositoryException(Strings.ErrorEncryptCopyBroken);
                }
                catch (Exception e) when (e is CryptographicException or InvalidDataException)
                {
                    throw new RepositoryException(Strings.ErrorEncryptCopyBroken, e);
                }

                progress(i + 1);
            }
        }
        finally
        {
            pack?.Dispose();
        }
    }
}
