/*
 * Flattens one Web API ApiDescription into a serializable record of HTTP method text, relative
 * URI, documentation text and a list of parameter records.
 */
using System.Collections.Generic;

namespace E_Forms.WebApi.Version2.DataContract
{
    public class ApiDetailedDescriptionDC
    {
        public string ApiHttpMethod { get; set; }
        public string ApiUri { get; set; }
        public string ApiDescription { get; set; }

        public List<ApiParameterDC> ApiParameterList { get; set; }

        public ApiDetailedDescriptionDC()
        {
            // Starts empty rather than null, so ConvertFrom can append and an API with no
            // parameters serializes an empty list.
            ApiParameterList = new List<ApiParameterDC>();
        }
        public void ConvertFrom(System.Web.Http.Description.ApiDescription apiDescription) 
        {
            this.ApiHttpMethod = apiDescription.HttpMethod.ToString();
            this.ApiUri = apiDescription.RelativePath;
            this.ApiDescription = apiDescription.Documentation;
            // Each parameter goes through ApiParameterDC.ConvertFrom, keeping the description's
            // order.
            foreach(System.Web.Http.Description.ApiParameterDescription ApiParameter in apiDescription.ParameterDescriptions)
            {
                ApiParameterDC apiParameterDC = new ApiParameterDC();
                apiParameterDC.ConvertFrom(ApiParameter);
                this.ApiParameterList.Add(apiParameterDC);
            }
        }
    }
}
