/*
 * Holds document-closing helpers that query the SQL Server connection they are given: a financial
 * discount calculation, next-number generation for a movement type, signing checks for a type and
 * year, consignment type and quantity checks, a parser for GuiaRef references, and a check that a
 * document's warehouses belong to its client. Several methods select MovProduto lines by type,
 * number or empty number, client and the m_gstrUtilizador value, so those lines must already be
 * written before the call. Consignacao_CtrlQuantidades relies on GuiaRef_Desmonta and
 * Consignacao_QtyConsumida, and the rest use helpers in MainMod, ResultaCampo and
 * Arredonda_Valores. Only ProximoNumTabTipoMov accepts a transaction and attaches it to its
 * commands.
 */
using System;

using System.Windows.Forms;


using System.Data;

using System.Data.SqlClient;

using System.Text;
using System.Net.Security;


namespace AndroidImportService
{
	public partial class FenraTroGest
	{

		/// <summary>
		/// Picks one of three ways to compute a financial discount, decided by which tables have
		/// rows: the tier table TabDescontosFinanceirosPatamares, else the client/product table
		/// TabDescontosFinanceiros, else the client's own DescontoFinanceiroPerc applied to
		/// curTotal_IncidenciaDescontoFinanceiro. In both table modes the amount is added onto
		/// whatever curRet_DescontoFinanceiro holds on entry, so pass 0 for a fresh total, and the
		/// returned percentage is set to 0 because rates vary per line.
		/// </summary>
		public void Calcular_Desc_Financeiro(SqlConnection conn, string strCliente, string strTipo, string strNumero, string strAno, ref decimal curRet_DescontoFinanceiroPerc, ref decimal curRet_DescontoFinanceiro, decimal curTotal_IncidenciaDescontoFinanceiro)
		{

			DataTable rsTDF = new DataTable();
			DataTable rsC = new DataTable();
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = conn;
			SqlDataAdapter adp = new SqlDataAdapter(cmd);

			decimal curDescFin = 0;
			string _Grupo = "";
			string _Familia = "";
			string _SubFamilia = "";

			cmd.CommandText = "Select count(*) from TabDescontosFinanceirosPatamares  with(nolock) ";
			// The count only decides the mode: any row in the tier table sends the client into
			// tier mode, even if no tier matches its products, and then the discount keeps its
			// entry value.
			int existeTBDFP = (int)cmd.ExecuteScalar();
			int existeTBDF = 0;
			// The per-product table is counted only when the tier table is empty, so existeTBDF
			// stays 0 whenever tier mode applies.
			if (existeTBDFP == 0)
			{
				cmd.CommandText = "Select count(*) from TabDescontosFinanceiros  with(nolock) ";
				existeTBDF = (int)cmd.ExecuteScalar();
			}

			if (existeTBDFP > 0)
			{
				cmd.Parameters.Clear();
				cmd.CommandText = "Select Grupo,Familia,SubFamilia from Clientes With (NoLock) where Codigo=@cliente ";
				cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
				adp.Fill(rsTDF);
				// A client code with no row leaves the three classification values empty, so the
				// join below then matches only tiers whose client columns are blank.
				if (rsTDF.Rows.Count > 0)
				{
					_Grupo = rsTDF.Rows[0]["Grupo"].ToString();
					_Familia = rsTDF.Rows[0]["Familia"].ToString();
					_SubFamilia = rsTDF.Rows[0]["SubFamilia"].ToString();
				}
				rsTDF.Dispose();

				StringBuilder strSQL1 = new StringBuilder();
				strSQL1.Append("Select MovProduto.Codigo,MovProduto.ValorIliq,MovProduto.TotalDesconto,MDescontoFinanceiro=TabDescontosFinanceirosPatamares.DescontoFinanceiro from MovProduto With (NoLock) ");
				strSQL1.Append(" Inner Join Produtos With (NoLock) On Produtos.Codigo=MovProduto.Codigo");

				// A blank tier column acts as a wildcard; a product line joins to every tier whose
				// filled columns all match the client's and product's Grupo, Familia and
				// SubFamilia, so a line matching two tiers appears twice and is counted twice.
				strSQL1.Append(" Inner Join TabDescontosFinanceirosPatamares With (NoLock) on ((TabDescontosFinanceirosPatamares.GrupoCli='' OR TabDescontosFinanceirosPatamares.GrupoCli=@grupocli) ");
				strSQL1.Append(" AND (TabDescontosFinanceirosPatamares.FamiliaCli='' OR TabDescontosFinanceirosPatamares.FamiliaCli=@familiacli) ");
				strSQL1.Append(" AND (TabDescontosFinanceirosPatamares.SubFamiliaCli='' OR TabDescontosFinanceirosPatamares.SubFamiliaCli=@subfamiliacli) ");

				strSQL1.Append(" AND (TabDescontosFinanceirosPatamares.GrupoPro='' OR TabDescontosFinanceirosPatamares.GrupoPro=Produtos.Grupo) ");
				strSQL1.Append(" AND (TabDescontosFinanceirosPatamares.FamiliaPro='' OR TabDescontosFinanceirosPatamares.FamiliaPro=Produtos.Familia) ");
				strSQL1.Append(" AND (TabDescontosFinanceirosPatamares.SubFamiliaPro='' OR TabDescontosFinanceirosPatamares.SubFamiliaPro=Produtos.SubFamilia)) ");
				strSQL1.Append(" WHERE MovProduto.Tipo=@tipo and MovProduto.Numero=@numero and MovProduto.Ano=@ano ");
				// Only lines of this user's pending document with SelecFecha=1 take part in this
				// mode, as in the per-product mode below.
				strSQL1.Append(" and MovProduto.CliFor='C' and MovProduto.Terceiro=@cliente and MovProduto.Utilizador=@util and isnull(MovProduto.SelecFecha,0)=1 ");

				cmd.Parameters.Clear();
				cmd.CommandText = strSQL1.ToString();

				cmd.Parameters.Add("@grupocli", SqlDbType.VarChar).Value = _Grupo;
				cmd.Parameters.Add("@familiacli", SqlDbType.VarChar).Value = _Familia;
				cmd.Parameters.Add("@subfamiliacli", SqlDbType.VarChar).Value = _SubFamilia;
				cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
				cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
				cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
				cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
				cmd.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
				cmd.CommandText = strSQL1.ToString();


				adp.Fill(rsC);
				if (rsC.Rows.Count > 0)
				{
					foreach (DataRow a in rsC.Rows)
					{
						curDescFin = 0;
						// Only positive rates count. Example: ValorIliq 100, TotalDesconto 10 and
						// rate 2 give (100 - 10) * (2 / 100) = 1.8 added to the total.
						if (MainMod.drdecimal(a["MDescontoFinanceiro"]) > 0)
						{
							curDescFin = MainMod.drdecimal(a["ValorIliq"]) - MainMod.drdecimal(a["TotalDesconto"]);
							curDescFin = curDescFin * (MainMod.drdecimal(a["MDescontoFinanceiro"]) / 100);
						}
						curRet_DescontoFinanceiro = curRet_DescontoFinanceiro + curDescFin;

					}
				}
				rsC.Dispose();
				// Rounding through Arredonda_Valores is skipped when the sum is zero.
				if (curRet_DescontoFinanceiro != 0)
				{
					curRet_DescontoFinanceiro = Arredonda_Valores(conn, "C", strCliente, curRet_DescontoFinanceiro, TipoArredondamento.Total_Desconto);
				}

				curRet_DescontoFinanceiroPerc = 0;
				return;
			}

			if (existeTBDF > 0)
			{
				StringBuilder strSQLDF = new StringBuilder();
				strSQLDF.Append("Select MovProduto.Codigo,MovProduto.ValorIliq,MovProduto.TotalDesconto,MSelecFecha=IsNull(MovProduto.SelecFecha,0),MDescontoFinanceiro=TabDescontosFinanceiros.DescontoFinanceiro from MovProduto With (NoLock) ");
				// Rates here are keyed by the exact client and product pair; lines with no such
				// pair are dropped by the inner join and add nothing.
				strSQLDF.Append(" Inner Join TabDescontosFinanceiros With (NoLock) on (TabDescontosFinanceiros.Cliente=MovProduto.Terceiro and TabDescontosFinanceiros.Produto=MovProduto.Codigo)");
				strSQLDF.Append(" Where MovProduto.Tipo=@tipo and MovProduto.Numero=@numero and MovProduto.Ano=@ano");
				strSQLDF.Append(" and MovProduto.CliFor='C' and MovProduto.Terceiro=@cliente and MovProduto.Utilizador=@util and isnull(MovProduto.SelecFecha,0)=1 ");

				cmd.Parameters.Clear();
				cmd.CommandText = strSQLDF.ToString();
				cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
				cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
				cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
				cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
				cmd.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
				rsTDF = new DataTable();
				adp.Fill(rsTDF);
				if (rsTDF.Rows.Count > 0)
				{
					foreach (DataRow a in rsTDF.Rows)
					{

						curDescFin = 0;
						if (MainMod.drdecimal(a["MDescontoFinanceiro"]) > 0)
						{
							curDescFin = MainMod.drdecimal(a["ValorIliq"]) - MainMod.drdecimal(a["TotalDesconto"]);
							curDescFin = curDescFin * (MainMod.drdecimal(a["MDescontoFinanceiro"]) / 100);
						}
						curRet_DescontoFinanceiro = curRet_DescontoFinanceiro + curDescFin;

					}
				}
				rsTDF.Dispose();
				if (curRet_DescontoFinanceiro != 0)
				{
					curRet_DescontoFinanceiro = Arredonda_Valores(conn, "C", strCliente, curRet_DescontoFinanceiro, TipoArredondamento.Total_Desconto);
				}

				curRet_DescontoFinanceiroPerc = 0;
				return;
			}

			// Fallback when both tables are empty: one client-wide percentage on the incidence
			// total passed in by the caller.
			cmd.Parameters.Clear();
			cmd.CommandText = "Select isnull(DescontoFinanceiroPerc,0) from Clientes  with(nolock) Where codigo=@cliente";
			cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
			// IsNull turns a null percentage into 0, but a client code with no row makes
			// ExecuteScalar return null, and the decimal cast then throws.
			curRet_DescontoFinanceiroPerc = (decimal)cmd.ExecuteScalar();
			// With a zero percentage curRet_DescontoFinanceiro is left as passed in. Example:
			// incidence 500 and 3 percent give 500 * 0.03 = 15 before rounding.
			if (curRet_DescontoFinanceiroPerc > 0)
			{
				curRet_DescontoFinanceiro = curTotal_IncidenciaDescontoFinanceiro * (curRet_DescontoFinanceiroPerc / 100);
				curRet_DescontoFinanceiro = Arredonda_Valores(conn, "C", strCliente, curRet_DescontoFinanceiro, TipoArredondamento.Total_Desconto);
			}


		}

