/*
 * Reads the document type's flags and the document header through cmdSave, adds each VAT rate to
 * the service client while reading, calls RegisterDoc_2022, then writes the result to MovCliente
 * and the log. Each reader on cmdSave is closed before the next command runs, because an open
 * reader blocks other commands on that connection. The send time is the one step that goes through
 * cmdRead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        // =========================================================================
        // Comunica ao portal da AT um documento de faturação (tempo real)
        // =========================================================================
        /// <summary>
        /// Sends one invoicing document to the tax authority's invoice service, the way
        /// WebS_MudaEstadoDoc sends its state change: the document header (MovCliente for the FC
        /// and CL modules, MovProcessos otherwise) is read through cmdSave, so inside the caller's
        /// transaction, its VAT summary is added rate by rate, and the answer is stored on the
        /// document (Saft_Envio, Saft_DataEnvio, Saft_RetornoAT_Cod/Desc) and in WebsAT_Log.
        /// Returns "" when the service accepted it and "exp_" plus the service's message when it
        /// did not.
        /// </summary>
        private string WebS_EnviaDocFaturacao(string licServer, string licUid, string licPwd, SqlCommand cmdRead, SqlCommand cmdSave, SqlCommand cmdAux,
            string at_contribempresa, string at_webutil, string at_webpwd, int at_timeout, string utilizador, string tipoModulo,
            string tipo, string numero, string ano, string at_nomeempresa, string at_moradaempresa, string at_localidadeempresa,
            string at_codpostempresa, string at_paisempresa, string at_estabelecimempresa)
        {
            // Stays "" unless the service answers with a code other than 0.
            string ret = "";

            bool UsoDiferido_IVA_Madeira = false;
            // The flag is set only for these two company tax numbers. It goes both to the
            // certificate lookup and to RegisterDoc_2022.
            if (at_contribempresa.Equals("512042020") || at_contribempresa.Equals("512042021"))
            {
                UsoDiferido_IVA_Madeira = true;
            }
            string UtiCodFatura_Header = "";
            string UtiPwUser_Header = "";
            // Fills the two header credentials by ref. Whatever the call leaves unset is sent as
            // "".
            WebS_GetCertificadosComunicacoes(UsoDiferido_IVA_Madeira, licServer, licUid, licPwd, ref UtiCodFatura_Header, ref UtiPwUser_Header);

            // Both flags stay 0 when TabTipoMov has no row for the type.
            int go_IVACaixa = 0;
            int go_AutoFacturacao = 0;
            cmdSave.Parameters.Clear();
            cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmdSave.CommandText = "Select IvaCaixa, AutoFacturacao from TabTipoMov With (NoLock) Where Codigo=@Tipo";
            SqlDataReader drTipo = cmdSave.ExecuteReader();
            if (drTipo.Read())
            {
                go_IVACaixa = MainMod.drint(drTipo["IvaCaixa"]);
                go_AutoFacturacao = MainMod.drint(drTipo["AutoFacturacao"]);
            }
            // Closing here frees the connection for the header query that cmdSave runs next.
            drTipo.Close();
            drTipo.Dispose();

            // MovCliente keeps six VAT rates in its header, MovProcessos four.
            bool blnMovCliente = tipoModulo.Equals("FC") || tipoModulo.Equals("CL");
            // Sets how many Valor/Desconto/ValIva/TaxIva groups the query selects and the loop
            // below reads; both must use the same count.
            int nTaxas = blnMovCliente ? 6 : 4;
            StringBuilder sb = new StringBuilder();
            sb.Append("Select NumDocAT, ATCUD, Data, TipoMovClassifica, Contribuinte, Pais, Estado, Estado_DataSys, Hash, TotalDoc");
            for (int i = 1; i <= nTaxas; i++)
            {
                // For i = 1 this appends ", Valor1, Desconto1, ValIva1, TaxIva1". MovCliente ends
                // at TaxIva6, MovProcessos at TaxIva4.
                sb.AppendFormat(", Valor{0}, Desconto{0}, ValIva{0}, TaxIva{0}", i);
            }
            sb.AppendLine();
            sb.AppendLine(blnMovCliente ? "From MovCliente With (NoLock)" : "From MovProcessos With (NoLock)");
            sb.AppendLine("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");
            cmdSave.Parameters.Clear();
            cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
            cmdSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
            cmdSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
            cmdSave.CommandText = sb.ToString();

            // Created before the header is read so each VAT rate can be appended to it as the row
            // is read.
            ElsifWsClientLib.CAT_Sr ws_E01 = new ElsifWsClientLib.CAT_Sr();
            ws_E01.SetRequestTimeOut(at_timeout);

            string nt2_NumDocAT = "", nt2_ATCUD = "", nt2_DataEmissao = "", nt2_TipoDoc = "", nt2_NifAdquirente = "", nt2_NifAdquirente_Pais = "",
                nt2_Estado = "", nt2_EstadoDataSys = "", nt2_Hash = "";
            decimal curTotalDoc = 0;
            decimal curTotalSemIva = 0;
            decimal curTotalIva = 0;
            bool blnExisteDoc = false;
            SqlDataReader drDoc = cmdSave.ExecuteReader();
            if (drDoc.Read())
            {
                blnExisteDoc = true;
                nt2_NumDocAT = drDoc["NumDocAT"].ToString();
                nt2_ATCUD = drDoc["ATCUD"].ToString();
                nt2_DataEmissao = drDoc["Data"].ToString();
                nt2_TipoDoc = drDoc["TipoMovClassifica"].ToString();
                nt2_NifAdquirente = drDoc["Contribuinte"].ToString();
                nt2_NifAdquirente_Pais = drDoc["Pais"].ToString();
                nt2_Estado = drDoc["Estado"].ToString();
                // The sortable "s" format with "T" replaced by a space gives "yyyy-MM-dd
                // HH:mm:ss".
                nt2_EstadoDataSys = MainMod.drDateTime(drDoc["Estado_DataSys"]).ToString("s").Replace("T", " ");
                nt2_Hash = GetBocadosHash(drDoc["Hash"].ToString());
                curTotalDoc = MainMod.drdecimal(drDoc["TotalDoc"]);
                for (int i = 1; i <= nTaxas; i++)
                {
                    // Incidence is the value less its discount. Example: Valor1 100, Desconto1 10,
                    // ValIva1 20.70 gives incidence 90, sent with rate TaxIva1 and added to the
                    // totals (90 and 20.70). A rate whose incidence and VAT are both 0 is skipped.
                    decimal curIncidencia = MainMod.drdecimal(drDoc["Valor" + i]) - MainMod.drdecimal(drDoc["Desconto" + i]);
                    decimal curValIva = MainMod.drdecimal(drDoc["ValIva" + i]);
                    if (curIncidencia != 0 || curValIva != 0)
                    {
                        ws_E01.DocFatura_AppendIva(Convert.ToDouble(MainMod.drdecimal(drDoc["TaxIva" + i])), Convert.ToDouble(curIncidencia), Convert.ToDouble(curValIva));
                        curTotalSemIva = curTotalSemIva + curIncidencia;
                        curTotalIva = curTotalIva + curValIva;
                    }
                }
            }
            drDoc.Close();
            drDoc.Dispose();

            // A missing document returns before the service is contacted, so nothing is written or
            // logged.
            if (!blnExisteDoc)
            {
                return string.Format("exp_Documento {0} {1}/{2} inexistente", tipo, ano, numero);
            }

            // A blank ATCUD is sent as "0", as in WebS_MudaEstadoDoc.
            if (nt2_ATCUD.Trim().Length == 0)
            {
                nt2_ATCUD = "0";
            }

            // The two summed totals come from the VAT loop, but TotalDoc is sent as stored, not
            // recomputed. Decimals are converted to double for the client.
            ElsifWsClientLib.CAtReturn_Sr ret_WS_AT_Call = ws_E01.RegisterDoc_2022(UsoDiferido_IVA_Madeira, UtiPwUser_Header, UtiCodFatura_Header, "365",
                at_contribempresa, at_webutil, at_webpwd, mvstrApp_LastSaftVersao, at_estabelecimempresa, nt2_NumDocAT, nt2_ATCUD, nt2_DataEmissao,
                nt2_TipoDoc, go_AutoFacturacao, nt2_NifAdquirente, nt2_NifAdquirente_Pais, nt2_Estado, nt2_EstadoDataSys, nt2_Hash, go_IVACaixa,
                Convert.ToDouble(curTotalSemIva), Convert.ToDouble(curTotalIva), Convert.ToDouble(curTotalDoc));

            // The send time is taken from the server through the read connection, which is outside
            // the caller's transaction.
            string dataString = GetServerData(cmdRead.Connection, true);

            // intCodigo starts at -1, so a null reply counts as a refusal with an empty
            // description and returns "exp_".
            int intEnvio = 0;
            int intCodigo = -1;
            string strDescricao = "";
            if (ret_WS_AT_Call != null)
            {
                intCodigo = ret_WS_AT_Call.Code;
                // Apostrophes in the service's text are replaced before being stored.
                strDescricao = (ret_WS_AT_Call.Description ?? "").Replace("'", "´");
            }
            if (intCodigo == 0)
            {
                intEnvio = 1;
            }
            else
            {
                ret = string.Format("exp_{0}", strDescricao);
            }

            // Only MovCliente documents get the result written back; for other modules only the
            // log below records the call.
            if (blnMovCliente)
            {
                cmdSave.Parameters.Clear();
                cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = tipo;
                cmdSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = numero;
                cmdSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                cmdSave.Parameters.Add("@Envio", SqlDbType.Int).Value = intEnvio;
                // The time read at the server is stored as text.
                cmdSave.Parameters.Add("@DataEnvio", SqlDbType.VarChar, 20).Value = dataString;
                cmdSave.Parameters.Add("@Code", SqlDbType.SmallInt).Value = intCodigo;
                cmdSave.Parameters.Add("@Description", SqlDbType.Text).Value = strDescricao;
                cmdSave.CommandText = "Update MovCliente Set Saft_Envio=@Envio, Saft_DataEnvio=@DataEnvio, Saft_RetornoAT_Cod=@Code, Saft_RetornoAT_Desc=@Description Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                cmdSave.ExecuteNonQuery();
            }

            // The log needs the sent and received envelopes, which exist only when a reply object
            // came back.
            if (ret_WS_AT_Call != null)
            {
                WebS_AT_InsertLog(cmdSave, tipo, numero, ano, ret_WS_AT_Call.EnvelopeSent, ret_WS_AT_Call.EnvelopeReceived);
            }
            return ret;
        }
    }
}
