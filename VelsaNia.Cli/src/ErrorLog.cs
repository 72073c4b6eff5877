using System.Globalization;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Jobs;

namespace VelsaNia.Cli;

/// <summary>
/// The technical side of a failure: its whole exception chain goes to a log file beside the job
/// file, while the person is shown the friendly text.
/// </summary>
internal static class ErrorLog
{
    /// <summary>File name of the log in the folder of <see cref="JobStore.DefaultPath"/>.</summary>
    public const string FileName = "errors.log";

    /// <summary>The log beside the job file, so <see cref="JobStore.PathOverride"/> moves it too.</summary>
    public static string Path => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(JobStore.DefaultPath)!, FileName);

    /// <summary>Appends the time, <paramref name="where"/> and the exception's detail. Never throws.</summary>
    public static void Write(string where, Exception ex) => TryWrite(where, ex);

    /// <summary>
    /// Logs the exception and returns what to tell the person; the text points at the log only
    /// when it was written.
    /// </summary>
    public static FriendlyError Describe(string where, Exception ex, ErrorContext? context = null)
        => FriendlyErrors.Describe(ex, context, TryWrite(where, ex));

    /// <returns>The log's path, or null when it could not be written.</returns>
    private static string? TryWrite(string where, Exception ex)
    {
        try
        {
            var path = Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.AppendAllText(path,
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
                + "  " + where + Environment.NewLine
                + FriendlyErrors.Detail(ex) + Environment.NewLine + Environment.NewLine);
            return path;
        }
        catch (Exception)
        {
            // A log that cannot be written must not hide the failure being reported.
            return null;
        }
    }
}
