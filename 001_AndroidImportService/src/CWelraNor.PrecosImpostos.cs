/*
 * Computes the value of a work order (obra) and looks up product prices and sellers in a SQL
 * Server database through the caller's open connection. CalculoValObra builds one shared set of
 * filters and runs several MovObra queries. In one of its modes it calls
 * Get_Imposto_ImpostosMovProduto and Get_IVA_ImpostosMovProduto for each row to collect the other
 * taxes. The pricing methods read configuration through ResultaCampo to pick a price-list column
 * name, then read that column from Produtos. Column names that are concatenated into SQL pass
 * through NomeColuna first. Each data reader is closed before the next command on the same
 * connection, because SqlConnection allows only one open reader unless multiple active result sets
 * are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using HtmlAgilityPack;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services;



namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Totals movements with Sinal 1 (outgoing) and Sinal -1 (returned) for the filtered obra,
        /// product, date range, seller and Auto. The client's FormulaIVA picks the mode: 0 runs
        /// four aggregate queries and keeps everything in slot 1; 1 reads row by row and spreads
        /// values over VAT slots. ConfigObras.TipoControlo then decides which totals make up the
        /// result.
        /// </summary>
        public decimal CalculoValObra(SqlConnection conn, string strObra, string strTipoPreco, string strProduto, decimal curQuant, decimal curDesc, decimal curCusto, decimal curIva, string strGDataIni, string strGDataFim, string strVendedor, decimal curImpostosSemIVA, decimal curIvaImpostos, string strAuto)
        {
            decimal CalculoValObra = 0;
            DataTable rstSQL = new DataTable();
            DataTable rstLin = new DataTable();
            int intIva = 0;
            // Slot arrays are indexed 1 to 15 and index 0 is never used. In mode 1 each slot holds
            // one IvaTab code; in mode 0 only slot 1 is filled.
            string[] strIva = new string[16];
            decimal[] curIvas = new decimal[16];
            decimal[] curValorIvas = new decimal[16];
            decimal[] curDevolutyIvas = new decimal[16];
            decimal[] curDevolutyIvasIVA = new decimal[16];
            decimal[] curValoresLiquidos = new decimal[16];
            decimal[] curOutrosImpostosS_Iva = new decimal[16];
            decimal[] curIvaOutrosImpostos = new decimal[16];
            decimal[] curOutrosImpostos_Iva = new decimal[16];

            StringBuilder sSQLFiltro = new StringBuilder();
            Dictionary<string, object> parametrosFiltro = new Dictionary<string, object>();
            int intFormulaIVA = 0;
            string strCliente = "";

            // curValorIvas and curDevolutyIvasIVA are not cleared here, but new decimal arrays
            // already start at zero.
            for (intIva = 1; intIva <= 15; intIva++)
            {
                curValoresLiquidos[intIva] = 0;
                curDevolutyIvas[intIva] = 0;
                strIva[intIva] = "";
                curIvas[intIva] = 0;
                curOutrosImpostosS_Iva[intIva] = 0;
                curIvaOutrosImpostos[intIva] = 0;
                curOutrosImpostos_Iva[intIva] = 0;
            }
            // These are value parameters, so resetting or changing them has no effect on the
            // caller; here they act as local accumulators.
            curImpostosSemIVA = 0;
            curIvaImpostos = 0;


            // A blank price type falls back to the Preco column. A dotted name such as
            // Empregados.X is quoted part by part, e.g. [Empregados].[X].
            if (strTipoPreco.Trim().Length == 0) strTipoPreco = "Preco";
            string strColunaPreco = NomeColuna(strTipoPreco);

            //vai ver o cliente para procurar dados
            strCliente = "";
            intFormulaIVA = 0;


            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Cliente from Obras With (NoLock) Where NumObra=@obra";
            cmd.Parameters.Add("@obra", SqlDbType.VarChar, 10).Value = strObra;
            // The reader must be closed before any further command runs on this connection.
            SqlDataReader readerObra = cmd.ExecuteReader();
            if (readerObra.Read() == true)
            {
                strCliente = readerObra["Cliente"].ToString();
            }
            readerObra.Close();



            if (strCliente.Trim().Length > 0)
            {
                // With no client on the obra, or no such obra, the mode stays 0.
                intFormulaIVA = MainMod.drint(ResultaCampo("Clientes", "FormulaIVA", "Codigo", strCliente, "",conn ));
            }

            // TipoControlo 2 forces mode 0 because its total reads curImpostosSemIVA, and only the
            // mode 0 queries fill that value.
            if (MainMod.drint(ResultaCampo("ConfigObras", "TipoControlo", "", "", "", conn)) == 2)
            {
                intFormulaIVA = 0;

            }

            // The filter text and its parameter values are built once and reused by every query
            // below. A blank argument leaves its filter out, so a blank obra totals across all
            // obras.
            if (strObra.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.numobra=@w_numobra");
                parametrosFiltro.Add("@w_numobra", strObra);
            }

            if (strProduto.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.produto=@w_produto");
                parametrosFiltro.Add("@w_produto", strProduto);
            }

            if (strGDataIni.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.data>=@w_dataini");
                parametrosFiltro.Add("@w_dataini", MainMod.PData(strGDataIni));
            }

            if (strGDataFim.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.data<=@w_datafim");
                parametrosFiltro.Add("@w_datafim", MainMod.PData(strGDataFim));
            }

            if (strVendedor.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.Vendedor=@w_vendedor");
                parametrosFiltro.Add("@w_vendedor", strVendedor);
            }

            if (strAuto.Trim().Length > 0)
            {
                sSQLFiltro.Append(" and MovObra.Auto=@w_auto");
                parametrosFiltro.Add("@w_auto", strAuto);
            }

            string sSQLinnerprod_Empr = "";
            // The prefix test ignores case. The join makes Empregados columns available when the
            // price column is taken from that table.
            if (strTipoPreco.ToUpper().StartsWith("EMPREGADOS."))
            {
                sSQLinnerprod_Empr = " full outer join Empregados on Empregados.Produto=MovObra.Produto ";
            }

            // Mode 0 runs four queries: outgoing sums, outgoing other taxes, returned sums,
            // returned other taxes.
            if (intFormulaIVA == 0)
            {
                cmd = new SqlCommand();
                cmd.Connection = conn;
                StringBuilder sb = new StringBuilder();
                // ValSai is quantity times the chosen price minus the three discount values,
                // summed over outgoing rows.
                sb.Append("select I=sum(MovObra.valoriva),Q=sum(MovObra.quantidade),D=sum(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3),Custos=sum(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("),ValSai=sum(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("-(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3)) from movobra With (NoLock) ");
                sb.Append(sSQLinnerprod_Empr);
                sb.Append(" where  MovObra.Sinal = 1 ");
                sb.Append(sSQLFiltro);
                cmd.CommandText = sb.ToString();
                AdicionaParametros(cmd, parametrosFiltro);
                SqlDataReader myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    if (!(myreader["I"] is System.DBNull)) curIva = MainMod.drdecimal(myreader["I"]);
                    if (!(myreader["Q"] is System.DBNull)) curQuant = MainMod.drdecimal(myreader["Q"]);
                    if (!(myreader["D"] is System.DBNull)) curDesc = MainMod.drdecimal(myreader["D"]);
                    if (!(myreader["Custos"] is System.DBNull)) curCusto = MainMod.drdecimal(myreader["Custos"]);
                    if (!(myreader["ValSai"] is System.DBNull)) curValoresLiquidos[1] = MainMod.drdecimal(myreader["ValSai"]);
                }
                myreader.Close();

                // This is copied before the returned VAT is subtracted from curIva, so slot 1
                // keeps outgoing VAT only. Returned VAT is taken off at the end through
                // curDevolutyIvasIVA.
                curValorIvas[1] = curIva;

                //vem aqui buscar mais os outros impostos


                cmd = new SqlCommand();
                cmd.Connection = conn;

                sb = new StringBuilder();
                // Tax rows are matched to movements by Tipo, Numero and a year taken from the
                // first four characters of MovObra.Data.
                sb.Append("select Imposto_=sum(ImpostosMovProduto.Imposto),IVA_=sum(ImpostosMovProduto.ValorIVA) from ImpostosMovProduto With (NoLock) full outer join MovObra With (NoLock) on (MovObra.Tipo=ImpostosMovProduto.Tipo and MovObra.Numero=ImpostosMovProduto.numero and substring(MovObra.Data,1,4)=ImpostosMovProduto.ano)  where MovObra.Sinal = 1");
                sb.Append(sSQLFiltro);
                cmd.CommandText = sb.ToString();
                AdicionaParametros(cmd, parametrosFiltro);
                myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    if (!(myreader["Imposto_"] is System.DBNull)) curImpostosSemIVA = MainMod.drdecimal(myreader["Imposto_"]);
                    if (!(myreader["IVA_"] is System.DBNull)) curIvaImpostos = MainMod.drdecimal(myreader["IVA_"]);
                }
                myreader.Close();

                cmd = new SqlCommand();
                cmd.Connection = conn;
                sb = new StringBuilder();
                sb.Append("select D=sum(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("-(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3)),Custo=sum(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("),Iva=sum(MovObra.valoriva),Desco=sum(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3),Q=sum(MovObra.quantidade) from movobra With (NoLock) ");
                sb.Append(sSQLinnerprod_Empr);
                sb.Append(" where MovObra.Sinal = -1");
                sb.Append(sSQLFiltro);
                cmd.CommandText = sb.ToString();
                AdicionaParametros(cmd, parametrosFiltro);
                myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    // Returned amounts are stored as absolute values, so they come out positive
                    // whatever sign they have in the table.
                    if (!(myreader["D"] is System.DBNull)) curDevolutyIvas[1] = Math.Abs(MainMod.drdecimal(myreader["D"]));
                    if (!(myreader["Custo"] is System.DBNull)) curCusto = curCusto - Math.Abs(MainMod.drdecimal(myreader["Custo"]));
                    if (!(myreader["Iva"] is System.DBNull))
                    {
                        curIva = curIva - Math.Abs(MainMod.drdecimal(myreader["Iva"]));
                        curDevolutyIvasIVA[1] = Math.Abs(MainMod.drdecimal(myreader["Iva"]));
                    }
                    if (!(myreader["Desco"] is System.DBNull)) curDesc = curDesc - MainMod.drdecimal(myreader["Desco"]);
                    if (!(myreader["Q"] is System.DBNull)) curQuant = curQuant - Math.Abs(MainMod.drdecimal(myreader["Q"]));
                }
                myreader.Close();
                cmd = new SqlCommand();
                cmd.Connection = conn;

                sb = new StringBuilder();
                sb.Append("select Imposto_=sum(ImpostosMovProduto.Imposto),IVA_=sum(ImpostosMovProduto.ValorIVA) from ImpostosMovProduto With (NoLock) full outer join MovObra With (NoLock) on (MovObra.Tipo=ImpostosMovProduto.Tipo and MovObra.Numero=ImpostosMovProduto.numero and substring(MovObra.Data,1,4)=ImpostosMovProduto.ano)   where MovObra.Sinal = -1 ");
                sb.Append(sSQLFiltro);
                cmd.CommandText = sb.ToString();
                AdicionaParametros(cmd, parametrosFiltro);
                myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    // Returned taxes are subtracted, so curImpostosSemIVA and curIvaImpostos end
                    // up as net outgoing-minus-returned figures.
                    if (!(myreader["Imposto_"] is System.DBNull)) curImpostosSemIVA -= MainMod.drdecimal(myreader["Imposto_"]);
                    if (!(myreader["IVA_"] is System.DBNull)) curIvaImpostos -= MainMod.drdecimal(myreader["IVA_"]);
                }
                myreader.Close();

            }


            // Mode 1 reads individual rows so that value and VAT can be grouped by each row's VAT
            // code.
            if (intFormulaIVA == 1)
            {

                cmd = new SqlCommand();
                cmd.Connection = conn;

                StringBuilder sb = new StringBuilder();
                sb.Append("select MovObra.Sinal,MovObra.Produto,MovObra.Tipo,MovObra.numero,MovObra.data,MovObra.Identifica,MovObra.Quantidade,MovObra.IvaTab,MovObra.IvaTaxa,MovObra.ValorIva,Devoluty=(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("-(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3)),Desconty=(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3),Custos=(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("),ValSai=(MovObra.quantidade*");
                sb.Append(strColunaPreco);
                sb.Append("-(MovObra.valordesc1+MovObra.valordesc2+MovObra.valordesc3)) from movobra With (NoLock) ");
                sb.Append(sSQLinnerprod_Empr);
                sb.Append(" where  (MovObra.Sinal = 1 or MovObra.Sinal = -1) ");
                sb.Append(sSQLFiltro);
                // Outgoing rows come first, so slots are numbered in the order VAT codes first
                // appear among outgoing movements.
                sb.Append(" order by MovObra.Sinal DESC ");
                cmd.CommandText = sb.ToString();
                AdicionaParametros(cmd, parametrosFiltro);

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(rstSQL);

                if (rstSQL.Rows.Count > 0)
                {
                    foreach (DataRow dr in rstSQL.Rows)
                    {
                        intIva = 0;
                        // Scans from slot 1 for the slot that already holds this IvaTab, or else
                        // the first empty one. Example: codes A, B, A go to slots 1, 2, 1.
                        while (true)
                        {
                            intIva = intIva + 1;
                            if (strIva[intIva] == dr["IvaTab"].ToString() || strIva[intIva] == "")
                            {
                                strIva[intIva] = dr["IvaTab"].ToString();
                                // The rate is rewritten for every row in the slot, so the last row
                                // read sets that slot's rate.
                                curIvas[intIva] = MainMod.drdecimal(dr["IvaTaxa"]);
                                break;
                            }
                        }
                        if (MainMod.drint(dr["Sinal"]) == 1)
                        {
                            curQuant = curQuant + MainMod.drdecimal(dr["quantidade"]);
                            curDesc = curDesc + MainMod.drdecimal(dr["Desconty"]);
                            curCusto = curCusto + MainMod.drdecimal(dr["Custos"]);
                            curValoresLiquidos[intIva] = curValoresLiquidos[intIva] + MainMod.drdecimal(dr["ValSai"]);
                            curValorIvas[intIva] = curValorIvas[intIva] + MainMod.drdecimal(dr["ValorIva"]);
                            // Rows without Identifica get no other-tax lookup.
                            if (!(dr["identifica"] is System.DBNull))
                            {
                                // Three lookups per row: taxes with a VAT table, the VAT on the
                                // taxes, and taxes without a VAT table. The year is the first four
                                // characters of the row's date text, matching the join used in
                                // mode 0.
                                curOutrosImpostosS_Iva[intIva] = curOutrosImpostosS_Iva[intIva] + Get_Imposto_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), true, "", false);
                                curIvaOutrosImpostos[intIva] = curIvaOutrosImpostos[intIva] + Get_IVA_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), false);
                                curOutrosImpostos_Iva[intIva] = curOutrosImpostos_Iva[intIva] + Get_Imposto_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), false, "", false);
                            }

                        }

                        if (MainMod.drint(dr["Sinal"]) == -1)
                        {
                            curQuant = curQuant - MainMod.drdecimal(dr["quantidade"]);
                            curDesc = curDesc - MainMod.drdecimal(dr["Desconty"]);
                            curCusto = curCusto - MainMod.drdecimal(dr["Custos"]);
                            curValoresLiquidos[intIva] = curValoresLiquidos[intIva] - MainMod.drdecimal(dr["ValSai"]);
                            curValorIvas[intIva] = curValorIvas[intIva] - MainMod.drdecimal(dr["ValorIva"]);

                            // Returned value and VAT are also recorded in the Devoluty arrays,
                            // while the net arrays above have already been reduced.
                            curDevolutyIvas[intIva] = curDevolutyIvas[intIva] + MainMod.drdecimal(dr["Devoluty"]);
                            curDevolutyIvasIVA[intIva] = curDevolutyIvasIVA[intIva] + MainMod.drdecimal(dr["ValorIva"]);
                            if (!(dr["identifica"] is System.DBNull))
                            {
                                curOutrosImpostosS_Iva[intIva] = curOutrosImpostosS_Iva[intIva] - Get_Imposto_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), true, "", false);
                                curIvaOutrosImpostos[intIva] = curIvaOutrosImpostos[intIva] - Get_IVA_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), false);
                                curOutrosImpostos_Iva[intIva] = curOutrosImpostos_Iva[intIva] - Get_Imposto_ImpostosMovProduto(conn, dr["Produto"].ToString(), dr["identifica"].ToString(), "C", strCliente, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["data"].ToString().Substring(0, 4), false, "", false);
                            }
                        }
                    }
                }
                // VAT is recomputed per slot from its net value instead of using the summed
                // ValorIva. Example: net 200 at rate 23 gives 200 * 0.23 = 46.
                curIva = 0;
                for (intIva = 1; intIva <= 15; intIva++)
                {
                    curValorIvas[intIva] = curValoresLiquidos[intIva] * (curIvas[intIva] / 100);
                    curIva = curIva + curValorIvas[intIva];
                }
            }

                //soma os peços os o iva
                if (MainMod.drint(ResultaCampo("ConfigObras", "TipoControlo", "", "", "", conn)) <= 1)
                {
                    // For TipoControlo 0 or 1 the result is net value plus VAT plus the three
                    // other-tax arrays across all slots. Only mode 1 fills the other-tax arrays.
                    CalculoValObra = 0;
                    for (intIva = 1; intIva <= 15; intIva++)
                    {
                        CalculoValObra = CalculoValObra + curOutrosImpostosS_Iva[intIva] + curIvaOutrosImpostos[intIva] + curOutrosImpostos_Iva[intIva];
                        CalculoValObra = CalculoValObra + curValoresLiquidos[intIva] + curValorIvas[intIva];
                    }
                    // With code 1 returns are already netted into curValoresLiquidos by the Sinal -1
                    // rows; code 0 holds only outgoing totals in slot 1, so returned value and VAT
                    // are subtracted here.
                    if (intFormulaIVA == 0)
                    {
                        // Example in mode 0: outgoing net 1000 and VAT 230, returned 200 and VAT
                        // 46, so 1230 - 246 = 984.
                        for (intIva = 1; intIva <= 15; intIva++)
                        {
                            CalculoValObra = CalculoValObra - (curDevolutyIvas[intIva] + curDevolutyIvasIVA[intIva]);
                        }
                    }

                }
                // For TipoControlo 2 the result leaves VAT out: outgoing net plus net other taxes
                // minus returned net. Example: 1000 + 50 - 200 = 850.
                if (MainMod.drint(ResultaCampo("ConfigObras", "TipoControlo", "", "", "", conn)) == 2)
                {
                    CalculoValObra = 0;
                    for (intIva = 1; intIva <= 15; intIva++)
                    {
                        CalculoValObra = CalculoValObra + curValoresLiquidos[intIva];
                    }
                    CalculoValObra = CalculoValObra + curImpostosSemIVA;
                    for (intIva = 1; intIva <= 15; intIva++)
                    {
                        CalculoValObra = CalculoValObra - curDevolutyIvas[intIva];
                    }


                }

            // Any other TipoControlo value leaves the result at 0.
            return CalculoValObra;

        }

        /// <summary>
        /// Copies the shared filter values onto one command. Each query gets a fresh SqlCommand, so
        /// these parameters are attached once per command.
        /// </summary>
        private static void AdicionaParametros(SqlCommand cmd, Dictionary<string, object> parametros)
        {
            foreach (KeyValuePair<string, object> par in parametros)
            {
                cmd.Parameters.AddWithValue(par.Key, par.Value);
            }
        }

        /// <summary>
        /// Splits on dots and bracket-quotes each part with QuoteIdentifier. Example: "
        /// Produtos.Preco " becomes [Produtos].[Preco]. The result is inserted into SQL text as a
        /// column reference.
        /// </summary>
        private static string NomeColuna(string nome)
        {
            SqlCommandBuilder qb = new SqlCommandBuilder();
            string[] partes = nome.Trim().Split('.');
            for (int i = 0; i < partes.Length; i++)
            {
                partes[i] = qb.QuoteIdentifier(partes[i].Trim());
            }
            return string.Join(".", partes);
        }

        /// <summary>
        /// Sums Imposto over the tax rows of one document (Tipo, Numero, Ano) for one client or
        /// supplier and one third party. Returns 0 when no row matches.
        /// </summary>
        public decimal Get_Imposto_ImpostosMovProduto(SqlConnection conn, string strProduto, string strIdentifica, string strCliFor, string strTerceiro, string strTipo, string strNumero, string strAno, bool blnComIVA, string strSQL_Extra, bool blnDocAnulado)
        {
            decimal Get_Imposto_ImpostosMovProduto = 0;
            DataTable rstSQL = new DataTable();
            StringBuilder sbSql = new StringBuilder();
            string sTabelaExtra = "";
            // Cancelled documents are read from the LOG_ copy of the table.
            if (blnDocAnulado)
            {
                sTabelaExtra = "LOG_";
            }
            sbSql.Append("Select Imposto from ");
            sbSql.Append(sTabelaExtra);
            sbSql.Append("ImpostosMovProduto With (NoLock) where  Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor and Terceiro=@terceiro ");
            // blnComIVA picks rows that have a VAT table (true) or rows that have none (false), so
            // the two calls in CalculoValObra split the taxes without overlap.
            if (blnComIVA == true)
            {
                sbSql.Append(" and TabIva<>''");
            }
            else
            {
                sbSql.Append(" and TabIva=''");
            }
            // Supplier rows count only when they are marked for processing.
            if (strCliFor.Equals("F")) //tem indicaçao de processa
            {
                sbSql.Append(" and Processa='S' ");
            }
            // A blank product or Identifica leaves that filter out, so the sum then covers every
            // matching line of the document.
            if (strProduto.Trim().Length > 0)
            {
                sbSql.Append(" and Produto=@produto ");
            }
            if (strIdentifica.Trim().Length > 0)
            {
                sbSql.Append(" and Identifica=@identifica ");
            }
            // strSQL_Extra is appended as is between the filters and the ORDER BY, so it has to
            // continue the WHERE clause; CalculoValObra passes an empty string.
            sbSql.Append(strSQL_Extra);
            sbSql.Append(" Order By CodigoImposto ");



            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            if (strProduto.Trim().Length > 0)
            {
                cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
            }
            if (strIdentifica.Trim().Length > 0)
            {
                cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentifica;
            }
            cmd.CommandText = sbSql.ToString();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(rstSQL);

            if (rstSQL.Rows.Count > 0)
            {
                foreach (DataRow dr in rstSQL.Rows)
                {
                    Get_Imposto_ImpostosMovProduto = Get_Imposto_ImpostosMovProduto + MainMod.drdecimal(dr["Imposto"]);
                }
            }

            return Get_Imposto_ImpostosMovProduto;
        }

        /// <summary>
        /// Sums ValorIVA over the tax rows of one document line, with the same LOG_ and supplier
        /// rules as Get_Imposto_ImpostosMovProduto. There is no TabIva filter.
        /// </summary>
        public decimal Get_IVA_ImpostosMovProduto(SqlConnection conn, string strProduto, string strIdentifica, string strCliFor, string strTerceiro, string strTipo, string strNumero, string strAno, bool blnDocAnulado)
        {
            decimal Get_IVA_ImpostosMovProduto = 0;
            StringBuilder sbSql = new StringBuilder();
            string sTabelaExtra = "";
            DataTable rstSQL = new DataTable();
            if (blnDocAnulado)
            {
                sTabelaExtra = "LOG_";
            }
            sbSql.Append("Select ValorIVA from ");
            sbSql.Append(sTabelaExtra);
            // Product and Identifica are always filtered here, even when blank.
            sbSql.Append("ImpostosMovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and Produto=@produto and Identifica=@identifica and CliFor=@clifor and Terceiro=@terceiro ");

            if (strCliFor.Equals("F")) //tem indicaçao de processa
            {
                sbSql.Append(" and Processa='S' ");
            }
            sbSql.Append(" Order By CodigoImposto ");



            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentifica;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.CommandText = sbSql.ToString();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(rstSQL);

            if (rstSQL.Rows.Count > 0)
            {
                foreach (DataRow dr in rstSQL.Rows)
                {
                    Get_IVA_ImpostosMovProduto = Get_IVA_ImpostosMovProduto + MainMod.drdecimal(dr["ValorIva"]);
                }
            }
            return Get_IVA_ImpostosMovProduto;
        }


        /// <summary>
        /// Finds an obra's price for a product and reports through strPrecarioAplicado which
        /// price-list column was used. strPrecarioAplicado is left unchanged when the obra is not
        /// found.
        /// </summary>
        public decimal GET_PrecosProdutos_OBRAS_cur(SqlConnection conn, string strNumObra, string strProduto, bool blnAdicionaPercentagemREQ, ref String strPrecarioAplicado)
        {
            decimal GET_PrecosProdutos_OBRAS_cur = 0;
            DataTable rstpvp = new DataTable();
            DataTable rstobra = new DataTable();
            string strprecarioObra = "";
            string strprecarioTipoObra = "";
            decimal percentagemOBRA = 0;
            decimal curPreco = 0;
            string strtipopreco = "";




            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Cliente,TipoObra from Obras With (NoLock) where NumObra=@numobra";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = strNumObra;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(rstobra);

            if (rstobra.Rows.Count > 0)
            {
                //vai buscar o precario associado A OBRA
                 strprecarioObra = "";
                try
                {
                    // A failed lookup, or a result whose text is System.Object, is treated as no
                    // price list.
                    strprecarioObra = ResultaCampo("ConfigObras", "Precario", "", "", "",  conn).ToString();
                    if (strprecarioObra.ToLower().Equals("system.object"))
                    {
                        strprecarioObra = "";
                    }
                }
                catch (Exception e0)
                {
                }
                //vai buscar o precario associado AO TIPO de OBRA
                strprecarioTipoObra = "";
                try
                {
                    strprecarioTipoObra = ResultaCampo("TabTipoObra", "Precario", "Codigo", rstobra.Rows[0]["TipoObra"].ToString(), "", conn).ToString();
                    if (strprecarioTipoObra.ToLower().Equals("system.object"))
                    {
                        strprecarioTipoObra = "";
                    }
                }
                catch (Exception e1)
                {
                }
                //protecçao se ficar o PRECOSTOCK
                if (strprecarioTipoObra.Equals("PrecoStock") == true)
                {
                    // Example: a client with PrecoStock 3 gets the column PrecoVenda3.
                    strprecarioTipoObra = "PrecoVenda" + ResultaCampo("Clientes", "PrecoStock", "Codigo", rstobra.Rows[0]["Cliente"].ToString(), "", conn).ToString();
                }

                //logo no preco principal
                strPrecarioAplicado = strprecarioObra;
                // A price list set on the obra type takes precedence over the general ConfigObras
                // one.
                if (strprecarioTipoObra.Trim().Length > 0) strPrecarioAplicado = strprecarioTipoObra;



                // The price-list name is used as the Produtos column to read.
                GET_PrecosProdutos_OBRAS_cur = MainMod.drdecimal(ResultaCampo("Produtos", (strPrecarioAplicado), "Codigo", strProduto, "",conn));
                if (blnAdicionaPercentagemREQ == true)
                {
                    // Only cost-based lists get the markup. Example: cost 10 with Percentagem 25
                    // gives 12.5, then rounded to m_gintCasaDecPreco places.
                    if ((strPrecarioAplicado.ToUpper().Equals("PRECOMEDIOCUSTO")) || (strPrecarioAplicado.ToUpper().Equals("ULTPRECOCUSTO")))
                    {
                        percentagemOBRA = MainMod.drdecimal(ResultaCampo("ConfigObras", "Percentagem", "", "", "",  conn));
                        GET_PrecosProdutos_OBRAS_cur = GET_PrecosProdutos_OBRAS_cur * (1 + (percentagemOBRA / 100));
                        GET_PrecosProdutos_OBRAS_cur = MainMod.ArredondaVal(GET_PrecosProdutos_OBRAS_cur, m_gintCasaDecPreco, 1);
                    }
                }
                // The client's surcharge is applied through TaxaAgravamento_cur after any markup.
                GET_PrecosProdutos_OBRAS_cur = TaxaAgravamento_cur(conn, rstobra.Rows[0]["Cliente"].ToString(), GET_PrecosProdutos_OBRAS_cur);
            }

            //vai ver se é para recalcular os precos com o do documento
            if (MainMod.drint(ResultaCampo("ConfigObras", "PrecoDescontoOrcamento", "", "", "",  conn)) == 1)
            {
                // When PrecoDescontoOrcamento is 1 and the quote has this product, the quote price
                // replaces everything worked out above, markup and surcharge included.
                cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "Select NumeroDocOrcamento,AnoDocOrcamento from Obras With (NoLock) where NumObra=@numobra";
                cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = strNumObra;
                da = new SqlDataAdapter(cmd);
                rstobra = new DataTable();
                da.Fill(rstobra);

                if (rstobra.Rows.Count > 0)
                {
                    //vai buscar o preco no documento aberto
                    SqlCommand cmd2 = new SqlCommand();
                    cmd2.Connection = conn;
                    cmd2.CommandText = "Select Preco,Desconto1,Desconto2,Desconto3 from MovOrcamentoProdutos With (NoLock) where NumeroDoc=@numdoc and AnoDoc=@anodoc and Produto=@produto";
                    cmd2.Parameters.Clear();
                    // The quote is identified by the number and year stored on the obra; only the
                    // first matching product line is used.
                    cmd2.Parameters.Add("@numdoc", SqlDbType.VarChar, 8).Value = rstobra.Rows[0]["NumeroDocOrcamento"];
                    cmd2.Parameters.Add("@anodoc", SqlDbType.VarChar, 4).Value = rstobra.Rows[0]["AnoDocOrcamento"];
                    cmd2.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
                    SqlDataAdapter da2 = new SqlDataAdapter(cmd2);
                    da2.Fill(rstpvp);

                    if (rstpvp.Rows.Count > 0)
                    {
                        // percentagemOBRA is reused here to hold the product's sale VAT rate.
                        strtipopreco = ResultaCampo("Produtos", "IvaTabVenda", "Codigo", strProduto, "", conn).ToString();
                        percentagemOBRA = MainMod.drdecimal(ResultaCampo("Produtos", "IvaTaxaVenda", "Codigo", strProduto, "", conn));
                        if (MainMod.drint(ResultaCampo("TabIva", "Incluido", "Codigo", strtipopreco, "", conn)) == 1)
                        {
                            // When the VAT code is marked Incluido, the price is grossed up.
                            // Example: 100 at 23 gives 123.
                            GET_PrecosProdutos_OBRAS_cur = MainMod.drdecimal(rstpvp.Rows[0]["Preco"]) * (1 + (percentagemOBRA / 100));
                        }
                        else
                        {
                            GET_PrecosProdutos_OBRAS_cur = MainMod.drdecimal(rstpvp.Rows[0]["Preco"]);
                        }
                    }
                }
            }



            return GET_PrecosProdutos_OBRAS_cur;
        }


        /// <summary>
        /// Picks a sale or purchase price by user configuration and returns through intRetPrecario
        /// the price-list number used, or 0.
        /// </summary>
        public decimal GET_PrecosProdutos_cur(string strCliFor, string strEntidade, string strProduto, ref int intRetPrecario,SqlConnection ConnLiga,string codutil)
        {
            //' prende o preço de venda de um produto - strCliFor tem que ser cliente ou fornecedor
            string associado;
            decimal funcreturn = new decimal(0);
            associado = "";
            if (strCliFor.Equals("C"))
            {
                // Only clients read the user's Precario setting; for any other strCliFor it stays
                // blank and the last branch is taken.
                associado = ResultaCampo("UtilConfGeral", "Precario", "Utilizador", codutil, "",ConnLiga).ToString();
            }
            if (associado.Equals("P"))
            {
                intRetPrecario = MainMod.drint(ResultaCampo("Utilconfgeral", "PVP", "Utilizador", codutil, "",ConnLiga));
                // P uses the user's fixed list. Example: PVP 2 reads PrecoVenda2.
                funcreturn = MainMod.drdecimal(ResultaCampo("Produtos", "PrecoVenda" + intRetPrecario.ToString(), "Codigo", strProduto, "",ConnLiga));
                return funcreturn;
            }
            else if (associado.Equals("C"))
            {
                if (!(strEntidade.Trim().Equals("")))
                {
                    intRetPrecario = MainMod.drint(ResultaCampo("Clientes", "PrecoStock", "Codigo", strEntidade, "",ConnLiga));
                    // C uses the client's PrecoStock number, which is read once for intRetPrecario
                    // and again to build the column name.
                    funcreturn = MainMod.drdecimal(ResultaCampo("Produtos", "PrecoVenda" + ResultaCampo("Clientes", "PrecoStock", "Codigo", strEntidade, "",ConnLiga).ToString(), "Codigo", strProduto, "",ConnLiga));
                    return funcreturn;
                }
                else
                {
                    intRetPrecario = 1;
                    funcreturn = MainMod.drdecimal(ResultaCampo("Produtos", "PrecoVenda1", "Codigo", strProduto, "",ConnLiga));
                    return funcreturn;
                }
            }
            else
            {
                // Suppliers get the last purchase price with list number 0. Other cases return 0.
                intRetPrecario = 0;
                if (associado.Equals("D"))
                {
                    intRetPrecario = 1;
                    funcreturn = MainMod.drdecimal(ResultaCampo("Produtos", "PrecoVenda1", "Codigo", strProduto, "",ConnLiga));
                    return funcreturn;
                }
                else if (strCliFor.Equals("F"))
                {
                    return MainMod.drdecimal(ResultaCampo("Produtos", "UltPrecoCompra", "Codigo", strProduto, "",ConnLiga));
                }
                else
                    return funcreturn;
            }
        }


        /// <summary>
        /// Picks the default seller by the user's VendDef: P the product's usual seller, C the
        /// client's seller, U the user's own seller.
        /// </summary>
        public string GET_Vendedor_str(string strCliente, string strProduto,SqlConnection ConnLiga,string utilizador)
        {
            //Retorna o Vendedor habtitual de um produto ou de um Cliente x
            string tipo;
            string funcreturn;

            tipo = ResultaCampo("UtilConfGeral", "VendDef", "Utilizador", utilizador, "",ConnLiga).ToString().Trim();
            funcreturn = "";

            if (tipo.Equals("P"))
            {
                funcreturn = ResultaCampo("Produtos", "VendedorHabitual", "Codigo", strProduto, "",ConnLiga).ToString();
            }
            if (tipo.Equals("C"))
            {
                funcreturn = ResultaCampo("Clientes", "Vendedor", "Codigo", strCliente, "",ConnLiga).ToString();

            }
            if (tipo.Equals("U"))
            {
                funcreturn = ResultaCampo("UtilConfGeral", "VendedorUtil", "Utilizador", utilizador, "",ConnLiga).ToString();
            }
            // A blank result falls back to the client's seller whenever a client is given,
            // including when VendDef matches none of the codes.
            if ((funcreturn.Trim().Equals("")) && (!strCliente.Trim().Equals("")))
            {
                funcreturn = ResultaCampo("Clientes", "Vendedor", "Codigo", strCliente, "",ConnLiga).ToString();
            }
            return funcreturn;
        }



        /// <summary>
        /// Builds a filter fragment from the search statuses saved for the user. It returns an
        /// empty string when there are none, so callers can append it unconditionally.
        /// </summary>
        public static string sqlSituacoesPesquisa(SqlConnection conn, string utilizador, string tableprefix_field)
        {
            StringBuilder sql = new StringBuilder();
            SqlCommand cmd = new SqlCommand();
            DataTable rstSQL = new DataTable();
            cmd.Connection = conn;
            cmd.CommandText = "Select Chave from UtilConfig_Div  with(nolock) Where  Utilizador=@utilizador and NomeForm='SituacoesPesquisa'";
            cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(rstSQL);
            if (rstSQL.Rows.Count > 0)
            {
                foreach (DataRow dr in rstSQL.Rows)
                {
                    // Single quotes in each key are doubled so the value stays inside its SQL
                    // string literal.
                    sql.AppendFormat("or {0}='{1}' ", NomeColuna(tableprefix_field), dr["Chave"].ToString().Replace("'", "''"));
                }
            }
            if (sql.Length > 0)
            {
                // Drops the first "or". Example: keys A and B on field S give " and ( [S]='A' or
                // [S]='B' )".
                sql.Remove(0, 2);
                sql.Insert(0, " and (");
                sql.Append(")");
            }
            return sql.ToString();
       
        }

        /// <summary>
        /// Returns the database server's current time as yyyy-MM-dd, with HH:mm:ss added when
        /// ComHora is true, so dates do not depend on the web server's clock.
        /// </summary>
        public string GetServerData(SqlConnection conn,bool ComHora)
        {
            string Perg = "";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "Select GetDate() as Now";
                SqlDataReader myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    // The value goes through its text form and back with the current culture
                    // before it is formatted.
                    DateTime prg = DateTime.Parse(myreader["Now"].ToString());
                    if (ComHora == true)
                    {
                        Perg = prg.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        Perg = prg.ToString("yyyy-MM-dd");
                    }
                }
                myreader.Close();
                myreader.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Perg;
        }

        /// <summary>
        /// Aplica a ExtraCusto a mais no preco
        /// </summary>
        public static decimal TaxaAgravamento(SqlConnection conn, string Cliente, decimal Preco)
        {
            // Reads the client's TaxaAgravamento percentage, with null treated as 0. Example:
            // price 100 at 5 gives 105, with no rounding.
            decimal resp = Preco;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 15).Value = Cliente;
                decimal TaxaAgravamento = 0;
                cmd.CommandText = "Select IsNull(TaxaAgravamento,0) as Taxa from Clientes With (NoLock) Where Codigo=@Cliente";
                SqlDataReader myreader = cmd.ExecuteReader();
                if (myreader.Read() == true)
                {
                    TaxaAgravamento = MainMod.drdecimal(myreader["Taxa"]);
                }
                myreader.Close();
                myreader.Dispose();
                cmd.Dispose();
                // A zero rate or an unknown client returns the price unchanged.
                if (TaxaAgravamento != 0)
                {
                    resp = Preco * (1 + (TaxaAgravamento / 100));
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return resp;
        }

    }
}
