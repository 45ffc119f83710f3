/*
 * Records one product line of a movement document and decides whether a product falls under MVO
 * control. LancLinhasMovPro first reads the product row and checks stock and lot rules. It then
 * works out the cost prices and fills a TMovPro, which MeteNoMovPro inserts. The NumRegisto that
 * MeteNoMovPro returns drives the later updates of that row, the tax calculation, the log entry,
 * the Produtos cost updates and the optional extra-data record. Every statement in that method
 * runs through the shared cmdBase, so each step clears its parameters first. TAjudasMovPro carries
 * extra inputs in and results out, and some of its fields are cleared after use so the next line
 * starts clean. MVO_ProdutoComControlo narrows a product-level flag through a ParamGeral switch,
 * supplier exemption tables and a client setting.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;

using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using HtmlAgilityPack;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


namespace AndroidImportService
{
	public partial class FenraTroGest
	{
		//-------------------------------------------
		//--LANÇAMENTO DE LINHAS NO MOVPRODUTO
		//-------------------------------------------
		public bool LancLinhasMovPro(SqlConnection connRead, SqlCommand cmdBase, string MFormCaption, string Pro, string Desc, string Tip, string Num, string Ano, string PData, decimal Preco,
			decimal QuantN, decimal QuantC, decimal Cub1, decimal Cub2, decimal Cub3, decimal QCub, string IvaTab, decimal IvaTax,
			decimal ValIva, decimal Desc1P, decimal Desc2P, decimal Desc3P, decimal Desc1V, decimal Desc2V, decimal Desc3V,
			decimal DescGTot, decimal DescTot, decimal DespV, decimal DespP, string PVP, decimal PrecoAplic, decimal Portes, string Terc,
			string CliFor, string Uni, string Vend, string Arm, string AfCli, string AfFor, string AfStk, string Caixa, string Aplic,
			string TipEnc, string NumEnc, int RegEnc, string TipGuia, string NumGuia, string DataGuia,
			string[] Referenc, string ObsLin, string Chave, string Fechado, string ProdDiv, string Loc, string OutUniCod,
			decimal OutUniQuant, string ImpTrans, string Cambio, decimal ValCambio, string strVendFixo,
			ref TAjudaMovPro TAjudasMovPro, out decimal OutImpSomaIncIva, out decimal OutImpSomaValIva, out decimal OutImpValSomaSemIva,
			bool ForceCalculaOutrosImpostos, string udi, String saft_serialnumber, bool lancaoutrosdados, string saft_reason)
		{
			// The result flag becomes true once the product is accepted, and every early exit sets
			// it back to false before returning.
			bool LancLinhasMovPro = false;

			// Out parameters must be assigned on every path, including early returns. They only
			// get real values when CalculaImpostosMovProduto runs near the end.
			OutImpSomaIncIva = 0;
			OutImpSomaValIva = 0;
			OutImpValSomaSemIva = 0;

			decimal LocCid = 0;
			decimal LocCuPMedC = 0;
			decimal LocCuUltC = 0;
			decimal LocCuUltCusto = 0;
			string LocArm = "";
			decimal LocValorIliq = 0;
			int LocSin = 0;
			string LocLote = "";
			string LocDataValidade = "";
			string LocDataFabrico = "";

			TMovPro TMov = new TMovPro();

			int lngRetornoNumReg = 0;
			string strCodigoBarras = "";
			string strHora = "";

			// inicializa variaveis de retorno para a funcao
			TAjudasMovPro.lngRetornaNumRegistoMovProduto = 0;

			// The net line value comes from the caller through TAjudasMovPro and is not computed
			// here. It is the base for the cascaded discounts and for the cost VAT value.
			LocValorIliq = TAjudasMovPro.curValorIliq;

			// A blank product code ends the call with false before any database work.
			if (Pro.Trim() == "")
			{
				LancLinhasMovPro = false;
				return LancLinhasMovPro;
			}
			else
			{
				LocLote = "";
				LocDataValidade = "";
				LocDataFabrico = "";
				LocLote = TAjudasMovPro.strLote;
				LocDataValidade = TAjudasMovPro.strPDataValidade;
				LocDataFabrico = TAjudasMovPro.strPDataFabrico;

				// Lot data is kept all or nothing: if any of lot, manufacture date or expiry date
				// is blank, all three are cleared. This means a product that requires lots is
				// rejected at the lot check below whenever one of the three is missing.
				if (LocLote.Trim() == "" || LocDataFabrico.Trim() == "" || LocDataValidade.Trim() == "")
				{
					LocLote = "";
					LocDataFabrico = "";
					LocDataValidade = "";
				}
				LocCuPMedC = 0;
				LancLinhasMovPro = true;




				// Every return path after this point closes and disposes this connection, so any
				// new exit added below must do the same.
				SqlConnection _cnn = new SqlConnection();
				_cnn.ConnectionString = m_connstrDB;
				_cnn.Open();

				// cmdBase is reused for every statement in this method, so its parameters are
				// cleared before each new command text.
				cmdBase.CommandType = CommandType.Text;
				cmdBase.Parameters.Clear();
				StringBuilder sb = new StringBuilder();
				// A single product row supplies the stored costs, sales unit, lot flag, return
				// days, MC prices and serial-number settings used throughout the rest of the
				// method.
				sb.AppendLine("select descricao,vendedorhabitual,ctrlexistencia,precomediocusto,ultprecocompra,ultprecocompraCIva,ultprecocusto,DataUltCompra,DiasDevolucao,UnidadeVenda,Lote,Referencia, ");
				sb.AppendLine("PrecoVendaArmPVPMax,PrecoVendaArm,IvaTaxaCompra, saft_serialnumber, saft_serialnumbert, DispositivoMedic ");
				sb.AppendLine("from produtos  with(nolock) where codigo=@Produto");
				cmdBase.CommandText = sb.ToString();
				cmdBase.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Pro;
				SqlDataAdapter da = new SqlDataAdapter(cmdBase);
				DataTable dt = new DataTable();
				da.Fill(dt);


				// An unknown product code falls through to the final else and returns false
				// without writing anything.
				if (dt.Rows.Count > 0)
				{
					// The serial-number mode and fixed value are read now and used only at the
					// end, when the value for the extra-data record is chosen.
					String addefinedserialnumber = dt.Rows[0]["saft_serialnumber"].ToString();
					String fixedserialnumber = dt.Rows[0]["saft_serialnumbert"].ToString();
					int dispositivomedico = MainMod.drint(dt.Rows[0]["DispositivoMedic"]);

					//*** Verifica se existe este produto com existencia no armazem
					if (AfStk == "S+" || AfStk == "E-")
					{
						if (!(Tip == "AC+" || Tip == "AC-" || Tip == "TL+" || Tip == "TL-"))
						{     //---Excepções atendendo a que com estes tipos as quantidades sao de ajueste -------
							if (CtrlExistenciaProduto(connRead, Pro, Arm.Substring(0, 3)))
							{
								// A product whose Lote column is 1 cannot be moved without a lot,
								// and the lot may have been cleared above because a date was
								// missing.
								if (MainMod.drint(dt.Rows[0]["Lote"]) == 1 && LocLote.Trim() == "")
								{
									_cnn.Close();
									_cnn.Dispose();

									LancLinhasMovPro = false;
									return LancLinhasMovPro;
								}

								// Available balance for this product, warehouse, location and lot.
								LocCid = SaldoProduto_STR_PRC(Pro, Arm.Substring(0, 3), Loc, LocLote, "", "", "", "", "", "", "", "", "", "", false);

								// Example: QuantN 5 with a balance of 3 is rejected unless the
								// form caption is one of the two initial-balance captions. A
								// QuantN of zero or less skips the check.
								if (QuantN > 0)
								{
									if (LocCid <= 0 || LocCid < QuantN)
									{
										if (MFormCaption.ToUpper() != "SALDOS INICIAIS(FECHO ANO)" && MFormCaption.ToUpper() != "ENTRADA DE SALDOS INICIAIS")
										{
											_cnn.Close();
											_cnn.Dispose();

											LancLinhasMovPro = false;
											return LancLinhasMovPro;
										}
									}
								}
							}
						}
					}

					// For AfStk values starting with S, the line carries the product's stored
					// average, last purchase and last cost prices.
					if (AfStk.Substring(0, 1) == "S")
					{
						LocCuPMedC = MainMod.drdecimal(dt.Rows[0]["precoMedioCusto"]);
						LocCuUltC = MainMod.drdecimal(dt.Rows[0]["ultprecoCompra"]);
						LocCuUltCusto = MainMod.drdecimal(dt.Rows[0]["ultprecoCusto"]);
					}

					// The same stored costs are used for AfStk NA when CliFor is C.
					if (AfStk == "NA" && CliFor == "C")
					{
						LocCuPMedC = MainMod.drdecimal(dt.Rows[0]["precoMedioCusto"]);
						LocCuUltC = MainMod.drdecimal(dt.Rows[0]["ultprecoCompra"]);
						LocCuUltCusto = MainMod.drdecimal(dt.Rows[0]["ultprecoCusto"]);
					}

					// Custos iva
					TMov.curIvaCustos_Taxa = 0;
					TMov.curIvaCustos_Valor = 0;
					// For AfStk values starting with E, the TaxaCustos rate of the line's VAT
					// table is treated as an expense. Example: net 100, discounts 10 and rate 23
					// give 20.70, added to DespV, while 23 is added to DespP. The higher DespV
					// then raises the unit cost computed below.
					if (AfStk.Substring(0, 1) == "E")
					{
						TMov.curIvaCustos_Taxa = MainMod.drdecimal(ResultaCampo("TabIva", "TaxaCustos", "Codigo", IvaTab, "", connRead));
						if (TMov.curIvaCustos_Taxa > 0)
						{
							TMov.curIvaCustos_Valor = (LocValorIliq - DescTot) * (TMov.curIvaCustos_Taxa / 100);
							DespP = DespP + TMov.curIvaCustos_Taxa;
							DespV = DespV + TMov.curIvaCustos_Valor;
						}

						// Both initial-balance captions take Preco as all three cost prices.
						if (MFormCaption.ToUpper() == "SALDOS INICIAIS(FECHO ANO)" || MFormCaption.ToUpper() == "ENTRADA DE SALDOS INICIAIS")
						{
							//Precos de custo = Preco
							LocCuUltC = Preco;
							LocCuUltCusto = Preco;
							LocCuPMedC = Preco;
						}
						else
						{
							LocCuUltC = Preco;
							// Unit cost is (Preco*QuantN - DescTot + DespV)/QuantN, and a zero
							// quantity gives 0 instead of dividing. Example: Preco 10, QuantN 4,
							// DescTot 5, DespV 3 gives (40-5+3)/4 = 9.5. CalcPMC then derives the
							// average cost from that value.
							LocCuUltCusto = QuantN == 0 ? 0 : (Preco * QuantN - DescTot + DespV) / QuantN;
							LocCuPMedC = CalcPMC(connRead, Pro, AfStk, LocCuUltCusto, QuantN, "", 0, LocValorIliq, "", "");
						}
					}


					// For TRA and the adjustment types, when ParamGeral.PrecoTranfAcertos is
					// PRECOMEDIOCUSTO in any letter case, the stored product costs replace
					// whatever the branches above produced, including the E branch.
					if ((Tip == "TRA" || Tip == "AC+" || Tip == "AC-" || Tip == "TL+" || Tip == "TL-"))
					{
						if (ResultaCampo("ParamGeral", "PrecoTranfAcertos", "", "", "", connRead).ToString().ToUpper() == "PRECOMEDIOCUSTO")
						{
							LocCuPMedC = MainMod.drdecimal(dt.Rows[0]["precoMedioCusto"]);
							LocCuUltC = MainMod.drdecimal(dt.Rows[0]["ultprecoCompra"]);
							LocCuUltCusto = MainMod.drdecimal(dt.Rows[0]["ultprecoCusto"]);
						}
					}

					// Characters 3 to 5 of Arm become the destination warehouse, and a short Arm
					// leaves it empty.
					if (Arm.Trim().Length > 3)
					{
						LocArm = Arm.Substring(3, 3);
					}

					// Sign is -1 for AfStk ending in "-", 1 for "+", and 0 for anything else, such
					// as NA.
					LocSin = 0;
					if (AfStk.EndsWith("-"))
					{
						LocSin = -1;
					}
					if (AfStk.EndsWith("+"))
					{
						LocSin = 1;
					}

					// An empty currency falls back to m_gstrCambio with a rate of 1, and any
					// ValCambio passed in is ignored in that case.
					if (Cambio == "")
					{
						Cambio = m_gstrCambio;
						ValCambio = 1;
					}
					// A zero applied price is filled from LocCuUltC for E codes and from Preco for
					// S codes. Any other code keeps 0.
					if (PrecoAplic == 0)
					{
						if (AfStk.StartsWith("E"))
						{
							PrecoAplic = LocCuUltC;
						}

						if (AfStk.StartsWith("S"))
						{
							PrecoAplic = Preco;
						}
					}

					// The caller's description is kept only when ProdDiv is "S". Otherwise the
					// product description is used, and that value also goes to the log entry
					// below.
					if (!ProdDiv.Equals("S"))
					{
						Desc = dt.Rows[0]["descricao"].ToString();
					}

					TMov.Codigo = Pro;
					TMov.Descricao = Desc;
					TMov.Tipo = Tip.Trim();
					TMov.Numero = Num;
					// A blank year is taken from the first four characters of PData, so PData must
					// begin with the year.
					if (Ano.Trim() == "")
					{
						Ano = PData.Substring(0, 4);
					}
					TMov.Ano = Ano;
					TMov.Data = PData;
					TMov.Preco = Preco;
					TMov.QuantNormal = QuantN;
					TMov.QuantConvert = QuantC;
					TMov.Cubicagem1 = Cub1;
					TMov.Cubicagem2 = Cub2;
					TMov.Cubicagem3 = Cub3;
					TMov.QuantCubicagem = QCub;
					TMov.IvaTabela = IvaTab;
					TMov.IvaTaxa = IvaTax;
					TMov.ValorIva = ValIva;
					TMov.DescontoPer1 = Desc1P;
					TMov.DescontoPer2 = Desc2P;
					TMov.DescontoPer3 = Desc3P;
					TMov.DescontoPerGeral = 0;
					//--Caso o campo Valor Desconto Unitario no ecran esteja preenchido, iremos ignorar o calculo 
					//--e utilizar o valor exacto que este a ser enviado para gravar no movproduto
					if (TAjudasMovPro.curValorDescontoUnitario > 0)
					{
						TMov.ValDesconto1 = Desc1V;
						TMov.ValDesconto2 = Desc2V;
						TMov.ValDesconto3 = Desc3V;
					}
					else
					{
						Desc1V = MainMod.ArredondaVal(LocValorIliq * Desc1P / 100, 4, 1);
						Desc2V = MainMod.ArredondaVal((LocValorIliq - Desc1V) * Desc2P / 100, 4, 1);
						Desc3V = MainMod.ArredondaVal((LocValorIliq - (Desc1V + Desc2V)) * Desc3P / 100, 4, 1);
						TMov.ValDesconto1 = Desc1V;
						TMov.ValDesconto2 = Desc2V;
						TMov.ValDesconto3 = Desc3V;
					}

					TMov.ValDescontoGeral = DescGTot;
					TMov.TotalDesconto = DescTot;
					TMov.ValDespesa = DespV;
					TMov.DespesaPer = DespP;
					TMov.ValorIliq = LocValorIliq;
					TMov.PVPAplicado = PVP;
					TMov.PrecoAplicado = PrecoAplic;
					TMov.PMCusto = LocCuPMedC;
					TMov.UPCusto = LocCuUltCusto;
					TMov.UPCompra = LocCuUltC;
					TMov.Portes = Portes;
					TMov.Terceiro = Terc;
					TMov.CliFor = CliFor;
					// A blank unit falls back to the product's UnidadeVenda.
					if (Uni.Trim() == "")
					{
						Uni = dt.Rows[0]["UnidadeVenda"].ToString();
					}
					TMov.Unidade = Uni;
					TMov.Vendedor = Vend;
					TMov.Armazem = Arm.Substring(0, 3);
					TMov.ArmazemDest = LocArm;
					TMov.AfectaCli = AfCli;
					TMov.AfectaFor = AfFor;
					TMov.AfectaStk = AfStk;
					TMov.Sinal = LocSin;
					TMov.Caixa = Caixa;
					TMov.Aplic = Aplic;
					TMov.TipoEncomenda = TipEnc;
					TMov.NumEncomenda = NumEnc;
					TMov.RegiEncomenda = RegEnc;
					TMov.TipoGuia = TipGuia;
					TMov.NumGuia = NumGuia;
					TMov.DataGuia = DataGuia;
					// Referenc must hold at least eight entries. Indexes 0 to 7 are also passed to
					// the barcode lookup, and indexes 2 to 4 can become the serial number.
					TMov.Estacao = Referenc[0];
					TMov.Sexo = Referenc[1];
					TMov.Referencia = Referenc[2];
					TMov.Modelo = Referenc[3];
					TMov.Cor = Referenc[4];
					TMov.Tamanho = Referenc[5];
					TMov.Comprimento = Referenc[6];
					TMov.Fornece = Referenc[7];
					TMov.ObsLinha = ObsLin;
					TMov.Chave = Chave;

					TMov.Utilizador = TAjudasMovPro.strUtilizador;

					// The "LANC. AUTO. DE PRODUTOS" caption clears both dates but keeps the lot.
					// This happens before the dates are copied into TMov and passed to the barcode
					// lookup.
					if ((MFormCaption.ToUpper() == "LANC. AUTO. DE PRODUTOS"))
					{
						LocDataFabrico = "";
						LocDataValidade = "";
					}

					// The server time read here is parsed again later for the Hora column and the
					// tax call.
					TMov.DataSys = Get_DataSysServer(connRead);

					TMov.Integrou = "N";

					// The account is consumed: it is copied and then cleared on TAjudasMovPro, so
					// it is not carried into the next line.
					TMov.ContaContab = TAjudasMovPro.strContaContab;
					TAjudasMovPro.strContaContab = "";

					TMov.Fechado = Fechado;
					TMov.ProdDiversos = ProdDiv;

					// A blank location is stored as "0".
					if (Loc.Trim() != "")
					{
						TMov.Localizacao = Loc;
					}
					else
					{
						TMov.Localizacao = "0";
					}

					TMov.OutUniCod = OutUniCod;
					TMov.OutUniQuant = OutUniQuant;
					TMov.ImpTrans = ImpTrans;
					TMov.Cambio = Cambio;
					TMov.ValCambio = ValCambio;
					TMov.VendedorFixo = strVendFixo;
					TMov.Lote = LocLote;
					TMov.DataValidade = LocDataValidade;
					TMov.DataFabrico = LocDataFabrico;
					TMov.TaxaIRS = TAjudasMovPro.curTaxaIRS;
					TMov.IncidIRS = TAjudasMovPro.curIncidIRS;
					TMov.ValorIRS = TAjudasMovPro.curValorIRS;
					TMov.Rotura = TAjudasMovPro.strRotura;
					TMov.NumControlo = TAjudasMovPro.strNumControlo;
					TMov.Ordem_EDI = TAjudasMovPro.intOrdem_EDI;
					TMov.Paletes = TAjudasMovPro.curPaletes;
					TMov.Pecas = TAjudasMovPro.curPecas;
					TMov.strPromocao = TAjudasMovPro.strPromocao;
					if (TAjudasMovPro.blnBonus)
						TMov.Bonus = 1;
					else
						TMov.Bonus = 0;

					//-------------------------------------------------------------------
					if (MainMod.drint(dt.Rows[0]["DiasDevolucao"]) > 0)
					{
						DateTime dtDevolucao = MainMod.drDateTime(PData).AddDays(MainMod.drint(dt.Rows[0]["DiasDevolucao"]));
						TMov.DataDevolucao = MainMod.PData(dtDevolucao);
					}
					else
					{
						TMov.DataDevolucao = "";
					}

					//*** identificador único para o movproduto, para ser utilizado na interligação com o mco select mcosel
					if ((TAjudasMovPro.Identifica.Trim() != ""))
					{
						TMov.Identifica = TAjudasMovPro.Identifica;
					}
					else
					{
						//--vai gerar um so nunca mais repetido
						TMov.Identifica = "{" + string.Format("{0}", Guid.NewGuid().ToString().ToUpper()) + "}";
						TAjudasMovPro.Identifica = TMov.Identifica;
					}

					TMov.WUsados = "";
					//---------------------------------------------------------------------

					if (AfStk.StartsWith("S") || (AfStk == "NA" && CliFor == "C"))
					{
						TMov.Armazem_UPCompra = UltimoPrecoPorArmazem_cur(connRead, Pro, TMov.Armazem, "", true, false, false, false);
						TMov.Armazem_UPCusto = UltimoPrecoPorArmazem_cur(connRead, Pro, TMov.Armazem, "", false, true, false, false);
						TMov.Armazem_PMCusto = UltimoPrecoPorArmazem_cur(connRead, Pro, TMov.Armazem, "", false, false, true, false);
					}

					// For E codes, TRA and the adjustment types compute the warehouse average from
					// Preco, and a zero last price falls back to that average. A TRA with E+ and
					// ParamGeral.PMCArmazem 1 instead uses the product-level last prices and
					// recomputes the average from LocCuUltCusto.
					if (AfStk.StartsWith("E"))
					{
						if ((Tip == "TRA" || Tip == "AC+" || Tip == "AC-" || Tip == "TL+" || Tip == "TL-"))
						{
							TMov.Armazem_PMCusto = CalcPMC(connRead, Pro, AfStk, Preco, QuantN, "", 0, LocValorIliq, TMov.Armazem, "");
							TMov.Armazem_UPCompra = UltimoPrecoPorArmazem_cur(connRead, Pro, TMov.Armazem, "", true, false, false, false);
							TMov.Armazem_UPCusto = UltimoPrecoPorArmazem_cur(connRead, Pro, TMov.Armazem, "", false, true, false, false);

							if (TMov.Armazem_UPCompra == 0)
							{
								TMov.Armazem_UPCompra = TMov.Armazem_PMCusto;
							}

							if (TMov.Armazem_UPCusto == 0)
							{
								TMov.Armazem_UPCusto = TMov.Armazem_PMCusto;
							}

							//-- Para o tipo de movimento 'TRA' se estiver configurado efectuamos a actulização com o custo UPC e UPCusto do ultimo movimento do produto 
							//-- para não ficar com o PMC igual ao UPCusto e UPCompra
							if (Tip == "TRA" && AfStk == "E+")
							{
								if (MainMod.drint(ResultaCampo("ParamGeral", "PMCArmazem", "", "", "", connRead)) == 1)
								{
									TMov.Armazem_UPCompra = LocCuUltC;
									TMov.Armazem_UPCusto = LocCuUltCusto;
									TMov.Armazem_PMCusto = CalcPMC(connRead, Pro, AfStk, LocCuUltCusto, QuantN, "", 0, LocValorIliq, TMov.Armazem, "");
								}
							}

						}
						else
						{
							// Other E types use the costs worked out earlier, with the average
							// recomputed at warehouse level.
							TMov.Armazem_UPCompra = LocCuUltC;
							TMov.Armazem_UPCusto = LocCuUltCusto;
							TMov.Armazem_PMCusto = CalcPMC(connRead, Pro, AfStk, LocCuUltCusto, QuantN, "", 0, LocValorIliq, TMov.Armazem, "");
						}


						// The initial-balance captions override all three warehouse prices with
						// Preco, whichever branch ran above.
						if (MFormCaption.ToUpper() == "SALDOS INICIAIS(FECHO ANO)" || MFormCaption.ToUpper() == "ENTRADA DE SALDOS INICIAIS")
						{
							//Precos de custo = Preco
							TMov.Armazem_UPCompra = Preco;
							TMov.Armazem_UPCusto = Preco;
							TMov.Armazem_PMCusto = Preco;
						}
					}

					// The MC fields are copied only when curMC_PrecoBase is nonzero, and are all
					// zeroed otherwise. PVPMax, PVA and the purchase VAT rate come from the
					// product row, not from TAjudasMovPro.
					if (TAjudasMovPro.curMC_PrecoBase == 0)
					{
						TMov.MC_Arm_Perc = 0;
						TMov.MC_Arm_Valor = 0;
						TMov.MC_Farm_Perc = 0;
						TMov.MC_Farm_Valor = 0;
						TMov.MC_Farm_Fee = 0;
						TMov.MC_Farm_INF = 0;
						TMov.MC_Port1041 = 0;
						TMov.MC_PrecoBase = 0;
						TMov.MC_ValorMargem = 0;
						TMov.MC_Escalao = "";
						TMov.MC_PVP = 0;
						TMov.MC_PVPMax = 0;
						TMov.MC_PVA = 0;
						TMov.MC_IvaTaxaCompra = 0;
					}
					else
					{
						TMov.MC_Arm_Perc = TAjudasMovPro.curMC_Arm_Perc;
						TMov.MC_Arm_Valor = TAjudasMovPro.curMC_Arm_Valor;
						TMov.MC_Farm_Perc = TAjudasMovPro.curMC_Farm_Perc;
						TMov.MC_Farm_Valor = TAjudasMovPro.curMC_Farm_Valor;
						TMov.MC_Farm_Fee = TAjudasMovPro.curMC_Farm_Fee;
						TMov.MC_Farm_INF = TAjudasMovPro.curMC_Farm_INF;
						TMov.MC_Port1041 = TAjudasMovPro.curMC_Port1041;
						TMov.MC_PrecoBase = TAjudasMovPro.curMC_PrecoBase;
						TMov.MC_ValorMargem = TAjudasMovPro.curMC_ValorMargem;
						TMov.MC_Escalao = TAjudasMovPro.strMC_Escalao;
						TMov.MC_PVP = TAjudasMovPro.curMC_PVP;
						TMov.MC_PVPMax = MainMod.drdecimal(dt.Rows[0]["PrecoVendaArmPVPMax"]);
						TMov.MC_PVA = MainMod.drdecimal(dt.Rows[0]["PrecoVendaArm"]);
						TMov.MC_IvaTaxaCompra = MainMod.drdecimal(dt.Rows[0]["IvaTaxaCompra"]);
					}

					TMov.strChaveDevolucao = TAjudasMovPro.strChaveDevolucao;
					TMov.strFitoFarmaceutico_Aplicador = TAjudasMovPro.strFitoFarmaceutico_Aplicador;

					lngRetornoNumReg = 0;
					// MeteNoMovPro inserts the row and returns its NumRegisto. Every update, the
					// tax calculation and the value returned to the caller key on that number, so
					// this must run before them.
					lngRetornoNumReg = MeteNoMovPro(cmdBase, TMov);

					// The command type is set back to Text before the plain-text statements that
					// follow.
					cmdBase.CommandType = CommandType.Text;

					//-- devolve valores de retorno completos ao lado da funcao
					TAjudasMovPro.lngRetornaNumRegistoMovProduto = 0;
					TAjudasMovPro.lngRetornaNumRegistoMovProduto = lngRetornoNumReg;

					strCodigoBarras = "";
					// The barcode is resolved from product, references, lot and dates after the
					// insert and is then written into the new row.
					strCodigoBarras = CodigoBarras_Retorna_NovoCodigoBarras(connRead, cmdBase,
						Pro, Referenc[0], Referenc[1], Referenc[2], Referenc[3], Referenc[4], Referenc[5], Referenc[6], Referenc[7],
						LocLote, LocDataFabrico, LocDataValidade, false);

					// Hora is the time-of-day part of the server DataSys stored on the row.
					DateTime dt1 = MainMod.drDateTime(TMov.DataSys);
					strHora = dt1.ToString("HH:mm:ss");


					// QtyBase is copied from QuantNormal in the same update that writes the
					// barcode and time.
					cmdBase.Parameters.Clear();
					cmdBase.Parameters.Add("@CodigoBarras", SqlDbType.VarChar).Value = strCodigoBarras ?? "";
					cmdBase.Parameters.Add("@Hora", SqlDbType.VarChar).Value = strHora;
					cmdBase.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = lngRetornoNumReg;
					cmdBase.CommandText = "Update MovProduto set CodigoBarras=@CodigoBarras, Hora=@Hora, " +
						"QtyBase=QuantNormal " +
						" Where NumRegisto=@NumRegisto";
					cmdBase.ExecuteNonQuery();

					// New rows start in state 'N', with the state date and user copied from the
					// row's own DataSys and Utilizador.
					cmdBase.CommandText = "Update MovProduto set Estado='N', Estado_DataSys=Datasys, Estado_Motivo='', " +
						"Estado_Utilizador=Utilizador " +
						" Where NumRegisto=" + lngRetornoNumReg;
					cmdBase.ExecuteNonQuery();

					// The MC inputs are reset after use. Because curMC_PrecoBase becomes 0, the
					// next line zeroes its MC fields unless the caller sets them again.
					TAjudasMovPro.curMC_Arm_Perc = 0;
					TAjudasMovPro.curMC_Arm_Valor = 0;
					TAjudasMovPro.curMC_Farm_Perc = 0;
					TAjudasMovPro.curMC_Farm_Valor = 0;
					TAjudasMovPro.curMC_Farm_Fee = 0;
					TAjudasMovPro.curMC_Farm_INF = 0;
					TAjudasMovPro.curMC_Port1041 = 0;
					TAjudasMovPro.curMC_PrecoBase = 0;
					TAjudasMovPro.curMC_ValorMargem = 0;
					TAjudasMovPro.strMC_Escalao = "";
					TAjudasMovPro.curMC_PVP = 0;

					//--Calcula Impostos no LOG
					if (Aplic.Equals("FC"))
					{
						// Aplicacao = facturacao a cliente
						CalculaImpostosMovProduto(connRead, cmdBase, "C", Terc, Pro, lngRetornoNumReg, Tip,
							Num, Ano, TMov.Utilizador, MainMod.drDateTime(TMov.DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
					}
					else if (Aplic.Equals("FF"))
					{
						// Aplicacao = facturacao a fornecedor
						CalculaImpostosMovProduto(connRead, cmdBase, "F", Terc, Pro, lngRetornoNumReg, Tip,
							Num, Ano, TMov.Utilizador, MainMod.drDateTime(TMov.DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
					}
					else if (ForceCalculaOutrosImpostos)
					{
						// Faz com que seja calculado sempre os outros impostos (Taxas de Combustivel, ECovalor, ...)
						CalculaImpostosMovProduto(connRead, cmdBase, CliFor, Terc, Pro, lngRetornoNumReg, Tip,
							Num, Ano, TMov.Utilizador, MainMod.drDateTime(TMov.DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
					}

					//***** Log
					if (Tip.Equals("TRA"))
					{
						LancLogGeral(connRead, cmdBase, Aplic, "N",
							Tip, Num, Ano, Pro, Terc, Desc + " Arm. " + Arm.Substring(0, 3) + " Af. -> " + AfStk, MFormCaption, Preco, "");
					}
					else
					{
						LancLogGeral(connRead, cmdBase, Aplic, "N",
							 Tip, Num, Ano, Pro, Terc, Desc, MFormCaption, Preco, "");
					}

					// Prod_Stk_Stk_Actuais
					if (AfStk.StartsWith("E"))
					{


						if (MFormCaption.ToUpper() != "SALDOS INICIAIS(FECHO ANO)")
						{
							cmdBase.CommandType = CommandType.Text;
							cmdBase.Parameters.Clear();
							cmdBase.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Pro;
							cmdBase.Parameters.Add("@precoMedioCusto", SqlDbType.Money).Value = LocCuPMedC;
							cmdBase.CommandText = "Update Produtos set precoMedioCusto=@precoMedioCusto Where Codigo=@Codigo";
							cmdBase.ExecuteNonQuery();
						}
					}

					//-------- Actualiza ultimo preco de Custo/Compra se entrada de stock -------
					if (AfStk.Equals("E+"))
					{
						if (LocCuUltC != 0)
						{
							if (Tip != "AC+" && Tip != "AC-" && Tip != "TRA" && Tip != "TL+" && Tip != "TL-")
							{
								if (MFormCaption.ToUpper() != "SALDOS INICIAIS(FECHO ANO)")
								{
									cmdBase.Parameters.Clear();
									cmdBase.CommandType = CommandType.Text;

									if (m_gintActualizaUPC == 1)
									{
										// With m_gintActualizaUPC set to 1, the update happens
										// only if the stored DataUltCompra does not compare
										// greater than PData as a string, so both must share a
										// format that sorts by date. Otherwise @Codigo is never
										// added and the check below skips the statement.
										if (!(string.Compare(dt.Rows[0]["DataUltCompra"].ToString(), PData) > 0))
										{
											//*** Actualiza UPC/UPCusto se for validado
											cmdBase.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Pro;
											cmdBase.Parameters.Add("@ultprecoCompra", SqlDbType.Money).Value = LocCuUltC;
											cmdBase.Parameters.Add("@ultprecoCusto", SqlDbType.Money).Value = LocCuUltCusto;
											cmdBase.Parameters.Add("@DataUltCompra", SqlDbType.VarChar, 10).Value = PData;
										}
									}
									else
									{
										//*** Não valida UPC/UPCusto nem DataUCompra (actualiza correntemente)
										cmdBase.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Pro;
										cmdBase.Parameters.Add("@ultprecoCompra", SqlDbType.Money).Value = LocCuUltC;
										cmdBase.Parameters.Add("@ultprecoCusto", SqlDbType.Money).Value = LocCuUltCusto;
										cmdBase.Parameters.Add("@DataUltCompra", SqlDbType.VarChar, 10).Value = PData;
									}
									//--Neste campo guardamos o PUC Custo inicial do documento
									cmdBase.Parameters.Add("@ultprecoCompraCIva", SqlDbType.Money).Value = PrecoAplic;

									cmdBase.CommandText = "Update Produtos set " +
										"ultprecoCompra=@ultprecoCompra,ultprecoCusto=@ultprecoCusto, " +
										"DataUltCompra=@DataUltCompra,ultprecoCompraCIva=@ultprecoCompraCIva " +
										"  Where Codigo=@Codigo";

									if (cmdBase.Parameters.Contains("@Codigo"))
										cmdBase.ExecuteNonQuery();
								}
							}
						}
					}


					// The serial-number value depends on the product's mode. Fixo uses the
					// product's fixed value, NoLanca the caller's value, Referencia, Modelo and
					// Cor take Referenc entries 2, 3 and 4, and Lote uses TAjudasMovPro.strLote
					// rather than the possibly cleared LocLote. Any other mode leaves it empty.
					String tipoartigo = "";
					if (addefinedserialnumber.Equals("Fixo"))
						tipoartigo = fixedserialnumber;
					else if (addefinedserialnumber.Equals("NoLanca"))
						tipoartigo = saft_serialnumber;
					else if (addefinedserialnumber.Equals("Referencia"))
						tipoartigo = Referenc[2];
					else if (addefinedserialnumber.Equals("Modelo"))
						tipoartigo = Referenc[3];
					else if (addefinedserialnumber.Equals("Cor"))
						tipoartigo = Referenc[4];
					else if (addefinedserialnumber.Equals("Lote"))
						tipoartigo = TAjudasMovPro.strLote;


					// The UDI is dropped unless the product's DispositivoMedic value is nonzero.
					if (dispositivomedico == 0)
						udi = "";

					// The extra-data record is written only when requested and at least one of
					// serial number, UDI or reason is non-blank. Its year comes from PData, not
					// from Ano.
					if (lancaoutrosdados)
					{
						if (tipoartigo.Trim().Length > 0 || udi.Trim().Length > 0 || saft_reason.Trim().Length > 0)
						{
							LancLinhasMovProOutrosDados(connRead, cmdBase, Tip, Num, PData.Substring(0, 4), TAjudasMovPro.Identifica, tipoartigo, udi, saft_reason);
						}

					}



					// The inserted NumRegisto is kept in mLastNumRegistoLancado for later reads.
					if (LancLinhasMovPro)
					{
						mLastNumRegistoLancado = TAjudasMovPro.lngRetornaNumRegistoMovProduto;
					}
					else
					{
						mLastNumRegistoLancado = -1;
					}

					_cnn.Close();
					_cnn.Dispose();

					return LancLinhasMovPro;
				}
				else
				{
					_cnn.Close();
					_cnn.Dispose();

					LancLinhasMovPro = false;
					return LancLinhasMovPro;
				}
			}
		}

		/// <summary>
		/// Decides whether MVO control applies. The product flag must be 1, and a ParamGeral switch
		/// of 1 then forces true. Otherwise supplier exemptions and the client's ControloMvoAcao
		/// narrow the result. Every command runs on the caller's connection and transaction.
		/// </summary>
		public bool MVO_ProdutoComControlo(SqlConnection conn, SqlTransaction trans, string produto, string produto_grupo, string produto_fam, string produto_subfam, int produto_controlomvo,
			string fornecedor, string cliente, string afectaSTK)
		{
			bool isControlo = false;
			SqlCommand cmm;
			SqlDataReader reader;

			string clienteacao = "";

			//a palavra <TODOS> representa todos os produtos
			//a palavra <TODOS> representa todos os fornecedores

			//Estabelece se produto tem controlo da MVO
			if (produto_controlomvo == 1)
			{
				isControlo = true;
			}
			//nao controla MVO entao sai
			if (!isControlo) return isControlo;


			//aqui tem controlo da MVO, logo vai testar...

			//testa se tem marcado de ser cumprido, em todos os movimentos...
			int intAplicaControloMVOTodosMov = 0;
			cmm = new SqlCommand();
			cmm.Transaction = trans;
			cmm.Connection = conn;
			try
			{
				cmm.CommandText = "Select AplicaControloMVOTodosMov from ParamGeral";
				// Any error reading the switch is swallowed, so it counts as 0 and the party
				// checks still run.
				intAplicaControloMVOTodosMov = MainMod.drint(cmm.ExecuteScalar());
			}
			catch { }
			cmm.Dispose();

			if (intAplicaControloMVOTodosMov == 1) return isControlo;



			//testa fornecedor
			if (fornecedor.Trim().Length != 0)
			{
				// A supplier line is controlled only when AfStk is blank or E+. Any other AfStk
				// returns false.
				if (!afectaSTK.Trim().Equals("") && !afectaSTK.Equals("E+"))
				{
					isControlo = false; return isControlo;
				}

				//testa se o fornecedor tem mapa para todos os produtos ou para este produto na tabela MVO_TabFornecePro
				cmm = new SqlCommand();
				cmm.Transaction = trans;
				cmm.Connection = conn;
				cmm.CommandText = "Select NumRegisto from MVO_TabFornecePro  where Fornecedor=@Fornecedor and (Produto='<TODOS>' or Produto=@Produto) ";
				cmm.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = fornecedor;
				cmm.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
				reader = cmm.ExecuteReader();
				if (reader.Read())
				{
					isControlo = false;
				}
				reader.Close(); reader.Dispose();
				cmm.Dispose();
				if (!isControlo) return isControlo;

				//caso nao tenha mapa para o produto, testa se tem mapa para o grupo/familia/subfamilia na tabela MVO_TabFornecePro
				StringBuilder sb2 = new StringBuilder();
				sb2.Append("Select NumRegisto from MVO_TabFornecePro ");
				sb2.Append("where Fornecedor= @Fornecedor and Produto='' ");
				sb2.Append("and (Grupo='' or Grupo=@Grupo) ");
				sb2.Append("and (Familia='' or Familia=@Familia) ");
				sb2.Append("and (Subfamilia='' or Subfamilia=@SubFamilia)");

				cmm = new SqlCommand();
				cmm.Transaction = trans;
				cmm.Connection = conn;
				cmm.CommandText = sb2.ToString();

				cmm.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = fornecedor;
				cmm.Parameters.Add("@Grupo", SqlDbType.VarChar, 3).Value = produto_grupo;
				cmm.Parameters.Add("@Familia", SqlDbType.VarChar, 3).Value = produto_fam;
				cmm.Parameters.Add("@SubFamilia", SqlDbType.VarChar, 3).Value = produto_subfam;

				reader = cmm.ExecuteReader();
				if (reader.Read())
				{
					isControlo = false;
				}
				reader.Close(); reader.Dispose();
				cmm.Dispose();
				if (!isControlo) return isControlo;
			}

			//testa cliente
			if (cliente.Trim().Length != 0)
			{
				cmm = new SqlCommand();
				cmm.Transaction = trans;
				cmm.Connection = conn;
				cmm.CommandText = "Select ControloMvoAcao from Clientes Where Codigo=@Codigo";
				cmm.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = cliente;
				reader = cmm.ExecuteReader();
				if (reader.Read())
				{
					clienteacao = reader["ControloMvoAcao"].ToString();
				}
				reader.Close(); reader.Dispose();
				cmm.Dispose();

				// A blank action, including a client code that is not found, gives control only
				// for S-. A non-blank action turns control off for blank or NA AfStk and otherwise
				// keeps it on.
				if (clienteacao.Trim().Length == 0)
				{
					if (afectaSTK.Equals("S-"))
					{
						isControlo = true;
					}
					else
					{
						isControlo = false;
					}
				}
				else
				{
					if (afectaSTK.Trim().Length == 0 || afectaSTK.Equals("NA"))
					{
						isControlo = false;
					}
				}
			}

			return isControlo;
		}

	}
}
