// Stand-in for the host automation program: lists a plug-in's action and runs steps from a step
// file, printing what the host would show. Written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using AutoMate.Common.Attributes;
using AutoMate.Plugins;

namespace AutoMate.Common.Plugins.Activities
{
    /// <summary>The host's part for one plug-in: its catalogue, and steps run as the host runs them.</summary>
    public class StepRunner
    {
        private readonly PluginInfo plugin;
        private readonly Type actionType;
        private readonly ActionInfo action;
        private readonly string tag;

        /// <summary>The plug-in of the assembly and its action.</summary>
        public StepRunner(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            plugin = (PluginInfo)Activator.CreateInstance(types.First(t => typeof(PluginInfo).IsAssignableFrom(t)));
            actionType = types.First(t => typeof(ActionInfo).IsAssignableFrom(t));
            action = (ActionInfo)Activator.CreateInstance(actionType);
            tag = Metadata.Of<ActionAttribute>(actionType).Tag;
        }

        /// <summary>The group, the action, its activities, its default activity and its errors.</summary>
        public void List(TextWriter output)
        {
            var meta = Metadata.Of<ActionMetadataAttribute>(actionType);
            output.WriteLine("group: {0}", plugin.Group);
            output.WriteLine("action: {0} - {1}", tag, Metadata.Text(meta.ResourceClass, meta.TitleResource));
            output.WriteLine("  {0}", Metadata.Text(meta.ResourceClass, meta.DescriptionResource));
            output.WriteLine("activities:");
            foreach (var type in action.ActivityOrder)
            {
                var activity = Metadata.Of<ActivityMetadataAttribute>(type);
                var legacy = Metadata.Of<LegacyActivityAttribute>(type);
                output.WriteLine(string.Format("  {0,-20} {1,-28} {2,-16} {3}", Metadata.Of<ActivityAttribute>(type).Id,
                    Metadata.Text(activity.ResourceClass, activity.LabelResource),
                    Metadata.Text(activity.ResourceClass, activity.CategoryResource),
                    legacy == null ? string.Empty : legacy.ActionTag).TrimEnd());
            }
            output.WriteLine("default activity: {0}",
                Metadata.Of<ActivityAttribute>(Metadata.Of<ActionAttribute>(actionType).DefaultActivity).Id);
            output.WriteLine("errors:");
            var errors = new List<AutoMateException>();
            action.DeclareExceptions(errors);
            foreach (var error in errors)
                output.WriteLine("  {0} {1}", error.Code, error.Message);
        }

        /// <summary>The text as a step file stores a secret.</summary>
        public string Encrypt(string text)
        {
            return new StepContext(action).Encrypt(text);
        }

        /// <summary>Runs the steps of the file in order; 1 at the first that fails, else 0.</summary>
        public int Run(string path, TextWriter output)
        {
            foreach (var element in XElement.Load(path).Elements())
            {
                var context = new StepContext(action);
                string failure = null;
                try
                {
                    Step(element, context, output);
                }
                catch (AutoMateException e)
                {
                    failure = string.Format("error {0}: {1}", e.Code, e.Message);
                }
                catch (Exception e)
                {
                    failure = "error: " + e.Message;
                }
                foreach (var dataset in context.Datasets)
                {
                    output.WriteLine("dataset {0}:", dataset.Key);
                    foreach (var row in dataset.Value)
                        output.WriteLine("  " + string.Join(", ", row.Select(c => c.Key + "=" + c.Value)));
                }
                if (failure != null)
                {
                    output.WriteLine(failure);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>One step: its description, the step as saved, then its run.</summary>
        private void Step(XElement element, StepContext context, TextWriter output)
        {
            var name = element.Name.LocalName;
            var type = action.ActivityOrder.FirstOrDefault(t => name == tag
                ? Metadata.Of<ActivityAttribute>(t).Id == (string)element.Attribute("ACTIVITY")
                : (Metadata.Of<LegacyActivityAttribute>(t) ?? new LegacyActivityAttribute()).ActionTag == name);
            if (type == null)
                throw new InvalidOperationException("unknown activity: " + (name == tag ? (string)element.Attribute("ACTIVITY") : name));
            var id = Metadata.Of<ActivityAttribute>(type).Id;
            var activity = (ActivityInfo)Activator.CreateInstance(type);
            var binder = Load(type, element, context);

            var description = new StringBuilder();
            activity.DescribeStep(new DescribeStepArgs { Binder = binder, Builder = description });
            output.WriteLine("step {0}: {1}", id, description);

            // Save encrypts passwords in place, so the saved form comes from a binder of its own.
            var saved = new AmlParam(tag);
            saved.Element.SetAttributeValue("ACTIVITY", id);
            Load(type, element, context).Save(saved, context);
            output.WriteLine("  " + saved.Element.ToString(SaveOptions.DisableFormatting));

            activity.Execute(new ExecuteArgs { Binder = binder, Context = context });
        }

        private static GenericBinder Load(Type activity, XElement element, IContext context)
        {
            var binder = (GenericBinder)Activator.CreateInstance(Metadata.Of<ActivityAttribute>(activity).BinderType);
            binder.Load(new AmlParam(element), context);
            return binder;
        }
    }
}
