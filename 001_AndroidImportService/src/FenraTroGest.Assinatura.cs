/*
 * Decides whether a customer or supplier document may be printed by checking it against its stored
 * signature data and tax rules. VerificaHash_ELSIF recomputes the document's secondary hash with
 * GeraHashElsif and compares it, after decryption, with the stored value, and repeats this against
 * the Log_ table when the document is annulled. Assinatura_PodeImprimirDoc is a lighter pre-check
 * that reports a missing SAF-T PT classification through a message instead of an exception.
 * Assinatura_ImprimeDoc runs a fixed sequence of checks (opening year, print layout, summary type,
 * signature hash, AT code, hash, VAT exemption motive, copy origin, QR code) on one SqlCommand
 * whose parameters carry over between queries. Any failure throws an exception whose message
 * starts with "exp_" or "exi_".
 */
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System;
using System.Windows.Forms;
using System.Text;

namespace AndroidImportService
{
	public partial class FenraTroGest
	{
        #region VerificaHash_ELSIF
        /// <summary>
        /// Returns true only when the stored secondary hash matches a freshly computed one, for the
        /// main table and, for annulled documents, also for the Log_ table. Otherwise it returns
        /// false with msg explaining why. Query and hash errors are not caught here and reach the
        /// caller; msg is always cleared first, which Assinatura_ImprimeDoc relies on.
        /// </summary>
        public static bool VerificaHash_ELSIF(SqlConnection connLiga, string tipo, string numero, string ano,
            ref string msg)
        {
            bool funcRes = false;
            msg = "";
            SqlCommand objcmdsql = new SqlCommand();
            try
            {
                // This is a string comparison, so the year must be four digits. For example,
                // "2010" is refused here before any query runs.
                if (ano.CompareTo("2011") < 0)
                {
                    msg = "Não é possível validar a assinatura de documentos produzidos antes de 2011.\r\nFaça esta operação em backoffice.";
                    return funcRes;
                }


                string tabela = "";
                int igual = 0;
                string modulo = "";
                

                objcmdsql.Connection = connLiga;

                // The movement type row supplies the module, which picks the document table, and
                // GuiaTransp, which is passed on to the hash generator.
                objcmdsql.CommandText = "Select Modulo, GuiaTransp from TabTipoMov With (NoLock) Where Codigo=@Tipo";
                objcmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;

                SqlDataReader dr = objcmdsql.ExecuteReader();
                if (dr.Read())
                {
                    modulo = dr["Modulo"].ToString();
                    // If the type code is not found, modulo stays empty and igual stays 0, so the
                    // table check below rejects the document.
                    igual = MainMod.drint(dr["GuiaTransp"]);
                }
                dr.Close();


                // Only four module codes map to a table. Any other module, or an unknown type,
                // leaves tabela empty.
                if (modulo.Equals("CL") || modulo.Equals("FC"))
                {
                    tabela = "MovCliente";
                }
                else if (modulo.Equals("FO") || modulo.Equals("FF"))
                {
                    tabela = "MovFornece";
                }

                if (tabela.Trim().Length == 0)
                {
                    msg = "Os documentos a validar têm que pertencer ao módulo de clientes, faturação de clientes, fornecedores ou faturação de fornecedores";
                    return funcRes;
                }

                // The table name is inserted as text because it cannot be a parameter, but it can
                // only be one of the two fixed names set above. @Tipo is still on the command from
                // the first query, and @Numero and @Ano are added here, so all three remain
                // available for the Log_ query later.
                objcmdsql.CommandText = string.Format("Select MVersaoAPP=IsNull(VersaoAPP,''), MHash_Elsif=IsNull(Hash_Elsif,''),MEstado=IsNull(Estado,'') from {0} With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", tabela);
                
                objcmdsql.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                objcmdsql.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;

                string versaoApp = "";
                string hashELSIF = "";
                string hashELSIFCalc = "";
                string estadoDoc = "";
                dr = objcmdsql.ExecuteReader();
                if (dr.Read())
                {
                    versaoApp = dr["MVersaoAPP"].ToString();
                    estadoDoc = dr["MEstado"].ToString();

                    // Versions are compared as zero-padded strings of equal length, so the text
                    // order matches the numeric order. The stored hash is decrypted only for
                    // versions at or above the threshold.
                    if (versaoApp.CompareTo("000400000345") >= 0)
                    {
                        hashELSIF = efun_DecryptNovo(dr["MHash_Elsif"].ToString(), mEnc);
                    }

                }
                dr.Close();
                dr.Dispose();


                // If no document row was read, versaoApp is still empty and sorts below the
                // threshold, so a missing document ends here with the version message and false.
                if (versaoApp.CompareTo("000400000345") < 0)
                {
                    msg = "Só é possível validar assinaturas de documentos produzidos a partir da versão 4.0.345\r\nFaça esta operação em backoffice.";
                    return funcRes;
                }

                // funcRes is set to true before the comparisons, and each mismatch sets it back to
                // false before returning. Reaching the end therefore means every comparison
                // passed.
                funcRes = true;

                // The recomputed value goes through the same decryption as the stored one, so the
                // two are compared in the same form. The last argument is false for the main table
                // and true for the Log_ table.
                hashELSIFCalc = efun_DecryptNovo(GeraHashElsif(connLiga, null, MainMod.assembly,modulo, tipo, numero,
                                    ano, false, igual, versaoApp, false), mEnc);

                if (hashELSIF.Equals(hashELSIFCalc) == false)
                {
                    funcRes = false;
                    msg = string.Format("Foi detectada uma anomalia no documento {0} nº {1} de {2}\r\n", tipo, numero, ano);
                    return funcRes;
                }


                // An annulled document (state "A") must also match the hash of its copy in the
                // Log_ table. The same three parameters are reused for that query.
                if (estadoDoc.Equals("A"))
                {
                    tabela = "Log_" + tabela;

                    objcmdsql.CommandText = string.Format("Select MHash_Elsif=IsNull(Hash_Elsif,'') from {0} With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", tabela);



                    dr = objcmdsql.ExecuteReader();
                    if (dr.Read())
                    {
                        hashELSIF = efun_DecryptNovo(dr["MHash_Elsif"].ToString(), mEnc);
                    }

                    dr.Close();

                    hashELSIFCalc = efun_DecryptNovo(GeraHashElsif(connLiga, null, MainMod.assembly, modulo, tipo, numero,
                                    ano, false, igual, versaoApp, true), mEnc);


                    if (hashELSIF.Equals(hashELSIFCalc) == false)
                    {
                        funcRes = false;
                        msg = string.Format("Foi detectada uma anomalia no documento {0} nº {1} de {2}\r\n", tipo, numero, ano);
                        return funcRes;
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The command is disposed in every outcome, including early returns and rethrown
                // errors.
                objcmdsql.Dispose();
            }

            return funcRes;
        }
        #endregion VerificaHash_ELSIF


        #region Assinatura de Documentos
        /// <summary>
        /// Returns false with msg set when a client-side document has no SAF-T PT classification
        /// (empty or "@@@") and is not a receipt type. It returns true in every other case,
        /// including when no matching row is found, because modulo then stays empty. The "exp_"
        /// prefix matches the format that Assinatura_ImprimeDoc uses for its exceptions, and
        /// perguntacontinuar only adds a closing question to the message.
        /// </summary>
        public static bool Assinatura_PodeImprimirDoc(SqlConnection connSQL, string tipo, string numero, string ano, bool perguntacontinuar, ref string msg)
        {
            bool funcRes = false;
            msg = "";
            SqlCommand objcmdsql = new SqlCommand();
            string modulo = "";
            string tipoMovClassifica = "";
            string versaoApp = "";
            int guiaRecibo = 0;

            try
            {
                objcmdsql.Connection = connSQL;

                // When type, number and year are all filled in, the saved document is read
                // together with its type. Otherwise only the type's configuration is read, as for
                // a document that is not saved yet.
                if (tipo.Trim().Length > 0 && numero.Trim().Length > 0 && ano.Trim().Length > 0)
                {
                    objcmdsql.CommandText = "Select MovCliente.Modulo,MovCliente.TipoMovClassifica,MovCliente.VersaoApp,TabTipoMov.Recibo from MovCliente With (NoLock) Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo=MovCliente.Tipo where MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano=@Ano";

                    objcmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                    objcmdsql.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                    objcmdsql.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;

                    SqlDataReader dr = objcmdsql.ExecuteReader();
                    if (dr.Read())
                    {
                        modulo = dr["Modulo"].ToString();
                        tipoMovClassifica = dr["TipoMovClassifica"].ToString();
                        versaoApp = dr["VersaoApp"].ToString();
                        guiaRecibo = MainMod.drint(dr["Recibo"]);
                    }
                    dr.Close();

                    if (tipoMovClassifica.Trim().Length == 0 || tipoMovClassifica.Equals("@@@")) // O documento não tem tipo de movimento para saftPT
                    {
                        // Confirma se não é guia de transporte!
                        if (modulo.Equals("CL") || modulo.Equals("FC"))
                        {
                            // For a saved document, the block also needs its stored application
                            // version to be at or above a fixed string threshold, so documents
                            // saved by older versions are still printable without a
                            // classification.
                            if (guiaRecibo == 0 &&
                                versaoApp.CompareTo("000400000394") >= 0)
                            {
                                if (perguntacontinuar)
                                {
                                    msg = "exp_Não é possível imprimir este documento por o mesmo não ter classificação para SAF-T PT.\r\nContinuar com o processo de encerramento do documento?";
                                }
                                else
                                {
                                    msg = "exp_Não é possível imprimir este documento por o mesmo não ter classificação para SAF-T PT.";
                                }

                                return funcRes;
                            }
                        }
                    }

                }
                else
                {
                    objcmdsql.CommandText = "Select Modulo, TipoMovClassifica, Recibo from TabTipoMov With (NoLock) Where TabTipoMov.Codigo=@Tipo";
                    objcmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;

                    SqlDataReader dr = objcmdsql.ExecuteReader();
                    if (dr.Read())
                    {
                        modulo = dr["Modulo"].ToString();
                        tipoMovClassifica = dr["TipoMovClassifica"].ToString();
                        guiaRecibo = MainMod.drint(dr["Recibo"]);
                    }
                    dr.Close();

                    if (tipoMovClassifica.Trim().Length == 0 || tipoMovClassifica.Equals("@@@")) // O documento não tem tipo de movimento para saftPT
                    {
                        // Confirma se não é guia de transporte!
                        if (modulo.Equals("CL") || modulo.Equals("FC"))
                        {
                            // An unsaved document has no version, so here only the receipt flag
                            // decides whether printing is blocked.
                            if (guiaRecibo == 0) 
                            {
                                if (perguntacontinuar)
                                {
                                    msg = "exp_Não é possível imprimir este documento por o mesmo não ter classificação para SAF-T PT.\r\nContinuar com o processo de encerramento do documento?";
                                }
                                else
                                {
                                    msg = "exp_Não é possível imprimir este documento por o mesmo não ter classificação para SAF-T PT.";
                                }
                                return funcRes;
                             }
                        }
                    }


                }


                // This is reached when no rule blocked printing, including when the type or
                // document row was missing.
                funcRes = true;

            }
            catch (Exception ex)
            {
                // Errors are not rethrown here: the caller gets false and the exception text in
                // msg.
                msg = ex.Message;
            }
            finally
            {
                objcmdsql.Dispose();
            }

            return funcRes;
        }

        /// <summary>
        /// Convenience overload that discards the document state returned by the full version.
        /// </summary>
        public static bool Assinatura_ImprimeDoc(SqlConnection conn,string tipo, string numero, string ano, string papel, bool ignoraAvisos)
        {
            string estadoDoc = "";

            return Assinatura_ImprimeDoc(conn, tipo, numero, ano, papel, ignoraAvisos,ref estadoDoc);
        }


        /// <summary>
        /// Runs every print check in order and throws on the first one that fails, so it either
        /// returns true or throws; it never returns false. Each exception is wrapped as "ex" +
        /// tipoPerg + "_" + message. ret_EstadoDoc is set only when the signature branch reads the
        /// document; otherwise it keeps the caller's value.
        /// </summary>
        public static bool Assinatura_ImprimeDoc(SqlConnection conn,string tipo, string numero, string ano, string papel, bool ignoraAvisos,ref string ret_EstadoDoc)
        {
            bool funcRes = false;
            string msg = "";
            string tipoPerg = "p";

            SqlCommand objcmdsql = new SqlCommand();
            try
            {
                objcmdsql.Connection = conn;

                // AnoCalculo is compared as a string, so both values must be four-digit years. A
                // document from a year before it is refused.
                string anoCalculo = MainMod.GetFieldValue(objcmdsql, "Select AnoCalculo from ParamGeral  with(nolock) ").ToString();

                if (ano.CompareTo(anoCalculo) < 0)
                {
                    throw new Exception(string.Format("Não pode imprimir este documento porque é anterior ao ano de abertura da empresa!\r\nAno de abertura: {0}",anoCalculo));
                }


                // The layout is checked only when a layout name is given; an empty papel skips
                // this check.
                if (papel.Trim().Length > 0)
                {
                    if (Assinatura_ValidaPDocumentos(conn, papel, true) == false)
                    {
                        throw new Exception(
                            "O layout de impressão foi alterado indevidamente!\r\nFavor contactar o responsável.");
                    }
                }


                // The movement type settings read here control which later checks run:
                // ControloHash for the signature, TipoMovClassifica for the AT code and VAT
                // checks, Recibo for which totals are used, and Saft_DocResumo for summary
                // documents.
                StringBuilder strSQLb = new StringBuilder();
                strSQLb.AppendLine(
                    "Select Modulo,MControloHash=isnull(ControloHash,0),MTipoMovClassifica=isnull(TipoMovClassifica,''),");
                strSQLb.AppendLine(
                    "MDocTranspEnviaAT=isnull(DocTranspEnviaAT,0),Recibo,Saft_DocResumo ");
                strSQLb.AppendLine("from TabTipoMov With (NoLock) ");
                strSQLb.AppendLine("Where Codigo=@Tipo");


                objcmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                objcmdsql.CommandText = strSQLb.ToString();
                string modulo = "";
                int controlHash = 0;
                string tipoMovClassifica = "";
                int MDocTranspEnviaAT = 0;
                int guiaRecibo = 0;
                int docResumo = 0;


                SqlDataReader sdControlo = objcmdsql.ExecuteReader();
                if (sdControlo.Read())
                {
                    modulo = sdControlo["Modulo"].ToString();
                    controlHash = MainMod.drint(sdControlo["MControloHash"]);
                    tipoMovClassifica = sdControlo["MTipoMovClassifica"].ToString();
                    MDocTranspEnviaAT = MainMod.drint(sdControlo["MDocTranspEnviaAT"]);
                    guiaRecibo = MainMod.drint(sdControlo["Recibo"]);
                    docResumo = MainMod.drint(sdControlo["Saft_DocResumo"]);

                }
                sdControlo.Close();
                sdControlo.Dispose();

                
                // Summary-type documents are refused outright, before any document row is read.
                if (docResumo == 1) // Documentos resumo não são impresso
                {
                    throw new Exception(
                        "Este tipo de movimento não pode ser impresso (documento resumo)!\r\nFavor contactar o responsável.");
                }



                #region Verifica Assinatura 2
                string QRCode = "";
                string dataControl = "";
                decimal totalDoc = 0;
                decimal MvalorIRS = 0;
                string MEstado = "";
                string Mhash = "";
                int MhashControl = 0;
                DateTime datasys = DateTime.MinValue;
                string versaoApp = "";


                // The stored signature is checked only for types with ControloHash set. The
                // document row is read only for years from "2011" on; for earlier years
                // VerificaHash is called with the default values.
                if (controlHash == 1)
                {
                    // Documentos antigos 2010 e antes não são lidos.
                    if (ano.CompareTo("2011") >= 0)
                    {
                        strSQLb = new StringBuilder();

                        // The query is built only for the four known module codes, with the table
                        // chosen the same way as in VerificaHash_ELSIF.
                        if (modulo.Equals("CL") || modulo.Equals("FC"))
                        {
                            strSQLb.AppendLine(
                                "Select Tipo,Numero,Ano,Data,Dataprint,DataSys,TotalDoc,TotalDocPrint,Hash,HashControl,ValorIRS,VersaoApp,");
                            strSQLb.AppendLine("Estado=IsNull(Estado,''),MDataPrint=IsNull(DataPrint,''),MTotalDocPrint=IsNull(TotalDocPrint,0),QRCode ");
                            strSQLb.AppendLine("from MovCliente With (NoLock) ");
                            strSQLb.AppendLine("Where  Tipo=@Tipo and Numero = @Numero and Ano=@Ano ");
                        }
                        else if (modulo.Equals("FO") || modulo.Equals("FF"))
                        {
                            strSQLb.AppendLine(
                                "Select Tipo,Numero,Ano,Data,Dataprint,DataSys,TotalDoc,TotalDocPrint,Hash,HashControl,ValorIRS,VersaoApp,");
                            strSQLb.AppendLine("Estado=IsNull(Estado,''),MDataPrint=IsNull(DataPrint,''),MTotalDocPrint=IsNull(TotalDocPrint,0),QRCode ");
                            strSQLb.AppendLine("from MovFornece With (NoLock) ");
                            strSQLb.AppendLine("Where  Tipo=@Tipo and Numero = @Numero and Ano=@Ano ");
                        }



                        objcmdsql.CommandText = strSQLb.ToString();

                        // The parameters are cleared so that @Tipo, @Numero and @Ano are added
                        // exactly once. Later queries reuse them.
                        objcmdsql.Parameters.Clear();
                        objcmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                        objcmdsql.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                        objcmdsql.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;


                        SqlDataReader dr = objcmdsql.ExecuteReader();
                        if (dr.Read())
                        {
                            QRCode = dr["QRCode"].ToString();
                            dataControl = dr["Data"].ToString();
                            totalDoc = MainMod.drdecimal(dr["TotalDoc"]);
                            MvalorIRS = MainMod.drdecimal(dr["ValorIRS"]);
                            MEstado = dr["Estado"].ToString();
                            Mhash = dr["Hash"].ToString();
                            MhashControl = MainMod.drint(dr["HashControl"]);
                            datasys = MainMod.drDateTime(dr["DataSys"]);
                            versaoApp = dr["VersaoApp"].ToString();

                            // For receipt types, the signed values are the printed total and print
                            // date, not TotalDoc and Data, so those replace the values read just
                            // above.
                            if (guiaRecibo == 1)
                            {
                                totalDoc = MainMod.drdecimal(dr["MTotalDocPrint"]);
                                dataControl = dr["MDataPrint"].ToString();
                            }
                        }
                        dr.Close();

                        // The state is passed back to the caller and also decides below whether
                        // the VAT check reads the Log_ table.
                        ret_EstadoDoc = MEstado;

                        // For an annulled document, the totals, IRS value and HashControl come
                        // from the Log_ copy. Hash, DataSys and VersaoApp keep the values read
                        // from the main table.
                        if (MEstado.Equals("A")) // O documento foi anulado há posteriori!
                        {
                            strSQLb = new StringBuilder();

                            if (modulo.Equals("CL") || modulo.Equals("FC"))
                            {
                                strSQLb.AppendLine(
                                    "Select TotalDoc,ValorIRS,MDataPrint=IsNull(DataPrint,''),MTotalDocPrint=IsNull(TotalDocPrint,0), HashControl ");
                                strSQLb.AppendLine("from LOG_MovCliente With (NoLock) where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");

                            }
                            else if (modulo.Equals("FO") || modulo.Equals("FF"))
                            {
                                strSQLb.AppendLine(
                                    "Select TotalDoc,ValorIRS,MDataPrint=IsNull(DataPrint,''),MTotalDocPrint=IsNull(TotalDocPrint,0), HashControl ");
                                strSQLb.AppendLine("from LOG_MovFornece With (NoLock) where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");

                            }
                            objcmdsql.CommandText = strSQLb.ToString();

                            dr = objcmdsql.ExecuteReader();
                            if (dr.Read())
                            {
                                totalDoc = MainMod.drdecimal(dr["TotalDoc"]);
                                MvalorIRS = MainMod.drdecimal(dr["ValorIRS"]);
                                MhashControl = MainMod.drint(dr["HashControl"]);

                                if (guiaRecibo == 1)
                                {
                                    totalDoc = MainMod.drdecimal(dr["MTotalDocPrint"]);
                                    dataControl = dr["MDataPrint"].ToString();
                                }

                            }

                            dr.Close();

                        }

                    }

                    // "C" and the timestamp format with seconds are passed as the signature check
                    // expects them. A false result stops printing.
                    if (VerificaHash(conn,null,MainMod.assembly, 
                        Mhash, MhashControl, tipo, numero, dataControl,
                        datasys.ToString("yyyy-MM-dd HH:mm:ss"), totalDoc, "C", MvalorIRS,
                        versaoApp) == false)
                    {
                        throw new Exception(
                            "Não pode imprimir este documento porque a assinatura não é válida.");
                    }

                }
                #endregion Verifica Assinatura 2

                // If the signature branch did not run, the command holds only @Tipo, so number and
                // year are added here. This lets every later query use all three parameters.
                if (!objcmdsql.Parameters.Contains("@Numero"))
                {
                    objcmdsql.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                    objcmdsql.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                }


                #region Verifica Codigo AT
                // The AT code check applies only to classifications starting with "G".
                if (tipoMovClassifica.StartsWith("G"))
                {

                    strSQLb = new StringBuilder();
                    if (modulo.Equals("CL") || modulo.Equals("FC"))
                    {
                        strSQLb.AppendLine(
                            "Select MovCliente.Data, MATDocCodeID=isnull(MovCliente.ATDocCodeID,''),MVersaoAPP=IsNull(MovCliente.VersaoAPP,''),MPais_Mov=IsNull(MovCliente.Pais,''),MPais_Carga=IsNull(DadosTransporte.Carga_Pais,'') ,MPais_Descarga=IsNull(DadosTransporte.Descarga_Pais,'')");
                        strSQLb.AppendLine(" from MovCliente With (NoLock) ");
                        strSQLb.AppendLine(
                            " Left outer Join DadosTransporte on (DadosTransporte.Tipo=MovCliente.Tipo and DadosTransporte.Numero=MovCliente.Numero and DadosTransporte.Ano=MovCliente.Ano) ");
                        strSQLb.AppendLine(" Where  MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano=@Ano ");
                    }

                    if (modulo.Equals("FO") || modulo.Equals("FF"))
                    {
                        strSQLb.AppendLine(
                            "Select MovFornece.Data, MATDocCodeID=isnull(MovFornece.ATDocCodeID,''),MVersaoAPP=IsNull(MovFornece.VersaoAPP,''),MPais_Mov=IsNull(MovFornece.Pais,''),MPais_Carga=IsNull(DadosTransporte.Carga_Pais,'') ,MPais_Descarga=IsNull(DadosTransporte.Descarga_Pais,'')");
                        strSQLb.AppendLine(" from MovFornece With (NoLock) ");
                        strSQLb.AppendLine(
                            " Left outer Join DadosTransporte on (DadosTransporte.Tipo=MovFornece.Tipo and DadosTransporte.Numero=MovFornece.Numero and DadosTransporte.Ano=MovFornece.Ano) ");
                        strSQLb.AppendLine(" Where  MovFornece.Tipo=@Tipo and MovFornece.Numero=@Numero and MovFornece.Ano=@Ano ");
                    }

                    // The builder stays empty for unknown modules, which skips the AT code check
                    // entirely.
                    if (strSQLb.Length > 0)
                    {
                        string sDataCodATransp = MainMod.GetFieldValue(objcmdsql, "Select Transp_DataIniReporte from ParamGeral  with(nolock) ").ToString();

                        // An empty start date in ParamGeral falls back to a fixed default.
                        if (sDataCodATransp.Trim().Length == 0)
                        {
                            sDataCodATransp = "2013-07-01";
                        }


                        // When this flag is 1, a missing AT code is a hard block ("p"). Any other
                        // value makes it only a warning ("i").
                        int noPermiteImpSemCodigoAT = MainMod.drint(MainMod.GetFieldValue(objcmdsql, "Select Transp_NaoPermiteImpSemCodigo from ParamGeral"));

                        objcmdsql.CommandText = strSQLb.ToString();

                        SqlDataReader dr = objcmdsql.ExecuteReader();
                        if (dr.Read())
                        {
                            // All six conditions must hold for the check to apply: movement, load
                            // and unload country all "PT", version at or above the threshold,
                            // blank ATDocCodeID, and a document date on or after the start date,
                            // compared as strings.
                            if (dr["MPais_Mov"].ToString().Equals("PT"))
                            {
                                if (dr["MPais_Carga"].ToString().Equals("PT"))
                                {
                                    if (dr["MPais_Descarga"].ToString().Equals("PT"))
                                    {
                                        if (dr["MVersaoAPP"].ToString().CompareTo("000400000234") >= 0)
                                        {
                                            if (dr["MATDocCodeID"].ToString().Trim().Length == 0)
                                            {
                                                if (dr["Data"].ToString().CompareTo(sDataCodATransp) >= 0)
                                                {
                                                    if (noPermiteImpSemCodigoAT == 1)
                                                    {
                                                        tipoPerg = "p";
                                                        msg = "Não pode imprimir este documento porque não tem o código atribuido pela AT  (Finanças)\r\nPor favor contacte o seu administrador.";
                                                    }
                                                    else
                                                    {
                                                        // With ignoraAvisos set, the warning case leaves msg
                                                        // empty and printing goes on.
                                                        if (ignoraAvisos == false)
                                                        {
                                                            tipoPerg = "i";
                                                            msg = "Não deve imprimir este documento porque não tem o código atribuido pela AT  (Finanças)";
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        dr.Close();


                        // A non-empty message means one of the two cases above applied. The
                        // exception message then starts with "exp_" or "exi_", matching the
                        // tipoPerg value.
                        if (msg.Trim().Length > 0)
                        {
                            throw new Exception(msg);
                        }

                    }

                }
                #endregion Verifica Codigo AT


                #region Verifica HASH_ELSIF
                if (ano.CompareTo("2011") >= 0)
                {
                    // tipoPerg is reset so that a hash failure is always reported as blocking. The
                    // call also clears msg through its ref parameter, so the later msg checks only
                    // see messages from their own checks.
                    tipoPerg = "p";

                    if (VerificaHash_ELSIF(conn,tipo, numero, ano, ref msg) == false)
                    {
                        throw new Exception(msg);
                    }
                }
                #endregion Verifica HASH_ELSIF


                #region Verifica ‘IvaTaxaIseSemMotivo’
                // Unclassified documents and the "RC" and "RG" classifications skip both the VAT
                // exemption check and the copy check.
                if (tipoMovClassifica.Equals("") == false && tipoMovClassifica.Equals("@@@") == false
                    && tipoMovClassifica.Equals("RC") == false
                    && tipoMovClassifica.Equals("RG") == false)
                {
                    strSQLb = new StringBuilder();

                    strSQLb.AppendLine(
                        "Select TabIva1,TabIva2,TabIva3,TabIva4,TabIva5,TabIva6,");
                    strSQLb.AppendLine(
                        "TaxIva1,TaxIva2,TaxIva3,TaxIva4,TaxIva5,TaxIva6,");
                    strSQLb.AppendLine(
                        "TabIva1MotivoIse,TabIva2MotivoIse,TabIva3MotivoIse,TabIva4MotivoIse,TabIva5MotivoIse,TabIva6MotivoIse,");
                    strSQLb.AppendLine(
                        "MImpselo=IsNull(Impselo,0) ");
                    strSQLb.Append(
                        "from ");
                    // MEstado is filled only by the signature branch. For an annulled document it
                    // switches this query to the Log_ table; if that branch did not run, the main
                    // table is always used.
                    if (MEstado.Equals("A"))
                    {
                        strSQLb.Append("Log_");
                    }

                    if (modulo.Equals("CL") || modulo.Equals("FC"))
                    {
                        strSQLb.Append("MovCliente ");
                    }
                    else if (modulo.Equals("FO") || modulo.Equals("FF"))
                    {
                        strSQLb.Append("MovFornece ");

                    }
                    strSQLb.AppendLine("With (NoLock) ");
                    strSQLb.Append(
                        "where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");

                    objcmdsql.CommandText = strSQLb.ToString();

                    SqlDataReader dr = objcmdsql.ExecuteReader();
                    if (dr.Read())
                    {
                        // The alias is MImpselo; the reader's column lookup falls back to a
                        // case-insensitive match, so "MImpSelo" still finds it. Documents with
                        // stamp duty skip the exemption check.
                        if (MainMod.drdecimal(dr["MImpSelo"]) == 0)
                        {

                            // When no VAT table is set on any of the six lines, only the first
                            // line's exemption motive is required.
                            if (dr["TabIva1"].ToString().Trim().Equals("") &&
                                dr["TabIva2"].ToString().Trim().Equals("") &&
                                dr["TabIva3"].ToString().Trim().Equals("") &&
                                dr["TabIva4"].ToString().Trim().Equals("") &&
                                dr["TabIva5"].ToString().Trim().Equals("") &&
                                dr["TabIva6"].ToString().Trim().Equals(""))
                            {
                                if (dr["TabIva1MotivoIse"].ToString().Trim().Equals(""))
                                {
                                    tipoPerg = "p";
                                    msg =
                                        "Não definiu o motivo de isenção do IVA!\r\nPreencha este motivo no BackOffice do WelraNor";
                                }
                            }

                            else
                            {
                                // Otherwise each line with a VAT table and a zero rate must have a
                                // motive. For example, with TabIva2 set, TaxIva2 = 0 and
                                // TabIva2MotivoIse blank, the message is set at lin = 2 and the
                                // loop stops.
                                for (int lin = 1; lin <= 6; lin++)
                                {
                                    if (dr[string.Format("TabIva{0}", lin)].ToString().Trim().Equals("") == false
                                        &&
                                        MainMod.drdecimal(dr[string.Format("TaxIva{0}", lin)]) == 0)
                                    {
                                        if (dr[string.Format("TabIva{0}MotivoIse", lin)].ToString().Trim().Equals(""))
                                        {
                                            tipoPerg = "p";
                                            msg =
                                                "Não definiu o motivo de isenção do IVA!\r\nPreencha este motivo no BackOffice do WelraNor";
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                    }
                    dr.Close();

                    if (msg.Trim().Length > 0)
                    {
                        throw new Exception(msg);
                    }

                    // The copy check always reads the main table, even for annulled documents.
                    strSQLb = new StringBuilder();

                    strSQLb.AppendLine(
                        "Select SerieRecuperado,NumeroRecuperado,Utilizador,Hash,HashControl,VersaoApp,Hash_Elsif,NotaCertificacao ");

                    if (modulo.Equals("CL") || modulo.Equals("FC"))
                    {
                        strSQLb.AppendLine("from MovCliente With (NoLock) ");
                    }
                    else if (modulo.Equals("FO") || modulo.Equals("FF"))
                    {
                        strSQLb.AppendLine("from MovFornece With (NoLock) ");
                    }

                    strSQLb.AppendLine(
                        "Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");

                    objcmdsql.CommandText = strSQLb.ToString();

                    dr = objcmdsql.ExecuteReader();
                    if (dr.Read())
                    {
                        // Printing is refused only when the user is "00", every signature and
                        // recovery field is empty, and the certification note equals the exact
                        // text given. All seven conditions must hold.
                        if (dr["Utilizador"].ToString().Equals("00"))
                        {

                            if (dr["VersaoApp"].ToString().Equals(""))
                            {
                                if (dr["Hash"].ToString().Equals(""))
                                {
                                    if (MainMod.drint(dr["HashControl"]) == 0)
                                    {
                                        if (dr["Hash_Elsif"].ToString().Equals(""))
                                        {
                                            if (dr["SerieRecuperado"].ToString().Equals(""))
                                            {
                                                if (dr["NumeroRecuperado"].ToString().Equals(""))
                                                {
                                                    if (dr["NotaCertificacao"].ToString().Equals("Cópia do documento original"))
                                                    {
                                                        tipoPerg = "p";
                                                        msg =
                                                            "Não pode imprimir este documento porque não foi gerado a partir do WelraNor!";
                                                    }

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    dr.Close();


                    if (msg.Trim().Length > 0)
                    {
                        throw new Exception(msg);
                    }
                }
                #endregion Verifica ‘IvaTaxaIseSemMotivo’


                #region Verifica QR-Code
                // The QR code check runs only when the QRCode field read earlier is empty. That
                // field is read only in the signature branch, so for other types it is always
                // empty and the check always runs.
                if (QRCode.Trim().Length == 0)
                {
                    if (QRCode_Check(tipo, numero, ano, conn, null, conn,false)==false)
                    {
                        tipoPerg = "p";
                        msg = "Não pode imprimir este documento porque não foi gerado o QR-Code!";
                        throw new Exception(msg);
                        
                    }
                }
                #endregion Verifica QR-Code

                // This is reached only when every check above passed, since each failure throws.
                funcRes = true;
            }
            catch (Exception ex)
            {
                // Every failure, including errors thrown by the called checks, is rethrown with
                // the prefix. For example, tipoPerg "p" and message "X" give "exp_X", and a
                // missing AT code in warning mode gives "exi_Não deve imprimir…".
                throw new Exception(string.Format("ex{0}_{1}", tipoPerg, ex.Message));
            }
            finally
            {
                objcmdsql.Dispose();
            }


            return funcRes;
        }
        #endregion Assinatura de Documentos
	}
}
