/*
 * Runs Proc end to end against the test database, with its settings written to the registry under
 * Key. The tests expect Execute to log its start, create lotaccum with the lotdate index and log
 * connection errors. They also expect AccumCounts to store each lot's count at the minute. Each
 * test starts without lotaccum, with a fresh lot table and with no log file for the day.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class ProcTests
	{
		const string Key = @"HKEY_LOCAL_MACHINE\Software\Modern Access Systems\Ease";
		readonly MessLog mess = new MessLog(@"log\proctest.log");

		static ProcTests()
		{
			// Mono reads it when the process first touches the registry: the settings stay out of /etc/mono/registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "cclot-registry-" + Guid.NewGuid().ToString("N")));
		}

		public ProcTests()
		{
			Db.Exec("DROP TABLE IF EXISTS lotaccum");
			Db.MakeLots();
			myFile.Delete(mess.GetDtFileName());
		}

		/// <summary>
		/// Pass is stored exactly as given, so Db.EncodedPass lets the login work and "wrong" makes
		/// it fail.
		/// </summary>
		static void Settings(string pass)
		{
			Registry.SetValue(Key, "Host", Db.Host);
			Registry.SetValue(Key, "Database", Db.Database);
			Registry.SetValue(Key, "User", Db.User);
			Registry.SetValue(Key, "Pass", pass);
			Registry.SetValue(Key, "ODBCDriver", Db.Driver);
		}

		static bool LotaccumExists()
		{
			SqlStmt s = Db.Stmt();
			// && stops after a failed query, so fetch is read only when a row came back.
			bool found = s.DoSQL("SELECT indexname FROM pg_indexes WHERE tablename = 'lotaccum'") && s.fetch("indexname") == "lotdate";
			s.Conn.Close();
			return found;
		}

		[Fact]
		public void FirstExecuteCreatesLotaccumAndLogsTheStart()
		{
			Settings(Db.EncodedPass);
			new Proc().Execute(mess);
			Assert.True(LotaccumExists());
			string log = Db.LogText(mess);
			Assert.Contains(" - Starting CCLotCount Service", log);
			Assert.DoesNotContain("Error", log);
		}

		[Fact]
		public void AccumCountsWritesOneRowPerLotAtTheMinute()
		{
			Settings(Db.EncodedPass);
			Proc p = new Proc();
			p.Execute(mess);
			// AccumCounts is private and is called through reflection with 10:20:37.500; the rows
			// are expected at 10:20:00, so seconds and milliseconds are dropped.
			typeof(Proc).GetMethod("AccumCounts", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(p, new object[] { new DateTime(2026, 12, 11, 10, 20, 37, 500) });

			SqlStmt s = Db.Stmt();
			Assert.True(s.DoSQL("SELECT lot_id, lot_count, rep_time FROM lotaccum ORDER BY lot_id"));
			Assert.Equal(new object[] { 1, 12, new DateTime(2026, 12, 11, 10, 20, 0) }, new object[] { s.ifetch("lot_id"), s.ifetch("lot_count"), s.dtfetch("rep_time") });
			Assert.True(s.dbSkip());
			Assert.Equal(new object[] { 2, 5, new DateTime(2026, 12, 11, 10, 20, 0) }, new object[] { s.ifetch("lot_id"), s.ifetch("lot_count"), s.dtfetch("rep_time") });
			Assert.False(s.dbSkip());
			s.Conn.Close();
			// The log lists the lots in id order, one line each.
			Assert.Matches(@" - Lot Id 1 Count 12\r?\n.* - Lot Id 2 Count 5", Db.LogText(mess));
		}

		[Fact]
		public void ConnErrorIsLoggedAndTheNextExecuteTriesAgain()
		{
			Settings("wrong");
			Proc p = new Proc();
			p.Execute(mess);
			Assert.Contains(" - Conn Error: ", Db.LogText(mess));
			Assert.False(LotaccumExists());

			Settings(Db.EncodedPass);
			// The log is cleared before the second run, so the check for "Error" sees only that
			// run; the same Proc instance retries.
			myFile.Delete(mess.GetDtFileName());
			p.Execute(mess);
			Assert.True(LotaccumExists());
			Assert.DoesNotContain("Error", Db.LogText(mess));
		}
	}
}
