/*
 * Builds a SQLite snapshot of configuration, catalogue and inventory data read from a SQL Server
 * database, all in the one method below. The method opens the server and SQLite connections, then
 * runs a fixed sequence of sections. Each section reads rows through one shared SqlCommand and
 * writes them through one shared SQLiteCommand, whose parameters are rebuilt for that section.
 * Products, suppliers, barcodes, lots, inventory, labels and events are handed to sibling methods
 * of the same partial class, which use the same open connections. The first failure closes what is
 * open and returns a message naming the section. Only a run that passes every section renames the
 * SQLite file and returns an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.Sql;
using System.Data.OleDb;
using System.Data;
using System.IO.Compression;


namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns "" on success. Connection or setup failures return "exp_&lt;message&gt;".
        /// Section failures return "exp_&lt;section&gt; &lt;message&gt;". The inventory and label
        /// helpers return their own non-blank text, which is passed on unchanged. Callers therefore
        /// have to test for an empty result rather than for a prefix. The server arguments build
        /// both SQL Server connections and connstrLite opens the target. IMG and prodbloq go to the
        /// product copy, listaarmazens filters inventory and quantity control, UETIQ equal to 1
        /// turns on labels, and db_filename names the file renamed at the end.
        /// </summary>
        private string SQLToSQLite_AUtil0(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string connstrLite, string db_filename, string listaarmazens, int UETIQ, int prodbloq)
        {
            // tstr only carries a helper's error text out to the return statement; on success the
            // method returns a literal empty string instead.
            string tstr = "";
            // connsql carries every read in this method and is also handed to the helper methods.
            // It is opened once here and stays open until one of the exit paths closes it.
            SqlConnection connsql = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                // Opening once up front lets every section and helper share this single connection
                // instead of reconnecting for each table.
                connsql.Open();
            }
            catch (Exception exp)
            {
                // No other resource is open yet, so the server message is returned at once, with
                // no section name after "exp_".
                return String.Format("exp_{0}", exp.Message);
            }
            // A second connection to the same database is opened and closed straight away, so a
            // credential or server problem shows up before any SQLite work begins. It is opened
            // again before the quantity-control section, and the exit paths that check its State
            // close it.
            SqlConnection connsql2 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connsql2.Open();
                connsql2.Close();
            }
            catch (Exception exp)
            {
                return String.Format("exp_{0}", exp.Message);
            }
            // oldcmd is the reader command reused by most sections, which only swap its
            // CommandText. A SqlConnection allows one open data reader at a time unless multiple
            // active result sets are enabled in its connection string. For that reason every
            // section closes sqldr1 before the next ExecuteReader runs on connsql.
            SqlCommand oldcmd = new SqlCommand();
            oldcmd.Connection = connsql;
            // Every source query uses MainMod.cmdTimeout. Later sections set it again, which
            // matters once oldcmd is replaced by a new command before the lookup-tables section.
            oldcmd.CommandTimeout = MainMod.cmdTimeout;

            // The insert statements below assume their target tables already exist in this SQLite
            // database. None of them is created in this method; only two indexes are.
            SQLiteConnection connlite = new SQLiteConnection(connstrLite);
            try
            {
                connlite.Open();
            }
            catch (Exception exp)
            {
                return String.Format("exp_{0}", exp.Message);
            }
            // cmdlite is the single writer. Each section clears its parameters, adds the ones its
            // insert names and sets CommandText once. It then only changes parameter values for
            // each source row. SQLite binds by name, so the order of the Add calls need not follow
            // the column list.
            SQLiteCommand cmdlite = new SQLiteCommand();
            cmdlite.Connection = connlite;

            try
            {
                // Turning the rollback journal off and setting synchronous to 0 stops SQLite from
                // writing a journal and from waiting for disk flushes. This cuts the cost of the
                // many single-row inserts below, each of which runs in its own autocommit
                // transaction. Only a run that reaches the end renames the file.
                cmdlite.CommandText = "PRAGMA journal_mode = OFF";
                cmdlite.ExecuteNonQuery();
                cmdlite.CommandText = "PRAGMA synchronous = 0";
                cmdlite.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                // Failure paths release resources in this order: reader, SQLite command, SQLite
                // connection, server command, server connection. Some later paths also close
                // connsql2.
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0}", exp.Message);
            }

            // EG is initialised with the same server credentials plus the "SUPERVISOR" argument.
            // Within this method it is passed only to the product-inventory copy.
            FenraTroGest EG = new FenraTroGest();
            EG.Init(i_ser, i_db, i_l, i_p, "SUPERVISOR", "");
            StringBuilder sb;
            SqlDataReader sqldr1;
            //======================================================================
            #region PDAServico
            //PDA_Servico
            string scomando = "";
            // PDA_Servico is read through its own command and only the first row's Comando is
            // kept. An empty table leaves scomando as "", and if there are several rows, whichever
            // the server returns first wins.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connsql;
            cmd.CommandText = "Select Comando from PDA_Servico";
            SqlDataReader dr0;
            try
            {
                dr0 = cmd.ExecuteReader();
                // If the table has no rows, the read is skipped silently and the run continues
                // with the default.
                if (dr0.Read())
                {
                    // The value is written later into the SQLite ParamGeral row as Comando, so
                    // this read has to come before the ParamGeral section.
                    scomando = dr0["Comando"].ToString();
                }
                // Closing the reader frees connsql for the next query. Without this, the next
                // ExecuteReader on the same connection would fail.
                dr0.Close();
                dr0.Dispose();
                cmd.Dispose();
            }
            catch (Exception exp)
            {
                cmd.Dispose();
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                // From here on, failures name the section. For example, a missing PDA_Servico
                // table gives "exp_PDA_Servico " followed by the server's message.
                return String.Format("exp_{0} {1}", "PDA_Servico", exp.Message);
            }
            #endregion

            //ConfigObras
            #region Cfg Obras

            string prod1 = "";
            // These defaults (empty product codes and zero flags) are the values that reach
            // ParamGeral when ConfigObras has no row.
            string prod2 = "";
            int maqobra = 0;
            int secobra = 0;
            int ctrldevol = 0;
            int verobscliente = 0;
            int mostratipocli = 0;
            // A fresh command replaces the one disposed after the PDA_Servico read; it uses the
            // same open connection.
            cmd = new SqlCommand();
            cmd.Connection = connsql;
            // Select * means the columns below are looked up by name. A missing column throws, and
            // the run ends with "exp_ConfigObras ...".
            cmd.CommandText = "Select * from ConfigObras ";
            try
            {
                dr0 = cmd.ExecuteReader();
                if (dr0.Read())
                {
                    prod1 = dr0["produto1"].ToString();
                    prod2 = dr0["produto2"].ToString();
                    // MainMod.drint turns each raw field into an int. The same helper handles
                    // every flag copied below, so its rules for odd values apply throughout.
                    maqobra = MainMod.drint( dr0["MaquinaObrigatorio"]);
                    secobra = MainMod.drint(dr0["SeccaoObrigatoria"]);
                    ctrldevol = MainMod.drint(dr0["ControlaDevol"]);
                    verobscliente = MainMod.drint(dr0["VerObservaCliente"]);
                    mostratipocli = MainMod.drint(dr0["MostraTipoCli"]);
                }
                dr0.Close();
                dr0.Dispose();
                cmd.Dispose();
            }
            catch (Exception exp)
            {
                cmd.Dispose();
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0} {1}", "ConfigObras", exp.Message);
            }

            #endregion

            //ParamGeral
            #region Param Gerais

            {
                // Only the first ParamGeral row is read. When the table is empty, nothing is
                // inserted into SQLite ParamGeral and the run carries on without error.
                sb = new StringBuilder();

                sb.Append("Select ParamGeral.InibirLotesMeses, ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                sb.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.NomeEstacao,ParamGeral.NomeSexo, ");
                sb.Append("ParamGeral.NomeReferencia,ParamGeral.NomeModelo, ParamGeral.NomeCor,ParamGeral.NomeTamanho,ParamGeral.NomeComprimento, ");
                sb.Append("ParamGeral.ProdDiversos,ParamGeral.ProdDiversos2, ");
                sb.Append("ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
                sb.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor, CliDiversos, FornDiversos, ControlaProdutoFornecedor, ");
                sb.Append("ParamGeral.ZerarClientes, ParamGeral.ZerarFornece ");
                // getDate() as LastSync records the server's clock at the moment of this query,
                // not the local machine's time.
                sb.Append(", AplicaControloMVO, AplicaControloMVOTodosMov, getDate() as LastSync ");
                // with (nolock) reads without taking shared locks, so the copy does not wait for
                // writers but can see rows not yet committed. Most source queries below use the
                // same hint.
                sb.Append("From ParamGeral with (nolock) ");

                oldcmd.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    // ParamGeral produces at most one SQLite row, so its parameters are created
                    // together with their values instead of being declared first and filled per
                    // row.
                    if (sqldr1.Read())
                    {
                        cmdlite.Parameters.Clear();
                        cmdlite.Parameters.Add("@ZerarProduto", DbType.Int16).Value = MainMod.drint(sqldr1["ZerarProduto"]);
                        cmdlite.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(sqldr1["CasaDec"]);
                        cmdlite.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(sqldr1["CasaDecPreco"]);
                        cmdlite.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(sqldr1["CasaDecQuant"]);
                        cmdlite.Parameters.Add("@NomeEmpresa", DbType.String).Value = sqldr1["NomeEmpresa"].ToString();
                        cmdlite.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = sqldr1["ContribuinteEmpresa"].ToString();
                        cmdlite.Parameters.Add("@NomeEstacao", DbType.String).Value = sqldr1["NomeEstacao"].ToString();
                        cmdlite.Parameters.Add("@NomeSexo", DbType.String).Value = sqldr1["NomeSexo"].ToString();
                        cmdlite.Parameters.Add("@NomeReferencia", DbType.String).Value = sqldr1["NomeReferencia"].ToString();
                        cmdlite.Parameters.Add("@NomeModelo", DbType.String).Value = sqldr1["NomeModelo"].ToString();
                        cmdlite.Parameters.Add("@NomeCor", DbType.String).Value = sqldr1["NomeCor"].ToString();
                        cmdlite.Parameters.Add("@NomeTamanho", DbType.String).Value = sqldr1["NomeTamanho"].ToString();
                        cmdlite.Parameters.Add("@NomeComprimento", DbType.String).Value = sqldr1["NomeComprimento"].ToString();
                        // Comando and the ConfigObras values come from the two earlier reads.
                        // Three server tables are merged into the one SQLite ParamGeral row.
                        cmdlite.Parameters.Add("@Comando", DbType.String).Value = scomando;
                        cmdlite.Parameters.Add("@MaquinaObrigatorio", DbType.Int16).Value = maqobra;
                        cmdlite.Parameters.Add("@SeccaoObrigatorio", DbType.Int16).Value = secobra;
                        cmdlite.Parameters.Add("@ControlaDevol", DbType.Int16).Value = ctrldevol;
                        // The ProdDiversos fields are passed raw, so a NULL on the server stays
                        // NULL in SQLite. Fields passed through ToString() become "" when NULL,
                        // because DBNull.ToString() returns an empty string. The same difference
                        // holds in every section below.
                        cmdlite.Parameters.Add("@ProdDiversos", DbType.String).Value = sqldr1["ProdDiversos"];
                        cmdlite.Parameters.Add("@ProdDiversos2", DbType.String).Value = sqldr1["ProdDiversos2"];
                        cmdlite.Parameters.Add("@ProdutoRequisitado1", DbType.String).Value = prod1;
                        cmdlite.Parameters.Add("@ProdutoRequisitado2", DbType.String).Value = prod2;
                        cmdlite.Parameters.Add("@ObrasVerObservaCliente", DbType.Int16).Value = verobscliente;
                        cmdlite.Parameters.Add("@ControlEspecifico", DbType.Int16).Value = MainMod.drint(sqldr1["ControlEspecifico"]);
                        cmdlite.Parameters.Add("@ControlOficial", DbType.Int16).Value = MainMod.drint(sqldr1["ControlOficial"]);
                        cmdlite.Parameters.Add("@Corte1", DbType.Int16).Value = MainMod.drint(sqldr1["Corte1"]);
                        cmdlite.Parameters.Add("@Corte2", DbType.Int16).Value = MainMod.drint(sqldr1["Corte2"]);
                        // The divisor fields go through MainMod.drdecimal and are bound as
                        // DbType.Double, so the SQLite values follow that conversion.
                        cmdlite.Parameters.Add("@Divisao", DbType.Double).Value = MainMod.drdecimal(sqldr1["Divisao"]);
                        cmdlite.Parameters.Add("@Prefixo1Preco", DbType.Int16).Value = MainMod.drint(sqldr1["Prefixo1Preco"]);
                        cmdlite.Parameters.Add("@Prefixo2Preco", DbType.Int16).Value = MainMod.drint(sqldr1["Prefixo2Preco"]);
                        cmdlite.Parameters.Add("@PrefixoPrecoCorte1", DbType.Int16).Value = MainMod.drint(sqldr1["PrefixoPrecoCorte1"]);
                        cmdlite.Parameters.Add("@PrefixoPrecoCorte2", DbType.Int16).Value = MainMod.drint(sqldr1["PrefixoPrecoCorte2"]);
                        cmdlite.Parameters.Add("@PrefixoPrecoDivisor", DbType.Double).Value = MainMod.drdecimal(sqldr1["PrefixoPrecoDivisor"]);
                        cmdlite.Parameters.Add("@Prefixo1Quant", DbType.Int16).Value = MainMod.drint(sqldr1["Prefixo1Quant"]);
                        cmdlite.Parameters.Add("@Prefixo2Quant", DbType.Int16).Value = MainMod.drint(sqldr1["Prefixo2Quant"]);
                        cmdlite.Parameters.Add("@PrefixoQuantCorte1", DbType.Int16).Value = MainMod.drint(sqldr1["PrefixoQuantCorte1"]);
                        cmdlite.Parameters.Add("@PrefixoQuantCorte2", DbType.Int16).Value = MainMod.drint(sqldr1["PrefixoQuantCorte2"]);
                        cmdlite.Parameters.Add("@PrefixoQuantDivisor", DbType.Double).Value = MainMod.drdecimal(sqldr1["PrefixoQuantDivisor"]);
                        cmdlite.Parameters.Add("@CliDiversos", DbType.String).Value = sqldr1["CliDiversos"].ToString();
                        cmdlite.Parameters.Add("@FornDiversos", DbType.String).Value = sqldr1["FornDiversos"].ToString();
                        cmdlite.Parameters.Add("@AplicaControloMVO", DbType.Int16).Value = MainMod.drint(sqldr1["AplicaControloMVO"]);
                        cmdlite.Parameters.Add("@AplicaControloMVOTodosMov", DbType.Int16).Value = MainMod.drint(sqldr1["AplicaControloMVOTodosMov"]);
                        cmdlite.Parameters.Add("@ControlaProdutoFornecedor", DbType.Int16).Value = MainMod.drint(sqldr1["ControlaProdutoFornecedor"]);
                        cmdlite.Parameters.Add("@InibirLotesMeses", DbType.Int16).Value = MainMod.drint(sqldr1["InibirLotesMeses"]);
                        // LastSync goes through MainMod.drDateTime and is bound as
                        // DbType.DateTime.
                        cmdlite.Parameters.Add("@LastSync", DbType.DateTime).Value = MainMod.drDateTime(sqldr1["LastSync"]);
                        cmdlite.Parameters.Add("@ZerarClientes", DbType.Int16).Value = MainMod.drint(sqldr1["ZerarClientes"]);
                        cmdlite.Parameters.Add("@ZerarFornece", DbType.Int16).Value = MainMod.drint(sqldr1["ZerarFornece"]);
                        cmdlite.Parameters.Add("@MostraTipoCli", DbType.Int16).Value = mostratipocli;

                        sb = new StringBuilder();
                        // Some column and parameter names differ: ProdutoDiversos1 and
                        // ProdutoDiversos2 take @ProdDiversos and @ProdDiversos2, and
                        // SeccaoObrigatorio is fed from the ConfigObras field SeccaoObrigatoria.
                        // Binding is by name, so each placeholder here must match an added
                        // parameter exactly, or the insert fails.
                        sb.Append("Insert Into ParamGeral (");
                        sb.Append("InibirLotesMeses, ObrasVerObservaCliente, ProdutoRequisitado1, ProdutoRequisitado2, MaquinaObrigatorio,SeccaoObrigatorio, ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                        sb.Append("ContribuinteEmpresa, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento,Comando,ProdutoDiversos1, ProdutoDiversos2,ControlaDevol ");
                        sb.Append(", ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
                        sb.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor, CliDiversos, FornDiversos, AplicaControloMVO, AplicaControloMVOTodosMov, ControlaProdutoFornecedor, LastSync, ");
                        sb.Append("ZerarClientes, ZerarFornece, MostraTipoCli ");
                        sb.Append(") values (");
                        sb.Append("@InibirLotesMeses, @ObrasVerObservaCliente, @ProdutoRequisitado1, @ProdutoRequisitado2, @MaquinaObrigatorio, @SeccaoObrigatorio, @ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                        sb.Append("@ContribuinteEmpresa, @NomeEstacao, @NomeSexo, @NomeReferencia, @NomeModelo, @NomeCor, @NomeTamanho, @NomeComprimento,@Comando,@ProdDiversos, @ProdDiversos2, @ControlaDevol ");
                        sb.Append(", @ControlEspecifico, @ControlOficial, @Corte1, @Corte2, @Divisao, @Prefixo1Preco, @Prefixo2Preco, @PrefixoPrecoCorte1, @PrefixoPrecoCorte2, @PrefixoPrecoDivisor, ");
                        sb.Append("@Prefixo1Quant, @Prefixo2Quant, @PrefixoQuantCorte1, @PrefixoQuantCorte2, @PrefixoQuantDivisor, @CliDiversos, @FornDiversos, @AplicaControloMVO, @AplicaControloMVOTodosMov, @ControlaProdutoFornecedor, @LastSync, ");
                        sb.Append("@ZerarClientes, @ZerarFornece, @MostraTipoCli ");
                        sb.Append(")");

                        cmdlite.CommandText = sb.ToString();
                        // The inner try separates an insert failure from a read failure. Both
                        // report "ParamGeral", but only this path has an open reader to close.
                        try
                        {
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                        }
                    }
                    // Closing the reader here, whether or not a row was found, frees connsql for
                    // the users query.
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "ParamGeral", exp.Message);
                }
            }
            #endregion

            //Utilizador
            #region Utilizadores

            {
                sb = new StringBuilder();

                // One row per configured user that has a matching Utilizador record (inner join)
                // and is not flagged ExcluiPesq. Login and Password become "" when NULL on the
                // server.
                sb.Append("Select UtilConfGeral.NaoPermiteLanLoteExpirado, UtilConfGeral.Utilizador,  IsNull(Utilizador.Login,'') as Login, IsNull(Utilizador.Password,'') as Password, ");
                sb.Append("UtilConfGeral.ArmazemVendedor as ArmazemOrigem, UtilConfGeral.Armazem as ArmazemDestino, UtilConfGeral.VendedorUtil as Vendedor, UtilConfGeral.AltArmazem ");
                sb.Append(", UtilConfGeral.NaoPermiteLanLoteExpiradoMeses, UtilConfGeral.Precario, UtilConfGeral.PVP,  ");
                // Each margin-access flag is the Value of the first matching acessos row for that
                // user and key, or 0 when none exists. These subqueries run once for every user
                // row returned.
                sb.Append("IsNull((select top 1 value from acessos With (NoLock) where utilizador=UtilConfGeral.Utilizador  and chave='WelraNorfrmMargemComercial_EDITMargens de ComercializaçãocmdAlteraMargens'),0) as MC_AccessoAlteraMargens, ");
                sb.Append("IsNull((select top 1 value from acessos With (NoLock) where utilizador=UtilConfGeral.Utilizador  and chave='WelraNorfrmMargemComercial_EDITMargens de ComercializaçãocmdActualizaPV'),0) as MC_AccessoActualizaPV, ");
                sb.Append("IsNull((select top 1 value from acessos With (NoLock) where utilizador=UtilConfGeral.Utilizador  and chave='WelraNorfrmMargemComercial_EDITMargens de ComercializaçãocmdPermiteUltrapassarMargens'),0) as MC_AcessoPermiteUltrapassarMargens ");
                // AcessoCustos: user code '01' always gets 1. Any other user gets the
                // cmdMostrarCustosGerais value only when the form-level frmProdutos row (empty
                // Ctrl) holds 1; otherwise 0. Example: user '07' with form value 1 and control
                // value 1 gets 1. With form value 0, or no form row, the result is 0 whatever the
                // control row says.
                sb.AppendLine(",(Case UtilConfGeral.Utilizador ");
                sb.AppendLine("When '01' Then 1 ");
                sb.AppendLine("else ");
                sb.AppendLine("    (Case IsNull((Select Top 1 Value from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form='frmProdutos' and Ctrl=''),0) ");
                sb.AppendLine("        When 1 Then  ");
                sb.AppendLine("            IsNull((Select Top 1 Value from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form='frmProdutos' and Ctrl='cmdMostrarCustosGerais'),0) ");
                sb.AppendLine("        Else 0 ");
                sb.AppendLine("    End)  ");
                sb.AppendLine("     ");
                sb.AppendLine("End) as AcessoCustos ");
                sb.Append("From UtilConfGeral with (nolock) ");
                sb.Append("Inner Join Utilizador on Utilizador.Codigo = UtilConfGeral.Utilizador ");
                // IsNull makes a NULL ExcluiPesq count as 0, so users with no value set are
                // included.
                sb.AppendLine("Where IsNull(Utilizador.ExcluiPesq ,0)=0 ");

                oldcmd.CommandText = sb.ToString();
                cmdlite.Parameters.Clear();
                // Parameters are declared here without values and reused for every user row. Each
                // row sets every value the insert names before ExecuteNonQuery runs.
                cmdlite.Parameters.Add("@Utilizador", DbType.String);
                cmdlite.Parameters.Add("@Login", DbType.String);
                cmdlite.Parameters.Add("@Password", DbType.String);
                cmdlite.Parameters.Add("@Caixa", DbType.String);
                cmdlite.Parameters.Add("@ArmazemOrigem", DbType.String);
                cmdlite.Parameters.Add("@ArmazemDestino", DbType.String);
                cmdlite.Parameters.Add("@Vendedor", DbType.String);
                cmdlite.Parameters.Add("@AltArmazem", DbType.Int32);
                cmdlite.Parameters.Add("@NaoPermiteLanLoteExpirado", DbType.Int32);
                cmdlite.Parameters.Add("@NaoPermiteLanLoteExpiradoMeses", DbType.Int32);
                cmdlite.Parameters.Add("@Precario", DbType.String);
                cmdlite.Parameters.Add("@PVP", DbType.String);
                cmdlite.Parameters.Add("@MC_AccessoAlteraMargens", DbType.Int32);
                cmdlite.Parameters.Add("@MC_AccessoActualizaPV", DbType.Int32);
                cmdlite.Parameters.Add("@MC_AcessoPermiteUltrapassarMargens", DbType.Int32);
                cmdlite.Parameters.Add("@AcessoCustos", DbType.Int16);


                sb = new StringBuilder();
                sb.Append("Insert Into UtilConfGeral (");
                sb.Append("Utilizador,  Login, Password, ArmazemOrigem, ArmazemDestino, Vendedor, AltArmazem, NaoPermiteLanLoteExpirado, NaoPermiteLanLoteExpiradoMeses, Precario, PVP, MC_AccessoAlteraMargens, MC_AccessoActualizaPV, MC_AcessoPermiteUltrapassarMargens, AcessoCustos ");
                sb.Append(") Values (");
                sb.Append("@Utilizador,  @Login, @Password, @ArmazemOrigem, @ArmazemDestino, @Vendedor, @AltArmazem, @NaoPermiteLanLoteExpirado, @NaoPermiteLanLoteExpiradoMeses, @Precario, @PVP, @MC_AccessoAlteraMargens, @MC_AccessoActualizaPV, @MC_AcessoPermiteUltrapassarMargens, @AcessoCustos ");
                sb.Append(")");

                // CommandText is set once, before the loop, so each row only pays for rebinding
                // values, not for rebuilding the statement text.
                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        // The per-row try means one bad user stops the whole run. It does not skip
                        // just that row.
                        try
                        {
                            cmdlite.Parameters["@Utilizador"].Value = sqldr1["Utilizador"].ToString();
                            cmdlite.Parameters["@Login"].Value = sqldr1["Login"].ToString();
                            cmdlite.Parameters["@Password"].Value = sqldr1["Password"].ToString();

                            cmdlite.Parameters["@ArmazemOrigem"].Value = sqldr1["ArmazemOrigem"].ToString();
                            cmdlite.Parameters["@ArmazemDestino"].Value = sqldr1["ArmazemDestino"].ToString();
                            cmdlite.Parameters["@Vendedor"].Value = sqldr1["Vendedor"].ToString();
                            // AltArmazem and the expired-lot fields are passed raw, keeping the
                            // server value and any NULL.
                            cmdlite.Parameters["@AltArmazem"].Value = sqldr1["AltArmazem"];
                            cmdlite.Parameters["@NaoPermiteLanLoteExpirado"].Value = sqldr1["NaoPermiteLanLoteExpirado"];
                            cmdlite.Parameters["@NaoPermiteLanLoteExpiradoMeses"].Value = sqldr1["NaoPermiteLanLoteExpiradoMeses"];
                            cmdlite.Parameters["@Precario"].Value = sqldr1["Precario"].ToString();
                            cmdlite.Parameters["@PVP"].Value = sqldr1["PVP"].ToString();
                            // The C# code repeats the '01' rule for the three margin flags: that
                            // user gets 1 on each of them whatever acessos holds. AcessoCustos
                            // relies on the SQL Case above instead.
                            if (sqldr1["Utilizador"].ToString().Equals("01"))
                            {
                                cmdlite.Parameters["@MC_AccessoAlteraMargens"].Value = 1;
                                cmdlite.Parameters["@MC_AccessoActualizaPV"].Value = 1;
                                cmdlite.Parameters["@MC_AcessoPermiteUltrapassarMargens"].Value = 1;
                            }
                            else
                            {
                                cmdlite.Parameters["@MC_AccessoAlteraMargens"].Value = MainMod.drint(sqldr1["MC_AccessoAlteraMargens"]);
                                cmdlite.Parameters["@MC_AccessoActualizaPV"].Value = MainMod.drint(sqldr1["MC_AccessoActualizaPV"]);
                                cmdlite.Parameters["@MC_AcessoPermiteUltrapassarMargens"].Value = MainMod.drint(sqldr1["MC_AcessoPermiteUltrapassarMargens"]);
                            }
                            cmdlite.Parameters["@AcessoCustos"].Value = MainMod.drint(sqldr1["AcessoCustos"]);
                            // One insert per user. An exception here ends the run with
                            // "exp_UtilConfGeral ...", and users inserted before it stay in the
                            // file.
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "UtilConfGeral", exp.Message);
                        }
                    }
                    // Closing the reader here releases connsql before the situations query.
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "UtilConfGeral", exp.Message);
                }
            }
            #endregion

            //SituacoesPesquisa
            #region Situacoes Pesquisa


            {
                sb = new StringBuilder();

                // Only UtilConfig_Div rows whose NomeForm is 'SituacoesPesquisa' are read. Each
                // Chave is stored as a Situacao for that user, so a user with three situations
                // gets three SQLite rows.
                sb.Append("Select Utilizador, Chave ");
                sb.Append("From UtilConfig_Div with (nolock) Where NomeForm='SituacoesPesquisa' ");

                oldcmd.CommandText = sb.ToString();
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Utilizador", DbType.String);
                cmdlite.Parameters.Add("@Situacao", DbType.String);


                sb = new StringBuilder();
                sb.Append("Insert Into UtilConfig_Div (");
                sb.Append("Utilizador,  Situacao ");
                sb.Append(") Values (");
                sb.Append("@Utilizador,  @Situacao ");
                sb.Append(")");

                // The insert text is fixed for the section; only the two parameter values change
                // per row.
                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();


                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Utilizador"].Value = sqldr1["Utilizador"].ToString();
                            // The source column Chave becomes the SQLite column Situacao.
                            cmdlite.Parameters["@Situacao"].Value = sqldr1["Chave"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "UtilConfig_Div", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "UtilConfig_Div", exp.Message);
                }

            }
            #endregion

            //Produtos
            #region Produtos

            try
            {
                // Products are copied by a sibling method that works on both connections directly.
                // IMG and prodbloq are passed on unchanged, and its other arguments are given as
                // empty strings and false. Any exception it throws becomes "exp_Produtos ...".
                Produtos_InsertRegistos(connsql, connlite, IMG, "", "", false, prodbloq);
            }
            catch (Exception exp)
            {
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                // connsql2 was closed after the initial check, so the State test avoids closing it
                // twice; it is disposed either way.
                if (connsql2.State == ConnectionState.Open) connsql2.Close();
                connsql2.Dispose();

                return String.Format("exp_{0} {1}", "Produtos", exp.Message);
            }
            #endregion

            //ProdutosInventario
            #region ProdutosInventario

            string attstr = ProdutosInventario_InsertRegistos(connsql, connlite, EG, listaarmazens, "", "", "", "", "");

            // The inventory copy reports failure by returning text rather than throwing. Any
            // result that is not blank after Trim is returned exactly as the helper produced it,
            // without an added "exp_" prefix. A result made only of spaces counts as success.
            if (attstr.Trim().Length != 0)
            {
                tstr = attstr;
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                if (connsql2.State == ConnectionState.Open) connsql2.Close();
                connsql2.Dispose();
                return tstr;
            }

            // Two indexes on ProdutosInventario are built once its rows are loaded, so the inserts
            // did not have to update them row by row. Any error, such as an index that already
            // exists, is swallowed and the run continues.
            SQLiteCommand indexcmd = new SQLiteCommand();
            try
            {
                indexcmd.Connection = connlite;
                // The wide index follows the full set of inventory dimensions; the second one
                // serves lookups by product code and warehouse only.
                indexcmd.CommandText = "Create Index IX_ProInv on ProdutosInventario (Armazem, Codigo, Estacao, Sexo, Modelo, Comprimento, Tamanho, Cor, Referencia, Fornecedor, Lote, Localizacao)";
                indexcmd.ExecuteNonQuery();
                indexcmd.CommandText = "Create Index IX_ProInv2 on ProdutosInventario (Codigo, Armazem)";
                indexcmd.ExecuteNonQuery();
            }
            catch { }
            // The index command is disposed whether or not index creation succeeded, because the
            // empty catch lets control fall through to here.
            indexcmd.Dispose();
            #endregion

            //ProdutosControlaQuant
            #region Controla Quantidade por Produto/Armazem

            {
                sb = new StringBuilder();

                // The view supplies the product code, warehouse and CtrlExistencia flag for each
                // row copied into ProdutosControlaQuant.
                sb.AppendLine("Select Codigo, Armazem, CtrlExistencia  from v_AutilProdutosControlaQuant2 ");
                // Clearing first leaves oldcmd holding exactly the parameters this query names:
                // none when there is no warehouse list, @ListaArmazens when there is one.
                oldcmd.Parameters.Clear();
                // listaarmazens is a list in which each code ends with ';'. An empty list means no
                // filter, so every warehouse is copied. charindex looks for the warehouse code
                // followed by ';' anywhere in the list. With "A1;B2;", warehouse B2 is found at
                // position 4 and copied, while C3 gives 0 and is skipped. The last code needs its
                // own trailing ';' or it never matches.
                if (listaarmazens.Length > 0)
                {
                    sb.Append("Where charindex(armazem + ';', @ListaArmazens) > 0 \r\n");
                    oldcmd.Parameters.AddWithValue("@ListaArmazens", listaarmazens);
                }

                oldcmd.CommandText = sb.ToString();
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Armazem", DbType.String);
                cmdlite.Parameters.Add("@CtrlExistencia", DbType.Int16);


                sb = new StringBuilder();
                sb.Append("Insert Into ProdutosControlaQuant  (");
                sb.Append("Codigo, Armazem, CtrlExistencia ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Armazem, @CtrlExistencia ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    // The reader opens on connsql; connsql2 is opened separately just after and is
                    // not used by this loop.
                    sqldr1 = oldcmd.ExecuteReader();
                    connsql2.Open();
                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Armazem"].Value = sqldr1["Armazem"].ToString();
                            // CtrlExistencia is converted with drint and bound as Int16.
                            cmdlite.Parameters["@CtrlExistencia"].Value = MainMod.drint(sqldr1["CtrlExistencia"]);
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            if (connsql2.State == ConnectionState.Open) connsql2.Close();
                            connsql2.Dispose();
                            // This path and the outer catch below both close connsql2 if it is
                            // open, because it was opened just before this loop.
                            return String.Format("exp_{0} {1}", "ProdutosControlaQuant", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    if (connsql2.State == ConnectionState.Open) connsql2.Close();
                    connsql2.Dispose();
                    return String.Format("exp_{0} {1}", "ProdutosControlaQuant", exp.Message);
                }
            }
            #endregion

            //ProdutosInventarioTabelas
            #region ProdutosInventarioTabelas

            {
                sb = new StringBuilder();

                // Twenty small lookup tables are read in one UNION ALL query, each row tagged with
                // a Tabela name, and all go into the single SQLite table
                // ProdutosInventarioTabelas. UNION ALL keeps every row, and the result columns
                // take their names from the first select, so the reader can use Codigo and
                // Descricao whatever the casing of each source table.
                sb.Append(" select 'Armazens' as Tabela,Codigo,Descricao from Armazens with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Localizacao' as Tabela,codigo,descricao from Localizacao with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'GrupoPro' as Tabela,codigo,descricao from tabgrupopro with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'FamPro' as Tabela,codigo,descricao from tabfampro with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'SubFamPro' as Tabela,codigo,descricao from tabSubFamPro with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Vendedores' as Tabela,codigo,descricao from TabVendedor with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'GrupoFor' as Tabela,codigo,descricao from tabgrupofor with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'FamFor' as Tabela,codigo,descricao from tabfamfor with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'SubFamFor' as Tabela,codigo,descricao from tabSubFamFor with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'TabEstacao' as Tabela,codigo,descricao from TabEstacao with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'TabSexo' as Tabela,codigo,descricao from TabSexo with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Referencias' as Tabela,codigo,descricao from Referencias with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Modelos' as Tabela,codigo,descricao from Modelos with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Cores' as Tabela,codigo,descricao from Cores with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Tamanhos' as Tabela,codigo,descricao from Tamanhos with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Comprimentos' as Tabela,codigo,descricao from Comprimentos with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'GrupoCli' as Tabela,codigo,descricao from tabgrupocli with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'FamCli' as Tabela,codigo,descricao from tabfamcli with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'SubFamCli' as Tabela,codigo,descricao from tabSubFamCli with (nolock) ");
                sb.Append(" union all");
                sb.Append(" select 'Situacao' as Tabela,codigo,descricao from TabSituacao with (nolock) ");

                // A new SqlCommand replaces oldcmd here, which drops the @ListaArmazens parameter
                // of the previous section. It gets the same connection and timeout, and every
                // later section reuses it.
                oldcmd = new SqlCommand();
                oldcmd.Connection = connsql;
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                oldcmd.CommandText = sb.ToString();

                // The SQLite command is also replaced: the old one is disposed and a new one is
                // bound to the same open SQLite connection.
                cmdlite.Dispose();
                cmdlite = new SQLiteCommand();
                cmdlite.Connection = connlite;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Tabela", DbType.String);
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into ProdutosInventarioTabelas (");
                sb.Append(" Tabela, Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append(" @Tabela, @Codigo, @Descricao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    // Unlike most sections, this loop has no per-row try. An insert failure
                    // reaches the outer catch and is reported as "exp_ProdutosInventarioTabelas
                    // ...".
                    while (sqldr1.Read())
                    {
                        cmdlite.Parameters["@Tabela"].Value = sqldr1["Tabela"].ToString();
                        cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                        cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                        cmdlite.ExecuteNonQuery();
                    }
                    sqldr1.Close();
                    // The reader is both closed and disposed here. Later sections only close it
                    // before sqldr1 is assigned a new reader.
                    sqldr1.Dispose();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "ProdutosInventarioTabelas", exp.Message);
                }
            }
            #endregion

            //Armazens
            #region Armazens

            {
                sb = new StringBuilder();

                sb.Append("Select Codigo, Descricao ");
                sb.Append("From Armazens with (nolock) ");
                // Only rows with NumRegisto greater than 0 are copied. Most catalogue sections
                // below use the same filter.
                sb.Append("Where NumRegisto>0 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);


                sb = new StringBuilder();
                sb.Append("Insert Into Armazens (");
                sb.Append("Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao ");
                sb.Append(")");

                // The SQLite Armazens table holds only code and description, so any other
                // warehouse columns stay on the server.
                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "Armazens", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "Armazens", exp.Message);
                }
            }
            #endregion

            //Fornece
            #region Fornecedores

            try
            {
                // Suppliers are copied by a sibling method, and its exceptions are reported as
                // "exp_Fornecedores ...". On this path only the two connections are closed before
                // returning.
                Fornece_InsertRegistos(connsql, connlite, "", "");
            }
            catch (Exception exp)
            {
                connlite.Close();
                connlite.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0} {1}", "Fornecedores", exp.Message);
            }
            #endregion

            //Clientes
            #region Clientes

            {
                sb = new StringBuilder();

                // Clients are joined to TabSituacao to pick up its Movimenta flag. Because it is
                // an inner join, a client whose Situacao code has no TabSituacao row is not
                // copied.
                sb.Append("Select Clientes.Observa, Clientes.IvaCaixa, Clientes.Codigo, Clientes.Descricao, Clientes.Grupo, Clientes.Familia, Clientes.SubFamilia,Clientes.TipoCli,Clientes.Diversos, ");
                sb.Append("TabSituacao.Movimenta, Clientes.Contribuinte, Clientes.Situacao, PrecoStock, ControloMvoAcao ");
                sb.Append("From Clientes with (nolock) ");
                sb.Append("Inner Join TabSituacao on TabSituacao.Codigo=Clientes.Situacao ");
                sb.Append("Where Clientes.NumRegisto>0 ");
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Grupo", DbType.String);
                cmdlite.Parameters.Add("@Familia", DbType.String);
                cmdlite.Parameters.Add("@SubFamilia", DbType.String);
                cmdlite.Parameters.Add("@TipoCli", DbType.String);
                cmdlite.Parameters.Add("@Diversos", DbType.Int32);
                cmdlite.Parameters.Add("@Movimenta", DbType.Int32);
                cmdlite.Parameters.Add("@Contribuinte", DbType.String);
                cmdlite.Parameters.Add("@Situacao", DbType.String);
                cmdlite.Parameters.Add("@IvaCaixa", DbType.Int32);
                cmdlite.Parameters.Add("@Observa", DbType.String);
                cmdlite.Parameters.Add("@PrecoStock", DbType.String);
                cmdlite.Parameters.Add("@ControloMvoAcao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into Clientes (");
                sb.Append("Codigo, Descricao, Grupo, Familia, SubFamilia, ParaCriar, TipoCli, Diversos, Movimenta, Contribuinte, Situacao, IvaCaixa, Observa, PrecoStock, ControloMvoAcao ");
                sb.Append(") Values (");
                // ParaCriar is written as the literal 0 for every client copied from the server,
                // so it has no parameter.
                sb.Append("@Codigo, @Descricao, @Grupo, @Familia, @SubFamilia,  0, @TipoCli, @Diversos, @Movimenta, @Contribuinte, @Situacao, @IvaCaixa, @Observa, @PrecoStock, @ControloMvoAcao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            // Most client fields are passed raw, so NULLs stay NULL in SQLite.
                            // Only PrecoStock and ControloMvoAcao are forced to strings, which
                            // turns a NULL into "".
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.Parameters["@Grupo"].Value = sqldr1["Grupo"];
                            cmdlite.Parameters["@Familia"].Value = sqldr1["Familia"];
                            cmdlite.Parameters["@SubFamilia"].Value = sqldr1["SubFamilia"];
                            cmdlite.Parameters["@TipoCli"].Value = sqldr1["TipoCli"];
                            cmdlite.Parameters["@Diversos"].Value = sqldr1["Diversos"];
                            cmdlite.Parameters["@Movimenta"].Value = sqldr1["Movimenta"];
                            cmdlite.Parameters["@Contribuinte"].Value = sqldr1["Contribuinte"];
                            cmdlite.Parameters["@Situacao"].Value = sqldr1["Situacao"];
                            cmdlite.Parameters["@IvaCaixa"].Value = sqldr1["IvaCaixa"];
                            cmdlite.Parameters["@Observa"].Value = sqldr1["Observa"];
                            cmdlite.Parameters["@PrecoStock"].Value = sqldr1["PrecoStock"].ToString();
                            cmdlite.Parameters["@ControloMvoAcao"].Value = sqldr1["ControloMvoAcao"].ToString();

                            // One insert per client. A failure on any client stops the run with
                            // "exp_Clientes ...".
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "Clientes", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "Clientes", exp.Message);
                }
            }
            #endregion

            //ProdutosCodBarras
            #region Produtos Cod. Barras

            try
            {
                // Barcodes are copied by a sibling method. Its exceptions are reported under the
                // label "ProdutosCodigosBarras".
                ProdutosCodBarras_InsertRegistos(connsql, connlite, "");
            }
            catch (Exception exp)
            {
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0} {1}", "ProdutosCodigosBarras", exp.Message);
            }
            #endregion
           
            //TabTipoMov
            #region Tipo Movimentos

            {
                sb = new StringBuilder();

                // Only movement types of module 'FC' or 'FF' are copied, and only those that are
                // not copies of an original document and whose situation has Movimenta equal to 1.
                // The join to TabSituacao also drops types whose Situacao code is unknown.
                sb.Append("Select TabTipoMov.IvaCaixa, TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                sb.Append(" From TabTipoMov with (nolock) ");
                sb.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                sb.Append(" Where (TabTipoMov.Modulo='FC' or TabTipoMov.Modulo='FF') and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Modulo", DbType.String);
                cmdlite.Parameters.Add("@AfectaCli", DbType.String);
                cmdlite.Parameters.Add("@AfectaFor", DbType.String);
                cmdlite.Parameters.Add("@AfectaStk", DbType.String);
                cmdlite.Parameters.Add("@ControloHash", DbType.Int32);
                cmdlite.Parameters.Add("@GuiaTransp", DbType.Int32);
                cmdlite.Parameters.Add("@IvaCaixa", DbType.Int32);


                sb = new StringBuilder();
                sb.Append("Insert Into TabTipoMov (");
                sb.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp, IvaCaixa ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp, @IvaCaixa ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            // The code, description, module and the three Afecta fields are stored
                            // as text. ControloHash, GuiaTransp and IvaCaixa are passed raw and
                            // bound as Int32.
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                            cmdlite.Parameters["@Modulo"].Value = sqldr1["Modulo"].ToString();
                            cmdlite.Parameters["@AfectaCli"].Value = sqldr1["AfectaCli"].ToString();
                            cmdlite.Parameters["@AfectaFor"].Value = sqldr1["AfectaFor"].ToString();
                            cmdlite.Parameters["@AfectaStk"].Value = sqldr1["AfectaStk"].ToString();
                            cmdlite.Parameters["@ControloHash"].Value = sqldr1["ControloHash"];
                            cmdlite.Parameters["@GuiaTransp"].Value = sqldr1["GuiaTransp"];
                            cmdlite.Parameters["@IvaCaixa"].Value = sqldr1["IvaCaixa"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabTipoMov", exp.Message);
                }
            }
            #endregion

            //Localizacao
            #region Localizacao

            {
                sb = new StringBuilder();

                sb.Append("Select Codigo, Descricao ");
                sb.Append("From Localizacao with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                // The source table is Localizacao but the SQLite table is Localizacoes, and the
                // error label uses the SQLite name.
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into Localizacoes (");
                sb.Append("Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "Localizacoes", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "Localizacoes", exp.Message);
                }
            }
            #endregion

            //TabLotes
            #region Lotes

            try
            {
                // Lots are copied by a sibling method, and its exceptions are reported as
                // "exp_TabLotes ...".
                TabLotes_InsertRegistos(connsql, connlite, "");
            }
            catch (Exception exp)
            {
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0} {1}", "TabLotes", exp.Message);
            }
            #endregion

            //TabTipoObra
            #region Tipo de Obra

            {
                sb = new StringBuilder();

                // Select * with columns read by name: extra server columns are ignored. A column
                // named below that the server table lacks throws inside the row try and ends the
                // run with "exp_TabTipoObra ...".
                sb.Append("Select * ");
                sb.Append("From TabTipoObra with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Precario", DbType.String);
                cmdlite.Parameters.Add("@TipoSaida", DbType.String);
                cmdlite.Parameters.Add("@TipoDev", DbType.String);
                cmdlite.Parameters.Add("@TipoPrevisto", DbType.String);


                sb = new StringBuilder();
                sb.Append("Insert Into TabTipoObra (");
                sb.Append("Codigo, Descricao,Precario, TipoSaida, TipoDev, TipoPrevisto ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao,@Precario, @TipoSaida, @TipoDev, @TipoPrevisto ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.Parameters["@Precario"].Value = sqldr1["Precario"];
                            cmdlite.Parameters["@TipoSaida"].Value = sqldr1["TipoSaida"];
                            cmdlite.Parameters["@TipoDev"].Value = sqldr1["TipoDev"];
                            // Only TipoPrevisto goes through ToString, so a NULL becomes "" there,
                            // while the other five fields keep NULL.
                            cmdlite.Parameters["@TipoPrevisto"].Value = sqldr1["TipoPrevisto"].ToString();

                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabTipoObra", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabTipoObra", exp.Message);
                }
            }
            #endregion

            //TabMaquinas
            #region Máquinas

            {
                sb = new StringBuilder();

                // All fourteen machine fields are passed raw, including Ano, Peso and Cilindrada,
                // whose parameters are declared as DbType.String.
                sb.Append("Select * ");
                sb.Append("From TabMaquinas with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Ano", DbType.String);
                cmdlite.Parameters.Add("@Motor", DbType.String);
                cmdlite.Parameters.Add("@Carrocaria", DbType.String);
                cmdlite.Parameters.Add("@Peso", DbType.String);
                cmdlite.Parameters.Add("@Pneumaticos", DbType.String);
                cmdlite.Parameters.Add("@Cilindrada", DbType.String);
                cmdlite.Parameters.Add("@Marca", DbType.String);
                cmdlite.Parameters.Add("@Modelo", DbType.String);
                cmdlite.Parameters.Add("@Cor", DbType.String);
                cmdlite.Parameters.Add("@Situacao", DbType.String);
                cmdlite.Parameters.Add("@SituacaoObserva", DbType.String);
                cmdlite.Parameters.Add("@TipoMaquina", DbType.String);


                sb = new StringBuilder();
                sb.Append("Insert Into TabMaquinas (");
                sb.Append("Codigo, Descricao,Ano, Motor, Carrocaria, Peso, Pneumaticos, Cilindrada, Marca, Modelo, Cor, Situacao, SituacaoObserva, TipoMaquina ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao,@Ano, @Motor, @Carrocaria, @Peso, @Pneumaticos, @Cilindrada, @Marca, @Modelo, @Cor, @Situacao, @SituacaoObserva, @TipoMaquina ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.Parameters["@Ano"].Value = sqldr1["Ano"];
                            cmdlite.Parameters["@Motor"].Value = sqldr1["Motor"];
                            cmdlite.Parameters["@Carrocaria"].Value = sqldr1["Carrocaria"];
                            cmdlite.Parameters["@Peso"].Value = sqldr1["Peso"];
                            cmdlite.Parameters["@Pneumaticos"].Value = sqldr1["Pneumaticos"];
                            cmdlite.Parameters["@Cilindrada"].Value = sqldr1["Cilindrada"];
                            cmdlite.Parameters["@Marca"].Value = sqldr1["Marca"];
                            cmdlite.Parameters["@Modelo"].Value = sqldr1["Modelo"];
                            cmdlite.Parameters["@Cor"].Value = sqldr1["Cor"];
                            cmdlite.Parameters["@Situacao"].Value = sqldr1["Situacao"];
                            cmdlite.Parameters["@SituacaoObserva"].Value = sqldr1["SituacaoObserva"];
                            // One insert per machine; the first failure ends the run with
                            // "exp_TabMaquinas ...".
                            cmdlite.Parameters["@TipoMaquina"].Value = sqldr1["TipoMaquina"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabMaquinas", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabMaquinas", exp.Message);
                }
            }
            #endregion

            //TabFasesObra
            #region Fases de Obra
            {
                sb = new StringBuilder();

                // Work phases copy only code and description, with the same NumRegisto filter.
                sb.Append("Select * ");
                sb.Append("From TabFasesObra with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabFasesObra (");
                sb.Append("Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabFasesObra", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabFasesObra", exp.Message);
                }
            }
            #endregion

            //TabAutos
            #region Marca Auto
            {
                sb = new StringBuilder();

                // Brand rows from TabAutos copy only code and description, read by name from
                // Select *.
                sb.Append("Select * ");
                sb.Append("From TabAutos with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabAutos (");
                sb.Append("Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabAutos", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabAutos", exp.Message);
                }
            }
            #endregion

            //TabSeccoesObra
            #region Seccoes de Obra

            {
                sb = new StringBuilder();

                // Sections copy their Facturavel flag raw next to code and description.
                sb.Append("Select * ");
                sb.Append("From TabSeccoesObra with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Facturavel", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabSeccoesObra (");
                sb.Append("Codigo, Descricao,Facturavel ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao, @Facturavel ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.Parameters["@Facturavel"].Value = sqldr1["Facturavel"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabSeccoesObra", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabSeccoesObra", exp.Message);
                }
            }
            #endregion

            //TabResponsaveis
            #region Responsáveis

            {
                sb = new StringBuilder();

                // Responsible persons copy category, contacts and notes raw, so NULLs stay NULL.
                sb.Append("Select * ");
                sb.Append("From TabResponsaveis with (nolock) ");
                sb.Append("Where NumRegisto>0  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Categoria", DbType.String);
                cmdlite.Parameters.Add("@Contactos", DbType.String);
                cmdlite.Parameters.Add("@Observacao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabResponsaveis (");
                sb.Append("Codigo, Descricao,Categoria, Contactos, Observacao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao, @Categoria, @Contactos, @Observacao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"];
                            cmdlite.Parameters["@Categoria"].Value = sqldr1["Categoria"];
                            cmdlite.Parameters["@Contactos"].Value = sqldr1["Contactos"];
                            cmdlite.Parameters["@Observacao"].Value = sqldr1["Observacao"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabResponsaveis", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabResponsaveis", exp.Message);
                }
            }
            #endregion

            //Composicao
            #region Composicao

            {
                sb = new StringBuilder();

                // Composition lines are left-joined to Produtos on the parent product. A line
                // whose Produto has no product record is still copied, with FormulaLote and
                // ControlaDataValidade_Fabrico NULL. Composicao.* supplies the remaining columns
                // by name.
                sb.Append("Select Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, Composicao.* ");
                sb.Append(" From Composicao with (nolock) ");
                sb.Append(" left outer join Produtos on Produtos.Codigo=Composicao.Produto");
                sb.Append(" Where Composicao.NumRegisto>0  ");
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Produto", DbType.String);
                cmdlite.Parameters.Add("@ProdutoComp", DbType.String);
                cmdlite.Parameters.Add("@Armazem", DbType.String);
                cmdlite.Parameters.Add("@Quantidade", DbType.Double);
                cmdlite.Parameters.Add("@Preco", DbType.String);
                cmdlite.Parameters.Add("@PrecoValor", DbType.Double);
                cmdlite.Parameters.Add("@ValorFinal", DbType.Double);
                cmdlite.Parameters.Add("@Controla", DbType.String);
                cmdlite.Parameters.Add("@Observa", DbType.String);
                cmdlite.Parameters.Add("@PrecoVigora", DbType.Int32);
                cmdlite.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
                cmdlite.Parameters.Add("@PrecoVigora_Comp", DbType.Int32);
                cmdlite.Parameters.Add("@ArmazensConsiderar", DbType.String);
                // DataInicial and DataFinal are declared as string parameters but receive the raw
                // server value.
                cmdlite.Parameters.Add("@DataInicial", DbType.String);
                cmdlite.Parameters.Add("@DataFinal", DbType.String);
                cmdlite.Parameters.Add("@QtyCtrl", DbType.Double);
                cmdlite.Parameters.Add("@FormulaLote", DbType.Int32);
                cmdlite.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);

                sb = new StringBuilder();
                sb.Append("Insert Into Composicao (");
                sb.Append("Produto, ProdutoComp, FormulaLote, ControlaDataValidade_Fabrico, Armazem, Quantidade, Preco, PrecoValor, ValorFinal, Controla, Observa, PrecoVigora, InibirMensagemAviso, PrecoVigora_Comp, ArmazensConsiderar, DataInicial, DataFinal, QtyCtrl");
                sb.Append(") Values (");
                sb.Append("@Produto, @ProdutoComp, @FormulaLote, @ControlaDataValidade_Fabrico, @Armazem, @Quantidade, @Preco, @PrecoValor, @ValorFinal, @Controla, @Observa, @PrecoVigora, @InibirMensagemAviso, @PrecoVigora_Comp, @ArmazensConsiderar, @DataInicial, @DataFinal, @QtyCtrl ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Produto"].Value = sqldr1["Produto"];
                            cmdlite.Parameters["@ProdutoComp"].Value = sqldr1["ProdutoComp"];
                            cmdlite.Parameters["@Armazem"].Value = sqldr1["Armazem"];
                            // Quantity and prices are passed raw into Double parameters; unlike
                            // other sections, they are not converted with drdecimal.
                            cmdlite.Parameters["@Quantidade"].Value = sqldr1["Quantidade"];
                            cmdlite.Parameters["@Preco"].Value = sqldr1["Preco"];
                            cmdlite.Parameters["@PrecoValor"].Value = sqldr1["PrecoValor"];
                            cmdlite.Parameters["@ValorFinal"].Value = sqldr1["ValorFinal"];
                            cmdlite.Parameters["@Controla"].Value = sqldr1["Controla"];
                            cmdlite.Parameters["@Observa"].Value = sqldr1["Observa"];
                            cmdlite.Parameters["@PrecoVigora"].Value = sqldr1["PrecoVigora"];
                            cmdlite.Parameters["@InibirMensagemAviso"].Value = sqldr1["InibirMensagemAviso"];
                            cmdlite.Parameters["@PrecoVigora_Comp"].Value = sqldr1["PrecoVigora_Comp"];
                            cmdlite.Parameters["@ArmazensConsiderar"].Value = sqldr1["ArmazensConsiderar"];
                            cmdlite.Parameters["@DataInicial"].Value = sqldr1["DataInicial"];
                            cmdlite.Parameters["@DataFinal"].Value = sqldr1["DataFinal"];
                            cmdlite.Parameters["@QtyCtrl"].Value = sqldr1["QtyCtrl"];
                            cmdlite.Parameters["@FormulaLote"].Value = sqldr1["FormulaLote"];
                            cmdlite.Parameters["@ControlaDataValidade_Fabrico"].Value = sqldr1["ControlaDataValidade_Fabrico"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "Composicao", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "Composicao", exp.Message);
                }
            }
            #endregion

            //OutUnidades
            #region OutUnidades

            {
                sb = new StringBuilder();

                sb.Append("Select Codigo, Descricao ");
                sb.Append("From OutUnidades with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                // oldcmd has had no parameters since it was recreated. The Clear calls here and in
                // later sections keep it that way.
                oldcmd.Parameters.Clear();
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into OutUnidades (");
                sb.Append("Codigo, Descricao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "OutUnidades", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "OutUnidades", exp.Message);
                }
            }
            #endregion

            //TabTipoMovUtilizador
            #region TabTipoMovUtilizador

            {
                sb = new StringBuilder();

                // User restrictions on movement types are copied as Tipo, Util and Utilizador
                // strings, with NULLs becoming "".
                sb.Append("Select Tipo, Util, Utilizador ");
                sb.Append("From TabTipoMovUtilizador with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.Parameters.Clear();
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Tipo", DbType.String);
                cmdlite.Parameters.Add("@Util", DbType.String);
                cmdlite.Parameters.Add("@Utilizador", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabTipoMovUtilizador (");
                sb.Append("Tipo, Util, Utilizador");
                sb.Append(") Values (");
                sb.Append("@Tipo, @Util, @Utilizador ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Tipo"].Value = sqldr1["Tipo"].ToString();
                            cmdlite.Parameters["@Util"].Value = sqldr1["Util"].ToString();
                            cmdlite.Parameters["@Utilizador"].Value = sqldr1["Utilizador"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabTipoMovUtilizador", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabTipoMovUtilizador", exp.Message);
                }
            }
            #endregion

            //ProdutosImpostos
            #region ProdutosImpostos

            {
                sb = new StringBuilder();

                // Product tax lines carry three factors and seven conversion values. All are
                // passed raw, keeping server NULLs.
                sb.Append("Select * ");
                sb.Append("From ProdutosImpostos with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.Parameters.Clear();
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Produto", DbType.String);
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@ValorUnitario", DbType.Double);
                cmdlite.Parameters.Add("@Factor1", DbType.Double);
                cmdlite.Parameters.Add("@Factor2", DbType.Double);
                cmdlite.Parameters.Add("@Factor3", DbType.Double);
                cmdlite.Parameters.Add("@Incid_Iliquido", DbType.Int32);
                cmdlite.Parameters.Add("@Incid_Desconto", DbType.Int32);
                cmdlite.Parameters.Add("@ValorResulSujeitoIVA", DbType.Int32);
                cmdlite.Parameters.Add("@Utilizador", DbType.String);
                // DataSys keeps the server's date value, bound as DateTime.
                cmdlite.Parameters.Add("@DataSys", DbType.DateTime);
                cmdlite.Parameters.Add("@CalculaPrecoZero", DbType.Int32);
                cmdlite.Parameters.Add("@ConvertePV1", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV2", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV3", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV4", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV5", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV6", DbType.Double);
                cmdlite.Parameters.Add("@ConvertePV7", DbType.Double);
                cmdlite.Parameters.Add("@MotivoIseIva", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into ProdutosImpostos (");
                sb.Append("Produto, Codigo, ValorUnitario, Factor1, Factor2, Factor3, Incid_Iliquido, Incid_Desconto, ValorResulSujeitoIVA, Utilizador, DataSys, CalculaPrecoZero, ConvertePV1, ConvertePV2, ConvertePV3, ConvertePV4, ConvertePV5, ConvertePV6, ConvertePV7, MotivoIseIva ");
                sb.Append(") Values (");
                sb.Append(" @Produto, @Codigo, @ValorUnitario, @Factor1, @Factor2, @Factor3, @Incid_Iliquido, @Incid_Desconto, @ValorResulSujeitoIVA, @Utilizador, @DataSys, @CalculaPrecoZero, @ConvertePV1, @ConvertePV2, @ConvertePV3, @ConvertePV4, @ConvertePV5, @ConvertePV6, @ConvertePV7, @MotivoIseIva ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Produto"].Value = sqldr1["Produto"];
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@ValorUnitario"].Value = sqldr1["ValorUnitario"];
                            cmdlite.Parameters["@Factor1"].Value = sqldr1["Factor1"];
                            cmdlite.Parameters["@Factor2"].Value = sqldr1["Factor2"];
                            cmdlite.Parameters["@Factor3"].Value = sqldr1["Factor3"];
                            cmdlite.Parameters["@Incid_Iliquido"].Value = sqldr1["Incid_Iliquido"];
                            cmdlite.Parameters["@Incid_Desconto"].Value = sqldr1["Incid_Desconto"];
                            cmdlite.Parameters["@ValorResulSujeitoIVA"].Value = sqldr1["ValorResulSujeitoIVA"];
                            cmdlite.Parameters["@Utilizador"].Value = sqldr1["Utilizador"];
                            cmdlite.Parameters["@DataSys"].Value = sqldr1["DataSys"];
                            cmdlite.Parameters["@CalculaPrecoZero"].Value = sqldr1["CalculaPrecoZero"];
                            cmdlite.Parameters["@ConvertePV1"].Value = sqldr1["ConvertePV1"];
                            cmdlite.Parameters["@ConvertePV2"].Value = sqldr1["ConvertePV2"];
                            cmdlite.Parameters["@ConvertePV3"].Value = sqldr1["ConvertePV3"];
                            cmdlite.Parameters["@ConvertePV4"].Value = sqldr1["ConvertePV4"];
                            cmdlite.Parameters["@ConvertePV5"].Value = sqldr1["ConvertePV5"];
                            cmdlite.Parameters["@ConvertePV6"].Value = sqldr1["ConvertePV6"];
                            cmdlite.Parameters["@ConvertePV7"].Value = sqldr1["ConvertePV7"];
                            cmdlite.Parameters["@MotivoIseIva"].Value = sqldr1["MotivoIseIva"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "ProdutosImpostos", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "ProdutosImpostos", exp.Message);
                }
            }
            #endregion

            //Etiquetas
            #region Etiquetas

            if (UETIQ == 1)
            {
                // Labels are copied only when UETIQ is exactly 1. Like the inventory copy,
                // Etiquetas_InsertValues reports failure as non-blank text, which is returned
                // unchanged after everything is closed. The connections are passed by ref, so the
                // cleanup acts on whatever instances they refer to after the call.
                string result = Etiquetas_InsertValues(ref connsql, ref connlite, "", "", "", "", "", "", "", false, false);
                if (result.Trim().Length != 0)
                {
                    tstr = result;
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    if (connsql2.State == ConnectionState.Open) connsql2.Close();
                    connsql2.Dispose();
                    return tstr;
                }
            }
            #endregion

            //ClienteProdutos
            #region Cliente Produtos

            {
                sb = new StringBuilder();

                // Client-specific product rows are copied under the error label "ClienteProdutos",
                // which differs from the table name.
                sb.Append("Select Cliente, Produto, Grupo, Familia, SubFamilia ");
                sb.Append(" From ProdutosCliente with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Cliente", DbType.String);
                cmdlite.Parameters.Add("@Produto", DbType.String);
                cmdlite.Parameters.Add("@Grupo", DbType.String);
                cmdlite.Parameters.Add("@Familia", DbType.String);
                cmdlite.Parameters.Add("@SubFamilia", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into ProdutosCliente (");
                sb.Append("Cliente, Produto, Grupo, Familia, SubFamilia ");
                sb.Append(") Values (");
                sb.Append("@Cliente, @Produto, @Grupo, @Familia, @SubFamilia ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Cliente"].Value = sqldr1["Cliente"].ToString();
                            cmdlite.Parameters["@Produto"].Value = sqldr1["Produto"].ToString();
                            cmdlite.Parameters["@Grupo"].Value = sqldr1["Grupo"].ToString();
                            cmdlite.Parameters["@Familia"].Value = sqldr1["Familia"].ToString();
                            cmdlite.Parameters["@SubFamilia"].Value = sqldr1["SubFamilia"].ToString();
                            // A failure here also closes connsql2 if it is open, before returning
                            // "exp_ClienteProdutos ...".
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            if (connsql2.State == ConnectionState.Open) connsql2.Close();
                            connsql2.Dispose();
                            return String.Format("exp_{0} {1}", "ClienteProdutos", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "ClienteProdutos", exp.Message);
                }
            }
            #endregion

            //TabEstadosObras
            #region Estados de Obra

            {
                sb = new StringBuilder();

                // Work states copy code, description and Aplicacao as strings.
                sb.Append("Select Codigo, Descricao, Aplicacao ");
                sb.Append("From TabEstadosObras with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Descricao", DbType.String);
                cmdlite.Parameters.Add("@Aplicacao", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into TabEstadosObras (");
                sb.Append("Codigo, Descricao, Aplicacao ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Descricao, @Aplicacao ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"].ToString();
                            cmdlite.Parameters["@Descricao"].Value = sqldr1["Descricao"].ToString();
                            cmdlite.Parameters["@Aplicacao"].Value = sqldr1["Aplicacao"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabEstadosObras", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabEstadosObras", exp.Message);
                }
            }
            #endregion

            //MVO_TabFornecePro
            #region Controlo MVO -> Produtos por Fornecedor

            {
                sb = new StringBuilder();

                // Supplier and product rows for the MVO control are copied as strings, so NULL
                // group, family or subfamily values become "".
                sb.Append("Select Fornecedor, Produto, Grupo, Familia, SubFamilia ");
                sb.Append("From MVO_TabFornecePro with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Fornecedor", DbType.String);
                cmdlite.Parameters.Add("@Produto", DbType.String);
                cmdlite.Parameters.Add("@Grupo", DbType.String);
                cmdlite.Parameters.Add("@Familia", DbType.String);
                cmdlite.Parameters.Add("@SubFamilia", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into MVO_TabFornecePro ( ");
                sb.Append("Fornecedor, Produto, Grupo, Familia, SubFamilia ");
                sb.Append(") Values (");
                sb.Append("@Fornecedor, @Produto, @Grupo, @Familia, @SubFamilia  ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Fornecedor"].Value = sqldr1["Fornecedor"].ToString();
                            cmdlite.Parameters["@Produto"].Value = sqldr1["Produto"].ToString();
                            cmdlite.Parameters["@Grupo"].Value = sqldr1["Grupo"].ToString();
                            cmdlite.Parameters["@Familia"].Value = sqldr1["Familia"].ToString();
                            cmdlite.Parameters["@SubFamilia"].Value = sqldr1["SubFamilia"].ToString();
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "MVO_TabFornecePro", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "MVO_TabFornecePro", exp.Message);
                }
            }
            #endregion

            //TabMargensEntidade
            #region Tabela Margens por Entidades

            {
                sb = new StringBuilder();

                // Margin rows by entity: amounts and percentages go through MainMod.drdecimal and
                // are bound as DbType.Currency, the two flags go through drint, and the text
                // fields through ToString.
                sb.Append("Select * ");
                sb.Append("From TabMargensEntidade with (nolock) ");
                sb.Append("Where NumRegisto>0 ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@CliFor", DbType.String);
                cmdlite.Parameters.Add("@Terceiro", DbType.String);
                cmdlite.Parameters.Add("@Grupo", DbType.String);
                cmdlite.Parameters.Add("@Familia", DbType.String);
                cmdlite.Parameters.Add("@SubFamilia", DbType.String);
                cmdlite.Parameters.Add("@Escalao", DbType.String);
                cmdlite.Parameters.Add("@LimiteMinimo", DbType.Currency);
                cmdlite.Parameters.Add("@LimiteMaximo", DbType.Currency);
                cmdlite.Parameters.Add("@Arm_Perc", DbType.Currency);
                cmdlite.Parameters.Add("@Arm_Valor", DbType.Currency);
                cmdlite.Parameters.Add("@Farm_Perc", DbType.Currency);
                cmdlite.Parameters.Add("@Farm_Valor", DbType.Currency);
                cmdlite.Parameters.Add("@Farm_Fee", DbType.Currency);
                cmdlite.Parameters.Add("@Farm_INF", DbType.Currency);
                cmdlite.Parameters.Add("@Port1041", DbType.Currency);
                cmdlite.Parameters.Add("@Modo", DbType.String);
                cmdlite.Parameters.Add("@ModoPVF_AplicaPort1041Fee", DbType.Int16);
                cmdlite.Parameters.Add("@ModoPVF_PVPMaximoPort1041", DbType.Currency);
                cmdlite.Parameters.Add("@ModoPVF_MetodoEnquadramento", DbType.String);
                cmdlite.Parameters.Add("@ModoPVA_INFxPVPsIVA", DbType.Int16);

                sb = new StringBuilder();
                sb.Append("Insert Into TabMargensEntidade ( ");
                sb.Append("CliFor, Terceiro, Grupo, Familia, SubFamilia, Escalao, LimiteMinimo, LimiteMaximo, Arm_Perc, Arm_Valor, Farm_Perc, Farm_Valor, Farm_Fee, Farm_INF ");
                sb.Append(",Port1041, Modo, ModoPVF_AplicaPort1041Fee, ModoPVF_PVPMaximoPort1041, ModoPVF_MetodoEnquadramento, ModoPVA_INFxPVPsIVA");
                sb.Append(") Values (");
                sb.Append("@CliFor, @Terceiro, @Grupo, @Familia, @SubFamilia, @Escalao, @LimiteMinimo, @LimiteMaximo, @Arm_Perc, @Arm_Valor, @Farm_Perc, @Farm_Valor, @Farm_Fee, @Farm_INF ");
                sb.Append(",@Port1041, @Modo,  @ModoPVF_AplicaPort1041Fee, @ModoPVF_PVPMaximoPort1041, @ModoPVF_MetodoEnquadramento, @ModoPVA_INFxPVPsIVA");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@CliFor"].Value = sqldr1["CliFor"].ToString();
                            cmdlite.Parameters["@Terceiro"].Value = sqldr1["Terceiro"].ToString();
                            cmdlite.Parameters["@Grupo"].Value = sqldr1["Grupo"].ToString();
                            cmdlite.Parameters["@Familia"].Value = sqldr1["Familia"].ToString();
                            cmdlite.Parameters["@SubFamilia"].Value = sqldr1["SubFamilia"].ToString();
                            cmdlite.Parameters["@Escalao"].Value = sqldr1["Escalao"].ToString();
                            cmdlite.Parameters["@LimiteMinimo"].Value = MainMod.drdecimal(sqldr1["LimiteMinimo"]);
                            cmdlite.Parameters["@LimiteMaximo"].Value = MainMod.drdecimal(sqldr1["LimiteMaximo"]);
                            cmdlite.Parameters["@Arm_Perc"].Value = MainMod.drdecimal(sqldr1["Arm_Perc"]);
                            cmdlite.Parameters["@Arm_Valor"].Value = MainMod.drdecimal(sqldr1["Arm_Valor"]);
                            cmdlite.Parameters["@Farm_Perc"].Value = MainMod.drdecimal(sqldr1["Farm_Perc"]);
                            cmdlite.Parameters["@Farm_Valor"].Value = MainMod.drdecimal(sqldr1["Farm_Valor"]);
                            cmdlite.Parameters["@Farm_Fee"].Value = MainMod.drdecimal(sqldr1["Farm_Fee"]);
                            cmdlite.Parameters["@Farm_INF"].Value = MainMod.drdecimal(sqldr1["Farm_INF"]);
                            cmdlite.Parameters["@Port1041"].Value = MainMod.drdecimal(sqldr1["Port1041"]);
                            cmdlite.Parameters["@Modo"].Value = sqldr1["Modo"].ToString();
                            cmdlite.Parameters["@ModoPVF_AplicaPort1041Fee"].Value = MainMod.drint(sqldr1["ModoPVF_AplicaPort1041Fee"]);
                            cmdlite.Parameters["@ModoPVF_PVPMaximoPort1041"].Value = MainMod.drdecimal(sqldr1["ModoPVF_PVPMaximoPort1041"]);
                            cmdlite.Parameters["@ModoPVF_MetodoEnquadramento"].Value = sqldr1["ModoPVF_MetodoEnquadramento"].ToString();
                            cmdlite.Parameters["@ModoPVA_INFxPVPsIVA"].Value = MainMod.drint(sqldr1["ModoPVA_INFxPVPsIVA"]);

                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "TabMargensEntidade", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "TabMargensEntidade", exp.Message);
                }
            }
            #endregion

            //ObrasProdutosAcabados
            #region Obras Produtos Acabados

            {
                sb = new StringBuilder();
                // ObrasProdutosAcabados is read without the NumRegisto filter or the nolock hint,
                // so every row is copied.
                sb.Append("Select ObrasProdutosAcabados.* ");
                sb.Append("From ObrasProdutosAcabados ");

                oldcmd.Parameters.Clear();
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;

                cmdlite.Parameters.Clear();

                sb = new StringBuilder();
                sb.Append("Insert into ObrasProdutosAcabados (NumObra, ProdutoAcabado, Quantidade) ");
                sb.Append(" VALUES (");
                // The placeholder is @NumObr while the column is NumObra. It only has to match the
                // parameter added just below.
                sb.Append(" @NumObr, @ProdutoAcabado, @Quantidade) ");
                cmdlite.Parameters.Add("@NumObr", DbType.String);
                cmdlite.Parameters.Add("@ProdutoAcabado", DbType.String);
                cmdlite.Parameters.Add("@Quantidade", DbType.Double);
                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@NumObr"].Value = sqldr1["NumObra"];
                            cmdlite.Parameters["@ProdutoAcabado"].Value = sqldr1["ProdutoAcabado"].ToString();
                            // NumObra is passed raw, ProdutoAcabado as a string and Quantidade
                            // through drdecimal into a Double parameter.
                            cmdlite.Parameters["@Quantidade"].Value = MainMod.drdecimal(sqldr1["Quantidade"]);
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "ObrasProdutosAcabados", exp.Message);
                        }
                    }
                    sqldr1.Close();
                    sqldr1.Dispose();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "ObrasProdutosAcabados", exp.Message);
                }
            }
            #endregion
            //Nomenclatura
            #region Obras Nomenclaturas

            {
                sb = new StringBuilder();

                sb.Append("Select Nomenclatura.* ");
                sb.Append("from Nomenclatura ");
                // Only nomenclature lines of finished products that appear in
                // ObrasProdutosAcabados are copied. The inner join yields each line once per
                // matching row there, so a product listed under two works gives two copies of each
                // of its lines.
                sb.Append("Inner Join ObrasProdutosAcabados on ObrasProdutosAcabados.ProdutoAcabado = Nomenclatura.ProdutoAcabado  ");

                oldcmd.Parameters.Clear();
                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                sb = new StringBuilder();
                sb.Append("Insert Into Nomenclatura ( ");
                sb.Append("ProdutoAcabado, ProdutoPrima, DescProdutoPrima, Quantidade, Armazem, Observa, DescProdutoAcabado, Fixa, ConfPassa, ");
                sb.Append("Precario, Preco, FactorFormula, Factor, AplicaRestauracao, ProdutoAcabadoPreco, CtrlQuantidades ");
                sb.Append(") values ( ");
                sb.Append("@ProdutoAcabado, @ProdutoPrima, @DescProdutoPrima, @Quantidade, @Armazem, @Observa, @DescProdutoAcabado, @Fixa, @ConfPassa, ");
                sb.Append("@Precario, @Preco, @FactorFormula, @Factor, @AplicaRestauracao, @ProdutoAcabadoPreco, @CtrlQuantidades ");
                sb.Append(") ");
                cmdlite.Parameters.Add("@ProdutoAcabado", DbType.String);
                cmdlite.Parameters.Add("@ProdutoPrima", DbType.String);
                cmdlite.Parameters.Add("@DescProdutoPrima", DbType.String);
                cmdlite.Parameters.Add("@Quantidade", DbType.Double);
                cmdlite.Parameters.Add("@Armazem", DbType.String);
                cmdlite.Parameters.Add("@Observa", DbType.String);
                cmdlite.Parameters.Add("@DescProdutoAcabado", DbType.String);
                cmdlite.Parameters.Add("@Fixa", DbType.Int16);
                cmdlite.Parameters.Add("@ConfPassa", DbType.Int16);
                cmdlite.Parameters.Add("@Precario", DbType.String);
                cmdlite.Parameters.Add("@Preco", DbType.Double);
                cmdlite.Parameters.Add("@FactorFormula", DbType.String);
                cmdlite.Parameters.Add("@Factor", DbType.Int32);
                cmdlite.Parameters.Add("@AplicaRestauracao", DbType.Int16);
                cmdlite.Parameters.Add("@ProdutoAcabadoPreco", DbType.Double);
                cmdlite.Parameters.Add("@CtrlQuantidades", DbType.Int16);
                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@ProdutoAcabado"].Value = sqldr1["ProdutoAcabado"].ToString();
                            cmdlite.Parameters["@ProdutoPrima"].Value = sqldr1["ProdutoPrima"].ToString();
                            cmdlite.Parameters["@DescProdutoPrima"].Value = sqldr1["DescProdutoPrima"].ToString();
                            cmdlite.Parameters["@Quantidade"].Value = MainMod.drdecimal(sqldr1["Quantidade"]);
                            cmdlite.Parameters["@Armazem"].Value = sqldr1["Armazem"].ToString();
                            cmdlite.Parameters["@Observa"].Value = sqldr1["Observa"].ToString();
                            cmdlite.Parameters["@DescProdutoAcabado"].Value = sqldr1["DescProdutoAcabado"].ToString();
                            cmdlite.Parameters["@Fixa"].Value = MainMod.drint(sqldr1["Fixa"]);
                            cmdlite.Parameters["@ConfPassa"].Value = MainMod.drint(sqldr1["ConfPassa"]);
                            cmdlite.Parameters["@Precario"].Value = sqldr1["Precario"].ToString();
                            cmdlite.Parameters["@Preco"].Value = MainMod.drdecimal(sqldr1["Preco"]);
                            cmdlite.Parameters["@FactorFormula"].Value = sqldr1["FactorFormula"].ToString();
                            cmdlite.Parameters["@Factor"].Value = MainMod.drint(sqldr1["Factor"]);
                            cmdlite.Parameters["@AplicaRestauracao"].Value = MainMod.drint(sqldr1["AplicaRestauracao"]);
                            cmdlite.Parameters["@ProdutoAcabadoPreco"].Value = MainMod.drdecimal(sqldr1["ProdutoAcabadoPreco"]);
                            // Every field is converted explicitly here, so NULLs become "" or
                            // whatever drint and drdecimal return, never a raw NULL.
                            cmdlite.Parameters["@CtrlQuantidades"].Value = MainMod.drint(sqldr1["CtrlQuantidades"]);
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "Nomenclatura", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "Nomenclatura", exp.Message);
                }
            }
            #endregion

            //TabEventos
            #region Eventos

            try
            {
                // Events are copied by a sibling method with empty filters and false. Its
                // exceptions are reported as "exp_TabEventos ...".
                TabEventos_InsertRegistos(connsql, connlite, "", "", false);
            }
            catch (Exception exp)
            {
                cmdlite.Dispose();
                connlite.Close();
                connlite.Dispose();
                oldcmd.Dispose();
                connsql.Close();
                connsql.Dispose();
                return String.Format("exp_{0} {1}", "TabEventos", exp.Message);
            }
            #endregion

            //InventarioArmLoc
            #region InventarioArmLoc

            {
                sb = new StringBuilder();

                sb.Append("Select * ");
                sb.Append("From PDA_InventarioArmLoc with (nolock) ");
                // Inventory assignments not yet processed are copied: IsNull turns a NULL
                // Processado into 'N', so both NULL and 'N' rows go in and any other value is
                // skipped.
                sb.Append("Where isnull(Processado,'N')='N'  ");

                oldcmd.CommandText = sb.ToString();
                oldcmd.CommandTimeout = MainMod.cmdTimeout;
                cmdlite.Parameters.Clear();
                cmdlite.Parameters.Add("@Codigo", DbType.String);
                cmdlite.Parameters.Add("@Vendedor", DbType.String);
                cmdlite.Parameters.Add("@Armazem", DbType.String);
                cmdlite.Parameters.Add("@Localizacoes", DbType.String);
                cmdlite.Parameters.Add("@Processado", DbType.String);

                sb = new StringBuilder();
                sb.Append("Insert Into InventarioArmLoc (");
                sb.Append("Codigo, Vendedor,Armazem, Localizacoes, Processado ");
                sb.Append(") Values (");
                sb.Append("@Codigo, @Vendedor, @Armazem, @Localizacoes, @Processado ");
                sb.Append(")");

                cmdlite.CommandText = sb.ToString();
                try
                {
                    sqldr1 = oldcmd.ExecuteReader();

                    while (sqldr1.Read())
                    {
                        try
                        {
                            cmdlite.Parameters["@Codigo"].Value = sqldr1["Codigo"];
                            cmdlite.Parameters["@Vendedor"].Value = sqldr1["Vendedor"];
                            cmdlite.Parameters["@Armazem"].Value = sqldr1["Armazem"];
                            cmdlite.Parameters["@Localizacoes"].Value = sqldr1["Localizacoes"];
                            // Processado is copied raw, so a row that was NULL on the server stays
                            // NULL in SQLite even though the filter treated it as 'N'.
                            cmdlite.Parameters["@Processado"].Value = sqldr1["Processado"];
                            cmdlite.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            sqldr1.Close();
                            cmdlite.Dispose();
                            connlite.Close();
                            connlite.Dispose();
                            oldcmd.Dispose();
                            connsql.Close();
                            connsql.Dispose();
                            return String.Format("exp_{0} {1}", "InventarioArmLoc", exp.Message);
                        }
                    }
                    sqldr1.Close();
                }
                catch (Exception exp)
                {
                    cmdlite.Dispose();
                    connlite.Close();
                    connlite.Dispose();
                    oldcmd.Dispose();
                    connsql.Close();
                    connsql.Dispose();
                    return String.Format("exp_{0} {1}", "InventarioArmLoc", exp.Message);
                }
            }
            #endregion

            // On the success path everything is released in the same order as on failure, before
            // the file is touched.
            cmdlite.Dispose();
            connlite.Close();
            connlite.Dispose();
            oldcmd.Dispose();
            connsql.Close();
            connsql.Dispose();
            // connsql2 is still open here after the quantity-control section, so the State check
            // closes it before it is disposed.
            if (connsql2.State == ConnectionState.Open) connsql2.Close();
            connsql2.Dispose();
            // The rename runs only on this path, after the SQLite connection has been closed. It
            // drops the last three characters of db_filename, so "carga.db.zz" becomes "carga.db".
            // A name shorter than three characters makes Substring throw, and File.Move throws if
            // the target name already exists. Neither exception is caught here, so both reach the
            // caller.
            System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));

            // An empty string is the only success value; every other exit returns text.
            return "";
        }
    }
}
