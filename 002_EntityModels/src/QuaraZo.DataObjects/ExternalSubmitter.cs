using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// A person who submits without being a forms user (e.g. signed in elsewhere and sent through the API).
    /// </summary>
    [DataContract]
    public class ExternalSubmitter
    {
        /// <summary>The person's security identifier.</summary>
        [DataMember]
        public string SID { get; set; }

        /// <summary>The person's full name.</summary>
        [DataMember]
        public string FullName { get; set; }

        /// <summary>The person's email address.</summary>
        [DataMember]
        public string Email { get; set; }
    }
}
