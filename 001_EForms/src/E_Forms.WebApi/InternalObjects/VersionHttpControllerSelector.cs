using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;

namespace E_Forms.WebApi.InternalObjects
{
    /// <summary>
    /// Selects the Web API controller of the version the URL names ("webapi/v2/task" -> E_Forms.WebApi.Version2.Controllers.TaskController):
    /// the controllers of each version live in the namespace E_Forms.WebApi.Version{n}.Controllers (and below it), and versions share names.
    /// </summary>
    public class VersionHttpControllerSelector : DefaultHttpControllerSelector
    {
        private static readonly Regex VersionNamespace = new Regex(@"^E_Forms\.WebApi\.Version(\d+)\.Controllers(\.|$)");

        private readonly HttpConfiguration _Configuration;
        private readonly Lazy<Dictionary<string, HttpControllerDescriptor>> _Controllers;

        public VersionHttpControllerSelector(HttpConfiguration configuration) : base(configuration)
        {
            _Configuration = configuration;
            _Controllers = new Lazy<Dictionary<string, HttpControllerDescriptor>>(FindControllers);
        }

        /// <summary>
        /// Key "{version}.{controller name}" (lower case) -> controller, for every controller in a version namespace.
        /// </summary>
        private Dictionary<string, HttpControllerDescriptor> FindControllers()
        {
            var controllers = new Dictionary<string, HttpControllerDescriptor>(StringComparer.OrdinalIgnoreCase);
            IAssembliesResolver assembliesResolver = _Configuration.Services.GetAssembliesResolver();
            IHttpControllerTypeResolver typeResolver = _Configuration.Services.GetHttpControllerTypeResolver();
            foreach (Type type in typeResolver.GetControllerTypes(assembliesResolver))
            {
                Match match = VersionNamespace.Match(type.Namespace ?? "");
                if (!match.Success)
                {
                    continue;
                }
                string name = type.Name.Substring(0, type.Name.Length - ControllerSuffix.Length);
                controllers[match.Groups[1].Value + "." + name] = new HttpControllerDescriptor(_Configuration, name, type);
            }
            return controllers;
        }

        public override HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            var routeData = request.GetRouteData();
            object version;
            if (routeData == null || !routeData.Values.TryGetValue("version", out version) || routeData.GetSubRoutes() != null)
            {
                // attribute routes carry their action (and so their controller) already
                return base.SelectController(request);
            }
            string name = GetControllerName(request);
            HttpControllerDescriptor descriptor;
            if (name != null && _Controllers.Value.TryGetValue(version + "." + name, out descriptor))
            {
                return descriptor;
            }
            throw new HttpResponseException(request.CreateErrorResponse(HttpStatusCode.NotFound,
                string.Format("No Web API controller '{0}' in version {1}.", name, version)));
        }

        /// <summary>
        /// The controllers by name, of the latest version that has each name (as the API explorer lists them).
        /// </summary>
        public override IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return _Controllers.Value
                .OrderBy(c => int.Parse(c.Key.Substring(0, c.Key.IndexOf('.'))))
                .GroupBy(c => c.Value.ControllerName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
