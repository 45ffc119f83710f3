/*
 * Builds a new SQLite file holding selected tables from a SQL Server database and starts filling
 * it in the background. SQLToSQLite_AUtil_OL_GetTabelasLista checks a pass-phrase and a licence,
 * then hands off to SQLToSQLite_AUtil_OL_GetTabelasLista_AposLicenca. That method opens SQL Server
 * and calls CriaDBAUtil_ListaTabelas, which creates an empty file with one table per name in a
 * semicolon-delimited list. It then starts a BackgroundWorker running bgOL_GetTabelasLista_DoWork
 * and returns the file name straight away. Etiquetas_InsertValues copies label data and works out
 * per-product tax totals, and the TabEventos helpers create and fill the events table. Failures
 * come back as strings starting with "exp_", except in the TabEventos helpers, which rethrow.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Copies label data from SQL Server into the open SQLite connection, one table at a time.
        /// It copies Etiq and EtiqCampos for TabelaBase 'P', then the filtered products into
        /// EtiqProdutos. Next it totals each product's ProdutosImpostos rows and writes the totals
        /// back onto EtiqProdutos, and finally it copies several lookup tables, plus clients and
        /// lots when asked. It returns "" on success. On the first failure it returns "exp_" plus a
        /// table label and the message, and tables copied before the failure stay in the SQLite
        /// file.
        /// </summary>
        private String Etiquetas_InsertValues(ref SqlConnection connSQL, ref SQLiteConnection connSQLite, String armazem, String localizacao, String grupo, String familia, String subfamilia, String produto, String clientearred, Boolean importaProdutosInventario, Boolean importaLotes)
        {
            Exception exApp;

            // A null filter becomes empty so that the Trim and Replace calls below cannot fail,
            // and an empty filter means "do not filter on this".
            if (armazem == null) armazem = "";
            if (localizacao == null) localizacao = "";
            if (grupo == null) grupo = "";
            if (familia == null) familia = "";
            if (subfamilia == null) subfamilia = "";
            if (produto == null) produto = "";
            if (clientearred == null) clientearred = "";

            // Single quotes are doubled because these values are placed inside quoted SQL literals
            // in the WHERE clauses below; clientearred is only tested for length, so it is left as
            // is.
            armazem = armazem.Replace("'", "''");
            localizacao = localizacao.Replace("'", "''");
            grupo = grupo.Replace("'", "''");
            familia = familia.Replace("'", "''");
            subfamilia = subfamilia.Replace("'", "''");
            produto = produto.Replace("'", "''");

            try
            {
                // Each copy has its own try block, so the returned message names the table that
                // was being copied when the failure happened.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Etiq Where TabelaBase='P' Order By Codigo ", "Etiq", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Etiq" + " " + exApp.Message;
            }

            try
            {
                StringBuilder str = new StringBuilder();
                str.Append("Select EtiqCampos.* ");
                str.Append("from EtiqCampos ");
                str.Append("Inner Join Etiq on Etiq.Codigo = EtiqCampos.Codigo ");
                // Only fields of labels whose Etiq row has TabelaBase 'P' are copied, which
                // matches the Etiq copy above. They are ordered by label, then PosY, then PosX.
                str.Append("Where Etiq.TabelaBase='P' ");
                str.Append("Order By EtiqCampos.Codigo, EtiqCampos.PosY, EtiqCampos.PosX");
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, str.ToString(), "EtiqCampos", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "EtiqCampos" + " " + exApp.Message;
            }

            String strOutrosImpInsertColumns;
            String strOutrosImpInsertColumnValues;
            StringBuilder strWhere;

            try
            {
                // These extra columns and values are added to every EtiqProdutos row so that the
                // four other-tax fields start at 0 or empty. The update loop below overwrites them
                // only for products that have ProdutosImpostos rows.
                strOutrosImpInsertColumns = ", ValOutrosImp, ValOutrosImp_SemIva,ValOutrosImp_ValorIva, DescricaoOutrosImpostos";
                strOutrosImpInsertColumnValues = ", 0,0,0,''  ";

                StringBuilder str = new StringBuilder();
                str.AppendLine("Select Produtos.* from Produtos");
                
                // Builds the filter shared by both product queries. Armazem and localizacao each
                // require at least one MovProduto row for the product. Example: armazem "A1" and
                // grupo "G" give " Where (…Armazem='A1') > 0  and  Produtos.Grupo='G' ".
                strWhere = new StringBuilder();
                if (armazem.Trim().Length > 0)
                {
                    strWhere.AppendFormat(" Where (Select Count(MovProduto.NumRegisto) from MovProduto Where MovProduto.Codigo = Produtos.Codigo and MovProduto.Armazem='{0}') > 0 ", armazem);
                }
                if (localizacao.Trim().Length > 0)
                {
                    // The first condition added opens the clause with " Where ", and every later
                    // one is joined with " and ".
                    if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                    strWhere.AppendFormat(" (Select Count(MovProduto.NumRegisto) from MovProduto Where MovProduto.Codigo = Produtos.Codigo and MovProduto.Localizacao='{0}') > 0 ", localizacao);
                }


                // A specific product code replaces the grupo, familia and subfamilia filters
                // entirely; those three are applied only when produto is empty.
                if (produto.Trim().Length > 0)
                {
                    if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                    strWhere.AppendFormat(" Produtos.codigo='{0}' ", produto);
                }
                else
                {
                    if (grupo.Trim().Length > 0)
                    {
                        if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                        strWhere.AppendFormat(" Produtos.Grupo='{0}' ", grupo);
                    }
                    if (familia.Trim().Length > 0)
                    {
                        if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                        strWhere.AppendFormat(" Produtos.Familia='{0}' ", familia);
                    }
                    if (subfamilia.Trim().Length > 0)
                    {
                        if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                        strWhere.AppendFormat(" Produtos.subfamilia='{0}' ", subfamilia);
                    }
                }

                str.Append(strWhere.ToString());

                // With an empty strWhere, every product is copied.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, str.ToString(), "EtiqProdutos", strOutrosImpInsertColumns, strOutrosImpInsertColumnValues, "", false);


                // Reuses the same strWhere, so taxes are read only for the products just copied
                // into EtiqProdutos. Ordering by product and then by tax code keeps all rows for
                // one product together, and the control-break loop below depends on that.
                str = new StringBuilder();
                str.AppendLine("Select Produtos.Codigo as Produto,  Produtos.IvaTabVenda, Produtos.IvaTaxaVenda, ");
                str.AppendLine("ProdutosImpostos.Codigo, ");
                str.AppendLine("ProdutosImpostos.ConvertePV1, ProdutosImpostos.ConvertePV2,  ");
                str.AppendLine("ProdutosImpostos.ConvertePV3, ProdutosImpostos.ConvertePV4, ");
                str.AppendLine("ProdutosImpostos.ValorUnitario, ProdutosImpostos.Factor1, ");
                str.AppendLine("ProdutosImpostos.Factor2, ProdutosImpostos.Factor2, ProdutosImpostos.Factor3,");
                str.AppendLine("ProdutosImpostos.ValorResulSujeitoIVA");
                str.AppendLine("from Produtos");
                str.AppendLine("Inner Join ProdutosImpostos on ProdutosImpostos.Produto = Produtos.Codigo");
                // When strWhere is empty, the inner join still limits the rows to products that
                // have at least one ProdutosImpostos row.
                str.AppendFormat(" {0} \r\n",strWhere.ToString());
                str.AppendLine("Order By Produtos.Codigo, ProdutosImpostos.Codigo ");

                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                cmdSQL.CommandText = str.ToString();

                // Code of the product whose totals are being accumulated; empty means no product
                // has been read yet.
                String olProduto = "";

                StringBuilder strCodigoOutrosImp = new StringBuilder();

                // Running totals for the current product: the base subject to VAT, the base not
                // subject to VAT, and the VAT on the first.
                double vt_a_base = 0;
                double vt_semiva_a_base = 0;
                double vt_a_iva = 0;

                // A single parameterised UPDATE is prepared once and re-run with new values for
                // each product, keyed by EtiqProdutos.Codigo.
                SQLiteCommand cmdLite = new SQLiteCommand();
                cmdLite.Connection = connSQLite;
                cmdLite.Parameters.Add("@Produto", DbType.String);
                cmdLite.Parameters.Add("@ValOutrosImp", DbType.Double);
                cmdLite.Parameters.Add("@ValOutrosImp_SemIva", DbType.Double);
                cmdLite.Parameters.Add("@ValOutrosImp_ValorIva", DbType.Double);
                cmdLite.Parameters.Add("@DescricaoOutrosImpostos", DbType.String);

                StringBuilder strUpdLite = new StringBuilder();
                strUpdLite.AppendLine("Update EtiqProdutos Set ");
                strUpdLite.AppendLine("  ValOutrosImp = @ValOutrosImp");
                strUpdLite.AppendLine(", ValOutrosImp_SemIva = @ValOutrosImp_SemIva");
                strUpdLite.AppendLine(", ValOutrosImp_ValorIva = @ValOutrosImp_ValorIva");
                strUpdLite.AppendLine(", DescricaoOutrosImpostos = @DescricaoOutrosImpostos");
                strUpdLite.AppendLine("where Codigo=@Produto");
                cmdLite.CommandText = strUpdLite.ToString();

                // Control-break loop: when the Produto column changes, the totals of the previous
                // product are written and then reset for the new one.
                SqlDataReader dr = cmdSQL.ExecuteReader();
                if (dr.Read() == true)
                {

                    do
                    {
                        if (dr["Produto"].ToString().Equals(olProduto) == false)
                        {
                            // Skips the write on the first row, when no product has been
                            // accumulated yet. A product code that is blank after trimming is
                            // treated the same way, so its totals are not written.
                            if (olProduto.Trim().Length > 0)
                            {
                                cmdLite.Parameters["@Produto"].Value = olProduto;
                                cmdLite.Parameters["@ValOutrosImp"].Value = vt_a_base;
                                cmdLite.Parameters["@ValOutrosImp_SemIva"].Value = vt_semiva_a_base;
                                cmdLite.Parameters["@ValOutrosImp_ValorIva"].Value = vt_a_iva;
                                cmdLite.Parameters["@DescricaoOutrosImpostos"].Value = strCodigoOutrosImp.ToString();
                                cmdLite.ExecuteNonQuery();
                            }

                            olProduto = dr["Produto"].ToString();
                            vt_a_base = 0;
                            vt_semiva_a_base = 0;
                            vt_a_iva = 0;
                            strCodigoOutrosImp = new StringBuilder();
                        }

                        // The value of a tax row is ValorUnitario when it is positive. Otherwise
                        // it is Factor1×Factor2×Factor3 with zero factors counted as 1, rounded to
                        // 4 decimals, if at least one factor is non-zero. Example: ValorUnitario 0
                        // with factors 2, 0 and 1.5 gives 2×1×1.5 = 3.0. All factors zero leaves
                        // the value at 0.
                        double oValorBase = MainMod._drdouble(dr["ValorUnitario"]);
                        double oValorBase2 = 0;
                        if (oValorBase > 0)
                        {
                            oValorBase2 = oValorBase;
                        }
                        else
                        {
                            double of = MainMod._drdouble(dr["Factor1"]);
                            double os = MainMod._drdouble(dr["Factor2"]);
                            double ot = MainMod._drdouble(dr["Factor3"]);

                            if (of != 0 || os != 0 || ot != 0)
                            {
                                // Replacing zero factors by 1 lets a row set only one or two
                                // factors without the product collapsing to 0.
                                if (of == 0) of = 1;
                                if (os == 0) os = 1;
                                if (ot == 0) ot = 1;
                                oValorBase2 = of;
                                oValorBase2 *= os;
                                oValorBase2 *= ot;
                                oValorBase2 = (double)MainMod.ArredondaVal((decimal)oValorBase2, 4);
                            }
                        }

                        // Rows whose value ends up 0 add nothing to the totals, and their code is
                        // left out of DescricaoOutrosImpostos.
                        if (oValorBase2 != 0)
                        {
                            // When ValorResulSujeitoIVA is 1, the value goes into the taxed base
                            // and VAT is added at the product's IvaTaxaVenda percentage, rounded
                            // to 4 decimals. Example: 3.0 at 23 gives 0.69. Any other value puts
                            // it in the non-taxed base with no VAT.
                            if (MainMod.drint(dr["ValorResulSujeitoIVA"]) == 1)
                            {
                                vt_a_base += oValorBase2;

                                double v_aux3 = 0;
                                v_aux3 = oValorBase2 * (MainMod._drdouble(dr["IvaTaxaVenda"]) / 100);
                                v_aux3 = (double)MainMod.ArredondaVal((decimal)v_aux3, 4);
                                vt_a_iva += v_aux3;
                            }
                            else
                            {
                                vt_semiva_a_base += oValorBase2;
                            }

                            // Tax codes are joined with "/" in row order, for example "A" and then
                            // "B" give "A/B".
                            if (strCodigoOutrosImp.Length > 0)
                                strCodigoOutrosImp.Append("/");

                            strCodigoOutrosImp.Append(dr["Codigo"].ToString());
                        }

                    } while (dr.Read() == true);
                }

                dr.Close();

                // The last product has to be written after the loop, because a write is only
                // triggered when the next product's first row arrives.
                if (olProduto.Trim().Length > 0)
                {
                    cmdLite.Parameters["@Produto"].Value = olProduto;
                    cmdLite.Parameters["@ValOutrosImp"].Value = vt_a_base;
                    cmdLite.Parameters["@ValOutrosImp_SemIva"].Value = vt_semiva_a_base;
                    cmdLite.Parameters["@ValOutrosImp_ValorIva"].Value = vt_a_iva;
                    cmdLite.Parameters["@DescricaoOutrosImpostos"].Value = strCodigoOutrosImp.ToString();
                    cmdLite.ExecuteNonQuery();
                }

                dr.Dispose();
                cmdSQL.Dispose();
                cmdLite.Dispose();

            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "EtiqProdutos" + " " + exApp.Message;
            }




            try
            {
                // The lookup tables from here on are copied in full, with no product filter.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabIva", "TabIva", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "TabIva" + " " + exApp.Message;
            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Fornece", "Fornece", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Fornece" + " " + exApp.Message;
            }

            // Clients are copied only when clientearred is non-empty, and then only the rows with
            // Diversos = '1'.
            if (clientearred.Trim().Length > 0)
            {
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Clientes Where Diversos = '1' Order By Codigo ", "Clientes", "", "");
                }
                catch (Exception ex)
                {
                    exApp = ex;
                    return "exp_" + "Etiq" + " " + exApp.Message;
                }
            }

            try
            {
                // TabProdutoLotePreco is copied in full whether or not importaLotes is set.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabProdutoLotePreco", "TabProdutoLotePreco", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "TabProdutoLotePreco" + " " + exApp.Message;
            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabEstacao", "TabEstacao", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "TabEstacao" + " " + exApp.Message;
            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabSexo", "TabSexo", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "TabSexo" + " " + exApp.Message;

            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Referencias", "Referencias", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Referencias" + " " + exApp.Message;

            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Modelos", "Modelos", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Modelos" + " " + exApp.Message;

            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Cores", "Cores", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Cores" + " " + exApp.Message;

            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Tamanhos", "Tamanhos", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Tamanhos" + " " + exApp.Message;

            }

            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Comprimentos", "Comprimentos", "", "");
            }
            catch (Exception ex)
            {
                exApp = ex;
                return "exp_" + "Comprimentos" + " " + exApp.Message;

            }

            // Lots are copied only when importaLotes is true. The same filter rules are rebuilt
            // against the join to Produtos, so only lots of the products sent to EtiqProdutos are
            // copied.
            if (importaLotes == true)
            {
                try
                {
                    StringBuilder str = new StringBuilder();
                    str.AppendLine("Select TabLotes.* ");
                    str.AppendLine("from TabLotes ");
                    str.AppendLine("Inner Join Produtos on Produtos.Codigo = TabLotes.Produto  ");

                    strWhere = new StringBuilder();
                    if (armazem.Trim().Length > 0)
                    {
                        strWhere.AppendFormat(" Where (Select Count(MovProduto.NumRegisto) from MovProduto Where MovProduto.Codigo = Produtos.Codigo and MovProduto.Armazem='{0}') > 0 ", armazem);
                    }
                    if (localizacao.Trim().Length > 0)
                    {
                        if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                        strWhere.AppendFormat(" (Select Count(MovProduto.NumRegisto) from MovProduto Where MovProduto.Codigo = Produtos.Codigo and MovProduto.Localizacao='{0}') > 0 ", localizacao);
                    }

                    // As in the product query, a product code takes the place of the grupo,
                    // familia and subfamilia conditions.
                    if (produto.Trim().Length > 0)
                    {
                        if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                        strWhere.AppendFormat(" Produtos.codigo='{0}' ", produto);
                    }
                    else
                    {
                        if (grupo.Trim().Length > 0)
                        {
                            if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                            strWhere.AppendFormat(" Produtos.Grupo='{0}' ", grupo);
                        }
                        if (familia.Trim().Length > 0)
                        {
                            if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                            strWhere.AppendFormat(" Produtos.Familia='{0}' ", familia);
                        }
                        if (subfamilia.Trim().Length > 0)
                        {
                            if (strWhere.Length == 0) strWhere.Append(" Where "); else strWhere.Append(" and ");
                            strWhere.AppendFormat(" Produtos.subfamilia='{0}' ", subfamilia);
                        }
                    }

                    str.AppendLine(strWhere.ToString());



                    CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, str.ToString(), "TabLotes", "", "");
                }
                catch (Exception ex)
                {
                    exApp = ex;
                    return "exp_" + "TabLotes" + " " + exApp.Message;
                }
            }

            // An empty string is the success value that callers test against the "exp_" prefix.
            return "";
        }

        /// <summary>
        /// Public entry point. It rejects calls whose i_pp does not equal the fixed pass-phrase,
        /// and checks the licence described by sl, ul and pl before doing any work. It returns
        /// whatever SQLToSQLite_AUtil_OL_GetTabelasLista_AposLicenca returns, or an "exp_" message.
        /// The licence arguments are not passed on.
        /// </summary>
        public string SQLToSQLite_AUtil_OL_GetTabelasLista(String i_pp, String i_ser, String i_db, String i_l, String i_p, String sl, String ul, String pl, String listatab, String listatabwhere, String listatabinner, String listaarm, String opname, String zip)
        {
            Exception exApp;

            // A wrong pass-phrase returns "exp_invalid" before any licence lookup or database
            // connection is attempted.
            if (i_pp != "<ACCESS_CODE>")
                return "exp_invalid";

            // Wrapping the list in semicolons lets each table name be matched as ";name;" by
            // CriaDBAUtil_ListaTabelas. Example: "produtos;clientes" becomes
            // ";produtos;clientes;".
            if (listatab.StartsWith(";") == false)
                listatab = ";" + listatab;
            if (listatab.EndsWith(";") == false)
                listatab = listatab + ";";

            try
            {
                FenraTroLic euroLic = new FenraTroLic();
                LicencasMan.Licenca_File licFile = euroLic.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao aplicacao = null;
                aplicacao = licFile.Lic.GetAplicacao("GES123");
                if (aplicacao != null)
                {
                    // The contract end is compared as a string with today's date in yyyy-MM-dd
                    // form. That ordering is chronological only if DataFimContrato is stored in
                    // the same form. A past end date returns "exp_Contrato Expirado a" followed by
                    // that date.
                    if (aplicacao.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        return "exp_Contrato Expirado a " + aplicacao.DataFimContrato;
                }
                else
                    return "exp_Aplicação não suportada!";
            }
            catch (Exception ex)
            {
                // Any failure while reading the licence is reported as "exp_" plus its message
                // instead of being thrown.
                exApp = ex;
                return "exp_" + exApp.Message;
            }
            return SQLToSQLite_AUtil_OL_GetTabelasLista_AposLicenca(i_pp, i_ser, i_db, i_l, i_p, listatab, listatabwhere, listatabinner, listaarm, opname, zip);
        }

        /// <summary>
        /// The work of SQLToSQLite_AUtil_OL_GetTabelasLista once the pass-phrase and the licence have passed.
        /// </summary>
        internal string SQLToSQLite_AUtil_OL_GetTabelasLista_AposLicenca(String i_pp, String i_ser, String i_db, String i_l, String i_p, String listatab, String listatabwhere, String listatabinner, String listaarm, String opname, String zip)
        {
            Exception exApp;

            // Returns either the file name minus its last three characters, or an "exp_" message.
            // Filling the tables continues on a background thread after this method returns.
            string db3file = "";
            // MainMod.ConnStrManual builds the SQL Server connection string from the server,
            // database, login and password arguments.
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
                db3file = CriaDBAUtil_ListaTabelas(connSQL, i_db, i_l, listatab);
                // An "exp_" result from creating the file skips the worker and is returned
                // unchanged.
                if (db3file.StartsWith("exp_") == false)
                {
                    // The worker gets the server, database and credentials in args rather than
                    // this connection, which is closed in finally once the worker has been
                    // started.
                    bgPars_GetTabelasLista args = new bgPars_GetTabelasLista();
                    args.i_ser = i_ser;
                    args.i_db = i_db;
                    args.i_l = i_l;
                    args.i_p = i_p;
                    args.listatab = listatab;
                    // The caller's listatabwhere is handed to the worker under the name
                    // listatabcond.
                    args.listatabcond = listatabwhere;
                    args.listatabinner = listatabinner;
                    args.db3file = db3file;
                    args.listaarm = listaarm;
                    args.opname = opname;
                    args.zip = zip;

                    BackgroundWorker workerTabelasLista = new BackgroundWorker();
                    workerTabelasLista.DoWork += new DoWorkEventHandler(bgOL_GetTabelasLista_DoWork);
                    // RunWorkerAsync returns at once; this method does not wait for the worker or
                    // see its errors.
                    workerTabelasLista.RunWorkerAsync(args);

                    // The file created ends in ".db3___". The caller gets the name ending in
                    // ".db3", e.g. "…_ol_listatab.db3___" is returned as "…_ol_listatab.db3".
                    db3file = db3file.Substring(0, db3file.Length - 3);
                }
            }
            catch (Exception ex)
            {
                exApp = ex;
                db3file = "exp_" + exApp.Message;
            }
            finally
            {
                // The connection is closed and disposed on both the success path and the error
                // path.
                if (connSQL.State == ConnectionState.Open) connSQL.Close();
                connSQL.Dispose();
            }

            return db3file;
        }

        /// <summary>
        /// Creates a new SQLite file under the server base path with empty tables for the names in
        /// listatab, and returns its full path or an "exp_" message. Matching uses ";name;" tokens,
        /// so listatab must already be wrapped in semicolons, as
        /// SQLToSQLite_AUtil_OL_GetTabelasLista does.
        /// </summary>
        public String CriaDBAUtil_ListaTabelas(SqlConnection connSQL, String db, String uid, String listatab)
        {
            Exception exApp;
            String SQLiteFile = "";
            String basePath = MainMod.GetServerBasePath();
            // Lowercasing makes the token checks below case-insensitive, e.g. ";Produtos;" still
            // matches ";produtos;".
            listatab = listatab.ToLower();

            int icount = 0;
            // The name includes the database, the login and a timestamp to the millisecond. If the
            // file already exists, it waits one second and builds a new name. On the fourth
            // collision in a row it returns "exp_exists" after that wait.
            while (true)
            {
                SQLiteFile = basePath + "\\" + db + "_" + uid + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + "_ol_listatab.db3___";
                if (File.Exists(SQLiteFile) == true)
                {
                    MainMod.Espera(1000);
                    if (icount >= 3) return "exp_exists";

                    icount++;
                }
                else
                    break;
            }

            // The SQLite connection string is just the data source path.
            String SQL2 = "Data Source=" + SQLiteFile + ";";

            // CreateFile makes the empty database file, which is then opened to create the tables.
            SQLiteConnection.CreateFile(SQLiteFile);
            SQLiteConnection connSQLite = new SQLiteConnection(SQL2);


            SQLiteCommand cmdLite = new SQLiteCommand();

            try
            {
                connSQLite.Open();
                // MainMod.SQLite_Pragmas is applied to the open connection before any table is
                // created.
                MainMod.SQLite_Pragmas(connSQLite);

                cmdLite.Connection = connSQLite;

                // Tables created through SQLTable_To_SQLiteCreateScript take their columns from
                // the SQL Server table. The tables written out by hand carry only the listed
                // columns, with COLLATE NOCASE on text columns.
                if (listatab.Contains(";movconferencia_config;") == true)
                {
                    cmdLite.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "MovConferencia_Config", "", "");
                    cmdLite.ExecuteNonQuery();
                }

                if (listatab.Contains(";movconferencia;") == true)
                {
                    cmdLite.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "MovConferencia", "", "");
                    cmdLite.ExecuteNonQuery();
                }

                // The ";clientes;" token also creates the client group, family and subfamily
                // tables and ClientesMoradas.
                if (listatab.Contains(";clientes;") == true)
                {
                    StringBuilder strCliSQLite = new StringBuilder();
                    strCliSQLite.AppendLine("Create Table Clientes (");
                    strCliSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strCliSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Observa  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Movimenta integer null");
                    strCliSQLite.AppendLine(", IvaCaixa  integer null");
                    strCliSQLite.AppendLine(", Grupo  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Familia  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", SubFamilia  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Contribuinte text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Pais text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(") ");
                    cmdLite.CommandText = strCliSQLite.ToString();
                    cmdLite.ExecuteNonQuery();

                    strCliSQLite = new StringBuilder();
                    strCliSQLite.AppendLine("Create Table TabGrupoCli (");
                    strCliSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strCliSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(") ");
                    cmdLite.CommandText = strCliSQLite.ToString();
                    cmdLite.ExecuteNonQuery();

                    strCliSQLite = new StringBuilder();
                    strCliSQLite.AppendLine("Create Table TabFamCli (");
                    strCliSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strCliSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(") ");
                    cmdLite.CommandText = strCliSQLite.ToString();
                    cmdLite.ExecuteNonQuery();

                    strCliSQLite = new StringBuilder();
                    strCliSQLite.AppendLine("Create Table TabSubFamCli (");
                    strCliSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strCliSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(") ");
                    cmdLite.CommandText = strCliSQLite.ToString();
                    cmdLite.ExecuteNonQuery();

                    strCliSQLite = new StringBuilder();
                    strCliSQLite.AppendLine("Create Table ClientesMoradas (");
                    strCliSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strCliSQLite.AppendLine(", Cliente text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strCliSQLite.AppendLine(") ");
                    cmdLite.CommandText = strCliSQLite.ToString();
                    cmdLite.ExecuteNonQuery();
                }

                if (listatab.Contains(";movcliente;") == true)
                {
                    StringBuilder strMovSQLite = new StringBuilder();
                    strMovSQLite.AppendLine("Create Table MovCliente (");
                    strMovSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strMovSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Tipo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Numero text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Ano text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Data text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Armazem text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", CodigoMorada text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(") ");
                    cmdLite.CommandText = strMovSQLite.ToString();
                    cmdLite.ExecuteNonQuery();
                }

                // The ";movproduto;" token also creates MovProdutoOutrosDados, with its columns
                // taken from SQL Server.
                if (listatab.Contains(";movproduto;") == true)
                {
                    StringBuilder strMovSQLite = new StringBuilder();
                    strMovSQLite.AppendLine("Create Table MovProduto (");
                    strMovSQLite.AppendLine("NumRegisto integer primary key autoincrement");
                    strMovSQLite.AppendLine(", Codigo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Descricao  text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Tipo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Numero text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Ano text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Data text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Preco real null");
                    strMovSQLite.AppendLine(", QuantNormal real null");
                    strMovSQLite.AppendLine(", Armazem text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Estacao text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Sexo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Referencia text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Modelo text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Cor text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Tamanho text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Comprimento text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Fornece text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Localizacao text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Lote text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", DataFabrico text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", DataValidade text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", Identifica text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(", MVO_NumeroSerie text null COLLATE NOCASE");
                    strMovSQLite.AppendLine(") ");
                    cmdLite.CommandText = strMovSQLite.ToString();
                    cmdLite.ExecuteNonQuery();


                    String odcrcommand = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "MovProdutoOutrosDados", "", "");
                    cmdLite.CommandText = odcrcommand;
                    cmdLite.ExecuteNonQuery();
                }

                if (listatab.Contains(";produtos;") == true)
                {
                    Produtos_CriaTab(cmdLite);
                }

                if (listatab.Contains(";produtoscodigosbarras;") == true)
                {
                    ProdutosCodBarras_CriaTab(cmdLite);
                }

                if (listatab.Contains(";produtosinventario;") == true)
                {
                    // A non-empty message from ProdutosInventario_CriaEstruturas is returned in
                    // place of the file name. The finally block still disposes the command and
                    // closes the connection, and the file stays on disk.
                    String errInventario = ProdutosInventario_CriaEstruturas(ref connSQLite);
                    if (errInventario.Trim().Length > 0)
                        return errInventario;
                }

                if (listatab.Contains(";utilizador;") == true)
                {
                    StringBuilder strMovSQLite = new StringBuilder();
                    strMovSQLite.AppendLine("create table utilizador (");
                    strMovSQLite.AppendLine("numregisto integer primary key autoincrement");
                    strMovSQLite.AppendLine(", codigo text null collate nocase");
                    strMovSQLite.AppendLine(", login text null collate nocase");
                    strMovSQLite.AppendLine(") ");
                    cmdLite.CommandText = strMovSQLite.ToString();
                    cmdLite.ExecuteNonQuery();
                }

                // The second check has no closing semicolon, so any token that begins with
                // "tabeventos_red" also creates TabEventos.
                if (listatab.Contains(";tabeventos;") == true || listatab.Contains(";tabeventos_red") == true)
                {
                    TabEventos_CreateTable(connSQL, cmdLite);
                }

                if (listatab.Contains(";obras;") == true)
                {
                    Obras_CriaTab(cmdLite);
                }

                // After this class's tables, two more classes add their own tables to the same
                // file from the same list. An exception from either one lands in the catch below.
                new AndroidImportService.cAUtil_Alv().CriaDBAUtil_ListaTabelas(connSQL, connSQLite, listatab);
                new AndroidImportService.cAUtil_Mar().CriaDBAUtil_ListaTabelas(connSQL, connSQLite, listatab);
            }
            catch (Exception ex)
            {
                exApp = ex;
                // On failure the path is replaced by the "exp_" message. The file already created,
                // and any tables made so far, stay on disk.
                SQLiteFile = "exp_" + exApp.Message;
            }
            finally
            {
                cmdLite.Dispose();
                // Errors while closing the SQLite connection are ignored, so the result string is
                // still returned.
                try
                {
                    if (connSQLite.State == ConnectionState.Open) connSQLite.Close();
                    connSQLite.Dispose();
                }
                catch { }
            }

            return SQLiteFile;
        }

        /// <summary>
        /// Creates TabEventos with the SQL Server columns plus NumRegOri, Avisou and Reduzida. The
        /// unique index on NumRegOri allows each source event to appear only once. Exceptions are
        /// thrown on to the caller, and CriaDBAUtil_ListaTabelas turns them into an "exp_" result.
        /// </summary>
        private void TabEventos_CreateTable(SqlConnection connSQL, SQLiteCommand cmdLite)
        {
            try
            {
                cmdLite.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabEventos", ", NumRegOri integer null, Avisou integer null, Reduzida integer null", "");
                cmdLite.ExecuteNonQuery();

                cmdLite.CommandText = "CREATE UNIQUE INDEX IX_NumRegOri ON TabEventos (NumRegOri)";
                cmdLite.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies events into the SQLite TabEventos built by TabEventos_CreateTable. inner is
        /// appended as join text and where as extra conditions. When reduzida is true, the text
        /// fields are sent empty and TempoPrevisto is sent as 0, while the key, date, time, user
        /// and status columns keep their values. In both modes NumRegOri is copied from NumRegisto.
        /// </summary>
        private void TabEventos_InsertRegistos(SqlConnection connSQL, SQLiteConnection connSQLite, String inner, String where, bool reduzida)
        {
            try
            {
                where = where.Trim();
                // The query below already has its own Where, so a leading "where" keyword in the
                // caller's text (any case) is replaced by " and ". Example: "WHERE Executado=0"
                // becomes " and  Executado=0". Text without that keyword is appended unchanged.
                if (where.ToLower().StartsWith("where") == true)
                    where = " and " + where.Substring(5);

                StringBuilder str = new StringBuilder();
                if(reduzida==false)
                {
                    // The full form sets Reduzida and Avisou to 0 and NumRegOri to the source
                    // NumRegisto.
                    str.AppendLine("Select 0 as Reduzida, TabEventos.*, TabEventos.NumRegisto as NumRegOri, 0 as Avisou ");
                    str.AppendLine("from TabEventos ");
                    str.AppendLine(inner);
                }
                else
                {
                    // The reduced form sets Reduzida to 1 and sends the descriptive and linking
                    // text columns as empty strings.
                    str.AppendLine("Select 1 as Reduzida, TabEventos.NumRegisto, TabEventos.Codigo, '' as Assunto, '' as Descricao, ");
                    str.AppendLine("TabEventos.UtilizadorAviso, TabEventos.DataAviso, TabEventos.DataEvento, ");
                    str.AppendLine("TabEventos.HoraAviso, TabEventos.HoraEvento, TabEventos.InibirMensagens,");
                    str.AppendLine("TabEventos.Executado, TabEventos.Utilizador, TabEventos.DataSys, '' as ObservaExe,");
                    str.AppendLine("'' as DataRegisto, '' as NumContrato, '' as CliFor, '' as Entidade, '' as Produto, '' as NumObra,");
                    str.AppendLine("0 as TempoPrevisto, '' as UtilizadorCriacao,  TabEventos.NumRegisto as NumRegOri ");
                    str.AppendLine("from TabEventos");
                    str.AppendLine(inner);
                }

                // This condition is true on every row. It gives the caller's conditions a Where to
                // attach to with " and ".
                str.AppendLine("Where TabEventos.NumRegisto = TabEventos.NumRegisto ");
                str.AppendLine(where);


                // Because NumRegOri is a unique index in SQLite, inserting the same source event
                // twice would fail and the exception would be thrown on to the caller.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, str.ToString(), "TabEventos", "", "");
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

    }
}
