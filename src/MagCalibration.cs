/*
 * Holds one recorded magnetometer run and derives calibrations and data-quality figures from it.
 * The constructor keeps the samples minus 50 at each end. GenerateCorrectionFactors runs
 * TenParameterCalibration, which sets OffsetMatrix, WinvMatrix and FitErrorPercentage;
 * CalibrateVals then applies W·(p − offset). CalibrationFreescale and CalibrationLi are
 * alternative fits, and GetFitGoodness also overwrites OffsetMatrix while scoring. GetDataSpread,
 * DetectOutliers and SpikeDetector only read the stored samples. If any input array is empty, the
 * object is inactive and both interface methods leave the readings and coefficients untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using OrientationFilter.MathExtensionMethods;

namespace OrientationFilter
{
    public class MagCalibration : CalibrationBase, ICalibrationRoutine
    {

        #region Public Variables
        /// <summary>
        /// Filled only by CalibrationLi, which stores the fitted ellipsoid centre here.
        /// </summary>
        public double[] Bias;
        /// <summary>
        /// A 3×1 column written by TenParameterCalibration, CalibrationFreescale and
        /// CalculateFitGoodness, and subtracted by CalibrateVals; it stays null until one of those
        /// methods runs.
        /// </summary>
        public Matrix<double> OffsetMatrix; //Matrix for offsets for A^-1(x) = WINV (x- OffsetMatrix)
        public Matrix<double> WinvMatrix; //Calibration matrix.
        public double FitErrorPercentage; //If error was so high that the calibration has not happened
        /// <summary>
        /// Trimmed copies of the constructor's input; the fits and diagnostics read them or use
        /// their length as a loop bound.
        /// </summary>
        private double[] mMx, mMy, mMz;


        #endregion

        #region ConstructorMethod, if Any x, y and z are empty, calibration is set to inactive

        /// <summary>
        /// Each non-empty array must hold at least 100 samples; e.g. 1000 samples keep indices 50
        /// to 949, which is 900 values.
        /// </summary>
        public MagCalibration(double[] x, double[] y, double[] z)
        {
            //The first and last 50 samples are skipped because the fit was affected by the settling time.
            if (x.Length == 0 || y.Length == 0 || z.Length == 0) { this.Active = false; return; }
            else this.Active = true;

            this.mMx = new double[x.Length - 100];
            this.mMy = new double[y.Length - 100];
            this.mMz = new double[z.Length - 100];

            Array.Copy(x, 50, mMx, 0, x.Length - 100);
            Array.Copy(y, 50, mMy, 0, y.Length - 100);
            Array.Copy(z, 50, mMz, 0, z.Length - 100);

        }
        #endregion

        #region ICalibrationConversionFunction from Magnetometer -> Calibrated Magnetometer

        /// <summary>
        /// Builds p as a column and returns W·(p − offset); an inactive object returns its inputs
        /// unchanged, and both paths return true.
        /// </summary>
        bool ICalibrationRoutine.CalibrateVals(ref double x, ref double y, ref double z)
        {
            if (!this.Active)
                return true;
            Matrix<double> m = Matrix<double>.Build.Dense(3, 1);
            m[0, 0] = x;
            m[1, 0] = y;
            m[2, 0] = z;

            Matrix<double> mCal = WinvMatrix * (m - OffsetMatrix);
            x = mCal[0, 0];
            y = mCal[1, 0];
            z = mCal[2, 0];
            return true;
        }
        #endregion

        #region ICalibrationGenerationCoefficientCalculator
        /// <summary>
        /// Fits from the stored trimmed samples; an inactive object keeps its existing offset and
        /// matrix.
        /// </summary>
        void ICalibrationRoutine.GenerateCorrectionFactors()
        {
            if (!Active)
                return;
            this.TenParameterCalibration(this.mMx, this.mMy, this.mMz);
        }

        #endregion

        #region Calibration Methods (HW: http://www.freescale.com/files/sensors/doc/app_note/AN4246.pdf  [journal reference] and SW: http://www.freescale.com/files/sensors/doc/app_note/AN4528.pdf)

        /// <summary>
        /// Runs a two-stage fit. A nine-term fit of pᵀAp + 2bᵀp = 1 locates the centre, the samples
        /// are shifted by it, and a six-term fit of the shifted samples gives the shape matrix,
        /// whose scaled square root becomes WinvMatrix. tmpY and tmpZ need tmpX.Length items.
        /// </summary>
        public void CalibrationFreescale(double[] tmpX, double[] tmpY, double[] tmpZ)
        {
            double[] cmpX = new double[tmpX.Length];
            double[] cmpY = new double[tmpY.Length];
            double[] cmpZ = new double[tmpZ.Length];

            for (int i = 0; i < tmpX.Length; i++)
            {
                cmpX[i] = tmpX[i];
                cmpY[i] = tmpY[i];
                cmpZ[i] = tmpZ[i];
            }

            // matA holds the coefficients of x², y², z², 2xy, 2xz, 2yz, 2x, 2y, 2z in that order;
            // mA arranges them as the symmetric 4×4 quadric with −1 as its constant, and only its
            // upper 3×3 block is used.
            Matrix<double> matA = EllipsoidFit.CalculateEllipsoidParams(cmpX, cmpY, cmpZ, 9);
            Matrix<double> mA = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(4, 4);
            mA[0, 0] = matA[0, 0];
            mA[0, 1] = matA[3, 0];
            mA[0, 2] = matA[4, 0];
            mA[0, 3] = matA[6, 0];
            mA[1, 0] = matA[3, 0];
            mA[1, 1] = matA[1, 0];
            mA[1, 2] = matA[5, 0];
            mA[1, 3] = matA[7, 0];
            mA[2, 0] = matA[4, 0];
            mA[2, 1] = matA[5, 0];
            mA[2, 2] = matA[2, 0];
            mA[2, 3] = matA[8, 0];
            mA[3, 0] = matA[6, 0];
            mA[3, 1] = matA[7, 0];
            mA[3, 2] = matA[8, 0];
            mA[3, 3] = -1.0;

            // I went back and forth on what mB is...
            // It'd be nicer to actually be the b parameter we're trying to fit.
            // Instead, it's the negative of b.
            Matrix<double> mB = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(3, 1);
            // Because the surface is pᵀAp + 2mBᵀp = 1, setting its gradient to zero puts the
            // centre at −A⁻¹mB.
            mB[0, 0] = matA[6, 0];
            mB[1, 0] = matA[7, 0];
            mB[2, 0] = matA[8, 0];

            // This is the centre, which the loop below subtracts; e.g. a centre at (5, 0, 0) moves
            // the sample (7, 0, 0) to (2, 0, 0).
            this.OffsetMatrix = -(mA.SubMatrix(0, 3, 0, 3).Inverse() * mB); //Corrects for Bias.

            // Correct the measurements:
            //    meas_cor_vector = meas_vector - center'
            for (int i = 0; i < cmpX.Length; i++)
            {
                cmpX[i] -= this.OffsetMatrix[0, 0];
                cmpY[i] -= this.OffsetMatrix[1, 0];
                cmpZ[i] -= this.OffsetMatrix[2, 0];
            }

            // Figure out the transformation matrix.
            // (also calibrate on the ellipsoid as well)
            Matrix<double> matA2 = EllipsoidFit.CalculateEllipsoidParams(cmpX, cmpY, cmpZ, 6);
            // temp_W is the symmetric shape matrix M of the centred surface pᵀMp = 1, laid out
            // like the upper block of mA.
            Matrix<double> temp_W = Matrix<double>.Build.Dense(3, 3);
            temp_W[0, 0] = matA2[0, 0];
            temp_W[0, 1] = matA2[3, 0];
            temp_W[0, 2] = matA2[4, 0];
            temp_W[1, 0] = matA2[3, 0];
            temp_W[1, 1] = matA2[1, 0];
            temp_W[1, 2] = matA2[5, 0];
            temp_W[2, 0] = matA2[4, 0];
            temp_W[2, 1] = matA2[5, 0];
            temp_W[2, 2] = matA2[2, 0];

            // Along each eigenvector the centred surface reaches radius 1/√λ, so the eigenvalues
            // encode the semi-axis lengths.
            var evdSol = temp_W.Evd();
            Matrix<double> mD = evdSol.D;
            Matrix<double> mU = evdSol.EigenVectors;

            // make the a matrix
            // A = 1/sqrt(eigenVals)
            // Why would you do this instead of the regular matrix
            // sqrt? It sucks, but hey, Freescale's method, do this.
            Vector<double> eigenVals = 1.0 / mD.Diagonal();

            // square root the eigenvals
            for (int i = 0; i < eigenVals.Count; i++)
            {
                // Each entry becomes 1/√λ, the semi-axis length; e.g. λ = 0.04 gives 5.
                eigenVals[i] = Math.Sqrt(eigenVals[i]);
            }

            // The geometric mean of the three semi-axes; e.g. semi-axes 4, 5 and 6.25 give
            // 125^(1/3) = 5.
            double avg_axis_gain = Math.Pow((eigenVals[0] * eigenVals[1] * eigenVals[2]), 1.0 / 3.0);

            // mD2 is the same object as mD, so the loop replaces the eigenvalues with their roots.
            // The product below, U·√D·U⁻¹ times the mean semi-axis, maps the centred ellipsoid
            // onto a sphere of that radius, which is 5 in the example above.
            Matrix<double> mD2 = mD;
            for (int i = 0; i < mD2.RowCount; i++)
            {
                for (int j = 0; j < mD2.ColumnCount; j++)
                {
                    mD2[i, j] = Math.Sqrt(mD2[i, j]);
                }
            }

            // The soft iron calibration matrix
            this.WinvMatrix = mU * mD2 * mU.Inverse() * avg_axis_gain;
        }

        /// <summary>
        /// Runs the same eigenvector quadric fit as DynamicMagCalibration but stores every result
        /// unconditionally: the centre in OffsetMatrix, the error in FitErrorPercentage and the
        /// square root of Q in WinvMatrix. tmpY and tmpZ need tmpX.Length items.
        /// </summary>
        public void TenParameterCalibration(double[] tmpX, double[] tmpY, double[] tmpZ)
        {
            /* Eigenvector Best fit Ellipsoid Fitting. */

            double[] cmpX = new double[tmpX.Length];
            double[] cmpY = new double[tmpY.Length];
            double[] cmpZ = new double[tmpZ.Length];

            for (int i = 0; i < tmpX.Length; i++)
            {
                cmpX[i] = tmpX[i];
                cmpY[i] = tmpY[i];
                cmpZ[i] = tmpZ[i];
            }
            // Each row holds x², 2xy, 2xz, y², 2yz, z², x, y, z, 1, so D·v lists the quadric's
            // residuals at every sample.
            Matrix<double> D = DenseMatrix.Build.Dense(cmpX.Length, 10);
            for (int i = 0; i < cmpX.Length; i++)
            {
                double x = cmpX[i];
                double y = cmpY[i];
                double z = cmpZ[i];
                D[i, 0] = x * x;
                D[i, 1] = 2 * x * y;
                D[i, 2] = 2 * x * z;
                D[i, 3] = y * y;
                D[i, 4] = 2 * y * z;
                D[i, 5] = z * z;
                D[i, 6] = x;
                D[i, 7] = y;
                D[i, 8] = z;
                D[i, 9] = 1.0;
            }

            var DTxD = (D.Transpose() * D);
            var evdDecomp = DTxD.Evd();
            Matrix<double> mD = evdDecomp.D;
            Matrix<double> mU = evdDecomp.EigenVectors;
            //I did not use the freescale methods because the function was erronious for all of the variations. 
            //However, I used similar methods for simplification.


            // Find the eigenvector corresponding to the (most) negative eigen value. (min)
            // the first (vMin) 6 components are the quadratic ellipsoid                             
            double absMin = mD.Diagonal().AbsoluteMinimum(); //probably don't need this unless we want to calculate fit error
            // The smallest magnitude, not the most negative value, picks the unit v that minimises
            // |Dv|²; the eigenvalue equals that residual sum of squares.
            int absMinIndex = mD.Diagonal().AbsoluteMinimumIndex();
            Vector<double> v = mU.Column(absMinIndex, 0, mU.RowCount); //same as mU(:, i) in Matlab.
            // Places the six quadratic coefficients into the symmetric Q, so that pᵀQp is the
            // quadratic part of the surface.
            Matrix<double> vQuadratic = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(3, 3);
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
                // Negating v leaves the surface unchanged but flips the sign of the 3×3
                // determinant, so Q ends up with a positive determinant.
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


            // compute the offset
            Vector<double> vCenter = -0.5 * vQuadratic.Inverse() * v.SubVector(6, 3);
            // The centre c = −½Q⁻¹v[6..8] is where the gradient 2Qp + v[6..8] vanishes, and it is
            // stored as the hard-iron offset.
            this.OffsetMatrix = vCenter.ToColumnMatrix();

            // Obtain the evaluation of the polynomial.
            // Can be used as a fit error calculation.
            double v1 = v[0], v2 = v[1], v3 = v[2], v4 = v[3], v5 = v[4], v6 = v[5];

            // tmp1 to tmp6 sum to cᵀQc, and completing the square turns the surface into
            // (p−c)ᵀQ(p−c) = cᵀQc − v[9].
            double tmp1 = v1 * (vCenter[0] * vCenter[0]),
                tmp2 = 2.0 * v2 * vCenter[0] * vCenter[1],
                tmp3 = 2.0 * v3 * vCenter[0] * vCenter[2],
                tmp4 = v4 * (vCenter[1] * vCenter[1]),
                tmp5 = 2.0 * v5 * vCenter[1] * vCenter[2],
                tmp6 = v6 * (vCenter[2] * vCenter[2]),
                tmp7 = v[9];

            // evaluate² is |cᵀQc − v[9]|; e.g. absMin 0.02, 200 samples and evaluate² 0.5 give
            // 50·√0.0001/0.5 = 1.0 below.
            double evaluate = Math.Sqrt(Math.Abs(tmp1 + tmp2 + tmp3 + tmp4 + tmp5 + tmp6 - tmp7));

            // Least squares minimized error percentage [percent of average radius, E = 100*(1/n)*sum_i((||p_i-r||-R)/R)^2].
            FitErrorPercentage = 50.0 * Math.Sqrt(absMin / cmpX.Length) / (evaluate * evaluate);

            // normalize so the determinant of the quadratic matrix is 1, so the fitted
            // surface maps onto a sphere whose radius is the mean semi-axis.
            vQuadratic *= Math.Pow(vQuadratic.Determinant(), -1.0 / 3.0);

            // compute the eigenvalues and eigenvectors
            var eigen = vQuadratic.Evd();

            // A negative eigenvalue of Q becomes NaN after the square root and carries into
            // WinvMatrix.
            mD = eigen.D;
            mU = eigen.EigenVectors;

            // create the correction matrix

            Matrix<double> mRW = mD;

            // square root all the eigenvalues
            // Note for the future: Matlab actually converts the components of a matrix
            // to their individual square roots. C# square root prefix function, Math.Sqrt(), 
            // operates on a double explicitely and is not element element-wise applicable.
            for (int i = 0; i < mRW.RowCount; i++)
            {
                for (int j = 0; j < mRW.ColumnCount; j++)
                {
                    // mRW is the same object as mD, so the roots overwrite the eigenvalues in
                    // place. The product below is the symmetric square root U√DUᵀ of Q, which maps
                    // the fitted surface onto a sphere.
                    mRW[i, j] = Math.Sqrt(mRW[i, j]);
                }
            }

            // this quantity as usual is an intermediate step in solving the linear system
            this.WinvMatrix = mU * mRW * mU.Transpose();
        }
        /// <summary>
        /// Fits a constrained ellipsoid with samples stored as columns, in the order x², y², z²,
        /// 2yz, 2xz, 2xy, 2x, 2y, 2z, 1. It eliminates the four linear and constant terms, solves a
        /// six-term eigenproblem for the quadratic part, and stores the centre in Bias.
        /// </summary>
        public void CalibrationLi()
        {
            //forming the quadratric constraint matrix D 
            Matrix<double> D = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(10, this.mMx.Length);
            for (int i = 0; i < this.mMx.Length; i++)
            {
                double x = this.mMx[i];
                double y = this.mMy[i];
                double z = this.mMz[i];
                D[0, i] = (x * x);
                D[1, i] = (y * y);
                D[2, i] = (z * z);
                D[3, i] = 2 * y * z;
                D[4, i] = 2 * x * z;
                D[5, i] = 2 * x * y;
                D[6, i] = 2 * x;
                D[7, i] = 2 * y;
                D[8, i] = 2 * z;
                D[9, i] = 1.0;
            }

            //Forming scatter matrix S = D * D.'
            Matrix<double> S = D * D.Transpose();

            //Partitioning the scatter matrix S
            Matrix<double> S11 = S.SubMatrix(0, 6, 0, 6),
                S12 = S.SubMatrix(0, 6, 6, 4),
                S21 = S.SubMatrix(6, 4, 0, 6),
                S22 = S.SubMatrix(6, 4, 6, 4);

            //S22 = S22^(-1)*S21
            S22 = S22.PseudoInverse() * S21;

            //Computing S*
            Matrix<double> temp = S11 - (S12 * S22);

            //Compute C1 (inv(C1)*S*)
            Matrix<double> C1 = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(6, 6);
            // −1 and 1 couple the three squared-term coefficients and −4 sits on the three cross
            // terms; the line after the block inverts C1.
            C1[5, 5] = 0.0;
            C1[0, 0] = -1.0; C1[1, 1] = -1.0; C1[2, 2] = -1.0;
            C1[3, 3] = -4.0; C1[4, 4] = -4.0; C1[5, 5] = -4.0;
            C1[0, 1] = 1.0; C1[1, 0] = 1.0;
            C1[0, 2] = 1.0; C1[2, 0] = 1.0;
            C1[1, 2] = 1.0; C1[2, 1] = 1.0;

            // S11 − S12·S22⁻¹S21 is the scatter of the quadratic block once the linear and
            // constant terms are solved out, and C1⁻¹ turns S*u = λC1u into a plain eigenproblem.
            temp = C1.Inverse() * temp;

            var evdSol = temp.Evd();
            Matrix<double> mD = evdSol.D;
            Matrix<double> mU = evdSol.EigenVectors;

            //Find the negative eigenvalue index of mD evaluate max
            int evInd = 0;
            // Keeps the largest of the diagonal entries 0 to 4; e.g. (−2, 3, 7, 1, 0.5, …) gives
            // evInd 2.
            double maxEv = mD[0, 0];
            for (int j = 1; j < 5; j++)
            {
                if (mD[j, j] > maxEv)
                {
                    maxEv = mD[j, j];
                    evInd = j;
                }
            }

            //Eigenvector evec1 and ev2
            Matrix<double> vec1 = mU.SubMatrix(0, mU.RowCount, evInd, 1);
            // S22 now holds S22⁻¹S21, so vec2 recovers the four linear and constant coefficients,
            // and vec1 stacked over −vec2 forms the 10×1 coefficient vector.
            Matrix<double> vec2 = S22 * vec1;
            Matrix<double>[,] vecMatrixComponents = { { vec1 }, { -vec2 } };
            mU = Matrix<double>.Build.DenseOfMatrixArray(vecMatrixComponents);

            //Ellipsoid Quadratic Equation (Conic) = A * x^2 + B * y^2 + C * z^2 + D * xy + E * xz + F * yz + G * x + H * y + I * z + J = 0
            //So vectorized parameters are v1 = [A D E; D B F; E F C] and v2 = [G; H; I].

            Matrix<double> matrixA = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(3, 3);
            // Follows D's order x², y², z², 2yz, 2xz, 2xy, so index 5 fills the xy slots, 4 the xz
            // slots and 3 the yz slots.
            matrixA[0, 0] = mU[0, 0]; matrixA[0, 1] = mU[5, 0]; matrixA[0, 2] = mU[4, 0];
            matrixA[1, 0] = mU[5, 0]; matrixA[1, 1] = mU[1, 0]; matrixA[1, 2] = mU[3, 0];
            matrixA[2, 0] = mU[4, 0]; matrixA[2, 1] = mU[3, 0]; matrixA[2, 2] = mU[2, 0];

            Matrix<double> matrixB = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(3, 1);
            // These are the coefficients of 2x, 2y and 2z, so the surface reads pᵀAp + 2bᵀp + J =
            // 0, with J at index 9.
            matrixB[0, 0] = mU[6, 0];
            matrixB[1, 0] = mU[7, 0];
            matrixB[2, 0] = mU[8, 0];

            //Unstable Conic Check 1 and Offset
            Matrix<double> Offset = matrixA.Inverse() * matrixB;
            Bias = new double[3];
            Bias[0] = -Offset[0, 0];
            Bias[1] = -Offset[1, 0];
            Bias[2] = -Offset[2, 0];

            //Unstable Conic Check 2, make it more numerically stable with a constant.
            temp = matrixA * Offset;
            // Completing the square gives (p+Offset)ᵀA(p+Offset) = OffsetᵀA·Offset − J, so Fg is
            // the root of that right-hand side; a negative value gives NaN.
            double Fg = Math.Sqrt(Offset.TransposeThisAndMultiply(temp)[0, 0] - mU[9, 0]);

            var eigA = matrixA.Evd();

            mU = eigA.EigenVectors;
            mD = eigA.EigenVectors;
            var L = eigA.EigenVectors;

            //L = Sqrt(mD)
            for (int R = 0; R < mD.RowCount; R++)
            {
                for (int i = 0; i < mD.ColumnCount; i++)
                {
                    L[R, i] = Math.Sqrt(L[R, i]);
                }
            }
            var W = mU * L * mU.Inverse();
        }

        #endregion

        #region Calibration Diagnostics
        /// <summary>
        /// Reports the spread of the stored trimmed samples using GetMagnetometerVariation.
        /// </summary>
        public double GetDataSpread()
        {
            return GetMagnetometerVariation(this.mMx, this.mMy, this.mMz);
        }

        /// <summary>
        /// Returns the coefficient of variation of the sample magnitudes, which is 0 for readings
        /// on a sphere; e.g. magnitudes 9, 10 and 11 give 1/10 = 0.1, using the sample standard
        /// deviation. tmpY and tmpZ need tmpX.Length items.
        /// </summary>
        public double GetMagnetometerVariation(double[] tmpX, double[] tmpY, double[] tmpZ)
        {
            //This is the statistical spread measurement of the calibration function.
            List<double> mXYZ = tmpX.Select((t, i) => Math.Sqrt(t * t + tmpY[i] * tmpY[i] + tmpZ[i] * tmpZ[i])).ToList();
            return (MathNet.Numerics.Statistics.Statistics.StandardDeviation(mXYZ) / MathNet.Numerics.Statistics.Statistics.Mean(mXYZ));
        }

        /// <summary>
        /// Scores how close the fitted ellipsoid is to a sphere; as a side effect it replaces
        /// OffsetMatrix.
        /// </summary>
        public double GetFitGoodness()
        {
            return this.CalculateFitGoodness(this.mMx, this.mMy, this.mMz);
        }

        /// <summary>
        /// Repeats CalibrationFreescale's two-stage fit and returns the shortest semi-axis over the
        /// longest as a percentage.
        /// </summary>
        private double CalculateFitGoodness(double[] tmpX, double[] tmpY, double[] tmpZ)
        {
            double[] cmpX = new double[tmpX.Length];
            double[] cmpY = new double[tmpY.Length];
            double[] cmpZ = new double[tmpZ.Length];

            for (int i = 0; i < tmpX.Length; i++)
            {
                cmpX[i] = tmpX[i];
                cmpY[i] = tmpY[i];
                cmpZ[i] = tmpZ[i];
            }

            Matrix<double> matA = EllipsoidFit.CalculateEllipsoidParams(cmpX, cmpY, cmpZ, 9);
            Matrix<double> mA = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(4, 4);
            mA[0, 0] = matA[0, 0];
            mA[0, 1] = matA[3, 0];
            mA[0, 2] = matA[4, 0];
            mA[0, 3] = matA[6, 0];
            mA[1, 0] = matA[3, 0];
            mA[1, 1] = matA[1, 0];
            mA[1, 2] = matA[5, 0];
            mA[1, 3] = matA[7, 0];
            mA[2, 0] = matA[4, 0];
            mA[2, 1] = matA[5, 0];
            mA[2, 2] = matA[2, 0];
            mA[2, 3] = matA[8, 0];
            mA[3, 0] = matA[6, 0];
            mA[3, 1] = matA[7, 0];
            mA[3, 2] = matA[8, 0];
            mA[3, 3] = -1.0;

            // I went back and forth on what mB is...
            // It'd be nicer to actually be the b parameter we're trying to fit.
            // Instead, it's the negative of b.
            Matrix<double> mB = MathNet.Numerics.LinearAlgebra.Double.Matrix.Build.Dense(3, 1);
            mB[0, 0] = matA[6, 0];
            mB[1, 0] = matA[7, 0];
            mB[2, 0] = matA[8, 0];

            // As in CalibrationFreescale this is the centre, and it is written to the object,
            // replacing any offset left by an earlier fit.
            OffsetMatrix = -(mA.SubMatrix(0, 3, 0, 3).Inverse() * mB); //Corrects for Bias.

            // Correct the measurements:
            //    meas_cor_vector = meas_vector - center'
            for (int i = 0; i < cmpX.Length; i++)
            {
                cmpX[i] -= OffsetMatrix[0, 0];
                cmpY[i] -= OffsetMatrix[1, 0];
                cmpZ[i] -= OffsetMatrix[2, 0];
            }

            // Figure out the transformation matrix.
            // (also calibrate on the ellipsoid as well)
            Matrix<double> matA2 = EllipsoidFit.CalculateEllipsoidParams(cmpX, cmpY, cmpZ, 6);
            Matrix<double> temp_W = Matrix<double>.Build.Dense(3, 3);
            temp_W[0, 0] = matA2[0, 0];
            temp_W[0, 1] = matA2[3, 0];
            temp_W[0, 2] = matA2[4, 0];
            temp_W[1, 0] = matA2[3, 0];
            temp_W[1, 1] = matA2[1, 0];
            temp_W[1, 2] = matA2[5, 0];
            temp_W[2, 0] = matA2[4, 0];
            temp_W[2, 1] = matA2[5, 0];
            temp_W[2, 2] = matA2[2, 0];

            var evdSol = temp_W.Evd();
            Matrix<double> mD = evdSol.D;
            Matrix<double> mU = evdSol.EigenVectors;

            // make the W matrix
            // W = 1/sqrt(eigenVals)
            // Why would you do this instead of the regular matrix
            // sqrt? It sucks, but hey, Freescale's method, do this.
            Vector<double> eigenVals = 1.0 / mD.Diagonal();

            // square root the eigenvals
            for (int i = 0; i < eigenVals.Count; i++)
            {
                // Each entry becomes a semi-axis length, 1/√λ of the centred fit.
                eigenVals[i] = Math.Sqrt(eigenVals[i]);
            }
            double max_eigen = eigenVals.Maximum();
            double min_eigen = eigenVals.Minimum();

            // A sphere scores 100; e.g. semi-axes 4 and 5 score 4/5·100 = 80.
            return (min_eigen / max_eigen) * 100;
        }
        #endregion  

        #region /******* Outlier Detection ***********/
        /// <summary>
        /// Flags the run when the mean of the largest 0.1% of magnitudes exceeds the overall mean
        /// by more than 2.6 sample standard deviations.
        /// </summary>
        public bool DetectOutliers()
        {
            List<double> mXYZ = this.mMx.Select((t, i) => Math.Sqrt(t * t + this.mMy[i] * this.mMy[i] + this.mMz[i] * this.mMz[i])).ToList();
            double[] magMag = mXYZ.ToArray();

            double threshold = 2.6f;
            double sigma = threshold * MathNet.Numerics.Statistics.Statistics.StandardDeviation(magMag);

            // The count truncates; e.g. 2500 samples keep the largest 2 values.
            double[] largest0p1 = new double[(int)(magMag.Length * 0.001)];  //let's get largest 0.1% data points
            // ListAbs changes mXYZ in place; sorting and then reversing puts the largest
            // magnitudes first.
            mXYZ = ListAbs(mXYZ);
            mXYZ.Sort();
            mXYZ.Reverse();
            Array.Copy(mXYZ.ToArray(), largest0p1, (int)(mXYZ.Count * 0.001));

            return (MathNet.Numerics.Statistics.Statistics.Mean(largest0p1) - MathNet.Numerics.Statistics.Statistics.Mean(magMag) > sigma);

        }

        /***** Spike Detection */
        /* Spike Detection Principle:
         * 1. residual
         * 2. sign change
         * 3. post and pre sample close
         * 4. ...
         * for more info see AN4246 Freescale Semiconductor.
         */

        public double SpikeDetector()
        {
            //spike detection on components-wise data            
            bool spikeStart = false;
            // Scans interior samples for an absolute second difference above 75 on any axis. The
            // first hit opens a spike; a later hit closes it when the next sample is back within a
            // mean absolute 20 of the sample before the opening hit. Example: a hit at i = 10 sets
            // the start to 11, and a closing hit at i = 12 fills samples 11–12 with the mean of
            // samples 10 and 13, adding 2 to the count.
            int spikeStartInd = -1;
            // Holds the reading just before the opening hit, which the closing test compares
            // against.
            double[] preSpikeStatus = new double[3];
            int spikeStopInd = -1;
            int count = 0;

            //object deep copy 
            double[] tempMX = new double[mMx.Length];
            // Padding writes only to these copies, so mMx, mMy and mMz keep their values while
            // later second differences read the padded data.
            Array.Copy(mMx, tempMX, mMx.Length);
            double[] tempMY = new double[mMy.Length];
            Array.Copy(mMy, tempMY, mMy.Length);
            double[] tempMZ = new double[mMz.Length];
            Array.Copy(mMz, tempMZ, mMz.Length);

            for (int i = 1; i < mMx.Length - 1; i++)
            {
                //get spike starting location                
                if (this.All(this.mMx[i - 1], this.mMy[i - 1], this.mMz[i - 1]) && this.All(this.mMx[i], this.mMy[i], this.mMz[i]) && this.All(this.mMx[i + 1], this.mMy[i + 1], this.mMz[i + 1])) //most downloaded data have four zeros, it's a metadata that has to be checked and removed.       
                {
                    // Only triples with no exact-zero component are examined. Each value is the
                    // second difference x[i−1] − 2x[i] + x[i+1]; e.g. 100, 200, 100 gives −200.
                    double xDiff = Diff2(tempMX[i - 1], tempMX[i], tempMX[i + 1]);
                    double yDiff = Diff2(tempMY[i - 1], tempMY[i], tempMY[i + 1]);
                    double zDiff = Diff2(tempMZ[i - 1], tempMZ[i], tempMZ[i + 1]);

                    //get abs() of these 
                    List<double> diffComponents = new List<double>() { xDiff, yDiff, zDiff };
                    diffComponents = ListAbs(diffComponents);

                    // 75 is compared against absolute second differences in the samples' own
                    // units.
                    if (diffComponents.Max() > 75)    //use 75% as threashold to detect spike start &/or stop
                    {
                        if (!spikeStart)
                        {
                            // The spike is taken to begin one sample after the hit, and the sample
                            // before the hit is kept as the level the signal should return to.
                            spikeStartInd = i + 1;
                            preSpikeStatus[0] = this.mMx[i - 1];
                            preSpikeStatus[1] = this.mMy[i - 1];
                            preSpikeStatus[2] = this.mMz[i - 1];
                            spikeStart = true;

                        }
                        else
                        {
                            //get spike stopping location                                   
                            List<double> diff = new List<double>() { tempMX[i + 1] - preSpikeStatus[0], tempMY[i + 1] - preSpikeStatus[1], tempMZ[i + 1] - preSpikeStatus[2] };
                            if (ListAbs(diff).Mean() < 20)
                            {
                                spikeStopInd = i;
                                // start−1 is the sample at the opening hit and stop+1 is the
                                // sample that returned to level, so the span is bridged by their
                                // mean.
                                double xMean = (tempMX[spikeStartInd - 1] + tempMX[spikeStopInd + 1]) / 2;
                                double yMean = (tempMY[spikeStartInd - 1] + tempMY[spikeStopInd + 1]) / 2;
                                double zMean = (tempMZ[spikeStartInd - 1] + tempMZ[spikeStopInd + 1]) / 2;

                                //padding
                                for (int j = spikeStartInd; j < spikeStopInd + 1; j++)
                                {
                                    tempMX[j] = xMean;
                                    tempMY[j] = yMean;
                                    tempMZ[j] = zMean;

                                }
                                // replace this segment with the average of head and tail
                                count += (spikeStopInd - spikeStartInd + 1);
                                spikeStart = false;
                            }
                        }
                    }
                }

            }
            return count;
        }

        /// <summary>
        /// Replaces each element with its absolute value in the list itself and returns that same
        /// list, so the caller's list changes.
        /// </summary>
        public List<double> ListAbs(List<double> listIn)
        {
            for (int i = 0; i < listIn.Count; i++)
            {
                listIn[i] = Math.Abs(listIn[i]);
            }
            return listIn;
        }

        /// <summary>
        /// Second difference of three consecutive samples; e.g. 1, 4, 9 gives 9 − 8 + 1 = 2.
        /// </summary>
        public double Diff2(double x, double y, double z)
        {
            return z - (2 * y) + x; //difference to the second order 
        }

        /// <summary>
        /// True only when no component is exactly zero; e.g. (0.0, 5, 3) gives false, so
        /// SpikeDetector skips that sample.
        /// </summary>
        public bool All(double x, double y, double z)
        {
            return x != 0.0 && y != 0.0 && z != 0.0;
        }
        #endregion
    }
}
