using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Errors;

/// <summary>
/// Překládá technické výjimky do textů v UI. Určí druh chyby
/// (<see cref="ErrorKind"/>) a stranu, které se týká (<see cref="ErrorSide"/>),
/// a k nim vybere text a doporučení, co dál.
/// </summary>
public static partial class FriendlyErrors
{
    /// <summary>
    /// Marker na výjimce: které strany se chyba týká. Značí ho ten, kdo ví —
    /// provider, kopie. Má přednost před odhadem podle cesty ve zprávě.
    /// Už označenou výjimku nepřepisuje.
    /// </summary>
    /// <returns>Vždy false.</returns>
    public static bool Mark(Exception ex, ErrorSide side)
    {
        // Throws on null before any marking, so a null exception never reaches the Data lookup.
        ArgumentNullException.ThrowIfNull(ex);
        // First marker wins: an inner layer that already knows the side keeps it even when an
        // outer catch marks the same exception again.
        if (!ex.Data.Contains(SideKey)) ex.Data[SideKey] = side;
        // Returning false lets Mark sit inside an exception filter (when clause) without catching
        // anything.
        return false;
    }

    public static FriendlyError Describe(Exception ex, ErrorContext? context = null, string? log = null)
    {
        ArgumentNullException.ThrowIfNull(ex);
        context ??= new ErrorContext();

        var chain = Chain(ex).ToList();
        // Distinct drops wrapper messages that repeat their inner message, so "A → A → B" becomes
        // "A → B".
        string raw = string.Join(" → ", chain.Select(e => e.Message).Distinct());
        var (kind, cause) = Classify(chain);

        // The side must be known before the text is picked, because every kind below chooses its
        // wording by side.
        var side = SideOf(chain, cause, kind, context);

        // Cesta ze zprávy výjimky, podle které se určil druh chyby.
        string? path = PathIn(cause?.Message);
        // Who is null when no side was found, which sends each switch below to its generic text.
        string? who = Owner(side, context, path);
        string text;
        string next;

        switch (kind)
        {
            case ErrorKind.Own:
                // Chyba v MoBu samém: text výjimky rovnou, bez doporučení.
                (text, next) = (ex.Message, null!);
                break;

            case ErrorKind.Damaged:
                // Context storage wins over a path from the message; the path is used only when
                // the side is storage.
                string? damagedAt = context.Storage ?? (side == ErrorSide.Storage ? path : null);
                (text, next) = (damagedAt != null
                        ? Strings.ErrDamagedStorage(damagedAt)
                        : Strings.ErrDamaged,
                    Strings.ErrDamagedNext);
                break;

            case ErrorKind.Gone:
                (text, next) = side switch
                {
                    ErrorSide.Storage when who != null => (Strings.ErrGoneStorage(who), Strings.ErrGoneStorageNext),
                    ErrorSide.Target when who != null => (Strings.ErrGoneTarget(who), Strings.ErrGoneNext),
                    ErrorSide.Source when who != null => (Strings.ErrGoneSource(who), Strings.ErrGoneNext),
                    _ => (Strings.ErrGone, Strings.ErrGoneNext),
                };
                break;

            case ErrorKind.Failing:
                (text, next) = side switch
                {
                    ErrorSide.Storage when who != null => (Strings.ErrFailingStorage(who), Strings.ErrFailingStorageNext),
                    ErrorSide.Target when who != null => (Strings.ErrFailingTarget(who), Strings.ErrFailingNext),
                    ErrorSide.Source when who != null => (Strings.ErrFailingSource(who), Strings.ErrFailingNext),
                    _ => (Strings.ErrFailing, Strings.ErrFailingNext),
                };
                break;

            case ErrorKind.Full:
                (text, next) = side switch
                {
                    ErrorSide.Storage when who != null => (Strings.ErrFullStorage(who), Strings.ErrFullStorageNext),
                    ErrorSide.Target when who != null => (Strings.ErrFullTarget(who), Strings.ErrFullNext),
                    _ when Root(path) is { } root => (Strings.ErrFullTarget(root), Strings.ErrFullNext),
                    _ => (Strings.ErrFull, Strings.ErrFullNext),
                };
                break;

            case ErrorKind.ReadOnly:
                (text, next) = side switch
                {
                    ErrorSide.Storage when who != null => (Strings.ErrReadOnlyStorage(who), Strings.ErrReadOnlyNext),
                    ErrorSide.Target when who != null => (Strings.ErrReadOnlyTarget(who), Strings.ErrReadOnlyNext),
                    _ => (Strings.ErrReadOnly, Strings.ErrReadOnlyNext),
                };
                break;

            case ErrorKind.Denied:
                (text, next) = side switch
                {
                    ErrorSide.Storage when who != null => (Strings.ErrDeniedStorage(who), Strings.ErrDeniedStorageNext),
                    ErrorSide.Target when who != null => (Strings.ErrDeniedTarget(who), Strings.ErrDeniedNext),
                    ErrorSide.Source when who != null => (Strings.ErrDeniedSource(who), Strings.ErrDeniedNext),
                    _ => (Strings.ErrDenied, Strings.ErrDeniedNext),
                };
                break;

            case ErrorKind.Locked:
                (text, next) = path is not null
                    ? (IsDevice(path)
                        ? (Strings.ErrLockedDisk(who ?? DeviceName(path) ?? path), Strings.ErrLockedDiskNext)
                        : (Strings.ErrLockedFile(path), Strings.ErrLockedFileNext))
                    : side is ErrorSide.Target or ErrorSide.Storage && who != null
                        ? (Strings.ErrLockedDisk(who), Strings.ErrLockedDiskNext)
                        : (Strings.ErrLocked, Strings.ErrLockedFileNext);
                break;

            case ErrorKind.Network:
                // Only the storage side names a host; a source or target network failure gets the
                // generic text.
                string? host = side is ErrorSide.Source or ErrorSide.Target
                    ? null
                    : context.Storage ?? (side == ErrorSide.Storage ? who : null);
                (text, next) = host != null
                    ? (Strings.ErrNetworkStorage(host), Strings.ErrNetworkNext)
                    : (Strings.ErrNetwork, Strings.ErrNetworkNext);
                break;

            case ErrorKind.NetworkLogin:
                (text, next) = (Strings.ErrNetworkLogin, Strings.ErrNetworkLoginNext);
                break;

            default:
                (text, next) = (Strings.ErrUnknown,
                    log is null ? Strings.ErrUnknownNextNoLog : Strings.ErrUnknownNext(log));
                break;
        }

        return new FriendlyError(kind, side, text, next, raw);
    }

