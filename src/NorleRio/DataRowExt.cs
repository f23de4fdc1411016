/*
 * Reads values out of a DataRow without throwing for absent columns: every typed fetch goes
 * through ofetch, which yields null when the column is missing or the cell holds DBNull, and
 * passes that on to a myConvert converter. The extension class works on any row. myDataRow wraps a
 * row that can be swapped through its DataRow property, adds lookups by column index and try-style
 * overloads that report success as a bool, and can parse a date after fitting the format string to
 * the text. It also caches lowercase column names on first lookup.
 */
namespace NorleRio
{
using System;
using System.Data;

	public static class DataRowExt   // extension class
		{
		public static bool ColumnExists(this DataRow dr, string field)
      {
      // When the row has no Table the answer is false instead of an exception.
      bool have = false;
      if (dr.Table != null)
        have = dr.Table.Columns.Contains(field);
      return have;
      }

		/// <summary>
		/// A missing column and a DBNull cell both come back as null, so callers cannot tell them
		/// apart.
		/// </summary>
		public static object ofetch(this DataRow dr, string field)
			{
			object res = null;
			if (ColumnExists(dr, field))
				if (!(dr[field] is DBNull))
					res = dr[field];
			return res;
			}

	/// <summary>
	/// fetch and sfetch do the same work; trailing blanks are trimmed, so a padded "abc   " comes
	/// back as "abc".
	/// </summary>
	public static string fetch(this DataRow dr, string field) { object val = ofetch(dr, field); return myConvert.ToString(val).TrimEnd(); }
	public static string sfetch(this DataRow dr, string field) { object val = ofetch(dr, field); return myConvert.ToString(val).TrimEnd(); }
	public static bool bfetch(this DataRow dr, string field) { return myConvert.ToBoolean(ofetch(dr, field)); }
	public static double dfetch(this DataRow dr, string field) { return myConvert.ToDouble(ofetch(dr, field)); }
	public static int ifetch(this DataRow dr, string field) { return myConvert.ToInt32(ofetch(dr, field)); }
	/// <summary>
	/// Returns false with i = 0 when the column is missing, the cell is DBNull, or Convert.ToInt32
	/// throws, for example on "abc" or a value beyond Int32 range.
	/// </summary>
	public static bool ifetch(this DataRow dr, string dn, out int i) {
		i = 0;
		bool r = false;
		try {
			object d = ofetch(dr, dn);
			if (d != null) {
				i = Convert.ToInt32(d);
				r=true;
			}
		} catch {
			r = false;
		}
		return r;
	}
	public static Int64 lfetch(this DataRow dr, string field) { return myConvert.ToInt64(ofetch(dr, field)); }
	public static DateTime dtfetch(this DataRow dr, string field) { return myConvert.ToDateTime(ofetch(dr, field)); }

	} // end class DataRowExt


  // NOT an extension version..
	public class myDataRow
  		{
  		/// <summary>
  		/// Can be null until set; each lookup below checks it first.
  		/// </summary>
  		private DataRow dr;
  		
    	public myDataRow() {;}
    	public myDataRow(DataRow pdr) { dr = pdr; }
    	
   		public DataRow DataRow { get { return dr; } set { dr = value; } }
    	
		public bool ColumnExists(string field)
      		{
      		bool have = false;
      		if (dr != null && dr.Table != null)
        		have = dr.Table.Columns.Contains(field);
      		return have;
      		}

		/// <summary>
		/// Checks only the index against the column count: with 3 columns, 0 to 2 give true, while
		/// 3 and -1 give false.
		/// </summary>
		public bool ColumnExists(int col)
      		{
      		bool have = false;
      		if (col >= 0 && dr != null && dr.Table != null)
        		have = dr.Table.Columns.Count > col;
      		return have;
      		}

		public object ofetch(string field)
			{
			object res = null;
			if (ColumnExists(field))
				if (!(dr[field] is DBNull))
					res = dr[field];
			return res;
			}

		public object ofetch(int dc)
			{
			object res = null;
			if (ColumnExists(dc))
				if (!(dr[dc] is DBNull))
					res = dr[dc];
			return res;
			}


