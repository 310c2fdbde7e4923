using System.Collections.Generic;
using System.Linq;
using E_Forms.Classes;

namespace QuaraZo.CommonUtils
{
    /// <summary>What the form generator keeps of a form it wrote: its settings, payment and read-only fields.</summary>
    public partial class FormDataSet
    {
        /// <summary>The unique id of the page the form was written for.</summary>
        public string UniqId { get; set; }
        /// <summary>When the process was last updated as the form was written (a cached form is used while this is unchanged).</summary>
        public string LastModified { get; set; }
        public string formTitle { get; set; }
        /// <summary>The SID of the user the form was written for.</summary>
        public string userConnectedSid { get; set; }

        public bool? isDraftAllowed { get; set; }
        public bool? enableConfirmEmailForPublicDraft { get; set; }
        public bool? isHoneypotCaptchaNeeded { get; set; }

        /// <summary>The submit button's text of a form that takes a payment.</summary>
        public string btntxt { get; set; }
        public string _paymentAmount { get; set; }
        /// <summary>The variable the payment amount is read from, if any.</summary>
        public int? paymentAmountVariable { get; set; }
        /// <summary>The field the payment amount is read from (-1: none).</summary>
        public int? triggerFieldId { get; set; }

        /// <summary>The values of the read-only fields the form showed, by field key: they are checked against the submission.</summary>
        public Dictionary<string, FieldValue> readonlyFields { get; set; }
        /// <summary>The read-only fields as they are cached with the form (copied into <see cref="readonlyFields"/> on use).</summary>
        public Dictionary<string, FieldValue> cachedReadonlyFields { get; set; }

        /// <summary>The data set's values by property name, as the form cache keeps them.</summary>
        public Dictionary<string, object> ToObject()
        {
            return GetType().GetProperties().Where(p => p.CanRead && p.CanWrite).ToDictionary(p => p.Name, p => p.GetValue(this));
        }

        /// <summary>Takes the values of <see cref="ToObject"/>'s dictionary.</summary>
        public void GetValuesFromObj(Dictionary<string, object> values)
        {
            foreach (var property in GetType().GetProperties().Where(p => p.CanWrite && values.ContainsKey(p.Name)))
            {
                property.SetValue(this, values[property.Name]);
            }
        }
    }
}
