/*
 * Calculates decibel magnitude curves for plotting. Peaking EQ bands use the analog peaking biquad
 * formula. High-pass and low-pass crossovers are Butterworth, Bessel or Chebyshev responses whose
 * order comes from a stored dB-per-octave slope. ComputeTotalDb adds the dB values of every
 * non-zero band and both crossovers at a single frequency. All crossover families share a
 * normalized low-pass prototype in MagnitudeDb, and the high-pass is obtained by inverting the
 * frequency ratio. Scale tables computed once at type initialization shift the Bessel and
 * Chebyshev prototypes so that every family reads about -3.01 dB at omega 1.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Tuner.Core.Models;

namespace Tuner.Core
{
    /// <summary>
    /// Pure math helpers for visualizing filter magnitude response.
    /// </summary>
    public static class FilterResponse
    {
        /// <summary>
        /// Maps a stored slope (dB/oct value as a signed byte) to the corresponding filter order.
        /// </summary>
        public static int SlopeDbToOrder(int slopeDb)
        {
            // Non-negative slopes mean no filter, which is order 0. Otherwise the nearest table
            // entry from index 1 on wins, and ties keep the earlier entry. For example, -40 is 4
            // from -36 and 8 from -48, giving order 6; -42 is equally near both and also gives 6;
            // anything steeper than -48 gives 8.
            if (slopeDb >= 0) return 0;
            int best = 0;
            int bestDiff = int.MaxValue;
            for (int i = 1; i < SlopeTable.Length; i++)
            {
                int diff = Math.Abs(slopeDb - SlopeTable[i]);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }
            return OrderTable[best];
        }

        /// <summary>
        /// Computes the magnitude response of a peaking biquad in dB.
        /// </summary>
        public static double PeakingEqDb(double f, double f0, double gainDb, double q)
        {
            // An invalid centre frequency or Q, or zero gain, contributes a flat 0 dB.
            if (f0 <= 0 || q <= 0) return 0.0;
            if (gainDb == 0) return 0.0;
            // A = 10^(gain/40) is the square root of the linear gain, and num/den is the squared
            // magnitude. At f = f0 that ratio is A^4, so the result equals gainDb exactly; for
            // example, 6 dB in gives 6 dB out.
            double a = Math.Pow(10.0, gainDb / 40.0);
            double ratio = f / f0;
            double ratioSq = ratio * ratio;
            double numT = (1.0 - ratioSq) * (1.0 - ratioSq);
            double num = numT + (a * ratio / q) * (a * ratio / q);
            double den = numT + (ratio / (a * q)) * (ratio / (a * q));
            if (den <= 0) return 0.0;
            return 10.0 * Math.Log10(num / den);
        }

        /// <summary>
        /// High-pass protection magnitude response.
        /// </summary>
        public static double HighPassDb(double f, double fc, int slopeDb, int type)
        {
            // Order 0 or a non-positive cutoff disables the filter.
            int order = SlopeDbToOrder(slopeDb);
            if (order <= 0 || fc <= 0) return 0.0;
            // At zero frequency the ratio fc / f is undefined, so a fixed -400 dB is returned
            // instead.
            if (f <= 0) return DcStopDb;
            // Inverting the ratio turns the low-pass prototype into a high-pass, so at f = fc/2
            // the prototype is evaluated at omega 2.
            return MagnitudeDb(order, fc / f, type);
        }

        /// <summary>
        /// Low-pass protection magnitude response.
        /// </summary>
        public static double LowPassDb(double f, double fc, int slopeDb, int type)
        {
            int order = SlopeDbToOrder(slopeDb);
            if (order <= 0 || fc <= 0) return 0.0;
            // Evaluates the prototype at DC. There Butterworth, Bessel and odd-order Chebyshev
            // give 0 dB, and even-order Chebyshev gives -0.1 dB of ripple.
            if (f <= 0) return MagnitudeDb(order, 0.0, type);
            return MagnitudeDb(order, f / fc, type);
        }

        /// <summary>
        /// Computes the cumulative magnitude response (summation of all EQ bands and crossovers).
        /// </summary>
        public static double ComputeTotalDb(
            double freq,
            IEnumerable<Band> bands,
            double hpFreq, int hpSlope, int hpType,
            double lpFreq, int lpSlope, int lpType)
        {
            double total = 0.0;
            if (bands != null)
            {
                foreach (var band in bands)
                {
                    // Null or zero-gain bands are skipped. Gain is stored in hundredths of a dB
                    // and Q in tenths, so Gain 350 and Q 14 become 3.5 dB and 1.4.
                    if (band == null || band.Gain == 0) continue;
                    total += PeakingEqDb(freq, band.Frequency, band.Gain / 100.0, band.Q / 10.0);
                }
            }
            total += HighPassDb(freq, hpFreq, hpSlope, hpType);
            total += LowPassDb(freq, lpFreq, lpSlope, lpType);
            return total;
        }

        /// <summary>
        /// These type codes are accepted by HighPassDb and LowPassDb; any other value is treated as
        /// Butterworth.
        /// </summary>
        public const int TypeButterworth = 0;
        public const int TypeBessel = 1;
        public const int TypeChebyshev = 2;

        public const double ChebyshevRippleDb = 0.1;
        public const bool BesselNormalizedByMagnitude = true;
        public const bool ChebyshevNormalizedByMagnitude = true;

        /// <summary>
        /// This is -10·log10(2), the half-power level each family is normalized to at omega 1.
        /// </summary>
        public const double CutoffAttenuationDb = -3.010299956639812;

        public const int MaxOrder = 8;

        private const double DcStopDb = -400.0;

        /// <summary>
        /// Parallel tables: the slope at index i maps to the order at the same index, and order 7
        /// is skipped.
        /// </summary>
        private static readonly int[] SlopeTable = { 0, -6, -12, -18, -24, -30, -36, -48 };
        private static readonly int[] OrderTable = { 0, 1, 2, 3, 4, 5, 6, 8 };

        private static readonly double[] ChebyshevScales = SolveChebyshevScales(ChebyshevRippleDb);

        /// <summary>
        /// Coefficients of the reverse Bessel polynomial for orders 0 to 8, in ascending powers of
        /// s. The constant term is the polynomial's value at s = 0 and normalizes DC gain to 0 dB.
        /// </summary>
        private static readonly double[][] BesselCoeffs = new double[][]
        {
            new double[] { 1 },
            new double[] { 1, 1 },
            new double[] { 3, 3, 1 },
            new double[] { 15, 15, 6, 1 },
            new double[] { 105, 105, 45, 10, 1 },
            new double[] { 945, 945, 420, 105, 15, 1 },
            new double[] { 10395, 10395, 4725, 1260, 210, 21, 1 },
            new double[] { 135135, 135135, 62370, 17325, 3150, 378, 28, 1 },
            new double[] { 2027025, 2027025, 945945, 270270, 51975, 6930, 630, 36, 1 },
        };

        /// <summary>
        /// This field must stay below BesselCoeffs, because static fields initialize in textual
        /// order and the solver reads that table.
        /// </summary>
        private static readonly double[] BesselScales = SolveBesselScales();

        private static double MagnitudeDb(int order, double omega, int type)
        {
            // Before dispatch, orders above 8 are clamped to 8, negative omega becomes 0, and NaN
            // yields 0 dB.
            if (order <= 0) return 0.0;
            if (order > MaxOrder) order = MaxOrder;
            if (omega < 0) omega = 0;
            if (double.IsNaN(omega)) return 0.0;

            switch (type)
            {
                case TypeBessel:
                    return BesselDb(order, omega);
                case TypeChebyshev:
                    return ChebyshevDb(order, omega);
                default:
                    return ButterworthDb(order, omega);
            }
        }

        private static double ButterworthDb(int order, double omega)
        {
            if (omega <= 0) return 0.0;
            // This is log10 of omega^(2n). Above 300 the power would overflow a double, so the
            // asymptote -20·n·log10(omega) is used. Otherwise, order 4 at omega 2 gives
            // -10·log10(257), about -24.1 dB.
            double log = 2.0 * order * Math.Log10(omega);
            if (log > 300.0) return -10.0 * log;
            return -10.0 * Math.Log10(1.0 + Math.Pow(omega, 2.0 * order));
        }

        private static double[] SolveChebyshevScales(double rippleDb)
        {
            double[] scales = new double[MaxOrder + 1];
            for (int i = 0; i <= MaxOrder; i++) scales[i] = 1.0;
            // d is epsilon squared, about 0.0233 for 0.1 dB of ripple. Each scale is
            // cosh(acosh(1/epsilon)/n), the point where the order-n response crosses -3.01 dB, so
            // multiplying omega by it moves that crossing to omega 1.
            double d = Math.Pow(10.0, rippleDb / 10.0) - 1.0;
            if (d <= 0.0) return scales;
            double ratio = 1.0 / Math.Sqrt(d);
            if (ratio <= 1.0) return scales;
            double a = Acosh(ratio);
            for (int n = 1; n <= MaxOrder; n++) scales[n] = Math.Cosh(a / n);
            return scales;
        }

        private static double ChebyshevDb(int order, double omega)
        {
            return ChebyshevMagDb(order, omega * ChebyshevScales[order], ChebyshevRippleDb);
        }

        private static double ChebyshevMagDb(int order, double omega, double rippleDb)
        {
            double epsSq = Math.Pow(10.0, rippleDb / 10.0) - 1.0;
            if (epsSq <= 0.0) return ButterworthDb(order, omega);
            // In the passband the Chebyshev polynomial is cos(n·acos(omega)), so the response
            // ripples between 0 and -rippleDb.
            if (omega <= 1.0)
            {
                double v = Math.Cos(order * Math.Acos(omega));
                return -10.0 * Math.Log10(1.0 + epsSq * v * v);
            }
            double arg = order * Acosh(omega);
            // Large arguments use cosh(x) ≈ e^x / 2 in log form and drop the 1, which avoids
            // overflow in Math.Cosh.
            if (arg > 300.0)
            {
                double expMant = (arg - Math.Log(2.0)) / Math.Log(10.0);
                return -(10.0 * Math.Log10(epsSq) + 20.0 * expMant);
            }
            double ch = Math.Cosh(arg);
            return -10.0 * Math.Log10(1.0 + epsSq * ch * ch);
        }

        private static double Acosh(double x)
        {
            if (x <= 1.0) return 0.0;
            // Inputs at or below 1 return 0, and large inputs use ln(2x) so that x*x cannot
            // overflow.
            if (x > 1e8) return Math.Log(2.0 * x);
            return Math.Log(x + Math.Sqrt(x * x - 1.0));
        }

        private static double[] SolveBesselScales()
        {
            double[] scales = new double[MaxOrder + 1];
            for (int n = 1; n <= MaxOrder; n++)
            {
                // Bisects the scale between 1e-6 and 10000 for at most 200 steps, or until the
                // interval is narrower than 1e-14. A scale whose response at omega 1 is still
                // above -3.01 dB is too small, so lo moves up. Index 0 stays 0 and is never read,
                // because MagnitudeDb returns early for order 0.
                double lo = 1e-6;
                double hi = 10000.0;
                for (int i = 0; i < 200 && (hi - lo) > 1e-14; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    double mag = BesselMagDb(n, 1.0, mid);
                    if (mag > CutoffAttenuationDb) lo = mid; else hi = mid;
                }
                scales[n] = 0.5 * (lo + hi);
            }
            return scales;
        }

        private static double BesselDb(int order, double omega)
        {
            return BesselMagDb(order, omega, BesselScales[order]);
        }

        private static double BesselMagDb(int order, double omega, double scale)
        {
            double[] coeffs = BesselCoeffs[order];
            // Stretches omega by the order's scale, or by the trial value while bisecting.
            double w = omega * scale;
            if (w <= 0) return 0.0;
            // Far above cutoff the s^n term dominates, so |H| is about c0 / w^n; this avoids
            // overflow in the complex sum.
            if (w > 1e30) return 20.0 * Math.Log10(coeffs[0]) - 20 * order * Math.Log10(w);

            Complex t = new Complex(0, w);
            Complex sum = Complex.Zero;
            // Horner's method evaluates the polynomial at s = j·w, starting from the highest
            // coefficient.
            for (int i = coeffs.Length - 1; i >= 0; i--)
            {
                sum = sum * t + coeffs[i];
            }
            double mag = sum.Magnitude;
            if (mag <= 0 || double.IsNaN(mag) || double.IsInfinity(mag))
            {
                return 20.0 * Math.Log10(coeffs[0]) - 20 * order * Math.Log10(w);
            }
            // Returns the magnitude of c0 divided by the polynomial value, which is 0 dB at DC.
            return 20.0 * Math.Log10(coeffs[0] / mag);
        }
    }
}
