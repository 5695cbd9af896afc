/*
 * Holds three values of unconstrained types, set once in the constructor; it has the same shape as
 * UpgradePrompt except that its third member is checkStarted.
 */
namespace Reports
{
    /// <summary>
    /// The licence refusal while the licence is checked online.
    /// </summary>
    internal sealed class FeatureLicenseCheck<TError, TLicenseRequired, TCheckStarted>
    {
        public FeatureLicenseCheck(TError error, TLicenseRequired licenseRequired, TCheckStarted checkStarted)
        {
            this.error = error;
            this.licenseRequired = licenseRequired;
            this.checkStarted = checkStarted;
        }

        public TError error { get; }

        public TLicenseRequired licenseRequired { get; }

        public TCheckStarted checkStarted { get; }
    }
}
