using System;
using System.ComponentModel;
using System.Runtime.Serialization;
namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "step", Namespace = "")]
    public class StepDC
    {
        /// <summary>
        /// The process ID associated with the specified step
        /// </summary>
        [DataMember(Name = "processId")]
        public int ProcessId { get; set; }
        /// <summary>
        /// The specified step ID
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Return true if the step is the first step of the current process
        /// </summary>
        [DataMember(Name = "isFirstStep")]
        public bool IsFirstStep { get; set; }
        /// <summary>
        /// Definition JSON of the step
        /// </summary>
        [DataMember(Name = "definitionJson")]
        [DefaultValue("__NA")]
        public string DefinitionJson { get; set; }
        /// <summary>
        /// The step type
        /// </summary>
        [DataMember(Name = "stepType")]
        [DefaultValue("__NA")]
        public string StepType { get; set; }
        /// <summary>
        /// The step's kind within its type (a start event's "message" ...)
        /// </summary>
        [DataMember(Name = "stepSubType")]
        [DefaultValue("__NA")]
        public string StepSubType { get; set; }
        /// <summary>
        /// name of the specified step.
        /// </summary>
        [DataMember(Name = "name")]
        [DefaultValue("__NA")]
        public string Name { get; set; }
        /// <summary>
        /// Return true if the step is inactive
        /// </summary>
        [DataMember(Name = "isInactive")]
        public bool IsInactive { get; set; }

        [DataMember(Name = "isDeleted")]
        public Boolean IsDeleted { get; set; }
        [DataMember(Name = "styleJson")]
        [DefaultValue("__NA")]
        public string StyleJson { get; set; }
        /// <summary>
        /// The subprocess ID
        /// </summary>
        [DataMember(Name = "subProcessId")]
        public int? SubProcessId { get; set; }
        /// <summary>
        /// Associated form id
        /// </summary>
        [DataMember(Name = "associatedForm")]
        public int AssociatedForm { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? DateCreated { get; set; }
    }
}
