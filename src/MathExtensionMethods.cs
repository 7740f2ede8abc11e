/*
 * The namespace that EllipsoidFit and MagCalibration import. Every call they make resolves to
 * MathNet.Numerics and LINQ, so it holds no members of its own.
 */
namespace OrientationFilter.MathExtensionMethods
{
    public static class MathExtensions
    {
    }
}
