/*
 * Holds the API credential contracts and the untyped request and response items of a batch call.
 * Unlike the other contracts here, OAuthDC and QueryStringAuthenDC set no Namespace, so XML output
 * uses the default namespace derived from the CLR namespace.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "oAuth")]
  public class OAuthDC
  {
    [DataMember(Name = "consumerId")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ConsumerId { get; set; }

    [DataMember(Name = "consumerKey")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ConsumerKey { get; set; }

    [DataMember(Name = "isActive")]
    public bool? IsActive { get; set; }

    [DataMember(Name = "id")]
    public int? ID { get; set; }

    [DataMember(Name = "consumerName")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ConsumerName { get; set; }

    /// <summary>
    /// A nullable enum from the entity models, so an unset type stays null instead of the enum's
    /// zero member.
    /// </summary>
    [DataMember(Name = "consumerType")]
    public ConsumerType? ConsumerType { get; set; }

    [DataMember(Name = "contactEmail")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ContactEmail { get; set; }
  }

  [DataContract(Name = "queryStringAuthen")]
  public class QueryStringAuthenDC
  {
    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "accessId")]
    public string AccessId { get; set; }

    [DataMember(Name = "secretKey")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string SecretKey { get; set; }

    [DataMember(Name = "isActive")]
    public bool? IsActive { get; set; }

    [DataMember(Name = "id")]
    public int? ID { get; set; }
  }

  /// <summary>
  /// The batch types carry no data contract attributes, so serializers take every public property
  /// under its C# name.
  /// </summary>
  public class BatchApiRequest
  {
    public string HttpMethod { get; set; }
    public string RelativeUrl { get; set; }
    public object Body { get; set; }
  }

  public class BatchApiResponse
  {
    public string HttpStatusCode { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    /// <summary>
    /// TypeNameHandling None on this property stops Json.NET from writing type names for Body, even
    /// when the serializer's own setting would add them.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None)]
    public object Body { get; set; }
  }
}
