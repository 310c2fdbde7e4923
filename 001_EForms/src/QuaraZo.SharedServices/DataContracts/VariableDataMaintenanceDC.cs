using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The data maintenance (attachment retention) setting of a variable, as VariableController.UpdateRetentionPolicy
    /// receives it: whether its files are removed, and after how many days (0 keeps them indefinitely).
    /// </summary>
    [DataContract(Name = "variableDataMaintenance", Namespace = "")]
    public class VariableDataMaintenanceDC
    {
        [DataMember(Name = "retentionEnabled")]
        public bool RetentionEnabled { get; set; }

        [DataMember(Name = "retentionDays")]
        public int? RetentionDays { get; set; }
    }
}
