using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Repository;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// What travels over the service pipe: one JSON object per line, UTF-8, the request from the
/// client and then, from the service, any number of event lines and the answer.
/// </summary>
public static class ServicePipe
{
    /// <summary>The pipe's name, without the <c>\\.\pipe\</c> prefix.</summary>
    public const string Name = "VelsaNia";

    /// <summary>Compact JSON, so an object never spans lines; empty fields are left out, enums go by name.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Writes <paramref name="line"/> and a line feed, and flushes.</summary>
    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(line);

        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads up to the next line feed and returns the line without it (and without a carriage
    /// return before it); null when the stream ends before any byte of a line.
    /// </summary>
    /// <remarks>
    /// Reads byte by byte, so nothing after the line is taken from the stream: the next call, or
    /// another reader, starts exactly at the next line.
    /// </remarks>
    public static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var line = new MemoryStream();
        byte[] one = new byte[1];

        while (await stream.ReadAsync(one, token).ConfigureAwait(false) == 1)
        {
            if (one[0] == (byte)'\n')
                return Text(line);
            line.WriteByte(one[0]);
        }

        // A last line without its line feed still counts; an end with nothing read is the end.
        return line.Length > 0 ? Text(line) : null;
    }

    private static string Text(MemoryStream line)
    {
        string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
        return text.EndsWith('\r') ? text[..^1] : text;
    }
}

/// <summary>One request to the service. <see cref="Op"/> says what; the other fields are its arguments.</summary>
public sealed record ServiceRequest
{
    /// <summary>
    /// ping, job-run, stop, job-save, job-remove, key-has, key-write, key-delete, restore,
    /// restore-stop, restore-continue or bitlocker.
    /// </summary>
    public string Op { get; init; } = string.Empty;

    /// <summary>The plan job-run and job-remove act on.</summary>
    public string? JobId { get; init; }

    /// <summary>The plan job-save stores.</summary>
    public BackupJob? Job { get; init; }

    /// <summary>The secret's name for the key-* requests.</summary>
    public string? Name { get; init; }

    /// <summary>The secret key-write stores, or the passphrase a job-run or restore is given.</summary>
    public string? Secret { get; init; }

    /// <summary>Two-letter language of the client's screen, for what the job writes back.</summary>
    public string? Lang { get; init; }

    /// <summary>What a restore request restores.</summary>
    public RestoreRequest? Restore { get; init; }
}

/// <summary>
/// One line from the service: an event while a request is running (<see cref="Event"/> set), or
/// the answer that ends it.
/// </summary>
public sealed record ServiceResponse
{
    /// <summary>The request was carried out.</summary>
    public bool Ok { get; init; }

    /// <summary>Why it was not, in words for a person.</summary>
    public string? Error { get; init; }

    /// <summary>The yes or no a key-has or job-remove asks for.</summary>
    public bool? Has { get; init; }

    /// <summary>The volumes a bitlocker request found encrypted, by id.</summary>
    public IReadOnlyList<string>? Volumes { get; init; }

    /// <summary>The exit code of the job a job-run started.</summary>
    public int? Code { get; init; }

    /// <summary>What that job printed.</summary>
    public string? Output { get; init; }

    /// <summary>waiting, started, progress or damaged for an event line; null for the answer.</summary>
    public string? Event { get; init; }

    /// <summary>A restore's progress, with the progress event.</summary>
    public RestoreJobProgress? Progress { get; init; }

    /// <summary>How a restore ended, with its answer.</summary>
    public RestoreJobResult? Result { get; init; }

    /// <summary>The restore was stopped by the person.</summary>
    public bool Stopped { get; init; }

    /// <summary>The stopped restore had already started writing.</summary>
    public bool Started { get; init; }

    /// <summary>The damage a restore ran into, with the damaged event.</summary>
    public DamageNotice? Damage { get; init; }

    /// <summary>A failed restore's error with its structure.</summary>
    public FriendlyError? Problem { get; init; }
}

/// <summary>The service could not be reached, did not let the caller in, or did not answer.</summary>
public sealed class ServiceUnavailableException : Exception
{
    public ServiceUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
