/*
 * Describes a lookup rule and its external data source for transfer. LookupRuleDC nests an
 * ExternalDatabaseDC and two list contracts, one for token matches and one for populated or parent
 * fields, and each list serializes under its own collection name. Every member is optional and
 * marked EmitDefaultValue = false, so any member left null is omitted from the payload.
 */
using QuaraZo.SharedServices.DataContracts;
using System;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts
{
    /// <summary>
    /// A lookup rule of a form (cf_lookup_rules): the external data source it reads, the tokens matched to its columns,
    /// the fields it fills and the fields it takes its conditions from.
    /// </summary>
    [DataContract(Name = "lookupRule", Namespace = "")]
    public class LookupRuleDC : BaseModel
    {
        /// <summary>
        /// The member is LookupRuleID in code but "id" in the payload, so clients read and send
        /// "id".
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? LookupRuleID { get; set; }

        [DataMember(Name = "externalDatabase", EmitDefaultValue = false)]
        public ExternalDatabaseDC ExternalDatabase { get; set; }

        [DataMember(Name = "createdBy", EmitDefaultValue = false)]
        public string CreatedBy { get; set; }

        [DataMember(Name = "dateCreated", EmitDefaultValue = false)]
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// Each list member is omitted as a whole when null. An empty list is still written as an
        /// empty collection.
        /// </summary>
        [DataMember(Name = "tokenMatches", EmitDefaultValue = false)]
        public LookupTokenMatchDCList TokenMatches { get; set; }

        [DataMember(Name = "populatedParentFields", EmitDefaultValue = false)]
        public LookupPopulatedParentFieldDCList PopulatedParentFieldList { get; set; }

        [DataMember(Name = "position", EmitDefaultValue = false)]
        public int? Position { get; set; }

        [DataMember(Name = "sortBy", EmitDefaultValue = false)]
        public string SortBy { get; set; }

        /// <summary>
        /// Nullable bools are left out only when null. An explicit false is written, so a client
        /// can tell "not set" from false.
        /// </summary>
        [DataMember(Name = "isSortAscending", EmitDefaultValue = false)]
        public bool? IsSortAscending { get; set; }

        [DataMember(Name = "isAutoFillHidden", EmitDefaultValue = false)]
        public bool? IsAutoFillHidden { get; set; }

        [DataMember(Name = "isDisabled", EmitDefaultValue = false)]
        public bool? IsDisabled { get; set; }
    }

    /// <summary>
    /// Serializes LookupRuleDC entries as "lookupRules", with each item named "lookupRule".
    /// FieldsAndLookupRulesDC.Rules uses this type.
    /// </summary>
    [CollectionDataContract(Name = "lookupRules", Namespace = "", ItemName = "lookupRule")]
    public class LookupRuleDCList : BaseModelList<LookupRuleDC>
    {
    }

    /// <summary>
    /// An external data source of lookup rules (cf_external_datasources): a table or a stored procedure of an outside database.
    /// </summary>
    [DataContract(Name = "externalDatabase", Namespace = "")]
    public class ExternalDatabaseDC : BaseModel
    {
        /// <summary>
        /// TableName and StoredProcedureName are separate members. This contract itself neither
        /// requires one of them nor rejects both.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "server", EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(Name = "database", EmitDefaultValue = false)]
        public string Database { get; set; }

        [DataMember(Name = "tableName", EmitDefaultValue = false)]
        public string TableName { get; set; }

        [DataMember(Name = "storedProcedureName", EmitDefaultValue = false)]
        public string StoredProcedureName { get; set; }

        /// <summary>
        /// Only the account name is carried here, because this contract has no password member.
        /// </summary>
        [DataMember(Name = "user", EmitDefaultValue = false)]
        public string User { get; set; }

        [DataMember(Name = "allowOffline", EmitDefaultValue = false)]
        public bool? AllowOffline { get; set; }
    }
}
