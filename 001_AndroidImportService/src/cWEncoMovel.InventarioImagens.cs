/*
 * Moves data between a SQL Server database and SQLite files that are exchanged with mobile
 * devices. TemRecibosPorProcessar counts pending work for a seller, and GetBonus picks a bonus
 * rule from a SQLite connection and computes a bonus quantity from its tiers. The two
 * device-to-SQL methods check a license and then copy every row of the SQLite produtosinventario
 * table into PDA_ProdutosInventarioRecolha in one SQL Server transaction. DeviceToSQLInv first
 * writes the uploaded bytes to the file. SQLToSQLite_WEncoMovelImg creates a SQLite file and hands
 * the image export to a BackgroundWorker, which records failures in MainMod.preparedb_erros under
 * the file name minus its last three characters. The caller gets back that same shortened name.
 * Results are strings in which "0" or an empty string means success and an "exp_" prefix marks an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// Returns -1 when the main database cannot be opened. Otherwise it returns the sum of two
        /// counts: pending PDA_Recibos rows for the seller, and, when elsifcomnet_config names a
        /// server and codecn_vend is non-empty, unprocessed type '5015' rows in that server's
        /// FicheirosRecebe for the emitter/receiver pair.
        /// </summary>
        public int TemRecibosPorProcessar(string SQLServer, string SQLLogin, string SQLPwd, string SQLDBName, string vendedor, string codecn_vend, string codecn_forn)
        {
            // The credentials are placed directly into the connection string, with a connect
            // timeout of 15 seconds.
            string strConn = string.Format("Data Source={0};Initial Catalog={1};User ID={2};password={3};Connect Timeout={4}", SQLServer, SQLDBName, SQLLogin, SQLPwd, 15);
            int ret = 0;

            string sln = "";
            string slp = "";
            string srv = "";

            SqlConnection sqlConnection;

            sqlConnection = new SqlConnection(strConn);
            try
            {
                sqlConnection.Open();
            }
            catch (Exception)
            {
                // Only a failure to open maps to -1. Errors from the queries below are not caught
                // and reach the caller as exceptions.
                return -1;
            }

            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = sqlConnection;

            // isnull turns NULL flags into '', so rows whose processado or enviadoECN is NULL
            // count as pending, just like rows holding any value other than 'S'.
            sqlCmd.CommandText = "Select count(*) from PDA_Recibos where isnull(processado,'')<>'S' and isnull(enviadoECN,'')<>'S' and vendedor=@vendedor";
            sqlCmd.Parameters.AddWithValue("@vendedor", vendedor ?? "");

            int regs = (int)sqlCmd.ExecuteScalar(); 
            
            // The command object is reused. The @vendedor parameter stays attached but this query
            // does not refer to it. Only the first configuration row is read.
            sqlCmd.CommandText="Select Servidor,Login,Password from elsifcomnet_config ";
            SqlDataReader sqlReader = sqlCmd.ExecuteReader();
            if (sqlReader.Read())
            {
                sln=sqlReader["login"].ToString();
                // The stored password goes through MainMod.Decrip before it is used to log in to
                // the secondary server.
                slp=MainMod.Decrip(sqlReader["Password"].ToString());
                srv=sqlReader["Servidor"].ToString();
            }
            sqlReader.Close();

            // srv stays empty when the configuration table has no rows, so the second count is
            // skipped and ret stays 0.
            if (srv.Length > 0 && codecn_vend.Length>0) {

                SqlConnection sqlCn = new SqlConnection(MainMod.ConnStrManual(srv, "elsifcomnet", sln, slp));
                sqlCn.Open();

                // With (NoLock) reads without waiting on locks held by other sessions, so rows
                // from uncommitted writes can be counted.
                SqlCommand sqlCmdEcn = new SqlCommand() { Connection = sqlCn, CommandText = "select count(*) from FicheirosRecebe With (NoLock) where isnull(Processada,'')='N' and isnull(Tipo,'')='5015' and emissor=@emissor and receptor=@receptor" };
                sqlCmdEcn.Parameters.AddWithValue("@emissor", codecn_vend);
                sqlCmdEcn.Parameters.AddWithValue("@receptor", codecn_forn ?? "");
                // A null codecn_forn is sent as an empty string, which then has to match the
                // receptor column exactly.
                ret = (int)sqlCmdEcn.ExecuteScalar();
            
                sqlCn.Close();
                sqlCn.Dispose();
            }

            sqlCmd.Dispose();
            sqlConnection.Close();
            sqlConnection.Dispose();

            // For example, 3 pending receipts and 2 waiting files return 5.
            return regs+ret;
        }

        /// <summary>
        /// Works in two stages. It first picks a bonus code from the Bonus rows for the client,
        /// product and warehouse that are valid on strPDataREF. It then walks the BonusPatamares
        /// tiers of that code to compute the bonus. codigobonus receives the chosen code, or an
        /// empty string when no rule row was chosen. Dates are held and compared as text, so they
        /// only order correctly when their stored format sorts the same way as text.
        /// </summary>
        internal decimal GetBonus(SQLiteConnection conn, string strCliente, string strProduto, string strArmzem, string strPDataREF, decimal curQuantidade, ref string codigobonus)
        {
            decimal ret = 0;
            int numregisto = 0;
            string di = "";
            string de = "";
            string tipoformula = "";
            string cod = "";
            decimal limiteminimo = 0;
            decimal limitemaximo = 0;
            decimal bonusquantidade = 0;

            // A rule applies when both of its dates are empty (open-ended) or when its range
            // includes the reference date. SQLite compares these values as text.
            string sqlStr1 = " And ( (DataInicial='' and DataFinal='') or  (DataInicial<=@DataRef and DataFinal>=@DataRef)) ";

            SQLiteCommand cmd = new SQLiteCommand();
            cmd.Connection = conn;
            cmd.CommandText = string.Format("Select * from Bonus  where Cliente=@Cliente and Produto=@Produto and Armazem=@Armazem  {0} order by DataInicial,DataFinal", sqlStr1);
            cmd.Parameters.AddWithValue("@Cliente", strCliente ?? "");
            cmd.Parameters.AddWithValue("@Produto", strProduto ?? "");
            cmd.Parameters.AddWithValue("@Armazem", strArmzem ?? "");
            cmd.Parameters.AddWithValue("@DataRef", strPDataREF ?? "");
            SQLiteDataReader rd = cmd.ExecuteReader();
            // Because rows are ordered by DataInicial and then DataFinal, rows whose dates are
            // both empty sort ahead of dated rows. A matching open-ended rule is therefore taken
            // at once and the break ends the scan.
            while (rd.Read())
            {
                string di1 = rd["Datainicial"].ToString().Trim();
                string de1 = rd["DataFinal"].ToString().Trim();
                if (di1 == "" && de1 == "")
                {
                    numregisto = System.Convert.ToInt32(rd["NumRegisto"]);
                    cod = rd["codigo"].ToString().Trim();
                    // If both flags are 'S', the FormulaPatamar check runs second and wins, giving
                    // "P". If neither flag is set, tipoformula stays empty and the tier loop takes
                    // the non-accumulative branch.
                    if (rd["FormulaAcumulativa"].ToString().Trim() == "S") tipoformula = "A";
                    if (rd["FormulaPatamar"].ToString().Trim() == "S") tipoformula = "P";
                    break;
                }
                // The first dated row seeds di and de, so it passes the containment test just
                // below and becomes the initial choice.
                if (di == "" || de == "")
                {
                    di = di1;
                    de = de1;
                }
                // A later row replaces the current choice only when its range lies inside the
                // current one, starting no earlier and ending no later. For ranges A..Z followed
                // by C..M, the rule for C..M is kept. A row that overlaps without nesting is
                // ignored.
                if (di1.CompareTo(di) >= 0 && de1.CompareTo(de) <= 0)
                {
                    numregisto = System.Convert.ToInt32(rd["numregisto"]);
                    cod = rd["codigo"].ToString().Trim();
                    if (rd["FormulaAcumulativa"].ToString().Trim() == "S") tipoformula = "A";
                    if (rd["FormulaPatamar"].ToString().Trim() == "S") tipoformula = "P";
                    di = di1;
                    de = de1;
                }
            }
            rd.Close();

            // The command is reused for the tier query, so the old parameters are cleared first.
            // Tiers are read in order of LimiteMinimo and then LimiteMaximo.
            cmd.CommandText = "Select limiteminimo,limitemaximo,bonusquantidade from BonusPatamares where Codigo=@Codigo order by LimiteMinimo,LimiteMaximo ";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Codigo", cod);
            rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                limiteminimo = MainMod.drdecimal(rd["limiteminimo"]);
                limitemaximo = MainMod.drdecimal(rd["limitemaximo"]);
                bonusquantidade = MainMod.drdecimal(rd["bonusquantidade"]);
                // In accumulative mode every full block of limitemaximo earns bonusquantidade. For
                // example, quantity 25 with limit 10 and bonus 2 gives floor(2.5) = 2, so 4. Each
                // tier row recomputes ret from scratch, so the last tier in the ordering decides.
                // A limitemaximo of 0 makes the decimal division throw DivideByZeroException.
                if (tipoformula == "A")
                {
                    ret = (Math.Floor(curQuantidade / limitemaximo));
                    ret = ret * bonusquantidade;
                }
                else
                {
                    // Tier mode uses inclusive bounds. A later matching tier overwrites the
                    // result, and a non-matching tier leaves it unchanged. For example, with tiers
                    // 1–9 → 1 and 10–19 → 3, quantity 12 yields 3. A quantity that matches no tier
                    // yields 0.
                    if (curQuantidade >= limiteminimo && curQuantidade <= limitemaximo)
                    {
                        ret = bonusquantidade;
                    }
                }
            }
            rd.Close();
            rd.Dispose();
            cmd.Dispose();

            codigobonus = cod;

            return ret;
        }

        /// <summary>
        /// Imports an inventory SQLite file that already exists in the server base folder. It
        /// checks the license, copies the rows into SQL Server, and deletes the file after a
        /// successful commit. It returns "0" on success and an "exp_" message on license, file-name
        /// or insert failures. Exceptions from opening the connections are not caught here.
        /// </summary>
        public string WEncoMovelInv_DeviceToSQL(
            int pp,
            string Vendedor,
            string s,
            string db,
            string u,
            string p,
            string db_filename,
            string licSrv, string licUid, string licPwd
            )
        {
            string ret = "0";

            // Any license credential passed as null falls back to the corresponding data-server
            // value.
            if (licSrv == null) { licSrv = s; }
            if (licUid == null) { licUid = u; }
            if (licPwd == null) { licPwd = p; }
                            FenraTroLic fenraTroLic;
                LicencasMan.Licenca_File lic;
                LicencasMan.Aplicacao app;
            try
            {

                 fenraTroLic = new FenraTroLic();
                 // Any exception from the license lookup, including one raised by GetAplicacao, is
                 // returned as "exp_" followed by its message.
                 lic = fenraTroLic.LicInfo(154826, licSrv, licUid, licPwd);

                 app = null;

                // app stays null for any other pp value, so the method returns "Aplicação não
                // suportada" and does no import.
                if (pp == 451263){app = lic.Lic.GetAplicacao("WEC543");}

                if (app != null)
                {
                    // The end date is compared as a string with today's date in yyyy-MM-dd form,
                    // so it must use the same format. An end date equal to today compares as 0, so
                    // the contract still counts as valid on its last day.
                    if (app.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", app.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception exc)
            {
                return string.Format("exp_{0}", exc.Message);
            }

            string strBasePath = MainMod.GetServerBasePath();
            string strPathNewDB = string.Format("{0}\\{1}", strBasePath, db_filename); 
            // Names that resolve outside the base folder are rejected before any file is opened,
            // for example "..\x.db" or a name that is an absolute path.
            if (!PathInBaseFolder(strBasePath, strPathNewDB))
            {
                return "exp_Nome de ficheiro inválido";
            }

            SqlConnection SQLConn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SQLiteConnection SQLiteConn = new SQLiteConnection(MainMod.ConnStrDB(strPathNewDB));

            DateTime t1 = System.DateTime.Now; 

            if (pp == 451263)
            {
                SqlCommand cmd;

                SqlConnection conn = SQLConn;
                SQLiteConnection connLite = SQLiteConn;

                SQLConn.Open();
                SQLiteConn.Open();

                // All inserts share one transaction, so either every inventory row reaches
                // PDA_ProdutosInventarioRecolha or, after the rollback, none does.
                SqlTransaction trans = conn.BeginTransaction();
                try
                {
                    SQLiteCommand SQLiteCmd = new SQLiteCommand();
                    StringBuilder sqlStr = new StringBuilder();
                    sqlStr.Append(" Select * ");
                    sqlStr.Append(" from produtosinventario ");
                    SQLiteCmd.CommandText = sqlStr.ToString();
                    SQLiteCmd.Connection = connLite;
                    DataTable dtw = new DataTable();
                    SQLiteDataAdapter da = new SQLiteDataAdapter(SQLiteCmd);
                    // The whole SQLite table is loaded into memory before the first insert.
                    da.Fill(dtw);
                    SQLiteCmd.Dispose();
                    da.Dispose();

                    int i = 0;

                    foreach (DataRow dr in dtw.Rows)
                    {
                        i++;
                            string produto = dr["produto"].ToString().Trim();
                            string armazem = dr["armazem"].ToString().Trim();
                            string localizacao = dr["localizacao"].ToString().Trim();
                            string lote = dr["lote"].ToString().Trim();
                            string estacao = dr["estacao"].ToString().Trim();
                            string sexo = dr["sexo"].ToString().Trim();
                            string referencia = dr["referencia"].ToString().Trim();
                            string modelo = dr["modelo"].ToString().Trim();
                            string cor = dr["cor"].ToString().Trim();
                            string tamanho = dr["tamanho"].ToString().Trim();
                            string comprimento = dr["comprimento"].ToString().Trim();
                            string fornecedor = dr["fornecedor"].ToString().Trim();
                            decimal quantidade = MainMod.drdecimal(dr["quantidade"]);

                            cmd = new SqlCommand();
                            cmd.Connection = conn;
                            // In ADO.NET, a command on a connection with a pending transaction
                            // must be given that transaction; otherwise ExecuteNonQuery throws
                            // InvalidOperationException.
                            cmd.Transaction = trans;

                            StringBuilder insertsql = new StringBuilder();
                            insertsql.Append("INSERT INTO PDA_ProdutosInventarioRecolha ");
                            insertsql.Append("(vendedor,quantidade,produto,armazem,localizacao,lote,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornecedor)");
                            insertsql.Append("VALUES (@vendedor,@quantidade,@produto,@armazem,@localizacao,@lote,@estacao,@sexo,@referencia,@modelo,@cor,@tamanho,@comprimento,@fornecedor)");

                            cmd.CommandText = insertsql.ToString();
                            
                            cmd.Parameters.Clear();
                            // Fixed parameter sizes bound each value. SqlClient sends at most Size
                            // characters, so a longer value is cut to that length. For example, a
                            // 20-character produto is sent as its first 15 characters.
                            cmd.Parameters.Add("@vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                            // The quantity is sent as SQL money, which keeps four decimal places.
                            cmd.Parameters.Add("@quantidade", System.Data.SqlDbType.Money).Value = quantidade;
                            cmd.Parameters.Add("@produto", System.Data.SqlDbType.NChar, 15).Value = produto;
                            cmd.Parameters.Add("@armazem", System.Data.SqlDbType.NChar, 3).Value = armazem;
                            cmd.Parameters.Add("@localizacao", System.Data.SqlDbType.NChar, 5).Value = localizacao;
                            cmd.Parameters.Add("@lote", System.Data.SqlDbType.NChar, 20).Value = lote;
                            cmd.Parameters.Add("@estacao", System.Data.SqlDbType.NChar, 1).Value = estacao;
                            cmd.Parameters.Add("@sexo", System.Data.SqlDbType.NChar, 1).Value = sexo;
                            cmd.Parameters.Add("@referencia", System.Data.SqlDbType.NChar, 10).Value = referencia;
                            cmd.Parameters.Add("@modelo", System.Data.SqlDbType.NChar, 10).Value = modelo;
                            cmd.Parameters.Add("@cor", System.Data.SqlDbType.NChar, 10).Value = cor;
                            cmd.Parameters.Add("@tamanho", System.Data.SqlDbType.NChar, 5).Value = tamanho;
                            cmd.Parameters.Add("@comprimento", System.Data.SqlDbType.NChar, 5).Value = comprimento;
                            cmd.Parameters.Add("@fornecedor", System.Data.SqlDbType.NChar, 10).Value = fornecedor;
                            cmd.ExecuteNonQuery();
                    }
                    // The connections are closed here only on success. The Dispose calls below
                    // close them on either path.
                    trans.Commit();
                    SQLiteConn.Close();
                    SQLConn.Close();
                }
                catch (Exception exc)
                {
                    // After the rollback, ret carries the error. The non-"0" value also keeps the
                    // SQLite file from being deleted below.
                    trans.Rollback();
                    ret = string.Format("exp_{0}", exc.Message);
                }

                try
                {
                    // The file is removed only after a commit. A failure to delete it is ignored
                    // and the method still reports "0".
                    if (ret == "0") { File.Delete(strPathNewDB); }
                }
                catch { ;}

                trans.Dispose();
                SQLiteConn.Dispose();
                SQLConn.Dispose();

            }
            return ret;
        }

        /// <summary>
        /// Same import as WEncoMovelInv_DeviceToSQL, except that the SQLite file is first written
        /// from db_data under the base folder. The file is not deleted afterwards. A failure while
        /// writing the file returns the plain exception message without the "exp_" prefix.
        /// </summary>
        public string DeviceToSQLInv(
            int pp,
            string Vendedor,
            string s,
            string db,
            string u,
            string p,
            string db_filename,
            byte[] db_data,
            string licSrv, string licUid, string licPwd
            )
        {
            string ret = "0";

            // Any license credential passed as null falls back to the corresponding data-server
            // value.
            if (licSrv == null) { licSrv = s; }
            if (licUid == null) { licUid = u; }
            if (licPwd == null) { licPwd = p; }
                    FenraTroLic fenraTroLic;
                    LicencasMan.Licenca_File lic;
                    LicencasMan.Aplicacao app;

            try
            {

                fenraTroLic = new FenraTroLic();
                lic = fenraTroLic.LicInfo(154826, licSrv, licUid, licPwd);

                app = null;

                if (pp == 451263){app = lic.Lic.GetAplicacao("WEC543");}

                if (app != null)
                {
                    // The string comparison with today's yyyy-MM-dd date treats the end date as
                    // still valid on its own day.
                    if (app.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", app.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch(Exception exc)
            {
                return string.Format("exp_{0}",exc.Message);
            }
            
            byte[] data = db_data;
            string strBasePath = MainMod.GetServerBasePath();
            string strPathNewDB = string.Format("{0}\\{1}", strBasePath, db_filename);
            // Checked before writing, so an upload can only create a file inside the base folder.
            if (!PathInBaseFolder(strBasePath, strPathNewDB))
            {
                return "exp_Nome de ficheiro inválido";
            }
            FileStream oFileStream;
            try
            {
                // FileMode.Create overwrites a file of the same name. A null db_data fails at
                // data.Length inside this try and is returned as that exception's message.
                oFileStream = new System.IO.FileStream(strPathNewDB, System.IO.FileMode.Create);
                oFileStream.Write(data, 0, data.Length);
                oFileStream.Close();
            }
            catch (Exception exc)
            {
                ret = exc.Message;
                return ret;
            }

            SqlConnection SQLConn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SQLiteConnection SQLiteConn = new SQLiteConnection(MainMod.ConnStrDB(strPathNewDB));

            DateTime t1 = System.DateTime.Now; 

            if (pp == 451263)
            {
                SqlCommand cmd;

                SqlConnection conn = SQLConn;
                SQLiteConnection connLite = SQLiteConn;

                SQLConn.Open();
                SQLiteConn.Open();

                // One transaction covers all rows: a failing insert rolls back every earlier
                // insert from this file.
                SqlTransaction trans = conn.BeginTransaction();
                try
                {
                    SQLiteCommand SQLiteCmd = new SQLiteCommand();
                    StringBuilder sqlStr = new StringBuilder();
                    sqlStr.Append(" Select * ");
                    sqlStr.Append(" from produtosinventario ");
                    SQLiteCmd.CommandText = sqlStr.ToString();
                    SQLiteCmd.Connection = connLite;
                    DataTable dtw = new DataTable();
                    SQLiteDataAdapter da = new SQLiteDataAdapter(SQLiteCmd);
                    da.Fill(dtw);
                    da.Dispose();
                    SQLiteCmd.Dispose();

                    int i = 0;

                    foreach (DataRow dr in dtw.Rows)
                    {
                        i++;

                        string produto = dr["produto"].ToString().Trim();
                        string armazem = dr["armazem"].ToString().Trim();
                        string localizacao = dr["localizacao"].ToString().Trim();
                        string lote = dr["lote"].ToString().Trim();
                        string estacao = dr["estacao"].ToString().Trim();
                        string sexo = dr["sexo"].ToString().Trim();
                        string referencia = dr["referencia"].ToString().Trim();
                        string modelo = dr["modelo"].ToString().Trim();
                        string cor = dr["cor"].ToString().Trim();
                        string tamanho = dr["tamanho"].ToString().Trim();
                        string comprimento = dr["comprimento"].ToString().Trim();
                        string fornecedor = dr["fornecedor"].ToString().Trim();
                        decimal quantidade = MainMod.drdecimal(dr["quantidade"]);

                        cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        StringBuilder insertsql = new StringBuilder();
                        insertsql.Append("INSERT INTO PDA_ProdutosInventarioRecolha ");
                        insertsql.Append("(vendedor,quantidade,produto,armazem,localizacao,lote,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornecedor)");
                        insertsql.Append("VALUES (@vendedor,@quantidade,@produto,@armazem,@localizacao,@lote,@estacao,@sexo,@referencia,@modelo,@cor,@tamanho,@comprimento,@fornecedor)");

                        cmd.CommandText = insertsql.ToString();
                        
                        cmd.Parameters.Clear();
                        // Each value is sent with at most its declared size, so longer strings are
                        // cut to that length.
                        cmd.Parameters.Add("@vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                        cmd.Parameters.Add("@quantidade", System.Data.SqlDbType.Money).Value = quantidade;
                        cmd.Parameters.Add("@produto", System.Data.SqlDbType.NChar, 15).Value = produto;
                        cmd.Parameters.Add("@armazem", System.Data.SqlDbType.NChar, 3).Value = armazem;
                        cmd.Parameters.Add("@localizacao", System.Data.SqlDbType.NChar, 5).Value = localizacao;
                        cmd.Parameters.Add("@lote", System.Data.SqlDbType.NChar, 20).Value = lote;
                        cmd.Parameters.Add("@estacao", System.Data.SqlDbType.NChar, 1).Value = estacao;
                        cmd.Parameters.Add("@sexo", System.Data.SqlDbType.NChar, 1).Value = sexo;
                        cmd.Parameters.Add("@referencia", System.Data.SqlDbType.NChar, 10).Value = referencia;
                        cmd.Parameters.Add("@modelo", System.Data.SqlDbType.NChar, 10).Value = modelo;
                        cmd.Parameters.Add("@cor", System.Data.SqlDbType.NChar, 10).Value = cor;
                        cmd.Parameters.Add("@tamanho", System.Data.SqlDbType.NChar, 5).Value = tamanho;
                        cmd.Parameters.Add("@comprimento", System.Data.SqlDbType.NChar, 5).Value = comprimento;
                        cmd.Parameters.Add("@fornecedor", System.Data.SqlDbType.NChar, 10).Value = fornecedor;
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                    SQLiteConn.Close();
                    SQLConn.Close();
                }
                catch (Exception exc)
                {
                    trans.Rollback();
                    ret = string.Format("exp_{0}", exc.Message);
                }
                // Disposal runs on both the commit and the rollback paths. The uploaded SQLite
                // file is kept on disk.
                trans.Dispose();
                SQLConn.Dispose();
                SQLiteConn.Dispose();

            }
            return ret;
        }

        /// <summary>
        /// Returns "exp_invalid" unless i_pp has the accepted value. It then creates the SQLite
        /// file, starts the export on a BackgroundWorker and returns at once with the shortened
        /// file name. The caller learns the outcome later from the finished file under that name or
        /// from an entry in MainMod.preparedb_erros.
        /// </summary>
        public string SQLToSQLite_WEncoMovelImg(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p)
        {

            if (i_pp != "142536") { return "exp_invalid"; }

                DateTime t1 = System.DateTime.Now; 

                string db_filename;
                string connstrLite;

                // Repeats for as long as CriaDatabase_img answers "exp_exists",
                // case-insensitively. Any other "exp_" answer is returned to the caller.
                // db_filename is reset each time because it is filled through ref.
                while (true)
                {
                    db_filename = "";
                    connstrLite = CriaDatabase_img(Vendedor, i_ser, i_db, ref db_filename);
                    if (connstrLite.StartsWith("exp_"))
                    {
                        if (connstrLite.ToLower() == "exp_exists")
                        {
                            continue;
                        }
                        return connstrLite;
                    }
                    break;
                }

                bgwArgs_WEncoMovel_CriaDB Arg = new bgwArgs_WEncoMovel_CriaDB();
                Arg.connstrLite = connstrLite;
                Arg.i_db = i_db;
                Arg.i_l = i_l;
                Arg.i_p = i_p;
                Arg.i_pp = i_pp;
                Arg.i_ser = i_ser;
                Arg.i_pp = i_pp;
                Arg.cecnvendedor = cecnVend;
                Arg.vendedor = Vendedor;
                Arg.db_filename = db_filename;

                // bgwLoadDB is replaced on every call. Only DoWork is attached, so the worker
                // reports its outcome through MainMod.preparedb_erros and the renamed file.
                bgwLoadDB = new System.ComponentModel.BackgroundWorker();

                bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwLoadDB_DoWork_WEncoMovelImg);

                bgwLoadDB.RunWorkerAsync(Arg);

                // The worker's failure paths write into this dictionary.
                if (MainMod.preparedb_erros == null) { MainMod.preparedb_erros = new Dictionary<string, string>(); }

                // The last three characters are dropped. For example, a 12-character name comes
                // back as its first 9 characters. The worker renames the finished file to that
                // same shortened name. A name shorter than three characters makes Substring throw.
                string ret = db_filename.Substring(0, db_filename.Length - 3);

                return ret;


        }

        /// <summary>
        /// Runs the export on the worker thread. An empty result means success and adds nothing to
        /// preparedb_erros. A non-empty result or an exception is stored under the shortened file
        /// name.
        /// </summary>
        private void bgwLoadDB_DoWork_WEncoMovelImg(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bgwArgs_WEncoMovel_CriaDB bgwArgs = (bgwArgs_WEncoMovel_CriaDB)e.Argument;
            
            try
            {
                string ret = SQLToSQLite_WEncoMovelImg0(bgwArgs.i_pp, bgwArgs.vendedor, bgwArgs.cecnvendedor, bgwArgs.i_ser, bgwArgs.i_db, bgwArgs.i_l, bgwArgs.i_p, bgwArgs.connstrLite, bgwArgs.db_filename);
                e.Result = (ret.Trim().Length == 0);
                if (!(bool)e.Result)
                {
                    string dbname = bgwArgs.db_filename.Substring(0, bgwArgs.db_filename.Length - 3);
                    MainMod.preparedb_erros[dbname] = ret;
                }
            }
            catch (Exception exc)
            {
                MainMod.preparedb_erros[bgwArgs.db_filename.Substring(0, bgwArgs.db_filename.Length - 3)] = string.Format("exp_{0}", exc.Message);
            }
        }

        /// <summary>
        /// Copies product images from PDA_Produtos into the ImagensProdutos table of the SQLite
        /// file. First it takes the seller lock on SQLConn and has pda_config rows produced, either
        /// by starting a SQL Agent job or through MainMod.ExecuteJobSteps. It waits until those
        /// rows exist, copies the images over SQLConn2, releases the lock and renames the file to
        /// its shortened name. It returns "" on success and a message otherwise.
        /// </summary>
        private string SQLToSQLite_WEncoMovelImg0(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename)
        {

            string ret = "";

            SqlConnection SQLConn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try{SQLConn.Open();}catch (Exception exc){return string.Format("exp_{0}",exc.Message);}

            // A false return stops the import with a message that the seller is using the transfer
            // service. The same call with true is made on the later exit paths and at the end.
            if (!MainMod.LockVendedor(SQLConn, i_db, Vendedor, false))
            {
                SQLConn.Close();
                SQLConn.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }

            SqlConnection SQLConn2 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try { SQLConn2.Open(); }catch (Exception exc){MainMod.LockVendedor(SQLConn, i_db, Vendedor, true); SQLConn.Close(); SQLConn.Dispose(); SQLConn2.Dispose(); return string.Format("exp_{0}", exc.Message);}

            // SQLConn3 is only opened and closed to confirm that another connection can be made.
            // The work itself runs on SQLConn2.
            SqlConnection SQLConn3 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try{ SQLConn3.Open();SQLConn3.Close(); }catch (Exception exc){MainMod.LockVendedor(SQLConn, i_db, Vendedor, true); SQLConn.Close(); SQLConn.Dispose(); SQLConn2.Close(); SQLConn2.Dispose(); SQLConn3.Dispose(); return string.Format("exp_{0}",exc.Message); }
            
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = SQLConn2;
            cmd.CommandTimeout = MainMod.cmdTimeout;

            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            try{connLite.Open();}catch (Exception exc){MainMod.LockVendedor(SQLConn, i_db, Vendedor, true); SQLConn.Close(); SQLConn.Dispose(); cmd.Dispose(); SQLConn2.Close(); SQLConn2.Dispose(); connLite.Dispose(); return string.Format("exp_{0}", exc.Message);}

            SQLiteCommand SQLiteCmdSync = new SQLiteCommand();
            SQLiteCmdSync.Connection = connLite;
            try
            {
                // With the journal off and synchronous at 0, SQLite skips the rollback journal and
                // syncs to disk, which speeds up bulk writes. A crash mid-write can then leave the
                // file corrupt.
                SQLiteCmdSync.CommandText = "PRAGMA journal_mode = OFF";
                SQLiteCmdSync.ExecuteNonQuery();
                SQLiteCmdSync.CommandText = "PRAGMA synchronous = 0";
                SQLiteCmdSync.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                SQLiteCmdSync.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                SQLConn2.Close();
                SQLConn2.Dispose();
                return string.Format("exp_{0}", exc.Message);
            }

            DateTime t1 = System.DateTime.Now; 

            // cmdSync is kept open so that synchronous can be set back to 1 before the file is
            // closed at the end.
            SQLiteCommand cmdSync = new SQLiteCommand(connLite);
            cmdSync.CommandText = "PRAGMA journal_mode = OFF";
            cmdSync.ExecuteNonQuery();
            cmdSync.CommandText = "PRAGMA synchronous = 0";
            cmdSync.ExecuteNonQuery();

            
            int ntabjobs = 0;
            DateTime desde = DateTime.MinValue;
            try
            {
                try
                {
                    SqlCommand SQLCmd2 = new SqlCommand();
                    SQLCmd2.Connection = SQLConn2;
                    //Eliminar  registos antigos
                    SQLCmd2.CommandText = "Delete from pda_config where vendedor=@v";
                    SQLCmd2.Parameters.Add("@v", System.Data.SqlDbType.NChar, 2).Value = Vendedor;
                    SQLCmd2.ExecuteNonQuery();

                    // Checks whether a user table named tabjobs exists and, if it does, counts its
                    // rows for this seller. Errors are swallowed and leave the last value. For
                    // example, if the table exists but the count fails, ntabjobs stays 1 from the
                    // existence check and the ExecuteJobSteps branch is taken.
                    SQLCmd2.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                    try
                    {
                        ntabjobs = MainMod.drint(SQLCmd2.ExecuteScalar());
                        if (ntabjobs != 0)
                        {
                            SQLCmd2.CommandText = string.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                            SQLCmd2.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                            ntabjobs = MainMod.drint(SQLCmd2.ExecuteScalar());
                        }
                    }
                    catch (Exception exc){}
                    SQLCmd2.Dispose();

                    // When tabjobs is missing or has no rows for the seller, the SQL Agent job
                    // named "<db> - Export to PDA - (Vendedor <v>)" is started through msdb.
                    // sp_start_job returns once the job is started, without waiting for it to
                    // finish.
                    if (ntabjobs == 0)
                    {
                        string cmd_pda_agentmtn="";
                        cmd_pda_agentmtn = string.Format("{0} - Export to PDA - (Vendedor {1})", i_db, Vendedor);
                        SqlConnection SQLConn4 = new SqlConnection(MainMod.ConnStrManual(i_ser, "msdb", i_l, i_p));
                        SQLConn4.Open();
                        SqlCommand cmdJobs = new SqlCommand();
                        cmdJobs.Connection = SQLConn4;
                        // The server's time before the start; the loop below asks msdb whether a
                        // run of the job requested since then has finished.
                        cmdJobs.CommandText = "Select GetDate()";
                        desde = (DateTime)cmdJobs.ExecuteScalar();
                        cmdJobs.CommandText = "sp_start_job @job_name = @job_name";
                        cmdJobs.Parameters.Add("@job_name", System.Data.SqlDbType.NVarChar, 128).Value = cmd_pda_agentmtn;
                        cmdJobs.ExecuteNonQuery();                		
                        cmdJobs.Dispose();
                        SQLConn4.Close();
                        SQLConn4.Dispose();
                    }
                    else
                    {
                        // Otherwise the job steps are run through MainMod.ExecuteJobSteps. Any
                        // non-empty result is treated as an error and returned after the lock is
                        // released.
                        string SQLCmd = MainMod.ExecuteJobSteps(i_ser, i_db, i_l, i_p, Vendedor);

                        if (SQLCmd.Trim().Length != 0)
                        {
                            MainMod.LockVendedor(SQLConn, i_db, Vendedor, true);
                            SQLConn2.Close();
                            connLite.Close();
                            SQLConn2.Dispose();
                            cmdSync.Dispose();
                            SQLiteCmdSync.Dispose();
                            connLite.Dispose();
                            return SQLCmd;
                        }  
                    }
                }
                catch (SqlException exc)
                {
                    MainMod.LockVendedor(SQLConn, i_db, Vendedor, true);
                    ret = string.Format("exp_Ocorreu um erro!\n{0}", exc.Message);

                    SQLConn2.Close();
                    connLite.Close();
                    cmdSync.Dispose();
                    SQLiteCmdSync.Dispose();
                    SQLConn2.Dispose();
                    connLite.Dispose();
                    return ret;
                }

                SqlCommand SQLCmd3;
                int ntabs;

                // Polls pda_config for this seller's rows. terminou is evaluated before the count,
                // so rows written just before the job finished are still seen and not taken as a
                // failure. With ntabjobs non-zero, terminou is always true, so a single empty
                // count throws. There is no overall time limit while a started job is still
                // running.
                while (true)
                {
                    bool terminou = ntabjobs != 0 || MainMod.JobTerminou(SQLConn2, i_db, Vendedor, desde);
                    SQLCmd3 = new SqlCommand();
                    SQLCmd3.Connection = SQLConn2;
                    SQLCmd3.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@v";
                    SQLCmd3.Parameters.AddWithValue("@v", Vendedor ?? "");
                    ntabs = (int) SQLCmd3.ExecuteScalar();
                    SQLCmd3.Dispose();
                    if (ntabs != 0){break;}
                    else if (terminou){throw new Exception(MainMod.ErroExportacaoSemPDAConfig);}
                    else{
                        // The loop pauses between polls with MainMod.Espera(2000).
                        MainMod.Espera(2000);
                    }

                }


                // Creates a global temporary table named ##PDA + seller + database in upper case,
                // with QuoteIdentifier applied to both names. It belongs to SQLConn2 and is
                // dropped when that connection closes. A table of the same name left open by
                // another session makes the CREATE fail, and the outer catch handles that.
                SQLCmd3.CommandText = string.Format(" create table {0} ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT {1}  DEFAULT (getdate()) )", QuoteIdentifier("##PDA" + Vendedor.ToUpper() + i_db.ToUpper()), QuoteIdentifier("DF_" + Vendedor.ToUpper() + "_datasys"));
                SQLCmd3.ExecuteNonQuery();

                cmd = new SqlCommand();
                SQLiteCommand cmdLite = new SQLiteCommand();

                SqlDataReader dr;
                int regatual = -1;
                long regsexportados = 0;
                string cmdcommand = "";
                SqlCommand cmdcec = new SqlCommand();
                cmdcec.Connection = SQLConn2;
                cmdcec.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drcec = cmdcec.ExecuteReader();
                if (drcec.Read())
                {
                    cmdcommand = drcec["Comando"].ToString();
                }
                drcec.Close();
                drcec.Dispose();
                cmdcec.Dispose();


                regatual++;
                regsexportados = 0;
                cmd = new SqlCommand();
                // Images are read in code order from the seller's rows in PDA_Produtos over the
                // same SQLConn2.
                cmd.CommandText = "Select NumRegisto,Codigo,Imagem from PDA_Produtos where vendedor=@vendedor order by Codigo";
                cmd.Connection = SQLConn2;
                cmd.Parameters.AddWithValue("@vendedor", Vendedor ?? "");
                cmdLite.Dispose();
                cmdLite = new SQLiteCommand();
                cmdLite.Connection = connLite;
                // The SQLite table is emptied first, so the file holds only this export's images.
                cmdLite.CommandText = "Delete from ImagensProdutos";
                cmdLite.ExecuteNonQuery(); 
                cmdLite.Parameters.Clear();
                // Both parameters are created once and reassigned for each row.
                cmdLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Imagem", System.Data.DbType.Object);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string curCodigo = dr["codigo"].ToString();
                    try
                    {
                        StringBuilder sqlStr = new StringBuilder();
                        sqlStr.Append("Insert into ImagensProdutos (Codigo,Imagem)");
                        sqlStr.Append(" Values (");
                        sqlStr.Append("@Codigo,@Imagem)");
                        cmdLite.Parameters["@Codigo"].Value = curCodigo;
                        cmdLite.Parameters["@Imagem"].Value = dr["Imagem"];
                        cmdLite.CommandText = sqlStr.ToString();
                        cmdLite.ExecuteNonQuery();
                        regsexportados++;
                    }
                    catch (Exception exc)
                    {
                        // The first failing insert sets ret and stops the copy. Rows inserted
                        // before it stay in the file, which is still renamed at the end, while the
                        // worker records ret as the error.
                        ret = string.Format("exp_Ocorreu um erro.\nTabela de Imagens de Produtos({0})\n{1}", curCodigo, exc.Message);
                        break;
                    }
                }
                dr.Close();
                cmdLite.Dispose();

                SQLConn2.Close();
            }
            catch (Exception exc)
            {
                if (SQLConn2.State == ConnectionState.Open) { SQLConn2.Close(); }
                if (connLite.State == ConnectionState.Open) { connLite.Close(); }
                // Any other failure during the job wait or the copy is reported with this message,
                // after both connections are closed if still open.
                ret = string.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", exc.Message);
            }
            if (SQLConn2.State == ConnectionState.Open) { SQLConn2.Close(); }
            // The SQLite connection is still open only after a successful pass. In that case
            // synchronous is set back to 1 (NORMAL) before the file is closed.
            if (connLite.State == ConnectionState.Open)
            {
                cmdSync.CommandText = "PRAGMA synchronous = 1";
                cmdSync.ExecuteNonQuery();
                connLite.Close();
            }
            // The seller lock is released here on both the success and the outer-catch paths.
            MainMod.LockVendedor(SQLConn, i_db, Vendedor, true);
            SQLConn.Close();
            SQLConn.Dispose();
            connLite.Close();
            connLite.Dispose();
            cmdSync.Dispose();
            SQLiteCmdSync.Dispose();

            cmd.Dispose();
            SQLConn2.Close();
            SQLConn2.Dispose();


            // The file is renamed to the shortened name that the starting call already returned,
            // whether or not ret holds an error. File.Move throws IOException when that name
            // already exists, and the worker's catch records it.
            System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));

            return ret;
        }

        /// <summary>
        /// Resolves both paths and requires the target to lie strictly inside the base folder,
        /// using a case-insensitive prefix test. For example, with base D:\base, "sub\a.db" passes,
        /// "..\a.db" resolves to D:\a.db and fails, and the folder itself fails because its length
        /// is not greater. Any exception from path resolution, such as invalid characters, gives
        /// false.
        /// </summary>
        private static bool PathInBaseFolder(string basePath, string fullPath)
        {
            try
            {
                string root = Path.GetFullPath(basePath + "\\");
                // The trailing separator keeps a sibling such as D:\base2 from passing the prefix
                // test for D:\base.
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) { root += Path.DirectorySeparatorChar; }
                string target = Path.GetFullPath(fullPath);
                return target.Length > root.Length && target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }



    }
}
