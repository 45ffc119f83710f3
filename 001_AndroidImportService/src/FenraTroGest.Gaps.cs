using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Members that the pieces of FenraTroGest call but that no piece declared. The settings
    /// below are the names the callers read; Init (FenraTroGest.CliMovEnc.cs) loads the values into the
    /// m_g* fields of CWelraNor.CalculoLinha.cs, so each name reads its m_g* field.
    /// </summary>
    public partial class FenraTroGest
    {
        #region Settings loaded by Init
        public string gstrUtilizador { get { return m_gstrUtilizador; } }
        public string gstrContribuinteEmpresa { get { return m_contribuinteEmpresa; } }
        public string gstrVersaoAPP { get { return m_versaoAPP; } }
        public int gintCasaDec { get { return m_gintCasaDec; } }
        public int gintCasaDecQuant { get { return m_gintCasaDecQuant; } }
        public int gintCasaDecPreco { get { return m_gintCasaDecPreco; } }
        public int gintZerarCliente { get { return m_gintZerarCliente; } }
        public int gintBanArreTotal { get { return m_gintBanArreTotal; } }
        public int gintBanDecTotal { get { return m_gintBanDecTotal; } }
        public string gstrCambio { get { return m_gstrCambio; } }
        public string gstrUtilizArmazem { get { return m_gstrUtilizArmazem; } }
        public string gstrUtilizCaixa { get { return m_gstrUtilizCaixa; } }
        public bool gblnAplicaControloMVO { get { return m_gblnAplicaControloMVO; } }
        public string gstrCliCasaTrocas { get { return m_gstrCliCasaTrocas; } }
        public string gstrTipoSTKDevCli { get { return m_gstrTipoSTKDevCli; } }
        public string gstrTipoSTKDevFor { get { return m_gstrTipoSTKDevFor; } }
        public string gstrRecolhaAfectaSTK { get { return m_gstrRecolhaAfectaSTK; } }
        public int gintUltDescontoFacturaFornece { get { return m_gintUltDescontoFacturaFornece; } }
        public string gstrTiposMovInternos_Ignorar { get { return m_gstrTiposMovInternos_Ignorar; } }
        #endregion

        /// <summary>
        /// Backing field of LastNumRegistoLancado (FenraTroGest.LinhasFaturasAberto.cs): NumRegisto of the last
        /// MovProduto line posted, or -1 when the last posting wrote no line.
        /// </summary>
        private int mLastNumRegistoLancado = 0;

        /// <summary>
        /// Licence modules passed to FenraTroLic.LicInfo. LicInfo serves only the module number
        /// that every other caller passes; the licence itself is still read and checked there.
        /// </summary>
        internal static class eurLicModulo
        {
            internal const int Transportes = 154826;
        }

        /// <summary>
        /// Movement types of a work (Obras): the sales type (TipoSaida) and the return type
        /// (TipoDev) of its work type in TabTipoObra. Both stay "" when the work or its type is
        /// not found.
        /// </summary>
        public void TiposMov_Obras(SqlConnection conn, string strObra, out string strTipoSaida, out string strTipoDev)
        {
            strTipoSaida = "";
            strTipoDev = "";

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select TabTipoObra.TipoSaida, TabTipoObra.TipoDev from Obras With (NoLock) Inner Join TabTipoObra With (NoLock) on TabTipoObra.Codigo=Obras.TipoObra Where Obras.NumObra=@numobra";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = strObra;
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                strTipoSaida = reader["TipoSaida"].ToString();
                strTipoDev = reader["TipoDev"].ToString();
            }
            reader.Close();
            reader.Dispose();
            cmd.Dispose();
        }

        /// <summary>
        /// Applies the client's surcharge rate (TaxaAgravamento, CWelraNor.PrecosImpostos.cs) to a price and
        /// rounds the result to the price decimals. A rate of 0 leaves the price as it is (still
        /// rounded).
        /// </summary>
        public decimal TaxaAgravamento_cur(SqlConnection conn, string strCliente, decimal curPreco)
        {
            return MainMod.ArredondaVal(TaxaAgravamento(conn, strCliente, curPreco), m_gintCasaDecPreco);
        }

        /// <summary>
        /// CAE written on a document: the CAE set on its movement type (TabTipoMov.CAE) or, when
        /// that is empty, the company's main CAE (TabCAE with CaePrinc=1).
        /// </summary>
        public string GET_CAE(SqlConnection conn, string strTipo)
        {
            string strCae = "";
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select IsNull(CAE,'') as CAE from TabTipoMov With (NoLock) Where Codigo=@codigo";
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = strTipo;
            object objCae = cmd.ExecuteScalar();
            if (objCae != null && objCae != DBNull.Value)
            {
                strCae = objCae.ToString().Trim();
            }

            if (strCae.Length == 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "Select Codigo from TabCAE With (NoLock) Where CaePrinc=1";
                objCae = cmd.ExecuteScalar();
                if (objCae != null && objCae != DBNull.Value)
                {
                    strCae = objCae.ToString().Trim();
                }
            }
            cmd.Dispose();
            return strCae;
        }

        /// <summary>
        /// Turns a promotion discount given as a value per unit into the matching percentage of
        /// the line, rounding as the client's document does. evalDesc receives the discount
        /// value of the line, corrected so that the line total matches price × quantity less the
        /// promotion value to the cent. CVerba.EliminaLinha.cs holds the same steps for the Verba side; each
        /// class keeps its own, as each rounds with its own Arredonda_Valores and CasaDecPreco.
        /// </summary>
        private decimal DescontoVALOR_to_PERC(SqlConnection conn, decimal taxaiva, int ivaincluido, string cliente, decimal descontopromocaovalor, decimal curQuantidade, decimal curPrecoAplicado, ref decimal evalDesc)
        {
            decimal descperc = 0;
            decimal precosiva = curPrecoAplicado;
            if (ivaincluido == 1)
            {
                precosiva = curPrecoAplicado / (((taxaiva / 100) + 1));
                precosiva = MainMod.ArredondaVal(precosiva, m_gintCasaDecPreco, 1);
            }

            decimal vIliquido = curQuantidade * precosiva;
            vIliquido = Arredonda_Valores(conn, "C", cliente, vIliquido, TipoArredondamento.ValorProdutos_Iliquido);
            decimal ValorIva = vIliquido * (taxaiva / 100);
            ValorIva = Arredonda_Valores(conn, "C", cliente, ValorIva, TipoArredondamento.ValorProdutos_IVA);
            decimal pTotLin = vIliquido + ValorIva;

            decimal tlPrecoIva = curPrecoAplicado * curQuantidade;
            decimal pnDescontoqt = descontopromocaovalor * curQuantidade;

            pnDescontoqt = pnDescontoqt + (pTotLin - tlPrecoIva);
            if (tlPrecoIva != 0)
            {
                descperc = MainMod.ArredondaVal(pnDescontoqt * 100 / tlPrecoIva, 4);
            }

            decimal pBase = (curQuantidade * curPrecoAplicado) - (curQuantidade * descontopromocaovalor);
            pTotLin = vIliquido - Arredonda_Valores(conn, "C", cliente, vIliquido * (descperc / 100), TipoArredondamento.ValorProdutos_Desconto);
            pTotLin = pTotLin + Arredonda_Valores(conn, "C", cliente, pTotLin * (taxaiva / 100), TipoArredondamento.ValorProdutos_IVA);

            decimal diferenca = pBase - pTotLin;
            evalDesc = Arredonda_Valores(conn, "C", cliente, vIliquido * (descperc / 100), TipoArredondamento.ValorProdutos_Desconto);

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
        /// Tabulated discounts ("T" in UtilConfGeral.Descontos): the three discount rates set
        /// for the product in TabDescontosTabelados for the client itself (TipoReg 'C') or for
        /// its group, family or subfamily ('G', 'F', 'S'), the client's own row first. When no
        /// row applies the discounts passed in stay as they are.
        /// </summary>
        public void DescontoTabelado(SqlConnection conn, string strCliente, string strProduto, ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT TOP 1 TabDescontosTabelados.PerDesc1, TabDescontosTabelados.PerDesc2, TabDescontosTabelados.PerDesc3");
            sb.AppendLine("FROM TabDescontosTabelados WITH (NOLOCK)");
            sb.AppendLine("INNER JOIN Clientes WITH (NOLOCK) ON Clientes.Codigo = @Cliente");
            sb.AppendLine("WHERE TabDescontosTabelados.Produto = @Produto");
            sb.AppendLine("  AND ((TabDescontosTabelados.TipoReg = 'C' AND TabDescontosTabelados.Agrup = Clientes.Codigo)");
            sb.AppendLine("    OR (TabDescontosTabelados.TipoReg = 'G' AND TabDescontosTabelados.Agrup = Clientes.Grupo)");
            sb.AppendLine("    OR (TabDescontosTabelados.TipoReg = 'F' AND TabDescontosTabelados.Agrup = Clientes.Familia)");
            sb.AppendLine("    OR (TabDescontosTabelados.TipoReg = 'S' AND TabDescontosTabelados.Agrup = Clientes.SubFamilia))");
            sb.AppendLine("ORDER BY CASE TabDescontosTabelados.TipoReg WHEN 'C' THEN 0 WHEN 'S' THEN 1 WHEN 'F' THEN 2 ELSE 3 END");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = strCliente;
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                curDesc1 = MainMod.drdecimal(reader["PerDesc1"]);
                curDesc2 = MainMod.drdecimal(reader["PerDesc2"]);
                curDesc3 = MainMod.drdecimal(reader["PerDesc3"]);
            }
            reader.Close();
            reader.Dispose();
            cmd.Dispose();
        }

        /// <summary>
        /// Tiered discounts ("Z" in UtilConfGeral.Descontos): the three discount rates of the
        /// tier of TabDescontosPatamares whose price band (LimiteMinimo to LimiteMaximo, a
        /// LimiteMaximo of 0 being open) holds the line price, for this client or supplier side.
        /// Rows naming the entity, the product or the movement type win over blank (any) ones.
        /// When no tier applies the discounts passed in stay as they are.
        /// </summary>
        public void DescontoPatamar(SqlConnection conn, string strCliFor, string strEntidade, string strProduto, decimal curPreco, string strTipo, ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT TOP 1 Desconto1, Desconto2, Desconto3 FROM TabDescontosPatamares WITH (NOLOCK)");
            sb.AppendLine("WHERE CliFor = @CliFor");
            sb.AppendLine("  AND (IsNull(Terceiro,'') = '' OR Terceiro = @Entidade)");
            sb.AppendLine("  AND (IsNull(Produto,'') = '' OR Produto = @Produto)");
            sb.AppendLine("  AND (IsNull(Tipo,'') = '' OR Tipo = @Tipo)");
            sb.AppendLine("  AND LimiteMinimo <= @Preco AND (LimiteMaximo >= @Preco OR LimiteMaximo = 0)");
            sb.AppendLine("ORDER BY IsNull(Terceiro,'') DESC, IsNull(Produto,'') DESC, IsNull(Tipo,'') DESC, LimiteMinimo DESC");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@Entidade", SqlDbType.VarChar, 10).Value = strEntidade;
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = curPreco;
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                curDesc1 = MainMod.drdecimal(reader["Desconto1"]);
                curDesc2 = MainMod.drdecimal(reader["Desconto2"]);
                curDesc3 = MainMod.drdecimal(reader["Desconto3"]);
            }
            reader.Close();
            reader.Dispose();
            cmd.Dispose();
        }

        /// <summary>
        /// WeFatLine form of LancaLinhaMovProComCalc: the line to change is named by its
        /// MovProduto NumRegisto (0 posts a new line) and the promotion value comes as text. The
        /// line is posted by LancaLinhaMovProComCalc; the values only the WeFatLine sends
        /// (description, cubage, converted quantity, pallets, pieces, return key, applicator) are
        /// then written on the posted line, and the fixed client price/discounts are stored when
        /// marcapreco/marcadesconto ask for it. Returns "" or an "exp_" message.
        /// </summary>
        public string LancaLinhaMovProComCalc_WeFatLine(int numregisto, string tipomov, string numero, string data,
            string cliente, string produto, string descricaoproduto, string armazem,
            decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3,
            decimal cub1, decimal cub2, decimal cub3, decimal quantcub, decimal quantconvert,
            string observacoes, string localizacao, string lote, string loteDataValidade, string loteDataFabrico,
            string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento,
            string fornecedor, string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda,
            int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod,
            decimal outuniquant, string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra,
            int atualizacustospdiversos, string promocaoprecovalor, string saft_serialnumber, string udi,
            decimal mc_arm_perc, decimal mc_arm_valor, decimal mc_farm_perc, decimal mc_farm_valor, decimal mc_farm_fee, decimal mc_farm_inf, decimal mc_port1041, decimal mc_precobase, decimal mc_valormargem, string mc_escalao, decimal mc_pvp,
            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional,
            string FormCaption, string Modulo, bool ForceCalculaOutrosImpostos, ref int NumReg_Registado, ref string IdentificaRegistado,
            bool blnMostraMsg, int EfeitosVenda, decimal paletes, decimal pecas, string tipodev, string numerodev, string anodev,
            int marcapreco, int marcadesconto, int act_precos_lote, string listacomposicao, string fitofarmaceutico_aplicador,
            string medida, decimal factor, string Saft_Reason, int edi, string edi_quantidadeporembalagem, string edi_tipoembalagem,
            string edi_tipodesconto, string edi_tipopercentagem)
        {
            string identifica = "";
            if (numregisto > 0)
            {
                SqlConnection connId = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
                connId.Open();
                SqlCommand cmdId = new SqlCommand("Select Identifica from MovProduto With (NoLock) Where NumRegisto=@numregisto", connId);
                cmdId.Parameters.Add("@numregisto", SqlDbType.Int).Value = numregisto;
                object objId = cmdId.ExecuteScalar();
                cmdId.Dispose();
                connId.Close();
                connId.Dispose();
                if (objId == null || objId == DBNull.Value || objId.ToString().Trim().Length == 0)
                {
                    return "exp_" + "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.";
                }
                identifica = objId.ToString();
            }

            string strSaida = LancaLinhaMovProComCalc(identifica, tipomov, numero, data, cliente, produto, armazem, quantidade, preco, d1, d2, d3,
                observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento,
                fornecedor, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa,
                outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, MainMod.drdecimal(promocaoprecovalor),
                saft_serialnumber, udi, mc_arm_perc, mc_arm_valor, mc_farm_perc, mc_farm_valor, mc_farm_fee, mc_farm_inf, mc_port1041, mc_precobase,
                mc_valormargem, mc_escalao, mc_pvp, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional,
                FormCaption, Modulo, ForceCalculaOutrosImpostos, ref NumReg_Registado, ref IdentificaRegistado, false, 0);

            if (strSaida.Length > 0 || NumReg_Registado <= 0)
            {
                return strSaida;
            }

            // The return key is year (4), number (8) and type, as the returns list reads it.
            string strChaveDevolucao = "";
            if (tipodev.Trim().Length > 0)
            {
                strChaveDevolucao = string.Format("{0}{1}{2}", anodev, numerodev, tipodev);
            }

            SqlConnection connUpd = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            connUpd.Open();
            SqlCommand cmdUpd = new SqlCommand();
            cmdUpd.Connection = connUpd;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Update MovProduto Set Cubicagem1=@cub1, Cubicagem2=@cub2, Cubicagem3=@cub3, QuantCubicagem=@quantcub,");
            sb.AppendLine("Paletes=@paletes, Pecas=@pecas, FitoFarmaceutico_Aplicador=@fito");
            if (quantconvert != 0) sb.AppendLine(", QuantConvert=@quantconvert");
            if (descricaoproduto.Trim().Length > 0) sb.AppendLine(", Descricao=@descricao");
            if (strChaveDevolucao.Length > 0) sb.AppendLine(", ChaveDevolucao=@chavedevolucao");
            sb.AppendLine("Where NumRegisto=@numregisto");
            cmdUpd.CommandText = sb.ToString();
            cmdUpd.Parameters.Add("@cub1", SqlDbType.Money).Value = cub1;
            cmdUpd.Parameters.Add("@cub2", SqlDbType.Money).Value = cub2;
            cmdUpd.Parameters.Add("@cub3", SqlDbType.Money).Value = cub3;
            cmdUpd.Parameters.Add("@quantcub", SqlDbType.Money).Value = quantcub;
            cmdUpd.Parameters.Add("@paletes", SqlDbType.Money).Value = paletes;
            cmdUpd.Parameters.Add("@pecas", SqlDbType.Money).Value = pecas;
            cmdUpd.Parameters.Add("@fito", SqlDbType.Text).Value = fitofarmaceutico_aplicador ?? "";
            SqlParameter pQuantConvert = cmdUpd.Parameters.Add("@quantconvert", SqlDbType.Decimal);
            pQuantConvert.Precision = 19;
            pQuantConvert.Scale = 10;
            pQuantConvert.Value = quantconvert;
            cmdUpd.Parameters.Add("@descricao", SqlDbType.VarChar, 50).Value = descricaoproduto.Length > 50 ? descricaoproduto.Substring(0, 50) : descricaoproduto;
            cmdUpd.Parameters.Add("@chavedevolucao", SqlDbType.VarChar, 20).Value = strChaveDevolucao;
            cmdUpd.Parameters.Add("@numregisto", SqlDbType.Int).Value = NumReg_Registado;
            cmdUpd.ExecuteNonQuery();
            cmdUpd.Dispose();
            connUpd.Close();
            connUpd.Dispose();

            if (marcapreco == 1 || marcadesconto == 1)
            {
                SetClienteProdutoValores(utilizador, cliente, produto, marcapreco == 1, marcadesconto == 1, preco, d1, d2, d3);
            }

            return strSaida;
        }
    }
}
