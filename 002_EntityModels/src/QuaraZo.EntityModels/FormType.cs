namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a form (column cf_forms.form_type).
    /// </summary>
    public enum FormType
    {
        Classic = 0,
        ClassicBrowserForm = Classic,
        Default = Classic,
        Manual = 1,
        Modern = 2,
        ModernForm = Modern,
        ModernFormType = Modern,
        RESPONSIVE_LAYOUT = 3,
        WebTaskTemplate = 4,
        Wizard = 5
    }
}
