namespace E_Forms.Classes
{
    /// <summary>String helpers of the designer's view models.</summary>
    public static class CustomExtensions
    {
        /// <summary><paramref name="text"/> with its first <paramref name="search"/> replaced by <paramref name="replace"/> (unchanged when it has none).</summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            int at = text.IndexOf(search, System.StringComparison.Ordinal);
            return at < 0 ? text : text.Substring(0, at) + replace + text.Substring(at + search.Length);
        }
    }
}