    /// <summary>
    /// Řetěz výjimek bez agregátů: agregát je kontejner, nikdy příčina;
    /// pokračuje se jeho první vnitřní výjimkou.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception ex)
    {
        for (Exception? e = ex; e != null;)
        {
            // Aggregates are skipped in the output but still walked, so the caller sees only real
            // causes.
            if (e is not AggregateException) yield return e;
            // Only the first inner exception of an aggregate is followed; its siblings are never
            // classified.
            if (e is AggregateException { InnerExceptions: { Count: > 0 } inner })
                e = inner[0];
            else e = e.InnerException;
        }
    }

    /// <summary>
    /// Poškozená záloha má přednost, ať je v řetězu kdekoli. Jinak rozhoduje
    /// první výjimka se známým druhem. Bez shody je to buď chyba MoBu,
    /// nebo neznámá chyba.
    /// </summary>
    private static (ErrorKind Kind, Exception? Cause) Classify(List<Exception> chain)
    {
        // Damage is looked for before the first-match loop, so an outer IOException cannot hide a
        // damaged backup deeper in the chain.
        var damaged = chain.FirstOrDefault(e => e is DamagedBackupException);
        if (damaged != null) return (ErrorKind.Damaged, damaged);

        foreach (var e in chain)
            if (KindOf(e) is { } kind) return (kind, e);

        // The chain is never empty here, because Chain always yields the non-aggregate start or an
        // inner exception of it; a bare aggregate with no inners would leave it empty.
        var top = chain[0];
        // Own-error detection looks only at the outermost exception; an unrecognised chain gets no
        // cause and so no path.
        return IsOwn(top) ? (ErrorKind.Own, top) : (ErrorKind.Unknown, null);
    }

