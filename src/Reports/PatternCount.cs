namespace Reports
{
    /// <summary>
    /// Extra data of a new hatch.
    /// </summary>
    internal sealed class PatternCount<TPattern, TPointCount>
    {
        public PatternCount(TPattern pattern, TPointCount pointCount)
        {
            this.pattern = pattern;
            this.pointCount = pointCount;
        }

        public TPattern pattern { get; }

        public TPointCount pointCount { get; }
    }
}
