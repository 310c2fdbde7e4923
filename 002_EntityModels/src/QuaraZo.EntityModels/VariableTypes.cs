namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a variable entity (column entity.type).
    /// </summary>
    public enum entity_type
    {
        Custom = 0,
        System = 1,
        Special = 2,
        Lookup = 3,
        ProcessDefault = 4,
        group = 5
    }

    /// <summary>
    /// The value type of a primitive member (column member.member_type_id). Both spellings of a type are in use.
    /// </summary>
    public enum primitive_type
    {
        unknown = 0,
        text = 1,
        Text = text,
        paragraph = 2,
        @int = 3,
        int32 = @int,
        single = 4,
        Float = single,
        money = 5,
        date = 6,
        tod = 7,
        file = 8,
        List = 9
    }
}
