namespace VelsaNia.Engine.Platform;

/// <summary>
/// One moment the rescue media operation reports: the step, and a detail that is
/// either a percentage or some other text.
/// </summary>
public readonly record struct RescueMediaProgress(RescueMediaStep Step, string Detail)
{
    /// <summary>The percentage in <see cref="Detail"/>, or nothing when it says something else.</summary>
    /// <remarks>A number outside 0 to 100 is not taken as a percentage.</remarks>
    public int? Percent
        => int.TryParse(Detail, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int value) && value is >= 0 and <= 100
            ? value : null;
}
