/*
 * Copies one product, priced and configured for a given client and warehouse, from a SQL Server
 * database into a local SQLite database. InsertProdutos_TempTransf runs a fixed sequence of SQL
 * Server reads to collect product, VAT, client, parameter, supplier history, location and
 * promotion data, closing each reader before the next. Some lookups go through FenraTroGest
 * helpers on a second connection that the method opens and closes itself. It then begins a SQLite
 * transaction and inserts one Produtos row per matching SQL Server row; for products flagged Medic
 * it also copies the TabMargensEntidade rows. Success commits and returns an empty string; a
 * failure while inserting rolls back, disposes the connections and returns an error prefix with
 * the exception message.
 */
using System;
using System.ServiceModel;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using System.Text;
using System.Drawing;//Bitmap
using System.Drawing.Imaging;//Imagem
using System.Data.SQLite;


namespace AndroidImportService
{
    partial class cAUtil_Alv
    {
        #region Private Functions

        /// <summary>
        /// Expects connSQL open and cmdSQL bound to an open connection, because readers run on them
        /// without opening them here. Expects connRead closed, because it is opened here and
        /// opening an already open SqlConnection throws. On return, produto holds the converted
        /// code when it was not blank. ref_forneceexterno holds the product's external supplier,
        /// ref_clientecasa the ConfigTrocas client and medic_retira_iva_compras the product's
        /// Medic_RetiraIvaCompras flag; each keeps the caller's value when its source row is
        /// missing.
        /// </summary>
        private String InsertProdutos_TempTransf(SQLiteConnection connSQLite, SqlConnection connSQL, SqlConnection connRead, SqlCommand cmdSQL,
            string sqlServer, String dbName, String uid, String pwd, ref String produto, String cliente, String armazem, String utilizador, ref string ref_forneceexterno,ref string ref_clientecasa, ref int medic_retira_iva_compras)
        {
            // One SQLite command is reused for every insert: first Produtos, then
            // TabMargensEntidade, with its parameter list rebuilt in between.
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            
            cmdSQLite.Connection = connSQLite;
            
            // The helper is initialised with the same server credentials and user. The lookups
            // below, and its gintUltDescontoFacturaFornece, gstrTiposMovInternos_Ignorar and
            // gstrUtilizador fields, are all read from this instance.
            FenraTroGest optEuroGest = new FenraTroGest();
            optEuroGest.Init(sqlServer, dbName, uid, pwd, utilizador, "");
            
            // Filled by UtilizadorDescontosMax for this user, client and product, and written
            // unchanged to MaxDesconto1, MaxDesconto2 and MaxDesconto3 of every inserted row.
            decimal lngMaxDesconto1 = 0, lngMaxDesconto2 = 0, lngMaxDesconto3 = 0;
            // connRead is held open only around helper calls, here and again while the product row
            // is read, and closed afterwards so the next open succeeds.
            connRead.Open();
            // Date and time come from the database server, not the local clock. Data in yyyy-MM-dd
            // form is compared as text against the composicao dates, and Hora in HH:mm is passed
            // to the promotion lookup.
            DateTime Datetime = MainMod.drDateTime(optEuroGest.Get_DataSysServer(connRead));
            optEuroGest.UtilizadorDescontosMax(connRead,utilizador, cliente, produto, ref lngMaxDesconto1, ref lngMaxDesconto2, ref lngMaxDesconto3);
            String Iva = ""; 
            String Data = Datetime.ToString("yyyy-MM-dd");
            String Hora = Datetime.ToString("HH:mm");
            // Records whether the client has already moved this product; stored as 1 or 0 in
            // Movimenta_ClienteProdutos. This check and the maximum-discount lookup use produto as
            // passed in, since the code conversion runs after them.
            bool ClientProductMovimented = MainMod.MovimentaProdutoCliente(connRead, cliente, produto);
            connRead.Close();
            #region Verifica se o produto é multi INP
            string cpFam = "", cpSubFam = "", cpGama = "", cpRoupagem = "", cpComp = "", cpCor = "", cpTam = "", strMsg = "", cpForn = "";
            bool usarGuardarCodigoLeitor = false;
            int qtyCodigoLeitor = 0;
            decimal lngMultFactor = 0;
            // Blank codes skip the conversion. Otherwise the returned code replaces produto for
            // every query below and, through the ref parameter, for the caller.
            if (produto.Trim().Length > 0)
            {
                produto = FenraTroGest.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, produto, ref cpFam, ref cpSubFam, ref cpGama, ref cpRoupagem, ref cpComp, ref cpCor, ref cpTam, ref strMsg, ref cpForn, ref usarGuardarCodigoLeitor, ref qtyCodigoLeitor, ref lngMultFactor);
            }

            #endregion
            // Variveis para dados do Produto
            StringBuilder SBSel = new StringBuilder();
            StringBuilder SB = new StringBuilder();
            // Product prices and discounts default to zero and are written as zero when no product
            // row is found.
            decimal lngPrecoVenda1 = 0, lngPrecoVenda2 = 0, lngPrecoVenda3 = 0, lngPrecoVenda4 = 0, lngPrecoVenda5 = 0,
                lngPrecoVenda6 = 0, lngPrecoVenda7 = 0, lngDesconto1 = 0, lngDesconto2 = 0, lngDesconto3 = 0, lngDescontoCompra1 = 0, lngDescontoCompra2 = 0, lngDescontoCompra3 = 0;
            decimal lngIvaTaxaVenda = 0, lngPrecoVenda = 0, lngPrecoCompra = 0, lngPrecoCusto = 0, lngTaxaIRSProduto = 0;
            String strForneceExterno = "", strForneceExternoDescricao = "", strIvaTabCompra = "", strIvaTabCompraDescricao = "", strIvaTabVenda = "", strTipoProduto = "";
            int intProdutosDiversos = 0, intProdutosDiversos2 = 0, intProdutosOutUni = 0, intProdutosServicos = 0, intClienteIRS = 0, intMovimenta = 0, intClienteProdutosMovimenta = 0;
            String strUnidadeVenda = "", strVendedorHabitual = "", strVendedorCliente = "", strProdutoOutrasUnidades = "", strOutUniDefault = "";
            int Produto_Control_Existencias = 0;
            string strSAFT_SerialNumber = "", strSAFT_SerialNumberT = "";
            decimal lngIvaTaxaCompra = 0;

            decimal lngPrecoLote = 0;

            // Prefix of the message returned when the Produtos insert step fails.
            String erro = "exp_Produto";
            int inibirMensagemAviso = 0;

            int intComposicao = 0;
            decimal DescontoPromoCli = 0, DescontoPromoCli2 = 0, DescontoPromoCli3 = 0, PrecoPromoCli = 0;
            int intCodBarras_ActivaQuant = 0;
            decimal lngCodBarras_Qtd = 0;
            // Names the Produtos column the purchase price is read from; ConfigTrocas.Precario
            // replaces it when that table has a row. Values starting with PRECOVENDA also decide
            // how the sale price and cost are found, and ULTPRECOCOMPRA takes the price of the
            // last supplier entry.
            string strMedic_ValoresPreco_Origem = "PREVIGORA";



