using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows;

namespace VelsaNia.Service;

/// <summary>The single persistent pipe server.</summary>
[SupportedOSPlatform("windows")]
internal sealed class PipeHost : BackgroundService
{
    // How long a stop waits for a job to finish before throwing it away - a schedule that has
    // simply been stopped lets go the part it had in hand and goes, because nobody is waiting for
    // the archive it was making.
    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(20);

    // The live restore's standard input, while there is one - the second half of the restore-stop protocol,
    // because the restore runs in a child process and the service cannot reach into it any other way.
    private readonly Lock _obnovaZamek = new();
    private readonly ServiceLog _log;
    private readonly string _command;
    private readonly JobStore _jobs;
    private readonly MachineSecretStore _keys;
    private StreamWriter? _obnova;

    /// <summary>Finds the helper on this machine and reads the plans as they are at that moment.</summary>
    public PipeHost(ServiceLog log) : this(log, BackupScheduler.FindCommand(), new JobStore(), new MachineSecretStore())
    {
    }

    /// <summary>Keeps the helper and the plans it reads, for a test that has nothing to put either one at.</summary>
    public PipeHost(ServiceLog log, string command, JobStore jobs, MachineSecretStore keys)
    {
        (_log, _command, _jobs, _keys) = (log, command, jobs, keys);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await new ServicePipeServer(VyriditAsync,
                kdo => _log.Write(Strings.ServicePipeDenied(kdo))).RunAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.Write(Strings.ServicePipeFailed(e.Message));
        }
    }

    internal async Task<ServiceResponse> VyriditAsync(ServiceRequest zadost, string kdo,
        Func<ServiceResponse, Task> posli, CancellationToken token)
    {
        // Ping is the poll every screen sends every few seconds, so writing it to the log would drown
        // the requests that matter.
        if (zadost.Op is not ("ping" or "key-has" or "bitlocker"))
            _log.Write(Strings.ServicePipeRequest(kdo, Popis(zadost)));
        try
        {
            switch (zadost.Op)
            {
                case "ping":
                    return new ServiceResponse { Ok = true };
                case "job-run":
                    return await SpustitPlanAsync(zadost, token).ConfigureAwait(false);
                case "stop":
                    return Zastavit();
                case "job-save":
                    return UlozitPlan(zadost);
                case "job-remove":
                    // Has reports what the store returned for the removal, so a caller can tell
                    // whether a plan was there.
                    return new ServiceResponse { Ok = true, Has = _jobs.Remove(Pozadovat(zadost.JobId)) };
                case "key-has":
                    return new ServiceResponse
                        { Ok = true, Has = _keys.Read(Pozadovat(zadost.Name)) is { Length: > 0 } };
                case "key-write":
                    return UlozitKlic(zadost);
                case "key-delete":
                    return SmazatKlic(zadost);
                case "restore":
                    return await ObnovitAsync(zadost, posli, token).ConfigureAwait(false);
                case "restore-stop":
                    return PoslatObnove("stop");
                case "restore-continue":
                    return PoslatObnove("continue");
                case "bitlocker":
                    return new ServiceResponse
                    {
                        Ok = true,
                        Volumes = [.. BitLocker.EncryptedVolumes(new WindowsPlatform()).Select(svazek => svazek.Id)]
                    };
                default:
                    return new ServiceResponse { Error = "Unknown request: " + zadost.Op };
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unlogged so the pipe server can close down, while any
            // other failure becomes an error answer to the caller that sent the request.
            throw;
        }
        catch (Exception e)
        {
            _log.Write(Strings.ServiceRoundFailed(e.Message));
            return new ServiceResponse { Error = e.Message };
        }
    }

    private static string Popis(ServiceRequest zadost) => zadost.Op switch
    {
        "job-save" => $"{zadost.Op} {zadost.Job?.Id} ({zadost.Job?.Name})",
        "job-run" or "job-remove" => $"{zadost.Op} {zadost.JobId}",
        "key-write" or "key-delete" => $"{zadost.Op} {zadost.Name}",
        "restore" => $"{zadost.Op} {zadost.Restore?.SnapshotId} -> disk {zadost.Restore?.Disk?.Number} " +
            $"{zadost.Restore?.Target} {zadost.Restore?.VolumeName}",
        _ => zadost.Op,
    };

    /// <summary>
    /// Null, empty and whitespace-only values all throw, and that ends as an error answer from the
    /// catch below rather than reaching the stores.
    /// </summary>
    private static string Pozadovat(string? hodnota) =>
        string.IsNullOrWhiteSpace(hodnota) ? throw new ArgumentException("Missing value.") : hodnota;

    // Goes with the chosen UI language into the job's own process, so its log lines and an error
    // that ends up back at the screen are translated the same way as the screen itself.
    private static string Jazyk(string? lang) => lang is { Length: 2 } && lang.All(char.IsAsciiLetterLower)
        ? lang
        : Strings.Culture.TwoLetterISOLanguageName;

    // Runs the job through the same helper process a schedule uses.
    private async Task<ServiceResponse> SpustitPlanAsync(ServiceRequest zadost, CancellationToken token)
    {
        string id = Pozadovat(zadost.JobId);
        // An unknown plan is answered before any process starts.
        if (_jobs.Find(id) is null)
            return new ServiceResponse { Error = Strings.CliJobNotFound(id) };

        var info = new ProcessStartInfo(_command)
        {
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (string slovo in new[] { "--lang", Jazyk(zadost.Lang), "job", "run", id })
            info.ArgumentList.Add(slovo);
        // The secret goes over the channel into that one child's environment and nowhere else -
        // not into a file, and not into the service's own environment, where everything reads it.
        string? secret = zadost.Secret;
        if (secret is { Length: > 0 })
            info.Environment["VELSANIA_PASSPHRASE"] = secret;

        // A stop of the service gives the run a grace period before it is cancelled.
        using var grace = new CancellationTokenSource();
        // A service stop does not cancel the run at once; it starts a StopGrace timer of 20
        // seconds on the run's own token, and only that cancels it.
        using var _ = token.Register(() => grace.CancelAfter(StopGrace));
        var vysledek = await ChildProcess.RunAsync(info, null, grace.Token).ConfigureAwait(false);
        // Ok means only that the helper ran; whether the job itself succeeded is in Code, the
        // helper's exit code.
        return new ServiceResponse { Ok = true, Code = vysledek.ExitCode, Output = vysledek.Output + vysledek.Error };
    }

    // The one long request. While it runs the helper's progress goes back as single lines with a
    // prefix, which are passed on as events ahead of the answer.
    private async Task<ServiceResponse> ObnovitAsync(ServiceRequest zadost,
        Func<ServiceResponse, Task> posli, CancellationToken token)
    {
        if (zadost.Restore is null)
            return new ServiceResponse { Error = "Missing restore request." };
        var info = new ProcessStartInfo(_command)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (string slovo in new[] { "--lang", Jazyk(zadost.Lang), "restore-job" })
            info.ArgumentList.Add(slovo);
        string? secret = zadost.Secret;
        if (secret is { Length: > 0 })
            info.Environment["VELSANIA_PASSPHRASE"] = secret;

        // Only one restore at a time, so the stop and continue requests have one handle to write to.
        lock (_obnovaZamek)
        {
            if (_obnova is not null)
                return new ServiceResponse { Error = Strings.ServiceRestoreBusy };
            // Reserve the slot before the process starts, or a second request landing in the gap would
            // pass the check above and start a second helper.
            _obnova = StreamWriter.Null;
        }
        try
        {
            using var proces = Process.Start(info)
                ?? throw new InvalidOperationException(Strings.ServiceNoCommand(_command));
            lock (_obnovaZamek)
            {
                _obnova = proces.StandardInput;
            }
            // The whole restore request goes to the helper as one JSON line on standard input,
            // ahead of any stop or continue word.
            await proces.StandardInput.WriteLineAsync(
                JsonSerializer.Serialize(zadost.Restore, RestoreJobLines.Json).AsMemory(), token).ConfigureAwait(false);
            await proces.StandardInput.FlushAsync(token).ConfigureAwait(false);
            // Standard error is drained alongside standard output, because a helper that fills one
            // pipe while the other is being read would stall both processes.
            Task<string> chyby = proces.StandardError.ReadToEndAsync(CancellationToken.None);
            var vypis = new System.Text.StringBuilder();
            ServiceResponse? konec = null;
            string? cara;
            // Output is read with no token so the loop always runs until the helper closes its
            // output; a stop travels as "stop" on standard input instead, and the helper answers
            // with "@stopped".
            while ((cara = await proces.StandardOutput.ReadLineAsync(CancellationToken.None)
                .ConfigureAwait(false)) is not null)
            {
                if (cara == "@waiting")
                {
                    // Event messages go out while the request is still open; the final answer is
                    // what the method returns.
                    await Poslat(posli, new ServiceResponse { Event = "waiting" }).ConfigureAwait(false);
                }
                else if (cara == "@started")
                {
                    await Poslat(posli, new ServiceResponse { Event = "started" }).ConfigureAwait(false);
                }
                else if (cara.StartsWith("@progress ", StringComparison.Ordinal))
                {
                    var postup = JsonSerializer.Deserialize<RestoreJobProgress>(
                        cara["@progress ".Length..], RestoreJobLines.Json);
                    await Poslat(posli, new ServiceResponse { Event = "progress", Progress = postup })
                        .ConfigureAwait(false);
                }
                else if (cara.StartsWith("@done ", StringComparison.Ordinal))
                {
                    konec = new ServiceResponse
                    {
                        Ok = true,
                        Result = JsonSerializer.Deserialize<RestoreJobResult>(
                            cara["@done ".Length..], RestoreJobLines.Json),
                    };
                }
                else if (cara.StartsWith("@stopped ", StringComparison.Ordinal))
                {
                    konec = new ServiceResponse
                    {
                        Ok = true,
                        Stopped = true,
                        Started = cara["@stopped ".Length..].Trim() == "started",
                    };
                }
                else if (cara.StartsWith("@damaged ", StringComparison.Ordinal))
                {
                    var poskozeni = JsonSerializer.Deserialize<DamageNotice>(
                        cara["@damaged ".Length..], RestoreJobLines.Json);
                    await Poslat(posli, new ServiceResponse { Event = "damaged", Damage = poskozeni })
                        .ConfigureAwait(false);
                }
                else if (cara.StartsWith("@error ", StringComparison.Ordinal))
                {
                    FriendlyError problem = Problem(cara["@error ".Length..]);
                    konec = new ServiceResponse { Error = problem.Text, Problem = problem };
                }
                else
                {
                    // Lines without a known prefix are kept, and become the error text if the
                    // helper ends without a result.
                    vypis.AppendLine(cara);
                }
            }
            await proces.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            string chyby0 = await chyby.ConfigureAwait(false);
            // An "@error" line counts as failure even if lines were read after it; "@done" or
            // "@stopped" return with no error text, and the last such line read decides the
            // answer.
            if (konec is not null && konec.Error is null)
            {
                _log.Write(konec.Stopped ? Strings.ServiceRestoreStopped : Strings.ServiceDone);
                return konec;
            }
            // With no closing line from the helper, the text is what it printed without a known
            // prefix plus its standard error, and the exit code is used only when both are empty.
            string text = konec?.Error ?? (vypis.ToString() + chyby0).Trim();
            _log.Write(Strings.ServiceRestoreFailed(text));
            return new ServiceResponse
            {
                Error = text.Length > 0 ? text : Strings.ServiceFailed(proces.ExitCode),
                Problem = konec?.Problem,
            };
        }
        finally
        {
            lock (_obnovaZamek)
            {
                // Cleared in finally so that a failed start, a cancelled write or a parse error
                // never leaves the slot held, which would refuse every later restore as busy.
                _obnova = null;
            }
        }
    }

    // The events go back through this so a client that has gone away mid-restore breaks nothing - the restore
    // carries on regardless.
    private static async Task Poslat(Func<ServiceResponse, Task> posli, ServiceResponse zprava)
    {
        try
        {
            await posli(zprava).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    // Reads the helper's error with its structure; a line without the structure is kept as plain text.
    private static FriendlyError Problem(string zprava)
    {
        try
        {
            var chyba = JsonSerializer.Deserialize<FriendlyError>(
                zprava, RestoreJobLines.Json);
            if (chyba is not null)
                return chyba;
        }
        catch (JsonException)
        {
        }
        // The raw line is used as both texts of the error, so nothing the helper said is lost.
        return new FriendlyError(ErrorKind.Unknown, ErrorSide.None, zprava, null,
            zprava);
    }

    private ServiceResponse PoslatObnove(string slovo)
    {
        lock (_obnovaZamek)
        {
            // Nothing is written while no restore runs or while one is still starting, yet the
            // answer is Ok either way.
            if (_obnova is { } pero && !ReferenceEquals(pero, StreamWriter.Null))
            {
                // The helper may already have gone, between the request and this line reaching it,
                // and that race loses nothing - the run it was about is over by then.
                try
                {
                    pero.WriteLine(slovo);
                    pero.Flush();
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                }
            }
        }
        return new ServiceResponse { Ok = true };
    }

    private static ServiceResponse Zastavit()
    {
        var stav = RunStatus.Read();
        // A stop only acts on the status the run recorded as Running; otherwise it is a no-op that
        // still answers Ok.
        if (stav.State == RunState.Running)
            BackupStop.KillAndRecord(stav);
        return new ServiceResponse { Ok = true };
    }

    private ServiceResponse UlozitPlan(ServiceRequest zadost)
    {
        // A request without a plan is the caller's mistake, so it comes back as an answer rather than
        // an exception.
        if (zadost.Job is null || string.IsNullOrWhiteSpace(zadost.Job.Id))
            return new ServiceResponse { Error = "Missing plan." };
        _jobs.Save(zadost.Job);
        return new ServiceResponse { Ok = true };
    }

    private ServiceResponse UlozitKlic(ServiceRequest zadost)
    {
        // Name and secret must both be non-blank; an empty secret is refused rather than stored.
        _keys.Write(Pozadovat(zadost.Name), Pozadovat(zadost.Secret));
        return new ServiceResponse { Ok = true };
    }

    private ServiceResponse SmazatKlic(ServiceRequest zadost)
    {
        _keys.Delete(Pozadovat(zadost.Name));
        return new ServiceResponse { Ok = true };
    }
}
