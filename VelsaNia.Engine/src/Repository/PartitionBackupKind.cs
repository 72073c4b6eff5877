namespace VelsaNia.Engine.Repository;

/// <summary>How one boot-critical partition was captured, which decides how it comes back.</summary>
public enum PartitionBackupKind
{
    /// <summary>A file system the engine reads the same way it reads a volume: each extent the file system says holds data.</summary>
    FileSystem,

    /// <summary>A region with no file system to read it by; the payload applies to the bytes that start where it began.</summary>
    Raw,
}
