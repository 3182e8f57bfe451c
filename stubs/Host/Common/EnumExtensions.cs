// Stand-in for the host automation program's common library: how an enum member is written in a
// step (its EnumMarkup parameter, else its name). Written for this project.
using System;
using System.Reflection;
using AutoMate.Plugins;

namespace AutoMate.Common.ExtensionMethods
{
    public static class EnumExtensions
    {
        public static string ToParameter(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var markup = field == null ? null : field.GetCustomAttribute<EnumMarkupAttribute>();
            return markup != null && markup.Parameter != null ? markup.Parameter : value.ToString();
        }

        public static bool TryFromParameter<T>(string text, bool ignoreCase, out T value) where T : struct
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (T member in Enum.GetValues(typeof(T)))
            {
                var e = (Enum)(object)member;
                if (string.Equals(e.ToParameter(), text, comparison) || string.Equals(e.ToString(), text, comparison))
                {
                    value = member;
                    return true;
                }
            }
            value = default(T);
            return false;
        }
    }
}
