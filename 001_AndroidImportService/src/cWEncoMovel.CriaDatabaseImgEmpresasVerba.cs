/*
 * Builds an empty SQLite file with a product image table, and reads company identity data from the
 * SQL Server database set up for each supplier. The three methods do not call one another.
 * CriaDatabase_img gives back both the new file's path and its connection string. The two company
 * methods look up servers in MainMod.GetWelraNorServers() and build each connection string from
 * the server's fields. They report failures as text starting with "exp_" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;


namespace AndroidImportService
{
    public partial class cWEncoMovel
    {

        private string CriaDatabase_img(string v, string s, string db, ref string filecreated)
        {
            string serverbasePath = MainMod.GetServerBasePath();
            // The name is the server base path plus a timestamp to the second, db and v, so two
            // calls in the same second with the same db and v give the same file name.
            string dbFile = string.Format("{0}\\{1}_{2}_{3}.db3", serverbasePath, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"), db, v);
            // The path goes back to the caller through the ref parameter, while the method returns
            // the connection string.
            filecreated = dbFile;
            string sConn = string.Format("Data Source={0};", dbFile);
            SQLiteConnection.CreateFile(dbFile);
            SQLiteConnection sqLiteConnection = new SQLiteConnection(sConn);
            sqLiteConnection.Open();
            SQLiteCommand cmd = new SQLiteCommand(sqLiteConnection);
            // Turning the journal off and setting synchronous to 0 makes bulk writes faster, but
            // the file is not protected if the process crashes mid-write.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();
            StringBuilder sb = new StringBuilder();
            sb.Append(" create table ImagensProdutos ");
            sb.Append("(");
            sb.Append("NumRegisto integer primary key autoincrement,");
            // Because of NOCASE, the unique index on Codigo treats codes that differ only in
            // letter case as duplicates.
            sb.Append("Codigo text null COLLATE NOCASE ,");
            sb.Append("Imagem BLOB null ");
            sb.Append(");");
            cmd.CommandText = sb.ToString();
            cmd.ExecuteNonQuery();

            sb = new StringBuilder();
            // Both index statements run in one command, and any SQLiteException is swallowed, so
            // the file is still created and returned if index creation fails.
            sb.Append("CREATE UNIQUE INDEX idx_ImagensProdutos1 ON ImagensProdutos (NumRegisto);");
            sb.Append("CREATE UNIQUE INDEX idx_ImagensProdutos2 ON ImagensProdutos (Codigo);");
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }
            cmd.Dispose();
            //Terminar ligação
            sqLiteConnection.Close();
            sqLiteConnection.Dispose();
            return sConn;
        }


        /// <summary>
        /// Returns "ContribuinteEmpresa&lt;@&gt;NomeEmpresa&lt;@&gt;Vendedor" taken from the first
        /// ParamGeral row, an empty string if there is no row, or "exp_" plus a message on any
        /// failure.
        /// </summary>
        public string DadosEmpresaToVerba(string pp, string ContCli, string SupplierID)
        {
            string dados = "";
            if (!MainMod.GetWelraNorServers().ContainsKey(SupplierID))
            {
                return "exp_O Fornecedor Indicado não se encontra disponível neste endereço! Verifique as suas configurações.";
            }
            WelraNorServer welraNorServer = MainMod.GetWelraNorServers()[SupplierID];
            // The database name is "AlreRo" followed by CodEmpresa, so CodEmpresa 3 gives
            // "AlreRo3".
            string connectionString = MainMod.ConnStrManual(welraNorServer.Server, string.Format("AlreRo{0}", welraNorServer.CodEmpresa), welraNorServer.Login, MainMod.DecryptData(welraNorServer.Pwd, MainMod.P.ToString()));
            SqlConnection cnnsqlConn = new SqlConnection(connectionString);

            try
            {
                cnnsqlConn.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                StringBuilder str = new StringBuilder();
                str.Append("Select ContribuinteEmpresa, NomeEmpresa from ParamGeral");
                SqlCommand cmdSqlCommand = new SqlCommand();
                cmdSqlCommand.Connection = cnnsqlConn;
                cmdSqlCommand.CommandText = str.ToString();
                SqlDataReader rs = cmdSqlCommand.ExecuteReader();
                // Only the first row is read, and any later rows are ignored.
                if (rs.Read())
                {
                    dados = string.Format("{0}<@>{1}<@>{2}", rs["ContribuinteEmpresa"].ToString(), rs["NomeEmpresa"].ToString(), welraNorServer.Vendedor);

                }
                rs.Close();
                rs.Dispose();
            }
            catch (Exception ex)
            {
                // On a query failure the connection is closed here, because the return skips the
                // close at the end.
                cnnsqlConn.Close();
                cnnsqlConn.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            cnnsqlConn.Close();
            cnnsqlConn.Dispose();
            return dados;
        }

        /// <summary>
        /// Builds one entry for each configured server whose ParamGeral has a row. A server with no
        /// rows adds nothing. A failing server adds an entry whose first field is "exp_", whose
        /// second is the exception message, and whose third is a fixed error text.
        /// </summary>
        public ListaEmpresas[] EmpresasWelraNorToVerba()
        {
            System.Collections.Generic.Dictionary<string, WelraNorServer> welraNorServers = MainMod.GetWelraNorServers();
            System.Collections.Generic.List<ListaEmpresas> le = new System.Collections.Generic.List<ListaEmpresas>();
            foreach (WelraNorServer wServer in welraNorServers.Values)
            {
                string connectionString = MainMod.ConnStrManual(wServer.Server, string.Format("AlreRo{0}", wServer.CodEmpresa), wServer.Login, MainMod.DecryptData(wServer.Pwd, MainMod.P.ToString()));
                SqlConnection cnnsqlConn = new SqlConnection();
                cnnsqlConn.ConnectionString = connectionString;

                try
                {
                    cnnsqlConn.Open();
                    SqlCommand cmdSqlCommand = new SqlCommand();
                    cmdSqlCommand.CommandText = "Select ParamGeral.NomeEmpresa, ParamGeral.ContribuinteEmpresa from ParamGeral";
                    cmdSqlCommand.Connection = cnnsqlConn;
                    SqlDataReader rs = cmdSqlCommand.ExecuteReader();
                    if (rs.Read())
                    {
                        le.Add(new ListaEmpresas(wServer.ID, rs["NomeEmpresa"].ToString(), rs["ContribuinteEmpresa"].ToString()));

                    }
                    rs.Close();
                    rs.Dispose();
                    cnnsqlConn.Close();

                }
                catch (Exception ex)
                {
                    le.Add(new ListaEmpresas("exp_", ex.Message, "Erro na leitura da base de dados remota"));
                }
                // Dispose sits outside the try, so it runs after both success and failure.
                cnnsqlConn.Dispose();

            }
            // The order of the array follows the dictionary's enumeration order.
            return le.ToArray();
        }
    }
}
