/*
 * Builds a dictionary from grouped Web API descriptions, mapping each group key to the list of
 * converted ApiDetailedDescriptionDC records for that group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;

namespace E_Forms.WebApi.Version2.DataContract
{
    public class ApiDocumentationDC
    {
        public Dictionary<string, List<ApiDetailedDescriptionDC>> Api { get; set; }

        public ApiDocumentationDC() 
        {
            this.Api = new Dictionary<string, List<ApiDetailedDescriptionDC>>();
        }

        public void ConvertFrom(System.Linq.ILookup<string, System.Web.Http.Description.ApiDescription> apiMetadataGroup) 
        {
            // A null lookup leaves the dictionary empty rather than throwing.
            if(apiMetadataGroup == null) return;
            foreach (IGrouping<string, ApiDescription> group in apiMetadataGroup)
            {
                List<ApiDetailedDescriptionDC> apiDetailedList = new List<ApiDetailedDescriptionDC>();
                foreach(ApiDescription apiDescription in group)
                {
                    ApiDetailedDescriptionDC apiDetailedDescription = new ApiDetailedDescriptionDC();
                    apiDetailedDescription.ConvertFrom(apiDescription);
                    apiDetailedList.Add(apiDetailedDescription);
                }
                // Dictionary.Add throws on a key already present, so a second ConvertFrom on the
                // same instance with overlapping keys fails; keys within one lookup are distinct.
                this.Api.Add(group.Key, apiDetailedList);
            }
        }
    }
}
