/*
 * Pairs two values of unconstrained types, fixed at construction; neither is checked, so null is
 * kept.
 */
namespace Reports
{
    /// <summary>
    /// An erased entity.
    /// </summary>
    internal sealed class DeletedEntity<TSuccess, THandle>
    {
        public DeletedEntity(TSuccess success, THandle handle)
        {
            this.success = success;
            this.handle = handle;
        }

        public TSuccess success { get; }

        public THandle handle { get; }
    }
}
