/*
 * Tests MagCalibration on the ellipsoid data from Samples. The fits must recover the known centre,
 * and the corrected readings must lie on one radius. The tests also cover the statistics helpers,
 * outlier and spike detection, and the rule that an inactive calibration leaves readings and
 * coefficients alone.
 */
using System;
using System.Linq;
using Xunit;

namespace OrientationFilter.Tests
{
    public class MagCalibrationTests
    {
        // Calibrates every sample through the interface and returns the magnitudes.
        static double[] CalibratedMagnitudes(ICalibrationRoutine routine, double[] x, double[] y, double[] z)
        {
            // Uses the index from x to read all three arrays, so the arrays must have the same
            // length.
            return x.Select((_, i) =>
            {
                double cx = x[i], cy = y[i], cz = z[i];
                Assert.True(routine.CalibrateVals(ref cx, ref cy, ref cz));
                return Samples.Magnitude(cx, cy, cz);
            }).ToArray();
        }

        [Fact]
        public void GenerateCorrectionFactorsFindsTheCentreAndCalibrateValsMapsToOneRadius()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);
            var calibration = new MagCalibration(x, y, z);
            ICalibrationRoutine routine = calibration;

            routine.GenerateCorrectionFactors();

            Samples.AssertCentre(calibration.OffsetMatrix.Column(0).ToArray());
            Assert.InRange(calibration.FitErrorPercentage, 0, 0.5);
            double[] radii = CalibratedMagnitudes(routine, x, y, z);
            Assert.InRange(radii.Max() / radii.Min(), 1, 1.01);
            // The semi-axes are 50, 40 and 60, so their geometric mean (120000)^(1/3) ≈ 49.3 is
            // the radius the corrected readings should average.
            Assert.Equal(Math.Pow(50 * 40 * 60, 1.0 / 3), radii.Average(), 0.3);
        }

        [Fact]
        public void CalibrationFreescaleStoresTheCentreAndMapsToTheMeanSemiAxis()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);
            var calibration = new MagCalibration(x, y, z);

            calibration.CalibrationFreescale(x, y, z);

            Samples.AssertCentre(calibration.OffsetMatrix.Column(0).ToArray());
            double meanAxis = Math.Pow(50 * 40 * 60, 1.0 / 3);
            foreach (double radius in CalibratedMagnitudes(calibration, x, y, z))
                Assert.Equal(meanAxis, radius, 0.3);
        }

        [Fact]
        public void TenParameterCalibrationFitsTheWholeInputEvenWhenLongerThanTheTrimmedRun()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);
            var calibration = new MagCalibration(x, y, z);

            // x[50..550] holds 500 of the 600 samples. Fitting all 600 afterwards must give an
            // error within 20% of the trimmed fit's error, which shows the longer input is used in
            // full.
            calibration.TenParameterCalibration(x[50..550], y[50..550], z[50..550]);
            double trimmedError = calibration.FitErrorPercentage;
            calibration.TenParameterCalibration(x, y, z);

            Assert.Equal(trimmedError, calibration.FitErrorPercentage, trimmedError * 0.2);
            Samples.AssertCentre(calibration.OffsetMatrix.Column(0).ToArray());
        }

        [Fact]
        public void CalibrationLiStoresTheCentreInBias()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);
            var calibration = new MagCalibration(x, y, z);

            calibration.CalibrationLi();

            Samples.AssertCentre(calibration.Bias);
        }

        [Fact]
        public void DataSpreadIsZeroOnASphereAndVariationIsTheCoefficientOfVariation()
        {
            // With zero noise this is an exact sphere of radius 45 at the origin, so the spread is
            // 0.
            var (x, y, z) = Samples.Ellipsoid(300, new double[3], new double[] { 45, 45, 45 }, 0);
            var calibration = new MagCalibration(x, y, z);

            Assert.Equal(0, calibration.GetDataSpread(), 1e-9);
            // The magnitudes are 9, 10 and 11, with mean 10. The sample standard deviation is
            // √((1+0+1)/2) = 1, so 1/10 = 0.1.
            Assert.Equal(0.1, calibration.GetMagnetometerVariation(new double[] { 9, 0, 0 }, new double[] { 0, 10, 0 }, new double[] { 0, 0, 11 }), 1e-12);
        }

        [Fact]
        public void FitGoodnessIsTheShortestOverTheLongestSemiAxis()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);

            // 40/60·100 ≈ 66.67%, with a tolerance of half a percent.
            Assert.Equal(40.0 / 60 * 100, new MagCalibration(x, y, z).GetFitGoodness(), 0.5);
        }

        [Fact]
        public void DetectOutliersFlagsOnlyARunWithFarReadings()
        {
            var (x, y, z) = Samples.Ellipsoid(1100, Samples.Centre, Samples.Axes);
            Assert.False(new MagCalibration(x, y, z).DetectOutliers());

            foreach (int i in new[] { 300, 500, 700 })
                x[i] = 1000;
            Assert.True(new MagCalibration(x, y, z).DetectOutliers());
        }

        // A flat run of 200 samples (100 after trimming) with the given x values at trimmed
        // indices 10 onwards.
        static MagCalibration Series(double[] spike, double zAtSpike = 300)
        {
            // According to the helper's comment, trimming drops 50 samples at the start, so raw
            // index 60 is trimmed index 10.
            double[] x = Enumerable.Repeat(100.0, 200).ToArray(), y = Enumerable.Repeat(200.0, 200).ToArray(), z = Enumerable.Repeat(300.0, 200).ToArray();
            spike.CopyTo(x, 60);
            z[60] = zAtSpike;
            return new MagCalibration(x, y, z);
        }

        [Fact]
        public void SpikeDetectorCountsTheSpikeLengthAndSkipsZeroComponents()
        {
            var (x, y, z) = Samples.Ellipsoid(600, Samples.Centre, Samples.Axes);
            Assert.Equal(0, new MagCalibration(x, y, z).SpikeDetector());

            // One spiked sample counts as 1 and two in a row count as 2. Setting z to 0 at the
            // spike gives 0, matching the test name's claim that samples with a zero component are
            // skipped.
            Assert.Equal(1, Series(new double[] { 600 }).SpikeDetector());
            Assert.Equal(2, Series(new double[] { 600, 600 }).SpikeDetector());
            Assert.Equal(0, Series(new double[] { 600 }, zAtSpike: 0).SpikeDetector());
        }

        [Fact]
        public void AnInactiveCalibrationLeavesReadingsAndCoefficientsUntouched()
        {
            // An empty x array is enough to leave Active false, even though y and z each have a
            // sample.
            var calibration = new MagCalibration(new double[0], new double[] { 1 }, new double[] { 1 });
            ICalibrationRoutine routine = calibration;

            routine.GenerateCorrectionFactors();
            double x = 10, y = -5, z = 3;

            Assert.True(routine.CalibrateVals(ref x, ref y, ref z));
            Assert.Equal((10.0, -5.0, 3.0), (x, y, z));
            // The matrices stay null, so GenerateCorrectionFactors returned without fitting
            // anything.
            Assert.Null(calibration.OffsetMatrix);
            Assert.Null(calibration.WinvMatrix);
        }
    }
}
