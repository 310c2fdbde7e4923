/*
 * Start mode contract pairing a mode string with a thumbnail string, both tagged with the shared
 * placeholder default constant.
 */
using QuaraZo.Api.InternalObject;
using QuaraZo.EntityModels;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "startMode", Namespace = "")]
    public class ProcessStartMode
    {
        [DataMember(Name = "mode")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Mode { get; set; }

        [DataMember(Name = "thumbnail")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Thumbnail { get; set; }
    }
}
