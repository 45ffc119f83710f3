/*
 * Builds a SQLite database for one supplier server and one customer tax number, fills it from that
 * server's SQL Server company database, and returns the file as base64 text. SQLToVerba runs in a
 * fixed order: per-user settings, then the Config row, then clients, products, discounts, bonuses
 * and bonus tiers. Each step reads with a SqlDataReader and copies row by row through one reused
 * SQLite insert command. Later steps depend on state set earlier: the warehouse code, the
 * calculation year, the filter lists and the price decimals stored on MainMod. Failures inside the
 * guarded steps come back as text starting with exp_ rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using System.Windows.Forms;

using System.Data.SQLite;
using HtmlAgilityPack;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// Returns the base64 text of the filled SQLite file on success, or a message prefixed with
        /// exp_ on the handled failures, so callers must test that prefix rather than expect an
        /// exception. SupplierID selects the server entry, and ContCli is the tax number that
        /// restricts clients, discounts and bonuses.
        /// </summary>
        public string SQLToVerba(string pp, string ContCli, string SupplierID)
        {
            // Replaced by the base64 text only at the very end; each early exit returns its own
            // exp_ message instead.
            string result = "0";

            // These start empty and are filled in order: Utilizador from the settings rows,
            // Vendedor from the branch entry, and branch and anoCalculo from the Config row. The
            // later queries depend on all of them.
            String Vendedor = "";
            String Utilizador = "";
            String branch = "";
            String anoCalculo = "";

            // An unknown supplier key ends the call before any connection is created.
            if ( !MainMod.GetWelraNorServers().ContainsKey(SupplierID) )
            {
                return "exp_O Fornecedor Indicado não se encontra disponível neste endereço! Verifique as suas configurações.";
            }

            // The branch entry supplies the server, company code, login, encrypted password and
            // salesperson code used throughout the method.
            WelraNorServer myBranch = MainMod.GetWelraNorServers()[SupplierID];

            // Holds the per-user settings keyed by lower-cased Chave; it is read again later for
            // the filter lists and for the enviapvp price switches.
            Dictionary<String, ConfigValues> ModParams = new Dictionary<string,ConfigValues>();
            // The target database name is EuroGest followed by the branch's company code. The
            // password is decrypted through MainMod.DecryptData before it goes into the connection
            // string, and CriaDatabase later receives the same values.
            SqlConnection myConn = new SqlConnection(MainMod.ConnStrManual(myBranch.Server, "EuroGest" + myBranch.CodEmpresa, myBranch.Login, MainMod.DecryptData(myBranch.Pwd, MainMod.P.ToString())));

            try
            {
                // If the server cannot be reached, the driver's message is returned with the exp_
                // prefix, and nothing else has been created yet.
                myConn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            //Extrair Utilizador
            try
            {
                // Each step builds its own SqlCommand on the shared myConn with its own parameter
                // set, so names such as @Vendedor can be reused in later steps without clashing.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;
                // Reads the settings for form frmPDA_JOBS stored under the salesperson code. They
                // hold the utilizador key, the client and product filter values and the enviapvp
                // switches.
                cmd.CommandText = "Select Chave, Conteudo, TipoConteudo from UtilConfig_Div Where NomeForm='frmPDA_JOBS' and Utilizador=@Vendedor";
                // Typed as varchar with size 2, the same declaration used for the user and
                // salesperson codes in the Config query.
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = myBranch.Vendedor;

                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Keys are lower-cased so the later lookups of utilizador and enviapvp1 to
                    // enviapvp7 match regardless of stored case. Two Chave values that differ only
                    // in case produce the same key; Add then throws, and the catch below turns
                    // that into an exp_ message.
                    ModParams.Add(dr["Chave"].ToString().ToLower(), new ConfigValues(dr["Chave"].ToString(), dr["Conteudo"].ToString(), dr["TipoConteudo"].ToString()));
                }
                // The reader is closed before the next command runs on the same connection,
                // because an open SqlDataReader keeps the connection busy unless the connection
                // string enables multiple active result sets. Every later step follows the same
                // close-before-next order.
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // The connection is released here because no later step will run.
                myConn.Close();
                myConn.Dispose();
                return "exp_" + ex.Message;
            }

            // A missing utilizador setting leaves Utilizador empty, which the check below turns
            // into the not-found exit.
            if (ModParams.ContainsKey("utilizador"))
            {
                Utilizador = ModParams["utilizador"].Value.ToString();
            }

            // The salesperson comes from the branch entry, not from the settings rows.
            Vendedor = myBranch.Vendedor;

            // Trim means a value made only of spaces is treated as missing as well.
            if (Utilizador.Trim().Length == 0)
            {
                myConn.Close();
                myConn.Dispose();
                return "exp_Utilizador não encontrado no WelraNor";
            }

            string base64file = "";
            // CriaDatabase gets the salesperson and the same server credentials. It returns the
            // SQLite connection string and, through the ref argument, sets base64file to the path
            // of the file that is read back, encoded and deleted at the end.
            string myConnxstr = CriaDatabase(Vendedor, myBranch.Server, "EuroGest" + myBranch.CodEmpresa, ref base64file, myBranch.Login, MainMod.DecryptData(myBranch.Pwd, MainMod.P.ToString()));
            SQLiteConnection sqliteConn = new SQLiteConnection(myConnxstr);

            try
            {
                // An open failure returns before any data is copied; the SQL Server connection is
                // released first.
                sqliteConn.Open();
            }
            catch (Exception ex)
            {
                myConn.Close();
                myConn.Dispose();
                return "exp_" + ex.Message;
            }

            // With no rollback journal and synchronous off, each of the many single-row inserts
            // below skips a disk sync, at the cost that a crash midway may leave the file corrupt.
            // Synchronous is set back to 1 just before the connection closes, while the journal
            // mode is left as set here.
            SQLiteCommand cmdFast = new SQLiteCommand(sqliteConn);
            cmdFast.CommandText = "PRAGMA journal_mode = OFF";
            cmdFast.ExecuteNonQuery();
            cmdFast.CommandText = "PRAGMA synchronous = 0";
            cmdFast.ExecuteNonQuery();

            //Extrair Configurações
            try
            {
                // Set only when the Config query returns a row; it decides between the normal path
                // and the cleanup-and-fail exit below.
                Boolean RecordExists = false;
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;
                // Both codes are declared as varchar with size 2, like the salesperson parameter
                // in the settings query.
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;

                StringBuilder strConfig = new StringBuilder();
                // Joins the user's general settings to its warehouse row and to the salesperson
                // row. ParamGeral comes in through a full outer join on NumRegisto > 0, so the
                // company-wide decimals, year and name arrive on the same row. Because Armazens
                // and TabVendedor are inner joins, a warehouse or salesperson code with no
                // matching row yields no result and leads to the not-found exit.
                strConfig.Append("Select UtilConfGeral.Utilizador, UtilConfGeral.Armazem, UtilConfGeral.Precario as TipoPreco, ");
                strConfig.AppendLine("UtilConfGeral.PVP as Preco, ");
                strConfig.AppendLine("UtilConfGeral.Descontos as TipoDesconto, ");
                strConfig.AppendLine("UtilConfGeral.Desconto1, ");
                strConfig.AppendLine("UtilConfGeral.Desconto2, ");
                strConfig.AppendLine("UtilConfGeral.Desconto3 , ");
                strConfig.AppendLine("ParamGeral.CasaDecPreco as DecimaisPreco ,");
                strConfig.AppendLine("ParamGeral.CasaDecQuant as DecimaisQuantidade, ");
                strConfig.AppendLine("ParamGeral.CasaDec as DecimaisGeral, ");
                strConfig.AppendLine("ParamGeral.TabDescontosMandaDataVazia,");
                strConfig.AppendLine("ParamGeral.ZerarProduto, ");
                strConfig.AppendLine("ParamGeral.AnoCalculo, ");
                strConfig.AppendLine("Armazens.Descricao as ArmDesc, ");
                strConfig.AppendLine("Armazens.Linha1, ");
                strConfig.AppendLine("Armazens.Linha2, ");
                strConfig.AppendLine("Armazens.Linha3, ");
                strConfig.AppendLine("Armazens.Linha4, ");
                strConfig.AppendLine("Armazens.Linha5, ");
                strConfig.AppendLine("Armazens.Linha6, ");
                strConfig.AppendLine("Armazens.Linha7,");
                strConfig.AppendLine("ParamGeral.NomeEmpresa, ParamGeral.ContribuinteEmpresa,");
                strConfig.AppendLine("TabVendedor.Codigo as Vendedor, TabVendedor.Descricao as VendedorDesc");
                strConfig.AppendLine("from UtilConfGeral");
                strConfig.AppendLine("Inner Join Armazens on Armazens.Codigo = UtilConfGeral.Armazem");
                strConfig.AppendLine("Inner Join TabVendedor on TabVendedor.Codigo = @Vendedor ");
                strConfig.AppendLine("Full Outer Join ParamGeral on ParamGeral.NumRegisto > 0");
                strConfig.AppendLine("Where UtilConfGeral.Utilizador=@Utilizador");

                cmd.CommandText = strConfig.ToString();

                SqlDataReader dr = cmd.ExecuteReader();
                // Only the first row is used; if several ParamGeral rows match, the rest are
                // skipped.
                if (dr.Read())
                {
                    // Kept for the product step, where only stock movements with Ano at or after
                    // this year are counted.
                    anoCalculo = dr["anocalculo"].ToString();
                    RecordExists = true;
                    StringBuilder strInsert = new StringBuilder();
                    // The Config table gets exactly one row. Company name, warehouse, salesperson
                    // name, price and discount settings and the seven warehouse header lines come
                    // from the query row; fields with no server source get fixed values such as N
                    // or an empty string.
                    strInsert.Append("Insert into Config (NomeEmpresa,Armazem,VendedorNome,TabDescontosMandaDataVazia,TipoPreco,Preco,TipoDesconto,Desconto1,Desconto2,Desconto3,DecimaisPreco,DecimaisQuantidade,DecimaisGeral,Fornecedor_Contribuinte,Fornecedor_CodigoECN,AlteraPrecos,AlteraDescontos,TipoRec,UltNumeroRec,TipoRec1,UltNumeroRec1,MovimentaClientesBloqueados,EmpresaCab1,EmpresaCab2,EmpresaCab3,EmpresaCab4,EmpresaCab5,EmpresaCab6,EmpresaCab7,EliminaRecibos,AlteraNumerosRecibos,UltimaImportacao,UltimaExportacao, Comando)");
                    strInsert.Append(" Values (@NomeEmpresa,@Armazem,@VendedorNome,@TabDescontosMandaDataVazia,@TipoPreco,@Preco,@TipoDesconto,@Desconto1,@Desconto2,@Desconto3,@DecimaisPreco,@DecimaisQuantidade,@DecimaisGeral,@Fornecedor_Contribuinte,@Fornecedor_CodigoECN,@AlteraPrecos,@AlteraDescontos,@TipoRec,@UltNumeroRec,@TipoRec1,@UltNumeroRec1,@MovimentaClientesBloqueados,@EmpresaCab1,@EmpresaCab2,@EmpresaCab3,@EmpresaCab4,@EmpresaCab5,@EmpresaCab6,@EmpresaCab7,@EliminaRecibos,@AlteraNumerosRecibos,@UltimaImportacao,@UltimaExportacao, @Comando)");
                    SQLiteCommand cmdinsert = new SQLiteCommand();
                    cmdinsert.Connection = sqliteConn;
                    cmdinsert.CommandText = strInsert.ToString();
                    cmdinsert.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                    cmdinsert.Parameters.Add("@Armazem", DbType.String).Value = dr["Armazem"].ToString();
                    cmdinsert.Parameters.Add("@VendedorNome", DbType.String).Value = dr["VendedorDesc"].ToString();
                    cmdinsert.Parameters.Add("@TabDescontosMandaDataVazia", DbType.String, 1).Value = dr["TabDescontosMandaDataVazia"].ToString();
                    cmdinsert.Parameters.Add("@TipoPreco", DbType.String).Value = dr["TipoPreco"].ToString();
                    cmdinsert.Parameters.Add("@Preco", DbType.String).Value = dr["Preco"].ToString();
                    cmdinsert.Parameters.Add("@TipoDesconto", DbType.String).Value = dr["TipoDesconto"].ToString();
                    cmdinsert.Parameters.Add("@Desconto1", DbType.String).Value = dr["Desconto1"].ToString();
                    cmdinsert.Parameters.Add("@Desconto2", DbType.String).Value = dr["Desconto2"].ToString();
                    cmdinsert.Parameters.Add("@Desconto3", DbType.String).Value = dr["Desconto3"].ToString();
                    // MainMod.drint converts the reader value to an integer for each of the three
                    // decimal counts.
                    cmdinsert.Parameters.Add("@DecimaisPreco", DbType.Int16).Value = MainMod.drint(dr["DecimaisPreco"]);
                    cmdinsert.Parameters.Add("@DecimaisQuantidade", DbType.Int16).Value = MainMod.drint(dr["DecimaisQuantidade"]);
                    cmdinsert.Parameters.Add("@DecimaisGeral", DbType.Int16).Value = MainMod.drint(dr["DecimaisGeral"]);
                    // The company's own tax number is stored in the supplier tax-number field.
                    cmdinsert.Parameters.Add("@Fornecedor_Contribuinte", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                    cmdinsert.Parameters.Add("@Fornecedor_CodigoECN", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@AlteraPrecos", DbType.String).Value = "N";
                    cmdinsert.Parameters.Add("@AlteraDescontos", DbType.String).Value = "N";
                    cmdinsert.Parameters.Add("@TipoRec", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@UltNumeroRec", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@TipoRec1", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@UltNumeroRec1", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@MovimentaClientesBloqueados", DbType.String).Value = "N";
                    cmdinsert.Parameters.Add("@EmpresaCab1", DbType.String).Value = dr["Linha1"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab2", DbType.String).Value = dr["Linha2"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab3", DbType.String).Value = dr["Linha3"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab4", DbType.String).Value = dr["Linha4"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab5", DbType.String).Value = dr["Linha5"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab6", DbType.String).Value = dr["Linha6"].ToString();
                    cmdinsert.Parameters.Add("@EmpresaCab7", DbType.String).Value = dr["Linha7"].ToString();
                    // EliminaRecibos takes its value from the ZerarProduto column.
                    cmdinsert.Parameters.Add("@EliminaRecibos", DbType.String).Value = dr["ZerarProduto"].ToString();
                    cmdinsert.Parameters.Add("@AlteraNumerosRecibos", DbType.String).Value = "N";
                    cmdinsert.Parameters.Add("@UltimaImportacao", DbType.String).Value = "";
                    cmdinsert.Parameters.Add("@UltimaExportacao", DbType.String).Value = "";
                    // Comando stores the salesperson code.
                    cmdinsert.Parameters.Add("@Comando", DbType.String).Value = Vendedor;

                    // The command is disposed right after its single use.
                    cmdinsert.ExecuteNonQuery();
                    cmdinsert.Dispose();

                    // The product step reads these static MainMod fields when rounding the seven
                    // prices, so this step must finish before products are copied. Being static,
                    // they remain set on MainMod after this call returns.
                    MainMod.Config_DecimaisGeral = MainMod.drint(dr["DecimaisGeral"]);
                    MainMod.Config_DecimaisPreco = MainMod.drint(dr["DecimaisPreco"]);
                    MainMod.Config_DecimaisQuantidade = MainMod.drint(dr["DecimaisQuantidade"]);
                    // The user's warehouse code, which scopes the discount and bonus queries.
                    branch = dr["Armazem"].ToString();
                }
                dr.Close();
                dr.Dispose();

                // With no Config row, both connections are released and the partly built SQLite
                // file is deleted, ignoring any deletion error, before the error message is
                // returned.
                if (!RecordExists)
                {
                    myConn.Close();
                    myConn.Dispose();

                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    try
                    {
                        File.Delete(base64file);
                    }
                    catch
                    { 
                    
                    }
                    return "exp_Configurações do utilizador associado não enontradas";
                }
            }
            catch (Exception ex)
            {
                // Any exception in this step, including one raised by the Config insert, is
                // returned as an exp_ message.
                return "exp_" + ex.Message;
            }


            //Group and Family Mobile users
            StringBuilder cliGrupos = new StringBuilder();
            // Each builder collects a semicolon-terminated list such as A1;B2; for one client or
            // product attribute. A builder left empty means that attribute is not filtered at all.
            StringBuilder cliFamilias = new StringBuilder();
            StringBuilder cliSubFamilias = new StringBuilder();
            StringBuilder cliSituacoes = new StringBuilder();
            StringBuilder cliUtilizadores = new StringBuilder();
            StringBuilder prodGrupos = new StringBuilder();
            StringBuilder prodFamilias = new StringBuilder();
            StringBuilder prodSubFamilias = new StringBuilder();
            StringBuilder prodSituacoes = new StringBuilder();
            StringBuilder prodUtilizadores = new StringBuilder();

            // Places each setting in at most one list by the prefix of its key; the first matching
            // prefix wins and continue skips the rest. Keys with none of these prefixes, such as
            // utilizador or the enviapvp switches, are ignored. StartsWith is case-sensitive and
            // is applied to myValue.Key, so keys such as grupocliente1 and grupocliente2 both feed
            // the same list.
            foreach (ConfigValues myValue in ModParams.Values)
            {
                string key = myValue.Key;

                if (key.StartsWith("grupocliente"))
                {
                    cliGrupos.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("familiacliente"))
                {
                    cliFamilias.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("subfamiliacliente"))
                {
                    cliSubFamilias.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("situacaocliente"))
                {
                    cliSituacoes.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("utilizadorcliente"))
                {
                    cliUtilizadores.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("grupoproduto"))
                {
                    prodGrupos.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("familiaproduto"))
                {
                    prodFamilias.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("subfamiliaproduto"))
                {
                    prodSubFamilias.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }

                if (key.StartsWith("situacaoproduto"))
                {
                    prodSituacoes.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }
                if (key.StartsWith("utilizadorproduto"))
                {
                    prodUtilizadores.AppendFormat("{0};", myValue.Value.ToString());
                    continue;
                }
            }

            try
            {

                //Extrair Clientes
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;
                // Every exported client must carry exactly this tax number; the discount and bonus
                // steps apply the same ContCli in their own client joins.
                cmd.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 15).Value = ContCli;

                StringBuilder strEXTRACT = new StringBuilder();
                // Group, family and subfamily are exported as code, a space and the description,
                // so group A1 described as North becomes A1 North. CodigoPostal appends the first
                // TabPostal description for the postal code. The inner joins drop any client whose
                // situation, group, family or subfamily code has no matching row.
                strEXTRACT.Append("Select  CLIE.Codigo, CLIE.Descricao, Deferencia, Morada, Local as Localidade, ");
                strEXTRACT.AppendLine("Codpost + ' ' + (Select Top 1 TabPostal.Descricao from TabPostal where TabPostal.Codigo=Clie.CodPost ) as CodigoPostal, ");
                strEXTRACT.AppendLine("Contribuinte, TabSituacao.Movimenta as Situacao, Grupo + ' ' + TabGrupoCli.Descricao as Grupo,Familia + ' ' + TabFamCli.Descricao as Familia ,");
                strEXTRACT.AppendLine("Subfamilia + ' ' + TabSubFamCli.Descricao as SubFamilia,Telefone,Telemovel, Fax,Email,PrecoStock,LimiteCredito, ");
                strEXTRACT.AppendLine("Desconto1,Desconto2,Desconto3 ,CLIE.DecValor, CLIE.DecDesc,CLIE.DecIva,CLIE.DecMerLin, ");
                strEXTRACT.AppendLine("CLIE.DecDescLin,CLIE.DecIvaLin,CLIE.DecMerGeral,CLIE.DecDescGeral,CLIE.DecIvaGeral,");
                strEXTRACT.AppendLine("CLIE.DecTotalGeral,CLIE.ArreValor,CLIE.ArreDesc,CLIE.ArreIva,CLIE.ArreMerLin,");
                strEXTRACT.AppendLine("CLIE.ArreDescLin,CLIE.ArreIvaLin,CLIE.ArreMerGeral,CLIE.ArreDescGeral,CLIE.ArreIvaGeral,");
                strEXTRACT.AppendLine("CLIE.ArreTotalGeral,CLIE.FormulaIVA,CLIE.NumSercla,CLIE.Diversos,CLIE.CodPost,CLIE.CondPag ");
                strEXTRACT.AppendLine("From Clientes as CLIE  ");
                strEXTRACT.AppendLine("inner join TabSituacao on TabSituacao.Codigo=CLIE.Situacao ");
                strEXTRACT.AppendLine("inner join TabGrupoCli on TabGrupoCli.Codigo=CLIE.Grupo ");
                strEXTRACT.AppendLine("inner join TabFamCli on TabFamCli.Codigo=CLIE.Familia ");
                strEXTRACT.AppendLine("inner join TabSubFamCli on TabSubFamCli.Codigo=CLIE.SubFamilia  ");
                // Only clients whose situation row has Movimenta equal to 1 are exported; the
                // optional list filters below are appended with and.
                strEXTRACT.AppendLine("Where TabSituacao.Movimenta=1 and CLIE.Contribuinte=@Contribuinte ");

                if (cliGrupos.Length > 0)
                {
                    // CharIndex looks for the code followed by a semicolon inside the list. Group
                    // A1 is found in A1;B2; at position 1 and the client is kept, while C3 gives 0
                    // and the client is left out. The parameter is added only together with its
                    // clause, so the SQL never references an undeclared name.
                    strEXTRACT.AppendLine("and CharIndex(Clie.Grupo + ';', @ListaGrupos) > 0 ");
                    cmd.Parameters.Add("@ListaGrupos", SqlDbType.VarChar, 8000).Value = cliGrupos.ToString();
                }

                if (cliFamilias.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(Clie.Familia + ';', @ListaFamilias) > 0 ");
                    cmd.Parameters.Add("@ListaFamilias", SqlDbType.VarChar, 8000).Value = cliFamilias.ToString();
                }

                if (cliSubFamilias.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(Clie.SubFamilia + ';', @ListaSubFamilias) > 0 ");
                    cmd.Parameters.Add("@ListaSubFamilias", SqlDbType.VarChar, 8000).Value = cliSubFamilias.ToString();
                }

                if (cliSituacoes.Length > 0)
                {
                    // The situation filter compares the client's own Situacao code, not the
                    // Movimenta value selected above.
                    strEXTRACT.AppendLine("and CharIndex(Clie.Situacao + ';', @ListaSituacao) > 0 ");
                    cmd.Parameters.Add("@ListaSituacao", SqlDbType.VarChar, 8000).Value = cliSituacoes.ToString();
                }

                if (cliUtilizadores.Length > 0)
                {
                    // Client ownership is checked against each client's Vendedor column.
                    strEXTRACT.AppendLine("and CharIndex(Clie.Vendedor + ';', @ListaVendedor) > 0 ");
                    cmd.Parameters.Add("@ListaVendedor", SqlDbType.VarChar, 8000).Value = cliUtilizadores.ToString();
                }

                // The text is fixed only after all optional clauses have been appended.
                cmd.CommandText = strEXTRACT.ToString();

                //Insert SQLite
                SQLiteCommand cmdinsert = new SQLiteCommand();
                // One insert command with typed parameters is built once and reused for every row;
                // inside the loop only the parameter values change.
                cmdinsert.Connection = sqliteConn;
                cmdinsert.Parameters.Add("@Codigo", DbType.String);
                cmdinsert.Parameters.Add("@Descricao", DbType.String);
                cmdinsert.Parameters.Add("@Deferencia", DbType.String);
                cmdinsert.Parameters.Add("@Morada", DbType.String);
                cmdinsert.Parameters.Add("@Localidade", DbType.String);
                cmdinsert.Parameters.Add("@CodigoPostal", DbType.String);
                cmdinsert.Parameters.Add("@Grupo", DbType.String);
                cmdinsert.Parameters.Add("@Familia", DbType.String);
                cmdinsert.Parameters.Add("@SubFamilia", DbType.String);
                cmdinsert.Parameters.Add("@Contribuinte", DbType.String);
                cmdinsert.Parameters.Add("@Situacao", DbType.String);
                cmdinsert.Parameters.Add("@Telefone", DbType.String);
                cmdinsert.Parameters.Add("@Telemovel", DbType.String);
                cmdinsert.Parameters.Add("@Fax", DbType.String);
                cmdinsert.Parameters.Add("@Email", DbType.String);
                cmdinsert.Parameters.Add("@LimiteCredito", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto1", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto2", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto3", DbType.Currency);
                cmdinsert.Parameters.Add("@Precario", DbType.String);
                cmdinsert.Parameters.Add("@Saldo", DbType.Currency);
                cmdinsert.Parameters.Add("@DecValor", DbType.Int16);
                cmdinsert.Parameters.Add("@DecDesc", DbType.Int16);
                cmdinsert.Parameters.Add("@DecIva", DbType.Int16);
                cmdinsert.Parameters.Add("@DecMerLin", DbType.Int16);
                cmdinsert.Parameters.Add("@DecDescLin", DbType.Int16);
                cmdinsert.Parameters.Add("@DecIvaLin", DbType.Int16);
                cmdinsert.Parameters.Add("@DecMerGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@DecDescGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@DecIvaGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@DecTotalGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreValor", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreDesc", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreIva", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreMerLin", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreDescLin", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreIvaLin", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreMerGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreDescGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreIvaGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@ArreTotalGeral", DbType.Int16);
                cmdinsert.Parameters.Add("@FormulaIVA", DbType.Int16);

                // The column list and the Values list must keep the same order and count. Adding a
                // field means changing both lists, the parameter declarations above and the
                // assignments in the loop.
                StringBuilder strInsert = new StringBuilder();
                strInsert.Append("Insert into Clientes (Codigo,Descricao,Deferencia,Morada,Localidade,CodigoPostal,Grupo,Familia,SubFamilia,");
                strInsert.Append("Contribuinte,Situacao,Telefone,Telemovel,Fax,Email,");
                strInsert.Append("LimiteCredito,Desconto1,Desconto2,Desconto3,Precario,Saldo, ");
                strInsert.Append("DecValor, DecDesc, DecIva, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                strInsert.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, ArreValor, ArreDesc, ArreIva, ");
                strInsert.Append("ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ");
                strInsert.Append("ArreTotalGeral, FormulaIVA)");
                strInsert.Append("Values (@Codigo,@Descricao,@Deferencia,@Morada,@Localidade,@CodigoPostal,@Grupo,@Familia,@SubFamilia,");
                strInsert.Append("@Contribuinte,@Situacao,@Telefone,@Telemovel,@Fax,@Email,");
                strInsert.Append("@LimiteCredito,@Desconto1,@Desconto2,@Desconto3,@Precario,@Saldo, ");
                strInsert.Append("@DecValor, @DecDesc, @DecIva, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                strInsert.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @ArreValor, @ArreDesc, @ArreIva, ");
                strInsert.Append("@ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, ");
                strInsert.Append("@ArreTotalGeral, @FormulaIVA)");

                cmdinsert.CommandText = strInsert.ToString();

                // Rows are streamed: each one read from SQL Server is inserted into SQLite before
                // the next is read.
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Text columns go through ToString, so a NULL from SQL Server arrives as an
                    // empty string.
                    cmdinsert.Parameters["@Codigo"].Value = dr["codigo"].ToString();
                    cmdinsert.Parameters["@Descricao"].Value = dr["descricao"].ToString();
                    cmdinsert.Parameters["@Deferencia"].Value = dr["Deferencia"].ToString();
                    cmdinsert.Parameters["@Morada"].Value = dr["Morada"].ToString();
                    cmdinsert.Parameters["@Localidade"].Value = dr["Localidade"].ToString();
                    cmdinsert.Parameters["@CodigoPostal"].Value = dr["CodigoPostal"].ToString();
                    cmdinsert.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                    cmdinsert.Parameters["@Familia"].Value = dr["Familia"].ToString();
                    cmdinsert.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();
                    cmdinsert.Parameters["@Contribuinte"].Value = dr["Contribuinte"].ToString();
                    cmdinsert.Parameters["@Situacao"].Value = dr["Situacao"].ToString();
                    cmdinsert.Parameters["@Telefone"].Value = dr["Telefone"].ToString();
                    cmdinsert.Parameters["@Telemovel"].Value = dr["Telemovel"].ToString();
                    cmdinsert.Parameters["@Fax"].Value = dr["Fax"].ToString();
                    cmdinsert.Parameters["@Email"].Value = dr["Email"].ToString();
                    // The credit limit is passed as text into a Currency parameter.
                    cmdinsert.Parameters["@LimiteCredito"].Value = dr["LimiteCredito"].ToString();
                    // The three client discounts are converted with MainMod.drdecimal.
                    cmdinsert.Parameters["@Desconto1"].Value = MainMod.drdecimal(dr["Desconto1"]);
                    cmdinsert.Parameters["@Desconto2"].Value = MainMod.drdecimal(dr["Desconto2"]);
                    cmdinsert.Parameters["@Desconto3"].Value = MainMod.drdecimal(dr["Desconto3"]);
                    // The client's PrecoStock value is stored in the Precario column.
                    cmdinsert.Parameters["@Precario"].Value = dr["PrecoStock"].ToString();
                    // The balance is always written as 0; it is not read from the server.
                    cmdinsert.Parameters["@Saldo"].Value = 0;
                    // Every decimal-place and rounding setting of the client is converted with
                    // MainMod.drint.
                    cmdinsert.Parameters["@DecValor"].Value = MainMod.drint(dr["DecValor"]);
                    cmdinsert.Parameters["@DecDesc"].Value = MainMod.drint(dr["DecDesc"]);
                    cmdinsert.Parameters["@DecIva"].Value = MainMod.drint(dr["DecIva"]);
                    cmdinsert.Parameters["@DecMerLin"].Value = MainMod.drint(dr["DecMerLin"]);
                    cmdinsert.Parameters["@DecDescLin"].Value = MainMod.drint(dr["DecDescLin"]);
                    cmdinsert.Parameters["@DecIvaLin"].Value = MainMod.drint(dr["DecIvaLin"]);
                    cmdinsert.Parameters["@DecMerGeral"].Value = MainMod.drint(dr["DecMerGeral"]);
                    cmdinsert.Parameters["@DecDescGeral"].Value = MainMod.drint(dr["DecDescGeral"]);
                    cmdinsert.Parameters["@DecIvaGeral"].Value = MainMod.drint(dr["DecIvaGeral"]);
                    cmdinsert.Parameters["@DecTotalGeral"].Value = MainMod.drint(dr["DecTotalGeral"]);
                    cmdinsert.Parameters["@ArreValor"].Value = MainMod.drint(dr["ArreValor"]);
                    cmdinsert.Parameters["@ArreDesc"].Value = MainMod.drint(dr["ArreDesc"]);
                    cmdinsert.Parameters["@ArreIva"].Value = MainMod.drint(dr["ArreIva"]);
                    cmdinsert.Parameters["@ArreMerLin"].Value = MainMod.drint(dr["ArreMerLin"]);
                    cmdinsert.Parameters["@ArreDescLin"].Value = MainMod.drint(dr["ArreDescLin"]);
                    cmdinsert.Parameters["@ArreIvaLin"].Value = MainMod.drint(dr["ArreIvaLin"]);
                    cmdinsert.Parameters["@ArreMerGeral"].Value = MainMod.drint(dr["ArreMerGeral"]);
                    cmdinsert.Parameters["@ArreDescGeral"].Value = MainMod.drint(dr["ArreDescGeral"]);
                    cmdinsert.Parameters["@ArreIvaGeral"].Value = MainMod.drint(dr["ArreIvaGeral"]);
                    cmdinsert.Parameters["@ArreTotalGeral"].Value = MainMod.drint(dr["ArreTotalGeral"]);
                    cmdinsert.Parameters["@FormulaIVA"].Value = MainMod.drint(dr["FormulaIVA"]);

                    cmdinsert.ExecuteNonQuery();
                }
                cmdinsert.Dispose();
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // A failure here returns at once; the file, with Config and any clients already
                // inserted, is not returned.
                return "exp_" + ex.Message;
            }


            //Extrair Produtos
            try
            {

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;

                // The year from the Config row, declared as varchar with size 4, bounds both stock
                // subqueries.
                cmd.Parameters.Add("@AnoCalculo", SqlDbType.VarChar, 4).Value = anoCalculo;


                StringBuilder strEXTRACT = new StringBuilder();
                // As with clients, group, family and subfamily are exported as code plus
                // description. Tax inclusion and the rate come from the product's IvaTabVenda
                // entry in TabIva.
                strEXTRACT.Append("Select PRDT.Codigo, PRDT.Descricao, TabSituacao.Movimenta as Situacao, ");
                strEXTRACT.AppendLine("Grupo + ' ' + TabGrupoPro.Descricao as Grupo,Familia + ' ' + TabFamPro.Descricao as Familia ,Subfamilia + ' ' + TabSubFamPro.Descricao as SubFamilia, ");
                strEXTRACT.AppendLine("UnidadeVenda as Unidade, TabIva.Incluido as  IvaIncluido, ");
                strEXTRACT.AppendLine("TabIva.Taxa as TaxaIva , ");
                strEXTRACT.AppendLine("PrecoVenda1, PrecoVenda2 ,PrecoVenda3 ,PrecoVenda4 ,PrecoVenda5 ,PrecoVenda6 ,PrecoVenda7,");
                strEXTRACT.AppendLine("DescontoVenda1,DescontoVenda2,DescontoVenda3, ");
                // The three cost columns are selected as the constant 0, so the cost fields in
                // SQLite always hold zero.
                strEXTRACT.AppendLine("PRDT.Lote, PRDT.QtyConverteEtiquetas, 0 as UltPrecoCompra ,0 as UltPrecoCusto ,0 as PrecoMedioCusto, ");

                // Stock is the sum of QuantNormal over E+ and S- movements minus the sum over S+
                // and E- movements, counting only rows with Ano at or after AnoCalculo. IsNull
                // turns a product with no movements into 0; for example, 10 in the first group and
                // 3 in the second gives 7. NoLock reads without waiting on other transactions'
                // locks.
                strEXTRACT.AppendLine("((Select IsNull(Sum(QuantNormal),0) from MovProduto With (NoLock) where MovProduto.Codigo=PRDT.Codigo ");
                strEXTRACT.AppendLine("and (MovProduto.AfectaSTK='E+' or MovProduto.AfectaSTK='S-') and Ano>=@AnoCalculo )- ");
                strEXTRACT.AppendLine("(Select IsNull(Sum(QuantNormal),0) from MovProduto With (NoLock) where MovProduto.Codigo=PRDT.Codigo ");
                strEXTRACT.AppendLine("and (MovProduto.AfectaSTK='S+' or MovProduto.AfectaSTK='E-') ");
                strEXTRACT.AppendLine("and Ano>=@AnoCalculo)) as Existencia ");

                // A missing tax value becomes 0.
                strEXTRACT.AppendLine(",ValorImposto=IsNull(PRDT.ValorImposto,0), ");
                strEXTRACT.AppendLine("PRDT.IvaTabVenda, MImagem=0x ");
                strEXTRACT.AppendLine("From Produtos as PRDT With (NoLock) ");
                strEXTRACT.AppendLine("inner join TabSituacao on TabSituacao.Codigo=PRDT.Situacao ");
                strEXTRACT.AppendLine("inner join TabIva on TabIva.Codigo=PRDT.IvaTabVenda ");
                strEXTRACT.AppendLine("inner join TabGrupoPro on TabGrupoPro.Codigo=PRDT.Grupo ");
                strEXTRACT.AppendLine("inner join TabFamPro on TabFamPro.Codigo=PRDT.Familia ");
                strEXTRACT.AppendLine("inner join TabSubFamPro on TabSubFamPro.Codigo=PRDT.SubFamilia  ");

                // Only products whose situation has Movimenta equal to 1 are exported; the list
                // filters below use the same CharIndex membership test as the client step.
                strEXTRACT.AppendLine("Where tabsituacao.Movimenta = 1");

                if (prodGrupos.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(PRDT.Grupo + ';', @ListaGrupos) > 0 ");
                    cmd.Parameters.Add("@ListaGrupos", SqlDbType.VarChar, 8000).Value = prodGrupos.ToString();
                }

                if (prodFamilias.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(PRDT.Familia + ';', @ListaFamilias) > 0 ");
                    cmd.Parameters.Add("@ListaFamilias", SqlDbType.VarChar, 8000).Value = prodFamilias.ToString();
                }

                if (prodSubFamilias.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(PRDT.SubFamilia + ';', @ListaSubFamilias) > 0 ");
                    cmd.Parameters.Add("@ListaSubFamilias", SqlDbType.VarChar, 8000).Value = prodSubFamilias.ToString();
                }

                if (prodSituacoes.Length > 0)
                {
                    strEXTRACT.AppendLine("and CharIndex(PRDT.Situacao + ';', @ListaSituacao) > 0 ");
                    cmd.Parameters.Add("@ListaSituacao", SqlDbType.VarChar, 8000).Value = prodSituacoes.ToString();
                }

                if (prodUtilizadores.Length > 0)
                {
                    // Product ownership is checked against VendedorHabitual.
                    strEXTRACT.AppendLine("and CharIndex(PRDT.VendedorHabitual + ';', @ListaVendedor) > 0 ");
                    cmd.Parameters.Add("@ListaVendedor", SqlDbType.VarChar, 8000).Value = prodUtilizadores.ToString();
                }

                cmd.CommandText = strEXTRACT.ToString();

                //Insert SQLite
                SQLiteCommand cmdinsert = new SQLiteCommand();
                // Built once and reused for every product, as in the client step.
                cmdinsert.Connection = sqliteConn;
                cmdinsert.Parameters.Add("@Codigo", DbType.String);
                cmdinsert.Parameters.Add("@Descricao", DbType.String);
                cmdinsert.Parameters.Add("@Situacao", DbType.String);
                cmdinsert.Parameters.Add("@Unidade", DbType.String);
                cmdinsert.Parameters.Add("@IvaIncluido", DbType.String);
                cmdinsert.Parameters.Add("@Grupo", DbType.String);
                cmdinsert.Parameters.Add("@Familia", DbType.String);
                cmdinsert.Parameters.Add("@SubFamilia", DbType.String);
                cmdinsert.Parameters.Add("@TaxaIva", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda1", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda2", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda3", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda4", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda5", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda6", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoVenda7", DbType.Currency);
                cmdinsert.Parameters.Add("@UltPrecoCusto", DbType.Currency);
                cmdinsert.Parameters.Add("@UltPrecoCompra", DbType.Currency);
                cmdinsert.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto1", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto2", DbType.Currency);
                cmdinsert.Parameters.Add("@Desconto3", DbType.Currency);
                cmdinsert.Parameters.Add("@Lote", DbType.String);
                cmdinsert.Parameters.Add("@Existencia", DbType.Currency);
                cmdinsert.Parameters.Add("@QtyConverteEtiquetas", DbType.Currency);
                cmdinsert.Parameters.Add("@ValorImposto", DbType.Currency);
                // ParaCriar is always written as 0 for products coming from the server.
                cmdinsert.Parameters.Add("@ParaCriar", DbType.Int16);


                StringBuilder strInsert = new StringBuilder();
                strInsert.Append("Insert into Produtos (Codigo,Descricao,Situacao,Unidade,IvaIncluido,TaxaIva,Grupo,Familia,Subfamilia,");
                strInsert.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7,Desconto1,Desconto2,Desconto3,");
                strInsert.Append("Lote,Existencia,QtyConverteEtiquetas,UltPrecoCusto,UltPrecoCompra,PrecoMedioCusto,ValorImposto, ParaCriar)");
                strInsert.Append(" Values (");
                strInsert.Append("@Codigo,@Descricao,@Situacao,@Unidade,@IvaIncluido,@TaxaIva,@Grupo,@Familia,@Subfamilia,@PrecoVenda1,");
                strInsert.Append("@PrecoVenda2,@PrecoVenda3,@PrecoVenda4,@PrecoVenda5,@PrecoVenda6,@PrecoVenda7,@Desconto1,@Desconto2,@Desconto3,");
                strInsert.Append("@Lote,@Existencia,@QtyConverteEtiquetas,@UltPrecoCusto,@UltPrecoCompra,@PrecoMedioCusto,@ValorImposto, @ParaCriar)");
                cmdinsert.CommandText = strInsert.ToString();

                // Streamed like the clients: each product is transformed and inserted before the
                // next row is read.
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codArt = dr["codigo"].ToString();
                    string desArt = dr["descricao"].ToString();
                    // The tax rate and the seven sale prices are converted to decimal so they can
                    // be made net and rounded below.
                    Decimal ivaArt = MainMod.drdecimal(dr["TaxaIva"]);
                    Decimal puc1 = MainMod.drdecimal(dr["PrecoVenda1"]);
                    Decimal puc2 = MainMod.drdecimal(dr["PrecoVenda2"]);
                    Decimal puc3 = MainMod.drdecimal(dr["PrecoVenda3"]);
                    Decimal puc4 = MainMod.drdecimal(dr["PrecoVenda4"]);
                    Decimal puc5 = MainMod.drdecimal(dr["PrecoVenda5"]);
                    Decimal puc6 = MainMod.drdecimal(dr["PrecoVenda6"]);
                    Decimal puc7 = MainMod.drdecimal(dr["PrecoVenda7"]);
                    // The flag is compared as text, so only a value whose text is exactly 1 counts
                    // as tax included.
                    string ivaIncl = dr["IvaIncluido"].ToString();

                    // Tax-included prices become net prices by dividing by 1 plus the rate over
                    // 100; for example, 123 with a rate of 23 becomes 123 / 1.23 = 100.
                    if (ivaIncl == "1")
                    {
                        puc1 = puc1 / ((ivaArt / 100) + 1);
                        puc2 = puc2 / ((ivaArt / 100) + 1);
                        puc3 = puc3 / ((ivaArt / 100) + 1);
                        puc4 = puc4 / ((ivaArt / 100) + 1);
                        puc5 = puc5 / ((ivaArt / 100) + 1);
                        puc6 = puc6 / ((ivaArt / 100) + 1);
                        puc7 = puc7 / ((ivaArt / 100) + 1);
                    }

                    // Each price slot N is kept only when an enviapvpN setting exists and its
                    // value equals 1; a missing or different value sets that price to 0. With no
                    // enviapvp settings at all, every price reaches SQLite as 0. The same test
                    // repeats for slots 2 to 7.
                    if (ModParams.ContainsKey("enviapvp1"))
                    {
                        if (!((int)ModParams["enviapvp1"].Value == 1))
                            puc1 = 0;
                    }
                    else
                        puc1 = 0;

                    if (ModParams.ContainsKey("enviapvp2"))
                    {
                        if (!((int)ModParams["enviapvp2"].Value == 1))
                            puc2 = 0;
                    }
                    else
                        puc2 = 0;

                    if (ModParams.ContainsKey("enviapvp3"))
                    {
                        if (!((int)ModParams["enviapvp3"].Value == 1))
                            puc3 = 0;
                    }
                    else
                        puc3 = 0;

                    if (ModParams.ContainsKey("enviapvp4"))
                    {
                        if (!((int)ModParams["enviapvp4"].Value == 1))
                            puc4 = 0;
                    }
                    else
                        puc4 = 0;

                    if (ModParams.ContainsKey("enviapvp5"))
                    {
                        if (!((int)ModParams["enviapvp5"].Value == 1))
                            puc5 = 0;
                    }
                    else
                        puc5 = 0;

                    if (ModParams.ContainsKey("enviapvp6"))
                    {
                        if (!((int)ModParams["enviapvp6"].Value == 1))
                            puc6 = 0;
                    }
                    else
                        puc6 = 0;

                    if (ModParams.ContainsKey("enviapvp7"))
                    {
                        if (!((int)ModParams["enviapvp7"].Value == 1))
                            puc7 = 0;
                    }
                    else
                        puc7 = 0;

                    cmdinsert.Parameters["@Codigo"].Value = codArt;
                    cmdinsert.Parameters["@Descricao"].Value = desArt;
                    // Values passed as the raw reader object keep SQL Server NULLs as database
                    // NULL, unlike the ToString columns, which turn NULL into empty text.
                    cmdinsert.Parameters["@Situacao"].Value = dr["Situacao"];
                    cmdinsert.Parameters["@Unidade"].Value = dr["Unidade"];
                    cmdinsert.Parameters["@IvaIncluido"].Value = dr["IvaIncluido"];
                    cmdinsert.Parameters["@Grupo"].Value = dr["Grupo"];
                    cmdinsert.Parameters["@Familia"].Value = dr["Familia"];
                    cmdinsert.Parameters["@SubFamilia"].Value = dr["SubFamilia"];
                    // The original rate is stored even when the prices above were made net.
                    cmdinsert.Parameters["@TaxaIva"].Value = dr["TaxaIva"];
                    // Each price is rounded through MainMod.ArredondaVal using the price decimals
                    // set in the Config step, which is why that step must run first.
                    cmdinsert.Parameters["@PrecoVenda1"].Value = MainMod.ArredondaVal(puc1, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda2"].Value = MainMod.ArredondaVal(puc2, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda3"].Value = MainMod.ArredondaVal(puc3, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda4"].Value = MainMod.ArredondaVal(puc4, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda5"].Value = MainMod.ArredondaVal(puc5, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda6"].Value = MainMod.ArredondaVal(puc6, MainMod.Config_DecimaisPreco,1);
                    cmdinsert.Parameters["@PrecoVenda7"].Value = MainMod.ArredondaVal(puc7, MainMod.Config_DecimaisPreco,1);
                    // These three are always 0 because the query selects them as constants.
                    cmdinsert.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(dr["UltPrecoCusto"]);
                    cmdinsert.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(dr["UltPrecoCompra"]);
                    cmdinsert.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(dr["PrecoMedioCusto"]);
                    cmdinsert.Parameters["@Desconto1"].Value = dr["DescontoVenda1"];
                    cmdinsert.Parameters["@Desconto2"].Value = dr["DescontoVenda2"];
                    cmdinsert.Parameters["@Desconto3"].Value = dr["DescontoVenda3"];
                    cmdinsert.Parameters["@Lote"].Value = dr["Lote"];
                    // Stock from the subquery difference above, converted to decimal.
                    cmdinsert.Parameters["@Existencia"].Value = MainMod.drdecimal(dr["Existencia"]);
                    cmdinsert.Parameters["@QtyConverteEtiquetas"].Value = dr["QtyConverteEtiquetas"];
                    cmdinsert.Parameters["@ValorImposto"].Value = dr["ValorImposto"];
                    cmdinsert.Parameters["@ParaCriar"].Value = 0;
                    cmdinsert.ExecuteNonQuery();
                }
                // Disposed only after the loop; the reader is closed next so the connection is
                // free for the discount query.
                cmdinsert.Dispose();
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            try
            {
                //Extrair Descontos
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;

                // The tax number, declared here with size 30, keeps only discounts whose client
                // has this number.
                cmd.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = ContCli;
                // Wrapped in % so the LIKE matches any Armazem text containing the branch code;
                // branch 01 matches 01 and also 001. @ArmSelect carries the plain code, which
                // replaces the source Armazem in the exported rows.
                cmd.Parameters.Add("@Armazem", SqlDbType.Text).Value = "%" + branch + "%";
                cmd.Parameters.Add("@ArmSelect", SqlDbType.VarChar, 3).Value = branch;

                StringBuilder strEXTRACT = new StringBuilder();
                // The first half keeps discounts whose DataFinal is today or later. It compares
                // text against today's date built as year-month-day with zero-padded month and
                // day, so string order follows date order. The second half adds discounts with an
                // empty start or end date, and UNION removes rows found by both halves.
                strEXTRACT.Append("Select Cliente,Produto,@ArmSelect as Armazem, DataInicial,DataFinal,PrecoDesc, ");
                strEXTRACT.AppendLine("PrecoDigit,Desc1Digit,Desc2Digit,Desc3Digit,DescCli,DescPro,PrecoPro  ");
                strEXTRACT.AppendLine("From TabDescontos ");
                strEXTRACT.AppendLine("Inner Join Produtos on (Produtos.Codigo=TabDescontos.Produto) ");
                // Through the two inner joins, only discounts whose client has the given tax
                // number and whose product exists in Produtos are kept.
                strEXTRACT.AppendLine("Inner Join Clientes on (Clientes.Codigo = TabDescontos.Cliente and  Clientes.Contribuinte = @Contribuinte )  ");
                strEXTRACT.AppendLine("where TabDescontos.Armazem LIKE @armazem ");
                strEXTRACT.AppendLine("and DataFinal>=convert(varchar (4), year(getdate())) + '-' + right( '0'+ convert(varchar (2), month(getDate())),2) + '-' + right( '0'+ convert(varchar (2), day(getDate())),2) ");
                strEXTRACT.AppendLine("union ");
                strEXTRACT.AppendLine("Select Cliente,Produto, @ArmSelect as Armazem, DataInicial,DataFinal,PrecoDesc, ");
                strEXTRACT.AppendLine("PrecoDigit,Desc1Digit,Desc2Digit,Desc3Digit,DescCli,DescPro,PrecoPro  ");
                strEXTRACT.AppendLine("From TabDescontos ");
                strEXTRACT.AppendLine("Inner Join Produtos on (Produtos.Codigo=TabDescontos.Produto) ");
                strEXTRACT.AppendLine("Inner Join Clientes on (Clientes.Codigo = TabDescontos.Cliente and  Clientes.Contribuinte = @Contribuinte )  ");
                strEXTRACT.AppendLine("where TabDescontos.Armazem LIKE @armazem and (DataInicial='' or DataFinal='') ");
                cmd.CommandText = strEXTRACT.ToString();

                //Insert SQLite
                SQLiteCommand cmdinsert = new SQLiteCommand();
                cmdinsert.Connection = sqliteConn;
                cmdinsert.Parameters.Add("@Cliente", DbType.String);
                cmdinsert.Parameters.Add("@Produto", DbType.String);
                cmdinsert.Parameters.Add("@Armazem", DbType.String);
                cmdinsert.Parameters.Add("@DataInicial", DbType.String);
                cmdinsert.Parameters.Add("@DataFinal", DbType.String);
                cmdinsert.Parameters.Add("@PrecoDesc", DbType.String);
                cmdinsert.Parameters.Add("@PrecoDigit", DbType.Currency);
                cmdinsert.Parameters.Add("@Desc1Digit", DbType.Currency);
                cmdinsert.Parameters.Add("@Desc2Digit", DbType.Currency);
                cmdinsert.Parameters.Add("@Desc3Digit", DbType.Currency);
                cmdinsert.Parameters.Add("@DescCli", DbType.String);
                cmdinsert.Parameters.Add("@DescPro", DbType.String);
                cmdinsert.Parameters.Add("@PrecoPro", DbType.String);

                // The insert mirrors the selected columns one to one.
                StringBuilder strInsert = new StringBuilder();
                strInsert.Append("Insert into TabDescontos (Cliente,Produto,Armazem,DataInicial,DataFinal,PrecoDesc,PrecoDigit,Desc1Digit,Desc2Digit,Desc3Digit,DescCli,DescPro,PrecoPro)");
                strInsert.Append(" Values (@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@PrecoDesc,@PrecoDigit,@Desc1Digit,@Desc2Digit,@Desc3Digit,@DescCli,@DescPro,@PrecoPro)");

                cmdinsert.CommandText = strInsert.ToString();

                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    cmdinsert.Parameters["@Cliente"].Value = dr["Cliente"].ToString();
                    cmdinsert.Parameters["@Produto"].Value = dr["Produto"].ToString();
                    cmdinsert.Parameters["@Armazem"].Value = dr["Armazem"].ToString();
                    cmdinsert.Parameters["@DataInicial"].Value = dr["DataInicial"].ToString();
                    cmdinsert.Parameters["@DataFinal"].Value = dr["DataFinal"].ToString();
                    cmdinsert.Parameters["@PrecoDesc"].Value = dr["PrecoDesc"].ToString();
                    // The entered price and the three entered discounts are converted with
                    // MainMod.drdecimal; the other fields go in as text.
                    cmdinsert.Parameters["@PrecoDigit"].Value = MainMod.drdecimal(dr["PrecoDigit"]);
                    cmdinsert.Parameters["@Desc1Digit"].Value = MainMod.drdecimal(dr["Desc1Digit"]);
                    cmdinsert.Parameters["@Desc2Digit"].Value = MainMod.drdecimal(dr["Desc2Digit"]);
                    cmdinsert.Parameters["@Desc3Digit"].Value = MainMod.drdecimal(dr["Desc3Digit"]);
                    cmdinsert.Parameters["@DescCli"].Value = dr["DescCli"].ToString();
                    cmdinsert.Parameters["@DescPro"].Value = dr["DescPro"].ToString();
                    cmdinsert.Parameters["@PrecoPro"].Value = dr["PrecoPro"].ToString();
                    cmdinsert.ExecuteNonQuery();
                }
                cmdinsert.Dispose();
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // A failure in the discount step returns at once, before any bonus is read.
                return "exp_" + ex.Message;
            }

            //Extrair Bonus
            List<string> lstBonus = new List<string>();
            // lstBonus records the code of every bonus row copied; the tier step after this one
            // walks it to fetch each code's TabBonusPatamares rows.
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myConn;
                cmd.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = ContCli;
                // Here the warehouse is matched exactly with size 3, and an empty Armazem means
                // the bonus applies to every warehouse.
                cmd.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = branch;

                StringBuilder strEXTRACT = new StringBuilder();
                // The first half keeps bonuses with an empty start or end date, and the second
                // keeps those whose DataFinal is today or later, with the date built as in the
                // discount query. Both halves require a client with the given tax number and an
                // existing product. Unlike discounts, the source Armazem is exported unchanged.
                strEXTRACT.Append("Select TabBonus.Codigo,TabBonus.Armazem,TabBonus.DataInicial,TabBonus.DataFinal,TabBonus.Cliente,Produto, ");
                strEXTRACT.AppendLine("TabBonus.FormulaAcumulativa,TabBonus.FormulaPatamar ");
                strEXTRACT.AppendLine("From TabBonus   ");
                strEXTRACT.AppendLine("Inner Join Produtos on (Produtos.Codigo=TabBonus.Produto)  ");
                strEXTRACT.AppendLine("Inner Join Clientes on (Clientes.Codigo=TabBonus.Cliente )   ");
                strEXTRACT.AppendLine("where (TabBonus.Armazem='' or TabBonus.Armazem=@Armazem) and (DataInicial='' or DataFinal='')  ");
                strEXTRACT.AppendLine("and  Clientes.Contribuinte=@Contribuinte");
                strEXTRACT.AppendLine("Union");
                strEXTRACT.AppendLine("Select TabBonus.Codigo,TabBonus.Armazem,TabBonus.DataInicial,TabBonus.DataFinal,");
                strEXTRACT.AppendLine("TabBonus.Cliente,Produto,TabBonus.FormulaAcumulativa,TabBonus.FormulaPatamar  ");
                strEXTRACT.AppendLine("From TabBonus  ");
                strEXTRACT.AppendLine("Inner Join Produtos on (Produtos.Codigo=TabBonus.Produto) ");
                strEXTRACT.AppendLine("Inner Join Clientes on (Clientes.Codigo=TabBonus.Cliente )  ");
                strEXTRACT.AppendLine("where (TabBonus.Armazem='' or TabBonus.Armazem=@Armazem ) ");
                strEXTRACT.AppendLine("and  Clientes.Contribuinte=@Contribuinte ");
                strEXTRACT.AppendLine("and DataFinal>=convert(varchar (4), year(getdate())) + '-' + right( '0'+ convert(varchar (2), month(getDate())),2) + '-' + right( '0'+ convert(varchar (2), day(getDate())),2) ");

                cmd.CommandText = strEXTRACT.ToString();
                
                //Insert SQLite
                SQLiteCommand cmdinsert = new SQLiteCommand();
                cmdinsert.Connection = sqliteConn;
                cmdinsert.Parameters.Add("@Codigo", DbType.String);
                cmdinsert.Parameters.Add("@Cliente", DbType.String);
                cmdinsert.Parameters.Add("@Produto", DbType.String);
                cmdinsert.Parameters.Add("@Armazem", DbType.String);
                cmdinsert.Parameters.Add("@DataInicial", DbType.String);
                cmdinsert.Parameters.Add("@DataFinal", DbType.String);
                cmdinsert.Parameters.Add("@FormulaAcumulativa", DbType.String);
                cmdinsert.Parameters.Add("@FormulaPatamar", DbType.String);

                StringBuilder strInsert = new StringBuilder();
                strInsert.Append("Insert into Bonus (Codigo,Cliente,Produto,Armazem,DataInicial,DataFinal,FormulaAcumulativa,FormulaPatamar)");
                strInsert.Append(" Values (@Codigo,@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@FormulaAcumulativa,@FormulaPatamar)");

                cmdinsert.CommandText = strInsert.ToString();

                // Streamed like the other steps, with one SQLite insert per bonus row.
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    cmdinsert.Parameters["@Codigo"].Value = dr["codigo"].ToString();
                    cmdinsert.Parameters["@Cliente"].Value = dr["Cliente"].ToString();
                    cmdinsert.Parameters["@Produto"].Value = dr["produto"].ToString();
                    cmdinsert.Parameters["@Armazem"].Value = dr["armazem"].ToString();
                    cmdinsert.Parameters["@DataInicial"].Value = dr["datainicial"].ToString();
                    // The end date and the two formulas are passed as raw reader values, so NULLs
                    // stay NULL, while the other fields are converted to text.
                    cmdinsert.Parameters["@DataFinal"].Value = dr["datafinal"];
                    cmdinsert.Parameters["@FormulaAcumulativa"].Value = dr["FormulaAcumulativa"];
                    cmdinsert.Parameters["@FormulaPatamar"].Value = dr["FormulaPatamar"];

                    cmdinsert.ExecuteNonQuery();
                    // The code is recorded once per inserted row. A code found on several rows,
                    // for example for different products, is listed several times, and its tiers
                    // are fetched and inserted that many times in the next step.
                    lstBonus.Add(dr["codigo"].ToString());
                }
                cmdinsert.Dispose();
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            //Extrair Bonus Patamares
            foreach (string bonusVal in lstBonus)
            {
                // Each bonus code gets its own query and insert command, and its reader is closed
                // before the next code is queried on the same connection.
                string codArt = bonusVal;
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = myConn;
                    // Tier codes are declared as varchar with size 15.
                    cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codArt;
                    StringBuilder strEXTRACT = new StringBuilder();
                    strEXTRACT.Append("Select TabBonusPatamares.Codigo,TabBonusPatamares.LimiteMinimo,TabBonusPatamares.LimiteMaximo,TabBonusPatamares.BonusQuantidade  ");
                    strEXTRACT.AppendLine("From TabBonusPatamares ");
                    strEXTRACT.AppendLine("Where Codigo=@Codigo");
                    cmd.CommandText = strEXTRACT.ToString();
                    //Insert SQLite
                    SQLiteCommand cmdinsert = new SQLiteCommand();
                    cmdinsert.Connection = sqliteConn;
                    cmdinsert.Parameters.Add("@Codigo", DbType.String);
                    cmdinsert.Parameters.Add("@LimiteMinimo", DbType.Currency);
                    cmdinsert.Parameters.Add("@LimiteMaximo", DbType.Currency);
                    cmdinsert.Parameters.Add("@BonusQuantidade", DbType.Currency);
                    StringBuilder strInsert = new StringBuilder();
                    strInsert.Append("Insert into BonusPatamares (Codigo,LimiteMinimo,LimiteMaximo,BonusQuantidade)");
                    strInsert.Append(" Values (@Codigo,@LimiteMinimo,@LimiteMaximo,@BonusQuantidade)");
                    cmdinsert.CommandText = strInsert.ToString();
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        cmdinsert.Parameters["@Codigo"].Value = dr["codigo"].ToString();
                        // The minimum, maximum and bonus quantity of each tier are converted with
                        // MainMod.drdecimal.
                        cmdinsert.Parameters["@LimiteMinimo"].Value = MainMod.drdecimal(dr["limiteminimo"]);
                        cmdinsert.Parameters["@LimiteMaximo"].Value = MainMod.drdecimal(dr["limitemaximo"]);
                        cmdinsert.Parameters["@BonusQuantidade"].Value = MainMod.drdecimal(dr["bonusquantidade"]);
                        cmdinsert.ExecuteNonQuery();
                    }
                    cmdinsert.Dispose();
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure on any code returns at once; tiers for the remaining codes are not
                    // fetched.
                    return "exp_" + ex.Message;
                }
            }

            // All reading from SQL Server is done, so its connection is released before the SQLite
            // file is finished.
            myConn.Close();
            myConn.Dispose();

            // Synchronous is set back to 1 before closing; the journal mode set at the start stays
            // off.
            cmdFast.CommandText = "PRAGMA synchronous = 1";
            cmdFast.ExecuteNonQuery();
            cmdFast.Dispose();

            // The SQLite connection is closed before the file is read, so the data written through
            // it is in the file when it is read.
            sqliteConn.Close();
            sqliteConn.Dispose();

            // The whole file is read into a buffer sized to its length with one Read call; the
            // cast to int requires that length to fit in an int.
            FileStream myOutFile = File.Open(base64file, FileMode.Open);
            byte[] myResult = new byte[myOutFile.Length];
            myOutFile.Read(myResult, 0, (int)myOutFile.Length);
            myOutFile.Close();

            // The base64 text of the file bytes is the success result.
            result = Convert.ToBase64String(myResult);
            try
            {
                // Deletion errors are ignored, so a file that cannot be removed does not replace
                // the result with an error.
                File.Delete(base64file);
            }
            catch
            { }

            return result;
        }
    }
}
