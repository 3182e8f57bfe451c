// Stand-in for the host automation program's plug-in SDK: the base classes a plug-in derives its
// plug-in, action, activities and binders from, and the context a step runs in. Written for this
// project; the host itself is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace AutoMate.Plugins
{
    /// <summary>A plug-in: the group its actions are listed under.</summary>
    public abstract class PluginInfo
    {
        public abstract string Group { get; }
    }

    /// <summary>An action: its errors, its activities' order and the passphrase that protects its stored secrets.</summary>
    public abstract class ActionInfo
    {
        public virtual string CryptPassphrase
        {
            get { return string.Empty; }
        }

        public virtual void DeclareExceptions(IList<AutoMateException> exceptions)
        {
            exceptions.Add(new AutoMateException());
        }

        protected virtual Type[] GetActivityOrder()
        {
            return new Type[0];
        }

        /// <summary>The activities in the order the action lists them.</summary>
        public Type[] ActivityOrder
        {
            get { return GetActivityOrder(); }
        }
    }

    /// <summary>An activity: describes a step and runs it.</summary>
    public abstract class ActivityInfo
    {
        public abstract void DescribeStep(DescribeStepArgs args);

        public virtual void Execute(ExecuteArgs args)
        {
            throw new ActionNotSupportedException();
        }
    }

    public class DescribeStepArgs
    {
        public GenericBinder Binder { get; set; }
        public StringBuilder Builder { get; set; }
    }

    public class ExecuteArgs
    {
        public GenericBinder Binder { get; set; }
        public IContext Context { get; set; }
    }

    /// <summary>What a step runs in: the cipher for stored secrets and the datasets it fills.</summary>
    public interface IContext
    {
        string Encrypt(string text);
        string Decrypt(string text);
        void PopulateDataset(string name, IEnumerable rows);
    }

    /// <summary>The settings of a step, loaded from and saved to its parameters.</summary>
    public class GenericBinder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public virtual void Load(AmlParam p, IContext context)
        {
        }

        public virtual void Save(AmlParam p, IContext context)
        {
        }
    }

    /// <summary>A binder for steps that read files: which files a folder source gives, and when a destination may be written.</summary>
    public class FileOptionsFilterBinder : GenericBinder
    {
        private const string PExcludeMask = "EXCLUDE";
        private const string PRegularExpression = "REGEX";
        private const string PSubFolder = "SUBFOLDERS";
        private const string PIsOlder = "ISOLDERTHAN";
        private const string POlderDateTime = "OLDERTHAN";
        private const string PIsNewer = "ISNEWERTHAN";
        private const string PNewerDateTime = "NEWERTHAN";
        private const string PMatchCase = "MATCHCASE";
        private const string POverwrite = "OVERWRITE";
        private const string POnlyIfNewer = "ONLYIFNEWER";
        private const string POnlyIfExists = "ONLYIFEXISTS";
        private const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

        public string ExcludeMask { get; set; }
        public bool RegularExpression { get; set; }
        public bool SubFolder { get; set; }
        public bool IsOlder { get; set; }
        public DateTime OlderDateTime { get; set; }
        public bool IsNewer { get; set; }
        public DateTime NewerDateTime { get; set; }
        public bool MatchCase { get; set; }
        public bool Overwrite { get; set; }
        public bool OnlyIfNewer { get; set; }
        public bool OnlyIfExists { get; set; }

        public override void Load(AmlParam p, IContext context)
        {
            base.Load(p, context);
            ExcludeMask = p.GetString(PExcludeMask, string.Empty);
            RegularExpression = p.GetBoolean(PRegularExpression);
            SubFolder = p.GetBoolean(PSubFolder);
            IsOlder = p.GetBoolean(PIsOlder);
            OlderDateTime = ParseDate(p.GetString(POlderDateTime));
            IsNewer = p.GetBoolean(PIsNewer);
            NewerDateTime = ParseDate(p.GetString(PNewerDateTime));
            MatchCase = p.GetBoolean(PMatchCase);
            Overwrite = p.GetBoolean(POverwrite);
            OnlyIfNewer = p.GetBoolean(POnlyIfNewer);
            OnlyIfExists = p.GetBoolean(POnlyIfExists);
        }

        public override void Save(AmlParam p, IContext context)
        {
            base.Save(p, context);
            p.Set(PExcludeMask, ExcludeMask);
            p.Set(PRegularExpression, RegularExpression);
            p.Set(PSubFolder, SubFolder);
            p.Set(PIsOlder, IsOlder);
            if (IsOlder) p.Set(POlderDateTime, OlderDateTime.ToString(DateFormat));
            p.Set(PIsNewer, IsNewer);
            if (IsNewer) p.Set(PNewerDateTime, NewerDateTime.ToString(DateFormat));
            p.Set(PMatchCase, MatchCase);
            p.Set(POverwrite, Overwrite);
            p.Set(POnlyIfNewer, OnlyIfNewer);
            p.Set(POnlyIfExists, OnlyIfExists);
        }

        private static DateTime ParseDate(string text)
        {
            DateTime value;
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }
    }
}
