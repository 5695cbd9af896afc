/*
 * Carries five values of unconstrained types, fixed at construction and then only read through
 * get-only properties.
 */
namespace Reports
{
    /// <summary>
    /// Updated attributes of a block reference.
    /// </summary>
    internal sealed class UpdateRecord<TSuccess, THandle, TBlockName, TUpdated, TNotes>
    {
        public UpdateRecord(TSuccess success, THandle handle, TBlockName blockName, TUpdated updated, TNotes notes)
        {
            // this. is needed since each parameter has its property's name; without it the
            // property would stay at its default.
            this.success = success;
            this.handle = handle;
            this.blockName = blockName;
            this.updated = updated;
            this.notes = notes;
        }

        public TSuccess success { get; }

        public THandle handle { get; }

        public TBlockName blockName { get; }

        public TUpdated updated { get; }

        public TNotes notes { get; }
    }
}
