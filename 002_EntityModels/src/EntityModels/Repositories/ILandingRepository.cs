
/*
 * Finds the first landing by friendly name or by name, and checks whether a friendly name already
 * exists.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface ILandingRepository :  IEntityRepository<landing>
    {
        landing GetFirstLandingByFriendlyName(string friendlyName);
        landing GetFirstLandingByName(string landingName);
        bool FriendlyNameAlreadyExist(string friendly_name);
    }
}
