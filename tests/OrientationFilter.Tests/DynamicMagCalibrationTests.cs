/*
 * Tests DynamicMagCalibration. TenParameterCalibration keeps a new fit only when its error beats
 * the error passed in, and a fit that is not an ellipsoid sets the matrix to the identity.
 * CalibrateVals subtracts the offset and then multiplies by the matrix, and ResetHardIron and
 * ResetSoftIron each undo one of those steps. Every fit that is accepted writes a dated log file,
 * so the class cleans up through IDisposable.
 */
using System;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace OrientationFilter.Tests
{
    // Every accepted fit appends to the dated log in the working directory; each test removes it.
    public class DynamicMagCalibrationTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so each test's
        /// log files are deleted before the next test runs.
        /// </summary>
        public void Dispose()
        {
            foreach (string log in Directory.GetFiles(".", "CalibrationLog-*.txt"))
                File.Delete(log);
        }

        /// <summary>
        /// Fits 500 samples of the given ellipsoid, compared against the caller's error bar.
        /// </summary>
        static void Fit(DynamicMagCalibration calibration, double[] centre, double[] axes, double lastFitError)
        {
            var (x, y, z) = Samples.Ellipsoid(500, centre, axes);
            calibration.TenParameterCalibration(0, x.ToList(), y.ToList(), z.ToList(), lastFitError);
        }

        [Fact]
        public void TenParameterCalibrationKeepsOnlyAFitBetterThanTheLastError()
        {
            var calibration = new DynamicMagCalibration();

            // A new instance's own FitErrorPercentage is used as the bar, and the test expects
            // this first fit to be accepted.
            Fit(calibration, Samples.Centre, Samples.Axes, calibration.FitErrorPercentage);

            Samples.AssertCentre(calibration.OffsetMatrix.Column(0).ToArray());
            Assert.InRange(calibration.FitErrorPercentage, 0, 0.5);
            // The quadric is normalised to determinant 1, so its square root has determinant 1.
            Assert.Equal(1, calibration.WinvMatrix.Determinant(), 3);
            Assert.True(File.Exists($"CalibrationLog-{DateTime.Now:yyyy-MM-dd}.txt"));

            Matrix<double> offset = calibration.OffsetMatrix, matrix = calibration.WinvMatrix;
            double error = calibration.FitErrorPercentage;
            // A different sphere, with a bar one tenth of the error just stored, must be rejected.
            // Assert.Same checks that the same matrix objects are still held, not just equal
            // values.
            Fit(calibration, new double[] { -5, 5, 0 }, new double[] { 30, 30, 30 }, error / 10);

            Assert.Same(offset, calibration.OffsetMatrix);
            Assert.Same(matrix, calibration.WinvMatrix);
            Assert.Equal(error, calibration.FitErrorPercentage);
        }

        [Fact]
        public void AFitThatIsNoEllipsoidResetsTheMatrixToTheIdentity()
        {
            var calibration = new DynamicMagCalibration();
            // A hyperboloid of one sheet, x² + y² − z² = 400, centred at the origin.
            var points = Enumerable.Range(0, 400).Select(i => (h: -30 + 60.0 * i / 399, phi: 0.7 * i)).ToArray();
            var x = points.Select(p => Math.Sqrt(400 + p.h * p.h) * Math.Cos(p.phi)).ToList();
            var y = points.Select(p => Math.Sqrt(400 + p.h * p.h) * Math.Sin(p.phi)).ToList();
            var z = points.Select(p => p.h).ToList();

            // A bar of 1000 lets the fit be accepted, so the identity matrix comes from the
            // non-ellipsoid case and not from a rejected fit.
            calibration.TenParameterCalibration(0, x, y, z, 1000);

            Assert.True(calibration.FitErrorPercentage < 1000);
            Assert.Equal(Matrix<double>.Build.DenseIdentity(3), calibration.WinvMatrix);
        }

        [Fact]
        public void CalibrateValsAppliesOffsetAndMatrixUntilEachIsReset()
        {
            var calibration = new DynamicMagCalibration();
            // Worked example: (11,12,13) − (1,2,3) = (10,10,10), times 2 gives (20,20,20). With
            // the offset reset it is 2·(11,12,13) = (22,24,26). With the matrix also reset the
            // reading is unchanged.
            calibration.OffsetMatrix = Matrix<double>.Build.DenseOfColumnArrays(new double[] { 1, 2, 3 });
            calibration.WinvMatrix = Matrix<double>.Build.DenseDiagonal(3, 3, 2);

            (double, double, double) Apply()
            {
                double x = 11, y = 12, z = 13;
                Assert.True(calibration.CalibrateVals(ref x, ref y, ref z));
                return (x, y, z);
            }

            Assert.Equal((20.0, 20.0, 20.0), Apply());
            calibration.ResetHardIron();
            Assert.Equal((22.0, 24.0, 26.0), Apply());
            calibration.ResetSoftIron();
            Assert.Equal((11.0, 12.0, 13.0), Apply());
        }
    }
}
