namespace VelsaNia.Cli;

/// <summary>Files of the installed program that other commands hand on.</summary>
internal static class Installation
{
    /// <summary>File name of the installer kept beside the program, for a rescue medium to carry.</summary>
    public const string InstallerName = "velsania-setup.exe";

    /// <summary>The installer beside the program in <paramref name="baseDirectory"/>, or null when there is none.</summary>
    public static string? InstallerCopy(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, InstallerName);
        return File.Exists(path) ? path : null;
    }
}
