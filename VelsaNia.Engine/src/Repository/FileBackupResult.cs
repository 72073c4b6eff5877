namespace VelsaNia.Engine.Repository;

/// <summary>Progress of a file backup: the file being read, and files and bytes done of the totals.</summary>
public readonly record struct FileBackupProgress(string CurrentFile, int FilesDone, int FilesTotal,
    long BytesRead, long BytesTotal, TimeSpan Elapsed);

/// <summary>
/// The result of a file backup: the snapshot to save, what was read and stored, the files skipped
/// while reading, and the cloud placeholders that were left out without being read.
/// </summary>
public sealed record FileBackupResult(FileSnapshot Snapshot, long BytesRead, long BytesStored,
    long BlocksStored, long BlocksReused, int Skipped, TimeSpan Elapsed, int CloudOnly);
