/*
 * Serializes teams, team roles, a main instance's user tasks and a process's variables, the last
 * read with a routing XML document, into JSON strings.
 */
using QuaraZo.EntityModels.EntityViewModel;
using System.Collections.Generic;
using System.Xml;

namespace QuaraZo.EntityModels.Services
{
    public interface IJsonConversionService
    {
        string ConvertTeamToJSON(IEntityContext appContext, int teamId, List<TeamUserDC> teamUsers);

        string ConvertTeamToRolesJSON(team team);

        string ConvertInstanceToUserTasksJSON(cf_bp_main_instances mainInstance);

        string ConvertVariablesToJSON(cf_bp_processes process, XmlDocument routingXml);
    }
}
