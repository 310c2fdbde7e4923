/*
 * Clears directory (LDAP) data for all accounts at once. Both methods call SaveChanges on the
 * persistence context themselves, so any other changes pending in that context are saved with
 * them.
 */
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_users
    {
        /// <summary>Forgets every user's directory (LDAP) distinguished name.</summary>
        public static void ResetDistinguishedName(IEntityContext appContext)
        {
            FormsEntities context = appContext.GetPersistenceContext();
            foreach (cf_users user in context.cf_users.Where(u => u.distinguished_name != null))
            {
                user.distinguished_name = null;
            }
            context.SaveChanges();
        }

        /// <summary>Deletes the participants that were imported from the directory (LDAP).</summary>
        public static void DeleteAllLdapParticipants(IEntityContext appContext)
        {
            FormsEntities context = appContext.GetPersistenceContext();
            // ToList reads the LDAP participants first, so RemoveRange gets a fixed list of
            // tracked rows to delete.
            context.cf_users.RemoveRange(context.cf_users.Where(u => u.user_type == UserType.LdapParticipant).ToList());
            context.SaveChanges();
        }
    }
}
