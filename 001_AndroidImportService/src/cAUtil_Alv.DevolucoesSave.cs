/*
 * Records one supplier return line sent from a handheld device and answers with a refreshed local
 * database. It opens a SQL Server connection, creates a fresh SQLite file, and runs checks that
 * can reject the line: the serial number must not already be in open processes, there must be
 * enough stock for the house client, valuation dates must allow the posting, and prior-year
 * movements must be closed. It then adjusts margin values, picks a return number, and inside one
 * transaction writes any MVO movements, the stock lines and finally the MovTrocas row. After the
 * commit it may poll the MVO service and write its replies locally, copies every open MovTrocas
 * row into SQLite, and returns that file as Base64. Failures come back as strings that start with
 * "exp_" or "ex1_".
 */
#region

using System;
using System.Data;
using System.IO;
using System.Text;
using System.Data.SQLite;
using System.Data.SqlClient;

#endregion

namespace AndroidImportService
{
    internal partial class cAUtil_Alv
    {
        /// <summary>
        /// Returns either the Base64 text of the SQLite file or an error string starting with
        /// "exp_" or "ex1_". The ref calls to MC_Guarda and LancLinhasMovPro can change the value
        /// parameters, but only the local copies change, and later steps read those copies.
        /// </summary>
        public string AUtil_OL_DevolucoesFornecedores_Save(string sqlServer, string dbName, string uid, string pwd, string cliente, string fornecedor, string produto, string armazem, string localizacao, string lote, string data_validade, string data_fabrico, decimal quantidade, int LancaComoProCasa, decimal curDescP1_Vendas, decimal curDescP2_Vendas, decimal curDescP3_Vendas, decimal curPrecoVenda, decimal curPVP, decimal curPrecoCompra, decimal curDescC1, decimal curDescC2, decimal curDescC3, string ivacompras, string obslinha, string numDEVCliente, decimal curFMC_Arm_Valor, decimal curFMC_Arm_Perc, decimal curFMC_Farm_Valor, decimal curFMC_Farm_Perc, decimal curFMC_Farm_Fee, decimal curFMC_Farm_INF, decimal curFMC_Port1041, decimal curFMC_ValorMargem, decimal curFMC_PrecoBase, string strFMC_Escalao, decimal curFMC_PVP, decimal curFMC_PVPMax, decimal curFMC_PVA, decimal curCMC_Arm_Valor, decimal curCMC_Arm_Perc, decimal curCMC_Farm_Valor, decimal curCMC_Farm_Perc, decimal curCMC_Farm_Fee, decimal curCMC_Farm_INF, decimal curCMC_Port1041, decimal curCMC_ValorMargem, decimal curCMC_PrecoBase, string strCMC_Escalao, decimal curCMC_PVP, decimal curCMC_PVPMax, decimal curCMC_PVA, string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional, string codbarras_udi, string utilizador, string vendedor_pda, decimal PrecoVendaCaixa, int MC_Hist_For, int MC_Hist_Cli)
        {
            // True only while the transaction on the main connection is open. It is set right
            // after BeginTransaction and cleared right after Commit, so each error path rolls back
            // only a transaction that is still pending.
            bool FEC = false;

            // These sales figures are reset and computed only on the path that posts the
            // client-side stock exit. After that call they are overwritten by its out arguments.
            decimal curValorIliq = 0;
            decimal curDescT = 0;
            decimal curDesc1 = 0;
            decimal curDesc2 = 0;
            decimal curDesc3 = 0;
            decimal curValorIVA = 0;

            // Server date string. Its first four characters become the commercial year used for
            // numbering, year checks and every stock line.
            string strTodayServer = "";
            string strAnoComercial = "";
            string strNumero = "";

            // A lot with no barcode validity date borrows the validity date passed in, so the MVO
            // movements below still get a date. A barcode date that was supplied is kept as it is.
            // Without a lot, nothing changes.
            if (lote.Trim().Length > 0 && codbarras_datavalidade.Trim().Length == 0 && data_validade.Trim().Length > 0)
            {
                codbarras_datavalidade = data_validade;
            }

            // The same four credentials build all SQL Server connections in this method. If this
            // first open fails, the error is returned before any local file exists.
            SqlConnection csqlsqlserver = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                csqlsqlserver.Open();
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            // The loop repeats only when the SQLite creation answers "exp_exists", in any letter
            // case. It repeats at once, with no pause, for as long as that answer comes back.
            // Every other path through the body returns, so the loop never finishes normally.
            while (true)
            {
                string LocalBDSQLite = "";
                string LocalBDSQLite_NomeSemExtensao = "";

                // The return value is the connection string for the new SQLite file, or an error
                // string. The ref argument gets the file path that is read back as the answer and
                // deleted at the end.
                LocalBDSQLite = new cAUtil().CriaDBAutil_OL_Tables(csqlsqlserver, "devolucoesfornecedores_2", dbName, uid, ref LocalBDSQLite_NomeSemExtensao);
                if (LocalBDSQLite.StartsWith("exp_"))
                {
                    if (LocalBDSQLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    // Any other creation error closes the main connection and is passed back
                    // unchanged, so its own "exp_" prefix is kept.
                    csqlsqlserver.Close();
                    csqlsqlserver.Dispose();
                    return LocalBDSQLite;
                }
                // abrir a base de dados SqlServer e SQLite
                SqlCommand ccmdsqlserver = new SqlCommand();
                ccmdsqlserver.Connection = csqlsqlserver;
                SqlCommand ccmdsqlserver1 = new SqlCommand();
                ccmdsqlserver1.Connection = csqlsqlserver;
                SqlCommand ccmdsqlserver2 = new SqlCommand();
                ccmdsqlserver2.Connection = csqlsqlserver;

                // The SQLite file receives the MVO replies and the copied MovTrocas rows. It is
                // then closed, read and deleted within this call.
                SQLiteConnection csql = new SQLiteConnection(LocalBDSQLite);
                try
                {
                    csql.Open();
                }
                catch (Exception er)
                {
                    return string.Format("exp_{0}", er.Message);
                }
                SQLiteCommand ccmdsql = new SQLiteCommand();
                ccmdsql.Connection = csql;
                try
                {
                    // Turning off the journal and synchronous writes speeds up the bulk copy. This
                    // file is only built, read once and deleted here.
                    ccmdsql.CommandText = "PRAGMA journal_mode = OFF";
                    ccmdsql.ExecuteNonQuery();
                    ccmdsql.CommandText = "PRAGMA synchronous = 0";
                    ccmdsql.ExecuteNonQuery();
                }
                catch (Exception er)
                {
                    // The SQLite setup failed, so every object created so far is released before
                    // the error is returned.
                    ccmdsqlserver2.Dispose();
                    ccmdsql.Dispose();
                    csql.Close();
                    csql.Dispose();
                    ccmdsqlserver.Dispose();
                    csqlsqlserver.Close();
                    csqlsqlserver.Dispose();
                    return string.Format("exp_{0}", er.Message);
                }

                // Conexao auxiliar ao SqlServer
                SqlConnection csqlsqlserver_aux = new SqlConnection();
                csqlsqlserver_aux.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                csqlsqlserver_aux.Open();

                // Conexao auxiliar ao SqlServer
                SqlConnection csqlsqlserver_auxDoc = new SqlConnection();
                csqlsqlserver_auxDoc.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                csqlsqlserver_auxDoc.Open();

                // Loads the full product row. Later code reads Rows[0] many times without checking
                // the row count, so the product code has to exist.
                DataTable tabelaTemporariaSQLiteMovimentos_PedExt_Linha = new DataTable();
                SqlDataAdapter adaptercmdsqlMovimentos_PedExt_Linha = new SqlDataAdapter(ccmdsqlserver);
                // This @codigo parameter stays on the command until the next Parameters.Clear.
                // That clear happens before the lot query, before the serial query, or just before
                // the insert parameters are built.
                ccmdsqlserver.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
                ccmdsqlserver.CommandText = "Select * from produtos with (nolock) Where Codigo=@codigo ";
                ccmdsqlserver.Connection = csqlsqlserver;
                adaptercmdsqlMovimentos_PedExt_Linha.Fill(tabelaTemporariaSQLiteMovimentos_PedExt_Linha);
                // Only the adapter is disposed. The command it wrapped keeps its connection and is
                // used again below.
                adaptercmdsqlMovimentos_PedExt_Linha.Dispose();

                // AjudaMov is filled before each stock-line call and passed by ref. verifica is
                // set up with the credentials and user, and later code reads its fields such as
                // gstrCliCasaTrocas, gstrTipoSTKDevCli, gstrTipoSTKDevFor and
                // gstrRecolhaAfectaSTK.
                FenraTroGest.TAjudaMovPro AjudaMov = new FenraTroGest.TAjudaMovPro();
                FenraTroGest verifica = new FenraTroGest();
                verifica.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                strTodayServer = verifica.GetServerData(csqlsqlserver_aux, false);
                // Substring(0, 4) assumes the server date starts with a four-digit year. A shorter
                // string would throw here, before any data is written.
                strAnoComercial = strTodayServer.Substring(0, 4);

                // One reader variable is shared by three queries. Each reader is closed before the
                // connection runs another command.
                SqlDataReader dr = null;

                // When a lot is given and TabLotes already has it for this product, the stored
                // validity and manufacture dates replace the ones passed in. A lot that is not in
                // TabLotes keeps the passed dates, and those are used if the lot is inserted after
                // the main insert.
                if (lote.Trim().Length > 0)
                {
                    ccmdsqlserver.Parameters.Clear();
                    ccmdsqlserver.CommandText = "Select DataValidade, DataFabrico from TabLotes Where Codigo=@codigo and produto=@produto";
                    ccmdsqlserver.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = lote;
                    ccmdsqlserver.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                    dr = ccmdsqlserver.ExecuteReader();
                    if (dr.Read())
                    {
                        data_validade = dr["DataValidade"].ToString();
                        data_fabrico = dr["DataFabrico"].ToString();
                    }
                    dr.Close();
                }

                //verificar se o numero de serie já existe!
                if (codbarras_numserie.Trim().Length > 0)
                {
                    // Counts open MovTrocas rows (Fechado 'N') of this product whose linked MVO
                    // movement has the same serial number. It skips movement groups whose
                    // identifier starts with 'V'. Any count above zero rejects the line.
                    ccmdsqlserver.Parameters.Clear();
                    ccmdsqlserver.CommandText = "Select isnull(count(*),0) as conta from MovTrocas with(nolock) Inner Join MVO_Movimentos with(nolock) on MVO_Movimentos.identificaGrupo=MovTrocas.IdentificaMP Where MovTrocas.Codigo=@produto and  MovTrocas.Fechado='N' and MVO_Movimentos.NumeroSerie =@nser and substring(MVO_Movimentos.identificaGrupo,1,1)<>'V' ";
                    ccmdsqlserver.Parameters.Add("@nser", SqlDbType.VarChar).Value = codbarras_numserie;
                    ccmdsqlserver.Parameters.Add("@produto", SqlDbType.VarChar).Value = produto;
                    int nexiste = MainMod.drint(ccmdsqlserver.ExecuteScalar());
                    if (nexiste > 0)
                    {
                        ccmdsqlserver2.Dispose();
                        ccmdsql.Dispose();
                        csql.Close();
                        csql.Dispose();
                        ccmdsqlserver.Dispose();
                        csqlsqlserver.Close();
                        csqlsqlserver.Dispose();
                        csqlsqlserver_auxDoc.Close();
                        csqlsqlserver_auxDoc.Dispose();
                        csqlsqlserver_aux.Close();
                        csqlsqlserver_aux.Dispose();
                        // A duplicate serial is reported with the "ex1_" prefix, which is
                        // different from the "exp_" prefix used for most other failures.
                        return string.Format("ex1_Este número de série já existe nos processos em aberto!");
                    }
                }

                // Verificar existencias
                if (MainMod.drint(verifica.ResultaCampo("Produtos", "CtrlExistencia", "Codigo", produto, "", csqlsqlserver_aux)) == 1)
                {
                    if (cliente.ToUpper().Equals(verifica.gstrCliCasaTrocas))
                    {
                        decimal curSaldo = 0;
                        // The balance covers warehouse, location and lot together. For example, a
                        // balance of 3 against a quantity of 5 rejects the line, while a balance
                        // of 5 against 5 lets it through.
                        curSaldo = verifica.SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, "", "", "", "", "", "", "", "", "", "", false, csqlsqlserver_aux);
                        if (curSaldo < quantidade)
                        {
                            ccmdsqlserver2.Dispose();
                            ccmdsql.Dispose();
                            csql.Close();
                            csql.Dispose();
                            ccmdsqlserver.Dispose();
                            csqlsqlserver.Close();
                            csqlsqlserver.Dispose();
                            csqlsqlserver_auxDoc.Close();
                            csqlsqlserver_auxDoc.Dispose();
                            csqlsqlserver_aux.Close();
                            csqlsqlserver_aux.Dispose();
                            return string.Format("ex1_Produto sem existência!");
                        }
                    }
                }

                // Verificar se as datas de lançamento da venda são válidas com as datas do fecho de valorizaçao de stocks
                string sr = verifica.VerDatas(strTodayServer, armazem, csqlsqlserver_aux);
                if (sr.Trim().Length > 0)
                {
                    ccmdsqlserver2.Dispose();
                    ccmdsql.Dispose();
                    csql.Close();
                    csql.Dispose();
                    ccmdsqlserver.Dispose();
                    csqlsqlserver.Close();
                    csqlsqlserver.Dispose();
                    csqlsqlserver_auxDoc.Close();
                    csqlsqlserver_auxDoc.Dispose();
                    csqlsqlserver_aux.Close();
                    csqlsqlserver_aux.Dispose();
                    return string.Format("exp_{0}", sr);
                }

                // This eight-slot array holds the supplier code in its last slot and is passed
                // unchanged to every stock-line call below.
                string[] arrayParamentros2 = new string[] { "", "", "", "", "", "", "", fornecedor };

                // When ConfigTrocas.RecolhaAfectaSTK is "S", VerData_MovTrocas must return true
                // for this supplier and year. Otherwise the line is refused until the previous
                // year's postings are closed.
                if (verifica.ResultaCampo("ConfigTrocas", "RecolhaAfectaSTK", "", "", "", csqlsqlserver_aux).ToString().Equals("S"))
                {
                    if (!verifica.VerData_MovTrocas(fornecedor, strAnoComercial, csqlsqlserver_aux))
                    {
                        ccmdsqlserver2.Dispose();
                        ccmdsql.Dispose();
                        csql.Close();
                        csql.Dispose();
                        ccmdsqlserver.Dispose();
                        csqlsqlserver.Close();
                        csqlsqlserver.Dispose();
                        csqlsqlserver_auxDoc.Close();
                        csqlsqlserver_auxDoc.Dispose();
                        csqlsqlserver_aux.Close();
                        csqlsqlserver_aux.Dispose();
                        return string.Format("exp_Não pode efectuar este lançamento porque já foram registados movimentos no Ano Anterior.\r\nDeve primeiro encerrar os lançamentos do ano anterior.");
                    }
                }

                // Margin handling runs only when ConfigTrocas.AplicaMC is 1. The query matches
                // only products with Medic '1', so for any other product Read returns false and
                // the prices stay as they are.
                if (MainMod.drint(verifica.ResultaCampo("ConfigTrocas", "AplicaMC", "", "", "", csqlsqlserver_aux)) == 1)
                {
                    ccmdsqlserver2.Parameters.Clear();
                    ccmdsqlserver2.CommandText = "Select Medic_Guarda_MC,Medic_Guarda_MCF,Medic_AplicaMC,Medic_AplicaMCF from Produtos With (NoLock) where Codigo=@codigo and Medic='1'";
                    ccmdsqlserver2.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
                    dr = ccmdsqlserver2.ExecuteReader();
                    if (dr.Read())
                    {
                        // The supplier margin is added to the purchase price before anything else
                        // uses it. For example, 10 plus 0.5 becomes 10.5, and that value feeds
                        // @Preco and every purchase discount and VAT figure.
                        if (MainMod.drint(dr["Medic_AplicaMCF"]) == 1)
                        {
                            curPrecoCompra += curFMC_ValorMargem;
                        }
                        // MC_Guarda runs for the supplier only when the product keeps supplier
                        // margins and MC_Hist_For is not 1. It receives the already increased
                        // purchase price and may rewrite the local curFMC_* values that later fill
                        // the FMC columns.
                        if (MainMod.drint(dr["Medic_Guarda_MCF"]) == 1)
                        {
                            if (!(MC_Hist_For == 1))
                            {
                                verifica.MC_Guarda("F", fornecedor, produto, curPrecoCompra, ref curFMC_Arm_Valor, ref curFMC_Arm_Perc, ref curFMC_Farm_Valor, ref curFMC_Farm_Perc, ref curFMC_Farm_Fee, ref curFMC_Farm_INF, ref curFMC_Port1041, ref curFMC_ValorMargem,
                                                   ref curFMC_PrecoBase, ref strFMC_Escalao, ref curFMC_PVP, csqlsqlserver_aux);
                            }
                        }

                        // Client margins apply only to an outside client. Both sides are trimmed
                        // and upper-cased, so a house client code that differs only in case or
                        // spaces still counts as the house client.
                        if (!cliente.Trim().ToUpper().Equals(verifica.gstrCliCasaTrocas.Trim().ToUpper()))
                        {
                            if (MainMod.drint(dr["Medic_AplicaMC"]) == 1)
                            {
                                // The client margin is added to the PVP, and that increased PVP is
                                // what MC_Guarda receives just below.
                                curPVP += curCMC_ValorMargem;
                            }
                            if (MainMod.drint(dr["Medic_Guarda_MC"]) == 1)
                            {
                                if (!(MC_Hist_Cli == 1))
                                {
                                    // Stores client margins only when the product keeps them and
                                    // MC_Hist_Cli is not 1. The ref arguments may update the local
                                    // curCMC_* values used for the CMC columns and the client
                                    // stock line.
                                    verifica.MC_Guarda("C", cliente, produto, curPVP, ref curCMC_Arm_Valor,
                                            ref curCMC_Arm_Perc, ref curCMC_Farm_Valor, ref curCMC_Farm_Perc,
                                            ref curCMC_Farm_Fee, ref curCMC_Farm_INF, ref curCMC_Port1041,
                                            ref curCMC_ValorMargem, ref curCMC_PrecoBase, ref strCMC_Escalao,
                                            ref curCMC_PVP, csqlsqlserver_aux);
                                }
                            }
                        }
                    }
                    dr.Close();
                }

                //
                // Controlo de Stocks
                //
                bool flgCtrlStk_Envio = false;
                // flgCtrlStk_Recolha marks an MVO movement for the supplier entry, and
                // flgCtrlStk_Envio one for the client shipment. The two code strings hold the MVO
                // movement type for each side.
                bool flgCtrlStk_Recolha = false;
                string strCtrlStk_Movimento_S = "";
                string strCtrlStk_Movimento_E = "";

                // All MVO control is skipped unless verifica.gblnAplicaControloMVO is set. In that
                // case both flags stay false and no MVO steps run later.
                if (verifica.gblnAplicaControloMVO)
                {
                    // The client side is considered only for an outside client when
                    // LancaComoProCasa is 1. The same condition later sets @CLI_AfectaStk to "S-".
                    if (!cliente.Trim().ToUpper().Equals(verifica.gstrCliCasaTrocas.Trim().ToUpper()) &&
                         LancaComoProCasa == 1)
                    {
                        // The client's ControloMVOAcao code is turned into that type's return code
                        // through MVO_TipoMov.CodigoDevolucao. An empty lookup at either step
                        // leaves the string empty.
                        strCtrlStk_Movimento_S = verifica.ResultaCampo("Clientes", "ControloMVOAcao",
                            "Codigo", cliente, "", csqlsqlserver_aux).ToString();
                        if (strCtrlStk_Movimento_S.Trim().Length > 0)
                        {
                            strCtrlStk_Movimento_S = verifica.ResultaCampo("MVO_TipoMov", "CodigoDevolucao",
                                "Codigo", strCtrlStk_Movimento_S, "",
                                csqlsqlserver_aux).ToString();
                        }
                        // Asks whether this product needs MVO control, based on its group, family,
                        // subfamily and controloMVO value, for this client and the "S-" direction.
                        if (verifica.MVO_ProdutoComControlo(csqlsqlserver, null, produto,
                                                            tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0][
                                                                "grupo"].ToString(),
                                                            tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0][
                                                                "familia"].ToString(),
                                                            tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0][
                                                                "subfamilia"].ToString(),
                                                            MainMod.drint(
                                                                tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0][
                                                                    "controloMVO"]), "", cliente, "S-"))
                        {
                            flgCtrlStk_Envio = true;
                        }
                        // An empty movement code falls back to "G110". Later, "G110" together with
                        // PreVerificacao 1 cancels the client-side MVO movement.
                        if (strCtrlStk_Movimento_S.Trim().Length == 0)
                        {
                            strCtrlStk_Movimento_S = "G110";
                        }
                    }
                    // The supplier side is checked with the supplier and "E-". When it applies,
                    // its movement code is always "G110".
                    if (verifica.ResultaCampo("ConfigTrocas", "RecolhaAfectaSTK", "", "", "", csqlsqlserver_aux).ToString().Equals("S"))
                    {
                        if (verifica.MVO_ProdutoComControlo(csqlsqlserver, null, produto, tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["grupo"].ToString(), tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["familia"].ToString(), tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["subfamilia"].ToString(), MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["controloMVO"]), fornecedor, "", "E-"))
                        {
                            flgCtrlStk_Recolha = true;
                            strCtrlStk_Movimento_E = "G110";
                        }
                    }
                    // So é permitido movimento com lote e numero de serie se a recolha afectar follow com numero de serie.
                    // Caso contrario é efectuado um movimento normal!
                    if (flgCtrlStk_Envio || flgCtrlStk_Recolha)
                    {
                        // MVO movements need both a serial number and a lot. For example, a serial
                        // with no lot clears both flags, and the line is then posted with no MVO
                        // movement.
                        if (codbarras_numserie.Trim().Length == 0 || lote.Trim().Length == 0)
                        {
                            flgCtrlStk_Envio = false;
                            flgCtrlStk_Recolha = false;
                        }
                    }
                }

                // Two identifiers: one for the client-side stock line and one for the
                // supplier-side stock line. Each is shared by its MVO movement, its MovProduto row
                // and the MVO send and close calls after the commit, which ties those records
                // together.
                string strIdMovPro_Fornecedor = Guid.NewGuid().ToString();
                string strIdMovPro = Guid.NewGuid().ToString();
                int TipoAcaoMVO = 0;
                // A PreVerificacao value of 1 disables the client-side "G110" movement just before
                // posting.
                TipoAcaoMVO = MainMod.drint(MainMod.GetFieldValue(csqlsqlserver, "Select PreVerificacao from MVO_Config "));

                //Inserir na tabela de Trocas
                string strNumeroTocasCliente = "";
                string strNumeroTocasFornecedor = "";
                bool dbAtualizaContadorTrocas = false;
                ccmdsqlserver2.Parameters.Clear();
                // Reuses the return number of this supplier's highest-numbered Processo 1 row that
                // has a number. There is no filter on Fechado. When that row's Cli_Numero is not
                // empty it takes priority over Numero.
                ccmdsqlserver2.CommandText = "Select Numero,Cli_Numero from MovTrocas where Fornece=@fornece and Processo=1 and (Numero<>'' or Cli_Numero<>'') order by Numero Desc ";
                ccmdsqlserver2.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = fornecedor;
                dr = ccmdsqlserver2.ExecuteReader();
                if (dr.Read())
                {
                    if (!dr["Numero"].ToString().Trim().Equals(""))
                    {
                        strNumeroTocasFornecedor = dr["Numero"].ToString();
                    }

                    // se existir numeo de identificação no cliente, aplica este que foi enviado pelo cliente PDA.
                    if (!dr["Cli_Numero"].ToString().Trim().Equals(""))
                    {
                        strNumeroTocasFornecedor = dr["Cli_Numero"].ToString();
                    }
                }
                else
                {
                    // With no earlier number for this supplier, the next value comes from
                    // ConfigTrocas.UltDev. For example, "41" gives 42, and MainMod.Zerar is then
                    // called with length 8 and fill "0".
                    strNumeroTocasFornecedor = verifica.ResultaCampo("configTrocas", "UltDev", "", "", "", csqlsqlserver_aux).ToString();
                    strNumeroTocasFornecedor = MainMod.Zerar((MainMod.drlong(strNumeroTocasFornecedor) + 1).ToString(), 8, "0");
                    dbAtualizaContadorTrocas = true;
                }
                dr.Close();
                // The counter update runs before the transaction starts, so a rollback later in
                // this call does not undo it.
                if (dbAtualizaContadorTrocas)
                {
                    ccmdsqlserver2.CommandText = "Update ConfigTrocas set UltDev=@ultdev";
                    ccmdsqlserver2.Parameters.Add("@ultdev", SqlDbType.VarChar, 8).Value = strNumeroTocasFornecedor;
                    ccmdsqlserver2.ExecuteScalar();
                }
                // The client and supplier sides share one return number. The supplier path below
                // assigns it again from the client number.
                strNumeroTocasCliente = strNumeroTocasFornecedor;
                ccmdsqlserver.Parameters.Clear();

                // From here on, every command on the main connection must carry trm. That is why
                // ccmdsqlserver, ccmdsqlserver1, the counter command and the MVO calls all receive
                // it.
                SqlTransaction trm = csqlsqlserver.BeginTransaction();

                FEC = true;

                ccmdsqlserver.Transaction = trm;
                ccmdsqlserver1.Transaction = trm;

                // The column list and the VALUES list must stay in the same order, one entry for
                // each column.
                StringBuilder strInsert = new StringBuilder();
                strInsert.Append(" INSERT INTO movtrocas (");
                strInsert.Append(" Codigo, Descricao, Tipo, Numero, Ano, Data, Preco, QuantNormal, IvaTabela, IvaTaxa, ValorIva, ");
                strInsert.Append(" DescontoPer1, DescontoPer2, DescontoPer3, DescontoPerGeral, ValDescontoGeral, ValDesconto1, ValDesconto2, ValDesconto3, TotalDesconto,");
                strInsert.Append(" PMCusto, UPCompra, UPCusto, Terceiro, CliFor, Unidade, Armazem, AfectaSTK, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, ");
                strInsert.Append(" ObsLinha, Chave, Fechado, Localizacao, Utilizador, DataSys, Lote, DataValidade, DataFabrico, Processo, ChaveLiga, TipoDoc, NumDoc, DataDoc, TotalIliq,");
                strInsert.Append(" TotalDesc, TotalIva, TotalDoc, TabIvaDoc, NumDocFor, DataDocFor, ObsGerais, TipoCli, NumCli, AnoCli, NumDocCliente_DEV, ChaveLiga_ID, DescP1_Vendas, ");
                strInsert.Append(" DescP2_Vendas, DescP3_Vendas, QuantidadeAceite, PrecoVenda, LocalCarga, LocalDescarga, PrecoVendaCaixa, Imprimir, CLI_AfectaStk, CLI_Tipo, CLI_Numero, ");
                strInsert.Append(" CLI_Data, DevNaoAceite, DevNaoAceiteMotivo, TrataCli_TipoTrata, TrataCli_Processado, TrataCli_Tipo, TrataCli_Numero, TrataCli_Data, TrataCli_Produto, ");
                strInsert.Append(" TrataCli_Armazem, TrataCli_Localizacao, TrataCli_Lote, TrataCli_TabIva, TrataCli_Quant, TrataCli_Preco, TrataCli_Desc1, TrataCli_Desc2, TrataCli_Desc3, ");
                strInsert.Append(" TrataCli_ObsLinha, Cliente, FMC_Arm_Perc, FMC_Arm_Valor, FMC_Farm_Perc, FMC_Farm_Valor, FMC_Farm_Fee, FMC_Farm_INF, FMC_PrecoBase, FMC_ValorMargem, ");
                strInsert.Append(" FMC_Escalao, FMC_PVP, FMC_Port1041, FMC_PVPMax, FMC_PVA, FMC_IvaTaxaCompra, CMC_Arm_Perc, CMC_Arm_Valor, CMC_Farm_Perc, CMC_Farm_Valor, CMC_Farm_Fee, ");
                strInsert.Append(" CMC_Farm_INF, CMC_PrecoBase, CMC_ValorMargem, CMC_Escalao, CMC_PVP, CMC_Port1041, CMC_PVPMax, CMC_PVA, CMC_IvaTaxaCompra, TrataCli_CMC_Arm_Perc, ");
                strInsert.Append(" TrataCli_CMC_Arm_Valor, TrataCli_CMC_Farm_Perc, TrataCli_CMC_Farm_Valor, TrataCli_CMC_Farm_Fee, TrataCli_CMC_Farm_INF, TrataCli_CMC_PrecoBase, ");
                strInsert.Append(" TrataCli_CMC_ValorMargem, TrataCli_CMC_Escalao, TrataCli_CMC_PVP, TrataCli_CMC_Port1041, TrataCli_CMC_PVPMax, TrataCli_CMC_PVA, TrataCli_CMC_IvaTaxaCompra, ");
                strInsert.Append(" GuiaTipo, GuiaNumero, GuiaData, VersaoApp, IdentificaMP, IdentificaMP_Cli )");
                strInsert.Append(" VALUES (");
                strInsert.Append(" @Codigo, @Descricao, @Tipo, @Numero, @Ano, @Data, @Preco, @QuantNormal, @IvaTabela, @IvaTaxa, @ValorIva, ");
                strInsert.Append(" @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoPerGeral, @ValDescontoGeral, @ValDesconto1, @ValDesconto2, @ValDesconto3, @TotalDesconto,");
                strInsert.Append(" @PMCusto, @UPCompra, @UPCusto, @Terceiro, @CliFor, @Unidade, @Armazem, @AfectaSTK, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece,");
                strInsert.Append(" @ObsLinha, @Chave, @Fechado, @Localizacao, @Utilizador, @DataSys, @Lote, @DataValidade, @DataFabrico, @Processo, @ChaveLiga, @TipoDoc, @NumDoc, @DataDoc, @TotalIliq,");
                strInsert.Append(" @TotalDesc, @TotalIva, @TotalDoc, @TabIvaDoc, @NumDocFor, @DataDocFor, @ObsGerais, @TipoCli, @NumCli, @AnoCli, @NumDocCliente_DEV, @ChaveLiga_ID, @DescP1_Vendas, ");
                strInsert.Append(" @DescP2_Vendas, @DescP3_Vendas, @QuantidadeAceite, @PrecoVenda, @LocalCarga, @LocalDescarga, @PrecoVendaCaixa, @Imprimir, @CLI_AfectaStk, @CLI_Tipo, @CLI_Numero, ");
                strInsert.Append(" @CLI_Data, @DevNaoAceite, @DevNaoAceiteMotivo, @TrataCli_TipoTrata, @TrataCli_Processado, @TrataCli_Tipo, @TrataCli_Numero, @TrataCli_Data, @TrataCli_Produto, ");             
                strInsert.Append(" @TrataCli_Armazem, @TrataCli_Localizacao, @TrataCli_Lote, @TrataCli_TabIva, @TrataCli_Quant, @TrataCli_Preco, @TrataCli_Desc1, @TrataCli_Desc2, @TrataCli_Desc3,");
                strInsert.Append(" @TrataCli_ObsLinha, @Cliente, @FMC_Arm_Perc, @FMC_Arm_Valor, @FMC_Farm_Perc, @FMC_Farm_Valor, @FMC_Farm_Fee, @FMC_Farm_INF, @FMC_PrecoBase, @FMC_ValorMargem, ");
                strInsert.Append(" @FMC_Escalao, @FMC_PVP, @FMC_Port1041, @FMC_PVPMax, @FMC_PVA, @FMC_IvaTaxaCompra, @CMC_Arm_Perc, @CMC_Arm_Valor, @CMC_Farm_Perc, @CMC_Farm_Valor, @CMC_Farm_Fee, ");
                strInsert.Append(" @CMC_Farm_INF, @CMC_PrecoBase, @CMC_ValorMargem, @CMC_Escalao, @CMC_PVP, @CMC_Port1041, @CMC_PVPMax, @CMC_PVA, @CMC_IvaTaxaCompra, @TrataCli_CMC_Arm_Perc, ");
                strInsert.Append(" @TrataCli_CMC_Arm_Valor, @TrataCli_CMC_Farm_Perc, @TrataCli_CMC_Farm_Valor, @TrataCli_CMC_Farm_Fee, @TrataCli_CMC_Farm_INF, @TrataCli_CMC_PrecoBase,");
                strInsert.Append(" @TrataCli_CMC_ValorMargem, @TrataCli_CMC_Escalao, @TrataCli_CMC_PVP, @TrataCli_CMC_Port1041, @TrataCli_CMC_PVPMax, @TrataCli_CMC_PVA, @TrataCli_CMC_IvaTaxaCompra,");
                strInsert.Append(" @GuiaTipo, @GuiaNumero, @GuiaData, @VersaoApp, @IdentificaMP, @IdentificaMP_Cli)");
                strInsert.AppendLine(" ");
                // The appended Select @@identity lets the ExecuteScalar near the end return the
                // new row's identity as lastID, which is then passed to the duplicate check.
                strInsert.AppendLine("Select @@identity ");

                // The parameters are added in blocks, but the insert runs only near the end. By
                // then the stock-line branches may have overwritten @Tipo, @Numero, @Ano, @Data,
                // @IdentificaMP, @IdentificaMP_Cli and the CLI fields.
                ccmdsqlserver.CommandText = strInsert.ToString();

                // The links to the MovProduto rows start empty. They are filled only when the
                // matching stock line is posted.
                ccmdsqlserver.Parameters.Add("@IdentificaMP", SqlDbType.VarChar, 50).Value = "";
                ccmdsqlserver.Parameters.Add("@IdentificaMP_Cli", SqlDbType.VarChar, 50).Value = "";
                ccmdsqlserver.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = produto;
                ccmdsqlserver.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Descricao"];
                // Type, number, year and date stay empty unless a supplier-side stock line is
                // posted.
                ccmdsqlserver.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = "";
                ccmdsqlserver.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@Preco", SqlDbType.Money).Value = curPrecoCompra;
                ccmdsqlserver.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = quantidade;
                ccmdsqlserver.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = curDescC1;
                ccmdsqlserver.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = curDescC2;
                ccmdsqlserver.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = curDescC3;
                ccmdsqlserver.Parameters.Add("@DescontoPerGeral", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@ValDescontoGeral", SqlDbType.Money).Value = 0;
                // Purchase discounts cascade, and each value is rounded to four places. For
                // example, price 10, quantity 2 and discounts of 10, 5 and 0 give 2, then (20 - 2)
                // × 5% = 0.9, then 0, for a total of 2.9.
                ccmdsqlserver.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = MainMod.ArredondaVal(curPrecoCompra * quantidade * curDescC1 / 100, 4);
                ccmdsqlserver.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = MainMod.ArredondaVal((curPrecoCompra * quantidade - MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto1"].Value)) * curDescC2 / 100, 4);
                ccmdsqlserver.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = MainMod.ArredondaVal((curPrecoCompra * quantidade - (MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto1"].Value) + MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto2"].Value))) * curDescC3 / 100, 4);
                ccmdsqlserver.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto1"].Value) + MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto2"].Value) + MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto3"].Value);
                ccmdsqlserver.Parameters.Add("@IvaTabela", SqlDbType.VarChar, 2).Value = ivacompras;
                // The VAT rate comes from tabiva for the purchase VAT code. The VAT value is
                // charged on the amount after discounts and is not rounded. For example, (20 -
                // 2.9) × 23 / 100 = 3.933.
                ccmdsqlserver.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = MainMod.drdecimal(verifica.ResultaCampo("tabiva", "taxa", "codigo", ivacompras, "", csqlsqlserver_aux));
                ccmdsqlserver.Parameters.Add("@ValorIva", SqlDbType.Money).Value = (curPrecoCompra * quantidade - MainMod.drdecimal(ccmdsqlserver.Parameters["@TotalDesconto"].Value)) * MainMod.drdecimal(ccmdsqlserver.Parameters["@IvaTaxa"].Value) / 100;
                // Average cost, last purchase price and last cost are copied from the product row
                // as they are.
                ccmdsqlserver.Parameters.Add("@PMCusto", SqlDbType.Money).Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["PrecoMedioCusto"];
                ccmdsqlserver.Parameters.Add("@UPCompra", SqlDbType.Money).Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["UlTPrecoCompra"];
                ccmdsqlserver.Parameters.Add("@UPCusto", SqlDbType.Money).Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["UltPrecoCusto"];
                // For the house client, the third party is the supplier and the line is an "E-"
                // stock entry with no client-side effect. Otherwise the client is the third party
                // and the supplier side is "NA".
                if (cliente.Trim().ToUpper().Equals(verifica.gstrCliCasaTrocas.Trim().ToUpper()))
                {
                    // deve ser o fornecedor para que a recolha afecte ou não stock
                    ccmdsqlserver.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = fornecedor;
                    ccmdsqlserver.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "F";

                    ccmdsqlserver.Parameters.Add("@AfectaSTK", SqlDbType.VarChar, 2).Value = "E-";
                    ccmdsqlserver.Parameters.Add("@CLI_AfectaStk", SqlDbType.VarChar, 2).Value = "";
                }
                else
                {
                    ccmdsqlserver.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = cliente;
                    ccmdsqlserver.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";

                    ccmdsqlserver.Parameters.Add("@AfectaSTK", SqlDbType.VarChar, 2).Value = "NA";
                    ccmdsqlserver.Parameters.Add("@CLI_AfectaStk", SqlDbType.VarChar, 2).Value = "";
                    // An outside client with LancaComoProCasa set gets "S-", which is what sends
                    // the flow into the branch that posts the client stock exit.
                    if (LancaComoProCasa == 1)
                    {
                        ccmdsqlserver.Parameters["@CLI_AfectaStk"].Value = "S-";
                    }
                }

                // Snapshots of both stock-effect codes, used by the MVO calls and the stock lines.
                // Later lookups use names that differ in letter case, such as "@CLI_AfectaSTK" and
                // "@precoVenda", and still find these parameters.
                string parAfectaSTK = ccmdsqlserver.Parameters["@AfectaSTK"].Value.ToString();
                string parCLIAfectaSTK = ccmdsqlserver.Parameters["@CLI_AfectaSTK"].Value.ToString();

                ccmdsqlserver.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["UnidadeCompra"];
                ccmdsqlserver.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
                ccmdsqlserver.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = "";
                ccmdsqlserver.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = "";
                ccmdsqlserver.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = "";
                ccmdsqlserver.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = "";
                ccmdsqlserver.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = "";
                ccmdsqlserver.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = fornecedor;
                ccmdsqlserver.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = obslinha;
                ccmdsqlserver.Parameters.Add("@Chave", SqlDbType.VarChar, 62).Value = "";
                ccmdsqlserver.Parameters.Add("@Fechado", SqlDbType.VarChar, 1).Value = "N";
                ccmdsqlserver.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = localizacao;
                ccmdsqlserver.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                // DataSys uses the server clock rather than the local clock.
                ccmdsqlserver.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = verifica.Get_DataSysServer(csqlsqlserver_aux);
                // Lot dates are stored only together with a lot. Without a lot, all three fields
                // are written as empty strings.
                if (lote.Trim().Length > 0)
                {
                    ccmdsqlserver.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;
                    ccmdsqlserver.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = data_validade;
                    ccmdsqlserver.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = data_fabrico;
                }
                else
                {
                    ccmdsqlserver.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = "";
                    ccmdsqlserver.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = "";
                    ccmdsqlserver.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = "";
                }
                // Processo 1 matches the filter that the number lookup above uses.
                ccmdsqlserver.Parameters.Add("@Processo", SqlDbType.SmallInt).Value = 1;
                ccmdsqlserver.Parameters.Add("@ChaveLiga", SqlDbType.VarChar, 100).Value = "";
                ccmdsqlserver.Parameters.Add("@TipoDoc", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@NumDoc", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@DataDoc", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@TotalIliq", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TotalDesc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TotalIva", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TotalDoc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TabIvaDoc", SqlDbType.VarChar, 2).Value = "";
                ccmdsqlserver.Parameters.Add("@NumDocFor", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@DataDocFor", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@ObsGerais", SqlDbType.Text).Value = "";
                ccmdsqlserver.Parameters.Add("@TipoCli", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@NumCli", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@AnoCli", SqlDbType.VarChar, 4).Value = "";
                ccmdsqlserver.Parameters.Add("@NumDocCliente_DEV", SqlDbType.VarChar, 8).Value = numDEVCliente;
                // Every inserted row gets its own new link identifier.
                ccmdsqlserver.Parameters.Add("@ChaveLiga_ID", SqlDbType.VarChar, 50).Value = Guid.NewGuid().ToString();
                ccmdsqlserver.Parameters.Add("@DescP1_Vendas", SqlDbType.Money).Value = curDescP1_Vendas;
                ccmdsqlserver.Parameters.Add("@DescP2_Vendas", SqlDbType.Money).Value = curDescP2_Vendas;
                ccmdsqlserver.Parameters.Add("@DescP3_Vendas", SqlDbType.Money).Value = curDescP3_Vendas;
                ccmdsqlserver.Parameters.Add("@QuantidadeAceite", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@PrecoVenda", SqlDbType.Money).Value = curPrecoVenda;
                ccmdsqlserver.Parameters.Add("@LocalCarga", SqlDbType.VarChar, 60).Value = "";
                ccmdsqlserver.Parameters.Add("@LocalDescarga", SqlDbType.VarChar, 60).Value = "";
                ccmdsqlserver.Parameters.Add("@PrecoVendaCaixa", SqlDbType.Money).Value = PrecoVendaCaixa;
                ccmdsqlserver.Parameters.Add("@Imprimir", SqlDbType.VarChar, 1).Value = "S";
                ccmdsqlserver.Parameters.Add("@CLI_Tipo", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@CLI_Numero", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@CLI_Data", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@DevNaoAceite", SqlDbType.VarChar, 1).Value = "";
                ccmdsqlserver.Parameters.Add("@DevNaoAceiteMotivo", SqlDbType.VarChar, 4).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_TipoTrata", SqlDbType.VarChar, 20).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Processado", SqlDbType.VarChar, 1).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Tipo", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Numero", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Data", SqlDbType.VarChar, 10).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Produto", SqlDbType.VarChar, 15).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Armazem", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Localizacao", SqlDbType.VarChar, 5).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Lote", SqlDbType.VarChar, 20).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_TabIva", SqlDbType.VarChar, 2).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_Quant", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_Preco", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_Desc1", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_Desc2", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_Desc3", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_ObsLinha", SqlDbType.VarChar, 200).Value = "";
                ccmdsqlserver.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = "";
                // All FMC and CMC fields start at zero or empty. They are overwritten only when
                // the product is a medicine that keeps purchase VAT.
                ccmdsqlserver.Parameters.Add("@FMC_Arm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Arm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Farm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Farm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Farm_Fee", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Farm_INF", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_PrecoBase", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_ValorMargem", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Escalao", SqlDbType.VarChar, 2).Value = "";
                ccmdsqlserver.Parameters.Add("@FMC_PVP", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_Port1041", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_PVPMax", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_PVA", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@FMC_IvaTaxaCompra", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Arm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Arm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Farm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Farm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Farm_Fee", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Farm_INF", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_PrecoBase", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_ValorMargem", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Escalao", SqlDbType.VarChar, 2).Value = "";
                ccmdsqlserver.Parameters.Add("@CMC_PVP", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_Port1041", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_PVPMax", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_PVA", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@CMC_IvaTaxaCompra", SqlDbType.Money).Value = 0;
                // Só deve gravar os campos FMC caso o produto seja de medicamentos
                if (MainMod.drint(verifica.ResultaCampo("ConfigTrocas", "AplicaMC", "", "", "", csqlsqlserver_aux)) == 0 || MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Medic_AplicaMC"]) == 0)
                {
                    curCMC_PVPMax = 0;
                    curCMC_PVA = 0;
                }
                if (MainMod.drint(verifica.ResultaCampo("ConfigTrocas", "AplicaMC", "", "", "", csqlsqlserver_aux)) == 0 || MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Medic_AplicaMCF"]) == 0)
                {
                    curFMC_PVPMax = 0;
                    curFMC_PVA = 0;
                }
                // Margin fields are written only for products with Medic 1 and
                // Medic_RetiraIvaCompras 0. Any other product keeps the zero defaults.
                if (MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Medic"]) == 1 && MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Medic_RetiraIvaCompras"]) == 0)
                {
                    ccmdsqlserver.Parameters["@FMC_Arm_Perc"].Value = curFMC_Arm_Perc;
                    ccmdsqlserver.Parameters["@FMC_Arm_Valor"].Value = curFMC_Arm_Valor;
                    ccmdsqlserver.Parameters["@FMC_Farm_Perc"].Value = curFMC_Farm_Perc;
                    ccmdsqlserver.Parameters["@FMC_Farm_Valor"].Value = curFMC_Farm_Valor;
                    ccmdsqlserver.Parameters["@FMC_Farm_Fee"].Value = curFMC_Farm_Fee;
                    ccmdsqlserver.Parameters["@FMC_Farm_INF"].Value = curFMC_Farm_INF;
                    ccmdsqlserver.Parameters["@FMC_PrecoBase"].Value = curFMC_PrecoBase;
                    ccmdsqlserver.Parameters["@FMC_ValorMargem"].Value = curFMC_ValorMargem;
                    ccmdsqlserver.Parameters["@FMC_Escalao"].Value = strFMC_Escalao;
                    ccmdsqlserver.Parameters["@FMC_PVP"].Value = curFMC_PVP;
                    ccmdsqlserver.Parameters["@FMC_Port1041"].Value = curFMC_Port1041;
                    // A value of -1 means take the price from the product row. For example, -1
                    // with PrecoVendaArmPVPMax 12.30 stores 12.30. The resolved value is also what
                    // the later MovProduto update writes.
                    if (curFMC_PVPMax == -1)
                    {
                        curFMC_PVPMax = MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["PrecoVendaArmPVPMax"]);
                    }
                    if (curFMC_PVA == -1)
                    {
                        curFMC_PVA = MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["PrecoVendaArm"]);
                    }
                    ccmdsqlserver.Parameters["@FMC_PVPMax"].Value = curFMC_PVPMax;
                    ccmdsqlserver.Parameters["@FMC_PVA"].Value = curFMC_PVA;
                    ccmdsqlserver.Parameters["@FMC_IvaTaxaCompra"].Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["IvaTaxaCompra"];

                    ccmdsqlserver.Parameters["@CMC_Arm_Perc"].Value = curCMC_Arm_Perc;
                    ccmdsqlserver.Parameters["@CMC_Arm_Valor"].Value = curCMC_Arm_Valor;
                    ccmdsqlserver.Parameters["@CMC_Farm_Perc"].Value = curCMC_Farm_Perc;
                    ccmdsqlserver.Parameters["@CMC_Farm_Valor"].Value = curCMC_Farm_Valor;
                    ccmdsqlserver.Parameters["@CMC_Farm_Fee"].Value = curCMC_Farm_Fee;
                    ccmdsqlserver.Parameters["@CMC_Farm_INF"].Value = curCMC_Farm_INF;
                    ccmdsqlserver.Parameters["@CMC_PrecoBase"].Value = curCMC_PrecoBase;
                    ccmdsqlserver.Parameters["@CMC_ValorMargem"].Value = curCMC_ValorMargem;
                    ccmdsqlserver.Parameters["@CMC_Escalao"].Value = strCMC_Escalao;
                    ccmdsqlserver.Parameters["@CMC_PVP"].Value = curCMC_PVP;
                    ccmdsqlserver.Parameters["@CMC_Port1041"].Value = curCMC_Port1041;
                    // The client side uses the same -1 fallback, with the same product columns.
                    if (curCMC_PVPMax == -1)
                    {
                        curCMC_PVPMax = MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["PrecoVendaArmPVPMax"]);
                    }
                    if (curCMC_PVA == -1)
                    {
                        curCMC_PVA = MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["PrecoVendaArm"]);
                    }
                    ccmdsqlserver.Parameters["@CMC_PVPMax"].Value = curCMC_PVPMax;
                    ccmdsqlserver.Parameters["@CMC_PVA"].Value = curCMC_PVA;
                    ccmdsqlserver.Parameters["@CMC_IvaTaxaCompra"].Value = tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["IvaTaxaCompra"];
                }
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Arm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Arm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Farm_Perc", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Farm_Valor", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Farm_Fee", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Farm_INF", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_PrecoBase", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_ValorMargem", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Escalao", SqlDbType.VarChar, 2).Value = "";
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_PVP", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_Port1041", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_PVPMax", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_PVA", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@TrataCli_CMC_IvaTaxaCompra", SqlDbType.Money).Value = 0;
                ccmdsqlserver.Parameters.Add("@GuiaTipo", SqlDbType.VarChar, 3).Value = "";
                ccmdsqlserver.Parameters.Add("@GuiaNumero", SqlDbType.VarChar, 8).Value = "";
                ccmdsqlserver.Parameters.Add("@GuiaData", SqlDbType.VarChar, 10).Value = "";
                // The application version stored on the row is read from Actualiza.Versao.
                ccmdsqlserver.Parameters.Add("@VersaoApp", SqlDbType.VarChar, 50).Value = verifica.ResultaCampo("Actualiza", "Versao", "", "", "", csqlsqlserver_aux);
                // This counter command runs inside the transaction, so ActTabTipoMov's counter
                // updates roll back together with the rest.
                SqlCommand ccmdsqlserverContador = new SqlCommand();
                ccmdsqlserverContador.Transaction = trm;
                ccmdsqlserverContador.Connection = csqlsqlserver;
                // With PreVerificacao 1, a "G110" client movement is dropped. Clearing the flag
                // here also skips the MVO send and close steps after the commit.
                if (strCtrlStk_Movimento_S.ToUpper().Equals("G110") && TipoAcaoMVO == 1)
                {
                    flgCtrlStk_Envio = false;
                }
                // Posts the client-side MVO movement inside the transaction, using the client
                // identifier, the client stock code, the client movement type and the shared
                // number with "FC".
                if (flgCtrlStk_Envio && strCtrlStk_Movimento_S.Trim().Length > 0)
                {
                    verifica.MVO_LancaMVOMovimentos(csqlsqlserver, trm, strIdMovPro,
                                                   produto,
                                                   strCtrlStk_Movimento_S, codbarras_tipo,
                                                   codbarras_produto, codbarras_numserie,
                                                   lote, codbarras_datavalidade, codbarras_numeronacional, utilizador,
                                                   parCLIAfectaSTK,
                                                   verifica.gstrTipoSTKDevCli, strNumeroTocasCliente,
                                                   strAnoComercial,
                                                   "FC", true, "", 0);

                }
                // Posts the supplier-side MVO movement the same way, using the supplier
                // identifier, the supplier stock-effect code ("E-" or "NA") and "FF".
                if (flgCtrlStk_Recolha && strCtrlStk_Movimento_E.Trim().Length > 0)
                {
                    verifica.MVO_LancaMVOMovimentos(csqlsqlserver, trm,
                                                    strIdMovPro_Fornecedor,
                                                    produto,
                                                    strCtrlStk_Movimento_E,
                                                    codbarras_tipo,
                                                    codbarras_produto,
                                                    codbarras_numserie,
                                                    lote,
                                                    codbarras_datavalidade,
                                                    codbarras_numeronacional,
                                                    utilizador,
                                                    parAfectaSTK,
                                                    verifica.gstrTipoSTKDevFor,
                                                    strNumeroTocasFornecedor,
                                                    strAnoComercial,
                                                    "FF", true, "", 0);
                }
                // This path is taken only by an outside client with LancaComoProCasa 1. It posts
                // the client stock exit first and then, if the recolha setting is on, the supplier
                // entry.
                if (parCLIAfectaSTK.Equals("S-"))
                {
                    curValorIliq = 0;
                    curDescT = 0;
                    curDesc1 = 0;
                    curDesc2 = 0;
                    curDesc3 = 0;
                    curValorIVA = 0;

                    // The amount before discounts is sales price times quantity, rounded by the
                    // client's rules. For example, 5 × 4 = 20 before rounding.
                    curValorIliq = MainMod.drdecimal(ccmdsqlserver.Parameters["@PrecoVenda"].Value) * MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value);
                    curValorIliq = verifica.Arredonda_Valores(csqlsqlserver_aux, "C", ccmdsqlserver.Parameters["@Terceiro"].Value.ToString(), curValorIliq, FenraTroGest.TipoArredondamento.ValorProdutos_Iliquido);

                    // Sales discounts cascade: the second one is computed on the amount left after
                    // the first, and the third on the amount left after the first two. Only the
                    // total is rounded again.
                    curDesc1 = verifica.Desconto_Calcular_cur(curValorIliq, MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP1_Vendas"].Value), 0, 0, 4);
                    curDesc2 = verifica.Desconto_Calcular_cur(curValorIliq - curDesc1, MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP2_Vendas"].Value), 0, 0, 4);
                    curDesc3 = verifica.Desconto_Calcular_cur(curValorIliq - (curDesc1 + curDesc2), MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP3_Vendas"].Value), 0, 0, 4);

                    curDescT = curDesc1 + curDesc2 + curDesc3;
                    curDescT = verifica.Arredonda_Valores(csqlsqlserver_aux, "C", ccmdsqlserver.Parameters["@Terceiro"].Value.ToString(), curDescT, FenraTroGest.TipoArredondamento.ValorProdutos_Desconto);

                    decimal curtaxa = 0;

                    curtaxa = MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["IvaTaxaVenda"]);

                    // VAT uses the product's sales rate. For example, (20 - 2) × 6 / 100 = 1.08,
                    // which is then rounded by the client's VAT rule.
                    curValorIVA = (curValorIliq - curDescT) * (curtaxa / 100);
                    curValorIVA = verifica.Arredonda_Valores(csqlsqlserver_aux, "C", ccmdsqlserver.Parameters["@Terceiro"].Value.ToString(), curValorIVA, FenraTroGest.TipoArredondamento.ValorProdutos_IVA);

                    // AjudaMov carries the client margin values and the client identifier into the
                    // stock-line call.
                    AjudaMov.curValorIliq = curValorIliq;
                    AjudaMov.curTaxaIRS = 0;
                    AjudaMov.curIncidIRS = 0;
                    AjudaMov.curValorIRS = 0;
                    AjudaMov.strNumControlo = "";
                    AjudaMov.strRotura = "";
                    AjudaMov.curPaletes = 0;
                    AjudaMov.curPecas = 0;
                    AjudaMov.strPDataFabrico = data_fabrico;
                    AjudaMov.strPDataValidade = data_validade;
                    AjudaMov.strPromocao = "";
                    AjudaMov.Identifica = strIdMovPro;
                    AjudaMov.curMC_Arm_Perc = curCMC_Arm_Perc;
                    AjudaMov.curMC_Arm_Valor = curCMC_Arm_Valor;
                    AjudaMov.curMC_Farm_Perc = curCMC_Farm_Perc;
                    AjudaMov.curMC_Farm_Valor = curCMC_Farm_Valor;
                    AjudaMov.curMC_Farm_Fee = curCMC_Farm_Fee;
                    AjudaMov.curMC_Farm_INF = curCMC_Farm_INF;
                    AjudaMov.curMC_Port1041 = curCMC_Port1041;
                    AjudaMov.curMC_ValorMargem = curCMC_ValorMargem;
                    AjudaMov.curMC_PrecoBase = curCMC_PrecoBase;
                    AjudaMov.strMC_Escalao = strCMC_Escalao;
                    AjudaMov.curMC_PVP = curCMC_PVP;
                    AjudaMov.strUtilizador = utilizador;
                    AjudaMov.strLote = lote;
                    bool blnResultado;
                    // Posts the client stock line through ccmdsqlserver1, which is inside trm. The
                    // out arguments overwrite the local amount and the first two discounts, which
                    // are not read again on this path.
                    blnResultado = verifica.LancLinhasMovPro(csqlsqlserver_aux, ccmdsqlserver1,
                        "Dev. a Fornecedores (Trocas)",
                        ccmdsqlserver.Parameters["@Codigo"].Value.ToString(),
                        tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Descricao"].ToString(),
                        verifica.gstrTipoSTKDevCli, strNumeroTocasCliente, strAnoComercial,
                        strTodayServer,
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@precoVenda"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value), 0, 0, 0, 0, 0,
                        tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["IvaTabVenda"].ToString(),
                        MainMod.drdecimal(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["IvaTaxaVenda"]),
                        curValorIVA,
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP1_Vendas"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP2_Vendas"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescP3_Vendas"].Value),
                        curDesc1, curDesc2, curDesc3, 0,
                        curDescT, 0, 0, "D",
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@PrecoVendaCaixa"].Value),
                        0,
                        ccmdsqlserver.Parameters["@Terceiro"].Value.ToString(),
                        "C",
                        ccmdsqlserver.Parameters["@Unidade"].Value.ToString(),
                        "", ccmdsqlserver.Parameters["@Armazem"].Value.ToString(), "", "",
                        ccmdsqlserver.Parameters["@CLI_afectaSTK"].Value.ToString(), "", "ST",
                        "", "", 0, "", "", "", arrayParamentros2, ccmdsqlserver.Parameters["@ObsLinha"].Value.ToString(),
                        ccmdsqlserver.Parameters["@Chave"].Value.ToString(), "S", "",
                        ccmdsqlserver.Parameters["@Localizacao"].Value.ToString(), "", 0, "",
                        verifica.gstrCambio, 1, "", ref AjudaMov, out curValorIliq,
                        out curDesc1, out curDesc2, false, codbarras_udi, codbarras_numserie, true,
                        "");
                    // A failed stock line rolls back everything posted since BeginTransaction,
                    // including the MVO movements, and returns an error that includes the product
                    // code.
                    if (!blnResultado)
                    {
                        if (FEC) trm.Rollback();
                        //Fechar conexões
                        ccmdsqlserver2.Dispose();
                        ccmdsql.Dispose();
                        csql.Close();
                        csql.Dispose();
                        ccmdsqlserver.Dispose();
                        csqlsqlserver.Close();
                        csqlsqlserver.Dispose();
                        csqlsqlserver_auxDoc.Close();
                        csqlsqlserver_auxDoc.Dispose();
                        csqlsqlserver_aux.Close();
                        csqlsqlserver_aux.Dispose();
                        return string.Format("exp_Não foi possível lançar a saída do Produto! ({0})", produto);
                    }

                    //Preencher MC_PVPMax e MC_PVA em MovProduto==>Idntifica
                    ccmdsqlserver1.CommandType = CommandType.Text;
                    ccmdsqlserver1.CommandText = "Update MovProduto set  MC_PVPMax=@MC_PVPMax, MC_PVA=@MC_PVA WHERE Identifica=@identifica";
                    ccmdsqlserver1.Parameters.Clear();
                    ccmdsqlserver1.Parameters.Add("@MC_PVPMax", SqlDbType.Money).Value = curCMC_PVPMax;
                    ccmdsqlserver1.Parameters.Add("@MC_PVA", SqlDbType.Money).Value = curCMC_PVA;
                    ccmdsqlserver1.Parameters.Add("@Identifica", SqlDbType.VarChar).Value = AjudaMov.Identifica;
                    ccmdsqlserver1.ExecuteNonQuery();


                    // Links the pending MovTrocas row to the client stock line, then moves the
                    // counter for the client movement type inside the transaction.
                    ccmdsqlserver.Parameters["@Cli_Numero"].Value = strNumeroTocasCliente;
                    ccmdsqlserver.Parameters["@Cli_Data"].Value = strTodayServer;
                    ccmdsqlserver.Parameters["@Cli_Tipo"].Value = verifica.gstrTipoSTKDevCli;
                    ccmdsqlserver.Parameters["@IdentificaMP_Cli"].Value = AjudaMov.Identifica;
                    verifica.ActTabTipoMov(ccmdsqlserverContador, verifica.gstrTipoSTKDevCli,
                                           strNumeroTocasCliente);

                    // This uses the setting held in verifica's gstrRecolhaAfectaSTK field, not the
                    // ConfigTrocas lookup done earlier.
                    if (verifica.gstrRecolhaAfectaSTK.Equals("S"))
                    {
                        // Não é aqui necessário verificar o TipoAcaoMVO porque já usei acima 'strCtrlStk_Movimento_E'
                        strNumeroTocasFornecedor = strNumeroTocasCliente;

                        // The supplier entry is valued at purchase price times quantity, rounded
                        // to four places. For example, 10.5 × 2 = 21.
                        curValorIliq = MainMod.drdecimal(ccmdsqlserver.Parameters["@Preco"].Value) * MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value);
                        curValorIliq = MainMod.ArredondaVal(curValorIliq, 4);

                        AjudaMov.curValorIliq = curValorIliq;
                        AjudaMov.curTaxaIRS = 0;
                        AjudaMov.curIncidIRS = 0;
                        AjudaMov.curValorIRS = 0;
                        AjudaMov.strNumControlo = "";
                        AjudaMov.strRotura = "";
                        AjudaMov.curPaletes = 0;
                        AjudaMov.curPecas = 0;
                        AjudaMov.strPDataFabrico = data_fabrico;
                        AjudaMov.strPDataValidade = data_validade;
                        AjudaMov.strPromocao = "";
                        // The supplier identifier and the FMC values replace the client values
                        // left in AjudaMov by the previous call.
                        AjudaMov.Identifica = strIdMovPro_Fornecedor;
                        AjudaMov.curMC_Arm_Perc = curFMC_Arm_Perc;
                        AjudaMov.curMC_Arm_Valor = curFMC_Arm_Valor;
                        AjudaMov.curMC_Farm_Perc = curFMC_Farm_Perc;
                        AjudaMov.curMC_Farm_Valor = curFMC_Farm_Valor;
                        AjudaMov.curMC_Farm_Fee = curFMC_Farm_Fee;
                        AjudaMov.curMC_Farm_INF = curFMC_Farm_INF;
                        AjudaMov.curMC_Port1041 = curFMC_Port1041;
                        AjudaMov.curMC_ValorMargem = curFMC_ValorMargem;
                        AjudaMov.curMC_PrecoBase = curFMC_PrecoBase;
                        AjudaMov.strMC_Escalao = strFMC_Escalao;
                        AjudaMov.curMC_PVP = curFMC_PVP;
                        AjudaMov.strUtilizador = utilizador;
                        AjudaMov.strLote = lote;

                        ccmdsqlserver1.Transaction = trm;

                        // Posts the supplier entry as "E-" with the supplier as the third party.
                        // It reuses the purchase VAT and discount values already calculated on the
                        // insert command.
                        blnResultado = verifica.LancLinhasMovPro(csqlsqlserver_aux, ccmdsqlserver1,
                        "Dev. a Fornecedores (Trocas)",
                        ccmdsqlserver.Parameters["@Codigo"].Value.ToString(),
                        tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Descricao"].ToString(),
                        verifica.gstrTipoSTKDevFor,
                        strNumeroTocasFornecedor, strAnoComercial, strTodayServer,
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@preco"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value), 0, 0, 0, 0, 0,
                        ccmdsqlserver.Parameters["@IvaTabela"].Value.ToString(),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@IvaTaxa"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@ValorIva"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer1"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer2"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer3"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto1"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto2"].Value),
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto3"].Value),
                        0, MainMod.drdecimal(ccmdsqlserver.Parameters["@TotalDesconto"].Value),
                        0, 0, "D",
                        MainMod.drdecimal(ccmdsqlserver.Parameters["@preco"].Value),
                        0,
                        ccmdsqlserver.Parameters["@Fornece"].Value.ToString(),
                        "F",
                        ccmdsqlserver.Parameters["@Unidade"].Value.ToString(),
                        "", ccmdsqlserver.Parameters["@Armazem"].Value.ToString(), "", "",
                        "E-", "",
                        "ST", "", "", 0, "", "", "", arrayParamentros2, ccmdsqlserver.Parameters["@ObsLinha"].Value.ToString(),
                        ccmdsqlserver.Parameters["@Chave"].Value.ToString(), "S", "",
                        ccmdsqlserver.Parameters["@Localizacao"].Value.ToString(), "", 0, "",
                        verifica.gstrCambio, 1, "", ref AjudaMov, out curValorIliq,
                        out curDesc1, out curDesc2, false, codbarras_udi,
                        codbarras_numserie, true, "");
                        // Both stock lines share the transaction, so if this one fails, the
                        // rollback also removes the client line posted just before.
                        if (!blnResultado)
                        {
                            if (FEC) trm.Rollback();
                            //Fechar conexões
                            ccmdsqlserver2.Dispose();
                            ccmdsql.Dispose();
                            csql.Close();
                            csql.Dispose();
                            ccmdsqlserver.Dispose();
                            csqlsqlserver.Close();
                            csqlsqlserver.Dispose();
                            csqlsqlserver_auxDoc.Close();
                            csqlsqlserver_auxDoc.Dispose();
                            csqlsqlserver_aux.Close();
                            csqlsqlserver_aux.Dispose();

                            return string.Format("exp_Não foi possível lançar a entrada do Produto! ({0})", produto);
                        }

                        //Preencher MC_PVPMax e MC_PVA em MovProduto==>Idntifica
                        ccmdsqlserver1.CommandType = CommandType.Text;
                        ccmdsqlserver1.CommandText = "Update MovProduto set  MC_PVPMax=@MC_PVPMax, MC_PVA=@MC_PVA WHERE Identifica=@identifica";
                        ccmdsqlserver1.Parameters.Clear();
                        ccmdsqlserver1.Parameters.Add("@MC_PVPMax", SqlDbType.Money).Value = curFMC_PVPMax;
                        ccmdsqlserver1.Parameters.Add("@MC_PVA", SqlDbType.Money).Value = curFMC_PVA;
                        ccmdsqlserver1.Parameters.Add("@Identifica", SqlDbType.VarChar).Value = AjudaMov.Identifica;
                        ccmdsqlserver1.ExecuteNonQuery();


                        // Only the supplier stock line fills the MovTrocas type, number, year,
                        // date and link. On the client path they are set from the client line's
                        // values.
                        ccmdsqlserver.Parameters["@Tipo"].Value = verifica.gstrTipoSTKDevFor;
                        ccmdsqlserver.Parameters["@Numero"].Value = strNumeroTocasFornecedor;
                        ccmdsqlserver.Parameters["@Ano"].Value = strAnoComercial;
                        ccmdsqlserver.Parameters["@Data"].Value = strTodayServer;
                        ccmdsqlserver.Parameters["@IdentificaMP"].Value = AjudaMov.Identifica;
                        verifica.ActTabTipoMov(ccmdsqlserverContador, verifica.gstrTipoSTKDevFor,
                                               strNumeroTocasFornecedor);
                    }
                }
                else
                {
                    // Without "S-", a stock line is posted only for the house client ("E-") and
                    // only when recolha affects stock. An outside client with "NA" gets no
                    // MovProduto line.
                    if (verifica.gstrRecolhaAfectaSTK.Equals("S"))
                    {
                        if (ccmdsqlserver.Parameters["@AfectaSTK"].Value.ToString().Equals("E-"))
                        {
                            curValorIliq = MainMod.drdecimal(ccmdsqlserver.Parameters["@Preco"].Value) * MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value);
                            curValorIliq = MainMod.ArredondaVal(curValorIliq, 4);
                            AjudaMov.curValorIliq = curValorIliq;
                            AjudaMov.curTaxaIRS = 0;
                            AjudaMov.curIncidIRS = 0;
                            AjudaMov.curValorIRS = 0;
                            AjudaMov.strNumControlo = "";
                            AjudaMov.strRotura = "";
                            AjudaMov.curPaletes = 0;
                            AjudaMov.curPecas = 0;
                            AjudaMov.strPDataFabrico = data_fabrico;
                            AjudaMov.strPDataValidade = data_validade;
                            AjudaMov.strPromocao = "";
                            AjudaMov.Identifica = strIdMovPro_Fornecedor;
                            AjudaMov.curMC_Arm_Perc = curFMC_Arm_Perc;
                            AjudaMov.curMC_Arm_Valor = curFMC_Arm_Valor;
                            AjudaMov.curMC_Farm_Perc = curFMC_Farm_Perc;
                            AjudaMov.curMC_Farm_Valor = curFMC_Farm_Valor;
                            AjudaMov.curMC_Farm_Fee = curFMC_Farm_Fee;
                            AjudaMov.curMC_Farm_INF = curFMC_Farm_INF;
                            AjudaMov.curMC_Port1041 = curFMC_Port1041;
                            AjudaMov.curMC_ValorMargem = curFMC_ValorMargem;
                            AjudaMov.curMC_PrecoBase = curFMC_PrecoBase;
                            AjudaMov.strMC_Escalao = strFMC_Escalao;
                            AjudaMov.curMC_PVP = curFMC_PVP;
                            AjudaMov.strUtilizador = utilizador;
                            AjudaMov.strLote = lote;

                            // Same supplier entry as above, except that the third party is read
                            // from @Terceiro, which holds the supplier in this case.
                            bool blnResultado = verifica.LancLinhasMovPro(csqlsqlserver_aux, ccmdsqlserver1,
                            "Dev. a Fornecedores (Trocas)",
                            ccmdsqlserver.Parameters["@Codigo"].Value.ToString(),
                            tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Descricao"].ToString(),
                            verifica.gstrTipoSTKDevFor, strNumeroTocasFornecedor, strAnoComercial,
                            strTodayServer,
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@preco"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@QuantNormal"].Value), 0, 0, 0, 0, 0,
                            ccmdsqlserver.Parameters["@IvaTabela"].Value.ToString(),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@IvaTaxa"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@ValorIva"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer1"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer2"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@DescontoPer3"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto1"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto2"].Value),
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@ValDesconto3"].Value),
                            0, MainMod.drdecimal(ccmdsqlserver.Parameters["@TotalDesconto"].Value),
                            0, 0, "D",
                            MainMod.drdecimal(ccmdsqlserver.Parameters["@preco"].Value),
                            0,
                            ccmdsqlserver.Parameters["@Terceiro"].Value.ToString(),
                            "F",
                            ccmdsqlserver.Parameters["@Unidade"].Value.ToString(),
                            "", ccmdsqlserver.Parameters["@Armazem"].Value.ToString(), "", "",
                            parAfectaSTK, "",
                            "ST", "", "", 0, "", "", "", arrayParamentros2, ccmdsqlserver.Parameters["@ObsLinha"].Value.ToString(),
                            ccmdsqlserver.Parameters["@Chave"].Value.ToString(), "S", "",
                            ccmdsqlserver.Parameters["@Localizacao"].Value.ToString(), "", 0, "",
                            verifica.gstrCambio, 1, "", ref AjudaMov, out curValorIliq,
                            out curDesc1, out curDesc2, false, codbarras_udi,
                            codbarras_numserie, true, "");
                            if (!blnResultado)
                            {
                                if (FEC) trm.Rollback();
                                //Fechar conexões
                                ccmdsqlserver2.Dispose();
                                ccmdsql.Dispose();
                                csql.Close();
                                csql.Dispose();
                                ccmdsqlserver.Dispose();
                                csqlsqlserver.Close();
                                csqlsqlserver.Dispose();
                                csqlsqlserver_auxDoc.Close();
                                csqlsqlserver_auxDoc.Dispose();
                                csqlsqlserver_aux.Close();
                                csqlsqlserver_aux.Dispose();

                                return string.Format("exp_Não foi possível lançar a entrada do Produto! ({0})", produto);
                            }

                            //Preencher MC_PVPMax e MC_PVA em MovProduto==>Idntifica
                            ccmdsqlserver1.CommandType = CommandType.Text;
                            ccmdsqlserver1.CommandText = "Update MovProduto set  MC_PVPMax=@MC_PVPMax, MC_PVA=@MC_PVA WHERE Identifica=@identifica";
                            ccmdsqlserver1.Parameters.Clear();
                            ccmdsqlserver1.Parameters.Add("@MC_PVPMax", SqlDbType.Money).Value = curFMC_PVPMax;
                            ccmdsqlserver1.Parameters.Add("@MC_PVA", SqlDbType.Money).Value = curFMC_PVA;
                            ccmdsqlserver1.Parameters.Add("@Identifica", SqlDbType.VarChar).Value = AjudaMov.Identifica;
                            ccmdsqlserver1.ExecuteNonQuery();

                            ccmdsqlserver.Parameters["@Tipo"].Value = verifica.gstrTipoSTKDevFor;
                            ccmdsqlserver.Parameters["@Numero"].Value = strNumeroTocasFornecedor;
                            ccmdsqlserver.Parameters["@Ano"].Value = strAnoComercial;
                            ccmdsqlserver.Parameters["@Data"].Value = strTodayServer;
                            ccmdsqlserver.Parameters["@IdentificaMP"].Value = AjudaMov.Identifica;
                            verifica.ActTabTipoMov(ccmdsqlserverContador, verifica.gstrTipoSTKDevFor,
                                                   strNumeroTocasFornecedor);
                        }
                    }
                }
                // The MovTrocas insert runs last, so it picks up every number and link set by the
                // branches above.
                int lastID = 0;
                try
                {
                    lastID = MainMod.drint(ccmdsqlserver.ExecuteScalar());

                    // Lot rows are created only for products that track lots, when a lot was
                    // given. The existence check runs on the auxiliary connection, outside the
                    // transaction.
                    if (MainMod.drint(tabelaTemporariaSQLiteMovimentos_PedExt_Linha.Rows[0]["Lote"]) == 1)
                    {
                        if (lote.Trim().Length > 0)
                        {
                            object olote;
                            using (SqlCommand ccmdLote = new SqlCommand("Select Codigo from TabLotes Where Codigo=@codigo and produto=@produto", csqlsqlserver_aux))
                            {
                                ccmdLote.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = lote;
                                ccmdLote.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                                olote = ccmdLote.ExecuteScalar();
                            }

                            string cod = "";
                            if (olote != null)
                            {
                                cod = olote.ToString();
                            }
                            // The lot is inserted through the transaction's command after clearing
                            // the MovTrocas parameters. An error from this insert is ignored, so
                            // it never blocks the commit.
                            if (cod.Trim().Length == 0)
                            {
                                // inserir o lote
                                ccmdsqlserver.Parameters.Clear();
                                ccmdsqlserver.Parameters.Add("@Codigo", SqlDbType.VarChar, 20).Value = lote;
                                ccmdsqlserver.Parameters.Add("@Descricao", SqlDbType.VarChar, 30).Value = lote;
                                ccmdsqlserver.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = data_validade;
                                ccmdsqlserver.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = data_fabrico;
                                ccmdsqlserver.Parameters.Add("@Observa", SqlDbType.Text).Value = "";
                                ccmdsqlserver.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                                ccmdsqlserver.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                                ccmdsqlserver.Parameters.Add("@Bloqueado", SqlDbType.SmallInt).Value = 0;
                                ccmdsqlserver.Parameters.Add("@Saft_ArcNo", SqlDbType.Text).Value = "";

                                StringBuilder src = new StringBuilder();
                                src.Append("INSERT INTO tablotes (Codigo, Descricao, DataValidade, DataFabrico, Observa, Utilizador, DataSys, Produto, Bloqueado, Saft_ArcNo) VALUES (@Codigo, @Descricao, @DataValidade, @DataFabrico, @Observa, @Utilizador, getdate(), @Produto, @Bloqueado, @Saft_ArcNo) ");
                                ccmdsqlserver.CommandText = src.ToString();

                                try
                                {
                                    ccmdsqlserver.ExecuteNonQuery();
                                }
                                catch (Exception er)
                                {

                                }
                            }
                        }
                    }

                    // Clearing FEC right after the commit stops the catch below from rolling back.
                    // An exception in the MVO steps still returns an "exp_" message, even though
                    // the rows are already saved.
                    trm.Commit();
                    FEC = false;

                    // MVO Acertos
                    if (flgCtrlStk_Envio)
                    {
                        // After the commit, the MVO document is sent. If that succeeds, the
                        // service is started, and an empty answer from it means it started.
                        if (verifica.MVO_Envia(csqlsqlserver, verifica.gstrTipoSTKDevCli, strNumeroTocasCliente, strAnoComercial, utilizador, cliente, strIdMovPro))
                        {
                            string xx = verifica.MVO_LancaServico(csqlsqlserver, sqlServer, dbName, utilizador);
                            string strRetorno = "";
                            if (xx.Trim().Length == 0)
                            {
                                DateTime dtt = DateTime.Now;
                                // Polls every 2 seconds. "[OK]" ends the wait, any other text is
                                // saved with "<@>" turned into line breaks, and an empty answer
                                // keeps waiting. The time check follows each sleep, so about 31
                                // polls fit before the 60-second limit.
                                while (true)
                                {
                                    strRetorno = verifica.MVO_FechaDoc(csqlsqlserver, verifica.gstrTipoSTKDevCli, strNumeroTocasCliente, strAnoComercial, utilizador, cliente, produto, strIdMovPro);
                                    if (strRetorno.Trim().Equals("[OK]"))
                                    {
                                        break;
                                    }
                                    if (strRetorno.Trim().Length > 0)
                                    {
                                        strRetorno = strRetorno.Replace("<@>", "\r\n");
                                        // Replies are written through InsertRespostaMVO into the
                                        // local SQLite file that goes back to the caller, tagged
                                        // "01" for the client side.
                                        InsertRespostaMVO(csql, "01", strRetorno);
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(2000);
                                    TimeSpan ts = DateTime.Now - dtt;
                                    if (ts.TotalSeconds > 60)
                                    {
                                        InsertRespostaMVO(csql, "01", string.Format("Tempo de resposta expirado (MVO)!\nElimine o registo e tente mais tarde."));
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // When the service fails to start, its message is saved so the
                                // device can show it. The transaction is not touched because it is
                                // already committed.
                                InsertRespostaMVO(csql, "01", string.Format("{0}\r\nElimine o registo e tente mais tarde.", xx));
                            }
                        }
                    }
                    if (flgCtrlStk_Recolha)
                    {
                        // The supplier side follows the same send, start and poll sequence with
                        // tag "02". It has a shorter 35-second limit, about 18 polls, and no "<@>"
                        // replacement.
                        if (verifica.MVO_Envia(csqlsqlserver, verifica.gstrTipoSTKDevFor, strNumeroTocasFornecedor, strAnoComercial, utilizador, fornecedor, strIdMovPro_Fornecedor))
                        {
                            string xx = verifica.MVO_LancaServico(csqlsqlserver, sqlServer, dbName, utilizador);
                            string strRetorno = "";
                            if (xx.Trim().Length == 0)
                            {
                                DateTime dtt = DateTime.Now;
                                while (true)
                                {
                                    strRetorno = verifica.MVO_FechaDoc(csqlsqlserver, verifica.gstrTipoSTKDevFor, strNumeroTocasFornecedor, strAnoComercial, utilizador, fornecedor, produto, strIdMovPro_Fornecedor);
                                    if (strRetorno.Trim().Equals("[OK]"))
                                    {
                                        break;
                                    }
                                    if (strRetorno.Trim().Length > 0)
                                    {
                                        InsertRespostaMVO(csql, "02", strRetorno);
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(2000);
                                    TimeSpan ts = DateTime.Now - dtt;
                                    if (ts.TotalSeconds > 35)
                                    {
                                        InsertRespostaMVO(csql, "02", string.Format("Tempo de resposta expirado (MVO)!\nElimine o registo e tente mais tarde."));
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                InsertRespostaMVO(csql, "02", string.Format("{0}\r\nElimine o registo e tente mais tarde.", xx));
                            }
                        }
                    }
                }
                catch (Exception exptemp)
                {
                    // Before the commit, any exception rolls back. After the commit, FEC is false
                    // and nothing is undone.
                    if (FEC) trm.Rollback();
                    //Destruir Objectos Criados
                    ccmdsql.Dispose();
                    csql.Close();
                    csql.Dispose();
                    ccmdsqlserver.Dispose();
                    //Fecho das conexões
                    csqlsqlserver.Close();
                    csqlsqlserver.Dispose();
                    csqlsqlserver_auxDoc.Close();
                    csqlsqlserver_auxDoc.Dispose();
                    csqlsqlserver_aux.Close();
                    csqlsqlserver_aux.Dispose();

                    return string.Format("exp_{0} {1}", "MovTrocas", exptemp.Message);
                }

                // Copiar da base de dados SQLServer para as tabelas da Base de Dados SQLite
                try
                {
                    // The duplicate check runs after the commit with the new row's identity. It is
                    // followed by a copy of every open MovTrocas row, not just the new one,
                    // ordered by NumRegisto, into the SQLite table.
                    CheckTrocas_Duplicados_Acumula(verifica, sqlServer, dbName, uid, pwd, csqlsqlserver, lastID, utilizador, vendedor_pda);
                    CSQLSQLite.SQLiteBulkInsert(csqlsqlserver, csql, string.Format("Select * from MovTrocas with(nolock) Where Fechado='N' Order By NumRegisto "), "MovTrocas", "", "", "", true);
                }
                catch (Exception expBulk)
                {
                    //Destruir Objectos Criados
                    ccmdsql.Dispose();
                    csql.Close();
                    csql.Dispose();
                    ccmdsqlserver.Dispose();
                    //Fecho das conexões
                    csqlsqlserver.Close();
                    csqlsqlserver.Dispose();
                    csqlsqlserver_auxDoc.Close();
                    csqlsqlserver_auxDoc.Dispose();
                    csqlsqlserver_aux.Close();
                    csqlsqlserver_aux.Dispose();

                    return string.Format("exp_{0} {1}", "MovTrocas", expBulk.Message);
                }

                // All connections are closed before the file is read. Closing csql ensures the
                // SQLite data is on disk and the file can be deleted.
                csqlsqlserver_auxDoc.Close();
                csqlsqlserver_auxDoc.Dispose();
                csqlsqlserver.Close();
                csqlsqlserver.Dispose();
                csqlsqlserver_aux.Close();
                csqlsqlserver_aux.Dispose();

                ccmdsql.Dispose();
                csql.Close();
                csql.Dispose();

                //devolver ficheiro para cliente
                string retorno = "";
                // Reads the whole file into memory. The Int32 cast limits it to sizes that fit an
                // array. Base64 turns every 3 bytes into 4 characters, so 3000 bytes become 4000
                // characters.
                FileStream fs = File.Open(LocalBDSQLite_NomeSemExtensao, FileMode.Open);
                Byte[] bteBlob = new Byte[fs.Length];
                fs.Read(bteBlob, 0, (Int32)fs.Length);
                retorno = Convert.ToBase64String(bteBlob);
                fs.Close();

                //Apagar o ficheiro auxiliar sqlite
                try
                {
                    // Deleting the temporary file is best effort. A failure is ignored and the
                    // Base64 result is still returned.
                    System.IO.File.Delete(LocalBDSQLite_NomeSemExtensao);
                }
                catch (Exception exptemp)
                {
                }

                return retorno;
            }
        }

        }
}
