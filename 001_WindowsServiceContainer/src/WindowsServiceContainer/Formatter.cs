/*
 * Formats TimeSpan values under the "c" or "cN" specifier as d.hh:mm:ss, or as hh:mm:ss below one
 * day, with "-" for spans of N or more days. Other formats defer to the value's own IFormattable
 * implementation.
 */
using System;

namespace SharedExtensions
{
    public class TimeSpanFormatter : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type service)
        {
            return (service == typeof(ICustomFormatter)) ? this : null;
        }
        
        public string Format(string format, object arg, IFormatProvider provider)
        {
            if (format == null)
                return string.Format("{0}", arg);

            if (!format.StartsWith("c") || !(arg is TimeSpan))
                return ((IFormattable)arg).ToString(format, provider);

            // Plain "c" uses int.MaxValue, which no TimeSpan reaches, so "-" is never shown. "c5"
            // shows "-" for 5 or more days.
            int TotalDays = (format.Length == 1) ? int.MaxValue : int.Parse(format.TrimStart('c'));
            
            if (Math.Abs(((TimeSpan)arg).TotalDays) >= TotalDays)
                return "-";
 
            return (Math.Abs(((TimeSpan)arg).TotalDays) >= 1) ? string.Format(@"{0:d\.hh\:mm\:ss}", arg) : string.Format(@"{0:hh\:mm\:ss}", arg);
        }
    }
}