    /// <summary>
    /// Tabulka druhů. Win32 chyby přicházejí buď jako Win32Exception s kódem,
    /// nebo jako IOException s HResult 0x8007xxxx. Mimo Windows nese
    /// IOException v HResult errno.
    /// </summary>
    private static ErrorKind? KindOf(Exception e) => e switch
    {
        UnauthorizedAccessException => ErrorKind.Denied,

        SocketException or HttpRequestException or TimeoutException
            => ErrorKind.Network,

        Win32Exception win => Win32(win.NativeErrorCode),

        IOException io => (io.HResult & 0xFFFF0000L) == 0x80070000
                ? Win32(io.HResult & 0xFFFF)
                : !OperatingSystem.IsWindows() && io.HResult is > 0 and < 4096 ? Errno(io.HResult) : null,

        _ => null,
    };

    /// <summary>
    /// Codes outside these lists return null, so classification moves on to the next exception in
    /// the chain.
    /// </summary>
    private static ErrorKind? Win32(int code) => code switch
    {
        5 => ErrorKind.Denied,   // ERROR_ACCESS_DENIED
        19 => ErrorKind.ReadOnly,   // ERROR_WRITE_PROTECT
        39 or 112 => ErrorKind.Full,       // HANDLE_DISK_FULL / DISK_FULL
        32 or 33 => ErrorKind.Locked,       // SHARING/LOCK_VIOLATION
        2 or 3 or 15 or 21 or 55 or 433 or 1006 or 1110 or 1167 => ErrorKind.Gone,
        23 or 25 or 27 or 29 or 30 or 31 or 483 or 1117 => ErrorKind.Failing,
        51 or 53 or 59 or 64 or 67 or 121 or 1231 or 1232 or 1236 or 2250 => ErrorKind.Network,
        86 or 1219 or 1326 => ErrorKind.NetworkLogin,   // heslo, přihlášení
        _ => null,
    };

    private static ErrorKind? Errno(int code) => code switch
    {
        1 or 13 => ErrorKind.Denied,   // EPERM, EACCES
        30 => ErrorKind.ReadOnly,   // EROFS
        28 or 122 => ErrorKind.Full,       // ENOSPC, EDQUOT
        11 or 16 => ErrorKind.Locked,       // EAGAIN | EWOULDBLOCK, EBUSY
        2 or 6 or 19 or 116 or 123 => ErrorKind.Gone, // ENOENT, ENXIO, ENODEV, ESTALE, ENOMEDIUM
        5 or 61 or 121 => ErrorKind.Failing,  // EIO, ENODATA, EREMOTEIO
        101 or 103 or 104 or 107 or 110 or 112 or 113 => ErrorKind.Network, // ENETUNREACH + conn*, ETIMEDOUT, EHOSTDOWN, EHOSTUNREACH
        _ => null,
    };

    /// <summary>
    /// Je výjimka chybou MoBu samého? Programátorské výjimky knihoven ne,
    /// výjimky repozitáře ano, Win32 chyby ne; jinak podle sestavy,
    /// ve které byla vyhozena.
    /// </summary>
    private static bool IsOwn(Exception e) => e switch
    {
        ArgumentException or NullReferenceException or NotSupportedException
            or NotImplementedException or IndexOutOfRangeException
            or InvalidCastException or ObjectDisposedException
            or FormatException => false,

        RepositoryException or RepositoryBusyException => true,

        _ when (e.HResult & 0xFFFF0000L) == 0x80070000 => false,

        _ => e.TargetSite?.DeclaringType?.Assembly.GetName().Name is { } asm
              && (asm.StartsWith("VelsaNia", StringComparison.Ordinal)
                  || asm == "MasterOfBackups"),
    };

    /// <summary>
    /// Strana chyby: marker na výjimce má přednost, poškozená záloha je vždy
    /// úložiště, jinak se hledá podle cesty ve zprávě.
    /// </summary>
    private static ErrorSide SideOf(List<Exception> chain, Exception? cause, ErrorKind kind, ErrorContext context)
    {
        // Any marker anywhere in the chain beats path matching, and the outermost marker wins.
        foreach (var e in chain)
            if (e.Data[SideKey] is ErrorSide marked) return marked;

        // Damage is reported against storage when no marker says otherwise.
        if (kind == ErrorKind.Damaged) return ErrorSide.Storage;

        string? path = PathIn(cause?.Message);
        if (path != null)
        {
            // Target is tested before storage and source, so a path that falls under several
            // prefixes is reported as target.
            if (Matches(path, context.TargetPaths)) return ErrorSide.Target;
            if (Matches(path, context.StoragePaths)) return ErrorSide.Storage;
            if (Matches(path, context.SourcePaths)) return ErrorSide.Source;
        }

        return ErrorSide.None;
    }

