// Stands in for AutoCAD's geometry types (Autodesk.AutoCAD.Geometry) here: plain values, no CAD computation.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Scale3d has no Z factor and Vector3d keeps its components internal in this stub, while
    /// AutoCAD's types expose X, Y and Z publicly.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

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

        public double DistanceTo(Point3d point)
            => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y) + (Z - point.Z) * (Z - point.Z));
    }

    public struct Vector3d
    {
        internal readonly double X, Y, Z;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    }

    public struct Scale3d
    {
        public Scale3d(double factor)
        {
            X = factor;
            Y = factor;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>A transform only passed along here: the factories build no matrix, and nothing applies one.</summary>
    public struct Matrix3d
    {
        public static Matrix3d Displacement(Vector3d vector) => default;

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center) => default;

        public static Matrix3d Scaling(double scaleAll, Point3d center) => default;

        public static Matrix3d Mirroring(Line3d line) => default;
    }

    public class Line3d
    {
        internal readonly Point3d StartPoint, EndPoint;

        public Line3d(Point3d point1, Point3d point2)
        {
            StartPoint = point1;
            EndPoint = point2;
        }
    }
}
