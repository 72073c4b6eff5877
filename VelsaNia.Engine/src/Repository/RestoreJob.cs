namespace VelsaNia.Engine.Repository;

using VelsaNia.Engine.Errors;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

/// <summary>
/// Restore request: identification of the snapshot, what it restores and against what.
/// </summary>
public sealed record RestoreRequest
{
    /// <summary>Folder of the repository serving the snapshot.</summary>
    public string Repository { get; init; } = string.Empty;

    /// <summary>Identifier of the snapshot to restore.</summary>
    public string SnapshotId { get; init; } = string.Empty;

    /// <summary>What kind of backup is being restored and onto what.</summary>
    public RestoreTarget Target { get; init; }

    /// <summary>Target disk. Run requires it.</summary>
    public DiskInfo? Disk { get; init; }

    /// <summary>For VolumeToPartition, the identifier of the target volume as passed to IPlatform.OpenWriter; a trailing backslash is trimmed.</summary>
    public string? VolumeId { get; init; }

    /// <summary>Volume name shown in error messages instead of the device path. It has no effect on the restore.</summary>
    public string? VolumeName { get; init; }
}

/// <summary>
/// One piece of progress reported while a snapshot is being restored. Percent, BytesWritten,
/// BytesPerSecond and Remaining refer to the current part, not to the whole operation.
/// </summary>
/// <param name="Part">Index of the piece being restored, numbered from 1.</param>
/// <param name="Parts">Number of pieces the whole operation is restoring.</param>
/// <param name="Percent">Progress of the piece itself, 0-100.</param>
/// <param name="BytesWritten">Bytes of the piece written so far.</param>
/// <param name="BytesPerSecond">Speed in bytes per second. Zero at the start, when there is nothing to base it on.</param>
/// <param name="Remaining">How much still to go. TimeSpan.Zero when it cannot be told yet (the speed is zero).</param>
public sealed record RestoreJobProgress(int Part, int Parts, double Percent, long BytesWritten, double BytesPerSecond, TimeSpan Remaining);

/// <summary>
/// How a restore ended, when it ended well. A failure is an exception instead.
/// </summary>
/// <param name="Parts">How many parts were restored. One for a volume.</param>
/// <param name="BytesWritten">Bytes written to the target, summed over the parts.</param>
/// <param name="Elapsed">How long the restore took, end to end.</param>
/// <param name="Damaged">Places where the backup turned out damaged, or null if there were none.</param>
public sealed record RestoreJobResult(int Parts, long BytesWritten, TimeSpan Elapsed, IReadOnlyList<DamagedPart>? Damaged = null);

/// <summary>
/// Restore job shared by the command line and the graphical interface.
/// </summary>
public static class RestoreJob
{
    /// <summary>
    /// Restores a snapshot to target.
    /// </summary>
    /// <param name="platform">Access to the disks.</param>
    /// <param name="repository">Open repository.</param>
    /// <param name="request">Identification of the snapshot and target.</param>
    /// <param name="progress">Progress of the restore, per part.</param>
    /// <param name="token">The user's cancel.</param>
    /// <param name="ask">Decides what happens when the snapshot turns out to be damaged. Null means no question is asked.</param>
    public static RestoreJobResult Run(IPlatform platform, BackupRepository repository, RestoreRequest request,
        Action<RestoreJobProgress> progress, CancellationToken token, Func<DamageNotice, bool>? ask = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);

        // Run needs a disk for every target, even VolumeToPartition, which never reads it. A
        // request without Disk fails here before anything is opened.
        DiskInfo? disk = request.Disk ?? throw new ArgumentException("Missing target disk.", nameof(request));
        // With a null ask, the policy decides without asking. damage.Any later tells whether
        // anything was recorded, and the result carries null rather than an empty list when
        // nothing was.
        DamagePolicy damage = new(ask);

        if (request.Target == RestoreTarget.VolumeToPartition)
        {
            return VolumeToPartition(platform, repository, request, progress, damage, token);
        }

