#nullable enable
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace App.Licensing
{
    /// <summary>
    /// LineSpacing is the only nonzero default. The strings start empty, never null.
    /// </summary>
    internal class TextSettings
    {
        public double Margin = 0.0;

        public double LineSpacing = 2.5;

        public string Header = "";

        public string Footer = "";

        public double Padding = 0.0;

        /// <summary>
        /// With no initializer this is false, as ShowLabels is.
        /// </summary>
        public bool ShowBorder;

        public bool ShowLabels = false;

        public string Separator = "";
    }
}
