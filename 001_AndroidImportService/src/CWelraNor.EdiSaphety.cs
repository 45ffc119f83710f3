/*
 * Builds an electronic invoice as an EInvoice XML file from one sales document and saves it to a
 * folder. The method first reads the EDI settings and the issuing company's details, then loads
 * the document header from MovCliente. It appends elements under one root in a fixed order:
 * document references, dates and places, supplier and buyer data, one InvoiceLine per MovProduto
 * row, up to six VAT subtotals, totals, delivery data, buyer and supplier identifiers and notes.
 * One SqlCommand is reused throughout, with its parameters cleared and re-added between queries,
 * and each data reader is closed before the next command runs on the same connection. The XML is
 * written to the configured folder, and both its path and its text are returned.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.SqlTypes;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Xml;
using System.Security.Cryptography.X509Certificates;



namespace AndroidImportService
{
    public partial class FenraTroGest
    {

        #region EDI - Formato CP VENDAS

        #region GerarFicheiro_Saphety_XML_EDI

        /// <summary>
        /// Produces the EInvoice file for the document identified by tipo, numero and ano, and
        /// returns its full path and its XML text through the two out parameters. Both outputs
        /// start as empty strings. They stay empty when MovCliente has no matching row, because no
        /// XML is then built or saved. If the target file is locked, an Exception is thrown
        /// instead.
        /// </summary>
        public void GerarFicheiro_Saphety_XML_EDI(SqlConnection conn, string tipo, string numero, string ano, out string out_xmlfilename, out string out_xmlfile_string)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root, otherNode, otherNode1, element, element1, element1b, element2;
            XmlElement element4, element5, element5b, element5c, element5d, element5e, element5f;
            int linha = 0;
            string OperationSequenceNumber = "";
            string OrderLineNumber = "";
            string ReceiverDepartmentID = "";
            string Barcode;
            string PriceAmount;
            string DescrProd;
            decimal TotalLiquido;
            decimal TotalDesconto;
            decimal ValorIlqDesc;
            decimal TaxaIva;
            decimal TaxaIvaSubTotal;
            decimal ValorIva;
            decimal ValorIvaSubTotal;
            decimal ValorIliqSubTotal;
            decimal TotalDocSubTotal;
            string OrderID;
            string TaxScheme;
            string CountryID;
            string CurrencyCode;
            bool TemReferenciasFAC;
            string PartyID;
            DateTime KBData;
            string TempoSys;
            DateTime DataPedido;

            // Supplier EAN read from EDI_Config. It is written later as SupplierEAN or
            // SupplierGLN, depending on LocalizacaoGln.
            string CodigoEAN_Fornecedor = "";
            string VPN_saphety;
            bool TemMovEnc;
            string codigoEnc;
            // Copied from EDI_Config.ExportaNumeroComposto and stays 0 when that table has no row.
            // When it is 1, the document's own reference numbers use NumDocAT instead of Tipo
            // followed by Numero.
            int off_Country = 0;
            int off_Country_tmp;
            // Only index 0 is used. It collects the per-line eco tax amounts for EcoTaxTotal.
            decimal[] ImpostosEcologicos = new decimal[3];
            decimal T_ImpostosEcologicos, VD_ImpostosEcologicos;
            string XMLPath = "";
            string md_NotaCertificacao = "";
            // Held at "C", so the customer block that adds credit and debit note references runs
            // whenever EDI_MovTerceiro has a row.
            string tipo_Identifica = "C";

            out_xmlfilename = "";
            out_xmlfile_string = "";

            string SUPPLIERS_VAT_NUMBER = "";
            string SUPPLIERS_NAME = "";
            string SUPPLIERS_ADDR = "";
            string SUPPLIERS_ZIP_CODE = "";
            string SUPPLIERS_CITY = "";
            string SUPPLIERS_COUNTRY = "";
            string SUPPLIERS_CONR = "";
            string SUPPLIERS_CAPITAL_VALUE = "";


            decimal DocIliq;
            decimal TotalValAdicEmb;
            decimal TotalTaxasEmb;


            decimal md_desconto1 = 0;
            decimal md_desconto2 = 0;
            decimal md_desconto3 = 0;
            string pt_tmp;
            DateTime dt_tmp, dt_tmp2;

            string DespFinanceiras;
            string DespNFinanceiras;

            DespFinanceiras = "0";
            DespNFinanceiras = "0";

            // Chooses the element names for the EAN values further down: 1 writes BuyerGLN and
            // SupplierGLN, and any other value writes BuyerEAN and SupplierEAN.
            var LocalizacaoGln = 0;

            SqlDataReader readCmd = null;

            DataTable rsConfig = new DataTable();
            DataTable rsEmp = new DataTable();
            // This single command object is reused for every query below. Any query that runs
            // after a Parameters.Clear() must re-add each parameter its SQL text names.
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = conn;
            // Only the first EDI_Config row is read. The same row is read again per invoice line
            // for the CriarProduto flag, so that later step needs the table to hold at least one
            // row.
            cmd.CommandText = " Select CodigoEAN, PastaEnvioXML, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(rsConfig);
            if (rsConfig.Rows.Count > 0)
            {
                DataRow Linha = rsConfig.Rows[0];
                XMLPath = Linha["PastaEnvioXML"].ToString();
                CodigoEAN_Fornecedor = Linha["CodigoEAN"].ToString();
                off_Country = MainMod.drint(Linha["ExportaNumeroComposto"]);
            }

            // --Dados da Empresa

            cmd.CommandText = " Select NomeEmpresa,ContribuinteEmpresa,MoradaEmpresa,LocalidadeEmpresa,CodPostEmpresa,PaisEmpresa,RegistoComercial,CapitalSocial from ParamGeral With (NoLock) ";

            da = new SqlDataAdapter(cmd);
            da.Fill(rsEmp);
            if (rsEmp.Rows.Count > 0)
            {
                DataRow Linha = rsEmp.Rows[0];

                SUPPLIERS_NAME = Linha["NomeEmpresa"].ToString();
                SUPPLIERS_VAT_NUMBER = Linha["ContribuinteEmpresa"].ToString();
                SUPPLIERS_ADDR = Linha["MoradaEmpresa"].ToString();
                SUPPLIERS_CITY = Linha["LocalidadeEmpresa"].ToString();
                SUPPLIERS_ZIP_CODE = Linha["CodPostEmpresa"].ToString();
                SUPPLIERS_COUNTRY = Linha["PaisEmpresa"].ToString();
                SUPPLIERS_CONR = Linha["RegistoComercial"].ToString();
                // The share capital is turned into a text number with two decimals, using "." as
                // the decimal separator and "" as the other separator argument to FDNum, for the
                // CapitalValue element.
                SUPPLIERS_CAPITAL_VALUE = MainMod.FDNum(MainMod.drdecimal(Linha["CapitalSocial"]), 2, ".", "");
            }



            // The base file name joins year, type and number with no separators. For example, ano
            // "24", tipo "FT" and numero "100" give "EInvoice_24FT100", and ".xml" is added when
            // the file is saved.
            string outfilename = string.Format("EInvoice_{0}{1}{2}", ano, tipo, numero);



            DataTable rsMovProduto = new DataTable();
            cmd.Parameters.Clear();
            // The @tipo, @numero and @ano parameters added here stay on the command. The
            // EDI_MovTerceiro and first MovProduto queries that follow reuse them without
            // re-adding.
            cmd.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;

            da = new SqlDataAdapter(cmd);
            da.Fill(rsMovProduto);


            // Everything below, including the file write, depends on the document header existing.
            // Only the first matching header row is used.
            if (rsMovProduto.Rows.Count > 0)
            {
                doc.CreateProcessingInstruction("xml", "version='1.0' encoding='ISO-8859-1'");

                root = doc.CreateElement("EInvoice");

                DataRow rsMovProdutoRow = rsMovProduto.Rows[0];

                element2 = doc.CreateElement("Version");
                element2.InnerText = "XML v4.0";
                root.AppendChild(element2);


                element2 = doc.CreateElement("InvoiceTypeCode");
                // The CodigoEDI value of the document type, looked up through ResultaCampo in
                // TabTipoMov by Codigo, is cut to its first three characters. A code shorter than
                // three characters makes Substring throw ArgumentOutOfRangeException.
                setElementValue(element2, ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", rsMovProdutoRow["Tipo"].ToString(), "", conn).ToString().Substring(0, 3));

                root.AppendChild(element2);


                element2 = doc.CreateElement("CurrencyCodeList");
                element2.InnerText = "ISO4217";
                root.AppendChild(element2);


                element2 = doc.CreateElement("CurrencyCode");
                element2.InnerText = "EUR";
                root.AppendChild(element2);

                /*OPTIONAL Field*/
                /*EInvoice.InvoiceReferences -> REFERÊNCIAS A OUTROS DOCUMENTOS
                 Campos OPTIONAIS*/


                DataTable rsEDIMovTerceito = new DataTable();
                // Runs with the @tipo, @numero and @ano parameters still on the command from the
                // MovCliente query. The row found here drives both the references block and the
                // departure and delivery data.
                cmd.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";

                da = new SqlDataAdapter(cmd);
                da.Fill(rsEDIMovTerceito);
                DataRow rsEDIMovTerceitoRow = null;
                // All InvoiceReferences elements are built only when an EDI_MovTerceiro row
                // exists. Its first row supplies the customer order reference, coded "ON".
                if (rsEDIMovTerceito.Rows.Count > 0)
                {
                    TemReferenciasFAC = true;
                    rsEDIMovTerceitoRow = rsEDIMovTerceito.Rows[0];

                    element = doc.CreateElement("InvoiceReferences");
                    root.AppendChild(element);


                    element1 = doc.CreateElement("DocRefNumber");
                    setElementValue(element1, rsEDIMovTerceitoRow["RefNumeroEncomenda"]);
                    element.AppendChild(element1);


                    element1 = doc.CreateElement("DocRefNumberCode");
                    element1.InnerText = "ON";
                    element.AppendChild(element1);


                    element1 = doc.CreateElement("DocRefDate");

                    // Takes the order number from the first document line that has a non-empty
                    // NumEncomenda. It still uses the tipo, numero and ano parameters from the
                    // header query.
                    cmd.CommandText = string.Format("Select top 1 NumEncomenda from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and NumEncomenda<>''");

                    readCmd = cmd.ExecuteReader();




                    string ClMovEnc_NumEnc = "";
                    if (readCmd.Read())
                    {
                        ClMovEnc_NumEnc = readCmd["NumEncomenda"].ToString();
                    }

                    readCmd.Close();
                    // With no order number on any line, the reference date falls back to the
                    // document date. Otherwise it is the DataPedido that ResultaCampo finds in
                    // CliMovEnc for that order number. Either value has a midnight time appended.
                    if (ClMovEnc_NumEnc.Trim().Equals(""))
                    {
                        element1.InnerText = string.Format("{0}T00:00:00", rsMovProdutoRow["Data"]);

                    }
                    else
                    {
                        element1.InnerText = string.Format("{0}T00:00:00", ResultaCampo("CliMovEnc", "DataPedido", "NumEnc", ClMovEnc_NumEnc, "", conn));

                    }
                    element.AppendChild(element1);
                    readCmd.Close();



                    /*DocAdv - Obter número e data de documentos de distribuição*/
                    /*Filtrar por diferente de ""*/

                    cmd.Parameters.Clear();
                    // After the parameters are cleared, this query matches on the document date,
                    // not the year. DISTINCT gives one row per guide type, number and date.
                    cmd.CommandText = "Select Distinct TipoGuia,NumGuia,DataGuia from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Data=@data and TipoGuia<>'' ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = rsMovProdutoRow["Data"];

                    readCmd = cmd.ExecuteReader();

                    bool temguias = false;
                    // Each distinct guide becomes its own InvoiceReferences element coded "DQ",
                    // with Tipo and Numero joined as the number. For example, TipoGuia "GR" and
                    // NumGuia "15" give "GR15".
                    while (readCmd.Read())
                    {
                        temguias = true;
                        TemReferenciasFAC = true;

                        element = doc.CreateElement("InvoiceReferences");
                        root.AppendChild(element);



                        element1 = doc.CreateElement("DocRefNumber");
                        setElementValue(element1, string.Format("{0}{1}", readCmd["TipoGuia"], readCmd["NumGuia"]));

                        element.AppendChild(element1);

                        element1 = doc.CreateElement("DocRefNumberCode");
                        element1.InnerText = "DQ";
                        element.AppendChild(element1);


                        element1 = doc.CreateElement("DocRefDate");
                        element1.InnerText = string.Format("{0}T00:00:00", readCmd["DataGuia"]);
                        element.AppendChild(element1);

                    }

                    readCmd.Close();


                    // Runs only when no guide was found. If the client's
                    // InvoiceReferencesComDadosFAC flag in EDI_Clientes is 1, the invoice then
                    // references itself as a "DQ" document.
                    if (!temguias)
                    {

                        if (MainMod.drint(ResultaCampo("EDI_Clientes", "InvoiceReferencesComDadosFAC", "Cliente", rsMovProdutoRow["Codigo"].ToString(), "", conn)) == 1)
                        {
                            TemReferenciasFAC = true;

                            element = doc.CreateElement("InvoiceReferences");
                            root.AppendChild(element);


                            element1 = doc.CreateElement("DocRefNumber");
                            // Uses the same numbering rule as SuppliersEInvoiceNumber further
                            // down, so the self-reference and the invoice number match.
                            if (off_Country == 1)
                            {
                                setElementValue(element1, string.Format("{0}", rsMovProdutoRow["NumDocAT"]));
                            }
                            else
                            {
                                setElementValue(element1, string.Format("{0}{1}", rsMovProdutoRow["Tipo"], rsMovProdutoRow["Numero"]));
                            }
                            element.AppendChild(element1);


                            element1 = doc.CreateElement("DocRefNumberCode");
                            element1.InnerText = "DQ";
                            element.AppendChild(element1);


                            element1 = doc.CreateElement("DocRefDate");
                            element1.InnerText = string.Format("{0}T00:00:00", rsMovProdutoRow["Data"]);
                            element.AppendChild(element1);
                        }
                    }


                    if (tipo_Identifica.Equals("C"))
                    {
                        /*DOCUMENTOS ADJUNTOS - Cliente (Notas Crédito)*/
                        /*DOCUMENTOS ADJUNTOS - Cliente (Notas Débito)*/
                        if (rsMovProdutoRow["Afecta"].ToString().Equals("D-") || rsMovProdutoRow["Afecta"].ToString().Equals("C+"))
                        {
                            // This block runs only for documents whose Afecta is "D-" or "C+". It
                            // first lists the documents this one is linked to in Atribui (Tipo0,
                            // Num0, Data0 match this document), coding each "IV".
                            cmd.Parameters.Clear();
                            cmd.CommandText = "Select Tipo1,Num1,Data1 from Atribui With (NoLock) where Tipo0=@tipo and Num0=@numero and Data0=@data";
                            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                            cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = rsMovProdutoRow["Data"];

                            readCmd = cmd.ExecuteReader();

                            while (readCmd.Read())
                            {
                                element = doc.CreateElement("InvoiceReferences");
                                root.AppendChild(element);


                                element1 = doc.CreateElement("DocRefNumber");
                                setElementValue(element1, string.Format("{0}{1}", readCmd["Tipo1"], readCmd["Num1"]));

                                element.AppendChild(element1);


                                element1 = doc.CreateElement("DocRefNumberCode");
                                element1.InnerText = "IV";
                                element.AppendChild(element1);


                                element1 = doc.CreateElement("DocRefDate");
                                element1.InnerText = string.Format("{0}T00:00:00", readCmd["Data1"]);
                                element.AppendChild(element1);

                            }

                            readCmd.Close();



                            cmd.Parameters.Clear();
                            // This query reads the links in the opposite direction, where this
                            // document is the Tipo1, Num1, Data1 side. A document linked both ways
                            // therefore gets two "IV" references.
                            cmd.CommandText = "Select Tipo0,Num0,Data0 from Atribui With (NoLock) where Tipo1=@tipo and Num1=@numero and Data1=@data";
                            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                            cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = rsMovProdutoRow["Data"];

                            readCmd = cmd.ExecuteReader();

                            while (readCmd.Read())
                            {
                                element = doc.CreateElement("InvoiceReferences");
                                root.AppendChild(element);


                                element1 = doc.CreateElement("DocRefNumber");
                                setElementValue(element1, string.Format("{0}{1}", readCmd["Tipo0"], readCmd["Num0"]));

                                element.AppendChild(element1);


                                element1 = doc.CreateElement("DocRefNumberCode");
                                element1.InnerText = "IV";
                                element.AppendChild(element1);


                                element1 = doc.CreateElement("DocRefDate");
                                element1.InnerText = string.Format("{0}T00:00:00", readCmd["Data0"]);
                                element.AppendChild(element1);

                            }
                            readCmd.Close();

                        }


                    }

                    if (!TemReferenciasFAC)
                    {
                        element = doc.CreateElement("InvoiceReferences");
                        root.AppendChild(element);


                        element1 = doc.CreateElement("DocRefNumber");
                        element.AppendChild(element1);


                        element1 = doc.CreateElement("DocRefNumberCode");
                        element.AppendChild(element1);


                        element1 = doc.CreateElement("DocRefDate");
                        element.AppendChild(element1);


                    }
                }



                /*Obrigatorio - Documento Identificação do Plano Controlo Factura*/
                /*EInvoice.SuppliersEInvoiceNumber <- Nº FISCAL A CONSIDERAR PELO CLIENTE
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("SuppliersEInvoiceNumber");
                // Gives the fiscal number the client uses. It is NumDocAT when
                // ExportaNumeroComposto is 1, and otherwise Tipo followed by Numero, for example
                // "FT" and "100" giving "FT100".
                if (off_Country == 1)
                {
                    setElementValue(element1, rsMovProdutoRow["NumDocAT"]);
                }
                else
                {
                    setElementValue(element1, string.Format("{0}{1}", rsMovProdutoRow["Tipo"], rsMovProdutoRow["Numero"]));
                }
                root.AppendChild(element1);

                /*Obrigatorio - Data Documento*/
                /*EInvoice.InvoiceDate <- DATA DO DOCUMENTO
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("InvoiceDate");
                // The date is the text the Data column yields, followed by a fixed midnight time.
                // The output format therefore depends on how that column converts to a string.
                element1.InnerText = string.Format("{0}T00:00:00", rsMovProdutoRow["Data"]);
                root.AppendChild(element1);
                // The time of day comes from the document's datasys field. Its hour, minute and
                // second pass through Zerar with width 2 and filler "0", and are joined as
                // T{h}:{m}:{s} for the departure and delivery dates.
                dt_tmp = MainMod.drDateTime(rsMovProdutoRow["datasys"]);
                TempoSys = string.Format("T{0}:{1}:{2}", MainMod.Zerar(dt_tmp.Hour.ToString(), 2, "0"), MainMod.Zerar(dt_tmp.Minute.ToString(), 2, "0"), MainMod.Zerar(dt_tmp.Second.ToString(), 2, "0"));



                /*OPTIONAL Field*/
                /*EInvoice.DeparturePlace -> LOCALIZAÇÃO HABITUAL DAS MERCADORIAS
                 EInvoice.DepartureDate -> DATA FORNECIMENTO
                 EInvoice.DeliveryPlace -> LOCALIZAÇÃO REAL DAS MERCADORIAS
                 EInvoice.DeliveryDate -> DATA DE ENTREGA DA MERCADORIA
                 Campos OPTIONAIS*/
                if (rsEDIMovTerceito.Rows.Count > 0)
                {
                    element1 = doc.CreateElement("DeparturePlace");
                    setElementValue(element1, rsEDIMovTerceitoRow["CargaLocal"]);
                    root.AppendChild(element1);


                    // CargaData is converted with ConvDataSemSep before the emptiness check. Each
                    // branch then writes the converted date as yyyy-MM-dd followed by the time
                    // from datasys.
                    pt_tmp = rsEDIMovTerceitoRow["CargaData"].ToString();
                    dt_tmp = ConvDataSemSep(pt_tmp);

                    element1 = doc.CreateElement("DepartureDate");
                    if (rsEDIMovTerceitoRow["CargaData"].ToString().Length > 0)
                    {
                        if (pt_tmp.Contains("-"))
                        {
                            setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                        }
                        else
                        {
                            setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                        }
                    }
                    else
                    {
                        setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                    }
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DeliveryPlace");
                    setElementValue(element1, rsEDIMovTerceitoRow["DesCargaLocal"]);
                    root.AppendChild(element1);

                    // DesCargaData is handled like CargaData, except when it is empty. In that
                    // case the branch below uses the raw document Data text instead of the
                    // converted date.
                    pt_tmp = rsEDIMovTerceitoRow["DesCargaData"].ToString();
                    dt_tmp = ConvDataSemSep(pt_tmp);

                    element1 = doc.CreateElement("DeliveryDate");
                    if (rsEDIMovTerceitoRow["DesCargaData"].ToString().Length > 0)
                    {
                        if (pt_tmp.Contains("-"))
                        {
                            setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));

                        }
                        else
                        {
                            setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                        }
                    }
                    else
                    {
                        setElementValue(element1, string.Format("{0}{1}", rsMovProdutoRow["Data"], TempoSys));
                    }
                    root.AppendChild(element1);
                }
                else
                {

                    // Without an EDI_MovTerceiro row, the places come from the header's Carga and
                    // Descarga fields. Both dates use the document date in yyyy-MM-dd form with
                    // the datasys time.
                    dt_tmp = MainMod.drDateTime(rsMovProdutoRow["Data"]);
                    element1 = doc.CreateElement("DeparturePlace");
                    setElementValue(element1, rsMovProdutoRow["Carga"].ToString());
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DepartureDate");
                    setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DeliveryPlace");
                    setElementValue(element1, rsMovProdutoRow["Descarga"]);
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DeliveryDate");
                    setElementValue(element1, string.Format("{0}{1}", dt_tmp.ToString("yyyy-MM-dd"), TempoSys));
                    root.AppendChild(element1);
                }

                /*OPTIONAL Field*/
                /*EInvoice.TransportId -> MATRICULA TRANSPORTADOR
                 Campo OPTIONAL*/
                element1 = doc.CreateElement("TransportId");
                setElementValue(element1, rsMovProdutoRow["Matricula"]);
                root.AppendChild(element1);
                /*EInvoice.DepartureDate -> DATA FORNECIMENTO
                 "EInvoice.ServiceTermDate -> DATA ENTREGA SERVIÇO DESDOBRAMENTO
                 Campo OBRIGATORIO*/
                element1 = doc.CreateElement("ServiceTermDate");
                // The service term date is always the document date at midnight.
                element1.InnerText = string.Format("{0}T00:00:00", rsMovProdutoRow["Data"]);
                root.AppendChild(element1);


                /*Obrigatorio - Identificação do Emissor do Documento*/
                /*EInvoice.SuppliersName -> NOME FORNECEDOR
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("SuppliersName");
                setElementValue(element1, SUPPLIERS_NAME);
                root.AppendChild(element1);

                /*EInvoice.SuppliersAddr -> MORADA FORNECEDOR
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("SuppliersAddr");
                setElementValue(element1, SUPPLIERS_ADDR);
                root.AppendChild(element1);

                /*EInvoice.VATNumber -> NIF FORNECEDOR
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("VATNumber");
                setElementValue(element1, SUPPLIERS_VAT_NUMBER);
                root.AppendChild(element1);

                /*EInvoice.SuppliersCon -> Nº CONSERVATÓRIA
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("SuppliersConR");
                setElementValue(element1, SUPPLIERS_CONR);
                root.AppendChild(element1);

                /*EInvoice.CapitalValue -> CAPITAL SOCIAL
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("CapitalValue");
                setElementValue(element1, SUPPLIERS_CAPITAL_VALUE);
                root.AppendChild(element1);


                /*Obrigatorio - Identificação do Adquirente do Produto*/
                /*EInvoice.BuyersVATNumber -> NIF CLIENTE
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("BuyersVATNumber");
                // The buyer's VAT number, name and address come straight from the document header,
                // not from the client master table.
                setElementValue(element1, rsMovProdutoRow["Contribuinte"]);
                root.AppendChild(element1);

                /*EInvoice.BuyersName -> NOME CLIENTE
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("BuyersName");
                setElementValue(element1, rsMovProdutoRow["Descricao"]);
                root.AppendChild(element1);


                /*EInvoice.BuyersAddr -> MORADA CLIENTE
                 Campo OBRIGATÓRIO*/
                element1 = doc.CreateElement("BuyersAddr");
                setElementValue(element1, rsMovProdutoRow["Morada"]);
                root.AppendChild(element1);



                /*INICIO LINHA DO Documento*/

                /*EInvoice.InvoiceLine[].VPN -> REFERENCIA DESIGNAÇÃO DO FORNECEDOR PARA O ARTIGO
                 Campo OPTIONAL*/

                linha = 0;
                // Reset before the line loop, so EcoTaxTotal holds only this document's lines.
                ImpostosEcologicos[0] = 0;
                VD_ImpostosEcologicos = 0;


                // This query matches lines on type, number and date, not year. Each row returned
                // becomes one numbered InvoiceLine, in the order the rows come back.
                DataTable rsMovProduto_dt = new DataTable();
                cmd.Parameters.Clear();
                cmd.CommandText = " Select * from MovProduto with(nolock) Where Tipo=@tipo and Numero=@numero and Data=@data ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = rsMovProdutoRow["Data"];

                da = new SqlDataAdapter(cmd);
                da.Fill(rsMovProduto_dt);
                if (rsMovProduto_dt.Rows.Count > 0)
                {
                    foreach (DataRow rsMovProduto_row in rsMovProduto_dt.Rows)
                    {

                        // Checks whether the product already has an EDI_Produtos row. A missing
                        // row is created only when EDI_Config.CriarProduto is 1.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "Select Produto from EDI_Produtos Where Produto=@pro ";
                        cmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = rsMovProduto_row["Codigo"].ToString();

                        bool CriarProduto = false;
                        readCmd = cmd.ExecuteReader();
                        if (!readCmd.Read())
                        {
                            if (MainMod.drint(rsConfig.Rows[0]["CriarProduto"]) == 1)
                            {
                                CriarProduto = true;
                            }
                        }
                        readCmd.Close();

                        // The product code is passed as both arguments. This runs before the
                        // Produto_EAN lookup just below, so that lookup can see a newly inserted
                        // row.
                        if (CriarProduto)
                        {
                            Insert_EDI_Produtos(conn, rsMovProduto_row["Codigo"].ToString(), rsMovProduto_row["Codigo"].ToString());

                        }


                        // Numbers the lines from 1. After the loop, the last value is also written
                        // as LineNumberTotal, so the count equals the number of InvoiceLine
                        // elements.
                        linha++;

                        element = doc.CreateElement("InvoiceLine");
                        root.AppendChild(element);



                        element1 = doc.CreateElement("LineNumber");
                        element1.InnerText = linha.ToString();
                        element.AppendChild(element1);


                        element1 = doc.CreateElement("TradedUnitCode");
                        // TradedUnitCode is the Produto_EAN stored for the product in
                        // EDI_Produtos, found by ResultaCampo.
                        setElementValue(element1, ResultaCampo("EDI_Produtos", "Produto_EAN", "Produto", rsMovProduto_row["Codigo"].ToString(), "", conn));
                        element.AppendChild(element1);



                        element1 = doc.CreateElement("VPN");
                        setElementValue(element1, rsMovProduto_row["Codigo"]);
                        element.AppendChild(element1);

                        element1 = doc.CreateElement("Description");
                        setElementValue(element1, rsMovProduto_row["Descricao"]);
                        element.AppendChild(element1);




                        element1 = doc.CreateElement("NetUnitPrice");
                        // Net unit price is the net line value after discount divided by the
                        // normal quantity. For example, ValorIliq 100.00 less TotalDesconto 10.00
                        // over QuantNormal 4 gives 22.500 at three decimals. A zero quantity gives
                        // a net unit price of 0.
                        TotalLiquido = MainMod.drdecimal(rsMovProduto_row["QuantNormal"]) == 0 ? 0 : (MainMod.drdecimal(rsMovProduto_row["ValorIliq"]) - MainMod.drdecimal(rsMovProduto_row["TotalDesconto"])) / (MainMod.drdecimal(rsMovProduto_row["QuantNormal"]));
                        element1.InnerText = ValorToXML(TotalLiquido, 3);
                        element.AppendChild(element1);



                        // Packaging data comes from EDI_Produtos. When the product has no row
                        // there, an empty PackUOMCode and a PackUnits of "0.000" are written
                        // instead, so both elements always appear on the line.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "Select TipoEmbalagem,QuantidadePorEmbalagem from EDI_Produtos Where Produto=@pro ";
                        cmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = rsMovProduto_row["Codigo"].ToString();

                        readCmd = cmd.ExecuteReader();
                        if (readCmd.Read())
                        {
                            element1 = doc.CreateElement("PackUOMCode");
                            setElementValue(element1, readCmd["TipoEmbalagem"]);
                            element.AppendChild(element1);

                            element1 = doc.CreateElement("PackUnits");
                            element1.InnerText = ValorToXML(readCmd["QuantidadePorEmbalagem"], 3);
                            element.AppendChild(element1);

                        }
                        else
                        {
                            element1 = doc.CreateElement("PackUOMCode");
                            element.AppendChild(element1);

                            element1 = doc.CreateElement("PackUnits");
                            element1.InnerText = "0.000";
                            element.AppendChild(element1);

                        }

                        readCmd.Close();

                        element1 = doc.CreateElement("LineNetTotal");
                        // The line net total is the line value less its total discount at two
                        // decimals. For example, ValorIliq 50.00 and TotalDesconto 5.00 give
                        // 45.00.
                        TotalLiquido = MainMod.drdecimal(rsMovProduto_row["ValorIliq"]) - MainMod.drdecimal(rsMovProduto_row["TotalDesconto"]);
                        element1.InnerText = ValorToXML(TotalLiquido, 2);
                        element.AppendChild(element1);


                        element1 = doc.CreateElement("QuantityUOMCode");
                        setElementValue(element1, rsMovProduto_row["Unidade"]);
                        element.AppendChild(element1);
                        /*EInvoice.InvoiceLine[].Amount -> QUANTIDADE*/
                        element1 = doc.CreateElement("Amount");
                        // The quantity is QuantNormal, the same divisor the net unit price uses
                        // above.
                        TotalLiquido = MainMod.drdecimal(rsMovProduto_row["QuantNormal"]);
                        element1.InnerText = ValorToXML(TotalLiquido, 3);
                        element.AppendChild(element1);



                        element1 = doc.CreateElement("CurrencyISOCode");
                        element1.InnerText = "EUR";
                        element.AppendChild(element1);



                        element1 = doc.CreateElement("GrossUnitPrice");
                        TotalLiquido = MainMod.drdecimal(rsMovProduto_row["Preco"]);
                        element1.InnerText = ValorToXML(TotalLiquido, 3);
                        element.AppendChild(element1);



                        // This Discount element holds the line's total discount amount. The
                        // DiscountItem blocks below instead carry each percentage together with
                        // its value.
                        element1 = doc.CreateElement("Discount");
                        TotalLiquido = MainMod.drdecimal(rsMovProduto_row["TotalDesconto"]);
                        element1.InnerText = ValorToXML(TotalLiquido, 3);
                        element.AppendChild(element1);


                        /*Opcionais EDI - taxa de reciclagem, tara, emb,ecotaxas */

                        ImpostosEcologicos[0] = ImpostosEcologicos[0] + Get_Imposto_ImpostosMovProduto(conn, rsMovProduto_row["Codigo"].ToString(), rsMovProduto_row["Identifica"].ToString(), rsMovProduto_row["CliFor"].ToString(), rsMovProduto_row["Terceiro"].ToString(), rsMovProduto_row["Tipo"].ToString(), rsMovProduto_row["Numero"].ToString(), rsMovProduto_row["Ano"].ToString(), true, "", false);


                        // The line's latest acceptable date is its own Data at midnight. The eco
                        // tax for the line has already been added to ImpostosEcologicos[0] just
                        // above.
                        element1 = doc.CreateElement("LatestAcceptableDate");
                        element1.InnerText = string.Format("{0}T00:00:00", rsMovProduto_row["Data"]);
                        element.AppendChild(element1);


                        /*EInvoice.InvoiceLine[].TaxItem -> DADOS IVA DA LINHA E VALORES*/
                        element4 = doc.CreateElement("TaxItem");
                        element.AppendChild(element4);

                        element1 = doc.CreateElement("TaxCode");
                        element1.InnerText = "VAT";
                        element4.AppendChild(element1);


                        // Each line carries one VAT TaxItem, with the rate at two decimals and the
                        // line's VAT amount at three decimals, both taken as stored on the line.
                        element1 = doc.CreateElement("TaxRate");
                        TaxaIva = MainMod.drdecimal(rsMovProduto_row["IvaTaxa"]);
                        element1.InnerText = ValorToXML(TaxaIva, 2);
                        element4.AppendChild(element1);



                        element1 = doc.CreateElement("TaxValue");
                        ValorIva = MainMod.drdecimal(rsMovProduto_row["ValorIva"]);
                        element1.InnerText = ValorToXML(ValorIva, 3);
                        element4.AppendChild(element1);
                        /*EInvoice.InvoiceLine[].DiscountItem -> DADOS DESCONTOS DA LINHA*/
                        if (MainMod.drdecimal(rsMovProduto_row["DescontoPer1"]) != 0)
                        {
                            // A DiscountItem is written only for each discount percentage that is
                            // not zero, so a line has between zero and three of them. Each pairs
                            // the percentage with the matching ValDesconto amount.
                            element4 = doc.CreateElement("DiscountItem");
                            element.AppendChild(element4);

                            element1 = doc.CreateElement("Discount");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["DescontoPer1"]), 2);
                            element4.AppendChild(element1);


                            element1 = doc.CreateElement("DiscountValue");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["ValDesconto1"]), 3);
                            element4.AppendChild(element1);

                        }
                        if (MainMod.drdecimal(rsMovProduto_row["DescontoPer2"]) != 0)
                        {
                            element4 = doc.CreateElement("DiscountItem");
                            element.AppendChild(element4);

                            element1 = doc.CreateElement("Discount");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["DescontoPer2"]), 2);
                            element4.AppendChild(element1);

                            element1 = doc.CreateElement("DiscountValue");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["ValDesconto2"]), 3);
                            element4.AppendChild(element1);
                        }
                        if (MainMod.drdecimal(rsMovProduto_row["DescontoPer3"]) != 0)
                        {
                            element4 = doc.CreateElement("DiscountItem");
                            element.AppendChild(element4);


                            element1 = doc.CreateElement("Discount");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["DescontoPer3"]), 2);
                            element4.AppendChild(element1);


                            element1 = doc.CreateElement("DiscountValue");
                            element1.InnerText = ValorToXML(MainMod.drdecimal(rsMovProduto_row["ValDesconto3"]), 3);
                            element4.AppendChild(element1);
                        }
                        /*Verificar se existem linhas de IVA*/
                    }
                }
                // Up to six VAT subtotals are written. Each appears only when its TabIva code is
                // non-blank after trimming, and they keep the order 1 to 6.
                var TabIva1 = rsMovProdutoRow["TabIva1"].ToString();
                if (TabIva1.Trim().Length > 0)
                {
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva1"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva1"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // The taxable base for the rate is the value less the discount for that slot.
                    // For example, Valor1 200 and Desconto1 15 give a TotalValueForTax of 185.000.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor1"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto1"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);

                }

                var TabIva2 = rsMovProdutoRow["TabIva2"].ToString();
                if (TabIva2.Trim().Length > 0)
                {
                    /*EInvoice.TaxSubTotal.TotalValueAtRate*/
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva2"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva2"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // This slot uses the same pattern as slot 1, with the Taxiva2, ValIva2, Valor2
                    // and Desconto2 fields.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor2"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto2"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);
                }

                var TabIva3 = rsMovProdutoRow["TabIva3"].ToString();
                if (TabIva3.Trim().Length > 0)
                {
                    /*EInvoice.TaxSubTotal.TotalValueAtRate*/
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva3"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva3"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // The base for slot 3 is Valor3 less Desconto3, written at three decimals like
                    // the other slots.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor3"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto3"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);
                }

                var TabIva4 = rsMovProdutoRow["TabIva4"].ToString();
                if (TabIva4.Trim().Length > 0)
                {
                    /*EInvoice.TaxSubTotal.TotalValueAtRate*/
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva4"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva4"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // The base for slot 4 is Valor4 less Desconto4.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor4"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto4"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);
                }

                var TabIva5 = rsMovProdutoRow["TabIva5"].ToString();
                if (TabIva5.Trim().Length > 0)
                {
                    /*EInvoice.TaxSubTotal.TotalValueAtRate*/
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva5"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva5"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // The base for slot 5 is Valor5 less Desconto5.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor5"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto5"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);
                }
                var TabIva6 = rsMovProdutoRow["TabIva6"].ToString();
                if (TabIva6.Trim().Length > 0)
                {
                    /*EInvoice.TaxSubTotal.TotalValueAtRate*/
                    element5 = doc.CreateElement("TaxSubTotal");
                    root.AppendChild(element5);

                    TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Taxiva6"]);
                    element1 = doc.CreateElement("TaxRate");
                    element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                    element5.AppendChild(element1);


                    element1 = doc.CreateElement("TaxCode");
                    element1.InnerText = "VAT";
                    element5.AppendChild(element1);

                    ValorIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["ValIva6"]);
                    element1 = doc.CreateElement("TotalValueAtRate");
                    element1.InnerText = ValorToXML(ValorIvaSubTotal, 3);
                    element5.AppendChild(element1);


                    // The base for slot 6 is Valor6 less Desconto6. Six is the highest slot read
                    // from the header.
                    ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor6"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto6"]);
                    element1 = doc.CreateElement("TotalValueForTax");
                    element1.InnerText = ValorToXML(ValorIliqSubTotal, 3);
                    element5.AppendChild(element1);
                }
                /*EInvoice.TaxValueAmount.LineValueTotal -> TOTAL DA LINHA COM IMPOSTOS*/
                element1 = doc.CreateElement("LineValueTotal");
                // LineValueTotal and TaxableTotal both hold the document value less the document
                // discount. For example, Valor 300 and Desconto 20 give 280.00 in each.
                ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto"]);
                element1.InnerText = ValorToXML(ValorIliqSubTotal, 2);
                root.AppendChild(element1);

                element1 = doc.CreateElement("TaxableTotal");
                ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor"]) - MainMod.drdecimal(rsMovProdutoRow["Desconto"]);
                element1.InnerText = ValorToXML(ValorIliqSubTotal, 2);
                root.AppendChild(element1);
                /*EInvoice.TaxValueAmount.TaxTotal -> TOTAL IVA*/
                element1 = doc.CreateElement("TaxTotal");
                // TaxTotal is the header's Iva field and NetPaymentTotal is its Totaldoc field.
                // Both are written at two decimals as stored, not summed from the lines.
                TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Iva"]);
                element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                root.AppendChild(element1);

                /*EInvoice.TaxValueAmount.NetPaymentTotal -> TOTAL LIQUIDO*/
                element1 = doc.CreateElement("NetPaymentTotal");
                TaxaIvaSubTotal = MainMod.drdecimal(rsMovProdutoRow["Totaldoc"]);
                element1.InnerText = ValorToXML(TaxaIvaSubTotal, 2);
                root.AppendChild(element1);
                /*Opcionais EDI - taxa de reciclagem, tara, emb, ecotaxas*/
                element1 = doc.CreateElement("EcoTaxTotal");
                // The eco tax total is the sum of the per-line amounts from
                // Get_Imposto_ImpostosMovProduto collected in the loop, at three decimals. It is
                // "0.000"-style zero when the document has no lines.
                element1.InnerText = ValorToXML(ImpostosEcologicos[0], 3);
                root.AppendChild(element1);

                element1 = doc.CreateElement("DueDate");
                element1.InnerText = element1.InnerText = string.Format("{0}T00:00:00", rsMovProdutoRow["DataVenc"]);
                root.AppendChild(element1);

                /*EInvoice.BuyersPostalCode -> CÓDIGO POSTAL CLIENTE*/
                element1 = doc.CreateElement("BuyersPostalCode");
                setElementValue(element1, rsMovProdutoRow["CodPostal"]);
                root.AppendChild(element1);
                /*EInvoice.BuyersCity -> CIDADE CLIENTE*/
                element1 = doc.CreateElement("BuyersCity");
                setElementValue(element1, rsMovProdutoRow["Local"]);
                root.AppendChild(element1);
                /*EInvoice.BuyersTaxAgencyCode -> PAIS CLIENTE*/
                element1 = doc.CreateElement("BuyersTaxAgencyCode");
                // The buyer's country is the Pais column of the Clientes table for the document's
                // client code.
                setElementValue(element1, ResultaCampo("Clientes", "Pais", "Codigo", rsMovProdutoRow["Codigo"].ToString(), "", conn));
                root.AppendChild(element1);


                /*EInvoice.SuppliersPostalCode -> CÓDIGO POSTAL FORNECEDOR*/
                /*Obrigatorio*/
                element1 = doc.CreateElement("SuppliersPostalCode");
                setElementValue(element1, SUPPLIERS_ZIP_CODE);
                root.AppendChild(element1);



                /*EInvoice.SuppliersCity -> CIDADE FORNECEDOR*/
                /*Obrigatorio*/
                element1 = doc.CreateElement("SuppliersCity");
                setElementValue(element1, SUPPLIERS_CITY);
                root.AppendChild(element1);



                /*EInvoice.SuppliersTaxAgencyCode -> PAIS FORNECEDOR*/
                /*Obrigatorio*/
                element1 = doc.CreateElement("SuppliersTaxAgencyCode");
                setElementValue(element1, SUPPLIERS_COUNTRY);
                root.AppendChild(element1);



                /*FACLINHAEDI["NumEncomenda"]*/

                codigoEnc = "";
                cmd.Parameters.Clear();
                // Picks an order number from a line whose NumEncomenda is not empty. The first row
                // the reader returns is used, and codigoEnc stays "" when there is none.
                cmd.CommandText = @"Select MNumEncomenda=isnull(NumEncomenda,'') from Movproduto With (NoLock) where Tipo=@tipo and Numero=@numero and Data=@data and NumEncomenda<>'' ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = rsMovProdutoRow["Data"];

                readCmd = cmd.ExecuteReader();
                if (readCmd.Read())
                {
                    codigoEnc = readCmd["MNumEncomenda"].ToString();
                }
                readCmd.Close();


                cmd.Parameters.Clear();
                DataTable rsMovEncGeral_dt = new DataTable();
                // Delivery data first comes from the EDI order received from this client with that
                // number. With codigoEnc empty, the match is against Numero = ''.
                cmd.CommandText = "Select * from EDI_MovEnc With (NoLock) Where CliFor='C' and Terceiro=@terceiro and Numero=@numenc ";
                cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = rsMovProdutoRow["Codigo"];
                cmd.Parameters.Add("@numenc", SqlDbType.VarChar).Value = codigoEnc;
                da = new SqlDataAdapter(cmd);
                da.Fill(rsMovEncGeral_dt);
                if (rsMovEncGeral_dt.Rows.Count > 0)
                {
                    DataRow rsMovEncGeral = rsMovEncGeral_dt.Rows[0];


                    element1 = doc.CreateElement("DeliveryName");
                    setElementValue(element1, rsMovEncGeral["NomeLocalEntrega"]);
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DeliveryAddr");
                    setElementValue(element1, rsMovEncGeral["MoradaLocalEntrega"]);
                    root.AppendChild(element1);
                    element1 = doc.CreateElement("DeliveryPostalCode");
                    setElementValue(element1, rsMovEncGeral["CodigoPostalLocalEntrega"]);
                    root.AppendChild(element1);

                    element1 = doc.CreateElement("DeliveryCity");
                    setElementValue(element1, rsMovEncGeral["LocalidadeLocalEntrega"]);
                    root.AppendChild(element1);
                }
                else
                {
                    // When no EDI order matches, the client's default delivery location in
                    // EDI_Clientes is used. If neither table has a row, no Delivery elements are
                    // written at all.
                    cmd.Parameters.Clear();
                    DataTable rsEDICliente = new DataTable();
                    cmd.CommandText = "Select * from EDI_Clientes With (NoLock) Where Cliente=@terceiro ";
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = rsMovProdutoRow["Codigo"];
                    da = new SqlDataAdapter(cmd);
                    da.Fill(rsEDICliente);
                    if (rsEDICliente.Rows.Count > 0)
                    {
                        DataRow rsEDIClienterow = rsEDICliente.Rows[0];

                        element1 = doc.CreateElement("DeliveryName");
                        setElementValue(element1, rsEDIClienterow["NomeLocalEntrega"]);
                        root.AppendChild(element1);

                        element1 = doc.CreateElement("DeliveryAddr");
                        setElementValue(element1, rsEDIClienterow["MoradaLocalEntrega"]);
                        root.AppendChild(element1);
                        element1 = doc.CreateElement("DeliveryPostalCode");
                        setElementValue(element1, rsEDIClienterow["CodigoPostalLocalEntrega"]);
                        root.AppendChild(element1);
                        element1 = doc.CreateElement("DeliveryCity");
                        setElementValue(element1, rsEDIClienterow["LocalidadeLocalEntrega"]);
                        root.AppendChild(element1);
                    }

                }

                /*EInvoice.LineNumberTotal -> Nº TOTAL DE LINHAS*/
                element1 = doc.CreateElement("LineNumberTotal");
                element1.InnerText = linha.ToString();
                root.AppendChild(element1);


                /*EInvoice.TaxValueAmount.NetPaymentTotalCurrencyCode*/
                element1 = doc.CreateElement("NetPaymentTotalCurrencyCode");
                element1.InnerText = "EUR";
                root.AppendChild(element1);

                /*EInvoice.TaxValueAmount.TaxTotalCurrencyCode*/
                element1 = doc.CreateElement("TaxTotalCurrencyCode");
                element1.InnerText = "EUR";
                root.AppendChild(element1);

                /*EInvoice.TaxValueAmount.GrossPaymentTotal*/
                element1 = doc.CreateElement("GrossPaymentTotal");
                // GrossPaymentTotal is the document value before the header discount, while
                // LineValueTotal above is after it.
                ValorIliqSubTotal = MainMod.drdecimal(rsMovProdutoRow["Valor"]);
                element1.InnerText = ValorToXML(ValorIliqSubTotal, 2);
                root.AppendChild(element1);

                /*EInvoice.TaxValueAmount.GrossPaymentTotalCurrencyCode*/
                element1 = doc.CreateElement("GrossPaymentTotalCurrencyCode");
                element1.InnerText = "EUR";
                root.AppendChild(element1);




                // SummaryNote takes the document's NotaCertificacao. When that field is DBNull, an
                // empty value is passed to setElementValue.
                if (!rsMovProdutoRow["NotaCertificacao"].Equals(DBNull.Value))
                {
                    md_NotaCertificacao = rsMovProdutoRow["NotaCertificacao"].ToString();
                }


                element1 = doc.CreateElement("SummaryNote");
                setElementValue(element1, md_NotaCertificacao);
                root.AppendChild(element1);



                cmd.Parameters.Clear();
                // The buyer identifier prefers the CodigoFornecedorEncCli saved with the
                // document's EDI data. When that is empty, or the document has no EDI_MovTerceiro
                // row, the client's Cliente_EAN from EDI_Clientes is used.
                cmd.CommandText = @"Select MCodigoFornecedorEncCli=IsNull(CodigoFornecedorEncCli,'') from EDI_MovTerceiro With (NoLock) 
                                where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsMovProdutoRow["Ano"];

                da = new SqlDataAdapter(cmd);

                DataTable rsEDIMovTerceiro_dt = new DataTable();
                da.Fill(rsEDIMovTerceiro_dt);
                if (rsEDIMovTerceiro_dt.Rows.Count > 0)
                {
                    var rsEDIMovTerceiro = rsEDIMovTerceiro_dt.Rows[0];

                    if (!rsEDIMovTerceiro["MCodigoFornecedorEncCli"].ToString().Equals(""))
                    {
                        if (LocalizacaoGln == 1)
                        {

                            element1 = doc.CreateElement("BuyerGLN");
                            setElementValue(element1, rsEDIMovTerceiro["MCodigoFornecedorEncCli"]);
                            root.AppendChild(element1);
                        }
                        else
                        {
                            element1 = doc.CreateElement("BuyerEAN");
                            setElementValue(element1, rsEDIMovTerceiro["MCodigoFornecedorEncCli"]);
                            root.AppendChild(element1);
                        }
                    }
                    else
                    {

                        if (LocalizacaoGln == 1)
                        {

                            element1 = doc.CreateElement("BuyerGLN");
                            setElementValue(element1, ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rsMovProdutoRow["Codigo"].ToString(), "", conn));
                            root.AppendChild(element1);

                        }
                        else
                        {
                            element1 = doc.CreateElement("BuyerEAN");
                            setElementValue(element1, ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rsMovProdutoRow["Codigo"].ToString(), "", conn));
                            root.AppendChild(element1);
                        }

                    }

                }
                else
                {

                    if (LocalizacaoGln == 1)
                    {

                        element1 = doc.CreateElement("BuyerGLN");
                        setElementValue(element1, ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rsMovProdutoRow["Codigo"].ToString(), "", conn));
                        root.AppendChild(element1);

                    }
                    else
                    {
                        element1 = doc.CreateElement("BuyerEAN");
                        setElementValue(element1, ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rsMovProdutoRow["Codigo"].ToString(), "", conn));
                        root.AppendChild(element1);
                    }

                }


                cmd.Parameters.Clear();
                // InvoiceToGLN is written only when the document's EDI data has a non-empty
                // EAN_Facturar_EDI. Otherwise the element is left out entirely.
                cmd.CommandText = "Select MEAN_Facturar_EDI=IsNull(EAN_Facturar_EDI,'') from EDI_MovTerceiro With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsMovProdutoRow["Ano"];

                readCmd = cmd.ExecuteReader();


                if (readCmd.Read())
                {
                    if (readCmd["MEAN_Facturar_EDI"].ToString().Length > 0)
                    {

                        element1 = doc.CreateElement("InvoiceToGLN");
                        setElementValue(element1, readCmd["MEAN_Facturar_EDI"]);
                        root.AppendChild(element1);
                    }
                }
                readCmd.Close();


                if (LocalizacaoGln == 1)
                {
                    // The supplier identifier is the EDI_Config CodigoEAN value. LocalizacaoGln
                    // only decides the element name.
                    element1 = doc.CreateElement("SupplierGLN");
                    setElementValue(element1, CodigoEAN_Fornecedor);
                    root.AppendChild(element1);

                }
                else
                {
                    element1 = doc.CreateElement("SupplierEAN");
                    setElementValue(element1, CodigoEAN_Fornecedor);
                    root.AppendChild(element1);
                }
                /*EInvoice.TaxValueAmount.LineValueTotalCurrencyCode*/
                element1 = doc.CreateElement("LineValueTotalCurrencyCode");
                element1.InnerText = "EUR";
                root.AppendChild(element1);


                /*EInvoice.CustomerCode -> Gerar rigorosamente o que está na Encomenda(fornecedor EAN)*/
                element1 = doc.CreateElement("CustomerCode");
                // CustomerCode is the internal client code of the document.
                setElementValue(element1, rsMovProdutoRow["Codigo"]);
                root.AppendChild(element1);


                /*EInvoice. -> Gerar rigorosamente o que está na Encomenda*/
                cmd.Parameters.Clear();
                // The five free-text fields are joined with single spaces into one note, which is
                // given NoteID "6".
                cmd.CommandText = "Select TextoLivre1,TextoLivre2,TextoLivre3,TextoLivre4,TextoLivre5 from EDI_MovTerceiro With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsMovProdutoRow["Tipo"];
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsMovProdutoRow["Numero"];
                cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsMovProdutoRow["Ano"];

                readCmd = cmd.ExecuteReader();
                if (readCmd.Read())
                {

                    StringBuilder aid = new StringBuilder();
                    aid.Append(readCmd["TextoLivre1"]);
                    aid.Append(" ");
                    aid.Append(readCmd["TextoLivre2"]);
                    aid.Append(" ");
                    aid.Append(readCmd["TextoLivre3"]);
                    aid.Append(" ");
                    aid.Append(readCmd["TextoLivre4"]);
                    aid.Append(" ");
                    aid.Append(readCmd["TextoLivre5"]);

                    // The four separating spaces make the builder non-empty, so any row read here
                    // produces NoteText and NoteID, even when every free-text field is empty.
                    if (aid.Length > 0)
                    {
                        element1 = doc.CreateElement("NoteText");
                        setElementValue(element1, aid.ToString());
                        root.AppendChild(element1);


                        element1 = doc.CreateElement("NoteID");
                        element1.InnerText = "6";
                        root.AppendChild(element1);
                    }


                }
                readCmd.Close();



                // The root is attached to the document only after all children are appended.
                // Elements appear in the file in append order, so moving a block above changes the
                // output order.
                doc.AppendChild(root);
                XmlDeclaration xmldecl;
                // The declaration is created with no encoding and then given ISO-8859-1. It is
                // inserted before the root, so it becomes the document's first node.
                xmldecl = doc.CreateXmlDeclaration("1.0", null, null);
                xmldecl.Encoding = "ISO-8859-1";
                doc.InsertBefore(xmldecl, doc.FirstChild);

                // The XML is serialised, any lowercase "iso-8859-1" in the encoding attribute is
                // replaced with uppercase, and the result is parsed back. The saved file then
                // carries that exact text.
                string strxml = doc.InnerXml;
                strxml = strxml.Replace("encoding=\"iso-8859-1\"", "encoding=\"ISO-8859-1\"");
                doc.LoadXml(strxml);



                // One trailing backslash is removed from the configured folder so the join below
                // does not produce a doubled separator. For example, "C:\Out\" becomes "C:\Out"
                // and then "C:\Out\EInvoice_24FT100.xml".
                if (XMLPath.EndsWith("\\"))
                {
                    XMLPath = XMLPath.Substring(0, XMLPath.Length - 1);
                }

                var dir = string.Format("{0}\\{1}.xml", XMLPath, outfilename);

                // Creates the folder and any missing parent folders. It does nothing if the folder
                // already exists.
                Directory.CreateDirectory(XMLPath);

                // Writing goes ahead only when IsFileLocked reports the target file as not in use.
                // An existing file with the same name is deleted, then the document is saved in
                // its place.
                if (!IsFileLocked(new FileInfo(dir)))
                {
                    File.Delete(dir);

                    doc.Save(dir);

                    // The outputs are set only after a successful save. They hold the full file
                    // path and the XML text including the declaration.
                    out_xmlfilename = dir;
                    out_xmlfile_string = doc.InnerXml;
                }
                else
                {

                    // A locked file stops the method with an exception whose message names the
                    // path. The outputs stay empty.
                    throw new Exception("Ficheiro em uso! " + dir + ". ");
                }
            }

        }

        #endregion

        #endregion


    }
}
