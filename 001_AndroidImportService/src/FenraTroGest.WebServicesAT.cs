/*
 * Sends a stored sales document to the AT web services in real time and records the outcome.
 * WebS_EnviaDocAT is the entry point: it reads the company settings row, classifies the document
 * type, and passes transport documents to WebS_EnviaDocTransporte and all others to
 * WebS_EnviaDocFaturacao. The transport path fetches certificate serials through
 * WebS_GetCertificadosComunicacoes, loads the document lines, calls the service, writes the result
 * back to MovCliente, then hashes and logs the exchange. UpdateMedidas, LancLogGeral and
 * GetBocadosHash are standalone helpers that work on commands or strings passed in by the caller.
 */
using System;
using System.Data.SqlClient;
namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        public void UpdateMedidas(SqlCommand cmd, string medida, decimal factor)
        {
            if (medida.Trim().Length > 0)
            {
                cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 20).Value = medida;
                // The count picks the statement: 0 means no row exists, so insert; any other count
                // updates every row with that code.
                int cnt = MainMod.drint(MainMod.GetFieldValue(cmd, "Select count(numregisto) from TabMedidas Where Codigo=@Codigo"));
                cmd.Parameters.Add("@Medida", System.Data.SqlDbType.Decimal).Value = factor;
                // Precision 19 and scale 10 keep up to ten decimal places of the factor, matching
                // the decimal declared for the value.
                cmd.Parameters["@Medida"].Precision = 19;
                cmd.Parameters["@Medida"].Scale = 10;
                var sql = "";
                if (cnt == 0)
                {
                    sql = "Insert Into TabMedidas (Codigo, Medida) values (@Codigo, @Medida)";
                }
                else
                {
                    sql = "Update TabMedidas Set Medida=@Medida Where Codigo=@Codigo";
                }
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Writes one general log entry through the MeteNoLogGeral stored procedure, reusing
        /// cmdBase. Its existing parameters are discarded and replaced by the procedure's
        /// parameters, which stay on the command afterwards. CommandType is restored only once the
        /// call has succeeded.
        /// </summary>
        public void LancLogGeral(SqlConnection connRead, SqlCommand cmdBase, string strModulo, string strAccao, string strTipo, string strNum, string strAno, string strProduto, string strTerceiro, string strObserva, string strCaption_Form, decimal curValor, string strUtilizadorConfirmacao)
        {
            // Saved so the caller's command type can be put back after the procedure runs.
            var prevCmdType = cmdBase.CommandType;
            cmdBase.Parameters.Clear();
            cmdBase.CommandType = System.Data.CommandType.StoredProcedure;
            cmdBase.CommandText = "MeteNoLogGeral";
            var pars = cmdBase.Parameters;
            pars.Add("RETURN_VALUE", System.Data.SqlDbType.Int);
            pars["RETURN_VALUE"].Direction = System.Data.ParameterDirection.ReturnValue;
            pars.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2);
            pars.Add("@Modulo", System.Data.SqlDbType.VarChar, 2);
            pars.Add("@Accao", System.Data.SqlDbType.VarChar, 1);
            pars.Add("@Observa", System.Data.SqlDbType.Text);
            pars.Add("@Descricao", System.Data.SqlDbType.VarChar, 100);
            pars.Add("@Valor", System.Data.SqlDbType.Money);
            pars.Add("@Tipo", System.Data.SqlDbType.VarChar, 3);
            pars.Add("@Numero", System.Data.SqlDbType.VarChar, 8);
            pars.Add("@Ano", System.Data.SqlDbType.VarChar, 4);
            pars.Add("@Produto", System.Data.SqlDbType.VarChar, 15);
            pars.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10);
            pars.Add("@DataSys", System.Data.SqlDbType.VarChar, 50);
            // A non-blank confirming user takes the place of the session user m_gstrUtilizador.
            if (strUtilizadorConfirmacao.Trim().Length > 0)
            {
                pars["@Utilizador"].Value = strUtilizadorConfirmacao;
            }
            else
            {
                pars["@Utilizador"].Value = m_gstrUtilizador;
            }
            pars["@Modulo"].Value = strModulo;
            pars["@Accao"].Value = strAccao;
            pars["@Observa"].Value = strObserva;
            pars["@Descricao"].Value = strCaption_Form;
            pars["@Valor"].Value = curValor;
            pars["@Tipo"].Value = strTipo.Trim();
            pars["@Numero"].Value = strNum;
            pars["@Ano"].Value = strAno;
            pars["@Produto"].Value = strProduto;
            pars["@Terceiro"].Value = strTerceiro;
            // The timestamp comes from the database server's clock, read over connRead, not from
            // the local machine.
            var serverNow = MainMod.drDateTime(MainMod.GetFieldValue(connRead, "Select getDate() as Now"));
            // The placeholders are literal text to the formatter and become '-' and ':' below.
            // This guarantees the separators no matter which culture is active, because a bare ':'
            // in a .NET format string would use the culture's time separator. The result has the
            // shape dd-MM-yyyy HH:mm:ss.
            var stemp = serverNow.ToString("dd<@>MM<@>yyyy HH<#>mm<#>ss");
            stemp = stemp.Replace("<@>", "-");
            stemp = stemp.Replace("<#>", ":");
            pars["@DataSys"].Value = stemp;
            try
            {
                cmdBase.ExecuteNonQuery();
            }
            catch (SqlException)
            {
                throw;
            }
            cmdBase.CommandType = prevCmdType;
        }
        /// <summary>
        /// Builds a four-character string from the characters at positions 0, 10, 20 and 30 of
        /// tHash. For example, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefg" gives "AKUe". The input must be
        /// at least 31 characters long, or Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public string GetBocadosHash(string tHash)
        {
            var strHashBocados = "";
            strHashBocados = string.Format("{0}{1}{2}{3}", tHash.Substring(0, 1),
            tHash.Substring(10, 1),
            tHash.Substring(20, 1),
            tHash.Substring(30, 1));
            return strHashBocados;
        }
        /// <summary>
        /// Fetches the communication certificate serials through CAt.Update_Certificado and returns
        /// them through the ref arguments. Each of the first two lookups sits in its own empty
        /// catch, so a failure leaves the matching ref value as the caller passed it.
        /// </summary>
        public void WebS_GetCertificadosComunicacoes(bool at_testes, string licServer, string licUid, string licPwd, ref string at_certsn, ref string elsif_certsn)
        {
            {
                FenraTroLic licMan;
                LicencasMan.Licenca_File lic;
                var strIdLicenca = "";
                // If the licence lookup fails, strIdLicenca stays empty and the certificate calls
                // below still run with it.
                try
                {
                    licMan = new FenraTroLic();
                    lic = licMan.LicInfo(154826, licServer, licUid, licPwd);
                    strIdLicenca = lic.Lic.HaspId;
                }
                catch
                {
                }
                var certstore = CertStore.certTrustedPeople;
                var oAt = new CAt();
                var strRes = "";
                try
                {
                    // The first lookup uses the trusted-people store, and its serial becomes
                    // at_certsn.
                    strRes = oAt.Update_Certificado(ref certstore, "ChaveCifraPublicaAT", "", "WelraNor", "EuroUpdates", licServer, licUid, licPwd, true, strIdLicenca);
                    at_certsn = strRes;
                }
                catch
                {
                }
                // The second lookup switches to the personal store, with a password decrypted
                // through MainMod.td.
                certstore = CertStore.certMy;
                try
                {
                    strRes = oAt.Update_Certificado(ref certstore, "ElsifWS_AT", MainMod.td.Decrypt(MainMod.at_cert_p), "WelraNor", "EuroUpdates", licServer, licUid, licPwd, true, strIdLicenca);
                    elsif_certsn = strRes;
                }
                catch
                {
                }
                // In test mode, a third lookup overwrites elsif_certsn. It uses whatever certstore
                // holds after the earlier by-ref calls.
                if (at_testes)
                {
                    strRes = oAt.Update_Certificado(ref certstore, "TesteWebservice", "TESTEwebservice", "WelraNor", "EuroUpdates", licServer, licUid, licPwd, true, strIdLicenca);
                    elsif_certsn = strRes;
                }
            }
        }
        /// <summary>
        /// Returns an empty string when nothing is sent. Otherwise it returns the result of the
        /// send method it chose, where a leading "exp_" marks an error message. The three commands
        /// are created and disposed here, but the connections and the transaction belong to the
        /// caller. Only cmdSave joins trans, so writes done by the send methods through it take
        /// part in the caller's transaction.
        /// </summary>
        public string WebS_EnviaDocAT(SqlConnection connRead, SqlConnection connRead2, SqlConnection connSave, SqlTransaction trans, string licServer, string licLogin, string licPwd, string tipo, string numero, string ano, string utilizador, ref string msg, bool docAnulado)
        {
            var ret = "";
            var cmd1 = new SqlCommand();
            var cmd2 = new SqlCommand();
            var cmdSave = new SqlCommand();
            try
            {
                cmd1.Connection = connRead;
                cmd2.Connection = connRead2;
                cmdSave.Connection = connSave;
                if (trans != null)
                {
                    cmdSave.Transaction = trans;
                }
                var at_contribempresa = "";
                var at_modoenvioat = 0;
                var at_saftwebsubutilizador = "";
                var at_saftwebpassword = "";
                var at_saftwebtimeout = 0;
                var at_saftDesactivaEnvioTempoReal = 0;
                var at_transpmodoreporte = 0;
                var at_transpwebsubutilizador = "";
                var at_transpwebpassword = "";
                var at_transpwebtimeout = 0;
                var at_transpDesactivaEnvioTempoReal = 0;
                var at_nomeempresa = "";
                var at_moradaempresa = "";
                var at_localidadeempresa = "";
                var at_codpostempresa = "";
                var at_paisempresa = "";
                var at_estabelecimempresa = "";
                var strSql = new System.Text.StringBuilder();
                strSql.AppendLine("Select ContribuinteEmpresa, ModoEnvioAT, Saft_WebSubUtilizador, Saft_WebPassword, Saft_WebTimeOut, DesactivaEnvioTempoReal, ");
                strSql.AppendLine("Transp_ModoReporte, Transp_WebSubUtilizador, Transp_WebPassword, Transp_WebTimeout, Transp_DesactivaEnvioTempoReal, ");
                strSql.AppendLine("NomeEmpresa, MoradaEmpresa, LocalidadeEmpresa, CodPostEmpresa, PaisEmpresa, EstabelecimentoEmpresa ");
                strSql.AppendLine("from ParamGeral ");
                cmd1.CommandText = strSql.ToString();
                // Only the first ParamGeral row is read. If there is none, all settings keep their
                // defaults, both modes are 0, and the method returns early.
                var tbl = cmd1.ExecuteReader();
                if (tbl.Read())
                {
                    at_contribempresa = tbl["ContribuinteEmpresa"].ToString();
                    at_modoenvioat = MainMod.drint(tbl["ModoEnvioAT"]);
                    at_saftwebsubutilizador = tbl["Saft_WebSubUtilizador"].ToString();
                    at_saftwebpassword = tbl["Saft_WebPassword"].ToString();
                    at_saftwebtimeout = MainMod.drint(tbl["Saft_WebTimeOut"]);
                    at_saftDesactivaEnvioTempoReal = MainMod.drint(tbl["DesactivaEnvioTempoReal"]);
                    at_transpmodoreporte = MainMod.drint(tbl["Transp_ModoReporte"]);
                    at_transpwebsubutilizador = tbl["Transp_WebSubUtilizador"].ToString();
                    at_transpwebpassword = tbl["Transp_WebPassword"].ToString();
                    at_transpwebtimeout = MainMod.drint(tbl["Transp_WebTimeout"]);
                    at_transpDesactivaEnvioTempoReal = MainMod.drint(tbl["Transp_DesactivaEnvioTempoReal"]);
                    EncDec.clsEncripta cs;
                    cs = new EncDec.clsEncriptaClass();
                    // Stored passwords are decrypted only when they are non-blank, so an empty
                    // password stays empty.
                    if (at_saftwebpassword.Trim().Length > 0)
                    {
                        at_saftwebpassword = cs.Desencripta(EncDec.TipoEnc.encAESKey128, "YOUR_ENCRYPTION_KEY", at_saftwebpassword, 475869);
                    }
                    cs = new EncDec.clsEncriptaClass();
                    if (at_transpwebpassword.Trim().Length > 0)
                    {
                        at_transpwebpassword = cs.Desencripta(EncDec.TipoEnc.encAESKey128, "YOUR_ENCRYPTION_KEY", at_transpwebpassword, 475869);
                    }
                    at_nomeempresa = tbl["NomeEmpresa"].ToString();
                    at_moradaempresa = tbl["MoradaEmpresa"].ToString();
                    at_localidadeempresa = tbl["LocalidadeEmpresa"].ToString();
                    at_codpostempresa = tbl["CodPostEmpresa"].ToString();
                    at_paisempresa = tbl["PaisEmpresa"].ToString();
                    at_estabelecimempresa = tbl["EstabelecimentoEmpresa"].ToString();
                }
                // The reader must be closed before cmd1 runs another query on the same connection.
                tbl.Close();
                // Sending continues only if real-time invoicing (ModoEnvioAT 1) or transport
                // reporting (Transp_ModoReporte 2) is configured. Otherwise "" is returned with no
                // database change.
                if ((at_modoenvioat != 1) && (at_transpmodoreporte != 2))
                    return ret;
                var tipoMovClassifica = "";
                var TipoMovEnviaAT = 0;
                var TipoMovGuiaTransp = 0;
                var tipoModulo = "";
                var _tmpTipoMovClassifMig = "";
                strSql = new System.Text.StringBuilder();
                strSql.AppendLine("Select TipoMovClassifica, DocTranspEnviaAT, GuiaTransp, Modulo ");
                strSql.AppendLine("from TabTipoMov With (NoLock) ");
                strSql.AppendLine("Where Codigo=@Tipo");
                cmd1.CommandText = strSql.ToString();
                // @Tipo stays on cmd1 after this query, so cmd1 reaches WebS_EnviaDocFaturacao
                // already carrying it.
                cmd1.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                var tblTM = cmd1.ExecuteReader();
                if (tblTM.Read())
                {
                    tipoMovClassifica = tblTM["TipoMovClassifica"].ToString();
                    TipoMovEnviaAT = MainMod.drint(tblTM["DocTranspEnviaAT"]);
                    TipoMovGuiaTransp = MainMod.drint(tblTM["GuiaTransp"]);
                    tipoModulo = tblTM["Modulo"].ToString();
                }
                tblTM.Close();
                // An empty Modulo, including the case where no TabTipoMov row exists, lets
                // TabTipoMovClassifica_Outros provide the classification instead.
                if (tipoModulo.Equals(""))
                {
                    _tmpTipoMovClassifMig = "";
                    TabTipoMovClassifica_Outros(tipo, ref tipoMovClassifica, ref _tmpTipoMovClassifMig);
                }

                // These five classification codes route the document to transport reporting. Every
                // other code goes to invoicing.
                var isTransporte = tipoMovClassifica.Equals("GR") || tipoMovClassifica.Equals("GT") || tipoMovClassifica.Equals("GA") 
                    || tipoMovClassifica.Equals("GC") || tipoMovClassifica.Equals("GD");
                if (isTransporte)
                {
                    // A transport document is sent only when transport mode is 2, real-time
                    // sending is not disabled, and the document type has DocTranspEnviaAT set to
                    // 1. Otherwise ret stays "".
                    if ((at_transpmodoreporte == 2) && (at_transpDesactivaEnvioTempoReal == 0) && (TipoMovEnviaAT == 1))
                    {
                        ret = WebS_EnviaDocTransporte(licServer, licLogin, licPwd, cmdSave, at_contribempresa, at_transpwebsubutilizador, at_transpwebpassword, 
                            at_transpwebtimeout, utilizador, tipo, numero, ano, TipoMovGuiaTransp, at_nomeempresa, at_moradaempresa, at_localidadeempresa, 
                            at_codpostempresa, at_paisempresa, trans);
                    }
                }
                else
                {
                    // With bool operands, & gives the same result as &&. Both sides are simply
                    // always evaluated.
                    if (((at_modoenvioat == 1) & (at_saftDesactivaEnvioTempoReal == 0)))
                    {
                        ret = WebS_EnviaDocFaturacao(licServer, licLogin, licPwd, cmd1, cmdSave, cmd2, at_contribempresa, at_saftwebsubutilizador,
                        at_saftwebpassword, at_saftwebtimeout, utilizador, tipoModulo, tipo, numero, ano, at_nomeempresa, at_moradaempresa,
                        at_localidadeempresa, at_codpostempresa, at_paisempresa, at_estabelecimempresa);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                cmdSave.Dispose();
                cmd1.Dispose();
                cmd2.Dispose();
            }
            return ret;
        }
        /// <summary>
        /// Registers one transport document with AT and stores the response on its MovCliente row.
        /// It returns the AT document code on success, "" when the service returns -100, and "exp_"
        /// plus a message on failure or incomplete load and unload data. Every statement runs on
        /// cmdSave, so it inherits the caller's connection and any transaction set on it.
        /// </summary>
        private string WebS_EnviaDocTransporte(string licServer, string licUid, string licPwd, SqlCommand cmdSave, string at_contribempresa, string at_webutil, 
            string at_webpwd, int at_timeout, string utilizador, string tipo, string numero, string ano, int guiaTransp, string at_nomeempresa, 
            string at_moradaempresa, string at_localidadeempresa, string at_codpostempresa, string at_paisempresa, SqlTransaction trans)
        {
            var ret = "";
            var oAt = new ElsifWsClientLib.CAT_Sr();
            var sSQL = new System.Text.StringBuilder();
            var isTestContrib = false;
            // These two company contributor numbers switch on test mode for both the certificate
            // lookup and the registration call.
            if (at_contribempresa.Equals("512042020") || at_contribempresa.Equals("512042021"))
            { isTestContrib = true; }
            oAt.SetRequestTimeOut(at_timeout);
            var atCertsn = "";
            var elsCertsn = "";
            var elsifVersionProduto = "";
            WebS_GetCertificadosComunicacoes(isTestContrib, licServer, licUid, licPwd, ref atCertsn, ref elsCertsn);
            sSQL.AppendLine("Select isnull(MovCliente.NumDocAT,'') as NumDocAT, MovCliente.NumRegisto as NumRegMov, ");
            sSQL.AppendLine("MovCliente.Contribuinte, MovCliente.Descricao, MovCliente.DataSys, MovCliente.Matricula, MovCliente.Data, MovCliente.ATDocCodeID, MovCliente.VersaoApp, ");
            sSQL.AppendLine("MovCliente.Morada as Terc_Morada, MovCliente.Local as Terc_Local, MovCliente.CodPostal as Terc_CodPost, ");
            sSQL.AppendLine("MovCliente.Pais as Terc_Pais, ");
            sSQL.AppendLine("DadosTransporte.Data_Inicio, DadosTransporte.Hora_Inicio, ");
            sSQL.AppendLine("DadosTransporte.Data_Fim, DadosTransporte.Hora_Fim, ");
            sSQL.AppendLine("IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada, IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade, ");
            sSQL.AppendLine("IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal, IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais, ");
            sSQL.AppendLine("IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada, IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade, ");
            sSQL.AppendLine("IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal, IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais, ");
            sSQL.AppendLine("MovProduto.Descricao as Pro_Desc, MovProduto.QuantNormal as Pro_Quant, MovProduto.Unidade as Pro_Uni, MovProduto.Preco as Pro_Preco, ");
            sSQL.AppendLine("MovProduto.GuiaRef as Pro_GuiaRef,  ");
            sSQL.AppendLine("IsNull(MovCliente.ATCUD,'') as ATCUD, MovCliente.VersaoApp ");
            sSQL.AppendLine("from MovCliente With (NoLock) ");
            sSQL.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
            sSQL.AppendLine("Inner Join DadosTransporte on DadosTransporte.Tipo = MovCliente.Tipo and DadosTransporte.Numero = MovCliente.Numero and DadosTransporte.Ano = MovCliente.Ano ");
            // A GuiaTransp value of 0 reads lines from MovProduto. Any other value reads them from
            // HistoricoGuias, aliased as MovProduto so the selected column names stay the same.
            if (guiaTransp == 0)
            {
                sSQL.AppendLine("Inner Join MovProduto With (NoLock) on MovProduto.Tipo = MovCliente.Tipo and MovProduto.Numero = MovCliente.Numero and MovProduto.Ano = MovCliente.Ano ");
            }
            else
            {
                sSQL.AppendLine("Inner Join HistoricoGuias as MovProduto With (NoLock) on MovProduto.Tipo = MovCliente.Tipo and MovProduto.Numero = MovCliente.Numero and MovProduto.Ano = MovCliente.Ano ");
            }
            // The document filter is appended to the last join's ON clause. For an inner join,
            // this restricts the result to the one document.
            sSQL.AppendLine("and MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano= @Ano  ");
            sSQL.AppendLine("Order By MovProduto.NumRegisto ");
            cmdSave.CommandTimeout = MainMod.cmdTimeout;
            // These three parameters are added once and serve both the TabTipoMov lookup and the
            // document query that follows.
            cmdSave.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
            cmdSave.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
            cmdSave.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
            cmdSave.CommandText = "Select TipoMovClassifica, Modulo from TabTipoMov With (NoLock) Where Codigo=@Tipo";
            var tipoMovClassifica = "";
            var tipoModulo = "";
            var rTipoMov = cmdSave.ExecuteReader();
            if (rTipoMov.Read())
            {
                tipoMovClassifica = rTipoMov["TipoMovClassifica"].ToString();
                tipoModulo = rTipoMov["Modulo"].ToString();
            }
            rTipoMov.Close();
            if (tipoModulo.Equals(""))
            {
                var _tmpTipoMovClassifMig = "";
                TabTipoMovClassifica_Outros(tipo, ref tipoMovClassifica, ref _tmpTipoMovClassifMig);
            }
            cmdSave.CommandText = sSQL.ToString();
            var at_loadplace = "";
            var at_loadlocality = "";
            var at_loadzip = "";
            var at_loadcountry = "";
            var at_deliveryplace = "";
            var at_deliverylocality = "";
            var at_deliveryzip = "";
            var at_deliverycountry = "";
            var at_vehiclelicenseplate = "";
            var at_atdoccodeid = "";
            var at_clientname = "";
            var at_clientcontrib = "";
            var at_clientaddress = "";
            var at_clientlocality = "";
            var at_clientzipcode = "";
            var at_clientcountry = "";
            var dDate = "";
            var at_datetimein = "";
            var at_datetimeout = "";
            var at_atcud = "";
            var rLoadDoc = cmdSave.ExecuteReader();
            // Each row is one product line and is appended to the request. Header fields are
            // overwritten on every row, so the last row's values are the ones sent.
            while (rLoadDoc.Read())
            {
                at_loadplace = rLoadDoc["Carga_Morada"].ToString();
                at_loadlocality = rLoadDoc["Carga_Localidade"].ToString();
                at_loadzip = rLoadDoc["Carga_CodPostal"].ToString();
                at_loadcountry = rLoadDoc["Carga_Pais"].ToString();
                at_deliveryplace = rLoadDoc["Descarga_Morada"].ToString();
                at_deliverylocality = rLoadDoc["Descarga_Localidade"].ToString();
                at_deliveryzip = rLoadDoc["Descarga_CodPostal"].ToString();
                at_deliverycountry = rLoadDoc["Descarga_Pais"].ToString();
                at_vehiclelicenseplate = rLoadDoc["Matricula"].ToString();
                at_atdoccodeid = rLoadDoc["NumDocAT"].ToString();
                at_atcud = rLoadDoc["ATCUD"].ToString();
                // Builds an ISO-style timestamp by appending seconds. For example, an hour value
                // of 08:30 ends the string as T08:30:00.
                at_datetimein = rLoadDoc["Data_Inicio"] + "T" + rLoadDoc["Hora_Inicio"] + ":00";
                // The end time is set only when both the end date and end hour are non-blank.
                // Otherwise at_datetimeout stays "".
                if ((rLoadDoc["Data_Fim"].ToString().Trim() != "") && (rLoadDoc["Hora_Fim"].ToString().Trim() != ""))
                {
                    at_datetimeout = rLoadDoc["Data_Fim"] + "T" + rLoadDoc["Hora_Fim"] + ":00";
                }
                oAt.DocTransp_AppendLine(rLoadDoc["Pro_Desc"].ToString(), Convert.ToDouble(MainMod.drdecimal(rLoadDoc["Pro_Quant"])),
                    rLoadDoc["Pro_Uni"].ToString(), Convert.ToDouble(MainMod.drdecimal(rLoadDoc["Pro_Preco"])), rLoadDoc["Pro_GuiaRef"].ToString());
                at_clientname = rLoadDoc["Descricao"].ToString();
                at_clientcontrib = rLoadDoc["Contribuinte"].ToString();
                at_clientaddress = rLoadDoc["Terc_Morada"].ToString();
                at_clientlocality = rLoadDoc["Terc_Local"].ToString();
                at_clientzipcode = rLoadDoc["Terc_CodPost"].ToString();
                at_clientcountry = rLoadDoc["Terc_Pais"].ToString();
                dDate = rLoadDoc["Data"].ToString();
                elsifVersionProduto = rLoadDoc["VersaoApp"].ToString();
            }

            rLoadDoc.Close();
            rLoadDoc.Dispose();
            // If any of the eight load or unload fields is blank, including when the query
            // returned no rows, the method returns an error string before calling the service or
            // updating the database.
            if ((at_loadplace.Trim().Length == 0) || (at_loadlocality.Trim().Length == 0) || (at_loadzip.Trim().Length == 0) || (at_loadcountry.Trim().Length == 0) ||
                (at_deliveryplace.Trim().Length == 0) || (at_deliverylocality.Trim().Length == 0) || (at_deliveryzip.Trim().Length == 0) || (at_deliverycountry.Trim().Length == 0))
            {
                ret = "exp_Guia não gerada por dados de carga/descarga incompletos (Morada/Localidade/Cód. Postal/País)";
                return ret;
            }

            at_codpostempresa = MainMod.ValidaCodPost43(at_codpostempresa);
            at_loadzip = MainMod.ValidaCodPost43(at_loadzip);
            at_deliveryzip = MainMod.ValidaCodPost43(at_deliveryzip);
            at_clientzipcode = MainMod.ValidaCodPost43(at_clientzipcode);
            ElsifWsClientLib.cDadosTransp_Ret oRetRes = new ElsifWsClientLib.cDadosTransp_Ret();
            try
            {
                oRetRes = oAt.RegistaDocTransp2023(isTestContrib, elsCertsn, atCertsn, at_webutil, at_webpwd, at_contribempresa, at_nomeempresa, at_moradaempresa,
                    at_localidadeempresa, at_codpostempresa, at_paisempresa, at_atdoccodeid, dDate, null, "N", tipoMovClassifica, "C", at_clientcontrib, at_clientname, at_clientaddress, at_clientlocality,
                    at_clientzipcode, at_clientcountry, at_loadplace, at_loadlocality, at_loadzip, at_loadcountry, at_deliveryplace, at_deliverylocality, at_deliveryzip, at_deliverycountry,
                    at_datetimein, at_datetimeout, "", at_atcud);
            }
            catch (Exception exCalled)
            {
                // A thrown exception is turned into return code -1550, with its message stored as
                // both the return message and the document code. It then follows the failure
                // branch below.
                oRetRes.ReturnCode = -1550;
                oRetRes.ReturnMessage = exCalled.Message;
                oRetRes.AtDocCodeID = exCalled.Message;
            }
            int at_dox_code = 0;
            // Code -100 still marks the document as sent (Saft_Envio 1), but ret stays empty. Code
            // 0 marks it sent and returns the AT document code. Any other code stores -1 and
            // returns the service message prefixed with "exp_".
            if (oRetRes.ReturnCode == -100)
            {
                at_dox_code = 1;
            }
            else if (oRetRes.ReturnCode == 0)
            {
                at_dox_code = 1;
                ret = oRetRes.AtDocCodeID;
            }
            else
            {
                at_dox_code = -1;
                ret = string.Format("exp_{0}", oRetRes.ReturnMessage);
            }

            sSQL = new System.Text.StringBuilder();
            sSQL.AppendLine("Update MovCliente Set Saft_Envio=@Envio, ");
            sSQL.AppendLine("Saft_RetornoAT_Cod=@AtRetCode, ");
            sSQL.AppendLine("Saft_RetornoAT_Desc=@AtRetDesc, ");
            sSQL.AppendLine("ATDocCodeID=@AtDocCodeID ");
            sSQL.AppendLine("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
            // The earlier @Tipo, @Numero and @Ano are cleared before being re-added with the
            // result parameters, so that no parameter name is added twice.
            cmdSave.Parameters.Clear();
            cmdSave.Parameters.Add("@Envio", System.Data.SqlDbType.Int).Value = at_dox_code;
            cmdSave.Parameters.Add("@AtRetCode", System.Data.SqlDbType.Int).Value = oRetRes.ReturnCode;
            cmdSave.Parameters.Add("@AtRetDesc", System.Data.SqlDbType.Text).Value = oRetRes.ReturnMessage;
            cmdSave.Parameters.Add("@ATDocCodeID", System.Data.SqlDbType.Text).Value = oRetRes.AtDocCodeID;
            cmdSave.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
            cmdSave.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
            cmdSave.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
            cmdSave.CommandText = sSQL.ToString();
            // The result is recorded for every outcome that reaches this point, success or
            // failure.
            cmdSave.ExecuteNonQuery();
            // After the result is saved, the hash is generated through GeraHashElsif using the
            // command's connection and the caller's transaction. The request and response
            // envelopes are then written to the log.
            GeraHashElsif(cmdSave.Connection, trans, MainMod.assembly, "FC", tipo, numero, ano, true, guiaTransp, elsifVersionProduto, false);
            WebS_AT_InsertLog(cmdSave, tipo, numero, ano, oRetRes.EnvelopeSent, oRetRes.EnvelopeReceived);
            return ret;
        }
    }
}
