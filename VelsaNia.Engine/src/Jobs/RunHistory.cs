using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Jobs
{
    /// <summary>
    /// What one finished run left of itself: its duration, how it ended and how it left the cloud. What holds over
    /// many runs is what <see cref="PlanStats"/> makes of these.
    /// </summary>
    public sealed record RunRecord(
        [property: JsonPropertyName("jobId")] string JobId,
        [property: JsonPropertyName("job")] string Job,
        [property: JsonPropertyName("started")] DateTime Started,
        [property: JsonPropertyName("seconds")] double Seconds,
        [property: JsonPropertyName("outcome")] RunOutcome Outcome,
        [property: JsonPropertyName("message")] string? Message = null,
        [property: JsonPropertyName("added")] long? AddedBytes = null,
        [property: JsonPropertyName("stored")] long? StorageBytes = null);
}