		public string fetch(int dc) { object val = ofetch(dc); return myConvert.ToString(val).TrimEnd(); }
		public string fetch(string dn) { object val = ofetch(dn); return myConvert.ToString(val).TrimEnd(); }
		public string sfetch(string dn) { return fetch(dn); }
		public bool bfetch(string dn) { return myConvert.ToBoolean(ofetch(dn)); }
		public double dfetch(string dn) { return myConvert.ToDouble(ofetch(dn)); }
		/// <summary>
		/// Succeeds only when the stored value is already a Double; a decimal, float or text cell
		/// gives false with d = 0, as no conversion is tried.
		/// </summary>
		public bool dfetch(string dn, out double d) {
			d = 0;
			bool r = false;
			try {
				object dt = ofetch(dn);
				if (dt != null && dt is Double) {
					d = (Double)dt;
					r=true;
				}
			} catch {
				r = false;
			}
			return r;
		}
		public int ifetch(int dc) { return myConvert.ToInt32(ofetch(dc)); }
		public int ifetch(string dn) { return myConvert.ToInt32(ofetch(dn)); }
		public bool ifetch(string dn, out int i) {
			i = 0;
			bool r = false;
			try {
				object d = ofetch(dn);
				if (d != null) {
					i = Convert.ToInt32(d);
					r=true;
				}
			} catch {
				r = false;
			}
			return r;
		}
		/// <summary>
		/// Strips every occurrence of each character in chars, e.g. RemoveChars("a-b/c", "-/")
		/// gives "abc".
		/// </summary>
		public static string RemoveChars(string s, string chars) {
			string r = s;
			for (int i=0; i<chars.Length; i++) {
				r = r.Replace(chars.Substring(i,1), string.Empty);
			}
			return r;
		}
		/// <summary>
		/// For a one-character ch this is the number of occurrences: CountChars(":", "10:30:00") is
		/// 8 - 6 = 2.
		/// </summary>
		public static int CountChars(string ch, string s)
		{
		return s.Length - s.Replace(ch, string.Empty).Length;
		}
		/// <summary>
		/// Fits the format to the text before parsing: drops or adds the "tt" AM/PM part, switching
		/// hour specifiers between h and H, then removes or adds a seconds part so both have the
		/// same number of colons. If anything throws, the format as changed so far is returned.
		/// </summary>
		private string FormatCheck(string s, string pfmt) {
			string fmt = pfmt;
			try {
				bool isAMPM = s.Contains("AM") || s.Contains("PM");
				if (fmt.Contains("tt")) {
					if (!isAMPM) {
 					  string remStr = " tt";
 					  if (!fmt.Contains(remStr))
 					    remStr = "tt";
						// E.g. "dd/MM/yyyy hh:mm tt" with text "05/03/2020 14:30" becomes
						// "dd/MM/yyyy HH:mm".
						fmt = fmt.Replace(remStr, string.Empty).Replace("hh:", "HH:").Replace("h:", "H:");
					}
				} else if (isAMPM) {
					fmt += " tt";
					fmt = fmt.Replace("HH:", "hh:").Replace("H:", "h:");
				}
				int dotCnt = CountChars(":", fmt);
				int dotCnt2 = CountChars(":", s);
				if (dotCnt != dotCnt2) {
          // Seconds go in before the last blank, unless the last colon follows it: "HH:mm tt"
          // becomes "HH:mm:s tt", while "dd/MM/yyyy HH:mm" becomes "dd/MM/yyyy HH:mm:s".
          int lastDot = fmt.LastIndexOf(":");
          int firstBlank = fmt.LastIndexOf(" ");    // after the last dot..
					if (lastDot > firstBlank)
					  firstBlank = fmt.Length;
					if (dotCnt > dotCnt2) {
					  // E.g. "HH:mm:ss" with text "14:30" becomes "HH:mm"; Replace removes every
					  // match.
					  string remStr = ":ss";
					  if (!fmt.Contains(remStr))
					    remStr = ":s";
						fmt = fmt.Replace(remStr, string.Empty);
 					} else {
      				fmt = fmt.Substring(0, firstBlank) + ":s" + fmt.Substring(firstBlank);
					}
				}
			}
			catch {}
			return fmt;
		}
		public DateTime dtfetch(string dn) { return myConvert.ToDateTime(ofetch(dn)); }
		/// <summary>
		/// Any failure, including an empty cell, returns false with dt left at DateTime.MinValue.
		/// </summary>
		public bool dtfetch(string dn, string fmt, out DateTime dt)
		{
	    	dt = DateTime.MinValue;
			bool r = false;
			try {
				string s = sfetch(dn);
				fmt = FormatCheck(s, fmt);
				dt = myConvert.StrToDate(s, fmt.TrimEnd());
				r=true;
			} catch {
				r = false;
			}
			return r;
		}
		/// <summary>
		/// Filled once; setting DataRow later leaves the list as it was.
		/// </summary>
		private System.Collections.Generic.List<string> fdrFields = new System.Collections.Generic.List<string>();

		void drGetFieldList()
		{
		try
			{
			// Fills only while empty, so a table with no columns is read again on each call.
			if (fdrFields.Count < 1 && dr != null)
				{
				DataTable dt = dr.Table;
				if (dt != null)
					foreach (DataColumn dc in dt.Columns)
						fdrFields.Add(dc.ColumnName.ToLower());
				}
			}
		catch{}
		}
		
	/// <summary>
	/// Matching ignores case; an unknown name gives -1.
	/// </summary>
	public int drFieldToColumn(string field)
		{
		drGetFieldList();
		return fdrFields.IndexOf(field.ToLower());
		}
	
	public bool drColumn(int c)
		{
		drGetFieldList();
		return c >= 0 && c < fdrFields.Count;
		}
		
	} // end myDataRow
}