		/// <summary>
		/// Returns the eight-character next number for movement type strTipo. By default it is
		/// TabTipoMov.UltNumero + 1; for a type that increments by month, with strPData given, it
		/// continues the highest number of that month in the module's movement table; when
		/// D8632_NaoAltNumerador is 1 and the type has ControloHash or CopiaDocumentoOriginal, it
		/// continues the highest number of the year. An unknown type returns an empty string. The
		/// method only reads, so storing the number is left to the caller.
		/// </summary>
		public string ProximoNumTabTipoMov(SqlConnection conn, SqlTransaction trans, string strTipo, string strPData)
		{
			string strProximoNumero = "";
			int intIncMes = 0;
			string strAnoMes = "";
			string strNumModulo = "";
			bool _DocOrigNaoAltNum = false;
			int lngDOrigNaoAltNum = 0;


			try
			{

				// Read with conn and trans passed along; only the value 1 enables the yearly
				// numbering below.
				lngDOrigNaoAltNum = MainMod.drint(ResultaCampo("Paramgeral_OutrosDados", "D8632_NaoAltNumerador", "", "", "", conn, trans));

				SqlCommand cmdU = new SqlCommand();
				cmdU.Connection = conn;
				// A SqlCommand on a connection with an open transaction must carry that
				// transaction, so each command here attaches trans when one is given.
				if (trans != null) { cmdU.Transaction = trans; }

				cmdU.CommandText = "Select UltNumero,MIncrementaMes=IsNull(IncrementaMes,0),ControloHash,Modulo,CopiaDocumentoOriginal,CopiaDocumentoOriginal_Manual,CopiaDocumentoOriginal_Integrado from TabTipoMov With (NoLock) where Codigo=@Tipo";
				cmdU.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
				SqlDataReader rsTipoMov = cmdU.ExecuteReader();
				if (rsTipoMov.Read())
				{
					strProximoNumero = (MainMod.drint(rsTipoMov["UltNumero"]) + 1).ToString();
					strProximoNumero = strProximoNumero.Trim();
					// Only the last eight digits are kept. Example: UltNumero 123456789 gives
					// 123456790, cut to 23456790; UltNumero 41 gives 42, which is then passed to
					// Zerar with width 8 and fill 0.
					if ((strProximoNumero).Length > 8)
					{
						strProximoNumero = strProximoNumero.Substring(strProximoNumero.Length - 8, 8);
					}
					strProximoNumero = MainMod.Zerar(strProximoNumero, 8, "0");

					strNumModulo = rsTipoMov["Modulo"].ToString();
					intIncMes = MainMod.drint(rsTipoMov["MIncrementaMes"]);
					// Types with ControloHash 1 never use monthly numbering.
					if (MainMod.drint(rsTipoMov["ControloHash"]) == 1)
					{
						intIncMes = 0;
					}
					// Yearly mode is chosen only for types with ControloHash or
					// CopiaDocumentoOriginal set and only when the setting is 1; it also turns
					// monthly numbering off.
					if (MainMod.drint(rsTipoMov["ControloHash"]) == 1 || MainMod.drint(rsTipoMov["CopiaDocumentoOriginal"]) == 1)
					{
						if (lngDOrigNaoAltNum == 1)
						{
							intIncMes = 0;
							_DocOrigNaoAltNum = true;
						}
					}
				}
				rsTipoMov.Close();

				// Monthly mode needs strPData to have at least seven characters, as its first
				// seven are compared with the first seven of the Data column.
				if (intIncMes == 1)
				{
					//se foi selecionada a data, toma esta
					if ((strPData).Trim() != "")
					{
						// Module codes select the movement table; any other module leaves
						// strAnoMes empty, and the TabTipoMov-based number stands.
						if (strNumModulo == "CL" || strNumModulo == "FC")
						{
							strAnoMes = "MovCliente";
						}
						if (strNumModulo == "FO" || strNumModulo == "FF")
						{
							strAnoMes = "MovFornece";
						}
						if (strNumModulo == "ST")
						{
							strAnoMes = "MovProduto";
						}
						if (strNumModulo == "BA")
						{
							strAnoMes = "MovBanco";
						}
						if (strNumModulo == "CA")
						{
							strAnoMes = "MovCaixa";
						}
						if ((strAnoMes).Trim() != "")
						{
							strProximoNumero = "00000000";
							cmdU = new SqlCommand();
							if (trans != null) { cmdU.Transaction = trans; }
							cmdU.Connection = conn;
							// The table name comes only from the literal list above and is
							// formatted into the SQL text, since a table name cannot be passed as
							// a parameter.
							cmdU.CommandText = string.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and substring(Data,1,7)=@data Order by Numero Desc ", strAnoMes);
							cmdU.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
							cmdU.Parameters.Add("@data", SqlDbType.VarChar, 7).Value = (strPData).Substring(0, 7);
							SqlDataReader rsUltimoMov = cmdU.ExecuteReader();
							if (rsUltimoMov.Read())
							{
								strProximoNumero = (MainMod.drint(rsUltimoMov["Numero"]) + 1).ToString();
								strProximoNumero = strProximoNumero.Trim();
								if ((strProximoNumero).Length > 8)
								{
									strProximoNumero = strProximoNumero.Substring(strProximoNumero.Length - 8, 8);
								}
								strProximoNumero = MainMod.Zerar(strProximoNumero, 8, "0");

							}
							else
							{
								// With no movement in that month yet, the number is built from
								// characters 5 and 6 of strPData followed by Zerar of 1 at width
								// 6.
								strAnoMes = (strPData).Substring(5, 2);
								strAnoMes = MainMod.Zerar(strAnoMes, 2, "0");
								strProximoNumero = string.Format("{0}{1}", strAnoMes, MainMod.Zerar("1", 6, "0"));
							}
							rsUltimoMov.Close();
							rsUltimoMov.Dispose();

						}
					}
				}

				// Yearly mode replaces whatever the earlier steps produced and takes the year from
				// the first four characters of strPData, so strPData must have at least four
				// characters here.
				if (_DocOrigNaoAltNum)
				{
					strAnoMes = "";
					if (strNumModulo == "CL" || strNumModulo == "FC")
					{
						strAnoMes = "MovCliente";
					}
					if (strNumModulo == "FO" || strNumModulo == "FF")
					{
						strAnoMes = "MovFornece";
					}
					if (strNumModulo == "ST")
					{
						strAnoMes = "MovProduto";
					}
					if (strNumModulo == "BA")
					{
						strAnoMes = "MovBanco";
					}
					if (strNumModulo == "CA")
					{
						strAnoMes = "MovCaixa";
					}
					// Default kept when the module has no table or the year has no movement of
					// this type yet.
					strProximoNumero = "00000001";
					if ((strAnoMes).Trim() != "")
					{
						cmdU = new SqlCommand();
						if (trans != null) { cmdU.Transaction = trans; }
						cmdU.Connection = conn;
						cmdU.CommandText = string.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and Ano=@Ano Order by Numero Desc ", strAnoMes);
						cmdU.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
						cmdU.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = (strPData).Substring(0, 4);
						SqlDataReader rsUltimoMov = cmdU.ExecuteReader();
						if (rsUltimoMov.Read())
						{
							strProximoNumero = (MainMod.drint(rsUltimoMov["Numero"]) + 1).ToString();

						}
						rsUltimoMov.Close();
						rsUltimoMov.Dispose();
						// Trimming, cutting to eight digits and Zerar apply to the default value
						// as well.
						strProximoNumero = strProximoNumero.Trim();
						if ((strProximoNumero).Length > 8)
						{
							strProximoNumero = strProximoNumero.Substring(strProximoNumero.Length - 8, 8);
						}
						strProximoNumero = MainMod.Zerar(strProximoNumero, 8, "0");
					}

				}

			}
			catch (Exception)
			{
				throw;

			}


			return strProximoNumero;
		}

