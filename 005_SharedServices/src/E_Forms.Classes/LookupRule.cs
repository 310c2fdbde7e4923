/*
 * Defines data contracts that carry lookup rule settings and field population values through the
 * data contract serializer, with no logic beyond creating empty lists. A LookupRule holds lists of
 * integer ids, data source settings, and nested FieldColumnMapping and LookupColumnMatches
 * entries, while FieldPopulation pairs a field id with string values. Every contract uses an empty
 * namespace and short element names. Every data member sets EmitDefaultValue to false, so zero
 * ints and null references are left out of the output and read back as those defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace E_Forms.Classes
{
    /// <summary>
    /// The Order values fix the element sequence that the serializer writes and expects when
    /// reading XML, so renumbering or renaming members changes the serialized format.
    /// </summary>
    [DataContract(Name = "lookupRule", Namespace = "")]
    [KnownType(typeof(FieldColumnMapping))]
    public class LookupRule
    {
        /// <summary>
        /// Lists start empty so callers can add to them at once. The data contract serializer does
        /// not run this constructor when it reads an object, so a list absent from the input stays
        /// null rather than empty.
        /// </summary>
        public LookupRule ()
        {
            TriggerField = new List<int>();
            FieldPassed = new List<int>();
            FieldPopulated = new List<int>();
            FieldColumnMapping = new List<FieldColumnMapping>();
            ColumnMatches = new List<LookupColumnMatches>();
        }
        
        /// <summary>
        /// An id of 0 is not written, and a missing id reads back as 0, so a zero id cannot be told
        /// apart from an unset one.
        /// </summary>
        [DataMember(Order = 0, Name="ruleId", EmitDefaultValue=false)]
        public int LookupRuleId
        {
            get;
            set;
        }

        /// <summary>
        /// Only a null list counts as the default value, so an empty list is still written while a
        /// null list is omitted.
        /// </summary>
        [DataMember(Order = 1, Name = "trigger", EmitDefaultValue = false)]
        public List<int> TriggerField
        {
            get;
            set;
        }

        [DataMember(Order = 2, Name = "pass", EmitDefaultValue = false)]
        public List<int> FieldPassed
        {
            get;
            set;
        }

        [DataMember(Order = 3, Name = "populate", EmitDefaultValue = false)]
        public List<int> FieldPopulated
        {
            get;
            set;
        }

        [DataMember(Order = 4, Name = "datasource", EmitDefaultValue = false)]
        public int DataSourceId
        {
            get;
            set;
        }

        [DataMember(Order = 5, Name = "type", EmitDefaultValue = false)]
        public int DataSourceType
        {
            get;
            set;
        }

        [DataMember(Order = 6, Name = "dsType", EmitDefaultValue = false)]
        public int DsType
        {
            get;
            set;
        }
        
        [DataMember(Order=7, Name="db", EmitDefaultValue=false)]
        public int DbProfile
        {
            get;
            set;
        }

        [DataMember(Order = 8, Name = "dbTable", EmitDefaultValue = false)]
        public string DbTable
        {
            get;
            set;
        }

        [DataMember(Order = 9, Name="name", EmitDefaultValue=false)]
        public string Name
        {
            get;
            set;
        }


        [DataMember(Order = 10, Name = "mapping", EmitDefaultValue = false)]
        public List<FieldColumnMapping> FieldColumnMapping
        {
            get;
            set;
        }

        [DataMember(Order = 11, Name = "matches", EmitDefaultValue = false)]
        public List<LookupColumnMatches> ColumnMatches
        {
            get;
            set;
        }

        [DataMember(Order = 12, Name = "position", EmitDefaultValue = false)]
        public int Position
        {
            get;
            set;
        }
    }

    [Serializable]
    [DataContract(Name = "fieldPopulation", Namespace = "")]
    public partial class FieldPopulation
    {
        /// <summary>
        /// FieldValues is a list so one field can carry several string values. As with LookupRule,
        /// this constructor is skipped on deserialization.
        /// </summary>
        public FieldPopulation()
        {
            FieldValues = new List<string>();
        }
        [DataMember(Order=0, Name="id", EmitDefaultValue=false)]
        public int FieldId
        {
            get;
            set;
        }
        
        [DataMember(Order=1, Name="type", EmitDefaultValue=false)]
        public string FieldType
        {
            get;
            set;
        }

        [DataMember(Order=2, Name="value", EmitDefaultValue=false)]
        public List<string> FieldValues
        {
            get;
            set;
        }
        /// <summary>
        /// Column is nullable, so a column of 0 is written and only null is omitted, unlike the
        /// plain int members where 0 is dropped.
        /// </summary>
        [DataMember(Order=3, Name="column", EmitDefaultValue=false)]
        public int? Column
        {
            get;
            set;
        }

        [DataMember(Order=4, Name="storeNum", EmitDefaultValue=false)]
        public int storeNum
        {
            get;
            set;
        }
    }
    [DataContract(Name = "lookupMatches", Namespace = "")]
    public class LookupColumnMatches
    {
        public LookupColumnMatches()
        {

        }

        [DataMember(Order=0, Name="token", EmitDefaultValue=false)]
        public string Token
        {
            get;
            set;
        }


        [DataMember(Order=1, Name="column", EmitDefaultValue=false)]
        public string Column
        {
            get;
            set;
        }

        [DataMember(Order=2, Name="pos", EmitDefaultValue=false)]
        public int Pos
        {
            get;
            set;
        }

        [DataMember(Order=3, Name="fieldId", EmitDefaultValue=false)]
        public int FieldId
        {
            get;
            set;
        }

        /// <summary>
        /// AutoTrigger has no DataMember attribute, so the serializer neither writes nor reads it,
        /// and it is false on every deserialized object.
        /// </summary>
        public bool AutoTrigger
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Pairs one integer field id with a column name string; LookupRule keeps a list of these under
    /// the element name "mapping".
    /// </summary>
    [DataContract(Name = "fieldMapping", Namespace = "")]
    public class FieldColumnMapping
    {
        public FieldColumnMapping()
        {

        }

        [DataMember(Order=0, Name="fieldId", EmitDefaultValue=false)]
        public int FieldId
        {
            get;
            set;
        }

        [DataMember(Order=1, Name="column",  EmitDefaultValue=false)]
        public string Column
        {
            get;
            set;
        }
    }

    [DataContract(Name="lookupToken", Namespace="")]
    public class LookupTokenDefinition
    {
        public LookupTokenDefinition()
        {

        }

        [DataMember(Order=0, Name="type",  EmitDefaultValue=false)]
        public string Type
        {
            get;
            set;
        }

        [DataMember(Order=1, Name="label",  EmitDefaultValue=false)]
        public string Label
        {
            get;
            set;
        }
    }
}
