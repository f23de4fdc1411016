/*
 * Runs SQL through an ODBC connection owned by a SqlConn and reads results back. DoSql is the
 * central path: it closes any previous reader, asks the parent to connect, reuses or creates the
 * command, turns @name parameters queued with Add into positional ? markers, and executes as a
 * reader or a non-query; errors are logged through the parent's Mess and kept in LastError instead
 * of being thrown. Callers then move through rows with dbSkip and read the current row with the
 * fetch family, which resolves names through a lowercase column list cached from the reader schema
 * and cleared whenever the reader closes. A static TimeOverEvent reports elapsed seconds for each
 * execution and each row read.
 */
namespace NorleRio
{
using System;
using System.Data;
using System.Data.Odbc;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

public partial class SqlStmt
  {
  	static event TimeOverEventHandler timeOverEvent;

  	public static event TimeOverEventHandler TimeOverEvent
  		{
  		// A handler already in the invocation list is not added again, so subscribing twice does
  		// not fire twice.
  		add { if (timeOverEvent == null || !timeOverEvent.GetInvocationList().Contains(value)) timeOverEvent += value; }
  		remove { timeOverEvent -= value; }
  		}
  
	private OdbcCommand cmd;
	private OdbcDataReader rdr;
	/// <summary>
	/// Holds the connection, transaction, timeout, Mess and error settings; every constructor sets
	/// it and registers this statement with it.
	/// </summary>
	private SqlConn fParent;

	public int    RowsAffected;
	public bool   IgnoreReplicate = true;
	
	/// <summary>
	/// True only when a constructor built the SqlConn itself; then Close also closes the connection
	/// and dbConnect(string) may reconnect.
	/// </summary>
	private bool       createdSqlConn;

	ArrayList ParamKeys = new ArrayList();
	public string LastError = string.Empty;
	static MessLog _sMess = null;
	Hashtable SQLParams = new Hashtable();

	bool rdrEOF = true;
	List<string> frdrFields = new List<string>();

	public SqlStmt(SqlConn conn)
    	{
    	fParent = conn;
    	fParent.AddStmt(this);
    	}
	
	public Hashtable Params
    	{
    	get { return SQLParams; }
    	set { SQLParams = value; }
    	}
    	
	public bool Connected()
		{
		return fParent.dbConnection != null && fParent.dbConnection.State == ConnectionState.Open;
		}
    
	public OdbcDataReader Reader
		{
		get { return rdr; }
		}

    public delegate void TimeOverEventHandler(object sender, double totSecs, string func, string cmd);

    public DataTable DoSQLdt(string selectStr)
		{
		DataTable dt = new DataTable();
		
		DoSQLdt(selectStr, dt);
		return dt;
		}

    /// <summary>
    /// True only when the table gained rows: a table holding 5 rows that ends with 8 returns true.
    /// No rows or a failed query leave it as it was and return false.
    /// </summary>
    public bool DoSQLdt(string selectStr, DataTable dt)
		{
		bool res = false;
		
		OdbcDataReader rdr = DoSQLnr(selectStr);
		if (rdr != null && rdr.HasRows)
			{
			int c = dt.Rows.Count;
			dt.BeginLoadData();
			try 
    			{
				dt.Load(rdr);
				}
			finally
    			{
    			dt.EndLoadData();
    			}
    		res = dt.Rows.Count > c;
    		}
			
		return res;
		}
		
    /// <summary>
    /// Columns are built from the reader schema, then rows are copied one by one with a pause of
    /// milliSecs after each.
    /// </summary>
    public DataTable DoSQLmdt(string selectStr, int milliSecs)
		{
		DataTable dt = new DataTable(); 	// empty in case of error.
		OdbcDataReader rdr = DoSQLnr(selectStr);

		if (rdr != null && rdr.HasRows)
			{
			DataTable schemaTable = rdr.GetSchemaTable();
	
			if (schemaTable != null)
				foreach (DataRow dr in schemaTable.Rows)
					dt.Columns.Add(new DataColumn(dr.fetch("ColumnName"), (Type)dr["DataType"]));

			dt.BeginLoadData();
  			try 
    			{
				while (rdr.Read())
					{
					DataRow myDataRow = dt.NewRow();
					foreach(DataColumn c in dt.Columns)
						myDataRow[c.ColumnName] = rdr[c.ColumnName];
					dt.Rows.Add(myDataRow);
					Thread.Sleep(milliSecs);
					} 
    			}
  			finally
    			{
    			dt.EndLoadData();
    			}
			}
		return dt;
		}

