using System;
using System.ComponentModel;
using System.Linq;

namespace QuaraZo.CommonUtils
{
    /// <summary>Reading an enum value from the text its Description attribute (or its name) gives.</summary>
    public static class StringEnumExtensions
    {
        /// <summary>The value of <typeparamref name="T"/> whose description (or name) is this text, in any case.</summary>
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
    }
}
