/*
 * Loads a business process by id and copies its name and id onto the base view model.
 */
using System.Web;
using E_Forms.Infrastructure.Security;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    public class Settings : BaseViewModel
    {
        public Settings(int bpId)
        {
            cf_business_processes bp = _BusinessRepo.GetBusinessProcessByBpId(bpId);

            this.BusinessName = bp.name;
            // The id comes from the loaded record, not from the constructor argument.
            this.BusinessProcessId = bp.bp_id;
        }
    }
}
