/*
 * Formats DateTime values for save info with one fixed pattern, month/day/two-digit year and
 * 24-hour time, under the invariant culture. GetFormat hands itself out only when asked for
 * ICustomFormatter. The custom Format ignores the format string and returns an empty string for
 * any argument that is not a DateTime.
 */
using System;
using System.Globalization;

namespace Elnevel.Saving
{
	public class SaveInfoDateTimeFormat : IFormatProvider, ICustomFormatter
	{
		private CultureInfo dateTimeCulture = CultureInfo.InvariantCulture;
		/// <summary>
		/// H is unpadded 24-hour time while minutes and seconds keep two digits, so nine in the
		/// morning prints as "9:05:00" and nine at night as "21:05:00".
		/// </summary>
		private const string dateTimeFormat = "MM/dd/yy H:mm:ss";

		public string DateTimeFormat
        {
            get
            {
				return dateTimeFormat;
			}
        }
		
		public CultureInfo Culture
        {
			get
			{
				return dateTimeCulture;
			}
        }
		
		public object GetFormat(Type formatType)
		{
			if (formatType == typeof(ICustomFormatter))
				return this;

			return null;
		}

		public string Format(DateTime dateTime)
		{
			return dateTime.ToString(dateTimeFormat, dateTimeCulture);
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			if (arg is DateTime timeArg)
				return timeArg.ToString(dateTimeFormat, dateTimeCulture);

			return string.Empty;
		}
	}
}
