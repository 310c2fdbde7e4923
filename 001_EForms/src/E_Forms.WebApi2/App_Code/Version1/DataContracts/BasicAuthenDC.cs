using System.ComponentModel;
using System.Runtime.Serialization;
namespace E_Forms.WebApi.Version1.DataContracts
{
    /// <summary>
    /// No Namespace is set, so the serializer derives it from the CLR namespace, and renaming that
    /// namespace changes the wire contract.
    /// </summary>
    [DataContract(Name = "basicAuthen")]
    public class BasicAuthenDC
    {
        /// <summary>
        /// Public key, given by Obnevio Process manager.
        /// </summary>
        [DataMember(Name = "accessId")]
        [DefaultValue("__NA")]
        public string AccessId { get; set; }
        /// <summary>
        /// Secret key, given by Obnevio Process manager.
        /// </summary>
        [DataMember(Name = "key")]
        [DefaultValue("__NA")]
        public string Key { get; set; }

        [DataMember(Name = "isActive")]
        public bool? IsActive { get; set; }

        [DataMember(Name = "id")]
        public int? ID { get; set; }
    }
}
