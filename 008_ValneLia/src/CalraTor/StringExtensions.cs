/*
 * Parses text into numbers with no exceptions: anything that fails to parse becomes 0. ToInts and
 * ToFloats split on commas and parse each piece. Every call shares the static scratch fields,
 * which only hold the most recent value.
 */
using System;
using System.Globalization;

namespace CalraTor
{
    internal static class StringExtensions
    {
        private static float _resultF;
        private static int _resultI;

        private static string[] _values;
        private static int[] _ints;
        private static float[] _floats;

        public static float ToFloat01(this string data)
        {
            // Out-of-range input yields 0 rather than being clamped: "1.5" gives 0, "0.25" gives
            // 0.25.
            return Single.TryParse(data, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _resultF) && _resultF >= 0f && _resultF <= 1f ? _resultF : 0f;
        }

        public static float ToFloat(this string data)
        {
            // The parse uses the invariant culture, so "1,000.5" gives 1000.5 whatever the
            // machine's locale.
            return Single.TryParse(data, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _resultF) ? _resultF : 0f;
        }

        public static int ToInt(this string data)
        {
            // This overload uses the current culture and integer style; null or "x" gives 0.
            return Int32.TryParse(data, out _resultI) ? _resultI : 0;
        }

        public static int[] ToInts(this string data)
        {
            // Splitting first means thousands separators never reach ToInt: "a,2" gives [0,2] and
            // an empty string gives [0].
            _values = data.Split(',');
            _ints = new int[_values.Length];
            for (int i = 0; i < _values.Length; ++i)
            {
                _ints[i] = _values[i].ToInt();
            }
            // Each call allocates a fresh array, so earlier results are not overwritten.
            return _ints;
        }

        public static float[] ToFloats(this string data)
        {
            _values = data.Split(',');
            _floats = new float[_values.Length];
            for (int i = 0; i < _values.Length; ++i)
            {
                _floats[i] = _values[i].ToFloat();
            }
            return _floats;
        }
    }
}
