using System.IO;
using NorleRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CCLotCount.Tests
{
	// The PostgreSQL login and database that .ci/run makes (see README).
	static class Db
	{
		public const string Driver = "{PostgreSQL Unicode}";
		public const string Host = "localhost";
		public const string Database = "cclot_test";
		public const string User = "cclot";
		public const string EncodedPass = "Nk&^yzH";	// Secret7, as Proc.DecodeItEx reads it

		/// <summary>
		/// The default login is the one .ci/run makes. Pass another UID and PWD pair to connect as
		/// someone else.
		/// </summary>
		public static string ConnStr(string login = "UID=" + User + ";PWD=Secret7")
		{
			return string.Format("Driver={0};Server={1};Database={2};{3}", Driver, Host, Database, login);
		}

		public static SqlStmt Stmt()
		{
			SqlConn conn = new SqlConn();
			conn.ConnectionData = ConnStr();
			return new SqlStmt(conn);
		}

		public static void Exec(params string[] sql)
		{
			SqlStmt s = Stmt();
			// DoSQL can be false with no error, for a statement that gives no rows. Only a set
			// LastError fails the test.
			foreach (string q in sql) { Assert.True(s.DoSQL(q) || s.LastError == string.Empty, s.LastError); }
			s.Conn.Close();
		}

		// Table lot from the stand-in in stubs/, holding lot 1 (count 12) and lot 2 (count 5).
		public static void MakeLots()
		{
			// Dropping first lets every test start from the same two rows, whatever an earlier
			// test left.
			Exec("DROP TABLE IF EXISTS lot", File.ReadAllText("lot.sql"), "INSERT INTO lot VALUES (1, 12)", "INSERT INTO lot VALUES (2, 5)");
		}

		public static string LogText(MessLog m)
		{
			return File.ReadAllText(m.GetDtFileName());
		}
	}
}