		/// <summary>
		/// Returns an empty string when type strTipo may be used in year strAno, or a user message
		/// otherwise. Client modules CL and FC need ControloHash or CopiaDocumentoOriginal set;
		/// when both are set, any MovCliente row of that type and year whose Hash is empty in its
		/// first 100 characters blocks the type. A type with no TabTipoMov row passes, since its
		/// module is empty, and a type with only one flag set skips both checks.
		/// </summary>
		public string ValidaTipoMov(SqlConnection conn, string strTipo, string strAno)
		{
			string retval = "";

			string _Modulo = "";
			string _AfectaCli = "";
			int _AfectaIva = 0;
			int _ControloHash = 0;
			int _CopiaOrig = 0;

			// A blank year defaults to the current calendar year.
			if (strAno.Trim().Equals("")) { strAno = DateTime.Now.Year.ToString(); }

			DataTable rsC = new DataTable();
			DataTable rTipo = new DataTable();

			SqlCommand cmd1 = new SqlCommand();
			cmd1.Connection = conn;
			cmd1.CommandText = "Select Modulo,AfectaCli,AfectaIva,ControloHash,CopiaDocumentoOriginal from TabTipoMov With (NoLock) where Codigo=@Codigo";
			cmd1.Parameters.Add("@Codigo", SqlDbType.VarChar, 3).Value = strTipo;
			SqlDataAdapter adp = new SqlDataAdapter(cmd1);
			adp.Fill(rTipo);
			if (rTipo.Rows.Count > 0)
			{
				_Modulo = rTipo.Rows[0]["Modulo"].ToString();
				_AfectaCli = rTipo.Rows[0]["AfectaCli"].ToString();
				_AfectaIva = MainMod.drint(rTipo.Rows[0]["AfectaIva"]);
				_ControloHash = MainMod.drint(rTipo.Rows[0]["ControloHash"]);
				_CopiaOrig = MainMod.drint(rTipo.Rows[0]["CopiaDocumentoOriginal"]);
			}

			if (_ControloHash.Equals(0) && _CopiaOrig.Equals(0))
			{
				if (_Modulo.Equals("CL") || _Modulo.Equals("FC"))
				{
					retval = "O Tipo de Movimento " + strTipo + " não está a Gerar Assinatura.\nDeve criar uma nova série deste Tipo de Movimento.";
				}
			}

			if (_ControloHash.Equals(1) && _CopiaOrig.Equals(1))
			{
				cmd1.Parameters.Clear();
				// Top 1 is enough, because a single unsigned row already blocks the type.
				cmd1.CommandText = "Select Top 1 [Hash] from MovCliente  with(nolock) Where Tipo=@Tipo and Ano=@Ano and Substring([Hash],1,100) =''";
				cmd1.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
				cmd1.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strAno;
				adp = new SqlDataAdapter(cmd1);
				adp.Fill(rsC);
				if (rsC.Rows.Count > 0)
				{

					if (rsC.Rows[0]["Hash"].ToString().Equals(""))
					{
						retval = "O tipo de Movimento " + strTipo + " não pode ser movimentado.\nForam detectados Movimentos sem assinatura para o ano de " + DateTime.Now.Year.ToString()
							+ "\nDeve criar uma nova série.";
					}
				}
			}

			adp.Dispose();
			cmd1.Dispose();
			rsC.Dispose();
			rTipo.Dispose();
			return retval;
		}

