namespace QuaraZo.EntityModels
{
    /// <summary>Whether a row is in use (the cf_* columns is_activated): a deactivated row stays, marked inactive.</summary>
    public enum EntityStatus
    {
        Inactive = 0,
        Active = 1
    }

    /// <summary>Whether an account is the repository's administrator (cf_users.is_lfadmin).</summary>
    public enum ISLFADMIN
    {
        No = 0,
        Yes = 1
    }
}
