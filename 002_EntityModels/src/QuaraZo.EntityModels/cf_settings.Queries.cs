using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_settings
    {
        /// <summary>The row that holds the server's mail settings (id 0), or null.</summary>
        public static cf_settings GetSettingsConfig(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 0);
        }

        /// <summary>The row that holds the server's mail settings, or null.</summary>
        public static cf_settings GetEmailConfig(IEntityContext appContext)
        {
            return GetSettingsConfig(appContext);
        }

        /// <summary>The row (id 1) that holds the LDAP path of the Active Directory domain whose users sign in, or null.</summary>
        public static cf_settings GetActiveDirDomain(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 1);
        }

        /// <summary>The row (id 2) that holds the default Windows domain put before a user name given without one, or null.</summary>
        public static cf_settings GetWindowsDomain(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 2);
        }

        /// <summary>The row (id 3) that holds the site key of the reCAPTCHA the public forms show, or null when none is set.</summary>
        public static cf_settings GetRecaptchaSiteKey(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 3);
        }

        /// <summary>The row (id 4) that holds the secret key the reCAPTCHA answers are checked with, or null when none is set.</summary>
        public static cf_settings GetRecaptchaSecretKey(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 4);
        }

        /// <summary>Whether both keys of the reCAPTCHA (the site key and the secret key) are set.</summary>
        public static bool IsReCaptchaConfigured(IEntityContext appContext)
        {
            return !string.IsNullOrEmpty(GetRecaptchaSiteKey(appContext)?.setting) && !string.IsNullOrEmpty(GetRecaptchaSecretKey(appContext)?.setting);
        }
    }
}
