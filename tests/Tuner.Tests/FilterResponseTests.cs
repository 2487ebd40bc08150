/*
 * Checks FilterResponse's curve math directly, with no device involved. It covers slope-to-order
 * mapping, cutoff attenuation for each filter type, guarded edge inputs, and how band and filter
 * responses add up.
 */
using Tuner.Core;
using Tuner.Core.Models;
using Xunit;

namespace Tuner.Tests;

/// <summary>The curve math behind the EQ and crossover curves.</summary>
public class FilterResponseTests
{
    /// <summary>
    /// The cases fix the mapping, including that a positive slope gives order 0 and that -42 gives
    /// 6 rather than 7.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(6, 0)]
    [InlineData(-12, 2)]
    [InlineData(-42, 6)]
    [InlineData(-60, 8)]
    [InlineData(-3, 1)]
    public void SlopeMapsToTheNearestOrder(int slope, int order)
    {
        Assert.Equal(order, FilterResponse.SlopeDbToOrder(slope));
    }

    [Theory]
    [InlineData(FilterResponse.TypeButterworth)]
    [InlineData(FilterResponse.TypeBessel)]
    [InlineData(FilterResponse.TypeChebyshev)]
    public void EveryTypeIsHalfPowerAtItsCutoff(int type)
    {
        Assert.Equal(FilterResponse.CutoffAttenuationDb, FilterResponse.LowPassDb(1000, 1000, -24, type), 3);
        Assert.Equal(FilterResponse.CutoffAttenuationDb, FilterResponse.HighPassDb(80, 80, -12, type), 3);
        Assert.True(FilterResponse.LowPassDb(4000, 1000, -24, type) < -20);
    }

    [Fact]
    public void BypassedOrDcInputsStayFinite()
    {
        // Slope 0 bypasses the filter at 0 dB, and a high-pass at 0 Hz returns a -400 floor
        // instead of negative infinity.
        Assert.Equal(0, FilterResponse.HighPassDb(10, 100, 0, 0));
        Assert.Equal(-400, FilterResponse.HighPassDb(0, 100, -12, 0));
        Assert.Equal(0, FilterResponse.LowPassDb(0, 100, -48, FilterResponse.TypeBessel), 6);
        Assert.True(double.IsFinite(FilterResponse.LowPassDb(1e9, 20, -48, FilterResponse.TypeBessel)));
    }

    [Fact]
    public void TotalAddsBandsInHundredthsOfDbWithTheFilters()
    {
        // Gain is in hundredths of a dB and Q in tenths, so 600 and 14 give the 6 dB, Q 1.4 peak
        // checked next.
        var bands = new[] { new Band { Frequency = 1000, Gain = 600, Q = 14 }, new Band { Frequency = 100, Gain = 0, Q = 7 } };
        Assert.Equal(6.0, FilterResponse.PeakingEqDb(1000, 1000, 6, 1.4), 6);
        Assert.Equal(6.0, FilterResponse.ComputeTotalDb(1000, bands, 20, 0, 0, 20000, 0, 0), 6);
        Assert.Equal(6.0 + FilterResponse.CutoffAttenuationDb,
            FilterResponse.ComputeTotalDb(1000, bands, 1000, -12, 0, 20000, 0, 0), 6);
    }
}
