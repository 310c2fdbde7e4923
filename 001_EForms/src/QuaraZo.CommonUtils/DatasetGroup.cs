namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Field types whose value is stored as a group of process variables, one per part (an address: Address1, Address2,
    /// City, State, Postal, Country, each named after the group's variable with "_" and the part).
    /// The data model's dataset_group_type (002 Entity_Models/Model1.cs) holds the list; this is the name the callers use.
    /// </summary>
    public class DatasetGroup : QuaraZo.EntityModels.dataset_group_type
    {
    }
}
