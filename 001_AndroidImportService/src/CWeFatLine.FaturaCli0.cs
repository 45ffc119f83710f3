using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// Opening of the customer invoice form (FaturaCli0_*) and the open document as a whole
    /// (GetDoc, totals, customer change, deletion). An open document is the set of MovProduto
    /// lines of one type, customer and user that have no number yet and are not closed, as the
    /// business class reads it (GetDataHoraDocAberto, TotaisDocumentosAbertos).
    /// </summary>
    public partial class CWeFatLine
    {
        private const string FORM_FATURACLI0 = "WeFatLine_FaturaCli0";

        private const string WHERE_DOC_ABERTO = "MovProduto.Tipo=@tipo and MovProduto.Terceiro=@cliente and MovProduto.CliFor='C' and MovProduto.Utilizador=@util and IsNull(MovProduto.Numero,'')='' and MovProduto.Fechado<>'S'";

        /// <summary>The parameters of WHERE_DOC_ABERTO, and after them mais.</summary>
        private static SqlParameter[] ParsDoc(string tipo, string cliente, string utilizador, params SqlParameter[] mais)
        {
            List<SqlParameter> pars = new List<SqlParameter> {
                Par("@tipo", SqlDbType.VarChar, 3, tipo),
                Par("@cliente", SqlDbType.VarChar, 10, cliente),
                Par("@util", SqlDbType.VarChar, 2, utilizador) };
            pars.AddRange(mais);
            return pars.ToArray();
        }

        /// <summary>
        /// Starting values of the form: the document the user left open (type, customer,
        /// warehouse, date of its lines), otherwise the choices saved by FaturaCli0_V1, the user's
        /// warehouse and the server date. Answers the JSON of a FaturaCli0_Ini.
        /// </summary>
        public string WeFatLine_FaturaCli0_Ini(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                FaturaCli0_Ini ini = new FaturaCli0_Ini();

                DataTable dt = LeTabela(conn, null, "Select Top 1 Tipo, Terceiro, Armazem, Data from MovProduto with (nolock) Where CliFor='C' and Utilizador=@util and IsNull(Numero,'')='' and Fechado<>'S' Order By NumRegisto Desc",
                    Par("@util", SqlDbType.VarChar, 2, utilizador));
                if (dt.Rows.Count > 0)
                {
                    ini.TipoMov_Value = dt.Rows[0]["Tipo"].ToString();
                    ini.Cliente_Value = dt.Rows[0]["Terceiro"].ToString();
                    ini.Armazem_Value = dt.Rows[0]["Armazem"].ToString();
                    ini.Data_Value = dt.Rows[0]["Data"].ToString();
                }
                else
                {
                    ini.TipoMov_Value = Convert.ToString(eg.UtilConfig_Div_Retorna_var(conn, utilizador, FORM_FATURACLI0, "TipoMov", ""));
                    ini.Cliente_Value = Convert.ToString(eg.UtilConfig_Div_Retorna_var(conn, utilizador, FORM_FATURACLI0, "Cliente", ""));
                    ini.Armazem_Value = Convert.ToString(eg.UtilConfig_Div_Retorna_var(conn, utilizador, FORM_FATURACLI0, "Armazem", eg.gstrUtilizArmazem ?? ""));
                    ini.Data_Value = eg.GetServerData(conn, false);
                }
                return ParaJson(ini);
            });
        }

        /// <summary>
        /// Checks the form's choices with the business class (type, type allowed to the user,
        /// customer for the type, warehouse for the customer, date) and saves them for the next
        /// opening. Answers "" or "exp_".
        /// </summary>
        public string WeFatLine_FaturaCli0_V1(string pp, string s, string db, string u, string p, string utilizador, string tipo, string armazem, string cliente, string data)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                string msg = MsgVal(eg.Ver_TipoMovimento(conn, tipo));
                if (msg.Length == 0) msg = MsgVal(eg.TipoMov_Utilizador(conn, tipo, utilizador, true));
                if (msg.Length == 0) msg = MsgVal(eg.ValidaTipoCliente(conn, tipo, cliente, false, false));
                if (msg.Length == 0 && armazem.Trim().Length > 0) msg = MsgVal(eg.Valida_Armazem_Cliente(conn, tipo, cliente, armazem));
                if (msg.Length == 0 && data.Trim().Length > 0)
                {
                    string r = eg.VerDatas(MainMod.PData(data), armazem, conn);
                    if ((r ?? "").Trim().Length > 0) msg = string.Format("exp_{0}", r);
                }
                if (msg.Length > 0)
                {
                    return msg;
                }
                eg.UtilConfig_Div_Guarda_var(conn, utilizador, FORM_FATURACLI0, "TipoMov", tipo);
                eg.UtilConfig_Div_Guarda_var(conn, utilizador, FORM_FATURACLI0, "Cliente", cliente);
                eg.UtilConfig_Div_Guarda_var(conn, utilizador, FORM_FATURACLI0, "Armazem", armazem);
                return "";
            });
        }

        /// <summary>
        /// The open document: cabecalho holds its date and time (GetDataHoraDocAberto) and totals
        /// (TotaisDocumentosAbertos), linhas its lines.
        /// </summary>
        public string WeFatLine_FaturaCli1_GetDoc(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, string tipo, string cliente, string armazem, string data)
        {
            return ExecutaLista(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                return RespostaLista(0, "", CabecalhoDoc(conn, eg, tipo, cliente, utilizador, data), LinhasDoc(conn, tipo, cliente, utilizador));
            });
        }

        private static Dictionary<string, object> CabecalhoDoc(SqlConnection conn, FenraTroGest eg, string tipo, string cliente, string utilizador, string data)
        {
            string datadoc = MainMod.PData(data ?? "");
            string horadoc = "";
            eg.GetDataHoraDocAberto(conn, cliente, tipo, utilizador, ref datadoc, ref horadoc);
            decimal merc = 0, desc = 0, iva = 0, total = 0;
            eg.TotaisDocumentosAbertos(conn, "C", cliente, tipo, utilizador, ref merc, ref desc, ref iva, ref total);
            Dictionary<string, object> cab = new Dictionary<string, object>();
            cab["Tipo"] = tipo;
            cab["Cliente"] = cliente;
            cab["Data"] = datadoc;
            cab["Hora"] = horadoc;
            cab["TotalMerc"] = merc;
            cab["TotalDesc"] = desc;
            cab["TotalIva"] = iva;
            cab["TotalDoc"] = total;
            return cab;
        }

        private static DataTable LinhasDoc(SqlConnection conn, string tipo, string cliente, string utilizador)
        {
            return LeTabela(conn, null, "Select NumRegisto, Identifica, Codigo, Descricao, Armazem, Localizacao, Lote, QuantNormal, Unidade, Preco, DescontoPer1, DescontoPer2, DescontoPer3, " +
                "IvaTabela, IvaTaxa, ValorIliq, TotalDesconto, ValorIva, SelecFecha, TipoGuia, NumGuia, DataGuia from MovProduto with (nolock) Where " + WHERE_DOC_ABERTO + " Order By NumRegisto",
                ParsDoc(tipo, cliente, utilizador));
        }

        /// <summary>
        /// Per-VAT-table summary of the open document's lines chosen for closing (SelecFecha=1):
        /// one ResumoIvas per table, each carrying the document totals (TOT_*) of
        /// TotaisDocumentosAbertos and the financial discount of Calcular_Desc_Financeiro.
        /// </summary>
        private static List<ResumoIvas> ResumoDoc(SqlConnection conn, FenraTroGest eg, string tipo, string cliente, string utilizador)
        {
            decimal merc = 0, desc = 0, iva = 0, total = 0;
            eg.TotaisDocumentosAbertos(conn, "C", cliente, tipo, utilizador, ref merc, ref desc, ref iva, ref total);
            decimal descFinPerc = 0, descFin = 0;
            // Open lines have no Numero but carry the year of their date.
            string ano = Convert.ToString(LeValor(conn, null, "Select Max(Ano) from MovProduto with (nolock) Where " + WHERE_DOC_ABERTO, ParsDoc(tipo, cliente, utilizador)));
            eg.Calcular_Desc_Financeiro(conn, cliente, tipo, "", ano, ref descFinPerc, ref descFin, merc - desc);

            DataTable dt = LeTabela(conn, null, "Select IvaTabela, Max(IvaTaxa) as IvaTaxa, Sum(ValorIliq) as Incid, Sum(TotalDesconto) as Descont, Sum(ValorIva) as ValIva, " +
                "Sum(IsNull(ValorIRS,0)) as ValIRS, Sum(IsNull(IncidIRS,0)) as IncIRS, Max(IsNull(Portes,0)) as Portes from MovProduto with (nolock) Where " + WHERE_DOC_ABERTO +
                " and IsNull(SelecFecha,1)=1 Group By IvaTabela Order By IvaTabela", ParsDoc(tipo, cliente, utilizador));

            decimal totIrs = 0, totIncIrs = 0;
            foreach (DataRow dr in dt.Rows)
            {
                totIrs += MainMod.drdecimal(dr["ValIRS"]);
                totIncIrs += MainMod.drdecimal(dr["IncIRS"]);
            }
            string tipoRetencao = Convert.ToString(eg.ResultaCampo("Clientes", "TipoRetencao", "Codigo", cliente, "", conn));

            List<ResumoIvas> lista = new List<ResumoIvas>();
            foreach (DataRow dr in dt.Rows)
            {
                ResumoIvas r = new ResumoIvas();
                r.TabIva = dr["IvaTabela"].ToString();
                r.TaxaIva = MainMod.drdecimal(dr["IvaTaxa"]);
                r.Incidencia = MainMod.drdecimal(dr["Incid"]);
                r.Desconto = MainMod.drdecimal(dr["Descont"]);
                r.Valor = r.Incidencia - r.Desconto;
                r.ValorIva = MainMod.drdecimal(dr["ValIva"]);
                r.TOT_Iliq = merc;
                r.TOT_Desc = desc;
                r.TOT_Iva = iva;
                r.TOT_IRS = totIrs;
                r.TOT_INCIRS = totIncIrs;
                r.TOT_DescFin = descFin;
                r.TOT_DescFinPerc = descFinPerc;
                r.TOT_Tot = total;
                r.TIPO_RETENCAO = tipoRetencao ?? "";
                lista.Add(r);
            }
            return lista;
        }

        /// <summary>
        /// Marks which lines go into the closing: lista_selfecha is the ";" list of the NumRegisto
        /// chosen; when it is empty the marks stay as they are.
        /// </summary>
        private static void AplicaSelFecha(SqlConnection conn, string tipo, string cliente, string utilizador, string lista_selfecha)
        {
            if ((lista_selfecha ?? "").Trim().Length == 0)
            {
                return;
            }
            ExecutaSQL(conn, null, "Update MovProduto Set SelecFecha=0 Where " + WHERE_DOC_ABERTO, ParsDoc(tipo, cliente, utilizador));
            foreach (string[] campos in PartirLista(lista_selfecha))
            {
                int nr = MainMod.drint(Campo(campos, 0));
                if (nr <= 0)
                {
                    continue;
                }
                ExecutaSQL(conn, null, "Update MovProduto Set SelecFecha=1 Where NumRegisto=@nr and " + WHERE_DOC_ABERTO, ParsDoc(tipo, cliente, utilizador, Par("@nr", SqlDbType.Int, nr)));
            }
        }

        /// <summary>Totals of the open document by VAT table; answers the JSON list of ResumoIvas.</summary>
        public string WeFatLine_FaturaCli1_GetTotais(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string tipo, string cliente, string armazem, string data, string lista_selfecha)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                AplicaSelFecha(conn, tipo, cliente, utilizador, lista_selfecha);
                return ParaJson(ResumoDoc(conn, eg, tipo, cliente, utilizador));
            });
        }

        /// <summary>
        /// Final discount of the document: a percentage gives the value and a value gives the
        /// percentage, over the total sent (totaldocumento, or the open document's total when 0);
        /// the user's maximum discount (DescontosMax_Utilizador) is checked. Answers the JSON of a
        /// Descontos_Fecho, with Mensagem set when refused.
        /// </summary>
        public string WeFatLine_FaturaCli1_GetTotais_Descontos_Fim(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string tipo, string cliente, string armazem, string data, string lista_selfecha, decimal descfinalperc, decimal descfinalval, decimal totaldocumento)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                AplicaSelFecha(conn, tipo, cliente, utilizador, lista_selfecha);
                decimal total = totaldocumento;
                if (total == 0)
                {
                    decimal merc = 0, desc = 0, iva = 0;
                    eg.TotaisDocumentosAbertos(conn, "C", cliente, tipo, utilizador, ref merc, ref desc, ref iva, ref total);
                }
                Descontos_Fecho df = new Descontos_Fecho();
                if (descfinalperc != 0)
                {
                    df.DescFinPerc = descfinalperc;
                    df.DescFinVal = MainMod.ArredondaVal(total * descfinalperc / 100, eg.gintCasaDec);
                }
                else if (descfinalval != 0 && total != 0)
                {
                    df.DescFinVal = descfinalval;
                    df.DescFinPerc = MainMod.ArredondaVal(descfinalval * 100 / total, 4);
                }
                FenraTroGest.Val_Msg_RET r = eg.DescontosMax_Utilizador(conn, utilizador, 0, 0, 0, df.DescFinPerc, cliente, "", tipo);
                if (r != null && !r.blnRet)
                {
                    df.Mensagem = r.Msg;
                    df.DescFinPerc = 0;
                    df.DescFinVal = 0;
                }
                df.TotalDocumento = total - df.DescFinVal;
                return ParaJson(df);
            });
        }

        /// <summary>Totals of the open document as a DataSet: table "Totais" and table "ResumoIvas".</summary>
        public DataSet WeFatLine_GetTotaisDS(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string data, string armazem)
        {
            return ExecutaDS(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                DataSet ds = new DataSet("WeFatLine");
                DataTable tot = ds.Tables.Add("Totais");
                tot.Columns.Add("Data", typeof(string));
                tot.Columns.Add("Hora", typeof(string));
                tot.Columns.Add("TotalMerc", typeof(decimal));
                tot.Columns.Add("TotalDesc", typeof(decimal));
                tot.Columns.Add("TotalIva", typeof(decimal));
                tot.Columns.Add("TotalDoc", typeof(decimal));
                Dictionary<string, object> cab = CabecalhoDoc(conn, eg, tipo, cliente, utilizador, data);
                tot.Rows.Add(cab["Data"], cab["Hora"], cab["TotalMerc"], cab["TotalDesc"], cab["TotalIva"], cab["TotalDoc"]);

                DataTable res = ds.Tables.Add("ResumoIvas");
                res.Columns.Add("TabIva", typeof(string));
                res.Columns.Add("TaxaIva", typeof(decimal));
                res.Columns.Add("Incidencia", typeof(decimal));
                res.Columns.Add("Desconto", typeof(decimal));
                res.Columns.Add("Valor", typeof(decimal));
                res.Columns.Add("ValorIva", typeof(decimal));
                foreach (ResumoIvas r in ResumoDoc(conn, eg, tipo, cliente, utilizador))
                {
                    res.Rows.Add(r.TabIva, r.TaxaIva, r.Incidencia, r.Desconto, r.Valor, r.ValorIva);
                }
                return ds;
            });
        }

        /// <summary>
        /// Values of one line before it is saved (Calcula_LinhaProduto): JSON with Preco,
        /// PrecoAplicado, TotIliq, ValDesc1..3, TotDesc, TotIva and Total.
        /// </summary>
        public string WeFatLine_FaturaCli1_TotaisLinha(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string produto,
            decimal quant, decimal preco, decimal d1, decimal d2, decimal d3, string tabiva)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                decimal rPreco = 0, rPrecoAplic = 0, rIliq = 0, rD1 = 0, rD2 = 0, rD3 = 0, rTotDesc = 0, rIva = 0, descGeralPer = 0, descGeral = 0;
                eg.Calcula_LinhaProduto(conn, "C", cliente, quant, preco, preco, d1, d2, d3, tabiva, ref rPreco, ref rPrecoAplic, ref rIliq, ref rD1, ref rD2, ref rD3,
                    ref rTotDesc, ref rIva, ref descGeralPer, ref descGeral);
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["Preco"] = rPreco;
                res["PrecoAplicado"] = rPrecoAplic;
                res["TotIliq"] = rIliq;
                res["ValDesc1"] = rD1;
                res["ValDesc2"] = rD2;
                res["ValDesc3"] = rD3;
                res["TotDesc"] = rTotDesc;
                res["TotIva"] = rIva;
                res["Total"] = rIliq - rTotDesc + rIva;
                return ParaJson(res);
            });
        }

        /// <summary>
        /// Fuel sale by amount: the quantity that the amount typed buys at the price (with the
        /// product's VAT added when the price excludes it), rounded to the quantity decimals.
        /// A promotion price value, when sent, replaces the price. Answers JSON {Quantidade, Preco}.
        /// </summary>
        public string WeFatLine_FaturaCli1_Calcula_Valor_Combustiveis(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string cliente, string produto, string tabiva, decimal preco, decimal totaldigitado, string promocao_preco_valor)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                decimal precoUsar = MainMod.drdecimal(promocao_preco_valor) != 0 ? MainMod.drdecimal(promocao_preco_valor) : preco;
                DataTable dtIva = LeTabela(conn, null, "Select Taxa, Incluido from TabIva with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, tabiva));
                decimal taxa = dtIva.Rows.Count > 0 ? MainMod.drdecimal(dtIva.Rows[0]["Taxa"]) : 0;
                bool incluido = dtIva.Rows.Count > 0 && MainMod.drint(dtIva.Rows[0]["Incluido"]) == 1;
                decimal precoComIva = incluido ? precoUsar : precoUsar * (1 + taxa / 100);
                decimal quant = precoComIva == 0 ? 0 : MainMod.ArredondaVal(totaldigitado / precoComIva, eg.gintCasaDecQuant);
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["Quantidade"] = quant;
                res["Preco"] = precoUsar;
                return ParaJson(res);
            });
        }

        /// <summary>
        /// Moves the open document of one customer to another (its lines and their extra data),
        /// after the new customer is checked for the type. Logged with LancLogGeral. Answers "" or
        /// "exp_".
        /// </summary>
        public string WeFatLine_FaturaCli1_MudaCliente_Doc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string newcliente, string ano, string formcaption)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                string msg = MsgVal(eg.ValidaTipoCliente(conn, tipo, newcliente, false, false));
                if (msg.Length > 0)
                {
                    return msg;
                }
                return EmTransacao(conn, s, db, u, p, (trans, connRead) =>
                {
                    ExecutaSQL(conn, trans, "Update MovProduto Set Terceiro=@novo Where " + WHERE_DOC_ABERTO, ParsDoc(tipo, cliente, utilizador, Par("@novo", SqlDbType.VarChar, 10, newcliente)));
                    SqlCommand cmd = Comando(conn, trans, "");
                    eg.LancLogGeral(connRead, cmd, "FC", "A", tipo, "", ano, "", newcliente, string.Format("Mudança de cliente {0} -> {1}", cliente, newcliente),
                        (formcaption ?? "").Trim().Length > 0 ? formcaption : FORM_CAPTION, 0, "");
                    cmd.Dispose();
                    trans.Commit();
                    return "";
                });
            });
        }

        /// <summary>
        /// Deletes the whole open document, line by line, with EliminaLinhaProdutoFactura_WeFatLine
        /// in one transaction. Unless ignoraavisos, a document with lines from delivery notes is
        /// refused with a warning first. Answers "" or "exp_".
        /// </summary>
        public string WeFatLine_FaturaCli1_Elimina_Doc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, bool ignoraavisos)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                DataTable dt = LeTabela(conn, null, "Select NumRegisto, IsNull(TipoGuia,'') as TipoGuia from MovProduto with (nolock) Where " + WHERE_DOC_ABERTO, ParsDoc(tipo, cliente, utilizador));
                if (!ignoraavisos)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dr["TipoGuia"].ToString().Trim().Length > 0)
                        {
                            return "exp_O documento tem linhas de guias, que voltam às guias de origem. Continuar?";
                        }
                    }
                }
                return EliminaLinhas(conn, eg, dt);
            });
        }

        /// <summary>Deletes the lines (column NumRegisto) in one transaction.</summary>
        private static string EliminaLinhas(SqlConnection conn, FenraTroGest eg, DataTable linhas)
        {
            return EmTransacao(conn, trans =>
            {
                foreach (DataRow dr in linhas.Rows)
                {
                    string r = eg.EliminaLinhaProdutoFactura_WeFatLine(trans, conn, MainMod.drint(dr["NumRegisto"]), false);
                    if ((r ?? "").Trim().Length > 0)
                    {
                        return r.StartsWith("exp_") ? r : "exp_" + r;
                    }
                }
                trans.Commit();
                return "";
            });
        }
    }
}
