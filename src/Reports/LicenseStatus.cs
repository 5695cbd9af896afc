/*
 * Holds seven values of caller-chosen types, assigned only in the constructor since the properties
 * have no setter.
 */
namespace Reports
{
    /// <summary>
    /// The status route: the server and its licence.
    /// </summary>
    internal sealed class LicenseStatus<TStatus, TPort, TApp, TTime, TActivated, TLicenseState, TDaysSinceLastCheck>
    {
        /// <summary>
        /// Each argument is stored as passed; nothing relates activated, licenseState and
        /// daysSinceLastCheck to each other, nor checks port or time.
        /// </summary>
        public LicenseStatus(TStatus status, TPort port, TApp app, TTime time, TActivated activated, TLicenseState licenseState, TDaysSinceLastCheck daysSinceLastCheck)
        {
            // this. separates each property from its like-named parameter.
            this.status = status;
            this.port = port;
            this.app = app;
            this.time = time;
            this.activated = activated;
            this.licenseState = licenseState;
            this.daysSinceLastCheck = daysSinceLastCheck;
        }

        public TStatus status { get; }

        public TPort port { get; }

        public TApp app { get; }

        public TTime time { get; }

        public TActivated activated { get; }

        public TLicenseState licenseState { get; }

        public TDaysSinceLastCheck daysSinceLastCheck { get; }
    }
}
