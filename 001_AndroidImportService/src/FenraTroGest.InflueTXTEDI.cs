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
            bool vIguais;
            string EAN;
            string Contribuinte = "";
            string NomeEmpresa = "";
            string MoradaEmpresa = "";
            string LocalidadeEmpresa = "";
            string CodPostEmpresa = "";
            string PaisEmpresa = "";
            string RegistoComercial = "";
            string CapitalSocial = "";
            string str2;
            string referencia;
            string ato;
            int totlinhas;
            string ctipodoc;
            string strConst;
            decimal residuo;
            string strCambio;
            int iExportaNumeroComposto;
            string str8;
            // Fields are stored at indices 1..100 and index 0 is never used. A record is the plain
            // concatenation of these fields in index order, so each field's padded width sets its
            // position in the line. An empty slot adds nothing, so only the fields set for a
            // record type appear in it.
            string[] eDI_Linha = new string[101];
            // Stays "C", so the customer branches guarded by string0 always run, and every EDI
            // lookup uses CliFor "C".
            string string0 = "C";
            out_txtfilename = "";
            out_txtfile_string = "";
            decimal num = new decimal(0);
            SqlDataReader sqlDataReader = null;
            DataTable dataTable = new DataTable();
            DataTable dataTable2 = new DataTable();
            DataTable dataTable3 = new DataTable();
            DataTable dataTable4 = new DataTable();
            SqlCommand sqlCommand = new SqlCommand();
            SqlConnection sqlConnection = (SqlConnection)((ICloneable)conn).Clone();
            StringBuilder strucF = new StringBuilder();
            try
            {
                sqlConnection.Open();
                // All queries run on conn, so conn must already be open when this method is
                // called.
                sqlCommand.Connection = conn;
                sqlCommand.CommandText = " Select CodigoEAN, PastaEnvioXML, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";
                SqlDataAdapter selectCommand = new SqlDataAdapter(sqlCommand);
                selectCommand.Fill(dataTable);
                // An empty EDI_Config leaves the output folder and sender EAN blank and turns off
                // composed numbering.
                if (dataTable.Rows.Count > 0)
                {
                    DataRow dataRow = dataTable.Rows[0];
                    str8 = dataRow["PastaEnvioXML"].ToString();
                    EAN = dataRow["CodigoEAN"].ToString();
                    iExportaNumeroComposto = MainMod.drint(dataRow["ExportaNumeroComposto"]);
                }
                else
                {
                    str8 = "";
                    EAN = "";
                    iExportaNumeroComposto = 0;
                }
                sqlCommand.CommandText = " Select NomeEmpresa,ContribuinteEmpresa,MoradaEmpresa,LocalidadeEmpresa,CodPostEmpresa,PaisEmpresa,RegistoComercial,CapitalSocial from ParamGeral With (NoLock) ";
                selectCommand = new SqlDataAdapter(sqlCommand);
                selectCommand.Fill(dataTable2);
                if (dataTable2.Rows.Count > 0)
                {
                    DataRow dataRow2 = dataTable2.Rows[0];
                    NomeEmpresa = dataRow2["NomeEmpresa"].ToString();
                    Contribuinte = dataRow2["ContribuinteEmpresa"].ToString();
                    MoradaEmpresa = dataRow2["MoradaEmpresa"].ToString();
                    LocalidadeEmpresa = dataRow2["LocalidadeEmpresa"].ToString();
                    CodPostEmpresa = dataRow2["CodPostEmpresa"].ToString();
                    PaisEmpresa = dataRow2["PaisEmpresa"].ToString();
                    RegistoComercial = dataRow2["RegistoComercial"].ToString();
                    // The share capital is formatted with 2 decimals, using "." as the decimal
                    // separator and no thousands separator.
                    CapitalSocial = MainMod.FDNum(MainMod.drdecimal(dataRow2["CapitalSocial"]), 2, ".", "");
                }
                // Only the first three characters of the EDI code are compared. Any code beginning
                // "GRM" is handed to the guide routine instead of being built as an invoice here.
                string str = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", tipo, "", conn).ToString();
                if (str.Substring(0, Math.Min(3, str.Length)).Equals("GRM"))
                {
                    strucF.Append(GerarFicheiro_Influe_GUIA_TXT(conn,tipo, numero, ano));
                    out_txtfilename = "";
                    out_txtfile_string = strucF.ToString();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
                else
                {
                    str2 = $"Fatura_{ano}{tipo}{numero}";
                    dataTable3 = new DataTable();
                    sqlCommand.Parameters.Clear();
                    sqlCommand.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    selectCommand = new SqlDataAdapter(sqlCommand);
                    selectCommand.Fill(dataTable3);
                    if (dataTable3.Rows.Count > 0)
                    {
                        DataRow dataRow3 = dataTable3.Rows[0];
                        // Clears every slot before the header is built, so nothing left over from
                        // an earlier use appears in CAB.
                        for (int i = 1; i < eDI_Linha.Length; i++)
                        {
                            eDI_Linha[i] = "";
                        }
                        
                        eDI_Linha[1] = "CAB";
                        // With composed numbering on, documents from 2020 onward send NumDocAT.
                        // Earlier years, and all documents when composed numbering is off, send
                        // the plain Numero.
                        if (iExportaNumeroComposto == 1)
                        {
                            if (MainMod.drint(dataRow3["Ano"]) >= 2020)
                            {
                                eDI_Linha[2] = MainMod.ZerarD(dataRow3["NumDocAT"].ToString(), 35, " ");
                            }
                            else
                            {
                                eDI_Linha[2] = MainMod.ZerarD(dataRow3["Numero"].ToString(), 35, " ");
                            }
                        }
                        else
                        {
                            eDI_Linha[2] = MainMod.ZerarD(dataRow3["Numero"].ToString(), 35, " ");
                        }
                        strConst = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", dataRow3["Tipo"].ToString(), "", conn).ToString();
                        // The movement type's EDI code is cut to 3 characters. If it is blank, the
                        // method throws instead of writing a header with no document type.
                        eDI_Linha[3] = MainMod.ZerarD(strConst.Substring(0, Math.Min(3, strConst.Length)), 3, " ");
                        if (eDI_Linha[3].Trim().Length == 0)
                        {
                            throw new Exception($"Tipo de movimento não configurado [{dataRow3["Tipo"]}]");
                        }
                        DateTime d = MainMod.drDateTime(dataRow3["Data"]);
                        // Dates are written as yyyyMMdd. For example, 5 March 2021 becomes
                        // "20210305".
                        eDI_Linha[4] = MainMod.ZerarD(d.ToString("yyyyMMdd"), 8, " ");
                        // Fields 5-7, 9-10, 12, 19-27 and 31-48 start blank at their fixed widths,
                        // so the header keeps its layout even when no EDI_Clientes or
                        // EDI_MovTerceiro values fill them.
                        eDI_Linha[5] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[6] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[7] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[8] = MainMod.ZerarD(EAN, 20, " ");
                        eDI_Linha[9] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[10] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[11] = MainMod.ZerarD(dataRow3["Contribuinte"].ToString().Trim(), 20, " ");
                        eDI_Linha[12] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[13] = MainMod.ZerarD(Contribuinte, 20, " ");
                        // Text values are cut to the field width before padding, so a long name
                        // cannot push the fields after it out of position.
                        eDI_Linha[14] = MainMod.ZerarD(NomeEmpresa.Substring(0, Math.Min(35, NomeEmpresa.Length)), 35, " ");
                        eDI_Linha[15] = MainMod.ZerarD(MoradaEmpresa, 70, " ");
                        eDI_Linha[16] = MainMod.ZerarD(LocalidadeEmpresa.Substring(0, Math.Min(35, LocalidadeEmpresa.Length)), 35, " ");
                        eDI_Linha[17] = MainMod.ZerarD(CodPostEmpresa.Substring(0, Math.Min(9, CodPostEmpresa.Length)), 9, " ");
                        eDI_Linha[18] = MainMod.ZerarD(PaisEmpresa, 3, " ");
                        eDI_Linha[19] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[20] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[21] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[22] = MainMod.ZerarD("", 70, " ");
                        eDI_Linha[23] = MainMod.ZerarD("", 35, " ");
                        eDI_Linha[24] = MainMod.ZerarD("", 9, " ");
                        // Customer fields 20-24 come from the document itself: tax number, name,
                        // address, town and postal code.
                        if (string0.Equals("C"))
                        {
                            eDI_Linha[20] = MainMod.ZerarD(dataRow3["Contribuinte"].ToString().Trim(), 20, " ");
                            eDI_Linha[21] = MainMod.ZerarD(dataRow3["Descricao"].ToString().Trim().Substring(0, Math.Min(35, dataRow3["Descricao"].ToString().Trim().Length)), 35, " ");
                            eDI_Linha[22] = MainMod.ZerarD(dataRow3["Morada"].ToString().Trim(), 70, " ");
                            eDI_Linha[23] = MainMod.ZerarD(dataRow3["Local"].ToString().Trim(), 35, " ");
                            eDI_Linha[24] = MainMod.ZerarD(dataRow3["CodPostal"].ToString().Trim().Substring(0, Math.Min(9, dataRow3["CodPostal"].ToString().Trim().Length)), 9, " ");
                        }
                        eDI_Linha[25] = MainMod.ZerarD("", 3, " ");
                        eDI_Linha[26] = MainMod.ZerarD("", 20, " ");
                        eDI_Linha[27] = MainMod.ZerarD("", 3, " ");
                        // The payment condition is padded with "0" rather than spaces.
                        eDI_Linha[28] = MainMod.Zerar(dataRow3["CondPag"].ToString().Trim(), 3, "0");
                        d = MainMod.drDateTime(dataRow3["DataVenc"]);
                        eDI_Linha[29] = MainMod.ZerarD(d.ToString("yyyyMMdd"), 8, " ");
                        strCambio = dataRow3["Cambio"].ToString();
                        string text = ResultaCampo("Cambios", "Abreviatura", "Codigo", strCambio, "", conn).ToString();
                        // If the document's currency has no abbreviation, the abbreviation for
                        // gstrCambio is used instead.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            text = ResultaCampo("Cambios", "Abreviatura", "Codigo", gstrCambio, "", conn).ToString();
                        }
                        eDI_Linha[30] = MainMod.ZerarD(text.Trim().Substring(0, Math.Min(3, text.Trim().Length)), 3, " ");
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
                        eDI_Linha[49] = MainMod.ZerarD(dataRow3["ATCUD"].ToString().Trim(), 50, " ");
                        // The customer must have an EDI_Clientes row. Without one, the method
                        // throws "Entidade não configurada" and no text is returned.
                        dataTable4 = new DataTable();
                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText = "Select * from EDI_Clientes With (NoLock) Where Cliente=@terceiro ";
                        sqlCommand.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = dataRow3["Codigo"];
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dataTable4);
                        if (dataTable4.Rows.Count > 0)
                        {
                            DataRow dataRow4 = dataTable4.Rows[0];
                            eDI_Linha[5] = MainMod.ZerarD(dataRow4["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            eDI_Linha[6] = MainMod.ZerarD(dataRow4["RefNumeroFactura"].ToString().Trim(), 35, " ");
                            eDI_Linha[7] = MainMod.ZerarD(dataRow4["NumeroAvisoExpedicao"].ToString().Trim(), 35, " ");
                            eDI_Linha[9] = MainMod.ZerarD(dataRow4["Cliente_EAN"].ToString().Trim(), 20, " ");
                            eDI_Linha[10] = MainMod.ZerarD(dataRow4["Cliente_EAN"].ToString().Trim(), 20, " ");
                            // A non-empty billing EAN (Cliente_EAN_Faturacao) replaces Cliente_EAN
                            // in fields 9, 10 and 19.
                            if (!string.IsNullOrEmpty(dataRow4["Cliente_EAN_Faturacao"].ToString().Trim()))
                            {
                                eDI_Linha[9] = MainMod.ZerarD(dataRow4["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                                eDI_Linha[10] = MainMod.ZerarD(dataRow4["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                            }
                            if (string0.Equals("C"))
                            {
                                eDI_Linha[19] = MainMod.ZerarD(dataRow4["Cliente_EAN"].ToString().Trim(), 20, " ");
                                if (dataRow4["Cliente_EAN_Faturacao"].ToString().Trim().Length > 0)
                                {
                                    eDI_Linha[19] = MainMod.ZerarD(dataRow4["Cliente_EAN_Faturacao"].ToString().Trim(), 20, " ");
                                }
                                eDI_Linha[25] = MainMod.ZerarD(dataRow4["CodigoPais"].ToString().Trim(), 3, " ");
                            }
                            eDI_Linha[26] = MainMod.ZerarD(dataRow4["CodigoLocalEntrega"].ToString().Trim(), 20, " ");
                            eDI_Linha[27] = MainMod.ZerarD(dataRow4["FormaPagamento"].ToString().Trim(), 3, " ");
                            eDI_Linha[31] = MainMod.ZerarD(dataRow4["Referencia1"].ToString().Trim(), 35, " ");
                            eDI_Linha[32] = MainMod.ZerarD(dataRow4["Referencia2"].ToString().Trim(), 35, " ");
                            eDI_Linha[33] = MainMod.ZerarD(dataRow4["Referencia3"].ToString().Trim(), 35, " ");
                            eDI_Linha[34] = MainMod.ZerarD(dataRow4["Referencia4"].ToString().Trim(), 35, " ");
                            eDI_Linha[35] = MainMod.ZerarD(dataRow4["Referencia5"].ToString().Trim(), 35, " ");
                            string text2 = dataRow4["TextoLivre1"].ToString().Trim();
                            eDI_Linha[36] = MainMod.ZerarD(text2.Substring(0, Math.Min(70, text2.Length)), 70, " ");
                            string text3 = dataRow4["TextoLivre2"].ToString().Trim();
                            eDI_Linha[37] = MainMod.ZerarD(text3.Substring(0, Math.Min(70, text3.Length)), 70, " ");
                            string text4 = dataRow4["TextoLivre3"].ToString().Trim();
                            eDI_Linha[38] = MainMod.ZerarD(text4.Substring(0, Math.Min(70, text4.Length)), 70, " ");
                            string text5 = dataRow4["TextoLivre4"].ToString().Trim();
                            eDI_Linha[39] = MainMod.ZerarD(text5.Substring(0, Math.Min(70, text5.Length)), 70, " ");
                            string text6 = dataRow4["TextoLivre5"].ToString().Trim();
                            eDI_Linha[40] = MainMod.ZerarD(text6.Substring(0, Math.Min(70, text6.Length)), 70, " ");
                            eDI_Linha[41] = MainMod.ZerarD(dataRow4["CapitalSocial"].ToString().Trim(), 35, " ");
                            eDI_Linha[42] = MainMod.ZerarD(dataRow4["RegistoComercial"].ToString().Trim(), 35, " ");
                            eDI_Linha[43] = MainMod.ZerarD(dataRow4["CargaLocal"].ToString().Trim(), 35, " ");
                            strConst = dataRow4["CargaData"].ToString().Trim();
                            // A stored value of "--" means there is no date, so field 44 keeps its
                            // blank 8-character value. The same applies to the unload date in
                            // field 46.
                            if (strConst != "--")
                            {
                                eDI_Linha[44] = MainMod.ZerarD(strConst, 8, " ");
                            }
                            eDI_Linha[45] = MainMod.ZerarD(dataRow4["DescargaLocal"].ToString().Trim(), 35, " ");
                            strConst = dataRow4["DescargaData"].ToString().Trim();
                            if (strConst != "--")
                            {
                                eDI_Linha[46] = MainMod.ZerarD(strConst, 8, " ");
                            }
                        }
                        else
                        {
                            throw new Exception($"Entidade não configurada [{dataRow3["Codigo"]} - {dataRow3["descricao"]}]");
                        }
                        // A per-document EDI_MovTerceiro row, when present, overrides the customer
                        // defaults in fields 5-7, 25-27, 31-40, 43-46 and 19. It also adds fields
                        // 12 and 48.
                        DataTable dataTable5 = new DataTable();
                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dataTable5);
                        // The CAB and DSC records are emitted only inside this block. A document
                        // with no EDI_MovTerceiro row therefore gets DET, TOT and IMP records but
                        // no header.
                        if (dataTable5.Rows.Count > 0)
                        {
                            DataRow dataRow5 = dataTable5.Rows[0];
                            eDI_Linha[5] = MainMod.ZerarD(dataRow5["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            eDI_Linha[6] = MainMod.ZerarD(dataRow5["RefNumeroFactura"].ToString().Trim(), 35, " ");
                            eDI_Linha[7] = MainMod.ZerarD(dataRow5["NumeroAvisoExpedicao"].ToString().Trim(), 35, " ");
                            referencia = dataRow5["EAN_Facturar_EDI"].ToString().Trim();
                            // Field 19 keeps the customer EAN set earlier unless this document
                            // names its own billing EAN.
                            if (referencia != "")
                            {
                                eDI_Linha[19] = MainMod.ZerarD(referencia, 20, " ");
                            }
                            eDI_Linha[25] = MainMod.ZerarD(dataRow5["CodigoPais"].ToString().Trim(), 3, " ");
                            eDI_Linha[26] = MainMod.ZerarD(dataRow5["CodigoLocalEntrega"].ToString().Trim(), 20, " ");
                            eDI_Linha[27] = MainMod.ZerarD(dataRow5["FormaPagamento"].ToString().Trim(), 3, " ");
                            eDI_Linha[31] = MainMod.ZerarD(dataRow5["Referencia1"].ToString().Trim(), 35, " ");
                            eDI_Linha[32] = MainMod.ZerarD(dataRow5["Referencia2"].ToString().Trim(), 35, " ");
                            eDI_Linha[33] = MainMod.ZerarD(dataRow5["Referencia3"].ToString().Trim(), 35, " ");
                            eDI_Linha[34] = MainMod.ZerarD(dataRow5["Referencia4"].ToString().Trim(), 35, " ");
                            eDI_Linha[35] = MainMod.ZerarD(dataRow5["Referencia5"].ToString().Trim(), 35, " ");
                            string text2 = dataRow5["TextoLivre1"].ToString().Trim();
                            eDI_Linha[36] = MainMod.ZerarD(text2.Substring(0, Math.Min(70, text2.Length)), 70, " ");
                            string text3 = dataRow5["TextoLivre2"].ToString().Trim();
                            eDI_Linha[37] = MainMod.ZerarD(text3.Substring(0, Math.Min(70, text3.Length)), 70, " ");
                            string text4 = dataRow5["TextoLivre3"].ToString().Trim();
                            eDI_Linha[38] = MainMod.ZerarD(text4.Substring(0, Math.Min(70, text4.Length)), 70, " ");
                            string text5 = dataRow5["TextoLivre4"].ToString().Trim();
                            eDI_Linha[39] = MainMod.ZerarD(text5.Substring(0, Math.Min(70, text5.Length)), 70, " ");
                            string text6 = dataRow5["TextoLivre5"].ToString().Trim();
                            eDI_Linha[40] = MainMod.ZerarD(text6.Substring(0, Math.Min(70, text6.Length)), 70, " ");
                            eDI_Linha[43] = MainMod.ZerarD(dataRow5["CargaLocal"].ToString().Trim(), 35, " ");
                            string text7 = dataRow5["CargaData"].ToString().Trim();
                            string stLin = "";
                            // The stored load date is read as ddMMyyyy and rewritten as yyyyMMdd.
                            // For example, "31122023" becomes "20231231". A value shorter than 8
                            // characters leaves the field blank.
                            if (text7.Length >= 8)
                            {
                                stLin = text7.Substring(4, 4) + text7.Substring(2, 2) + text7.Substring(0, 2);
                            }
                            eDI_Linha[44] = MainMod.ZerarD(stLin, 8, " ");
                            eDI_Linha[45] = MainMod.ZerarD(dataRow5["DescargaLocal"].ToString().Trim(), 35, " ");
                            strConst = dataRow5["DescargaData"].ToString().Trim();
                            string stData = "";
                            // The unload date uses the same ddMMyyyy to yyyyMMdd reordering as the
                            // load date.
                            if (strConst.Length >= 8)
                            {
                                stData = strConst.Substring(4, 4) + strConst.Substring(2, 2) + strConst.Substring(0, 2);
                            }
                            eDI_Linha[46] = MainMod.ZerarD(stData, 8, " ");
                            eDI_Linha[12] = MainMod.ZerarD(dataRow5["CodigoFornecedorEncCli"].ToString().Trim(), 20, " ");
                            eDI_Linha[48] = MainMod.ZerarD(dataRow5["Departamento"].ToString().Trim(), 35, " ");
                            if (string0.Equals("C"))
                            {
                                sqlCommand.Parameters.Clear();
                                sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                // Takes the first non-bonus line with a guide reference. text8 is
                                // passed by ref to each of the five reference fields in turn.
                                sqlCommand.CommandText = "Select top 1 GuiaRef from MovProduto With (NoLock) where Bonus<>1 and Tipo=@tipo and Numero=@numero and Ano=@ano and IsNull(GuiaRef,'')<>'' ";
                                sqlDataReader = sqlCommand.ExecuteReader();
                                string text8 = "";
                                if (sqlDataReader.Read())
                                {
                                    text8 = $"Referente à Guia {sqlDataReader["GuiaRef"]}";
                                }
                                sqlDataReader.Close();
                                eDI_Linha[31] = PreencheReferenciaConGuiaRef(eDI_Linha[31], ref text8);
                                eDI_Linha[32] = PreencheReferenciaConGuiaRef(eDI_Linha[32], ref text8);
                                eDI_Linha[33] = PreencheReferenciaConGuiaRef(eDI_Linha[33], ref text8);
                                eDI_Linha[34] = PreencheReferenciaConGuiaRef(eDI_Linha[34], ref text8);
                                eDI_Linha[35] = PreencheReferenciaConGuiaRef(eDI_Linha[35], ref text8);
                            }
                            ato = "";
                            // The certification note always replaces free text 5 (field 40), even
                            // when the note is empty.
                            if (dataRow3["NotaCertificacao"].ToString().Length > 0)
                            {
                                ato = dataRow3["NotaCertificacao"].ToString().Trim();
                            }
                            
                            eDI_Linha[40] = MainMod.ZerarD(ato, 70, " ");
                            if (eDI_Linha[1].Trim().Length > 0)
                            {
                                for (int j = 1; j < eDI_Linha.Length; j++)
                                {
                                    strucF.Append(eDI_Linha[j]);
                                }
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
                            if (MainMod.drdecimal(dataRow3["DescFinPer"]) > new decimal(0))
                            {
                                eDI_Linha[1] = "DSC";
                                eDI_Linha[2] = "1";
                                eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
                                eDI_Linha[4] = MainMod.Zerar(ValorToXML(dataRow3["DescFinPer"], 2), 6, "0");
                                eDI_Linha[5] = MainMod.ZerarD("", 3, " ");
                                eDI_Linha[6] = MainMod.Zerar(ValorToXML(dataRow3["DescFinVal"], 3), 15, "0");
                                if (dataTable4.Rows.Count > 0)
                                {
                                    eDI_Linha[3] = MainMod.ZerarD(dataTable4.Rows[0]["TipoDesconto"].ToString(), 3, " ");
                                    eDI_Linha[5] = MainMod.ZerarD(dataTable4.Rows[0]["TipoPercentagem"].ToString(), 3, " ");
                                }
                            }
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
                        }
                        // Holds the product codes already seen, so the bonus quantity for a code
                        // is added to the first DET of that code only. Later lines with the same
                        // code report zero bonus.
                        List<string> list = new List<string>();
                        totlinhas = 0;
                        residuo = 0;
                        DataTable dataTable6 = new DataTable();
                        sqlCommand.Parameters.Clear();
                        // Bonus lines (Bonus=1) get no DET record of their own. Their quantity is
                        // reported in field 8 of the matching product's first line. Lines are
                        // numbered in NumRegisto order.
                        sqlCommand.CommandText = " Select * from MovProduto with(nolock) Where Bonus<>1 and Tipo=@tipo and Numero=@numero and Ano=@ano order by NumRegisto";
                        sqlCommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        sqlCommand.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        sqlCommand.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        selectCommand = new SqlDataAdapter(sqlCommand);
                        selectCommand.Fill(dataTable6);
                        if (dataTable6.Rows.Count > 0)
                        {
                            foreach (DataRow datarw in dataTable6.Rows)
                            {
                                sqlCommand.Parameters.Clear();
                                sqlCommand.CommandText = "Select Produto from EDI_Produtos Where Produto=@pro ";
                                sqlCommand.Parameters.Add("@pro", SqlDbType.VarChar).Value = datarw["Codigo"].ToString();
                                bool insereProd = false;
                                sqlDataReader = sqlCommand.ExecuteReader();
                                // A product missing from EDI_Produtos is created only when
                                // EDI_Config.CriarProduto is 1. This reads row 0 of the config
                                // table, so EDI_Config must have a row whenever the document has
                                // product lines.
                                if (!sqlDataReader.Read() && MainMod.drint(dataTable.Rows[0]["CriarProduto"]) == 1)
                                {
                                    insereProd = true;
                                }
                                sqlDataReader.Close();
                                if (insereProd)
                                {
                                    Insert_EDI_Produtos(conn, datarw["Codigo"].ToString(), datarw["Codigo"].ToString());
                                }
                                // The line counter is written as the DET sequence number and is
                                // also the line count in TOT.
                                totlinhas++;
                                vIguais = false;
                                foreach (string item in list)
                                {
                                    if (item.Equals(datarw["Codigo"].ToString()))
                                    {
                                        vIguais = true;
                                        break;
                                    }
                                }
                                list.Add(datarw["Codigo"].ToString());
                                decimal carBonus = new decimal(0);
                                if (!vIguais)
                                {
                                    sqlCommand.Parameters.Clear();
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
                                eDI_Linha[2] = MainMod.Zerar(totlinhas.ToString(), 6, "0");
                                eDI_Linha[3] = MainMod.ZerarD("", 20, " ");
                                eDI_Linha[4] = MainMod.ZerarD("", 35, " ");
                                eDI_Linha[5] = MainMod.ZerarD(datarw["Codigo"].ToString(), 35, " ");
                                eDI_Linha[6] = MainMod.ZerarD(datarw["Descricao"].ToString().Substring(0, Math.Min(35, datarw["Descricao"].ToString().Length)), 35, " ");
                                eDI_Linha[7] = MainMod.Zerar(ValorToXML(datarw["QuantNormal"], 3), 15, "0");
                                eDI_Linha[8] = MainMod.Zerar(ValorToXML(carBonus, 3), 15, "0");
                                eDI_Linha[9] = MainMod.ZerarD(datarw["Unidade"].ToString(), 3, " ");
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
                                eDI_Linha[12] = MainMod.Zerar("", 10, "0");
                                eDI_Linha[13] = MainMod.Zerar("", 3, " ");
                                eDI_Linha[14] = MainMod.Zerar(ValorToXML(datarw["IvaTaxa"], 2), 6, "0");
                                eDI_Linha[15] = MainMod.Zerar(ValorToXML(datarw["ValorIva"], 3), 15, "0");
                                eDI_Linha[16] = MainMod.Zerar(ValorToXML(0, 2), 6, "0");
                                eDI_Linha[17] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                                // Field 18 is the line value net of TotalDesconto.
                                pUnitAux = MainMod.drdecimal(datarw["ValorIliq"])
                                    - MainMod.drdecimal(datarw["TotalDesconto"]);
                                eDI_Linha[18] = MainMod.Zerar(ValorToXML(pUnitAux, 3), 15, "0");
                                pUnitAux = Get_Imposto_ImpostosMovProduto(conn, datarw["Codigo"].ToString(), datarw["Identifica"].ToString(), "C", datarw["Terceiro"].ToString(), tipo, numero, ano,
                                    true, "", false);
                                eDI_Linha[19] = MainMod.Zerar(ValorToXML(pUnitAux, 3), 15, "0");
                                eDI_Linha[20] = MainMod.ZerarD(datarw["Lote"].ToString(), 35, " ");
                                // The expiry date is written as yyyyMMdd inside a 12-character
                                // field, which leaves 4 trailing spaces.
                                if (datarw["DataValidade"].ToString().Length > 0)
                                {
                                    DateTime d2 = MainMod.drDateTime(datarw["DataValidade"]);
                                    eDI_Linha[21] = MainMod.ZerarD(d2.ToString("yyyyMMdd"), 12, " ");
                                }
                                else
                                {
                                    eDI_Linha[21] = MainMod.ZerarD("", 12, " ");
                                }
                                eDI_Linha[22] = MainMod.Zerar(ValorToXML(datarw["PrecoAplicado"], 3), 15, "0");
                                eDI_Linha[23] = MainMod.ZerarD(datarw["IvaTabela"].ToString(), 2, " ");
                                sqlCommand.Parameters.Clear();
                                sqlCommand.CommandText = "Select Produto_EAN, TipoEmbalagem, QuantidadePorEmbalagem from EDI_Produtos Where Produto=@pro ";
                                sqlCommand.Parameters.Add("@pro", SqlDbType.VarChar).Value = datarw["Codigo"].ToString();
                                sqlDataReader = sqlCommand.ExecuteReader();
                                // Every product line needs an EDI_Produtos row. A missing row
                                // stops the whole text with "Produto não configurado".
                                if (sqlDataReader.Read())
                                {
                                    eDI_Linha[3] = MainMod.ZerarD(sqlDataReader["Produto_EAN"].ToString(), 20, " ");
                                    num = MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                    // The package count is QuantNormal / QuantidadePorEmbalagem,
                                    // converted with drint. For example, 24 / 6 = 4. A pack size
                                    // of zero or less leaves field 12 blank.
                                    if (num > new decimal(0))
                                    {
                                        num = MainMod.drdecimal(datarw["QuantNormal"]) / MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                        eDI_Linha[12] = MainMod.Zerar(ValorToXML(MainMod.drint(num), 0), 10, "0");
                                    }
                                    eDI_Linha[13] = MainMod.Zerar(sqlDataReader["TipoEmbalagem"].ToString(), 3, " ");
                                }
                                else
                                {
                                    sqlDataReader.Close();
                                    throw new Exception($"Produto não configurado [{datarw["Codigo"]} - {datarw["Descricao"]}]");
                                }
                                sqlDataReader.Close();
                                sqlCommand.Parameters.Clear();
                                sqlCommand.CommandText = "Select * from EDI_ProdutosCliFor With (NoLock) where Produto=@produto and CliFor=@clifor and Terceiro=@terceiro ";
                                sqlCommand.Parameters.Add("@produto", SqlDbType.VarChar).Value = datarw["Codigo"];
                                sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                sqlCommand.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = datarw["Terceiro"];
                                sqlDataReader = sqlCommand.ExecuteReader();
                                if (sqlDataReader.Read())
                                {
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
                                sqlCommand.Parameters.Add("@ordem", SqlDbType.VarChar).Value = MainMod.Zerar(datarw["Ordem_EDI"].ToString(), 6, "0");
                                sqlCommand.Parameters.Add("@clifor", SqlDbType.VarChar).Value = "C";
                                sqlDataReader = sqlCommand.ExecuteReader();
                                if (sqlDataReader.Read())
                                {
                                    if (MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]) > new decimal(0))
                                    {
                                        num = MainMod.drdecimal(datarw["QuantNormal"]) / MainMod.drdecimal(sqlDataReader["QuantidadePorEmbalagem"]);
                                        eDI_Linha[12] = MainMod.Zerar(ValorToXML(MainMod.drint(num), 0), 10, "0");
                                    }
                                    eDI_Linha[13] = MainMod.Zerar(sqlDataReader["TipoEmbalagem"].ToString(), 3, " ");
                                }
                                sqlDataReader.Close();
                                if (eDI_Linha[1].Trim().Length > 0)
                                {
                                    for (int n = 1; n < eDI_Linha.Length; n++)
                                    {
                                        strucF.Append(eDI_Linha[n]);
                                    }
                                    strucF.Append("¶\r\n");
                                }
                                for (int num2 = 1; num2 < eDI_Linha.Length; num2++)
                                {
                                    eDI_Linha[num2] = "";
                                }
                                // Steps 1-3 emit discounts 1-3 from DescontoPer/ValDesconto. Step
                                // 4 emits the general discount. Only percentages above zero
                                // produce a DSL record, and each record is numbered by its step.
                                for (int d3 = 1; d3 <= 4; d3++)
                                {
                                    string descStr = $"DescontoPer{d3}";
                                    string descValStr = $"ValDesconto{d3}";
                                    if (d3 <= 3 && MainMod.drdecimal(datarw[descStr]) > new decimal(0))
                                    { 
                                            eDI_Linha[1] = "DSL";
                                            eDI_Linha[2] = d3.ToString();
                                            eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
                                            eDI_Linha[4] = MainMod.Zerar(ValorToXML(datarw[descStr], 2), 6, "0");
                                            eDI_Linha[5] = MainMod.ZerarD("", 3, " ");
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
                                                for (int num3 = 1; num3 < eDI_Linha.Length; num3++)
                                                {
                                                    strucF.Append(eDI_Linha[num3]);
                                                }
                                                strucF.Append("¶\r\n");
                                            }
                                            for (int num4 = 1; num4 < eDI_Linha.Length; num4++)
                                            {
                                                eDI_Linha[num4] = "";
                                            }
                                        
                                    }
                                    if (d3 == 4 && MainMod.drdecimal(datarw["DescontoPerGeral"]) > new decimal(0))
                                    {
                                            eDI_Linha[1] = "DSL";
                                            eDI_Linha[2] = d3.ToString();
                                            eDI_Linha[3] = MainMod.ZerarD("", 3, " ");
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
                                                for (int num5 = 1; num5 < eDI_Linha.Length; num5++)
                                                {
                                                    strucF.Append(eDI_Linha[num5]);
                                                }
                                                strucF.Append("¶\r\n");
                                            }
                                            for (int num6 = 1; num6 < eDI_Linha.Length; num6++)
                                            {
                                                eDI_Linha[num6] = "";
                                            }
                                        
                                    }
                                }
                            }
                        }
                        // TOT is always written, even when no product lines were found, in which
                        // case the line count is "000000".
                        eDI_Linha[1] = "TOT";
                        eDI_Linha[2] = MainMod.Zerar(totlinhas.ToString(), 6, "0");
                        decimal num7 = MainMod.drdecimal(dataRow3["Valor"]);
                        eDI_Linha[3] = MainMod.Zerar(ValorToXML(num7, 3), 15, "0");
                        decimal d4 = MainMod.drdecimal(dataRow3["Desconto"]);
                        // Net value = Valor - Desconto. For example, 100.00 - 5.00 = 95.00.
                        decimal d5 = num7 - d4;
                        eDI_Linha[4] = MainMod.Zerar(ValorToXML(d5, 3), 15, "0");
                        decimal num8 = MainMod.drdecimal(dataRow3["IVA"]);
                        eDI_Linha[5] = MainMod.Zerar(ValorToXML(num8, 3), 15, "0");
                        eDI_Linha[6] = MainMod.Zerar(ValorToXML(d4, 3), 15, "0");
                        eDI_Linha[7] = MainMod.Zerar(ValorToXML(0, 3), 15, "0");
                        decimal d6 = MainMod.drdecimal(dataRow3["TotalDoc"]);
                        eDI_Linha[8] = MainMod.Zerar(ValorToXML(d6, 3), 15, "0");
                        // Field 9 holds the document-level tax total from the other-taxes table.
                        num = Get_Imposto_ImpostosMovTerceiro(conn, "C", dataRow3["Codigo"].ToString(), tipo, numero, ano, "", 0, "");
                        eDI_Linha[9] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                        if (eDI_Linha[1].Trim().Length > 0)
                        {
                            for (int num9 = 1; num9 < eDI_Linha.Length; num9++)
                            {
                                strucF.Append(eDI_Linha[num9]);
                            }
                            strucF.Append("¶\r\n");
                        }
                        for (int num10 = 1; num10 < eDI_Linha.Length; num10++)
                        {
                            eDI_Linha[num10] = "";
                        }
                        // Tax slots 1-6 are checked in order. A slot produces an IMP record only
                        // when its TabIva code is non-empty.
                        for (int num11 = 1; num11 <= 6; num11++)
                        {
                            string text9 = $"TaxIva{num11}";
                            string text10 = $"Valor{num11}";
                            string text11 = $"Desconto{num11}";
                            string text12 = $"ValIva{num11}";
                            ctipodoc = $"TabIva{num11}";
                            string str12 = $"TabIva{num11}MotivoIse";
                            if (dataRow3[ctipodoc].ToString().Length > 0)
                            {
                                eDI_Linha[1] = "IMP";
                                num = MainMod.drdecimal(dataRow3[text9]);
                                eDI_Linha[2] = MainMod.Zerar(ValorToXML(num, 2), 6, "0");
                                // The taxable base is the slot's value minus its discount. For
                                // example, Valor1 200 - Desconto1 20 = 180.
                                num = MainMod.drdecimal(dataRow3[text10]) - MainMod.drdecimal(dataRow3[text11]);
                                eDI_Linha[3] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                                num = MainMod.drdecimal(dataRow3[text12]);
                                eDI_Linha[4] = MainMod.Zerar(ValorToXML(num, 3), 15, "0");
                                eDI_Linha[5] = MainMod.ZerarD(dataRow3[ctipodoc].ToString(), 2, " ");
                                // The exemption reason code is looked up from the slot's MotivoIse
                                // column and padded to 3 characters.
                                eDI_Linha[6] = MainMod.ZerarD(Get_MotivoIsencaoIVA(conn, dataRow3[str12].ToString()), 3, " ");
                            }
                            if (eDI_Linha[1].Trim().Length > 0)
                            {
                                for (int num12 = 1; num12 < eDI_Linha.Length; num12++)
                                {
                                    strucF.Append(eDI_Linha[num12]);
                                }
                                strucF.Append("¶\r\n");
                            }
                            for (int num13 = 1; num13 < eDI_Linha.Length; num13++)
                            {
                                eDI_Linha[num13] = "";
                            }
                        }
                        out_txtfilename = "";
                        out_txtfile_string = strucF.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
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
