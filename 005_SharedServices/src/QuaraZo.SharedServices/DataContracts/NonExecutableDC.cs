/*
 * Defines the contract for a non-executable diagram object, its list, and a response that pairs
 * the list with a count. Each member of NonExecutableDC is left out of the output when null, so a
 * client must treat a missing member as unset.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// An object of a process diagram that the routing engine does not run (cf_bp_non_executables): an annotation, a group.
    /// </summary>
    [DataContract(Name = "nonExecutable", Namespace = "")]
    public class NonExecutableDC : BaseModel
    {
        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int? ProcessId { get; set; }

        [DataMember(Name = "objectId", EmitDefaultValue = false)]
        public int? ObjectId { get; set; }

        /// <summary>
        /// Both are held as strings, so the JSON they carry is written as an escaped string value
        /// rather than a nested object, and the client must parse it.
        /// </summary>
        [DataMember(Name = "definitionJson", EmitDefaultValue = false)]
        public string DefinitionJson { get; set; }

        [DataMember(Name = "styleJson", EmitDefaultValue = false)]
        public string StyleJson { get; set; }
    }

    [CollectionDataContract(Name = "nonExecutables", Namespace = "", ItemName = "nonExecutable")]
    public class NonExecutableDCList : BaseModelList<NonExecutableDC>
    {
    }

    [DataContract(Name = "nonExecutableResponse", Namespace = "")]
    public class NonExecutableDCListResponse
    {
        /// <summary>
        /// This member lacks EmitDefaultValue=false, so a null count is still written out as null.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "nonExecutables")]
        public NonExecutableDCList NonExecutableDCList { get; set; }
    }
}
