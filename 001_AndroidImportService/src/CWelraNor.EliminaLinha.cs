/*
 * Deletes one invoice line from MovProduto together with the rows tied to it, and answers
 * stock-location, discount-limit and stock-control questions for products. EliminaLinhaMovPro does
 * the deletion. Its two public wrappers differ in who owns the transaction: one runs inside a
 * transaction the caller passes in, the other opens and commits its own. In both, writes go
 * through a command on the transaction's connection, while lookups and helper calls also get a
 * second, separately opened connection. VerLocalizacao picks a location in three stages, each able
 * to return early, and falls back to "0". The three stock-control methods apply the same
 * precedence of lot flag, warehouse override, product flag and general settings; one builds a
 * per-warehouse list, one checks a single warehouse from the database, and one works only from
 * values passed in.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {

        /// <summary>
        /// Removes one invoice line (MovProduto row numRegisto) and undoes what hangs off it.
        /// Writes through connDelete run inside trans. Reads and helpers given connRead run on a
        /// second connection outside trans, so they do not see the transaction's uncommitted work.
        /// Returns an empty string on every path. When the line came from a delivery note and
        /// Guias_UpdateOri is true, the quantity goes back to the note's remaining line, or, when
        /// the note has no line left, the row is turned back into that note's line instead of
        /// being deleted.
        /// </summary>
        public string EliminaLinhaMovPro(SqlConnection connDelete, SqlTransaction trans, SqlConnection connRead, int numRegisto, string formCaption, bool Guias_UpdateOri, bool daAlteracao)
        {
            string v_ret = "";
            string strProduto = "";

            // Despite its name, CommRead runs on connDelete inside trans. Every write below goes
            // through it, and it is passed to the helpers alongside connRead.
            SqlCommand CommRead = new SqlCommand();
            CommRead.Transaction = trans;
            CommRead.Connection = connDelete;

            try
            {
                // The line is read through the transaction's own command, so it sees the row as
                // the transaction currently has it.
                CommRead.CommandText = "Select * from MovProduto  with(nolock) Where numRegisto=@numRegisto ";
                CommRead.Parameters.Add("@numRegisto", SqlDbType.Int).Value = numRegisto;

                DataTable dtrw = new DataTable();
                SqlDataAdapter ada = new SqlDataAdapter(CommRead);
                ada.Fill(dtrw);

                bool flagAlterado = true;

                // When no row has this numRegisto, nothing is deleted or logged and the empty
                // string is returned.
                if (dtrw.Rows.Count > 0)
                {
                    DataRow rw = dtrw.Rows[0];
                    Delete_Produto_ImpostosMovProduto(connRead, CommRead, numRegisto);
                    // CommRead is reused for every statement, so its parameters are cleared before
                    // each new set is added. Otherwise a second @tipo or @numRegisto would clash
                    // with the first.
                    CommRead.Parameters.Clear();
                    CommRead.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rw["Tipo"];
                    CommRead.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = rw["Identifica"];
                    // Both deletes match only rows whose Numero is empty, linked by the line's
                    // Identifica. A broader delete of MovProdutoOutrosDados by IdentificaMP
                    // follows further down.
                    CommRead.CommandText = "Delete from MovProdutoOutrosDados where tipo=@tipo and Numero='' and IdentificaMP=@identifica ";
                    CommRead.ExecuteNonQuery();
                    CommRead.CommandText = "Delete from MVO_Movimentos where tipo=@tipo and Numero='' and IdentificaGrupo=@identifica ";
                    CommRead.ExecuteNonQuery();
                    strProduto = rw["Codigo"].ToString();


                    // Only non-bonus lines that came from a delivery note and whose stock code is
                    // "S+" enter the note-restoring branch. Every other line goes straight to the
                    // order and logging steps.
                    if (rw["TipoGuia"].ToString().Trim().Length > 0 && MainMod.drint(rw["BONUS"]) != 1 && rw["AfectaStk"].ToString().Equals("S+"))
                    { /*tem Guia*/
                        // When the note still has the line, its quantity is restored and the
                        // invoice line is deleted below. Otherwise the invoice line is rewritten as
                        // the note's own line, and the method returns early.
                        if (Guias_UpdateOri == true)
                        {
                            
                            // When no HistoricoGuias row matches, terceiro stays empty and the
                            // third-party rewrite further down is skipped.
                            string terceiro = "";
                            /*******verificar terceiro da guia - uma factura pode ter 2 clientes e consequentemente 2 guias do mesmo produto */
                            SqlCommand cmdT = new SqlCommand();
                            cmdT.Connection = connRead;
                            cmdT.CommandText = "select Terceiro from HistoricoGuias with(nolock) where tipo=@tipo and numero=@numero and data=@data and codigo=@codigo and NumOrdemGuias=@numordemguias ";
                            cmdT.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rw["tipoguia"];
                            cmdT.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rw["numguia"];
                            cmdT.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rw["dataguia"];
                            cmdT.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rw["codigo"];
                            cmdT.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rw["NumOrdemGuias"];
                            // This reader runs on connRead and is closed before cmdT is reused by
                            // the adapters below.
                            SqlDataReader drT = cmdT.ExecuteReader();
                            if (drT.Read())
                            {
                                terceiro = drT["Terceiro"].ToString();
                            }
                            drT.Close();


                            DataTable dt = new DataTable();
                            // The adapter keeps a reference to cmdT itself, so the Fill below uses
                            // the text and parameters set after this line.
                            SqlDataAdapter ad = new SqlDataAdapter(cmdT);
                            cmdT.Parameters.Clear();

                            // Looks for the note's remaining lines with the same order number, on
                            // the reading connection.
                            cmdT.CommandText = "select * from movproduto with(nolock) where tipo=@tipo and  numero=@numero and data=@data and numordemGuias=@numordemguias ";
                            cmdT.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rw["tipoguia"];
                            cmdT.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rw["numguia"];
                            cmdT.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rw["dataguia"];
                            cmdT.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rw["NumOrdemGuias"];

                            ad.Fill(dt);

                            // The quantity goes to the first matching note line as its own
                            // QuantNormal plus the invoice line's. For example, 3 left on the note
                            // plus 2 on the invoice gives 5. The helper is passed "C" and both the
                            // command and the reading connection.
                            if (dt.Rows.Count > 0)
                            {
                                // atualiza valores da guia
                                ActualizaValoresMovproduto(MainMod.drint(dt.Rows[0]["numRegisto"]), MainMod.drdecimal(dt.Rows[0]["QuantNormal"]) + MainMod.drdecimal(rw["QuantNormal"]), "C", "", CommRead, connRead);
                            }
                            else
                            {
                                // No note line remains, so its archived copy in HistoricoGuias is
                                // looked up to recover the original prices.
                                DataTable dtH = new DataTable();
                                /* pesquisa a guia no historico*/
                                cmdT.Parameters.Clear();
                                cmdT.CommandText = " select * from HistoricoGuias with(nolock) where tipo=@tipo  and numero=@numero and data=@data and codigo=@codigo and NumOrdemGuias=@numordemguias ";
                                cmdT.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = rw["tipoguia"];
                                cmdT.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = rw["numguia"];
                                cmdT.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = rw["dataguia"];
                                cmdT.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rw["codigo"];
                                cmdT.Parameters.Add("@numordemguias", SqlDbType.VarChar, 8).Value = rw["NumOrdemGuias"];

                                SqlDataAdapter adH = new SqlDataAdapter(cmdT);
                                adH.Fill(dtH);

                                // When the archive has no matching row, the prices are left as
                                // they are, but the row is still turned back into a note line
                                // below.
                                if (dtH.Rows.Count > 0)
                                {
                                    /* *Recupera* esta Guia do Histórico de novo para o MovProduto*/
                                    StringBuilder myQuery = new StringBuilder();
                                    myQuery.Append("Update MovProduto Set ");
                                    myQuery.Append("Preco=@Preco, ");
                                    myQuery.Append("DescontoPer1=@DescontoPer1, ");
                                    myQuery.Append("DescontoPer2=@DescontoPer2, ");
                                    myQuery.Append("DescontoPer3=@DescontoPer3, ");
                                    myQuery.Append("PrecoAplicado=@PrecoAplicado, ");
                                    myQuery.Append("ValorIva=@ValorIva, ");
                                    myQuery.Append("DescontoPerGeral=@DescontoPerGeral, ");
                                    myQuery.Append("ValDescontoGeral=@ValDescontoGeral, ");
                                    myQuery.Append("ValDesconto1=@ValDesconto1, ");
                                    myQuery.Append("ValDesconto2=@ValDesconto2, ");
                                    myQuery.Append("ValDesconto3=@ValDesconto3, ");
                                    myQuery.Append("TotalDesconto=@TotalDesconto, ");
                                    myQuery.Append("ValDespesa=@ValDespesa, ");
                                    myQuery.Append("DespesaPer=@DespesaPer, ");
                                    myQuery.Append("Identifica=@Identifica, ");
                                    myQuery.Append("ValorIliq=@ValorIliq, ");
                                    myQuery.Append("MC_Arm_Perc=@MC_Arm_Perc, ");
                                    myQuery.Append("MC_Arm_Valor=@MC_Arm_Valor, ");
                                    myQuery.Append("MC_Farm_Perc=@MC_Farm_Perc, ");
                                    myQuery.Append("MC_Farm_Valor=@MC_Farm_Valor, ");
                                    myQuery.Append("MC_Farm_Fee=@MC_Farm_Fee, ");
                                    myQuery.Append("MC_Farm_INF=@MC_Farm_INF, ");
                                    myQuery.Append("MC_ValorMargem=@MC_ValorMargem, ");
                                    myQuery.Append("MC_PrecoBase=@MC_PrecoBase ");
                                    myQuery.Append(" Where numRegisto=@numRegisto ");
                                    CommRead.Parameters.Clear();
                                    CommRead.CommandText = myQuery.ToString();
                                    // Every price, discount and margin value of the archived note
                                    // line is copied onto the invoice row by numRegisto, along
                                    // with Identifica.
                                    CommRead.Parameters.Add("@Preco", SqlDbType.Money).Value = dtH.Rows[0]["Preco"];
                                    CommRead.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = dtH.Rows[0]["DescontoPer1"];
                                    CommRead.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = dtH.Rows[0]["DescontoPer2"];
                                    CommRead.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = dtH.Rows[0]["DescontoPer3"];
                                    CommRead.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = dtH.Rows[0]["PrecoAplicado"];
                                    CommRead.Parameters.Add("@ValorIva", SqlDbType.Money).Value = dtH.Rows[0]["ValorIva"];
                                    CommRead.Parameters.Add("@DescontoPerGeral", SqlDbType.Money).Value = dtH.Rows[0]["DescontoPerGeral"];
                                    CommRead.Parameters.Add("@ValDescontoGeral", SqlDbType.Money).Value = dtH.Rows[0]["ValDescontoGeral"];
                                    CommRead.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = dtH.Rows[0]["ValDesconto1"];
                                    CommRead.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = dtH.Rows[0]["ValDesconto2"];
                                    CommRead.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = dtH.Rows[0]["ValDesconto3"];
                                    CommRead.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = dtH.Rows[0]["TotalDesconto"];
                                    CommRead.Parameters.Add("@ValDespesa", SqlDbType.Money).Value = dtH.Rows[0]["ValDespesa"];
                                    CommRead.Parameters.Add("@DespesaPer", SqlDbType.Money).Value = dtH.Rows[0]["DespesaPer"];
                                    CommRead.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = dtH.Rows[0]["Identifica"];
                                    CommRead.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = dtH.Rows[0]["ValorIliq"];
                                    //Novas colunas para Calculo Margem
                                    CommRead.Parameters.Add("@MC_Arm_Perc", SqlDbType.Money).Value = dtH.Rows[0]["MC_Arm_Perc"];
                                    CommRead.Parameters.Add("@MC_Arm_Valor", SqlDbType.Money).Value = dtH.Rows[0]["MC_Arm_Valor"];
                                    CommRead.Parameters.Add("@MC_Farm_Perc", SqlDbType.Money).Value = dtH.Rows[0]["MC_Farm_Perc"];
                                    CommRead.Parameters.Add("@MC_Farm_Valor", SqlDbType.Money).Value = dtH.Rows[0]["MC_Farm_Valor"];
                                    CommRead.Parameters.Add("@MC_Farm_Fee", SqlDbType.Money).Value = dtH.Rows[0]["MC_Farm_Fee"];
                                    CommRead.Parameters.Add("@MC_Farm_INF", SqlDbType.Money).Value = dtH.Rows[0]["MC_Farm_INF"];
                                    CommRead.Parameters.Add("@MC_ValorMargem", SqlDbType.Money).Value = dtH.Rows[0]["MC_ValorMargem"];
                                    CommRead.Parameters.Add("@MC_PrecoBase", SqlDbType.Money).Value = dtH.Rows[0]["MC_PrecoBase"];
                                    CommRead.Parameters.Add("@numRegisto", SqlDbType.Int).Value = numRegisto;

                                    CommRead.ExecuteNonQuery();
                                }

                                // The third party read from the archive replaces the invoice's one
                                // on the row. An empty value leaves the row's current Terceiro.
                                if (terceiro.Trim().Length > 0)
                                {   // volta meter o terceiro certo

                                    CommRead.Parameters.Clear();
                                    CommRead.CommandText = "Update MovProduto set Terceiro=@Terceiro Where numRegisto=@numRegisto";
                                    CommRead.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                                    CommRead.Parameters.Add("@numRegisto", SqlDbType.Int).Value = numRegisto;
                                    CommRead.ExecuteNonQuery();
                                }

                            }
                            // The quantity went back to a remaining note line, so the invoice line
                            // goes through the normal delete below.
                            if (dt.Rows.Count == 0)
                            {
                            //Vai actualizar LogGeral para FC (Facturacao de Cliente)
                            string StrDescricao = string.Format("{0} (Ref. {1} / {2})", formCaption, rw["tipoGuia"], rw["numGuia"]);
                            // The log entry names the note's type and number next to the form
                            // caption, before the row is rewritten.
                            LancLogGeral(connRead, CommRead, "FC", "E", rw["Tipo"].ToString(), "", "", rw["Codigo"].ToString(), rw["Terceiro"].ToString(), rw["descricao"].ToString(), StrDescricao, MainMod.drdecimal(rw["Preco"]), "");

                            CommRead.CommandType = CommandType.Text;
                            CommRead.Parameters.Clear();
                            // The row takes the note's type, number and date, loses its note
                            // reference, and is marked AfectaCli 'NA' and Fechado 'S'.
                            CommRead.CommandText = "Update MovProduto set Tipo=@Tipo, Numero=@Numero, Data=@Data, Ano=@Ano, AfectaCli='NA', Fechado='S', TipoGuia='', NumGuia='', DataGuia='' Where numRegisto=@numRegisto";
                            CommRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = rw["TipoGuia"].ToString().Trim();
                            CommRead.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = rw["NumGuia"];
                            CommRead.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = rw["DataGuia"];
                            // The year is the first four characters of DataGuia, so DataGuia must
                            // be at least four characters long or Substring throws.
                            CommRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = rw["DataGuia"].ToString().Trim().Substring(0, 4);
                            CommRead.Parameters.Add("@numRegisto", SqlDbType.Int).Value = numRegisto;
                            // Alterar dados do movProduto, apaga dados da guia
                            CommRead.ExecuteNonQuery();

                            // Returning here skips the order handling, the EDI, pack, production
                            // and points clean-up, and the final delete, because the row now lives
                            // on as the note's line.
                            return v_ret;
                            }
                        }
                    }


                    // DBNull.ToString() yields an empty string, so a null TipoGuia already passes
                    // the first test. Either way, the line counts as having no delivery note.
                    if (rw["TipoGuia"].ToString().Trim().Length == 0 || rw["TipoGuia"] is System.DBNull)
                    {
                        // Order lines are only touched for non-bonus lines that have an order
                        // number and no delivery note.
                        if (rw["numencomenda"].ToString().Trim().Length > 0 && MainMod.drint(rw["BONUS"]) != 1)
                        { /* tem Encomenda não faz sentido se houver guia */
                            if (flagAlterado == true)
                            {
                                // The order number and the order line number come from the invoice
                                // row and are passed with "C" and both connections.
                                DelLinhasEncomendas(rw["numEncomenda"].ToString(), MainMod.drint(rw["regiEncomenda"]), "C", connRead, CommRead);
                            }
                            else //Vai actualizar LogGeral para FC (Facturacao de Cliente)
                            {
                                LancLogGeral(connRead, CommRead, "FC", "E", rw["Tipo"].ToString(), "", "", rw["codigo"].ToString(), rw["Terceiro"].ToString(), string.Format("Anulação da Ligação à Encomenda nº {0}", rw["numEncomenda"]), formCaption, MainMod.drdecimal(rw["Preco"]), "");
                            }
                        }
                    }


                    // The log entry is the same in both cases except for its description: the
                    // line's own text on a plain deletion, or the fixed text for a change of the
                    // record.
                    if (daAlteracao == false)
                    {//Vai actualizar LogGeral para FC (Facturacao de Cliente)
                        LancLogGeral(connRead, CommRead, "FC", "E", rw["Tipo"].ToString(), "", rw["Ano"].ToString(), rw["codigo"].ToString(), rw["Terceiro"].ToString(), rw["descricao"].ToString(), formCaption, MainMod.drdecimal(rw["Preco"]), "");
                    }
                    else
                    {//Vai actualizar LogGeral para FC (Alteração do registo)
                        LancLogGeral(connRead, CommRead, "FC", "E", rw["Tipo"].ToString(), "", rw["Ano"].ToString(), rw["codigo"].ToString(), rw["Terceiro"].ToString(), "Alteração do registo", formCaption, MainMod.drdecimal(rw["Preco"]), "");
                    }

                    // The EDI helper receives the line's third party, product, type, user and EDI
                    // order, with empty number fields and "N". It runs only on CommRead.
                    Elimina_Registo_EDI_MovProduto("C", rw["Terceiro"].ToString(), rw["Codigo"].ToString(), rw["Tipo"].ToString(), "", "", rw["Utilizador"].ToString(), "N", MainMod.drint(rw["Ordem_EDI"]), CommRead);

                    // The year is the first four characters of Data. The extra filter limits the
                    // pack history to unnumbered rows of the current user, with single quotes
                    // doubled so the name fits inside the SQL literal; a null user becomes an
                    // empty name.
                    Eliminar_HistoricoPacks(connRead, CommRead, "MovProduto", rw["Tipo"].ToString(), "", "", rw["Data"].ToString().Substring(0, 4), "C", rw["Terceiro"].ToString(), "", rw["Codigo"].ToString(), " and Numero='' and Utilizador='" + (m_gstrUtilizador ?? "").Replace("'", "''") + "'");
 
                    Eliminar_ProducaoFAC(MainMod.drint(rw["numRegisto"]), connRead, CommRead);

                    string StrProdDesconto = "";
                    //Coluna no parametros que indica o produto a que se vai buscar os valores a colocar na pontos creditos quando é aplicado um desconto
                    object objResult = ResultaCampo("PontosConfig", "ProdutoDesconto", "", "", "", connRead);
                    if (objResult != null)
                    {
                        StrProdDesconto = objResult.ToString();
                    }

                    // Points history and credits are removed only when this line's product is the
                    // one configured as the discount product and the line has an Identifica.
                    if (StrProdDesconto.Equals(strProduto))
                    {
                        if (rw["Identifica"].ToString().Trim().Length > 0)
                        {
                            CommRead.Parameters.Clear();
                            CommRead.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = rw["Identifica"];
                            CommRead.CommandText = " Delete from PontosHistorico where Identifica=@Identifica";
                            CommRead.ExecuteNonQuery();

                            CommRead.CommandText = " Delete from PontosCreditos where Identifica=@Identifica";
                            CommRead.ExecuteNonQuery();
                        }
                    }

                    CommRead.Parameters.Clear();
                    // This delete matches on IdentificaMP alone, whatever the document number, so
                    // it also covers rows the earlier Numero='' delete left.
                    CommRead.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@identifica";
                    CommRead.Parameters.Add("@identifica", SqlDbType.NVarChar).Value = rw["Identifica"];
                    CommRead.ExecuteNonQuery();

                    CommRead.Parameters.Clear();
                    // The row is deleted by the numRegisto read back from it, which equals the
                    // requested one.
                    CommRead.CommandText = "Delete from MovProduto Where numRegisto=@numRegisto";
                    CommRead.Parameters.Add("@numRegisto", SqlDbType.Int).Value = rw["numRegisto"];
                    CommRead.ExecuteNonQuery();
                    // Runs after the delete, with the product code saved earlier, so the helper
                    // works without the removed line.
                    ActPMC_FichaProduto(strProduto, true, connRead, CommRead);
                }
            }

            catch (Exception)
            {
                // A bare throw rethrows with the original stack, leaving rollback to whoever owns
                // trans.
                throw;
            }
            return v_ret;
        }

        /// <summary>
        /// Runs the deletion inside a transaction the caller owns: trans and connSQL are used as
        /// they are and are never committed or closed here. A separate connection built from the
        /// stored server settings serves the reads, and the finally block always closes and
        /// disposes it. Note restoring is always on.
        /// </summary>
        public string EliminaLinhaProdutoFactura_WeFatLine(SqlTransaction trans, SqlConnection connSQL, int NumRegisto, bool daAlteracao)
        {
            string formCaption = "WeFatLine - Faturação de Clientes";
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            string retorno  = "";
            try
            {
                conn.Open();
                retorno = EliminaLinhaMovPro(connSQL, trans, conn, NumRegisto, formCaption, true, daAlteracao);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return retorno;
        }

        /// <summary>
        /// Runs the deletion in its own transaction. Two connections are built from the stored
        /// server settings: connDel carries the transaction and conn carries the reads. Note
        /// restoring is on and the log marks a plain deletion.
        /// </summary>
        public string EliminaLinhaProdutoFactura(int NumRegisto)
        {
            string formCaption = "AUTIL - Faturação de Clientes";
            SqlConnection connDel = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            string retorno = "";
            // IneedRollback becomes true right after BeginTransaction and false only after Commit.
            // So any failure in between, including conn failing to open, makes the finally block
            // roll back.
            bool IneedRollback = false;
            SqlTransaction trans = null;


            try
            {
                connDel.Open();
                trans = connDel.BeginTransaction();
                IneedRollback = true;

                conn.Open();
                retorno = EliminaLinhaMovPro(connDel, trans, conn, NumRegisto, formCaption, true, false);
                trans.Commit();
                IneedRollback = false;
            }
            catch (Exception ex)
            {
                // After the rethrow, the finally block still rolls back and then disposes the
                // transaction and both connections.
                throw ex;
            }
            finally
            {
                if (trans != null)
                {
                    if (IneedRollback)
                    {
                        trans.Rollback();
                    }

                    // The transaction is disposed whether it was committed or rolled back. Both
                    // connections are then closed only if open and always disposed.
                    trans.Dispose();
                }
                if (connDel.State == ConnectionState.Open)
                {
                    connDel.Close();
                }

                connDel.Dispose();


                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return retorno;
        }

        /// <summary>
        /// Returns a location code for a product in a warehouse, trying in order: the product's
        /// fixed location, then its most recent movement location, or the location with the most
        /// positive stock. It answers "0" when nothing is found. strLote narrows the movement-based
        /// searches to that lot when it is not blank.
        /// </summary>
        public string VerLocalizacao(string strProduto, string strArmazem, string strTipo, bool blnApenasComExistencia, bool blnApenasComExistencia_E_MaisRecenteSemExistencia, SqlConnection ConnLiga, string strLote)
        {
            string strRetorno = "";
            string strAfectaStk = "";
            string strLote_SQL = "";
            decimal curStock = 0;
            decimal curMaxStock = 0;

            // Only this fixed fragment is formatted into the SQL; the lot value itself is always
            // bound as @Lote.
            if (strLote.Trim().Length > 0)
                strLote_SQL = " and Lote=@Lote";

            SqlCommand Comm = new SqlCommand();
            SqlDataReader DRs;
            // With a movement type given, the fixed location from ProdutosLocalizacoes is returned
            // only when that type's AfectaStk is "E+" or "TR". This lookup ignores the lot. Any
            // other type, or no row, falls through to the searches below.
            if (strTipo.Trim().Length > 0)
            {
                strAfectaStk = ResultaCampo("TabTipoMov", "AfectaStk", "Codigo", strTipo, "", ConnLiga).ToString();
                Comm.CommandText = "Select Localizacao from ProdutosLocalizacoes With (NoLock) Where Produto=@Produto and Armazem=@Armazem";
                ParametrosLocalizacao(Comm, strProduto, strArmazem, strLote, false);
                Comm.Connection = ConnLiga;
                DRs = Comm.ExecuteReader();
                if (DRs.Read())
                {
                    if ((strAfectaStk.Equals("E+")) | (strAfectaStk.Equals("TR")))
                    {
                        strRetorno = DRs["Localizacao"].ToString();
                        DRs.Close();
                        return strRetorno;
                    }
                }
                DRs.Close();
            }


            // Without the stock condition, the location of the newest movement, by Data and then
            // NumRegisto, is returned straight away when one exists.
            if (blnApenasComExistencia == false)
            {
                Comm = new SqlCommand();
                Comm.CommandText = string.Format("select top 1 Localizacao from movproduto With (NoLock) where codigo=@Produto and armazem=@Armazem {0} order by Data DESC,NumRegisto DESC", strLote_SQL);
                ParametrosLocalizacao(Comm, strProduto, strArmazem, strLote, strLote_SQL.Length > 0);
                Comm.Connection = ConnLiga;
                DRs = Comm.ExecuteReader();
                if (DRs.Read())
                {
                    strRetorno = DRs["Localizacao"].ToString();
                    DRs.Close();
                    return strRetorno;
                }
                DRs.Close();
            }


            // Only positive stock can win below, so this starting maximum just ensures the first
            // positive balance is taken.
            curMaxStock = -999999999;


            if (blnApenasComExistencia == true)
            {
                DataTable dt = new DataTable();
                Comm = new SqlCommand();
                Comm.Connection = ConnLiga;
                Comm.CommandText = string.Format("select distinct Localizacao from movproduto With (NoLock) where codigo=@Produto and armazem=@Armazem {0}  order by localizacao DESC", strLote_SQL);
                ParametrosLocalizacao(Comm, strProduto, strArmazem, strLote, strLote_SQL.Length > 0);
                SqlDataAdapter da = new SqlDataAdapter(Comm);
                da.Fill(dt);
                // Locations are visited in descending order and a later one wins only with
                // strictly more stock, so ties keep the one seen first. For example, B with 5 and
                // then A with 8 gives A; B with 8 and then A with 8 gives B.
                foreach (DataRow rw in dt.Rows)
                {
                    if (strLote_SQL.Trim().Length == 0)
                    {
                        curStock = SaldoProduto_STR_PRC(strProduto, strArmazem, rw["Localizacao"].ToString(), "", "", "", "", "", "", "", "", "", "", "", false);
                    }
                    else
                    {
                        curStock = SaldoProduto_STR_PRC(strProduto, strArmazem, rw["Localizacao"].ToString(), strLote, "", "", "", "", "", "", "", "", "", "", false);
                    }
                    if (curStock > 0)
                    {
                        if (curStock > curMaxStock)
                        {
                            strRetorno = rw["Localizacao"].ToString();
                            curMaxStock = curStock;
                        }
                    }
                }
                // When no location has positive stock, the location of the newest movement is used
                // instead, still restricted to the lot when one was given.
                if ((strRetorno.Trim().Length == 0) & (blnApenasComExistencia == true))
                {//Nao encontrou localização com o Produto com stock paO PRODUTO/ARMAZEM com SUBLOTE /LOTE disponível, vai ver o mais recente sem verificar Stock 
                    Comm = new SqlCommand();
                    Comm.Connection = ConnLiga;
                    Comm.CommandText = string.Format("select TOP 1 Localizacao from movproduto With (NoLock) where codigo=@Produto and armazem=@Armazem {0} order by Data DESC,NumRegisto DESC", strLote_SQL);
                    ParametrosLocalizacao(Comm, strProduto, strArmazem, strLote, strLote_SQL.Length > 0);
                    DRs = Comm.ExecuteReader();
                    if (DRs.Read())
                    {
                        strRetorno = DRs["Localizacao"].ToString();
                    }
                    DRs.Close();
                }
            }


            // "0" stands for no location found, so callers never get an empty string.
            if (strRetorno.Trim().Length == 0)
            {
                strRetorno = "0";
            }
            return strRetorno;
        }

        private static void ParametrosLocalizacao(SqlCommand Comm, string strProduto, string strArmazem, string strLote, bool comLote)
        {
            Comm.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto ?? "";
            Comm.Parameters.Add("@Armazem", SqlDbType.VarChar).Value = strArmazem ?? "";
            if (comLote)
            {
                Comm.Parameters.Add("@Lote", SqlDbType.VarChar).Value = strLote ?? "";
            }
        }


        /// <summary>
        /// Works out the three maximum discount percentages a user may give a client for a product,
        /// returned through the ref arguments.
        /// </summary>
        public void UtilizadorDescontosMax(SqlConnection conn, string strUtilizador, string strCliente, string strProduto, ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3)
        {
            int v_limita = 0;

            // All three limits start at zero, which is what a user without an UtilConfGeral row
            // gets before the final check.
            curDesc1 = 0;
            curDesc2 = 0;
            curDesc3 = 0;

            SqlCommand Comm = new SqlCommand();
            Comm.Connection = conn;
            Comm.CommandText = "select * from UtilConfGeral  with(nolock) where utilizador=@utilizador";
            // Only the first UtilConfGeral row for the user is read. Its LimitaDescontos flag
            // decides at the end whether any limit applies.
            Comm.Parameters.Add("@utilizador", SqlDbType.VarChar).Value = strUtilizador;
            SqlDataReader DR = Comm.ExecuteReader();
            if (DR.Read())
            {
                v_limita = MainMod.drint(DR["LimitaDescontos"]);
                curDesc1 = MainMod.drdecimal(DR["LimitDesc1"]);
                curDesc2 = MainMod.drdecimal(DR["LimitDesc2"]);
                curDesc3 = MainMod.drdecimal(DR["LimitDesc3"]);
            }
            DR.Close();

            Comm.Parameters.Clear();
            Comm.CommandText = "select * from TabDescontosCliMax  with(nolock) where Cliente=@cliente and Produto=@produto ";
            Comm.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto;
            Comm.Parameters.Add("@cliente", SqlDbType.VarChar).Value = strCliente;
            DR = Comm.ExecuteReader();
            // A client-and-product maximum can only lower each user limit, never raise it. For
            // example, user limits 10, 5 and 0 with client maxima 7, 8 and 0 give 7, 5 and 0.
            if (DR.Read())
            {
                if (MainMod.drdecimal(DR["DescMax1"]) < curDesc1)
                {
                    curDesc1 = MainMod.drdecimal(DR["DescMax1"]);
                }
                if (MainMod.drdecimal(DR["DescMax2"]) < curDesc2)
                {
                    curDesc2 = MainMod.drdecimal(DR["DescMax2"]);
                }
                if (MainMod.drdecimal(DR["DescMax3"]) < curDesc3)
                {
                    curDesc3 = MainMod.drdecimal(DR["DescMax3"]);
                }
            }
            DR.Close();

            // When limiting is off, or the user has no row, all three limits become 100 and the
            // client maxima are ignored.
            if (v_limita == 0)
            {
                curDesc1 = 100;
                curDesc2 = 100;
                curDesc3 = 100;
            }
            return;
        }

        /// <summary>
        /// Returns one "warehouse/flag'" entry per warehouse for the product, in warehouse order,
        /// for example "A1/1'A2/0'", where 1 means stock is controlled there. Because of the cross
        /// join, an unknown product gives an empty string.
        /// </summary>
        public string ListaCtrlExistenciaProduto(SqlConnection conn, string strProduto)
        {

            StringBuilder strRetorno = new StringBuilder();
            StringBuilder strSQL = new StringBuilder();

            strSQL.AppendLine("Select Produtos.Codigo as Codigo, Armazens.Codigo as Armazem, Armazens.IgnoraCtrlExistencia  as ArmIgnora, Produtos.Portes, ");
            strSQL.AppendLine("Produtos.Servico, Produtos.Lote, Produtos.CtrlExistencia, ");
            strSQL.AppendLine("ParamGeral.ProdDiversos, ParamGeral.ProdDiversos2, ");
            strSQL.AppendLine("ParamGeral.ControlaQuant as PG_ControlaQuant,  ");
            strSQL.AppendLine("ParamGeral.controlaQuant_Diversos as PG_ControlaQuantDiv,  ");
            strSQL.AppendLine("ParamGeral.controlaQuant_Portes as PG_ControlaQuantPor,  ");
            strSQL.AppendLine("ParamGeral.controlaQuant_Servicos as PG_ControlaQuantSrv ");
            strSQL.AppendLine("from Produtos With (NoLock) ");
            strSQL.AppendLine("Cross Join Armazens ");
            strSQL.AppendLine("Cross Join ParamGeral ");
            strSQL.AppendLine("Where Produtos.Codigo=@Codigo ");
            strSQL.AppendLine("Order By Codigo, Armazem");
            SqlCommand Comm = new SqlCommand();
            Comm.Connection = conn;
            Comm.CommandText = strSQL.ToString();
            Comm.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataReader DR = Comm.ExecuteReader();
            // The code is upper-cased only after the query, so the comparisons with the sundry
            // product codes below ignore case.
            strProduto = strProduto.ToUpper();
            while (DR.Read())
            {
                int intControlaExist = 0;
                bool blnEhDiverso = false;

                // A lot-controlled product is controlled in every warehouse, even one set to
                // ignore stock control.
                if (MainMod.drint(DR["Lote"]) == 1)
                {
                    intControlaExist = 1;
                }
                else if (MainMod.drint(DR["ArmIgnora"]) == 0)
                {
                    if (MainMod.drint(DR["CtrlExistencia"]) == 1)
                    {
                        intControlaExist = 1;
                    }
                    else if (DR["ProdDiversos"].ToString().ToUpper().Equals(strProduto))
                    {
                        blnEhDiverso = true;
                    }
                    else if (DR["ProdDiversos2"].ToString().ToUpper().Equals(strProduto))
                    {
                        blnEhDiverso = true;
                    }

                    // With ControlaQuant on, other products are controlled; sundry, service and
                    // shipping products only if the matching general setting is on. A product that
                    // is both service and shipping is controlled if either setting is on.
                    if (intControlaExist == 0 && MainMod.drint(DR["PG_ControlaQuant"]) == 1)
                    {
                        if (blnEhDiverso == true)
                        {//Servico diverso 1 e 2
                            if (MainMod.drint(DR["PG_ControlaQuantDiv"]) == 1)
                            {
                                intControlaExist = 1;
                            }
                        }
                        else
                        {//Servicos e Portes
                            if (MainMod.drint(DR["Servico"]) != 1 && MainMod.drint(DR["Portes"]) != 1)
                            {
                                intControlaExist = 1;
                            }
                            if (MainMod.drint(DR["Servico"]) == 1)
                            {
                                if (MainMod.drint(DR["PG_ControlaQuantSrv"]) == 1)
                                {
                                    intControlaExist = 1;
                                }
                            }
                            if (MainMod.drint(DR["Portes"]) == 1)
                            {
                                if (MainMod.drint(DR["PG_ControlaQuantPor"]) == 1)
                                {
                                    intControlaExist = 1;
                                }
                            }
                        }
                    }
                }
                strRetorno.AppendFormat("{0}/{1}'", DR["Armazem"].ToString(), intControlaExist.ToString());
            }
            DR.Close();
            DR.Dispose();
            return strRetorno.ToString();
        }

        /// <summary>
        /// Decides stock control for one product in one warehouse. An unknown product or an empty
        /// ParamGeral gives false. Lot control, then the warehouse override, then the product's own
        /// flag are checked in that order, before the general settings.
        /// </summary>
        public bool CtrlExistenciaProduto(SqlConnection conn, string strProduto, string strArmazem)
        {
            bool v_ret = false;

            DataTable dtP = new DataTable();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "select codigo,ctrlexistencia,servico,portes,Lote from produtos With (NoLock) where codigo=@codigo";
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataAdapter dap = new SqlDataAdapter(cmd);
            dap.Fill(dtP);
            if (dtP.Rows.Count > 0)
            {
                // The flags here are compared as text with "1", unlike the integer checks in
                // ListaCtrlExistenciaProduto.
                if (dtP.Rows[0]["Lote"].ToString().Equals("1"))
                {
                    return true;
                }
                else if (MainMod.drint(ResultaCampo("Armazens", "IgnoraCtrlExistencia", "Codigo", strArmazem, "", conn)) == 1)
                {
                    return false;
                }
                else
                {
                    DataTable dtParam = new DataTable();
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
                    dap = new SqlDataAdapter(cmd);
                    dap.Fill(dtParam);
                    if (dtParam.Rows.Count > 0)
                    {
                        if (dtP.Rows[0]["ctrlexistencia"].ToString().Equals("1"))
                        {
                            return true;
                        }
                        else if (dtParam.Rows[0]["ControlaQuant"].ToString().Equals("1"))
                        {// se for parametrizado para controlar quant, vai mostrar produtos com controlo existencia=1 ou produtos diversos ou servicos ou portes "controlados"
                            v_ret = true;
                            //ver se não é diverso e se o diverso não esta controlado, se esta controlado ve tb os outros campos
                            if ((dtParam.Rows[0]["proddiversos"].ToString().Equals(strProduto))
                                || (dtParam.Rows[0]["proddiversos2"].ToString().Equals(strProduto)))
                            {
                                if (MainMod.drint(dtParam.Rows[0]["controlaQuant_Diversos"]) == 1)
                                {
                                    v_ret = true;
                                }
                                else
                                {
                                    v_ret = false;
                                }
                            }

                            if (dtP.Rows[0]["Servico"].ToString().Equals("1"))
                            {//servicos
                                if (MainMod.drint(dtParam.Rows[0]["controlaQuant_Servicos"]) == 1)
                                {
                                    v_ret = true;
                                }
                                else
                                {
                                    v_ret = false;
                                }
                            }
                            if (dtP.Rows[0]["Portes"].ToString().Equals("1"))
                            {//portes
                                if (MainMod.drint(dtParam.Rows[0]["controlaQuant_Portes"]) == 1)
                                {
                                    v_ret = true;
                                }
                                else
                                {
                                    v_ret = false;
                                }
                            }
                        }
                    }
                }
            }
            // Reaching this point without ControlaQuant set to "1" leaves the result false.
            return v_ret;
        }

        /// <summary>
        /// Makes the same decision as CtrlExistenciaProduto, in the same order, from values the
        /// caller has already read, and without touching the database. The warehouse flag is the a_
        /// argument, the general settings are the pg_ arguments, and the product fields are the p_
        /// arguments.
        /// </summary>
        public bool CtrlExistenciaProduto_semsql(string strProduto
            , object a_IgnoraCtrlExistencia
            , object pg_proddiversos
            , object pg_proddiversos2
            , object pg_ControlaQuant
            , object pg_controlaQuant_Diversos
            , object pg_controlaQuant_Servicos
            , object pg_controlaQuant_Portes
            , object p_ctrlexistencia
            , object p_servico
            , object p_portes
            , object p_Lote)
        {
            bool v_ret = false;
            // p_Lote, p_ctrlexistencia, pg_ControlaQuant and the other objects used below are read
            // with ToString, so a null one throws. A DBNull reads as an empty string and so counts
            // as off.
            if (p_Lote.ToString().Equals("1"))
            {
                  return true;
            }
            else if (MainMod.drint(a_IgnoraCtrlExistencia) == 1)
            {
                return false;
            }
            else if (p_ctrlexistencia.ToString().Equals("1"))
            {
                return true;
            }
            else if (pg_ControlaQuant.ToString().Equals("1"))
            {// se for parametrizado para controlar quant, vai mostrar produtos com controlo existencia=1 ou produtos diversos ou servicos ou portes "controlados"
                v_ret = true;
                //ver se não é diverso e se o diverso não esta controlado, se esta controlado ve tb os outros campos
                if ((pg_proddiversos.ToString().Equals(strProduto))
                    || (pg_proddiversos2.ToString().Equals(strProduto)))
                {
                    if (MainMod.drint(pg_controlaQuant_Diversos) == 1)
                    {
                        v_ret = true;
                    }
                    else
                    {
                        v_ret = false;
                    }
                }

                if (p_servico.ToString().Equals("1"))
                {//servicos
                    if (MainMod.drint(pg_controlaQuant_Servicos) == 1)
                    {
                        v_ret = true;
                    }
                    else
                    {
                        v_ret = false;
                    }
                }
                if (p_portes.ToString().Equals("1"))
                {//portes
                    if (MainMod.drint(pg_controlaQuant_Portes) == 1)
                    {
                        v_ret = true;
                    }
                    else
                    {
                        v_ret = false;
                    }
                }
            }
            return v_ret;
        }
    }
}
