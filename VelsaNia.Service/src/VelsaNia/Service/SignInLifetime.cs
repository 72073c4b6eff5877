using System.ServiceProcess;
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Service;

/// <summary>
///     The Windows SCM lifetime with the one extra session event VelsaNia needs: a
///     session unlock or sign-in is checked against the signed-in state.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SignInLifetime : WindowsServiceLifetime
{
    private readonly ServiceLog _log;

    /// <summary>Creates the lifetime, which keeps handling session changes.</summary>
    public SignInLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        ServiceLog log)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _log = log;
        // Without this the SCM never delivers session events and OnSessionChange is never called.
        CanHandleSessionChangeEvent = true;
    }

    /// <summary>
    /// Only unlock and sign-in count; lock, logoff and remote connects are ignored.
    /// </summary>
    internal static bool EndsPause(SessionChangeReason reason) =>
        reason is SessionChangeReason.SessionUnlock or SessionChangeReason.SessionLogon;

    /// <summary>On unlock or sign-in, logs when a user is signed in.</summary>
    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        // The base handling runs first so a failure below cannot skip it.
        base.OnSessionChange(changeDescription);
        // Any exception is caught here so a failing status check is logged rather than escaping
        // the SCM callback.
        try
        {
            // The sign-in check runs only for unlock or sign-in, since the && short-circuits.
            if (EndsPause(changeDescription.Reason) && RunStatus.SignedIn()) _log.Write(Strings.ServicePauseEndedSignIn);
        }
        catch (Exception exception)
        {
            _log.Write(Strings.ServiceRoundFailed(exception.Message));
        }
    }
}
