using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>When a form's page was last changed and by whom (FormServices.GetLastModifiedInfo).</summary>
    [DataContract(Name = "lastModifiedInfo", Namespace = "")]
    public class LastModifiedInfoDC
    {
        /// <summary>Milliseconds since 1970-01-01 UTC, as text.</summary>
        [DataMember(Name = "lastModifiedTime", EmitDefaultValue = false)]
        public string LastModifiedTime { get; set; }

        /// <summary>The display name of the user (the user name when it has none).</summary>
        [DataMember(Name = "lastModifiedUser", EmitDefaultValue = false)]
        public string LastModifiedUser { get; set; }
    }

    /// <summary>A form's fields, field rules and the variables its fields fill (FormServices.GetFieldRuleList).</summary>
    [DataContract(Name = "fieldsAndRules", Namespace = "")]
    public class FieldsAndRulesDC
    {
        [DataMember(Name = "fields")]
        public List<E_Forms.WebApi.Version1.DataContracts.FieldDC> fields { get; set; }

        [DataMember(Name = "rules")]
        public List<QuaraZo.Api.DataContract.Rule> rules { get; set; }

        [DataMember(Name = "attributes")]
        public List<E_Forms.WebApi.Version1.DataContracts.AttributeDC> attributes { get; set; }
    }
}
