using WebCommonCtrls;

namespace QuaraZo.CommonUtils.Reporting
{
    /// <summary>
    /// The ADO.NET connection string of the Forms database (the "FormsEntities" connection string of the configuration,
    /// decrypted when the configuration marks it encrypted), for the requests that read it with SQL of their own.
    /// </summary>
    public static class ConnectionString
    {
        private const string Name = "FormsEntities";
        private const string EncryptedSection = "ConnectionStringSettings";
        private static string _Value;

        public static string GetString()
        {
            return ClandestineConfigItem.DecryptConnectionString(ref _Value, Name, EncryptedSection);
        }
    }
}