        // Planning comes first, before the target is opened: if the geometry does not fit, it overwrites nothing.
        DiskSnapshot plan = request.Target == RestoreTarget.VolumeToEmptyDisk
            ? VolumeOnEmptyDisk.Plan(VolumeHeader(repository, request.SnapshotId),
                SnapshotManifest.ReadDiskLayout(repository.Layout.SnapshotFile(request.SnapshotId)), disk)
            : repository.ListDiskSnapshots().FirstOrDefault(
                p => p.Id.Equals(request.SnapshotId, StringComparison.OrdinalIgnoreCase))
              ?? throw new IOException(Strings.CliRestoreNotFound(request.SnapshotId));

        using PlatformDiskTarget target = new(platform, disk, plan.Disk.ToPartitionTable());
        // The disk operation gets the same DamagePolicy as the volume path, so an ask callback is
        // consulted the same way for both targets.
        DiskRestoreResult result = new DiskRestoreOperation(repository).Run(plan, target, damage,
            stav => progress(new RestoreJobProgress(stav.PartIndex, stav.PartCount,
                stav.Part.Percent, stav.Part.BytesWritten, stav.Part.BytesPerSecond, stav.Part.Remaining)),
            token);

        // A damaged range whose partition number is not in the plan gets a null reader, so
        // DamageReport receives no data for it. Each reader shares target's read-back stream
        // without owning it, and target is disposed only when Run returns.
        IReadOnlyList<DamagedPart>? damaged = damage.Any
            ? DamageReport.Build(damage.Ranges,
                cislo => plan.Disk.Partitions.FirstOrDefault(p => p.Number == cislo) is { } p2
                    ? new PartitionReader(target.OpenReadBack(), p2.Offset, p2.Length, ownsDisk: false)
                    : null)
            : null;
        // Parts counts the parts the operation restored. It is taken from the result, not from the
        // plan.
        return new RestoreJobResult(result.Parts.Count, result.BytesWritten, result.Elapsed, damaged);
    }

    // Restoring to a partition: the target volume is a drive letter on Windows and a path such as /dev/sdb1 on Linux,
    // written directly through the platform.
    private static RestoreJobResult VolumeToPartition(IPlatform platform, BackupRepository repository,
        RestoreRequest request,
        Action<RestoreJobProgress> progress, DamagePolicy damage, CancellationToken token)
    {
        // The manifest is loaded before the writer is opened, so a missing or broken snapshot
        // fails without touching the target volume.
        SnapshotManifest manifest = SnapshotManifest.Load(repository.Layout.SnapshotFile(request.SnapshotId));
        // The trim turns "E:\" into "E:", so the same string is passed to OpenWriter and
        // OpenReader and searched for in error messages.
        string volume = (request.VolumeId ?? throw new ArgumentException("Missing target volume.", nameof(request))).TrimEnd('\\');
        IRandomAccessWriter writer;
        try
        {
            writer = platform.OpenWriter(volume);
        }
        catch (IOException ex) when (request.VolumeName is { } name && ex.Message.Contains(volume, StringComparison.OrdinalIgnoreCase))
        {
            // The message should name what the user chose, not the device path.
            throw new IOException(ex.Message.Replace(volume, name, StringComparison.OrdinalIgnoreCase), ex);
        }
        RestoreResult result;
        using (writer)
        {
            // The volume path always reports part 1 of 1, matching RestoreJobResult, which always
            // has one part for a volume.
            result = new RestoreOperation(repository).Run(manifest, writer, damage,
                i => progress(new RestoreJobProgress(1, 1, i.Percent, i.BytesWritten, i.BytesPerSecond, i.Remaining)), token);
        }
        // Damage is reported only after the writer is disposed. Each damaged range reopens the
        // volume for reading, which lets the report read back what was actually written.
        IReadOnlyList<DamagedPart>? damaged = damage.Any ? DamageReport.Build(damage.Ranges, _ => platform.OpenReader(volume)) : null;
        return new RestoreJobResult(1, result.BytesWritten, result.Elapsed, damaged);
    }

    /// <summary>
    /// Context of the errors Run can return, from the request and the repository path.
    /// </summary>
    /// <description>
    /// It takes Target from the volume name when restoring into a partition, otherwise from
    /// the display name of the disk.
    /// </description>
    /// <param name="request">The same request that was passed to Run. Only the disk, the volume and the repository are read.</param>
    public static ErrorContext Context(RestoreRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Target prefers the volume name only when restoring into a partition. For other targets,
        // or with no VolumeName, it falls back to the disk's display name, and it is null when
        // neither exists. TargetPaths drops null entries, so it holds zero, one or two paths.
        return new ErrorContext
        {
            Storage = request.Repository,
            Target = (request.Target == RestoreTarget.VolumeToPartition ? request.VolumeName : null)
                ?? request.Disk?.DisplayName,
            StoragePaths = [request.Repository],
            TargetPaths = [.. (new[] { request.Disk?.DevicePath, request.VolumeId }).OfType<string>()],
        };
    }

    // The volume header from the repository's catalog.
    private static SnapshotHeader VolumeHeader(BackupRepository repository, string snapshotId)
        => repository.ListSnapshots().FirstOrDefault(
               p => p.Id.Equals(snapshotId, StringComparison.OrdinalIgnoreCase))
           ?? throw new IOException(Strings.CliRestoreNotFound(snapshotId));
}

