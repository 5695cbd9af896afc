#nullable enable
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace App.Licensing
{
    /// <summary>
    /// Every numeric field starts at 0.0, except Count at 1 and Factor at 1.0.
    /// </summary>
    internal class StyleSettings
    {
        public string Label = "";

        public double Minimum = 0.0;

        public double Maximum = 0.0;

        public int Count = 1;

        public double Weight = 0.0;

        public double Step = 0.0;

        public double Offset = 0.0;

        public double Factor = 1.0;

        public double Gap = 0.0;

        public double Start = 0.0;

        public double End = 0.0;

        public double Spacing = 0.0;

        public double Ratio = 0.0;

        public bool Enabled = false;

        public double Limit = 0.0;

        /// <summary>
        /// This is nullable, so null stays distinct from a bound of 0.0.
        /// </summary>
        public double? LowerBound = null;

        public double? UpperBound = null;
    }
}
