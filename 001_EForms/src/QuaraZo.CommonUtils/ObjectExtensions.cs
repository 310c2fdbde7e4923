namespace QuaraZo.CommonUtils
{
    /// <summary>Helpers on any value.</summary>
    public static class ObjectExtensions
    {
        /// <summary>The value's text, or null for no value.</summary>
        public static string NullSafeToString(this object value)
        {
            return value == null ? null : value.ToString();
        }
    }
}
