using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts.BusinessProcessDefinition
{
    /// <summary>
    /// The custom error events of a business process.
    /// </summary>
    [DataContract(Name = "errors", Namespace = "")]
    public class ErrorDC
    {
        [DataMember(Name = "customErrors")]
        public List<CustomErrorEventDC> customErrors { get; set; }
    }
}
