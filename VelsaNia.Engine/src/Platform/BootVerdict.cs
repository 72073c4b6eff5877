namespace VelsaNia.Engine.Platform;

/// <summary>How a boot test came out.</summary>
public enum BootVerdict
{
    /// <summary>
    /// No agent inside the guest answered, so nothing learned here says the backup is unusable:
    /// the guest may simply have had no driver for the disk, or had not finished booting.
    /// </summary>
    Inconclusive,

    /// <summary>The agent inside answered, so the operating system started.</summary>
    Booted,

    /// <summary>The guest stopped without the agent ever answering, which is the image failing to boot.</summary>
    Failed,
}
