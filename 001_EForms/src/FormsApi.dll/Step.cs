using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// Step in E-Forms
	/// </summary>
	[DataContract(Name = "steps", Namespace = "")]
	public class Step : BaseModel
	{
		/// <summary>
		/// id of the Business process
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "processId", Order = 0)]
		public int ProcessId { get; set; }

		/// <summary>
		/// id of the step
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "stepId", Order = 1)]
		public int StepId { get; set; }
		/// <summary>
		/// is the entry
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "isFirstStep", Order = 2)]
		public bool IsFirstStep { get; set; }
		/// <summary>
		/// all the other data of the step, input all the data in json format.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "definitionJson", Order = 3)]
		public string DefinitionJson { get; set; }
		/// <summary>
		/// type of the step (form, rule, mail, sub, decision)
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "stepType", Order = 4)]
		public string StepType { get; set; }
		/// <summary>
		/// name of the step
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "name", Order = 5)]
		public string Name { get; set; }
		/// <summary>
		/// is a disabled step
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "isInactive", Order = 6)]
		public bool IsInactive { get; set; }
		/// <summary>
		/// is a deleted step
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "isDeleted", Order = 7)]
		public bool IsDeleted { get; set; }
		/// <summary>
		/// the UI style json of the step such as height, width, position
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "styleJson", Order = 8)]
		public string StyleJson { get; set; }
		/// <summary>
		/// id of the sub process
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "subProcessId", Order = 9)]
		public int? SubProcessId { get; set; }
		/// <summary>
		/// id of tge associated form
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "associatedForm", Order = 10)]
		public int AssociatedForm { get; set; }

		/// <summary>
		/// CreatedBy and DateCreated have no DataMember, so they are never serialized, and the read
		/// and write below leave them untouched.
		/// </summary>
		public string CreatedBy { get; set; }

		public DateTime? DateCreated { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "stepSubtype", Order = 11)]
		public string StepSubtype { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "uniqueId", Order = 12)]
		public Guid? UniqueId { get; set; }

		/// <summary>the step a boundary event is attached to (its definition's attachTo)</summary>
		[DataMember(EmitDefaultValue = false, Name = "attachedToRef", Order = 13)]
		public int? AttachedToRef { get; set; }

		public Step() { }

		//read function
		public void GetDataFromDb(cf_bp_steps cf_s)
		{
			// A null row leaves the step unchanged.
			if (cf_s == null)
				return;
			if (HasParameterOptions)
			{
				// When options are set they must be FieldDefinitionOptions. A null ElementSelected
				// means all members are read.
				FieldDefinitionOptions fieldDefinitionOptions = parameterOptions as FieldDefinitionOptions;
				if (fieldDefinitionOptions.ElementSelected != null)
					GetAllDataFromDb(cf_s, fieldDefinitionOptions.ElementSelected);
				else
					GetAllDataFromDb(cf_s);
			}
			else
				GetAllDataFromDb(cf_s);
		}

		/// <summary>
		/// With a selection, each listed member is read and every other member gets its default (0,
		/// false or null), which EmitDefaultValue=false then drops from output. StepSubtype,
		/// UniqueId and AssociatedForm are always read.
		/// </summary>
		public void GetAllDataFromDb(cf_bp_steps cf_s, string[] elementsSelected = null)
		{
			// for an "elements=fieldId,..." null query parameter, the response result will include all elements
			// (if "elements=fieldId," then id will be returned with the rest of the response being null)
			this.ProcessId = elementsSelected != null ? (this.IsSelected(f => f.ProcessId, elementsSelected) ? cf_s.process_id : 0) : cf_s.process_id;
			this.StepId = elementsSelected != null ? (this.IsSelected(f => f.StepId, elementsSelected) ? cf_s.step_id : 0) : cf_s.step_id;
			// Flags are stored as shorts, and only 1 reads as true.
			this.IsFirstStep = elementsSelected != null ? (this.IsSelected(f => f.IsFirstStep, elementsSelected) ? cf_s.is_firststep == 1 : false) : cf_s.is_firststep == 1;
			this.DefinitionJson = elementsSelected != null ? (this.IsSelected(f => f.DefinitionJson, elementsSelected) ? cf_s.definition_json : null) : cf_s.definition_json;
			this.StepType = elementsSelected != null ? (this.IsSelected(f => f.StepType, elementsSelected) ? cf_s.step_type : null) : cf_s.step_type;
			this.Name = elementsSelected != null ? (this.IsSelected(f => f.Name, elementsSelected) ? cf_s.name : null) : cf_s.name;
			this.IsInactive = elementsSelected != null ? (this.IsSelected(f => f.IsInactive, elementsSelected) ? cf_s.is_inactive == 1 : false) : cf_s.is_inactive == 1;
			this.IsDeleted = elementsSelected != null ? (this.IsSelected(f => f.IsDeleted, elementsSelected) ? cf_s.is_deleted == 1 : false) : cf_s.is_deleted == 1;
			this.StyleJson = elementsSelected != null ? (this.IsSelected(f => f.StyleJson, elementsSelected) ? cf_s.style_json : null) : cf_s.style_json;
			this.SubProcessId = elementsSelected != null ? (this.IsSelected(f => f.SubProcessId, elementsSelected) ? cf_s.subprocess_id : 0) : cf_s.subprocess_id;
			this.StepSubtype = cf_s.step_sub_type;
			this.UniqueId = cf_s.unique_id;
			// AssociatedForm is 0 when the step has no form mapping or the mapping has no form, so
			// the member is then omitted from output.
			if(cf_s.cf_bp_step_form_mapping != null && cf_s.cf_bp_step_form_mapping.cf_forms != null)
			{
				AssociatedForm = cf_s.cf_bp_step_form_mapping.cf_forms.form_id;
			}
			else
			{
				AssociatedForm = 0;
			}
		}

		/// <summary>
		/// Flags are written as 1 or 0, so IsFirstStep true gives is_firststep 1. StepSubtype,
		/// UniqueId, AssociatedForm and AttachedToRef are not written, so those columns keep
		/// whatever the entity already holds.
		/// </summary>
		public void WriteDataToDb(cf_bp_steps cf_s)
		{
			cf_s.process_id = this.ProcessId;
			cf_s.step_id = this.StepId;
			cf_s.is_firststep = (short)(this.IsFirstStep ? 1 : 0);
			cf_s.definition_json = this.DefinitionJson;
			cf_s.step_type = this.StepType;
			cf_s.name = this.Name;
			cf_s.is_inactive = (short)(this.IsInactive ? 1 : 0);
			cf_s.is_deleted = (short)(this.IsDeleted ? 1 : 0);
			cf_s.style_json = this.StyleJson;
			cf_s.subprocess_id = this.SubProcessId;
		}
	}
}
