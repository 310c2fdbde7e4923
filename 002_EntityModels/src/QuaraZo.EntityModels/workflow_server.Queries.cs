using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class workflow_server
    {
        /// <summary>The workflow server with the given id (not deleted), or null.</summary>
        public static workflow_server GetWorkflowServerById(IEntityContext appContext, int id)
        {
            return appContext.GetPersistenceContext().workflow_server.FirstOrDefault(wf => wf.id == id && !wf.is_deleted);
        }
    }
}
