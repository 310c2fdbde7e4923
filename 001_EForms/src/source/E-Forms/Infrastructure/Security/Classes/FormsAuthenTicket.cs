/*
 * Plain holder for a user's SID, id, name, authentication code and tenant id, with no logic, so it
 * carries whatever values callers assign.
 */
namespace E_Forms.Infrastructure.Security
{
    public class FormsAuthenTicket
    {
        public string UserSID
        {
            get;
            set;
        }

        public int UserId
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }

        public string AuthenticationCode
        {
            get;
            set;
        }

        public int TenantId
        {
            get;
            set;
        }
    }
}
