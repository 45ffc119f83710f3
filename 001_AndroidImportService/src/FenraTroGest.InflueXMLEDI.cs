/*
 * Builds an EDI XML file for one commercial document, identified by tipo, numero and ano, and
 * saves it in the folder configured in EDI_Config. The single method first reads the EDI settings,
 * the company data and the movement type. It then reads the document header, its EDI_MovTerceiro
 * row, its DadosTransporte row and its MovProduto lines. From these it emits one of two trees: a
 * DeliveryNote tree when the type's CodigoEDI starts with GRM, or an Invoice tree with per-line
 * taxes, a tax summary and totals. Queries on the caller's connection run inside the caller's
 * transaction, while the secondary lookups go through a clone of connRead that is opened here and
 * closed in the finally block. The finished XML is saved under a name built from tipo, ano and
 * numero, and it is also returned as a string.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Xml;
using System.IO;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// The two out parameters return the saved file's full path and its XML text, and both stay
        /// empty unless the save at the end succeeds. tipo, numero and ano reach every query as
        /// VarChar parameters, so a numeric year or number is compared as text. Any failure stops
        /// the method with an exception, and no file is written. This includes a movement type with
        /// no EDI classification, a document for which no root element was built, and a target file
        /// reported as locked.
        /// </summary>
        public void GerarFicheiro_Influe_XML_EDI(SqlConnection connRead, SqlConnection conn, SqlTransaction trans,
                                                string tipo, string numero, string ano, out string out_xmlfilename, out string out_xmlfile_string)
        {
            // This is the one document the whole method builds. Every addElementWithValue call
            // below receives it together with a parent element, and the element that call returns
            // becomes the parent for the next level down.
            XmlDocument DocumentoXML = new XmlDocument();
            XmlElement mainNode, nodeHeader, node, nodeMessageReferences, nodeMessageID, nodeMessageDate, nodeMessageSender, nodeMessageReceiver, nodeInvoiceType, nodeCurrencyCode, nodeInvoiceNumber, nodeInvoiceDate, nodeSerie;
            XmlElement nodeInvoiceDueDate, nodePaymentConditions, nodeDiscount, nodeDiscountType, nodePercentage, nodeMonetaryAmount, nodeDiscountMonetaryAmount, nodeDiscountCurrency;
            XmlElement nodeInvoiceReferences, nodeBuyersOrderNumber, nodeBuyersOrderDate, nodeOriginalInvoiceNumber, nodeOriginalInvoiceDate, nodeHashControl, nodeCertificateNumber;
            XmlElement nodeSendByEmail, nodeStructuredInvoice, nodeATCUD, nodeQRCodeContent;
            XmlElement nodeBuyerIdentifier, nodeBuyerInternalID, nodeBuyerName, nodeBuyerStreet, nodeBuyerCity, nodeBuyerPostalCode, nodeBuyerCountryCode, nodeBuyerDepartmentName, nodeBuyerTaxNumber, nodeBuyerCommercialRegistrationNumber;
            XmlElement nodeSupplierIdentifier, nodeSupplierInternalID, nodeSupplierName, nodeSupplierStreet, nodeSupplierCity, nodeSupplierPostalCode, nodeSupplierCountryCode;
            XmlElement nodeSupplierTelephone, nodeSupplierFax, nodeSupplierElectronicMail, nodeSupplierLanguage, nodeSupplierTaxNumber, nodeSupplierCommercialRegistrationNumber, nodeSupplierCapitalAmountValue, nodeSupplierCapitalCurrencyCoded;


            XmlElement nodeInvoiceToIdentifier, nodeInvoiceToInternalID, nodeInvoiceToName, nodeInvoiceToAddress, nodeInvoiceToStreet, nodeInvoiceToCity, nodeInvoiceToPostalCode, nodeInvoiceToCountryCode, nodeInvoiceToTaxNumber;
            XmlElement nodeDeliverToParty, nodeDeliverToIdentifier, nodeDeliverToName, nodeDeliverToAddress, nodeDeliverToStreet, nodeDeliverToCity, nodeDeliverToState, nodeDeliverToPostalCode, nodeDeliverToCountryCode, nodeDeliverToTaxNumber;
            XmlElement nodeLoadingLocation, nodeLoadingDate, nodeDeliveryLocation, nodeDeliveryDate, nodeTransportID;
            XmlElement nodeFreeTextType, nodeFreeTextValue;

            XmlElement nodeLineNumber;
            XmlElement nodeStandardProductCode, nodeBuyersProductCode, nodeSuppliersProductCode, nodeProductDescription;
            XmlElement nodeUnitOfMeasure, nodeUOMCoded, nodeUOMCodedOther, nodeBaseQuantityValue;
            XmlElement nodePackQuantityValue, nodePackUOMCoded, nodePackSize;
            XmlElement nodeGrossUnitPricePriceValue, nodeGrossUnitPriceCurrencyCoded;
            XmlElement nodeNetUnitPricePriceValue, nodeNetUnitPriceCurrencyCoded;
            XmlElement nodeDiscountAndCharge, nodeDiscountLineType, nodeDiscountLineAmountValue, nodeDiscountLineCurrencyCoded;
            XmlElement nodeLineTaxType, nodeLineTaxTypeCoded, nodeLineTaxTypeCodedOther, nodeLineTaxSubTypeCoded, nodeLineTaxRate, nodeLineTaxAmountValue, nodeLineTaxCurrency, nodeLineTaxCurrencyCoded;
            XmlElement nodeLineTaxAmountCurrencyCoded, nodeLineTaxFreeTextType, nodeLineTaxFreeTextValue;
            XmlElement nodeLineTotalNetAmountAmountValue, nodeLineTotalNetAmountCurrency, nodeLineTotalNetAmountCurrencyCoded;
            XmlElement nodeLineTotalGrossAmountAmountValue, nodeLineTotalGrossAmountCurrency, nodeLineTotalGrossAmountCurrencyCoded;
            XmlElement nodeBatchNumber, nodeBatchExpiryDate, nodeFreeText2TextType, nodeFreeText2TextValue;

            XmlElement nodeNumberOfLines;
            XmlElement nodeTaxSummary, nodeTax, nodeTaxType, nodeTaxTypeCoded, nodeTax1CL, nodeTaxRate, nodeTaxableAmount, nodeMonetaryAmount2, nodeAmountValue, nodeCurrency2, nodeCurrencyCoded2, nodeTaxAmount, nodeAmountValue2, nodeCurrency3, nodeCurrencyCoded3, nodeFreeText3, nodeText3, nodeFreeTextType3, nodeFreeTextValue3, nodeFreeText3_MotIse, nodeText3_1, nodeFreeTextType3_1, nodeFreeTextValue3_1, nodeText3_2, nodeFreeTextType3_2, nodeFreeTextValue3_2;
            XmlElement nodeInvTotalGrossAmountAmountValue, nodeInvTotalGrossAmountCurrencyCoded, nodeInvTotalDiscountAmountAmountValue, nodeInvTotalDiscountAmountCurrencyCoded;
            XmlElement nodeInvTotalNetAmountAmountValue, nodeInvTotalNetAmountCurrencyCoded;
            XmlElement nodeInvTotalWithholdingTaxAmountValue, nodeInvTotalWithholdingTaxCurrencyCoded;
            XmlElement nodeInvTotalTaxableAmountAmountValue, nodeInvTotalTaxableAmountCurrencyCoded;
            XmlElement nodeInvTotalTaxAmountAmountValue, nodeInvTotalTaxAmountCurrencyCoded;
            XmlElement nodeInvTotalEnvironmentalTaxAmountAmountValue, nodeInvTotalEnvironmentalTaxAmountCurrencyCoded;
            XmlElement nodeInvTotalPayableAmountAmountValue, nodeInvTotalPayableAmountCurrencyCoded;

            int ConverterEANtoGLN = 0;

            // This is the file name without extension. It is set only after the header,
            // EDI_MovTerceiro and DadosTransporte rows have all been found, so it stays empty when
            // any of those lookups comes back with no row.
            string FactxInterno = "";

            // This counts the MovProduto rows in the line loop. The running count becomes each
            // line's LineNumber, and the final count becomes NumberOfLines in the summary.
            int contaLinhasDoc = 0;

            // These company fields are filled from the first ParamGeral row. When that table is
            // empty they stay as empty strings. The delivery-note branch writes them
            // unconditionally, while the invoice branch skips several of them when they are blank.
            string NomeEmpresa = "", NifEmpresa = "", MoradaEmpresa = "", LocalidadeEmpresa = "", CodPostEmpresa = "", PaisEmpresa = "";
            string FaxEmpresa = "", TelefoneEmpresa = "", EmailEmpresa = "", RegistoComercialNumero = ""; string CapitalSocial = "";
            decimal CapitalSocialMonetary = 0;
            string RegistoComercialNumero_EDI = "", RegistoComercialLocal_EDI = "";
            string PastaEnvioXML = "";

            // This comes from EDI_Config. It serves as MessageSender and as the Supplier party
            // Identifier in both output formats.
            string CodigoEAN = "";
            // This is the EDI classification of tipo, as returned by TipoDocumento_INFLUE_XML. If
            // it is still blank after the TabTipoMov lookup, the method throws before any XML is
            // built. In the invoice branch the value "Other" adds three extra Other codes.
            string ID_EDI_Tipo = "";
            int ExportaNumeroComposto = 0;

            // This is the order number taken from a MovProduto line of the document. It keys both
            // the CliMovEnc lookup and the EDI_MovEnc fallback for the delivery location. When no
            // line carries an order number it stays empty, and those lookups then run with an
            // empty parameter.
            string EncomendaNumero = "";
            string EncomendaDataPedido = "";
            // These are filled only when the CliMovEnc row's Origem is exactly "EDI". A non-empty
            // EmpresaNumeroPedido takes precedence over the EDI_MovTerceiro order reference in
            // both output formats.
            string EmpresaNumeroPedido = "";
            string EmpresaDataPedido = "";

            // In the invoice branch this receives the Data column of the linked document found in
            // Atribui. It is then passed to Wellenor_GetNumDocAT_ and written, with a time suffix,
            // as OriginalInvoiceDate.
            string NumDocAT = "";

            // AT_Numero receives the linked document's Num column and AT_Data its Ano column. Only
            // AT_Numero is passed on, as the third argument of Wellenor_GetNumDocAT_.
            string AT_Numero = "";
            string AT_Data = "";
            string AT_Versao = "";
            string AT_Certificado = "";

            string TipoDocumento = "";
            string TipoMov = "";
            // This flag selects the output format. It is true when the movement type's CodigoEDI
            // begins with GRM, and then a DeliveryNote tree is built. It is false otherwise, and
            // an Invoice tree is built.
            bool DifIVA = false;
            string TipoMovCliFor = "";

            string NumDoc = "";

            // This holds the prompt-payment discount amount. It is computed from the header's
            // TotalDoc and DescontoPP only when DescontoPP is positive.
            decimal Factor = 0;

            string AlternateDocType = "";
            // This is a scratch string for trimmed column values that decide whether an optional
            // element is written. Each use assigns it immediately before the test. The one
            // exception is the tax summary, which deliberately reuses it after other elements are
            // added.
            string Auxiliar = "";

            // Unidades do equipamento de movimentação de cargas
            string TEC_UnidadesCargaAuxiliar = ";BG;BX;CLT;CMT;CS;CT;DMT;EA;GRM;HLT;INH;KGM;KTM;LTR;MGM;MLT;MMT;MTR;PA;PB;PCE;PF;PK;PR;PX;RO;SA;TNE;";

            //
            out_xmlfilename = "";
            // Both out parameters get a value up front, so they are assigned on every path. They
            // receive real values only after DocumentoXML.Save succeeds.
            out_xmlfile_string = "";

            //
            object[,] impostos = new object[21, 8];

            // Cloning a SqlConnection gives a new, closed connection with the same connection
            // string. It is opened next and is closed and disposed in the finally block. Because
            // it is a separate connection, commands on it are not enlisted in trans.
            SqlConnection connAux = (SqlConnection)((ICloneable)connRead).Clone();
            try
            {
                // From here on, any exception still reaches the finally block, so connAux is
                // released on every exit path.
                connAux.Open();

                SqlDataReader Tab = null;
                DataTable TmpDtConfig = new DataTable();
                DataTable TmpDt = new DataTable();
                SqlCommand com = new SqlCommand();
                SqlCommand com_x = new SqlCommand();

                // There are two command objects. com runs on conn inside the caller's transaction
                // and is used for the main reads. com_x runs on connAux without a transaction and
                // is used for side lookups, so a com_x reader can be open while com's results are
                // being consumed.
                com.Connection = conn;
                com_x.Connection = connAux;
                com.Transaction = trans;

                // Only the first EDI_Config row is used. Its CriarProduto column is not copied
                // into a variable here: TmpDtConfig is kept and read again for every product line
                // that has no EDI_Produtos row.
                com.CommandText = " Select RegistoComercial_Local,RegistoComercial_Numero,CodigoEAN, PastaEnvioXML, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";
                SqlDataAdapter da = new SqlDataAdapter(com);
                da.Fill(TmpDtConfig);
                DataRow rr;
                // When EDI_Config has no row, the folder and EAN stay empty and
                // ExportaNumeroComposto stays 0.
                if (TmpDtConfig.Rows.Count > 0)
                {
                    rr = TmpDtConfig.Rows[0];
                    PastaEnvioXML = rr["PastaEnvioXML"].ToString();

                    CodigoEAN = rr["CodigoEAN"].ToString();
                    ExportaNumeroComposto = MainMod.drint(rr["ExportaNumeroComposto"]);
                    RegistoComercialNumero_EDI = rr["RegistoComercial_Numero"].ToString();
                    RegistoComercialLocal_EDI = rr["RegistoComercial_Local"].ToString();
                }

                com.CommandText = " Select NomeEmpresa,FaxEmpresa,TelefoneEmpresa,EmailEmpresa,ContribuinteEmpresa,MoradaEmpresa,LocalidadeEmpresa,CodPostEmpresa,PaisEmpresa,RegistoComercial,CapitalSocial from ParamGeral With (NoLock) ";
                SqlDataAdapter da1 = new SqlDataAdapter(com);
                da1.Fill(TmpDt);
                // Only the first ParamGeral row is read; any further rows are ignored.
                if (TmpDt.Rows.Count > 0)
                {
                    rr = TmpDt.Rows[0];
                    NomeEmpresa = rr["NomeEmpresa"].ToString();
                    NifEmpresa = rr["ContribuinteEmpresa"].ToString();
                    MoradaEmpresa = rr["MoradaEmpresa"].ToString();
                    LocalidadeEmpresa = rr["LocalidadeEmpresa"].ToString();
                    CodPostEmpresa = rr["CodPostEmpresa"].ToString();
                    PaisEmpresa = rr["PaisEmpresa"].ToString();
                    FaxEmpresa = rr["FaxEmpresa"].ToString();
                    TelefoneEmpresa = rr["TelefoneEmpresa"].ToString();
                    EmailEmpresa = rr["EmailEmpresa"].ToString();
                    RegistoComercialNumero = rr["RegistoComercial"].ToString();
                    // CapitalSocial is the text form, with two decimals and "." as separator. The
                    // XML uses the raw decimal CapitalSocialMonetary instead.
                    CapitalSocial = MainMod.FDNum(MainMod.drdecimal(rr["CapitalSocial"]), 2, ".", "");
                    CapitalSocialMonetary = MainMod.drdecimal(rr["CapitalSocial"]);
                }

                // Verificar se é um documento para importar
                com.Parameters.Clear();
                // This reads AfectaCli and CodigoEDI of the movement type. The reader Tab must be
                // closed before com runs again, because a SqlConnection without MARS allows only
                // one open reader at a time.
                com.CommandText = "Select AfectaCli,CodigoEDI from TabTipoMov With (noLock) Where Codigo=@tipo";
                com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                Tab = com.ExecuteReader();
                if (Tab.Read())
                {
                    // TipoDocumento_INFLUE_XML is given connAux rather than conn. Any query it
                    // runs therefore does not collide with the reader still open on conn.
                    ID_EDI_Tipo = TipoDocumento_INFLUE_XML(connAux, tipo);
                    TipoMovCliFor = Tab["AfectaCli"].ToString();
                    AlternateDocType = Tab["CodigoEDI"].ToString().Trim();
                    // Math.Min keeps Substring inside the string. A code "GR" yields "GR" and an
                    // empty code yields "", and neither equals GRM, so a code shorter than three
                    // characters always leads to the invoice branch.
                    if (AlternateDocType.Substring(0, Math.Min(3, AlternateDocType.Length)).Equals("GRM"))
                    {
                        DifIVA = true;
                    }
                }
                Tab.Close();
                // A blank classification covers two cases: TabTipoMov has no row for tipo, or
                // TipoDocumento_INFLUE_XML returned blank. When the check passes, QRCode_Check
                // runs next on both connections with false as its last argument, and any exception
                // it raises stops the method before the XML is built.
                if (ID_EDI_Tipo.Trim().Length == 0)
                {
                    connAux.Close();
                    connAux.Dispose();
                    throw new Exception(String.Format("Tipo de Movimento sem classificação para EDI! "));
                }

                // Verificar o MAC do doc.
                QRCode_Check(tipo, numero, ano, conn, trans, connAux, false);

                //
                if (DifIVA)
                {
                    // This starts the delivery-note branch. The document is written only if a
                    // MovCliente header, an EDI_MovTerceiro row and a DadosTransporte row all
                    // exist. If any one is missing, DocumentoXML stays empty and the reload near
                    // the end fails.
                    com.Parameters.Clear();
                    // "top 1" without ORDER BY takes whichever line with a non-empty NumEncomenda
                    // the server returns first. It only matters when the lines reference different
                    // orders.
                    com.CommandText = "Select top 1 NumEncomenda from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(NumEncomenda,'')<>''";
                    com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    Tab = com.ExecuteReader();
                    if (Tab.Read())
                    {
                        EncomendaNumero = Tab["NumEncomenda"].ToString();
                    }
                    Tab.Close();
                    //
                    com.Parameters.Clear();
                    // The format string has no placeholder, so the command text is the literal as
                    // written, and the order is matched only through @numenc.
                    com.CommandText = String.Format("Select * from CliMovEnc With (NoLock) where numenc=@numenc ", NumDoc);
                    com.Parameters.Add("@numenc", SqlDbType.VarChar).Value = EncomendaNumero;
                    Tab = com.ExecuteReader();
                    if (Tab.Read())
                    {
                        // DataPedido is the default. For an EDI-origin order, a non-blank
                        // OrigemData replaces it, and a non-blank result gets "T00:00:00"
                        // appended. For example, "20/05" becomes "20/05T00:00:00". For other
                        // origins the raw DataPedido is kept but never written, because
                        // EmpresaNumeroPedido then stays empty.
                        EmpresaDataPedido = Tab["DataPedido"].ToString();
                        if (Tab["Origem"].ToString().Equals("EDI"))
                        {
                            EmpresaNumeroPedido = Tab["OrigemNumero"].ToString();
                            if (Tab["OrigemData"].ToString().Trim().Length > 0)
                            {
                                EmpresaDataPedido = Tab["OrigemData"].ToString();
                            }
                            if (EmpresaDataPedido.Trim().Length > 0)
                            {
                                EmpresaDataPedido = String.Format("{0}T00:00:00", EmpresaDataPedido);
                            }
                        }
                    }
                    Tab.Close();
                    //
                    DataTable TmpDtMov = new DataTable();
                    DataRow rrEdiMov;
                    com.Parameters.Clear();
                    // The header row replaces the config row in rr. From this point rr always
                    // refers to the MovCliente header.
                    com.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    SqlDataAdapter da2 = new SqlDataAdapter(com);
                    da2.Fill(TmpDtMov);
                    if (TmpDtMov.Rows.Count > 0)
                    {
                        rr = TmpDtMov.Rows[0];
                        //
                        DataTable TmpDtEdiMov = new DataTable();
                        //
                        com.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        // This command still carries @tipo, @numero and @ano from the MovCliente
                        // query, so changing only CommandText is enough for the EDI_MovTerceiro
                        // read.
                        SqlDataAdapter da9 = new SqlDataAdapter(com);
                        da9.Fill(TmpDtEdiMov);
                        if (TmpDtEdiMov.Rows.Count > 0)
                        {
                            rrEdiMov = TmpDtEdiMov.Rows[0];
                            // Transporte
                            DataTable TmpDtTrans = new DataTable();
                            //
                            com.Parameters.Clear();
                            // The parameters are cleared and added again with the same values.
                            // This keeps the DadosTransporte query independent of what the
                            // previous command left behind.
                            com.CommandText = "Select * from DadosTransporte With (NoLock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                            com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                            com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                            com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                            SqlDataAdapter da3 = new SqlDataAdapter(com);
                            da3.Fill(TmpDtTrans);
                            if (TmpDtTrans.Rows.Count > 0)
                            {
                                // From here the delivery note is built. FactxInterno combines
                                // tipo, ano, tipo again and numero: tipo "GR", ano "2020" and
                                // numero "15" give "GR_2020GR15". ClienteEAN is read from
                                // EDI_Clientes for the header's customer code and becomes
                                // MessageReceiver and the buyer's and invoice-to Identifier.
                                DataRow rrTrans = TmpDtTrans.Rows[0];
                                EncomendaDataPedido = "";
                                //
                                FactxInterno = String.Format("{0}_{1}{0}{2}", tipo, ano, numero);
                                //
                                ConverterEANtoGLN = MainMod.drint(ResultaCampo("EDI_Clientes", "ConverterEANtoGLN", "Cliente", rr["Codigo"].ToString(), "", connAux));
                                //
                                String ClienteEAN = ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rr["Codigo"].ToString(), "", connAux).ToString();
                                //
                                DocumentoXML.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                                // Main Node
                                mainNode = DocumentoXML.CreateElement("DeliveryNote");
                                // The root is appended while the document has no other child, so
                                // it becomes the document element. The XML declaration is inserted
                                // in front of it only at the end.
                                DocumentoXML.AppendChild(mainNode);
                                // fim Main Node
                                // DeliveryNoteHeader
                                XmlElement nodeDeliveryNoteHeader = addElementWithValue(DocumentoXML, "DeliveryNoteHeader", null, mainNode);
                                // Schema
                                XmlElement nodeSchema = addElementWithValue(DocumentoXML, "Schema", null, nodeDeliveryNoteHeader);
                                // The delivery-note schema version is the fixed text "2.6". The
                                // invoice branch writes "3.16" instead.
                                addElementWithValue(DocumentoXML, "Version", "2.6", nodeSchema);
                                // Message References
                                nodeMessageReferences = addElementWithValue(DocumentoXML, "MessageReferences", null, nodeDeliveryNoteHeader);
                                // MessageID and DeliveryNoteNumber both carry the header's
                                // NumDocAT. Dates are made by appending "T00:00:00" to the
                                // column's string form without parsing it, so their format depends
                                // entirely on how Data converts to text.
                                addElementWithValue(DocumentoXML, "MessageID", rr["NumDocAT"], nodeMessageReferences);
                                addElementWithValue(DocumentoXML, "MessageDate", String.Format("{0}T00:00:00", rr["Data"]), nodeMessageReferences);
                                addElementWithValue(DocumentoXML, "MessageSender", CodigoEAN, nodeMessageReferences);
                                addElementWithValue(DocumentoXML, "MessageReceiver", ClienteEAN, nodeMessageReferences);
                                // DeliveryNote
                                addElementWithValue(DocumentoXML, "DeliveryNoteNumber", rr["NumDocAT"], nodeDeliveryNoteHeader);
                                XmlElement nodeDeliveryNoteType = addElementWithValue(DocumentoXML, "DeliveryNoteType", null, nodeDeliveryNoteHeader);
                                addElementWithValue(DocumentoXML, "DeliveryNoteTypeCoded", ID_EDI_Tipo, nodeDeliveryNoteType);
                                addElementWithValue(DocumentoXML, "DeliveryNoteDate", String.Format("{0}T00:00:00", rr["Data"]), nodeDeliveryNoteHeader);
                                // DeliveryNoteReferences
                                XmlElement nodeDeliveryNoteReferences = addElementWithValue(DocumentoXML, "DeliveryNoteReferences", null, nodeDeliveryNoteHeader);
                                // BuyersOrderNumber is chosen in this order: the EDI order number
                                // from CliMovEnc first, then EDI_MovTerceiro.RefNumeroEncomenda.
                                // If both are blank, an empty BuyersOrderNumber element is still
                                // written, unlike in the invoice branch, where the element is
                                // omitted.
                                Auxiliar = EmpresaNumeroPedido.Trim();
                                if (!Auxiliar.Equals(""))
                                {
                                    addElementWithValue(DocumentoXML, "BuyersOrderNumber", Auxiliar, nodeDeliveryNoteReferences);
                                }
                                else
                                {
                                    Auxiliar = rrEdiMov["RefNumeroEncomenda"].ToString().Trim();
                                    if (!Auxiliar.Equals(""))
                                    {
                                        addElementWithValue(DocumentoXML, "BuyersOrderNumber", Auxiliar, nodeDeliveryNoteReferences);
                                    }
                                    else
                                    {
                                        addElementWithValue(DocumentoXML, "BuyersOrderNumber", "", nodeDeliveryNoteReferences);
                                    }
                                }
                                addElementWithValue(DocumentoXML, "HashControl", rr["HashControl"], nodeDeliveryNoteReferences);
                                // CertificateNumber is a fixed literal in both branches. It is not
                                // taken from AT_Certificado.
                                addElementWithValue(DocumentoXML, "CertificateNumber", "0365/AT", nodeDeliveryNoteReferences);
                                // ATCode and ATCud are copied from the header columns ATDocCodeID
                                // and ATCUD as they are.
                                addElementWithValue(DocumentoXML, "ATCode", rr["ATDocCodeID"], nodeDeliveryNoteReferences);
                                addElementWithValue(DocumentoXML, "ATCud", rr["ATCUD"], nodeDeliveryNoteReferences);
                                // Supplier
                                XmlElement nodeSupplier = addElementWithValue(DocumentoXML, "Supplier", null, nodeDeliveryNoteHeader);
                                XmlElement nodeSupplierParty = addElementWithValue(DocumentoXML, "Party", null, nodeSupplier);
                                // The supplier is the company itself: the EAN from EDI_Config and
                                // the name and address from ParamGeral.
                                addElementWithValue(DocumentoXML, "Identifier", CodigoEAN, nodeSupplierParty);
                                addElementWithValue(DocumentoXML, "Name", NomeEmpresa, nodeSupplierParty);
                                XmlElement nodeSupplierAddress = addElementWithValue(DocumentoXML, "Address", null, nodeSupplierParty);
                                addElementWithValue(DocumentoXML, "Street", MoradaEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "City", LocalidadeEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", CodPostEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", PaisEmpresa, nodeSupplierAddress);
                                //
                                addElementWithValue(DocumentoXML, "TaxNumber", NifEmpresa, nodeSupplier);
                                addElementWithValue(DocumentoXML, "CommercialRegistrationNumber", RegistoComercialNumero, nodeSupplier);
                                // Here the capital is written as a plain value, even when it is
                                // zero. The invoice branch writes a nested MonetaryAmount, and
                                // only when the capital is positive.
                                addElementWithValue(DocumentoXML, "CapitalValue", CapitalSocialMonetary, nodeSupplier);
                                // Buyer
                                XmlElement nodeBuyer = addElementWithValue(DocumentoXML, "Buyer", null, nodeDeliveryNoteHeader);
                                XmlElement nodeBuyerParty = addElementWithValue(DocumentoXML, "Party", null, nodeBuyer);
                                // The buyer's name and address come from the MovCliente header,
                                // not from a customer master table.
                                addElementWithValue(DocumentoXML, "Identifier", ClienteEAN, nodeBuyerParty);
                                addElementWithValue(DocumentoXML, "Name", rr["Descricao"], nodeBuyerParty);
                                XmlElement nodeBuyerAddress = addElementWithValue(DocumentoXML, "Address", null, nodeBuyerParty);
                                addElementWithValue(DocumentoXML, "Street", rr["Morada"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "City", rr["Local"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rr["CodPostal"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rr["Pais"], nodeBuyerAddress);
                                // Departamento
                                Auxiliar = rrEdiMov["Departamento"].ToString().Trim();
                                // In this branch the department is written inside a second Party
                                // element under Buyer. The invoice branch uses a Department
                                // element instead.
                                if (!Auxiliar.Equals(""))
                                {
                                    XmlElement nodeBuyerDepartment = addElementWithValue(DocumentoXML, "Party", null, nodeBuyer);
                                    addElementWithValue(DocumentoXML, "DepartmentName", Auxiliar, nodeBuyerDepartment);
                                }
                                addElementWithValue(DocumentoXML, "TaxNumber", rr["Contribuinte"], nodeBuyer);
                                // Delivery
                                XmlElement nodeDelivery = addElementWithValue(DocumentoXML, "Delivery", null, nodeDeliveryNoteHeader);
                                XmlElement nodeDeliveryParty = addElementWithValue(DocumentoXML, "DeliverTo", null, nodeDelivery);
                                XmlElement nodeDeliveryPartyNode = addElementWithValue(DocumentoXML, "Party", null, nodeDeliveryParty);

                                // LocalEntregaCodigo
                                if (!rrEdiMov["CodigoLocalEntrega"].ToString().Length.Equals(0))
                                {
                                    // The delivery location Identifier is resolved in three steps:
                                    // EDI_MovTerceiro.CodigoLocalEntrega, then EDI_MovEnc for the
                                    // order number, then the literal "Geral". This test uses the
                                    // untrimmed length, so a value made only of spaces counts as
                                    // present and is written as is.
                                    addElementWithValue(DocumentoXML, "Identifier", rrEdiMov["CodigoLocalEntrega"], nodeDeliveryPartyNode);
                                }
                                else
                                {
                                    // This lookup runs on connAux through com_x, outside the
                                    // caller's transaction. If the EDI_MovEnc row exists but its
                                    // code is empty, an empty Identifier is written rather than
                                    // "Geral".
                                    com_x.Parameters.Clear();
                                    com_x.CommandText = "Select CodigoLocalEntrega from EDI_MovEnc Where Numero=@numenc";
                                    com_x.Parameters.Add("@numenc", SqlDbType.VarChar).Value = EncomendaNumero;
                                    Tab = com_x.ExecuteReader();
                                    if (Tab.Read())
                                    {
                                        addElementWithValue(DocumentoXML, "Identifier", Tab["CodigoLocalEntrega"], nodeDeliveryPartyNode);
                                    }
                                    else
                                    {
                                        addElementWithValue(DocumentoXML, "Identifier", "Geral", nodeDeliveryPartyNode);
                                    }
                                    Tab.Close();
                                }
                                // The delivery party Name comes from Descarga_Localizacao and is
                                // omitted when blank. The invoice branch uses
                                // Descarga_ArmazemDescricao for this element.
                                Auxiliar = rrTrans["Descarga_Localizacao"].ToString().Trim();
                                if (!Auxiliar.Equals(""))
                                {
                                    addElementWithValue(DocumentoXML, "Name", Auxiliar, nodeDeliveryPartyNode);
                                }
                                XmlElement nodeDeliveryPartyAddress = addElementWithValue(DocumentoXML, "Address", null, nodeDeliveryPartyNode);
                                addElementWithValue(DocumentoXML, "Street", rrTrans["Descarga_Morada"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "City", rrTrans["Descarga_Localidade"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rrTrans["Descarga_CodPostal"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rrTrans["Descarga_Pais"], nodeDeliveryPartyAddress);
                                //
                                addElementWithValue(DocumentoXML, "TaxNumber", rr["Contribuinte"], nodeDeliveryParty);

                                // The delivery date joins Data_Fim and Hora_Fim and adds seconds.
                                // A Hora_Fim of "14:30" makes the value end in "T14:30:00".
                                addElementWithValue(DocumentoXML, "DeliveryDate", String.Format("{0}T{1}:00", rrTrans["Data_Fim"], rrTrans["Hora_Fim"]), nodeDelivery);
                                // InvoiceTo
                                XmlElement nodeInvoiceTo = addElementWithValue(DocumentoXML, "InvoiceTo", null, nodeDeliveryNoteHeader);
                                XmlElement nodeInvoiceToParty = addElementWithValue(DocumentoXML, "Party", null, nodeInvoiceTo);
                                // InvoiceTo repeats the buyer's identifier, name and address.
                                addElementWithValue(DocumentoXML, "Identifier", ClienteEAN, nodeInvoiceToParty);
                                addElementWithValue(DocumentoXML, "Name", rr["Descricao"], nodeInvoiceToParty);
                                XmlElement nodeInvoiceToPartyAddress = addElementWithValue(DocumentoXML, "Address", null, nodeInvoiceToParty);
                                addElementWithValue(DocumentoXML, "Street", rr["Morada"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "City", rr["Local"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rr["CodPostal"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rr["Pais"], nodeInvoiceToPartyAddress);
                                // Free Text
                                StringBuilder sb = new StringBuilder();
                                // The five TextoLivre columns are always joined with single
                                // spaces, so four separator spaces are present even when every
                                // column is empty.
                                sb.Append(rrEdiMov["TextoLivre1"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre2"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre3"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre4"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre5"]);
                                // Observa goes on a new line only when the joined texts contain
                                // something visible. Otherwise it is appended after the four
                                // separator spaces, which stay at the start of the value.
                                Auxiliar = rr["Observa"].ToString().Trim();
                                if (Auxiliar.Length > 0)
                                {
                                    if (sb.ToString().Trim().Length > 0)
                                    {
                                        sb.Append("\r\n");
                                        sb.Append(Auxiliar);
                                    }
                                    else
                                    {
                                        sb.Append(Auxiliar);
                                    }
                                }

                                // FreeText is written only when the combined text is not blank
                                // after trimming, but the value is written untrimmed.
                                if (sb.ToString().Trim().Length > 0)
                                {
                                    addElementWithValue(DocumentoXML, "FreeText", sb.ToString(), nodeDeliveryNoteHeader);
                                }

                                // In a delivery note the lines sit inside a single
                                // DeliveryNotePackingSequence at Level "1", not directly under the
                                // root.
                                XmlElement nodeDeliveryNotePackingSequence = addElementWithValue(DocumentoXML, "DeliveryNotePackingSequence", null, mainNode);
                                addElementWithValue(DocumentoXML, "Level", "1", nodeDeliveryNotePackingSequence);
                                contaLinhasDoc = 0;
                                decimal DeliveryNoteSummaryAuxiliar = 0;
                                DataTable TmpDt_Linhas = new DataTable();
                                com.Parameters.Clear();
                                // The lines are selected by the header's Tipo, Numero and Data,
                                // not by Ano. The parameters are taken from the header row rather
                                // than from the method's arguments.
                                com.CommandText = " Select * from MovProduto with(nolock) Where Tipo=@tipo and Numero=@numero and Data=@data ";
                                com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rr["Tipo"];
                                com.Parameters.Add("@numero", SqlDbType.VarChar).Value = rr["Numero"];
                                com.Parameters.Add("@data", SqlDbType.VarChar).Value = rr["Data"];
                                SqlDataAdapter da6 = new SqlDataAdapter(com);
                                da6.Fill(TmpDt_Linhas);
                                if (TmpDt_Linhas.Rows.Count > 0)
                                {
                                    DataRow rrLinha;
                                    foreach (DataRow linha in TmpDt_Linhas.Rows)
                                    {
                                        rrLinha = linha;
                                        DataTable TmpDt_Prod = new DataTable();
                                        com.Parameters.Clear();
                                        com.CommandText = "Select * from EDI_Produtos Where Produto=@pro ";
                                        // This looks up the product's EDI data for each line. The
                                        // result decides whether a DeliveryNoteLine element is
                                        // written at all.
                                        com.Parameters.Add("@pro", SqlDbType.VarChar).Value = rrLinha["Codigo"].ToString();
                                        SqlDataAdapter da7 = new SqlDataAdapter(com);
                                        da7.Fill(TmpDt_Prod);
                                        Boolean CriarProduto = false;
                                        if (TmpDt_Prod.Rows.Count == 0)
                                        {
                                            // Auto-creation is considered only when the product
                                            // has no EDI_Produtos row and EDI_Config.CriarProduto
                                            // is 1.
                                            if (MainMod.drint(TmpDtConfig.Rows[0]["CriarProduto"]) == 1) CriarProduto = true;
                                        }
                                        if (CriarProduto)
                                        {
                                            // The product code is passed as both arguments of
                                            // Insert_EDI_Produtos, and the call uses conn.
                                            Insert_EDI_Produtos(conn, rrLinha["Codigo"].ToString(), rrLinha["Codigo"].ToString());
                                        }
                                        //
                                        contaLinhasDoc++;

                                        // The count is advanced before the product check. A line
                                        // whose product still has no EDI_Produtos row therefore
                                        // writes no element but still uses up a LineNumber and is
                                        // included in NumberOfLines. Filling the same table again
                                        // without a key appends rows, and only Rows[0] is read.
                                        da7.Fill(TmpDt_Prod);
                                        if (TmpDt_Prod.Rows.Count > 0)
                                        {
                                            DataRow rrProd;
                                            rrProd = TmpDt_Prod.Rows[0];
                                            // invoiceLine
                                            XmlElement nodeDeliveryNoteLine = addElementWithValue(DocumentoXML, "DeliveryNoteLine", null, nodeDeliveryNotePackingSequence);
                                            // LineNumber is the running count, so it can skip
                                            // values when earlier lines were left out.
                                            addElementWithValue(DocumentoXML, "LineNumber", contaLinhasDoc, nodeDeliveryNoteLine);
                                            XmlElement nodeProduct = addElementWithValue(DocumentoXML, "Product", null, nodeDeliveryNoteLine);
                                            // StandardProductCode is EDI_Produtos.Produto_EAN. The
                                            // supplier's own code follows as SuppliersProductCode.
                                            addElementWithValue(DocumentoXML, "StandardProductCode", rrProd["Produto_EAN"], nodeProduct);
                                            com_x.Parameters.Clear();
                                            // This reads the customer-specific equivalent code for
                                            // the line's product, with CliFor fixed to "C" and the
                                            // line's Terceiro. BuyersProductCode is written only
                                            // when ProdutoEquivalente is not blank. Reader_X is
                                            // closed before com_x is reused.
                                            com_x.CommandText = "Select * from EDI_ProdutosCliFor With (NoLock) where Produto=@produto and CliFor=@clifor and Terceiro=@terceiro ";
                                            com_x.Parameters.Add("@produto", SqlDbType.VarChar).Value = rrLinha["Codigo"];
                                            com_x.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                            com_x.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = rrLinha["Terceiro"];
                                            SqlDataReader Reader_X = com_x.ExecuteReader();
                                            if (Reader_X.Read())
                                            {
                                                Auxiliar = Reader_X["ProdutoEquivalente"].ToString().Trim();
                                                if (!String.IsNullOrWhiteSpace(Auxiliar))
                                                {
                                                    addElementWithValue(DocumentoXML, "BuyersProductCode", Auxiliar, nodeProduct);
                                                }
                                            }
                                            Reader_X.Close();
                                            addElementWithValue(DocumentoXML, "SuppliersProductCode", rrLinha["Codigo"], nodeProduct);
                                            addElementWithValue(DocumentoXML, "ProductDescription", rrLinha["Descricao"], nodeProduct);
                                            XmlElement nodeDeliveryQuantity = addElementWithValue(DocumentoXML, "DeliveryQuantity", null, nodeDeliveryNoteLine);
                                            XmlElement nodeQuantity = addElementWithValue(DocumentoXML, "Quantity", null, nodeDeliveryQuantity);
                                            // The quantity is QuantNormal exactly as stored, with
                                            // no conversion.
                                            addElementWithValue(DocumentoXML, "QuantityValue", rrLinha["QuantNormal"], nodeQuantity);
                                            XmlElement nodeQuantityValue = addElementWithValue(DocumentoXML, "UnitOfMeasure", null, nodeQuantity);

                                            String Unidade = rrLinha["Unidade"].ToString().Trim();
                                            // The unit is wrapped in semicolons before the search,
                                            // so only whole codes match: "KGM" finds ";KGM;",
                                            // while "KG" does not match even though it is a
                                            // prefix. The list is upper case and the search is
                                            // case-sensitive, so "kgm" and an empty unit both go
                                            // to the Other branch.
                                            if (TEC_UnidadesCargaAuxiliar.Contains(";" + Unidade + ";"))
                                            {
                                                addElementWithValue(DocumentoXML, "UOMCoded", Unidade.ToUpper(), nodeQuantityValue);
                                            }
                                            else
                                            {
                                                addElementWithValue(DocumentoXML, "UOMCoded", "Other", nodeQuantityValue);
                                                addElementWithValue(DocumentoXML, "UOMCodedOther", Unidade, nodeQuantityValue);
                                            }

                                            // Batch
                                            Auxiliar = rrLinha["Lote"].ToString().Trim();
                                            // A Batch element is written only when the line has a
                                            // non-blank Lote. The expiry date is DataValidade with
                                            // the midnight time suffix.
                                            if (!Auxiliar.Equals(""))
                                            {
                                                XmlElement nodeBatch = addElementWithValue(DocumentoXML, "Batch", null, nodeDeliveryNoteLine);
                                                addElementWithValue(DocumentoXML, "BatchNumber", Auxiliar, nodeBatch);
                                                addElementWithValue(DocumentoXML, "BatchExpiryDate", String.Format("{0}T00:00:00", rrLinha["DataValidade"]), nodeBatch);
                                            }
                                            // Free Text
                                            Auxiliar = rrLinha["ObsLinha"].ToString().Trim();
                                            if (!Auxiliar.Equals(""))
                                            {
                                                // In delivery notes, the line's ObsLinha is written
                                                // as plain FreeText text. In invoices it is wrapped
                                                // in Text, FreeTextType and FreeTextValue.
                                                addElementWithValue(DocumentoXML, "FreeText", Auxiliar, nodeDeliveryNoteLine);
                                            }
                                        }
                                    }
                                }
                                // Delivery Note Summary
                                XmlElement nodeDeliveryNoteSummary = addElementWithValue(DocumentoXML, "DeliveryNoteSummary", null, mainNode);
                                // NumberOfLines is the count of MovProduto rows read, including
                                // any rows that produced no line element.
                                addElementWithValue(DocumentoXML, "NumberOfLines", contaLinhasDoc, nodeDeliveryNoteSummary);
                                //
                            }
                        }
                    }
                }
                else
                {
                    // Documentos originais da Fatura
                    com.Parameters.Clear();
                    // This finds the Atribui link in which this document appears on either side.
                    // With "Top 1", only one link is used when several exist.
                    com.CommandText = "Select Top 1 Tipo0,Num0,Data0,Ano0,Tipo1,Num1,Data1,Ano1 from Atribui With (NoLock) where (Tipo0=@tipo and Num0=@numero and Ano0=@ano) or (Tipo1=@tipo and Num1=@numero and Ano1=@ano) ";
                    com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    Tab = com.ExecuteReader();
                    if (Tab.Read())
                    {
                        // Only tipo decides which side is taken. If this document's tipo matches
                        // Tipo0, the linked document is side 1; otherwise it is side 0. For
                        // example, with Tipo0 "FT" and Tipo1 "NC", a call with tipo "NC" takes
                        // Tipo0, Ano0, Num0 and Data0.
                        if (tipo.Equals(Tab["Tipo0"].ToString()))
                        {
                            TipoMov = Tab["Tipo1"].ToString();
                            AT_Data = Tab["Ano1"].ToString();
                            AT_Numero = Tab["Num1"].ToString();
                            NumDocAT = Tab["Data1"].ToString();
                        }
                        else
                        {
                            TipoMov = Tab["Tipo0"].ToString();
                            AT_Data = Tab["Ano0"].ToString();
                            AT_Numero = Tab["Num0"].ToString();
                            NumDocAT = Tab["Data0"].ToString();
                        }
                        AT_Versao = "1";
                        AT_Certificado = "0365/AT";
                        // This is the classification of the linked type, read through connAux. It
                        // becomes the first argument of Wellenor_GetNumDocAT_.
                        TipoDocumento = ResultaCampo("TabTipoMov", "TipoMovClassifica", "Codigo", TipoMov, "", connAux).ToString();
                    }
                    Tab.Close();

                    // Encomenda
                    com.Parameters.Clear();
                    // The order lookup matches the delivery-note branch. Here its result also
                    // feeds BuyersOrderNumber, BuyersOrderDate and the EDI_MovEnc fallback.
                    com.CommandText = "Select top 1 NumEncomenda from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(NumEncomenda,'')<>''";
                    com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    Tab = com.ExecuteReader();
                    if (Tab.Read())
                    {
                        EncomendaNumero = Tab["NumEncomenda"].ToString();
                    }
                    Tab.Close();
                    //
                    com.Parameters.Clear();
                    // The CliMovEnc date rules are the same as in the delivery-note branch.
                    // BuyersOrderDate is written only when EmpresaNumeroPedido is set.
                    com.CommandText = String.Format("Select * from CliMovEnc With (NoLock) where numenc=@numenc ", NumDoc);
                    com.Parameters.Add("@numenc", SqlDbType.VarChar).Value = EncomendaNumero;
                    Tab = com.ExecuteReader();
                    if (Tab.Read())
                    {
                        EmpresaDataPedido = Tab["DataPedido"].ToString();
                        if (Tab["Origem"].ToString().Equals("EDI"))
                        {
                            EmpresaNumeroPedido = Tab["OrigemNumero"].ToString();
                            if (Tab["OrigemData"].ToString().Trim().Length > 0)
                            {
                                EmpresaDataPedido = Tab["OrigemData"].ToString();
                            }
                            if (EmpresaDataPedido.Trim().Length > 0)
                            {
                                EmpresaDataPedido = String.Format("{0}T00:00:00", EmpresaDataPedido);
                            }
                        }
                    }
                    Tab.Close();
                    //
                    DataTable TmpDtMov = new DataTable();
                    DataRow rrEdiMov;
                    com.Parameters.Clear();
                    // The invoice is built only when the header, EDI_MovTerceiro and
                    // DadosTransporte rows all exist. If any is missing, the reload at the end
                    // fails.
                    com.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    SqlDataAdapter da2 = new SqlDataAdapter(com);
                    da2.Fill(TmpDtMov);
                    if (TmpDtMov.Rows.Count > 0)
                    {
                        rr = TmpDtMov.Rows[0];
                        //
                        DataTable TmpDtEdiMov = new DataTable();
                        //
                        com.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        // The parameters from the MovCliente query are still attached, so the
                        // EDI_MovTerceiro read matches the same document.
                        SqlDataAdapter da9 = new SqlDataAdapter(com);
                        da9.Fill(TmpDtEdiMov);
                        if (TmpDtEdiMov.Rows.Count > 0)
                        {
                            rrEdiMov = TmpDtEdiMov.Rows[0];
                            // Transporte
                            DataTable TmpDtTrans = new DataTable();
                            //
                            com.Parameters.Clear();
                            com.CommandText = "Select * from DadosTransporte With (NoLock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                            com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                            com.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                            com.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                            SqlDataAdapter da3 = new SqlDataAdapter(com);
                            da3.Fill(TmpDtTrans);
                            if (TmpDtTrans.Rows.Count > 0)
                            {
                                DataRow rrTrans = TmpDtTrans.Rows[0];
                                EncomendaDataPedido = "";
                                //
                                FactxInterno = String.Format("{0}_{1}{0}{2}", tipo, ano, numero);
                                //
                                ConverterEANtoGLN = MainMod.drint(ResultaCampo("EDI_Clientes", "ConverterEANtoGLN", "Cliente", rr["Codigo"].ToString(), "", connAux));
                                //
                                String ClienteEAN = ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rr["Codigo"].ToString(), "", connAux).ToString();
                                // FactxInterno follows the same pattern as in the delivery-note
                                // branch, and ClienteEAN again comes from EDI_Clientes for the
                                // header's customer code.
                                DocumentoXML.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                                // Main Node
                                mainNode = DocumentoXML.CreateElement("Invoice");
                                // Invoice is appended to the still-empty document and becomes its
                                // document element. Header, lines and summary are then appended to
                                // it in that order.
                                DocumentoXML.AppendChild(mainNode);
                                // invoiceHeader
                                nodeHeader = DocumentoXML.CreateElement("InvoiceHeader");
                                mainNode.AppendChild(nodeHeader);
                                // schema
                                XmlElement nodeSchema = DocumentoXML.CreateElement("Schema");
                                nodeHeader.AppendChild(nodeSchema);
                                // The invoice schema version is the fixed text "3.16".
                                addElementWithValue(DocumentoXML, "Version", "3.16", nodeSchema);
                                // Message References
                                nodeMessageReferences = DocumentoXML.CreateElement("MessageReferences");
                                nodeHeader.AppendChild(nodeMessageReferences);
                                XmlElement nodeMessageIDAux = DocumentoXML.CreateElement("MessageID");
                                nodeMessageReferences.AppendChild(nodeMessageIDAux);
                                // From ano 2021 onwards the message ID is the header's NumDocAT.
                                // For earlier years it is built as "tipo ano/numero": tipo "FT",
                                // ano "2020" and numero "15" give "FT 2020/15".
                                if (MainMod.drint(ano) >= 2021)
                                {
                                    setElementValue(nodeMessageIDAux, rr["NumDocAT"]);
                                }
                                else
                                {
                                    setElementValue(nodeMessageIDAux, String.Format("{0} {1}/{2}", tipo, ano, numero));
                                }
                                addElementWithValue(DocumentoXML, "MessageDate", String.Format("{0}T00:00:00", rr["Data"]), nodeMessageReferences);
                                addElementWithValue(DocumentoXML, "MessageSender", CodigoEAN, nodeMessageReferences);
                                addElementWithValue(DocumentoXML, "MessageReceiver", ClienteEAN, nodeMessageReferences);
                                // invoiceType
                                nodeInvoiceType = DocumentoXML.CreateElement("InvoiceType");
                                nodeHeader.AppendChild(nodeInvoiceType);
                                // When the classification is "Other", the same literal is repeated
                                // for the type, the subtype and the other-subtype codes.
                                addElementWithValue(DocumentoXML, "InvoiceTypeCoded", ID_EDI_Tipo, nodeInvoiceType);
                                if (ID_EDI_Tipo.Equals("Other"))
                                {
                                    addElementWithValue(DocumentoXML, "InvoiceTypeCodedOther", "Other", nodeInvoiceType);
                                    addElementWithValue(DocumentoXML, "InvoiceSubTypeCoded", "Other", nodeInvoiceType);
                                    addElementWithValue(DocumentoXML, "InvoiceSubTypeCodedOther", "Other", nodeInvoiceType);
                                }

                                // invoiceCurrency
                                XmlElement nodeInvoiceCurrency = addElementWithValue(DocumentoXML, "InvoiceCurrency", null, nodeHeader);
                                nodeCurrencyCode = addElementWithValue(DocumentoXML, "Currency", null, nodeInvoiceCurrency);
                                // The currency is always the literal EUR, here and in every amount
                                // below. No currency column is read.
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeCurrencyCode);
                                // invoiceReferences
                                nodeInvoiceNumber = addElementWithValue(DocumentoXML, "InvoiceNumber", rr["NumDocAT"], nodeHeader);
                                nodeInvoiceDate = addElementWithValue(DocumentoXML, "InvoiceDate", String.Format("{0}T00:00:00", rr["Data"]), nodeHeader);
                                // The series is tipo followed by ano: "FT" and "2020" give
                                // "FT2020".
                                nodeSerie = addElementWithValue(DocumentoXML, "InvoiceSerie", String.Format("{0}{1}", tipo, ano), nodeHeader);
                                nodeInvoiceDueDate = addElementWithValue(DocumentoXML, "InvoiceDueDate", String.Format("{0}T00:00:00", rr["DataVenc"]), nodeHeader);
                                com_x.Parameters.Clear();
                                // ServicesTermDate uses the DataDisposicao of any one line that
                                // has it. Without such a line it falls back to the header's Data.
                                // The query runs on connAux.
                                com_x.CommandText = "Select top 1 DataDisposicao from MovProduto With (NoLock) where  Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(DataDisposicao,'')<>''";
                                com_x.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                com_x.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                com_x.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                SqlDataReader Tab_X = com_x.ExecuteReader();
                                if (Tab_X.Read())
                                {
                                    addElementWithValue(DocumentoXML, "ServicesTermDate", String.Format("{0}T00:00:00", Tab_X["DataDisposicao"]), nodeHeader);
                                }
                                else
                                {
                                    addElementWithValue(DocumentoXML, "ServicesTermDate", String.Format("{0}T00:00:00", rr["Data"]), nodeHeader);
                                }
                                Tab_X.Close();
                                //
                                nodePaymentConditions = addElementWithValue(DocumentoXML, "PaymentConditions", null, nodeHeader);
                                // NumberOfDays is the header's CondPag as stored.
                                addElementWithValue(DocumentoXML, "NumberOfDays", rr["CondPag"], nodePaymentConditions);
                                // Desconto PP
                                decimal MonetaryAmountAuxiliar = 0;
                                // The prompt-payment discount is TotalDoc multiplied by the
                                // percentage divided by 100. With TotalDoc 1000 and DescontoPP 2,
                                // the value is 20. When the percentage is zero or negative, no
                                // Discount element is written.
                                decimal PercDescontoAuxiliar = MainMod.drdecimal(rr["DescontoPP"]);
                                if (PercDescontoAuxiliar > 0)
                                {
                                    nodeDiscount = addElementWithValue(DocumentoXML, "Discount", null, nodePaymentConditions);
                                    addElementWithValue(DocumentoXML, "DiscountType", "Pronto Pagamento", nodeDiscount);
                                    addElementWithValue(DocumentoXML, "Percentage", PercDescontoAuxiliar, nodeDiscount);
                                    nodeMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeDiscount);
                                    MonetaryAmountAuxiliar = MainMod.drdecimal(rr["TotalDoc"]);
                                    Factor = MonetaryAmountAuxiliar * (PercDescontoAuxiliar / 100);
                                    addElementWithValue(DocumentoXML, "AmountValue", Factor, nodeMonetaryAmount);
                                    nodeDiscountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeMonetaryAmount);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeDiscountCurrency);
                                }
                                // invoice references
                                nodeInvoiceReferences = addElementWithValue(DocumentoXML, "InvoiceReferences", null, nodeHeader);
                                // An EDI-origin order supplies both the number and the date.
                                // Otherwise, only a non-blank RefNumeroEncomenda is written,
                                // without a date. If neither exists, no BuyersOrderNumber element
                                // appears.
                                if (!String.IsNullOrWhiteSpace(EmpresaNumeroPedido))
                                {
                                    addElementWithValue(DocumentoXML, "BuyersOrderNumber", EmpresaNumeroPedido, nodeInvoiceReferences);
                                    addElementWithValue(DocumentoXML, "BuyersOrderDate", EmpresaDataPedido, nodeInvoiceReferences);
                                }
                                else
                                {
                                    Auxiliar = rrEdiMov["RefNumeroEncomenda"].ToString().Trim();
                                    if (!String.IsNullOrWhiteSpace(Auxiliar))
                                    {
                                        addElementWithValue(DocumentoXML, "BuyersOrderNumber", Auxiliar, nodeInvoiceReferences);
                                    }
                                }
                                // Faultura Retificativa
                                if (!String.IsNullOrWhiteSpace(TipoMov))
                                {
                                    // An original-invoice reference is written only when Atribui
                                    // linked this document to another one. The linked type is
                                    // classified with the same helper used for ID_EDI_Tipo.
                                    XmlElement nodeOriginalInvoiceType = addElementWithValue(DocumentoXML, "OriginalInvoiceType", null, nodeInvoiceReferences);
                                    addElementWithValue(DocumentoXML, "InvoiceTypeCoded", TipoDocumento_INFLUE_XML(connAux, TipoMov), nodeOriginalInvoiceType);
                                    // The reference number is computed by Wellenor_GetNumDocAT_
                                    // from four values: the linked type's classification, the
                                    // linked type, its number and NumDocAT. NumDocAT holds the
                                    // linked document's date.
                                    String NumDocAT_Referencia = Wellenor_GetNumDocAT_(TipoDocumento, TipoMov, AT_Numero, NumDocAT);
                                    addElementWithValue(DocumentoXML, "OriginalInvoiceNumber", NumDocAT_Referencia, nodeInvoiceReferences);
                                    // OriginalInvoiceDate is NumDocAT, the linked document's Data,
                                    // with the midnight suffix added.
                                    addElementWithValue(DocumentoXML, "OriginalInvoiceDate", String.Format("{0}T00:00:00", NumDocAT), nodeInvoiceReferences);
                                }
                                // invoice references
                                addElementWithValue(DocumentoXML, "HashControl", rr["HashControl"], nodeInvoiceReferences);
                                addElementWithValue(DocumentoXML, "CertificateNumber", "0365/AT", nodeInvoiceReferences);
                                // Both Ecofatura flags are the fixed text "false".
                                XmlElement nodeEcofatura = addElementWithValue(DocumentoXML, "Ecofatura", null, nodeInvoiceReferences);
                                addElementWithValue(DocumentoXML, "SendByEmail", "false", nodeEcofatura);
                                addElementWithValue(DocumentoXML, "StructuredInvoice", "false", nodeEcofatura);
                                addElementWithValue(DocumentoXML, "ATCUD", rr["ATCUD"], nodeInvoiceReferences);
                                // QRCodeContent is the header's QRCode column copied as is.
                                addElementWithValue(DocumentoXML, "QRCodeContent", rr["QRCode"], nodeInvoiceReferences);

                                // Buyer
                                XmlElement nodeBuyer = addElementWithValue(DocumentoXML, "Buyer", null, nodeHeader);
                                XmlElement nodeBuyerParty = addElementWithValue(DocumentoXML, "Party", null, nodeBuyer);
                                addElementWithValue(DocumentoXML, "Identifier", ClienteEAN, nodeBuyerParty);
                                // The buyer's InternalID is the customer code from the header.
                                addElementWithValue(DocumentoXML, "InternalID", rr["Codigo"], nodeBuyerParty);
                                addElementWithValue(DocumentoXML, "Name", rr["Descricao"], nodeBuyerParty);
                                XmlElement nodeBuyerAddress = addElementWithValue(DocumentoXML, "Address", null, nodeBuyerParty);
                                addElementWithValue(DocumentoXML, "Street", rr["Morada"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "City", rr["Local"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rr["CodPostal"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rr["Pais"], nodeBuyerAddress);
                                addElementWithValue(DocumentoXML, "TaxNumber", rr["Contribuinte"], nodeBuyer);
                                // Departamento
                                Auxiliar = rrEdiMov["Departamento"].ToString().Trim();
                                // The department is written inside a Department element under
                                // Buyer only when EDI_MovTerceiro.Departamento is not blank.
                                if (!String.IsNullOrWhiteSpace(Auxiliar))
                                {
                                    XmlElement nodeBuyerDepartment = addElementWithValue(DocumentoXML, "Department", null, nodeBuyer);
                                    addElementWithValue(DocumentoXML, "DepartmentName", Auxiliar, nodeBuyerDepartment);
                                }
                                // Supplier
                                XmlElement nodeSupplier = addElementWithValue(DocumentoXML, "Supplier", null, nodeHeader);
                                XmlElement nodeSupplierParty = addElementWithValue(DocumentoXML, "Party", null, nodeSupplier);
                                addElementWithValue(DocumentoXML, "Identifier", CodigoEAN, nodeSupplierParty);
                                // The supplier's InternalID is the company tax number, the same
                                // value later written as TaxNumber.
                                addElementWithValue(DocumentoXML, "InternalID", NifEmpresa, nodeSupplierParty);
                                addElementWithValue(DocumentoXML, "Name", NomeEmpresa, nodeSupplierParty);
                                XmlElement nodeSupplierAddress = addElementWithValue(DocumentoXML, "Address", null, nodeSupplierParty);
                                addElementWithValue(DocumentoXML, "Street", MoradaEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "City", LocalidadeEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", CodPostEmpresa, nodeSupplierAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", PaisEmpresa, nodeSupplierAddress);
                                //
                                XmlElement nodeSupplierContact = addElementWithValue(DocumentoXML, "Contact", null, nodeSupplierParty);
                                // The Contact element is created before these checks, so it is
                                // written empty when the telephone, fax, email and country are all
                                // blank. Language receives the country from ParamGeral.
                                if (!String.IsNullOrWhiteSpace(TelefoneEmpresa)) addElementWithValue(DocumentoXML, "Telephone", TelefoneEmpresa, nodeSupplierContact);
                                if (!String.IsNullOrWhiteSpace(FaxEmpresa)) addElementWithValue(DocumentoXML, "Fax", FaxEmpresa, nodeSupplierContact);
                                if (!String.IsNullOrWhiteSpace(EmailEmpresa)) addElementWithValue(DocumentoXML, "ElectronicMail", EmailEmpresa, nodeSupplierContact);
                                if (!String.IsNullOrWhiteSpace(PaisEmpresa)) addElementWithValue(DocumentoXML, "Language", PaisEmpresa, nodeSupplierContact);
                                //
                                addElementWithValue(DocumentoXML, "TaxNumber", NifEmpresa, nodeSupplier);
                                if (!String.IsNullOrWhiteSpace(RegistoComercialNumero)) addElementWithValue(DocumentoXML, "CommercialRegistrationNumber", RegistoComercialNumero, nodeSupplier);
                                // Share capital appears only when it is positive, as
                                // MonetaryAmount with an EUR currency.
                                if (CapitalSocialMonetary > 0)
                                {
                                    XmlElement nodeSupplierCapitalValue = addElementWithValue(DocumentoXML, "CapitalValue", null, nodeSupplier);
                                    XmlElement nodeSupplierCapitalMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeSupplierCapitalValue);
                                    addElementWithValue(DocumentoXML, "AmountValue", CapitalSocialMonetary, nodeSupplierCapitalMonetaryAmount);
                                    XmlElement nodeSupplierCapitalCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeSupplierCapitalMonetaryAmount);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeSupplierCapitalCurrency);
                                }
                                // InvoiceTo
                                XmlElement nodeInvoiceTo = addElementWithValue(DocumentoXML, "InvoiceTo", null, nodeHeader);
                                XmlElement nodeInvoiceToParty = addElementWithValue(DocumentoXML, "Party", null, nodeInvoiceTo);
                                addElementWithValue(DocumentoXML, "Identifier", ClienteEAN, nodeInvoiceToParty);
                                addElementWithValue(DocumentoXML, "InternalID", rr["Codigo"], nodeInvoiceToParty);
                                addElementWithValue(DocumentoXML, "Name", rr["Descricao"], nodeInvoiceToParty);
                                XmlElement nodeInvoiceToPartyAddress = addElementWithValue(DocumentoXML, "Address", null, nodeInvoiceToParty);
                                addElementWithValue(DocumentoXML, "Street", rr["Morada"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "City", rr["Local"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rr["CodPostal"], nodeInvoiceToPartyAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rr["Pais"], nodeInvoiceToPartyAddress);
                                //
                                addElementWithValue(DocumentoXML, "TaxNumber", rr["Contribuinte"], nodeInvoiceTo);
                                // Delivery
                                XmlElement nodeDelivery = addElementWithValue(DocumentoXML, "Delivery", null, nodeHeader);
                                XmlElement nodeDeliverTo = addElementWithValue(DocumentoXML, "DeliverTo", null, nodeDelivery);
                                XmlElement nodeDeliveryParty = addElementWithValue(DocumentoXML, "Party", null, nodeDeliverTo);
                                //
                                Auxiliar = rrEdiMov["CodigoLocalEntrega"].ToString().Trim();
                                // The identifier is resolved in the same three steps as in the
                                // delivery-note branch, but this test trims first, so a code made
                                // only of spaces falls through to the EDI_MovEnc lookup.
                                if (!String.IsNullOrWhiteSpace(Auxiliar))
                                {
                                    addElementWithValue(DocumentoXML, "Identifier", Auxiliar, nodeDeliveryParty);
                                }
                                else
                                {
                                    com_x.Parameters.Clear();
                                    com_x.CommandText = "Select CodigoLocalEntrega from EDI_MovEnc Where Numero=@numenc ";
                                    com_x.Parameters.Add("@numenc", SqlDbType.VarChar).Value = EncomendaNumero;
                                    Tab_X = com_x.ExecuteReader();
                                    if (Tab_X.Read())
                                    {
                                        addElementWithValue(DocumentoXML, "Identifier", Tab_X["CodigoLocalEntrega"], nodeDeliveryParty);
                                    }
                                    else
                                    {
                                        addElementWithValue(DocumentoXML, "Identifier", "Geral", nodeDeliveryParty);
                                    }
                                    Tab_X.Close();
                                }

                                // The delivery party Name is the unloading warehouse description.
                                // The address lines are always written, even when empty.
                                Auxiliar = rrTrans["Descarga_ArmazemDescricao"].ToString().Trim();
                                if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "Name", Auxiliar, nodeDeliveryParty);

                                XmlElement nodeDeliveryPartyAddress = addElementWithValue(DocumentoXML, "Address", null, nodeDeliveryParty);
                                addElementWithValue(DocumentoXML, "Street", rrTrans["Descarga_Morada"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "City", rrTrans["Descarga_Localidade"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "PostalCode", rrTrans["Descarga_CodPostal"], nodeDeliveryPartyAddress);
                                addElementWithValue(DocumentoXML, "CountryCode", rrTrans["Descarga_Pais"], nodeDeliveryPartyAddress);

                                Auxiliar = rrTrans["Carga_Localizacao"].ToString().Trim();
                                if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "LoadingLocation", Auxiliar, nodeDelivery);

                                // The loading date joins Data_Inicio and Hora_Inicio and adds
                                // ":00". A Hora_Inicio of "08:15" ends in "T08:15:00".
                                addElementWithValue(DocumentoXML, "LoadingDate", rrTrans["Data_Inicio"] + "T" + rrTrans["Hora_Inicio"] + ":00", nodeDelivery);

                                Auxiliar = rrTrans["Descarga_Localizacao"].ToString().Trim();
                                // DeliveryLocation is written only when Descarga_Localizacao is
                                // not blank after trimming, but the untrimmed column value is what
                                // is written.
                                if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "DeliveryLocation", rrTrans["Descarga_Localizacao"], nodeDelivery);

                                addElementWithValue(DocumentoXML, "DeliveryDate", rrTrans["Data_Fim"] + "T" + rrTrans["Hora_Fim"] + ":00", nodeDelivery);

                                Auxiliar = rr["Matricula"].ToString().Trim();
                                // TransportID is the header's Matricula, and it is omitted when
                                // blank.
                                if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "TransportID", Auxiliar, nodeDelivery);

                                // Desconto Documento
                                decimal DescontoAux = 0;
                                // The document-level discount amount is the header's Desconto.
                                // DiscountType comes from EDI_MovTerceiro.TipoDesconto when
                                // present.
                                DescontoAux = MainMod.drdecimal(rr["Desconto"]);
                                if (DescontoAux > 0)
                                {
                                    XmlElement nodeDiscount2 = addElementWithValue(DocumentoXML, "Discount", null, nodeHeader);
                                    Auxiliar = rrEdiMov["TipoDesconto"].ToString().Trim();
                                    if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "DiscountType", Auxiliar, nodeDiscount2);
                                    nodeMonetaryAmount2 = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeDiscount2);
                                    addElementWithValue(DocumentoXML, "AmountValue", DescontoAux, nodeMonetaryAmount2);
                                    XmlElement nodeCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeMonetaryAmount2);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeCurrency);
                                }

                                // FreeText 
                                StringBuilder sb = new StringBuilder();
                                // The free text follows the same join rule as the delivery note,
                                // but here it is wrapped as Text with FreeTextType "Other".
                                sb.Append(rrEdiMov["TextoLivre1"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre2"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre3"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre4"]);
                                sb.Append(" ");
                                sb.Append(rrEdiMov["TextoLivre5"]);
                                Auxiliar = rr["Observa"].ToString().Trim();
                                if (Auxiliar.Length > 0)
                                {
                                    if (sb.ToString().Trim().Length > 0)
                                    {
                                        sb.Append("\r\n");
                                        sb.Append(Auxiliar);
                                    }
                                    else
                                    {
                                        sb.Append(Auxiliar);
                                    }
                                }
                                if (sb.ToString().Trim().Length > 0)
                                {
                                    XmlElement nodeFreeText2 = addElementWithValue(DocumentoXML, "FreeText", null, nodeHeader);
                                    XmlElement nodeFreeText2Text = addElementWithValue(DocumentoXML, "Text", null, nodeFreeText2);
                                    addElementWithValue(DocumentoXML, "FreeTextType", "Other", nodeFreeText2Text);
                                    addElementWithValue(DocumentoXML, "FreeTextValue", sb.ToString(), nodeFreeText2Text);
                                }

                                // j is shared by the tax-row loops inside each line and by the tax
                                // summary loop after the lines. PriceValueAux and DiscountValueAux
                                // are reassigned before each use.
                                int j = 0;
                                contaLinhasDoc = 0;
                                decimal DeliveryNoteSummaryAuxiliar = 0;
                                decimal PriceValueAux = 0;
                                decimal DiscountValueAux = 0;
                                DataTable TmpDt_Linhas = new DataTable();
                                DataRow rrLinha;
                                com.Parameters.Clear();
                                // The lines are again selected by Tipo, Numero and Data taken from
                                // the header.
                                com.CommandText = " Select * from MovProduto with(nolock) Where Tipo=@tipo and Numero=@numero and Data=@data ";
                                com.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rr["Tipo"];
                                com.Parameters.Add("@numero", SqlDbType.VarChar).Value = rr["Numero"];
                                com.Parameters.Add("@data", SqlDbType.VarChar).Value = rr["Data"];
                                SqlDataAdapter da6 = new SqlDataAdapter(com);
                                da6.Fill(TmpDt_Linhas);
                                if (TmpDt_Linhas.Rows.Count > 0)
                                {
                                    foreach (DataRow linha in TmpDt_Linhas.Rows)
                                    {
                                        rrLinha = linha;
                                        DataTable TmpDt_Prod = new DataTable();
                                        com.Parameters.Clear();
                                        com.CommandText = "Select * from EDI_Produtos Where Produto=@pro ";
                                        com.Parameters.Add("@pro", SqlDbType.VarChar).Value = rrLinha["Codigo"].ToString();
                                        SqlDataAdapter da7 = new SqlDataAdapter(com);
                                        da7.Fill(TmpDt_Prod);
                                        //
                                        Boolean CriarProduto = false;
                                        if (TmpDt_Prod.Rows.Count == 0)
                                        {
                                            // A missing EDI_Produtos row triggers auto-creation
                                            // only when the EDI_Config flag is 1.
                                            if (MainMod.drint(TmpDtConfig.Rows[0]["CriarProduto"]) == 1) CriarProduto = true;
                                        }
                                        if (CriarProduto)
                                        {
                                            Insert_EDI_Produtos(conn, rrLinha["Codigo"].ToString(), rrLinha["Codigo"].ToString());
                                        }
                                        //
                                        contaLinhasDoc++;

                                        // After the optional insert the table is filled again.
                                        // Only Rows[0] is read, and a line still without a product
                                        // row produces no InvoiceLine but has already been
                                        // counted.
                                        da7.Fill(TmpDt_Prod);
                                        if (TmpDt_Prod.Rows.Count > 0)
                                        {
                                            DataRow rrProd;
                                            rrProd = TmpDt_Prod.Rows[0];
                                            // invoiceLine
                                            XmlElement nodeInvoiceLine = addElementWithValue(DocumentoXML, "InvoiceLine", null, mainNode);
                                            addElementWithValue(DocumentoXML, "LineNumber", contaLinhasDoc, nodeInvoiceLine);
                                            XmlElement nodeProduct = addElementWithValue(DocumentoXML, "Product", null, nodeInvoiceLine);
                                            addElementWithValue(DocumentoXML, "StandardProductCode", rrProd["Produto_EAN"], nodeProduct);
                                            com_x.Parameters.Clear();
                                            com_x.CommandText = "Select * from EDI_ProdutosCliFor With (NoLock) where Produto=@produto and CliFor=@clifor and Terceiro=@terceiro ";
                                            com_x.Parameters.Add("@produto", SqlDbType.VarChar).Value = rrLinha["Codigo"];
                                            com_x.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                            com_x.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = rrLinha["Terceiro"];
                                            SqlDataReader Reader_X = com_x.ExecuteReader();
                                            if (Reader_X.Read())
                                            {
                                                Auxiliar = Reader_X["ProdutoEquivalente"].ToString().Trim();
                                                if (!String.IsNullOrWhiteSpace(Auxiliar))
                                                {
                                                    addElementWithValue(DocumentoXML, "BuyersProductCode", Auxiliar, nodeProduct);
                                                }
                                            }
                                            Reader_X.Close();
                                            //
                                            addElementWithValue(DocumentoXML, "SuppliersProductCode", rrLinha["Codigo"], nodeProduct);
                                            addElementWithValue(DocumentoXML, "ProductDescription", rrLinha["Descricao"], nodeProduct);
                                            XmlElement nodeInvoicedQuantity = addElementWithValue(DocumentoXML, "InvoicedQuantity", null, nodeInvoiceLine);
                                            XmlElement nodeQuantity = addElementWithValue(DocumentoXML, "Quantity", null, nodeInvoicedQuantity);
                                            addElementWithValue(DocumentoXML, "QuantityValue", rrLinha["QuantNormal"], nodeQuantity);
                                            XmlElement nodeQuantityValue = addElementWithValue(DocumentoXML, "UnitOfMeasure", null, nodeQuantity);

                                            String Unidade = rrLinha["Unidade"].ToString().Trim();
                                            // The unit test is the same whole-code, case-sensitive
                                            // test used for delivery notes.
                                            if (TEC_UnidadesCargaAuxiliar.Contains(String.Format(";{0};", Unidade)))
                                            {
                                                addElementWithValue(DocumentoXML, "UOMCoded", Unidade.ToUpper(), nodeQuantityValue);
                                            }
                                            else
                                            {
                                                addElementWithValue(DocumentoXML, "UOMCoded", "Other", nodeQuantityValue);
                                                addElementWithValue(DocumentoXML, "UOMCodedOther", Unidade, nodeQuantityValue);
                                            }

                                            XmlElement nodeBaseQuantity = addElementWithValue(DocumentoXML, "BaseQuantity", null, nodeInvoicedQuantity);
                                            // BaseQuantity is always "1", so prices are stated per
                                            // single unit.
                                            addElementWithValue(DocumentoXML, "QuantityValue", "1", nodeBaseQuantity);
                                            //
                                            String TipoEmbalagem = rrProd["TipoEmbalagem"].ToString().Trim();
                                            decimal QuantidadePorEmbalagem = MainMod.drdecimal(rrProd["QuantidadePorEmbalagem"]);
                                            decimal QuantidadeComprada = MainMod.drdecimal(rrLinha["QuantNormal"]);
                                            // A Pack element needs both a package type and a
                                            // positive quantity per package. QuantityValue is the
                                            // total number of units: 12 per package times
                                            // QuantNormal 3 gives 36. PackSize is the 12.
                                            if (!(String.IsNullOrWhiteSpace(TipoEmbalagem)) && QuantidadePorEmbalagem > 0)
                                            {
                                                XmlElement nodePack = addElementWithValue(DocumentoXML, "Pack", null, nodeInvoiceLine);
                                                XmlElement nodePackQuantity = addElementWithValue(DocumentoXML, "Quantity", null, nodePack);
                                                addElementWithValue(DocumentoXML, "QuantityValue", QuantidadePorEmbalagem * QuantidadeComprada, nodePackQuantity);
                                                XmlElement nodePackUnitOfMeasure = addElementWithValue(DocumentoXML, "UnitOfMeasure", null, nodePackQuantity);
                                                addElementWithValue(DocumentoXML, "UOMCoded", TipoEmbalagem, nodePackUnitOfMeasure);
                                                addElementWithValue(DocumentoXML, "PackSize", QuantidadePorEmbalagem, nodePack);
                                            }

                                            // Preco Bruto
                                            XmlElement nodeGrossUnitPrice = addElementWithValue(DocumentoXML, "GrossUnitPrice", null, nodeInvoiceLine);
                                            XmlElement nodeGrossUnitPricePrice = addElementWithValue(DocumentoXML, "Price", null, nodeGrossUnitPrice);
                                            // The gross unit price is the line's Preco as stored.
                                            addElementWithValue(DocumentoXML, "PriceValue", rrLinha["Preco"], nodeGrossUnitPricePrice);
                                            XmlElement nodeGrossUnitPricePriceCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeGrossUnitPricePrice);
                                            addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeGrossUnitPricePriceCurrency);

                                            // Preco Liquido
                                            XmlElement nodeNetUnitPrice = addElementWithValue(DocumentoXML, "NetUnitPrice", null, nodeInvoiceLine);
                                            XmlElement nodeNetUnitPricePrice = addElementWithValue(DocumentoXML, "Price", null, nodeNetUnitPrice);
                                            PriceValueAux = MainMod.drdecimal(rrLinha["ValorIliq"]);
                                            DiscountValueAux = MainMod.drdecimal(rrLinha["TotalDesconto"]);
                                            decimal PriceValueLiquidoAux = 0;
                                            // The net unit price is the line total after discount
                                            // divided by the quantity. ValorIliq 100,
                                            // TotalDesconto 10 and QuantNormal 4 give 22.5. A
                                            // quantity of zero or less leaves it at 0, which
                                            // avoids a division by zero.
                                            if (QuantidadeComprada > 0) PriceValueLiquidoAux = (PriceValueAux - DiscountValueAux) / QuantidadeComprada;
                                            addElementWithValue(DocumentoXML, "PriceValue", PriceValueLiquidoAux, nodeNetUnitPricePrice);
                                            XmlElement nodeNetUnitPricePriceCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeNetUnitPricePrice);
                                            addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeNetUnitPricePriceCurrency);

                                            // Desconto
                                            decimal TotalDescontoAuxiliar = 0;
                                            TotalDescontoAuxiliar = MainMod.drdecimal(rrLinha["TotalDesconto"]);
                                            // A line Discount element is written only for a
                                            // positive TotalDesconto. Its DiscountType comes from
                                            // the product's EDI_Produtos row, not from the line.
                                            if (TotalDescontoAuxiliar > 0)
                                            {
                                                XmlElement nodeLineDiscount = addElementWithValue(DocumentoXML, "Discount", null, nodeInvoiceLine);
                                                Auxiliar = rrProd["TipoDesconto"].ToString().Trim();
                                                if (!String.IsNullOrWhiteSpace(Auxiliar)) addElementWithValue(DocumentoXML, "DiscountType", Auxiliar, nodeLineDiscount);
                                                XmlElement nodeDiscountLineMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeLineDiscount);
                                                addElementWithValue(DocumentoXML, "AmountValue", TotalDescontoAuxiliar, nodeDiscountLineMonetaryAmount);
                                                XmlElement nodeDiscountLineCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeDiscountLineMonetaryAmount);
                                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeDiscountLineCurrency);
                                            }
                                            // Imposto
                                            for (j = 0; j < impostos.GetUpperBound(0); j++)
                                            {
                                                // The tax rows are reset before every line so that
                                                // no line inherits the previous line's taxes.
                                                // GetUpperBound(0) is 20, so this resets rows 0 to
                                                // 19. Column 0 is never used.
                                                impostos[j, 1] = "";
                                                impostos[j, 2] = 0;
                                                impostos[j, 3] = 0;
                                                impostos[j, 4] = 0;
                                                impostos[j, 5] = "";
                                                impostos[j, 6] = "";
                                                impostos[j, 7] = "";
                                            }
                                            // LineTax is written only when the line has a VAT
                                            // table code. A line without one gets no tax block at
                                            // all, not even the additional taxes.
                                            if (rrLinha["IvaTabela"].ToString().Length > 0)
                                            {
                                                j = 1;
                                                // Row 1 always holds VAT. The columns are: 1 type
                                                // code, 2 rate, 3 taxable base, 4 tax amount, 5 and
                                                // 6 the Other code and its description, 7 the table
                                                // code.
                                                impostos[j, 1] = "ValueAddedTax";
                                                impostos[j, 2] = rrLinha["IvaTaxa"];
                                                // The VAT base is the line total after discount.
                                                // ValorIliq 100 minus TotalDesconto 10 gives 90.
                                                impostos[j, 3] = MainMod.drdecimal(rrLinha["ValorIliq"]) - MainMod.drdecimal(rrLinha["TotalDesconto"]);
                                                impostos[j, 4] = rrLinha["ValorIva"];
                                                impostos[j, 5] = "";
                                                impostos[j, 6] = "";
                                                impostos[j, 7] = rrLinha["IvaTabela"];
                                                // Impostos
                                                StringBuilder Sql_ImpostosMovProduto = new StringBuilder();
                                                Sql_ImpostosMovProduto.Append("Select ImpostosMovProduto.* ");
                                                // Each additional tax of the line is joined to
                                                // ImpostosConfig to get its EDI code, with an empty
                                                // string when ID_EDI is null, along with its
                                                // configuration code and description. Identifica
                                                // ties the tax rows to this particular line.
                                                Sql_ImpostosMovProduto.Append(" ,MID_EDI=IsNull(ImpostosConfig.ID_EDI,'') ");
                                                Sql_ImpostosMovProduto.Append(" ,MOther_Cod=ImpostosConfig.Codigo ");
                                                Sql_ImpostosMovProduto.Append(" ,MOther_Sub=ImpostosConfig.Descricao ");
                                                Sql_ImpostosMovProduto.Append(" from ImpostosMovProduto With (NoLock) ");
                                                Sql_ImpostosMovProduto.Append(" Inner join ImpostosConfig on ImpostosConfig.Codigo=ImpostosMovProduto.CodigoImposto ");
                                                Sql_ImpostosMovProduto.Append(" where ImpostosMovProduto.Tipo=@tipo and ImpostosMovProduto.Numero=@numero and ImpostosMovProduto.Ano=@ano ");
                                                Sql_ImpostosMovProduto.Append("  and ImpostosMovProduto.Identifica=@identifica ");
                                                com_x.Parameters.Clear();
                                                com_x.CommandText = Sql_ImpostosMovProduto.ToString();
                                                com_x.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rrLinha["Tipo"];
                                                com_x.Parameters.Add("@numero", SqlDbType.VarChar).Value = rrLinha["Numero"];
                                                com_x.Parameters.Add("@ano", SqlDbType.VarChar).Value = rrLinha["Ano"];
                                                com_x.Parameters.Add("@identifica", SqlDbType.VarChar).Value = rrLinha["Identifica"];
                                                SqlDataReader TAB = com_x.ExecuteReader();
                                                while (TAB.Read())
                                                {
                                                    // Additional taxes fill the rows after VAT, starting
                                                    // at row 2, in the order the reader returns them.
                                                    j++;
                                                    impostos[j, 1] = TAB["MID_EDI"];
                                                    impostos[j, 2] = TAB["TaxaIva"];
                                                    impostos[j, 3] = TAB["Imposto"];
                                                    impostos[j, 4] = TAB["ValorIva"];
                                                    impostos[j, 5] = "";
                                                    impostos[j, 6] = "";
                                                    impostos[j, 7] = TAB["TabIva"];
                                                    // Outros especiais
                                                    if (TAB["MID_EDI"].ToString().Equals("Other"))
                                                    {
                                                        // Only taxes whose EDI code is "Other" carry their
                                                        // configuration code and description. These are
                                                        // later written as TaxTypeCodedOther and
                                                        // TaxSubTypeCoded.
                                                        impostos[j, 5] = TAB["MOther_Cod"];
                                                        impostos[j, 6] = TAB["MOther_Sub"];
                                                    }
                                                }
                                                // The reader is closed before the LineTax block is
                                                // written, because com_x is needed again in the
                                                // summary.
                                                TAB.Close();
                                                // line Tax
                                                XmlElement nodeLineTax = addElementWithValue(DocumentoXML, "LineTax", null, nodeInvoiceLine);
                                                //
                                                j = 1;
                                                // This writes rows 1 to 19. A row with a blank type
                                                // code is skipped, and since reset rows hold "",
                                                // only the filled rows produce a Tax element.
                                                for (; j < impostos.GetUpperBound(0); j++)
                                                {
                                                    Auxiliar = impostos[j, 1].ToString().Trim();
                                                    if (Auxiliar.Equals("")) continue;
                                                    //
                                                    XmlElement nodeLineTaxTax = addElementWithValue(DocumentoXML, "Tax", null, nodeLineTax);
                                                    XmlElement nodeLineTaxTaxType = addElementWithValue(DocumentoXML, "TaxType", null, nodeLineTaxTax);
                                                    addElementWithValue(DocumentoXML, "TaxTypeCoded", Auxiliar, nodeLineTaxTaxType);

                                                    Auxiliar = impostos[j, 5].ToString().Trim();
                                                    // These two codes are written only when filled,
                                                    // which means only for taxes classified as Other.
                                                    if (!Auxiliar.Equals("")) addElementWithValue(DocumentoXML, "TaxTypeCodedOther", Auxiliar, nodeLineTaxTaxType);

                                                    Auxiliar = impostos[j, 6].ToString().Trim();
                                                    if (!Auxiliar.Equals("")) addElementWithValue(DocumentoXML, "TaxSubTypeCoded", Auxiliar, nodeLineTaxTaxType);

                                                    // Rate, taxable base and tax amount are written from
                                                    // the stored objects without reformatting.
                                                    addElementWithValue(DocumentoXML, "TaxRate", impostos[j, 2], nodeLineTaxTax);
                                                    XmlElement nodeLineTaxTaxableAmount = addElementWithValue(DocumentoXML, "TaxableAmount", null, nodeLineTaxTax);
                                                    XmlElement nodeLineTaxMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeLineTaxTaxableAmount);
                                                    addElementWithValue(DocumentoXML, "AmountValue", impostos[j, 3], nodeLineTaxMonetaryAmount);
                                                    XmlElement nodeLineTaxAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeLineTaxMonetaryAmount);
                                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeLineTaxAmountCurrency);
                                                    XmlElement nodeLineTaxTaxAmount = addElementWithValue(DocumentoXML, "TaxAmount", null, nodeLineTaxTax);
                                                    XmlElement nodeLineTaxAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeLineTaxTaxAmount);
                                                    addElementWithValue(DocumentoXML, "AmountValue", impostos[j, 4], nodeLineTaxAmountMonetaryAmount);
                                                    XmlElement nodeLineTaxAmountAmountValue = addElementWithValue(DocumentoXML, "Currency", null, nodeLineTaxAmountMonetaryAmount);
                                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeLineTaxAmountAmountValue);
                                                    // FreeText and Text are created for every tax. When
                                                    // the table code is blank, they stay empty.
                                                    XmlElement nodeLineTaxFreeText = addElementWithValue(DocumentoXML, "FreeText", null, nodeLineTaxTax);
                                                    XmlElement nodeLineTaxtFreeTextText = addElementWithValue(DocumentoXML, "Text", null, nodeLineTaxFreeText);

                                                    Auxiliar = impostos[j, 7].ToString().Trim();
                                                    if (!Auxiliar.Equals(""))
                                                    {
                                                        // CodTabIVA carries the tax table code: IvaTabela
                                                        // for the VAT row, or TabIva for an additional tax.
                                                        addElementWithValue(DocumentoXML, "FreeTextType", "CodTabIVA", nodeLineTaxtFreeTextText);
                                                        addElementWithValue(DocumentoXML, "FreeTextValue", Auxiliar, nodeLineTaxtFreeTextText);
                                                    }

                                                }
                                            }
                                            // line Amount
                                            XmlElement nodeLineTotalNetAmount = addElementWithValue(DocumentoXML, "LineTotalNetAmount", null, nodeInvoiceLine);
                                            XmlElement nodeLineTotalNetAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeLineTotalNetAmount);
                                            PriceValueAux = MainMod.drdecimal(rrLinha["ValorIliq"]);
                                            DiscountValueAux = MainMod.drdecimal(rrLinha["TotalDesconto"]);
                                            // The line net total is ValorIliq minus TotalDesconto,
                                            // and the gross total is ValorIliq alone. With 100 and
                                            // 10 these are 90 and 100.
                                            addElementWithValue(DocumentoXML, "AmountValue", PriceValueAux - DiscountValueAux, nodeLineTotalNetAmountMonetaryAmount);
                                            XmlElement nodeLineTotalNetAmountAmountValueCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeLineTotalNetAmountMonetaryAmount);
                                            addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeLineTotalNetAmountAmountValueCurrency);
                                            //
                                            XmlElement nodeLineTotalGrossAmount = addElementWithValue(DocumentoXML, "LineTotalGrossAmount", null, nodeInvoiceLine);
                                            XmlElement nodeLineTotalGrossAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeLineTotalGrossAmount);
                                            addElementWithValue(DocumentoXML, "AmountValue", PriceValueAux, nodeLineTotalGrossAmountMonetaryAmount);
                                            XmlElement nodeLineTotalGrossAmountAmountValueCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeLineTotalGrossAmountMonetaryAmount);
                                            addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeLineTotalGrossAmountAmountValueCurrency);

                                            // Batch
                                            Auxiliar = rrLinha["Lote"].ToString().Trim();
                                            if (!Auxiliar.Equals(""))
                                            {
                                                XmlElement nodeBatch = addElementWithValue(DocumentoXML, "Batch", null, nodeInvoiceLine);
                                                addElementWithValue(DocumentoXML, "BatchNumber", Auxiliar, nodeBatch);
                                                // The batch expiry is DataValidade with the midnight
                                                // suffix, and it is written only when Lote is not
                                                // blank.
                                                addElementWithValue(DocumentoXML, "BatchExpiryDate", rrLinha["DataValidade"] + "T00:00:00", nodeBatch);
                                            }
                                            // Free Text
                                            Auxiliar = rrLinha["ObsLinha"].ToString().Trim();
                                            if (!Auxiliar.Equals(""))
                                            {
                                                XmlElement nodeFreeText = addElementWithValue(DocumentoXML, "FreeText", null, nodeInvoiceLine);
                                                XmlElement nodeFreeTextText = addElementWithValue(DocumentoXML, "Text", null, nodeFreeText);
                                                // The line note is wrapped as Text with FreeTextType
                                                // "Other" and is written only when ObsLinha is not
                                                // blank.
                                                addElementWithValue(DocumentoXML, "FreeTextType", "Other", nodeFreeTextText);
                                                addElementWithValue(DocumentoXML, "FreeTextValue", Auxiliar, nodeFreeTextText);
                                            }
                                        }
                                    }
                                }
                                XmlElement nodeInvoiceSummary = addElementWithValue(DocumentoXML, "InvoiceSummary", null, mainNode);
                                // NumberOfLines is the count of MovProduto rows read, including
                                // lines skipped for lack of a product row.
                                addElementWithValue(DocumentoXML, "NumberOfLines", contaLinhasDoc, nodeInvoiceSummary);
                                // Invoice Summary
                                nodeTaxSummary = addElementWithValue(DocumentoXML, "TaxSummary", null, nodeInvoiceSummary);
                                // The header holds up to six VAT brackets in the numbered column
                                // sets TabIva1 to TabIva6, and a bracket is summarised only when
                                // its table code is set. With Valor1 500 and Desconto1 50, bracket
                                // 1 shows a taxable amount of 450, and ValIva1 is its tax.
                                for (j = 1; j <= 6; j++)
                                {
                                    Auxiliar = rr["TabIva" + j].ToString().Trim();
                                    if (Auxiliar.Equals(""))
                                    {
                                        continue;
                                    }

                                    nodeTax = addElementWithValue(DocumentoXML, "Tax", null, nodeTaxSummary);
                                    nodeTax1CL = addElementWithValue(DocumentoXML, "TaxType", null, nodeTax);
                                    addElementWithValue(DocumentoXML, "TaxTypeCoded", "ValueAddedTax", nodeTax1CL);
                                    // The rate is read from the TaxIvaN columns, while the table
                                    // code comes from TabIvaN.
                                    addElementWithValue(DocumentoXML, "TaxRate", rr["TaxIva" + j], nodeTax);
                                    nodeTaxableAmount = addElementWithValue(DocumentoXML, "TaxableAmount", null, nodeTax);
                                    nodeMonetaryAmount2 = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeTaxableAmount);
                                    PriceValueAux = MainMod.drdecimal(rr["Valor" + j]);
                                    DiscountValueAux = MainMod.drdecimal(rr["Desconto" + j]);
                                    addElementWithValue(DocumentoXML, "AmountValue", PriceValueAux - DiscountValueAux, nodeMonetaryAmount2);
                                    nodeCurrency2 = addElementWithValue(DocumentoXML, "Currency", null, nodeMonetaryAmount2);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeCurrency2);
                                    nodeTaxAmount = addElementWithValue(DocumentoXML, "TaxAmount", null, nodeTax);
                                    nodeAmountValue = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeTaxAmount);
                                    addElementWithValue(DocumentoXML, "AmountValue", rr["ValIva" + j], nodeAmountValue);
                                    nodeCurrency3 = addElementWithValue(DocumentoXML, "Currency", null, nodeAmountValue);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeCurrency3);
                                    nodeFreeText3 = addElementWithValue(DocumentoXML, "FreeText", null, nodeTax);
                                    XmlElement nodeFreeText3_2 = addElementWithValue(DocumentoXML, "Text", null, nodeFreeText3);
                                    addElementWithValue(DocumentoXML, "FreeTextType", "CodTabIVA", nodeFreeText3_2);
                                    // Auxiliar still holds this bracket's TabIva code from the
                                    // loop's first step. Nothing reassigns it in between, so the
                                    // code is written here unchanged.
                                    addElementWithValue(DocumentoXML, "FreeTextValue", Auxiliar, nodeFreeText3_2);

                                    // Motivo ISE
                                    String MotivoIse = rr["TabIva" + j + "MotivoIse"].ToString().Trim();
                                    // An exemption reason adds two more Text entries. The official
                                    // reason and the mention come from TabMotivosIseIVA. When no
                                    // row matches, the raw code becomes the reason and the mention
                                    // is empty.
                                    if (!MotivoIse.Equals(""))
                                    {
                                        String MotivoAux = MotivoIse;
                                        String MencaoAux = "";
                                        //
                                        com_x.Parameters.Clear();
                                        com_x.CommandText = "SELECT MotivoOficial, Mencao FROM TabMotivosIseIVA WITH (NOLOCK) WHERE Codigo = @codigo";
                                        com_x.Parameters.Add("@codigo", SqlDbType.VarChar).Value = MotivoIse;
                                        // Tab is reused here for a reader on connAux. It is closed
                                        // before the next bracket runs another com_x query.
                                        Tab = com_x.ExecuteReader();
                                        if (Tab.Read())
                                        {
                                            MotivoAux = Tab["MotivoOficial"].ToString();
                                            MencaoAux = Tab["Mencao"].ToString();
                                        }
                                        Tab.Close();
                                        //
                                        nodeFreeText3_2 = addElementWithValue(DocumentoXML, "Text", null, nodeFreeText3);
                                        addElementWithValue(DocumentoXML, "FreeTextType", "MotIseIVA", nodeFreeText3_2);
                                        addElementWithValue(DocumentoXML, "FreeTextValue", MotivoAux, nodeFreeText3_2);
                                        //
                                        nodeFreeText3_2 = addElementWithValue(DocumentoXML, "Text", null, nodeFreeText3);
                                        addElementWithValue(DocumentoXML, "FreeTextType", "MotIseIVA_Desc", nodeFreeText3_2);
                                        addElementWithValue(DocumentoXML, "FreeTextValue", MencaoAux, nodeFreeText3_2);
                                    }
                                }
                                // Imposto
                                XmlElement nodeInvTotalGrossAmount = addElementWithValue(DocumentoXML, "InvoiceTotalGrossAmount", null, nodeInvoiceSummary);
                                XmlElement nodeInvTotalGrossAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalGrossAmount);
                                // The gross total is the header's Valor as stored.
                                addElementWithValue(DocumentoXML, "AmountValue", rr["Valor"], nodeInvTotalGrossAmountMonetaryAmount);
                                XmlElement nodeInvTotalGrossAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalGrossAmountMonetaryAmount);
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalGrossAmountCurrency);

                                // InvoiceTotalDiscountAmount
                                decimal InvTotalDiscountAmountAux = MainMod.drdecimal(rr["Desconto"]);
                                // InvoiceTotalDiscountAmount is written only for a positive header
                                // Desconto.
                                if (InvTotalDiscountAmountAux > 0)
                                {
                                    XmlElement nodeInvTotalDiscountAmount = addElementWithValue(DocumentoXML, "InvoiceTotalDiscountAmount", null, nodeInvoiceSummary);
                                    XmlElement nodeInvTotalDiscountAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalDiscountAmount);
                                    addElementWithValue(DocumentoXML, "AmountValue", InvTotalDiscountAmountAux, nodeInvTotalDiscountAmountMonetaryAmount);
                                    XmlElement nodeInvTotalDiscountAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalDiscountAmountMonetaryAmount);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalDiscountAmountCurrency);
                                }
                                // InvoiceTotalNetAmount
                                XmlElement nodeInvTotalNetAmount = addElementWithValue(DocumentoXML, "InvoiceTotalNetAmount", null, nodeInvoiceSummary);
                                XmlElement nodeInvTotalNetAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalNetAmount);
                                PriceValueAux = MainMod.drdecimal(rr["Valor"]);
                                DiscountValueAux = MainMod.drdecimal(rr["Desconto"]);
                                // The net total and the taxable total are both Valor minus
                                // Desconto. Valor 1000 and Desconto 100 give 900 in each.
                                addElementWithValue(DocumentoXML, "AmountValue", PriceValueAux - DiscountValueAux, nodeInvTotalNetAmountMonetaryAmount);
                                XmlElement nodeInvTotalNetAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalNetAmountMonetaryAmount);
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalNetAmountCurrency);

                                // InvoiceTotalWithholdingTax
                                decimal InvoiceTotalWithholdingTaxAux = MainMod.drdecimal(rr["ValorIRS"]);
                                // Withholding tax appears only when ValorIRS is positive.
                                if (InvoiceTotalWithholdingTaxAux > 0)
                                {
                                    XmlElement nodeInvTotalWithholdingTax = addElementWithValue(DocumentoXML, "InvoiceTotalWithholdingTax", null, nodeInvoiceSummary);
                                    XmlElement nodeInvTotalWithholdingTaxMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalWithholdingTax);
                                    addElementWithValue(DocumentoXML, "AmountValue", InvoiceTotalWithholdingTaxAux, nodeInvTotalWithholdingTaxMonetaryAmount);
                                    XmlElement nodeInvTotalWithholdingTaxCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalWithholdingTaxMonetaryAmount);
                                    addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalWithholdingTaxCurrency);
                                }

                                // InvoiceTotalTaxableAmount
                                XmlElement nodeInvTotalTaxableAmount = addElementWithValue(DocumentoXML, "InvoiceTotalTaxableAmount", null, nodeInvoiceSummary);
                                XmlElement nodeInvTotalTaxableAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalTaxableAmount);
                                PriceValueAux = MainMod.drdecimal(rr["Valor"]);
                                DiscountValueAux = MainMod.drdecimal(rr["Desconto"]);
                                addElementWithValue(DocumentoXML, "AmountValue", PriceValueAux - DiscountValueAux, nodeInvTotalTaxableAmountMonetaryAmount);
                                XmlElement nodeInvTotalTaxableAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalTaxableAmountMonetaryAmount);
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalTaxableAmountCurrency);

                                // InvoiceTotalTaxAmount
                                XmlElement nodeInvTotalTaxAmount = addElementWithValue(DocumentoXML, "InvoiceTotalTaxAmount", null, nodeInvoiceSummary);
                                XmlElement nodeInvTotalTaxAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalTaxAmount);
                                // The total tax is the header's IVA column.
                                addElementWithValue(DocumentoXML, "AmountValue", rr["IVA"], nodeInvTotalTaxAmountMonetaryAmount);
                                XmlElement nodeInvTotalTaxAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalTaxAmountMonetaryAmount);
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalTaxAmountCurrency);

                                //InvoiceTotalEnvironmentalTaxAmount
                                com_x.Parameters.Clear();
                                // This sums the third-party taxes of the document whose six VAT
                                // table columns are all blank once concatenated and trimmed. SUM
                                // over no rows is null, and IsNull turns it into 0.
                                com_x.CommandText = "Select MValor=IsNull(sum(Imposto),0) from ImpostosMovTerceiro With (NoLock) where tipo=@tipo and Numero=@numero and Ano=@ano and LTrim(RTrim(TabIva1+TabIva2+TabIva3+TabIva4+TabIva5+TabIva6))=''  ";
                                com_x.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                com_x.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                com_x.Parameters.Add("@Ano", SqlDbType.VarChar).Value = ano;
                                Tab_X = com_x.ExecuteReader();
                                if (Tab_X.Read())
                                {
                                    // The environmental tax total is written only when that sum is
                                    // positive.
                                    if (MainMod.drdecimal(Tab_X["MValor"]) > 0)
                                    {
                                        XmlElement nodeInvTotalEnvironmentalTaxAmount = addElementWithValue(DocumentoXML, "InvoiceTotalEnvironmentalTaxAmount", null, nodeInvoiceSummary);
                                        XmlElement nodeInvTotalEnvironmentalTaxAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalEnvironmentalTaxAmount);
                                        addElementWithValue(DocumentoXML, "AmountValue", Tab_X["MValor"], nodeInvTotalEnvironmentalTaxAmountMonetaryAmount);
                                        XmlElement nodeInvTotalEnvironmentalTaxAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalEnvironmentalTaxAmountMonetaryAmount);
                                        addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalEnvironmentalTaxAmountCurrency);
                                    }
                                }
                                Tab_X.Close();

                                // InvoiceTotalPayableAmount
                                XmlElement nodeInvTotalPayableAmount = addElementWithValue(DocumentoXML, "InvoiceTotalPayableAmount", null, nodeInvoiceSummary);
                                XmlElement nodeInvTotalPayableAmountMonetaryAmount = addElementWithValue(DocumentoXML, "MonetaryAmount", null, nodeInvTotalPayableAmount);
                                decimal TotalDocAux = MainMod.drdecimal(rr["TotalDoc"]);
                                decimal ValorIRSAux = MainMod.drdecimal(rr["ValorIRS"]);
                                // The payable amount adds ValorIRS to TotalDoc. TotalDoc 1230 with
                                // ValorIRS 0 gives 1230.
                                addElementWithValue(DocumentoXML, "AmountValue", TotalDocAux + ValorIRSAux, nodeInvTotalPayableAmountMonetaryAmount);
                                XmlElement nodeInvTotalPayableAmountCurrency = addElementWithValue(DocumentoXML, "Currency", null, nodeInvTotalPayableAmountMonetaryAmount);
                                addElementWithValue(DocumentoXML, "CurrencyCoded", "EUR", nodeInvTotalPayableAmountCurrency);
                                //
                            }
                        }
                    }
                }
                // Actualizar XML Output
                XmlDeclaration xmldecl = DocumentoXML.CreateXmlDeclaration("1.0", null, null);
                // The declaration goes in front of the root element. If no branch created a root,
                // it becomes the only node.
                xmldecl.Encoding = "UTF-8";
                DocumentoXML.InsertBefore(xmldecl, DocumentoXML.FirstChild);
                // The document is reparsed from its own serialized text. If no root element was
                // built, LoadXml has only the declaration to parse and throws, so no file is
                // written.
                String Nodo = DocumentoXML.InnerXml;
                DocumentoXML.LoadXml(Nodo);
                //
                if (PastaEnvioXML.EndsWith(@"\"))
                {
                    // One trailing backslash is removed so that the separator added in the next
                    // step is not doubled.
                    PastaEnvioXML = PastaEnvioXML.Substring(0, PastaEnvioXML.Length - 1);
                }
                // The path is the folder, a backslash and FactxInterno with ".xml". A folder of
                // "D:\EDI\" and the name "FT_2020FT15" give "D:\EDI\FT_2020FT15.xml".
                String CaminhoFicheiroXML = String.Format("{0}\\{1}.xml", PastaEnvioXML, FactxInterno);
                //
                Directory.CreateDirectory(PastaEnvioXML);
                //
                if (!IsFileLocked(new FileInfo(CaminhoFicheiroXML)))
                {
                    // An existing file is deleted before the new one is saved, and File.Delete
                    // does nothing when the file is absent. The path is returned only after the
                    // save.
                    System.IO.File.Delete(CaminhoFicheiroXML);
                    DocumentoXML.Save(CaminhoFicheiroXML);
                    out_xmlfilename = CaminhoFicheiroXML;
                    // The returned string is the document's InnerXml, which includes the
                    // declaration.
                    out_xmlfile_string = DocumentoXML.InnerXml;
                }
                else
                {
                    // When IsFileLocked reports the target as in use, the method fails rather than
                    // writing, and the out parameters stay empty.
                    throw new Exception(String.Format("Ficheiro em uso! {0}. ", CaminhoFicheiroXML));
                }
            }
            catch (Exception ex)
            {
                // Every exception is rethrown to the caller, and the finally block below still
                // runs first.
                throw ex;
            }
            finally
            {
                // connAux is released on every exit, including after the early close in the
                // classification guard.
                connAux.Close();
                connAux.Dispose();
            }
        }
    }
}
