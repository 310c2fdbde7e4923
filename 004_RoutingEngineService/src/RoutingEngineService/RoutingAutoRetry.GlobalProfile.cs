namespace QuaraZo.Routing
{
    public sealed partial class RoutingAutoRetry
    {
        /// <summary>
        /// The repository profile's sign-in is tried again: the steps that save with it, put off since it failed
        /// (<see cref="MarkFailedAuthenticationSTR"/>), are retried (its credentials changed).
        /// </summary>
        public void ResetFailedAuthentication(int profileId)
        {
            this.FailedAuthenticationSTR.Remove(profileId);
        }
    }
}
