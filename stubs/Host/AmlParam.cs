// Stand-in for the host automation program's plug-in SDK: one step's parameters. The element is
// named by the action's tag, its attributes are the parameters and its child elements the objects
// the step holds. Written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AutoMate.Common.ExtensionMethods;

namespace AutoMate.Plugins
{
    public class AmlParam
    {
        public AmlParam(XElement element)
        {
            Element = element;
        }

        public AmlParam(string tag) : this(new XElement(tag))
        {
        }

        public XElement Element { get; private set; }

        public bool Has(string name)
        {
            return Element.Attribute(name) != null;
        }

        public string GetString(string name, string defaultValue = null)
        {
            var attribute = Element.Attribute(name);
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>"yes"/"no", also "true"/"false"; anything else gives the default.</summary>
        public bool GetBoolean(string name, bool defaultValue = false)
        {
            var text = (GetString(name) ?? string.Empty).Trim().ToLowerInvariant();
            if (text == "yes" || text == "true") return true;
            if (text == "no" || text == "false") return false;
            return defaultValue;
        }

        /// <summary>The member whose markup parameter (or name) is the stored text, else the default.</summary>
        public T GetEnum<T>(string name, T defaultValue, bool ignoreCase = true) where T : struct
        {
            var text = GetString(name);
            if (text == null) return defaultValue;
            T value;
            return EnumExtensions.TryFromParameter(text, ignoreCase, out value) ? value : defaultValue;
        }

        /// <summary>Writes a text; null or empty leaves the parameter out.</summary>
        public void Set(string name, string value)
        {
            Element.SetAttributeValue(name, string.IsNullOrEmpty(value) ? null : value);
        }

        /// <summary>Writes "yes" or "no"; a value equal to the default is left out.</summary>
        public void Set(string name, bool value, bool defaultValue = false)
        {
            Element.SetAttributeValue(name, value == defaultValue ? null : (value ? "yes" : "no"));
        }

        /// <summary>Writes an enum value as its markup parameter.</summary>
        public void Set(string name, Enum value)
        {
            Set(name, value.ToParameter());
        }

        /// <summary>Adds a child element named after the object's class, holding its serializable properties.</summary>
        public void AddObject<T>(T item)
        {
            var child = new XElement(item.GetType().Name);
            foreach (var property in SerializableProperties(item.GetType()))
            {
                var value = property.GetValue(item, null);
                if (value != null) child.SetAttributeValue(property.Name, value);
            }
            Element.Add(child);
        }

        /// <summary>The objects of T's class the step holds, in order.</summary>
        public IEnumerable<T> GetObjects<T>() where T : new()
        {
            var properties = SerializableProperties(typeof(T)).ToList();
            foreach (var child in Element.Elements(typeof(T).Name).ToList())
            {
                var item = new T();
                foreach (var property in properties)
                {
                    var attribute = child.Attribute(property.Name);
                    if (attribute != null)
                        property.SetValue(item, Convert.ChangeType(attribute.Value, property.PropertyType), null);
                }
                yield return item;
            }
        }

        public void RemoveObjects()
        {
            Element.RemoveNodes();
        }

        private static IEnumerable<PropertyInfo> SerializableProperties(Type type)
        {
            return type.GetProperties().Where(pi => pi.IsDefined(typeof(SerializablePropertyAttribute), true));
        }
    }
}
