/*
 * Holds the serialized form of a lookup rule and fills it from its database entity, including the
 * external data source the rule reads from.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using System;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// LookupRule class
    /// </summary>
    [DataContract(Name = "LookupRules", Namespace = "")]
    public partial class LookupRule : BaseModel
    {
        /// <summary>
        /// ExternalDatabase object
        /// </summary>
        [DataMember(Order = 0, Name = "externaldatabase", EmitDefaultValue = false)]
        public QuaraZo.Api.DataContract.ExternalDatabase ExternalDatabase { get; set; }

        /// <summary>
        /// Creator of the lookup rule
        /// </summary>
        [DataMember(Order = 1, Name = "createdBy", EmitDefaultValue = false)]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Date Created of the lookup rule
        /// </summary>
        [DataMember(Order = 2, Name = "dateCreated", EmitDefaultValue = false)]
        public Nullable<DateTime> DateCreated { get; set; }

        /// <summary>
        /// LookupRuleId of the lookup rule
        /// </summary>
        [DataMember(Order = 3, Name = "lookupRuleID", EmitDefaultValue = false)]
        public int LookupRuleID { get; set; }

        public LookupRule() { }

        /// <summary>
        /// Replaces ExternalDatabase with a new object filled from the rule's related external
        /// datasource entity, then copies the creation date, creator and rule id.
        /// </summary>
        public void GetDataFromDb(QuaraZo.EntityModels.cf_lookup_rules cf_rules)
        {
            var cf_external_db = cf_rules.cf_external_datasources;
            ExternalDatabase = new QuaraZo.Api.DataContract.ExternalDatabase();
            ExternalDatabase.PopulateFromExternalDatasource(cf_external_db);
            DateCreated = cf_rules.date_created;
            CreatedBy = cf_rules.created_by;
            // Because EmitDefaultValue is false, a LookupRuleID of 0 is left out when serialized,
            // as are a null creator, date or database.
            LookupRuleID = cf_rules.lookup_rule_id;
        }
    }
}
