/*
 * Stores five values of unconstrained generic types, fixed at construction and read-only
 * afterward.
 */
namespace Reports
{
    /// <summary>
    /// A new entity.
    /// </summary>
    internal sealed class CreatedObject<TSuccess, THandle, TType, TLayer, TExtra>
    {
        public CreatedObject(TSuccess success, THandle handle, TType type, TLayer layer, TExtra extra)
        {
            // this. is required: each parameter shares its property's name, so without it the
            // parameter would be assigned to itself.
            this.success = success;
            this.handle = handle;
            this.type = type;
            this.layer = layer;
            this.extra = extra;
        }

        public TSuccess success { get; }

        public THandle handle { get; }

        public TType type { get; }

        public TLayer layer { get; }

        public TExtra extra { get; }
    }
}
