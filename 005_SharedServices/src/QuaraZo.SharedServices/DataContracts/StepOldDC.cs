/*
 * Step data contract, serialized as "step", that also maps to and from a cf_bp_steps row.
 * GetDataFromDb reads the row: it first checks the base model's parameter options for a list of
 * selected elements and passes that list to GetAllDataFromDb. GetAllDataFromDb copies only the
 * selected fields and sets the rest to defaults. WriteDataToDb copies the fields back, turning
 * booleans into 1 or 0.
 */
using QuaraZo.Api.InternalObject;
using QuaraZo.EntityModels;
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "step", Namespace = "")]
    public class StepOldDC : BaseModel
    {
        [DataMember(Name = "processId")]
        public int ProcessId { get; set; }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "isFirstStep")]
        public bool IsFirstStep { get; set; }

        [DataMember(Name = "definitionJson")]
        public string DefinitionJson { get; set; }

        [DataMember(Name = "stepType")]
        public string StepType { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isInactive")]
        public bool IsInactive { get; set; }

        [DataMember(Name = "isDeleted")]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "styleJson")]
        public string StyleJson { get; set; }

        [DataMember(Name = "subProcessId")]
        public int? SubProcessId { get; set; }

        [DataMember(Name = "associatedForm")]
        public int AssociatedForm { get; set; }

        /// <summary>
        /// Concept of createdBy might cause confusion, the new "default publish process" feature will create a
        /// scenario where the steps do get "recreated" so the created by could be a user that are not the original creator of that step
        /// </summary>
        public string CreatedBy { get; set; }
        /// <summary>
        /// Neither this nor CreatedBy has a DataMember attribute, so the serializer leaves both out
        /// of the step's output and input.
        /// </summary>
        public DateTime? DateCreated { get; set; }

        public void GetDataFromDb(cf_bp_steps cf_s)
        {
            // A null row leaves every property at its current value.
            if (cf_s == null)
            {
                return;
            }
            if (HasParameterOptions)
            {
                QuaraZo.Api.Models.ParameterOptions.FieldDefinitionOptions options = this.parameterOptions as QuaraZo.Api.Models.ParameterOptions.FieldDefinitionOptions;
                // Only a non-null selection narrows the copy; options without one fall through to
                // the full copy below.
                if (options.ElementSelected != null)
                {
                    GetAllDataFromDb(cf_s, options.ElementSelected);
                    return;
                }
            }
            GetAllDataFromDb(cf_s);
        }

        /// <summary>
        /// With no selection, each field takes the row's value. With one, each field goes through
        /// PropertyHelper.IsSelected and gets 0, false or null when it is not selected. For a
        /// selection that picks only Name, Id and ProcessId become 0, the flags false, the JSON
        /// strings null, and Name the row's name.
        /// </summary>
        public void GetAllDataFromDb(cf_bp_steps cf_s, string[] elementsSelected = null)
        {
            this.ProcessId = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, int>(this, f => f.ProcessId, elementsSelected) ? cf_s.process_id : 0 : cf_s.process_id;
            this.Id = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, int>(this, f => f.Id, elementsSelected) ? cf_s.step_id : 0 : cf_s.step_id;
            // is_firststep is compared with 1, so null or any other value reads as false.
            this.IsFirstStep = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, bool>(this, f => f.IsFirstStep, elementsSelected) ? cf_s.is_firststep == 1 && cf_s.is_firststep != null : false : cf_s.is_firststep == 1 && cf_s.is_firststep != null;
            this.DefinitionJson = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, string>(this, f => f.DefinitionJson, elementsSelected) ? cf_s.definition_json : null : cf_s.definition_json;
            this.StepType = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, string>(this, f => f.StepType, elementsSelected) ? cf_s.step_type : null : cf_s.step_type;
            this.Name = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, string>(this, f => f.Name, elementsSelected) ? cf_s.name : null : cf_s.name;
            this.IsInactive = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, bool>(this, f => f.IsInactive, elementsSelected) ? cf_s.is_inactive == 1 : false : cf_s.is_inactive == 1;
            this.IsDeleted = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, bool>(this, f => f.IsDeleted, elementsSelected) ? cf_s.is_deleted == 1 : false : cf_s.is_deleted == 1;
            this.StyleJson = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, string>(this, f => f.StyleJson, elementsSelected) ? cf_s.style_json : null : cf_s.style_json;
            // An unselected SubProcessId is set to 0, not null.
            this.SubProcessId = elementsSelected != null ? PropertyHelper.IsSelected<StepOldDC, int?>(this, f => f.SubProcessId, elementsSelected) ? cf_s.subprocess_id : 0 : cf_s.subprocess_id;
            // AssociatedForm ignores the selection. It is the mapped form's id, or 0 when the step
            // has no form mapping or the mapping has no form.
            this.AssociatedForm = cf_s.cf_bp_step_form_mapping != null && cf_s.cf_bp_step_form_mapping.cf_forms != null ? cf_s.cf_bp_step_form_mapping.cf_forms.form_id : 0;
        }

        /// <summary>
        /// Writes every field but AssociatedForm back into the row; nothing here saves it. A flag
        /// stored as 2 reads as false and is written back as 0.
        /// </summary>
        public void WriteDataToDb(cf_bp_steps cf_s)
        {
            cf_s.process_id = this.ProcessId;
            cf_s.step_id = this.Id;
            cf_s.is_firststep = ((IsFirstStep) ? (System.Int16)1 : (System.Int16)0);
            cf_s.definition_json = this.DefinitionJson;
            cf_s.step_type = this.StepType;
            cf_s.name = this.Name;
            cf_s.is_inactive = ((this.IsInactive) ? (System.Int16)1 : (System.Int16)0);
            cf_s.is_deleted = ((this.IsDeleted) ? (System.Int16)1 : (System.Int16)0);
            cf_s.style_json = this.StyleJson;
            cf_s.subprocess_id = this.SubProcessId;
        }
    }
}
