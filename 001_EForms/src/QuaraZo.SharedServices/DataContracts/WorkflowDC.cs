using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A workflow server that business processes can call (workflow_server).
    /// </summary>
    [DataContract(Name = "workflow", Namespace = "")]
    public class WorkflowDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
