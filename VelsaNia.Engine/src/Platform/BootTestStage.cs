namespace VelsaNia.Engine.Platform;

/// <summary>What a boot test is doing, which is what the person watching it is told.</summary>
public enum BootTestStage
{
    /// <summary>Making the boot copy and handing it to the hypervisor, before a guest has been seen.</summary>
    Preparing,

    /// <summary>Watching the guest for a sign of life.</summary>
    Waiting,

    /// <summary>Taking the guest, its disks and the files beside them back down.</summary>
    CleaningUp,
}
