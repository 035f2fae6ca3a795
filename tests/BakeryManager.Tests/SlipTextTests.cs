/*
 * Checks SlipText.AmountIn, which scans the text lines of a transfer slip for the amount that
 * moved and reports whether it was in dollars. It returns null when no figure sits next to a
 * currency, or when that figure is zero.
 */
using System.Globalization;
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class SlipTextTests
{
    [Fact]
    public void AmountIn_ReadsTheAmountOffATransferSlip()
    {
        string[] slip = ["Transfer successful", "From: AISHATH A.", "To: SWEET BAKES", "Amount", "MVR 1,013.11",
                         "Fee", "MVR 5.00", "Date 14/06/2026 10:15", "Reference BLAZ123456"];

        // The Fee line's 5.00 and the numbers in the date and reference are passed over, and the
        // amount under the Amount line is picked.
        Assert.Equal(new SlipText.Amount(1013.11m, false), SlipText.AmountIn(slip));
    }

    /// <summary>
    /// A $ sign counts as USD, just like the word.
    /// </summary>
    [Theory]
    [InlineData("Fee MVR 5.00|Balance MVR 12,000.00|MVR 650.00", "650", false)]  // fee and balance lines skipped
    [InlineData("3,636.36 USD|Total MVR 56,072.67", "56072.67", false)]         // the amount word beats the first figure
    [InlineData("Amount USD 250.00", "250", true)]
    [InlineData("Sent $1,200", "1200", true)]
    [InlineData("Ref 1234567890|Date 14/06/2026|250|Reward points 1,250", null, false)]  // no figure with a currency
    [InlineData("Amount MVR 0.00", null, false)]
    public void AmountIn_PicksTheFigureThatMoved(string lines, string? value, bool usd) =>
        Assert.Equal(value is null ? null : new SlipText.Amount(decimal.Parse(value, CultureInfo.InvariantCulture), usd), SlipText.AmountIn(lines.Split('|')));
}
