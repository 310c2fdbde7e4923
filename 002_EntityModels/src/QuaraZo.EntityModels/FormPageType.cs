namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The page of the form designer a change was made on (cf_forms_updated_info.page_type): NA for the form itself
    /// (its layout and settings), then its custom error messages, its field rules and its lookup rules.
    /// </summary>
    public enum FormPageType : short
    {
        NA = 0,
        CustomError = 1,
        FieldRules = 2,
        LookUpRules = 3
    }
}
