/*
 * Serves the touch till's calls on the user's open customer document for a movement type and
 * customer. After most changes (posting a line, changing a quantity, deleting a line, marking
 * lines for closing) the answer is DocAbertoDS. That method returns a one-row "Totais" table built
 * from CabecalhoDoc and the "Linhas" table from LinhasDoc, so the till can redraw in a single
 * round trip. Posting a line and issuing the receipt first pass through ComLicenca and then hand
 * the work to the FaturaCli1 invoice methods. Selector lists, base data and product buttons are
 * read-only queries, answered as a DataSet, JSON or list text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Touch till (FtTouch_*): the same open customer document as the invoice screens, answered
    /// mostly as DataSets (table "Linhas" with the lines, table "Totais" with the totals) so the
    /// till refreshes after every change.
    /// </summary>
    public partial class CWeFatLine
    {
        /// <summary>The open document as DataSet: tables "Totais" and "Linhas".</summary>
        private static DataSet DocAbertoDS(SqlConnection conn, FenraTroGest eg, string tipo, string cliente, string utilizador)
        {
            DataSet ds = new DataSet("WeFatLine");
            DataTable tot = ds.Tables.Add("Totais");
            // The header dictionary is walked twice, first to create the columns and then to fill
            // the single row. Values are assigned by key, so the two passes stay matched.
            Dictionary<string, object> cab = CabecalhoDoc(conn, eg, tipo, cliente, utilizador, "");
            foreach (KeyValuePair<string, object> kv in cab)
            {
                // A null value has no type, so its column is typed as string. The fill pass then
                // stores "" in it instead of DBNull.
                tot.Columns.Add(kv.Key, kv.Value == null ? typeof(string) : kv.Value.GetType());
            }
            DataRow r = tot.NewRow();
            foreach (KeyValuePair<string, object> kv in cab)
            {
                r[kv.Key] = kv.Value ?? "";
            }
            tot.Rows.Add(r);
            // LinhasDoc's table is renamed so the client finds it as "Linhas". DataSet.Tables.Add
            // throws if the table already belongs to another DataSet.
            DataTable linhas = LinhasDoc(conn, tipo, cliente, utilizador);
            linhas.TableName = "Linhas";
            ds.Tables.Add(linhas);
            return ds;
        }

        /// <summary>
        /// Lists for the till's selectors: "TiposMov" (customer sale types of TabTipoMov, modules FC
        /// and CL) and "Cliente" (the customer clisel); "Sel" echoes the selection.
        /// </summary>
        public DataSet WeFatLine_Touch_TpEntTpMov(string pp, string s, string db, string u, string p, string clisel, string tiposel)
        {
            return ExecutaDS(pp, s, db, u, p, conn =>
            {
                DataSet ds = new DataSet("WeFatLine");
                DataTable tipos = LeTabela(conn, null, "Select Codigo, Descricao, TipoMovClassifica from TabTipoMov with (nolock) Where Modulo in ('FC','CL') Order By Codigo");
                tipos.TableName = "TiposMov";
                ds.Tables.Add(tipos);
                // Returns zero rows when clisel is empty or unknown. A null clisel is sent as ""
                // so the parameter always has a value.
                DataTable cli = LeTabela(conn, null, "Select Codigo, Descricao, Contribuinte, Morada, Local, CodPost, Pais from Clientes with (nolock) Where Codigo=@cliente",
                    Par("@cliente", SqlDbType.VarChar, 10, clisel ?? ""));
                cli.TableName = "Cliente";
                ds.Tables.Add(cli);
                // Echoes the selection as one row, with nulls turned into "", so the till can
                // restore its selectors from the answer.
                DataTable sel = ds.Tables.Add("Sel");
                sel.Columns.Add("Cliente", typeof(string));
                sel.Columns.Add("Tipo", typeof(string));
                sel.Rows.Add(clisel ?? "", tiposel ?? "");
                return ds;
            });
        }

        /// <summary>
        /// Posts a till line (values arrive as text) with LancaLinhaFaturasAberto_WeFatLine after the
        /// licence check, and answers the open document (DocAbertoDS) or a DataSet "Erro".
        /// </summary>
        public DataSet WeFatLine_FtTouch_GravaLinha(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
            int numregisto, string tipomov, string cliente, string produto, string descricaoproduto, string armazem, string quantidade, string preco,
            string d1, string d2, string d3, string cub1, string cub2, string cub3, string quantcub, string quantconvert, string observacoes, string localizacao,
            string lote, string loteDataValidade, string loteDataFabrico, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho,
            string comprimento, string fornecedor, string utilizador, string vendedor, string tabiva, string taxaiva, int ivaincluido, string unidadevenda,
            int produtoservicos, int produtodiversos, int clienteirs, string clienteirstaxa, string outunicod, string outuniquant, string strPvp,
            string produtoempromocao, string pcusto, string pcompra, int atualizacustospdiversos, string promocaoprecovalor, string saft_serialnumber, string udi,
            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional,
            string paletes, string pecas, string tipodev, string numerodev, string anodev, int marcapreco, int marcadesconto, int act_precos_lote,
            string listacomposicao, string fitofarmaceutico_aplicador, string medida, decimal _factor, string Saft_Reason)
        {
            // The work is passed as a lambda, so ComLicenca decides whether it runs. A refused
            // check is answered through DataSetErro, keeping the DataSet return type.
            return ComLicenca(PassaPP(pp), sl, ul, pl, DataSetErro, () => WeFatLine_FtTouch_GravaLinha_Licenciado(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, numregisto, tipomov, cliente, produto, descricaoproduto, armazem, quantidade, preco, d1, d2, d3, cub1, cub2, cub3, quantcub, quantconvert, observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, promocaoprecovalor, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, paletes, pecas, tipodev, numerodev, anodev, marcapreco, marcadesconto, act_precos_lote, listacomposicao, fitofarmaceutico_aplicador, medida, _factor, Saft_Reason));
        }

        /// <summary>The till line behind the licence check: the pass-phrase and the licence were checked by the caller.</summary>
        private DataSet WeFatLine_FtTouch_GravaLinha_Licenciado(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
            int numregisto, string tipomov, string cliente, string produto, string descricaoproduto, string armazem, string quantidade, string preco,
            string d1, string d2, string d3, string cub1, string cub2, string cub3, string quantcub, string quantconvert, string observacoes, string localizacao,
            string lote, string loteDataValidade, string loteDataFabrico, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho,
            string comprimento, string fornecedor, string utilizador, string vendedor, string tabiva, string taxaiva, int ivaincluido, string unidadevenda,
            int produtoservicos, int produtodiversos, int clienteirs, string clienteirstaxa, string outunicod, string outuniquant, string strPvp,
            string produtoempromocao, string pcusto, string pcompra, int atualizacustospdiversos, string promocaoprecovalor, string saft_serialnumber, string udi,
            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional,
            string paletes, string pecas, string tipodev, string numerodev, string anodev, int marcapreco, int marcadesconto, int act_precos_lote,
            string listacomposicao, string fitofarmaceutico_aplicador, string medida, decimal _factor, string Saft_Reason)
        {
            // The till sends numbers as text. Each one goes through MainMod.drdecimal before it
            // reaches the invoice screen's line posting. The trailing 0 and four "" fill that
            // method's extra parameters with constants.
            string r = WeFatLine_FaturaCli1_Ins_GravaLinha_Licenciado(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, numregisto, tipomov, cliente, produto, descricaoproduto, armazem,
                MainMod.drdecimal(quantidade), MainMod.drdecimal(preco), MainMod.drdecimal(d1), MainMod.drdecimal(d2), MainMod.drdecimal(d3),
                MainMod.drdecimal(cub1), MainMod.drdecimal(cub2), MainMod.drdecimal(cub3), MainMod.drdecimal(quantcub), MainMod.drdecimal(quantconvert),
                observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador,
                vendedor, tabiva, MainMod.drdecimal(taxaiva), ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, MainMod.drdecimal(clienteirstaxa),
                outunicod, MainMod.drdecimal(outuniquant), strPvp, produtoempromocao, MainMod.drdecimal(pcusto), MainMod.drdecimal(pcompra), atualizacustospdiversos,
                promocaoprecovalor, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional,
                MainMod.drdecimal(paletes), MainMod.drdecimal(pecas), tipodev, numerodev, anodev, marcapreco, marcadesconto, act_precos_lote, listacomposicao,
                fitofarmaceutico_aplicador, medida, _factor, Saft_Reason, 0, "", "", "", "");
            // Failure is recognised only by the "exp_" prefix. Any other answer counts as success
            // and the open document is read back.
            if (r.StartsWith("exp_"))
            {
                return DataSetErro(r);
            }
            // The read-back runs under PP_LEITURA rather than the caller's pp. The utilizador
            // gives the FenraTroGest context that CabecalhoDoc needs.
            return ExecutaDS(PP_LEITURA, sqlServer, dbName, uid, pwd, utilizador, (conn, eg) => DocAbertoDS(conn, eg, tipomov, cliente, utilizador));
        }

        /// <summary>The till's open document as text (as FaturaCli1_GetDoc).</summary>
        public string WeFatLine_FtTouch_GetDocAberto(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, string cliente, string tipo, string ziplistaprodimg)
        {
            // The argument order differs from this signature: GetDoc takes utilizador, tipo,
            // cliente, while this method receives cliente before tipo.
            return WeFatLine_FaturaCli1_GetDoc(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, "", "");
        }

        /// <summary>
        /// Adds quant_inc (negative to take away) to the quantity of a line of the open document and
        /// recalculates it (ActualizaValoresMovproduto); a line that reaches zero is deleted.
        /// Answers the open document.
        /// </summary>
        public DataSet We_FatLine_FtTouch_IncrementaQuant(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string identifica, int quant_inc)
        {
            return ExecutaDS(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                // The line is found by identifica together with utilizador. An empty table means
                // there is no such line for this user.
                DataTable dt = LinhaPorIdentifica(conn, identifica, utilizador);
                if (dt.Rows.Count == 0)
                {
                    return DataSetErro(MSG_LINHA_INEXISTENTE);
                }
                // NumRegisto is the key used by both the update and the recalculation below.
                int nr = MainMod.drint(dt.Rows[0]["NumRegisto"]);
                // For example, QuantNormal 3 with quant_inc -3 gives 0, and so does -5 (giving
                // -2): both delete the line. A quant_inc of +1 gives 4, which updates it.
                decimal quant = MainMod.drdecimal(dt.Rows[0]["QuantNormal"]) + quant_inc;
                if (quant <= 0)
                {
                    // EliminaLinhas receives the looked-up table. A non-empty answer is an error
                    // and stops the method before the read-back.
                    string r = EliminaLinhas(conn, eg, dt);
                    if (r.Length > 0)
                    {
                        return DataSetErro(r);
                    }
                }
                else
                {
                    // The quantity update and the value recalculation share one transaction, which
                    // is committed only after both have run. EmTransacao also supplies connRead
                    // for reads outside that transaction.
                    EmTransacao(conn, s, db, u, p, (trans, connRead) =>
                    {
                        ExecutaSQL(conn, trans, "Update MovProduto Set QuantNormal=@quant Where NumRegisto=@nr", Par("@quant", SqlDbType.Money, quant), Par("@nr", SqlDbType.Int, nr));
                        // The command is created with no text. It only carries conn and trans into
                        // ActualizaValoresMovproduto.
                        SqlCommand cmd = Comando(conn, trans, "");
                        // Recalculates line nr's values from the new quantity, so the totals in
                        // the read-back match what was just stored.
                        eg.ActualizaValoresMovproduto(nr, quant, "C", "", cmd, connRead);
                        cmd.Dispose();
                        trans.Commit();
                        return "";
                    });
                }
                // Both branches end here, so the answer reflects the state after the deletion or
                // the update.
                return DocAbertoDS(conn, eg, tipo, cliente, utilizador);
            });
        }

        /// <summary>Deletes a till line and answers the open document it belonged to.</summary>
        public DataSet WeFatLine_FtTouch_EliminaLinha(string pp, string s, string db, string u, string p, string identifica, string utilizador, bool ignoraavisos)
        {
            return ExecutaDS(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                DataTable dt = LinhaPorIdentifica(conn, identifica, utilizador);
                if (dt.Rows.Count == 0)
                {
                    return DataSetErro(MSG_LINHA_INEXISTENTE);
                }
                // Tipo and Terceiro are read before the deletion, because this method receives
                // neither and the row is gone afterwards.
                string tipo = dt.Rows[0]["Tipo"].ToString();
                string cliente = dt.Rows[0]["Terceiro"].ToString();
                string r = EliminaLinhas(conn, eg, dt);
                if (r.Length > 0)
                {
                    return DataSetErro(r);
                }
                return DocAbertoDS(conn, eg, tipo, cliente, utilizador);
            });
        }

        /// <summary>
        /// Movement types the till may use for this user: table "TiposConsulta" with the customer
        /// sale types of TabTipoMov, limited to the user's types of TabTipoMovUtilizador when the user
        /// has any.
        /// </summary>
        public DataSet WeFatLine_FtTouch_GetTiposConsulta(string pp, string s, string db, string u, string p, string utilizador)
        {
            return ExecutaDS(pp, s, db, u, p, conn =>
            {
                // The count decides whether the user is limited. With zero rows every FC/CL type
                // is listed; with any rows only the types listed for the user remain.
                int conta = MainMod.drint(LeValor(conn, null, "Select Count(NumRegisto) from TabTipoMovUtilizador with (nolock) Where Util=@util", Par("@util", SqlDbType.VarChar, 2, utilizador)));
                string sql = "Select Codigo, Descricao, TipoMovClassifica from TabTipoMov with (nolock) Where Modulo in ('FC','CL') " +
                    (conta > 0 ? "and Codigo in (Select Tipo from TabTipoMovUtilizador with (nolock) Where Util=@util) " : "") + "Order By Codigo";
                // @util is sent in both cases. When the filter is absent, the query text simply
                // does not reference it.
                DataTable dt = LeTabela(conn, null, sql, Par("@util", SqlDbType.VarChar, 2, utilizador));
                dt.TableName = "TiposConsulta";
                DataSet ds = new DataSet("WeFatLine");
                ds.Tables.Add(dt);
                return ds;
            });
        }

        /// <summary>
        /// Marks line nrSelFecha (NumRegisto; 0 for every line) of the open document as chosen
        /// (selFecha 1) or not for the closing, and answers the open document.
        /// </summary>
        public DataSet We_FatLine_FtTouch_SelecFecha(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, int nrSelFecha, int selFecha)
        {
            return ExecutaDS(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                // With nrSelFecha 0, the condition @nr=0 matches every line of the open document.
                // Any selFecha other than 1, such as 2, is stored as 0. ParsDoc adds the
                // parameters used by WHERE_DOC_ABERTO to @sel and @nr.
                ExecutaSQL(conn, null, "Update MovProduto Set SelecFecha=@sel Where (@nr=0 or NumRegisto=@nr) and " + WHERE_DOC_ABERTO,
                    ParsDoc(tipo, cliente, utilizador, Par("@sel", SqlDbType.SmallInt, selFecha == 1 ? 1 : 0), Par("@nr", SqlDbType.Int, nrSelFecha)));
                return DocAbertoDS(conn, eg, tipo, cliente, utilizador);
            });
        }

        /// <summary>
        /// Issues the till receipt: closes the user's open document of type tipoft for the customer
        /// (FaturaCli1_FechoDoc with the customer's own data, today's server date and the customer's
        /// payment terms), under the licence check of the credentials sent. Answers the document as
        /// series, number and type (Wellenor_GetNumDocAT_), or "exp_".
        /// </summary>
        public string WeFatLine_FtTouch_GeraTalao(string pp, string s, string db, string u, string p, string sl, string ul, string pl, string utilizador, string cliente,
            string tipoft, string tipogerar)
        {
            // The answer here is text, so a refused check's message is returned unchanged by msg
            // => msg.
            return ComLicenca(PassaPP(pp), sl, ul, pl, msg => msg, () => WeFatLine_FtTouch_GeraTalao_Licenciado(pp, s, db, u, p, sl, ul, pl, utilizador, cliente, tipoft, tipogerar));
        }

        /// <summary>The till receipt behind the licence check: the pass-phrase and the licence were checked by the caller.</summary>
        private string WeFatLine_FtTouch_GeraTalao_Licenciado(string pp, string s, string db, string u, string p, string sl, string ul, string pl, string utilizador, string cliente,
            string tipoft, string tipogerar)
        {
            DataRow cli = null;
            string data = "";
            // The customer row and the server date are captured by the lambda. An empty answer
            // means both were set; any other answer is returned as it stands.
            string erro = Executa(PP_LEITURA, s, db, u, p, utilizador, (conn, eg) =>
            {
                DataTable dt = LeTabela(conn, null, "Select * from Clientes with (nolock) Where Codigo=@cliente", Par("@cliente", SqlDbType.VarChar, 10, cliente));
                if (dt.Rows.Count == 0)
                {
                    return "exp_Cliente inexistente!";
                }
                cli = dt.Rows[0];
                // The receipt takes its date from the database server, not from the service's
                // clock.
                data = eg.GetServerData(conn, false);
                return "";
            });
            if (erro.Length > 0)
            {
                return erro;
            }
            // Reads a column by name and gives "" when Clientes lacks it, so the long positional
            // call below is not broken by a missing column. cli is set here because erro was
            // empty.
            Func<string, string> c = col => cli.Table.Columns.Contains(col) ? cli[col].ToString() : "";
            // A positional call: only the customer's fields, the date, the type and the payment
            // data are filled. Every other slot of the closing method gets "" or 0, and the
            // caller's pp is passed on.
            return WeFatLine_FaturaCli1_FechoDoc_Licenciado(pp, s, db, u, p, sl, ul, pl, "", utilizador, tipoft, data, "", c("PagaComo"), MainMod.drint(c("CondPag")), "",
                c("Contribuinte"), cliente, c("Deferencia"), c("Descricao"), c("Morada"), c("Local"), c("CodPost"), c("Pais"), "", c("SujeitoPassivo"),
                "", "", "", "", "", "", 0, 0, 0, 0, 0, "", "",
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                "", "",
                "", "", "", "", "", "",
                "", "",
                "", "", "", "", "", "", "",
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                "");
        }

        /// <summary>Gives up the user's open document of the customer: its lines are deleted and their stock restored.</summary>
        public void WeFatLine_DocAberto_RepoeQuant(string pp, string s, string db, string u, string p, string tipo, string cliente, string utilizador)
        {
            // The argument order differs from this signature: the deletion takes utilizador, tipo,
            // cliente.
            WeFatLine_FaturaCli1_Elimina_Doc(pp, s, db, u, p, utilizador, tipo, cliente, true);
        }

        /// <summary>
        /// Base data of the till: the user's warehouse and cash desk, the walk-in customer, the
        /// decimals, and the product groups. Answers JSON.
        /// </summary>
        public string WeFatLine_GetDadosTouchBase(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                Dictionary<string, object> res = new Dictionary<string, object>();
                // Warehouse, cash desk and decimal counts come from the FenraTroGest context of
                // utilizador, not from a query.
                res["Armazem"] = eg.gstrUtilizArmazem;
                res["Caixa"] = eg.gstrUtilizCaixa;
                // Takes CliDiversos from the first ParamGeral row. Convert.ToString turns null or
                // DBNull into "".
                res["CliDiversos"] = Convert.ToString(LeValor(conn, null, "Select Top 1 CliDiversos from ParamGeral with (nolock)"));
                res["CasaDec"] = eg.gintCasaDec;
                res["CasaDecPreco"] = eg.gintCasaDecPreco;
                res["CasaDecQuant"] = eg.gintCasaDecQuant;
                List<string> grupos = new List<string>();
                // Only distinct, non-empty groups are listed, sorted, for the till's first level
                // of buttons.
                foreach (DataRow dr in LeTabela(conn, null, "Select Distinct Grupo from Produtos with (nolock) Where IsNull(Grupo,'')<>'' Order By Grupo").Rows)
                {
                    grupos.Add(dr["Grupo"].ToString());
                }
                res["Grupos"] = grupos;
                // The dictionary is serialised as one JSON object whose keys are the names set
                // above.
                return ParaJson(res);
            });
        }

        /// <summary>
        /// Product buttons of the till: products of the level tabpatamar = tabpatamarsel and sub
        /// level tabsubpatamar = tabsubpatamarsel (levels Grupo, Familia or SubFamilia), with the
        /// customer's price (GetPrecosProdutos) and the stock in the warehouse.
        /// </summary>
        public string WeFatLine_FtTouch_GetDadosProdutos(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, string cliente,
            string tabpatamar, string tabpatamarsel, string tabsubpatamar, string tabsubpatamarsel, string ziplistaprodimg, string armazem, string tipo)
        {
            return ExecutaLista(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                // A column name cannot be a SQL parameter, so the level is accepted only when it
                // matches this list, ignoring case and spaces. For example, " Familia " becomes
                // "and [Familia]=@sel".
                List<string> niveis = new List<string>(new string[] { "grupo", "familia", "subfamilia" });
                StringBuilder sb = new StringBuilder("Select Top 500 Codigo, Descricao, Grupo, Familia, SubFamilia, UnidadeVenda, IvaTabVenda from Produtos with (nolock) Where 1=1 ");
                // The filter is left out when the level is unknown or the selection is empty. The
                // query then returns the first 500 products by description.
                if (niveis.Contains((tabpatamar ?? "").Trim().ToLower()) && (tabpatamarsel ?? "").Trim().Length > 0)
                {
                    sb.AppendFormat("and [{0}]=@sel ", tabpatamar.Trim());
                }
                if (niveis.Contains((tabsubpatamar ?? "").Trim().ToLower()) && (tabsubpatamarsel ?? "").Trim().Length > 0)
                {
                    sb.AppendFormat("and [{0}]=@subsel ", tabsubpatamar.Trim());
                }
                sb.Append("Order By Descricao");
                // Both values are always sent, as three-character codes. A parameter whose filter
                // was left out is not referenced by the text.
                DataTable dt = LeTabela(conn, null, sb.ToString(), Par("@sel", SqlDbType.VarChar, 3, tabpatamarsel ?? ""), Par("@subsel", SqlDbType.VarChar, 3, tabsubpatamarsel ?? ""));
                dt.Columns.Add("Preco", typeof(decimal));
                dt.Columns.Add("Existencia", typeof(decimal));
                foreach (DataRow dr in dt.Rows)
                {
                    // The price list that GetPrecosProdutos reports through precario is not used
                    // here.
                    int precario = 0;
                    // Price and stock are queried once per row, so a full page makes up to 500
                    // calls of each.
                    dr["Preco"] = FenraTroGest.GetPrecosProdutos(conn, utilizador, "C", cliente, dr["Codigo"].ToString(), out precario);
                    // A null armazem is sent as "". All the other filters of SaldoProduto_STR_PRC
                    // are left empty, so the stock is that of the whole product in the warehouse.
                    dr["Existencia"] = eg.SaldoProduto_STR_PRC(dr["Codigo"].ToString(), armazem ?? "", "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
                }
                Dictionary<string, object> cab = new Dictionary<string, object>();
                // Total counts the rows returned. It is capped by Top 500 and is not the number of
                // products that match.
                cab["Total"] = dt.Rows.Count;
                return RespostaLista(0, "", cab, dt);
            });
        }
    }
}
