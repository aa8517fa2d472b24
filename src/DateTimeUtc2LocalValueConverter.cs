/*
 * Converts DateTime values to local time for display in data binding, and converts edited values
 * back to UTC. Both directions accept a DateTime or a parsable string and return null for anything
 * else. When the target is a string, the result is formatted with the binding parameter first,
 * then DateFormat, then the default format.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DentalShareDownload;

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
    if (value == null) { return null; }
    DateTime dt;

    if (value is string sText)
    {
      if (!DateTime.TryParse(sText, out dt)) { return null; }
      // The UTC round trip always yields a Local-kind value. Unspecified input is read as local
      // and keeps its clock time, while a Utc value is shifted to local.
      dt = dt.ToUniversalTime();
      dt = dt.ToLocalTime();
    }
    else if (value is DateTime || value is DateTime?)
    {
      dt = (DateTime) value;
      dt = dt.ToUniversalTime();
      dt = dt.ToLocalTime();
    }
    else { return null; }

    // Only string, DateTime and DateTime? targets get a value; any other target gets null.
    if (targetType == typeof(string))
    {
      if ((parameter != null) && parameter is string pText) { return dt.ToString(pText); }
      if (DateFormat != null) { return dt.ToString(DateFormat); }
      return dt.ToString();
    }
    else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?)) { return dt; }
    else { return null; }
  }

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
  {
    if (value == null) { return null; }

    DateTime dt;
    if (value is string sText)
    {
      if (!DateTime.TryParse(sText, out dt)) { return null; }
      // Text without a zone parses as Unspecified, which ToUniversalTime takes as local time.
      dt = dt.ToUniversalTime();
    }
    else if (value is DateTime || value is DateTime?)
    { dt = ((DateTime) value).ToUniversalTime(); }
    else { return null; }

    if (targetType == typeof(string))
    {
      if ((parameter != null) && parameter is string pText) { return dt.ToString(pText); }
      if (DateFormat != null) { return dt.ToString(DateFormat); }
      return dt.ToString();
    }
    else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?)) { return dt; }
    else { return null; }
  }
}