            #region Parametriza

            int intMedic = 0;
            int intDispositivoMedic = 0;
            int intDispositivoMedicRepeteSerie = 0;
            int intMedic_AplicaMC = 0;
            int intMedic_AplicaMCF = 0;
            int intMedic_Guarda_MC = 0;
            int intMedic_Guarda_MCF = 0;
            int intMedic_RetiraIvaCompras = 0;
            // Number of price decimals used to round the VAT-free price; stays 2 unless ParamGeral
            // gives another value.
            int CasaDecPreco = 2;


            // Warehouse price fields of the product, stored as read. In PVA mode PrecoVendaArm and
            // PrecoVendaArmPVP also replace the purchase and sale prices.
            decimal lngPrecoVendaArm = 0;
            decimal lngPrecoVendaArmPVP = 0;
            decimal lngPrecoVendaArmPVPMax = 0;
            string strMedicComparticipado = "";

            int intProdutoReferencias = 0;
            decimal lngProdutoMultiplosUnidade = 0;

            #endregion

            #region Verifica ultima unidade usada no Produto

            // The newest movement of this product in this warehouse, ordered by NumRegisto, gives
            // the default other unit. With no movement, OutUniDefault is stored empty.
            cmdSQL.Parameters.Clear();
            cmdSQL.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
            cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            cmdSQL.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = armazem;
            SqlDataReader dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                strOutUniDefault = dr["OutuniCod"].ToString();
            }
            // Each reader is closed before the next ExecuteReader, because a SqlConnection without
            // multiple active result sets allows only one open reader at a time.
            dr.Close();
            #endregion

            #region ControloTrocas

            // A value of 0 clears the four Medic MC flags once the product is read. It is set from
            // ConfigTrocas and then overridden by a matching composicao row.
            int trocasAplicaMC = 0;
            cmdSQL.Parameters.Clear();

