using System.Linq;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure.Security
{
    public partial class LfFormsUser
    {
        /// <summary>Fills the whole record of the user from its account: names, kind, e-mail, display name and tenant.</summary>
        private void GetFullUserRecord(cf_users cf_user)
        {
            GetMinimumUserRecord(cf_user);
            Type = cf_user.user_type;
            Email = cf_user.email;
            DisplayName = cf_user.displayname;
            // Only the first tenant mapping is used. With none, TenantId keeps the value it
            // already had.
            cf_tenant_user_mapping tenantMapping = cf_user.cf_tenant_user_mapping.FirstOrDefault();
            if (tenantMapping != null)
            {
                TenantId = tenantMapping.tenant_id;
            }
        }
    }
}
