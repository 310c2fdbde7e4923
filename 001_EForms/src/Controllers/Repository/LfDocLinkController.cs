/*
 * Reads repository document link definitions for a connection profile. Each lookup opens a
 * RepositoryAccess.Session from profileId, fills a data contract from it and disposes the session
 * when the using block ends. The target/source lookup reuses the list action and filters the
 * result in memory.
 */
using System.Net.Http;
using System.Web.Http;

using Obnevio.RepositoryAccess;
using RepositoryAccess = Obnevio.RepositoryAccess;
using E_Forms.WebApi.Version1.DataContracts;

namespace E_Forms.WebApi.Version1.Controllers.Repository
{
    public class LfDocLinkController : BaseRepository
    {
        // GET api/link
        [ActionName("DefaultWebApiAction")]
        public LfDocLinkDCList Get(int profileId)
        {
            // The contract is filled inside the using block, so its data is read before the
            // session is disposed.
            using (RepositoryAccess.Session session = RetrieveConnectionFromProfileData(profileId))
            {
                LfDocLinkDCList result = new LfDocLinkDCList();
                result.GetAllDataFromDb(session);
                return result;
            }
        }

        // GET api/link/3
        [ActionName("DefaultWebApiAction")]
        public LfDocLinkDC Get(int id, int profileId)
        {
            using (RepositoryAccess.Session session = RetrieveConnectionFromProfileData(profileId))
            {
                LfDocLinkDC result = new LfDocLinkDC();
                result.GetAllDataFromDb(EntryLinkType.GetInfo(id, session), null);
                return result;
            }
        }

        // GET api/link/MyTarget/MySource
        [ActionName("DefaultWebApiAction")]
        public LfDocLinkDC Get(string target, string source, int profileId)
        {
            LfDocLinkDC link = new LfDocLinkDC();
            LfDocLinkDCList collection = (LfDocLinkDCList)Get(profileId);
            // Scans every link in order and returns the first with an exact, case-sensitive match
            // on both Target and Source. Null is returned when none match, for example when the
            // repository has no links.
            foreach (LfDocLinkDC var in collection)
            {
                if (var.Target == target && var.Source == source)
                {
                    return var;
                }
            }
            return null;
        }
    }
}
