/*
 * Holds a hard-iron offset and a soft-iron matrix for a three-axis magnetometer and applies them
 * to single readings. Both start as a zero offset and the identity matrix, so readings pass
 * through unchanged until a fit is stored. TenParameterCalibration fits a general quadric to the
 * samples it is given, using the eigenvector of AᵀA with the smallest-magnitude eigenvalue. From
 * that quadric it derives the centre and the symmetric square root of its quadratic part, and
 * stores them only when its fit error is below the caller's lastFitError. CalibrateVals then
 * subtracts the offset and multiplies by the matrix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MathNet.Numerics.LinearAlgebra;


namespace OrientationFilter
{
    public class DynamicMagCalibration
    {
        public double[] Bias;
        /// <summary>
        /// Starts as a zero column, is replaced by the fitted centre, and goes back to zeros
        /// through ResetHardIron if any entry of a new fit is NaN.
        /// </summary>
        public Matrix<double> OffsetMatrix; //Matrix for offsets for A^-1(x) = WINV (x- OffsetMatrix)
        public Matrix<double> WinvMatrix; //Calibration matrix.
        /// <summary>
        /// Starts at 1000 and is overwritten only by a fit whose error is lower than the
        /// lastFitError passed in; a rejected fit leaves it as it was.
        /// </summary>
        public double FitErrorPercentage; //If error was so high that the calibration has not happened
        public DynamicMagCalibration() //There is an assumption that Matrices would be multiplied before the calibration Object is made and finalized!
        {
            // A zero offset and an identity matrix make CalibrateVals return its inputs unchanged,
            // e.g. (10, -5, 3) stays (10, -5, 3).
            OffsetMatrix = Matrix<double>.Build.Dense(3, 1);
            WinvMatrix = Matrix<double>.Build.DenseIdentity(3, 3);
            FitErrorPercentage = 1000;
        }


        /// <summary>
        /// Computes W·(p − c) in place, where W is WinvMatrix and c is OffsetMatrix; e.g. offset
        /// (1, 2, 3) with an identity W turns (11, 12, 13) into (10, 10, 10). Always returns true.
        /// </summary>
        public bool CalibrateVals(ref double x, ref double y, ref double z)
        {
            //Step 1: Remove the hard Iron offsets.
            x = x - OffsetMatrix[0, 0];
            y = y - OffsetMatrix[1, 0];
            z = z - OffsetMatrix[2, 0];
            //Step 2: Remove the soft Iron offsets.
            double cx = x, cy = y, cz = z;
            // cx, cy and cz hold the offset-corrected values, so the y and z rows below do not
            // read an x that has already been transformed.
            x = WinvMatrix[0, 0] * cx + WinvMatrix[0, 1] * cy + WinvMatrix[0, 2] * cz;
            y = WinvMatrix[1, 0] * cx + WinvMatrix[1, 1] * cy + WinvMatrix[1, 2] * cz;
            z = WinvMatrix[2, 0] * cx + WinvMatrix[2, 1] * cy + WinvMatrix[2, 2] * cz;
            return true;
        }

        /// <summary>
        /// Restores the identity so that CalibrateVals only removes the offset; the fit calls it
        /// when its matrix contains NaN.
        /// </summary>
        public void ResetSoftIron()
        {
            WinvMatrix = Matrix<double>.Build.DenseIdentity(3, 3);
            return;
        }

        /// <summary>
        /// Zeroes the offset so that CalibrateVals only applies the matrix; the fit calls it when
        /// the fitted centre contains NaN.
        /// </summary>
        public void ResetHardIron()
        {
            OffsetMatrix = Matrix<double>.Build.Dense(3, 1);
            return;
        }

        /// <summary>
        /// tmpY and tmpZ must hold at least tmpX.Count items, because the copy loop indexes all
        /// three lists by tmpX's count.
        /// </summary>
        public void TenParameterCalibration(int sensorNum, List<double> tmpX, List<double> tmpY, List<double> tmpZ, double lastFitError)
        {
            //Convert List containers to double arrays.
            double[] mMx = new double[tmpX.Count];
            double[] mMy = new double[tmpY.Count];
            double[] mMz = new double[tmpZ.Count];
            for (int i = 0; i < tmpX.Count; i++)
            {
                mMx[i] = tmpX[i];
                mMy[i] = tmpY[i];
                mMz[i] = tmpZ[i];
            }


            //Generate the A matrix
            Matrix<double> AMatrix = Matrix<double>.Build.Dense(mMx.Length, 10);
            // Each row holds x², 2xy, 2xz, y², 2yz, z², x, y, z, 1, so the row times a coefficient
            // vector v is that quadric's residual at the sample.
            for (int i = 0; i < mMx.Length; i++)
            {
                double x = mMx[i];
                double y = mMy[i];
                double z = mMz[i];
                AMatrix[i, 0] = x * x;
                AMatrix[i, 1] = 2 * x * y;
                AMatrix[i, 2] = 2 * x * z;
                AMatrix[i, 3] = y * y;
                AMatrix[i, 4] = 2 * y * z;
                AMatrix[i, 5] = z * z;
                AMatrix[i, 6] = x;
                AMatrix[i, 7] = y;
                AMatrix[i, 8] = z;
                AMatrix[i, 9] = 1.0;
            }

            //Eigenvalue Decomposition
            var evdDecomp = (AMatrix.Transpose() * AMatrix).Evd();
            // Among unit vectors, the eigenvector of AᵀA with the smallest-magnitude eigenvalue
            // minimises |Av|², and that eigenvalue equals the residual sum of squares.
            var vD = evdDecomp.D;
            var vU = evdDecomp.EigenVectors;
            // absMin is the residual sum of squares of the chosen unit eigenvector, and it feeds
            // eigenFitError below.
            double absMin = vD.Diagonal().AbsoluteMinimum(); //probably don't need this unless we want to calculate fit error
            int absMinIndex = vD.Diagonal().AbsoluteMinimumIndex();
            Vector<double> v = vU.Column(absMinIndex, 0, vU.RowCount);
            // Puts the six quadratic coefficients into the symmetric Q, so that pᵀQp is the
            // quadratic part; v[6..8] are the linear terms and v[9] is the constant.
            Matrix<double> vQuadratic = Matrix<double>.Build.Dense(3, 3);
            vQuadratic[0, 0] = v[0];
            vQuadratic[0, 1] = v[1];
            vQuadratic[0, 2] = v[2];
            vQuadratic[1, 0] = v[1];
            vQuadratic[1, 1] = v[3];
            vQuadratic[1, 2] = v[4];
            vQuadratic[2, 0] = v[2];
            vQuadratic[2, 1] = v[4];
            vQuadratic[2, 2] = v[5];

            // check whether eigenvector v really produces an ellipsoid conic.
            // we don't need to check whether eigenvalue is positive or not, 
            // since v is the eigenvector corresponding to the minimum eigenvalue. 
            // we only need to check the determinant of vQuadratic.
            if (vQuadratic.Determinant() < 0)
            {
                // An eigenvector is fixed only up to sign, so −v describes the same surface; for a
                // 3×3 matrix the negation also flips the determinant's sign, which makes it
                // positive.
                v = -v;
                vQuadratic[0, 0] = v[0];
                vQuadratic[0, 1] = v[1];
                vQuadratic[0, 2] = v[2];
                vQuadratic[1, 0] = v[1];
                vQuadratic[1, 1] = v[3];
                vQuadratic[1, 2] = v[4];
                vQuadratic[2, 0] = v[2];
                vQuadratic[2, 1] = v[4];
                vQuadratic[2, 2] = v[5];
            }

            // calculate the center
            Vector<double> vCenter = -0.5 * vQuadratic.Inverse() * v.SubVector(6, 3);

            // Obtain evaluation of the quadratic equation
            double v1 = v[0], v2 = v[1], v3 = v[2], v4 = v[3], v5 = v[4], v6 = v[5];

            // The centre c = −½Q⁻¹v[6..8] zeroes the gradient 2Qp + v[6..8]. tmp1 to tmp6 sum to
            // cᵀQc, and the surface becomes (p−c)ᵀQ(p−c) = cᵀQc − tmp7, where tmp7 is v[9].
            double tmp1 = v1 * (vCenter[0] * vCenter[0]),
                tmp2 = 2 * v2 * vCenter[0] * vCenter[1],
                tmp3 = 2 * v3 * vCenter[0] * vCenter[2],
                tmp4 = v4 * (vCenter[1] * vCenter[1]),
                tmp5 = 2 * v5 * vCenter[1] * vCenter[2],
                tmp6 = v6 * (vCenter[2] * vCenter[2]),
                tmp7 = v[9];

            // evaluate² is |cᵀQc − v[9]|, the right-hand side that sets the scale of the fitted
            // surface.
            double evaluate = Math.Sqrt(Math.Abs(tmp1 + tmp2 + tmp3 + tmp4 + tmp5 + tmp6 - tmp7));
            // Example: absMin 0.02 over 200 samples with evaluate² 0.5 gives 50·√0.0001/0.5 =
            // 50·0.01/0.5 = 1.0.
            double eigenFitError = 50.0 * Math.Sqrt(absMin / mMx.Length) / (evaluate * evaluate);

            // A fit whose error is no better than lastFitError returns here, leaving the offset,
            // the matrix and FitErrorPercentage as they were.
            if (eigenFitError >= lastFitError)
            {
                return;
            }
            //Least Square Fit Error Percentage
            FitErrorPercentage = eigenFitError;
            using (var sw = File.AppendText(String.Format("CalibrationLog-{0:yyyy-MM-dd}.txt", DateTime.Now))) ;

            //Soft Iron Calculation.
            // normalize so the determinant of vQuadratic is 1 and calibrated readings keep the
            // mean semi-axis as their radius
            vQuadratic *= Math.Pow(vQuadratic.Determinant(), -1.0 / 3.0);

            // compute the eigenvalues and eigenvectors
            var eigen = vQuadratic.Evd();
            // sqrt operations performed on eigen values
            Matrix<double> matrixD = eigen.D;
            Matrix<double> matrixU = eigen.EigenVectors;
            // matrixG is the same object as matrixD, so the square roots below overwrite the
            // eigenvalue matrix in place.
            Matrix<double> matrixG = matrixD;
            // Matrix Square Root operations:
            for (int i = 0; i < matrixG.RowCount; i++)
            {
                for (int j = 0; j < matrixG.ColumnCount; j++)
                {
                    // Takes element-wise roots of the diagonal eigenvalue matrix; the zeros off
                    // the diagonal stay zero, and a negative eigenvalue becomes NaN, which the
                    // checks below catch.
                    matrixG[i, j] = Math.Sqrt(matrixG[i, j]);
                }
            }

            //software correction matrix
            WinvMatrix = matrixU * matrixG * matrixU.Transpose();
            // WinvMatrix is U·√D·Uᵀ, the symmetric square root of Q. Hence |W(p−c)|² =
            // (p−c)ᵀQ(p−c), so points on the fitted surface map onto a sphere.
            OffsetMatrix = vCenter.ToColumnMatrix();

            //Check the Algorithm
            for (int r = 0; r < WinvMatrix.RowCount; r++)
            {
                for (int c = 0; c < WinvMatrix.ColumnCount; c++)
                {
                    // One NaN entry replaces the whole matrix with the identity; the rest of the
                    // loop then scans that identity matrix, which has no NaN.
                    if (double.IsNaN(WinvMatrix[r, c]))
                    {
                        ResetSoftIron();
                    }
                }
            }


            //Check HardIron Settings.
            for (int r = 0; r < OffsetMatrix.RowCount; r++)
            {
                for (int c = 0; c < OffsetMatrix.ColumnCount; c++)
                {
                    // One NaN component resets all three offsets to zero, so the matrix can still
                    // be applied without a hard-iron correction.
                    if (double.IsNaN(OffsetMatrix[r, c]))
                    {
                        ResetHardIron();
                    }
                }
            }
            return;
        }
    }
}
