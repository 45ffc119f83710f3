/*
 * Removes one MovProduto line by NumRegisto, converts a value discount into a percentage, and
 * stores or clears per-client fixed prices and discounts. For the line removal,
 * EliminaLinhaProdutoFactura runs every step inside one SqlTransaction on one connection. A second
 * connection, outside that transaction, is passed to helpers such as Eliminar_ProducaoFAC and
 * ActPMC_FichaProduto for their reads. The removal's own statements reuse the single cmdTrans
 * command, so its parameters are cleared before each new statement. DescontoVALOR_to_PERC and
 * SetClienteProdutoValores do not depend on the removal: the first works from its arguments plus
 * rounding helpers, and the second opens its own connection and runs without a transaction.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Net.Http;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace AndroidImportService
{
    partial class CVerba
    {
        /// <summary>
        /// Either deletes the MovProduto row numbered NumRegisto with its dependent rows, or turns
        /// it back into the line of its guia when that guia line no longer exists in MovProduto. If
        /// no row matches, only an empty transaction is committed. Any exception rolls the
        /// transaction back and is rethrown. The returned string is never changed from its empty
        /// start value.
        /// </summary>
        public string EliminaLinhaProdutoFactura(int NumRegisto)
        {
            string pstrMostrarMsgConsoleReealizarCabecalhosLog = "";
            string strUtilizador = "VAUTIL - Faturação de Clientes";
            string strProduto = "";
            //Connection
            SqlConnection connection = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            connection.Open();
            // connectionRead is not enlisted in objTrans. Statements run on it neither roll back
            // with the transaction nor share its locks; it is handed to the helpers for their
            // lookups.
            SqlConnection connectionRead = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            connectionRead.Open();
            SqlTransaction objTrans = connection.BeginTransaction();
            // cmdTrans is reused for every statement here and in the helpers it is passed to. That
            // is why each new statement begins with Parameters.Clear(): without it, the previous
            // statement's parameters would be sent along with the new ones.
            SqlCommand cmdTrans = new SqlCommand();
            cmdTrans.Transaction = objTrans;
            cmdTrans.Connection = connection;
            bool blnMovAberto = false;
            try
            {
                // This runs on the transaction's connection, so it sees the row as the transaction
                // sees it.
                cmdTrans.CommandText = "Select * from MovProduto Where NumRegisto=@numregisto ";
                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = NumRegisto;
                DataTable dtbMovProd = new DataTable();
                SqlDataAdapter dadMovProd = new SqlDataAdapter(cmdTrans);
                dadMovProd.Fill(dtbMovProd);
                if (dtbMovProd.Rows.Count > 0)
                {
                    DataRow rowMovProd = dtbMovProd.Rows[0];
                    // Runs before the line itself is changed. It reads through connectionRead,
                    // while its writes go through cmdTrans and so join the transaction.
                    Delete_Produto_ImpostosMovProduto(connectionRead, cmdTrans, NumRegisto);

                    cmdTrans.Parameters.Clear();
                    cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rowMovProd["Tipo"];
                    cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = rowMovProd["Identifica"];
                    // Only rows with this line's Tipo and an empty Numero are removed here. The
                    // wider delete by IdentificaMP further down runs only on the delete path, so
                    // when the line is restored to its guia, rows with a non-empty Numero remain.
                    cmdTrans.CommandText = "Delete from MovProdutoOutrosDados where tipo=@tipo and Numero='' and IdentificaMP=@identifica ";   
                    cmdTrans.ExecuteNonQuery();
                    //Elimina o movimento
                    strProduto = rowMovProd["Codigo"].ToString();
                    //Tem origem à guia
                    if (rowMovProd["TipoGuia"].ToString().Trim().Length > 0)
                    {
                        // Takes the Terceiro of the matching HistoricoGuias entry, matched on
                        // type, number, date, product code and NumOrdemGuias. It stays empty when
                        // there is no entry.
                        string strTerceiro = "";

                        SqlCommand cmdGuia = new SqlCommand();
                        cmdGuia.Connection = connection;
                        // cmdGuia is enlisted in the open transaction, as SqlClient requires for
                        // any command on that connection.
                        cmdGuia.Transaction = objTrans;
                        cmdGuia.CommandText = "select Terceiro from HistoricoGuias with(nolock) where tipo=@tipo and numero=@numero and data=@data and codigo=@codigo and NumOrdemGuias=@numordemguias ";
                        cmdGuia.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rowMovProd["tipoguia"];
                        cmdGuia.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rowMovProd["numguia"];
                        cmdGuia.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rowMovProd["dataguia"];
                        cmdGuia.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rowMovProd["codigo"];
                        cmdGuia.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rowMovProd["NumOrdemGuias"];
                        // The reader is closed before cmdGuia runs again, because a connection
                        // allows only one open reader unless multiple active result sets are
                        // enabled.
                        SqlDataReader sqlGuia = cmdGuia.ExecuteReader();
                        if (sqlGuia.Read())
                        {
                            strTerceiro = sqlGuia["Terceiro"].ToString();
                        }
                        sqlGuia.Close();
                        //Regressa a quantidade à guia
                        DataTable dtbMovProd_Orig = new DataTable();
                        // The adapter holds a reference to cmdGuia, not a copy of its text. The
                        // Fill below therefore runs the movproduto query set after this line.
                        SqlDataAdapter dadMovProd_Orig = new SqlDataAdapter(cmdGuia);
                        cmdGuia.Parameters.Clear();
                        // Looks for the origin line still present in MovProduto. Unlike the
                        // HistoricoGuias lookups, it does not filter on product code.
                        cmdGuia.CommandText = "select * from movproduto with(nolock) where tipo=@tipo and  numero=@numero and data=@data and numordemGuias=@numordemguias ";
                        cmdGuia.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rowMovProd["tipoguia"];
                        cmdGuia.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rowMovProd["numguia"];
                        cmdGuia.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rowMovProd["dataguia"];
                        cmdGuia.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rowMovProd["NumOrdemGuias"];
                        dadMovProd_Orig.Fill(dtbMovProd_Orig);
                        // When the origin line exists, its QuantNormal is increased by this line's
                        // QuantNormal; for example, 5 on the guia plus 3 here gives 8. Control
                        // then falls through to the normal delete below, so this line is still
                        // removed.
                        if (dtbMovProd_Orig.Rows.Count > 0)//Ainda existe a linha na guia de origem - apenas actualiza a quantidade
                        {
                            //Actualiza Quantidade em Origem no MOVPRODUTO
                            //Quant = Quantidade em origem + Quantidade à eliminar (financeira)
                            ActualizaValoresMovproduto(MainMod.drint(dtbMovProd_Orig.Rows[0]["numregisto"]),
                                MainMod.drdecimal(dtbMovProd_Orig.Rows[0]["QuantNormal"]) + MainMod.drdecimal(rowMovProd["QuantNormal"]), "C","", cmdTrans, connection);
                        }
                        else//Verificar se a linha ainda existe na guia de origem
                        {
                            // With no origin line left, this row itself is rebuilt as the guia
                            // line, using the guia's HistoricoGuias entry as the source.
                            DataTable dtbHistoricoGuias = new DataTable();
                            cmdGuia.Parameters.Clear();
                            cmdGuia.CommandText = " select * from HistoricoGuias with(nolock) where tipo=@tipo  and numero=@numero and data=@data and codigo=@codigo and NumOrdemGuias=@numordemguias ";
                            cmdGuia.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rowMovProd["tipoguia"];
                            cmdGuia.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rowMovProd["numguia"];
                            cmdGuia.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rowMovProd["dataguia"];
                            cmdGuia.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rowMovProd["codigo"];
                            cmdGuia.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rowMovProd["NumOrdemGuias"];
                            SqlDataAdapter dadHistoricoGuias = new SqlDataAdapter(cmdGuia);
                            dadHistoricoGuias.Fill(dtbHistoricoGuias);
                            // If there is no HistoricoGuias match, prices and discounts keep their
                            // current values, but the row is still converted back below.
                            if (dtbHistoricoGuias.Rows.Count > 0)
                            {
                                StringBuilder strSql = new StringBuilder();
                                //Recuperar toda a informaçao que estava na guia de origem, pois esta foi desligada
                                strSql.Append("Update MovProduto Set ");
                                strSql.Append("Preco=@Preco, ");
                                strSql.Append("DescontoPer1=@DescontoPer1, ");
                                strSql.Append("DescontoPer2=@DescontoPer2, ");
                                strSql.Append("DescontoPer3=@DescontoPer3, ");
                                strSql.Append("PrecoAplicado=@PrecoAplicado, ");
                                strSql.Append("ValorIva=@ValorIva, ");
                                strSql.Append("DescontoPerGeral=@DescontoPerGeral, ");
                                strSql.Append("ValDescontoGeral=@ValDescontoGeral, ");
                                strSql.Append("ValDesconto1=@ValDesconto1, ");
                                strSql.Append("ValDesconto2=@ValDesconto2, ");
                                strSql.Append("ValDesconto3=@ValDesconto3, ");
                                strSql.Append("TotalDesconto=@TotalDesconto, ");
                                strSql.Append("ValDespesa=@ValDespesa, ");
                                strSql.Append("DespesaPer=@DespesaPer, ");
                                strSql.Append("Identifica=@Identifica, ");
                                strSql.Append("ValorIliq=@ValorIliq ");
                                strSql.Append(" Where numregisto=@numregisto ");
                                cmdTrans.Parameters.Clear();
                                cmdTrans.CommandText = strSql.ToString();
                                // Every value is taken from the first matching HistoricoGuias row.
                                // Identifica is replaced as well, so later lookups by Identifica
                                // find the guia's value.
                                cmdTrans.Parameters.Add("@Preco", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["Preco"];
                                cmdTrans.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["DescontoPer1"];
                                cmdTrans.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["DescontoPer2"];
                                cmdTrans.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["DescontoPer3"];
                                cmdTrans.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["PrecoAplicado"];
                                cmdTrans.Parameters.Add("@ValorIva", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValorIva"];
                                cmdTrans.Parameters.Add("@DescontoPerGeral", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["DescontoPerGeral"];
                                cmdTrans.Parameters.Add("@ValDescontoGeral", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValDescontoGeral"];
                                cmdTrans.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValDesconto1"];
                                cmdTrans.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValDesconto2"];
                                cmdTrans.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValDesconto3"];
                                cmdTrans.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["TotalDesconto"];
                                cmdTrans.Parameters.Add("@ValDespesa", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValDespesa"];
                                cmdTrans.Parameters.Add("@DespesaPer", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["DespesaPer"];
                                cmdTrans.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = dtbHistoricoGuias.Rows[0]["Identifica"];
                                cmdTrans.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = dtbHistoricoGuias.Rows[0]["ValorIliq"];
                                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = NumRegisto;
                                cmdTrans.ExecuteNonQuery();
                            }
                            // Terceiro is overwritten only when the earlier HistoricoGuias lookup
                            // found a non-blank value.
                            if (strTerceiro.Trim().Length > 0)
                            {
                                cmdTrans.Parameters.Clear();
                                cmdTrans.CommandText = "Update MovProduto set Terceiro=@Terceiro Where NumRegisto=@numregisto";
                                cmdTrans.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = NumRegisto;
                                cmdTrans.ExecuteNonQuery();
                            }

                            // The log text is strUtilizador followed by the guia type and number,
                            // as "(Ref. type / number)".
                            string strTexto = String.Format("{0} (Ref. {1} / {2})", strUtilizador, rowMovProd["tipoGuia"], rowMovProd["numGuia"]);
                            //Passar Linha para FC - Financeira Cativada
                            LancLogGeral(connectionRead, cmdTrans, "FC", "E", rowMovProd["Tipo"].ToString(), "", "", rowMovProd["Codigo"].ToString(), rowMovProd["Terceiro"].ToString(), rowMovProd["descricao"].ToString(), strTexto, MainMod.drdecimal(rowMovProd["Preco"]), "");

                            //Preenche linha de Movproduto
                            cmdTrans.Parameters.Clear();
                            // Moves the row onto the guia: Tipo, Numero and Data take the guia's
                            // values, AfectaCli becomes 'NA' and Fechado 'S'. The three guia link
                            // fields are blanked, so the row no longer points to an origin.
                            cmdTrans.CommandText = "Update MovProduto set Tipo=@Tipo, Numero=@Numero, Data=@Data, Ano=@Ano, AfectaCli='NA', Fechado='S', TipoGuia='', NumGuia='', DataGuia='' Where NumRegisto=@numregisto";
                            cmdTrans.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = rowMovProd["TipoGuia"].ToString().Trim();
                            cmdTrans.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = rowMovProd["NumGuia"];
                            cmdTrans.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = rowMovProd["DataGuia"];
                            // Ano is the first four characters of the trimmed DataGuia. A DataGuia
                            // shorter than four characters makes Substring throw, and the catch
                            // below then rolls back the whole transaction.
                            cmdTrans.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = rowMovProd["DataGuia"].ToString().Trim().Substring(0, 4);
                            cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = NumRegisto;
                            cmdTrans.ExecuteNonQuery();

                            //FINALIZAR
                            objTrans.Commit();
                            // On this early return the connections are closed here and disposed
                            // again in finally; disposing a SqlConnection twice has no further
                            // effect.
                            connectionRead.Close();
                            connectionRead.Dispose();
                            connection.Close();
                            connection.Dispose();

                            return pstrMostrarMsgConsoleReealizarCabecalhosLog;
                        }
                    }

                    //Passar Linha para FC - Financeira Cativada
                    LancLogGeral(connectionRead, cmdTrans, "FC", "E", rowMovProd["Tipo"].ToString(), "", "", rowMovProd["codigo"].ToString(), rowMovProd["Terceiro"].ToString(), rowMovProd["descricao"].ToString(), strUtilizador, MainMod.drdecimal(rowMovProd["Preco"]),"");
                    cmdTrans.CommandType = CommandType.Text;

                    // Looks up Identifica through connectionRead, outside the transaction. The
                    // MovProduto row must still exist at that point, so this call has to come
                    // before the MovProduto delete below.
                    Eliminar_ProducaoFAC(MainMod.drint(rowMovProd["NumRegisto"]), connectionRead, cmdTrans); //elimina produção (caso exista)
                    // MovEncLin rows that reference this line through FIdentifica with Sinal=-1
                    // are removed before the line itself.
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Delete from MovEncLin Where Sinal=-1 and FIdentifica=@identifica";
                    cmdTrans.Parameters.Add("@identifica", SqlDbType.NVarChar).Value = rowMovProd["Identifica"];
                    cmdTrans.ExecuteNonQuery();

                    cmdTrans.Parameters.Clear();
                    // Removes every remaining MovProdutoOutrosDados row for this Identifica,
                    // whatever its Tipo or Numero.
                    cmdTrans.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@identifica";
                    cmdTrans.Parameters.Add("@identifica", SqlDbType.NVarChar).Value = rowMovProd["Identifica"];
                    cmdTrans.ExecuteNonQuery();

                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Delete from MovProduto Where NumRegisto=@numregisto";
                    cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = rowMovProd["NumRegisto"];
                    cmdTrans.ExecuteNonQuery();

                    // Runs after the delete. It passes true, so Produtos.precoMediocusto is
                    // recalculated only when the general formula parameter is 2.
                    ActPMC_FichaProduto(strProduto, true, connectionRead, cmdTrans);
                }
                // Reached both after a delete and when no row matched NumRegisto.
                objTrans.Commit();
                connectionRead.Close();
                connectionRead.Dispose();
                connection.Close();
                connection.Dispose();
            }
            catch (Exception)
            {
                // A failing rollback, for example on a broken connection, is ignored so that the
                // original exception is the one rethrown.
                try { objTrans.Rollback(); } catch (Exception) { }
                throw;
            }
            finally
            {
                // finally runs on every exit, including the early return after the restore path,
                // so the transaction and both connections are always disposed.
                objTrans.Dispose();
                connectionRead.Dispose();
                connection.Dispose();
            }
          
            return pstrMostrarMsgConsoleReealizarCabecalhosLog;
        }
        /// <summary>
        /// Deletes the MovProduto rows listed as Origem_Identifica in MovProduto_Ligacoes for this
        /// line's Identifica, then deletes those link rows. Reads go through Conn and writes
        /// through cmdTrans. Returns true whenever the line has a non-blank Identifica, even if no
        /// links existed, and false when the row is missing or its Identifica is null or blank.
        /// </summary>
        public bool Eliminar_ProducaoFAC(int lngNumRegisto_Movpro, SqlConnection Conn, SqlCommand cmdTrans)
        {
            bool pblnRetorno = false;
            string strMIdentifica = "";
            SqlCommand cmdDB = new SqlCommand();
            cmdDB.Connection = Conn;
            // IsNull turns a null Identifica into '', so the trim check below treats null and
            // empty the same. With (NoLock) lets this read, on a connection outside the
            // transaction, run without waiting for locks that the transaction holds.
            cmdDB.CommandText = "Select MIdentifica=IsNull(Identifica,'') from MovProduto With (NoLock) Where NumRegisto=@numregisto ";
            cmdDB.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto_Movpro;
            SqlDataReader rsProducao = cmdDB.ExecuteReader();
            if (rsProducao.Read())
            {
                strMIdentifica = rsProducao["MIdentifica"].ToString();
            }
            rsProducao.Close();
            //=========================================================================
            //ELIMINAR PRODUÇÃO
            //=========================================================================
            if (strMIdentifica.Trim().Length > 0)
            {
                DataTable dtbProducao = new DataTable();
                cmdDB.Parameters.Clear();
                cmdDB.CommandText = "Select Origem_Identifica from MovProduto_Ligacoes With (NoLock) where Destino_Identifica=@identifica";
                cmdDB.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strMIdentifica;
                SqlDataAdapter dadProducao = new SqlDataAdapter(cmdDB);
                dadProducao.Fill(dtbProducao);
                if (dtbProducao.Rows.Count > 0)//Tem dados
                {
                    // Each origin is deleted by Identifica, so an Origem_Identifica shared by
                    // several MovProduto rows removes all of them.
                    foreach (DataRow rowProducao in dtbProducao.Rows)
                    {
                        cmdTrans.Parameters.Clear();
                        cmdTrans.CommandText = "Delete from MovProduto Where Identifica=@identifica";
                        cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = rowProducao["Origem_Identifica"];
                        cmdTrans.ExecuteNonQuery();
                    }
                }
                dtbProducao.Dispose();
                cmdTrans.Parameters.Clear();
                // The link rows are deleted after their origins, and this runs even when no links
                // were found.
                cmdTrans.CommandText = "Delete from MovProduto_Ligacoes Where Destino_Identifica=@identifica";
                cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strMIdentifica;
                cmdTrans.ExecuteNonQuery();
                pblnRetorno = true;
            }
            return pblnRetorno;
        }
        /// <summary>
        /// Procedimento que Altera o valor do PMC na ficha do Produto
        /// </summary>
        /// <param name="strProduto">Código do produto a actualizar</param>
        public void ActPMC_FichaProduto(string strProduto, bool blnVerificaFormulaPMC, SqlConnection Conn, SqlCommand cmdTrans)
        {
            int lngFormulaPMC = 0;

            // With blnVerificaFormulaPMC false the update always runs. With it true, the method
            // returns without writing unless FormulaPrecoMedioCusto in ParamGeral reads as 2.
            if (blnVerificaFormulaPMC)
            {
                lngFormulaPMC = MainMod.drint(ResultaCampo("ParamGeral", "FormulaPrecoMedioCusto", "", "", "", Conn));
                if (lngFormulaPMC != 2)
                    return;
            }
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = "Update Produtos Set precoMediocusto=@pmc where Codigo=@codigo ";
            // CalcPMC is evaluated through Conn, outside the transaction; only the UPDATE itself
            // goes through cmdTrans.
            cmdTrans.Parameters.Add("@pmc", SqlDbType.Money).Value = CalcPMC(Conn, strProduto, "", 0, 0, "", 0, 0, "");
            cmdTrans.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
            cmdTrans.ExecuteNonQuery();
        }

        /// <summary>
        /// Calcula o desconto em VALOR
        /// </summary>
        private decimal DescontoVALOR_to_PERC(SqlConnection conn, decimal taxaiva, int ivaincluido, string cliente, decimal descontopromocaovalor, decimal curQuantidade, decimal curPrecoAplicado, ref decimal evalDesc)
        {
            decimal descperc = 0;
            decimal precosiva = curPrecoAplicado;            
            decimal dArredonda2 = descontopromocaovalor;
            if (ivaincluido == 1)
            {
                // With IVA included the net price is the gross divided by (1 + rate/100); for
                // example, 12.30 at 23% gives 10.00.
                precosiva = curPrecoAplicado / (((taxaiva / 100) + 1));
                precosiva = MainMod.ArredondaVal(precosiva, m_gintCasaDecPreco, 1);
            }

            decimal vIliquido = curQuantidade * precosiva;
            vIliquido = Arredonda_Valores(conn,"C", cliente,vIliquido, FenraTroGest.TipoArredondamento.ValorProdutos_Iliquido);
            decimal ValorIva = vIliquido * (taxaiva / 100);
            ValorIva = Arredonda_Valores(conn,"C", cliente, ValorIva, FenraTroGest.TipoArredondamento.ValorProdutos_IVA);
            decimal pTotLin = vIliquido + ValorIva;

            //Percentagem de desconto             
            decimal tlPrecoIva   = curPrecoAplicado * curQuantidade;
            decimal pnDescontoqt = dArredonda2 * curQuantidade;
            
            // valdif is the gap between the total rebuilt from rounded net and VAT and price times
            // quantity. With price 12.30, quantity 2, 23% and discount 1.23: net 20.00, VAT 4.60,
            // total 24.60, gap 0, discount 2.46, percentage 2.46 × 100 / 24.60 = 10.
            decimal valdif = (pTotLin - tlPrecoIva);
            pnDescontoqt = pnDescontoqt + valdif;//Valor em que (total com desconto / total sem desconto) levará o valor a fazer segundas casas decimais, logo para acertar normaliza-se pelo valor das segundas casas
            // A zero quantity or price leaves the percentage at 0 and avoids dividing by zero.
            if (tlPrecoIva != 0)
            {
                descperc = MainMod.ArredondaVal(pnDescontoqt * 100 / tlPrecoIva, 4);
            }

            // pBase is gross minus the value discount; in the example, 24.60 − 2.46 = 22.14.
            decimal pBase = (curQuantidade * curPrecoAplicado) - (curQuantidade * descontopromocaovalor);
            pTotLin = 0;
            // Rebuilds the line total from the percentage: 20.00 − 2.00 = 18.00, plus 4.14 VAT,
            // giving 22.14.
            pTotLin = vIliquido - Arredonda_Valores(conn, "C", cliente, vIliquido * (descperc / 100), FenraTroGest.TipoArredondamento.ValorProdutos_Desconto);
            pTotLin = pTotLin + Arredonda_Valores(conn, "C", cliente, pTotLin * (taxaiva / 100), FenraTroGest.TipoArredondamento.ValorProdutos_IVA);

            decimal diferenca = pBase - pTotLin;
            evalDesc = Arredonda_Valores(conn, "C", cliente, vIliquido * (descperc / 100), FenraTroGest.TipoArredondamento.ValorProdutos_Desconto);

            // Any remaining gap is moved into evalDesc. If the rebuilt total is above pBase the
            // discount grows by the gap, and if below it shrinks; for example, 22.15 against 22.14
            // adds 0.01.
            if (diferenca != 0)
            {
                diferenca = Math.Abs(diferenca);
                if (pTotLin > pBase)
                {
                    evalDesc = evalDesc + diferenca;
                }
                if (pTotLin < pBase)
                {
                    evalDesc = evalDesc - diferenca;
                }
            }
            return descperc;
        }
        /// <summary>
        /// Writes the fixed price and discounts for a client and product to ClienteProdutoValores,
        /// but only when the user's FC_FixaPrecoDescCli setting is 1. Condicao is T when both flags
        /// are set, P for price only (discounts zeroed) and D for discounts only (price zeroed).
        /// With neither flag, the row is deleted. Exceptions are caught here and not passed on, and
        /// the method returns normally either way.
        /// </summary>
        public void SetClienteProdutoValores(string utilizador, string cliente,string produto, bool fixapreco, bool fixadesc, decimal preco, decimal desc1,decimal desc2,decimal desc3)
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            SqlCommand cmdDB = new SqlCommand();
            try
            {
                conn.Open();
                //Verificar se a funcionalidade esta activa nas parametrizações
                int valor = MainMod.drint(ResultaCampo("UtilConfGeral", "FC_FixaPrecoDescCli", "Utilizador", utilizador, "", conn));
                if (valor != 1)
                {
                    return;
                }
                string strTipo = "";
                if (fixapreco && fixadesc)
                {
                    strTipo = "T";
                }
                else if (fixapreco)
                {
                    strTipo = "P";
                    desc1 = 0;
                    desc2 = 0;
                    desc3 = 0;
                }
                else if (fixadesc)
                {
                    strTipo = "D";
                    preco = 0;
                }

                cmdDB.Connection = conn;
                // @Cliente and @Produto are added once and serve the delete, the count and the
                // insert or update. The other parameters are added only after the count.
                cmdDB.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                cmdDB.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                if (strTipo.Equals(""))
                {
                    cmdDB.CommandText = "Delete from ClienteProdutoValores Where Cliente = @Cliente and Produto = @Produto ";
                    cmdDB.ExecuteNonQuery();
                    return;
                }
                cmdDB.CommandText = "Select count(NumRegisto) as contagem from ClienteProdutoValores Where Cliente = @Cliente and Produto = @Produto";
                // The count and the following insert or update are separate statements outside any
                // transaction. When the count is above one, the update changes every matching row.
                int reg = MainMod.drint(cmdDB.ExecuteScalar());
                cmdDB.Parameters.Add("@Condicao", SqlDbType.VarChar, 1).Value = strTipo;
                cmdDB.Parameters.Add("@Preco", SqlDbType.Money).Value = preco;
                cmdDB.Parameters.Add("@Desc1", SqlDbType.Money).Value = desc1;
                cmdDB.Parameters.Add("@Desc2", SqlDbType.Money).Value = desc2;
                cmdDB.Parameters.Add("@Desc3", SqlDbType.Money).Value = desc3;
                StringBuilder sql = new StringBuilder();
                if (reg == 0)
                {
                    sql.AppendLine("Insert Into ClienteProdutoValores (");
                    sql.AppendLine("Cliente, Produto, Condicao, Preco, Desc1, Desc2, Desc3");
                    sql.AppendLine(") values (");
                    sql.AppendLine("@Cliente, @Produto, @Condicao, @Preco, @Desc1, @Desc2, @Desc3");
                    sql.AppendLine(") ");
                }
                else
                {
                    sql.AppendLine("Update ClienteProdutoValores Set ");
                    sql.AppendLine("Condicao = @Condicao ");
                    sql.AppendLine(", Preco = @Preco ");
                    sql.AppendLine(", Desc1 = @Desc1 ");
                    sql.AppendLine(", Desc2 = @Desc2 ");
                    sql.AppendLine(", Desc3 = @Desc3 ");
                    sql.AppendLine("Where Cliente =@Cliente and Produto = @Produto ");
                }
                cmdDB.CommandText = sql.ToString();
                cmdDB.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //Erro ao Inserir o Produto
            }
            finally
            {
                // finally also runs after the early returns, so the command and connection are
                // released on those paths too.
                cmdDB.Dispose();
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }
    }
}
