namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The sub types of a theme (cf_theme.theme_sub_type): a theme saved from the classic designer is a default one, the
    /// kind the designer lists and applies.
    /// </summary>
    public static class ThemeSubType
    {
        public const string Default = "default";
    }
}
