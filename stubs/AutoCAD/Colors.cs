// Stands in for AutoCAD's colours (Autodesk.AutoCAD.Colors) here: a colour keeps the method and index it is made with.
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByColor = 194,
        ByAci = 195
    }

    public sealed class Color
    {
        private Color(ColorMethod colorMethod, short colorIndex)
        {
            ColorMethod = colorMethod;
            ColorIndex = colorIndex;
        }

        public ColorMethod ColorMethod { get; }

        public short ColorIndex { get; }

        /// <summary>The index as text: no colour names are kept here.</summary>
        public string ColorNameForDisplay => ColorIndex.ToString(CultureInfo.InvariantCulture);

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex);
    }
}
