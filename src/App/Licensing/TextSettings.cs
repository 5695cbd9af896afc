#nullable enable
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace App.Licensing
{
    /// <summary>
    /// Height is the only nonzero default. The strings start empty, never null.
    /// </summary>
    internal class TextSettings
    {
        public double X = 0.0;

        public double Height = 2.5;

        public string Tag = "";

        public string Prompt = "";

        public double Y = 0.0;

        /// <summary>
        /// With no initializer this is false, as Constant is.
        /// </summary>
        public bool Invisible;

        public bool Constant = false;

        public string DefaultValue = "";
    }
}
