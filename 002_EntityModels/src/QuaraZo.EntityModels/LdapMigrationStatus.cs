namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How far the migration of LDAP settings has come.
    /// </summary>
    public enum LdapMigrationStatus
    {
        NotConfigured = 0
    }
}
