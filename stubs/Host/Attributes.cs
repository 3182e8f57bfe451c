// Stand-in for the host automation program's plug-in SDK: the attributes a plug-in marks its
// action, activities, enums and serializable objects with. Written for this project.
using System;

namespace AutoMate.Plugins
{
    /// <summary>Marks an action: the tag its steps are stored under and its default activity.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionAttribute : Attribute
    {
        public string Tag { get; set; }
        public Type DefaultActivity { get; set; }
    }

    /// <summary>The resource names of an action's texts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionMetadataAttribute : Attribute
    {
        public Type ResourceClass { get; set; }
        public string TitleResource { get; set; }
        public string DescriptionResource { get; set; }
        public string KeywordsResource { get; set; }
        public int HelpId { get; set; }
        public string LicenseId { get; set; }
    }

    /// <summary>Marks an activity: its id, its action and the binder that holds its settings.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Id { get; set; }
        public Type BelongsTo { get; set; }
        public Type BinderType { get; set; }
    }

    /// <summary>The resource names of an activity's texts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityMetadataAttribute : Attribute
    {
        public Type ResourceClass { get; set; }
        public string LabelResource { get; set; }
        public string TitleResource { get; set; }
        public string CategoryResource { get; set; }
        public string KeywordsResource { get; set; }
        public int HelpId { get; set; }
    }

    /// <summary>The tag older steps of this activity were stored under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LegacyActivityAttribute : Attribute
    {
        public string ActionTag { get; set; }
    }

    /// <summary>The text an enum member is stored as in a step.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMarkupAttribute : Attribute
    {
        public Type ResourceClass { get; set; }
        public string Parameter { get; set; }
    }

    /// <summary>Marks a class whose objects a step can hold.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializableClassAttribute : Attribute
    {
    }

    /// <summary>Marks a property stored with its object in a step.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializablePropertyAttribute : Attribute
    {
    }
}
