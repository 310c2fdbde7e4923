/*
 * Serves repository field definitions for a connection profile, either listing all fields or
 * fetching one by id or by name. Each action opens a session from profileId, loads a fresh data
 * contract from it and disposes the session on return.
 */
using System.Net.Http;
using System.Web.Http;

using Obnevio.RepositoryAccess;
using RepositoryAccess = Obnevio.RepositoryAccess;
using E_Forms.WebApi.Version1.DataContracts;

namespace E_Forms.WebApi.Version1.Controllers.Repository
{
    public class LfFieldController : BaseRepository
    {
        // GET api/field
        [ActionName("DefaultWebApiAction")]
        public LfFieldDCList Get(int profileId)
        {
            using (RepositoryAccess.Session session = RetrieveConnectionFromProfileData(profileId))
            {
                LfFieldDCList result = new LfFieldDCList();
                result.GetAllDataFromDb(session, null);
                return result;
            }
        }

        // GET api/field/3
        [ActionName("DefaultWebApiAction")]
        public LfFieldDC Get(int id, int profileId)
        {
            using (RepositoryAccess.Session session = RetrieveConnectionFromProfileData(profileId))
            {
                LfFieldDC result = new LfFieldDC();
                // The session is passed in as well as the field info, so the contract is built
                // while the session is still open.
                result.GetAllDataFromDb(Field.GetInfo(id, session), null, session);
                return result;
            }
        }

        // GET api/field/CaliforniaStadiums
        [ActionName("DefaultWebApiAction")]
        public LfFieldDC Get(string name, int profileId)
        {
            using (RepositoryAccess.Session session = RetrieveConnectionFromProfileData(profileId))
            {
                // Same as the id lookup, except that Field.GetInfo is given the field name.
                LfFieldDC result = new LfFieldDC();
                result.GetAllDataFromDb(Field.GetInfo(name, session), null, session);
                return result;
            }
        }
    }
}
