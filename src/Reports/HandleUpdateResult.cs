/*
 * Stores three values, each typed by its own unconstrained parameter, set once by the constructor
 * and read back through get-only properties.
 */
namespace Reports
{
    /// <summary>
    /// A property change over several entities.
    /// </summary>
    internal sealed class HandleUpdateResult<TCount, TUpdated, TNotes>
    {
        public HandleUpdateResult(TCount count, TUpdated updated, TNotes notes)
        {
            this.count = count;
            this.updated = updated;
            this.notes = notes;
        }

        public TCount count { get; }

        public TUpdated updated { get; }

        public TNotes notes { get; }
    }
}
