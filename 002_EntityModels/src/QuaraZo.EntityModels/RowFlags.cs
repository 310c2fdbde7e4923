namespace QuaraZo.EntityModels
{
    /// <summary>The values of an is_deleted column (null reads as Exists).</summary>
    public enum IsDeleted
    {
        Exists = 0,
        Deleted = 1
    }

    /// <summary>The values of cf_fields.is_otherallowed: whether a choice field offers an "other" choice.</summary>
    public enum FieldOtherChoice
    {
        No = 0,
        Yes = 1
    }
}
