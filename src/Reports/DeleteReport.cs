/*
 * Groups five values, one per unconstrained type parameter, assigned only in the constructor since
 * the properties have no setter.
 */
namespace Reports
{
    /// <summary>
    /// A delete that matched no entity.
    /// </summary>
    internal sealed class DeleteReport<TDryRun, TCount, TAffected, TNotes, TMessage>
    {
        /// <summary>
        /// No argument is checked; null and default values are stored as given.
        /// </summary>
        public DeleteReport(TDryRun dryRun, TCount count, TAffected affected, TNotes notes, TMessage message)
        {
            this.dryRun = dryRun;
            this.count = count;
            this.affected = affected;
            this.notes = notes;
            this.message = message;
        }

        public TDryRun dryRun { get; }

        public TCount count { get; }

        public TAffected affected { get; }

        public TNotes notes { get; }

        public TMessage message { get; }
    }
}
