/*
 * Holds four read-only values of caller-chosen types, assigned once in the constructor.
 */
namespace Reports
{
    /// <summary>
    /// The entities that a delete would erase.
    /// </summary>
    internal sealed class DryRunDeletePlan<TDryRun, TCount, TAffected, TNotes>
    {
        /// <summary>
        /// Members mirror DeleteResult's one for one, so either type can be built from the same
        /// four arguments.
        /// </summary>
        public DryRunDeletePlan(TDryRun dryRun, TCount count, TAffected affected, TNotes notes)
        {
            this.dryRun = dryRun;
            this.count = count;
            this.affected = affected;
            this.notes = notes;
        }

        public TDryRun dryRun { get; }

        public TCount count { get; }

        public TAffected affected { get; }

        public TNotes notes { get; }
    }
}
