/*
 * Value converter for bindings that turns a date, or a string holding one, into local time on the
 * way to the view and into UTC on the way back. Either direction returns a DateTime or a formatted
 * string, depending on the target type.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DentalShareDownload
{
    /// <summary>
    /// Converts date values to local time, optionally formatted as string.
    /// </summary>
    public class DateTimeUtc2LocalValueConverter : IValueConverter
    {
        public DateTimeUtc2LocalValueConverter()
        {
        }

        public DateTimeUtc2LocalValueConverter(string dateFormat)
        {
            DateFormat = dateFormat;
        }
        
        public string DateFormat { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            DateTime dateTime;

            if (value is string)
            {
                // Unparsable strings yield null rather than throwing.
                if (!DateTime.TryParse((string)value, out dateTime))
                {
                    return null;
                }

                // Parsing uses the current culture. The UTC-then-local round trip treats a parsed
                // time without a zone as already local, so it keeps its clock time.
                dateTime = dateTime.ToUniversalTime().ToLocalTime();
            }
            else if (value is DateTime || value is DateTime?)
            {
                dateTime = (DateTime)value;
                // A Utc value is shifted: 12:00 UTC becomes 14:00 on a UTC+2 machine. Local or
                // Unspecified values keep their clock time.
                dateTime = dateTime.ToUniversalTime().ToLocalTime();
            }
            else
            {
                return null;
            }

            // The binding's string parameter wins, then DateFormat, then the default ToString.
            // Formatting uses the thread's current culture, not the culture argument.
            if (targetType == typeof(string))
            {
                // prefer passed parameter as target string conversion
                if (parameter != null && parameter is string)
                {
                    return dateTime.ToString(parameter as string);
                }

                if(DateFormat != null)
                {
                    return dateTime.ToString(DateFormat);
                }
                return dateTime.ToString();
            }
            else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
            {
                return dateTime;
            }
            else
            {
                // Any other target type, including object, yields null.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime dateTime;
            
            if (value == null) return null;
            
            if (value is string)
            {
                if (!DateTime.TryParse((string)value, out dateTime))
                {
                    return null;
                }

                dateTime = dateTime.ToUniversalTime();
            }
            else if (value is DateTime || value is DateTime?)
            {
                // Inverse of Convert: a Local or Unspecified value of 14:00 on a UTC+2 machine
                // becomes 12:00 UTC.
                dateTime = ((DateTime)value).ToUniversalTime();
            }
            else
            {
                return null;
            }

            if (targetType == typeof(string))
            {
                // prefer passed parameter as target string conversion
                if (parameter != null && parameter is string)
                {
                    return dateTime.ToString(parameter as string);
                }
                
                if(DateFormat != null)
                {
                    return dateTime.ToString(DateFormat);
                }
                return dateTime.ToString();
            }
            else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
            {
                return dateTime;
            }
            else
            {
                return null;
            }
        }
    }
}
