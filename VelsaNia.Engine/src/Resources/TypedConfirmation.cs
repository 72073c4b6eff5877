using System.Globalization;
using System.Text;

namespace VelsaNia.Engine.Resources;

/// <summary>
/// Srovnání textu napsaného uživatelem s očekávaným potvrzením.
/// Na velikosti písmen, diakritice ani počtu mezer nezáleží.
/// </summary>
public static class TypedConfirmation
{
    public static bool Matches(string? typed, string expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // A null typed value normalizes to an empty string, so it matches only an expected value
        // that is empty after normalization.
        return string.Equals(Normalize(typed), Normalize(expected), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Odstraní diakritiku a srovná mezery, ať nezáleží na rozvržení klávesnice.</summary>
    private static string Normalize(string? text)
    {
        // FormD splits accented letters into a base letter and combining marks, so the filter
        // below can drop the marks; e.g. "é" becomes "e".
        var decomposed = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }

        // A null separator splits on any whitespace, and RemoveEmptyEntries drops leading,
        // trailing and repeated whitespace; e.g. "  a \t b " becomes "a b".
        return string.Join(' ', builder.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
