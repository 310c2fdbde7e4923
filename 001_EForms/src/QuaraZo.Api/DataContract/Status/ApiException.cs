/*
 * Carries an error back to API callers as an exception element holding a numeric status and then a
 * detail text; the constructor takes the detail first and the status code second.
 */
using QuaraZo.Api.DataContract.Status;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Web;

namespace QuaraZo.Api.DataContract.Status
{
    [DataContract(Name = "exception", Namespace = "")]
    public partial class ApiException
    {
        [DataMember(Order = 0, Name = "status")]
        public int Status { get; set; }

        [DataMember(Order = 1, Name = "detail")]
        public string Detail { get; set; }

        public ApiException(string detail, int statusCode)
        {
            this.Detail = detail;
            this.Status = statusCode;
        }
    }
}
