/*
 * Copies reference data from a SQL Server database into an SQLite database one table at a time,
 * then renames a file when every step has succeeded. One SqlCommand on one open SqlConnection runs
 * each source query, and one SQLiteCommand with named parameters inserts the rows it returns one
 * by one. Both command objects are reused across sections: parameters are cleared and declared
 * again, the insert text is set once per section, and only parameter values change per row.
 * Sections run in a fixed order, with two helper methods of the same class called between them. A
 * failing section closes the connections and returns "exp_" plus the section name and error text;
 * success returns an empty string.
 */
using System;
using System.Data;
using System.Text;

namespace AndroidImportService
{
public partial class cVAUtil
{
    /// <summary>
    /// Builds the SQLite copy and reports the outcome as a string. i_ser, i_db, i_l and i_p give
    /// the SQL Server connection, connstrLite opens the SQLite database, and db_filename is the
    /// file renamed at the end. listaarmazens is passed on to ProdutosInventario_InsertRegistos,
    /// IMG set to 1 turns on product photo copying, and UETIQ set to 1 adds the label step. The
    /// result is "" on success, "exp_..." on a failure caught here, or the unchanged non-blank text
    /// of a helper.
    /// </summary>
    private string SQLToSQLite_VAUtil0(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string connstrLite, string db_filename, string listaarmazens, int UETIQ)
    {
        // ligacao2 is the only SQL Server connection the source queries read from.
        // MainMod.ConnStrManual builds its connection string from the server, database, login and
        // password arguments.
        System.Data.SqlClient.SqlConnection ligacao2 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
        try
        {
            ligacao2.Open();
        }
        catch (Exception ex)
        {
            // Failing here returns before the SQLite database is opened, so nothing has been
            // written yet.
            return "exp_" + ex.Message;
        }

        // ligacao3 uses the same credentials and is opened and closed straight away, so a second
        // connection that cannot be made stops the run before any copying. Nothing reads through
        // it; only two catch blocks further down look at its state and dispose it.
        System.Data.SqlClient.SqlConnection ligacao3 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
        try
        {
            ligacao3.Open();
            ligacao3.Close();
        }
        catch (Exception ex)
        {
            // The message has no table name, just like the first connection failure, so the two
            // cases give the same kind of result.
            return "exp_" + ex.Message;
        }

        // cmdAux runs every source query below, each with its own CommandText. A SqlConnection
        // without multiple active result sets allows only one open data reader at a time, so each
        // section must close its reader before the next ExecuteReader on ligacao2.
        System.Data.SqlClient.SqlCommand cmdAux = new System.Data.SqlClient.SqlCommand();
        cmdAux.Connection = ligacao2;
        // CommandTimeout is in seconds. The same MainMod.cmdTimeout value is set again before most
        // later queries, and nothing in this method changes it in between.
        cmdAux.CommandTimeout = MainMod.cmdTimeout;

        // Every insert goes through cn2. The target tables are not created here, so the SQLite
        // file must already hold tables whose column names match the insert statements below.
        System.Data.SQLite.SQLiteConnection cn2 = new System.Data.SQLite.SQLiteConnection(connstrLite);

        try
        {
            cn2.Open();
        }
        catch (Exception ex)
        {
            // A failure here returns without closing ligacao2, which is open at this point.
            return "exp_" + ex.Message;
        }

        // cnn2 is the single insert command for the SQLite side until it is recreated before the
        // lookup-table section.
        System.Data.SQLite.SQLiteCommand cnn2 = new System.Data.SQLite.SQLiteCommand();
        cnn2.Connection = cn2;
        try
        {
            // With journal_mode OFF there is no rollback journal, and with synchronous 0 SQLite
            // does not wait for writes to reach the disk. This speeds up the thousands of
            // single-row inserts that follow. An interrupted run can then leave the file damaged,
            // and the rename at the end happens only after every section has returned without
            // error.
            cnn2.CommandText = "PRAGMA journal_mode = OFF";
            cnn2.ExecuteNonQuery();
            cnn2.CommandText = "PRAGMA synchronous = 0";
            cnn2.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Each error path below releases resources in this order: SQLite command, SQLite
            // connection, SQL command, SQL connection.
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();
            return "exp_" + ex.Message;
        }

        // cV is set up with the same server credentials and the literal "SUPERVISOR". In this
        // method it is only passed on to ProdutosInventario_InsertRegistos.
        CVerba cV = new CVerba();
        cV.Init(i_ser, i_db, i_l, i_p, "SUPERVISOR", "");
        System.Data.SqlClient.SqlDataReader datareader;
        StringBuilder strSQL, strSQLInsert;

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The general parameters section. The query has no Where clause, so it returns every row
        // of ParamGeral, but only the first row is read and copied.
        strSQL.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
        strSQL.Append(" ParamGeral.ContribuinteEmpresa ,  ParamGeral.DescRef0,ParamGeral.DescRef1, ");
        strSQL.Append(" ParamGeral.ProdDiversos,ParamGeral.ProdDiversos2,ParamGeral.ProdDiversos3,ParamGeral.ProdDiversos4,ParamGeral.ProdDiversos5,ParamGeral.ProdDiversos6,ParamGeral.ProdDiversos7,ParamGeral.ProdDiversos8 ");
        strSQL.Append(", ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
        strSQL.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor ");
        strSQL.Append(", CliDiversos, FornDiversos  ");
        // The nolock hint reads without waiting on shared locks, so rows being changed by other
        // sessions at that moment can be read in their uncommitted state.
        strSQL.Append("From ParamGeral with (nolock) ");

        cmdAux.CommandText = strSQL.ToString();

        try
        {
            datareader = cmdAux.ExecuteReader();
            // When ParamGeral has no rows, nothing is inserted into the SQLite ParamGeral table
            // and the run goes on to the next section without an error.
            if (datareader.Read())
            {
                // This insert runs at most once, so each parameter is added together with its
                // value instead of being declared first and filled per row as in later sections.
                cnn2.Parameters.Clear();
                cnn2.Parameters.Add("@ZerarProduto", System.Data.DbType.Int16).Value = MainMod.drint(datareader["ZerarProduto"]);
                cnn2.Parameters.Add("@CasaDec", System.Data.DbType.Int16).Value = MainMod.drint(datareader["CasaDec"]);
                cnn2.Parameters.Add("@CasaDecPreco", System.Data.DbType.Int16).Value = MainMod.drint(datareader["CasaDecPreco"]);
                cnn2.Parameters.Add("@CasaDecQuant", System.Data.DbType.Int16).Value = MainMod.drint(datareader["CasaDecQuant"]);
                // ToString on a database NULL gives "", so these text settings arrive in SQLite as
                // empty strings rather than NULL.
                cnn2.Parameters.Add("@NomeEmpresa", System.Data.DbType.String).Value = datareader["NomeEmpresa"].ToString();
                cnn2.Parameters.Add("@ContribuinteEmpresa", System.Data.DbType.String).Value = datareader["ContribuinteEmpresa"].ToString();
                cnn2.Parameters.Add("@DescRef0", System.Data.DbType.String).Value = datareader["DescRef0"].ToString();
                cnn2.Parameters.Add("@DescRef1", System.Data.DbType.String).Value = datareader["DescRef1"].ToString();
                // The eight ProdDiversos values are given raw, without ToString. A database NULL
                // therefore reaches SQLite as DBNull and is stored as NULL, unlike the text fields
                // above.
                cnn2.Parameters.Add("@ProdDiversos", System.Data.DbType.String).Value = datareader["ProdDiversos"];
                cnn2.Parameters.Add("@ProdDiversos2", System.Data.DbType.String).Value = datareader["ProdDiversos2"];
                cnn2.Parameters.Add("@ProdDiversos3", System.Data.DbType.String).Value = datareader["ProdDiversos3"];
                cnn2.Parameters.Add("@ProdDiversos4", System.Data.DbType.String).Value = datareader["ProdDiversos4"];
                cnn2.Parameters.Add("@ProdDiversos5", System.Data.DbType.String).Value = datareader["ProdDiversos5"];
                cnn2.Parameters.Add("@ProdDiversos6", System.Data.DbType.String).Value = datareader["ProdDiversos6"];
                cnn2.Parameters.Add("@ProdDiversos7", System.Data.DbType.String).Value = datareader["ProdDiversos7"];
                cnn2.Parameters.Add("@ProdDiversos8", System.Data.DbType.String).Value = datareader["ProdDiversos8"];

                cnn2.Parameters.Add("@ControlEspecifico", System.Data.DbType.Int16).Value = MainMod.drint(datareader["ControlEspecifico"]);
                cnn2.Parameters.Add("@ControlOficial", System.Data.DbType.Int16).Value = MainMod.drint(datareader["ControlOficial"]);
                cnn2.Parameters.Add("@Corte1", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Corte1"]);
                cnn2.Parameters.Add("@Corte2", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Corte2"]);
                // Divisao and the two Divisor fields go through MainMod.drdecimal and are sent as
                // DbType.Double. The other numeric settings go through MainMod.drint and are sent
                // as Int16.
                cnn2.Parameters.Add("@Divisao", System.Data.DbType.Double).Value = MainMod.drdecimal(datareader["Divisao"]);
                cnn2.Parameters.Add("@Prefixo1Preco", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Prefixo1Preco"]);
                cnn2.Parameters.Add("@Prefixo2Preco", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Prefixo2Preco"]);
                cnn2.Parameters.Add("@PrefixoPrecoCorte1", System.Data.DbType.Int16).Value = MainMod.drint(datareader["PrefixoPrecoCorte1"]);
                cnn2.Parameters.Add("@PrefixoPrecoCorte2", System.Data.DbType.Int16).Value = MainMod.drint(datareader["PrefixoPrecoCorte2"]);
                cnn2.Parameters.Add("@PrefixoPrecoDivisor", System.Data.DbType.Double).Value = MainMod.drdecimal(datareader["PrefixoPrecoDivisor"]);
                cnn2.Parameters.Add("@Prefixo1Quant", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Prefixo1Quant"]);
                cnn2.Parameters.Add("@Prefixo2Quant", System.Data.DbType.Int16).Value = MainMod.drint(datareader["Prefixo2Quant"]);
                cnn2.Parameters.Add("@PrefixoQuantCorte1", System.Data.DbType.Int16).Value = MainMod.drint(datareader["PrefixoQuantCorte1"]);
                cnn2.Parameters.Add("@PrefixoQuantCorte2", System.Data.DbType.Int16).Value = MainMod.drint(datareader["PrefixoQuantCorte2"]);
                cnn2.Parameters.Add("@PrefixoQuantDivisor", System.Data.DbType.Double).Value = MainMod.drdecimal(datareader["PrefixoQuantDivisor"]);
                cnn2.Parameters.Add("@CliDiversos", System.Data.DbType.String).Value = datareader["CliDiversos"].ToString();
                cnn2.Parameters.Add("@FornDiversos", System.Data.DbType.String).Value = datareader["FornDiversos"].ToString();

                // The insert column list and the values list are matched by position only.
                // Reordering one without the other would store values in the wrong columns.
                strSQLInsert.Append("Insert Into ParamGeral (");
                strSQLInsert.Append("ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                // The source value ProdDiversos goes into the SQLite column ProdutoDiversos1,
                // while ProdDiversos2 to 8 keep the same numbers. CliDiversos and FornDiversos
                // come before the Control fields here but after them in the select, which does not
                // matter because values are bound by name.
                strSQLInsert.Append("ContribuinteEmpresa, DescRef0, DescRef1, ProdutoDiversos1, ProdutoDiversos2, ProdutoDiversos3, ProdutoDiversos4, ProdutoDiversos5, ProdutoDiversos6, ProdutoDiversos7, ProdutoDiversos8");
                strSQLInsert.Append(", CliDiversos, FornDiversos");
                strSQLInsert.Append(", ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
                strSQLInsert.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor");
                strSQLInsert.Append(") values (");
                strSQLInsert.Append("@ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                strSQLInsert.Append("@ContribuinteEmpresa, @DescRef0, @DescRef1, @ProdDiversos, @ProdDiversos2, @ProdDiversos3, @ProdDiversos4, @ProdDiversos5, @ProdDiversos6, @ProdDiversos7, @ProdDiversos8 ");
                strSQLInsert.Append(", @CliDiversos, @FornDiversos");
                strSQLInsert.Append(", @ControlEspecifico, @ControlOficial, @Corte1, @Corte2, @Divisao, @Prefixo1Preco, @Prefixo2Preco, @PrefixoPrecoCorte1, @PrefixoPrecoCorte2, @PrefixoPrecoDivisor, ");
                strSQLInsert.Append("@Prefixo1Quant, @Prefixo2Quant, @PrefixoQuantCorte1, @PrefixoQuantCorte2, @PrefixoQuantDivisor");
                strSQLInsert.Append(")");

                // The command text is assigned after the parameters are added. SQLite binds the @
                // names when the statement runs, so the order of these two steps does not matter.
                cnn2.CommandText = strSQLInsert.ToString();
                try
                {
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // An insert failure lands here while the reader is still open, so the reader
                    // is closed first. The returned text names ParamGeral so the caller can tell
                    // which section failed.
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "ParamGeral" + " " + ex.Message;
                }

            }
            // Closing the reader frees ligacao2 for the next ExecuteReader on the same connection.
            datareader.Close();
        }
        catch (Exception ex)
        {
            // This outer catch takes failures of ExecuteReader or Read themselves. The reader may
            // not exist in that case, so it is not closed here.
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();
            return "exp_" + "ParamGeral" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();


        // The user configuration section produces one row per UtilConfGeral entry. Login,
        // Password, vendor and vendor location are wrapped in IsNull, so missing values become ''.
        strSQL.AppendLine("Select isnull(ConfiguraExportVendedores.Localizacao,'') as LocalizacaoOrigem, UtilConfGeral.Utilizador,  IsNull(Utilizador.Login,'') as Login, IsNull(Utilizador.Password,'') as Password, ");
        strSQL.AppendLine("isnull(ConfiguraExportVendedores.Vendedor,'') as Vendedor, UtilConfGeral.NaoPermiteLanRefExpirada, UtilConfGeral.NaoPermiteLanRefExpiradaMeses, UtilConfGeral.Precario, UtilConfGeral.PVP  ");
        // AcessoCustos is 1 for user '01'. For any other user, it is the value of the Acessos row
        // for frmProdutos with control 'cmdMostrarCustosGerais', but only when the form-level row,
        // where Ctrl is '', has value 1. Otherwise it is 0. For example: a user with a form-level
        // value of 1 and a control value of 1 gets 1. A form-level value of 1 and no control row
        // gives 0. No form-level row at all gives 0.
        strSQL.AppendLine(",(Case UtilConfGeral.Utilizador ");
        strSQL.AppendLine("When '01' Then 1 ");
        strSQL.AppendLine("else ");
        strSQL.AppendLine("    (Case IsNull((Select Top 1 Value from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form='frmProdutos' and Ctrl=''),0) ");
        strSQL.AppendLine("        When 1 Then  ");
        strSQL.AppendLine("            IsNull((Select Top 1 Value from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form='frmProdutos' and Ctrl='cmdMostrarCustosGerais'),0) ");
        strSQL.AppendLine("        Else 0 ");
        strSQL.AppendLine("    End)  ");
        strSQL.AppendLine("     ");
        strSQL.AppendLine("End) as AcessoCustos ");
        strSQL.AppendLine("From UtilConfGeral with (nolock) ");
        // The inner join drops configuration rows whose Utilizador has no matching
        // Utilizador.Codigo.
        strSQL.AppendLine("Inner Join Utilizador on Utilizador.Codigo = UtilConfGeral.Utilizador ");
        // The left join keeps users with no vendor export row; their Vendedor and
        // LocalizacaoOrigem become ''. A user linked to two vendor rows produces two result rows
        // and is therefore inserted twice.
        strSQL.AppendLine("Left outer Join ConfiguraExportVendedores on ConfiguraExportVendedores.UtilAssoc=UtilConfGeral.Utilizador ");
        // Users whose ExcluiPesq is nonzero are left out. A NULL ExcluiPesq counts as 0, so those
        // users are included.
        strSQL.AppendLine("Where IsNull(Utilizador.ExcluiPesq ,0)=0 ");
        cmdAux.CommandText = strSQL.ToString();
        // The parameters are declared here without values. Each row sets all ten of them before
        // the insert runs, so no value can carry over from the previous user.
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Utilizador", DbType.String);
        cnn2.Parameters.Add("@Login", DbType.String);
        cnn2.Parameters.Add("@Password", DbType.String);
        cnn2.Parameters.Add("@Localizacao", DbType.String);
        cnn2.Parameters.Add("@Vendedor", DbType.String);
        cnn2.Parameters.Add("@NaoPermiteLanRefExpirada", DbType.Int16);
        cnn2.Parameters.Add("@NaoPermiteLanRefExpiradaMeses", DbType.Int16);
        cnn2.Parameters.Add("@Precario", DbType.String);
        cnn2.Parameters.Add("@PVP", DbType.String);
        cnn2.Parameters.Add("@AcessoCustos", DbType.Int16);


        // The SQLite table has more columns than the source query fills. The two extra ones get
        // fixed literals in the values list below.
        strSQLInsert.Append("Insert Into UtilConfGeral (");
        strSQLInsert.Append("Utilizador,  Login, Password, AltLocalizacao,LocalizacaoOrigem,LocalizacaoDestino, Vendedor, NaoPermiteLanRefExpirada, NaoPermiteLanRefExpiradaMeses, Precario, PVP, AcessoCustos ");
        strSQLInsert.Append(") Values (");
        // Every user gets AltLocalizacao 1 and LocalizacaoDestino ''. LocalizacaoOrigem takes the
        // vendor's location read above.
        strSQLInsert.Append("@Utilizador,  @Login, @Password,1, @Localizacao,'', @Vendedor, @NaoPermiteLanRefExpirada, @NaoPermiteLanRefExpiradaMeses, @Precario, @PVP, @AcessoCustos ");
        strSQLInsert.Append(")");

        // From here on, each section follows the same pattern: define the query, declare the
        // parameters, build the insert, then stream the reader rows into that insert.
        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            // Each row is inserted as soon as it is read. No transaction is opened in this method,
            // so each insert commits on its own.
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // The reader's column names come from the select aliases, such as
                    // LocalizacaoOrigem, not from the SQLite parameter names.
                    cnn2.Parameters["@Utilizador"].Value = datareader["Utilizador"].ToString();
                    cnn2.Parameters["@Login"].Value = datareader["Login"].ToString();
                    cnn2.Parameters["@Password"].Value = datareader["Password"].ToString();
                    cnn2.Parameters["@Localizacao"].Value = datareader["LocalizacaoOrigem"].ToString();
                    cnn2.Parameters["@Vendedor"].Value = datareader["Vendedor"].ToString();
                    cnn2.Parameters["@NaoPermiteLanRefExpirada"].Value = MainMod.drint(datareader["NaoPermiteLanRefExpirada"]);
                    cnn2.Parameters["@NaoPermiteLanRefExpiradaMeses"].Value = MainMod.drint(datareader["NaoPermiteLanRefExpiradaMeses"]);
                    cnn2.Parameters["@Precario"].Value = datareader["Precario"].ToString();
                    cnn2.Parameters["@PVP"].Value = datareader["PVP"].ToString();
                    cnn2.Parameters["@AcessoCustos"].Value = MainMod.drint(datareader["AcessoCustos"]);
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // One failing user insert aborts the whole export, not just that row. The rows
                    // already written stay in the SQLite file.
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "UtilConfGeral" + " " + ex.Message;
                }
            }
            // An empty UtilConfGeral result is not an error. The SQLite table simply stays empty.
            datareader.Close();
        }
        catch (Exception ex)
        {
            // The reader is not touched here because this catch can be reached before it is
            // assigned.
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "UtilConfGeral" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------


        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // Only the UtilConfig_Div rows whose NomeForm is 'SituacoesPesquisa' are copied, one row
        // per user and key.
        strSQL.Append("Select Utilizador, Chave ");
        strSQL.Append("From UtilConfig_Div with (nolock) Where NomeForm='SituacoesPesquisa' ");

        cmdAux.CommandText = strSQL.ToString();
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Utilizador", DbType.String);
        cnn2.Parameters.Add("@Situacao", DbType.String);


        // The SQLite table uses the column name Situacao for what the source calls Chave.
        strSQLInsert.Append("Insert Into UtilConfig_Div (");
        strSQLInsert.Append("Utilizador,  Situacao ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Utilizador,  @Situacao ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Utilizador"].Value = datareader["Utilizador"].ToString();
                    // Each Chave value is stored as the situation code for that user.
                    cnn2.Parameters["@Situacao"].Value = datareader["Chave"].ToString();

                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "UtilConfig_Div" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "UtilConfig_Div" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------


        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The vendor export configuration is copied with no filter. It is the same table that was
        // left-joined into the user section above.
        strSQL.Append("Select Vendedor,Localizacao,UtilAssoc ");
        strSQL.Append("From ConfiguraExportVendedores with (nolock)  ");

        cmdAux.CommandText = strSQL.ToString();
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Vendedor", DbType.String);
        cnn2.Parameters.Add("@Localizacao", DbType.String);
        cnn2.Parameters.Add("@UtilAssoc", DbType.String);

        strSQLInsert.Append("Insert Into ConfiguraExportVendedores (");
        strSQLInsert.Append("Vendedor,  Localizacao, UtilAssoc ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Vendedor,  @Localizacao, @UtilAssoc ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Vendedor"].Value = datareader["Vendedor"].ToString();
                    cnn2.Parameters["@Localizacao"].Value = datareader["Localizacao"].ToString();
                    cnn2.Parameters["@UtilAssoc"].Value = datareader["UtilAssoc"].ToString();
                    // Each vendor row becomes one SQLite row, with NULLs turned into '' by
                    // ToString.
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "ConfiguraExportVendedores" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "ConfiguraExportVendedores" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The products section. It joins the tax table to get whether tax is included in the
        // price, and the situation table to get Movimenta. Serial number columns are wrapped in
        // IsNull, so missing values become ''.
        strSQL.Append("Select TabSituacao.Movimenta, Produtos.CtrlExistencia,Produtos.Foto,Produtos.Observa, Produtos.Codigo, Produtos.Descricao, Produtos.DescricaoAgeMar, Produtos.Situacao, Grupo, Familia, SubFamilia, ");
        strSQL.Append("UnidadeCompra, ");
        strSQL.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, ");
        strSQL.Append("IvaTaxaVenda, IvaTaxaCompra,ControloRef,CodigoProForneceExterno, ControloRef_DtValidade, Produtos.ControloRef_Separa, TabIva.Incluido, ");
        strSQL.Append("isnull(SAFT_SerialNumber,'') as SAFT_SerialNumber , isnull(SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
        strSQL.Append(", UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto ");
        strSQL.Append(" From Produtos with (nolock) ");
        // Both joins are left joins, so a product whose tax code or situation has no match is
        // still exported. Its Incluido or Movimenta then comes back NULL, and because these are
        // assigned raw, the NULL is passed on to SQLite as is.
        strSQL.Append(" Left outer join TabIva  with (nolock) on TabIva.Codigo=Produtos.IvaTabVenda ");
        strSQL.Append(" Left outer join TabSituacao on TabSituacao.Codigo=Produtos.Situacao ");
        // Most sections use the NumRegisto>0 filter. Rows with zero or negative values are
        // excluded, and so are NULL values, because a comparison with NULL is not true in SQL.
        strSQL.Append("Where Produtos.NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        // This sets the same timeout again; the value did not change after the first assignment.
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);
        cnn2.Parameters.Add("@DescricaoAgeMar", DbType.String);
        cnn2.Parameters.Add("@Situacao", DbType.String);
        cnn2.Parameters.Add("@Grupo", DbType.String);
        cnn2.Parameters.Add("@Familia", DbType.String);
        cnn2.Parameters.Add("@SubFamilia", DbType.String);
        cnn2.Parameters.Add("@UnidadeCompra", DbType.String);
        cnn2.Parameters.Add("@UnidadeVenda", DbType.String);
        cnn2.Parameters.Add("@PrecoVenda1", DbType.Decimal);
        cnn2.Parameters.Add("@PrecoVenda2", DbType.Decimal);
        cnn2.Parameters.Add("@PrecoVenda3", DbType.Decimal);
        cnn2.Parameters.Add("@PrecoVenda4", DbType.Decimal);
        cnn2.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
        cnn2.Parameters.Add("@IvaTaxaCompra", DbType.Decimal);
        cnn2.Parameters.Add("@ControloRef", DbType.Int32);
        cnn2.Parameters.Add("@CodigoProForneceExterno", DbType.String);
        cnn2.Parameters.Add("@ControloRef_DtValidade", DbType.Int32);
        cnn2.Parameters.Add("@ControloRef_Separa", DbType.Int32);
        cnn2.Parameters.Add("@IvaIncluido", DbType.Int32);
        cnn2.Parameters.Add("@CtrlExistencia", DbType.Int32);
        // Foto is declared as DbType.Object so it can hold either the original blob or re-encoded
        // image bytes.
        cnn2.Parameters.Add("@Foto", DbType.Object);
        cnn2.Parameters.Add("@Observa", DbType.String);
        cnn2.Parameters.Add("@SAFT_SerialNumber", DbType.String);
        cnn2.Parameters.Add("@SAFT_SerialNumberT", DbType.String);
        cnn2.Parameters.Add("@Movimenta", DbType.Int32);
        // The three cost fields use DbType.Currency while the selling prices use Decimal. All of
        // them are converted by MainMod.drdecimal.
        cnn2.Parameters.Add("@UltPrecoCompra", DbType.Currency);
        cnn2.Parameters.Add("@UltPrecoCusto", DbType.Currency);
        cnn2.Parameters.Add("@PrecoMedioCusto", DbType.Currency);


        strSQLInsert.Append("Insert Into Produtos (");
        strSQLInsert.Append("Codigo, Descricao, DescricaoAgeMar, Situacao, Grupo, Familia, SubFamilia, ");
        strSQLInsert.Append("UnidadeCompra, ");
        strSQLInsert.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, ");
        strSQLInsert.Append("IvaTaxaVenda, IvaTaxaCompra,ControloRef,CodigoProForneceExterno,");
        strSQLInsert.Append("ControloRef_DtValidade,IvaIncluido,CtrlExistencia, Foto, Observa, SAFT_SerialNumber, SAFT_SerialNumberT, Movimenta, ControloRef_Separa, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Codigo, @Descricao, @DescricaoAgeMar, @Situacao,@Grupo, @Familia, @SubFamilia, ");
        strSQLInsert.Append("@UnidadeCompra, ");
        strSQLInsert.Append("@UnidadeVenda, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, ");
        strSQLInsert.Append("@IvaTaxaVenda,  @IvaTaxaCompra, @ControloRef,@CodigoProForneceExterno,");
        strSQLInsert.Append("@ControloRef_DtValidade,@IvaIncluido, @CtrlExistencia, @Foto, @Observa, @SAFT_SerialNumber, @SAFT_SerialNumberT, @Movimenta, @ControloRef_Separa, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // Text columns go through ToString, so NULL codes and descriptions are stored
                    // as ''.
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();
                    cnn2.Parameters["@DescricaoAgeMar"].Value = datareader["DescricaoAgeMar"].ToString();
                    cnn2.Parameters["@Situacao"].Value = datareader["Situacao"].ToString();
                    cnn2.Parameters["@Grupo"].Value = datareader["Grupo"].ToString();
                    cnn2.Parameters["@Familia"].Value = datareader["Familia"].ToString();
                    cnn2.Parameters["@SubFamilia"].Value = datareader["SubFamilia"].ToString();
                    cnn2.Parameters["@UnidadeCompra"].Value = datareader["UnidadeCompra"].ToString();
                    cnn2.Parameters["@UnidadeVenda"].Value = datareader["UnidadeVenda"].ToString();
                    cnn2.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(datareader["PrecoVenda1"]);
                    cnn2.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(datareader["PrecoVenda2"]);
                    cnn2.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(datareader["PrecoVenda3"]);
                    cnn2.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(datareader["PrecoVenda4"]);
                    cnn2.Parameters["@IvaTaxaVenda"].Value = MainMod.drdecimal(datareader["IvaTaxaVenda"]);
                    cnn2.Parameters["@IvaTaxaCompra"].Value = MainMod.drdecimal(datareader["IvaTaxaCompra"]);
                    cnn2.Parameters["@ControloRef"].Value = MainMod.drint(datareader["ControloRef"]);
                    cnn2.Parameters["@CodigoProForneceExterno"].Value = datareader["CodigoProForneceExterno"].ToString();
                    // ControloRef_DtValidade and the tax-included flag are assigned raw, so NULLs,
                    // including those from the left-joined TabIva, stay NULL.
                    cnn2.Parameters["@ControloRef_DtValidade"].Value = datareader["ControloRef_DtValidade"];
                    cnn2.Parameters["@IvaIncluido"].Value = datareader["Incluido"];
                    // Photos are handled only when IMG is 1. The blob is turned into bytes first
                    // only to measure its size.
                    if (IMG == 1)
                    {
                        byte[] bytes = MainMod.ObjectToByteArray(datareader["Foto"]);
                        // Photos over 50000 bytes are shrunk, while smaller ones are copied
                        // unchanged. For example, a 120000-byte photo is decoded, scaled with
                        // target 320 by 320, and re-encoded, while a 30000-byte photo is stored
                        // exactly as read.
                        if (bytes.Length > 50000)
                        {
                            // The Image is disposed right after its bytes have been taken, so its
                            // GDI+ resources are freed for each product instead of piling up over
                            // a large catalogue.
                            System.Drawing.Image img = MainMod.ScaleImage(MainMod.BlobToImage(datareader["Foto"]), 320, 320);
                            cnn2.Parameters["@Foto"].Value = MainMod.ImageToDB(img);
                            img.Dispose();
                        }
                        else
                        {
                            cnn2.Parameters["@Foto"].Value = datareader["Foto"];
                        }
                    }
                    // These raw assignments keep NULL as NULL. The serial number fields cannot be
                    // NULL because the query already applied IsNull to them.
                    cnn2.Parameters["@Observa"].Value = datareader["Observa"];
                    cnn2.Parameters["@SAFT_SerialNumber"].Value = datareader["SAFT_SerialNumber"];
                    cnn2.Parameters["@SAFT_SerialNumberT"].Value = datareader["SAFT_SerialNumberT"];
                    cnn2.Parameters["@Movimenta"].Value = datareader["Movimenta"];
                    cnn2.Parameters["@CtrlExistencia"].Value = datareader["CtrlExistencia"];
                    cnn2.Parameters["@ControloRef_Separa"].Value = datareader["ControloRef_Separa"];
                    cnn2.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(datareader["UltPrecoCompra"]);
                    cnn2.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(datareader["UltPrecoCusto"]);
                    cnn2.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(datareader["PrecoMedioCusto"]);
                    // The insert runs once for each product read.
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();
                    // Besides the usual cleanup, this catch also closes ligacao3 if it is open and
                    // disposes it.
                    if (ligacao3.State == ConnectionState.Open) ligacao3.Close();
                    ligacao3.Dispose();
                    return "exp_" + "Produtos" + " " + ex.Message;
                }
            }
            // Closing the products reader is needed before the helper call below uses ligacao2.
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();
            return "exp_" + "Produtos" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------
        string resultado = ProdutosInventario_InsertRegistos(ligacao2, cn2, cV, listaarmazens, "", "", "", "");
        if (resultado.Trim() != "")
        {
            return resultado;
        }
        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The twelve code and description tables are combined into one result set, and each row is
        // tagged with a fixed Tabela label. The first select fixes the column names Tabela, codigo
        // and descricao.
        strSQL.Append(" select 'Localizacao' as Tabela,codigo,descricao from Localizacao with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'GrupoPro' as Tabela,codigo,descricao from tabgrupopro with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'FamPro' as Tabela,codigo,descricao from tabfampro with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'SubFamPro' as Tabela,codigo,descricao from tabSubFamPro with (nolock) ");
        strSQL.Append(" union all");
        // UNION ALL keeps every row, including repeats. For example, code '01' in tabgrupopro and
        // in tabgrupocli becomes two rows: ('GrupoPro','01',...) and ('GrupoCli','01',...). These
        // selects have no NumRegisto filter.
        strSQL.Append(" select 'Vendedores' as Tabela,codigo,descricao from TabVendedor with (nolock) ");

        strSQL.Append(" union all");

        strSQL.Append(" select 'GrupoFor' as Tabela,codigo,descricao from tabgrupofor with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'FamFor' as Tabela,codigo,descricao from tabfamfor with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'SubFamFor' as Tabela,codigo,descricao from tabSubFamFor with (nolock) ");

        strSQL.Append(" union all");

        strSQL.Append(" select 'GrupoCli' as Tabela,codigo,descricao from tabgrupocli with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'FamCli' as Tabela,codigo,descricao from tabfamcli with (nolock) ");
        strSQL.Append(" union all");
        strSQL.Append(" select 'SubFamCli' as Tabela,codigo,descricao from tabSubFamCli with (nolock) ");

        strSQL.Append(" union all");

        strSQL.Append(" select 'Situacao' as Tabela,codigo,descricao from TabSituacao with (nolock) ");


        // A new SqlCommand on ligacao2 replaces cmdAux for the rest of the method, so the timeout
        // is set on it again.
        cmdAux = new System.Data.SqlClient.SqlCommand();
        cmdAux.Connection = ligacao2;
        cmdAux.CommandTimeout = MainMod.cmdTimeout;

        cmdAux.CommandText = strSQL.ToString();

        // cnn2 is disposed and recreated on cn2. The new command starts with no parameters, so the
        // Clear below has nothing to remove.
        cnn2.Dispose();
        cnn2 = new System.Data.SQLite.SQLiteCommand();
        cnn2.Connection = cn2;

        cnn2.Parameters.Clear();
        // Three parameters serve all twelve source tables, and Tabela tells them apart in the
        // single SQLite table.
        cnn2.Parameters.Add("@Tabela", System.Data.DbType.String);
        cnn2.Parameters.Add("@Codigo", System.Data.DbType.String);
        cnn2.Parameters.Add("@Descricao", System.Data.DbType.String);


        strSQLInsert.Append("Insert Into ProdutosInventarioTabelas (");
        strSQLInsert.Append(" Tabela, Codigo, Descricao ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append(" @Tabela, @Codigo, @Descricao ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();

        try
        {
            // This section has no per-row try. Any read or insert failure goes to the one catch
            // below and is reported as ProdutosInventarioTabelas.
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                cnn2.Parameters["@Tabela"].Value = datareader["Tabela"].ToString();
                cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();

                cnn2.ExecuteNonQuery();

            }
            datareader.Close();
            // Here the reader is disposed as well as closed before the next section reuses cmdAux.
            datareader.Dispose();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "ProdutosInventarioTabelas" + " " + ex.Message;

        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The supplier section. It copies the code, description, classification, situation,
        // Movimenta, IvaCaixa and TipoFor of each supplier.
        strSQL.Append("Select Fornece.Codigo, Fornece.Descricao, Fornece.Grupo, Fornece.Familia, Fornece.SubFamilia, Fornece.Situacao, TabSituacao.Movimenta, Fornece.IvaCaixa, Fornece.TipoFor ");
        strSQL.Append("From Fornece with (nolock) ");
        // This is an inner join, so a supplier whose Situacao is missing from TabSituacao is
        // skipped. Products use a left join instead, so they are kept in that case.
        strSQL.Append("Inner Join TabSituacao on TabSituacao.Codigo=Fornece.Situacao ");
        strSQL.Append("Where Fornece.NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);
        cnn2.Parameters.Add("@Grupo", DbType.String);
        cnn2.Parameters.Add("@Familia", DbType.String);
        cnn2.Parameters.Add("@SubFamilia", DbType.String);
        cnn2.Parameters.Add("@Situacao", DbType.String);
        cnn2.Parameters.Add("@Movimenta", DbType.Int32);
        cnn2.Parameters.Add("@IvaCaixa", DbType.Int32);
        cnn2.Parameters.Add("@TipoFor", DbType.String);


        strSQLInsert.Append("Insert Into Fornecedores (");
        strSQLInsert.Append("Codigo, Descricao, Grupo, Familia, SubFamilia, Situacao, ParaCriar, Movimenta, IvaCaixa, TipoFor ");
        strSQLInsert.Append(") Values (");
        // ParaCriar is fixed to 0 for every copied supplier.
        strSQLInsert.Append("@Codigo, @Descricao, @Grupo, @Familia, @SubFamilia, @Situacao,  0, @Movimenta, @IvaCaixa, @TipoFor ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();
                    cnn2.Parameters["@Grupo"].Value = datareader["Grupo"].ToString();
                    cnn2.Parameters["@Familia"].Value = datareader["Familia"].ToString();
                    cnn2.Parameters["@SubFamilia"].Value = datareader["SubFamilia"].ToString();
                    cnn2.Parameters["@Situacao"].Value = datareader["Situacao"].ToString();
                    // Movimenta and IvaCaixa are assigned raw, while the text fields use ToString.
                    cnn2.Parameters["@Movimenta"].Value = datareader["Movimenta"];
                    cnn2.Parameters["@IvaCaixa"].Value = datareader["IvaCaixa"];
                    cnn2.Parameters["@TipoFor"].Value = datareader["TipoFor"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "Fornecedores" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "Fornecedores" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The customer section. Along with the identifying fields, it reads the Arre and Dec
        // column groups and FormulaIVA, each copied one to one into the column of the same name.
        strSQL.Append("Select Clientes.IvaCaixa, Clientes.Codigo, Clientes.Descricao, Clientes.Grupo, Clientes.Familia, Clientes.SubFamilia,Clientes.TipoCli,Clientes.Diversos, TabSituacao.Movimenta, Clientes.Contribuinte, Clientes.Situacao ");
        strSQL.Append(", ArreValor, ArreIva , ArreDesc, ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ArreTotalGeral, ");
        strSQL.Append("DecValor, DecIva, DecDesc, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, DecDescGeral, DecIvaGeral, DecTotalGeral, FormulaIVA, PrecoStock ");
        strSQL.Append("From Clientes with (nolock) ");
        // As with suppliers, the inner join leaves out customers whose Situacao has no match in
        // TabSituacao.
        strSQL.Append("Inner Join TabSituacao on TabSituacao.Codigo=Clientes.Situacao ");
        strSQL.Append("Where Clientes.NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);
        cnn2.Parameters.Add("@Grupo", DbType.String);
        cnn2.Parameters.Add("@Familia", DbType.String);
        cnn2.Parameters.Add("@SubFamilia", DbType.String);
        cnn2.Parameters.Add("@TipoCli", DbType.String);
        cnn2.Parameters.Add("@Diversos", DbType.Int32);
        cnn2.Parameters.Add("@Movimenta", DbType.Int32);
        cnn2.Parameters.Add("@Contribuinte", DbType.String);
        cnn2.Parameters.Add("@Situacao", DbType.String);
        cnn2.Parameters.Add("@IvaCaixa", DbType.Int32);

        cnn2.Parameters.Add("@ArreValor", DbType.Int32);
        cnn2.Parameters.Add("@ArreIva", DbType.Int32);
        cnn2.Parameters.Add("@ArreDesc", DbType.Int32);
        cnn2.Parameters.Add("@ArreMerLin", DbType.Int32);
        cnn2.Parameters.Add("@ArreDescLin", DbType.Int32);
        cnn2.Parameters.Add("@ArreIvaLin", DbType.Int32);
        cnn2.Parameters.Add("@ArreMerGeral", DbType.Int32);
        cnn2.Parameters.Add("@ArreDescGeral", DbType.Int32);
        cnn2.Parameters.Add("@ArreIvaGeral", DbType.Int32);
        cnn2.Parameters.Add("@ArreTotalGeral", DbType.Int32);
        cnn2.Parameters.Add("@DecValor", DbType.Int32);
        cnn2.Parameters.Add("@DecIva", DbType.Int32);
        cnn2.Parameters.Add("@DecDesc", DbType.Int32);
        cnn2.Parameters.Add("@DecMerLin", DbType.Int32);
        cnn2.Parameters.Add("@DecDescLin", DbType.Int32);
        cnn2.Parameters.Add("@DecIvaLin", DbType.Int32);
        cnn2.Parameters.Add("@DecMerGeral", DbType.Int32);
        cnn2.Parameters.Add("@DecDescGeral", DbType.Int32);
        cnn2.Parameters.Add("@DecIvaGeral", DbType.Int32);
        cnn2.Parameters.Add("@DecTotalGeral", DbType.Int32);
        cnn2.Parameters.Add("@FormulaIVA", DbType.Int32);
        cnn2.Parameters.Add("@PrecoStock", DbType.String);

        strSQLInsert.Append("Insert Into Clientes (");
        // ParaCriar is fixed to 0 here too. The SQLite table has 34 listed columns, 33 of them
        // filled from parameters.
        strSQLInsert.Append("Codigo, Descricao, Grupo, Familia, SubFamilia, ParaCriar, TipoCli, Diversos, Movimenta, Contribuinte, Situacao, IvaCaixa ");
        strSQLInsert.Append(", ArreValor, ArreIva , ArreDesc, ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ArreTotalGeral, ");
        strSQLInsert.Append("DecValor, DecIva, DecDesc, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, DecDescGeral, DecIvaGeral, DecTotalGeral, FormulaIVA, PrecoStock ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Codigo, @Descricao, @Grupo, @Familia, @SubFamilia,  0, @TipoCli, @Diversos, @Movimenta, @Contribuinte, @Situacao, @IvaCaixa ");
        strSQLInsert.Append(", @ArreValor, @ArreIva , @ArreDesc, @ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, @ArreTotalGeral, ");
        strSQLInsert.Append("@DecValor, @DecIva, @DecDesc, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, @DecDescGeral, @DecIvaGeral, @DecTotalGeral, @FormulaIVA, @PrecoStock ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // Unlike most sections, the text fields here are assigned raw. A NULL
                    // Descricao or Grupo stays NULL in SQLite instead of becoming ''.
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"];
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"];
                    cnn2.Parameters["@Grupo"].Value = datareader["Grupo"];
                    cnn2.Parameters["@Familia"].Value = datareader["Familia"];
                    cnn2.Parameters["@SubFamilia"].Value = datareader["SubFamilia"];
                    cnn2.Parameters["@TipoCli"].Value = datareader["TipoCli"];
                    cnn2.Parameters["@Diversos"].Value = datareader["Diversos"];
                    cnn2.Parameters["@Movimenta"].Value = datareader["Movimenta"];
                    cnn2.Parameters["@Contribuinte"].Value = datareader["Contribuinte"];
                    cnn2.Parameters["@Situacao"].Value = datareader["Situacao"];
                    cnn2.Parameters["@IvaCaixa"].Value = datareader["IvaCaixa"];
                    cnn2.Parameters["@ArreValor"].Value = datareader["ArreValor"];
                    cnn2.Parameters["@ArreIva"].Value = datareader["ArreIva"];
                    cnn2.Parameters["@ArreDesc"].Value = datareader["ArreDesc"];
                    cnn2.Parameters["@ArreMerLin"].Value = datareader["ArreMerLin"];
                    cnn2.Parameters["@ArreDescLin"].Value = datareader["ArreDescLin"];
                    cnn2.Parameters["@ArreIvaLin"].Value = datareader["ArreIvaLin"];
                    cnn2.Parameters["@ArreMerGeral"].Value = datareader["ArreMerGeral"];
                    cnn2.Parameters["@ArreDescGeral"].Value = datareader["ArreDescGeral"];
                    cnn2.Parameters["@ArreIvaGeral"].Value = datareader["ArreIvaGeral"];
                    cnn2.Parameters["@ArreTotalGeral"].Value = datareader["ArreTotalGeral"];
                    cnn2.Parameters["@DecValor"].Value = datareader["DecValor"];
                    cnn2.Parameters["@DecIva"].Value = datareader["DecIva"];
                    cnn2.Parameters["@DecDesc"].Value = datareader["DecDesc"];
                    cnn2.Parameters["@DecMerLin"].Value = datareader["DecMerLin"];
                    cnn2.Parameters["@DecDescLin"].Value = datareader["DecDescLin"];
                    cnn2.Parameters["@DecIvaLin"].Value = datareader["DecIvaLin"];
                    cnn2.Parameters["@DecMerGeral"].Value = datareader["DecMerGeral"];
                    cnn2.Parameters["@DecDescGeral"].Value = datareader["DecDescGeral"];
                    cnn2.Parameters["@DecIvaGeral"].Value = datareader["DecIvaGeral"];
                    cnn2.Parameters["@DecTotalGeral"].Value = datareader["DecTotalGeral"];
                    cnn2.Parameters["@FormulaIVA"].Value = datareader["FormulaIVA"];
                    // PrecoStock is the one customer value converted with ToString, so a NULL
                    // becomes ''.
                    cnn2.Parameters["@PrecoStock"].Value = datareader["PrecoStock"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "Clientes" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "Clientes" + " " + ex.Message;
        }

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The barcode section. Each barcode row is linked to its base product and may carry a
        // quantity, which is flagged by ActivaQuantidade.
        strSQL.Append("Select ProdutoBase, CodigoBarras, Observacao, ActivaQuantidade, Quantidade ");
        strSQL.Append("From ProdutosCodigosBarras with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@ProdutoBase", DbType.String);
        cnn2.Parameters.Add("@CodigoBarras", DbType.String);
        cnn2.Parameters.Add("@Observacao", DbType.String);
        // ActivaQuantidade is sent as Int16 through MainMod.drint. Quantidade is sent as Double
        // through MainMod.drdecimal.
        cnn2.Parameters.Add("@ActivaQuantidade", DbType.Int16);
        cnn2.Parameters.Add("@Quantidade", DbType.Double);

        strSQLInsert.Append("Insert Into ProdutosCodigosBarras (");
        strSQLInsert.Append("ProdutoBase, CodigoBarras,Observacao, ActivaQuantidade, Quantidade ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@ProdutoBase, @CodigoBarras, @Observacao, @ActivaQuantidade, @Quantidade ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@ProdutoBase"].Value = datareader["ProdutoBase"].ToString();
                    cnn2.Parameters["@CodigoBarras"].Value = datareader["CodigoBarras"].ToString();
                    cnn2.Parameters["@Observacao"].Value = datareader["Observacao"].ToString();
                    cnn2.Parameters["@ActivaQuantidade"].Value = MainMod.drint(datareader["ActivaQuantidade"]);
                    cnn2.Parameters["@Quantidade"].Value = MainMod.drdecimal(datareader["Quantidade"]);
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "ProdutosCodigosBarras" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "ProdutosCodigosBarras" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The document type section. It copies each type's modules, its effect on customers,
        // suppliers and stock, and the ControloHash, GuiaTransp and IvaCaixa flags.
        strSQL.Append("Select TabTipoMov.IvaCaixa, TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
        strSQL.Append(" From TabTipoMov with (nolock) ");
        strSQL.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
        // The parentheses are needed because AND binds tighter than OR. Without them, a type with
        // Modulo 'FC' and CopiaDocumentoOriginal 1 would be included, since the condition would
        // read "Modulo='FC' or (Modulo='FF' and ...)". With them, only FC and FF types that are
        // not copies and whose situation has Movimenta 1 are copied.
        strSQL.Append(" Where (TabTipoMov.Modulo='FC' or TabTipoMov.Modulo='FF') and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);
        cnn2.Parameters.Add("@Modulo", DbType.String);
        cnn2.Parameters.Add("@AfectaCli", DbType.String);
        cnn2.Parameters.Add("@AfectaFor", DbType.String);
        cnn2.Parameters.Add("@AfectaStk", DbType.String);
        cnn2.Parameters.Add("@ControloHash", DbType.Int32);
        cnn2.Parameters.Add("@GuiaTransp", DbType.Int32);
        cnn2.Parameters.Add("@IvaCaixa", DbType.Int32);


        strSQLInsert.Append("Insert Into TabTipoMov (");
        strSQLInsert.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp, IvaCaixa ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp, @IvaCaixa ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // The Afecta fields are written as strings whatever their source type.
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();
                    cnn2.Parameters["@Modulo"].Value = datareader["Modulo"].ToString();
                    cnn2.Parameters["@AfectaCli"].Value = datareader["AfectaCli"].ToString();
                    cnn2.Parameters["@AfectaFor"].Value = datareader["AfectaFor"].ToString();
                    cnn2.Parameters["@AfectaStk"].Value = datareader["AfectaStk"].ToString();
                    // The three flags are assigned raw, so NULLs are kept.
                    cnn2.Parameters["@ControloHash"].Value = datareader["ControloHash"];
                    cnn2.Parameters["@GuiaTransp"].Value = datareader["GuiaTransp"];
                    cnn2.Parameters["@IvaCaixa"].Value = datareader["IvaCaixa"];
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "TabTipoMov" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "TabTipoMov" + " " + ex.Message;
        }

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // Localizacao is copied again, this time into its own Localizacoes table and with the
        // NumRegisto>0 filter. The union above took every Localizacao row.
        strSQL.Append("Select Codigo, Descricao ");
        strSQL.Append("From Localizacao with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);


        // Failures in this section are reported under the SQLite table name Localizacoes.
        strSQLInsert.Append("Insert Into Localizacoes (");
        strSQLInsert.Append("Codigo, Descricao ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Codigo, @Descricao ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "Localizacoes" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "Localizacoes" + " " + ex.Message;
        }

        //--------------------------------------------------------------------------------

        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // Select * returns every column, and the loop reads 14 of them by name. Extra columns are
        // ignored. A missing column throws inside the per-row try and aborts the run as
        // "Composicao".
        strSQL.Append("Select Composicao.* ");
        strSQL.Append(" From Composicao with (nolock) ");
        strSQL.Append(" Where Composicao.NumRegisto>0  ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;

        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Produto", DbType.String);
        cnn2.Parameters.Add("@ProdutoComp", DbType.String);
        cnn2.Parameters.Add("@Quantidade", DbType.Double);
        // Preco is declared as a string, while PrecoValor, ValorFinal and the quantities are
        // doubles.
        cnn2.Parameters.Add("@Preco", DbType.String);
        cnn2.Parameters.Add("@PrecoValor", DbType.Double);
        cnn2.Parameters.Add("@ValorFinal", DbType.Double);
        cnn2.Parameters.Add("@Controla", DbType.String);
        cnn2.Parameters.Add("@Observa", DbType.String);

        cnn2.Parameters.Add("@PrecoVigora", DbType.Int32);
        cnn2.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
        cnn2.Parameters.Add("@PrecoVigora_Comp", DbType.Int32);
        // DataInicial and DataFinal are declared as strings, but the raw reader value is assigned,
        // so what SQLite stores depends on how the provider converts that value.
        cnn2.Parameters.Add("@DataInicial", DbType.String);
        cnn2.Parameters.Add("@DataFinal", DbType.String);
        cnn2.Parameters.Add("@QtyCtrl", DbType.Double);

        strSQLInsert.Append("Insert Into Composicao (");
        strSQLInsert.Append("Produto, ProdutoComp, Quantidade, Preco, PrecoValor, ValorFinal, Controla, Observa, PrecoVigora, InibirMensagemAviso, PrecoVigora_Comp, DataInicial, DataFinal, QtyCtrl");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Produto, @ProdutoComp, @Quantidade, @Preco, @PrecoValor, @ValorFinal, @Controla, @Observa, @PrecoVigora, @InibirMensagemAviso, @PrecoVigora_Comp, @DataInicial, @DataFinal, @QtyCtrl ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();

        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // Every Composicao value is assigned raw, so NULLs are kept.
                    cnn2.Parameters["@Produto"].Value = datareader["Produto"];
                    cnn2.Parameters["@ProdutoComp"].Value = datareader["ProdutoComp"];
                    cnn2.Parameters["@Quantidade"].Value = datareader["Quantidade"];
                    cnn2.Parameters["@Preco"].Value = datareader["Preco"];
                    cnn2.Parameters["@PrecoValor"].Value = datareader["PrecoValor"];
                    cnn2.Parameters["@ValorFinal"].Value = datareader["ValorFinal"];
                    cnn2.Parameters["@Controla"].Value = datareader["Controla"];
                    cnn2.Parameters["@Observa"].Value = datareader["Observa"];
                    cnn2.Parameters["@PrecoVigora"].Value = datareader["PrecoVigora"];
                    cnn2.Parameters["@InibirMensagemAviso"].Value = datareader["InibirMensagemAviso"];
                    cnn2.Parameters["@PrecoVigora_Comp"].Value = datareader["PrecoVigora_Comp"];
                    cnn2.Parameters["@DataInicial"].Value = datareader["DataInicial"];
                    cnn2.Parameters["@DataFinal"].Value = datareader["DataFinal"];
                    cnn2.Parameters["@QtyCtrl"].Value = datareader["QtyCtrl"];
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "Composicao" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "Composicao" + " " + ex.Message;
        }

        //--------------------------------------------
        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The section linking customers to products or to product classifications. Each row names
        // a customer together with a product, group, family or subfamily.
        strSQL.Append("Select Cliente, Produto, Grupo, Familia, SubFamilia ");
        strSQL.Append(" From ProdutosCliente with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Cliente", DbType.String);
        cnn2.Parameters.Add("@Produto", DbType.String);
        cnn2.Parameters.Add("@Grupo", DbType.String);
        cnn2.Parameters.Add("@Familia", DbType.String);
        cnn2.Parameters.Add("@SubFamilia", DbType.String);

        strSQLInsert.Append("Insert Into ProdutosCliente (");
        strSQLInsert.Append("Cliente, Produto, Grupo, Familia, SubFamilia ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Cliente, @Produto, @Grupo, @Familia, @SubFamilia ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // ToString turns NULL into '', so an unused classification column is stored as
                    // an empty string.
                    cnn2.Parameters["@Cliente"].Value = datareader["Cliente"].ToString();
                    cnn2.Parameters["@Produto"].Value = datareader["Produto"].ToString();
                    cnn2.Parameters["@Grupo"].Value = datareader["Grupo"].ToString();
                    cnn2.Parameters["@Familia"].Value = datareader["Familia"].ToString();
                    cnn2.Parameters["@SubFamilia"].Value = datareader["SubFamilia"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();
                    if (ligacao3.State == ConnectionState.Open) ligacao3.Close();
                    ligacao3.Dispose();
                    // Besides the usual cleanup, this catch releases ligacao3. The returned text
                    // reads "ClienteProdutos", not the table name ProdutosCliente.
                    return "exp_" + "ClienteProdutos" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "ClienteProdutos" + " " + ex.Message;
        }

        //--------------------------------------------------
        //OutUnidades
        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // The other-units table is copied as code and description pairs.
        strSQL.Append("Select Codigo, Descricao ");
        strSQL.Append("From OutUnidades with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.Parameters.Clear();
        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@Descricao", DbType.String);

        strSQLInsert.Append("Insert Into OutUnidades (");
        strSQLInsert.Append("Codigo, Descricao ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Codigo, @Descricao ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"].ToString();
                    cnn2.Parameters["@Descricao"].Value = datareader["Descricao"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "OutUnidades" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "OutUnidades" + " " + ex.Message;
        }

        //TabTipoMovUtilizador
        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();

        // Each document type and user link is copied with its Tipo, Util and Utilizador values as
        // text.
        strSQL.Append("Select Tipo, Util, Utilizador ");
        strSQL.Append("From TabTipoMovUtilizador with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.Parameters.Clear();
        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Tipo", DbType.String);
        cnn2.Parameters.Add("@Util", DbType.String);
        cnn2.Parameters.Add("@Utilizador", DbType.String);


        strSQLInsert.Append("Insert Into TabTipoMovUtilizador (");
        strSQLInsert.Append("Tipo, Util, Utilizador");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append("@Tipo, @Util, @Utilizador ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    cnn2.Parameters["@Tipo"].Value = datareader["Tipo"].ToString();
                    cnn2.Parameters["@Util"].Value = datareader["Util"].ToString();
                    cnn2.Parameters["@Utilizador"].Value = datareader["Utilizador"].ToString();
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "TabTipoMovUtilizador" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "TabTipoMovUtilizador" + " " + ex.Message;
        }

        //ProdutosImpostos
        strSQL = new StringBuilder();
        strSQLInsert = new StringBuilder();
        // Select * again: 17 named columns are read per row, and a missing one aborts the run as
        // "ProdutosImpostos".
        strSQL.Append("Select * ");
        strSQL.Append("From ProdutosImpostos with (nolock) ");
        strSQL.Append("Where NumRegisto>0 ");

        cmdAux.Parameters.Clear();
        cmdAux.CommandText = strSQL.ToString();
        cmdAux.CommandTimeout = MainMod.cmdTimeout;
        cnn2.Parameters.Clear();
        cnn2.Parameters.Add("@Produto", DbType.String);
        cnn2.Parameters.Add("@Codigo", DbType.String);
        cnn2.Parameters.Add("@ValorUnitario", DbType.Double);
        cnn2.Parameters.Add("@Factor1", DbType.Double);
        cnn2.Parameters.Add("@Factor2", DbType.Double);
        cnn2.Parameters.Add("@Factor3", DbType.Double);
        cnn2.Parameters.Add("@Incid_Iliquido", DbType.Int32);
        cnn2.Parameters.Add("@Incid_Desconto", DbType.Int32);
        cnn2.Parameters.Add("@ValorResulSujeitoIVA", DbType.Int32);
        cnn2.Parameters.Add("@Utilizador", DbType.String);
        // DataSys is the only DateTime parameter in the method.
        cnn2.Parameters.Add("@DataSys", DbType.DateTime);
        cnn2.Parameters.Add("@CalculaPrecoZero", DbType.Int32);
        cnn2.Parameters.Add("@ConvertePV1", DbType.Double);
        cnn2.Parameters.Add("@ConvertePV2", DbType.Double);
        cnn2.Parameters.Add("@ConvertePV3", DbType.Double);
        cnn2.Parameters.Add("@ConvertePV4", DbType.Double);
        cnn2.Parameters.Add("@MotivoIseIva", DbType.String);

        strSQLInsert.Append("Insert Into ProdutosImpostos (");
        strSQLInsert.Append("Produto, Codigo, ValorUnitario, Factor1, Factor2, Factor3, Incid_Iliquido, Incid_Desconto, ValorResulSujeitoIVA, Utilizador, DataSys, CalculaPrecoZero, ConvertePV1, ConvertePV2, ConvertePV3, ConvertePV4, MotivoIseIva ");
        strSQLInsert.Append(") Values (");
        strSQLInsert.Append(" @Produto, @Codigo, @ValorUnitario, @Factor1, @Factor2, @Factor3, @Incid_Iliquido, @Incid_Desconto, @ValorResulSujeitoIVA, @Utilizador, @DataSys, @CalculaPrecoZero, @ConvertePV1, @ConvertePV2, @ConvertePV3, @ConvertePV4, @MotivoIseIva ");
        strSQLInsert.Append(")");

        cnn2.CommandText = strSQLInsert.ToString();
        try
        {
            datareader = cmdAux.ExecuteReader();
            while (datareader.Read())
            {
                try
                {
                    // All tax values are assigned raw, so NULLs are kept.
                    cnn2.Parameters["@Produto"].Value = datareader["Produto"];
                    cnn2.Parameters["@Codigo"].Value = datareader["Codigo"];
                    cnn2.Parameters["@ValorUnitario"].Value = datareader["ValorUnitario"];
                    cnn2.Parameters["@Factor1"].Value = datareader["Factor1"];
                    cnn2.Parameters["@Factor2"].Value = datareader["Factor2"];
                    cnn2.Parameters["@Factor3"].Value = datareader["Factor3"];
                    cnn2.Parameters["@Incid_Iliquido"].Value = datareader["Incid_Iliquido"];
                    cnn2.Parameters["@Incid_Desconto"].Value = datareader["Incid_Desconto"];
                    cnn2.Parameters["@ValorResulSujeitoIVA"].Value = datareader["ValorResulSujeitoIVA"];
                    cnn2.Parameters["@Utilizador"].Value = datareader["Utilizador"];
                    cnn2.Parameters["@DataSys"].Value = datareader["DataSys"];
                    cnn2.Parameters["@CalculaPrecoZero"].Value = datareader["CalculaPrecoZero"];
                    cnn2.Parameters["@ConvertePV1"].Value = datareader["ConvertePV1"];
                    cnn2.Parameters["@ConvertePV2"].Value = datareader["ConvertePV2"];
                    cnn2.Parameters["@ConvertePV3"].Value = datareader["ConvertePV3"];
                    cnn2.Parameters["@ConvertePV4"].Value = datareader["ConvertePV4"];
                    cnn2.Parameters["@MotivoIseIva"].Value = datareader["MotivoIseIva"];
                    cnn2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    datareader.Close();
                    cnn2.Dispose();
                    cn2.Close();
                    cn2.Dispose();
                    cmdAux.Dispose();
                    ligacao2.Close();
                    ligacao2.Dispose();

                    return "exp_" + "ProdutosImpostos" + " " + ex.Message;
                }
            }
            datareader.Close();
        }
        catch (Exception ex)
        {
            cnn2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmdAux.Dispose();
            ligacao2.Close();
            ligacao2.Dispose();

            return "exp_" + "ProdutosImpostos" + " " + ex.Message;
        }

        // Labels are copied only when UETIQ is 1. Any other value skips this step without an
        // error.
        if (UETIQ == 1)
        {
            // Both connections are passed by ref, along with six empty strings and false. The
            // helper's non-blank result is returned unchanged after cleanup.
            string resultado_etiquetas = Etiquetas_InsertValues(ref ligacao2, ref cn2, "", "", "", "", "", "",false);
            if (resultado_etiquetas.Trim() != "")
            {
                cnn2.Dispose();
                cn2.Close();
                cn2.Dispose();
                cmdAux.Dispose();
                ligacao2.Close();
                ligacao2.Dispose();

                return resultado_etiquetas;
            }
        }

        //--------------------------------------------

        cnn2.Dispose();
        // On the success path, the SQLite connection is closed before the rename below, so the
        // file is no longer held open by this connection.
        cn2.Close();
        cn2.Dispose();
        cmdAux.Dispose();
        ligacao2.Close();
        ligacao2.Dispose();

        // The new name is the old one minus its last three characters. For example, "export.dbnew"
        // (12 characters) becomes "export.db" (the first 9). File.Move throws if the source is
        // missing or the target already exists. A name shorter than three characters makes
        // Substring throw. Neither error is caught here, so it goes up to the caller instead of
        // coming back as an "exp_" string.
        System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
        // An empty string tells the caller every section was written and the file was renamed.
        return "";
    }
}
}
