/*
 * Answers a GET on the default action with API documentation: the optional "version" route value
 * and the global API explorer go to ApiDocumentationGenerator, and the APIs it groups by
 * controller name are converted into the returned ApiDocumentationDC.
 */
using System.Web.Http;
using QuaraZo.SharedServices.DataContracts;
using E_Forms.WebApi.Version1.DataContract;
using System.Web.Http.Description;
using E_Forms.WebApi.InternalObjects.Documentation;
using E_Forms.WebApi.InternalObjects.ErrorHandling;

namespace E_Forms.WebApi.Version1.Controllers
{
    [WebApiExceptionFilter]
    public class HelperController : ApiController
    {
        // GET api/v1/Helper
        [ActionName("DefaultWebApiAction")]
        public ApiDocumentationDC Get()
        {
            string apiVersion;
            object version;
            // A missing or null route value leaves apiVersion null, and the generator receives
            // that null unchanged.
            if (ControllerContext.RouteData.Values.TryGetValue("version", out version) && version != null)
            {
                apiVersion = version.ToString();
            }
            else
            {
                apiVersion = null;
            }

            ApiDocumentationGenerator documentationGenerator = new ApiDocumentationGenerator(GlobalConfiguration.Configuration.Services.GetApiExplorer(), apiVersion);

            var controllerNameToApis = documentationGenerator.GetApiGroupByControllerName();
            ApiDocumentationDC apiDoc = new ApiDocumentationDC();
            apiDoc.ConvertFrom(controllerNameToApis);
            return apiDoc;
        }
    }
}