	public OdbcDataReader DoSQLnr(string selectStr)
		{
		// Only text beginning with SELECT or EXEC, in any case and with no leading blanks, runs as
		// a reader; anything else runs as a non-query and returns null.
		bool select = selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase);
		return DoSql(selectStr, select);
		}
		
	public bool DoSQL(string selectStr, bool select)
		{
		DoSql(selectStr, select);
		
		// Reading the first row here leaves the reader positioned on it, so fetch works at once;
		// without a reader the result is true only for a non-query that changed rows.
		if (rdr != null)
			return dbSkip();	// we are expecting result set, confirm EOF
			
		return !select && (RowsAffected > 0);
		}
		
	public bool DoSQL(string selectStr)
		{
		// try to decide for some common SQL commands.
		return DoSQL(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase));
		}
		
	/// <summary>
	/// Failures are still kept in LastError, just not logged.
	/// </summary>
	public bool DoSQLne(string selectStr)	/* no errors - ignores Mess */
    	{
    	MessLog oldMess = fParent.Mess;	// remove mess temporarily
    	fParent.Mess = null;
    	
    	bool res = DoSQL(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase));

    	fParent.Mess = oldMess;	// restore log
    	
    	return res;
    	}
		
	/// <summary>
	/// Arguments are put into the text by String.Format, not bound as parameters.
	/// </summary>
	public bool DoSQLFormat(string selectStr, params object[] args)
		{
		return DoSQL(String.Format(selectStr, args));
		}

	private OdbcDataReader DoSql(string selectStr, bool select)
		{
		try 
			{
			TimeSpan startTs =  new TimeSpan(DateTime.Now.Ticks);
			LastError = string.Empty;		
			// rdrClose also drops the command when a reader was open, so a new one is created
			// below.
			rdrClose();
			rdrEOF = true;

			fParent.dbConnect();

			if (cmd == null && fParent.dbConnection != null)
				cmd = fParent.dbConnection.CreateCommand();

			if (cmd != null)
				{
				// Parameters from the previous run must go before the new ones are bound.
				cmd.Parameters.Clear();
	  		cmd.CommandText = selectStr;
      if (fParent.InTransaction())
				  cmd.Transaction = fParent.GetTransaction();

				if (SQLParams.Count > 0)
					{
					// E.g. "WHERE id=@id AND name=@Name" becomes "WHERE id=? AND name=?" with keys
					// @id and @name.
					cmd.CommandText = ParseKeys(selectStr, ParamKeys);	// ODBC binds ? markers by position
					Hashtable values = new Hashtable();
					foreach (DictionaryEntry de in SQLParams)
						{
						string key = (string)de.Key;
						// A key such as "@id|int" is stored as "@id" and lowercased to match
						// ParamKeys; a name with no queued value is bound as null.
						if (key.Contains("|"))	// optional datainfo in the key
							{
							string [] s = key.Split(new char[]{'|'});
							if (s.Length > 1)
								{
								key = s[0];
								}
							}
						values[key.ToLower()] = de.Value;
						}
					// One parameter per occurrence, so a name used twice is bound twice, matching
					// its two ? markers.
					foreach (string key in ParamKeys)
						cmd.Parameters.Add(new OdbcParameter(key, values[key]));
					SQLParams.Clear();
					}

				cmd.CommandTimeout = fParent.defTimeOut;
				RowsAffected = 0;
      	if (select)
					{
		  		rdr = cmd.ExecuteReader();
		  		}
				else	// not a select statement
		  		{
		    		RowsAffected = cmd.ExecuteNonQuery();
		    		rdr = null;
		    		}
				try 
					{
					// Handler exceptions are swallowed so a listener cannot turn a finished query
					// into an error.
					if (timeOverEvent != null)
						timeOverEvent(this, new TimeSpan(DateTime.Now.Ticks).Subtract(startTs).TotalSeconds, "DoSQL", selectStr);
					}
				catch
					{
					}
				}
			else
					throw new Exception("Not Connected to DataSource!");	
			}
		catch (Exception e)
			{
			if (fParent.Mess != null)
				{
				// With ignoreDupErr set, a duplicate-key failure is not logged, though LastError
				// is still set.
				if (!fParent.ignoreDupErr || !e.Message.StartsWith("Cannot insert duplicate key row"))
					{
					// With maxErrMess 0 one line is logged; otherwise the SQL goes first, cut to
					// maxErrMess characters plus "..." when positive and shorter than the text,
					// and the message follows indented to line up.
					string s = "            ";	// Space = 12
					if (fParent.maxErrMess == 0)
						s = "SQL Error - ";
					else
						fParent.Mess.Flush("SQL Error - " + (fParent.maxErrMess > 0 && selectStr.Length > fParent.maxErrMess ? selectStr.Substring(0, fParent.maxErrMess) + "..." : selectStr));
						
					fParent.Mess.Flush(s + e.Message);
					}
				}
			LastError = e.Message;
			rdrClose();

			}
		
		// rdrEOF stays true for non-queries and failures, as rdr is then null.
		if (rdr != null)
			rdrEOF = !rdr.HasRows;
		return rdr;
		}

  public bool DoSQL(string selectStr, ArrayList Params)
    {
    if (Params != null)
      {
      for (int i = 0; i + 1 < Params.Count; i += 2)
        Add(Params[i], Params[i + 1]);
      }
    return DoSQL(selectStr);
    }

	/// <summary>
	/// Doubles single quotes: O'Neil becomes O''Neil.
	/// </summary>
	public string FixQuote(string s)
		{
		return s.Replace("'", "''");
		}

	/// <summary>
	/// Returns false at the end of rows, with no reader, or on an error, which is logged and kept
	/// in LastError.
	/// </summary>
	public bool dbSkip()
		{
		bool hasData = false;
		if (rdr != null)
			{
			try
				{
				TimeSpan startTs =  new TimeSpan(DateTime.Now.Ticks);
				hasData = rdr.Read();
				rdrEOF = !hasData;
				if (timeOverEvent != null)
					timeOverEvent(this, new TimeSpan(DateTime.Now.Ticks).Subtract(startTs).TotalSeconds, "dbSkip", cmd.CommandText);
				}
			catch (Exception e)
				{
				if (fParent.Mess != null)
					fParent.Mess.Flush("dbSkip() Exception - " + e.Message);
				LastError = e.Message;
				}
			}
		return hasData;
		}

	/// <summary>
	/// Hashtable.Add throws for a name already queued.
	/// </summary>
	public void Add(Object field, Object data)
    	{
    	SQLParams.Add(field, data);
    	}

  public Hashtable SqlParameters
    {
    get { return SQLParams; }
    }

	/// <summary>
	/// Only queued parameters and the row flag are reset; an open reader stays open.
	/// </summary>
	public void Clear()
		{
		SQLParams.Clear();
		rdrEOF = true;
		}

	private static string ParseKeys(string select, ArrayList keys)
		{
		keys.Clear();
		
		int pos = -1, cPos;
		string key = string.Empty;
		
		try
			{
			while (true)
				{
				pos = select.IndexOf("@", pos + 1);
				if (pos >= 0)
					{
					cPos = pos + 1;
					while (cPos < select.Length)
						{
						// letters, digits and underscore
						if ((select[cPos] >= 'A' && select[cPos] <= 'Z') || 
						(select[cPos] >= '0' && select[cPos] <= '9') || 
					       (select[cPos] >= 'a' && select[cPos] <= 'z') || select[cPos] == '_')
							cPos++;
						else // terminator found..
							break;
						}
					key = select.Substring(pos, cPos - pos);
					keys.Add(key);		// we keep duplicates, just in case.
					}
				else
					break;
				}
			}
		catch{}

		// remove Params and replace with "?" place holders.
		
		string sel = select;
		
		try
			{
			ArrayList tmpKeys = new ArrayList(keys);
			while (tmpKeys.Count > 0)
				{
				int iKey = 0, iMaxLength = 0;
				for (int i = 0; i < tmpKeys.Count; i++)
					{
					int len = tmpKeys[i].ToString().Length;
					if (len > iMaxLength)
						{
						iMaxLength = len;
						iKey = i;
						}
					}
				// Replace hits every occurrence, so a repeated name is handled on its first pass.
				sel = sel.Replace(tmpKeys[iKey].ToString(), "?");
				tmpKeys.RemoveAt(iKey);
				}
			}
		catch{}

		// make all keys lowercase

		for (int i = 0; i < keys.Count; i++)
			keys[i] = keys[i].ToString().ToLower();

		return sel;
		}

	public static int CountChars(string ch, string s)
		{
		return s.Length - s.Replace(ch, string.Empty).Length;
		}
    	
	/// <summary>
	/// Applied to the parent of statements made by the config-string constructor.
	/// </summary>
	public static MessLog stmtMess
    	{
    	get { return _sMess;}
    	set { _sMess = value;}
    	}

	/// <summary>
	/// True after a query that found rows until dbSkip reads past the last one, even before the
	/// first read.
	/// </summary>
	public bool hasData()
		{
		return !rdrEOF;
		}

	/// <summary>
	/// Null for an index outside the schema or when the read throws, e.g. with no current row;
	/// DBNull comes back as is, which IsNull depends on.
	/// </summary>
	public object ofetch(int column)
		{
		object val;
		if (rdrColumn(column))
			{
			try 
				{
				val = rdr[column];
				}
			catch
				{
				val = null;
				}
			}
		else
			return null;
		return val;
		}

	public object ofetch(string field)
		{
		int col = rdrFieldToColumn(field);
		object val;
		if (col >= 0)
			{
			try 
				{
				val = rdr[col];
				}
			catch
				{
				val = null;
				}
			}
		else
			return null;
		return val;
		}

	public string fetch(string field) { object val = ofetch(field); return myConvert.ToString(val).TrimEnd(); }
	public bool bfetch(string field) { return myConvert.ToBoolean(ofetch(field)); }
	public double dfetch(string field) { return myConvert.ToDouble(ofetch(field)); }
	public decimal cfetch(string field) { return myConvert.ToDecimal(ofetch(field)); }
	/// <summary>
	/// Any nonzero integer counts as true.
	/// </summary>
	public bool tfetch(string field) { return ifetch(field) != 0; }
	public int ifetch(string field) { return myConvert.ToInt32(ofetch(field)); }
	public Int64 lfetch(string field) { return myConvert.ToInt64(ofetch(field)); }
	public DateTime dtfetch(string field) { return myConvert.ToDateTime(ofetch(field)); }
	public byte [] btfetch(string field) { return myConvert.ToByteArray(ofetch(field)); }
	public List <string> lsfetch(string field) { return lsfetch(field, ','); }
	/// <summary>
	/// An empty value gives an empty list; items are not trimmed, so "a, b" gives "a" and " b".
	/// </summary>
	public List <string> lsfetch(string field, char sep)
		{
		List <string> res = new List<string>();
		string val = fetch(field);
		if (val != string.Empty) 
			res = new List<string>(val.Split(sep));
		return res;
		}
		
	public List <int> lifetch(string field) { return lifetch(field, string.Empty); }
	public List <int> lifetch(string field, string defVals) { return lifetch(field, defVals, ','); }
	/// <summary>
	/// defVals is used only when the field is empty: "" with "1,2" gives 1 and 2.
	/// </summary>
	public List <int> lifetch(string field, string defVals, char sep)
		{
		List <int> res = new List<int>();
		string val = fetch(field);
		if (val == string.Empty && defVals != string.Empty)
			val = defVals;
		if (val != string.Empty)
			res = new List<int>(Array.ConvertAll(val.Split(sep), new Converter<string, int> (myConvert.ToInt)));
		return res;
		}

   public bool IsNull(string field)
   	{
   	// A missing column gives null, so this is false.
   	return ofetch(field) is System.DBNull;
   	}

   public bool nullDate(string field)
   	{
   	return dtfetch(field) == DateTime.MinValue;
   	}
   	
	/// <summary>
	/// The reader is left in place; the next DoSql creates a fresh command.
	/// </summary>
	public void cmdAbort()
		{
		if (cmd != null)
			{
			try
				{
				cmd.Cancel();
				}
			catch
				{
				}
			cmd = null;
			}
		}
		
	/// <summary>
	/// The command is cancelled before the reader is closed; the name cache is cleared even when no
	/// reader was open.
	/// </summary>
	public void rdrClose()
		{
		if (rdr != null)
			{
			if (cmd != null)
				try 
					{
					cmd.Cancel();
					}
				catch
					{
					}
			cmd = null;

			if (!rdr.IsClosed)
				try 
					{
					rdr.Close();
					}
				catch
					{
					}
				
			rdr = null;
			}
		frdrFields.Clear();
		}
		
	void rdrGetFieldList()
		{
		try
			{
			// Filled only while empty, so after rdrClose the next reader's schema is read again.
			if (frdrFields.Count < 1 && rdr != null)
				{
				DataTable dt = rdr.GetSchemaTable();
				if (dt != null)
					foreach (DataRow dr in dt.Rows)
						frdrFields.Add(dr[0].ToString().ToLower());
				}
			}
		catch{}
		}
		
	public int rdrFieldToColumn(string field)
		{
		rdrGetFieldList();
		return frdrFields.IndexOf(field.ToLower());
		}
	
	public bool rdrColumn(int c)
		{
		rdrGetFieldList();
		return c >= 0 && c < frdrFields.Count;
		}
	
	public string[] rdrFields() 
		{
		rdrGetFieldList();
		return frdrFields.ToArray(); 
		}
		
	/// <summary>
	/// Read from the schema on each call, not cached.
	/// </summary>
	public string[] rdrTypes()
		{
		List<string> types = new List<string>();

		try
			{
			if (rdr != null)
				{
				DataTable dt = rdr.GetSchemaTable();
				if (dt != null)
					{
					foreach (DataRow dr in dt.Rows)
						types.Add( dr.fetch("DataType") ); // ex: System.Int32, System.String, etc..
					}
				}
			}
		catch{}
			
		return types.ToArray();
		}
	
	public string[][] rdrGetStructure()
		{
		// Stays empty when there is no reader or the schema read fails.
		string[][] a = new string[0][];
		try
			{
			if (rdr != null)
				a = myConvert.DataTableToStringArray( rdr.GetSchemaTable() );
			}
		catch{}
		return a;
		}
		
	/// <summary>
	/// Unregisters from the parent only when Remove is set, and closes the parent only when this
	/// statement created it.
	/// </summary>
	public void Close(bool Remove)
		{
		rdrClose();

		if (cmd != null)
			{
			cmd.Dispose();
			cmd = null;
			}
		
		if (Remove)
			fParent.RemoveStmt(this);
		if (createdSqlConn)
			fParent.Close();
		}
	public void Close()
		{
		Close(true);
		}
	public SqlConn Conn
		{
		get { return fParent; }
		}
      
	// Next 4 handle a single DataSource Connection, but you can write your own.
	public SqlStmt(string configString)
		{
		// The static stmtMess, when set, becomes the new connection's log.
		fParent = new SqlConn(configString);
		fParent.AddStmt(this);
		if (_sMess != null)
			fParent.Mess = _sMess;
		createdSqlConn = true;
		}

  public SqlStmt()
		{
		fParent = new SqlConn(string.Empty);
		fParent.AddStmt(this);
		createdSqlConn = true;
		}

	/// <summary>
	/// createdSqlConn stays false, so Close leaves this connection open and dbConnect(string)
	/// returns false.
	/// </summary>
	public SqlStmt(OdbcConnection connDb)
		{
		fParent = new SqlConn(connDb);
		fParent.AddStmt(this);
		}
		
	public OdbcConnection dbConnection { get { return fParent.dbConnection; } }

	public bool dbConnect(string configString)
		{
		return createdSqlConn ? fParent.dbConnect(configString) : false;
		}

	public bool dbConnect()
		{
		return dbConnect(string.Empty);
		}

	public string ConnectionData
		{
		get { return fParent.ConnectionData; }
		// Setting either source clears the other, so only one is used.
		set { fParent.ConfigStr = ""; fParent.ConnectionData = value; }
    }

	public string ConfigStr
		{
		get { return fParent.ConfigStr; }
		set { fParent.ConnectionData = ""; fParent.ConfigStr = value; }
    }
    
	public MessLog Mess
		{
		get { return fParent.Mess; }
		set { fParent.Mess = value; }
      }
      
	public int cmdTimeOut
		{
		get { return fParent.defTimeOut; }
		set { fParent.defTimeOut = value; }
      }

	}
}
