namespace VelsaNia.Service;

/// <summary>
/// The disk work a schedule must leave untouched for a while after this process comes up.
///
/// A schedule whose time has already passed when the service comes up is due at the next
/// decision, so several of them can come due at once right after start-up. This window is
/// what those jobs share.
/// </summary>
internal sealed class QuietAfterStart
{
    /// <summary>
    /// The window opens at construction, e.g. created at 08:00 UTC it holds until 08:10.
    /// </summary>
    public QuietAfterStart(DateTime nowUtc)
    {
        UntilUtc = nowUtc + Length;
    }

    /// <summary>How long the quiet period lasts once the machine has come back up.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(10);

    /// <summary>A wait that overruns by more than this says the machine itself slept.</summary>
    private static readonly TimeSpan SleepGap = TimeSpan.FromMinutes(3);

    public DateTime UntilUtc { get; private set; }

    public bool Holds(DateTime nowUtc) => nowUtc < UntilUtc;

    // A wait that ran far past what was asked for is what a suspend and resume looks like from here,
    // so the quiet period starts again from the moment the wait ended.
    public bool AfterWait(DateTime beforeUtc, DateTime afterUtc, TimeSpan expected)
    {
        // Example: asked to wait 1 minute, a wait that lasts 5 minutes is past 1 + 3 and restarts
        // the window from its end; a wait of 4 minutes does not.
        if (afterUtc - beforeUtc <= expected + SleepGap)
            return false;
        UntilUtc = afterUtc + Length;
        return true;
    }
}
