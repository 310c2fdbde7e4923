using System;
using System.Collections.Specialized;
using System.Configuration;
using QuaraZo.CommonUtils;

namespace WebCommonCtrls
{
    /// <summary>
    /// Reads configuration items that may be kept encrypted. The configuration section named by the caller
    /// (a name/value section such as <c>ConnectionStringSettings</c>) marks each encrypted item with the value
    /// <c>Encrypted</c> under the item's name; an item it does not mark is plain.
    /// </summary>
    public static class ClandestineConfigItem
    {
        /// <summary>
        /// The value that marks an item encrypted.
        /// </summary>
        public const string EncryptedMark = "Encrypted";

        /// <summary>
        /// Returns the connection string <paramref name="name"/> of the configuration, decrypted where the section
        /// <paramref name="settingsSection"/> marks it encrypted, and keeps it in <paramref name="cachedValue"/>:
        /// once that is set, it is returned as it is.
        /// </summary>
        /// <param name="cachedValue">Where the caller keeps the connection string.</param>
        /// <param name="name">The name of the connection string.</param>
        /// <param name="settingsSection">The section that marks the encrypted connection strings.</param>
        public static string DecryptConnectionString(ref string cachedValue, string name, string settingsSection)
        {
            if (cachedValue != null)
            {
                return cachedValue;
            }
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("The connection string '" + name + "' is not in the configuration.");
            }
            string value = settings.ConnectionString;
            if (IsMarkedEncrypted(name, settingsSection))
            {
                value = LFEncryptionProvider.Decrypt(value);
            }
            cachedValue = value;
            return value;
        }

        /// <summary>
        /// Whether the section <paramref name="settingsSection"/> marks the item <paramref name="name"/> encrypted.
        /// </summary>
        public static bool IsMarkedEncrypted(string name, string settingsSection)
        {
            NameValueCollection marks = ConfigurationManager.GetSection(settingsSection) as NameValueCollection;
            return marks != null && string.Equals(marks[name], EncryptedMark, StringComparison.OrdinalIgnoreCase);
        }
    }
}
