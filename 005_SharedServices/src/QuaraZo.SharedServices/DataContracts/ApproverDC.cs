using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "approver", Namespace = "")]
    public class ApproverDC : BaseModel
    {
        [DataMember(Name = "userId")]
        public int? user_id { get; set; }

        /// <summary>The user's SID: another way than its id to name a user approver.</summary>
        [DataMember(Name = "sid")]
        public string sid { get; set; }

        [DataMember(Name = "teamId")]
        public int? team_id { get; set; }

        [DataMember(Name = "username")]
        public string username { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
