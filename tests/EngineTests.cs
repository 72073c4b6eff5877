/*
 * Writes a successful backup and then a failed one to the history, and checks that health takes
 * the later event as its verdict while history keeps both.
 */
using VelsaNia.Engine.Repository;
using Xunit;

namespace VelsaNia.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-test-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void HistoryWrittenByOneRunIsReadBackByHealth()
    {
        var layout = new RepositoryLayout(_root);
        RepositoryHistory.Record(layout, HistoryEventKind.Backup, HistoryOutcome.Succeeded, "C:", bytesProcessed: 42);
        // Recorded second, so health must report D: and the failure, not the earlier success.
        RepositoryHistory.RecordFailedBackup(layout, "D:", new IOException("gone"), TimeSpan.FromSeconds(3));

        var health = RepositoryHealth.Read(layout);

        Assert.Equal(HistoryOutcome.Failed, health.LastBackupOutcome);
        Assert.Equal("D:", health.LastBackupWhat);
        Assert.Equal(HealthVerdict.LastBackupFailed, health.Verdict);
        Assert.Equal(2, RepositoryHistory.Read(layout).Count);
    }
}
