/*
 * Bundles six values, each typed by its own unconstrained parameter, set once by the constructor
 * and exposed through get-only properties.
 */
namespace Reports
{
    /// <summary>
    /// A new block reference.
    /// </summary>
    internal sealed class EntityRecord<TSuccess, THandle, TType, TBlockName, TLayer, TNotes>
    {
        public EntityRecord(TSuccess success, THandle handle, TType type, TBlockName blockName, TLayer layer, TNotes notes)
        {
            // this. tells each property from the like-named parameter; without it the assignments
            // would leave every property at its default.
            this.success = success;
            this.handle = handle;
            this.type = type;
            this.blockName = blockName;
            this.layer = layer;
            this.notes = notes;
        }

        public TSuccess success { get; }

        public THandle handle { get; }

        public TType type { get; }

        public TBlockName blockName { get; }

        public TLayer layer { get; }

        public TNotes notes { get; }
    }
}
