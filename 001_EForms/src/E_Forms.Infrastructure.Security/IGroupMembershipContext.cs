using System;
using System.Collections.Generic;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// The groups a signed-in user belongs to, as the user's session reads them (repository, LDAP, single sign-on).
    /// As declared in the first commit's FormsSecurityImplementation.cs, which is left out: its role enums are the ones of
    /// QuaraZo.CommonUtils (part 005), which every caller names.
    /// </summary>
    public interface IGroupMembershipContext : IDisposable
    {
        List<string> GetAllGroupSids(string name);
    }
}
