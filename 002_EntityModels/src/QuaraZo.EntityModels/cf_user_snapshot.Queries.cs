using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_user_snapshot
    {
        /// <summary>Adds this snapshot to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_user_snapshot.Add(this);
        }

        /// <summary>The name to show: the display name, or the user name where there is none.</summary>
        public string GetDisplayName()
        {
            return string.IsNullOrEmpty(this.displayname) ? this.username : this.displayname;
        }

        /// <summary>The display name as recorded (null where there was none).</summary>
        public string GetRawDisplayName()
        {
            return this.displayname;
        }

        /// <summary>The snapshot with the given id, or null.</summary>
        public static cf_user_snapshot GetSnapshot(IEntityContext appContext, int snapshotId)
        {
            return appContext.GetPersistenceContext().cf_user_snapshot.FirstOrDefault(s => s.id == snapshotId);
        }
    }
}
