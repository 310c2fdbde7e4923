/*
 * Enumerates five form parts as int values numbered from zero in declared order.
 */
namespace QuaraZo.EntityModels.QueryObjects
{
    public enum FormComponents : int
    {
        Fields,
        Rules,
        LookupRules,
        Theme,
        Thumbnail
    }
}