/// <summary>
/// Lines exchanged between a process running the restore and the window driving it.
/// </summary>
public static class RestoreJobLines
{
    /// <summary>
    /// Line printed before the process waits for its caller's answer to a damage question.
    /// </summary>
    public const string Waiting = "@waiting";

    /// <summary>
    /// Line printed, as its own, before the first progress line: the operation is underway.
    /// </summary>
    public const string Started = "@started";

    /// <summary>Prefix of a line carrying RestoreJobProgress as JSON.</summary>
    public const string Progress = "@progress ";

    /// <summary>Prefix of a line carrying RestoreJobResult as JSON.</summary>
    public const string Done = "@done ";

    /// <summary>Prefix of a line carrying RestoreJobProgress as JSON, for a part that ended stopped by the user.</summary>
    public const string Stopped = "@stopped ";

    /// <summary>Prefix of a line carrying the message of a failed restore.</summary>
    public const string Failed = "@error ";

    /// <summary>Prefix of a line carrying DamageNotice as JSON.</summary>
    public const string Damaged = "@damaged ";

    /// <summary>Answer that continues the restore.</summary>
    public const string ContinueWord = "continue";

    /// <summary>Answer that stops the restore.</summary>
    public const string StopWord = "stop";

    /// <summary>Compact JSON: one object per line.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}

/// <summary>
/// Progress of restoring one volume snapshot, reported through the callback.
/// </summary>
/// <param name="BytesWritten">Bytes written to the target so far.</param>
/// <param name="BytesTotal">Total expected number of bytes to be written.</param>
/// <param name="BlocksRestored">Number of blocks restored so far.</param>
/// <param name="Elapsed">The time since the operation started.</param>
public readonly record struct RestoreProgress(
    long BytesWritten, long BytesTotal, long BlocksRestored, TimeSpan Elapsed)
{
    /// <summary>
    /// A zero BytesTotal gives 0 percent, not a division by zero. For example, 512 MiB written of 2
    /// GiB gives 25.
    /// </summary>
    public double Percent => BytesTotal > 0 ? BytesWritten * 100.0 / BytesTotal : 0;
    /// <summary>
    /// The speed is an average over the whole elapsed time, not a recent rate. For example, 600 MB
    /// written in 60 s gives 10 MB/s.
    /// </summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesWritten / Elapsed.TotalSeconds : 0;
    /// <summary>
    /// Remaining is the bytes left divided by the average speed. For example, 1400 MB left at 10
    /// MB/s gives 140 s. While the speed is still zero it stays TimeSpan.Zero rather than infinity.
    /// </summary>
    public TimeSpan Remaining => BytesPerSecond > 0
        ? TimeSpan.FromSeconds((BytesTotal - BytesWritten) / BytesPerSecond)
        : TimeSpan.Zero;
}
