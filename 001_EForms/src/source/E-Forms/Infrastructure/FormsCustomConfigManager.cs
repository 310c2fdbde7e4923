/*
 * Reads server settings through the current application context. Each reader wraps any lookup
 * failure in FormsSettingsException. The directory reader also treats a missing or empty value as
 * an error, while the Windows domain reader returns an empty string when the row is missing. The
 * e-mail sender is taken from serialized mail parameters, from the current context or from one the
 * caller supplies.
 */
using System;
using System.Net.Mail;
using QuaraZo.EntityModels;
using FormsResource.Properties;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Used to centralize the key and connection strings so anyone can loaded them.
    /// </summary>
    public class FormsCustomConfigManager
    {
        public static string GetActiveDirString()
        {
            string dirString = null;
            try
            {
                var setting = cf_settings.GetActiveDirDomain(FormsAppContext.Current);
                // A missing row is mapped to "" so it reaches the same empty-value throw below,
                // outside the try.
                dirString = setting == null ? "" : setting.setting;
            }
            catch (Exception err)
            {
                throw new FormsSettingsException(Resources.ERR_DIRECTORY_SERVICE_IS_NOT_WORKING, err);
            }
            if (string.IsNullOrEmpty(dirString))
                throw new FormsSettingsException(Resources.ERR_DIRECTORY_SERVICE_IS_NOT_WORKING);
            return dirString;
        }

        public static string GetWindowsDomain()
        {
            try
            {
                var setting = cf_settings.GetWindowsDomain(FormsAppContext.Current);
                if (setting == null)
                {
                    return string.Empty;
                }
                // A row that exists is returned as is, even if its value is empty.
                return setting.setting;
            }
            catch (Exception e)
            {
                // Wraps the failure and keeps its message.
                throw new FormsSettingsException(e);
            }
        }

        public static string GetEmailSender()
        {
            return GetEmailSender(FormsAppContext.Current);
        }

        /// <summary>The default sender of the server's e-mails, from the mail settings read through <paramref name="appContext"/>.</summary>
        public static string GetEmailSender(IEntityContext appContext)
        {
            try
            {
                var set = cf_settings.GetSettingsConfig(appContext);
                // The setting value holds serialized mail parameters; if the row is missing or the
                // text does not deserialize, the resulting exception is wrapped by the catch.
                var param = EmailParam.Deserialize(set.setting);
                return param.EmailSender;
            }
            catch (Exception e)
            {
                throw new FormsSettingsException(e);
            }
        }
    }
}
