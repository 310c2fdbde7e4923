using System.Runtime.Remoting.Messaging;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Reaches the database context of an application context, and holds, for the current logical call, whether
    /// a transaction of the code's own is open and whether the retrying execution strategy is suspended for it.
    /// </summary>
    public static class EntityModelHelper
    {
        /// <summary>The database context of the application context.</summary>
        public static FormsEntities GetEntityContext(this IEntityContext appContext)
        {
            return appContext.GetPersistenceContext();
        }

        /// <summary>
        /// Whether Entity Framework runs commands without retrying them, as it must inside a transaction that
        /// the code opened itself (see <see cref="FormsDbConfiguration"/>).
        /// </summary>
        public static bool SuspendExecutionStrategy
        {
            get { return (bool?)CallContext.LogicalGetData("SuspendExecutionStrategy") ?? false; }
            set { CallContext.LogicalSetData("SuspendExecutionStrategy", value); }
        }

        /// <summary>Whether the current logical call runs inside a transaction that the code opened.</summary>
        public static bool InATransaction
        {
            get { return (bool?)CallContext.LogicalGetData("InATransaction") ?? false; }
            set { CallContext.LogicalSetData("InATransaction", value); }
        }
    }
}
