/*
 * Builds the reinforcement export for one seller's device. It generates a transport guide on SQL
 * Server, checks the reinforced products, and then fills a SQLite file with the seller's
 * configuration row, one stock balance row per product variant in the seller's warehouse and, when
 * a complete last-guide key is stored, that guide's movement, transport and tax rows. One SQL
 * Server connection and two SQLite files (the export file from connstrLite and the sales file
 * named by dbVendasFileName) are opened up front, and the FenraTroGest instance handles guide
 * generation, the product check and balance lookups. A failing step returns text starting with
 * "exp_", except the product check, whose text is returned as it stands, and a few steps swallow
 * their errors. Success returns an empty string after the sales file is deleted and the export
 * file is renamed.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Data.SQLite;
using AndroidImportService;


namespace AndroidImportService
{
    public partial class cAwVendedor
    {

        /// <summary>
        /// Server, database, login and password (i_ser, i_db, i_l, i_p) feed both the SQL Server
        /// connection string and the FenraTroGest setup. The lic* values and dbVendasFileName only
        /// reach AWVendedor_GeraGTR through the sales connection. Returns "" on success, otherwise
        /// an error text.
        /// </summary>
        private string SQLToSQLite_AWVendedor_Reforco0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string utilizador, string deviceid, string dbVendasFileName, string licsrv, string licuid, string licpwd)
        {


            // Starts true but is overwritten by GeraGuiaTransporte before it is first read, so the
            // initial value never decides anything.
            bool achouErro = true;
            // The helper is initialised with the same server credentials and the user, so its
            // later calls (guide generation, product check, balances, IVA date) work against the
            // same database as cnn.
            FenraTroGest o_clsEurogest = new FenraTroGest();
            o_clsEurogest.Init(i_ser, i_db, i_l, i_p, utilizador, "");

            string connstrSQLServer = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            SqlConnection cnn = new SqlConnection(connstrSQLServer);
            Exception ex;
            string ret = "";

            try
            {
                // Each opening step returns at once with "exp_" plus the exception message, so a
                // caller can tell failures apart from the empty success result by that prefix.
                cnn.Open();
            }
            catch (Exception exIns)
            {
                ex = exIns;
                return string.Format("exp_{0}", ex.Message);
            }

            // A second connection with the same string is opened and closed straight away. Only a
            // failure matters here and is reported like the others; the connection itself is never
            // used afterwards.
            SqlConnection cnn2 = new SqlConnection(connstrSQLServer);

            try
            {
                cnn2.Open();
                cnn2.Close();
            }
            catch (Exception exIns)
            {
                ex = exIns;
                return string.Format("exp_{0}", ex.Message);
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cnn;
            // The shared timeout applies to every statement run through cmd until cmd is replaced
            // before the stock query, where the timeout is set again.
            cmd.CommandTimeout = MainMod.cmdTimeout;


            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            try
            {
                connLite.Open();
            }
            catch (Exception exIns)
            {
                ex = exIns;
                return string.Format("exp_{0}", ex.Message);
            }

            // The sales file is opened from a bare "Data Source=" string built from the file name.
            // This handle is passed to AWVendedor_GeraGTR and is deleted from disk at the end.
            SQLiteConnection connLiteVendas = new SQLiteConnection(string.Format("Data Source={0};", dbVendasFileName));
            try
            {
                connLiteVendas.Open();
            }
            catch (Exception exIns)
            {
                ex = exIns;
                return string.Format("exp_{0}", ex.Message);
            }

            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;


            try
            {
                // Turning off the rollback journal and synchronous writes makes the many
                // single-row inserts below much faster. The trade-off is that the export file is
                // not protected if the process stops mid-write; it is renamed into place only
                // after all steps succeed.
                cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                cmdLite.ExecuteNonQuery();

                cmdLite.CommandText = "PRAGMA synchronous = 0";
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception exIns)
            {
                ex = exIns;
                ret = string.Format("exp_{0}", ex.Message);
                // Failure cleanup disposes the SQLite command, closes the export file, disposes
                // the server command and connection, then closes the sales file. The same sequence
                // is repeated before each later return.
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                connLiteVendas.Close();
                connLiteVendas.Dispose();
                return ret;
            }



            // A true result sends the flow on to the product check and guide generation. A false
            // result ends the export with the "no reinforcement transfer" message further down.
            achouErro = o_clsEurogest.GeraGuiaTransporte(cmd, utilizador);



            string strErr = "";
            string NumDocSaida = "";

            if (achouErro)
            {
                // Runs on the server command before anything is written to SQLite, so a rejected
                // reinforcement leaves the export file without the rows inserted below.
                strErr = o_clsEurogest.AWVendedor_VerificaProdutosReforco(cmd, utilizador);
                // A non-empty product check result is returned as it stands. The connections are
                // closed before returning.
                if (strErr.Trim().Length > 0)
                {
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return strErr;
                }


                // The returned text becomes the guide key sent to the device. When it is non-empty
                // it later replaces the stored last-guide fields, and any "exp_" prefix is
                // stripped first.
                NumDocSaida = o_clsEurogest.AWVendedor_GeraGTR(i_ser, i_db, i_l, i_p, utilizador, connLiteVendas, licsrv, licuid, licpwd, false);
            }
            else
            {
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                connLiteVendas.Close();
                connLiteVendas.Dispose();

                // The message format uses a newline between title and text, unlike the space used
                // by the other configuration messages.
                return string.Format("exp_{0}\n{1}", "Configuração de Vendedor", "Não foi efetuada nenhuma transferência de reforço para este vendedor!");
            }


            // _______________ Conf Gerais ______

            StringBuilder sb, sb1;
            // Shared reader reused for the validation query, the configuration row and the stock
            // query; each use closes it before the next opens.
            SqlDataReader dr;
            string codVendedor = "";
            string Armazem = "";
            bool ok = false;
            int NumDiasMovCli = 0;

            string UtilAssoc = "";
            string VendaPronto = "";
            string VendaCredito = "";
            string DVendaPronto = "";
            string DVendaCredito = "";
            string DVendaCreditoB = "";
            string Encomenda = "";
            string GTransp = "";
            string GRemessa = "";
            string Quebras = "";
            string Recibos = "";
            string CredCliB = "";

            string lastGuiaTipo = "";
            string lastGuiaNum = "";
            string lastGuiaAno = "";
            string lastGuiaDocCodeID = "";

            string FiltrarGruposClientes = "";
            string FiltrarFamClientes = "";
            string FiltrarSubFamClientes = "";
            int AWvendedor_FiltrarClientesDoVendedor = 0;

            string DataAltIva = "";

            // codVendedor is still "" at this point, so both names are formatted with an empty
            // seller code.
            string TabEntidades = string.Format("##Entidades_{0}", codVendedor);
            string TabClientes = string.Format("##AWClientes_{0}", codVendedor);

            string Versao = "";


            // _____ Valida Utilizador

            cmd.CommandText = "Select NumRegisto from UtilConfGeral Where Utilizador=@Utilizador and VendDef='U' and Len(ArmazemVendedor)>0 and len(Armazem)>0 ";
            // The parameter is declared as VarChar with size 2, so the user code is sent with that
            // declared length.
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            // Only whether a matching row exists is kept. The row needs VendDef='U' and non-empty
            // ArmazemVendedor and Armazem, so an unconfigured user stops the export before any
            // configuration is written.
            dr = cmd.ExecuteReader();
            ok = dr.Read();
            dr.Close();

            if (!ok)
            {
                dr.Close();
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                connLiteVendas.Close();
                connLiteVendas.Dispose();
                return string.Format("exp_{0} {1}", "Configuração de Vendedor", "O utilizador introduzido na criação da empresa no dispositivo não está configurado na empresa selecionada!");
            }

            //  _____ Versao da Base de Dados
            cmd.CommandText = "Select Versao from Actualiza";
            try
            {
                // If Actualiza has no row, ExecuteScalar yields null and ToString throws. The
                // empty catch then leaves Versao as "", so a missing version never stops the
                // export.
                Versao = cmd.ExecuteScalar().ToString();
            }
            catch
            {
            }

            int intBloqMovDepoisTransf = 0;
            try
            {
                string strDate, strHour;

                // Date and time are taken from the local clock as separate text values. For
                // example, 14:05:09 on the 3rd of March 2024 gives "2024-03-03" and "14:05:09" for
                // DataUltExport and HoraUltExport.
                strDate = DateTime.Now.ToString("yyyy-MM-dd");
                strHour = DateTime.Now.ToString("HH:mm:ss");

                DataAltIva = o_clsEurogest.GetDataAltIva(cmd);
                // Conf Por V/Dev
                cmd.CommandText = string.Format("Select * from UtilConfGeral Where Utilizador=@utilizador and VendDef='U' and len(ArmazemVendedor)>0 and len(Armazem)>0 ");
                // Clearing is required because the validation query left its @Utilizador parameter
                // on cmd. Adding @utilizador again without clearing would leave two parameters
                // that differ only in case.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                dr = cmd.ExecuteReader();

                // If the row is gone between validation and here, all configuration values stay ""
                // or 0 and a blank configuration row is still inserted.
                if (dr.Read())
                {
                    codVendedor = dr["VendedorUtil"].ToString();
                    Armazem = dr["Armazem"].ToString();

                    FiltrarGruposClientes = dr["AWvendedor_FiltrarGruposClientes"].ToString();
                    // Each filter list is made to end with ";". For example, "G1;G2" becomes
                    // "G1;G2;" and an empty value becomes ";", so readers can rely on a trailing
                    // separator.
                    if (!FiltrarGruposClientes.EndsWith(";")) FiltrarGruposClientes = string.Format("{0};", FiltrarGruposClientes);

                    FiltrarFamClientes = dr["AWvendedor_FiltrarFamClientes"].ToString();
                    if (!FiltrarFamClientes.EndsWith(";")) FiltrarFamClientes = string.Format("{0};", FiltrarFamClientes);

                    FiltrarSubFamClientes = dr["AWvendedor_FiltrarSubFamClientes"].ToString();
                    if (!FiltrarSubFamClientes.EndsWith(";")) FiltrarSubFamClientes = string.Format("{0};", FiltrarSubFamClientes);


                    // Integer columns go through MainMod.drint rather than a direct cast.
                    NumDiasMovCli = MainMod.drint(dr["AWvendedor_NumDiasMovCliente"]);

                    intBloqMovDepoisTransf = MainMod.drint(dr["AWvendedor_BloquearEquipAposTransf"]);

                    UtilAssoc = utilizador;
                    VendaPronto = dr["VendedorVPronto"].ToString();
                    VendaCredito = dr["VendedorVCredito"].ToString();
                    DVendaPronto = dr["VendedorDVPronto"].ToString();
                    DVendaCredito = dr["VendedorDVCredito"].ToString();
                    GTransp = dr["VendedorGTransp"].ToString();
                    GRemessa = dr["VendedorGRemessa"].ToString();
                    Quebras = dr["VendedorQuebras"].ToString();
                    // Encomenda is a fixed literal, not a column of UtilConfGeral, so every export
                    // carries the same value here.
                    Encomenda = "@ENC@";
                    Recibos = dr["VendedorRecibos"].ToString();
                    AWvendedor_FiltrarClientesDoVendedor = MainMod.drint(dr["AWvendedor_FiltrarClientesDoVendedor"]);
                    lastGuiaTipo = dr["AWvendedor_LastGuiaTipo"].ToString();
                    lastGuiaNum = dr["AWvendedor_LastGuiaNumero"].ToString();
                    lastGuiaAno = dr["AWvendedor_LastGuiaAno"].ToString();
                    lastGuiaDocCodeID = dr["AWvendedor_LastGuiaAtDocCodeID"].ToString();

                }
                dr.Close();
                dr.Dispose();

                // A freshly generated guide takes precedence. Clearing type, number and year makes
                // their combined length 0, which skips the guide copy further down, while the
                // document code carries the new guide.
                if (NumDocSaida.Trim().Length > 0)
                {
                    lastGuiaTipo = "";
                    lastGuiaNum = "";
                    lastGuiaAno = "";
                    lastGuiaDocCodeID = NumDocSaida.Replace("exp_", "");
                }


                // Exportar ConfiguraExportVendedores
                sb = new StringBuilder();
                // Exactly one configuration row is written to the export file, using the values
                // read above plus the device id and the export date and time.
                sb.Append("Insert Into ConfiguraExportVendedores ");
                sb.Append(" ( Vendedor, Armazem, VendaPronto, VendaProntoB, VendaCredito, VendaCreditoB, DVendaPronto, DVendaProntoB, DVendaCredito, DVendaCreditoB, Encomenda, CredCli, CredCliB, NumDiasMovCli, UtilAssoc, BloqMovDepoisTransf, LastGuiaTipo, LastGuiaNum, LastGuiaAno, LastGuiaATDocCodeID, DataUltExport, HoraUltExport, DataAltIva, FiltraCliVendedor, ChaveEquipamento )");
                sb.Append(" VALUES ");
                sb.Append(" ( @Vendedor, @Armazem, @VendaPronto, @VendaProntoB, @VendaCredito, @VendaCreditoB, @DVendaPronto, @DVendaProntoB, @DVendaCredito, @DVendaCreditoB, @Encomenda, @CredCli, @CredCliB, @NumDiasMovCli, @UtilAssoc, @BloqMovDepoisTransf, @LastGuiaTipo, @LastGuiaNum, @LastGuiaAno, @LastGuiaATDocCodeID, @DataUltExport, @HoraUltExport, @DataAltIva, @FiltraCliVendedor, @ChaveEquipamento )");
                SQLiteCommand cmd2 = new SQLiteCommand();
                cmd2.Connection = connLite;
                cmd2.CommandText = sb.ToString();
                cmd2.Parameters.Add("@Vendedor", DbType.String).Value = codVendedor;
                cmd2.Parameters.Add("@Armazem", DbType.String).Value = Armazem;
                cmd2.Parameters.Add("@VendaPronto", DbType.String).Value = VendaPronto;
                // The "B" slots carry other document series: VendaProntoB gets the transport guide
                // series, VendaCreditoB the shipment series and DVendaProntoB the breakage series.
                // DVendaCreditoB and CredCliB stay "" because nothing assigns them.
                cmd2.Parameters.Add("@VendaProntoB", DbType.String).Value = GTransp;
                cmd2.Parameters.Add("@VendaCredito", DbType.String).Value = VendaCredito;
                cmd2.Parameters.Add("@VendaCreditoB", DbType.String).Value = GRemessa;
                cmd2.Parameters.Add("@DVendaPronto", DbType.String).Value = DVendaPronto;
                cmd2.Parameters.Add("@DVendaProntoB", DbType.String).Value = Quebras;
                cmd2.Parameters.Add("@DVendaCredito", DbType.String).Value = DVendaCredito;
                cmd2.Parameters.Add("@DVendaCreditoB", DbType.String).Value = DVendaCreditoB;
                cmd2.Parameters.Add("@Encomenda", DbType.String).Value = Encomenda;
                // CredCli is filled from the receipts series (VendedorRecibos), not from a column
                // of the same name.
                cmd2.Parameters.Add("@CredCli", DbType.String).Value = Recibos;
                cmd2.Parameters.Add("@CredCliB", DbType.String).Value = CredCliB;
                cmd2.Parameters.Add("@NumDiasMovCli", DbType.Int32).Value = NumDiasMovCli;
                cmd2.Parameters.Add("@UtilAssoc", DbType.String).Value = UtilAssoc;
                cmd2.Parameters.Add("@BloqMovDepoisTransf", DbType.Int32).Value = intBloqMovDepoisTransf;
                cmd2.Parameters.Add("@LastGuiaTipo", DbType.String).Value = lastGuiaTipo;
                cmd2.Parameters.Add("@LastGuiaNum", DbType.String).Value = lastGuiaNum;
                cmd2.Parameters.Add("@LastGuiaAno", DbType.String).Value = lastGuiaAno;
                cmd2.Parameters.Add("@LastGuiaATDocCodeID", DbType.String).Value = lastGuiaDocCodeID;

                cmd2.Parameters.Add("@DataUltExport", DbType.String).Value = strDate;
                cmd2.Parameters.Add("@HoraUltExport", DbType.String).Value = strHour;
                cmd2.Parameters.Add("@DataAltIva", DbType.String).Value = DataAltIva;
                cmd2.Parameters.Add("@FiltraCliVendedor", DbType.Int32).Value = AWvendedor_FiltrarClientesDoVendedor;
                cmd2.Parameters.Add("@ChaveEquipamento", DbType.String).Value = deviceid;

                cmd2.ExecuteNonQuery();
                cmd2.Dispose();

            }
            catch (Exception exIns)
            {
                ex = exIns;

                // Cleanup mirrors the pattern above, and the returned text names the table that
                // failed so the caller sees which step stopped the export.
                dr.Close();
                cmdLite.Dispose();

                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                connLiteVendas.Close();
                connLiteVendas.Dispose();
                return string.Format("exp_{0} {1}", "ConfiguraExportVendedores", ex.Message);
            }


            // _______________ Existencias do Vendedor ______


            try
            {
                // The barcode view is created on the SQL Server database through cmd, not in
                // SQLite. Its errors are swallowed, so when the view already exists the CREATE
                // fails silently and the existing definition is kept.
                sb = new StringBuilder();
                sb.AppendLine("Create View v_CodigosBarras ");
                sb.AppendLine("as  ");
                // Three branches match three product kinds by Produtos flags: plain (Lote=0,
                // Referencia='0'), lot-controlled (Lote=1) and reference-controlled
                // (Referencia='1'). Only the matching branch fills Lote or the reference columns,
                // and UNION removes duplicate rows.
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("'' as Lote,  ");
                sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho,  ");
                sb.AppendLine("'' as Comprimento, '' as Fornece  ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='0' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                sb.AppendLine("Union ");
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("MovProduto.Lote,  ");
                sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho, ");
                sb.AppendLine("'' as Comprimento, '' as Fornece ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=1 and Produtos.Referencia='0' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                sb.AppendLine("Union ");
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("'' as Lote,  ");
                sb.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo,  MovProduto.Cor, MovProduto.Tamanho, ");
                sb.AppendLine("MovProduto.Comprimento, MovProduto.Fornece ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='1' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            // This fragment is appended to all three branches, so one @FiltraArmazem value, bound
            // once below, limits every branch to the seller's warehouse.
            string filtraArmazemStr = " and MovProduto.Armazem=@FiltraArmazem";

            sb = new StringBuilder();
            // Each branch tags its rows with TipoProduto ('' plain, 'L' lot, 'R' reference) and
            // fills unused key columns with ''. Every row therefore has the same shape and can be
            // read by one loop. UNION ALL keeps rows that repeat across branches.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece  ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0' ");
            sb.AppendLine(filtraArmazemStr);
            sb.AppendLine("union all ");
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece  ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            // Lot rows need a non-empty MovProduto.Lote, and reference rows (below) a non-empty
            // Chave, so movements without that key produce no variant row.
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1 ");
            sb.AppendLine(filtraArmazemStr);
            sb.AppendLine("union all ");
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece  ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1' ");
            sb.AppendLine(filtraArmazemStr);
            sb.AppendLine("order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto ");

            DataTable dt = new DataTable();

            // Reads the general parameter flags into dt on the same open connection, separately
            // from the stock query.
            SqlCommand cmdNormal = new SqlCommand();
            cmdNormal.Connection = cnn;
            cmdNormal.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
            SqlDataAdapter da = new SqlDataAdapter(cmdNormal);
            da.Fill(dt);


            // A fresh command gives the stock query an empty parameter collection. Otherwise the
            // @utilizador parameter left on the old cmd would be sent along, and the shared
            // timeout is set again on the new command.
            cmd = new SqlCommand();
            cmd.Connection = cnn;
            cmd.CommandText = sb.ToString();
            cmd.CommandTimeout = MainMod.cmdTimeout;
            cmd.Parameters.Add("@FiltraArmazem", SqlDbType.VarChar).Value = Armazem;


            // The SQLite command is rebuilt with its parameters declared once; the loop below only
            // replaces their values, so the same insert text runs for every stock row.
            cmdLite.Dispose();

            cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;
            cmdLite.Parameters.Clear();


            cmdLite.Parameters.Add("@TipoProduto", DbType.String);
            cmdLite.Parameters.Add("@Codigo", DbType.String);
            cmdLite.Parameters.Add("@Armazem", DbType.String);
            cmdLite.Parameters.Add("@Localizacao", DbType.String);
            cmdLite.Parameters.Add("@Lote", DbType.String);
            cmdLite.Parameters.Add("@Estacao", DbType.String);
            cmdLite.Parameters.Add("@Sexo", DbType.String);
            cmdLite.Parameters.Add("@Referencia", DbType.String);
            cmdLite.Parameters.Add("@Modelo", DbType.String);
            cmdLite.Parameters.Add("@Cor", DbType.String);
            cmdLite.Parameters.Add("@Tamanho", DbType.String);
            cmdLite.Parameters.Add("@Comprimento", DbType.String);
            cmdLite.Parameters.Add("@Fornece", DbType.String);
            cmdLite.Parameters.Add("@QuantExiste", DbType.Decimal);
            cmdLite.Parameters.Add("@QuantIni", DbType.Decimal);


            sb1 = new StringBuilder();
            sb1.Append("Insert Into ProdutosExistencias (");
            sb1.Append("  TipoProduto, Codigo, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece ,QuantExiste, QuantIni ");
            sb1.Append(") Values (");
            sb1.Append("  @TipoProduto, @Codigo, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece , @QuantExiste, @QuantIni ");
            sb1.Append(")");
            cmdLite.CommandText = sb1.ToString();
            string codigo;
            decimal QuantExiste;



            try
            {
                // The SQL Server reader stays open while rows are inserted through the separate
                // SQLite connection, so each row is streamed straight into ProdutosExistencias.
                dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    codigo = dr["Codigo"].ToString();

                    // The balance is computed per full variant key: code, warehouse, location, lot
                    // and the eight reference columns. The two trailing empty strings and true are
                    // fixed for every row.
                    QuantExiste = o_clsEurogest.SaldoProduto_STR_PRC(codigo, dr["Armazem"].ToString(), dr["Localizacao"].ToString(), dr["Lote"].ToString(), dr["Estacao"].ToString(), dr["Sexo"].ToString(), dr["Referencia"].ToString(), dr["Modelo"].ToString(), dr["Cor"].ToString(), dr["Tamanho"].ToString(), dr["Comprimento"].ToString(), dr["Fornece"].ToString(), "", "", true);

                    cmdLite.Parameters["@Codigo"].Value = codigo;
                    cmdLite.Parameters["@TipoProduto"].Value = dr["TipoProduto"].ToString();
                    cmdLite.Parameters["@Lote"].Value = dr["Lote"].ToString();
                    cmdLite.Parameters["@Estacao"].Value = dr["Estacao"].ToString();
                    cmdLite.Parameters["@Sexo"].Value = dr["Sexo"].ToString();
                    cmdLite.Parameters["@Referencia"].Value = dr["Referencia"].ToString();
                    cmdLite.Parameters["@Modelo"].Value = dr["Modelo"].ToString();
                    cmdLite.Parameters["@Cor"].Value = dr["Cor"].ToString();
                    cmdLite.Parameters["@Tamanho"].Value = dr["Tamanho"].ToString();
                    cmdLite.Parameters["@Comprimento"].Value = dr["Comprimento"].ToString();
                    cmdLite.Parameters["@Fornece"].Value = dr["Fornece"].ToString();
                    cmdLite.Parameters["@Armazem"].Value = dr["Armazem"].ToString();
                    cmdLite.Parameters["@Localizacao"].Value = dr["Localizacao"].ToString();
                    // The same balance goes into QuantIni and QuantExiste, so on the device the
                    // starting and current quantity are equal right after export.
                    cmdLite.Parameters["@QuantIni"].Value = QuantExiste;
                    cmdLite.Parameters["@QuantExiste"].Value = QuantExiste;
                    cmdLite.ExecuteNonQuery();
                }

                dr.Close();
                dr.Dispose();
            }
            catch (Exception exIns)
            {
                ex = exIns;

                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                // This return closes the export file and the server connection and reports the
                // table name with the exception text.
                return string.Format("exp_{0} {1}", "ProdutosExistencias", ex.Message);
            }


            // Only the combined trimmed length is tested, so any split of type, number and year
            // that totals 15 characters enables the guide copy, and any other total skips it.
            // After a new guide was generated above, all three are "" and the total is 0.
            if (lastGuiaTipo.Trim().Length + lastGuiaNum.Trim().Length + lastGuiaAno.Trim().Length == 15)
            {
                // Single quotes are doubled because the three values are embedded directly in
                // quoted literals of the queries below. For example, a value A'B becomes A''B and
                // stays inside its literal.
                string sqlGuiaTipo = lastGuiaTipo.Replace("'", "''");
                string sqlGuiaNum = lastGuiaNum.Replace("'", "''");
                string sqlGuiaAno = lastGuiaAno.Replace("'", "''");

                // _______________ MovCliente ______

                sb = new StringBuilder();
                sb.Append("Select MovCliente.* ");
                sb.Append(" From MovCliente with (nolock) ");
                sb.AppendFormat(" Where MovCliente.Tipo='{0}' and MovCliente.Numero='{1}' and MovCliente.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    // Copies the guide's client movement rows into the SQLite MovCliente table.
                    // The extra column and value strings pair up by position: RegistoServer with 1
                    // and SoParaAtrib with 0. The last argument names SoParaAtrib on its own.
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "MovCliente", ", RegistoServer, SoParaAtrib", ", 1, 0", "SoParaAtrib;");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return string.Format("exp_{0} {1}", "MovCliente", ex.Message);
                }

                // _______________ MovProduto ______

                sb = new StringBuilder();
                sb.Append("Select MovProduto.* ");
                sb.Append(" From MovProduto with (nolock) ");
                // Product movements are limited to Aplic='FC' as well as the guide key, and each
                // copied row gets RegistoServer set to 1.
                sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "MovProduto", ", RegistoServer", ", 1");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return string.Format("exp_{0} {1}", "MovProduto", ex.Message);
                }


                // _______________ DadosTransporte ______
                sb = new StringBuilder();
                sb.Append("Select DadosTransporte.* ");
                sb.Append(" From DadosTransporte with (nolock) ");
                sb.AppendFormat(" Where DadosTransporte.Tipo='{0}' and DadosTransporte.Numero='{1}' and DadosTransporte.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    // Transport details for the same guide key are copied the same way, with
                    // RegistoServer set to 1.
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "DadosTransporte", ", RegistoServer", ", 1");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return string.Format("exp_{0} {1}", "MovProduto", ex.Message);
                }


                // _______________ MovProdutoOutrosDados ______
                sb = new StringBuilder();
                sb.Append("Select MovProdutoOutrosDados.* ");
                sb.Append(" From MovProdutoOutrosDados with (nolock) ");
                // MovProdutoOutrosDados is filtered through its link to MovProduto, since the
                // guide key and Aplic='FC' filter live on MovProduto. Only extra data of the
                // copied movement lines is selected.
                sb.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
                sb.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "MovProdutoOutrosDados", ", RegistoServer", ", 1");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return string.Format("exp_{0} {1}", "MovProdutoOutrosDados", ex.Message);
                }

                // _______________ ImpostosMovProduto ______
                sb = new StringBuilder();
                sb.Append("Select ImpostosMovProduto.* ");
                sb.Append(" From ImpostosMovProduto with (nolock) ");
                sb.AppendFormat(" Where  ImpostosMovProduto.Tipo='{0}' and ImpostosMovProduto.Numero='{1}' and ImpostosMovProduto.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    // Product-level tax rows are filtered by the guide key on their own Tipo,
                    // Numero and Ano columns, without the Aplic filter used for movements.
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "ImpostosMovProduto", ", RegistoServer", ", 1");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();
                    return string.Format("exp_{0} {1}", "ImpostosMovProduto", ex.Message);
                }

                // _______________ ImpostosMovTerceiro ______
                sb = new StringBuilder();
                sb.Append("Select ImpostosMovTerceiro.* ");
                sb.Append(" From ImpostosMovTerceiro with (nolock) ");
                sb.AppendFormat(" Where ImpostosMovTerceiro.Tipo='{0}' and ImpostosMovTerceiro.Numero='{1}' and ImpostosMovTerceiro.Ano = '{2}'", sqlGuiaTipo, sqlGuiaNum, sqlGuiaAno);

                try
                {
                    // Third-party tax rows for the guide are the last table copied. A failure here
                    // still leaves the earlier copied tables in the export file, but the file is
                    // not renamed.
                    CSQLSQLite.SQLiteBulkInsert(cnn, connLite, sb.ToString(), "ImpostosMovTerceiro", ", RegistoServer", ", 1");
                }
                catch (Exception exIns)
                {
                    ex = exIns;
                    dr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    connLiteVendas.Close();
                    connLiteVendas.Dispose();

                    return string.Format("exp_{0} {1}", "ImpostosMovTerceiro", ex.Message);
                }

            }


            // Every handle is closed before the file operations. An open SQLite connection would
            // keep the sales and export files in use and block the delete and move.
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            cmd.Dispose();
            cnn.Close();
            cnn.Dispose();
            connLiteVendas.Close();
            connLiteVendas.Dispose();

            // The sales file is removed only after the guide generation that used it has finished
            // and all export steps succeeded.
            File.Delete(dbVendasFileName);
            // The export file is renamed by dropping the last three characters of its name. For
            // example, "vend.dbnew" becomes "vend.db"; a name shorter than three characters would
            // make Substring throw.
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));

            // An empty string is the success signal, which is why every failure path returns
            // non-empty text.
            return "";
        }


    }
}
