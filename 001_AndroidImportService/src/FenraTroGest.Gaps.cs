using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Members that the pieces of FenraTroGest call but that no piece declared. The settings
    /// below are the names the callers read; Init (FenraTroGest.38.cs) loads the values into the
    /// m_g* fields of CWelraNor.11.cs, so each name reads its m_g* field.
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
        /// Backing field of LastNumRegistoLancado (FenraTroGest.7.cs): NumRegisto of the last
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
        /// Applies the client's surcharge rate (Clientes.TaxaAgravamento, in %) to a price and
        /// rounds the result to the price decimals. A rate of 0 leaves the price as it is (still
        /// rounded).
        /// </summary>
        public decimal TaxaAgravamento_cur(SqlConnection conn, string strCliente, decimal curPreco)
        {
            decimal curTemp = curPreco;
            decimal curTaxa = MainMod.drdecimal(ResultaCampo("Clientes", "TaxaAgravamento", "Codigo", strCliente, "", conn));

            if (curTaxa != 0)
            {
                curTemp = curPreco * (1 + (curTaxa / 100));
            }

            curTemp = MainMod.ArredondaVal(curTemp, m_gintCasaDecPreco);
            return curTemp;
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
        /// promotion value to the cent.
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
        /// Groups the document's ImpostosMovProduto rows (Processa='S') by tax code and writes
        /// each group's totals, split across up to 6 VAT rates, into ImpostosMovTerceiro. Runs on
        /// the caller's command, so it shares its connection and transaction.
        /// </summary>
        private void CalculaImpostosMovTerceiro(SqlCommand cmd, string CliFor, string Terceiro, string Tipo, string Numero, string Ano, DateTime DataSys, string Utilizador)
        {
            bool existeImpostos = false;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.CommandText = "Select * from ImpostosMovProduto With (NoLock) Where Processa='S' and Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
            string[,] TabIva = new string[20, 6];
            decimal[,] TaxaIva = new decimal[20, 6];
            decimal[,] IncidIva = new decimal[20, 6];
            decimal[,] ValorIva = new decimal[20, 6];
            string[] CodigoImposto = new string[20];
            decimal[] Incidencia = new decimal[20];
            decimal[] Imposto = new decimal[20];
            decimal[] ValorIvaT = new decimal[20];
            for (int i = 0; i < 20; i++)
            {
                CodigoImposto[i] = "";
                for (int j = 0; j < 6; j++)
                {
                    TabIva[i, j] = "";
                }
            }
            int contador = -1;
            SqlDataReader rsAux = cmd.ExecuteReader();
            while (rsAux.Read())
            {
                existeImpostos = true;
                if (contador == -1) contador = 0;
                if (CodigoImposto[contador].ToUpper() != rsAux["CodigoImposto"].ToString().ToUpper())
                {
                    if (CodigoImposto[contador].ToUpper() != "") contador++;
                    CodigoImposto[contador] = rsAux["CodigoImposto"].ToString();
                }
                for (int j = 0; j < 6; j++)
                {
                    if (TabIva[contador, j] == rsAux["TabIva"].ToString() || (TabIva[contador, j] == "" && rsAux["TabIva"].ToString() != ""))
                    {
                        TabIva[contador, j] = rsAux["TabIva"].ToString();
                        TaxaIva[contador, j] = MainMod.drdecimal(rsAux["TaxaIVa"]);
                        IncidIva[contador, j] = IncidIva[contador, j] + MainMod.drdecimal(rsAux["Imposto"]);
                        ValorIva[contador, j] = ValorIva[contador, j] + MainMod.drdecimal(rsAux["ValorIva"]);
                        break;
                    }
                }
                Incidencia[contador] = Incidencia[contador] + MainMod.drdecimal(rsAux["Incidencia"]);
                Imposto[contador] = Imposto[contador] + MainMod.drdecimal(rsAux["Imposto"]);
                ValorIvaT[contador] = ValorIvaT[contador] + MainMod.drdecimal(rsAux["ValorIva"]);
            }
            rsAux.Close();
            rsAux.Dispose();
            if (existeImpostos == false) return;

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Clientes with (NoLock) where codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Fornece with (NoLock) where codigo=@Codigo";
            }
            int ArreIvaGeral = 0;
            int DecIvaGeral = 0;
            rsAux = cmd.ExecuteReader();
            if (rsAux.Read())
            {
                ArreIvaGeral = MainMod.drint(rsAux["ArreIvaGeral"]);
                DecIvaGeral = MainMod.drint(rsAux["DecIvaGeral"]);
            }
            rsAux.Close();
            rsAux.Dispose();

            for (int i = 0; i < 20; i++)
            {
                if (CodigoImposto[i].Trim().Length != 0)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 20).Value = CodigoImposto[i];
                    cmd.Parameters.Add("@Incidencia", SqlDbType.Money).Value = Incidencia[i];
                    cmd.Parameters.Add("@Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(Imposto[i], DecIvaGeral, ArreIvaGeral);
                    for (int j = 0; j < 6; j++)
                    {
                        cmd.Parameters.Add(string.Format("@TabIva{0}", j + 1), SqlDbType.VarChar, 3).Value = TabIva[i, j];
                        cmd.Parameters.Add(string.Format("@TaxaIva{0}", j + 1), SqlDbType.Money).Value = TaxaIva[i, j];
                        cmd.Parameters.Add(string.Format("@IncidIva{0}", j + 1), SqlDbType.Money).Value = IncidIva[i, j];
                        cmd.Parameters.Add(string.Format("@ValIva{0}", j + 1), SqlDbType.Money).Value = ValorIva[i, j];
                    }
                    cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = ValorIvaT[i];
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    StringBuilder SQL = new StringBuilder();
                    SQL.AppendLine("Insert Into ImpostosMovTerceiro (");
                    SQL.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, CodigoImposto, Incidencia, Imposto, ");
                    SQL.AppendLine("TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, TaxaIva1, TaxaIva2, TaxaIva3, TaxaIva4, TaxaIva5, TaxaIva6, ");
                    SQL.AppendLine("IncidIva1, IncidIva2, IncidIva3, IncidIva4, IncidIva5, IncidIva6, ");
                    SQL.AppendLine("ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, ValorIva, ");
                    SQL.AppendLine("DataSys, Utilizador, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo ");
                    SQL.AppendLine(") Values (");
                    SQL.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @CodigoImposto, @Incidencia, @Imposto, ");
                    SQL.AppendLine("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TaxaIva1, @TaxaIva2, @TaxaIva3, @TaxaIva4, @TaxaIva5, @TaxaIva6, ");
                    SQL.AppendLine("@IncidIva1, @IncidIva2, @IncidIva3, @IncidIva4, @IncidIva5, @IncidIva6, ");
                    SQL.AppendLine("@ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @ValorIva, ");
                    SQL.AppendLine("@DataSys, @Utilizador, 'N', @DataSys, @Utilizador, ''");
                    SQL.AppendLine(")");
                    cmd.CommandText = SQL.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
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
