/*
 * Holds nullable numeric and boolean values plus two layer-name arrays; every field starts as null
 * and the class has no behaviour.
 */
namespace AcadRibbon
{
    internal class OptionalSettings
    {
        public double? ScaleDenominator;
        public double? Scale;
        public bool? Locked;
        public bool? On;
        public double? CenterX;
        public double? CenterY;
        public double? Width;
        public double? Height;
        public double? ViewCenterX;
        public double? ViewCenterY;

        public string[] FreezeLayers;
        public string[] ThawLayers;
    }
}