    /// <summary>
    /// Empty prefixes are skipped, since every path starts with an empty string and would always
    /// match.
    /// </summary>
    private static bool Matches(string path, IReadOnlyList<string> prefixes) =>
        prefixes.Any(p => !string.IsNullOrEmpty(p)
                          && path.StartsWith(p.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));

    private static string? PathIn(string? message)
    {
        if (message == null) return null;
        // Only the first quoted text counts; a message with no apostrophe pair gives no path.
        var m = Apostrofy().Match(message);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Cesta ve zprávě výjimky: první text v apostrofech.
    /// </summary>
    [GeneratedRegex(@"'([^']+)'")]
    private static partial Regex Apostrofy();

    /// <summary>Fyzická zařízení a svazky Windows a zařízení Linuxu.</summary>
    private static bool IsDevice(string path) =>
        path.StartsWith(@"\\.\", StringComparison.Ordinal)
        || path.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/dev/", StringComparison.Ordinal);

    /// <summary>
    /// \\.\PhysicalDriveN → čitelné jméno disku s číslem; jinak cesta beze změny.
    /// </summary>
    private static string? DeviceName(string? path)
    {
        // "\\.\PhysicalDrive2" gives disk number 2; a non-numeric suffix falls through and returns
        // the path unchanged.
        if (path != null && path.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(path.AsSpan(@"\\.\PhysicalDrive".Length), out int n))
            return Strings.ErrDiskNumber(n);
        return path;
    }

    /// <summary>
    /// Kořen disku: E:, \\server\share, jinak kořen cesty podle platformy
    /// (samotné / ne).
    /// </summary>
    private static string? Root(string? path)
    {
        // Device paths have no drive letter, so the readable device name stands in for the root.
        if (path == null || IsDevice(path)) return DeviceName(path);
        // Requires a separator after the colon, so a drive-relative path such as "C:file" is not
        // treated as a drive root.
        bool drive = path.Length >= 3 && char.IsAsciiLetter(path[0])
                     && path[1] == ':' && path[2] is '/' or '\\';
        if (drive) return path[..2];
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // UNC: první dva segmenty \\host\share jsou root dohromady.
            var seg = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // "\\srv\share\dir" gives "\\srv\share"; with fewer than two segments the platform
            // root is used instead.
            if (seg.Length >= 2) return @"\\" + seg[0] + @"\" + seg[1];
        }
        var root = Path.GetPathRoot(path);
        // A bare "/" is dropped because naming the whole filesystem root tells the user nothing.
        return root is { Length: > 0 } and not "/"
            ? root.TrimEnd('\\', '/')
            : null;
    }

    /// <summary>
    /// Diagnostika: celý řetěz výjimek s typem, HResultem a stackem.
    /// </summary>
    public static string Detail(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var s = new System.Text.StringBuilder();
        foreach (var e in Chain(ex))
        {
            // A separator appears only between entries, so a single exception prints with no
            // marker.
            if (s.Length > 0) s.AppendLine("--- uvnitř ---");
            s.Append(e.GetType().FullName).Append(" (0x")
             .Append(e.HResult.ToString("X8", CultureInfo.InvariantCulture))
             .Append("): ").AppendLine(e.Message);
            if (e.StackTrace is { } st) s.AppendLine(st);
        }
        // TrimEnd removes the final newline left by AppendLine.
        return s.ToString().TrimEnd();
    }

    /// <summary>
    /// Jméno toho, koho se chyba týká: z kontextu, jinak z cesty.
    /// </summary>
    private static string? Owner(ErrorSide side, ErrorContext context, string? path) => side switch
    {
        ErrorSide.Storage => context.Storage ?? path,
        ErrorSide.Target => context.Target ?? DeviceName(path),
        ErrorSide.Source => context.Source ?? DeviceName(path),
        _ => null,
    };

    private const string SideKey = "VelsaNia.ErrorSide";
}
