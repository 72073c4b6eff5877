/*
 * Runs one restore as a child process that talks over pipes. The request comes as JSON on the
 * first line of standard input. A background thread then keeps reading standard input for "stop"
 * and "continue", which cancel the job or answer a damage prompt. The main thread opens the
 * repository, waits for access and runs the restore, emitting one tagged line per event through
 * Hlasit. The threads share the cancellation source, the one-shot answer and the zacalo flag.
 */
namespace VelsaNia.Cli;

using System.Diagnostics;
using System.Text;
using System.Text.Json;

using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Windows;

/// <summary>
///     <c>velsania restore-job</c>: obnova spouštěná z hlavního okna jako samostatný proces. Načte požadavek z
///     prvního řádku standardního vstupu, provede ho přes <see cref="RestoreJob.Run" /> a postup i výsledek
///     hlásí JSON řádky na standardní výstup.
/// </summary>
internal static class RestoreJobCommand
{
    /// <summary>Nejkratší odstup dvou hlášení <c>@progress</c> v rámci téhož dílu.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    /// <summary>Řádky na standardním výstupu se nesmějí prolínat ani zůstat poloviční.</summary>
    private static readonly object Zamek = new();

    public static int Run()
    {
        IPlatform platform = PlatformFactory.Create();
        // The elevation check comes before anything is read from standard input, so a process
        // without rights exits without consuming the request.
        if (!platform.IsElevated)
        {
            // Procesu bez práv bychom jen zbytečně četli z roury.
            Console.Error.WriteLine("✗ " + Strings.CliSnapshotNeedsElevation);
            return ExitCodes.NoPermission;
        }

        StreamReader vstup = new(Console.OpenStandardInput(), new UTF8Encoding(false));
        RestoreRequest? zadost;
        try
        {
            // At end of input the empty string makes Deserialize throw JsonException, and a
            // literal "null" yields null; both end in the usage error below.
            zadost = JsonSerializer.Deserialize<RestoreRequest>(vstup.ReadLine() ?? string.Empty, RestoreJobLines.Json);
        }
        catch (JsonException)
        {
            zadost = null;
        }

        if (zadost is null)
        {
            Hlasit("@error Missing restore request.");
            return ExitCodes.Usage;
        }

        using CancellationTokenSource zastaveni = new();
        // This holds a single answer: the first "stop" or "continue" fixes it, and every later
        // damage prompt returns that same value without waiting again.
        TaskCompletionSource<bool> odpoved = new(TaskCreationOptions.RunContinuationsAsynchronously);
        bool zacalo = false;
        new Thread(() =>
        {
            try
            {
                // Reads until the parent closes the pipe; lines other than "stop" or "continue"
                // are ignored.
                while (true)
                {
                    string? radek = vstup.ReadLine();
                    if (radek is null)
                        break;

                    string prikaz = radek.Trim();
                    if (prikaz.Equals("stop", StringComparison.OrdinalIgnoreCase))
                    {
                        // The pending damage prompt is answered before cancelling, so a restore
                        // blocked inside the damage callback is released and can observe the
                        // cancellation.
                        odpoved.TrySetResult(false);
                        zastaveni.Cancel();
                    }
                    else if (prikaz.Equals("continue", StringComparison.OrdinalIgnoreCase))
                    {
                        odpoved.TrySetResult(true);
                    }
                }

                // When input ends, an unanswered damage prompt gets false, so the restore never
                // blocks forever on a parent that has gone away.
                odpoved.TrySetResult(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        })
        {
            // As a background thread it does not keep the process alive once Run returns.
            IsBackground = true,
            Name = "VelsaNia restore-job stop",
        }.Start();

        if (OperatingSystem.IsWindows())
        {
            // A share login failure is only a warning; opening the repository may still fail
            // afterwards and is reported as @error.
            string? shareError = ShareAccess.Ensure(zadost.Repository);
            if (shareError is not null)
            {
                Console.Error.WriteLine("! " + Strings.CliShareLoginFailed(shareError.Trim()));
            }
        }

        try
        {
            using BackupRepository repository = BackupRepository.Open(zadost.Repository, Environment.GetEnvironmentVariable("VELSANIA_PASSPHRASE") ?? string.Empty);

            RepositoryAccess access = RepositoryAccess.Read;
            Stopwatch cas = Stopwatch.StartNew();
            int dil = 0;
            // RepositoryWait calls the second delegate to emit @waiting while access is not yet
            // available, and then runs the first delegate.
            RestoreJobResult vysledek = RepositoryWait.RunAsync(repository.Layout, access, () =>
            {
                // Checked before zacalo is set, so a stop that arrives during the wait is reported
                // as "@stopped waiting".
                zastaveni.Token.ThrowIfCancellationRequested();
                zacalo = true;
                Hlasit("@started");
                return RestoreJob.Run(
                    platform,
                    repository,
                    zadost,
                    stav =>
                    {
                        // Throttles progress output: a report for the same part within 250 ms is
                        // dropped, while a new part is always reported. For example, part 1 at 0
                        // ms is sent, part 1 at 100 ms is dropped, and part 2 at 150 ms is sent
                        // and restarts the timer.
                        if (stav.Part == dil && cas.Elapsed < Interval)
                        {
                            return;
                        }

                        dil = stav.Part;
                        cas.Restart();
                        Hlasit("@progress " + JsonSerializer.Serialize(stav, RestoreJobLines.Json));
                    },
                    zastaveni.Token,
                    poskozeni =>
                    {
                        Hlasit("@damaged " + JsonSerializer.Serialize(poskozeni, RestoreJobLines.Json));
                        // Blocks the restore thread until the reader thread supplies an answer or
                        // input ends.
                        return odpoved.Task.GetAwaiter().GetResult();
                    });
            }, () => Hlasit("@waiting"), zastaveni.Token).GetAwaiter().GetResult();
            Hlasit("@done " + JsonSerializer.Serialize(vysledek, RestoreJobLines.Json));
            return 0;
        }
        catch (OperationCanceledException)
        {
            // zacalo shows whether the restore had begun or was still waiting for repository
            // access.
            Hlasit("@stopped " + (zacalo ? "started" : "waiting"));
            return ExitCodes.Interrupted;
        }
        catch (Exception ex)
        {
            // Any other failure is turned into a FriendlyError with the request's context and sent
            // as JSON, so the parent always receives a final line.
            FriendlyError hlaseni = ErrorLog.Describe("obnova přes službu", ex, RestoreJob.Context(zadost));
            Hlasit("@error " + JsonSerializer.Serialize(hlaseni, RestoreJobLines.Json));
            return 1;
        }
    }

    /// <summary>
    ///     Jeden řádek na standardní výstup pod <see cref="Zamek" />, vyprázdněný hned po zápisu. Selhání zápisu
    ///     se spolkne.
    /// </summary>
    private static void Hlasit(string radek)
    {
        // The lock is needed because the reader thread does not write, but progress and damage
        // callbacks may come from restore threads other than the main one.
        lock (Zamek)
        {
            try
            {
                Console.Out.WriteLine(radek);
                Console.Out.Flush();
            }
            catch (IOException)
            {
            }
        }
    }
}
