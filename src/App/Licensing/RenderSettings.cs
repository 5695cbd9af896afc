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
    /// Numbers default to 0.0 except Zoom at 2.5, so ScaleX and ScaleY start at zero, not one.
    /// </summary>
    internal class RenderSettings
    {
        public string Title = "";

        public double Width = 0.0;

        public double Left = 0.0;

        public double Top = 0.0;

        public double OffsetX = 0.0;

        public double ScaleX = 0.0;

        public double Opacity = 0.0;

        public double Zoom = 2.5;

        public string Caption = "";

        public double Threshold = 0.0;

        public double Height = 0.0;

        public double Right = 0.0;

        public double Bottom = 0.0;

        public double OffsetY = 0.0;

        public double ScaleY = 0.0;

        public double Tolerance = 0.0;

        public bool IsEnabled;

        /// <summary>
        /// This is null until assigned, and the length of each point's array is left open.
        /// </summary>
        public List<double[]>? Points = null;
    }
}
