/*
 * Test data: a smooth pole-to-pole sweep over a rotated ellipsoid with a known centre and
 * semi-axes, plus uniform noise from a fixed seed.
 */
using System;
using Xunit;

namespace OrientationFilter.Tests
{
    /// <summary>
    /// Every test that calls Ellipsoid with the same arguments gets identical points.
    /// </summary>
    static class Samples
    {
        public static readonly double[] Centre = { 30, -20, 10 };
        public static readonly double[] Axes = { 50, 40, 60 };

        public static (double[] x, double[] y, double[] z) Ellipsoid(int n, double[] centre, double[] axes, double noise = 0.1)
        {
            // The fixed seed makes the noise, and so every tolerance in the tests, repeatable.
            var random = new Random(7);
            double a = 0.4, b = -0.3, c = 0.5;
            // A rotation built as Rz(a)·Ry(b)·Rx(c) tilts the semi-axes away from the coordinate
            // axes, so a fit must also recover cross terms.
            double[,] r =
            {
                { Math.Cos(a) * Math.Cos(b), Math.Cos(a) * Math.Sin(b) * Math.Sin(c) - Math.Sin(a) * Math.Cos(c), Math.Cos(a) * Math.Sin(b) * Math.Cos(c) + Math.Sin(a) * Math.Sin(c) },
                { Math.Sin(a) * Math.Cos(b), Math.Sin(a) * Math.Sin(b) * Math.Sin(c) + Math.Cos(a) * Math.Cos(c), Math.Sin(a) * Math.Sin(b) * Math.Cos(c) - Math.Cos(a) * Math.Sin(c) },
                { -Math.Sin(b), Math.Cos(b) * Math.Sin(c), Math.Cos(b) * Math.Cos(c) },
            };
            var p = new double[3][] { new double[n], new double[n], new double[n] };
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to 1, so n must be at least 2. acos(1−2t) spaces the samples
                // evenly in z from pole to pole, while phi winds eight turns.
                double t = i / (n - 1.0), theta = Math.Acos(1 - 2 * t), phi = 16 * Math.PI * t;
                double[] u = { Math.Sin(theta) * Math.Cos(phi) * axes[0], Math.Sin(theta) * Math.Sin(phi) * axes[1], Math.Cos(theta) * axes[2] };
                for (int k = 0; k < 3; k++)
                    p[k][i] = r[k, 0] * u[0] + r[k, 1] * u[1] + r[k, 2] * u[2] + centre[k] + noise * (2 * random.NextDouble() - 1);
            }
            return (p[0], p[1], p[2]);
        }

        public static void AssertCentre(double[] fitted)
        {
            // Each fitted coordinate must match the known centre to within 0.1.
            for (int k = 0; k < 3; k++)
                Assert.Equal(Centre[k], fitted[k], 0.1);
        }

        public static double Magnitude(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);
    }
}
