/*
 * Builds and posts a transport guide that moves a seller's remaining stock to the client set up
 * for that seller, and returns an empty string on success or an error message prefixed "exp_" or
 * "ret_". Seller settings, series status, company parameters and the client are read first, and
 * any failed check returns before a transaction exists. Then every product with positive stock at
 * the seller's location becomes a MovProduto line, its quantity reduced by sales recorded in the
 * optional SQLite database. VAT is grouped per table into six fixed slots, and the document is
 * numbered, hashed and written as a MovCliente header, all inside one SqlTransaction. When the
 * reporting mode asks for it, the guide is read back and sent to the tax web service through
 * ElsifWsClientLib. The outcome is stored and the transaction committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EncDec;
using System.Data.Sql;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Data.SQLite;
using System.Security.Cryptography.X509Certificates;
using ElsifWsClientLib;
using static AndroidImportService.FenraTroGest;



namespace AndroidImportService
{
    partial class CVerba
    {
        /// <summary>
        /// server, db, uid and pwd build the same connection string three times; vendedor is the
        /// seller code (bound as VarChar(2)); connDBVendas may be null, in which case no quantity
        /// already sold is subtracted. A failed web service submission still returns "" here; its
        /// result is kept only in MovCliente and ConfiguraExportVendedores.
        /// </summary>
        public String AVVendedor_GeraGTR(String server, String db, string uid, string pwd, String vendedor, SQLiteConnection connDBVendas)
        {
            // An empty ret at the end means success, and a non-empty ret set during product
            // processing stops document creation and triggers the rollback.
            String ret = "";
            // Three separate connections keep the steps apart: readerProds stays open on the query
            // connection while prices and rounding run on the calculation connection and inserts
            // run on the transaction connection, so no command targets a connection whose reader
            // is still open.
            SqlConnection connVerbaQuery = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));
            SqlConnection connVerbaCalculos = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));
            SqlConnection connVerbaTrans = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));
            // The SQLite command gets a connection only when one was passed, and it is executed
            // only inside the matching null check in the product loop.
            SQLiteCommand myCSc = new SQLiteCommand();
            if (connDBVendas != null)
            {
                myCSc.Connection = connDBVendas;
            }

            // WasTransactionInitialized stays true from BeginTransaction until Commit or Rollback;
            // the finally block rolls back only while it is true, so a transaction that is already
            // finished is never completed twice.
            SqlTransaction myTrans = null;
            Boolean WasTransactionInitialized = false;


            try
            {


                string Vendedor_Loc = "";
                int Vendedor_GuiaSemVal = 0;
                string Vendedor_UtilAssoc = "";
                string Vendedor_Cliente = "";
                string Vendedor_TipoGuia = "";
                string Utilizador_Caixa = "";
                int Cliente_IRS = 0;
                string Cliente_TipoRetencao = "";
                string Cliente_MotivoRetencao = "";
                int Cliente_Iva = 0;
                string Cliente_Descricao = "";
                string Cliente_Morada = "";
                string Cliente_Local = "";
                string Cliente_CodPost = "";
                string Cliente_Deferencia = "";
                string Cliente_PagaComo = "";
                string Cliente_Contribuinte = "";
                string Cliente_Pais = "";
                string Prod_DebVend1 = "";
                string Prod_DebVend2 = "";
                string Prod_DebVend3 = "";
                string Prod_DebVend4 = "";
                string Prod_DebVend5 = "";
                string Prod_DebVend6 = "";
                string Prod_DebVend7 = "";
                string Prod_DebVend8 = "";
                int ParamG_CasaDecimalPreco = 0;
                int ParamG_CasaDecimalTotais = 0;
                string ParamG_CambioDef = "";
                int ParamG_ModoReporte = 0;
                string ParamG_Contribuinte = "";
                string ParamG_WebSubUtilizador = "";
                string ParamG_WebPassword = "";
                int ParamG_DesactivaEnvioTempoReal = 0;
                int ParamG_Timeout = 0;
                string ParamG_Nome = "";
                string ParamG_Morada = "";
                string ParamG_Localidade = "";
                string ParamG_CodPost = "";
                string ParamG_Pais = "";
                string ParamG_IvaReg = "";
                string ErpVersao = "";
                string LicVersao = "";

                string Doc_Tipo = "";
                string Doc_Numero = "";
                string Doc_Ano = "";

                bool ReportAT = false;

                // Default public encryption key passed to the web service call; it is replaced
                // when the certificate update below succeeds.
                string ChavePubAT = "2F00002300FC35A0147DDE9848000100002300";



                connVerbaQuery.Open();
                connVerbaCalculos.Open();
                connVerbaTrans.Open();

                // The first 10 characters of the server data are used as the date, the first 4 as
                // the year and characters 11 to 18 as the time, so a "yyyy-MM-dd HH:mm:ss" layout
                // gives all three. A string shorter than 19 characters throws here, and the outer
                // catch turns that into an "exp_" message.
                string DadosServidor = GetServerData(connVerbaQuery, true);
                string ServerDate = DadosServidor.Substring(0, 10);
                string ServerDateAno = DadosServidor.Substring(0, 4);
                string ServerTimeSeg = DadosServidor.Substring(11, 8);
                string Transp_TipoMovModo = "";
                string AnoInicioAT = "";

                StringBuilder stbQuery = new StringBuilder();
                stbQuery.AppendLine("Select ConfiguraExportVendedores.Localizacao, ConfiguraExportVendedores.GuiaSemVal, ConfiguraExportVendedores.UtilAssoc, ");
                stbQuery.AppendLine("ConfiguraExportVendedores.ClienteGuia,  ConfiguraExportVendedores.TipoGuia ");
                stbQuery.AppendLine("From ConfiguraExportVendedores");
                stbQuery.AppendLine("Where ConfiguraExportVendedores.Vendedor = @Vendedor ");

                SqlCommand myCSvqQuery = new SqlCommand();
                myCSvqQuery.CommandText = stbQuery.ToString();
                // The seller code is bound as a parameter, while later lookups that embed the
                // guide type double its apostrophes because they are built with string.Format.
                myCSvqQuery.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                myCSvqQuery.Connection = connVerbaQuery;
                SqlDataReader readerVendedor = myCSvqQuery.ExecuteReader();

                // When the seller has no configuration row, every Vendedor_ value stays empty, and
                // the series or client/type checks below then return an error.
                if (readerVendedor.Read())
                {
                    Vendedor_Loc = readerVendedor["Localizacao"].ToString();
                    Vendedor_GuiaSemVal = MainMod.drint(readerVendedor["GuiaSemVal"]);
                    Vendedor_UtilAssoc = readerVendedor["UtilAssoc"].ToString();
                    Vendedor_Cliente = readerVendedor["ClienteGuia"].ToString();
                    Vendedor_TipoGuia = readerVendedor["TipoGuia"].ToString();
                }

                readerVendedor.Close();
                readerVendedor.Dispose();

                // AnoInicioAT is the first year from which guide series must be validated;
                // ServerDateAno is compared against it below.
                AnoInicioAT = MainMod.GetFieldValue(connVerbaQuery, "Select QRCode_AnoIniValidaSeries from ParamGeralDiv").ToString();
                // The movement type's classification is later passed both to MeteNoMovCli and to
                // the web service registration.
                Transp_TipoMovModo = MainMod.GetFieldValue(connVerbaQuery, string.Format("Select TipoMovClassifica from TabTipoMov Where Codigo='{0}'",Vendedor_TipoGuia.Replace("'", "''"))).ToString();
    
                ErpVersao = "";
                // ErpVersao defaults to the main CAE code and is replaced by the guide type's own
                // CAE only when that value is not blank.
                ErpVersao = MainMod.GetFieldValue(connVerbaQuery, "Select Codigo from TabCAE Where CaePrinc=1").ToString();

               
                string Atualizacaoes = MainMod.GetFieldValue(connVerbaQuery, string.Format("Select CAE from TabTipoMov Where Codigo='{0}'", Vendedor_TipoGuia.Replace("'", "''"))).ToString();
                if (Atualizacaoes.Trim().Length > 0)
                {
                    ErpVersao=Atualizacaoes;
                }

                

                // Both values are four-digit year strings, so string order matches numeric order.
                // If AnoInicioAT is empty, any year compares greater and the series checks always
                // run.
                if ( ServerDateAno.CompareTo(AnoInicioAT) >= 0)
                {

                    // The guide type's series for the current year must have a validation code; an
                    // empty result means the series was never communicated, and the guide is
                    // refused.
                    if (MainMod.GetFieldValue(connVerbaQuery, string.Format("Select CodigoValidaAT  from TabTipoMovSeriesAT  Where Tipo='{0}' and Ano='{1}'",Vendedor_TipoGuia.Replace("'", "''"),ServerDateAno)).ToString().Length==0)
                    {
                        connVerbaQuery.Close();
                        connVerbaQuery.Dispose();
                        connVerbaCalculos.Close();
                        connVerbaCalculos.Dispose();
                        connVerbaTrans.Close();
                        connVerbaTrans.Dispose();

                        ret = string.Format("exp_{0}", "Série para emissão de guias de transporte não comunicada.");

                        return ret;
                    }


                    // A series flagged as cancelled (Anulada non-zero) cannot issue guides.
                    if (MainMod.drint(MainMod.GetFieldValue(connVerbaQuery, (string.Format("Select Anulada  from TabTipoMovSeriesAT  Where Tipo='{0}' and Ano='{1}'", Vendedor_TipoGuia.Replace("'", "''"), ServerDateAno)))) !=0)
                    {
                        ret = "exp_Série para emissão de guias de transporte foi marcada como anulada.\r\nNão pode ser utilizada.";

                        return ret;
                    }


                    // A series flagged as finished (Finalizada non-zero) is refused in the same
                    // way.
                    if (MainMod.drint(MainMod.GetFieldValue(connVerbaQuery, (string.Format("Select Finalizada from TabTipoMovSeriesAT  Where Tipo='{0}' and Ano='{1}'", Vendedor_TipoGuia.Replace("'", "''"), ServerDateAno))))!=0)
                    {
                        ret = "exp_Série para emissão de guias de transporte foi marcada como finalizada.\r\nNão pode ser utilizada.";

                        return ret;
                    }


                }

                // Both a target client and a guide movement type are required; the seller
                // configuration supplies both, and empty values stop the process before any write.
                if (Vendedor_Cliente.Trim().Length == 0)
                {
                    connVerbaQuery.Close();
                    connVerbaQuery.Dispose();
                    connVerbaCalculos.Close();
                    connVerbaCalculos.Dispose();
                    connVerbaTrans.Close();
                    connVerbaTrans.Dispose();

                    ret = string.Format("{0}", "exp_Cliente para Emissão de Guias de Transporte não definido.");

                    return ret;
                }

                if (Vendedor_TipoGuia.Trim().Length == 0)
                {
                    connVerbaQuery.Close();
                    connVerbaQuery.Dispose();
                    connVerbaCalculos.Close();
                    connVerbaCalculos.Dispose();
                    connVerbaTrans.Close();
                    connVerbaTrans.Dispose();

                    ret = string.Format("{0}", "exp_Tipo de movimento para Emissão de Guias de Transporte não definido.");

                    return ret;
                }



                // Defaults for the web service call: the test flag, an empty client certificate
                // and the fixed public key; the certificate section below may replace each of
                // them.
                bool Transp_EnvioErpDesactivado_testAux = false;
                string Transp_APIErpWebCertificado = "";
                string Transp_APIErpChaveCifraPublica = ChavePubAT;

                stbQuery = new StringBuilder();
                stbQuery.AppendLine("Select CasaDec, CasaDecPreco, CambioDef,  Saft_IvaIseRegiao, ");
                stbQuery.AppendLine("ProdDiversos, ProdDiversos2, ProdDiversos3, ProdDiversos4, ProdDiversos5, ProdDiversos6, ProdDiversos7, ProdDiversos8, ");
                stbQuery.AppendLine("Transp_ModoReporte, ContribuinteEmpresa, Transp_WebSubUtilizador, Transp_WebPassword, Transp_DesactivaEnvioTempoReal, ");
                stbQuery.AppendLine("Transp_WebTimeout, NomeEmpresa, MoradaEmpresa, LocalidadeEmpresa, CodPostEmpresa, PaisEmpresa  ");
                stbQuery.AppendLine("from ParamGeral");

                // The same command object is reused with its parameters cleared, because the
                // ParamGeral query takes none; only the first row is read.
                myCSvqQuery.Parameters.Clear();
                myCSvqQuery.CommandText = stbQuery.ToString();
                SqlDataReader readerParamsG = myCSvqQuery.ExecuteReader();

                if (readerParamsG.Read())
                {


                    // These decimal-place settings drive CalculaValoresLinha for line values and
                    // Arredonda_Valores for every total.
                    ParamG_CasaDecimalPreco = MainMod.drint(readerParamsG["CasaDecPreco"]);
                    ParamG_CasaDecimalTotais = MainMod.drint(readerParamsG["CasaDec"]);
                    // Up to eight configured product codes; any product in the loop whose code
                    // equals one of them is flagged "S" (service) when inserted.
                    Prod_DebVend1 = readerParamsG["ProdDiversos"].ToString();
                    Prod_DebVend2 = readerParamsG["ProdDiversos2"].ToString();
                    Prod_DebVend3 = readerParamsG["ProdDiversos3"].ToString();
                    Prod_DebVend4 = readerParamsG["ProdDiversos4"].ToString();
                    Prod_DebVend5 = readerParamsG["ProdDiversos5"].ToString();
                    Prod_DebVend6 = readerParamsG["ProdDiversos6"].ToString();
                    Prod_DebVend7 = readerParamsG["ProdDiversos7"].ToString();
                    Prod_DebVend8 = readerParamsG["ProdDiversos8"].ToString();
                    ParamG_IvaReg = readerParamsG["Saft_IvaIseRegiao"].ToString();
                    ParamG_ModoReporte = MainMod.drint(readerParamsG["Transp_ModoReporte"]);
                    ParamG_Contribuinte = readerParamsG["ContribuinteEmpresa"].ToString();
                    ParamG_WebSubUtilizador = readerParamsG["Transp_WebSubUtilizador"].ToString();
                    ParamG_WebPassword = readerParamsG["Transp_WebPassword"].ToString();
                    ParamG_DesactivaEnvioTempoReal = MainMod.drint(readerParamsG["Transp_DesactivaEnvioTempoReal"]);
                    ParamG_Timeout = MainMod.drint(readerParamsG["Transp_WebTimeout"]);


                    EncDec.clsEncriptaClass myEncryptor = new EncDec.clsEncriptaClass();

                    // The stored web password is encrypted and is decrypted only when it is not
                    // blank, so a blank password stays blank.
                    if (ParamG_WebPassword.Trim().Length > 0)
                    {
                        ParamG_WebPassword = myEncryptor.Desencripta(EncDec.TipoEnc.Forte, "ENCRYPTION_KEY_PLACEHOLDER", ParamG_WebPassword, 0);
                    }

                    ParamG_Nome = readerParamsG["NomeEmpresa"].ToString();
                    ParamG_Morada = readerParamsG["MoradaEmpresa"].ToString();
                    ParamG_Localidade = readerParamsG["LocalidadeEmpresa"].ToString();
                    ParamG_CodPost = readerParamsG["CodPostEmpresa"].ToString();
                    ParamG_Pais = readerParamsG["PaisEmpresa"].ToString();
                    ParamG_CambioDef = readerParamsG["CambioDef"].ToString();
                }



                readerParamsG.Close();
                readerParamsG.Dispose();


                stbQuery = new StringBuilder();
                stbQuery.AppendLine("select Caixa ");
                stbQuery.AppendLine("from UtilConfGeral ");
                stbQuery.AppendLine("Where Utilizador=@Utilizador");

                myCSvqQuery.Parameters.Clear();
                myCSvqQuery.CommandText = stbQuery.ToString();
                // The cash register of the seller's associated user is looked up; it stays empty
                // when that user has no UtilConfGeral row.
                myCSvqQuery.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Vendedor_UtilAssoc;
                SqlDataReader readerUtilConfGeral = myCSvqQuery.ExecuteReader();

                if (readerUtilConfGeral.Read())
                {
                    Utilizador_Caixa = readerUtilConfGeral["Caixa"].ToString();
                }

                readerUtilConfGeral.Close();
                readerUtilConfGeral.Dispose();

                // LicVersao goes into both MeteNoMovCli and GeraHashElsif_.
                LicVersao = MainMod.GetFieldValue(connVerbaQuery, "Select Versao from Actualiza").ToString();





                stbQuery = new StringBuilder();
                stbQuery.AppendLine("Select ClienteIRS, TipoRetencao, MotivoRetencao, Impostos, FormulaIva, Morada, Local, CodPost, Descricao, Deferencia, PagaComo, Contribuinte, Pais ");
                stbQuery.AppendLine("from Clientes Where Codigo=@Cliente");

                SqlCommand mySQLCommandCliente = new SqlCommand();
                mySQLCommandCliente.Connection = connVerbaQuery;

                // The client code from the seller configuration is bound as VarChar(10), the same
                // size used for the product query's @Cliente below.
                mySQLCommandCliente.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Vendedor_Cliente;

                mySQLCommandCliente.CommandText = stbQuery.ToString();
                SqlDataReader reader = mySQLCommandCliente.ExecuteReader();
                if (reader.Read())
                {
                    Cliente_IRS = MainMod.drint(reader["ClienteIRS"]);
                    Cliente_Iva = MainMod.drint(reader["FormulaIva"]);
                    Cliente_Descricao = reader["Descricao"].ToString();
                    Cliente_Morada = reader["Morada"].ToString();
                    Cliente_Local = reader["Local"].ToString();
                    Cliente_CodPost = reader["CodPost"].ToString();
                    Cliente_Deferencia = reader["Deferencia"].ToString();
                    Cliente_PagaComo = reader["PagaComo"].ToString();
                    Cliente_Contribuinte = reader["Contribuinte"].ToString();
                    Cliente_Pais = reader["Pais"].ToString();
                    Cliente_TipoRetencao = reader["TipoRetencao"].ToString();
                    Cliente_MotivoRetencao = reader["MotivoRetencao"].ToString();



                    // Any non-blank Impostos value on the client sets ReportAT, which is passed to
                    // MeteNoMovPro for every line.
                    if (reader["Impostos"].ToString().Trim().Length > 0)
                    {
                        ReportAT = true;
                    }
                }
                else
                {
                    // An unknown client returns an error message in ret, so the caller does not
                    // receive the success value.
                    ret = string.Format("{0}", "exp_Cliente para Emissão de Guias de Transporte não existe.");
                    reader.Close();
                    connVerbaQuery.Close();
                    connVerbaQuery.Dispose();
                    return ret;
                }



                reader.Close();
                reader.Dispose();


                // Holds one VAT summary per distinct VAT table found in the lines; it is later
                // padded to exactly six entries for MeteNoMovCli.
                List<TotaisIva> TotaisIvaAT= new List<TotaisIva>();

                // The transaction starts only after every read-only validation, so the earlier
                // returns have nothing to roll back.
                myTrans = connVerbaTrans.BeginTransaction();
                WasTransactionInitialized = true;


                // One command bound to the transaction is reused by every MeteNoMovPro call,
                // keeping all line inserts in the same unit of work.
                SqlCommand mySQLCommandMovPro = new SqlCommand();
                mySQLCommandMovPro.Transaction = myTrans;
                mySQLCommandMovPro.Connection = connVerbaTrans;

                // These builders collect "N:<NumRegisto>;" and "I:<guid>;" tokens for each
                // inserted line. The closing semicolon keeps a CHARINDEX search for "N:12;" from
                // matching inside "N:123;".
                StringBuilder stbListaRegPros = new StringBuilder();
                StringBuilder stbListaIdentificaPros = new StringBuilder();




                    SqlCommand mySQLCommandProds = new SqlCommand();
                    mySQLCommandProds.Connection = connVerbaQuery;

                    stbQuery = new StringBuilder();
                    stbQuery.AppendLine("Select Produtos.Codigo as Codigo, Produtos.Descricao as DescProduto, Produtos.ForneceExterno, Produtos.UnidadeVenda, Produtos.Servico , Produtos.SAFT_SerialNumber, Produtos.SAFT_SerialNumberT, Produtos.SAFT_ArcNo, ");
                    stbQuery.AppendLine("Produtos.TaxaIRS, Produtos.ControloRef,  v_ProdutosRefExistencia.QuantExiste, Produtos.PrecoMedioCusto, Produtos.UltPrecoCusto, Produtos.UltPrecoCompra,  ");
                    stbQuery.AppendLine("v_ProdutosRefExistencia.Localizacao, v_ProdutosRefExistencia.Ref0, v_ProdutosRefExistencia.Ref1 , v_ProdutosRefExistencia.RefDtValidade,  ");

                    // When the client has a ClientesTabIVA row mapping the product's sales VAT
                    // table to an equivalent, the equivalent table's code, rate, included flag and
                    // exemption reason replace the product's own. For example, a product on table
                    // A with the client mapping A to B is priced and grouped as table B.
                    stbQuery.AppendLine("(Case ");
                    stbQuery.AppendLine("when ClientesTabIVA.TabIvaEquivalente IS Null then Produtos.IvaTabVenda ");
                    stbQuery.AppendLine("Else ClientesTabIVA.TabIvaEquivalente ");
                    stbQuery.AppendLine("End) as IvaTab, ");

                    stbQuery.AppendLine("(Case ");
                    stbQuery.AppendLine("when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Taxa ");
                    stbQuery.AppendLine("Else TabIvaEquiv.Taxa ");
                    stbQuery.AppendLine("End) as IvaTaxa, ");

                    stbQuery.AppendLine("(Case ");
                    stbQuery.AppendLine("when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Incluido ");
                    stbQuery.AppendLine("Else TabIvaEquiv.Incluido ");
                    stbQuery.AppendLine("End) as IvaIncluido,  ");

                    stbQuery.AppendLine("(Case ");
                    stbQuery.AppendLine("when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.MotivoIseIva ");
                    stbQuery.AppendLine("Else TabIvaEquiv.MotivoIseIva  ");
                    stbQuery.AppendLine("End) as MotivoIseIva  ");

                    stbQuery.AppendLine("From Produtos ");
                    stbQuery.AppendLine("Inner Join v_ProdutosRefExistencia on v_ProdutosRefExistencia.Codigo = Produtos.Codigo ");
                    stbQuery.AppendLine("Inner Join v_ProdutosCtrlExistencia on v_ProdutosCtrlExistencia.Codigo = Produtos.Codigo ");


                    stbQuery.AppendLine("Inner Join TabIva on TabIva.Codigo = Produtos.IvaTabVenda ");
                    stbQuery.AppendLine("Left Outer Join ClientesTabIVA on ClientesTabIVA.Cliente=@Cliente and ClientesTabIVA.TabIva = Produtos.IvaTabVenda ");
                    stbQuery.AppendLine("Left Outer Join TabIva as TabIvaEquiv on TabIvaEquiv.Codigo = ClientesTabIVA.TabIvaEquivalente ");
                    // Only stock at the seller's location with a quantity above zero is loaded,
                    // ordered by product code; each row carries its own Ref0, Ref1 and
                    // RefDtValidade values, which are used for the SQLite lookup and the serial
                    // fields.
                    stbQuery.AppendLine("Where v_ProdutosRefExistencia.Localizacao = @Localizacao ");
                    stbQuery.AppendLine("and v_ProdutosRefExistencia.QuantExiste > 0  ");
                    stbQuery.AppendLine("Order by Codigo ");


                  


                    mySQLCommandProds.CommandText = stbQuery.ToString();

                    mySQLCommandProds.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Vendedor_Cliente;
                    mySQLCommandProds.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Vendedor_Loc;


                    // Running totals across all lines: IRS withheld, IRS base and the third
                    // discount total that MeteNoMovPro returns.
                    decimal TotalTaxasIRS = 0;
                    decimal TotalDescontosParaIRS = 0;
                    decimal TotaisDescontosDocs = 0;

                   
                    // nLoadedProds becomes true once a line is inserted; when it stays false, no
                    // document is issued and the seller's last-guide fields are cleared instead.
                    Boolean nLoadedProds = false;

                    SqlDataReader readerProds = mySQLCommandProds.ExecuteReader();
                    while (readerProds.Read())
                    {

                        decimal PrecoProduto = 0;
                        int ProdPrecos_Escalao = 0;

                        string ProdPrecos_Auxiliar = "";

                        string ProdCodigo = readerProds["Codigo"].ToString();
                        string ProdServico = "N";

                        if (ProdCodigo.Equals(Prod_DebVend1))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend2))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend3))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend4))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend5))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend6))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend7))
                        {
                            ProdServico = "S";
                        }
                        if (ProdCodigo.Equals(Prod_DebVend8))
                        {
                            ProdServico = "S";
                        }


                        // With GuiaSemVal 0, the client price is looked up and its price tier
                        // stored as the auxiliary value. Otherwise the price stays 0 and the
                        // auxiliary value is "D".
                        if (Vendedor_GuiaSemVal == 0)
                        {
                            PrecoProduto = GetPrecosProdutos(connVerbaCalculos, Vendedor_UtilAssoc, "C", Vendedor_Cliente, ProdCodigo, out ProdPrecos_Escalao);
                            ProdPrecos_Auxiliar = ProdPrecos_Escalao.ToString();

                        }
                        else
                        {
                            ProdPrecos_Auxiliar = "D";
                        }

                        ValoresDaLinha myVLinha = new ValoresDaLinha();

                        // The line starts with no percentage discounts, the VAT rate and included
                        // flag from the query, and the client as the third party.
                        myVLinha.DescontoPer1 = 0;
                        myVLinha.DescontoPer2 = 0;
                        myVLinha.DescontoPer3 = 0;
                        myVLinha.IvaTaxa = MainMod.drdecimal(readerProds["IvaTaxa"]);
                        myVLinha.IvaIncluido = MainMod.drint(readerProds["IvaIncluido"]);
                  
                        myVLinha.Terceiro = Vendedor_Cliente;

                        myVLinha.PrecoAplicado = PrecoProduto;

                        // The line quantity is the stock on hand minus what the SQLite
                        // ProdutosVendas table records as already sold for the same code, location
                        // and references. For example, stock 10 with 3 sold gives a line quantity
                        // of 7; the line is written whatever the result.
                        myVLinha.QuantNormal = MainMod.drdecimal(readerProds["QuantExiste"]);
                        if (connDBVendas != null)
                        {
						
					        StringBuilder stbQueryQuantVendida = new StringBuilder();
				            stbQueryQuantVendida.AppendLine("Select QuantVendida from ProdutosVendas ");
                            stbQueryQuantVendida.AppendLine("Where Codigo=@Codigo ");
                            stbQueryQuantVendida.AppendLine("and Localizacao=@Localizacao ");
                            stbQueryQuantVendida.AppendLine("and Ref0=@Ref0 ");
                            stbQueryQuantVendida.AppendLine("and Ref1=@Ref1 ");
                            stbQueryQuantVendida.AppendLine("and RefDtValidade=@RefDtValidade ");

                            myCSc.CommandText=stbQueryQuantVendida.ToString();
                            
                            myCSc.Parameters.Clear();
                            // Every key is passed as text from ToString(), so a match needs the
                            // SQLite columns, including RefDtValidade, to hold the same text form.
                            myCSc.Parameters.Add("@Codigo", DbType.String).Value= ProdCodigo;
                            myCSc.Parameters.Add("@Localizacao", DbType.String).Value = readerProds["Localizacao"].ToString();
                            myCSc.Parameters.Add("@Ref0", DbType.String).Value = readerProds["Ref0"].ToString();
                            myCSc.Parameters.Add("@Ref1", DbType.String).Value = readerProds["Ref1"].ToString();
                            myCSc.Parameters.Add("@RefDtValidade", DbType.String).Value = readerProds["RefDtValidade"].ToString();
                            decimal Quantidade_Vendida = MainMod.drdecimal(myCSc.ExecuteScalar());
                            if (Quantidade_Vendida != 0)
                            {
                                myVLinha.QuantNormal -= Quantidade_Vendida;
                            }
					    }
                        

                        myVLinha.IvaTabela = readerProds["IvaTab"].ToString();


                      

                        // CalculaValoresLinha returns a separate ValoresDaLinha with the derived
                        // price, discounts, VAT, net value and IRS figures; from here on only that
                        // result is used, not myVLinha.
                        ValoresDaLinha ValoresFinaisDaLinha = CalculaValoresLinha(connVerbaCalculos, myVLinha, ParamG_CasaDecimalPreco, ParamG_CasaDecimalTotais);

       
                        // A fresh GUID identifies this line so its ImpostosMovProduto rows can be
                        // found and numbered after the document number is known.
                        string ProdTmp_Id_Aux = System.Guid.NewGuid().ToString();

                        // The serial number comes from Ref0 or Ref1, or from the fixed
                        // SAFT_SerialNumberT, according to SAFT_SerialNumber; the ARC number comes
                        // only from Ref0 or Ref1. Matching ignores case, and any other setting
                        // leaves the value empty.
                        string ATSerieChar = "";
                        string ATSerieNum = "";
                        if (readerProds["SAFT_SerialNumber"].ToString().ToUpper().Equals("REF0"))
                        {
                            ATSerieChar=readerProds["Ref0"].ToString();
                        }
                        else if (readerProds["SAFT_SerialNumber"].ToString().ToUpper().Equals("REF1"))
                        {
                            ATSerieChar=readerProds["Ref1"].ToString();
                        }
                        else if (readerProds["SAFT_SerialNumber"].ToString().ToUpper().Equals("FIXO"))
                        {
                            ATSerieChar=readerProds["SAFT_SerialNumberT"].ToString();
                        }

                      
                                if (readerProds["SAFT_ArcNo"].ToString().ToUpper().Equals("REF0"))
                                {
                                    ATSerieNum = readerProds["Ref0"].ToString();
                                }
                                else if (readerProds["SAFT_ArcNo"].ToString().ToUpper().Equals("REF1"))
                                {
                                    ATSerieNum = readerProds["Ref1"].ToString();
                                }
                          
                        

                        decimal InRegTotalDesconto1 = 0;
                        decimal InRegTotalDesconto2 = 0;
                        decimal InRegTotalDesconto3 = 0;

                         // MeteNoMovPro inserts the line inside the transaction with an empty
                         // document number and returns its NumRegisto; the number and closed flag
                         // are set later in bulk. The three out values carry discount amounts that
                         // are added into the VAT slot and into the document discount total.
                         int numRegMovPro = MeteNoMovPro(mySQLCommandMovPro, ProdCodigo, readerProds["DescProduto"].ToString(), Vendedor_TipoGuia, "", ServerDateAno, ServerDate, ValoresFinaisDaLinha.Preco, ValoresFinaisDaLinha.QuantNormal, ValoresFinaisDaLinha.IvaTabela, ValoresFinaisDaLinha.IvaTaxa, ValoresFinaisDaLinha.IvaValor, ValoresFinaisDaLinha.DescontoPer1, ValoresFinaisDaLinha.DescontoPer2, ValoresFinaisDaLinha.DescontoPer3, 0, 0, ValoresFinaisDaLinha.ValDesconto1, ValoresFinaisDaLinha.ValDesconto2, ValoresFinaisDaLinha.ValDesconto3, ValoresFinaisDaLinha.TotalDesconto, 0, 0, ProdPrecos_Auxiliar.ToString(), ValoresFinaisDaLinha.PrecoAplicado, MainMod.drdecimal(readerProds["PrecoMedioCusto"]), MainMod.drdecimal(readerProds["UltPrecoCompra"]), MainMod.drdecimal(readerProds["UltPrecoCusto"]), 0, Vendedor_Cliente, "C", readerProds["UnidadeVenda"].ToString(), vendedor, "NA", "", "NA", "NA", "FC", "", "", "", "", "N", ProdServico, Vendedor_Loc, ParamG_CambioDef, 1, 0, Vendedor_UtilAssoc, DadosServidor, "", ValoresFinaisDaLinha.QuantNormal, ValoresFinaisDaLinha.ValorIliq, ValoresFinaisDaLinha.IrsTaxa, ValoresFinaisDaLinha.IrsIncide, ValoresFinaisDaLinha.IrsValor, 1, ProdTmp_Id_Aux, 0, "N", 0, 0, "", ServerTimeSeg, 0, "", readerProds["Ref0"].ToString(), readerProds["Ref1"].ToString(), readerProds["RefDtValidade"].ToString(), ReportAT, ATSerieChar, ATSerieNum, out InRegTotalDesconto1, out InRegTotalDesconto2, out InRegTotalDesconto3);


                        TotalTaxasIRS += ValoresFinaisDaLinha.IrsValor;
                        TotalDescontosParaIRS += ValoresFinaisDaLinha.IrsIncide;
                        TotaisDescontosDocs += InRegTotalDesconto3;

                        // Records this line's tokens for the bulk updates that run once the
                        // document number exists.
                        stbListaRegPros.AppendFormat("N:{0};",numRegMovPro.ToString());
                        stbListaIdentificaPros.AppendFormat("I:{0};", ProdTmp_Id_Aux.ToString());


                        //IVA

                        nLoadedProds = true;
                        
                        // Lines are grouped by VAT table with a linear search: the first matching
                        // entry accumulates the net value plus the first out discount as
                        // incidence, the total discount, and the VAT plus the second out discount.
                        // For example, two table N lines with net 10 and 5 and VAT 2.30 and 1.15
                        // give incidence 15 and VAT 3.45.
                        bool TabIvaEncontrada = false;

                        for (int x = 0; x < TotaisIvaAT.Count; x++)
                        {
                            if (TotaisIvaAT[x].Tabela.Equals(ValoresFinaisDaLinha.IvaTabela))
                            {
                                TabIvaEncontrada = true;
                                TotaisIvaAT[x].Incidencia+= ValoresFinaisDaLinha.ValorIliq;
                                TotaisIvaAT[x].Incidencia += InRegTotalDesconto1;
                                TotaisIvaAT[x].Desconto += ValoresFinaisDaLinha.TotalDesconto;
                                TotaisIvaAT[x].Valor+= ValoresFinaisDaLinha.IvaValor;
                                TotaisIvaAT[x].Valor += InRegTotalDesconto2;
                                break;
                            }
                        }

                        // The first line of a new table fixes that entry's rate, included flag and
                        // exemption reason; later lines on the same table only add amounts.
                        if (!TabIvaEncontrada)
                        {
                            TotaisIva myNovaTaxa = new TotaisIva();

                            myNovaTaxa.Tabela=ValoresFinaisDaLinha.IvaTabela;
                            myNovaTaxa.Taxa=ValoresFinaisDaLinha.IvaTaxa;
                            myNovaTaxa.Incluido = ValoresFinaisDaLinha.IvaIncluido;
                            myNovaTaxa.MotivoIse= readerProds["MotivoIseIva"].ToString();
                            myNovaTaxa.Incidencia = ValoresFinaisDaLinha.ValorIliq;
                            myNovaTaxa.Incidencia += InRegTotalDesconto1;
                            myNovaTaxa.Desconto = ValoresFinaisDaLinha.TotalDesconto;
                            myNovaTaxa.Valor = ValoresFinaisDaLinha.IvaValor;
                            myNovaTaxa.Valor += InRegTotalDesconto2;

                            TotaisIvaAT.Add(myNovaTaxa);
                        }


                    }

                    readerProds.Close();
                    readerProds.Dispose();



                    // MeteNoMovCli takes exactly six VAT groups. More than six sets an error,
                    // which blocks issuing and leads to the rollback. Fewer are padded with empty
                    // entries so indexes 0 to 5 exist; with two tables, four empty entries are
                    // added.
                    if (TotaisIvaAT.Count > 6)
                    {
                       ret = string.Format("exp_{0}", "Guia com mais do que seis taxas de Iva!");
                    }
                    else if (TotaisIvaAT.Count < 6)
                    {
                        int nUsedTaxas = TotaisIvaAT.Count;
                        for (int x = 0; x < (6 - nUsedTaxas); x++)
                        {
                            TotaisIvaAT.Add(new TotaisIva());
                        }
                    }

  


                    // Each slot's incidence, discount and VAT are rounded with the client's rules
                    // for those kinds of value, using the totals' decimal places.
                    for (int x = 0; x < TotaisIvaAT.Count; x++)
                    {
                        TotaisIvaAT[x].Incidencia = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Incidencia, TipoArredondamento.Valor_Iliquido, ParamG_CasaDecimalTotais, false);
                        TotaisIvaAT[x].Desconto = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Desconto, TipoArredondamento.Valor_Desconto, ParamG_CasaDecimalTotais, false);
                        TotaisIvaAT[x].Valor = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Valor, TipoArredondamento.Valor_IVA, ParamG_CasaDecimalTotais, false);
                    }

                    // When the client's FormulaIva is 1, slots are recomputed. A VAT-included slot
                    // with no discount is split back from its gross amount: incidence 81.30 and
                    // VAT 18.70 at 23% give 100 / 1.23 = 81.30 and VAT 100 - 81.30 = 18.70.
                    if (Cliente_Iva == 1)
                    {
                        for (int x = 0; x < TotaisIvaAT.Count; x++)
                        {
                            if (TotaisIvaAT[x].Desconto == 0 && TotaisIvaAT[x].Incluido == 1)
                            {
                                decimal TotalTax = TotaisIvaAT[x].Incidencia + TotaisIvaAT[x].Valor;
                                TotaisIvaAT[x].Incidencia = TotalTax / (1 + (TotaisIvaAT[x].Taxa / 100));
                                TotaisIvaAT[x].Incidencia = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Incidencia, TipoArredondamento.Valor_Iliquido, ParamG_CasaDecimalTotais, true);

                                TotaisIvaAT[x].Valor = TotalTax - TotaisIvaAT[x].Incidencia;
                                TotaisIvaAT[x].Valor = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Valor, TipoArredondamento.Valor_IVA, ParamG_CasaDecimalTotais, true);
                            }
                            else
                            {

                                // Any other slot recomputes VAT on the discounted base: incidence
                                // 100, discount 10 at 23% gives (100 - 10) × 0.23 = 20.70.
                                TotaisIvaAT[x].Valor = (TotaisIvaAT[x].Incidencia - TotaisIvaAT[x].Desconto) * (TotaisIvaAT[x].Taxa / 100);
                                TotaisIvaAT[x].Valor = Arredonda_Valores(connVerbaCalculos, "C", Vendedor_Cliente, TotaisIvaAT[x].Valor, TipoArredondamento.Valor_IVA, ParamG_CasaDecimalTotais, false);
                            }
                        }
                    }


                    decimal TotalEfetivo = 0;
                    decimal TotalIliq = 0;
                    decimal TotalIva = 0;
                    decimal TotalDesc = 0;

                    // The document totals are sums over all six slots; padded slots add nothing
                    // unless their defaults are non-zero.
                    for (int x = 0; x < TotaisIvaAT.Count; x++)
                    {
                        TotalIliq += TotaisIvaAT[x].Incidencia;
                        TotalDesc += TotaisIvaAT[x].Desconto;
                        TotalIva += TotaisIvaAT[x].Valor;
                    }

                    TotalIliq = Arredonda_Valores(connVerbaQuery, "C", Vendedor_Cliente, TotalIliq, TipoArredondamento.Total_Iliquido, ParamG_CasaDecimalTotais, false);
                    TotalDesc = Arredonda_Valores(connVerbaQuery, "C", Vendedor_Cliente, TotalDesc, TipoArredondamento.Total_Desconto, ParamG_CasaDecimalTotais, false);
                    TotalIva = Arredonda_Valores(connVerbaQuery, "C", Vendedor_Cliente, TotalIva, TipoArredondamento.Total_IVA, ParamG_CasaDecimalTotais, false);
                    // The effective total is net minus discount plus VAT minus IRS plus the
                    // document discounts; for example, 100 - 10 + 20.70 - 0 + 0 = 110.70, then
                    // rounded with the total-rounding rule.
                    TotalEfetivo = TotalIliq - TotalDesc + TotalIva - TotalTaxasIRS + TotaisDescontosDocs;
                    TotalEfetivo = Arredonda_Valores(connVerbaQuery, "C", Vendedor_Cliente, TotalEfetivo, TipoArredondamento.Total_Total, ParamG_CasaDecimalTotais, false);


                    // Every used slot with a 0% rate must have an exemption reason. Each missing
                    // reason adds a "ret_" message, or appends to an existing message, and a
                    // non-empty ret prevents the document from being issued.
                    for (int x = 0; x < TotaisIvaAT.Count; x++)
                    {
                        if (TotaisIvaAT[x].Tabela.Length>0)
                        {
                            if (TotaisIvaAT[x].Taxa==0)
                            {
                            if (TotaisIvaAT[x].MotivoIse.Trim().Length==0)
                            {
                                if (ret.Trim().Length==0)
                                {
                                    ret =string.Format("ret_{0}","Guia Nao Gerada motivos de isenção não definidos");
                                }
                                else
                                {
                                    ret=string.Format("{0}\r\n{1}",ret,"Guia Nao Gerada por motivos de isenção não preenchidos");
                                }
                            }
                            }
                        }
                    }



                if (nLoadedProds)
                {
                    // Only a line set with no error message is numbered and posted; otherwise the
                    // rollback discards every inserted line.
                    if (ret.Trim().Length==0)
                    { 
                    Doc_Tipo = Vendedor_TipoGuia;
                    // The next number for the guide type on the server date is taken on the query
                    // connection outside the transaction.
                    Doc_Numero = ProximoNumTabTipoMov(connVerbaQuery, null, Doc_Tipo, ServerDate);


                    string GenText = "";
                    string GenChar = "";
                    int GenOrdem = 0;
                    
                      // GeraHash returns the text, order and character values that MeteNoMovCli
                      // stores with the header; it receives the effective total and the IRS total,
                      // so it must run after the totals are final.
                      GeraHash(connVerbaTrans, myTrans, MainMod.assembly, Doc_Tipo, Doc_Numero, ServerDate, DadosServidor, TotalEfetivo, "C", "", "", out GenText, out GenOrdem, out GenChar, AnoInicioAT, TotalTaxasIRS);
                   


                        Doc_Ano = ServerDateAno;
                        string Doc_Data = ServerDate;

                        SqlCommand mySQLCommand = new SqlCommand();
                        mySQLCommand.Connection = connVerbaTrans;
                        mySQLCommand.Transaction = myTrans;
                        mySQLCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Doc_Tipo;
                        mySQLCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Doc_Numero;
                        mySQLCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Doc_Ano;
                        mySQLCommand.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = stbListaRegPros.ToString();
                        mySQLCommand.Parameters.Add("@ListaIdentifica", SqlDbType.VarChar, 8000).Value = stbListaIdentificaPros.ToString();


                        stbQuery = new StringBuilder();
                        // Closes and numbers exactly the lines inserted above: with "N:41;N:42;"
                        // in the list, only rows 41 and 42 match CHARINDEX.
                        stbQuery.AppendLine("Update MovProduto Set Fechado='S', Numero=@Numero, Tipo=@Tipo Where Charindex('N:' +  Convert(varchar (15), NumRegisto) + ';', @ListaNumReg) > 0");

                        mySQLCommand.CommandText = stbQuery.ToString();
                        mySQLCommand.ExecuteNonQuery();

                        // Copies type, number, year, system date and user from the now-numbered
                        // MovProduto rows into their MovProdutoOutrosDados rows, linked by
                        // Identifica; this must follow the numbering update, or the Where clause
                        // matches nothing.
                        stbQuery = new StringBuilder();
                        stbQuery.AppendLine("Update MovProdutoOutrosDados Set ");
                        stbQuery.AppendLine("Tipo=MovProduto.Tipo");
                        stbQuery.AppendLine(", Numero = MovProduto.Numero");
                        stbQuery.AppendLine(", Ano = MovProduto.Ano");
                        stbQuery.AppendLine(", DataSys = MovProduto.DataSys");
                        stbQuery.AppendLine(", Utilizador = MovProduto.Utilizador");
                        stbQuery.AppendLine("From MovProdutoOutrosDados");
                        stbQuery.AppendLine("Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
                        stbQuery.AppendLine(" Where MovProduto.Tipo =@Tipo ");
                        stbQuery.AppendLine(" and movProduto.Numero=@Numero ");
                        stbQuery.AppendLine(" and MovProduto.Ano=@Ano ");

                        mySQLCommand.CommandText = stbQuery.ToString();
                        mySQLCommand.ExecuteNonQuery();

                        stbQuery = new StringBuilder();
                        // Tax rows of this type that still have an empty number, and whose
                        // Identifica is in the GUID list, receive the document number.
                        stbQuery.AppendLine("Update ImpostosMovProduto Set Numero=@Numero Where Numero='' and Tipo=@Tipo and CharIndex('I:' + Identifica + ';', @ListaIdentifica) > 0");

                        mySQLCommand.CommandText = stbQuery.ToString();
                        mySQLCommand.ExecuteNonQuery();




                        // Writes the client movement header with the totals, the six VAT slots
                        // passed by index, the hash outputs and the client data; it runs in the
                        // same transaction as the lines.
                        MeteNoMovCli(connVerbaTrans, myTrans, Vendedor_Cliente, Cliente_Descricao, Cliente_Morada, Cliente_Local, Cliente_CodPost, Cliente_Deferencia, Cliente_Contribuinte, ServerDate, Doc_Tipo, Doc_Numero, ServerDateAno, vendedor, 0, Doc_Data, 0, 0, TotalIliq, TotalIva, TotalEfetivo, 0, TotalEfetivo, "NA", "FC", Cliente_PagaComo, TotaisIvaAT[0].Incidencia, TotaisIvaAT[1].Incidencia, TotaisIvaAT[2].Incidencia, TotaisIvaAT[3].Incidencia, TotaisIvaAT[4].Incidencia, TotaisIvaAT[5].Incidencia, TotaisIvaAT[0].Desconto, TotaisIvaAT[1].Desconto, TotaisIvaAT[2].Desconto, TotaisIvaAT[3].Desconto, TotaisIvaAT[4].Desconto, TotaisIvaAT[5].Desconto, TotaisIvaAT[0].Valor, TotaisIvaAT[1].Valor, TotaisIvaAT[2].Valor, TotaisIvaAT[3].Valor, TotaisIvaAT[4].Valor, TotaisIvaAT[5].Valor, TotaisIvaAT[0].Taxa, TotaisIvaAT[1].Taxa, TotaisIvaAT[2].Taxa, TotaisIvaAT[3].Taxa, TotaisIvaAT[4].Taxa, TotaisIvaAT[5].Taxa, TotaisIvaAT[0].Tabela, TotaisIvaAT[1].Tabela, TotaisIvaAT[2].Tabela, TotaisIvaAT[3].Tabela, TotaisIvaAT[4].Tabela, TotaisIvaAT[5].Tabela, "", "", ParamG_CambioDef, 1, Vendedor_UtilAssoc, DadosServidor, TotalDesc, "", "", 0, "", "", "", TotalDescontosParaIRS, TotalTaxasIRS, Utilizador_Caixa, 0, 0, 0, 0, 0, 0, "000", "", Cliente_Pais, 0, 0, 0, GenChar, GenOrdem, GenText, LicVersao, "", 0, TotaisIvaAT[0].MotivoIse, TotaisIvaAT[1].MotivoIse, TotaisIvaAT[2].MotivoIse, TotaisIvaAT[3].MotivoIse, TotaisIvaAT[4].MotivoIse, TotaisIvaAT[5].MotivoIse, Cliente_IRS, Cliente_TipoRetencao, Cliente_MotivoRetencao, ErpVersao, ParamG_IvaReg, "NA", true, true, Transp_TipoMovModo, AnoInicioAT, ParamG_Contribuinte);



                        ElsifWsClientLib.cDadosTransp_Ret TranspRetObj = new ElsifWsClientLib.cDadosTransp_Ret();

                        SqlCommand mySQLCommandGuiaAT = new SqlCommand();
                        mySQLCommandGuiaAT.Connection = connVerbaTrans;
                        mySQLCommandGuiaAT.Transaction = myTrans;


                        mySQLCommandGuiaAT.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Doc_Tipo;
                        mySQLCommandGuiaAT.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Doc_Numero;
                        mySQLCommandGuiaAT.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Doc_Ano;

                        // Only reporting mode 2 reads the guide back and calls the web service;
                        // with other modes the submission section is skipped, but the seller's
                        // last-guide fields are still updated below.
                        if (ParamG_ModoReporte == 2)
                        {
                            ElsifWsClientLib.CAT_Sr TranspAPI = new ElsifWsClientLib.CAT_Sr();

                            // When the company tax number or the web password equals these fixed
                            // values, the test flag is set. The flag selects the test certificate
                            // and is passed to the registration call; the password case also
                            // replaces the tax number sent.
                            if (ParamG_Contribuinte.Equals("500000000"))
                            {
                                Transp_EnvioErpDesactivado_testAux = true;
                            }

                            if (ParamG_WebPassword.Equals("TEST_WEB_PASSWORD_PLACEHOLDER"))
                            {
                                Transp_EnvioErpDesactivado_testAux = true;
                                ParamG_Contribuinte = "200000000";
                            }


                            TranspAPI.SetRequestTimeOut(ParamG_Timeout);

                            string myGUID = "";

                            // The license GUID is fetched on a best-effort basis: any failure
                            // leaves it empty, and it is still passed to the certificate updates.
                            try
                            {
                                CVerbaLic myLicFunctions = new CVerbaLic();
                                string LicReportText = "";
                                if (myLicFunctions.LicInfo(server, uid, pwd, db, ref LicReportText))
                                {
                                    myGUID = myLicFunctions.getGuid();
                                }
                            }
                            catch
                            {

                            }

                            // The store is passed by reference and switched from TrustedPeople to
                            // My between the two updates, so their order matters. A failed update
                            // keeps the default key or the empty certificate.
                            CertStore x509Store = CertStore.certTrustedPeople;


                            CAt utilsAt = new CAt();


                          
                                try
                                {
                                    Transp_APIErpChaveCifraPublica = utilsAt.Update_Certificado(ref x509Store, "ChaveCifraPublicaAT", "", "Verba", db, server, uid, pwd, true, myGUID);
                                }
                                catch
                                {

                                }


                                x509Store = CertStore.certMy;

                                try
                                {
                                    Transp_APIErpWebCertificado = utilsAt.Update_Certificado(ref x509Store, "ElsifWS_AT", MainMod.td.Decrypt(MainMod.at_cert_p), "Verba", db, server, uid, pwd, true, myGUID);
                                }
                                catch
                                {

                                }

                                // In test mode the client certificate is replaced by the test one;
                                // this call is outside a local try, so a failure reaches the outer
                                // catch and the transaction is rolled back.
                                if (Transp_EnvioErpDesactivado_testAux)
                                {
                                    Transp_APIErpWebCertificado = utilsAt.Update_Certificado(ref x509Store, "TesteWebservice", "TESTEwebservice", "Verba", db, server, uid, pwd, true, myGUID);
                                }

                            StringBuilder stbQueryGuiaAT = new StringBuilder();
                               
                            // Reads the just-written guide back through the transaction connection
                            // so the uncommitted rows are visible. The inner joins need a
                            // DadosTransporte row for the document; without one no row is returned
                            // and the load/unload check below rolls back.
                            stbQueryGuiaAT.AppendLine("Select isnull(MovCliente.NumDocAT,'') as NumDocAT, MovCliente.NumRegisto as NumRegMov, MovCliente.Contribuinte, MovCliente.Descricao, MovCliente.DataSys, MovCliente.Matricula, MovCliente.Data, MovCliente.ATDocCodeID, MovCliente.VersaoApp, ");
                            stbQueryGuiaAT.AppendLine("MovCliente.Morada as Terc_Morada, MovCliente.Local as Terc_Local, MovCliente.CodPostal as Terc_CodPost, ");
                            stbQueryGuiaAT.AppendLine("MovCliente.Pais as Terc_Pais, ");
                            stbQueryGuiaAT.AppendLine("DadosTransporte.Data_Inicio, DadosTransporte.Hora_Inicio, ");
                            stbQueryGuiaAT.AppendLine("DadosTransporte.Data_Fim, DadosTransporte.Hora_Fim, ");
                            stbQueryGuiaAT.AppendLine("IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada, IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade, ");
                            stbQueryGuiaAT.AppendLine("IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal, IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais, ");
                            stbQueryGuiaAT.AppendLine("IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada, IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade, ");
                            stbQueryGuiaAT.AppendLine("IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal, IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais, ");
                            stbQueryGuiaAT.AppendLine("MovProduto.Descricao as Pro_Desc, MovProduto.QuantNormal as Pro_Quant, MovProduto.Unidade as Pro_Uni, MovProduto.Preco as Pro_Preco, MovProduto.GuiaRef as Pro_GuiaRef,  ");
                            stbQueryGuiaAT.AppendLine("IsNull(MovCliente.ATCUD,'') as ATCUD ");
                            stbQueryGuiaAT.AppendLine("from MovCliente With (NoLock) ");
                            stbQueryGuiaAT.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
                            stbQueryGuiaAT.AppendLine("Inner Join DadosTransporte on DadosTransporte.Tipo = MovCliente.Tipo and DadosTransporte.Numero = MovCliente.Numero and DadosTransporte.Ano = MovCliente.Ano ");
stbQueryGuiaAT.AppendLine("Inner Join MovProduto on MovProduto.Tipo = MovCliente.Tipo and MovProduto.Numero = MovCliente.Numero and MovProduto.Ano = MovCliente.Ano ");
                            stbQueryGuiaAT.AppendLine("and MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano= @Ano  ");
                            stbQueryGuiaAT.AppendLine("Order By MovProduto.NumRegisto ");

                            mySQLCommandGuiaAT.CommandText = stbQueryGuiaAT.ToString();

                            string Carga_Morada = "";
                            string Carga_Local = "";
                            string Carga_CodPostal = "";
                            string Carga_Pais = "";
                            string Descarga_Morada = "";
                            string Descarga_Local = "";
                            string Descarga_CodPostal = "";
                            string Descarga_Pais = "";
                            string Transporte_Data_Inicio = "";
                            string Transporte_Data_Final = "";
                            string GuiaMatricula = "";
                            string NumDocEnvioAT = "";
                            string NumDocEnvioAT2 = "";

                           

                            SqlDataReader ReaderGuiaLin = mySQLCommandGuiaAT.ExecuteReader();
                            // Header fields repeat on every line row, so the last row's values are
                            // kept. Each row adds one line to the API request, and times become
                            // ISO text, so a start time of "08:30" becomes "<date>T08:30:00".
                            while (ReaderGuiaLin.Read())
                            {
                                Carga_Morada = ReaderGuiaLin["Carga_Morada"].ToString();
                                Carga_Local = ReaderGuiaLin["Carga_Localidade"].ToString();
                                Carga_CodPostal = ReaderGuiaLin["Carga_CodPostal"].ToString();
                                Carga_Pais = ReaderGuiaLin["Carga_Pais"].ToString();
                                Descarga_Morada = ReaderGuiaLin["Descarga_Morada"].ToString();
                                Descarga_Local = ReaderGuiaLin["Descarga_Localidade"].ToString();
                                Descarga_CodPostal = ReaderGuiaLin["Descarga_CodPostal"].ToString();
                                Descarga_Pais = ReaderGuiaLin["Descarga_Pais"].ToString();
                                GuiaMatricula = ReaderGuiaLin["Matricula"].ToString();
                                NumDocEnvioAT = ReaderGuiaLin["NumDocAT"].ToString();
                                NumDocEnvioAT2 = ReaderGuiaLin["ATCUD"].ToString();




                                Transporte_Data_Inicio = ReaderGuiaLin["Data_Inicio"].ToString() + "T" + ReaderGuiaLin["Hora_Inicio"].ToString() + ":00";
                                // An end date and time are sent only when both are non-blank;
                                // otherwise Transporte_Data_Final stays empty.
                                if (ReaderGuiaLin["Data_Fim"].ToString().Trim() != "" && ReaderGuiaLin["Hora_Fim"].ToString().Trim() != "")
                                {
                                    Transporte_Data_Final = ReaderGuiaLin["Data_Fim"].ToString() + "T" + ReaderGuiaLin["Hora_Fim"].ToString() + ":00";
                                }

                                TranspAPI.DocTransp_AppendLine(ReaderGuiaLin["Pro_Desc"].ToString(), (double)MainMod.drdecimal(ReaderGuiaLin["Pro_Quant"]), ReaderGuiaLin["Pro_Uni"].ToString(), (double)MainMod.drdecimal(ReaderGuiaLin["Pro_Preco"]), ReaderGuiaLin["Pro_GuiaRef"].ToString());
                            }

                            ReaderGuiaLin.Close();
                            ReaderGuiaLin.Dispose();

                            // Every load and unload address part is required; when any is blank,
                            // the whole guide, lines and header, is rolled back and an "exp_"
                            // message returned.
                            if (Carga_Morada.Trim().Length == 0 || Carga_Local.Trim().Length == 0 || Carga_CodPostal.Trim().Length == 0 || Carga_Pais.Trim().Length == 0 || Descarga_Morada.Trim().Length == 0 || Descarga_Local.Trim().Length == 0 || Descarga_CodPostal.Trim().Length == 0 || Descarga_Pais.Trim().Length == 0)
                            {    
                                myTrans.Rollback();
                                connVerbaTrans.Close();
                                connVerbaTrans.Dispose();

                                ret = string.Format("exp_{0}", "Guia não gerada por dados de carga/descarga incompletos (Morada/Localidade/Cód. Postal/País)");

                                return ret;
                            }

                            // The company, load, unload and client postal codes are all normalized
                            // with the same routine before they are sent.
                            ParamG_CodPost = MainMod.ValidaCodPost43(ParamG_CodPost);
                            Carga_CodPostal = MainMod.ValidaCodPost43(Carga_CodPostal);
                            Descarga_CodPostal = MainMod.ValidaCodPost43(Descarga_CodPostal);
                            Cliente_CodPost = MainMod.ValidaCodPost43(Cliente_CodPost);


                            // With real-time sending disabled, no call is made and the result is
                            // marked -1500; a thrown exception is stored as -1550 with its message
                            // as both text and document code.
                            if (ParamG_DesactivaEnvioTempoReal == 0)
                            {
                                try
                                {
                                    TranspRetObj = TranspAPI.RegistaDocTransp2023(Transp_EnvioErpDesactivado_testAux, Transp_APIErpWebCertificado, Transp_APIErpChaveCifraPublica, ParamG_WebSubUtilizador, ParamG_WebPassword, ParamG_Contribuinte, ParamG_Nome, ParamG_Morada, ParamG_Localidade, ParamG_CodPost, ParamG_Pais, NumDocEnvioAT, ServerDate, null, "N", Transp_TipoMovModo, "C", Cliente_Contribuinte, Cliente_Descricao, Cliente_Morada, Cliente_Local, Cliente_CodPost, Cliente_Pais, Carga_Morada, Carga_Local, Carga_CodPostal, Carga_Pais, Descarga_Morada, Descarga_Local, Descarga_CodPostal, Descarga_Pais, Transporte_Data_Inicio, Transporte_Data_Final, "", NumDocEnvioAT2);
                                }
                                catch (Exception err)
                                {
                                    TranspRetObj.ReturnCode = -1550;
                                    TranspRetObj.ReturnMessage = err.Message;
                                    TranspRetObj.AtDocCodeID = err.Message;
                                }
                            }
                            else
                            {
                                TranspRetObj.ReturnCode = -1500;
                            }

                            int AT_Enviou = 0;

                              // Return codes 0 and -100 are recorded as sent (1); any other code,
                              // including the two local ones, is recorded as -1.
                              if (TranspRetObj.ReturnCode == -100)
                                {
                                    AT_Enviou = 1;
                                }
                                else if (TranspRetObj.ReturnCode == 0)
                                {
                                    AT_Enviou = 1;
                                }
                                else
                                {
                                    AT_Enviou = -1;
                                }

                                stbQueryGuiaAT=new StringBuilder();
                                stbQueryGuiaAT.AppendLine("Update MovCliente Set AT_Enviou=@Envio, ");
                                stbQueryGuiaAT.AppendLine("AT_RetError=@AtRetCode, ");
                                stbQueryGuiaAT.AppendLine("AT_RetMsg=@AtRetDesc, ");
                                stbQueryGuiaAT.AppendLine("ATDocCodeID=@AtDocCodeID ");
                                stbQueryGuiaAT.AppendLine("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
                                 // The read-back parameters are cleared and rebuilt so the update
                                 // binds the send result together with the same document key.
                                 mySQLCommandGuiaAT.Parameters.Clear();
                                 mySQLCommandGuiaAT.Parameters.Add("@Envio", System.Data.SqlDbType.Int).Value = AT_Enviou;
                                 mySQLCommandGuiaAT.Parameters.Add("@AtRetCode", System.Data.SqlDbType.Int).Value = TranspRetObj.ReturnCode;
                                 mySQLCommandGuiaAT.Parameters.Add("@AtRetDesc", System.Data.SqlDbType.Text).Value = TranspRetObj.ReturnMessage;
                                 mySQLCommandGuiaAT.Parameters.Add("@ATDocCodeID", System.Data.SqlDbType.Text).Value = TranspRetObj.AtDocCodeID;
                                 mySQLCommandGuiaAT.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar,3).Value = Doc_Tipo;
                                 mySQLCommandGuiaAT.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Doc_Numero;
                                 mySQLCommandGuiaAT.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Doc_Ano;
                         mySQLCommandGuiaAT.CommandText = stbQueryGuiaAT.ToString();
                      mySQLCommandGuiaAT.ExecuteNonQuery();

                        }

                        mySQLCommandGuiaAT.Parameters.Clear();

                        mySQLCommandGuiaAT.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Doc_Tipo;
                        mySQLCommandGuiaAT.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Doc_Numero;
                        mySQLCommandGuiaAT.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Doc_Ano;
                        mySQLCommandGuiaAT.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                        // The seller's last-guide record stores the service's document code only
                        // when the return code is 0; any other code, including -100, stores
                        // "Documento não comunicado" followed by the return message.
                        if (TranspRetObj.ReturnCode == 0)
                        {
                            mySQLCommandGuiaAT.Parameters.Add("@ATDocCodeID", SqlDbType.Text).Value = TranspRetObj.AtDocCodeID;
                        }
                        else
                        {
                            mySQLCommandGuiaAT.Parameters.Add("@ATDocCodeID", SqlDbType.Text).Value = String.Format("Documento não comunicado:\r\n{0}",TranspRetObj.ReturnMessage);
                        }

                        StringBuilder stbQueryGT3 = new StringBuilder();
                        stbQueryGT3.AppendLine("Update ConfiguraExportVendedores Set ");
                        stbQueryGT3.AppendLine("LastGuiaTipo = @Tipo, ");
                        stbQueryGT3.AppendLine("LastGuiaNum = @Numero, ");
                        stbQueryGT3.AppendLine("LastGuiaAno = @Ano, ");
                        stbQueryGT3.AppendLine("LastGuiaATDocCodeID=@ATDocCodeID ");
                        stbQueryGT3.AppendLine("Where Vendedor=@Vendedor ");
      
                        mySQLCommandGuiaAT.CommandText=stbQueryGT3.ToString();
                        mySQLCommandGuiaAT.ExecuteNonQuery();


                     


                        // GeraHashElsif_ runs inside the transaction after every other write, so
                        // its work is committed or rolled back together with the guide.
                        GeraHashElsif_(connVerbaTrans, myTrans, MainMod.assembly, "FC", Doc_Tipo, Doc_Numero, Doc_Ano, true, LicVersao, 0, false);


                        // Clearing the flag after the commit stops the finally block from trying
                        // to roll back a completed transaction.
                        myTrans.Commit();
                        WasTransactionInitialized = false;
                    }
                    else
                    {
                        // An error message from the product stage discards every inserted line;
                        // ret already holds the message to return.
                        myTrans.Rollback();
                        WasTransactionInitialized = false;
                    }

                }
                else
                {
                    // With no stock to move, the seller's last-guide fields are cleared inside the
                    // open transaction, which is then committed, so no stale guide remains linked
                    // to the seller.
                    SqlCommand mySQLCom = new SqlCommand();

                    StringBuilder stbQueryGT4 = new StringBuilder();
                    stbQueryGT4.AppendLine("Update ConfiguraExportVendedores Set ");
                    stbQueryGT4.AppendLine("LastGuiaTipo = '', ");
                    stbQueryGT4.AppendLine("LastGuiaNum = '', ");
                    stbQueryGT4.AppendLine("LastGuiaAno = '', ");
                    stbQueryGT4.AppendLine("LastGuiaATDocCodeID='' ");
                    stbQueryGT4.AppendLine("Where Vendedor = @Vendedor ");

                    mySQLCom.CommandText = stbQueryGT4.ToString();

                    mySQLCom.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
                    mySQLCom.Connection = connVerbaTrans;
                    mySQLCom.Transaction = myTrans;
                    mySQLCom.ExecuteNonQuery();


                    myTrans.Commit();
                    WasTransactionInitialized = false;

                }
            }
            catch (Exception err)
            {
                // Any exception becomes an "exp_" message; when the transaction is still pending,
                // the finally block rolls it back.
                ret = String.Format("exp_{0}",err.Message);
            }
            finally
            {
                // Cleanup closes each connection that is still open and rolls back a pending
                // transaction before closing the transaction connection. Errors here are swallowed
                // so that ret is always returned.
                try
                {
                    myCSc.Dispose();
                    if (connVerbaQuery.State == ConnectionState.Open)
                    {
                    connVerbaQuery.Close();
                    }
                    if (connVerbaCalculos.State == ConnectionState.Open)
                    {
                    connVerbaCalculos.Close();
                    }
                     if (connVerbaTrans.State == ConnectionState.Open)
                    {

                     if (myTrans != null)
                        {
                            if (WasTransactionInitialized)
                            {
                                myTrans.Rollback();
                            }
                        }
                        connVerbaTrans.Close();
                    }
                }
                catch
                {

                }
            }


            return ret;
        }
    }
}
