/*
 * Holds four values of caller-chosen types, set once here and only read afterward; it has the same
 * four members as DryRunDeletePlan but is a distinct type.
 */
namespace Reports
{
    /// <summary>
    /// The entities that a delete erased.
    /// </summary>
    internal sealed class DeleteResult<TDryRun, TCount, TAffected, TNotes>
    {
        public DeleteResult(TDryRun dryRun, TCount count, TAffected affected, TNotes notes)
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