		/// <summary>
		/// Refuses to close a document whose type is an entry of the configured consignment
		/// delivery or return type lists. Otherwise it returns true.
		/// </summary>
		public Val_Msg_RET Consignacao_VerTipos(SqlConnection conn, string strTipo)
		{

			Val_Msg_RET vmRET = new Val_Msg_RET();
			// Allowed unless a match is found, and a missing parameter row also allows it. Entries
			// are found only when wrapped in ';', so a list must begin and end with ';' for its
			// first and last entries to match.
			vmRET.blnRet = true;

			DataTable rsC = new DataTable();
			SqlCommand cmd1 = new SqlCommand();
			cmd1.Connection = conn;
			cmd1.CommandText = "Select Consigna_Tipos,Consigna_TiposDev from Paramgeral_OutrosDados With (NoLock) ";
			SqlDataAdapter adp = new SqlDataAdapter(cmd1);
			adp.Fill(rsC);
			if (rsC.Rows.Count > 0)
			{

				// The type is searched as an entry within each ';'-separated list setting.
				// Example: ";CA;CS;" matches type CA.
				if (rsC.Rows[0]["Consigna_Tipos"].ToString().Contains(string.Format(";{0};", strTipo)) || rsC.Rows[0]["Consigna_TiposDev"].ToString().Contains(string.Format(";{0};", strTipo)))
				{
					vmRET.blnRet = false;
					vmRET.Msg = "CONTROLO DE CONSIGNAÇÕES\r\n\r\nNão pode encerrar este documento nesta opção!\r\nUtilize o WelraNor para o efeito.";
				}

			}

			return vmRET;
		}

