/*
 * Holds one entity's geometry and text values as public mutable fields, with no methods or checks,
 * so any mix of fields can be set whatever EntityType says.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace App.Licensing
{
    /// <summary>
    /// Numbers default to 0.0 except TextHeight at 2.5.
    /// </summary>
    internal class RenderSettings
    {
        public string EntityType = "";

        public double X1 = 0.0;

        public double X2 = 0.0;

        public double CenterX = 0.0;

        public double Radius = 0.0;

        public double EndAngle = 0.0;

        public double Y = 0.0;

        public double TextHeight = 2.5;

        public string Text = "";

        public double Rotation = 0.0;

        public double Y1 = 0.0;

        public double Y2 = 0.0;

        public double CenterY = 0.0;

        public double StartAngle = 0.0;

        public double X = 0.0;

        public double TextWidth = 0.0;

        public bool Closed;

        /// <summary>
        /// Starts null rather than empty, so no point list stays distinct from an empty one; each
        /// array's length is unchecked.
        /// </summary>
        public List<double[]>? Points = null;
    }
}
