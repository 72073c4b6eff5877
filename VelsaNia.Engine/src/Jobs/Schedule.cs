using System.Text.Json.Serialization;

namespace VelsaNia.Engine.Jobs;

/// When a queued operation should start. Daily, weekly or monthly; all
/// anchored to a local time of day.
public sealed record Schedule
{
    [JsonPropertyName("kind")]
    public ScheduleKind Kind { get; init; }

    /// The time of day the job starts.
    [JsonPropertyName("at")]
    public TimeOnly At { get; init; } = new(22, 0);

    /// For a weekly schedule, the day of week.
    [JsonPropertyName("day")]
    public DayOfWeek Day { get; init; } = DayOfWeek.Sunday;

    /// Several days of the week on one weekly schedule, or none if the job posted
    /// an earlier form that named only one day.
    [JsonPropertyName("days")]
    public IReadOnlyList<DayOfWeek> Days { get; init; } = [];

    /// The days a weekly schedule runs on: the list it was given, falling back to
    /// a list built from <see cref="Day"/> when only that was posted. That
    /// fallback is what keeps a queued job written by an earlier build from
    /// firing on every day of the week.
    [JsonIgnore]
    public IReadOnlyList<DayOfWeek> WeekDays =>
        Days.Count > 0 ? Days.Distinct().OrderBy(d => (int)d).ToList() : [Day];

    /// For a monthly schedule, the day of the month.
    [JsonPropertyName("dayOfMonth")]
    public int DayOfMonth { get; init; } = 1;

    /// Every day at <paramref name="at"/>.
    public static Schedule EveryDay(TimeOnly at) => new() { Kind = ScheduleKind.Daily, At = at };

    /// The first moment after <paramref name="after"/> at which this schedule
    /// falls, in local time.
    public DateTime? NextAfter(DateTime after) => Kind switch
    {
        ScheduleKind.Daily => NextDaily(after),
        ScheduleKind.Weekly => NextWeekly(after),
        ScheduleKind.Monthly => NextMonthly(after),
        _ => null,
    };

    /// <summary>
    /// The candidate is today at the set time; if that is not strictly later than after, tomorrow's
    /// is taken, so a run at exactly the set time is not repeated. For 22:00 and after 22:00, the
    /// result is 22:00 the next day.
    /// </summary>
    private DateTime NextDaily(DateTime after)
    {
        var candidate = after.Date + At.ToTimeSpan();
        return candidate > after ? candidate : candidate.AddDays(1);
    }

    private DateTime NextWeekly(DateTime after)
    {
        // The next occurrence of any day on the schedule; the earliest one wins.
        var next = DateTime.MaxValue;
        foreach (var day in WeekDays)
        {
            var candidate = after.Date + At.ToTimeSpan();
            // Days ahead to the wanted weekday, 0 to 6; adding 7 keeps the difference non-negative
            // before the modulo. From Friday (5) to Monday (1) the offset is (1 - 5 + 7) % 7 = 3.
            var offset = ((int)day - (int)candidate.DayOfWeek + 7) % 7;
            candidate = candidate.AddDays(offset);
            // Today's slot already passed or falls exactly at after, so the same weekday a week on
            // is taken.
            if (candidate <= after) candidate = candidate.AddDays(7);
            if (candidate < next) next = candidate;
        }
        // WeekDays never comes back empty, so this is always a real day rather than MaxValue.
        return next;
    }

    private DateTime NextMonthly(DateTime after)
    {
        var candidate = InMonth(after.Year, after.Month);
        if (candidate > after) return candidate;
        // Goes to the first of the month before adding one, so AddMonths never shortens the day;
        // from 31 January it reaches 1 February.
        var next = after.Date.AddDays(-(after.Day - 1)).AddMonths(1);
        return InMonth(next.Year, next.Month);
    }

    private DateTime InMonth(int year, int month)
    {
        // A day past the month's end falls on its last day: 31 in a 30-day month gives the 30th,
        // and in February of a leap year the 29th. Values below 1 give the 1st.
        var day = Math.Clamp(DayOfMonth, 1, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, day) + At.ToTimeSpan();
    }
}
