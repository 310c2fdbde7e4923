using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using System.Collections.Generic;
using System.Web;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Information of Users/Groups that are participants of E-Forms in an organization tree view,
    /// </summary>
    public class UserGroupInternalDC
    {
        /// <summary>
        /// All participant accounts subscribed to current E-Forms necessary for tree 'check' process.
        /// </summary>
        public List<cf_v_user_group_in_role> Accounts { set; get; } 

        /// <summary>
        /// Total number of participating accounts
        /// </summary>
        public int TotalAccounts { set; get; } 

        /// <summary>
        /// Total number of activated participants
        /// </summary>
        public int ActivatedParticipants { set; get; } 

        public UserGroupInternalDC()
        {
            Accounts = new List<cf_v_user_group_in_role>();
            TotalAccounts = 0;
            ActivatedParticipants = 0;
        }
    }
}
