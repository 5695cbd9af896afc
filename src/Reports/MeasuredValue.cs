namespace Reports
{
    /// <summary>
    /// Extra data of a new dimension.
    /// </summary>
    internal sealed class MeasuredValue<TMeasurement>
    {
        public MeasuredValue(TMeasurement measurement)
        {
            this.measurement = measurement;
        }

        public TMeasurement measurement { get; }
    }
}
