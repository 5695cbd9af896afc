/*
 * Bundles six values, each typed by its own unconstrained parameter, set once and only read
 * afterward.
 */
namespace Reports
{
    /// <summary>
    /// A renamed attribute tag.
    /// </summary>
    internal sealed class TagChangeRecord<TSuccess, TReferencesUpdated, TBlockName, TOldTag, TNewTag, TNotes>
    {
        /// <summary>
        /// Arguments go in the order success, referencesUpdated, blockName, oldTag, newTag, notes;
        /// arguments swapped between two parameters that are given the same type still compile.
        /// </summary>
        public TagChangeRecord(TSuccess success, TReferencesUpdated referencesUpdated, TBlockName blockName, TOldTag oldTag, TNewTag newTag, TNotes notes)
        {
            this.success = success;
            this.referencesUpdated = referencesUpdated;
            this.blockName = blockName;
            this.oldTag = oldTag;
            this.newTag = newTag;
            this.notes = notes;
        }

        public TSuccess success { get; }

        public TReferencesUpdated referencesUpdated { get; }

        public TBlockName blockName { get; }

        public TOldTag oldTag { get; }

        public TNewTag newTag { get; }

        public TNotes notes { get; }
    }
}
