using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperPlugin
{
    /// <summary>
    /// Error reporting. The error tracking service can't be had here, so reports go to the log.
    /// </summary>
    public static class Logging
    {
        private static readonly string prefix = "[Finch:Report] ";

        public static void CaptureException(Exception exception)
        {
            LogHelper.WriteError(exception.ToString(), prefix);
        }

        public static void CaptureWarningWithContext(string message, Dictionary<string, string> tags, Dictionary<string, object> extra)
        {
            var context = tags.Select(t => t.Key + "=" + t.Value).Concat(extra.Select(e => e.Key + "=" + e.Value));
            LogHelper.Info(message + " (" + string.Join(", ", context) + ")", prefix);
        }
    }
}
