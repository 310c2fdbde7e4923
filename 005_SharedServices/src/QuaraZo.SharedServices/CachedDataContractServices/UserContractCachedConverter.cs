using System;
using System.Collections.Concurrent;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.CachedDataContractServices
{
    /// <summary>
    /// Converts user snapshots into user data contracts once: a snapshot never changes once written, so its data
    /// contract is kept by snapshot id and shared by the lists that name the same user many times.
    /// </summary>
    public class UserContractCachedConverter
    {
        private static readonly Lazy<UserContractCachedConverter> _Current = new Lazy<UserContractCachedConverter>(() => new UserContractCachedConverter());

        public static UserContractCachedConverter Current
        {
            get
            {
                return _Current.Value;
            }
        }

        private readonly ConcurrentDictionary<int, UserDC> _Cache = new ConcurrentDictionary<int, UserDC>();

        public UserDC GetSnapshotDC(cf_user_snapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }
            return _Cache.GetOrAdd(snapshot.id, id => new UserDC
            {
                ID = snapshot.user_id.GetValueOrDefault(),
                FullName = snapshot.username,
                DisplayName = snapshot.GetDisplayName(),
                Sid = snapshot.sid,
                Email = snapshot.email
            });
        }
    }
}
