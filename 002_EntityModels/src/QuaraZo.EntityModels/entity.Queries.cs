using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class entity
    {
        /// <summary>The entity's variable (not deleted) of the name <paramref name="name"/>, e.g. "City" of the Address entity; null when it has none.</summary>
        public member GetChildMemberByName(string name)
        {
            return members.FirstOrDefault(m => !m.is_deleted && m.name == name);
        }

        /// <summary>Whether this is the system's built-in Address entity (an address field's six variables).</summary>
        public bool IsSystemDefaultAddressEntity()
        {
            return type == entity_type.System && name == "Address";
        }
    }
}
