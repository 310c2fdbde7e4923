/*
 * Holds only a business process id, which the constructor stores in the inherited
 * BusinessProcessId property; the class adds nothing else.
 */
using System.Web;
using Newtonsoft.Json;
using FormsModel.DomainServices;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;
using QuaraZo.Api.DataContract;
using Forms.Persistence.EntityFramework.Repositories;
using FormsResource.Properties;

namespace E_Forms.Models.ViewModels
{
    public class Documentation : BaseViewModel
    {
        public Documentation(int bpId)
        {
            BusinessProcessId = bpId;
        }
    }
}
