using System.Collections.Generic;

namespace QuaraZo.CommonUtils.IdentityClient
{
    /// <summary>Two <see cref="AccountIdentity"/> are the same account when both the id and the kind (user or group) match.</summary>
    public class AccountIdentityComparer : IEqualityComparer<AccountIdentity>
    {
        public bool Equals(AccountIdentity x, AccountIdentity y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            return x != null && y != null && x.Id == y.Id && x.IsGroup == y.IsGroup;
        }

        public int GetHashCode(AccountIdentity obj)
        {
            return obj == null ? 0 : (obj.Id * 2) + (obj.IsGroup ? 1 : 0);
        }
    }
}
