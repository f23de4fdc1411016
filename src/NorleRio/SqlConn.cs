/*
 * Wraps one ODBC connection together with an optional read-committed transaction and a list of
 * SqlStmt objects, which Close shuts down along with the connection. The connection string comes
 * from a config connection-string entry, or from the raw ConfigStr text. It is then extended with
 * a user and a decrypted password from the applicationSettings section when the three setting keys
 * are present. Schema lookups first read the driver's Restrictions collection once to learn which
 * slot holds the owner or table restriction for each collection, then build restriction arrays for
 * GetSchema. The table, column and index helpers all rest on those lookups, with
 * INFORMATION_SCHEMA queries as a fallback when the driver returns nothing.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.Common;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace NorleRio {
    public class SqlConn {
        /// <summary>
        /// Keys into the LoadSettings dictionary used by buildConnStr: the first holds a two-part
        /// "key=...;key=..." template whose key names are reused, the second supplies the user
        /// value, and the third supplies the text passed to myEncoder.Decrypt for the password.
        /// </summary>
        public const string USER_PASS_APP_KEY = "myExtraSettings";
        public const string USER_APP_KEY = "Cypher";
        public const string PASS_APP_KEY = "CypherData";
        /// <summary>
        /// Lower-case names matched against the CollectionName and RestrictionName columns of the
        /// driver's Restrictions rows; the first pair serves table and view listing, the detail
        /// pair serves column and index lookups.
        /// </summary>
        private static string[] fCollectionNames = new string[] {"tables", "views"};
        private static string[] fRestrictionNames = new string[] {"owner", "table_schema", "table_schem", "databasename"};
        private static string[] fDetailCollectionNames = new string[] { "columns", "indexcolumns", "indexes" };
        private static string[] fDetailRestrictionNames = new string[] { "table", "tablename", "table_name" };

        /// <summary>
        /// Positional restriction layout for one collection: each slot before a recorded
        /// restriction's RestrictionNumber is null, so the list length equals the number of values
        /// GetSchema needs to reach that restriction.
        /// </summary>
        private class schemaLayout {
            public string schemaName;
            public System.Collections.ArrayList Restrictions;
        }

        /// <summary>
        /// Owned connection; Close disposes it, and a non-null value makes dbConnect only reopen
        /// instead of resolving the connection string again.
        /// </summary>
        private OdbcConnection connDb;
        /// <summary>
        /// Non-null only between StartTransaction and EndTransaction.
        /// </summary>
        private OdbcTransaction trans;

        /// <summary>
        /// Final connection string handed to OdbcConnection, with any credentials appended;
        /// getConnKey parses it, and it survives Close so a later dbConnect can reuse it.
        /// </summary>
        public String ConnectionData = String.Empty;
        public int defTimeOut = 120;
        public int maxErrMess = -1;
        /// <summary>
        /// Optional sink for error text; when it is null, failures show only in LastError or are
        /// swallowed.
        /// </summary>
        public MessLog Mess;
        public String LastError = String.Empty;
        public String ConfigStr = String.Empty;
        public bool ignoreDupErr;
        /// <summary>
        /// Slots of registered statements; RemoveStmt nulls a slot rather than shrinking the list,
        /// and AddStmt refills the first null slot.
        /// </summary>
        private List<SqlStmt> stmts = new List<SqlStmt>();
        private List<schemaLayout> SchemaLayouts = new List<schemaLayout>();




        /// <summary>
        /// The name or string is only stored here; it is resolved on the first dbConnect.
        /// </summary>
        public SqlConn(string connStr) { ConfigStr = connStr;}

        public SqlConn() { }

        public OdbcConnection dbConnection { get { return connDb; } }

        /// <summary>
        /// Any open transaction is committed first, so transactions never nest; with no connection
        /// object trans stays null, and a failed begin is only reported through Mess.
        /// </summary>
        public void StartTransaction() {
            EndTransaction();
            if (connDb != null) {
                try {
                    trans = connDb.BeginTransaction(IsolationLevel.ReadCommitted);
                }
                catch (Exception ex) {
                    if (Mess != null) { Mess.Flush("StartTransaction: " + ex.Message); }
                }
            }
        }


        /// <summary>
        /// Returns true when no transaction was open. On a failed commit it returns false and sets
        /// LastError, but the transaction is disposed and cleared either way, so the next
        /// StartTransaction starts clean.
        /// </summary>
        public bool EndTransaction() {
            bool committed = true;
            if (trans != null) {
                try {
                    trans.Commit();
                }
                catch (Exception ex) {
                    committed = false;
                    LastError = ex.Message;
                    if (Mess != null) { Mess.Flush("EndTransaction: " + ex.Message); }
                }
                trans.Dispose();
                trans = null;
            }
            return committed;
        }

        public bool InTransaction() { return (trans != null); }

        public OdbcTransaction GetTransaction() { return trans; }

        /// <summary>
        /// There is no duplicate check, so adding the same statement twice fills two slots.
        /// </summary>
        public void AddStmt(SqlStmt stmt) {
            bool found = false;
            for (int ix = 0; ix < stmts.Count; ix++) {
                if (stmts[ix] == null) {
                    stmts[ix] = stmt;
                    found = true;
                    break;
                }
            }
            if (!found) { stmts.Add(stmt); }
        }

        /// <summary>
        /// Matches by reference and clears only the first matching slot.
        /// </summary>
        public void RemoveStmt(SqlStmt stmt) {
            for (int ix = 0; ix < stmts.Count; ix++) {
                if (stmts[ix] == stmt) {
                    stmts[ix] = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Defaults to the local named instance .\SqlExpress.
        /// </summary>
        public static string buildExpressConn(string catalog) {
            return buildExpressConn(catalog, @".\SqlExpress");
        }

        public static string buildExpressConn(string catalog, string instance) {

            // Placeholder {0} is the catalog and {1} the instance; buildExpressConn("Sales")
            // yields "Data Source=.\SqlExpress;MultipleActiveResultSets=True;Persist Security
            // Info=True;Initial Catalog=Sales;Trusted_connection=True".
            return string.Format("Data Source={1};" +
                "MultipleActiveResultSets=True;" +
                "Persist Security Info=True;" +
                "Initial Catalog={0};" +
                "Trusted_connection=True", catalog, instance);
        }

        public static Dictionary<string, string> LoadSettings() { return LoadSettings(String.Empty); }

        /// <summary>
        /// An empty name opens the config belonging to the executing assembly's file; any other
        /// name opens that file as a mapped exe config. Only the first ClientSettingsSection under
        /// applicationSettings whose name ends in ".Settings" (case-insensitive) is read, taking
        /// each setting's serialized inner text as the value. The result is an empty dictionary
        /// when the group is missing, and a repeated setting name makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, string> LoadSettings(string cfgFileName) {
            Dictionary<string, string> list = new Dictionary<string, string>();
            Configuration cfg;
            if (cfgFileName != String.Empty) {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = cfgFileName;
                cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            } else {
                cfg = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            }

            ConfigurationSectionGroup appSettings = cfg.GetSectionGroup("applicationSettings");
            if (appSettings != null) {
                foreach (ConfigurationSection sect in appSettings.Sections) {
                    if (sect is ClientSettingsSection && sect.SectionInformation.Name.EndsWith(".Settings", true, CultureInfo.CurrentCulture)) {
                        foreach (SettingElement elem in ((ClientSettingsSection)sect).Settings) {
                            list.Add(elem.Name, elem.Value.ValueXml.InnerText);
                        }
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Credentials are appended only when the template, the user key and the password key all
        /// exist and the template splits into at least two parts. Only the text before '=' in each
        /// of the first two parts is reused. Example: template "User ID=x;Password=y", user "app",
        /// input "DSN=Main" gives "DSN=Main;User ID=app;Password=" plus the decrypted text. A null
        /// cString throws at Trim.
        /// </summary>
        public static string buildConnStr(string cString) {
            string str = cString.Trim();
            // check for special tag User/Pass special key -- adds decrypted user/pass to connection string.

            Dictionary<string, string> extra = SqlConn.LoadSettings();

            if (extra.Count > 0 && extra.ContainsKey(USER_PASS_APP_KEY)) {
                string[] data = extra[USER_PASS_APP_KEY].Split(';');
                if (data.Length < 1) {
                    string tmp = "User ID=;Password=";
                    data = tmp.Split(';');
                }
                if (data.Length > 1 && extra.ContainsKey(USER_APP_KEY) && extra.ContainsKey(PASS_APP_KEY)) {
                    string build = string.Empty;
                    string[] ids = data[0].Split('=');
                    if (ids.Length > 0) {
                        build = ids[0] + '=' + extra[USER_APP_KEY];
                        ids = data[1].Split('=');
                        if (ids.Length > 0) {
                            build += ';' + ids[0] + '=' + myEncoder.Decrypt(extra[PASS_APP_KEY]);
                            if (!str.EndsWith(";")) { str += ';'; }
                            str = str + build;
                        }
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// On the first call: a non-empty configString is looked up as a config entry; otherwise
        /// ConfigStr is looked up, but only while ConnectionData is still empty. An empty lookup
        /// falls back to ConfigStr itself when it contains "data source=" or "database=", and
        /// credentials are then appended before opening. Later calls only reopen a closed
        /// connection. Returns whether the connection is open, leaving the cause of any failure in
        /// LastError.
        /// </summary>
        public bool dbConnect(string configString) {
            if (connDb == null) {
                try {
                    if (configString == String.Empty) {
                        if (ConnectionData == String.Empty) {
                            ConnectionData = GetConnectionString(ConfigStr);
                        }
                    } else {
                        ConnectionData = GetConnectionString(configString);
                    }
                    if (ConnectionData == String.Empty) {
                        // try building with config
                        if (ConfigStr.ToLower().Contains("data source=") || ConfigStr.ToLower().Contains("database=")) {
                            ConnectionData = ConfigStr;
                        }
                    }
					ConnectionData = buildConnStr(ConnectionData);
                    // connDb is assigned before Open, so if Open throws, the object stays set, and
                    // later calls take the reopen branch instead of resolving the string again.
                    connDb = new OdbcConnection(ConnectionData);
                    connDb.Open();
                } catch (Exception ex) {
                    LastError = ex.Message;
                    if (Mess != null) { Mess.Flush("dbConnect: " + ex.Message); }
                }
            } else {
                try {
                    if (connDb.State == ConnectionState.Closed) { connDb.Open(); }
                } catch (Exception ex) {
                    LastError = ex.Message;
                    if (Mess != null) { Mess.Flush("dbConnect: " + ex.Message); }
                }
            }
            bool isConn = false;
            if (connDb != null) {
                isConn = (connDb.State == ConnectionState.Open);
            }

            return isConn;
        }


        public bool dbConnect() { return dbConnect(String.Empty); }

        public bool Connected() { return (connDb != null && connDb.State == ConnectionState.Open); }

        /// <summary>
        /// The order matters: any pending transaction is committed before the statements and
        /// connection go away. Each statement is closed with Close(false), and the list is emptied.
        /// </summary>
        public void Close() {
            EndTransaction();
            foreach (SqlStmt stmt in stmts) {
                if (stmt != null) { stmt.Close(false); }
            }
            stmts.Clear();
            if (connDb != null) {
                connDb.Close();
                connDb.Dispose();
                connDb = null;
            }
        }

        /// <summary>
        /// Drops everything up to the first dot, then all brackets: "[dbo].[Orders]" gives
        /// "Orders", and "db.dbo.T" gives "dbo.T". A leading dot at index 0 is kept.
        /// </summary>
        public String FixUpTable(String tableName) {
            String table = tableName;
            int i = table.IndexOf(".");
            if (i > 0) { table = table.Substring(i + 1); }
            table = table.Replace("[", "").Replace("]", "");
            return table;
        }

        /// <summary>
        /// Case-insensitive name match for FindIndex; layouts are stored lower-case, while callers
        /// pass mixed case such as "Tables" or "IndexColumns".
        /// </summary>
        private static Predicate<schemaLayout> ByName(string  name) {
            return
                delegate(schemaLayout sl) {
                    return string.Compare(sl.schemaName, name, true) == 0;
                };
        }

        /// <summary>
        /// Rebuilds the layout cache from the driver's Restrictions collection, so it needs
        /// dbConnection to be set. Each row is tried first against the table/view lists and then
        /// against the column/index lists.
        /// </summary>
        public void SetupRestrictions() {
            SchemaLayouts.Clear();
            DataTable schema = dbConnection.GetSchema("Restrictions");
            if (schema != null) {
                List<string> RestrictionNames = new List<string>(fRestrictionNames);
                List<string> CollectionNames = new List<string>(fCollectionNames);
                List<string> DetailRestrictionNames = new List<string>(fDetailRestrictionNames);
                List<string> DetailCollectionNames = new List<string>(fDetailCollectionNames);

                foreach (DataRow row in schema.Rows) {
                    String schemaName = row.fetch("CollectionName").ToLower();
                    // Try 0 uses the table/view lists and try 1 the detail lists; a row is
                    // recorded under the first list pair whose collection name matches.
                    for (int tried=0;tried<2;tried++) {
                        List<string> Collections, Restrictions;
                        if (tried==0) {
                            Collections = CollectionNames;
                            Restrictions = RestrictionNames;
                        } else {
                            Collections = DetailCollectionNames;
                            Restrictions = DetailRestrictionNames;
                        }
                        if (Collections.Contains(schemaName)) {
                            String restriction = row.fetch("RestrictionName").ToLower();
                            // The collection matched but the restriction name is not one of
                            // interest, so the row is dropped without trying the other list pair.
                            if (!Restrictions.Contains(restriction)) { break; }
                            int ix = SchemaLayouts.FindIndex(ByName(schemaName));
                            if (ix < 0) {
                                schemaLayout sm = new schemaLayout();
                                sm.schemaName = schemaName;
                                sm.Restrictions = new System.Collections.ArrayList();
                                SchemaLayouts.Add(sm);
                                // The new layout is the last element, so this search finds it at
                                // Count - 1.
                                ix = SchemaLayouts.FindIndex(ByName(schemaName));
                            }
                            // RestrictionNumber is 1-based; a "table" restriction numbered 3 on
                            // "columns" produces [null, null, "table"].
                            int rNumber = row.ifetch("RestrictionNumber");
                            rNumber--;
                            for (int ri = 0; ri < rNumber; ri++) {
                                SchemaLayouts[ix].Restrictions.Add(null);
                            }
                            SchemaLayouts[ix].Restrictions.Add(restriction);
                            break;
                        }
                    }
                }
            }
        }


        private string[] GetRestrictions(ref String sname, string rest) {
            string rname = String.Empty;
            return GetRestrictions(ref sname, rest, ref rname);
        }

        /// <summary>
        /// Builds the layout cache on first use. It copies the cached slots so the cache itself is
        /// never changed, puts rest in the last slot, and returns through rname the restriction
        /// name that slot held. An unknown collection gives an empty array, which callers treat as
        /// "query without restrictions". sname is ref because it may be rewritten to "Indexes", and
        /// the caller must then query that collection.
        /// </summary>
        private string[] GetRestrictions(ref String sname, string rest, ref String rname) {
            if (SchemaLayouts.Count == 0) { SetupRestrictions(); }
            string[] result = new string[0];
            rname = String.Empty;
            int ix = SchemaLayouts.FindIndex(ByName(sname));
            #region handle exception on Indexed
            if (ix < 0 && sname == "IndexColumns") {
                // Indexes, Columns also has Indexes as a restriction
                sname = "Indexes";
                ix = SchemaLayouts.FindIndex(ByName(sname));
            }
            #endregion
            if (ix >= 0) {
                System.Collections.ArrayList restrics = new System.Collections.ArrayList(SchemaLayouts[ix].Restrictions);
                if (restrics.Count > 0) {
                    rname = restrics[restrics.Count - 1].ToString();
                    restrics[restrics.Count - 1] = rest;
                    result = (String[])restrics.ToArray(typeof(string));
                }
            }
            return result;
        }


        public String[] GetTableNames() {
            return GetTableNames(false, String.Empty, false);
        }

        public String[] GetTableNames(Boolean view) {
            return GetTableNames(view, String.Empty, false);
        }

        public String[] GetTableNames(String owner) {
            return GetTableNames(false, owner, false);
        }

        public String[] GetTableNames(Boolean view, String owner) {
            return GetTableNames(view, owner, false);
        }

        /// <summary>
        /// Compares against unqualified names only, ignoring case.
        /// </summary>
        public Boolean tableExists(String tableName) {
            return (GetTableNames().Contains<String>(tableName, StringComparer.OrdinalIgnoreCase));
        }

        public Boolean indexExists(String tableName,String indexName) {
            return (GetIndexNames(tableName).Contains<String>(indexName, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Distinct index names, lower-cased, in the order the schema rows arrive.
        /// </summary>
        public String[] GetIndexNames(String tableName) {
            List<String> indexNames = new List<string>();
            DataTable dt = GetSchema(tableName, true);
            foreach (DataRow row in dt.Rows) {
                String iName = row.fetch("index_name").ToLower();
                if (!indexNames.Contains(iName)) { indexNames.Add(iName); }
            }
            return indexNames.ToArray();
        }

        /// <summary>
        /// Return the schema table name for a specified database connection.  Name is version dependant
        /// </summary>
        public String[] GetTableNames(Boolean view, String owner, Boolean all) {
            // When an owner restriction returns no rows, the query is repeated unrestricted, so an
            // unknown owner lists every table. With all set, the owner is ignored, and each name
            // is prefixed by the value found in the column named after the restriction, as in
            // "dbo.Orders". Any exception is swallowed, returning the names collected so far.
            List<String> result = new List<String>();
            try {
                if (!Connected()) { dbConnect(); }
                DataTable schema = null;
                String schemaName = view ? "Views" : "Tables";
                String rname = String.Empty;
                string[] restrict = GetRestrictions(ref schemaName, owner, ref rname);
                if (all || restrict.Length == 0) {
                    schema = dbConnection.GetSchema(schemaName);
                } else {
                    schema = dbConnection.GetSchema(schemaName, restrict);
                    if (schema.Rows.Count == 0) {
                        schema = dbConnection.GetSchema(schemaName);
                    }
                }
                foreach (DataRow row in schema.Rows) {
                    String name;
                    if (all) {
                        name = row.sfetch(rname); if (name.Length > 0) { name = name + "."; }
                    } else { name = String.Empty; }
                    const String tField = "TABLE_NAME";
                    Boolean addIn = true;
                    // Table listings from drivers that put views in the same collection are
                    // filtered by TABLE_TYPE; view listings keep every row.
                    if (!view) {
                        // if normal table, remove views if exists. Otherwise include all records
                        addIn = row.sfetch("TABLE_TYPE").ToLower() != "view";
                    }
                    if (addIn) {
                        result.Add(name + row.sfetch(tField));
                    }
                }
            }
            catch { }
            return result.ToArray();
        }

     

        /// <summary>
        /// Queries Tables with the table name in the third restriction slot and takes the second
        /// column of the first row; the result is empty when there are no rows or the value is
        /// DBNull.
        /// </summary>
        public String GetOwner(String tableName) {
            String result = String.Empty;
            DataTable schema = dbConnection.GetSchema("Tables", new string[] { null, null, tableName });
            if (schema.Rows.Count > 0) {
                if (!Convert.IsDBNull(schema.Rows[0][1])) { result = myConvert.ToString(schema.Rows[0][1]); }
            }
            return result;
        }
        public DataTable GetSchema(String tableName) { return GetSchema(tableName, false); }

        /// <summary>
        /// Same rows as GetSchema, converted to string arrays by myConvert.
        /// </summary>
        public String[][] GetSchemasa(String tableName) {
            return myConvert.DataTableToStringArray(GetSchema(tableName, false));
        }

        public String[][] GetSchemasa(String tableName, bool index) {
            return myConvert.DataTableToStringArray(GetSchema(tableName, index));
        }

        /// <summary>
        /// Checks fields to see if matches index.  If only the last entry matches an ID, will return 2.
        /// If array + ID, returns 3
        /// If perfect match, returns 1
        /// 0 if no match
        /// </summary>
        private int checkFields(List<String> nFields, String[] fields) {
            // Example: for index columns [a, b], fields [a, b] give 1 and fields [b, a] give 3.
            // For index [a, id], fields [a] give 2 because only the missing id column is
            // unmatched. Any field that is not in the index, or fewer fields than columns without
            // that id case, gives 0. Fields are lower-cased before comparing, and nFields are
            // already lower-case.
            int result = 0;
            if (nFields.Count > 0) {
                bool sorted = true;
                int count = 0;
                Boolean ok = true; 
                foreach (String field in fields) {
                    if (nFields.Contains(field.ToLower())) {
                        if ((nFields.Count() <= count)||(nFields[count] != field.ToLower())) {
                            sorted = false;
                        }
                        count++;
                    } else {
                        ok = false;
                        break;
                    }
                }
                if (ok) {
                    if (count == nFields.Count()) {
                        result = sorted ? 1 : 3;
                    }
                    else if ((count == (nFields.Count() - 1)) && nFields.Contains("id") && !fields.Contains<String>("id"))
                    {
                        result = 2;
                    }
                }
            }
            return result;
        }

        public String checkIndex(String tableName, String[] fields) { int idInc; return checkIndex(tableName, fields, out idInc, String.Empty); }

        public String checkIndex(String tableName, String[] fields, out int idInc) { return checkIndex(tableName, fields, out idInc, String.Empty); }

        /// <summary>
        /// Walks index-column rows, which GetSchema sorts by INDEX_NAME and ORDINAL_POSITION when
        /// it can, so each index's columns arrive together and in key order. Each group is scored
        /// when the name changes, and the final group is scored after the loop. An exact match (1)
        /// stops the search, and the index named excludeName is skipped. Empty fields return ""
        /// with idInc 0.
        /// </summary>
        public String checkIndex(String tableName, String[] fields, out int idInc, String excludeName) {
            idInc = 0;
            String result = String.Empty;
            if (fields.Length > 0) {
                // Sentinel meaning no group has started yet, so the first row does not trigger
                // scoring of an empty group.
                String iName = "-=-=-";
                int lr = 0;
                List<String> nFields = new List<string>();

                DataTable schema = GetSchema(tableName, true);

                foreach (DataRow row in schema.Rows) {
                    String newIdx = row["index_name"].ToString().ToLower();
                    if (newIdx != iName) {
                        if (iName != "-=-=-") {
                            if (iName != excludeName.ToLower()) {
                                lr = checkFields(nFields, fields);
                                if (lr > 0) {
                                    idInc = lr;
                                    result = iName;
                                    if (lr == 1) { break; }
                                }
                            }
                        }
                        iName = newIdx;
                        nFields.Clear();
                    }
                    String field = row["column_name"].ToString().ToLower();
                    nFields.Add(field);
                }
                // The last group never sees a name change, so it is scored here unless an exact
                // match was already found. It replaces an earlier partial match only when it
                // matches exactly.
                if ((idInc != 1)&&(iName != excludeName.ToLower())) {
                    lr = checkFields(nFields, fields);
                    if (lr > 0) {
                        idInc = lr;
                        if ((lr == 1) || (result == String.Empty)) { result = iName; }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the value of the first key found among "user id", "uid" and "user", in the
        /// builder's key order.
        /// </summary>
        private String GetUser() {
            return getConnKey(new String[] {"user id", "uid", "user"});
        }

        public String getConnKey(String key) {
            return getConnKey(new String[] { key });
        }

        /// <summary>
        /// Parses ConnectionData and compares keys ignoring case, returning the first hit in the
        /// builder's key order, or empty when none matches. A malformed ConnectionData makes the
        /// ConnectionString assignment throw.
        /// </summary>
        public String getConnKey(String[] keys) {
            DbConnectionStringBuilder db = new DbConnectionStringBuilder();
            db.ConnectionString = ConnectionData;
            foreach (string item in db.Keys) {
                foreach (String key in keys) {
                    if (item.ToLower() == key.ToLower()) {
                        return (String)db[item];
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Connects if needed, strips any owner and brackets, and queries Columns or IndexColumns
        /// with the table name in the last restriction slot. If that yields nothing, or no layout
        /// exists, it falls back to INFORMATION_SCHEMA. The result is sorted when an
        /// ORDINAL_POSITION column exists. Any outer failure is reported and an empty table is
        /// returned.
        /// </summary>
        public DataTable GetSchema(String tableName, Boolean index) {
            DataTable schema = new DataTable();
            try {
                if (!Connected()) {
                    dbConnect();
                }
                tableName = FixUpTable(tableName);
                String schemaName = index ? "IndexColumns" : "Columns";
                string[] restrict = GetRestrictions(ref schemaName, tableName);
                if (restrict.Length > 0) {
                    schema = dbConnection.GetSchema(schemaName, restrict);
                }
                if (schema == null || schema.Rows == null || schema.Rows.Count == 0) {
                    if (schema == null) { schema = new DataTable(); }
                    SqlStmt sql = new SqlStmt(this);
                    try {
                        try {
                            // The table name is embedded with its quotes doubled, so "Sale's"
                            // becomes 'Sale''s'. Query or load failures are swallowed and leave
                            // the table empty, and the statement is always closed.
                            sql.DoSQLnr(String.Format("SELECT * FROM INFORMATION_SCHEMA.{0} WHERE TABLE_NAME='{1}'", (index ? "INDEXES" : "COLUMNS"), tableName.Replace("'", "''")));
                            schema.BeginLoadData();
                            try { schema.Load(sql.Reader); } finally { schema.EndLoadData(); }
                        }
                        catch { }
                    }
                    finally {
                        sql.Close();
                    }
                }
                // Needs at least two slots because the slot before the table name is overwritten.
                // For example, [null, null, "Orders"] with owner "dbo" becomes [null, "dbo",
                // "Orders"], and the query then goes to "Indexes".
                if (index && schema.Rows.Count == 0 && restrict.Length > 1) {
                    // no indexes perhaps table is owned by somebody else, try to get the right ownership
                    String owner = GetOwner(tableName);
                    if (owner.Length > 0) {
                        restrict[restrict.Length - 2] = owner;
                        schema = dbConnection.GetSchema("Indexes", restrict);
                    }
                }
                try {
                    if (schema.Columns.Contains("ORDINAL_POSITION")) {
                        if (index) {
                            schema.DefaultView.Sort = "INDEX_NAME,ORDINAL_POSITION";
                        } else {
                            schema.DefaultView.Sort = "ORDINAL_POSITION";
                        }
                        // ToTable materializes the sorted view, so callers iterating Rows see the
                        // sorted order. The grouping in checkIndex depends on this.
                        schema = schema.DefaultView.ToTable();
                    }
                }
                catch { }
            }
            catch (Exception ex) {
                if (Mess != null) { Mess.Flush("FieldList: " + ex.Message); }
                schema = new DataTable();
            }
            return schema;
        }

        /// <summary>
        /// Maps each lower-cased column name to its lower-cased DATA_TYPE. A repeated name or a
        /// missing column ends the loop silently, returning the entries added so far.
        /// </summary>
        public Dictionary<String,String> TableLayout(String Table) {
            Dictionary<String, String> result = new Dictionary<string, string>();
            DataTable dbTable = GetSchema(Table);
            try {
                foreach (DataRow row in dbTable.Rows) {
                    result.Add(row["COLUMN_NAME"].ToString().ToLower(), row["DATA_TYPE"].ToString().ToLower());
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Lower-cased column names in schema order; a missing COLUMN_NAME column stops the loop,
        /// keeping the names collected so far.
        /// </summary>
        public String[] FieldList(String Table) {
            List<String> result = new List<string>();
            DataTable dbTable = GetSchema(Table);
            try {
                foreach (DataRow row in dbTable.Rows) {
                    result.Add(row["COLUMN_NAME"].ToString().ToLower());
                }
            }
            catch { }
            return result.ToArray();
        }

        /// <summary>
        /// Case-insensitive match on COLUMN_NAME; false when the schema lookup fails and returns an
        /// empty table.
        /// </summary>
        public Boolean FieldExist(String Table, String Field) {
            Boolean result = false;
            DataTable dbTable = GetSchema(Table);
            foreach (DataRow row in dbTable.Rows) {
                if (row.sfetch("COLUMN_NAME").ToLower() == Field.ToLower()) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        private string GetConnectionString() {
            return GetConnectionString(String.Empty);
        }

        /// <summary>
        /// An empty name means "connectionString". An exact lookup is tried first, then a substring
        /// match over the exe config's entries, then over ConfigurationManager's entries. The first
        /// containing name wins, so "Main" can match "MainBackup". Returns empty when nothing
        /// matches.
        /// </summary>
        private string GetConnectionString(String ConnectName) {
            if (ConnectName == String.Empty) { ConnectName = "connectionString"; }
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectName];
            if (settings == null) {
                try {
                    Configuration master = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    for (int i = 0; i < master.ConnectionStrings.ConnectionStrings.Count; i++) {
                        if (master.ConnectionStrings.ConnectionStrings[i].Name.Contains(ConnectName)) {
                            settings = master.ConnectionStrings.ConnectionStrings[i];
                            break;
                        }
                    }
                }
                catch { }
                if (settings == null) {
                    try {
                        for (int i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++) {
                            if (ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName)) {
                                settings = ConfigurationManager.ConnectionStrings[i];
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            if (settings != null) { return settings.ConnectionString; }
            return String.Empty;
        }

        
        
        /// <summary>
        /// Wraps an existing connection; ConnectionData stays empty, so getConnKey returns empty
        /// and dbConnect only reopens this connection when it is closed.
        /// </summary>
        public SqlConn(OdbcConnection cDb) {
            connDb = cDb;
        }
    }
}
