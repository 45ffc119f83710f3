/*
 * Looks up product prices, document dates, units, margins and lots in SQL Server tables such as
 * Produtos, MovProduto and ParamGeral to support posting lines of open customer invoices, and
 * stores per-customer fixed prices and discounts. Apart from SetClienteProdutoValores, which opens
 * and closes its own connection from the instance's server settings, the methods run on a
 * connection the caller has already opened. They close each reader before the next command runs on
 * that connection. VerificaPrecos_bln combines Desconto_Calcular_cur with either a Produtos column
 * or UltimoPrecoPorArmazem_cur to judge a price. The two LancaLinha methods only fill fixed
 * arguments and forward to line-posting routines that compute the line.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Returns one price for a product, taken either from its Produtos row or from its
        /// MovProduto movements depending on intLocalPreco; any other location yields 0. The date
        /// strings narrow the movement queries: no end date means no filter, an end date alone
        /// gives data&lt;=end, and both give an inclusive range. SQLRef is appended as raw SQL text
        /// right after the date filter, so it must be empty or a ready condition fragment.
        /// blnApenasAfecta_Entradas restricts only the movement branch to E+ rows.
        /// </summary>
        public decimal GetPrecoProduto(SqlConnection conn, proLocalPreco intLocalPreco, proPrecos intTipoPreco, string strProduto, string strPDataFim, string strPDataIni, string SQLRef, bool blnApenasAfecta_Entradas)
        {
            // Starts at 0, so a product with no row or an unmatched price type returns 0.
            decimal curPreco = 0;

            // One command object carries every parameter added below; the second query in the
            // Produtos branch reuses the @codigo and date parameters already attached to it.
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            string strSqlData = "";
            string strsqlAfecta = "";

            // Only the end date decides whether a filter applies: an empty end date with a filled
            // start date still gives no date filter.
            if (strPDataFim.Trim().Length == 0)
            {
                //sem parametros exemplo: alteração da custo unitario da ultima factura de compra
                strSqlData = "";
            }
            else
            {
                if (strPDataFim.Trim().Length != 0 && strPDataIni.Trim().Length == 0)
                {
                    //data final exemplo: balanço de stocks a uma data limite ou comparação de custos em relação a uma data
                    strSqlData = " and data<=@datafim ";
                    // Dates are bound as VarChar of size 10, so a longer string is cut to ten
                    // characters when sent.
                    cmdSql.Parameters.Add("@datafim", SqlDbType.VarChar, 10).Value = strPDataFim;
                }
                else if (strPDataFim.Trim().Length != 0 && strPDataIni.Trim().Length != 0)
                {
                    //data inicio e fim exemplo: relatorio de compras por periodo
                    strSqlData = " and data>=@dataini and data<=@datafim ";
                    // Both bounds are inclusive, so a movement dated on either end is counted.
                    cmdSql.Parameters.Add("@dataini", SqlDbType.VarChar, 10).Value = strPDataIni;
                    cmdSql.Parameters.Add("@datafim", SqlDbType.VarChar, 10).Value = strPDataFim;
                }
                else
                {
                    strSqlData = "";
                }
            }

            if (blnApenasAfecta_Entradas)
            {
                // Only the MovProduto branch appends this clause; the Produtos branch and its S+
                // lookup ignore it.
                strsqlAfecta = " and MovProduto.AfectaStk='E+' ";
            }

            StringBuilder sqlSelect;
            SqlDataReader drsql;

            if (intLocalPreco == proLocalPreco.proficha)
            {
                sqlSelect = new StringBuilder();
                // The product row holds the seven sale prices and the stored last purchase, last
                // cost, last invoice and average cost prices.
                sqlSelect.Append("select precovenda1,precovenda2,precovenda3,precovenda4,precovenda5,precovenda6,precovenda7,ultprecocompra,ultprecocusto,ultprecofactura,precomediocusto ");
                sqlSelect.Append("from produtos With (NoLock) ");
                sqlSelect.Append(" where codigo=@codigo ");

                cmdSql.CommandText = sqlSelect.ToString();
                cmdSql.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;

                drsql = cmdSql.ExecuteReader();
                // Each price type maps to one column; proUltPFACTURA maps to none here, so
                // curPreco stays 0 until the movement lookup below.
                if (drsql.Read())
                {
                    if (intTipoPreco == proPrecos.proPMCUSTO) { curPreco = MainMod.drdecimal(drsql["precomediocusto"]); }
                    if (intTipoPreco == proPrecos.proUltPCOMPRA) { curPreco = MainMod.drdecimal(drsql["ultprecocompra"]); }
                    if (intTipoPreco == proPrecos.proUltPCUSTO) { curPreco = MainMod.drdecimal(drsql["ultprecocusto"]); }
                    if (intTipoPreco == proPrecos.proPV1) { curPreco = MainMod.drdecimal(drsql["precovenda1"]); }
                    if (intTipoPreco == proPrecos.proPV2) { curPreco = MainMod.drdecimal(drsql["precovenda2"]); }
                    if (intTipoPreco == proPrecos.proPV3) { curPreco = MainMod.drdecimal(drsql["precovenda3"]); }
                    if (intTipoPreco == proPrecos.proPV4) { curPreco = MainMod.drdecimal(drsql["precovenda4"]); }
                    if (intTipoPreco == proPrecos.proPV5) { curPreco = MainMod.drdecimal(drsql["precovenda5"]); }
                    if (intTipoPreco == proPrecos.proPV6) { curPreco = MainMod.drdecimal(drsql["precovenda6"]); }
                    if (intTipoPreco == proPrecos.proPV7) { curPreco = MainMod.drdecimal(drsql["precovenda7"]); }
                }
                // The reader must be closed before the same connection runs another command, since
                // without multiple active result sets a connection allows only one open reader.
                drsql.Close();

                // The last invoiced price is read from the newest S+ movement rather than the
                // product row, and it replaces whatever the first read produced.
                if (intTipoPreco == proPrecos.proUltPFACTURA)
                {
                    sqlSelect = new StringBuilder();
                    sqlSelect.Append("Select Top 1 Preco from movproduto With (NoLock) where codigo=@codigo and AfectaStk='S+' ");
                    sqlSelect.Append(strSqlData);
                    sqlSelect.Append(" ");
                    sqlSelect.Append(SQLRef);
                    // Newest date first, with NumRegisto ordering movements on the same date, so
                    // Top 1 is the latest one.
                    sqlSelect.Append(" order by data desc,numregisto desc ");

                    cmdSql.CommandText = sqlSelect.ToString();
                    // If no S+ movement matches, curPreco keeps the 0 from the first read, since
                    // proUltPFACTURA set nothing there.
                    drsql = cmdSql.ExecuteReader();
                    if (drsql.Read())
                    {
                        curPreco = MainMod.drdecimal(drsql["Preco"]);
                    }

                    drsql.Close();
                }

                return curPreco;
            }
            else
            {
                // Movement branch: reads the price fields stored on each movement instead of the
                // product's current values.
                if (intLocalPreco == proLocalPreco.proMOVPRO)
                {
                    sqlSelect = new StringBuilder();
                    sqlSelect.Append("select pvpaplicado,precoaplicado,pmcusto,upcompra,upcusto from movproduto With (NoLock) ");
                    sqlSelect.Append(" where codigo=@codigo ");
                    sqlSelect.Append(strSqlData);
                    sqlSelect.Append(SQLRef);
                    sqlSelect.Append(strsqlAfecta);
                    // Rows come newest first, so the loop below settles on the most recent
                    // movement that carries a positive price.
                    sqlSelect.Append(" order by Data desc,NumRegisto desc");

                    cmdSql.CommandText = sqlSelect.ToString();
                    cmdSql.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
                    curPreco = 0;

                    drsql = cmdSql.ExecuteReader();
                    // Each row overwrites curPreco and the loop stops at the first positive value.
                    // Example: if the newest two rows hold 0 and the third holds 4.20, the result
                    // is 4.20. When no row is positive the result is whatever the oldest row held,
                    // which may be 0 or negative; with no rows it stays 0.
                    while (drsql.Read())
                    {
                        if (intTipoPreco == proPrecos.proPMCUSTO)
                        {
                            curPreco = MainMod.drdecimal(drsql["pmcusto"]);
                        }
                        else if (intTipoPreco == proPrecos.proUltPCOMPRA)
                        {
                            curPreco = MainMod.drdecimal(drsql["upcompra"]);
                        }
                        else if (intTipoPreco == proPrecos.proUltPCUSTO)
                        {
                            curPreco = MainMod.drdecimal(drsql["upcusto"]);
                        }
                        else if (intTipoPreco == proPrecos.proUltPFACTURA)
                        {
                            // The last-invoice type reads the applied price stored on each
                            // movement.
                            curPreco = MainMod.drdecimal(drsql["PrecoAplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV1)
                        {
                            // All seven sale-price types read the same single pvpaplicado column
                            // of the movement.
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV2)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV3)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV4)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV5)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV6)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }
                        else if (intTipoPreco == proPrecos.proPV7)
                        {
                            curPreco = MainMod.drdecimal(drsql["pvpaplicado"]);
                        }

                        if (curPreco > 0)
                        {
                            break;
                        }
                    }
                    drsql.Close();

                    return curPreco;
                }

                // Reached only when intLocalPreco is neither proficha nor proMOVPRO, so curPreco
                // is still 0.
                return curPreco;
            }
        }

        /// <summary>
        /// Gives the date and time for a line of an open document: they come from an existing open
        /// MovProduto line of the same type, customer and user, with the server's current date and
        /// time as fallback. datadoc must not be null on entry because it is trimmed after the
        /// query. A caller passing a non-empty datadoc when no line matches keeps its own values.
        /// </summary>
        public void GetDataHoraDocAberto(SqlConnection Conn, string cliente, string tipo, string utilizador, ref string datadoc, ref string horadoc)
        {
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = Conn;

            // An open line has an empty or null numero and fechado other than S; clifor C limits
            // the search to customer movements. Any one matching line supplies the values.
            cmdSql.CommandText = "Select Top 1 Data,Hora from MovProduto  with(nolock) where tipo=@tipo and terceiro=@cliente and clifor='C' and utilizador=@utilizador and isnull(numero,'')='' and fechado<>'S'";

            cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmdSql.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
            cmdSql.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            SqlDataReader drsql = cmdSql.ExecuteReader();
            if (drsql.Read())
            {
                // A null Data column gives an empty string here, which leads to the fallback
                // below.
                datadoc = drsql["Data"].ToString();
                horadoc = drsql["Hora"].ToString();
            }
            drsql.Close();

            // An empty datadoc covers both cases: no open line, and an open line with no date.
            if (datadoc.Trim().Length == 0)
            {
                // Get_DataSysServer supplies the fallback as text, which drDateTime turns into a
                // DateTime before it is formatted as yyyy-MM-dd and 24-hour HH:mm.
                string data_actualServidor = Get_DataSysServer(Conn);
                DateTime dt_servidorActual = MainMod.drDateTime(data_actualServidor);
                datadoc = dt_servidorActual.ToString("yyyy-MM-dd");
                horadoc = dt_servidorActual.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Checks that a quantity fits its unit. It returns false only when the unit is flagged
        /// ApenasUnidade = 1 in TabUnidades and the quantity has a fractional part. A blank unit is
        /// first resolved from the product.
        /// </summary>
        public bool ControlaUnidades(SqlConnection Conn, string strUnidade, decimal curQuantidade, string strProduto, string strCompraVenda, string strAfectaStk, bool blnMostraMSG)
        {
            bool blnValido = true;
            string strnovaUnidade = "";

            strnovaUnidade = strUnidade;
            // The unit is looked up only when none is given and a product is known; with both
            // blank, the TabUnidades lookup below runs on an empty code.
            if (strnovaUnidade.Trim() == "" && strProduto.Trim() != "")
            {
                // Without an explicit purchase or sale flag, the stock effect decides it: a value
                // starting with E means purchase (C) and one starting with S means sale (V).
                if (strCompraVenda.Trim() == "" && strAfectaStk.Trim() != "")
                {
                    if (strAfectaStk.StartsWith("E")) strCompraVenda = "C";
                    if (strAfectaStk.StartsWith("S")) strCompraVenda = "V";
                }
                // Sale is the default, so a blank flag with a blank stock effect reads the sale
                // unit.
                if (strCompraVenda.Trim() == "") strCompraVenda = "V";

                // Uppercasing lets c and v match; any other letter leaves the unit blank.
                strCompraVenda = strCompraVenda.ToUpper();
                if (strCompraVenda.Equals("C"))
                {
                    strnovaUnidade = ResultaCampo("Produtos", "UnidadeCompra", "Codigo", strProduto, "", Conn).ToString();
                }
                if (strCompraVenda.Equals("V"))
                {
                    strnovaUnidade = ResultaCampo("Produtos", "UnidadeVenda", "Codigo", strProduto, "", Conn).ToString();
                }
            }

            // ApenasUnidade = 1 marks a unit that allows only whole quantities; any other value
            // accepts every quantity.
            if (MainMod.drint(ResultaCampo("TabUnidades", "ApenasUnidade", "Codigo", strnovaUnidade, "", Conn)) == 1)
            {
                // Subtracting the truncated part isolates the fraction. Example: 2.5 gives 2.5 - 2
                // = 0.5 and is rejected; -2.5 gives -0.5 and is also rejected; 3.0 gives 0 and
                // passes.
                if (curQuantidade - Math.Truncate(curQuantidade) != 0)
                {
                    blnValido = false;
                }
            }
            return blnValido;
        }


        /// <summary>
        /// Returns the margin-control password from ParamGeral after passing the stored text
        /// through CSSL.Decrypt with MainMod.assembly. With no ParamGeral row it returns an empty
        /// string; only the first row read is used.
        /// </summary>
        public string VerificaPrecos_Password(SqlConnection conn)
        {
            string encriptedpass = "";

            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            cmdSql.CommandText = "Select MargemControlo_Password  from ParamGeral With (NoLock)  ";
            SqlDataReader drSql = cmdSql.ExecuteReader();
            if (drSql.Read())
            {
                // A new CSSL instance is created for each call and nothing is cached between
                // calls.
                CSSL ocssl = new CSSL();
                encriptedpass = ocssl.Decrypt(drSql["MargemControlo_Password"].ToString(), MainMod.assembly);
            }

            drSql.Close();
            return encriptedpass;
        }
        /// <summary>
        /// Decides whether a price respects the margin control. It returns false only when the
        /// price after discounts, rounded to two decimals, is below a reference price raised by the
        /// configured margin percent. It returns true at once when the product sets
        /// IgnoraMargemCtrl = 1, when MargemControlo_Activa is not S, or when zero prices are
        /// permitted and curPreco is 0.
        /// </summary>
        public bool VerificaPrecos_bln(SqlConnection conn, string strProduto, decimal curPreco, decimal curDescPer1, decimal curDescPer2, decimal curDescPer3, string strTipo, string strCliente, string strArmazem)
        {
            bool eval_bool = true;
            string strPrecoCampoMargem = "";

            int blnPrecoArm = 0;
            decimal MargemControlo_Margem = 0;
            String MargemControlo_Activa = "";

            int intPermiteLancZero = 0;

            // Se o Produtos.IgnoraMargemCtrl estiver a 1 então a MargemControlo para este produto deixa de ser aplicada
            if (MainMod.drint(ResultaCampo("Produtos", "IgnoraMargemCtrl", "Codigo", strProduto, "", conn)) == 1)
            {
                return eval_bool;
            }

            // os precos que ficam marcados de vermelho são os precos que estão mais elevados com 
            // a margem de controlo das tabelas de precos com a respectiva margem de controlo

            SqlCommand cmdSql = new SqlCommand();
            //'MargemControlo_Activa'  SIM/NAO --> 'S' / 'N'
            // 'MargemControlo_Margem' a permitir +25 %  ex. = 25
            // 'MargemControlo_Precario" ultprecocompra , ultprecocusto , precomediocusto
            // 'MargemControlo_PrecoArmazem'  CONSIDERA PRECO DO ARMAZEM SIM/NÃO 0 = nAO 1 =SIM

            cmdSql.Connection = conn;
            // All margin settings come from the first ParamGeral row; with no row,
            // MargemControlo_Activa stays empty and the check passes.
            cmdSql.CommandText = "Select MargemControlo_Activa,MargemControlo_Margem,MargemControlo_Precario,MargemControlo_PrecoArmazem,MargemControlo_Password, MargemControlo_PermitePrecoZero from ParamGeral With (NoLock)  ";
            SqlDataReader drSql = cmdSql.ExecuteReader();
            if (drSql.Read())
            {
                strPrecoCampoMargem = drSql["MargemControlo_Precario"].ToString();
                blnPrecoArm = MainMod.drint(drSql["MargemControlo_PrecoArmazem"]);
                MargemControlo_Margem = MainMod.drdecimal(drSql["MargemControlo_Margem"]);
                MargemControlo_Activa = drSql["MargemControlo_Activa"].ToString();
                intPermiteLancZero = MainMod.drint(drSql["MargemControlo_PermitePrecoZero"]);
            }
            drSql.Close();
            // The comparison is exact and case-sensitive, so only an uppercase S turns the control
            // on.
            if (MargemControlo_Activa.Equals("S") == false)
            {
                return eval_bool;
            }

            // Aceitação da politica de preços, se o preco lançado é zero então o utilizador tem a 
            // permissão de lançar com preço zero, se não tiver a opção Sim ativa nas Definições essa permissão de lançar preco a 
            // zero não é aceite e é emitida a mensagem que a margem não é cumprida
            if (intPermiteLancZero == 1 && curPreco == 0)
            {
                return eval_bool;
            }

            decimal curPrecoDesc_final = 0;
            decimal curPrecoComparar = 0;

            curPrecoDesc_final = 0;
            curPrecoComparar = 0;

            // Net price is the price minus the cascaded discount amount. Example: 20 with
            // discounts of 10 and 5 percent gives a discount of 2 + 0.90 = 2.90, so the net price
            // is 17.10.
            curPrecoDesc_final = curPreco - Desconto_Calcular_cur(curPreco, curDescPer1, curDescPer2, curDescPer3, 4);

            // With warehouse prices off, the reference is read from the Produtos column named by
            // MargemControlo_Precario.
            if (blnPrecoArm == 0)
            {
                curPrecoComparar = MainMod.drdecimal(ResultaCampo("Produtos", strPrecoCampoMargem, "Codigo", strProduto, "", conn));
            }
            else
            {
                // Warehouse prices apply only when a warehouse is given; without one, the product
                // column is used as in the branch above.
                if (strArmazem.Trim().Length != 0)
                {
                    // The name match ignores case and selects which warehouse price to fetch. If
                    // the configured name matches none of the three, the reference stays 0.
                    if (strPrecoCampoMargem.ToUpper() == "UltPrecoCompra".ToUpper())
                    {
                        curPrecoComparar = UltimoPrecoPorArmazem_cur(conn, strProduto, strArmazem, "", true, false, false, false);
                    }
                    if (strPrecoCampoMargem.ToUpper() == "UltPrecoCusto".ToUpper())
                    {
                        curPrecoComparar = UltimoPrecoPorArmazem_cur(conn, strProduto, strArmazem, "", false, true, false, false);
                    }
                    if (strPrecoCampoMargem.ToUpper() == "PrecoMedioCusto".ToUpper())
                    {
                        curPrecoComparar = UltimoPrecoPorArmazem_cur(conn, strProduto, strArmazem, "", false, false, true, false);
                    }
                }
                else
                {
                    curPrecoComparar = MainMod.drdecimal(ResultaCampo("Produtos", strPrecoCampoMargem, "Codigo", strProduto, "", conn));
                }
            }

            // The margin raises the reference. Example: reference 10 with margin 25 gives 10 ×
            // 1.25 = 12.50; a net price of 12.00 then fails and 12.50 passes, since only a
            // strictly lower price is rejected.
            if (MargemControlo_Margem != 0)
            {
                curPrecoComparar *= (1 + (MargemControlo_Margem / 100));
            }

            // Both sides are rounded by ArredondaVal to two decimals before comparing, so they are
            // compared at the same precision.
            curPrecoComparar = MainMod.ArredondaVal(curPrecoComparar, 2, 1);
            curPrecoDesc_final = MainMod.ArredondaVal(curPrecoDesc_final, 2, 1);
            if (curPrecoDesc_final < curPrecoComparar)
            {
                eval_bool = false;
            }

            return eval_bool;
        }

        /// <summary>
        /// Returns the total of three discounts applied in cascade, each percentage acting on what
        /// remains after the earlier ones, rounded to lngArrCasaDec decimals. The base is first
        /// rounded to the instance's m_gintCasaDec decimals. Example: base 100 with 10, 5 and 2
        /// percent gives 10, then 90 × 0.05 = 4.5, then 85.5 × 0.02 = 1.71, a total of 16.21. The
        /// result is the discount amount, not the net price.
        /// </summary>
        public decimal Desconto_Calcular_cur(decimal curValorIncid, decimal curDescontoPer1, decimal curDescontoPer2, decimal curDescontoPer3, int lngArrCasaDec)
        {
            decimal curVendas = 0;
            decimal curValorDesc1 = 0;
            decimal curValorDesc2 = 0;
            decimal curValorDesc3 = 0;


            curValorIncid = MainMod.ArredondaVal(curValorIncid, m_gintCasaDec, 1);
            curValorDesc1 = curValorIncid * (curDescontoPer1 / 100);
            curValorDesc2 = (curValorIncid - curValorDesc1) * (curDescontoPer2 / 100);
            curValorDesc3 = (curValorIncid - (curValorDesc1 + curValorDesc2)) * (curDescontoPer3 / 100);
            curVendas = MainMod.ArredondaVal((curValorDesc1 + curValorDesc2 + curValorDesc3), lngArrCasaDec, 1);
            return curVendas;
        }

        /// <summary>
        /// Returns a price kept on the newest E+ movement of a product in one warehouse, optionally
        /// up to an end date. The flags choose the column; when several are true, the later check
        /// wins in the order purchase, cost, average cost, entered price. With no flag set or no
        /// matching movement it returns 0.
        /// </summary>
        public decimal UltimoPrecoPorArmazem_cur(SqlConnection conn, string strProduto, string strArmazem, string strPDataFim, Boolean blnUPCompra, Boolean blnUPCusto, Boolean blnPMCusto, Boolean blnPrecoLanc)
        {
            decimal curPreco = 0;

            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;

            StringBuilder strDataFim = new StringBuilder();

            if (strPDataFim.Trim().Length > 0)
            {
                // The end date is inclusive and is bound as a ten-character parameter.
                strDataFim.AppendFormat(" and Data<=@datafim");
                cmdSql.Parameters.Add("@datafim", SqlDbType.VarChar, 10).Value = strPDataFim;
            }

            StringBuilder sqlSelect = new StringBuilder();
            // IsNull turns missing warehouse prices into 0 so drdecimal reads a number; Preco is
            // not wrapped this way.
            sqlSelect.Append(" Select top 1 PRECO,Armazem_UPCompra=Isnull(Armazem_UPCompra,0) ,Armazem_UPCusto=IsNull(Armazem_UPCusto,0) ,Armazem_PMCusto=IsNull(Armazem_PMCusto,0) from MovProduto With (NoLock) where Codigo=@codigo and Armazem=@armazem and AfectaStk='E+' ");
            sqlSelect.Append(strDataFim.ToString());
            // Newest date first, with NumRegisto ordering movements on the same date, so Top 1 is
            // the latest entry.
            sqlSelect.Append(" Order by Data DESC,NumRegisto DESC ");

            cmdSql.CommandText = sqlSelect.ToString();
            cmdSql.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
            cmdSql.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = strArmazem;

            SqlDataReader drSql = cmdSql.ExecuteReader();
            if (drSql.Read())
            {
                if (blnUPCompra) curPreco = MainMod.drdecimal(drSql["Armazem_UPCompra"]);
                if (blnUPCusto) curPreco = MainMod.drdecimal(drSql["Armazem_UPCusto"]);
                if (blnPMCusto) curPreco = MainMod.drdecimal(drSql["Armazem_PMCusto"]);
                if (blnPrecoLanc) curPreco = MainMod.drdecimal(drSql["Preco"]);
            }

            drSql.Close();

            return curPreco;
        }


        /// <summary>
        /// Posts a line for the WeFatLine path by forwarding its arguments to
        /// LancaLinhaMovProComCalc_WeFatLine and returning that method's string. It fills the
        /// positions this caller does not supply: two empty strings after tipomov, zero for every
        /// mc_ value with an empty mc_escalao, a fixed source text with FC, messages off and an
        /// effects value of 0.
        /// </summary>
        public string LancaLinhaFaturasAberto_WeFatLine(int numregisto,
                                                string tipomov,
                                                string cliente,
                                                string produto,
                                                string descricaoproduto,
                                                string armazem,

                                                decimal quantidade,
                                                decimal preco,
                                                decimal d1,
                                                decimal d2,
                                                decimal d3,

                                                decimal cub1,
                                                decimal cub2,
                                                decimal cub3,
                                                decimal quantcub,
                                                decimal quantconvert,


                                                string observacoes,
                                                string localizacao,
                                                string lote,
                                                string loteDataValidade,
                                                string loteDataFabrico,
                                                string estacao,
                                                string sexo,
                                                string referencia,
                                                string modelo,
                                                string cor,
                                                string tamanho,
                                                string comprimento,
                                                string fornecedor,
                                                string utilizador,
                                                string vendedor,
                                                string tabiva,
                                                decimal taxaiva,
                                                int ivaincluido,
                                                string unidadevenda,
                                                int produtoservicos,
                                                int produtodiversos,
                                                int clienteirs,
                                                decimal clienteirstaxa,
                                                string outunicod,
                                                decimal outuniquant,
                                                string strPvp,          // Envio do preço de venda
                                                string produtoempromocao,
                                                decimal pcusto,
                                                decimal pcompra,
                                                int atualizacustospdiversos,
                                                string promocaoprecovalor,
                                                string saft_serialnumber,
                                                string udi,

                                                string codbarras_tipo,
                                                string codbarras_produto,
                                                string codbarras_numserie,
                                                string codbarras_datavalidade,
                                                string codbarras_numeronacional,
                                                decimal paletes,
                                                decimal pecas,
                                                string tipodev,
                                                string numerodev,
                                                string anodev,
                                                int marcapreco,
                                                int marcadesconto,
                                                int act_precos_lote, // Actualização dos preços do produto no lote escolhido
                                                string listacomposicao,
                                                string fitofarmaceutico_aplicador,
                                                string medida,
                                                decimal factor,
                                                string Saft_Reason,
                                                int edi,
                                                string edi_quantidadeporembalagem,
                                                string edi_tipoembalagem,
                                                string edi_tipodesconto,
                                                string edi_tipopercentagem)
        {
            // via and args1 exist only to fill the ref parameters; whatever the callee writes to
            // them is dropped when this method returns.
            int via = 0;
            string args1 = "";
            return LancaLinhaMovProComCalc_WeFatLine(numregisto,
                                                    tipomov,
                                                    "",
                                                    "",
                                                    cliente,
                                                    produto,
                                                    descricaoproduto,
                                                    armazem,

                                                    quantidade,
                                                    preco,
                                                    d1,
                                                    d2,
                                                    d3,

                                                    cub1,
                                                    cub2,
                                                    cub3,
                                                    quantcub,
                                                    quantconvert,

                                                    observacoes,
                                                    localizacao,
                                                    lote,
                                                    loteDataValidade,
                                                    loteDataFabrico,
                                                    estacao,
                                                    sexo,
                                                    referencia,
                                                    modelo,
                                                    cor,
                                                    tamanho,
                                                    comprimento,
                                                    fornecedor,
                                                    utilizador,
                                                    vendedor,
                                                    tabiva,
                                                    taxaiva,
                                                    ivaincluido,
                                                    unidadevenda,
                                                    produtoservicos,
                                                    produtodiversos,
                                                    clienteirs,
                                                    clienteirstaxa,
                                                    outunicod,
                                                    outuniquant,
                                                    strPvp,
                                                    produtoempromocao,
                                                    pcusto,
                                                    pcompra,
                                                    atualizacustospdiversos,
                                                    promocaoprecovalor,
                                                    saft_serialnumber,
                                                    udi,

                                                    0,         // mc_arm_perc,
                                                    0,         // mc_arm_valor,
                                                    0,         // mc_farm_perc,
                                                    0,         // mc_farm_valor,
                                                    0,         // mc_farm_fee,
                                                    0,         // mc_farm_inf,
                                                    0,         // mc_port1041,
                                                    0,         // mc_precobase,
                                                    0,         // mc_valormargem,
                                                    "",        // mc_escalao,
                                                    0,         // mc_pvp,

                                                    codbarras_tipo,
                                                    codbarras_produto,
                                                    codbarras_numserie,
                                                    codbarras_datavalidade,
                                                    codbarras_numeronacional,
                                                    "WeFatLine - Faturação de Clientes",
                                                    "FC",
                                                    false,
                                                    ref via,
                                                    ref args1,
                                                    false, // blnMostraMsg
                                                    0, // Efeitos de venda
                                                    paletes,
                                                    pecas,
        tipodev,
        numerodev,
        anodev,
        marcapreco,
        marcadesconto,
        act_precos_lote,
        listacomposicao,
        fitofarmaceutico_aplicador,
        medida,
        factor,
        Saft_Reason,
        edi,
        edi_quantidadeporembalagem,
        edi_tipoembalagem,
        edi_tipodesconto,
        edi_tipopercentagem);
        }

        /// <summary>
        /// Variável que guarda o sincronazation da tabela MovProduto (Campo uniqueidentifier da tabela MovProduto)
        /// O valor desta variável é calculado pelo método LancaLinhaMovPro e LancaLinhaFaturasAberto 
        /// </summary>
        public int LastNumRegistoLancado
        {
            // Plain accessors over mLastNumRegistoLancado with no checks; any value, including 0,
            // is stored as given.
            get
            {
                return mLastNumRegistoLancado;
            }
            set
            {
                mLastNumRegistoLancado = value;
            }
        }

        /// <summary>
        /// Returns false when the open document would hold more than six distinct IvaTabela values
        /// once NovoIva is added. Types longer than three characters skip the check and return
        /// true.
        /// </summary>
        public bool PassaSeisIvas(SqlConnection conn, string NovoIva, string cliente, string tipo, string data, string utilizador)
        {
            bool eval_bool = true;
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            if (tipo.Trim().Length > 3)
            {
                //não faz nada
                return eval_bool;
            }
            else
            {
                // Counts distinct VAT tables among the user's open customer lines (empty Numero,
                // SelecFecha = 1) of this type, date and customer, leaving out NovoIva itself so
                // it cannot be counted twice.
                cmdSql.CommandText = "select COUNT(distinct MovProduto.IvaTabela) from MovProduto with (nolock) Where Tipo=@tip and Numero='' and Data=@data and Terceiro=@cli and Clifor='C' and IvaTabela<>@tabiva and utilizador=@util and SelecFecha=1 ";
            }

            cmdSql.Parameters.Add("@tip", SqlDbType.VarChar, 3).Value = tipo;
            cmdSql.Parameters.Add("@cli", SqlDbType.VarChar, 10).Value = cliente;
            cmdSql.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = data;
            cmdSql.Parameters.Add("@tabiva", SqlDbType.VarChar, 2).Value = NovoIva;
            cmdSql.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = utilizador;

            // ExecuteScalar returns the COUNT as a boxed int, which the direct cast unboxes; COUNT
            // gives 0 rather than null when no row matches.
            int xNumIvas = (int)cmdSql.ExecuteScalar();
            int intNewnumIvas = 0;
            // A non-empty NovoIva adds one table. Example: five other tables plus a new one give
            // 6, which passes; six others plus a new one give 7, which fails. If NovoIva is
            // already in use it was excluded above, so it still counts only once.
            if (NovoIva.Trim().Length > 0)
            {
                intNewnumIvas = xNumIvas + 1;
            }
            else
            {
                intNewnumIvas = xNumIvas;
            }

            if (intNewnumIvas > 6)
            {
                eval_bool = false;
            }
            return eval_bool;
        }

        public string getSQL_Lotes(string cproduto, string armazem, string utilizador, System.Data.DataRow dr_produto, bool lotes_CB, string strCB_Lote)
        {
            string sqlordem = "";
            string strSqlSelect = "";
            // FormulaLote 1 sorts ascending by both dates then lot; ControlaDataValidade_Fabrico 1
            // puts manufacture date first and 2 puts expiry date first.
            if (MainMod.drint(dr_produto["FormulaLote"]) == 1)
            {
                if (MainMod.drint(dr_produto["ControlaDataValidade_Fabrico"]) == 1)
                {
                    sqlordem = "MovProduto.DataFabrico,MovProduto.DataValidade,MovProduto.Lote,";
                    strSqlSelect = "MovProduto.DataFabrico,MovProduto.DataValidade,MovProduto.Lote,";
                }
                if (MainMod.drint(dr_produto["ControlaDataValidade_Fabrico"]) == 2)
                {
                    sqlordem = "MovProduto.DataValidade,MovProduto.DataFabrico,MovProduto.Lote,";
                    strSqlSelect = "MovProduto.DataValidade,MovProduto.DataFabrico,MovProduto.Lote,";
                }
            }
            // FormulaLote 2 sorts by a single date descending, newest first, then by lot
            // ascending.
            if (MainMod.drint(dr_produto["FormulaLote"]) == 2)
            {
                if (MainMod.drint(dr_produto["ControlaDataValidade_Fabrico"]) == 1)
                {
                    sqlordem = "MovProduto.DataFabrico DESC,MovProduto.Lote ASC,";
                    strSqlSelect = "MovProduto.DataFabrico,MovProduto.Lote,";
                }
                if (MainMod.drint(dr_produto["ControlaDataValidade_Fabrico"]) == 2)
                {
                    sqlordem = "MovProduto.DataValidade DESC,MovProduto.Lote ASC,";
                    strSqlSelect = "MovProduto.DataValidade,MovProduto.Lote,";
                }
            }
            // FormulaLote 3 sorts by lot code only; any other FormulaLote leaves the order to
            // Localizacao and the user setting.
            if (MainMod.drint(dr_produto["FormulaLote"]) == 3)
            {
                sqlordem = "MovProduto.Lote,";
                strSqlSelect = "MovProduto.Lote,";
            }

            StringBuilder sqlSelect = new StringBuilder();
            sqlSelect.Append("Select  ");
            sqlSelect.Append("MovProduto.Localizacao,");

            sqlSelect.Append("MovProduto.Lote,MovProduto.DataFabrico,MovProduto.DataValidade,");

            sqlSelect.Append("utilconfgeral.NaoPermiteLanLoteExpiradoMeses ");
            // The month count is computed only when the user's NaoPermiteLanLoteExpiradoMeses is
            // above 0; otherwise it is 0. DATEDIFF counts month boundaries from the expiry date to
            // today, so it is negative for a lot that has not yet expired.
            sqlSelect.Append(",LoteExpiradoMeses=(Case when  utilconfgeral.NaoPermiteLanLoteExpiradoMeses>0 then DATEDIFF(month,  MovProduto.DataValidade, CONVERT(varchar,GetDate(),23)) else 0 end) ");

            // Stock do lote
            sqlSelect.Append(",MExistencia=((Select IsNull(Sum(QuantNormal),0) from MovProduto as MP With (NoLock) where MP.Codigo=MovProduto.Codigo and MP.Armazem=MovProduto.Armazem and MP.Localizacao=MovProduto.Localizacao and MP.Lote=MovProduto.Lote ");
            // Stock per lot is inflows (E+ and S-) minus outflows (E- and S+) for the same
            // product, warehouse, location and lot, up to today. Example: entries of 10 and 5 and
            // a sale of 4 give 11.
            sqlSelect.Append("\t\t\t\tand (MP.AfectaStk='E+' or MP.AfectaSTK='S-') and MP.Data<=CONVERT(varchar,GetDate(),23)) ");
            sqlSelect.Append("\t\t\t -(Select IsNull(Sum(QuantNormal),0) from MovProduto as MP With (NoLock) where MP.Codigo=MovProduto.Codigo and MP.Armazem=MovProduto.Armazem and MP.Localizacao=MovProduto.Localizacao and MP.Lote=MovProduto.Lote ");
            sqlSelect.Append("\t\t\t\tand (MP.AfectaStk='E-' or MP.AfectaSTK='S+') and MP.Data<=CONVERT(varchar,GetDate(),23))) ");

            sqlSelect.Append("from MovProduto With (NoLock) ");
            // The join on UtilConfGeral brings one user's setting row onto every lot row.
            sqlSelect.Append("Inner Join UtilConfGeral With (NoLock) on UtilConfGeral.Utilizador=@utilizador ");
            // Lots blocked in TabLotes are left out, and the inner join also leaves out any lot
            // with no TabLotes row.
            sqlSelect.Append("Inner Join TabLotes With (NoLock) on TabLotes.Produto=MovProduto.Codigo and TabLotes.Codigo=MovProduto.Lote and isnull(TabLotes.Bloqueado,0) = 0 ");
            // Only movements that bring stock in decide which lots are listed; lots with blank
            // codes are skipped.
            sqlSelect.Append("Where MovProduto.Codigo=@produto and MovProduto.Armazem=@arm and (MovProduto.AfectaStk='E+' or MovProduto.AfectaStk='S-') ");
            sqlSelect.Append("and LTrim(rtrim(MovProduto.Lote))<>'' ");
            if (lotes_CB)
            {
                // The barcode lot is embedded as a literal with each single quote doubled; a null
                // lot becomes an empty string.
                sqlSelect.AppendFormat("and MovProduto.Lote='{0}' ", (strCB_Lote ?? "").Replace("'", "''"));
            }

            sqlSelect.Append("Group by ");
            sqlSelect.Append(" MovProduto.Localizacao,");
            sqlSelect.Append(" MovProduto.DataValidade, MovProduto.Lote, MovProduto.DataFabrico, ");
            // GROUP BY takes no sort direction, so DESC and ASC are stripped from the same column
            // list used for ordering.
            sqlSelect.Append(sqlordem.Replace("DESC,", ",").Replace("ASC,", ","));
            sqlSelect.Append(" utilconfgeral.NaoPermiteLanLoteExpiradoMeses, MovProduto.Codigo,MovProduto.Armazem ");
            sqlSelect.Append("Order by ");
            sqlSelect.Append(" MovProduto.Localizacao,");
            sqlSelect.Append(sqlordem);
            sqlSelect.Append(" utilconfgeral.NaoPermiteLanLoteExpiradoMeses ");

            return sqlSelect.ToString();
        }

        /// <summary>
        /// Stores or removes a customer's fixed price and discounts for a product in
        /// ClienteProdutoValores, using a connection it opens itself. It does nothing when the
        /// user's PermiteDefPrecoDescCliPro is not 1. Any exception ends the method without
        /// reaching the caller; the finally block still disposes the command and closes the
        /// connection, also after the early returns.
        /// </summary>
        public void SetClienteProdutoValores(String utilizador, string cliente, string produto, bool fixapreco, bool fixadesc, decimal preco, decimal desc1, decimal desc2, decimal desc3)
        {
            System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            System.Data.SqlClient.SqlCommand cmdSql = new System.Data.SqlClient.SqlCommand();

            try
            {
                cn.Open();

                /*Controlar permissoes*/
                if (MainMod.drint(ResultaCampo("UtilConfGeral", "PermiteDefPrecoDescCliPro", "Utilizador", utilizador, "", cn)) == 1) { }
                else
                {
                    return;
                }

                string condicao = "";

                // Condicao T keeps both price and discounts, P keeps the price and zeroes the
                // discounts, D keeps the discounts and zeroes the price; with neither flag the
                // existing row is deleted.
                if (fixapreco && fixadesc)
                {
                    condicao = "T"; //Preco e Desconto
                }
                else if (fixapreco)
                {
                    condicao = "P"; //Preco
                    desc1 = 0;
                    desc2 = 0;
                    desc3 = 0;
                }
                else if (fixadesc)
                {
                    condicao = "D"; //Desconto
                    preco = 0;
                }

                cmdSql.Connection = cn;
                // Cliente and Produto parameters are added once and shared by the delete, count,
                // insert and update statements.
                cmdSql.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                cmdSql.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;

                if (condicao.Equals(""))
                {
                    cmdSql.CommandText = "Delete from ClienteProdutoValores Where Cliente = @Cliente and Produto = @Produto ";
                    cmdSql.ExecuteNonQuery();
                    return;
                }

                //--------------------------------------
                //Verificar se já existe
                //--------------------------------------
                cmdSql.CommandText = "Select count(NumRegisto) as contagem from ClienteProdutoValores  with(nolock) Where Cliente = @Cliente and Produto = @Produto";
                // Any count above 0 leads to an update, which changes every row for the pair if
                // there are several.
                int existe = MainMod.drint(cmdSql.ExecuteScalar());

                cmdSql.Parameters.Add("@Condicao", SqlDbType.VarChar, 1).Value = condicao;
                // Price and discounts are sent as Money values.
                cmdSql.Parameters.Add("@Preco", SqlDbType.Money).Value = preco;
                cmdSql.Parameters.Add("@Desc1", SqlDbType.Money).Value = desc1;
                cmdSql.Parameters.Add("@Desc2", SqlDbType.Money).Value = desc2;
                cmdSql.Parameters.Add("@Desc3", SqlDbType.Money).Value = desc3;

                //------------------------------
                //Inserir ou Atualizar
                //------------------------------
                StringBuilder sqlcomando = new StringBuilder();

                if (existe == 0)
                {
                    sqlcomando.AppendLine("Insert Into ClienteProdutoValores (");
                    sqlcomando.AppendLine("Cliente, Produto, Condicao, Preco, Desc1, Desc2, Desc3");
                    sqlcomando.AppendLine(") values (");
                    sqlcomando.AppendLine("@Cliente, @Produto, @Condicao, @Preco, @Desc1, @Desc2, @Desc3");
                    sqlcomando.AppendLine(") ");
                }
                else
                {
                    sqlcomando.AppendLine("Update ClienteProdutoValores Set ");
                    sqlcomando.AppendLine("Condicao = @Condicao ");
                    sqlcomando.AppendLine(", Preco = @Preco ");
                    sqlcomando.AppendLine(", Desc1 = @Desc1 ");
                    sqlcomando.AppendLine(", Desc2 = @Desc2 ");
                    sqlcomando.AppendLine(", Desc3 = @Desc3 ");
                    sqlcomando.AppendLine("Where Cliente =@Cliente and Produto = @Produto ");
                }

                cmdSql.CommandText = sqlcomando.ToString();

                cmdSql.ExecuteNonQuery();
            }
            catch (Exception)
            {

            }
            finally
            {
                cmdSql.Dispose();
                if (cn.State == System.Data.ConnectionState.Open)
                {
                    cn.Close();
                }
                cn.Dispose();
            }
        }

        /// <summary>
        /// Posts an open-invoice line for the AUTIL path by forwarding to LancaLinhaMovProComCalc
        /// and returning its string, with a fixed source text, FC, messages on and an effects value
        /// of 0. identifica is passed twice: as the first argument and by reference. The callee may
        /// therefore change this method's copy, which the caller never sees.
        /// </summary>
        public string LancaLinhaFaturasAberto(string identifica,
                                            string tipomov,
                                            string cliente,
                                            string produto,
                                            string armazem,
                                            decimal quantidade,
                                            decimal preco,
                                            decimal d1,
                                            decimal d2,
                                            decimal d3,
                                            string observacoes,
                                            string localizacao,
                                            string lote,
                                            string loteDataValidade,
                                            string loteDataFabrico,
                                            string estacao,
                                            string sexo,
                                            string referencia,
                                            string modelo,
                                            string cor,
                                            string tamanho,
                                            string comprimento,
                                            string fornecedor,
                                            string utilizador,
                                            string vendedor,
                                            string tabiva,
                                            decimal taxaiva,
                                            int ivaincluido,
                                            string unidadevenda,
                                            int produtoservicos,
                                            int produtodiversos,
                                            int clienteirs,
                                            decimal clienteirstaxa,
                                            string outunicod,
                                            decimal outuniquant,
                                            string strPvp,          // Envio do preço de venda
                                            string produtoempromocao,
                                            decimal pcusto,
                                            decimal pcompra,
                                            int atualizacustospdiversos,
                                            decimal descontopromocaovalor,
                                            string saft_serialnumber,
                                            string udi,
                                            decimal mc_arm_perc,
                                            decimal mc_arm_valor,
                                            decimal mc_farm_perc,
                                            decimal mc_farm_valor,
                                            decimal mc_farm_fee,
                                            decimal mc_farm_inf,
                                            decimal mc_port1041,
                                            decimal mc_precobase,
                                            decimal mc_valormargem,
                                            string mc_escalao,
                                            decimal mc_pvp,
                                            string codbarras_tipo,
                                            string codbarras_produto,
                                            string codbarras_numserie,
                                            string codbarras_datavalidade,
                                            string codbarras_numeronacional)
        {
            // via only fills a ref argument; whatever value comes back in it is dropped.
            int via = 0;
            string args1 = "";
            return LancaLinhaMovProComCalc(identifica,
                                                    tipomov,
                                                    "",
                                                    "",
                                                    cliente,
                                                    produto,
                                                    armazem,
                                                    quantidade,
                                                    preco,
                                                    d1,
                                                    d2,
                                                    d3,
                                                    observacoes,
                                                    localizacao,
                                                    lote,
                                                    loteDataValidade,
                                                    loteDataFabrico,
                                                    estacao,
                                                    sexo,
                                                    referencia,
                                                    modelo,
                                                    cor,
                                                    tamanho,
                                                    comprimento,
                                                    fornecedor,
                                                    utilizador,
                                                    vendedor,
                                                    tabiva,
                                                    taxaiva,
                                                    ivaincluido,
                                                    unidadevenda,
                                                    produtoservicos,
                                                    produtodiversos,
                                                    clienteirs,
                                                    clienteirstaxa,
                                                    outunicod,
                                                    outuniquant,
                                                    strPvp,
                                                    produtoempromocao,
                                                    pcusto,
                                                    pcompra,
                                                    atualizacustospdiversos,
                                                    descontopromocaovalor,
                                                    saft_serialnumber,
                                                    udi,
                                                    mc_arm_perc,
                                                    mc_arm_valor,
                                                    mc_farm_perc,
                                                    mc_farm_valor,
                                                    mc_farm_fee,
                                                    mc_farm_inf,
                                                    mc_port1041,
                                                    mc_precobase,
                                                    mc_valormargem,
                                                    mc_escalao,
                                                    mc_pvp,
                                                    codbarras_tipo,
                                                    codbarras_produto,
                                                    codbarras_numserie,
                                                    codbarras_datavalidade,
                                                    codbarras_numeronacional,
                                                    "AUTIL - Faturação de Clientes",
                                                    "FC",
                                                    false,
                                                    ref via,
                                                    ref identifica,
                                                    true, // blnMostraMsg
                                                    0); // _EfeitosVenda
        }
    }
}
