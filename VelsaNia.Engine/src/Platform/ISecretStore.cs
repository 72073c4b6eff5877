namespace VelsaNia.Engine.Platform;

/// <summary>Keeps named secrets, such as the passwords of repositories.</summary>
public interface ISecretStore
{
    string? Read(string name);
    void Write(string name, string secret);
    void Delete(string name);

    /// <summary>Whether a non-empty secret is stored under <paramref name="name"/>.</summary>
    bool Contains(string name) => !string.IsNullOrEmpty(Read(name));

    /// <summary>The secret's name for a repository: its full path, upper-cased, without a trailing separator.</summary>
    static string NameFor(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        // The full path is upper-cased and trimmed, so C:\repo, c:\REPO\ and a relative path to
        // the same folder all share one secret.
        return "VelsaNia:" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoryPath)).ToUpperInvariant();
    }
}
