using System.Collections.Generic;

namespace Finch
{
    /// <summary>
    /// Usage analytics. The analytics service can't be had here, so events go to the debug log.
    /// </summary>
    public static class AnalyticsHelper
    {
        public static void Track(string eventName, IDictionary<string, object> properties = null)
        {
            LogHelper.Debug("Track " + eventName + (properties == null ? "" : " " + string.Join(", ", properties)));
        }
    }
}
