namespace QuaraZo.EntityModels.Helpers
{
    /// <summary>
    /// What an authenticated session of a user is for, by the tenant id its sessions are kept under (cf_sessions.tenant_id):
    /// the web application's own sessions, whose authentication code the forms cookie carries, are kept under 0.
    /// </summary>
    public enum LfAuthSession
    {
        TargetFormsCookie = 0
    }
}
