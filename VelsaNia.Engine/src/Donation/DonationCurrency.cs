using VelsaNia.Engine.Resources;
using System.Globalization;

namespace VelsaNia.Engine.Donation;

/// <summary>
/// Měna daru: kód, symbol, předvolené částky a výchozí vlastní částka.
/// </summary>
public sealed record DonationCurrency(string Code, string Symbol, int[] Presets, int DefaultCustom);

/// <summary>
/// Údaje pro podporu MoBu darem: bankovní účet, QR platba a odkazy na platební služby.
/// </summary>
public static class DonationInfo
{
    /// <summary>
    /// Presets and the default custom amount are in whole units of the currency.
    /// </summary>
    public static readonly DonationCurrency Czk = new("CZK", "CZK", [100, 200, 500], 1000);
    public static readonly DonationCurrency Eur = new("EUR", "€", [5, 10, 20], 40);
    public static readonly DonationCurrency Usd = new("USD", "$", [5, 10, 20], 40);

    public const string Iban = "CZ0000000000000000000000";
    public const string AccountDisplay = "0000000000/0000";
    public const string IbanDisplay = "CZ00 0000 0000 0000 0000 0000";
    public const string RevolutUrl = "https://revolut.me/exampleuser";
    private const string PayPalBase = "https://paypal.me/exampleuser";

    /// <summary>
    /// Výchozí měna podle jazyka UI: čeština → CZK, jinak EUR.
    /// </summary>
    public static DonationCurrency DefaultCurrency()
        => Strings.Culture.TwoLetterISOLanguageName == "cs" ? Czk : Eur;

    /// <summary>
    /// Řetězec pro QR platbu (SPD): účet, kladná částka s desetinnou tečkou,
    /// měna a zpráva.
    /// </summary>
    public static string BuildSpd(decimal? amount, string currencyCode = "CZK", string? message = null)
    {
        // A null message falls back to the localized text; an empty string is kept as given.
        message ??= Strings.DonateSpdMessage;
        string p = $"SPD*1.0*ACC:{Iban}";
        // The amount is left out when null, zero or negative, so the payer enters it; invariant
        // culture keeps a dot as the decimal separator, for example 150.5 gives "AM:150.50".
        if (amount is > 0m) p += $"*AM:{amount.Value.ToString("0.00", CultureInfo.InvariantCulture)}";
        // The message is inserted as is, so it must not contain the "*" field separator.
        return $"{p}*CC:{currencyCode}*MSG:{message}";
    }

    /// <summary>
    /// Odkaz na PayPal.me; s kladnou částkou ji připojí i s měnou,
    /// celé částky bez desetin.
    /// </summary>
    public static string PayPalLink(decimal? amount, string currencyCode = "CZK")
    {
        // With no positive amount the bare link is returned, and the currency is not added.
        if (amount is not > 0m) return PayPalBase;
        decimal a = amount.Value;
        // Whole amounts drop their decimals: 20 gives "20EUR", while 12.5 gives "12.50EUR".
        string num = a == decimal.Truncate(a)
            ? ((long)a).ToString(CultureInfo.InvariantCulture)
            : a.ToString("0.00", CultureInfo.InvariantCulture);
        return $"{PayPalBase}/{num}{currencyCode}";
    }
}
