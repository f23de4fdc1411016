using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace NorleRio
{
	/// <summary>
	/// Converts what a reader or a DataRow gives (null and DBNull included) without throwing:
	/// what cannot be converted comes back as the type's empty value.
	/// </summary>
	public static class myConvert
	{
		/// <summary>
		/// Null, DBNull and any failed conversion give default(T): 0, false or DateTime.MinValue.
		/// </summary>
		private static T Conv<T>(object o, Func<object, T> f)
		{
			T retv = default(T);
			try { if (o != null && !(o is DBNull)) { retv = f(o); } }
			catch { }
			return retv;
		}

		public static string ToString(object o) { return Conv(o, Convert.ToString) ?? string.Empty; }
		public static bool ToBoolean(object o)
		{
			bool b;
			// Strings other than true or false are read as numbers: "1" is true, while "0" and
			// "yes" are false.
			if (o is string && !bool.TryParse((string)o, out b)) { return ToInt32(o) != 0; }
			return Conv(o, Convert.ToBoolean);
		}
		public static double ToDouble(object o) { return Conv(o, Convert.ToDouble); }
		public static decimal ToDecimal(object o) { return Conv(o, Convert.ToDecimal); }
		public static int ToInt32(object o) { return Conv(o, Convert.ToInt32); }
		public static int ToInt(string s) { return ToInt32(s); }
		public static Int64 ToInt64(object o) { return Conv(o, Convert.ToInt64); }
		public static DateTime ToDateTime(object o) { return Conv(o, Convert.ToDateTime); }
		/// <summary>
		/// Anything but a byte array gives null.
		/// </summary>
		public static byte[] ToByteArray(object o) { return o as byte[]; }

		/// <summary>
		/// Parses s in the exact format fmt; throws when it does not match.
		/// </summary>
		public static DateTime StrToDate(string s, string fmt)
		{
			return DateTime.ParseExact(s, fmt, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Hex of the bytes, two digits a byte (as SQL writes after 0x).
		/// </summary>
		public static string ByteArrayToString(byte[] bt)
		{
			// Bytes 0x0A and 0xFF give "0AFF".
			return BitConverter.ToString(bt).Replace("-", string.Empty);
		}

		/// <summary>
		/// One array a row, each column's value as text.
		/// </summary>
		public static string[][] DataTableToStringArray(DataTable dt)
		{
			List<string[]> rows = new List<string[]>();
			foreach (DataRow dr in dt.Rows)
			{ rows.Add(Array.ConvertAll(dr.ItemArray, new Converter<object, string>(ToString))); }
			return rows.ToArray();
		}
	}
}
