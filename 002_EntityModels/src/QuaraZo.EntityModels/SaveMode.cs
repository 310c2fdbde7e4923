namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How a form's submissions are saved (cf_forms.saveMode): None leaves it to the default, TextAndImage.
    /// </summary>
    public static class SaveMode
    {
        public const string None = null;
        public const string TextAndImage = "textAndImage";
        public const string Both = "both";
    }
}
