namespace E_Forms.Classes
{
    /// <summary>
    /// The variables of the Address entity, in the order of an address field's inputs (FieldN_DSG0 ... _DSG5):
    /// a value's name is the name of the entity's child variable.
    /// </summary>
    public enum AddressMembers
    {
        Address1 = 0,
        Address2 = 1,
        City = 2,
        State = 3,
        Postal = 4,
        Country = 5
    }
}
