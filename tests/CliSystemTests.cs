/*
 * Runs the velsania command line in process against a made-up Linux machine built under a temp
 * folder, and against a local Python server that hands out the rescue image. The machine is a
 * sysfs tree and mounts file whose only disk leads to a freshly formatted NTFS image. Each test
 * builds only what its commands read, calls Velsania from CliTests, and checks exit codes and
 * printed text. Job store, status file, platform roots and the rescue URL variable are
 * process-wide, so the constructor redirects the first two and Dispose resets all of them and
 * stops the server.
 */
using System.Diagnostics;
using VelsaNia.Cli;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using Xunit;
using static VelsaNia.Tests.CliTests;

namespace VelsaNia.Tests;

/// <summary>
/// The CLI's looking-around, rescue, job, service and setup commands through Program.Main, on a
/// made-up sysfs tree, an mkntfs image and the stand-in rescue image server.
/// </summary>
[Collection("Cli")]
public sealed class CliSystemTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp root, and Dispose removes it with every image, repository and
    /// data file under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-clisys-").FullName;
    private Process? _server;

    public CliSystemTests()
    {
        // Redirects the job store and run status into the temp root before any command runs, so no
        // test reads or writes the real files.
        JobStore.PathOverride = Path.Combine(_root, "data", JobStore.FileName);
        RunStatus.PathOverride = Path.Combine(_root, "data", "status.json");
    }

    public void Dispose()
    {
        // Only tests that called ServeRescueImage have a server; it is killed and waited for so
        // the process is gone before the next test starts.
        if (_server is { } server)
        {
            server.Kill();
            server.WaitForExit();
            server.Dispose();
        }
        // These settings are static and shared by every test in the Cli collection, so leaving
        // them set would point later tests at this test's deleted folders or stopped server.
        Environment.SetEnvironmentVariable(RescueImageStore.UrlVariable, null);
        PlatformFactory.LinuxRoots = null;
        JobStore.PathOverride = null;
        RunStatus.PathOverride = null;
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The CLI keeps the downloaded rescue image here, under the same data folder the overrides
    /// point at, so tests can check it by path.
    /// </summary>
    private string Rescue => Path.Combine(_root, "data", "rescue", "velsania-rescue-stub.iso");

    /// <summary>Starts stubs/RescueImageServer on a free port and points VELSANIA_RESCUE_URL at it.</summary>
    private void ServeRescueImage()
    {
        // Goes four levels up from the test binary folder to reach the server script.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/RescueImageServer/serve.py"));
        // Port 0 lets the system pick a free port; standard output is redirected because the
        // server prints its setting there.
        _server = Process.Start(new ProcessStartInfo("python3", [script, "--port", "0"]) { RedirectStandardOutput = true })!;
        // The first line is NAME=value; splitting at the first '=' only keeps any '=' inside the
        // value intact.
        var setting = _server.StandardOutput.ReadLine()!.Split('=', 2);
        Environment.SetEnvironmentVariable(setting[0], setting[1]);
    }

    /// <summary>
    /// A /sys/block with one disk "vdx" and a mounts file mounting it as NTFS at /mnt/vdx and at /;
    /// the device path leads to a 16 MiB mkntfs image. /mnt/vdx does not exist, so the OS reports no use.
    /// </summary>
    private void MadeUpMachine()
    {
        var disk = Directory.CreateDirectory(Path.Combine(_root, "sys", "vdx")).FullName;
        Directory.CreateDirectory(Path.Combine(disk, "device"));
        // sysfs sizes count 512-byte sectors: 32768 × 512 is 16 MiB, the size of the image written
        // below.
        File.WriteAllText(Path.Combine(disk, "size"), "32768");
        File.WriteAllText(Path.Combine(disk, "device", "model"), "TestDisk");
        var image = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "img")).FullName, "vdx");
        File.WriteAllBytes(image, new byte[16 << 20]);
        RepositoryTests.Run("mkntfs", "-F", "-Q", "-q", image);
        // "/dev/.." followed by the absolute image path resolves to the image itself, so the
        // platform opens the file as the disk; the two lines for it give one volume with two mount
        // points.
        File.WriteAllText(Path.Combine(_root, "mounts"), $"/dev/..{image} /mnt/vdx ntfs rw 0 0\n/dev/..{image} / ntfs rw 0 0\nproc /proc proc rw 0 0\n");
        // Points the platform at the made-up tree; Dispose sets this back to null.
        PlatformFactory.LinuxRoots = (Path.Combine(_root, "sys"), Path.Combine(_root, "mounts"));
    }

    [Fact]
    public void LookingAroundReportsTheMachineItIsGiven()
    {
        MadeUpMachine();

        var volumes = Velsania("volumes");
        var disks = Velsania("disks");
        var diag = Velsania("diag");
        var info = Velsania("info");

        Assert.Equal(0, volumes.Code);
        // One eligible volume, counted once although mounted twice, with zero bytes in use because
        // /mnt/vdx does not exist.
        Assert.Contains(Strings.CliVolumesSummaryEligible(1, 1, Format.Size(0)), volumes.Output);
        Assert.Equal(0, disks.Code);
        Assert.Contains("Disk 0 - TestDisk", disks.Output);
        Assert.Contains(Strings.CliDisksSummary(1, 0, 0), disks.Output);
        Assert.Equal(0, diag.Code);
        Assert.Contains("name = /mnt/vdx, fs = ntfs", diag.Output);
        Assert.Equal(0, info.Code);
        Assert.Contains("Linux", info.Output);
    }

    [Fact]
    public void LinuxTakesNoSnapshotsButUsageReadsTheLiveNtfsVolume()
    {
        MadeUpMachine();

        // Snapshot refuses with exit 1 and scan fails with exit 2, while usage with --live reads
        // the NTFS image directly and its cross-check passes.
        var snapshot = Velsania("snapshot", "/");
        var scan = Velsania("scan", "/mnt/vdx");
        var usage = Velsania("usage", "/mnt/vdx", "--live");

        Assert.Equal(1, snapshot.Code);
        Assert.Contains(Strings.CliSnapshotNotSupported, snapshot.Output);
        Assert.Equal(2, scan.Code);
        Assert.Contains("volume snapshots are not implemented", scan.Output);
        Assert.Equal(0, usage.Code);
        Assert.Contains(Strings.CliUsageCrossCheckOk, usage.Output);
    }

    [Fact]
    public void RescueImageFetchesAndChecksTheStandInsImage()
    {
        ServeRescueImage();

        var info = Velsania("rescue-image", "--info");
        Assert.Equal(0, info.Code);
        // --info only reports and must not download the image.
        Assert.False(File.Exists(Rescue));

        var fetched = Velsania("rescue-image");
        Assert.Equal(0, fetched.Code);
        Assert.Contains(Strings.CliRescueImageDone(Rescue), fetched.Output);
        // The server's image is 1 << 20 bytes, 1 MiB.
        Assert.Equal(1 << 20, new FileInfo(Rescue).Length);
        // A second run finds the file and says so instead of downloading again.
        Assert.Contains(Strings.CliRescueImageAlreadyHere(Rescue), Velsania("rescue-image").Output);
    }

    [Fact]
    public void RescueMediaCopiesTheImageToAnIsoPathAndKeepsAnExistingOne()
    {
        ServeRescueImage();
        var iso = Path.Combine(_root, "rescue.iso");

        // The first run copies the image to the path; the second finds the ISO already there and
        // exits 77 without overwriting it.
        Assert.Equal(0, Velsania("rescue-media", iso).Code);
        Assert.Equal(File.ReadAllBytes(Rescue), File.ReadAllBytes(iso));
        Assert.Equal(77, Velsania("rescue-media", iso).Code);
    }

    [Fact]
    public void RescueMediumTestPutsTheKeyPartitionBehindTheImage()
    {
        // A 4 MiB GPT disk with one 2 MiB EFI partition starting at 1 MiB serves as the rescue
        // ISO.
        var image = new MemoryWriter(4 << 20);
        var efi = new PartitionInfo(1, 1 << 20, 2 << 20, PartitionRole.EfiSystem, PartitionTypes.EfiSystem.ToString(), Guid.NewGuid(), "EFI", false);
        PartitionTableImage.Build(new PartitionTable(PartitionStyle.Gpt, Guid.NewGuid().ToString(), 512, 4 << 20, [efi]), 4 << 20).WriteTo(image);
        var iso = Path.Combine(_root, "rescue.iso");
        File.WriteAllBytes(iso, image.Data);

        // The table read back from the stick image holds the EFI partition and then a data
        // partition at 4 MiB, right after the 4 MiB image.
        var (code, output) = Velsania("rescue-medium-test", iso, Path.Combine(_root, "stick.img"), "128");

        Assert.Equal(0, code);
        var table = PartitionTableReader.Read(new MemoryReader(File.ReadAllBytes(Path.Combine(_root, "stick.img"))), 512)!;
        Assert.Equal([PartitionRole.EfiSystem, PartitionRole.BasicData], table.Partitions.Select(p => p.Role));
        Assert.Equal(4 << 20, table.Partitions[1].Offset);
    }

    [Fact]
    public void JobAddListAndRemove()
    {
        var repository = Path.Combine(_root, "repo");
        var folder = Directory.CreateDirectory(Path.Combine(_root, "docs")).FullName;
        Assert.Equal(0, Velsania("init", repository, "--no-encryption").Code);

        Assert.Equal(0, Velsania("job", "add", "--what", folder, "--to", repository, "--daily", "21:00", "--name", "Docs").Code);
        // Read straight from the store, so the field checks do not depend on what job list prints.
        var job = new JobStore().Read().Single();
        var list = Velsania("job", "list");
        var removed = Velsania("job", "remove", "Docs");

        Assert.Equal(0, list.Code);
        Assert.Equal((JobSource.Folder, folder, ScheduleKind.Daily), (job.Source, job.What, job.Schedule.Kind));
        // The list line shows the name, two spaces and the id in parentheses.
        Assert.Contains("Docs  (" + job.Id + ")", list.Output);
        Assert.Equal(0, removed.Code);
        Assert.Empty(new JobStore().Read());
    }

    [Fact]
    public void RunDueDryRunLeavesTheDuePlanDueAndPrefetchesTheRescueImage()
    {
        ServeRescueImage();
        // Created two days ago with a daily 03:00 schedule, so the job is due whenever the test
        // runs.
        new JobStore().Save(new BackupJob
        {
            Id = "j1", Name = "System", Source = JobSource.Volume, What = "/", Repository = Path.Combine(_root, "repo"),
            Schedule = new Schedule { Kind = ScheduleKind.Daily, At = new TimeOnly(3, 0) }, Created = DateTime.Now.AddDays(-2),
        });

        var (code, output) = Velsania("run-due", "--dry-run");

        Assert.Equal(0, code);
        Assert.Contains(Strings.CliRunDueWouldRun, output);
        // The dry run records no run for the job, yet the rescue image is still downloaded.
        Assert.Null(new JobStore().Find("j1")!.LastRun);
        Assert.True(File.Exists(Rescue));
    }

    [Fact]
    public void WindowsOnlyCommandsRefuseOnLinux()
    {
        var refusal = Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString());

        // service goes straight to sc.exe, which Linux lacks: the catch-all reports that.
        var (code, output) = Velsania("service");
        Assert.Equal(1, code);
        Assert.Contains("sc.exe", output);
        // setup status refuses with exit 2 and a "✗ " prefix; share status with a UNC path exits
        // 64 with the share usage text.
        Assert.Equal((2, "✗ " + refusal), Trimmed(Velsania("setup", "status")));
        Assert.Equal((64, Strings.CliShareUsage.Trim()), Trimmed(Velsania("share", "status", @"\\nas\backup")));
    }

    /// <summary>
    /// Trims surrounding whitespace so output compares with the trimmed usage strings.
    /// </summary>
    private static (int, string) Trimmed((int Code, string Output) run) => (run.Code, run.Output.Trim());

    [Fact]
    public void CommandHelpPrintsThatCommandsUsage()
    {
        // Both --help and -h print that command's own usage and exit 0.
        Assert.Equal((0, Strings.CliJobUsage.Trim()), Trimmed(Velsania("job", "--help")));
        Assert.Equal((0, Strings.CliRescueMediaUsage.Trim()), Trimmed(Velsania("rescue-media", "-h")));
    }
}
