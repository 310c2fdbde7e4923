/*
 * Defines the status bodies the API returns, as a response element with an optional status string
 * and a variant that adds a form id.
 */
using QuaraZo.Api.Models;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

namespace QuaraZo.Api.DataContract.Status
{
    [DataContract(Name = "response", Namespace = "")]
    public class ApiStatusResponse
    {
        /// <summary>
        /// Left out of the output when null.
        /// </summary>
        [DataMember(Order = 0, Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        public ApiStatusResponse()
        { }
    }

    [DataContract(Name = "response", Namespace = "")]
    public class ApiStatusResponseWithFormId : ApiStatusResponse
    {
        /// <summary>
        /// Always written, even as 0; it follows status because base-class members serialize first.
        /// </summary>
        [DataMember(Order = 0, Name = "formId", EmitDefaultValue = true)]
        public int FormId { get; set; }

        public ApiStatusResponseWithFormId() : base()
        { }

        public ApiStatusResponseWithFormId(int formId)
            : this()
        {
            FormId = formId;
        }
    }
}
