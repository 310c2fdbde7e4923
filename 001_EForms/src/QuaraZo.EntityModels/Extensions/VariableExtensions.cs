namespace QuaraZo.EntityModels.Extensions
{
    /// <summary>What the Web API tells of a process variable (member) and of the entity that holds it.</summary>
    public static class VariableExtensions
    {
        /// <summary>
        /// The data type of the variable as the Web API names it: "complex" for a variable of an entity (a group, an address
        /// ...), else "numeric", "datetime" or "text" by its value type.
        /// </summary>
        public static string GetDataTypeString(this member variable)
        {
            if (variable.entity_associated != null)
            {
                return "complex";
            }
            switch ((primitive_type)variable.member_type_id)
            {
                case primitive_type.@int:
                case primitive_type.single:
                case primitive_type.money:
                    return "numeric";
                case primitive_type.date:
                case primitive_type.tod:
                    return "datetime";
                default:
                    return "text";
            }
        }

        /// <summary>Whether this is the system's built-in Geolocation entity (a geolocation field's latitude and longitude).</summary>
        public static bool IsSystemDefaultGeolocationEntity(this entity entity)
        {
            return entity.type == entity_type.System && entity.name == "Geolocation";
        }
    }
}
