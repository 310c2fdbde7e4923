using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using WebCommonCtrls;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The settings of the environment the web application runs in, as the options (cf_options) hold them now.
    /// </summary>
    public static class EnvironmentSettingService
    {
        /// <summary>
        /// Which database operations an application context logs (option LogPolicyThreshold).
        /// </summary>
        public static LogPolicy LogPolicyThreshold
        {
            get
            {
                using (var context = new EntityContext())
                using (var options = new OptionRepository(context))
                {
                    return options.GetLogPolicyThreshold();
                }
            }
        }
    }
}
