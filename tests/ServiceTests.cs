/*
 * Runs the backup scheduler against a temporary job store holding one daily job and a command path
 * that does not exist, and calls the pipe host's request handler directly for ping, job-save and
 * job-remove. The scheduler test points the process-wide RunStatus.PathOverride at a temporary
 * file, and Dispose resets it before deleting the temporary root.
 */
using VelsaNia.Engine.Jobs;
using VelsaNia.Platform.Windows;
using VelsaNia.Service;
using Xunit;

namespace VelsaNia.Tests;

/// <summary>The run status override is process-wide, so these share the CLI tests' collection.</summary>
[Collection("Cli")]
public sealed class ServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-service-").FullName;

    public void Dispose()
    {
        // This is reset first so later tests in the collection read the default status location
        // and not this deleted file.
        RunStatus.PathOverride = null;
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task SchedulerLogsItsStartAndHoldsADuePlanInItsQuietWindow()
    {
        RunStatus.PathOverride = Path.Combine(_root, "status.json");
        var jobs = new JobStore(Path.Combine(_root, "jobs.json"));
        // The job was created two days ago with a daily 01:00 schedule, so a run is due when the
        // scheduler starts.
        jobs.Save(new BackupJob
        {
            Id = "j1", Name = "Nightly", Schedule = Schedule.EveryDay(new TimeOnly(1, 0)), Created = DateTime.Now.AddDays(-2),
        });
        var logPath = Path.Combine(_root, "service.log");
        // Started as Program.cs starts it, with a command that is not there: nothing may run.
        var scheduler = new BackupScheduler(new ServiceLog(logPath), jobs, Path.Combine(_root, "velsania"));

        await scheduler.StartAsync(CancellationToken.None);
        // The loop polls at most 100 times with 100 ms delays, about ten seconds, until the log
        // names the job. If the log never does, the assertions below fail.
        for (int i = 0; i < 100 && !(File.Exists(logPath) && File.ReadAllText(logPath).Contains("Nightly")); i++)
            await Task.Delay(100);
        await scheduler.StopAsync(CancellationToken.None);

        var log = File.ReadAllLines(logPath);
        Assert.Contains(log, line => line.Contains(jobs.Path));
        Assert.Contains(log, line => line.Contains("Nightly"));
        // Instead of running the job, the scheduler is expected to have recorded a quiet window
        // reaching more than nine minutes ahead.
        Assert.True(RunStatus.Read().QuietUntil > DateTime.Now.AddMinutes(9));
    }

    [Fact]
    public async Task PipeHostAnswersPingAndSavesAndRemovesAPlan()
    {
        var jobs = new JobStore(Path.Combine(_root, "jobs.json"));
#pragma warning disable CA1416 // the request handling itself is plain .NET
        var host = new PipeHost(new ServiceLog(Path.Combine(_root, "service.log")), "velsania", jobs,
            new MachineSecretStore(Path.Combine(_root, "keys")));
        Task<ServiceResponse> Ask(ServiceRequest request) =>
            host.VyriditAsync(request, "test", _ => Task.CompletedTask, CancellationToken.None);

        Assert.True((await Ask(new ServiceRequest { Op = "ping" })).Ok);
        Assert.True((await Ask(new ServiceRequest { Op = "job-save", Job = new BackupJob { Id = "j1", Name = "Nightly" } })).Ok);
        Assert.Equal("Nightly", jobs.Find("j1")?.Name);
        var removed = await Ask(new ServiceRequest { Op = "job-remove", JobId = "j1" });
#pragma warning restore CA1416
        // Has is expected to be true because the removed job existed.
        Assert.True(removed.Ok && removed.Has == true);
        Assert.Empty(jobs.Read());
    }
}
