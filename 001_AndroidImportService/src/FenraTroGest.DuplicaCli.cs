/*
 * Holds ADO.NET helpers of the FenraTroGest partial class that work on a SqlConnection passed in
 * by the caller. They copy a client record under a new code inside a transaction, check whether a
 * database object exists, validate IVA exemption codes and document numbering, compute an IVA
 * amount and a DescontoPP percentage, and build a check-digit payment reference. Each method
 * creates its own SqlCommand on the given connection. Calls to ExecuteReader, ExecuteNonQuery or
 * BeginTransaction need that connection already open. Results come back as a Val_Msg_RET (blnRet,
 * strRet, Msg), a number or a string. Several methods catch database errors and return a default
 * value instead.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Creates a new client as a copy of the client whose Codigo is CliOrigem, then overwrites
        /// the copy with the given identity and address data and fixed defaults. On success blnRet
        /// is true and strRet holds the new client code. If the source client is not found, or the
        /// UPDATE or the log write fails, blnRet stays false and strRet stays empty. conn carries
        /// the transaction, and connRead is passed only to LancLogGeral.
        /// </summary>
        public FenraTroGest.Val_Msg_RET FS_DuplicaCli(System.Data.SqlClient.SqlConnection conn,System.Data.SqlClient.SqlConnection connRead, string CliOrigem, string Contribuinte, string Deferencia, string Descricao, string Morada, string Localidade, string CodPostal, string Pais, int SujeitoPassivo)
        {
            // The result starts as failure and is switched to success only after the commit.
            FenraTroGest.Val_Msg_RET resgr = new Val_Msg_RET();
            resgr.blnRet = false;
            resgr.strRet = "";
            string strSQL = "";
            string strCodigo = "";
            SqlTransaction strans = null;
            DataTable dt;
            DataRow dr;
            // This first command is used only for the lookup of the source row. A new command is
            // built later so that it can carry the transaction.
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter da;
            cmd.Connection = conn;

            int intNrReg;
            DateTime Dt1;
            //
            strSQL = "Select * from Clientes Where Codigo=@cliorigem ";
            cmd.CommandText = strSQL;
            // The parameter is VarChar(10), matching the length the code is padded to further
            // down.
            cmd.Parameters.Add("@cliorigem", SqlDbType.VarChar, 10).Value = CliOrigem;
            dt = new DataTable();
            da = new SqlDataAdapter(cmd);
            da.Fill(dt);

            // When no client has the code CliOrigem, every step below is skipped and the failure
            // result is returned.
            if (dt.Rows.Count > 0)
            {
                dr = dt.Rows[0];

                //-------------------- Gerar Codigo Cliente --------------------
                object objVal;
                // The ParamGeral flag FS_CriaCliContrib selects where the new code comes from. A
                // value of 1 uses the trimmed Contribuinte, and any other value asks
                // GetProximoCodigo for the next Codigo in Clientes.
                objVal = ResultaCampo("ParamGeral", "FS_CriaCliContrib", "", "", "", conn);
                if (MainMod.drint(objVal) == 1)
                {
                    strCodigo = Contribuinte.Trim();
                }
                else
                {
                    strCodigo = GetProximoCodigo(conn, "Clientes", "Codigo", "");
                }
                // With gintZerarCliente set to 1, the code is passed through Zerar to width 10
                // with "0", so the same client gets the same code format as elsewhere.
                if (gintZerarCliente == 1)
                {
                    strCodigo = MainMod.Zerar(strCodigo, 10, "0");
                }
                //--------------------------------------------------------------

                strans = conn.BeginTransaction();
                
                cmd = new SqlCommand();
                cmd.Connection = conn;
                // DuplicateRecord and the UPDATE both run on this command, so both belong to the
                // one transaction.
                cmd.Transaction = strans;
                // Given the source row's NumRegisto, DuplicateRecord returns the NumRegisto of the
                // new record. The UPDATE below uses it in its WHERE clause and changes only that
                // new row.
                intNrReg = DuplicateRecord(cmd, MainMod.drlong(dr["NumRegisto"]), "Clientes", "");
                // One timestamp feeds both DataCriacao (as yyyy-MM-dd text) and DataSys (as a
                // DateTime), so the two always match.
                Dt1 = System.DateTime.Now;
                //------------------------------
                cmd.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = intNrReg;
                cmd.Parameters.Add("@Codigo", DbType.String).Value = strCodigo;
                cmd.Parameters.Add("@Descricao", DbType.String).Value = Descricao;
                cmd.Parameters.Add("@DescricaoOutra", DbType.String).Value = "";
                cmd.Parameters.Add("@Morada", DbType.String).Value = Morada;
                cmd.Parameters.Add("@Local", DbType.String).Value = Localidade;
                cmd.Parameters.Add("@CodPost", DbType.String).Value = CodPostal;
                cmd.Parameters.Add("@Pais", DbType.String).Value = Pais;
                cmd.Parameters.Add("@Policia", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@Rua", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@Distrito", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@SujeitoPassivo", DbType.Int32).Value = SujeitoPassivo;
                cmd.Parameters.Add("@TipoCli", DbType.String).Value = "C";
                cmd.Parameters.Add("@Diversos", DbType.String).Value = 0;
                cmd.Parameters.Add("@LimiteCredito", DbType.Double).Value = 0;
                cmd.Parameters.Add("@Template", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@TemplateDescricao", DbType.String).Value = "";
                cmd.Parameters.Add("@DataCriacao", DbType.String).Value = Dt1.ToString("yyyy-MM-dd");
                // The shipping address fields repeat the main Morada, Localidade, CodPostal and
                // Pais, so a new client starts with one address used for both.
                cmd.Parameters.Add("@Expedicao_Morada", DbType.String).Value = Morada;
                cmd.Parameters.Add("@Expedicao_Local", DbType.String).Value = Localidade;
                cmd.Parameters.Add("@Expedicao_CodPost", DbType.String).Value = CodPostal;
                cmd.Parameters.Add("@Expedicao_Rua", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@Expedicao_Policia", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@Expedicao_Distrito", DbType.String).Value = "Desconhecido";
                cmd.Parameters.Add("@Expedicao_Pais", DbType.String).Value = Pais;
                cmd.Parameters.Add("@Contacto", DbType.String).Value = "";
                cmd.Parameters.Add("@Email", DbType.String).Value = "";
                cmd.Parameters.Add("@Site", DbType.String).Value = "";
                cmd.Parameters.Add("@CriadoPeloUtilizador", DbType.String).Value = "";
                // FotoCompleta is set to SQL NULL with an Image-typed parameter; it is the only
                // column written as NULL.
                cmd.Parameters.Add("@FotoCompleta", SqlDbType.Image).Value = System.DBNull.Value;
                cmd.Parameters.Add("@CodigoDevedorHomeFactoring", DbType.String).Value = "";
                cmd.Parameters.Add("@ProcessoHomeFactoring", DbType.String).Value = "";
                cmd.Parameters.Add("@Correspondencia", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@JaImprimiuTalao", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@Login", DbType.String).Value = "";
                cmd.Parameters.Add("@Password", DbType.String).Value = "";
                cmd.Parameters.Add("@Senha", DbType.String).Value = "";
                cmd.Parameters.Add("@ContraSenha", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabil", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilB", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilC", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilD", DbType.String).Value = "";
                cmd.Parameters.Add("@PedidosEspeciais", DbType.String).Value = "";
                cmd.Parameters.Add("@ClienteAgencia", DbType.String).Value = "N";
                cmd.Parameters.Add("@ClienteSujeitoCaucao", DbType.String).Value = "N";
                cmd.Parameters.Add("@ID_ElsifComNet", DbType.String).Value = "";
                cmd.Parameters.Add("@RecebePorEMail", DbType.Int32).Value = "";
                cmd.Parameters.Add("@ExportaFicheiroTXT", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@Lav_NumCartao", DbType.String).Value = "";
                cmd.Parameters.Add("@EnviarEstadoEncomendaEncoECN", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@NumeroReparadorIndependente", DbType.String).Value = "";
                cmd.Parameters.Add("@Latitude", DbType.String).Value = "";
                cmd.Parameters.Add("@Longitude", DbType.String).Value = "";
                cmd.Parameters.Add("@Altitude", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilSNC", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilBSNC", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilCSNC", DbType.String).Value = "";
                cmd.Parameters.Add("@ContaContabilDSNC", DbType.String).Value = "";
                cmd.Parameters.Add("@AssiPub_NumCartao", DbType.String).Value = "";
                cmd.Parameters.Add("@AssiPub_PrimeiroNome", DbType.String).Value = "";
                cmd.Parameters.Add("@AssiPub_UltimoNome", DbType.String).Value = "";
                cmd.Parameters.Add("@AssiPub_DataRegisto", DbType.String).Value = "";
                cmd.Parameters.Add("@AutoFacturacao", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@DataNascimento", DbType.String).Value = "";
                cmd.Parameters.Add("@UltimaDataVencimentoHomeFactoring", DbType.String).Value = "";
                cmd.Parameters.Add("@NumSercla", DbType.String).Value = "";
                cmd.Parameters.Add("@RecebePorEMailPDF", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@NumExploracao", DbType.String).Value = "";
                cmd.Parameters.Add("@AcessoEdicaoOnLine", DbType.Int32).Value = 0;
                cmd.Parameters.Add("@GR_NumAlvaraProdutor", DbType.String).Value = "";
                cmd.Parameters.Add("@GR_NumAlvaraEmpreiteiro", DbType.String).Value = "";
                cmd.Parameters.Add("@GR_NumAlvaraTransportador", DbType.String).Value = "";
                cmd.Parameters.Add("@GR_NumAlvaraOperadorGestaoRed", DbType.String).Value = "";
                cmd.Parameters.Add("@Telemovel", DbType.String).Value = "";
                cmd.Parameters.Add("@Telefone", DbType.String).Value = "";
                cmd.Parameters.Add("@Fax", DbType.String).Value = "";
                cmd.Parameters.Add("@Observa", DbType.String).Value = "";
                cmd.Parameters.Add("@DataSys", DbType.DateTime).Value = Dt1;
                //-------------- Update -------------
                var strsql2 = new System.Text.StringBuilder();
                strsql2.AppendLine(" UPDATE Clientes ");
                strsql2.AppendLine(" SET ");
                strsql2.AppendLine(" Codigo = @Codigo, ");
                strsql2.AppendLine(" Descricao = @Descricao, ");
                strsql2.AppendLine(" DescricaoOutra = @DescricaoOutra,");
                strsql2.AppendLine(" Morada = @Morada,");
                strsql2.AppendLine(" Local = @Local,");
                strsql2.AppendLine(" CodPost = @CodPost,");
                strsql2.AppendLine(" Pais = @Pais,");
                strsql2.AppendLine(" Policia = @Policia,");
                strsql2.AppendLine(" Rua = @Rua,");
                strsql2.AppendLine(" Distrito = @Distrito,");
                strsql2.AppendLine(" SujeitoPassivo = @SujeitoPassivo,");
                strsql2.AppendLine(" TipoCli = @TipoCli,");
                strsql2.AppendLine(" Diversos = @Diversos,");
                strsql2.AppendLine(" LimiteCredito = @LimiteCredito,");
                strsql2.AppendLine(" Template = @Template,");
                strsql2.AppendLine(" TemplateDescricao = @TemplateDescricao,");
                strsql2.AppendLine(" DataCriacao = @DataCriacao,");
                strsql2.AppendLine(" Expedicao_Morada = @Expedicao_Morada,");
                strsql2.AppendLine(" Expedicao_Local = @Expedicao_Local,");
                strsql2.AppendLine(" Expedicao_CodPost = @Expedicao_CodPost,");
                strsql2.AppendLine(" Expedicao_Rua = @Expedicao_Rua,");
                strsql2.AppendLine(" Expedicao_Policia = @Expedicao_Policia,");
                strsql2.AppendLine(" Expedicao_Distrito = @Expedicao_Distrito,");
                strsql2.AppendLine(" Expedicao_Pais = @Expedicao_Pais,");
                strsql2.AppendLine(" Contacto = @Contacto,");
                strsql2.AppendLine(" Email = @Email,");
                strsql2.AppendLine(" Site = @Site,");
                strsql2.AppendLine(" CriadoPeloUtilizador = @CriadoPeloUtilizador,");
                strsql2.AppendLine(" FotoCompleta = @FotoCompleta,");
                strsql2.AppendLine(" CodigoDevedorHomeFactoring = @CodigoDevedorHomeFactoring,");
                strsql2.AppendLine(" ProcessoHomeFactoring = @ProcessoHomeFactoring,");
                strsql2.AppendLine(" Correspondencia = @Correspondencia,");
                strsql2.AppendLine(" JaImprimiuTalao = @JaImprimiuTalao,");
                strsql2.AppendLine(" Login = @Login,");
                strsql2.AppendLine(" Password = @Password,");
                strsql2.AppendLine(" Senha = @Senha,");
                strsql2.AppendLine(" ContraSenha = @ContraSenha,");
                strsql2.AppendLine(" ContaContabil = @ContaContabil,");
                strsql2.AppendLine(" ContaContabilB = @ContaContabilB,");
                strsql2.AppendLine(" ContaContabilC = @ContaContabilC,");
                strsql2.AppendLine(" ContaContabilD = @ContaContabilD,");
                strsql2.AppendLine(" PedidosEspeciais = @PedidosEspeciais,");
                strsql2.AppendLine(" ClienteAgencia = @ClienteAgencia,");
                strsql2.AppendLine(" ClienteSujeitoCaucao = @ClienteSujeitoCaucao,");
                strsql2.AppendLine(" ID_ElsifComNet = @ID_ElsifComNet,");
                strsql2.AppendLine(" RecebePorEMail = @RecebePorEMail,");
                strsql2.AppendLine(" ExportaFicheiroTXT = @ExportaFicheiroTXT,");
                strsql2.AppendLine(" Lav_NumCartao = @Lav_NumCartao,");
                strsql2.AppendLine(" EnviarEstadoEncomendaEncoECN = @EnviarEstadoEncomendaEncoECN,");
                strsql2.AppendLine(" NumeroReparadorIndependente = @NumeroReparadorIndependente,");
                strsql2.AppendLine(" Latitude = @Latitude,");
                strsql2.AppendLine(" Longitude = @Longitude,");
                strsql2.AppendLine(" Altitude = @Altitude,");
                strsql2.AppendLine(" ContaContabilSNC = @ContaContabilSNC,");
                strsql2.AppendLine(" ContaContabilBSNC = @ContaContabilBSNC,");
                strsql2.AppendLine(" ContaContabilCSNC = @ContaContabilCSNC,");
                strsql2.AppendLine(" ContaContabilDSNC = @ContaContabilDSNC,");
                strsql2.AppendLine(" AssiPub_NumCartao = @AssiPub_NumCartao,");
                strsql2.AppendLine(" AssiPub_PrimeiroNome = @AssiPub_PrimeiroNome,");
                strsql2.AppendLine(" AssiPub_UltimoNome = @AssiPub_UltimoNome,");
                strsql2.AppendLine(" AssiPub_DataRegisto = @AssiPub_DataRegisto,");
                strsql2.AppendLine(" AutoFacturacao = @AutoFacturacao,");
                strsql2.AppendLine(" DataNascimento = @DataNascimento,");
                strsql2.AppendLine(" UltimaDataVencimentoHomeFactoring = @UltimaDataVencimentoHomeFactoring,");
                strsql2.AppendLine(" NumSercla = @NumSercla,");
                strsql2.AppendLine(" RecebePorEMailPDF = @RecebePorEMailPDF,");
                strsql2.AppendLine(" NumExploracao = @NumExploracao,");
                strsql2.AppendLine(" AcessoEdicaoOnLine = @AcessoEdicaoOnLine,");
                strsql2.AppendLine(" GR_NumAlvaraProdutor = @GR_NumAlvaraProdutor,");
                strsql2.AppendLine(" GR_NumAlvaraEmpreiteiro = @GR_NumAlvaraEmpreiteiro,");
                strsql2.AppendLine(" GR_NumAlvaraTransportador = @GR_NumAlvaraTransportador,");
                strsql2.AppendLine(" GR_NumAlvaraOperadorGestaoRed = @GR_NumAlvaraOperadorGestaoRed,");
                strsql2.AppendLine(" Telemovel = @Telemovel,");
                strsql2.AppendLine(" Telefone = @Telefone,");
                strsql2.AppendLine(" Fax = @Fax,");
                strsql2.AppendLine(" Observa = @Observa,");
                strsql2.AppendLine(" DataSys = @DataSys");
                strsql2.AppendLine(" WHERE NumRegisto = @NumRegisto;");
                cmd.CommandText = strsql2.ToString();
                // --- Lançamento do utilizador ---
                string strLancLog;
                // The log text records the new code, the description and SujeitoPassivo.
                strLancLog = string.Format("Cliente criado pela alteração dos Tipos de FS:{0} - {1} Suj. Passivo:{2}", strCodigo, Descricao, SujeitoPassivo);
                try
                {
                    // The UPDATE, the log write and the commit share one try block. If any of them
                    // throws, the whole transaction is rolled back, which also removes the
                    // duplicated row.
                    cmd.ExecuteNonQuery();
                    // LancLogGeral gets the transactional command as well as connRead, so the log
                    // entry is written before the commit and is rolled back with the client if the
                    // commit step is not reached.
                    LancLogGeral(connRead, cmd, "TB", "N", "", "", "", "", "", strLancLog, "Ficha de Clientes", new decimal(0), "");
                    strans.Commit();
                    resgr.blnRet = true;
                    resgr.strRet = strCodigo;
                }
                catch (System.Exception)
                {
                    // The exception is swallowed. The caller only sees blnRet false and an empty
                    // strRet, with no message.
                    if (strans != null) strans.Rollback();
                }
            }
            
            // These objects are disposed on both paths. The transaction object is not used after a
            // commit or rollback.
            cmd.Dispose();
            dt.Dispose();
            da.Dispose();
            return resgr;
        }
        
        public int NetUse(System.Data.SqlClient.SqlConnection conn, string strTabela)
        {
            int intSalva = 0;
            //
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "NetUse";
            cmd.CommandType = CommandType.StoredProcedure;
            // A ReturnValue-direction parameter is how ADO.NET reads the integer from a RETURN
            // statement. It is read only after ExecuteNonQuery has finished.
            SqlParameter param = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
            param.Direction = ParameterDirection.ReturnValue;
            cmd.Parameters.Add(param);
            param = new SqlParameter("@Tabela", SqlDbType.VarChar, 30);
            param.Direction = ParameterDirection.Input;
            param.Value = strTabela;
            cmd.Parameters.Add(param);
            try
            {
                cmd.ExecuteNonQuery();
                intSalva = (int)(cmd.Parameters["@RETURN_VALUE"].Value);
            }
            catch (System.Exception)
            {
                intSalva = 0;
            }
            
            return intSalva;
        }

        /// <summary>
        /// Returns true when at least one row in sysobjects has the given name. The query does not
        /// filter on object type, so a view, procedure or other object with that name also counts.
        /// A null name is sent as an empty string, and any error gives false.
        /// </summary>
        public bool SQLCheckTable(System.Data.SqlClient.SqlConnection conn, string tablename)
        {
            bool resBool = false;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // With (nolock) reads the catalogue without waiting on locks, which can include
            // objects not yet committed by other sessions.
            cmd.CommandText = "Select name from sysobjects with (nolock) where name=@name";
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = (object)tablename ?? "";
            SqlDataReader dr = null;
            try
            {
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    resBool = true;
                }
                dr.Close();
            }
            catch (System.Exception)
            {
                resBool = false;
            }
            if (dr != null) dr.Dispose();
            return resBool;
        }
        
        /// <summary>
        /// Checks an IVA exemption code against TabMotivosIseIva for documents dated from the limit
        /// in StrLimiteData onward. blnRet false means the code (Codigo) or its official code
        /// (MotivoOficial) is M08 or M03, and Msg then explains why. An empty or blank code, an
        /// earlier date, or a code not in the table leaves blnRet true.
        /// </summary>
        public FenraTroGest.Val_Msg_RET ValidaCodigoMotivoIse(System.Data.SqlClient.SqlConnection conn, string strCodigo,string strPData)
        {
            FenraTroGest.Val_Msg_RET res = new Val_Msg_RET();
            res.blnRet = true;
            if (strCodigo.Trim().Length > 0)
            {
                // ---- Verificar Data ----
                if (string.IsNullOrEmpty(strPData) || strPData.Length <= 6)
                {
                    strPData = Get_DataSysServer(conn);
                    strPData = string.Format("{0}-01-01", strPData.Substring(0, 4));
                }
                string StrLimiteData = "2023-01-01";
                //-------------------------
                if (strPData.CompareTo(StrLimiteData) >= 0)
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "Select Codigo,MotivoOficial,Mencao from TabMotivosIseIva With (NoLock) Where Codigo=@codigo ";
                    // VarChar(3) fits codes such as M08.
                    cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = strCodigo;
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];
                        string strCodigoDr = dr["Codigo"].ToString().Trim();
                        string strMotivoOficialDr = dr["MotivoOficial"].ToString().Trim();
                        string strMencaoDr = dr["Mencao"].ToString().Trim();
                        // Both columns are tested, so a local code mapped to M08 through
                        // MotivoOficial is blocked just like M08 itself. The message wording
                        // depends on whether the code is the official one or only linked to it.
                        // M08 is tested before M03, so only the M08 message can appear when both
                        // match.
                        if (strCodigoDr.Equals("M08") || strMotivoOficialDr.Equals("M08"))
                        {
                            res.blnRet = false;
                            if (strCodigoDr.Equals(strMotivoOficialDr))
                            {
                                res.Msg = string.Format("- O Motivo de isenção {0} com a menção [{1}], não é válido a partir de 01-01-2023.\r\n- Utilize um dos motivos M30 a M43 em substituição.",
                                    strCodigo, strMencaoDr);
                            }
                            else
                            {

                                res.Msg = string.Format("- O Motivo de isenção {0} com menção [{1}], está associado ao código oficial M08 que não é válido a partir de 01-01-2023.\r\n- Utilize um dos motivos M30 a M43 em substituição.",
                                    strCodigo, strMencaoDr);
                            }
                        }
                        else if (strCodigoDr.Equals("M03") || strMotivoOficialDr.Equals("M03"))
                        {
                            res.blnRet = false;
                            if (strCodigoDr.Equals(strMotivoOficialDr))
                            {
                                res.Msg = string.Format("- O Motivo de isenção {0} com a menção [{1}], não é válido a partir de 01-01-2023.",
                                    strCodigo, strMencaoDr);
                            }
                            else
                            {
                                res.Msg = string.Format("- O Motivo de isenção {0} com menção [{1}], está associado ao código oficial M03 que não é válido a partir de 01-01-2023.",
                                    strCodigo, strMencaoDr);
                            }
                        }
                    }
                    dt.Dispose();
                    // The heading is added only when a message was set, so a valid code leaves Msg
                    // unchanged.
                    if (res.Msg.Trim().Length > 0)
                    {
                        res.Msg = string.Format("Controlo de motivos de isenção de IVA\r\n\r\n{0}", res.Msg);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Tells whether Numero directly follows the highest Numero already stored for the given
        /// Tipo and Ano. For example, a stored top value of 00000041 makes 00000042 valid and
        /// 00000043 invalid. With no stored rows the current value is all zeros, so only 1 passes.
        /// blnRet false is returned without a Msg.
        /// </summary>
        public FenraTroGest.Val_Msg_RET CheckNumeroSeq(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction trans, string CliFor, string TipoMovClassifica, string Tipo, string Numero, string Ano) 
        {
            FenraTroGest.Val_Msg_RET resOK = new Val_Msg_RET();
            string gstrMovimentoClientes = "";
            string gstrMovimentoFornecedores = "";
            string StrNumeroAtual = "";
            resOK.blnRet = true;
            // A blank TipoMovClassifica, or the literal @@@, skips the check and counts as in
            // sequence.
            if (string.IsNullOrWhiteSpace(TipoMovClassifica) || TipoMovClassifica.Trim().Equals("@@@"))
            {
                resOK.blnRet = true;
                return resOK;
            }
            //
            if (CliFor.Equals("C"))
            {
                gstrMovimentoClientes = "MovCliente";
            }
            else if (CliFor.Equals("F"))
            {
                gstrMovimentoFornecedores = "MovFornece";
            }
            else
            {
                gstrMovimentoFornecedores = "MovProcessos";
            }
            SqlCommand cmd = new SqlCommand();
            // The transaction is attached so that the command can run on a connection that has an
            // open transaction. It also sees rows inserted earlier in that transaction.
            cmd.Transaction = trans;
            cmd.Connection = conn;
            // The table name cannot be a SQL parameter, so it is built into the text. ORDER BY
            // Numero DESC sorts strings, so the top row is the highest number only while all
            // numbers have the same zero-padded width.
            cmd.CommandText = string.Format("Select top 1 Numero from {0} with (nolock) Where tipo=@tipo and Ano=@ano and Numero<>'' Order by Numero DESC ", ((CliFor.Equals("C")) ? gstrMovimentoClientes : gstrMovimentoFornecedores));
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = Tipo;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = Ano;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                StrNumeroAtual = dr["Numero"].ToString();
            }
            else
            {
                StrNumeroAtual = MainMod.Zerar("0", 8, "0");
            }
            dr.Close();
            // Both values go through drlong, and the difference must be exactly 1. A gap, a repeat
            // or a lower number all fail.
            long lngNrAtual = MainMod.drlong(StrNumeroAtual);
            long lngNrProx = MainMod.drlong(Numero);
            if ((lngNrProx - lngNrAtual) != 1) { resOK.blnRet = false; }
            return resOK;
        }
        
        /// <summary>
        /// Looks for a row in the table named by strTabelaMov with the same tipo, numero and ano.
        /// Here blnRet true means a document already exists, and Msg then holds the text to show.
        /// false means the number is free. The table name is built into the SQL text, so callers
        /// pass only a table name.
        /// </summary>
        public FenraTroGest.Val_Msg_RET VerExisteDocMov(System.Data.SqlClient.SqlConnection conn, string strTipo, string strNumero, string strAno, string strTabelaMov)
        {
            FenraTroGest.Val_Msg_RET resOK = new Val_Msg_RET();
            resOK.blnRet = false;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = string.Format("Select NumRegisto from {0} With(Nolock) Where tipo=@tipo and numero=@numero and ano=@ano ", strTabelaMov);
            // The parameter sizes (3, 8, 4) match the column widths used elsewhere, such as the
            // 8-digit zero-padded numbers.
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                resOK.blnRet = true;
                resOK.Msg = string.Format("Já existe um documento com este número!\r\n\r\nTipo: {0}\r\nNúmero: {1}\r\nAno: {2}", strTipo, strNumero, strAno);
            }
            dr.Close();
            return resOK;
        }
        
        /// <summary>
        /// Returns the IVA amount for curValorIncid at the TaxaInerente rate of the strTabIVA
        /// entry, rounded with the DecIva and ArreIva settings of the entity. For example, an
        /// incidence of 200 at a rate of 23 gives 200 × 0.23 = 46 before rounding. A missing code
        /// or a zero rate returns 0 without reading the rounding settings.
        /// </summary>
        public decimal IVA_IntraComunitario_cur(System.Data.SqlClient.SqlConnection conn, string strTabIVA, decimal curValorIncid, string strCliFor, string strTerceiro)
        {

            decimal curValor = new decimal(0);
            int intDecIva = 0;
            int intArreIva = 0;
            decimal curTaxa = new decimal(0);
            SqlDataReader dr = null;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select TaxaInerente from TabIva With (NoLock) where codigo=@tabiva";
            cmd.Parameters.Add("@tabiva", SqlDbType.VarChar, 2).Value = strTabIVA;
            dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                curTaxa = MainMod.drdecimal(dr["TaxaInerente"]);
            }
            dr.Close();
            if (curTaxa != new decimal(0))
            {
                // The rounding settings come from Clientes for C, from Fornece for F, and from
                // ParamGeral for CX. Any other value keeps DecIva and ArreIva at 0 and still
                // rounds with those.
                if (strCliFor.Equals("C") || strCliFor.Equals("F") || strCliFor.Equals("CX"))
                {
                    // The same command is reused, so the @tabiva parameter is cleared first. The
                    // CX query has no parameter, and a leftover one would be ignored anyway.
                    cmd.Parameters.Clear();
                    string strSQL = "";
                    if (strCliFor.Equals("C"))
                    {
                        strSQL = "Select DecIva,ArreIva from Clientes With (NoLock) where Codigo=@terceiro";
                        cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                    }
                    if (strCliFor.Equals("F"))
                    {
                        strSQL = "Select DecIva,ArreIva from Fornece With (NoLock) where Codigo=@terceiro";
                        cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                    }
                    if (strCliFor.Equals("CX"))
                    {
                        strSQL = "Select CaiArreIvaGeral,CaiDecIvaGeral from ParamGeral With (NoLock) ";
                    }
                    cmd.CommandText = strSQL;
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        if (strCliFor.Equals("CX"))
                        {
                            // Lowercase column names still work, because SqlDataReader falls back
                            // to a case-insensitive name match.
                            intDecIva = MainMod.drint(dr["caiDecivageral"]);
                            intArreIva = MainMod.drint(dr["caiarreivageral"]);
                        }
                        else
                        {
                            intDecIva = MainMod.drint(dr["DecIva"]);
                            intArreIva = MainMod.drint(dr["ArreIva"]);
                        }
                    }
                    dr.Close();
                }
                dr.Dispose();
                // The rate is stored as a percentage, so it is divided by 100 before multiplying.
                curValor = curValorIncid * (curTaxa / new decimal(100));
                curValor = MainMod.ArredondaVal(curValor, intDecIva, intArreIva);
            }
            return curValor;
        }

        /// <summary>
        /// Returns the DescontoPP percentage of the client or supplier, or 0 when it does not
        /// apply. It applies only to a positive incidence and only when the TabTipoMov row for
        /// strTipoMov has AfectaCli D+ for clients or AfectaFor C+ for suppliers. CliFor values
        /// other than C and F always give 0.
        /// </summary>
        public decimal DescontoPP_Percentagem_cur(System.Data.SqlClient.SqlConnection conn, string strCliFor, string strCodigoEntidade, decimal curIncidencia, string strTipoMov)
        {
            decimal curPercDescPP = new decimal(0);
            object objVal = null;
            if (curIncidencia <= new decimal(0)) { return curPercDescPP; }
            // Both branches read their values through ResultaCampo, with the table, the field, the
            // key column and the key value as arguments.
            if (strCliFor.Equals("C"))
            {
                objVal = ResultaCampo("TabTipoMov", "AfectaCli", "Codigo", strTipoMov, "", conn);
                if (!objVal.ToString().Equals("D+")) { return curPercDescPP; }
                objVal = ResultaCampo("Clientes", "DescontoPP", "Codigo", strCodigoEntidade, "", conn);
                curPercDescPP = MainMod.drdecimal(objVal);
            }
            if (strCliFor.Equals("F"))
            {
                objVal = ResultaCampo("TabTipoMov", "AfectaFor", "Codigo", strTipoMov, "", conn);
                if (!objVal.ToString().Equals("C+")) { return curPercDescPP; }
                objVal = ResultaCampo("Fornece", "DescontoPP", "Codigo", strCodigoEntidade, "", conn);
                curPercDescPP = MainMod.drdecimal(objVal);
            }
            return curPercDescPP;
        }
        
        /// <summary>
        /// Builds a payment reference from the ConfigSIBS settings and the document's year, number
        /// and total. The reference is SubEntidade, then part of the document year and number, then
        /// two check digits. Entidade is used only in the check-digit input. An empty Entidade,
        /// including when ConfigSIBS has no row, returns an empty string.
        /// </summary>
        public string CheckDigit_MB(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction trans, string AnoDoc, string NumDoc, decimal TotalDoc)
        {
            string resMB = "";
            string Entidade = "";
            string SubEntidade = "";
            int intCorta = 0;
            int intAno = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.CommandText = "Select * from ConfigSIBS With (NoLock)";
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                Entidade = dr["Entidade"].ToString();
                SubEntidade = dr["SubEntidade"].ToString();
                // CortaNumero is how many trailing characters of NumDoc are kept, and CortaAno is
                // how many trailing characters of AnoDoc are put in front of them. With
                // CortaNumero 4 and NumDoc 00001234, the document part is 1234.
                intCorta = MainMod.drint(dr["CortaNumero"]);
                intAno = MainMod.drint(dr["CortaAno"]);
            }
            dr.Close();
            dr.Dispose();
            if (string.IsNullOrWhiteSpace(Entidade)) { return resMB; }
            //
            string strParteDoc = "";
            // Substring throws when intCorta is larger than the length of NumDoc, and this line is
            // not inside the try block.
            strParteDoc = NumDoc.Substring((NumDoc.Length - intCorta), intCorta);
            if (intAno != 0)
            {
                strParteDoc = AnoDoc.Substring((AnoDoc.Length - intAno), intAno) + strParteDoc;
            }
            //
            string strParteValor = MainMod.FDNum1(TotalDoc, 2);
            strParteValor = strParteValor.Replace(",", "");
            strParteValor = strParteValor.Replace(".", "");
            strParteValor = MainMod.Zerar(strParteValor, 8, "0");
            //
            string MBSeqChk = string.Format("{0}{1}{2}{3}", Entidade, SubEntidade, strParteDoc, strParteValor);
            //
            int intCalculo = 0;
            // Each of the first 22 characters is multiplied by its fixed weight and added up. If
            // the string is shorter, or a Substring call fails, the exception stops the sum at the
            // characters already added.
            try
            {
                intCalculo += 51 * MainMod.drint(MBSeqChk.Substring(0, 1));
                intCalculo += 73 * MainMod.drint(MBSeqChk.Substring(1, 1));
                intCalculo += 17 * MainMod.drint(MBSeqChk.Substring(2, 1));
                intCalculo += 89 * MainMod.drint(MBSeqChk.Substring(3, 1));
                intCalculo += 38 * MainMod.drint(MBSeqChk.Substring(4, 1));
                intCalculo += 62 * MainMod.drint(MBSeqChk.Substring(5, 1));
                intCalculo += 45 * MainMod.drint(MBSeqChk.Substring(6, 1));
                intCalculo += 53 * MainMod.drint(MBSeqChk.Substring(7, 1));
                intCalculo += 15 * MainMod.drint(MBSeqChk.Substring(8, 1));
                intCalculo += 50 * MainMod.drint(MBSeqChk.Substring(9, 1));
                intCalculo += 5 * MainMod.drint(MBSeqChk.Substring(10, 1));
                intCalculo += 49 * MainMod.drint(MBSeqChk.Substring(11, 1));
                intCalculo += 34 * MainMod.drint(MBSeqChk.Substring(12, 1));
                intCalculo += 81 * MainMod.drint(MBSeqChk.Substring(13, 1));
                intCalculo += 76 * MainMod.drint(MBSeqChk.Substring(14, 1));
                intCalculo += 27 * MainMod.drint(MBSeqChk.Substring(15, 1));
                intCalculo += 90 * MainMod.drint(MBSeqChk.Substring(16, 1));
                intCalculo += 9 * MainMod.drint(MBSeqChk.Substring(17, 1));
                intCalculo += 30 * MainMod.drint(MBSeqChk.Substring(18, 1));
                intCalculo += 3 * MainMod.drint(MBSeqChk.Substring(19, 1));
                intCalculo += 10 * MainMod.drint(MBSeqChk.Substring(20, 1));
                intCalculo += MainMod.drint(MBSeqChk.Substring(21, 1));
            }
            catch (System.Exception) { }
            // The check is 98 minus the sum mod 97, so it always lies between 2 and 98. For
            // example, a sum of 1000 gives 1000 % 97 = 30 and a check of 68, and a remainder of 96
            // gives 2, padded to 02.
            intCalculo = intCalculo % 97;
            intCalculo = 98 - intCalculo;
            string Check = MainMod.Zerar(intCalculo.ToString().Trim(), 2, "0");

            // Entidade is left out of the returned string, which holds SubEntidade, the document
            // part and the two check digits.
            resMB = string.Format("{0}{1}{2}", SubEntidade, strParteDoc, Check);
            //
            return resMB;
        }
    }
}
