namespace VelsaNia.Engine.Platform;

/// <summary>
/// One Wi-Fi network heard around the machine right now. <see cref="NeedsPassword"/>
/// tells the caller whether to ask for one before attempting a connect.
/// </summary>
public sealed record WifiNetwork(string Ssid, int SignalDbm, WifiSecurity Security)
{
    /// <summary>
    /// Signal strength as a bar width: -90 dBm and below is empty, -40 dBm and
    /// above is full.
    /// </summary>
    public static int Percent(int signalDbm) => Math.Clamp((signalDbm + 90) * 2, 0, 100);

    /// <summary>
    /// Worked out on every read from SignalDbm, so it always matches it.
    /// </summary>
    public int SignalPercent => Percent(SignalDbm);

    /// <summary>True when the network uses personal security, i.e. takes a passphrase.</summary>
    public bool NeedsPassword => Security == WifiSecurity.Personal;
}

/// <summary>
/// The network card's current connection.
/// </summary>
/// <param name="SignalDbm">Null when the platform does not report one.</param>
public sealed record WifiLink(string Ssid, int? SignalDbm)
{
    /// <summary>Null exactly when <see cref="SignalDbm"/> is.</summary>
    public int? SignalPercent => SignalDbm is { } dbm ? WifiNetwork.Percent(dbm) : null;
}

/// <summary>
/// What a connect attempt came to, with the card's address and the platform's
/// own words in <see cref="Detail"/>.
/// </summary>
public sealed record WifiConnectResult(WifiConnectError Error, string? Address, string? Detail);
