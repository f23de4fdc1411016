/*
 * Exercises the DataRow extension fetches and the myDataRow wrapper on one-row tables made by Row,
 * with a string "When", an int "n" and a double "d". DBNull values, unknown column names and text
 * that does not parse come back as the type's empty value rather than throwing. The date tests
 * show that dtfetch adapts the given format to the text it finds.
 */
using System;
using System.Data;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class DataRowTests
	{
		static DataRow Row(object when, object n, object d)
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("When", typeof(string));
			dt.Columns.Add("n", typeof(int));
			dt.Columns.Add("d", typeof(double));
			// Rows.Add returns the new row, which stays in dt, so lookups by column name still
			// work on it.
			return dt.Rows.Add(when, n, d);
		}

		[Fact]
		public void ExtensionFetchesTreatNullAndMissingAsEmpty()
		{
			DataRow dr = Row(DBNull.Value, 42, DBNull.Value);
			Assert.Equal(42, dr.ifetch("n"));
			Assert.Equal("42", dr.fetch("n"));
			Assert.Equal(string.Empty, dr.fetch("When"));
			Assert.Equal(0, dr.dfetch("d"));
			// "nosuch" is no column here, and the fetch still gives 0 instead of throwing.
			Assert.Equal(0, dr.ifetch("nosuch"));
			Assert.Equal(DateTime.MinValue, dr.dtfetch("When"));
			int i;
			Assert.True(dr.ifetch("n", out i));
			Assert.Equal(42, i);
			// "d" holds DBNull, so the out form reports false.
			Assert.False(dr.ifetch("d", out i));
		}

		[Fact]
		public void MyDataRowDtfetchFitsTheFormatToTheText()
		{
			DateTime dt;
			// Read with dd/MM, "11/12/2026" is 11 December, as each expected value shows.
			myDataRow r = new myDataRow(Row("11/12/2026 22:20", 1, 2.5));
			Assert.True(r.dtfetch("when", "dd/MM/yyyy H:mm:ss", out dt));	// no seconds in the text
			Assert.Equal(new DateTime(2026, 12, 11, 22, 20, 0), dt);

			r = new myDataRow(Row("11/12/2026 10:20:30 PM", 1, 2.5));
			Assert.True(r.dtfetch("when", "dd/MM/yyyy H:mm:ss", out dt));	// AM/PM in the text
			Assert.Equal(new DateTime(2026, 12, 11, 22, 20, 30), dt);
			Assert.True(r.dtfetch("when", "dd/MM/yyyy HH:mm:ss", out dt));	// two-letter hour
			Assert.Equal(new DateTime(2026, 12, 11, 22, 20, 30), dt);

			r = new myDataRow(Row("11/12/2026 22:20:30", 1, 2.5));
			// Without AM/PM in the text, hour 22 stays 22 even though the format asks for a
			// 12-hour clock.
			Assert.True(r.dtfetch("when", "dd/MM/yyyy h:mm tt", out dt));	// seconds but no AM/PM
			Assert.Equal(new DateTime(2026, 12, 11, 22, 20, 30), dt);
			Assert.True(r.dtfetch("when", "dd/MM/yyyy hh:mm tt", out dt));	// two-letter hour
			Assert.Equal(new DateTime(2026, 12, 11, 22, 20, 30), dt);

			r = new myDataRow(Row("not a date", 1, 2.5));
			Assert.False(r.dtfetch("when", "dd/MM/yyyy HH:mm", out dt));
			// A failed parse still sets the out value, to DateTime.MinValue.
			Assert.Equal(DateTime.MinValue, dt);
		}

		[Fact]
		public void MyDataRowFetchesByNameAndColumn()
		{
			myDataRow r = new myDataRow(Row("x ", 7, 2.5));
			// The stored "x " comes back as "x", so text fetches trim trailing blanks.
			Assert.Equal("x", r.fetch(0));
			Assert.Equal(7, r.ifetch(1));
			// Only columns 0 to 2 exist; column 3 gives an empty string.
			Assert.Equal(string.Empty, r.fetch(3));
			// "D" finds column "d", so name lookup ignores case.
			Assert.Equal(2, r.drFieldToColumn("D"));
			double d;
			Assert.True(r.dfetch("d", out d));
			Assert.Equal(2.5, d);
			Assert.False(r.dfetch("n", out d));	// only a double counts
			// Every character of the second argument is removed: dropping '-' and 'b' from "a-b-c"
			// leaves "ac".
			Assert.Equal("ac", myDataRow.RemoveChars("a-b-c", "-b"));
		}
	}
}
