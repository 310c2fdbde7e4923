/*
 * Creates user rows and adds them to the data context without saving. Directory-style users are
 * keyed by sid, linked to any snapshots that already carry that sid, and given a fresh snapshot.
 * Registered users in standalone mode get a fixed placeholder sid, a password and a salt, and no
 * snapshot. One lazily created instance is shared through Current.
 */
using System;
using System.Linq;

namespace QuaraZo.EntityModels.Factories
{
    public  class UserFactory
    {
        internal UserFactory()
        {
        }

        private static UserFactory _MemberFactory { get; set; }

        private static readonly object locker = new object();

        public static UserFactory Current
        {
            get
            {
                if (_MemberFactory == null)
                {
                    lock (locker)
                    {
                        if (_MemberFactory == null)
                        {
                            _MemberFactory = new UserFactory();
                        }
                    }
                }
                return _MemberFactory;
            }
        }

        public cf_users CreateUser(IFormsEntities dbContext, string sid, string username, string displayname, string email, UserType user_type, bool is_activated, DateTime? expiryTime = null, string distinguished_name=null)
        {
            // The bool activation flag is stored as a short, 1 or 0, because that is the column
            // type.
            var ret = new cf_users()
            {
                sid = sid,
                username = username,
                displayname = displayname,
                email = email,
                user_type = user_type,
                is_activated = is_activated ? (short)1 : (short)0,
                sync_expiry_date = expiryTime,
                distinguished_name = distinguished_name
            };
            dbContext.cf_users.Add(ret);

            // Snapshots recorded earlier under the same sid, possibly before this user row
            // existed, are re-pointed to the new user so they are kept with it.
            foreach (var i in dbContext.cf_user_snapshot.Where(s => s.sid == sid))
            {
                i.cf_users = ret;
            }

            // Runs after the snapshot loop, so the new snapshot is added on top of the re-linked
            // ones.
            ret.CreateNewSnapshot();

            return ret;
        }

        /// <summary>
        /// Convenience overload that takes the persistence context from the entity context and
        /// delegates.
        /// </summary>
        public cf_users CreateUser(IEntityContext context, string sid, string username, string displayname, string email, UserType user_type, bool is_activated, DateTime? expiryTime = null, string distinguished_name = null)
        {
            var dbContext = context.GetPersistenceContext();
            return this.CreateUser(dbContext, sid, username, displayname, email, user_type, is_activated, expiryTime, distinguished_name);
        }

        /// <summary>
        /// Registered user(standalone mode only) has no snapshot
        /// </summary>
        public cf_users CreateRegisteredUser(IEntityContext context, string username, string displayname, string email, UserType user_type, bool is_activated, string password, string salt)
        {
            var dbContext = context.GetPersistenceContext();
            // Every user created here shares the FakeSid value, so sid does not tell them apart;
            // username is what identifies them.
            var ret = new cf_users()
            {
                sid = FakeSid,
                username = username,
                displayname = displayname,
                email = email,
                user_type = user_type,
                is_activated = is_activated ? (short)1 : (short)0,
                password = password,
                salt = salt,
                is_lfadmin = 0
            };
            dbContext.cf_users.Add(ret);
            return ret;
        }

        private const string FakeSid = "fakesid";
    }
}
