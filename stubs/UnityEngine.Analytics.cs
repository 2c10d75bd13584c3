// Stand-in for Unity Analytics (UnityEngine.Analytics): prints the event instead of sending it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData = null)
        {
            string data = eventData == null ? string.Empty : " " + string.Join(" ", eventData.Select(p => p.Key + "=" + p.Value));
            Console.WriteLine("[analytics] " + customEventName + data);
        }
    }
}
