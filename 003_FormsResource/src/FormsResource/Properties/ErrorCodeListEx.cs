using System;
using System.Globalization;
using System.Text;

namespace FormsResource.Properties
{
    /// <summary>
    /// Finds the message of a forms error code (the name of a <c>FormsErrorCode</c> value) among the
    /// strings of <see cref="Resources"/>.
    /// </summary>
    public static class ErrorCodeListEx
    {
        /// <summary>
        /// The prefix of the resource names that hold error messages.
        /// </summary>
        public const string ErrorPrefix = "ERR_";

        /// <summary>
        /// Returns what describes the error code <paramref name="errorCode"/>, to be passed to
        /// <see cref="ResourcesEx.GetString(string)"/>: the name of the resource that holds its message
        /// (the code itself when it is a resource name such as "ERR_AUTH", else "ERR_" and the code in
        /// capitals, e.g. "ERR_GET_FORM_DATA" or "ERR_INTERNAL_ERROR" for "InternalError"); where no
        /// resource holds one, the general message (<see cref="Resources.STR_UNKNOWN_ERROR"/>) with
        /// the code.
        /// </summary>
        /// <param name="errorCode">The error code's name, e.g. <c>errorCode.ToString()</c>.</param>
        public static string GetErrorMessage(string errorCode)
        {
            string name = GetResourceName(errorCode);
            if (name != null)
            {
                return name;
            }
            string unknown = Resources.STR_UNKNOWN_ERROR;
            return string.IsNullOrEmpty(errorCode)
                ? unknown
                : string.Format(CultureInfo.CurrentCulture, "{0} ({1})", unknown, errorCode);
        }

        /// <summary>
        /// Returns the name of the resource that holds the message of <paramref name="errorCode"/>, or
        /// null when no resource holds one.
        /// </summary>
        /// <param name="errorCode">The error code's name.</param>
        public static string GetResourceName(string errorCode)
        {
            if (string.IsNullOrEmpty(errorCode))
            {
                return null;
            }
            string[] candidates =
            {
                errorCode,
                ErrorPrefix + errorCode.ToUpperInvariant(),
                ErrorPrefix + ToUpperSnakeCase(errorCode),
            };
            foreach (string candidate in candidates)
            {
                if (candidate.StartsWith(ErrorPrefix, StringComparison.Ordinal) && ResourcesEx.Contains(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        // "InternalError" -> "INTERNAL_ERROR", "E_FORMS_FILETYPE_NOT_SUPPORTED" stays as it is.
        private static string ToUpperSnakeCase(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && name[i - 1] != '_'
                    && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                {
                    sb.Append('_');
                }
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
