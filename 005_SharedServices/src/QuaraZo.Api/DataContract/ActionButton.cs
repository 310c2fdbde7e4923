using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// A routing button of a form (Submit, Approve, Reject ... of a user task): the class its input is styled and
    /// recognised by, and the label it shows and posts as the action.
    /// </summary>
    [DataContract(Name = "actionButton", Namespace = "")]
    public class ActionButton
    {
        [DataMember(Name = "class")]
        public string Class { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        public ActionButton(string buttonClass, string label)
        {
            this.Class = buttonClass;
            this.Label = label;
        }
    }
}
