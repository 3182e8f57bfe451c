// Stand-in for the host automation program's plug-in SDK: the errors a step raises, each with a
// code and a message. Written for this project.
using System;

namespace AutoMate.Plugins
{
    /// <summary>The base of every error a step raises.</summary>
    public class AutoMateException : Exception
    {
        public AutoMateException() : this(1000, "The step failed.")
        {
        }

        public AutoMateException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    /// <summary>An error of an activity: its code from the plug-in's enum, its message formatted with the arguments.</summary>
    public class ActivityException : AutoMateException
    {
        public ActivityException(Enum code, string message, params object[] args)
            : base(Convert.ToInt32(code), args.Length == 0 ? message : string.Format(message, args))
        {
        }
    }

    public class MissingRequiredParameterException : AutoMateException
    {
        public MissingRequiredParameterException() : base(1001, "A required parameter is missing.")
        {
        }

        public MissingRequiredParameterException(string parameter)
            : base(1001, string.Format("The required parameter {0} is missing.", parameter))
        {
        }
    }

    public class ActionNotSupportedException : AutoMateException
    {
        public ActionNotSupportedException() : base(1002, "The action is not supported.")
        {
        }
    }

    public class VariableNotFoundException : AutoMateException
    {
        public VariableNotFoundException() : base(1003, "The variable was not found.")
        {
        }
    }

    public class VariableUpdateException : AutoMateException
    {
        public VariableUpdateException() : base(1004, "The variable could not be updated.")
        {
        }
    }

    public class DatasetPopulationException : AutoMateException
    {
        public DatasetPopulationException() : base(1005, "The dataset could not be populated.")
        {
        }
    }
}
