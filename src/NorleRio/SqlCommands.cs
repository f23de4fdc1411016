/*
 * Builds SQL Server command strings for creating and dropping indexes, adding or altering columns,
 * reading a column's maximum value, and switching IDENTITY_INSERT. Every builder handles the table
 * name the same way: a name containing a dot is inserted as given, and any other name is wrapped
 * in square brackets.
 */
using System;
using System.Linq;

namespace NorleRio
{
    public static class SqlCommands
    {
        public static string CreateIndex(string name, string table, string fields)
        {
            string sql = "CREATE INDEX [" + name + "] ON ";
            // A name with a dot such as dbo.Orders is taken to be already qualified and is kept as
            // written, while a plain name such as Orders becomes [Orders].
            if (table.Contains('.'))
                sql += table;
            else
                sql += ("[" + table + "]");
            // The field list is inserted as given, so the caller supplies the complete column list
            // text, for example "a, b DESC".
            sql += (" (" + fields + ")");
            return sql;
        }
        public static string DropIndex(string name, string table)
        {
            string sql = "DROP INDEX ";
            if (table.Contains('.'))
                sql += table;
            else
                sql += ("[" + table + "]");
            // Produces the table.[index] form, for example DROP INDEX [Orders].[ix_date].
            sql += ".[" + name + "]";
            return sql;
        }

        private static string ModifyColumn(string table, string column, string colDesc, bool Alter)
        {
            string sql = "ALTER TABLE ";
            if (table.Contains('.'))
                sql += table;
            else
                sql += ("[" + table + "]");
            // The same table prefix serves both statements, and the flag picks ALTER COLUMN or ADD
            // before the bracketed column and its type text.
            if (Alter)
                sql += " ALTER COLUMN ";
            else
                sql += " ADD ";
            sql += "[" + column + "] " + colDesc;
            return sql;
        }
        public static string AddColumn(string table, string column, string colDesc)
        {
            return ModifyColumn(table, column, colDesc, false);
        }
        public static string AlterColumn(string table, string column, string colDesc)
        {
            return ModifyColumn(table, column, colDesc, true);
        }

        public static string GetMaxID(string table, string IDColumn)
        {
            // The result column is aliased "last", so a caller reads the maximum from that column
            // name.
            string sql = "SELECT MAX([" + IDColumn + "]) AS last FROM ";
            if (table.Contains('.'))
                sql += table;
            else
                sql += ("[" + table + "]");
            return sql;
        }

        #region IdentityInsert
        public static string SetIdentityInsert(string table, bool on)
        {
            string sql = "SET IDENTITY_INSERT ";
            if (table.Contains('.'))
                sql += table;
            else
                sql += ("[" + table + "]");
            // Only ON or OFF is appended, so each call changes the setting for one table.
            if (on)
                sql += " ON";
            else
                sql += " OFF";
            return sql;
        }
        #endregion
    }
}
