// The .NET Standard 2.1 members these scripts use that net48 lacks (this build targets net48 so that the net48 tests under Mono can load it).
namespace System
{
    /// <summary>An index from the start or, with ^, from the end (what data[^1] compiles to).</summary>
    internal readonly struct Index
    {
        readonly int _value;

        public Index(int value, bool fromEnd = false) { _value = fromEnd ? ~value : value; }

        public int GetOffset(int length) => _value < 0 ? length - ~_value : _value;
    }
}

static class StringCompat
{
    /// <summary>string.Split(string, int) of .NET Standard 2.1.</summary>
    public static string[] Split(this string s, string separator, int count) => s.Split(new[] { separator }, count, System.StringSplitOptions.None);
}
