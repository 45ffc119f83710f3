/*
 * Imports a mobile device's SQLite database into the SQL Server database, once a licence check
 * passes. DeviceToSQL works out the licence server details, asks the licence manager for the
 * application that matches pp, and refuses the call with an "exp_" message if there is none or its
 * contract end date has passed. DeviceToSQL0 writes the uploaded bytes to a file inside the server
 * base folder, using FicheiroDentroDaPasta to accept the name. It then opens that file with
 * SQLite, patches its schema and syncs the PDA_Servico command row. Inside two transactions, one
 * per database, it copies document headers and lines, new semen and animal records, owner changes
 * and client RGPD values to the server, and clears the copied headers and lines on the device.
 * Both transactions are committed, or both are rolled back on any exception, and the file is
 * deleted at the end.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using LicencasMan;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        /// <summary>
        /// Returns a status string: an "exp_" prefix marks a refusal or an error, and any other
        /// value comes from DeviceToSQL0. The licence credentials are optional. Each one left null
        /// falls back to the matching SQL Server argument (s, u, p), so a caller whose licences
        /// live on the same server can pass null for all three.
        /// </summary>
        public string DeviceToSQL(Int32 pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd)
        {
            if (licSrv == null) licSrv = s;
            if (licUid == null) licUid = u;
            if (licPwd == null) licPwd = p;
            string DocCriados = "0";
            Licenca_File lic;
            try
            {
                var licMan = new FenraTroLic();
                // Any exception from creating the licence manager or from LicInfo, such as an
                // unreachable licence server, is caught below and returned as "exp_" plus its
                // message. In that case nothing is written or imported.
                lic = licMan.LicInfo(154826, licSrv, licUid, licPwd);
                LicencasMan.Aplicacao App = null;
                // App is looked up only for this one pp value. For any other pp it stays null, and
                // the else branch refuses the call, so the import below starts from here only with
                // pp equal to this value.
                if (pp == 451263) App = lic.Lic.GetAplicacao("VAC123");
                if (App != null)
                {
                    // The end date is compared as text against today formatted as yyyy-MM-dd. The
                    // result is right only while DataFimContrato uses the same zero-padded
                    // year-month-day form, in which text order equals date order. A negative
                    // result means the end date is before today, so an end date equal to today
                    // still passes.
                    if (App.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return "exp_Contrato Expirado a " + App.DataFimContrato;
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception err)
            {
                return "exp_" + err.Message;
            }
            // Reached only when the licence lookup succeeded, the application was found and its
            // contract has not ended. The licence credentials are not passed on; the import uses
            // only the SQL Server arguments.
            return DeviceToSQL0(pp, Vendedor, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// What DeviceToSQL does once the licence check above lets it through.
        /// </summary>
        private string DeviceToSQL0(Int32 pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string DocCriados = "0";
            var dbStream = db_data;
            // Uploads are written only inside this folder; the check below rejects any name that
            // resolves outside it.
            var pastaServidor = MainMod.GetServerBasePath();
            // The device-supplied name is joined to the folder with a backslash. The result is
            // checked before anything touches the disk, so a rejected name creates no file.
            var fich = string.Format("{0}\\{1}", pastaServidor, db_filename);
            // Rejects names that climb out of the folder through .. segments and names that fail
            // to resolve. It also rejects a null or empty name, which leaves fich equal to the
            // folder path itself.
            if (!FicheiroDentroDaPasta(pastaServidor, fich))
            {
                return "exp_Nome de ficheiro inválido!";
            }
            MainMod.LimpaPlicasInSQLiteDB(fich, "", "");
            FileStream stream = null;
            try
            {
                // WRITE THE FILE TO THE FILE SYSTEM INSTEAD OF THE DATABASE.
                stream = new FileStream(fich, System.IO.FileMode.Create);
                // FileMode.Create truncates any file already at this name, so a second upload with
                // the same name replaces the first. If the write fails, the call ends with the
                // "exp_" error and nothing is imported from whatever file is at that path.
                stream.Write(dbStream, 0, dbStream.Length);
                // Close flushes the bytes to disk before SQLite opens the same path below. The
                // Dispose that follows has no further effect.
                stream.Close();
                stream.Dispose();
            }
            catch (Exception err)
            {
                // cant update the file now.
                if (stream != null) stream.Dispose();
                // A null db_data also ends here, because Write throws on a null buffer. On this
                // path no database connection has been created yet.
                DocCriados = string.Format("exp_{0}", err.Message);
                return DocCriados;
            }
            // Both connections are created here but opened only inside the pp branch. For any
            // other pp, the method returns "0" without opening either connection, and the written
            // file stays on disk.
            SqlConnection sqlConnection = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            var sqlClient = new SQLiteConnection(MainMod.ConnStrDB(fich));
            if (pp == 451263)
            {
                // These opens, the Config read, the schema patch and the PDA_Servico sync are
                // outside any try. An exception from them therefore leaves the method, and the
                // caller does not get an "exp_" string.
                sqlConnection.Open();
                sqlClient.Open();
                string Armazem = "", Comando = "", sComando = "", sVidaUtilComando = "", sVidaUtilCmd="";
                string[] sSepara;
                SQLiteCommand commandSQLite = new SQLiteCommand();
                // Only the first Config row is read. If the table has no rows, Armazem, Comando
                // and sComando all stay empty.
                commandSQLite.CommandText = "Select * from Config";
                commandSQLite.Connection = sqlClient;
                var drSQLite = commandSQLite.ExecuteReader();
                if (drSQLite.Read())
                {
                    Armazem = drSQLite["armazem"].ToString();
                    Comando = drSQLite["Comando"].ToString();
                    if (Comando.Trim().Length > 0)
                    {
                        // sComando keeps only the text before the first semicolon. For example,
                        // Comando "0007;rest" gives "0007"; a value with no semicolon is kept
                        // whole.
                        sSepara = Comando.Split(';');
                        sComando = sSepara[0];
                    }
                }
                drSQLite.Close();
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = sqlClient;
                // These run before any transaction begins, so columns they add stay in the file
                // even if the import later rolls back. SQLite rejects ADD COLUMN for a column that
                // already exists, so on a device file that already has a column, its statement
                // fails.
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva1MotivoIse text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva2MotivoIse text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva3MotivoIse text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva4MotivoIse text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva5MotivoIse text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva6MotivoIse text null COLLATE NOCASE");

                // Replaces NULL with '' in rows that predate the columns, so the header copy below
                // sends empty strings rather than NULL to the six NVarChar(3) MotivoIse
                // parameters.
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva1MotivoIse='' Where TabIva1MotivoIse Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva2MotivoIse='' Where TabIva2MotivoIse Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva3MotivoIse='' Where TabIva3MotivoIse Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva4MotivoIse='' Where TabIva4MotivoIse Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva5MotivoIse='' Where TabIva5MotivoIse Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva6MotivoIse='' Where TabIva6MotivoIse Is Null");

                // The header insert below reads TabIva5/6, TaxaIva5/6, Iliquido5/6, Desconto5/6
                // and Iva5/6 from every row. Without these columns the DataRow lookups would
                // throw, and the whole import would roll back.
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva5 text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TabIva6 text null COLLATE NOCASE");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TaxaIva5 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column TaxaIva6 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Iliquido5 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Iliquido6 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Desconto5 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Desconto6 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Iva5 decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovCliente Add Column Iva6 decimal(18,4) null");

                // Numeric slots default to 0 and text slots to ''. A header that uses only four
                // slots therefore sends zeros and empty strings for slots 5 and 6, not NULL.
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva5='' Where TabIva5 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TabIva6='' Where TabIva6 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TaxaIva5=0 Where TaxaIva5 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set TaxaIva6=0 Where TaxaIva6 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Iliquido5=0 Where Iliquido5 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Iliquido6=0 Where Iliquido6 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Desconto5=0 Where Desconto5 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Desconto6=0 Where Desconto6 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Iva5=0 Where Iva5 Is Null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovCliente Set Iva6=0 Where Iva6 Is Null");

                // PrecoAplicado is filled from Preco wherever it is missing. For example, a line
                // with Preco 12.50 and no PrecoAplicado is sent with PrecoAplicado 12.50.
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Alter Table MovProduto Add Column PrecoAplicado decimal(18,4) null");
                MainMod.ExecSQLiteStatement_NoError(cmdSQLite, "Update MovProduto Set PrecoAplicado=Preco Where PrecoAplicado Is Null");
                cmdSQLite.Dispose();
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                // Only the first row of the server table is read. Like the device value, it is cut
                // at the first semicolon, here into sVidaUtilCmd.
                sqlCommand.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader SqlReader = sqlCommand.ExecuteReader();
                if (SqlReader.Read())
                {
                    sVidaUtilComando = SqlReader["Comando"].ToString();
                    if (sVidaUtilComando.Trim().Length > 0)
                    {
                        sSepara = sVidaUtilComando.Split(';');
                        sVidaUtilCmd = sSepara[0];
                    }
                }
                SqlReader.Close();
                SqlReader.Dispose();
                // The device command replaces the server's only when its leading part sorts after
                // the server's as a string. For example, device "0008" against server "0007" gives
                // a positive result and replaces it, while an equal or lower value keeps the
                // server row. An empty server table leaves sVidaUtilCmd empty, so any non-empty
                // device value wins.
                if (sComando.CompareTo(sVidaUtilCmd) > 0)
                {
                    if (Comando.Trim().Length > 0)
                    {
                        // The table is emptied first so that it holds exactly the one inserted row
                        // afterwards. The full device string is stored, not only the part before
                        // the semicolon.
                        sqlCommand.CommandText = "Delete from PDA_Servico";
                        sqlCommand.ExecuteNonQuery();
                        sqlCommand.Parameters.Add("@Comando", SqlDbType.Text).Value = Comando;
                        sqlCommand.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                        sqlCommand.ExecuteNonQuery();
                    }
                }
                sqlCommand.Dispose();
                // Runs with both connections open, before the two transactions below exist.
                VerificaRegistosIntegrar(sqlConnection, sqlClient);
                // From here on, every SQLite command is tied to sqlTransaction and every SQL
                // Server command to transaction. This lets the catch at the end undo the server
                // inserts and the device deletes together.
                SQLiteTransaction sqlTransaction = sqlClient.BeginTransaction();
                SqlTransaction transaction = sqlConnection.BeginTransaction();
                var cmSQLClient = new SQLiteCommand();
                var strSQLClient = new StringBuilder();
                try
                {
                    // Cabecalho do documento
                    strSQLClient.Append(" Select * ");
                    strSQLClient.Append(" from MovCliente ");
                    cmSQLClient.CommandText = strSQLClient.ToString();
                    cmSQLClient.Connection = sqlClient;
                    cmSQLClient.Transaction = sqlTransaction;
                    DataTable dtDoc = new DataTable();
                    SQLiteDataAdapter sqlclientDAdapter = new SQLiteDataAdapter(cmSQLClient);
                    // Fill loads every header into memory before any insert runs, so the delete of
                    // movcliente further down removes only rows that were read here.
                    sqlclientDAdapter.Fill(dtDoc);
                    foreach (DataRow drow in dtDoc.Rows)
                    {
                        SqlCommand cmSQLRFClient = new SqlCommand();
                        cmSQLRFClient.Connection = sqlConnection;
                        cmSQLRFClient.Transaction = transaction;
                        StringBuilder strSQLdoc = new StringBuilder();
                        strSQLdoc.Append("INSERT INTO Vet_movcliente ");
                        strSQLdoc.Append("( Tipo, Numero, Ano, Data, Cliente, ClienteDescricao, Contribuinte, Deferencia, Morada, Localidade,");
                        strSQLdoc.Append("  CodigoPostal, Vendedor, Armazem, TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, TaxaIva1, TaxaIva2, TaxaIva3, TaxaIva4, TaxaIva5, TaxaIva6,");
                        strSQLdoc.Append("  Iliquido1, Iliquido2, Iliquido3, Iliquido4, Iliquido5, Iliquido6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ");
                        strSQLdoc.Append("  Iva1, Iva2, Iva3, Iva4, Iva5, Iva6, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, ");
                        strSQLdoc.Append("  TotalIliquido, TotalDesconto, TotalIva, TotalGeral, Hash, HashControl, NotaCertificacao, Integrado, Utilizador, DataSys, CondPag, PagaComo, NumDocAT, QRCode, ATCUD ) ");
                        strSQLdoc.Append(" VALUES ");
                        strSQLdoc.Append("( @Tipo, @Numero, @Ano, @Data, @Cliente, @ClienteDescricao, @Contribuinte, @Deferencia, @Morada, @Localidade,");
                        strSQLdoc.Append("  @CodigoPostal, @Vendedor, @Armazem, @TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TaxaIva1, @TaxaIva2, @TaxaIva3, @TaxaIva4, @TaxaIva5, @TaxaIva6, ");
                        strSQLdoc.Append("  @Iliquido1, @Iliquido2, @Iliquido3, @Iliquido4, @Iliquido5, @Iliquido6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6,");
                        strSQLdoc.Append("  @Iva1, @Iva2, @Iva3, @Iva4, @Iva5, @Iva6, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse,");
                        strSQLdoc.Append("  @TotalIliquido, @TotalDesconto, @TotalIva, @TotalGeral, @Hash, @HashControl, @NotaCertificacao, @Integrado, @Utilizador, @DataSys, @CondPag, @PagaComo, @NumDocAT, @QRCode, @ATCUD )");
                        cmSQLRFClient.CommandText = strSQLdoc.ToString();
                        cmSQLRFClient.Parameters.Clear();
                        // Values go in as read from the device, and a DBNull column is sent as
                        // NULL. SqlParameter cuts input text to the declared size. For example, a
                        // 60-character ClienteDescricao is stored as its first 50 characters.
                        cmSQLRFClient.Parameters.Add("@Tipo", SqlDbType.NVarChar, 3).Value = drow["Tipo"];
                        cmSQLRFClient.Parameters.Add("@Numero", SqlDbType.NVarChar, 8).Value = drow["Numero"];
                        cmSQLRFClient.Parameters.Add("@Ano", SqlDbType.NVarChar, 4).Value = drow["Ano"];
                        cmSQLRFClient.Parameters.Add("@Data", SqlDbType.NVarChar, 10).Value = drow["Data"];
                        cmSQLRFClient.Parameters.Add("@Cliente", SqlDbType.NVarChar, 10).Value = drow["Cliente"];
                        cmSQLRFClient.Parameters.Add("@ClienteDescricao", SqlDbType.NVarChar, 50).Value = drow["ClienteDescricao"];
                        cmSQLRFClient.Parameters.Add("@Contribuinte", SqlDbType.NVarChar, 30).Value = drow["Contribuinte"];
                        cmSQLRFClient.Parameters.Add("@Deferencia", SqlDbType.NVarChar, 20).Value = drow["Deferencia"];
                        cmSQLRFClient.Parameters.Add("@Morada", SqlDbType.NVarChar, 50).Value = drow["Morada"];
                        cmSQLRFClient.Parameters.Add("@Localidade", SqlDbType.NVarChar, 50).Value = drow["Localidade"];
                        cmSQLRFClient.Parameters.Add("@CodigoPostal", SqlDbType.NVarChar, 10).Value = drow["CodigoPostal"];
                        cmSQLRFClient.Parameters.Add("@Vendedor", SqlDbType.NVarChar, 2).Value = drow["Vendedor"];
                        cmSQLRFClient.Parameters.Add("@Armazem", SqlDbType.NVarChar, 3).Value = drow["Armazem"];
                        cmSQLRFClient.Parameters.Add("@TabIva1", SqlDbType.NVarChar, 2).Value = drow["TabIva1"];
                        cmSQLRFClient.Parameters.Add("@TabIva2", SqlDbType.NVarChar, 2).Value = drow["TabIva2"];
                        cmSQLRFClient.Parameters.Add("@TabIva3", SqlDbType.NVarChar, 2).Value = drow["TabIva3"];
                        cmSQLRFClient.Parameters.Add("@TabIva4", SqlDbType.NVarChar, 2).Value = drow["TabIva4"];
                        cmSQLRFClient.Parameters.Add("@TabIva5", SqlDbType.NVarChar, 2).Value = drow["TabIva5"];
                        cmSQLRFClient.Parameters.Add("@TabIva6", SqlDbType.NVarChar, 2).Value = drow["TabIva6"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva1", SqlDbType.Money).Value = drow["TaxaIva1"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva2", SqlDbType.Money).Value = drow["TaxaIva2"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva3", SqlDbType.Money).Value = drow["TaxaIva3"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva4", SqlDbType.Money).Value = drow["TaxaIva4"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva5", SqlDbType.Money).Value = drow["TaxaIva5"];
                        cmSQLRFClient.Parameters.Add("@TaxaIva6", SqlDbType.Money).Value = drow["TaxaIva6"];
                        cmSQLRFClient.Parameters.Add("@Iliquido1", SqlDbType.Money).Value = drow["Iliquido1"];
                        cmSQLRFClient.Parameters.Add("@Iliquido2", SqlDbType.Money).Value = drow["Iliquido2"];
                        cmSQLRFClient.Parameters.Add("@Iliquido3", SqlDbType.Money).Value = drow["Iliquido3"];
                        cmSQLRFClient.Parameters.Add("@Iliquido4", SqlDbType.Money).Value = drow["Iliquido4"];
                        cmSQLRFClient.Parameters.Add("@Iliquido5", SqlDbType.Money).Value = drow["Iliquido5"];
                        cmSQLRFClient.Parameters.Add("@Iliquido6", SqlDbType.Money).Value = drow["Iliquido6"];
                        cmSQLRFClient.Parameters.Add("@Desconto1", SqlDbType.Money).Value = drow["Desconto1"];
                        cmSQLRFClient.Parameters.Add("@Desconto2", SqlDbType.Money).Value = drow["Desconto2"];
                        cmSQLRFClient.Parameters.Add("@Desconto3", SqlDbType.Money).Value = drow["Desconto3"];
                        cmSQLRFClient.Parameters.Add("@Desconto4", SqlDbType.Money).Value = drow["Desconto4"];
                        cmSQLRFClient.Parameters.Add("@Desconto5", SqlDbType.Money).Value = drow["Desconto5"];
                        cmSQLRFClient.Parameters.Add("@Desconto6", SqlDbType.Money).Value = drow["Desconto6"];
                        cmSQLRFClient.Parameters.Add("@Iva1", SqlDbType.Money).Value = drow["Iva1"];
                        cmSQLRFClient.Parameters.Add("@Iva2", SqlDbType.Money).Value = drow["Iva2"];
                        cmSQLRFClient.Parameters.Add("@Iva3", SqlDbType.Money).Value = drow["Iva3"];
                        cmSQLRFClient.Parameters.Add("@Iva4", SqlDbType.Money).Value = drow["Iva4"];
                        cmSQLRFClient.Parameters.Add("@Iva5", SqlDbType.Money).Value = drow["Iva5"];
                        cmSQLRFClient.Parameters.Add("@Iva6", SqlDbType.Money).Value = drow["Iva6"];
                        cmSQLRFClient.Parameters.Add("@TabIva1MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva1MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TabIva2MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva2MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TabIva3MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva3MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TabIva4MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva4MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TabIva5MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva5MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TabIva6MotivoIse", SqlDbType.NVarChar, 3).Value = drow["TabIva6MotivoIse"];
                        cmSQLRFClient.Parameters.Add("@TotalIliquido", SqlDbType.Money).Value = drow["TotalIliquido"];
                        cmSQLRFClient.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = drow["TotalDesconto"];
                        cmSQLRFClient.Parameters.Add("@TotalIva", SqlDbType.Money).Value = drow["TotalIva"];
                        cmSQLRFClient.Parameters.Add("@TotalGeral", SqlDbType.Money).Value = drow["TotalGeral"];
                        cmSQLRFClient.Parameters.Add("@Hash", SqlDbType.NText).Value = drow["Hash"];
                        cmSQLRFClient.Parameters.Add("@HashControl", SqlDbType.SmallInt).Value = drow["HashControl"];
                        cmSQLRFClient.Parameters.Add("@NotaCertificacao", SqlDbType.NVarChar, 100).Value = drow["NotaCertificacao"];
                        // Every header arrives on the server with Integrado "N", whatever value
                        // the device row holds.
                        cmSQLRFClient.Parameters.Add("@Integrado", SqlDbType.NVarChar, 1).Value = "N";
                        cmSQLRFClient.Parameters.Add("@Utilizador", SqlDbType.NVarChar, 2).Value = drow["Utilizador"];
                        cmSQLRFClient.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drow["DataSys"];
                        cmSQLRFClient.Parameters.Add("@CondPag", SqlDbType.SmallInt).Value = drow["CondPag"];
                        cmSQLRFClient.Parameters.Add("@PagaComo", SqlDbType.NVarChar, 1).Value = drow["PagaComo"];

                        cmSQLRFClient.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = drow["NumDocAT"];
                        cmSQLRFClient.Parameters.Add("@QRCode", SqlDbType.Text).Value = drow["QRCode"];
                        cmSQLRFClient.Parameters.Add("@ATCUD", SqlDbType.Text).Value = drow["ATCUD"];

                        try
                        {
                            cmSQLRFClient.ExecuteNonQuery();
                        }
                        catch (SqlException err)
                        {
                            // The error is passed on, so one failing header reaches the outer
                            // catch and rolls back every insert and delete made so far in this
                            // call.
                            throw err;
                        }
                    }
                    sqlclientDAdapter.Dispose();
                    cmSQLClient.Dispose();
                    SQLiteCommand cmSQLClientDel = new SQLiteCommand();
                    cmSQLClientDel.Transaction = sqlTransaction;
                    cmSQLClientDel.Connection = sqlClient;
                    // Runs only after every header was inserted, and inside sqlTransaction, so a
                    // later failure restores these rows on rollback. SQLite matches table names
                    // without regard to case, so this is the MovCliente table read above.
                    cmSQLClientDel.CommandText = "Delete from movcliente";
                    cmSQLClientDel.ExecuteNonQuery();
                    cmSQLClientDel.Dispose();

                    // Linhas do documento
                    cmSQLClient = new SQLiteCommand();
                    strSQLClient = new StringBuilder();
                    strSQLClient.Append(" Select * ");
                    strSQLClient.Append(" from MovProduto ");
                    cmSQLClient.CommandText = strSQLClient.ToString();
                    cmSQLClient.Connection = sqlClient;
                    cmSQLClient.Transaction = sqlTransaction;
                    dtDoc = new DataTable();
                    sqlclientDAdapter = new SQLiteDataAdapter(cmSQLClient);
                    sqlclientDAdapter.Fill(dtDoc);
                    foreach (DataRow drow in dtDoc.Rows)
                    {
                        SqlCommand cmSQLRFClient = new SqlCommand();
                        cmSQLRFClient.Transaction = transaction;
                        cmSQLRFClient.Connection = sqlConnection;
                        StringBuilder strSQLdoc = new StringBuilder();
                        strSQLdoc.Append(" INSERT INTO Vet_movproduto ");
                        strSQLdoc.Append("(Tipo, Numero, Ano, Data, Cliente, Vendedor, Armazem, Movimento, NumSanitario_ANIMAl, NumSanitario_SEMEN, Patologia, Produto, ProdutoDescricao, Quantidade, PVP, Preco, DescontoPer1, DescontoPer2, DescontoPer3, DescontoVal1, DescontoVal2, DescontoVal3, IvaTabela, IvaTaxa, Iliquido, Desconto, Iva, Total, ObsLinha, Integrado, Utilizador, DataSys, Unidade, GuiaRef, Lote, DataValidade, DataFabrico, Localizacao, PrecoAplicado) ");
                        strSQLdoc.Append(" VALUES ");
                        strSQLdoc.Append("(@Tipo, @Numero, @Ano, @Data, @Cliente, @Vendedor, @Armazem, @Movimento, @NumSanitario_ANIMAl, @NumSanitario_SEMEN, @Patologia, @Produto, @ProdutoDescricao, @Quantidade, @PVP, @Preco, @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoVal1, @DescontoVal2, @DescontoVal3, @IvaTabela, @IvaTaxa, @Iliquido, @Desconto, @Iva, @Total, @ObsLinha, @Integrado, @Utilizador, @DataSys, @Unidade, @GuiaRef, @Lote, @DataValidade, @DataFabrico, @Localizacao, @PrecoAplicado )");
                        cmSQLRFClient.CommandText = strSQLdoc.ToString();
                        // Unlike the header copy, the line copy takes Integrado from the device
                        // row and changes it only in the check below.
                        cmSQLRFClient.Parameters.Add("@Tipo", SqlDbType.NVarChar, 3).Value = drow["Tipo"];
                        cmSQLRFClient.Parameters.Add("@Numero", SqlDbType.NVarChar, 8).Value = drow["Numero"];
                        cmSQLRFClient.Parameters.Add("@Ano", SqlDbType.NVarChar, 4).Value = drow["Ano"];
                        cmSQLRFClient.Parameters.Add("@Data", SqlDbType.NVarChar, 10).Value = drow["Data"];
                        cmSQLRFClient.Parameters.Add("@Cliente", SqlDbType.NVarChar, 10).Value = drow["Cliente"];
                        cmSQLRFClient.Parameters.Add("@Vendedor", SqlDbType.NVarChar, 2).Value = drow["Vendedor"];
                        cmSQLRFClient.Parameters.Add("@Armazem", SqlDbType.NVarChar, 3).Value = drow["Armazem"];
                        cmSQLRFClient.Parameters.Add("@Movimento", SqlDbType.NVarChar, 3).Value = drow["Movimento"];
                        cmSQLRFClient.Parameters.Add("@NumSanitario_ANIMAl", SqlDbType.NVarChar, 20).Value = drow["NumSanitario_ANIMAl"];
                        // The device column is read as NumSanitario_Semen. DataRow falls back to a
                        // case-insensitive column match when there is no exact one, so this finds
                        // the same column as the SEMEN spelling.
                        cmSQLRFClient.Parameters.Add("@NumSanitario_SEMEN", SqlDbType.NVarChar, 20).Value = drow["NumSanitario_Semen"];
                        cmSQLRFClient.Parameters.Add("@Patologia", SqlDbType.NVarChar, 50).Value = drow["Patologia"];
                        cmSQLRFClient.Parameters.Add("@Produto", SqlDbType.NVarChar, 15).Value = drow["Produto"];
                        cmSQLRFClient.Parameters.Add("@ProdutoDescricao", SqlDbType.NVarChar, 50).Value = drow["ProdutoDescricao"];
                        cmSQLRFClient.Parameters.Add("@Quantidade", SqlDbType.Money).Value = drow["Quantidade"];
                        cmSQLRFClient.Parameters.Add("@PVP", SqlDbType.NVarChar, 1).Value = drow["Pvp"];
                        cmSQLRFClient.Parameters.Add("@Preco", SqlDbType.Money).Value = drow["Preco"];
                        cmSQLRFClient.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = drow["DescontoPer1"];
                        cmSQLRFClient.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = drow["DescontoPer2"];
                        cmSQLRFClient.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = drow["DescontoPer3"];
                        cmSQLRFClient.Parameters.Add("@DescontoVal1", SqlDbType.Money).Value = drow["DescontoVal1"];
                        cmSQLRFClient.Parameters.Add("@DescontoVal2", SqlDbType.Money).Value = drow["DescontoVal2"];
                        cmSQLRFClient.Parameters.Add("@DescontoVal3", SqlDbType.Money).Value = drow["DescontoVal3"];
                        cmSQLRFClient.Parameters.Add("@IvaTabela", SqlDbType.NVarChar, 2).Value = drow["IvaTabela"];
                        cmSQLRFClient.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = drow["IvaTaxa"];
                        cmSQLRFClient.Parameters.Add("@Iliquido", SqlDbType.Money).Value = drow["Iliquido"];
                        cmSQLRFClient.Parameters.Add("@Desconto", SqlDbType.Money).Value = drow["Desconto"];
                        cmSQLRFClient.Parameters.Add("@Iva", SqlDbType.Money).Value = drow["Iva"];
                        cmSQLRFClient.Parameters.Add("@Total", SqlDbType.Money).Value = drow["Total"];
                        cmSQLRFClient.Parameters.Add("@ObsLinha", SqlDbType.NText).Value = drow["ObsLinha"];
                        cmSQLRFClient.Parameters.Add("@Integrado", SqlDbType.NVarChar, 1).Value = drow["Integrado"];
                        cmSQLRFClient.Parameters.Add("@Utilizador", SqlDbType.NVarChar, 2).Value = drow["Utilizador"];
                        cmSQLRFClient.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drow["DataSys"];
                        cmSQLRFClient.Parameters.Add("@Unidade", SqlDbType.NVarChar, 3).Value = drow["Unidade"];
                        cmSQLRFClient.Parameters.Add("@GuiaRef", SqlDbType.NVarChar, 20).Value = drow["GuiaRef"];
                        cmSQLRFClient.Parameters.Add("@Lote", SqlDbType.NVarChar, 20).Value = drow["Lote"];
                        cmSQLRFClient.Parameters.Add("@DataValidade", SqlDbType.NVarChar, 10).Value = drow["DataValidade"];
                        cmSQLRFClient.Parameters.Add("@DataFabrico", SqlDbType.NVarChar, 10).Value = drow["DataFabrico"];
                        cmSQLRFClient.Parameters.Add("@Localizacao", SqlDbType.NVarChar, 5).Value = drow["Localizacao"];
                        cmSQLRFClient.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = drow["PrecoAplicado"];
                        // Se a linha for uma inseminacao ou diagnostico ou parto ou aborto entao a mesma é actualizada de imediato.
                        if (drow["Movimento"].ToString() == "CIO" || drow["Movimento"].ToString() == "DIA" ||
                            drow["Movimento"].ToString() == "PAR" || drow["Movimento"].ToString() == "ABO")
                        {
                            // The comparison is exact and case-sensitive. For example, "cio" or
                            // "CIO " keeps the device's own Integrado value.
                            cmSQLRFClient.Parameters["@Integrado"].Value = "S";
                        }
                        // There is no catch here: a failing line insert rolls back the whole
                        // import, headers included.
                        cmSQLRFClient.ExecuteNonQuery();
                    }
                    sqlclientDAdapter.Dispose();
                    cmSQLClient.Dispose();
                    SQLiteCommand sqlClientPCDel = new SQLiteCommand();
                    sqlClientPCDel.Connection = sqlClient;
                    sqlClientPCDel.Transaction = sqlTransaction;
                    // As with the headers, the device lines are deleted only after all of them
                    // were copied, and only inside sqlTransaction.
                    sqlClientPCDel.CommandText = "Delete from MovProduto";
                    sqlClientPCDel.ExecuteNonQuery();
                    sqlClientPCDel.Dispose();

                    // Sementes
                    cmSQLClient = new SQLiteCommand();
                    strSQLClient = new StringBuilder();
                    strSQLClient.Append(" Select * ");
                    // Only rows flagged ParaCriar=1 are sent. This method neither deletes these
                    // Semen rows nor clears their flag on the device, and the same holds for the
                    // Animais rows below.
                    strSQLClient.Append(" from Semen where ParaCriar=1 ");
                    cmSQLClient.CommandText = strSQLClient.ToString();
                    cmSQLClient.Connection = sqlClient;
                    cmSQLClient.Transaction = sqlTransaction;
                    dtDoc = new DataTable();
                    sqlclientDAdapter = new SQLiteDataAdapter(cmSQLClient);
                    sqlclientDAdapter.Fill(dtDoc);
                    foreach (DataRow drow in dtDoc.Rows)
                    {
                        SqlCommand cmSQLRFClient = new SqlCommand();
                        cmSQLRFClient.Transaction = transaction;
                        cmSQLRFClient.Connection = sqlConnection;
                        StringBuilder strSQLdoc = new StringBuilder();
                        strSQLdoc.Append("INSERT INTO Vet_TabSemen (NumSanitario, Descricao, Tipo, Raca, Activo, Fornecedor,Produto, utilizador,datasys) ");
                        // utilizador and datasys are not taken from the device: they are the
                        // literal '00' and the server's own clock through getdate().
                        strSQLdoc.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @Fornecedor,@Produto, '00',getdate() ) ");
                        cmSQLRFClient.CommandText = strSQLdoc.ToString();
                        cmSQLRFClient.Parameters.Add("@NumSanitario", SqlDbType.NVarChar, 20).Value = drow["NumSanitario"];
                        cmSQLRFClient.Parameters.Add("@Descricao", SqlDbType.NVarChar, 50).Value = drow["Descricao"];
                        cmSQLRFClient.Parameters.Add("@Tipo", SqlDbType.NVarChar, 50).Value = drow["Tipo"];
                        cmSQLRFClient.Parameters.Add("@Raca", SqlDbType.NVarChar, 50).Value = drow["Raca"];
                        cmSQLRFClient.Parameters.Add("@Activo", SqlDbType.NVarChar, 3).Value = drow["Activo"];
                        cmSQLRFClient.Parameters.Add("@Fornecedor", SqlDbType.NVarChar, 10).Value = drow["Fornecedor"];
                        cmSQLRFClient.Parameters.Add("@Produto", SqlDbType.NVarChar, 15).Value = drow["Produto"];
                        try
                        {
                            // Only a SqlException is swallowed here: that semen row is skipped and
                            // the loop moves on, so a row the server refuses does not stop the
                            // import. Other exception types still reach the outer catch.
                            cmSQLRFClient.ExecuteNonQuery();
                        }
                        catch (SqlException err)
                        {
                        }
                    }
                    sqlclientDAdapter.Dispose();
                    cmSQLClient.Dispose();
                    // Animais
                    cmSQLClient = new SQLiteCommand();
                    strSQLClient = new StringBuilder();
                    strSQLClient.Append(" Select * ");
                    strSQLClient.Append(" from Animais where ParaCriar=1 ");
                    cmSQLClient.CommandText = strSQLClient.ToString();
                    cmSQLClient.Connection = sqlClient;
                    cmSQLClient.Transaction = sqlTransaction;
                    dtDoc = new DataTable();
                    sqlclientDAdapter = new SQLiteDataAdapter(cmSQLClient);
                    sqlclientDAdapter.Fill(dtDoc);
                    foreach (DataRow drow in dtDoc.Rows)
                    {
                        SqlCommand cmSQLRFClient = new SqlCommand();
                        cmSQLRFClient.Transaction = transaction;
                        cmSQLRFClient.Connection = sqlConnection;
                        StringBuilder strSQLdoc = new StringBuilder();
                        strSQLdoc.Append("INSERT INTO Vet_TabAnimais (NumSanitario, Descricao, Tipo, Raca, Activo, ProprietarioActual,DiasQuebraParto, DiasGestacao,utilizador,datasys) ");
                        strSQLdoc.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @ProprietarioActual,@DiasQuebraParto, @DiasGestacao,'00',getdate() ) ");
                        cmSQLRFClient.CommandText = strSQLdoc.ToString();
                        cmSQLRFClient.Parameters.Add("@NumSanitario", SqlDbType.NVarChar, 20).Value = drow["NumSanitario"];
                        cmSQLRFClient.Parameters.Add("@Descricao", SqlDbType.NVarChar, 50).Value = drow["Descricao"];
                        cmSQLRFClient.Parameters.Add("@Tipo", SqlDbType.NVarChar, 50).Value = drow["Tipo"];
                        cmSQLRFClient.Parameters.Add("@Raca", SqlDbType.NVarChar, 50).Value = drow["Raca"];
                        cmSQLRFClient.Parameters.Add("@Activo", SqlDbType.NVarChar, 3).Value = drow["Activo"];
                        cmSQLRFClient.Parameters.Add("@DiasQuebraParto", SqlDbType.SmallInt).Value = drow["DiasQuebraParto"];
                        cmSQLRFClient.Parameters.Add("@DiasGestacao", SqlDbType.SmallInt).Value = drow["DiasGestacao"];
                        cmSQLRFClient.Parameters.Add("@ProprietarioActual", SqlDbType.NVarChar, 10).Value = drow["ProprietarioActual"];
                        // Same rule as for Semen: a SqlException skips just this animal, and any
                        // other exception rolls back the import.
                        try
                        {
                            cmSQLRFClient.ExecuteNonQuery();
                        }
                        catch (SqlException err)
                        {
                        }
                    }
                    sqlclientDAdapter.Dispose();
                    cmSQLClient.Dispose();
                    // Mudou o proprietario 
                    cmSQLClient = new SQLiteCommand();
                    strSQLClient = new StringBuilder();
                    strSQLClient.Append(" Select * ");
                    // Rows flagged ParaActualizar carry an owner change. Only ProprietarioActual
                    // is pushed, matched on NumSanitario.
                    strSQLClient.Append(" from Animais where ParaActualizar=1 ");
                    cmSQLClient.CommandText = strSQLClient.ToString();
                    cmSQLClient.Connection = sqlClient;
                    cmSQLClient.Transaction = sqlTransaction;
                    dtDoc = new DataTable();
                    sqlclientDAdapter = new SQLiteDataAdapter(cmSQLClient);
                    sqlclientDAdapter.Fill(dtDoc);
                    foreach (DataRow drow in dtDoc.Rows)
                    {
                        SqlCommand cmSQLRFClient = new SqlCommand();
                        cmSQLRFClient.Transaction = transaction;
                        cmSQLRFClient.Connection = sqlConnection;
                        StringBuilder strSQLdoc = new StringBuilder();
                        // An animal the server does not have matches no row, so the update changes
                        // nothing and raises no error.
                        strSQLdoc.Append("UPDATE Vet_TabAnimais Set ProprietarioActual=@ProprietarioActual Where NumSanitario=@NumSanitario ");
                        cmSQLRFClient.CommandText = strSQLdoc.ToString();
                        cmSQLRFClient.Parameters.Add("@NumSanitario", SqlDbType.NVarChar, 20).Value = drow["NumSanitario"];
                        cmSQLRFClient.Parameters.Add("@ProprietarioActual", SqlDbType.NVarChar, 10).Value = drow["ProprietarioActual"];
                        // Unlike the two inserts above, an error here is not caught and rolls back
                        // the import.
                        cmSQLRFClient.ExecuteNonQuery();
                    }
                    sqlclientDAdapter.Dispose();
                    cmSQLClient.Dispose();


                    // RGPD dos clientes: passa para o servidor onde ainda está a 0.
                    SQLiteCommand cmSQLClientCT = new SQLiteCommand();
                    cmSQLClientCT.Connection = sqlClient;
                    cmSQLClientCT.Transaction = sqlTransaction;
                    SqlCommand cmSQLRFClientCT = new SqlCommand();
                    cmSQLRFClientCT.Connection = sqlConnection;
                    cmSQLRFClientCT.Transaction = transaction;
                    cmSQLRFClientCT.Parameters.Add("@Codigo", SqlDbType.VarChar, 10);
                    cmSQLRFClientCT.Parameters.Add("@RGPD", SqlDbType.SmallInt);
                    // Only device clients with a non-zero RGPD are considered. The server is
                    // updated only where that client exists there with RGPD still 0, so a value
                    // already set on the server is never overwritten. Example: device client C1
                    // with RGPD 2 and server RGPD 0 gets an update to 2; if the server holds 1,
                    // the select finds no row and C1 is skipped.
                    cmSQLClientCT.CommandText = "Select Codigo, RGPD from Clientes Where RGPD <> 0";
                    // The SQLite reader stays open while the server command runs. They use
                    // separate connections, so the two do not interfere.
                    var rdrSQLiteCTClientes = cmSQLClientCT.ExecuteReader();
                    while(rdrSQLiteCTClientes.Read())
                    {
                        cmSQLRFClientCT.Parameters["@Codigo"].Value = rdrSQLiteCTClientes["Codigo"].ToString();
                        // @RGPD is bound, but the select below does not use it; it gets its real
                        // value only for the update.
                        cmSQLRFClientCT.Parameters["@RGPD"].Value = 0;
                        cmSQLRFClientCT.CommandText = "Select RGPD from Clientes Where Codigo=@Codigo and RGPD=0";
                        Int32 rgpdServidor=-100;
                        try
                        {
                            // A missing row makes ExecuteScalar return null, read as the sentinel. Any
                            // exception from the query or from MainMod.drint is swallowed, so rgpdServidor
                            // stays at the sentinel and that client is skipped.
                            rgpdServidor=MainMod.drint(cmSQLRFClientCT.ExecuteScalar() ?? -100);
                        }
                        catch(Exception)
                        {
                        }
                        if(rgpdServidor == 0)
                        {
                            // The device value goes through MainMod.drint before it is bound to
                            // the SmallInt parameter.
                            cmSQLRFClientCT.Parameters["@RGPD"].Value = MainMod.drint(rdrSQLiteCTClientes["RGPD"]);
                            cmSQLRFClientCT.CommandText = "Update Clientes Set RGPD=@RGPD Where Codigo=@Codigo";
                            // An error from this update is not caught and rolls back the whole
                            // import.
                            cmSQLRFClientCT.ExecuteNonQuery();
                        }
                    }
                    rdrSQLiteCTClientes.Close();
                    rdrSQLiteCTClientes.Dispose();

                    sqlclientDAdapter.Dispose();
                    cmSQLClientCT.Dispose();


                    // The server commits first and the device second. The device deletes are
                    // therefore committed only after the server commit has succeeded.
                    transaction.Commit();
                    sqlTransaction.Commit();
                    sqlTransaction.Dispose();
                }
                catch (Exception err)
                {
                    // Reached on any exception in the block, including a rethrown header error.
                    // Both sides return to their state from before the transactions began, and the
                    // message becomes the "exp_" result.
                    transaction.Rollback();
                    sqlTransaction.Rollback();
                    DocCriados = string.Format("exp_{0}", err.Message);
                }
                // This cleanup runs after both commit and rollback, because the catch above does
                // not return.
                commandSQLite.Dispose();
                sqlClient.Close();
                sqlConnection.Close();
                sqlClient.Dispose();
                sqlConnection.Dispose();
                try
                {
                    // The uploaded file is removed whether the import committed or rolled back. A
                    // failed delete is ignored, and the status is still returned.
                    File.Delete(fich);
                }
                catch
                {
                }
            }
            // On success this is still "0", since no count is kept. Otherwise it holds the
            // "exp_" import error.
            return DocCriados;
        }

        /// <summary>
        /// Returns true only when ficheiro resolves to a path strictly below pasta. Both paths are
        /// expanded with Path.GetFullPath, which resolves . and .. segments and makes relative
        /// paths absolute against the current directory. Any exception from this path handling,
        /// such as one caused by illegal characters, gives false.
        /// </summary>
        private static bool FicheiroDentroDaPasta(string pasta, string ficheiro)
        {
            try
            {
                // Example: pasta C:\srv gives C:\srv\. A ficheiro of C:\srv\..\other\a.db resolves
                // to C:\other\a.db, which does not start with that prefix and is rejected, while
                // C:\srv\a.db passes.
                var pastaCompleta = Path.GetFullPath(pasta + "\\");
                // The prefix must end with a separator. Without it, a sibling such as C:\srvx\a.db
                // would pass the StartsWith test against C:\srv.
                if (!pastaCompleta.EndsWith(Path.DirectorySeparatorChar.ToString())) pastaCompleta += Path.DirectorySeparatorChar;
                var ficheiroCompleto = Path.GetFullPath(ficheiro);
                // The length test rejects the folder itself, for example when an empty file name
                // leaves only the folder path with a trailing separator. StartsWith ignores case,
                // in line with case-insensitive Windows paths.
                return ficheiroCompleto.Length > pastaCompleta.Length &&
                       ficheiroCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
