/*
 * Pins down how LookValues cleans look settings. CleanColor turns colour text into upper-case
 * #RRGGBB or returns the given fallback, and CleanOpacity turns any double into a whole percent
 * from 0 to 100.
 */
using AX.Base;

namespace AX.Tests;

public class LooksTests
{
    [Fact]
    public void Colours_read_as_RRGGBB_from_short_long_alpha_and_named_forms_else_the_fallback()
    {
        // Each of the three short digits is doubled, so f, a, 0 become FF, AA, 00.
        Assert.Equal("#FFAA00", LookValues.CleanColor("#fa0", "#000000"));
        Assert.Equal("#12AB56", LookValues.CleanColor(" #12ab56 ", "#000000"));
        Assert.Equal("#12AB56", LookValues.CleanColor("#8012ab56", "#000000"));   // the alpha is the look's opacity, not its colour
        Assert.Equal("#FFFFFF", LookValues.CleanColor("White", "#000000"));
        Assert.Equal("#808080", LookValues.CleanColor("grey", "#000000"));
        // Each of these gets the fallback: wrong digit counts, non-hex digits, a missing hash,
        // function syntax and ten digits.
        foreach (var bad in new[] { null, "", "#", "#12345", "#GG0000", "12AB56", "rgb(1,2,3)", "#12ab56ff00" })
            Assert.Equal("#000000", LookValues.CleanColor(bad, "#000000"));
    }

    [Fact]
    public void Opacity_is_whole_percent_in_range_and_a_non_number_is_opaque()
    {
        // 49.6 rounds up to 50 rather than truncating to 49.
        Assert.Equal(50, LookValues.CleanOpacity(49.6));
        Assert.Equal(0, LookValues.CleanOpacity(-5));
        Assert.Equal(100, LookValues.CleanOpacity(140));
        // NaN and negative infinity read as fully opaque, unlike -5, which clamps to 0.
        Assert.Equal(100, LookValues.CleanOpacity(double.NaN));
        Assert.Equal(100, LookValues.CleanOpacity(double.NegativeInfinity));
    }
}
