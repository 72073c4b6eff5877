using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Repository;

/// <summary>One line of a repository's history: what ran, when, and how it ended.</summary>
public sealed record HistoryEvent(
    DateTimeOffset When,
    HistoryEventKind Kind,
    HistoryOutcome Outcome,
    string What,
    string? Detail = null,
    int Problems = 0,
    long Bytes = 0,
    TimeSpan Duration = default);

/// <summary>
/// The history file of a repository, one JSON event a line. It is kept in the clear, so health
/// can be judged without the passphrase.
/// </summary>
public static class RepositoryHistory
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Appends an event. It never throws: it runs inside catch blocks too.</summary>
    public static void Record(RepositoryLayout layout, HistoryEventKind kind, HistoryOutcome outcome,
        string what, string? detail = null, int problems = 0, long bytesProcessed = 0, TimeSpan duration = default)
    {
        try
        {
            var line = JsonSerializer.Serialize(new HistoryEvent(DateTimeOffset.UtcNow, kind, outcome,
                what, detail, problems, bytesProcessed, duration), Json);
            File.AppendAllText(layout.HistoryFile, line + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A history that cannot be written must not hide the result it records.
        }
    }

    /// <summary>Records a backup that failed, with the failure's message as its detail.</summary>
    public static void RecordFailedBackup(RepositoryLayout layout, string what, Exception exception, TimeSpan duration)
        => Record(layout, HistoryEventKind.Backup, HistoryOutcome.Failed, what, exception?.Message,
            duration: duration);

    /// <summary>The events in the order they were written; lines that don't read are skipped.</summary>
    public static IReadOnlyList<HistoryEvent> Read(RepositoryLayout layout)
    {
        var events = new List<HistoryEvent>();
        if (!File.Exists(layout.HistoryFile)) return events;
        foreach (var line in File.ReadLines(layout.HistoryFile))
        {
            try
            {
                if (line.Length > 0 && JsonSerializer.Deserialize<HistoryEvent>(line, Json) is { } evt)
                    events.Add(evt);
            }
            catch (JsonException)
            {
            }
        }
        return events;
    }
}
