using System.EnterpriseServices;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace QuaraZo.Api.ServiceContract
{
    /// <summary>
    /// The service contract of the API's WCF service (LfFormService) besides its user and integration operations.
    /// </summary>
    [ServiceContract]
    public interface ILfFormService
    {
        [WebGet]
        [Description("Retrieves all steps of a business process.")]
        [OperationContract]
        Stream GetStepsFromBP(string BusinessProcessId);
    }
}
