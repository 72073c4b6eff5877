namespace VelsaNia.Engine.Platform;

/// <summary>
/// What kind of login a Wi-Fi network wants, which decides what the person is asked for: nothing,
/// one code for everyone, or an account of their own.
/// </summary>
public enum WifiSecurity
{
    /// <summary>No codes to enter: nothing stands between the computer and the network.</summary>
    Open,

    /// <summary>One shared code for everyone, which is what every home router and most hotspots are.</summary>
    Personal,

    /// <summary>One account per person.</summary>
    Enterprise,

    /// <summary>
    /// A kind of login this code does not handle, so the network cannot be joined from here.
    /// </summary>
    Unsupported,
}
