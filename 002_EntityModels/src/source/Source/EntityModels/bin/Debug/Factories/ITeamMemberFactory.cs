/*
 * Declares the contract for building team_member templates from a default member type.
 */
namespace QuaraZo.EntityModels.Factories
{
    public interface ITeamMemberFactory
    {
        team_member CreateTemplateByType(DefaultTeamMemberTypes type);
    }
    public enum DefaultTeamMemberTypes
    {
        Owner = 1,
        Manager = 2,
        User = 3
    }
}
