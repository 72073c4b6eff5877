using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

/// <summary>What the download server says of the current rescue image.</summary>
/// <param name="Version">The image's version, as shown to the person.</param>
/// <param name="Url">Where the image is; a relative address is taken from the manifest's.</param>
/// <param name="Sha256">The image's SHA-256, in hex.</param>
/// <param name="Bytes">The image's length.</param>
internal sealed record RescueImageManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long Bytes);

/// <summary>How far a download of the rescue image has got.</summary>
internal readonly record struct RescueImageProgress(long BytesDone, long BytesTotal)
{
    /// <summary>0 to 100, or null while the length is unknown.</summary>
    public double? Percent => BytesTotal > 0 ? Math.Min(100.0, BytesDone * 100.0 / BytesTotal) : null;
}

/// <summary>
/// The local cache of the rescue image: fetches the manifest, downloads the image it names and
/// keeps it only once its SHA-256 matches.
/// </summary>
/// <remarks>
/// An image is ready when the file is there with the manifest's length and the hash recorded
/// beside it after the check is the manifest's, so a ready image is not hashed again.
/// </remarks>
internal sealed class RescueImageStore
{
    /// <summary>The one setting that names the manifest when no address is given.</summary>
    public const string UrlVariable = "VELSANIA_RESCUE_URL";

    private const string PlaceholderUrl = "https://updates.example/rescue.json";

    private readonly string _folder;
    private readonly HttpClient _http;

    /// <param name="folder">The cache; null for the <c>rescue</c> folder beside the job file.</param>
    /// <param name="http">The client to download with; null for a new one.</param>
    public RescueImageStore(string? folder = null, HttpClient? http = null)
    {
        _folder = folder ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(JobStore.DefaultPath)!, "rescue");
        _http = http ?? new HttpClient();
    }

    /// <summary>The manifest's address when none is given: <see cref="UrlVariable"/>, else the built-in one.</summary>
    public static string DefaultUrl
        => Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } url ? url : PlaceholderUrl;

    /// <summary>A length as the person reads it.</summary>
    public static string Size(long bytes) => Format.Size(bytes);

    /// <summary>
    /// The manifest at <paramref name="url"/> (<see cref="DefaultUrl"/> when null), with the
    /// image's address made absolute; null when it cannot be had or says nothing usable.
    /// </summary>
    public async Task<RescueImageManifest?> FetchManifestAsync(string? url, CancellationToken cancellationToken = default)
    {
        var address = url ?? DefaultUrl;
        try
        {
            var manifest = await _http.GetFromJsonAsync<RescueImageManifest>(address, cancellationToken).ConfigureAwait(false);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url)
                || string.IsNullOrWhiteSpace(manifest.Sha256) || manifest.Bytes <= 0)
                return null;
            return manifest with { Url = new Uri(new Uri(address), manifest.Url).ToString() };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or UriFormatException
            or InvalidOperationException or NotSupportedException or IOException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Where the image of this manifest lives in the cache, whether or not it is there yet.</summary>
    private string FileOf(RescueImageManifest manifest)
    {
        var name = System.IO.Path.GetFileName(new Uri(manifest.Url).AbsolutePath);
        return System.IO.Path.Combine(_folder, string.IsNullOrWhiteSpace(name) ? "rescue-" + manifest.Version + ".iso" : name);
    }

    /// <summary>Whether the cache holds this manifest's image, checked.</summary>
    public bool IsReady(RescueImageManifest manifest)
    {
        var path = FileOf(manifest);
        try
        {
            return File.Exists(path)
                && new FileInfo(path).Length == manifest.Bytes
                && File.Exists(path + ".sha256")
                && string.Equals(File.ReadAllText(path + ".sha256").Trim(), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The ready image's path, or null when it is not ready.</summary>
    public string? PathFor(RescueImageManifest manifest) => IsReady(manifest) ? FileOf(manifest) : null;

    /// <summary>
    /// The image's path, downloading it first when it is not ready.
    /// </summary>
    /// <exception cref="InvalidOperationException">The download's SHA-256 is not the manifest's; nothing is kept.</exception>
    public async Task<string> EnsureAsync(RescueImageManifest manifest, IProgress<RescueImageProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var path = FileOf(manifest);
        if (IsReady(manifest))
            return path;

        Directory.CreateDirectory(_folder);
        var part = path + ".part";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using (var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? manifest.Bytes;
                await using var from = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[1 << 20];
                long done = 0;
                int read;
                while ((read = await from.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await to.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    done += read;
                    progress?.Report(new RescueImageProgress(done, total));
                }
            }

            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Strings.ErrorRescueImageHash(manifest.Url));

            File.Move(part, path, overwrite: true);
            File.WriteAllText(path + ".sha256", manifest.Sha256.Trim());
            return path;
        }
        finally
        {
            if (File.Exists(part))
                File.Delete(part);
        }
    }

    /// <summary>
    /// The current image from <see cref="DefaultUrl"/>, downloaded when needed; null when there is
    /// no manifest to be had.
    /// </summary>
    public async Task<string?> PrepareAsync(IProgress<RescueImageProgress>? progress, CancellationToken cancellationToken = default)
    {
        var manifest = await FetchManifestAsync(null, cancellationToken).ConfigureAwait(false);
        return manifest is null ? null : await EnsureAsync(manifest, progress, cancellationToken).ConfigureAwait(false);
    }
}
