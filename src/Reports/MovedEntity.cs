/*
 * Stores five values of caller-chosen types, fixed at construction and read-only afterward.
 */
namespace Reports
{
    /// <summary>
    /// A moved entity.
    /// </summary>
    internal sealed class MovedEntity<TSuccess, THandle, TDeltaX, TDeltaY, TDeltaZ>
    {
        /// <summary>
        /// The deltas are stored as given, each under its own type parameter; nothing here moves
        /// anything.
        /// </summary>
        public MovedEntity(TSuccess success, THandle handle, TDeltaX deltaX, TDeltaY deltaY, TDeltaZ deltaZ)
        {
            this.success = success;
            this.handle = handle;
            this.deltaX = deltaX;
            this.deltaY = deltaY;
            this.deltaZ = deltaZ;
        }

        public TSuccess success { get; }

        public THandle handle { get; }

        public TDeltaX deltaX { get; }

        public TDeltaY deltaY { get; }

        public TDeltaZ deltaZ { get; }
    }
}
