namespace VelsaNia.Platform.Windows;

/// <summary>Where the Windows service stands, as <see cref="WindowsService.State"/> finds it.</summary>
public enum ServiceState
{
    /// <summary>Not installed, or its state could not be read.</summary>
    Missing,

    /// <summary>Installed but not running, including starting and stopping.</summary>
    Stopped,

    Running,
}
