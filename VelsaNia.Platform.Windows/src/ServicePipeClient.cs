using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// The client side of the service pipe, used by the GUI. The name and the
/// owner are pinned: a pipe that says it is ours but belongs to someone else
/// is no answer from the service.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ServicePipeClient
{
    public static readonly TimeSpan DefaultConnect = TimeSpan.FromSeconds(3);

    private readonly string _name;
    private readonly SecurityIdentifier _owner;

    public ServicePipeClient(string? name = null, SecurityIdentifier? owner = null)
    {
        _name = name ?? "VelsaNia";
        _owner = owner ?? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    }

    /// <summary>
    /// One request, the answer back. Progress of a running job travels
    /// before that answer and goes to <paramref name="events"/>.
    /// </summary>
    public async Task<ServiceResponse> SendAsync(
        ServiceRequest request,
        TimeSpan? connect = null,
        Action<ServiceResponse>? events = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Identification lets the service find out who is calling but not act as the caller.
        await using var pipe = new NamedPipeClientStream(
            ".",
            _name,
            PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);

        // A service that is not running or does not let us in is reported
        // as unavailable.
        try
        {
            // The timeout is cut to whole milliseconds, so a connect value under one millisecond
            // becomes zero.
            await pipe.ConnectAsync(
                    (int)(connect ?? DefaultConnect).TotalMilliseconds, token)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            throw new ServiceUnavailableException(error.Message, error);
        }

        // The owner is checked after connecting but before anything is written, so the request
        // never reaches a pipe held by another account.
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));

        // By default only the LocalSystem SID passes; anything else, including an owner that is
        // not a SID, is reported as unavailable.
        if (owner is not SecurityIdentifier sid || sid != _owner)
            throw new ServiceUnavailableException(
                $"The pipe {_name} belongs to {owner}, not to the VelsaNia service.");

        await ServicePipe.WriteLineAsync(pipe, JsonSerializer.Serialize(request, ServicePipe.Json), token)
            .ConfigureAwait(false);

        // Any number of event lines may arrive; the first line without an Event is the answer, and
        // an end of stream before it counts as no answer.
        for (;;)
        {
            var line = await ServicePipe.ReadLineAsync(pipe, token).ConfigureAwait(false)
                       ?? throw new ServiceUnavailableException("The VelsaNia service did not answer.");

            var response = JsonSerializer.Deserialize<ServiceResponse>(line, ServicePipe.Json)
                           ?? throw new ServiceUnavailableException("The VelsaNia service did not answer.");

            if (response.Event is not null)
            {
                events?.Invoke(response);
                continue;
            }

            return response;
        }
    }

    /// <summary>For places that have no async - the console and short calls.</summary>
    public ServiceResponse Send(ServiceRequest request)
        => Task.Run(() => SendAsync(request)).GetAwaiter().GetResult();
}
