/*
 * Copies a Web API parameter description's name, binding source as enum text (such as FromUri) and
 * documentation into plain string properties.
 */
namespace E_Forms.WebApi.Version2.DataContract
{
    public class ApiParameterDC
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }

        public void ConvertFrom(System.Web.Http.Description.ApiParameterDescription apiParameter) 
        {
            this.Name = apiParameter.Name;
            this.Source = apiParameter.Source.ToString();
            this.Description = apiParameter.Documentation;
        }
    }
}
