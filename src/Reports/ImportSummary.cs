/*
 * Holds four values of caller-chosen types, fixed at construction.
 */
namespace Reports
{
    /// <summary>
    /// What a batch drew, and what it could not.
    /// </summary>
    internal sealed class ImportSummary<TCreatedCount, TCreated, TFailedCount, TFailed>
    {
        /// <summary>
        /// Counts and lists are stored apart and unchecked: createdCount need not match created,
        /// nor failedCount failed.
        /// </summary>
        public ImportSummary(TCreatedCount createdCount, TCreated created, TFailedCount failedCount, TFailed failed)
        {
            this.createdCount = createdCount;
            this.created = created;
            this.failedCount = failedCount;
            this.failed = failed;
        }

        public TCreatedCount createdCount { get; }

        public TCreated created { get; }

        public TFailedCount failedCount { get; }

        public TFailed failed { get; }
    }
}
