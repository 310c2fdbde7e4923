/*
 * Answers GET with a fixed greeting string identifying API version 2.
 */
using System.Web.Http;

namespace E_Forms.WebApi.Version2.Controllers
{
    /// <summary>
    /// API v2
    /// </summary>
    public class VersionController : ApiController
    {
        public string Get()
        {
            return "Hello World from API version 2!";
        }
    }
}
