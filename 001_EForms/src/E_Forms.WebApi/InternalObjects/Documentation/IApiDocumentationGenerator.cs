namespace E_Forms.WebApi.InternalObjects.Documentation
{
    using System.Linq;
    using System.Web.Http.Description;

    /// <summary>
    /// Defines methods to generate documentation from the Web API endpoints defined on the server.
    /// </summary>
    public interface IApiDocumentationGenerator
    {
        /// <summary>
        /// Gets an lookup where the key is a controller name and the value is a collection of attributes related to the controller.
        /// </summary>
        /// <returns>A lookup where the key is a controller name and the value is a collection of attributes used in the controller.</returns>
        ILookup<string, ApiDescription> GetApiGroupByControllerName();
    }
}
