using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Jobs;

/// <summary>
/// A declared, scheduled backup: what to save, where to, and how often to run.
/// </summary>
public sealed record BackupJob
{
    /// <summary>Unique identifier of the job.</summary>
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;

    /// <summary>Display name.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;

    /// <summary>Odkud se záloha bere.</summary>
    [JsonPropertyName("source")] public JobSource Source { get; init; }

    /// <summary>
    /// The folder for a folder job; the disk number for Disk jobs. For disks the number is NOT identity —
    /// after a reboot another disk gets it — so jobs that carry <see cref="Disk"/> are looked up by it
    /// instead (<see cref="JobDisk.Find"/>).
    /// </summary>
    [JsonPropertyName("what")] public string What { get; init; } = string.Empty;

    /// <summary>
    /// Další složky úlohy; prázdné znamená jen <see cref="What"/>.
    /// </summary>
    [JsonPropertyName("folders")] public IReadOnlyList<string> Folders { get; init; } = [];

    /// <summary>Všechny složky — bez opakování; úloha beze složek starého tvaru je jedna sama.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> AllFolders
        => Source == JobSource.Folder
            ? Folders.Count > 0
                ? [.. Folders.Distinct(StringComparer.OrdinalIgnoreCase)]
                : string.IsNullOrWhiteSpace(What)
                    ? Array.Empty<string>()
                    : [What]
            : Array.Empty<string>();

    /// <summary>Co se zálohuje pro člověka: složka <see cref="What"/> (s počtem dalších složek),
    /// disk svým názvem.</summary>
    [JsonIgnore]
    public string WhatText
        => Source == JobSource.Folder
            ? AllFolders.Count > 1
                ? Resources.Strings.JobFolders(AllFolders[0], AllFolders.Count - 1)
                : What
            : Source == JobSource.Disk && int.TryParse(What, out int cisloDisku)
                ? Resources.Strings.GuiJobsDiskName(cisloDisku)
                : What;

    /// <summary>
    /// Který skutečný disk se má zálohovat, když <see cref="What"/> je číslo disku: po restartu tam
    /// může být index jiný. Úlohy z doby před tím ho nemají — tam platí číslo jako dřív.
    /// </summary>
    [JsonPropertyName("disk")] public JobDisk? Disk { get; init; }

    /// <summary>Path to the repository this job feeds.</summary>
    [JsonPropertyName("repository")] public string Repository { get; init; } = string.Empty;

    /// <summary>
    /// Run times come from this schedule; a Manual kind never makes the job overdue, because
    /// Odkdy returns null for it.
    /// </summary>
    [JsonPropertyName("schedule")] public Schedule Schedule { get; init; } = new();

    /// <summary>Snapshots kept: the N most recent.</summary>
    [JsonPropertyName("keepLast")] public int? KeepLast { get; init; }

    /// <summary>Snapshots kept: those newer than N days; OR with <see cref="KeepLast"/> — one of them beats.</summary>
    [JsonPropertyName("keepDays")] public int? KeepDays { get; init; }

    /// <summary>Read the new data back after writing. Unset means yes (see <see cref="VerifyAfter"/>).</summary>
    [JsonPropertyName("verify")] public bool? Verify { get; init; }

    /// <summary>Whether this backup verifies after itself; defaults to <c>true</c>.</summary>
    [JsonIgnore] public bool VerifyAfter => Verify ?? true;

    /// <summary>Whether this backup cleans the repository after itself — a keep rule was given.</summary>
    [JsonIgnore] public bool Cleans => KeepLast > 0 || KeepDays > 0;

    /// <summary>Paused: the record stays, but no run is due.</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; init; } = true;

    /// <summary>When it last started.</summary>
    [JsonPropertyName("lastRun")] public DateTime? LastRun { get; init; }

    /// <summary>
    /// When the last run did not finish — it was killed. Written only when set: most files
    /// have no interrupted run at all.
    /// </summary>
    [JsonPropertyName("interrupted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Interrupted { get; init; }

    /// <summary>
    /// The baseline for an overdue check before the first run, so a job created today is not
    /// counted as overdue from an earlier slot.
    /// </summary>
    [JsonPropertyName("created")] public DateTime? Created { get; init; }

    /// <summary>
    /// The instant the job next wants to run, counted from its last run when that lies ahead of now.
    /// Null when disabled or when the schedule holds none.
    /// </summary>
    public DateTime? NextRun(DateTime now)
        => !Enabled ? null : Schedule.NextAfter(LastRun is { } ran && ran > now ? ran : now);

    /// <summary>Whether a run fell due since the last run (or since creation) and is still outstanding.</summary>
    public bool IsOverdue(DateTime now)
    {
        // Null when disabled, manual, or neither run nor creation time is known; such a job is
        // never overdue.
        var odkdy = Odkdy();
        // Only the first slot after the baseline matters: ten missed slots still count as one
        // overdue run.
        return odkdy is { } od && Schedule.NextAfter(od) is { } primo && primo <= now;
    }

    /// <summary>When an overdue job wants to start (odkdy for a job not yet run is the creation
    /// time, so a fresh job does not fire at once). Null when not overdue. Missed runs are not run
    /// back-to-back — one catch-up, at the end of Quiet hours.</summary>
    public DateTime? CatchUpAt(DateTime now, DateTime? quietEnds)
        => IsOverdue(now) ? quietEnds ?? now : null;

    /// <summary>How overdue it is right now: 0 when it is not.</summary>
    public TimeSpan Overdue(DateTime now)
        => IsOverdue(now) && Schedule.NextAfter(Odkdy().Value) is { } primo ? now - primo : TimeSpan.Zero;

    /// <summary>
    /// LastRun wins over Created, so after any run the creation time no longer affects scheduling.
    /// </summary>
    private DateTime? Odkdy()
        => !Enabled || Schedule.Kind == ScheduleKind.Manual ? null : LastRun ?? Created;
}
