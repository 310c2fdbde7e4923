/*
 * Data contract with a single URL member. It leaves Namespace unset, so the default contract
 * namespace applies.
 */
using System;
using System.Web;
using System.Security.AccessControl;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "resource")]
    public class ResourceDC
    {
        [DataMember(Name = "url")]
        public String URL { get; set; }
    }
}
