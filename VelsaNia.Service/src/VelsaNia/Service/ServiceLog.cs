using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VelsaNia.Service;

/// <summary>
///     Plain-text breadcrumbs for the unattended system service that has no
///     console. Capped so a process that reruns for months cannot grow the file
///     without bound: once the cap is reached, the older half of the lines is
///     dropped before the next write.
/// </summary>
internal sealed class ServiceLog
{
    /// <summary>
    /// One mebibyte: 1 &lt;&lt; 20 is 1,048,576 bytes, checked before each write.
    /// </summary>
    private const long MaxBytes = 1 << 20;

    private readonly string _path;
    private readonly Lock _gate = new();

    /// <summary>Creates a log writing to <paramref name="path" />.</summary>
    public ServiceLog(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>Creates a log at the default location.</summary>
    public ServiceLog() : this(DefaultPath)
    {
    }

    /// <summary>The machine-wide data path of the log.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelsaNia",
        "service.log");

    /// <summary>Appends a line, silently dropping it when the path is unusable.</summary>
    public void Write(string message)
    {
        try
        {
            // Held across trim and append so two threads never rewrite and append the file at
            // once.
            using var guard = _gate.EnterScope();
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // Trimming before the append means the file can exceed the cap by up to one line.
            Trim();
            // Invariant culture keeps the timestamp format the same whatever the machine locale;
            // the offset records the local zone.
            var line = string.Create(
                CultureInfo.InvariantCulture, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {message}{Environment.NewLine}");
            File.AppendAllText(_path, line, Encoding.UTF8);
        }
        catch (Exception)
        {
            // A log that cannot be written must never kill the service.
        }
    }

    private void Trim()
    {
        var file = new FileInfo(_path);
        // A missing file or one under the cap is left alone.
        if (!file.Exists || file.Length < MaxBytes) return;
        var lines = File.ReadAllLines(_path);
        // Keeps the newer half: 1,001 lines become the last 501, since 1,001 / 2 is 500.
        File.WriteAllLines(_path, lines.Skip(lines.Length / 2), Encoding.UTF8);
    }
}
