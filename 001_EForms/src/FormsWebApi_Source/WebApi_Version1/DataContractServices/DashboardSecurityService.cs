using System.Web;

using System.Collections.Generic;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.Api;
using QuaraZo.CommonUtils;
using System;
using System.Data.SqlClient;
using QuaraZo.EntityModels;

using FormSharedDataContracts = QuaraZo.Api.DataContract;
using System.ComponentModel;
using System.Linq.Expressions;
using FormSharedServices = QuaraZo.SharedServices;

using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.DataContractServices
{
    /// <summary>
    /// DataContractService for Dashboard Config's FormBased Security.
    /// </summary>
    public class DashboardSecurityService
    {
        public DashboardSecurityService()
        {

        }
        #region UserGroupViewers
        /// <summary>
        /// Create DataContract for list of group/user viewers from the list of user/group in role entities.
        /// </summary>
        /// <param name="viewers">The list of user and group entities.</param>
        /// <returns>The user and group viewer DataContract.</returns>
        public SecurityDCList ConvertToDC(IEnumerable<cf_v_user_group_in_role> viewers)
        {
            // DisplayName prefers RDN and falls back to Name only when RDN is null.
            var viewerList = new SecurityDCList();
            foreach (var viewer in viewers)
            {
                var dc = new SecurityDC();
                dc.DisplayName = viewer.RDN ?? viewer.Name;
                dc.Sid = viewer.Sid;
                // Viewers are tagged "g" for groups and "u" for users; ConvertToCF reads the tag
                // back.
                dc.Type = viewer.IsGroup ? "g" : "u";
                viewerList.Add(dc);
            }
            return viewerList;
        }

        /// <summary>
        /// Reverse of ConvertToDC. Only the tag "g" maps to a group, so "u", null or any other
        /// value becomes a user. DisplayName is written to RDN and Name stays unset, so a round
        /// trip keeps the display text in RDN.
        /// </summary>
        public List<cf_v_user_group_in_role> ConvertToCF(SecurityDCList viewers)
        {
            var viewerList = new List<cf_v_user_group_in_role>();
            foreach (var viewer in viewers)
            {
                cf_v_user_group_in_role raven = new cf_v_user_group_in_role();
                raven.RDN = viewer.DisplayName;
                raven.Sid = viewer.Sid;
                raven.IsGroup = viewer.Type == "g";
                viewerList.Add(raven);
            }
            return viewerList;
        }

        #endregion UserGroupViewers

    }

}