            // Only the first row is used. Without a row, trocasAplicaMC stays 0, ref_clientecasa
            // keeps the caller's value and the price origin stays PREVIGORA.
            cmdSQL.CommandText = "Select Cliente, AplicaMC, Precario from ConfigTrocas ";
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                trocasAplicaMC = MainMod.drint(dr["AplicaMC"]);
                ref_clientecasa = dr["Cliente"].ToString();
                strMedic_ValoresPreco_Origem = dr["Precario"].ToString();
            }
            dr.Close();

            #endregion

            #region Composio de Produtos verifica se foi comprado naquele Armazem/Data

            /****
            '- Verifica se produto pertence  lista de produtos s vendidos neste armazem
             ***/

            cmdSQL.Parameters.Clear();
            // Matches a composition that is valid today and applies to this warehouse. It is valid
            // today when Data lies between DataInicial and DataFinal, compared as yyyy-MM-dd text,
            // or when both dates are empty. It applies when it either lists this warehouse or
            // lists none.
            cmdSQL.CommandText = "select PrecoVigora,valorfinal,InibirMensagemAviso,ArmazensConsiderar,QtyCtrl from composicao with (nolock) where produto=@produto " +
                " and ((DataInicial<=@data and Datafinal>=@data) or (DataInicial='' and Datafinal='')) and (armazensconsiderar like @armazem  or isnull(armazensconsiderar,'')='') ";
            cmdSQL.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            cmdSQL.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = Data;
            // ArmazensConsiderar is searched as a semicolon-terminated list: warehouse 01 becomes
            // the pattern %01;%, which matches a list such as 03;01;.
            cmdSQL.Parameters.Add("@armazem", SqlDbType.VarChar, 10).Value = String.Format("%{0};%", armazem);
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                // A match sets the composition flag, replaces trocasAplicaMC with PrecoVigora and
                // takes ValorFinal as the batch price written to ProdutoPreco. When the product
                // row is then found, FormulaLote overwrites intComposicao.
                intComposicao = 1;
                inibirMensagemAviso = MainMod.drint(dr["InibirMensagemAviso"]);
                trocasAplicaMC = MainMod.drint(dr["precovigora"]);
                lngPrecoLote = MainMod.drdecimal(dr["valorfinal"]);       
            }
            dr.Close();

            #endregion

            #region Dados do Produto
            // The left joins keep the product row when its situation, supplier or purchase VAT
            // table has no match, which leaves those descriptions empty. With no product row,
            // every value below keeps its default and the later select on the same code returns
            // nothing, so no Produtos row is inserted.
            bool existeProduto = false;
            cmdSQL.Parameters.Clear();

            cmdSQL.CommandText = "Select TabIva.Descricao as IvaTabCompraDescricao, Fornece.Descricao as ForneceExternoDescricao, Produtos.ForneceExterno, Produtos.IvaTabCompra,Produtos.IvaTaxaCompra, Produtos.DescontoCompra1,Produtos.DescontoCompra2,Produtos.DescontoCompra3, TabSituacao.Movimenta, Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, " +
                                 "Produtos.descricao, Produtos.TaxaIRS, Produtos.Servico, Produtos.OutUnidades, Produtos.IvaTabVenda, " +
                                 "Produtos.IvaTaxaVenda, Produtos.DescontoVenda1, Produtos.DescontoVenda2, Produtos.DescontoVenda3, " +
                                 "Produtos.PrecoVenda1,Produtos.PrecoVenda2,Produtos.PrecoVenda3, Produtos.PrecoVenda4, Produtos.PrecoVenda5, Produtos.PrecoVenda6, Produtos.PrecoVenda7,Produtos.UltPrecoCompra, " +
                                 "Produtos.UnidadeVenda, Produtos.VendedorHabitual, Produtos.CtrlExistencia, isnull(Produtos.SAFT_SerialNumber,'') as SAFT_SerialNumber, " +
                                 "isnull(Produtos.SAFT_SerialNumberT,'') as SAFT_SerialNumberT, Produtos.Medic, Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, " +
                                 "Produtos.Medic_AplicaMC, Produtos.Medic_AplicaMCF, Produtos.Medic_Guarda_MC,Produtos.Medic_Guarda_MCF, Produtos.PrecoVendaArm, Produtos.PrecoVendaArmPVP, Produtos.PrecoVendaArmPVPMax, Produtos.MedicComparticipado, Produtos.IvaTaxaCompra " +
                                 ", Produtos.Referencia as ProdutoReferencias, Produtos.MultiplosUnidade, Produtos.Medic_RetiraIvaCompras " +
                                 "from Produtos with(nolock) " +
                                 "Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao " +
                                 "Left Outer Join Fornece on Fornece.Codigo=Produtos.ForneceExterno " +
                                 "Left Outer Join TabIva on TabIva.Codigo=Produtos.IvaTabCompra and TabIva.CompraVenda='C'" +
                                 "Where Produtos.Codigo=@codigo";

            cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                existeProduto = true;
                lngPrecoVenda1 = MainMod.drdecimal(dr["PrecoVenda1"]);
                lngPrecoVenda2 = MainMod.drdecimal(dr["PrecoVenda2"]);
                lngPrecoVenda3 = MainMod.drdecimal(dr["PrecoVenda3"]);
                lngPrecoVenda4 = MainMod.drdecimal(dr["PrecoVenda4"]);
                lngPrecoVenda5 = MainMod.drdecimal(dr["PrecoVenda5"]);
                lngPrecoVenda6 = MainMod.drdecimal(dr["PrecoVenda6"]);
                lngPrecoVenda7 = MainMod.drdecimal(dr["PrecoVenda7"]);
                lngDesconto1 = MainMod.drdecimal(dr["DescontoVenda1"]);
                lngDesconto2 = MainMod.drdecimal(dr["DescontoVenda2"]);
                lngDesconto3 = MainMod.drdecimal(dr["DescontoVenda3"]);
                lngDescontoCompra1 = MainMod.drdecimal(dr["DescontoCompra1"]);
                lngDescontoCompra2 = MainMod.drdecimal(dr["DescontoCompra2"]);
                lngDescontoCompra3 = MainMod.drdecimal(dr["DescontoCompra3"]);
                strIvaTabCompra = dr["IvaTabCompra"].ToString();
                strIvaTabCompraDescricao = dr["IvaTabCompraDescricao"].ToString();
                lngIvaTaxaCompra = MainMod.drdecimal(dr["IvaTaxaCompra"]);
                strForneceExterno = dr["ForneceExterno"].ToString();
                // Handed back to the caller and also stored in ForneceExterno.
                ref_forneceexterno = strForneceExterno;
                strForneceExternoDescricao = dr["ForneceExternoDescricao"].ToString();
                strIvaTabVenda = dr["IvaTabVenda"].ToString();
                strUnidadeVenda = dr["UnidadeVenda"].ToString();
                strVendedorHabitual = dr["VendedorHabitual"].ToString();
                Produto_Control_Existencias = MainMod.drint(dr["CtrlExistencia"]);
                intProdutosOutUni = MainMod.drint(dr["OutUnidades"]);
                intProdutosServicos = MainMod.drint(dr["Servico"]);
                lngTaxaIRSProduto = MainMod.drdecimal(dr["TaxaIRS"]);
                strTipoProduto = dr["Descricao"].ToString();
                intMovimenta = MainMod.drint(dr["Movimenta"]);
                // Overwrites the flag set from composicao, so for an existing product the stored
                // ProdutoComposicao and FormulaLote come from Produtos.FormulaLote.
                intComposicao = MainMod.drint(dr["FormulaLote"]);
                intProdutosDiversos = MainMod.drint(dr["ControlaDataValidade_Fabrico"]);
                strSAFT_SerialNumber = dr["SAFT_SerialNumber"].ToString();
                strSAFT_SerialNumberT = dr["SAFT_SerialNumberT"].ToString();

                intMedic = MainMod.drint(dr["Medic"]);
                intDispositivoMedic = MainMod.drint(dr["DispositivoMedic"]);
                intDispositivoMedicRepeteSerie = MainMod.drint(dr["DispositivoMedicRepeteSerie"]);
                intMedic_AplicaMC = MainMod.drint(dr["Medic_AplicaMC"]);
                intMedic_AplicaMCF = MainMod.drint(dr["Medic_AplicaMCF"]);
                intMedic_Guarda_MCF = MainMod.drint(dr["Medic_Guarda_MCF"]);
                intMedic_Guarda_MC = MainMod.drint(dr["Medic_Guarda_MC"]);

                // Order matters: the MC flags are cleared here from trocasAplicaMC, and the PVA
                // check below tests intMedic_AplicaMCF after this clearing.
                if (trocasAplicaMC == 0)
                {
                    intMedic_AplicaMC = 0;
                    intMedic_AplicaMCF = 0;
                    intMedic_Guarda_MC = 0;
                    intMedic_Guarda_MCF = 0;
                }


                lngPrecoVendaArm = MainMod.drdecimal(dr["PrecoVendaArm"]);
                lngPrecoVendaArmPVP = MainMod.drdecimal(dr["PrecoVendaArmPVP"]);
                lngPrecoVendaArmPVPMax = MainMod.drdecimal(dr["PrecoVendaArmPVPMax"]);
                strMedicComparticipado = dr["MedicComparticipado"].ToString();
                lngIvaTaxaCompra = MainMod.drdecimal(dr["IvaTaxaCompra"]);

                intProdutosDiversos = MainMod.drint(dr["ControlaDataValidade_Fabrico"]);

                intProdutoReferencias = MainMod.drint(dr["ProdutoReferencias"]);
                lngProdutoMultiplosUnidade = MainMod.drdecimal(dr["MultiplosUnidade"]);

                intMedic_RetiraIvaCompras = MainMod.drint(dr["Medic_RetiraIvaCompras"]);
                medic_retira_iva_compras = intMedic_RetiraIvaCompras;
                // The column named by the price origin may not exist in this reader, for example
                // the default PREVIGORA. The indexer then throws and the purchase price falls back
                // to 0.
                try
                {
                    lngPrecoCompra = MainMod.drdecimal(dr[strMedic_ValoresPreco_Origem]);
                }
                catch (Exception ex)
                {
                    lngPrecoCompra = 0;
                }
                // Opened only for the helper calls below, while the product reader stays open on
                // cmdSQL's connection.
                connRead.Open();
                // An origin such as PrecoVenda3 uses that sale price column directly and derives
                // the cost by removing VAT with the purchase VAT table. Any other origin asks
                // GET_PrecosProdutos_cur for the price with an empty client and leaves the cost at
                // 0.
                if(strMedic_ValoresPreco_Origem.ToUpper().StartsWith("PRECOVENDA"))
                {
                    lngPrecoVenda= MainMod.drdecimal(dr[strMedic_ValoresPreco_Origem]);
                    // The resulting cost is written to PrecoCusto of every inserted row.
                    lngPrecoCusto = optEuroGest.Preco_Sem_IVA_cur(connRead,strIvaTabCompra, MainMod.drdecimal(dr[strMedic_ValoresPreco_Origem]), produto, -1);

                }
                else
                {
                    int intPesquisaQuan=0;
                    lngPrecoVenda = optEuroGest.GET_PrecosProdutos_cur("C", "", produto,ref intPesquisaQuan, connRead, optEuroGest.gstrUtilizador);
                }
                
                // When ConfigTrocas.AplicaMC is 1, the product's AplicaMCF flag is 1 and the
                // margins Modo equals PVA, the purchase and sale prices are replaced by
                // PrecoVendaArm and PrecoVendaArmPVP.
                if (MainMod.drint(optEuroGest.ResultaCampo("ConfigTrocas", "AplicaMC", "", "", "", connRead)) == 1)
                {
                    if (intMedic_AplicaMCF == 1)
                    {
                        if(optEuroGest.ResultaCampo("TabMargensEntidade", "Modo", "", "", "", connRead).ToString().Equals("PVA"))
                        {
                            lngPrecoCompra = MainMod.drdecimal(dr["PrecoVendaArm"]);
                            lngPrecoVenda = MainMod.drdecimal(dr["PrecoVendaArmPVP"]);
                        }
                    }
                }
                connRead.Close();
            }
            dr.Close();

            #endregion

            #region Dados da TabIva
            //Busca o iva de venda associado ao cliente
            string cliTabIva = optEuroGest.ClientesTabIva(connSQL,cliente, strIvaTabVenda,armazem);
            // A non-blank client VAT table replaces the product's sale VAT table, both for the
            // rate lookup and for the stored IvaTabVenda.
            if (cliTabIva.Trim().Length > 0)
            {
                strIvaTabVenda = cliTabIva;
            }
            cmdSQL.Parameters.Clear();
            // Reads the rate and Incluido flag of the chosen sale VAT table. Iva keeps the
            // Incluido text and is stored as IvaIncluido.
            cmdSQL.CommandText = "Select Taxa,Incluido from TabIva Where Codigo=@Codigo";
            cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = strIvaTabVenda;
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                lngIvaTaxaVenda = MainMod.drdecimal(dr["Taxa"]);
                // Adds VAT to the sale price here unless Incluido says it is already included. For example, 10.00 at a
                // rate of 23 becomes 1.23 × 10.00 = 12.30. When no TabIva row matches, the price
                // stays as read and the rate stays 0.
                Iva = dr["incluido"].ToString();
                if (MainMod.drint(Iva) != 1)
                    lngPrecoVenda = (1 + (lngIvaTaxaVenda / 100)) * lngPrecoVenda;
            }
            dr.Close();

            #endregion

            #region Dados do Cliente 
            // When the client exists, its three discounts replace the product's sale discounts,
            // zeros included, and ClienteIRS is stored on each row.
            cmdSQL.Parameters.Clear();
            cmdSQL.CommandText = "Select ClienteIRS, Vendedor, Desconto1, Desconto2, Desconto3 from Clientes with(nolock) where Codigo=@codigo ";
            cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = cliente;
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                strVendedorCliente = dr["Vendedor"].ToString();
                intClienteIRS = MainMod.drint(dr["clienteirs"]);
                lngDesconto1 = MainMod.drdecimal(dr["Desconto1"]);
                lngDesconto2 = MainMod.drdecimal(dr["Desconto2"]);
                lngDesconto3 = MainMod.drdecimal(dr["Desconto3"]);
            }
            dr.Close();

            #endregion

            #region Dados do Parametros Gerais

            // A product equal to ProdDiversos or ProdDiversos2, both trimmed, is marked as
            // miscellaneous. That sets both ProdutoDiversos and ControlaDataValidade_Fabrico to 1.
            cmdSQL.Parameters.Clear();
            cmdSQL.CommandText = "Select CasaDecPreco, ControlaQuant,ProdDiversos, ProdDiversos2 from ParamGeral ";
            dr = cmdSQL.ExecuteReader();
            if (dr.Read())
            {
                if (dr["ProdDiversos"].ToString().Trim().Equals(produto.Trim()) || dr["ProdDiversos2"].ToString().Trim().Equals(produto.Trim()))
                {
                    intProdutosDiversos = 1;
                }
                CasaDecPreco = MainMod.drint(dr["CasaDecPreco"]);
            }
            dr.Close();
            #endregion
            #region UltDesconto Compra
            // Runs only when the helper's gintUltDescontoFacturaFornece is 1. The latest E+
            // movement from the product's external supplier, newest by date and then by record
            // number, supplies the purchase discounts. gstrTiposMovInternos_Ignorar is appended to
            // the WHERE clause as SQL text.
            if (optEuroGest.gintUltDescontoFacturaFornece == 1)
            {
                cmdSQL.Parameters.Clear();
                cmdSQL.CommandText = "select Top 1 preco,DescontoPer1,DescontoPer2,DescontoPer3 from movproduto With (NoLock) " +
                                     "where fornece=@fornece and codigo=@produto and afectastk='E+' "+optEuroGest.gstrTiposMovInternos_Ignorar+" order by data desc,numregisto desc ";
                cmdSQL.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = strForneceExterno;
                cmdSQL.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                dr = cmdSQL.ExecuteReader();
                if (dr.Read())
                {
                    // Only the ULTPRECOCOMPRA origin takes this movement's price as the purchase
                    // price; other origins keep the value found earlier. Without a movement,
                    // nothing changes.
                    if (strMedic_ValoresPreco_Origem.ToUpper().Equals("ULTPRECOCOMPRA"))
                    {
                        lngPrecoCompra = MainMod.drdecimal(dr["Preco"]);
                    }
                    if (optEuroGest.gintUltDescontoFacturaFornece == 1)
                    {
                        lngDescontoCompra1 = MainMod.drdecimal(dr["DescontoPer1"]);
                        lngDescontoCompra2 = MainMod.drdecimal(dr["DescontoPer2"]);
                        lngDescontoCompra3 = MainMod.drdecimal(dr["DescontoPer3"]);
                    }

                }
                dr.Close();
            }
            #endregion


            #region Localizao

            // Location text for this product and warehouse, stored unchanged in Localizacao.
            string StrLocalizacao = optEuroGest.VerLocalizacao(produto, armazem, "", false, true, connSQL, "");
            #endregion

            #region Verifica Preo a Oferta

            String StrPrecoEmPromocao = "", StrDescontoEmPromocao = "";

            string strPrecoEmPromocao1 = "", strDescontoEmPromocao = "", strAbrangeEntidade = "", strTipoQuebraGlobal = "", strTipoPromocao = "", strValorFinal = "";

            decimal lngDesconto1promoCliFit = 0, lngDesconto2promoCliFit = 0, lngDesconto3promoCliFit = 0, lngPrecoPromoCliFit = 0;
            int inibirMensagemPromocao = 0;

            
            
            // Client-specific price. The call also sets intCodBarras_ActivaQuant, which is stored
            // as CodBarras_ActivaQuant, and the following call fills the three client promotion
            // discounts.
            PrecoPromoCli = optEuroGest.GET_PrecosProdutos_cur("C", cliente, produto, ref intCodBarras_ActivaQuant, connSQL, optEuroGest.gstrUtilizador);
            optEuroGest.GET_DescontosProdutos("C", cliente, produto, "", 0, ref DescontoPromoCli, ref DescontoPromoCli2, ref DescontoPromoCli3, connSQL);

            
            // Promotion table lookup for this client, product, warehouse, date and time. Its
            // outputs take effect only when the promotion flag is S.
            optEuroGest.VerTabDescontos(connSQL,
                 cliente, produto, armazem, Data, out strPrecoEmPromocao1, out lngPrecoPromoCliFit, out lngDesconto1promoCliFit, out lngDesconto2promoCliFit, out lngDesconto3promoCliFit, out strTipoQuebraGlobal, out strTipoPromocao, "", Hora, 
                 out inibirMensagemPromocao, "");

            if (strPrecoEmPromocao1.Equals("S"))
            {
                // Break type P takes the promotion price, D takes the three promotion discounts
                // and T takes both. For example, T with price 4.50 and discounts 10, 0 and 0 sets
                // PrecoPromoCli to 4.50 and DescontoPromoCli to 10.
                if (strTipoQuebraGlobal.Equals("P") || strTipoQuebraGlobal.Equals("T"))
                {
                    PrecoPromoCli = lngPrecoPromoCliFit;
                }
                if (strTipoQuebraGlobal.Equals("D") || strTipoQuebraGlobal.Equals("T"))
                {
                    DescontoPromoCli = lngDesconto1promoCliFit;
                    DescontoPromoCli2 = lngDesconto2promoCliFit;
                    DescontoPromoCli3 = lngDesconto3promoCliFit;
                }
            }

            
            // A new command on connSQL replaces the one passed in. This is the command disposed in
            // the error paths and reused for the margins copy.
            cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;
            cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            //Query sem produto kit
            cmdSQL.CommandText = "Select * from Produtos Where Codigo=@codigo";

            #endregion

            // Starts the SQLite transaction that the final commit, or any rollback below, closes.
            // Every insert after this point belongs to it.
            new SQLiteCommand("begin",connSQLite).ExecuteNonQuery();

            // Reads all SQL Server Produtos columns for the code, because Lote, Referencia, Codigo
            // and Descricao are taken per row.
            cmdSQL.Parameters.Clear();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;
            cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            cmdSQL.CommandText = "Select * from Produtos Where Codigo=@codigo";
                       
            cmdSQLite.Parameters.Clear();

            // Parameters are created once and their values are replaced for each row. Those given
            // a value at creation stay the same for every row.
            cmdSQLite.Parameters.Add("@Codigo", DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", DbType.String);
            cmdSQLite.Parameters.Add("@IvaTabVenda", DbType.String);
            cmdSQLite.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
            cmdSQLite.Parameters.Add("@IvaIncluido", DbType.Int32);
            cmdSQLite.Parameters.Add("@TipoProduto", DbType.String);
            cmdSQLite.Parameters.Add("@Localizacao", DbType.String);
            cmdSQLite.Parameters.Add("@Lote", DbType.String);
            cmdSQLite.Parameters.Add("@Precario", DbType.String);

            cmdSQLite.Parameters.Add("@DescontoCompra1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@DescontoCompra2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@DescontoCompra3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@ForneceExterno", DbType.String);
            cmdSQLite.Parameters.Add("@ForneceExternoDescricao", DbType.String);
            cmdSQLite.Parameters.Add("@IvaTabCompra", DbType.String);
            cmdSQLite.Parameters.Add("@IvaTaxaCompra", DbType.Decimal);
            cmdSQLite.Parameters.Add("@IvaTabCompraDesc", DbType.String);
            cmdSQLite.Parameters.Add("@Preco", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PVP", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVendaSemIva", DbType.Decimal);

            cmdSQLite.Parameters.Add("@PrecoVenda1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda4", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda5", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda6", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda7", DbType.Decimal);

            cmdSQLite.Parameters.Add("@PrecoLote", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoEmPromocao", DbType.String);
            cmdSQLite.Parameters.Add("@Desconto1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Desconto2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Desconto3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@MaxDesconto1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@MaxDesconto2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@MaxDesconto3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@DescontoEmPromocao", DbType.String);
            cmdSQLite.Parameters.Add("@UnidadeVenda", DbType.String);
            cmdSQLite.Parameters.Add("@Vendedor", DbType.String);
            cmdSQLite.Parameters.Add("@CtrlExistencia", DbType.Int32);
            cmdSQLite.Parameters.Add("@LoteDataFabrico", DbType.String);
            cmdSQLite.Parameters.Add("@LoteDataValidade", DbType.String);
            cmdSQLite.Parameters.Add("@ProdutoDiversos", DbType.Int32);
            cmdSQLite.Parameters.Add("@ProdutoOutUni", DbType.Int32);
            cmdSQLite.Parameters.Add("@ProdutoServicos", DbType.Int32);
            cmdSQLite.Parameters.Add("@ClienteIRS", DbType.Int32);
            cmdSQLite.Parameters.Add("@ClienteIRSTaxa", DbType.Decimal);
            cmdSQLite.Parameters.Add("@OutUniDefault", DbType.String);
            cmdSQLite.Parameters.Add("@PrecoCusto", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoCompra", DbType.Decimal);
            cmdSQLite.Parameters.Add("@DescontoPromocaoValor", DbType.Decimal);
            cmdSQLite.Parameters.Add("@ProdutoComposicao", DbType.Int32);
            cmdSQLite.Parameters.Add("@ProdutoPreco", DbType.Decimal);
            cmdSQLite.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
            cmdSQLite.Parameters.Add("@FormulaLote", DbType.Int32);
            cmdSQLite.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
            cmdSQLite.Parameters.Add("@SAFT_SerialNumber", DbType.String);
            cmdSQLite.Parameters.Add("@SAFT_SerialNumberT", DbType.String);
            cmdSQLite.Parameters.Add("@Movimenta", DbType.Int32);
            cmdSQLite.Parameters.Add("@Movimenta_ClienteProdutos", DbType.Int32);

            // Set here from the client price lookup; lngCodBarras_Qtd stays 0.
            cmdSQLite.Parameters.Add("@CodBarras_ActivaQuant", DbType.Int32).Value = intCodBarras_ActivaQuant;
            cmdSQLite.Parameters.Add("@CodBarras_Quant", DbType.Decimal).Value = lngCodBarras_Qtd;


            cmdSQLite.Parameters.Add("@Medic", DbType.Int32).Value = intMedic;
            cmdSQLite.Parameters.Add("@DispositivoMedic", DbType.Int32).Value = intDispositivoMedic;
            cmdSQLite.Parameters.Add("@DispositivoMedicRepeteSerie", DbType.Int32).Value = intDispositivoMedicRepeteSerie;


            cmdSQLite.Parameters.Add("@Medic_AplicaMC", DbType.Int32).Value = intMedic_AplicaMC;
            cmdSQLite.Parameters.Add("@Medic_AplicaMCF", DbType.Int32).Value = intMedic_AplicaMCF;
            cmdSQLite.Parameters.Add("@Medic_Guarda_MC", DbType.Int32).Value = intMedic_Guarda_MC;
            cmdSQLite.Parameters.Add("@Medic_Guarda_MCF", DbType.Int32).Value = intMedic_Guarda_MCF;

            cmdSQLite.Parameters.Add("@PrecoVendaArm", DbType.Decimal).Value = lngPrecoVendaArm;
            cmdSQLite.Parameters.Add("@PrecoVendaArmPVP", DbType.Decimal).Value = lngPrecoVendaArmPVP;
            cmdSQLite.Parameters.Add("@PrecoVendaArmPVPMax", DbType.Decimal).Value = lngPrecoVendaArmPVPMax;
            cmdSQLite.Parameters.Add("@MedicComparticipado", DbType.String).Value = strMedicComparticipado;
            cmdSQLite.Parameters.Add("@IvaTaxaCompra", DbType.Decimal).Value = lngIvaTaxaCompra;

            cmdSQLite.Parameters.Add("@ProdutoReferencias", DbType.Int32).Value = intProdutoReferencias;
            cmdSQLite.Parameters.Add("@MultiplosUnidade", DbType.Decimal).Value = lngProdutoMultiplosUnidade;

            cmdSQLite.Parameters.Add("@Desconto1PromoCli", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Desconto2PromoCli", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Desconto3PromoCli", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoPromoCli", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Medic_RetiraIvaCompras", DbType.Int32).Value = intMedic_RetiraIvaCompras;


            // The column list and the Values list are parallel. A column added here needs its @
            // parameter in the same position of the Values list and in the parameter collection
            // above.
            SB.Append("Insert Into Produtos (");
            SB.Append(" Desconto1PromoCli, Desconto2PromoCli, Desconto3PromoCli, PrecoPromoCli, IvaTaxaCompra, IvaTabCompraDesc, Localizacao,Precario,ForneceExterno,ForneceExternoDescricao,DescontoCompra1,DescontoCompra2,DescontoCompra3,IvaTabCompra,Preco,PVP, " +
                      " Movimenta_ClienteProdutos, Movimenta, FormulaLote, ControlaDataValidade_Fabrico, InibirMensagemAviso, ProdutoPreco, ProdutoComposicao,PrecoVendaSemIva, ");
            SB.Append("DescontoPromocaoValor, PrecoCusto,PrecoCompra,OutUniDefault, LoteDataFabrico,LoteDataValidade,ProdutoDiversos,ProdutoOutUni,ProdutoServicos,ClienteIRS, ");
            SB.Append("ClienteIRSTaxa,CtrlExistencia, IvaTabVenda,IvaTaxaVenda,IvaIncluido, TipoProduto, Codigo,Descricao, Lote, ");
            SB.Append("PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, PrecoVenda, ");
            SB.Append("PrecoLote, PrecoEmPromocao, Desconto1, Desconto2, Desconto3, MaxDesconto1, MaxDesconto2, MaxDesconto3, DescontoEmPromocao,UnidadeVenda, Vendedor, ");
            SB.Append("SAFT_SerialNumber,SAFT_SerialNumberT, CodBarras_ActivaQuant, CodBarras_Quant, Medic, DispositivoMedic, DispositivoMedicRepeteSerie, ");
            SB.Append("Medic_AplicaMC, Medic_AplicaMCF, Medic_Guarda_MC, Medic_Guarda_MCF, PrecoVendaArm, PrecoVendaArmPVP, PrecoVendaArmPVPMax, MedicComparticipado, IvaTaxaCompra, ProdutoReferencias, MultiplosUnidade, Medic_RetiraIvaCompras");

            SB.Append(") Values (");

            SB.Append(" @Desconto1PromoCli, @Desconto2PromoCli, @Desconto3PromoCli, @PrecoPromoCli, @IvaTaxaCompra, @IvaTabCompraDesc, @Localizacao, @Precario,@ForneceExterno,@ForneceExternoDescricao, @DescontoCompra1,@DescontoCompra2,@DescontoCompra3,@IvaTabCompra,@Preco,@PVP, @Movimenta_ClienteProdutos, @Movimenta, @FormulaLote, @ControlaDataValidade_Fabrico, @InibirMensagemAviso, @ProdutoPreco, @ProdutoComposicao, @PrecoVendaSemIva, ");
            SB.Append("@DescontoPromocaoValor,@PrecoCusto,@PrecoCompra,@OutUniDefault, @LoteDataFabrico,@LoteDataValidade,@ProdutoDiversos,@ProdutoOutUni,@ProdutoServicos,@ClienteIRS, ");
            SB.Append("@ClienteIRSTaxa,@CtrlExistencia, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @TipoProduto, @Codigo, @Descricao, @Lote, ");
            SB.Append("@PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @PrecoVenda, ");
            SB.Append("@PrecoLote, @PrecoEmPromocao, @Desconto1, @Desconto2, @Desconto3, @MaxDesconto1, @MaxDesconto2, @MaxDesconto3, @DescontoEmPromocao,@UnidadeVenda, @Vendedor, ");
            SB.Append("@SAFT_SerialNumber,@SAFT_SerialNumberT, @CodBarras_ActivaQuant, @CodBarras_Quant, @Medic, @DispositivoMedic, @DispositivoMedicRepeteSerie, ");
            SB.Append("@Medic_AplicaMC, @Medic_AplicaMCF, @Medic_Guarda_MC,@Medic_Guarda_MCF, @PrecoVendaArm, @PrecoVendaArmPVP, @PrecoVendaArmPVPMax, @MedicComparticipado, @IvaTaxaCompra, @ProdutoReferencias, @MultiplosUnidade, @Medic_RetiraIvaCompras");
            SB.Append(")");
            
            cmdSQLite.CommandText = SB.ToString();
            
            // Each SQL Server row with this code yields one SQLite row. All rows share the values
            // collected above except code, description, lot and product type.
            String strLote="";
            try
            {
                dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    strLote=dr["lote"].ToString();

                    // Written as 1 or 0 from the client movement check made at the start.
                    if (ClientProductMovimented)
                        cmdSQLite.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                    else
                        cmdSQLite.Parameters["@Movimenta_ClienteProdutos"].Value = 0;

                    cmdSQLite.Parameters["@Movimenta"].Value = intMovimenta;
                    cmdSQLite.Parameters["@SAFT_SerialNumber"].Value = strSAFT_SerialNumber;
                    cmdSQLite.Parameters["@SAFT_SerialNumberT"].Value = strSAFT_SerialNumberT;

                    cmdSQLite.Parameters["@IvaTabVenda"].Value = strIvaTabVenda;
                    cmdSQLite.Parameters["@IvaTaxaVenda"].Value = lngIvaTaxaVenda;
                    cmdSQLite.Parameters["@IvaIncluido"].Value = MainMod.drint(Iva);

                    // The Lote flag gives L and the Referencia flag gives R, and R wins when both
                    // are set. With neither flag, the type stays empty.
                    String tipoProduto = "";
                    if (MainMod.drint(dr["Lote"]) == 1)
                    {
                        tipoProduto = "L";
                    }
                    if (MainMod.drint(dr["Referencia"]) == 1)
                    {
                        tipoProduto = "R";
                    }
                    cmdSQLite.Parameters["@TipoProduto"].Value = tipoProduto;
                    cmdSQLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                    cmdSQLite.Parameters["@DescontoCompra1"].Value = lngDescontoCompra1;
                    cmdSQLite.Parameters["@DescontoCompra2"].Value = lngDescontoCompra2;
                    cmdSQLite.Parameters["@DescontoCompra3"].Value = lngDescontoCompra3;
                    cmdSQLite.Parameters["@ForneceExterno"].Value = strForneceExterno;
                    cmdSQLite.Parameters["@ForneceExternoDescricao"].Value = strForneceExternoDescricao;
                    cmdSQLite.Parameters["@IvaTabCompra"].Value = strIvaTabCompra;
                    cmdSQLite.Parameters["@IvaTaxaCompra"].Value = lngIvaTaxaCompra;
                    cmdSQLite.Parameters["@IvaTabCompraDesc"].Value = strIvaTabCompraDescricao;
                    cmdSQLite.Parameters["@Precario"].Value = strMedic_ValoresPreco_Origem;
                    // Preco and PrecoCompra both carry the purchase price from whichever step set
                    // it last: the origin column, the PVA override or the last supplier entry.
                    cmdSQLite.Parameters["@Preco"].Value = lngPrecoCompra;
                    // PVP and PrecoVenda both receive the final sale price, which after the TabIva
                    // step includes VAT whenever a VAT row was found.
                    cmdSQLite.Parameters["@PVP"].Value = lngPrecoVenda;
                    cmdSQLite.Parameters["@Localizacao"].Value = StrLocalizacao;
                    cmdSQLite.Parameters["@Lote"].Value = strLote;                    

                    cmdSQLite.Parameters["@PrecoVenda1"].Value = lngPrecoVenda1;
                    cmdSQLite.Parameters["@PrecoVenda2"].Value = lngPrecoVenda2;
                    cmdSQLite.Parameters["@PrecoVenda3"].Value = lngPrecoVenda3;
                    cmdSQLite.Parameters["@PrecoVenda4"].Value = lngPrecoVenda4;
                    cmdSQLite.Parameters["@PrecoVenda5"].Value = lngPrecoVenda5;
                    cmdSQLite.Parameters["@PrecoVenda6"].Value = lngPrecoVenda6;
                    cmdSQLite.Parameters["@PrecoVenda7"].Value = lngPrecoVenda7;
                    cmdSQLite.Parameters["@PrecoVenda"].Value = lngPrecoVenda;

                    // The VAT-free price is derived whenever the rate is non-zero, since the sale
                    // price includes VAT at this point. For example, 12.30 at 23% with 2 decimals gives 12.30 /
                    // 1.23 = 10.00. In every other case the sale price is stored unchanged.
                    if (lngIvaTaxaVenda != 0)
                    {
                        cmdSQLite.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal(lngPrecoVenda / (1 + (lngIvaTaxaVenda / 100)), CasaDecPreco, 1);
                    }
                    else
                    {
                        cmdSQLite.Parameters["@PrecoVendaSemIva"].Value = lngPrecoVenda;
                    }
                    
                    cmdSQLite.Parameters["@PrecoEmPromocao"].Value = StrPrecoEmPromocao;
                    cmdSQLite.Parameters["@DescontoEmPromocao"].Value = StrDescontoEmPromocao;
                    cmdSQLite.Parameters["@Desconto1"].Value = lngDesconto1;
                    cmdSQLite.Parameters["@Desconto2"].Value = lngDesconto2;
                    cmdSQLite.Parameters["@Desconto3"].Value = lngDesconto3;
                    cmdSQLite.Parameters["@MaxDesconto1"].Value = lngMaxDesconto1;
                    cmdSQLite.Parameters["@MaxDesconto2"].Value = lngMaxDesconto2;
                    cmdSQLite.Parameters["@MaxDesconto3"].Value = lngMaxDesconto3;
                    cmdSQLite.Parameters["@UnidadeVenda"].Value = strUnidadeVenda;
                    cmdSQLite.Parameters["@Vendedor"].Value = strVendedorHabitual;
                    cmdSQLite.Parameters["@CtrlExistencia"].Value = Produto_Control_Existencias;
                    // Lot dates are always written empty for these rows.
                    cmdSQLite.Parameters["@LoteDataFabrico"].Value = "";
                    cmdSQLite.Parameters["@LoteDataValidade"].Value = "";

                    cmdSQLite.Parameters["@ProdutoDiversos"].Value = intProdutosDiversos;
                    cmdSQLite.Parameters["@ProdutoOutUni"].Value = intProdutosOutUni;
                    cmdSQLite.Parameters["@ProdutoServicos"].Value = intProdutosServicos;
                    cmdSQLite.Parameters["@ClienteIRS"].Value = intClienteIRS;
                    cmdSQLite.Parameters["@ClienteIRSTaxa"].Value = lngTaxaIRSProduto;
                    cmdSQLite.Parameters["@OutUniDefault"].Value = strOutUniDefault;
                    cmdSQLite.Parameters["@PrecoCusto"].Value = lngPrecoCusto;
                    cmdSQLite.Parameters["@PrecoCompra"].Value = lngPrecoCompra;
                    // The first client promotion discount fills both DescontoPromocaoValor and
                    // Desconto1PromoCli.
                    cmdSQLite.Parameters["@DescontoPromocaoValor"].Value = DescontoPromoCli;
                    // One composition flag fills both ProdutoComposicao and FormulaLote, and
                    // intProdutosDiversos fills both ProdutoDiversos and
                    // ControlaDataValidade_Fabrico.
                    cmdSQLite.Parameters["@ProdutoComposicao"].Value = intComposicao;                    
                    cmdSQLite.Parameters["@ProdutoPreco"].Value = lngPrecoLote;
                    cmdSQLite.Parameters["@InibirMensagemAviso"].Value = inibirMensagemAviso;
                    cmdSQLite.Parameters["@FormulaLote"].Value = intComposicao;
                    cmdSQLite.Parameters["@ControlaDataValidade_Fabrico"].Value = intProdutosDiversos;

                    cmdSQLite.Parameters["@Desconto1PromoCli"].Value = DescontoPromoCli;
                    cmdSQLite.Parameters["@Desconto2PromoCli"].Value = DescontoPromoCli2;
                    cmdSQLite.Parameters["@Desconto3PromoCli"].Value = DescontoPromoCli3;
                    cmdSQLite.Parameters["@PrecoPromoCli"].Value = PrecoPromoCli;

                    // Runs inside the open transaction, so nothing is committed in SQLite until
                    // the commit at the end.
                    cmdSQLite.ExecuteNonQuery();

                }
                dr.Close();
                dr.Dispose();
                
            }
            catch (Exception ex)
            {
                // Any failure while reading or inserting product rows rolls back and disposes
                // connRead, both commands and both main connections. It then returns exp_Produto
                // with the exception text.
                new SQLiteCommand("rollback", connSQLite).ExecuteNonQuery();
                connRead.Dispose();
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return erro + " " + ex.Message; ;
            }

            #region Perfis de Margens Artigo
            ///Perfis de Margens
            
                if (intMedic == 1)
                {
                    // Runs only for products with Medic at 1. Every TabMargensEntidade row with
                    // NumRegisto above 0 is copied into SQLite's TabMargensEntidade in the same
                    // transaction, with no filter by product, so each run copies the whole table.
                    SBSel = new StringBuilder();
                    SB = new StringBuilder();
                    SBSel.Append("Select * ");
                    
                    SBSel.Append("From TabMargensEntidade with (nolock) ");
                    SBSel.Append("Where NumRegisto>0 ");

                    cmdSQL.CommandText = SBSel.ToString();
                    cmdSQL.CommandTimeout = MainMod.cmdTimeout;

                    // The parameter list is rebuilt for the margins table, so the product
                    // parameters no longer exist on this command.
                    cmdSQLite.Parameters.Clear();
                    cmdSQLite.Parameters.Add("@CliFor", DbType.String);
                    cmdSQLite.Parameters.Add("@Terceiro", DbType.String);
                    cmdSQLite.Parameters.Add("@Grupo", DbType.String);
                    cmdSQLite.Parameters.Add("@Familia", DbType.String);
                    cmdSQLite.Parameters.Add("@SubFamilia", DbType.String);
                    cmdSQLite.Parameters.Add("@Escalao", DbType.String);
                    cmdSQLite.Parameters.Add("@LimiteMinimo", DbType.Currency);
                    cmdSQLite.Parameters.Add("@LimiteMaximo", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Arm_Perc", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Arm_Valor", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Farm_Perc", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Farm_Valor", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Farm_Fee", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Farm_INF", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Port1041", DbType.Currency);
                    cmdSQLite.Parameters.Add("@Modo", DbType.String);
                    cmdSQLite.Parameters.Add("@ModoPVF_ControloComparticipados", DbType.Int16);
                    cmdSQLite.Parameters.Add("@ModoPVF_AplicaPort1041Fee", DbType.Int16);
                    cmdSQLite.Parameters.Add("@ModoPVF_PVPMaximoPort1041", DbType.Currency);
                    cmdSQLite.Parameters.Add("@ModoPVF_MetodoEnquadramento", DbType.String);
                    cmdSQLite.Parameters.Add("@ModoPVA_INFxPVPsIVA", DbType.Int16);

                // The column and Values lists are parallel, as in the product insert.
                SB.Append("Insert Into TabMargensEntidade ( ");
                    SB.Append("CliFor, Terceiro, Grupo, Familia, SubFamilia, Escalao, LimiteMinimo, LimiteMaximo, Arm_Perc, Arm_Valor, Farm_Perc, Farm_Valor, Farm_Fee, Farm_INF ");
                    SB.Append(",Port1041, Modo,  ModoPVF_AplicaPort1041Fee, ModoPVF_PVPMaximoPort1041, ModoPVF_MetodoEnquadramento, ModoPVA_INFxPVPsIVA");

                    SB.Append(") Values (");
                    SB.Append("@CliFor, @Terceiro, @Grupo, @Familia, @SubFamilia, @Escalao, @LimiteMinimo, @LimiteMaximo, @Arm_Perc, @Arm_Valor, @Farm_Perc, @Farm_Valor, @Farm_Fee, @Farm_INF ");
                    SB.Append(",@Port1041, @Modo,  @ModoPVF_AplicaPort1041Fee, @ModoPVF_PVPMaximoPort1041, @ModoPVF_MetodoEnquadramento, @ModoPVA_INFxPVPsIVA");

                    SB.Append(")");

                    cmdSQLite.CommandText = SB.ToString();
                    
                    try
                    {
                        
                        dr = cmdSQL.ExecuteReader();
                        while (dr.Read())
                        {
                            // A failing row closes the reader before the rollback, disposes the
                            // same objects as the product step and returns exp_TabMargensEntidade
                            // with the message.
                            try
                            {

                                cmdSQLite.Parameters["@CliFor"].Value = dr["CliFor"].ToString();
                                cmdSQLite.Parameters["@Terceiro"].Value = dr["Terceiro"].ToString();
                                cmdSQLite.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                                cmdSQLite.Parameters["@Familia"].Value = dr["Familia"].ToString();
                                cmdSQLite.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();
                                cmdSQLite.Parameters["@Escalao"].Value = dr["Escalao"].ToString();
                                cmdSQLite.Parameters["@LimiteMinimo"].Value = MainMod.drdecimal(dr["LimiteMinimo"]);
                                cmdSQLite.Parameters["@LimiteMaximo"].Value = MainMod.drdecimal(dr["LimiteMaximo"]);
                                cmdSQLite.Parameters["@Arm_Perc"].Value = MainMod.drdecimal(dr["Arm_Perc"]);
                                cmdSQLite.Parameters["@Arm_Valor"].Value = MainMod.drdecimal(dr["Arm_Valor"]);
                                cmdSQLite.Parameters["@Farm_Perc"].Value = MainMod.drdecimal(dr["Farm_Perc"]);
                                cmdSQLite.Parameters["@Farm_Valor"].Value = MainMod.drdecimal(dr["Farm_Valor"]);
                                cmdSQLite.Parameters["@Farm_Fee"].Value = MainMod.drdecimal(dr["Farm_Fee"]);
                                cmdSQLite.Parameters["@Farm_INF"].Value = MainMod.drdecimal(dr["Farm_INF"]);
                                cmdSQLite.Parameters["@Port1041"].Value = MainMod.drdecimal(dr["Port1041"]);
                                cmdSQLite.Parameters["@Modo"].Value = dr["Modo"].ToString();
                            cmdSQLite.Parameters["@ModoPVF_AplicaPort1041Fee"].Value = MainMod.drint(dr["ModoPVF_AplicaPort1041Fee"]);
                                cmdSQLite.Parameters["@ModoPVF_PVPMaximoPort1041"].Value = MainMod.drdecimal(dr["ModoPVF_PVPMaximoPort1041"]);
                                cmdSQLite.Parameters["@ModoPVF_MetodoEnquadramento"].Value = dr["ModoPVF_MetodoEnquadramento"].ToString();
                                 cmdSQLite.Parameters["@ModoPVA_INFxPVPsIVA"].Value = MainMod.drint(dr["ModoPVA_INFxPVPsIVA"]);

                                cmdSQLite.ExecuteNonQuery();

                            }
                            catch (Exception ex)
                            {
                                dr.Close();
                                new SQLiteCommand("rollback", connSQLite).ExecuteNonQuery();
                                connRead.Dispose();
                                cmdSQLite.Dispose();
                                connSQLite.Close();
                                connSQLite.Dispose();
                                cmdSQL.Dispose();
                                connSQL.Close();
                                connSQL.Dispose();
                                return "exp_TabMargensEntidade" + " " + ex.Message; ;
                            }

                        }
                        dr.Close();
                    }
                    catch (Exception ex)
                    {
                        // A failure of the margins query itself rolls back and cleans up the same
                        // way, with the same exp_TabMargensEntidade prefix.
                        new SQLiteCommand("rollback", connSQLite).ExecuteNonQuery();
                        connRead.Dispose();
                        cmdSQLite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        cmdSQL.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        return "exp_TabMargensEntidade" + " " + ex.Message; ;
                    }
                }
            #endregion

            // Reached only when no step failed; it commits the product rows and any margin rows
            // together. Only cmdSQLite is disposed here, and the connections are left for the
            // caller.
            new SQLiteCommand("commit", connSQLite).ExecuteNonQuery();
            cmdSQLite.Dispose();

            // An empty string tells the caller that the copy succeeded.
            return "";
        }

        #endregion
    }
}
