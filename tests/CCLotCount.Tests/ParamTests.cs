/*
 * Checks how SqlStmt binds parameters against the lot table. The constructor rebuilds that table
 * before each test with lot 1 (count 12) and lot 2 (count 5), so rows inserted by one test never
 * reach another.
 */
using System.Collections;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class ParamTests
	{
		public ParamTests()
		{
			Db.MakeLots();
		}

		[Fact]
		public void InsertBuiltThroughSqlStmtExtStoresItsValues()
		{
			SqlStmt s = Db.Stmt();
			SqlHelper h = new SqlHelper(SqlHelper.dbType.Firebird);
			// Adding with the helper records the column and value in h, which then writes the
			// INSERT text that s runs.
			s.Add(h, "id", 7);
			s.Add(h, "lot_count", 70);
			Assert.True(s.DoSQL(h.BuildInsert("INSERT INTO lot")), s.LastError);
			Assert.True(s.DoSQL("SELECT lot_count FROM lot WHERE id = 7"));
			Assert.Equal(70, s.ifetch("lot_count"));
			s.Conn.Close();
		}

		[Fact]
		public void SelectBindsEachKeyWhereverItStands()
		{
			SqlStmt s = Db.Stmt();
			s.Add("@id", 2);
			Assert.True(s.DoSQL("SELECT id, lot_count FROM lot WHERE id = @id"), s.LastError);
			Assert.Equal(5, s.ifetch("lot_count"));
			// id 2 matches a single row, so a second dbSkip finds none.
			Assert.False(s.dbSkip());

			// the text's order, not the list's; a key repeated, one a prefix of another, one with a type after |
			Assert.True(s.DoSQL("SELECT id FROM lot WHERE lot_count = @id2 + @id AND id = @Id", new ArrayList { "@id", 1, "@id2|int", 11 }), s.LastError);
			// Only lot 1 is found: @id2 got 11 and @id got 1, so lot_count = 11 + 1 = 12, and @Id,
			// bound to @id's 1, keeps that lot.
			Assert.Equal(1, s.ifetch("id"));
			Assert.False(s.dbSkip());
			s.Conn.Close();
		}
	}
}
