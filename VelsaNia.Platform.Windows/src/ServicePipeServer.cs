using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// The service's end of the pipe: one request per connection, any number of connections at once
/// (a restore-stop arrives on a second connection while the restore's own is still open).
/// </summary>
/// <remarks>
/// The pipe belongs to LocalSystem, as <see cref="ServicePipeClient"/> checks. Any signed-in
/// account may connect; the service then serves LocalSystem and members of Administrators (also
/// when the caller runs without elevation) and refuses everyone else, since a request can run
/// plans as the system and overwrite disks.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class ServicePipeServer
{
    private const string Administrators = "S-1-5-32-544";

    private readonly Func<ServiceRequest, string, Func<ServiceResponse, Task>, CancellationToken, Task<ServiceResponse>> _handler;
    private readonly Action<string> _denied;
    private readonly string _name;

    /// <param name="handler">Answers one request: the request, who sent it, a way to send event lines ahead of the answer, and the server's token.</param>
    /// <param name="denied">Told the name of each caller that is refused.</param>
    /// <param name="name">The pipe's name; <see cref="ServicePipe.Name"/> when null.</param>
    public ServicePipeServer(
        Func<ServiceRequest, string, Func<ServiceResponse, Task>, CancellationToken, Task<ServiceResponse>> handler,
        Action<string> denied,
        string? name = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(denied);
        (_handler, _denied, _name) = (handler, denied, name ?? ServicePipe.Name);
    }

    /// <summary>
    /// Accepts connections until <paramref name="token"/> is cancelled, which ends it with
    /// OperationCanceledException. Each connection is served on its own.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();

            // A new instance is opened before the last one is served, so the next client never
            // finds the pipe busy.
            NamedPipeServerStream pipe = Create();
            try
            {
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            _ = Task.Run(() => ServeAsync(pipe, token), CancellationToken.None);
        }
    }

    private NamedPipeServerStream Create()
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new PipeSecurity();
        security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Read and write only: no one but the service may open another instance of the pipe.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            _name,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                // Windows lets the server look at the client's token only once it has read from
                // the pipe, so the request line comes first.
                string? line = await ServicePipe.ReadLineAsync(pipe, token).ConfigureAwait(false);
                if (line is null)
                    return;

                (string who, bool allowed) = Identify(pipe);
                if (!allowed)
                {
                    _denied(who);
                    await SendAsync(pipe, new ServiceResponse { Error = Strings.GuiServiceDenied }, token).ConfigureAwait(false);
                    return;
                }

                ServiceRequest request = JsonSerializer.Deserialize<ServiceRequest>(line, ServicePipe.Json)
                    ?? throw new JsonException("Empty request.");

                ServiceResponse answer = await _handler(
                    request, who, response => SendAsync(pipe, response, token), token).ConfigureAwait(false);

                await SendAsync(pipe, answer, token).ConfigureAwait(false);
            }
            catch (JsonException e)
            {
                await SendAsync(pipe, new ServiceResponse { Error = "Unreadable request: " + e.Message }, token)
                    .ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // The client went away, or the service is stopping: there is no one to answer.
            }
        }
    }

    private static Task SendAsync(Stream pipe, ServiceResponse response, CancellationToken token)
        => ServicePipe.WriteLineAsync(pipe, JsonSerializer.Serialize(response, ServicePipe.Json), token);

    /// <summary>
    /// The caller's account name and whether it is served. The client connects with
    /// identification-level impersonation, which is enough to read its token but not to act as it.
    /// </summary>
    private static (string Who, bool Allowed) Identify(NamedPipeServerStream pipe)
    {
        string who = "?";
        bool allowed = false;

        try
        {
            pipe.RunAsClient(() =>
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                who = identity.Name;
                // Without elevation the Administrators group is in the token only for denying, so
                // it is looked for among the deny-only claims as well.
                allowed = identity.IsSystem
                    || identity.Groups?.Any(group => group.Value == Administrators) == true
                    || identity.Claims.Any(claim => claim.Type == ClaimTypes.DenyOnlySid && claim.Value == Administrators);
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A caller whose token cannot be read is no one the service knows.
            return ("?", false);
        }

        return (who, allowed);
    }
}
