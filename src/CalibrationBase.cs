/*
 * The base of a recorded-run calibration. Active is set by the constructor of MagCalibration and
 * read by both ICalibrationRoutine methods, which leave everything untouched while it is false.
 */
namespace OrientationFilter
{
    public abstract class CalibrationBase
    {
        public bool Active { get; set; }
    }
}
