/*
 * Shortens a string for display by keeping its tail and marking the cut with a leading ellipsis. A
 * null or non-string value becomes empty.
 */
using System;

namespace RenraTo.Converters
{
    using System.Globalization;
    using System.Windows.Data;

    public class TruncateStringConverter : IValueConverter
    {
        private readonly int _maxLen;
        public TruncateStringConverter(int maxLen) { _maxLen = maxLen; }
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var s = value as string ?? "";
            // The result is never longer than _maxLen characters: with _maxLen 5, "abcdefgh"
            // becomes "…" plus the last 4 characters, "…efgh".
            return s.Length <= _maxLen ? s : "…" + s[^(_maxLen - 1)..];
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c)
            => Binding.DoNothing;
    }
}
