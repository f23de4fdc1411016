/*
 * Checks only the SQL text that SqlHelper and SqlCommands build; no database is used. SqlHelper
 * collects column and value pairs, then writes them as an INSERT, an UPDATE or a WHERE in the
 * chosen dialect. The expected strings show quoting, nulls, dates, bytes and bracketing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class SqlHelperTests
	{
		[Fact]
		public void BuildInsertQuotesTextAndWritesNullDateAndBytes()
		{
			SqlHelper h = new SqlHelper(SqlHelper.dbType.Firebird);
			// The expected text shows the trailing blank trimmed and the quote doubled.
			h.Add("name", "O'Brien ");
			h.Add("lot_count", 7);
			h.Add("note", (string)null);
			// An empty string stays '', while the null string above becomes null.
			h.Add("empty", "");
			h.Add("rep_time", new DateTime(2026, 12, 11, 10, 20, 0));
			// DateTime.MinValue is written as null.
			h.Add("gone", DateTime.MinValue);
			// Bytes become 0x followed by two hex digits each: 0A and FF.
			h.Add("raw", new byte[] { 0x0a, 0xff });
			// The expected INSERT keeps 7, so a repeated column keeps its first value.
			h.Add("lot_count", 8);	// a column is added once
			Assert.Equal("INSERT INTO t (name,lot_count,note,empty,rep_time,gone,raw) VALUES ('O''Brien',7,null,'','2026-12-11 10:20:00',null,0x0AFF)",
				h.BuildInsert("INSERT INTO t"));
		}

		[Fact]
		public void BuildUpdateAppliesDialectAndSuffix()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");	// numbers are written with a decimal point all the same
			SqlHelper h = new SqlHelper();	// SqlServer: key words and names with spaces are bracketed
			try
			{
				// The CR LF pair is written as char(13)+char(10) joined with +.
				h.Add("user", "a\r\nb");
				h.Add("my col", 1.5);
				// AddAmount adds to the column's value: 1.5 + 0.25 = 1.75.
				h.AddAmount("my col", 0.25);
				h.Add("amount", (object)12.5m);
				// true is written as 1.
				h.Add("ok", true);
			}
			finally { Thread.CurrentThread.CurrentCulture = culture; }
			Assert.Equal("UPDATE t SET [user]='a'+char(13)+char(10)+'b',[my col]=1.75,amount=12.5,ok=1 WHERE id=1", h.BuildUpdate("UPDATE t", "WHERE id=1"));

			h = new SqlHelper(SqlHelper.dbType.Oracle);
			h.Add("at", new DateTime(2026, 12, 11, 10, 20, 0));
			// Oracle dates go through to_date with an explicit format, and "at" stays unbracketed.
			Assert.Equal("UPDATE t SET at=to_date('2026-12-11 10:20:00','YYYY-MM-DD HH24:MI:SS')", h.BuildUpdate("UPDATE t"));
		}

		[Fact]
		public void BuildWhereHandlesListsNullAndCompare()
		{
			SqlHelper h = new SqlHelper(SqlHelper.dbType.Firebird);
			h.Clear(true);
			h.Add("id", new List<int> { 1, 2 });
			// Lists become in (...), with each text item quoted and its quote doubled.
			Assert.Equal(1, h.Add("code", new List<string> { "a", "b'c" }, true));	// the index the column stands at
			// The text "null" with false gives "is null" rather than a quoted value.
			h.Add("gone", "null", false);
			// SetCompare uses the index that Add returns to swap = for the given operator.
			h.SetCompare(h.Add("lot_count", 5), ">");
			h.SetCompare(h.Add("lot_count", 9), "<");	// in a where, a column may stand twice
			Assert.Equal("WHERE id in (1,2) and code in ('a','b''c') and gone is null and lot_count>5 and lot_count<9 ORDER BY id",
				h.BuildWhere("WHERE", "ORDER BY id"));
			h.Remove("gone");	// the compares after it move up with their columns
			Assert.Equal("id in (1,2) and code in ('a','b''c') and lot_count>5 and lot_count<9", h.BuildWhere());
		}

		[Fact]
		public void SqlCommandsBracketNamesButNotOwnedTables()
		{
			// Plain names are bracketed; names with an owner such as dbo.lot stay as written, but
			// the index name is still bracketed.
			Assert.Equal("CREATE INDEX [ix] ON [lot] (id, rep_time)", SqlCommands.CreateIndex("ix", "lot", "id, rep_time"));
			Assert.Equal("DROP INDEX dbo.lot.[ix]", SqlCommands.DropIndex("ix", "dbo.lot"));
			Assert.Equal("ALTER TABLE [lot] ADD [note] varchar(20)", SqlCommands.AddColumn("lot", "note", "varchar(20)"));
			Assert.Equal("ALTER TABLE dbo.lot ALTER COLUMN [note] varchar(40)", SqlCommands.AlterColumn("dbo.lot", "note", "varchar(40)"));
			Assert.Equal("SELECT MAX([id]) AS last FROM [lot]", SqlCommands.GetMaxID("lot", "id"));
			Assert.Equal("SET IDENTITY_INSERT [lot] ON", SqlCommands.SetIdentityInsert("lot", true));
			Assert.Equal("SET IDENTITY_INSERT dbo.lot OFF", SqlCommands.SetIdentityInsert("dbo.lot", false));
		}
	}
}
