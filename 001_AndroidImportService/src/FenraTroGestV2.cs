/*
 * Builds one XML electronic-document message for a single customer movement, identified by type,
 * number and year, and writes it to the export folder named in EDI_Config. The method reads
 * company settings and the movement header first, then the movement's EDI data, its transport
 * rows, related documents, product lines and taxes. Each section is appended to one XmlDocument in
 * the order it should appear in the output. Several lookups, including those made while a data
 * reader is open on the caller's connection, go through a cloned second connection. When the tree
 * is complete, the plain msg and xdoc tags are rewritten by string replacement into namespaced
 * tags and the text is parsed again. The result is saved to disk, and its path and XML text are
 * returned through the out parameters.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// The caller's connection must already be open, because ExecuteReader is called on it
        /// directly and only the cloned connection is opened here. If MovCliente has no row for
        /// tipo, numero and ano, nothing is built or saved, no exception is raised, and both out
        /// values stay empty strings. Any failure (a database error, a locked output file, bad XML
        /// after the tag rewriting) propagates to the caller.
        /// </summary>
        public void GerarFicheiro_Saphety_XML2_EDI(SqlConnection conn, string tipo, string numero, string ano, out string out_xmlfilename, out string out_xmlfile_string)
        {
            // Every element below is created from and appended into this one document, and
            // children appear in the file in the order they are appended, so moving a block of
            // code changes the element order in the output.
            XmlDocument xDoc = new XmlDocument();

            // These variables are reused for many unrelated elements (name alone holds names,
            // addresses, cities, zips and more). Each is reassigned only after its previous
            // element has been appended, so reuse does not disturb the tree; a new block must
            // follow the same create, append and fill pattern.
            XmlElement docElement,
                       senderElement, receiverElement, xdocElement, sellerElement,
                       buyerElement, billToElement, shipToElement, refElement, transportElement,
                       currencyElement, commentElement, itemsElement, quantityElements,
                       vatAmountElements,
                       vatElements, vatPercentageElement, chargeElement, discountElement,
                       monetaryAmountElements, chargeSummaryElement,
                       vatSummaryElement,
                       inventoryInquiryDetailElement,
                       id, idEntity,
                       name,
                       addressInformation,
                       postalCode,
                       countryCodeElement,
                       vatNumberElement,
                       deliveredPackages,
                       nextLevel,
                       additionalDate,
                       certificationNumberElement;

            // Running line-item counter; incremented before each lineItem is written, so items are
            // numbered 1, 2, 3 and so on in MovProduto row order.
            int nlinhas = 0;
            // Defaults are empty strings, so if EDI_Config or ParamGeral has no row the sender and
            // seller elements still get written, with empty text.
            string codigoEAN = "", registoComercial_numero = "", registoComercial_local = "",
                   nome = "", contribuinte = "", morada = "", localidade = "", codpostal = "", pais = "", registocomercial = "", capitalsocial = "";
            // Customer-level EDI identifier read from EDI_Clientes; it is the last fallback GLN
            // for the receiver, buyer, billTo and shipTo parties.
            string codigoEdi;
            decimal taxaiva, valoriva;
            bool encomenda;
            string numencomenda;
            // Full output path, built from the configured folder and the generated file name just
            // before saving.
            string pastasaida;
            // When this is 1, the xdoc documentNumber comes from NumDocAT; any other value builds
            // it from Tipo and Numero.
            int exportanumero = 0;
            int converterEANtoGLN = 0;
            // Export folder from EDI_Config.PastaEnvioXML; a trailing backslash is trimmed before
            // the file path is composed.
            string pasta = "";
            string sTipoIva;
            // Scratch decimal reused for three things: the line's net unit price, its gross unit
            // price (Preco), and each VAT summary's taxable amount.
            decimal netUnitPrice;
            // Sum of tax charges; reset for each product line and again before the document-level
            // charges, so line totals never carry over.
            decimal impostos = 0;

            // C# requires out parameters to be assigned before a normal return, and these empty
            // values are what the caller sees whenever no file is written without an exception.
            out_xmlfilename = "";
            out_xmlfile_string = "";

            // Scratch decimal reused for each amount just before it is formatted into an element.
            decimal aux = 0;

            // SqlConnection's clone carries the same connection string but starts closed. Unless
            // MARS is enabled, SqlClient allows one open reader per connection, so lookups made
            // while rsEmp is open on conn go through this second connection.
            SqlConnection bky = (SqlConnection)((ICloneable)conn).Clone();

            try
            {
                // Only the clone is opened here; conn is used as the caller supplied it.
                bky.Open();

                SqlDataReader rsEmp;
                // dtConfig stays alive for the whole method because the per-line product check
                // reads its CriarProduto column again later.
                DataTable dtConfig = new DataTable();
                DataTable rs = new DataTable();
                // A single command object on conn serves every query below. Its text is replaced
                // each time and its parameters are cleared before a query that needs a different
                // set.
                SqlCommand cmdEmp = new SqlCommand();
                cmdEmp.Connection = conn;
                // Only the first EDI_Config row is used; it supplies the sender GLN, the export
                // folder, the document-number mode and the commercial registration fields.
                cmdEmp.CommandText = " Select RegistoComercial_Local,RegistoComercial_Numero,CodigoEAN, PastaEnvioXML, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";
                SqlDataAdapter sda = new SqlDataAdapter(cmdEmp);
                sda.Fill(dtConfig);
                DataRow rsCfg;
                if (dtConfig.Rows.Count > 0)
                {
                    rsCfg = dtConfig.Rows[0];
                    pasta = rsCfg["PastaEnvioXML"].ToString();
                    codigoEAN = rsCfg["CodigoEAN"].ToString();
                    exportanumero = MainMod.drint(rsCfg["ExportaNumeroComposto"]);
                    registoComercial_numero = rsCfg["RegistoComercial_Numero"].ToString();
                    registoComercial_local = rsCfg["RegistoComercial_Local"].ToString();
                }
                // Company identity from ParamGeral fills both the sender and the seller elements.
                cmdEmp.CommandText = " Select NomeEmpresa,ContribuinteEmpresa,MoradaEmpresa,LocalidadeEmpresa,CodPostEmpresa,PaisEmpresa,RegistoComercial,CapitalSocial from ParamGeral With (NoLock) ";
                sda = new SqlDataAdapter(cmdEmp);
                sda.Fill(rs);
                if (rs.Rows.Count > 0)
                {
                    rsCfg = rs.Rows[0];
                    nome = rsCfg["NomeEmpresa"].ToString();
                    contribuinte = rsCfg["ContribuinteEmpresa"].ToString();
                    morada = rsCfg["MoradaEmpresa"].ToString();
                    localidade = rsCfg["LocalidadeEmpresa"].ToString();
                    codpostal = rsCfg["CodPostEmpresa"].ToString();
                    pais = rsCfg["PaisEmpresa"].ToString();
                    registocomercial = rsCfg["RegistoComercial"].ToString();
                    // The social capital value is passed through drdecimal and then FDNum with 2
                    // places, "." and an empty string before it is written as socialCapital.
                    capitalsocial = MainMod.FDNum(MainMod.drdecimal(rsCfg["CapitalSocial"]), 2, ".", "");
                }
                // Holds the file name stem; it also becomes the message id once underscores are
                // removed.
                string nomeficheirofatura = "";
                string docmessagetype = "";
                DataTable rsCliMov = new DataTable();
                // This is the first parameterized query, so it starts from a cleared parameter
                // list; @tipo, @numero and @ano are then reused by the next EDI_MovTerceiro query.
                cmdEmp.Parameters.Clear();
                // The movement header; only its first row is used.
                cmdEmp.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                sda = new SqlDataAdapter(cmdEmp);
                sda.Fill(rsCliMov);
                // A missing movement skips everything below, including the save, so the method
                // returns with empty out values.
                if (rsCliMov.Rows.Count > 0)
                {
                    DataRow rsCliMov_row = rsCliMov.Rows[0];
                    // The message type returned for the movement's Tipo decides the file name
                    // prefix and, later, which wrapper and schema location are used.
                    docmessagetype = this.TipoDocumento_Saphety_XML_V2(conn, rsCliMov_row["Tipo"].ToString());
                    // The format puts the type first and then the year, type and number. For
                    // example, message type "Invoice", ano "24", tipo "FT" and numero "15" give
                    // "Invoice_24FT15".
                    nomeficheirofatura = string.Format("{3}_{0}{1}{2}", ano, tipo, numero, docmessagetype);
                    converterEANtoGLN = MainMod.drint(this.ResultaCampo("EDI_Clientes", "ConverterEANtoGLN", "Cliente", rsCliMov_row["Codigo"].ToString(), "", conn));
                    // ResultaCampo is given the table EDI_Clientes, column Cliente_EAN, key column
                    // Cliente and the movement's customer code, and the result becomes the
                    // fallback party GLN.
                    codigoEdi = this.ResultaCampo("EDI_Clientes", "Cliente_EAN", "Cliente", rsCliMov_row["Codigo"].ToString(), "", conn).ToString();
                    xDoc.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                    // create the root element
                    docElement = xDoc.CreateElement("msg");
                    // The root is created with no attributes, so InnerXml serializes its start tag
                    // as exactly "<msg>". The string replacement near the end depends on that
                    // exact text.
                    xDoc.AppendChild(docElement);

                    // The sender carries the company GLN from EDI_Config, marked with
                    // entityIdTypeCoded GLN, plus the company name and country from ParamGeral.
                    senderElement = xDoc.CreateElement("sender");
                    docElement.AppendChild(senderElement);

                    id = xDoc.CreateElement("id");
                    this.setElementValue(id, codigoEAN);
                    id.SetAttribute("entityIdTypeCoded", "GLN");
                    senderElement.AppendChild(id);

                    name = xDoc.CreateElement("name");
                    setElementValue(name, nome);
                    senderElement.AppendChild(name);

                    addressInformation = xDoc.CreateElement("addressInformation");
                    countryCodeElement = xDoc.CreateElement("countryCode");
                    setElementValue(countryCodeElement, pais);
                    addressInformation.AppendChild(countryCodeElement);
                    senderElement.AppendChild(addressInformation);

                    DataTable rsterceiro = new DataTable();
                    // The parameters are not cleared here on purpose: @tipo, @numero and @ano from
                    // the MovCliente query are still attached and match this query.
                    cmdEmp.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    sda = new SqlDataAdapter(cmdEmp);
                    sda.Fill(rsterceiro);
                    // Without an EDI_MovTerceiro row the message holds only the sender, and the
                    // file is still written and returned.
                    if (rsterceiro.Rows.Count > 0)
                    {
                        DataRow rsterceiro_row = rsterceiro.Rows[0];

                        receiverElement = xDoc.CreateElement("receiver");
                        docElement.AppendChild(receiverElement);

                        string eanfornecedor = "";

                        // The receiver GLN is CodigoFornecedorEncCli when that field is non-empty,
                        // otherwise the customer's Cliente_EAN. Because there is no Trim here, a
                        // value made only of spaces counts as present.
                        if (rsterceiro_row["CodigoFornecedorEncCli"].ToString().Length > 0)
                        {
                            eanfornecedor = rsterceiro_row["CodigoFornecedorEncCli"].ToString();
                        }
                        else
                        {
                            eanfornecedor = codigoEdi;
                        }

                        id = xDoc.CreateElement("id");
                        setElementValue(id, eanfornecedor);
                        id.SetAttribute("entityIdTypeCoded", "GLN");
                        receiverElement.AppendChild(id);

                        // Looks up the customer's address entry for the chosen GLN in
                        // EDI_ClientesMoradas, keyed by both customer code and GLN.
                        cmdEmp.Parameters.Clear();
                        cmdEmp.CommandText = "Select * from EDI_ClientesMoradas Where Cliente=@cliente and Codigo_EAN=@cean";
                        cmdEmp.Parameters.Add("@cliente", SqlDbType.VarChar).Value = rsCliMov_row["Codigo"];
                        cmdEmp.Parameters.Add("@cean", SqlDbType.VarChar).Value = eanfornecedor;
                        // This reader occupies conn until Close below, so no other command or Fill
                        // may run on conn in between.
                        rsEmp = cmdEmp.ExecuteReader();
                        // Only the first matching address is used. If none exists, the receiver
                        // has just its id element.
                        if (rsEmp.Read())
                        {
                            name = xDoc.CreateElement("name");
                            setElementValue(name, rsEmp["Descricao"]);
                            receiverElement.AppendChild(name);

                            addressInformation = xDoc.CreateElement("addressInformation");
                            receiverElement.AppendChild(addressInformation);

                            countryCodeElement = xDoc.CreateElement("countryCode");
                            setElementValue(countryCodeElement, rsEmp["Pais"]);
                            addressInformation.AppendChild(countryCodeElement);
                        }
                        rsEmp.Close();

                        xdocElement = xDoc.CreateElement("xdoc");
                        // Example: with ExportaNumeroComposto 1 the number is the NumDocAT text;
                        // otherwise Tipo "FT" and Numero "15" give "FT15".
                        if (exportanumero == 1)
                        {
                            xdocElement.SetAttribute("documentNumber", rsCliMov_row["NumDocAT"].ToString());
                        }
                        else
                        {
                            xdocElement.SetAttribute("documentNumber", string.Format("{0}{1}", rsCliMov_row["Tipo"], rsCliMov_row["Numero"]));
                        }
                        // documentDate is the string form of the movement's Data value, written as
                        // is.
                        xdocElement.SetAttribute("documentDate", rsCliMov_row["Data"].ToString());
                        xdocElement.SetAttribute("schemaVersion", "1.0");
                        xdocElement.SetAttribute("purpose", "ORIGINAL");
                        // In memory this is an ordinary attribute named xmlns:doc. It becomes a
                        // real namespace declaration only after xdoc is renamed to doc:invoice and
                        // the text is parsed again.
                        xdocElement.SetAttribute("xmlns:doc", "urn:netdocs:schemas:document");

                        docElement.AppendChild(xdocElement);
                        // The seller repeats the company data: GLN and registration fields from
                        // EDI_Config, and name, address, postal code, country, VAT number and
                        // capital from ParamGeral.
                        sellerElement = xDoc.CreateElement("seller");
                        xdocElement.AppendChild(sellerElement);
                        id = xDoc.CreateElement("id");
                        sellerElement.AppendChild(id);
                        this.setElementValue(id, codigoEAN);
                        id.SetAttribute("entityIdTypeCoded", "GLN");
                        name = xDoc.CreateElement("name");
                        setElementValue(name, nome);
                        sellerElement.AppendChild(name);
                        addressInformation = xDoc.CreateElement("addressInformation");
                        sellerElement.AppendChild(addressInformation);
                        name = xDoc.CreateElement("address");
                        this.setElementValue(name, morada);
                        addressInformation.AppendChild(name);
                        name = xDoc.CreateElement("city");
                        this.setElementValue(name, localidade);
                        addressInformation.AppendChild(name);
                        postalCode = xDoc.CreateElement("postalCode");
                        addressInformation.AppendChild(postalCode);
                        name = xDoc.CreateElement("zip");
                        this.setElementValue(name, codpostal);
                        postalCode.AppendChild(name);
                        name = xDoc.CreateElement("area");
                        // The area text is the TabPostal Descricao for the company postal code.
                        // conn can be used here because no reader is open.
                        this.setElementValue(name, this.ResultaCampo("TabPostal", "Descricao", "Codigo", codpostal, "", conn));
                        postalCode.AppendChild(name);
                        name = xDoc.CreateElement("countryCode");
                        this.setElementValue(name, pais);
                        addressInformation.AppendChild(name);
                        name = xDoc.CreateElement("vatNumber");
                        this.setElementValue(name, contribuinte);
                        sellerElement.AppendChild(name);
                        name = xDoc.CreateElement("commercialRegistrationNumber");
                        this.setElementValue(name, registoComercial_numero);
                        sellerElement.AppendChild(name);
                        name = xDoc.CreateElement("commercialRegistrationLocation");
                        this.setElementValue(name, registoComercial_local);
                        sellerElement.AppendChild(name);
                        name = xDoc.CreateElement("socialCapital");
                        this.setElementValue(name, capitalsocial);
                        sellerElement.AppendChild(name);

                        // The buyer reuses eanfornecedor, which still holds the receiver's GLN.
                        buyerElement = xDoc.CreateElement("buyer");
                        xdocElement.AppendChild(buyerElement);

                        id = xDoc.CreateElement("id");
                        setElementValue(id, eanfornecedor);
                        id.SetAttribute("entityIdTypeCoded", "GLN");
                        buyerElement.AppendChild(id);

                        // The same address query runs again because the first reader was closed;
                        // the buyer needs the full address, while the receiver used only name and
                        // country.
                        cmdEmp.Parameters.Clear();
                        cmdEmp.CommandText = "Select * from EDI_ClientesMoradas Where Cliente=@cliente and Codigo_EAN=@cean";
                        cmdEmp.Parameters.Add("@cliente", SqlDbType.VarChar).Value = rsCliMov_row["Codigo"];
                        cmdEmp.Parameters.Add("@cean", SqlDbType.VarChar).Value = eanfornecedor;
                        rsEmp = cmdEmp.ExecuteReader();
                        if (rsEmp.Read())
                        {
                            name = xDoc.CreateElement("name");
                            setElementValue(name, rsEmp["Descricao"]);
                            buyerElement.AppendChild(name);

                            addressInformation = xDoc.CreateElement("addressInformation");
                            buyerElement.AppendChild(addressInformation);

                            name = xDoc.CreateElement("address");
                            setElementValue(name, rsEmp["Morada"]);
                            addressInformation.AppendChild(name);

                            name = xDoc.CreateElement("city");
                            setElementValue(name, rsEmp["Localidade"]);
                            addressInformation.AppendChild(name);

                            postalCode = xDoc.CreateElement("postalCode");
                            addressInformation.AppendChild(postalCode);

                            name = xDoc.CreateElement("zip");
                            setElementValue(name, rsEmp["CodPostal"]);
                            postalCode.AppendChild(name);

                            name = xDoc.CreateElement("area");
                            // This lookup uses bky because rsEmp is still open on conn at this
                            // point.
                            setElementValue(name, this.ResultaCampo("TabPostal", "Descricao", "Codigo", rsEmp["CodPostal"].ToString(), "", bky));
                            postalCode.AppendChild(name);

                            countryCodeElement = xDoc.CreateElement("countryCode");
                            setElementValue(countryCodeElement, rsEmp["Pais"]);
                            addressInformation.AppendChild(countryCodeElement);

                            vatNumberElement = xDoc.CreateElement("vatNumber");
                            // The buyer VAT number comes from the movement header, not the address
                            // row, and it is written only when an address row was found.
                            setElementValue(vatNumberElement, rsCliMov_row["Contribuinte"]);
                            buyerElement.AppendChild(vatNumberElement);
                        }
                        rsEmp.Close();

                        billToElement = xDoc.CreateElement("billTo");
                        xdocElement.AppendChild(billToElement);

                        // billTo picks its own GLN: EAN_Facturar_EDI when non-empty (no Trim),
                        // otherwise the customer's Cliente_EAN.
                        eanfornecedor = "";
                        if (rsterceiro_row["EAN_Facturar_EDI"].ToString().Length > 0)
                        {
                            eanfornecedor = rsterceiro_row["EAN_Facturar_EDI"].ToString();
                        }
                        else
                        {
                            eanfornecedor = codigoEdi;
                        }

                        idEntity = xDoc.CreateElement("id");
                        billToElement.AppendChild(idEntity);

                        setElementValue(idEntity, eanfornecedor);
                        idEntity.SetAttribute("entityIdTypeCoded", "GLN");

                        name = xDoc.CreateElement("name");
                        // Name and address for billTo come from the movement header itself rather
                        // than from EDI_ClientesMoradas.
                        setElementValue(name, rsCliMov_row["Descricao"]);
                        billToElement.AppendChild(name);
                        addressInformation = xDoc.CreateElement("addressInformation");
                        billToElement.AppendChild(addressInformation);
                        name = xDoc.CreateElement("address");
                        setElementValue(name, rsCliMov_row["Morada"]);
                        addressInformation.AppendChild(name);
                        name = xDoc.CreateElement("city");
                        setElementValue(name, rsCliMov_row["Local"]);
                        addressInformation.AppendChild(name);
                        postalCode = xDoc.CreateElement("postalCode");
                        addressInformation.AppendChild(postalCode);
                        name = xDoc.CreateElement("zip");
                        setElementValue(name, rsCliMov_row["CodPostal"]);
                        postalCode.AppendChild(name);
                        name = xDoc.CreateElement("area");
                        setElementValue(name, this.ResultaCampo("TabPostal", "Descricao", "Codigo", rsCliMov_row["CodPostal"].ToString(), "", conn));
                        postalCode.AppendChild(name);
                        name = xDoc.CreateElement("countryCode");
                        setElementValue(name, rsCliMov_row["Pais"]);
                        addressInformation.AppendChild(name);
                        name = xDoc.CreateElement("vatNumber");
                        setElementValue(name, rsCliMov_row["Contribuinte"]);
                        billToElement.AppendChild(name);

                        // The postal area for the movement's postal code is computed here, before
                        // the transport reader opens on conn, and reused below as the shipTo area.
                        string local_entrega = this.ResultaCampo("TabPostal", "Descricao", "Codigo", rsCliMov_row["CodPostal"].ToString(), "", conn).ToString();

                        cmdEmp.Parameters.Clear();
                        // shipTo is written only when DadosTransporte has a row for this movement.
                        cmdEmp.CommandText = "Select * from DadosTransporte With (NoLock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        rsEmp = cmdEmp.ExecuteReader();
                        if (rsEmp.Read())
                        {
                            shipToElement = xDoc.CreateElement("shipTo");
                            xdocElement.AppendChild(shipToElement);

                            eanfornecedor = "";
                            // The shipTo GLN falls back in three steps, each checked after Trim:
                            // CodigoLocalEntrega, then CodigoFornecedorEncCli, then the customer's
                            // Cliente_EAN.
                            if (rsterceiro_row["CodigoLocalEntrega"].ToString().Trim().Length > 0)
                            {
                                eanfornecedor = rsterceiro_row["CodigoLocalEntrega"].ToString();
                            }
                            else if (rsterceiro_row["CodigoFornecedorEncCli"].ToString().Trim().Length > 0)
                            {
                                eanfornecedor = rsterceiro_row["CodigoFornecedorEncCli"].ToString();
                            }
                            else
                            {
                                eanfornecedor = codigoEdi;
                            }

                            idEntity = xDoc.CreateElement("id");
                            setElementValue(idEntity, eanfornecedor);
                            idEntity.SetAttribute("entityIdTypeCoded", "GLN");
                            shipToElement.AppendChild(idEntity);

                            // A blank unloading warehouse description is replaced by the fixed
                            // text "Desconhecido", so shipTo never lacks a name element.
                            if (rsEmp["Descarga_ArmazemDescricao"].ToString().Trim().Length > 0)
                            {
                                name = xDoc.CreateElement("name");
                                setElementValue(name, rsEmp["Descarga_ArmazemDescricao"]);
                                shipToElement.AppendChild(name);
                            }
                            else
                            {
                                name = xDoc.CreateElement("name");
                                name.InnerText = "Desconhecido";
                                shipToElement.AppendChild(name);
                            }
                            addressInformation = xDoc.CreateElement("addressInformation");
                            shipToElement.AppendChild(addressInformation);
                            name = xDoc.CreateElement("address");
                            // Address, city and country come from the unloading fields of the
                            // transport row.
                            setElementValue(name, rsEmp["Descarga_Morada"]);
                            addressInformation.AppendChild(name);
                            name = xDoc.CreateElement("city");
                            setElementValue(name, rsEmp["Descarga_Localidade"]);
                            addressInformation.AppendChild(name);
                            postalCode = xDoc.CreateElement("postalCode");
                            addressInformation.AppendChild(postalCode);
                            name = xDoc.CreateElement("zip");
                            // The zip and area, by contrast, come from the movement's postal code
                            // and the area computed before the reader opened.
                            setElementValue(name, rsCliMov_row["CodPostal"]);
                            postalCode.AppendChild(name);
                            name = xDoc.CreateElement("area");
                            setElementValue(name, local_entrega);
                            postalCode.AppendChild(name);
                            name = xDoc.CreateElement("countryCode");
                            setElementValue(name, rsEmp["Descarga_Pais"]);
                            addressInformation.AppendChild(name);
                        }
                        rsEmp.Close();

                        // The DUE date is written for every movement that has an EDI_MovTerceiro
                        // row, using DataVenc's text with a midnight time appended.
                        additionalDate = xDoc.CreateElement("additionalDate");
                        additionalDate.InnerText = string.Format("{0}T00:00:00", rsCliMov_row["DataVenc"]);
                        additionalDate.SetAttribute("type", "DUE");
                        xdocElement.AppendChild(additionalDate);

                        // The transport row is read a second time because the earlier reader was
                        // closed after the shipTo block.
                        cmdEmp.Parameters.Clear();
                        cmdEmp.CommandText = "Select * from DadosTransporte With (NoLock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        rsEmp = cmdEmp.ExecuteReader();
                        if (rsEmp.Read())
                        {
                            additionalDate = xDoc.CreateElement("additionalDate");
                            xdocElement.AppendChild(additionalDate);
                            additionalDate.SetAttribute("type", "DELIVERYLATEST");
                            // Seconds are appended to the stored time, so a Hora_Fim of "14:30"
                            // yields a value ending in "T14:30:00".
                            setElementValue(additionalDate, string.Format("{0}T{1}:00", rsEmp["Data_Fim"], rsEmp["Hora_Fim"]));

                            additionalDate = xDoc.CreateElement("additionalDate");
                            xdocElement.AppendChild(additionalDate);
                            // DEPARTURE and CUSTOMERAVAILABLE are both built from the same start
                            // date and start time.
                            additionalDate.SetAttribute("type", "DEPARTURE");
                            setElementValue(additionalDate, string.Format("{0}T{1}:00", rsEmp["Data_Inicio"], rsEmp["Hora_Inicio"]));

                            additionalDate = xDoc.CreateElement("additionalDate");
                            xdocElement.AppendChild(additionalDate);
                            additionalDate.SetAttribute("type", "CUSTOMERAVAILABLE");
                            setElementValue(additionalDate, string.Format("{0}T{1}:00", rsEmp["Data_Inicio"], rsEmp["Hora_Inicio"]));
                        }
                        rsEmp.Close();

                        encomenda = false;
                        DataTable rsd = new DataTable();
                        cmdEmp.Parameters.Clear();
                        // The order reference is written only when the movement's EDI_MovTerceiro
                        // row has a non-empty RefNumeroEncomenda.
                        cmdEmp.CommandText = "Select * from EDI_MovTerceiro With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and isnull(RefNumeroEncomenda,'')<>''";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        sda = new SqlDataAdapter(cmdEmp);
                        sda.Fill(rsd);
                        if (rsd.Rows.Count > 0)
                        {
                            DataRow rsd_row = rsd.Rows[0];
                            encomenda = true;
                            refElement = xDoc.CreateElement("reference");
                            xdocElement.AppendChild(refElement);
                            refElement.SetAttribute("type", "ORDER");
                            // referencedDocumentId is the buyer's order reference from
                            // EDI_MovTerceiro, not the internal order number read below.
                            refElement.SetAttribute("referencedDocumentId", rsd_row["RefNumeroEncomenda"].ToString());
                            //identificador atribuido pelo comprador ao pedido original
                            cmdEmp.Parameters.Clear();
                            // The first product line that carries an internal order number
                            // supplies the key used to find the order date.
                            cmdEmp.CommandText = "Select top 1 NumEncomenda from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(NumEncomenda,'')<>''";
                            cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                            cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                            cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                            rsEmp = cmdEmp.ExecuteReader();
                            numencomenda = "";
                            if (rsEmp.Read())
                            {
                                numencomenda = rsEmp["NumEncomenda"].ToString();
                            }
                            rsEmp.Close();
                            // With an internal order number, the date is CliMovEnc.DataPedido
                            // looked up on conn after the reader is closed; without one, the
                            // movement's own date is used.
                            if (numencomenda.Length > 0)
                            {
                                refElement.SetAttribute("referencedDocumentDate", this.ResultaCampo("CliMovEnc", "DataPedido", "NumEnc", numencomenda, "", conn).ToString());
                            }
                            else
                            {
                                refElement.SetAttribute("referencedDocumentDate", rsCliMov_row["Data"].ToString());
                            }
                        }
                        rsEmp.Close();

                        cmdEmp.Parameters.Clear();
                        // One DESPATCHADVICE reference is written per distinct guide type, number
                        // and date among the movement's lines. This query filters by Data rather
                        // than Ano, and only lines with a non-empty TipoGuia take part.
                        cmdEmp.CommandText = "Select Distinct TipoGuia,NumGuia,DataGuia from MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Data=@data and TipoGuia<>'' ";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        cmdEmp.Parameters.Add("@data", SqlDbType.VarChar).Value = rsCliMov_row["Data"];
                        rsEmp = cmdEmp.ExecuteReader();
                        while (rsEmp.Read())
                        {
                            refElement = xDoc.CreateElement("reference");
                            xdocElement.AppendChild(refElement);
                            refElement.SetAttribute("type", "DESPATCHADVICE");
                            refElement.SetAttribute("referencedDocumentId", rsEmp["NumGuia"].ToString());
                            refElement.SetAttribute("referencedDocumentDate", rsEmp["DataGuia"].ToString());
                        }
                        rsEmp.Close();

                        // Links in Atribui are followed only for movements whose Afecta is exactly
                        // "D-" or "C+".
                        if (rsCliMov_row["Afecta"].ToString().Equals("D-") || rsCliMov_row["Afecta"].ToString().Equals("C+"))
                        {
                            cmdEmp.Parameters.Clear();
                            // This first pass lists documents linked from this one, where it is on
                            // the Tipo0 side; the next pass lists documents linked to it, where it
                            // is on the Tipo1 side. Both are written as reference elements.
                            cmdEmp.CommandText = "Select Tipo1,Num1,Data1 from Atribui With (NoLock) where Tipo0=@tipo and Num0=@numero and Data0=@data";
                            cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsCliMov_row["Tipo"];
                            cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsCliMov_row["Numero"];
                            cmdEmp.Parameters.Add("@data", SqlDbType.VarChar).Value = rsCliMov_row["Data"];
                            rsEmp = cmdEmp.ExecuteReader();
                            while (rsEmp.Read())
                            {
                                refElement = xDoc.CreateElement("reference");
                                xdocElement.AppendChild(refElement);
                                // The reference type comes from the same message-type lookup used
                                // for this document, run on bky because the Atribui reader is open
                                // on conn.
                                refElement.SetAttribute("type", TipoDocumento_Saphety_XML_V2(bky, rsEmp["Tipo1"].ToString()));
                                refElement.SetAttribute("referencedDocumentId", rsEmp["Num1"].ToString());
                                refElement.SetAttribute("referencedDocumentDate", rsEmp["Data1"].ToString());
                            }
                            rsEmp.Close();

                            cmdEmp.Parameters.Clear();
                            cmdEmp.CommandText = "Select Tipo0,Num0,Data0 from Atribui With (NoLock) where Tipo1=@tipo and Num1=@numero and Data1=@data";
                            cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsCliMov_row["Tipo"];
                            cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsCliMov_row["Numero"];
                            cmdEmp.Parameters.Add("@data", SqlDbType.VarChar).Value = rsCliMov_row["Data"];
                            rsEmp = cmdEmp.ExecuteReader();
                            while (rsEmp.Read())
                            {
                                refElement = xDoc.CreateElement("reference");
                                xdocElement.AppendChild(refElement);
                                refElement.SetAttribute("type", TipoDocumento_Saphety_XML_V2(bky, rsEmp["Tipo0"].ToString()));
                                refElement.SetAttribute("referencedDocumentId", rsEmp["Num0"].ToString());
                                refElement.SetAttribute("referencedDocumentDate", rsEmp["Data0"].ToString());
                            }
                            rsEmp.Close();
                        }

                        // transportInformation is written for every movement that reaches this
                        // point; a blank Matricula is replaced by the fixed text "00-00-00".
                        transportElement = xDoc.CreateElement("transportInformation");
                        xdocElement.AppendChild(transportElement);
                        inventoryInquiryDetailElement = xDoc.CreateElement("transportEquipmentId");
                        transportElement.AppendChild(inventoryInquiryDetailElement);
                        string matricula = rsCliMov_row["Matricula"].ToString();
                        if (matricula.Trim().Length > 0)
                        {
                            setElementValue(inventoryInquiryDetailElement, matricula);
                        }
                        else
                        {
                            setElementValue(inventoryInquiryDetailElement, "00-00-00");
                        }

                        // The currency code is fixed, with no per-document setting.
                        currencyElement = xDoc.CreateElement("currencyCode");
                        setElementValue(currencyElement, "EUR");
                        xdocElement.AppendChild(currencyElement);

                        cmdEmp.Parameters.Clear();
                        // The five free-text fields of EDI_MovTerceiro are joined with single
                        // spaces into one comment element with id Obs1.
                        cmdEmp.CommandText = "Select TextoLivre1,TextoLivre2,TextoLivre3,TextoLivre4,TextoLivre5 from EDI_MovTerceiro With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsCliMov_row["Tipo"];
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsCliMov_row["Numero"];
                        cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsCliMov_row["Ano"];
                        rsEmp = cmdEmp.ExecuteReader();
                        if (rsEmp.Read())
                        {
                            StringBuilder textoobs = new StringBuilder();
                            textoobs.Append(rsEmp["TextoLivre1"]);
                            textoobs.Append(" ");
                            textoobs.Append(rsEmp["TextoLivre2"]);
                            textoobs.Append(" ");
                            textoobs.Append(rsEmp["TextoLivre3"]);
                            textoobs.Append(" ");
                            textoobs.Append(rsEmp["TextoLivre4"]);
                            textoobs.Append(" ");
                            textoobs.Append(rsEmp["TextoLivre5"]);

                            // The four separating spaces are appended in every case, so this
                            // length test passes whenever the row exists, and free texts that are
                            // all empty still produce a comment made of spaces.
                            if (textoobs.Length > 0)
                            {
                                commentElement = xDoc.CreateElement("comment");
                                commentElement.SetAttribute("id", "Obs1");
                                this.setElementValue(commentElement, textoobs.ToString());
                                xdocElement.AppendChild(commentElement);
                            }
                        }
                        rsEmp.Close();


                        // The certification number is a fixed string written into every such
                        // message.
                        certificationNumberElement = xDoc.CreateElement("senderSoftwareCertificationNumber");
                        this.setElementValue(certificationNumberElement, "0365/AT");
                        xdocElement.AppendChild(certificationNumberElement);

                        // The signature element is written only when Hash is non-blank and
                        // HashControl equals 1. Its text is the first four characters of
                        // NotaCertificacao, not the Hash field.
                        if (rsCliMov_row["Hash"].ToString().Trim().Length > 0 && MainMod.drint(rsCliMov_row["HashControl"]) == 1)
                        {
                            certificationNumberElement = xDoc.CreateElement("senderSoftwareDocumentSignatureHash");
                            this.setElementValue(certificationNumberElement, rsCliMov_row["NotaCertificacao"].ToString().Substring(0, 4));
                            xdocElement.AppendChild(certificationNumberElement);
                        }

                        // Both counters are reset before the lines are read, so the loop starts
                        // numbering at 1 with no carried-over tax.
                        nlinhas = 0;
                        impostos = 0;

                        DataTable rsMovProd = new DataTable();
                        cmdEmp.Parameters.Clear();
                        // The lines are read from MovProduto by Tipo, Numero and Data (not Ano),
                        // and they feed the line items and decide whether any summaries or totals
                        // are written.
                        cmdEmp.CommandText = " Select * from MovProduto with(nolock) Where Tipo=@tipo and Numero=@numero and Data=@data ";
                        cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsCliMov_row["Tipo"];
                        cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsCliMov_row["Numero"];
                        cmdEmp.Parameters.Add("@data", SqlDbType.VarChar).Value = rsCliMov_row["Data"];
                        sda = new SqlDataAdapter(cmdEmp);
                        sda.Fill(rsMovProd);
                        // With no product lines, the message has no lineItem, vatSummary,
                        // chargeSummary or total elements at all.
                        if (rsMovProd.Rows.Count > 0)
                        {
                            foreach (DataRow rsItem in rsMovProd.Rows)
                            {
                                // For each line the product code is checked in EDI_Produtos first,
                                // so a product missing there can be registered before its GTIN is
                                // looked up.
                                cmdEmp.Parameters.Clear();
                                cmdEmp.CommandText = "Select Produto from EDI_Produtos Where Produto=@pro ";
                                cmdEmp.Parameters.Add("@pro", SqlDbType.VarChar).Value = rsItem["Codigo"].ToString();
                                bool criarprod = false;
                                rsEmp = cmdEmp.ExecuteReader();
                                if (!rsEmp.Read())
                                {
                                    // This reads the first EDI_Config row again, so it relies on
                                    // that table having a row whenever a product is missing from
                                    // EDI_Produtos.
                                    if (MainMod.drint(dtConfig.Rows[0]["CriarProduto"]) == 1)
                                    {
                                        criarprod = true;
                                    }
                                }
                                rsEmp.Close();

                                // The insert runs after the reader is closed, because conn cannot
                                // run another command while a reader is open on it. It passes the
                                // product code twice.
                                if (criarprod)
                                {
                                    this.Insert_EDI_Produtos(conn, rsItem["Codigo"].ToString(), rsItem["Codigo"].ToString());
                                }

                                nlinhas = nlinhas + 1;

                                itemsElement = xDoc.CreateElement("lineItem");
                                xdocElement.AppendChild(itemsElement);
                                // The number attribute is the running counter, so it follows the
                                // order of MovProduto rows.
                                itemsElement.SetAttribute("number", nlinhas.ToString());

                                name = xDoc.CreateElement("gtinCode");
                                itemsElement.AppendChild(name);
                                // The GTIN is EDI_Produtos.Produto_EAN for the line's code; a
                                // product created just above is therefore already present when
                                // this lookup runs.
                                setElementValue(name, this.ResultaCampo("EDI_Produtos", "Produto_EAN", "Produto", rsItem["Codigo"].ToString(), "", conn));

                                name = xDoc.CreateElement("sellerItemCode");
                                itemsElement.AppendChild(name);
                                setElementValue(name, rsItem["Codigo"]);

                                name = xDoc.CreateElement("description");
                                itemsElement.AppendChild(name);
                                setElementValue(name, rsItem["Descricao"]);

                                // Line breaks inside the line note become spaces before trimming.
                                // For example, "a\r\nb" becomes "a  b", with two spaces. A note
                                // that is empty after trimming adds no comment element.
                                string cl1 = rsItem["ObsLinha"].ToString().Replace("\r", " ").Replace("\n", " ").Trim();

                                if (cl1.Length > 0)
                                {
                                    name = xDoc.CreateElement("comment");
                                    itemsElement.AppendChild(name);
                                    setElementValue(name, cl1);
                                }

                                quantityElements = xDoc.CreateElement("quantity");
                                itemsElement.AppendChild(quantityElements);
                                name = xDoc.CreateElement("value");
                                quantityElements.AppendChild(name);
                                // Quantity is written with 3 as the ValorToXML argument, as are
                                // most amounts; the VAT summary percentages later use 2.
                                setElementValue(name, ValorToXML(rsItem["QuantNormal"], 3));
                                name = xDoc.CreateElement("unitOfMeasure");
                                quantityElements.AppendChild(name);
                                setElementValue(name, rsItem["Unidade"]);

                                // The net unit price is the line value after discounts divided by
                                // the quantity. For example, ValorIliq 100 and TotalDesconto 10
                                // with QuantNormal 3 give 90 / 3 = 30.
                                netUnitPrice = MainMod.drdecimal(rsItem["ValorIliq"]) - MainMod.drdecimal(rsItem["TotalDesconto"]);
                                netUnitPrice = netUnitPrice / MainMod.drdecimal(rsItem["QuantNormal"]);

                                name = xDoc.CreateElement("netUnitPrice");
                                itemsElement.AppendChild(name);
                                setElementValue(name, ValorToXML(netUnitPrice, 3));

                                // The same variable now takes the list price Preco for
                                // grossUnitPrice, replacing the net value that was just written.
                                netUnitPrice = MainMod.drdecimal(rsItem["Preco"]);

                                name = xDoc.CreateElement("grossUnitPrice");
                                itemsElement.AppendChild(name);
                                setElementValue(name, ValorToXML(netUnitPrice, 3));

                                decimal qtdEmbalagem = MainMod.drdecimal(rsItem["OutUniQuant"]);

                                // Package details are added only when the line has a positive
                                // OutUniQuant and the product's EDI_Produtos row has a non-empty
                                // TipoEmbalagem.
                                if (qtdEmbalagem > 0)
                                {
                                    cmdEmp.Parameters.Clear();
                                    cmdEmp.CommandText = "Select * from EDI_Produtos Where Produto=@pro and TipoEmbalagem<>'' ";
                                    cmdEmp.Parameters.Add("@pro", SqlDbType.VarChar).Value = rsItem["Codigo"].ToString();
                                    rsEmp = cmdEmp.ExecuteReader();
                                    if (rsEmp.Read())
                                    {
                                        deliveredPackages = xDoc.CreateElement("quantityOfPackages");
                                        itemsElement.AppendChild(deliveredPackages);
                                        name = xDoc.CreateElement("value");
                                        deliveredPackages.AppendChild(name);
                                        this.setElementValue(name, ValorToXML(qtdEmbalagem, 3));
                                        name = xDoc.CreateElement("packageType");
                                        deliveredPackages.AppendChild(name);
                                        // Package type comes from the line's OutUniCod, while
                                        // per-package quantity and its unit come from the
                                        // EDI_Produtos row.
                                        this.setElementValue(name, rsItem["OutUniCod"]);

                                        nextLevel = xDoc.CreateElement("quantityPerPackage");
                                        deliveredPackages.AppendChild(nextLevel);
                                        name = xDoc.CreateElement("value");
                                        nextLevel.AppendChild(name);
                                        setElementValue(name, ValorToXML(rsEmp["QuantidadePorEmbalagem"], 3));
                                        name = xDoc.CreateElement("unitOfMeasure");
                                        nextLevel.AppendChild(name);
                                        setElementValue(name, rsEmp["TipoEmbalagem"]);

                                    }
                                    rsEmp.Close();
                                }

                                decimal ivataxa = MainMod.drdecimal(rsItem["IvaTaxa"]);

                                vatElements = xDoc.CreateElement("vatPercentage");
                                itemsElement.AppendChild(vatElements);
                                // The line's VAT rate is written whatever its value; an exemption
                                // reason is attached only when the rate is zero.
                                setElementValue(vatElements, ValorToXML(ivataxa, 3));

                                // The line's IvaTabela is compared with each of the six header VAT
                                // tables in turn. If several match, the later one overwrites the
                                // attribute, so the highest-numbered match wins. A matching table
                                // with no exemption code adds nothing.
                                if (ivataxa == 0)
                                {
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva1"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva1MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            // conn can serve these lookups because no reader is
                                            // open inside this block.
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva2"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva2MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva3"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva3MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva4"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva4MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva5"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva5MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                    if (rsItem["IvaTabela"].Equals(rsCliMov_row["TabIva6"]))
                                    {
                                        sTipoIva = rsCliMov_row["TabIva6MotivoIse"].ToString();
                                        if (sTipoIva.Length > 0)
                                        {
                                            vatElements.SetAttribute("vatExemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", conn).ToString());
                                        }
                                    }
                                }

                                // The batch number is written only when Lote is non-blank after
                                // trimming.
                                string slote = rsItem["Lote"].ToString().Trim();
                                if (slote.Length > 0)
                                {
                                    name = xDoc.CreateElement("batchNumber");
                                    itemsElement.AppendChild(name);
                                    setElementValue(name, slote);
                                }

                                // Line VAT is written only when positive, so zero and negative
                                // values produce no vatAmount element.
                                aux = MainMod.drdecimal(rsItem["ValorIva"]);
                                if (aux > 0)
                                {
                                    name = xDoc.CreateElement("vatAmount");
                                    itemsElement.AppendChild(name);
                                    setElementValue(name, ValorToXML(aux, 3));
                                }

                                // Each of the three discount columns that is positive adds its own
                                // PROMOTIONAL discount, whose amount is that column's value as
                                // stored.
                                aux = MainMod.drdecimal(rsItem["DescontoPer1"]);
                                if (aux > 0)
                                {
                                    discountElement = xDoc.CreateElement("discount");
                                    itemsElement.AppendChild(discountElement);
                                    discountElement.SetAttribute("type", "PROMOTIONAL");
                                    name = xDoc.CreateElement("amount");
                                    discountElement.AppendChild(name);
                                    setElementValue(name, ValorToXML(aux, 3));
                                }

                                aux = MainMod.drdecimal(rsItem["DescontoPer2"]);
                                if (aux > 0)
                                {
                                    discountElement = xDoc.CreateElement("discount");
                                    itemsElement.AppendChild(discountElement);
                                    discountElement.SetAttribute("type", "PROMOTIONAL");
                                    name = xDoc.CreateElement("amount");
                                    discountElement.AppendChild(name);
                                    setElementValue(name, ValorToXML(aux, 3));
                                }

                                aux = MainMod.drdecimal(rsItem["DescontoPer3"]);
                                if (aux > 0)
                                {
                                    discountElement = xDoc.CreateElement("discount");
                                    itemsElement.AppendChild(discountElement);
                                    discountElement.SetAttribute("type", "PROMOTIONAL");
                                    name = xDoc.CreateElement("amount");
                                    discountElement.AppendChild(name);
                                    setElementValue(name, ValorToXML(aux, 3));
                                }

                                cmdEmp.Parameters.Clear();
                                // The line's taxes are read by movement key plus Identifica, which
                                // ties each ImpostosMovProduto row to this particular line.
                                cmdEmp.CommandText = "Select * from ImpostosMovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and Identifica=@identifica ";
                                cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsItem["Tipo"];
                                cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsItem["Numero"];
                                cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsItem["Ano"];
                                cmdEmp.Parameters.Add("@identifica", SqlDbType.VarChar).Value = rsItem["Identifica"];
                                // Reset per line so that each line's taxable and net amounts
                                // include only its own taxes.
                                impostos = 0;
                                rsEmp = cmdEmp.ExecuteReader();
                                while (rsEmp.Read())
                                {
                                    chargeElement = xDoc.CreateElement("charge");
                                    itemsElement.AppendChild(chargeElement);
                                    // Charge type and description are read from ImpostosConfig
                                    // through bky, since this reader holds conn.
                                    chargeElement.SetAttribute("type", ResultaCampo("ImpostosConfig", "ID_EDI", "Codigo", rsEmp["CodigoImposto"].ToString(), "", bky).ToString());

                                    aux = MainMod.drdecimal(rsEmp["Imposto"]);
                                    monetaryAmountElements = xDoc.CreateElement("amount");
                                    chargeElement.AppendChild(monetaryAmountElements);
                                    setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                                    // The charge's taxableAmount is filled from the same Imposto
                                    // value as its amount.
                                    aux = MainMod.drdecimal(rsEmp["Imposto"]);
                                    monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                    chargeElement.AppendChild(monetaryAmountElements);
                                    setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                                    monetaryAmountElements = xDoc.CreateElement("description");
                                    chargeElement.AppendChild(monetaryAmountElements);
                                    setElementValue(monetaryAmountElements, ResultaCampo("ImpostosConfig", "Descricao", "Codigo", rsEmp["CodigoImposto"].ToString(), "", bky).ToString());

                                    impostos = impostos + MainMod.drdecimal(rsEmp["Imposto"]);
                                }
                                rsEmp.Close();


                                // Line taxable amount is value minus discount plus this line's
                                // taxes; for example 100 - 10 + 5 = 95. netAmount below is
                                // computed the same way.
                                aux = MainMod.drdecimal(rsItem["ValorIliq"]) - MainMod.drdecimal(rsItem["TotalDesconto"]) + impostos;
                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                itemsElement.AppendChild(monetaryAmountElements);
                                setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                                aux = MainMod.drdecimal(rsItem["ValorIliq"]) - MainMod.drdecimal(rsItem["TotalDesconto"]) + impostos;
                                monetaryAmountElements = xDoc.CreateElement("netAmount");
                                itemsElement.AppendChild(monetaryAmountElements);
                                setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            }


                            // Up to six VAT summaries are written, one per header slot TabIva1 to
                            // TabIva6 whose table code is non-blank after trimming, in slot order.
                            sTipoIva = rsCliMov_row["TabIva1"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva1"]);
                                // The summary percentage passes 2 to ValorToXML, while amounts
                                // pass 3.
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva1MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    // The summary's exemption reason is an attribute on vatSummary
                                    // itself, looked up through bky.
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva1"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                // Slot taxable amount is Valor1 minus Desconto1; for example 200 -
                                // 20 gives 180.
                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor1"]) - MainMod.drdecimal(rsCliMov_row["Desconto1"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }

                            // The second slot repeats the first with the columns TabIva2, TaxIva2,
                            // TabIva2MotivoIse, ValIva2, Valor2 and Desconto2.
                            sTipoIva = rsCliMov_row["TabIva2"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva2"]);
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva2MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva2"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor2"]) - MainMod.drdecimal(rsCliMov_row["Desconto2"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }

                            // The third slot uses the same steps with the columns suffixed 3.
                            sTipoIva = rsCliMov_row["TabIva3"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva3"]);
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva3MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva3"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor3"]) - MainMod.drdecimal(rsCliMov_row["Desconto3"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }

                            // The fourth slot uses the same steps with the columns suffixed 4.
                            sTipoIva = rsCliMov_row["TabIva4"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva4"]);
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva4MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva4"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor4"]) - MainMod.drdecimal(rsCliMov_row["Desconto4"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }


                            // The fifth slot uses the same steps with the columns suffixed 5.
                            sTipoIva = rsCliMov_row["TabIva5"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva5"]);
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva5MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva5"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor5"]) - MainMod.drdecimal(rsCliMov_row["Desconto5"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }

                            // The sixth slot uses the same steps with the columns suffixed 6.
                            sTipoIva = rsCliMov_row["TabIva6"].ToString().Trim();
                            if (sTipoIva.Length > 0)
                            {
                                vatSummaryElement = xDoc.CreateElement("vatSummary");
                                xdocElement.AppendChild(vatSummaryElement);

                                vatPercentageElement = xDoc.CreateElement("vatPercentage");
                                vatSummaryElement.AppendChild(vatPercentageElement);

                                taxaiva = MainMod.drdecimal(rsCliMov_row["TaxIva6"]);
                                setElementValue(vatPercentageElement, ValorToXML(taxaiva, 2));

                                sTipoIva = rsCliMov_row["TabIva6MotivoIse"].ToString().Trim();
                                if (sTipoIva.Length > 0)
                                {
                                    vatSummaryElement.SetAttribute("exemptionReason", this.ResultaCampo("TabMotivosIseIva", "Mencao", "Codigo", sTipoIva, "", bky).ToString());
                                }

                                vatAmountElements = xDoc.CreateElement("vatAmount");
                                vatSummaryElement.AppendChild(vatAmountElements);
                                valoriva = MainMod.drdecimal(rsCliMov_row["ValIva6"]);
                                setElementValue(vatAmountElements, ValorToXML(valoriva, 3));

                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                vatSummaryElement.AppendChild(monetaryAmountElements);

                                netUnitPrice = MainMod.drdecimal(rsCliMov_row["Valor6"]) - MainMod.drdecimal(rsCliMov_row["Desconto6"]);
                                setElementValue(monetaryAmountElements, ValorToXML(netUnitPrice, 3));
                            }

                            // Document-level charges come from ImpostosMovTerceiro for this
                            // movement, each written as a chargeSummary.
                            cmdEmp.Parameters.Clear();
                            cmdEmp.CommandText = "Select * from ImpostosMovTerceiro With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                            cmdEmp.Parameters.Add("@tipo", SqlDbType.VarChar).Value = rsCliMov_row["Tipo"];
                            cmdEmp.Parameters.Add("@numero", SqlDbType.VarChar).Value = rsCliMov_row["Numero"];
                            cmdEmp.Parameters.Add("@ano", SqlDbType.VarChar).Value = rsCliMov_row["Ano"];
                            // The accumulator is cleared here because it still holds the last
                            // line's taxes; afterwards it holds only document-level charges for
                            // totalChargeAmount.
                            impostos = 0;
                            rsEmp = cmdEmp.ExecuteReader();
                            while (rsEmp.Read())
                            {
                                chargeSummaryElement = xDoc.CreateElement("chargeSummary");
                                xdocElement.AppendChild(chargeSummaryElement);
                                // Type and description are looked up through bky because this
                                // reader occupies conn.
                                chargeSummaryElement.SetAttribute("type", ResultaCampo("ImpostosConfig", "ID_EDI", "Codigo", rsEmp["CodigoImposto"].ToString(), "", bky).ToString());

                                aux = MainMod.drdecimal(rsEmp["Imposto"]);
                                monetaryAmountElements = xDoc.CreateElement("amount");
                                chargeSummaryElement.AppendChild(monetaryAmountElements);
                                setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                                aux = MainMod.drdecimal(rsEmp["Imposto"]);
                                monetaryAmountElements = xDoc.CreateElement("taxableAmount");
                                chargeSummaryElement.AppendChild(monetaryAmountElements);
                                setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                                monetaryAmountElements = xDoc.CreateElement("description");
                                chargeSummaryElement.AppendChild(monetaryAmountElements);
                                setElementValue(monetaryAmountElements, ResultaCampo("ImpostosConfig", "Descricao", "Codigo", rsEmp["CodigoImposto"].ToString(), "", bky).ToString());

                                impostos = impostos + MainMod.drdecimal(rsEmp["Imposto"]);
                            }
                            rsEmp.Close();


                            // totalVatAmount is the header IVA field as stored, not a sum of the
                            // line or summary elements.
                            aux = MainMod.drdecimal(rsCliMov_row["IVA"]);
                            monetaryAmountElements = xDoc.CreateElement("totalVatAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            // Taxable and net totals are both Valor minus Desconto; for example
                            // 500 - 50 gives 450 for each.
                            aux = MainMod.drdecimal(rsCliMov_row["Valor"]) - MainMod.drdecimal(rsCliMov_row["Desconto"]);
                            monetaryAmountElements = xDoc.CreateElement("totalTaxableAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            aux = MainMod.drdecimal(rsCliMov_row["Valor"]) - MainMod.drdecimal(rsCliMov_row["Desconto"]);
                            monetaryAmountElements = xDoc.CreateElement("totalNetAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            // The gross total is Valor before discount, and the discount total is
                            // Desconto, so gross minus discount equals the taxable total.
                            aux = MainMod.drdecimal(rsCliMov_row["Valor"]);
                            monetaryAmountElements = xDoc.CreateElement("totalGrossAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            aux = MainMod.drdecimal(rsCliMov_row["Desconto"]);
                            monetaryAmountElements = xDoc.CreateElement("totalDiscountAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                            // totalChargeAmount is the sum of the document-level charges just
                            // written, not of the per-line charges.
                            monetaryAmountElements = xDoc.CreateElement("totalChargeAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(impostos, 3));

                            // The payable total is the header TotalDoc field as stored.
                            aux = MainMod.drdecimal(rsCliMov_row["TotalDoc"]);
                            monetaryAmountElements = xDoc.CreateElement("totalPayableAmount");
                            xdocElement.AppendChild(monetaryAmountElements);
                            setElementValue(monetaryAmountElements, ValorToXML(aux, 3));

                        }
                    }
                    // XmlNode.AppendChild removes a node that is already in the tree before
                    // appending it, so the document keeps a single root.
                    xDoc.AppendChild(docElement);

                    XmlDeclaration xmldecl;
                    // The declaration is created without an encoding and then given UTF-8, and it
                    // is inserted before the root so it serializes first.
                    xmldecl = xDoc.CreateXmlDeclaration("1.0", null, null);
                    xmldecl.Encoding = "UTF-8";
                    xDoc.InsertBefore(xmldecl, xDoc.FirstChild);

                    // The serialized text is what the tag rewriting below operates on; the
                    // in-memory tree is then replaced by parsing the edited text.
                    string invoiceStr = xDoc.InnerXml;
                    string rawInvoiceStringNS = "";

                    // Each known message type gets a msg:message start tag with its own schema
                    // location, a creationDateTime from the local clock, and an id equal to the
                    // file name with underscores removed, for example "Invoice24FT15".
                    if (docmessagetype.ToLower().Equals("invoice"))
                    {
                        rawInvoiceStringNS = "<msg:message xsi:schemaLocation=" + '"' + "urn:netdocs:schemas:document http://www-qa.netdocs.com.pt/schemas/NetdocsXmlApi-1.0/xsd/maindoc/ND-Invoice-1.0.xsd" + '"' + " creationDateTime=" + '"' + DateTime.Now.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:ss") + '"' + " id=" + '"' + nomeficheirofatura.Replace("_", "") + '"' + " xmlns:xsi=" + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + " xmlns:msg=" + '"' + "urn:netdocs:schemas:message" + '"' + ">";
                    }
                    if (docmessagetype.ToLower().Equals("creditnote"))
                    {
                        rawInvoiceStringNS = "<msg:message xsi:schemaLocation=" + '"' + "urn:netdocs:schemas:document http://www-qa.netdocs.com.pt/schemas/NetdocsXmlApi-1.0/xsd/maindoc/ND-creditNote-1.0.xsd" + '"' + " creationDateTime=" + '"' + DateTime.Now.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:ss") + '"' + " id=" + '"' + nomeficheirofatura.Replace("_", "") + '"' + " xmlns:xsi=" + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + " xmlns:msg=" + '"' + "urn:netdocs:schemas:message" + '"' + ">";
                    }
                    if (docmessagetype.ToLower().Equals("debitnote"))
                    {
                        rawInvoiceStringNS = "<msg:message xsi:schemaLocation=" + '"' + "urn:netdocs:schemas:document http://www-qa.netdocs.com.pt/schemas/NetdocsXmlApi-1.0/xsd/maindoc/ND-debitNote-1.0.xsd" + '"' + " creationDateTime=" + '"' + DateTime.Now.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:ss") + '"' + " id=" + '"' + nomeficheirofatura.Replace("_", "") + '"' + " xmlns:xsi=" + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + " xmlns:msg=" + '"' + "urn:netdocs:schemas:message" + '"' + ">";
                    }
                    // "<msg>" matches exactly because the root has no attributes. "<xdoc" is
                    // matched without its closing bracket so that the element keeps its
                    // attributes, including xmlns:doc, which now declares the doc prefix used by
                    // the new tag name.
                    invoiceStr = invoiceStr.Replace("<msg>", rawInvoiceStringNS);
                    invoiceStr = invoiceStr.Replace("</msg>", "</msg:message>");
                    // The document element is named doc:invoice for every message type, while only
                    // the wrapper's schema location differs.
                    invoiceStr = invoiceStr.Replace("<xdoc", "<doc:invoice");
                    invoiceStr = invoiceStr.Replace("</xdoc>", "</doc:invoice>");

                    // Ficheiro depois de alterado. Load para actualizar XmlDocument
                    xDoc.LoadXml(invoiceStr);

                    // Gravar o ficheiro no disco
                    if (pasta.EndsWith("\\"))
                    {
                        // Only a single trailing backslash is removed. For example, a folder
                        // "Out\" becomes "Out" and the path becomes "Out\Invoice_24FT15.xml".
                        pasta = pasta.Substring(0, pasta.Length - 1);
                    }
                    pastasaida = string.Format("{0}\\{1}.xml", pasta, nomeficheirofatura);

                    // CreateDirectory creates any missing folders and does nothing when the folder
                    // already exists.
                    System.IO.Directory.CreateDirectory(pasta);

                    FileInfo fi = new FileInfo(pastasaida);
                    // The file is replaced only when IsFileLocked reports it free; otherwise an
                    // exception naming the path is raised.
                    if (!IsFileLocked(fi))
                    {
                        // File.Delete raises no error when the file does not exist, so a first
                        // export and a re-export follow the same path.
                        System.IO.File.Delete(pastasaida);
                        xDoc.Save(pastasaida);

                        // The out values are set only after a successful save; the returned string
                        // is the reparsed document, including the declaration and the namespaced
                        // wrapper.
                        out_xmlfilename = pastasaida;
                        out_xmlfile_string = xDoc.InnerXml;
                    }
                    else
                    {
                        // The message "Ficheiro em uso!" with the path reaches the caller through
                        // the rethrow below, after the finally block has closed the clone.
                        throw new Exception(string.Format("Ficheiro em uso! {0}. ", pastasaida));
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception goes back to the caller; the finally block below still runs
                // first.
                throw e;
            }
            finally
            {
                // The cloned connection is closed and disposed on every exit, while conn is left
                // as the caller supplied it.
                bky.Close();
                bky.Dispose();
            }
        }
    }
}
