namespace VelsaNia.Engine.Errors;

/// <summary>Which side of an operation a failure belongs to.</summary>
public enum ErrorSide
{
    /// <summary>
    /// Used when a failure belongs to no particular side.
    /// </summary>
    None,

    /// <summary>Where the backups are kept.</summary>
    Storage,

    /// <summary>What is being written to.</summary>
    Target,

    /// <summary>What is being read from.</summary>
    Source,
}
