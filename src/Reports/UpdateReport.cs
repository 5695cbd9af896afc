/*
 * Holds four values of caller-chosen types, set once by the constructor and read-only afterward.
 */
namespace Reports
{
    /// <summary>
    /// A modified layer.
    /// </summary>
    internal sealed class UpdateReport<TSuccess, TName, TApplied, TNotes>
    {
        /// <summary>
        /// No argument is checked; null is stored as given.
        /// </summary>
        public UpdateReport(TSuccess success, TName name, TApplied applied, TNotes notes)
        {
            this.success = success;
            this.name = name;
            this.applied = applied;
            this.notes = notes;
        }

        public TSuccess success { get; }

        public TName name { get; }

        public TApplied applied { get; }

        public TNotes notes { get; }
    }
}
