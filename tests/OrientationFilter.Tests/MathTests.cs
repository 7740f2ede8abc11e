/*
 * Checks EllipsoidFit.CalculateEllipsoidParams on a noiseless sphere, and checks QuickSelect
 * against a full sort.
 */
using System.Linq;
using Xunit;

namespace OrientationFilter.Tests
{
    public class MathTests
    {
        [Fact]
        public void EllipsoidFitWithSixDofGivesTheInverseSquaredRadiusAndOtherDofGiveNull()
        {
            var (x, y, z) = Samples.Ellipsoid(200, new double[3], new double[] { 20, 20, 20 }, 0);

            var h = EllipsoidFit.CalculateEllipsoidParams(x, y, z, 6);

            for (int k = 0; k < 3; k++)
            {
                // For a sphere of radius 20, the first three coefficients equal 1/20² = 1/400 and
                // the next three are 0.
                Assert.Equal(1.0 / 400, h[k, 0], 1e-9);
                Assert.Equal(0, h[k + 3, 0], 1e-9);
            }
            // Seven degrees of freedom is expected to return null.
            Assert.Null(EllipsoidFit.CalculateEllipsoidParams(x, y, z, 7));
        }

        [Fact]
        public void QuickSelectFindsTheKthSmallestWithDuplicates()
        {
            double[] values = { 5, 1, 4, 1, 3, 5, 2 };
            double[] sorted = values.OrderBy(v => v).ToArray();

            for (int k = 0; k < values.Length; k++)
                Assert.Equal(sorted[k], StatisticalUtils.QuickSelect((double[])values.Clone(), k));
        }
    }
}
