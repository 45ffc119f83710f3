/*
 * Holds general parameters read from the database and applies them to stock rules: whether a
 * product's stock is controlled, a product's weighted average cost, its inventory price, the
 * salesperson for a client and product, the server clock and a dynamic barcode. Init must run
 * first. It opens its own connection and loads the ParamGeral, ParamGeralDiv and Actualiza values
 * into the instance fields that CheckProdutoDiversos, CtrlExistencia and GetNewCodBarrasDinamico
 * read. The other methods take a connection or command from the caller instead of creating one.
 * CtrlExistencia calls CheckProdutoDiversos to classify a product, and CalcPMC picks one of three
 * averaging formulas from ParamGeral on every call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// Classe que contem as estruturas das tabelas dos parametros
    /// </summary>
    partial class CVerba
	{
        /// <summary>
        /// Inicia as variaveis do tipo CVerba
        /// </summary>
        public bool Init(string sqlServer, string sqlDatabase, string sqlUid, string sqlPassword, string gstrUtilizador, string strAssemblyKeyp)
        {
            // The result becomes true only after both queries have run. If anything throws, the
            // method returns false, but the fields assigned in the next lines keep the values
            // already given to them.
            bool Init = false;
            m_sqlServer = sqlServer;
            m_sqlDatabase = sqlDatabase;
            m_sqlUid = sqlUid;
            m_sqlPassword = sqlPassword;
            // The connection string is built once here and kept, so the fields assigned by Init
            // are the only place it comes from.
            m_connstrDB = MainMod.ConnStrManual(sqlServer, sqlDatabase, sqlUid, sqlPassword);
            m_AssemblyKeyP = strAssemblyKeyp;
            m_gstrUtilizador = gstrUtilizador;

            // The connection belongs to Init. It is closed on success, closed again in the catch
            // if still open, and disposed below whether or not the queries succeeded.
            SqlConnection conn = new SqlConnection();
            try
            {
                conn.ConnectionString = m_connstrDB;
                conn.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                StringBuilder strSQL = new StringBuilder();

                // The left outer join on ParamGeralDiv.NumRegisto>0 brings in the
                // ControlaQuant_Div, _Srv and _Por columns, which are null when no such row
                // exists. Only the first row returned is used.
                strSQL.Append("Select ParamGeralDiv.ControlaQuant_Por as ControlaQuant_Por,ParamGeralDiv.ControlaQuant_Srv as ControlaQuant_Srv,ParamGeralDiv.ControlaQuant_Div as ControlaQuant_Div,ProdDiversos,ProdDiversos2,ProdDiversos3,ProdDiversos4,ProdDiversos5,ProdDiversos6,ProdDiversos7,ProdDiversos8, ContribuinteEmpresa, CasaDecPreco,CasaDec,CasaDecQuant,Ano,Mes,CambioDef,ActualizaUPC,AnoCalculo,ControlaANo,ControlaMes,ControlaQuant, ");
                strSQL.Append("DescRef0, DescRef1,CodBarrasDinamico  ");
                strSQL.Append(" from ParamGeral with(nolock) ");
                strSQL.Append(" Left Outer Join ParamGeralDiv on ParamGeralDiv.NumRegisto>0 ");



                cmd.CommandText = strSQL.ToString();

                SqlDataReader drTemp = cmd.ExecuteReader();

                // When no row is returned, none of the parameter fields below are assigned.
                if (drTemp.Read())
                {
                    // These flags are later compared with 1 (or with 0 for the barcode flag), so
                    // any other stored value behaves as "off" in CtrlExistencia and as "on" in
                    // GetNewCodBarrasDinamico.
                    m_gintUsaCodBarrasDinamico = MainMod.drint(drTemp["CodBarrasDinamico"]);
                    m_gintCasaDec = MainMod.drint(drTemp["CasaDec"]);
                    m_gintCasaDecQuant = MainMod.drint(drTemp["CasaDecQuant"]);
                    m_gintCasaDecPreco = MainMod.drint(drTemp["CasaDecPreco"]);
                    m_gintControlaQuant = MainMod.drint(drTemp["ControlaQuant"]);
                    m_gintControlaQuant_Div = MainMod.drint(drTemp["ControlaQuant_Div"]);
                    m_gintControlaQuant_Srv = MainMod.drint(drTemp["ControlaQuant_Srv"]);
                    m_gintControlaQuant_Por = MainMod.drint(drTemp["ControlaQuant_Por"]);
                    m_gstrAno = drTemp["Ano"].ToString();
                    m_gstrMes = drTemp["Mes"].ToString();
                    m_gstrCambio = drTemp["CambioDef"].ToString();
                    m_gintActualizaUPC = MainMod.drint(drTemp["ActualizaUPC"]);
                    m_gstrAnoCalculo = drTemp["AnoCalculo"].ToString();
                    m_gstrControlaAno = drTemp["ControlaAno"].ToString();
                    m_gstrControlaMes = drTemp["ControlaMes"].ToString();
                    m_contribuinteEmpresa = drTemp["ContribuinteEmpresa"].ToString();

                    // These eight product codes are the ones CheckProdutoDiversos compares
                    // against, so it gives correct results only after this read has succeeded.
                    m_gstrProDiv = drTemp["ProdDiversos"].ToString();
                    m_gstrProDiv2 = drTemp["ProdDiversos2"].ToString();
                    m_gstrProDiv3 = drTemp["ProdDiversos3"].ToString();
                    m_gstrProDiv4 = drTemp["ProdDiversos4"].ToString();
                    m_gstrProDiv5 = drTemp["ProdDiversos5"].ToString();
                    m_gstrProDiv6 = drTemp["ProdDiversos6"].ToString();
                    m_gstrProDiv7 = drTemp["ProdDiversos7"].ToString();
                    m_gstrProDiv8 = drTemp["ProdDiversos8"].ToString();

                    // These captions label the two reference values in the stock message built by
                    // CtrlExistencia.
                    m_gstrDescRef0 = drTemp["DescRef0"].ToString();
                    m_gstrDescRef1 = drTemp["DescRef1"].ToString();
                }
                drTemp.Close();

                
                // The same command is reused for a second query, which is possible only because
                // the first reader was closed just above.
                cmd.CommandText = "Select Versao from Actualiza with (nolock)";
                drTemp = cmd.ExecuteReader();
                if (drTemp.Read())
                {
                    m_versaoAPP = drTemp["Versao"].ToString();
                }
                drTemp.Close();

                drTemp.Dispose();
                conn.Close();

                Init = true;
            }
            catch (Exception ex)
            {
                if (conn.State == System.Data.ConnectionState.Open) conn.Close();
            }
            conn.Dispose();

           
            TAjudaMovPro AjudaMovPro = new TAjudaMovPro();

            return Init;
        }

        /// <summary>
        /// Returns true when the code exactly matches any of the eight product codes loaded by
        /// Init. The comparison is ordinal and case-sensitive, so "abc" does not match "ABC". The
        /// nested ifs stop at the first match, and false is set only when all eight differ.
        /// </summary>
        public bool CheckProdutoDiversos(string produto)
        {
            bool result = true;
            if (!m_gstrProDiv.Equals(produto))
            {
                if (!m_gstrProDiv2.Equals(produto))
                {
                    if (!m_gstrProDiv3.Equals(produto))
                    {
                        if (!m_gstrProDiv4.Equals(produto))
                        {
                            if (!m_gstrProDiv5.Equals(produto))
                            {
                                if (!m_gstrProDiv6.Equals(produto))
                                {
                                    if (!m_gstrProDiv7.Equals(produto))
                                    {
                                        if (!m_gstrProDiv8.Equals(produto))
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether stock is controlled for the product and, when it is and existencia is
        /// negative, writes a Portuguese warning into refmsg. refmsg is left untouched in every
        /// other case. A product code not found in produtos is never controlled. ref0, ref1 and
        /// refdtvalidade must not be null, because Trim is called on them.
        /// </summary>
        public bool CtrlExistencia(SqlConnection connRead, string produto, string localizacao, string ref0, string ref1, string refdtvalidade, decimal existencia, ref string refmsg)
        {
            bool IsPraDiverso = false;
            bool IsServico = false;
            bool IsPorte = false;
            bool IsControlaExistencia = false;
            int ControloRef = 0;
            StringBuilder sbmsg = new StringBuilder();
            
            DataTable dtProduto = new DataTable();
            SqlCommand cmdCountP = new SqlCommand();
            cmdCountP.Connection = connRead;
            // The code parameter is VarChar 15, so a longer product code is truncated to that
            // length before matching.
            cmdCountP.CommandText = "select codigo,ctrlexistencia,servico,portes, ControloRef from produtos With (NoLock) where codigo=@codigo";
            cmdCountP.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            SqlDataAdapter adpCountP = new SqlDataAdapter(cmdCountP);
            adpCountP.Fill(dtProduto);
            if (dtProduto.Rows.Count > 0)
            {
                IsServico = MainMod.drint(dtProduto.Rows[0]["Servico"]) == 1;
                IsPorte = MainMod.drint(dtProduto.Rows[0]["Portes"]) == 1;
                IsPraDiverso = CheckProdutoDiversos(produto);
                ControloRef = MainMod.drint(dtProduto.Rows[0]["ControloRef"]);

                // The product's own CtrlExistencia flag turns control on regardless of the global
                // ControlaQuant setting. The rules below can only add control, never remove it.
                if (MainMod.drint(dtProduto.Rows[0]["CtrlExistencia"]) == 1)
                {
                    IsControlaExistencia = true;
                }

                // With global control on, each product category follows its own flag. For example,
                // a service whose ControlaQuant_Srv is 0 and whose own CtrlExistencia is 0 stays
                // uncontrolled.
                if (m_gintControlaQuant == 1)
                {
                    if (IsPraDiverso)
                    {
                        if (m_gintControlaQuant_Div == 1)
                        {
                            IsControlaExistencia = true;
                        }
                    }
                    if (IsServico)
                    {
                        if (m_gintControlaQuant_Srv == 1)
                        {
                            IsControlaExistencia = true;
                        }
                    }
                    if (IsPorte)
                    {
                        if (m_gintControlaQuant_Por == 1)
                        {
                            IsControlaExistencia = true;
                        }
                    }

                    // A product that is not a miscellaneous item, not a service and not a shipping
                    // charge is always controlled while the global flag is 1.
                    if (!IsPraDiverso && !IsServico && !IsPorte)
                    {
                        IsControlaExistencia = true;
                    }
                }
            }

            if (IsControlaExistencia)
            {
                // Only a negative existencia produces a message. Zero stock still counts as
                // controlled but gives no text.
                if (existencia < 0)
                {
                    // With ControloRef 0 the message names only the product. Otherwise it adds the
                    // location, the references and the expiry date, each on its own line.
                    if (ControloRef == 0)
                    {
                        sbmsg.AppendFormat("O produto {0} não têm existência!", produto);
                    }
                    else
                    {
                        sbmsg.AppendFormat(" O produto {0} não têm existência!\n", produto);
                        sbmsg.AppendFormat("Localização:{0}", localizacao);

                        if (ref0.Trim().Length > 0)
                        {
                            // If the Init caption is empty, no newline or label is written, so the
                            // reference value is appended directly after the text that comes
                            // before it.
                            if (m_gstrDescRef0.Trim().Length > 0)
                            {
                                sbmsg.AppendFormat("\n{0}:", m_gstrDescRef0);
                            }
                            sbmsg.Append(ref0);

                        }
                        if (ref1.Trim().Length > 0)
                        {
                            if (m_gstrDescRef1.Trim().Length > 0)
                            {
                                sbmsg.AppendFormat("\n{0}:", m_gstrDescRef1);
                            }
                            sbmsg.Append(ref1);
                        }
                        if (refdtvalidade.Trim().Length > 0)
                        {
                            // The expiry date is formatted through MainMod.PData before being
                            // added.
                            sbmsg.AppendFormat("\nData de Validade: {0}", MainMod.PData( refdtvalidade));
                        }
                    }
                    refmsg = sbmsg.ToString();
                }
            }
            return IsControlaExistencia;
        }

        /// <summary>
        /// Returns the weighted average cost of Produto from its movements, optionally limited to
        /// those up to Data and NumRegisto and by sqlAdicional. It includes one not-yet-saved
        /// movement given by Afecta ("E+" or "E-"), Quantidade and PrecoCusto. The formula comes
        /// from ParamGeral.FormulaPrecoMedioCusto. Any formula value other than 1, 2 or 3 returns
        /// 0.
        /// </summary>
        public decimal CalcPMC(SqlConnection conn, string Produto, string Afecta, decimal PrecoCusto, decimal Quantidade, string Data, int NumRegisto, decimal ValorIliq, string sqlAdicional)
		{
			decimal PMC=0;
			try
			{
				StringBuilder strSql=new StringBuilder();
				StringBuilder strSqlAux= new StringBuilder() ;
                int intFormulaPrecoMediocusto = 0;
                object DataAlteraPMC = null;

                SqlCommand cmdAux = new SqlCommand();             
                SqlCommand cmdAlteraPMC = new SqlCommand();
                cmdAlteraPMC.Connection = conn;
                cmdAux.Connection = conn;

                cmdAux.CommandText = "Select FormulaPrecoMedioCusto from ParamGeral";
                // A missing or zero formula setting is treated as formula 1 by the check below.
                intFormulaPrecoMediocusto = MainMod.drint(cmdAux.ExecuteScalar());
                cmdAux.Dispose();

                if (intFormulaPrecoMediocusto == 0)
                {
                    intFormulaPrecoMediocusto = 1;
                }




                // strSql holds the filters shared by every formula and strSqlAux holds the date
                // filter for the MovProdutoAlteraPmc lookup. Both use @data, which each query
                // below binds only when Data is not blank.
                if (Data.Trim().Length != 0)
                {
                    strSql.Append(" and MovProduto.Data <= @data ");
                    strSqlAux.Append(" and data<= @data");
                }
				if (NumRegisto != 0)
				{
					strSql.AppendFormat(" and MovProduto.NumRegisto <= {0} ",NumRegisto);
				}
				// sqlAdicional is appended as raw SQL text, so it must start with its own " and
				// ..." connector.
				if (sqlAdicional.Trim() != "")
				{
					strSql.Append(sqlAdicional);
				}

				decimal lMQuant=0								;
				decimal lMQuantQxP		=0						;
				decimal lMQuantDesconto	=0						;
				decimal lMQuantDespesa	=0						;
                decimal lMQuantCalcFacDesco_Conv = 0;
                // Formula 1 is a global average: sums of entries minus sums of exits over the
                // filtered movements, counted from the latest cost reset when one exists.
                if (intFormulaPrecoMediocusto == 1)
				{
                    DataTable dtAlteraPMC = new DataTable();

                    cmdAlteraPMC.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;                    
                    if (Data.Trim().Length != 0) cmdAlteraPMC.Parameters.Add("@data", SqlDbType.VarChar).Value = Data;
                    // Takes the latest cost reset for the product, up to Data when given.
                    cmdAlteraPMC.CommandText = string.Format("Select top 1 * from MovProdutoAlteraPmc with (nolock) Where Produto=@produto {0} Order by data desc", strSqlAux.ToString());

                    SqlDataAdapter adpAux = new SqlDataAdapter(cmdAlteraPMC);
                    adpAux.Fill(dtAlteraPMC);
                    if (dtAlteraPMC.Rows.Count > 0)
                    {
                        cmdAux.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = dtAlteraPMC.Rows[0]["IdentificaMP"];
                        cmdAux.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = Produto;
                        cmdAux.CommandText = "select NumRegisto from movproduto With (NoLock) where codigo=@codigo and Identifica=@identifica ";
                        DataTable dtAux = new DataTable();
                        adpAux = new SqlDataAdapter(cmdAux);
                        adpAux.Fill(dtAux);
                        // When the reset's movement is found, only movements on or after the reset
                        // date and at or after its NumRegisto are averaged. When it is not found,
                        // NumRegisto<0 removes every movement with a non-negative NumRegisto.
                        if (dtAux.Rows.Count > 0)
                        {
                            DataAlteraPMC = dtAlteraPMC.Rows[0]["Data"];
                            strSql.Append(" and MovProduto.Data>=@dataalterapmc ");
                            strSql.AppendFormat(" and MovProduto.NumRegisto>={0} ", dtAux.Rows[0]["NumRegisto"]);
                        }
                        else
                        {
                            strSql.AppendFormat("and MovProduto.NumRegisto<0");
                        }
                    }



					//Entradas
					StringBuilder strSqlSOMA=new StringBuilder() ;
                    // The column aliases Quant, QxP, Desco, Desp and MCalculoFacturaDesconto are
                    // read back by name below. QxP sums the stored ValorIliq column.
                    strSqlSOMA.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    strSqlSOMA.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    strSqlSOMA.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    strSqlSOMA.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    strSqlSOMA.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
					strSqlSOMA.Append(" from movproduto With (NoLock) where codigo=@Produto ");
                    strSqlSOMA.Append(" and afectastk='E+'");
					strSqlSOMA.Append(strSql.ToString());

                    // Parameters are cleared and added again before each query, because cmdAux
                    // still holds @identifica and @codigo from the reset lookup.
                    cmdAux.Parameters.Clear();
                    cmdAux.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;
                    if (Data.Trim().Length != 0) cmdAux.Parameters.Add("@data", SqlDbType.VarChar).Value = Data;
                    // @dataalterapmc is bound only when a reset row was found, which is also the
                    // only case in which strSql refers to it.
                    if (DataAlteraPMC != null) cmdAux.Parameters.AddWithValue("@dataalterapmc", DataAlteraPMC);
                    cmdAux.CommandText = strSqlSOMA.ToString();
                    SqlDataReader drAux = cmdAux.ExecuteReader();
					if (drAux.Read())
					{
						lMQuant	= MainMod.drdecimal(drAux["Quant"])		;
                        lMQuantQxP = MainMod.drdecimal(drAux["Qxp"]);
                        lMQuantDesconto = MainMod.drdecimal(drAux["Desco"]);
                        lMQuantDespesa = MainMod.drdecimal(drAux["Desp"]);
                        lMQuantCalcFacDesco_Conv = MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                    }
                    drAux.Close();


					//O Query Abanda do update do Movimento
					if (Afecta =="E+")
					{
						lMQuant +=Quantidade;
						lMQuantQxP += Quantidade * PrecoCusto;
					}

					//Saidas
					strSqlSOMA.Remove(0,strSqlSOMA.Length);
                    strSqlSOMA.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    strSqlSOMA.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    strSqlSOMA.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    strSqlSOMA.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    strSqlSOMA.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
					strSqlSOMA.Append(" from movproduto With (NoLock) where codigo=@Produto ");
                    strSqlSOMA.Append(" and afectastk='E-'");
					strSqlSOMA.Append(strSql.ToString());

                    cmdAux.CommandText = strSqlSOMA.ToString();
                    cmdAux.Parameters.Clear();
                    cmdAux.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;
                    if (Data.Trim().Length != 0) cmdAux.Parameters.Add("@data", SqlDbType.VarChar).Value = Data;
                    if (DataAlteraPMC != null) cmdAux.Parameters.AddWithValue("@dataalterapmc", DataAlteraPMC);
                    drAux = cmdAux.ExecuteReader();
					if (drAux.Read())
					{
                        lMQuant -= MainMod.drdecimal(drAux["Quant"]);
                        lMQuantQxP -= MainMod.drdecimal(drAux["Qxp"]);
                        lMQuantDesconto -= MainMod.drdecimal(drAux["Desco"]);
                        lMQuantDespesa -= MainMod.drdecimal(drAux["Desp"]);
                        lMQuantCalcFacDesco_Conv -= MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                    }
                    drAux.Close();

					//O Query Abanda do update do Movimento
					if (Afecta =="E-")
					{
						lMQuant -=Quantidade;
						lMQuantQxP -= Quantidade * PrecoCusto;
					}


				
					//Calcula
					if (lMQuant == 0)
						PMC	= 0	;
					else
					{
						PMC	= lMQuantQxP / lMQuant;
                        PMC -= lMQuantDesconto / lMQuant;
                        PMC += lMQuantDespesa / lMQuant;
                        PMC -= lMQuantCalcFacDesco_Conv / lMQuant;
					}
				}
                else if (intFormulaPrecoMediocusto == 2)
                {
                    decimal PreDts = 0;
                    decimal PrOlds = 0;
                    decimal SomaStk = 0;
                    decimal PrecoMedio = 0;

                    strSqlAux.Remove(0,strSqlAux.Length);
                    strSqlAux.Append("Select MovProduto.AfectaSTK,MovProduto.QuantNormal,MovProduto.QuantNormal * MovProduto.Preco as ValorIliq ,MovProduto.TotalDesconto,MovProduto.ValDespesa,MCalculoFacturaDesconto=isnull(MovProduto.CalculoFacturaDesconto,0) ,MDataAlteraPMC=IsNull( MovProdutoAlteraPMC.Data,'') ");
                    strSqlAux.Append(" from MovProduto With (NoLock) ");
                    strSqlAux.Append(" Left Outer Join MovProdutoAlteraPMC With (NoLock) on (MovProdutoAlteraPMC.Produto=MovProduto.Codigo and MovProdutoAlteraPMC.Data=MovProduto.Data and MovProdutoAlteraPMC.IdentificaMP=MovProduto.Identifica )");
                    strSqlAux.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA'  and MovProduto.Estado<>'A' ");
                    strSqlAux.Append(strSql.ToString());
                    strSqlAux.Append(" order by MovProduto.Data,MovProduto.NumRegisto ");

                    cmdAux.CommandText = strSqlAux.ToString();
                    cmdAux.Parameters.Clear();
                    cmdAux.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;
                    if (Data.Trim().Length != 0) cmdAux.Parameters.Add("@data", SqlDbType.VarChar).Value = Data;
                    SqlDataReader drAux = cmdAux.ExecuteReader();
                    while (drAux.Read())
                    {
                        // "S+" lowers and "S-" raises the running stock without changing the
                        // average price.
                        if (drAux["AfectaStk"].ToString().Equals("S+"))
                        {
                            SomaStk -= MainMod.drdecimal(drAux["QuantNormal"]);
                        }
                        else if (drAux["AfectaStk"].ToString().Equals("S-"))
                        {
                            SomaStk += MainMod.drdecimal(drAux["QuantNormal"]);
                        }
                        else if (drAux["AfectaStk"].ToString() == "E+")
                        {
                            // An empty MDataAlteraPMC means no cost reset is joined to this entry,
                            // so its net value is blended with the current stock. Example: average
                            // 10 on 6 units, then an entry of 4 units worth 60, gives (60 + 60) /
                            // 10 = 12.
                            if (drAux["MDataAlteraPMC"].ToString().Length == 0)
                            {
                                PrOlds = PrecoMedio * SomaStk;
                                SomaStk += MainMod.drdecimal(drAux["QuantNormal"]);
                                PreDts = MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                            }
                            else
                            {
                                // An entry joined to a cost reset discards the earlier stock and
                                // price. The stock becomes this entry's quantity and the average
                                // becomes its net value per unit.
                                PreDts = MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                                PrOlds = 0;
                                SomaStk = MainMod.drdecimal(drAux["QuantNormal"]);
                            }
                            PrecoMedio = 0;
                            // When running stock is zero or negative the average falls to 0, and
                            // the next entry then starts from PrOlds = 0. Every step is rounded to
                            // 4 decimals by MainMod.ArredondaVal.
                            PrecoMedio = SomaStk > 0 ? (PrOlds + PreDts) / SomaStk : 0;
                            PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                        }
                        else if (drAux["AfectaStk"].ToString() == "E-")
                        {
                            // An "E-" removes both its quantity and its net value from the running
                            // total, then averages what remains.
                            PrOlds = PrecoMedio * SomaStk;
                            SomaStk -= MainMod.drdecimal(drAux["QuantNormal"]);
                            PreDts = ((MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"])) * -1);
                            PrecoMedio = 0;
                            PrecoMedio = SomaStk > 0 ? (PrOlds + PreDts) / SomaStk : 0;
                            PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                            
                        }
                    }
                    drAux.Close();
                    drAux.Dispose();

                    // The pending movement is applied last using PrecoCusto. Here the division is
                    // guarded with != 0 instead of > 0, and a non-positive stock is zeroed just
                    // after.
                    if (Afecta == "E+")
                    {
                        PrOlds = PrecoMedio * SomaStk;
                        SomaStk += Quantidade;
                        PreDts = (Quantidade) * (PrecoCusto);
                        PrecoMedio = 0;
                        PrecoMedio = SomaStk != 0 ? (PrOlds + PreDts) / SomaStk : 0;
                        PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                    }
                    if (Afecta == "E-")
                    {
                        PrOlds = PrecoMedio * SomaStk;
                        SomaStk -= Quantidade;
                        PreDts = ((Quantidade) * (PrecoCusto) * -1);
                        PrecoMedio = 0;
                        PrecoMedio = SomaStk != 0 ? (PrOlds + PreDts) / SomaStk : 0;
                        PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                    }
                    // Whatever the replay produced, an empty or negative final stock reports a
                    // cost of 0.
                    if (SomaStk <= 0)
                    {
                        PrecoMedio = 0;		
                    }
                    PMC = PrecoMedio;
                }
                else if (intFormulaPrecoMediocusto == 3)
                {
                    decimal PreDts = 0;
                    decimal PrOlds = 0;
                    decimal SomaStk = 0;
                    decimal Negativo = 0;
                    decimal PrecoMedio = 0;

                    strSqlAux.Remove(0, strSqlAux.Length);
                    strSqlAux.Append("Select MovProduto.AfectaSTK,MovProduto.QuantNormal,MovProduto.QuantNormal * MovProduto.Preco as ValorIliq,MovProduto.TotalDesconto,MovProduto.ValDespesa,MCalculoFacturaDesconto=isnull(MovProduto.CalculoFacturaDesconto,0),MDataAlteraPMC=IsNull( MovProdutoAlteraPMC.Data,'') ");
                    strSqlAux.Append(" from MovProduto With (NoLock) ");
                    strSqlAux.Append("  Left Outer Join MovProdutoAlteraPMC With (NoLock) on (MovProdutoAlteraPMC.Produto=MovProduto.Codigo and MovProdutoAlteraPMC.Data=MovProduto.Data and MovProdutoAlteraPMC.IdentificaMP=MovProduto.Identifica )");
                    strSqlAux.Append(" where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA' and MovProduto.Estado<>'A' ");
                    strSqlAux.Append(strSql.ToString());
                    strSqlAux.Append("  order by MovProduto.Data,MovProduto.NumRegisto ");

                    cmdAux.Parameters.Clear();
                    cmdAux.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;
                    if (Data.Trim().Length != 0) cmdAux.Parameters.Add("@data", SqlDbType.VarChar).Value = Data;
                    cmdAux.CommandText = strSqlAux.ToString();
                    SqlDataReader drAux = cmdAux.ExecuteReader();
                    while (drAux.Read())
                    {
                        if (drAux["AfectaStk"].ToString().Equals("S+"))
                        {
                            // Negativo moves with the stock but is never clamped, so it records
                            // how far the product has gone below zero.
                            SomaStk -= MainMod.drdecimal(drAux["QuantNormal"]);
                            Negativo -= MainMod.drdecimal(drAux["QuantNormal"]);
                            if (SomaStk < 0)
                            {
                                SomaStk = 0;
                            }
                            if (Negativo <= 0)
                            {
                                SomaStk = 0;
                            }
                        }
                        else if (drAux["AfectaStk"].ToString().Equals("S-"))
                        {
                            SomaStk += MainMod.drdecimal(drAux["QuantNormal"]);
                            Negativo += MainMod.drdecimal(drAux["QuantNormal"]);
                            if (SomaStk < 0)
                            {
                                SomaStk = 0;
                            }
                            if (Negativo <= 0)
                            {
                                SomaStk = 0;
                            }
                        }
                        else if (drAux["AfectaStk"].ToString() == "E+")
                        {
                            // Example: Negativo is -3, then an entry of 5 units worth 50 arrives.
                            // Stock is reset to 0 first, Negativo becomes 2, PrOlds is 0 and the
                            // new average is 50 / 5 = 10.
                            if (Negativo <= 0)
                            {
                                SomaStk = 0;
                            }
                            Negativo += MainMod.drdecimal(drAux["QuantNormal"]);
                            if (drAux["MDataAlteraPMC"].ToString().Equals(""))
                            {
                                PrOlds = PrecoMedio * SomaStk;
                                SomaStk += MainMod.drdecimal(drAux["QuantNormal"]);
                                PreDts = MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                            }
                            else
                            {
                                PreDts = MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"]);
                                PrOlds = 0;
                                SomaStk = MainMod.drdecimal(drAux["QuantNormal"]);
                            }
                            PrecoMedio = 0;
                            
                            // Clamping here stops a negative stock from turning the average
                            // negative. Zero stock gives an average of 0.
                            if (SomaStk < 0)
                            {
                                SomaStk = 0;
                            }
                            PrecoMedio = SomaStk > 0 ? (PrOlds + PreDts) / SomaStk : 0;
                            PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                        }
                        else if (drAux["AfectaStk"].ToString() == "E-")
                        {
                            // An "E-" that follows a shortage also starts from zero stock before
                            // subtracting its quantity and value.
                            if (Negativo <= 0)
                            {
                                SomaStk = 0;
                            }

                            Negativo -= MainMod.drdecimal(drAux["QuantNormal"]);

                            PrOlds = PrecoMedio * SomaStk;
                            SomaStk -= MainMod.drdecimal(drAux["QuantNormal"]);
                            PreDts = ((MainMod.drdecimal(drAux["ValorIliq"]) - MainMod.drdecimal(drAux["TotalDesconto"]) + MainMod.drdecimal(drAux["ValDespesa"]) - MainMod.drdecimal(drAux["MCalculoFacturaDesconto"])) * -1);

                            if (SomaStk < 0)
                            {
                                SomaStk = 0;
                            }
                            PrecoMedio = 0;
                             PrecoMedio = SomaStk > 0 ? (PrOlds + PreDts) / SomaStk : 0;
                            PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                        }
                    }
                    drAux.Close();
                    drAux.Dispose();

                    if (Afecta == "E+")
                    {
                        // For the pending entry the Negativo reset applies as in the loop. This
                        // block does not change Negativo.
                        if (Negativo <= 0)
                        {
                            SomaStk = 0;
                        }
                        PrOlds = PrecoMedio * SomaStk;
                        SomaStk += Quantidade;
                        // With Quantidade 0 the pending movement changes only value. ValorIliq is
                        // then added to the stock's value without adding units.
                        if (Quantidade != 0)
                        {
                            PreDts = (Quantidade) * (PrecoCusto);
                        }
                        else
                        {
                            PreDts = ValorIliq;
                        }
                        PrecoMedio = 0;
                        PrecoMedio = SomaStk != 0 ? (PrOlds + PreDts) / SomaStk : 0;
                        PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                    }

                    // The pending "E-" does not check Negativo. Unlike formula 2, a non-positive
                    // final stock is not zeroed here, although a stock of exactly 0 still gives 0.
                    if (Afecta == "E-")
                    {
                        PrOlds = PrecoMedio * SomaStk;
                        SomaStk -= Quantidade;
                        if (Quantidade != 0)
                        {
                            PreDts = (Quantidade) * (PrecoCusto) * -1;
                        }
                        else
                        {
                            PreDts = ValorIliq * -1;
                        }
                        PrecoMedio = 0;
                        PrecoMedio = SomaStk != 0 ? (PrOlds + PreDts) / SomaStk : 0;
                        PrecoMedio = MainMod.ArredondaVal(PrecoMedio, 4);
                    }
                    PMC = PrecoMedio;
                }
			}
            catch (Exception ex)
            {
              // Any database or arithmetic error in the three formulas is passed on to the caller,
              // so CalcPMC never returns a partial value.
              throw ex;
            }

			return PMC;
		}


        /// <summary>
        /// Reads one price for the product. strTabelaOrigem decides whether it comes from the
        /// product record (PRODUTOS) or from the latest movement (MOVPRODUTO). Any other origin, or
        /// MOVPRODUTO without strpDataRef, builds no query and returns 0. strpDataRef must not be
        /// null, because Trim is called on it.
        /// </summary>
        public decimal GetPrecoInventario(SqlConnection conn, string strProduto, string strTabelaOrigem, string strPrecarioPro, string strpDataRef, string strSQL_Adicional)
        {
            decimal lMDctPrecoIven = 0;
            StringBuilder strSQL = new StringBuilder();
            StringBuilder strSQL1 = new StringBuilder();
            string strPrecario = strPrecarioPro.ToUpper();

            // Sale prices are always read from the product record, even when the movement table
            // was asked for.
            if (strPrecario.ToUpper().Trim().StartsWith("PRECOVENDA"))
            {
                if (strTabelaOrigem.ToUpper().Equals("MOVPRODUTO"))
                {
                    strTabelaOrigem = "PRODUTOS";
                }
            }



            // On the product record the short names UPCOMPRA, UPCUSTO and PMCUSTO map to the long
            // column names. Any other name is used as the column as it stands, so it must be a
            // real produtos column.
            if (strTabelaOrigem.ToUpper().Equals("PRODUTOS"))
            {
                if (strPrecario.ToUpper().Equals("UPCOMPRA"))
                    strPrecario = "ULTPRECOCOMPRA";
                if (strPrecario.ToUpper().Equals("UPCUSTO"))
                    strPrecario = "ULTPRECOCUSTO";
                if (strPrecario.ToUpper().Equals("PMCUSTO"))
                    strPrecario = "PRECOMEDIOCUSTO";

                strSQL.AppendFormat("Select MPreco=Isnull({0},0) from produtos With (NoLock) where codigo=@codigo", strPrecario);
            }

            // On movements the long names map the other way, to the short column names. For
            // example, PRECOMEDIOCUSTO with a reference date reads PMCUSTO from the latest
            // movement, by Data then NumRegisto, up to that date whose value is above 0.
            if (strTabelaOrigem.ToUpper().Equals("MOVPRODUTO"))
            {
                if (strpDataRef.Trim().Length > 0)
                {
                    strSQL1.Append(" and Data<=@data ");

                    if (strPrecario.ToUpper().Equals("ULTPRECOCOMPRA")) strPrecario = "UPCOMPRA";
                    if (strPrecario.ToUpper().Equals("ULTPRECOCUSTO")) strPrecario = "UPCUSTO";
                    if (strPrecario.ToUpper().Equals("PRECOMEDIOCUSTO")) strPrecario = "PMCUSTO";
                    // strSQL_Adicional is inserted as raw SQL between the date filter and the
                    // positive-value filter, so it needs its own " and ..." connector.
                    strSQL.AppendFormat("Select top 1 MPreco=Isnull({0},0) from MovProduto With (NoLock) where codigo=@codigo {1} {2} and Isnull({3},0)>0 Order by Data desc,NumRegisto desc", strPrecario, strSQL1.ToString(), strSQL_Adicional, strPrecario);

                }
            }

            if (strSQL.ToString().Length > 0)
            {
                SqlCommand cmdPreco = new SqlCommand { Connection = conn, CommandText = strSQL.ToString() };
                // A null product code is sent as an empty string, which matches no product unless
                // one has an empty code, giving 0.
                cmdPreco.Parameters.Add("@codigo", SqlDbType.VarChar).Value = strProduto ?? "";
                if (strpDataRef.Trim().Length > 0) cmdPreco.Parameters.Add("@data", SqlDbType.VarChar).Value = strpDataRef;
                // A missing row or null value reaches MainMod.drdecimal as the scalar result and
                // becomes the returned price.
                lMDctPrecoIven = MainMod.drdecimal(cmdPreco.ExecuteScalar());
            }
            return lMDctPrecoIven;
        }

        public string GET_Vendedor_str(SqlCommand cmdBase, string strCliente, string strProduto, string strUtilizador)
        {
            string strVendedorRET = "";
            cmdBase.Parameters.Clear();
            cmdBase.CommandType = CommandType.StoredProcedure;
            cmdBase.CommandText = "GetVendedor";
            SqlParameterCollection p = cmdBase.Parameters;
            // The return value is registered so the procedure call matches its signature, but only
            // the output parameter is read.
            p.Add("RETURN_VALUE", SqlDbType.Int);
            p["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
            // The parameter sizes are fixed (user 2, client 10, product 15, result 2), so longer
            // inputs are truncated when sent.
            p.Add("@Utilizador", SqlDbType.VarChar, 2);
            p.Add("@Cliente", SqlDbType.VarChar, 10);
            p.Add("@Produto", SqlDbType.VarChar, 15);
            p.Add("@VendedorRet", SqlDbType.VarChar, 2);
            p["@VendedorRet"].Direction = ParameterDirection.Output;

            p["@Utilizador"].Value = strUtilizador;
            p["@Cliente"].Value = strCliente;
            p["@Produto"].Value = strProduto;
            

            try
            {
                cmdBase.ExecuteNonQuery();
                strVendedorRET = p["@VendedorRet"].Value.ToString();
            }
            catch (SqlException ex)
            {
                // SQL errors from the procedure are rethrown unchanged, and no value is returned
                // in that case.
                throw;
            }

            return strVendedorRET;
        }

        /// <summary>
        /// Returns the database server's current time from getdate(), so every caller uses the
        /// server clock instead of the local one. The value goes through DateTime.ToString, so its
        /// text format follows the process's current culture. An empty string is returned only if
        /// no row is read.
        /// </summary>
        public string Get_DataSysServer(SqlConnection conn)
        {
            string strData = "";
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select getdate() as MDataSys";
            SqlDataReader drAux = cmd.ExecuteReader();
            if (drAux.Read())
            {
                strData = drAux["MDataSys"].ToString();
            }
            drAux.Close();


            return strData;
        }

        /// <summary>
        /// Returns the existing dynamic barcode for the product, references and expiry date
        /// combination. When there is none, it issues a new one after the highest dynamic barcode in
        /// MovProduto. It returns an empty string when dynamic barcodes are turned off in the
        /// settings.
        /// </summary>
        public string GetNewCodBarrasDinamico(SqlConnection conn,string Produto, int ControloRef, string Ref0, string Ref1, string RefDtValidade)
        {
            string strRetCodBarras = "";

            StringBuilder sbSQL = new StringBuilder();
            

            // When Init loaded CodBarrasDinamico as 0, no lookup is made and no barcode is issued.
            if (m_gintUsaCodBarrasDinamico == 0)
            {
                return "";
            }

            // When several barcodes exist for the same product, references and expiry date, the
            // highest one is reused.
            sbSQL.Append("Select top 1 CodigoBarras from MovProduto With (NoLock) ");
            sbSQL.Append(" WHERE Codigo=@codigo ");
            sbSQL.Append(" AND Ref0=@ref0 ");
            sbSQL.Append(" AND Ref1=@ref1 ");
            sbSQL.Append(" AND RefDtValidade=@refdtvalidade ");
            sbSQL.Append(" ORDER BY CodigoBarras Desc ");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sbSQL.ToString();
            // Null arguments are sent as empty strings, so a null reference matches movements
            // stored with an empty one.
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar).Value = Produto ?? "";
            cmd.Parameters.Add("@ref0", SqlDbType.VarChar).Value = Ref0 ?? "";
            cmd.Parameters.Add("@ref1", SqlDbType.VarChar).Value = Ref1 ?? "";
            cmd.Parameters.Add("@refdtvalidade", SqlDbType.VarChar).Value = RefDtValidade ?? "";
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                strRetCodBarras = dr["CodigoBarras"].ToString();
            }
            dr.Close();

            // Only when no barcode exists for this combination is a new one issued after the
            // highest existing one with the fixed prefix. Max works on text, which matches numeric
            // order only while all such codes have the same length.
            if (strRetCodBarras.Trim().Length == 0)
            {
                cmd.CommandText = "Select Max(CodigoBarras) as Ultimo from MovProduto With (NoLock) where CodigoBarras like '654321%' ";
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    strRetCodBarras = dr["Ultimo"].ToString();
                }
                dr.Close();

                // With no prior barcode, a 15-character string of zeros stands in, so the
                // numbering starts at 1.
                if (strRetCodBarras.Equals(""))
                {
                    strRetCodBarras = new string( '0',15);
                }
                // Everything after the first eight characters is read as a number by
                // MainMod.drlong and incremented. For example, the zero string leaves "0000000",
                // which becomes 1.
                strRetCodBarras = strRetCodBarras.Substring(8);
                strRetCodBarras = (MainMod.drlong(strRetCodBarras) + 1).ToString();
                // The incremented number is passed to MainMod.Zerar with width 9 and "0" and
                // appended after the fixed prefix.
                strRetCodBarras = string.Format("654321{0}", MainMod.Zerar(strRetCodBarras, 9, "0"));
            }
            return strRetCodBarras;

        }

	}
}
