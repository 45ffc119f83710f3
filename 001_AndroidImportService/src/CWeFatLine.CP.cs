using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Product lookups (CP_*), the product check of the line screens (Ins_VerProduto) and the lot
    /// price. Prices, discounts and stock come from the business class.
    /// </summary>
    public partial class CWeFatLine
    {
        private const string SQL_PRODUTO = "Select Codigo, Descricao, Grupo, Familia, SubFamilia, UnidadeVenda, IvaTabVenda, Lote, Referencia, " +
            "PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, DescontoVenda1, DescontoVenda2, DescontoVenda3 " +
            "from Produtos with (nolock) Where Codigo=@codigo";

        /// <summary>
        /// One product: cabecalho is its record in Produtos, linhas its stock per warehouse
        /// (Armazem, Descricao, Existencia) from SaldoProduto_STR_PRC.
        /// </summary>
        public string WeFatLine_CP_DadosProduto(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, string codigo)
        {
            return ExecutaLista(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                string cod = FenraTroGest.ConverteCodigoProduto654321(s, db, u, p, codigo);
                if (cod.Trim().Length == 0)
                {
                    cod = codigo;
                }
                DataTable dtPro = LeTabela(conn, null, SQL_PRODUTO, Par("@codigo", SqlDbType.VarChar, 15, cod));
                if (dtPro.Rows.Count == 0)
                {
                    return RespostaErro("Produto inexistente!");
                }
                return RespostaLista(0, "", ParaDicionario(dtPro.Rows[0]), ExistenciasArmazens(conn, eg, cod, ""));
            });
        }

        /// <summary>
        /// Products whose code or description matches (exact code when codigoexato is 1, otherwise
        /// "contains"), filtered by group, family and subfamily; linhas carry the stock in the
        /// warehouses of listaarmazens (";" or "," separated; all when empty). cabecalho holds the
        /// number of products found.
        /// </summary>
        public string WeFatLine_CP_ListaProdutos(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string produto, string descricao, string listaarmazens, int codigoexato, string grupo, string familia, string subfamilia)
        {
            return ExecutaLista(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                StringBuilder sb = new StringBuilder();
                List<SqlParameter> pars = new List<SqlParameter>();
                sb.AppendLine("Select Top 500 Codigo, Descricao, Grupo, Familia, SubFamilia, UnidadeVenda, IvaTabVenda, PrecoVenda1 from Produtos with (nolock) Where 1=1 ");
                // a filter given adds its condition and its parameter
                Action<string, string, int, string> filtro = (condicao, nome, tamanho, valor) =>
                {
                    if ((valor ?? "").Trim().Length > 0)
                    {
                        sb.AppendLine(condicao);
                        pars.Add(Par(nome, SqlDbType.VarChar, tamanho, valor.Trim()));
                    }
                };
                filtro(codigoexato == 1 ? "and Codigo=@produto " : "and Codigo like '%' + @produto + '%' ", "@produto", 15, produto);
                filtro("and Descricao like '%' + @descricao + '%' ", "@descricao", 50, descricao);
                filtro("and Grupo=@grupo ", "@grupo", 3, grupo);
                filtro("and Familia=@familia ", "@familia", 3, familia);
                filtro("and SubFamilia=@subfamilia ", "@subfamilia", 3, subfamilia);
                sb.AppendLine("Order By Codigo");
                DataTable dt = LeTabela(conn, null, sb.ToString(), pars.ToArray());

                List<string> armazens = new List<string>();
                foreach (string a in (listaarmazens ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (a.Trim().Length > 0) armazens.Add(a.Trim());
                }

                dt.Columns.Add("Existencia", typeof(decimal));
                foreach (DataRow dr in dt.Rows)
                {
                    decimal exist = 0;
                    if (armazens.Count == 0)
                    {
                        exist = eg.SaldoProduto_STR_PRC(dr["Codigo"].ToString(), "", "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
                    }
                    else
                    {
                        foreach (string a in armazens)
                        {
                            exist += eg.SaldoProduto_STR_PRC(dr["Codigo"].ToString(), a, "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
                        }
                    }
                    dr["Existencia"] = exist;
                }

                Dictionary<string, object> cab = new Dictionary<string, object>();
                cab["Total"] = dt.Rows.Count;
                return RespostaLista(0, "", cab, dt);
            });
        }

        /// <summary>Stock of a product in each warehouse (or in one when armazem is given).</summary>
        private static DataTable ExistenciasArmazens(SqlConnection conn, FenraTroGest eg, string produto, string armazem)
        {
            DataTable dt = armazem.Trim().Length == 0
                ? LeTabela(conn, null, "Select Codigo as Armazem, Descricao from Armazens with (nolock) Order By Codigo")
                : LeTabela(conn, null, "Select Codigo as Armazem, Descricao from Armazens with (nolock) Where Codigo=@armazem", Par("@armazem", SqlDbType.VarChar, 3, armazem));
            dt.Columns.Add("Existencia", typeof(decimal));
            foreach (DataRow dr in dt.Rows)
            {
                dr["Existencia"] = eg.SaldoProduto_STR_PRC(produto, dr["Armazem"].ToString(), "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
            }
            return dt;
        }

        /// <summary>
        /// Fills a VerProduto for the line screen: the code read (barcode, supplier code or "654321"
        /// code, with the references it carries, by ConverteCodigoProduto654321), description, stock (general and in the
        /// warehouse), the customer's VAT table and rate, the seven sale prices, the customer's
        /// price (GetPrecosProdutos), tabled discounts, fixed customer values, promotions of
        /// TabDescontos (with the promotion code) and the composition price.
        /// </summary>
        private static VerProduto PreencheVerProduto(SqlConnection conn, FenraTroGest eg, string s, string db, string u, string p, string utilizador, string produto,
            string armazem, string cliente, string tipo, string data, string codpromocao, ref string erro)
        {
            VerProduto vp = new VerProduto();
            string cbLote = "", cbEstacao = "", cbSexo = "", cbReferencia = "", cbModelo = "", cbTamanho = "", cbComprimento = "", cbCor = "", cbFornece = "";
            bool encontrouCB = false;
            int cbActivaQuant = 0, cbInteratividade = 0, cbPrecario = 0;
            decimal cbQuant = 0, cbPreco = 0;
            string cod = FenraTroGest.ConverteCodigoProduto654321(s, db, u, p, produto, ref cbLote, ref cbEstacao, ref cbSexo, ref cbReferencia, ref cbModelo, ref cbTamanho,
                ref cbComprimento, ref cbCor, ref cbFornece, ref encontrouCB, ref cbActivaQuant, ref cbQuant, ref cbInteratividade, ref cbPrecario, ref cbPreco);
            if (cod.Trim().Length == 0)
            {
                cod = produto;
            }
            vp.CB_Ref_Lot_654321 = encontrouCB ? 1 : 0;
            vp.CB_Lote = cbLote;
            vp.CB_Estacao = cbEstacao;
            vp.CB_Sexo = cbSexo;
            vp.CB_Referencia = cbReferencia;
            vp.CB_Modelo = cbModelo;
            vp.CB_Tamanho = cbTamanho;
            vp.CB_Comprimento = cbComprimento;
            vp.CB_Cor = cbCor;
            vp.CB_Fornece = cbFornece;
            vp.CB_CodBarasQuant = cbActivaQuant == 1 ? cbQuant : 0;
            vp.CB_Interatividade = cbInteratividade;
            vp.CB_Precario = cbPrecario;
            vp.CB_Preco = cbPreco;
            DataTable dtPro = LeTabela(conn, null, SQL_PRODUTO, Par("@codigo", SqlDbType.VarChar, 15, cod));
            if (dtPro.Rows.Count == 0)
            {
                erro = "exp_Produto inexistente!";
                return vp;
            }
            if (!eg.MovimentaProdutoCliente(conn, cliente, cod))
            {
                erro = "exp_Este produto não pode ser vendido a este cliente!";
                return vp;
            }
            DataRow rp = dtPro.Rows[0];
            vp.Produto = cod;
            vp.Descricao = rp["Descricao"].ToString();
            vp.EntraLote = MainMod.drint(rp["Lote"]);
            vp.PVP1 = MainMod.drdecimal(rp["PrecoVenda1"]);
            vp.PVP2 = MainMod.drdecimal(rp["PrecoVenda2"]);
            vp.PVP3 = MainMod.drdecimal(rp["PrecoVenda3"]);
            vp.PVP4 = MainMod.drdecimal(rp["PrecoVenda4"]);
            vp.PVP5 = MainMod.drdecimal(rp["PrecoVenda5"]);
            vp.PVP6 = MainMod.drdecimal(rp["PrecoVenda6"]);
            vp.PVP7 = MainMod.drdecimal(rp["PrecoVenda7"]);
            vp.ExistGeral = eg.SaldoProduto_STR_PRC(cod, "", "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
            vp.ExistArm = armazem.Trim().Length > 0 ? eg.SaldoProduto_STR_PRC(cod, armazem, "", "", "", "", "", "", "", "", "", "", "", "", false, conn) : vp.ExistGeral;

            string tabIva = eg.ClientesTabIva(conn, cliente, rp["IvaTabVenda"].ToString(), armazem);
            if (tabIva.Trim().Length == 0)
            {
                tabIva = rp["IvaTabVenda"].ToString();
            }
            vp.IvaVendas = tabIva;
            vp.IvaVendasTaxa = MainMod.drdecimal(LeValor(conn, null, "Select Taxa from TabIva with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, tabIva)));

            int precario = 0;
            vp.Preco = FenraTroGest.GetPrecosProdutos(conn, utilizador, "C", cliente, cod, out precario);
            vp.Precario = precario;

            decimal d1 = MainMod.drdecimal(rp["DescontoVenda1"]);
            decimal d2 = MainMod.drdecimal(rp["DescontoVenda2"]);
            decimal d3 = MainMod.drdecimal(rp["DescontoVenda3"]);
            eg.DescontoTabelado(conn, cliente, cod, ref d1, ref d2, ref d3);
            vp.D1 = d1;
            vp.D2 = d2;
            vp.D3 = d3;

            string condicao = "";
            decimal cpPreco = 0, cpD1 = 0, cpD2 = 0, cpD3 = 0;
            if (eg.GET_ClienteProdutoValores(conn, cliente, cod, ref condicao, ref cpPreco, ref cpD1, ref cpD2, ref cpD3))
            {
                vp.cliproval_Condicao = condicao;
                vp.cliproval_Preco = cpPreco;
                vp.cliproval_Desc1 = cpD1;
                vp.cliproval_Desc2 = cpD2;
                vp.cliproval_Desc3 = cpD3;
            }

            string encontrou, precoValor, precarioPromo;
            decimal pPreco, pD1, pD2, pD3;
            int descValor;
            eg.VerTabDescontos(conn, cliente, cod, armazem, MainMod.PData(data), out encontrou, out pPreco, out pD1, out pD2, out pD3, out precoValor, out precarioPromo,
                tipo, DateTime.Now.ToString("HH:mm"), out descValor, codpromocao ?? "");
            if ((encontrou ?? "").StartsWith("S"))
            {
                vp.Promocao = 1;
                vp.PromocaoCaption = encontrou.Substring(1).Trim();
                vp.PromocaoPrecoValor = precoValor ?? "";
                if (pPreco != 0) vp.Preco = pPreco;
                vp.D1 = pD1;
                vp.D2 = pD2;
                vp.D3 = pD3;
            }

            decimal precoComp = 0;
            if (eg.Get_PrecoComposicao(conn, ref precoComp, cod, MainMod.PData(data), armazem, cliente))
            {
                vp.PrecoComposicao = precoComp;
                vp.Composicao = 1;
            }
            vp.Observacoes_Terceiro = eg.Ver_Observacoes_Terceiro(conn, cod, "P");
            return vp;
        }

        /// <summary>Product check of the invoice line screen; answers the JSON of a VerProduto.</summary>
        public string WeFatLine_FaturaCli1_Ins_VerProduto(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string produto, string armazem, string cliente, string tipo, string data, string codpromocao)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                string erro = "";
                VerProduto vp = PreencheVerProduto(conn, eg, s, db, u, p, utilizador, produto, armazem, cliente, tipo, data, codpromocao, ref erro);
                return erro.Length > 0 ? erro : ParaJson(vp);
            });
        }

        /// <summary>
        /// Product check of the order line screen: as the invoice one, plus the values of the line
        /// numregisto of order numenc (enc_alt_*) when it is being changed.
        /// </summary>
        public string WeFatLine_EncCli1_Ins_VerProduto(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string produto, string armazem, string cliente, string data, string numenc, int numregisto)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                string erro = "";
                VerProduto vp = PreencheVerProduto(conn, eg, s, db, u, p, utilizador, produto, armazem, cliente, "", data, "", ref erro);
                if (erro.Length > 0)
                {
                    return erro;
                }
                if (numregisto > 0)
                {
                    DataTable dt = LeTabela(conn, null, "Select * from CliLinEnc with (nolock) Where NumRegisto=@nr and NumEnc=@numenc",
                        Par("@nr", SqlDbType.Int, numregisto), Par("@numenc", SqlDbType.VarChar, 20, numenc));
                    if (dt.Rows.Count > 0)
                    {
                        DataRow r = dt.Rows[0];
                        Func<string, string> txt = c => dt.Columns.Contains(c) ? r[c].ToString() : "";
                        Func<string, decimal> num = c => dt.Columns.Contains(c) ? MainMod.drdecimal(r[c]) : 0;
                        vp.Quantidade = num("Quantidade");
                        vp.Preco = num("PrecoVenda");
                        vp.D1 = num("Desc1");
                        vp.D2 = num("Desc2");
                        vp.D3 = num("Desc3");
                        vp.ObsLinha = txt("ObsLinha");
                        vp.Vendedor = txt("Vendedor");
                        vp.enc_alt_precofixo = MainMod.drint(num("PrecoFixo"));
                        vp.enc_alt_unidade = txt("UnidadeVenda");
                        vp.enc_alt_estacao = txt("Estacao");
                        vp.enc_alt_sexo = txt("Sexo");
                        vp.enc_alt_referencia = txt("Referencia");
                        vp.enc_alt_modelo = txt("Modelo");
                        vp.enc_alt_cor = txt("Cor");
                        vp.enc_alt_tamanho = txt("Tamanho");
                        vp.enc_alt_comprimento = txt("Comprimento");
                        vp.enc_alt_fornece = txt("Fornece");
                        vp.enc_alt_quantconvert = num("QuantConvert");
                        vp.enc_alt_cub1 = num("Cubicagem1");
                        vp.enc_alt_cub2 = num("Cubicagem2");
                        vp.enc_alt_cub3 = num("Cubicagem3");
                        vp.enc_alt_quantcub = num("QuantCubicagem");
                        vp.enc_alt_paletes = num("Paletes");
                        vp.enc_alt_pecas = num("Pecas");
                        vp.enc_alt_numobra = txt("NumObra");
                        vp.enc_alt_departamento = txt("Departamento");
                    }
                }
                return ParaJson(vp);
            });
        }

        /// <summary>Sale price of a product's lot (TabProdutoLotePreco); answers JSON {Encontrou, Preco}.</summary>
        public string WeFatLine_FaturaCli1_Ins_PrecoLote(string pp, string s, string db, string u, string p, string utilizador, string produto, string lote)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                decimal preco = 0;
                bool encontrou = eg.ProdutoLotePreco(conn, "", produto, lote, ref preco);
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["Encontrou"] = encontrou ? 1 : 0;
                res["Preco"] = preco;
                return ParaJson(res);
            });
        }

        /// <summary>Stock of a product in one warehouse, as text with "." decimals.</summary>
        public string WeFatLine_EncCli1_Ins_GetExistArmProduto(string sqlServer, string dbName, string uid, string pwd, string utilizador, string pro, string arm)
        {
            return Executa(PP_LEITURA, sqlServer, dbName, uid, pwd, utilizador, (conn, eg) =>
            {
                decimal exist = eg.SaldoProduto_STR_PRC(pro, arm, "", "", "", "", "", "", "", "", "", "", "", "", false, conn);
                return exist.ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
        }
    }
}