		/// <summary>
		/// Checks that lines referencing a consignment document do not take more of a product than
		/// that document holds; without both type lists configured it passes. Lines come from the
		/// saved document given by strNumero and strAno or, when either is blank, from the client's
		/// pending lines with empty Numero for the m_gstrUtilizador value, grouped by product and
		/// GuiaRef. The first product over its limit stops the loop and sets the message.
		/// </summary>
		public Val_Msg_RET Consignacao_CtrlQuantidades(SqlConnection conn, string strCliente, string strTipo, string strNumero, string strAno)
		{
			Val_Msg_RET vmRET = new Val_Msg_RET();
			vmRET.blnRet = true;

			DataTable rsC = new DataTable();
			SqlCommand cmd1 = new SqlCommand();
			cmd1.Connection = conn;
			cmd1.CommandText = "Select Consigna_Tipos,Consigna_TiposDev from Paramgeral_OutrosDados With (NoLock) ";
			SqlDataAdapter adp = new SqlDataAdapter(cmd1);
			adp.Fill(rsC);

			string _Produto = "";
			string pMProdutoDescricao = "";
			string _guiaRefNum = "";
			string _guiaRefAno = "";
			string _guiaRefTipo = "";
			decimal _QtyBase = 0;
			decimal _QtyConsumida = 0;
			decimal _QtyAdicional = 0;
			decimal _QtyPendente = 0;
			decimal _QtyActual = 0;
			string _tiposDevolucao = "";
			string _tiposReferencia = "";

			if (rsC.Rows.Count > 0)
			{
				_tiposReferencia = rsC.Rows[0]["Consigna_Tipos"].ToString();
				_tiposDevolucao = rsC.Rows[0]["Consigna_TiposDev"].ToString();
			}

			if (_tiposReferencia.Trim().Length > 0 && _tiposDevolucao.Trim().Length > 0)
			{
				StringBuilder strSQL = new StringBuilder();
				strSQL.Append("Select MovProduto.Codigo,MProdutoDescricao=Produtos.Descricao,MovProduto.GuiaRef ");
				strSQL.Append(",MQuant=sum(Movproduto.QuantNormal) from MovProduto With (NoLock) ");
				strSQL.Append(" Inner join Produtos with (NoLock) on Produtos.Codigo=MovProduto.Codigo ");
				strSQL.Append(" Where MovProduto.Tipo=@tipo ");
				// cmd1 has no parameters yet, since the settings query above used none.
				cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;

				if (strNumero.Trim().Length > 0 && strAno.Trim().Length > 0)
				{
					cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
					cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
					cmd1.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
					strSQL.Append(" and MovProduto.Numero=@numero ");
					strSQL.Append(" and MovProduto.Ano=@ano ");
					strSQL.Append(" and MovProduto.Terceiro=@cliente ");
				}
				else
				{
					cmd1.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
					cmd1.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
					strSQL.Append(" and IsNull(MovProduto.Numero,'')=''");
					strSQL.Append(" and MovProduto.Ano=MovProduto.Ano ");
					strSQL.Append(" and MovProduto.Terceiro=@cliente ");
					strSQL.Append(" and MovProduto.Utilizador=@util ");
				}
				strSQL.Append(" and IsNull(MovProduto.GuiaRef,'')<>'' ");
				strSQL.Append(" Group By MovProduto.Codigo,Produtos.Descricao,MovProduto.GuiaRef");
				strSQL.Append(" Order by Codigo");
				cmd1.CommandText = strSQL.ToString();

				DataTable rsMP = new DataTable();
				adp = new SqlDataAdapter(cmd1);
				adp.Fill(rsMP);
				if (rsMP.Rows.Count > 0)
				{
					foreach (DataRow mP in rsMP.Rows)
					{
						// A GuiaRef of unexpected length yields an empty type, which the list test
						// below matches only if the list contains ';;'.
						GuiaRef_Desmonta(mP["GuiaRef"].ToString(), ref _guiaRefTipo, ref _guiaRefNum, ref _guiaRefAno);
						if (_tiposReferencia.Contains(string.Format(";{0};", _guiaRefTipo)))
						{
							_Produto = mP["Codigo"].ToString();
							pMProdutoDescricao = mP["MProdutoDescricao"].ToString();
							_QtyConsumida = 0;
							_QtyBase = 0;
							_QtyAdicional = 0;

							// Clearing is safe because rsMP is already filled; cmd1 is then reused
							// for each product's base-quantity query.
							cmd1.Parameters.Clear();
							cmd1.CommandText = "Select MValor=IsNull(Sum(QuantNormal),0) from MovProduto Whith (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and Codigo=@produto";
							cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = _guiaRefNum;
							cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = _guiaRefAno;
							cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = _guiaRefTipo;
							cmd1.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = _Produto;
							// Base quantity is the product's total in the referenced document, and
							// 0 when the product is absent there.
							_QtyBase = MainMod.drdecimal(cmd1.ExecuteScalar());

							_QtyConsumida = Consignacao_QtyConsumida(conn, _tiposDevolucao, _guiaRefTipo, _guiaRefNum, _guiaRefAno, _Produto, mP["GuiaRef"].ToString());

							_QtyPendente = 0;
							_QtyActual = MainMod.drdecimal(mP["MQuant"]);

							// Example: base 10, consumed 12 and current 5 give pending 10 - (0 +
							// 12 - 5) = 3; since 0 + 12 > 10 the check fails and the message shows
							// base 10, pending 3 and launched 5. _QtyAdicional stays 0 throughout.
							_QtyPendente = _QtyBase - (_QtyAdicional + _QtyConsumida - _QtyActual); /*QtyConsumida inclui a quantidade actual... retira-se, pois mais tarde vai ser calculada*/
							if (_QtyAdicional + _QtyConsumida > _QtyBase)
							{

								vmRET.blnRet = false;

								// A zero base means the product is missing from the referenced
								// document, so a different message is shown.
								if (_QtyBase == 0)
								{
									vmRET.Msg = string.Format("O produto {0}\r\n{1}\r\nnão se encontra no documento referenciado!", _Produto, pMProdutoDescricao);
								}
								else
								{
									vmRET.Msg = string.Format("Excedeu a quantidade disponível do produto {0}\r\n{1}\r\nQuantidade base: {2}\r\nQuantidade pendente: {3}\r\nQuantidade lançada: {4}", _Produto, pMProdutoDescricao, _QtyBase, _QtyPendente, _QtyActual);

								}

								break;

							}

						}

					}

				}
			}

			return vmRET;
		}

