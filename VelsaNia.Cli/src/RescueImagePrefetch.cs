using System.Globalization;
using VelsaNia.Engine.Jobs;

namespace VelsaNia.Cli;

/// <summary>
/// When run-due fetches the rescue image ahead of need: only for machines whose jobs back up a
/// whole disk or the system volume (those are restored from a rescue medium), and at most once a
/// day, whether the last try worked or not.
/// </summary>
internal static class RescueImagePrefetch
{
    /// <summary>How long after one try the next waits.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromDays(1);

    /// <summary>The file holding the last try, in the rescue cache beside the job file.</summary>
    private static string TriedFile => Path.Combine(Path.GetDirectoryName(JobStore.DefaultPath)!, "rescue", "last-try");

    /// <summary>When a fetch was last tried; null when never, or when that cannot be read.</summary>
    public static DateTimeOffset? LastTried()
    {
        try
        {
            return File.Exists(TriedFile)
                && DateTimeOffset.TryParse(File.ReadAllText(TriedFile).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var when)
                ? when
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Records a try at <paramref name="when"/>.</summary>
    public static void MarkTried(DateTimeOffset when)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TriedFile)!);
        File.WriteAllText(TriedFile, when.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whether to fetch now: not on a metered connection, not within <see cref="RetryAfter"/> of the
    /// last try, and only when an enabled job backs up a disk or the volume of
    /// <paramref name="systemDrive"/> (any volume when the system has no drive letter).
    /// </summary>
    public static bool ShouldFetch(IReadOnlyList<BackupJob> jobs, bool metered, DateTimeOffset? lastTried,
        DateTimeOffset now, string? systemDrive)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        if (metered || lastTried is { } tried && now - tried < RetryAfter)
            return false;

        return jobs.Any(job => job.Enabled && (job.Source == JobSource.Disk
            || job.Source == JobSource.Volume && (string.IsNullOrEmpty(systemDrive)
                || job.What.TrimEnd('\\', '/').Equals(systemDrive.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))));
    }
}
