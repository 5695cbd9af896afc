// Stands in for AutoCAD's geometry types (Autodesk.AutoCAD.Geometry) here: plain values, no CAD computation.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}