		/// <summary>
		/// Totals the quantity of strProduto already tied to strGuiaRef on every MovProduto line
		/// with SelecFecha 1, of any type. Lines with AfectaStk NA are always added, split only
		/// between the return total and the consumed total by the return type list; other lines add
		/// for S+ and subtract otherwise. Example: NA return 2, NA delivery 5, S+ 4 and a non-S+
		/// line of 1 give 5 + 4 - 1 + 2 = 10.
		/// </summary>
		private decimal Consignacao_QtyConsumida(SqlConnection conn, string strConsigna_TiposDev, string strTipo, string strNumero, string strAno, string strProduto, string strGuiaRef)
		{
			decimal retval = 0;
			decimal consumido = 0;
			decimal devolvido = 0;


			SqlCommand cmd1 = new SqlCommand();
			cmd1.Connection = conn;
			cmd1.CommandText = "Select Tipo,QuantNormal,AfectaStk from MovProduto Whith (NoLock) where Codigo=@produto and GuiaRef=@guiaref and IsNull(SelecFecha,0)=1";
			cmd1.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
			cmd1.Parameters.Add("@guiaref", SqlDbType.VarChar, 20).Value = strGuiaRef;

			SqlDataReader rsQC = cmd1.ExecuteReader();
			while (rsQC.Read())
			{
				//consignação avulsa, ou CA
				if (rsQC["AfectaStk"].ToString().Equals("NA"))
				{
					//devolução, ou CAD
					if (strConsigna_TiposDev.Contains(string.Format(";{0};", rsQC["Tipo"])))
					{
						devolvido = devolvido + MainMod.drdecimal(rsQC["QuantNormal"]);
					}
					else
					{
						consumido = consumido + MainMod.drdecimal(rsQC["QuantNormal"]);
					}
					//NOTA.......... por esta razão os tipos de entrada e devolução não podem coincidir NUNCA !!!!!!!!!!!!!!
				}
				else
				{
					//consignação completa ou retirada  (CS ou CR) 
					if (rsQC["AfectaStk"].ToString().Equals("S+"))
					{
						consumido = consumido + MainMod.drdecimal(rsQC["QuantNormal"]);
					}
					else
					{
						consumido = consumido - MainMod.drdecimal(rsQC["QuantNormal"]);
					}
				}

			}
			rsQC.Close();
			rsQC.Dispose();

			// Both totals are added together to form the amount compared with the base quantity.
			retval = consumido + devolvido;
			return retval;
		}

