using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// Base class of the data contracts that the query services fill and the Web API returns
    /// (the members of the first commit's BaseModel, 001 Version2 TasksDC.cs).
    /// </summary>
    [DataContract(Namespace = "")]
    public class BaseModel
    {
        public QuaraZo.EntityModels.FormsEntities _DB { get; set; }
        public QuaraZo.EntityModels.IEntityContext _AppContext { get; set; }
        // store the ParameterOption object for this data contract/ model
        public QuaraZo.Api.Models.ParameterOptions.IParameterOptions parameterOptions { get; set; }
        public bool HasParameterOptions { get; set; }

        public void HandleQueryParameterCollection(System.Collections.Specialized.NameValueCollection queryParameterCollection)
        {
            if (queryParameterCollection != null && queryParameterCollection.HasKeys() && queryParameterCollection.Keys.Count > 1)
            {
                // process custom querystring options
                this.parameterOptions.ProcessOptions(queryParameterCollection);
                HasParameterOptions = true;
            }
        }

        public string GenerateJsonData()
        {
            WebCommonCtrls.DataContractJsonSerialization processor = new WebCommonCtrls.DataContractJsonSerialization();
            return processor.SerializeObject(this.GetType(), this);
        }
    }
}
