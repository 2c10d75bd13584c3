// Stand-in for Firebase Analytics (Firebase.Analytics): LogEvent prints the event and its parameters.
using System;
using System.Linq;

namespace Firebase.Analytics
{
    public class Parameter
    {
        readonly string text;

        public Parameter(string parameterName, string parameterValue)
        {
            text = parameterName + "=" + parameterValue;
        }

        public Parameter(string parameterName, long parameterValue) : this(parameterName, parameterValue.ToString())
        {
        }

        public Parameter(string parameterName, double parameterValue) : this(parameterName, parameterValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
        }

        public override string ToString() => text;
    }

    public static class FirebaseAnalytics
    {
        public static void LogEvent(string name, params Parameter[] parameters)
        {
            Console.WriteLine("[firebase] " + name + string.Concat(parameters.Select(p => " " + p)));
        }
    }
}
