/*
 * Moves tabular data between SQL Server and SQLite. One path writes every table of an in-memory
 * DataSet into a SQLite file: it creates each table from the .NET column types, then inserts the
 * rows one at a time with named parameters. Another path streams a SQL Server query into an
 * existing SQLite table through one reused parameterized INSERT, and a companion builds a SQLite
 * CREATE TABLE script from SQL Server's system tables. In the other direction, DataTables are
 * bulk-copied into SQL Server after local-only columns are dropped and the remaining columns are
 * checked against the target. Small helpers run a scalar query and create an index.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AndroidImportService
{
    /// <summary>
    /// Holds only static helpers and keeps no state, so each call depends only on the connections
    /// and strings it is passed.
    /// </summary>
    public class CSQLSQLite
    {
        /// <summary>
        /// Errors are written to the console and rethrown, so a failed conversion may leave a
        /// partly built file but the caller is told.
        /// </summary>
        public static void ConvertDataSetToSQLite(DataSet dataSet, string databasePath)
        {
            try
            {
                // Version=3 selects the SQLite 3 file format. If no file exists at databasePath,
                // opening the connection creates one.
                string connectionString = $"Data Source={databasePath};Version=3;";

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();

                    // Tables are handled in DataSet order, and each is created before its rows go
                    // in. Because of CREATE TABLE IF NOT EXISTS, a second run against the same
                    // file adds the rows again to the tables already there.
                    foreach (DataTable table in dataSet.Tables)
                    {
                        CreateTable(connection, table);
                        InsertData(connection, table);
                    }

                    Console.WriteLine("Database created successfully!");
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine("Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one CREATE TABLE statement from the columns in their DataTable order, bracketing
        /// each name and typing it with GetSQLiteType. For table Clients with Id (int) and Name
        /// (string) the text is CREATE TABLE IF NOT EXISTS Clients ([Id] INTEGER, [Name] TEXT).
        /// </summary>
        private static void CreateTable(SQLiteConnection connection, DataTable table)
        {
            string createTableQuery = "CREATE TABLE IF NOT EXISTS " + table.TableName + " (";

            // first keeps the comma separator off the first column only.
            bool first = true;
            foreach (DataColumn column in table.Columns)
            {
                if (!first)
                    createTableQuery += ", ";

                string sqliteType = GetSQLiteType(column.DataType);
                createTableQuery += $"[{column.ColumnName}] {sqliteType}";

                first = false;
            }

            createTableQuery += ")";

            // The using block disposes the command right after its single ExecuteNonQuery.
            SQLiteCommand createTableCommand = new SQLiteCommand(createTableQuery, connection);
            using (createTableCommand)
                createTableCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts the rows one at a time, giving each row its own command. Parameter names are the
        /// column names with @ in front, so they match the VALUES list built for the same row.
        /// </summary>
        private static void InsertData(SQLiteConnection connection, DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                // Both lists are rebuilt for every row from the same column order, so the nth
                // column always pairs with the nth parameter. For Id and Name: INSERT INTO T
                // ([Id], [Name]) VALUES (@Id, @Name).
                string columns = string.Join(", ", table.Columns.Cast<DataColumn>().ToArray().Select(c => $"[{c.ColumnName}]"));
                string values = string.Join(", ", table.Columns.Cast<DataColumn>().ToArray().Select(c => $"@{c.ColumnName}"));

                string insertQuery = $"INSERT INTO {table.TableName} ({columns}) VALUES ({values})";

                SQLiteCommand insertCommand = new SQLiteCommand(insertQuery, connection);
                using (insertCommand)
                {

                    foreach (DataColumn column in table.Columns)
                    {
                        // DBNull is turned into a plain null before it is bound.
                        var columnValue = row[column] == DBNull.Value ? null : row[column];
                        insertCommand.Parameters.AddWithValue($"@{column.ColumnName}", columnValue);
                    }

                    // No transaction is opened here, so each row is its own statement, and rows
                    // written before a failure stay in the table.
                    insertCommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Maps a .NET column type to the SQLite type name that CreateTable uses. Only exact type
        /// matches count, so types such as byte, Guid or TimeSpan fall through to the final TEXT
        /// branch.
        /// </summary>
        private static string GetSQLiteType(Type dataType)
        {
            // Mapeamento de tipos de dados do C# para tipos de dados do SQLite
            if (dataType == typeof(int) || dataType == typeof(long) || dataType == typeof(short))
                return "INTEGER";
            else if (dataType == typeof(decimal) || dataType == typeof(double) || dataType == typeof(float))
                return "REAL";
            else if (dataType == typeof(string))
                return "TEXT";
            else if (dataType == typeof(DateTime))
                return "DATETIME";
            else if (dataType == typeof(bool))
                return "INTEGER"; // SQLite não possui um tipo BOOLEAN específico, usando INTEGER para armazenar valores booleanos
            else if (dataType == typeof(byte[]))
                return "BLOB";
            else
                return "TEXT";
        }

        /// <summary>
        /// Passes an empty skip list, so every source column is copied except one named numregisto
        /// (case ignored), because with_copia_numregisto defaults to false.
        /// </summary>
        public static void SQLiteBulkInsert(SqlConnection sqlconn, SQLiteConnection pdaconn, string sqlsource, string tabledest, string addfields_sql, string addfieldsdefvalues_sql)
        {
            SQLiteBulkInsert0(sqlconn, pdaconn, sqlsource, tabledest, addfields_sql, addfieldsdefvalues_sql, "");
        }

        /// <summary>
        /// listacolumnsskip is matched by substring, with each name followed by a semicolon and
        /// case ignored, as in "estado;datasys;". A column whose name ends a listed name is also
        /// skipped: with that list, a column named sys matches "sys;" inside "datasys;".
        /// </summary>
        public static void SQLiteBulkInsert(SqlConnection sqlconn, SQLiteConnection pdaconn, string sqlsource, string tabledest, string addfields_sql, string addfieldsdefvalues_sql, string listacolumnsskip, bool with_copia_numregisto = false)
        {
            SQLiteBulkInsert0(sqlconn, pdaconn, sqlsource, tabledest, addfields_sql, addfieldsdefvalues_sql, listacolumnsskip, with_copia_numregisto);
        }

        /// <summary>
        /// Runs sqlsource on SQL Server and copies each row it returns into tabledest on the SQLite
        /// connection through one reused INSERT. The same column filter (skip list plus the
        /// numregisto rule) is applied three times: to the INSERT text, to the parameter set and to
        /// the per-row values. The three must stay identical, or a parameter named in the SQL will
        /// be absent or left unset.
        /// </summary>
        private static void SQLiteBulkInsert0(SqlConnection sqlconn, SQLiteConnection pdaconn, string sqlsource, string tabledest, string addfields_sql, string addfieldsdefvalues_sql, string listacolumnsskip, bool with_copia_numregisto = false)
        {
            try
            {

                StringBuilder queryinsert = new StringBuilder();
                StringBuilder queryinsert_valores = new StringBuilder();

                SqlCommand cmdSource = new SqlCommand();
                cmdSource.CommandText = sqlsource;
                cmdSource.Connection = sqlconn;
                cmdSource.CommandTimeout = MainMod.cmdTimeout;
                // The reader is opened first because its field names drive the INSERT column list;
                // it stays open while every row is copied.
                SqlDataReader srdata = cmdSource.ExecuteReader();

                queryinsert.Append("INSERT INTO ");
                queryinsert.Append(tabledest);
                queryinsert.Append(" ( ");

                // icol counts only the columns that are kept, so commas go between kept columns
                // and never before the first.
                int icol = 0;
                for (int i = 0; i < srdata.FieldCount; i++)
                {
                    string colname = srdata.GetName(i);
                    if (!listacolumnsskip.ToLower().Contains($"{colname.ToLower()};"))
                    {
                        // numregisto is dropped unless with_copia_numregisto is true, even when
                        // the skip list does not name it.
                        if (!colname.ToLower().Equals("numregisto") || with_copia_numregisto)
                        {
                            if (icol > 0)
                            {
                                queryinsert.Append(", ");
                                queryinsert_valores.Append(", ");
                            }

                            queryinsert.Append(colname);
                            queryinsert_valores.AppendFormat("@{0}", colname);

                            icol += 1;
                        }
                    }
                }

                // addfields_sql is appended verbatim after the last column name, so it must start
                // with a comma when columns precede it. With source columns NumRegisto, Code,
                // Name, addfields_sql ", Flag" and addfieldsdefvalues_sql ", 0", the result is
                // INSERT INTO T ( Code, Name, Flag ) VALUES (@Code, @Name, 0).
                queryinsert.Append(addfields_sql);

                queryinsert.Append(" ) VALUES (");
                queryinsert.Append(queryinsert_valores.ToString());
                queryinsert.Append(addfieldsdefvalues_sql);

                queryinsert.Append(")");

                SQLiteCommand cmdlite_data = new SQLiteCommand();
                cmdlite_data.Connection = pdaconn;
                // Reads at most one row of the destination only to learn its column types. The
                // adapter also builds the columns when the table is empty.
                cmdlite_data.CommandText = $"Select * from {tabledest} LIMIT 1";
                DataTable dt2 = new DataTable();
                SQLiteDataAdapter da2 = new SQLiteDataAdapter(cmdlite_data);
                da2.Fill(dt2);
                cmdlite_data.Dispose();
                cmdlite_data = null;

                SQLiteCommand cmddest = new SQLiteCommand();
                cmddest.CommandText = queryinsert.ToString();
                cmddest.Connection = pdaconn;

                // Parameters are typed from the destination's column types, not the source's. A
                // kept column of any type not listed below throws before a single row is written.
                foreach (DataColumn dc in dt2.Columns)
                {
                    string col = dc.ColumnName;
                    Type colType = dc.DataType;

                    string colParam = $"@{col}";
                    if (!listacolumnsskip.ToLower().Contains($"{col.ToLower()};"))
                    {
                        if (!col.ToLower().Equals("numregisto") || with_copia_numregisto)
                        {

                            if (colType == typeof(string))
                            {
                                cmddest.Parameters.Add(colParam, DbType.String);
                            }
                            else if (colType == typeof(byte[]))
                            {
                                cmddest.Parameters.Add(colParam, DbType.Object);
                            }
                            else if (colType == typeof(DateTime))
                            {
                                cmddest.Parameters.Add(colParam, DbType.DateTime);
                            }
                            else if (colType == typeof(long))
                            {
                                cmddest.Parameters.Add(colParam, DbType.Int64);
                            }
                            else if (colType == typeof(int))
                            {
                                cmddest.Parameters.Add(colParam, DbType.Int32);
                            }
                            else if (colType == typeof(float))
                            {
                                // float is bound as Double, the same as double.
                                cmddest.Parameters.Add(colParam, DbType.Double);
                            }
                            else if (colType == typeof(double))
                            {
                                cmddest.Parameters.Add(colParam, DbType.Double);
                            }
                            else if (colType == typeof(decimal))
                            {
                                cmddest.Parameters.Add(colParam, DbType.Decimal);
                            }
                            else
                            {
                                throw new Exception($"Type não implementado ({colType.Name})");
                            }
                        }
                    }
                }

                // Each source row overwrites the values of the same parameter objects and reruns
                // the one command.
                while (srdata.Read())
                {
                    // ok stays false only when every source column was filtered out; that row is
                    // then not inserted.
                    bool ok = false;
                    for (int i = 0; i < srdata.FieldCount; i++)
                    {
                        string colname = srdata.GetName(i);
                        string colParam = $"@{colname}";

                        if (!listacolumnsskip.ToLower().Contains($"{colname.ToLower()};"))
                        {
                            if (!colname.ToLower().Equals("numregisto") || with_copia_numregisto)
                            {
                                ok = true;
                                // The source value is bound as read, so a SQL Server NULL arrives
                                // as DBNull.
                                cmddest.Parameters[colParam].Value = srdata[colname];
                            }
                        }
                    }
                    if (ok)
                    {
                        cmddest.ExecuteNonQuery();
                    }
                }

                srdata.Close();
                srdata.Dispose();
                srdata = null;
                cmddest.Dispose();
                cmddest = null;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the source table name as the destination name and leaves with_copia_numregisto
        /// false.
        /// </summary>
        public static string SQLTable_To_SQLiteCreateScript(SqlConnection sqlconn, string tablename, string addfields, string excludelist)
        {
            return SQLTable_To_SQLiteCreateScript(sqlconn, tablename, addfields, excludelist, tablename);
        }

        /// <summary>
        /// Reads the columns of tablename from SQL Server's system tables and returns, without
        /// running it, a SQLite CREATE TABLE script for destintable. excludelist is matched by
        /// substring with a comma after each name and case ignored, as in "estado,datasys,". This
        /// differs from the semicolon-separated skip list used by SQLiteBulkInsert.
        /// </summary>
        public static string SQLTable_To_SQLiteCreateScript(SqlConnection sqlconn, string tablename, string addfields, string excludelist, string destintable, bool with_copia_numregisto = false)
        {
            StringBuilder sb = new StringBuilder();

            SqlCommand cmdsrc = new SqlCommand();
            cmdsrc.Connection = sqlconn;
            cmdsrc.CommandTimeout = MainMod.cmdTimeout;
            StringBuilder sqlofcolumns = new StringBuilder();
            
            // Lists every column of the named object in declared order (colorder), with its type
            // name, length, precision and scale, and an identity flag looked up in sys.columns by
            // object id and column id.
            sqlofcolumns.Append("Select sysobjects.name as TableName, syscolumns.name as ColumnName, '' as SchemaName, systypes.name as TypeName,");
            sqlofcolumns.Append("0 as is_user_defined , 0 as is_assembly_type,");
            sqlofcolumns.Append(" syscolumns.length as max_length, syscolumns.prec as PRECISION, ");
            sqlofcolumns.Append("isnull(syscolumns.scale,0) as scale, ");
            sqlofcolumns.Append("(Select top 1 sys.columns.is_identity from sys.columns with(nolock) where sys.columns.object_id=sysobjects.id and sys.columns.column_id=syscolumns.colid) as is_identity ");
            sqlofcolumns.Append("from sysobjects  with (nolock) ");
            sqlofcolumns.Append("inner join syscolumns  with (nolock) on syscolumns.id = sysobjects.id ");
            sqlofcolumns.Append("left outer join systypes  with (nolock) on systypes.xusertype = syscolumns.xtype ");
            sqlofcolumns.Append("where sysobjects.name = @nometabela ");
            sqlofcolumns.Append("order by sysobjects.name, syscolumns.colorder ");

            // The table name is passed as a parameter here; destintable, by contrast, is written
            // straight into the script.
            cmdsrc.Parameters.Add("@nometabela", SqlDbType.VarChar).Value = tablename;
            cmdsrc.CommandText = sqlofcolumns.ToString();

            SqlDataAdapter da = new SqlDataAdapter(cmdsrc);
            DataTable dt = new DataTable();
            da.Fill(dt);

            sb.AppendFormat("Create Table {0} (", destintable);

            int numcols = 0;

            foreach (DataRow dr in dt.Rows)
            {
                string column_name = dr["ColumnName"].ToString();
                if (!excludelist.ToLower().Contains(column_name.ToLower() + ","))
                {

                    // numcols is counted for every kept column; a column of an unlisted type
                    // falls back to text.
                    if (numcols > 0)
                        sb.Append(", ");

                    string column_sqltypecol = dr["TypeName"].ToString();
                    int column_sqlidentity = MainMod.drint(dr["is_identity"]);
                    int column_sqlscale = MainMod.drint(dr["scale"]);
                    int column_sqlprecision = MainMod.drint(dr["PRECISION"]);

                    // An identity column becomes SQLite's integer primary key whatever its SQL
                    // type. Without with_copia_numregisto it also gets AUTOINCREMENT, which in
                    // SQLite keeps rowids from being reused.
                    if (column_sqlidentity == 1)
                    {
                        if (with_copia_numregisto)
                        {
                            sb.AppendFormat("{0} integer primary key ", column_name);
                        }
                        else
                        {
                            sb.AppendFormat("{0} integer primary key autoincrement", column_name);
                        }
                    }
                    else
                    {
                        if (column_sqltypecol.ToLower().Equals("varchar") || column_sqltypecol.ToLower().Equals("text") ||
                            column_sqltypecol.ToLower().Equals("nvarchar") || column_sqltypecol.ToLower().Equals("char")
                            || column_sqltypecol.ToLower().Equals("nchar") || column_sqltypecol.ToLower().Equals("ntext")
                            )
                        {
                            // Character types become text with COLLATE NOCASE, so SQLite
                            // comparisons on them ignore ASCII case.
                            sb.AppendFormat("{0} text null COLLATE NOCASE", column_name);
                        }
                        else if (column_sqltypecol.ToLower().Equals("bit") || column_sqltypecol.ToLower().Equals("smallint") ||
                            (column_sqltypecol.ToLower().Equals("numeric") && column_sqlscale == 0) ||
                                    column_sqltypecol.ToLower().Equals("int") || column_sqltypecol.ToLower().Equals("tinyint") ||
                            (column_sqltypecol.ToLower().Equals("decimal") && column_sqlscale == 0))
                        {
                            sb.AppendFormat("{0} integer null  ", column_name);
                        }
                        else if ((column_sqltypecol.ToLower().Equals("numeric") && column_sqlscale > 0) ||
                            (column_sqltypecol.ToLower().Equals("decimal") && column_sqlscale > 0))
                        {
                            // Keeps the source precision and scale, e.g. numeric(18,2) becomes
                            // decimal(18,2).
                            sb.AppendFormat("{0} decimal({1},{2}) null  ", column_name, column_sqlprecision, column_sqlscale);
                        }
                        else if (column_sqltypecol.ToLower().Equals("money") || column_sqltypecol.ToLower().Equals("real") || column_sqltypecol.ToLower().Equals("float"))
                        {
                            // money, real and float all get the fixed decimal(18,4), whatever
                            // their source precision.
                            sb.AppendFormat("{0} decimal(18,4) null  ", column_name);
                        }
                        else if (column_sqltypecol.ToLower().Equals("datetime") || column_sqltypecol.ToLower().Equals("smalldatetime"))
                        {
                            sb.AppendFormat("{0} datetime null  ", column_name);
                        }
                        else if (column_sqltypecol.ToLower().Equals("image"))
                        {
                            sb.AppendFormat("{0} BLOB null  ", column_name);
                        }
                        else
                        {
                            // Any type not named above is declared as plain text, without NOCASE.
                            sb.AppendFormat("{0} text null  ", column_name);
                        }
                    }
                    numcols += 1;
                }
            }

            // addfields is appended verbatim and must start with a comma. With columns Id
            // (identity) and Name (varchar) and addfields ", Extra text null", the result is
            // Create Table T (Id integer primary key autoincrement, Name text null COLLATE NOCASE,
            // Extra text null).
            sb.Append(addfields);

            sb.Append(")");
            return sb.ToString();

        }

        /// <summary>
        /// Returns the names of ori's columns that the destination SQL table lacks, one per line,
        /// or an empty string when every column exists there. It reads TOP 1 from the table inside
        /// the given transaction only to get its column schema.
        /// </summary>
        private static string checkmapping(DataTable ori, string Tablename, SqlConnection connSQL, SqlTransaction transSQL)
        {
            string res = "";
            StringBuilder sb = new StringBuilder();

            DataTable dest = new DataTable();
            SqlCommand bcp = new SqlCommand();
            bcp.Transaction = transSQL;
            bcp.Connection = connSQL;
            bcp.CommandText = string.Format("Select Top 1 * from {0} with (nolock) ", Tablename);
            SqlDataAdapter da = new SqlDataAdapter(bcp);
            da.Fill(dest);

            foreach (object oo in ori.Columns)
            {
                if (!dest.Columns.Contains(oo.ToString()))
                {
                    sb.AppendLine(oo.ToString());
                }
            }
            res = sb.ToString();
            return res;

        }

        /// <summary>
        /// Bulk-copies dt into destTable inside transSQL and returns true, or throws. First it
        /// removes columns that are not sent: NumRegisto and RegistoServer always, plus a list that
        /// depends on the table. The removal edits the caller's DataTable, so those columns are
        /// gone after the call. Each Remove has its own empty catch, so a column that is absent is
        /// simply passed over.
        /// </summary>
        public static bool InsertDataTableToSQL_AVVendedor(SqlConnection connSQL, SqlTransaction transSQL, DataTable dt, string destTable)
        {
            bool res = false;

            // Created outside the try so that the catch can read its internal mapping state.
            SqlBulkCopy bulk = new SqlBulkCopy(connSQL, SqlBulkCopyOptions.Default, transSQL);
            try
            {
                try
                {
                    dt.Columns.Remove("NumRegisto");
                }
                catch (Exception ex)
                {

                }
                try
                {
                    dt.Columns.Remove("RegistoServer");
                }
                catch (Exception ex) { }

                if (destTable.ToLower().Equals("movcliente"))
                {
                    try
                    {
                        dt.Columns.Remove("SoParaAtrib");
                    }
                    catch (Exception)
                    {
                    }
                }

                if (destTable.ToLower().Equals("atribui"))
                {
                    try
                    {
                        dt.Columns.Remove("Estado");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_DataSys");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Utilizador");
                    }
                    catch (Exception)
                    { }
                }

                // Every column still in dt must exist in destTable. A missing one aborts the call
                // before any row is sent, and the exception lists the missing names.
                string missingColumns = checkmapping(dt, destTable, connSQL, transSQL);
                if (missingColumns.Trim().Length > 0)
                {
                    throw new Exception(string.Format("Falta de Colunas no destino({0})\n{1}", destTable, missingColumns));
                }

                // Columns are mapped by identical name rather than position, so dt's column order
                // need not match the table's.
                foreach (object o in dt.Columns)
                {
                    string columnName = o.ToString();
                    bulk.ColumnMappings.Add(columnName, columnName);
                }

                bulk.DestinationTableName = destTable;
                bulk.WriteToServer(dt);

                res = true;

            }
            catch (Exception e)
            {
                // For SQL Server's column-length error, the first run of digits in the message is
                // taken as a 1-based column id, so "colid 3" gives index 2 into the copier's
                // sorted mappings. The column name and its declared length are then read from
                // non-public SqlBulkCopy fields by reflection and put into a new exception
                // message.
                if (e.Message.Contains("Received an invalid column length from the bcp client for colid"))
                {
                    string digitsPattern = "\\d+";
                    Match matches = Regex.Match(e.Message, digitsPattern);
                    string column_number = matches.Value;
                    int ix = Convert.ToInt32(column_number) - 1;

                    var fi = typeof(SqlBulkCopy).GetField("_sortedColumnMappings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var sortedColumns = fi.GetValue(bulk);
                    var items = (Object[])sortedColumns.GetType().GetField("_items", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sortedColumns);

                    var itemdata = items[ix].GetType().GetField("_metadata", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var metadata = itemdata.GetValue(items[ix]);

                    var column = metadata.GetType().GetField("column", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(metadata);
                    var length = metadata.GetType().GetField("length", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(metadata);
                    throw new Exception(string.Format("Column: {0} contains data with a length greater than: {1}", column, length));

                }
                else
                {
                    // Any other error is rethrown as it is.
                    throw e;
                }

            }

            // res can only be true here, because every failure leaves through an exception.
            return res;
        }

        /// <summary>
        /// Follows the same steps as InsertDataTableToSQL_AVVendedor. Two more tables,
        /// impostosmovproduto and impostosmovterceiro, also have their Estado, Estado_DataSys,
        /// Estado_Utilizador and Estado_Motivo columns removed before the copy.
        /// </summary>
        public static bool InsertDataTableToSQL_AWVendedor(SqlConnection connSQL, SqlTransaction transSQL, DataTable dt, string destTable)
        {
            bool res = false;

            SqlBulkCopy bulk = new SqlBulkCopy(connSQL, SqlBulkCopyOptions.Default, transSQL);
            try
            {

                try
                {
                    dt.Columns.Remove("NumRegisto");
                }
                catch (Exception ex)
                {

                }
                try
                {
                    dt.Columns.Remove("RegistoServer");
                }
                catch (Exception ex) { }

                if (destTable.ToLower().Equals("movcliente"))
                {
                    try
                    {
                        dt.Columns.Remove("SoParaAtrib");
                    }
                    catch (Exception)
                    {
                    }
                }

                if (destTable.ToLower().Equals("atribui"))
                {
                    try
                    {
                        dt.Columns.Remove("Estado");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_DataSys");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Utilizador");
                    }
                    catch (Exception)
                    { }
                }

                // Table names are compared in lower case, so any casing of destTable selects these
                // removals.
                if (destTable.ToLower().Equals("impostosmovproduto"))
                {
                    try
                    {
                        dt.Columns.Remove("Estado");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_DataSys");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Utilizador");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Motivo");
                    }
                    catch (Exception)
                    { }
                }

                if (destTable.ToLower().Equals("impostosmovterceiro"))
                {
                    try
                    {
                        dt.Columns.Remove("Estado");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_DataSys");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Utilizador");
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        dt.Columns.Remove("Estado_Motivo");
                    }
                    catch (Exception)
                    { }
                }

                // The missing-column check runs after the removals, so the dropped columns are not
                // required in the destination.
                string missingColumns = checkmapping(dt, destTable, connSQL, transSQL);
                if (missingColumns.Trim().Length > 0)
                {
                    throw new Exception("Falta de Colunas no destino(" + destTable + ")\n" + missingColumns);
                }

                foreach (object o in dt.Columns)
                {
                    string columnName = o.ToString();
                    bulk.ColumnMappings.Add(columnName, columnName);
                }

                bulk.DestinationTableName = destTable;
                bulk.WriteToServer(dt);

                res = true;

            }
            catch (Exception e)
            {
                // This is the same column-length translation as in the AV variant; it relies on
                // the same non-public field names.
                if (e.Message.Contains("Received an invalid column length from the bcp client for colid"))
                {
                    string digitsPattern = "\\d+";
                    Match matches = Regex.Match(e.Message, digitsPattern);
                    string column_number = matches.Value;
                    int ix = Convert.ToInt32(column_number) - 1;

                    var fi = typeof(SqlBulkCopy).GetField("_sortedColumnMappings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var sortedColumns = fi.GetValue(bulk);
                    var items = (Object[])sortedColumns.GetType().GetField("_items", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sortedColumns);

                    var itemdata = items[ix].GetType().GetField("_metadata", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var metadata = itemdata.GetValue(items[ix]);

                    var column = metadata.GetType().GetField("column", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(metadata);
                    var length = metadata.GetType().GetField("length", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(metadata);
                    throw new Exception(string.Format("Column: {0} contains data with a length greater than: {1}", column, length));

                }
                else
                {
                    throw e;
                }

            }

            return res;
        }

        /// <summary>
        /// Returns the first column of the first row of strSelect. When the query returns no row,
        /// ExecuteScalar gives null and a new plain object is returned instead, so callers must
        /// test for that placeholder rather than for null.
        /// </summary>
        public static object GetFieldValue(SQLiteConnection conn, string strSelect)
        {
            SQLiteCommand cmdmod = new SQLiteCommand();
            cmdmod.Connection = conn;
            cmdmod.CommandText = strSelect;
            object resobj = cmdmod.ExecuteScalar();
            if (resobj == null) resobj = new object();
            cmdmod.Dispose();
            cmdmod = null;
            return resobj;
        }

        /// <summary>
        /// Reuses the caller's command and overwrites its CommandText. With Unique false, uni is
        /// empty and the text has a double space, e.g. CREATE  INDEX IX1 ON T (A, B). Any failure,
        /// such as an index that already exists, is caught and ignored, so the caller cannot tell
        /// whether the index was created.
        /// </summary>
        public static void CreateIndex(SQLiteCommand cmd, string Table, string IXName, string ListaFields, bool Unique)
        {

            StringBuilder sbind = new StringBuilder();
            string uni = "";
            if (Unique)
            {
                uni = "UNIQUE";
            }

            sbind.AppendFormat("CREATE {0} INDEX {1} ON {2} ({3})", uni,IXName,Table,ListaFields);
            
            cmd.CommandText = sbind.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }

        }
    }
}
