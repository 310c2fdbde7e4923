using System.Web;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The host of the application as links and screenshots must name it: the forward host URL of the options when an
    /// administrator set one (the application behind a proxy), else the scheme, host, port and application path of the
    /// request. The host found is kept in the option <see cref="OptionKeys.HiddenAppPath"/>, which the pages rendered
    /// outside a request (screenshots of local HTML files) put in place of the application path.
    /// </summary>
    public partial class GetHostHelper
    {
        public static string GetHost(IEntityContext appContext, HttpRequestBase request)
        {
            return KeepHost(appContext, GetHost(request));
        }

        public static string GetHost(IEntityContext appContext, HttpRequest request)
        {
            return KeepHost(appContext, GetHost(request));
        }

        public static string GetHost(IEntityContext appContext, System.Net.Http.HttpRequestMessage request)
        {
            return KeepHost(appContext, GetHost(request));
        }

        private static string KeepHost(IEntityContext appContext, string requestHost)
        {
            var options = new OptionRepository(appContext);
            var forwardHost = options.GetFormsOptions(OptionKeys.ForwardHostUrl);
            var host = string.IsNullOrWhiteSpace(forwardHost) ? requestHost : forwardHost.Trim().TrimEnd('/');
            if (options.GetFormsOptions(OptionKeys.HiddenAppPath) != host)
            {
                options.SetFormsOptions(OptionKeys.HiddenAppPath, host);
            }
            return host;
        }
    }
}
