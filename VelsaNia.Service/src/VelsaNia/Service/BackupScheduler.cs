using System.Diagnostics;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Service;

/// <summary>
/// Kontroluje, jestli je nějaká vyžádaná záloha splatná, a když ano, spustí ji.
/// </summary>
internal sealed class BackupScheduler : BackgroundService
{
    /// <summary>
    /// Jak často se služba probudí.
    /// </summary>
    static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Jak dlouho nechá běžící zálohu doběhnout, když se služba zastavuje.
    /// </summary>
    static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(20);

    readonly ServiceLog _log;
    readonly JobStore _jobs;

    /// <summary>
    /// Cesta k příkazu, kterým se spouští <c>run-due</c>.
    /// </summary>
    readonly string _command;

    /// <summary>
    /// Konec klidu po startu, který už byl ohlášen v logu.
    /// </summary>
    DateTime? _ohlasenyKlid;

    public BackupScheduler() : this(new ServiceLog(), new JobStore(), FindCommand())
    {
    }

    public BackupScheduler(ServiceLog log, JobStore jobs, string command)
    {
        _log = log;
        _jobs = jobs;
        _command = command;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.Write(Strings.ServiceStarted(_jobs.Path, _command));
        if (!File.Exists(_command))
        {
            _log.Write(Strings.ServiceNoCommand(_command));
        }

        QuietAfterStart klid = new(DateTime.UtcNow);
        OhlasitKlid(klid);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunDueAsync(klid, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the rethrow after the grace period, ends the loop. Any
                // other error only skips this round, and the next tick tries again.
                break;
            }
            catch (Exception exception)
            {
                _log.Write(Strings.ServiceRoundFailed(exception.Message));
            }

            // Take the time before the wait, so AfterWait can compare it with the time after the
            // wait against the expected Tick.
            DateTime predTikem = DateTime.UtcNow;
            try
            {
                await Task.Delay(Tick, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Publish the quiet period again only when AfterWait reports a change to it.
            if (klid.AfterWait(predTikem, DateTime.UtcNow, Tick))
            {
                OhlasitKlid(klid);
            }
        }

        _log.Write(Strings.ServiceStopping);
    }

    /// <summary>
    /// Zapíše do stavu běhu, do kdy služba drží klid po startu.
    /// </summary>
    static void OhlasitKlid(QuietAfterStart klid)
    {
        RunStatus.SetQuiet(klid.UntilUtc.ToLocalTime());
    }

    /// <summary>
    /// Je-li něco splatné, postará se o to: spustí <c>velsania run-due</c> a jeho
    /// výstup zapíše do logu.
    /// </summary>
    async Task RunDueAsync(QuietAfterStart klid, CancellationToken stoppingToken)
    {
        // Due works on local time, while the quiet period works on UTC.
        IReadOnlyList<BackupJob> dueJobs = JobPlan.Due(_jobs.Read(), DateTime.Now);
        if (dueJobs.Count == 0)
        {
            return;
        }

        if (klid.Holds(DateTime.UtcNow))
        {
            // Log the postponed jobs once per quiet-period end, not on every tick while the quiet
            // period lasts.
            if (_ohlasenyKlid != klid.UntilUtc)
            {
                _ohlasenyKlid = klid.UntilUtc;
                _log.Write(Strings.ServiceQuietAfterStart(
                    string.Join(", ", dueJobs.Select(job => job.Name)),
                    klid.UntilUtc.ToLocalTime()));
            }

            return;
        }

        _log.Write(Strings.ServiceRunning(
            string.Join(", ", dueJobs.Select(job => job.Name)),
            _command));

        // The start-up message already reported a missing command. This round is still logged as
        // running but launches nothing.
        if (!File.Exists(_command))
        {
            return;
        }

        // Pass the service's own language to the tool so the lines it prints match the rest of the
        // log.
        ProcessStartInfo startInfo = new(_command, $"--lang {Strings.Culture.TwoLetterISOLanguageName} run-due")
        {
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };

        using CancellationTokenSource grace = new();
        using CancellationTokenRegistration registration = stoppingToken.Register(() => grace.CancelAfter(StopGrace));

        // On stop, the child is not cut off at once: the registration on stoppingToken only starts
        // a StopGrace countdown on grace, so a running backup gets 20 seconds before its token
        // fires.
        ChildProcess.Result result;
        try
        {
            result = await ChildProcess.RunAsync(startInfo, null, grace.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Record the interrupted run as failed under the due job names, then rethrow so
            // ExecuteAsync leaves its loop.
            string pricina = Strings.ServiceBackupStopped(StopGrace.TotalSeconds);
            _log.Write(pricina);
            RunStatus.Finished(RunState.Failed, string.Join(", ", dueJobs.Select(job => job.Name)), null, pricina);
            throw;
        }

        // Standard output is written first and standard error after it, so the two are not
        // interleaved in time.
        foreach (string line in Lines(result.Output).Concat(Lines(result.Error)))
        {
            _log.Write("  " + line);
        }
        _log.Write(result.ExitCode == 0
            ? Strings.ServiceDone
            : Strings.ServiceFailed(result.ExitCode));
    }

    /// <summary>
    /// Rozdělí výstup podprocesu na řádky; prázdné řádky vynechá.
    /// </summary>
    static IEnumerable<string> Lines(string text)
    {
        // Trimming '\r' handles CRLF output. Lines that are blank or only spaces are dropped.
        return text.Split('\n')
            .Select(line => line.TrimEnd('\r', ' '))
            .Where(line => line.Length > 0);
    }

    /// <summary>
    /// Čím spustit <c>velsania run-due</c>: proměnná <c>VELSANIA_COMMAND</c>, jinak
    /// <c>velsania.exe</c> vedle služby.
    /// </summary>
    internal static string FindCommand()
    {
        // A blank or whitespace-only VELSANIA_COMMAND counts as unset.
        string? spusteny = Environment.GetEnvironmentVariable("VELSANIA_COMMAND");
        if (!string.IsNullOrWhiteSpace(spusteny))
        {
            return spusteny;
        }

        return Path.Combine(AppContext.BaseDirectory, "velsania.exe");
    }
}
