using System.Globalization;

namespace E_Forms.Classes
{
    /// <summary>Texts the forms show for numbers.</summary>
    public static class StringFormatter
    {
        /// <summary>A file size in bytes (<paramref name="length"/>, as text) in the largest unit that keeps it at least 1 (B, KB, MB, GB), to two decimals.</summary>
        public static string FormatFileSize(string length, out string unit)
        {
            double size;
            double.TryParse(length, NumberStyles.Float, CultureInfo.InvariantCulture, out size);
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (size >= 1024 && i < units.Length - 1)
            {
                size /= 1024;
                i++;
            }
            unit = units[i];
            return i == 0 ? size.ToString("0", CultureInfo.CurrentCulture) : size.ToString("0.##", CultureInfo.CurrentCulture);
        }
    }
}
