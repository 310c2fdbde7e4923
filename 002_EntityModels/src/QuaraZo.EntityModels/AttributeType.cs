using System.ComponentModel;

namespace QuaraZo.EntityModels
{
    /// <summary>The kind of a process variable (attribute); the description is the attribute_type the database stores.</summary>
    public enum AttributeType
    {
        [Description("text")] TEXT,
        [Description("textarea")] TEXTAREA,
        [Description("number")] NUMBER,
        [Description("currency")] CURRENCY,
        [Description("date")] DATE,
        [Description("datetime")] DATE_TIME,
        [Description("time")] TIME,
        [Description("email")] EMAIL,
        [Description("checkbox")] LIST,
        [Description("radio")] RADIO,
        [Description("select")] SELECT,
        [Description("doc")] ATTACHMENT,
        [Description("signature")] SIGNATURE,
        [Description("table")] TABLE,
        [Description("collection")] COLLECTION,
        [Description("unknown")] UNKNOWN,
        // the names AttributeServices reads the choice types by
        Radio = RADIO,
        CheckBox = LIST,
        Dropdown = SELECT
    }
}
