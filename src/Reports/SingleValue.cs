namespace Reports
{
    /// <summary>
    /// Extra data of a new polyline.
    /// </summary>
    internal sealed class SingleValue<TPointCount, TClosed>
    {
        public SingleValue(TPointCount pointCount, TClosed closed)
        {
            this.pointCount = pointCount;
            this.closed = closed;
        }

        public TPointCount pointCount { get; }

        public TClosed closed { get; }
    }
}
