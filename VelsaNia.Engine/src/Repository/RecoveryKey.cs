using System.Security.Cryptography;
using System.Text;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Wiederherstellungsschlüssel: 30 Zeichen Base32 in Fünfergruppen. Die
/// Gruppen sind Prüfsummen-light — eine falsche Länge fällt beim Abtippen auf.
/// </summary>
public static class RecoveryKey
{
    /// <summary>
    /// The alphabet has 32 characters without I, L, O and U, so each character carries 5 bits and
    /// 30 characters give 150 bits.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupSize = 5;
    private const int Groups = 6;

    /// <summary>Zeichen, ohne Trennstriche.</summary>
    public const int Length = GroupSize * Groups;

    public static string Generate()
    {
        // Capacity is 30 characters plus 5 dashes, giving 35.
        var text = new StringBuilder(Length + Groups - 1);
        // RandomNumberGenerator statt Random: der Schlüssel schützt das Backup.
        for (int i = 0; i < Length; i++)
        {
            // A dash goes before indices 5, 10, 15, 20 and 25, giving six groups of five.
            if (i > 0 && i % GroupSize == 0) text.Append('-');
            text.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }
        return text.ToString();
    }

    /// <summary>
    /// Tastaturtext in die Schlüsselform überführen: Großschrift, Trennstriche und
    /// Leerzeichen weg, verwechselbare Zeichen auf ihre unverwechselbare Form
    /// abbilden. I und L lesen beim Abtippen von der Karte wie 1, O wie 0 — die
    /// Crockford-Regel, die Base32 in Wiederherstellungsschlüsseln erfüllt.
    /// Zeichen außerhalb des Alphabets fallen weg.
    /// </summary>
    public static string Normalize(string? typed)
    {
        // Empty or whitespace-only input returns an empty string, which LooksLikeKey then rejects.
        if (string.IsNullOrWhiteSpace(typed)) return string.Empty;
        var text = new StringBuilder(Length);
        foreach (char raw in typed)
        {
            char c = char.ToUpperInvariant(raw);
            // The mapping runs after upper-casing, so lowercase i, l and o are covered as well.
            c = c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c,
            };
            // U is not in the alphabet and is dropped rather than mapped; dashes and spaces are
            // dropped the same way.
            if (Alphabet.Contains(c, StringComparison.Ordinal)) text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>Glatt 30 Zeichen des Alphabets nach der Normalisierung.</summary>
    public static bool LooksLikeKey(string? typed) => Normalize(typed).Length == Length;

    /// <summary>Den normalisierten Schlüssel mit Trennstrichen darstellen.</summary>
    public static string Format(string normalized)
    {
        ArgumentNullException.ThrowIfNull(normalized);
        // Input of any length is accepted; a final group can be shorter than five characters.
        var text = new StringBuilder(normalized.Length + Groups);
        for (int i = 0; i < normalized.Length; i++)
        {
            if (i > 0 && i % GroupSize == 0) text.Append('-');
            text.Append(normalized[i]);
        }
        return text.ToString();
    }
}
