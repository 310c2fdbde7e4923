/*
 * Looks up landings by their name or friendly name, matching the whole text exactly. Each lookup
 * is a single query through All that returns the first match, null when there is none, or a yes/no
 * answer.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class LandingRepository : BaseRepository<landing>, ILandingRepository
    {
        public LandingRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public landing GetFirstLandingByFriendlyName(string friendlyName)
        {
            // When several landings share a friendly name, the query sets no order among them.
            return All.FirstOrDefault(l => l.friendly_name == friendlyName);
        }

        public landing GetFirstLandingByName(string landingName)
        {
            return All.FirstOrDefault(l => l.name == landingName);
        }

        public bool FriendlyNameAlreadyExist(string friendly_name)
        {
            // Lets a caller check that a friendly name is free before using it; the comparison
            // runs in the database.
            return All.Any(l => l.friendly_name == friendly_name);
        }
    }
}
