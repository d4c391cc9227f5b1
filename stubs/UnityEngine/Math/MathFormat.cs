// A stand-in for the Unity engine: the number format of the math types' ToString (invariant culture, Unity's defaults).
using System;
using System.Globalization;

namespace UnityEngine
{
    internal static class MathFormat
    {
        // Unity prints with the invariant culture; an empty format means the type's own default (F2 for vectors).
        public static string F(float value, string format, IFormatProvider provider, string fallback) =>
            value.ToString(string.IsNullOrEmpty(format) ? fallback : format, provider ?? CultureInfo.InvariantCulture.NumberFormat);

        public static string I(int value, string format, IFormatProvider provider) =>
            value.ToString(format, provider ?? CultureInfo.InvariantCulture.NumberFormat);
    }
}
