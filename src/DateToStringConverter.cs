using System;
using System.Windows;
using System.Windows.Data;
using System.Threading;

namespace PhotoBeamer
{
    public class DateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Input is a date-string "2014-02-25".
        /// 
        /// Output is a string with the year-month format of the current UI culture.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strValueToConvert = (string)value;
            // This value is returned when parsing fails, for example on input shorter than seven
            // characters or a month of 13.
            string strDateTime = "unknown";
            // Each catch covers one failure: a Substring or DateTime argument out of range,
            // non-digit text, or overflow.
            try
            {
                // 5-6: month, 0-3: year
                // only month and year are used
                string strMonth = strValueToConvert.Substring(5, 2);
                string strYear = strValueToConvert.Substring(0, 4);

                Int32 iYear = Int32.Parse(strYear);
                Int32 iMonth = Int32.Parse(strMonth);

                // The day is fixed at 1, so only year and month are checked. "2014-02-25" becomes
                // 1 February 2014.
                DateTime dtDateTime = new DateTime(iYear, iMonth, 1);
                // Formats with the thread's UI culture year-month pattern rather than the culture
                // argument.
                strDateTime = dtDateTime.ToString("Y", Thread.CurrentThread.CurrentUICulture);
            }
            catch (ArgumentOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (OverflowException) { }

            return strDateTime;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
