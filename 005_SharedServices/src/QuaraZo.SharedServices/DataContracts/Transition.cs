using System;
using System.ComponentModel;
using System.Runtime.Serialization;
namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "transitions", ItemName = "transition", Namespace = "")]
    public class TransitionDCList : BaseModelList<TransitionDC>
    {
    }

    [DataContract(Name = "transitionResponse", Namespace = "")]
    public class TransitionDCListResponse
    {

        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }
        [DataMember(Name = "transitions")]
        public TransitionDCList TransitionDCList { get; set; }
    }

    [DataContract(Name = "transition", Namespace = "")]
    public class TransitionDC
    {
        /// <summary>
        /// Process ID of the specified transition
        /// </summary>
        [DataMember(Name = "processId")]
        public int ProcessId { get; set; }
        /// <summary>
        /// Source step ID 
        /// </summary>
        [DataMember(Name = "sourceStepId")]
        public int SourceStepId { get; set; }

        /// <summary>
        /// Target step ID
        /// </summary>
        [DataMember(Name = "targetStepId")]
        public int TargetStepId { get; set; }

        /// <summary>
        /// Name of transition
        /// </summary>
        [DataMember(Name = "name")]
        [DefaultValue("__NA")]
        public string Name { get; set; }
        /// <summary>
        /// True if it is the default transition of source step
        /// </summary>
        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }
        /// <summary>
        /// Definition Json of transition
        /// </summary>
        [DataMember(Name = "definitionJson")]
        [DefaultValue("__NA")]
        public string DefinitionJson { get; set; }
        /// <summary>
        /// Style Json of transition
        /// </summary>
        [DataMember(Name = "styleJson")]
        [DefaultValue("__NA")]
        public string StyleJson { get; set; }
        /// <summary>
        /// Connection rule of transition
        /// </summary>
        [DataMember(Name = "formulaId")]
        public int? FormulaId { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// Order in which the routing engine tries the transitions of a step
        /// </summary>
        [DataMember(Name = "priority")]
        public int Priority { get; set; }
    }
}
