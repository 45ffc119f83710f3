/*
 * Reports a document's state change to the tax authority web service and records the reply, and
 * also annuls "other" documents before reporting them as annulled. WebS_MudaEstadoDoc reads its
 * settings from ParamGeral, the movement type from TabTipoMov and the document from MovCliente or
 * MovProcessos. It then calls ChangeDoc_2022 and writes the returned code and text into
 * MovCliente, Log_MovCliente and WebsAT_Log. The annulment path copies rows into the log tables,
 * overwrites them, sets state "A" and regenerates the hash inside one transaction, then calls the
 * method again to report the new state. cmdSave and cmdRead are shared by every step and each step
 * resets their parameters, so the order of calls matters. The remaining helpers check user
 * permissions on cash and bank documents, create and drop tables, build tax keys, classify
 * document types as debit or credit, and list or map document type codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;
using EncDec;
using HtmlAgilityPack;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        // =========================================================================
        // Comunica ao portal da AT a mudança de estado do documento
        // =========================================================================
        private int WebS_MudaEstadoDoc(string licServer, string licUid, string licPwd, SqlCommand cmdSave, SqlCommand cmdRead, string tipo, string numero, string ano, string novoEstado, string novoEstadoDataSys, ref string ret_msg, ref int ret_retorno_cod, bool eliminaDocConferencia)
        {
            // Returns 0 when the document was accepted, not sent or skipped, and -1 when the
            // service rejected it, gave no reply, the annulment failed or any other error
            // occurred; ret_msg then says why.
            int ret = 0;

            // These defaults are only used after ParamGeral has been read; if it has no row, the
            // method returns 0 before any of them is used.
            int NaoEnviarTempoReal = 0;
            string utiCodFatura = "";
            string utiPwUser = "";
            int toutFatura = 0;
            string estabelecimentoEmpresa = "";
            string go_ClienteNIF_Empresa = "";
            string pais_ClienteNIF_Empresa = "";

            try
            {
                // IsNull supplies the fallbacks: the real-time flag defaults to 0 (sending stays
                // on) and the timeout defaults to 5.
                StringBuilder sbParamGeral = new StringBuilder();

                sbParamGeral.AppendLine("Select IsNull(DesactivaEnvioTempoReal,0) as DesactivaEnvioTempoReal, ");
                sbParamGeral.AppendLine("IsNull(Saft_WebPassword,'') as Saft_WebPassword, IsNull(Saft_WebSubUtilizador,'') as Saft_WebSubUtilizador, ");
                sbParamGeral.AppendLine("IsNull(Saft_WebTimeout,5) as Saft_WebTimeout, IsNull(ParamGeral.EstabelecimentoEmpresa,'') as EstabelecimentoEmpresa, ContribuinteEmpresa, PaisEmpresa ");
                sbParamGeral.AppendLine("from ParamGeral");
                cmdRead.CommandText = sbParamGeral.ToString();
                SqlDataReader dr_ParamGeral = cmdRead.ExecuteReader();
                // Only the first ParamGeral row is read.
                if (dr_ParamGeral.Read())
                {
                    NaoEnviarTempoReal = MainMod.drint(dr_ParamGeral["DesactivaEnvioTempoReal"]);
                    utiCodFatura = dr_ParamGeral["Saft_WebSubUtilizador"].ToString();
                    utiPwUser = dr_ParamGeral["Saft_WebPassword"].ToString();
                    EncDec.clsEncripta p_DecriptObj = new EncDec.clsEncriptaClass();

                    // The stored password is decrypted only when it is non-blank, so a blank
                    // password stays blank.
                    if (utiPwUser.Trim().Length > 0)
                    {
                        utiPwUser = p_DecriptObj.Desencripta(EncDec.TipoEnc.Ambos, "ENCRYPTION_KEY_PLACEHOLDER", utiPwUser, 475869);
                    }

                    // The timeout is taken as text and converted by MainMod.drint before it is
                    // passed to SetRequestTimeOut.
                    toutFatura = MainMod.drint(dr_ParamGeral["Saft_WebTimeout"].ToString());
                    estabelecimentoEmpresa = dr_ParamGeral["EstabelecimentoEmpresa"].ToString();
                    go_ClienteNIF_Empresa = dr_ParamGeral["ContribuinteEmpresa"].ToString();
                    pais_ClienteNIF_Empresa = dr_ParamGeral["PaisEmpresa"].ToString();
                }
                else
                {
                    // Each reader is closed before cmdRead runs another query, because the
                    // connection serves one open reader at a time unless multiple active result
                    // sets are enabled.
                    dr_ParamGeral.Close();
                    dr_ParamGeral.Dispose();
                    return ret;
                }
                dr_ParamGeral.Close();
                dr_ParamGeral.Dispose();

                // Only the value 1 turns sending off; any other value carries on.
                if (NaoEnviarTempoReal == 1)
                {
                    return ret;
                }

                bool UsoDiferido_IVA_Madeira = false;
                // The flag is true only when the company tax number equals one of the two listed
                // values. It is passed both to WebS_GetCertificadosComunicacoes and to
                // ChangeDoc_2022.
                if (go_ClienteNIF_Empresa.Equals("512042020") || go_ClienteNIF_Empresa.Equals("512042021"))
                {
                    UsoDiferido_IVA_Madeira = true;
                }

                string UtiCodFatura_Header = "";
                string UtiPwUser_Header = "";

                // Fills the header user and password by ref; they stay empty strings if the call
                // does not set them.
                WebS_GetCertificadosComunicacoes(UsoDiferido_IVA_Madeira, licServer, licUid, licPwd, ref UtiCodFatura_Header, ref UtiPwUser_Header);

                //===========================================================================
                // Tabela de Tipos de Movimento
                string go_Modulo = "";
                int go_IVACaixa = 0;
                int go_AutoFacturacao = 0;
                string go_AfectaCli = "";
                string go_AfectaStk = "";

                string go_AfectaBan = "";
                string go_AfectaCaixa = "";
                int go_GuiaTransp = 0;

                // The parameters are cleared first because cmdRead still holds parameters from
                // earlier use. @Tipo is declared with length 3 here and with length 10 in the
                // document queries further down.
                cmdRead.Parameters.Clear();
                cmdRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmdRead.CommandText = "Select Modulo, IvaCaixa, AutoFacturacao, AfectaCli, AfectaBan, AfectaCaixa, AfectaStk, GuiaTransp  from TabTipoMov With (NoLock) Where Codigo=@Tipo";
                SqlDataReader dr_TabTipoMov = cmdRead.ExecuteReader();
                // When the type code has no TabTipoMov row, go_Modulo stays empty, the document is
                // read from MovProcessos, and the MovCliente status updates are skipped.
                if (dr_TabTipoMov.Read())
                {
                    go_Modulo = dr_TabTipoMov["Modulo"].ToString();
                    go_IVACaixa = MainMod.drint(dr_TabTipoMov["IvaCaixa"]);
                    go_AutoFacturacao = MainMod.drint(dr_TabTipoMov["AutoFacturacao"]);
                    go_AfectaCli = dr_TabTipoMov["AfectaCli"].ToString();
                    go_AfectaStk = dr_TabTipoMov["AfectaStk"].ToString();
                    go_AfectaBan = dr_TabTipoMov["AfectaBan"].ToString();
                    go_AfectaCaixa = dr_TabTipoMov["AfectaCaixa"].ToString();
                    go_GuiaTransp = MainMod.drint(dr_TabTipoMov["GuiaTransp"]);
                }
                dr_TabTipoMov.Close();
                dr_TabTipoMov.Dispose();
                //===========================================================================
                StringBuilder sbDoc = new StringBuilder();
                // The non-short-circuit | gives the same result as || here. "FC" and "CL"
                // documents live in MovCliente and can carry per-customer web service credentials.
                if (go_Modulo.Equals("FC") | go_Modulo.Equals("CL"))
                {
                    sbDoc.AppendLine("Select MovCliente.NumDocAT, MovCliente.ATCUD, MovCliente.Data, MovCliente.TipoMovClassifica, MovCliente.Contribuinte, MovCliente.Pais, MovCliente.Estado, MovCliente.Estado_DataSys, MovCliente.DataSys, MovCliente.Hash");
                    sbDoc.AppendLine(",Clientes.WebSSubUtilizador, Clientes.WebSPassword, TabTipoMov.AutoFacturacaoCliente, MovCliente.Codigo as Cliente, MovCliente.VersaoApp ");
                    sbDoc.AppendLine("From MovCliente With (NoLock) ");
                    sbDoc.AppendLine("Inner Join Clientes With (NoLock) on Clientes.Codigo = MovCliente.Codigo");
                    sbDoc.AppendLine("Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = MovCliente.Tipo");
                    sbDoc.AppendLine("Where Tipo = @Tipo and Numero = @Numero and Ano = @Ano ");
                }
                else
                {
                    sbDoc.AppendLine("Select NumDocAT, ATCUD, Data, TipoMovClassifica, Contribuinte, Pais, Estado, Estado_DataSys, DataSys, Hash");
                    // MovProcessos has no credential or self-billing columns, so empty literals
                    // keep the same column names and the reading code below works for both
                    // queries.
                    sbDoc.AppendLine(",'' as WebSSubUtilizador, '' as WebSPassword, '' as AutoFacturacaoCliente, Entidade as Cliente, VersaoApp ");
                    sbDoc.AppendLine("From MovProcessos With (NoLock) ");
                    sbDoc.AppendLine("Where Tipo = @Tipo and Numero = @Numero and Ano = @Ano ");
                }

                cmdRead.CommandText = sbDoc.ToString();
                cmdRead.Parameters.Clear();
                cmdRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
                cmdRead.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
                cmdRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;

                string nt2_NumDocAT = "", nt2_ATCUD = "", nt2_DataEmissao = "", nt2_TipoDoc = "", nt2_NifAdquirente = "", nt2_NifAdquirente_Pais = "", nt2_Estado = "",
                   nt2_EstadoDataSys = "", nt2_DataSys = "", nt2_Hash = "", nt2_VersaoApp = "";
                string SAFT_UtiCodFatura = "", SAFT_UtiPwUser = "";

                bool go_AutoFacturacao_Eh = false;

                SqlDataReader dr_MovReader = cmdRead.ExecuteReader();
                // If no document row is found, every nt2_ field stays empty and the type check
                // below decides whether anything is sent.
                if (dr_MovReader.Read())
                {
                    nt2_ATCUD = dr_MovReader["ATCUD"].ToString();
                    nt2_NumDocAT = dr_MovReader["NumDocAT"].ToString();
                    nt2_TipoDoc = dr_MovReader["TipoMovClassifica"].ToString();
                    nt2_NifAdquirente = dr_MovReader["Contribuinte"].ToString();
                    nt2_NifAdquirente_Pais = dr_MovReader["Pais"].ToString();
                    nt2_Estado = dr_MovReader["Estado"].ToString();
                    // The "s" format gives "yyyy-MM-ddTHH:mm:ss"; replacing T with a space gives
                    // "yyyy-MM-dd HH:mm:ss", which is the form sent for the state timestamp and
                    // the system date.
                    nt2_EstadoDataSys = MainMod.drDateTime(dr_MovReader["Estado_DataSys"]).ToString("s").Replace("T", " ");
                    nt2_DataSys = MainMod.drDateTime(dr_MovReader["DataSys"]).ToString("s").Replace("T", " ");
                    nt2_Hash = GetBocadosHash(dr_MovReader["Hash"].ToString());
                    nt2_DataEmissao = dr_MovReader["Data"].ToString();
                    nt2_VersaoApp = dr_MovReader["VersaoApp"].ToString();

                    //======================================================================
                    // É uma fatura com autofacturação
                    if (go_AutoFacturacao == 1)
                    {
                        // The self-billing branch applies only when the customer named on the
                        // movement type is the document's own customer.
                        if (dr_MovReader["AutoFacturacaoCliente"].ToString().Equals(dr_MovReader["Cliente"].ToString()))
                        {
                            // The customer's own credentials are loaded only when both the user
                            // and the password are set; the password is decrypted with CSSL using
                            // MainMod.assembly.
                            if (dr_MovReader["WebSSubUtilizador"].ToString().Trim().Length > 0 && dr_MovReader["WebSPassword"].ToString().Trim().Length > 0)
                            {
                                SAFT_UtiCodFatura = dr_MovReader["WebSSubUtilizador"].ToString();

                                CSSL objCSSL = new CSSL();
                                SAFT_UtiPwUser = dr_MovReader["WebSPassword"].ToString();
                                if (SAFT_UtiPwUser.Trim().Length > 0)
                                {
                                    SAFT_UtiPwUser = objCSSL.Decrypt(SAFT_UtiPwUser, MainMod.assembly);
                                }
                            }

                            // While go_AutoFacturacao_Eh is false, the self-billed document is not
                            // sent and 0 is returned.
                            if (go_AutoFacturacao_Eh == false)
                            {
                                dr_MovReader.Close();
                                dr_MovReader.Dispose();
                                return ret;
                            }
                        }
                    }
                }
                dr_MovReader.Close();
                dr_MovReader.Dispose();

                bool jaFoiEnviado = false;
                // Builds one string from both type lists plus "RC;", e.g. "FT:FT - Fatura;...DC:DC
                // - Documento de Conferência;RC;".
                string go_WebsAT_TiposDocOUT = $"{ListaTipoMov_SI()}{ListaTipoMov_WD()}RC;";
                // A substring test: "FT" matches because "FT:FT - Fatura;" contains it. A type
                // that is not listed ends the method with 0 and nothing is sent.
                if (go_WebsAT_TiposDocOUT.Contains(nt2_TipoDoc) == false) return 0;

                // A blank ATCUD is sent as "0".
                if (nt2_ATCUD.Trim().Length==0)
                {
                    nt2_ATCUD = "0";
                }

                // A non-blank novoEstado overrides the state and timestamp read from the document;
                // the recursive annulment call passes "A" here.
                if (novoEstado.Trim().Length > 0)
                {
                    nt2_Estado = novoEstado;
                    nt2_EstadoDataSys = novoEstadoDataSys;
                }

                //===========================================================================
                ElsifWsClientLib.CAT_Sr ws_E01 = new ElsifWsClientLib.CAT_Sr();

                // The timeout comes from ParamGeral.Saft_WebTimeout.
                ws_E01.SetRequestTimeOut(toutFatura);
                string dataString = GetServerData(cmdRead.Connection, true);

                // Both commands get the same parameter set. cmdSave feeds the status updates, and
                // cmdRead feeds the data adapter in the annulment path. @Code 0 and @Description
                // "" stay in place when the service returns nothing.
                cmdSave.Parameters.Clear();
                cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
                cmdSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
                cmdSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                cmdSave.Parameters.Add("@DataEnvio", SqlDbType.VarChar, 20).Value = dataString;
                cmdSave.Parameters.Add("@Code", SqlDbType.SmallInt).Value = 0;
                cmdSave.Parameters.Add("@Description", SqlDbType.Text).Value = "";

                cmdRead.Parameters.Clear();
                cmdRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
                cmdRead.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
                cmdRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                cmdRead.Parameters.Add("@DataEnvio", SqlDbType.VarChar, 20).Value = dataString;
                cmdRead.Parameters.Add("@Code", SqlDbType.SmallInt).Value = 0;
                cmdRead.Parameters.Add("@Description", SqlDbType.Text).Value = "";

                // When false, the current state is reported to the service. When true, the
                // document is first annulled locally and then reported by a recursive call.
                if (eliminaDocConferencia == false)
                {
                    ElsifWsClientLib.CAtReturn_Sr ret_WS_AT_Call = null;
                    // In the first call the company tax number is the issuer, with the ParamGeral
                    // credentials, and the document's customer is the acquirer. The second call
                    // swaps these roles and uses the customer's own credentials.
                    if (jaFoiEnviado == false)
                    {
                        ret_WS_AT_Call = ws_E01.ChangeDoc_2022(UsoDiferido_IVA_Madeira, UtiPwUser_Header, UtiCodFatura_Header, "365", go_ClienteNIF_Empresa, utiCodFatura, utiPwUser, mvstrApp_LastSaftVersao, estabelecimentoEmpresa, nt2_NumDocAT, nt2_ATCUD, nt2_DataEmissao, nt2_TipoDoc, go_AutoFacturacao, nt2_NifAdquirente, nt2_NifAdquirente_Pais, nt2_Estado, nt2_EstadoDataSys, nt2_Hash, go_IVACaixa);
                    }
                    else
                    {
                        ret_WS_AT_Call = ws_E01.ChangeDoc_2022(UsoDiferido_IVA_Madeira, UtiPwUser_Header, UtiCodFatura_Header, "365", nt2_NifAdquirente, SAFT_UtiCodFatura, SAFT_UtiPwUser, mvstrApp_LastSaftVersao, estabelecimentoEmpresa, nt2_NumDocAT, nt2_ATCUD, nt2_DataEmissao, nt2_TipoDoc, go_AutoFacturacao, go_ClienteNIF_Empresa, pais_ClienteNIF_Empresa, nt2_Estado, nt2_EstadoDataSys, nt2_Hash, go_IVACaixa);
                    }
                    // A null reply means no answer was received; that case is handled in the else
                    // branch below.
                    if (ret_WS_AT_Call != null)
                    {
                        cmdSave.Parameters["@Code"].Value = ret_WS_AT_Call.Code;
                        // Apostrophes in the service text are replaced with "´" before it is
                        // stored.
                        cmdSave.Parameters["@Description"].Value = ret_WS_AT_Call.Description.Replace("'", "´");
                        // Any non-zero code counts as a rejection. Saft_Envio is set to 0 and the
                        // code and text are kept in both MovCliente and Log_MovCliente.
                        if (ret_WS_AT_Call.Code != 0)
                        {
                            ret = -1;
                            // Status columns are written only for documents kept in MovCliente;
                            // MovProcessos documents get only the WebsAT_Log row.
                            if (go_Modulo.Equals("CL") || go_Modulo.Equals("FC"))
                            {
                                cmdSave.CommandText = "Update MovCliente Set Saft_Envio=0,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=@Code, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                cmdSave.CommandText = "Update Log_MovCliente Set Saft_Envio=0,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=@Code, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                            }
                            ret_msg = $"O documento não foi enviado\r\nRetorno:{ret_WS_AT_Call.Code} - {ret_WS_AT_Call.Description}";
                        }
                        else
                        {
                            // Code 0 marks the document as sent (Saft_Envio=1) in both the main
                            // and the log table.
                            if (go_Modulo.Equals("CL") || go_Modulo.Equals("FC"))
                            {
                                cmdSave.CommandText = "Update MovCliente Set Saft_Envio=1,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=0, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                cmdSave.CommandText = "Update Log_MovCliente Set Saft_Envio=1,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=0, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                            }
                        }
                        // Written after the updates because WebS_AT_InsertLog clears cmdSave's
                        // parameters and replaces them with its own.
                        WebS_AT_InsertLog(cmdSave, tipo, numero, ano, ret_WS_AT_Call.EnvelopeSent, ret_WS_AT_Call.EnvelopeReceived);
                    }
                    else
                    {
                        // With no reply, the stored code and text are the defaults 0 and "", with
                        // Saft_Envio=0.
                        ret = -1;
                        if (go_Modulo.Equals("CL") || go_Modulo.Equals("FC"))
                        {
                            cmdSave.CommandText = "Update MovCliente Set Saft_Envio=0,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=@Code, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                            cmdSave.ExecuteNonQuery();
                            cmdSave.CommandText = "Update Log_MovCliente Set Saft_Envio=0,Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=@Code, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                            cmdSave.ExecuteNonQuery();
                        }
                        ret_msg = "Registo de documentos no portal da AT\r\nMudança de estado";
                    }
                }
                else //======================================================================================================================================================================
                {
                    // The method owns the transaction only when the caller passed cmdSave without
                    // one. Only in that case does it begin, commit or roll back the transaction
                    // itself.
                    bool pTransInitialized = cmdSave.Transaction == null;
                    SqlTransaction pTrans = null;
                    try
                    {
                        //===========================================================================
                        // INICIO DA TRANSACÇÃO
                        if (pTransInitialized)
                        {
                            pTrans = cmdSave.Connection.BeginTransaction();
                            cmdSave.Transaction = pTrans;
                        }
                        //===========================================================================
                        if (ListaTipoMov_WD().Contains(nt2_TipoDoc))
                        {
                            // Annulment goes ahead only when the movement type affects none of
                            // customer, stock, bank or cash ("NA" in all four).
                            if (go_AfectaCli.Equals("NA") && go_AfectaStk.Equals("NA") && go_AfectaBan.Equals("NA") && go_AfectaCaixa.Equals("NA"))
                            {
                                DataTable dt;
                                SqlDataAdapter da;
                                //--------------------------------------
                                dt = new DataTable("MovCliente");
                                // The adapter runs cmdRead, so it uses the @Tipo, @Numero and @Ano
                                // parameters set above. Only rows still in state 'N' are copied.
                                da = new SqlDataAdapter(cmdRead);
                                cmdRead.CommandText = "Select * from MovCliente With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano and Estado='N'";
                                da.Fill(dt);

                                // NumRegisto is removed so it is not copied into the log table.
                                dt.Columns.Remove("NumRegisto");
                                // The bulk copy is enlisted in cmdSave's transaction, so the log
                                // copies roll back together with the updates.
                                SqlBulkCopy bc = new SqlBulkCopy(cmdSave.Connection, SqlBulkCopyOptions.Default, cmdSave.Transaction);
                                // Columns are mapped by name, so the column order in the log table
                                // does not have to match the source.
                                foreach (object col in dt.Columns)
                                {
                                    bc.ColumnMappings.Add(col.ToString(), col.ToString());
                                }
                                bc.DestinationTableName = "Log_MovCliente";
                                // The returned list is inserted into the SET clause below as text,
                                // so it must be a valid comma-separated assignment fragment.
                                string campos_a_zerar1 = GetListaCamposZerar_Eliminacao(cmdRead.Connection, "MovCliente", "TaxIva1;TaxIva2;TaxIva3;TaxIva4;TaxIva5,TaxIva6;HashControl;");
                                foreach (object row in dt.Rows)
                                {
                                    DataRow drow = (DataRow)row;
                                    DataRow[] lrw = new DataRow[1];
                                    lrw[0] = drow;
                                    // Each row is written to the log table before the document's
                                    // MovCliente rows are overwritten with "Doc. Anulado", the
                                    // cleared fields and Afecta='NA'.
                                    bc.WriteToServer(lrw);
                                    cmdSave.CommandText = $"Update MovCliente set ObservaExt='Doc. Anulado', Observa='Doc. Anulado', {campos_a_zerar1}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                                    cmdSave.ExecuteNonQuery();
                                }
                                //--------------------------------------
                                dt = new DataTable("MovProduto");
                                cmdRead.CommandText = "Select * from MovProduto With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano and Estado='N'";
                                // The same adapter is reused; changing cmdRead's CommandText
                                // changes what it selects.
                                da.Fill(dt);

                                dt.Columns.Remove("NumRegisto");
                                // The mappings are cleared because MovProduto's columns differ
                                // from MovCliente's.
                                bc.ColumnMappings.Clear();
                                foreach (object col in dt.Columns)
                                {
                                    bc.ColumnMappings.Add(col.ToString(), col.ToString());
                                }
                                bc.DestinationTableName = "Log_MovProduto";
                                // The same pattern as for MovCliente: each product row is logged,
                                // then the lines are cleared and all Afecta flags are set to 'NA'.
                                string campos_a_zerar2 = GetListaCamposZerar_Eliminacao(cmdRead.Connection, "MovProduto", "IvaTaxa;");
                                foreach (object row in dt.Rows)
                                {
                                    DataRow drow = (DataRow)row;
                                    DataRow[] lrw = new DataRow[1];
                                    lrw[0] = drow;
                                    bc.WriteToServer(lrw);
                                    cmdSave.CommandText = $"Update MovProduto set {campos_a_zerar2}, AfectaStk='NA', AfectaCli='NA', AfectaFor='NA', Caixa='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                                    cmdSave.ExecuteNonQuery();
                                }
                                //---------------
                                cmdSave.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = "A";
                                // The caller's timestamp text is converted to a date by
                                // MainMod.drDateTime before it is stored.
                                cmdSave.Parameters.Add("@Estado_DataSys", SqlDbType.DateTime).Value = MainMod.drDateTime(novoEstadoDataSys);
                                cmdSave.CommandText = "Update MovCliente Set Estado=@Estado, Estado_DataSys=@Estado_DataSys Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                //---------------
                                cmdSave.CommandText = "Update Log_MovCliente Set Estado=@Estado, Estado_DataSys=@Estado_DataSys Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                //---------------
                                cmdSave.CommandText = "Update MovProduto Set Estado=@Estado, Estado_DataSys=@Estado_DataSys Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                //---------------
                                cmdSave.CommandText = "Update Log_MovProduto Set Estado=@Estado, Estado_DataSys=@Estado_DataSys Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                                cmdSave.ExecuteNonQuery();
                                //---------------
                                GeraHashElsif(cmdSave.Connection, cmdSave.Transaction, MainMod.assembly, go_Modulo, tipo, numero, ano, true, go_GuiaTransp, nt2_VersaoApp, false);
                                GeraHashElsif(cmdSave.Connection, cmdSave.Transaction, MainMod.assembly, go_Modulo, tipo, numero, ano, true, go_GuiaTransp, nt2_VersaoApp, true);
                                //===========================================================================
                                // FIM DA TRANSACÇÃO
                                if (pTransInitialized)
                                {
                                    // Commits only when this method began the transaction;
                                    // otherwise the caller decides.
                                    pTrans.Commit();
                                    pTrans.Dispose();
                                }
                                // Setting pTrans to null stops the finally block from rolling back
                                // a transaction that is already committed.
                                pTrans = null;
                                string ret_msg2 = "";
                                int ret_retorno_cod2 = 0;
                                // Once the annulment is done (and committed here when this method owns the transaction), the new state "A" is reported
                                // by calling this method again with elimination off. That call's
                                // result and message are discarded.
                                WebS_MudaEstadoDoc(licServer, licUid, licPwd, cmdSave, cmdRead, tipo, numero, ano, "A", novoEstadoDataSys, ref ret_msg2, ref ret_retorno_cod2, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the annulment returns -1 with the exception message; the
                        // finally block then undoes the transaction if this method owns it.
                        string msgErro = ex.Message;
                        ret = -1;
                        ret_msg = msgErro;
                    }
                    finally
                    {
                        // pTrans is non-null here only when an exception happened before the
                        // commit, so only unfinished work is rolled back.
                        if (pTransInitialized)
                        {
                            if (pTrans != null)
                            {
                                pTrans.Rollback();
                                pTrans.Dispose();
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the settings and document reads, the service call and the
                // status updates, and turns them into -1 with the exception message.
                ret = -1;
                ret_msg = ex.Message;
            }
            finally
            {
            }
            return ret;
        }

        /// <summary>
        /// Returns false with a message when the user is not allowed to delete a reflected cash or
        /// bank movement. For example, with modulo_CA_BA "CA", PermiteEliminarMovCaixaReflectidos 0
        /// and a document whose module is "FC", it returns false. If the user has no UtilConfGeral
        /// row, the result is true.
        /// </summary>
        bool Pode_Eliminar_Documento_Refletido(SqlConnection connRead2, string modulo_CA_BA, string utilizador, string tipo, string numero, string ano, int numregisto, ref string ret_msg)
        {
            bool ret = true;

            SqlCommand cmdConf = new SqlCommand();
            try
            {
                cmdConf.Connection = connRead2;
                // Apostrophes in the type code are doubled because the value is built into the SQL
                // text.
                string modulo_doc = MainMod.GetFieldValue(connRead2, $"Select Modulo from TabTipoMov Where Codigo='{tipo?.Replace("'", "''")}'").ToString();

                cmdConf.CommandText = "Select PermiteEliminarMovBancoReflectidos,PermiteEliminarMovCaixaReflectidos from UtilConfGeral with (NoLock) where Utilizador=@Utilizador";
                cmdConf.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader drConf = cmdConf.ExecuteReader();
                if (drConf.Read())
                {
                    // Only a document whose own module differs from the cash or bank module counts
                    // as a reflection; a genuine "CA" document passes.
                    if (modulo_CA_BA.Equals("CA") && MainMod.drint(drConf["PermiteEliminarMovCaixaReflectidos"]) == 0)
                    {
                        if (!modulo_doc.Equals("CA"))
                        {
                            ret_msg = $"O documento {tipo} nº {numero} do ano de {ano} não pode ser eliminar porque é uma reflexão de outro documento!";
                            ret = false;
                        }
                    }
                    if (modulo_CA_BA.Equals("BA") && MainMod.drint(drConf["PermiteEliminarMovBancoReflectidos"]) == 0)
                    {
                        if (!modulo_doc.Equals("BA"))
                        {
                            ret_msg = $"O documento {tipo} nº {numero} do ano de {ano} não pode ser eliminar porque é uma reflexão de outro documento!";
                            ret = false;
                        }
                    }
                }
                drConf.Close();
            }
            catch (Exception ex)
            {
                // Errors are rethrown to the caller; the finally block still disposes the command.
                throw ex;
            }
            finally
            {
                cmdConf.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Returns the cash box or bank code the user may move or delete, or "" with ret_msg set
        /// when access is denied.
        /// </summary>
        string AcessoCaixaBanco(SqlConnection connRead2, string utilizador, string caixa, string banco, string conta, string caixa_banco_conta, ref string ret_msg)
        {
            string ret = "";
            // When cash, bank and account are all blank there is nothing to check, and "" is
            // returned without a message.
            if (caixa.Trim().Length + banco.Trim().Length + conta.Trim().Length == 0)
            {
                return ret;
            }

            // Upper-casing lets "caixa" or "Banco" select the same branch as "CAIXA" or "BANCO".
            caixa_banco_conta = caixa_banco_conta.ToUpper();
            SqlCommand cmdConf = new SqlCommand();
            try
            {
                cmdConf.Connection = connRead2;
                cmdConf.CommandText = "Select Caixa,altCaixa,Bancos from UtilConfGeral  with (nolock) where utilizador=@Utilizador";
                cmdConf.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader drConf = cmdConf.ExecuteReader();
                if (drConf.Read())
                {
                    if (caixa_banco_conta.Equals("CAIXA"))
                    {
                        ret = caixa;
                        // A cash box other than the user's own (gstrUtilizCaixa) is allowed only
                        // when AltCaixa is 1.
                        if (!caixa.Equals(gstrUtilizCaixa))
                        {
                            if(!(MainMod.drint(drConf["AltCaixa"])==1))
                            {
                                ret = "";
                                ret_msg = $"Não pode Movimentar/Eliminar o Caixa ({caixa}) !";
                            }
                        }
                    }
                    if (caixa_banco_conta.Equals("BANCO"))
                    {
                        ret = banco;
                        string contas = drConf["Bancos"].ToString();
                        // The Bancos column is searched for "|" followed by bank and account, e.g.
                        // bank "01" and account "123" look for "|01123". A match denies access.
                        if (contas.Contains($"|{banco}{conta}"))
                        {
                            ret = "";
                            ret_msg = $"Não pode Movimentar/Eliminar a Conta ({conta})";
                        }
                    }
                }
                drConf.Close();
                drConf.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                cmdConf.Dispose();
            }
            return ret;
        }
        //=========================================================================================
        // Criar uma tabela
        //=========================================================================================
        bool CriaTabelaSQL(SqlCommand cmdCria, string Table)
        {
            // Any error, such as a table that already exists, is swallowed and reported only as
            // false.
            bool ret = false;
            try
            {
                // The new table starts with a single identity column NumRegisto. The name is
                // inserted as text, so it must already be a valid identifier.
                cmdCria.CommandText = $" create table {Table} ( NumRegisto numeric (18,0) identity (1,1) not null )";
                cmdCria.ExecuteNonQuery();
                ret = true;
            }
            catch
            {
            }
            return ret;
        }

        //=========================================================================================
        // Apagar uma tabela
        //=========================================================================================
        bool DropTabelaSQL(SqlCommand cmdCria, string Table)
        {
            bool ret = false;
            try
            {
                // As with creation, a failed drop, for example of a missing table, returns false
                // without an exception.
                cmdCria.CommandText = $" drop table {Table}";
                cmdCria.ExecuteNonQuery();
                ret = true;
            }
            catch
            {
            }
            return ret;
        }

        //=========================================================================================

        string GetChaveTabIva(string TaxType, string TaxCountry, string TaxCode, string TaxExemptionReason, string Afecta, double Taxa, string TaxPointDate, string OrderRefNumDocAt)
        {
            // The fields are joined in this order with no separator. The rate is formatted by
            // MainMod.FDNum1 with 2 as its second argument.
            return $"{TaxType}{TaxCountry}{TaxCode}{TaxExemptionReason}{Afecta}{MainMod.FDNum1(Taxa, 2)}{TaxPointDate}{OrderRefNumDocAt}";
        }
        //=========================================================================================
        // Correspondência de Tipos de Documento (Manual SAFT 2010 - Página 50)
        // Valor D -> Movimcoluna<>0
        // Valor C -> Movimcoluna=0
        //=========================================================================================
        string SAFT_GetDebCredFromTipoDoc(string TipoMovClassifica)
        {
            //=============================================================
            // C-débito / D-crédito
            bool NaoTemValor = false;
            // The listed types set NaoTemValor to true and give "C". NC, TD, DA, CC and any type
            // not listed give "D".
            if (TipoMovClassifica.Equals("FT")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("FS")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("FR")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("ND")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("NC")) NaoTemValor = false;
            else if (TipoMovClassifica.Equals("VD")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("TV")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("TD")) NaoTemValor = false;
            else if (TipoMovClassifica.Equals("AA")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("DA")) NaoTemValor = false;
            else if (TipoMovClassifica.Equals("CM")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("CC")) NaoTemValor = false;
            else if (TipoMovClassifica.Equals("FC")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("FO")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("NE")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("OU")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("OR")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("PF")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("DC")) NaoTemValor = true;
            else if (TipoMovClassifica.Equals("RC") || TipoMovClassifica.Equals("RG")) NaoTemValor = true;
            //=============================================================

            if (NaoTemValor) return "C"; else return "D";
        }
        //=========================================================================================
        // log de issao do documento
        //=========================================================================================
        void WebS_AT_InsertLog(SqlCommand cmdSave, string tipo, string numero, string ano, string envelopeSent, string envelopeReceived)
        {
            // Null envelopes become empty text so every parameter has a value when the insert
            // runs.
            if (envelopeSent == null)
            {
                envelopeSent = "";
            }
            if (envelopeReceived == null)
            {
                envelopeReceived = "";
            }

            // The parameter set is cleared, so the caller's cmdSave parameters are lost after this
            // call.
            cmdSave.Parameters.Clear();

            StringBuilder sbLog = new StringBuilder();

            sbLog.AppendLine("Insert Into WebsAT_Log (");
            sbLog.AppendLine("DataSys, Tipo, Numero, Ano, Enviado, Recebido");
            sbLog.AppendLine(") values (");
            sbLog.AppendLine("getDate(), @Tipo, @Numero, @Ano, @EnvelopeSent, @EnvelopeReceived");
            sbLog.AppendLine(")");
            cmdSave.CommandText = sbLog.ToString();

            cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
            cmdSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
            cmdSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
            cmdSave.Parameters.Add("@EnvelopeSent", SqlDbType.Text).Value = envelopeSent;
            cmdSave.Parameters.Add("@EnvelopeReceived", SqlDbType.Text).Value = envelopeReceived;
            // The log row is stamped with the server's getDate() rather than a client time.
            cmdSave.ExecuteNonQuery();
        }
        //=========================================================================================
        // tipos de documentos e respectivos tipos de movimento
        //=========================================================================================
        public string ListaTipoMov_SI()
        {
            //==========================================================
            // Tipos de Doc - Faturas
            //.............................. FT ...............
            StringBuilder sbTipos = new StringBuilder();
            // Each entry has the form "CODE:CODE - Description;". Callers test membership with
            // Contains on the combined string.
            sbTipos.Append("FT:FT - Fatura;");
            //.............................. FS ...............
            sbTipos.Append("FS:FS - Fatura Simplificada;");
            //.............................. FR ...............
            sbTipos.Append("FR:FR - Fatura-Recibo;");
            //.............................. ND ...............
            sbTipos.Append("ND:ND - Nota de Débito;");
            //.............................. NC ...............
            sbTipos.Append("NC:NC - Nota de Crédito;");
            //.............................. AA ...............
            sbTipos.Append("AA:AA - Alienação de Ativos;");
            //.............................. DA ...............
            sbTipos.Append("DA:DA - Devolução de Ativos;");
            //.............................. VD ...............
            sbTipos.Append("VD:VD - Venda a Dinheiro e Fatura/Recibo;");
            //.............................. TV ...............
            sbTipos.Append("TV:TV - Talão de Venda;");
            //.............................. TD ...............
            sbTipos.Append("TD:TD - Talão de Devolução;");
            //==========================================================
            return sbTipos.ToString();
        }

        public string ListaTipoMov_WD()
        {
            //==========================================================
            // Tipos de Doc - Outros
            //.............................. CM ...............
            StringBuilder sbTipos = new StringBuilder();
            // Document types in this list are the only ones the annulment path in
            // WebS_MudaEstadoDoc will annul.
            sbTipos.Append("CM:CM - Consultas de Mesa;");
            //.............................. FC ...............
            sbTipos.Append("FC:FC - Fatura de Consignação;");
            //.............................. CC ...............
            sbTipos.Append("CC:CC - Crédito de Consignação;");
            //.............................. FO ...............
            sbTipos.Append("FO:FO - Folha de Obra;");
            //.............................. NE ...............
            sbTipos.Append("NE:NE - Nota de Encomenda;");
            //.............................. OU ...............
            sbTipos.Append("OU:OU - Outros Documentos de Conferência;");
            //.............................. OR ...............
            sbTipos.Append("OR:OR - Orçamentos;");
            //.............................. PF ...............
            sbTipos.Append("PF:PF - Pró-forma;");
            //.............................. DC ...............
            sbTipos.Append("DC:DC - Documento de Conferência;");
            //==========================================================
            return sbTipos.ToString();
        }

        /// <summary>
        /// Maps an internal movement type code to a document class and description by prefix. For
        /// example, "wcalorc01" becomes "WCALORC01" and returns "OR" and "Orçamento". A code that
        /// matches no prefix returns two empty strings.
        /// </summary>
        public void TabTipoMovClassifica_Outros(string TipoMov, ref string RET_TipoMovClassifica, ref string RET_Descricao)
        {
            RET_TipoMovClassifica = "";
            RET_Descricao = "";

            // Upper-casing makes the prefix tests case-insensitive; a null code throws here.
            TipoMov = TipoMov.ToUpper();

            //NE - NOTA ENCOMENDA
            if (TipoMov.StartsWith("WENCOM"))
            {
                // None of the prefixes is a prefix of another, so at most one test matches even
                // though every test runs.
                RET_TipoMovClassifica = "NE"; RET_Descricao = "Nota de Encomenda";
            }
            if (TipoMov.StartsWith("WENCOSPL"))
            {
                RET_TipoMovClassifica = "NE"; RET_Descricao = "Nota de Encomenda";
            }
            if (TipoMov.StartsWith("ENCOMAW"))
            {
                RET_TipoMovClassifica = "NE"; RET_Descricao = "Nota de Encomenda";
            }
            if (TipoMov.StartsWith("ENCOMOV"))
            {
                RET_TipoMovClassifica = "NE"; RET_Descricao = "Nota de Encomenda";
            }
            if (TipoMov.StartsWith("ENCOMBK"))
            {
                RET_TipoMovClassifica = "NE"; RET_Descricao = "Nota de Encomenda";
            }

            //OR - ORÇAMENTO
            if (TipoMov.StartsWith("WCALORC"))
            {
                RET_TipoMovClassifica = "OR"; RET_Descricao = "Orçamento";
            }
            if (TipoMov.StartsWith("WCALPRP"))
            {
                RET_TipoMovClassifica = "OR"; RET_Descricao = "Orçamento";
            }
            // WCALAUT and WCALEOM share the WCAL start with the quote codes but map to "OU" rather
            // than "OR".
            if (TipoMov.StartsWith("WCALAUT"))
            {
                RET_TipoMovClassifica = "OU"; RET_Descricao = "Outros";
            }
            if (TipoMov.StartsWith("WCALEOM"))
            {
                RET_TipoMovClassifica = "OU"; RET_Descricao = "Outros";
            }
            if (TipoMov.StartsWith("WORCOBR"))
            {
                RET_TipoMovClassifica = "OR"; RET_Descricao = "Orçamento";
            }

            //FO - FOLHA OBRA
            if (TipoMov.StartsWith("WFOBRA"))
            {
                RET_TipoMovClassifica = "FO"; RET_Descricao = "Folha de Obra";
            }

            // WRECELAV is classed as "OU", while WCONPRO below is classed as a quote ("OR").
            if (TipoMov.StartsWith("WRECELAV"))
            {
                RET_TipoMovClassifica = "OU"; RET_Descricao = "Outros";
            }

            if (TipoMov.StartsWith("WCONPRO"))
            {
                RET_TipoMovClassifica = "OR"; RET_Descricao = "Orçamento";
            }
        }
        //=========================================================================================
        //=========================================================================================
    }
}
