namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How strictly a form validates what is entered (column cf_forms.validation_level).
    /// </summary>
    public enum ValidationLevel
    {
        NoValidation = 0,
        Errors = 1
    }
}