		/// <summary>
		/// Splits a document reference into type, year and number by its trimmed length; any length
		/// outside 16 to 19 leaves all three outputs empty. strGuiaRef must not be null, as Trim is
		/// called on it.
		/// </summary>
		public void GuiaRef_Desmonta(string strGuiaRef, ref string strRET_Tipo, ref string strRET_Numero, ref string strRET_Ano)
		{

			strRET_Tipo = "";
			strRET_Ano = "";
			strRET_Numero = "";

			// Length 16: type from characters 0 to 2, year 3 to 6, character 7 skipped, number
			// from 8 (eight characters).
			if ((strGuiaRef).Trim().Length == 16)
			{
				strRET_Tipo = (strGuiaRef).Trim().Substring(0, 3);
				strRET_Ano = (strGuiaRef).Trim().Substring(3, 4);
				strRET_Numero = (strGuiaRef).Trim().Substring(8);

			}
			else if ((strGuiaRef).Trim().Length == 17)
			{
				// Length 17: type 0 to 2, character 3 skipped, year 4 to 7, character 8 skipped,
				// number from 9.
				strRET_Tipo = (strGuiaRef).Trim().Substring(0, 3);
				strRET_Ano = (strGuiaRef).Trim().Substring(4, 4);
				strRET_Numero = (strGuiaRef).Trim().Substring(9);

			}
			else if ((strGuiaRef).Trim().Length == 18)
			{
				//tt aaaa nnnnnnnn
				strRET_Tipo = (strGuiaRef).Trim().Substring(3, 2);
				// The first three characters are skipped; after the two-character type and the
				// year, one character is skipped and the number starts at 10.
				strRET_Ano = (strGuiaRef).Trim().Substring(5, 4);
				strRET_Numero = strGuiaRef.Trim().Substring(10);

			}
			else if ((strGuiaRef).Trim().Length == 19)
			{
				//ttt aaaa nnnnnnnn
				strRET_Tipo = (strGuiaRef).Trim().Substring(3, 3);
				// Three leading characters are skipped as in the 18-character form, and the number
				// starts at 11.
				strRET_Ano = (strGuiaRef).Trim().Substring(6, 4);
				strRET_Numero = (strGuiaRef).Trim().Substring(11);
			}
		}


