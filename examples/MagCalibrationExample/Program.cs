/*
 * Runs every job of the library once on a CSV file with one magnetometer sample per line, x,y,z,
 * and prints each result with a label.
 * Usage: dotnet run --project examples/MagCalibrationExample -- samples.csv
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using OrientationFilter;

// Blank lines are dropped. Each value is parsed with the invariant culture, so a point is read as
// the decimal separator whatever the machine's locale.
double[][] rows = File.ReadAllLines(args[0])
    .Where(line => line.Trim().Length > 0)
    .Select(line => line.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
    .ToArray();
// The columns are split into three parallel arrays because the calibration constructor and the fit
// methods take x, y and z separately.
double[] xs = rows.Select(r => r[0]).ToArray();
double[] ys = rows.Select(r => r[1]).ToArray();
double[] zs = rows.Select(r => r[2]).ToArray();

var calibration = new MagCalibration(xs, ys, zs);
ICalibrationRoutine routine = calibration;
// With no samples the constructor leaves Active false. The demo then shows a reading passing
// through unchanged and stops, because the code below reads xs[0] to xs[2].
if (!calibration.Active)
{
    double px = 10, py = -5, pz = 3;
    routine.CalibrateVals(ref px, ref py, ref pz);
    Console.WriteLine($"No samples: the calibration is inactive; CalibrateVals passes (10, -5, 3) through as {Vec(px, py, pz)}");
    return;
}

Console.WriteLine($"Samples: {rows.Length}");
Console.WriteLine($"GetDataSpread: {calibration.GetDataSpread():F4}");
Console.WriteLine($"DetectOutliers: {calibration.DetectOutliers()}");
Console.WriteLine($"SpikeDetector: {calibration.SpikeDetector()}");
Console.WriteLine($"GetFitGoodness: {calibration.GetFitGoodness():F2} %");
// CalibrationLi stores its centre in Bias, not in OffsetMatrix.
calibration.CalibrationLi();
Console.WriteLine($"CalibrationLi Bias: {Vec(calibration.Bias[0], calibration.Bias[1], calibration.Bias[2])}");
// Each of these fits replaces OffsetMatrix, so its result must be printed before the next fit
// runs.
calibration.CalibrationFreescale(xs, ys, zs);
Console.WriteLine($"CalibrationFreescale offset: {Col(calibration.OffsetMatrix)}");
Console.WriteLine($"CalibrationFreescale matrix:\n{calibration.WinvMatrix.ToMatrixString("F4")}");
calibration.TenParameterCalibration(xs, ys, zs);
Console.WriteLine($"TenParameterCalibration offset: {Col(calibration.OffsetMatrix)}, FitErrorPercentage: {calibration.FitErrorPercentage:F4}");

// Refits from the samples given to the constructor and replaces whatever the earlier calls stored.
// CalibrateVals below applies this result.
routine.GenerateCorrectionFactors();
Console.WriteLine($"GenerateCorrectionFactors offset: {Col(calibration.OffsetMatrix)}");
Console.WriteLine($"GenerateCorrectionFactors matrix:\n{calibration.WinvMatrix.ToMatrixString("F4")}");
Console.WriteLine($"GenerateCorrectionFactors FitErrorPercentage: {calibration.FitErrorPercentage:F4}");
// For a good fit the corrected magnitudes come out nearly equal even though the raw magnitudes
// differ.
for (int i = 0; i < 3; i++)
{
    double x = xs[i], y = ys[i], z = zs[i];
    routine.CalibrateVals(ref x, ref y, ref z);
    Console.WriteLine($"CalibrateVals {Vec(xs[i], ys[i], zs[i])} |{Norm(xs[i], ys[i], zs[i]):F2}| -> {Vec(x, y, z)} |{Norm(x, y, z):F4}|");
}

var dynamic = new DynamicMagCalibration();
// The instance's own FitErrorPercentage is the bar the new fit must beat. Accepted fits also write
// a dated log file in the working directory.
dynamic.TenParameterCalibration(0, xs.ToList(), ys.ToList(), zs.ToList(), dynamic.FitErrorPercentage);
Console.WriteLine($"DynamicMagCalibration offset: {Col(dynamic.OffsetMatrix)}, FitErrorPercentage: {dynamic.FitErrorPercentage:F4}");
double dx = xs[0], dy = ys[0], dz = zs[0];
dynamic.CalibrateVals(ref dx, ref dy, ref dz);
Console.WriteLine($"DynamicMagCalibration CalibrateVals {Vec(xs[0], ys[0], zs[0])} -> {Vec(dx, dy, dz)}");

double[] magnitudes = rows.Select(r => Norm(r[0], r[1], r[2])).ToArray();
// Length/2 selects the upper of the two middle values when the count is even: with 4 magnitudes it
// returns the one at index 2, the third smallest.
Console.WriteLine($"Median magnitude (QuickSelect): {StatisticalUtils.QuickSelect(magnitudes, magnitudes.Length / 2):F2}");

static double Norm(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);
// Invariant formatting keeps a point as the decimal separator in the output.
static string Vec(double x, double y, double z) => FormattableString.Invariant($"({x:F4}, {y:F4}, {z:F4})");
static string Col(Matrix<double> m) => Vec(m[0, 0], m[1, 0], m[2, 0]);
