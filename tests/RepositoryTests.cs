/*
 * Backs up a generated source tree into a throwaway repository and checks restore, detection of a
 * flipped byte, pruning, encrypting in place and a VHDX writer. xUnit makes a new instance for
 * each test, so each test gets its own temporary root, which Dispose removes. The helpers are
 * called in order: NewRepository creates and reopens a repository, Backup runs one backup and
 * saves its snapshot, and AssertRestores restores that snapshot and compares the files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Repository;
using Xunit;

namespace VelsaNia.Tests;

/// <summary>Repository storage: backup and restore, damage, prune, encryption, VHDX.</summary>
public sealed class RepositoryTests : IDisposable
{
    internal const string Passphrase = "correct horse battery staple";
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-repo-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string RepositoryPath => Path.Combine(_root, "repo");

    /// <summary>A new repository whose packs hold one full block each, so a backup rolls over.</summary>
    private BackupRepository NewRepository(bool encrypted)
    {
        (encrypted ? BackupRepository.Create(RepositoryPath, Passphrase) : BackupRepository.CreateUnencrypted(RepositoryPath)).Dispose();
        // The repository is created and disposed first so its config file exists. The file is then
        // rewritten with PackSize 1 << 20, which is 1,048,576 bytes, and opened again so the new
        // size is the one in use.
        var layout = new RepositoryLayout(RepositoryPath);
        var config = RepositoryConfig.FromJson(File.ReadAllText(layout.ConfigFile));
        File.WriteAllText(layout.ConfigFile, (config with { PackSize = 1L << 20 }).ToJson());
        return BackupRepository.Open(RepositoryPath, Passphrase);
    }

    private string SourceTree()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source", "sub")).Parent!.FullName;
        // 2,500,000 random bytes are more than twice the 1,048,576-byte pack size, so backing up
        // this tree needs several packs; the first test expects three.
        File.WriteAllBytes(Path.Combine(source, "big.bin"), RandomNumberGenerator.GetBytes(2_500_000));
        File.WriteAllText(Path.Combine(source, "sub", "note.txt"), "hello");
        return source;
    }

    internal static FileSnapshot Backup(BackupRepository repository, string source)
    {
        var result = new FileBackupOperation(repository).Run(source, "files-1", "test");
        // The snapshot is saved here because AssertRestores and the encryption test find it
        // through ListFileSnapshots, not through the result.
        repository.SaveFileSnapshot(result.Snapshot);
        return result.Snapshot;
    }

    private void AssertRestores(BackupRepository repository, string source)
    {
        var target = Path.Combine(_root, "restored");
        // Single throws unless exactly one file snapshot is saved, so this helper fits only a
        // repository backed up once.
        new FileRestoreOperation(repository).Run(repository.ListFileSnapshots().Single(), target);
        // Files are matched by their path relative to the source; extra files under the target are
        // not checked.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, Path.GetRelativePath(source, file))));
    }

    internal static void Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // child that fills one pipe is not blocked while the other is drained. The error text
        // becomes the failure message.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program}: {error.Result}");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BackupIntoNewRepositoryRestoresTheSameBytes(bool encrypted)
    {
        var source = SourceTree();
        using (var repository = NewRepository(encrypted))
            Backup(repository, source);

        using var reopened = BackupRepository.Open(RepositoryPath, Passphrase);
        // Reopening reads what is on disk; with 1 MiB packs this backup is expected to fill three
        // pack files.
        Assert.Equal(3, reopened.Layout.PackFiles().Count());
        AssertRestores(reopened, source);
    }

    [Fact]
    public void TamperedBlockIsReportedNotRestored()
    {
        using var repository = NewRepository(encrypted: false);
        var snapshot = Backup(repository, SourceTree());
        // The largest stored block is chosen and its middle byte is flipped: for Length 1,000 at
        // Offset 5,000 that is the byte at 5,500. XOR with 0xFF inverts all eight bits, so the
        // byte always changes.
        var (_, location) = repository.Blocks.MaxBy(block => block.Value.Length);
        using (var pack = File.OpenHandle(repository.Layout.PackFile(location.PackNumber), FileMode.Open, FileAccess.ReadWrite))
        {
            var one = new byte[1];
            RandomAccess.Read(pack, one, location.Offset + location.Length / 2);
            one[0] ^= 0xFF;
            RandomAccess.Write(pack, one, location.Offset + location.Length / 2);
        }

        // Verify must report the damage, and restoring the same snapshot must throw
        // DamagedBackupException.
        Assert.False(new VerifyOperation(repository).Run().IsHealthy);
        Assert.Throws<DamagedBackupException>(() => new FileRestoreOperation(repository).Run(snapshot, Path.Combine(_root, "out")));
    }

    [Fact]
    public void PruneKeepsWhatItsRulesSay()
    {
        using var repository = NewRepository(encrypted: false);
        var now = DateTimeOffset.UtcNow;
        // The snapshots are saved directly, with no backup behind them: three of /a aged 3, 20 and
        // 40 days, and one of /b aged 50 days.
        foreach (var (id, days, source) in new[] { ("a3", 3, "/a"), ("a20", 20, "/a"), ("a40", 40, "/a"), ("b50", 50, "/b") })
            repository.SaveFileSnapshot(new FileSnapshot { Id = id, Created = now.AddDays(-days), Source = source });
        var prune = new PruneOperation(repository);

        // With KeepDays 10 only a3 is inside the window. b50 is older too but is expected in
        // Protected; it is the only snapshot of /b.
        var plan = prune.Plan(new PruneRules(KeepLast: null, KeepDays: 10), now);
        prune.Run(plan);

        Assert.Equal(["a3"], plan.Keep.Select(point => point.Id));
        Assert.Equal(["b50"], plan.Protected.Select(point => point.Id));
        Assert.Equal(["a20", "a40"], plan.Delete.Select(point => point.Id));
        Assert.Equal(["a3", "b50"], repository.ListFileSnapshots().Select(snapshot => snapshot.Id).Order());
    }

    [Fact]
    public void PruneKeepsAPointOfEachDiskThatReportsNoModel()
    {
        using var repository = NewRepository(encrypted: false);
        var now = DateTimeOffset.UtcNow;
        // Both disks report an empty Model. With KeepLast 1 the test expects one point per
        // DiskNumber, so d1-new and d2 stay and the older point of disk 1 goes.
        foreach (var (id, days, disk) in new[] { ("d1-new", 1, 1), ("d1-old", 5, 1), ("d2", 3, 2) })
            repository.SaveDiskSnapshot(new DiskSnapshot { Id = id, Created = now.AddDays(-days), Disk = new DiskLayout { DiskNumber = disk, Model = "" } });
        var prune = new PruneOperation(repository);

        var plan = prune.Plan(new PruneRules(KeepLast: 1, KeepDays: null), now);

        Assert.Equal(["d1-new", "d2"], plan.Keep.Select(point => point.Id).Order());
        Assert.Equal(["d1-old"], plan.Delete.Select(point => point.Id));
    }

    [Fact]
    public void EncryptTurnsAnUnencryptedRepositoryIntoOneThatRestoresWithThePassphrase()
    {
        var source = SourceTree();
        using (var repository = NewRepository(encrypted: false))
            Backup(repository, source);
        var operation = new EncryptOperation(RepositoryPath);
        // Plan is taken before Run changes the repository; it is expected to count 4 blocks for
        // this source tree.
        var plan = operation.Plan();

        var recoveryKey = operation.Run("a new passphrase", _ => { });

        Assert.Equal(4, plan.Blocks);
        Assert.False(BackupRepository.IsUnencryptedAt(RepositoryPath));
        using var encrypted = BackupRepository.Open(RepositoryPath, "a new passphrase");
        Assert.Contains("\"sealed\"", File.ReadAllText(encrypted.FileSnapshotFiles().Single()));
        AssertRestores(encrypted, source);
        // The recovery key must open the same repository, shown by an equal Config.Id.
        Assert.Equal(encrypted.Config.Id, BackupRepository.Open(RepositoryPath, recoveryKey).Config.Id);
    }

    [Fact]
    public void VhdxWrittenByVhdxWriterConvertsBackToTheBytesWritten()
    {
        // 6 << 20 is 6,291,456 bytes. Only bytes 1,000,000 to 4,499,999 are random and the rest
        // stay zero, so the converted image must also reproduce the zeros the writer never wrote.
        var expected = new byte[6 << 20];
        RandomNumberGenerator.Fill(expected.AsSpan(1_000_000, 3_500_000));
        var vhdx = Path.Combine(_root, "disk.vhdx");
        using (var writer = new VhdxWriter(vhdx, expected.Length))
            writer.WriteExact(1_000_000, expected.AsSpan(1_000_000, 3_500_000));

        // qemu-img must be on the path; Run fails the test if it exits with a nonzero code.
        Run("qemu-img", "convert", "-f", "vhdx", "-O", "raw", vhdx, vhdx + ".raw");

        Assert.Equal(expected, File.ReadAllBytes(vhdx + ".raw"));
    }
}
