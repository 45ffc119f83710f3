/*
 * Builds a transport guide that moves all remaining positive stock of a salesperson's warehouse to
 * a configured client, and can report it to the tax authority. Configuration, series, general
 * parameters and the client are read first on conn, and a missing prerequisite returns a message
 * before any transaction exists. Inside a transaction on conn2, each stock row is priced, inserted
 * without a number and added to per-VAT-table totals. After the loop the number is reserved and
 * the hash computed. The lines are then closed through the collected record and GUID lists, and
 * the header is written, optionally reported and committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
using ElsifWsClientLib;

namespace AndroidImportService {

    public partial class FenraTroGest {


        /// <summary>
        /// This builds one transport guide from all remaining positive stock in the salesperson's
        /// warehouse, writes it in a single transaction and can report it to the tax authority. It
        /// returns an empty string on success, and on some early exits. Otherwise it returns a
        /// message prefixed "exp_" or "ret_".
        /// </summary>
        private string AWVendedor_GeraGTR_0(string server, string db, string uid, string pwd, string utilizador, SQLiteConnection connDBVendas, bool WMobilVet, string WMobilVet_vend, string licsrv, string licuid, string licpwd, bool excSrvPortes) {
            // res doubles as the pending-error flag. Further down, a non-empty trimmed res skips
            // the header and rolls back, so any message stored in it before the commit decides the
            // outcome.
            string res = "";

            // Three connections are used: conn for configuration reads and the stock reader, conn1
            // for lookups made while that reader is still open, and conn2 for the transaction.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));
            SqlConnection conn1 = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));
            // The three connections are separate sessions on the same database, so reads on conn
            // and conn1 run outside the transaction on conn2. For that reason the report data is
            // read back through cmd2 on conn2 and not through conn.
            SqlConnection conn2 = new SqlConnection(MainMod.ConnStrManual(server, db, uid, pwd));

            // The local sales database is optional. Without it, server stock is used as it is.
            SQLiteCommand sqliteCmdVendas = new SQLiteCommand();
            if (connDBVendas != null) {
                sqliteCmdVendas.Connection = connDBVendas;
                sqliteCmdVendas.CommandTimeout = MainMod.cmdTimeout;
            }

            // myTran2 and myTranStart are declared outside the try so the finally block can tell
            // whether a transaction is still open and needs a rollback.
            SqlTransaction myTran2 = null;
            bool myTranStart = false;
            try {
                // The locals below hold configuration, client and company data gathered before the
                // transaction. Each keeps its empty or zero default when its source row is
                // missing, and the checks further down rely on those defaults, for example an
                // empty client code ending the run.
                string WVendedor = "";
                string WArmaz = "";
                int WAWVendGTranspSemValores = 0;
                string WUtilizador = "";
                string WAWVendGTransp_Cliente = "";
                string WAWVendGTransp_Tipo = "";
                int WClienteIRS = 0;
                string WTipoRetencao = "";
                string WMotivoRetencao = "";
                int WFormulaIva = 0;
                string WNome = "";
                string WMorada = "";
                string WLocalidade = "";
                string WCodPostal = "";
                string WDeferencia = "";
                string WPagaComo = "";
                string WContribuinte = "";
                string WPais = "";

                // These are the decimal places for prices and for values, read from ParamGeral and
                // passed to CalculaValoresLinha for each line. They stay 0 when no ParamGeral row
                // is found.
                int WCasaDec = 0;
                int WCasaDecPreco = 0;
                string WCambioDef = "";

                // These are two configured product codes. A line whose code equals either one gets
                // ProdDiversos 'S', and any other line gets 'N'.
                string WProdDiversos = "";
                string WProdDiversos2 = "";

                // This is filled from the ParamGeral query, which selects an empty literal under
                // this column name, and it is passed to MeteNoMovCli.
                string WIvaIseRegiao = "";

                bool WImpostos = false;

                // This is filled from UtilConfGeral.Caixa for the user and passed to MeteNoMovCli.
                string WAWEuro = "";

                // WModoTeste, WCompewrl and WAwatch are handed to RegistaDocTransp2023. The
                // reporting block sets the test flag and replaces the other two with certificate
                // results when those calls succeed, so the initial values are what remain when
                // they fail.
                bool WModoTeste = false;
                string WCompewrl = "";
                string WAwatch = "2F00002300FC35A0147DDE9848000100002300";
                // Only a value of 2 makes the method report the guide. Any other value, including
                // 0 when ParamGeral has no row, commits without reporting.
                int modoReporte = 0;
                string ContribuinteEmpresa = "";
                string NomeEmp = "";
                string MoradaEmp = "";
                string LocalidadeEmp = "";
                string CodPostEmp = "";
                string PaisEmp = "";
                string subUtilizador = "";
                string password = "";
                // A value of 0 means the report is sent in real time. Any other value records code
                // -1500 without calling the service.
                int transp_desativaTR = 0;
                // This is the timeout for the web-service request, separate from
                // MainMod.cmdTimeout, which the SQL commands use.
                int cmdTimeOut = 0;

                // All three connections are opened up front. If one fails, the exception reaches
                // the catch as an exp_ message and the finally block closes whichever ones did
                // open.
                conn.Open();
                conn1.Open();
                conn2.Open();

                // One server timestamp text supplies the date, year and time below and DataSys on
                // lines and header, so every row of the guide carries the same moment.
                string WServerData = GetServerData(conn, true);
                // These positions assume the server date text starts with "yyyy-MM-dd" and has the
                // time at offset 11. For "2024-03-05 14:30:00", WData is "2024-03-05", WAno is
                // "2024" and WHora is "14:30:00".
                string WData = WServerData.Substring(0, 10);
                string WAno = WServerData.Substring(0, 4);
                string WHora = WServerData.Substring(11, 8);

                // The series code is read only when the year reaches the start year. Here it
                // serves only to decide whether the guide can be issued.
                string WSerieAtDefinida = "";
                string WQRCode_AnoIniValidaSeries = "";
                StringBuilder sql = new StringBuilder();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandTimeout = MainMod.cmdTimeout;
                // Only a user row marked 'U' with both warehouse columns filled counts. With no
                // match the fields keep their empty defaults, unless the MobilVet lookup below
                // supplies them, and a check further down ends the run with an exp_ message.
                cmd.CommandText = string.Format("Select VendedorUtil,Armazem, AWvendedor_GTranspSemValores, " +
                    "AWvendedor_GTranspCliente, AWvendedor_GTranspTipo " +
                " from UtilConfGeral  with(nolock) Where Utilizador=@utilizador and VendDef='U' and len(ArmazemVendedor)>0 and len(Armazem)>0 ");
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader mServerdr = cmd.ExecuteReader();
                // Only the first matching row is read. Any further rows for the same user are
                // ignored.
                if (mServerdr.Read()) {
                    WVendedor = mServerdr["VendedorUtil"].ToString();
                    WArmaz = mServerdr["Armazem"].ToString();
                    WAWVendGTranspSemValores = MainMod.drint(mServerdr["AWvendedor_GTranspSemValores"]);
                    WUtilizador = utilizador;
                    WAWVendGTransp_Cliente = mServerdr["AWvendedor_GTranspCliente"].ToString();
                    WAWVendGTransp_Tipo = mServerdr["AWvendedor_GTranspTipo"].ToString();
                }
                // The reader must be closed before cmd runs again on the same connection, because
                // a SqlConnection allows only one open reader unless multiple active result sets
                // are enabled.
                mServerdr.Close();
                mServerdr.Dispose();

                // For the MobilVet variant, the PDA configuration of the given salesperson
                // replaces the warehouse, client, type and "without values" flag read just above.
                if (WMobilVet) {
                    // If no PDA_Config row matches the user and the given salesperson, the values
                    // read from UtilConfGeral stay in effect.
                    cmd.CommandText = string.Format("Select Vendedor, Armazem, Vet_GTranspTipo, " +
                        "Vet_GTranspCliente, Vet_GTranspSemValores from PDA_Config  with(nolock) Where Utilizador=@utilizador and vendedor=@vendedor ");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                    cmd.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = WMobilVet_vend;
                    mServerdr = cmd.ExecuteReader();
                    if (mServerdr.Read()) {
                        WVendedor = mServerdr["Vendedor"].ToString();
                        WArmaz = mServerdr["Armazem"].ToString();

                        WAWVendGTranspSemValores = MainMod.drint(mServerdr["Vet_GTranspSemValores"]);
                        WUtilizador = utilizador;
                        WAWVendGTransp_Cliente = mServerdr["Vet_GTranspCliente"].ToString();
                        WAWVendGTransp_Tipo = mServerdr["Vet_GTranspTipo"].ToString();
                    }
                    mServerdr.Close();
                    mServerdr.Dispose();
                }

                // The start year read here also goes to GeraHash and MeteNoMovCli, so it affects
                // the hash and the header as well as the series check below.
                WQRCode_AnoIniValidaSeries = MainMod.GetFieldValue(conn, @"Select QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados with(nolock) ").ToString();

                // The movement-type code is embedded with single quotes doubled, which keeps the
                // SQL literal intact when the code contains a quote. The classification read here
                // is passed to MeteNoMovCli.
                string WTipMovIVencimento = MainMod.GetFieldValue(conn, string.Format(
                    "Select TipoMovClassifica from TabTipoMov  with(nolock) Where Codigo='{0}'", WAWVendGTransp_Tipo.Replace("'", "''"))).ToString();

                string cae_Emp = "";
                // The CAE finally chosen, either this one or the type's own, is passed to
                // MeteNoMovCli.
                cae_Emp = MainMod.GetFieldValue(conn, "Select Codigo from TabCAE  with(nolock) Where CaePrinc=1").ToString();
                // A CAE set on the movement type takes precedence over the company's main CAE.
                string iva_Cae = MainMod.GetFieldValue(conn, string.Format("Select CAE from TabTipoMov  with(nolock) Where Codigo='{0}'", WAWVendGTransp_Tipo.Replace("'", "''"))).ToString();
                if (iva_Cae.Trim().Length > 0) {
                    cae_Emp = iva_Cae;
                }

                // Series validation applies only from the configured start year onward. Both
                // values are strings, so the comparison is ordinal and relies on four-digit years.
                if (string.Compare(WAno, WQRCode_AnoIniValidaSeries) >= 0) {
                    // The series row is looked up by type and the four-character year. The
                    // cancelled and finished flags below are read from the same row with the same
                    // key.
                    WSerieAtDefinida = MainMod.GetFieldValue(conn, string.Format(
                        "Select CodigoValidaAT  from TabTipoMovSeriesAT   with(nolock) Where Tipo='{0}' and Ano='{1}'", WAWVendGTransp_Tipo.Replace("'", "''"), WAno.Replace("'", "''"))).ToString();
                    // Without a communicated series for this type and year, no guide can be
                    // issued. The connections are closed before returning.
                    if (WSerieAtDefinida.Length == 0) {
                        conn.Close();
                        conn.Dispose();
                        conn1.Close();
                        conn1.Dispose();
                        conn2.Close();
                        conn2.Dispose();
                        res = "exp_Série para emissão de guias de transporte não comunicada.";
                        return res;
                    } else {
                        // A series marked as cancelled or finished also stops the run. These
                        // returns happen before any transaction is started, and the open
                        // connections are closed by the finally block.
                        if (MainMod.drint(MainMod.GetFieldValue(conn, string.Format("Select Anulada  from TabTipoMovSeriesAT   with(nolock) Where Tipo='{0}' and Ano='{1}'", WAWVendGTransp_Tipo.Replace("'", "''"), WAno.Replace("'", "''")))) != 0) {
                            res = "exp_Série para emissão de guias de transporte foi marcada como anulada." +
                                    "\r\nNão pode ser utilizada.";
                            return res;
                        }
                        if (MainMod.drint(MainMod.GetFieldValue(conn, string.Format("Select Finalizada from TabTipoMovSeriesAT   with(nolock) Where Tipo='{0}' and Ano='{1}'", WAWVendGTransp_Tipo.Replace("'", "''"), WAno.Replace("'", "''")))) != 0) {
                            res = "exp_Série para emissão de guias de transporte foi marcada como finalizada." +
                                    "\r\nNão pode ser utilizada.";
                            return res;
                        }

                    }

                }

                // Both the target client and the movement type are required. Without them no lines
                // can be priced or numbered.
                if (WAWVendGTransp_Cliente.Trim().Length == 0) {
                    // Each of these early returns closes and disposes all three connections itself
                    // before returning. The finally block then finds them not open and does
                    // nothing more.
                    conn.Close();
                    conn.Dispose();
                    conn1.Close();
                    conn1.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    res = "exp_Cliente para Emissão de Guias de Transporte não definido.";
                    return res;
                }
                if (WAWVendGTransp_Tipo.Trim().Length == 0) {
                    conn.Close();
                    conn.Dispose();
                    conn1.Close();
                    conn1.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    res = "exp_Tipo de movimento para Emissão de Guias de Transporte não definido.";
                    return res;
                }

                // cmd1 also runs on conn. It reads ParamGeral and the user's cash value, and it is
                // not used again after them.
                SqlCommand cmd1 = new SqlCommand();

                cmd1.Connection = conn;
                cmd1.CommandTimeout = MainMod.cmdTimeout;


                sql = new StringBuilder();
                // Only the first ParamGeral row is read. If there is none, every value below keeps
                // its default: zero decimal places, no reporting, an empty currency code and empty
                // company data.
                sql.AppendLine("Select CasaDec, CasaDecPreco, CambioDef,  '' as Saft_IvaIseRegiao, ");
                sql.AppendLine("ProdDiversos, ProdDiversos2 , ");
                sql.AppendLine("Transp_ModoReporte, ContribuinteEmpresa, Transp_WebSubUtilizador, Transp_WebPassword, Transp_DesactivaEnvioTempoReal, ");
                sql.AppendLine("Transp_WebTimeout, NomeEmpresa, MoradaEmpresa, LocalidadeEmpresa, CodPostEmpresa, PaisEmpresa  ");
                sql.AppendLine("from ParamGeral  with(nolock) ");

                cmd1.Parameters.Clear();
                cmd1.CommandText = sql.ToString();

                SqlDataReader drParamGeral = cmd1.ExecuteReader();
                if (drParamGeral.Read()) {
                    WCasaDecPreco = MainMod.drint(drParamGeral["CasaDecPreco"]);
                    WCasaDec = MainMod.drint(drParamGeral["CasaDec"]);
                    WProdDiversos = drParamGeral["ProdDiversos"].ToString();
                    WProdDiversos2 = drParamGeral["ProdDiversos2"].ToString();
                    WIvaIseRegiao = drParamGeral["Saft_IvaIseRegiao"].ToString();

                    modoReporte = MainMod.drint(drParamGeral["Transp_ModoReporte"]);
                    ContribuinteEmpresa = drParamGeral["ContribuinteEmpresa"].ToString();
                    subUtilizador = drParamGeral["Transp_WebSubUtilizador"].ToString();
                    password = drParamGeral["Transp_WebPassword"].ToString();
                    transp_desativaTR = MainMod.drint(drParamGeral["Transp_DesactivaEnvioTempoReal"]);
                    cmdTimeOut = MainMod.drint(drParamGeral["Transp_WebTimeout"]);

                    EncDec.clsEncripta myEnc = new EncDec.clsEncriptaClass();
                    if (password.Trim().Length  > 0) {
                        // The stored web-service password is decrypted only when it is not empty.
                        password = myEnc.Desencripta(EncDec.TipoEnc.STRING, "ENCRYPTION_KEY_PLACEHOLDER", password, 475869);
                    }

                    NomeEmp = drParamGeral["NomeEmpresa"].ToString();
                    MoradaEmp = drParamGeral["MoradaEmpresa"].ToString();
                    LocalidadeEmp = drParamGeral["LocalidadeEmpresa"].ToString();
                    CodPostEmp = drParamGeral["CodPostEmpresa"].ToString();
                    PaisEmp = drParamGeral["PaisEmpresa"].ToString();

                    // The default currency is copied to every line and to the header, each time
                    // with an exchange value of 1.
                    WCambioDef = drParamGeral["CambioDef"].ToString();
                }
                drParamGeral.Close();
                drParamGeral.Dispose();
                                
                sql = new StringBuilder();
                // The user's cash value is read into WAWEuro. If the user has no row, it stays
                // empty.
                sql.AppendLine("select Caixa ");
                sql.AppendLine("from UtilConfGeral  with(nolock) ");
                sql.AppendLine("Where Utilizador=@Utilizador");
                cmd1.Parameters.Clear();
                cmd1.CommandText = sql.ToString();
                cmd1.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = WUtilizador;
                SqlDataReader drUtilConfGeral = cmd1.ExecuteReader();
                if (drUtilConfGeral.Read()) {
                    WAWEuro = drUtilConfGeral["Caixa"].ToString();
                }
                drUtilConfGeral.Close();
                drUtilConfGeral.Dispose();

                // The version text goes to MeteNoMovCli and to GeraHashElsif_AntesWeFatLine.
                string thisVersion = MainMod.GetFieldValue(conn, "Select Versao from Actualiza  with(nolock) ").ToString();


                sql = new StringBuilder();
                // The client's withholding, VAT formula and address data are read once here.
                // WFormulaIva drives the VAT recalculation after the loop, and the address fields
                // go to the header and to the report.
                sql.AppendLine("Select ClienteIRS, TipoRetencao, MotivoRetencao, Impostos, FormulaIva, Morada, Local, CodPost, Descricao, Deferencia, PagaComo, Contribuinte, Pais ");
                sql.AppendLine("from Clientes With (NoLock) Where Codigo=@Cliente");
                SqlCommand cmdGetCliente = new SqlCommand();
                cmdGetCliente.Connection = conn;
                cmdGetCliente.CommandTimeout = MainMod.cmdTimeout;

                cmdGetCliente.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = WAWVendGTransp_Cliente;
                cmdGetCliente.CommandText = sql.ToString();
                SqlDataReader drCliente = cmdGetCliente.ExecuteReader();
                // If the configured client does not exist, the method returns the still-empty res
                // before any transaction is opened. This is the same result a successful run
                // gives.
                if (drCliente.Read()) {
                    WClienteIRS = MainMod.drint(drCliente["ClienteIRS"]);
                    WFormulaIva = MainMod.drint(drCliente["FormulaIva"]);
                    WNome = drCliente["Descricao"].ToString();
                    WMorada = drCliente["Morada"].ToString();
                    WLocalidade = drCliente["Local"].ToString();
                    WCodPostal = drCliente["CodPost"].ToString();
                    WDeferencia = drCliente["Deferencia"].ToString();
                    WPagaComo = drCliente["PagaComo"].ToString();
                    WContribuinte = drCliente["Contribuinte"].ToString();
                    WPais = drCliente["Pais"].ToString();
                    WTipoRetencao = drCliente["TipoRetencao"].ToString();
                    WMotivoRetencao = drCliente["MotivoRetencao"].ToString();
                    if (drCliente["Impostos"].ToString().Trim().Length > 0) {
                        WImpostos = true;
                    }
                } else {
                    drCliente.Close();
                    conn.Close();
                    conn.Dispose();

                    return res;
                }
                drCliente.Close();
                drCliente.Dispose();

                // This list holds one TotaisIva entry per distinct VAT table code, in the order
                // the tables first appear among the lines. It is padded to six entries after the
                // loop.
                List<TotaisIva> mTotaisIva = new List<TotaisIva>();

                #region transacção

                // All writes from here on go through conn2 and this transaction, while reads
                // continue on conn and conn1 outside it.
                myTran2 = conn2.BeginTransaction();
                // From here on, myTranStart stays true until an explicit commit or rollback clears
                // it, so an exception anywhere below makes the finally block roll back.
                myTranStart = true;

                // comm carries every write made inside the loop, including the inserts done by
                // LancLinhasMovPro, so all of them belong to the transaction.
                SqlCommand comm = new SqlCommand();
                comm.Transaction = myTran2;
                comm.Connection = conn2;
                comm.CommandTimeout = MainMod.cmdTimeout;

                // Every line that reaches the insert appends one entry to each list. These lists
                // are the only link between the unnumbered lines and the number assigned after the
                // loop. For example, lines saved as records 501 and 502 give 'N:501;N:502;'.
                StringBuilder cmdStrFechar = new StringBuilder();
                StringBuilder cmdStrGerIDs = new StringBuilder();

                sql = new StringBuilder();

                // There are three stock sources, joined with UNION ALL. The first covers plain
                // items with no lot and no reference, the second covers lot items with a non-empty
                // lot, and the third covers reference items with a non-empty Chave. Each sets
                // TipoProduto to '', 'L' or 'R'. The column lists must stay in the same order
                // across all three.
                sql.AppendLine(" Select distinct PRDT.Servico, PRDT.Portes,PRDT.ForneceExterno,PRDT.TaxaIRS,PRDT.PrecoMedioCusto, PRDT.UltPrecoCusto, PRDT.UltPrecoCompra, PRDT.UnidadeVenda,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece  , ");
                sql.AppendLine("(Case  ");
                // If the client maps the product's VAT table to an equivalent one, that table's
                // code, rate, included flag and exemption reason replace the product's own.
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then PRDT.IvaTabVenda  ");
                sql.AppendLine("	Else ClientesTabIVA.TabIvaEquivalente  ");
                sql.AppendLine("End) as IvaTab,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Taxa  ");
                sql.AppendLine("    Else TabIvaEquiv.Taxa  ");
                sql.AppendLine("End) as IvaTaxa,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Incluido  ");
                sql.AppendLine("	Else TabIvaEquiv.Incluido  ");
                sql.AppendLine("End) as IvaIncluido,   ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.MotivoIseIva  ");
                sql.AppendLine("	Else TabIvaEquiv.MotivoIseIva   ");
                sql.AppendLine("	End) as MotivoIseIva,   ");
                // Lot dates come from a left join, so an item with no matching lot row gets empty
                // strings and is still listed.
                sql.AppendLine("isnull(TLT.DataFabrico,'') as DataFabrico, isnull(TLT.DataValidade,'') as DataValidade ");
                // Products with no serial-number setting get 0, which matches none of the named
                // settings checked in the loop.
                sql.AppendLine(", isnull(PRDT.SAFT_SerialNumber,0) as SAFT_SerialNumber, isnull(PRDT.SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
                sql.AppendLine("From MovProduto with (nolock)  ");
                sql.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo   ");
                sql.AppendLine("Inner Join Armazens as Arm with (nolock) on Arm.Codigo=MovProduto.Armazem     ");
                // This is an inner join on the product's own sale table. A product whose table has
                // no TabIva row is not listed at all, even if the client maps it to another table.
                sql.AppendLine("Inner Join TabIva on TabIva.Codigo = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabLotes as TLT with (nolock) on TLT.Codigo=MovProduto.Lote and TLT.Produto=PRDT.Codigo ");
                // The client filter sits in the join condition, so a product without a mapping for
                // this client still appears. It then has a null equivalent and keeps its own
                // table.
                sql.AppendLine("Left Outer Join ClientesTabIVA on ClientesTabIVA.Cliente=@Cliente and ClientesTabIVA.TabIva = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabIva as TabIvaEquiv on TabIvaEquiv.Codigo = ClientesTabIVA.TabIvaEquivalente  ");
                // The guide's own lines are passed to LancLinhasMovPro with AfectaStk 'NA', the
                // value this filter leaves out. DISTINCT collapses the many movements of one
                // combination into a single row.
                sql.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0'  ");
                sql.AppendLine("and MovProduto.Armazem=@Armazem ");
                sql.AppendLine("union all  ");
                sql.AppendLine("Select distinct PRDT.Servico, PRDT.Portes,PRDT.ForneceExterno,PRDT.TaxaIRS,PRDT.PrecoMedioCusto, PRDT.UltPrecoCusto, PRDT.UltPrecoCompra, PRDT.UnidadeVenda,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece, ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then PRDT.IvaTabVenda  ");
                sql.AppendLine("	Else ClientesTabIVA.TabIvaEquivalente  ");
                sql.AppendLine("End) as IvaTab,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Taxa  ");
                sql.AppendLine("    Else TabIvaEquiv.Taxa  ");
                sql.AppendLine("End) as IvaTaxa,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Incluido  ");
                sql.AppendLine("	Else TabIvaEquiv.Incluido  ");
                sql.AppendLine("End) as IvaIncluido,   ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.MotivoIseIva  ");
                sql.AppendLine("	Else TabIvaEquiv.MotivoIseIva   ");
                sql.AppendLine("	End) as MotivoIseIva,     ");
                sql.AppendLine("isnull(TLT.DataFabrico,'') as DataFabrico, isnull(TLT.DataValidade,'') as DataValidade ");
                sql.AppendLine(", isnull(PRDT.SAFT_SerialNumber,0) as SAFT_SerialNumber, isnull(PRDT.SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
                sql.AppendLine("From MovProduto with (nolock)   ");
                sql.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo   ");
                sql.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem     ");
                sql.AppendLine("Inner Join TabIva on TabIva.Codigo = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabLotes as TLT with (nolock) on TLT.Codigo=MovProduto.Lote and TLT.Produto=PRDT.Codigo ");
                sql.AppendLine("Left Outer Join ClientesTabIVA on ClientesTabIVA.Cliente=@Cliente and ClientesTabIVA.TabIva = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabIva as TabIvaEquiv on TabIvaEquiv.Codigo = ClientesTabIVA.TabIvaEquivalente  ");
                // Lot items need a non-empty lot on the movement, so each distinct lot in the
                // warehouse becomes its own row.
                sql.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1  ");
                sql.AppendLine("and MovProduto.Armazem=@Armazem ");
                sql.AppendLine("union all  ");
                // In a UNION the first SELECT names the columns, so the unaliased '' here is still
                // read as Lote. The movement's variant attributes fill the columns that are empty
                // literals in the other two branches.
                sql.AppendLine("Select distinct PRDT.Servico,PRDT.Portes,PRDT.ForneceExterno,PRDT.TaxaIRS,PRDT.PrecoMedioCusto, PRDT.UltPrecoCusto, PRDT.UltPrecoCompra,PRDT.UnidadeVenda,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece , ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then PRDT.IvaTabVenda  ");
                sql.AppendLine("	Else ClientesTabIVA.TabIvaEquivalente  ");
                sql.AppendLine("End) as IvaTab,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Taxa  ");
                sql.AppendLine("    Else TabIvaEquiv.Taxa  ");
                sql.AppendLine("End) as IvaTaxa,  ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Incluido  ");
                sql.AppendLine("	Else TabIvaEquiv.Incluido  ");
                sql.AppendLine("End) as IvaIncluido,   ");
                sql.AppendLine("(Case  ");
                sql.AppendLine("	when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.MotivoIseIva  ");
                sql.AppendLine("	Else TabIvaEquiv.MotivoIseIva   ");
                sql.AppendLine("	End) as MotivoIseIva,    ");
                sql.AppendLine("isnull(TLT.DataFabrico,'') as DataFabrico, isnull(TLT.DataValidade,'') as DataValidade ");
                sql.AppendLine(", isnull(PRDT.SAFT_SerialNumber,0) as SAFT_SerialNumber, isnull(PRDT.SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
                sql.AppendLine("From MovProduto with (nolock)   ");
                sql.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo   ");
                sql.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem     ");
                sql.AppendLine("Inner Join TabIva on TabIva.Codigo = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabLotes as TLT with (nolock) on TLT.Codigo=MovProduto.Lote and TLT.Produto=PRDT.Codigo ");
                sql.AppendLine("Left Outer Join ClientesTabIVA on ClientesTabIVA.Cliente=@Cliente and ClientesTabIVA.TabIva = PRDT.IvaTabVenda  ");
                sql.AppendLine("Left Outer Join TabIva as TabIvaEquiv on TabIvaEquiv.Codigo = ClientesTabIVA.TabIvaEquivalente  ");
                sql.AppendLine("Where MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1'  ");
                sql.AppendLine("and MovProduto.Armazem=@Armazem ");
                // The ordering keeps the lines of one product together, and this is the order in
                // which they are inserted.
                sql.AppendLine("order by PRDT.Codigo,PRDT.Descricao,TipoProduto  ");


                SqlCommand cmdLinhas = new SqlCommand();
                cmdLinhas.Connection = conn;
                cmdLinhas.CommandTimeout = MainMod.cmdTimeout;
                cmdLinhas.CommandText = sql.ToString();

                cmdLinhas.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = WAWVendGTransp_Cliente;
                cmdLinhas.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = WArmaz;
                // ValorTotalAImportado adds up imp_Valor from every line and is added to the
                // document total. vemLinhas records whether any line reached the insert, which
                // decides between issuing a guide and clearing the last-guide fields.
                decimal WPdTotal = 0;
                decimal WCTotal = 0;
                decimal ValorTotalAImportado = 0;
                bool vemLinhas = false;
                // drLinhas keeps conn busy until after the loop. Every lookup inside the loop
                // therefore goes to conn1, and every write goes to comm on conn2.
                SqlDataReader drLinhas = cmdLinhas.ExecuteReader();
                while (drLinhas.Read()) {
                    decimal WSaldoLinha = 0;
                    decimal WPrecoAplicado = 0;
                    int WPvpAplicado = 0;
                    string pvpaplicado = "";

                    // The product code serves both as the stock key and, when compared with the
                    // two configured codes, as the test for the ProdDiversos flag.
                    string idPDA_or = drLinhas["Codigo"].ToString();

                    // When requested, service and carriage items are left out, because they hold
                    // no physical stock to transport.
                    if (excSrvPortes) {
                        if (MainMod.drint(drLinhas["Servico"]) != 0) {  //Servico
                            continue;
                        }
                        if (MainMod.drint(drLinhas["Portes"]) != 0) { //portes
                            continue;
                        }
                    }
                    // The stock for the line is the server balance for the exact combination of
                    // lot, location and variant attributes.
                    WSaldoLinha = SaldoProduto_STR_PRC(idPDA_or, drLinhas["Armazem"].ToString(), drLinhas["Localizacao"].ToString(), drLinhas["Lote"].ToString(), drLinhas["Estacao"].ToString(), drLinhas["Sexo"].ToString(), drLinhas["Referencia"].ToString(), drLinhas["Modelo"].ToString(), drLinhas["Cor"].ToString(), drLinhas["Tamanho"].ToString(), drLinhas["Comprimento"].ToString(), drLinhas["Fornece"].ToString(), "", "", true);

                    if (connDBVendas != null) {
                        StringBuilder sqlLocal = new StringBuilder();
                        sqlLocal.AppendLine("Select QuantVendida from ProdutosVendas ");
                        sqlLocal.AppendLine("Where Codigo=@Codigo ");
                        sqlLocal.AppendLine("and Armazem=@Armazem ");
                        sqlLocal.AppendLine("and Localizacao=@Localizacao ");
                        sqlLocal.AppendLine("and Lote=@Lote ");
                        sqlLocal.AppendLine("and Estacao=@Estacao ");
                        sqlLocal.AppendLine("and Sexo=@Sexo ");
                        sqlLocal.AppendLine("and Referencia=@Referencia ");
                        sqlLocal.AppendLine("and Modelo=@Modelo ");
                        sqlLocal.AppendLine("and Cor=@Cor ");
                        sqlLocal.AppendLine("and Tamanho=@Tamanho ");
                        sqlLocal.AppendLine("and Comprimento=@Comprimento ");
                        sqlLocal.AppendLine("and Fornece=@Fornece ");
                        sqliteCmdVendas.CommandText = sqlLocal.ToString();
                        sqliteCmdVendas.Parameters.Clear();
                        sqliteCmdVendas.Parameters.Add("@Codigo", System.Data.DbType.String).Value = idPDA_or;
                        sqliteCmdVendas.Parameters.Add("@Armazem", System.Data.DbType.String).Value = drLinhas["Armazem"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Localizacao", System.Data.DbType.String).Value = drLinhas["Localizacao"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Lote", System.Data.DbType.String).Value = drLinhas["Lote"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Estacao", System.Data.DbType.String).Value = drLinhas["Estacao"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Sexo", System.Data.DbType.String).Value = drLinhas["Sexo"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Referencia", System.Data.DbType.String).Value = drLinhas["Referencia"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Modelo", System.Data.DbType.String).Value = drLinhas["Modelo"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Cor", System.Data.DbType.String).Value = drLinhas["Cor"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Tamanho", System.Data.DbType.String).Value = drLinhas["Tamanho"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Comprimento", System.Data.DbType.String).Value = drLinhas["Comprimento"].ToString();
                        sqliteCmdVendas.Parameters.Add("@Fornece", System.Data.DbType.String).Value = drLinhas["Fornece"].ToString();
                        // Quantities already sold on the device but not yet imported are
                        // subtracted, matched on the same twelve keys. If no local row exists the
                        // scalar is treated as zero, and the server balance is used unchanged.
                        decimal wSaldoLocal = MainMod.drdecimal(sqliteCmdVendas.ExecuteScalar());
                        // For example, a server balance of 10 with 3 sold locally leaves 7 units
                        // for the guide. A local sale of 12 leaves -2, and the row is skipped
                        // below.
                        if (wSaldoLocal != 0) {
                            WSaldoLinha = WSaldoLinha - wSaldoLocal;
                        }
                    }


                    // Only positive remaining stock becomes a guide line. Zero or negative
                    // balances, including those driven negative by local sales, are skipped.
                    if (WSaldoLinha <= 0) {
                        continue;
                    }
                    // Both checks run, so a match on either configured code is enough. For
                    // example, a code equal to WProdDiversos2 ends with the flag 'S'.
                    string WProdutoIva_TaxaDesp = "N";
                    if (idPDA_or.Equals(WProdDiversos)) {
                        WProdutoIva_TaxaDesp = "S";
                    }
                    if (idPDA_or.Equals(WProdDiversos2)) {
                        WProdutoIva_TaxaDesp = "S";
                    }
                    // With the "without values" option set, no price is looked up. WPrecoAplicado
                    // stays 0 and the line is marked "D" instead of a price-list code.
                    if (WAWVendGTranspSemValores == 0) {
                        // The client's price comes from GetPrecosProdutos on conn1, and its out
                        // value is stored as text in PVPAplicado.
                        WPrecoAplicado = GetPrecosProdutos(conn1, WUtilizador, "C", WAWVendGTransp_Cliente, idPDA_or, out WPvpAplicado);
                        pvpaplicado = WPvpAplicado.ToString();
                    } else {
                        pvpaplicado = "D";
                    }


                    ValoresDaLinha myVLinha = new ValoresDaLinha();
                    myVLinha.DescontoPer1 = 0;
                    myVLinha.DescontoPer2 = 0;
                    myVLinha.DescontoPer3 = 0;
                    // The VAT rate, included flag and table come from the CASE columns of the
                    // stock query, so a client mapping to an equivalent table is already applied
                    // here.
                    myVLinha.IvaTaxa = MainMod.drdecimal(drLinhas["IvaTaxa"]);
                    myVLinha.IvaIncluido = MainMod.drint(drLinhas["IvaIncluido"]);
                    myVLinha.Terceiro = WAWVendGTransp_Cliente;

                    myVLinha.PrecoAplicado = WPrecoAplicado;

                    // The whole remaining balance becomes the line quantity, so the guide moves
                    // all of it. In the example above, the line carries 7 units.
                    myVLinha.QuantNormal = WSaldoLinha;

                    myVLinha.IvaTabela = drLinhas["IvaTab"].ToString();
                    // The discounts are forced to zero, so the line values depend only on the
                    // client's price, quantity and VAT table, rounded to the configured decimal
                    // places.
                    ValoresDaLinha outVLinha = CalculaValoresLinha(conn1, myVLinha, WCasaDecPreco, WCasaDec);

                    // The GUID ties this line's MovProduto row to its MovProdutoOutrosDados row
                    // and to the ImpostosMovProduto rows written by LancLinhasMovPro. The link
                    // works through the 'I:guid;' list used at closing.
                    string identificaMP = System.Guid.NewGuid().ToString();
                    TMovPro myTLinha = new TMovPro();
                    myTLinha.Codigo = idPDA_or;
                    myTLinha.Descricao = drLinhas["Descricao"].ToString();
                    myTLinha.Tipo = WAWVendGTransp_Tipo;
                    // The line is inserted with an empty number and Fechado 'N'. The closing
                    // update after the loop sets Numero, Tipo and Fechado 'S' together.
                    myTLinha.Numero = "";
                    myTLinha.Ano = WAno;
                    myTLinha.Data = WData;
                    myTLinha.Armazem = WArmaz;
                    myTLinha.Preco = outVLinha.Preco;
                    myTLinha.QuantNormal = outVLinha.QuantNormal;
                    myTLinha.IvaTabela = outVLinha.IvaTabela;
                    myTLinha.IvaTaxa = outVLinha.IvaTaxa;
                    myTLinha.ValorIva = outVLinha.IvaValor;
                    myTLinha.DescontoPer1 = outVLinha.DescontoPer1;
                    myTLinha.DescontoPer2 = outVLinha.DescontoPer2;
                    myTLinha.DescontoPer3 = outVLinha.DescontoPer3;
                    myTLinha.DescontoPerGeral = 0;
                    myTLinha.ValDescontoGeral = 0;
                    myTLinha.ValDesconto1 = outVLinha.ValDesconto1;
                    myTLinha.ValDesconto2 = outVLinha.ValDesconto2;
                    myTLinha.ValDesconto3 = outVLinha.ValDesconto3;
                    myTLinha.TotalDesconto = outVLinha.TotalDesconto;
                    myTLinha.ValDespesa = 0;
                    myTLinha.DespesaPer = 0;
                    myTLinha.PVPAplicado = pvpaplicado.ToString();
                    myTLinha.PrecoAplicado = outVLinha.PrecoAplicado;
                    // The three calls differ only in which flag is set. They return the
                    // warehouse's last purchase price, last cost and average cost for the product,
                    // and they run on conn1 because conn is busy with drLinhas.
                    myTLinha.Armazem_UPCompra = UltimoPrecoPorArmazem_cur(conn1, idPDA_or, WArmaz, "", true, false, false, false);
                    myTLinha.Armazem_UPCusto = UltimoPrecoPorArmazem_cur(conn1, idPDA_or, WArmaz, "", false, true, false, false);
                    myTLinha.Armazem_PMCusto = UltimoPrecoPorArmazem_cur(conn1, idPDA_or, WArmaz, "", false, false, true, false);
                    myTLinha.Portes = 0;
                    myTLinha.Terceiro = WAWVendGTransp_Cliente;
                    myTLinha.CliFor = "C";
                    myTLinha.Unidade = drLinhas["UnidadeVenda"].ToString();
                    myTLinha.Vendedor = WVendedor;
                    // The 'NA' and 'FC' codes set on the line match the values passed to
                    // MeteNoMovCli for the header.
                    myTLinha.AfectaCli = "NA";
                    myTLinha.AfectaFor = "";
                    myTLinha.AfectaStk = "NA";
                    myTLinha.Caixa = "NA";
                    myTLinha.Aplic = "FC";
                    myTLinha.TipoGuia = "";
                    myTLinha.NumGuia = "";
                    myTLinha.DataGuia = "";
                    myTLinha.ObsLinha = "";
                    myTLinha.Fechado = "N";
                    myTLinha.ProdDiversos = WProdutoIva_TaxaDesp;
                    myTLinha.Localizacao = "0";
                    myTLinha.Cambio = WCambioDef;
                    myTLinha.ValCambio = 1;
                    myTLinha.Sinal = 0;
                    myTLinha.Utilizador = WUtilizador;
                    myTLinha.DataSys = WServerData;
                    myTLinha.ValorIliq = outVLinha.ValorIliq;
                    myTLinha.Identifica = identificaMP;
                    myTLinha.strPromocao = "N";
                    myTLinha.curIvaCustos_Taxa = 0;
                    myTLinha.curIvaCustos_Valor = 0;
                    myTLinha.Estacao = drLinhas["Estacao"].ToString();
                    myTLinha.Referencia = drLinhas["Referencia"].ToString();
                    myTLinha.Sexo = drLinhas["Sexo"].ToString();
                    myTLinha.Modelo = drLinhas["Modelo"].ToString();
                    myTLinha.Cor = drLinhas["Cor"].ToString();
                    myTLinha.Tamanho = drLinhas["Tamanho"].ToString();
                    myTLinha.Comprimento = drLinhas["Comprimento"].ToString();
                    myTLinha.Fornece = drLinhas["Fornece"].ToString();
                    // Chave is the plain concatenation of the eight variant attributes in this
                    // fixed order. It matches the stock key used for items with variants, whose
                    // rows require a non-empty Chave.
                    myTLinha.Chave = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}",
                        drLinhas["Estacao"],
                        drLinhas["Sexo"],
                        drLinhas["Referencia"],
                        drLinhas["Modelo"],
                        drLinhas["Cor"],
                        drLinhas["Tamanho"],
                        drLinhas["Comprimento"],
                        drLinhas["Fornece"]);
                    // This is the same eight attributes as an array, in the same order as Chave,
                    // for LancLinhasMovPro.
                    string[] caracteristicas = new string[8];
                    caracteristicas[0] = myTLinha.Estacao;
                    caracteristicas[1] = myTLinha.Sexo;
                    caracteristicas[2] = myTLinha.Referencia;
                    caracteristicas[3] = myTLinha.Modelo;
                    caracteristicas[4] = myTLinha.Cor;
                    caracteristicas[5] = myTLinha.Tamanho;
                    caracteristicas[6] = myTLinha.Comprimento;
                    caracteristicas[7] = myTLinha.Fornece;
                    
                    // This overrides the "0" set earlier, so the line keeps the source row's
                    // location.
                    myTLinha.Localizacao = drLinhas["Localizacao"].ToString();

                    // myAJ is passed by ref, and LancLinhasMovPro writes the new record number
                    // back into lngRetornaNumRegistoMovProduto. The lot and its dates reach the
                    // insert only through this object.
                    TAjudaMovPro myAJ = new TAjudaMovPro();
                    myAJ.curTaxaIRS = outVLinha.IrsTaxa;
                    myAJ.curIncidIRS = outVLinha.IrsIncide;
                    myAJ.curValorIRS = outVLinha.IrsValor;
                    myAJ.curPaletes = 0;
                    myAJ.curPecas = 0;
                    myAJ.curValorIliq = outVLinha.ValorIliq;
                    myAJ.Identifica = identificaMP;
                    myAJ.strLote = drLinhas["Lote"].ToString();
                    myAJ.strPDataFabrico = drLinhas["DataFabrico"].ToString();
                    myAJ.strPDataValidade = drLinhas["DataValidade"].ToString();
                    myAJ.strUtilizador = WUtilizador;

                    // LancLinhasMovPro fills these three out values. imp_Valor feeds the document
                    // total, while imp_Generica and imp_Iva are added to the line's VAT table
                    // totals.
                    decimal imp_Valor = 0;
                    decimal imp_Generica = 0;
                    decimal imp_Iva = 0;

                    // The insert runs through comm inside the transaction, while conn1 serves its
                    // lookups. OutUniCod, OutUniQuant, ImpTrans and VendedorFixo are not assigned
                    // in this method, so they are passed as the TMovPro object holds them.
                    LancLinhasMovPro(conn1, comm, "AndroidImportService",
                        myTLinha.Codigo, myTLinha.Descricao, myTLinha.Tipo, myTLinha.Numero,
                        myTLinha.Ano, myTLinha.Data, myTLinha.Preco, myTLinha.QuantNormal,
                        0, 0, 0, 0, 0,
                        myTLinha.IvaTabela, myTLinha.IvaTaxa, myTLinha.ValorIva,
                        myTLinha.DescontoPer1, myTLinha.DescontoPer2, myTLinha.DescontoPer3,
                        myTLinha.ValDesconto1, myTLinha.ValDesconto2, myTLinha.ValDesconto3,
                        myTLinha.ValDescontoGeral, myTLinha.TotalDesconto, myTLinha.ValDespesa, myTLinha.DespesaPer,
                        myTLinha.PVPAplicado, myTLinha.PrecoAplicado, myTLinha.Portes, myTLinha.Terceiro, "C",
                        myTLinha.Unidade, myTLinha.Vendedor, myTLinha.Armazem,
                        myTLinha.AfectaCli, myTLinha.AfectaFor, myTLinha.AfectaStk,
                        myTLinha.Caixa, myTLinha.Aplic, "",
                        "", 0, myTLinha.TipoGuia, myTLinha.NumGuia, myTLinha.DataGuia,
                        caracteristicas, myTLinha.ObsLinha, myTLinha.Chave, myTLinha.Fechado, myTLinha.ProdDiversos,
                        myTLinha.Localizacao, myTLinha.OutUniCod, myTLinha.OutUniQuant, myTLinha.ImpTrans,
                        myTLinha.Cambio, myTLinha.ValCambio, myTLinha.VendedorFixo,
                        ref myAJ,
                        out imp_Generica, out imp_Iva,
                        out imp_Valor, false, "", "", false, "");

                    ValorTotalAImportado += imp_Valor;

                    // A value of 0 or less means no row was inserted. Such a line still adds to
                    // the totals below and still sets vemLinhas.
                    int WTCMPNR = myAJ.lngRetornaNumRegistoMovProduto;
                    
                    // A line number is returned only when the row was inserted. These fields are
                    // reset on the new row, as the inline note says, because of stock closing.
                    if (WTCMPNR > 0) {
                        //Update por causa de fecho de stock
                        comm.CommandType = CommandType.Text;
                        comm.CommandText = "Update MovProduto Set ConfPassa=0, QtyBase=QuantNormal, NumOrdemGuias='', WManut=0, GuiaRef='', UPCustoFicha=0, IGIF_Produto='', IGIF_NumContrato='' Where NumRegisto=@nr";
                        // Parameters are cleared because comm is reused for every statement in the
                        // loop.
                        comm.Parameters.Clear();
                        comm.Parameters.Add("@nr", SqlDbType.Int).Value = WTCMPNR;
                        comm.ExecuteNonQuery();
                    }

                    string saft_serialnumber = "";

                    // The SAF-T serial number comes from the product setting: a fixed text, the
                    // reference, the model, the colour or the lot. Any other setting gives an
                    // empty value and no extra-data row.
                    if (drLinhas["SAFT_SerialNumber"].ToString().ToUpper().Equals("FIXO")) {
                        saft_serialnumber = drLinhas["SAFT_SerialNumberT"].ToString();
                    } else if (drLinhas["SAFT_SerialNumber"].ToString().ToUpper().Equals("REFERENCIA")) {
                        saft_serialnumber = myTLinha.Referencia;
                    } else if (drLinhas["SAFT_SerialNumber"].ToString().ToUpper().Equals("MODELO")) {
                        saft_serialnumber = myTLinha.Modelo;
                    } else if (drLinhas["SAFT_SerialNumber"].ToString().ToUpper().Equals("COR")) {
                        saft_serialnumber = myTLinha.Cor;
                    } else if (drLinhas["SAFT_SerialNumber"].ToString().ToUpper().Equals("LOTE")) {
                        saft_serialnumber = drLinhas["Lote"].ToString();
                    }


                    // The setting is compared in upper case, so 'Lote' and 'LOTE' both match. A
                    // blank result, from another setting or from an empty attribute, writes no
                    // row.
                    if (saft_serialnumber.Trim().Length > 0) {
                        comm.CommandType = CommandType.Text;
                        // The row is stored with an empty Numero and is filled in by the update
                        // that uses the GUID list once the number is known.
                        comm.CommandText = "Insert Into MovProdutoOutrosDados (Tipo, Numero, Ano, IdentificaMP, DaaDic, Utilizador, DataSys, Departamento, Programa, Meio, Saft_SerialNumber, Saft_Reason) values (@Tipo, @Numero, @Ano, @IdentificaMP, '', @Utilizador, getDate(), '', '', '', @Saft_SerialNumber, '')";
                        comm.Parameters.Clear();
                        comm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = myTLinha.Tipo;
                        comm.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = "";
                        comm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = myTLinha.Ano;
                        // IdentificaMP holds the line's GUID, which is how the closing update
                        // later finds this row.
                        comm.Parameters.Add("@IdentificaMP", SqlDbType.VarChar, 40).Value = myAJ.Identifica;
                        comm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = WUtilizador;
                        comm.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text).Value = saft_serialnumber;
                        comm.ExecuteNonQuery();
                    }

                    // Failed inserts contribute "N:0;", which matches no row when the document is
                    // closed.
                    cmdStrFechar.AppendFormat("N:{0};", WTCMPNR.ToString());
                    // The GUID list also reaches the ImpostosMovProduto rows at closing, matched
                    // on their Identifica column.
                    cmdStrGerIDs.AppendFormat("I:{0};", identificaMP.ToString());

                    vemLinhas = true;
                    bool joinIva = false;
                    // The search is linear on the table code. For example, lines with tables "1",
                    // "2" and "1" give two entries, and the third line adds its amounts to the
                    // first entry.
                    for (int p = 0; p < mTotaisIva.Count; p++) {
                        if (mTotaisIva[p].Tabela.Equals(outVLinha.IvaTabela)) {
                            joinIva = true;
                            // The extra taxes returned per line are added to incidence
                            // (imp_Generica) and to VAT (imp_Iva), so each table's totals already
                            // include them.
                            mTotaisIva[p].Incidencia += outVLinha.ValorIliq;
                            mTotaisIva[p].Incidencia += imp_Generica;
                            mTotaisIva[p].Desconto += outVLinha.TotalDesconto;
                            mTotaisIva[p].Valor += outVLinha.IvaValor;
                            mTotaisIva[p].Valor += imp_Iva;

                            break;
                        }
                    }
                    // A new entry takes its rate, included flag and exemption reason from the
                    // first line of that table. Later lines of the same table only add amounts.
                    if (!joinIva) {
                        TotaisIva vTotaisIva = new TotaisIva();
                        vTotaisIva.Tabela = outVLinha.IvaTabela;
                        vTotaisIva.Taxa = outVLinha.IvaTaxa;
                        vTotaisIva.Incluido = outVLinha.IvaIncluido;
                        vTotaisIva.MotivoIse = drLinhas["MotivoIseIva"].ToString();
                        vTotaisIva.Incidencia = outVLinha.ValorIliq;
                        vTotaisIva.Incidencia += imp_Generica;
                        vTotaisIva.Desconto = outVLinha.TotalDesconto;
                        vTotaisIva.Valor = outVLinha.IvaValor;
                        vTotaisIva.Valor += imp_Iva;
                        mTotaisIva.Add(vTotaisIva);
                    }
                    // WPdTotal collects the withheld IRS value and WCTotal collects its incidence.
                    // Both are deducted from the total or stored on the header.
                    WPdTotal += outVLinha.IrsValor;
                    WCTotal += outVLinha.IrsIncide;

                }
                drLinhas.Close();
                drLinhas.Dispose();
                // Only the command is disposed. connDBVendas is not closed here.
                sqliteCmdVendas.Dispose();
                // Incidence, discount, VAT, rate, table and exemption reason are passed to
                // MeteNoMovCli as exactly six positional slots. With fewer than six tables the
                // list is padded with empty totals. With more than six the list is left as it is
                // and res is set, so the document is never written.
                if (mTotaisIva.Count > 6) {
                    res = "exp_Guia com mais do que seis taxas de Iva!";
                } else if (mTotaisIva.Count < 6) {
                    // The count is taken before padding because Count grows inside the loop. For
                    // example, two tables lead to four empty entries being added, six in all.
                    int qTotaisIva = mTotaisIva.Count;
                    for (int p = 0; p < 6 - qTotaisIva; p++) {
                        mTotaisIva.Add(new TotaisIva());
                    }
                }

                // All six entries, padding included, go through the same three roundings.
                for (int p = 0; p < mTotaisIva.Count; p++) {
                    // Each per-table amount is rounded by the client's rule before the document
                    // totals are summed. The totals are then rounded again with the Total_* rules.
                    mTotaisIva[p].Incidencia = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Incidencia, TipoArredondamento.Valor_Iliquido);
                    mTotaisIva[p].Desconto = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Desconto, TipoArredondamento.Valor_Desconto);
                    mTotaisIva[p].Valor = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Valor, TipoArredondamento.Valor_IVA);
                }

                // calcular o iva de novo, para ver se as intervenções aos valores de iva ficaram afinados
                if (WFormulaIva == 1) {
                    for (int p = 0; p < mTotaisIva.Count; p++) {
                        if (mTotaisIva[p].Desconto == 0 && mTotaisIva[p].Incluido == 1) {
                            decimal totalComIva = mTotaisIva[p].Incidencia + mTotaisIva[p].Valor;
                            mTotaisIva[p].Incidencia = totalComIva / (1 + (mTotaisIva[p].Taxa / 100));
                            mTotaisIva[p].Incidencia = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Incidencia, TipoArredondamento.Valor_Iliquido);
                            mTotaisIva[p].Valor = totalComIva - mTotaisIva[p].Incidencia;
                            mTotaisIva[p].Valor = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Valor, TipoArredondamento.Valor_IVA);
                        } else {
                            mTotaisIva[p].Valor = (mTotaisIva[p].Incidencia - mTotaisIva[p].Desconto) * (mTotaisIva[p].Taxa / 100);
                            mTotaisIva[p].Valor = Arredonda_Valores(conn1, "C", WAWVendGTransp_Cliente, mTotaisIva[p].Valor, TipoArredondamento.Valor_IVA);
                        }
                    }

                }

                // The document totals are summed from the rounded per-table amounts, so they can
                // differ by rounding from a sum of the raw line values.
                decimal tot_Total = 0;
                decimal tot_Incidencia = 0;
                decimal tot_Valor = 0;
                decimal tot_Desconto = 0;
                for (int p = 0; p < mTotaisIva.Count; p++) {
                    tot_Incidencia += mTotaisIva[p].Incidencia;
                    tot_Desconto += mTotaisIva[p].Desconto;
                    tot_Valor += mTotaisIva[p].Valor;
                }

                // These Total_* roundings run on conn, which has no open reader by now.
                tot_Incidencia = Arredonda_Valores(conn, "C", WAWVendGTransp_Cliente, tot_Incidencia, TipoArredondamento.Total_Iliquido);
                tot_Desconto = Arredonda_Valores(conn, "C", WAWVendGTransp_Cliente, tot_Desconto, TipoArredondamento.Total_Desconto);
                tot_Valor = Arredonda_Valores(conn, "C", WAWVendGTransp_Cliente, tot_Valor, TipoArredondamento.Total_IVA);
                // The document total is net incidence minus discount plus VAT, minus the withheld
                // IRS value, plus the extra taxes returned per line. For example, 100 incidence, 0
                // discount, 23 VAT, 0 IRS and 1.50 extra taxes give 124.50 before the final
                // rounding.
                tot_Total = tot_Incidencia - tot_Desconto + tot_Valor - WPdTotal + ValorTotalAImportado;
                tot_Total = Arredonda_Valores(conn, "C", WAWVendGTransp_Cliente, tot_Total, TipoArredondamento.Total_Total);

                // Only tables that actually carry lines count here, because the padding slots have
                // an empty Tabela. A zero rate without an exemption reason blocks the guide. The
                // reasons are joined into res, and a non-empty res leads to a rollback further
                // down.
                for (int p = 0; p < mTotaisIva.Count; p++) {
                    if (mTotaisIva[p].Tabela.Length > 0) {
                        if (mTotaisIva[p].Taxa == 0) {
                            if (mTotaisIva[p].MotivoIse.Trim().Length == 0) {
                                if (res.Trim().Length == 0) {
                                    res = string.Format("ret_{0}", "Guia Nao Gerada motivos de isenção não definidos");
                                } else {
                                    res = string.Format("{0}\r\n{1}", res, "Guia Nao Gerada por motivos de isenção não preenchidos");
                                }
                            }
                        }
                    }
                }

                // Without any line no document exists to number, and the else branch clears the
                // last-guide fields and commits.
                if (vemLinhas) {


                    if (res.Trim().Length == 0)
                    {
                        // The number is taken only after every line has been written and no error
                        // is pending. An aborted run therefore never reserves a number before the
                        // transaction is committed.
                        string WNumber = ProximoNumTabTipoMov(conn, null, WAWVendGTransp_Tipo, WData);
                        string WDocDate = WData;
                        string WHash = "";
                        string WHashControl = "";
                        int npHash = 0;
                        // The hash is computed from the final rounded total and the number just
                        // reserved. Any change to tot_Total or WNumber after this call would leave
                        // the stored hash out of step with the document.
                        GeraHash(conn2, myTran2, MainMod.assembly, WAWVendGTransp_Tipo, WNumber, WData, WServerData, tot_Total, "C", "", "", out WHash, out npHash, out WHashControl, WQRCode_AnoIniValidaSeries, WPdTotal);
                        


                        // This fresh command runs in the same transaction. The five parameters
                        // added next are shared by the three closing updates, which only change
                        // CommandText between them.
                        comm = new SqlCommand();
                        comm.Connection = conn2;
                        comm.CommandTimeout = MainMod.cmdTimeout;
                        comm.Transaction = myTran2;

                        comm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = WAWVendGTransp_Tipo;
                        comm.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = WNumber;
                        comm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = WAno;
                        comm.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, -1).Value = cmdStrFechar.ToString();
                        comm.Parameters.Add("@ListaIdentifica", SqlDbType.VarChar, -1).Value = cmdStrGerIDs.ToString();

                        sql = new StringBuilder();
                        // The lines were inserted with an empty Numero. They are matched here
                        // through the "N:id;" list built in the loop, and the trailing semicolon
                        // keeps id 12 from matching inside id 123. The list parameter has no
                        // fixed length limit.
                        sql.AppendLine("Update MovProduto Set Fechado='S', Numero=@Numero, Tipo=@Tipo Where Charindex('N:' +  Convert(varchar (15), NumRegisto) + ';', @ListaNumReg) > 0");
                        comm.CommandText = sql.ToString();
                        comm.ExecuteNonQuery();

                        sql = new StringBuilder();
                        // The same closing step applies to the extra line data, matched by line
                        // GUID through the "I:guid;" list.
                        sql.AppendLine("Update MovProdutoOutrosDados Set Numero=@Numero Where CharIndex('I:' + IdentificaMp + ';', @ListaIdentifica) > 0 ");
                        comm.CommandText = sql.ToString();
                        comm.ExecuteNonQuery();

                        sql = new StringBuilder();
                        // Tax rows produced by LancLinhasMovPro are still unnumbered at this
                        // point. The Numero='' and Tipo filters limit the update to rows of this
                        // run.
                        sql.AppendLine("Update ImpostosMovProduto Set Numero=@Numero Where Numero='' and Tipo=@Tipo and CharIndex('I:' + Identifica + ';', @ListaIdentifica) > 0");
                        comm.CommandText = sql.ToString();
                        comm.ExecuteNonQuery();

                        string WCargaDescarga = "";
                        string matricula = "";
                        // getCargaDescarga runs on comm inside the transaction and fills the
                        // load/unload text and the plate number by ref. Both then go to the
                        // header.
                        getCargaDescarga(comm, WArmaz, WServerData, WUtilizador, WAWVendGTransp_Cliente, true, true, ref WCargaDescarga, ref matricula);

                        // The fixed indexes 0 to 5 never go out of range here, because a shorter
                        // list was padded to six and a longer one left res set, which skips this
                        // block. tot_Total is passed in three positions of the header.
                        MeteNoMovCli(conn2, myTran2,
                            WAWVendGTransp_Cliente, WNome, WMorada, WLocalidade, WCodPostal, WDeferencia, WContribuinte, WData, WAWVendGTransp_Tipo, WNumber, WAno, WVendedor, 0, WDocDate,
                            0, 0, tot_Incidencia, tot_Valor, tot_Total, tot_Total, tot_Total, "NA", "FC", WPagaComo,
                            mTotaisIva[0].Incidencia, mTotaisIva[1].Incidencia, mTotaisIva[2].Incidencia, mTotaisIva[3].Incidencia, mTotaisIva[4].Incidencia, mTotaisIva[5].Incidencia,
                            mTotaisIva[0].Desconto, mTotaisIva[1].Desconto, mTotaisIva[2].Desconto, mTotaisIva[3].Desconto, mTotaisIva[4].Desconto, mTotaisIva[5].Desconto,
                            mTotaisIva[0].Valor, mTotaisIva[1].Valor, mTotaisIva[2].Valor, mTotaisIva[3].Valor, mTotaisIva[4].Valor, mTotaisIva[5].Valor,
                            mTotaisIva[0].Taxa, mTotaisIva[1].Taxa, mTotaisIva[2].Taxa, mTotaisIva[3].Taxa, mTotaisIva[4].Taxa, mTotaisIva[5].Taxa,
                            mTotaisIva[0].Tabela, mTotaisIva[1].Tabela, mTotaisIva[2].Tabela, mTotaisIva[3].Tabela, mTotaisIva[4].Tabela, mTotaisIva[5].Tabela,
                            "", "", WCambioDef, 1, WUtilizador, WServerData, tot_Desconto, WCargaDescarga, matricula, 0,
                            "", "", "", WCTotal, WPdTotal, WAWEuro,
                            0, 0, 0, 0, 0, 0, "000", "", WPais, 0, 0, 0,
                            WHash, npHash, WHashControl, thisVersion, "", 0,
                            mTotaisIva[0].MotivoIse, mTotaisIva[1].MotivoIse, mTotaisIva[2].MotivoIse,
                            mTotaisIva[3].MotivoIse, mTotaisIva[4].MotivoIse, mTotaisIva[5].MotivoIse,
                            WClienteIRS, WTipoRetencao, WMotivoRetencao, cae_Emp,
                            WIvaIseRegiao, "NA",
                            true, true,
                            WArmaz, WTipMovIVencimento, WQRCode_AnoIniValidaSeries);

                        // devolvido is created outside the reporting block because the last-guide
                        // update below reads its ReturnCode and ReturnMessage whatever the
                        // reporting mode.
                        ElsifWsClientLib.cDadosTransp_Ret devolvido = new ElsifWsClientLib.cDadosTransp_Ret();
                        // cmd2 is configured only in reporting mode 2. There it reads the report
                        // data and stores the reply within the transaction.
                        SqlCommand cmd2 = new SqlCommand();

                        // In reporting mode 2 the guide is sent to the tax authority inside the
                        // open transaction, before the commit.
                        if (modoReporte == 2)
                        {
                            // myReport collects the lines through DocTransp_AppendLine in the read
                            // loop below and sends them in the RegistaDocTransp2023 call.
                            CAT_Sr myReport = new CAT_Sr();
                            // These checks switch the call to test mode. The second check also
                            // replaces the company tax number used for the report.
                            if (ContribuinteEmpresa.Equals("999999990"))
                            {
                                WModoTeste = true;
                            }
                            if (password.Equals("PASSWORD_PLACEHOLDER"))
                            {
                                WModoTeste = true;
                                ContribuinteEmpresa = "299999998";
                            }
                            // The timeout is the ParamGeral web timeout, 0 when that row was
                            // missing.
                            myReport.SetRequestTimeOut(cmdTimeOut);
                            string CompFirstPublicKey = "";
                            try
                            {
                                // A licence or certificate failure is ignored, and the report then
                                // uses the values already held in WAwatch and WCompewrl.
                                FenraTroLic myMy = new FenraTroLic();
                                // If the licence lookup throws, CompFirstPublicKey stays empty and
                                // is passed like that to the certificate updates.
                                LicencasMan.Licenca_File myFile = myMy.LicInfo(eurLicModulo.Transportes, licsrv, licuid, licpwd);
                                CompFirstPublicKey = myFile.Lic.HaspId;
                            }
                            catch { }

                            // The first certificate update targets the trusted-people store and
                            // sets WAwatch. The store variable is then switched to the personal
                            // store for the next two updates.
                            CertStore store = CertStore.certTrustedPeople;

                            CAt myAT = new CAt();
                            try
                            {
                                string retorno = myAT.Update_Certificado(ref store, "ChaveCifraPublicaAT", "", "WelraNor",
                                    "EuroUpdates", licsrv, licuid, licpwd, true, CompFirstPublicKey);
                                WAwatch = retorno;
                            }
                            catch { }

                            store = CertStore.certMy;
                            try
                            {
                                string retorno = myAT.Update_Certificado(ref store, "ElsifWS_AT",
                                    MainMod.td.Decrypt(MainMod.at_cert_p), "WelraNor",
                                    "EuroUpdates", licsrv, licuid, licpwd, true, CompFirstPublicKey);
                                WCompewrl = retorno;
                            }
                            catch { }
                            // This test-mode update has no try around it. A failure here reaches
                            // the outer catch, the transaction is rolled back in finally and an
                            // exp_ message is returned.
                            if (WModoTeste)
                            {
                                string retorno = myAT.Update_Certificado(ref store, "TesteWebservice",
                                   "TESTEwebservice", "WelraNor",
                                   "EuroUpdates", licsrv, licuid, licpwd, true, CompFirstPublicKey);
                                WCompewrl = retorno;
                            }

                            sql = new StringBuilder();
                            // The report data is read back through the transaction, because the
                            // header, transport data and lines written above are not yet
                            // committed. The inner join on DadosTransporte means that without
                            // transport data no lines are read.
                            sql.AppendLine("Select isnull(MovCliente.NumDocAT,'') as NumDocAT, MovCliente.NumRegisto as NumRegMov, MovCliente.Contribuinte, MovCliente.Descricao, MovCliente.DataSys, MovCliente.Matricula, MovCliente.Data, MovCliente.ATDocCodeID, MovCliente.VersaoApp, ");
                            sql.AppendLine("MovCliente.Morada as Terc_Morada, MovCliente.Local as Terc_Local, MovCliente.CodPostal as Terc_CodPost, ");
                            sql.AppendLine("MovCliente.Pais as Terc_Pais, ");
                            sql.AppendLine("DadosTransporte.Data_Inicio, DadosTransporte.Hora_Inicio, ");
                            sql.AppendLine("DadosTransporte.Data_Fim, DadosTransporte.Hora_Fim, ");
                            sql.AppendLine("IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada, IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade, ");
                            sql.AppendLine("IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal, IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais, ");
                            sql.AppendLine("IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada, IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade, ");
                            sql.AppendLine("IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal, IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais, ");
                            sql.AppendLine("MovProduto.Descricao as Pro_Desc, MovProduto.QuantNormal as Pro_Quant, MovProduto.Unidade as Pro_Uni, MovProduto.Preco as Pro_Preco, MovProduto.GuiaRef as Pro_GuiaRef,  ");
                            sql.AppendLine("IsNull(MovCliente.ATCUD,'') as ATCUD ");
                            sql.AppendLine("from MovCliente With (NoLock) ");
                            sql.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
                            sql.AppendLine("Inner Join DadosTransporte on DadosTransporte.Tipo = MovCliente.Tipo and DadosTransporte.Numero = MovCliente.Numero and DadosTransporte.Ano = MovCliente.Ano ");
                            // Lines are matched by the type, number and year that the closing
                            // update set earlier in this transaction, so that update must run
                            // before this read.
                            sql.AppendLine("Inner Join MovProduto on MovProduto.Tipo = MovCliente.Tipo and MovProduto.Numero = MovCliente.Numero and MovProduto.Ano = MovCliente.Ano ");
                            sql.AppendLine("and MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano= @Ano  ");
                            // Ordering by NumRegisto sends the lines in the order they were
                            // inserted.
                            sql.AppendLine("Order By MovProduto.NumRegisto ");
                            cmd2.Connection = conn2;
                            cmd2.CommandTimeout = MainMod.cmdTimeout;
                            cmd2.Transaction = myTran2;
                            cmd2.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = WAWVendGTransp_Tipo;
                            cmd2.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = WNumber;
                            cmd2.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = WAno;
                            cmd2.CommandText = sql.ToString();
                            string Carga_Morada = "";
                            string Carga_Localidade = "";
                            string Carga_CodPostal = "";
                            string Carga_Pais = "";
                            string Descarga_Morada = "";
                            string Descarga_Localidade = "";
                            string Descarga_CodPostal = "";
                            string Descarga_Pais = "";
                            string WInicioTrans = "";
                            string WFimTrans = "";
                            string Matricula = "";
                            string MDocAT = "";
                            string MATCUD = "";

                            SqlDataReader mExcrs = cmd2.ExecuteReader();
                            // The header and transport columns are overwritten on every row, so
                            // after the loop they hold the values of the last row read. With no
                            // row they stay empty, and the address check below rolls back.
                            while (mExcrs.Read())
                            {
                                Carga_Morada = mExcrs["Carga_Morada"].ToString();
                                Carga_Localidade = mExcrs["Carga_Localidade"].ToString();
                                Carga_CodPostal = mExcrs["Carga_CodPostal"].ToString();
                                Carga_Pais = mExcrs["Carga_Pais"].ToString();
                                Descarga_Morada = mExcrs["Descarga_Morada"].ToString();
                                Descarga_Localidade = mExcrs["Descarga_Localidade"].ToString();
                                Descarga_CodPostal = mExcrs["Descarga_CodPostal"].ToString();
                                Descarga_Pais = mExcrs["Descarga_Pais"].ToString();
                                Matricula = mExcrs["Matricula"].ToString();
                                MDocAT = mExcrs["NumDocAT"].ToString();
                                // NumDocAT and ATCUD default to empty through isnull, so a header
                                // without them sends empty values.
                                MATCUD = mExcrs["ATCUD"].ToString();
                                

                                // Start and end times are built as date + "T" + hh:mm + ":00". The
                                // end time is sent only when both its date and its hour are filled
                                // in.
                                WInicioTrans = mExcrs["Data_Inicio"].ToString() + "T" + mExcrs["Hora_Inicio"].ToString() + ":00";
                                if (mExcrs["Data_Fim"].ToString().Trim() != "" && mExcrs["Hora_Fim"].ToString().Trim() != "")
                                {
                                    WFimTrans = mExcrs["Data_Fim"].ToString() + "T" + mExcrs["Hora_Fim"].ToString() + ":00";
                                }
                                myReport.DocTransp_AppendLine(mExcrs["Pro_Desc"].ToString(),
                                    (double)MainMod.drdecimal(mExcrs["Pro_Quant"]), mExcrs["Pro_Uni"].ToString(), (double)MainMod.drdecimal(mExcrs["Pro_Preco"]),
                                    mExcrs["Pro_GuiaRef"].ToString());
                            }
                            mExcrs.Close();
                            mExcrs.Dispose();
                            // Every load and unload address field must be present. Otherwise the
                            // whole document, including the reserved number, is rolled back and
                            // the error is returned.
                            if (Carga_Morada.Trim().Length == 0 || Carga_Localidade.Trim().Length == 0 || Carga_CodPostal.Trim().Length == 0 || Carga_Pais.Trim().Length == 0
                                || Descarga_Morada.Trim().Length == 0 || Descarga_Localidade.Trim().Length == 0 || Descarga_CodPostal.Trim().Length == 0 || Descarga_Pais.Trim().Length == 0)
                            {
                                // The rollback leaves myTranStart true, but conn2 is closed before
                                // returning. The finally block then finds it not open and does not
                                // roll back again.
                                myTran2.Rollback();
                                conn2.Close();
                                conn2.Dispose();
                                res = "exp_Guia não gerada por dados de carga/descarga incompletos (Morada/Localidade/Cód. Postal/País)";
                                return res;
                            }
                            // The company, load, unload and client postal codes all pass through
                            // ValidaCodPost43 before the call, so the service receives them in the
                            // form that method produces.
                            CodPostEmp = MainMod.ValidaCodPost43(CodPostEmp);
                            Carga_CodPostal = MainMod.ValidaCodPost43(Carga_CodPostal);
                            Descarga_CodPostal = MainMod.ValidaCodPost43(Descarga_CodPostal);
                            WCodPostal = MainMod.ValidaCodPost43(WCodPostal);
                            // When real-time sending is switched off, the code -1500 is recorded
                            // instead of a reply.
                            if (transp_desativaTR == 0)
                            {
                                try
                                {
                                    // The call receives the company, the client, the load and
                                    // unload addresses, the start and end times and the ATCUD read
                                    // back above. WFimTrans is empty when the end date or hour is
                                    // missing.
                                    devolvido = myReport.RegistaDocTransp2023(WModoTeste, WCompewrl, WAwatch, subUtilizador, password, ContribuinteEmpresa, NomeEmp, MoradaEmp, LocalidadeEmp, CodPostEmp, PaisEmp,
                                        MDocAT, WData, null, "N", "GT", "C", WContribuinte, WNome, WMorada, WLocalidade, WCodPostal, WPais,
                                        Carga_Morada, Carga_Localidade, Carga_CodPostal, Carga_Pais,
                                        Descarga_Morada, Descarga_Localidade, Descarga_CodPostal, Descarga_Pais, WInicioTrans, WFimTrans, "", MATCUD
                                        );
                                } catch (Exception ex) {
                                    // A failure in the web call becomes code -1550, with the
                                    // exception message in both the message and the document id.
                                    // The guide is still committed.
                                    devolvido.ReturnCode = -1550;
                                    devolvido.ReturnMessage = ex.Message;
                                    devolvido.AtDocCodeID = ex.Message;
                                }
                            }
                            else
                            {
                                devolvido.ReturnCode = -1500;
                            }

                            // For example, a send that is switched off records -1500 and result
                            // -1, while a reply of -100 records result 1.
                            int result = 0;
                            // Codes 0 and -100 are recorded as a successful send. Every other code
                            // marks the send as failed.
                            if (devolvido.ReturnCode == -100)
                            {
                                result = 1;
                            }
                            else if (devolvido.ReturnCode == 0)
                            {
                                result = 1;
                            }
                            else
                            {
                                result = -1;
                            }

                            // Saft_Envio gets 1 or -1, and the code, message and document id from
                            // the reply go to the matching header columns of this guide.
                            sql = new StringBuilder();
                            sql.AppendLine("Update MovCliente Set Saft_Envio=@Envio, ");
                            sql.AppendLine("Saft_RetornoAT_Cod=@AtRetCode, ");
                            sql.AppendLine("Saft_RetornoAT_Desc=@AtRetDesc, ");
                            sql.AppendLine("ATDocCodeID=@AtDocCodeID ");
                            sql.AppendLine("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
                            cmd2.Parameters.Clear();
                            cmd2.Parameters.Add("@Envio", SqlDbType.Int).Value = result;
                            cmd2.Parameters.Add("@AtRetCode", SqlDbType.Int).Value = devolvido.ReturnCode;
                            cmd2.Parameters.Add("@AtRetDesc", SqlDbType.Text).Value = devolvido.ReturnMessage;
                            cmd2.Parameters.Add("@ATDocCodeID", SqlDbType.Text).Value = devolvido.AtDocCodeID;
                            cmd2.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = WAWVendGTransp_Tipo;
                            cmd2.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = WNumber;
                            cmd2.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = WAno;
                            cmd2.CommandText = sql.ToString();
                            cmd2.ExecuteNonQuery();


                        }

                        // comm is reused for the last-guide update. Its parameters are cleared and
                        // rebuilt because the closing updates left theirs in place.
                        comm.Parameters.Clear();
                        comm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = WAWVendGTransp_Tipo;
                        comm.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = WNumber;
                        comm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = WAno;
                        comm.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = WUtilizador;
                        // The last-guide fields store the authority's document id only on code 0.
                        // Otherwise they store the failure message, which is also the case when no
                        // report was attempted.
                        if (devolvido.ReturnCode == 0)
                        {
                            comm.Parameters.Add("@ATDocCodeID", SqlDbType.Text).Value = devolvido.AtDocCodeID;
                        }
                        else
                        {
                            comm.Parameters.Add("@ATDocCodeID", SqlDbType.Text).Value = string.Format("Documento não comunicado:\r\n{0}", devolvido.ReturnMessage);
                        }
                        sql = new StringBuilder();
                        // The MobilVet flag picks which set of last-guide columns on the user's
                        // UtilConfGeral row receives the type, number, year and reply.
                        if (WMobilVet)
                        {
                            sql.AppendLine("Update UtilConfGeral Set ");
                            sql.AppendLine("Vet_LastGuiaTipo = @Tipo, ");
                            sql.AppendLine("Vet_LastGuiaNumero = @Numero, ");
                            sql.AppendLine("Vet_LastGuiaAno = @Ano, ");
                            sql.AppendLine("Vet_LastGuiaAtDocCodeID=@ATDocCodeID ");
                            sql.AppendLine("Where Utilizador=@utilizador ");
                        }
                        else
                        {
                            sql.AppendLine("Update UtilConfGeral Set ");
                            sql.AppendLine("AWvendedor_LastGuiaTipo = @Tipo, ");
                            sql.AppendLine("AWvendedor_LastGuiaNumero = @Numero, ");
                            sql.AppendLine("AWvendedor_LastGuiaAno = @Ano, ");
                            sql.AppendLine("AWvendedor_LastGuiaAtDocCodeID=@ATDocCodeID ");
                            sql.AppendLine("Where Utilizador=@utilizador ");
                        }
                        comm.CommandText = sql.ToString();
                        comm.Connection = conn2;
                        comm.CommandTimeout = MainMod.cmdTimeout;
                        comm.Transaction = myTran2;
                        // Both variants write to the user's row with the same parameters, inside
                        // the transaction.
                        comm.ExecuteNonQuery();

                        // This hash step runs after the header, the report result and the
                        // last-guide fields are written, and before the commit, inside the same
                        // transaction.
                        GeraHashElsif_AntesWeFatLine(conn2, myTran2, MainMod.assembly,
                            "FC", WAWVendGTransp_Tipo, WNumber, WAno,
                            true, 0, thisVersion);

                        // The commit is the only point where the lines, the header, the hash and
                        // the tax-authority reply become visible together. Everything before it,
                        // including the per-line updates and the report result, is discarded if an
                        // exception reaches the finally block.
                        myTran2.Commit();
                        myTranStart = false;
                    }
                    else
                    {
                        // A pending error in res, from the VAT table count or a missing exemption
                        // reason, discards the lines already inserted.
                        myTran2.Rollback();
                        myTranStart = false;
                    }
                } else {

                    // With no eligible stock there is no document to number. The salesperson's
                    // last-guide fields are cleared instead, and that change is committed.
                    SqlCommand cmd3 = new SqlCommand();

                    sql = new StringBuilder();
                    if (WMobilVet) {
                        sql.AppendLine("Update UtilConfGeral Set ");
                        sql.AppendLine("Vet_LastGuiaTipo = '', ");
                        sql.AppendLine("Vet_LastGuiaNumero = '', ");
                        sql.AppendLine("Vet_LastGuiaAno = '', ");
                        sql.AppendLine("Vet_LastGuiaAtDocCodeID='' ");
                        sql.AppendLine("Where Utilizador=@utilizador ");
                    } else {
                        sql.AppendLine("Update UtilConfGeral Set ");
                        sql.AppendLine("AWvendedor_LastGuiaTipo = '', ");
                        sql.AppendLine("AWvendedor_LastGuiaNumero = '', ");
                        sql.AppendLine("AWvendedor_LastGuiaAno = '', ");
                        sql.AppendLine("AWvendedor_LastGuiaAtDocCodeID='' ");
                        sql.AppendLine("Where Utilizador = @utilizador ");
                    }
                    cmd3.CommandText = sql.ToString();
                    cmd3.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = WUtilizador;
                    cmd3.Connection = conn2;
                    cmd3.CommandTimeout = MainMod.cmdTimeout;
                    cmd3.Transaction = myTran2;
                    cmd3.ExecuteNonQuery();

                    // This commit also ends the transaction opened before the stock query. In this
                    // branch it holds no line inserts, since vemLinhas stays false only when no
                    // line reached LancLinhasMovPro.
                    myTran2.Commit();
                    myTranStart = false;
                }

                #endregion

            } catch (Exception Erro) {
                // Errors are returned as "exp_" plus the message. The open transaction is rolled
                // back in finally.
                res = string.Format("exp_{0}", Erro.Message);
            } finally {
                // Any error while closing is swallowed, so the method always reaches its return
                // with the res set above.
                try {

                    // conn and conn1 are only closed, with no rollback, because no transaction
                    // runs on them.
                    if (conn.State == ConnectionState.Open) {
                        conn.Close();
                    }
                    if (conn1.State == ConnectionState.Open) {
                        conn1.Close();
                    }
                    if (conn2.State == ConnectionState.Open) {
                        // myTranStart is cleared after every commit or rollback, so only a
                        // transaction interrupted by an exception is rolled back here.
                        if (myTran2 != null) {
                            if (myTranStart) {
                                myTran2.Rollback();
                            }
                        }
                        conn2.Close();
                    }
                } catch { }
            }
            // A ret_ message here means the lines were rolled back for missing exemption reasons.
            // An exp_ message comes from too many VAT tables, from the address check or from an
            // exception.
            return res;
        }
        
    }
}
