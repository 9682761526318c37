/*
 * Maps an item count to visibility: a positive int shows the element, anything else, including
 * null or a non-int value, collapses it. The invert flag swaps these two outcomes.
 */
using System;

namespace RenraTo.Converters
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    public class CountToVisibilityConverter : IValueConverter
        {
            private readonly bool _invert;
            public CountToVisibilityConverter(bool invert = false) { _invert = invert; }
            public object Convert(object value, Type t, object p, CultureInfo c)
            {
                bool has = value is int i && i > 0;
                return (_invert ? !has : has) ? Visibility.Visible : Visibility.Collapsed;
            }
            public object ConvertBack(object v, Type t, object p, CultureInfo c)
                => Binding.DoNothing;
        }
}
