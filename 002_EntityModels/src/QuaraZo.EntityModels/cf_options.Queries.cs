using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;

namespace QuaraZo.EntityModels
{
    public partial class cf_options
    {
        /// <summary>The server's time zone: the one set in the options, else the machine's own.</summary>
        public static string RetrieveServerTimeZone(IEntityContext appContext)
        {
            return new OptionRepository(appContext).GetFormsServerTimeZone(TimeZoneInfo.Local.Id);
        }

        /// <summary>The server's value of the option, read through the option cache.</summary>
        public static string GetFormsOptionsFromCache(IEntityContext appContext, OptionKeys option)
        {
            return new OptionRepository(appContext).GetFormsOptionsFromCache(option);
        }

        /// <summary>How long (in minutes, as stored) an anonymous session lasts.</summary>
        public static string GetAnonymousSessionTimeout(IEntityContext appContext)
        {
            return new OptionRepository(appContext).GetAnonymousSessionTimeout();
        }
    }
}
