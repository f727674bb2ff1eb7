using System;
using Rhino;

namespace Finch
{
    /// <summary>
    /// Writes the plug-in's messages to the Rhino command line. Debug messages only show when FINCH_DEBUG is 1.
    /// </summary>
    public static class LogHelper
    {
        public static bool isDebug = Environment.GetEnvironmentVariable("FINCH_DEBUG") == "1";

        public static void LoadConfigIfNeeded()
        {
            isDebug = Environment.GetEnvironmentVariable("FINCH_DEBUG") == "1";
        }

        public static void Debug(string message, string prefix = "[Finch] ")
        {
            if (isDebug)
            {
                RhinoApp.WriteLine(prefix + message);
            }
        }

        public static void Info(string message, string prefix)
        {
            RhinoApp.WriteLine(prefix + message);
        }

        public static void WriteError(string message, string prefix)
        {
            RhinoApp.WriteLine(prefix + "Error: " + message);
        }
    }
}
