/*
 * A view model that records only the business process id it was built for.
 */
using System.Web;
using E_Forms.Infrastructure;
using System.Web.Script.Serialization;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure.Security;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    public class BPForm : BaseViewModel
    {
        public BPForm(int bpId)
        {
            this.BusinessProcessId = bpId;
        }
    }
}
