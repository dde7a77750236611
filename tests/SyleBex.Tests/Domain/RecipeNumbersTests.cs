/*
 * Tests RecipeNumbers. Format rounds to at most four decimals and drops trailing zeros. TryParse
 * reads that text back to the value Round gives, and both ignore the thread's culture.
 */
using System;
using System.Globalization;
using System.Threading;
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;

namespace SyleBex.Tests.Domain;

public class RecipeNumbersTests
{
    /// <summary>
    /// -12345.678951 rounds to -12345.6790, which prints as "-12345.679". -0.00004 rounds to
    /// negative zero, which prints as "0".
    /// </summary>
    [Theory]
    [InlineData(1.23456, "1.2346")]
    [InlineData(3.0, "3")]
    [InlineData(-12345.678951, "-12345.679")]
    [InlineData(-0.00004, "0")]
    public void Format_WritesFourDecimalsAtMostAndParsesBackToRound(double v, string text)
    {
        Assert.Equal(text, RecipeNumbers.Format(v));
        Assert.True(RecipeNumbers.TryParse(text, out var back));
        Assert.Equal(RecipeNumbers.Round(v), back);
    }

    [Fact]
    public void Round_BreaksTiesAwayFromZeroAndNormalisesNegativeZero()
    {
        // 0.03125 is exact in binary, so it is a true tie at 4 dp.
        Assert.Equal(0.0313, RecipeNumbers.Round(0.03125));
        // Negative zero has its sign bit set, so an all-zero bit pattern proves that Round
        // returned positive zero.
        Assert.Equal(0L, BitConverter.DoubleToInt64Bits(RecipeNumbers.Round(-0.00004)));
    }

    [Fact]
    public void FormatAndTryParse_IgnoreThreadCulture()
    {
        var saved = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Under de-DE the comma is the decimal separator, so culture-dependent code would
            // print "1234,5" and would misread "2.5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("1234.5", RecipeNumbers.Format(1234.5));
            Assert.True(RecipeNumbers.TryParse("2.5", out var v));
            Assert.Equal(2.5, v);
        }
        finally { Thread.CurrentThread.CurrentCulture = saved; }
    }

    [Theory]
    [InlineData(" 1.5e3 ", true, 1500)]
    [InlineData("1,000", false, 0)]
    [InlineData(null, false, 0)]
    public void TryParse_AcceptsInvariantFloatOnly(string s, bool ok, double expected)
    {
        Assert.Equal(ok, RecipeNumbers.TryParse(s, out var v));
        Assert.Equal(expected, v);
    }
}
