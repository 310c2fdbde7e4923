using System.Data.Entity;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class FormsEntities
    {
        /// <summary>Forgets every entity the context tracks (unsaved changes included): the next reads load them afresh.</summary>
        public void DetachAllEntities()
        {
            foreach (var entry in this.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }
}
