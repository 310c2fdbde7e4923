/*
 * Trustee data contract serialized as a user element with no namespace. Most output names are
 * PascalCase, unlike the camelCase in UserDC, and RDN is written under DisplayName. No member sets
 * EmitDefaultValue, so all are written, with false, zero and null included.
 */
using System;
using System.Web;
using System.ComponentModel;
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "user", Namespace = "")]
    public class TrusteeDC
    {
        [DataMember(Name = "DisplayName")]
        public String RDN
        {
            get;
            set;
        }

        [DataMember(Name = "name")]
        public String Name
        {
            get;
            set;
        }

        [DataMember(Name = "Type")]
        public String Type
        {
            get;
            set;
        }

        [DataMember(Name = "IsActivated")]
        public bool IsActivated
        {
            get;
            set;
        }

        [DataMember(Name = "SID")]
        public String SID
        {
            get;
            set;
        }

        [DataMember(Name = "UniqueId")]
        public int UniqueId
        {
            get;
            set;
        }

        [DataMember(Name = "RoleId")]
        public int RoleId
        {
            get;
            set;
        }

        [DataMember(Name = "DeleteUrl")]
        public String DeleteUrl
        {
            get;
            set;
        }
    }
}
