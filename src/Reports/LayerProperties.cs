/*
 * Carries seven values, each typed by its own unconstrained parameter, set once by the constructor
 * and only read afterward.
 */
namespace Reports
{
    /// <summary>
    /// A new layer.
    /// </summary>
    internal sealed class LayerProperties<TSuccess, TName, TColorIndex, TLinetype, TLineWeight, TIsPlottable, TNotes>
    {
        /// <summary>
        /// No argument is range-checked or converted: colorIndex, lineWeight and the rest are
        /// stored exactly as passed, nulls included.
        /// </summary>
        public LayerProperties(TSuccess success, TName name, TColorIndex colorIndex, TLinetype linetype, TLineWeight lineWeight, TIsPlottable isPlottable, TNotes notes)
        {
            // this. is needed because every parameter has its property's name.
            this.success = success;
            this.name = name;
            this.colorIndex = colorIndex;
            this.linetype = linetype;
            this.lineWeight = lineWeight;
            this.isPlottable = isPlottable;
            this.notes = notes;
        }

        public TSuccess success { get; }

        public TName name { get; }

        public TColorIndex colorIndex { get; }

        public TLinetype linetype { get; }

        public TLineWeight lineWeight { get; }

        public TIsPlottable isPlottable { get; }

        public TNotes notes { get; }
    }
}
