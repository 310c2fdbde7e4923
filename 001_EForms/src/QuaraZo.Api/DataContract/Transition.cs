/*
 * Maps a cf_bp_transitions row, which links a source step to a target step in a process, to a
 * serializable transition element and back. GetDataFromDb copies every column or, when the options
 * list selected elements, only those. WriteDataToDb copies every property back and leaves the
 * row's other columns alone.
 */
using QuaraZo.Api.DataContract.Status;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models;
using QuaraZo.EntityModels;
using QuaraZo.Api.Models.ParameterOptions;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "transition", Namespace = "")]
    public class Transition : BaseModel
    {
        [DataMember(Order = 0, Name = "processid", EmitDefaultValue = false)]
        public int ProcessId { get; set; }

        /// <summary>
        /// The step ids are written even when 0; the other members are left out at their defaults,
        /// so IsDefault false and ProcessId 0 do not appear.
        /// </summary>
        [DataMember(Order = 1, Name = "sourceStepId", EmitDefaultValue = true)]
        public int SourceStepId { get; set; }

        [DataMember(Order = 2, Name = "targetStepId", EmitDefaultValue = true)]
        public int TargerStepId { get; set; }

        [DataMember(Order = 3, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 4, Name = "isDefault", EmitDefaultValue = false)]
        public bool IsDefault { get; set; }

        [DataMember(Order = 5, Name = "definitionJson", EmitDefaultValue = false)]
        public string DefinitionJson { get; set; }

        [DataMember(Order = 6, Name = "styleJson", EmitDefaultValue = false)]
        public string StyleJson { get; set; }

        public Transition()
        { }

        public void GetDataFromDb(cf_bp_transitions cf_trans)
        {
            if (HasParameterOptions == true)
            {
                // The options are read as FieldDefinitionOptions; a null ElementSelected means
                // every column is copied.
                FieldDefinitionOptions stepOptions = parameterOptions as FieldDefinitionOptions;
                if (stepOptions.ElementSelected != null)
                {
                    GetAllDataFromDb(cf_trans, stepOptions.ElementSelected);
                }
                else
                    GetAllDataFromDb(cf_trans);
            }
            else
            {
                GetAllDataFromDb(cf_trans);
            }
        }

        public void GetAllDataFromDb(cf_bp_transitions cf_trans, string[] elementsSelected = null)
        {
                // When a selection is given, unselected numbers become 0, unselected strings null
                // and an unselected IsDefault false.
                ProcessId = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.ProcessId, elementsSelected)) ? cf_trans.process_id : 0)) : cf_trans.process_id;
                SourceStepId = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.SourceStepId, elementsSelected)) ? cf_trans.source_step_id : 0)) : cf_trans.source_step_id;
                TargerStepId = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.TargerStepId, elementsSelected)) ? cf_trans.target_step_id : 0)) : cf_trans.target_step_id;
                Name = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Name, elementsSelected)) ? cf_trans.name : null)) : cf_trans.name;
                // Only an is_default of exactly 1 reads as true; 0 or 2 both give false.
                IsDefault = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.IsDefault, elementsSelected)) ? ((cf_trans.is_default == 1) == true) : false)) : ((cf_trans.is_default == 1) == true);
                DefinitionJson = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.DefinitionJson, elementsSelected)) ? cf_trans.definition_json : null)) : cf_trans.definition_json;
                StyleJson = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.StyleJson, elementsSelected)) ? cf_trans.style_json : null)) : cf_trans.style_json;
        }

        public void WriteDataToDb(cf_bp_transitions cf_trans)
        {
            cf_trans.process_id = ProcessId;
            cf_trans.source_step_id = SourceStepId;
            cf_trans.target_step_id = TargerStepId;
            cf_trans.name = Name;
            // Writes 1 or 0, so a row read as true is stored back as 1.
            cf_trans.is_default = (short)(IsDefault ? 1 : 0);
            cf_trans.definition_json = DefinitionJson;
            cf_trans.style_json = StyleJson;
        }
    }
}
