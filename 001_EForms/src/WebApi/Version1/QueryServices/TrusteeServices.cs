/*
 * Lists the users and groups authorized for a business process as trustee data contracts,
 * converting each one through an overridable mapping.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class TrusteeServices : ApiQueryServices
    {
        /// <summary>
        /// Get list of authorized users and groups given business process ID.
        /// </summary>
        public TrusteeDCList Get(IWebApiContext appContext, int bpid)
        {
            // Users come before groups in the result, and each group of entries keeps the order
            // its source returned; both lookups are passed 0 as their second argument.
            TrusteeDCList trusteeDcs = new TrusteeDCList();
            List<cf_v_user_group_in_role> ugirlist = new List<cf_v_user_group_in_role>();
            List<cf_v_user_group_in_role> users = appContext.BusinessProcessRepository.GetAuthorizedUsers(bpid, 0);
            List<cf_v_user_group_in_role> groups = cf_business_processes.GetAuthorizedGroups(appContext.AppContext, bpid, 0);
            ugirlist.AddRange(users);
            ugirlist.AddRange(groups);
            foreach (var ugir in ugirlist)
            {
                trusteeDcs.Add(ConvertToDataContract(appContext, ugir));
            }
            return trusteeDcs;
        }

        protected virtual TrusteeDC ConvertToDataContract(IWebApiContext appContext, cf_v_user_group_in_role ugir)
        {
            // Type is derived from IsGroup alone, and the other values are copied as they are;
            // subclasses can override this to change the mapping.
            TrusteeDC trusteeDc = new TrusteeDC();
            trusteeDc.RDN = ugir.RDN;
            trusteeDc.Name = ugir.Name;
            trusteeDc.Type = ugir.IsGroup ? "Group" : "User";
            trusteeDc.IsActivated = ugir.IsActivated;
            trusteeDc.SID = ugir.Sid;
            trusteeDc.UniqueId = ugir.UniqueId;
            trusteeDc.RoleId = ugir.RoleId;
            return trusteeDc;
        }
    }

}
