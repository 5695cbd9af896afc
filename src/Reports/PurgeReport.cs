/*
 * Holds four values of unconstrained types, assigned once in the constructor; its members are
 * PurgePlan's three plus message, and nothing is checked.
 */
namespace Reports
{
    /// <summary>
    /// A purge that found no candidate.
    /// </summary>
    internal sealed class PurgeReport<TPreview, TCount, TItems, TMessage>
    {
        public PurgeReport(TPreview preview, TCount count, TItems items, TMessage message)
        {
            this.preview = preview;
            this.count = count;
            this.items = items;
            this.message = message;
        }

        public TPreview preview { get; }

        public TCount count { get; }

        public TItems items { get; }

        public TMessage message { get; }
    }
}
