/*
 * Flattens a Web API parameter description into three strings for output, copying its name and
 * documentation text and turning its source value into text.
 */
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace E_Forms.WebApi.Version1.DataContract
{
    public class ApiParameterDC
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }

        public void ConvertFrom(System.Web.Http.Description.ApiParameterDescription apiParameter)
        {
            Name = apiParameter.Name;
            Source = apiParameter.Source.ToString();
            Description = apiParameter.Documentation;
        }
    }
}
