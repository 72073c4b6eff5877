/*
 * Drives the velsania command line, either in this process through CliTests.Velsania or as a child
 * process through Piped, against repositories built in a fresh temporary folder. The constructor
 * points the job store and run status files into that folder and sets the passphrase variable.
 * Dispose resets these and the Linux roots, restores standard input and deletes the folder.
 * Helpers build repositories and volume, file or disk points directly through the engine.
 * FakeMachine gives LinuxPlatform made-up block and mount files so that disk commands see a known
 * machine. Each test then checks exit codes, output text or the bytes written.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelsaNia.Cli;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Linux;
using Xunit;

namespace VelsaNia.Tests;

/// <summary>The repository, restore and disk commands of <c>velsania</c>, one test a command (related ones together).</summary>
[Collection("Cli")]
public sealed class CliRepositoryTests : IDisposable
{
    /// <summary>
    /// Shared with RepositoryTests so that repositories opened by the helpers and by the CLI, which
    /// reads VELSANIA_PASSPHRASE, use the same passphrase.
    /// </summary>
    private const string Passphrase = RepositoryTests.Passphrase;
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-clirepo-").FullName;
    /// <summary>
    /// Kept so that Dispose can put it back after a test replaces standard input with
    /// Console.SetIn.
    /// </summary>
    private readonly TextReader _input = Console.In;

    /// <summary>
    /// The constructor changes process-wide statics and an environment variable, which is why the
    /// class sits in the Cli collection: xUnit does not run tests of one collection in parallel.
    /// </summary>
    public CliRepositoryTests()
    {
        // Commands run here read and write their job and status files inside this test's folder.
        JobStore.PathOverride = At("data/jobs.json");
        RunStatus.PathOverride = At("data/status.json");
        // Child processes started by Piped inherit this variable, so it is the old passphrase
        // there too.
        Environment.SetEnvironmentVariable("VELSANIA_PASSPHRASE", Passphrase);
    }

    public void Dispose()
    {
        JobStore.PathOverride = RunStatus.PathOverride = null;
        Environment.SetEnvironmentVariable("VELSANIA_PASSPHRASE", null);
        // Set only by FakeMachine; cleared so that a later test sees the default roots.
        PlatformFactory.LinuxRoots = null;
        Console.SetIn(_input);
        Directory.Delete(_root, recursive: true);
    }

    private string At(string relative) => Path.Combine(_root, relative);

    /// <summary>
    /// Runs the command in this process and returns its exit code and captured output.
    /// </summary>
    private static (int Code, string Output) Velsania(params string[] args) => CliTests.Velsania(args);

    /// <summary>Runs <c>velsania</c> as its own process with <paramref name="input"/> on its standard input.</summary>
    private static (int Code, string Output) Piped(string input, params string[] args)
    {
        // Starts this process's own executable with velsania.dll from the test output folder as
        // the first argument, all three streams redirected.
        var start = new ProcessStartInfo(Environment.ProcessPath!, [Path.Combine(AppContext.BaseDirectory, "velsania.dll"), .. args])
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input ends the stream, so a prompt that reads past the given lines sees
        // end of input instead of waiting.
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to its end; reading
        // both one after the other could stall if the child filled the other pipe's buffer.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Error text is appended after all output, not interleaved with it.
        return (process.ExitCode, output + error.Result);
    }

    private string NewRepository(bool encrypted = true)
    {
        // Always the same path, so each test makes at most one repository.
        var path = At("repo");
        (encrypted ? BackupRepository.Create(path, Passphrase) : BackupRepository.CreateUnencrypted(path)).Dispose();
        return path;
    }

    /// <summary>One volume point, "volume-1", of random bytes; returns the bytes.</summary>
    private static byte[] VolumePoint(string repository)
    {
        // 3 << 20 is 3 MiB.
        var bytes = RandomNumberGenerator.GetBytes(3 << 20);
        using var opened = BackupRepository.Open(repository, Passphrase);
        // "volume-1" is the id RestoreJobRestoresTheVolumeOntoThePartitionItIsGiven names in its
        // request.
        var header = new SnapshotHeader { Id = "volume-1", Created = DateTimeOffset.UtcNow, VolumeName = "D:", FileSystem = "NTFS", VolumeBytes = bytes.Length };
        // ExtentMap.Full covers every byte, so all 3 MiB are backed up.
        new BackupOperation(opened).Run(new MemoryReader(bytes), ExtentMap.Full(bytes.Length), header, bytes.Length);
        return bytes;
    }

    /// <summary>A folder of two files backed up as a file point; returns the folder.</summary>
    private string FilePoint(string repository)
    {
        // Creating "source/sub" creates both folders; Parent yields "source".
        var source = Directory.CreateDirectory(At("source/sub")).Parent!.FullName;
        File.WriteAllBytes(Path.Combine(source, "big.bin"), RandomNumberGenerator.GetBytes(1 << 20));
        File.WriteAllText(Path.Combine(source, "sub/note.txt"), "hello");
        using var opened = BackupRepository.Open(repository, Passphrase);
        RepositoryTests.Backup(opened, source);
        return source;
    }

    /// <summary>
    /// A disk point of an 8 MiB GPT image whose one partition holds random bytes, backed up by
    /// LinuxPlatform reading the image file; returns the image.
    /// </summary>
    private byte[] DiskPoint(string repository)
    {
        // 8 << 20 is 8 MiB; the partition starts at 1 MiB and is 4 MiB long, ending at 5 MiB,
        // clear of the GPT's areas at both ends.
        const long size = 8 << 20;
        var partition = new PartitionInfo(1, 1 << 20, 4 << 20, PartitionRole.BasicData, PartitionTypes.BasicData.ToString(), Guid.NewGuid(), "data", false);
        var disk = new DiskInfo(0, "Source", "S1", StorageBusType.Virtual, size, 512, PartitionStyle.Gpt, Guid.NewGuid().ToString(), [partition], false) { Device = At("disk.img") };
        var image = new MemoryWriter(size);
        // The GPT is written into the in-memory image first, then the partition's range is filled
        // with random bytes.
        PartitionTableImage.Build(PartitionTable.FromDisk(disk), size).WriteTo(image);
        image.WriteExact(partition.Offset, RandomNumberGenerator.GetBytes((int)partition.Length));
        File.WriteAllBytes(disk.DevicePath, image.Data);
        using var opened = BackupRepository.Open(repository, Passphrase);
        new DiskBackupOperation(opened, new LinuxPlatform(At("none"), At("none"))).Run(disk, DateTimeOffset.Now);
        // The whole image is returned so callers can compare the partition's range, 1 MiB to 5
        // MiB.
        return image.Data;
    }

    /// <summary>
    /// Points the CLI's LinuxPlatform at a made-up machine: disk vtest (in no /dev) whose vtest1 is
    /// mounted as NTFS on the returned folder.
    /// </summary>
    private string FakeMachine()
    {
        var mount = Directory.CreateDirectory(At("mnt")).FullName;
        // Mirrors the sysfs layout of a disk and its partition under a folder of this test.
        Directory.CreateDirectory(At("block/vtest/vtest1"));
        // Sysfs sizes count 512-byte sectors: 16384 sectors is 8 MiB, and the partition at sector
        // 2048 for 8192 sectors lies at 1 MiB, 4 MiB long, the same shape as DiskPoint's image.
        File.WriteAllText(At("block/vtest/size"), "16384");
        File.WriteAllText(At("block/vtest/vtest1/start"), "2048");
        File.WriteAllText(At("block/vtest/vtest1/size"), "8192");
        // One line in /proc/mounts field order: device, mount point, type, options, dump and pass.
        File.WriteAllText(At("mounts"), $"/dev/vtest1 {mount} ntfs rw 0 0\n");
        PlatformFactory.LinuxRoots = (At("block"), At("mounts"));
        return mount;
    }

    /// <summary>
    /// Six groups of five uppercase letters or digits joined by hyphens; with no match the result
    /// is an empty string, which opens nothing.
    /// </summary>
    private static string RecoveryKey(string output) => Regex.Match(output, @"\b[0-9A-Z]{5}(-[0-9A-Z]{5}){5}\b").Value;

    [Fact]
    public void EncryptedInitAndRecoveryKeyShowKeysThatOpenTheRepository()
    {
        var repository = At("repo");

        var (code, output) = Velsania("init", repository);
        // Reissuing must replace the key that init printed, so the old one fails to open the
        // repository.
        var (reissued, again) = Velsania("recovery-key", repository);

        Assert.Equal((0, 0), (code, reissued));
        Assert.False(BackupRepository.IsUnencryptedAt(repository));
        Assert.Contains(Strings.CliRecoveryReplaced, again);
        BackupRepository.Open(repository, RecoveryKey(again)).Dispose();
        Assert.ThrowsAny<Exception>(() => BackupRepository.Open(repository, RecoveryKey(output)));
    }

    [Fact]
    public void BackupAndBackupFilesMeetLinuxsSnapshotRefusal()
    {
        var repository = NewRepository();
        var mount = FakeMachine();
        Directory.CreateDirectory(Path.Combine(mount, "docs"));

        // Both commands are expected to exit with 2 and say they did not back up.
        var volume = Velsania("backup", mount, repository);
        var files = Velsania("backup-files", Path.Combine(mount, "docs"), repository);

        Assert.Equal((2, 2), (volume.Code, files.Code));
        Assert.Contains("not back up", volume.Output);
        Assert.Contains("not back up", files.Output);
    }

    [Fact]
    public void RememberAndForgetFindNoSecretStoreOnLinux()
    {
        var repository = NewRepository();

        var remember = Velsania("remember", repository);
        var forget = Velsania("forget", repository);

        Assert.Equal((2, 2), (remember.Code, forget.Code));
        Assert.Contains(Strings.CliRememberNoStore, remember.Output);
        Assert.Contains(Strings.CliRememberNoStore, forget.Output);
    }

    [Fact]
    public void PruneDropsTheOlderPointAndCompactFreesItsBlocks()
    {
        var repository = NewRepository();
        var source = FilePoint(repository);
        // New random bytes give the second point, "files-2", blocks of its own, so pruning the
        // first leaves blocks that compact can free.
        File.WriteAllBytes(Path.Combine(source, "big.bin"), RandomNumberGenerator.GetBytes(1 << 20));
        using (var opened = BackupRepository.Open(repository, Passphrase))
            opened.SaveFileSnapshot(new FileBackupOperation(opened).Run(source, "files-2", "test").Snapshot);
        // Supplies the line "1" to any command in this process that reads standard input.
        Console.SetIn(new StringReader("1\n"));

        // Without --force prune only reports; with it the older point goes.
        var dryRun = Velsania("prune", repository, "--keep-last", "1");
        var prune = Velsania("prune", repository, "--keep-last", "1", "--force");
        var compact = Velsania("compact", repository, "--force");

        Assert.Equal((0, 0, 0), (dryRun.Code, prune.Code, compact.Code));
        Assert.Contains(Strings.CliPruneDryRun, dryRun.Output);
        using var pruned = BackupRepository.Open(repository, Passphrase);
        Assert.Equal("files-2", Assert.Single(pruned.ListFileSnapshots()).Id);
        Assert.DoesNotContain(Strings.CliCompactNothing, compact.Output);
        // A second compact finds nothing left to free.
        Assert.Contains(Strings.CliCompactNothing, Velsania("compact", repository).Output);
    }

    [Fact]
    public void PassphraseTakesTheNewOneFromThePromptNotTheEnvironment()
    {
        var repository = NewRepository();

        // The new passphrase is typed twice on the child's own standard input; the old one still
        // sits in the inherited environment.
        var (code, output) = Piped("a new passphrase\na new passphrase\n", "passphrase", repository);

        // On failure the output becomes the assertion message.
        Assert.True(code == 0, output);
        BackupRepository.Open(repository, "a new passphrase").Dispose();
        Assert.ThrowsAny<Exception>(() => BackupRepository.Open(repository, Passphrase));
    }

    [Fact]
    public void EncryptSealsAnUnencryptedRepositoryUnderThePassphraseTyped()
    {
        var repository = NewRepository(encrypted: false);
        FilePoint(repository);

        var (code, output) = Piped("typed passphrase\ntyped passphrase\n", "encrypt", repository);

        Assert.True(code == 0, output);
        Assert.False(BackupRepository.IsUnencryptedAt(repository));
        using var encrypted = BackupRepository.Open(repository, "typed passphrase");
        Assert.Single(encrypted.ListFileSnapshots());
    }

    [Fact]
    public void RescueKeyWritesAKeyFileListsItsEnvelopeAndRevokesIt()
    {
        var repository = NewRepository();
        var medium = Directory.CreateDirectory(At("medium")).FullName;

        // Issuing a rescue key writes a file onto the medium and adds one recovery envelope, whose
        // id is then listed and revoked.
        var issue = Velsania("rescue-key", repository, medium);
        string id;
        using (var opened = BackupRepository.Open(repository, Passphrase))
            id = Assert.Single(opened.Config.RecoveryEnvelopes).Id;
        var list = Velsania("rescue-key", "list", repository);
        var revoke = Velsania("rescue-key", "revoke", repository, id);

        Assert.Equal((0, 0, 0), (issue.Code, list.Code, revoke.Code));
        Assert.NotEmpty(Directory.GetFiles(medium));
        Assert.Contains(id, list.Output);
        Assert.Contains(Strings.CliRescueKeyListEmpty, Velsania("rescue-key", "list", repository).Output);
    }

    [Fact]
    public void VerifyVouchesForTheBackupInHealthAndFindsATamperedBlock()
    {
        var repository = NewRepository(encrypted: false);
        FilePoint(repository);

        // Health before any verify exits with 1, and after a verify with 0 and a healthy verdict.
        var before = Velsania("health", repository).Code;
        var verify = Velsania("verify", repository).Code;
        var (after, health) = Velsania("health", repository);
        // An unencrypted repository opens with an empty passphrase.
        using (var opened = BackupRepository.Open(repository, string.Empty))
        {
            // The largest block is chosen so that two bytes written at its middle land inside its
            // stored data in its pack file; verify then exits with 7.
            var (_, block) = opened.Blocks.MaxBy(pair => pair.Value.Length);
            using var pack = File.OpenHandle(opened.Layout.PackFile(block.PackNumber), FileMode.Open, FileAccess.ReadWrite);
            RandomAccess.Write(pack, new byte[] { 0x5A, 0xA5 }, block.Offset + block.Length / 2);
        }

        Assert.Equal((1, 0, 0), (before, verify, after));
        Assert.Contains(Strings.HealthVerdictText(HealthVerdict.Healthy), health);
        Assert.Equal(7, Velsania("verify", repository).Code);
    }

    [Fact]
    public void RestoreWritesTheVolumeImageAndKeepsAnExistingOne()
    {
        var repository = NewRepository();
        var bytes = VolumePoint(repository);
        var image = At("volume.img");

        var code = Velsania("restore", repository, "latest", image).Code;
        // Restoring onto an image that exists exits with 73 and leaves the first restore's bytes
        // in place.
        var again = Velsania("restore", repository, "latest", image).Code;

        Assert.Equal((0, 73), (code, again));
        Assert.Equal(bytes, File.ReadAllBytes(image));
    }

    [Fact]
    public void RestoreFilesListsThePointAndWritesItsFiles()
    {
        var repository = NewRepository();
        var source = FilePoint(repository);
        var target = At("restored");

        // Without a target the point's files are listed; with one they are written.
        var list = Velsania("restore-files", repository, "latest");
        var restore = Velsania("restore-files", repository, "latest", target).Code;

        Assert.Equal((0, 0), (list.Code, restore));
        Assert.Contains("note.txt", list.Output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "sub/note.txt")));
    }

    [Fact]
    public void RestoreJobRestoresTheVolumeOntoThePartitionItIsGiven()
    {
        var repository = NewRepository();
        var bytes = VolumePoint(repository);
        var target = At("partition.img");
        // The target is a zero-filled file as long as the volume.
        File.WriteAllBytes(target, new byte[bytes.Length]);
        var request = new RestoreRequest
        {
            Repository = repository, SnapshotId = "volume-1", Target = RestoreTarget.VolumeToPartition, VolumeId = target,
            Disk = new DiskInfo(0, "Target", "T1", StorageBusType.Virtual, bytes.Length, 512, PartitionStyle.Raw, "", [], false),
        };

        // The request goes to restore-job as one JSON line on standard input.
        var (code, output) = Piped(JsonSerializer.Serialize(request, RestoreJobLines.Json) + "\n", "restore-job");

        Assert.True(code == 0, output);
        Assert.Contains(RestoreJobLines.Done, output);
        Assert.Equal(bytes, File.ReadAllBytes(target));
    }

    [Fact]
    public void BackupDiskFindsNoPartitionsOnADiskItCannotRead()
    {
        var repository = NewRepository();
        FakeMachine();

        // Disk 0 is vtest, whose device lies in no /dev, so its partitions cannot be read and the
        // command exits with 65.
        var (code, output) = Velsania("backup-disk", "0", repository);

        Assert.Equal(65, code);
        Assert.Contains(Strings.ErrorDiskBackupNoPartitions("Disk 0"), output);
    }

    [Fact]
    public void RestoreDiskWritesTheDiskPointIntoAVhdx()
    {
        var repository = NewRepository();
        var disk = DiskPoint(repository);
        var vhdx = At("disk.vhdx");

        var (code, output) = Velsania("restore-disk", repository, "latest", vhdx);
        // qemu-img turns the VHDX back into raw bytes so that the partition's 4 MiB at 1 MiB can
        // be compared with the source image.
        RepositoryTests.Run("qemu-img", "convert", "-f", "vhdx", "-O", "raw", vhdx, vhdx + ".raw");

        Assert.True(code == 0, output);
        Assert.Contains("-disk0", Velsania("snapshots", repository).Output);
        Assert.Equal(disk.AsSpan(1 << 20, 4 << 20), File.ReadAllBytes(vhdx + ".raw").AsSpan(1 << 20, 4 << 20));
    }

    [Fact]
    public void PartitionRefusesADiskWithAMountedVolume()
    {
        var repository = NewRepository();
        DiskPoint(repository);
        var mount = FakeMachine();

        // Even with --force and --allow-fixed-disk the disk with a mounted volume is refused with
        // 77, naming the mount point.
        var (code, output) = Velsania("partition", repository, "latest", "0", "--force", "--allow-fixed-disk");

        Assert.Equal(77, code);
        Assert.Contains(mount, output);

        // A repository under the volume's mount point lies on that disk.
        var moved = Path.Combine(mount, "repo");
        Directory.Move(repository, moved);
        (code, output) = Velsania("partition", moved, "latest", "0", "--force", "--allow-fixed-disk");

        Assert.Equal(77, code);
        Assert.Contains(Strings.CliRestoreRefuseRepository("Disk 0"), output);
    }

    [Fact]
    public void BootTestNeedsHyperVWhichLinuxLacks()
    {
        var (code, output) = Velsania("boot-test", NewRepository());

        // Hyper-V is missing on Linux, so the command exits with 2 and names the operating system.
        Assert.Equal(2, code);
        Assert.Contains(Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString()), output);
    }
}
