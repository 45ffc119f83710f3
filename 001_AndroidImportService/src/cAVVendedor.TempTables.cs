/*
 * Builds a new, empty SQLite file on the server and gives it the schema of several SQL Server
 * tables. Cria_TempTables creates the file, adds a fixed ProdutosExistencias table, then for each
 * server table asks CSQLSQLite.SQLTable_To_SQLiteCreateScript for a CREATE script and runs it on
 * the SQLite connection. It returns the SQLite connection string on success, or a string starting
 * with "exp_" on the first failure. The SQL Server connection is opened only while a script is
 * being generated and is closed before that script runs against SQLite. bgwArgs_AVVendedor_CriaDB
 * groups related values into one object.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;

using System.IO;
using System.Xml.XPath;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {


        private string Cria_TempTables(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {
            string SQLServerBasePath = MainMod.GetServerBasePath();
            // The name joins db, uid and a timestamp down to milliseconds, so two calls with the
            // same db and uid get the same name only within one millisecond.
            string PathDBFilename = String.Format("{0}\\{1}_{2}_{3}.db3___", SQLServerBasePath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));

            // An existing file is left untouched: the method calls MainMod.Espera(1000) and
            // returns "exp_exists" before filecreated is set.
            if (System.IO.File.Exists(PathDBFilename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set before the file is created, so on every later "exp_" return the
            // caller still has the path of the partly built file.
            filecreated = PathDBFilename;
            string ConnectionString;
            ConnectionString = String.Format("Data Source={0};", PathDBFilename);

            // Cria o ficheiro SQLite
            SQLiteConnection.CreateFile(PathDBFilename);

            SQLiteConnection sqliteconn = new SQLiteConnection(ConnectionString);
            sqliteconn.Open();
            // This one command object is reused for every statement below, and every exit path
            // disposes it and closes the connection.
            SQLiteCommand cmd41 = new SQLiteCommand(sqliteconn);
            // With journal_mode OFF SQLite keeps no rollback journal, and with synchronous 0 it
            // does not wait for the disk after each write, so the bulk CREATE statements run
            // faster but have no crash recovery.
            cmd41.CommandText = "PRAGMA journal_mode = OFF";
            cmd41.ExecuteNonQuery();
            cmd41.CommandText = "PRAGMA synchronous = 0";
            cmd41.ExecuteNonQuery();

            SqlConnection sqlserverconn = new SqlConnection() ;
            sqlserverconn.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);

            StringBuilder sb = new StringBuilder();
            string ss;

            #region ProdutosExistencias
            sb.Append("Create Table ProdutosExistencias (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",ControloRef integer null ");
            sb.Append(",ControloRef_DtValidade integer null ");
            sb.Append(",Localizacao text null COLLATE NOCASE ");
            sb.Append(",Ref0 text null COLLATE NOCASE ");
            sb.Append(",Ref1 text null COLLATE NOCASE ");
            sb.Append(",RefDtValidade text null COLLATE NOCASE ");
            sb.Append(",QuantExiste real null");
            sb.Append(",QuantIni real null");
            sb.Append(")");
            // Only a failure of CREATE TABLE leaves the method; each index has its own empty
            // catch, so an index that fails to build is skipped and creation goes on.
            try
            {
                cmd41.CommandText = sb.ToString();
                cmd41.ExecuteNonQuery();

                sb = new StringBuilder();
                sb.Append("CREATE INDEX idx_ProdutosExistencias0 ON ProdutosExistencias (Codigo)");
                cmd41.CommandText = sb.ToString();
                try
                {
                    cmd41.ExecuteNonQuery();
                }
                catch (SQLiteException ex0) { }

                sb = new StringBuilder();
                // Codigo, Localizacao and the reference columns use NOCASE, so the unique index
                // treats "A1" and "a1" as the same value. An insert that repeats the whole
                // combination is rejected, but rows with NULL in any of these columns never clash,
                // because SQLite treats NULLs as distinct in a unique index.
                sb.Append("CREATE UNIQUE INDEX idx_ProdutosExistencias1 ON ProdutosExistencias (Codigo, Localizacao, Ref0, Ref1, RefDtValidade )");
                cmd41.CommandText = sb.ToString();
                try
                {
                    cmd41.ExecuteNonQuery();
                }
                catch (SQLiteException ex1) { }
            }
            catch (SQLiteException es)
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }
            #endregion ProdutosExistencias

            #region ConfiguraExportVendedores
            // ConfiguraExportVendedores
            try
            {
                sqlserverconn.Open();
                // dt_now is computed but no statement in this method reads it.
                string dt_now = DateTime.Now.ToString("yyyy-MM-dd");

                // The third argument holds extra column definitions, each after a leading comma,
                // added to the columns copied from the server table.
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "ConfiguraExportVendedores", ", DataUltExport text null COLLATE NOCASE, HoraUltExport text null COLLATE NOCASE, DataAltIva text null COLLATE NOCASE", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }
            #endregion ConfiguraExportVendedores

            #region Tabelas
            // DadosTransporte
            try
            {
                sqlserverconn.Open();
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "DadosTransporte", ",RegistoServer integer null ", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }

            // MovCliente
            try
            {
                sqlserverconn.Open();

                // Unlike the other tables, MovCliente also receives a fourth argument,
                // "SoParaAtrib,", which names one of the extra columns.
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "MovCliente", ",RegistoServer integer null, SoParaAtrib integer null  ", "SoParaAtrib,");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }

            // MovProduto
            try
            {
                sqlserverconn.Open();

                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "MovProduto", ",RegistoServer integer null ", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }

            // MovProdutoOutrosDados
            try
            {
                sqlserverconn.Open();
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "MovProdutoOutrosDados", ",RegistoServer integer null ", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();

                // indexes MovProdutoOutrosDados
                cmd41.CommandText = "Create Index IX_IdentificaMP on MovProdutoOutrosDados(IdentificaMP) ";
                cmd41.ExecuteNonQuery();
                cmd41.CommandText = "Create Index IX_TpNumAnoIdMP on MovProdutoOutrosDados(Tipo, Numero, Ano, IdentificaMP) ";
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }

            // ImpostosMovProduto
            try
            {
                sqlserverconn.Open();
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "ImpostosMovProduto", ",RegistoServer integer null ", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }

            // ImpostosMovTerceiro
            try
            {
                sqlserverconn.Open();
                ss = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlserverconn, "ImpostosMovTerceiro", ",RegistoServer integer null ", "");
                sqlserverconn.Close();
                cmd41.CommandText = ss;
                cmd41.ExecuteNonQuery();
            }
            catch (Exception es) 
            {
                cmd41.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                return "exp_" + es.Message;
            }
            #endregion tabelas

            // Only the SQLite objects are released here; sqlserverconn was already closed after
            // the last script.
            cmd41.Dispose();
            sqliteconn.Close();
            sqliteconn.Dispose();

            // On success the result is the string used to open the file, for example "Data
            // Source=<base>\<db>_<uid>_<timestamp>.db3___;".
            return (ConnectionString);
        }


        #region bgwArgs_AVVendedor_CriaDB
        /// <summary>
        /// Fields are public so callers fill them directly. Every string except db_filename starts
        /// empty, while img, imgSize and ftSize start at 0, 120 and 1.
        /// </summary>
        private class bgwArgs_AVVendedor_CriaDB
        {
            public string db_filename;
            public string i_pp="";
            public string i_ser="";
            public string i_db="";
            public string i_l="";
            public string i_p="";
            public string vendedor="";
            public string deviceid="";
            public string connstrLite="";
            public string dbvendasfilename="";
            public int img = 0;
            public int imgSize = 120;
            public int ftSize = 1;
            public string appversion="";
            public string androidversion = "";
        }
        #endregion

    }
}
