namespace VelsaNia.Engine.Cli;

/// <summary>
/// Rozpoznání poziční části příkazové řádky: přepínače (<c>--nazev</c>) a hodnoty, které
/// jim patří, se z ní odříznou.
/// </summary>
public static class Arguments
{
    /// <param name="valueFlags">
    /// Přepínače, po kterých následuje hodnota (např. <c>--source</c>). Ostatní přepínače
    /// hodnotu neberou.
    /// </param>
    public static IReadOnlyList<string> Positional(
        IReadOnlyList<string> arguments, params string[] valueFlags)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(valueFlags);

        var positional = new List<string>(arguments.Count);
        for (var index = 0; index < arguments.Count; index++)
        {
            // Anything starting with "--", including a bare "--", is dropped. A single dash stays
            // positional.
            if (!arguments[index].StartsWith("--", StringComparison.Ordinal))
            {
                positional.Add(arguments[index]);
                continue;
            }

            // The value after a value flag is skipped even if it starts with "--". A value flag at
            // the very end skips nothing.
            if (index + 1 < arguments.Count
                && valueFlags.Contains(arguments[index],
                    StringComparer.OrdinalIgnoreCase))
                index++; // hodnota patří přepínači
        }

        return positional;
    }
}
