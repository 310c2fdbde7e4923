using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// Whether an item (a logo) is in use, by a theme.
    /// </summary>
    [DataContract(Name = "inUseInfo", Namespace = "")]
    public class InUseInfo
    {
        [DataMember(Name = "inUse")]
        public bool InUse { get; set; }
    }
}
