using System;
using System.Web;
using System.Security.AccessControl;
using System.Runtime.Serialization;
using System.Net.Http;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "response", Namespace = "")]
    public class ResourceUpdatedResponseDC
    {
        [DataMember(Name = "updatedAtUTC")]
        public virtual DateTime UTCDateUpdated { get; set; }

        [DataMember(Name = "updatedAt")]
        public virtual DateTimeOffset LocalDateUpdated { get; set; }

        [DataMember(Name = "lastChange")]
        public virtual string UpdateOption { get; set; }

        [DataMember(Name = "updatedBy")]
        public virtual WebApi.Version1.DataContract.UserDC UpdatedBy { get; set; }
    }

    [DataContract(Name = "response", Namespace = "")]
    public class ResourceCreatedResponseDC : ResourceUpdatedResponseDC
    {
        [DataMember(Name = "id")]
        public object Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
