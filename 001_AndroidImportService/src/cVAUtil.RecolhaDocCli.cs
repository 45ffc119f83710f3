/*
 * Builds a SQLite file from SQL Server data for one user and returns it as a Base64 string. Each
 * method opens a SQL Server connection and asks CriaDBVAutil_OL_Tables for a SQLite connection
 * string, plus a file path through a ref argument. It then copies several tables row by row,
 * reusing one reader command and one insert command. When copying ends the connections are closed
 * and the file at that path is read whole, encoded and deleted. Caught failures come back as a
 * string starting with "exp_", so callers must test that prefix; a do/while(true) loop gives one
 * retry point and one exit through break.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using HtmlAgilityPack;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        /// <summary>
        /// Returns the Base64 text of a SQLite file holding document types, per-user type rows and
        /// the user's open client documents with totals, or an "exp_" string on a caught failure.
        /// The utilizador argument filters only the open-document query; the first two tables are
        /// copied for every user.
        /// </summary>
        public string VAUtil_OL_RecolhaDocCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string result = "";
            // Conn carries every SQL Server query run through Cmd; if it cannot open, the method
            // returns "exp_" plus the exception message before anything else is created.
            SqlConnection Conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception exp;
            String sqlVazioSourcePath;
            String sqlDestPath;
            SqlConnection ConnFullControl;
            SqlCommand Cmd = new SqlCommand();
            SQLiteCommand cmdSQL;

            try
            {
                Conn.Open();
            }
            catch (Exception exn)
            {
                exp = exn;
                result = String.Format("exp_{0}", exp.Message);
                return result;
            }

            // A second connection with the same connection string is opened and closed at once, so
            // a connection failure shows up here as an "exp_" result. It is passed closed to
            // CriaDBVAutil_OL_Tables and opened again later for the totals calculation.
            ConnFullControl = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnFullControl.Open();
                ConnFullControl.Close();
            }
            catch (Exception exn)
            {
                exp = exn;
                result = String.Format("exp_{0}", exp.Message);
                return result;
            }

            // The body runs once and leaves through the break at its bottom; only the continue
            // below repeats it, because continue in a do/while jumps to the while(true) test and
            // so calls CriaDBVAutil_OL_Tables again.
            do
            {
                // Both outputs are reset on each pass so a retried call starts from empty strings
                // rather than values from the previous attempt.
                sqlVazioSourcePath = "";
                sqlDestPath = "";
                // The return value is used as the SQLite connection string, while
                // sqlVazioSourcePath receives through ref the path of the file that is read,
                // encoded and deleted at the end.
                sqlDestPath = CriaDBVAutil_OL_Tables(ConnFullControl, "recolhadoccli", dbName, uid, ref sqlVazioSourcePath);
                if (sqlDestPath.StartsWith("exp_"))
                {
                    // An answer equal to "exp_exists" (compared without regard to case) repeats
                    // the call; any other "exp_" answer closes Conn and becomes the result, which
                    // the break at the loop's end then returns.
                    if (sqlDestPath.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        Conn.Close();
                        Conn.Dispose();
                        result = sqlDestPath;
                    }
                }
                else
                {
                    // Cmd is bound to Conn once and reused for every query below; only
                    // CommandText, CommandTimeout and parameters change between tables.
                    Cmd.Connection = Conn;

                    SQLiteConnection cnnSQL = new SQLiteConnection(sqlDestPath);
                    try
                    {
                        // If the SQLite connection fails to open, break leaves the loop with
                        // "exp_" plus the message as the result.
                        cnnSQL.Open();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        result = String.Format("exp_{0}", exp.Message);
                        break;
                    }

                    cmdSQL = new SQLiteCommand();
                    cmdSQL.Connection = cnnSQL;

                    try
                    {
                        // Turning off the rollback journal and synchronous writes speeds up the
                        // bulk inserts, since SQLite no longer keeps a journal or waits for the
                        // disk after each write; an interrupted write can then leave the file
                        // damaged.
                        cmdSQL.CommandText = "PRAGMA journal_mode = OFF";
                        cmdSQL.ExecuteNonQuery();
                        cmdSQL.CommandText = "PRAGMA synchronous = 0";
                        cmdSQL.ExecuteNonQuery();
                    }
                    catch (Exception exn)
                    {
                        // Each failure path disposes whatever has been created so far before
                        // setting the "exp_" result and leaving the loop.
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0}", exp.Message);
                        break;
                    }

                    StringBuilder myQuery = new StringBuilder();
                    StringBuilder myQueryIns = new StringBuilder();

                    // Reads document types whose Modulo is 'FC', that are not marked
                    // CopiaDocumentoOriginal and whose linked TabSituacao row has Movimenta=1.
                    myQuery.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                    myQuery.Append(" From TabTipoMov with (nolock) ");
                    myQuery.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                    myQuery.Append(" Where TabTipoMov.Modulo='FC' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                    Cmd.CommandText = myQuery.ToString();
                    // CommandTimeout stays set on Cmd, so later queries in this method keep the
                    // same value unless it is assigned again.
                    Cmd.CommandTimeout = MainMod.cmdTimeout;
                    
                    // Insert parameters are declared once with their types and only their values
                    // change per row, so one SQLite command serves every row of the table.
                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Codigo", DbType.String);
                    cmdSQL.Parameters.Add("@Descricao", DbType.String);
                    cmdSQL.Parameters.Add("@Modulo", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaCli", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaFor", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaStk", DbType.String);
                    cmdSQL.Parameters.Add("@ControloHash", DbType.Int32);
                    cmdSQL.Parameters.Add("@GuiaTransp", DbType.Int32);

                    myQueryIns.Append("Insert Into TabTipoMov (");
                    myQueryIns.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp ");
                    myQueryIns.Append(") Values (");
                    myQueryIns.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp ");
                    myQueryIns.Append(")");
                    cmdSQL.CommandText = myQueryIns.ToString();

                    try
                    {
                        // A failure in ExecuteReader or Read lands in the outer catch and breaks
                        // out of the loop; a failure on a single insert lands in the inner catch,
                        // which closes the reader and returns straight away.
                        SqlDataReader dr = Cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // Values are passed as read, so a database NULL arrives as DBNull
                                // and is stored as NULL in SQLite.
                                cmdSQL.Parameters["@Codigo"].Value = dr["Codigo"];
                                cmdSQL.Parameters["@Descricao"].Value = dr["Descricao"];
                                cmdSQL.Parameters["@Modulo"].Value = dr["Modulo"];
                                cmdSQL.Parameters["@AfectaCli"].Value = dr["AfectaCli"];
                                cmdSQL.Parameters["@AfectaFor"].Value = dr["AfectaFor"];
                                cmdSQL.Parameters["@AfectaStk"].Value = dr["AfectaStk"];
                                cmdSQL.Parameters["@ControloHash"].Value = dr["ControloHash"];
                                cmdSQL.Parameters["@GuiaTransp"].Value = dr["GuiaTransp"];
                                cmdSQL.ExecuteNonQuery();

                            }
                            catch (Exception exn)
                            {
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                // The result names the table, for example an insert timeout gives
                                // "exp_TabTipoMov" followed by a space and the exception message.
                                result = String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                                return result;
                            }
                        }
                        // Closing dr frees Conn for the next ExecuteReader on Cmd; a SqlConnection
                        // without multiple active result sets rejects a second open reader.
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                        break;
                    }

                    myQuery = new StringBuilder();
                    myQueryIns = new StringBuilder();

                    // Copies every TabTipoMovUtilizador row with NumRegisto above zero, for all
                    // users rather than only utilizador.
                    myQuery.Append("Select Tipo, Util, Utilizador ");
                    myQuery.Append("From TabTipoMovUtilizador with (nolock) ");
                    myQuery.Append("Where NumRegisto>0 ");
                    // Clearing leaves Cmd with no parameters for this query; the open-document
                    // query later adds @Utilizador without clearing again.
                    Cmd.Parameters.Clear();
                    Cmd.CommandText = myQuery.ToString();
                    Cmd.CommandTimeout = MainMod.cmdTimeout;

                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Tipo", DbType.String);
                    cmdSQL.Parameters.Add("@Util", DbType.String);
                    cmdSQL.Parameters.Add("@Utilizador", DbType.String);

                    myQueryIns.Append("Insert Into TabTipoMovUtilizador (");
                    myQueryIns.Append("Tipo, Util, Utilizador");
                    myQueryIns.Append(") Values (");
                    myQueryIns.Append("@Tipo, @Util, @Utilizador ");
                    myQueryIns.Append(")");
                    cmdSQL.CommandText = myQueryIns.ToString();

                    try
                    {
                        SqlDataReader dr = Cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // ToString turns DBNull into an empty string, so NULL columns are
                                // stored as "" here, unlike the raw copy used for TabTipoMov.
                                cmdSQL.Parameters["@Tipo"].Value = dr["Tipo"].ToString();
                                cmdSQL.Parameters["@Util"].Value = dr["Util"].ToString();
                                cmdSQL.Parameters["@Utilizador"].Value = dr["Utilizador"].ToString();
                                cmdSQL.ExecuteNonQuery();

                            }
                            catch (Exception exn)
                            {
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                result = String.Format("exp_{0} {1}", "TabTipoMovUtilizador", exp.Message);
                                return result;
                            }
                        }
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0} {1}", "TabTipoMovUtilizador", exp.Message);
                        break;
                    }

                    // ConnFullControl is reopened here and handed to TotaisDocumentosAbertos,
                    // while Conn stays occupied by the open reader dr until the loop below ends.
                    ConnFullControl.Open();
                    myQuery = new StringBuilder();
                    myQueryIns = new StringBuilder();
                    // Lists each distinct pair of document type and client, with the client's
                    // name, where Clifor is 'C', Fechado is not 'S', Numero is empty and
                    // Utilizador matches the argument; each pair becomes one DocAbertos row.
                    myQuery.Append("select distinct MovProduto.Tipo,MovProduto.Terceiro, Clientes.Descricao ");
                    myQuery.Append(" from movproduto with (nolock) ");
                    myQuery.Append(" Inner Join Clientes on Clientes.Codigo=MovProduto.Terceiro ");
                    myQuery.Append(" where MovProduto.Clifor='C' and MovProduto.Fechado<>'S' and MovProduto.Numero=''");
                    myQuery.Append(" and MovProduto.Utilizador=@Utilizador ");
                    Cmd.CommandText = myQuery.ToString();
                    Cmd.CommandTimeout = MainMod.cmdTimeout;

                    // The user filter travels as a parameter rather than being spliced into the
                    // SQL text.
                    Cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar).Value = utilizador;
                    
                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Tipo", DbType.String);
                    cmdSQL.Parameters.Add("@Cliente", DbType.String);
                    cmdSQL.Parameters.Add("@Descricao", DbType.String);
                    cmdSQL.Parameters.Add("@TotalMerc", DbType.Decimal);
                    cmdSQL.Parameters.Add("@TotalDesc", DbType.Decimal);
                    cmdSQL.Parameters.Add("@TotalIva", DbType.Decimal);
                    cmdSQL.Parameters.Add("@TotalDoc", DbType.Decimal);

                    myQueryIns.Append("Insert Into DocAbertos (");
                    myQueryIns.Append("Tipo, Cliente,Descricao,TotalMerc,TotalDesc,TotalIva,TotalDoc ");
                    myQueryIns.Append(") Values (");
                    myQueryIns.Append("@Tipo, @Cliente,@Descricao,@TotalMerc,@TotalDesc,@TotalIva,@TotalDoc ");
                    myQueryIns.Append(")");
                    cmdSQL.CommandText = myQueryIns.ToString();
                    try
                    {
                        // CVerba is initialised with the same credentials and user; if Init or
                        // ExecuteReader throws, the outer catch closes both SQL Server connections
                        // and breaks out.
                        CVerba objVerba = new CVerba();
                        objVerba.Init(sqlServer, dbName, uid, pwd, utilizador, "");
                        SqlDataReader dr = Cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // The four totals start at zero for each row and are filled
                                // through ref; any the call leaves unassigned are stored as 0.
                                decimal totalMerc = 0;
                                decimal totalDesc = 0;
                                decimal totalIva = 0;
                                decimal totalDoc = 0;

                                // Passes "C", the client code from Terceiro, the document type and
                                // the user, so each DocAbertos row carries totals for one client
                                // and type.
                                objVerba.TotaisDocumentosAbertos(ConnFullControl, "C", dr["Terceiro"].ToString(), dr["Tipo"].ToString(), utilizador, ref totalMerc, ref totalDesc, ref totalIva, ref totalDoc);

                                cmdSQL.Parameters["@Tipo"].Value = dr["Tipo"].ToString();
                                cmdSQL.Parameters["@Cliente"].Value = dr["Terceiro"].ToString();
                                cmdSQL.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                                cmdSQL.Parameters["@TotalMerc"].Value = totalMerc;
                                cmdSQL.Parameters["@TotalDesc"].Value = totalDesc;
                                cmdSQL.Parameters["@TotalIva"].Value = totalIva;
                                cmdSQL.Parameters["@TotalDoc"].Value = totalDoc;
                                cmdSQL.ExecuteNonQuery();

                            }
                            catch (Exception exn)
                            {
                                // Unlike the earlier tables, this failure path also closes
                                // ConnFullControl, because it was opened for this step.
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                ConnFullControl.Close();
                                ConnFullControl.Dispose();
                                result = String.Format("exp_{0} {1}", "DocAbertos", exp.Message);
                                return result;
                            }
                        }
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        ConnFullControl.Close();
                        ConnFullControl.Dispose();
                        result = String.Format("exp_{0} {1}", "DocAbertos", exp.Message);
                        break;
                    }
                    // On the normal path all three connections are closed before the file is read.
                    ConnFullControl.Close();
                    ConnFullControl.Dispose();

                    Conn.Close();
                    Conn.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();

                    String sqlB64 = "";
                    // The whole file is read into one buffer sized from fs.Length with a single
                    // Read call. Base64 emits 4 characters per 3 bytes, so a 3,000-byte file
                    // becomes a 4,000-character string.
                    FileStream fs = File.Open(sqlVazioSourcePath, FileMode.Open);
                    byte[] binaryData = new Byte[fs.Length];
                    fs.Read(binaryData, 0, (int)fs.Length);
                    sqlB64 = System.Convert.ToBase64String(binaryData);
                    fs.Close();

                    try
                    {
                        // A failed delete is caught and ignored; the Base64 result is still
                        // returned.
                        System.IO.File.Delete(sqlVazioSourcePath);
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                    }
                    result = sqlB64;
                }
                // Every path that reaches here leaves the loop after one pass; only the
                // "exp_exists" continue repeats it.
                break;
            }
            while (true);

            return result;
        }

        /// <summary>
        /// Returns the Base64 text of a SQLite file with global parameters merged with this user's
        /// configuration, the locations and the document types including IvaCaixa, or an "exp_"
        /// string on a caught failure. A user with no UtilConfGeral row gets an error string and no
        /// file.
        /// </summary>
        public string VAUtil_OL_RecolhaDocCli_Ins_0(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string result = "";
            SqlConnection Conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception exp;
            string sqlVazioSourcePath;
            string sqlDestPath;
            SqlCommand Cmd = new SqlCommand();
            SQLiteCommand cmdSQL;
            DataTable dt;
            SqlCommand CmdUC;
            SqlDataAdapter da;
            try
            {
                // If the connection fails to open, "exp_" plus the message is returned before the
                // loop starts.
                Conn.Open();
            }
            catch (Exception exn)
            {
                exp = exn;
                result = String.Format("exp_{0}", exp.Message);
                return result;
            }

            do
            {
                sqlVazioSourcePath = "";
                sqlDestPath = "";
                // Unlike the first method, the already open Conn is passed here with the tag
                // "recolhadoccli_ins_0"; an "exp_exists" answer again sends control back through
                // the while(true) test for another call.
                sqlDestPath = CriaDBVAutil_OL_Tables(Conn, "recolhadoccli_ins_0", dbName, uid, ref sqlVazioSourcePath);
                if (sqlDestPath.StartsWith("exp_"))
                {
                    if (sqlDestPath.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        Conn.Close();
                        Conn.Dispose();
                        result = sqlDestPath;
                    }
                }
                else
                {
                    Cmd.Connection = Conn;

                    SQLiteConnection cnnSQL = new SQLiteConnection(sqlDestPath);
                    try
                    {
                        cnnSQL.Open();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        result = String.Format("exp_{0}", exp.Message);
                        break;
                    }

                    cmdSQL = new SQLiteCommand();
                    cmdSQL.Connection = cnnSQL;

                    try
                    {
                        cmdSQL.CommandText = "PRAGMA journal_mode = OFF";
                        cmdSQL.ExecuteNonQuery();
                        cmdSQL.CommandText = "PRAGMA synchronous = 0";
                        cmdSQL.ExecuteNonQuery();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0}", exp.Message);
                        break;
                    }

                    // The user's UtilConfGeral rows are loaded into a DataTable over the open
                    // Conn; only the first row is used later.
                    dt = new DataTable();
                    CmdUC = new SqlCommand();
                    CmdUC.Connection = Conn;
                    CmdUC.CommandText = "Select  * from UtilConfGeral Where utilizador=@utilizador";
                    // The parameter is declared with size 2, so SqlClient sends at most two
                    // characters: a utilizador of "ABC" would be matched as "AB".
                    CmdUC.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                    da = new SqlDataAdapter(CmdUC);
                    da.Fill(dt);

                    // With no configuration row the method ends with a fixed "exp_" message, since
                    // the ParamGeral insert below reads dt.Rows[0].
                    if (dt.Rows.Count == 0)
                    {
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_Utilizador sem configurações definidas!");
                        break;
                    }


                    StringBuilder myQuery = new StringBuilder();
                    StringBuilder myQueryIns = new StringBuilder();
                    myQuery.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                    myQuery.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.DescRef0,ParamGeral.DescRef1 ");
                    myQuery.Append("From ParamGeral with (nolock) ");
                    // Cmd is new and its CommandTimeout is not yet set, so this query uses the
                    // SqlCommand default of 30 seconds; MainMod.cmdTimeout applies from the
                    // Localizacao query on.
                    Cmd.CommandText = myQuery.ToString();

                    try
                    {
                        SqlDataReader dr = Cmd.ExecuteReader();
                        // Only the first ParamGeral row is read; if the table is empty nothing is
                        // inserted and copying carries on with Localizacao.
                        if (dr.Read())
                        {
                            cmdSQL.Parameters.Clear();
                            // Company settings come from ParamGeral and per-user fields from the
                            // first UtilConfGeral row, so the SQLite ParamGeral table gets one
                            // merged row. Numeric ParamGeral columns go through MainMod.drint,
                            // while UtilConfGeral values are passed as stored.
                            cmdSQL.Parameters.Add("@ZerarProduto", DbType.Int16).Value = MainMod.drint(dr["ZerarProduto"]);
                            cmdSQL.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(dr["CasaDec"]);
                            cmdSQL.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(dr["CasaDecPreco"]);
                            cmdSQL.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(dr["CasaDecQuant"]);
                            cmdSQL.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                            cmdSQL.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                            cmdSQL.Parameters.Add("@DescRef0", DbType.String).Value = dr["DescRef0"].ToString();
                            cmdSQL.Parameters.Add("@DescRef1", DbType.String).Value = dr["DescRef1"].ToString();
                            cmdSQL.Parameters.Add("@QuantDef", DbType.Decimal).Value = dt.Rows[0]["QuantDef"]; ;
                            cmdSQL.Parameters.Add("@ParaQuant", DbType.Int16).Value = dt.Rows[0]["ParaQuant"]; ;
                            cmdSQL.Parameters.Add("@ParaPreco", DbType.Int16).Value = dt.Rows[0]["ParaPreco"]; ;
                            cmdSQL.Parameters.Add("@ParaDesc1", DbType.Int16).Value = dt.Rows[0]["ParaDesc1"]; ;
                            cmdSQL.Parameters.Add("@ParaDesc2", DbType.Int16).Value = dt.Rows[0]["ParaDesc2"]; ;
                            cmdSQL.Parameters.Add("@ParaDesc3", DbType.Int16).Value = dt.Rows[0]["ParaDesc3"]; ;
                            cmdSQL.Parameters.Add("@ParaObsLin", DbType.Int16).Value = dt.Rows[0]["ParaObsLin"];
                            cmdSQL.Parameters.Add("@FC_FixaPrecoDescCli", DbType.Int16).Value = dt.Rows[0]["FC_FixaPrecoDescCli"]; ;

                            myQueryIns.Append("Insert Into ParamGeral (");
                            myQueryIns.Append("ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                            myQueryIns.Append("ContribuinteEmpresa, DescRef0, DescRef1, ");
                            myQueryIns.Append("QuantDef, ParaQuant, ParaPreco, ParaDesc1, ParaDesc2, ParaDesc3, ParaObsLin, FC_FixaPrecoDescCli ");
                            myQueryIns.Append(") values (");
                            myQueryIns.Append("@ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                            myQueryIns.Append("@ContribuinteEmpresa, @DescRef0, @DescRef1, ");
                            myQueryIns.Append("@QuantDef, @ParaQuant, @ParaPreco, @ParaDesc1, @ParaDesc2, @ParaDesc3, @ParaObsLin, @FC_FixaPrecoDescCli ");
                            myQueryIns.Append(")");
                            cmdSQL.CommandText = myQueryIns.ToString();

                            try
                            {
                                // This insert runs once, so its parameters were added with their
                                // values in one step instead of being declared first and filled
                                // per row.
                                cmdSQL.ExecuteNonQuery();
                            }
                            catch (Exception exn)
                            {
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                result = String.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                                // break here leaves the do/while loop, not just the catch, so the
                                // method returns the "exp_ParamGeral" result.
                                break; 
                            }
                        }
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                        break;
                    }

                    myQuery = new StringBuilder();
                    myQueryIns = new StringBuilder();
                    // Localizacao rows with NumRegisto above zero go into a SQLite table named
                    // Localizacoes; the table names differ between the two databases.
                    myQuery.Append("Select Codigo, Descricao ");
                    myQuery.Append("From Localizacao with (nolock) ");
                    myQuery.Append("Where NumRegisto>0 ");
                    Cmd.CommandText = myQuery.ToString();
                    Cmd.CommandTimeout = MainMod.cmdTimeout;

                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Codigo", DbType.String);
                    cmdSQL.Parameters.Add("@Descricao", DbType.String);

                    myQueryIns.Append("Insert Into Localizacoes (");
                    myQueryIns.Append("Codigo, Descricao ");
                    myQueryIns.Append(") Values (");
                    myQueryIns.Append("@Codigo, @Descricao ");
                    myQueryIns.Append(")");
                    cmdSQL.CommandText = myQueryIns.ToString();

                    try
                    {
                        SqlDataReader dr = Cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // ToString stores NULL columns as empty strings.
                                cmdSQL.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                                cmdSQL.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                                cmdSQL.ExecuteNonQuery();

                            }
                            catch (Exception exn)
                            {
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                result = String.Format("exp_{0} {1}", "Localizacoes", exp.Message);
                                // An insert failure returns at once; a failure in ExecuteReader or
                                // Read reaches the outer catch and breaks out instead.
                                return result;
                            }
                        }
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0} {1}", "Localizacoes", exp.Message);
                        break;
                    }

                    myQuery = new StringBuilder();
                    myQueryIns = new StringBuilder();

                    // Same filter as in the first method, with IvaCaixa added to both the select
                    // and the insert.
                    myQuery.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp, TabTipoMov.IvaCaixa ");
                    myQuery.Append(" From TabTipoMov with (nolock) ");
                    myQuery.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                    myQuery.Append(" Where TabTipoMov.Modulo='FC' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                    Cmd.CommandText = myQuery.ToString();
                    Cmd.CommandTimeout = MainMod.cmdTimeout;

                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Codigo", DbType.String);
                    cmdSQL.Parameters.Add("@Descricao", DbType.String);
                    cmdSQL.Parameters.Add("@Modulo", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaCli", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaFor", DbType.String);
                    cmdSQL.Parameters.Add("@AfectaStk", DbType.String);
                    cmdSQL.Parameters.Add("@ControloHash", DbType.Int32);
                    cmdSQL.Parameters.Add("@GuiaTransp", DbType.Int32);
                    cmdSQL.Parameters.Add("@IvaCaixa", DbType.Int32);

                    myQueryIns.Append("Insert Into TabTipoMov (");
                    myQueryIns.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp, IvaCaixa ");
                    myQueryIns.Append(") Values (");
                    myQueryIns.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp, @IvaCaixa ");
                    myQueryIns.Append(")");
                    cmdSQL.CommandText = myQueryIns.ToString();

                    try
                    {
                        SqlDataReader dr = Cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // Values are copied as read, so DBNull becomes NULL in SQLite.
                                cmdSQL.Parameters["@Codigo"].Value = dr["Codigo"];
                                cmdSQL.Parameters["@Descricao"].Value = dr["Descricao"];
                                cmdSQL.Parameters["@Modulo"].Value = dr["Modulo"];
                                cmdSQL.Parameters["@AfectaCli"].Value = dr["AfectaCli"];
                                cmdSQL.Parameters["@AfectaFor"].Value = dr["AfectaFor"];
                                cmdSQL.Parameters["@AfectaStk"].Value = dr["AfectaStk"];
                                cmdSQL.Parameters["@ControloHash"].Value = dr["ControloHash"];
                                cmdSQL.Parameters["@GuiaTransp"].Value = dr["GuiaTransp"];
                                cmdSQL.Parameters["@IvaCaixa"].Value = dr["IvaCaixa"];
                                cmdSQL.ExecuteNonQuery();

                            }
                            catch (Exception exn)
                            {
                                exp = exn;
                                dr.Close();
                                cmdSQL.Dispose();
                                cnnSQL.Close();
                                cnnSQL.Dispose();
                                Cmd.Dispose();
                                Conn.Close();
                                Conn.Dispose();
                                result = String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                                return result;
                            }
                        }
                        dr.Close();
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                        cmdSQL.Dispose();
                        cnnSQL.Close();
                        cnnSQL.Dispose();
                        Cmd.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        result = String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                        break;
                    }

                    // On the normal path both connections are closed before the file is read.
                    Conn.Close();
                    Conn.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();

                    String sqlB64 = "";
                    // Same whole-file read and Base64 encoding as the first method; the file is
                    // then deleted and a delete failure is ignored.
                    FileStream fs = File.Open(sqlVazioSourcePath, FileMode.Open);
                    byte[] binaryData = new Byte[fs.Length];
                    fs.Read(binaryData, 0, (int)fs.Length);
                    sqlB64 = System.Convert.ToBase64String(binaryData);
                    fs.Close();

                    try
                    {
                        System.IO.File.Delete(sqlVazioSourcePath);
                    }
                    catch (Exception exn)
                    {
                        exp = exn;
                    }
                    result = sqlB64;
                }
                // The loop ends here after one pass unless "exp_exists" sent control back earlier.
                break;
            }
            while (true);

            return result;
        }
    }
}
