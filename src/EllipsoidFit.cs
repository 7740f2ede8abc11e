/*
 * Solves least-squares ellipsoid fits through the normal equations. Each sample gives a row of
 * monomials with target 1, so the returned column h minimises |Bh − 1|². With dof 9 the surface is
 * pᵀAp + 2bᵀp = 1 and a pseudo-inverse is used; with dof 6 only quadratic terms remain, suited to
 * centred samples, and a plain inverse is used. Any other dof returns null.
 */
using MathNet.Numerics.LinearAlgebra;
using OrientationFilter.MathExtensionMethods;


namespace OrientationFilter
{
    public static class EllipsoidFit
    {
        // A good description of how it works is given here: http://www.freescale.com/files/sensors/doc/app_note/AN4246.pdf
        // I did not have time to break down, comment, and verify all of this blackbox code (I tried LOL).
        public static Matrix<double> CalculateEllipsoidParams(double[] tx, double[] ty, double[] tz, int dof)
        {
            if (dof == 9)
            {
                // B Matrix Element calculation.
                var mB = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(tx.Length, 9);
                for (int i = 0; i < tx.Length; i++)
                {
                    double mx = tx[i];
                    double my = ty[i];
                    double mz = tz[i];
                    // Columns are x², y², z², 2xy, 2xz, 2yz, 2x, 2y, 2z, so h[3] is A's xy entry
                    // and h[6..8] is b.
                    mB[i, 0] = mx * mx;
                    mB[i, 1] = my * my;
                    mB[i, 2] = mz * mz;
                    mB[i, 3] = 2 * mx * my;
                    mB[i, 4] = 2 * mx * mz;
                    mB[i, 5] = 2 * my * mz;
                    mB[i, 6] = 2 * mx;
                    mB[i, 7] = 2 * my;
                    mB[i, 8] = 2 * mz;
                }
                Matrix<double> sq = mB.Transpose() * mB;       // H = B.'*B
                Matrix<double> mOnes = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(tx.Length, 1, 1.0);  /*Column vector*/
                Matrix<double> temp = mB.Transpose() * mOnes;

                // The pseudo-inverse still yields a minimum-norm solution when BᵀB is singular,
                // for instance when every sample has z = 0.
                return sq.PseudoInverse() * temp;           // h = H^(-1)*B.'*I_mat
            }
            else if (dof == 6)
            {
                Matrix<double> mB = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(tx.Length, 6);
                for (int i = 0; i < tx.Length; i++)
                {
                    double mx = tx[i];
                    double my = ty[i];
                    double mz = tz[i];
                    mB[i, 0] = mx * mx;
                    mB[i, 1] = my * my;
                    mB[i, 2] = mz * mz;
                    mB[i, 3] = 2 * mx * my;
                    mB[i, 4] = 2 * mx * mz;
                    mB[i, 5] = 2 * my * mz;
                }
                Matrix<double> sq = mB.Transpose() * mB;           // H = B.'*B
                Matrix<double> mOnes = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(tx.Length, 1, 1.0);
                Matrix<double> temp = mB.Transpose() * mOnes;      // temp = B.'*I_mat
                // The plain inverse needs the six columns to be independent, which takes at least
                // six well-spread samples.
                return sq.Inverse() * temp;                 // h = H^(-1)*B.'*I_mat
            }
            return null;
        }
    }
}
