/*
 * Holds three read-only values of caller-chosen types, set once in the constructor; the third
 * member, purchaseUrl, is stored as passed.
 */
namespace Reports
{
    /// <summary>
    /// The licence refusal while no licence is active.
    /// </summary>
    internal sealed class UpgradePrompt<TError, TLicenseRequired, TPurchaseUrl>
    {
        public UpgradePrompt(TError error, TLicenseRequired licenseRequired, TPurchaseUrl purchaseUrl)
        {
            this.error = error;
            this.licenseRequired = licenseRequired;
            this.purchaseUrl = purchaseUrl;
        }

        public TError error { get; }

        public TLicenseRequired licenseRequired { get; }

        public TPurchaseUrl purchaseUrl { get; }
    }
}
