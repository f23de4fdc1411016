/*
 * Runs SqlStmt against the fetchme table, which the constructor drops and fills again for each
 * test. Row 1 fills every column and row 2 only id, so each typed fetch is checked on a value and
 * on a null. After DoSQL the first row is current; dbSkip moves on and returns false after the
 * last row. DoSQL also returns false when a query finds no rows.
 */
using System;
using System.Data;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class SqlStmtTests
	{
		public SqlStmtTests()
		{
			// Row 1's raw is bytea hex for the bytes 0A FF, and ids is comma-separated text for
			// lifetch.
			Db.Exec("DROP TABLE IF EXISTS fetchme",
				"CREATE TABLE fetchme (id int, code char(6), amount numeric(8,2), ratio float8, seen timestamp, big bigint, ok boolean, raw bytea, ids varchar(20))",
				"INSERT INTO fetchme VALUES (1, 'ab', 12.50, 0.25, '2026-12-11 10:20:30', 9000000000, true, '\\x0aff', '3,5,8')",
				"INSERT INTO fetchme (id) VALUES (2)");
		}

		[Fact]
		public void DoSQLAndDbSkipGiveTypedFetches()
		{
			SqlStmt s = Db.Stmt();
			Assert.True(s.DoSQL("SELECT * FROM fetchme ORDER BY id"));
			Assert.Equal(1, s.ifetch("id"));
			// code is char(6), so 'ab' is stored padded, and the expected "ab" shows fetch
			// trimming it.
			Assert.Equal("ab", s.fetch("code"));
			Assert.Equal(12.50m, s.cfetch("amount"));
			Assert.Equal(0.25, s.dfetch("ratio"));
			Assert.Equal(new DateTime(2026, 12, 11, 10, 20, 30), s.dtfetch("seen"));
			Assert.Equal(9000000000L, s.lfetch("big"));
			Assert.True(s.bfetch("ok"));
			Assert.Equal(new byte[] { 0x0a, 0xff }, s.btfetch("raw"));
			// "3,5,8" is split at the commas into the ints 3, 5 and 8.
			Assert.Equal(new[] { 3, 5, 8 }, s.lifetch("ids"));
			Assert.Equal(0, s.ifetch("nosuchfield"));
			Assert.False(s.IsNull("code"));

			Assert.True(s.dbSkip());
			Assert.Equal(2, s.ifetch("id"));
			Assert.True(s.IsNull("code"));
			Assert.Equal(string.Empty, s.fetch("code"));
			Assert.Equal(0, s.dfetch("ratio"));
			Assert.True(s.nullDate("seen"));
			Assert.Empty(s.lifetch("ids"));
			// The second argument is used when the column is null: "4,6" gives 4 and 6.
			Assert.Equal(new[] { 4, 6 }, s.lifetch("ids", "4,6"));

			Assert.False(s.dbSkip());
			Assert.False(s.hasData());
			s.Conn.Close();
		}

		[Fact]
		public void DoSQLdtLoadsTheRows()
		{
			SqlStmt s = Db.Stmt();
			DataTable dt = s.DoSQLdt("SELECT id, code FROM fetchme ORDER BY id");
			Assert.Equal(2, dt.Rows.Count);
			Assert.Equal("ab", dt.Rows[0].fetch("code"));
			// An empty result gives a table with no rows rather than null.
			Assert.Equal(0, s.DoSQLdt("SELECT id FROM fetchme WHERE id < 0").Rows.Count);
			s.Conn.Close();
		}

		[Fact]
		public void TransactionIsSeenByOthersOnlyAfterItEnds()
		{
			SqlConn conn = new SqlConn();
			conn.ConnectionData = Db.ConnStr();
			Assert.True(conn.dbConnect());
			SqlStmt s = new SqlStmt(conn);
			// other has its own connection, so it sees only what conn has committed.
			SqlStmt other = Db.Stmt();
			conn.StartTransaction();
			Assert.True(conn.InTransaction());
			Assert.True(s.DoSQL("INSERT INTO fetchme (id) VALUES (3)"));
			// False here means no row was found: until the commit, other cannot see id 3.
			Assert.False(other.DoSQL("SELECT id FROM fetchme WHERE id = 3"));
			Assert.True(conn.EndTransaction());
			Assert.False(conn.InTransaction());
			Assert.True(other.DoSQL("SELECT id FROM fetchme WHERE id = 3"));

			// The deferred unique key lets both inserts of 1 pass, and the duplicate fails only at
			// commit.
			Db.Exec("DROP TABLE IF EXISTS onlyonce", "CREATE TABLE onlyonce (id int UNIQUE DEFERRABLE INITIALLY DEFERRED)");
			conn.StartTransaction();
			s.DoSQL("INSERT INTO onlyonce VALUES (1)");
			s.DoSQL("INSERT INTO onlyonce VALUES (1)");
			Assert.False(conn.EndTransaction());	// the commit fails on the key
			Assert.Contains("onlyonce", conn.LastError);
			Assert.False(conn.InTransaction());
			// The failed commit also drops the first insert of 1, so other finds nothing.
			Assert.False(other.DoSQL("SELECT id FROM onlyonce WHERE id = 1"));
			Assert.True(s.DoSQL("INSERT INTO onlyonce VALUES (2)"));	// back to committing each statement
			Assert.True(other.DoSQL("SELECT id FROM onlyonce WHERE id = 2"));
			conn.Close();
			other.Conn.Close();
		}

		[Fact]
		public void FailedStatementSetsLastErrorAndLogsIt()
		{
			MessLog m = new MessLog(@"log\sqlerror.log");
			myFile.Delete(m.GetDtFileName());
			SqlStmt s = Db.Stmt();
			// With Mess set, a failed statement is written to that log along with its SQL.
			s.Mess = m;
			Assert.False(s.DoSQL("SELECT nosuchcol FROM fetchme"));
			Assert.Contains("nosuchcol", s.LastError);
			Assert.Contains("SQL Error - SELECT nosuchcol FROM fetchme", Db.LogText(m));
			Assert.True(s.DoSQL("SELECT id FROM fetchme"));
			// A successful statement clears the previous error.
			Assert.Equal(string.Empty, s.LastError);
			s.Conn.Close();
		}
	}
}
