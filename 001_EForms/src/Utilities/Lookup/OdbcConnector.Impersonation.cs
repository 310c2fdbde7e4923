using System;
using System.Security.Principal;
using QuaraZo.CommonUtils;

namespace E_Forms.Classes
{
    public partial class OdbcConnector
    {
        /// <summary>
        /// A connector to an external database. A Windows account (DOMAIN\user) is signed in and impersonated, and the
        /// database is read with its identity (<paramref name="impersonatedUser"/> and <paramref name="token"/>: undo and
        /// close them when done); any other account is handed to the database with its password.
        /// </summary>
        public static OdbcConnector GetODBCConnection(out WindowsImpersonationContext impersonatedUser, out IntPtr token, DataBaseType dbType,
            string server, string database, string uid, string pwd)
        {
            impersonatedUser = null;
            token = IntPtr.Zero;
            int slash = uid == null ? -1 : uid.IndexOf('\\');
            if (slash < 0)
            {
                return new OdbcConnector(dbType, server, database, uid, pwd);
            }
            if (!WindowsImpersonation.LogonUser(uid.Substring(slash + 1), uid.Substring(0, slash), pwd, ref token))
            {
                throw new UnauthorizedAccessException("The Windows account " + uid + " could not sign in.");
            }
            impersonatedUser = new WindowsIdentity(token).Impersonate();
            return new OdbcConnector(dbType, server, database);
        }
    }
}
