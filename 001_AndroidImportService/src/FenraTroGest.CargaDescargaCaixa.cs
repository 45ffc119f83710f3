/*
 * Records transport load/unload data and cash-desk movements for documents, running every query
 * through one SqlCommand that the caller passes in. LancDadosTransporte reads the warehouse row
 * for the load address, the customer row for the unload address and the user's time offsets, then
 * inserts one DadosTransporte row. getCargaDescarga does the same three lookups but only builds
 * two text summaries, which it returns through ref parameters. LancaMovCaixa finds the user's cash
 * desk and whether the payment method is a refund, then inserts one MovCaixa row. Each step clears
 * the parameters and replaces CommandText on the shared command, and closes its reader before the
 * next query runs.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {


        #region Dados Transporte
        /// <summary>
        /// Writes the transport record for one document (Tipo, Numero, Ano) in three reads and one
        /// insert: warehouse → load address, customer → unload address, user config → time offsets.
        /// The reads fill locals that the final INSERT uses, so they must all run first. The
        /// Morada, Local, CodPostal and Pais arguments are not read; the addresses come only from
        /// the database rows. Exceptions from any query are not caught here and go to the caller.
        /// </summary>
        void LancDadosTransporte(SqlCommand cmd, string armazem,
            string dataSys, string Tipo, string Numero, string Ano, string Modulo, string Utilizador,
            string Morada, string Local, string CodPostal, string Pais, string Cliente, bool transpSemDataFim, bool DocTransporte)
        {

            // DATA TRANSPORTE
            StringBuilder stbSelect = new StringBuilder();

            // The warehouse row supplies every Carga_* value and the warehouse code and
            // description for the load side of the record.
            stbSelect.Append("Select * from Armazens  with(nolock) Where Codigo=@armazem ");
            // Defaults stay empty when no warehouse row matches, so the insert still runs and
            // writes empty load-address columns.
            string Carga_Localidade = "";
            string Carga_CodPostal = "";
            string Carga_Rua = "";
            string Carga_Porta = "";
            string Carga_Morada = "";
            string Carga_Distrito = "";
            string Carga_Pais = "";
            string ArmazemDescricao = "";
            string ArmazemCodigo = "";
            string ArmazemLocalizacao = "";


            // Unload-side values come from the customer row; they also stay empty if the customer
            // code is not found.
            string Descarga_Localidade = "";
            string Descarga_CodPostal = "";
            string Descarga_Rua = "";
            string Descarga_Porta = "";
            string Descarga_Morada = "";
            string Descarga_Distrito = "";
            string Descarga_Pais = "";
            string ClienteLocalizacao = "";

            // The command is shared across all steps, so old parameters must be cleared first or a
            // duplicate @-name would make the next Add fail.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = armazem;
            cmd.CommandText = stbSelect.ToString();
            // This reader must be closed before the command runs again, because a connection
            // allows only one open reader unless multiple active result sets are enabled.
            SqlDataReader eTransp = cmd.ExecuteReader();
            // Only the first matching row is read; any further rows with the same Codigo are
            // ignored.
            if (eTransp.Read())
            {
                
                ArmazemCodigo = eTransp["Codigo"].ToString();
                Carga_Localidade = eTransp["Carga_Localidade"].ToString();
                Carga_CodPostal = eTransp["Carga_CodPostal"].ToString();
                Carga_Rua = eTransp["Carga_Rua"].ToString();
                // Carga_Porta holds the Carga_Policia column and is later written back to the
                // Carga_Policia column of DadosTransporte.
                Carga_Porta = eTransp["Carga_Policia"].ToString();
                Carga_Morada = eTransp["Carga_Morada"].ToString();
                Carga_Distrito = eTransp["Carga_Distrito"].ToString();
                Carga_Pais = eTransp["Carga_Pais"].ToString();
                ArmazemDescricao = eTransp["Carga_ArmazemDescricao"].ToString();
                ArmazemLocalizacao = eTransp["Carga_Localizacao"].ToString();
            }
            eTransp.Close();
            eTransp.Dispose();

            
            // Customer code is sent as VarChar(10); the customer lookup reuses the same command
            // after the warehouse reader is closed.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = Cliente;
            cmd.CommandText = "Select * from Clientes  with(nolock) Where Codigo=@codigo ";
            SqlDataReader eTranspCli = cmd.ExecuteReader();
            if (eTranspCli.Read())
            {
                Descarga_Localidade = eTranspCli["Local"].ToString();
                Descarga_CodPostal = eTranspCli["CodPost"].ToString();
                Descarga_Rua = eTranspCli["Rua"].ToString();
                Descarga_Porta = eTranspCli["Policia"].ToString();
                Descarga_Morada = eTranspCli["Morada"].ToString();
                Descarga_Distrito = eTranspCli["Distrito"].ToString();
                Descarga_Pais = eTranspCli["Pais"].ToString();
                // ClienteLocalizacao is always empty, so Descarga_Localizacao is inserted blank
                // even when the customer exists.
                ClienteLocalizacao = "";

            }
            eTranspCli.Close();
            eTranspCli.Dispose();

            // DADOS UTILIZADOR
            stbSelect = new StringBuilder();
            // Reads the user's minute and hour offsets used to shift the transport start time.
            stbSelect.AppendLine("select Carga_DH_AddMinutos, Carga_DH_AddFuso ");
            stbSelect.AppendLine("From UtilConfGeral with(nolock) ");
            stbSelect.AppendLine("Where utilizador=@Utilizador ");
            cmd.Parameters.Clear();
            cmd.CommandText = stbSelect.ToString();            
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // Both offsets default to 0 when the user has no UtilConfGeral row, which leaves the
            // date unchanged.
            int Carga_DH_AddMinutos = 0;
            int Carga_DH_AddFuso = 0;
            SqlDataReader eUtilConfGeral = cmd.ExecuteReader();
            if (eUtilConfGeral.Read())
            {
                // MainMod.drint converts the column values to int before they are used in date
                // arithmetic.
                Carga_DH_AddMinutos = MainMod.drint(eUtilConfGeral["Carga_DH_AddMinutos"]);
                Carga_DH_AddFuso = MainMod.drint(eUtilConfGeral["Carga_DH_AddFuso"]);
            }
            eUtilConfGeral.Close();
            eUtilConfGeral.Dispose();


            // dataSys is turned into a DateTime by MainMod.drDateTime; that result is the base for
            // both start and end times.
            DateTime dInsDate = MainMod.drDateTime(dataSys);            
            // The offsets apply only to transport documents; otherwise the base time is used as it
            // is.
            if (DocTransporte)
            {
                // Fuso is subtracted in hours and Minutos added: with 10:00, Fuso 1 and Minutos 30
                // the result is 09:00 + 30 min = 09:30. A negative Fuso moves the time later.
                dInsDate = dInsDate.AddHours(Carga_DH_AddFuso * -1);
                dInsDate = dInsDate.AddMinutes(Carga_DH_AddMinutos);
            }
            // The fixed "yyyy-MM-dd HH:mm" format gives 16 characters, so Substring(0, 10) is the
            // date and Substring(11) skips the space and yields HH:mm.
            string DataHoraHHMM = dInsDate.ToString("yyyy-MM-dd HH:mm");
            // INSERE DADOS DO TRANSPORTE
            stbSelect = new StringBuilder();

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Cliente;
            // The counterpart is always stored as a customer ("C"); Terceiro holds the customer
            // code.
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
            cmd.Parameters.Add("@Data_Inicio", SqlDbType.VarChar, 10).Value = DataHoraHHMM.Substring(0, 10);
            cmd.Parameters.Add("@Hora_Inicio", SqlDbType.VarChar, 5).Value = DataHoraHHMM.Substring(11);
            // When transpSemDataFim is set, the end date and time are written as empty strings;
            // otherwise they equal the start values.
            if (transpSemDataFim)
            {
                cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = "";            
                cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = "";
            }
            else
            {
                cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = DataHoraHHMM.Substring(0, 10);
                cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = DataHoraHHMM.Substring(11);
            }
            // Reception and delivery dates and the delivery IDs are always inserted empty.
            cmd.Parameters.Add("@Data_Recepcao", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Data_Entrega", SqlDbType.VarChar, 10).Value = "";     
            cmd.Parameters.Add("@Carga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            cmd.Parameters.Add("@Carga_Armazem", SqlDbType.VarChar, 3).Value = ArmazemCodigo;            
            cmd.Parameters.Add("@Carga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = ArmazemDescricao;
            cmd.Parameters.Add("@Carga_Localizacao", SqlDbType.VarChar, 30).Value = ArmazemLocalizacao;
            cmd.Parameters.Add("@Carga_CodPostal", SqlDbType.VarChar, 10).Value = Carga_CodPostal;
            cmd.Parameters.Add("@Carga_Rua", SqlDbType.VarChar, 50).Value = Carga_Rua;
            cmd.Parameters.Add("@Carga_Policia", SqlDbType.VarChar, 10).Value = Carga_Porta;
            cmd.Parameters.Add("@Carga_Morada", SqlDbType.VarChar, 50).Value = Carga_Morada;
            cmd.Parameters.Add("@Carga_Localidade", SqlDbType.VarChar, 50).Value = Carga_Localidade;
            cmd.Parameters.Add("@Carga_Distrito", SqlDbType.VarChar, 50).Value = Carga_Distrito;
            cmd.Parameters.Add("@Carga_Pais", SqlDbType.VarChar, 2).Value = Carga_Pais;
            cmd.Parameters.Add("@Descarga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            // The unload side has no warehouse: its warehouse code and description are empty and
            // only the customer address is filled.
            cmd.Parameters.Add("@Descarga_Armazem", SqlDbType.VarChar, 3).Value = "";
            cmd.Parameters.Add("@Descarga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = "";
            cmd.Parameters.Add("@Descarga_Localizacao", SqlDbType.VarChar, 30).Value = ClienteLocalizacao;
            cmd.Parameters.Add("@Descarga_CodPostal", SqlDbType.VarChar, 10).Value = Descarga_CodPostal;
            cmd.Parameters.Add("@Descarga_Rua", SqlDbType.VarChar, 50).Value = Descarga_Rua;
            cmd.Parameters.Add("@Descarga_Policia", SqlDbType.VarChar, 10).Value = Descarga_Porta;
            cmd.Parameters.Add("@Descarga_Morada", SqlDbType.VarChar, 50).Value = Descarga_Morada;
            cmd.Parameters.Add("@Descarga_Localidade", SqlDbType.VarChar, 50).Value = Descarga_Localidade;
            cmd.Parameters.Add("@Descarga_Distrito", SqlDbType.VarChar, 50).Value = Descarga_Distrito;
            cmd.Parameters.Add("@Descarga_Pais", SqlDbType.VarChar, 2).Value = Descarga_Pais;


            // The column list and the Values list must stay in the same order; SAFT_Afecta gets
            // the literal 'C' and needs no parameter.
            stbSelect.AppendLine("Insert Into DadosTransporte (");
            stbSelect.AppendLine("Tipo");
            stbSelect.AppendLine(",Numero");
            stbSelect.AppendLine(",Ano");
            stbSelect.AppendLine(",Terceiro");
            stbSelect.AppendLine(",CliFor");
            stbSelect.AppendLine(",Data_Inicio");
            stbSelect.AppendLine(",Hora_Inicio");
            stbSelect.AppendLine(",Data_Fim");
            stbSelect.AppendLine(",Hora_Fim");
            stbSelect.AppendLine(",Data_Recepcao");
            stbSelect.AppendLine(",Data_Entrega");
            stbSelect.AppendLine(",Carga_EntregaID");
            stbSelect.AppendLine(",Carga_Armazem");
            stbSelect.AppendLine(",Carga_ArmazemDescricao");
            stbSelect.AppendLine(",Carga_Localizacao");
            stbSelect.AppendLine(",Carga_CodPostal");
            stbSelect.AppendLine(",Carga_Rua");
            stbSelect.AppendLine(",Carga_Policia");
            stbSelect.AppendLine(",Carga_Morada");
            stbSelect.AppendLine(",Carga_Localidade");
            stbSelect.AppendLine(",Carga_Distrito");
            stbSelect.AppendLine(",Carga_Pais");
            stbSelect.AppendLine(",Descarga_EntregaID");
            stbSelect.AppendLine(",Descarga_Armazem");
            stbSelect.AppendLine(",Descarga_ArmazemDescricao");
            stbSelect.AppendLine(",Descarga_Localizacao");
            stbSelect.AppendLine(",Descarga_CodPostal");
            stbSelect.AppendLine(",Descarga_Rua");
            stbSelect.AppendLine(",Descarga_Policia");
            stbSelect.AppendLine(",Descarga_Morada");
            stbSelect.AppendLine(",Descarga_Localidade");
            stbSelect.AppendLine(",Descarga_Distrito");
            stbSelect.AppendLine(",Descarga_Pais");
            stbSelect.AppendLine(",SAFT_Afecta");
            stbSelect.AppendLine(") Values (");
            stbSelect.AppendLine("@Tipo");
            stbSelect.AppendLine(",@Numero");
            stbSelect.AppendLine(",@Ano");
            stbSelect.AppendLine(",@Terceiro");
            stbSelect.AppendLine(",@CliFor");
            stbSelect.AppendLine(",@Data_Inicio");
            stbSelect.AppendLine(",@Hora_Inicio");
            stbSelect.AppendLine(",@Data_Fim");
            stbSelect.AppendLine(",@Hora_Fim");
            stbSelect.AppendLine(",@Data_Recepcao");
            stbSelect.AppendLine(",@Data_Entrega");
            stbSelect.AppendLine(",@Carga_EntregaID");
            stbSelect.AppendLine(",@Carga_Armazem");
            stbSelect.AppendLine(",@Carga_ArmazemDescricao");
            stbSelect.AppendLine(",@Carga_Localizacao");
            stbSelect.AppendLine(",@Carga_CodPostal");
            stbSelect.AppendLine(",@Carga_Rua");
            stbSelect.AppendLine(",@Carga_Policia");
            stbSelect.AppendLine(",@Carga_Morada");
            stbSelect.AppendLine(",@Carga_Localidade");
            stbSelect.AppendLine(",@Carga_Distrito");
            stbSelect.AppendLine(",@Carga_Pais");
            stbSelect.AppendLine(",@Descarga_EntregaID");
            stbSelect.AppendLine(",@Descarga_Armazem");
            stbSelect.AppendLine(",@Descarga_ArmazemDescricao");
            stbSelect.AppendLine(",@Descarga_Localizacao");
            stbSelect.AppendLine(",@Descarga_CodPostal");
            stbSelect.AppendLine(",@Descarga_Rua");
            stbSelect.AppendLine(",@Descarga_Policia");
            stbSelect.AppendLine(",@Descarga_Morada");
            stbSelect.AppendLine(",@Descarga_Localidade");
            stbSelect.AppendLine(",@Descarga_Distrito");
            stbSelect.AppendLine(",@Descarga_Pais");
            stbSelect.AppendLine(",'C'");
            stbSelect.AppendLine(")");

            cmd.CommandText = stbSelect.ToString();
            // Inserts exactly one row; nothing here checks for an existing row with the same Tipo,
            // Numero and Ano.
            cmd.ExecuteNonQuery();       
        }
        /// <summary>
        /// Repeats the warehouse, customer and time-offset lookups of LancDadosTransporte without
        /// writing anything, and returns two display strings through the ref parameters. Its
        /// lookups and offset rules must stay in step with LancDadosTransporte so that the shown
        /// text matches what that method stores.
        /// </summary>
        public void getCargaDescarga(SqlCommand cmd, string armazem, string dataSys, string Utilizador, string Cliente, bool transpSemDataFim, bool DocTransporte, ref string carga, ref string descarga)
        {
            StringBuilder stbSelect = new StringBuilder();
            // Same warehouse lookup as the insert path; only Carga_Morada of these fields ends up
            // in the result.
            stbSelect.Append("Select * from Armazens  with(nolock) Where Codigo=@armazem ");
            string Carga_Localidade = "";
            string Carga_CodPostal = "";
            string Carga_Rua = "";
            string Carga_Porta = "";
            string Carga_Morada = "";
            string Carga_Distrito = "";
            string Carga_Pais = "";
            string ArmazemDescricao = "";
            string ArmazemCodigo = "";
            string ArmazemLocalizacao = "";

            string Descarga_Localidade = "";
            string Descarga_CodPostal = "";
            string Descarga_Rua = "";
            string Descarga_Porta = "";
            string Descarga_Morada = "";
            string Descarga_Distrito = "";
            string Descarga_Pais = "";
            string ClienteLocalizacao = "";

            // Parameters are cleared because the caller's command may still hold parameters from
            // earlier work.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = armazem;
            cmd.CommandText = stbSelect.ToString();
            SqlDataReader eTransp = cmd.ExecuteReader();
            if (eTransp.Read())
            {

                ArmazemCodigo = eTransp["Codigo"].ToString();
                Carga_Localidade = eTransp["Carga_Localidade"].ToString();
                Carga_CodPostal = eTransp["Carga_CodPostal"].ToString();
                Carga_Rua = eTransp["Carga_Rua"].ToString();
                Carga_Porta = eTransp["Carga_Policia"].ToString();
                Carga_Morada = eTransp["Carga_Morada"].ToString();
                Carga_Distrito = eTransp["Carga_Distrito"].ToString();
                Carga_Pais = eTransp["Carga_Pais"].ToString();
                ArmazemDescricao = eTransp["Carga_ArmazemDescricao"].ToString();
                ArmazemLocalizacao = eTransp["Carga_Localizacao"].ToString();
            }
            eTransp.Close();
            eTransp.Dispose();


   
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = Cliente;
            // Same customer lookup; only Morada from this row is used in the returned text.
            cmd.CommandText = "Select * from Clientes  with(nolock) Where Codigo=@codigo ";
            SqlDataReader eTranspCli = cmd.ExecuteReader();
            if (eTranspCli.Read())
            {
                Descarga_Localidade = eTranspCli["Local"].ToString();
                Descarga_CodPostal = eTranspCli["CodPost"].ToString();
                Descarga_Rua = eTranspCli["Rua"].ToString();
                Descarga_Porta = eTranspCli["Policia"].ToString();
                Descarga_Morada = eTranspCli["Morada"].ToString();
                Descarga_Distrito = eTranspCli["Distrito"].ToString();
                Descarga_Pais = eTranspCli["Pais"].ToString();
                ClienteLocalizacao = "";

            }
            eTranspCli.Close();
            eTranspCli.Dispose();

            // DADOS UTILIZADOR
            stbSelect = new StringBuilder();
            // Offsets are read exactly as in LancDadosTransporte so both methods compute the same
            // time.
            stbSelect.AppendLine("select Carga_DH_AddMinutos, Carga_DH_AddFuso ");
            stbSelect.AppendLine("From UtilConfGeral with(nolock) ");
            stbSelect.AppendLine("Where utilizador=@Utilizador ");
            cmd.Parameters.Clear();
            cmd.CommandText = stbSelect.ToString();
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            int Carga_DH_AddMinutos = 0;
            int Carga_DH_AddFuso = 0;
            SqlDataReader eUtilConfGeral = cmd.ExecuteReader();
            if (eUtilConfGeral.Read())
            {
                Carga_DH_AddMinutos = MainMod.drint(eUtilConfGeral["Carga_DH_AddMinutos"]);
                Carga_DH_AddFuso = MainMod.drint(eUtilConfGeral["Carga_DH_AddFuso"]);
            }
            eUtilConfGeral.Close();
            eUtilConfGeral.Dispose();


            // Same time shift as the insert path: Fuso hours subtracted, Minutos added, only when
            // DocTransporte is true.
            DateTime dInsDate = MainMod.drDateTime(dataSys);
            if (DocTransporte)
            {
                dInsDate = dInsDate.AddHours(Carga_DH_AddFuso * -1);
                dInsDate = dInsDate.AddMinutes(Carga_DH_AddMinutos);
            }
            string DataHoraHHMM = dInsDate.ToString("yyyy-MM-dd HH:mm");

            
            // Load text is the warehouse Morada, " - ", then the date and time; with Morada
            // "Armazem A" and 09:30 it ends "Armazem A - yyyy-MM-dd 09:30". If no warehouse row is
            // found the text starts with " - ".
            carga = Carga_Morada + " - " + DataHoraHHMM.Substring(0, 10) + " " + DataHoraHHMM.Substring(11);
            descarga = Descarga_Morada;
            // The unload text gets the same date and time only when there is an end time; with
            // transpSemDataFim it is just the customer Morada.
            if (!transpSemDataFim)
                descarga += " - " + DataHoraHHMM.Substring(0, 10) + " " + DataHoraHHMM.Substring(11);


        }

        #endregion

        #region CaixaBalcao

        /// <summary>
        /// Writes one MovCaixa row for a document payment on the user's cash desk. AfectaCaixa "NA"
        /// in any letter case skips everything, with no queries. Otherwise the method reads the
        /// user's Caixa and the payment method's refund flag before the insert, and lets exceptions
        /// from these steps reach the caller.
        /// </summary>
        public void LancaMovCaixa(SqlCommand cmd, string AfectaCaixa,
            DateTime DataSys, string Tipo, string Numero, string Ano, string PagaComo,
            decimal ValTotal, string Cambio, decimal ValCambio, string Utilizador, string NomeEntidade)
        {
            // This early return happens before any database access, so no MovCaixa row is written
            // for "NA".
            if (AfectaCaixa.ToUpper().Equals("NA"))
            {
                return;
            }

            // vai buscar a caixa do utilizador -------------------------------------------------------------------
            cmd.Parameters.Clear();
            // Caixa stays empty when the user has no UtilConfGeral row, and the insert then writes
            // an empty Caixa.
            cmd.CommandText = "Select Caixa from UtilConfGeral  with(nolock) Where Utilizador=@Utilizador";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            string Caixa = "";
            try
            {
                SqlDataReader alinha = cmd.ExecuteReader();
                if (alinha.Read())
                {
                    Caixa = alinha["Caixa"].ToString();
                }
                alinha.Close();
                alinha.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // verificar se o pagacomo é reembolso
            int Reembolso = 0;
            cmd.Parameters.Clear();
            // Looks up whether the PagaComo code is marked as a refund; a missing code leaves
            // Reembolso at 0.
            cmd.CommandText = " Select Reembolso from PagaComo Where Codigo=@cod";
            cmd.Parameters.Add("@cod", SqlDbType.VarChar, 1).Value = PagaComo;
            try
            {
                SqlDataReader alinha = cmd.ExecuteReader();
                if (alinha.Read())
                {
                    Reembolso = MainMod.drint(alinha["Reembolso"]);
                }
                alinha.Close();
                alinha.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Unlike the early "NA" return, a refund still inserts the row, but with Afecta set to
            // "NA".
            if (Reembolso == 1)
                AfectaCaixa = "NA";
            // carrega os dados para a caixa de balcão
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            // Data, Ano and Hora are all taken from DataSys; with a DataSys at 14:05 Hora becomes
            // "14:05" and Ano is its four-digit year.
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DataSys.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = DataSys.ToString("yyyy");
            cmd.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = AfectaCaixa;
            cmd.Parameters.Add("@PagaComo", SqlDbType.VarChar, 1).Value = PagaComo;
            // Every breakdown value, discount, VAT amount, rate and table code is inserted as zero
            // or empty; only ValorTotal carries the amount.
            cmd.Parameters.Add("@Valor1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TabIva1", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva2", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva3", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva4", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva5", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva6", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValorTotal", SqlDbType.Money).Value =ValTotal;
            cmd.Parameters.Add("@IvaIntra1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra6", SqlDbType.Money).Value = 0;
            // Cambio and ValCambio carry the exchange code and amount passed by the caller;
            // Observa is always empty.
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;            
            cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;          
            cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = "";                    
            cmd.Parameters.Add("@NomeEntidade", SqlDbType.VarChar, 50).Value = NomeEntidade;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // @DataSys is sent as a DateTime and is also reused in the Values list for
            // Estado_DataSys.
            cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = DataSys.ToString("HH:mm");            


            StringBuilder stbins = new StringBuilder();
            stbins.Append("INSERT INTO MovCaixa ");
            // The column list places Desconto4 to Desconto6 and the Tabiva columns after DataSys,
            // so any edit must keep the Values list in the same positions.
            stbins.Append(" (Caixa,Data,Tipo ,Numero,Ano ,PagaComo ,Cambio ,Observa ,Valor1 ,Valor2 ,Valor3 ,Valor4 ,Valor5 ,Valor6 ,Desconto1 ,Desconto2 ,Desconto3 ,ValIva1 ,ValIva2 ,ValIva3 ,ValIva4 ,ValIva5 ,ValIva6 ,TaxIva1 ,TaxIva2 ,TaxIva3 ,TaxIva4 ,TaxIva5 ,TaxIva6 ,Afecta ,ValorTotal ,Utilizador ,DataSys ,Desconto4 ,Desconto5 ,Desconto6 , Tabiva1 ,Tabiva2 ,Tabiva3 ,Tabiva4 ,Tabiva5 ,Tabiva6 ,ValCambio ,NomeEntidade ,IvaIntra1 ,IvaIntra2  ,IvaIntra3,IvaIntra4 ,IvaIntra5 ,IvaIntra6 ,Hora , Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, Integrou, IdentificaMovBanco ) Values ");
            // Fixed values set the row's state: Estado 'N', Estado_Motivo empty, Integrou 'N' and
            // IdentificaMovBanco empty; Estado_Utilizador reuses @Utilizador.
            stbins.Append(" (@Caixa,@Data,@Tipo ,@Numero,@Ano ,@PagaComo ,@Cambio ,@Observa ,@Valor1 ,@Valor2 ,@Valor3 ,@Valor4 ,@Valor5 ,@Valor6 , @Desconto1 ,@Desconto2 ,@Desconto3 ,@ValIva1 ,@ValIva2 ,@ValIva3 ,@ValIva4 ,@ValIva5 ,@ValIva6 ,@TaxIva1 ,@TaxIva2 ,@TaxIva3 ,@TaxIva4 ,@TaxIva5 ,@TaxIva6 ,@Afecta ,@ValorTotal ,@Utilizador ,@DataSys ,@Desconto4 ,@Desconto5 ,@Desconto6 , @Tabiva1 ,@Tabiva2 ,@Tabiva3 ,@Tabiva4  ,@Tabiva5 ,@Tabiva6 ,@ValCambio ,@NomeEntidade ,@IvaIntra1 ,@IvaIntra2  ,@IvaIntra3,@IvaIntra4 ,@IvaIntra5 ,@IvaIntra6 ,@Hora , 'N', @DataSys, @Utilizador, '','N','' ) ");
            cmd.CommandText = stbins.ToString();
            try
            {
                // Inserts one row per call; calling twice for the same document writes two
                // movements.
                cmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                throw ex;
            }

        }

        #endregion
    }
}
