/*
 * Copies a chosen set of tables from a SQL Server database into a SQLite file as a
 * BackgroundWorker job. bgOL_GetTabelasLista_DoWork takes a bgPars_GetTabelasLista, lowercases the
 * requested table list and the two filter lists, and opens both connections. For each requested
 * table it builds a SELECT from a fixed column list plus the join and where text that
 * getWhereInnersFromPars picks for that table, then passes the SQL to CSQLSQLite.SQLiteBulkInsert
 * or a table-specific helper. Errors go to MainMod.AddPrepDbError, and only a fully successful run
 * moves the SQLite file into its final place. The file also holds argument classes and two public
 * methods that forward their parameters to cAUtil_Alv.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
namespace AndroidImportService
{
    /// <summary>
    /// Summary description for cAUtil.
    /// </summary>
    public partial class cAUtil
    {



        /// <summary>
        /// DoWork handler for a BackgroundWorker. The cast of e.Argument happens before the try
        /// block, so an argument of another type throws straight out of the handler. Every other
        /// exception inside the export is logged rather than rethrown, and the outcome shows only
        /// through the file rename at the end.
        /// </summary>
        private void bgOL_GetTabelasLista_DoWork(object sender, DoWorkEventArgs e)
        {
            bool bolCorr;

            // Becomes false when a product-inventory export returns a result starting with "exp_".
            // It then forces bolCorr to false even though no exception reached the outer catch.
            bool bolSQLiteOK = true;

            bgPars_GetTabelasLista args = (bgPars_GetTabelasLista)e.Argument;

            // Each section tests for a lowercase ";name;" token, so the list is matched without
            // regard to case. Every name needs a semicolon on both sides, the first and the last
            // included: ";clientes;produtos;" selects both tables, while "clientes;produtos"
            // selects neither.
            args.listatab = args.listatab.ToLower();

            string[] seps = { "<@>" };
            // Both filter lists hold entries such as "clientes:where clientes.grupo = 'a'"
            // separated by "<@>", with empty pieces dropped. Lowercasing covers the whole entry,
            // so literal values inside the SQL text are lowercased as well.
            string[] listawhereinner = args.listatabinner.ToLower().Split(seps, StringSplitOptions.RemoveEmptyEntries);
            string[] listawhere = args.listatabcond.ToLower().Split(seps, StringSplitOptions.RemoveEmptyEntries);

            // The four connection fields go to MainMod.ConnStrManual, and the SQLite connection
            // string comes from the db3file path. Neither connection is opened until inside the
            // try, so a failed open is logged and both are still disposed in the finally block.
            SqlConnection cn = new SqlConnection(MainMod.ConnStrManual(args.i_ser, args.i_db, args.i_l, args.i_p));

            SQLiteConnection cnLite = new SQLiteConnection(MainMod.ConnStrDB(args.db3file));


            bolCorr = false;


            try
            {
                cn.Open();
                cnLite.Open();

                MainMod.SQLite_Pragmas(cnLite);

                //#########################################################################################
                //##
                //## MovConferencia_Config
                //##
                //## 
                //########################################################################################
                if (args.listatab.Contains(";movconferencia_config;")) 
                {
                    // Copies the whole table with no filter, even if filter entries for this table
                    // exist.
                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, "Select * from MovConferencia_Config", "MovConferencia_Config", "", "");
                }
                //#########################################################################################
                //##
                //## MovConferencia
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";movconferencia;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "movconferencia");
                    string strWI = getWhereInnersFromPars(listawhereinner, "movconferencia");

                    // The join text comes before the where text, so a join entry can add tables
                    // that the where entry then refers to.
                    String sql = String.Format("Select movconferencia.* from movconferencia {0}\r\n{1}", strWI, strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sql, "MovConferencia", "", "");

                }


                //#########################################################################################
                //##
                //## CLIENTES
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";clientes;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "clientes");
                    string strWI = getWhereInnersFromPars(listawhereinner, "clientes");

                    StringBuilder sbsql = new StringBuilder();

                    // Observa is converted to varchar(8000), so any longer value reaches SQLite
                    // cut at 8000 characters.
                    sbsql.AppendLine("Select distinct Clientes.Codigo, Clientes.Descricao, Convert(varchar(8000), Clientes.Observa) as Observa, Clientes.IvaCaixa, ");
                    sbsql.AppendLine("TabSituacao.Movimenta, Clientes.IvaCaixa, Clientes.Grupo, Clientes.Familia, Clientes.Subfamilia, ");
                    sbsql.AppendLine("Clientes.Contribuinte ");
                    sbsql.AppendLine("from Clientes ");
                    sbsql.AppendLine("Inner Join TabSituacao on TabSituacao.Codigo = Clientes.Situacao  ");
                    // Append is enough here because getWhereInnersFromPars ends every clause it
                    // returns with a newline, and it returns an empty string when there are no
                    // entries.
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "Clientes", "", "");

                    // The group, family and subfamily lookups below reuse the clientes join and
                    // where text, so they copy only codes used by the clients that pass the same
                    // filters.
                    sbsql = new StringBuilder();

                    //## TABGRUPOCLI
                    sbsql.AppendLine("Select distinct TabGrupoCli.Codigo, TabGrupoCli.Descricao ");
                    sbsql.AppendLine("from TabGrupoCli");
                    sbsql.AppendLine("Inner Join Clientes With (NoLock) on Clientes.Grupo = TabGrupoCli.Codigo ");
                    sbsql.AppendLine(strWI);
                    // If the clientes filter is empty or does not begin with WHERE, an always-true
                    // WHERE is added so the filter text still follows a valid clause. For example,
                    // "and clientes.grupo = 'x'" then reads "Where TabGrupoCli.Codigo =
                    // TabGrupoCli.Codigo and clientes.grupo = 'x'".
                    if (!strW.ToLower().Trim().StartsWith("where"))
                        sbsql.AppendLine("Where TabGrupoCli.Codigo = TabGrupoCli.Codigo");
                    sbsql.AppendLine(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "TabGrupoCli", "", "");

                    sbsql = new StringBuilder();

                    //## FAMCLI
                    sbsql.AppendLine("Select distinct TabFamCli.Codigo, TabFamCli.Descricao ");
                    sbsql.AppendLine("from TabFamCli");
                    sbsql.AppendLine("Inner Join Clientes With (NoLock) on Clientes.Familia = TabFamCli.Codigo ");
                    sbsql.AppendLine(strWI);
                    if (!strW.ToLower().Trim().StartsWith("where"))
                        sbsql.AppendLine("Where TabFamCli.Codigo = TabFamCli.Codigo");
                    sbsql.AppendLine(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "TabFamCli", "", "");

                    sbsql = new StringBuilder();

                    //## SUBFAMCLI
                    sbsql.AppendLine("Select distinct TabSubFamCli.Codigo, TabSubFamCli.Descricao ");
                    sbsql.AppendLine("from TabSubFamCli");
                    sbsql.AppendLine("Inner Join Clientes With (NoLock) on Clientes.SubFamilia = TabSubFamCli.Codigo ");
                    sbsql.AppendLine(strWI);
                    if (!strW.ToLower().Trim().StartsWith("where"))
                        sbsql.AppendLine("Where TabSubFamCli.Codigo = TabSubFamCli.Codigo");
                    sbsql.AppendLine(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "TabSubFamCli", "", "");

                    //#######
                    //## Criar as Moradas dos Clientes
                    //#######
                    strW = getWhereInnersFromPars(listawhere, "clientesmoradas");
                    strWI = getWhereInnersFromPars(listawhereinner, "clientesmoradas");

                    sbsql = new StringBuilder();
                    sbsql.AppendLine("Select distinct ClientesMoradas.Cliente, ClientesMoradas.Codigo, ClientesMoradas.Descricao ");
                    sbsql.AppendLine("From ClientesMoradas");
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "ClientesMoradas", "", "");


                }


                //#########################################################################################
                //##
                //## MOVCLIENTE
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";movcliente;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "movcliente");
                    string strWI = getWhereInnersFromPars(listawhereinner, "movcliente");

                    StringBuilder sbsql = new StringBuilder();

                    sbsql.AppendLine("Select MovCliente.Codigo, MovCliente.Descricao, MovCliente.Tipo, MovCliente.Numero, MovCliente.Ano, MovCliente.Data, ");
                    sbsql.AppendLine("MovCliente.Armazem, MovCliente.CodigoMorada ");
                    sbsql.AppendLine("from MovCliente ");
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "MovCliente", "", "");

                }

                //#########################################################################################
                //##
                //## UTILIZADOR
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";utilizador;"))
                {
                    // Only Codigo and Login are copied, and no filter entries are read for this
                    // table.
                    StringBuilder sbsql = new StringBuilder();

                    sbsql.AppendLine("Select Codigo, Login ");
                    sbsql.AppendLine("From Utilizador ");

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "Utilizador", "", "");
                }

                //#########################################################################################
                //##
                //## MOVPRODUTO
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";movproduto;"))
                {


                    string strW = getWhereInnersFromPars(listawhere, "movproduto");
                    string strWI = getWhereInnersFromPars(listawhereinner, "movproduto");

                    StringBuilder sbsql = new StringBuilder();

                    sbsql.AppendLine("Select MovProduto.Codigo, MovProduto.Descricao, MovProduto.Tipo, MovProduto.Numero, MovProduto.Ano, MovProduto.Data, MovProduto.Preco, ");
                    sbsql.AppendLine("MovProduto.QuantNormal, MovProduto.Armazem, MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, ");
                    sbsql.AppendLine("MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, MovProduto.Comprimento, MovProduto.Fornece, MovProduto.Localizacao, MovProduto.Lote, MovProduto.DataFabrico, MovProduto.DataValidade, MovProduto.Identifica, ");
                    
                    // The subquery adds one serial number per movement line from MVO_Movimentos,
                    // matched on Identifica. IsNull turns a missing match into an empty string, so
                    // the column is never NULL.
                    sbsql.AppendLine("IsNull((Select top 1 MVO_Temp.NumeroSerie from MVO_Movimentos as MVO_Temp With (NoLock) Where MVO_Temp.IdentificaGrupo = MovProduto.Identifica),'') as MVO_NumeroSerie ");
                    sbsql.AppendLine("from MovProduto ");
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "MovProduto", "", "");


                    // MovProdutoOutrosDados is copied only when movproduto is requested, using its
                    // own "movprodutooutrosdados" filter entries. The prefix match needs the
                    // colon, so "movproduto:" entries are never applied here.
                    strW = getWhereInnersFromPars(listawhere, "movprodutooutrosdados");
                    strWI = getWhereInnersFromPars(listawhereinner, "movprodutooutrosdados");

                    sbsql = new StringBuilder();

                    sbsql.AppendLine("Select MovProdutoOutrosDados.* ");
                    sbsql.AppendLine("From MovProdutoOutrosDados ");
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "MovProdutoOutrosDados", "", "");
                    
                }
                //#########################################################################################
                //##
                //## PRODUTOS
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";produtos;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "produtos");
                    string strWI = getWhereInnersFromPars(listawhereinner, "produtos");

                    // Building and inserting the product rows is left entirely to
                    // Produtos_InsertRegistos, which gets the filter text ready-made.
                    Produtos_InsertRegistos(cn, cnLite, 0, strWI, strW, true, 1);


                }
                //#########################################################################################
                //##
                //## PRODUTOS Códigos de Barras
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";produtoscodigosbarras;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "produtoscodigosbarras");
                    string strWI = getWhereInnersFromPars(listawhereinner, "produtoscodigosbarras");

                    StringBuilder sbsql = new StringBuilder();

                    sbsql.AppendLine("Select  distinct ProdutosCodigosBarras.ProdutoBase, ProdutosCodigosBarras.CodigoBarras, ProdutosCodigosBarras.ActivaQuantidade, ProdutosCodigosBarras.Quantidade  ");
                    sbsql.AppendLine("from ProdutosCodigosBarras ");
                    sbsql.Append(strWI);
                    sbsql.Append(strW);

                    CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "ProdutosCodigosBarras", "", "");
                }
                //#########################################################################################
                //##
                //## PRODUTOS Inventario
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";produtosinventario;"))
                {

                    // listaarm is split below, so a null value is replaced with an empty list,
                    // which means no warehouse restriction.
                    if (args.listaarm == null)
                        args.listaarm = "";
                    string strW = getWhereInnersFromPars(listawhere, "produtosinventario");
                    string strWI = getWhereInnersFromPars(listawhereinner, "produtosinventario");

                    // A real SQL Server table with a name unique to this run, "tab_" followed by
                    // the 32 hex digits of a new GUID. It holds the selected warehouse codes so
                    // they can be joined against MovProduto.
                    string strTipObra = String.Format("tab_{0}", System.Guid.NewGuid().ToString().Replace("-", "").Replace("{", "").Replace("}", ""));
                    
                    //String Criação temp da tabela
                    
                    StringBuilder sbsql = new StringBuilder();
                    SqlCommand cmd = new SqlCommand();

                    cmd.Connection = cn;
                    // Starts true and is set to false only by the catch below. That switches from
                    // the per-product export to the single fallback call after the finally block.
                    bool bolhouerro = true;
                    try
                    {

                        cmd.CommandText = string.Format("Create Table {0} (Armazem varchar (3) null)", strTipObra);
                        cmd.ExecuteNonQuery();

                        bool bValida = false;
                        char[] sep = (";").ToCharArray();
                        // Splitting "A1;B2;;" on ';' gives "A1", "B2" and two empty strings, and
                        // the empty ones are skipped by the Trim check. Each code is inserted as a
                        // varchar(3) parameter, so a longer code is truncated or rejected by SQL
                        // Server.
                        string[] listaarmm = (args.listaarm).Split(sep);
                        // The parameter is added once and only its value changes on each pass, so
                        // the same command is reused for every insert.
                        cmd.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = "";

                        for (int i = 0; i < listaarmm.Length; i++)
                        {
                            if (listaarmm[i].Trim().Length > 0)
                            {
                                cmd.Parameters["@Armazem"].Value = listaarmm[i];

                                cmd.CommandText = string.Format("Insert Into {0} (Armazem) values (@Armazem)", strTipObra);

                                // bValida is true only if at least one non-empty warehouse code
                                // was inserted. Without one, the product query has no warehouse
                                // join and covers every warehouse.
                                bValida = true;

                                cmd.ExecuteNonQuery();
                            }
                        }
                    

                        //############# Array de Codigos de produtos

                        List<string> produtosbase = new List<string>();

                        sbsql.AppendLine("Select distinct MovProduto.codigo ");
                        sbsql.AppendLine("from MovProduto With (NoLock) ");
                        sbsql.AppendLine("Inner Join Produtos as PRDT With (NoLock)  on PRDT.Codigo = MovProduto.Codigo ");
                        sbsql.AppendLine(strWI);

                        if(bValida)
                        {
                            sbsql.AppendFormat("Inner Join {0} as SelArm on SelArm.Armazem = MovProduto.Armazem\r\n", strTipObra);
                        }

                        sbsql.AppendLine(strW);

                        // The product query has no @Armazem placeholder, so the insert parameter
                        // is removed before the command text is replaced.
                        cmd.Parameters.Clear();
                        cmd.CommandText = sbsql.ToString();


                        // Collects the distinct product codes of movement lines that pass the
                        // filters, and the warehouse join when there is one. The reader is closed
                        // before the same command runs the DROP, since the connection cannot run
                        // another command while a reader is open.
                        SqlDataReader rs = cmd.ExecuteReader();

                        while (rs.Read())
                        {
                            produtosbase.Add(rs["codigo"].ToString());
                        }

                        rs.Close();
                        rs.Dispose();

                        cmd.CommandText = string.Format("Drop Table {0}", strTipObra);
                        cmd.ExecuteNonQuery();

                        // bolhouerro is still true at this point, so every collected product is
                        // exported by its own call.
                        if (bolhouerro)
                        {

                            FenraTroGest emVendas = new FenraTroGest();

                            foreach (string produto in produtosbase)
                            {
                                string strRes = ProdutosInventario_InsertRegistos(cn, cnLite, emVendas, 
                                    args.listaarm,
                                    "", "", "", "", produto, 
                                    strWI, strW);


                                // A result starting with "exp_" is logged next to the SQLite file,
                                // and bolSQLiteOK is cleared. The loop continues with the
                                // remaining products, but the run no longer counts as successful.
                                if (strRes.StartsWith("exp_"))
                                {
                                    // Takes the SQLite path without its last three characters as
                                    // the location passed to the error log. The same expression is
                                    // used at every error point in this method.
                                    string paraDirecterio = args.db3file.Substring(0, args.db3file.Length - 3);

                                    MainMod.AddPrepDbError(paraDirecterio, strRes);

                                    bolhouerro = true;
                                    bolSQLiteOK = false;
                                }
                            

                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in creating the table, inserting the warehouses, reading the
                        // products or exporting them leads to the single fallback export below.
                        bolhouerro = false;
                    }
                    finally
                    {
                        try
                        {
                            // Repeats the DROP so the table is removed even when an earlier step
                            // threw before the first DROP. When the table is already gone, the
                            // resulting error is ignored.
                            cmd.CommandText = string.Format("Drop Table {0}", strTipObra);
                            cmd.ExecuteNonQuery();
                        }
                        catch
                        { }
                    }

                    if (!bolhouerro)
                    {
                        FenraTroGest emVendas = new FenraTroGest();

                        // The fallback passes an empty product code in place of looping over
                        // products, with the same warehouse list and filters.
                        string strRes = ProdutosInventario_InsertRegistos(cn, cnLite, emVendas, 
                            args.listaarm,
                            "", "", "", "", "", 
                            strWI, strW);


                        if (strRes.StartsWith("exp_"))
                        {
                            string paraDirecterio = args.db3file.Substring(0, args.db3file.Length - 3);

                            MainMod.AddPrepDbError(paraDirecterio, strRes);

                            bolSQLiteOK = false;
                        }



                    }
                }
                //#########################################################################################
                //##
                //## TabEventos
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";tabeventos;"))
                {
                    string strW = getWhereInnersFromPars(listawhere, "tabeventos");
                    string strWI = getWhereInnersFromPars(listawhereinner, "tabeventos");

                    // The last argument is false for the full export. The ";tabeventos_red;"
                    // section below passes true, so a list naming both runs the export twice.
                    TabEventos_InsertRegistos(cn, cnLite, strWI, strW, false);

                }
                //#########################################################################################
                //## Para ao UPDATE REDUZIDO abre este e não o anterior
                //## TabEventos
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";tabeventos_red;"))
                {
                    // The reduced variant reads the same "tabeventos" filter entries as the full
                    // one, because no separate filter key exists for it.
                    string strW = getWhereInnersFromPars(listawhere, "tabeventos");
                    string strWI = getWhereInnersFromPars(listawhereinner, "tabeventos");

                    TabEventos_InsertRegistos(cn, cnLite, strWI, strW, true);

                }


                //#########################################################################################
                //##
                //## Obras Android
                //##
                //## 
                //#########################################################################################
                if (args.listatab.Contains(";obras;"))
                {

                    string strW = getWhereInnersFromPars(listawhere, "obras");
                    string strWI = getWhereInnersFromPars(listawhereinner, "obras");

                    StringBuilder sbsql = new StringBuilder();

                    // Only NumObra, Descricao, Cliente and DataFim come from Obras. Every other
                    // column is filled with an empty string, or 0 for AguardarRequisicao.
                    sbsql.AppendLine("Select distinct '' as id, ");
                    sbsql.AppendLine("Obras.NumObra as Codigo, ");
                    sbsql.AppendLine("Obras.Descricao, ");
                    sbsql.AppendLine("'' as NumeroDoc,");
                    sbsql.AppendLine("'' as AnoDoc, ");
                    sbsql.AppendLine("Obras.Cliente as Cliente, ");
                    sbsql.AppendLine("'' as DesCliente,");
                    sbsql.AppendLine("'' as DataInicio, ");
                    sbsql.AppendLine("'' as Vendedor, ");
                    sbsql.AppendLine("'' as TipoObra,");
                    sbsql.AppendLine("'' as Maquina, ");
                    sbsql.AppendLine("'' as MaquinaAno, ");
                    sbsql.AppendLine("'' as Observacoes,");
                    sbsql.AppendLine("'' as DataPrevista,");
                    sbsql.AppendLine("'' as NumRequisicao,");
                    sbsql.AppendLine("0 as AguardarRequisicao,");
                    sbsql.AppendLine("'' as SyncStatus,");
                    sbsql.AppendLine("'' as Extra,");
                    sbsql.AppendLine("'' as Estado,");
                    sbsql.AppendLine("DataFim as DataFim");
                    sbsql.AppendLine("from Obras");
                    sbsql.AppendLine(strWI);
                    sbsql.AppendLine(strW);

                   CSQLSQLite.SQLiteBulkInsert(cn, cnLite, sbsql.ToString(), "Obras", "", "");

                }

                
                // Both further exporters run on every call, whatever the table list holds, and
                // they get the same open connections and already-split filter lists. An exception
                // in either skips setting bolCorr and goes to the catch.
                new cAUtil_Alv().bgOL_GetTabelasLista_DoWork(cn, cnLite, args, seps, listawhereinner, listawhere);
                new cAUtil_Mar().bgOL_GetTabelasLista_DoWork(cn, cnLite, args, seps, listawhereinner, listawhere); 

                // bolCorr becomes true only when every section above and both exporters finished
                // without an exception. It is then cleared again if any inventory export reported
                // an "exp_" result.
                bolCorr = true;

                if (!bolSQLiteOK)
                    bolCorr = false;


            }
            catch (Exception ex)
            {
                string paraDirecterio = args.db3file.Substring(0, args.db3file.Length - 3);

                // The message is prefixed with "exp_", the same marker the inventory helpers
                // return, so all logged errors share one form. bolCorr stays false, so the file is
                // not moved.
                MainMod.AddPrepDbError(paraDirecterio, "exp_" + ex.Message);
            }
            finally
            {

                //### Fechar Ligações
                try
                {
                    // Each connection is closed and disposed in its own try, so a failure with the
                    // first does not stop the second from being released. Errors during cleanup
                    // are ignored.
                    if (cn.State == ConnectionState.Open)
                        cn.Close();

                    cn.Dispose();
                }
                catch
                { }


                try
                {
                    if (cnLite.State == ConnectionState.Open)
                        cnLite.Close();

                    cnLite.Dispose();
                }
                catch
                { }
            }

            // The zip step and the final rename run only after a fully successful export, so a
            // failed run leaves the SQLite file under its original name.
            if (bolCorr)
            {
                if (args.zip != null)
                {
                    // A non-blank zip value enables this step. The file at db3file + ".zip" then
                    // replaces the SQLite file under the original name, and this code is not
                    // inside a try, so an IO error here leaves the method.
                    if (args.zip.Trim().Length > 0)
                    {
                        JalridorZip elzip = new JalridorZip();
                        elzip.ZipFile = args.db3file+".zip";
                        elzip.ItemList = args.db3file;
                        elzip.ActionDZ = 4;

                        //### Apagar o ficheiro antigo
                        File.Delete(args.db3file);

                        //### Mover o ficheiro Novo
                        File.Move(elzip.ZipFile, args.db3file);

                    }
                }


                try
                {
                    // Renames the result to the same path without its last three characters, the
                    // same path used for error logging. Any failure is ignored, such as a file
                    // already existing at that name.
                    File.Move(args.db3file, args.db3file.Substring(0, args.db3file.Length - 3));
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Argument holder with no logic. Every field except db_filename starts as an empty string
        /// or zero, so only db_filename is null when left unset.
        /// </summary>
        class bgwArgs_AUTIL_CriaDB
        {
            public string db_filename;

            public string i_pp = "";
            public string i_ser = "";
            public string i_db = "";
            public string i_l = "";
            public string i_p = "";

            public int UC = 0;
            public int UT = 0;
            public int UI = 0;
            public int UFF = 0;
            public int UFC = 0;
            public int UOB = 0;
            public int IMG = 0;
            public int UETIQ = 0;
            public string listaarmazens = "";

            public string connstrLite = "";

            public int prodbloq = 0;
        }

        /// <summary>
        /// Argument holder grouped by the inline comments into connection, user, admin connection
        /// and filter fields. All fields except db_filename default to empty strings.
        /// </summary>
        class bgwArgs_AUTIL_ContagemExist
        {
            public string db_filename;

            //Connection String Base Dados Administrativa
            public string i_pp = "";
            public string i_ser = "";
            public string i_db = "";
            public string i_l = "";
            public string i_p = "";

            //Current User
            public string utilizador = "";
            public string deviceid = "";

            //Ligação Admin
            public string i_lser = "";
            public string i_ll = "";
            public string i_lp = "";

            //Filtros sql
            public string fornecedor = "";
            public string grupo = "";
            public string familia = "";
            public string subfamilia = "";
            public string situacao = "";

            public string connstrLite = "";
        }



        #region "helpers"
        /// <summary>
        /// Returns the SQL text of every entry addressed to one table, each followed by a newline,
        /// or an empty string when none match. With tabela "clientes", the entry "clientes: where
        /// clientes.grupo = 'a'" matches the prefix "clientes:" and adds " where clientes.grupo =
        /// 'a'". An entry for "clientesmoradas:" does not match, because the colon must come right
        /// after the name. The entries are trimmed in place, so the caller's array is changed too.
        /// </summary>
        internal static string getWhereInnersFromPars(string[] listawhereinner, string tabela)
        {
            StringBuilder sb = new StringBuilder();
            tabela = tabela.ToLower();
            tabela = string.Format("{0}:", tabela);
            for (int i = 0; i < listawhereinner.Length; i++)
            {
                listawhereinner[i] = listawhereinner[i].Trim();
                // The prefix check is case-sensitive. It works because the caller lowercased the
                // entries and tabela is lowercased above.
                if (listawhereinner[i].StartsWith(tabela))
                {
                    sb.AppendLine(listawhereinner[i].Substring(tabela.Length));
                }
            }

            return sb.ToString();
        }
        #endregion

        #region Dev.Fornecedores para QuaveVia

        public string AUtil_OL_DevolucoesFornecedores_1(string sqlServer, string dbName, string uid, string pwd, 
            string cliente, string produto, string armazem, 
            string utilizador, string vendedor_pda)
        {
            // Passes every parameter through to cAUtil_Alv unchanged, along with this instance,
            // and returns its string result.
            return new cAUtil_Alv().AUtil_OL_DevolucoesFornecedores_1(this, sqlServer, dbName, uid, pwd, cliente, produto, armazem, utilizador, vendedor_pda);
            
        }

        public string AUtil_OL_DevolucoesFornecedores_Save(string sqlServer, string dbName, string uid, string pwd, 
            string cliente, string fornecedor, 
            string produto, string armazem, string localizacao, string lote, 
            string data_validade, string data_fabrico, decimal quantidade, int LancaComoProCasa,
            decimal curDescP1_Vendas, decimal curDescP2_Vendas, decimal curDescP3_Vendas, decimal curPrecoVenda, decimal curPVP,
            decimal curPrecoCompra, decimal curDescC1, decimal curDescC2, decimal curDescC3, string ivacompras, 
            string obslinha, string numDEVCliente,
            
            decimal curFMC_Arm_Valor, decimal curFMC_Arm_Perc, decimal curFMC_Farm_Valor, decimal curFMC_Farm_Perc,
            decimal curFMC_Farm_Fee, decimal curFMC_Farm_INF, decimal curFMC_Port1041, decimal curFMC_ValorMargem,
            decimal curFMC_PrecoBase, string strFMC_Escalao, decimal curFMC_PVP, decimal curFMC_PVPMax, decimal curFMC_PVA,


            decimal curCMC_Arm_Valor, decimal curCMC_Arm_Perc, decimal curCMC_Farm_Valor, decimal curCMC_Farm_Perc,
            decimal curCMC_Farm_Fee, decimal curCMC_Farm_INF, decimal curCMC_Port1041, decimal curCMC_ValorMargem,
            decimal curCMC_PrecoBase, string strCMC_Escalao, decimal curCMC_PVP, decimal curCMC_PVPMax, decimal curCMC_PVA,

            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional, string codbarras_udi,
            string utilizador, string vendedor_pda, 
            decimal PrecoVendaCaixa, int MC_Hist_For, int MC_Hist_Cli)
        {
            // Pure forwarding: every parameter goes through in the same order, and the result
            // string is returned as is. A parameter added to the signature must be added here and
            // to the cAUtil_Alv method alike.
            return new cAUtil_Alv().AUtil_OL_DevolucoesFornecedores_Save(sqlServer, dbName, uid, pwd, cliente, fornecedor, produto, armazem, localizacao, lote, data_validade, 
                data_fabrico, quantidade, LancaComoProCasa, curDescP1_Vendas, curDescP2_Vendas, curDescP3_Vendas, curPrecoVenda, curPVP, curPrecoCompra, 
                curDescC1, curDescC2, curDescC3, ivacompras, obslinha, numDEVCliente, curFMC_Arm_Valor, curFMC_Arm_Perc, curFMC_Farm_Valor, curFMC_Farm_Perc, 
                curFMC_Farm_Fee, curFMC_Farm_INF, curFMC_Port1041, curFMC_ValorMargem, curFMC_PrecoBase, strFMC_Escalao, curFMC_PVP, curFMC_PVPMax, curFMC_PVA, 
                curCMC_Arm_Valor, curCMC_Arm_Perc, curCMC_Farm_Valor, curCMC_Farm_Perc, curCMC_Farm_Fee, curCMC_Farm_INF, curCMC_Port1041, curCMC_ValorMargem, 
                curCMC_PrecoBase, strCMC_Escalao, curCMC_PVP, curCMC_PVPMax, curCMC_PVA, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade,
                codbarras_numeronacional, codbarras_udi, utilizador, vendedor_pda, PrecoVendaCaixa, 
                MC_Hist_For, MC_Hist_Cli);
        }
        #endregion

    }

    /// <summary>
    /// Input for bgOL_GetTabelasLista_DoWork. listatab, listatabcond and listatabinner have no
    /// default and are lowercased with no null check, so all three must be set. The others default
    /// to empty values.
    /// </summary>
    public class bgPars_GetTabelasLista
    {
        public string i_ser;
        public string i_db;
        public string i_l;
        public string i_p;

        /// <summary>
        /// Path of the SQLite file that receives the data. Its last three characters are dropped to
        /// build both the error-log location and the name given to the file after a successful run.
        /// </summary>
        public string db3file = "";

        /// <summary>
        /// Semicolon-wrapped list of table names, such as ";clientes;movproduto;".
        /// </summary>
        public string listatab;
        /// <summary>
        /// listatabcond holds the where entries and listatabinner the join entries. Both are
        /// "&lt;@&gt;"-separated items of the form "table:sql".
        /// </summary>
        public string listatabcond;
        public string listatabinner;

        /// <summary>
        /// Semicolon-separated warehouse codes used only by the produtosinventario section. Empty,
        /// or null, means no warehouse restriction.
        /// </summary>
        public string listaarm = "";
        public int prodbloq = 0;

        public Dictionary<string, string> listaprodsync = new Dictionary<string, string>();

        public DateTime dataSync;

        public string opname = "";
        public string deviceid = "";

        /// <summary>
        /// Any non-blank value turns on the zip replacement step after a successful export. Null or
        /// whitespace skips it.
        /// </summary>
        public string zip = "";
    }
}
