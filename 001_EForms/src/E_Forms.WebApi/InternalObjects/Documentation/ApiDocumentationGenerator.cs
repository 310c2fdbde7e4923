namespace E_Forms.WebApi.InternalObjects.Documentation
{
    using System;
    using System.Linq;
    using System.Web.Http.Description;

    /// <summary>
    /// The Web API endpoints of one API version (or of all versions), by controller name, as the API explorer describes them.
    /// </summary>
    public class ApiDocumentationGenerator : IApiDocumentationGenerator
    {
        private readonly IApiExplorer _ApiExplorer;
        private readonly string _ApiVersion;

        /// <param name="apiExplorer">The API explorer of the Web API configuration.</param>
        /// <param name="apiVersion">The version ("1", "2") whose endpoints are documented; null for every version.</param>
        public ApiDocumentationGenerator(IApiExplorer apiExplorer, string apiVersion)
        {
            _ApiExplorer = apiExplorer;
            _ApiVersion = apiVersion;
        }

        public ILookup<string, ApiDescription> GetApiGroupByControllerName()
        {
            return _ApiExplorer.ApiDescriptions
                .Where(api => IsOfVersion(api.ActionDescriptor.ControllerDescriptor.ControllerType))
                .ToLookup(api => api.ActionDescriptor.ControllerDescriptor.ControllerName);
        }

        /// <summary>
        /// True when the controller (or the controller it extends) is in the namespace of the documented version.
        /// </summary>
        private bool IsOfVersion(Type controllerType)
        {
            if (_ApiVersion == null)
            {
                return true;
            }
            string versionNamespace = "E_Forms.WebApi.Version" + _ApiVersion + ".";
            for (Type type = controllerType; type != null; type = type.BaseType)
            {
                if ((type.Namespace + ".").StartsWith(versionNamespace, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
