using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Jobs;

/// <summary>
/// What the run is doing right now: <c>running</c>, <c>ok</c>, <c>failed</c> or <c>no backup slot</c>,
/// with its progress, any pause of automatic runs and what to do after the backup.
/// </summary>
public sealed record RunStatus
{
    /// <summary>
    /// Written as the member's name through the converter in Options. Renaming a RunState member
    /// therefore changes the file format, and older files then fail to parse and read as an empty
    /// record.
    /// </summary>
    [JsonPropertyName("state")]
    public RunState State { get; init; }

    /// <summary>When this state began — start, or the moment the run ended. Local time as the machine wrote it.</summary>
    [JsonPropertyName("when")]
    public DateTime? When { get; init; }

    /// <summary>Job that wrote this, by its title.</summary>
    [JsonPropertyName("job")]
    public string? Job { get; init; }

    /// <summary>The job's stable id. Absent when the run was not started for a particular job.</summary>
    [JsonPropertyName("jobId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? JobId { get; init; }

    /// <summary>What it is doing — the first folder for a backup or forget, the first repository for a check or prune.</summary>
    [JsonPropertyName("what")]
    public string? What { get; init; }

    /// <summary>The repository this run works against.</summary>
    [JsonPropertyName("repository")]
    public string? Repository { get; init; }

    /// <summary>Message describing how the run ended.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>Scheduler will not start an automatic run before this.</summary>
    [JsonPropertyName("pausedUntil")]
    public DateTime? PausedUntil { get; init; }

    /// <summary>
    /// Automatic runs stop until the user signs in again; <see cref="SignedIn" /> lifts it.
    /// </summary>
    [JsonPropertyName("pausedUntilSignIn")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PausedUntilSignIn { get; init; }

    /// <summary>
    /// No automatic backup begins before this.
    /// </summary>
    [JsonPropertyName("quietUntil")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? QuietUntil { get; init; }

    /// <summary>
    /// What the machine should do once the backup behind this run has finished; null when nothing was chosen.
    /// </summary>
    [JsonPropertyName("afterBackup")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AfterBackupAction? AfterBackup { get; init; }

    /// <summary>
    /// Process id recorded with the after-backup choice.
    /// </summary>
    [JsonPropertyName("afterBackupPid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AfterBackupPid { get; init; }

    /// <summary>
    /// When the after-backup action was carried out.
    /// </summary>
    [JsonPropertyName("afterBackupAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? AfterBackupAt { get; init; }

    /// <summary>
    /// Process id of the run while <see cref="State" /> is <c>running</c>, null once it
    /// has ended. Kept so a run whose record was never cleared — a crash, power off — is
    /// seen as ended instead of running forever.
    /// </summary>
    [JsonPropertyName("pid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Pid { get; init; }

    /// <summary>What the run is doing at this moment — scanning, uploading or pruning. Null once it has ended.</summary>
    [JsonPropertyName("stage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RunStage? Stage { get; init; }

    /// <summary>Done of the current stage, 0 to 100.</summary>
    [JsonPropertyName("percent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Percent { get; init; }

    /// <summary>Bytes of source files measured so far — what the run is getting through.</summary>
    [JsonPropertyName("read")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BytesRead { get; init; }

    /// <summary>Bytes actually written to the repository.</summary>
    [JsonPropertyName("written")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BytesWritten { get; init; }

    /// <summary>
    /// Estimated seconds until it ends, whole — a second either way is not worth decimal
    /// places that change every sample. Null while no estimate is known.
    /// </summary>
    [JsonPropertyName("remaining")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RemainingSeconds { get; init; }

    /// <summary>Part being processed, 1-based, out of <see cref="Parts" />.</summary>
    [JsonPropertyName("part")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Part { get; init; }

    /// <summary>How many parts the run has.</summary>
    [JsonPropertyName("parts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Parts { get; init; }

    /// <summary>
    /// Last time the progress above moved. A run that has not moved because it died is
    /// indistinguishable from one grinding through a terabyte at ten megabytes per second, so this
    /// is the one thing that tells the user to wait and when to give up.
    /// </summary>
    [JsonPropertyName("moved")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Moved { get; init; }

    /// <summary>
    /// How long a run may go without moving before VelsaNia says it has: a pass over several directories
    /// can sit on one folder for minutes while it hashes a large file, so this has to be well past
    /// any quiet spell a working run produces.
    /// </summary>
    public static readonly TimeSpan StalledAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// When a run has gone quiet for <see cref="StalledAfter" />, says since when; null while it
    /// is still moving or not running.
    /// </summary>
    public DateTime? StalledSince(DateTime now)
    {
        // Falls back to When when no progress was ever recorded, so a run that never reports still
        // counts as stalled. For example, started at 09:00 with Moved null: at 09:10 this returns
        // 09:00, and at 09:09:59 it returns null.
        if (State != RunState.Running || (Moved ?? When) is not { } since || now - since < StalledAfter)
            return null;
        // The result is the last movement, not now, so it tells the user how long the run has been
        // quiet.
        return since;
    }

    /// <summary>Whether automatic runs are paused until sign-in or <see cref="PausedUntil" /> is still ahead of <paramref name="now" />.</summary>
    public bool IsPaused(DateTime now)
        => PausedUntilSignIn == true || (PausedUntil is { } until && until > now);

    /// <summary>
    /// When the quiet window still blocks an automatic backup, or null once it has passed or was
    /// never set. A pause wins — <see cref="IsPaused" /> already says why nothing starts.
    /// </summary>
    public DateTime? QuietEnds(DateTime now)
        => QuietUntil is { } until && until > now && !IsPaused(now) ? until : null;

    /// <summary>What the status icon should show for it.</summary>
    public TrayState Tray(DateTime now) => State switch
    {
        RunState.Running => StalledSince(now) is null ? TrayState.Running : TrayState.Stalled,
        _ when IsPaused(now) => TrayState.Paused,
        RunState.Ok => TrayState.Ok,
        RunState.Failed or RunState.Cancelled => TrayState.Failed,
        _ => TrayState.Idle,
    };

    /// <summary>
    /// Where the status file lives: under the common application data folder, shared by the
    /// writer and every user who reads it.
    /// </summary>
    public static string Path => PathOverride ?? System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelsaNia", "status.json");

    /// <summary>Overrides <see cref="Path" />, for tests.</summary>
    public static string? PathOverride { get; set; }

    public static RunStatus Read()
    {
        try
        {
            string path = Path;
            // A missing file means nothing was recorded, which is an empty record in the default
            // state.
            if (!File.Exists(path)) return new RunStatus();

            // A file holding JSON null deserializes to null and is replaced by an empty record.
            // The liveness check runs here so that every reader sees a dead run as failed.
            return (JsonSerializer.Deserialize<RunStatus>(File.ReadAllText(path), Options) ?? new RunStatus())
                .Checked(AliveCheck);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // An unreadable or malformed file, including one caught mid-write, reads as an empty
            // record instead of throwing. Pause, SetQuiet and the others then write from that
            // empty record, so fields held only in the old file are not carried forward.
            return new RunStatus();
        }
    }

    /// <summary>
    /// The liveness probe used by <see cref="Read" />; tests substitute it.
    /// </summary>
    internal static Func<int, bool> AliveCheck { get; set; } = ProcessAlive;

    /// <summary>
    /// A record that says <c>running</c> while its process is gone reads as a failed run, so it
    /// does not look as if it were going forever.
    /// </summary>
    public RunStatus Checked(Func<int, bool> alive)
    {
        // Only a running record that carries a pid is probed. A running record without a pid is
        // returned as it stands. The correction is not written back, so every Read repeats the
        // probe.
        if (State != RunState.Running || Pid is not { } pid || alive(pid)) return this;

        // The progress fields are cleared, and When becomes the last movement, which is nearer to
        // when the process died than the start is. Pause, quiet window and after-backup fields
        // carry over unchanged.
        return Idle() with
        {
            State = RunState.Failed,
            When = Moved ?? When,
            Message = VelsaNia.Engine.Resources.Strings.RunStatusVanished,
        };
    }

    // The names a running VelsaNia process may carry; "MasterOfBackups" is an older name of the
    // executable, so a run begun by an older build still reads as alive.
    private static readonly HashSet<string> Names =
        new(StringComparer.OrdinalIgnoreCase) { "velsania", "MasterOfBackups" };

    /// <summary>
    /// Reads the process name, not just the pid: Windows recycles pids, and one recycled by anything
    /// else must not keep a run looking alive.
    /// </summary>
    public static bool ProcessAlive(int pid) => ProcessAlive(pid, Names);

    /// <summary>
    /// Takes the names as a parameter so tests can supply their own set. The set's comparer decides
    /// case sensitivity.
    /// </summary>
    internal static bool ProcessAlive(int pid, IReadOnlySet<string> names)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            // ProcessName has no extension, so it is compared against bare names.
            return names.Contains(process.ProcessName);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // A process whose name cannot be read, for example because access is denied, also
            // counts as not alive.
            return false; // already gone
        }
    }

    /// <summary>Clears everything that describes a run in progress.</summary>
    private RunStatus Idle() => this with
    {
        Pid = null,
        Stage = null,
        Percent = null,
        BytesRead = null,
        BytesWritten = null,
        RemainingSeconds = null,
        Part = null,
        Parts = null,
        Moved = null,
    };

    /// <summary>Carries the run's current progress, marking it as moved at <paramref name="now" />.</summary>
    public RunStatus WithProgress(RunProgress.Snapshot progress, DateTime now) => this with
    {
        Stage = progress.Stage,
        Percent = Math.Round(Math.Clamp(progress.Percent, 0d, 100d), 1),
        BytesRead = progress.BytesRead,
        BytesWritten = progress.BytesWritten,
        RemainingSeconds = progress.Remaining is { } remaining ? Math.Round(remaining.TotalSeconds) : null,
        Part = progress.Part,
        Parts = progress.Parts,
        Moved = now,
    };

    /// <summary>Writes the record; returns whether it was written.</summary>
    public bool Write()
    {
        try
        {
            string directory = System.IO.Path.GetDirectoryName(Path)!;
            // Checked before anything is created, so rights are widened only by the write that
            // creates the file, not by every later write.
            bool created = !File.Exists(Path);
            Directory.CreateDirectory(directory);
            // Replaces the whole file each time. A concurrent Read may see partial JSON, which it
            // turns into an empty record.
            File.WriteAllText(Path, JsonSerializer.Serialize(this, Options));
            // Runs after the write because the rule is set on the file itself, which must exist by
            // then.
            if (created) PustitVsechny();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Failure is reported only through the return value. Started, Finished and the other
            // setters discard it.
            return false;
        }
    }

    // Enums are written as their names.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Opens a newly created status file to the local users, so every reader can follow it and
    /// not only the one who wrote it.
    /// </summary>
    private static void PustitVsechny()
    {
        // File access rules are set only on Windows. Elsewhere the file keeps the permissions it
        // was created with.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            FileInfo info = new(Path);
            var acl = info.GetAccessControl();
            // Uses the well-known Users SID instead of an account name, so it resolves on any
            // Windows language. Modify lets other local users write the file too, not only read
            // it. AddAccessRule merges with the rules the file already has.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            // Fails when the writer lacks the right to change the file's rules. The catch below
            // leaves the file as written.
            info.SetAccessControl(acl);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
            or System.Security.Principal.IdentityNotMappedException or PlatformNotSupportedException or InvalidOperationException)
        {
            // A file whose rights cannot change is still a status file for its writer.
        }
    }

    /// <summary>A run began.</summary>
    public static void Started(string job, string what, string? repository = null, string? jobId = null)
        => (Read().Idle() with
        {
            State = RunState.Running,
            When = DateTime.Now,
            Pid = Environment.ProcessId,
            Moved = DateTime.Now,
            Job = job,
            JobId = jobId,
            What = what,
            Repository = repository,
            Message = null,
        }).Write();

    /// <summary>A run ended. <paramref name="state" /> is <see cref="RunState.Ok" />, <see cref="RunState.Failed" /> or <see cref="RunState.Cancelled" />.</summary>
    public static void Finished(RunState state, string job, string what, string message)
    {
        // A pause or the quiet window survive a run; the rest describes the run, so it goes.
        _ = (Read().Idle() with { State = state, When = DateTime.Now, Job = job, What = what, Message = message }).Write();
    }

    /// <summary>
    /// Pauses automatic runs (<paramref name="until" /> = null means until manually resumed).
    /// The current state stays visible until it changes.
    /// </summary>
    /// <remarks>
    /// Reads and replaces instead of constructing, so the record's other fields survive the
    /// change. Setting a deadline also lifts a pause-until-sign-in.
    /// </remarks>
    public static void Pause(DateTime? until)
        => (Read() with { PausedUntil = until ?? DateTime.MaxValue, PausedUntilSignIn = null }).Write();

    /// <summary>
    /// Pauses automatic runs until the user signs in again. Only <see cref="SignedIn" /> can lift
    /// the pause, so the scheduler holds across a reboot until then.
    /// </summary>
    public static void PauseUntilSignIn()
        => (Read() with { PausedUntil = null, PausedUntilSignIn = true }).Write();

    /// <summary>
    /// Sets when automatic backups may next begin.
    /// </summary>
    public static void SetQuiet(DateTime until) => (Read() with { QuietUntil = until }).Write();

    /// <summary>
    /// Lifts a pause-by-sign-in; returns whether there was one to lift and it was written.
    /// </summary>
    public static bool SignedIn()
    {
        // Only an explicit true counts. A null or false flag returns false without writing.
        if (Read() is not { PausedUntilSignIn: true } status) return false;

        // Only the sign-in flag is cleared. PausedUntil is kept as read; PauseUntilSignIn and
        // Pause each clear the other's field, so normally only one of them is set.
        return (status with { PausedUntilSignIn = null }).Write();
    }

    /// <summary>
    /// Records or withdraws the after-backup choice in the run record.
    /// </summary>
    public static void SetAfterBackup(AfterBackupAction? what, int? pid)
    {
        // The pid goes when the choice does.
        _ = (Read() with
        {
            AfterBackup = what,
            AfterBackupPid = what is null ? null : pid,
            AfterBackupAt = null,
        }).Write();
    }

}
