namespace Reports
{
    /// <summary>
    /// The error result: one message.
    /// </summary>
    internal sealed class ValueHolder<TError>
    {
        public ValueHolder(TError error)
        {
            this.error = error;
        }

        public TError error { get; }
    }
}
