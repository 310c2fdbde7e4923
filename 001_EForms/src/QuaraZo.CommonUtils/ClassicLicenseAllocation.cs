using System;
using System.Collections.Concurrent;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The concurrent licences of the classic (self-hosted) product: a signed-in account holds one, by its SID, until it
    /// signs out. They are taken from the product's licence (<see cref="StaticLicenseFeatures"/>), which allows
    /// <see cref="LicenseFeatures.MaxParticipants"/> of them; without a valid licence none is given.
    /// </summary>
    public class ClassicLicenseAllocation
    {
        private static readonly ClassicLicenseAllocation _Current = new ClassicLicenseAllocation();

        private readonly ConcurrentDictionary<string, DateTime> _Allocated = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The application's allocation.</summary>
        public static ClassicLicenseAllocation Current
        {
            get { return _Current; }
        }

        /// <summary>
        /// Gives the account <paramref name="sid"/> a concurrent licence (it keeps the one it holds); refuses, with the
        /// error that no concurrent licence is available, when the licence is not valid or all its licences are held.
        /// </summary>
        public void AllocateConcurrentLicense(string sid)
        {
            LicenseFeatures license = StaticLicenseFeatures.GetLicenseFeatures();
            lock (_Allocated)
            {
                if (!license.IsValid || (!_Allocated.ContainsKey(sid) && _Allocated.Count >= license.MaxParticipants))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LFRA_CONCURRENT_AVAILABLE_FAILED);
                }
                _Allocated[sid] = DateTime.UtcNow;
            }
        }

        /// <summary>Frees the concurrent licence that the account <paramref name="sid"/> holds, if it holds one (at sign-out).</summary>
        public void RemoveConcurrentLicense(string sid)
        {
            DateTime since;
            if (sid != null)
            {
                _Allocated.TryRemove(sid, out since);
            }
        }
    }
}
