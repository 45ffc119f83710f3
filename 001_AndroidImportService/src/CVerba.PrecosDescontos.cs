/*
 * Looks up prices and discounts that apply to a customer and product, checks a line's net price
 * against a minimum, enforces whole quantities for some units, and rounds values by a customer's
 * or supplier's settings. It also deletes a line's tax rows and recalculates a stored document
 * line. Callers pass an open read connection, and for writes a command they own. Read connections
 * are kept free of open readers before nested lookups run. Arredonda_Valores is the rounding step
 * that ActualizaValoresMovproduto calls for gross, discount and VAT amounts.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System;
using System.Collections.Generic;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    partial class CVerba
    {
        /// <summary>
        /// Picks one TabDescontos row for Cliente and Produto in three queries. A count query sizes
        /// the slot list, a date-ordered scan scores each row by the length of its validity window,
        /// and the chosen NumRegisto is read in full. Its PrecoDesc code ("P", "D" or "T") decides
        /// whether a price, discounts or both are returned. Client and product values come from two
        /// extra connections. The result goes through the out parameters; the bool is never false
        /// on a normal exit.
        /// </summary>
        public bool VerTabDescontos(SqlConnection connRead, string Cliente, string Produto, string Data, out string retEncontrou,
                                         out decimal retPreco, out decimal retDesc1, out decimal retDesc2, out decimal retDesc3, out string retPrecoValor, out string retPrecario, string TipoMov, string Hora, out int retDescontoValor)
        {
            // All out values are set here so the early return below hands back "N" with zero price
            // and discounts.
            bool functionReturnValue = true;
            retPrecoValor = "";
            retEncontrou = "N";
            retPreco = 0;
            retDesc1 = 0;
            retDesc2 = 0;
            retDesc3 = 0;
            retPrecario = string.Empty;
            retDescontoValor = 0;
            // Left empty unless the final row is found; it is appended to retEncontrou after the
            // finally block.
            string data_intervalo = "";
            SqlDataReader Reader = null;
            SqlConnection objConnection = null;
            SqlConnection objConnection2 = null;
            try
            {
                int iRegistos = 0;
                SqlCommand sqlComando = new SqlCommand();
                sqlComando.Connection = connRead;
                // Cliente and Produto are bound as parameters, so their text never enters the SQL
                // itself.
                sqlComando.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlComando.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;

                StringBuilder queryBuilder = new StringBuilder();

                queryBuilder.Append("Select IsNull(Count(NumRegisto),0) as Contagem from TabDescontos Where Cliente=@Cliente and Produto=@Produto ");
                // An empty or blank TipoMov drops the type filter entirely. Otherwise rows with an
                // empty Tipo, or a Tipo containing TipoMov, match.
                if (TipoMov.Trim().Length > 0)
                {
                    sqlComando.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = string.Format("%{0}%", TipoMov);
                    queryBuilder.Append(" and (Tipo='' or Tipo Like @TipoMov)");
                }
       
                sqlComando.CommandText = queryBuilder.ToString();

                // The count only sizes the slot list. The scan below uses the same filter, so each
                // row it reads has a slot.
                iRegistos = MainMod.drint(sqlComando.ExecuteScalar());

                // No matching rule: return at once. This skips the later append, so retEncontrou
                // stays exactly "N".
                if (iRegistos <= 0)
                {
                    sqlComando.Dispose();
                    return functionReturnValue;
                }

                List<TabDescontosArray> xTabDescontosArray = new List<TabDescontosArray>();

                // The <= bound creates iRegistos + 1 slots. Slots no row fills keep their
                // constructed values and still take part in the selection.
                for (int i = 0; i <= iRegistos; i++)
                {
                    xTabDescontosArray.Add(new TabDescontosArray());
                }

                // Parameters are rebuilt because the same command object is reused for a new
                // statement.
                sqlComando.Parameters.Clear();
                sqlComando.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlComando.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                
                queryBuilder = new StringBuilder();
                queryBuilder.Append("select NumRegisto, DataInicial, DataFinal, ControloQuant, HoraIni, HoraFim ");
                queryBuilder.Append("from tabdescontos with (nolock) where cliente=@Cliente ");
                queryBuilder.Append("and produto=@Produto ");

                if (TipoMov.Trim().Length > 0)
                {
                    sqlComando.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = string.Format("%{0}%", TipoMov);
                    queryBuilder.Append(" and (Tipo='' or Tipo Like @TipoMov) ");
                }
                // Newest start date first. When two rows score the same, the earlier slot wins, so
                // the later-starting rule is kept.
                queryBuilder.Append("Order By datainicial Desc");

                sqlComando.CommandText = queryBuilder.ToString();

                int l = 0;

                // Reader stays open on connRead until after the scan, and later until the client
                // and product lookups finish.
                Reader = sqlComando.ExecuteReader();

                while (Reader.Read())
                {
                    DateTime d_i_actual;
                    DateTime d_f_actual;
                    TimeSpan ts;
                    // These are text comparisons. They work as a date-range test only when Data
                    // and the stored values share a sortable text form, such as year-month-day.
                    bool dentroDatas = Data.CompareTo(Reader["DataInicial"].ToString()) >= 0 && Data.CompareTo(Reader["DataFinal"].ToString()) <= 0;

                    if (dentroDatas)
                    {
                        // Hours are also compared as text, so "HH:mm" values order correctly only
                        // with two-digit fields.
                        if (Hora.CompareTo(Reader["HoraIni"].ToString()) >= 0 && Hora.CompareTo(Reader["HoraFim"].ToString()) <= 0)
                        {
                            d_i_actual = Convert.ToDateTime(Reader["DataInicial"].ToString() + " " +Reader["HoraIni"].ToString());
                            d_f_actual = Convert.ToDateTime(Reader["DataFinal"].ToString() + " " +Reader["HoraFim"].ToString());
                            ts = d_f_actual - d_i_actual;

                            // Example: a window from 08:00 on one day to 18:00 two days later
                            // spans 58 hours. TotalDays is about 2.42, so zero is drint of 2.42
                            // plus 1, dois is drint of 58, and um is the row's NumRegisto.
                            xTabDescontosArray[l].zero = MainMod.drint(ts.TotalDays)+1;
                            xTabDescontosArray[l].dois = MainMod.drint(ts.TotalHours);
                            xTabDescontosArray[l].um = MainMod.drint(Reader["NumRegisto"]);
                        }
                    }

                    // All-day rows (both hours "00:00") inside the dates overwrite any score from
                    // above. They are measured from 00:00 to 23:59 with no +1. A one-day rule thus
                    // spans 23h59m, giving TotalDays of about 0.999 and TotalHours of about 23.98.
                    if (dentroDatas && Reader["HoraIni"].ToString() == "00:00" && Reader["HoraFim"].ToString() == "00:00")
                    {
                        d_i_actual = Convert.ToDateTime(Reader["DataInicial"].ToString() + " " + "00:00");
                        d_f_actual = Convert.ToDateTime(Reader["DataFinal"].ToString() + " " + "23:59");
                        ts = d_f_actual - d_i_actual;

                        xTabDescontosArray[l].zero = MainMod.drint(ts.TotalDays);
                        xTabDescontosArray[l].dois = MainMod.drint(ts.TotalHours);
                        xTabDescontosArray[l].um = MainMod.drint(Reader["NumRegisto"]);
                    }
                    else if (Reader["DataInicial"].ToString() == string.Empty && Reader["DataFinal"].ToString() == string.Empty)
                    {
                        // Rows with no dates and all-day hours are parsed from time-only text.
                        // Convert.ToDateTime then places both times on the current date, so the
                        // span is always 23h59m.
                        if (Reader["HoraIni"].ToString() == "00:00" && Reader["HoraFim"].ToString() == "00:00")
                        {
                            d_i_actual = Convert.ToDateTime(Reader["DataInicial"].ToString() + " " + "00:00");
                            d_f_actual = Convert.ToDateTime(Reader["DataFinal"].ToString() + " " + "23:59");
                            ts = d_f_actual - d_i_actual;

                            xTabDescontosArray[l].zero = MainMod.drint(ts.TotalDays);
                            xTabDescontosArray[l].dois = MainMod.drint(ts.TotalHours);
                            xTabDescontosArray[l].um = MainMod.drint(Reader["NumRegisto"]);
                        }
                    }
 
                     // Quantity-controlled rows are taken out of the contest. dois becomes
                     // int.MaxValue, which can never be below menorh, and um becomes 0.
                     if (MainMod.drdecimal(Reader["controloquant"]) > 0)
                     {
                         xTabDescontosArray[l].zero = 0;
                         xTabDescontosArray[l].um = 0;
                         xTabDescontosArray[l].dois = int.MaxValue;
                     }
                     l++;

                }
                Reader.Close();
                Reader.Dispose();

                // Both minimums start at int.MaxValue, so a slot is only chosen if both its scores
                // are below that.
                int menor = int.MaxValue;
                int menorh = int.MaxValue;
                int numregistos = 0;

                for (int i = 0; i < xTabDescontosArray.Count; i++)
                {
                    // A slot replaces the current choice only when both its day score and its hour
                    // score are strictly lower. Example: slots (10 days, 240 h) then (3 days, 72
                    // h) yield the second. A later slot with fewer days but more hours is skipped.
                    if (xTabDescontosArray[i].zero < menor)
                    {
                        if (xTabDescontosArray[i].dois < menorh)
                        {
                            menor = xTabDescontosArray[i].zero;
                            menorh = xTabDescontosArray[i].dois;
                            numregistos = xTabDescontosArray[i].um;
                        }
                    }
                    // Fallback: a slot whose day score is -1 supplies its NumRegisto, but only
                    // while nothing has been chosen yet.
                    if (xTabDescontosArray[i].zero == -1 && numregistos == 0)
                    {
                        numregistos = xTabDescontosArray[i].um;
                    }

                }
                // numregistos is 0 when no slot qualified. The lookup still runs with 0, and
                // whether Reader.Read() succeeds decides the rest.
                sqlComando.Parameters.Clear();
                sqlComando.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = numregistos;

                queryBuilder = new StringBuilder();
                queryBuilder.Append("select PrecoDesc, PrecoDigit, PrecoPro, Desc1Digit, Desc2Digit, Desc3Digit, ");
                queryBuilder.Append("DescCli, DescPro, DataInicial, DataFinal, Modelo, DescontoValor ");
                queryBuilder.Append("from tabdescontos with (nolock) where numregisto=@NumRegisto");
                                
                sqlComando.CommandText = queryBuilder.ToString();
                Reader = sqlComando.ExecuteReader();

                // Everything below, including data_intervalo, happens only when the chosen
                // NumRegisto exists.
                if (Reader.Read())
                {
                    data_intervalo = "";
                    if (Reader["DataInicial"].ToString() != "")
                    {
                        data_intervalo = Convert.ToDateTime(Reader["DataInicial"].ToString()).ToString("dd-MM-yyyy");
                        // Substring(6) of "dd-MM-yyyy" keeps the four-digit year. The text becomes
                        // that year of DataInicial, a slash, and DataFinal in dd-MM-yyyy form.
                        data_intervalo = data_intervalo.Substring(6) + "/" + Convert.ToDateTime(Reader["DataFinal"].ToString()).ToString("dd-MM-yyyy");
                    }
                    else
                    {
                        // A rule with no start date is marked with a lone slash.
                        data_intervalo = "/";
                    }

                    //Era necessario a execução do comando Ver Produtos, se não fosse preciso o desconto da ficha de cliente
                    objConnection = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
                    // A new connection is needed because Reader is still open on connRead. Without
                    // MARS a connection serves one open reader, and the client and product readers
                    // must stay open together.
                    objConnection.Open();
   
                    SqlCommand CmdComVerClientes = new SqlCommand();
                    CmdComVerClientes.Connection = objConnection;
                    CmdComVerClientes.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    CmdComVerClientes.CommandText = "select codigo,desconto1,desconto2,desconto3 from clientes  with (nolock) where codigo=@Cliente";

                    SqlDataReader ReadVerClientes = CmdComVerClientes.ExecuteReader();
                    // The result of Read is not checked. The client columns are read later on the
                    // assumption that a row was returned.
                    ReadVerClientes.Read();

                    // Second extra connection, for the product reader, for the same reason as the
                    // client one.
                    objConnection2 = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
                    objConnection2.Open();
   
                    SqlCommand CmdComVerProdutos = new SqlCommand();
                    CmdComVerProdutos.Connection = objConnection2;
                    CmdComVerProdutos.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    CmdComVerProdutos.CommandText = "Select DescontoVenda1, DescontoVenda2, DescontoVenda3, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4 from Produtos with(NoLock) Where Codigo=@Produto ";
                    SqlDataReader ReadVerProdutos = CmdComVerProdutos.ExecuteReader();

                    ReadVerProdutos.Read();

                    // Price mode: a non-zero typed price wins. Otherwise precopro picks one of the
                    // product's four sale prices.
                    if (Reader["PrecoDesc"].ToString() == "P")
                    {
                        retPrecoValor = "P";
                        if (MainMod.drdecimal(Reader["PrecoDigit"]) != 0)
                        {
                            //Preco digitado
                            retPreco = MainMod.drdecimal(Reader["PrecoDigit"]);
                            retEncontrou = "S";
                        }
                        else
                        {
                            //Preco da promocao do artigo
                            if (Reader["precopro"].ToString() != "")
                            {
                                // retPrecario keeps precopro even when it is not "1" to "4". In
                                // that case the price stays 0 and retEncontrou is not changed.
                                retPrecario = Reader["precopro"].ToString();
                                if (retPrecario == "1")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda1"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "2")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda2"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "3")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda3"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "4")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda4"]);
                                    retEncontrou = "S";
                                }
                            }
                        }
                    }

                    // Discount mode: all discount outputs are zeroed first, so only this rule's
                    // values are returned.
                    if (Reader["PrecoDesc"].ToString() == "D")
                    {
                        retPrecoValor = "D";
                        retDesc1 = 0;
                        retDesc2 = 0;
                        retDesc3 = 0;
                        retDescontoValor = 0;

                        // Typed discounts and DescontoValor apply only when neither the client
                        // flag nor the product flag is set. retEncontrou becomes "S" even if the
                        // typed values are all 0.
                        if (Reader["descCli"].ToString() == "" && Reader["DescPro"].ToString() == "")
                        {
                            retEncontrou = "S";
                            retDesc1 = MainMod.drdecimal(Reader["Desc1Digit"]);
                            retDesc2 = MainMod.drdecimal(Reader["Desc2Digit"]);
                            retDesc3 = MainMod.drdecimal(Reader["Desc3Digit"]);
                            retDescontoValor = MainMod.drint(Reader["DescontoValor"]);     
                        }

                        // When descCli is set, the client's three discounts are used. This takes
                        // precedence over descPro.
                        if (Reader["descCli"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(ReadVerClientes["Desconto1"]);
                            retDesc2 = MainMod.drdecimal(ReadVerClientes["Desconto2"]);
                            retDesc3 = MainMod.drdecimal(ReadVerClientes["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (Reader["descPro"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda1"]);
                            retDesc2 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda2"]);
                            retDesc3 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                    }
                    // Combined mode: the price is found as in price mode, then discounts are
                    // worked out as in discount mode.
                    if (Reader["PrecoDesc"].ToString() == "T")
                    {

                        retPrecoValor = "T";
                        //Preco digitado
                        if (MainMod.drdecimal(Reader["precodigit"]) != 0)
                        {
                            retPreco = MainMod.drdecimal(Reader["precodigit"]);
                            retEncontrou = "S";
                        }
                        else
                        {
                            //Preco da promocao do artigo
                            if (Reader["precopro"].ToString() != "")
                            {
                                retPrecario = Reader["precopro"].ToString();
                                if (retPrecario == "1")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda1"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "2")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda2"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "3")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda3"]);
                                    retEncontrou = "S";
                                }
                                else if (retPrecario == "4")
                                {
                                    retPreco = MainMod.drdecimal(ReadVerProdutos["PrecoVenda4"]);
                                    retEncontrou = "S";
                                }
                            }
                        }
                        // Ver os descontos
                        retDesc1 = 0;
                        retDesc2 = 0;
                        retDesc3 = 0;
                       
                        // Each typed discount is taken only if non-zero, checked on its own. Any
                        // one of them marks the rule as found.
                        if (MainMod.drdecimal(Reader["desc1digit"]) != 0)
                        {
                            retDesc1 = MainMod.drdecimal(Reader["desc1digit"]);
                            retEncontrou = "S";
                        }

                        if (MainMod.drdecimal(Reader["desc2digit"]) != 0)
                        {
                            retDesc2 = MainMod.drdecimal(Reader["desc2digit"]);
                            retEncontrou = "S";
                        }

                        if (MainMod.drdecimal(Reader["desc3digit"]) != 0)
                        {
                            retDesc3 = MainMod.drdecimal(Reader["desc3digit"]);
                            retEncontrou = "S";
                        }
                        // DescontoValor is copied whether or not any typed discount was set.
                        retDescontoValor = MainMod.drint(Reader["DescontoValor"]);

                        // A set client or product flag replaces the typed discounts chosen just
                        // above, with the client flag checked first. DescontoValor keeps its typed
                        // value.
                        if (Reader["descCli"].ToString() != "")
                        { 
                            retDesc1 = MainMod.drdecimal(ReadVerClientes["Desconto1"]);
                            retDesc2 = MainMod.drdecimal(ReadVerClientes["Desconto2"]);
                            retDesc3 = MainMod.drdecimal(ReadVerClientes["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (Reader["descPro"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda1"]);
                            retDesc2 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda2"]);
                            retDesc3 = MainMod.drdecimal(ReadVerProdutos["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                    }

                    // The client and product readers are closed before their own connections. The
                    // main Reader is closed after this block.
                    ReadVerProdutos.Close();
                    ReadVerProdutos.Dispose();
                    CmdComVerProdutos.Dispose();
                    objConnection2.Close();
                    objConnection2.Dispose();
                    ReadVerClientes.Close();
                    ReadVerProdutos.Dispose();
                    CmdComVerClientes.Dispose();
                    objConnection.Close();
                    objConnection.Dispose();
                }
                Reader.Close();
                Reader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The finally runs on every exit, including the early return and exceptions.
                // Dispose may run again on objects already disposed above.
                if (Reader != null) Reader.Dispose();
                if (objConnection != null) objConnection.Dispose();
                if (objConnection2 != null) objConnection2.Dispose();
            }
            //Escrever a data em que foi encontrado
            retEncontrou = retEncontrou + data_intervalo;

            // Just above, data_intervalo was appended to retEncontrou. The result is "S" plus the
            // interval, "N/" for a found rule with no dates and no usable value, or "N" when the
            // final lookup found no row.
            return functionReturnValue;
        }

        /// <summary>
        /// Checks whether a line's net price falls below the product's minimum price. The minimum
        /// is taken from a Produtos column named in ParamGeral and marked up by a margin. It
        /// returns false only when the check is active and the rounded net price is lower. strTipo
        /// and strCliente are not used in the calculation.
        /// </summary>
        public bool VerificaPrecos_bln(SqlConnection conn,string strProduto,decimal curPreco,decimal curDescPer1,decimal curDescPer2,decimal curDescPer3,string strTipo,string strCliente)
        {
            bool functionReturnValue = true;

            //variaveis do preco mínimo
            string strCampoPrecario = "";  //campo do preco minimo a verificar
            decimal curMargem = 0; //margem de controlo de preco minimo
            string strActiva = ""; //se a validacao de preco esta activa
            //variaveis do producto
            decimal curPreco_Min = 0;

            System.Data.SqlClient.SqlCommand cmdVerifica_Preco = new System.Data.SqlClient.SqlCommand();
            cmdVerifica_Preco.Connection = conn;
            // Only the first ParamGeral row is read. If the table is empty, strActiva stays empty
            // and the check is skipped.
            cmdVerifica_Preco.CommandText = "Select MargemControlo_Activa,MargemControlo_Margem,MargemControlo_Precario,MargemControlo_Password from ParamGeral With (NoLock)  ";
            System.Data.SqlClient.SqlDataReader rstVerificaPreco = cmdVerifica_Preco.ExecuteReader();

            if (rstVerificaPreco.Read())
            {
                strCampoPrecario = rstVerificaPreco["MargemControlo_Precario"].ToString();
                curMargem = MainMod.drdecimal(rstVerificaPreco["MargemControlo_Margem"]);
                strActiva = rstVerificaPreco["MargemControlo_Activa"].ToString();
            }
            rstVerificaPreco.Close();

            // Any value other than exactly "S" turns the check off, and the method returns true.
            if (!(strActiva.Equals("S")))
            {
                return functionReturnValue;
            }
            //1º Calcular preco minimo
            //Obter o preco liquido da linha
            decimal curImportanciaTeste = 0;
            curPreco_Min = 0;
            // The net price is curPreco minus what Desconto_Calcular_cur returns for the three
            // percentages, with 4 as its last argument.
            curImportanciaTeste = curPreco - Desconto_Calcular_cur(curPreco, curDescPer1, curDescPer2, curDescPer3, 4);
            // ResultaCampo runs after rstVerificaPreco has been closed, so conn has no open reader
            // when it is reused.
            curPreco_Min = MainMod.drdecimal(ResultaCampo("Produtos", strCampoPrecario, "Codigo", strProduto, "", conn));
            // Example: a stored minimum of 10 with a margin of 20 gives 10 × 1.2 = 12. A margin of
            // 0 leaves the minimum as stored.
            if (curMargem != 0)
            {
                curPreco_Min = curPreco_Min * (1 + (curMargem / 100));
            }

            // Both values are rounded to two places with mode 1 before comparing, so they differ
            // only if they differ after rounding.
            curPreco_Min = MainMod.ArredondaVal(curPreco_Min, 2, 1);
            curImportanciaTeste = MainMod.ArredondaVal(curImportanciaTeste, 2, 1);

            // Equal values pass. Only a strictly lower net price fails.
            if (curImportanciaTeste < curPreco_Min)
            {
                //o preco liquido e inferior ao preco minimo
                functionReturnValue = false;
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Returns false when a unit allows only whole quantities and curQuantidade has a
        /// fractional part. With no unit given, the product's purchase or sale unit is used, based
        /// on direction. blnMostraMSG is not used.
        /// </summary>
        public bool ControlaUnidades(SqlConnection Conn, string strUnidade, decimal curQuantidade, string strProduto, string strCompraVenda, string strAfectaStk, bool blnMostraMSG)
        {
            bool functionReturnValue = true;
            string strUnidadeArtigo = "";

            strUnidadeArtigo = strUnidade;
            // The unit is derived only when none was passed and a product code is present.
            if (strUnidadeArtigo.Trim() == "" && strProduto.Trim() != "")
            {

                // Direction from stock effect: a value starting with "E" means purchase ("C"), and
                // one starting with "S" means sale ("V"). Other values leave it empty.
                if (strCompraVenda.Trim() == "" && strAfectaStk.Trim() != "")
                {
                    if (strAfectaStk.StartsWith("E")) { strCompraVenda = "C"; }
                    if (strAfectaStk.StartsWith("S")) { strCompraVenda = "V"; }
                }
                // Sale is the default when no direction could be found.
                if (strCompraVenda.Trim() == "")
                {
                    strCompraVenda = "V";
                }
                // Uppercasing lets a caller pass "c" or "v". Any other letter leaves
                // strUnidadeArtigo empty.
                strCompraVenda = strCompraVenda.ToUpper();
                if ((strCompraVenda == "C"))
                {
                    strUnidadeArtigo = ResultaCampo("Produtos", "UnidadeCompra", "Codigo", strProduto, "", Conn).ToString();
                }
                if ((strCompraVenda == "V"))
                {
                    strUnidadeArtigo = ResultaCampo("Produtos", "UnidadeVenda", "Codigo", strProduto, "", Conn).ToString();

                }

            }
            // Only a SoMovimentaUnidade value of 1 enforces whole numbers. Units missing from
            // TabUnidades are checked against the value ResultaCampo returns for them.
            if ((MainMod.drint(ResultaCampo("TabUnidades", "SoMovimentaUnidade", "Codigo", strUnidadeArtigo, "", Conn)) == 1))
            {
                // Example: 2.5 − 2 = 0.5 fails. For −2.5, Truncate gives −2, leaving −0.5, which
                // also fails. 3.0 passes.
                if (curQuantidade - System.Math.Truncate(curQuantidade) != 0)
                {
                    functionReturnValue = false;
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Rounds a value using the decimal places and rounding type stored on a customer
        /// (strCliFor "C" in any case) or a supplier (any other value). intTipoArredonda selects
        /// which of ten column pairs to use.
        /// </summary>
        public decimal Arredonda_Valores(SqlConnection conn, string strCliFor, string strEntidade, decimal curValor_a_Arredondar, TipoArredondamento intTipoArredonda)
        {
            decimal Arredonda_Valores = 0;

            string strTabela = "";
            // Any strCliFor other than "C" or "c" selects the supplier table. The table name comes
            // only from these two literals.
            if (strCliFor.ToUpper() == "C")
            {
                strTabela = "clientes";
            }
            else
            {
                strTabela = "fornece";
            }

            // If the entity is not found, the value is returned unchanged.
            Arredonda_Valores = curValor_a_Arredondar;
            SqlCommand comando = new SqlCommand();
            comando.Connection = conn;
            comando.CommandText = string.Format("Select decvalor,arrevalor,decdesc,arredesc,deciva,arreiva,decmerlin,arremerlin,decdesclin,arredesclin,decivalin,arreivalin,decmergeral,arremergeral,decdescgeral,arredescgeral,decivageral,arreivageral,dectotalgeral,arretotalgeral from {0}  where codigo=@codigo", strTabela);
            comando.Parameters.Add("@codigo", SqlDbType.NVarChar, 10).Value = strEntidade;
            SqlDataReader rst = comando.ExecuteReader();
            // An enum value that matches no branch leaves CasasDec and TipoArredon at their boxed
            // 0 defaults, and these are passed on as they are.
            if (rst.Read())
            {
                object CasasDec = 0;
                object TipoArredon = 0;
                if ((intTipoArredonda == TipoArredondamento.Valor_Iliquido))
                {
                    CasasDec = rst["decvalor"];
                    TipoArredon = rst["arrevalor"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Valor_Desconto))
                {
                    CasasDec = rst["decdesc"];
                    TipoArredon = rst["arredesc"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Valor_IVA))
                {
                    CasasDec = rst["deciva"];
                    TipoArredon = rst["arreiva"];
                }
                else if ((intTipoArredonda == TipoArredondamento.ValorProdutos_Iliquido))
                {
                    CasasDec = rst["decmerlin"];
                    TipoArredon = rst["arremerlin"];
                }
                else if ((intTipoArredonda == TipoArredondamento.ValorProdutos_Desconto))
                {
                    CasasDec = rst["decdesclin"];
                    TipoArredon = rst["arredesclin"];
                }
                else if ((intTipoArredonda == TipoArredondamento.ValorProdutos_IVA))
                {
                    CasasDec = rst["decivalin"];
                    TipoArredon = rst["arreivalin"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Total_Iliquido))
                {
                    CasasDec = rst["decmergeral"];
                    TipoArredon = rst["arremergeral"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Total_Desconto))
                {
                    CasasDec = rst["decdescgeral"];
                    TipoArredon = rst["arredescgeral"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Total_IVA))
                {
                    CasasDec = rst["decivageral"];
                    TipoArredon = rst["arreivageral"];
                }
                else if ((intTipoArredonda == TipoArredondamento.Total_Total))
                {
                    CasasDec = rst["dectotalgeral"];
                    TipoArredon = rst["arretotalgeral"];
                }
                int Decimais = MainMod.drint(CasasDec);
                // The entity's decimal places are capped at m_gintCasaDec. Example: 4 stored
                // places with m_gintCasaDec of 2 rounds to 2 places with mode 1, ignoring the
                // stored rounding type.
                if (Decimais > m_gintCasaDec)
                {
                    
                    Decimais = m_gintCasaDec;
                    Arredonda_Valores = MainMod.ArredondaVal(curValor_a_Arredondar, m_gintCasaDec, 1);//escolha da estratégia por arredondamento standard VER FUNÇÂO ARREDONDA
                }
                else
                {
                    // Within the cap, the entity's own rounding type is passed through to
                    // ArredondaVal.
                    Arredonda_Valores = MainMod.ArredondaVal(curValor_a_Arredondar, Decimais, TipoArredon);//escolha da estratégia por arredondamento standard VER FUNÇÂO ARREDONDA
                }
            }
            rst.Close();
            rst.Dispose();
            comando.Dispose();
            return Arredonda_Valores;
        }

        /// <summary>
        /// Deletes the ImpostosMovProduto rows tied to one MovProduto line. The line's product and
        /// document keys are looked up first, then used as the delete filter. cmdTrans is reused
        /// for the delete, so it runs under whatever connection and transaction the caller set on
        /// it.
        /// </summary>
        public void Delete_Produto_ImpostosMovProduto(SqlConnection conn, SqlCommand cmdTrans, int lngNumRegisto_MovProduto)
        {
            bool encontrou = false;
            string CodProduto = "";
            string CliFor = "";
            string Terceiro = "";
            string Identifica = "";
            string Tipo = "";
            string Numero = "";
            string Ano = "";

            SqlCommand comando = new SqlCommand();
            comando.Connection = conn;
            // The lookup runs on conn, not on cmdTrans, and the reader is closed before cmdTrans
            // executes.
            comando.CommandText = "Select top 1 Codigo,CliFor,Terceiro,Identifica,Tipo,Numero,Ano from MovProduto where numregisto=@numregisto";
            comando.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto_MovProduto;
            SqlDataReader rst = comando.ExecuteReader();
            if (rst.Read())
            {
                CodProduto = rst["codigo"].ToString();
                CliFor = rst["clifor"].ToString();
                Terceiro = rst["terceiro"].ToString();
                Identifica = rst["identifica"].ToString();
                Tipo = rst["tipo"].ToString();
                Numero = rst["numero"].ToString();
                Ano = rst["ano"].ToString();
                encontrou = true;
            }
            rst.Close();
            // An unknown NumRegisto deletes nothing.
            if (encontrou)
            {
                cmdTrans.Parameters.Clear();
                // The filter has product and document keys but no line number. If the same product
                // appears on several lines of one document, all their tax rows match.
                cmdTrans.CommandText = " Delete from ImpostosMovProduto where produto=@produto and clifor=@clifor and terceiro=@terceiro and identifica=@identifica and tipo=@tipo and numero=@numero and ano=@ano" ;
                cmdTrans.Parameters.Add("@produto", SqlDbType.VarChar , 15).Value =CodProduto;
                cmdTrans.Parameters.Add("@clifor", SqlDbType.VarChar , 1).Value =CliFor;
                cmdTrans.Parameters.Add("@terceiro", SqlDbType.VarChar , 10).Value =Terceiro;
                cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar , 50).Value =Identifica;
                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar , 3).Value =Tipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar , 8).Value =Numero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar , 4).Value =Ano;
                cmdTrans.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Recalculates one stored line for a new quantity and writes it back through cmdTrans. The
        /// steps are rounded gross value, discounts, VAT, and expense scaled per unit, then
        /// withholding tax in a second update. The three rounding steps go through
        /// Arredonda_Valores with the line's third party. Reads go through connRead and writes
        /// through cmdTrans.
        /// </summary>
        public void ActualizaValoresMovproduto(int lngNumRegisto, decimal curQuantidade, string strCliFor, string strTabela, SqlCommand cmdTrans, SqlConnection connRead )
        {

            decimal curImporOri = 0;
            decimal curPreco = 0;      
            decimal curImporIva = 0;
            decimal curIva = 0;
            decimal curDescPer1 = 0;
            decimal curDescPer2 = 0;
            decimal curDescPer3 = 0;
            decimal curValDesp = 0;
            decimal curValDes1 = 0;
            decimal curValDes2 = 0;
            decimal curValDes3 = 0;
            decimal curTotalDescontoLin = 0;
            string strTerceiro = "";
            int intClienteIRS = 0;

            // An empty or blank table name falls back to MovProduto.
            if ((strTabela.Trim().Length == 0))
            {
                strTabela = "MovProduto"; 
            }
            // The name is wrapped in brackets with any "]" doubled, so it is always read as a
            // single identifier.
            string strTabelaSql = "[" + strTabela.Trim().Replace("]", "]]") + "]";

            System.Data.DataTable rstMov = new System.Data.DataTable();
            System.Data.SqlClient.SqlCommand cmdARedondar = new System.Data.SqlClient.SqlCommand();

            cmdARedondar.Connection = connRead;
            cmdARedondar.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            cmdARedondar.CommandText = string.Format("select TaxaIRS,IncidIRS,ValorIRS,Terceiro,Preco,IvaTaxa,DescontoPer1,DescontoPer2,DescontoPer3,ValDespesa,MCalculoFacturaDesconto=IsNull(CalculoFacturaDesconto,0),QuantNormal,ValDesconto1,ValDesconto2,ValDesconto3,TotalDesconto,ValorIva,ValorIliq from {0} where numregisto=@numregisto", strTabelaSql);

            SqlDataAdapter adapter2 = new SqlDataAdapter();
            adapter2.SelectCommand = cmdARedondar;
            // Filling a DataTable loads the row and releases connRead, so ResultaCampo and
            // Arredonda_Valores can use it afterwards.
            adapter2.Fill(rstMov);

            // The withholding flag is read from Clientes for "C" or Fornece for "F". Any other
            // strCliFor leaves it 0, which later resets the withholding columns.
            if (rstMov.Rows.Count > 0)
            {
                if (strCliFor.Equals("C"))
                {
                    intClienteIRS = MainMod.drint(ResultaCampo("Clientes", "ClienteIRS", "Codigo", rstMov.Rows[0]["terceiro"].ToString(), "", connRead));
 
                }
                if (strCliFor.Equals("F"))
                {
                    intClienteIRS = MainMod.drint(ResultaCampo("Fornece", "FornecedorIRS", "Codigo", rstMov.Rows[0]["terceiro"].ToString(), "", connRead));
                }
            }

            // Precondition: the line must exist, since row 0 is read here without a row-count
            // check.
            strTerceiro = rstMov.Rows[0]["Terceiro"].ToString();
            curPreco = MainMod.drdecimal(rstMov.Rows[0]["Preco"]);
            curIva = MainMod.drdecimal(rstMov.Rows[0]["ivataxa"]);
            curDescPer1 = MainMod.drdecimal(rstMov.Rows[0]["DescontoPer1"]);
            curDescPer2 = MainMod.drdecimal(rstMov.Rows[0]["DescontoPer2"]);
            curDescPer3 = MainMod.drdecimal(rstMov.Rows[0]["Descontoper3"]);

            //CALCULOS ARREDONDAMENTOS
            //-----------------------------------------------=
            //VALOR ILIQUIDO
            curImporOri = curQuantidade * curPreco;
            // The gross value is rounded before any discount is derived from it.
            curImporOri = Arredonda_Valores(connRead, strCliFor, strTerceiro, curImporOri, TipoArredondamento.Valor_Iliquido);
            //Calcular desconto de acordo com o calculo do documento
            curValDes1 = MainMod.drdecimal(rstMov.Rows[0]["ValDesconto1"]);
            // The stored discount amounts are kept unless the quantity changed or the rounded
            // gross value differs from the stored ValorIliq.
            curValDes2 = MainMod.drdecimal(rstMov.Rows[0]["ValDesconto2"]);
            curValDes3 = MainMod.drdecimal(rstMov.Rows[0]["ValDesconto3"]);
            
            //OS DESCONTOS SÓ SÃO RECALCULADOS EM CASO DE ALTERAÇÃO NA QUANTIDADE
            if (curQuantidade != MainMod.drdecimal(rstMov.Rows[0]["QuantNormal"]))
            {
                // Discounts are cascaded, each applied to what the previous ones left. Example:
                // gross 100 with 10%, 5% and 2% gives 10, then 5% of 90 = 4.5, then 2% of 85.5 =
                // 1.71.
                curValDes1 = curImporOri * curDescPer1 / 100;
                curValDes2 = (curImporOri - curValDes1) * curDescPer2 / 100;
                curValDes3 = (curImporOri - (curValDes1 + curValDes2)) * curDescPer3 / 100;
            }
            else
            {
                //VERIFICAR SE EXISTIA ALGUMA DIFERENÇA NO ARREDONDAMENTO
                if (curImporOri != MainMod.drdecimal(rstMov.Rows[0]["ValorIliq"]))
                {
                    // Same cascade as above, used when the quantity is unchanged but rounding
                    // moved the gross value.
                    curValDes1 = curImporOri * curDescPer1 / 100;
                    curValDes2 = (curImporOri - curValDes1) * curDescPer2 / 100;
                    curValDes3 = (curImporOri - (curValDes1 + curValDes2)) * curDescPer3 / 100;
                }
            }

            // The total is rounded once as a discount, while the three individual amounts are
            // stored unrounded.
            curTotalDescontoLin = Arredonda_Valores(connRead, strCliFor, strTerceiro, curValDes1 + curValDes2 + curValDes3, TipoArredondamento.Valor_Desconto);

            //VALOR DE IVA
            curImporIva = (curImporOri - curTotalDescontoLin) * (curIva / 100);

            //VALOR DESPESA
            curValDesp = 0;
            // A stored quantity of 0 zeroes the expense, so there is no division by zero.
            if (MainMod.drdecimal(rstMov.Rows[0]["quantNormal"]) != 0)
            {
                // Expense per unit uses the old stored quantity. Example: 6 spread over 3 units is
                // 2 per unit, and a new quantity of 5 stores 10.
                curValDesp = MainMod.drdecimal(rstMov.Rows[0]["ValDespesa"]) / MainMod.drdecimal(rstMov.Rows[0]["quantNormal"]);
            }

            System.Text.StringBuilder strQuery_Update_Linhas = new System.Text.StringBuilder();

            strQuery_Update_Linhas.Append("Update ");
            strQuery_Update_Linhas.Append(strTabelaSql);
            strQuery_Update_Linhas.Append(" SET ");
            strQuery_Update_Linhas.Append(" Valdespesa=@valdespesa, ");
            strQuery_Update_Linhas.Append(" ValDesconto1=@valdesconto1, ");
            strQuery_Update_Linhas.Append(" ValDesconto2=@valdesconto2, ");
            strQuery_Update_Linhas.Append(" ValDesconto3=@valdesconto3, ");
            strQuery_Update_Linhas.Append(" TotalDesconto=@totaldesconto, ");
            strQuery_Update_Linhas.Append(" ValorIva=@valoriva, ");
            strQuery_Update_Linhas.Append(" QuantNormal=@quantnormal, ");
            strQuery_Update_Linhas.Append(" ValorIliq=@valoriliq ");
            strQuery_Update_Linhas.Append(" Where numregisto=@numregisto ");

            // Parameters are cleared because cmdTrans is shared with other statements built by the
            // caller.
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = strQuery_Update_Linhas.ToString();
            cmdTrans.Parameters.Add("@valdespesa", SqlDbType.Money).Value = curValDesp * curQuantidade;
            cmdTrans.Parameters.Add("@valdesconto1", SqlDbType.Money).Value = curValDes1;
            cmdTrans.Parameters.Add("@valdesconto2", SqlDbType.Money).Value = curValDes2;
            cmdTrans.Parameters.Add("@valdesconto3", SqlDbType.Money).Value = curValDes3;
            cmdTrans.Parameters.Add("@totaldesconto", SqlDbType.Money).Value = curTotalDescontoLin;
            // VAT is computed on gross minus total discount and rounded here with the VAT rules.
            // Example: (100 − 16.21) × 23% = 19.2717 before rounding.
            cmdTrans.Parameters.Add("@valoriva", SqlDbType.Money).Value = Arredonda_Valores(connRead, strCliFor, strTerceiro, curImporIva, TipoArredondamento.Valor_IVA);
            cmdTrans.Parameters.Add("@quantnormal", SqlDbType.Money).Value = curQuantidade;
            cmdTrans.Parameters.Add("@valoriliq", SqlDbType.Money).Value = curImporOri;
            cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            cmdTrans.ExecuteNonQuery();


            // Withholding tax is recalculated only for entities flagged 1 with a non-zero rate.
            // Otherwise the rate and both amounts are reset to 0. This update targets the same
            // table as the line update above.
            if (intClienteIRS == 1 && MainMod.drdecimal(rstMov.Rows[0]["TaxaIRS"]) != 0)
            {
                // Withholding uses the same base as VAT, the rounded gross value minus the rounded
                // total discount. The withheld amount is stored unrounded.
                decimal curIncidirs = curImporOri - curTotalDescontoLin;
                decimal curValoirs = curIncidirs * MainMod.drdecimal(rstMov.Rows[0]["TaxaIRS"]) / 100;

                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = "Update " + strTabelaSql + " Set IncidIRS=@incidirs, ValorIRS=@valorirs WHERE NumRegisto=@numregisto ";
                cmdTrans.Parameters.Add("@incidirs", SqlDbType.Money).Value = curIncidirs;
                cmdTrans.Parameters.Add("@valorirs", SqlDbType.Money).Value = curValoirs;
                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            }
            else
            {
                cmdTrans.Parameters.Clear();
                // Besides the two amounts, this reset also zeroes TaxaIRS.
                cmdTrans.CommandText = "Update " + strTabelaSql + " Set IncidIRS=0, ValorIRS=0, TaxaIRS=0 WHERE NumRegisto=@numregisto ";
                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            }
            // Runs whichever of the two withholding statements was prepared, after the line update
            // has already been applied.
            cmdTrans.ExecuteNonQuery();
            
            // The DataTable and the adapter are disposed, while the command the adapter used is
            // not.
            rstMov.Dispose();
            adapter2.Dispose();
            
        }
    }
}
