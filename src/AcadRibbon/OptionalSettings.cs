namespace AcadRibbon
{
    /// <summary>
    /// Every value field is nullable, so each setting can be left unset independently.
    /// </summary>
    internal class OptionalSettings
    {
        public double? MinWidth;
        public double? MaxWidth;
        public bool? IsEnabled;
        public bool? IsVisible;
        public double? MinHeight;
        public double? MaxHeight;
        public double? Tolerance;
        public double? Offset;
        public double? Spacing;
        public double? Angle;

        public string[] Tags;
        public string[] Labels;
    }
}
