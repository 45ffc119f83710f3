/*
 * Builds the text of a fiscal QR code for one document, identified by type, number and year, and
 * returns labelled fields joined by "*", or an empty string. It reads company data and the
 * document header, switching to the Log_ tables when EstadoDoc is "A". It fills a 40-slot value
 * array that runs parallel to a label array and a mandatory-flag array, and folds tax figures into
 * three region blocks of eight slots each. Tax figures come from the header's six tax slots, or,
 * when all are blank, from receipt allocation rows or the header's first exemption reason; exempt
 * line taxes are then added from the line tables. A single SqlCommand carries @Tipo, @Numero and
 * @Ano through every later query, and each reader is closed before the next one opens. Finally,
 * mandatory slots and slots holding a non-zero number or non-blank text are written as
 * "label:value".
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Tipo, Numero and Ano are the document key. Modulo and TabelaBase choose the header, line
        /// and tax tables, EstadoDoc "A" switches them to Log_ copies, and TipoGuia picks the line
        /// table for FC/FF. AutoFacturacao swaps issuer and acquirer, and the MB and IBAN arguments
        /// feed the optional payment field. The caller's connection is used as it is and is not
        /// opened or closed here.
        /// </summary>
        public static string QRCode_Create(SqlConnection connRead, string Tipo, string Numero, string Ano, string Modulo, string CodigoValidaAT, int Considera_MB, int Considera_IBAN, string IBAN, string EstadoDoc, string TabelaBase, int TipoGuia, int AutoFacturacao, string MB_Entidade, string MB_Referencia, decimal MB_Valor)
        {
            // Collects the final "label:value" pairs. It stays empty, so the method returns "",
            // when the year is below the configured start year or a required query finds nothing.
            StringBuilder QRDados = new StringBuilder();

            // Set when the header query, or the RC allocation query, returns no rows; it
            // suppresses the whole output at the final assembly step.
            bool ResultadosZero = false;

            // Line and tax table names stay empty unless Modulo is FC/FF or TabelaBase is
            // movprocessos. An empty TabelaLinhas skips the line-tax pass entirely.
            string TabelaLinhas = "", TabelaImposto = "", TipoClassif = "";

            // True when all six header tax codes are blank. It sends the tax figures through the
            // RC/RG/exemption-reason fallback instead of the per-slot loop.
            bool ImpostosCabecalhoVazios = false;
            // Net header amount used only by the fallback paths. SAFT_IvaIseRegiao and MotivoIse1
            // are copied out of the header reader so they are still available after that reader is
            // closed.
            decimal Totais_Empresa_Movto = 0;
            string SAFT_IvaIseRegiao = "", MotivoIse1 = "";

            // Three parallel arrays: index i holds the label, the value, and whether the pair is
            // written even when the value is zero or blank. Values are objects because the output
            // step formats decimals differently from text and ints.
            string[] ArrEtiquetasQRCode = new string[40];
            object[] ArrValoresQRCode = new object[40];
            bool[] ArrAtributoObrigatorioQRCode = new bool[40];

            // Start indices of the three region blocks. The loop cursor below is shared by every
            // block search, and its value after a search (3 when no block matched or could be
            // claimed) decides whether an amount is written.
            int[] QrCodeIndiceImpostoIsencaoOuNaoTributavel = new int[3];
            int QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0;

            try
            {
                // The year is compared as text. Equal-length four-digit years order like numbers,
                // so documents from the configured start year onward get a code. An earlier year
                // skips everything and returns "".
                if (string.Compare(Ano, MainMod.GetFieldValue(connRead, "Select QRCode_AnoIniQRCode from ParamGeral_OutrosDados with(nolock) ").ToString()) >= 0)
                {
                    // FC and FF read line taxes from ImpostosMovProduto. TipoGuia 0 takes lines
                    // from MovProduto; any other value takes them from HistoricoGuias.
                    if (Modulo.Equals("FC") || Modulo.Equals("FF"))
                    {
                        TabelaImposto = "ImpostosMovProduto";
                        if (TipoGuia == 0)
                            TabelaLinhas = "MovProduto";
                        else
                            TabelaLinhas = "HistoricoGuias";
                    }

                    // This test runs before the Log_ prefix is applied, so it still matches for
                    // documents with EstadoDoc "A". A movprocessos base overrides any tables
                    // chosen above.
                    if (TabelaBase.Trim().ToLower().Equals("movprocessos"))
                    {
                        TabelaLinhas = "MovProcessosLinhas";
                        TabelaImposto = "MovProcessosImpostos";
                    }

                    // Prefixing after the table choice switches every chosen table together.
                    // HistoricoGuias (TipoGuia not 0) keeps its name, and an empty TabelaImposto
                    // stays empty instead of becoming "Log_".
                    if (EstadoDoc.Equals("A"))
                    {
                        //Se for Anulado o Documento vai buscar a informação ao log dos impostos!
                        TabelaBase = string.Format("Log_{0}", TabelaBase);
                        if (TipoGuia == 0 && TabelaLinhas.Trim().Length > 0)
                            TabelaLinhas = string.Format("Log_{0}", TabelaLinhas);
                        if (TabelaImposto.Trim().Length > 0)
                            TabelaImposto = string.Format("Log_{0}", TabelaImposto);
                    }

                    // Blocks start at 8, 16 and 24, matching the I, J and K label groups below, so
                    // one document can report figures for at most three distinct regions. Inside a
                    // block, +0 holds the region text and +1 to +7 hold amounts.
                    QrCodeIndiceImpostoIsencaoOuNaoTributavel[0] = 8; QrCodeIndiceImpostoIsencaoOuNaoTributavel[1] = 16; QrCodeIndiceImpostoIsencaoOuNaoTributavel[2] = 24;

                    // Labels are in output order. The final loop walks this array from 0 to 39, so
                    // changing an entry here changes the field order and names in the QR text.
                    ArrEtiquetasQRCode[0] = "A"; ArrEtiquetasQRCode[1] = "B"; ArrEtiquetasQRCode[2] = "C"; ArrEtiquetasQRCode[3] = "D";
                    ArrEtiquetasQRCode[4] = "E"; ArrEtiquetasQRCode[5] = "F"; ArrEtiquetasQRCode[6] = "G"; ArrEtiquetasQRCode[7] = "H";
                    ArrEtiquetasQRCode[8] = "I1"; ArrEtiquetasQRCode[9] = "I2"; ArrEtiquetasQRCode[10] = "I3"; ArrEtiquetasQRCode[11] = "I4";
                    ArrEtiquetasQRCode[12] = "I5"; ArrEtiquetasQRCode[13] = "I6"; ArrEtiquetasQRCode[14] = "I7"; ArrEtiquetasQRCode[15] = "I8";
                    ArrEtiquetasQRCode[16] = "J1"; ArrEtiquetasQRCode[17] = "J2"; ArrEtiquetasQRCode[18] = "J3"; ArrEtiquetasQRCode[19] = "J4"; 
                    ArrEtiquetasQRCode[20] = "J5"; ArrEtiquetasQRCode[21] = "J6"; ArrEtiquetasQRCode[22] = "J7"; ArrEtiquetasQRCode[23] = "J8";
                    ArrEtiquetasQRCode[24] = "K1"; ArrEtiquetasQRCode[25] = "K2"; ArrEtiquetasQRCode[26] = "K3"; ArrEtiquetasQRCode[27] = "K4"; 
                    ArrEtiquetasQRCode[28] = "K5"; ArrEtiquetasQRCode[29] = "K6"; ArrEtiquetasQRCode[30] = "K7"; ArrEtiquetasQRCode[31] = "K8";
                    ArrEtiquetasQRCode[32] = "L"; ArrEtiquetasQRCode[33] = "M"; ArrEtiquetasQRCode[34] = "N"; ArrEtiquetasQRCode[35] = "O";
                    ArrEtiquetasQRCode[36] = "P"; ArrEtiquetasQRCode[37] = "Q"; ArrEtiquetasQRCode[38] = "R"; ArrEtiquetasQRCode[39] = "S";

                    // Thirteen slots are mandatory: 0 to 8, 34, 35, 37 and 38. Every other slot is
                    // written only when it holds a non-zero number or non-blank text, so the flags
                    // here decide which zero fields still appear.
                    ArrAtributoObrigatorioQRCode[0] = true; ArrAtributoObrigatorioQRCode[1] = true; ArrAtributoObrigatorioQRCode[2] = true; ArrAtributoObrigatorioQRCode[3] = true;
                    ArrAtributoObrigatorioQRCode[4] = true; ArrAtributoObrigatorioQRCode[5] = true; ArrAtributoObrigatorioQRCode[6] = true; ArrAtributoObrigatorioQRCode[7] = true;
                    ArrAtributoObrigatorioQRCode[8] = true; ArrAtributoObrigatorioQRCode[9] = false; ArrAtributoObrigatorioQRCode[10] = false; ArrAtributoObrigatorioQRCode[11] = false;
                    ArrAtributoObrigatorioQRCode[12] = false; ArrAtributoObrigatorioQRCode[13] = false; ArrAtributoObrigatorioQRCode[14] = false; ArrAtributoObrigatorioQRCode[15] = false;
                    ArrAtributoObrigatorioQRCode[16] = false; ArrAtributoObrigatorioQRCode[17] = false; ArrAtributoObrigatorioQRCode[18] = false; ArrAtributoObrigatorioQRCode[19] = false;
                    ArrAtributoObrigatorioQRCode[20] = false; ArrAtributoObrigatorioQRCode[21] = false; ArrAtributoObrigatorioQRCode[22] = false; ArrAtributoObrigatorioQRCode[23] = false;
                    ArrAtributoObrigatorioQRCode[24] = false; ArrAtributoObrigatorioQRCode[25] = false; ArrAtributoObrigatorioQRCode[26] = false; ArrAtributoObrigatorioQRCode[27] = false;
                    ArrAtributoObrigatorioQRCode[28] = false; ArrAtributoObrigatorioQRCode[29] = false; ArrAtributoObrigatorioQRCode[30] = false; ArrAtributoObrigatorioQRCode[31] = false;
                    ArrAtributoObrigatorioQRCode[32] = false; ArrAtributoObrigatorioQRCode[33] = false; ArrAtributoObrigatorioQRCode[34] = true; ArrAtributoObrigatorioQRCode[35] = true;
                    ArrAtributoObrigatorioQRCode[36] = false; ArrAtributoObrigatorioQRCode[37] = true; ArrAtributoObrigatorioQRCode[38] = true; ArrAtributoObrigatorioQRCode[39] = false;
                    
                    // The header query reads the document row with its six tax slots. Each slot is
                    // joined to TabIva for its SAF-T type, region, code and non-subject flag, and
                    // to TabMotivosIseIva for its exemption reason. IsNull turns unmatched joins
                    // into "" or 0.
                    StringBuilder SBSqlMov = new StringBuilder();
                    SBSqlMov.AppendLine("Select Mov.Estado, Mov.Tipo, Mov.Numero, Mov.Data, Mov.NumDocAt, Mov.Contribuinte, Mov.Pais, Mov.Estado, ");
                    SBSqlMov.AppendLine("Mov.TabIva1, Mov.TaxIva1, Mov.Valor1, Mov.Desconto1, Mov.ValIva1, IsNull(MotIse1.MotivoOficial,'') as MotivoIse1, ");
                    SBSqlMov.AppendLine("IsNull(TabIva1.Saft_TaxType,'') as Saft_TaxType1, IsNull(TabIva1.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion1, IsNull(TabIva1.Saft_TaxCode,'') as Saft_TaxCode1,");
                    SBSqlMov.AppendLine("IsNull(TabIva1.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj1,");
                    SBSqlMov.AppendLine("Mov.TabIva2, Mov.TaxIva2, Mov.Valor2, Mov.Desconto2, Mov.ValIva2, IsNull(MotIse2.MotivoOficial,'') as MotivoIse2, ");
                    SBSqlMov.AppendLine("IsNull(TabIva2.Saft_TaxType,'') as Saft_TaxType2, IsNull(TabIva2.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion2, IsNull(TabIva2.Saft_TaxCode,'') as Saft_TaxCode2,");
                    SBSqlMov.AppendLine("IsNull(TabIva2.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj2,");
                    SBSqlMov.AppendLine("Mov.TabIva3, Mov.TaxIva3, Mov.Valor3, Mov.Desconto3, Mov.ValIva3, IsNull(MotIse3.MotivoOficial,'') as MotivoIse3, ");
                    SBSqlMov.AppendLine("IsNull(TabIva3.Saft_TaxType,'') as Saft_TaxType3, IsNull(TabIva3.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion3, IsNull(TabIva3.Saft_TaxCode,'') as Saft_TaxCode3,");
                    SBSqlMov.AppendLine("IsNull(TabIva3.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj3,");
                    SBSqlMov.AppendLine("Mov.TabIva4, Mov.TaxIva4, Mov.Valor4, Mov.Desconto4, Mov.ValIva4, IsNull(MotIse4.MotivoOficial,'') as MotivoIse4, ");
                    SBSqlMov.AppendLine("IsNull(TabIva4.Saft_TaxType,'') as Saft_TaxType4, IsNull(TabIva4.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion4, IsNull(TabIva4.Saft_TaxCode,'') as Saft_TaxCode4,");
                    SBSqlMov.AppendLine("IsNull(TabIva4.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj4,");
                    SBSqlMov.AppendLine("Mov.TabIva5, Mov.TaxIva5, Mov.Valor5, Mov.Desconto5, Mov.ValIva5, IsNull(MotIse5.MotivoOficial,'') as MotivoIse5, ");
                    SBSqlMov.AppendLine("IsNull(TabIva5.Saft_TaxType,'') as Saft_TaxType5, IsNull(TabIva5.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion5, IsNull(TabIva5.Saft_TaxCode,'') as Saft_TaxCode5,");
                    SBSqlMov.AppendLine("IsNull(TabIva5.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj5,");
                    SBSqlMov.AppendLine("Mov.TabIva6, Mov.TaxIva6, Mov.Valor6, Mov.Desconto6, Mov.ValIva6, IsNull(MotIse6.MotivoOficial,'') as MotivoIse6, ");
                    SBSqlMov.AppendLine("IsNull(TabIva6.Saft_TaxType,'') as Saft_TaxType6, IsNull(TabIva6.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion6, IsNull(TabIva6.Saft_TaxCode,'') as Saft_TaxCode6,");
                    SBSqlMov.AppendLine("IsNull(TabIva6.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj6,");
                    SBSqlMov.AppendLine("Mov.Iva, Mov.Valor, Mov.Desconto, Mov.TotalDoc, Mov.ValorIRS, Mov.Hash, Mov.TipoMovClassifica, ");
                    // Only MovCliente, or Log_MovCliente after prefixing, has stamp duty, MB
                    // reference, financial discount and print fields. Other tables get constant
                    // columns under the same aliases, so later reads of ImpSelo, DataPrint and
                    // TotalDocPrint work for every base table.
                    if (TabelaBase.ToLower().Equals("movcliente") || TabelaBase.ToLower().Equals("log_movcliente"))     
                        SBSqlMov.AppendLine("ImpSelo, ReferenciaMB, DescontoFinanceiroPerc, Mov.DataPrint, Mov.TotalDocPrint,  ");
                    else
                        SBSqlMov.AppendLine("0 as ImpSelo, '' as ReferenciaMB, 0 as DescontoFinanceiroPerc, '' as DataPrint, 0 as TotalDocPrint, ");
                    // Warehouse exemption classification. It serves as the region for the invoice
                    // fallback and for the line-tax pass.
                    SBSqlMov.AppendLine("IsNull(Armazens.ClassificacaoIvaIsento,'')  as  SAFT_IvaIseRegiao");
                    SBSqlMov.AppendLine(",IsNull(Convert(varchar (800), Mov.ATCUD),'') as ATCUD ");
                    // Movement-type flags feeding slot 4. A type with no TabTipoMov row gives 0
                    // for both.
                    SBSqlMov.AppendLine(",MAutoFacturacao=IsNull(TabTipoMov.AutoFacturacao,0), MSaft_DocResumo=IsNull(TabTipoMov.Saft_DocResumo,0)");
                    // Table names cannot be SQL parameters, so TabelaBase is formatted into the
                    // text. The document key itself is bound as @Tipo, @Numero and @Ano.
                    SBSqlMov.AppendFormat("from {0} as Mov With (NoLock) \r\n", TabelaBase);
                    SBSqlMov.AppendLine("left outer Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = Mov.Tipo ");
                    SBSqlMov.AppendLine("Left Outer Join Armazens With (NoLock) on Armazens.Codigo = Mov.Armazem ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva1 With (NoLock) on TabIva1.Codigo = Mov.TabIva1 ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva2 With (NoLock) on TabIva2.Codigo = Mov.TabIva2 ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva3 With (NoLock) on TabIva3.Codigo = Mov.TabIva3 ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva4 With (NoLock) on TabIva4.Codigo = Mov.TabIva4 ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva5 With (NoLock) on TabIva5.Codigo = Mov.TabIva5 ");
                    SBSqlMov.AppendLine("Left Outer Join TabIva as TabIva6 With (NoLock) on TabIva6.Codigo = Mov.TabIva6 ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 With (NoLock) on MotIse1.Codigo = Mov.TabIva1MotivoIse ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 With (NoLock) on MotIse2.Codigo = Mov.TabIva2MotivoIse ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 With (NoLock) on MotIse3.Codigo = Mov.TabIva3MotivoIse ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 With (NoLock) on MotIse4.Codigo = Mov.TabIva4MotivoIse ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 With (NoLock) on MotIse5.Codigo = Mov.TabIva5MotivoIse ");
                    SBSqlMov.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 With (NoLock) on MotIse6.Codigo = Mov.TabIva6MotivoIse ");
                    SBSqlMov.AppendLine("Where Mov.Tipo=@Tipo and Mov.Numero=@Numero and Mov.Ano=@Ano ");

                    // One command object serves every query in this method. The parameters added
                    // after the company query stay attached and are reused by the RC allocation
                    // query and the line query.
                    SqlCommand CMDSQLSelect = new SqlCommand();
                    CMDSQLSelect.Connection = connRead;
                    string ContribuinteEmpresa = ""; string PaisEmpresa = "";

                    // Reads the company tax number and country. If ParamGeral has no row, both
                    // stay "" and the company side of slots 0 to 2 is blank.
                    CMDSQLSelect.CommandText = "Select ContribuinteEmpresa, PaisEmpresa from ParamGeral with(nolock)  ";
                    SqlDataReader DataReaderTemp = CMDSQLSelect.ExecuteReader();
                    if (DataReaderTemp.Read())
                    {
                        ContribuinteEmpresa = DataReaderTemp["ContribuinteEmpresa"].ToString();
                        PaisEmpresa = DataReaderTemp["PaisEmpresa"].ToString();
                    }
                    // The reader must be closed before the command runs again, because without
                    // MARS a connection allows only one open reader.
                    DataReaderTemp.Close();

                    CMDSQLSelect.CommandText = SBSqlMov.ToString();
                    // Parameters are added once. Adding them again on this command for a later
                    // query would raise a duplicate-parameter error, so later queries only replace
                    // CommandText.
                    CMDSQLSelect.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 10).Value = Tipo;
                    CMDSQLSelect.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 10).Value = Numero;
                    CMDSQLSelect.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;

                    DataReaderTemp = CMDSQLSelect.ExecuteReader();

                    // Only the first row is read, so the key is expected to identify a single
                    // document. With no row, ResultadosZero is set and no text is produced.
                    if (DataReaderTemp.Read())
                    {
                        TipoClassif = DataReaderTemp["TipoMovClassifica"].ToString();
                        // With AutoFacturacao 0, the company number fills slot 0 and the
                        // document's number and country fill 1 and 2. Any other value swaps them:
                        // the document's number goes in slot 0 and the company's number and
                        // country go in 1 and 2.
                        if (AutoFacturacao == 0)
                        {
                            ArrValoresQRCode[0] = ContribuinteEmpresa; ArrValoresQRCode[1] = DataReaderTemp["Contribuinte"].ToString(); ArrValoresQRCode[2] = DataReaderTemp["Pais"].ToString();
                        }
                        else
                        {
                            ArrValoresQRCode[0] = DataReaderTemp["Contribuinte"].ToString(); ArrValoresQRCode[1] = ContribuinteEmpresa; ArrValoresQRCode[2] = PaisEmpresa;
                        }

                        ArrValoresQRCode[3] = TipoClassif;

                        // Slot 4 is "S" when the movement type has its self-billing flag set, "R"
                        // when its summary flag is set, and "N" otherwise. "S" wins when both
                        // flags are 1.
                        if(MainMod.drint(DataReaderTemp["MAutoFacturacao"]) == 1)
                            ArrValoresQRCode[4] = "S";
                        else if(MainMod.drint(DataReaderTemp["MSaft_DocResumo"]) == 1)
                            ArrValoresQRCode[4] = "R";                        
                        else
                            ArrValoresQRCode[4] = "N";
                        
                        // RC always uses DataPrint; RG uses it only when it is non-empty. Every
                        // other type uses Data. Hyphens are stripped from the text form, so a
                        // dash-separated date becomes a plain run of digits.
                        if(TipoClassif.Equals("RC") || (TipoClassif.Equals("RG") && DataReaderTemp["DataPrint"].ToString().Length > 0))
                            ArrValoresQRCode[5] = DataReaderTemp["DataPrint"].ToString().Replace("-", "");
                        else
                            ArrValoresQRCode[5] = DataReaderTemp["Data"].ToString().Replace("-", "");

                        // The column was selected as NumDocAt. The reader falls back to a
                        // case-insensitive name match when no exact match exists, so this lookup
                        // finds it.
                        ArrValoresQRCode[6] = DataReaderTemp["NumDocAT"].ToString();

                        // A blank ATCUD becomes "0", so mandatory slot 7 is never written empty.
                        if(DataReaderTemp["ATCUD"].ToString().Trim().Length > 0)
                            ArrValoresQRCode[7] = DataReaderTemp["ATCUD"].ToString();
                        else
                            ArrValoresQRCode[7] = "0";


                        // Region slots start as "" and amount slots as int 0. The block searches
                        // cast the region slots to string and call Equals on them, so they must
                        // hold strings. Int 0 lets the output step see an untouched amount as zero
                        // and skip it.
                        ArrValoresQRCode[8] = ""; ArrValoresQRCode[9] = 0;
                        ArrValoresQRCode[10] = 0; ArrValoresQRCode[11] = 0;
                        ArrValoresQRCode[12] = 0; ArrValoresQRCode[13] = 0;
                        ArrValoresQRCode[14] = 0; ArrValoresQRCode[15] = 0;
                        
                        ArrValoresQRCode[16] = ""; ArrValoresQRCode[17] = 0;
                        ArrValoresQRCode[18] = 0; ArrValoresQRCode[19] = 0;
                        ArrValoresQRCode[20] = 0; ArrValoresQRCode[21] = 0;
                        ArrValoresQRCode[22] = 0; ArrValoresQRCode[23] = 0;

                        ArrValoresQRCode[24] = ""; ArrValoresQRCode[25] = 0;
                        ArrValoresQRCode[26] = 0; ArrValoresQRCode[27] = 0;
                        ArrValoresQRCode[28] = 0; ArrValoresQRCode[29] = 0;
                        ArrValoresQRCode[30] = 0; ArrValoresQRCode[31] = 0;

                        // Slot 32 starts at int 0 and collects non-subject amounts. Slot 33 starts
                        // with stamp duty. Slot 34 starts as header VAT plus stamp duty, and the
                        // tax branches below lower or raise it.
                        ArrValoresQRCode[32] = 0; ArrValoresQRCode[33] = MainMod.drdecimal(DataReaderTemp["ImpSelo"]); ArrValoresQRCode[34] = MainMod.drdecimal(DataReaderTemp["Iva"]) + MainMod.drdecimal(DataReaderTemp["ImpSelo"]);

                        // For RC and RG, TotalDocPrint replaces TotalDoc unless it is zero;
                        // withholding is added back in every case. Example: TotalDoc 100,
                        // TotalDocPrint 0 and ValorIRS 25 give slot 35 = 125.
                        if (TipoClassif.Equals("RC") || TipoClassif.Equals("RG"))     //Neste caso ignora o valor do Doc e coloca o Valor dos Recebimentos
                        {
                            if (MainMod.drdecimal(DataReaderTemp["TotalDocPrint"]) == 0)
                                ArrValoresQRCode[35] = MainMod.drdecimal(DataReaderTemp["TotalDoc"]) + MainMod.drdecimal(DataReaderTemp["ValorIRS"]);
                            else
                                ArrValoresQRCode[35] = MainMod.drdecimal(DataReaderTemp["TotalDocPrint"]) + MainMod.drdecimal(DataReaderTemp["ValorIRS"]);
                        }
                        else
                            ArrValoresQRCode[35] = MainMod.drdecimal(DataReaderTemp["TotalDoc"]) + MainMod.drdecimal(DataReaderTemp["ValorIRS"]);

                       // Slot 36 is optional, so it appears in the output only when the
                       // withholding amount is non-zero.
                       ArrValoresQRCode[36] =  MainMod.drdecimal(DataReaderTemp["ValorIRS"]); 
                       // Takes characters 0, 10, 20 and 30 of the stored hash. The hash must be at
                       // least 31 characters long; otherwise Substring throws
                       // ArgumentOutOfRangeException, which the catch below rethrows.
                       ArrValoresQRCode[37] =   string.Format("{0}{1}{2}{3}", DataReaderTemp["Hash"].ToString().Substring(0, 1), DataReaderTemp["Hash"].ToString().Substring(10, 1), 
                                                                DataReaderTemp["Hash"].ToString().Substring(20, 1), DataReaderTemp["Hash"].ToString().Substring(30, 1));

                       // Mandatory slot 38 always carries this fixed text.
                       ArrValoresQRCode[38] = "365";

                       // Builds the optional payment field. An MB segment is added when
                       // Considera_MB is 1 and a reference is given; a TB segment is added when
                       // Considera_IBAN is 1 and the IBAN is non-blank. With neither, slot 39 is
                       // "" and is left out.
                       StringBuilder SBTemp = new StringBuilder();
                       if (Considera_MB == 1)
                       {
                           if (MB_Referencia.Trim().Length > 0)
                               SBTemp.AppendFormat("MB;{0};{1};{2}", MB_Entidade, MB_Referencia, MainMod.FDNum1(MB_Valor, 2));
                       }
      
                       // The TB amount is the header TotalDoc, not MB_Valor and not the RC/RG
                       // total placed in slot 35. Both amounts are formatted by FDNum1 with two
                       // decimals.
                       if(Considera_IBAN == 1 && IBAN.Trim().Length > 0)
                           SBTemp.AppendFormat("TB;{0};{1};", IBAN, MainMod.FDNum1(MainMod.drdecimal(DataReaderTemp["TotalDoc"]), 2));

                       ArrValoresQRCode[39] = SBTemp.ToString();
                       
                        // Read under a different letter case than its alias; the reader's
                        // case-insensitive fallback resolves it.
                        SAFT_IvaIseRegiao = DataReaderTemp["Saft_IvaIseRegiao"].ToString();
                        MotivoIse1 = DataReaderTemp["MotivoIse1"].ToString();

                        // Example: Valor 500, Desconto 50 and ImpSelo 10 give 440. For RG, a zero
                        // result is replaced by TotalDocPrint.
                        Totais_Empresa_Movto = MainMod.drdecimal(DataReaderTemp["Valor"]) - MainMod.drdecimal(DataReaderTemp["Desconto"]) - MainMod.drdecimal(DataReaderTemp["ImpSelo"]);

                        if(TipoClassif.Equals("RG") && Totais_Empresa_Movto == 0)   
                            Totais_Empresa_Movto = MainMod.drdecimal(DataReaderTemp["TotalDocPrint"]);

                        // For tables other than MovCliente this column is the constant 0, so the
                        // financial-discount step below is skipped.
                        decimal DescontoFinanceiroPerc =  MainMod.drdecimal(DataReaderTemp["DescontoFinanceiroPerc"]);

                        // Any non-blank header tax code runs the per-slot loop. Only when all six
                        // are blank are taxes taken from the fallback sources, after this reader
                        // is closed.
                        if (DataReaderTemp["TabIva1"].ToString().Trim().Length > 0 || DataReaderTemp["TabIva2"].ToString().Trim().Length > 0 || DataReaderTemp["TabIva3"].ToString().Trim().Length > 0 ||
                            DataReaderTemp["TabIva4"].ToString().Trim().Length > 0 || DataReaderTemp["TabIva5"].ToString().Trim().Length > 0 || DataReaderTemp["TabIva6"].ToString().Trim().Length > 0)
                        {

                            // Columns are read by composed name. For example, slot 3 reads
                            // TabIva3, Valor3, Desconto3, ValIva3 and the joined fields ending in
                            // 3. Blank slots contribute nothing.
                            for (int Indice_Imposto = 1; Indice_Imposto <= 6; Indice_Imposto++)
                            {
                                decimal Incidencia_Imposto = 0; decimal Montante_Imposto = 0;
                                string TabIvaTemp = DataReaderTemp[string.Format("TabIva{0}", Indice_Imposto.ToString())].ToString();
                                // The cursor is reset per slot; each branch's search sets it again
                                // before it is used.
                                QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0;

                                if (TabIvaTemp.Trim().Length > 0)
                                {
                                    // The taxable base is net of the slot discount, then reduced
                                    // by the financial-discount percentage. Example: Valor 200,
                                    // Desconto 20 and 5 percent give 180 - 9 = 171. The tax amount
                                    // is taken as stored and is not reduced.
                                    Incidencia_Imposto = MainMod.drdecimal(DataReaderTemp[string.Format("Valor{0}", Indice_Imposto.ToString())]) - MainMod.drdecimal(DataReaderTemp[string.Format("Desconto{0}", Indice_Imposto.ToString())]);
                                    Montante_Imposto = MainMod.drdecimal(DataReaderTemp[string.Format("ValIva{0}", Indice_Imposto.ToString())]);

                                    if (DescontoFinanceiroPerc > 0)
                                        Incidencia_Imposto =Incidencia_Imposto - (Incidencia_Imposto * (DescontoFinanceiroPerc / 100));

                                    // The joined TabIva fields are "" or 0 when the code has no
                                    // TabIva row. Such a slot reaches the rate branch, matches no
                                    // code and adds nothing.
                                    string Saft_TaxType = DataReaderTemp[string.Format("Saft_TaxType{0}", Indice_Imposto.ToString())].ToString();
                                   
                                    string Saft_TaxCode = DataReaderTemp[string.Format("Saft_TaxCode{0}", Indice_Imposto.ToString())].ToString();
                                    string Saft_TaxCountryRegion = DataReaderTemp[string.Format("Saft_TaxCountryRegion{0}", Indice_Imposto.ToString())].ToString();
                                    string MotivoIse = DataReaderTemp[string.Format("MotivoIse{0}", Indice_Imposto.ToString())].ToString();
                                    // A value of 1 forces the non-subject treatment below for any
                                    // VAT slot, whatever its code.
                                    int QRCode_EnquadraIvaNaoSuj = MainMod.drint(DataReaderTemp[string.Format("QRCode_EnquadraIvaNaoSuj{0}", Indice_Imposto.ToString())]);

                                    // The rate is used only by the OUT test in the non-subject
                                    // condition.
                                    decimal TaxIva = MainMod.drdecimal(DataReaderTemp[string.Format("TaxIva{0}", Indice_Imposto.ToString())]);

                                    // A slot is non-subject when its type is NS, or it is VAT with
                                    // code OUT at rate 0, or VAT with one of the listed exemption
                                    // reasons, or VAT flagged QRCode_EnquadraIvaNaoSuj. This test
                                    // runs first, so such slots never reach the IS or rate
                                    // branches.
                                    if (Saft_TaxType.Equals("NS") ||
                                       (Saft_TaxType.Equals("IVA") && Saft_TaxCode.Equals("OUT") && TaxIva == 0) ||
                                       (Saft_TaxType.Equals("IVA") && ((MotivoIse.Equals("M99") || MotivoIse.Equals("M12") || MotivoIse.Equals("M13") || MotivoIse.Equals("M14") || MotivoIse.Equals("M15")) || QRCode_EnquadraIvaNaoSuj == 1)))
                                    {   //Nao Sujeito a Imposto
                                        // Base and tax go into slot 32 together, and the tax is
                                        // taken back out of slot 34, which was seeded with the
                                        // whole header VAT. Example: base 100 and tax 6 add 106 to
                                        // slot 32 and lower slot 34 by 6.
                                        ArrValoresQRCode[32] = MainMod.drdecimal(ArrValoresQRCode[32]) + Incidencia_Imposto + Montante_Imposto;
                                        ArrValoresQRCode[34] = MainMod.drdecimal(ArrValoresQRCode[34]) - Montante_Imposto;
                                        for ( QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                        {
                                            string temp_Saft_Region = (string)ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]];
                                            if (temp_Saft_Region.Equals(Saft_TaxCountryRegion))
                                                break;
                                            else if (temp_Saft_Region.Trim().Length == 0)
                                                break;
                                        }
                                    }
                                    else if (Saft_TaxType.Equals("IS"))
                                    {   //Isenção de iva
                                        // Type IS adds its tax amount to slot 33 alongside stamp
                                        // duty, and its base goes to offset +1 of its region's
                                        // block.
                                        ArrValoresQRCode[33] = MainMod.drdecimal(ArrValoresQRCode[33]) + Montante_Imposto;
                                        // Block search: it stops at the block already holding this
                                        // region, or claims the first empty block. If all three
                                        // blocks hold other regions, the cursor ends at 3.
                                        for (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                        {
                                            string temp_Saft_Region = (string)ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]];
                                            if (temp_Saft_Region.Equals(Saft_TaxCountryRegion))
                                                break;
                                            else if (temp_Saft_Region.Trim().Length == 0)
                                            {
                                                // Claiming writes the region text into the block's
                                                // first slot. That makes the slot non-blank, so its
                                                // I1, J1 or K1 label is written at the end.
                                                ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]] = Saft_TaxCountryRegion;
                                                break;
                                            }
                                        }
                                        // The cursor check skips the amount when no block was
                                        // found, so a fourth distinct region's figures are dropped
                                        // rather than overwriting another region's block.
                                        if (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length)
                                            ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)]) + Incidencia_Imposto;
                                    }
                                    else
                                    {
                                        // Rate-based VAT runs the same block search, then the
                                        // SAF-T code picks the offsets. Example: the first NOR
                                        // slot for region R with base 100 and tax 23 claims block
                                        // 8, sets slot 8 = R, and adds 100 to slot 14 and 23 to
                                        // slot 15.
                                        for (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                        {
                                            string temp_Saft_Region = (string)ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]];
                                            if (temp_Saft_Region.Equals(Saft_TaxCountryRegion))
                                                break;
                                            else if (temp_Saft_Region.Trim().Length == 0)
                                            {
                                                ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]] = Saft_TaxCountryRegion;
                                                break;
                                            }
                                        }
                                        if (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length)
                                        {
                                            // ISE adds only the base at +1. RED, INT and NOR add
                                            // base and tax at +2/+3, +4/+5 and +6/+7. Any other
                                            // code leaves the amounts unchanged. Slot 34 is not
                                            // touched here because it already holds the header
                                            // VAT.
                                            if (Saft_TaxCode.Equals("ISE"))
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)]) + Incidencia_Imposto;
                                            else if (Saft_TaxCode.Equals("RED"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 2)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 2)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 3)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 3)]) + Montante_Imposto;
                                            }
                                            else if (Saft_TaxCode.Equals("INT"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 4)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 4)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 5)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 5)]) + Montante_Imposto;
                                            }
                                            else if (Saft_TaxCode.Equals("NOR"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 6)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 6)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 7)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 7)]) + Montante_Imposto;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        { //se todos os campos de IVA se encontrarem vazios, os impostos são obtidos a seguir
                            // The fallback runs after the reader is closed, which is why the
                            // header values it needs were copied into locals above.
                            ImpostosCabecalhoVazios = true;
                        }
                    }
                    else
                        ResultadosZero = true;
                    // Closed on both branches, before any further query runs on the shared
                    // command.
                    DataReaderTemp.Close();

                    if(ImpostosCabecalhoVazios)
                    {
                        // RG with no header tax codes: slot 8 becomes "0", slot 9 a double 0.0,
                        // and slot 32 the net amount. Because slot 9 holds a double, the output
                        // loop treats it as text; "0" is non-blank, so I2:0 is written.
                        if (TipoClassif.Equals("RG"))
                        {
                            ArrValoresQRCode[8] = "0"; ArrValoresQRCode[9] = 0.0;
                            ArrValoresQRCode[32] = Totais_Empresa_Movto;
                        }
                        else if (TipoClassif.Equals("RC"))
                        {                        //se a Movto do QRCode for RC considera tabela AtribuiIvaCaixa
                            // RC with no header tax codes takes its taxes from AtribuiIvaCaixa
                            // rows that link this receipt to other documents. The first half
                            // matches rows where this document is side 0 and joins the side-1
                            // document; the second half does the reverse.
                            StringBuilder SBSqlImpostoRC = new StringBuilder();
                            // Each row gives a tax code with its TabIva attributes, plus the
                            // allocated base, tax amount and withholding.
                            SBSqlImpostoRC.AppendLine("Select AtribuiIvaCaixa.TabIva, TabIva.Saft_TaxType, TabIva.Saft_TaxCountryRegion, TabIva.Saft_TaxCode, TabIva.QRCode_EnquadraIvaNaoSuj, ");
                            SBSqlImpostoRC.AppendLine("AtribuiIvaCaixa.Incidencia, AtribuiIvaCaixa.Montante,  AtribuiIvaCaixa.ValorIRS, ");
                            SBSqlImpostoRC.AppendLine("IsNull(MotIse1.MotivoOficial, '') + IsNull(MotIse2.MotivoOficial, '') + IsNull(MotIse3.MotivoOficial, '') + IsNull(MotIse4.MotivoOficial, '') + IsNull(MotIse5.MotivoOficial, '') + IsNull(MotIse6.MotivoOficial, '') as MotivoOficial");
                            SBSqlImpostoRC.AppendLine("from AtribuiIvaCaixa With (NoLock)");
                            SBSqlImpostoRC.AppendLine("      ");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabIva With (NoLock) on TabIva.Codigo = AtribuiIvaCaixa.TabIva ");
                            SBSqlImpostoRC.AppendLine("      ");
                            // Each MCliN join matches the linked document only when its TabIvaN
                            // equals the row's tax code. The concatenated MotivoOficial therefore
                            // gathers the reason of every slot in that document that uses the
                            // code.
                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli1 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli1.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli1.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli1.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli1.TabIva1 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli2 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli2.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli2.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli2.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli2.TabIva2 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli3 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli3.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli3.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli3.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli3.TabIva3 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli4 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli4.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli4.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli4.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli4.TabIva4 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli5 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli5.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli5.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli5.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli5.TabIva5 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli6 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli6.Tipo = AtribuiIvaCaixa.Tipo1");
                            SBSqlImpostoRC.AppendLine("    and MCli6.Numero = AtribuiIvaCaixa.Num1 ");
                            SBSqlImpostoRC.AppendLine("    and MCli6.Ano = AtribuiIvaCaixa.Ano1");
                            SBSqlImpostoRC.AppendLine("    and MCli6.TabIva6 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 with (NoLock) on MotIse1.Codigo = MCli1.TabIva1MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 with (NoLock) on MotIse2.Codigo = MCli2.TabIva2MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 with (NoLock) on MotIse3.Codigo = MCli3.TabIva3MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 with (NoLock) on MotIse4.Codigo = MCli4.TabIva4MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 with (NoLock) on MotIse5.Codigo = MCli5.TabIva5MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 with (NoLock) on MotIse6.Codigo = MCli6.TabIva6MotivoIse");
                            // This half selects allocation rows where this document is side 0.
                            SBSqlImpostoRC.AppendLine("Where AtribuiIvaCaixa.Tipo0=@Tipo and AtribuiIvaCaixa.Num0=@Numero and AtribuiIvaCaixa.Ano0=@Ano ");

                            // UNION, not UNION ALL, so identical rows are returned once, whether
                            // they come from both halves or repeat within one.
                            SBSqlImpostoRC.AppendLine("UNION ");

                            SBSqlImpostoRC.AppendLine("Select AtribuiIvaCaixa.TabIva, TabIva.Saft_TaxType, TabIva.Saft_TaxCountryRegion, TabIva.Saft_TaxCode, TabIva.QRCode_EnquadraIvaNaoSuj,");
                            SBSqlImpostoRC.AppendLine("AtribuiIvaCaixa.Incidencia, AtribuiIvaCaixa.Montante,  AtribuiIvaCaixa.ValorIRS, ");
                            SBSqlImpostoRC.AppendLine("IsNull(MotIse1.MotivoOficial, '') + IsNull(MotIse2.MotivoOficial, '') + IsNull(MotIse3.MotivoOficial, '') + IsNull(MotIse4.MotivoOficial, '') + IsNull(MotIse5.MotivoOficial, '')+ IsNull(MotIse6.MotivoOficial, '') as MotivoOficial");
                            SBSqlImpostoRC.AppendLine("from AtribuiIvaCaixa With (NoLock)");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabIva With (NoLock) on TabIva.Codigo = AtribuiIvaCaixa.TabIva ");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli1 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli1.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli1.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli1.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli1.TabIva1 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli2 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli2.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli2.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli2.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli2.TabIva2 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli3 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli3.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli3.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli3.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli3.TabIva3 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli4 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli4.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli4.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli4.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli4.TabIva4 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli5 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli5.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli5.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli5.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli5.TabIva5 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join MovCliente as MCli6 With (NoLock)");
                            SBSqlImpostoRC.AppendLine("    on MCli6.Tipo = AtribuiIvaCaixa.Tipo0");
                            SBSqlImpostoRC.AppendLine("    and MCli6.Numero = AtribuiIvaCaixa.Num0");
                            SBSqlImpostoRC.AppendLine("    and MCli6.Ano = AtribuiIvaCaixa.Ano0");
                            SBSqlImpostoRC.AppendLine("    and MCli6.TabIva6 = AtribuiIvaCaixa.TabIva");

                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 with (NoLock) on MotIse1.Codigo = MCli1.TabIva1MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 with (NoLock) on MotIse2.Codigo = MCli2.TabIva2MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 with (NoLock) on MotIse3.Codigo = MCli3.TabIva3MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 with (NoLock) on MotIse4.Codigo = MCli4.TabIva4MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 with (NoLock) on MotIse5.Codigo = MCli5.TabIva5MotivoIse");
                            SBSqlImpostoRC.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 with (NoLock) on MotIse6.Codigo = MCli6.TabIva6MotivoIse");
                            // This half selects allocation rows where this document is side 1,
                            // joining reasons from the side-0 document.
                            SBSqlImpostoRC.AppendLine("Where AtribuiIvaCaixa.Tipo1=@Tipo and AtribuiIvaCaixa.Num1=@Numero and AtribuiIvaCaixa.Ano1=@Ano ");

                            CMDSQLSelect.CommandText = SBSqlImpostoRC.ToString();

                            // Runs with the @Tipo, @Numero and @Ano parameters already attached to
                            // the command.
                            DataReaderTemp = CMDSQLSelect.ExecuteReader();
                            // With no allocation rows, ResultadosZero is set and no QR text is
                            // produced at all.
                            if (DataReaderTemp.HasRows)
                            {
                                while (DataReaderTemp.Read())
                                {
                                    // DBNull from an unmatched TabIva join becomes "" through
                                    // ToString, so such rows fail every code test and add nothing
                                    // to the blocks.
                                    string Saft_TaxType = DataReaderTemp["Saft_TaxType"].ToString();
                                    string Saft_TaxCode = DataReaderTemp["Saft_TaxCode"].ToString();
                                    string Saft_TaxCountryRegion = DataReaderTemp["Saft_TaxCountryRegion"].ToString();
                                    string MotivoIse = DataReaderTemp["MotivoOficial"].ToString();
                                    int QRCode_EnquadraIvaNaoSuj = MainMod.drint(DataReaderTemp["QRCode_EnquadraIvaNaoSuj"]);

                                    // Amounts come straight from the allocation row; no financial
                                    // discount is applied in this path.
                                    decimal Incidencia_Imposto = MainMod.drdecimal(DataReaderTemp["Incidencia"]);
                                    decimal Montante_Imposto = MainMod.drdecimal(DataReaderTemp["Montante"]);

                                    QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0;

                                    // Unlike the header branch, OUT qualifies here whatever the
                                    // rate. The reason is a concatenation, so it equals a listed
                                    // code only when the joined text is exactly that code, for
                                    // example one reason M99 with the others blank.
                                    if (Saft_TaxType.Equals("NS") ||
                                      (Saft_TaxType.Equals("IVA") && Saft_TaxCode.Equals("OUT") ||
                                      (Saft_TaxType.Equals("IVA") && ((MotivoIse.Equals("M99") || MotivoIse.Equals("M12") || MotivoIse.Equals("M13") || MotivoIse.Equals("M14") || MotivoIse.Equals("M15")) || QRCode_EnquadraIvaNaoSuj == 1))))
                                    {   //Nao Sujeito a Imposto
                                        // Only slot 32 changes here. Slot 34 keeps the tax, unlike
                                        // in the header branch.
                                        ArrValoresQRCode[32] = MainMod.drdecimal(ArrValoresQRCode[32]) + Incidencia_Imposto + Montante_Imposto;
                                    }
                                    else if (Saft_TaxType.Equals("IS"))
                                    {   //Isenção de iva
                                        // Exempt tax goes to slot 33; the base goes to the region
                                        // block and the tax is also added to slot 34 below.
                                        ArrValoresQRCode[33] = MainMod.drdecimal(ArrValoresQRCode[33]) + Montante_Imposto;
                                        for (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                        {
                                            string temp_Saft_Region = (string)ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]];
                                            if (temp_Saft_Region.Equals(Saft_TaxCountryRegion))
                                                break;
                                            else if(temp_Saft_Region.Trim().Length == 0)
                                            {
                                                ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]] = Saft_TaxCountryRegion;
                                                break;
                                            }
                                        }
                                    
                                        // As in the header path, the base is dropped when no block
                                        // is free.
                                        if(QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length)
                                            ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)]) + Incidencia_Imposto;
                                        // In this path slot 34 grows by the IS tax amount, on top
                                        // of the header VAT and stamp duty it was seeded with.
                                        ArrValoresQRCode[34] = MainMod.drdecimal(ArrValoresQRCode[34]) + Montante_Imposto;
                                    }
                                    else
                                    {

                                        for (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                        {
                                            string temp_Saft_Region = (string)ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]];
                                            if (temp_Saft_Region.Equals(Saft_TaxCountryRegion))
                                                break;
                                            else if (temp_Saft_Region.Trim().Length == 0)
                                            {
                                                ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]] = Saft_TaxCountryRegion;
                                                break;
                                            }
                                        }

                                        // Offsets follow the same rule as the header branch: ISE
                                        // at +1, RED at +2/+3, INT at +4/+5, NOR at +6/+7.
                                        if (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length)
                                        { 
                                            if (Saft_TaxCode.Equals("ISE"))
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)]) + Incidencia_Imposto;
                                            else if (Saft_TaxCode.Equals("RED"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 2)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 2)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 3)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 3)]) + Montante_Imposto;
                                            }
                                            else if (Saft_TaxCode.Equals("INT"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 4)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 4)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 5)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 5)]) + Montante_Imposto;
                                            }
                                            else if (Saft_TaxCode.Equals("NOR"))
                                            {
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 6)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 6)]) + Incidencia_Imposto;
                                                ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 7)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 7)]) + Montante_Imposto;
                                            }

                                            // Slot 34 gains the tax amount only when a region
                                            // block was found. With no free block, both the block
                                            // amounts and this addition are skipped.
                                            ArrValoresQRCode[34] = MainMod.drdecimal(ArrValoresQRCode[34]) + Montante_Imposto;
                                        }                                      
                                    }
                                    // Each allocation row's withholding is added to both the total
                                    // in slot 35 and slot 36, whichever tax branch ran. Example:
                                    // header ValorIRS 0 and two rows with 10 and 5 give slot 36 =
                                    // 15.
                                    ArrValoresQRCode[35] = MainMod.drdecimal(ArrValoresQRCode[35]) + MainMod.drdecimal(DataReaderTemp["ValorIRS"]);
                                    ArrValoresQRCode[36] = MainMod.drdecimal(ArrValoresQRCode[36]) + MainMod.drdecimal(DataReaderTemp["ValorIRS"]);

                                }
                            }
                            else
                                ResultadosZero = true;

                            // Closed before the line query reuses the command.
                            DataReaderTemp.Close(); DataReaderTemp.Dispose();
                        }
                        else
                        { // Se a Movto do QRCode for FC,FA considera  TAB CODIGO IVA
                            // Fallback for other types: slot 8 takes the warehouse exemption
                            // classification. The net amount goes to slot 32 when the first slot's
                            // reason is M99, to slot 9 for any other non-blank reason, and nowhere
                            // when the reason is blank.
                            ArrValoresQRCode[8] = SAFT_IvaIseRegiao;

                            if (MotivoIse1.Trim().Length > 0 )
                            {
                                if (MotivoIse1.Equals("M99"))
                                    ArrValoresQRCode[32] = Totais_Empresa_Movto;
                                else
                                    ArrValoresQRCode[9] = Totais_Empresa_Movto;
                            }
                        }
                    }

                    // The line pass runs whenever a line table was chosen, on both the header and
                    // fallback paths. It adds tax rows that have an exemption reason and an empty
                    // TabIVA.
                    if (TabelaLinhas.Length > 0)    //Se a tabela de linhas não estiver vazia
                    {
                        //Avalia após o proprio motivo de iva aplicado
                        StringBuilder SBSqlLinhaMov = new StringBuilder();
                        // There are two query shapes. The MovProduto/HistoricoGuias form reads
                        // IvaTabela and matches tax rows by product code and Identifica; the
                        // movprocessos form reads TabIva and matches by Identifica only.
                        if (!TabelaLinhas.ToLower().Contains("movprocessoslinhas"))
                        {
                            SBSqlLinhaMov.AppendLine("Select MovProduto.IvaTabela, ");
                            SBSqlLinhaMov.AppendLine("TabMotivosIseIva.MotivoOficial as MotivoIse, ImpostosMovProduto.Imposto ");
                            SBSqlLinhaMov.AppendFormat("from {0} as MovProduto With (NoLock) \r\n", TabelaLinhas);
                            // Inner joins mean a line without a matching tax code, tax row or
                            // exemption reason yields no row and adds nothing.
                            SBSqlLinhaMov.AppendLine("Inner Join TabIva With (NoLock) on TabIva.Codigo = MovProduto.IvaTabela");
                            // TabelaImposto may already carry the Log_ prefix, so cancelled
                            // documents read the logged tax rows.
                            SBSqlLinhaMov.AppendFormat("Inner Join {0} as ImpostosMovProduto  With (NoLock) \r\n", TabelaImposto);
                            SBSqlLinhaMov.AppendLine("    on ImpostosMovProduto.Tipo = MovProduto.Tipo");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Numero = MovProduto.Numero");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Ano = MovProduto.Ano");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Produto  = MovProduto.Codigo");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Identifica = MovProduto.Identifica");
                            SBSqlLinhaMov.AppendLine("Inner Join TabMotivosIseIva With (NoLock) on TabMotivosIseIva.Codigo = ImpostosMovProduto.MotivoIseIva");
                            SBSqlLinhaMov.AppendLine("Where MovProduto.Tipo = @Tipo and MovProduto.Numero=@Numero and MovProduto.Ano = @Ano");
                            SBSqlLinhaMov.AppendLine("and ImpostosMovProduto.TabIVA = ''");
                        }
                        else
                        {
                            SBSqlLinhaMov.AppendLine("Select MovProduto.TabIva as IvaTabela, ");
                            SBSqlLinhaMov.AppendLine("TabMotivosIseIva.MotivoOficial as MotivoIse, ImpostosMovProduto.Imposto  ");
                            SBSqlLinhaMov.AppendFormat("from {0} as MovProduto With (NoLock) \r\n", TabelaLinhas);
                            SBSqlLinhaMov.AppendLine("Inner Join TabIva With (NoLock) on TabIva.Codigo = MovProduto.TabIva ");
                            SBSqlLinhaMov.AppendFormat("Inner Join {0} as ImpostosMovProduto  With (NoLock) \r\n", TabelaImposto);
                            SBSqlLinhaMov.AppendLine("    on ImpostosMovProduto.Tipo = MovProduto.Tipo ");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Numero = MovProduto.Numero ");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Ano = MovProduto.Ano ");
                            SBSqlLinhaMov.AppendLine("    and ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                            SBSqlLinhaMov.AppendLine("Inner Join TabMotivosIseIva With (NoLock) on TabMotivosIseIva.Codigo = ImpostosMovProduto.MotivoIseIva ");
                            SBSqlLinhaMov.AppendLine("Where MovProduto.Tipo = @Tipo and MovProduto.Numero= @Numero and MovProduto.Ano = @Ano ");
                            SBSqlLinhaMov.AppendLine("and ImpostosMovProduto.TabIVA = '' ");
                        }

                        CMDSQLSelect.CommandText = SBSqlLinhaMov.ToString();

                        // Reuses the command with the same key parameters. Only the text changes,
                        // so the earlier reader must already be closed.
                        DataReaderTemp = CMDSQLSelect.ExecuteReader();
                        while (DataReaderTemp.Read())
                        {
                            // Reason M99 adds the row's Imposto to slot 32. Any other reason adds
                            // it at offset +1 of the block for the warehouse region, claiming a
                            // free block if needed.
                            if (DataReaderTemp["MotivoIse"].ToString().Equals("M99"))
                                ArrValoresQRCode[32] = MainMod.drdecimal(ArrValoresQRCode[32]) + MainMod.drdecimal(DataReaderTemp["Imposto"]);
                            else
                            {
                                for (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel = 0; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length; QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel++)
                                {
                                    // ToString is used here instead of a cast. Region slots hold
                                    // strings, so both read the same value.
                                    string temp_Saft_Region = ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]].ToString();
                                    if (temp_Saft_Region.Equals(SAFT_IvaIseRegiao))
                                        break;
                                    else if (temp_Saft_Region.Equals(""))
                                    {
                                        ArrValoresQRCode[QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel]] = SAFT_IvaIseRegiao;
                                        break;
                                    }
                                }
                                // Nothing is added when all three blocks already hold other
                                // regions.
                                if (QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel < QrCodeIndiceImpostoIsencaoOuNaoTributavel.Length)
                                    ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)] = MainMod.drdecimal(ArrValoresQRCode[(QrCodeIndiceImpostoIsencaoOuNaoTributavel[QrCodeIndexOrdemAnotarImpostoIsencaoOuNaoTributavel] + 1)]) + MainMod.drdecimal(DataReaderTemp["Imposto"]);
                            }
                        }
                        // The last reader of the method; closing it leaves the connection free for
                        // the caller.
                        DataReaderTemp.Close(); DataReaderTemp.Dispose();
                    }

                    // Output is built only when the header row was found and, on the RC fallback,
                    // at least one allocation row was read.
                    if (!ResultadosZero)
                    {
                        int IndexOrdemAnotarImpostosTipos = 0;
                        bool ConcaretPontoVirgula;
                        // Walks all 40 slots in label order and puts "*" before every written pair
                        // except the first. Example: values x for A and y for B give "A:x*B:y".
                        for (IndexOrdemAnotarImpostosTipos = 0; IndexOrdemAnotarImpostosTipos < ArrEtiquetasQRCode.Length; IndexOrdemAnotarImpostosTipos++)
                        {
                            ConcaretPontoVirgula = false;

                            if (ArrAtributoObrigatorioQRCode[IndexOrdemAnotarImpostosTipos])
                                ConcaretPontoVirgula = true;
                            else
                            {
                                //ArmazenaDecimal Manipular o 0 garantir que os valores dos impostos e montantes estão a zero para depois não porem as etiquetas como opcionais
                                if (ArrValoresQRCode[IndexOrdemAnotarImpostosTipos].GetType() == typeof(decimal) || ArrValoresQRCode[IndexOrdemAnotarImpostosTipos].GetType() == typeof(int))
                                {
                                    // Numeric slots are kept only when non-zero and text slots
                                    // only when non-blank. Doubles and other types fall to the
                                    // text test.
                                    if (MainMod.drdecimal(ArrValoresQRCode[IndexOrdemAnotarImpostosTipos]) != 0)
                                        ConcaretPontoVirgula = true;
                                }
                                else if (ArrValoresQRCode[IndexOrdemAnotarImpostosTipos].ToString().Trim().Length > 0)
                                    ConcaretPontoVirgula = true;
                            }

                            if (ConcaretPontoVirgula)
                            {

                                if (QRDados.Length > 0)
                                    QRDados.Append("*");

                                // Decimals are written with two decimals through FDNum1; ints,
                                // doubles and strings are written with ToString.
                                if (ArrValoresQRCode[IndexOrdemAnotarImpostosTipos].GetType() == typeof(decimal))
                                    QRDados.AppendFormat("{0}:{1}", ArrEtiquetasQRCode[IndexOrdemAnotarImpostosTipos], MainMod.FDNum1(MainMod.drdecimal(ArrValoresQRCode[IndexOrdemAnotarImpostosTipos]), 2));
                                else
                                    QRDados.AppendFormat("{0}:{1}", ArrEtiquetasQRCode[IndexOrdemAnotarImpostosTipos], ArrValoresQRCode[IndexOrdemAnotarImpostosTipos].ToString());
                                
                            }
                        }
                    }

                }

            }

            catch (Exception)
            {
                // throw; rethrows the exception with its original stack trace, so callers see the
                // failing query or Substring call.
                throw;
            }
            
            // Returns "" when the year is before the configured start year, when the header row is
            // missing, or when an RC fallback finds no allocation rows.
            return QRDados.ToString();
        }


    }
}
