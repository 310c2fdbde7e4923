namespace QuaraZo.EntityModels
{
    /// <summary>
    /// A field that triggers a field's formula: the formula, and the field of the form that holds one of the variables the
    /// formula reads (its operands). Not a table: made from the formula's operands and the form's fields.
    /// </summary>
    public class field_typed_operand
    {
        public formula formula { get; set; }

        public cf_fields trigger_field { get; set; }
    }
}
