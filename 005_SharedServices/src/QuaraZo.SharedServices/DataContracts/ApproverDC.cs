using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "approver", Namespace = "")]
    public class ApproverDC : BaseModel
    {
        [DataMember(Name = "userId")]
        public int? user_id { get; set; }

        [DataMember(Name = "teamId")]
        public int? team_id { get; set; }

        [DataMember(Name = "username")]
        public string username { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
