using System.Diagnostics;

namespace VelsaNia.Engine.Platform;

/// <summary>
/// Runs a command-line tool and waits for it without blocking a thread or deadlocking on a full pipe.
///
/// The child's stdin is closed before it is waited on; output is read while the process
/// still runs, because a full pipe buffer stalls the child; and a timeout or cancellation
/// kills the child and its tree rather than merely stopping the wait for it.
/// </summary>
public static class ChildProcess
{
    /// <summary>The exit code and the captured output of a finished child.</summary>
    public sealed record Result(int ExitCode, string Output, string Error);

    public static async Task<Result> RunAsync(ProcessStartInfo start, TimeSpan? timeout = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(start);

        // All pipes are redirected or the child writes into this process's console,
        // which on Windows may be no console at all.
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.UseShellExecute = false;

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(start.FileName);

        // "No" for anything that still asks, rather than an open handle someone may
        // one day type at.
        process.StandardInput.Close();

        // These reads use CancellationToken.None so they run to the end of each pipe, even after a
        // kill. Killing the tree closes the pipes and ends the reads.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);

        // The linked source carries both the caller's token and the timeout, so one wait serves
        // both.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout is { } t)
            limit.CancelAfter(t);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Whichever way the wait was cancelled, the child is killed first, so nothing keeps
            // running after this method throws.
            StopWithTree(process);
            // The caller's token is not cancelled, so the timeout fired. That is reported as
            // TimeoutException, and only a real cancellation propagates as
            // OperationCanceledException.
            if (!token.IsCancellationRequested)
                throw new TimeoutException(start.FileName);
            throw;
        }

        // ExitCode is valid only once the wait has completed without cancellation.
        int exit = process.ExitCode;
        string stdout = await output.ConfigureAwait(false);
        string stderr = await error.ConfigureAwait(false);
        return new Result(exit, stdout, stderr);
    }

    /// <summary>Synchronous form for the callers that are not async yet.</summary>
    /// <remarks>
    /// Blocks the calling thread for the child's lifetime; under a window this freezes the window.
    /// </remarks>
    public static Result Run(ProcessStartInfo start, TimeSpan? timeout = null, CancellationToken token = default)
        => RunAsync(start, timeout, token).GetAwaiter().GetResult();

    /// <summary>
    /// Kills the child and its whole tree, and waits for it to exit.
    /// </summary>
    private static void StopWithTree(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            // The wait after the kill ensures the tree is gone before the pipe reads are awaited
            // or the process is disposed.
            process.WaitForExit();
        }
        // A child that already exited makes Kill throw this, so it is expected input here.
        catch (InvalidOperationException) { }
        catch (NotSupportedException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
