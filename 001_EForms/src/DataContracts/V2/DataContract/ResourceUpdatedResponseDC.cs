/*
 * Response data contracts, both serialized as a response element with no namespace. The base
 * carries UTC and offset update timestamps, a change text and the updating user. The derived
 * contract inherits all of these and adds an object-typed id and a name.
 */
using System;
using System.Web;
using System.Security.AccessControl;
using System.Runtime.Serialization;
using System.Net.Http;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.DataContracts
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
        public virtual UserDC UpdatedBy { get; set; }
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
