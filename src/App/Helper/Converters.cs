/*
 * Two WPF binding converters: one turns a protocol name into a display label, and the other
 * inverts a boolean in both binding directions.
 */
#region Using Directives

using System;
using System.Windows.Data;

#endregion Using Directives

#region Converters
namespace TalveTro.App.Helper
{
    public sealed class NameToDisplayNameConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Null or any non-string value gives an empty string. Strings other than udp or tcp come
        /// back unchanged as their own text.
        /// </summary>
        public Object Convert(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            var displayName = string.Empty;
            if (value is string txt)
            {
                displayName = value.ToString();
                // The match ignores case, so "UDP" and "udp" both become "OpenVPN - UDP".
                switch (txt.ToLower())
                {
                    case "udp":
                        displayName = "OpenVPN - UDP";
                        break;

                    case "tcp":
                        displayName = "OpenVPN - TCP";
                        break;

                    default:
                        break;
                }
            }
            return displayName;
        }

        public Object ConvertBack(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is returned as it is, so a display label is not mapped back to its
            // protocol name.
            return value;
        }

        #endregion IValueConverter Members
    }

    public sealed class NegateBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Null or any non-boolean value leaves result false, so the converter returns true for it.
        /// </summary>
        public Object Convert(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            bool result = false;
            if (value is bool boolean)
                result = boolean;
            else if (value is bool?)
            {
                var nullable = (bool?)value;
                result = nullable ?? false;
            }

            return !result;
        }

        public Object ConvertBack(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-boolean value converts back to false rather than failing.
            if (value is bool)
                return !(bool)value;
            return false;
        }

        #endregion IValueConverter Members
    }
}
#endregion Converters
