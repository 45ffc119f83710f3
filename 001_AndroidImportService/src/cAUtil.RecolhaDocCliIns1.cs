/*
 * Builds a local SQLite database with one product's sale data for one client and warehouse, and
 * returns that file as base64 text. It opens a SQL Server connection and gets a local SQLite
 * connection string and file path from CriaDBAutil_OL_Tables. It then gathers price, discount,
 * VAT, seller and stock settings through direct queries and FenraTroGest helpers, choosing among
 * them by the user's UtilConfGeral codes and any promotion found. Each stock row of the product
 * becomes a row in the local Produto table, with a zero-stock fallback row, and supporting lookup
 * tables are copied alongside. Caught failures come back as a string starting with "exp_" instead
 * of an exception.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Web.Configuration;
using System.Data.SQLite;
using System.Data;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region ValidaDados

        /// <summary>
        /// Returns either the base64 text of the finished SQLite file or an error string starting
        /// with "exp_". The four connection arguments are passed to MainMod.ConnStrManual for every
        /// SQL Server connection. cliente, produto and armazem select the data. utilizador selects
        /// the UtilConfGeral settings. A non-empty vendedor_pda overrides the seller. A non-empty
        /// identifica marks an existing line being edited. identifica and produto are trimmed
        /// directly, so they must not be null.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_Ins_1(string sqlServer, string dbName, string uid, string pwd, string tipomov, string cliente, string produto, string armazem, string utilizador, string vendedor_pda, string identifica)
        {
            // Stays empty until one of the exits fills it. On success it is the base64 file
            // content; after a caught failure it is "exp_" plus a table name and/or the exception
            // message.
            string result = "";
            // Despite its name this is a SQL Server connection. It carries the main query command
            // cmd, is handed to several objEG helpers, and is the source side of the CSQLSQLite
            // bulk copies. It is closed and disposed on every caught-error path and after the work
            // finishes.
            SqlConnection ConnStrSQLite = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception exp;
            //Abre Base de Dados e Query
            try
            {
                ConnStrSQLite.Open();
            }
            catch (Exception ex1)
            {
                exp = ex1;
                // A failed open returns at once, before any local file or path exists, so there is
                // nothing else to clean up.
                return string.Format("exp_{0}", exp.Message);
            }
            // The loop body runs again only when CriaDBAutil_OL_Tables reports "exp_exists". Every
            // other path leaves through break, which hands result to the final return, or through
            // an early return.
            while (true)
            {
                string path = "";
                string connstrl = "";
                // Returns either an "exp_" error or the connection string of the local SQLite
                // database. It sets path by ref to the file that is read back and deleted at the
                // end. The table-set name "recolhadoccli_ins_1" is passed through as given.
                connstrl = CriaDBAutil_OL_Tables(ConnStrSQLite, "recolhadoccli_ins_1", dbName, uid, ref path);
                if (connstrl.StartsWith("exp_"))
                {
                    // StartsWith is case-sensitive, so only a lowercase "exp_" prefix gets here.
                    // The ToLower comparison then also accepts a value such as "exp_Exists". That
                    // value retries with fresh path and connection-string values.
                    if (connstrl.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    // Any other creation error is returned unchanged after closing the SQL Server
                    // connection. No SQLite connection has been made yet.
                    ConnStrSQLite.Close();
                    ConnStrSQLite.Dispose();
                    return connstrl;
                }
                else
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = ConnStrSQLite;
                    // Connection to the freshly created local file. Every Insert below runs
                    // through cmd2 on this connection, and it must be closed before the file is
                    // read at the end.
                    SQLiteConnection ConnStrSQLiteLocal = new SQLiteConnection(connstrl);
                    //Abre Base de Dados e Query
                    try
                    {
                        ConnStrSQLiteLocal.Open();
                    }
                    catch (Exception ex1)
                    {
                        exp = ex1;
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();
                        result = string.Format("exp_{0}", exp.Message);
                        // break leaves the loop with result set, so the method returns the error
                        // through the final return statement.
                        break;
                    }
                    SQLiteCommand cmd2 = new SQLiteCommand();
                    cmd2.Connection = ConnStrSQLiteLocal;
                    try
                    {
                        // Turning off the rollback journal and synchronous writes makes SQLite
                        // skip journaling and disk syncs. This lets the many single-row inserts
                        // that follow run without per-insert flushing.
                        cmd2.CommandText = "PRAGMA journal_mode = OFF";
                        cmd2.ExecuteNonQuery();
                        cmd2.CommandText = "PRAGMA synchronous = 0";
                        cmd2.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        exp = ex;
                        cmd2.Dispose();
                        ConnStrSQLiteLocal.Close();
                        ConnStrSQLiteLocal.Dispose();
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();

                        result = string.Format("exp_{0}", exp.Message);
                        // Same exit shape as the open failure above, but both commands and both
                        // connections are released first.
                        break;
                    }

                    //abrir conn
                    SqlConnection cnn = new SqlConnection();
                    // cnn is a second SQL Server connection that stays closed between uses. Every
                    // helper call that needs it is wrapped in Open/Close. Opening it while it is
                    // already open would throw, so each Open below must be paired with a Close
                    // before the next.
                    cnn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                    //abrir conn
                    SqlConnection sqlConn = new SqlConnection();
                    sqlConn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                    // sqlConn is opened here and stays open until the OutUnidades error paths or
                    // the final cleanup close it.
                    sqlConn.Open();
                    SqlTransaction transacao = null;
                    // A non-empty identifica means an existing MovProduto line is being edited. A
                    // transaction is begun on sqlConn and the update command is bound to it.
                    if (identifica.Trim().Length > 0)
                    {
                        SqlCommand cmdUpd = new SqlCommand();
                        cmdUpd.CommandText = "Update MovProduto Set QuantNormal=0 Where identifica=@identifica";
                        transacao = sqlConn.BeginTransaction();
                        cmdUpd.Transaction = transacao;
                    }
                    FenraTroGest objEG = new FenraTroGest();
                    // objEG is initialised with the same credentials and the user code. It is
                    // reused for every price, discount, date and stock helper below.
                    objEG.Init(sqlServer, dbName, uid, pwd, utilizador, "");


                    // The user's maximum discounts for this client and product.
                    // UtilizadorDescontosMax fills them by ref, and they are written to
                    // MaxDesconto1 to MaxDesconto3 of every Produto row.
                    decimal utilVd1, utilVd2, utilVd3;
                    utilVd1 = 0;
                    utilVd2 = 0;
                    utilVd3 = 0;

                    cnn.Open();

                    // The server's date, not the local clock, drives the composition date window,
                    // the promotion lookup and the dates passed on below.
                    DateTime DataSist = MainMod.drDateTime(objEG.Get_DataSysServer(cnn));

                    objEG.UtilizadorDescontosMax(cnn, utilizador, cliente, produto, ref utilVd1, ref utilVd2, ref utilVd3);
                    // AfectaStk code of the movement type. "NA" later switches stock control off,
                    // and "S-" lets rows with zero or negative stock through.
                    string AfectaSTOK = objEG.ResultaCampo("TabTipoMov", "AfectaStk", "Codigo", tipomov, "", cnn).ToString();

                    // The yyyy-MM-dd layout sorts the same as the date itself. That is what lets
                    // the composicao query compare it with DataInicial and Datafinal as plain
                    // strings.
                    string dataServidor = DataSist.ToString("yyyy-MM-dd");
                    string horaServidor = DataSist.ToString("HH:mm");

                    // Result of MainMod.MovimentaProdutoCliente for this pair. It is written as 1
                    // or 0 into Movimenta_ClienteProdutos of each Produto row.
                    Boolean MovimentaProdutoCliente = MainMod.MovimentaProdutoCliente(cnn, cliente, produto);

                    // Closed again so that the later Open calls on cnn do not find it already
                    // open.
                    cnn.Close();

                    // Parts of the product code filled by ConverteCodigoProduto654321. They stay
                    // empty when produto is blank or the helper leaves them unchanged.
                    string dbLote;
                    string dbEstacao;
                    string dbSexo;
                    string dbReferencia;
                    string dbModelo;
                    string dbTamanho;
                    string dbComprimento;
                    string dbCor;
                    string dbFornece;

                    dbLote = "";
                    dbEstacao = "";
                    dbSexo = "";
                    dbReferencia = "";
                    dbModelo = "";
                    dbComprimento = "";
                    dbTamanho = "";
                    dbCor = "";
                    dbFornece = "";

                    // Set by the conversion. When true, the stock query below is narrowed to the
                    // exact lot and reference parts returned with it. The two CodBarras values are
                    // copied unchanged into every Produto row.
                    bool dbDesdobraCodigo = false;
                    int dbCodBarras_ActivaQuant = 0;
                    decimal dbCodBarras_Quant = 0;

                    if (produto.Trim().Length > 0)
                    {
                        // produto is replaced by the converted code. Every later query, helper
                        // call and the fallback Produto row use this value, not the one received.
                        produto = FenraTroGest.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, produto, ref dbLote, ref dbEstacao, ref dbSexo, ref dbReferencia, ref dbModelo, ref dbTamanho, ref dbComprimento, ref dbCor, ref dbFornece, ref dbDesdobraCodigo, ref dbCodBarras_ActivaQuant, ref dbCodBarras_Quant);
                    }

                    StringBuilder sqlselect = new StringBuilder();
                    StringBuilder sqlinsert = new StringBuilder();

                    // Dados Produto
                    decimal Strprecol = 0;
                    decimal PrecoVenda1 = 0;
                    decimal PrecoVenda2 = 0;
                    decimal PrecoVenda3 = 0;
                    decimal PrecoVenda4 = 0;
                    decimal PrecoVenda5 = 0;
                    decimal PrecoVenda6 = 0;
                    decimal PrecoVenda7 = 0;
                    decimal DescVend1 = 0;
                    decimal DescVend2 = 0;
                    decimal DescVend3 = 0;
                    string Ivatabela = "";
                    string UnidadeVend = "";
                    string prodVendedor = "";
                    string VendProd = "";
                    int CtrlExist = 0;
                    int prodDiversos = 0;
                    int prodOU = 0;
                    int prodServ = 0;
                    decimal ClientIrsTaxa = 0;
                    string DataLimiteLote = "";
                    decimal ClientDesconto1 = 0;
                    decimal ClientDesconto2 = 0;
                    decimal ClientDesconto3 = 0;
                    decimal Desconto1 = 0;
                    decimal Desconto2 = 0;
                    decimal Desconto3 = 0;
                    int ClientIrs = 0;
                    string ClientVend = "";
                    decimal PrecoLote = 0;
                    int ComboProduto_Medio = 0;
                    int PrecoVigora = 0;
                    decimal PrecoIVA = 0;
                    int TaxaModo = 0;
                    string ProdutoDescricao = "";
                    decimal ivataxa = 0;
                    // Defaults used when the product row is missing: stock movement on (1), two
                    // price decimals, lot formula 3 and manufacturing/validity date control on.
                    // These are written to Produto exactly as set unless the product query
                    // overrides them.
                    int prodAfectaStk = 1;
                    int CasaDecPrecoVenda = 2;

                    string prodOutUnidades = "";

                    int prodInibirMensagemAviso = 0;

                    int prodProdutoReferencias = 0;

                    string prodProduto_SAFT_SerialNumber = "";
                    string prodProduto_SAFT_SerialNumberT = "";

                    int prodFormulaLote = 3;

                    int prodControlaDataValidade_Fabrico = 1;
                    int prodMedic = 0;
                    int prodDispositivoMedic = 0;
                    int prodDispositivoMedicRepeteSerie = 0;

                    int prodMedic_AplicaMC = 0;
                    int prodMedic_AplicaMCF = 0;
                    int prodMedic_Guarda_MCF = 0;



                    decimal prodPrecoVendaArm = 0;
                    decimal prodPrecoVendaArmPVP = 0;
                    decimal prodPrecoVendaArmPVPMax = 0;
                    string prodMedicComparticipado = "";
                    decimal prodIvaTaxaCompra = 0;
                    decimal prodMultiplosUnidade = 0;

                    // Takes the unit code of the product's most recent movement in this warehouse,
                    // the highest NumRegisto. prodOutUnidades stays empty when there is none.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                    cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    cmd.Parameters.Add("@armazem", System.Data.SqlDbType.VarChar, 3).Value = armazem;
                    SqlDataReader drOutuOrigem = cmd.ExecuteReader();
                    if (drOutuOrigem.Read())
                    {
                        prodOutUnidades = drOutuOrigem["OutuniCod"].ToString();
                    }
                    drOutuOrigem.Close();
                    cmd.Parameters.Clear();
                    // Finds a composition entry that is active on the server date or has both
                    // dates empty. It must also apply to this warehouse or to all warehouses, and
                    // only the first row returned is used.
                    cmd.CommandText = "select PrecoVigora,valorfinal,InibirMensagemAviso,ArmazensConsiderar,QtyCtrl from composicao with (nolock) " +
                            "where produto=@produto " +
                            " and ((DataInicial<=@data and Datafinal>=@data) or (DataInicial='' and Datafinal=''))" +
                            " and (armazensconsiderar like @armazem  or isnull(armazensconsiderar,'')='') ";
                    cmd.Parameters.Add("@produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    cmd.Parameters.Add("@data", System.Data.SqlDbType.VarChar, 10).Value = dataServidor;
                    // ArmazensConsiderar is matched as a semicolon-terminated list. For warehouse
                    // 01 the pattern is %01;%, which matches a list such as 03;01; but not 010;.
                    cmd.Parameters.Add("@armazem", System.Data.SqlDbType.VarChar, 10).Value = string.Format("%{0};%", armazem);
                    SqlDataReader drComboListas = cmd.ExecuteReader();
                    if (drComboListas.Read())
                    {
                        // ComboProduto_Medio = 1 marks the product as a composition. It is written
                        // as ProdutoComposicao, and with PrecoVigora 0 it makes valorfinal replace
                        // the table price further down.
                        ComboProduto_Medio = 1;
                        prodInibirMensagemAviso = MainMod.drint(drComboListas["InibirMensagemAviso"]);
                        PrecoVigora = MainMod.drint(drComboListas["precovigora"]);
                        PrecoIVA = MainMod.drdecimal(drComboListas["valorfinal"]);
                    }
                    drComboListas.Close();
                    //Acha dados produto
                    Boolean foundArtigos = false;
                    cmd.Parameters.Clear();
                    StringBuilder sqlsel = new StringBuilder();
                    // The left join on TabSituacao keeps products whose situation has no
                    // TabSituacao row. Movimenta then comes back as null and passes through
                    // MainMod.drint.
                    sqlsel.AppendLine("Select TabSituacao.Movimenta, Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, ");
                    sqlsel.AppendLine("Produtos.descricao, Produtos.TaxaIRS, Produtos.Servico, Produtos.OutUnidades, Produtos.IvaTabVenda, ");
                    sqlsel.AppendLine("Produtos.IvaTaxaVenda, Produtos.DescontoVenda1, Produtos.DescontoVenda2, Produtos.DescontoVenda3, ");
                    sqlsel.AppendLine("Produtos.PrecoVenda1,Produtos.PrecoVenda2,Produtos.PrecoVenda3, Produtos.PrecoVenda4, Produtos.PrecoVenda5, Produtos.PrecoVenda6, Produtos.PrecoVenda7, ");
                    sqlsel.AppendLine("Produtos.UnidadeVenda, Produtos.VendedorHabitual, Produtos.CtrlExistencia, isnull(Produtos.SAFT_SerialNumber,'') as SAFT_SerialNumber, ");
                    sqlsel.AppendLine("isnull(Produtos.SAFT_SerialNumberT,'') as SAFT_SerialNumberT, Produtos.Medic, Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, ");
                    sqlsel.AppendLine("Produtos.Medic_AplicaMC, Produtos.Medic_AplicaMCF, Produtos.Medic_Guarda_MCF, Produtos.PrecoVendaArm, Produtos.PrecoVendaArmPVP, Produtos.PrecoVendaArmPVPMax, Produtos.MedicComparticipado, Produtos.IvaTaxaCompra ");
                    sqlsel.AppendLine(", Produtos.Referencia as ProdutoReferencias, Produtos.MultiplosUnidade ");
                    sqlsel.AppendLine("from Produtos with(nolock) ");
                    sqlsel.AppendLine("Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao ");
                    sqlsel.AppendLine("Where Produtos.Codigo=@codigo");
                    cmd.CommandText = sqlsel.ToString();
                    cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    SqlDataReader drArtigos = cmd.ExecuteReader();
                    if (drArtigos.Read())
                    {
                        foundArtigos = true;
                        PrecoVenda1 = MainMod.drdecimal(drArtigos["PrecoVenda1"]);
                        PrecoVenda2 = MainMod.drdecimal(drArtigos["PrecoVenda2"]);
                        PrecoVenda3 = MainMod.drdecimal(drArtigos["PrecoVenda3"]);
                        PrecoVenda4 = MainMod.drdecimal(drArtigos["PrecoVenda4"]);
                        PrecoVenda5 = MainMod.drdecimal(drArtigos["PrecoVenda5"]);
                        PrecoVenda6 = MainMod.drdecimal(drArtigos["PrecoVenda6"]);
                        PrecoVenda7 = MainMod.drdecimal(drArtigos["PrecoVenda7"]);
                        DescVend1 = MainMod.drdecimal(drArtigos["DescontoVenda1"]);
                        DescVend2 = MainMod.drdecimal(drArtigos["DescontoVenda2"]);
                        DescVend3 = MainMod.drdecimal(drArtigos["DescontoVenda3"]);
                        Ivatabela = drArtigos["IvaTabVenda"].ToString();
                        UnidadeVend = drArtigos["UnidadeVenda"].ToString();
                        VendProd = drArtigos["VendedorHabitual"].ToString();
                        // This value is overwritten a few lines below by CtrlExistenciaProduto, so
                        // the column read here does not reach the Produto table.
                        CtrlExist = MainMod.drint(drArtigos["CtrlExistencia"]);
                        prodOU = MainMod.drint(drArtigos["OutUnidades"]);
                        prodServ = MainMod.drint(drArtigos["Servico"]);
                        ClientIrsTaxa = MainMod.drdecimal(drArtigos["TaxaIRS"]);
                        ProdutoDescricao = drArtigos["Descricao"].ToString();
                        prodAfectaStk = MainMod.drint(drArtigos["Movimenta"]);
                        prodFormulaLote = MainMod.drint(drArtigos["FormulaLote"]);
                        prodControlaDataValidade_Fabrico = MainMod.drint(drArtigos["ControlaDataValidade_Fabrico"]);
                        prodProduto_SAFT_SerialNumber = drArtigos["SAFT_SerialNumber"].ToString();
                        prodProduto_SAFT_SerialNumberT = drArtigos["SAFT_SerialNumberT"].ToString();
                        prodMedic = MainMod.drint(drArtigos["Medic"]);
                        prodDispositivoMedic = MainMod.drint(drArtigos["DispositivoMedic"]);
                        prodDispositivoMedicRepeteSerie = MainMod.drint(drArtigos["DispositivoMedicRepeteSerie"]);

                        prodMedic_AplicaMC = MainMod.drint(drArtigos["Medic_AplicaMC"]);
                        prodMedic_AplicaMCF = MainMod.drint(drArtigos["Medic_AplicaMCF"]);
                        prodMedic_Guarda_MCF = MainMod.drint(drArtigos["Medic_Guarda_MCF"]);
                        prodPrecoVendaArm = MainMod.drdecimal(drArtigos["PrecoVendaArm"]);
                        prodPrecoVendaArmPVP = MainMod.drdecimal(drArtigos["PrecoVendaArmPVP"]);
                        prodPrecoVendaArmPVPMax = MainMod.drdecimal(drArtigos["PrecoVendaArmPVPMax"]);
                        prodMedicComparticipado = drArtigos["MedicComparticipado"].ToString();
                        prodIvaTaxaCompra = MainMod.drdecimal(drArtigos["IvaTaxaCompra"]);

                        prodProdutoReferencias = MainMod.drint(drArtigos["ProdutoReferencias"]);
                        prodMultiplosUnidade = MainMod.drdecimal(drArtigos["MultiplosUnidade"]);

                    }
                    drArtigos.Close();

                    // A non-empty VAT table returned for the client replaces the product's sale
                    // VAT table. An empty one keeps the product's table.
                    string clteivatab = objEG.ClientesTabIva(ConnStrSQLite, cliente, Ivatabela, armazem);
                    if (clteivatab.Trim().Length > 0)
                    {
                        Ivatabela = clteivatab;
                    }

                    //IVA
                    cmd.Parameters.Clear();
                    // Taxa is the percentage rate. Incluido = 1 means prices already include VAT
                    // and drives the PrecoVendaSemIva calculation. Both stay 0 when the table code
                    // is unknown.
                    cmd.CommandText = "Select Taxa,Incluido from TabIva Where Codigo=@Codigo";
                    cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 2).Value = Ivatabela;
                    SqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        ivataxa = MainMod.drdecimal(dr["Taxa"]);
                        TaxaModo = MainMod.drint(dr["incluido"]);
                    }
                    dr.Close();

                    //Acha dados cliente
                    cmd.Parameters.Clear();
                    // Client seller, IRS flag and default discounts. They are used only when
                    // UtilConfGeral chooses them or the client IRS fields are written.
                    cmd.CommandText = "Select ClienteIRS, Vendedor, Desconto1, Desconto2, Desconto3 from Clientes with(nolock) where Codigo=@codigo ";
                    cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 10).Value = cliente;
                    SqlDataReader drClientes = cmd.ExecuteReader();
                    if (drClientes.Read())
                    {
                        ClientVend = drClientes["Vendedor"].ToString();
                        ClientIrs = MainMod.drint(drClientes["clienteirs"]);
                        ClientDesconto1 = MainMod.drdecimal(drClientes["Desconto1"]);
                        ClientDesconto2 = MainMod.drdecimal(drClientes["Desconto2"]);
                        ClientDesconto3 = MainMod.drdecimal(drClientes["Desconto3"]);
                    }
                    drClientes.Close();
                    //settings
                    cmd.Parameters.Clear();
                    // Only the first ParamGeral row is read. produto is compared trimmed with both
                    // ProdDiversos codes, and a match makes this a miscellaneous product.
                    cmd.CommandText = "Select CasaDecPreco, ControlaQuant,ProdDiversos, ProdDiversos2 from ParamGeral ";
                    SqlDataReader drParamGeral = cmd.ExecuteReader();

                    if (drParamGeral.Read())
                    {
                        if (drParamGeral["ProdDiversos"].ToString().Trim().Equals(produto.Trim()) || drParamGeral["ProdDiversos2"].ToString().Trim().Equals(produto.Trim()))
                        {
                            prodDiversos = 1;
                        }

                        CasaDecPrecoVenda = MainMod.drint(drParamGeral["CasaDecPreco"]);
                    }
                    drParamGeral.Close();
                    // Stock control is decided by CtrlExistenciaProduto for this warehouse. A
                    // movement type with AfectaStk "NA" forces it off whatever the helper says.
                    if (objEG.CtrlExistenciaProduto(ConnStrSQLite, produto, armazem))
                    {
                        CtrlExist = 1;
                    }
                    else
                    {
                        CtrlExist = 0;
                    }
                    if (AfectaSTOK.Equals("NA"))
                    {
                        CtrlExist = 0;
                    }

                    //PRODUTOS DIVERSOS
                    decimal prodPrecoCompra = 0;
                    decimal prodPrecoCusto = 0;
                    // Purchase and cost prices are looked up only for miscellaneous products.
                    // Other products get 0 in PrecoCompra and PrecoCusto.
                    if (prodDiversos == 1)
                    {
                        prodPrecoCompra = objEG.GetPrecoProduto(ConnStrSQLite, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCOMPRA, produto, "", "", "", false);
                        prodPrecoCusto = objEG.GetPrecoProduto(ConnStrSQLite, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCUSTO, produto, "", "", "", false);
                    }

                    //EXISTENCIAS
                    string TabStkNeg = "";
                    string StkVendas = "";
                    int canBaixaLotesExpirados = 0;
                    cmd.Parameters.Clear();
                    // Per-user settings. Precario picks the price table: P uses the user's Pvp
                    // column, D uses table 1 and C uses the client's PrecoStock. Descontos picks
                    // the discounts: C client, P product, T tabled or Z by threshold. VendDef
                    // picks the seller. With no row for the user, no table is chosen and the price
                    // stays 0.
                    cmd.CommandText = "select NaoPermiteLanLoteExpirado,Precario, Pvp,Descontos, VendDef, VendedorUtil from UtilConfGeral with(nolock) where utilizador=@utilizador ";
                    cmd.Parameters.Add("@utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;
                    SqlDataReader dr1 = cmd.ExecuteReader();
                    if (dr1.Read())
                    {
                        //preco
                        canBaixaLotesExpirados = MainMod.drint(dr1["NaoPermiteLanLoteExpirado"]);
                        // The Descontos code is kept here. It is overwritten with "Z" only when it
                        // already is "Z", so the threshold discount step after the price choice
                        // sees the user's code.
                        StkVendas = dr1["Descontos"].ToString();
                        if (dr1["Precario"].ToString().Equals("P"))
                        {
                            TabStkNeg = dr1["Pvp"].ToString();
                        }
                        if (dr1["Precario"].ToString().Equals("D"))
                        {
                            TabStkNeg = "1";
                        }
                        if (dr1["Precario"].ToString().Equals("C"))
                        {
                            // cnn is closed at this point, so it is opened just for this lookup
                            // and closed right after.
                            cnn.Open();
                            TabStkNeg = objEG.ResultaCampo("Clientes", "PrecoStock", "Codigo", cliente, "", cnn).ToString();
                            cnn.Close();
                        }

                        //descontos
                        if (dr1["Descontos"].ToString().Equals("C"))
                        {
                            Desconto1 = ClientDesconto1;
                            Desconto2 = ClientDesconto2;
                            Desconto3 = ClientDesconto3;
                        }
                        if (dr1["Descontos"].ToString().Equals("P"))
                        {
                            Desconto1 = DescVend1;
                            Desconto2 = DescVend2;
                            Desconto3 = DescVend3;
                        }
                        if (dr1["Descontos"].ToString().Equals("T"))
                        {
                            cnn.Open();
                            objEG.DescontoTabelado(cnn, cliente, produto, ref Desconto1, ref Desconto2, ref Desconto3);
                            cnn.Close();
                        }
                        if (dr1["Descontos"].ToString().Equals("Z"))
                        {
                            StkVendas = "Z";
                        }
                        //vendedor
                        if (dr1["VendDef"].ToString().Equals("C"))
                        {
                            prodVendedor = ClientVend;
                        }
                        if (dr1["VendDef"].ToString().Equals("P"))
                        {
                            prodVendedor = VendProd;
                        }
                        if (dr1["VendDef"].ToString().Equals("U"))
                        {
                            prodVendedor = dr1["VendedorUtil"].ToString();
                        }

                        // A seller sent from the device wins over the VendDef choice. This happens
                        // only when the user has a UtilConfGeral row, since the check sits inside
                        // that branch.
                        if (vendedor_pda.Trim().Length > 0)
                        {
                            prodVendedor = vendedor_pda;
                        }
                    }
                    dr1.Close();

                    // Maps the chosen table number to a price and records it in ProdutoPreco. For
                    // example Precario "P" with Pvp "3" gives PrecoVenda3 and prodTabVenda 3. Any
                    // value other than "1" to "7" leaves both at 0.
                    int prodTabVenda = 0;
                    if (TabStkNeg == "1")
                    {
                        prodTabVenda = 1;
                        Strprecol = PrecoVenda1;
                    }
                    else if (TabStkNeg == "2")
                    {
                        prodTabVenda = 2;
                        Strprecol = PrecoVenda2;

                    }
                    else if (TabStkNeg == "3")
                    {
                        prodTabVenda = 3;
                        Strprecol = PrecoVenda3;

                    }
                    else if (TabStkNeg == "4")
                    {
                        prodTabVenda = 4;
                        Strprecol = PrecoVenda4;

                    }
                    else if (TabStkNeg == "5")
                    {
                        prodTabVenda = 5;
                        Strprecol = PrecoVenda5;

                    }
                    else if (TabStkNeg == "6")
                    {
                        prodTabVenda = 6;
                        Strprecol = PrecoVenda6;

                    }
                    else if (TabStkNeg == "7")
                    {
                        prodTabVenda = 7;
                        Strprecol = PrecoVenda7;
                    }
                    // For an active composition whose PrecoVigora is 0, the composition's
                    // valorfinal replaces the table price chosen above.
                    if (ComboProduto_Medio == 1)
                    {
                        if (PrecoVigora == 0)
                        {
                            Strprecol = PrecoIVA;
                        }

                    }
                    // The threshold discount takes the price just chosen, so this step has to
                    // follow the table and composition choices. It fills Desconto1 to Desconto3 by
                    // ref.
                    if (StkVendas == "Z")
                    {
                        cnn.Open();
                        objEG.DescontoPatamar(cnn, "C", cliente, produto, Strprecol, tipomov, ref Desconto1, ref Desconto2, ref Desconto3);
                        cnn.Close();

                    }
                    //promocoes de preco
                    string Promocao = "N";
                    decimal PrecoPromocao = 0;
                    decimal DescPromocao1 = 0;
                    decimal DescPromocao2 = 0;
                    decimal DescPromocao3 = 0;
                    decimal DescValorPromocaoReal = 0;
                    string TipoPromocao = "";
                    string ObsLnh = "";
                    int tipodescontos = 0;
                    string almtemp = "";
                    decimal quantEditar = 0;

                    // The whole TabDescProQuant table is copied into the local database. A failure
                    // ends the call with "exp_TabDescProQuant" followed by the message.
                    StringBuilder sqlDescQuant = new StringBuilder();
                    sqlDescQuant.Append("Select * ");
                    sqlDescQuant.Append(" From TabDescProQuant with (nolock) ");
                    try
                    {
                        CSQLSQLite.SQLiteBulkInsert(ConnStrSQLite, ConnStrSQLiteLocal, sqlDescQuant.ToString(), "TabDescProQuant", "", "");
                    }
                    catch (Exception ex)
                    {
                        exp = ex;
                        dr1.Close();
                        cmd2.Dispose();
                        ConnStrSQLiteLocal.Close();
                        ConnStrSQLiteLocal.Dispose();
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();

                        result = string.Format("exp_{0} {1}", "TabDescProQuant", exp.Message);
                        break;
                    }

                    StringBuilder sqlClienteSel = new StringBuilder();
                    sqlClienteSel.Append("Select * ");
                    // The client code is embedded as a quoted literal. Single quotes are doubled
                    // and null becomes an empty code, so A'1 becomes 'A''1'.
                    sqlClienteSel.AppendFormat(" From Clientes with (nolock) Where Codigo='{0}'", (cliente ?? "").Replace("'", "''"));
                    try
                    {
                        CSQLSQLite.SQLiteBulkInsert(ConnStrSQLite, ConnStrSQLiteLocal, sqlClienteSel.ToString(), "Clientes", "", "");
                    }
                    catch (Exception ex)
                    {
                        exp = ex;
                        dr1.Close();
                        cmd2.Dispose();
                        ConnStrSQLiteLocal.Close();
                        ConnStrSQLiteLocal.Dispose();
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();

                        result = string.Format("exp_{0} {1}", "Clientes", exp.Message);
                        break;
                    }

                    // Looks up a promotion for this client, product, warehouse, movement type,
                    // date and time. The out values drive the promotion branch below. Promocao
                    // starting with "S" means one applies.
                    objEG.VerTabDescontos(ConnStrSQLite, cliente, produto, armazem, dataServidor, out Promocao, out PrecoPromocao, out DescPromocao1, out DescPromocao2, out DescPromocao3, out TipoPromocao, out ObsLnh, tipomov, horaServidor, out tipodescontos, "");
                    string PrecoEmPromocao = "N";
                    string DescontoEmPromocao = "N";
                    // TipoPromocao P replaces only the price, D replaces only the discounts and T
                    // replaces both. The PrecoEmPromocao and DescontoEmPromocao flags record which
                    // happened and later stop TaxaAgravamento_cur from being applied.
                    if (Promocao.StartsWith("S"))
                    {
                        if (TipoPromocao.Equals("P"))
                        {
                            PrecoEmPromocao = "S";
                            Strprecol = PrecoPromocao;
                        }
                        else if (TipoPromocao.Equals("D"))
                        {
                            DescontoEmPromocao = "S";
                            Desconto1 = DescPromocao1;
                            Desconto2 = DescPromocao2;
                            Desconto3 = DescPromocao3;
                        }
                        else if (TipoPromocao.Equals("T"))
                        {
                            DescontoEmPromocao = "S";
                            PrecoEmPromocao = "S";
                            Strprecol = PrecoPromocao;
                            Desconto1 = DescPromocao1;
                            Desconto2 = DescPromocao2;
                            Desconto3 = DescPromocao3;
                        }
                        // With tipodescontos 1 the first promotion discount is an amount, not a
                        // percentage. For example DescPromocao1 = 2.50 ends as
                        // DescontoPromocaoValor 2.50 with Desconto1 to Desconto3 all 0. This
                        // zeroing also happens for a price-only promotion.
                        if (tipodescontos == 1)
                        {
                            DescValorPromocaoReal = DescPromocao1;
                            DescPromocao1 = 0;
                            DescPromocao2 = 0;
                            DescPromocao3 = 0;
                            Desconto1 = DescPromocao1;
                            Desconto2 = DescPromocao2;
                            Desconto3 = DescPromocao3;
                        }
                    }

                    // The reader runs even without identifica, but is only read when editing. It
                    // captures the edited line's quantity and lot so that quantity can be added
                    // back to the available stock of the same lot.
                    cmd.CommandText = "Select * from MovProduto Where identifica=@identifica";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                    SqlDataReader dr2 = cmd.ExecuteReader();
                    if (identifica.Trim().Length > 0)
                    {
                        if (dr2.Read())
                        {
                            quantEditar = MainMod.drdecimal(dr2["quantnormal"]);
                            almtemp = dr2["Lote"].ToString();
                        }
                    }
                    dr2.Close();

                    StringBuilder sqlstr1 = new StringBuilder();

                    {
                        // Three UNION ALL parts cover plain products, lot products ('L', one row
                        // per lot) and reference products ('R', one row per variant with a
                        // non-empty Chave). The parts must keep the same column count and order,
                        // and the result's column names come from this first part. That is why the
                        // loop reads Lote and Fornecedor.
                        sqlstr1.Append(" Select distinct PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
                        // MCodigoBarras is the first non-empty barcode found among the product's
                        // movements. It is empty when there is none.
                        sqlstr1.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and IsNull(MP.CodigoBarras,'')<>''  ),'')");
                        sqlstr1.Append(" From MovProduto with (nolock) ");
                        sqlstr1.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
                        sqlstr1.Append(" Where MovProduto.Codigo=@Produto and MovProduto.Armazem=@Armazem  and  MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0' ");
                        sqlstr1.Append(" union all");

                        sqlstr1.Append(" Select distinct PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
                        sqlstr1.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and MP.Lote=Movproduto.Lote and IsNull(MP.CodigoBarras,'')<>'' ),'')");
                        sqlstr1.Append(" From MovProduto with (nolock) ");
                        sqlstr1.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
                        sqlstr1.Append(" Where MovProduto.Codigo=@Produto and MovProduto.Armazem=@Armazem and MovProduto.AfectaSTK<>'NA' and PRDT.Lote=1   ");
                        // When the code carried a lot, only that lot's stock rows are listed.
                        if (dbDesdobraCodigo)
                        {
                            sqlstr1.Append(" and MovProduto.Lote=@Lote");
                        }
                        sqlstr1.Append(" union all");
                        sqlstr1.Append(" Select distinct PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece ");
                        sqlstr1.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and  MP.Estacao=MovProduto.Estacao and MP.Sexo=MovProduto.Sexo and MP.Referencia=MovProduto.Referencia and MP.Modelo=MovProduto.Modelo and MP.Cor=MovProduto.Cor and MP.Tamanho=MovProduto.Tamanho and MP.Comprimento=MovProduto.Comprimento and MP.Fornece=MovProduto.Fornece and IsNull(MP.CodigoBarras,'')<>''  ),'')");
                        sqlstr1.Append(" From MovProduto with (nolock) ");
                        sqlstr1.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
                        sqlstr1.Append(" Where MovProduto.Codigo=@Produto and  MovProduto.Armazem=@Armazem and MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1'  ");
                        if (dbDesdobraCodigo)
                        {
                            // Likewise, a code carrying reference parts restricts the 'R' rows to
                            // that exact variant. All nine parameters added below must then be
                            // present.
                            sqlstr1.Append(" and MovProduto.Estacao=@Estacao and MovProduto.Sexo=@Sexo and MovProduto.Referencia=@Referencia and MovProduto.Modelo=@Modelo and MovProduto.Tamanho=@Tamanho and MovProduto.Comprimento=@Comprimento and MovProduto.Cor=@Cor and MovProduto.Fornece=@Fornece ");
                        }



                    }


                    // A new command on the same SQL Server connection replaces cmd. It uses the
                    // shared MainMod.cmdTimeout because the union with its correlated barcode
                    // subqueries can be slow.
                    cmd = new SqlCommand();
                    cmd.Connection = ConnStrSQLite;
                    cmd.CommandText = sqlstr1.ToString();
                    cmd.CommandTimeout = MainMod.cmdTimeout;

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    cmd.Parameters.Add("@Armazem", System.Data.SqlDbType.VarChar, 3).Value = armazem;
                    if (dbDesdobraCodigo)
                    {
                        cmd.Parameters.Add("@Lote", System.Data.SqlDbType.VarChar, 20).Value = dbLote;
                        cmd.Parameters.Add("@Estacao", System.Data.SqlDbType.VarChar, 1).Value = dbEstacao;
                        cmd.Parameters.Add("@Sexo", System.Data.SqlDbType.VarChar, 1).Value = dbSexo;
                        cmd.Parameters.Add("@Referencia", System.Data.SqlDbType.VarChar, 20).Value = dbReferencia;
                        cmd.Parameters.Add("@Modelo", System.Data.SqlDbType.VarChar, 10).Value = dbModelo;
                        cmd.Parameters.Add("@Tamanho", System.Data.SqlDbType.VarChar, 5).Value = dbTamanho;
                        cmd.Parameters.Add("@Comprimento", System.Data.SqlDbType.VarChar, 5).Value = dbComprimento;
                        cmd.Parameters.Add("@Cor", System.Data.SqlDbType.VarChar, 10).Value = dbCor;
                        cmd.Parameters.Add("@Fornece", System.Data.SqlDbType.VarChar, 10).Value = dbFornece;
                    }
                    // cmd2 is recreated with one parameter per Produto column. Values that are the
                    // same for every row are set here once, and the rest are set inside the loop
                    // before each insert.
                    cmd2.Dispose();
                    cmd2 = new SQLiteCommand();
                    cmd2.Connection = ConnStrSQLiteLocal;
                    cmd2.Parameters.Clear();
                    cmd2.Parameters.Add("@Codigo", DbType.String);
                    cmd2.Parameters.Add("@Descricao", DbType.String);
                    cmd2.Parameters.Add("@IvaTabVenda", DbType.String);
                    cmd2.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
                    cmd2.Parameters.Add("@IvaIncluido", DbType.Int32);
                    cmd2.Parameters.Add("@TipoProduto", DbType.String);
                    cmd2.Parameters.Add("@Armazem", DbType.String);
                    cmd2.Parameters.Add("@Localizacao", DbType.String);
                    cmd2.Parameters.Add("@Lote", DbType.String);
                    cmd2.Parameters.Add("@Estacao", DbType.String);
                    cmd2.Parameters.Add("@Sexo", DbType.String);
                    cmd2.Parameters.Add("@Referencia", DbType.String);
                    cmd2.Parameters.Add("@Modelo", DbType.String);
                    cmd2.Parameters.Add("@Cor", DbType.String);
                    cmd2.Parameters.Add("@Tamanho", DbType.String);
                    cmd2.Parameters.Add("@Comprimento", DbType.String);
                    cmd2.Parameters.Add("@Fornecedor", DbType.String);
                    cmd2.Parameters.Add("@Existencia", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVendaSemIva", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda1", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda2", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda3", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda4", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda5", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda6", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoVenda7", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoLote", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoEmPromocao", DbType.String);
                    cmd2.Parameters.Add("@Desconto1", DbType.Decimal);
                    cmd2.Parameters.Add("@Desconto2", DbType.Decimal);
                    cmd2.Parameters.Add("@Desconto3", DbType.Decimal);
                    cmd2.Parameters.Add("@MaxDesconto1", DbType.Decimal);
                    cmd2.Parameters.Add("@MaxDesconto2", DbType.Decimal);
                    cmd2.Parameters.Add("@MaxDesconto3", DbType.Decimal);
                    cmd2.Parameters.Add("@DescontoEmPromocao", DbType.String);
                    cmd2.Parameters.Add("@UnidadeVenda", DbType.String);
                    cmd2.Parameters.Add("@Vendedor", DbType.String);
                    cmd2.Parameters.Add("@CtrlExistencia", DbType.Int32);
                    cmd2.Parameters.Add("@LoteDataFabrico", DbType.String);
                    cmd2.Parameters.Add("@LoteDataValidade", DbType.String);
                    cmd2.Parameters.Add("@ProdutoDiversos", DbType.Int32);
                    cmd2.Parameters.Add("@ProdutoOutUni", DbType.Int32);
                    cmd2.Parameters.Add("@ProdutoServicos", DbType.Int32);
                    cmd2.Parameters.Add("@ClienteIRS", DbType.Int32);
                    cmd2.Parameters.Add("@ClienteIRSTaxa", DbType.Decimal);
                    cmd2.Parameters.Add("@OutUniDefault", DbType.String);
                    cmd2.Parameters.Add("@PrecoCusto", DbType.Decimal);
                    cmd2.Parameters.Add("@PrecoCompra", DbType.Decimal);
                    cmd2.Parameters.Add("@DescontoPromocaoValor", DbType.Decimal);
                    cmd2.Parameters.Add("@ProdutoComposicao", DbType.Int32);
                    cmd2.Parameters.Add("@ProdutoPreco", DbType.Int32);

                    cmd2.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
                    cmd2.Parameters.Add("@FormulaLote", DbType.Int32);
                    cmd2.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);

                    cmd2.Parameters.Add("@SAFT_SerialNumber", DbType.String);
                    cmd2.Parameters.Add("@SAFT_SerialNumberT", DbType.String);

                    cmd2.Parameters.Add("@Movimenta", DbType.Int32);

                    cmd2.Parameters.Add("@Movimenta_ClienteProdutos", DbType.Int32);

                    // These values are fixed for the whole call, so they are assigned at
                    // declaration rather than per row.
                    cmd2.Parameters.Add("@CodBarras_ActivaQuant", System.Data.DbType.Int32).Value = dbCodBarras_ActivaQuant;
                    cmd2.Parameters.Add("@CodBarras_Quant", System.Data.DbType.Decimal).Value = dbCodBarras_Quant;

                    cmd2.Parameters.Add("@Medic", System.Data.DbType.Int32).Value = prodMedic;
                    cmd2.Parameters.Add("@DispositivoMedic", System.Data.DbType.Int32).Value = prodDispositivoMedic;
                    cmd2.Parameters.Add("@DispositivoMedicRepeteSerie", System.Data.DbType.Int32).Value = prodDispositivoMedicRepeteSerie;
                    cmd2.Parameters.Add("@Medic_AplicaMC", System.Data.DbType.Int32).Value = prodMedic_AplicaMC;
                    cmd2.Parameters.Add("@Medic_AplicaMCF", System.Data.DbType.Int32).Value = prodMedic_AplicaMCF;
                    cmd2.Parameters.Add("@Medic_Guarda_MCF", System.Data.DbType.Int32).Value = prodMedic_Guarda_MCF;
                    cmd2.Parameters.Add("@PrecoVendaArm", System.Data.DbType.Decimal).Value = prodPrecoVendaArm;
                    cmd2.Parameters.Add("@PrecoVendaArmPVP", System.Data.DbType.Decimal).Value = prodPrecoVendaArmPVP;
                    cmd2.Parameters.Add("@PrecoVendaArmPVPMax", System.Data.DbType.Decimal).Value = prodPrecoVendaArmPVPMax;
                    cmd2.Parameters.Add("@PrecoVendaArmPVPMax", System.Data.DbType.Decimal).Value = prodPrecoVendaArmPVPMax;

                    cmd2.Parameters.Add("@MedicComparticipado", System.Data.DbType.String).Value = prodMedicComparticipado;
                    cmd2.Parameters.Add("@IvaTaxaCompra", System.Data.DbType.Decimal).Value = prodIvaTaxaCompra;

                    cmd2.Parameters.Add("@ProdutoReferencias", System.Data.DbType.Int32).Value = prodProdutoReferencias;
                    cmd2.Parameters.Add("@MultiplosUnidade", System.Data.DbType.Decimal).Value = prodMultiplosUnidade;

                    // The column list and the Values list must stay in the same order and count.
                    // SQLite binds the values by parameter name, but each listed column needs a
                    // matching value.
                    sqlinsert.Append("Insert Into Produto (");
                    sqlinsert.Append(" Movimenta_ClienteProdutos, Movimenta, FormulaLote, ControlaDataValidade_Fabrico, InibirMensagemAviso, ProdutoPreco, ProdutoComposicao,PrecoVendaSemIva, ");
                    sqlinsert.Append("DescontoPromocaoValor, PrecoCusto,PrecoCompra,OutUniDefault, LoteDataFabrico,LoteDataValidade,ProdutoDiversos,ProdutoOutUni,ProdutoServicos,ClienteIRS, ");
                    sqlinsert.Append("ClienteIRSTaxa,CtrlExistencia, IvaTabVenda,IvaTaxaVenda,IvaIncluido, TipoProduto, Codigo,Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, ");
                    sqlinsert.Append("Modelo, Cor, Tamanho, Comprimento, Fornecedor,Existencia, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, PrecoVenda, ");
                    sqlinsert.Append("PrecoLote, PrecoEmPromocao, Desconto1, Desconto2, Desconto3, MaxDesconto1, MaxDesconto2, MaxDesconto3, DescontoEmPromocao,UnidadeVenda, Vendedor, ");
                    sqlinsert.Append("SAFT_SerialNumber,SAFT_SerialNumberT, CodBarras_ActivaQuant, CodBarras_Quant, Medic, DispositivoMedic, DispositivoMedicRepeteSerie, ");
                    sqlinsert.Append("Medic_AplicaMC, Medic_AplicaMCF, Medic_Guarda_MCF, PrecoVendaArm, PrecoVendaArmPVP, PrecoVendaArmPVPMax, MedicComparticipado, IvaTaxaCompra, ProdutoReferencias, MultiplosUnidade");
                    sqlinsert.Append(") Values (");
                    sqlinsert.Append(" @Movimenta_ClienteProdutos, @Movimenta, @FormulaLote, @ControlaDataValidade_Fabrico, @InibirMensagemAviso, @ProdutoPreco, @ProdutoComposicao, @PrecoVendaSemIva, ");
                    sqlinsert.Append("@DescontoPromocaoValor,@PrecoCusto,@PrecoCompra,@OutUniDefault, @LoteDataFabrico,@LoteDataValidade,@ProdutoDiversos,@ProdutoOutUni,@ProdutoServicos,@ClienteIRS, ");
                    sqlinsert.Append("@ClienteIRSTaxa,@CtrlExistencia, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @TipoProduto, @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia,");
                    sqlinsert.Append("@Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor,  @Existencia, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @PrecoVenda, ");
                    sqlinsert.Append("@PrecoLote, @PrecoEmPromocao, @Desconto1, @Desconto2, @Desconto3, @MaxDesconto1, @MaxDesconto2, @MaxDesconto3, @DescontoEmPromocao,@UnidadeVenda, @Vendedor, ");
                    sqlinsert.Append("@SAFT_SerialNumber,@SAFT_SerialNumberT, @CodBarras_ActivaQuant, @CodBarras_Quant, @Medic, @DispositivoMedic, @DispositivoMedicRepeteSerie, ");
                    sqlinsert.Append("@Medic_AplicaMC, @Medic_AplicaMCF, @Medic_Guarda_MCF, @PrecoVendaArm, @PrecoVendaArmPVP, @PrecoVendaArmPVPMax, @MedicComparticipado, @IvaTaxaCompra, @ProdutoReferencias, @MultiplosUnidade");
                    sqlinsert.Append(")");
                    cmd2.CommandText = sqlinsert.ToString();
                    try
                    {

                        // FoundSomeMovProduto becomes true on the first stock row read, even if
                        // that row is later skipped. AgravamentoAplicado makes the price
                        // adjustment run once for the whole loop. Its result replaces the price
                        // variables, so running it per row would feed each row's result into the
                        // next call.
                        bool FoundSomeMovProduto = false;
                        bool AgravamentoAplicado = false;
                        dr2 = cmd.ExecuteReader();
                        while (dr2.Read())
                        {
                            FoundSomeMovProduto = true;
                            string vlote;
                            vlote = dr2["lote"].ToString();
                            decimal prLote = 0;

                            // cnn is opened for the per-row lookups and closed before the skip
                            // checks, so a continue never leaves it open for the next iteration's
                            // Open.
                            cnn.Open();
                            if (PrecoEmPromocao == "N" && DescontoEmPromocao == "N" && !AgravamentoAplicado)
                            {
                                PrecoVenda1 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda1);
                                PrecoVenda2 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda2);
                                PrecoVenda3 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda3);
                                PrecoVenda4 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda4);
                                PrecoVenda5 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda5);
                                PrecoVenda6 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda6);
                                PrecoVenda7 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda7);
                                Strprecol = objEG.TaxaAgravamento_cur(cnn, cliente, Strprecol);
                                AgravamentoAplicado = true;
                            }

                            string dataFabrico2 = "";
                            string dataValidade2 = "";
                            // Note the ref order: validity date first, then manufacturing date.
                            // Both stay empty when the helper finds nothing for this lot.
                            objEG.DataFabricoValidade_Produto_Lote_str(cnn, produto, vlote, ref dataValidade2, ref dataFabrico2);

                            // PrecoLote has to be set on every row because parameter values
                            // persist between executions. A row without a lot price gets 0 rather
                            // than the previous row's value.
                            if (objEG.ProdutoLotePreco(cnn, armazem, produto, vlote, ref prLote))
                            {
                                // The batch price gets the client surcharge as the other prices
                                // do: only when neither price nor discounts come from a promotion.
                                if (PrecoEmPromocao == "N" && DescontoEmPromocao == "N")
                                {
                                    prLote = objEG.TaxaAgravamento_cur(cnn, cliente, prLote);
                                }
                                cmd2.Parameters["@PrecoLote"].Value = prLote;
                            }
                            else
                            {
                                cmd2.Parameters["@PrecoLote"].Value = 0;
                            }

                            cnn.Close();
                            //Saltar lote expirado
                            if (vlote.Trim().Length > 0)
                            {
                                if (canBaixaLotesExpirados == 1)
                                {
                                    if (String.Compare(dataValidade2, DataLimiteLote) < 0)
                                    {
                                        continue;
                                    }
                                }
                            }


                            // Stock balance for the exact warehouse, location, lot and variant of
                            // this row.
                            decimal prodExistencia = objEG.SaldoProduto_STR_PRC(dr2["Codigo"].ToString(), dr2["Armazem"].ToString(), dr2["Localizacao"].ToString(), dr2["Lote"].ToString(), dr2["Estacao"].ToString(), dr2["Sexo"].ToString(), dr2["Referencia"].ToString(), dr2["Modelo"].ToString(), dr2["Cor"].ToString(), dr2["Tamanho"].ToString(), dr2["Comprimento"].ToString(), dr2["Fornecedor"].ToString(), "", "", true);

                            // When editing, the edited line's quantity is added back to its own
                            // lot's stock so it is not counted against itself. For example a
                            // balance of 5 with an edited line of 3 gives 8. Plain products have
                            // an empty lot on both sides, so they match too.
                            if (identifica.Trim().Length > 0)
                            {
                                if (dr2["Lote"].ToString().Equals(almtemp))
                                {
                                    prodExistencia += quantEditar;
                                }
                            }
                            // With stock control on and a movement type other than "S-", rows with
                            // no positive stock are left out. Balances of 0 or -2 are skipped, 0.5
                            // is kept. If every row is skipped, the fallback below does not run
                            // because rows were found.
                            if (CtrlExist == 1)
                            {
                                if (!AfectaSTOK.Equals("S-"))
                                {
                                    if (prodExistencia <= 0)
                                    {
                                        continue;
                                    }
                                }
                            }

                            if (MovimentaProdutoCliente)
                                cmd2.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                            else
                                cmd2.Parameters["@Movimenta_ClienteProdutos"].Value = 0;

                            cmd2.Parameters["@Movimenta"].Value = prodAfectaStk;

                            cmd2.Parameters["@SAFT_SerialNumber"].Value = prodProduto_SAFT_SerialNumber;

                            cmd2.Parameters["@SAFT_SerialNumberT"].Value = prodProduto_SAFT_SerialNumberT;

                            cmd2.Parameters["@IvaTabVenda"].Value = Ivatabela;
                            cmd2.Parameters["@IvaTaxaVenda"].Value = ivataxa;
                            cmd2.Parameters["@IvaIncluido"].Value = TaxaModo;
                            cmd2.Parameters["@TipoProduto"].Value = dr2["TipoProduto"].ToString();
                            cmd2.Parameters["@Codigo"].Value = dr2["Codigo"].ToString();
                            cmd2.Parameters["@Descricao"].Value = dr2["Descricao"].ToString();
                            cmd2.Parameters["@Armazem"].Value = dr2["Armazem"].ToString();
                            cmd2.Parameters["@Localizacao"].Value = dr2["Localizacao"].ToString();
                            cmd2.Parameters["@Lote"].Value = dr2["Lote"].ToString();
                            cmd2.Parameters["@Estacao"].Value = dr2["Estacao"].ToString();
                            cmd2.Parameters["@Sexo"].Value = dr2["Sexo"].ToString();
                            cmd2.Parameters["@Referencia"].Value = dr2["Referencia"].ToString();
                            cmd2.Parameters["@Modelo"].Value = dr2["Modelo"].ToString();
                            cmd2.Parameters["@Cor"].Value = dr2["Cor"].ToString();
                            cmd2.Parameters["@Tamanho"].Value = dr2["Tamanho"].ToString();
                            cmd2.Parameters["@Comprimento"].Value = dr2["Comprimento"].ToString();
                            cmd2.Parameters["@Fornecedor"].Value = dr2["Fornecedor"].ToString();
                            cmd2.Parameters["@Existencia"].Value = prodExistencia;
                            cmd2.Parameters["@PrecoVenda1"].Value = PrecoVenda1;
                            cmd2.Parameters["@PrecoVenda2"].Value = PrecoVenda2;
                            cmd2.Parameters["@PrecoVenda3"].Value = PrecoVenda3;
                            cmd2.Parameters["@PrecoVenda4"].Value = PrecoVenda4;
                            cmd2.Parameters["@PrecoVenda5"].Value = PrecoVenda5;
                            cmd2.Parameters["@PrecoVenda6"].Value = PrecoVenda6;
                            cmd2.Parameters["@PrecoVenda7"].Value = PrecoVenda7;
                            cmd2.Parameters["@PrecoVenda"].Value = Strprecol;
                            // When prices include VAT, the price without VAT is price / (1 +
                            // rate/100), rounded to the ParamGeral decimals. For example 12.30 at
                            // 23 gives 10.00. Otherwise the price is stored as is.
                            if (TaxaModo == 1)
                            {
                                cmd2.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal((Strprecol / ((decimal)1 + (ivataxa / 100))), CasaDecPrecoVenda, 1);
                            }
                            else
                            {
                                cmd2.Parameters["@PrecoVendaSemIva"].Value = Strprecol;
                            }

                            cmd2.Parameters["@PrecoEmPromocao"].Value = PrecoEmPromocao;
                            cmd2.Parameters["@DescontoEmPromocao"].Value = DescontoEmPromocao;
                            cmd2.Parameters["@Desconto1"].Value = Desconto1;
                            cmd2.Parameters["@Desconto2"].Value = Desconto2;
                            cmd2.Parameters["@Desconto3"].Value = Desconto3;
                            cmd2.Parameters["@MaxDesconto1"].Value = utilVd1;
                            cmd2.Parameters["@MaxDesconto2"].Value = utilVd2;
                            cmd2.Parameters["@MaxDesconto3"].Value = utilVd3;
                            cmd2.Parameters["@UnidadeVenda"].Value = UnidadeVend;
                            cmd2.Parameters["@Vendedor"].Value = prodVendedor;
                            cmd2.Parameters["@CtrlExistencia"].Value = CtrlExist;
                            //lote
                            cmd2.Parameters["@LoteDataFabrico"].Value = dataFabrico2;
                            cmd2.Parameters["@LoteDataValidade"].Value = dataValidade2;
                            cmd2.Parameters["@ProdutoDiversos"].Value = prodDiversos;
                            cmd2.Parameters["@ProdutoOutUni"].Value = prodOU;
                            cmd2.Parameters["@ProdutoServicos"].Value = prodServ;
                            cmd2.Parameters["@ClienteIRS"].Value = ClientIrs;
                            cmd2.Parameters["@ClienteIRSTaxa"].Value = ClientIrsTaxa;
                            cmd2.Parameters["@OutUniDefault"].Value = prodOutUnidades;
                            cmd2.Parameters["@PrecoCusto"].Value = prodPrecoCusto;
                            cmd2.Parameters["@PrecoCompra"].Value = prodPrecoCompra;
                            cmd2.Parameters["@DescontoPromocaoValor"].Value = DescValorPromocaoReal;
                            cmd2.Parameters["@ProdutoComposicao"].Value = ComboProduto_Medio;
                            cmd2.Parameters["@ProdutoPreco"].Value = prodTabVenda;

                            cmd2.Parameters["@InibirMensagemAviso"].Value = prodInibirMensagemAviso;

                            cmd2.Parameters["@FormulaLote"].Value = prodFormulaLote;

                            cmd2.Parameters["@ControlaDataValidade_Fabrico"].Value = prodControlaDataValidade_Fabrico;

                            // One Produto row per stock row that passed the lot and stock checks.
                            cmd2.ExecuteNonQuery();

                        }

                        dr2.Close();
                        dr2.Dispose();

                        // Fallback for a product that exists but has no stock row at all and is
                        // not stock-controlled. One row is written with stock 0, location "0",
                        // empty lot and variant fields and no lot dates. The price adjustment runs
                        // here without the flag because the loop above read nothing.
                        if (FoundSomeMovProduto == false)
                        {
                            if (foundArtigos == true)
                            {
                                if (CtrlExist == 0)
                                {

                                    cnn.Open();
                                    if (PrecoEmPromocao == "N" && DescontoEmPromocao == "N")
                                    {
                                        PrecoVenda1 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda1);
                                        PrecoVenda2 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda2);
                                        PrecoVenda3 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda3);
                                        PrecoVenda4 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda4);
                                        PrecoVenda5 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda5);
                                        PrecoVenda6 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda6);
                                        PrecoVenda7 = objEG.TaxaAgravamento_cur(cnn, cliente, PrecoVenda7);
                                        Strprecol = objEG.TaxaAgravamento_cur(cnn, cliente, Strprecol);
                                    }

                                    string dataFabrico2 = "";
                                    string dataValidade2 = "";
                                    cnn.Close();
                                    decimal prodExistencia = 0;
                                    if (MovimentaProdutoCliente)
                                        cmd2.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                                    else
                                        cmd2.Parameters["@Movimenta_ClienteProdutos"].Value = 0;
                                    cmd2.Parameters["@Movimenta"].Value = prodAfectaStk;

                                    cmd2.Parameters["@SAFT_SerialNumber"].Value = prodProduto_SAFT_SerialNumber;

                                    cmd2.Parameters["@SAFT_SerialNumberT"].Value = prodProduto_SAFT_SerialNumberT;

                                    cmd2.Parameters["@IvaTabVenda"].Value = Ivatabela;
                                    cmd2.Parameters["@IvaTaxaVenda"].Value = ivataxa;
                                    cmd2.Parameters["@IvaIncluido"].Value = TaxaModo;
                                    cmd2.Parameters["@TipoProduto"].Value = "";
                                    cmd2.Parameters["@Codigo"].Value = produto;
                                    cmd2.Parameters["@Descricao"].Value = ProdutoDescricao;
                                    cmd2.Parameters["@Armazem"].Value = armazem;
                                    cmd2.Parameters["@Localizacao"].Value = "0";
                                    cmd2.Parameters["@Lote"].Value = "";
                                    cmd2.Parameters["@Estacao"].Value = "";
                                    cmd2.Parameters["@Sexo"].Value = "";
                                    cmd2.Parameters["@Referencia"].Value = "";
                                    cmd2.Parameters["@Modelo"].Value = "";
                                    cmd2.Parameters["@Cor"].Value = "";
                                    cmd2.Parameters["@Tamanho"].Value = "";
                                    cmd2.Parameters["@Comprimento"].Value = "";
                                    cmd2.Parameters["@Fornecedor"].Value = "";
                                    cmd2.Parameters["@Existencia"].Value = prodExistencia;
                                    cmd2.Parameters["@PrecoVenda1"].Value = PrecoVenda1;
                                    cmd2.Parameters["@PrecoVenda2"].Value = PrecoVenda2;
                                    cmd2.Parameters["@PrecoVenda3"].Value = PrecoVenda3;
                                    cmd2.Parameters["@PrecoVenda4"].Value = PrecoVenda4;
                                    cmd2.Parameters["@PrecoVenda5"].Value = PrecoVenda5;
                                    cmd2.Parameters["@PrecoVenda6"].Value = PrecoVenda6;
                                    cmd2.Parameters["@PrecoVenda7"].Value = PrecoVenda7;
                                    cmd2.Parameters["@PrecoVenda"].Value = Strprecol;
                                    if (TaxaModo == 1)
                                    {
                                        cmd2.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal((Strprecol / ((decimal)1 + (ivataxa / 100))), CasaDecPrecoVenda, 1);
                                    }
                                    else
                                    {
                                        cmd2.Parameters["@PrecoVendaSemIva"].Value = Strprecol;
                                    }
                                    cmd2.Parameters["@PrecoEmPromocao"].Value = PrecoEmPromocao;
                                    cmd2.Parameters["@DescontoEmPromocao"].Value = DescontoEmPromocao;
                                    cmd2.Parameters["@Desconto1"].Value = Desconto1;
                                    cmd2.Parameters["@Desconto2"].Value = Desconto2;
                                    cmd2.Parameters["@Desconto3"].Value = Desconto3;
                                    cmd2.Parameters["@MaxDesconto1"].Value = utilVd1;
                                    cmd2.Parameters["@MaxDesconto2"].Value = utilVd2;
                                    cmd2.Parameters["@MaxDesconto3"].Value = utilVd3;
                                    cmd2.Parameters["@UnidadeVenda"].Value = UnidadeVend;
                                    cmd2.Parameters["@Vendedor"].Value = prodVendedor;
                                    cmd2.Parameters["@CtrlExistencia"].Value = CtrlExist;
                                    //lote
                                    cmd2.Parameters["@LoteDataFabrico"].Value = dataFabrico2;
                                    cmd2.Parameters["@LoteDataValidade"].Value = dataValidade2;
                                    cmd2.Parameters["@ProdutoDiversos"].Value = prodDiversos;
                                    cmd2.Parameters["@ProdutoOutUni"].Value = prodOU;
                                    cmd2.Parameters["@ProdutoServicos"].Value = prodServ;
                                    cmd2.Parameters["@ClienteIRS"].Value = ClientIrs;
                                    cmd2.Parameters["@ClienteIRSTaxa"].Value = ClientIrsTaxa;
                                    cmd2.Parameters["@OutUniDefault"].Value = prodOutUnidades;
                                    cmd2.Parameters["@PrecoCusto"].Value = prodPrecoCusto;
                                    cmd2.Parameters["@PrecoCompra"].Value = prodPrecoCompra;
                                    cmd2.Parameters["@DescontoPromocaoValor"].Value = DescValorPromocaoReal;
                                    cmd2.Parameters["@ProdutoComposicao"].Value = ComboProduto_Medio;
                                    cmd2.Parameters["@ProdutoPreco"].Value = prodTabVenda;
                                    
                                    cmd2.Parameters["@InibirMensagemAviso"].Value = prodInibirMensagemAviso;

                                    cmd2.Parameters["@FormulaLote"].Value = prodFormulaLote;

                                    cmd2.Parameters["@ControlaDataValidade_Fabrico"].Value = prodControlaDataValidade_Fabrico;
                                    
                                    cmd2.ExecuteNonQuery();
                                }
                            }
                        }

                        //p.l.
                        if (identifica.Trim().Length > 0)
                        {
                            // The left join keeps the line even without a MovProdutoOutrosDados
                            // row. SAFT_SerialNumber is then DBNull and is passed to SQLite as
                            // such.
                            cmd.CommandText = "Select MovProduto.*, MovProdutoOutrosDados.Saft_SerialNumber from MovProduto Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP=MovProduto.identifica Where MovProduto.Identifica=@identifica";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;

                            cmd2.Parameters.Clear();
                            cmd2.CommandText = "Insert into RegistoLancado (" +
                                "Identifica,Codigo,IvaTabVenda,IvaTaxaVenda,IvaIncluido,Armazem,Localizacao,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho, Comprimento, Fornecedor, Preco, PVPAplicado, Desconto1," +
                                "Desconto2, Desconto3, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber ) Values (" +
                                " @Identifica, @Codigo, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento," +
                                " @Fornecedor, @Preco, @PVPAplicado, @Desconto1, @Desconto2, @Desconto3, @UnidadeVenda, @Vendedor, @Observacoes, @SAFT_SerialNumber) ";

                            cmd2.Parameters.Add("@Identifica", DbType.String);
                            cmd2.Parameters.Add("@Codigo", DbType.String);
                            cmd2.Parameters.Add("@IvaTabVenda", DbType.String);
                            cmd2.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
                            cmd2.Parameters.Add("@IvaIncluido", DbType.Int32);
                            cmd2.Parameters.Add("@Armazem", DbType.String);
                            cmd2.Parameters.Add("@Localizacao", DbType.String);
                            cmd2.Parameters.Add("@Lote", DbType.String);
                            cmd2.Parameters.Add("@Estacao", DbType.String);
                            cmd2.Parameters.Add("@Sexo", DbType.String);
                            cmd2.Parameters.Add("@Referencia", DbType.String);
                            cmd2.Parameters.Add("@Modelo", DbType.String);
                            cmd2.Parameters.Add("@Cor", DbType.String);
                            cmd2.Parameters.Add("@Tamanho", DbType.String);
                            cmd2.Parameters.Add("@Comprimento", DbType.String);
                            cmd2.Parameters.Add("@Fornecedor", DbType.String);
                            cmd2.Parameters.Add("@Preco", DbType.Decimal);
                            cmd2.Parameters.Add("@PVPAplicado", DbType.String);
                            cmd2.Parameters.Add("@Desconto1", DbType.Decimal);
                            cmd2.Parameters.Add("@Desconto2", DbType.Decimal);
                            cmd2.Parameters.Add("@Desconto3", DbType.Decimal);
                            cmd2.Parameters.Add("@UnidadeVenda", DbType.String);
                            cmd2.Parameters.Add("@Vendedor", DbType.String);
                            cmd2.Parameters.Add("@Observacoes", DbType.String);

                            cmd2.Parameters.Add("@SAFT_SerialNumber", DbType.String);


                            dr2 = cmd.ExecuteReader();
                            if (dr2.Read())
                            {
                                // Column names differ between the two tables. IvaTabela, Fornece,
                                // DescontoPer1-3, Unidade and ObsLinha feed IvaTabVenda,
                                // Fornecedor, Desconto1-3, UnidadeVenda and Observacoes.
                                cmd2.Parameters["@Identifica"].Value = dr2["Identifica"];
                                cmd2.Parameters["@Codigo"].Value = dr2["Codigo"];
                                cmd2.Parameters["@IvaTabVenda"].Value = dr2["IvaTabela"];
                                cmd2.Parameters["@IvaTaxaVenda"].Value = dr2["IvaTaxa"];
                                cmd2.Parameters["@Armazem"].Value = dr2["Armazem"];
                                cmd2.Parameters["@Localizacao"].Value = dr2["Localizacao"];
                                cmd2.Parameters["@Lote"].Value = dr2["Lote"];
                                cmd2.Parameters["@Estacao"].Value = dr2["Estacao"];
                                cmd2.Parameters["@Sexo"].Value = dr2["Sexo"];
                                cmd2.Parameters["@Referencia"].Value = dr2["Referencia"];
                                cmd2.Parameters["@Modelo"].Value = dr2["Modelo"];
                                cmd2.Parameters["@Cor"].Value = dr2["Cor"];
                                cmd2.Parameters["@Tamanho"].Value = dr2["Tamanho"];
                                cmd2.Parameters["@Comprimento"].Value = dr2["Comprimento"];
                                cmd2.Parameters["@Fornecedor"].Value = dr2["Fornece"];
                                cmd2.Parameters["@Preco"].Value = dr2["Preco"];
                                cmd2.Parameters["@PVPAplicado"].Value = dr2["PVPAplicado"];
                                cmd2.Parameters["@Desconto1"].Value = dr2["DescontoPer1"];
                                cmd2.Parameters["@Desconto2"].Value = dr2["DescontoPer2"];
                                cmd2.Parameters["@Desconto3"].Value = dr2["DescontoPer3"];
                                cmd2.Parameters["@UnidadeVenda"].Value = dr2["Unidade"];
                                cmd2.Parameters["@Vendedor"].Value = dr2["Vendedor"];
                                cmd2.Parameters["@Observacoes"].Value = dr2["ObsLinha"];
                                cmd2.Parameters["@SAFT_SerialNumber"].Value = dr2["SAFT_SerialNumber"];

                                cmd2.ExecuteNonQuery();

                            }
                            dr2.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building Produto rows or the RegistoLancado copy ends
                        // the call with "exp_Produto" and the message, after releasing cnn, both
                        // commands and both connections.
                        exp = ex;
                        cnn.Dispose();
                        cmd2.Dispose();
                        ConnStrSQLiteLocal.Close();
                        ConnStrSQLiteLocal.Dispose();
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();

                        result = string.Format("exp_{0} {1}", "Produto", exp.Message);
                        break;
                    }

                    // Only medicine products get copies of every MVO_TabFornecePro and
                    // TabMargensEntidade row with NumRegisto above 0.
                    if (prodMedic == 1)
                    {
                        sqlselect = new StringBuilder();
                        sqlinsert = new StringBuilder();
                        sqlselect.Append("Select Fornecedor, Produto, Grupo, Familia, SubFamilia ");
                        sqlselect.Append("From MVO_TabFornecePro with (nolock) ");
                        sqlselect.Append("Where NumRegisto>0 ");
                        cmd.CommandText = sqlselect.ToString();
                        cmd.CommandTimeout = MainMod.cmdTimeout;
                        cmd2.Parameters.Clear();
                        cmd2.Parameters.Add("@Fornecedor", DbType.String);
                        cmd2.Parameters.Add("@Produto", DbType.String);
                        cmd2.Parameters.Add("@Grupo", DbType.String);
                        cmd2.Parameters.Add("@Familia", DbType.String);
                        cmd2.Parameters.Add("@SubFamilia", DbType.String);

                        sqlinsert.Append("Insert Into MVO_TabFornecePro ( ");
                        sqlinsert.Append("Fornecedor, Produto, Grupo, Familia, SubFamilia ");
                        sqlinsert.Append(") Values (");
                        sqlinsert.Append("@Fornecedor, @Produto, @Grupo, @Familia, @SubFamilia  ");
                        sqlinsert.Append(")");
                        cmd2.CommandText = sqlinsert.ToString();
                        try
                        {
                            dr2 = cmd.ExecuteReader();
                            while (dr2.Read())
                            {
                                try
                                {
                                    cmd2.Parameters["@Fornecedor"].Value = dr2["Fornecedor"].ToString();
                                    cmd2.Parameters["@Produto"].Value = dr2["Produto"].ToString();
                                    cmd2.Parameters["@Grupo"].Value = dr2["Grupo"].ToString();
                                    cmd2.Parameters["@Familia"].Value = dr2["Familia"].ToString();
                                    cmd2.Parameters["@SubFamilia"].Value = dr2["SubFamilia"].ToString();

                                    cmd2.ExecuteNonQuery();
                                }
                                catch (Exception ex3)
                                {
                                    // A failed single-row insert returns at once with the table
                                    // name. A failure of the reader itself is caught by the outer
                                    // handler, which breaks out of the loop instead.
                                    exp = ex3;
                                    dr2.Close();
                                    cmd2.Dispose();
                                    ConnStrSQLiteLocal.Close();
                                    ConnStrSQLiteLocal.Dispose();
                                    cmd.Dispose();
                                    ConnStrSQLite.Close();
                                    ConnStrSQLite.Dispose();

                                    result = string.Format("exp_{0} {1}", "MVO_TabFornecePro", exp.Message);
                                    return result;
                                }
                            }
                            dr2.Close();
                        }
                        catch (Exception ex2)
                        {
                            exp = ex2;
                            cmd2.Dispose();
                            ConnStrSQLiteLocal.Close();
                            ConnStrSQLiteLocal.Dispose();
                            cmd.Dispose();
                            ConnStrSQLite.Close();
                            ConnStrSQLite.Dispose();


                            result = string.Format("exp_{0} {1}", "MVO_TabFornecePro", exp.Message);
                            break;
                        }

                        //TabMargensEntidade
                        sqlselect = new StringBuilder();
                        sqlinsert = new StringBuilder();
                        sqlselect.Append("Select * ");
                        sqlselect.Append("From TabMargensEntidade with (nolock) ");
                        sqlselect.Append("Where NumRegisto>0 ");
                        cmd.CommandText = sqlselect.ToString();
                        cmd.CommandTimeout = MainMod.cmdTimeout;
                        cmd2.Parameters.Clear();
                        // The Currency and Int16 parameter types come from MainMod.drdecimal and
                        // MainMod.drint conversions of each source row. Null source values are
                        // handed to those helpers as read.
                        cmd2.Parameters.Add("@CliFor", DbType.String);
                        cmd2.Parameters.Add("@Terceiro", DbType.String);
                        cmd2.Parameters.Add("@Grupo", DbType.String);
                        cmd2.Parameters.Add("@Familia", DbType.String);
                        cmd2.Parameters.Add("@SubFamilia", DbType.String);
                        cmd2.Parameters.Add("@Escalao", DbType.String);
                        cmd2.Parameters.Add("@LimiteMinimo", DbType.Currency);
                        cmd2.Parameters.Add("@LimiteMaximo", DbType.Currency);
                        cmd2.Parameters.Add("@Arm_Perc", DbType.Currency);
                        cmd2.Parameters.Add("@Arm_Valor", DbType.Currency);
                        cmd2.Parameters.Add("@Farm_Perc", DbType.Currency);
                        cmd2.Parameters.Add("@Farm_Valor", DbType.Currency);
                        cmd2.Parameters.Add("@Farm_Fee", DbType.Currency);
                        cmd2.Parameters.Add("@Farm_INF", DbType.Currency);

                        cmd2.Parameters.Add("@Port1041", DbType.Currency);
                        cmd2.Parameters.Add("@Modo", DbType.String);

                        cmd2.Parameters.Add("@ModoPVF_ControloComparticipados", DbType.Int16);
                        cmd2.Parameters.Add("@ModoPVF_AplicaPort1041Fee", DbType.Int16);
                        cmd2.Parameters.Add("@ModoPVF_PVPMaximoPort1041", DbType.Currency);
                        cmd2.Parameters.Add("@ModoPVF_MetodoEnquadramento", DbType.String);
                        cmd2.Parameters.Add("@ModoPVA_INFxPVPsIVA", DbType.Int16);
                        sqlinsert.Append("Insert Into TabMargensEntidade ( ");
                        sqlinsert.Append("CliFor, Terceiro, Grupo, Familia, SubFamilia, Escalao, LimiteMinimo, LimiteMaximo, Arm_Perc, Arm_Valor, Farm_Perc, Farm_Valor, Farm_Fee, Farm_INF ");
                        sqlinsert.Append(",Port1041, Modo,  ModoPVF_AplicaPort1041Fee, ModoPVF_PVPMaximoPort1041, ModoPVF_MetodoEnquadramento, ModoPVA_INFxPVPsIVA");
                        sqlinsert.Append(") Values (");
                        sqlinsert.Append("@CliFor, @Terceiro, @Grupo, @Familia, @SubFamilia, @Escalao, @LimiteMinimo, @LimiteMaximo, @Arm_Perc, @Arm_Valor, @Farm_Perc, @Farm_Valor, @Farm_Fee, @Farm_INF ");
                        sqlinsert.Append(",@Port1041, @Modo,  @ModoPVF_AplicaPort1041Fee, @ModoPVF_PVPMaximoPort1041, @ModoPVF_MetodoEnquadramento, @ModoPVA_INFxPVPsIVA");
                        sqlinsert.Append(")");
                        cmd2.CommandText = sqlinsert.ToString();
                        try
                        {
                            dr2 = cmd.ExecuteReader();
                            while (dr2.Read())
                            {
                                try
                                {
                                    cmd2.Parameters["@CliFor"].Value = dr2["CliFor"].ToString();
                                    cmd2.Parameters["@Terceiro"].Value = dr2["Terceiro"].ToString();
                                    cmd2.Parameters["@Grupo"].Value = dr2["Grupo"].ToString();
                                    cmd2.Parameters["@Familia"].Value = dr2["Familia"].ToString();
                                    cmd2.Parameters["@SubFamilia"].Value = dr2["SubFamilia"].ToString();
                                    cmd2.Parameters["@Escalao"].Value = dr2["Escalao"].ToString();
                                    cmd2.Parameters["@LimiteMinimo"].Value = MainMod.drdecimal(dr2["LimiteMinimo"]);
                                    cmd2.Parameters["@LimiteMaximo"].Value = MainMod.drdecimal(dr2["LimiteMaximo"]);
                                    cmd2.Parameters["@Arm_Perc"].Value = MainMod.drdecimal(dr2["Arm_Perc"]);
                                    cmd2.Parameters["@Arm_Valor"].Value = MainMod.drdecimal(dr2["Arm_Valor"]);
                                    cmd2.Parameters["@Farm_Perc"].Value = MainMod.drdecimal(dr2["Farm_Perc"]);
                                    cmd2.Parameters["@Farm_Valor"].Value = MainMod.drdecimal(dr2["Farm_Valor"]);
                                    cmd2.Parameters["@Farm_Fee"].Value = MainMod.drdecimal(dr2["Farm_Fee"]);
                                    cmd2.Parameters["@Farm_INF"].Value = MainMod.drdecimal(dr2["Farm_INF"]);
                                    cmd2.Parameters["@Port1041"].Value = MainMod.drdecimal(dr2["Port1041"]);
                                    cmd2.Parameters["@Modo"].Value = dr2["Modo"].ToString();
                                    cmd2.Parameters["@ModoPVF_AplicaPort1041Fee"].Value = MainMod.drint(dr2["ModoPVF_AplicaPort1041Fee"]);
                                    cmd2.Parameters["@ModoPVF_PVPMaximoPort1041"].Value = MainMod.drdecimal(dr2["ModoPVF_PVPMaximoPort1041"]);
                                    cmd2.Parameters["@ModoPVF_MetodoEnquadramento"].Value = dr2["ModoPVF_MetodoEnquadramento"].ToString();
                                    cmd2.Parameters["@ModoPVA_INFxPVPsIVA"].Value = MainMod.drint(dr2["ModoPVA_INFxPVPsIVA"]);

                                    cmd2.ExecuteNonQuery();
                                }
                                catch (Exception ex3)
                                {
                                    exp = ex3;
                                    dr2.Close();
                                    cmd2.Dispose();
                                    ConnStrSQLiteLocal.Close();
                                    ConnStrSQLiteLocal.Dispose();
                                    cmd.Dispose();
                                    ConnStrSQLite.Close();
                                    ConnStrSQLite.Dispose();

                                    result = string.Format("exp_{0} {1}", "TabMargensEntidade", exp.Message);
                                    return result;
                                }
                            }
                            dr2.Close();
                        }
                        catch (Exception ex2)
                        {
                            exp = ex2;
                            cmd2.Dispose();
                            ConnStrSQLiteLocal.Close();
                            ConnStrSQLiteLocal.Dispose();
                            cmd.Dispose();
                            ConnStrSQLite.Close();
                            ConnStrSQLite.Dispose();

                            result = string.Format("exp_{0} {1}", "TabMargensEntidade", exp.Message);
                            break;
                        }
                    }
                    // OutUnidades is copied for every product, medicine or not, from all rows with
                    // NumRegisto above 0.
                    sqlselect = new StringBuilder();
                    sqlinsert = new StringBuilder();
                    sqlselect.Append("Select Codigo, Descricao ");
                    sqlselect.Append("From OutUnidades with (nolock) ");
                    sqlselect.Append("Where NumRegisto>0 ");
                    cmd.Parameters.Clear();
                    cmd.CommandText = sqlselect.ToString();
                    cmd.CommandTimeout = MainMod.cmdTimeout;
                    cmd2.Parameters.Clear();
                    cmd2.Parameters.Add("@Codigo", DbType.String);
                    cmd2.Parameters.Add("@Descricao", DbType.String);
                    sqlinsert.Append("Insert Into OutUnidades (");
                    sqlinsert.Append("Codigo, Descricao ");
                    sqlinsert.Append(") Values (");
                    sqlinsert.Append("@Codigo, @Descricao ");
                    sqlinsert.Append(")");
                    cmd2.Parameters.Clear();
                    cmd2.CommandText = sqlinsert.ToString();
                    cmd2.Parameters.Add("@Codigo", DbType.String);
                    cmd2.Parameters.Add("@Descricao", DbType.String);
                    try
                    {
                        dr2 = cmd.ExecuteReader();
                        while (dr2.Read())
                        {
                            try
                            {
                                cmd2.Parameters["@Codigo"].Value = dr2["Codigo"].ToString();
                                cmd2.Parameters["@Descricao"].Value = dr2["Descricao"].ToString();
                                cmd2.ExecuteNonQuery();
                            }
                            catch (Exception ex2)
                            {
                                // This path and the outer one also release sqlConn and cnn, unlike
                                // the earlier table copies.
                                exp = ex2;
                                dr2.Close();
                                sqlConn.Close();
                                sqlConn.Dispose();
                                cmd2.Dispose();
                                ConnStrSQLiteLocal.Close();
                                ConnStrSQLiteLocal.Dispose();
                                cmd.Dispose();
                                ConnStrSQLite.Close();
                                ConnStrSQLite.Dispose();
                                cnn.Dispose();

                                result = string.Format("exp_{0} {1}", "OutUnidades", exp.Message);
                                return result;
                            }
                        }
                        dr2.Close();
                    }
                    catch (Exception ex)
                    {
                        exp = ex;
                        sqlConn.Close();
                        sqlConn.Dispose();
                        cmd2.Dispose();
                        ConnStrSQLiteLocal.Close();
                        ConnStrSQLiteLocal.Dispose();
                        cmd.Dispose();
                        ConnStrSQLite.Close();
                        ConnStrSQLite.Dispose();
                        cnn.Dispose();

                        result = string.Format("exp_{0} {1}", "OutUnidades", exp.Message);
                        break;
                    }

                    //Preco ecsepcional
                    cmd.Parameters.Clear();
                    // Copies the client's special price and discounts for this product into
                    // ClienteProdutoValores. Only the first matching row is copied, and nothing is
                    // written when there is none.
                    cmd.CommandText = "Select * from ClienteProdutoValores Where Cliente=@Cliente and Produto = @Produto";
                    cmd.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = cliente;
                    cmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    dr2 = cmd.ExecuteReader();
                    if (dr2.Read())
                    {
                        cmd2.Parameters.Clear();
                        cmd2.Parameters.Add("@Cliente", DbType.String).Value = dr2["Cliente"].ToString();
                        cmd2.Parameters.Add("@Produto", DbType.String).Value = dr2["Produto"].ToString();
                        cmd2.Parameters.Add("@Condicao", DbType.String).Value = dr2["Condicao"].ToString();
                        cmd2.Parameters.Add("@Preco", DbType.Decimal).Value = MainMod.drdecimal(dr2["Preco"]);
                        cmd2.Parameters.Add("@Desc1", DbType.Decimal).Value = MainMod.drdecimal(dr2["Desc1"]);
                        cmd2.Parameters.Add("@Desc2", DbType.Decimal).Value = MainMod.drdecimal(dr2["Desc2"]);
                        cmd2.Parameters.Add("@Desc3", DbType.Decimal).Value = MainMod.drdecimal(dr2["Desc3"]);
                        sqlinsert = new StringBuilder();
                        sqlinsert.AppendLine("Insert Into ClienteProdutoValores (");
                        sqlinsert.AppendLine("Cliente, Produto, Condicao, Preco, Desc1, Desc2, Desc3");
                        sqlinsert.AppendLine(") values (");
                        sqlinsert.AppendLine("@Cliente, @Produto, @Condicao, @Preco, @Desc1, @Desc2, @Desc3");
                        sqlinsert.AppendLine(")");
                        cmd2.CommandText = sqlinsert.ToString();
                        cmd2.ExecuteNonQuery();
                    }
                    dr2.Close();

                    // Everything is closed before the file is read. File.Open with only a mode
                    // asks for read/write access with no sharing, so an open SQLite connection on
                    // the file would make it fail.
                    dr2.Dispose();
                    sqlConn.Close();
                    sqlConn.Dispose();
                    ConnStrSQLite.Close();
                    ConnStrSQLite.Dispose();
                    cmd2.Dispose();
                    ConnStrSQLiteLocal.Close();

                    ConnStrSQLiteLocal.Dispose();
                    cnn.Dispose();

                    string ret = "";
                    System.IO.FileStream the_stream2 = System.IO.File.Open(path, System.IO.FileMode.Open);
                    // The whole file is read into one buffer sized from its length and encoded to
                    // base64. Every 3 bytes become 4 characters, so a 3,000-byte file gives 4,000
                    // characters.
                    Byte[] theLine = new Byte[the_stream2.Length];
                    the_stream2.Read(theLine, 0, (int)the_stream2.Length);
                    ret = Convert.ToBase64String(theLine);
                    the_stream2.Close();
                    try
                    {
                        // A failed delete is ignored. The encoded content is still returned, and
                        // the file stays on disk.
                        System.IO.File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        exp = ex;
                    }
                    result = ret;

                }
                // Reached only after a successful build, so result holds the base64 text.
                break;
            }

            // Returns the base64 content, or the "exp_" text set by whichever handler used break.
            return result;
        }

        #endregion
    }
}
