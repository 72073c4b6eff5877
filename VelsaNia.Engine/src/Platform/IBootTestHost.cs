namespace VelsaNia.Engine.Platform;

/// <summary>Starts a copy of a backup in a sandbox and watches whether it gets as far as running.</summary>
public interface IBootTestHost
{
    /// <summary>True when everything a boot test needs is there, without having to try it.</summary>
    bool IsAvailable { get; }

    /// <summary>Why there is no boot test here, when there is not, in words that say what to do about it.</summary>
    string UnavailableReason { get; }

    /// <summary>
    /// Boots <paramref name="imagePath"/> or fails saying what was missing. Blocks while the guest
    /// runs, up to <paramref name="timeout"/>, and cleans up whatever it made.
    /// <para>
    /// <paramref name="progress"/> is told when each step begins, so the person watching knows the
    /// test is still going while the guest has not answered.</para>
    /// </summary>
    BootTestResult Run(string imagePath,
                       int memoryMb,
                       BootFirmware firmware,
                       bool secureBoot,
                       TimeSpan timeout,
                       Action<BootTestStage>? progress = null,
                       CancellationToken cancellationToken = default);
}
