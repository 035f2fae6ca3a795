using System.Globalization;
using System.Text.RegularExpressions;

namespace BakeryManager.Data;

/// <summary>
/// What a bank transfer slip can be read for by the phone, with no server behind it: the Total is
/// the one figure that can be picked out by a pattern
/// </summary>
public static class SlipText
{
    /// <summary>
    /// An amount a pattern can find. USD is named on slips before its number (USD $250), after it
    /// (3,636.36 USD), or as a $ sign on the figure
    /// </summary>
    public record Amount(decimal Value, bool Usd);

    /// <summary>
    /// A figure needs thousands commas or two decimals, as in "1,013" or "250.00", so a bare "250"
    /// is never found.
    /// </summary>
    private static readonly Regex Money = new(
        @"(?<before>MVR|USD|Rf\.?|\$)?\s*(?<number>\d{1,3}(?:,\d{3})+(?:\.\d{2})?|\d+\.\d{2})\s*(?<after>MVR|USD)?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The amount that moved. A line that names a fee, a charge, a balance left in the account or
    /// what is available is skipped, and the amount beside a word that means what was sent is the
    /// one to use. Failing that, the first amount on the slip is the one
    /// </summary>
    public static Amount? AmountIn(IReadOnlyList<string> lines)
    {
        Amount? firstFigure = null;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            /* The word can sit on the line before the figure, as in "AMOUNT\nMVR 1,013.11" */
            var reading = line + " " + (i > 0 ? lines[i - 1] : "");
            // Only this line is tested for these words, so a fee word on the line above does not
            // skip the figure.
            if (Regex.IsMatch(line, @"(?i)fee|charge|balance|available"))
                continue;
            foreach (Match m in Money.Matches(line))
            {
                var currency = (m.Groups["before"].Value + m.Groups["after"].Value).ToUpperInvariant();
                // A number with no currency beside it is skipped, so dates and account numbers are
                // not taken as amounts. Zero or a negative value is skipped as well.
                if (currency.Length == 0 || !decimal.TryParse(m.Groups["number"].Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value <= 0)
                    continue;
                var figure = new Amount(value, currency.Contains("USD") || currency.Contains('$'));
                // The word may sit on this line or the one above, because reading holds both.
                if (Regex.IsMatch(reading, @"(?i)amount|total|paid|transferred|sent"))
                    return figure;
                // Only the first currency figure is kept as the fallback, and later ones never
                // replace it.
                firstFigure ??= figure;
            }
        }
        return firstFigure;
    }
}