		/// <summary>
		/// Fails when warehouse strArmazem, or another warehouse already used on the client's
		/// pending lines of type strTipo, is tied through Armazens.Cliente to a different client;
		/// warehouses with no client pass. Nothing is checked unless strArmazem itself is tied to
		/// some client, and the first mismatch found returns with its message.
		/// </summary>
		public Val_Msg_RET Valida_Armazem_Cliente(SqlConnection conn, string strTipo, string strCliente, string strArmazem)
		{
			Val_Msg_RET vmRET = new Val_Msg_RET();
			vmRET.blnRet = true;
			DataTable rsC = new DataTable();
			DataTable rsDados = new DataTable();
			SqlCommand cmd1 = new SqlCommand();
			cmd1.Connection = conn;


			// The code is written into the SQL text with single quotes doubled and null read as
			// empty.
			if (MainMod.drint(MainMod.GetFieldValue(cmd1, string.Format("Select count(*) from Armazens Where Codigo='{0}' and isnull(cliente,'')<>'' ", (strArmazem ?? "").Replace("'", "''")))) > 0)
			{
				// só faz estas camparações se o armazém estiver mapeado para cliente/clientes
				if (strArmazem.Trim().Length > 0)
				{
					cmd1 = new SqlCommand();
					cmd1.Connection = conn;
					cmd1.CommandText = "Select MCliente=isnull(Cliente,'') from Armazens With (NoLock) where Codigo=@arm ";
					cmd1.Parameters.Add("@arm", SqlDbType.VarChar, 3).Value = strArmazem;
					SqlDataReader rsA = cmd1.ExecuteReader();
					if (rsA.Read())
					{
						string tstr = rsA["MCliente"].ToString();
						// Compared exactly here, without trimming the stored client code, while
						// the loop below trims it.
						if (tstr.Trim().Length > 0 && !tstr.Equals(strCliente))
						{
							vmRET.blnRet = false;
							vmRET.Msg = string.Format("Não pode movimentar o armazém {0} para o cliente {1}!", strArmazem, strCliente);
						}
					}
					rsA.Close();
					rsA.Dispose();

					if (!vmRET.blnRet) { return vmRET; }

				}

				if (vmRET.blnRet)
				// só faz estas camparações se o cliente estiver mapeado para cliente
				{
					StringBuilder strSQL = new StringBuilder();
					if (strArmazem.Trim().Length > 0)
					{
						// The given warehouse was already checked above, so it is left out of the
						// other warehouses.
						strSQL.Append(" and Armazem<>@armexcl");
					}
					rsC = new DataTable();
					cmd1.Parameters.Clear();
					// Pending lines are those with an empty Numero for this type, client and
					// m_gstrUtilizador value.
					cmd1.CommandText = string.Format("Select Distinct Armazem from MovProduto With (NoLock) Where Tipo=@tipo and Numero='' and Ano=Ano and Terceiro=@cli and Utilizador=@util {0}", strSQL);
					cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
					cmd1.Parameters.Add("@cli", SqlDbType.VarChar, 10).Value = strCliente;
					cmd1.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
					if (strArmazem.Trim().Length > 0)
					{
						cmd1.Parameters.Add("@armexcl", SqlDbType.VarChar).Value = strArmazem;
					}
					SqlDataAdapter adpA = new SqlDataAdapter(cmd1);
					adpA.Fill(rsC);
					if (rsC.Rows.Count > 0)
					{
						foreach (DataRow a in rsC.Rows)
						{
							cmd1.Parameters.Clear();
							cmd1.CommandText = "Select MCliente=isnull(Cliente,'') from Armazens With (NoLock) where Codigo=@arm";
							cmd1.Parameters.Add("@arm", SqlDbType.VarChar, 3).Value = a["Armazem"];
							rsDados = new DataTable();
							adpA = new SqlDataAdapter(cmd1);
							adpA.Fill(rsDados);
							if (rsDados.Rows.Count > 0)
							{
								string tstr = rsDados.Rows[0]["MCliente"].ToString().Trim();
								if (tstr.Length > 0 && !tstr.Equals(strCliente))
								{
									vmRET.blnRet = false;
									vmRET.Msg = string.Format("Não pode movimentar o armazém {0} para o cliente {1}", a["Armazem"], strCliente);
									// Stops at the first warehouse tied to another client.
									break;
								}

							}
						}

					}
				}
			}
			return vmRET;
		}

	}
}
