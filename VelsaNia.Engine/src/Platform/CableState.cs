namespace VelsaNia.Engine.Platform;

/// <summary>
/// One adapter's place on the network, which is what decides whether a share there is worth asking about.
///
/// <para>Finer than connected or not, because each missing step points at a different fix: no
/// adapter is a driver or a missing device, unplugged is a cable, no address is DHCP that did not
/// answer in time, and the rest is left to the share not being there.</para>
/// </summary>
public enum CableState
{
    /// <summary>The machine has no adapter at all, so nothing reachable will ever appear here.</summary>
    NoAdapter,

    /// <summary>Switched on and carrying nothing, so it needs a cable.</summary>
    Unplugged,

    /// <summary>Carrying, but without an address, so the address is what is being waited for.</summary>
    NoAddress,

    /// <summary>Carrying and addressed; the share itself is all that is left to fail.</summary>
    Connected,
}
