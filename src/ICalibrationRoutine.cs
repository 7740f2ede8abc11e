/*
 * A calibration that fits its correction factors and then applies them to single readings.
 * MagCalibration implements it explicitly, so a caller reaches both methods through this type.
 */
namespace OrientationFilter
{
    public interface ICalibrationRoutine
    {
        /// <summary>
        /// Corrects one reading in place and reports success.
        /// </summary>
        bool CalibrateVals(ref double x, ref double y, ref double z);

        /// <summary>
        /// Computes the offset and matrix that CalibrateVals applies.
        /// </summary>
        void GenerateCorrectionFactors();
    }
}
