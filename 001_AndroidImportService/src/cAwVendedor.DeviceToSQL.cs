using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {

        /// <summary>
        /// Returns true only when ficheiro, once resolved to a full path, lies strictly below the
        /// folder pasta. Both paths go through Path.GetFullPath, so relative segments such as ".."
        /// are resolved before the prefix test. The folder always ends in exactly one separator, so
        /// a sibling folder whose name only starts the same way does not match. Example with pasta
        /// "C:\srv": "C:\srv\in\a.db" is accepted, "C:\srv\..\a.db" resolves to "C:\a.db" and is
        /// rejected, and "C:\srvold\a.db" is rejected because it does not start with "C:\srv\".
        /// </summary>
        private static bool FicheiroDentroDaPasta(string pasta, string ficheiro)
        {
            try
            {
                // A null or empty folder is replaced by "\", which GetFullPath resolves to the
                // root of the current drive. Trailing separators of either kind are trimmed and
                // one platform separator is appended, so "C:\srv" and "C:\srv\\" both become
                // "C:\srv\" before the comparison.
                string pastaCompleta = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? @"\" : pasta)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The candidate is resolved the same way, so the test compares canonical full
                // paths rather than the text the caller sent.
                string ficheiroCompleto = Path.GetFullPath(ficheiro);
                // The length test rejects a path equal to the folder itself, which StartsWith
                // alone would accept. Case is ignored in the prefix comparison, so "c:\SRV\a.db"
                // counts as inside "C:\srv\".
                return ficheiroCompleto.Length > pastaCompleta.Length
                    && ficheiroCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any exception from path resolution, such as a null file name or characters
                // GetFullPath refuses, is treated as outside the folder. The caller then refuses
                // the file instead of failing.
                return false;
            }
        }

        /// <summary>
        /// Public entry point. A zero pp is refused at once. Otherwise the licence returned by
        /// FenraTroLic.LicInfo is checked for application "AWV963": the call is refused when that
        /// application is absent, when its contract end is earlier than today, or when the device
        /// id did is not registered for it. Each refusal returns a string starting with "exp_" and
        /// touches neither database nor the uploaded file. Only when every check passes does the
        /// call go to DeviceToSQL0 with the same arguments.
        /// </summary>
        public string DeviceToSQL(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador, int transferepda2sql)
        {

            // Zero is refused before any licence lookup. Any other value goes on to the licence
            // check, but DeviceToSQL0 imports only for two specific values and returns "ok" for
            // the rest without doing anything.
            if (pp == 0)
            {
                return "exp_Não Autorizado";
            }

            // The whole licence check sits in one try, so an exception raised while fetching or
            // reading the licence becomes an "exp_" message instead of escaping to the caller.
            try
            {
                // A FenraTroLic instance is queried with a fixed licence number and the ls, lu and
                // lp arguments; the returned object's Lic member answers the questions below.
                FenraTroLic wsLic = new FenraTroLic();
                LicencasMan.Licenca_File l = wsLic.LicInfo(154826, ls, lu, lp);

                LicencasMan.Aplicacao aplic = null;
                // GetAplicacao yields null when the licence has no entry for this application
                // code, which is reported below as an unsupported application.
                aplic = l.Lic.GetAplicacao("AWV963");

                if (aplic != null)
                {
                    // The end date is compared as text with today's date formatted yyyy-MM-dd, so
                    // the order is right only while DataFimContrato uses that same format. A
                    // contract ending today compares equal and is still accepted; one that ended
                    // the day before compares lower and is refused.
                    if (aplic.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        // The stored end date is echoed in the message text.
                        return string.Format("exp_Contrato Expirado a {0}", aplic.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }

                // The device identifier did must be registered under the same application code as
                // the contract checked above.
                if (!l.Lic.ExisteImeiApp("AWV963", did))
                {
                    // The rejected device id is placed in parentheses inside the message.
                    return string.Format("exp_Equipamento não registado ( {0} )!", did);
                }
            }
            catch (Exception exLic)
            {
                // Exceptions from the licence calls end here with the same "exp_" prefix as the
                // other refusals. This includes a null reference when the returned object has no
                // Lic.
                return string.Format("exp_{0}", exLic.Message);
            }
            // Reached only after every check has passed.
            return DeviceToSQL0(pp, assembly, s, db, u, p, ls, lu, lp, did, db_filename, utilizador, transferepda2sql);
        }

        /// <summary>
        /// What DeviceToSQL does once the licence check above lets it through.
        /// </summary>
        private string DeviceToSQL0(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador, int transferepda2sql)
        {
            // Result of the import. It stays "ok" after a clean run with nothing to report. It
            // also stays "ok" when pp is not one of the two values handled below; in that case no
            // connection is opened and the uploaded file is not deleted. Otherwise it may be
            // replaced by an exception message or by the encoded lists built at the end.
            string ret = "ok";

            // The uploaded SQLite file is expected under the server base folder. db_filename comes
            // from the caller and is joined with a backslash, so it may contain subfolders or ".."
            // segments; the check below resolves those.
            string servidBasePath = MainMod.GetServerBasePath();
            string servidfilename = servidBasePath + @"\" + db_filename;

            // Any db_filename that resolves outside the base folder is refused before a connection
            // is opened on it and before File.Delete is called on it.
            if (!FicheiroDentroDaPasta(servidBasePath, servidfilename))
            {
                // Returned before any connection or file operation, with the same "exp_" prefix
                // the licence refusals use.
                return "exp_Ficheiro inválido!";
            }

            // Collects "old,new;" pairs for customers whose device code was replaced when sent to
            // the server; device customer N1 stored as 57 adds "N1,57;". The text is
            // base64-encoded into the result at the end and emptied when the main transaction is
            // rolled back.
            StringBuilder csClientesParaVerificar = new StringBuilder();
            // Collects messages, each ending in ';', about document assignments that could not be
            // applied. It is encoded into the result after the customer list.
            StringBuilder csAtribuicoesParaVerificar = new StringBuilder();

            // conn carries the main SQL Server transaction and every write of the transactional
            // part of the import.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // conn1 is a second connection on the same connection string. It serves the lookups
            // that run outside the main transaction: next customer code, collision checks, next
            // order number and the reset field lists.
            SqlConnection conn1 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // conn3 opens the device's SQLite file. From the transaction start onward its reads
            // and updates run in their own SQLite transaction, which commits right after the SQL
            // Server one.
            SQLiteConnection conn3 = new SQLiteConnection(MainMod.ConnStrDB(servidfilename));

            // Holds the exception caught while assigning documents or while running the main
            // import; the main catch returns its message.
            Exception e;




            // Only these two pp values run the import. For any other value the method skips
            // straight to the encoding of the two lists, which are empty, and returns "ok".
            if (pp == 451263 || pp == 784512)
            {
                //Verifica se esta tudo Ok

                conn.Open();
                // All three connections are opened before the checks, so the same objects serve
                // the validation, the schema upgrade and the transactional copy.
                conn3.Open();
                conn1.Open();

                // wGest gets the connection arguments and the user name, with an empty last
                // argument. Later it provides code and order numbering, the movement-type check,
                // the pre-sale transfer, document locks and assignment checks.
                FenraTroGest wGest = new FenraTroGest();
                wGest.Init(s, db, u, p, utilizador, "");

                // Runs first, against both the server and the device file, before the
                // movement-type check and before either transaction is opened.
                VerificaRegistosIntegrar(conn, conn3);

                // Any non-blank warning from the movement-type check stops the import before the
                // schema upgrade and before either transaction starts.
                string avisos = wGest.VerificaTiposMovimentoAntesExportacao(conn3, conn);
                if (avisos.Trim().Length > 0)
                {
                    // All three connections are closed and disposed here because this early return
                    // skips the clean-up at the end of the branch.
                    conn.Close();
                    conn.Dispose();
                    conn3.Close();
                    conn3.Dispose();
                    conn1.Close();
                    conn1.Dispose();
                    try
                    {
                        // The uploaded file is removed on this refusal as well. A failure to
                        // delete is ignored, so the warning text still reaches the caller.
                        File.Delete(servidfilename);
                    }
                    catch (Exception) { }
                    // The warnings are returned with the same "exp_" prefix as the other refusals.
                    return string.Format("exp_{0}", avisos);
                }


                // One command, outside any transaction, adjusts the device file so its data fits
                // the server columns before anything is read for export.
                SQLiteCommand cmdSqliteUpgrade = new SQLiteCommand();
                cmdSqliteUpgrade.Connection = conn3;
                try
                {
                    // Cuts Estado_Motivo to its first 50 characters wherever it is longer,
                    // matching the 50-character parameter later bound to
                    // MovProcessos.Estado_Motivo. A 60-character motive keeps characters 1 to 50,
                    // since SQLite's Substr counts from 1. Each table has its own try, so a file
                    // lacking one of these tables or columns still gets the others trimmed.
                    cmdSqliteUpgrade.CommandText = "Update HistoricoGuias Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    // Same trim on ImpostosMovProduto. A failure here is swallowed and does not
                    // stop the remaining tables.
                    cmdSqliteUpgrade.CommandText = "Update ImpostosMovProduto Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    cmdSqliteUpgrade.CommandText = "Update ImpostosMovTerceiro Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    // Same trim on MovBanco. MovCaixa, MovCliente, MovEnc, MovEncLin and
                    // MovProduto follow the same pattern.
                    cmdSqliteUpgrade.CommandText = "Update MovBanco Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    cmdSqliteUpgrade.CommandText = "Update MovCaixa Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    cmdSqliteUpgrade.CommandText = "Update MovCliente Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    // Same trim on MovEnc. Its Estado_Motivo is later read from the full MovEnc
                    // row for the MovProcessos insert.
                    cmdSqliteUpgrade.CommandText = "Update MovEnc Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    cmdSqliteUpgrade.CommandText = "Update MovEncLin Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    cmdSqliteUpgrade.CommandText = "Update MovProduto Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                    cmdSqliteUpgrade.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    // Adds the band 5 and band 6 Valor, Desconto, ValIva, TaxIva, Tabiva,
                    // IvaIntra, motive and split-discount columns to MovCliente on device files
                    // created without them. The Select * copy of MovCliente to the server then
                    // carries the same columns. Each statement goes through
                    // ExecSQLiteStatement_NoError; SQLite reports a duplicate column when a file
                    // already has one.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column IvaIntra5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column TabIva5MotivoIse text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto5_1 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto5_2 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto5_3 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Tabiva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column IvaIntra6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column TabIva6MotivoIse text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto6_1 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto6_2 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCliente Add Column Desconto6_3 real null");

                    // Newly added columns start as NULL in every existing row. These updates set
                    // numeric ones to 0 and text ones to '', so rows copied to the server carry
                    // values rather than NULL. On rows that already hold values the Where clause
                    // matches nothing.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set IvaIntra5=0 Where IvaIntra5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set TabIva5MotivoIse='' Where TabIva5MotivoIse is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto5_1=0 Where Desconto5_1 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto5_2=0 Where Desconto5_2 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto5_3=0 Where Desconto5_3 is Null");

                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Tabiva6='' Where Tabiva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set IvaIntra6=0 Where IvaIntra6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set TabIva6MotivoIse='' Where TabIva6MotivoIse is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto6_1=0 Where Desconto6_1 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto6_2=0 Where Desconto6_2 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCliente Set Desconto6_3=0 Where Desconto6_3 is Null");

                    // MovEnc gets the band 5 and 6 columns without IvaIntra and the split
                    // discounts. The MovProcessos insert reads Valor5, Desconto5, ValIva5,
                    // TaxIva5, TabIva5, TabIva5MotivoIse and their band-6 twins from each MovEnc
                    // row by name, so those columns must exist.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TabIva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TabIva5MotivoIse text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TabIva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEnc Add Column TabIva6MotivoIse text null COLLATE NOCASE");
                    // Defaults for the MovEnc columns just added, so the MovProcessos parameters
                    // receive 0 or '' instead of NULL on files that never filled them.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TabIva5='' Where TabIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TabIva5MotivoIse='' Where TabIva5MotivoIse is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TabIva6='' Where TabIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEnc Set TabIva6MotivoIse='' Where TabIva6MotivoIse is Null");

                    // MovCaixa gets band 5 and 6 value, discount, Iva and IvaIntra columns but no
                    // motive columns. Its rows are copied with Select * to the server table of the
                    // same name.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column IvaIntra5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column Tabiva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovCaixa Add Column IvaIntra6 real null");
                    // Same NULL-to-default pass for MovCaixa.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set IvaIntra5=0 Where IvaIntra5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set Tabiva6='' Where Tabiva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovCaixa Set IvaIntra6=0 Where IvaIntra6 is Null");

                    // MovBanco gets the band 5 and 6 columns without IvaIntra.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovBanco Add Column Tabiva6 text null COLLATE NOCASE");

                    // Same defaults for MovBanco.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovBanco Set Tabiva6='' Where Tabiva6 is Null");

                    // ImpostosMovTerceiro names its band columns IncidIVA, ValIVA, TaxaIVA and
                    // TabIVA, so it gets its own band 5 and 6 set.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column IncidIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column ValIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column TaxaIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column TabIVA5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column IncidIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column ValIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column TaxaIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table ImpostosMovTerceiro Add Column TabIVA6 text null COLLATE NOCASE");

                    // Defaults for the ImpostosMovTerceiro columns just added.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set IncidIVA5=0 Where IncidIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set ValIVA5=0 Where ValIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set TaxaIVA5=0 Where TaxaIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set TabIVA5='' Where TabIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set IncidIVA6=0 Where IncidIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set ValIVA6=0 Where ValIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set TaxaIVA6=0 Where TaxaIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update ImpostosMovTerceiro Set TabIVA6='' Where TabIVA6 is Null");

                    // NumObra is read from MovEncLin by the order-line query and sent to
                    // clilinenc. Older files get the column here, with '' as default below.
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Alter Table MovEncLin Add Column NumObra text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(cmdSqliteUpgrade, "Update MovEncLin Set NumObra='' Where NumObra is Null");
                }
                catch { }
                // The upgrade command is done; every later step builds its own commands.
                cmdSqliteUpgrade.Dispose();



                // Runs on the main connection before the transaction opens. ChavesAWVendedor is
                // then filled with the keys of every document this run sends and emptied of them
                // again before the commit.
                FenraTroGest.CriaTabelaChavesAWVendedores(conn);

                string sVersao = MainMod.GetFieldValue(conn, "Select Versao from Actualiza with(nolock)").ToString();
                // When ParamGeral.ZerarClientes is 1, freshly generated customer codes are padded
                // to 10 characters with '0' through MainMod.Zerar.
                int iZerarClientes = MainMod.drint(MainMod.GetFieldValue(conn, "Select ZerarClientes from ParamGeral with(nolock)"));
                // Single quotes are doubled because utilizador is spliced into the text of the
                // three SQLite queries below. A null user becomes an empty string.
                string utilizadorSql = (utilizador ?? "").Replace("'", "''");
                // Warehouse from the device's general user configuration. It is compared with the
                // export configuration's warehouse before the transfer near the end.
                string cArmazemVendUserCfg = CSQLSQLite.GetFieldValue(conn3, string.Format("Select ArmazemVendedor from UtilConfGeral Where Utilizador='{0}' ", utilizadorSql)).ToString();



                //Configuração do utilizador exportação vendedores:
                string cArmazemVend = CSQLSQLite.GetFieldValue(conn3, string.Format("Select Armazem from ConfiguraExportVendedores Where UtilAssoc='{0}' ", utilizadorSql)).ToString();
                // Seller code from the export configuration for this user. It forms the order
                // series name and is passed to the transfer.
                string cVendedor = CSQLSQLite.GetFieldValue(conn3, string.Format("Select Vendedor from ConfiguraExportVendedores Where UtilAssoc='{0}' ", utilizadorSql)).ToString();



                //Dados de Configuração do vendedor
                string cPrecorioServidor = MainMod.GetFieldValue(conn, "Select Precario from ConfigVend with(nolock)").ToString();

                //Serie forçada para as encomendas copiadas em PDA para não guardar o criterio da classificação de documentos
                //Só no exportar dos vendedores

                string cSerieEnc = string.Format("ENCOMAW{0}", cVendedor);

                //Controlo Transacções
                SQLiteTransaction transSqlLite = conn3.BeginTransaction();
                // From here on, every SQLite statement uses transSqlLite and every write on conn
                // uses transSQL. Any exception before the commits rolls both back, which undoes
                // the customer renumbering on the device together with every server insert.
                SqlTransaction transSQL = conn.BeginTransaction();


                // Everything up to the two commits runs inside this try, and so do the payment and
                // assignment steps after them. Its catch rolls back and returns the exception
                // message.
                try
                {
                    // Codes of customers the device flags as already sent (RegistoServer 1) that
                    // the server does not have. They are sent again under their device code
                    // instead of getting a new one.
                    List<string> clientesPendentesSend = new List<string>();
                    SQLiteCommand cmdCodigos = new SQLiteCommand(conn3);
                    cmdCodigos.Transaction = transSqlLite;


                    //Controlar Codigos de clientes renumerados, para associar antes a info adicional e imagens como ocorria  antes
                    StringBuilder sqlCodigos = new StringBuilder();
                    // Customers referenced by unsent client documents or unsent orders, with the
                    // device NumRegisto and sent flag of each. UNION removes duplicate rows across
                    // the two sources, and the result is ordered by NumRegisto.
                    sqlCodigos.AppendLine(" Select Distinct Clientes.NumRegisto as NumRegisto,MovCliente.Codigo as Codigo, IfNull(Clientes.RegistoServer,0) as RegistoServer ");
                    sqlCodigos.AppendLine(" from MovCliente ");
                    sqlCodigos.AppendLine(" Inner Join Clientes on Clientes.Codigo=MovCliente.Codigo ");
                    sqlCodigos.AppendLine(" Where ifnull(MovCliente.RegistoServer,0)=0 ");
                    sqlCodigos.AppendLine(" UNION ");
                    sqlCodigos.AppendLine(" Select Distinct Clientes.NumRegisto as NumRegisto,MovEnc.Codigo as Codigo, IfNull(Clientes.RegistoServer,0) as RegistoServer  ");
                    sqlCodigos.AppendLine(" from MovEnc ");
                    sqlCodigos.AppendLine(" Inner Join Clientes on Clientes.Codigo=MovEnc.Codigo ");
                    sqlCodigos.AppendLine(" Where ifnull(MovEnc.RegistoServer,0)=0 ");
                    sqlCodigos.AppendLine(" Order By Clientes.NumRegisto");

                    cmdCodigos.CommandText = sqlCodigos.ToString();
                    SQLiteDataAdapter daCodigos = new SQLiteDataAdapter(cmdCodigos);
                    DataTable ctCodigos = new DataTable();
                    daCodigos.Fill(ctCodigos);

                    // Each such customer's code is looked up on the server inside the main
                    // transaction.
                    if (ctCodigos.Rows.Count > 0)
                    {
                        foreach (DataRow linha in ctCodigos.Rows)
                        {
                            string codigoDoc = linha["Codigo"].ToString();
                            int numreg = MainMod.drint(linha["NumRegisto"]);
                            int regPrincipal = MainMod.drint(linha["RegistoServer"]);

                            SqlCommand cmSqlSel = new SqlCommand();
                            cmSqlSel.CommandText = "Select Codigo from Clientes Where Codigo=@codigo";
                            // Customer codes are bound as VarChar(10), the width also used for
                            // CodCliente in the order header insert.
                            cmSqlSel.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = codigoDoc;
                            cmSqlSel.Connection = conn;
                            cmSqlSel.Transaction = transSQL;

                            SqlDataReader readerSQL = cmSqlSel.ExecuteReader();

                            // There is no server row for this code, so the customer has to be
                            // sent.
                            if (!readerSQL.Read())
                            {
                                //Não existe na SQL

                                //Se estiver registado como ja enviado na SQL etnao soma ao histórico
                                if (regPrincipal == 1)
                                {
                                    // Only customers the device believed were already sent join
                                    // the list. New customers are left out and receive a
                                    // server-generated code below.
                                    clientesPendentesSend.Add(codigoDoc);
                                }

                                //Voltar a definir para NÃO enviado
                                SQLiteCommand cmdSQLiteUpdClientes = new SQLiteCommand();
                                // Resets the sent flag by NumRegisto, so the next query picks this
                                // customer up for export.
                                cmdSQLiteUpdClientes.CommandText = "Update Clientes Set RegistoServer=0 Where NumRegisto=@numreg";
                                cmdSQLiteUpdClientes.Parameters.Add("@numreg", DbType.Int32).Value = numreg;
                                cmdSQLiteUpdClientes.Transaction = transSqlLite;
                                cmdSQLiteUpdClientes.ExecuteNonQuery();
                                cmdSQLiteUpdClientes.Dispose();
                            }

                            // The reader is closed on both paths before conn runs another command.
                            // Without MARS, a SQL Server connection allows only one open reader.
                            readerSQL.Close();

                        }
                    }

                    //Para Enviar a tabela clientes essencial para poder depois mudar o codigo, para restantes tabelas
                    cmdCodigos.Dispose();
                    // The first query's command and adapter are replaced by a new pair for the
                    // full customer read.
                    daCodigos.Dispose();


                    cmdCodigos = new SQLiteCommand(conn3);
                    cmdCodigos.Transaction = transSqlLite;
                    // Reads all device customers still flagged unsent, which now includes any
                    // reset above.
                    cmdCodigos.CommandText = "Select * from Clientes Where IFNull(RegistoServer,0)=0 ";
                    daCodigos = new SQLiteDataAdapter(cmdCodigos);

                    ctCodigos = new DataTable();
                    daCodigos.Fill(ctCodigos);

                    try
                    {
                        // NumRegisto and RegistoServer are dropped so the name-for-name mappings
                        // below leave them out. A missing column throws, and that error is
                        // ignored.
                        ctCodigos.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        ctCodigos.Columns.Remove("RegistoServer");
                    }
                    catch (Exception)
                    {
                    }


                    // Bulk copy into server Clientes under the main transaction. Every remaining
                    // device column is mapped to a server column of the same name, so a device
                    // column the server table lacks makes WriteToServer throw and rolls the whole
                    // import back.
                    var sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in ctCodigos.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }

                    sqlBulk.DestinationTableName = "Clientes";



                    // Each unsent customer gets its final code, is inserted on its own, and is
                    // renamed everywhere on the device before the next customer is handled.
                    if (ctCodigos.Rows.Count > 0)
                    {
                        foreach (DataRow linha in ctCodigos.Rows)
                        {
                            string codigoDoc = linha["Codigo"].ToString();
                            string newcodigo = "";


                            // Customers not in the pending list are new to the server and get the
                            // next code from GetProximoCodigo on conn1. Pending ones first try to
                            // keep their device code.
                            if (!clientesPendentesSend.Contains(codigoDoc))
                            {
                                newcodigo = wGest.GetProximoCodigo(conn1, "Clientes", "Codigo", "");
                                if (iZerarClientes == 1)
                                {
                                    // With ZerarClientes set, the trimmed code is padded to 10
                                    // characters with '0' by MainMod.Zerar.
                                    newcodigo = MainMod.Zerar(newcodigo.Trim(), 10, "0");
                                }

                            }
                            else
                            {
                                // The original code is reused. If another server customer already
                                // has it, the collision loop below still replaces it.
                                newcodigo = codigoDoc;
                            }

                            //Verificar se o codigo é utilizado - Variaveis abaixo servem para, caso exista, gerar um codigo alternativo
                            int contagem1Char = 0;
                            // codigoAnt holds the letter prefix built so far and contagemAnt
                            // indexes the next letter to extend it with. contagem1Char is the next
                            // single letter to try after codigoAnt.
                            string codigoAnt = "";
                            int contagemAnt = 0;

                            // Loops until a code is found that no server customer uses. The
                            // uniqueness check runs through conn1 with nolock, outside the main
                            // transaction, so it also sees customers inserted earlier in this run
                            // through conn.
                            while (true)
                            {

                                // Codes are capped at 10 characters, the width bound for customer
                                // codes elsewhere in this import; a longer candidate keeps its
                                // first 10.
                                if (newcodigo.Length > 10)
                                {
                                    newcodigo = newcodigo.Substring(0, 10);
                                }

                                // A count of zero means no server customer uses the code, so it is
                                // kept. Quotes in the code are doubled because it is spliced into
                                // the query text.
                                if (MainMod.drint(MainMod.GetFieldValue(conn1, string.Format("Select Count(NumRegisto) as contagem from Clientes with (nolock) where Codigo='{0}'", newcodigo.Replace("'", "''")))) == 0)
                                {
                                    break;
                                }

                                // On a collision, a letter-prefixed code is tried next: the letter
                                // followed by one more than the highest number already used after
                                // that letter.
                                string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                                bool codigoGerado = false;

                                // The loop body always ends in break, so each pass of the while
                                // loop tries exactly one letter, the one at contagem1Char, and
                                // then re-checks the result.
                                for (int i = contagem1Char; i < abc.Length; i++)
                                {
                                    string passo1Abc = codigoAnt + abc.Substring(i, 1);
                                    // Finds the highest server code starting with the prefix.
                                    // Example: prefix "A" with highest code "A000000041" gives a
                                    // remainder of 41, so the next candidate is "A" followed by 42
                                    // padded by MainMod.Zerar to 9 characters.
                                    string tstabcMax = MainMod.GetFieldValue(conn1, string.Format("Select Max(Codigo) from Clientes with (nolock) Where Substring(Codigo,1,{0})='{1}'", passo1Abc.Length.ToString(), passo1Abc)).ToString();
                                    int NumRegCod = 0;
                                    // An empty result leaves NumRegCod at 0, so the first code
                                    // under a fresh letter ends in 1.
                                    if (tstabcMax.Length > 0)
                                    {
                                        // Everything after the prefix is converted with
                                        // MainMod.drint.
                                        NumRegCod = MainMod.drint(tstabcMax.Substring(passo1Abc.Length));
                                    }

                                    NumRegCod = NumRegCod + 1;
                                    // Prefix length plus padded number length is always 10. A
                                    // two-letter prefix leaves 8 characters for the number.
                                    newcodigo = passo1Abc + MainMod.Zerar(NumRegCod.ToString(), 10 - passo1Abc.Length, "0");
                                    // If this candidate collides as well, the next pass moves to
                                    // the following letter.
                                    contagem1Char = i + 1;
                                    codigoGerado = true;
                                    break;

                                }

                                // A candidate was built, so the while loop returns to the
                                // uniqueness test.
                                if (codigoGerado)
                                {
                                    continue;
                                }

                                // Reached only once contagem1Char has passed the last letter, so
                                // the for loop built nothing.
                                if (contagemAnt < abc.Length)
                                {
                                    contagem1Char = contagem1Char + 1;
                                }
                                else
                                {
                                    contagem1Char = 0;
                                    contagemAnt = contagemAnt + 1;
                                }

                                // Appends the letter at position contagemAnt to the prefix and
                                // advances contagemAnt for the next extension.
                                codigoAnt = codigoAnt + abc.Substring(contagemAnt, 1);
                                contagemAnt = contagemAnt + 1;

                            }

                            //Elaborar campos a actualizar apos insert Remoto
                            //Se newcodigo=codigoDoc significa que não sofreu alterações e não é preciso mudar codigo dos clientes (foreign keys) noutros locais
                            linha["Codigo"] = newcodigo;

                            // A one-row array makes WriteToServer insert only this customer, with
                            // its final code already stored in the DataRow.
                            DataRow[] mirow = new DataRow[1];
                            mirow[0] = linha;
                            //Insert Remoto
                            sqlBulk.WriteToServer(mirow);

                            //Mudar codigos onde existam referências ao cliente antigo
                            SQLiteCommand scmd = new SQLiteCommand(conn3);
                            // The renames below run in the SQLite transaction. Documents copied
                            // later carry the server code, and a rollback restores the device
                            // codes.
                            scmd.Transaction = transSqlLite;

                            // Clientes itself is renamed by Codigo. The update matches the row
                            // again with the same value when the code did not change.
                            scmd.CommandText = "Update Clientes Set Codigo=@NewCodigo Where Codigo=@CodigoAnt";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            // Tables that store the party in Terceiro are limited to CliFor 'C',
                            // so a supplier row holding the same code keeps it.
                            scmd.CommandText = "Update Atribui Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update DadosTransporte Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update HistoricoGuias Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update ImpostosMovProduto Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update ImpostosMovTerceiro Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update MovBanco Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            // MovCliente keeps the customer in Codigo and is renamed without a
                            // CliFor filter.
                            scmd.CommandText = "Update MovCliente Set Codigo=@NewCodigo Where Codigo=@CodigoAnt";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            // MovEnc also keeps it in Codigo, but is limited to CliFor 'C'.
                            scmd.CommandText = "Update MovEnc Set Codigo=@NewCodigo Where Codigo=@CodigoAnt and CliFor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            // Order lines and product movements use Terceiro with CliFor, like the
                            // tables above.
                            scmd.CommandText = "Update MovEncLin Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();

                            scmd.CommandText = "Update MovProduto Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                            scmd.Parameters.Add("@NewCodigo", DbType.String).Value = newcodigo;
                            scmd.Parameters.Add("@CodigoAnt", DbType.String).Value = codigoDoc;
                            scmd.ExecuteNonQuery();


                            scmd.Dispose();

                            // Only real changes are reported. A pending customer that kept its
                            // device code adds nothing to the list.
                            if (!codigoDoc.Equals(newcodigo))
                            {
                                csClientesParaVerificar.Append(codigoDoc);
                                csClientesParaVerificar.Append(",");
                                csClientesParaVerificar.Append(newcodigo);
                                csClientesParaVerificar.Append(";");

                            }



                        }
                    }


                    cmdCodigos.Dispose();
                    daCodigos.Dispose();

                    //Exportar Clientes

                    //Colocar campos a NULL a zero
                    SqlCommand cmdSqlUpgradeClientes = new SqlCommand();
                    // Fills NULLs in three server Clientes columns across the whole table, inside
                    // the main transaction. Each statement has its own try, so a server lacking
                    // one column still gets the others.
                    cmdSqlUpgradeClientes.CommandText = "Update Clientes SET FitoFarma_NAplicador='' Where FitoFarma_NAplicador is NULL";
                    cmdSqlUpgradeClientes.Connection = conn;
                    cmdSqlUpgradeClientes.Transaction = transSQL;
                    try
                    {
                        cmdSqlUpgradeClientes.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }
                    cmdSqlUpgradeClientes.CommandText = "Update Clientes SET FitoFarma_DataValidade='' Where FitoFarma_DataValidade is NULL";
                    try
                    {
                        cmdSqlUpgradeClientes.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }
                    cmdSqlUpgradeClientes.CommandText = "Update Clientes SET NaoAssinaPDF = 0 Where NaoAssinaPDF is NULL";
                    try
                    {
                        cmdSqlUpgradeClientes.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    cmdSqlUpgradeClientes.Dispose();


                    //Exportar produtos:
                    List<string> produtosPendSend = new List<string>();
                    // Products are sent without renumbering: only products used by unsent lines
                    // and missing on the server are inserted.
                    SQLiteCommand cmdSQLite7_prod = new SQLiteCommand(conn3);
                    cmdSQLite7_prod.Transaction = transSqlLite;

                    StringBuilder misqsl6_prod = new StringBuilder();
                    //Produtos a exportar
                    misqsl6_prod.AppendLine("Select Distinct MovProduto.Codigo as Codigo, Produtos.NumRegisto as NumRegisto ");
                    // Selects the distinct products referenced by unsent MovProduto or MovEncLin
                    // lines, ordered by the device NumRegisto.
                    misqsl6_prod.AppendLine(" from MovProduto ");
                    misqsl6_prod.AppendLine(" Inner Join Produtos on Produtos.Codigo=MovProduto.Codigo ");
                    misqsl6_prod.AppendLine(" Where ifnull(MovProduto.RegistoServer,0)=0 ");
                    misqsl6_prod.AppendLine(" UNION ");
                    misqsl6_prod.AppendLine(" Select distinct MovEncLin.Codigo as Codigo,Produtos.NumRegisto as NumRegisto ");
                    misqsl6_prod.AppendLine(" From MovEncLin ");
                    misqsl6_prod.AppendLine(" Inner Join Produtos on Produtos.Codigo=MovEncLin.Codigo ");
                    misqsl6_prod.AppendLine(" Where ifnull(MovEncLin.RegistoServer,0)=0 ");
                    misqsl6_prod.AppendLine(" Order by Produtos.NumRegisto ");

                    cmdSQLite7_prod.CommandText = misqsl6_prod.ToString();
                    SQLiteDataAdapter dasqlcodigos7_prod = new SQLiteDataAdapter(cmdSQLite7_prod);
                    DataTable ctCodigos_prod = new DataTable();
                    dasqlcodigos7_prod.Fill(ctCodigos_prod);

                    if (ctCodigos_prod.Rows.Count > 0)
                    {
                        foreach (DataRow linha in ctCodigos_prod.Rows)
                        {
                            string codigoDoc = linha["Codigo"].ToString();

                            SqlCommand cmSqlSel = new SqlCommand();
                            cmSqlSel.CommandText = "Select Codigo from Produtos Where Codigo=@codigo";
                            // Product codes are bound as VarChar(15), the width used for product
                            // codes in the order-line inserts.
                            cmSqlSel.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = codigoDoc;
                            cmSqlSel.Connection = conn;
                            cmSqlSel.Transaction = transSQL;

                            SqlDataReader readerSQL = cmSqlSel.ExecuteReader();

                            // A missing product is remembered. The reader is closed in both
                            // branches before conn runs another command.
                            if (!readerSQL.Read())
                            {
                                readerSQL.Close();
                                produtosPendSend.Add(codigoDoc);
                            }
                            else
                            {
                                readerSQL.Close();
                            }

                        }
                    }


                    cmdSQLite7_prod.Dispose();
                    dasqlcodigos7_prod.Dispose();

                    // The device product table is not read at all when every product is already on
                    // the server.
                    if (produtosPendSend.Count > 0)
                    {
                        //Produtos a enviar
                        cmdSQLite7_prod = new SQLiteCommand(conn3);
                        cmdSQLite7_prod.Transaction = transSqlLite;
                        // Reads every device product in NumRegisto order; the loop below sends
                        // only the pending ones.
                        cmdSQLite7_prod.CommandText = "Select * from Produtos Order By NumRegisto";
                        dasqlcodigos7_prod = new SQLiteDataAdapter(cmdSQLite7_prod);
                        ctCodigos_prod = new DataTable();
                        dasqlcodigos7_prod.Fill(ctCodigos_prod);

                        if (ctCodigos_prod.Rows.Count > 0)
                        {
                            try
                            {
                                // Dropped before mapping: NumRegisto and RegistoServer as for
                                // customers, then OutUniCod, OutUniQuant, the three Armazem_ cost
                                // fields, Img, ImgHi and PoeCaption. Each removal ignores a
                                // missing column.
                                ctCodigos_prod.Columns.Remove("NumRegisto");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("RegistoServer");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("OutUniCod");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("OutUniQuant");
                            }
                            catch (Exception)
                            {
                            }
                            //remover colunas que nao existem na SQL ou nao interessar actualizar entre BD 
                            try
                            {
                                ctCodigos_prod.Columns.Remove("Armazem_UPCompra");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("Armazem_UPCusto");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("Armazem_PMCusto");
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                ctCodigos_prod.Columns.Remove("Img");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("ImgHi");
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ctCodigos_prod.Columns.Remove("PoeCaption");
                            }
                            catch (Exception)
                            {
                            }



                            // Same name-for-name bulk copy, this time into server Produtos, under
                            // the main transaction.
                            var sqlBulkProd = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                            foreach (var column in ctCodigos_prod.Columns)
                            {
                                sqlBulkProd.ColumnMappings.Add(column.ToString(), column.ToString());
                            }

                            sqlBulkProd.DestinationTableName = "Produtos";

                            foreach (DataRow linha in ctCodigos_prod.Rows)
                            {
                                string codigoDoc = linha["Codigo"].ToString();

                                // The server is asked again inside the main transaction. When the
                                // device table holds the same code twice, the check sees the
                                // earlier insert and only the first row is written.
                                if (produtosPendSend.Contains(codigoDoc))
                                {
                                    SqlCommand cmSqlSel_prod = new SqlCommand();
                                    cmSqlSel_prod.CommandText = "Select Codigo from Produtos Where Codigo=@codigo";
                                    cmSqlSel_prod.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = codigoDoc;
                                    cmSqlSel_prod.Connection = conn;
                                    cmSqlSel_prod.Transaction = transSQL;
                                    SqlDataReader readerSQL_prod = cmSqlSel_prod.ExecuteReader();
                                    if (!readerSQL_prod.Read())
                                    {
                                        readerSQL_prod.Close();
                                        DataRow[] importarProd = new DataRow[1];
                                        importarProd[0] = linha;
                                        //Insert Remoto
                                        sqlBulkProd.WriteToServer(importarProd);
                                    }
                                    else
                                    {
                                        readerSQL_prod.Close();
                                    }
                                }

                            }
                        }
                        dasqlcodigos7_prod.Dispose();
                        cmdSQLite7_prod.Dispose();
                    }

                    //Exportar tabtipomov:
                    List<string> tiposMovPendSend = new List<string>();
                    // Movement types used by unsent client documents and missing on the server are
                    // sent the same way as products.
                    SQLiteCommand cmdSQLite7_tbtm = new SQLiteCommand(conn3);
                    cmdSQLite7_tbtm.Transaction = transSqlLite;

                    // Only the types of unsent MovCliente rows are collected here.
                    cmdSQLite7_tbtm.CommandText = "Select Distinct MovCliente.Tipo from MovCliente Where ifnull(MovCliente.RegistoServer,0)=0 ";
                    SQLiteDataAdapter dasqlcodigos7_tbtm = new SQLiteDataAdapter(cmdSQLite7_tbtm);
                    DataTable ctCodigos_prom = new DataTable();
                    dasqlcodigos7_tbtm.Fill(ctCodigos_prom);

                    if (ctCodigos_prom.Rows.Count > 0)
                    {
                        foreach (DataRow linha in ctCodigos_prom.Rows)
                        {
                            string codigoDoc = linha["Tipo"].ToString();

                            SqlCommand cmSqlSel = new SqlCommand();
                            cmSqlSel.CommandText = "Select Codigo from TabTipoMov Where Codigo=@codigo";
                            // Type codes are bound as VarChar(3).
                            cmSqlSel.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = codigoDoc;
                            cmSqlSel.Connection = conn;
                            cmSqlSel.Transaction = transSQL;

                            SqlDataReader readerSQL = cmSqlSel.ExecuteReader();

                            if (!readerSQL.Read())
                            {
                                tiposMovPendSend.Add(codigoDoc);
                            }

                            readerSQL.Close();

                        }
                    }

                    dasqlcodigos7_tbtm.Dispose();
                    cmdSQLite7_tbtm.Dispose();


                    if (tiposMovPendSend.Count > 0)
                    {
                        //Tipos de movimento a enviar
                        cmdSQLite7_tbtm = new SQLiteCommand(conn3);
                        cmdSQLite7_tbtm.Transaction = transSqlLite;
                        // Reads all device movement types in NumRegisto order; only pending ones
                        // are inserted below.
                        cmdSQLite7_tbtm.CommandText = "Select * from TabTipoMov Order by NumRegisto";
                        dasqlcodigos7_tbtm = new SQLiteDataAdapter(cmdSQLite7_tbtm);

                        ctCodigos_prom = new DataTable();
                        dasqlcodigos7_tbtm.Fill(ctCodigos_prom);

                        if (ctCodigos_prom.Rows.Count > 0)
                        {
                            try
                            {
                                // Only NumRegisto is removed before mapping the type columns.
                                ctCodigos_prom.Columns.Remove("NumRegisto");
                            }
                            catch (Exception)
                            {
                            }

                            var sqlBulkTM = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                            foreach (var column in ctCodigos_prom.Columns)
                            {
                                sqlBulkTM.ColumnMappings.Add(column.ToString(), column.ToString());
                            }

                            sqlBulkTM.DestinationTableName = "TabTipoMov";

                            foreach (DataRow linha in ctCodigos_prom.Rows)
                            {
                                string codigoDoc = linha["Codigo"].ToString();

                                // Same re-check inside the transaction as for products, so each
                                // missing type is inserted once.
                                if (tiposMovPendSend.Contains(codigoDoc))
                                {
                                    SqlCommand cmSqlSel_TM = new SqlCommand();
                                    cmSqlSel_TM.CommandText = "Select Codigo from TabTipoMov Where Codigo=@codigo";
                                    cmSqlSel_TM.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = codigoDoc;
                                    cmSqlSel_TM.Connection = conn;
                                    cmSqlSel_TM.Transaction = transSQL;
                                    SqlDataReader readerSQL_TM = cmSqlSel_TM.ExecuteReader();

                                    if (!readerSQL_TM.Read())
                                    {
                                        readerSQL_TM.Close();
                                        DataRow[] importarTM = new DataRow[1];
                                        importarTM[0] = linha;
                                        //Insert Remoto
                                        sqlBulkTM.WriteToServer(importarTM);
                                    }
                                    else
                                    {
                                        readerSQL_TM.Close();
                                    }
                                }

                            }
                        }
                        dasqlcodigos7_tbtm.Dispose();
                        cmdSQLite7_tbtm.Dispose();
                    }

                    // CHAVES AWVENDEDORES

                    DataTable dtDocumentos = new DataTable();
                    // Gathers the keys of every unsent client document and order before the
                    // copies, so the documents of this run can be found on the server afterwards.
                    SQLiteCommand cmdDocumentos = new SQLiteCommand(conn3);
                    StringBuilder sqlDocumentos = new StringBuilder();
                    sqlDocumentos.Append("select Codigo,Tipo,Numero,Ano, Modulo from MovCliente Where ifnull(RegistoServer,0)=0");
                    sqlDocumentos.Append(" union ");
                    // Orders have no module column and are labelled 'EC'; client documents bring
                    // their own Modulo. UNION drops exact duplicates.
                    sqlDocumentos.Append("select Codigo,Tipo,Numero,Ano,'EC' as Modulo from MovEnc Where ifnull(RegistoServer,0)=0");

                    cmdDocumentos.CommandText = sqlDocumentos.ToString();
                    SQLiteDataAdapter daDocumentos = new SQLiteDataAdapter(cmdDocumentos);
                    daDocumentos.Fill(dtDocumentos);

                    // One ChavesAWVendedor row is inserted per document, and all rows of this run
                    // share the same identifier.
                    SqlCommand cmdChavesSql = new SqlCommand();
                    cmdChavesSql.Connection = conn;
                    cmdChavesSql.CommandText = "Insert Into ChavesAWVendedor (Tipo,Numero,Ano,Modulo,Identifica) VALUES (@Tipo,@Numero,@Ano,@Modulo,@Identifica)";
                    cmdChavesSql.Transaction = transSQL;
                    // A fresh GUID string for each import. Later server queries join
                    // ChavesAWVendedor on it to find exactly the documents sent now, and its rows
                    // are deleted before the commit.
                    string chaveExportID = Guid.NewGuid().ToString();

                    // An empty document list inserts nothing, and the hash, logging and
                    // cancellation steps below then find no rows.
                    foreach (DataRow linha in dtDocumentos.Rows)
                    {
                        // Parameters are cleared and added again for each row, with fixed widths
                        // for Tipo, Numero, Ano and Modulo.
                        cmdChavesSql.Parameters.Clear();
                        cmdChavesSql.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = linha["Tipo"];
                        cmdChavesSql.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = linha["Numero"];
                        cmdChavesSql.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = linha["Ano"];
                        cmdChavesSql.Parameters.Add("@Modulo", SqlDbType.VarChar, 2).Value = linha["Modulo"];
                        cmdChavesSql.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = chaveExportID;
                        cmdChavesSql.ExecuteNonQuery();
                    }

                    daDocumentos.Dispose();

                    // On the device, sets each unsent client document's SaldoDoc to its TotalDoc,
                    // except rows whose Afecta is 'S+' or 'S-'. It runs in the SQLite transaction
                    // before MovCliente is read for copying, so the server receives SaldoDoc equal
                    // to TotalDoc for those rows.
                    cmdDocumentos.CommandText = "Update MovCliente Set SaldoDoc=TotalDoc Where ifnull(RegistoServer,0)=0  and Afecta<>'S+' and Afecta<>'S-' ";
                    cmdDocumentos.Transaction = transSqlLite;
                    cmdDocumentos.ExecuteNonQuery();
                    cmdDocumentos.Dispose();


                    //Exportar Tabela Postal
                    DataTable myDTRem = new DataTable();
                    // Unsent TabPostal rows are copied with InsertDataTableToSQL_AWVendedor into
                    // the server table of the same name, on conn and inside the main transaction.
                    // The tables below follow the same read-then-insert pattern.
                    SQLiteCommand mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    mySQLiteSCmd.CommandText = "Select * from TabPostal Where IFNull(RegistoServer,0)=0 ";
                    SQLiteDataAdapter myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "TabPostal");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();


                    //Exportar Documentos e Linhas correspondentes
                    // MOVCLIENTE

                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // Reads every unsent client document header, already carrying the renamed
                    // customer codes and the SaldoDoc set above.
                    mySQLiteSCmd.CommandText = "Select * from MovCliente Where IFNull(RegistoServer,0)=0 ";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "MovCliente");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //MOVPRODUTO
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // MovProduto lines are read in device NumRegisto order.
                    mySQLiteSCmd.CommandText = "Select MovProduto.* from MovProduto Where IFNull(MovProduto.RegistoServer,0)=0 Order By NumRegisto";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "MovProduto");
                    
                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //MOVPRODUTOOUTROSDADOS
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // MovProdutoOutrosDados rows are copied the same way, also in NumRegisto
                    // order.
                    mySQLiteSCmd.CommandText = "Select MovProdutoOutrosDados.* from MovProdutoOutrosDados Where IFNull(MovProdutoOutrosDados.RegistoServer,0)=0 Order By NumRegisto";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "MovProdutoOutrosDados");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //DADOSTRANSPORTE
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // cSerieEnc is "ENCOMAW" followed by the seller code, so seller "07" gives
                    // "ENCOMAW07". Rows of that series belong to orders. They are kept out of this
                    // DadosTransporte copy and out of the ImpostosMovProduto and
                    // ImpostosMovTerceiro copies below.
                    mySQLiteSCmd.CommandText = "Select * from DadosTransporte Where IFNull(RegistoServer,0)=0 and Tipo<>@serieEnc";
                    mySQLiteSCmd.Parameters.Add("@serieEnc", DbType.String).Value = cSerieEnc;
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "DadosTransporte");


                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //HistoricoGuias
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // HistoricoGuias is copied without a series filter.
                    mySQLiteSCmd.CommandText = "Select * from HistoricoGuias Where IFNull(RegistoServer,0)=0 ";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "HistoricoGuias");


                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //ImpostosMovProduto
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // Copies the tax rows of ordinary documents only; the order series rows are
                    // handled separately below.
                    mySQLiteSCmd.CommandText = "Select * from ImpostosMovProduto Where IFNull(RegistoServer,0)=0 and Tipo<>@serieEnc ";
                    mySQLiteSCmd.Parameters.Add("@serieEnc", DbType.String).Value = cSerieEnc;
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "ImpostosMovProduto");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //dados da encomenda
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // Tax rows of the order series go to MovProcessosImpostos instead, with only
                    // the listed columns.
                    mySQLiteSCmd.CommandText = "Select Tipo,Numero,Ano,Identifica,CodigoImposto,ValorUnitario,Imposto,TabIVA,ValorIva,TaxaIva,MotivoIseIva from ImpostosMovProduto Where IFNull(RegistoServer,0)=0 and Tipo=@serieEnc ";
                    mySQLiteSCmd.Parameters.Add("@serieEnc", DbType.String).Value = cSerieEnc;
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    StringBuilder SQLProcImpost = new StringBuilder();

                    SQLProcImpost.Append("INSERT INTO MovProcessosImpostos (Tipo, Numero, Ano, Identifica, CodigoImposto, ValorUnitario, Imposto, TabIVA, ValorIva, TaxaIva, MotivoIseIva) ");
                    SQLProcImpost.Append("VALUES (@Tipo, @Numero, @Ano, @Identifica, @CodigoImposto, @ValorUnitario, @Imposto, @TabIVA, @ValorIva, @TaxaIva, @MotivoIseIva)");

                    // Parameters are declared once with fixed types and sizes, and each row only
                    // sets their values. SqlParameter cuts a string longer than its declared size
                    // to that size.
                    SqlCommand cmImposto = new SqlCommand();
                    cmImposto.Parameters.Add("@Tipo", SqlDbType.VarChar, 10);
                    cmImposto.Parameters.Add("@Numero", SqlDbType.VarChar, 10);
                    cmImposto.Parameters.Add("@Ano", SqlDbType.VarChar, 4);
                    cmImposto.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
                    cmImposto.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 10);
                    // Amounts use SqlDbType.Money, as in the other explicit inserts of this
                    // import.
                    cmImposto.Parameters.Add("@ValorUnitario", SqlDbType.Money);
                    cmImposto.Parameters.Add("@Imposto", SqlDbType.Money);
                    cmImposto.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2);
                    cmImposto.Parameters.Add("@ValorIva", SqlDbType.Money);
                    cmImposto.Parameters.Add("@TaxaIva", SqlDbType.Money);
                    cmImposto.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3);

                    cmImposto.Connection = conn;
                    cmImposto.Transaction = transSQL;
                    cmImposto.CommandText = SQLProcImpost.ToString();
        

                    // One insert per tax row, under the main transaction. An empty table inserts
                    // nothing.
                    foreach (DataRow linha in myDTRem.Rows)
                    {
                        cmImposto.Parameters["@Tipo"].Value = linha["Tipo"];
                        cmImposto.Parameters["@Numero"].Value = linha["Numero"];
                        cmImposto.Parameters["@Ano"].Value = linha["Ano"];
                        cmImposto.Parameters["@Identifica"].Value = linha["Identifica"];
                        cmImposto.Parameters["@CodigoImposto"].Value = linha["CodigoImposto"];
                        cmImposto.Parameters["@ValorUnitario"].Value = linha["ValorUnitario"];
                        cmImposto.Parameters["@Imposto"].Value = linha["Imposto"];
                        cmImposto.Parameters["@TabIVA"].Value = linha["TabIVA"];
                        cmImposto.Parameters["@ValorIva"].Value = linha["ValorIva"];
                        cmImposto.Parameters["@TaxaIva"].Value = linha["TaxaIva"];
                        cmImposto.Parameters["@MotivoIseIva"].Value = linha["MotivoIseIva"];

                        // An error on any row propagates to the main catch and rolls back the
                        // whole import.
                        cmImposto.ExecuteNonQuery();
                    }

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();

                    //ImpostosMovTerceiro
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // Third-party tax rows are copied, except those of the order series.
                    mySQLiteSCmd.CommandText = "Select * from ImpostosMovTerceiro Where IFNull(RegistoServer,0)=0 and Tipo<>@serieEnc";
                    mySQLiteSCmd.Parameters.Add("@serieEnc", DbType.String).Value = cSerieEnc;
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "ImpostosMovTerceiro");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();


                    //MOVBANCO
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // MovBanco, MovCaixa and Tbc_Movimentos follow with the same unsent-row filter
                    // and no series filter.
                    mySQLiteSCmd.CommandText = "Select * from MovBanco Where IFNull(RegistoServer,0)=0 ";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "MovBanco");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();


                    //MOVCAIXA
                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    mySQLiteSCmd.CommandText = "Select * from MovCaixa Where IFNull(RegistoServer,0)=0 ";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "MovCaixa");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();


                    //INSERIR SQL Tbc_Movimentos

                    myDTRem = new DataTable();
                    mySQLiteSCmd = new SQLiteCommand();
                    mySQLiteSCmd.Connection = conn3;
                    mySQLiteSCmd.Transaction = transSqlLite;
                    // Tbc_Movimentos is read in NumRegisto order.
                    mySQLiteSCmd.CommandText = "Select * from Tbc_Movimentos Where IFNull(RegistoServer,0)=0  Order by NumRegisto ";
                    myDASQlLite = new SQLiteDataAdapter(mySQLiteSCmd);
                    myDASQlLite.Fill(myDTRem);

                    CSQLSQLite.InsertDataTableToSQL_AWVendedor(conn, transSQL, myDTRem, "Tbc_Movimentos");

                    myDASQlLite.Dispose();
                    mySQLiteSCmd.Dispose();


                    DataTable demEncSql = new DataTable();
                    // Orders are reshaped into the climovenc column names, and columns the device
                    // does not have are selected as '' or 0.
                    SQLiteCommand cmdSQLite8_ = new SQLiteCommand();
                    cmdSQLite8_.Transaction = transSqlLite;

                    StringBuilder str = new StringBuilder();
                    // Numero is aliased NumEnc and Codigo CodCliente, so row names match the
                    // insert parameters and the line query below.
                    str.Append("Select Estado, Tipo, Ano, Numero as NumEnc, Codigo as CodCliente, Descricao as Descricao, Morada as Morada,");
                    str.Append(" Local as Local, CodPostal as CodPostal, Deferencia as Deferencia, Contribuinte as Contribuinte,");
                    str.Append(" Data as DataPedido, DataPrevEntrega as DataPrevista, Situacao as Situacao, Armazem as Armazem,");
                    str.Append(" Observa as Observa, Utilizador as Utilizador, DataSys as DataSys, 0 as ConfPassa, '' as CodigoFornecedor_EDI,");
                    str.Append(" '' as NumEncCliente_EDI, '' as NumEncCliente_ECN, '' as Maquina, HoraPedido as HoraPedido, '' as Concurso,");
                    str.Append(" '' as Serie, '' as NumEncoECN, Vendedor as Vendedor, '' as Origem, '' as Vista, '' as EliminadosFAC, ");
                    str.Append(" '' as EAN_Facturar_EDI, '' as OrigemData, '' as OrigemNumero");
                    str.Append(" from MovEnc Where IFNull(RegistoServer,0)=0 ");

                    cmdSQLite8_.CommandText = str.ToString();
                    SQLiteDataAdapter da4_ = new SQLiteDataAdapter(cmdSQLite8_);
                    da4_.Fill(demEncSql);

                    // Each order gives a climovenc header and clilinenc lines when its Estado is
                    // "N". It also gives MovProcessosLinhas and MovProcessos rows whatever its
                    // Estado.
                    foreach (DataRow linha in demEncSql.Rows)
                    {
                        SqlCommand sqlCm = new SqlCommand();
                        sqlCm.Transaction = transSQL;
                        sqlCm.Connection = conn;
                        // A new server order number is drawn through conn1 for every order row. It
                        // becomes NumEnc of the header and its lines, and OrigemNumero of the
                        // MovProcessos row.
                        string prox_newnumero = wGest.ProximoNumeroEncomenda(conn1);


                        // Tipo keeps the device series of the order.
                        sqlCm.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = linha["Tipo"];
                        sqlCm.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = prox_newnumero;
                        sqlCm.Parameters.Add("@CodCliente", SqlDbType.VarChar, 10).Value = linha["CodCliente"];
                        sqlCm.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = linha["Descricao"];
                        sqlCm.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = linha["Deferencia"];
                        sqlCm.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = linha["Morada"];
                        sqlCm.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = linha["Local"];
                        sqlCm.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = linha["CodPostal"];
                        sqlCm.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 15).Value = linha["Contribuinte"];
                        sqlCm.Parameters.Add("@DataPedido", SqlDbType.VarChar, 10).Value = linha["DataPedido"];
                        sqlCm.Parameters.Add("@DataPrevista", SqlDbType.VarChar, 10).Value = linha["DataPrevista"];
                        sqlCm.Parameters.Add("@Situacao", SqlDbType.VarChar, 1).Value = linha["Situacao"];
                        sqlCm.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = linha["Armazem"];
                        // Observa is bound as Text, so long notes are not cut to a VarChar size.
                        sqlCm.Parameters.Add("@Observa", SqlDbType.Text).Value = linha["Observa"];
                        sqlCm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = linha["Utilizador"];
                        sqlCm.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = linha["DataSys"];
                        sqlCm.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = linha["ConfPassa"];
                        sqlCm.Parameters.Add("@CodigoFornecedor_EDI", SqlDbType.VarChar, 20).Value = linha["CodigoFornecedor_EDI"];
                        sqlCm.Parameters.Add("@NumEncCliente_EDI", SqlDbType.VarChar, 35).Value = linha["NumEncCliente_EDI"];
                        sqlCm.Parameters.Add("@NumEncCliente_ECN", SqlDbType.VarChar, 14).Value = linha["NumEncCliente_ECN"];
                        sqlCm.Parameters.Add("@Maquina", SqlDbType.VarChar, 12).Value = linha["Maquina"];
                        sqlCm.Parameters.Add("@HoraPedido", SqlDbType.VarChar, 8).Value = linha["HoraPedido"];
                        sqlCm.Parameters.Add("@Concurso", SqlDbType.VarChar, 15).Value = linha["Concurso"];
                        sqlCm.Parameters.Add("@Serie", SqlDbType.VarChar, 1).Value = linha["Serie"];
                        sqlCm.Parameters.Add("@NumEncoECN", SqlDbType.VarChar, 10).Value = linha["NumEncoECN"];
                        sqlCm.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = linha["Vendedor"];
                        // Origem is fixed to "PDA" for every order coming through this import.
                        sqlCm.Parameters.Add("@Origem", SqlDbType.VarChar, 10).Value = "PDA";
                        sqlCm.Parameters.Add("@Vista", SqlDbType.VarChar, 1).Value = linha["Vista"];
                        sqlCm.Parameters.Add("@EliminadosFAC", SqlDbType.VarChar, 1).Value = linha["EliminadosFAC"];
                        sqlCm.Parameters.Add("@EAN_Facturar_EDI", SqlDbType.VarChar, 20).Value = linha["EAN_Facturar_EDI"];
                        // The device number and date are kept as OrigemNumero and OrigemData,
                        // which link the server order back to the device order.
                        sqlCm.Parameters.Add("@OrigemNumero", SqlDbType.VarChar, 20).Value = linha["NumEnc"];
                        sqlCm.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = linha["DataPedido"];
                        sqlCm.Parameters.Add("@RefInterna", SqlDbType.VarChar, 10).Value = "";

                        sqlCm.CommandText = " INSERT INTO climovenc (Tipo, NumEnc, CodCliente, Descricao, Deferencia, Morada, Local, CodPostal, Contribuinte, DataPedido, DataPrevista, Situacao, Armazem, Observa, Utilizador, DataSys, ConfPassa, CodigoFornecedor_EDI, NumEncCliente_EDI, NumEncCliente_ECN, Maquina, HoraPedido, Concurso, Serie, NumEncoECN, Vendedor, Origem, Vista, EliminadosFAC, EAN_Facturar_EDI, OrigemNumero, OrigemData, RefInterna) VALUES (@Tipo, @NumEnc, @CodCliente, @Descricao, @Deferencia, @Morada, @Local, @CodPostal, @Contribuinte, @DataPedido, @DataPrevista, @Situacao, @Armazem, @Observa, @Utilizador, @DataSys, @ConfPassa, @CodigoFornecedor_EDI, @NumEncCliente_EDI, @NumEncCliente_ECN, @Maquina, @HoraPedido, @Concurso, @Serie, @NumEncoECN, @Vendedor, @Origem, @Vista, @EliminadosFAC, @EAN_Facturar_EDI, @OrigemNumero, @OrigemData, @RefInterna)";
                        // Only orders in state "N" get a climovenc header, and the same test gates
                        // their clilinenc lines.
                        if (linha["Estado"].ToString().Equals("N"))
                        {
                            sqlCm.ExecuteNonQuery();
                        }

                        //Encomenda Linhas
                        DataTable demoLinhasSQL = new DataTable();
                        // Reads the lines of this order by its device Tipo, Numero and Ano.
                        SQLiteCommand cmdSqlLiteEncomenda = new SQLiteCommand();
                        cmdSqlLiteEncomenda.Connection = conn3;
                        cmdSqlLiteEncomenda.Transaction = transSqlLite;

                        str = new StringBuilder();
                        str.Append("Select TaxaIRS, IncidIRS, ValorIRS, Identifica,ValDesconto1, ValDesconto2, ValDesconto3, Numero as NumEnc, NumOrdem as NumOrdem, Codigo as CodProduto, Descricao as Descricao, Preco as PrecoVenda,");
                        // Three per-line tax totals come from ImpostosMovProduto rows with the
                        // same Tipo, Numero, Ano and Identifica. OutrosImpostos sums Imposto where
                        // TabIVA is set, OutrosImpostos_Iva sums ValorIva for those rows, and
                        // OutrosImpostos_SemIva sums Imposto where TabIVA is empty. Adding 0.0000
                        // gives a real result and ifnull gives 0 when there are no rows. Example:
                        // rows with Imposto 1.50 (TabIVA set, ValorIva 0.35) and 0.20 (TabIVA
                        // empty) give 1.50, 0.35 and 0.20.
                        str.Append("0.0000+(Select ifnull(sum(Imposto),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]<>'' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica) as OutrosImpostos,");
                        str.Append("0.0000+(Select ifnull(sum(ValorIva),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]<>'' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica) as OutrosImpostos_Iva,");
                        str.Append("0.0000+(Select ifnull(sum(Imposto),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]='' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica ) as OutrosImpostos_SemIva,");
                        str.Append(" PrecoFixo as PrecoFixo, UPCusto as UPCusto, PMC as PMC, DescontoPer1 as Desc1 , DescontoPer2 as Desc2, DescontoPer3 as Desc3, ");
                        str.Append(" IvaTabela as IvaTabVenda, IvaTaxa as IvaTaxaVenda,  IvaTabCompra as IvaTabCompra, IvaTaxaCompra as IvaTaxaCompra, ");
                        // TipoMov is fixed to 'P' for every order line; the other clilinenc-only
                        // columns get 0 or ''.
                        str.Append(" QuantNormal as Quantidade, 'P' as TipoMov, Data as DataMov, Unidade as UnidadeVenda, ");
                        str.Append(" Estacao as Estacao, Sexo as Sexo, Referencia as Referencia, Modelo as Modelo, Cor as Cor, Tamanho as Tamanho, Comprimento as Comprimento,");
                        str.Append(" Fornece as Fornece, Chave as Chave, '' as TipoFac, 0 as NumRegi, '' as NumEncFor, Utilizador as Utilizador, DataSys as DataSys, ");
                        str.Append(" 0 as ConfPassa, 0 as Forcada, PrecoAplicado as PrecoAplic, Vendedor as Vendedor, ObsLinha as ObsLinha, 0 as Ordem_EDI, 0 as QuantidadeEmbalagem,");
                        str.Append(" '' as TipoEmbalagem, 0 as Preco_EDI, 0 as DescontoP1_EDI, 0 as DescontoP2_EDI, 0 as DescontoP3_EDI, QuantConvert as QuantConvert,");
                        str.Append(" Cubicagem1 as Cubicagem1, Cubicagem2 as Cubicagem2, Cubicagem3 as Cubicagem3, QuantCubicagem as QuantCubicagem, Pecas as Pecas, ");
                        str.Append(" Paletes as Paletes, 0 as QtyBonus_WEB, DataParaEntrega as DataParaEntrega, 0 as Estado_PDA, '' as NumControlo, '' as Rotura, ");
                        str.Append(" Promocao as Promocao, '' as OutUniCod, 0 as OutUniQuant, 0 as QtyPacks, '' as Departamento, NumObra as NumObra, Armazem as Armazem,");
                        str.Append(" ValorIliq as TotalIliquido, TotalDesconto as TotalDesconto, ValorIva as TotalIva,SelecFecha as SelecFecha, 0 as QuantidadeProcessar, ");
                        str.Append(" '' as FornecedorForcado, 0 as MC_Arm_Perc, 0 as MC_Arm_Valor, 0 as MC_Farm_Perc, 0 as MC_Farm_Valor, 0 as MC_Farm_Fee, ");
                        str.Append(" 0 as MC_Farm_INF, 0 as MC_PrecoBase, 0 as MC_ValorMargem, '' as MC_Escalao, 0 as MC_PVP, 0 as MC_Port1041 ");
                        // Only unsent lines are read: RegistoServer is checked on the line as well
                        // as on the header.
                        str.Append(" from MovEncLin Where IFNull(RegistoServer,0)=0 and Tipo=@tipo and Numero=@numero and Ano=@ano ");


                        cmdSqlLiteEncomenda.CommandText = str.ToString();
                        // The line query is bound to the device order number, not the new server
                        // number.
                        cmdSqlLiteEncomenda.Parameters.Add("@tipo", DbType.String).Value = linha["Tipo"];
                        cmdSqlLiteEncomenda.Parameters.Add("@numero", DbType.String).Value = linha["NumEnc"];
                        cmdSqlLiteEncomenda.Parameters.Add("@ano", DbType.String).Value = linha["Ano"];

                        // The insert text is rebuilt for each order and shared by all of its
                        // lines.
                        StringBuilder sqlLinhas = new StringBuilder();
                        sqlLinhas.AppendLine("INSERT INTO clilinenc ( ");
                        sqlLinhas.AppendLine("NumEnc, NumOrdem, CodProduto, Descricao, PrecoVenda, PrecoFixo, UPCusto, PMC, Desc1, Desc2, Desc3, IvaTabVenda, IvaTaxaVenda, ");
                        sqlLinhas.AppendLine("IvaTabCompra, IvaTaxaCompra, Quantidade, TipoMov, DataMov, UnidadeVenda, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, ");
                        sqlLinhas.AppendLine("Fornece, Chave, TipoFac, NumRegi, NumEncFor, Utilizador, DataSys, ConfPassa, Forcada, PrecoAplic, Vendedor, ObsLinha, Ordem_EDI, ");
                        sqlLinhas.AppendLine("QuantidadeEmbalagem, TipoEmbalagem, Preco_EDI, DescontoP1_EDI, DescontoP2_EDI, DescontoP3_EDI, QuantConvert, Cubicagem1, Cubicagem2, Cubicagem3, ");
                        sqlLinhas.AppendLine("QuantCubicagem, Paletes, Pecas, QtyBonus_WEB, DataParaEntrega, Estado_PDA, NumControlo, Rotura, Promocao, OutUniCod, OutUniQuant, QtyPacks, Departamento, ");
                        sqlLinhas.AppendLine("NumObra, Armazem, TotalIliquido, TotalDesconto, TotalIva, SelecFecha, QuantidadeProcessar, FornecedorForcado, MC_Arm_Perc, MC_Arm_Valor, MC_Farm_Perc, ");
                        sqlLinhas.AppendLine("MC_Farm_Valor, MC_Farm_Fee, MC_Farm_INF, MC_PrecoBase, MC_ValorMargem, MC_Escalao, MC_PVP, MC_Port1041, OutrosImpostos, OutrosImpostos_IVA, OutrosImpostos_SemIVA");
                        sqlLinhas.AppendLine(") VALUES (");
                        sqlLinhas.AppendLine("@NumEnc, @NumOrdem, @CodProduto, @Descricao, @PrecoVenda, @PrecoFixo, @UPCusto, @PMC, @Desc1, @Desc2, @Desc3, @IvaTabVenda, @IvaTaxaVenda, ");
                        sqlLinhas.AppendLine("@IvaTabCompra, @IvaTaxaCompra, @Quantidade, @TipoMov, @DataMov, @UnidadeVenda, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, ");
                        sqlLinhas.AppendLine("@Fornece, @Chave, @TipoFac, @NumRegi, @NumEncFor, @Utilizador, @DataSys, @ConfPassa, @Forcada, @PrecoAplic, @Vendedor, @ObsLinha, @Ordem_EDI, ");
                        sqlLinhas.AppendLine("@QuantidadeEmbalagem, @TipoEmbalagem, @Preco_EDI, @DescontoP1_EDI, @DescontoP2_EDI, @DescontoP3_EDI, @QuantConvert, @Cubicagem1, @Cubicagem2, @Cubicagem3, ");
                        sqlLinhas.AppendLine("@QuantCubicagem, @Paletes, @Pecas, @QtyBonus_WEB, @DataParaEntrega, @Estado_PDA, @NumControlo, @Rotura, @Promocao, @OutUniCod, @OutUniQuant, @QtyPacks, @Departamento, ");
                        sqlLinhas.AppendLine("@NumObra, @Armazem, @TotalIliquido, @TotalDesconto, @TotalIva, @SelecFecha, @QuantidadeProcessar, @FornecedorForcado, @MC_Arm_Perc, @MC_Arm_Valor, @MC_Farm_Perc, ");
                        sqlLinhas.AppendLine("@MC_Farm_Valor, @MC_Farm_Fee, @MC_Farm_INF, @MC_PrecoBase, @MC_ValorMargem, @MC_Escalao, @MC_PVP, @MC_Port1041, @OutrosImpostos, @OutrosImpostos_IVA, @OutrosImpostos_SemIVA)");

                        SQLiteDataAdapter daLinhascli = new SQLiteDataAdapter(cmdSqlLiteEncomenda);
                        // An order without unsent lines inserts no clilinenc or MovProcessosLinhas
                        // rows.
                        daLinhascli.Fill(demoLinhasSQL);

                        // For each line there is an optional clilinenc insert and an unconditional
                        // MovProcessosLinhas insert, each with its own command.
                        foreach (DataRow linhaEnc in demoLinhasSQL.Rows)
                        {
                            SqlCommand sqlEnc = new SqlCommand();
                            sqlEnc.Transaction = transSQL;
                            sqlEnc.Connection = conn;
                            sqlEnc.CommandText = sqlLinhas.ToString();
                            // Lines carry the new server number, which attaches them to the
                            // climovenc header inserted above.
                            sqlEnc.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = prox_newnumero;
                            sqlEnc.Parameters.Add("@NumOrdem", SqlDbType.VarChar, 6).Value = linhaEnc["NumOrdem"];
                            sqlEnc.Parameters.Add("@CodProduto", SqlDbType.VarChar, 15).Value = linhaEnc["CodProduto"];
                            sqlEnc.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = linhaEnc["Descricao"];
                            sqlEnc.Parameters.Add("@PrecoVenda", SqlDbType.Money).Value = linhaEnc["PrecoVenda"];
                            sqlEnc.Parameters.Add("@PrecoFixo", SqlDbType.VarChar, 1).Value = linhaEnc["PrecoFixo"];
                            sqlEnc.Parameters.Add("@UPCusto", SqlDbType.Money).Value = linhaEnc["UPCusto"];
                            sqlEnc.Parameters.Add("@PMC", SqlDbType.Money).Value = linhaEnc["PMC"];
                            sqlEnc.Parameters.Add("@Desc1", SqlDbType.Money).Value = linhaEnc["Desc1"];
                            sqlEnc.Parameters.Add("@Desc2", SqlDbType.Money).Value = linhaEnc["Desc2"];
                            sqlEnc.Parameters.Add("@Desc3", SqlDbType.Money).Value = linhaEnc["Desc3"];
                            sqlEnc.Parameters.Add("@IvaTabVenda", SqlDbType.VarChar, 2).Value = linhaEnc["IvaTabVenda"];
                            sqlEnc.Parameters.Add("@IvaTaxaVenda", SqlDbType.Money).Value = linhaEnc["IvaTaxaVenda"];
                            sqlEnc.Parameters.Add("@IvaTabCompra", SqlDbType.VarChar, 2).Value = linhaEnc["IvaTabCompra"];
                            sqlEnc.Parameters.Add("@IvaTaxaCompra", SqlDbType.Money).Value = linhaEnc["IvaTaxaCompra"];
                            sqlEnc.Parameters.Add("@Quantidade", SqlDbType.Money).Value = linhaEnc["Quantidade"];
                            sqlEnc.Parameters.Add("@TipoMov", SqlDbType.VarChar, 2).Value = linhaEnc["TipoMov"];
                            sqlEnc.Parameters.Add("@DataMov", SqlDbType.VarChar, 10).Value = linhaEnc["DataMov"];
                            sqlEnc.Parameters.Add("@UnidadeVenda", SqlDbType.VarChar, 3).Value = linhaEnc["UnidadeVenda"];
                            sqlEnc.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = linhaEnc["Estacao"];
                            sqlEnc.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = linhaEnc["Sexo"];
                            sqlEnc.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = linhaEnc["Referencia"];
                            sqlEnc.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = linhaEnc["Modelo"];
                            sqlEnc.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = linhaEnc["Cor"];
                            sqlEnc.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = linhaEnc["Tamanho"];
                            sqlEnc.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = linhaEnc["Comprimento"];
                            sqlEnc.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = linhaEnc["Fornece"];
                            sqlEnc.Parameters.Add("@Chave", SqlDbType.VarChar, 150).Value = linhaEnc["Chave"];
                            sqlEnc.Parameters.Add("@TipoFac", SqlDbType.VarChar, 3).Value = linhaEnc["TipoFac"];
                            // NumRegi is sent as decimal(18,0).
                            sqlEnc.Parameters.Add("@NumRegi", SqlDbType.Decimal).Value = linhaEnc["NumRegi"];
                            sqlEnc.Parameters["@NumRegi"].Precision = 18;
                            sqlEnc.Parameters["@NumRegi"].Scale = 0;
                            sqlEnc.Parameters.Add("@NumEncFor", SqlDbType.VarChar, 10).Value = linhaEnc["NumEncFor"];
                            sqlEnc.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = linhaEnc["Utilizador"];
                            sqlEnc.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = linhaEnc["DataSys"];
                            sqlEnc.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = linhaEnc["ConfPassa"];
                            sqlEnc.Parameters.Add("@Forcada", SqlDbType.SmallInt).Value = linhaEnc["Forcada"];
                            sqlEnc.Parameters.Add("@PrecoAplic", SqlDbType.Money).Value = linhaEnc["PrecoAplic"];
                            sqlEnc.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = linhaEnc["Vendedor"];
                            sqlEnc.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = linhaEnc["ObsLinha"];
                            sqlEnc.Parameters.Add("@Ordem_EDI", SqlDbType.SmallInt).Value = linhaEnc["Ordem_EDI"];
                            sqlEnc.Parameters.Add("@QuantidadeEmbalagem", SqlDbType.Money).Value = linhaEnc["QuantidadeEmbalagem"];
                            sqlEnc.Parameters.Add("@TipoEmbalagem", SqlDbType.VarChar, 10).Value = linhaEnc["TipoEmbalagem"];
                            sqlEnc.Parameters.Add("@Preco_EDI", SqlDbType.Money).Value = linhaEnc["Preco_EDI"];
                            sqlEnc.Parameters.Add("@DescontoP1_EDI", SqlDbType.Money).Value = linhaEnc["DescontoP1_EDI"];
                            sqlEnc.Parameters.Add("@DescontoP2_EDI", SqlDbType.Money).Value = linhaEnc["DescontoP2_EDI"];
                            sqlEnc.Parameters.Add("@DescontoP3_EDI", SqlDbType.Money).Value = linhaEnc["DescontoP3_EDI"];
                            // QuantConvert is sent as decimal(19,10), keeping ten decimal places.
                            sqlEnc.Parameters.Add("@QuantConvert", SqlDbType.Decimal).Value = linhaEnc["QuantConvert"];
                            sqlEnc.Parameters["@QuantConvert"].Precision = 19;
                            sqlEnc.Parameters["@QuantConvert"].Scale = 10;
                            sqlEnc.Parameters.Add("@Cubicagem1", SqlDbType.Money).Value = linhaEnc["Cubicagem1"];
                            sqlEnc.Parameters.Add("@Cubicagem2", SqlDbType.Money).Value = linhaEnc["Cubicagem2"];
                            sqlEnc.Parameters.Add("@Cubicagem3", SqlDbType.Money).Value = linhaEnc["Cubicagem3"];
                            sqlEnc.Parameters.Add("@QuantCubicagem", SqlDbType.Money).Value = linhaEnc["QuantCubicagem"];
                            sqlEnc.Parameters.Add("@Paletes", SqlDbType.Money).Value = linhaEnc["Paletes"];
                            sqlEnc.Parameters.Add("@Pecas", SqlDbType.Money).Value = linhaEnc["Pecas"];
                            sqlEnc.Parameters.Add("@QtyBonus_WEB", SqlDbType.Money).Value = linhaEnc["QtyBonus_WEB"];
                            sqlEnc.Parameters.Add("@DataParaEntrega", SqlDbType.VarChar, 10).Value = linhaEnc["DataParaEntrega"];
                            sqlEnc.Parameters.Add("@Estado_PDA", SqlDbType.SmallInt).Value = linhaEnc["Estado_PDA"];
                            sqlEnc.Parameters.Add("@NumControlo", SqlDbType.VarChar, 8).Value = linhaEnc["NumControlo"];
                            sqlEnc.Parameters.Add("@Rotura", SqlDbType.VarChar, 4).Value = linhaEnc["Rotura"];
                            sqlEnc.Parameters.Add("@Promocao", SqlDbType.VarChar, 2).Value = linhaEnc["Promocao"];
                            sqlEnc.Parameters.Add("@OutUniCod", SqlDbType.VarChar, 3).Value = linhaEnc["OutUniCod"];
                            sqlEnc.Parameters.Add("@OutUniQuant", SqlDbType.Money).Value = linhaEnc["OutUniQuant"];
                            sqlEnc.Parameters.Add("@QtyPacks", SqlDbType.Money).Value = linhaEnc["QtyPacks"];
                            sqlEnc.Parameters.Add("@Departamento", SqlDbType.VarChar, 20).Value = linhaEnc["Departamento"];
                            sqlEnc.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = linhaEnc["NumObra"];
                            sqlEnc.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = linhaEnc["Armazem"];
                            sqlEnc.Parameters.Add("@TotalIliquido", SqlDbType.Money).Value = linhaEnc["TotalIliquido"];
                            sqlEnc.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = linhaEnc["TotalDesconto"];
                            sqlEnc.Parameters.Add("@TotalIva", SqlDbType.Money).Value = linhaEnc["TotalIva"];
                            sqlEnc.Parameters.Add("@SelecFecha", SqlDbType.VarChar, 1).Value = linhaEnc["SelecFecha"];
                            sqlEnc.Parameters.Add("@QuantidadeProcessar", SqlDbType.Money).Value = linhaEnc["QuantidadeProcessar"];
                            sqlEnc.Parameters.Add("@FornecedorForcado", SqlDbType.VarChar, 10).Value = linhaEnc["FornecedorForcado"];
                            sqlEnc.Parameters.Add("@MC_Arm_Perc", SqlDbType.Money).Value = linhaEnc["MC_Arm_Perc"];
                            sqlEnc.Parameters.Add("@MC_Arm_Valor", SqlDbType.Money).Value = linhaEnc["MC_Arm_Valor"];
                            sqlEnc.Parameters.Add("@MC_Farm_Perc", SqlDbType.Money).Value = linhaEnc["MC_Farm_Perc"];
                            sqlEnc.Parameters.Add("@MC_Farm_Valor", SqlDbType.Money).Value = linhaEnc["MC_Farm_Valor"];
                            sqlEnc.Parameters.Add("@MC_Farm_Fee", SqlDbType.Money).Value = linhaEnc["MC_Farm_Fee"];
                            sqlEnc.Parameters.Add("@MC_Farm_INF", SqlDbType.Money).Value = linhaEnc["MC_Farm_INF"];
                            sqlEnc.Parameters.Add("@MC_PrecoBase", SqlDbType.Money).Value = linhaEnc["MC_PrecoBase"];
                            sqlEnc.Parameters.Add("@MC_ValorMargem", SqlDbType.Money).Value = linhaEnc["MC_ValorMargem"];
                            sqlEnc.Parameters.Add("@MC_Escalao", SqlDbType.VarChar, 2).Value = linhaEnc["MC_Escalao"];
                            sqlEnc.Parameters.Add("@MC_PVP", SqlDbType.Money).Value = linhaEnc["MC_PVP"];
                            sqlEnc.Parameters.Add("@MC_Port1041", SqlDbType.Money).Value = linhaEnc["MC_Port1041"];
                            sqlEnc.Parameters.Add("@OutrosImpostos", SqlDbType.Money).Value = linhaEnc["OutrosImpostos"];
                            sqlEnc.Parameters.Add("@OutrosImpostos_IVA", SqlDbType.Money).Value = linhaEnc["OutrosImpostos_IVA"];
                            sqlEnc.Parameters.Add("@OutrosImpostos_SemIVA", SqlDbType.Money).Value = linhaEnc["OutrosImpostos_SemIVA"];
                            // Same state test as the header, so a line never lands in clilinenc
                            // without its header.
                            if (linha["Estado"].ToString().Equals("N"))
                            {
                                sqlEnc.ExecuteNonQuery();
                            }

                            SqlCommand ProcLinhasEnc = new SqlCommand();
                            ProcLinhasEnc.Transaction = transSQL;
                            ProcLinhasEnc.Connection = conn;
                            // MovProcessosLinhas is keyed by the device Tipo, Numero and Ano plus
                            // the line's Identifica, not by the server order number.
                            ProcLinhasEnc.CommandText = "INSERT INTO MovProcessosLinhas (Tipo, Numero, Ano, Identifica, Produto, Descricao, Unidade, ObsLinha, Preco, Quantidade, ValorIliquido, ValorDesconto, ValorIva, TabIva, TaxaIva, DescontoPer1, DescontoPer2, DescontoPer3, ValDesconto1, ValDesconto2, ValDesconto3, TaxaIRS, IncidIRS, ValorIRS, OrigemData, OrigemSeccao, Referencias, ImpostoSujeitoIVA, ImpostoIVA, ImpostoNaoSujeitoIVA, Imagem, CampoAuxiliar1, CampoAuxiliar2, CampoAuxiliar3) VALUES (@Tipo, @Numero, @Ano, @Identifica, @Produto, @Descricao, @Unidade, @ObsLinha, @Preco, @Quantidade, @ValorIliquido, @ValorDesconto, @ValorIva, @TabIva, @TaxaIva, @DescontoPer1, @DescontoPer2, @DescontoPer3, @ValDesconto1, @ValDesconto2, @ValDesconto3, @TaxaIRS, @IncidIRS, @ValorIRS, @OrigemData, @OrigemSeccao, @Referencias, @ImpostoSujeitoIVA, @ImpostoIVA, @ImpostoNaoSujeitoIVA, @Imagem, @CampoAuxiliar1, @CampoAuxiliar2, @CampoAuxiliar3) ";
                            ProcLinhasEnc.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = linha["Tipo"];
                            ProcLinhasEnc.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = linha["NumEnc"];
                            ProcLinhasEnc.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = linha["Ano"];

                            ProcLinhasEnc.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = linhaEnc["Identifica"];
                            ProcLinhasEnc.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = linhaEnc["CodProduto"];
                            ProcLinhasEnc.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = linhaEnc["Descricao"];
                            ProcLinhasEnc.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = linhaEnc["UnidadeVenda"];
                            ProcLinhasEnc.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = linhaEnc["ObsLinha"];
                            ProcLinhasEnc.Parameters.Add("@Preco", SqlDbType.Money).Value = linhaEnc["PrecoVenda"];
                            ProcLinhasEnc.Parameters.Add("@Quantidade", SqlDbType.Money).Value = linhaEnc["Quantidade"];
                            // The line totals pass through MainMod.drdecimal before binding.
                            ProcLinhasEnc.Parameters.Add("@ValorIliquido", SqlDbType.Money).Value = MainMod.drdecimal(linhaEnc["TotalIliquido"]);
                            ProcLinhasEnc.Parameters.Add("@ValorDesconto", SqlDbType.Money).Value = linhaEnc["TotalDesconto"];
                            ProcLinhasEnc.Parameters.Add("@ValorIva", SqlDbType.Money).Value = MainMod.drdecimal(linhaEnc["TotalIva"]);
                            ProcLinhasEnc.Parameters.Add("@TabIva", SqlDbType.VarChar, 10).Value = linhaEnc["IvaTabVenda"];
                            ProcLinhasEnc.Parameters.Add("@TaxaIva", SqlDbType.Money).Value = linhaEnc["IvaTaxaVenda"];
                            ProcLinhasEnc.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = linhaEnc["Desc1"];
                            ProcLinhasEnc.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = linhaEnc["Desc2"];
                            ProcLinhasEnc.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = linhaEnc["Desc3"];
                            ProcLinhasEnc.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = linhaEnc["ValDesconto1"];
                            ProcLinhasEnc.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = linhaEnc["ValDesconto2"];
                            ProcLinhasEnc.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = linhaEnc["ValDesconto3"];
                            ProcLinhasEnc.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = linhaEnc["TaxaIRS"];
                            ProcLinhasEnc.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = linhaEnc["IncidIRS"];
                            ProcLinhasEnc.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = linhaEnc["ValorIRS"];
                            ProcLinhasEnc.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = linhaEnc["DataMov"];
                            // Columns the device does not provide are filled with empty text.
                            ProcLinhasEnc.Parameters.Add("@OrigemSeccao", SqlDbType.VarChar, 4).Value = "";
                            ProcLinhasEnc.Parameters.Add("@Referencias", SqlDbType.Text).Value = "";
                            ProcLinhasEnc.Parameters.Add("@ImpostoSujeitoIVA", SqlDbType.Money).Value = linhaEnc["OutrosImpostos"];
                            ProcLinhasEnc.Parameters.Add("@ImpostoIVA", SqlDbType.Money).Value = linhaEnc["OutrosImpostos_IVA"];
                            ProcLinhasEnc.Parameters.Add("@ImpostoNaoSujeitoIVA", SqlDbType.Money).Value = linhaEnc["OutrosImpostos_SemIVA"];
                            // Imagem gets an empty byte array rather than NULL.
                            ProcLinhasEnc.Parameters.Add("@Imagem", SqlDbType.Image).Value = new Byte[0];
                            ProcLinhasEnc.Parameters.Add("@CampoAuxiliar1", SqlDbType.Text).Value = "";
                            ProcLinhasEnc.Parameters.Add("@CampoAuxiliar2", SqlDbType.Text).Value = "";
                            ProcLinhasEnc.Parameters.Add("@CampoAuxiliar3", SqlDbType.Text).Value = "";
                            // Runs for every line, whatever the order's state.
                            ProcLinhasEnc.ExecuteNonQuery();

                        }



                        daLinhascli.Dispose();
                        cmdSqlLiteEncomenda.Dispose();

                        //Document Cliente Header

                        DataTable democlienteSql = new DataTable();
                        // The full MovEnc row is read again because the MovProcessos insert needs
                        // columns the reshaped query left out, such as Pais, the band columns and
                        // the hash fields.
                        SQLiteCommand cmdSqlLiteencHeader = new SQLiteCommand();
                        cmdSqlLiteencHeader.Connection = conn3;
                        cmdSqlLiteencHeader.Transaction = transSqlLite;

                        str = new StringBuilder();
                        str.Append("Select *  ");
                        str.Append(" from MovEnc Where IFNull(RegistoServer,0)=0 and Tipo=@tipo and Numero=@numero and Ano=@ano ");

                        cmdSqlLiteencHeader.CommandText = str.ToString();
                        cmdSqlLiteencHeader.Parameters.Add("@tipo", DbType.String).Value = linha["Tipo"];
                        cmdSqlLiteencHeader.Parameters.Add("@numero", DbType.String).Value = linha["NumEnc"];
                        cmdSqlLiteencHeader.Parameters.Add("@ano", DbType.String).Value = linha["Ano"];


                        SQLiteDataAdapter daenc = new SQLiteDataAdapter(cmdSqlLiteencHeader);
                        daenc.Fill(democlienteSql);

                        // An order with no matching unsent row gets no MovProcessos row; when
                        // several rows match, only the first is used.
                        if (democlienteSql.Rows.Count > 0)
                        {
                            DataRow linhaclienteSql = democlienteSql.Rows[0];

                            // One MovProcessos header is written per order, from the full device
                            // row plus the new server number.
                            SqlCommand sqlProcessos = new SqlCommand();
                            sqlProcessos.Transaction = transSQL;
                            sqlProcessos.Connection = conn;
                            StringBuilder SQLMovProc = new StringBuilder();

                            SQLMovProc.AppendLine("INSERT INTO MovProcessos (");
                            SQLMovProc.AppendLine("Tipo, Numero, Ano, Data, OrigemData, OrigemNumero, CustomerID, Entidade, Descricao, Morada, Localidade, CodPostal, Pais, Deferencia, Contribuinte, Valor, IVA, Desconto, IncidIRS, ValorIRS, TotalDoc, ");
                            SQLMovProc.AppendLine("Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, ");
                            SQLMovProc.AppendLine("Observa, ObservaExt, Utilizador, DataSys, Armazem, Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, SujeitoPassivo, TipoRetencao, MotivoRetencao, CAEEmpresa, ");
                            SQLMovProc.AppendLine("CtrlTFS, Estado, Estado_DataSys, Estado_Motivo, Estado_Utilizador, Vendedor, Adjudicado, OrigemAuto, TipoMovClassifica, QRCode, NumDocAT, ATCUD");
                            SQLMovProc.AppendLine(")  values (");
                            SQLMovProc.AppendLine("@Tipo, @Numero, @Ano, @Data, @OrigemData, @OrigemNumero, @CustomerID, @Entidade, @Descricao, @Morada, @Localidade, @CodPostal, @Pais, @Deferencia, @Contribuinte, @Valor, @IVA, @Desconto, @IncidIRS, @ValorIRS, @TotalDoc, ");
                            SQLMovProc.AppendLine("@Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, ");
                            SQLMovProc.AppendLine("@Observa, @ObservaExt, @Utilizador, @DataSys, @Armazem, @Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @SujeitoPassivo, @TipoRetencao, @MotivoRetencao, @CAEEmpresa, ");
                            // TipoMovClassifica is written as the literal 'NE'.
                            SQLMovProc.AppendLine("@CtrlTFS, @Estado, @Estado_DataSys, @Estado_Motivo, @Estado_Utilizador, @Vendedor, @Adjudicado, @OrigemAuto, 'NE', @QRCode, @NumDocAT, @ATCUD ");
                            SQLMovProc.AppendLine(")");

                            sqlProcessos.CommandText = SQLMovProc.ToString();
                            sqlProcessos.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = linhaclienteSql["Tipo"];
                            sqlProcessos.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = linhaclienteSql["Numero"];
                            sqlProcessos.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = linhaclienteSql["Ano"];
                            sqlProcessos.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = linhaclienteSql["Data"];
                            sqlProcessos.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = linha["DataPedido"];
                            // Here OrigemNumero is the new server order number, while in climovenc
                            // it holds the device number.
                            sqlProcessos.Parameters.Add("@OrigemNumero", SqlDbType.VarChar, 20).Value = prox_newnumero;
                            sqlProcessos.Parameters.Add("@CustomerID", SqlDbType.VarChar, 30).Value = "";
                            sqlProcessos.Parameters.Add("@Entidade", SqlDbType.VarChar, 10).Value = linhaclienteSql["Codigo"];
                            sqlProcessos.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = linhaclienteSql["Descricao"];
                            sqlProcessos.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = linhaclienteSql["Morada"];
                            sqlProcessos.Parameters.Add("@Localidade", SqlDbType.VarChar, 50).Value = linhaclienteSql["Local"];
                            sqlProcessos.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = linhaclienteSql["CodPostal"];
                            sqlProcessos.Parameters.Add("@Pais", SqlDbType.VarChar, 5).Value = linhaclienteSql["Pais"];
                            sqlProcessos.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = linhaclienteSql["Deferencia"];
                            sqlProcessos.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 15).Value = linhaclienteSql["Contribuinte"];
                            sqlProcessos.Parameters.Add("@Valor", SqlDbType.Money).Value = linhaclienteSql["Valor"];
                            sqlProcessos.Parameters.Add("@IVA", SqlDbType.Money).Value = linhaclienteSql["Iva"];
                            sqlProcessos.Parameters.Add("@Desconto", SqlDbType.Money).Value = linhaclienteSql["Desconto"];
                            sqlProcessos.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = linhaclienteSql["IncidIRS"];
                            sqlProcessos.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = linhaclienteSql["ValorIRS"];
                            sqlProcessos.Parameters.Add("@TotalDoc", SqlDbType.Money).Value = linhaclienteSql["TotalDoc"];
                            sqlProcessos.Parameters.Add("@Valor1", SqlDbType.Money).Value = linhaclienteSql["Valor1"];
                            sqlProcessos.Parameters.Add("@Valor2", SqlDbType.Money).Value = linhaclienteSql["Valor2"];
                            sqlProcessos.Parameters.Add("@Valor3", SqlDbType.Money).Value = linhaclienteSql["Valor3"];
                            sqlProcessos.Parameters.Add("@Valor4", SqlDbType.Money).Value = linhaclienteSql["Valor4"];
                            sqlProcessos.Parameters.Add("@Valor5", SqlDbType.Money).Value = linhaclienteSql["Valor5"];
                            sqlProcessos.Parameters.Add("@Valor6", SqlDbType.Money).Value = linhaclienteSql["Valor6"];
                            sqlProcessos.Parameters.Add("@Desconto1", SqlDbType.Money).Value = linhaclienteSql["Desconto1"];
                            sqlProcessos.Parameters.Add("@Desconto2", SqlDbType.Money).Value = linhaclienteSql["Desconto2"];
                            sqlProcessos.Parameters.Add("@Desconto3", SqlDbType.Money).Value = linhaclienteSql["Desconto3"];
                            sqlProcessos.Parameters.Add("@Desconto4", SqlDbType.Money).Value = linhaclienteSql["Desconto4"];
                            sqlProcessos.Parameters.Add("@Desconto5", SqlDbType.Money).Value = linhaclienteSql["Desconto5"];
                            sqlProcessos.Parameters.Add("@Desconto6", SqlDbType.Money).Value = linhaclienteSql["Desconto6"];
                            sqlProcessos.Parameters.Add("@ValIva1", SqlDbType.Money).Value = linhaclienteSql["ValIva1"];
                            sqlProcessos.Parameters.Add("@ValIva2", SqlDbType.Money).Value = linhaclienteSql["ValIva2"];
                            sqlProcessos.Parameters.Add("@ValIva3", SqlDbType.Money).Value = linhaclienteSql["ValIva3"];
                            sqlProcessos.Parameters.Add("@ValIva4", SqlDbType.Money).Value = linhaclienteSql["ValIva4"];
                            sqlProcessos.Parameters.Add("@ValIva5", SqlDbType.Money).Value = linhaclienteSql["ValIva5"];
                            sqlProcessos.Parameters.Add("@ValIva6", SqlDbType.Money).Value = linhaclienteSql["ValIva6"];
                            sqlProcessos.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = linhaclienteSql["TaxIva1"];
                            sqlProcessos.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = linhaclienteSql["TaxIva2"];
                            sqlProcessos.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = linhaclienteSql["TaxIva3"];
                            sqlProcessos.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = linhaclienteSql["TaxIva4"];
                            sqlProcessos.Parameters.Add("@TaxIva5", SqlDbType.Money).Value = linhaclienteSql["TaxIva5"];
                            sqlProcessos.Parameters.Add("@TaxIva6", SqlDbType.Money).Value = linhaclienteSql["TaxIva6"];
                            sqlProcessos.Parameters.Add("@TabIva1", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva1"];
                            sqlProcessos.Parameters.Add("@TabIva2", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva2"];
                            sqlProcessos.Parameters.Add("@TabIva3", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva3"];
                            sqlProcessos.Parameters.Add("@TabIva4", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva4"];
                            sqlProcessos.Parameters.Add("@TabIva5", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva5"];
                            sqlProcessos.Parameters.Add("@TabIva6", SqlDbType.VarChar, 2).Value = linhaclienteSql["TabIva6"];
                            sqlProcessos.Parameters.Add("@TabIva1MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva1MotivoIse"];
                            sqlProcessos.Parameters.Add("@TabIva2MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva2MotivoIse"];
                            sqlProcessos.Parameters.Add("@TabIva3MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva3MotivoIse"];
                            sqlProcessos.Parameters.Add("@TabIva4MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva4MotivoIse"];
                            sqlProcessos.Parameters.Add("@TabIva5MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva5MotivoIse"];
                            sqlProcessos.Parameters.Add("@TabIva6MotivoIse", SqlDbType.VarChar, 3).Value = linhaclienteSql["TabIva6MotivoIse"];
                            sqlProcessos.Parameters.Add("@Observa", SqlDbType.Text).Value = linhaclienteSql["Observa"];
                            sqlProcessos.Parameters.Add("@ObservaExt", SqlDbType.VarChar, 30).Value = "";
                            sqlProcessos.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = linhaclienteSql["Utilizador"];
                            sqlProcessos.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = linhaclienteSql["DataSys"];
                            sqlProcessos.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = linhaclienteSql["Armazem"];
                            sqlProcessos.Parameters.Add("@Hash", SqlDbType.Text).Value = linhaclienteSql["Hash"];
                            sqlProcessos.Parameters.Add("@HashControl", SqlDbType.SmallInt).Value = linhaclienteSql["HashControl"];
                            sqlProcessos.Parameters.Add("@NotaCertificacao", SqlDbType.VarChar, 110).Value = linhaclienteSql["NotaCertificacao"];
                            sqlProcessos.Parameters.Add("@VersaoApp", SqlDbType.VarChar, 50).Value = linhaclienteSql["VersaoApp"];
                            // Hash_Elsif is inserted empty and SujeitoPassivo as 0. The hash pass
                            // after the inserts runs GeraHashElsif_AntesWeFatLine over the
                            // MovProcessos rows of this run.
                            sqlProcessos.Parameters.Add("@Hash_Elsif", SqlDbType.Text).Value = "";
                            sqlProcessos.Parameters.Add("@SujeitoPassivo", SqlDbType.SmallInt).Value = 0;
                            sqlProcessos.Parameters.Add("@TipoRetencao", SqlDbType.VarChar, 3).Value = linhaclienteSql["TipoRetencao"];
                            sqlProcessos.Parameters.Add("@MotivoRetencao", SqlDbType.VarChar, 60).Value = linhaclienteSql["MotivoRetencao"];
                            // The device column CAE feeds CAEEmpresa.
                            sqlProcessos.Parameters.Add("@CAEEmpresa", SqlDbType.VarChar, 5).Value = linhaclienteSql["CAE"];
                            sqlProcessos.Parameters.Add("@CtrlTFS", SqlDbType.SmallInt).Value = linhaclienteSql["CtrlTFS"];
                            sqlProcessos.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = linhaclienteSql["Estado"];
                            sqlProcessos.Parameters.Add("@Estado_DataSys", SqlDbType.DateTime).Value = linhaclienteSql["Estado_DataSys"];
                            sqlProcessos.Parameters.Add("@Estado_Motivo", SqlDbType.VarChar, 50).Value = linhaclienteSql["Estado_Motivo"];
                            sqlProcessos.Parameters.Add("@Estado_Utilizador", SqlDbType.VarChar, 2).Value = linhaclienteSql["Estado_Utilizador"];
                            sqlProcessos.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = linhaclienteSql["Vendedor"];
                            sqlProcessos.Parameters.Add("@Adjudicado", SqlDbType.SmallInt).Value = 0;
                            sqlProcessos.Parameters.Add("@OrigemAuto", SqlDbType.VarChar, 4).Value = "";
                            sqlProcessos.Parameters.Add("@QRCode", SqlDbType.Text).Value = linhaclienteSql["QRCode"];
                            sqlProcessos.Parameters.Add("@NumDocAT", SqlDbType.Text).Value = linhaclienteSql["NumDocAT"];
                            sqlProcessos.Parameters.Add("@ATCUD", SqlDbType.Text).Value = linhaclienteSql["ATCUD"];
                            sqlProcessos.ExecuteNonQuery();


                        }

                        daenc.Dispose();
                        cmdSqlLiteencHeader.Dispose();

                    }
                    
                    da4_.Dispose();
                    cmdSQLite8_.Dispose();

                    DataTable mydtlinhas = new DataTable();
                    SqlCommand mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    StringBuilder strSql = new StringBuilder();
                    // Selects the client documents of this run, found through the run identifier,
                    // with the type's GuiaTransp flag and the document's VersaoApp. The inner join
                    // with TabTipoMov leaves out any document whose type the server lacks.
                    strSql.Append("Select ChavesAWVendedor.Modulo,ChavesAWVendedor.Tipo,ChavesAWVendedor.Numero,ChavesAWVendedor.Ano, TabTipoMov.GuiaTransp, MovCliente.VersaoApp from MovCliente with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovCliente.Tipo and ChavesAWVendedor.Numero=MovCliente.Numero and ChavesAWVendedor.Ano=MovCliente.Ano ");
                    strSql.Append(" Inner Join TabTipoMov with (nolock) on TabTipoMov.Codigo = MovCliente.Tipo ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    SqlDataAdapter slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);


                    // For each document, the hash routine runs inside the main transaction. Then
                    // GeraHash_REGISTO_CA produces a registration string that is stored in
                    // MovCliente.Registo, and GuardaContraChave is called with the same key.
                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();
                        string modulo = linhaDtLinhas["Modulo"].ToString();
                        string versaoapp = linhaDtLinhas["VersaoApp"].ToString();
                        // GuiaTransp is converted with MainMod.drint and passed to the hash
                        // routine.
                        int guiatransp = MainMod.drint(linhaDtLinhas["GuiaTransp"]);

                        FenraTroGest.GeraHashElsif_AntesWeFatLine(conn, transSQL, assembly, modulo, tipo, numero, ano, true, guiatransp, versaoapp);

                        string regTemp1 = "";
                        // regTemp1 receives its value through the out parameter. The routine is
                        // given the assembly argument, the document key, VersaoApp and
                        // wGest.gstrContribuinteEmpresa.
                        FenraTroGest.GeraHash_REGISTO_CA(assembly, tipo, numero, ano, versaoapp, wGest.gstrContribuinteEmpresa, out regTemp1);

                        SqlCommand cmHashRegisto = new SqlCommand();
                        cmHashRegisto.Connection = conn;
                        cmHashRegisto.Transaction = transSQL;
                        cmHashRegisto.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmHashRegisto.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                        cmHashRegisto.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                        cmHashRegisto.Parameters.Add("@reg", SqlDbType.Text).Value = regTemp1;

                        // Stores the registration string on the server header of this document,
                        // keyed by Tipo, Numero and Ano.
                        cmHashRegisto.CommandText = "Update MovCliente set Registo=@reg Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                        cmHashRegisto.ExecuteNonQuery();

                        // Called after the Registo update, on the same connection and transaction.
                        MainMod.GuardaContraChave(conn, transSQL, tipo, numero, ano);
                    }

                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Documents written to MovProcessos in this run get the same hash routine,
                    // with GuiaTransp passed as 0.
                    strSql.Append("Select MovProcessos.VersaoApp, ChavesAWVendedor.Modulo,ChavesAWVendedor.Tipo,ChavesAWVendedor.Numero,ChavesAWVendedor.Ano from MovProcessos with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovProcessos.Tipo and ChavesAWVendedor.Numero=MovProcessos.Numero and ChavesAWVendedor.Ano=MovProcessos.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    SqlDataAdapter slqdaProcessos = new SqlDataAdapter(mysqlCConn);
                    slqdaProcessos.Fill(mydtlinhas);


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();
                        string modulo = linhaDtLinhas["Modulo"].ToString();
                        string versaoapp = linhaDtLinhas["VersaoApp"].ToString();

                        FenraTroGest.GeraHashElsif_AntesWeFatLine(conn, transSQL, assembly, modulo, tipo, numero, ano, true, 0, versaoapp);

                    }

                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Client documents of this run that are already in state 'A' are logged and
                    // blanked: each row is copied to Log_MovCliente and then its header is updated
                    // in place.
                    strSql.Append("Select MovCliente.* from MovCliente with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovCliente.Tipo and ChavesAWVendedor.Numero=MovCliente.Numero and ChavesAWVendedor.Ano=MovCliente.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovCliente.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        // NumRegisto is dropped so it is not mapped into the log table.
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    // A new bulk copy into Log_MovCliente, mapped by the names of the columns just
                    // read from server MovCliente.
                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_MovCliente";

                    // Returns the SET fragment of columns to reset for a cancelled document. It is
                    // spliced into the Update text between commas, so it must read as
                    // comma-separated assignments.
                    string sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "MovCliente", "TaxIva1;TaxIva2;TaxIva3;TaxIva4;TaxIva5,TaxIva6;HashControl;");


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        // The log row comes from the table filled before any update, so
                        // Log_MovCliente keeps the document's original values.
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpdCabecDoc = new SqlCommand();
                        cmSqlUpdCabecDoc.Connection = conn;
                        cmSqlUpdCabecDoc.Transaction = transSQL;
                        // Marks the header with 'Doc. Anulado' in both observation fields, applies
                        // the reset fragment and sets Afecta to 'NA'.
                        cmSqlUpdCabecDoc.CommandText = string.Format("Update MovCliente set ObservaExt='Doc. Anulado', Observa='Doc. Anulado', {0}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano", sListaCampos);
                        cmSqlUpdCabecDoc.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpdCabecDoc.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpdCabecDoc.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;

                        cmSqlUpdCabecDoc.ExecuteNonQuery();
                    }


                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // MovProduto lines of this run in state 'A' are logged to Log_MovProduto and
                    // reset one by one.
                    strSql.Append("Select MovProduto.* from MovProduto with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovProduto.Tipo and ChavesAWVendedor.Numero=MovProduto.Numero and ChavesAWVendedor.Ano=MovProduto.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovProduto.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_MovProduto";

                    sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "MovProduto", "IvaTaxa;");

                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();
                        string identifica = linhaDtLinhas["Identifica"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpd = new SqlCommand();
                        cmSqlUpd.Connection = conn;
                        cmSqlUpd.Transaction = transSQL;
                        // Besides the reset fragment, this clears the order and guide links and
                        // sets Caixa and the three Afecta flags to 'NA', for the one line matched
                        // by Identifica.
                        cmSqlUpd.CommandText = string.Format("Update MovProduto set {0}, TipoEncomenda='', NumEncomenda='',  TipoGuia='', NumGuia='', DataGuia='', Caixa='NA', AfectaCli='NA', AfectaFor='NA', AfectaStk='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano and identifica=@identifica", sListaCampos);
                        cmSqlUpd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                        cmSqlUpd.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = identifica;


                        cmSqlUpd.ExecuteNonQuery();


                    }

                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Selects the tax rows of cancelled client documents of this run. The state is
                    // read from the MovCliente header, not from the tax row.
                    strSql.Append("Select ImpostosMovProduto.* from ImpostosMovProduto with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=ImpostosMovProduto.Tipo and ChavesAWVendedor.Numero=ImpostosMovProduto.Numero and ChavesAWVendedor.Ano=ImpostosMovProduto.Ano ");
                    strSql.Append(" Inner Join MovCliente with(nolock) on MovCliente.Tipo=ChavesAWVendedor.Tipo and MovCliente.Numero=ChavesAWVendedor.Numero and MovCliente.Ano=ChavesAWVendedor.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovCliente.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_ImpostosMovProduto";

                    sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "ImpostosMovProduto", "TaxaIva;");


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpd = new SqlCommand();
                        cmSqlUpd.Connection = conn;
                        cmSqlUpd.Transaction = transSQL;
                        // The update matches on Tipo, Numero and Ano only, so each pass resets
                        // every tax row of the document, not just the row that was logged.
                        cmSqlUpd.CommandText = string.Format("Update ImpostosMovProduto set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", sListaCampos);
                        cmSqlUpd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;

                        cmSqlUpd.ExecuteNonQuery();



                    }


                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Third-party tax rows of cancelled client documents are logged to
                    // Log_ImpostosMovTerceiro and reset per document in the same way.
                    strSql.Append("Select ImpostosMovTerceiro.* from ImpostosMovTerceiro with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=ImpostosMovTerceiro.Tipo and ChavesAWVendedor.Numero=ImpostosMovTerceiro.Numero and ChavesAWVendedor.Ano=ImpostosMovTerceiro.Ano ");
                    strSql.Append(" Inner Join MovCliente with(nolock) on MovCliente.Tipo=ChavesAWVendedor.Tipo and MovCliente.Numero=ChavesAWVendedor.Numero and MovCliente.Ano=ChavesAWVendedor.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovCliente.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_ImpostosMovTerceiro";

                    sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "ImpostosMovTerceiro", "TaxaIva1;TaxaIva2;TaxaIva3;TaxaIva4;");


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpd = new SqlCommand();
                        cmSqlUpd.Connection = conn;
                        cmSqlUpd.Transaction = transSQL;

                        cmSqlUpd.CommandText = string.Format("Update ImpostosMovTerceiro set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", sListaCampos);
                        cmSqlUpd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;

                        cmSqlUpd.ExecuteNonQuery();


                    }

                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Cancelled MovCaixa rows of this run are logged, reset, set to Afecta 'NA'
                    // and marked 'Doc. Anulado'.
                    strSql.Append("Select MovCaixa.* from MovCaixa with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovCaixa.Tipo and ChavesAWVendedor.Numero=MovCaixa.Numero and ChavesAWVendedor.Ano=MovCaixa.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovCaixa.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_MovCaixa";

                    sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "MovCaixa", "TaxaIva1;TaxaIva2;TaxaIva3;TaxaIva4;");


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpd = new SqlCommand();
                        cmSqlUpd.Connection = conn;
                        cmSqlUpd.Transaction = transSQL;

                        cmSqlUpd.CommandText = string.Format("Update MovCaixa set {0}, Afecta='NA', Observa='Doc. Anulado' Where Tipo=@tipo and Numero=@numero and Ano=@ano", sListaCampos);
                        cmSqlUpd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;

                        cmSqlUpd.ExecuteNonQuery();


                    }


                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    strSql.Clear();
                    // Cancelled MovBanco rows of this run are logged, reset and set to Afecta
                    // 'NA'.
                    strSql.Append("Select MovBanco.* from MovBanco with(nolock) ");
                    strSql.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovBanco.Tipo and ChavesAWVendedor.Numero=MovBanco.Numero and ChavesAWVendedor.Ano=MovBanco.Ano ");
                    strSql.Append(" Where ChavesAWVendedor.Identifica=@identifica and MovBanco.Estado='A' ");

                    mysqlCConn.CommandText = strSql.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    try
                    {
                        mydtlinhas.Columns.Remove("NumRegisto");
                    }
                    catch (Exception)
                    {
                    }

                    sqlBulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transSQL);
                    foreach (var column in mydtlinhas.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ToString(), column.ToString());
                    }
                    sqlBulk.DestinationTableName = "Log_MovBanco";

                    sListaCampos = FenraTroGest.GetListaCamposZerar_Eliminacao(conn1, "MovBanco", "TaxIva1;TaxIva2;TaxIva3;TaxIva4;");


                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();

                        DataRow[] mirow1 = new DataRow[1];
                        mirow1[0] = linhaDtLinhas;
                        sqlBulk.WriteToServer(mirow1);

                        SqlCommand cmSqlUpd = new SqlCommand();
                        cmSqlUpd.Connection = conn;
                        cmSqlUpd.Transaction = transSQL;

                        cmSqlUpd.CommandText = string.Format("Update MovBanco set {0}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano", sListaCampos);
                        cmSqlUpd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmSqlUpd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        cmSqlUpd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;

                        cmSqlUpd.ExecuteNonQuery();


                    }

                    mydtlinhas.Clear();
                    mydtlinhas = new DataTable();
                    mysqlCConn = new SqlCommand();
                    mysqlCConn.Connection = conn;
                    mysqlCConn.Transaction = transSQL;

                    StringBuilder sqlexecfinalupdate = new StringBuilder();
                    // Selects the cancelled client documents of this run again, with their type's
                    // Modulo and GuiaTransp, so the hash routine runs over them after the resets
                    // above.
                    sqlexecfinalupdate.AppendLine("Select MovCliente.Tipo, MovCliente.Numero, MovCliente.Ano, MovCliente.VersaoApp, TabTipoMov.Modulo, TabTipoMov.GuiaTransp ");
                    sqlexecfinalupdate.AppendLine("from MovCliente ");
                    sqlexecfinalupdate.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovCliente.Tipo ");
                    sqlexecfinalupdate.AppendLine("Inner Join ChavesAWVendedor on ChavesAWVendedor.Tipo = MovCliente.Tipo and ChavesAWVendedor.Numero = MovCliente.Numero and ChavesAWVendedor.Ano = MovCliente.Ano  ");
                    sqlexecfinalupdate.AppendLine("Where ChavesAWVendedor.Identifica = @Identifica ");
                    sqlexecfinalupdate.AppendLine("and MovCliente.Estado='A' ");

                    mysqlCConn.CommandText = sqlexecfinalupdate.ToString();
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    slqdaCliente = new SqlDataAdapter(mysqlCConn);
                    slqdaCliente.Fill(mydtlinhas);

                    foreach (DataRow linhaDtLinhas in mydtlinhas.Rows)
                    {
                        string tipo = linhaDtLinhas["Tipo"].ToString();
                        string numero = linhaDtLinhas["Numero"].ToString();
                        string ano = linhaDtLinhas["Ano"].ToString();
                        string modulo = linhaDtLinhas["Modulo"].ToString();
                        int guiatransp = MainMod.drint(linhaDtLinhas["GuiaTransp"]);
                        string versaoCabec = linhaDtLinhas["VersaoApp"].ToString();

                        FenraTroGest.GeraHashElsif_AntesWeFatLine(conn, transSQL, assembly, modulo, tipo, numero, ano, true, guiatransp, versaoCabec);
                    }

                    //Remove na origem
                    mysqlCConn.Parameters.Clear();
                    // Removes this run's keys from ChavesAWVendedor inside the main transaction,
                    // so they disappear only if the import commits.
                    mysqlCConn.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = chaveExportID;
                    mysqlCConn.CommandText = " Delete from ChavesAWVendedor Where Identifica=@identifica ";
                    mysqlCConn.ExecuteNonQuery();

                    //Upgrade Dados suplementares nos clientes
                    SQLiteCommand sqlSelCli = new SQLiteCommand();
                    // RGPD flags set on the device are pushed to server customers whose RGPD is
                    // still 0.
                    sqlSelCli.Connection = conn3;
                    sqlSelCli.Transaction = transSqlLite;

                    SqlCommand sqlUpgCli = new SqlCommand();
                    sqlUpgCli.Connection = conn;
                    sqlUpgCli.Transaction = transSQL;
                    sqlUpgCli.Parameters.Add("@Codigo", SqlDbType.VarChar, 10);
                    sqlUpgCli.Parameters.Add("@RGPD", SqlDbType.SmallInt);


                    // Reads every device customer with a non-zero RGPD, not only the customers
                    // sent in this run.
                    sqlSelCli.CommandText = "Select Codigo, RGPD from Clientes Where RGPD <> 0";
                    SQLiteDataReader readerlite = sqlSelCli.ExecuteReader();
                    while (readerlite.Read())
                    {
                        sqlUpgCli.Parameters["@Codigo"].Value = readerlite["Codigo"].ToString();
                        sqlUpgCli.Parameters["@RGPD"].Value = 0;

                        // The command first asks whether the server customer exists with RGPD 0.
                        // Example: device RGPD 1 with server RGPD 0 gives the server 1. A server
                        // value of 2, or no server customer at all, is left as it is.
                        sqlUpgCli.CommandText = "Select RGPD from Clientes Where Codigo=@Codigo and RGPD=0";

                        // -100 stays when the query throws or finds no row. The update only runs when
                        // the server returns a row with RGPD 0.
                        int rgpd_val = -100;

                        try
                        {
                            // A null scalar, meaning no such row, is replaced by -100 before
                            // conversion.
                            rgpd_val = MainMod.drint(sqlUpgCli.ExecuteScalar() ?? -100);
                        }
                        catch (Exception ex)
                        {
                            // A failed lookup is swallowed; its message is kept only in a local
                            // variable and the customer is skipped.
                            string deb = ex.Message;
                        }
                        if (rgpd_val == 0)
                        {
                            // The device value is bound to @RGPD only now, after the check.
                            sqlUpgCli.Parameters["@RGPD"].Value = MainMod.drint(readerlite["RGPD"]);
                            sqlUpgCli.CommandText = "Update Clientes Set RGPD=@RGPD Where Codigo=@Codigo";
                            sqlUpgCli.ExecuteNonQuery();

                        }
                    }
                    readerlite.Close();
                    readerlite.Dispose();
                    sqlSelCli.Dispose();

                    //Update do Ultimo numero TabTipoMov
                    StringBuilder sbParaDepois = new StringBuilder();
                    // For each type and year with unsent client documents, takes the highest
                    // Numero among all device documents of that type and year.
                    sbParaDepois.Append("Select Distinct MovCliente.Tipo as Tipo ,MovCliente.Ano as Ano, ");
                    sbParaDepois.Append(" (Select Numero from MovCliente as mc  Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc Limit 1) as UltNum");
                    sbParaDepois.Append(" from MovCliente ");
                    sbParaDepois.Append(" Where ifnull(MovCliente.RegistoServer,0)=0 ");

                    SQLiteCommand cmtabparadepois = new SQLiteCommand();
                    cmtabparadepois.Connection = conn3;
                    cmtabparadepois.Transaction = transSqlLite;
                    cmtabparadepois.CommandText = sbParaDepois.ToString();
                    SQLiteDataReader readerpost = cmtabparadepois.ExecuteReader();
                    while (readerpost.Read())
                    {
                        string lCodigo = readerpost["Tipo"].ToString();
                        string lUltNum = readerpost["UltNum"].ToString();

                        mysqlCConn.Parameters.Clear();
                        mysqlCConn.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = lUltNum;
                        mysqlCConn.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = lCodigo;
                        // Raises the server's last number for the type only when the server value
                        // is lower. Example: server UltNumero 40 and device last 42 gives 42,
                        // while a device last of 38 leaves 40. The year is not part of this
                        // update.
                        mysqlCConn.CommandText = " Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero ";
                        mysqlCConn.ExecuteNonQuery();
                    }
                    readerpost.Close();
                    readerpost.Dispose();
                    cmtabparadepois.Dispose();

                    //Transfere Movimentos de Pda a PRE-venda
                    if (transferepda2sql == 1)
                    {
                        // With transferepda2sql set to 1, the transfer runs only when the user's
                        // general warehouse differs from the export configuration's warehouse.
                        if (!cArmazemVendUserCfg.Equals(cArmazemVend))
                        {
                            // The transfer receives all three connections and mysqlCConn, which is
                            // still bound to conn and the main transaction.
                            wGest.TransfereTudoPDA2SQL(conn3, conn, conn1, mysqlCConn, utilizador, cVendedor, cPrecorioServidor, cArmazemVend, cArmazemVendUserCfg);
                        }
                    }

                    //Forçar Update p/Undefinned nos MovCliente 
                    SqlCommand undefnsql = new SqlCommand();
                    undefnsql.Connection = conn;
                    // The timeout is 240 seconds because these updates scan entire server tables.
                    undefnsql.CommandTimeout = 240;
                    undefnsql.Transaction = transSQL;

                    // NULL ATCUD values in MovCliente, Log_MovCliente and MovProcessos become
                    // empty strings across the whole tables, not only for this run's documents.
                    undefnsql.CommandText = "Update MovCliente Set ATCUD='' Where ATCUD Is Null";
                    undefnsql.ExecuteNonQuery();
                    undefnsql.CommandText = "Update Log_MovCliente Set ATCUD='' Where ATCUD Is Null";
                    undefnsql.ExecuteNonQuery();
                    undefnsql.CommandText = "Update MovProcessos Set ATCUD='' Where ATCUD Is Null";
                    undefnsql.ExecuteNonQuery();
                    
                    // SQL Server commits first, then SQLite. A later exception still reaches the
                    // catch below, but the server changes are already committed by then.
                    transSQL.Commit();
                    transSqlLite.Commit();

                    //Exportar Multibanco ECU4_EPagamentos_Transactions
                    SQLiteCommand cmdUpdMultiBanco = new SQLiteCommand();
                    // Payment transactions are linked after the commits, straight on conn and with
                    // no transaction.
                    cmdUpdMultiBanco.Connection = conn3;
                    cmdUpdMultiBanco.CommandText = "Select * from ECU4_EPagamentos_Transactions Order By NumRegisto";
                    DataTable dtUpdMultiBanco = new DataTable();
                    SQLiteDataAdapter daMultiBanco = new SQLiteDataAdapter(cmdUpdMultiBanco);
                    daMultiBanco.Fill(dtUpdMultiBanco);
                    SqlCommand cmdUpdMultiBanco_SQL = new SqlCommand();
                    cmdUpdMultiBanco_SQL.Connection = conn;

                    // Fills Tipo, Numero and Ano of a server payment transaction only while all
                    // three are blank, so a transaction already linked to a document is never
                    // relinked.
                    cmdUpdMultiBanco_SQL.CommandText = "Update ECU4_EPagamentos_Transactions set Tipo=@tipo, Numero=@numero, Ano=@ano Where TransactionID=@transactionid and len(isnull(Tipo,''))=0 and len(isnull(Numero,''))=0 and len(isnull(Ano,''))=0";
                    cmdUpdMultiBanco_SQL.Parameters.Add("@tipo", SqlDbType.VarChar, 3);
                    cmdUpdMultiBanco_SQL.Parameters.Add("@numero", SqlDbType.VarChar, 8);
                    cmdUpdMultiBanco_SQL.Parameters.Add("@ano", SqlDbType.VarChar, 4);
                    cmdUpdMultiBanco_SQL.Parameters.Add("@transactionid", SqlDbType.VarChar, 50);



                    foreach (DataRow linhaMultiBanco in dtUpdMultiBanco.Rows)
                    {

                        string Tr_ID = linhaMultiBanco["transactionID"].ToString();
                        string Tipo = linhaMultiBanco["Tipo"].ToString();
                        string Numero = linhaMultiBanco["Numero"].ToString();
                        string Ano = linhaMultiBanco["Ano"].ToString();

                        cmdUpdMultiBanco_SQL.Parameters["@tipo"].Value = Tipo;
                        cmdUpdMultiBanco_SQL.Parameters["@numero"].Value = Numero;
                        cmdUpdMultiBanco_SQL.Parameters["@ano"].Value = Ano;
                        cmdUpdMultiBanco_SQL.Parameters["@transactionid"].Value = Tr_ID;

                        // Rows without a transaction id, or without a document type, are skipped.
                        if (Tr_ID.Trim().Length > 0)
                        {
                            if (Tipo.Trim().Length > 0)
                            {
                                cmdUpdMultiBanco_SQL.ExecuteNonQuery();
                            }
                        }
                    }

                    cmdUpdMultiBanco_SQL.Dispose();
                    daMultiBanco.Dispose();
                    cmdUpdMultiBanco.Dispose();

                    //Atribuições
                    try
                    {
                        // Document assignments run on a separate connection opened here, with one
                        // transaction per origin document, so a failure rolls back only that
                        // origin's assignments.
                        SqlConnection connSQLAtribuicao = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
                        connSQLAtribuicao.Open();

                        StringBuilder stb = new StringBuilder();
                        // Selects the distinct origin documents that have unsent, non-cancelled
                        // assignment rows, in NumRegisto order.
                        stb.Append("Select distinct Tipo0,Num0,Ano0,Data0 from Atribui Where ifnull(RegistoServer,0)=0 and ifnull(estado,'')<>'A' order by NumRegisto");
                        SQLiteCommand cmdSQLAtrib = new SQLiteCommand();
                        cmdSQLAtrib.Connection = conn3;
                        cmdSQLAtrib.CommandText = stb.ToString();

                        DataTable dtAttrib = new DataTable();
                        SQLiteDataAdapter da1Attrib = new SQLiteDataAdapter(cmdSQLAtrib);
                        da1Attrib.Fill(dtAttrib);

                        foreach (DataRow linhaAtribui in dtAttrib.Rows)
                        {
                            string vTipo0 = linhaAtribui["Tipo0"].ToString();
                            string vNum0 = linhaAtribui["Num0"].ToString();
                            string vAno0 = linhaAtribui["Ano0"].ToString();
                            string vData0 = linhaAtribui["Data0"].ToString();

                            stb = new StringBuilder();
                            // Reads all non-cancelled assignment rows of that origin, ordered by
                            // target document. This query does not filter on RegistoServer.
                            stb.Append("Select * from Atribui Where Tipo0=@tipo0 and num0=@num0 and Ano0=@ano0 and Data0=@data0 and ifnull(estado,'')<>'A' Order by Tipo1,Num1,Ano1,Data1");

                            cmdSQLAtrib = new SQLiteCommand();
                            cmdSQLAtrib.Connection = conn3;
                            cmdSQLAtrib.CommandText = stb.ToString();
                            cmdSQLAtrib.Parameters.Clear();
                            cmdSQLAtrib.Parameters.Add("@tipo0", DbType.String).Value = vTipo0;
                            cmdSQLAtrib.Parameters.Add("@num0", DbType.String).Value = vNum0;
                            cmdSQLAtrib.Parameters.Add("@ano0", DbType.String).Value = vAno0;
                            cmdSQLAtrib.Parameters.Add("@data0", DbType.String).Value = vData0;

                            DataTable dtAttrib2 = new DataTable();
                            SQLiteDataAdapter da2Attrib = new SQLiteDataAdapter(cmdSQLAtrib);
                            da2Attrib.Fill(dtAttrib2);


                            // Each origin gets its own transaction, so the locks and inserts for
                            // its targets commit or roll back together.
                            SqlTransaction transSQLAtribuicao = connSQLAtribuicao.BeginTransaction();
                            SqlCommand cmdSQLAttrib = new SqlCommand();
                            cmdSQLAttrib.Connection = connSQLAtribuicao;
                            cmdSQLAttrib.Transaction = transSQLAtribuicao;
                            bool temErroAttribLock = false;

                            // First pass: every target document must be locked through
                            // LockDocsMovCliente. The first failure records a message and ends the
                            // pass.
                            foreach (DataRow linhaAtribuicao in dtAttrib2.Rows)
                            {
                                string loctipo = linhaAtribuicao["Tipo1"].ToString();
                                string locnum = linhaAtribuicao["Num1"].ToString();
                                string locano = linhaAtribuicao["Ano1"].ToString();


                                if (!wGest.LockDocsMovCliente(cmdSQLAttrib, loctipo, locnum, locano))
                                {
                                    csAtribuicoesParaVerificar.AppendFormat("Impossível obter exclusividade do documento {0} {1}/{2};", loctipo, locano, locnum);
                                    temErroAttribLock = true;
                                    break;
                                }

                            }

                            // Second pass, run only when every target was locked: each assignment
                            // is checked with CheckCabimentoAtribuicao and then applied.
                            if (!temErroAttribLock)
                            {
                                foreach (DataRow linhaAtribuicao in dtAttrib2.Rows)
                                {

                                    string loctipo = linhaAtribuicao["Tipo1"].ToString();
                                    string locnum = linhaAtribuicao["Num1"].ToString();
                                    string locano = linhaAtribuicao["Ano1"].ToString();

                                    string locdata = "";
                                    decimal atrvalor = MainMod.drdecimal(linhaAtribuicao["Avalor"]);
                                    string terceiro = linhaAtribuicao["Terceiro"].ToString();



                                    // A result of 0 means the assignment may proceed, and locdata
                                    // is filled through ref. The codes -2, 2 and 4 add specific
                                    // messages, and any non-zero code stops this origin.
                                    int codem = wGest.CheckCabimentoAtribuicao(cmdSQLAttrib, vTipo0, vNum0, vAno0, loctipo, locnum, locano, atrvalor, ref locdata);

                                    if (codem == 0)
                                    {
                                        try
                                        {
                                            // The server row is written as a client assignment
                                            // with the importing user, the device's DataSys and an
                                            // empty Identifica; Data1 comes from the check above.
                                            cmdSQLAttrib.CommandText = "INSERT INTO atribui (Tipo0, Ano0, Num0, Data0, Tipo1, Ano1, Num1, Data1, Avalor, CliFor, Terceiro, Utilizador, DataSys, ConfPassa, DocManual, Identifica) VALUES ( @Tipo0, @Ano0, @Num0, @Data0, @Tipo1, @Ano1, @Num1, @Data1, @Avalor, @CliFor, @Terceiro, @Utilizador, @DataSys, @ConfPassa, @DocManual, @Identifica)";
                                            cmdSQLAttrib.Parameters.Clear();

                                            cmdSQLAttrib.Parameters.Add("@Tipo0", SqlDbType.VarChar, 3).Value = vTipo0;
                                            cmdSQLAttrib.Parameters.Add("@Ano0", SqlDbType.VarChar, 4).Value = vAno0;
                                            cmdSQLAttrib.Parameters.Add("@Num0", SqlDbType.VarChar, 8).Value = vNum0;
                                            cmdSQLAttrib.Parameters.Add("@Data0", SqlDbType.VarChar, 10).Value = vData0;
                                            cmdSQLAttrib.Parameters.Add("@Tipo1", SqlDbType.VarChar, 3).Value = loctipo;
                                            cmdSQLAttrib.Parameters.Add("@Ano1", SqlDbType.VarChar, 4).Value = locano;
                                            cmdSQLAttrib.Parameters.Add("@Num1", SqlDbType.VarChar, 8).Value = locnum;
                                            cmdSQLAttrib.Parameters.Add("@Data1", SqlDbType.VarChar, 10).Value = locdata;
                                            cmdSQLAttrib.Parameters.Add("@Avalor", SqlDbType.Money).Value = atrvalor;
                                            cmdSQLAttrib.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
                                            cmdSQLAttrib.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                                            cmdSQLAttrib.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                                            cmdSQLAttrib.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = linhaAtribuicao["DataSys"];
                                            cmdSQLAttrib.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = 0;
                                            cmdSQLAttrib.Parameters.Add("@DocManual", SqlDbType.SmallInt).Value = 0;
                                            cmdSQLAttrib.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = "";
                                            cmdSQLAttrib.ExecuteNonQuery();

                                            // Subtracts the amount from the target document's
                                            // SaldoDoc, then the same amount from the origin's.
                                            // Example: assigning 30 from a receipt with balance
                                            // 100 to an invoice with balance 50 leaves 20 and 70.
                                            cmdSQLAttrib.CommandText = "Update MovCliente Set SaldoDoc=SaldoDoc-@avalor Where Tipo=@tipo and Numero=@numero and Ano=@ano";

                                            cmdSQLAttrib.Parameters.Clear();
                                            cmdSQLAttrib.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = loctipo;
                                            cmdSQLAttrib.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = locano;
                                            cmdSQLAttrib.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = locnum;
                                            cmdSQLAttrib.Parameters.Add("@avalor", SqlDbType.Money).Value = atrvalor;
                                            cmdSQLAttrib.ExecuteNonQuery();

                                            //Mudar Saldo Doc para documentos origem
                                            cmdSQLAttrib.CommandText = "Update MovCliente Set SaldoDoc=SaldoDoc-@avalor Where Tipo=@tipo and Numero=@numero and Ano=@ano";

                                            cmdSQLAttrib.Parameters.Clear();
                                            cmdSQLAttrib.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = vTipo0;
                                            cmdSQLAttrib.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = vAno0;
                                            cmdSQLAttrib.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = vNum0;
                                            cmdSQLAttrib.Parameters.Add("@avalor", SqlDbType.Money).Value = atrvalor;
                                            cmdSQLAttrib.ExecuteNonQuery();


                                        }
                                        catch (Exception ex)
                                        {

                                            // The error is recorded and the loop stops; this
                                            // origin's transaction is rolled back below.
                                            e = ex;
                                            csAtribuicoesParaVerificar.AppendFormat("Erro ao atribuir recibo {0} {1}/{2} ao documento {3} {4}/{5}: {6};", vTipo0, vAno0, vNum0, loctipo, locano, locnum, ex.Message);
                                            temErroAttribLock = true;
                                            break;


                                        }
                                    }
                                    else
                                    {
                                        if (codem == -2)
                                        {
                                            csAtribuicoesParaVerificar.AppendFormat("Recibo {0} {1}/{2} sem saldo suficiente para atribuir ao documento {3} {4}/{5};", vTipo0, vAno0, vNum0, loctipo, locano, locnum);
                                        }
                                        if (codem == 2)
                                        {
                                            csAtribuicoesParaVerificar.AppendFormat("Documento {0} {1}/{2} sem saldo suficiente para atribuir ao documento {3} {4}/{5};", loctipo, locano, locnum, vTipo0, vAno0, vNum0);
                                        }
                                        if (codem == 4)
                                        {
                                            csAtribuicoesParaVerificar.AppendFormat("Documento {0} {1}/{2} inserido em Recibo Aberto (WelraNor) , documento {3} {4}/{5} ;", loctipo, locano, locnum, vTipo0, vAno0, vNum0);
                                        }

                                        // Any non-zero code stops this origin, including codes
                                        // that add no message.
                                        temErroAttribLock = true;
                                        break;
                                    }

                                }

                                //Múltiplo Facturação
                                if (temErroAttribLock == false)
                                {
                                    // LinRec rows are copied only when the device file has that
                                    // table, which is checked in sqlite_master, so files without
                                    // it still import.
                                    SQLiteCommand cmSelect = new SQLiteCommand();
                                    cmSelect.Connection = conn3;
                                    cmSelect.CommandText = "Select Count(*)  from sqlite_master where name='LinRec'";
                                    int linRecExiste = MainMod.drint(cmSelect.ExecuteScalar());
                                    cmSelect.Dispose();

                                    if (linRecExiste > 0)
                                    {
                                        DataTable dtlinhas = new DataTable();
                                        SQLiteCommand cmdAddLinRec = new SQLiteCommand();
                                        cmdAddLinRec.Connection = conn3;
                                        // Unsent LinRec rows of this receipt go to the server
                                        // through the assignment connection and its transaction.
                                        cmdAddLinRec.CommandText = "Select * from LinRec Where TipoRec=@tipo and NumRec=@num and AnoRec=@ano and  IFNull(RegistoServer,0)=0 ";
                                        cmdAddLinRec.Parameters.Add("@tipo", DbType.String).Value = vTipo0;
                                        cmdAddLinRec.Parameters.Add("@num", DbType.String).Value = vNum0;
                                        cmdAddLinRec.Parameters.Add("@ano", DbType.String).Value = vAno0;
                                        SQLiteDataAdapter mydaAddLinRec = new SQLiteDataAdapter(cmdAddLinRec);
                                        mydaAddLinRec.Fill(dtlinhas);

                                        CSQLSQLite.InsertDataTableToSQL_AWVendedor(connSQLAtribuicao, transSQLAtribuicao, dtlinhas, "LinRec");

                                        mydaAddLinRec.Dispose();
                                        cmdAddLinRec.Dispose();
                                    }


                                    SQLiteCommand cmSelect_AtrPP = new SQLiteCommand();
                                    cmSelect_AtrPP.Connection = conn3;
                                    // Same existence check and copy for AtribuiPP, keyed by the
                                    // receipt's Rec_ columns.
                                    cmSelect_AtrPP.CommandText = "Select Count(*)  from sqlite_master where name='AtribuiPP'";
                                    int AtrPPExiste = MainMod.drint(cmSelect_AtrPP.ExecuteScalar());
                                    cmSelect_AtrPP.Dispose();

                                    if (AtrPPExiste > 0)
                                    {
                                        DataTable dtlinhas = new DataTable();
                                        SQLiteCommand cmdAddLinRec = new SQLiteCommand();
                                        cmdAddLinRec.Connection = conn3;
                                        cmdAddLinRec.CommandText = "Select * from AtribuiPP Where Rec_Tipo=@tipo and Rec_Num=@num and Rec_Ano=@ano and IFNull(RegistoServer,0)=0 ";
                                        cmdAddLinRec.Parameters.Add("@tipo", DbType.String).Value = vTipo0;
                                        cmdAddLinRec.Parameters.Add("@num", DbType.String).Value = vNum0;
                                        cmdAddLinRec.Parameters.Add("@ano", DbType.String).Value = vAno0;
                                        SQLiteDataAdapter mydaAddLinRec = new SQLiteDataAdapter(cmdAddLinRec);
                                        mydaAddLinRec.Fill(dtlinhas);

                                        CSQLSQLite.InsertDataTableToSQL_AWVendedor(connSQLAtribuicao, transSQLAtribuicao, dtlinhas, "AtribuiPP");

                                        mydaAddLinRec.Dispose();
                                        cmdAddLinRec.Dispose();
                                    }
                                }
                            }

                            //Tudo OK não há lock nas linhas de atribuição
                            if (!temErroAttribLock)
                            {
                                // Commits only when every lock, check and insert for this origin
                                // succeeded.
                                transSQLAtribuicao.Commit();
                            }
                            else
                            {
                                // A lock failure, a refused check or an insert error rolls back
                                // this origin only; origins handled earlier stay committed.
                                transSQLAtribuicao.Rollback();
                            }

                        }

                        da1Attrib.Dispose();
                        cmdSQLAtrib.Dispose();

                        connSQLAtribuicao.Close();
                    }
                    catch (Exception exAtrib)
                    {
                        // A failure outside the per-origin handling, such as opening the
                        // connection, becomes one message in the assignment list. The main import
                        // is already committed at this point.
                        csAtribuicoesParaVerificar.AppendFormat("Erro ao processar atribuições: {0};", exAtrib.Message);
                    }

                }
                catch (Exception ex)
                {
                    //Rollback sqlite
                    e = ex;
                    try
                    {
                        // The SQLite transaction is rolled back first, and errors from the
                        // rollback itself are ignored.
                        transSqlLite.Rollback();
                    }
                    catch
                    {

                    }

                    //RollBack SQL
                    try
                    {
                        // After a server rollback the renamed-customer list is emptied, since none
                        // of those codes reached the server.
                        transSQL.Rollback();
                        csClientesParaVerificar.Clear();
                    }
                    catch
                    {

                    }
                    // The exception message, without any prefix, becomes the result.
                    ret = e.Message;
                }

                // The connections are closed and the uploaded file is deleted whether the import
                // succeeded or failed.
                conn3.Close();
                conn.Close();
                conn1.Close();

                conn3.Dispose();
                conn.Dispose();
                conn1.Dispose();

                try
                {
                    // A failure to delete is ignored, so the result still reaches the caller.
                    File.Delete(servidfilename);
                }
                catch (Exception)
                {
                }
            }

            if (csClientesParaVerificar.Length > 0)
            {
                // The pairs are turned into bytes with Encoding.Default and then into base64. A
                // non-empty list replaces "ok" or an error message; for example "N1,57;" comes
                // back as "clientes" followed by its base64.
                ret = string.Format("clientes{0}", Convert.ToBase64String(Encoding.Default.GetBytes(csClientesParaVerificar.ToString())));
            }

            if (csAtribuicoesParaVerificar.Length > 0)
            {
                // Without renamed customers the previous result is dropped, so the answer starts
                // with "atribuic". With both lists the answer reads "clientes", base64,
                // "atribuic", base64.
                if (csClientesParaVerificar.Length==0) ret = "";
                ret = string.Format("{0}atribuic{1}", ret, Convert.ToBase64String(Encoding.Default.GetBytes(csAtribuicoesParaVerificar.ToString())));
            }

            // The result is "ok", an exception message, or the encoded lists.
            return ret;

        }

    }
}
