namespace VelsaNia.Engine.Platform;

/// <summary>What a boot test concluded, the path it booted, a screenshot of the result, and how long it took.</summary>
public sealed record BootTestResult(BootVerdict Verdict, string BootPath, byte[] Screenshot, TimeSpan Elapsed);
