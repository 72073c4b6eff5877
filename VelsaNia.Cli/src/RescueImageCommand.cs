using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

/// <summary>
/// <c>velsania rescue-image</c> — fetch the rescue image the manifest names and verify it.
/// </summary>
/// <remarks>
/// <para>
/// Downloads the image named by the manifest into the local cache, verified by its hash, and
/// names the exact file.
/// </para>
/// <para>
/// This deliberately does not touch a disk. Putting the image on a medium is the job of
/// <c>velsania rescue-media</c> (<see cref="RescueMediaCommand"/>).
/// </para>
/// </remarks>
internal static class RescueImageCommand
{
    /// <summary>
    /// Returns 0 on success, 69 when the manifest or download is unreachable, 65 when the image
    /// fails verification. When jenSeZeptat is set, only the manifest is shown and nothing is
    /// downloaded.
    /// </summary>
    public static int Run(bool jenSeZeptat, string url)
    {
        var store = new RescueImageStore();

        Console.WriteLine();
        // A null url falls back to the default manifest address only in this message; the store
        // receives the url as given.
        Console.WriteLine("  " + Strings.CliRescueImageAsking(url ?? RescueImageStore.DefaultUrl));

        RescueImageManifest manifest = store.FetchManifestAsync(url).GetAwaiter().GetResult();

        if (manifest == null)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine("✗ " + Strings.CliRescueImageNoManifest);
            Console.Error.WriteLine();
            return ExitCodes.Unavailable;
        }

        Console.WriteLine();
        Console.WriteLine("    " + Strings.CliRescueImageFound(manifest.Version, RescueImageStore.Size(manifest.Bytes)));
        Console.WriteLine("    " + manifest.Url);
        Console.WriteLine("    " + manifest.Sha256);
        Console.WriteLine();

        if (jenSeZeptat)
        {
            return 0;
        }

        // An image already in the cache that matches the manifest is reported without being
        // downloaded again.
        if (store.IsReady(manifest))
        {
            Console.WriteLine("  ✓ " + Strings.CliRescueImageAlreadyHere(store.PathFor(manifest)!));
            Console.WriteLine();
            return 0;
        }

        // Reports can arrive out of order or repeat a percentage, so only a strictly higher whole
        // percent is printed; "\r" rewrites the same console line.
        var last = -1;
        var progress = new Progress<RescueImageProgress>(p =>
        {
            var percent = (int)(p.Percent ?? 0);

            if (percent <= last)
            {
                return;
            }

            last = percent;
            Console.Write("\r    " + Strings.CliRescueImageDownloading(percent) + "   ");
        });

        try
        {
            // Verification happens inside the store; a hash mismatch surfaces as
            // InvalidOperationException and exits with 65, not 69.
            var path = store.EnsureAsync(manifest, progress).GetAwaiter().GetResult();

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("  ✓ " + Strings.CliRescueImageDone(path));
            Console.WriteLine();
            Console.WriteLine("    " + Strings.CliRescueImageVerified);
            Console.WriteLine();
            return 0;
        }
        catch (InvalidOperationException bad)
        {
            // A plain message, not a stack trace.
            Console.WriteLine();
            Console.Error.WriteLine();
            Console.Error.WriteLine("✗ " + bad.Message);
            Console.Error.WriteLine();
            return ExitCodes.DataError;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Ends the carriage-return progress line before the error goes to stderr.
            Console.WriteLine();
            Console.Error.WriteLine();
            Console.Error.WriteLine("✗ " + Strings.CliRescueImageFailed(exception.Message));
            Console.Error.WriteLine();
            return ExitCodes.Unavailable;
        }
    }
}
