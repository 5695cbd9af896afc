/*
 * Keeps four read-only values of caller-chosen types, fixed at construction.
 */
namespace Reports
{
    /// <summary>
    /// The items that a purge removed.
    /// </summary>
    internal sealed class PurgeWarnings<TPreview, TRemoved, TItems, TNotes>
    {
        /// <summary>
        /// removed and items are stored separately and unchecked, so the count and the list may
        /// disagree.
        /// </summary>
        public PurgeWarnings(TPreview preview, TRemoved removed, TItems items, TNotes notes)
        {
            this.preview = preview;
            this.removed = removed;
            this.items = items;
            this.notes = notes;
        }

        public TPreview preview { get; }

        public TRemoved removed { get; }

        public TItems items { get; }

        public TNotes notes { get; }
    }
}
