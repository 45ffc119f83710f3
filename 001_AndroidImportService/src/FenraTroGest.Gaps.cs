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
    }
}
