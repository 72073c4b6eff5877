namespace VelsaNia.Engine.Jobs;

/// <summary>When a job is meant to run.</summary>
public enum ScheduleKind
{
    /// <summary>Only when asked.</summary>
    Manual,

    /// <summary>Once a day, at a time of day.</summary>
    Daily,

    /// <summary>On the days of the week chosen, at a time of day.</summary>
    Weekly,

    /// <summary>On the day of the month chosen, at a time of day.</summary>
    Monthly,
}
