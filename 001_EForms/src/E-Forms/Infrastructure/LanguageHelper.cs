using System.Globalization;
using System.Threading;

namespace E_Forms.Infrastructure
{
    /// <summary>The language the request is answered in.</summary>
    public static class LanguageHelper
    {
        /// <summary>The culture of the current request's thread (its UI culture, which the resources are read in).</summary>
        public static CultureInfo GetCurrentCulture()
        {
            return Thread.CurrentThread.CurrentUICulture ?? CultureInfo.CurrentCulture;
        }
    }
}
