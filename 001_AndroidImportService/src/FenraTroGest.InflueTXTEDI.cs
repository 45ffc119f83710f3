/*
 * Turns one stored sales document into a fixed-width EDI text string. It reads settings, header,
 * customer and line data through queries on the caller's connection conn, which must already be
 * open. A single 100-slot field array is shared by every record: a record fills its slots, is
 * appended to one StringBuilder only if slot 1 is set, and then the array is cleared, so records
 * must be built one after another. Header values are layered: document data first, then customer
 * EDI defaults, then per-document EDI rows, so later queries override earlier ones. Missing setup
 * for the movement type, the customer or any product raises an exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.Web;
using System.Net.Http;


namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        
        /// <summary>
        /// Builds the EDI text for one document identified by tipo, numero and ano, and returns it
        /// in out_txtfile_string. out_txtfilename is always returned empty. If the movement type's
        /// EDI code starts with "GRM", the whole text comes from GerarFicheiro_Influe_GUIA_TXT.
        /// Otherwise it emits these records in order: CAB (header), an optional DSC (financial
        /// discount), one DET per product line with its DSL line discounts, TOT, and up to six IMP
        /// (tax summary) records. Each record ends with "¶\r\n".
        /// </summary>
        public void GerarFicheiro_Influe_TXT_EDI(SqlConnection conn,string tipo, string numero, string ano, out string out_txtfilename, out string out_txtfile_string)
        {
            // Set for each DET line to whether its product code appeared on an earlier line. When
            // true, the bonus quantity query is skipped and the line reports a zero bonus.
            bool vIguais;
            // Sender EAN from EDI_Config.CodigoEAN, written to CAB field 8. It is empty when
            // EDI_Config has no row.
            string EAN;
            // These company values start as empty strings, so when ParamGeral has no row the CAB
            // fields that use them are written as padding only instead of failing.
            string Contribuinte = "";
            string NomeEmpresa = "";
            string MoradaEmpresa = "";
            string LocalidadeEmpresa = "";
            string CodPostEmpresa = "";
            string PaisEmpresa = "";
            string RegistoComercial = "";
            string CapitalSocial = "";
            string nomeFicheiro;
            // Holds the per-document billing EAN read from EDI_MovTerceiro. It is compared with ""
            // to decide whether field 19 is replaced.
            string referencia;
            // Holds the trimmed certification note that ends up in CAB field 40.
            string ato;
            // Counts DET records. It is written both as each DET sequence number and as the TOT
            // line count.
            int totlinhas;
            // Holds the TabIva column name of the tax slot being examined in the IMP loop.
            string colTabIva;
            // Scratch text reused in turn for the movement type's EDI code and then for the stored
            // load and unload dates.
            string strConst;
            decimal residuo;
            // Currency code of the document, used only to look up its abbreviation for CAB field
            // 30.
            string strCambio;
            // Only the value 1 switches CAB field 2 to composed numbering. Any other value,
            // including 0 from an empty config table, sends the plain Numero.
            int iExportaNumeroComposto;
            string pastaEnvioXML;
            // Fields are stored at indices 1..100 and index 0 is never used. A record is the plain
            // concatenation of these fields in index order, so each field's padded width sets its
            // position in the line. An empty slot adds nothing, so only the fields set for a
            // record type appear in it.
            string[] eDI_Linha = new string[101];
            // Stays "C", so the customer branches guarded by cliFor always run, and every EDI
            // lookup uses CliFor "C".
            string cliFor = "C";
            // Both out parameters are assigned before the try because C# requires out parameters
            // to be set before the method can return. They are overwritten only on paths that
            // finish building text.
            out_txtfilename = "";
            out_txtfile_string = "";
            // Scratch decimal reused for package counts, the document-level tax total and the IMP
            // rate, base and VAT values.
            decimal num = new decimal(0);
            // One reader variable serves every ExecuteReader call. Each reader is closed before
            // the next query runs on conn, because a SqlConnection without multiple active result
            // sets cannot run a new command while a reader is still open.
            SqlDataReader sqlDataReader = null;
            DataTable dtConfig = new DataTable();
            DataTable dtParamGeral = new DataTable();
            // Replaced by a fresh table just before the header query, so this first instance is
            // never filled.
            DataTable dtMovCliente = new DataTable();
            // Declared at method scope so the DSC record, built after the header, can still read
            // TipoDesconto and TipoPercentagem from the customer's EDI row.
            DataTable dtEdiCliente = new DataTable();
            // One command object serves every query. Its Parameters are cleared before each
            // parameterised query so values from the previous query do not carry over.
            SqlCommand sqlCommand = new SqlCommand();
            // The clone is a separate connection object built from conn's settings. Opening,
            // closing or disposing it does not change the state of conn.
            SqlConnection sqlConnection = (SqlConnection)((ICloneable)conn).Clone();
            // Collects every finished record. Its contents become out_txtfile_string only at the
            // end of a successful branch.
            StringBuilder strucF = new StringBuilder();
            try
            {
                sqlConnection.Open();
                // All queries run on conn, so conn must already be open when this method is
                // called.
                sqlCommand.Connection = conn;
                // Only the first row returned is used, so any further EDI_Config rows have no
                // effect.
                sqlCommand.CommandText = " Select CodigoEAN, PastaEnvioXML, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";
                SqlDataAdapter selectCommand = new SqlDataAdapter(sqlCommand);
                selectCommand.Fill(dtConfig);
                // An empty EDI_Config leaves the output folder and sender EAN blank and turns off
                // composed numbering.
                if (dtConfig.Rows.Count > 0)
                {
                    DataRow rowConfig = dtConfig.Rows[0];
                    pastaEnvioXML = rowConfig["PastaEnvioXML"].ToString();
                    EAN = rowConfig["CodigoEAN"].ToString();
                    iExportaNumeroComposto = MainMod.drint(rowConfig["ExportaNumeroComposto"]);
                }
                else
                {
                    pastaEnvioXML = "";
                    EAN = "";
                    iExportaNumeroComposto = 0;
                }
                // As with EDI_Config, only the first ParamGeral row returned is read.
                sqlCommand.CommandText = " Select NomeEmpresa,ContribuinteEmpresa,MoradaEmpresa,LocalidadeEmpresa,CodPostEmpresa,PaisEmpresa,RegistoComercial,CapitalSocial from ParamGeral With (NoLock) ";
                selectCommand = new SqlDataAdapter(sqlCommand);
                selectCommand.Fill(dtParamGeral);
                // When ParamGeral is empty, every company field keeps its empty default, and the
                // header still keeps its widths because each value is padded.
                if (dtParamGeral.Rows.Count > 0)
                {
                    DataRow rowParamGeral = dtParamGeral.Rows[0];
                    // The company name goes to CAB field 14, cut to 35 characters there.
                    NomeEmpresa = rowParamGeral["NomeEmpresa"].ToString();
                    Contribuinte = rowParamGeral["ContribuinteEmpresa"].ToString();
                    MoradaEmpresa = rowParamGeral["MoradaEmpresa"].ToString();
                    LocalidadeEmpresa = rowParamGeral["LocalidadeEmpresa"].ToString();
                    CodPostEmpresa = rowParamGeral["CodPostEmpresa"].ToString();
                    PaisEmpresa = rowParamGeral["PaisEmpresa"].ToString();
                    RegistoComercial = rowParamGeral["RegistoComercial"].ToString();
                    // The share capital is formatted with 2 decimals, using "." as the decimal
                    // separator and no thousands separator.
                    CapitalSocial = MainMod.FDNum(MainMod.drdecimal(rowParamGeral["CapitalSocial"]), 2, ".", "");
                }
                // Only the first three characters of the EDI code are compared. Any code beginning
                // "GRM" is handed to the guide routine instead of being built as an invoice here.
                string codigoEDI = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", tipo, "", conn).ToString();
                // Math.Min keeps Substring from throwing on codes shorter than three characters.
                // An empty code gives an empty prefix, which is not "GRM", so it falls through to
                // the invoice path and its own check.
                if (codigoEDI.Substring(0, Math.Min(3, codigoEDI.Length)).Equals("GRM"))
                {
                    // The guide text is appended as it is returned. None of the invoice records
                    // below are built on this path.
                    strucF.Append(GerarFicheiro_Influe_GUIA_TXT(conn,tipo, numero, ano));
                    out_txtfilename = "";
                    out_txtfile_string = strucF.ToString();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
                else
                {
                    nomeFicheiro = $"Fatura_{ano}{tipo}{numero}";
                    dtMovCliente = new DataTable();
                    // Parameters are cleared before the header query because the command already
                    // ran parameterless queries and is reused by every later one.
                    sqlCommand.Parameters.Clear();
                    sqlCommand.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    selectCommand = new SqlDataAdapter(sqlCommand);
                    selectCommand.Fill(dtMovCliente);
                    // If no MovCliente row matches the key, nothing is built, no error is raised
                    // and out_txtfile_string stays the empty string set at the start.
                    if (dtMovCliente.Rows.Count > 0)
                    {
                        // Only the first matching header row is used. Every later CAB, DSC, TOT
                        // and IMP value is read from this row.
                        DataRow rowDoc = dtMovCliente.Rows[0];
                        // Clears every slot before the header is built, so nothing left over from
                        // an earlier use appears in CAB.
                        for (int i = 1; i < eDI_Linha.Length; i++)
                        {
                            eDI_Linha[i] = "";
                        }
                        
                        // Slot 1 holds the record type. Every writer later appends a record only
                        // when this slot is not blank.
                        eDI_Linha[1] = "CAB";
                        // With composed numbering on, documents from 2020 onward send NumDocAT.
                        // Earlier years, and all documents when composed numbering is off, send
                        // the plain Numero.
                        if (iExportaNumeroComposto == 1)
                        {
                            // For example, with composed numbering on, a 2021 document sends its
                            // NumDocAT and a 2019 document sends its Numero, both in a
                            // 35-character field.
                            if (MainMod.drint(rowDoc["Ano"]) >= 2020)
                            {
                                eDI_Linha[2] = MainMod.ZerarD(rowDoc["NumDocAT"].ToString(), 35, " ");
                            }
                            else
                            {
                                eDI_Linha[2] = MainMod.ZerarD(rowDoc["Numero"].ToString(), 35, " ");
                            }
                        }
                        else
                        {
                            eDI_Linha[2] = MainMod.ZerarD(rowDoc["Numero"].ToString(), 35, " ");
                        }
                        // The EDI code is looked up again here, this time by the document row's
                        // own Tipo column rather than by the tipo argument.
                        strConst = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", rowDoc["Tipo"].ToString(), "", conn).ToString();
                        // The movement type's EDI code is cut to 3 characters. If it is blank, the
                        // method throws instead of writing a header with no document type.
                        eDI_Linha[3] = MainMod.ZerarD(strConst.Substring(0, Math.Min(3, strConst.Length)), 3, " ");
                        // Because of Trim, an EDI code made only of spaces also counts as not
                        // configured.
                        if (eDI_Linha[3].Trim().Length == 0)
                        {
                            // The exception names the movement type. It reaches the caller through
                            // the catch block below.
                            throw new Exception($"Tipo de movimento não configurado [{rowDoc["Tipo"]}]");
                        }
                        // The same DateTime variable is reused later for the due date in field 29.
                        DateTime d = MainMod.drDateTime(rowDoc["Data"]);
                        // Dates are written as yyyyMMdd. For example, 5 March 2021 becomes
                        // "20210305".
                        eDI_Linha[4] = MainMod.ZerarD(d.ToString("yyyyMMdd"), 8, " ");
                        // Fields 5-7, 9-10, 12, 19-27 and 31-48 start blank at their fixed widths,
                        // so the header keeps its layout even when no EDI_Clientes or
                        // EDI_MovTerceiro values fill them.
                        eDI_Linha[5] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[6] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[7] = MainMod.ZerarD("", 35, " ");
                        // Field 8 is the sender EAN from EDI_Config. Fields 9 and 10 may later
                        // receive the customer's EANs from EDI_Clientes.
                        eDI_Linha[8] = MainMod.ZerarD(EAN, 20, " ");
                        eDI_Linha[9] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[10] = MainMod.ZerarD("", 20, " ");
                        // Field 11 carries the customer's tax number from the document, trimmed.
                        // Field 13 carries the company's own tax number from ParamGeral.
                        eDI_Linha[11] = MainMod.ZerarD(rowDoc["Contribuinte"].ToString().Trim(), 20, " ");
                        eDI_Linha[12] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[13] = MainMod.ZerarD(Contribuinte, 20, " ");
                        // Text values are cut to the field width before padding, so a long name
                        // cannot push the fields after it out of position.
                        eDI_Linha[14] = MainMod.ZerarD(NomeEmpresa.Substring(0, Math.Min(35, NomeEmpresa.Length)), 35, " ");
                        // The company address takes the 70-character field 15.
                        eDI_Linha[15] = MainMod.ZerarD(MoradaEmpresa, 70, " ");
                        eDI_Linha[16] = MainMod.ZerarD(LocalidadeEmpresa.Substring(0, Math.Min(35, LocalidadeEmpresa.Length)), 35, " ");
                        eDI_Linha[17] = MainMod.ZerarD(CodPostEmpresa.Substring(0, Math.Min(9, CodPostEmpresa.Length)), 9, " ");
                        // The company country takes the 3-character field 18.
                        eDI_Linha[18] = MainMod.ZerarD(PaisEmpresa, 3, " ");
                        eDI_Linha[19] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[20] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[21] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[22] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[23] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[24] = MainMod.ZerarD("", 9, " ");
                        // Customer fields 20-24 come from the document itself: tax number, name,
                        // address, town and postal code.
                        if (cliFor.Equals("C"))
                        {
                            // Field 20 repeats the customer tax number already written in field
                            // 11.
                            eDI_Linha[20] = MainMod.ZerarD(rowDoc["Contribuinte"].ToString().Trim(), 20, " ");
                            // The description is trimmed before both the length check and the cut,
                            // so leading spaces do not use up the 35 characters.
                            eDI_Linha[21] = MainMod.ZerarD(rowDoc["Descricao"].ToString().Trim().Substring(0, Math.Min(35, rowDoc["Descricao"].ToString().Trim().Length)), 35, " ");
                            eDI_Linha[22] = MainMod.ZerarD(rowDoc["Morada"].ToString().Trim(), 70, " ");
                            eDI_Linha[23] = MainMod.ZerarD(rowDoc["Local"].ToString().Trim(), 35, " ");
                            eDI_Linha[24] = MainMod.ZerarD(rowDoc["CodPostal"].ToString().Trim().Substring(0, Math.Min(9, rowDoc["CodPostal"].ToString().Trim().Length)), 9, " ");
                        }
                        // Fields 25-27 start blank here and are filled from EDI_Clientes and then
                        // from EDI_MovTerceiro when those rows exist.
                        eDI_Linha[25] = MainMod.ZerarD("", 3, " ");
                        eDI_Linha[26] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[27] = MainMod.ZerarD("", 3, " ");
                        // The payment condition is padded with "0" rather than spaces.
                        eDI_Linha[28] = MainMod.Zerar(rowDoc["CondPag"].ToString().Trim(), 3, "0");
                        // The due date uses the same yyyyMMdd form as the document date in field
                        // 4.
                        d = MainMod.drDateTime(rowDoc["DataVenc"]);
                        eDI_Linha[29] = MainMod.ZerarD(d.ToString("yyyyMMdd"), 8, " ");
                        // strCambio is the document's currency code and is used only for the
                        // abbreviation lookup.
                        strCambio = rowDoc["Cambio"].ToString();
                        string abrevCambio = ResultaCampo("Cambios", "Abreviatura", "Codigo", strCambio, "", conn).ToString();
                        // If the document's currency has no abbreviation, the abbreviation for
                        // gstrCambio is used instead.
                        if (string.IsNullOrWhiteSpace(abrevCambio))
                        {
                            // gstrCambio is a member of the partial class defined outside this
                            // method. It is consulted only when the document's currency gives a
                            // blank abbreviation.
                            abrevCambio = ResultaCampo("Cambios", "Abreviatura", "Codigo", gstrCambio, "", conn).ToString();
                        }
                        // When both lookups give nothing, the empty abbreviation is padded to 3
                        // characters, so field 30 still holds its place.
                        eDI_Linha[30] = MainMod.ZerarD(abrevCambio.Trim().Substring(0, Math.Min(3, abrevCambio.Trim().Length)), 3, " ");
                        eDI_Linha[31] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[32] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[33] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[34] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[35] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[36] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[37] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[38] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[39] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[40] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[41] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[42] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[43] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[44] = MainMod.ZerarD("", 8, " ");
                        eDI_Linha[45] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[46] = MainMod.ZerarD("", 8, " ");
                        eDI_Linha[47] = MainMod.ZerarD("", 8, " ");
                        eDI_Linha[48] = MainMod.ZerarD("", 35, " ");
                        // ATCUD in field 49 is the last header field set. Slots 50 to 100 stay
                        // empty and add nothing to the CAB line.
                        eDI_Linha[49] = MainMod.ZerarD(rowDoc["ATCUD"].ToString().Trim(), 50, " ");
                        // The customer must have an EDI_Clientes row. Without one, the method
                        // throws "Entidade não configurada" and no text is returned.
                        dtEdiCliente = new DataTable();
                        // Clearing drops the three document-key parameters, since this query needs
                        // only @terceiro.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText = "Select * from EDI_Clientes With (NoLock) Where Cliente=@terceiro ";
                        // The customer is matched by the document's Codigo column, not by its tax
                        // number.
                        sqlCommand.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = rowDoc["Codigo"];
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dtEdiCliente);
                        if (dtEdiCliente.Rows.Count > 0)
                        {
                            // Only the first EDI_Clientes row for the customer is used.
                            DataRow rowEdiCliente = dtEdiCliente.Rows[0];
                            // Fields 5-7 get the customer's default order, invoice and
                            // dispatch-advice references.
                            eDI_Linha[5] = MainMod.ZerarD(rowEdiCliente["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            eDI_Linha[6] = MainMod.ZerarD(rowEdiCliente["RefNumeroFactura"].ToString().Trim(), 35, " ");
                            eDI_Linha[7] = MainMod.ZerarD(rowEdiCliente["NumeroAvisoExpedicao"].ToString().Trim(), 35, " ");
                            // Fields 9 and 10 both start as the customer EAN.
                            eDI_Linha[9] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN"].ToString().Trim(), 20, " ");
                            eDI_Linha[10] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN"].ToString().Trim(), 20, " ");
                            // A non-empty billing EAN (Cliente_EAN_Faturacao) replaces Cliente_EAN
                            // in fields 9, 10 and 19.
                            if (!string.IsNullOrEmpty(rowEdiCliente["Cliente_EAN_Faturacao"].ToString().Trim()))
                            {
                                eDI_Linha[9] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                                eDI_Linha[10] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                            }
                            if (cliFor.Equals("C"))
                            {
                                eDI_Linha[19] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN"].ToString().Trim(), 20, " ");
                                // This Length test on the trimmed text matches the IsNullOrEmpty
                                // test above, because a DataRow value's ToString gives an empty
                                // string for DBNull rather than null.
                                if (rowEdiCliente["Cliente_EAN_Faturacao"].ToString().Trim().Length > 0)
                                {
                                    eDI_Linha[19] = MainMod.ZerarD(rowEdiCliente["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                                }
                                // The customer's country code fills field 25, which the document
                                // header does not provide.
                                eDI_Linha[25] = MainMod.ZerarD(rowEdiCliente["CodigoPais"].ToString().Trim(), 3, " ");
                            }
                            eDI_Linha[26] = MainMod.ZerarD(rowEdiCliente["CodigoLocalEntrega"].ToString().Trim(), 20, " ");
                            // Field 26 is the delivery location code and field 27 the payment
                            // method, both copied trimmed.
                            eDI_Linha[27] = MainMod.ZerarD(rowEdiCliente["FormaPagamento"].ToString().Trim(), 3, " ");
                            eDI_Linha[31] = MainMod.ZerarD(rowEdiCliente["Referencia1"].ToString().Trim(), 35, " ");
                            eDI_Linha[32] = MainMod.ZerarD(rowEdiCliente["Referencia2"].ToString().Trim(), 35, " ");
                            eDI_Linha[33] = MainMod.ZerarD(rowEdiCliente["Referencia3"].ToString().Trim(), 35, " ");
                            eDI_Linha[34] = MainMod.ZerarD(rowEdiCliente["Referencia4"].ToString().Trim(), 35, " ");
                            eDI_Linha[35] = MainMod.ZerarD(rowEdiCliente["Referencia5"].ToString().Trim(), 35, " ");
                            string textoLivre1 = rowEdiCliente["TextoLivre1"].ToString().Trim();
                            // Each free text is trimmed and then cut to 70 characters, so a long
                            // text cannot spill into the next slot.
                            eDI_Linha[36] = MainMod.ZerarD(textoLivre1.Substring(0, Math.Min(70, textoLivre1.Length)), 70, " ");
                            string textoLivre2 = rowEdiCliente["TextoLivre2"].ToString().Trim();
                            eDI_Linha[37] = MainMod.ZerarD(textoLivre2.Substring(0, Math.Min(70, textoLivre2.Length)), 70, " ");
                            string textoLivre3 = rowEdiCliente["TextoLivre3"].ToString().Trim();
                            eDI_Linha[38] = MainMod.ZerarD(textoLivre3.Substring(0, Math.Min(70, textoLivre3.Length)), 70, " ");
                            string textoLivre4 = rowEdiCliente["TextoLivre4"].ToString().Trim();
                            eDI_Linha[39] = MainMod.ZerarD(textoLivre4.Substring(0, Math.Min(70, textoLivre4.Length)), 70, " ");
                            string textoLivre5 = rowEdiCliente["TextoLivre5"].ToString().Trim();
                            eDI_Linha[40] = MainMod.ZerarD(textoLivre5.Substring(0, Math.Min(70, textoLivre5.Length)), 70, " ");
                            // Fields 41 and 42 come from the customer's EDI row, not from the
                            // company's ParamGeral values of the same names, which are read above
                            // but not written anywhere in the record.
                            eDI_Linha[41] = MainMod.ZerarD(rowEdiCliente["CapitalSocial"].ToString().Trim(), 35, " ");
                            eDI_Linha[42] = MainMod.ZerarD(rowEdiCliente["RegistoComercial"].ToString().Trim(), 35, " ");
                            eDI_Linha[43] = MainMod.ZerarD(rowEdiCliente["CargaLocal"].ToString().Trim(), 35, " ");
                            // The customer-level load date is copied as stored. Unlike the
                            // EDI_MovTerceiro path below, no ddMMyyyy reordering is applied here.
                            strConst = rowEdiCliente["CargaData"].ToString().Trim();
                            // A stored value of "--" means there is no date, so field 44 keeps its
                            // blank 8-character value. The same applies to the unload date in
                            // field 46.
                            if (strConst != "--")
                            {
                                eDI_Linha[44] = MainMod.ZerarD(strConst, 8, " ");
                            }
                            eDI_Linha[45] = MainMod.ZerarD(rowEdiCliente["DescargaLocal"].ToString().Trim(), 35, " ");
                            strConst = rowEdiCliente["DescargaData"].ToString().Trim();
                            if (strConst != "--")
                            {
                                eDI_Linha[46] = MainMod.ZerarD(strConst, 8, " ");
                            }
                        }
                        else
                        {
                            // The message reads rowDoc["descricao"] in lower case. DataRow lookup
                            // by name falls back to a case-insensitive match, so it resolves to
                            // the Descricao column.
                            throw new Exception($"Entidade não configurada [{rowDoc["Codigo"]} - {rowDoc["descricao"]}]");
                        }
                        // A per-document EDI_MovTerceiro row, when present, overrides the customer
                        // defaults in fields 5-7, 25-27, 31-40, 43-46 and 19. It also adds fields
                        // 12 and 48.
                        DataTable dtEdiMovTerceiro = new DataTable();
                        // Clearing drops @terceiro before the document key is added again for
                        // EDI_MovTerceiro.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dtEdiMovTerceiro);
                        if (dtEdiMovTerceiro.Rows.Count > 0)
                        {
                            DataRow rowEdiMovTerceiro = dtEdiMovTerceiro.Rows[0];
                            // These references replace the customer values unconditionally. An
                            // EDI_MovTerceiro row with blank references therefore blanks fields
                            // 5-7.
                            eDI_Linha[5] = MainMod.ZerarD(rowEdiMovTerceiro["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            eDI_Linha[6] = MainMod.ZerarD(rowEdiMovTerceiro["RefNumeroFactura"].ToString().Trim(), 35, " ");
                            eDI_Linha[7] = MainMod.ZerarD(rowEdiMovTerceiro["NumeroAvisoExpedicao"].ToString().Trim(), 35, " ");
                            referencia = rowEdiMovTerceiro["EAN_Facturar_EDI"].ToString().Trim();
                            // Field 19 keeps the customer EAN set earlier unless this document
                            // names its own billing EAN.
                            if (referencia != "")
                            {
                                eDI_Linha[19] = MainMod.ZerarD(referencia, 20, " ");
                            }
                            // Fields 25-27 are overwritten even when the stored values are empty,
                            // unlike field 19, which changes only for a non-empty billing EAN.
                            eDI_Linha[25] = MainMod.ZerarD(rowEdiMovTerceiro["CodigoPais"].ToString().Trim(), 3, " ");
                            eDI_Linha[26] = MainMod.ZerarD(rowEdiMovTerceiro["CodigoLocalEntrega"].ToString().Trim(), 20, " ");
                            eDI_Linha[27] = MainMod.ZerarD(rowEdiMovTerceiro["FormaPagamento"].ToString().Trim(), 3, " ");
                            eDI_Linha[31] = MainMod.ZerarD(rowEdiMovTerceiro["Referencia1"].ToString().Trim(), 35, " ");
                            eDI_Linha[32] = MainMod.ZerarD(rowEdiMovTerceiro["Referencia2"].ToString().Trim(), 35, " ");
                            eDI_Linha[33] = MainMod.ZerarD(rowEdiMovTerceiro["Referencia3"].ToString().Trim(), 35, " ");
                            eDI_Linha[34] = MainMod.ZerarD(rowEdiMovTerceiro["Referencia4"].ToString().Trim(), 35, " ");
                            eDI_Linha[35] = MainMod.ZerarD(rowEdiMovTerceiro["Referencia5"].ToString().Trim(), 35, " ");
                            // Free texts follow the same trim and 70-character cut as in the
                            // customer branch and replace those values.
                            string textoLivre1 = rowEdiMovTerceiro["TextoLivre1"].ToString().Trim();
                            eDI_Linha[36] = MainMod.ZerarD(textoLivre1.Substring(0, Math.Min(70, textoLivre1.Length)), 70, " ");
                            string textoLivre2 = rowEdiMovTerceiro["TextoLivre2"].ToString().Trim();
                            eDI_Linha[37] = MainMod.ZerarD(textoLivre2.Substring(0, Math.Min(70, textoLivre2.Length)), 70, " ");
                            string textoLivre3 = rowEdiMovTerceiro["TextoLivre3"].ToString().Trim();
                            eDI_Linha[38] = MainMod.ZerarD(textoLivre3.Substring(0, Math.Min(70, textoLivre3.Length)), 70, " ");
                            string textoLivre4 = rowEdiMovTerceiro["TextoLivre4"].ToString().Trim();
                            eDI_Linha[39] = MainMod.ZerarD(textoLivre4.Substring(0, Math.Min(70, textoLivre4.Length)), 70, " ");
                            string textoLivre5 = rowEdiMovTerceiro["TextoLivre5"].ToString().Trim();
                            eDI_Linha[40] = MainMod.ZerarD(textoLivre5.Substring(0, Math.Min(70, textoLivre5.Length)), 70, " ");
                            // Fields 41 and 42 are not touched here, so they keep the customer's
                            // capital and registration values.
                            eDI_Linha[43] = MainMod.ZerarD(rowEdiMovTerceiro["CargaLocal"].ToString().Trim(), 35, " ");
                            string cargaData = rowEdiMovTerceiro["CargaData"].ToString().Trim();
                            string stLin = "";
                            // The stored load date is read as ddMMyyyy and rewritten as yyyyMMdd.
                            // For example, "31122023" becomes "20231231". A value shorter than 8
                            // characters leaves the field blank.
                            if (cargaData.Length >= 8)
                            {
                                stLin = cargaData.Substring(4, 4) + cargaData.Substring(2, 2) + cargaData.Substring(0, 2);
                            }
                            // Because stLin starts empty, a short or missing document load date
                            // overwrites any load date taken from EDI_Clientes with blanks.
                            eDI_Linha[44] = MainMod.ZerarD(stLin, 8, " ");
                            eDI_Linha[45] = MainMod.ZerarD(rowEdiMovTerceiro["DescargaLocal"].ToString().Trim(), 35, " ");
                            strConst = rowEdiMovTerceiro["DescargaData"].ToString().Trim();
                            string stData = "";
                            // The unload date uses the same ddMMyyyy to yyyyMMdd reordering as the
                            // load date.
                            if (strConst.Length >= 8)
                            {
                                stData = strConst.Substring(4, 4) + strConst.Substring(2, 2) + strConst.Substring(0, 2);
                            }
                            // As with the load date, a short or missing unload date blanks field
                            // 46 even if the customer row had one.
                            eDI_Linha[46] = MainMod.ZerarD(stData, 8, " ");
                            // Field 12 receives the supplier code that the customer's order uses
                            // for this company. It stays blank without an EDI_MovTerceiro row.
                            eDI_Linha[12] = MainMod.ZerarD(rowEdiMovTerceiro["CodigoFornecedorEncCli"].ToString().Trim(), 20, " ");
                            // Field 48 takes the department. Field 47 is never filled and always
                            // stays blank.
                            eDI_Linha[48] = MainMod.ZerarD(rowEdiMovTerceiro["Departamento"].ToString().Trim(), 35, " ");
                        }
                        if (cliFor.Equals("C"))
                        {
                            // The three document-key parameters are rebuilt for the guide lookup
                            // because the command text changes to a new query.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                            sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                            sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                            // Takes the first non-bonus line with a guide reference. refGuia is
                            // passed by ref to each of the five reference fields in turn.
                            sqlCommand.CommandText = "Select top 1 GuiaRef from MovProduto With (NoLock) where Bonus<>1 and Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(GuiaRef,'')<>'' ";
                            sqlDataReader = sqlCommand.ExecuteReader();
                            string refGuia = "";
                            if (sqlDataReader.Read())
                            {
                                // For example, a GuiaRef of "GR 12" gives the text "Referente à
                                // Guia GR 12". With no such line, refGuia stays empty.
                                refGuia = $"Referente à Guia {sqlDataReader["GuiaRef"]}";
                            }
                            // The reader is closed before the reference fields are filled and
                            // before the next query runs on conn.
                            sqlDataReader.Close();
                            // The five calls run in order from field 31 to field 35. Because
                            // refGuia is passed by ref, any change one call makes to it is what
                            // the next call receives.
                            eDI_Linha[31] = PreencheReferenciaConGuiaRef(eDI_Linha[31], ref refGuia);
                            eDI_Linha[32] = PreencheReferenciaConGuiaRef(eDI_Linha[32], ref refGuia);
                            eDI_Linha[33] = PreencheReferenciaConGuiaRef(eDI_Linha[33], ref refGuia);
                            eDI_Linha[34] = PreencheReferenciaConGuiaRef(eDI_Linha[34], ref refGuia);
                            eDI_Linha[35] = PreencheReferenciaConGuiaRef(eDI_Linha[35], ref refGuia);
                        }
                        ato = "";
                        // The certification note always replaces free text 5 (field 40), even
                        // when the note is empty.
                        if (rowDoc["NotaCertificacao"].ToString().Length > 0)
                        {
                            // Length is tested before trimming, so a note made only of spaces
                            // passes the test and then trims to an empty value.
                            ato = rowDoc["NotaCertificacao"].ToString().Trim();
                        }
                            
                        eDI_Linha[40] = MainMod.ZerarD(ato, 70, " ");
                        // For CAB this test always passes because slot 1 was set to "CAB". The
                        // same guard lets later record types write nothing when slot 1 was never
                        // set.
                        if (eDI_Linha[1].Trim().Length > 0)
                        {
                            // Slots are appended in index order with no separator, so each field's
                            // position comes only from the widths before it.
                            for (int j = 1; j < eDI_Linha.Length; j++)
                            {
                                strucF.Append(eDI_Linha[j]);
                            }
                            // Every record, of any type, ends with this same terminator.
                            strucF.Append("¶\r\n");
                        }
                        // The array must be cleared after each record is written; otherwise
                        // fields from the previous record would leak into the next one.
                        for (int k = 1; k < eDI_Linha.Length; k++)
                        {
                            eDI_Linha[k] = "";
                        }
                        // A DSC record is written only when the financial discount percentage
                        // is above zero. The percentage uses 2 decimals in 6 characters and
                        // the amount uses 3 decimals in 15.
                        if (MainMod.drdecimal(rowDoc["DescFinPer"]) > new decimal(0))
                        {
                            // The DSC sequence number in field 2 is the single character "1",
                            // written without padding.
                            eDI_Linha[1] = "DSC";
                            eDI_Linha[2] = "1";
                            eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
                            // ValorToXML turns the value into text with the given number of
                            // decimals, and Zerar then pads it with "0" to the field width.
                            eDI_Linha[4] = MainMod.Zerar(ValorToXML(rowDoc["DescFinPer"], 2), 6, "0");
                            eDI_Linha[5] = MainMod.ZerarD("", 3, " ");
                            eDI_Linha[6] = MainMod.Zerar(ValorToXML(rowDoc["DescFinVal"], 3), 15, "0");
                            // This test always passes here, because a customer without an
                            // EDI_Clientes row has already made the method throw.
                            if (dtEdiCliente.Rows.Count > 0)
                            {
                                eDI_Linha[3] = MainMod.ZerarD(dtEdiCliente.Rows[0]["TipoDesconto"].ToString(), 3, " ");
                                eDI_Linha[5] = MainMod.ZerarD(dtEdiCliente.Rows[0]["TipoPercentagem"].ToString(), 3, " ");
                            }
                        }
                        // When DescFinPer is zero or less, slot 1 is still empty after the
                        // clearing above, so no DSC line is written.
                        if (eDI_Linha[1].Trim().Length > 0)
                        {
                            for (int l = 1; l < eDI_Linha.Length; l++)
                            {
                                strucF.Append(eDI_Linha[l]);
                            }
                            strucF.Append("¶\r\n");
                        }
                        for (int m = 1; m < eDI_Linha.Length; m++)
                        {
                            eDI_Linha[m] = "";
                        }
                        // Holds the product codes already seen, so the bonus quantity for a code
                        // is added to the first DET of that code only. Later lines with the same
                        // code report zero bonus.
                        List<string> codigosVistos = new List<string>();
                        // Reset before the product loop, so TOT counts only the DET records
                        // written for this document.
                        totlinhas = 0;
                        residuo = 0;
                        // Bonus lines are excluded by the query and reach the output only through
                        // the bonus sum in field 8.
                        DataTable dtLinhas = new DataTable();
                        sqlCommand.Parameters.Clear();
                        // Bonus lines (Bonus=1) get no DET record of their own. Their quantity is
                        // reported in field 8 of the matching product's first line. Lines are
                        // numbered in NumRegisto order.
                        sqlCommand.CommandText = " Select * from MovProduto with(nolock) Where Bonus<>1 and Tipo=@tipo and Numero=@numero and Ano=@ano order by NumRegisto";
                        sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dtLinhas);
                        // With no product lines the loop is skipped, so no DET or DSL records are
                        // written and TOT reports zero lines.
                        if (dtLinhas.Rows.Count > 0)
                        {
                            foreach (DataRow datarw in dtLinhas.Rows)
                            {
                                sqlCommand.Parameters.Clear();
                                // Checks whether the product already has an EDI row before
                                // deciding whether to create one.
                                sqlCommand.CommandText = "Select Produto from EDI_Produtos Where Produto=@pro ";
                                sqlCommand.Parameters.Add("@pro", SqlDbType.VarChar).Value = datarw["Codigo"].ToString();
                                // The decision is stored in insereProd so the reader can be closed
                                // before Insert_EDI_Produtos is called with conn.
                                bool insereProd = false;
                                sqlDataReader = sqlCommand.ExecuteReader();
                                // A product missing from EDI_Produtos is created only when
                                // EDI_Config.CriarProduto is 1. This reads row 0 of the config
                                // table, so EDI_Config must have a row whenever the document has
                                // product lines.
                                if (!sqlDataReader.Read() && MainMod.drint(dtConfig.Rows[0]["CriarProduto"]) == 1)
                                {
                                    insereProd = true;
                                }
                                sqlDataReader.Close();
                                if (insereProd)
                                {
                                    // The product code is passed as both arguments of
                                    // Insert_EDI_Produtos.
                                    Insert_EDI_Produtos(conn, datarw["Codigo"].ToString(), datarw["Codigo"].ToString());
                                }
                                // The line counter is written as the DET sequence number and is
                                // also the line count in TOT.
                                totlinhas++;
                                vIguais = false;
                                // A linear scan over the earlier codes. For example, with lines A,
                                // B, A the third line finds A and sets vIguais.
                                foreach (string item in codigosVistos)
                                {
                                    if (item.Equals(datarw["Codigo"].ToString()))
                                    {
                                        vIguais = true;
                                        break;
                                    }
                                }
                                // Codes are added even when already present, so the list grows by
                                // one entry per line. Duplicates do not change the result of the
                                // scan.
                                codigosVistos.Add(datarw["Codigo"].ToString());
                                decimal carBonus = new decimal(0);
                                // For example, if bonus lines for product A hold 2 and 1, the
                                // first A line reports 3 in field 8 and a later A line reports 0.
                                if (!vIguais)
                                {
                                    sqlCommand.Parameters.Clear();
                                    // Sums every bonus line with this product code in the same
                                    // document, however many there are.
                                    sqlCommand.CommandText = "Select QuantNormal from Movproduto With (NoLock) where Bonus=1  and Codigo=@produto and Tipo=@tipo and Numero=@numero and ano=@ano ";
                                    sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["codigo"];
                                    sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                    sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                    sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                    sqlDataReader = sqlCommand.ExecuteReader();
                                    while (sqlDataReader.Read())
                                    {
                                        carBonus += MainMod.drdecimal(sqlDataReader["QuantNormal"]);
                                    }
                                    sqlDataReader.Close();
                                }
                                eDI_Linha[1] = "DET";
                                // The counter is padded with zeros to 6 characters. For example,
                                // the third DET gets "000003".
                                eDI_Linha[2] = MainMod.Zerar(totlinhas.ToString(), 6, "0");
                                // Fields 3 and 4 start blank. They are filled below from
                                // EDI_Produtos (product EAN) and EDI_ProdutosCliFor (customer's
                                // equivalent code).
                                eDI_Linha[3] = MainMod.ZerarD("", 20, " ");
                                eDI_Linha[4] = MainMod.ZerarD("", 35, " ");
                                eDI_Linha[5] = MainMod.ZerarD(datarw["Codigo"].ToString(), 35, " ");
                                // The description is cut to 35 characters without trimming, unlike
                                // the header text fields.
                                eDI_Linha[6] = MainMod.ZerarD(datarw["Descricao"].ToString().Substring(0, Math.Min(35, datarw["Descricao"].ToString().Length)), 35, " ");
                                // The quantity uses 3 decimals in a 15-character field, like the
                                // other amounts on the line.
                                eDI_Linha[7] = MainMod.Zerar(ValorToXML(datarw["QuantNormal"], 3), 15, "0");
                                eDI_Linha[8] = MainMod.Zerar(ValorToXML(carBonus, 3), 15, "0");
                                eDI_Linha[9] = MainMod.ZerarD(datarw["Unidade"].ToString(), 3, " ");
                                // Field 10 is the list price as stored. Field 11 below is the unit
                                // price after the three line discounts.
                                eDI_Linha[10] = MainMod.Zerar(ValorToXML(datarw["Preco"], 3), 15, "0");
                                decimal pUnitAux = new decimal(0);
                                // Net unit price = (ValorIliq minus the three line discounts, each
                                // rounded to 3 decimals) / QuantNormal. For example, (100 - 10 - 0
                                // - 0) / 4 = 22.5. Because this is decimal division, a QuantNormal
                                // of zero throws DivideByZeroException.
                                pUnitAux = MainMod.drdecimal(datarw["ValorIliq"])
                                    - (MainMod.ArredondaVal(MainMod.drdecimal(datarw["ValDesconto1"]), 3, 1)
                                    + MainMod.ArredondaVal(MainMod.drdecimal(datarw["ValDesconto2"]), 3, 1)
                                    + MainMod.ArredondaVal(MainMod.drdecimal(datarw["ValDesconto3"]), 3, 1));
                                pUnitAux /= MainMod.drdecimal(datarw["QuantNormal"]);
                                eDI_Linha[11] = MainMod.Zerar(ValorToXML(pUnitAux, 3), 15, "0");
                                // Fields 12 and 13 start as padding of widths 10 and 3. They are
                                // replaced below when pack data exists.
                                eDI_Linha[12] = MainMod.Zerar("", 10, "0");
                                eDI_Linha[13] = MainMod.Zerar("", 3, " ");
                                // The VAT rate uses 2 decimals in 6 characters, and the VAT amount
                                // in field 15 uses 3 decimals in 15.
                                eDI_Linha[14] = MainMod.Zerar(ValorToXML(datarw["IvaTaxa"], 2), 6, "0");
                                eDI_Linha[15] = MainMod.Zerar(ValorToXML(datarw["ValorIva"], 3), 15, "0");
                                // Fields 16 and 17 always hold zero values at their fixed widths.
                                eDI_Linha[16] = MainMod.Zerar(ValorToXML(0, 2), 6, "0");
                                eDI_Linha[17] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                                // Field 18 is the line value net of TotalDesconto.
                                pUnitAux = MainMod.drdecimal(datarw["ValorIliq"])
                                    - MainMod.drdecimal(datarw["TotalDesconto"]);
                                eDI_Linha[18] = MainMod.Zerar(ValorToXML(pUnitAux, 3), 15, "0");
                                // Field 19 takes the other-tax amount that
                                // Get_Imposto_ImpostosMovProduto returns for this line, looked up
                                // by product code, the line's Identifica and Terceiro values, and
                                // the document key.
                                pUnitAux = Get_Imposto_ImpostosMovProduto(conn, datarw["Codigo"].ToString(), datarw["Identifica"].ToString(), "C", datarw["Terceiro"].ToString(), tipo, numero, ano,
                                    true, "", false);
                                eDI_Linha[19] = MainMod.Zerar(ValorToXML(pUnitAux, 3), 15, "0");
                                // The lot number is padded to 35 characters without being cut.
                                eDI_Linha[20] = MainMod.ZerarD(datarw["Lote"].ToString(), 35, " ");
                                // The expiry date is written as yyyyMMdd inside a 12-character
                                // field, which leaves 4 trailing spaces.
                                if (datarw["DataValidade"].ToString().Length > 0)
                                {
                                    // Length is tested on the text form, so a DBNull expiry date
                                    // gives an empty string and takes the blank branch.
                                    DateTime dataValidade = MainMod.drDateTime(datarw["DataValidade"]);
                                    eDI_Linha[21] = MainMod.ZerarD(dataValidade.ToString("yyyyMMdd"), 12, " ");
                                }
                                else
                                {
                                    eDI_Linha[21] = MainMod.ZerarD("", 12, " ");
                                }
                                // Field 22 is the applied price, and field 23 is the 2-character
                                // VAT table code of the line.
                                eDI_Linha[22] = MainMod.Zerar(ValorToXML(datarw["PrecoAplicado"], 3), 15, "0");
                                eDI_Linha[23] = MainMod.ZerarD(datarw["IvaTabela"].ToString(), 2, " ");
                                sqlCommand.Parameters.Clear();
                                // Reads the product's EAN and pack data. This same row also
                                // decides below whether the line may be written at all.
                                sqlCommand.CommandText = "Select Produto_EAN, TipoEmbalagem, QuantidadePorEmbalagem from EDI_Produtos Where Produto=@pro ";
                                sqlCommand.Parameters.Add("@pro", SqlDbType.VarChar).Value = datarw["Codigo"].ToString();
                                sqlDataReader = sqlCommand.ExecuteReader();
                                // Every product line needs an EDI_Produtos row. A missing row
                                // stops the whole text with "Produto não configurado".
                                if (sqlDataReader.Read())
                                {
                                    // Field 3 gets the product EAN from EDI_Products' Produto_EAN
                                    // column, padded to 20 characters.
                                    eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["Produto_EAN"].ToString(), 20, " ");
                                    num = MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                    // The package count is QuantNormal / QuantidadePorEmbalagem,
                                    // converted with drint. For example, 24 / 6 = 4. A pack size
                                    // of zero or less leaves field 12 blank.
                                    if (num > new decimal(0))
                                    {
                                        num = MainMod.drdecimal(datarw["QuantNormal"]) / MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                        // With 0 decimals, ValorToXML writes the whole number of
                                        // packages, padded with zeros to 10 characters.
                                        eDI_Linha[12] = MainMod.Zerar(ValorToXML(MainMod.drint(num), 0), 10, "0");
                                    }
                                    eDI_Linha[13] = MainMod.Zerar(sqlDataReader["TipoEmbalagem"].ToString(), 3, " ");
                                }
                                else
                                {
                                    // The reader is closed before throwing, so conn is not left
                                    // with an open reader.
                                    sqlDataReader.Close();
                                    throw new Exception($"Produto não configurado [{datarw["Codigo"]} - {datarw["Descricao"]}]");
                                }
                                sqlDataReader.Close();
                                sqlCommand.Parameters.Clear();
                                // Looks up the customer's own code for this product. CliFor is
                                // fixed to "C", and Terceiro comes from the product line.
                                sqlCommand.CommandText = "Select * from EDI_ProdutosCliFor With (NoLock) where Produto=@produto and CliFor=@clifor and Terceiro=@terceiro ";
                                sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["Codigo"];
                                sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                sqlCommand.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = datarw["Terceiro"];
                                sqlDataReader = sqlCommand.ExecuteReader();
                                if (sqlDataReader.Read())
                                {
                                    // Field 4 gets the equivalent product code. It stays blank
                                    // when the customer has no mapping.
                                    eDI_Linha[4] = MainMod.ZerarD(sqlDataReader["ProdutoEquivalente"].ToString(), 35, " ");
                                }
                                sqlDataReader.Close();
                                sqlCommand.Parameters.Clear();
                                // A per-line EDI_MovProduto row, matched by Ordem_EDI padded to 6
                                // digits, overrides the package count and package type taken from
                                // EDI_Produtos. The @produto parameter is not referenced in this
                                // query.
                                sqlCommand.CommandText = "Select * from EDI_MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and ano=@ano and OrdemLancamento=@ordem and Clifor=@clifor ";
                                sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["codigo"];
                                sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                // For example, an Ordem_EDI of 7 is matched as "000007".
                                sqlCommand.Parameters.Add("@ordem", SqlDbType.VarChar).Value = MainMod.Zerar(datarw["Ordem_EDI"].ToString(), 6, "0");
                                sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                sqlDataReader = sqlCommand.ExecuteReader();
                                if (sqlDataReader.Read())
                                {
                                    // Only the package count needs a positive pack size. The
                                    // package type in field 13 is replaced from this row even when
                                    // its pack size is zero.
                                    if (MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]) > new decimal(0))
                                    {
                                        num = MainMod.drdecimal(datarw["QuantNormal"]) / MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                        eDI_Linha[12] = MainMod.Zerar(ValorToXML(MainMod.drint(num), 0), 10, "0");
                                    }
                                    eDI_Linha[13] = MainMod.Zerar(sqlDataReader["TipoEmbalagem"].ToString(), 3, " ");
                                }
                                sqlDataReader.Close();
                                // This guard always passes for DET because slot 1 was set to "DET"
                                // above.
                                if (eDI_Linha[1].Trim().Length > 0)
                                {
                                    for (int n = 1; n < eDI_Linha.Length; n++)
                                    {
                                        strucF.Append(eDI_Linha[n]);
                                    }
                                    strucF.Append("¶\r\n");
                                }
                                // The array is cleared before the discount records so none of the
                                // DET fields appear in a DSL line.
                                for (int i = 1; i < eDI_Linha.Length; i++)
                                {
                                    eDI_Linha[i] = "";
                                }
                                // Steps 1-3 emit discounts 1-3 from DescontoPer/ValDesconto. Step
                                // 4 emits the general discount. Only percentages above zero
                                // produce a DSL record, and each record is numbered by its step.
                                for (int nDesconto = 1; nDesconto <= 4; nDesconto++)
                                {
                                    // Column names are built from the step number, so step 2 reads
                                    // DescontoPer2 and ValDesconto2.
                                    string descStr = $"DescontoPer{nDesconto}";
                                    string descValStr = $"ValDesconto{nDesconto}";
                                    // The && stops early on step 4, so DescontoPer4 is never read
                                    // from the row.
                                    if (nDesconto <= 3 && MainMod.drdecimal(datarw[descStr]) > new decimal(0))
                                    { 
                                            eDI_Linha[1] = "DSL";
                                            // Field 2 holds the unpadded step number, a single
                                            // digit from 1 to 4.
                                            eDI_Linha[2] = nDesconto.ToString();
                                            eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
                                            // The percentage uses 2 decimals in 6 characters, and
                                            // field 7 holds the discount amount with 3 decimals.
                                            eDI_Linha[4] = MainMod.Zerar(ValorToXML(datarw[descStr], 2), 6, "0");
                                            eDI_Linha[5] = MainMod.ZerarD("", 3, " ");
                                            // Field 6 always holds a zero amount in DSL records.
                                            eDI_Linha[6] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                                            eDI_Linha[7] = MainMod.Zerar(ValorToXML(datarw[descValStr], 3), 15, "0");
                                            sqlCommand.Parameters.Clear();
                                            // The discount and percentage types come from the
                                            // product first, then from the per-line EDI_MovProduto
                                            // row when one exists, so the line-level values take
                                            // precedence.
                                            sqlCommand.CommandText = "Select * from EDI_Produtos With (NoLock) where Produto=@produto ";
                                            sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["Codigo"];
                                            sqlDataReader = sqlCommand.ExecuteReader();
                                            // The product's default discount and percentage types
                                            // are set first, so a matching EDI_MovProduto row read
                                            // next can replace them.
                                            if (sqlDataReader.Read())
                                            {
                                                eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["TipoDesconto"].ToString(), 3, " ");
                                                eDI_Linha[5] = MainMod.ZerarD(sqlDataReader["TipoPercentagem"].ToString(), 3, " ");
                                            }
                                            sqlDataReader.Close();
                                            sqlCommand.Parameters.Clear();
                                            sqlCommand.CommandText = "Select * from EDI_MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and ano=@ano and OrdemLancamento=@ordem and Clifor=@clifor ";
                                            sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["codigo"];
                                            sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                            sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                            sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                            sqlCommand.Parameters.Add("@ordem", SqlDbType.VarChar).Value = MainMod.Zerar(datarw["Ordem_EDI"].ToString(), 6, "0");
                                            sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                            sqlDataReader = sqlCommand.ExecuteReader();
                                            if (sqlDataReader.Read())
                                            {
                                                eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["TipoDesconto"].ToString(), 3, " ");
                                                eDI_Linha[5] = MainMod.ZerarD(sqlDataReader["TipoPercentagem"].ToString(), 3, " ");
                                            }
                                            sqlDataReader.Close();
                                            // Always true here, because slot 1 was set to "DSL" at
                                            // the start of this branch.
                                            if (eDI_Linha[1].Trim().Length > 0)
                                            {
                                                for (int i = 1; i < eDI_Linha.Length; i++)
                                                {
                                                    strucF.Append(eDI_Linha[i]);
                                                }
                                                strucF.Append("¶\r\n");
                                            }
                                            // Cleared after each DSL so the next step starts from
                                            // empty slots.
                                            for (int i = 1; i < eDI_Linha.Length; i++)
                                            {
                                                eDI_Linha[i] = "";
                                            }
                                        
                                    }
                                    // The general discount reuses the same layout as steps 1-3,
                                    // with DescontoPerGeral and ValDescontoGeral in place of the
                                    // numbered columns.
                                    if (nDesconto == 4 && MainMod.drdecimal(datarw["DescontoPerGeral"]) > new decimal(0))
                                    {
                                            eDI_Linha[1] = "DSL";
                                            eDI_Linha[2] = nDesconto.ToString();
                                            eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
                                            // The general discount percentage uses 2 decimals in 6
                                            // characters.
                                            eDI_Linha[4] = MainMod.Zerar(ValorToXML(datarw["DescontoPerGeral"], 2), 6, "0");
                                            eDI_Linha[5] = MainMod.ZerarD("", 3, " ");
                                            eDI_Linha[6] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                                            eDI_Linha[7] = MainMod.Zerar(ValorToXML(datarw["ValDescontoGeral"], 3), 15, "0");
                                            sqlCommand.Parameters.Clear();
                                            sqlCommand.CommandText = "Select * from EDI_Produtos With (NoLock) where Produto=@produto ";
                                            sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["Codigo"];
                                            sqlDataReader = sqlCommand.ExecuteReader();
                                            if (sqlDataReader.Read())
                                            {
                                                eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["TipoDesconto"].ToString(), 3, " ");
                                                eDI_Linha[5] = MainMod.ZerarD(sqlDataReader["TipoPercentagem"].ToString(), 3, " ");
                                            }
                                            sqlDataReader.Close();
                                            sqlCommand.Parameters.Clear();
                                            sqlCommand.CommandText = "Select * from EDI_MovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and ano=@ano and OrdemLancamento=@ordem and Clifor=@clifor ";
                                            sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["codigo"];
                                            sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                            sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                            sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                            sqlCommand.Parameters.Add("@ordem", SqlDbType.VarChar).Value = MainMod.Zerar(datarw["Ordem_EDI"].ToString(), 6, "0");
                                            sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                            sqlDataReader = sqlCommand.ExecuteReader();
                                            if (sqlDataReader.Read())
                                            {
                                                eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["TipoDesconto"].ToString(), 3, " ");
                                                eDI_Linha[5] = MainMod.ZerarD(sqlDataReader["TipoPercentagem"].ToString(), 3, " ");
                                            }
                                            sqlDataReader.Close();
                                            if (eDI_Linha[1].Trim().Length > 0)
                                            {
                                                for (int i = 1; i < eDI_Linha.Length; i++)
                                                {
                                                    strucF.Append(eDI_Linha[i]);
                                                }
                                                strucF.Append("¶\r\n");
                                            }
                                            // Cleared so the TOT record after the loop starts from
                                            // empty slots.
                                            for (int i = 1; i < eDI_Linha.Length; i++)
                                            {
                                                eDI_Linha[i] = "";
                                            }
                                        
                                    }
                                }
                            }
                        }
                        // TOT is always written, even when no product lines were found, in which
                        // case the line count is "000000".
                        eDI_Linha[1] = "TOT";
                        // The line count equals the number of DET records written, since each loop
                        // pass writes exactly one DET unless it throws.
                        eDI_Linha[2] = MainMod.Zerar(totlinhas.ToString(), 6, "0");
                        decimal valor = MainMod.drdecimal(rowDoc["Valor"]);
                        // Field 3 is the document's Valor, the amount before the document
                        // discount.
                        eDI_Linha[3] = MainMod.Zerar(ValorToXML(valor, 3), 15, "0");
                        decimal desconto = MainMod.drdecimal(rowDoc["Desconto"]);
                        // Net value = Valor - Desconto. For example, 100.00 - 5.00 = 95.00.
                        decimal valorLiquido = valor - desconto;
                        eDI_Linha[4] = MainMod.Zerar(ValorToXML(valorLiquido, 3), 15, "0");
                        decimal valorIva = MainMod.drdecimal(rowDoc["IVA"]);
                        // Field 5 holds the document's IVA total and field 6 repeats the discount
                        // used for the net value.
                        eDI_Linha[5] = MainMod.Zerar(ValorToXML(valorIva, 3), 15, "0");
                        eDI_Linha[6] = MainMod.Zerar(ValorToXML(desconto, 3), 15, "0");
                        // Field 7 always holds a zero amount.
                        eDI_Linha[7] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                        decimal totalDoc = MainMod.drdecimal(rowDoc["TotalDoc"]);
                        // Field 8 is the document total taken as stored, not recomputed from the
                        // fields above.
                        eDI_Linha[8] = MainMod.Zerar(ValorToXML(totalDoc, 3), 15, "0");
                        // Field 9 holds the document-level tax total from the other-taxes table.
                        num = Get_Imposto_ImpostosMovTerceiro(conn, "C", rowDoc["Codigo"].ToString(), tipo, numero, ano, "", 0, "");
                        eDI_Linha[9] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                        if (eDI_Linha[1].Trim().Length > 0)
                        {
                            for (int i = 1; i < eDI_Linha.Length; i++)
                            {
                                strucF.Append(eDI_Linha[i]);
                            }
                            strucF.Append("¶\r\n");
                        }
                        // Cleared so the first IMP slot starts from an empty array.
                        for (int i = 1; i < eDI_Linha.Length; i++)
                        {
                            eDI_Linha[i] = "";
                        }
                        // Tax slots 1-6 are checked in order. A slot produces an IMP record only
                        // when its TabIva code is non-empty.
                        for (int nIva = 1; nIva <= 6; nIva++)
                        {
                            // For example, slot 3 reads TaxIva3, Valor3, Desconto3, ValIva3,
                            // TabIva3 and TabIva3MotivoIse.
                            string colTaxIva = $"TaxIva{nIva}";
                            string colValor = $"Valor{nIva}";
                            string colDesconto = $"Desconto{nIva}";
                            string colValIva = $"ValIva{nIva}";
                            colTabIva = $"TabIva{nIva}";
                            string colMotivoIse = $"TabIva{nIva}MotivoIse";
                            // A slot with an empty TabIva leaves slot 1 empty, so the guard below
                            // writes nothing for it.
                            if (rowDoc[colTabIva].ToString().Length > 0)
                            {
                                eDI_Linha[1] = "IMP";
                                num = MainMod.drdecimal(rowDoc[colTaxIva]);
                                // The tax rate uses 2 decimals in 6 characters.
                                eDI_Linha[2] = MainMod.Zerar(ValorToXML(num, 2), 6, "0");
                                // The taxable base is the slot's value minus its discount. For
                                // example, Valor1 200 - Desconto1 20 = 180.
                                num = MainMod.drdecimal(rowDoc[colValor]) - MainMod.drdecimal(rowDoc[colDesconto]);
                                eDI_Linha[3] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                                num = MainMod.drdecimal(rowDoc[colValIva]);
                                // Field 4 is the slot's VAT amount with 3 decimals in 15
                                // characters.
                                eDI_Linha[4] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                                // Field 5 is the slot's TabIva code padded to 2 characters.
                                eDI_Linha[5] = MainMod.ZerarD(rowDoc[colTabIva].ToString(), 2, " ");
                                // The exemption reason code is looked up from the slot's MotivoIse
                                // column and padded to 3 characters.
                                eDI_Linha[6] = MainMod.ZerarD(Get_MotivoIsencaoIVA(conn, rowDoc[colMotivoIse].ToString()), 3, " ");
                            }
                            // This guard skips writing for tax slots whose TabIva was empty.
                            if (eDI_Linha[1].Trim().Length > 0)
                            {
                                for (int i = 1; i < eDI_Linha.Length; i++)
                                {
                                    strucF.Append(eDI_Linha[i]);
                                }
                                strucF.Append("¶\r\n");
                            }
                            // Cleared after every slot, written or not, so the next slot starts
                            // empty.
                            for (int i = 1; i < eDI_Linha.Length; i++)
                            {
                                eDI_Linha[i] = "";
                            }
                        }
                        out_txtfilename = "";
                        // This is reached only after all records are built. An exception anywhere
                        // above leaves out_txtfile_string as the empty value set at the start.
                        out_txtfile_string = strucF.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is passed on to the caller. The finally block below runs as it
                // leaves the method.
                throw ex;
            }
            finally
            {
                // The cloned connection is closed and disposed on every path, including when an
                // exception is thrown. conn itself is left open for the caller.
                sqlConnection.Close();
                sqlConnection.Dispose();
            }
        }
    }
}
