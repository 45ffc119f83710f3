/*
 * Builds a control string for one document identified by Tipo, Numero and Ano. It assembles an
 * ordered list of column entries covering the module's header table, transport data,
 * version-dependent columns and line table, has BuildSQL_AntesWEFatLine turn that list into a
 * query, and reads the result inside the caller's connection and transaction. Header values from
 * the first row and line values from every row are joined as bracketed, §-terminated text. That
 * text is encrypted with TripleDES through EncDec, optionally written to the header table's
 * Hash_Elsif column, and returned. The order in which entries are appended fixes the order of the
 * text, so reordering any call changes the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EncDec;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Classe auxiliar com funções diversas utilizadas na Euro_Gest_Server_BackOffice
    /// </summary>
    public partial class FenraTroGest
    {
        /// <summary>
        /// Função GeraHashElsif que gera uma string de controlo
        /// </summary>
        public static string GeraHashElsif_AntesWeFatLine(SqlConnection conn, SqlTransaction trans, String Keyp, String modulo, String Tipo, String Numero, String Ano, Boolean Update, Int32 GuiaTransp, String VersaoRegisto)
        {
            // Accumulates the plain text in entry order across every row read; it is never
            // cleared, so all rows of the document feed one string.
            StringBuilder HashNew = new StringBuilder();
            String SQLStr = "";
            // Name of the header table, used by the query builder and by the final UPDATE; only
            // the FC, CL and EC branches below assign it.
            String TabCab = "";
            // Ordered list of entries; each is later read through its CampoLinhas, FormatValue,
            // FormatDate and RecordField members, and its position is its position in the text.
            List<udtHashField> aCampos = new List<udtHashField>();
            // Stays empty for CL and for any module without a line block, so no ORDER BY text is
            // passed to the builder in those cases.
            String Order = "";

            // Constroi string com SQL
            if (modulo.Equals("FC") || modulo.Equals("CL"))
            {
                // FC and CL share MovCliente as header table; modulo is compared with
                // case-sensitive Equals, so "fc" matches no branch and a null modulo throws
                // NullReferenceException here.
                TabCab = "MovCliente";
                // Across all these calls the first flag is set only on amount and rate columns,
                // the format string only on system-date columns, the second flag only on
                // line-table columns, and the last string only on the ContagemPro entries; plain
                // columns such as Data go through Convert.ToString later and so take the current
                // culture's rendering.
                AppendCampoToArray(aCampos, "MovCliente.Tipo", false, "", false, "Tipo", "");
                AppendCampoToArray(aCampos, "MovCliente.Numero", false, "", false, "Número", "");
                AppendCampoToArray(aCampos, "MovCliente.Data", false, "", false, "Data", "");
                AppendCampoToArray(aCampos, "MovCliente.Ano", false, "", false, "Ano", "");
                AppendCampoToArray(aCampos, "MovCliente.Codigo", false, "", false, "Código Cliente", "");
                AppendCampoToArray(aCampos, "MovCliente.Descricao", false, "", false, "Nome Cliente", "");
                AppendCampoToArray(aCampos, "MovCliente.Contribuinte", false, "", false, "NIF", "");
                AppendCampoToArray(aCampos, "MovCliente.Morada", false, "", false, "Morada Faturação", "");
                AppendCampoToArray(aCampos, "MovCliente.Local", false, "", false, "Local Faturação", "");
                AppendCampoToArray(aCampos, "MovCliente.CodPostal", false, "", false, "Cód. Postal Faturação", "");
                AppendCampoToArray(aCampos, "MovCliente.Pais", false, "", false, "País Faturação", "");
                AppendCampoToArray(aCampos, "MovCliente.Afecta", false, "", false, "Af. Cliente", "");
                AppendCampoToArray(aCampos, "MovCliente.Modulo", false, "", false, "Módulo", "");
                AppendCampoToArray(aCampos, "MovCliente.Utilizador", false, "", false, "Utilizador", "");
                AppendCampoToArray(aCampos, "MovCliente.Armazem", false, "", false, "Armazém", "");
                AppendCampoToArray(aCampos, "MovCliente.Matricula", false, "", false, "Matrícula", "");
                AppendCampoToArray(aCampos, "MovCliente.Carga", false, "", false, "Local de Carga (Composto)", "");
                AppendCampoToArray(aCampos, "MovCliente.Descarga", false, "", false, "Local de Descarga (Composto)", "");
                AppendCampoToArray(aCampos, "MovCliente.NotaCertificacao", false, "", false, "Nota de Certificação", "");
                AppendCampoToArray(aCampos, "MovCliente.VersaoApp", false, "", false, "Versão Registo", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva1", false, "", false, "Tab. IVA 1", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva2", false, "", false, "Tab. IVA 2", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva3", false, "", false, "Tab. IVA 3", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva4", false, "", false, "Tab. IVA 4", "");
                // From here the first flag is true, so rates, bases, discounts and totals are read
                // through the numeric path rather than as plain text.
                AppendCampoToArray(aCampos, "MovCliente.TaxIva1", true, "", false, "% IVA 1", "");
                AppendCampoToArray(aCampos, "MovCliente.TaxIva2", true, "", false, "% IVA 2", "");
                AppendCampoToArray(aCampos, "MovCliente.TaxIva3", true, "", false, "% IVA 3", "");
                AppendCampoToArray(aCampos, "MovCliente.TaxIva4", true, "", false, "% IVA 4", "");
                AppendCampoToArray(aCampos, "MovCliente.Valor1", true, "", false, "Inc. IVA 1", "");
                AppendCampoToArray(aCampos, "MovCliente.Valor2", true, "", false, "Inc. IVA 2", "");
                AppendCampoToArray(aCampos, "MovCliente.Valor3", true, "", false, "Inc. IVA 3", "");
                AppendCampoToArray(aCampos, "MovCliente.Valor4", true, "", false, "Inc. IVA 4", "");
                AppendCampoToArray(aCampos, "MovCliente.Desconto1", true, "", false, "Val. Desconto 1", "");
                AppendCampoToArray(aCampos, "MovCliente.Desconto2", true, "", false, "Val. Desconto 2", "");
                AppendCampoToArray(aCampos, "MovCliente.Desconto3", true, "", false, "Val. Desconto 3", "");
                AppendCampoToArray(aCampos, "MovCliente.Desconto4", true, "", false, "Val. Desconto 4", "");
                AppendCampoToArray(aCampos, "MovCliente.ValIva1", true, "", false, "Val. IVA 1", "");
                AppendCampoToArray(aCampos, "MovCliente.ValIva2", true, "", false, "Val. IVA 2", "");
                AppendCampoToArray(aCampos, "MovCliente.ValIva3", true, "", false, "Val. IVA 3", "");
                AppendCampoToArray(aCampos, "MovCliente.ValIva4", true, "", false, "Val. IVA 4", "");
                AppendCampoToArray(aCampos, "MovCliente.IncidIRS", true, "", false, "Inc. Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovCliente.ValorIRS", true, "", false, "Val. Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovCliente.DescFinPer", true, "", false, "% Desc. Final", "");
                AppendCampoToArray(aCampos, "MovCliente.DescFinVal", true, "", false, "Val. Desc. Final", "");
                AppendCampoToArray(aCampos, "MovCliente.DescontoPP", true, "", false, "Desconto PP", "");
                AppendCampoToArray(aCampos, "MovCliente.DescontoFinanceiroPERC", true, "", false, "% Desc. Financeiro", "");
                AppendCampoToArray(aCampos, "MovCliente.DescontoFinanceiro", true, "", false, "Val. Desc. Financeiro", "");
                AppendCampoToArray(aCampos, "MovCliente.Valor", true, "", false, "Total Ilíquido", "");
                AppendCampoToArray(aCampos, "MovCliente.IVA", true, "", false, "Total IVA", "");
                AppendCampoToArray(aCampos, "MovCliente.Desconto", true, "", false, "Valor Desconto", "");
                AppendCampoToArray(aCampos, "MovCliente.TotalDoc", true, "", false, "Total Documento", "");
                AppendCampoToArray(aCampos, "MovCliente.Juro", true, "", false, "Juro", "");
                AppendCampoToArray(aCampos, "MovCliente.ImpSelo", true, "", false, "Imp.Selo", "");
                // Payment condition and due date are plain entries, so DataVenc is rendered by
                // Convert.ToString, not by the fixed ISO pattern used for DataSys.
                AppendCampoToArray(aCampos, "MovCliente.CondPag", false, "", false, "Cond. Pagamento", "");
                AppendCampoToArray(aCampos, "MovCliente.DataVenc", false, "", false, "Dt. Vencimento", "");
                AppendCampoToArray(aCampos, "MovCliente.PagaComo", false, "", false, "Forma Pag.", "");
                AppendCampoToArray(aCampos, "MovCliente.Observa", false, "", false, "Observações Gerais", "");
                AppendCampoToArray(aCampos, "MovCliente.Cambio", false, "", false, "Câmbio", "");
                AppendCampoToArray(aCampos, "MovCliente.ValCambio", true, "", false, "Val. Câmbio", "");
                // The non-empty format string sends this column down the date path, which renders
                // it with the fixed yyyy-MM-ddTHH:mm:ss pattern independent of culture.
                AppendCampoToArray(aCampos, "MovCliente.DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
                AppendCampoToArray(aCampos, "MovCliente.TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
                AppendCampoToArray(aCampos, "MovCliente.AtDocCodeID", false, "", false, "Id. AT", "");
                AppendCampoToArray(aCampos, "MovCliente.TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovCliente.MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
                // Last fixed MovCliente header entry; entries added by the transport and version
                // blocks follow it in the text.
                AppendCampoToArray(aCampos, "MovCliente.IvaCaixa_DataVenc", false, "", false, "Dt. Venc. IVA - Reg. Caixa", "");
            }
            else if (modulo.Equals("EC"))
            {
                // EC documents use MovProcessos as header table and, unlike FC and CL, get no
                // transport columns.
                TabCab = "MovProcessos";
                AppendCampoToArray(aCampos, "MovProcessos.Tipo", false, "", false, "Tipo Movimento", "");
                AppendCampoToArray(aCampos, "MovProcessos.Numero", false, "", false, "Número", "");
                AppendCampoToArray(aCampos, "MovProcessos.Data", false, "", false, "Data", "");
                AppendCampoToArray(aCampos, "MovProcessos.Entidade", false, "", false, "Entidade", "");
                AppendCampoToArray(aCampos, "MovProcessos.Descricao", false, "", false, "Nome Cliente", "");
                AppendCampoToArray(aCampos, "MovProcessos.Morada", false, "", false, "Morada ", "");
                AppendCampoToArray(aCampos, "MovProcessos.Localidade", false, "", false, "Local ", "");
                AppendCampoToArray(aCampos, "MovProcessos.CodPostal", false, "", false, "Cód. Postal ", "");
                AppendCampoToArray(aCampos, "MovProcessos.Pais", false, "", false, "País ", "");
                AppendCampoToArray(aCampos, "MovProcessos.Deferencia", false, "", false, "Deferência", "");
                AppendCampoToArray(aCampos, "MovProcessos.Contribuinte", false, "", false, "NIF", "");
                AppendCampoToArray(aCampos, "MovProcessos.Valor", true, "", false, "Total Ilíquido", "");
                AppendCampoToArray(aCampos, "MovProcessos.IVA", true, "", false, "Total IVA", "");
                AppendCampoToArray(aCampos, "MovProcessos.Desconto", true, "", false, "Valor Desconto", "");
                AppendCampoToArray(aCampos, "MovProcessos.TotalDoc", true, "", false, "Total Documento", "");
                AppendCampoToArray(aCampos, "MovProcessos.Valor1", true, "", false, "Inc. IVA 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.Valor2", true, "", false, "Inc. IVA 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.Valor3", true, "", false, "Inc. IVA 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.Valor4", true, "", false, "Inc. IVA 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.Desconto1", true, "", false, "Val. Desconto 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.Desconto2", true, "", false, "Val. Desconto 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.Desconto3", true, "", false, "Val. Desconto 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.Desconto4", true, "", false, "Val. Desconto 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.ValIva1", true, "", false, "Val. IVA 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.ValIva2", true, "", false, "Val. IVA 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.ValIva3", true, "", false, "Val. IVA 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.ValIva4", true, "", false, "Val. IVA 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.TaxIva1", true, "", false, "% IVA 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.TaxIva2", true, "", false, "% IVA 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.TaxIva3", true, "", false, "% IVA 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.TaxIva4", true, "", false, "% IVA 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva1", false, "", false, "Tab. IVA 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva2", false, "", false, "Tab. IVA 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva3", false, "", false, "Tab. IVA 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva4", false, "", false, "Tab. IVA 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.ObservaExt", false, "", false, "Observações Ext.", "");
                AppendCampoToArray(aCampos, "MovProcessos.Observa", false, "", false, "Observações", "");
                AppendCampoToArray(aCampos, "MovProcessos.Armazem", false, "", false, "Armazém", "");
                // The alias gives this result column a name distinct from the line table's
                // IncidIRS and ValorIRS, which the EC line block aliases as ProValIncIRS and
                // ProValIRS.
                AppendCampoToArray(aCampos, "MovProcessos.IncidIRS as IncidIRSMProc", true, "", false, "Incid. IRS", "");
                AppendCampoToArray(aCampos, "MovProcessos.ValorIRS as ValorIRSMProc", true, "", false, "Valor IRS", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
                AppendCampoToArray(aCampos, "MovProcessos.TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
                AppendCampoToArray(aCampos, "MovProcessos.SujeitoPassivo", true, "", false, "Suj.Passivo", "");
                AppendCampoToArray(aCampos, "MovProcessos.TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovProcessos.MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
                // Aliased so the header CAE value has its own column name in the combined result.
                AppendCampoToArray(aCampos, "MovProcessos.CAEEmpresa as CAEEmpresaMovProc", false, "", false, "CAE", "");
                AppendCampoToArray(aCampos, "MovProcessos.Utilizador", false, "", false, "Utilizador", "");
                // Both system dates in this block carry the format string, so both use the date
                // path; Estado_DataSys below does the same.
                AppendCampoToArray(aCampos, "MovProcessos.DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
                AppendCampoToArray(aCampos, "MovProcessos.Estado", false, "", false, "Estado", "");
                AppendCampoToArray(aCampos, "MovProcessos.Estado_DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
                AppendCampoToArray(aCampos, "MovProcessos.Estado_Motivo", false, "", false, "Motivo", "");
                AppendCampoToArray(aCampos, "MovProcessos.Estado_Utilizador", false, "", false, "Utilizador", "");
                // The row's current HashControl value is itself part of the EC text, so changing
                // that column changes the computed result.
                AppendCampoToArray(aCampos, "MovProcessos.HashControl", false, "", false, "Hash Control", "");
                AppendCampoToArray(aCampos, "MovProcessos.NotaCertificacao", false, "", false, "Nota de Certificação", "");
                // Last fixed MovProcessos entry; version-dependent entries and line entries
                // follow.
                AppendCampoToArray(aCampos, "MovProcessos.VersaoApp", false, "", false, "Versão Registo", "");
            }

            // Transport columns are appended for every module other than EC, including FO and FF,
            // which have no header block in this method.
            if (!modulo.Equals("EC"))
            {
                // IsNull turns a NULL column into an empty string inside the query, so the text
                // gets "[]" rather than depending on how a NULL is converted client-side.
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Data_Inicio,'') as Data_Inicio", false, "", false, "Dt. Ini. de Transporte", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Hora_Inicio,'') as Hora_Inicio", false, "", false, "Hr. Ini. de Transporte", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Data_Fim,'') as Data_Fim", false, "", false, "Dt. Fim de Transporte", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Hora_Fim,'') as Hora_Fim", false, "", false, "Hr. Fim de Transporte", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Data_Recepcao,'') as Data_Recepcao", false, "", false, "Dt. de Receção", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Data_Entrega,'') as Data_Entrega", false, "", false, "Dt. de Entrega", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_EntregaID,'') as Carga_EntregaID", false, "", false, "Identificador de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Armazem,'') as Carga_Armazem", false, "", false, "Armazém de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_ArmazemDescricao,'') as Carga_ArmazemDescricao", false, "", false, "Armazém de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Localizacao,'') as Carga_Localizacao", false, "", false, "Localização de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal", false, "", false, "Cód. Postal de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Rua,'') as Carga_Rua", false, "", false, "Rua de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Policia,'') as Carga_Policia", false, "", false, "Nº. Polícia de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada", false, "", false, "Morada de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade", false, "", false, "Localidade de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Distrito,'') as Carga_Distrito", false, "", false, "Distrito de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais", false, "", false, "País de Carga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_EntregaID,'') as Descarga_EntregaID", false, "", false, "Identificador de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Armazem,'') as Descarga_Armazem", false, "", false, "Armazém de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_ArmazemDescricao,'') as Descarga_ArmazemDescricao", false, "", false, "Armazém de Descarga", "");
                // The label text is not read anywhere in this method, so it has no effect on the
                // computed string.
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Localizacao,'') as Descarga_Localizacao", false, "", false, "Localizacação de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal", false, "", false, "Cód. Postal de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Rua,'') as Descarga_Rua", false, "", false, "Rua de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Policia,'') as Descarga_Policia", false, "", false, "Nº. Polícia de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada", false, "", false, "Morada de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade", false, "", false, "Localidade de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Distrito,'') as Descarga_Distrito", false, "", false, "Distrito de Descarga", "");
                AppendCampoToArray(aCampos, "IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais", false, "", false, "País de Descarga", "");
            }

            // 000400000475: Introdução de campos NumDocAT (MovCliente/MovFornece/MovProcessos)
            if (VersaoRegisto.CompareTo("000400000475") >= 0)
            {
                // VersaoRegisto is compared as a string with CompareTo, so it must be a
                // zero-padded twelve-digit value for the order to match the numbers:
                // "000400000500" is at or above "000400000475" and adds NumDocAT, "000400000474"
                // does not, while an unpadded "400000475" compares greater because "4" sorts after
                // "0"; a null VersaoRegisto throws here.
                if (modulo.Equals("CL") || modulo.Equals("FC"))
                {
                    AppendCampoToArray(aCampos, "MovCliente.NumDocAT", false, "", false, "Número do Documento", "");
                }
                else if (modulo.Equals("FO") || modulo.Equals("FF"))
                {
                    // FO and FF only gain MovFornece.NumDocAT here; it is the single MovFornece
                    // entry in this method.
                    AppendCampoToArray(aCampos, "MovFornece.NumDocAT", false, "", false, "Número do Documento", "");
                }
                else if (modulo.Equals("EC"))
                {
                    // Added after the transport block, so in newer records the document number
                    // sits after all fixed header columns in the text.
                    AppendCampoToArray(aCampos, "MovProcessos.NumDocAT", false, "", false, "Número do Documento", "");
                }
            }

            // 000400000542: Introdução de campos MovCliente 5 e 6
            if (VersaoRegisto.CompareTo("000400000542") >= 0)
            {
                // A second version gate adds the fifth and sixth tax brackets; passing an older
                // VersaoRegisto reproduces the shorter field list, and for newer versions these
                // values land after NumDocAT.
                if (modulo.Equals("CL") || modulo.Equals("FC"))
                {
                    // MovCliente order here is table, rate, base, discount, VAT value, exemption
                    // reason, which differs from the order of the first four brackets above; the
                    // text follows this order exactly.
                    AppendCampoToArray(aCampos, "MovCliente.TabIva5", false, "", false, "Tab. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.TabIva6", false, "", false, "Tab. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovCliente.TaxIva5", true, "", false, "% IVA 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.TaxIva6", true, "", false, "% IVA 6", "");
                    AppendCampoToArray(aCampos, "MovCliente.Valor5", true, "", false, "Inc. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.Valor6", true, "", false, "Inc. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovCliente.Desconto5", true, "", false, "Val. Desconto 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.Desconto6", true, "", false, "Val. Desconto 6", "");
                    AppendCampoToArray(aCampos, "MovCliente.ValIva5", true, "", false, "Val. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.ValIva6", true, "", false, "Val. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovCliente.TabIva5MotivoIse", false, "", false, "Motivo Isenção IVA 5", "");
                    AppendCampoToArray(aCampos, "MovCliente.TabIva6MotivoIse", false, "", false, "Motivo Isenção IVA 6", "");
                }
                else if (!modulo.Equals("FO") && !modulo.Equals("FF") && modulo.Equals("EC"))
                {
                    // Only EC reaches this branch, since the extra FO and FF tests are already
                    // false whenever modulo equals "EC"; FO and FF add nothing for this version.
                    AppendCampoToArray(aCampos, "MovProcessos.Valor5", true, "", false, "Inc. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.Valor6", true, "", false, "Inc. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovProcessos.Desconto5", true, "", false, "Val. Desconto 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.Desconto6", true, "", false, "Val. Desconto 6", "");
                    AppendCampoToArray(aCampos, "MovProcessos.ValIva5", true, "", false, "Val. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.ValIva6", true, "", false, "Val. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TaxIva5", true, "", false, "% IVA 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TaxIva6", true, "", false, "% IVA 6", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TabIva5", false, "", false, "Tab. IVA 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TabIva6", false, "", false, "Tab. IVA 6", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TabIva5MotivoIse", false, "", false, "Motivo Isenção IVA 5", "");
                    AppendCampoToArray(aCampos, "MovProcessos.TabIva6MotivoIse", false, "", false, "Motivo Isenção IVA 6", "");
                }
            }

            // Se for de linhas ficam associados os campos seguintes:
            if (modulo.Equals("EC"))
            {
                // Counts the document's line rows with the same Tipo, Numero and Ano; the second
                // flag is false, so the count is part of the header portion, and the final
                // argument names the column it is read back by.
                AppendCampoToArray(aCampos, "IsNull((Select Count(NumRegisto) from MovProcessosLinhas as MPro with(nolock) Where MPro.Tipo = MovProcessos.Tipo and MPro.Numero = MovProcessos.Numero and MPro.Ano = MovProcessos.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                // From here the second flag is true: these values are written once for every row
                // returned, after the header portion.
                AppendCampoToArray(aCampos, "MovProcessosLinhas.Produto as ProCodigo", false, "", true, "Código Produto", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.Unidade", false, "", true, "Unidade", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ObsLinha", false, "", true, "Obs. Linha", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.Preco", true, "", true, "Preço", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.Quantidade", true, "", true, "Quantidade", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValorIliquido", true, "", true, "Valor Ilíquido", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValorDesconto", true, "", true, "Total Desconto", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValorIva", true, "", true, "Total Desconto", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.TabIva", false, "", true, "Tab. IVA", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.TaxaIva", true, "", true, "Tax. IVA", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.DescontoPer1", true, "", true, "% Desc. 1", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.DescontoPer2", true, "", true, "% Desc. 2", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.DescontoPer3", true, "", true, "% Desc. 3", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovProcessosLinhas.IncidIRS as ProValIncIRS", true, "", true, "Incid. Ret. Fonte", "");
                // Aliased so the line value is read separately from the header's IncidIRS and
                // ValorIRS aliases.
                AppendCampoToArray(aCampos, "MovProcessosLinhas.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");

                // Ordering by NumRegisto fixes the sequence of line segments; without an ORDER BY
                // the server may return rows in any order and the same document could produce
                // different text.
                Order = "Order By MovProcessosLinhas.NumRegisto";
            }
            else if (modulo.Equals("FC") && GuiaTransp == 0)
            {
                // Invoices with GuiaTransp equal to 0 take their lines from MovProduto; any other
                // value, negative included, uses HistoricoGuias in the next branch.
                AppendCampoToArray(aCampos, "IsNull((Select Count(NumRegisto) from MovProduto as MPro with(nolock) Where MPro.Tipo = MovCliente.Tipo and MPro.Numero = MovCliente.Numero and MPro.Ano = MovCliente.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                // Line key columns are aliased with a Pro suffix so they do not share a name with
                // the header's Tipo, Numero, Data and Ano columns.
                AppendCampoToArray(aCampos, "MovProduto.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                AppendCampoToArray(aCampos, "MovProduto.Numero as NumeroPro", false, "", true, "Número", "");
                AppendCampoToArray(aCampos, "MovProduto.Data as DataPro", false, "", true, "Data", "");
                AppendCampoToArray(aCampos, "MovProduto.Ano as AnoPro", false, "", true, "Ano", "");
                AppendCampoToArray(aCampos, "MovProduto.Codigo as ProCodigo", false, "", true, "Código Produto", "");
                AppendCampoToArray(aCampos, "MovProduto.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                AppendCampoToArray(aCampos, "MovProduto.Preco", true, "", true, "Preço", "");
                AppendCampoToArray(aCampos, "MovProduto.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                AppendCampoToArray(aCampos, "MovProduto.QuantNormal", true, "", true, "Quantidade", "");
                AppendCampoToArray(aCampos, "MovProduto.IvaTabela", false, "", true, "Tab. IVA", "");
                AppendCampoToArray(aCampos, "MovProduto.IvaTaxa", true, "", true, "Tax. IVA", "");
                AppendCampoToArray(aCampos, "MovProduto.ValorIva", true, "", true, "Valor IVA", "");
                AppendCampoToArray(aCampos, "MovProduto.DescontoPer1", true, "", true, "% Desc. 1", "");
                AppendCampoToArray(aCampos, "MovProduto.DescontoPer2", true, "", true, "% Desc. 2", "");
                AppendCampoToArray(aCampos, "MovProduto.DescontoPer3", true, "", true, "% Desc. 3", "");
                AppendCampoToArray(aCampos, "MovProduto.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                AppendCampoToArray(aCampos, "MovProduto.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                AppendCampoToArray(aCampos, "MovProduto.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                AppendCampoToArray(aCampos, "MovProduto.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                AppendCampoToArray(aCampos, "MovProduto.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                AppendCampoToArray(aCampos, "MovProduto.TotalDesconto", true, "", true, "Total Desconto", "");
                AppendCampoToArray(aCampos, "MovProduto.Terceiro", false, "", true, "Terceiro", "");
                AppendCampoToArray(aCampos, "MovProduto.Unidade", false, "", true, "Unidade", "");
                AppendCampoToArray(aCampos, "MovProduto.AfectaStk", false, "", true, "Af. Stocks", "");
                AppendCampoToArray(aCampos, "MovProduto.Armazem as ArmPro", false, "", true, "Armazém", "");
                AppendCampoToArray(aCampos, "MovProduto.ValorIliq", true, "", true, "Valor Ilíquido", "");
                AppendCampoToArray(aCampos, "MovProduto.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                // Aliased ProValIRS, the same name the EC block uses, so line withholding values
                // are read under one alias whatever the source table.
                AppendCampoToArray(aCampos, "MovProduto.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                AppendCampoToArray(aCampos, "MovProduto.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                AppendCampoToArray(aCampos, "MovProduto.DataDisposicao", false, "", true, "Data Disponibilização", "");
                AppendCampoToArray(aCampos, "MovProduto.ChaveDevolucao", false, "", true, "Chave Devolução", "");
                AppendCampoToArray(aCampos, "MovProduto.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                AppendCampoToArray(aCampos, "MovProduto.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                AppendCampoToArray(aCampos, "MovProduto.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                AppendCampoToArray(aCampos, "MovProduto.TipoEncomenda", false, "", true, "Tipo Encomenda", "");
                AppendCampoToArray(aCampos, "MovProduto.NumEncomenda", false, "", true, "Num. Encomenda", "");
                AppendCampoToArray(aCampos, "MovProduto.ObsLinha", false, "", true, "Obs. Linha", "");
                AppendCampoToArray(aCampos, "MovProduto.Identifica", false, "", true, "Id. Registo", "");
                // IsNull maps a missing related-product id to an empty string in the query itself.
                AppendCampoToArray(aCampos, "IsNull(MovProduto.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");

                // Same ordering rule as the EC branch, keyed on MovProduto.NumRegisto.
                Order = "Order By MovProduto.NumRegisto";
            }
            else if (modulo.Equals("FC") && GuiaTransp != 0)
            {
                // HistoricoGuias entries mirror the MovProduto list column for column, with the
                // same aliases and flags, so both sources produce text with the same layout.
                AppendCampoToArray(aCampos, "IsNull((Select Count(NumRegisto) from HistoricoGuias as MPro with (nolock) Where MPro.Tipo = MovCliente.Tipo and MPro.Numero = MovCliente.Numero and MPro.Ano = MovCliente.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                AppendCampoToArray(aCampos, "HistoricoGuias.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Numero as NumeroPro", false, "", true, "Número", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Data as DataPro", false, "", true, "Data", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Ano as AnoPro", false, "", true, "Ano", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Codigo as ProCodigo", false, "", true, "Código Produto", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Preco", true, "", true, "Preço", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.QuantNormal", true, "", true, "Quantidade", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.IvaTabela", false, "", true, "Tab. IVA", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.IvaTaxa", true, "", true, "Tax. IVA", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValorIva", true, "", true, "Valor IVA", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DescontoPer1", true, "", true, "% Desc. 1", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DescontoPer2", true, "", true, "% Desc. 2", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DescontoPer3", true, "", true, "% Desc. 3", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.TotalDesconto", true, "", true, "Total Desconto", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Terceiro", false, "", true, "Terceiro", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Unidade", false, "", true, "Unidade", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.AfectaStk", false, "", true, "Af. Stocks", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Armazem as ArmPro", false, "", true, "Armazém", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValorIliq", true, "", true, "Valor Ilíquido", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DataDisposicao", false, "", true, "Data Disponibilização", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ChaveDevolucao", false, "", true, "Chave Devolução", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.TipoEncomenda", false, "", true, "Tipo Encomenda", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.NumEncomenda", false, "", true, "Num. Encomenda", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.ObsLinha", false, "", true, "Obs. Linha", "");
                AppendCampoToArray(aCampos, "HistoricoGuias.Identifica", false, "", true, "Id. Registo", "");
                AppendCampoToArray(aCampos, "IsNull(HistoricoGuias.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");

                // Stable line order for the HistoricoGuias source, as for the other line tables.
                Order = "Order By HistoricoGuias.NumRegisto";
            }
            else if (modulo.Equals("CL"))
            {
                // CL gets a constant zero as its line count and no line entries or ordering, so
                // its text holds only the header portion.
                AppendCampoToArray(aCampos, "(Select 0 ) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
            }
            // The builder receives the complete list; its query must expose a column for every
            // entry's RecordField and bind @Tipo, @Numero and @Ano, because the reader and
            // parameters below depend on both.
            SQLStr = BuildSQL_AntesWEFatLine(aCampos, TabCab, modulo, GuiaTransp, Order);

            SqlCommand cmdSel = new SqlCommand();
            // The command is bound to the caller's connection and transaction; SqlClient rejects a
            // command without the pending transaction on such a connection, and reading inside it
            // also sees the caller's uncommitted rows.
            cmdSel.Connection = conn;
            cmdSel.Transaction = trans;

            // The three key values are passed as parameters, typed VarChar with sizes 10, 10 and
            // 4.
            cmdSel.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
            cmdSel.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
            cmdSel.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmdSel.CommandText = SQLStr;

            Boolean PrimLinha;

            // MovCliente
            try
            {
                // Each row carries the header columns, so this flag makes the header portion be
                // written once, from the first row only.
                PrimLinha = true;
                // If the query returns no rows the loop never runs and HashNew stays empty; that
                // empty text still goes through encryption and, when requested, the UPDATE.
                SqlDataReader dr = cmdSel.ExecuteReader();
                while (dr.Read())
                {
                    if (PrimLinha)
                    {
                        // Walks the whole list in append order and skips line entries, so header
                        // values appear in exactly the order they were added above.
                        for (Int32 i = 0; i < aCampos.Count; i++)
                        {
                            if (aCampos[i].CampoLinhas == false)
                            {
                                // Formatar de forma diferente (ver site internacional da AT)
                                if (aCampos[i].FormatValue == true)
                                {
                                    // Numeric entries are converted by MainMod.drdecimal and then
                                    // rendered by MainMod.CurToSQL, so amount formatting comes
                                    // from those shared helpers rather than from this method.
                                    HashNew.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(dr[aCampos[i].RecordField])));
                                }
                                else if (aCampos[i].FormatDate.Length > 0)
                                {
                                    // Any non-empty format string selects this path, but the value
                                    // is always rendered with the fixed pattern here, whatever the
                                    // entry's own format text holds.
                                    HashNew.AppendFormat("[{0}]", (MainMod.drDateTime(dr[aCampos[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss")));
                                }
                                else
                                {
                                    // Plain entries use Convert.ToString, which yields an empty
                                    // string for DBNull and uses the current culture for dates and
                                    // numbers; the reader indexer throws IndexOutOfRangeException
                                    // if RecordField names no column.
                                    HashNew.AppendFormat("[{0}]", (Convert.ToString(dr[aCampos[i].RecordField])));
                                }
                                // The builder already holds at least "[]" at this point, so the
                                // test always passes and every value is followed by §.
                                if (HashNew.Length > 0)
                                {
                                    HashNew.Append("§");
                                }
                            }
                        }
                        PrimLinha = false;
                        // A fixed marker separates the header portion from the line portion, e.g.
                        // "[FT]§[12]§…[3]§#§§§§§#" for a header whose last value is a line count
                        // of 3.
                        HashNew.Append("#§§§§§#");//atualizacao news
                    }

                    // Runs for every row, including the first, so the first line's values follow
                    // the header marker directly.
                    for (Int32 i = 0; i < aCampos.Count; i++)
                    {
                        if (aCampos[i].CampoLinhas == true)
                        {
                            // Formatar de forma diferente (ver site internacional da AT)
                            if (aCampos[i].FormatValue == true)
                            {
                                HashNew.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(dr[aCampos[i].RecordField])));
                            }
                            else if (aCampos[i].FormatDate.Length > 0)
                            {
                                HashNew.AppendFormat("[{0}]", (MainMod.drDateTime(dr[aCampos[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss")));
                            }
                            else
                            {
                                HashNew.AppendFormat("[{0}]", (Convert.ToString(dr[aCampos[i].RecordField])));
                            }
                            if (HashNew.Length > 0)
                            {
                                HashNew.Append("§");
                            }
                        }
                    }

                    // Non-CL documents close each line segment with the same marker; a two-line FC
                    // text therefore reads "[h1]§…#§§§§§#[a1]§…#§§§§§#[b1]§…#§§§§§#", while CL,
                    // having no line entries, adds nothing per row.
                    if (!modulo.Equals("CL"))
                    {
                        HashNew.Append("#§§§§§#");//atualizacao news
                    }
                }
                // The reader must be closed before the UPDATE below, because the same connection
                // cannot run another command while a reader on it is still open unless multiple
                // active result sets are enabled.
                dr.Close();
                dr.Dispose();
            }
            catch (System.Exception ex)
            {
                // Any failure while reading propagates to the caller; no text is encrypted, stored
                // or returned in that case.
                throw ex;
            }

            // The complete plain text, header portion first and then the line segments in
            // NumRegisto order.
            String Texto = HashNew.ToString();
            EncDec.clsEncripta Chave = new EncDec.clsEncriptaClass();
            String PS = "<ENCRYPTION_PASSWORD>";
            // Encripta is called with TripleDES, the passphrase in PS and a fixed numeric
            // argument; its result replaces Texto, so both the stored and the returned value are
            // the encrypted form, and identical input text with identical arguments is what lets a
            // recomputed value be compared with a stored one.
            Texto = Chave.Encripta(TipoEnc.TripleDES, PS, Texto, 475869);

            // Without Update the method only computes and returns the value, leaving the table
            // untouched.
            if (Update)
            {
                try
                {
                    // The UPDATE targets the header table chosen above, keyed by the same three
                    // values as the read; reusing cmdSel keeps the caller's connection and
                    // transaction, so the write commits or rolls back together with the caller's
                    // work.
                    cmdSel.CommandText = string.Format("Update {0} Set Hash_Elsif=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", TabCab);
                    // Clearing drops the SELECT's parameters so the four added below are the
                    // command's full parameter set.
                    cmdSel.Parameters.Clear();
                    cmdSel.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                    cmdSel.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                    cmdSel.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    // The encrypted text is sent as SqlDbType.Text with no size given, so the
                    // parameter imposes no length limit on it.
                    cmdSel.Parameters.Add("@Hash", SqlDbType.Text).Value = Texto;
                    cmdSel.ExecuteNonQuery();
                }
                catch (System.Exception ex)
                {
                    // A failed UPDATE propagates to the caller, which decides whether its
                    // transaction is rolled back.
                    throw ex;
                }
            }
            // The encrypted text is returned whether or not it was written to Hash_Elsif.
            return Texto;
        }

    }
}
