/*
 * Writes a document's transport data, cash movement and per-tax-code summary rows to the database,
 * each method working through the SqlCommand the caller passes in. Every method clears that
 * command's parameters before each statement, because the previous statement's parameters would
 * otherwise still be attached. Each one first reads configuration rows and closes the reader
 * before the command is reused, then runs one parameterized INSERT (or one per tax code).
 * LancDadosTransporte merges the company's load address, the user's time settings and the caller's
 * unload address into a DadosTransporte row. LancaMovCaixa inserts a MovCaixa row into the user's
 * cash register, and CalculaImpostosMovTerceiro groups ImpostosMovProduto rows by tax code and VAT
 * table before inserting the ImpostosMovTerceiro rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using static AndroidImportService.MainMod;

namespace AndroidImportService
{
    internal partial class CVerba : object
    {
        /// <summary>
        /// Inserts one DadosTransporte row for the document Tipo/Numero/Ano of client Cliente,
        /// always as CliFor "C". The load side comes from ParamGeral, the unload side from Morada,
        /// Local, CodPostal and Pais, and the start time from dataSys, shifted only when
        /// DocTransporte is true. transpSemDataFim leaves the end date and time empty instead of
        /// copying the start. Three statements run in sequence on cmd, and each reader is closed
        /// before the next one is built.
        /// </summary>
        private void LancDadosTransporte(SqlCommand cmd, string dataSys
                                         , string Tipo, string Numero, string Ano, string Modulo, string Utilizador,
                                         string Morada, string Local, string CodPostal, string Pais, string Cliente,
                                         bool transpSemDataFim = false, bool DocTransporte = false)
        {
            StringBuilder SQL = new StringBuilder();
            // ------------------------------------------------------------------
            // Dados do Local de Carga
            // ------------------------------------------------------------------
            SQL.Append("Select LocalidadeEmpresa, CodPostEmpresa, RuaEmpresa, PoliciaEmpresa, MoradaEmpresa, DistritoEmpresa, PaisEmpresa, ");
            SQL.Append("Carga_ArmazemDescricao, Carga_Localizacao ");
            SQL.Append("From ParamGeral ");
            string Carga_Localidade = "";
            string Carga_CodPostal = "";
            string Carga_Rua = "";
            string Carga_Policia = "";
            string Carga_Morada = "";
            string Carga_Distrito = "";
            string Carga_Pais = "";
            string Carga_ArmazemDescricao = "";
            string Carga_Localizacao = "";
            // Clears whatever parameters the caller left on cmd. The ParamGeral query takes none,
            // but stale ones would still be sent with it.
            cmd.Parameters.Clear();
            cmd.CommandText = SQL.ToString();
            SqlDataReader rsAux = cmd.ExecuteReader();
            if (rsAux.Read())
            {
                Carga_Localidade = rsAux["LocalidadeEmpresa"].ToString();
                Carga_CodPostal = rsAux["CodPostEmpresa"].ToString();
                Carga_Rua = rsAux["RuaEmpresa"].ToString();
                Carga_Policia = rsAux["PoliciaEmpresa"].ToString();
                Carga_Morada = rsAux["MoradaEmpresa"].ToString();
                Carga_Distrito = rsAux["DistritoEmpresa"].ToString();
                Carga_Pais = rsAux["PaisEmpresa"].ToString();
                Carga_ArmazemDescricao = rsAux["Carga_ArmazemDescricao"].ToString();
                Carga_Localizacao = rsAux["Carga_Localizacao"].ToString();
            }
            // The reader is closed and disposed before cmd is given new text, so the connection is
            // free for the next query.
            rsAux.Close();
            rsAux.Dispose();
            // carregar os parametros do utilizador
            SQL = new StringBuilder();
            SQL.AppendLine("select Carga_IniTransp_AddMinutos, DesvioHorario ");
            SQL.AppendLine("From UtilConfGeral");
            SQL.AppendLine("Where utilizador=@Utilizador ");
            cmd.Parameters.Clear();
            cmd.CommandText = SQL.ToString();
            // The user code is sent as VarChar(2). The same size is used for the user in every
            // method here.
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // Both values stay 0 when the user has no UtilConfGeral row, so the start time is then
            // not shifted even for transport documents.
            int Carga_InitTransporte_AddMinutos = 0;
            int VariacaoHoraria = 0;
            SqlDataReader rsUtilConf = cmd.ExecuteReader();
            if (rsUtilConf.Read())
            {
                Carga_InitTransporte_AddMinutos = drint(rsUtilConf["Carga_IniTransp_AddMinutos"]);
                VariacaoHoraria = drint(rsUtilConf["DesvioHorario"]);
            }
            rsUtilConf.Close();
            rsUtilConf.Dispose();
            DateTime DataSysTransporte = drDateTime(dataSys);
            // The shift applies only to transport documents. The hour offset is subtracted and the
            // minute offset added, so a time of 10:00 with DesvioHorario 1 and
            // Carga_IniTransp_AddMinutos 15 becomes 09:15. An offset that crosses midnight also
            // moves the date part, because the arithmetic is done on the DateTime.
            if (DocTransporte == true)
            {
                DataSysTransporte = DataSysTransporte.AddHours(VariacaoHoraria * -1);
                DataSysTransporte = DataSysTransporte.AddMinutes(Carga_InitTransporte_AddMinutos);
            }
            // The "yyyy-MM-dd HH:mm" pattern gives a fixed layout. Characters 0–9 are the date and
            // characters 11–15 are the time, and the Substring calls below depend on exactly these
            // positions.
            string sys = DataSysTransporte.ToString("yyyy-MM-dd HH:mm");
            SQL = new StringBuilder();
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Cliente;
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
            // Date and time go into separate VarChar columns rather than one DateTime. With a
            // start of "… 09:15", Hora_Inicio receives "09:15".
            cmd.Parameters.Add("@Data_Inicio", SqlDbType.VarChar, 10).Value = (sys.Substring(0, 10));
            cmd.Parameters.Add("@Hora_Inicio", SqlDbType.VarChar, 5).Value = (sys.Substring(11, 5));
            // When transpSemDataFim is true, the end columns get empty strings. Otherwise the end
            // date and time are set equal to the start.
            if (transpSemDataFim == true)
            {
                cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = "";
                cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = "";
            }
            else
            {
                cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = (sys.Substring(0, 10));
                cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = (sys.Substring(11, 5));
            }
            // Reception date, delivery date and both delivery IDs are always written empty here.
            cmd.Parameters.Add("@Data_Recepcao", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Data_Entrega", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Carga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            // The load-side values are the ParamGeral fields read above, empty if that table had
            // no row. Their VarChar sizes must match the target columns, because SqlParameter
            // sends at most the declared size.
            cmd.Parameters.Add("@Carga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = Carga_ArmazemDescricao;
            cmd.Parameters.Add("@Carga_Localizacao", SqlDbType.VarChar, 30).Value = Carga_Localizacao;
            cmd.Parameters.Add("@Carga_CodPostal", SqlDbType.VarChar, 10).Value = Carga_CodPostal;
            cmd.Parameters.Add("@Carga_Rua", SqlDbType.VarChar, 50).Value = Carga_Rua;
            cmd.Parameters.Add("@Carga_Policia", SqlDbType.VarChar, 10).Value = Carga_Policia;
            cmd.Parameters.Add("@Carga_Morada", SqlDbType.VarChar, 50).Value = Carga_Morada;
            cmd.Parameters.Add("@Carga_Localidade", SqlDbType.VarChar, 50).Value = Carga_Localidade;
            cmd.Parameters.Add("@Carga_Distrito", SqlDbType.VarChar, 50).Value = Carga_Distrito;
            cmd.Parameters.Add("@Carga_Pais", SqlDbType.VarChar, 2).Value = Carga_Pais;
            cmd.Parameters.Add("@Descarga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            // On the unload side only the postcode, address, locality and country come from the
            // caller. The warehouse, location, street and district get the fixed text
            // "Desconhecido"/"Desconhecida", and the door number is left empty.
            cmd.Parameters.Add("@Descarga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = "Desconhecido";
            cmd.Parameters.Add("@Descarga_Localizacao", SqlDbType.VarChar, 30).Value = "Desconhecida";
            cmd.Parameters.Add("@Descarga_CodPostal", SqlDbType.VarChar, 10).Value = CodPostal;
            cmd.Parameters.Add("@Descarga_Rua", SqlDbType.VarChar, 50).Value = "Desconhecida";
            cmd.Parameters.Add("@Descarga_Policia", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Descarga_Morada", SqlDbType.VarChar, 50).Value = Morada;
            cmd.Parameters.Add("@Descarga_Localidade", SqlDbType.VarChar, 50).Value = Local;
            cmd.Parameters.Add("@Descarga_Distrito", SqlDbType.VarChar, 50).Value = "Desconhecido";
            cmd.Parameters.Add("@Descarga_Pais", SqlDbType.VarChar, 2).Value = Pais;
            cmd.Parameters.Add("@Saft_Afecta", SqlDbType.VarChar, 1).Value = "C";
            SQL = new StringBuilder();
            // The column list and the Values list must stay in the same order and count. Each
            // value is matched to its column by position, and each @name is matched to the
            // parameters added above.
            SQL.AppendLine("Insert Into DadosTransporte (");
            SQL.AppendLine("Tipo");
            SQL.AppendLine(",Numero");
            SQL.AppendLine(",Ano");
            SQL.AppendLine(",Terceiro");
            SQL.AppendLine(",CliFor");
            SQL.AppendLine(",Data_Inicio");
            SQL.AppendLine(",Hora_Inicio");
            SQL.AppendLine(",Data_Fim");
            SQL.AppendLine(",Hora_Fim");
            SQL.AppendLine(",Data_Recepcao");
            SQL.AppendLine(",Data_Entrega");
            SQL.AppendLine(",Carga_EntregaID");
            SQL.AppendLine(",Carga_ArmazemDescricao");
            SQL.AppendLine(",Carga_Localizacao");
            SQL.AppendLine(",Carga_CodPostal");
            SQL.AppendLine(",Carga_Rua");
            SQL.AppendLine(",Carga_Policia");
            SQL.AppendLine(",Carga_Morada");
            SQL.AppendLine(",Carga_Localidade");
            SQL.AppendLine(",Carga_Distrito");
            SQL.AppendLine(",Carga_Pais");
            SQL.AppendLine(",Descarga_EntregaID");
            SQL.AppendLine(",Descarga_ArmazemDescricao");
            SQL.AppendLine(",Descarga_Localizacao");
            SQL.AppendLine(",Descarga_CodPostal");
            SQL.AppendLine(",Descarga_Rua");
            SQL.AppendLine(",Descarga_Policia");
            SQL.AppendLine(",Descarga_Morada");
            SQL.AppendLine(",Descarga_Localidade");
            SQL.AppendLine(",Descarga_Distrito");
            SQL.AppendLine(",Descarga_Pais");
            SQL.AppendLine(",SAFT_Afecta ");
            SQL.AppendLine(") Values (");
            SQL.AppendLine("@Tipo");
            SQL.AppendLine(",@Numero");
            SQL.AppendLine(",@Ano");
            SQL.AppendLine(",@Terceiro");
            SQL.AppendLine(",@CliFor");
            SQL.AppendLine(",@Data_Inicio");
            SQL.AppendLine(",@Hora_Inicio");
            SQL.AppendLine(",@Data_Fim");
            SQL.AppendLine(",@Hora_Fim");
            SQL.AppendLine(",@Data_Recepcao");
            SQL.AppendLine(",@Data_Entrega");
            SQL.AppendLine(",@Carga_EntregaID");
            SQL.AppendLine(",@Carga_ArmazemDescricao");
            SQL.AppendLine(",@Carga_Localizacao");
            SQL.AppendLine(",@Carga_CodPostal");
            SQL.AppendLine(",@Carga_Rua");
            SQL.AppendLine(",@Carga_Policia");
            SQL.AppendLine(",@Carga_Morada");
            SQL.AppendLine(",@Carga_Localidade");
            SQL.AppendLine(",@Carga_Distrito");
            SQL.AppendLine(",@Carga_Pais");
            SQL.AppendLine(",@Descarga_EntregaID");
            SQL.AppendLine(",@Descarga_ArmazemDescricao");
            SQL.AppendLine(",@Descarga_Localizacao");
            SQL.AppendLine(",@Descarga_CodPostal");
            SQL.AppendLine(",@Descarga_Rua");
            SQL.AppendLine(",@Descarga_Policia");
            SQL.AppendLine(",@Descarga_Morada");
            SQL.AppendLine(",@Descarga_Localidade");
            SQL.AppendLine(",@Descarga_Distrito");
            SQL.AppendLine(",@Descarga_Pais");
            SQL.AppendLine(",@SAFT_Afecta");
            SQL.AppendLine(")");
            cmd.CommandText = SQL.ToString();
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one MovCaixa row for the document into the cash register configured for
        /// Utilizador. Only ValTotal, Cambio, ValCambio, PagaComo, AfectaCaixa and the date and
        /// time parts of DataSys carry real values; all per-rate value, discount and VAT fields are
        /// written as zero or empty.
        /// </summary>
        private void LancaMovCaixa(SqlCommand cmd, string AfectaCaixa, DateTime DataSys, string Tipo, string Numero, string Ano,
                                      string PagaComo, decimal ValTotal, string Cambio, decimal ValCambio, string Utilizador, string NomeEntidade)
        {
            // Stays empty when the user has no UtilConfGeral row. The movement is then still
            // inserted, with an empty Caixa.
            string Caixa = "";

            // An AfectaCaixa of "NA", in any letter case, means the document does not touch the
            // cash register. The method returns before any query runs. Any other value, including
            // an empty one, goes on to insert.
            if (AfectaCaixa.ToUpper().Equals("NA")) return;

            cmd.Parameters.Clear();
            cmd.CommandText = "Select Caixa from UtilConfGeral Where Utilizador=@Utilizador";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;

            try
            {
                SqlDataReader rsAux = cmd.ExecuteReader();
                if (rsAux.Read())
                {
                    Caixa = rsAux["Caixa"].ToString();
                }
                rsAux.Close();
                rsAux.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // --------------------------------------
            // Movimento de Caixa
            // --------------------------------------
            cmd.Parameters.Clear();
            // Parameters are cleared again after the Caixa lookup. The INSERT below needs every
            // one of these names to be declared, including the zeroed per-rate fields.
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            // Data, Hora and HoraSys are all taken from DataSys. A DataSys at 14:05:30 gives Hora
            // "14:05" and HoraSys "14:05:30", while @DataSys keeps the full DateTime.
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DataSys.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = DataSys.ToString("yyyy");
            cmd.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = AfectaCaixa;
            cmd.Parameters.Add("@PagaComo", SqlDbType.VarChar, 1).Value = PagaComo;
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
            // The total is the only amount passed through. The six value, discount, VAT, rate and
            // intra-community VAT slots are all zero and the VAT table codes are empty.
            cmd.Parameters.Add("@ValorTotal", SqlDbType.Money).Value = ValTotal;
            cmd.Parameters.Add("@IvaIntra1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = "";
            cmd.Parameters.Add("@NomeEntidade", SqlDbType.VarChar, 50).Value = "";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = DataSys.ToString("HH:mm");
            cmd.Parameters.Add("@HoraSys", SqlDbType.VarChar, 8).Value = DataSys.ToString("HH:mm:ss");
            StringBuilder SQL = new StringBuilder();
            SQL.Append("INSERT INTO MovCaixa ");
            // The column list and the Values list pair up by position, and their order differs
            // from the order the parameters were added in. When adding a column, insert it at the
            // same position in both lists.
            SQL.Append(" (Caixa,Data,Tipo ,Numero,Ano ,PagaComo ,Cambio ,Observa ,Valor1 ,Valor2 ,Valor3 ,Valor4 ,Valor5 ,Valor6 ,Desconto1 ,Desconto2 ,Desconto3 ,ValIva1 ,ValIva2 ,ValIva3 ,ValIva4 ,ValIva5 ,ValIva6 ,TaxIva1 ,TaxIva2 ,TaxIva3 ,TaxIva4 ,TaxIva5,TaxIva6, Afecta ,ValorTotal ,Utilizador ,DataSys ,Desconto4 ,Desconto5 ,Desconto6 , Tabiva1 ,Tabiva2 ,Tabiva3 , Tabiva4, Tabiva5, Tabiva6,ValCambio ,NomeEntidade ,IvaIntra1 ,IvaIntra2  ,IvaIntra3,IvaIntra4 ,IvaIntra5 ,IvaIntra6 ,Hora ,HoraSys, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo ) Values ");
            // The status columns are filled inline. Estado is 'N', Estado_DataSys and
            // Estado_Utilizador reuse @DataSys and @Utilizador, and Estado_Motivo is empty. So
            // these two parameters are each referenced twice in the statement.
            SQL.Append(" (@Caixa,@Data,@Tipo ,@Numero,@Ano ,@PagaComo ,@Cambio ,@Observa ,@Valor1 ,@Valor2 ,@Valor3 ,@Valor4 ,@Valor5 ,@Valor6 , @Desconto1 ,@Desconto2 ,@Desconto3 ,@ValIva1 ,@ValIva2 ,@ValIva3 ,@ValIva4 ,@ValIva5 ,@ValIva6 ,@TaxIva1 ,@TaxIva2 ,@TaxIva3 ,@TaxIva4 ,@TaxIva5 ,@TaxIva6 ,@Afecta ,@ValorTotal ,@Utilizador ,@DataSys ,@Desconto4 ,@Desconto5 ,@Desconto6 , @Tabiva1 ,@Tabiva2 ,@Tabiva3 ,@Tabiva4 ,@Tabiva5 ,@Tabiva6  ,@ValCambio ,@NomeEntidade ,@IvaIntra1 ,@IvaIntra2  ,@IvaIntra3, @IvaIntra4 , @IvaIntra5 , @IvaIntra6 ,@Hora ,@HoraSys, 'N', @DataSys, @Utilizador, '' ) ");
            cmd.CommandText = SQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds one ImpostosMovTerceiro row per tax code found among the document's
        /// ImpostosMovProduto rows with Processa='S'. Incidence, tax and VAT are summed per code,
        /// and split across up to six VAT tables within each code. CliFor "C" takes the rounding
        /// settings from Clientes and any other value takes them from Fornece. Nothing is inserted
        /// if the document has no such rows.
        /// </summary>
        internal static void CalculaImpostosMovTerceiro(SqlCommand cmd, string CliFor, string Terceiro, string Tipo, string Numero, string Ano, DateTime DataSys, string Utilizador)
        {
            bool existeImpostos = false;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            // NoLock reads without taking shared locks. The query has no ORDER BY, and grouping
            // below relies on rows with the same CodigoImposto arriving one after another. A code
            // that reappears after a different one opens a new slot.
            cmd.CommandText = "Select * from ImpostosMovProduto With (NoLock) Where Processa='S' and Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
            // Fixed capacity is 20 tax codes, each with 6 VAT-table slots, and these index ranges
            // bound every array below. A 21st distinct code would move the counter to 20 and throw
            // IndexOutOfRangeException.
            string[,] TabIva = new string[20, 6];
            decimal[,] TaxaIva = new decimal[20, 6];
            decimal[,] IncidIva = new decimal[20, 6];
            decimal[,] ValorIva = new decimal[20, 6];
            string[] CodigoImposto = new string[20];
            decimal[] Incidencia = new decimal[20];
            decimal[] Imposto = new decimal[20];
            decimal[] ValorIvaT = new decimal[20];
            // Codes and VAT-table names start as "" rather than null, because the loops below call
            // ToUpper and Trim on them and compare them with "".
            for (int i = 0; i < 20; i++)
            {
                CodigoImposto[i] = "";
                Incidencia[i] = 0;
                Imposto[i] = 0;
                ValorIvaT[i] = 0;
                for (int j = 0; j < 6; j++)
                {
                    TabIva[i, j] = "";
                    TaxaIva[i, j] = 0;
                    IncidIva[i, j] = 0;
                    ValorIva[i, j] = 0;
                }
            }
            // -1 marks "no row read yet". The first row sets it to 0, and afterwards it is always
            // the index of the code currently being accumulated.
            int contador = -1;
            SqlDataReader rsAux = cmd.ExecuteReader();
            while (rsAux.Read())
            {
                existeImpostos = true;
                if (contador == -1) contador = 0;
                // The code comparison ignores letter case. For the first row slot 0 is still "",
                // so it differs, no increment happens and the code is stored in slot 0. A
                // different code later moves to the next slot, because the current one is already
                // filled.
                if (CodigoImposto[contador].ToUpper() != rsAux["CodigoImposto"].ToString().ToUpper())
                {
                    if (CodigoImposto[contador].ToUpper() != "") contador++;
                    CodigoImposto[contador] = rsAux["CodigoImposto"].ToString();
                }
                for (int j = 0; j < 6; j++)
                {
                    // Picks the VAT slot for this row. It is either the slot already holding this
                    // table, or the first empty slot when the row has a table. Example: tables T1,
                    // T2, T1 in that order fill slot 0 with the two T1 rows summed and slot 1 with
                    // T2. A row with an empty table also matches the first still-empty slot, since
                    // "" equals "". A seventh distinct table finds no slot and is counted only in
                    // the per-code totals.
                    if (TabIva[contador, j] == rsAux["TabIva"].ToString() || (TabIva[contador, j] == "" && rsAux["TabIva"].ToString() != ""))
                    {
                        TabIva[contador, j] = rsAux["TabIva"].ToString();
                        // The rate is overwritten by each matching row rather than summed, so the
                        // slot keeps the rate of the last row seen for that table.
                        TaxaIva[contador, j] = drdecimal(rsAux["TaxaIVa"]);
                        IncidIva[contador, j] = IncidIva[contador, j] + drdecimal(rsAux["Imposto"]);
                        ValorIva[contador, j] = ValorIva[contador, j] + drdecimal(rsAux["ValorIva"]);
                        break;
                    }
                }
                // Per-code totals accumulate for every row, whether or not a VAT slot matched.
                Incidencia[contador] = Incidencia[contador] + drdecimal(rsAux["Incidencia"]);
                Imposto[contador] = Imposto[contador] + drdecimal(rsAux["Imposto"]);
                ValorIvaT[contador] = ValorIvaT[contador] + drdecimal(rsAux["ValorIva"]);
            }
            rsAux.Close();
            rsAux.Dispose();
            // With no qualifying rows, the method stops here, without reading the client or
            // supplier record or inserting anything.
            if (existeImpostos == false) return;
            // ------------------------------------------------------------------------------------------------------
            // Ler parametros do Cliente
            // ------------------------------------------------------------------------------------------------------
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // The comparison is exact and case-sensitive. Only "C" reads Clientes, and every other
            // value, including "c", reads Fornece.
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Clientes with (NoLock) where codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Fornece with (NoLock) where codigo=@Codigo";
            }
            // Both stay 0 if the third party is not found. They are passed to ArredondaVal as the
            // decimals and rounding settings for the tax amount.
            int ArreIvaGeral = 0;
            int DecIvaGeral = 0;
            rsAux = cmd.ExecuteReader();
            if (rsAux.Read())
            {
                ArreIvaGeral = drint(rsAux["ArreIvaGeral"]);
                DecIvaGeral = drint(rsAux["DecIvaGeral"]);
            }
            rsAux.Close();
            rsAux.Dispose();
            // *********************************************
            for (int i = 0; i < 20; i++)
            {
                // Filled slots are contiguous from 0, but all 20 are scanned. Slots whose code is
                // empty or whitespace are skipped, so each distinct code collected produces
                // exactly one INSERT.
                if (CodigoImposto[i].Trim().Length != 0)
                {
                    // Parameters are rebuilt for each code, because the same cmd is reused and the
                    // previous code's values must not carry over.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 20).Value = CodigoImposto[i];
                    cmd.Parameters.Add("@Incidencia", SqlDbType.Money).Value = Incidencia[i];
                    // Only the tax amount is rounded with the third party's settings. Incidence
                    // and all per-table VAT amounts are stored exactly as summed.
                    cmd.Parameters.Add("@Imposto", SqlDbType.Money).Value = ArredondaVal(Imposto[i], DecIvaGeral, ArreIvaGeral);
                    // VAT table codes are sent as VarChar(3) here, while LancaMovCaixa declares
                    // its TabIva parameters as VarChar(2).
                    cmd.Parameters.Add("@TabIva1", SqlDbType.VarChar, 3).Value = TabIva[i, 0];
                    cmd.Parameters.Add("@TabIva2", SqlDbType.VarChar, 3).Value = TabIva[i, 1];
                    cmd.Parameters.Add("@TabIva3", SqlDbType.VarChar, 3).Value = TabIva[i, 2];
                    cmd.Parameters.Add("@TabIva4", SqlDbType.VarChar, 3).Value = TabIva[i, 3];
                    cmd.Parameters.Add("@TabIva5", SqlDbType.VarChar, 3).Value = TabIva[i, 4];
                    cmd.Parameters.Add("@TabIva6", SqlDbType.VarChar, 3).Value = TabIva[i, 5];
                    cmd.Parameters.Add("@TaxaIva1", SqlDbType.Money).Value = TaxaIva[i, 0];
                    cmd.Parameters.Add("@TaxaIva2", SqlDbType.Money).Value = TaxaIva[i, 1];
                    cmd.Parameters.Add("@TaxaIva3", SqlDbType.Money).Value = TaxaIva[i, 2];
                    cmd.Parameters.Add("@TaxaIva4", SqlDbType.Money).Value = TaxaIva[i, 3];
                    cmd.Parameters.Add("@TaxaIva5", SqlDbType.Money).Value = TaxaIva[i, 4];
                    cmd.Parameters.Add("@TaxaIva6", SqlDbType.Money).Value = TaxaIva[i, 5];
                    cmd.Parameters.Add("@IncidIva1", SqlDbType.Money).Value = IncidIva[i, 0];
                    cmd.Parameters.Add("@IncidIva2", SqlDbType.Money).Value = IncidIva[i, 1];
                    cmd.Parameters.Add("@IncidIva3", SqlDbType.Money).Value = IncidIva[i, 2];
                    cmd.Parameters.Add("@IncidIva4", SqlDbType.Money).Value = IncidIva[i, 3];
                    cmd.Parameters.Add("@IncidIva5", SqlDbType.Money).Value = IncidIva[i, 4];
                    cmd.Parameters.Add("@IncidIva6", SqlDbType.Money).Value = IncidIva[i, 5];
                    cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = ValorIva[i, 0];
                    cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = ValorIva[i, 1];
                    cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = ValorIva[i, 2];
                    cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = ValorIva[i, 3];
                    cmd.Parameters.Add("@ValIva5", SqlDbType.Money).Value = ValorIva[i, 4];
                    cmd.Parameters.Add("@ValIva6", SqlDbType.Money).Value = ValorIva[i, 5];
                    cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = ValorIvaT[i];
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    StringBuilder SQL = new StringBuilder();
                    SQL.AppendLine("Insert Into ImpostosMovTerceiro (");
                    SQL.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, CodigoImposto, Incidencia, Imposto, ");
                    SQL.AppendLine("TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, TaxaIva1, TaxaIva2, TaxaIva3, TaxaIva4, TaxaIva5, TaxaIva6, ");
                    SQL.AppendLine("IncidIva1, IncidIva2, IncidIva3, IncidIva4, IncidIva5, IncidIva6, ");
                    SQL.AppendLine("ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, ValorIva, ");
                    SQL.AppendLine("DataSys, Utilizador, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo ");
                    SQL.AppendLine(") Values (");
                    SQL.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @CodigoImposto, @Incidencia, @Imposto, ");
                    SQL.AppendLine("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TaxaIva1, @TaxaIva2, @TaxaIva3, @TaxaIva4, @TaxaIva5, @TaxaIva6, ");
                    SQL.AppendLine("@IncidIva1, @IncidIva2, @IncidIva3, @IncidIva4, @IncidIva5, @IncidIva6, ");
                    SQL.AppendLine("@ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @ValorIva, ");
                    // As in LancaMovCaixa, the status columns are filled inline with 'N', the same
                    // @DataSys and @Utilizador, and an empty motive.
                    SQL.AppendLine("@DataSys, @Utilizador, 'N', @DataSys, @Utilizador, ''");
                    SQL.AppendLine(")");
                    cmd.CommandText = SQL.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
