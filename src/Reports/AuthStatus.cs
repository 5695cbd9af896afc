namespace Reports
{
    /// <summary>
    /// The status probe answered without a valid token.
    /// </summary>
    internal sealed class AuthStatus<TStatus, TAuthRequired>
    {
        public AuthStatus(TStatus status, TAuthRequired authRequired)
        {
            this.status = status;
            this.authRequired = authRequired;
        }

        public TStatus status { get; }

        public TAuthRequired authRequired { get; }
    }
}
