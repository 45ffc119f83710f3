/*
 * Supports EDI exchange on SQL Server in three steps: it looks up the EAN code stored for a
 * client, supplier or product code, adds one row per document to EDI_MovTerceiro, and logs the
 * exchanged file content in EDI_HistoricoDocumentos. The two insert methods run on a SqlCommand
 * the caller supplies, so the caller picks the connection and any transaction. Each one clears
 * that command's parameters before binding its own, which lets one command be reused for both
 * inserts in either order. The history insert also reads the class-level gstrUtilizador value to
 * record the user.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Códigos de Clientes, Fornecedores, Armazens, etc
        /// </summary>
        /// <param name="conn"></param>
        public string CodigoGestao_to_CodigoEAN_str(SqlConnection conn, string str_Cli_For_Pro, string strCodigoGestao)
        {
            // Stays empty and is returned unchanged when str_Cli_For_Pro is empty or does not
            // start with C, F or P.
            string strCodigoEAN_Gestao = "";
            object obj;

            // The three prefix tests are independent ifs, but a string has only one first
            // character, so at most one lookup runs. "CLI" picks EDI_Clientes, "FOR" picks
            // EDI_Fornece and "PRO" picks EDI_Produtos.
            if (str_Cli_For_Pro.StartsWith("C"))
            {
                // The code is trimmed, and each single quote is doubled so the value stays one
                // string literal inside the SQL text. For example, O'Neil becomes 'O''Neil'.
                obj = MainMod.GetFieldValue(conn, "Select Cliente_EAN from EDI_Clientes With (NoLock) where Cliente='" + strCodigoGestao.Trim().Replace("'", "''") + "'");
                strCodigoEAN_Gestao = obj.ToString();
            }

            if (str_Cli_For_Pro.StartsWith("F"))
            {
                obj = MainMod.GetFieldValue(conn, "Select Fornece_EAN from EDI_Fornece With (NoLock) where Fornece='" + strCodigoGestao.Trim().Replace("'", "''") + "'");
                strCodigoEAN_Gestao = obj.ToString();
            }

            if (str_Cli_For_Pro.StartsWith("P"))
            {
                obj = MainMod.GetFieldValue(conn, "Select Produto_EAN from EDI_Produtos With (NoLock) where Produto='" + strCodigoGestao.Trim().Replace("'", "''") + "'");
                strCodigoEAN_Gestao = obj.ToString();
            }

            return strCodigoEAN_Gestao;
        }

        /// <summary>
        /// Lança registos em EDI_MovTerceiro
        /// </summary>
        /// <returns></returns>
        public int Lancamento_EDI_MovTerceiro(SqlConnection connRead, SqlCommand cmd, string strCliFor, string strTerceiro, string strTipo, string strNumero, string strAno,
            string TipoDesconto, string TipoPercentagem,
            string RefNumeroEncomenda, string RefNumeroFactura, string NumeroAvisoExpedicao,
            string CodigoLocalEntrega, string FormaPagamento, string CodigoPais,
            string CargaLocal, string CargaData,
            string DescargaLocal, string DescargaData, 
            string CodigoFornecedorEncCli,
            string EAN_Facturar_EDI, 
            string Referencia1,
            string Referencia2,
            string Referencia3,
            string Referencia4,
            string Referencia5,
            string TextoLivre1,
            string TextoLivre2,
            string TextoLivre3,
            string TextoLivre4,
            string TextoLivre5,
            string Departamento
            )
        {
            // Set to 1 only after ExecuteNonQuery returns. A failing insert throws to the caller
            // instead, so the method never returns 0.
            int lniRetorno = 0;

            // Clears parameters left on the shared command by an earlier call. Without this, Add
            // would throw on the second @Tipo.
            cmd.Parameters.Clear();

            StringBuilder lstrComando = new StringBuilder();
            // The column list and the VALUES list must stay in the same order. Parameters bind by
            // name, so the order of the Add calls below does not matter.
            lstrComando.Append("INSERT INTO EDI_MovTerceiro (Tipo, Numero, Ano, Terceiro, CliFor, TipoDesconto, TipoPercentagem, RefNumeroEncomenda, RefNumeroFactura, NumeroAvisoExpedicao, CodigoLocalEntrega, FormaPagamento, CodigoPais, Referencia1, Referencia2, Referencia3, Referencia4, Referencia5, TextoLivre1, TextoLivre2, TextoLivre3, TextoLivre4, TextoLivre5, CodigoFornecedorEncCli, CargaLocal, CargaData, DescargaLocal, DescargaData, EAN_Facturar_EDI, Departamento)");
            lstrComando.Append(" VALUES ");
            lstrComando.Append("(@Tipo, @Numero, @Ano, @Terceiro, @CliFor, @TipoDesconto, @TipoPercentagem, @RefNumeroEncomenda, @RefNumeroFactura, @NumeroAvisoExpedicao, @CodigoLocalEntrega, @FormaPagamento, @CodigoPais, @Referencia1, @Referencia2, @Referencia3, @Referencia4, @Referencia5, @TextoLivre1, @TextoLivre2, @TextoLivre3, @TextoLivre4, @TextoLivre5, @CodigoFornecedorEncCli, @CargaLocal, @CargaData, @DescargaLocal, @DescargaData, @EAN_Facturar_EDI, @Departamento)");

            // The Size given to each VarChar parameter limits how much of the string is sent, for
            // example 3 characters for @Tipo and 8 for @Numero. A null argument leaves its
            // parameter without a value, and SqlClient rejects the command when it runs.
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.Parameters.Add("@CliFor", System.Data.SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@TipoDesconto", System.Data.SqlDbType.VarChar, 3).Value = TipoDesconto;
            cmd.Parameters.Add("@TipoPercentagem", System.Data.SqlDbType.VarChar, 1).Value = TipoPercentagem;

            cmd.Parameters.Add("@RefNumeroEncomenda", System.Data.SqlDbType.VarChar, 35).Value = RefNumeroEncomenda;
            cmd.Parameters.Add("@RefNumeroFactura", System.Data.SqlDbType.VarChar, 35).Value = RefNumeroFactura;
            cmd.Parameters.Add("@NumeroAvisoExpedicao", System.Data.SqlDbType.VarChar, 35).Value = NumeroAvisoExpedicao;
            cmd.Parameters.Add("@CodigoLocalEntrega", System.Data.SqlDbType.VarChar, 20).Value = CodigoLocalEntrega;
            cmd.Parameters.Add("@FormaPagamento", System.Data.SqlDbType.VarChar, 3).Value = FormaPagamento;
            cmd.Parameters.Add("@CodigoPais", System.Data.SqlDbType.VarChar, 3).Value = CodigoPais;
            cmd.Parameters.Add("@CodigoFornecedorEncCli", System.Data.SqlDbType.VarChar, 20).Value = CodigoFornecedorEncCli;
            cmd.Parameters.Add("@Referencia1", System.Data.SqlDbType.VarChar, 35).Value = Referencia1;
            cmd.Parameters.Add("@Referencia2", System.Data.SqlDbType.VarChar, 35).Value = Referencia2;
            cmd.Parameters.Add("@Referencia3", System.Data.SqlDbType.VarChar, 35).Value = Referencia3;
            cmd.Parameters.Add("@Referencia4", System.Data.SqlDbType.VarChar, 35).Value = Referencia4;
            cmd.Parameters.Add("@Referencia5", System.Data.SqlDbType.VarChar, 35).Value = Referencia5;
            cmd.Parameters.Add("@TextoLivre1", System.Data.SqlDbType.VarChar, 150).Value = TextoLivre1;
            cmd.Parameters.Add("@TextoLivre2", System.Data.SqlDbType.VarChar, 150).Value = TextoLivre2;
            cmd.Parameters.Add("@TextoLivre3", System.Data.SqlDbType.VarChar, 150).Value = TextoLivre3;
            cmd.Parameters.Add("@TextoLivre4", System.Data.SqlDbType.VarChar, 150).Value = TextoLivre4;
            cmd.Parameters.Add("@TextoLivre5", System.Data.SqlDbType.VarChar, 150).Value = TextoLivre5;
            cmd.Parameters.Add("@CargaLocal", System.Data.SqlDbType.VarChar, 35).Value = CargaLocal;
            cmd.Parameters.Add("@DescargaLocal", System.Data.SqlDbType.VarChar, 35).Value = DescargaLocal;

            //Formato:ddmmyyyy; Exemplo 11072012
            DateTime ldt = MainMod.drDateTime(CargaData);
            // Both dates are stored as 8-character day-month-year strings, whatever form they
            // arrived in, so they fit the VarChar(8) parameters below.
            String lstrdata = ldt.ToString("ddMMyyyy");
            CargaData = lstrdata;

            ldt = MainMod.drDateTime(DescargaData);
            lstrdata = ldt.ToString("ddMMyyyy");
            DescargaData = lstrdata;

            // Bound only after the two reformatting steps above, so the stored values are the
            // ddMMyyyy strings and not the incoming text.
            cmd.Parameters.Add("@CargaData", System.Data.SqlDbType.VarChar, 8).Value = CargaData;
            cmd.Parameters.Add("@DescargaData", System.Data.SqlDbType.VarChar, 8).Value = DescargaData;

            cmd.Parameters.Add("@EAN_Facturar_EDI", System.Data.SqlDbType.VarChar, 20).Value = EAN_Facturar_EDI;
            cmd.Parameters.Add("@Departamento", System.Data.SqlDbType.VarChar, 35).Value = Departamento;

            cmd.CommandText = lstrComando.ToString();
            cmd.ExecuteNonQuery();

            lniRetorno = 1;
            return lniRetorno;
        }

        /// <summary>
        /// Adds one row to EDI_HistoricoDocumentos with the raw file content and, when a path is
        /// given, the bytes of the XML file. Like Lancamento_EDI_MovTerceiro, it runs on the
        /// caller's command, and any SQL error reaches the caller.
        /// </summary>
        public void LancaHistorico_EDI(SqlCommand cmd, string strMovimento, string strTipo, string strNumero, 
            string strNumeroFor, string strAno, string strNumEnc, string strConteudoFicheiro, string strTerceiro,
            string strTipoFicheiroExportar, string strXML_PATH)
        {
            // Needed because the caller may pass a command that still holds the parameters of
            // Lancamento_EDI_MovTerceiro, which include names such as @Tipo.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Movimento", System.Data.SqlDbType.VarChar, 2).Value = strMovimento;
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@NumEnc", System.Data.SqlDbType.VarChar, 10).Value = strNumEnc;
            // Bound as Text with no size, so the whole file content is sent.
            cmd.Parameters.Add("@Ficheiro", System.Data.SqlDbType.Text).Value = strConteudoFicheiro;
            // A new history row starts with blank send and receive dates and a blank status, and
            // with one integration.
            cmd.Parameters.Add("@DataEnvio", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@DataRecepcao", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Situacao", System.Data.SqlDbType.VarChar, 1).Value = "";
            cmd.Parameters.Add("@NumIntegracoes", System.Data.SqlDbType.SmallInt).Value = 1;
            // Comes from class-level state. The value must be set before this method is called,
            // and it is limited to 2 characters.
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = gstrUtilizador;

            cmd.Parameters.Add("@NumeroFOR", System.Data.SqlDbType.VarChar, 10).Value = strNumeroFor;
            cmd.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.Parameters.Add("@TipoFicheiroExportar", System.Data.SqlDbType.VarChar, 3).Value = strTipoFicheiroExportar;

            // An empty path stores a zero-length byte array instead of reading a file. A null path
            // would throw here, because Length is read directly.
            if (strXML_PATH.Length > 0)
            {
                // The file at the path is read through MainMod.FileToBlob and its bytes are stored
                // in the Image column.
                cmd.Parameters.Add("@FicheiroXML", System.Data.SqlDbType.Image).Value = MainMod.FileToBlob(strXML_PATH);
            }
            else
            {
                cmd.Parameters.Add("@FicheiroXML", System.Data.SqlDbType.Image).Value = new byte[0];
            }

            StringBuilder lstrComando = new StringBuilder();
            lstrComando.Append(" INSERT INTO EDI_HistoricoDocumentos (Movimento, Tipo, Numero, Ano, NumEnc, Ficheiro, DataEnvio, DataRecepcao, Situacao, NumIntegracoes, DataSys, Utilizador, NumeroFOR, Terceiro, TipoFicheiroExportar, FicheiroXML)");
            lstrComando.Append(" VALUES ");
            // DataSys takes the database server's clock through getdate(), not the client's clock,
            // so it has no parameter.
            lstrComando.Append("(@Movimento, @Tipo, @Numero, @Ano, @NumEnc, @Ficheiro, @DataEnvio, @DataRecepcao, @Situacao, @NumIntegracoes, getdate(), @Utilizador, @NumeroFOR, @Terceiro, @TipoFicheiroExportar, @FicheiroXML)");


            cmd.CommandText = lstrComando.ToString();
            // The insert result is not returned. The only failure signal the caller sees is an
            // exception.
            cmd.ExecuteNonQuery();
        }
    }
}
