/*
 * Copies one seller's working data from a SQL Server database into a SQLite file and then renames
 * that file. The method checks the user's UtilConfGeral row, records it in
 * ConfiguraExportVendedores and fills a temporary table of client codes. It then fills the SQLite
 * tables in a fixed order, mostly through CSQLSQLite.SQLiteBulkInsert, and builds some rows
 * itself: opening balances, stock quantities, images and work orders. The connections, the
 * commands sqlComm and liteComm and the reader rsVend are shared by every step, and values read at
 * the start steer the later queries. Reported failures return text starting with "exp_", and
 * success returns an empty string.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {
        /// <summary>
        /// i_ser, i_db, i_l and i_p go to MainMod.ConnStrManual for every SQL Server connection and
        /// to welraNor.Init. connstrLite opens the target SQLite file, and db_filename is the path
        /// renamed at the very end. importaImg equal to 1 turns on the image step, and fontSize and
        /// imgSize size those images. Servicos equal to 1 adds the works tables and the
        /// MovOrcamentoProdutos lines. The three lic values are only passed on to
        /// AWVendedor_GeraGTR. The result is empty on success and starts with "exp_" on each
        /// reported failure.
        /// </summary>
        private string SQLToSQLite_AWVendedor0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string utilizador, string deviceid, int importaImg, int fontSize, int imgSize, int Servicos, string licsrv, string licuid, string licpwd)
        {
            // Nothing below reassigns this variable, so reaching the end of the method returns
            // this empty string. The empty string is what marks success, as opposed to the "exp_"
            // texts that the failure branches return.
            string lRetVal = "";
            // welraNor gets the same server, database, login and user as the export. The same
            // instance is used again for GetDataAltIva during the configuration read and for
            // SaldoProduto_STR_PRC in the stock step, so it must stay alive for the whole method.
            FenraTroGest welraNor = new FenraTroGest();
            welraNor.Init(i_ser, i_db, i_l, i_p, utilizador, "");
            // This call runs before any connection in this method is opened. A blank result keeps
            // the last-guia values read from UtilConfGeral. Any other text clears them and, with
            // "exp_" removed, is stored as LastGuiaATDocCodeID in ConfiguraExportVendedores.
            string lUltVendaPreco = welraNor.AWVendedor_GeraGTR(i_ser, i_db, i_l, i_p, utilizador, null, licsrv, licuid, licpwd, false);
      
        // Zero means no size was given. fontSize becomes 1, which keeps the button scale factor at
        // 1.0, because the factor only grows when fontSize is above 1. imgSize becomes 120, the
        // square size passed to ScaleImage and DrawButton for product pictures and for the
        // picture-based ImgAux entries.
        if (fontSize == 0)
            {
                fontSize = 1;
            }
        if (imgSize == 0)
            {
                imgSize = 120;
            }

        // A failure here returns at once with "exp_" plus the driver message. Nothing else has
        // been opened yet, so nothing needs releasing. This connection then serves every SQL
        // Server read and write, apart from the stock mirror inserts and the budget-line reads in
        // the Obras loop.
        SqlConnection sqlcon = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
        try
            {
                sqlcon.Open();
            }
        catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
        // Runs on the freshly opened connection before any export query. It has no try block
        // around it, so an exception from it leaves the method as an exception rather than as an
        // "exp_" text.
        MainMod.CriaTabelaApoio_WelraNor(sqlcon);
        // This connection is opened and closed at once only to prove that a second connection with
        // the same credentials can be made, and it stays closed afterwards. In the Servicos branch
        // of the Obras loop it is handed to a SqlDataAdapter, whose Fill opens and closes a closed
        // connection by itself.
        SqlConnection sqlconExports = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
        try
            {
                sqlconExports.Open();
                sqlconExports.Close();
            }
        catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

        // sqlComm is the shared SQL Server command for most reads and writes. Each step replaces
        // CommandText and usually clears Parameters first, because parameters added for one
        // statement stay attached and would be sent with the next. The stock step later puts a new
        // command object into this same variable.
        SqlCommand sqlComm = new SqlCommand();
        sqlComm.Connection = sqlcon;
        sqlComm.CommandTimeout = MainMod.cmdTimeout;
        // liteCon is the only SQLite connection. Every bulk copy and every hand-built insert or
        // update writes through it, and it stays open until the cleanup just before the file is
        // renamed.
        SQLiteConnection liteCon = new SQLiteConnection(connstrLite);
        try
            {
                liteCon.Open();
            }
        catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
        SQLiteCommand liteComm = new SQLiteCommand();
        liteComm.Connection = liteCon;
        
        try
            {
                // Turning off the rollback journal and the sync waits makes the many inserts that
                // follow faster. SQLite then gives no rollback protection for this file while it
                // is written, so an interrupted export can leave it partly filled. The rename at
                // the end runs only after the steps above have all finished without returning.
                liteComm.CommandText = "PRAGMA journal_mode = OFF"; liteComm.ExecuteNonQuery();
                liteComm.CommandText = "PRAGMA synchronous = 0"; liteComm.ExecuteNonQuery();
            }
        catch (Exception ex)
            {
                // Releases the SQLite side first and the SQL Server side second. The same release
                // sequence, usually preceded by rsVend.Close, ends almost every later failure
                // branch before its "exp_" text is returned.
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_" + ex.Message;
            }

        StringBuilder sb;
        StringBuilder sbi;
        SqlDataReader rsVend;
        // These locals hold values copied from the user's UtilConfGeral row in the configuration
        // read below. When that read finds no row they keep these defaults: text fields stay
        // empty, the day counts stay 0, lFiltraCliVendedor stays 0 and the three vEli flags stay
        // 1.
        string lVendedor = "";
        string lArmazem = "";
        string NumInfoExtra = "";
        bool ltemVend = false;
        int lnumdiasmov = 0;
        int lnumdiasmovProd = 0;
        string lUtilizador = "";
        string lVendaPronto = "";
        string lVendaCredito = "";
        string lVendaProntoB = "";
        string lVendaCreditoB = "";
        string lLastGuiaTipo = "";
        string lLastGuiaNumero = "";
        string lLastGuiaAno = "";
        string lDVendaPronto = "";
        string lDVendaCredito = "";
        string lDVendaProntoB = "";
        string lDVendaCreditoB = "";
        string lDataAltIva = "";
        string lEncomenda = "";
        string lCredCli = "";
        string lFiltrarGrupoCli = "";
        string lFiltrarFamCli = "";
        string lFiltrarSubFamCli = "";
        string lAnoAfect = "";
        // Name of the SQL Server temporary table that holds the filtered client codes. The "##"
        // prefix makes it a global temporary table in SQL Server. Most client-bound copies below
        // join to it by Codigo, so its contents decide which clients, documents and movements
        // reach the file.
        string tt_AWClientes = "##AWClientes_" + lVendedor;
        string lLastGuiaATDocCodeID = "";
        int lFiltraCliVendedor = 0;
        string lvDocConfere = "";
        int vEliFacturas = 1;
        int vEliRecibos = 1;
        int vEliEncomendas = 1;

        // First pass over the configuration. It only checks that a UtilConfGeral row exists for
        // this user with VendDef 'U' and both warehouse fields filled, and it reads the
        // AWVendedor_ApenasProComExist flag. The VarChar size of 2 means a longer utilizador value
        // is cut to its first two characters before it reaches the server.
        sqlComm.CommandText = "Select NumRegisto, AWVendedor_ApenasProComExist from UtilConfGeral Where Utilizador=@Utilizador and VendDef='U' and Len(ArmazemVendedor)>0 and len(Armazem)>0 ";
        sqlComm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
        rsVend = sqlComm.ExecuteReader();
        ltemVend = rsVend.Read();
        int ltemProductExist = 0;

        if (ltemVend)
            {
                // A value of 1 limits the exported Produtos to codes with at least one MovProduto
                // row in the seller's warehouse. After stock is computed, it also deletes products
                // whose summed stock is zero or less. Any other value exports all products that
                // pass the basic filter.
                ltemProductExist = MainMod.drint(rsVend["AWVendedor_ApenasProComExist"]);
            }
        rsVend.Close();

        // Without a matching row there is no seller, warehouse or document types to work from. The
        // export stops with a fixed user-facing message after the usual release of both
        // connections, and the SQLite file is left unrenamed.
        if (!ltemVend)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_" + "Configuração de Vendedor" + " " + "O utilizador introduzido na configuração da empresa no dispositivo não está devidamente configurado (parâmetros do vendedor associado)!";
            }

        // The version text is later written as VersaoApp on each opening-balance row. Any failure,
        // including an empty Actualiza table whose scalar is null, is swallowed and leaves lvdaspp
        // empty instead of stopping the export.
        sqlComm.CommandText = "Select Versao from Actualiza";
      string lvdaspp = "";
            try
            {
                lvdaspp = sqlComm.ExecuteScalar().ToString();
            }
            catch 
            { } 

        int lBloqMovDepoisTransf = 0;
        // lnumviasimpenc starts at 1 and becomes Vias on the order document type added to
        // TabTipoMov. lvendrec, lvendrecc and ldremrecc are filled from the SQLite copy of
        // ParamGeral. They supply the currency and the two document types written on the
        // opening-balance rows.
        int lnumviasimpenc = 1;
        string lcredcliB = "";
        string lvencredloja = "";
        string lvencredlojar = "";
        string lvencdevloja = "";
        string lvendrec = "";
        string lvendrecc = "";
        string ldremrecc = "";
        string dirnota = "";

        DateTime lAgora;
        string lHora;
        string lData;

        try
            {
                // The export date and time go into DataUltExport and HoraUltExport as "yyyy-MM-dd"
                // and "HH:mm:ss" text. lData is reused later as the start of the movement window,
                // where it is recomputed from today's midnight.
                lData = DateTime.Now.ToString("yyyy-MM-dd");
                lHora = DateTime.Now.ToString("HH:mm:ss");
                // GetDataAltIva receives the shared sqlComm, so it runs before CommandText and
                // Parameters are set for the full configuration read. The Clear that follows also
                // drops the @Utilizador parameter added for the first check, so the name is not
                // bound twice.
                lDataAltIva = welraNor.GetDataAltIva(sqlComm);

                sqlComm.CommandText = "Select * from UtilConfGeral Where Utilizador=@utilizador and VendDef='U' and len(ArmazemVendedor)>0 and len(Armazem)>0 ";
                sqlComm.Parameters.Clear();
                sqlComm.Parameters.Add("@utilizador",SqlDbType.VarChar, 2).Value = utilizador;
                rsVend = sqlComm.ExecuteReader();
        
                // Second read of the same UtilConfGeral row, this time taking every column it
                // needs. If the row vanished between the two reads, the locals keep their defaults
                // and the export goes on with an empty seller and warehouse.
                if (rsVend.Read())
                {
                    lVendedor = rsVend["VendedorUtil"].ToString();
                    lArmazem = rsVend["Armazem"].ToString();
                    lFiltrarGrupoCli = rsVend["AWvendedor_FiltrarGruposClientes"].ToString();
                    // Each filter list is forced to end with ";" so that CharIndex(';' + code + ';',
                    // ';' + list) also matches the last entry. For example, "A;B" becomes "A;B;", and
                    // Grupo "B" then matches.
                    if (!lFiltrarGrupoCli.EndsWith(";")) lFiltrarGrupoCli = lFiltrarGrupoCli + ";";
                    lFiltrarFamCli = rsVend["AWvendedor_FiltrarFamClientes"].ToString();
                    if (!lFiltrarFamCli.EndsWith(";")) lFiltrarFamCli = lFiltrarFamCli + ";";
                    lFiltrarSubFamCli = rsVend["AWvendedor_FiltrarSubFamClientes"].ToString();
                    if (!lFiltrarSubFamCli.EndsWith(";")) lFiltrarSubFamCli = lFiltrarSubFamCli + ";";
                    // Both day counts come through MainMod.drint. lnumdiasmov sets how many days
                    // back the client documents, product movements and their extra data are
                    // copied. lnumdiasmovProd sets the window for the MovProdutoHistProCli history
                    // near the end.
                    lnumdiasmov = MainMod.drint(rsVend["AWvendedor_NumDiasMovCliente"]);
                    lnumdiasmovProd = MainMod.drint(rsVend["AWvendedor_NumDiasMovProduto"]);
                    lBloqMovDepoisTransf = MainMod.drint(rsVend["AWvendedor_BloquearEquipAposTransf"]);
                    lUtilizador = utilizador;
                    lVendaPronto = rsVend["VendedorVPronto"].ToString();
                    lVendaCredito = rsVend["VendedorVCredito"].ToString();
                    lDVendaPronto = rsVend["VendedorDVPronto"].ToString();
                    lDVendaCredito = rsVend["VendedorDVCredito"].ToString();
                    lVendaProntoB = rsVend["VendedorGTransp"].ToString();
                    lVendaCreditoB = rsVend["VendedorGRemessa"].ToString();
                    lDVendaProntoB = rsVend["VendedorQuebras"].ToString();
                    lvencredloja = rsVend["VendedorVCreditoLoja"].ToString();
                    lvencredlojar = rsVend["VendedorVCreditoLojaR"].ToString();
                    lvencdevloja = rsVend["VendedorDVCreditoLoja"].ToString();
                    // lEncomenda is the code of the order document type built for this seller; for
                    // example, seller "07" gives "ENCOMAW07". It is the Encomenda value in
                    // ConfiguraExportVendedores and the code of the extra TabTipoMov row, and it
                    // selects which MovProcessos rows feed TipoMovHash.
                    lEncomenda = "ENCOMAW" + lVendedor;
                    dirnota = rsVend["VendedorUtil"] + rsVend["NumUltEnc"].ToString();
                    lCredCli = rsVend["VendedorRecibos"].ToString();
                    lFiltraCliVendedor = MainMod.drint(rsVend["AWvendedor_FiltrarClientesDoVendedor"]);
                    // The last-guia tipo, numero and ano identify one document that is copied by
                    // its exact keys near the end: MovCliente, MovProduto, DadosTransporte,
                    // MovProdutoOutrosDados and both Impostos tables. The date-window copies of
                    // MovCliente, MovProduto and MovProdutoOutrosDados leave that tipo out.
                    lLastGuiaTipo = rsVend["AWvendedor_LastGuiaTipo"].ToString();
                    lLastGuiaNumero = rsVend["AWvendedor_LastGuiaNumero"].ToString();
                    lLastGuiaAno = rsVend["AWvendedor_LastGuiaAno"].ToString();
                    lLastGuiaATDocCodeID = rsVend["AWvendedor_LastGuiaAtDocCodeID"].ToString();
                    lnumviasimpenc = MainMod.drint(rsVend["NumViasImpEnc"]);
                    lvDocConfere = rsVend["VendedorDocConfere"].ToString();
                    // The three vEli values default to 1 when no row is read and are passed
                    // unchanged to ConfiguraExportVendedores. Nothing else in the method reads
                    // them.
                    vEliFacturas = MainMod.drint(rsVend["AWVendedor_EliFacturas"]);
                    vEliRecibos = MainMod.drint(rsVend["AWVendedor_EliRecibos"]);
                    vEliEncomendas = MainMod.drint(rsVend["AWVendedor_EliEncomendas"]);
                }
                rsVend.Close();
                rsVend.Dispose();

                // A non-blank result from AWVendedor_GeraGTR replaces the last-guia
                // identification. Tipo, numero and ano become empty, and the result text with
                // "exp_" removed is stored as LastGuiaATDocCodeID; for example, "exp_X1" is stored
                // as "X1". With an empty tipo, the window copies only leave out rows whose Tipo is
                // empty, and the targeted copies look for empty keys.
                if (lUltVendaPreco.Trim().Length > 0) {
                    lLastGuiaTipo = "";
                    lLastGuiaNumero = "";
                    lLastGuiaAno = "";
                    lLastGuiaATDocCodeID = lUltVendaPreco.Replace("exp_", "");
                }

                // One ConfiguraExportVendedores row per export records the seller, the warehouse,
                // the document type codes, the window size, the last-guia data, the export date
                // and time, the VAT change date from GetDataAltIva and the device key. Every value
                // is bound as a named parameter matching the column list.
                sb = new StringBuilder();
                sb.Append("Insert Into ConfiguraExportVendedores ");
                sb.Append(" ( Vendedor, Armazem, VendaPronto, VendaProntoB, VendaCredito, VendaCreditoB, DVendaPronto, DVendaProntoB, DVendaCredito, DVendaCreditoB, VendedorVCreditoLoja, VendedorVCreditoLojaR, VendedorDVCreditoLoja, Encomenda, CredCli, CredCliB, NumDiasMovCli, UtilAssoc, BloqMovDepoisTransf, LastGuiaTipo, LastGuiaNum, LastGuiaAno, LastGuiaATDocCodeID, DataUltExport, HoraUltExport, DataAltIva, FiltraCliVendedor, ChaveEquipamento, VendedorDocConfere, EliFacturas, EliRecibos, EliEncomendas )");
                sb.Append(" VALUES ");
                sb.Append(" ( @Vendedor, @Armazem, @VendaPronto, @VendaProntoB, @VendaCredito, @VendaCreditoB, @DVendaPronto, @DVendaProntoB, @DVendaCredito, @DVendaCreditoB, @VendaCreditoLoja, @VendaCreditoLojaR, @DVendaCreditoLoja, @Encomenda, @CredCli, @CredCliB, @NumDiasMovCli, @UtilAssoc, @BloqMovDepoisTransf, @LastGuiaTipo, @LastGuiaNum, @LastGuiaAno, @LastGuiaATDocCodeID, @DataUltExport, @HoraUltExport, @DataAltIva, @FiltraCliVendedor, @ChaveEquipamento, @VendedorDocConfere, @EliFacturas, @EliRecibos, @EliEncomendas )");

                // A separate SQLite command keeps the 32 parameters of this insert off liteComm,
                // whose parameter set is rebuilt by later steps. The command is disposed as soon
                // as the row is written.
                SQLiteCommand liteCommBulk = new SQLiteCommand();
                liteCommBulk.Connection = liteCon;
                liteCommBulk.CommandText = sb.ToString();

                liteCommBulk.Parameters.Add("@Vendedor", DbType.String).Value = lVendedor;
                liteCommBulk.Parameters.Add("@Armazem", DbType.String).Value = lArmazem;
                liteCommBulk.Parameters.Add("@VendaPronto", DbType.String).Value = lVendaPronto;
                liteCommBulk.Parameters.Add("@VendaProntoB", DbType.String).Value = lVendaProntoB;
                liteCommBulk.Parameters.Add("@VendaCredito", DbType.String).Value = lVendaCredito;
                liteCommBulk.Parameters.Add("@VendaCreditoB", DbType.String).Value = lVendaCreditoB;
                liteCommBulk.Parameters.Add("@DVendaPronto", DbType.String).Value = lDVendaPronto;
                liteCommBulk.Parameters.Add("@DVendaProntoB", DbType.String).Value = lDVendaProntoB;
                liteCommBulk.Parameters.Add("@DVendaCredito", DbType.String).Value = lDVendaCredito;
                liteCommBulk.Parameters.Add("@DVendaCreditoB", DbType.String).Value = lDVendaCreditoB;
                liteCommBulk.Parameters.Add("@VendaCreditoLoja", DbType.String).Value = lvencredloja;
                liteCommBulk.Parameters.Add("@VendaCreditoLojaR", DbType.String).Value = lvencredlojar;
                liteCommBulk.Parameters.Add("@DVendaCreditoLoja", DbType.String).Value = lvencdevloja;
                liteCommBulk.Parameters.Add("@Encomenda", DbType.String).Value = lEncomenda;
                liteCommBulk.Parameters.Add("@CredCli", DbType.String).Value = lCredCli;
                liteCommBulk.Parameters.Add("@CredCliB", DbType.String).Value = lcredcliB;
                liteCommBulk.Parameters.Add("@NumDiasMovCli", DbType.Int32).Value = lnumdiasmov;
                liteCommBulk.Parameters.Add("@UtilAssoc", DbType.String).Value = lUtilizador;
                liteCommBulk.Parameters.Add("@BloqMovDepoisTransf", DbType.Int32).Value = lBloqMovDepoisTransf;
                liteCommBulk.Parameters.Add("@LastGuiaTipo", DbType.String).Value = lLastGuiaTipo;
                liteCommBulk.Parameters.Add("@LastGuiaNum", DbType.String).Value = lLastGuiaNumero;
                liteCommBulk.Parameters.Add("@LastGuiaAno", DbType.String).Value = lLastGuiaAno;
                liteCommBulk.Parameters.Add("@LastGuiaATDocCodeID", DbType.String).Value = lLastGuiaATDocCodeID;
                liteCommBulk.Parameters.Add("@DataUltExport", DbType.String).Value = lData;
                liteCommBulk.Parameters.Add("@HoraUltExport", DbType.String).Value = lHora;
                liteCommBulk.Parameters.Add("@DataAltIva", DbType.String).Value = lDataAltIva;
                liteCommBulk.Parameters.Add("@FiltraCliVendedor", DbType.Int32).Value = lFiltraCliVendedor;
                // ChaveEquipamento records which device this file was built for. The same deviceid
                // is then written back to UtilConfGeral.AWvendedor_Deviceid on the server.
                liteCommBulk.Parameters.Add("@ChaveEquipamento", DbType.String).Value = deviceid;
                liteCommBulk.Parameters.Add("@VendedorDocConfere", DbType.String).Value = lvDocConfere;
                liteCommBulk.Parameters.Add("@EliFacturas", DbType.Int32).Value = vEliFacturas;
                liteCommBulk.Parameters.Add("@EliRecibos", DbType.Int32).Value = vEliRecibos;
                liteCommBulk.Parameters.Add("@EliEncomendas", DbType.Int32).Value = vEliEncomendas;
                liteCommBulk.ExecuteNonQuery();
                liteCommBulk.Dispose();
            }
        catch (Exception ex)
            {
                // A failure while reading the configuration or writing this row returns the text
                // tagged "ConfiguraExportVendedores". As in every later branch, the tag names the
                // step that failed, followed by the exception message.
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ConfiguraExportVendedores" + " " + ex.Message;
            }

            try
            {
                // Records on the server which device received this seller's export. Errors are
                // swallowed, so a failed update does not stop the export. The VarChar sizes cut
                // deviceid to 40 characters and utilizador to 2.
                sqlComm.Parameters.Clear();
                sqlComm.CommandText = "Update UtilConfGeral Set AWvendedor_Deviceid=@deviceid where Utilizador=@utilizador";
                sqlComm.Parameters.Add("@deviceid", SqlDbType.VarChar, 40).Value = deviceid;
                sqlComm.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            //Filtro de clientes
            sqlComm.CommandText = "Drop Table " + tt_AWClientes ;
            // The drop fails when the table does not exist yet, and that error is ignored. If the
            // table still exists after this point, the create below fails and the export stops.
            // Otherwise the create starts from an empty table, so client codes from an earlier run
            // are not reused.
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch
            { }
          
            // The filter table holds one nullable Codigo column of up to 10 characters. It is
            // filled once from Clientes and then joined by the Clientes, ClientesMoradas,
            // SubClientes, MovCliente, MovProduto, MovProdutoOutrosDados and MovProdutoHistProCli
            // reads and by the opening-balance query.
            sb = new StringBuilder();
            sb.AppendFormat("Create Table {0} ", tt_AWClientes );
            sb.Append("(Codigo varchar (10) null) ");
            sqlComm.CommandText = sb.ToString();
            try 
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close(); 
                 sqlcon.Dispose();
                return "exp_" + tt_AWClientes + " " + ex.Message;
            }

            // Clears the @deviceid and @utilizador parameters of the UtilConfGeral update, because
            // the filter insert adds its own parameters, and only for the conditions that apply.
            sqlComm.Parameters.Clear();
            sb = new StringBuilder();
            sb.AppendFormat("Insert into {0} (Codigo) ", tt_AWClientes );
            // Clients with NumRegisto 0 or below never enter the filter. Each configured condition
            // below is joined with AND, so a client must pass every list that is set. With no list
            // set and seller filtering off, every client with NumRegisto above 0 is exported.
            sb.Append("(Select Codigo from Clientes Where Clientes.NumRegisto > 0 ");
            // Because the lists always end in ";", an empty setting arrives as ";" with length 1
            // and adds no condition. A single code such as "A" arrives as "A;" with length 2 and
            // turns the condition on.
            if (lFiltrarGrupoCli.Trim().Length > 1)
            {
                // The list is bound as a parameter, not pasted into the text. With list "A;B;" the
                // server searches ";A;B;" for ";B;" and finds it at position 3, so a client with
                // Grupo "B" passes. Grupo "C" gives 0 and is left out. Families and subfamilies
                // work the same way.
                sb.Append(" and CharIndex(';' + Clientes.Grupo + ';', ';' + @FiltroGrupo) > 0 ");
                sqlComm.Parameters.AddWithValue("@FiltroGrupo", lFiltrarGrupoCli);
            }
            if (lFiltrarFamCli.Trim().Length > 1)
            {
                sb.Append(" and CharIndex(';' + Clientes.Familia + ';', ';' + @FiltroFamilia) > 0 ");
                sqlComm.Parameters.AddWithValue("@FiltroFamilia", lFiltrarFamCli);
            }
            if (lFiltrarSubFamCli.Trim().Length > 1)
            {
                sb.Append(" and CharIndex(';' + Clientes.SubFamilia + ';', ';' + @FiltroSubFamilia) > 0 ");
                sqlComm.Parameters.AddWithValue("@FiltroSubFamilia", lFiltrarSubFamCli);
            }
            // With AWvendedor_FiltrarClientesDoVendedor set to 1, only clients whose
            // Clientes.Vendedor equals the seller code from UtilConfGeral are kept. Any other
            // value does not filter by seller.
            if (lFiltraCliVendedor == 1)
            {
                sb.Append(" and Clientes.Vendedor=@FiltroVendedor");
                sqlComm.Parameters.AddWithValue("@FiltroVendedor", lVendedor);
            }
            // Closes the sub-select that the INSERT wraps in parentheses.
            sb.Append(") ");

            sqlComm.CommandText = sb.ToString();

            // A failure to fill the filter stops the export before any client data is copied, and
            // the returned text carries the table name.
            try 
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close(); 
                sqlcon.Dispose();
                return "exp_Insert no " + tt_AWClientes + " " + ex.Message;
            }

            //Start export
            sb = new StringBuilder();
            // The export begins with the whole Actualiza table. The nolock hint on this and most
            // later reads lets them run without waiting on locks held by other sessions, at the
            // cost of possibly reading rows that are not yet committed.
            sb.Append("Select * ");
            sb.Append(" From Actualiza with (nolock) ");
        
            try 
            {
                // SQLiteBulkInsert copies the rows of the given SELECT into the named SQLite
                // table. The extra arguments (blank when unused) append column names, constant values and a
                // list of columns, as each call shows.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Actualiza", "", "");
            } 
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Actualiza" + " " + ex.Message;
            }

            //ParamGeral
            try
            {
                // ParamGeral is copied first and then read back from the SQLite copy, so the copy
                // must come before the read. TipoSiCliC and TipoSiCliD give the document types for
                // credit and debit opening balances. AnoCalculo gives the first year counted, and
                // CambioDef gives the currency written on them. If the table is empty, these stay
                // empty.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, string.Format("Select * from ParamGeral with (nolock) "), "ParamGeral", "", "");
                liteComm.CommandText = string.Format("Select TipoSiCliC, TipoSiCliD, AnoCalculo, CambioDef from ParamGeral ");
                liteComm.Parameters.Clear();
                SQLiteDataReader rsC = liteComm.ExecuteReader();
                if (rsC.Read())
                {
                    lvendrecc = rsC["TipoSiCliC"].ToString();
                    ldremrecc = rsC["TipoSiCliD"].ToString();
                    lAnoAfect = rsC["AnoCalculo"].ToString();
                    lvendrec = rsC["CambioDef"].ToString();
                }
                rsC.Close();
                rsC.Dispose();
            }
            catch (Exception ex)
            {
                 rsVend.Close();
                 liteComm.Dispose();
                 liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose(); 
                sqlcon.Close(); 
                sqlcon.Dispose();
                return "exp_ParamGeral" + " " + ex.Message;
            }

            try
            {
                // Copied whole after ParamGeral. A failure here is reported under its own table
                // name.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, string.Format("Select * from ParamGeral_OutrosDados with (nolock) "), "ParamGeral_OutrosDados", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ParamGeral_OutrosDados" + " " + ex.Message;
            }
            //Exporta clientes
            try
            {
                // Only clients present in the filter table are copied. RegistoServer is appended
                // with the value 1 on every copied row, and FotoNormal and FotoCompleta form the
                // column list passed to the copy routine.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, string.Format("Select Clientes.* from Clientes with (nolock) inner join  {0} as FiltroCli on  FiltroCli.Codigo = Clientes.Codigo ", tt_AWClientes), "Clientes", ",RegistoServer", ",1", "FotoNormal;FotoCompleta;");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Clientes" + " " + ex.Message;
            }

            //Exporta ClientesMoradas
            try
            {
                // Addresses use the same client filter, matched through ClientesMoradas.Cliente,
                // so only addresses of exported clients are copied.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, string.Format("Select ClientesMoradas.* from ClientesMoradas with (nolock) inner join  {0} as FiltroCli on  FiltroCli.Codigo = ClientesMoradas.Cliente ", tt_AWClientes), "ClientesMoradas", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ClientesMoradas" + " " + ex.Message;
            }
            //Exporta SubClientes
            try
            {
                // Sub-clients are matched the same way through SubClientes.Cliente, and no extra
                // columns are added.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, string.Format("Select SubClientes.* from SubClientes with (nolock) inner join  {0} as FiltroCli on  FiltroCli.Codigo = SubClientes.Cliente", tt_AWClientes), "SubClientes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_SubClientes" + " " + ex.Message;
            }
            //TabTipoMv
            try
            {
                // Takes the lowest TabSituacao code with Movimenta equal to 1, in Codigo order, as
                // the Situacao of the order document type added below.
                string lsituacao = MainMod.GetFieldValue(sqlcon, "Select Top 1 Codigo from TabSituacao Where isnull(Movimenta,0)=1 Order By Codigo").ToString();
          
                sb = new StringBuilder();
                sb.Append("Select TabTipoMov.* ");
                sb.Append(" From TabTipoMov with (nolock) ");
                // Only document types of modules FC, EC and CL with CopiaDocumentoOriginal 0 are
                // copied. The seller's own order type is then added by hand rather than read from
                // the server.
                sb.Append(" Where (TabTipoMov.Modulo='FC' or TabTipoMov.Modulo='EC' or TabTipoMov.Modulo='CL') and TabTipoMov.CopiaDocumentoOriginal=0  ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabTipoMov", "", "");

                // The extra TabTipoMov row describes the order type lEncomenda in module EC.
                // AfectaIva is 0 and the client, supplier, bank, cash and stock flags are "NA".
                // Numbering starts at "00000000", Situacao is the code found above and Vias comes
                // from NumViasImpEnc. ControloHash is 1 and TipoMovClassifica is "NE".
                SQLiteCommand liteCommBulk = new SQLiteCommand();
                liteCommBulk.Connection = liteCon;

                sb = new StringBuilder();
                sb.Append("INSERT INTO TabTipoMov ");
                sb.Append("(Codigo, Descricao, Modulo, AfectaIva, Devolucao, Proforma, GuiaTransp, AfectaCli, AfectaFor, AfectaBan, AfectaCaixa, AfectaStk, Observa, Situacao, Utilizador, DataSys, UltNumero, ImpDoc, AbreCaixa, ConfPassa, Vias, AfectaLOJAS, TipoTransit, CodigoEDI, PermiteLancarStkZero, EfectuaReconciliacao, ValorParaImpressao, CopiaDocumentoOriginal, ControloHash, TipoMovClassifica, Autorizacao, RecebePorEMailPDF, IncrementaMes, CopiaDocumentoOriginal_Manual, AutoFacturacao, Adiantamento, MotivoIseIVA, TipoSubstitui, JaExistiaAntesEquivalencias, AutoFacturacaoAtribNA, CopiaDocumentoOriginal_ConfirmaEnvioWebS, PedeDadosTransp, DocTranspEnviaAT, PedeRefGuia, DocContaTerc, GtTipoCriar, CopiaDocumentoOriginal_Integrado, IvaCaixa, IvaCaixaTipoCriar, SNG_PedeDepartamento, SNG_ObrigDepartamento, SNG_PedePrograma, SNG_ObrigPrograma, SNG_PedeMeio, SNG_ObrigMeio, SNG_InibirQuandoCompleto, SNG_PrecoEntMov, ImpDoc2Via, TipoDesconto, Recibo, ReciboEquiv, CAE)");
                sb.Append(" VALUES ");
                sb.Append("(@Codigo, @Descricao, @Modulo, @AfectaIva, @Devolucao, @Proforma, @GuiaTransp, @AfectaCli, @AfectaFor, @AfectaBan, @AfectaCaixa, @AfectaStk, @Observa, @Situacao, @Utilizador, @DataSys, @UltNumero, @ImpDoc, @AbreCaixa, @ConfPassa, @Vias, @AfectaLOJAS, @TipoTransit, @CodigoEDI, @PermiteLancarStkZero, @EfectuaReconciliacao, @ValorParaImpressao, @CopiaDocumentoOriginal, @ControloHash, @TipoMovClassifica, @Autorizacao, @RecebePorEMailPDF, @IncrementaMes, @CopiaDocumentoOriginal_Manual, @AutoFacturacao, @Adiantamento, @MotivoIseIVA, @TipoSubstitui, @JaExistiaAntesEquivalencias, @AutoFacturacaoAtribNA, @CopiaDocumentoOriginal_ConfirmaEnvioWebS, @PedeDadosTransp, @DocTranspEnviaAT, @PedeRefGuia, @DocContaTerc, @GtTipoCriar, @CopiaDocumentoOriginal_Integrado, @IvaCaixa, @IvaCaixaTipoCriar, @SNG_PedeDepartamento, @SNG_ObrigDepartamento, @SNG_PedePrograma, @SNG_ObrigPrograma, @SNG_PedeMeio, @SNG_ObrigMeio, @SNG_InibirQuandoCompleto, @SNG_PrecoEntMov, @ImpDoc2Via, @TipoDesconto, @Recibo, @ReciboEquiv, @CAE)");
                liteCommBulk.CommandText = sb.ToString();

                liteCommBulk.Parameters.Add("@Codigo", DbType.String).Value = lEncomenda;
                liteCommBulk.Parameters.Add("@Descricao", DbType.String).Value = "Encomenda de Cliente";
                liteCommBulk.Parameters.Add("@Modulo", DbType.String).Value = "EC";
                liteCommBulk.Parameters.Add("@AfectaIva", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@Devolucao", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@Proforma", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@GuiaTransp", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@AfectaCli", DbType.String).Value = "NA";
                liteCommBulk.Parameters.Add("@AfectaFor", DbType.String).Value = "NA";
                liteCommBulk.Parameters.Add("@AfectaBan", DbType.String).Value = "NA";
                liteCommBulk.Parameters.Add("@AfectaCaixa", DbType.String).Value = "NA";
                liteCommBulk.Parameters.Add("@AfectaStk", DbType.String).Value = "NA";
                liteCommBulk.Parameters.Add("@Observa", DbType.String).Value = "Encomenda de Cliente";
                liteCommBulk.Parameters.Add("@Situacao", DbType.String).Value = lsituacao;
                liteCommBulk.Parameters.Add("@Utilizador", DbType.String).Value = utilizador;
                // DataSys is the moment of the export. Every other field not taken from the
                // configuration is a fixed zero or empty value.
                liteCommBulk.Parameters.Add("@DataSys", DbType.DateTime).Value = DateTime.Now;
                liteCommBulk.Parameters.Add("@UltNumero", DbType.String).Value = "00000000";
                liteCommBulk.Parameters.Add("@ImpDoc", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@AbreCaixa", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@ConfPassa", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@Vias", DbType.Int32).Value = lnumviasimpenc;
                liteCommBulk.Parameters.Add("@AfectaLOJAS", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@TipoTransit", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@CodigoEDI", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@PermiteLancarStkZero", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@EfectuaReconciliacao", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@ValorParaImpressao", DbType.Double).Value = 0;
                liteCommBulk.Parameters.Add("@CopiaDocumentoOriginal", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@ControloHash", DbType.Int32).Value = 1;
                liteCommBulk.Parameters.Add("@TipoMovClassifica", DbType.String).Value = "NE";
                liteCommBulk.Parameters.Add("@Autorizacao", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@RecebePorEMailPDF", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@IncrementaMes", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@CopiaDocumentoOriginal_Manual", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@AutoFacturacao", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@Adiantamento", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@MotivoIseIVA", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@TipoSubstitui", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@JaExistiaAntesEquivalencias", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@AutoFacturacaoAtribNA", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@CopiaDocumentoOriginal_ConfirmaEnvioWebS", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@PedeDadosTransp", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@DocTranspEnviaAT", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@PedeRefGuia", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@DocContaTerc", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@GtTipoCriar", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@CopiaDocumentoOriginal_Integrado", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@IvaCaixa", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@IvaCaixaTipoCriar", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@SNG_PedeDepartamento", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_ObrigDepartamento", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_PedePrograma", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_ObrigPrograma", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_PedeMeio", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_ObrigMeio", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_InibirQuandoCompleto", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@SNG_PrecoEntMov", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@ImpDoc2Via", DbType.String).Value = 0;
                liteCommBulk.Parameters.Add("@TipoDesconto", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@Recibo", DbType.Int32).Value = 0;
                liteCommBulk.Parameters.Add("@ReciboEquiv", DbType.String).Value = "";
                liteCommBulk.Parameters.Add("@CAE", DbType.String).Value = "";
                liteCommBulk.ExecuteNonQuery();
                liteCommBulk.Dispose();
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabTipoMov" + " " + ex.Message;

            }

            //TabTipoMovSeriesAT
            try
            {
                // Document series, collectors and the client group, family and subfamily tables
                // are copied whole, with no filter by seller or client. Each copy has its own try
                // block, so a failure names its table.
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabTipoMovSeriesAT with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabTipoMovSeriesAT", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabTipoMovSeriesAT" + " " + ex.Message;
            }
            //TabCobradores
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabCobradores with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabCobradores", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabCobradores" + " " + ex.Message;

            }
            //TabGrupoCli
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabGrupoCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabGrupoCli", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabGrupoCli" + " " + ex.Message;

            }
            //TabFamCli
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabFamCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabFamCli", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabFamCli" + " " + ex.Message;

            }
            //TabSubFamCli
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabSubFamCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabSubFamCli", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();

                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabSubFamCli" + " " + ex.Message;

            }


            //Produtos
            try
            {
                sb = new StringBuilder();
                sb.Append("Select ");
                // Three correlated sub-queries add warehouse cost fields to every product. Each
                // takes the most recent MovProduto entry with AfectaStk 'E+' in the seller's
                // warehouse, ordered by Data and then NumRegisto descending, and reads
                // Armazem_UPCompra, Armazem_UPCusto or Armazem_PMCusto from it. A product with no
                // such entry, or a null value, gets 0.
                sb.AppendFormat(" isnull((Select top 1 Armazem_UPCompra=Isnull(Armazem_UPCompra,0) from MovProduto as mp with(nolock) Where mp.Codigo=Produtos.Codigo and mp.Armazem='{0}' and mp.AfectaStk='E+' Order by mp.Data DESC,mp.NumRegisto DESC ),0) as  Armazem_UPCompra , ", lArmazem);
                sb.AppendFormat(" isnull((Select top 1 Armazem_UPCusto=Isnull(Armazem_UPCusto,0) from MovProduto as mp with(nolock) Where mp.Codigo=Produtos.Codigo and mp.Armazem='{0}' and mp.AfectaStk='E+' Order by mp.Data DESC,mp.NumRegisto DESC ),0) as  Armazem_UPCusto , ", lArmazem);
                sb.AppendFormat(" isnull((Select top 1 Armazem_PMCusto=Isnull(Armazem_PmCusto,0) from MovProduto as mp with(nolock) Where mp.Codigo=Produtos.Codigo and mp.Armazem='{0}' and mp.AfectaStk='E+' Order by mp.Data DESC,mp.NumRegisto DESC ),0) as  Armazem_PMCusto , ", lArmazem);
                sb.Append(" Produtos.* ");
                sb.Append(" From Produtos with (nolock) ");
                // Products with NumRegisto 0 or below and those with Medic equal to '1' are left
                // out. The rows are ordered by product code.
                sb.Append(" Where Produtos.NumRegisto>0 and Produtos.Medic <> '1' ");
                // With the stock-only option on, a product also needs at least one MovProduto row
                // in the seller's warehouse. The later delete then removes those whose counted
                // stock is not positive.
                if (ltemProductExist == 1) { sb.AppendFormat(" and (Select count(MPro.NumRegisto) from MovProduto as MPro With (NoLock) Where MPro.Codigo = Produtos.Codigo and MPro.Armazem='{0}' ) > 0 ", lArmazem); }

                sb.Append(" Order by Produtos.Codigo ");

                // OutUniCod and OutUniQuant are appended as '' and 0 on every product. The stock
                // step later fills them for products with OutUnidades '1' when a unit code is
                // found. Foto, FotoWeb and FotoWeb1 form the column list given to the copy
                // routine.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Produtos", ", OutUniCod, OutUniQuant", ", '',0 ", "Foto;FotoWeb;FotoWeb1;");
                 
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose(); 

                sqlcon.Close(); 
                sqlcon.Dispose();
                return "exp_Produtos" + " " + ex.Message;

            }
            //TabGrupoPro
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabGrupoPro with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabGrupoPro", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();                
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabGrupoPro" + " " + ex.Message;
            }
            //TabFamPro
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabFamPro with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabFamPro", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabFamPro" + " " + ex.Message;
            }
            //TabSubFamPro
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabSubFamPro with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabSubFamPro", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabSubFamPro" + " " + ex.Message;
            }
            //TabIva
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabIva with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabIva", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose(); 
                sqlcon.Close(); 
                sqlcon.Dispose();
                return "exp_TabIva" + " " + ex.Message;
            }
            //TabPostal
            try
            {
                sb = new StringBuilder();
                sb.Append("Select distinct TabPostal.Codigo, TabPostal.Descricao, TabPostal.Rua, TabPostal.Distrito,");
                sb.Append(" TabPostal.DataSys, TabPostal.Utilizador");
                sb.Append(" from TabPostal");
                // A postal code is exported when its first two characters equal the first two
                // characters of any client's CodPost. For example, a client whose code starts "47"
                // brings every TabPostal code starting "47". The join uses all of Clientes, not
                // the filter table, and distinct removes repeats when many clients share a prefix.
                sb.Append(" Inner Join Clientes on Substring(Clientes.CodPost,1,2)=Substring(TabPostal.Codigo,1,2)");
                sb.Append(" Order by TabPostal.Codigo");
                // RegistoServer is appended with the value 1 on each postal row, as for clients.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabPostal", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close(); 
                sqlcon.Dispose();
                return "exp_TabPostal" + " " + ex.Message;

            }
            //TabVendedor
            try
            {
                // Sellers, units, exchange rates and HistoricoObs are copied whole, each in its
                // own try block.
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabVendedor with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabVendedor", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabVendedor" + " " + ex.Message;

            }

            //TabUnidades
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabUnidades with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabUnidades", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabUnidades" + " " + ex.Message;

            }
            //Cambios
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From Cambios with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Cambios", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Cambios" + " " + ex.Message;

            }
            //HistoricoObs
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From HistoricoObs with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "HistoricoObs", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_HistoricoObs" + " " + ex.Message;

            }


            //UtilConfGeral
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From UtilConfGeral with (nolock) ");
                // Only this user's UtilConfGeral row is copied. Single quotes in the code are
                // doubled so they stay inside the SQL string literal; for example, A'B becomes
                // A''B.
                sb.AppendFormat(" Where Utilizador='{0}'", lUtilizador.Replace("'", "''"));
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "UtilConfGeral", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_UtilConfGeral" + " " + ex.Message;

            }
            //ImpostosConfig
            try
            {
                // Tax configuration, VAT exemption reasons, ClientesTabIVA, Composicao, ConfigEnc,
                // ConfigSIBS and Localizacao are copied whole, with no client or seller filter.
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ImpostosConfig with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ImpostosConfig", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ImpostosConfig" + " " + ex.Message;

            }
            //TabMotivosIseIva
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabMotivosIseIva with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabMotivosIseIva", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabMotivosIseIva" + " " + ex.Message;
            }
            //ClientesTabIVA
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ClientesTabIVA with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ClientesTabIVA", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ClientesTabIVA" + " " + ex.Message;

            }
            //Composicao
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From Composicao with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Composicao", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Composicao" + " " + ex.Message;

            }
            //ConfigEnc
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ConfigEnc with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ConfigEnc", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ConfigEnc" + " " + ex.Message;

            }
            //ConfigSIBS
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ConfigSIBS with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ConfigSIBS", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ConfigSIBS" + " " + ex.Message;

            }
            //Localizacao
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From Localizacao with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Localizacao", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Localizacao" + " " + ex.Message;

            }
            // Strips milliseconds, seconds, minutes and hours from the current time, leaving
            // midnight of today. lData is then that midnight minus lnumdiasmov days. With
            // lnumdiasmov 30 it is the date 30 days before today, and with 0 it is today.
            lAgora = DateTime.Now;
            lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
            lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
            lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
            lAgora = lAgora.AddHours(lAgora.Hour * (-1));
            lData = lAgora.AddDays(lnumdiasmov * (-1)).ToString("yyyy-MM-dd");
            string lData2;
            // lData2 is the day before lData, which is 31 days back in the same example. Opening
            // balances are summed up to and including lData2 and dated lData2, so they fall just
            // before the first day of the document window.
            lData2 = lAgora.AddDays((lnumdiasmov + 1) * (-1)).ToString("yyyy-MM-dd");

            //MovCliente
            sb = new StringBuilder();
            sbi = new StringBuilder();

            //Documentos
            sb.Append("Select MovCliente.* ");
            sb.Append(" From MovCliente with (nolock) ");
            // Client documents inside the window are those with Data on or after lData, belonging
            // to filtered clients, excluding the last-guia tipo. SoParaAtrib is appended as 0 and
            // RegistoServer as 1, and SoParaAtrib is also named in the column list.
            sb.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo ",tt_AWClientes);
            sb.AppendFormat(" Where MovCliente.Data >='{0}' and MovCliente.Tipo <> '{1}' ", lData, lLastGuiaTipo);
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovCliente", ", RegistoServer, SoParaAtrib", ", 1, 0", "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovCliente" + " " + ex.Message;
            }
            //Saldos
            sb = new StringBuilder();
            sb.Append("Select Movcliente.* ");
            sb.Append(" From MovCliente with (nolock) ");
            sb.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo " ,tt_AWClientes);
            // Older documents, with Data before lData, that still carry a SaldoDoc above zero are
            // copied too. Rows with Afecta 'NA' or any Afecta starting with 'S' are left out.
            // These rows carry SoParaAtrib 1, while the window rows carry 0.
            sb.AppendFormat(" Where MovCliente.Data <'{0}' ", lData);
            sb.Append(" and MovCliente.SaldoDoc > 0 ");
            sb.Append(" and MovCliente.Afecta <> 'NA' and Left(MovCliente.Afecta,1) <> 'S' ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovCliente", ", RegistoServer, SoParaAtrib", ", 1, 1", "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovCliente" + " " + ex.Message;
            }

            // The opening-balance insert's parameters are declared once. Each balance row below
            // only assigns values, so every name here must match both the column list and the
            // assignments exactly.
            liteComm.Parameters.Clear();

            liteComm.Parameters.Add("@Codigo", DbType.String);
            liteComm.Parameters.Add("@Descricao", DbType.String);
            liteComm.Parameters.Add("@Morada", DbType.String);
            liteComm.Parameters.Add("@Local", DbType.String);
            liteComm.Parameters.Add("@CodPostal", DbType.String);
            liteComm.Parameters.Add("@Deferencia", DbType.String);
            liteComm.Parameters.Add("@Contribuinte", DbType.String);
            liteComm.Parameters.Add("@Data", DbType.String);
            liteComm.Parameters.Add("@Tipo", DbType.String);
            liteComm.Parameters.Add("@Numero", DbType.String);
            liteComm.Parameters.Add("@Ano", DbType.String);
            liteComm.Parameters.Add("@Vendedor", DbType.String);
            liteComm.Parameters.Add("@ComissaoPer", DbType.Double);
            liteComm.Parameters.Add("@CondPag", DbType.Int32);
            liteComm.Parameters.Add("@DataVenc", DbType.String);
            liteComm.Parameters.Add("@DescFinPer", DbType.Double);
            liteComm.Parameters.Add("@DescFinVal", DbType.Double);
            liteComm.Parameters.Add("@Valor", DbType.Double);
            liteComm.Parameters.Add("@Iva", DbType.Double);
            liteComm.Parameters.Add("@TotalDoc", DbType.Double);
            liteComm.Parameters.Add("@SaldoDoc", DbType.Double);
            liteComm.Parameters.Add("@Entregou", DbType.Double);
            liteComm.Parameters.Add("@ArredondaCli", DbType.String);
            liteComm.Parameters.Add("@Afecta", DbType.String);
            liteComm.Parameters.Add("@Modulo", DbType.String);
            liteComm.Parameters.Add("@PagaComo", DbType.String);
            liteComm.Parameters.Add("@Valor1", DbType.Double);
            liteComm.Parameters.Add("@Valor2", DbType.Double);
            liteComm.Parameters.Add("@Valor3", DbType.Double);
            liteComm.Parameters.Add("@Valor4", DbType.Double);
            liteComm.Parameters.Add("@Valor5", DbType.Double);
            liteComm.Parameters.Add("@Valor6", DbType.Double);
            liteComm.Parameters.Add("@Desconto1", DbType.Double);
            liteComm.Parameters.Add("@Desconto2", DbType.Double);
            liteComm.Parameters.Add("@Desconto3", DbType.Double);
            liteComm.Parameters.Add("@Desconto4", DbType.Double);
            liteComm.Parameters.Add("@Desconto5", DbType.Double);
            liteComm.Parameters.Add("@Desconto6", DbType.Double);
            liteComm.Parameters.Add("@ValIva1", DbType.Double);
            liteComm.Parameters.Add("@ValIva2", DbType.Double);
            liteComm.Parameters.Add("@ValIva3", DbType.Double);
            liteComm.Parameters.Add("@ValIva4", DbType.Double);
            liteComm.Parameters.Add("@ValIva5", DbType.Double);
            liteComm.Parameters.Add("@ValIva6", DbType.Double);
            liteComm.Parameters.Add("@TaxIva1", DbType.Double);
            liteComm.Parameters.Add("@TaxIva2", DbType.Double);
            liteComm.Parameters.Add("@TaxIva3", DbType.Double);
            liteComm.Parameters.Add("@TaxIva4", DbType.Double);
            liteComm.Parameters.Add("@TaxIva5", DbType.Double);
            liteComm.Parameters.Add("@TaxIva6", DbType.Double);
            liteComm.Parameters.Add("@Tabiva1", DbType.String);
            liteComm.Parameters.Add("@Tabiva2", DbType.String);
            liteComm.Parameters.Add("@Tabiva3", DbType.String);
            liteComm.Parameters.Add("@Tabiva4", DbType.String);
            liteComm.Parameters.Add("@Tabiva5", DbType.String);
            liteComm.Parameters.Add("@Tabiva6", DbType.String);
            liteComm.Parameters.Add("@ObservaExt", DbType.String);
            liteComm.Parameters.Add("@Observa", DbType.String);
            liteComm.Parameters.Add("@Cambio", DbType.String);
            liteComm.Parameters.Add("@ValCambio", DbType.Double);
            liteComm.Parameters.Add("@Utilizador", DbType.String);
            liteComm.Parameters.Add("@DataSys", DbType.DateTime);
            liteComm.Parameters.Add("@Integrou", DbType.String);
            liteComm.Parameters.Add("@DataJuro", DbType.String);
            liteComm.Parameters.Add("@Armazem", DbType.String);
            liteComm.Parameters.Add("@Desconto", DbType.Double);
            liteComm.Parameters.Add("@Carga", DbType.String);
            liteComm.Parameters.Add("@Descarga", DbType.String);
            liteComm.Parameters.Add("@OutrosArm", DbType.Int32);
            liteComm.Parameters.Add("@Portes", DbType.Double);
            liteComm.Parameters.Add("@ConfPassa", DbType.Int32);
            liteComm.Parameters.Add("@NumeroTransfAuto", DbType.String);
            liteComm.Parameters.Add("@DataVencComb", DbType.String);
            liteComm.Parameters.Add("@ObsVencComb", DbType.String);
            liteComm.Parameters.Add("@Matricula", DbType.String);
            liteComm.Parameters.Add("@IncidIRS", DbType.Double);
            liteComm.Parameters.Add("@ValorIRS", DbType.Double);
            liteComm.Parameters.Add("@Caixa", DbType.String);
            liteComm.Parameters.Add("@IvaIntra1", DbType.Double);
            liteComm.Parameters.Add("@IvaIntra2", DbType.Double);
            liteComm.Parameters.Add("@IvaIntra3", DbType.Double);
            liteComm.Parameters.Add("@IvaIntra4", DbType.Double);
            liteComm.Parameters.Add("@IvaIntra5", DbType.Double);
            liteComm.Parameters.Add("@IvaIntra6", DbType.Double);
            liteComm.Parameters.Add("@CodigoMorada", DbType.String);
            liteComm.Parameters.Add("@DocPublicidade", DbType.String);
            liteComm.Parameters.Add("@DocAssinatura", DbType.String);
            liteComm.Parameters.Add("@ReferenciaMB", DbType.String);
            liteComm.Parameters.Add("@Expedicao", DbType.String);
            liteComm.Parameters.Add("@NumDocPsico", DbType.String);
            liteComm.Parameters.Add("@Cobrador", DbType.String);
            liteComm.Parameters.Add("@Juro", DbType.Double);
            liteComm.Parameters.Add("@ImpSelo", DbType.Double);
            liteComm.Parameters.Add("@Pais", DbType.String);
            liteComm.Parameters.Add("@DescontoPP", DbType.Double);
            liteComm.Parameters.Add("@DescontoFinanceiroPerc", DbType.Double);
            liteComm.Parameters.Add("@DescontoFinanceiro", DbType.Double);
            liteComm.Parameters.Add("@Hash", DbType.String);
            liteComm.Parameters.Add("@HashControl", DbType.Int32);
            liteComm.Parameters.Add("@NotaCertificacao", DbType.String);
            liteComm.Parameters.Add("@VersaoApp", DbType.String);
            liteComm.Parameters.Add("@Hash_Elsif", DbType.String);
            liteComm.Parameters.Add("@ValorVencComb", DbType.Double);
            liteComm.Parameters.Add("@Desconto1_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto1_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto1_3", DbType.Double);
            liteComm.Parameters.Add("@Desconto2_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto2_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto2_3", DbType.Double);
            liteComm.Parameters.Add("@Desconto3_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto3_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto3_3", DbType.Double);
            liteComm.Parameters.Add("@Desconto4_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto4_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto4_3", DbType.Double);
            liteComm.Parameters.Add("@Desconto5_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto5_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto5_3", DbType.Double);
            liteComm.Parameters.Add("@Desconto6_1", DbType.Double);
            liteComm.Parameters.Add("@Desconto6_2", DbType.Double);
            liteComm.Parameters.Add("@Desconto6_3", DbType.Double);
            liteComm.Parameters.Add("@NumeroRecuperado", DbType.String);
            liteComm.Parameters.Add("@SerieRecuperado", DbType.String);
            liteComm.Parameters.Add("@CustomerID", DbType.String);
            liteComm.Parameters.Add("@TabIva1MotivoIse", DbType.String);
            liteComm.Parameters.Add("@TabIva2MotivoIse", DbType.String);
            liteComm.Parameters.Add("@TabIva3MotivoIse", DbType.String);
            liteComm.Parameters.Add("@TabIva4MotivoIse", DbType.String);
            liteComm.Parameters.Add("@TabIva5MotivoIse", DbType.String);
            liteComm.Parameters.Add("@TabIva6MotivoIse", DbType.String);
            liteComm.Parameters.Add("@Atribuicoes", DbType.String);
            liteComm.Parameters.Add("@SujeitoPassivo", DbType.Int32);
            liteComm.Parameters.Add("@Saft_Envio", DbType.Int32);
            liteComm.Parameters.Add("@Saft_DataEnvio", DbType.String);
            liteComm.Parameters.Add("@Saft_RetornoAT_Cod", DbType.Int32);
            liteComm.Parameters.Add("@Saft_RetornoAT_Desc", DbType.String);
            liteComm.Parameters.Add("@TipoRetencao", DbType.String);
            liteComm.Parameters.Add("@MotivoRetencao", DbType.String);
            liteComm.Parameters.Add("@ATDocCodeID", DbType.String);
            liteComm.Parameters.Add("@CAEEmpresa", DbType.String);
            liteComm.Parameters.Add("@IVACaixa_DataVenc", DbType.String);
            liteComm.Parameters.Add("@CtrlTFS", DbType.Int32);
            liteComm.Parameters.Add("@Estado", DbType.String);
            liteComm.Parameters.Add("@Estado_DataSys", DbType.DateTime);
            liteComm.Parameters.Add("@Estado_Motivo", DbType.String);
            liteComm.Parameters.Add("@Estado_Utilizador", DbType.String);
            liteComm.Parameters.Add("@Registo", DbType.String);
            liteComm.Parameters.Add("@DataPrint", DbType.String);
            liteComm.Parameters.Add("@TotalDocPrint", DbType.Double);

            sbi.Append("Insert into MovCliente (");
            sbi.Append("RegistoServer, Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano, Vendedor, ComissaoPer, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, ArredondaCli, Afecta, Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, Tabiva1, Tabiva2, Tabiva3, Tabiva4, Tabiva5, Tabiva6, ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Integrou, DataJuro, Armazem, Desconto, Carga, Descarga, OutrosArm, Portes, ConfPassa, NumeroTransfAuto, DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, IvaIntra4, IvaIntra5, IvaIntra6, CodigoMorada, DocPublicidade, DocAssinatura, ReferenciaMB, Expedicao, NumDocPsico, Cobrador, Juro, ImpSelo, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro, Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, ValorVencComb, Desconto1_1, Desconto1_2, Desconto1_3, Desconto2_1, Desconto2_2, Desconto2_3, Desconto3_1, Desconto3_2, Desconto3_3, Desconto4_1, Desconto4_2, Desconto4_3, Desconto5_1, Desconto5_2, Desconto5_3, Desconto6_1, Desconto6_2, Desconto6_3, NumeroRecuperado, SerieRecuperado, CustomerID, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, Atribuicoes, SujeitoPassivo, Saft_Envio, Saft_DataEnvio, Saft_RetornoAT_Cod, Saft_RetornoAT_Desc, TipoRetencao, MotivoRetencao, ATDocCodeID, CAEEmpresa, IVACaixa_DataVenc, CtrlTFS, Estado, Estado_DataSys, Estado_Motivo, Estado_Utilizador, Registo, DataPrint, TotalDocPrint ");
            sbi.Append(") Values (");
            // RegistoServer is the literal 1 in the values list, so it has no parameter.
            sbi.Append("1, @Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano, @Vendedor, @ComissaoPer, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @ArredondaCli, @Afecta, @Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, @Tabiva5, @Tabiva6, @ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Integrou, @DataJuro, @Armazem, @Desconto, @Carga, @Descarga, @OutrosArm, @Portes, @ConfPassa, @NumeroTransfAuto, @DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, @IvaIntra4, @IvaIntra5, @IvaIntra6, @CodigoMorada, @DocPublicidade, @DocAssinatura, @ReferenciaMB, @Expedicao, @NumDocPsico, @Cobrador, @Juro, @ImpSelo, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, @Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @ValorVencComb, @Desconto1_1, @Desconto1_2, @Desconto1_3, @Desconto2_1, @Desconto2_2, @Desconto2_3, @Desconto3_1, @Desconto3_2, @Desconto3_3, @Desconto4_1, @Desconto4_2, @Desconto4_3, @Desconto5_1, @Desconto5_2, @Desconto5_3, @Desconto6_1, @Desconto6_2, @Desconto6_3, @NumeroRecuperado, @SerieRecuperado, @CustomerID, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, @Atribuicoes, @SujeitoPassivo, @Saft_Envio, @Saft_DataEnvio, @Saft_RetornoAT_Cod, @Saft_RetornoAT_Desc, @TipoRetencao, @MotivoRetencao, @ATDocCodeID, @CAEEmpresa, @IVACaixa_DataVenc, @CtrlTFS, @Estado, @Estado_DataSys, @Estado_Motivo, @Estado_Utilizador, @Registo, @DataPrint, @TotalDocPrint ");
            sbi.Append(")");

            liteComm.CommandText = sbi.ToString();

            try
            {
                string lAfecta = "";
                int cont = 0;
                decimal L_SaldoDoc = 0;
                string lTab = "";

                //Saldo
                
                cont = 0;
                sb = new StringBuilder();
                // Returns one row per client that has any MovCliente entry and appears in the
                // filter table. ValDeb sums TotalDoc of 'D+' and 'C-' documents, and ValCred sums
                // 'C+' and 'D-' documents. Only documents dated up to @DataSaldo with Ano at least
                // @AnoCalculo count, and a missing sum counts as 0.
                sb.AppendLine("Select distinct MovCliente.Codigo, Clientes.Descricao, Clientes.Morada, Clientes.CodPost, Clientes.Local, ");
                sb.AppendLine("Clientes.Deferencia, Clientes.Contribuinte, Clientes.Vendedor, Clientes.CondPag, Clientes.PagaComo, Clientes.Pais, ");
                sb.AppendLine("Clientes.SujeitoPassivo, ");
                sb.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                sb.AppendLine("Where  ");
                sb.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='D+' and Mcli.Data <= @DataSaldo and Mcli.Ano>=@AnoCalculo),0) + ");
                sb.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                sb.AppendLine("Where  ");
                sb.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='C-' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) as ValDeb, ");
                sb.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                sb.AppendLine("Where  ");
                sb.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='C+' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) + ");
                sb.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                sb.AppendLine("Where  ");
                sb.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='D-' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) as ValCred ");
                sb.AppendLine("From MovCliente ");
                sb.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
                sb.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo ", tt_AWClientes);
        
                sqlComm.CommandText = sb.ToString();
                sqlComm.Parameters.Clear();
                // @DataSaldo is lData2 as "yyyy-MM-dd" text, and @AnoCalculo is the AnoCalculo
                // value read from the SQLite ParamGeral copy.
                sqlComm.Parameters.Add("@DataSaldo", SqlDbType.VarChar, 10).Value = lData2;
                sqlComm.Parameters.Add("@AnoCalculo", SqlDbType.VarChar, 4).Value = lAnoAfect;

                // The reader holds sqlcon while the loop writes only to SQLite through liteComm,
                // so the open reader does not block those inserts.
                rsVend = sqlComm.ExecuteReader();

                while (rsVend.Read())
                {
                    // The sign of debit minus credit chooses the document. ValDeb 150 and ValCred
                    // 200 give -50, so the type is TipoSiCliC, Afecta is 'C+' and the stored value
                    // is 50. ValDeb 200 and ValCred 150 give 50, with TipoSiCliD and 'D+'. Equal
                    // sums give 0, and no row is written.
                    L_SaldoDoc = MainMod.drdecimal(rsVend["ValDeb"]) - MainMod.drdecimal(rsVend["ValCred"]);
                    lTab = "";
                    lAfecta = "";
                    if (L_SaldoDoc > 0)
                    {
                        lTab = ldremrecc;
                        lAfecta = "D+";
                    }
                    else if (L_SaldoDoc < 0)
                    {
                        lTab = lvendrecc;
                        lAfecta = "C+";
                    }
                    L_SaldoDoc = Math.Abs(L_SaldoDoc);
                    if (L_SaldoDoc != 0)
                    {
                        cont++;
                        // cont counts only the rows actually written. Numero is "SI" followed by
                        // MainMod.Zerar applied to that count, with 6 and "0" as its other
                        // arguments, so it differs for each balance row of this export.
                        NumInfoExtra = string.Format("SI{0}", MainMod.Zerar(cont.ToString(), 6, "0"));

                        // Client name, address, tax number, seller, payment terms, country and
                        // SujeitoPassivo come from the current Clientes row. A balance document
                        // therefore shows today's client data rather than data from the summed
                        // documents.
                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];
                        liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                        liteComm.Parameters["@Morada"].Value = rsVend["Morada"];
                        liteComm.Parameters["@Local"].Value = rsVend["Local"];
                        liteComm.Parameters["@CodPostal"].Value = rsVend["CodPost"];
                        liteComm.Parameters["@Deferencia"].Value = rsVend["Deferencia"];
                        liteComm.Parameters["@Contribuinte"].Value = rsVend["Contribuinte"];
                        // Data and DataVenc are lData2, and Ano is its first four characters, the
                        // year of the "yyyy-MM-dd" text.
                        liteComm.Parameters["@Data"].Value = lData2;
                        liteComm.Parameters["@Tipo"].Value = lTab;
                        liteComm.Parameters["@Numero"].Value = NumInfoExtra;
                        liteComm.Parameters["@Ano"].Value = lData2.Substring(0, 4);
                        liteComm.Parameters["@Vendedor"].Value = rsVend["Vendedor"];
                        liteComm.Parameters["@ComissaoPer"].Value = 0.0;
                        liteComm.Parameters["@CondPag"].Value = rsVend["CondPag"];
                        liteComm.Parameters["@DataVenc"].Value = lData2;
                        liteComm.Parameters["@DescFinPer"].Value = 0.0;
                        liteComm.Parameters["@DescFinVal"].Value = 0.0;
                        // Valor, TotalDoc and Entregou all carry the absolute balance, and
                        // SaldoDoc is 0. Iva and every rate, discount and VAT slot are zero.
                        liteComm.Parameters["@Valor"].Value = L_SaldoDoc;
                        liteComm.Parameters["@Iva"].Value = 0.0;
                        liteComm.Parameters["@TotalDoc"].Value = L_SaldoDoc;
                        liteComm.Parameters["@SaldoDoc"].Value = 0.0;
                        liteComm.Parameters["@Entregou"].Value = L_SaldoDoc;
                        liteComm.Parameters["@ArredondaCli"].Value = "";
                        liteComm.Parameters["@Afecta"].Value = lAfecta;
                        liteComm.Parameters["@Modulo"].Value = "CL";
                        liteComm.Parameters["@PagaComo"].Value = rsVend["PagaComo"];
                        liteComm.Parameters["@Valor1"].Value = 0.0;
                        liteComm.Parameters["@Valor2"].Value = 0.0;
                        liteComm.Parameters["@Valor3"].Value = 0.0;
                        liteComm.Parameters["@Valor4"].Value = 0.0;
                        liteComm.Parameters["@Valor5"].Value = 0.0;
                        liteComm.Parameters["@Valor6"].Value = 0.0;
                        liteComm.Parameters["@Desconto1"].Value = 0.0;
                        liteComm.Parameters["@Desconto2"].Value = 0.0;
                        liteComm.Parameters["@Desconto3"].Value = 0.0;
                        liteComm.Parameters["@Desconto4"].Value = 0.0;
                        liteComm.Parameters["@Desconto5"].Value = 0.0;
                        liteComm.Parameters["@Desconto6"].Value = 0.0;
                        liteComm.Parameters["@ValIva1"].Value = 0.0;
                        liteComm.Parameters["@ValIva2"].Value = 0.0;
                        liteComm.Parameters["@ValIva3"].Value = 0.0;
                        liteComm.Parameters["@ValIva4"].Value = 0.0;
                        liteComm.Parameters["@ValIva5"].Value = 0.0;
                        liteComm.Parameters["@ValIva6"].Value = 0.0;
                        liteComm.Parameters["@TaxIva1"].Value = 0.0;
                        liteComm.Parameters["@TaxIva2"].Value = 0.0;
                        liteComm.Parameters["@TaxIva3"].Value = 0.0;
                        liteComm.Parameters["@TaxIva4"].Value = 0.0;
                        liteComm.Parameters["@TaxIva5"].Value = 0.0;
                        liteComm.Parameters["@TaxIva6"].Value = 0.0;
                        liteComm.Parameters["@Tabiva1"].Value = "";
                        liteComm.Parameters["@Tabiva2"].Value = "";
                        liteComm.Parameters["@Tabiva3"].Value = "";
                        liteComm.Parameters["@Tabiva4"].Value = "";
                        liteComm.Parameters["@Tabiva5"].Value = "";
                        liteComm.Parameters["@Tabiva6"].Value = "";
                        liteComm.Parameters["@ObservaExt"].Value = "Saldo até à data indicada";
                        liteComm.Parameters["@Observa"].Value = "";
                        // Cambio uses CambioDef from the ParamGeral copy, with a rate of 1.0.
                        liteComm.Parameters["@Cambio"].Value = lvendrec;
                        liteComm.Parameters["@ValCambio"].Value = 1.0;
                        liteComm.Parameters["@Utilizador"].Value = lUtilizador;
                        liteComm.Parameters["@DataSys"].Value = DateTime.Now;
                        liteComm.Parameters["@Integrou"].Value = "N";
                        liteComm.Parameters["@DataJuro"].Value = "";
                        liteComm.Parameters["@Armazem"].Value = "";
                        liteComm.Parameters["@Desconto"].Value = 0.0;
                        liteComm.Parameters["@Carga"].Value = "";
                        liteComm.Parameters["@Descarga"].Value = "";
                        liteComm.Parameters["@OutrosArm"].Value = 0;
                        liteComm.Parameters["@Portes"].Value = 0.0;
                        liteComm.Parameters["@ConfPassa"].Value = 0;
                        liteComm.Parameters["@NumeroTransfAuto"].Value = "";
                        liteComm.Parameters["@DataVencComb"].Value = "";
                        liteComm.Parameters["@ObsVencComb"].Value = "";
                        liteComm.Parameters["@Matricula"].Value = "";
                        liteComm.Parameters["@IncidIRS"].Value = 0.0;
                        liteComm.Parameters["@ValorIRS"].Value = 0.0;
                        liteComm.Parameters["@Caixa"].Value = "";
                        liteComm.Parameters["@IvaIntra1"].Value = 0.0;
                        liteComm.Parameters["@IvaIntra2"].Value = 0.0;
                        liteComm.Parameters["@IvaIntra3"].Value = 0.0;
                        liteComm.Parameters["@IvaIntra4"].Value = 0.0;
                        liteComm.Parameters["@IvaIntra5"].Value = 0.0;
                        liteComm.Parameters["@IvaIntra6"].Value = 0.0;
                        liteComm.Parameters["@CodigoMorada"].Value = "";
                        liteComm.Parameters["@DocPublicidade"].Value = "";
                        liteComm.Parameters["@DocAssinatura"].Value = "";
                        liteComm.Parameters["@ReferenciaMB"].Value = "";
                        liteComm.Parameters["@Expedicao"].Value = "";
                        liteComm.Parameters["@NumDocPsico"].Value = "";
                        liteComm.Parameters["@Cobrador"].Value = "";
                        liteComm.Parameters["@Juro"].Value = 0.0;
                        liteComm.Parameters["@ImpSelo"].Value = 0.0;
                        liteComm.Parameters["@Pais"].Value = rsVend["Pais"];
                        liteComm.Parameters["@DescontoPP"].Value = 0.0;
                        liteComm.Parameters["@DescontoFinanceiroPerc"].Value = 0.0;
                        liteComm.Parameters["@DescontoFinanceiro"].Value = 0.0;
                        liteComm.Parameters["@Hash"].Value = "";
                        liteComm.Parameters["@HashControl"].Value = 0;
                        liteComm.Parameters["@NotaCertificacao"].Value = "";
                        // VersaoApp is the Actualiza version read at the start, or empty when that
                        // read failed.
                        liteComm.Parameters["@VersaoApp"].Value = lvdaspp;
                        liteComm.Parameters["@Hash_Elsif"].Value = "";
                        liteComm.Parameters["@ValorVencComb"].Value = 0.0;
                        liteComm.Parameters["@Desconto1_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto1_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto1_3"].Value = 0.0;
                        liteComm.Parameters["@Desconto2_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto2_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto2_3"].Value = 0.0;
                        liteComm.Parameters["@Desconto3_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto3_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto3_3"].Value = 0.0;
                        liteComm.Parameters["@Desconto4_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto4_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto4_3"].Value = 0.0;
                        liteComm.Parameters["@Desconto5_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto5_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto5_3"].Value = 0.0;
                        liteComm.Parameters["@Desconto6_1"].Value = 0.0;
                        liteComm.Parameters["@Desconto6_2"].Value = 0.0;
                        liteComm.Parameters["@Desconto6_3"].Value = 0.0;
                        liteComm.Parameters["@NumeroRecuperado"].Value = "";
                        liteComm.Parameters["@SerieRecuperado"].Value = "";
                        liteComm.Parameters["@CustomerID"].Value = "";
                        liteComm.Parameters["@TabIva1MotivoIse"].Value = "";
                        liteComm.Parameters["@TabIva2MotivoIse"].Value = "";
                        liteComm.Parameters["@TabIva3MotivoIse"].Value = "";
                        liteComm.Parameters["@TabIva4MotivoIse"].Value = "";
                        liteComm.Parameters["@TabIva5MotivoIse"].Value = "";
                        liteComm.Parameters["@TabIva6MotivoIse"].Value = "";
                        liteComm.Parameters["@Atribuicoes"].Value = "";
                        liteComm.Parameters["@SujeitoPassivo"].Value = rsVend["SujeitoPassivo"];
                        liteComm.Parameters["@Saft_Envio"].Value = 0;
                        liteComm.Parameters["@Saft_DataEnvio"].Value = "";
                        liteComm.Parameters["@Saft_RetornoAT_Cod"].Value = 0;
                        liteComm.Parameters["@Saft_RetornoAT_Desc"].Value = "";
                        liteComm.Parameters["@TipoRetencao"].Value = "";
                        liteComm.Parameters["@MotivoRetencao"].Value = "";
                        liteComm.Parameters["@ATDocCodeID"].Value = "";
                        liteComm.Parameters["@CAEEmpresa"].Value = "";
                        liteComm.Parameters["@IVACaixa_DataVenc"].Value = "";
                        liteComm.Parameters["@CtrlTFS"].Value = 0;
                        liteComm.Parameters["@Estado"].Value = "N";
                        // Estado_DataSys copies the value just given to @DataSys, so both dates
                        // are identical on the row. Estado is 'N' and Estado_Utilizador is the
                        // user.
                        liteComm.Parameters["@Estado_DataSys"].Value = liteComm.Parameters["@DataSys"].Value;
                        liteComm.Parameters["@Estado_Motivo"].Value = "";
                        liteComm.Parameters["@Estado_Utilizador"].Value = lUtilizador;
                        liteComm.Parameters["@Registo"].Value = "";
                        liteComm.Parameters["@DataPrint"].Value = "";
                        liteComm.Parameters["@TotalDocPrint"].Value = 0.0;

                        liteComm.ExecuteNonQuery();
                    }
                }
                // The reader is closed here, before sqlcon runs another command, because an open
                // reader keeps the connection busy unless the connection string enables multiple
                // active result sets.
                rsVend.Close();

            }
            catch (Exception ex)
            {
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovCliente SI" + " " + ex.Message;
            }

            sb = new StringBuilder();
            // lData is recomputed from the clock with the same midnight steps. If the export has
            // crossed midnight since the first computation, this window starts one day later than
            // the client document window.
            lAgora = DateTime.Now;
            lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
            lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
            lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
            lAgora = lAgora.AddHours(lAgora.Hour * (-1));
            lData = lAgora.AddDays(lnumdiasmov * (-1)).ToString("yyyy-MM-dd");
           

            //Movimentos
            sb = new StringBuilder();
            sb.Append("Select MovProduto.* ");
            sb.Append(" From MovProduto with (nolock) ");
            // Product movement lines are matched to filtered clients through Terceiro. They are
            // limited to Aplic 'FC', the same date window and tipo exclusion as MovCliente, and a
            // non-empty Numero.
            sb.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovProduto.Terceiro " , tt_AWClientes);
            sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Data >='{0}' and MovProduto.Tipo  <> '{1}'", lData, lLastGuiaTipo);
            sb.AppendFormat(" and MovProduto.Numero <> '' " );
            
            try
            {
                // RegistoServer is appended with the value 1 on each movement line.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovProduto", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProduto" + " " + ex.Message;
            }
            //Outras unidades
            sb = new StringBuilder();
            // Alternative units and their conversions, payment methods, cash-VAT parameters,
            // barcodes, equivalents and product taxes are copied whole. Each copy is in its own
            // try block, so a failure names the table.
            sb.Append("Select * ");
            sb.Append(" From OutUnidades with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "OutUnidades", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_OutUnidades" + " " + ex.Message;
            }

            //Outras unidades
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From OutUnidadesConverte with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "OutUnidadesConverte", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_OutUnidadesConverte" + " " + ex.Message;
            }

            //PagaComo
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From PagaComo with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "PagaComo", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_PagaComo" + " " + ex.Message;
            }

            //ParamGeral_IvaCaixa
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ParamGeral_IvaCaixa with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ParamGeral_IvaCaixa", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ParamGeral_IvaCaixa" + " " + ex.Message;
            }

            //ProdutosCodigosBarras
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ProdutosCodigosBarras with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ProdutosCodigosBarras", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ProdutosCodigosBarras" + " " + ex.Message;
            }

            //ProdutosEquivalentes
            try
            {
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ProdutosEquivalentes with (nolock) ");

                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ProdutosEquivalentes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ProdutosEquivalentes" + " " + ex.Message;
            }

            //ProdutosImpostos
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ProdutosImpostos with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ProdutosImpostos", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ProdutosImpostos" + " " + ex.Message;
            }

            //TabDescontos
            sb = new StringBuilder();
            // Discount tables, shipping methods, VAT changes, countries, situations, bank account
            // types, seller-product and seller-type tables, users and ImpDocImpostosMovProduto
            // follow the same pattern of whole-table copies.
            sb.Append("Select * ");
            sb.Append(" From TabDescontos with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabDescontos", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabDescontos" + " " + ex.Message;
            }

            //TabDescontosTabelados
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabDescontosTabelados with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabDescontosTabelados", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabDescontosTabelados" + " " + ex.Message;
            }

            //TabExpedicoes
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabExpedicoes with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabExpedicoes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabExpedicoes" + " " + ex.Message;
            }

            //TabIva_Alteracoes
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabIva_Alteracoes with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabIva_Alteracoes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabIva_Alteracoes" + " " + ex.Message;
            }

            //TabPais
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabPais with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabPais", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabPais" + " " + ex.Message;
            }

            //TabSituacao
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabSituacao with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabSituacao", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabSituacao" + " " + ex.Message;
            }

            //TabTipBanConta
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabTipBanConta with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabTipBanConta", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabTipBanConta" + " " + ex.Message;
            }

            //TabVendedorProduto
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabVendedorProduto with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabVendedorProduto", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabVendedorProduto" + " " + ex.Message;
            }

            //TabVendedorTipos
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabVendedorTipos with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabVendedorTipos", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabVendedorTipos" + " " + ex.Message;
            }

            //Utilizador
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From Utilizador with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Utilizador", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Utilizador" + " " + ex.Message;
            }

            //ImpDocImpostosMovProduto
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ImpDocImpostosMovProduto with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ImpDocImpostosMovProduto", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ImpDocImpostosMovProduto" + " " + ex.Message;
            }


            try
            {
                sb = new StringBuilder();
                sbi = new StringBuilder();

                // Builds TipoMovHash with the last hash, date and number for each Tipo and Ano.
                // For each pair, the sub-queries take the row with the highest Numero, and Hash is
                // cut to its first 4000 characters. MovCliente rows count only from
                // ParamGeral.AnoCalculo onward.
                sb.Append("Select Distinct MovCliente.Tipo as Tipo ,MovCliente.Ano as Ano, ");
                sb.Append(" (Select top 1 substring(Hash,1,4000) from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltHash,");
                sb.Append(" (Select top 1 Data from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltData,");
                sb.Append(" (Select top 1 Numero from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltNum");
                sb.Append(" from MovCliente with (nolock)");
                sb.Append(" Inner Join ParamGeral with (nolock) on ParamGeral.NumRegisto>0");
                sb.Append(" Where MovCliente.Ano>=ParamGeral.AnoCalculo");
                    sb.Append(" UNION ");
                    sb.Append(" Select Distinct MovProcessos.Tipo as Tipo ,MovProcessos.Ano as Ano, ");
                    sb.Append(" (Select top 1 substring(Hash,1,4000) from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltHash,");
                    sb.Append(" (Select top 1 Data from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltData,");
                    sb.Append(" (Select top 1 Numero from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltNum");
                    sb.Append(" from MovProcessos with (nolock)");
                    sb.Append(" Inner Join ParamGeral with (nolock) on ParamGeral.NumRegisto>0");
                    // From MovProcessos, only the seller's order type lEncomenda is taken, from
                    // the same AnoCalculo. UNION merges both sources, and the result is ordered by
                    // Tipo and Ano.
                    sb.AppendFormat(" Where MovProcessos.Ano>=ParamGeral.AnoCalculo and MovProcessos.Tipo='{0}'", lEncomenda);
                    sb.Append(" Order by Tipo,Ano");
                
                
                 sqlComm.CommandText= sb.ToString();
             sqlComm.CommandTimeout= MainMod.cmdTimeout; 
             sqlComm.Parameters.Clear();
                
            // Fill loads every row into memory before any SQLite insert runs, and it leaves sqlcon
            // without an open reader afterwards.
            DataTable dtTipoMov = new DataTable();			
			SqlDataAdapter adpTipoMov = new SqlDataAdapter(sqlComm);
            adpTipoMov.Fill(dtTipoMov);

            liteComm.Parameters.Clear();

            liteComm.Parameters.Add("@Tipo", DbType.String);
            liteComm.Parameters.Add("@Ano", DbType.String);
  		    liteComm.Parameters.Add("@UltHash", DbType.String); 
    	    liteComm.Parameters.Add("@UltData", DbType.String); 
    		liteComm.Parameters.Add("@UltNum", DbType.String); 
    	    

            sbi.Append("Insert Into TipoMovHash (");
            sbi.Append("  Tipo, Ano, UltHash, UltData, UltNum ");
            sbi.Append(") Values (");
            sbi.Append("  @Tipo, @Ano, @UltHash, @UltData, @UltNum ");
            sbi.Append(")");

		    liteComm.CommandText = sbi.ToString();

            // Each row is inserted on its own. The first failing insert ends the export with the
            // "TipoMovHash" tag.
            foreach (DataRow row in dtTipoMov.Rows)
            {
                try
                {

                    liteComm.Parameters["@Tipo"].Value = row["Tipo"];
                    liteComm.Parameters["@Ano"].Value = row["Ano"];
                    liteComm.Parameters["@UltHash"].Value = row["UltHash"];
                    liteComm.Parameters["@UltData"].Value = row["UltData"];
                    liteComm.Parameters["@UltNum"].Value = row["UltNum"];

                    liteComm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_TipoMovHash" + " " + ex.Message;
                }
            }
            adpTipoMov.Dispose();
            }
            catch (Exception ex)
            {
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TipoMovHash" + " " + ex.Message;
            }
  
            //TabLotes
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabLotes with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabLotes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabLotes" + " " + ex.Message;
            }

            //Armazens
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.AppendFormat(" From Armazens with (nolock) Where Codigo='{0}'", lArmazem);

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Armazens", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Armazens" + " " + ex.Message;
            }

            //VIEW CODIGOS BARRAS
            try
            {
            sb = new StringBuilder();
            // Creates the v_CodigosBarras view in the SQL Server database for the stock query
            // below. CREATE VIEW fails when the view already exists, and that error is ignored, so
            // a view left by an earlier run is kept and used as it is.
            sb.AppendLine("Create View v_CodigosBarras ");
            sb.AppendLine("as  ");
            // The three unions list barcodes from movement lines by product kind. Products with
            // neither lots nor references get blank lot and variant fields. Lot products carry the
            // lot. Reference products carry Estacao, Sexo, Referencia, Modelo, Cor, Tamanho,
            // Comprimento and Fornece. Only lines with a non-empty CodigoBarras are listed.
            sb.AppendLine("Select distinct MovProduto.Armazem,MovProduto.Codigo, MovProduto.CodigoBarras,  ");
            sb.AppendLine("'' as Lote,  ");
            sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho,  ");
            sb.AppendLine("'' as Comprimento, '' as Fornece  ");
            sb.AppendLine("from MovProduto With (NoLock) ");
            sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='0' ");
            sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select distinct MovProduto.Armazem,MovProduto.Codigo, MovProduto.CodigoBarras,  ");
            sb.AppendLine("MovProduto.Lote,  ");
            sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho, ");
            sb.AppendLine("'' as Comprimento, '' as Fornece ");
            sb.AppendLine("from MovProduto With (NoLock) ");
            sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=1 and Produtos.Referencia='0' ");
            sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select distinct MovProduto.Armazem,MovProduto.Codigo, MovProduto.CodigoBarras,  ");
            sb.AppendLine("'' as Lote,  ");
            sb.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo,  MovProduto.Cor, MovProduto.Tamanho, ");
            sb.AppendLine("MovProduto.Comprimento, MovProduto.Fornece ");
            sb.AppendLine("from MovProduto With (NoLock) ");
            sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='1' ");
            sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");

            sqlComm.CommandText= sb.ToString();
            sqlComm.ExecuteNonQuery();
            }
            catch 
            { }

            //*****************PRODUTOS EXISTENCIAS**********************
            string arm = " and MovProduto.Armazem=@Armazem";
            sb = new StringBuilder();
            // First branch: plain products (Lote 0 and Referencia '0'), with TipoProduto '' and
            // blank lot and variant fields. The left join adds a barcode when the view has one for
            // the code; otherwise MCodigoBarras is ''.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,'') ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Left Outer Join v_CodigosBarras on v_CodigosBarras.Codigo = MovProduto.Codigo ");
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0' ");
            sb.AppendLine(arm);
            
            sb.AppendLine("union all ");
            // Second branch: lot products, with TipoProduto 'L' and one row per non-empty lot. The
            // barcode is matched on code and lot.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,'') ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Left Outer Join v_CodigosBarras on v_CodigosBarras.Codigo = MovProduto.Codigo  ");
            sb.AppendLine("and v_CodigosBarras.Lote=MovProduto.Lote  ");
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1 ");
            sb.AppendLine(arm) ;

            sb.AppendLine("union all ");
            // Third branch: reference products, with TipoProduto 'R' and one row per variant whose
            // Chave is non-empty. The barcode is matched on code and on every variant field.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,'') ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Left Outer Join v_CodigosBarras on (v_CodigosBarras.Codigo = MovProduto.Codigo  ");
            sb.AppendLine("and v_CodigosBarras.Estacao=MovProduto.Estacao   ");
            sb.AppendLine("and v_CodigosBarras.Sexo=MovProduto.Sexo   ");
            sb.AppendLine("and v_CodigosBarras.Referencia=MovProduto.Referencia   ");
            sb.AppendLine("and v_CodigosBarras.Modelo=MovProduto.Modelo   ");
            sb.AppendLine("and v_CodigosBarras.Cor=MovProduto.Cor   ");
            sb.AppendLine("and v_CodigosBarras.Tamanho=MovProduto.Tamanho   ");
            sb.AppendLine("and v_CodigosBarras.Comprimento=MovProduto.Comprimento   ");
            sb.AppendLine("and v_CodigosBarras.Fornece=MovProduto.Fornece ) " );
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1' ");
            sb.AppendLine(arm);

            // Orders by product code first, so the rows of one product come together. UNION ALL
            // keeps any rows that two branches both produce.
            sb.AppendLine("order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto ");

            DataTable dtbrodut = new DataTable();
            SqlCommand objComm = new SqlCommand();
            objComm.Connection = sqlcon;
            objComm.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
            objComm.CommandTimeout = MainMod.cmdTimeout;
            SqlDataAdapter adpParamGeral = new SqlDataAdapter(objComm);
            adpParamGeral.Fill(dtbrodut);
            
            // A second SQL Server connection is opened because rsVend keeps sqlcon busy while the
            // stock rows are read. The mirror inserts therefore cannot share sqlcon unless its
            // connection string enables multiple active result sets.
            SqlConnection sqlconEquip = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            sqlconEquip.Open();
            SqlCommand sqlcommEquip = new SqlCommand();
            sqlcommEquip.Connection = sqlconEquip;
            sqlcommEquip.CommandTimeout = MainMod.cmdTimeout;

            sqlcommEquip.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = lVendedor;
            sqlcommEquip.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;

            // Removes this seller's previous rows, so AndroidImport_ProdutosEquipamento ends up
            // listing only the stock rows of this export.
            sqlcommEquip.CommandText = "Delete From AndroidImport_ProdutosEquipamento Where Vendedor=@Vendedor";
            sqlcommEquip.ExecuteNonQuery();

            StringBuilder sbInsertEquip = new StringBuilder();
            sbInsertEquip.AppendLine("Insert Into AndroidImport_ProdutosEquipamento ");
            sbInsertEquip.AppendLine("(");
            sbInsertEquip.AppendLine("Produto, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Vendedor, Utilizador");
            sbInsertEquip.AppendLine(") values (");
            sbInsertEquip.AppendLine("@Produto, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece, @Vendedor, @Utilizador");
            sbInsertEquip.AppendLine(") ");

            // The VarChar sizes cut longer values; for example, a product code is cut to 15
            // characters and a warehouse to 3.
            sqlcommEquip.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
            sqlcommEquip.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
            sqlcommEquip.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
            sqlcommEquip.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
            sqlcommEquip.Parameters.Add("@Estacao", SqlDbType.VarChar, 1);
            sqlcommEquip.Parameters.Add("@Sexo", SqlDbType.VarChar, 1);
            sqlcommEquip.Parameters.Add("@Referencia", SqlDbType.VarChar, 20);
            sqlcommEquip.Parameters.Add("@Modelo", SqlDbType.VarChar, 10);
            sqlcommEquip.Parameters.Add("@Cor", SqlDbType.VarChar, 10);
            sqlcommEquip.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5);
            sqlcommEquip.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5);
            sqlcommEquip.Parameters.Add("@Fornece", SqlDbType.VarChar, 10);

            sqlcommEquip.CommandText = sbInsertEquip.ToString();

            // A new command replaces the shared one, so the stock query carries only @Armazem.
            // Every later use of sqlComm, including the image and works steps, goes through this
            // new object.
            sqlComm = new SqlCommand();
            sqlComm.Connection = sqlcon;
            sqlComm.CommandText = sb.ToString();
            sqlComm.CommandTimeout = MainMod.cmdTimeout;
            sqlComm.Parameters.AddWithValue("@Armazem", lArmazem);
            // liteComm is recreated too, which drops every parameter and command text left by
            // earlier steps before the ProdutosExistencias insert is prepared.
            liteComm.Dispose();
            liteComm = new SQLiteCommand();
            liteComm.Connection = liteCon;
            liteComm.Parameters.Clear();

            liteComm.Parameters.Add("@TipoProduto", DbType.String);
            liteComm.Parameters.Add("@Codigo", DbType.String);
            liteComm.Parameters.Add("@CodigoBarras", DbType.String);
            liteComm.Parameters.Add("@Armazem", DbType.String);
            liteComm.Parameters.Add("@Localizacao", DbType.String);
            liteComm.Parameters.Add("@Lote", DbType.String);
            liteComm.Parameters.Add("@Estacao", DbType.String);
            liteComm.Parameters.Add("@Sexo", DbType.String);
            liteComm.Parameters.Add("@Referencia", DbType.String);
            liteComm.Parameters.Add("@Modelo", DbType.String);
            liteComm.Parameters.Add("@Cor", DbType.String);
            liteComm.Parameters.Add("@Tamanho", DbType.String);
            liteComm.Parameters.Add("@Comprimento", DbType.String);
            liteComm.Parameters.Add("@Fornece", DbType.String);
            liteComm.Parameters.Add("@QuantExiste", DbType.Decimal);
            liteComm.Parameters.Add("@QuantIni", DbType.Decimal);

            sbi = new StringBuilder();
            sbi.Append("Insert Into ProdutosExistencias (");
            sbi.Append("  CodigoBarras, TipoProduto, Codigo, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece ,QuantExiste, QuantIni ");
            sbi.Append(") Values (");
            sbi.Append("  @CodigoBarras, @TipoProduto, @Codigo, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece , @QuantExiste, @QuantIni ");
            sbi.Append(")");

            liteComm.CommandText = sbi.ToString();
            // Holds the code of the row being processed, so a failure report can name the product
            // that stopped the stock step.
            string lCodigoErr = "";



            try
            {
                rsVend = sqlComm.ExecuteReader();
                while (rsVend.Read())
                {
                    lCodigoErr = rsVend["Codigo"].ToString();
                    // The quantity for each row comes from welraNor.SaldoProduto_STR_PRC, called
                    // with the product, warehouse, location, lot and every variant field of the
                    // row. It runs once per result row, so the time this step takes grows with the
                    // number of stock rows.
                    decimal lQuantIni = welraNor.SaldoProduto_STR_PRC(lCodigoErr, rsVend["Armazem"].ToString(), rsVend["Localizacao"].ToString(), rsVend["Lote"].ToString(), rsVend["Estacao"].ToString(), rsVend["Sexo"].ToString(), rsVend["Referencia"].ToString(), rsVend["Modelo"].ToString(), rsVend["Cor"].ToString(), rsVend["Tamanho"].ToString(), rsVend["Comprimento"].ToString(), rsVend["Fornece"].ToString(), "", "", true);

                            liteComm.Parameters["@Codigo"].Value = lCodigoErr;
                            liteComm.Parameters["@CodigoBarras"].Value = rsVend["MCodigoBarras"].ToString();
                            liteComm.Parameters["@TipoProduto"].Value = rsVend["TipoProduto"].ToString();
                            liteComm.Parameters["@Lote"].Value = rsVend["Lote"].ToString();
                            liteComm.Parameters["@Estacao"].Value = rsVend["Estacao"].ToString();
                            liteComm.Parameters["@Sexo"].Value = rsVend["Sexo"].ToString();
                            liteComm.Parameters["@Referencia"].Value = rsVend["Referencia"].ToString();
                            liteComm.Parameters["@Modelo"].Value = rsVend["Modelo"].ToString();
                            liteComm.Parameters["@Cor"].Value = rsVend["Cor"].ToString();
                            liteComm.Parameters["@Tamanho"].Value = rsVend["Tamanho"].ToString();
                            liteComm.Parameters["@Comprimento"].Value = rsVend["Comprimento"].ToString();
                            liteComm.Parameters["@Fornece"].Value = rsVend["Fornece"].ToString();
                            liteComm.Parameters["@Armazem"].Value = rsVend["Armazem"].ToString();
                            liteComm.Parameters["@Localizacao"].Value = rsVend["Localizacao"].ToString();
                            liteComm.Parameters["@QuantIni"].Value = lQuantIni;
                            // The same quantity is stored as both QuantIni and QuantExiste, so the
                            // two start equal in the file.
                            liteComm.Parameters["@QuantExiste"].Value = lQuantIni;

                            liteComm.ExecuteNonQuery();

                            // Each stock row is mirrored on the server into
                            // AndroidImport_ProdutosEquipamento through the second connection.
                            // Seller and user are bound once before the loop.
                            sqlcommEquip.Parameters["@Produto"].Value = rsVend["Codigo"].ToString();
                            sqlcommEquip.Parameters["@Armazem"].Value = rsVend["Armazem"].ToString();
                            sqlcommEquip.Parameters["@Localizacao"].Value = rsVend["Localizacao"].ToString();
                            sqlcommEquip.Parameters["@Lote"].Value = rsVend["Lote"].ToString();
                            sqlcommEquip.Parameters["@Estacao"].Value = rsVend["Estacao"].ToString();
                            sqlcommEquip.Parameters["@Sexo"].Value = rsVend["Sexo"].ToString();
                            sqlcommEquip.Parameters["@Referencia"].Value = rsVend["Referencia"].ToString();
                            sqlcommEquip.Parameters["@Modelo"].Value = rsVend["Modelo"].ToString();
                            sqlcommEquip.Parameters["@Cor"].Value = rsVend["Cor"].ToString();
                            sqlcommEquip.Parameters["@Tamanho"].Value = rsVend["Tamanho"].ToString();
                            sqlcommEquip.Parameters["@Comprimento"].Value = rsVend["Comprimento"].ToString();
                            sqlcommEquip.Parameters["@Fornece"].Value = rsVend["Fornece"].ToString();

                            sqlcommEquip.ExecuteNonQuery();

                }
                rsVend.Close();
                rsVend.Dispose();
                // The mirror command and its connection are released as soon as the loop ends.
                // Later server reads go through sqlcon, apart from the budget lines in the Obras
                // loop.
                sqlcommEquip.Dispose();
                sqlconEquip.Close();
                sqlconEquip.Dispose();

                SQLiteCommand liteCom2 = new SQLiteCommand();

                liteCom2.Connection = liteCon;
                // Finds, in the SQLite file, each product code and warehouse in
                // ProdutosExistencias whose product has OutUnidades '1'. For each one, the latest
                // MovProduto row on the server for that code and warehouse, by NumRegisto, gives
                // the other-unit code and quantity.
                liteCom2.CommandText = "Select Distinct ProdutosExistencias.Codigo,ProdutosExistencias.Armazem from ProdutosExistencias Inner Join Produtos on Produtos.Codigo=ProdutosExistencias.Codigo where Produtos.OutUnidades='1' ";
                SQLiteDataAdapter aproduct = new SQLiteDataAdapter(liteCom2);
                DataTable dt = new DataTable();
                aproduct.Fill(dt);
                foreach (DataRow row1 in dt.Rows)
                {
                    string loutuni = "";
                    decimal loutquant=0;
                    SqlCommand sqlCom2 = new SqlCommand();
                    sqlCom2.Connection = sqlcon;
                     SqlDataReader rsDoc;
                    sqlCom2.Parameters.Clear();
                    sqlCom2.CommandText = "select top 1 OutUniCod, OutUniQuant from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                    sqlCom2.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = row1["Codigo"];
                    sqlCom2.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = row1["Armazem"];
                    rsDoc = sqlCom2.ExecuteReader();
                   
                    if (rsDoc.Read())
                    {
                        loutuni = rsDoc["OutUniCod"].ToString();
                        loutquant = MainMod.drdecimal(rsDoc["OutUniQuant"]);
                    }
                    rsDoc.Close();
                        // Only a non-blank unit code updates the SQLite Produtos row, which is
                        // keyed by Codigo. Otherwise the '' and 0 appended by the Produtos copy
                        // remain.
                        if (loutuni.Trim().Length > 0)
                        {

                            liteCom2.Parameters.Clear();
                            liteCom2.CommandText = "Update Produtos set OutUniCod=@outunicod, OutUniQuant=@outuniquant where Codigo=@codigo ";
                            liteCom2.Parameters.Add("@codigo", DbType.String).Value = row1["Codigo"];
                            liteCom2.Parameters.Add("@armazem", DbType.String).Value = row1["Armazem"];
                            liteCom2.Parameters.Add("@outunicod", DbType.String).Value = loutuni;
                            liteCom2.Parameters.Add("@outuniquant", DbType.Double).Value = loutquant;
                            liteCom2.ExecuteNonQuery();
                        }
                }
                aproduct.Dispose();
                liteCom2.Dispose();


                // With the stock-only option, SQLite products that are neither services nor
                // carriage ('1' flags) and whose QuantExiste sums to zero or less are deleted. A
                // product with no stock row sums to 0 through IfNull, so it is deleted too.
                if (ltemProductExist == 1)
                {
                    liteComm.Parameters.Clear();
                    sb = new StringBuilder();
                    sb.AppendLine("Delete ");
                    sb.AppendLine("from Produtos");
                    sb.AppendLine("Where ");
                    sb.AppendLine("Servico <> '1' ");
                    sb.AppendLine("and Portes <> '1'");
                    sb.AppendLine("and (Select IfNull(Sum(ProdutosExistencias.QuantExiste),0) from ProdutosExistencias Where ProdutosExistencias.Codigo = Produtos.Codigo) <= 0");
                    liteComm.CommandText = sb.ToString();
                    liteComm.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                // The failure text ends with a line break followed by the code of the last stock
                // row read.
                return "exp_ProdutosExistencias" + " " + ex.Message + "\r\n" + lCodigoErr;
            }
            //********************************************************


            sb = new StringBuilder();
            // Returns one row per product code moved in the seller's warehouse, with the
            // Localizacao of its most recent movement, ordered by Data and then NumRegisto.
            sb.Append("select distinct movproduto.Codigo, ");
            sb.Append("(Select top 1 mp.localizacao from movproduto as mp where mp.Codigo=MovProduto.Codigo and mp.armazem=movproduto.armazem   order by mp.data desc, mp.numregisto desc) as Localizacao ");
            sb.Append("from movproduto ");
            sb.AppendFormat("Where movproduto.Armazem='{0}' ", lArmazem);
            sb.Append("order by movproduto.Codigo ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ProdutosLocalizacoes", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ProdutosLocalizacoes" + " " + ex.Message;

            }

            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabProdutoLotePreco with (nolock) ");

            try
            {
                // Lot prices, measures, bonus tables with their levels and maximum client
                // discounts are copied whole.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabProdutoLotePreco", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabProdutoLotePreco" + " " + ex.Message;
            }

            //TabMedidas
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabMedidas with (nolock) ");
           
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabMedidas", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabMedidas" + " " + ex.Message;
            }


            //TabBonus
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabBonus with (nolock) ");
            
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabBonus", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabBonus" + " " + ex.Message;
            }

            //TabBonusPatamares
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabBonusPatamares with (nolock) ");
            
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabBonusPatamares", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabBonusPatamares" + " " + ex.Message;
            }

            //TabDescontosCliMax
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabDescontosCliMax with (nolock) ");
            
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabDescontosCliMax", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabDescontosCliMax" + " " + ex.Message;
            }


            // The image step runs only when importaImg is 1. It fills Img and ImgHi on tables
            // already copied, so it must come after those copies. For every image, ImgHi is the
            // same picture passed through MainMod.ImageBrightAndContrast.
            if (importaImg == 1)
            {
                // Group and family buttons use a font sized by MainMod.getFontSize from 24 and
                // fontSize. The three colours are given as alpha, red, green and blue, and fd is
                // partly transparent with alpha 200.
                Font fp = new Font("Arial", MainMod.getFontSize(24, fontSize));
                Color fd = Color.FromArgb(200, 55, 55, 55);
                Color fg = Color.FromArgb(255, 169, 169, 169);
                Color sEd = Color.FromArgb(255, 169, 169, 169);
                double wimgprod = 240.0;
                double himgprod = 80.0;
                double fatorresFontSize = 1.0;

                // The button size grows with fontSize above 1, using the factor fontSize / 10 + 1.
                // fontSize 5 gives 1.5 and buttons of 360 by 120 instead of 240 by 80. fontSize 1,
                // including a replaced 0, keeps the base size.
                if (fontSize > 1)
                {   
                    fatorresFontSize = Convert.ToDouble(fontSize) / 10.0 ;
                    fatorresFontSize = fatorresFontSize + 1;
                }

                wimgprod = wimgprod * fatorresFontSize;
                himgprod = himgprod * fatorresFontSize;
 

                           
                //Grupos
                try
                {
                    // Each server TabGrupoPro row gets a button drawn from its Descricao, stored
                    // on the SQLite row with the same Codigo. A code missing in SQLite changes no
                    // row.
                    liteComm.CommandText = "Update TabGrupoPro Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);


                    sqlComm.CommandText = "Select Codigo, Descricao from TabGrupoPro Order By Codigo";
                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        // The reader holds sqlcon while the updates go only to SQLite, so reading
                        // and writing can interleave row by row.
                        Image imgImage = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, rsVend["Descricao"].ToString(), fd, fg, sEd);

                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"].ToString();
                        liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImage);
                        liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImage, 1.5F, 1));
                        liteComm.ExecuteNonQuery();
                    }
                    rsVend.Close();
                    rsVend.Dispose();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgTabGrupoPro" + " " + ex.Message;
                }
                //Familias
                try
                {
                    // Product families go through the same steps, using TabFamPro.
                    liteComm.CommandText = "Update TabFamPro Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);


                    sqlComm.CommandText = "Select Codigo, Descricao from TabFamPro Order By Codigo";
                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        Image imgImage = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, rsVend["Descricao"].ToString(), fd, fg, sEd);

                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"].ToString();
                        liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImage);
                        liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImage, 1.5F, 1));
                        liteComm.ExecuteNonQuery();
                    }
                    rsVend.Close();
                    rsVend.Dispose();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgTabFamPro" + " " + ex.Message;
                }

                //Grupos de clientes
                try
                {
                    // Client groups and families follow the same pattern, so their images attach
                    // to the client tables copied earlier.
                    liteComm.CommandText = "Update TabGrupoCli Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);


                    sqlComm.CommandText = "Select Codigo, Descricao from TabGrupoCli Order By Codigo";
                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        Image imgImage = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, rsVend["Descricao"].ToString(), fd, fg, sEd);

                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"].ToString();
                        liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImage);
                        liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImage, 1.5F, 1));
                        liteComm.ExecuteNonQuery();
                    }
                    rsVend.Close();
                    rsVend.Dispose();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgTabGrupoCli" + " " + ex.Message;
                }
                //Familias de clientes
                try
                {
                    liteComm.CommandText = "Update TabFamCli Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);


                    sqlComm.CommandText = "Select Codigo, Descricao from TabFamCli Order By Codigo";
                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        Image imgImage = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, rsVend["Descricao"].ToString(), fd, fg, sEd);

                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"].ToString();
                        liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImage);
                        liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImage, 1.5F, 1));
                        liteComm.ExecuteNonQuery();
                    }
                    rsVend.Close();
                    rsVend.Dispose();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgTabFamCli" + " " + ex.Message;
                }

                // Product captions use a smaller base font size of 22.
                fp = new Font("Arial", MainMod.getFontSize(22, fontSize));
                //Produtos
                try
                {
                    liteComm.CommandText = "Update Produtos Set PoeCaption=@PoeCaption, Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);
                    liteComm.Parameters.Add("@PoeCaption", DbType.Int16);

                    // Reads every server product, including those left out of the export or
                    // deleted by the stock-only rule. For those products the SQLite update changes
                    // no row.
                    sqlComm.CommandText = "Select Codigo, Descricao, DescricaoAgeMar, Foto from Produtos Order By Codigo";
                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"].ToString();
                        Image imgImage = null;
                        // A Foto that cannot be turned into an image is treated like a missing
                        // one, so the product falls back to a drawn button.
                        try
                        {
                            imgImage = MainMod.DBToImage(rsVend["Foto"]);
                        }
                        catch 
                        { }
                        // The caption is DescricaoAgeMar when it is not blank after trimming;
                        // otherwise it is Descricao.
                        string descx = rsVend["DescricaoAgeMar"].ToString().Trim();
                        if (descx.Length == 0)
                        {
                            descx = rsVend["Descricao"].ToString();
                        }
                        // A real photo is scaled to imgSize by imgSize, and PoeCaption is 1.
                        // Without a photo, a button of that size with the caption text is drawn,
                        // and PoeCaption is 0.
                        if (imgImage != null)
                        {
                            imgImage = MainMod.ScaleImage(imgImage, imgSize, imgSize);
                            liteComm.Parameters["@PoeCaption"].Value = 1;
                        }
                        else
                        {
                            imgImage = MainMod.DrawButton(imgSize, imgSize, fp, descx, fd, fg, sEd);
                            liteComm.Parameters["@PoeCaption"].Value = 0;
                        }

                        liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImage);
                        liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImage, 1.5F, 1));
                        liteComm.ExecuteNonQuery();
                    }
                    rsVend.Close();
                    rsVend.Dispose();
                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgProdutos" + " " + ex.Message;
                }

                //Clientes diversos do utilizador
                try
                {
                    // Reads the user's ClientesDiv list. Entries are separated by '£' and blank
                    // entries are dropped, so "C1£C2££C3" becomes three clients with Ordem 0, 1
                    // and 2.
                    sqlComm.CommandText = "Select UtilConfGeral.ClientesDiv from UtilConfGeral Where Utilizador=@Utilizador";
                    sqlComm.Parameters.Clear();
                    sqlComm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = lUtilizador;
                    string lClientesDiv = sqlComm.ExecuteScalar().ToString();

                    if (lClientesDiv != null)
                    {
                        if (lClientesDiv.Trim().Length > 0)
                        {
                            string[] lClis = lClientesDiv.Split(new char[] { '£' }, StringSplitOptions.RemoveEmptyEntries);
                            liteComm.Parameters.Clear();
                            // Each client is stored with its position as Ordem, which keeps the
                            // order of the list.
                            liteComm.CommandText = "Insert Into UtilConfGeralCliDiv (Utilizador, Cliente, Ordem) Values (@Utilizador, @Cliente, @Ordem)";
                            liteComm.Parameters.Add("@Utilizador", DbType.String);
                            liteComm.Parameters.Add("@Cliente", DbType.String);
                            liteComm.Parameters.Add("@Ordem", DbType.Int16);
                            for (int i = 0; i < lClis.Length; i++)
                            {
                                liteComm.Parameters["@Utilizador"].Value =  lUtilizador;
                                liteComm.Parameters["@Cliente"].Value = lClis[i];
                                liteComm.Parameters["@Ordem"].Value = i;
                                liteComm.ExecuteNonQuery();  
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_Actualiza" + " " + ex.Message;
                }


                //Imagens auxiliares - botões marcar mesa / obra, dt/snd, etc
                try
                {
                    // Fixed auxiliary images are stored in ImgAux under short keys. PROFAV, PRODIA
                    // and an empty key get drawn buttons. ML, MLR, MO, MOR, MOC and MORC get table
                    // pictures from the program resources, which use a brightness factor of 1.3
                    // instead of 1.5.
                    fp = new Font("Arial", MainMod.getFontSize(22, fontSize));

                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Chave", DbType.String);
                    liteComm.Parameters.Add("@Img", DbType.Object);
                    liteComm.Parameters.Add("@ImgHi", DbType.Object);

                    liteComm.CommandText = "Insert Into ImgAux (Chave, Img, ImgHi) values (@Chave, @Img, @ImgHi)";

                    Image imgImageA;
                    Graphics objGraphics;
                    Image imgImage2;

                    imgImageA = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, "Favoritos", fd, fg, sEd);
                    liteComm.Parameters["@Chave"].Value = "PROFAV";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.5F, 1));
                    liteComm.ExecuteNonQuery();

                    imgImageA = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, "Produtos do Dia", fd, fg, sEd);
                    liteComm.Parameters["@Chave"].Value = "PRODIA";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.5F, 1));
                    liteComm.ExecuteNonQuery();

                    // The empty key holds a button with no text.
                    imgImageA = MainMod.DrawButton((int)wimgprod, (int)himgprod, fp, "", fd, fg, sEd);
                    liteComm.Parameters["@Chave"].Value = "";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.5F, 1));
                    liteComm.ExecuteNonQuery();

                    // ML is the green table picture scaled to imgSize, and MLR is the same picture
                    // with the date-time overlay.
                    imgImageA = AndroidImportService.Properties.Resources.Mesa_Green_256;
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "ML";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();


                    imgImageA = AndroidImportService.Properties.Resources.Mesa_Green_256;
                    objGraphics = Graphics.FromImage(imgImageA);
                    imgImage2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    // The overlay is placed at the top right: x is the base width minus the
                    // overlay width, and y is 0. Scaling happens only after drawing, so the
                    // overlay keeps its place relative to the base picture.
                    objGraphics.DrawImage(imgImage2, new Point(imgImageA.Width - imgImage2.Width, 0));
                    objGraphics.Dispose();
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "MLR";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();


                    // MO uses the red table picture, and MOR adds the date-time overlay at the top
                    // right.
                    imgImageA = AndroidImportService.Properties.Resources.Mesa_red_256;
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "MO";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();

                    imgImageA = AndroidImportService.Properties.Resources.Mesa_red_256;
                    objGraphics = Graphics.FromImage(imgImageA);
                    imgImage2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    objGraphics.DrawImage(imgImage2, new Point(imgImageA.Width - imgImage2.Width, 0));
                    objGraphics.Dispose();
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "MOR";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();

                    imgImageA = AndroidImportService.Properties.Resources.Mesa_red_256;
                    objGraphics = Graphics.FromImage(imgImageA);
                    imgImage2 = AndroidImportService.Properties.Resources.Cashier_Overlay_256;
                    // The cashier overlay goes to the bottom right, at the base width and height
                    // minus the overlay's width and height.
                    objGraphics.DrawImage(imgImage2, new Point(imgImageA.Width - imgImage2.Width, imgImageA.Height - imgImage2.Height));
                    objGraphics.Dispose();
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "MOC";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();

                    // MORC draws both overlays before scaling, with date-time at the top right and
                    // cashier at the bottom right.
                    imgImageA = AndroidImportService.Properties.Resources.Mesa_red_256;
                    objGraphics = Graphics.FromImage(imgImageA);
                    imgImage2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    objGraphics.DrawImage(imgImage2, new Point(imgImageA.Width - imgImage2.Width, 0));
                    imgImage2 = AndroidImportService.Properties.Resources.Cashier_Overlay_256;
                    objGraphics.DrawImage(imgImage2, new Point(imgImageA.Width - imgImage2.Width, imgImageA.Height - imgImage2.Height));
                    objGraphics.Dispose();
                    imgImageA = MainMod.ScaleImage(imgImageA, imgSize, imgSize);
                    liteComm.Parameters["@Chave"].Value = "MORC";
                    liteComm.Parameters["@Img"].Value = MainMod.ImageToDB(imgImageA);
                    liteComm.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgImageA, 1.3F, 1));
                    liteComm.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ImgAux" + " " + ex.Message;
                }
            }

          

            // lData is recomputed once more from today's midnight for the MovProdutoOutrosDados
            // window.
            lAgora = DateTime.Now;
            lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
            lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
            lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
            lAgora = lAgora.AddHours(lAgora.Hour * (-1));
            lData = lAgora.AddDays(lnumdiasmov * (-1)).ToString("yyyy-MM-dd");


            //MovProdutoOutrosDados
            sb = new StringBuilder();
            // Extra data of product movement lines is linked through MovProduto.Identifica. It is
            // limited by the same client filter, Aplic 'FC', date window and tipo exclusion as the
            // MovProduto copy.
            sb.Append("Select MovProdutoOutrosDados.* ");
            sb.Append(" From MovProdutoOutrosDados with (nolock) ");
            sb.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
            sb.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovProduto.Terceiro ", tt_AWClientes);
            sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Data >='{0}' and MovProduto.Tipo  <> '{1}'", lData, lLastGuiaTipo);

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovProdutoOutrosDados", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProdutoOutrosDados" + " " + ex.Message;
            }

            //ProdutosCliente
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ProdutosCliente with (nolock) ");

            try
            {
                // ProdutosCliente is copied whole, and ClienteProdutoValores below is copied whole
                // with RegistoServer 1.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ProdutosCliente", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ProdutosCliente" + " " + ex.Message;
            }

            //ClienteProdutoValores
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ClienteProdutoValores with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ClienteProdutoValores", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ClienteProdutoValores" + " " + ex.Message;
            }

            // The last-guia document is copied by its exact tipo, numero and ano, with no client
            // filter or date window. This copy and the next five share those three keys.
            sb = new StringBuilder();
            sb.Append("Select MovCliente.* ");
            sb.Append(" From MovCliente with (nolock) ");
            sb.AppendFormat(" Where MovCliente.Tipo='{0}' and MovCliente.Numero='{1}' and MovCliente.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovCliente", ", RegistoServer, SoParaAtrib", ", 1, 0", "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovCliente" + " " + ex.Message;
            }

            //Movimentos
            sb = new StringBuilder();
            lAgora = DateTime.Now;
            lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
            lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
            lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
            lAgora = lAgora.AddHours(lAgora.Hour * (-1));
            lData = lAgora.AddDays(lnumdiasmov * (-1)).ToString("yyyy-MM-dd");
            sb.Append("Select MovProduto.* ");
            sb.Append(" From MovProduto with (nolock) ");
            // Movement lines of the same last-guia document, limited to Aplic 'FC', with
            // RegistoServer 1.
            sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovProduto", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProduto" + " " + ex.Message;
            }

            //DadosTransporte
            try
            {
                sb = new StringBuilder();
                lAgora = DateTime.Now;
                lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
                lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
                lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
                lAgora = lAgora.AddHours(lAgora.Hour * (-1));
                lData = lAgora.AddDays(lnumdiasmov * (-1)).ToString("yyyy-MM-dd");

                sb.Append("Select DadosTransporte.* ");
                sb.Append(" From DadosTransporte with (nolock) ");
                // Transport data of the last-guia document, with RegistoServer 1.
                sb.AppendFormat(" Where DadosTransporte.Tipo='{0}' and DadosTransporte.Numero='{1}' and DadosTransporte.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "DadosTransporte", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProduto" + " " + ex.Message;
            }

            //MovProdutoOutrosDados
            sb = new StringBuilder();
            sb.Append("Select MovProdutoOutrosDados.* ");
            sb.Append(" From MovProdutoOutrosDados with (nolock) ");
            sb.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
            // Extra data for the last-guia movement lines, joined through Identifica and
            // IdentificaMP.
            sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "MovProdutoOutrosDados", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProdutoOutrosDados" + " " + ex.Message;
            }

            //Impostos
            sb = new StringBuilder();
            sb.Append("Select ImpostosMovProduto.* ");
            sb.Append(" From ImpostosMovProduto with (nolock) ");
            // Taxes per product line and per party for the last-guia document follow, each with
            // RegistoServer 1.
            sb.AppendFormat(" Where  ImpostosMovProduto.Tipo='{0}' and ImpostosMovProduto.Numero='{1}' and ImpostosMovProduto.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ImpostosMovProduto", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ImpostosMovProduto" + " " + ex.Message;
            }

            //Impostos
            sb = new StringBuilder();
            sb.Append("Select ImpostosMovTerceiro.* ");
            sb.Append(" From ImpostosMovTerceiro with (nolock) ");
            sb.AppendFormat(" Where ImpostosMovTerceiro.Tipo='{0}' and ImpostosMovTerceiro.Numero='{1}' and ImpostosMovTerceiro.Ano = '{2}'", lLastGuiaTipo, lLastGuiaNumero, lLastGuiaAno);

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ImpostosMovTerceiro", ", RegistoServer", ", 1");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ImpostosMovTerceiro" + " " + ex.Message;
            }
            
            //Tbc_Config
            sb = new StringBuilder();
            // The Tbc tables, TabCAE, TabDescProQuant and ECU4_EPagamentos_Configura are copied
            // whole.
            sb.Append("Select * ");
            sb.Append(" From Tbc_Config with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Tbc_Config", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Tbc_Config" + " " + ex.Message;
            }

            //Tbc_TabTipoMov
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From Tbc_TabTipoMov with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Tbc_TabTipoMov", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Tbc_TabTipoMov" + " " + ex.Message;
            }

            //Tbc_EventType
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From Tbc_EventType with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Tbc_EventType", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Tbc_EventType" + " " + ex.Message;
            }

            //Tbc_RegistosEO
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From Tbc_RegistosEO with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Tbc_RegistosEO", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Tbc_RegistosEO" + " " + ex.Message;
            }

            //Tbc_RegistosInst
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From Tbc_RegistosInst with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Tbc_RegistosInst", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_Tbc_RegistosInst" + " " + ex.Message;
            }

            //TabCAE
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabCAE with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabCAE", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabCAE" + " " + ex.Message;
            }

            //TabDescProQuant
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From TabDescProQuant with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabDescProQuant", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_TabDescProQuant" + " " + ex.Message;
            }

            //ECU4_EPagamentos_Configura
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ECU4_EPagamentos_Configura with (nolock) ");

            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ECU4_EPagamentos_Configura", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ECU4_EPagamentos_Configura" + " " + ex.Message;
            }

            // The history window uses lnumdiasmovProd instead of lnumdiasmov and is computed from
            // today's midnight in the same way. With 90, it starts 90 days before today.
            lAgora = DateTime.Now;
            lAgora = lAgora.AddMilliseconds(lAgora.Millisecond * (-1));
            lAgora = lAgora.AddSeconds(lAgora.Second * (-1));
            lAgora = lAgora.AddMinutes(lAgora.Minute * (-1));
            lAgora = lAgora.AddHours(lAgora.Hour * (-1));
            lData = lAgora.AddDays(lnumdiasmovProd * (-1)).ToString("yyyy-MM-dd");
            sb = new StringBuilder();
            sb.Append("Select MovProduto.*  ");
            sb.Append(" From MovProduto with (nolock) ");
            sb.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovProduto.Terceiro ", tt_AWClientes);
            // History rows are client lines (CliFor 'C') of filtered clients inside that window
            // that move stock and whose Estado is not 'A'. Unlike the other MovProduto reads,
            // Aplic is not restricted here.
            sb.AppendFormat(" Where MovProduto.Data >='{0}' and MovProduto.AfectaStk<>'NA' and MovProduto.CliFor='C' and MovProduto.Estado<>'A' ", lData);

            try
            {
                // Only thirteen columns are kept, and rows are inserted one at a time from the
                // server reader.
                liteComm.CommandText = " " +
                                    "Insert into MovProdutoHistProCli " +
                                    "(CliFor,Data,Tipo,Numero,Codigo,Descricao,Terceiro,Preco,QuantNormal,DescontoPer1,DescontoPer2,DescontoPer3,AfectaStk) " +
                                    "VALUES " +
                                    "(@CliFor,@Data,@Tipo,@Numero,@Codigo,@Descricao,@Terceiro,@Preco,@QuantNormal,@DescontoPer1,@DescontoPer2,@DescontoPer3,@AfectaStk) ";

                liteComm.Parameters.Clear();
                liteComm.Parameters.Add("@CliFor", DbType.String);
                liteComm.Parameters.Add("@Data", DbType.String);
                liteComm.Parameters.Add("@Tipo", DbType.String);
                liteComm.Parameters.Add("@Numero", DbType.String);
                liteComm.Parameters.Add("@Codigo", DbType.String);
                liteComm.Parameters.Add("@Descricao", DbType.String);
                liteComm.Parameters.Add("@Terceiro", DbType.String);
                // Price, quantity and the three discount percentages are bound as DbType.Currency,
                // while the other columns are text.
                liteComm.Parameters.Add("@Preco", DbType.Currency);
                liteComm.Parameters.Add("@QuantNormal", DbType.Currency);
                liteComm.Parameters.Add("@DescontoPer1", DbType.Currency);
                liteComm.Parameters.Add("@DescontoPer2", DbType.Currency);
                liteComm.Parameters.Add("@DescontoPer3", DbType.Currency);
                liteComm.Parameters.Add("@AfectaStk", DbType.String);

                sqlComm.CommandText = sb.ToString();
                rsVend = sqlComm.ExecuteReader();
                while (rsVend.Read())
                {
                    liteComm.Parameters["@CliFor"].Value = rsVend["CliFor"];
                    liteComm.Parameters["@Data"].Value = rsVend["Data"];
                    liteComm.Parameters["@Tipo"].Value = rsVend["Tipo"];
                    liteComm.Parameters["@Numero"].Value = rsVend["Numero"];
                    liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];
                    liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                    liteComm.Parameters["@Terceiro"].Value = rsVend["Terceiro"];
                    liteComm.Parameters["@AfectaStk"].Value = rsVend["AfectaStk"];
                    liteComm.Parameters["@Preco"].Value = rsVend["Preco"];
                    liteComm.Parameters["@QuantNormal"].Value = rsVend["QuantNormal"];
                    liteComm.Parameters["@DescontoPer1"].Value = rsVend["DescontoPer1"];
                    liteComm.Parameters["@DescontoPer2"].Value = rsVend["DescontoPer2"];
                    liteComm.Parameters["@DescontoPer3"].Value = rsVend["DescontoPer3"];
                    liteComm.ExecuteNonQuery();
                }
                rsVend.Close();
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_MovProdutoHistProCli" + " " + ex.Message;

            }

            //ConfigObras
            sb = new StringBuilder();
            sb.Append("Select * ");
            sb.Append(" From ConfigObras with (nolock) ");

            try
            {
                // ConfigObras is copied on every export, whether or not Servicos is 1.
                CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ConfigObras", "", "");
            }
            catch (Exception ex)
            {
                rsVend.Close();
                liteComm.Dispose();
                liteCon.Close(); liteCon.Dispose();
                sqlComm.Dispose();
                sqlcon.Close();
                sqlcon.Dispose();
                return "exp_ConfigObras" + " " + ex.Message;
            }

            // The works tables are copied only when Servicos is 1. The Obras copy after this block
            // runs in every case.
            if (Servicos == 1)
            {
				
		        //AndroidImportIDCtrl
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From AndroidImportIDCtrl with (nolock) ");

                try
                {
                    // AndroidImportIDCtrl, TabAcoes and TabZonas are copied whole.
                    CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "AndroidImportIDCtrl", "", "");
                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_AndroidImportIDCtrl" + " " + ex.Message;
                }

                //TabAcoes
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabAcoes with (nolock) ");

                try
                {
                    CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabAcoes", "", "");
                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_TabAcoes" + " " + ex.Message;
                }

                //TabZonas
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From TabZonas with (nolock) ");

                try
                {
                    CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "TabZonas", "", "");
                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_TabZonas" + " " + ex.Message;
                }

                //TabTipoObra
                try
                {
                    // TabTipoObra, TabMaquinas, TabFasesObra, TabAutos, TabSeccoesObra,
                    // TabResponsaveis and TabEstadosObras are copied row by row with a fixed
                    // column list, skipping rows with NumRegisto 0 or below. A failed insert
                    // inside the loop and a failure outside it both return the table name.
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabTipoObra with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);
                    liteComm.Parameters.Add("@Precario", DbType.String);
                    liteComm.Parameters.Add("@TipoSaida", DbType.String);
                    liteComm.Parameters.Add("@TipoDev", DbType.String);
                    liteComm.Parameters.Add("@TipoPrevisto", DbType.String);



                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabTipoObra (");
                    sbi.Append("Codigo, Descricao,Precario, TipoSaida, TipoDev, TipoPrevisto ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao,@Precario, @TipoSaida, @TipoDev, @TipoPrevisto ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                            liteComm.Parameters["@Precario"].Value = rsVend["Precario"];
                            liteComm.Parameters["@TipoSaida"].Value = rsVend["TipoSaida"];
                            liteComm.Parameters["@TipoDev"].Value = rsVend["TipoDev"];
                            // TipoPrevisto is converted to text, so a null becomes an empty
                            // string. The other columns pass their values unchanged.
                            liteComm.Parameters["@TipoPrevisto"].Value = rsVend["TipoPrevisto"].ToString();
                          
                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabTipoObra" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabTipoObra" + " " + ex.Message;
                }

                //TabMaquinas
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabMaquinas with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);
                    liteComm.Parameters.Add("@Ano", DbType.String);
                    liteComm.Parameters.Add("@Motor", DbType.String);
                    liteComm.Parameters.Add("@Carrocaria", DbType.String);
                    liteComm.Parameters.Add("@Peso", DbType.String);
                    liteComm.Parameters.Add("@Pneumaticos", DbType.String);
                    liteComm.Parameters.Add("@Cilindrada", DbType.String);
                    liteComm.Parameters.Add("@Marca", DbType.String);
                    liteComm.Parameters.Add("@Modelo", DbType.String);
                    liteComm.Parameters.Add("@Cor", DbType.String);
                    liteComm.Parameters.Add("@Situacao", DbType.String);
                    liteComm.Parameters.Add("@SituacaoObserva", DbType.String);
                    liteComm.Parameters.Add("@TipoMaquina", DbType.String);


                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabMaquinas (");
                    sbi.Append("Codigo, Descricao,Ano, Motor, Carrocaria, Peso, Pneumaticos, Cilindrada, Marca, Modelo, Cor, Situacao, SituacaoObserva, TipoMaquina ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao,@Ano, @Motor, @Carrocaria, @Peso, @Pneumaticos, @Cilindrada, @Marca, @Modelo, @Cor, @Situacao, @SituacaoObserva, @TipoMaquina ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                            liteComm.Parameters["@Ano"].Value = rsVend["Ano"];
                            liteComm.Parameters["@Motor"].Value = rsVend["Motor"];
                            liteComm.Parameters["@Carrocaria"].Value = rsVend["Carrocaria"];
                            liteComm.Parameters["@Peso"].Value = rsVend["Peso"];
                            liteComm.Parameters["@Pneumaticos"].Value = rsVend["Pneumaticos"];
                            liteComm.Parameters["@Cilindrada"].Value = rsVend["Cilindrada"];
                            liteComm.Parameters["@Marca"].Value = rsVend["Marca"];
                            liteComm.Parameters["@Modelo"].Value = rsVend["Modelo"];
                            liteComm.Parameters["@Cor"].Value = rsVend["Cor"];
                            liteComm.Parameters["@Situacao"].Value = rsVend["Situacao"];
                            liteComm.Parameters["@SituacaoObserva"].Value = rsVend["SituacaoObserva"];
                            liteComm.Parameters["@TipoMaquina"].Value = rsVend["TipoMaquina"];
                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabMaquinas" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabMaquinas" + " " + ex.Message;
                }

                //TabFasesObra
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabFasesObra with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);



                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabFasesObra (");
                    sbi.Append("Codigo, Descricao ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                          
                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabFasesObra" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabFasesObra" + " " + ex.Message;
                }

                 //TabAutos
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabAutos with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);



                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabAutos (");
                    sbi.Append("Codigo, Descricao ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];

                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabAutos" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabAutos" + " " + ex.Message;
                }

                //TabSeccoesObra
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabSeccoesObra with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);
                    liteComm.Parameters.Add("@Facturavel", DbType.String);

                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabSeccoesObra (");
                    sbi.Append("Codigo, Descricao,Facturavel ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao, @Facturavel ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                            liteComm.Parameters["@Facturavel"].Value = rsVend["Facturavel"];

                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabSeccoesObra" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close();
                    liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabSeccoesObra" + " " + ex.Message;
                }


                //TabResponsaveis
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabResponsaveis with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);
                    liteComm.Parameters.Add("@Categoria", DbType.String);
                    liteComm.Parameters.Add("@Contactos", DbType.String);
                    liteComm.Parameters.Add("@Observacao", DbType.String);




                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabResponsaveis (");
                    sbi.Append("Codigo, Descricao,Categoria, Contactos, Observacao ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao, @Categoria, @Contactos, @Observacao ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                            liteComm.Parameters["@Categoria"].Value = rsVend["Categoria"];
                            liteComm.Parameters["@Contactos"].Value = rsVend["Contactos"];
                            liteComm.Parameters["@Observacao"].Value = rsVend["Observacao"];


                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabResponsaveis" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabResponsaveis" + " " + ex.Message;
                }


                //TabEstadosObras
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Select * ");
                    sb.Append("From TabEstadosObras with (nolock) ");
                    sb.Append("Where NumRegisto>0  ");
                    sqlComm.CommandText = sb.ToString();
                    sqlComm.CommandTimeout = MainMod.cmdTimeout;
                    liteComm.Parameters.Clear();
                    liteComm.Parameters.Add("@Codigo", DbType.String);
                    liteComm.Parameters.Add("@Descricao", DbType.String);
                    liteComm.Parameters.Add("@Aplicacao", DbType.String);





                    sbi = new StringBuilder();
                    sbi.Append("Insert Into TabEstadosObras (");
                    sbi.Append("Codigo, Descricao,Aplicacao ");
                    sbi.Append(") Values (");
                    sbi.Append("@Codigo, @Descricao, @Aplicacao ");
                    sbi.Append(")");

                    liteComm.CommandText = sbi.ToString();

                    rsVend = sqlComm.ExecuteReader();
                    while (rsVend.Read())
                    {
                        try
                        {


                            liteComm.Parameters["@Codigo"].Value = rsVend["Codigo"];

                            liteComm.Parameters["@Descricao"].Value = rsVend["Descricao"];
                            liteComm.Parameters["@Aplicacao"].Value = rsVend["Aplicacao"];


                            liteComm.ExecuteNonQuery();


                        }
                        catch (Exception ex)
                        {
                            rsVend.Close();
                            liteComm.Dispose();
                            liteCon.Close(); liteCon.Dispose();
                            sqlComm.Dispose();

                            sqlcon.Close();

                            sqlcon.Dispose();
                            return "exp_" + "TabEstadosObras" + " " + ex.Message;
                        }

                    }
                    rsVend.Close();

                }
                catch (Exception ex)
                {
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "TabEstadosObras" + " " + ex.Message;
                }

                //Movserv

                try
                {
                    // Creates ObrasMovSer in the SQLite file with an autoincrement key and seeds
                    // it with one row holding the seller's last service note number. Only SQLite
                    // errors are caught here, so a SQL Server error leaves the method as an
                    // exception.
                    sb = new StringBuilder();
                    sb.Append("Create Table ObrasMovSer (");
                    sb.Append("NumRegisto integer primary key autoincrement, UltNumNota  text null COLLATE NOCASE, RegistoLocal integer null ");
                    sb.Append(")");
                    liteComm.CommandText = sb.ToString();

                    liteComm.ExecuteNonQuery();
                    sqlComm.Parameters.Clear();
                    // Takes MAX of NumNotaServico for this seller, or '' when there is none. A
                    // blank result becomes the seller code followed by six zeros, so seller "07"
                    // with no notes gives "07000000".
                    sqlComm.CommandText = "Select isnull(MAX(NumNotaServico),'') as mnum FROM MovNotasServ WHERE Vendedor=@vend ";
                    sqlComm.Parameters.Add("@vend", SqlDbType.VarChar, 10).Value = lVendedor;
                    string lultnota = sqlComm.ExecuteScalar().ToString();
                    if (lultnota.Trim().Length == 0)
                    {
                        lultnota = lVendedor + "000000";
                    }
                    liteComm.Parameters.Clear();
                    liteComm.CommandText = "INSERT INTO ObrasMovSer (UltNumNota,RegistoLocal) VALUES (@numnota,1)";
                    liteComm.Parameters.Add("@numnota", DbType.String).Value = lultnota;
                    liteComm.ExecuteNonQuery();



                }
                catch (System.Data.SQLite.SQLiteException ex2)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_" + "ObrasMovSer" + " " + ex2.Message;
                }

            }

			//Obras

                sb = new StringBuilder();
                sb.Append("Select * ");
                // Only works whose DataFim is empty are copied to Obras.
                sb.Append(" From Obras with (nolock) Where DataFim='' ");

                try
                {
                    CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "Obras", "", "");
                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_Obras" + " " + ex.Message;
                }

                sqlComm.Parameters.Clear();
                // The same works are read again into memory to build the ObrasServicos rows. This
                // loop has no try block, so any failure leaves the method as an exception instead
                // of an "exp_" text.
                sqlComm.CommandText = "Select * from Obras Where DataFim='' Order by Obras.NumRegisto ";
                DataTable dtObra = new DataTable();
                SqlDataAdapter adpObras = new SqlDataAdapter(sqlComm);
                adpObras.Fill(dtObra);
                foreach (DataRow row1 in dtObra.Rows)
                {
                    // Fields are read through ToString, so nulls become empty strings, and
                    // AguardarRequisicao goes through MainMod.drint.
                    string lnumobra = row1["numobra"].ToString();
                    string lNumDocOrc = row1["NumeroDocOrcamento"].ToString();
                    string lAnoDocOrc = row1["AnoDocOrcamento"].ToString();
                    string ldescricao = row1["descricao"].ToString();
                    string lCliente = row1["Cliente"].ToString();
                    string lClienteTransp = row1["ClienteTransp"].ToString();
                    string lDesCli = row1["DesCliente"].ToString();
                    string lDataInicio = row1["DataInicio"].ToString();
                    string lDataPrevista = row1["DataPrevista"].ToString();
                    string lVend = row1["Vendedor"].ToString();
                    string lTipoObra = row1["TipoObra"].ToString();
                    string lMaquina = row1["Maquina"].ToString();
                    string lMaquinaAno = row1["MaquinaAno"].ToString();
                    string lObserva = row1["Observa"].ToString();
                    string lNumRequisicao = row1["NumRequisicao"].ToString();
                    int lAguardarRequisicao = MainMod.drint(row1["AguardarRequisicao"]);

                    string lExtra = row1["Extra"].ToString();
                    string lResponsavel = row1["Responsavel"].ToString();
                    string lZona = row1["Zona"].ToString(); 

                    sbi = new StringBuilder();
                    // Each work gets its own SQLite transaction, attached to liteComm, so its
                    // ObrasServicos row and its budget lines are committed together at the end of
                    // the iteration.
                    SQLiteTransaction lsqlTrans = liteCon.BeginTransaction();
                    sbi.Append("Insert into ObrasServicos ");
                    sbi.Append(" (id,Codigo,NumeroDoc,AnoDoc,Descricao,Cliente,DesCliente,ClienteTransp, DataInicio,DataPrevista, Vendedor,TipoObra,Maquina,MaquinaAno,Observacoes,AguardarRequisicao,NumRequisicao,SyncStatus, Extra, Responsavel, Zona)");
                    sbi.Append(" VALUES ");
                    sbi.Append(" (@id,@Codigo,@NumeroDoc,@AnoDoc,@Descricao,@Cliente,@DesCliente,@ClienteTransp, @DataInicio,@DataPrevista, @Vendedor,@TipoObra,@Maquina,@MaquinaAno,@Observacoes,@AguardarRequisicao,@NumRequisicao,@SyncStatus, @Extra, @Responsavel, @Zona)");

                    liteComm.Parameters.Clear();
                    liteComm.Transaction = lsqlTrans;
                    liteComm.CommandText = sbi.ToString();

                    // id and Codigo both hold numobra, and SyncStatus starts empty.
                    liteComm.Parameters.Add("@id", DbType.String).Value = lnumobra;
                    liteComm.Parameters.Add("@Codigo", DbType.String).Value = lnumobra;
                    liteComm.Parameters.Add("@NumeroDoc", DbType.String).Value = lNumDocOrc;
                    liteComm.Parameters.Add("@AnoDoc", DbType.String).Value = lAnoDocOrc;
                    liteComm.Parameters.Add("@Descricao", DbType.String).Value = ldescricao;
                    liteComm.Parameters.Add("@Cliente", DbType.String).Value = lCliente;
                    liteComm.Parameters.Add("@DesCliente", DbType.String).Value = lDesCli;
                    liteComm.Parameters.Add("@ClienteTransp", DbType.String).Value = lClienteTransp;
                    liteComm.Parameters.Add("@DataInicio", DbType.String).Value = lDataInicio;
                    liteComm.Parameters.Add("@DataPrevista", DbType.String).Value = lDataPrevista;
                    liteComm.Parameters.Add("@Vendedor", DbType.String).Value = lVend;
                    liteComm.Parameters.Add("@TipoObra", DbType.String).Value = lTipoObra;
                    liteComm.Parameters.Add("@Maquina", DbType.String).Value = lMaquina;
                    liteComm.Parameters.Add("@MaquinaAno", DbType.String).Value = lMaquinaAno;
                    liteComm.Parameters.Add("@Observacoes", DbType.String).Value = lObserva;
                    liteComm.Parameters.Add("@NumRequisicao", DbType.String).Value = lNumRequisicao;
                    liteComm.Parameters.Add("@AguardarRequisicao", DbType.Int32).Value = lAguardarRequisicao;
                    liteComm.Parameters.Add("@SyncStatus", DbType.String).Value = "";
                    liteComm.Parameters.Add("@Extra", DbType.String).Value = lExtra;
                    liteComm.Parameters.Add("@Responsavel", DbType.String).Value = lResponsavel;
                    liteComm.Parameters.Add("@Zona", DbType.String).Value = lZona;
                    liteComm.ExecuteNonQuery();

                    if (Servicos == 1)
                    {
                        //MovOrcamentoProdutos
                        DataTable dtApoioX = new DataTable();
                        // Budget lines come from MovOrcamentoProdutos for the work's budget number
                        // and year, read through sqlconExports, which Fill opens for the read. The
                        // VarChar sizes cut the number to 8 characters and the year to 4.
                        SqlCommand sqlCommX = new SqlCommand();
                        sqlCommX.Connection = sqlconExports;
                        sqlCommX.CommandText = "Select NumeroDoc,AnoDoc,Produto,Quantidade,CtrlQty from MovOrcamentoProdutos Where NumeroDoc=@numerodoc and AnoDoc=@anodoc";

                        sqlCommX.Parameters.Add("@numerodoc", SqlDbType.VarChar, 8).Value = lNumDocOrc;
                        sqlCommX.Parameters.Add("@anodoc", SqlDbType.VarChar, 4).Value = lAnoDocOrc;
                        SqlDataAdapter adpOrcamento = new SqlDataAdapter(sqlCommX);
                        adpOrcamento.Fill(dtApoioX);
                        foreach (DataRow row in dtApoioX.Rows)
                        {
                            sbi = new StringBuilder();
                            sbi.Append("Insert into MovOrcamentoProdutos ");
                            sbi.Append(" (NumeroDoc,AnoDoc,Produto,Quantidade,CtrlQty)");
                            sbi.Append(" VALUES ");
                            sbi.Append(" (@NumeroDoc,@AnoDoc,@Produto,@Quantidade,@CtrlQty)");

                            liteComm.Parameters.Clear();

                            liteComm.CommandText = sbi.ToString();


                            liteComm.Parameters.Add("@NumeroDoc", DbType.String).Value = row["NumeroDoc"];
                            liteComm.Parameters.Add("@AnoDoc", DbType.String).Value = row["AnoDoc"];
                            liteComm.Parameters.Add("@Produto", DbType.String).Value = row["Produto"];
                            liteComm.Parameters.Add("@Quantidade", DbType.Decimal).Value = row["Quantidade"];
                            liteComm.Parameters.Add("@CtrlQty", DbType.Int32).Value = row["CtrlQty"];
                            liteComm.ExecuteNonQuery();
                        }
                    }
                    // Commit writes this work's rows before the next work starts its own
                    // transaction.
                    lsqlTrans.Commit();
                }
                
             
                sb = new StringBuilder();
                sb.Append("Select * ");
                sb.Append(" From ParamGeral_LimRetFonte with (nolock) ");

                try
                {
                    // ParamGeral_LimRetFonte is the last table copied.
                    CSQLSQLite.SQLiteBulkInsert(sqlcon, liteCon, sb.ToString(), "ParamGeral_LimRetFonte", "", "");
                }
                catch (Exception ex)
                {
                    rsVend.Close();
                    liteComm.Dispose();
                    liteCon.Close(); liteCon.Dispose();
                    sqlComm.Dispose();
                    sqlcon.Close();
                    sqlcon.Dispose();
                    return "exp_ParamGeral_LimRetFonte" + " " + ex.Message;
                }

            
            // Releases both connections before the rename.
            liteComm.Dispose();
            liteCon.Close(); liteCon.Dispose();
            sqlComm.Dispose();
            sqlcon.Close();
            sqlcon.Dispose();

            try
            {
                // Drops the last three characters of the file name, so a file named "dados.db123"
                // becomes "dados.db". This runs only after every step above has completed without
                // returning.
                File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            } 
            catch (Exception ex)
            {
                // A failed rename is reported as "Move Final". The SQLite file has already been
                // closed and stays under its old name.
                return "exp_" + "Move Final" + " " + ex.Message;
            }

            // Reached only after the rename succeeds; returns the empty lRetVal.
            return lRetVal;
            
        }


    }
}
