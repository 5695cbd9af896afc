// Stands in for AutoCAD's layer, linetype, text style and dimension style tables (acdbmgd) here: records keep what is set.
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class LayerTable : SymbolTable
    {
        internal LayerTable()
        {
        }
    }

    public sealed class LinetypeTable : SymbolTable
    {
        internal LinetypeTable()
        {
        }
    }

    public sealed class TextStyleTable : SymbolTable
    {
        internal TextStyleTable()
        {
        }
    }

    public sealed class DimStyleTable : SymbolTable
    {
        internal DimStyleTable()
        {
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public ObjectId LinetypeObjectId { get; set; }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;

        public bool IsOff { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        public bool IsPlottable { get; set; } = true;

        public string Description { get; set; } = "";
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        internal LinetypeTableRecord()
        {
        }

        /// <summary>
        /// This is read-only and always empty in this stub, unlike AutoCAD, where Comments can be
        /// set.
        /// </summary>
        public string Comments { get; } = "";
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        internal TextStyleTableRecord()
        {
        }

        /// <summary>
        /// These text style properties are read-only with fixed values in this stub, unlike
        /// AutoCAD, where they can be set.
        /// </summary>
        public string FileName { get; } = "";

        public bool IsShapeFile { get; }

        public double TextSize { get; }

        public double XScale { get; } = 1.0;

        public double ObliquingAngle { get; }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        internal DimStyleTableRecord()
        {
        }
    }
}
