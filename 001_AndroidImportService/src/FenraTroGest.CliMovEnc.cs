/*
 * Loads connection details and company and user settings into instance fields, and writes customer
 * order headers to CliMovEnc. Init opens its own connection and reads ParamGeral,
 * ParamGeral_OutrosDados, Actualiza, ConfigTrocas, UtilConfGeral and configenc in sequence,
 * reusing one command. Each query's first row becomes the matching fields. InsertCliMovEnc works
 * on a connection and command the caller owns. It checks whether the order number exists, then
 * inserts or updates the header row and logs the write through LancLogGeral.
 */
using System;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1.X509;
using System.Net.Http;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Returns true only when every query runs without an exception. The credential fields and
        /// connection string are assigned before the try block, so they stay set even when Init
        /// returns false.
        /// </summary>
        public bool Init(string sqlServer, string sqlDatabase, string sqlUid, string sqlPassword, string gstrUtilizador, string strAssemblyKeyp)
        {
            bool blnRetorno = false;
            m_sqlServer = sqlServer;
            m_sqlDatabase = sqlDatabase;
            m_sqlUid = sqlUid;
            m_sqlPassword = sqlPassword;
            // The connection string is built from the four arguments and kept in m_connstrDB,
            // which the connection below opens.
            m_connstrDB = MainMod.ConnStrManual(sqlServer, sqlDatabase, sqlUid, sqlPassword);
            m_AssemblyKeyP = strAssemblyKeyp;

            this.m_gstrUtilizador = gstrUtilizador;
            var connRead = new SqlConnection();
            var cmdRead = new SqlCommand();
            StringBuilder myQuery;
            try
            {
                connRead.ConnectionString = this.m_connstrDB;
                connRead.Open();
                // Reads a single column value through ResultaCampo on the already open connection.
                // Calling ToString on the result means a null return would land in the catch block
                // and make Init return false.
                this.m_gstrUtilizadorN = ResultaCampo("Utilizador", "Login", "Codigo", this.m_gstrUtilizador, "", connRead).ToString();
                // This one command serves every query that follows. Each reader must be closed
                // before the next ExecuteReader, because by default a SqlConnection allows only
                // one open reader at a time.
                cmdRead = new SqlCommand();
                cmdRead.Connection = connRead;

                myQuery = new StringBuilder();
                myQuery.AppendLine("Select BanArre, BanDec, ProdDiversos, ProdDiversos2, ControlOficial, ControlEspecifico, ZerarProduto, ZerarClientes, ZerarFornece, ");
                myQuery.AppendLine("AplicaControloMVO, ContribuinteEmpresa, CasaDecPreco,CasaDec,CasaDecQuant,Ano,Mes,CambioDef,ActualizaUPC,AnoCalculo,ControlaANo,ControlaMes, ");
                myQuery.AppendLine("CliDiversos, FornDiversos, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento ");
                // The nolock hint reads without taking shared locks. Only the first row is used,
                // and if ParamGeral has no rows every field in the block below keeps its previous
                // value.
                myQuery.AppendLine("from ParamGeral with (nolock)");
                cmdRead.CommandText = myQuery.ToString();
                SqlDataReader dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_gintBanArreTotal = MainMod.drint(dtrReader["BanArre"]);
                    this.m_gintBanDecTotal = MainMod.drint(dtrReader["BanDec"]);
                    this.m_gintControlOficial = MainMod.drint(dtrReader["ControlOficial"]);
                    this.m_gintControlEspecifico = MainMod.drint(dtrReader["ControlEspecifico"]);
                    this.m_gintZerarCliente = MainMod.drint(dtrReader["ZerarClientes"]);
                    this.m_gintZerarProduto = MainMod.drint(dtrReader["ZerarProduto"]);
                    this.m_gintZerarFornece = MainMod.drint(dtrReader["ZerarFornece"]);

                    this.m_gintCasaDec = MainMod.drint(dtrReader["CasaDec"]);
                    this.m_gintCasaDecQuant = MainMod.drint(dtrReader["CasaDecQuant"]);
                    this.m_gintCasaDecPreco = MainMod.drint(dtrReader["CasaDecPreco"]);
                    // The flag is true only when the column converts to exactly 1, so 0, 2 or any
                    // other value gives false.
                    this.m_gblnAplicaControloMVO = MainMod.drint(dtrReader["AplicaControloMVO"]) == 1;

                    this.m_gstrAno = dtrReader["Ano"].ToString();
                    this.m_gstrMes = dtrReader["Mes"].ToString();
                    this.m_gstrCambio = dtrReader["CambioDef"].ToString();
                    this.m_gintActualizaUPC = MainMod.drint(dtrReader["ActualizaUPC"]);
                    this.m_gstrAnoCalculo = dtrReader["AnoCalculo"].ToString();
                    this.m_gstrControlaAno = dtrReader["ControlaAno"].ToString();
                    this.m_gstrControlaMes = dtrReader["ControlaMes"].ToString();
                    this.m_contribuinteEmpresa = dtrReader["ContribuinteEmpresa"].ToString();
                    this.m_gstrCliDiversos = dtrReader["CliDiversos"].ToString();
                    this.m_gstrForDiversos = dtrReader["FornDiversos"].ToString();
                    this.m_gstrProDiv = dtrReader["ProdDiversos"].ToString();
                    this.m_gstrProDiv2 = dtrReader["ProdDiversos2"].ToString();

                    // Eight slots are allocated and slot 0 is left empty, so indices 1 to 7 match
                    // the seven label columns. Every forward slash becomes a backslash, so
                    // "Cor/Tam" is stored as "Cor\Tam".
                    this.m_gstrNomesLabels = new string[8];
                    this.m_gstrNomesLabels[0] = "";
                    this.m_gstrNomesLabels[1] = dtrReader["NomeEstacao"].ToString().Replace("/","\\");
                    this.m_gstrNomesLabels[2] = dtrReader["NomeSexo"].ToString().Replace("/", "\\");
                    this.m_gstrNomesLabels[3] = dtrReader["NomeReferencia"].ToString().Replace("/", "\\");
                    this.m_gstrNomesLabels[4] = dtrReader["NomeModelo"].ToString().Replace("/", "\\");
                    this.m_gstrNomesLabels[5] = dtrReader["NomeCor"].ToString().Replace("/", "\\");
                    this.m_gstrNomesLabels[6] = dtrReader["NomeTamanho"].ToString().Replace("/", "\\");
                    this.m_gstrNomesLabels[7] = dtrReader["NomeComprimento"].ToString().Replace("/", "\\");
                }
                dtrReader.Close();
                // The previous reader is closed first, so the shared command can run a new query
                // on the same connection.
                cmdRead.CommandText = "Select QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados with (nolock)";
                dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_QRCode_AnoIniValidaSeries = dtrReader["QRCode_AnoIniValidaSeries"].ToString();
                }
                dtrReader.Close();

                cmdRead.CommandText = "Select Versao from Actualiza with (nolock)";
                dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_versaoAPP = dtrReader["Versao"].ToString();
                }
                dtrReader.Close();

                // Reads the first ConfigTrocas row. The four values are kept as raw strings
                // without conversion, so a missing row leaves the earlier values in place.
                cmdRead.CommandText = "Select Cliente, TipoSTKDevCli, TipoSTKDev, RecolhaAfectaSTK from ConfigTrocas with (nolock)";
                dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_gstrCliCasaTrocas = dtrReader["Cliente"].ToString();
                    this.m_gstrTipoSTKDevCli = dtrReader["TipoSTKDevCli"].ToString();
                    this.m_gstrTipoSTKDevFor = dtrReader["TipoSTKDev"].ToString();
                    this.m_gstrRecolhaAfectaSTK = dtrReader["RecolhaAfectaSTK"].ToString();
                }
                dtrReader.Close();

                myQuery = new StringBuilder();

                myQuery.Append("Select Armazem, Caixa, TipoStkNaObsLote, IvaVendas, UltDescontoFacturaFornece, BloqueiaCliente, MensagCli, MensagPro, QuantDef,");
                // This is the only query in Init filtered by user. It reads the settings row from
                // UtilConfGeral whose Utilizador equals @util.
                myQuery.Append("NaoPermiteLanLoteExpirado, NaoPermiteLanLoteExpiradoMeses, ProdutosArmazemUtilizador, VerObservaProduto, MensagProPMC from UtilConfGeral  with(nolock) Where Utilizador=@util");
                cmdRead.CommandText = myQuery.ToString();
                // The parameter takes the gstrUtilizador argument, the same value stored in
                // m_gstrUtilizador. It stays in the command's parameter collection for the
                // configenc query, which has no placeholder and ignores it.
                cmdRead.Parameters.Add("@util", SqlDbType.VarChar, 128).Value = gstrUtilizador;
                dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_gintTipoStkNaObsLote = MainMod.drint(dtrReader["TipoStkNaObsLote"]);
                    this.m_gstrCONFIG_IvaVendas = dtrReader["IvaVendas"].ToString();
                    this.m_gstrUtilizArmazem = dtrReader["Armazem"].ToString();
                    this.m_gintCONFIG_VerObservaProduto = MainMod.drint(dtrReader["VerObservaProduto"]);
                    this.m_gcurCONFIG_QuantDef = MainMod.drdecimal(dtrReader["QuantDef"]);
                    m_gintUltDescontoFacturaFornece = MainMod.drint(dtrReader["UltDescontoFacturaFornece"]);
                    m_gintBloqueiaCliente = MainMod.drint(dtrReader["BloqueiaCliente"]);
                    m_gintMensagCli = MainMod.drint(dtrReader["MensagCli"]);
                    m_gintMensagPro = MainMod.drint(dtrReader["MensagPro"]);
                    m_gintMensagProPMC = MainMod.drint(dtrReader["MensagProPMC"]);
                    m_gintCONFIG_NaoPermiteLanLoteExpirado = MainMod.drint(dtrReader["NaoPermiteLanLoteExpirado"]);
                    m_gintCONFIG_NaoPermiteLanLoteExpiradoMeses = MainMod.drint(dtrReader["NaoPermiteLanLoteExpiradoMeses"]);
                    this.m_gstrUtilizCaixa = dtrReader["Caixa"].ToString();
                }
                dtrReader.Close();

                // Both values are reset to 0 before the read, so a missing configenc row yields
                // zeros instead of stale values. The earlier blocks do not do this.
                this.m_gintCasaDecQtyEnc = 0;
                this.m_gintPermitePassarLimiteQtyCli = 0;
                // This query has no nolock hint, unlike the others, so it reads under the
                // connection's default locking.
                cmdRead.CommandText = "Select PermitePassarLimiteQtyCli, CasaDecQtyEnc from configenc";
                dtrReader = cmdRead.ExecuteReader();
                if (dtrReader.Read())
                {
                    this.m_gintPermitePassarLimiteQtyCli = MainMod.drint(dtrReader["PermitePassarLimiteQtyCli"]);
                    this.m_gintCasaDecQtyEnc = MainMod.drint(dtrReader["CasaDecQtyEnc"]);
                }

                dtrReader.Close();
                dtrReader.Dispose();

         
                connRead.Close();
                blnRetorno = true;
            }
            catch (Exception)
            {
                // Any exception from any query ends up here. The connection is closed, the
                // exception is discarded, and the caller sees only a false return value.
                if (connRead.State == ConnectionState.Open) connRead.Close();
            }
            // Dispose runs after the try/catch, so the connection is released on both the success
            // and the failure path.
            connRead.Dispose();

            TAjudaMovPro objAjudaMov = new TAjudaMovPro();
            return blnRetorno;
        }

		/// <summary>
		/// Writes one order header keyed by numEnc. If no row exists it inserts one; if a row
		/// exists it updates every column, but only when fazUpdate is true. A log entry follows
		/// only when a write actually ran. All statements run on the caller's cmdSave, so they join
		/// any transaction already set on that command.
		/// </summary>
		public void InsertCliMovEnc(SqlConnection connRead, SqlCommand cmdSave, string numEnc, string dataPedido, string codCliente, string descricaoCliente, string deferencia, string morada
            , string local, string codPostal, string contribuinte, string dataPrevista, string situacao, string armazem, string observa, string utilizador, string codigoFornecedor_EDI
            , string numEncCliente_EDI, string maquina, string horapedido, string concurso, string serie, string vendedor, string origem, string vista, string eliminadosfac, string EAN_Facturar_EDI
            , string origemNumero, string origemData, string refInterna, bool logEncAberta, string logCaption, bool fazUpdate)
		{
            string strTipo = "ENCOM";
            // Tipo comes from an ordinal-style string comparison of the first four characters of
            // dataPedido with "2022". For example, "2023-05-01" gives WENCOM and "2021-12-31"
            // keeps ENCOM. Substring throws if dataPedido has fewer than four characters.
            if (dataPedido.Substring(0, 4).CompareTo("2022") >= 0)
            {
                strTipo = "WENCOM";
            }

            // Any EDI order number that is not blank after trimming forces origem to "EDI",
            // whatever the caller passed. An all-spaces value keeps the caller's origem.
            if (numEncCliente_EDI.Trim().Length > 0) origem = "EDI";

            // The command is shared with the caller and with earlier calls. Without this clear,
            // adding a parameter name that is already present would throw and stale values could
            // leak in.
            cmdSave.Parameters.Clear();
            cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = strTipo;
            cmdSave.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = numEnc;
            cmdSave.Parameters.Add("@CodCliente", SqlDbType.VarChar, 10).Value = codCliente;
            // A declared Size caps how many characters SqlClient sends for an input parameter. For
            // example, a 60-character description is sent as its first 50, and utilizador and
            // vendedor are limited to 2.
            cmdSave.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = descricaoCliente;
            cmdSave.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = deferencia;
            cmdSave.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = morada;
            cmdSave.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = local;
            cmdSave.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = codPostal;
            cmdSave.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 15).Value = contribuinte;
            cmdSave.Parameters.Add("@DataPedido", SqlDbType.VarChar, 10).Value = dataPedido;
            cmdSave.Parameters.Add("@DataPrevista", SqlDbType.VarChar, 10).Value = dataPrevista;
            cmdSave.Parameters.Add("@Situacao", SqlDbType.VarChar, 1).Value = situacao;
            cmdSave.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
            cmdSave.Parameters.Add("@Observa", SqlDbType.Text).Value = observa;
            cmdSave.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            cmdSave.Parameters.Add("@CodigoFornecedor_EDI", SqlDbType.VarChar, 20).Value = codigoFornecedor_EDI;
            cmdSave.Parameters.Add("@NumEncCliente_EDI", SqlDbType.VarChar, 35).Value = numEncCliente_EDI;
            // Both ECN columns are always written as empty strings, on insert and on update alike.
            cmdSave.Parameters.Add("@NumEncCliente_ECN", SqlDbType.VarChar, 14).Value = "";
            cmdSave.Parameters.Add("@Maquina", SqlDbType.VarChar, 12).Value = maquina;
            cmdSave.Parameters.Add("@HoraPedido", SqlDbType.VarChar, 8).Value = horapedido;
            cmdSave.Parameters.Add("@Concurso", SqlDbType.VarChar, 15).Value = concurso;
            cmdSave.Parameters.Add("@Serie", SqlDbType.VarChar, 1).Value = serie;
            cmdSave.Parameters.Add("@NumEncoECN", SqlDbType.VarChar, 10).Value = "";
            cmdSave.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmdSave.Parameters.Add("@Origem", SqlDbType.VarChar, 10).Value = origem;
            cmdSave.Parameters.Add("@Vista", SqlDbType.VarChar, 1).Value = vista;
            cmdSave.Parameters.Add("@EliminadosFAC", SqlDbType.VarChar, 1).Value = eliminadosfac;
            cmdSave.Parameters.Add("@EAN_Facturar_EDI", SqlDbType.VarChar, 20).Value = EAN_Facturar_EDI;
            cmdSave.Parameters.Add("@OrigemNumero", SqlDbType.VarChar, 20).Value = origemNumero;
            cmdSave.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = origemData;
            cmdSave.Parameters.Add("@RefInterna", SqlDbType.VarChar, 10).Value = refInterna;

            // The existence check reuses the parameter set just built, and only @NumEnc is
            // referenced. A count of 0 selects the insert path and anything higher selects the
            // update path.
            cmdSave.CommandText = "Select count(NumRegisto) as Contagem from CliMovEnc With (NoLock) Where NumEnc=@NumEnc";
            int intExisteEnc = MainMod.drint(cmdSave.ExecuteScalar());

            StringBuilder query = new StringBuilder();
            // "N" marks an insert and "A" marks an update. The value both controls whether
            // fazUpdate is checked and is passed to the log call as the entry type.
            string logEncAbertaAuxTipo = "N";
            if (intExisteEnc == 0)
            {
                query.AppendLine("Insert Into CliMovEnc (");
                query.AppendLine("Tipo, NumEnc, CodCliente, Descricao, Deferencia, Morada, Local, CodPostal, Contribuinte, DataPedido, DataPrevista, Situacao, Armazem ");
                query.AppendLine(", Observa, Utilizador, DataSys, ConfPassa, CodigoFornecedor_EDI, NumEncCliente_EDI, NumEncCliente_ECN, Maquina, HoraPedido, Concurso ");
                query.AppendLine(", Serie, NumEncoECN, Vendedor, Vista, EliminadosFAC, EAN_Facturar_EDI, Origem, OrigemNumero, OrigemData, RefInterna");
                query.AppendLine(") VALUES (");
                query.AppendLine("@Tipo, @NumEnc, @CodCliente, @Descricao, @Deferencia, @Morada, @Local, @CodPostal, @Contribuinte, @DataPedido, @DataPrevista, @Situacao, @Armazem ");
                // On insert, the server fills DataSys with getDate() and ConfPassa starts as NULL.
                // No caller value reaches either column.
                query.AppendLine(", @Observa, @Utilizador, getDate(), NULL, @CodigoFornecedor_EDI, @NumEncCliente_EDI, @NumEncCliente_ECN, @Maquina, @HoraPedido, @Concurso ");
                query.AppendLine(", @Serie, @NumEncoECN, @Vendedor, @Vista, @EliminadosFAC, @EAN_Facturar_EDI, @Origem, @OrigemNumero, @OrigemData, @RefInterna");
                query.AppendLine(")");
            }
            else
            {
                logEncAbertaAuxTipo = "A";
                // The update touches every row with this NumEnc and leaves NumEnc itself
                // unchanged, because it is the key in the Where clause.
                query.AppendLine("Update climovenc Set ");
                query.AppendLine("Tipo = @Tipo");
                query.AppendLine(",CodCliente = @CodCliente");
                query.AppendLine(",Descricao=@Descricao");
                query.AppendLine(",Deferencia = @Deferencia");
                query.AppendLine(",Morada=@Morada");
                query.AppendLine(",Local=@Local");
                query.AppendLine(",CodPostal=@CodPostal");
                query.AppendLine(",Contribuinte=@Contribuinte");
                query.AppendLine(",DataPedido=@DataPedido");
                query.AppendLine(",DataPrevista=@DataPrevista");
                query.AppendLine(",Situacao=@Situacao");
                query.AppendLine(",Armazem=@Armazem");
                query.AppendLine(",Observa=@Observa");
                query.AppendLine(",Utilizador=@Utilizador");
                // An update also refreshes DataSys to the server time and resets ConfPassa to
                // NULL, the same as a fresh insert.
                query.AppendLine(",DataSys=getDate()");
                query.AppendLine(",ConfPassa=NULL");
                query.AppendLine(",CodigoFornecedor_EDI=@CodigoFornecedor_EDI");
                query.AppendLine(",NumEncCliente_EDI=@NumEncCliente_EDI");
                query.AppendLine(",NumEncCliente_ECN=@NumEncCliente_ECN");
                query.AppendLine(",Maquina=@Maquina");
                query.AppendLine(",HoraPedido=@HoraPedido");
                query.AppendLine(",Concurso=@Concurso");
                query.AppendLine(",Serie=@Serie");
                query.AppendLine(",NumEncoECN=@NumEncoECN");
                query.AppendLine(",Vendedor=@Vendedor");
                query.AppendLine(",Vista=@Vista");
                query.AppendLine(",EliminadosFAC=@EliminadosFAC");
                query.AppendLine(",EAN_Facturar_EDI=@EAN_Facturar_EDI");
                query.AppendLine(",Origem=@Origem");
                query.AppendLine(",OrigemNumero=@OrigemNumero");
                query.AppendLine(",OrigemData=@OrigemData");
                query.AppendLine(",RefInterna=@RefInterna");
                query.AppendLine("Where NumEnc=@NumEnc ");
            }

            bool blnAvancaSave = true;
            // Only an existing order with fazUpdate false is skipped, and then nothing is written
            // or logged. Inserts always proceed whatever fazUpdate is.
            if (logEncAbertaAuxTipo.Equals("A") && !fazUpdate)
            {
                blnAvancaSave = false;
            }

            if (blnAvancaSave)
            {
                cmdSave.CommandText = query.ToString();
                // Runs the chosen insert or update with the parameters added above, which are all
                // bound to this one command.
                cmdSave.ExecuteNonQuery();

                string auxLogMsg = string.Format("Enc. Nº. {0}", numEnc);
                if (logEncAberta)
                {
                    // The message records whether the order stays open. For numEnc "123",
                    // logEncAberta true gives "Enc. Nº. 123 (Em Aberto)".
                    auxLogMsg = string.Format("{0} (Em Aberto)", auxLogMsg);
                }
                else
                {
                    // With logEncAberta false, the same order gives "Enc. Nº. 123 (Encerrou
                    // Enc.)".
                    auxLogMsg = string.Format("{0} (Encerrou Enc.)", auxLogMsg);
                }
                // Logs on the same connection and command with code "EC", the N or A type, the
                // customer code, the message, the caption and a zero amount.
                LancLogGeral(connRead, cmdSave, "EC", logEncAbertaAuxTipo, "", "", "", "", codCliente, auxLogMsg, logCaption, 0m, "");
            }
        }
	}
}
