/*
 * Turns Web API description metadata into serializable documentation objects.
 * ApiDocumentationDC.ConvertFrom walks a lookup of ApiDescription groups and builds one
 * ApiDetailedDescriptionDC per description. That object's own ConvertFrom copies the HTTP method
 * name, relative path and documentation text, and wraps each parameter description in an
 * ApiParameterDC. The result is a dictionary from each group key to that group's converted
 * descriptions.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Web.Http.Description;

namespace E_Forms.WebApi.Version1.DataContract
{
    public class ApiDetailedDescriptionDC
    {
        public string ApiHttpMethod { get; set; }
        public string ApiUri { get; set; }
        public string ApiDescription { get; set; }
        public List<ApiParameterDC> ApiParameterList { get; set; }


        public ApiDetailedDescriptionDC():base()
        {
            // Created here so ConvertFrom can append at once. ConvertFrom only adds, so calling it
            // twice on one object doubles the parameters.
            this.ApiParameterList = new List<ApiParameterDC>();
        }

        public void ConvertFrom(ApiDescription apiDescription)
        {
            this.ApiHttpMethod = apiDescription.HttpMethod.ToString();
            this.ApiUri = apiDescription.RelativePath;
            this.ApiDescription = apiDescription.Documentation;
            ApiParameterDC temp;
            foreach (ApiParameterDescription p in apiDescription.ParameterDescriptions)
            {
                temp = new ApiParameterDC();
                temp.ConvertFrom(p);
                this.ApiParameterList.Add(temp);
            }
        }
    }
    public class ApiDocumentationDC
    {
        public Dictionary<string, List<ApiDetailedDescriptionDC>> Api { get; set; }
        public ApiDocumentationDC():base()
        {
            this.Api = new Dictionary<string, List<ApiDetailedDescriptionDC>>();
        }

        public void ConvertFrom(System.Linq.ILookup<string, ApiDescription> apiMetadataGroup)
        {
            if(apiMetadataGroup==null){
                return;
            }
            List<ApiDetailedDescriptionDC> temp;
            ApiDetailedDescriptionDC tempD;
            foreach (var myEntry in apiMetadataGroup)
            {
                temp = new List<ApiDetailedDescriptionDC>();
                foreach (ApiDescription api in myEntry)
                {
                    tempD = new ApiDetailedDescriptionDC();
                    tempD.ConvertFrom(api);
                    temp.Add(tempD);
                }
                // Dictionary.Add throws on a repeated key. Keys within one lookup are distinct,
                // but a second ConvertFrom call on the same object would add them again.
                this.Api.Add(myEntry.Key, temp);
            }
        }
    }
}
