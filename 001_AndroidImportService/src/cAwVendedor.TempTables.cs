/*
 * Creates a new SQLite database file under the server base folder and fills it with empty tables.
 * Two tables, ProdutosExistencias and ConfiguraExportVendedores, have fixed column lists written
 * here. Six more copy their structure from SQL Server tables through
 * CSQLSQLite.SQLTable_To_SQLiteCreateScript, each with an added RegistoServer column. The steps
 * run in a fixed order, and the first failure stops the run.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Windows.Forms;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Drawing.Imaging;


namespace AndroidImportService
{
    public partial class cAwVendedor
    {

        /// <summary>
        /// Returns the SQLite connection string "Data Source=&lt;path&gt;;" on success. It returns
        /// "exp_exists" when the target file already exists, or "exp_" plus the exception message
        /// when a create step fails. The success string never starts with "exp_", so callers can
        /// tell the two apart by that prefix. Tables created before a failure stay in the file,
        /// because the method does not delete it.
        /// </summary>
        private string CriaDBAWVendedor_TempTables(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {
            string v_sql;
            string backupfolder;
            string v_conn_str;
            SQLiteConnection sql_con;
            SQLiteCommand sql_cmd;

            backupfolder = MainMod.GetServerBasePath();
            // Here v_sql holds a file path, not SQL. The name has the form
            // <folder>\<db>_<uid>_yyyy_MM_dd_HH_mm_ss_fff.db3___. The timestamp goes down to
            // milliseconds, so only a second call with the same db and uid within the same
            // millisecond hits an existing name.
            v_sql = String.Format("{0}\\{1}_{2}_{3}.db3___", backupfolder, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));

            // On a name clash the method calls MainMod.Espera(1000) and then returns. It creates
            // no file and leaves filecreated unchanged.
            if (File.Exists(v_sql))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }

            // filecreated is set before the file is created. Every later "exp_" return therefore
            // still hands the caller the path of the partly built file.
            filecreated = v_sql;

            v_conn_str = String.Format("Data Source={0};", v_sql);

            SQLiteConnection.CreateFile(v_sql);

            sql_con = new SQLiteConnection(v_conn_str);
            sql_con.Open();
            sql_cmd = new SQLiteCommand(sql_con);
            // With the journal off and synchronous set to 0, SQLite writes no rollback journal and
            // does not wait for data to reach the disk. This makes table creation faster, but a
            // crash during writing can leave the file corrupt.
            sql_cmd.CommandText = "PRAGMA journal_mode = OFF";
            sql_cmd.ExecuteNonQuery();
            sql_cmd.CommandText = "PRAGMA synchronous = 0";
            sql_cmd.ExecuteNonQuery();

            StringBuilder v_sql2 = new StringBuilder("");

            // The SQL Server connection is only configured here. Each schema-copy block below
            // opens it just long enough to build one create script and closes it before running
            // that script on SQLite.
            SqlConnection sqlconn = new SqlConnection();
            sqlconn.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);


            // Every text column uses COLLATE NOCASE, so equality tests and the Codigo index ignore
            // case. SQLite's NOCASE folds only ASCII letters.
            v_sql2 = new StringBuilder("Create Table ProdutosExistencias (");
            v_sql2.Append("NumRegisto integer primary key autoincrement");
            v_sql2.Append(", Codigo text null COLLATE NOCASE");
            v_sql2.Append(", CodigoBarras text null COLLATE NOCASE");
            v_sql2.Append(", TipoProduto text null COLLATE NOCASE");
            v_sql2.Append(", Armazem text null COLLATE NOCASE");
            v_sql2.Append(", Localizacao text null COLLATE NOCASE");
            v_sql2.Append(", Lote text null COLLATE NOCASE");
            v_sql2.Append(", Estacao text null COLLATE NOCASE");
            v_sql2.Append(", Sexo text null COLLATE NOCASE");
            v_sql2.Append(", Referencia text null COLLATE NOCASE");
            v_sql2.Append(", Modelo text null COLLATE NOCASE");
            v_sql2.Append(", Cor text null COLLATE NOCASE");
            v_sql2.Append(", Tamanho text null COLLATE NOCASE");
            v_sql2.Append(", Comprimento text null COLLATE NOCASE");
            v_sql2.Append(", Fornece text null COLLATE NOCASE");
            v_sql2.Append(", QuantExiste real null");
            v_sql2.Append(", QuantIni real null");
            v_sql2.Append(")");

            try
            {
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();

                v_sql2 = new StringBuilder("CREATE INDEX idx_ProdutosExistencias0 ON ProdutosExistencias (Codigo)");
                sql_cmd.CommandText = v_sql2.ToString();
                // A failure to create the index is ignored on purpose. The table still works
                // without it, and creation goes on.
                try
                {
                    sql_cmd.ExecuteNonQuery();
                }
                catch (SQLiteException) { }

            }
            catch (SQLiteException ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }


            // Vendor configuration table, written by hand like ProdutosExistencias. The int
            // columns (NumDiasMovCli, BloqMovDepoisTransf, FiltraCliVendedor) get integer
            // affinity. All other columns are case-insensitive text.
            v_sql2 = new StringBuilder("Create Table ConfiguraExportVendedores (");
            v_sql2.Append("NumRegisto integer primary key autoincrement");
            v_sql2.Append(",Vendedor text null COLLATE NOCASE ");
            v_sql2.Append(",Armazem text null COLLATE NOCASE ");
            v_sql2.Append(",VendaPronto text null COLLATE NOCASE ");
            v_sql2.Append(",VendaProntoB text null COLLATE NOCASE ");
            v_sql2.Append(",VendaCredito text null COLLATE NOCASE ");
            v_sql2.Append(",VendaCreditoB text null COLLATE NOCASE ");
            v_sql2.Append(",DVendaPronto text null COLLATE NOCASE ");
            v_sql2.Append(",DVendaProntoB text null COLLATE NOCASE ");
            v_sql2.Append(",DVendaCredito text null COLLATE NOCASE ");
            v_sql2.Append(",DVendaCreditoB text null COLLATE NOCASE ");
            v_sql2.Append(",Encomenda text null COLLATE NOCASE ");
            v_sql2.Append(",CredCli text null COLLATE NOCASE ");
            v_sql2.Append(",CredCliB text null COLLATE NOCASE ");
            v_sql2.Append(",NumDiasMovCli int null");
            v_sql2.Append(",UtilAssoc text null COLLATE NOCASE");
            v_sql2.Append(",BloqMovDepoisTransf int null");
            v_sql2.Append(",LastGuiaTipo text null COLLATE NOCASE ");
            v_sql2.Append(",LastGuiaNum text null COLLATE NOCASE ");
            v_sql2.Append(",LastGuiaAno text null COLLATE NOCASE ");
            v_sql2.Append(",LastGuiaATDocCodeID text null COLLATE NOCASE ");
            v_sql2.Append(",DataUltExport text null COLLATE NOCASE ");
            v_sql2.Append(",HoraUltExport text null COLLATE NOCASE ");
            v_sql2.Append(",DataAltIva text null COLLATE NOCASE ");
            v_sql2.Append(",FiltraCliVendedor int null");
            v_sql2.Append(",ChaveEquipamento text null COLLATE NOCASE ");
            v_sql2.Append(")");

            try
            {
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }

            try
            {
                sqlconn.Open();
                // The third argument is SQL appended to the generated column list. The fourth is a
                // comma-terminated list of column names, empty here. For DadosTransporte that
                // means every server column is copied, plus RegistoServer.
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "DadosTransporte", ",RegistoServer integer null ", ""));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                // The generated script runs only after sqlconn is closed. SQL Server is therefore
                // not held open while SQLite executes.
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }


            try
            {
                sqlconn.Open();
                // Besides RegistoServer, MovCliente gets SoParaAtrib, the local copy's flag (the
                // server's own column of that name is left out).
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "MovCliente", ",RegistoServer integer null" +
                                                                                                           ", SoParaAtrib integer null  " +
                                                                    "", "SoParaAtrib,"));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }

            try
            {
                sqlconn.Open();
                // MovProduto is copied the same way, with only RegistoServer added and nothing
                // left out.
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "MovProduto", ",RegistoServer integer null ", ""));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }


            try
            {
                sqlconn.Open();
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "MovProdutoOutrosDados", ",RegistoServer integer null ", ""));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();

                // Unlike the ProdutosExistencias index, a failure here is not ignored. It makes
                // the whole method return "exp_" plus the error message.
                sql_cmd.CommandText = "Create Index IX_IdentificaMP on MovProdutoOutrosDados(IdentificaMP) ";
                sql_cmd.ExecuteNonQuery();

                // Because of the column order, this composite index can serve lookups on Tipo
                // alone, on Tipo+Numero, on Tipo+Numero+Ano, or on all four columns. The
                // single-column index above covers searches by IdentificaMP alone.
                sql_cmd.CommandText = "Create Index IX_TpNumAnoIdMP on MovProdutoOutrosDados(Tipo, Numero, Ano, IdentificaMP) ";
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }

            try
            {
                sqlconn.Open();
                // The tax tables get the Estado, Estado_DataSys, Estado_Motivo and
                // Estado_Utilizador columns in addition to the server columns, for status tracking
                // in the local copy.
                // A server that already has them keeps its copies out (exclude list).
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "ImpostosMovProduto",
                            ",RegistoServer integer null" +
                            ", Estado text null" +
                            ", Estado_DataSys datetime null" +
                            ",Estado_Motivo text null" +
                            ", Estado_Utilizador text null  "
                            , "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,"));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }

            try
            {
                sqlconn.Open();
                // ImpostosMovTerceiro receives the same extra columns and the same
                // comma-terminated exclude list as ImpostosMovProduto. Here they are written as
                // one string.
                v_sql2 = new StringBuilder(CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlconn, "ImpostosMovTerceiro", ",RegistoServer integer null" + ", Estado text null, Estado_DataSys datetime null,Estado_Motivo text null, Estado_Utilizador text null "
                                                                                      , "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,"));
                sqlconn.Close();
                sql_cmd.CommandText = v_sql2.ToString();
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sql_cmd.Dispose();
                sql_con.Close();
                sql_con.Dispose();
                return String.Format("exp_{0}", ex.Message);
            }

            // Reached only when every create step succeeded. The SQLite command and connection are
            // released before the connection string is returned.
            sql_cmd.Dispose();
            sql_con.Close();
            sql_con.Dispose();
            return v_conn_str;
        }
    }
}
