/*
 * Holds four values of caller-chosen types, set once and read through get-only properties.
 */
namespace Reports
{
    /// <summary>
    /// A transform over several entities.
    /// </summary>
    internal sealed class OperationResult<TOperation, TCount, TResults, TErrors>
    {
        /// <summary>
        /// count is stored apart from results and errors, unchecked, so it need not match their
        /// sizes.
        /// </summary>
        public OperationResult(TOperation operation, TCount count, TResults results, TErrors errors)
        {
            this.operation = operation;
            this.count = count;
            this.results = results;
            this.errors = errors;
        }

        public TOperation operation { get; }

        public TCount count { get; }

        public TResults results { get; }

        public TErrors errors { get; }
    }
}
