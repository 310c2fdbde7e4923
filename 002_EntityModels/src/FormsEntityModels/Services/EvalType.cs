/*
 * Type tags for evaluated values; UNDEFINED is zero, the default, unlike UNKNOWN.
 */
namespace QuaraZo.EntityModels.Services
{
    public enum EvalType
    {
        UNKNOWN = 1,
        STRING = 2,
        DOUBLE = 3,
        BOOL = 4,
        DATE = 5,
        ARRAY = 6,
        OBJECT = 7,
        UNDEFINED = 0
    }
}
