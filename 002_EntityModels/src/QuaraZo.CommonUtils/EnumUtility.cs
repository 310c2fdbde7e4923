using System;
using System.ComponentModel;
using System.Linq;

namespace QuaraZo.CommonUtils
{
    /// <summary>Enum values and the texts of their Description attributes.</summary>
    public static class EnumUtility
    {
        /// <summary>The value of <typeparamref name="T"/> whose description (or name) is <paramref name="description"/>.</summary>
        public static T GetValueFromDescription<T>(this string description) where T : struct
        {
            foreach (var field in typeof(T).GetFields().Where(f => f.IsLiteral))
            {
                var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if (string.Equals(attribute?.Description ?? field.Name, description, StringComparison.OrdinalIgnoreCase))
                {
                    return (T)field.GetValue(null);
                }
            }
            throw new ArgumentException($"No {typeof(T).Name} is described as '{description}'.", nameof(description));
        }

        /// <summary>The text a value shows and sorts by: its Description attribute, else its name.</summary>
        public static string GetDisplayStringForSorting(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>The text of the value's Description attribute (the value's name when it has none), as the value is written in filters and definitions.</summary>
        public static string GetDescriptionFromEnumValue(this Enum value)
        {
            return GetDisplayStringForSorting(value);
        }
    }
}
