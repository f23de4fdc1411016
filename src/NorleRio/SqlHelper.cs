/*
 * Collects column names, values and quoting flags in parallel lists and renders them as the SET
 * part of an UPDATE, the column and value lists of an INSERT, a WHERE clause or a bare value list.
 * Values are normalised as they are added: empty or missing values become the keyword null,
 * numbers use invariant formatting, and dates and the current-time function are written in the
 * dialect chosen by DataSource. Reset reads a table's schema into length and digit limits, and
 * CheckVals applies those limits to each later Add, so Reset and SetDataType must run before
 * values are added to have any effect. The inWhere flag lets the same column be added more than
 * once, which WHERE clauses with ranges need. Static helpers build timestamp literals, sequence
 * and identity queries, and a UNION that lines up the columns of two tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NorleRio
{
    public class SqlHelper
    {
        /// <summary>
        /// Optional log sink; Log writes to it only when it is non-null, so errors from Reset and
        /// CheckVals are otherwise discarded.
        /// </summary>
        public MessLog mess;
        #region DB_type
        public enum dbType {SqlServer,Oracle,Access,DBF,Firebird};
        #endregion

        /// <summary>
        /// Left at its default it is SqlServer, the first enum member, so the parameterless and
        /// table-based constructors produce SQL Server syntax.
        /// </summary>
        dbType DataSource;

        /// <summary>
        /// ColumnList, ValueList and QuotedList are parallel and share one index per entry.
        /// CompareList may be shorter because only SetCompare fills it, and a missing entry means
        /// "=".
        /// </summary>
        List<string> ColumnList = new List<string>();
        List<object> ValueList = new List<object>();
        List<bool> QuotedList = new List<bool>();
        List<string> CompareList = new List<string>();

        /// <summary>
        /// FieldList and LengthList are parallel: the lower-cased name of each character column and
        /// its maximum length, both taken from the schema by Reset.
        /// </summary>
        List<string> FieldList = new List<string>();
        List<int> LengthList = new List<int>();
        /// <summary>
        /// Maps lower-cased numeric column names to the number of digits allowed before the decimal
        /// point (precision minus scale), or to -1 for int columns.
        /// </summary>
        Dictionary<string, int> DecimalDict = new Dictionary<string, int>();

        /// <summary>
        /// When true, Add appends a column even if it is already present, so a WHERE clause can
        /// test one column twice, such as d &gt;= x and d &lt; y.
        /// </summary>
        bool inWhere;

        #region -- Constructors ------------------------------------------------

        public SqlHelper()
        {
        }

        public SqlHelper(dbType typ)
        {
            DataSource = typ;
        }

        public SqlHelper(string tableName, SqlConn conn)
        {
            // Loads schema limits only; the dialect stays at its SqlServer default.
            Reset(tableName, conn);
        }

        /// <summary>
        /// Returns without changes when the connection is null or not open, which leaves any limits
        /// from an earlier call in place. Otherwise it rebuilds the limits from one schema row per
        /// column: a positive character length goes to the length lists, decimal(10,2) stores 10 -
        /// 2 = 8 digits, and int stores -1. A row whose length field reads successfully but is zero
        /// or less is skipped entirely.
        /// </summary>
        public void Reset(string tableName, SqlConn conn)
        {
            if (conn == null)
                return;

            if (conn.dbConnection.State != System.Data.ConnectionState.Open)
                return;

            FieldList.Clear();
            LengthList.Clear();
            DecimalDict.Clear();

            DataTable dt = conn.GetSchema(tableName);
            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    int len = 0;
                    if (dr.ifetch("CHARACTER_MAXIMUM_LENGTH", out len))
                    {
                        if (len > 0)
                        {
                            FieldList.Add(dr.sfetch("COLUMN_NAME").ToLower());
                            LengthList.Add(len);
                        }
                    }
                    else if (dr.fetch("DATA_TYPE")=="decimal")
                    {
                        DecimalDict.Add(dr.sfetch("COLUMN_NAME").ToLower(), dr.ifetch("NUMERIC_PRECISION")-dr.ifetch("NUMERIC_SCALE"));
                    }
                    else if (dr.fetch("DATA_TYPE") == "int")
                    {
                        DecimalDict.Add(dr.sfetch("COLUMN_NAME").ToLower(), -1);
                    }
                }
                catch (Exception e)
                {
                    // A failing row, such as a duplicate column name that makes Dictionary.Add
                    // throw, is logged and skipped, and the remaining rows are still read.
                    Log("Exception! - Reset " + e.Message);
                }
            }
        }
        #endregion

        #region -- Functors ---------------------------------------------------
        public bool AnyQuery()
        {
            // True once at least one column has been added by any Add overload.
            return this.ColumnList.Count > 0;
        }

        public bool Empty()
        {
            return Empty(string.Empty);
        }

        /// <summary>
        /// Returns true when every value is blank. Values equal to "null" are skipped; DateTime,
        /// int and double values count as blank at MinValue or zero; any other value counts as
        /// blank when its text is empty, "0" or equal to empDate. The loop stops at the first
        /// non-blank value, and an empty list returns true. For example, values "null", "0" and ""
        /// give true, while "0" and "5" give false.
        /// </summary>
        public bool Empty(string empDate)
        {
            bool bNone = true;
            for (int ix = 0; ix < this.ColumnList.Count; ++ix)
            {
                if (ValueList[ix].ToString().ToLower() == "null")
                    continue;
                // Add stores strings, so the DateTime, int and double cases apply only to typed
                // objects placed directly by Clear(ArrayList, ...).
                switch (Type.GetTypeCode(ValueList[ix].GetType()))
                {
                    case TypeCode.DateTime:
                    {
                        bNone = ((DateTime)ValueList[ix]) == DateTime.MinValue;
                        break;
                    }
                    case TypeCode.Int32:
                    bNone = (((int)ValueList[ix]) == 0);
                    break;
                    case TypeCode.Double:
                    bNone = (((double)ValueList[ix]) == 0.0);
                        break;
                    case TypeCode.Decimal:
                    default:
                        bNone = ( string.IsNullOrEmpty(ValueList[ix].ToString()) 
                                || (ValueList[ix].ToString() == "0") 
                                || (ValueList[ix].ToString() == empDate) );
                        break;
                }
                if(!bNone)
                    break;
            }
            return bNone;
        }

        public int FindIndex(string colName)
        {
            // The name goes through the same lower-casing and CheckCols as Add, so "Order" finds a
            // stored "[order]" on SQL Server. When inWhere has allowed duplicates, the first match
            // is returned.
            return this.ColumnList.IndexOf(CheckCols(colName.ToLower()));
        }

        /// <summary>
        /// Returns "" when the column is absent; otherwise it returns the stored text after Add's
        /// trimming and CheckVals, which may be "null".
        /// </summary>
        public string FindValue(string colName)
        {
            string val = "";
            int index = this.FindIndex(colName);
            if (index != -1)
                val = (string)this.ValueList[index];
            return val;
        }

        /// <summary>
        /// Removes only the first matching entry. The CompareList removal is guarded because that
        /// list can be shorter than the others.
        /// </summary>
        public void Remove(string colName)
        {
            int index = FindIndex(colName);
            if (index != -1)
            {
                this.ColumnList.RemoveAt(index);
                this.ValueList.RemoveAt(index);
                this.QuotedList.RemoveAt(index);
                if (index < this.CompareList.Count)
                    this.CompareList.RemoveAt(index);
            }
        }
        #endregion

        #region - Basic Query Functions -
        /// <summary>
        /// An existing column is left unchanged and its index is returned, unless inWhere allows a
        /// duplicate. The value is trimmed; an empty unquoted value becomes the keyword null, and a
        /// null value forces an unquoted null. For example, Add("Name", "  ", false) stores null,
        /// and Add("Name", "  ", true) stores "" which is later rendered as ''.
        /// </summary>
        public int Add(string colName, string value, bool quotes)
        {
            int colIndex = FindIndex(colName);
            if ((colIndex == -1) || inWhere)
            {
                string val;
                if (value != null)
                {
                    val = value.Trim();
                    if ((val.Length == 0) && !quotes)
                        val = "null";
                }
                else
                {
                    val = "null";
                    quotes = false;
                }
                this.ColumnList.Add(CheckCols(colName.ToLower()));
                // CheckVals receives the name as the caller wrote it and lower-cases it itself to
                // look up the schema limits.
                this.ValueList.Add(CheckVals(val,colName));
                this.QuotedList.Add(quotes);
                colIndex = this.ColumnList.Count - 1;
            }
            return colIndex;
        }

        /// <summary>
        /// Replaces the value and quoting flag in place so the column keeps its position. Any
        /// comparison set for that index is kept. An absent column is appended through Add.
        /// </summary>
        public int Change(string colName, string value, bool quotes)
        {
            int colIndex = FindIndex(colName);
            if(colIndex==-1)
            {
                colIndex = Add(colName,value, quotes);
            }
            else
            {
                string val;
                if (value != null)
                {
                    val = value.Trim();
                    if ((val.Length == 0) && !quotes)
                        val = "null";
                }
                else
                {
                    quotes = false;
                    val = "null";
                }
                ValueList[colIndex] = CheckVals(val,colName);
                QuotedList[colIndex] = quotes;
            }
            return colIndex;
        }

        /// <summary>
        /// Adds to an existing value by parsing it and writing it back as invariant text, for
        /// example "1.5" plus 2 gives "3.5". An absent column is added as a new unquoted number.
        /// </summary>
        public int AddAmount(string colName, double value)
        {
            int colIndex = FindIndex(colName);
            if (colIndex == -1)
            {
                colIndex = Add(colName, value);
            }
            else
            {
                // The new value is stored without a second pass through CheckVals, so the sum is
                // not checked against the column's digit limit.
                ValueList[colIndex] = (Convert.ToDouble(ValueList[colIndex], CultureInfo.InvariantCulture) + value).ToString(CultureInfo.InvariantCulture);
            }
            return colIndex;
        }

        /// <summary>
        /// Integer version: "4" plus 3 stores "7", using current-culture parsing and formatting.
        /// </summary>
        public int AddAmount(string colName, int value)
        {
            int colIndex = FindIndex(colName);
            if (colIndex == -1)
            {
                colIndex = Add(colName, value);
            }
            else
            {
                ValueList[colIndex] = (Convert.ToInt32(ValueList[colIndex]) + value).ToString();
            }
            return colIndex;
        }

        public int Change(string colName, string value)
        {
            return Change(colName, value, true);
        }

        public int Change(string colName, int i)
        {
            return Change(colName, i.ToString(), false);
        }

        /// <summary>
        /// Only on SQL Server, and only for names that exactly match one of these lower-case words;
        /// callers lower-case names first. For example "order" becomes "[order]", while "orders" is
        /// returned unchanged.
        /// </summary>
        public string CheckCols(string colName)
        {

            if (DataSource == dbType.SqlServer)
            {
                     string[] keyWords = { "order", "desc", "key", "user", "type", "option" };
                    foreach (string s in keyWords)
                    {
                        if (colName == s)
                            return "[" + colName + "]";//wrap these default colName with [ ]
                    }                
            }
            return colName;
        }

        private void Log(string m)
        {
            if(mess!=null)
                mess.Flush(m);
        }

        /// <summary>
        /// Fits a value to the schema limits loaded by Reset, and the keyword null passes through
        /// untouched. For a character column with limit 5, "abcdefg" is cut to "abcde", and a
        /// quoted "'abcdefg'" is measured without its quotes (7 &gt; 5) and becomes "'abcde'". A
        /// column with no limits is returned as given.
        /// </summary>
        public string CheckVals(string v, string colName)
        {
            string rv = v;
            if (rv.ToLower() == "null")
                return rv;
            int ndx = FieldList.IndexOf(colName.ToLower());
            if (ndx >= 0)
            {
                int len = rv.Length;
                try
                {
                    if (rv.StartsWith("'") && rv.EndsWith("'"))
                    {
                        len -= 2;
                        if (len > LengthList[ndx])
                            rv = rv.Substring(0, LengthList[ndx] + 1) + "'";
                    }
                    else
                    {
                        if (len > LengthList[ndx])
                            rv = rv.Substring(0, LengthList[ndx]);
                    }
                }
                catch (Exception e)
                {
                    // If the cut fails, the exception is logged and the value is kept unchanged.
                    Log("Exception! - CheckVals " + e.Message);
                }
            }
            else
            {
                int prc;
                if (DecimalDict.TryGetValue(colName.ToLower(), out prc))
                {
                    v = v.Trim();
                    // For int columns, text that Convert.ToInt32 cannot parse, such as "abc" or
                    // "12.5", is replaced with "0".
                    if (prc == -1)
                    {
                        try
                        {
                            Convert.ToInt32(v);
                        }
                        catch
                        {
                            rv = "0";
                        }
                    }
                    else
                    {
                        // A value in exponent form is reduced only when its exponent is positive
                        // and larger than the allowed digits; with 8 digits, "1.5E+10" becomes
                        // "99999999". Negative or smaller exponents are kept.
                        int ePos = v.IndexOf('E');
                        if (ePos >= 0)
                        {
                            string exp = v.Substring(ePos + 1);
                            if (exp.Length > 0 && exp[0] == '+')
                            {
                                int nExp = 0;
                                try { nExp = Convert.ToInt32(exp.Substring(1)); } catch { }
                                if (nExp > prc)
                                {
                                    rv = new string('9', prc);
                                }
                            }
                        }
                        else
                        {
                            string val = v;
                            // Without an exponent, the position of the decimal point, or the full
                            // length when there is none, gives the digits before the point. With a
                            // limit of 3, "1234.5" gives 4 > 3 and becomes "999".
                            int dPos = v.IndexOf('.');
                            if (dPos == -1)
                                dPos = val.Length;
                            if (dPos > prc)
                            {
                                rv = new string('9', prc);
                            }
                        }
                    }
                }
            }
            return rv;
        }
        /// <summary>
        /// Empties all four lists and turns inWhere off, but keeps the dialect and the schema
        /// limits, so one instance can build several statements for the same table.
        /// </summary>
        public void Clear()
        {
            this.ColumnList.Clear();
            this.ValueList.Clear();
            this.QuotedList.Clear();
            this.CompareList.Clear();
            inWhere = false;
        }

        public void Clear(bool where)
        {
            Clear();
            // Passing true prepares the instance for a WHERE clause in which a column may appear
            // more than once.
            inWhere = where;
        }

        /// <summary>
        /// Restores state from lists such as those returned by GetValueList and GetQuoteList.
        /// Entries skip CheckCols and CheckVals. The three lists should be the same length because
        /// the builders read QuotedList by value index, and ToArray throws InvalidCastException
        /// when an element has the wrong type.
        /// </summary>
        public void Clear(ArrayList fields, ArrayList values, ArrayList quotes)
        {
            Clear();
            this.ColumnList.AddRange((string[])fields.ToArray(typeof(string)));
            this.ValueList.AddRange((object[])values.ToArray(typeof(object)));
            this.QuotedList.AddRange((bool[])quotes.ToArray(typeof(bool)));
        }

        public int Add(string colName, string value)
        {
            // Plain strings are quoted by default.
            return Add(colName, value, true);
        }

        public int Add(string colName, int i)
        {
            return Add(colName, i.ToString(), false);
        }

        public int Add(string colName, double f)
        {
            // Invariant formatting keeps a '.' decimal point whatever the current culture, so 2.5
            // is stored as 2.5, not 2,5.
            return Add(colName, f.ToString(CultureInfo.InvariantCulture), false);
        }

        public int Add(string colName, Int64 i64)
        {
            return Add(colName, i64.ToString(), false);
        }

        public int Add(string colName, bool b)
        {
            // Booleans are stored as the unquoted numbers 1 and 0.
            if (b)
                return Add(colName, 1);
            return Add(colName, 0);
        }

        /// <summary>
        /// The AddnotEmtpy overloads add nothing and return -1 when the value is zero, null or
        /// empty text, or DateTime.MinValue.
        /// </summary>
        public int AddnotEmtpy(string colName, double value)
        {
            int val = -1;
            if (value != 0.0)
                val = Add(colName,value);
            return val;
        }
        public int AddnotEmtpy(string colName, int value)
        {
            int val = -1;
            if (value != 0)
                val = Add(colName,value);
            return val;
        }
        public int AddnotEmtpy(string colName, string value)
        {
            int val = -1;
            if (!string.IsNullOrEmpty(value))
                val = Add(colName,value);
            return val;
        }
        public int AddnotEmtpy(string colName, DateTime value)
        {
            int val = -1;
            if (value!=DateTime.MinValue)
                val = Add(colName, value);
            return val;
        }

        /// <summary>
        /// The AddDiff overloads add the column only when stmt has no current row or the row's
        /// value for colName differs. They return -1 when nothing was added, so an UPDATE carries
        /// only the changed columns.
        /// </summary>
        public int AddDiff(string colName, double value, SqlStmt stmt)
        {
            int val = -1;
            if (!stmt.hasData() || value!=stmt.dfetch(colName))
                val = Add(colName, value);
            return val;
        }
        public int AddDiff(string colName, int value, SqlStmt stmt)
        {
            int val = -1;
            if (!stmt.hasData() || value != stmt.ifetch(colName))
                val = Add(colName, value);
            return val;
        }
        public int AddDiff(string colName, string value, SqlStmt stmt)
        {
            int val = -1;
            if (!stmt.hasData() || value != stmt.fetch(colName))
                val = Add(colName, value);
            return val;
        }
        public int AddDiff(string colName, DateTime value, SqlStmt stmt)
        {
            int val = -1;
            if (!stmt.hasData() || value != stmt.dtfetch(colName))
                val = Add(colName, value);
            return val;
        }

        /// <summary>
        /// Adds the dialect's current-time expression unquoted so that it runs as a function in the
        /// database instead of being stored as text.
        /// </summary>
        public int AddNow(string colName)
        {
            string now = "";
            switch(DataSource)
            {
            case dbType.SqlServer:
                now = "GETDATE()";
                break;
            case dbType.Oracle:
                now = "SYSDATE";
                break;
            case dbType.Access:
                now = "GETTIME()";
                break;
            case dbType.DBF:
                now = "DATETIME()";
                break;
            case dbType.Firebird:
                now = "current_timestamp";
                break;
            default:
                now = "NOW()";
                break;
            }
            return Add(colName, now, false);
        }

        /// <summary>
        /// DateTime.MinValue is stored as an unquoted null. Oracle gets a to_date expression; DBF
        /// gets a {^yyyy-MM-dd} literal, which drops the time; every other dialect gets a quoted
        /// 'yyyy-MM-dd HH:mm:ss' string.
        /// </summary>
        public int Add(string colName, DateTime dt)
        {
            if (dt == DateTime.MinValue)
                return Add(colName, "null", false);
            if (DataSource == dbType.Oracle)
            {
                return Add(colName, dt.ToString("yyyy-MM-dd HH:mm:ss"), "YYYY-MM-DD HH24:MI:SS");
            }
            else if (DataSource == dbType.DBF)
            {
                return Add(colName, "{^" + dt.ToString("yyyy-MM-dd") + "}", false);
            }
            return Add(colName, dt.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        
        /// <summary>
        /// The format is used only for Oracle, for example to_date('text','YYYY-MM-DD HH24:MI:SS').
        /// Every other dialect ignores it and stores the text as a quoted string.
        /// </summary>
        public int Add(string colName, string dt, string format)
        {
            if (DataSource == dbType.Oracle)
            {
                return Add(colName, "to_date('" + dt + "','" + format + "')", false);
            }
            return Add(colName, dt);
        }

        /// <summary>
        /// Stores an unquoted 0x binary literal made from myConvert.ByteArrayToString. A null array
        /// or a conversion failure stores null instead.
        /// </summary>
        public int Add(string colName, byte[] bt)
        {
            string v = "null";
            try
            {
                if (bt != null)
                    v = "0x" + myConvert.ByteArrayToString(bt);
            }
            catch
            {
                v = "null";
            }
            return Add(colName, v, false);
        }

        /// <summary>
        /// The collection overloads copy their items into an ArrayList, which BuildWhere renders as
        /// an IN list; a HashSet gives its items in enumeration order.
        /// </summary>
        public int Add(string colName, HashSet<string> items, bool quotes)
        {
            return Add(colName, new ArrayList(items.ToArray()),quotes);
        }
        public int Add(string colName, HashSet<int> items)
        {
            return Add(colName, new ArrayList(items.ToArray()), false);
        }
        public int Add(string colName, List<int> items)
        {
            return Add(colName, new ArrayList(items), false);
        }
        public int Add(string colName, List<string> items, bool quotes)
        {
            return Add(colName, new ArrayList(items), quotes);
        }
        /// <summary>
        /// A list value bypasses CheckVals and the inWhere duplicate rule, so a column that is
        /// already present keeps its first value. BuildWhere expects each item to be an int or a
        /// string.
        /// </summary>
        public int Add(string colName, ArrayList items, bool quotes)
        {
            int colIndex = FindIndex(colName);
            if (colIndex == -1)
            {
                this.ColumnList.Add(CheckCols(colName.ToLower()));
                this.ValueList.Add(items);
                this.QuotedList.Add(quotes);
                colIndex = this.ColumnList.Count - 1;
            }
            return colIndex;
        }

        /// <summary>
        /// Sets the operator used by BuildWhere for one entry and turns inWhere on, so later Adds
        /// of the same column append. CompareList is padded with "=" up to ndx, and an out-of-range
        /// index is ignored. For example, with three columns SetCompare(2, "&gt;=") gives "=", "=",
        /// "&gt;=". The index is usually the value returned by Add.
        /// </summary>
        public void SetCompare(int ndx, string Compare)
        {
            if (ndx < ColumnList.Count)
            {
                this.inWhere = true;
                while (CompareList.Count <= ndx)
                {
                    CompareList.Add("=");
                }
                CompareList[ndx] = Compare;
            }
        }

        public int Add(string colName, ArrayList items)
        {
            // Unlike the List<int> and HashSet<int> overloads, this one quotes its items by
            // default.
            return Add(colName, items, true);
        }
        public int SafeAdd(string colName, object o)
        {
            return Add(colName, o);
        }
        public int Add(string colName, object o)
        {
            return Add(colName, o, false);
        }
        /// <summary>
        /// Dispatches on the runtime type to the typed overloads. Other value types, such as
        /// decimal or a boxed long, become unquoted invariant text, so 12.50m is stored as 12.50.
        /// Null, DBNull and any unmatched reference type store null, unless NoNulls is set, in
        /// which case nothing is added and -1 is returned.
        /// </summary>
        public int Add(string colName, object o, bool NoNulls)
        {
            if (o!=null && !(o is DBNull))
            {
                if (o is string)
                    return Add(colName, (string)o);
                if (o is DateTime)
                    return Add(colName, (DateTime)o);
                if (o is int)
                    return Add(colName, (int)o);
                if (o is double)
                    return Add(colName, (double)o);
                if (o is bool)
                    return Add(colName, (bool)o);
                if (o is byte[])
                    return Add(colName, (byte[])o);
                if (o.GetType().IsValueType)
                {
                    try
                    {
                        return Add(colName, Convert.ToString(o, CultureInfo.InvariantCulture), false);
                    }
                    catch {  }
                }
            }
            if (!NoNulls)
                return Add(colName, "null", false);
            return -1;
        }

        public int Add(string colName, DataRow dr, string dn)
        {
            return Add(colName, dr, dn, false);
        }

        /// <summary>
        /// When ofetch returns null, nothing is added and -1 is returned even if NoNulls is false.
        /// A DBNull value is passed on to Add(object), which applies the NoNulls rule.
        /// </summary>
        public int Add(string colName, DataRow dr, string dn, bool NoNulls)
        {
            int ind = -1;
            object o = dr.ofetch(dn);
            if (o != null)
               ind = Add(colName, o, NoNulls);
            return ind;
        }

        /// <summary>
        /// Returns a copy, so changing the ArrayList does not affect the helper's own list.
        /// </summary>
        public ArrayList GetValueList()
        {
            return new ArrayList(this.ValueList.ToArray());
        }

        public ArrayList GetQuoteList()
        {
            return new ArrayList(this.QuotedList.ToArray());
        }

        /// <summary>
        /// Affects only values added after the call; values already stored keep the format of the
        /// earlier dialect.
        /// </summary>
        public void SetDataType(dbType typ)
        {
            DataSource = typ;
        }

        /// <summary>
        /// On Oracle, the table name is used directly as the sequence name. Every other dialect
        /// uses SQL Server's IDENT_CURRENT, which returns the last identity value made for that
        /// table in any session.
        /// </summary>
        public string LastAutoInc(string field, string tablename)
        {
            switch (DataSource)
            {
            case dbType.Oracle:
                return string.Format("select {0}.currval as {1} from dual", tablename, field);
            default:
                return string.Format("SELECT IDENT_CURRENT('{0}') as {1}", tablename, field);
            }
        }

        public static string NextSequence(string seqName)
        {
            // The sequence name is also the result column alias, so the caller reads the value
            // under the same name.
            return string.Format("SELECT NEXT VALUE FOR {0} AS {0}",seqName);
        }
        
        public static string CurrentSequence(string seqName)
        {
            // Reads the current value from sys.sequences by name alone, without filtering by
            // schema.
            return string.Format("SELECT current_value AS {0} FROM sys.sequences WHERE name = '{0}'",seqName);
        }

        public string LastAutoIncId(string field, string tablename)
        {
            switch (DataSource)
            {
            case dbType.Oracle:
                // For Oracle, the sequence is expected to be named <table>_id_seq.
                return string.Format("select {0}_id_seq.currval as {1} from dual", tablename, field);
            default:
                return string.Format("SELECT IDENT_CURRENT('{0}') as {1}", tablename, field);
            }
        }

        public static string timeStamp(DateTime date)
        {
            return timeStamp(date,false);
        }

        /// <summary>
        /// Wraps the date in an ODBC timestamp escape, {ts 'yyyy-MM-dd HH:mm:ss'}, with .fff
        /// milliseconds added when incMs is true.
        /// </summary>
        public static string timeStamp(DateTime date,bool incMs)
        {
            return "{ts '" + date.ToString("yyyy-MM-dd HH:mm:ss"+(incMs?".fff":"")) + "'}";
        }

        /// <summary>
        /// Oracle does not use the ODBC escape here and gets to_date instead; every other dialect
        /// gets the form without milliseconds.
        /// </summary>
        public static string timeStamp(DateTime date,dbType dbtype)
        {
            if (dbtype == dbType.Oracle)
            {
                return string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", date.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            return timeStamp(date);
        }


        public static string CreateUnion(string tableName1, string tableName2, string whereClause1, string whereClause2, string orderBy, SqlConn conn)
        {
            return CreateUnion(tableName1, tableName2, whereClause1,  whereClause2,  orderBy,  conn, 0);
        }
        /// <summary>
        /// Builds a UNION of two tables whose columns differ. Because UNION matches columns by
        /// position, every field of table 1 is paired with the same-named field of table 2 or with
        /// null, and table-2-only fields are appended with "null as name" on the table-1 side. For
        /// t1(a,b) and t2(b,c) this gives "select a,b,null as c,0 as TableNumber ... union select
        /// null,b,c,1 as TableNumber". Names are matched case-sensitively. An empty string is
        /// returned when conn is null or cannot connect.
        /// </summary>
        public static string CreateUnion(string tableName1, string tableName2, string whereClause1, string whereClause2, string orderBy, SqlConn conn, int top)
        {
            string sUnion = string.Empty;
            if (conn != null)
            {
                if (!conn.Connected())
                    conn.dbConnect();
                if (conn.Connected())
                {
                    string sAllFields1 = "select ";
                    string sAllFields2 = "select ";

                    List<string> table1Fields = new List<string>(conn.FieldList(tableName1));
                    List<string> table2Fields = new List<string>(conn.FieldList(tableName2));
                    foreach (string fldName in table1Fields)
                    {
                        sAllFields1 += (fldName + ",");
                        if (table2Fields.Contains(fldName))
                        {
                            sAllFields2 += (fldName + ",");
                            table2Fields.Remove(fldName);
                        }
                        else
                        {
                            sAllFields2 += "null,";
                        }
                    }
                    foreach (string fldName in table2Fields)
                    {
                        sAllFields2 += (fldName + ",");
                        sAllFields1 += "null as "+fldName+",";
                    }
                    sAllFields1 += "0 as TableNumber";//add extra field so we can tell what table row came from
                    sAllFields2 += "1 as TableNumber";
                    // The where-clause texts are appended as given, so each must include its own
                    // WHERE keyword if one is needed.
                    sUnion = sAllFields1 + " from " + tableName1 + " with (nolock) " + whereClause1 + " union " + sAllFields2 + " from " + tableName2+" with (nolock) "  + whereClause2;
                    // TOP is applied by wrapping the union in a subquery aliased ur. The order-by
                    // text is added after the wrap, so it sorts the outer result.
                    if (top > 0)
                        sUnion = "select top " + top.ToString() + " * from (" + sUnion + ") ur";
                    sUnion += (" " + orderBy);
                }
            }
            return sUnion;
        }
        /// <summary>
        /// On SQL Server, each CRLF becomes '+char(13)+char(10)+', so a quoted 'a&lt;CRLF&gt;b' is
        /// written as 'a'+char(13)+char(10)+'b'. This only works when the value is later placed
        /// inside quotes.
        /// </summary>
        public string FixCRLF(string Value)
        {
            if (DataSource == dbType.SqlServer)
                Value = Value.Replace("\r\n","'+char(13)+char(10)+'");
            return Value;
        }
        /// <summary>
        /// Doubles single quotes, so O'Brien becomes O''Brien inside a quoted literal.
        /// </summary>
        public static string FixUp(string Value)
        {
            return Value.Replace("'","''");
        }

        /// <summary>
        /// Quotes are doubled first; doing it after the CRLF step would also double the quotes that
        /// step adds.
        /// </summary>
        public string FixUpEx(string Value)
        {
            Value = Value.Replace("'","''");
            if (DataSource == dbType.SqlServer)
                Value = Value.Replace("\r\n","'+char(13)+char(10)+'");
            return Value;
        }

        /// <summary>
        /// Brackets only names that contain a space. Names bracketed by CheckCols contain no space
        /// and are not wrapped again.
        /// </summary>
        private string FieldFixUp(string Field)
        {
            if (Field.IndexOf(' ') >= 0)
                Field = '[' + Field + ']';
            return Field;
        }
        public string BuildCmd(string table, string suffix)
        {
            return BuildCmd(table, false, suffix);
        }
        public string BuildCmd(string table, bool insert, string suffix)
        {
            return BuildCmd(table, insert, suffix, false);
        }
        /// <summary>
        /// For an insert, the suffix is ignored and the result is "INSERT INTO table (cols) VALUES
        /// (vals)". For an update, the suffix, usually a WHERE clause, follows the SET list, and
        /// rowLock adds the SQL Server with (rowlock) hint.
        /// </summary>
        public string BuildCmd(string table, bool insert, string suffix, bool rowLock)
        {
            return (insert ? BuildInsert("INSERT INTO " + table) : BuildUpdate("UPDATE " + table + (rowLock? " with (rowlock)":""), suffix));
        }
        public string BuildCmd(string table, bool insert)
        {
            return BuildCmd(table, insert, "", false);
        }
        /// <summary>
        /// Build an SQL UPDATE Command
        /// </summary>
        /// <returns></returns>
        public string BuildUpdate(string prefix, string suffix)
        {
            // Produces prefix SET col=val,col=val followed by the suffix. A quoted or empty value
            // is escaped and wrapped in quotes, so an empty value appears as ''; unquoted values
            // such as numbers, null or GETDATE() are written as they are.
            StringBuilder sb = new StringBuilder(prefix + " SET ");
            for (int ix = 0; ix < this.ColumnList.Count; ++ix)
            {
                if (ix!=0)
                    sb.Append(",");

                sb.Append(FieldFixUp(this.ColumnList[ix]) + "=");

                string val = this.ValueList[ix].ToString();
                if (this.QuotedList[ix] || val.Length == 0)
                    sb.Append( "'" + FixUpEx(val) + "'");
                else
                    sb.Append(val);
            }
            if(suffix.Length>0)
                sb.Append(" " + suffix);
            return sb.ToString();
        }

        public string BuildUpdate(string prefix)
        {
            return BuildUpdate(prefix, "");
        }
        /// <summary>
        /// Build an SQL INSERT Command
        /// </summary>
        /// <returns></returns>
        public string BuildInsert(string prefix, string mid, string suffix)
        {
            // Writes the column list, then mid (normally VALUES), then the values in the same
            // order. Every value is cast to string, so this suits only lists filled with text
            // values. The suffix follows the closing parenthesis with no space added.
            StringBuilder sb = new StringBuilder(prefix + " (");
            for (int ix = 0; ix < this.ColumnList.Count; ++ix)
            {
                if (ix != 0)
                    sb.Append(",");
                sb.Append(FieldFixUp(this.ColumnList[ix]));
            }

            sb.Append(") " + mid + " (");
            for (int ix = 0; ix < this.ValueList.Count; ++ix)
            {
                if (ix != 0)
                    sb.Append(",");

                string val = (string)this.ValueList[ix];
                if (this.QuotedList[ix] || val.Length==0)
                    sb.Append("'" + FixUpEx(val) + "'");
                else
                    sb.Append(val);
            }
            return sb.Append(")"+suffix).ToString();
        }

        public string BuildInsert(string prefix, string mid)
        {
            return BuildInsert(prefix, mid, "");
        }

        public string BuildInsert(string prefix)
        {
            return BuildInsert(prefix, "VALUES", "");
        }

        /// <summary>
        /// Joins the conditions with "and". A list value becomes col in (...), with int items
        /// unquoted and string items quoted when the entry's flag is set. Other entries use their
        /// CompareList operator, or "=" by default, with no spaces added, so "&gt;=" gives d&gt;=5.
        /// An "=" test against an unquoted null becomes " is ", so a=5, b='x' and c null give "a=5
        /// and b='x' and c is null".
        /// </summary>
        public string BuildWhere(string prefix, string suffix)
        {
            string link;
            string compare;
            string valx;

            StringBuilder sb = new StringBuilder("");
            if(prefix.Length>0)
                sb.Append(prefix + " ");

            for (int ix = 0; ix < ColumnList.Count; ++ix)
            {
                if (ix != 0)
                {
                    link = "and";
                    sb.Append(" " + link + " ");
                }
                if (ValueList[ix] is ArrayList)
                {
                    ArrayList items = (ArrayList)ValueList[ix];
                    string all = "";
                    for (int cnt = 0; cnt < items.Count; ++cnt)
                    {
                        if (items[cnt] is int)
                            valx = ((int)items[cnt]).ToString();
                        else
                            valx = (string)items[cnt];
                        if (QuotedList[ix] || valx.Length == 0)
                            valx = "'" + FixUpEx(valx) + "'";
                        if (cnt > 0)
                            all = all + ",";
                        all = all + valx;
                    }
                    sb.Append(FieldFixUp(ColumnList[ix])+" in (" + all + ")");
                }
                else
                {
                    //Check for Compare type
                    if (ix < CompareList.Count)
                        compare = CompareList[ix];
                    else
                        compare = "=";
                    valx = (string)ValueList[ix];
                    if (compare == "=" && valx.ToLower() == "null" && !QuotedList[ix])
                        compare = " is ";
                    sb.Append(FieldFixUp(ColumnList[ix]) + compare);
                    if (QuotedList[ix] || valx.Length == 0)
                        sb.Append("'" + FixUpEx(valx) + "'");
                    else
                        sb.Append(valx);
                }
            }

            if (suffix.Length > 0)
                sb.Append(" " + suffix);
            return sb.ToString();
        }

        public string BuildWhere()
        {
            return BuildWhere("", "");
        }

        public string BuildWhere(string prefix)
        {
            return BuildWhere(prefix, "");
        }

        /// <summary>
        /// Estimates the rendered length of the values: each value's length plus 2 for its quotes.
        /// Quoted "abc" and unquoted "5" give 5 + 1 = 6. Escaped characters are not counted.
        /// </summary>
        public int DataSize()
        {
            int size = 0;
            for (int ix = 0; ix < ValueList.Count; ++ix)
            {
                int fs = ((string)ValueList[ix]).Length;
                if (QuotedList[ix] || fs == 0)
                    fs += 2;
                size += fs;
            }
            return size;
        }

        /// <summary>
        /// Same quoting rules as BuildInsert, but values are separated by ", " with no parentheses,
        /// for use in caller-built statements.
        /// </summary>
        public string BuildValues()
        {
            string values = "";
            for (int ix = 0; ix < ValueList.Count; ++ix)
            {
                if (ix != 0)
                    values += ", ";

                string val = (string)ValueList[ix];
                if (QuotedList[ix] || val.Length==0)
                    values = values + "'" + FixUpEx(val) + "'";
                else
                    values += val;
            }
            return values;
        }

        /// <summary>
        /// Returns this helper's columns that are missing from qcmp or whose text differs there; a
        /// null qcmp returns every column. Columns that appear only in qcmp are not reported, and
        /// values are compared as strings.
        /// </summary>
        public string[] Compare(SqlHelper qcmp)
        {
            List<string> diff=new List<string>();
            for (int ix = 0; ix < ColumnList.Count; ++ix)
            {
                bool noCmp = true;
                if (qcmp != null)
                {
                    int cmpIndex = qcmp.FindIndex(ColumnList[ix]);
                    if (cmpIndex >= 0)
                        noCmp = ((string)qcmp.ValueList[cmpIndex] != (string)ValueList[ix]);
                }
                if (noCmp)
                    diff.Add(ColumnList[ix]);
            }
            return diff.ToArray();
        }
        #endregion
    }
}
