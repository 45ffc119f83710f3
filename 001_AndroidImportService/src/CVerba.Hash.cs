/*
 * Computes a signature for one stored document. It chooses the header columns, optional line
 * columns and version-dependent extras to read for the given module, and has BuildSQL turn that
 * list into a query. It then reads the matching rows and joins their values into one bracketed,
 * §-separated text, which it passes to the SHA1 mode of clsEncripta. The order of the
 * AppendCampoToArray calls is the order of the hashed text, so adding, removing or moving a call
 * changes every signature produced. When asked to update, it stores the result in the document's
 * Hash_Elsif column, then calls itself once more with AssinaDocAnulado set, which repeats the work
 * against the Log_ tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    partial class CVerba
    {
        /// <summary>
        /// Tipo, Numero and Ano identify the document and are bound as parameters to both the read
        /// and the update. modulo chooses the tables and fields, VersaoMov chooses which later
        /// fields are included, and GuiaTransp chooses the line table for FC. Update controls
        /// whether the result is written back, and AssinaDocAnulado redirects everything to the
        /// Log_ tables. The return value is the signature computed for the tables this call read.
        /// </summary>
        public static string NewHashElsif(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction trans, string Keyp, string modulo, string Tipo, string Numero, string Ano, bool Update, string VersaoMov, int GuiaTransp, bool AssinaDocAnulado)
        {
            // Accumulates the text that is hashed: header values once, then the line values of
            // every row read, each value wrapped in square brackets.
            StringBuilder stbCampos = new StringBuilder();
            string strSQL = "";
            string strModulo = "";
            // Ordered list of the fields to read. The query columns and the hashed text both
            // follow this order, split into header fields and line fields by the CampoLinhas flag.
            List<udtHashField> HashFields = new List<udtHashField>();
            // Stays empty for modules with no line section (CL, for example), so BuildSQL then
            // receives no ordering clause.
            string strOrderBy = "";
            // Set only for FC and EC. It makes each row read add an extra separator before that
            // row's line values.
            bool blnHasLine = false;

            // FC and CL both sign the client-document header from MovCliente. Of the two, only FC
            // later adds a line section.
            if (modulo.Equals("FC") | modulo.Equals("CL"))
            {
                // This name is used both to build the query and as the table updated at the end.
                // It gets a Log_ prefix when AssinaDocAnulado is true.
                strModulo = "MovCliente";
                // The arguments as this method uses them: the SQL expression, whether the value is
                // an amount, a non-empty date pattern marking a date, whether the field belongs to
                // each line rather than the header, a label, and an alias used only for the count
                // subquery.
                AppendCampoToArray(HashFields, "MovCliente.Tipo", false, "", false, "Tipo", "");
                AppendCampoToArray(HashFields, "MovCliente.Numero", false, "", false, "Número", "");
                AppendCampoToArray(HashFields, "MovCliente.Data", false, "", false, "Data", "");
                AppendCampoToArray(HashFields, "MovCliente.Ano", false, "", false, "Ano", "");
                AppendCampoToArray(HashFields, "MovCliente.Codigo", false, "", false, "Código Cliente", "");
                AppendCampoToArray(HashFields, "MovCliente.Descricao", false, "", false, "Nome Cliente", "");
                AppendCampoToArray(HashFields, "MovCliente.Contribuinte", false, "", false, "NIF", "");
                AppendCampoToArray(HashFields, "MovCliente.Morada", false, "", false, "Morada Faturação", "");
                AppendCampoToArray(HashFields, "MovCliente.Local", false, "", false, "Local Faturação", "");
                AppendCampoToArray(HashFields, "MovCliente.CodPostal", false, "", false, "Cód. Postal Faturação", "");
                AppendCampoToArray(HashFields, "MovCliente.Pais", false, "", false, "País Faturação", "");
                AppendCampoToArray(HashFields, "MovCliente.Afecta", false, "", false, "Af. Cliente", "");
                AppendCampoToArray(HashFields, "MovCliente.Utilizador", false, "", false, "Utilizador", "");
                AppendCampoToArray(HashFields, "MovCliente.Matricula", false, "", false, "Matrícula", "");
                AppendCampoToArray(HashFields, "MovCliente.Carga", false, "", false, "Local de Carga (Composto)", "");
                AppendCampoToArray(HashFields, "MovCliente.Descarga", false, "", false, "Local de Descarga (Composto)", "");
                AppendCampoToArray(HashFields, "MovCliente.NotaCertificacao", false, "", false, "Nota de Certificação", "");
                AppendCampoToArray(HashFields, "MovCliente.VersaoApp", false, "", false, "Versão Registo", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva1", false, "", false, "Tab. IVA 1", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva2", false, "", false, "Tab. IVA 2", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva3", false, "", false, "Tab. IVA 3", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva4", false, "", false, "Tab. IVA 4", "");
                // From here on, amounts and rates carry the amount flag, so they are written
                // through drdecimal and CurToSQL instead of plain ToString.
                AppendCampoToArray(HashFields, "MovCliente.TaxIva1", true, "", false, "% IVA 1", "");
                AppendCampoToArray(HashFields, "MovCliente.TaxIva2", true, "", false, "% IVA 2", "");
                AppendCampoToArray(HashFields, "MovCliente.TaxIva3", true, "", false, "% IVA 3", "");
                AppendCampoToArray(HashFields, "MovCliente.TaxIva4", true, "", false, "% IVA 4", "");
                AppendCampoToArray(HashFields, "MovCliente.Valor1", true, "", false, "Inc. IVA 1", "");
                AppendCampoToArray(HashFields, "MovCliente.Valor2", true, "", false, "Inc. IVA 2", "");
                AppendCampoToArray(HashFields, "MovCliente.Valor3", true, "", false, "Inc. IVA 3", "");
                AppendCampoToArray(HashFields, "MovCliente.Valor4", true, "", false, "Inc. IVA 4", "");
                AppendCampoToArray(HashFields, "MovCliente.Desconto1", true, "", false, "Val. Desconto 1", "");
                AppendCampoToArray(HashFields, "MovCliente.Desconto2", true, "", false, "Val. Desconto 2", "");
                AppendCampoToArray(HashFields, "MovCliente.Desconto3", true, "", false, "Val. Desconto 3", "");
                AppendCampoToArray(HashFields, "MovCliente.Desconto4", true, "", false, "Val. Desconto 4", "");
                AppendCampoToArray(HashFields, "MovCliente.ValIva1", true, "", false, "Val. IVA 1", "");
                AppendCampoToArray(HashFields, "MovCliente.ValIva2", true, "", false, "Val. IVA 2", "");
                AppendCampoToArray(HashFields, "MovCliente.ValIva3", true, "", false, "Val. IVA 3", "");
                AppendCampoToArray(HashFields, "MovCliente.ValIva4", true, "", false, "Val. IVA 4", "");
                AppendCampoToArray(HashFields, "MovCliente.IncidIRS", true, "", false, "Inc. Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovCliente.ValorIRS", true, "", false, "Val. Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovCliente.DescFinPer", true, "", false, "% Desc. Final", "");
                AppendCampoToArray(HashFields, "MovCliente.DescFinVal", true, "", false, "Val. Desc. Final", "");
                AppendCampoToArray(HashFields, "MovCliente.DescontoPP", true, "", false, "Desconto PP", "");
                AppendCampoToArray(HashFields, "MovCliente.DescontoFinanceiroPERC", true, "", false, "% Desc. Financeiro", "");
                AppendCampoToArray(HashFields, "MovCliente.DescontoFinanceiro", true, "", false, "Val. Desc. Financeiro", "");
                AppendCampoToArray(HashFields, "MovCliente.Valor", true, "", false, "Total Ilíquido", "");
                AppendCampoToArray(HashFields, "MovCliente.IVA", true, "", false, "Total IVA", "");
                AppendCampoToArray(HashFields, "MovCliente.Desconto", true, "", false, "Valor Desconto", "");
                AppendCampoToArray(HashFields, "MovCliente.TotalDoc", true, "", false, "Total Documento", "");
                AppendCampoToArray(HashFields, "MovCliente.CondPag", false, "", false, "Cond. Pagamento", "");
                AppendCampoToArray(HashFields, "MovCliente.DataVenc", false, "", false, "Dt. Vencimento", "");
                AppendCampoToArray(HashFields, "MovCliente.PagaComo", false, "", false, "Forma Pag.", "");
                AppendCampoToArray(HashFields, "MovCliente.Observa", false, "", false, "Observações Gerais", "");
                AppendCampoToArray(HashFields, "MovCliente.Cambio", false, "", false, "Câmbio", "");
                AppendCampoToArray(HashFields, "MovCliente.ValCambio", true, "", false, "Val. Câmbio", "");
                // This is the only header field with a date pattern, so DataSys is written as
                // yyyy-MM-ddTHH:mm:ss rather than in the reader's default text form.
                AppendCampoToArray(HashFields, "MovCliente.DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
                AppendCampoToArray(HashFields, "MovCliente.TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
                AppendCampoToArray(HashFields, "MovCliente.AtDocCodeID", false, "", false, "Id. AT", "");
                AppendCampoToArray(HashFields, "MovCliente.TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovCliente.MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovCliente.IvaCaixa_DataVenc", false, "", false, "Dt. Venc. IVA - Reg. Caixa", "");
            }
            else if (modulo.Equals("EC"))
            {
                // Order documents (EC) are read from MovEnc. The list mirrors the 64
                // client-document header fields label for label, so both kinds of document produce
                // text with the same layout.
                strModulo = "MovEnc";
                AppendCampoToArray(HashFields, "MovEnc.Tipo", false, "", false, "Tipo Movimento", "");
                AppendCampoToArray(HashFields, "MovEnc.Numero", false, "", false, "Número", "");
                AppendCampoToArray(HashFields, "MovEnc.Data", false, "", false, "Data", "");
                AppendCampoToArray(HashFields, "MovEnc.Ano", false, "", false, "Ano", "");
                AppendCampoToArray(HashFields, "MovEnc.Codigo", false, "", false, "Código Cliente", "");
                AppendCampoToArray(HashFields, "MovEnc.Descricao", false, "", false, "Nome Cliente", "");
                AppendCampoToArray(HashFields, "MovEnc.Contribuinte", false, "", false, "NIF", "");
                AppendCampoToArray(HashFields, "MovEnc.Morada", false, "", false, "Morada Faturação", "");
                AppendCampoToArray(HashFields, "MovEnc.Local", false, "", false, "Local Faturação", "");
                AppendCampoToArray(HashFields, "MovEnc.CodPostal", false, "", false, "Cód. Postal Faturação", "");
                AppendCampoToArray(HashFields, "MovEnc.Pais", false, "", false, "País Faturação", "");
                // MovEnc has no column for this value, so an empty literal stands in for it and
                // keeps every later value at the same position as in the client list.
                AppendCampoToArray(HashFields, "'' as Afecta", false, "", false, "Af. Cliente", "");
                AppendCampoToArray(HashFields, "MovEnc.Utilizador", false, "", false, "Utilizador", "");
                AppendCampoToArray(HashFields, "'' as Matricula", false, "", false, "Matrícula", "");
                AppendCampoToArray(HashFields, "'' as Carga", false, "", false, "Local de Carga (Composto)", "");
                AppendCampoToArray(HashFields, "'' as Descarga", false, "", false, "Local de Descarga (Composto)", "");
                AppendCampoToArray(HashFields, "MovEnc.NotaCertificacao", false, "", false, "Nota de Certificação", "");
                AppendCampoToArray(HashFields, "MovEnc.VersaoApp", false, "", false, "Versão Registo", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva1", false, "", false, "Tab. IVA 1", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva2", false, "", false, "Tab. IVA 2", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva3", false, "", false, "Tab. IVA 3", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva4", false, "", false, "Tab. IVA 4", "");
                AppendCampoToArray(HashFields, "MovEnc.TaxIva1", true, "", false, "% IVA 1", "");
                AppendCampoToArray(HashFields, "MovEnc.TaxIva2", true, "", false, "% IVA 2", "");
                AppendCampoToArray(HashFields, "MovEnc.TaxIva3", true, "", false, "% IVA 3", "");
                AppendCampoToArray(HashFields, "MovEnc.TaxIva4", true, "", false, "% IVA 4", "");
                AppendCampoToArray(HashFields, "MovEnc.Valor1", true, "", false, "Inc. IVA 1", "");
                AppendCampoToArray(HashFields, "MovEnc.Valor2", true, "", false, "Inc. IVA 2", "");
                AppendCampoToArray(HashFields, "MovEnc.Valor3", true, "", false, "Inc. IVA 3", "");
                AppendCampoToArray(HashFields, "MovEnc.Valor4", true, "", false, "Inc. IVA 4", "");
                AppendCampoToArray(HashFields, "MovEnc.Desconto1", true, "", false, "Val. Desconto 1", "");
                AppendCampoToArray(HashFields, "MovEnc.Desconto2", true, "", false, "Val. Desconto 2", "");
                AppendCampoToArray(HashFields, "MovEnc.Desconto3", true, "", false, "Val. Desconto 3", "");
                AppendCampoToArray(HashFields, "MovEnc.Desconto4", true, "", false, "Val. Desconto 4", "");
                AppendCampoToArray(HashFields, "MovEnc.ValIva1", true, "", false, "Val. IVA 1", "");
                AppendCampoToArray(HashFields, "MovEnc.ValIva2", true, "", false, "Val. IVA 2", "");
                AppendCampoToArray(HashFields, "MovEnc.ValIva3", true, "", false, "Val. IVA 3", "");
                AppendCampoToArray(HashFields, "MovEnc.ValIva4", true, "", false, "Val. IVA 4", "");
                AppendCampoToArray(HashFields, "MovEnc.IncidIRS", true, "", false, "Inc. Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovEnc.ValorIRS", true, "", false, "Val. Ret. Fonte", "");
                // The numeric placeholders keep the amount flag, so they pass through drdecimal
                // and CurToSQL like real amounts.
                AppendCampoToArray(HashFields, "0 as DescFinPer", true, "", false, "% Desc. Final", "");
                AppendCampoToArray(HashFields, "0 as DescFinVal", true, "", false, "Val. Desc. Final", "");
                AppendCampoToArray(HashFields, "0 as DescontoPP", true, "", false, "Desconto PP", "");
                AppendCampoToArray(HashFields, "0 as DescontoFinanceiroPERC", true, "", false, "% Desc. Financeiro", "");
                AppendCampoToArray(HashFields, "0 as DescontoFinanceiro", true, "", false, "Val. Desc. Financeiro", "");
                AppendCampoToArray(HashFields, "MovEnc.Valor", true, "", false, "Total Ilíquido", "");
                AppendCampoToArray(HashFields, "MovEnc.IVA", true, "", false, "Total IVA", "");
                AppendCampoToArray(HashFields, "MovEnc.Desconto", true, "", false, "Valor Desconto", "");
                AppendCampoToArray(HashFields, "MovEnc.TotalDoc", true, "", false, "Total Documento", "");
                AppendCampoToArray(HashFields, "0 as CondPag", false, "", false, "Cond. Pagamento", "");
                AppendCampoToArray(HashFields, "00 as DataVenc", false, "", false, "Dt. Vencimento", "");
                AppendCampoToArray(HashFields, "MovEnc.PagaComo", false, "", false, "Forma Pag.", "");
                AppendCampoToArray(HashFields, "MovEnc.Observa", false, "", false, "Observações Gerais", "");
                AppendCampoToArray(HashFields, "MovEnc.Cambio", false, "", false, "Câmbio", "");
                AppendCampoToArray(HashFields, "MovEnc.ValCambio", true, "", false, "Val. Câmbio", "");
                AppendCampoToArray(HashFields, "MovEnc.DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
                AppendCampoToArray(HashFields, "MovEnc.TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
                AppendCampoToArray(HashFields, "MovEnc.AtDocCodeID", false, "", false, "Id. AT", "");
                AppendCampoToArray(HashFields, "MovEnc.TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovEnc.MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
                AppendCampoToArray(HashFields, "'' as IvaCaixa_DataVenc", false, "", false, "Dt. Venc. IVA - Reg. Caixa", "");
            }
            //Campos comuns adicionados a seguir

            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Data_Inicio,'') as Data_Inicio", false, "", false, "Dt. Ini. de Transporte", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Hora_Inicio,'') as Hora_Inicio", false, "", false, "Hr. Ini. de Transporte", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Data_Fim,'') as Data_Fim", false, "", false, "Dt. Fim de Transporte", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Hora_Fim,'') as Hora_Fim", false, "", false, "Hr. Fim de Transporte", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Data_Recepcao,'') as Data_Recepcao", false, "", false, "Dt. de Receção", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Data_Entrega,'') as Data_Entrega", false, "", false, "Dt. de Entrega", "");

            // The load-address block. Like the transport dates above, IsNull turns a missing
            // DadosTransporte value into empty text inside SQL, so every value still takes one
            // bracketed slot.
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_EntregaID,'') as Carga_EntregaID", false, "", false, "Identificador de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_ArmazemDescricao,'') as Carga_ArmazemDescricao", false, "", false, "Armazém de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Localizacao,'') as Carga_Localizacao", false, "", false, "Localização de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal", false, "", false, "Cód. Postal de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Rua,'') as Carga_Rua", false, "", false, "Rua de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Policia,'') as Carga_Policia", false, "", false, "Nº. Polícia de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada", false, "", false, "Morada de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade", false, "", false, "Localidade de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Distrito,'') as Carga_Distrito", false, "", false, "Distrito de Carga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais", false, "", false, "País de Carga", "");

            // The unload-address block, handled the same way as the load block and kept in the
            // same field order.
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_EntregaID,'') as Descarga_EntregaID", false, "", false, "Identificador de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_ArmazemDescricao,'') as Descarga_ArmazemDescricao", false, "", false, "Armazém de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Localizacao,'') as Descarga_Localizacao", false, "", false, "Localizacação de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal", false, "", false, "Cód. Postal de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Rua,'') as Descarga_Rua", false, "", false, "Rua de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Policia,'') as Descarga_Policia", false, "", false, "Nº. Polícia de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada", false, "", false, "Morada de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade", false, "", false, "Localidade de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Distrito,'') as Descarga_Distrito", false, "", false, "Distrito de Descarga", "");
            AppendCampoToArray(HashFields, "IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais", false, "", false, "País de Descarga", "");

            // VersaoMov is compared as text, which orders fixed-width digit strings numerically:
            // "000100000350" is after "000100000349" and gains NumDocAT, while "000100000349" or
            // earlier does not. Documents recorded with older versions therefore keep signatures
            // computed without this field.
            if (VersaoMov.CompareTo("000100000349") > 0)
            {
                // The owning table is chosen by module to match the header table chosen above.
                if (modulo.Equals("CL") || modulo.Equals("FC"))
                {
                    AppendCampoToArray(HashFields, "MovCliente.NumDocAT", false, "", false, "Número do Documento", "");
                }
                else if (modulo.Equals("FO") || modulo.Equals("FF"))
                {
                    // FO and FF take MovFornece.NumDocAT here. The header blocks above add no
                    // MovFornece fields for them.
                    AppendCampoToArray(HashFields, "MovFornece.NumDocAT", false, "", false, "Número do Documento", "");
                }
                else if (modulo.Equals("EC"))
                {
                    AppendCampoToArray(HashFields, "MovEnc.NumDocAT", false, "", false, "Número do Documento", "");
                }
            }

            // VAT slots 5 and 6 are included only for versions after "000100000428". Each later
            // version threshold must follow the earlier ones so the appended order stays the same
            // for every document of a given version.
            if (VersaoMov.CompareTo("000100000428") > 0)
            {
                if (modulo.Equals("CL") || modulo.Equals("FC"))
                {
                    // These are appended after all earlier header fields, so in the hashed text
                    // the VAT 5 and 6 values come after the unload-address and NumDocAT values,
                    // not beside VAT 1 to 4.
                    AppendCampoToArray(HashFields, "MovCliente.TabIva5", false, "", false, "Tab. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.TabIva6", false, "", false, "Tab. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovCliente.TaxIva5", true, "", false, "% IVA 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.TaxIva6", true, "", false, "% IVA 6", "");
                    AppendCampoToArray(HashFields, "MovCliente.Valor5", true, "", false, "Inc. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.Valor6", true, "", false, "Inc. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovCliente.Desconto5", true, "", false, "Val. Desconto 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.Desconto6", true, "", false, "Val. Desconto 6", "");
                    AppendCampoToArray(HashFields, "MovCliente.ValIva5", true, "", false, "Val. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.ValIva6", true, "", false, "Val. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovCliente.TabIva5MotivoIse", false, "", false, "Motivo Isenção IVA 5", "");
                    AppendCampoToArray(HashFields, "MovCliente.TabIva6MotivoIse", false, "", false, "Motivo Isenção IVA 6", "");
                }
                else if (modulo.Equals("FO") || modulo.Equals("FF"))
                {
                }
                else if (modulo.Equals("EC"))
                {
                    AppendCampoToArray(HashFields, "MovEnc.TabIva5", false, "", false, "Tab. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.TabIva6", false, "", false, "Tab. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovEnc.TaxIva5", true, "", false, "% IVA 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.TaxIva6", true, "", false, "% IVA 6", "");
                    AppendCampoToArray(HashFields, "MovEnc.Valor5", true, "", false, "Inc. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.Valor6", true, "", false, "Inc. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovEnc.Desconto5", true, "", false, "Val. Desconto 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.Desconto6", true, "", false, "Val. Desconto 6", "");
                    AppendCampoToArray(HashFields, "MovEnc.ValIva5", true, "", false, "Val. IVA 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.ValIva6", true, "", false, "Val. IVA 6", "");
                    AppendCampoToArray(HashFields, "MovEnc.TabIva5MotivoIse", false, "", false, "Motivo Isenção IVA 5", "");
                    AppendCampoToArray(HashFields, "MovEnc.TabIva6MotivoIse", false, "", false, "Motivo Isenção IVA 6", "");
                }
            }

            // Only FC and EC add a line section. CL signs its header alone.
            if (modulo.Equals("FC"))
            {
                blnHasLine = true;
                // With GuiaTransp equal to 0 the lines come from MovProduto; any other value reads
                // the same 40 line fields from HistoricoGuias, and GuiaTransp is also passed on to
                // BuildSQL.
                if (GuiaTransp == 0)
                {
                    // The line count is a header field (its line flag is false), so it appears
                    // once, as the last header value, even though it is added here. Its last
                    // argument repeats the subquery alias ContagemPro, and IsNull turns a missing
                    // count into 0.
                    AppendCampoToArray(HashFields, "IsNull((Select Count(NumRegisto) from MovProduto as MPro Where MPro.Tipo = MovCliente.Tipo and MPro.Numero = MovCliente.Numero and MPro.Ano = MovCliente.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                    // From here each field carries the line flag, so it is written once for every
                    // row the query returns.
                    AppendCampoToArray(HashFields, "MovProduto.CliFor", false, "", true, "Tipo Terceiro", "");
                    AppendCampoToArray(HashFields, "MovProduto.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                    AppendCampoToArray(HashFields, "MovProduto.Numero as NumeroPro", false, "", true, "Número", "");
                    AppendCampoToArray(HashFields, "MovProduto.Ano as AnoPro", false, "", true, "Ano", "");
                    AppendCampoToArray(HashFields, "MovProduto.Terceiro", false, "", true, "Terceiro", "");
                    AppendCampoToArray(HashFields, "MovProduto.AfectaStk", false, "", true, "Af. Stocks", "");
                    AppendCampoToArray(HashFields, "MovProduto.Codigo as ProCodigo", false, "", true, "Código Produto", "");
                    AppendCampoToArray(HashFields, "MovProduto.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                    AppendCampoToArray(HashFields, "MovProduto.Unidade", false, "", true, "Unidade", "");
                    AppendCampoToArray(HashFields, "MovProduto.QuantNormal", true, "", true, "Quantidade", "");
                    AppendCampoToArray(HashFields, "MovProduto.Preco", true, "", true, "Preço", "");
                    AppendCampoToArray(HashFields, "MovProduto.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValorIliq", true, "", true, "Valor Ilíquido", "");
                    AppendCampoToArray(HashFields, "MovProduto.DescontoPer1", true, "", true, "% Desc. 1", "");
                    AppendCampoToArray(HashFields, "MovProduto.DescontoPer2", true, "", true, "% Desc. 2", "");
                    AppendCampoToArray(HashFields, "MovProduto.DescontoPer3", true, "", true, "% Desc. 3", "");
                    AppendCampoToArray(HashFields, "MovProduto.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                    AppendCampoToArray(HashFields, "MovProduto.TotalDesconto", true, "", true, "Total Desconto", "");
                    AppendCampoToArray(HashFields, "MovProduto.IvaTabela", false, "", true, "Tab. IVA", "");
                    AppendCampoToArray(HashFields, "MovProduto.IvaTaxa", true, "", true, "Tax. IVA", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValorIva", true, "", true, "Valor IVA", "");
                    AppendCampoToArray(HashFields, "MovProduto.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                    AppendCampoToArray(HashFields, "MovProduto.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                    AppendCampoToArray(HashFields, "MovProduto.DataDisposicao", false, "", true, "Data Disponibilização", "");
                    AppendCampoToArray(HashFields, "MovProduto.ObsLinha", false, "", true, "Obs. Linha", "");
                    // This is the one line field with a date pattern. It is written in the same
                    // fixed timestamp form as the header DataSys.
                    AppendCampoToArray(HashFields, "MovProduto.DataSys as DataSysPro", false, "yyyy-MM-ddTHH:mm:ss", true, "Data Sistema", "");
                    AppendCampoToArray(HashFields, "MovProduto.Identifica", false, "", true, "Id. Registo", "");
                    AppendCampoToArray(HashFields, "MovProduto.IDLinhaEnc", false, "", true, "Id. Linha Encomenda", "");
                    AppendCampoToArray(HashFields, "MovProduto.ChaveDevolucao", false, "", true, "Chave Devolução", "");
                    AppendCampoToArray(HashFields, "MovProduto.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                    AppendCampoToArray(HashFields, "MovProduto.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                    AppendCampoToArray(HashFields, "MovProduto.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                    AppendCampoToArray(HashFields, "IsNull(MovProduto.NumOrdemGuias,'') as NumOrdemGuias", false, "", true, "Ref. Guia Remessa (Nº. Ordem)", "");
                    AppendCampoToArray(HashFields, "IsNull(MovProduto.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
                    AppendCampoToArray(HashFields, "MovProduto.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                    // The hashed text follows row order, so the lines must come back in a stable
                    // order. Here they are ordered by their record number.
                    strOrderBy = "Order By MovProduto.NumRegisto";
                }
                else
                {
                    // Same count, read from HistoricoGuias for the same Tipo, Numero and Ano as
                    // the header.
                    AppendCampoToArray(HashFields, "IsNull((Select Count(NumRegisto) from HistoricoGuias as MPro Where MPro.Tipo = MovCliente.Tipo and MPro.Numero = MovCliente.Numero and MPro.Ano = MovCliente.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                    AppendCampoToArray(HashFields, "HistoricoGuias.CliFor", false, "", true, "Tipo Terceiro", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Numero as NumeroPro", false, "", true, "Número", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Ano as AnoPro", false, "", true, "Ano", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Terceiro", false, "", true, "Terceiro", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.AfectaStk", false, "", true, "Af. Stocks", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Codigo as ProCodigo", false, "", true, "Código Produto", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Unidade", false, "", true, "Unidade", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.QuantNormal", true, "", true, "Quantidade", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Preco", true, "", true, "Preço", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValorIliq", true, "", true, "Valor Ilíquido", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DescontoPer1", true, "", true, "% Desc. 1", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DescontoPer2", true, "", true, "% Desc. 2", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DescontoPer3", true, "", true, "% Desc. 3", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.TotalDesconto", true, "", true, "Total Desconto", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.IvaTabela", false, "", true, "Tab. IVA", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.IvaTaxa", true, "", true, "Tax. IVA", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValorIva", true, "", true, "Valor IVA", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DataDisposicao", false, "", true, "Data Disponibilização", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ObsLinha", false, "", true, "Obs. Linha", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DataSys as DataSysPro", false, "yyyy-MM-ddTHH:mm:ss", true, "Data Sistema", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.Identifica", false, "", true, "Id. Registo", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.IDLinhaEnc", false, "", true, "Id. Linha Encomenda", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.ChaveDevolucao", false, "", true, "Chave Devolução", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                    AppendCampoToArray(HashFields, "IsNull(HistoricoGuias.NumOrdemGuias,'') as NumOrdemGuias", false, "", true, "Ref. Guia Remessa (Nº. Ordem)", "");
                    AppendCampoToArray(HashFields, "IsNull(HistoricoGuias.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
                    AppendCampoToArray(HashFields, "HistoricoGuias.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                    // This ordering plays the same role as the MovProduto one: a fixed line order
                    // keeps the text, and so the signature, repeatable.
                    strOrderBy = "Order By HistoricoGuias.NumRegisto";
                }
            }
            else if (modulo.Equals("EC"))
            {
                blnHasLine = true;
                // Order lines are counted only where Sinal is greater than 0. The With(NoLock)
                // hint lets the count read without waiting on locks held by other work.
                AppendCampoToArray(HashFields, "IsNull((Select Count(NumRegisto) from MovEncLin as MPro With(NoLock) Where MPro.Tipo = MovEnc.Tipo and MPro.Numero = MovEnc.Numero and MPro.Ano = MovEnc.Ano and MPro.Sinal > 0),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                AppendCampoToArray(HashFields, "MovEncLin.CliFor", false, "", true, "Tipo Terceiro", "");
                AppendCampoToArray(HashFields, "MovEncLin.Tipo", false, "", true, "Tipo Movimento", "");
                AppendCampoToArray(HashFields, "MovEncLin.Numero", false, "", true, "Número", "");
                AppendCampoToArray(HashFields, "MovEncLin.Ano as AnoPro", false, "", true, "Ano", "");
                AppendCampoToArray(HashFields, "MovEncLin.Terceiro", false, "", true, "Terceiro", "");
                // As in the header, empty literals stand in for line columns MovEncLin lacks. They
                // keep all 40 line positions aligned with the FC line list.
                AppendCampoToArray(HashFields, "'' as AfectaStk", false, "", true, "Af. Stocks", "");
                AppendCampoToArray(HashFields, "MovEncLin.Codigo as ProCod", false, "", true, "Código Produto", "");
                AppendCampoToArray(HashFields, "MovEncLin.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                AppendCampoToArray(HashFields, "MovEncLin.Unidade", false, "", true, "Unidade", "");
                AppendCampoToArray(HashFields, "MovEncLin.QuantNormal", true, "", true, "Quantidade", "");
                AppendCampoToArray(HashFields, "MovEncLin.Preco", true, "", true, "Preço", "");
                AppendCampoToArray(HashFields, "MovEncLin.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValorIliq", true, "", true, "Valor Ilíquido", "");
                AppendCampoToArray(HashFields, "MovEncLin.DescontoPer1", true, "", true, "% Desc. 1", "");
                AppendCampoToArray(HashFields, "MovEncLin.DescontoPer2", true, "", true, "% Desc. 2", "");
                AppendCampoToArray(HashFields, "MovEncLin.DescontoPer3", true, "", true, "% Desc. 3", "");
                AppendCampoToArray(HashFields, "MovEncLin.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                AppendCampoToArray(HashFields, "MovEncLin.TotalDesconto", true, "", true, "Total Desconto", "");
                AppendCampoToArray(HashFields, "MovEncLin.IvaTabela", false, "", true, "Tab. IVA", "");
                AppendCampoToArray(HashFields, "MovEncLin.IvaTaxa", true, "", true, "Tax. IVA", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValorIva", true, "", true, "Valor IVA", "");
                AppendCampoToArray(HashFields, "MovEncLin.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                AppendCampoToArray(HashFields, "MovEncLin.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                AppendCampoToArray(HashFields, "'' as DataDisposicao", false, "", true, "Data Disponibilização", "");
                AppendCampoToArray(HashFields, "MovEncLin.ObsLinha", false, "", true, "Obs. Linha", "");
                AppendCampoToArray(HashFields, "MovEncLin.DataSys as DataSysPro", false, "yyyy-MM-ddTHH:mm:ss", true, "Data Sistema", "");
                AppendCampoToArray(HashFields, "MovEncLin.Identifica", false, "", true, "Id. Registo", "");
                AppendCampoToArray(HashFields, "'' as IDLinhaEnc", false, "", true, "Id. Linha Encomenda", "");
                AppendCampoToArray(HashFields, "'' as ChaveDevolucao", false, "", true, "Chave Devolução", "");
                AppendCampoToArray(HashFields, "'' as TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                AppendCampoToArray(HashFields, "'' as NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                AppendCampoToArray(HashFields, "'' as DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                AppendCampoToArray(HashFields, "'' as NumOrdemGuias", false, "", true, "Ref. Guia Remessa (Nº. Ordem)", "");
                AppendCampoToArray(HashFields, "'' as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
                AppendCampoToArray(HashFields, "'' as GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                // EC lines are always ordered by MovEncLin.NumRegisto; GuiaTransp has no effect on
                // which line table EC reads.
                strOrderBy = "Order By MovEncLin.NumRegisto";
            }

            // BuildSQL receives the field list, header table, module, GuiaTransp and ordering, and
            // returns the command text that uses the @Tipo, @Numero and @Ano parameters bound
            // below.
            strSQL = BuildSQL(HashFields, strModulo, modulo, GuiaTransp, strOrderBy);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = conn;
            cmd.Transaction = trans;
            // The document key is bound as parameters with lengths 3, 8 and 4 rather than placed
            // in the text. The same values are bound again for the update.
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;

            // For the log copy, the whole statement is upper-cased first, so the case-sensitive
            // Replace calls find the table names however they were written. For example,
            // "MovCliente.Tipo" becomes "MOVCLIENTE.TIPO" and then "Log_MovCliente.TIPO".
            if (AssinaDocAnulado)
            {
                string strTmp = strSQL.ToUpper();
                strTmp = strTmp.Replace("MOVCLIENTE", "Log_MovCliente");
                strTmp = strTmp.Replace("MOVENC", "Log_MovEnc");
                strTmp = strTmp.Replace("MOVPRODUTO", "Log_MovProduto");
                strTmp = strTmp.Replace("MOVENCLIN", "Log_MovEncLin");

                strSQL = strTmp;
                // The update at the end uses strModulo, so prefixing it here sends the write to
                // the matching Log_ table as well.
                strModulo = string.Format("Log_{0}", strModulo);
            }

            cmd.CommandText = strSQL;

            // Marks that the header values have not yet been written. It is raised just before
            // reading, so only the first row adds them.
            bool blnHeaderComplete = false;

            try
            {
                // Set inside the try, immediately before the reader opens. If the query fails, the
                // exception leaves the method before any hash is computed or stored.
                blnHeaderComplete = true;
                System.Data.SqlClient.SqlDataReader rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    if (blnHeaderComplete)
                    {
                        // Header pass, run only for the first row. Because the header comes from a
                        // join, its values repeat on every row, and writing them once keeps the
                        // count of lines from changing the header part.
                        for (int i = 0; i < HashFields.Count; i++)
                        {
                            if (HashFields[i].CampoLinhas == false)
                            {
                                // A separator is added only when text already exists, so the text
                                // never starts with § and single values are joined as [a]§[b].
                                if (stbCampos.Length > 0)
                                {
                                    stbCampos.Append("§");
                                }
                                if (HashFields[i].FormatValue)
                                {
                                    // Amounts are converted with drdecimal and then formatted by
                                    // CurToSQL, so the text does not depend on how the reader
                                    // would render a decimal.
                                    stbCampos.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(rd[HashFields[i].RecordField])));
                                }
                                else if (HashFields[i].FormatDate.Length > 0)
                                {
                                    // The stored date pattern is only tested for being non-empty.
                                    // The output always uses the fixed yyyy-MM-ddTHH:mm:ss form.
                                    stbCampos.AppendFormat("[{0}]", MainMod.drDateTime(rd[HashFields[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                                }
                                else
                                {
                                    // Other values use ToString. A database null read here becomes
                                    // empty text, giving [] in the signature.
                                    stbCampos.AppendFormat("[{0}]", rd[HashFields[i].RecordField].ToString());
                                }
                            }
                        }
                        // Cleared after the first row so that later rows contribute line values
                        // only.
                        blnHeaderComplete = false;
                    }

                    // For modules with lines, every row first adds a §. The first line value then
                    // adds another, because the text is not empty. With header [A]§[B] and two
                    // rows whose lines are [x] and [y], the text becomes [A]§[B]§§[x]§§[y].
                    if (blnHasLine)
                    {
                        stbCampos.Append("§");
                    }

                    // Line pass, run for every row, including the first, in the order the query
                    // returns the rows.
                    for (int i = 0; i < HashFields.Count; i++)
                    {
                        if (HashFields[i].CampoLinhas)
                        {
                            if (stbCampos.Length > 0)
                            {
                                stbCampos.Append("§");
                            }
                            if (HashFields[i].FormatValue)
                            {
                                stbCampos.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(rd[HashFields[i].RecordField])));
                            }
                            else if (HashFields[i].FormatDate.Length > 0)
                            {
                                stbCampos.AppendFormat("[{0}]", MainMod.drDateTime(rd[HashFields[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            else
                            {
                                stbCampos.AppendFormat("[{0}]", rd[HashFields[i].RecordField].ToString());
                            }
                        }
                    }
                }
                // The reader is closed before cmd is reused for the update. A connection cannot
                // run another command while a reader on it is still open unless multiple active
                // result sets are enabled.
                rd.Close();
                rd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // If the query returned no rows, nothing was appended and the text is empty.
            string strHash = stbCampos.ToString();

            EncDec.clsEncripta EncClass = new EncDec.clsEncripta();
            string key = "<hash-key>";
            // The joined text, a fixed key and a fixed number go to the SHA1 mode of clsEncripta.
            // Its result is both what is stored in Hash_Elsif and what this method returns.
            string strHashRes = EncClass.Encripta(EncDec.TipoEnc.SHA1, key, strHash, 475869);

            // Without Update, the method only computes and returns the signature. No table is
            // written and the log copy is not signed.
            if (Update)
            {
                try
                {
                    // The table name comes from strModulo, which is MovCliente, MovEnc or their
                    // Log_ form, and the document key again selects the single row to change.
                    cmd.CommandText = string.Format("Update {0} Set Hash_Elsif=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", strModulo);
                    // The command still holds the read's three parameters. They are cleared and
                    // bound again together with @Hash so that each name is present exactly once.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@Hash", System.Data.SqlDbType.Text).Value = strHashRes;
                    cmd.ExecuteNonQuery();

                    // Preenche a Assinatura de Documentos Anulados
                    if (AssinaDocAnulado == false)
                    {
                        // Signs the log copy by rerunning this method against the Log_ tables with
                        // Update still true. That call arrives with AssinaDocAnulado true, so it
                        // does not call itself again, which limits the recursion to one level. Its
                        // result is discarded, and this call still returns the main table's
                        // signature.
                        NewHashElsif(conn, trans, Keyp, modulo, Tipo, Numero, Ano, true, VersaoMov, GuiaTransp, true);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            // The returned value is the signature of the tables this call read: the main tables
            // normally, or the Log_ tables when AssinaDocAnulado is true.
            return strHashRes;
        }

    }
}
