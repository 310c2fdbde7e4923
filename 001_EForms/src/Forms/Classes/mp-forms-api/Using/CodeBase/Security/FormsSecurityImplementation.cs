using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Data.SqlClient;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// Each tier's bits contain those of the tier below (0x1 within 0x3 within 0x7), so a mask test
    /// against a lower tier also matches every higher tier.
    /// </summary>
    public enum FormsSystemRole
    {
        None = 0x0, //No access
        BasicUser = 0x1, //Lowest permission tier - "user"
        Creator = 0x3, //Mid permissions tier - can create processes, forms, some admin tasks
        SystemAdmin = 0x7 //Highest permission tier - can create and modify anything
    }

    /// <summary>
    /// Uses the same nested bits as FormsSystemRole: Admin includes DataAdmin, and DataAdmin
    /// includes Submitter.
    /// </summary>
    public enum FormsBusinessProcessRole // Those are the three tiers for a business process instance (not template)
    {
        None = 0x0, // Never used in ACL, always assumed if ACLs don't match
        Submitter = 0x1, //Required to be able to see any given submission instance (not template)
        DataAdmin = 0x3, //Required to be able to edit data row (as a whole) of instances submitted by Submitters
        Admin = 0x7 //Required to be able to edit all instance attributes
    }

    // TenantScope ~ all, registered or not (in terms of role assignment class).  Registered or not refers to the assignment role inside the business process
    public enum TenantScope
    {
        /// <summary>
        /// Default is value 0, so an uninitialised TenantScope reads as Default.
        /// </summary>
        Default, // Registered
        Registered,
        All
    }


    /// <summary>
    /// Disposable, so callers own the context and should dispose it after querying.
    /// </summary>
    public interface IGroupMembershipContext : IDisposable
    {
        List<string> GetAllGroupSids(string name);
    }
}
