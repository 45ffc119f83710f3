/*
 * Copies reference data from a SQL Server database into a freshly created SQLite file and returns
 * that file as Base64 text. The single method opens the SQL Server connection and asks
 * CriaDBAutil_OL_Tables for a SQLite connection string and a file path. It then fills ParamGeral,
 * UtilConfGeral, Armazens, TabFasesObra, TabAutos and TabSeccoesObra, and fills MovObras when an
 * identifica value is given. One SqlCommand and one SQLiteCommand are reused for every table, so
 * each block replaces the command text and clears or redeclares the SQLite parameters. Failures in
 * the table blocks come back as strings starting with exp_. On success the file is read, encoded
 * and deleted.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.IO;
namespace AndroidImportService
{
    public partial class cAUtil
    {

       

        /// <summary>
        /// Returns either the Base64 text of the filled SQLite file or an error string beginning
        /// with exp_. The two can be told apart by that prefix: the underscore is not a Base64
        /// character, so encoded output never begins with exp_. The arguments s, db, u and p build
        /// the SQL Server connection string, and db and u are also passed to CriaDBAutil_OL_Tables.
        /// numobra and identifica select the MovObra rows copied at the end. A blank or whitespace
        /// identifica leaves MovObras empty.
        /// </summary>
        public string AUTIL_Obras_Mov_Ins_OL(string s, string db, string u, string p,string sl, string ul, string pl, string numobra,string utilizador, string vendedor, string identifica)
        {
            // The connection string is built from s, db, u and p through MainMod.ConnStrManual. A
            // failed open is returned as exp_ followed by the exception message, the same shape
            // the catches below produce.
            string strSQLConn = MainMod.ConnStrManual(s, db, u, p);
            SqlConnection conn = new SqlConnection(strSQLConn);

            try
            {
                conn.Open();
            }
            catch (Exception exp)
            {
                return "exp_" + exp.Message;
            }
            // The loop repeats only through the continue below, when CriaDBAutil_OL_Tables reports
            // exp_exists. Every other path through the body ends in a return, so a normal run
            // makes a single pass.
            while (true)
            {


                string nomeFich="";
                string nomedbsqlite = "";
              
                // CriaDBAutil_OL_Tables receives the open connection and the string
                // recolha_obras_mov_ins_ol. As used here, its result is either an exp_ error text
                // or the SQLite connection string. nomeFich is set through ref to the file path
                // that is read, encoded and deleted at the end.
                nomedbsqlite = CriaDBAutil_OL_Tables(conn, "recolha_obras_mov_ins_ol", db, u, ref nomeFich);

                // The prefix check is case-sensitive, so only results beginning with lowercase
                // exp_ are treated as errors here. Among those, exp_exists (compared after
                // ToLower) restarts the loop for another attempt. Any other error is returned
                // after the SQL Server connection is closed and disposed.
                if (nomedbsqlite.StartsWith("exp_"))
                {
                    if (nomedbsqlite.ToLower() == "exp_exists")
                        continue;
                    conn.Close();
                    conn.Dispose();
                    return nomedbsqlite;

                }

                // cmd is the single SQL Server command reused by every table block below, and each
                // block overwrites its CommandText before executing it.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                SQLiteConnection sqlite_conn;
                // The string returned above is used directly as the SQLite connection string,
                // while the separate nomeFich holds the file path.
                sqlite_conn = new SQLiteConnection(nomedbsqlite);
                try
                {
                    // A SQLite open failure is returned as exp_ plus the message, without a table
                    // label.
                    sqlite_conn.Open();
                }
                catch (Exception exp)
                {
                    return "exp_" + exp.Message;
                }

                SQLiteCommand sqlite_cmd;
                sqlite_cmd = new SQLiteCommand();
                sqlite_cmd.Connection = sqlite_conn;
                try
                {
                    sqlite_cmd.CommandText = "PRAGMA journal_mode = OFF";
                    sqlite_cmd.ExecuteNonQuery();
                    sqlite_cmd.CommandText = "PRAGMA synchronous = 0";
                    sqlite_cmd.ExecuteNonQuery();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return "exp_" + exp.Message;

                }

                //--------------------------------
                //Comando
                //--------------------------------

                string strComando="";
                // Reads Comando from the first PDA_Servico row; with no rows strComando stays
                // empty. The value is stored later in the SQLite ParamGeral row.
                SqlCommand cmdConf = new SqlCommand();
                cmdConf.Connection = conn;
                cmdConf.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader dtrd = cmdConf.ExecuteReader();
                if (dtrd.Read())
                {
                    strComando= dtrd["Comando"].ToString();
                }
                dtrd.Close();
                dtrd.Dispose();
                cmdConf.Dispose();


                // These defaults apply when ConfigObras has no rows: empty ProdutoRequisitado
                // codes and 0 for the three flags. All five values end up in the SQLite ParamGeral
                // row.
                string strProdutoRequisitado1="";
                string strProdutoRequisitado2="";
                int intMaquinaObrigatorio = 0;
                int intSeccaoObrigatorio = 0;
                int intControlaDevol = 0;


                cmdConf = new SqlCommand();
                cmdConf.Connection = conn;
                cmdConf.CommandText = "Select * from ConfigObras ";
                dtrd = cmdConf.ExecuteReader();
                if (dtrd.Read())
                {
                    strProdutoRequisitado1 = dtrd["produto1"].ToString();
                    strProdutoRequisitado2 = dtrd["produto2"].ToString();
                    // The three flags go through MainMod.drint, the same helper used for the
                    // ParamGeral integer columns and for the MovObra Sinal value.
                    intMaquinaObrigatorio = MainMod.drint(dtrd["MaquinaObrigatorio"]);
                    intSeccaoObrigatorio = MainMod.drint(dtrd["SeccaoObrigatoria"]);
                    intControlaDevol = MainMod.drint(dtrd["ControlaDevol"]);
                }
                dtrd.Close();
                dtrd.Dispose();
                cmdConf.Dispose();

                // sbCmd holds the SQL Server query text and sqlInsert the matching SQLite insert.
                // Each later block replaces both with new builders, so no text carries over.
                StringBuilder sbCmd = new StringBuilder();
                StringBuilder sqlInsert = new StringBuilder();

                //----------------------------------------
                //ParamGeral
                //----------------------------------------
                sbCmd.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                sbCmd.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.NomeEstacao,ParamGeral.NomeSexo, ");
                sbCmd.Append("ParamGeral.NomeReferencia,ParamGeral.NomeModelo, ParamGeral.NomeCor,ParamGeral.NomeTamanho,ParamGeral.NomeComprimento, ");
                sbCmd.Append("ParamGeral.ProdDiversos,ParamGeral.ProdDiversos2 ");
                sbCmd.Append("From ParamGeral with (nolock) ");

                cmd.CommandText = sbCmd.ToString();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    // Only the first ParamGeral row is copied. If the table is empty, no
                    // ParamGeral row is written to SQLite and the method moves on without error.
                    if (reader.Read())
                    {
                        // sqlite_cmd is shared by all blocks, so parameters left from earlier use
                        // are cleared before this block adds its own names.
                        sqlite_cmd.Parameters.Clear();
                        sqlite_cmd.Parameters.Add("@ZerarProduto", DbType.Int16).Value = MainMod.drint(reader["ZerarProduto"]);
                        sqlite_cmd.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(reader["CasaDec"]);
                        sqlite_cmd.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(reader["CasaDecPreco"]);
                        sqlite_cmd.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(reader["CasaDecQuant"]);
                        // ToString on a NULL column gives an empty string, so these text fields
                        // are stored as empty text rather than NULL.
                        sqlite_cmd.Parameters.Add("@NomeEmpresa", DbType.String).Value = reader["NomeEmpresa"].ToString();
                        sqlite_cmd.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = reader["ContribuinteEmpresa"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeEstacao", DbType.String).Value = reader["NomeEstacao"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeSexo", DbType.String).Value = reader["NomeSexo"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeReferencia", DbType.String).Value = reader["NomeReferencia"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeModelo", DbType.String).Value = reader["NomeModelo"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeCor", DbType.String).Value = reader["NomeCor"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeTamanho", DbType.String).Value = reader["NomeTamanho"].ToString();
                        sqlite_cmd.Parameters.Add("@NomeComprimento", DbType.String).Value = reader["NomeComprimento"].ToString();
                        // This single row mixes three sources: Comando from PDA_Servico, the three
                        // flags and both ProdutoRequisitado values from ConfigObras, and the rest
                        // from ParamGeral.
                        sqlite_cmd.Parameters.Add("@Comando", DbType.String).Value = strComando;
                        sqlite_cmd.Parameters.Add("@MaquinaObrigatorio", DbType.Int16).Value = intMaquinaObrigatorio;
                        sqlite_cmd.Parameters.Add("@SeccaoObrigatorio", DbType.Int16).Value = intSeccaoObrigatorio;
                        sqlite_cmd.Parameters.Add("@ControlaDevol", DbType.Int16).Value = intControlaDevol;
                        // ProdDiversos and ProdDiversos2 are bound as read, without ToString, so a
                        // NULL here is handed over as the reader returned it instead of becoming
                        // empty text.
                        sqlite_cmd.Parameters.Add("@ProdDiversos", DbType.String).Value = reader["ProdDiversos"];
                        sqlite_cmd.Parameters.Add("@ProdDiversos2", DbType.String).Value = reader["ProdDiversos2"];
                        sqlite_cmd.Parameters.Add("@ProdutoRequisitado1", DbType.String).Value = strProdutoRequisitado1;
                        sqlite_cmd.Parameters.Add("@ProdutoRequisitado2", DbType.String).Value = strProdutoRequisitado2;

                        // Columns pair with VALUES entries by position, while parameters bind by
                        // name. For example, @ProdDiversos fills column ProdutoDiversos1, so both
                        // lists must be edited together when a column is added.
                        sqlInsert.Append("Insert Into ParamGeral (");
                        sqlInsert.Append("ProdutoRequisitado1, ProdutoRequisitado2, MaquinaObrigatorio,SeccaoObrigatorio, ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                        sqlInsert.Append("ContribuinteEmpresa, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento,Comando,ProdutoDiversos1, ProdutoDiversos2,ControlaDevol ");
                        sqlInsert.Append(") values (");
                        sqlInsert.Append("@ProdutoRequisitado1, @ProdutoRequisitado2, @MaquinaObrigatorio, @SeccaoObrigatorio, @ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                        sqlInsert.Append("@ContribuinteEmpresa, @NomeEstacao, @NomeSexo, @NomeReferencia, @NomeModelo, @NomeCor, @NomeTamanho, @NomeComprimento,@Comando,@ProdDiversos, @ProdDiversos2, @ControlaDevol ");
                        sqlInsert.Append(")");

                        sqlite_cmd.CommandText = sqlInsert.ToString();
                        try
                        {
                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            // An insert failure closes the open reader first, then the SQLite and
                            // SQL Server objects, before the error text is returned.
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();

                            // The table label shows which block failed. For example, an insert
                            // error with message M returns "exp_ParamGeral M".
                            return string.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    // This outer catch covers exceptions outside the insert, such as the
                    // ParamGeral query itself or reading its columns, and reports them with the
                    // same label.
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();

                    return string.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                }
                //-----------------------------------
                //UtilConfGeral
                //-----------------------------------

                sbCmd = new StringBuilder();
                sqlInsert = new StringBuilder();
                // The Left Outer Join keeps every UtilConfGeral row even without a matching
                // Utilizador, and IsNull turns the missing Login and Password into empty strings.
                sbCmd.AppendLine("Select UtilConfGeral.Utilizador,  IsNull(Utilizador.Login,'') as Login, IsNull(Utilizador.Password,'') as Password, ");
                // The aliases rename server columns to the SQLite names: ArmazemVendedor becomes
                // ArmazemOrigem, Armazem becomes ArmazemDestino, and VendedorUtil becomes
                // Vendedor. The reader lookups below use these alias names.
                sbCmd.AppendLine("UtilConfGeral.ArmazemVendedor as ArmazemOrigem, UtilConfGeral.Armazem as ArmazemDestino, UtilConfGeral.VendedorUtil as Vendedor, UtilConfGeral.AltArmazem ");
                sbCmd.AppendLine("From UtilConfGeral with (nolock) ");
                sbCmd.AppendLine("Left Outer Join Utilizador on Utilizador.Codigo = UtilConfGeral.Utilizador ");
                cmd.CommandText = sbCmd.ToString();
                // Parameters are declared once with their types, and only their values change per
                // row. This lets one insert text and one parameter list serve all rows.
                sqlite_cmd.Parameters.Clear();
                sqlite_cmd.Parameters.Add("@Utilizador", DbType.String);
                sqlite_cmd.Parameters.Add("@Login", DbType.String);
                sqlite_cmd.Parameters.Add("@Password", DbType.String);
                sqlite_cmd.Parameters.Add("@Caixa", DbType.String);
                sqlite_cmd.Parameters.Add("@ArmazemOrigem", DbType.String);
                sqlite_cmd.Parameters.Add("@ArmazemDestino", DbType.String);
                sqlite_cmd.Parameters.Add("@Vendedor", DbType.String);
                sqlite_cmd.Parameters.Add("@AltArmazem", DbType.Int32);
                sqlInsert.Append("Insert Into UtilConfGeral (");
                sqlInsert.Append("Utilizador,  Login, Password, ArmazemOrigem, ArmazemDestino, Vendedor, AltArmazem ");
                sqlInsert.Append(") Values (");
                sqlInsert.Append("@Utilizador,  @Login, @Password, @ArmazemOrigem, @ArmazemDestino, @Vendedor, @AltArmazem");
                sqlInsert.Append(")");
                // The insert text is set once before the loop, so the loop body only assigns
                // values and executes.
                sqlite_cmd.CommandText = sqlInsert.ToString();

                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    // Each UtilConfGeral row becomes one SQLite row, and all rows are copied, not
                    // only those of one user.
                    while (reader.Read())
                    {
                        try
                        {
                            sqlite_cmd.Parameters["@Utilizador"].Value = reader["Utilizador"].ToString();
                            sqlite_cmd.Parameters["@Login"].Value = reader["Login"].ToString();
                            sqlite_cmd.Parameters["@Password"].Value = reader["Password"].ToString();
                            sqlite_cmd.Parameters["@ArmazemOrigem"].Value = reader["ArmazemOrigem"].ToString();
                            sqlite_cmd.Parameters["@ArmazemDestino"].Value = reader["ArmazemDestino"].ToString();
                            sqlite_cmd.Parameters["@Vendedor"].Value = reader["Vendedor"].ToString();
                            // AltArmazem is bound as read into an Int32 parameter, unlike the text
                            // fields above that pass through ToString.
                            sqlite_cmd.Parameters["@AltArmazem"].Value = reader["AltArmazem"];

                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();
                            // The error label here is UtilConfGeral, giving "exp_UtilConfGeral "
                            // followed by the message.
                            return string.Format("exp_{0} {1}", "UtilConfGeral", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0} {1}", "UtilConfGeral", exp.Message);
                }

                //-----------------------------------
                //Armazens
                //-----------------------------------
                sbCmd = new StringBuilder();
                sqlInsert = new StringBuilder();
                sbCmd.Append("Select Codigo, Descricao ");
                sbCmd.Append("From Armazens with (nolock) ");
                // Only rows with NumRegisto above 0 are copied. The same filter is used for
                // TabFasesObra, TabAutos and TabSeccoesObra.
                sbCmd.Append("Where NumRegisto>0 ");
                cmd.CommandText = sbCmd.ToString();
                // From this block on, each query sets MainMod.cmdTimeout on the shared command,
                // while the ParamGeral and UtilConfGeral queries ran with the command's default
                // timeout.
                cmd.CommandTimeout = MainMod.cmdTimeout;

                sqlite_cmd.Parameters.Clear();
                sqlite_cmd.Parameters.Add("@Codigo", DbType.String);
                sqlite_cmd.Parameters.Add("@Descricao", DbType.String);
                sqlInsert.Append("Insert Into Armazens (");
                sqlInsert.Append("Codigo, Descricao ");
                sqlInsert.Append(") Values (");
                sqlInsert.Append("@Codigo, @Descricao ");
                sqlInsert.Append(")");
                sqlite_cmd.CommandText = sqlInsert.ToString();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            // ToString stores NULL codes or descriptions as empty text. The
                            // TabFasesObra, TabAutos and TabSeccoesObra blocks differ here,
                            // because they bind the raw reader values.
                            sqlite_cmd.Parameters["@Codigo"].Value = reader["Codigo"].ToString();
                            sqlite_cmd.Parameters["@Descricao"].Value = reader["Descricao"].ToString();

                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();
                            // The error label here is Armazens, matching the SQLite table name.
                            return string.Format("exp_{0} {1}", "Armazens", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0} {1}", "Armazens", exp.Message);
                }


                //-----------------------------------
                //TabFasesObra
                //-----------------------------------
                sbCmd = new StringBuilder();
                sqlInsert = new StringBuilder();
                // Select * returns every TabFasesObra column, but only Codigo and Descricao are
                // copied.
                sbCmd.Append("Select * ");
                sbCmd.Append("From TabFasesObra with (nolock) ");
                sbCmd.Append("Where NumRegisto>0  ");
                cmd.CommandText = sbCmd.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                sqlite_cmd.Parameters.Clear();
                sqlite_cmd.Parameters.Add("@Codigo", DbType.String);
                sqlite_cmd.Parameters.Add("@Descricao", DbType.String);
                sqlInsert.Append("Insert Into TabFasesObra (");
                sqlInsert.Append("Codigo, Descricao ");
                sqlInsert.Append(") Values (");
                sqlInsert.Append("@Codigo, @Descricao ");
                sqlInsert.Append(")");
                sqlite_cmd.CommandText = sqlInsert.ToString();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            // Raw values are bound, so a NULL column reaches SQLite as the reader
                            // gave it rather than as empty text.
                            sqlite_cmd.Parameters["@Codigo"].Value = reader["Codigo"];
                            sqlite_cmd.Parameters["@Descricao"].Value = reader["Descricao"];
                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();
                            return string.Format("exp_{0} {1}", "TabFasesObra", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0} {1}", "TabFasesObra", exp.Message);
                }

                //-----------------------------------
                //TabAutos
                //-----------------------------------
                sbCmd = new StringBuilder();
                sqlInsert = new StringBuilder();
                // TabAutos follows the TabFasesObra pattern exactly: rows with NumRegisto above 0,
                // and only Codigo and Descricao, as raw values.
                sbCmd.Append("Select * ");
                sbCmd.Append("From TabAutos with (nolock) ");
                sbCmd.Append("Where NumRegisto>0  ");
                cmd.CommandText = sbCmd.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                sqlite_cmd.Parameters.Clear();
                sqlite_cmd.Parameters.Add("@Codigo", DbType.String);
                sqlite_cmd.Parameters.Add("@Descricao", DbType.String);
                sqlInsert.Append("Insert Into TabAutos (");
                sqlInsert.Append("Codigo, Descricao ");
                sqlInsert.Append(") Values (");
                sqlInsert.Append("@Codigo, @Descricao ");
                sqlInsert.Append(")");
                sqlite_cmd.CommandText = sqlInsert.ToString();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            sqlite_cmd.Parameters["@Codigo"].Value = reader["Codigo"];
                            sqlite_cmd.Parameters["@Descricao"].Value = reader["Descricao"];

                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();
                            return string.Format("exp_{0} {1}", "TabAutos", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0} {1}", "TabAutos", exp.Message);
                }


                //-----------------------------------
                //TabSeccoesObra
                //-----------------------------------
                sbCmd = new StringBuilder();
                sqlInsert = new StringBuilder();
                sbCmd.Append("Select * ");
                sbCmd.Append("From TabSeccoesObra with (nolock) ");
                sbCmd.Append("Where NumRegisto>0  ");
                cmd.CommandText = sbCmd.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                sqlite_cmd.Parameters.Clear();
                sqlite_cmd.Parameters.Add("@Codigo", DbType.String);
                sqlite_cmd.Parameters.Add("@Descricao", DbType.String);
                // TabSeccoesObra also copies Facturavel. It is declared as a String parameter and
                // bound from the reader as read.
                sqlite_cmd.Parameters.Add("@Facturavel", DbType.String);
                sqlInsert.Append("Insert Into TabSeccoesObra (");
                sqlInsert.Append("Codigo, Descricao,Facturavel ");
                sqlInsert.Append(") Values (");
                sqlInsert.Append("@Codigo, @Descricao, @Facturavel ");
                sqlInsert.Append(")");
                sqlite_cmd.CommandText = sqlInsert.ToString();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            sqlite_cmd.Parameters["@Codigo"].Value = reader["Codigo"];
                            sqlite_cmd.Parameters["@Descricao"].Value = reader["Descricao"];
                            sqlite_cmd.Parameters["@Facturavel"].Value = reader["Facturavel"];

                            sqlite_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            reader.Close();
                            sqlite_cmd.Dispose();
                            sqlite_conn.Close();
                            sqlite_conn.Dispose();
                            cmd.Dispose();
                            conn.Close();
                            conn.Dispose();
                            return string.Format("exp_{0} {1}", "TabSeccoesObra", exp.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception exp)
                {
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0} {1}", "TabSeccoesObra", exp.Message);
                }

                //-----------------------------------
                //MovObras
                //-----------------------------------
                if (identifica.Trim().Length>0)
                {
                    sbCmd = new StringBuilder();
                    sqlInsert = new StringBuilder();

                    // The inner join with Produtos drops movements whose Produto has no product
                    // row. The left joins add the MovProduto location and serial number when
                    // present, with isnull giving '0' for a missing location and '' for a missing
                    // serial. Produtos.Referencia is aliased refp, kept apart from the Referencia
                    // value read below.
                    sbCmd.Append("Select MovObra.*, Produtos.Referencia as refp , Produtos.Descricao, Produtos.UnidadeVenda, isnull(MovProduto.Localizacao,'0') as Localizacao, ");
                    sbCmd.Append(" isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber ");
                    sbCmd.Append(" from MovObra ");
                    sbCmd.Append(" Left Outer Join MovProduto on MovProduto.identifica=MovObra.identifica");
                    sbCmd.Append(" Inner Join Produtos on Produtos.Codigo=MovObra.Produto");
                    sbCmd.Append(" Left Outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica ");
                    sbCmd.Append(" where movobra.numobra=@numobra and movobra.identifica=@identifica ");
                    // Rows come newest NumRegisto first, so SQLite receives them in that
                    // descending order.
                    sbCmd.Append(" Order by MovObra.NumRegisto Desc ");
                    
                    // numobra and identifica are sent as VarChar parameters of sizes 10 and 50.
                    // These are the only parameters cmd ever carries, and this is its last query.
                    cmd.Parameters.Add("@numobra", System.Data.SqlDbType.VarChar,10).Value = numobra;
                    cmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                    cmd.CommandText = sbCmd.ToString();
                    cmd.CommandTimeout = MainMod.cmdTimeout;

                    sqlite_cmd.Parameters.Clear();
                    // The 26 columns pair with the 26 VALUES entries by position, so both lists
                    // must stay aligned when one changes.
                    sqlInsert.Append("Insert into MovObras (Obra,Utilizador,TipoLancamento,Data,Armazem,Localizacao,Produto,Descricao,Quantidade,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho,Comprimento,Fornecedor,Seccao,Fase,Auto,Observacoes,UnidadeVenda,Identifica, SAFT_SerialNumber, Extra) ");
                    sqlInsert.Append(" VALUES (");
                    sqlInsert.Append(" @Obra,@Utilizador,@TipoLancamento,@Data,@Armazem,@Localizacao,@Produto,@Descricao,@Quantidade,@Lote,@Estacao,@Sexo,@Referencia,@Modelo,@Cor,@Tamanho,@Comprimento,@Fornecedor,@Seccao,@Fase,@Auto,@Observacoes,@UnidadeVenda, @Identifica, @Saft_SerialNumber, @Extra ) ");
                    sqlite_cmd.Parameters.Add("@Obra", DbType.String);
                    sqlite_cmd.Parameters.Add("@Utilizador", DbType.String);
                    sqlite_cmd.Parameters.Add("@TipoLancamento", DbType.String);
                    sqlite_cmd.Parameters.Add("@Data", DbType.String);
                    sqlite_cmd.Parameters.Add("@Armazem", DbType.String);
                    sqlite_cmd.Parameters.Add("@Localizacao", DbType.String);
                    sqlite_cmd.Parameters.Add("@Produto", DbType.String);
                    sqlite_cmd.Parameters.Add("@Descricao", DbType.String);
                    // Quantidade is the only numeric parameter in this block. Data is declared as
                    // String and receives the reader value as read.
                    sqlite_cmd.Parameters.Add("@Quantidade", DbType.Double);
                    sqlite_cmd.Parameters.Add("@Lote", DbType.String);
                    sqlite_cmd.Parameters.Add("@Estacao", DbType.String);
                    sqlite_cmd.Parameters.Add("@Sexo", DbType.String);
                    sqlite_cmd.Parameters.Add("@Referencia", DbType.String);
                    sqlite_cmd.Parameters.Add("@Modelo", DbType.String);
                    sqlite_cmd.Parameters.Add("@Cor", DbType.String);
                    sqlite_cmd.Parameters.Add("@Tamanho", DbType.String);
                    sqlite_cmd.Parameters.Add("@Comprimento", DbType.String);
                    sqlite_cmd.Parameters.Add("@Fornecedor", DbType.String);
                    sqlite_cmd.Parameters.Add("@Seccao", DbType.String);
                    sqlite_cmd.Parameters.Add("@Fase", DbType.String);
                    sqlite_cmd.Parameters.Add("@Auto", DbType.String);
                    sqlite_cmd.Parameters.Add("@Observacoes", DbType.String);
                    sqlite_cmd.Parameters.Add("@UnidadeVenda", DbType.String);
                    sqlite_cmd.Parameters.Add("@Identifica", DbType.String);
                    sqlite_cmd.Parameters.Add("@Saft_SerialNumber", DbType.String);
                    sqlite_cmd.Parameters.Add("@Extra",DbType.String);

                    sqlite_cmd.CommandText = sqlInsert.ToString();
                    try
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            try
                            {
                                // The server column NumObra fills the SQLite column Obra.
                                sqlite_cmd.Parameters["@Obra"].Value = reader["NumObra"];
                                sqlite_cmd.Parameters["@Utilizador"].Value = reader["Utilizador"];
                                // Sinal becomes a one-letter type: 1 gives S, and any other value
                                // gives D. For example, -1 and 0 both become D.
                                if (MainMod.drint(reader["Sinal"]) == 1)
                                {
                                    sqlite_cmd.Parameters["@TipoLancamento"].Value = "S";
                                }
                                else
                                {
                                    sqlite_cmd.Parameters["@TipoLancamento"].Value = "D";
                                }
                                sqlite_cmd.Parameters["@Data"].Value = reader["Data"];
                                sqlite_cmd.Parameters["@Armazem"].Value = reader["Armazem"];
                                sqlite_cmd.Parameters["@Localizacao"].Value = reader["Localizacao"];
                                sqlite_cmd.Parameters["@Produto"].Value = reader["Produto"];
                                sqlite_cmd.Parameters["@Descricao"].Value = reader["Descricao"];
                                sqlite_cmd.Parameters["@Quantidade"].Value = reader["Quantidade"];
                                sqlite_cmd.Parameters["@Lote"].Value = reader["Lote"];
                                sqlite_cmd.Parameters["@Estacao"].Value = reader["Estacao"];
                                sqlite_cmd.Parameters["@Sexo"].Value = reader["Sexo"];
                                sqlite_cmd.Parameters["@Referencia"].Value = reader["Referencia"];
                                sqlite_cmd.Parameters["@Modelo"].Value = reader["Modelo"];
                                sqlite_cmd.Parameters["@Cor"].Value = reader["Cor"];
                                sqlite_cmd.Parameters["@Tamanho"].Value = reader["Tamanho"];
                                sqlite_cmd.Parameters["@Comprimento"].Value = reader["Comprimento"];
                                // Fornecedor is copied only when the product's Referencia, read as
                                // refp, is exactly the text 1. Any other value, such as 0 or
                                // empty, stores an empty Fornecedor.
                                if (reader["refp"].ToString().Equals("1"))
                                {
                                    sqlite_cmd.Parameters["@Fornecedor"].Value = reader["Fornecedor"];
                                }
                                else
                                {
                                    sqlite_cmd.Parameters["@Fornecedor"].Value = "";
                                }
                                sqlite_cmd.Parameters["@Seccao"].Value = reader["Seccao"];
                                sqlite_cmd.Parameters["@Fase"].Value = reader["Fase"];
                                sqlite_cmd.Parameters["@Auto"].Value = reader["Auto"];
                                // The server column Observa fills the SQLite column Observacoes.
                                sqlite_cmd.Parameters["@Observacoes"].Value = reader["Observa"];
                                sqlite_cmd.Parameters["@UnidadeVenda"].Value = reader["UnidadeVenda"];
                                sqlite_cmd.Parameters["@Identifica"].Value = reader["Identifica"];
                                // Saft_SerialNumber is already empty text when there is no
                                // MovProdutoOutrosDados row, thanks to the isnull in the query.
                                sqlite_cmd.Parameters["@Saft_SerialNumber"].Value = reader["Saft_SerialNumber"];
                                sqlite_cmd.Parameters["@Extra"].Value = reader["Extra"];

                                sqlite_cmd.ExecuteNonQuery();
                            }
                            catch (Exception exp)
                            {
                                reader.Close();
                                sqlite_cmd.Dispose();
                                sqlite_conn.Close();
                                sqlite_conn.Dispose();
                                cmd.Dispose();
                                conn.Close();
                                conn.Dispose();
                                // Errors here are labelled MovObra, the server table name, not
                                // MovObras.
                                return string.Format("exp_{0} {1}", "MovObra", exp.Message);
                            }
                        }
                        reader.Close();
                    }
                    catch (Exception exp)
                    {
                        sqlite_cmd.Dispose();
                        sqlite_conn.Close();
                        sqlite_conn.Dispose();
                        cmd.Dispose();
                        conn.Close();
                        conn.Dispose();
                        return string.Format("exp_{0} {1}", "MovObra", exp.Message);
                    }
                }

                // The SQL Server connection and then the SQLite objects are closed before the file
                // is touched. File.Open with only a mode opens for read and write with no sharing,
                // so SQLite must have let go of the file first.
                conn.Close();
                conn.Dispose();

                sqlite_cmd.Dispose();
                sqlite_conn.Close();
                sqlite_conn.Dispose();
                string rst = "";
                // nomeFich is the path set by CriaDBAutil_OL_Tables. The whole file is read into
                // one byte array sized from its length.
                FileStream fs = File.Open(nomeFich, FileMode.Open);
                byte[] fb = new byte[fs.Length];
                fs.Read(fb,0, (int)fs.Length);
                // Base64 turns every 3 bytes into 4 characters. For example, a 30,000-byte
                // database comes back as a 40,000-character string.
                rst = System.Convert.ToBase64String(fb);
                fs.Close();
                // Delete failures are caught and ignored, so the encoded data is still returned
                // even if the file stays on disk.
                try
                {
                    File.Delete(nomeFich);
                }
                catch(Exception exp)
                {

                }
                // On success the result is this Base64 text; only the exp_ strings above signal
                // failure.
                return rst;
            }
        }

       
    }
}
