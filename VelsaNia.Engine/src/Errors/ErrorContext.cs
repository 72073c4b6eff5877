namespace VelsaNia.Engine.Errors;

/// <summary>
/// What an operation was working with, so that a failure can be told by its side: the names
/// shown to the person, and the path prefixes that belong to each side.
/// </summary>
public sealed class ErrorContext
{
    /// <summary>Where the backups are kept, as the person knows it.</summary>
    public string? Storage { get; init; }

    /// <summary>What is being written to.</summary>
    public string? Target { get; init; }

    /// <summary>What is being read from.</summary>
    public string? Source { get; init; }

    public IReadOnlyList<string> StoragePaths { get; init; } = [];

    public IReadOnlyList<string> TargetPaths { get; init; } = [];

    public IReadOnlyList<string> SourcePaths { get; init; } = [];
}
