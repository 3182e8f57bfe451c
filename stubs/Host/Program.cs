// Stand-in for the host automation program: the runner (the start). Written for this project.
using System;
using System.IO;
using System.Reflection;
using AutoMate.Common.Plugins.Activities;

namespace AutoMate.Plugins
{
    public static class Program
    {
        /// <summary>
        /// No argument: lists the plug-in beside the runner. --encrypt TEXT: TEXT as a step file
        /// stores a secret. A step file: runs its steps.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                var runner = new StepRunner(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cryptography.dll")));
                if (args.Length == 0)
                    runner.List(Console.Out);
                else if (args[0] == "--encrypt" && args.Length == 2)
                    Console.WriteLine(runner.Encrypt(args[1]));
                else
                    return runner.Run(args[0], Console.Out);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }
    }
}
