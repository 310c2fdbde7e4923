using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Entity Framework's settings for the forms database: on SQL Server, commands that fail for a passing
    /// reason are retried, except while <see cref="EntityModelHelper.SuspendExecutionStrategy"/> is set
    /// (a retrying strategy cannot run inside a transaction that the code opened itself).
    /// </summary>
    public class FormsDbConfiguration : DbConfiguration
    {
        public FormsDbConfiguration()
        {
            SetExecutionStrategy("System.Data.SqlClient", () => EntityModelHelper.SuspendExecutionStrategy
                ? (IDbExecutionStrategy)new DefaultExecutionStrategy()
                : new SqlAzureExecutionStrategy());
        }
    }
}
