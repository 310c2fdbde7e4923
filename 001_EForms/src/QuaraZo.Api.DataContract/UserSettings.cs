using System.Runtime.Serialization;
using E_Forms.Models.ViewModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The signed-in user's settings as the user settings page reads them: name, display name, e-mail, time zone, avatar and
    /// signature.
    /// </summary>
    [DataContract]
    public class UserSettings : BaseModel
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string alias { get; set; }

        [DataMember]
        public string password { get; set; }

        [DataMember]
        public string email { get; set; }

        [DataMember]
        public string timezone { get; set; }

        [DataMember]
        public string avatarOriginal { get; set; }

        [DataMember]
        public string sid { get; set; }

        [DataMember]
        public ESignature signature { get; set; }
    }
}
