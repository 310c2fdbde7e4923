using System.Collections.Generic;
using System.Runtime.Serialization;
using E_Forms.Classes;

namespace SharedServices.DataContracts
{
    /// <summary>
    /// What the designer's lookup-rule page of a form shows (FormServices.GetLookupRuleList): the form's fields, the
    /// tokens, the external databases its process may read and the form's lookup rules.
    /// </summary>
    [DataContract(Name = "fieldsAndLookupRules", Namespace = "")]
    public class FieldsAndLookupRulesDC
    {
        [DataMember(Name = "fields")]
        public List<LookupServiceProvider.Field> Fields { get; set; }

        [DataMember(Name = "tokens")]
        public List<LookupTokenDefinition> Tokens { get; set; }

        [DataMember(Name = "dataSources")]
        public List<LookupServiceProvider.DataSource> DataSources { get; set; }

        [DataMember(Name = "rules")]
        public LookupRuleDCList Rules { get; set; }
    }
}
