/*
 * Carries the parameters of one named Operation as public fields without logic, so nothing checks
 * that the fields set suit it.
 */
#nullable enable
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace App.Licensing
{
    internal class StyleSettings
    {
        public string Operation = "";

        public double DeltaX = 0.0;

        public double DeltaY = 0.0;

        /// <summary>
        /// Starts at 1 rather than 0; nothing here keeps it positive.
        /// </summary>
        public int Count = 1;

        public double BaseX = 0.0;

        public double DeltaZ = 0.0;

        public double Angle = 0.0;

        public double Factor = 1.0;

        public double BaseY = 0.0;

        public double MirrorX1 = 0.0;

        public double MirrorY1 = 0.0;

        public double MirrorX2 = 0.0;

        public double MirrorY2 = 0.0;

        public bool MirrorInPlace = false;

        public double OffsetDistance = 0.0;

        /// <summary>
        /// This is nullable, so null stays distinct from a side point coordinate of 0.0.
        /// </summary>
        public double? SideX = null;

        /// <summary>
        /// Nullable like SideX; nothing requires both to be set together.
        /// </summary>
        public double? SideY = null;
    }
}
