using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraZo.Api.DataContract;

namespace QuaraZo.Routing
{
    /// <summary>The routing buttons a user task's form offers, as the process designer set them.</summary>
    public partial class UserTask
    {
        [DataMember(Name = "submitBtnSelected", EmitDefaultValue = false)]
        public bool SubmitButtonSelected { get; set; }

        [DataMember(Name = "approveBtnSelected", EmitDefaultValue = false)]
        public bool ApproveButtonSelected { get; set; }

        [DataMember(Name = "rejectBtnSelected", EmitDefaultValue = false)]
        public bool RejectButtonSelected { get; set; }

        /// <summary>The text of the task's "save draft" button.</summary>
        [DataMember(Name = "saveBtn", EmitDefaultValue = false)]
        public string SaveButtonText { get; set; }

        /// <summary>Whether the task's form is shown locked (its participants see it but cannot complete it).</summary>
        [DataMember(Name = "isLocked", EmitDefaultValue = false)]
        public bool IsLocked { get; set; }

        /// <summary>The buttons the task shows: each of Submit, Approve and Reject that is selected and has a text.</summary>
        public List<ActionButton> GetEnabledValidButtons()
        {
            var buttons = new List<ActionButton>();
            if (SubmitButtonSelected && !string.IsNullOrEmpty(SubmitButtonText))
            {
                buttons.Add(new ActionButton("Submit", SubmitButtonText));
            }
            if (ApproveButtonSelected && !string.IsNullOrEmpty(ApproveButtonText))
            {
                buttons.Add(new ActionButton("Approve", ApproveButtonText));
            }
            if (RejectButtonSelected && !string.IsNullOrEmpty(RejectButtonText))
            {
                buttons.Add(new ActionButton("Reject", RejectButtonText));
            }
            return buttons;
        }
    }
}
