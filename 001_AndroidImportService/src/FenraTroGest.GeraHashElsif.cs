/*
 * Builds a text of one client or supplier document from its header, transport and line rows, runs
 * it through efun_EncryptNovo, and can write the result to the header row's Hash_Elsif column. The
 * document is identified by Tipo, Numero and Ano. GeraHashElsif first picks the header and line
 * tables from modulo and the annulled flag. It then collects an ordered list of udtHashField
 * entries through AppendCampoToArray, hands that list to BuildSQL for the SELECT text, and writes
 * the rows in exactly the list's order. Both the read and the optional update run through one
 * SqlCommand on the caller's connection and transaction, so rows written earlier in that
 * transaction are visible to the read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Web.Security;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {

        /// <summary>
        /// Returns the encrypted document string, and stores it too when Update is true. modulo
        /// chooses the table family: FC and CL read client tables, FO and FF read supplier tables,
        /// and only FC and FF add line fields. A non-zero GuiaTransp takes the lines from
        /// HistoricoGuias instead of the line table. VersaoRegisto gates fields that exist only
        /// from later registration versions, and DocumentoAnulado switches to the Log_ copies of
        /// the tables. Database errors raised inside the read or the update are rethrown to the
        /// caller.
        /// </summary>
        public static string GeraHashElsif(SqlConnection conn, SqlTransaction trans, string Keyp, string modulo, string Tipo, string Numero, string Ano, bool Update, int GuiaTransp, string VersaoRegisto, bool DocumentoAnulado)
        {
            string myQueryDocs = "";
            string myTableDocs = "";
            string myTableLinhas = "";
            string myTableOrder = "";
            // SBT collects the text that gets encrypted. Its content follows the order of
            // HashFieldsArray, so reordering the AppendCampoToArray calls below changes the output
            // for every document.
            StringBuilder SBT = new StringBuilder();
            var HashFieldsArray = new List<udtHashField>();

            // FC and CL share the client header table. A modulo outside the four handled codes
            // leaves both table names empty, and the field expressions and the query are then
            // built from empty table names.
            if (modulo.Equals("FC") || modulo.Equals("CL"))
            {
                // Annulled documents are read from the Log_ tables. Because the update later
                // targets myTableDocs, their hash is also written to the Log_ header table.
                if (!DocumentoAnulado)
                {
                    myTableDocs = "MovCliente";
                    myTableLinhas = "MovProduto";
                }
                else
                {
                    myTableDocs = "Log_MovCliente";
                    myTableLinhas = "Log_MovProduto";
                }
            }
            else if (modulo.Equals("FO") || modulo.Equals("FF"))
            {
                // Supplier documents differ from client documents only in the header table. Their
                // lines still come from MovProduto or its Log_ copy.
                if (!DocumentoAnulado)
                {
                    myTableDocs = "MovFornece";
                    myTableLinhas = "MovProduto";
                }
                else
                {
                    myTableDocs = "Log_MovFornece";
                    myTableLinhas = "Log_MovProduto";
                }
            }

            //Header
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Tipo", false, "", false, "Tipo", "");
            // Header entries begin here and are written once, from the first row read. Entries
            // that pass true as the second argument are the amounts, rates, discounts and exchange
            // value. The rest are codes, texts and dates.
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Numero", false, "", false, "Número", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Data", false, "", false, "Data", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Ano", false, "", false, "Ano", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Codigo", false, "", false, "Código Cliente", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Descricao", false, "", false, "Nome Cliente", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Contribuinte", false, "", false, "NIF", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Morada", false, "", false, "Morada Faturação", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Local", false, "", false, "Local Faturação", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".CodPostal", false, "", false, "Cód. Postal Faturação", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Pais", false, "", false, "País Faturação", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Afecta", false, "", false, "Af. Cliente", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Modulo", false, "", false, "Módulo", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Utilizador", false, "", false, "Utilizador", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Armazem", false, "", false, "Armazém", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Matricula", false, "", false, "Matrícula", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Carga", false, "", false, "Local de Carga (Composto)", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Descarga", false, "", false, "Local de Descarga (Composto)", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".NotaCertificacao", false, "", false, "Nota de Certificação", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".VersaoApp", false, "", false, "Versão Registo", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva1", false, "", false, "Tab. IVA 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva2", false, "", false, "Tab. IVA 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva3", false, "", false, "Tab. IVA 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva4", false, "", false, "Tab. IVA 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva1", true, "", false, "% IVA 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva2", true, "", false, "% IVA 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva3", true, "", false, "% IVA 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva4", true, "", false, "% IVA 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor1", true, "", false, "Inc. IVA 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor2", true, "", false, "Inc. IVA 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor3", true, "", false, "Inc. IVA 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor4", true, "", false, "Inc. IVA 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto1", true, "", false, "Val. Desconto 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto2", true, "", false, "Val. Desconto 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto3", true, "", false, "Val. Desconto 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto4", true, "", false, "Val. Desconto 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva1", true, "", false, "Val. IVA 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva2", true, "", false, "Val. IVA 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva3", true, "", false, "Val. IVA 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva4", true, "", false, "Val. IVA 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".IncidIRS", true, "", false, "Inc. Ret. Fonte", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValorIRS", true, "", false, "Val. Ret. Fonte", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DescFinPer", true, "", false, "% Desc. Final", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DescFinVal", true, "", false, "Val. Desc. Final", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DescontoPP", true, "", false, "Desconto PP", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DescontoFinanceiroPERC", true, "", false, "% Desc. Financeiro", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DescontoFinanceiro", true, "", false, "Val. Desc. Financeiro", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor", true, "", false, "Total Ilíquido", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".IVA", true, "", false, "Total IVA", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto", true, "", false, "Valor Desconto", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TotalDoc", true, "", false, "Total Documento", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Juro", true, "", false, "Juro", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ImpSelo", true, "", false, "Imp.Selo", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".CondPag", false, "", false, "Cond. Pagamento", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DataVenc", false, "", false, "Dt. Vencimento", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".PagaComo", false, "", false, "Forma Pag.", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Observa", false, "", false, "Observações Gerais", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".Cambio", false, "", false, "Câmbio", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValCambio", true, "", false, "Val. Câmbio", "");
            // DataSys is the only entry given a date pattern. In the reading loop a non-empty
            // FormatDate only selects the date branch, and that branch writes its own hard-coded
            // yyyy-MM-ddTHH:mm:ss pattern.
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".AtDocCodeID", false, "", false, "Id. AT", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
            AppendCampoToArray(HashFieldsArray, myTableDocs + ".IvaCaixa_DataVenc", false, "", false, "Dt. Venc. IVA - Reg. Caixa", "");
            // Transport columns come from DadosTransporte and are wrapped in IsNull(...,'') with
            // an alias. A NULL value therefore reaches the reader as an empty value under a plain
            // column name rather than a table-qualified one.
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Data_Inicio,'') as Data_Inicio", false, "", false, "Dt. Ini. de Transporte", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Hora_Inicio,'') as Hora_Inicio", false, "", false, "Hr. Ini. de Transporte", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Data_Fim,'') as Data_Fim", false, "", false, "Dt. Fim de Transporte", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Hora_Fim,'') as Hora_Fim", false, "", false, "Hr. Fim de Transporte", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Data_Recepcao,'') as Data_Recepcao", false, "", false, "Dt. de Receção", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Data_Entrega,'') as Data_Entrega", false, "", false, "Dt. de Entrega", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_EntregaID,'') as Carga_EntregaID", false, "", false, "Identificador de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Armazem,'') as Carga_Armazem", false, "", false, "Armazém de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_ArmazemDescricao,'') as Carga_ArmazemDescricao", false, "", false, "Armazém de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Localizacao,'') as Carga_Localizacao", false, "", false, "Localização de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal", false, "", false, "Cód. Postal de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Rua,'') as Carga_Rua", false, "", false, "Rua de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Policia,'') as Carga_Policia", false, "", false, "Nº. Polícia de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada", false, "", false, "Morada de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade", false, "", false, "Localidade de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Distrito,'') as Carga_Distrito", false, "", false, "Distrito de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais", false, "", false, "País de Carga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_EntregaID,'') as Descarga_EntregaID", false, "", false, "Identificador de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Armazem,'') as Descarga_Armazem", false, "", false, "Armazém de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_ArmazemDescricao,'') as Descarga_ArmazemDescricao", false, "", false, "Armazém de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Localizacao,'') as Descarga_Localizacao", false, "", false, "Localizacação de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal", false, "", false, "Cód. Postal de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Rua,'') as Descarga_Rua", false, "", false, "Rua de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Policia,'') as Descarga_Policia", false, "", false, "Nº. Polícia de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada", false, "", false, "Morada de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade", false, "", false, "Localidade de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Distrito,'') as Descarga_Distrito", false, "", false, "Distrito de Descarga", "");
            AppendCampoToArray(HashFieldsArray, "IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais", false, "", false, "País de Descarga", "");
            // Version strings are compared as text. For 12-digit zero-padded values such as
            // "000400000500" this follows numeric order, so that value gets NumDocAT but not the
            // IVA 5 and 6 fields. A document whose VersaoRegisto is below a threshold keeps
            // producing the field set it had below it. An entry added without such a gate would
            // change the string for every earlier document.
            if (VersaoRegisto.CompareTo("000400000475") >= 0)
            {
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".NumDocAT", false, "", false, "Número do Documento", "");
            }
            // From 000400000542 on, the fifth and sixth VAT groups are appended after NumDocAT.
            // For example, "000400000600" passes both gates and adds 13 header entries in total: 1
            // from the first gate and 12 here.
            if (VersaoRegisto.CompareTo("000400000542") >= 0)
            {
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva5", false, "", false, "Tab. IVA 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva6", false, "", false, "Tab. IVA 6", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva5", true, "", false, "% IVA 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TaxIva6", true, "", false, "% IVA 6", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor5", true, "", false, "Inc. IVA 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".Valor6", true, "", false, "Inc. IVA 6", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto5", true, "", false, "Val. Desconto 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".Desconto6", true, "", false, "Val. Desconto 6", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva5", true, "", false, "Val. IVA 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".ValIva6", true, "", false, "Val. IVA 6", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva5MotivoIse", false, "", false, "Motivo Isenção IVA 5", "");
                AppendCampoToArray(HashFieldsArray, myTableDocs + ".TabIva6MotivoIse", false, "", false, "Motivo Isenção IVA 6", "");
            }

            //Lines
            if (modulo.Equals("FC") || modulo.Equals("FF"))
            {
                // GuiaTransp == 0 reads the lines from myTableLinhas, and any other value reads
                // them from HistoricoGuias. The two branches list the same columns, under the same
                // aliases, in the same order, and differ only in the source table and the ORDER
                // BY.
                if (GuiaTransp == 0)
                {
                    // The line count is a correlated subquery matched on Tipo, Numero and Ano, so
                    // its value repeats on every row, and nolock reads the line table without
                    // shared locks. It is passed as a header entry, so it enters the string once.
                    // Its last argument repeats the alias ContagemPro that the expression defines.
                    AppendCampoToArray(HashFieldsArray, "IsNull((Select Count(NumRegisto) from " + myTableLinhas + " as MPro with(nolock) Where MPro.Tipo = " + myTableDocs + ".Tipo and MPro.Numero = " + myTableDocs + ".Numero and MPro.Ano = " + myTableDocs + ".Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                    // Line entries pass true as the fifth argument and are written once for every
                    // row read. Columns whose names clash with header columns, such as Tipo,
                    // Numero, Data, Ano, Codigo and Armazem, are aliased (TipoPro, ProCodigo,
                    // ArmPro and so on) so they stay distinct from the header values in the result
                    // set.
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Numero as NumeroPro", false, "", true, "Número", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Data as DataPro", false, "", true, "Data", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Ano as AnoPro", false, "", true, "Ano", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Codigo as ProCodigo", false, "", true, "Código Produto", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Preco", true, "", true, "Preço", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".PrecoAplicado", true, "", true, "Preço Aplicado", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".QuantNormal", true, "", true, "Quantidade", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".IvaTabela", false, "", true, "Tab. IVA", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".IvaTaxa", true, "", true, "Tax. IVA", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValorIva", true, "", true, "Valor IVA", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DescontoPer1", true, "", true, "% Desc. 1", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DescontoPer2", true, "", true, "% Desc. 2", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DescontoPer3", true, "", true, "% Desc. 3", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValDesconto1", true, "", true, "Val. Desc. 1", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValDesconto2", true, "", true, "Val. Desc. 2", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValDesconto3", true, "", true, "Val. Desc. 3", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".TotalDesconto", true, "", true, "Total Desconto", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Terceiro", false, "", true, "Terceiro", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Unidade", false, "", true, "Unidade", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".AfectaStk", false, "", true, "Af. Stocks", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Armazem as ArmPro", false, "", true, "Armazém", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValorIliq", true, "", true, "Valor Ilíquido", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DataDisposicao", false, "", true, "Data Disponibilização", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ChaveDevolucao", false, "", true, "Chave Devolução", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".TipoEncomenda", false, "", true, "Tipo Encomenda", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".NumEncomenda", false, "", true, "Num. Encomenda", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".ObsLinha", false, "", true, "Obs. Linha", "");
                    AppendCampoToArray(HashFieldsArray, myTableLinhas + ".Identifica", false, "", true, "Id. Registo", "");
                    AppendCampoToArray(HashFieldsArray, "IsNull(" + myTableLinhas + ".IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
                    // Lines are ordered by NumRegisto so that they are written in a stable order.
                    // Without an ORDER BY the server may return rows in any order, and the
                    // resulting string could vary between calls for the same document.
                    myTableOrder = "Order By " + myTableLinhas + ".NumRegisto";
                }
                else
                {
                    // Transport-guide lines are counted and read from HistoricoGuias, matched on
                    // the same Tipo, Numero and Ano as the header row.
                    AppendCampoToArray(HashFieldsArray, "IsNull((Select Count(NumRegisto) from HistoricoGuias as MPro with (nolock) Where MPro.Tipo = " + myTableDocs + ".Tipo and MPro.Numero = " + myTableDocs + ".Numero and MPro.Ano = " + myTableDocs + ".Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Numero as NumeroPro", false, "", true, "Número", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Data as DataPro", false, "", true, "Data", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Ano as AnoPro", false, "", true, "Ano", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Codigo as ProCodigo", false, "", true, "Código Produto", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Preco", true, "", true, "Preço", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.PrecoAplicado", true, "", true, "Preço Aplicado", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.QuantNormal", true, "", true, "Quantidade", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.IvaTabela", false, "", true, "Tab. IVA", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.IvaTaxa", true, "", true, "Tax. IVA", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValorIva", true, "", true, "Valor IVA", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DescontoPer1", true, "", true, "% Desc. 1", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DescontoPer2", true, "", true, "% Desc. 2", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DescontoPer3", true, "", true, "% Desc. 3", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValDesconto1", true, "", true, "Val. Desc. 1", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValDesconto2", true, "", true, "Val. Desc. 2", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValDesconto3", true, "", true, "Val. Desc. 3", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.TotalDesconto", true, "", true, "Total Desconto", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Terceiro", false, "", true, "Terceiro", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Unidade", false, "", true, "Unidade", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.AfectaStk", false, "", true, "Af. Stocks", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Armazem as ArmPro", false, "", true, "Armazém", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValorIliq", true, "", true, "Valor Ilíquido", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DataDisposicao", false, "", true, "Data Disponibilização", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ChaveDevolucao", false, "", true, "Chave Devolução", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.TipoEncomenda", false, "", true, "Tipo Encomenda", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.NumEncomenda", false, "", true, "Num. Encomenda", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.ObsLinha", false, "", true, "Obs. Linha", "");
                    AppendCampoToArray(HashFieldsArray, "HistoricoGuias.Identifica", false, "", true, "Id. Registo", "");
                    AppendCampoToArray(HashFieldsArray, "IsNull(HistoricoGuias.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
                    // HistoricoGuias lines get the same NumRegisto ordering, for the same stable
                    // sequence.
                    myTableOrder = "Order By HistoricoGuias.NumRegisto";
                }
            }
            else if (modulo.Equals("CL"))
            {
                // CL documents get a constant zero count and no line entries, so myTableOrder
                // stays empty and the string holds header values only. FO adds neither a count nor
                // line entries.
                AppendCampoToArray(HashFieldsArray, "(Select 0 ) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
            }

            // BuildSQL receives the field list together with the table names, modulo, GuiaTransp
            // and ordering clause, and returns the SELECT text. The three key parameters added
            // below are the only ones bound to it.
            myQueryDocs = BuildSQL(HashFieldsArray, myTableDocs, myTableLinhas, modulo, GuiaTransp, myTableOrder);

            // The command is bound to trans. SqlClient requires this when the connection has a
            // pending transaction, otherwise ExecuteReader fails.
            SqlCommand command = new SqlCommand();
            command.Connection = conn;
            command.Transaction = trans;
            // Key values are bound as parameters: Tipo and Numero as varchar(10), Ano as
            // varchar(4).
            command.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
            command.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
            command.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            command.CommandText = myQueryDocs;
            try
            {
                bool firstDataReaderRecord = true;
                SqlDataReader dataReader;
                // For FC and FF the reader yields one row per document line, with the header
                // columns repeated on each row.
                dataReader = command.ExecuteReader();
                while (dataReader.Read())
                {
                    // Header values are taken from the first row only, since later rows repeat
                    // them beside each line.
                    if (firstDataReaderRecord)
                    {
                        // The loop walks the whole field list and skips line entries, so header
                        // values keep the order of the AppendCampoToArray calls.
                        for (int i = 0; i < HashFieldsArray.Count; i++)
                        {
                            if (!HashFieldsArray[i].CampoLinhas)
                            {
                                if (HashFieldsArray[i].FormatValue)
                                {
                                    // Numeric entries are converted with MainMod.drdecimal and
                                    // rendered with MainMod.CurToSQL before being wrapped in
                                    // brackets.
                                    SBT.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(dataReader[HashFieldsArray[i].RecordField])));
                                }
                                else if (HashFieldsArray[i].FormatDate.Length > 0)
                                {
                                    // Date entries are converted with MainMod.drDateTime and
                                    // written with the fixed yyyy-MM-ddTHH:mm:ss pattern. The
                                    // FormatDate text only decides that this branch is taken.
                                    SBT.AppendFormat("[{0}]", MainMod.drDateTime(dataReader[HashFieldsArray[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                                }
                                else
                                {
                                    // Every other entry uses the reader value's ToString. A DBNull
                                    // value gives an empty string, which is written as "[]".
                                    SBT.AppendFormat("[{0}]", dataReader[HashFieldsArray[i].RecordField].ToString());
                                }
                                // The builder already holds the bracketed value at this point, so
                                // its length is positive and § follows every value. For example,
                                // Tipo "FT" and Numero "12" give "[FT]§[12]§".
                                if (SBT.Length > 0)
                                {
                                    SBT.Append("§");
                                }
                            }
                        }
                        // Clearing the flag stops the header block from being written again for
                        // later rows.
                        firstDataReaderRecord = false;
                        // This marker separates the header block from the line blocks that follow.
                        SBT.Append("#§§§§§#");
                    }

                    // For every row, including the first, the line entries are appended in list
                    // order. For CL and FO the list holds no line entries, so nothing is added
                    // here.
                    for (int i = 0; i < HashFieldsArray.Count; i++)
                    {
                        if (HashFieldsArray[i].CampoLinhas)
                        {
                            if (HashFieldsArray[i].FormatValue)
                            {
                                SBT.AppendFormat("[{0}]", MainMod.CurToSQL(MainMod.drdecimal(dataReader[HashFieldsArray[i].RecordField])));
                            }
                            else if (HashFieldsArray[i].FormatDate.Length > 0)
                            {
                                SBT.AppendFormat("[{0}]", MainMod.drDateTime(dataReader[HashFieldsArray[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            else
                            {
                                SBT.AppendFormat("[{0}]", dataReader[HashFieldsArray[i].RecordField].ToString());
                            }
                            if (SBT.Length > 0)
                            {
                                SBT.Append("§");
                            }
                        }
                    }
                    // Each row's line block is closed with the same marker, except for CL, so a CL
                    // string ends with the header marker. For FO the marker is still appended once
                    // per row, even though no line values come before it.
                    if (!modulo.Equals("CL"))
                    {
                        SBT.Append("#§§§§§#");
                    }
                }
                // The reader is closed before the optional update, because a SqlConnection without
                // MARS cannot run another command while a reader on it is open.
                dataReader.Close();
                dataReader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            string hashString = SBT.ToString();

            // The text is passed with the class's mEnc value to efun_EncryptNovo. That result is
            // what gets stored and returned.
            hashString = efun_EncryptNovo(hashString, mEnc);

            if (Update)
            {
                try
                {
                    // The update reuses the command, and with it the connection and transaction.
                    // It writes Hash_Elsif on myTableDocs, so for an annulled document the Log_
                    // header row is updated.
                    command.CommandText = "Update " + myTableDocs + " Set Hash_Elsif=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    // The command still holds the three key parameters from the read. They are
                    // cleared and bound again, since adding @Tipo a second time without clearing
                    // would duplicate the parameter name.
                    command.Parameters.Clear();
                    command.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                    command.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                    command.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    // @Hash is bound as Text, so no varchar length limit is applied to the
                    // encrypted string here.
                    command.Parameters.Add("@Hash", SqlDbType.Text).Value = hashString;
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            // The same encrypted string is returned whether or not Update stored it.
            return hashString;
        }
    }
}
