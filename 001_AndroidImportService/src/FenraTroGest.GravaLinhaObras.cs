/*
 * Records one line against a work (obra): the line is checked, priced and then written as a stock
 * movement plus a matching movObra row. GravaLinhaObras reads the work, product, configuration,
 * client, prices and discounts through connRead. Its writes go through a command on conn, bound
 * either to the caller's transaction or to one it opens itself after the first two checks. The
 * result is a string: blank means the line was written or had already been imported, and any
 * refusal is a message prefixed with "exp_", returned after the method's own transaction has been
 * rolled back. A SqlException rolls back the own transaction and propagates; ObterValorTabIva is a
 * small scalar lookup used for the VAT table fields.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using HtmlAgilityPack;
using System.Web;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Takes the line data as strings plus quantities and prices. tipolancamento "S" marks a
        /// sale (Sinal 1) and any other value a return (Sinal -1), with "D" alone triggering the
        /// return control. identifica names an existing line to remove first, and recid is the
        /// import key checked against MovProduto for duplicates. When transExterna is given, this
        /// call writes inside the caller's transaction and never commits it. data must hold at
        /// least four characters, because its first four are used as the year.
        /// </summary>
        public string GravaLinhaObras(SqlConnection connRead, SqlConnection conn, string obra, string data, string armazem, string localizacao
         , string tipolancamento, string produto, string lote, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho
         , string comprimento, string fornecedor, decimal quantidade, string fase, string auto, string seccao, string observacoes, string utilizador, string vendedor
         , string outunicod, decimal outuniquant, decimal UPCompra, decimal UPCusto, decimal PReqPVenda, int atualizacustospdiversos, int produtodiversos, int produtoreq, string recid
         , string identifica, string saft_serialnumber, string extra, SqlTransaction transExterna = null, string numnotaservico = ""
         )
        {
            // stringReturn also carries the VerDatas result further down; on success that blank
            // value is what the method returns.
            string stringReturn = "";
            // obraexiste is set true only when the Obras query returns no row, and true leads to
            // the "Obra inexistente" refusal.
            bool obraexiste = false, fechada = false;
            string tlancar = "", tlancarDev = "";

            SqlCommand command = new SqlCommand();
            SqlDataReader dataReader;

            command.Connection = connRead;
            command.CommandText = "Select DataFim from Obras With (NoLock) Where numobra=@numobra";
            command.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;
            // A row whose DataFim is not blank marks the work as closed; a missing row sets
            // obraexiste instead.
            dataReader = command.ExecuteReader();

            if (dataReader.Read())
            {
                if (dataReader["DataFim"].ToString().Trim().Length > 0)
                {
                    fechada = true;
                }
            }
            else
            {
                obraexiste = true;
            }

            // The reader must be closed before the same connection runs another command.
            dataReader.Close();

            if (fechada)
            {
                stringReturn = "exp_Esta obra já se encontra fechada!\nNão pode efetuar lançamentos.";

                return stringReturn;
            }
            if (obraexiste)
            {
                stringReturn = "exp_Obra inexistente!";

                return stringReturn;
            }

            // Fills tlancar and tlancarDev, the movement types later used for sales and for
            // returns.
            TiposMov_Obras(connRead, obra, out tlancar, out tlancarDev);


            command.Parameters.Clear();

            DataTable dataTable = new DataTable();

            command = new SqlCommand();
            command.Connection = connRead;

            // The adapter holds this command object, so the text and parameter set just below are
            // what Fill runs.
            SqlDataAdapter mySqlDataAdapter = new SqlDataAdapter(command);

            // dataTable keeps this product row for the rest of the method. Rows[0] supplies the
            // VAT table and rate, description, unit, service flag, IRS rate, costs, SAF-T
            // settings, and the referencia and ForneceExterno fields.
            command.CommandText = "Select * from Produtos  with(nolock) Where Codigo=@codigo";
            command.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            mySqlDataAdapter.Fill(dataTable);
            if (dataTable.Rows.Count == 0)  //Nao existe artigo
            {
                stringReturn = "exp_Produto Inexistente!!";
                return stringReturn;
            }

            // The transaction starts only after the work and the product have been confirmed, so
            // those two refusals need no rollback. Every later refusal must roll back before
            // returning.
            // With a caller's transaction (transExterna, GravaLinhaObras_Ext_Trans) the writes join it
            // and the caller commits or rolls back; no transaction of its own is opened here.
            SqlTransaction sqlTransaction = (transExterna == null) ? conn.BeginTransaction() : null;

            // Reads keep going through connRead; the writes issued here through sqlCommand run on
            // conn inside the active transaction.
            SqlCommand sqlCommand = new SqlCommand();

            sqlCommand.Connection = conn;
            sqlCommand.Transaction = transExterna ?? sqlTransaction;

            // When identifica is filled, the existing line is passed to EliminaLinhaObra with the
            // transactional command. A later refusal that rolls back the own transaction therefore
            // also undoes that step.
            if (identifica.Trim().Length > 0)
            {
                EliminaLinhaObra(connRead, sqlCommand, obra, identifica, false);

                // Resets the command type to Text, since every following statement on sqlCommand
                // is plain SQL.
                sqlCommand.CommandType = CommandType.Text;
            }

            // saldoIni starts at zero and is built only in the return control. saldo is the
            // product's balance for this warehouse, location, lot and dimension values, and is
            // used only by the sale stock check.
            decimal saldoIni = 0,
                    saldo = SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, "", "", true);

            if (tipolancamento.Equals("S"))      //Idem na venda
            {
                //Controlo artigos a zero/negativo
                if (CtrlExistenciaProduto(connRead, produto, armazem))
                {
                    // Only when stock control applies to this product and warehouse is a sale
                    // larger than the balance refused; e.g. saldo 5 with quantidade 6 refuses, and
                    // quantidade 5 passes.
                    if (quantidade > saldo)
                    {
                        if (sqlTransaction != null) sqlTransaction.Rollback();

                        stringReturn = "exp_A T E N Ç Ã O ! Existência inferior à digitada.";

                        return stringReturn;
                    }
                }
            }

            DataTable dtControlo = new DataTable();

            command = new SqlCommand();
            command.Connection = connRead;

            mySqlDataAdapter = new SqlDataAdapter(command);

            // A work can have several rows for the same Auto; only the first returned row's
            // AutoFechado is checked.
            command.CommandText = "select AutoFechado from movobra With (NoLock) where NumObra=@numobra and Auto=@auto";
            command.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;
            command.Parameters.Add("@auto", SqlDbType.VarChar, 10).Value = auto;
            mySqlDataAdapter.Fill(dtControlo);

            if (dtControlo.Rows.Count > 0)
            {
                if (MainMod.drint(dtControlo.Rows[0]["AutoFechado"]) == 1)
                {
                    if (sqlTransaction != null) sqlTransaction.Rollback();

                    stringReturn = "exp_Não pode efectuar lançamentos para este Auto porque este já se encontra encerrado.";

                    return stringReturn;
                }
            }


            // A false result refuses the line with the message that this unit only accepts unit
            // quantities.
            if (!ControlaUnidades(connRead, "", quantidade, produto, "V", "", false))
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_" + "Esta Unidade apenas permite a movimentação de quantidades unitárias.";
                return stringReturn;
            }

            // A non-blank result from VerDatas is a refusal for this date and warehouse and is
            // returned with the "exp_" prefix; a blank result lets the method go on.
            stringReturn = VerDatas(data, armazem, connRead);
            if (stringReturn.Trim().Length > 0)
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                return "exp_" + stringReturn;
            }

            // The assembly price starts at zero and takes the TabPrecoMonta value if one exists.
            // It is then replaced by the work's provision row for the product when that exists;
            // e.g. TabPrecoMonta 8 and a provision of 10 give 10.
            decimal precoMonta = 0;
            command.Parameters.Clear();
            command.CommandText = " Select PrecoMonta from TabPrecoMonta With (NoLock) where Produto=@produto";
            command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;

            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                precoMonta = MainMod.drdecimal((dataReader["PrecoMonta"]));
            }
            dataReader.Close();

            command.Parameters.Clear();
            command.CommandText = " Select PrecoMonta from MovObraProvisao With (NoLock) where numobra=@obra and produto=@produto";
            command.Parameters.Add("@obra", SqlDbType.VarChar, 10).Value = obra;
            command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;

            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                precoMonta = MainMod.drdecimal((dataReader["PrecoMonta"]));
            }
            dataReader.Close();

            // A recid already present as identifica in MovProduto means this record was imported
            // before. The own transaction is rolled back and the blank return reads like success
            // to the caller, so a repeated import writes nothing.
            if (recid.Trim().Length > 0)
            {
                command.Parameters.Clear();
                command.CommandText = " Select NumRegisto from MovProduto With (NoLock) where identifica=@identifica";
                command.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = recid;


                dataReader = command.ExecuteReader();
                if (dataReader.Read()) //Check if this process is already in MovProduto. 
                {
                    dataReader.Close();

                    if (sqlTransaction != null) sqlTransaction.Rollback();

                    stringReturn = "";

                    return stringReturn;
                }
                dataReader.Close();
            }

            command.Parameters.Clear();
            // Every ConfigObras flag defaults to zero when the table has no row; only the first
            // row is read.
            int CfgControDevol = 0,
                CfgControlo = 0,
                ControlaValExecucao = 0,
                PrecoProvisao = 0,
                PrDescontoOrcamento = 0;
            string PapelAutos = "", Produto1 = "", Produto2 = "";

            command = new SqlCommand();
            command.Connection = connRead;
            command.CommandText = "Select * from ConfigObras with(nolock) ";
            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                CfgControDevol = MainMod.drint(dataReader["ControlaDevol"]);
                CfgControlo = MainMod.drint(dataReader["TipoControlo"]);
                ControlaValExecucao = MainMod.drint(dataReader["ControlaValExecucao"]);
                PrecoProvisao = MainMod.drint(dataReader["PrecoProvisao"]);
                PrDescontoOrcamento = MainMod.drint(dataReader["PrecoDescontoOrcamento"]);
                PapelAutos = dataReader["PapelAutos"].ToString();
                Produto1 = dataReader["produto1"].ToString();
                Produto2 = dataReader["produto2"].ToString();
            }
            dataReader.Close();

            //Ver Totais do orçamento (Valores)
            string cliente = "", TipoPrevisto = "";
            decimal Original = 0, Debitado = 0, Disponivel = 0;
            // Total is the work's current priced value as computed by CalculoValObra, and it is
            // the base for the budget-value checks further down.
            decimal Total = CalculoValObra(connRead, obra, "Preco", "", 0, 0, 0, 0, "", "", "", 0, 0, "");
            command = new SqlCommand();
            command.Connection = connRead;
            command.CommandText = "Select * from Obras With (NoLock) Where numobra=@numobra";
            command.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;

            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                cliente = dataReader["Cliente"].ToString();
                // Original is the budget plus its revision, e.g. 1000 + 200 = 1200, and it is the
                // ceiling used by the budget-value control.
                Original = MainMod.drdecimal(dataReader["orcamentado"]) + MainMod.drdecimal(dataReader["revisao"]);
                Debitado = MainMod.drdecimal(dataReader["ValorDebitado"]);
                if (Original > 0)
                {
                    Disponivel = Original - Debitado;
                }
                else
                { Disponivel = Total - Debitado; }
                TipoPrevisto = dataReader["TipoPrevisto"].ToString();
            }
            else
            {
                // The work is read again here for its client and budget fields; a missing row at
                // this point is refused after rollback.
                dataReader.Close();

                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_Obra Inexistente!";
                return stringReturn;
            }
            dataReader.Close();

            DataTable cliTable = new DataTable();

            command = new SqlCommand();
            command.Connection = connRead;

            mySqlDataAdapter = new SqlDataAdapter(command);

            command.CommandText = "Select * from Clientes With (NoLock) Where Codigo=@codigo";
            // cliTable keeps the client row so its IRS flag can be read when the stock movement is
            // built.
            command.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = cliente;
            mySqlDataAdapter.Fill(cliTable);

            if (cliTable.Rows.Count == 0)  //Nao existe Cliente
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_Cliente Inexistente!!";
                return stringReturn;
            }

            //Controlo de Devoluções
            if (CfgControDevol == 1 && tipolancamento.Equals("D"))
            {
                // For returns, this sums the net quantity already moved for this product and lot
                // on the work, using each row's Sinal. For example, rows of 10 (Sinal 1) and 3
                // (Sinal -1) give 7, so a return of 8 is refused and a return of 7 passes. With no
                // rows at all, the return is refused outright.
                dtControlo = new DataTable();
                command = new SqlCommand();
                command.Connection = connRead;
                mySqlDataAdapter = new SqlDataAdapter(command);

                command.CommandText = "select Produto,tipo,Quantidade,Sinal from MovObra With (NoLock) where produto=@produto and NumObra=@numobra and Lote=@lote ";
                command.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;
                command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                command.Parameters.Add("@lote", SqlDbType.VarChar, 20).Value = lote;
                mySqlDataAdapter.Fill(dtControlo);

                if (dtControlo.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtControlo.Rows)
                    {
                        if (MainMod.drint(dr["Sinal"]) == 1)
                        {
                            saldoIni += MainMod.drdecimal(dr["Quantidade"]);
                        }
                        else
                        {
                            saldoIni -= MainMod.drdecimal(dr["Quantidade"]);
                        }
                    }
                    if (saldoIni < quantidade)
                    {
                        if (sqlTransaction != null) sqlTransaction.Rollback();

                        stringReturn = "exp_" +
                        String.Format("Não pode lançar esta quantidade porque ultrapassou a quantidade lançada    ({0})",
                        MainMod.FDNum(saldoIni, m_gintCasaDecQuant));
                        return stringReturn;
                    }
                }
                else
                {
                    if (sqlTransaction != null) sqlTransaction.Rollback();

                    stringReturn = "exp_" + String.Format("Não pode Lançar esta Devolução\nPorque este Produto não deu qualquer Saída.");
                    return stringReturn;
                }
            }
            //Fim Controlo Devoluções

            decimal UPTab = 0,
            PrecoLiquido = 0,
            LprDesc1 = 0, LprDesc2 = 0, LprDesc3 = 0, Desc1Tab = 0, Desc2Tab = 0, Desc3Tab = 0, valIva = 0, sTotal = 0,
            controVal = 0, TotLiquido = 0, TotValDesc1 = 0, TotValDesc2 = 0, TotValDesc3 = 0, PreOb = 0;
            string tabIva = "", PO = "", Promocao = "";
            int prioridade = 0;

            // Refuses the line when the quantity would go past what the work's budget allows for
            // this product.
            if (!Ver_Produto_no_Orcamento(connRead, obra, produto, quantidade, tipolancamento, 0))
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_" + "Já Ultrapassou a Quantidade definida no Orçamento!";
                return stringReturn;
            }

            // This check runs after earlier lookups have already used data; data.Substring(0, 4)
            // later takes its year.
            if (data.Trim().Length == 0)
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_Tem que definir a data do lançamento!";
                return stringReturn;
            }

            UPTab = 0; PrecoLiquido = 0;


            string SRetPrecoVenda = "";
            tabIva = "";
            // The product's sale VAT table, rate and included flag are the defaults. They are
            // replaced below by the client's equivalent table when ClientesTabIva returns one.
            string IvaTab = dataTable.Rows[0]["IvaTabVenda"].ToString();
            tabIva = IvaTab;

            decimal IvaTaxa = MainMod.drdecimal(dataTable.Rows[0]["IvaTaxaVenda"]);
            // EhIncluido 1 means prices on this VAT table include VAT. ObterValorTabIva returns
            // DBNull when the table code has no row, and that value is then passed to
            // MainMod.drint.
            int EhIncluido = MainMod.drint(ObterValorTabIva(connRead, "Select incluido from tabiva With (NoLock) where codigo=@codigo", IvaTab));

            string tabIvaEquivalente = "";
            tabIvaEquivalente = ClientesTabIva(connRead, cliente, IvaTab, armazem);
            if (tabIvaEquivalente.Trim().Length > 0)
            {
                IvaTaxa = MainMod.drdecimal(ObterValorTabIva(connRead, "Select taxa from tabiva With (NoLock) where codigo=@codigo", tabIvaEquivalente));
                tabIva = tabIvaEquivalente;
                EhIncluido = MainMod.drint(ObterValorTabIva(connRead, "Select incluido from tabiva With (NoLock) where codigo=@codigo", tabIvaEquivalente));
            }


            // In the price chain, each later step that applies overrides the earlier one and sets
            // UPTab to the same value. The base is PReqPVenda for the two configured products or a
            // diverse product; otherwise it comes from the work's price lookup, which also fills
            // SRetPrecoVenda. After that come the discount table, the provision, the budget
            // document and the composicao row.
            if (Produto2.Equals(produto) || Produto1.Equals(produto) || produtodiversos == 1)
            {
                PrecoLiquido = PReqPVenda;
            }
            else
            {
                PrecoLiquido = GET_PrecosProdutos_OBRAS_cur(connRead, obra, produto, false, ref SRetPrecoVenda);
            }

            UPTab = PrecoLiquido;


            string DescTabIvaN = "";
            LprDesc1 = 0;
            LprDesc2 = 0;
            LprDesc3 = 0;

            Desc1Tab = 0;
            Desc2Tab = 0;
            Desc3Tab = 0;

            // Discounts follow the same pattern. First come the client's product discounts, then
            // quantity discounts when GET_DescontosProQuant returns true, then the discount table
            // when PO is "D" or "T", and finally the budget document.
            GET_DescontosProdutos("C", cliente, produto, TipoPrevisto, PrecoLiquido, ref Desc1Tab, ref Desc2Tab, ref Desc3Tab, connRead);

            decimal nvProdDesc1, nvProdDesc2, nvProdDesc3;
            nvProdDesc1 = 0;
            nvProdDesc2 = 0;
            nvProdDesc3 = 0;
            if (GET_DescontosProQuant(connRead, cliente, produto, quantidade, out nvProdDesc1, out nvProdDesc2, out nvProdDesc3, out _))
            {
                Desc1Tab = nvProdDesc1;
                Desc2Tab = nvProdDesc2;
                Desc3Tab = nvProdDesc3;
            }

            PO = "";
            Promocao = "";
            prioridade = 0;
            // The discount table lookup uses the sale movement type for sales and the return type
            // otherwise. PO decides what it overrides: "P" the price, "D" the discounts, "T" both.
            if (tipolancamento.Equals("S"))  //Venda
            {
                VerTabDescontos(connRead, cliente, produto, armazem, data, out DescTabIvaN, out PreOb, out LprDesc1, out LprDesc2, out LprDesc3, out PO, out Promocao, tlancar, "", out prioridade, "");
            }
            else
            {
                VerTabDescontos(connRead, cliente, produto, armazem, data, out DescTabIvaN, out PreOb, out LprDesc1, out LprDesc2, out LprDesc3, out PO, out Promocao, tlancarDev, "", out prioridade, "");
            }

            if (PO.Equals("P") || PO.Equals("T"))
            {
                PrecoLiquido = PreOb;
                UPTab = PrecoLiquido;
            }

            if (PO.Equals("D") || PO.Equals("T"))
            {
                Desc1Tab = LprDesc1;
                Desc2Tab = LprDesc2;
                Desc3Tab = LprDesc3;
            }

            // With provision prices on, the price is the provision's Preco minus its PrecoMonta.
            // It is grossed up by the provision's rate when its VAT table includes VAT; e.g. 120 -
            // 20 = 100 at 23% gives 123.
            if (PrecoProvisao == 1)
            {
                command.Parameters.Clear();
                command.Connection = connRead;
                command.CommandText = "Select Preco,precoMonta,IvaTab,ValorIva,IvaTaxa from MovObraProvisao With (NoLock) where NumObra=@obra and Produto=@produto";
                command.Parameters.Add("@obra", SqlDbType.VarChar, 10).Value = obra;
                command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;

                DataTable provTable = new DataTable();
                mySqlDataAdapter = new SqlDataAdapter(command);
                mySqlDataAdapter.Fill(provTable);
                if (provTable.Rows.Count > 0)
                {
                    if (ResultaCampo("TabIva", "Incluido", "Codigo", provTable.Rows[0]["IvaTab"].ToString(), "", connRead).ToString().Equals("1"))
                    {
                        PrecoLiquido = (MainMod.drdecimal(provTable.Rows[0]["Preco"]) - MainMod.drdecimal(provTable.Rows[0]["PrecoMonta"])) * (1 + (MainMod.drdecimal(provTable.Rows[0]["IvaTaxa"]) / 100));
                    }
                    else
                    {
                        PrecoLiquido = MainMod.drdecimal(provTable.Rows[0]["Preco"]) - MainMod.drdecimal(provTable.Rows[0]["PrecoMonta"]);
                    }

                    UPTab = PrecoLiquido;
                }
            } //Fim Controlo Preço de Provisão

            if (PrDescontoOrcamento == 1)
            {
                command.Parameters.Clear();
                command.Connection = connRead;
                command.CommandText = "Select NumeroDocOrcamento,AnoDocOrcamento from Obras With (NoLock) where NumObra=@obra ";
                command.Parameters.Add("@obra", SqlDbType.VarChar, 10).Value = obra;

                DataTable obrTable = new DataTable();
                mySqlDataAdapter = new SqlDataAdapter(command);
                mySqlDataAdapter.Fill(obrTable);
                if (obrTable.Rows.Count > 0)
                {
                    command.Parameters.Clear();
                    command.CommandText = "Select Preco,Desconto1,Desconto2,Desconto3 from MovOrcamentoProdutos With (NoLock) where NumeroDoc=@numerodoc and AnoDoc=@anodoc  and Produto=@produto";
                    command.Parameters.Add("@numerodoc", SqlDbType.VarChar, 8).Value = obrTable.Rows[0]["NumeroDocOrcamento"];
                    command.Parameters.Add("@anodoc", SqlDbType.VarChar, 4).Value = obrTable.Rows[0]["AnoDocOrcamento"];
                    command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;

                    SqlDataReader datReader = command.ExecuteReader();
                    if (datReader.Read())
                    {
                        // The budget price is stored without VAT, so on a VAT-inclusive table it
                        // is grossed up here and the division further down brings it back: 100 at
                        // 23% becomes 123, then 100 again.
                        if (EhIncluido == 1)
                        {
                            PrecoLiquido = MainMod.drdecimal(datReader["Preco"]) * (1 + (IvaTaxa / 100));
                        }
                        else
                        {
                            PrecoLiquido = MainMod.drdecimal(datReader["Preco"]);
                        }
                        UPTab = PrecoLiquido;

                        Desc1Tab = MainMod.drdecimal(datReader["Desconto1"]);
                        Desc2Tab = MainMod.drdecimal(datReader["Desconto2"]);
                        Desc3Tab = MainMod.drdecimal(datReader["Desconto3"]);
                    }
                    datReader.Close();
                }
            }  //Fim Preço descontos do Orcamento

            bool PrecoVigora = false;

            command.Parameters.Clear();
            // The composicao row applies when the date lies between DataInicial and Datafinal or
            // both are empty. ArmazensConsiderar must also be empty or contain the warehouse code
            // as a substring. Only the first row is read.
            command.CommandText = "select valorfinal,PrecoVigora,InibirMensagemAviso,ArmazensConsiderar from composicao with (nolock) where produto=@produto and ((DataInicial<=@data and Datafinal>=@data) or (DataInicial='' and Datafinal=''))";
            command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            command.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = data;

            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                if (dataReader["ArmazensConsiderar"].ToString().Length == 0 || dataReader["ArmazensConsiderar"].ToString().Contains(armazem))
                {
                    // The local PrecoVigora becomes true when the column value is 0, and
                    // valorfinal then replaces the price.
                    if (MainMod.drint(dataReader["PrecoVigora"]) == 0)
                    {
                        PrecoLiquido = MainMod.drdecimal(dataReader["valorfinal"]);
                        UPTab = PrecoLiquido;
                        PrecoVigora = true;
                    }
                }
            }

            dataReader.Close();

            // The client's aggravation rate is applied only to a price taken from composicao.
            if (PrecoVigora)
            {
                PrecoLiquido = TaxaAgravamento_cur(connRead, cliente, PrecoLiquido);
                UPTab = PrecoLiquido;
            }


            decimal iliquido = 0;

            // Colocar o PreçoLiquido
            if (EhIncluido == 1) // Se o preço é com Iva
            {
                // On VAT-inclusive tables the net price is extracted here: 123 at 23% gives 100.
                // UPTab keeps the undivided value.
                PrecoLiquido = PrecoLiquido / (1 + (IvaTaxa / 100));
            }
            else
            {
                iliquido = PrecoLiquido;
            }

            // Rounded to m_gintCasaDecPreco decimals; every value computed below starts from this
            // rounded net price.
            PrecoLiquido = MainMod.ArredondaVal(PrecoLiquido, m_gintCasaDecPreco);

            // The direction of the line is carried by Sinal, not by the sign of the quantity; the
            // return control above compared the value from before this step.
            quantidade = Math.Abs(quantidade);
            precoMonta = Math.Abs(precoMonta);

            valIva = 0;
            sTotal = 0;
            // The gross value before discounts includes the assembly price: e.g. quantity 2, net
            // price 100 and assembly 10 give 220.
            controVal = quantidade * (PrecoLiquido + precoMonta);	// 1 - Valor Inicial

            // Arredondamento Nivel 1
            sTotal = Arredonda_Valores(connRead, "C", cliente, controVal, TipoArredondamento.ValorProdutos_Iliquido);

            // Discounts cascade, each taken from what is left after the previous ones. With 220
            // and discounts of 10, 5 and 0: TotValDesc1 is 22, TotValDesc2 is 198 × 5 / 100 = 9.9,
            // and TotValDesc3 is 0.
            TotValDesc1 = sTotal * Desc1Tab / 100;
            TotValDesc2 = ((sTotal - TotValDesc1) * Desc2Tab) / 100;
            TotValDesc3 = (sTotal - (TotValDesc1 + TotValDesc2)) * Desc3Tab / 100;

            // TotLiquido holds the rounded total discount (31.9 in the example), not a net value;
            // the net value is sTotal - TotLiquido.
            TotLiquido = Arredonda_Valores(connRead, "C", cliente, TotValDesc1 + TotValDesc2 + TotValDesc3, TipoArredondamento.ValorProdutos_Desconto);

            // VAT is charged on the net value: 23% of 220 - 31.9 = 188.1 gives 43.263 before
            // rounding.
            valIva = IvaTaxa * (sTotal - TotLiquido) / 100;
            valIva = Arredonda_Valores(connRead, "C", cliente, valIva, TipoArredondamento.ValorProdutos_IVA);


            // For a VAT-inclusive price with no discount, the values are recomputed from UPTab.
            // The line total then equals quantity times the inclusive price, with VAT as the
            // remainder: 2 × 123 = 246, net 200, VAT 46.
            if (EhIncluido == 1 && TotLiquido == 0)
            {
                decimal TotNovo = quantidade * (UPTab + precoMonta);
                sTotal = TotNovo / (1 + (IvaTaxa / 100));
                sTotal = Arredonda_Valores(connRead, "C", cliente, sTotal, TipoArredondamento.ValorProdutos_Iliquido);

                valIva = (TotNovo - sTotal) - 0;
                valIva = Arredonda_Valores(connRead, "C", cliente, valIva, TipoArredondamento.ValorProdutos_IVA);
            }

            // valorBrutoLinha is the gross line value: the value after discounts plus VAT.
            decimal valorBrutoLinha = sTotal - TotLiquido + valIva;

            // With value control on, only sales are checked. Modes 0 and 1 compare Total plus the
            // line's gross value with Original, while mode 2 leaves VAT out; e.g. Total 1150 and a
            // gross line of 60 against an Original of 1200 is refused. When Original is 0, any
            // positive addition exceeds it.
            if (ControlaValExecucao == 1)
            {
                if ((CfgControlo == 1) || (CfgControlo == 0)) //Consumos/Trabalhos
                {
                    //Controlo económico Consumos/Trabalhos
                    //Controlo orçamental sobre toda a conta da obra

                    //Venda
                    if (tipolancamento.Equals("S"))
                    {
                        //Orcamento
                        if ((Total + valorBrutoLinha) > Original)
                        {
                            if (sqlTransaction != null) sqlTransaction.Rollback();

                            stringReturn = String.Format("exp_Já atingiu o valor Orçamentado!{0}Não pode lançar mais nada.", "\n");
                            return stringReturn;
                        }
                    }
                }
                if (CfgControlo == 2) //Orcamental
                {
                    //Controlo orçamental (verificar consoante tipo de movimento associado, se é para descontar ou não)

                    //Venda
                    if (tipolancamento.Equals("S"))
                    {
                        //Orcamento
                        if (Total + (valorBrutoLinha - valIva) > Original)
                        {
                            if (sqlTransaction != null) sqlTransaction.Rollback();

                            stringReturn = String.Format("exp_Já atingiu o valor Orçamentado!{0}Não pode lançar mais nada.", "\n");
                            return stringReturn;
                        }
                    }
                }
            } //Fim Controlo

            // A false result refuses the line with the below-cost message; the check is called
            // with tlancar for both sales and returns.
            if (!VerificaPrecos_bln(connRead, produto, PrecoLiquido, Desc1Tab, Desc2Tab, Desc3Tab, tlancar, cliente, armazem))
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_O Preço Líquido do lançamento é inferior ao Preço de Custo.";
                return stringReturn;
            }

            // TipoMov chooses between the two types from TiposMov_Obras; the stock movement, the
            // document number and movObra Tipo all use it.
            string TipoMov = "";
            if (tipolancamento.Equals("S"))
            {
                TipoMov = tlancar;
            }
            else
            {
                TipoMov = tlancarDev;
            }


            String AfectaStock = "";

            // The movement type's afectastk is passed on to the stock movement; a movement type
            // missing from tabtipomov refuses the line.
            command.Parameters.Clear();
            command.CommandText = "select afectastk from tabtipomov With (NoLock) where codigo=@codigo";
            command.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = TipoMov;

            dataReader = command.ExecuteReader();
            bool existeReg = false;
            if (dataReader.Read())
            {
                existeReg = true;
                AfectaStock = dataReader["afectastk"].ToString();
            }

            dataReader.Close();

            if (!existeReg)
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                stringReturn = "exp_A T E N Ç Ã O ! Verifique as configurações (Tipo de Movimento)";
                return stringReturn;
            }

            // D1 to D8 are the dimension values, and PSeccao is their concatenation. When the
            // product's referencia field is not "1", the supplier dimension becomes the product's
            // ForneceExterno and PSeccao is cleared. D8 is what goes to both MovProduto and
            // movObra Fornecedor.
            string D1 = estacao, D2 = sexo, D3 = referencia, D4 = modelo, D5 = cor, D6 = tamanho, D7 = comprimento, D8 = fornecedor;
            string PSeccao = D1 + D2 + D3 + D4 + D5 + D6 + D7 + D8;

            if (!dataTable.Rows[0]["referencia"].ToString().Equals("1"))
            {
                D8 = dataTable.Rows[0]["ForneceExterno"].ToString();
                PSeccao = "";
            }

            string IvaTaxagener = "";
            // "P" marks a discount-table price flagged by DescTabIvaN. Otherwise the last digit, 1
            // to 7, of SRetPrecoVenda is used. Anything else gives "D", including the empty value
            // left when the base price came from PReqPVenda.
            if (DescTabIvaN.Equals("S"))
            {
                IvaTaxagener = "P";
            }
            else
            {
                if (SRetPrecoVenda.EndsWith("1")) IvaTaxagener = "1";
                if (SRetPrecoVenda.EndsWith("2")) IvaTaxagener = "2";
                if (SRetPrecoVenda.EndsWith("3")) IvaTaxagener = "3";
                if (SRetPrecoVenda.EndsWith("4")) IvaTaxagener = "4";
                if (SRetPrecoVenda.EndsWith("5")) IvaTaxagener = "5";
                if (SRetPrecoVenda.EndsWith("6")) IvaTaxagener = "6";
                if (SRetPrecoVenda.EndsWith("7")) IvaTaxagener = "7";
                if (IvaTaxagener.Trim().Length == 0) IvaTaxagener = "D";
            }

            // From here on, PrecoLiquido includes the assembly price (e.g. 100 + 10 = 110), and
            // that is the price written to MovProduto and movObra; sTotal already included it.
            if (precoMonta > 0)
            {
                PrecoLiquido = PrecoLiquido + precoMonta;
            }

            string Dataf = "", Validade = "";
            command.Parameters.Clear();
            // The lot dates stay empty when the lot is not found for this product.
            command.CommandText = "Select DataValidade,DataFabrico from TabLotes With (NoLock) Where Codigo=@codigo and produto=@produto";
            command.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = lote;
            command.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;

            dataReader = command.ExecuteReader();
            if (dataReader.Read())
            {
                Dataf = dataReader["DataFabrico"].ToString();
                Validade = dataReader["DataValidade"].ToString();
            }

            dataReader.Close();

            decimal TaxaIRSProd = 0;
            string nDoc = "";
            // The next document number is read on connRead with no transaction; the Update further
            // down only moves UltNumero forward.
            nDoc = ProximoNumTabTipoMov(connRead, null, TipoMov, data);

            // Only SqlException is caught; it rolls back the own transaction and is rethrown.
            try
            {
                TAjudaMovPro UTiliMovStock = new TAjudaMovPro();

                TaxaIRSProd = MainMod.drdecimal(dataTable.Rows[0]["TaxaIRS"]);
                // IRS applies only to service products for clients flagged clienteirs. The base is
                // the net value sTotal - TotLiquido; e.g. 188.1 at 25% gives 47.025 before
                // rounding to m_gintCasaDec decimals.
                if (dataTable.Rows[0]["Servico"].ToString().Equals("1") && MainMod.drint(cliTable.Rows[0]["clienteirs"]) == 1)
                {
                    UTiliMovStock.curTaxaIRS = TaxaIRSProd;
                    UTiliMovStock.curIncidIRS = sTotal - TotLiquido;
                    UTiliMovStock.curValorIRS = MainMod.ArredondaVal(((sTotal - TotLiquido) * TaxaIRSProd / 100), m_gintCasaDec, 1);
                }
                else
                {
                    UTiliMovStock.curTaxaIRS = 0;
                    UTiliMovStock.curIncidIRS = 0;
                    UTiliMovStock.curValorIRS = 0;
                }

                UTiliMovStock.strLote = lote;
                UTiliMovStock.strPDataFabrico = MainMod.PData(Dataf);
                UTiliMovStock.strPDataValidade = MainMod.PData(Validade);
                UTiliMovStock.curValorIliq = sTotal;
                UTiliMovStock.strNumControlo = "";
                UTiliMovStock.strRotura = "";
                UTiliMovStock.intOrdem_EDI = 0;
                UTiliMovStock.curPaletes = 0;
                UTiliMovStock.curPecas = 0;
                UTiliMovStock.blnBonus = false;
                UTiliMovStock.strPromocao = PO;
                UTiliMovStock.Identifica = recid;
                UTiliMovStock.strUtilizador = m_gstrUtilizador;

                // The work reference is added once; text that already starts with it is left as it
                // is.
                if (!observacoes.StartsWith("Ref. à Obra nº"))
                {
                    observacoes = string.Format("Ref. à Obra nº {0} {1}", obra, observacoes);
                }

                decimal strMovProdutoTOT = 0,
                        strMovProdutoTOTILiq = 0,
                        strMovProdutoTOTIva = 0;

                // Writes the stock movement through sqlCommand, with the year from
                // data.Substring(0, 4) and the dimension array; a false result refuses the line.
                // UTiliMovStock is passed by ref, and its lngRetornaNumRegistoMovProduto is read
                // afterwards for the cost update and the tax calculation.
                if (!LancLinhasMovPro(connRead, sqlCommand, "Obras", produto, dataTable.Rows[0]["Descricao"].ToString(), TipoMov,
                          nDoc, data.Substring(0, 4), data, PrecoLiquido, quantidade, 0, 0, 0, 0, 0,
                          tabIva, IvaTaxa, valIva, Desc1Tab, Desc2Tab, Desc3Tab, TotValDesc1, TotValDesc2, TotValDesc3, 0, TotLiquido, 0, 0,
                          IvaTaxagener, UPTab, 0, cliente, "C", dataTable.Rows[0]["UnidadeVenda"].ToString(), vendedor, armazem, "NA", "NA",
                          AfectaStock, "NA", "ST", "", "", 0, "", "", "",
                          new string[]{D1, D2, D3, D4, D5, D6, D7, D8}, observacoes,
                          PSeccao, "S", (produtodiversos == 1) ? "S" : "N",
                          localizacao, outunicod, outuniquant, "",
                          m_gstrCambio, 1, "",
                          ref UTiliMovStock, out strMovProdutoTOT, out strMovProdutoTOTILiq, out strMovProdutoTOTIva,
                          false, "", "", false, ""
                          ))
                {
                    if (sqlTransaction != null) sqlTransaction.Rollback();

                    stringReturn = "exp_Não Foi Possivel Lançar este lançamento (Verifique a Existência) !";
                    return stringReturn;
                }

                // The SAF-T serial number depends on the product's setting. "Fixo" takes the
                // product's Saft_SerialNumberT and "NoLanca" the caller's saft_serialnumber.
                // "Referencia", "Modelo" and "Cor" take the D3, D4 and D5 dimensions, "Lote" takes
                // the lot, and any other setting leaves it blank.
                string tipo = dataTable.Rows[0]["Saft_SerialNumber"].ToString();

                string tipoTransporte = dataTable.Rows[0]["Saft_SerialNumberT"].ToString();

                string strSaftSerialNumber2 = "";
                if (tipo.Equals("Fixo"))
                {
                    strSaftSerialNumber2 = tipoTransporte;
                }
                else if (tipo.Equals("NoLanca"))
                {
                    strSaftSerialNumber2 = saft_serialnumber;
                }
                else if (tipo.Equals("Referencia"))
                {
                    strSaftSerialNumber2 = D3;
                }
                else if (tipo.Equals("Modelo"))
                {
                    strSaftSerialNumber2 = D4;
                }
                else if (tipo.Equals("Cor"))
                {
                    strSaftSerialNumber2 = D5;
                }
                else if (tipo.Equals("Lote"))
                {
                    strSaftSerialNumber2 = lote;
                }

                // Stores the movement's extra data, keyed by type, number, year and import
                // identifier, together with the chosen serial number.
                LancLinhasMovProOutrosDados(connRead, command, TipoMov, nDoc, data.Substring(0, 4), UTiliMovStock.Identifica, strSaftSerialNumber2, "");

                sqlCommand.Parameters.Clear();
                sqlCommand.CommandType = CommandType.Text;
                // The condition UltNumero<@numero keeps the counter from moving back when a higher
                // number is already stored.
                sqlCommand.CommandText = "Update TabTipoMov set UltNumero=@numero where Codigo=@tipo and UltNumero<@numero";
                sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = nDoc;
                sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                sqlCommand.ExecuteNonQuery();


                // Only a diverse product with cost updating on gets the caller's purchase and cost
                // prices written onto the MovProduto record just created.
                if (produtodiversos == 1 && atualizacustospdiversos == 1)
                {
                    sqlCommand.Parameters.Clear();
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.Parameters.Add("@pcusto", SqlDbType.Money).Value = UPCusto;
                    sqlCommand.Parameters.Add("@pcompra", SqlDbType.Money).Value = UPCompra;
                    sqlCommand.Parameters.Add("@pmcusto", SqlDbType.Money).Value = UPCusto;
                    sqlCommand.Parameters.Add("@numregisto", SqlDbType.Int).Value = UTiliMovStock.lngRetornaNumRegistoMovProduto;

                    sqlCommand.CommandText = "Update MovProduto set UPCompra=@pcompra,UPCusto=@pcusto,PMCusto=@pcusto where NumRegisto=@numregisto";

                    sqlCommand.ExecuteNonQuery();
                }


                StringBuilder stringBuilder = new StringBuilder();
                
                // The movObra row mirrors the stock line. Preco is the net price with assembly,
                // ValorIliq the pre-discount value, and PrecoAplicado the undivided UPTab. DataSys
                // takes the server time from getdate().
                stringBuilder.Append("INSERT INTO movObra (");
                stringBuilder.Append(" NumObra, Produto, DescProduto, Armazem, Data, Tipo, Numero, Quantidade, Preco, Desc1, ValorDesc1, Desc2, ValorDesc2, Desc3, ValorDesc3, IvaTab, IvaTaxa, ValorIva, Observa, Imprimir, ");
                stringBuilder.Append(" ProdutoServico, ProdutoReq, ObsReq, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor, PrecoMCusto, UltPrecoCusto, Utilizador, DataSys, HorarioEmp,");
                stringBuilder.Append(" TaxaIRS, IncidIRS, ValorIRS, Fase, [Auto], PrecoMonta, AutoFechado, Vendedor, Identifica, Lote, DataValidade, DataFabrico, NumGuiaTransp, Seccao, TrabalhoRealizar, Sinal, WUsados,");
                stringBuilder.Append(" GarantiaFornecedorOK, Armazem_PMCusto, Armazem_UPCompra, Armazem_UPCusto, GuiaRef, ObservaFC, NumNotaServico, Extra, ValorIliq, PrecoAplicado");
                stringBuilder.Append(")");
                stringBuilder.Append(" VALUES (");
                stringBuilder.Append(" @NumObra, @Produto, @DescProduto, @Armazem, @Data, @Tipo, @Numero, @Quantidade, @Preco, @Desc1, @ValorDesc1, @Desc2, @ValorDesc2, @Desc3, @ValorDesc3, @IvaTab, @IvaTaxa, @ValorIva, @Observa, @Imprimir,");
                stringBuilder.Append(" @ProdutoServico, @ProdutoReq, @ObsReq, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @PrecoMCusto, @UltPrecoCusto, @Utilizador, getdate(), @HorarioEmp,");
                stringBuilder.Append(" @TaxaIRS, @IncidIRS, @ValorIRS, @Fase, @Auto, @PrecoMonta, @AutoFechado, @Vendedor, @Identifica, @Lote, @DataValidade, @DataFabrico, @NumGuiaTransp, @Seccao, @TrabalhoRealizar, @Sinal, @WUsados,");
                stringBuilder.Append(" @GarantiaFornecedorOK, @Armazem_PMCusto, @Armazem_UPCompra, @Armazem_UPCusto, @GuiaRef, @ObservaFC, @NumNotaServico, @Extra, @ValorIliq, @PrecoAplicado");
                stringBuilder.Append(")");

                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.CommandText = stringBuilder.ToString();
                
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = obra;
                sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                sqlCommand.Parameters.Add("@DescProduto", SqlDbType.VarChar, 50).Value = dataTable.Rows[0]["Descricao"];
                sqlCommand.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
                sqlCommand.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                sqlCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = nDoc;
                sqlCommand.Parameters.Add("@Quantidade", SqlDbType.Money).Value = quantidade;
                sqlCommand.Parameters.Add("@Preco", SqlDbType.Money).Value = PrecoLiquido;
                sqlCommand.Parameters.Add("@Desc1", SqlDbType.Money).Value = Desc1Tab;
                sqlCommand.Parameters.Add("@ValorDesc1", SqlDbType.Money).Value = TotValDesc1;
                sqlCommand.Parameters.Add("@Desc2", SqlDbType.Money).Value = Desc2Tab;
                sqlCommand.Parameters.Add("@ValorDesc2", SqlDbType.Money).Value = TotValDesc2;
                sqlCommand.Parameters.Add("@Desc3", SqlDbType.Money).Value = Desc3Tab;
                sqlCommand.Parameters.Add("@ValorDesc3", SqlDbType.Money).Value = TotValDesc3;
                sqlCommand.Parameters.Add("@IvaTab", SqlDbType.VarChar, 2).Value = tabIva;
                sqlCommand.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = IvaTaxa;
                sqlCommand.Parameters.Add("@ValorIva", SqlDbType.Money).Value = valIva;
                sqlCommand.Parameters.Add("@Observa", SqlDbType.Text).Value = observacoes;
                sqlCommand.Parameters.Add("@Imprimir", SqlDbType.SmallInt).Value = 1;
                sqlCommand.Parameters.Add("@ProdutoServico", SqlDbType.SmallInt).Value = MainMod.drint(dataTable.Rows[0]["servico"]);
                sqlCommand.Parameters.Add("@ProdutoReq", SqlDbType.SmallInt).Value = produtoreq;
                sqlCommand.Parameters.Add("@ObsReq", SqlDbType.VarChar, 50).Value = "";
                sqlCommand.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = estacao;
                sqlCommand.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = sexo;
                sqlCommand.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = referencia;
                sqlCommand.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = modelo;
                sqlCommand.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = cor;
                sqlCommand.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = tamanho;
                sqlCommand.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = comprimento;
                sqlCommand.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = D8;
                // With atualizacustospdiversos set, UPCusto is stored as both average and last
                // cost, whatever produtodiversos is; otherwise the product's own costs are used.
                if (atualizacustospdiversos == 1)
                {
                    sqlCommand.Parameters.Add("@PrecoMCusto", SqlDbType.Money).Value = UPCusto;
                    sqlCommand.Parameters.Add("@UltPrecoCusto", SqlDbType.Money).Value = UPCusto;
                }
                else
                {
                    sqlCommand.Parameters.Add("@PrecoMCusto", SqlDbType.Money).Value = dataTable.Rows[0]["precoMedioCusto"];
                    sqlCommand.Parameters.Add("@UltPrecoCusto", SqlDbType.Money).Value = dataTable.Rows[0]["ultprecoCusto"];
                }
                sqlCommand.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                sqlCommand.Parameters.Add("@HorarioEmp", SqlDbType.VarChar, 11).Value = "";
                sqlCommand.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = UTiliMovStock.curTaxaIRS;
                sqlCommand.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = UTiliMovStock.curIncidIRS;
                sqlCommand.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = UTiliMovStock.curValorIRS;
                sqlCommand.Parameters.Add("@Fase", SqlDbType.VarChar, 4).Value = fase;
                sqlCommand.Parameters.Add("@Auto", SqlDbType.VarChar, 4).Value = auto;
                sqlCommand.Parameters.Add("@PrecoMonta", SqlDbType.Money).Value = precoMonta;
                sqlCommand.Parameters.Add("@AutoFechado", SqlDbType.SmallInt).Value = 0;
                sqlCommand.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                sqlCommand.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = UTiliMovStock.Identifica;
                sqlCommand.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;
                sqlCommand.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = Validade;
                sqlCommand.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = Dataf;
                sqlCommand.Parameters.Add("@NumGuiaTransp", SqlDbType.VarChar, 10).Value = "";
                sqlCommand.Parameters.Add("@Seccao", SqlDbType.VarChar, 4).Value = seccao;
                sqlCommand.Parameters.Add("@TrabalhoRealizar", SqlDbType.VarChar, 10).Value = "";
                // Sinal is 1 for sales and -1 for every other tipolancamento; the return control
                // sums quantities by this sign.
                if (tipolancamento.Equals("S"))
                {
                    sqlCommand.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    sqlCommand.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = -1;
                }
                sqlCommand.Parameters.Add("@WUsados", SqlDbType.VarChar, 1).Value = 0;
                sqlCommand.Parameters.Add("@GarantiaFornecedorOK", SqlDbType.SmallInt).Value = 0;
                // The three per-warehouse prices come from the same helper, selected by which flag
                // is true: purchase, cost, then average cost.
                sqlCommand.Parameters.Add("@Armazem_UPCompra", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", true, false, false, false);
                sqlCommand.Parameters.Add("@Armazem_UPCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, true, false, false);
                sqlCommand.Parameters.Add("@Armazem_PMCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, false, true, false);
                sqlCommand.Parameters.Add("@GuiaRef", SqlDbType.VarChar, 20).Value = "";
                sqlCommand.Parameters.Add("@ObservaFC", SqlDbType.Text).Value = "";
                sqlCommand.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = numnotaservico;
                sqlCommand.Parameters.Add("@Extra", SqlDbType.VarChar, 50).Value = extra;
                sqlCommand.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = sTotal;
                sqlCommand.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = UPTab;

                sqlCommand.ExecuteNonQuery();

                // Taxes are calculated for the stock record just written, using the server date.
                CalculaImpostosMovProduto(connRead, sqlCommand, "C", cliente, produto,
                                          UTiliMovStock.lngRetornaNumRegistoMovProduto,
                                          TipoMov, nDoc, data.Substring(0, 4), utilizador,
                                          MainMod.drDateTime(Get_DataSysServer(connRead)),
                                          out strMovProdutoTOT, out strMovProdutoTOTILiq, out strMovProdutoTOTIva);

                // Only a transaction opened here is committed; with transExterna the caller
                // decides.
                if (sqlTransaction != null) sqlTransaction.Commit();
            }
            catch (SqlException er)
            {
                if (sqlTransaction != null) sqlTransaction.Rollback();

                throw;
            }

            // Reached only when the try block finishes; the refusals return before this point.
            if (sqlTransaction != null) sqlTransaction.Dispose();

            // Returns the blank value kept from VerDatas.
            return stringReturn;
        }

        /// <summary>
        /// Returns the first column of the first row for the given code. When no row exists or the
        /// code is null, it returns DBNull, so callers can pass the result straight to the MainMod
        /// conversions. The parameter has no size, so it takes the length of the value.
        /// </summary>
        private static object ObterValorTabIva(SqlConnection connection, string query, string codigo)
        {
            using (SqlCommand ivaCommand = new SqlCommand(query, connection))
            {
                ivaCommand.Parameters.Add("@codigo", SqlDbType.VarChar).Value = (object)codigo ?? DBNull.Value;
                object valor = ivaCommand.ExecuteScalar();
                return valor ?? DBNull.Value;
            }
        }
    } // CLASS
}
