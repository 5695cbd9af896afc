/*
 * Holds four read-only values of caller-chosen types, assigned only in the constructor.
 */
namespace Reports
{
    /// <summary>
    /// The text replacements made.
    /// </summary>
    internal sealed class UpdatePlan<TPreview, TCount, TReplacements, TNotes>
    {
        /// <summary>
        /// Same members as MatchReport, in the same order; no argument is checked, so nulls are
        /// stored as given.
        /// </summary>
        public UpdatePlan(TPreview preview, TCount count, TReplacements replacements, TNotes notes)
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
