// Stand-in for the host automation program's common library: reads a plug-in's attributes and the
// resource texts they name. Written for this project.
using System;
using System.Reflection;
using System.Resources;

namespace AutoMate.Common.Attributes
{
    public static class Metadata
    {
        public static T Of<T>(Type type) where T : Attribute
        {
            return type.GetCustomAttribute<T>(false);
        }

        /// <summary>The text of a resource of the class a metadata attribute names.</summary>
        public static string Text(Type resourceClass, string name)
        {
            if (resourceClass == null || string.IsNullOrEmpty(name)) return string.Empty;
            var manager = (ResourceManager)resourceClass.GetProperty("ResourceManager",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
            return manager.GetString(name) ?? name;
        }
    }
}
