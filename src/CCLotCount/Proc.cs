/*
 * Each call to Execute first sets up the lotaccum table and its index, using connection settings
 * read from the registry with the password run through DecodeItEx. Once that succeeds, later calls
 * copy every lot's current count into lotaccum whenever the clock reaches a new minute divisible
 * by ten. GetStmt builds a connection string from the stored ConnParams and returns a statement or
 * null, and each caller closes what it gets. The shared lastMin field stays -1 until setup
 * succeeds, so setup is retried on every call until then.
 */
using NorleRio;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Win32;

namespace CCLotCount
{
	class Proc
	{
		const string REG_KEY = @"HKEY_LOCAL_MACHINE\Software\Modern Access Systems\Ease\";

		NorleRio.MessLog mess;

		/// <summary>
		/// Reverses a position-dependent shift: each character's index in asciimap3 is moved back
		/// by its 1-based position in s, wrapped by adding the map length until it is non-negative,
		/// and the map character at that index is appended.
		/// </summary>
		internal static string DecodeItEx(string s)
		{
			int i, n, adjIndex;
			char c;
			string outS=string.Empty;
			n = asciimap3.Length;
			for (i = 0; i < s.Length; i++)
			{
				c = s[i];
				adjIndex = asciimap3.IndexOf(c) - (i + 1);
				while (adjIndex < 0) { adjIndex += n; }
				outS += asciimap3[adjIndex];
			}
			return outS;
		}
		/// <summary>
		/// Missing values fall back to the given defaults; an exception part way through is
		/// swallowed, leaving the later fields null and still returning the object.
		/// </summary>
		private ConnParams GetParams()
		{
			ConnParams cp = new ConnParams();
			try
			{
				cp.DSNName = (string)Registry.GetValue(REG_KEY, "DSNName",string.Empty);
				cp.Host = (string)Registry.GetValue(REG_KEY, "Host", @"127.0.0.1");
				cp.DataBase = (string)Registry.GetValue(REG_KEY, "Database", "mas");
				cp.User = (string)Registry.GetValue(REG_KEY, "User",string.Empty);
				cp.Pass = DecodeItEx((string)Registry.GetValue(REG_KEY, "Pass", string.Empty));
				cp.Driver = (string)Registry.GetValue(REG_KEY, "ODBCDriver",string.Empty);
				cp.Options = (string)Registry.GetValue(REG_KEY, "ODBCOptions",string.Empty);
			} catch { }
			return cp;
		}

		ConnParams connParams;

		/// <summary>
		/// Its length is the wrap modulus in DecodeItEx, so any change to this string changes every
		/// decoded value.
		/// </summary>
		const string asciimap3 = "#<=XEK9:RY;3VO?5MQ67@AUC01H4>B2DW8FGJT~ISNZPL x+e{kr\\yv^o*mq-/a!u\"c(h&b`dw_f}g$jt|isn)zpl.";

		/// <summary>
		/// Needs connParams to be filled by MakeTable first; logs and returns null when the
		/// connection reports an error or throws, so callers must check for null.
		/// </summary>
		private SqlStmt GetStmt()
		{
			NorleRio.SqlConn conn = new SqlConn();
			SqlStmt retv=null;
			try
			{
				conn.ConnectionData = string.Format("Driver={0};Server={1};UID={2};PWD={3};Database={4}"
					, connParams.Driver, connParams.Host, connParams.User, connParams.Pass, connParams.DataBase);
				conn.dbConnect();
				if (conn.LastError != string.Empty) { mess.Flush("Conn Error: {0}", conn.LastError); }
				else
				{
					retv = new SqlStmt(conn);
					retv.Mess = mess;
				}
			}
			catch (Exception e) { mess.Flush("GetStmt() Excp: {0}", e.Message); }
			return retv;
		}

		/// <summary>
		/// Reads all lot counts before writing, then inserts one lotaccum row per lot stamped with
		/// now truncated to the minute, e.g. 14:30:27 becomes 14:30:00. An exception logs and stops
		/// the loop, keeping rows already inserted; the statement is closed in every case.
		/// </summary>
		private void AccumCounts(DateTime now)
		{
			SqlStmt s = GetStmt();
			try
			{
				try
				{
					if (s != null)
					{
						Dictionary<int, int> lc = new Dictionary<int, int>();
						for (bool Go = s.DoSQLFormat("SELECT id, lot_count FROM lot"); Go; Go = s.dbSkip())
						{ lc.Add(s.ifetch("id"), s.ifetch("lot_count")); }
						DateTime repTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
						SqlHelper hp = new SqlHelper(SqlHelper.dbType.Firebird);
						string sstm;
						foreach (KeyValuePair<int, int> kv in lc)
						{
							hp.Clear();
							hp.Add("lot_id", kv.Key);
							hp.Add("lot_count", kv.Value);
							hp.Add("rep_time", repTime);
							sstm = hp.BuildInsert("INSERT INTO lotaccum");
							s.DoSQL(sstm);
							mess.Flush("Lot Id {0} Count {1}", kv.Key, kv.Value);
						}
					}
				}
				catch (Exception e) { mess.Flush("AccumCounts() Excp: {0}", e.Message); }
			}
			finally
			{
				if (s != null) { s.Close(); }
			}
		}

		private bool MakeTable()
		{
			bool retv = false;
			connParams = GetParams();
			SqlStmt s = GetStmt();
			mess.Flush("Starting CCLotCount Service");
			try
			{
				try
				{
					if (s != null)
					{
						// Logging is detached from the statement so messages from these CREATE
						// statements are not written to the log.
						s.Mess = null;
						s.DoSQL("CREATE TABLE lotaccum ( lot_id int, lot_count int, rep_time timestamp )");
						s.DoSQL("CREATE INDEX lotdate ON lotaccum(lot_id, rep_time)");
						// Reached only when both statements return without throwing.
						retv = true;
					}
				}
				catch (Exception e) { mess.Flush("MakeTable() Excp: {0}", e.Message); }
			}
			finally
			{
				if (s != null) { s.Close(); }
			}
			return retv;
		}
		/// <summary>
		/// -1 means setup has not yet succeeded; otherwise it holds the minute of the last setup or
		/// snapshot.
		/// </summary>
		int lastMin = -1;
		public void Execute(MessLog m)
		{
			mess = m;
			if (lastMin == -1)
			{
				if (MakeTable()) { lastMin = DateTime.Now.Minute; }
			}
			else
			{
				DateTime now = DateTime.Now;
				int nowMin = now.Minute;
				// Example: ticks at 10:29:58 and 10:30:03; the second sees minute 30, which
				// differs from lastMin and divides by 10, so it stores 30 and snapshots, and later
				// ticks during 10:30 are skipped.
				if (nowMin != lastMin)
				{
					if (nowMin % 10 == 0)
					{
						lastMin = nowMin;
						AccumCounts(now);
					}
				}
			}
		}
	}

	/// <summary>
	/// Filled by GetParams and read by GetStmt.
	/// </summary>
	public class ConnParams
	{
		public string DSNName;
		public string Host;
		public string DataBase;
		public string User;
		public string Pass;
		public string Driver;
		public string Options;
	}
}
