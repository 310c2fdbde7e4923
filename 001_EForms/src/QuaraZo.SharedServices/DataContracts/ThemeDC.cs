/*
 * Carries a theme to and from the client. Css holds its style sheet and Json its settings as a
 * string. LogoId and LogoInfo refer to its logo. No member sets EmitDefaultValue, so null members
 * are still written, and Id is always present.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A form's theme (cf_theme): its style sheet, its settings as JSON and its logo.
    /// </summary>
    [DataContract(Name = "theme", Namespace = "")]
    public class ThemeDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "json")]
        public string Json { get; set; }

        [DataMember(Name = "css")]
        public string Css { get; set; }

        [DataMember(Name = "show")]
        public int? Show { get; set; }

        [DataMember(Name = "logoId")]
        public int? LogoId { get; set; }

        [DataMember(Name = "logoInfo")]
        public LogoDC LogoInfo { get; set; }
    }
}
