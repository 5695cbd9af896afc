/*
 * Holds four read-only values of unconstrained types, set once by the constructor.
 */
namespace Reports
{
    /// <summary>
    /// The text replacements that a preview found.
    /// </summary>
    internal sealed class MatchReport<TPreview, TCount, TReplacements, TNotes>
    {
        /// <summary>
        /// Its members match UpdatePlan's one for one; only the type differs. No argument is
        /// checked.
        /// </summary>
        public MatchReport(TPreview preview, TCount count, TReplacements replacements, TNotes notes)
        {
            this.preview = preview;
            this.count = count;
            this.replacements = replacements;
            this.notes = notes;
        }

        public TPreview preview { get; }

        public TCount count { get; }

        public TReplacements replacements { get; }

        public TNotes notes { get; }
    }
}
