namespace VelsaNia.Engine.Jobs;

/// <summary>What a job backs up.</summary>
public enum JobSource
{
    /// <summary>One whole volume.</summary>
    Volume,

    /// <summary>The files and folders under a folder.</summary>
    Folder,

    /// <summary>One whole physical disk, with every volume on it.</summary>
    Disk,
}
