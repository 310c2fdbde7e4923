using System;
using System.Globalization;
using System.Resources;
using FormsResource.Properties;

namespace FormsResource
{
    /// <summary>
    /// Looks up strings of <see cref="Resources"/> by their name, for texts that are stored as either a
    /// resource name or a text of their own (form options, email templates, error messages).
    /// </summary>
    public static class ResourcesEx
    {
        /// <summary>
        /// Returns the localized text of the resource named <paramref name="nameOrText"/> for the culture
        /// that <see cref="Resources"/> uses (its <see cref="Resources.Culture"/>, else the current UI culture).
        /// A value that names no resource is a text of its own and is returned as it is; null stays null.
        /// </summary>
        /// <param name="nameOrText">A resource name such as "STR_DEFAULT_PUBLIC_ERROR", or a text.</param>
        public static string GetString(string nameOrText)
        {
            return GetString(nameOrText, Resources.Culture);
        }

        /// <summary>
        /// Returns the localized text of the resource named <paramref name="nameOrText"/> for
        /// <paramref name="culture"/> (null: the current UI culture). A value that names no resource is
        /// returned as it is; null stays null.
        /// </summary>
        /// <param name="nameOrText">A resource name such as "STR_DEFAULT_PUBLIC_ERROR", or a text.</param>
        /// <param name="culture">The culture to look the resource up in.</param>
        public static string GetString(string nameOrText, CultureInfo culture)
        {
            string value;
            return TryGetString(nameOrText, culture, out value) ? value : nameOrText;
        }

        /// <summary>
        /// Returns the localized text of the resource named <paramref name="name"/>, or
        /// <paramref name="fallback"/> when no resource has that name.
        /// </summary>
        /// <param name="name">The resource name.</param>
        /// <param name="fallback">The text to return when there is no such resource.</param>
        /// <param name="culture">The culture to look the resource up in (null: the current UI culture).</param>
        public static string GetString(string name, string fallback, CultureInfo culture)
        {
            string value;
            return TryGetString(name, culture, out value) ? value : fallback;
        }

        /// <summary>
        /// Tells whether a resource of <see cref="Resources"/> has the name <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The resource name.</param>
        public static bool Contains(string name)
        {
            string value;
            return TryGetString(name, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Looks the resource named <paramref name="name"/> up in <see cref="Resources"/>.
        /// </summary>
        /// <param name="name">The resource name.</param>
        /// <param name="culture">The culture to look the resource up in (null: the current UI culture).</param>
        /// <param name="value">The localized text, when the resource exists.</param>
        public static bool TryGetString(string name, CultureInfo culture, out string value)
        {
            value = null;
            if (!IsResourceName(name))
            {
                return false;
            }

            try
            {
                value = Resources.ResourceManager.GetString(name, culture ?? Resources.Culture);
            }
            catch (MissingManifestResourceException)
            {
                value = null;
            }
            return value != null;
        }

        // A resource name is one word of letters, digits and underscores: a text with spaces or
        // punctuation is never looked up.
        private static bool IsResourceName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 256 || !(char.IsLetter(name[0]) || name[0] == '_'))
            {
                return false;
            }
            foreach (char c in name)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
