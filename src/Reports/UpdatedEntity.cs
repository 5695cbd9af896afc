/*
 * Holds three values of unconstrained types, fixed at construction and read through get-only
 * properties, with no checks.
 */
namespace Reports
{
    /// <summary>
    /// A modified entity.
    /// </summary>
    internal sealed class UpdatedEntity<TSuccess, THandle, TApplied>
    {
        public UpdatedEntity(TSuccess success, THandle handle, TApplied applied)
        {
            this.success = success;
            this.handle = handle;
            this.applied = applied;
        }

        public TSuccess success { get; }

        public THandle handle { get; }

        public TApplied applied { get; }
    }
}
