/*
 * Holds four values of caller-chosen types, read-only after construction.
 */
namespace Reports
{
    /// <summary>
    /// A property change that matched no entity.
    /// </summary>
    internal sealed class HandleUpdateReport<TCount, TUpdated, TNotes, TMessage>
    {
        /// <summary>
        /// It has HandleUpdateResult's three members plus message; no argument is checked, so null
        /// is stored as given.
        /// </summary>
        public HandleUpdateReport(TCount count, TUpdated updated, TNotes notes, TMessage message)
        {
            this.count = count;
            this.updated = updated;
            this.notes = notes;
            this.message = message;
        }

        public TCount count { get; }

        public TUpdated updated { get; }

        public TNotes notes { get; }

        public TMessage message { get; }
    }
}
