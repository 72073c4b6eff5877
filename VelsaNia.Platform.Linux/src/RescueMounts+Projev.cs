namespace VelsaNia.Platform.Linux;

public sealed partial class RescueMounts
{
    /// <summary>Výsledek připojení záchranné stanice.</summary>
    public sealed record Result(
        IReadOnlyList<string> SearchRoots,
        string? KeyFolder);

    /// <summary>Zapisovatelný souborový systém, který se hodí jako cíl.</summary>
    public sealed record WritableTarget(
        string Device, string? Label, string FileSystem, long SizeBytes);

    /// <summary>Zařízení a relativní cesta uvnitř něj.</summary>
    public sealed record Location(
        string Device, string? Label, string? FileSystem, string Relative);
}
