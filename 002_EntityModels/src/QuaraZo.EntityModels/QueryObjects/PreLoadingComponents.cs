using System.Collections.Generic;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>The related rows a team query loads with each team.</summary>
    public enum TeamComponents
    {
        TeamMember,
        User
    }

    /// <summary>Which related rows a team query loads with each team.</summary>
    public class TeamPreLoadingComponents
    {
        public List<TeamComponents> Components { get; set; }
    }

    /// <summary>
    /// Which related rows an instance or submission query loads with each row; the code names no component,
    /// so such a query loads the rows alone and their navigations on first use.
    /// </summary>
    public class InstancePreLoadingComponents
    {
    }

    /// <summary>
    /// Which related rows a task query loads with each task; the code names no component, so such a query
    /// loads the tasks alone and their navigations on first use.
    /// </summary>
    public class WorkerResumePreLoadingComponents
    {
    }
}
