/*
 * Builds preset team_member objects whose admin and member right flags match one of the default
 * member types. Callers ask CreateTemplateByType for a type, and a switch sends the call to one
 * private builder per type. Each call returns a new object, so a caller can change a template
 * without affecting later ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels.Factories
{
    public class TeamMemberFactory : ITeamMemberFactory
    {
        /// <summary>
        /// This is an instance field, so each TeamMemberFactory object keeps its own cached
        /// factory, created by Instance.
        /// </summary>
        private ITeamMemberFactory _instance;

        private team_member CreateOwnerTemplate()
        {
            // An owner gets every admin right through the All flag but no member rights, so no
            // PerformTask.
            return new team_member()
            {
                admin_rights = TeamAdminRights.All,
                member_rights = TeamMemberRights.None
            };
        }

        private team_member CreateManagerTemplate()
        {

            // A manager gets a chosen set of admin flags joined with bitwise OR. It is marked
            // IsManager but has no PerformTask flag.
            return new team_member()
            {
                admin_rights = TeamAdminRights.ChangeMemberUsers | TeamAdminRights.AssignTask | TeamAdminRights.ModifyTaskProperty
                | TeamAdminRights.ViewTask | TeamAdminRights.ModifyTeamSettings | TeamAdminRights.CreateRole | TeamAdminRights.AssignRole
                | TeamAdminRights.ModifyRole,
                member_rights = TeamMemberRights.IsManager
            };
        }

        private team_member CreateMemberTemplate()
        {
            return new team_member()
            {
                admin_rights = TeamAdminRights.None,
                member_rights = TeamMemberRights.PerformTask
            };
        }

        /// <summary>
        /// The first read creates the factory, and later reads on the same object return that same
        /// one.
        /// </summary>
        public ITeamMemberFactory Instance
        {
            get
            {
                if(_instance == null)
                    _instance = new TeamMemberFactory();

                return _instance;
            }
        }
        public team_member CreateTemplateByType(DefaultTeamMemberTypes type)
        {
            switch (type)
            {
                case DefaultTeamMemberTypes.Owner:
                    return CreateOwnerTemplate();

                case DefaultTeamMemberTypes.Manager:
                    return CreateManagerTemplate();

                case DefaultTeamMemberTypes.User:
                    return CreateMemberTemplate();

                // Any value outside the three named members, such as (DefaultTeamMemberTypes)0,
                // returns null, so callers must check for null.
                default:
                    return null;
            }
        }
    }
}

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Declares a parser that takes an XML document, an XPath string and a member list, and returns
    /// a team_member list.
    /// </summary>
    public interface ITeamFilterParser
    {
        List<team_member> ParseAndApplyTeamFilter(System.Xml.XmlDocument inputXml, string xpathExpression, List<team_member> teamMembers);
    }
}
