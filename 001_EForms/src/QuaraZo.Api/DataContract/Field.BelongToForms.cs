using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    public partial class Field
    {
        /// <summary>The forms of the process that hold a field of the same variable (the designer's variable list shows them).</summary>
        [DataMember(Order = 41, Name = "belongToForms", EmitDefaultValue = false)]
        public List<int> BelongToForms { get; set; }
    }
}
