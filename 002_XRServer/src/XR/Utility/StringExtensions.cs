/*
 * Converts strings to floats and Vector3 values with the invariant culture, falling back to zero
 * instead of throwing.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace XR.Utility
{
    internal static class StringExtensions
    {
        private static float _resultF;
        private static string[] _values;

        public static float ToFloat(this string data)
        {
            if (float.TryParse(data, NumberStyles.AllowExponent | NumberStyles.Float, CultureInfo.InvariantCulture,
                out _resultF))
            {
                return _resultF;
            }
            // Unparseable input returns 0, so "abc" and "0" look the same to callers.
            return 0;
        }
        public static Vector3 ToVector3(this string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                if (data[0] == '(')
                {
                    data = data.Remove(0, 1);
                }

                if (data[^1] == ')')
                {
                    data = data.Remove(data.Length - 1, 1);
                }
                // Example: "(1, 2.5, 3)" loses its brackets and splits into three parts, giving
                // (1, 2.5, 3); the spaces are accepted because NumberStyles.Float allows leading
                // white.
                _values = data.Split(',');
                
                if (_values.Length == 3)
                { return new Vector3(_values[0].ToFloat(), _values[1].ToFloat(), _values[2].ToFloat()); }
            }
            return Vector3.zero;
        }
    }
}
