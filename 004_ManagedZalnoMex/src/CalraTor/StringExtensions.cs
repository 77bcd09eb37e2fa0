/*
 * Parses text into numbers, returning 0 whenever parsing fails, and splits comma-separated text
 * into int or float arrays element by element. The float parsers fix the en-US culture so a '.' is
 * always the decimal point; results and split arrays pass through shared static fields before
 * being returned.
 */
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
            // Values outside 0..1, e.g. 1.5 or -0.2, return 0 just like unparseable text.
            var ci = new CultureInfo("en-us");
            if (float.TryParse(data, NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent | NumberStyles.AllowDecimalPoint, ci, out _resultF) && _resultF >= 0 && _resultF <= 1)
                return _resultF;

            return 0;
        }

        public static float ToFloat(this string data)
        {
            var ci = new CultureInfo("en-us");
            if (float.TryParse(data, NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent | NumberStyles.AllowDecimalPoint, ci, out _resultF))
                return _resultF;

            return 0;
        }

        public static int ToInt(this string data)
        {
            // Uses the current culture, unlike the float parsers.
            if (int.TryParse(data, out _resultI))
                return _resultI;

            return 0;
        }

        public static int[] ToInts(this string data)
        {
            // Empty entries parse as 0, so "1,,3" gives {1,0,3}; a null string throws.
            _values = data.Split(',');
            _ints = new int[_values.Length];
            for (var i = 0; i < _values.Length; ++i)
                _ints[i] = _values[i].ToInt();

            return _ints;
        }

        public static float[] ToFloats(this string data)
        {
            _values = data.Split(',');
            _floats = new float[_values.Length];
            for (var i = 0; i < _values.Length; ++i)
                _floats[i] = _values[i].ToFloat();

            return _floats;
        }
    }
}
