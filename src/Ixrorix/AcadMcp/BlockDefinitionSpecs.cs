/*
 * Two plain field holders with no behaviour: one describes a single drawing shape, the other a
 * labelled attribute field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Ixrorix.AcadMcp
{
    internal class BlockEntitySpec
    {
        public string EntityType = "";
        public double X1, Y1, X2, Y2, Cx, Cy, Radius;
        public double StartAngle, EndAngle, X, Y, Rotation;
        public string Text = "";
        /// <summary>
        /// Height starts at 2.5 and Width at zero when not set.
        /// </summary>
        public double Height = 2.5, Width;
        /// <summary>
        /// Stays null unless assigned, so any reader must allow for a missing list.
        /// </summary>
        public List<double[]> Vertices;
        public bool Closed;
    }

    internal class AttributeDefSpec
    {
        public double X, Y;
        public string Tag = "", Prompt = "", DefaultValue = "";
        public double Height = 2.5;
        /// <summary>
        /// Both flags start as false.
        /// </summary>
        public bool Invisible, Constant;
    }
}
