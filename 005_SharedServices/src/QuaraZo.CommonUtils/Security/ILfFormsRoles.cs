using System.Collections.Generic;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The role checks of the signed-in user, as the services that are handed them (rather than <see cref="LfFormsRoles.Current"/>) ask.
    /// </summary>
    public interface ILfFormsRoles
    {
        bool IsParticipant(IEntityContext appContext);

        bool IsUserInRole(IEntityContext appContext, FormsBusinessProcessRole role, int businessProcessId = -1, TenantScope scope = TenantScope.TENANT);

        bool IsUserInRole(IEntityContext appContext, FormsSystemRole role, TenantScope scope = TenantScope.TENANT);

        List<int> GetAllGroupIds(IEntityContext appContext);
    }
}
