namespace Reports
{
    /// <summary>
    /// The items that a purge would remove.
    /// </summary>
    internal sealed class PurgePlan<TPreview, TCount, TItems>
    {
        public PurgePlan(TPreview preview, TCount count, TItems items)
        {
            this.preview = preview;
            this.count = count;
            this.items = items;
        }

        public TPreview preview { get; }

        public TCount count { get; }

        public TItems items { get; }
    }
}
