/*
 * Imports the records of an uploaded SQLite file into a SQL Server database and returns a status
 * string. DeviceToSQL checks pp, contract expiry and device registration. DeviceToSQL_AposLicenca
 * then confirms the file lies inside the server folder and upgrades its schema. Within one SQLite
 * and one server transaction it sends customers (renumbering clashing codes), products, movement
 * types and unsent movement rows, hashes new documents and logs cancelled ones. After both commits
 * it links payment transactions and posts receipt allocations, one server transaction per receipt.
 * Renamed codes and allocation messages are encoded into the result, and an exported file is then
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {
        /// <summary>
        /// Entry point for one upload. Every refusal comes back as a string that starts with "exp_"
        /// and is followed by a readable reason, never as an exception. On success it returns
        /// whatever DeviceToSQL_AposLicenca returns. The licence is checked against the server s,
        /// database db, user u and password p before the uploaded file is opened, so a call refused
        /// here leaves that file untouched.
        /// </summary>
        public string DeviceToSQL(int pp, string assembly, string s, string db, string u, string p, string db_filename, string vendedor,string deviceid)
        {
            // pp equal to 0 is refused before any connection is made. Any nonzero value is passed
            // on, and DeviceToSQL_AposLicenca tests pp again to decide whether the export runs at
            // all.
            if (pp == 0)
            {
                return "exp_Não Autorizado";
            }
            else
            {
                // txt2 is declared outside the try and passed to LicInfo by ref. Whatever text
                // LicInfo left in it is therefore still available in the catch, where it is
                // appended after a line break to the exception message.
                string txt2 = "";
                try
                {
                    CVerbaLic vl = new CVerbaLic();
                    if (vl.LicInfo(s, u, p, db, ref txt2))
                    {
                        // Both sides are compared as strings. Today is formatted as zero-padded
                        // year-month-day, so for an expiry string in the same format string order
                        // matches date order. An expiry earlier than today sorts first and is
                        // refused with the expiry shown. A contract that expires today compares
                        // equal and still passes.
                        if (vl.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        {
                            return string.Format("exp_Contrato Expirado a {0}", vl.getDataExpiraContrato());
                        }

                        // The device id must be registered with the licence under the first
                        // argument "0". Otherwise the call is refused, and the id is echoed inside
                        // parentheses in the message.
                        if (!vl.ExisteImeiApp("0", deviceid))
                        {
                            return string.Format("exp_Equipamento não registado ( {0} )!", deviceid);

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown during the licence checks becomes an "exp_" message
                    // instead of propagating. The export never starts in that case.
                    return string.Format("exp_{0}\r\n{1}", ex.Message, txt2);
                }
                // Reached only when no licence check produced a refusal. All arguments are handed
                // over unchanged.
                return DeviceToSQL_AposLicenca(pp, assembly, s, db, u, p, db_filename, vendedor, deviceid);
            }
        }

        /// <summary>
        /// The work of DeviceToSQL once the licence has passed.
        /// </summary>
        private string DeviceToSQL_AposLicenca(int pp, string assembly, string s, string db, string u, string p, string db_filename, string vendedor, string deviceid)
        {
            // resultado starts as "ok" and keeps that value unless the transactional block fails,
            // which sets it to the exception message, or the closing lines replace it with an
            // encoded "clientes" and/or "atribuic" payload. Refusals raised inside this method
            // return their own "exp_" strings directly and skip that composition.
            string resultado = "ok";
            {
                // db_filename is joined to the server base folder with a backslash. DentroDaPasta
                // resolves the result and refuses it unless it lies strictly inside that folder. A
                // name such as ..\other.db resolves one level up, so it is rejected before the
                // file is opened and before it could be deleted at the end.
                string db_name = string.Format(@"{0}\{1}", MainMod.GetServerBasePath(), db_filename);
                if (!DentroDaPasta(MainMod.GetServerBasePath(), db_name))
                {
                    return "exp_Ficheiro de dados inválido!";
                }

                // sbCA collects "old,new;" pairs for customers whose code changed when written to
                // the server. sbAtrib collects one message per receipt allocation problem. Both
                // survive the transactional block and feed the return value at the end of the
                // method.
                StringBuilder sbCA = new StringBuilder();
                StringBuilder sbAtrib = new StringBuilder();

                // sql carries the server transaction str for all writes of the main export. sql1
                // is a second connection to the same database, used for lookups that run outside
                // str: next-code generation, code-in-use counts and the lists of fields to blank
                // for cancelled documents. cnn opens the uploaded SQLite file.
                System.Data.SqlClient.SqlConnection sql = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
                System.Data.SqlClient.SqlConnection sql1 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
                System.Data.SQLite.SQLiteConnection cnn = new System.Data.SQLite.SQLiteConnection(MainMod.ConnStrDB(db_name));

                DateTime data_sys = DateTime.Now;
                // The export runs only when pp equals one of these two values. For any other
                // nonzero pp no connection is opened, nothing is exported and the file is kept.
                // The method then returns "ok", because sbCA and sbAtrib stay empty.
                if (pp == 451263 || pp == 784512)
                {
                    sql.Open();
                    cnn.Open();
                    sql1.Open();
                    VerificaRegistosIntegrar(sql, cnn);
                    // Both checks run before any transaction exists. A blank result from
                    // VerificaTiposMovimentoAntesExportacao lets the upload go on. Any other text
                    // aborts it: all three connections are closed and disposed, and the text is
                    // returned with the "exp_" prefix.
                    string sr = CVerba.VerificaTiposMovimentoAntesExportacao(cnn, sql);
                    if (sr.Trim().Length > 0)
                    {

                        sql.Close();
                        sql.Dispose();
                        cnn.Close();
                        cnn.Dispose();
                        sql1.Close();
                        sql1.Dispose();
                        return string.Format("exp_{0}", sr);
                    }
                    System.Data.SQLite.SQLiteCommand upcommand = new System.Data.SQLite.SQLiteCommand();
                    upcommand.Connection = cnn;

                    // A single command object serves all the housekeeping below. Each of the nine
                    // truncations has its own empty catch, so a table an older file lacks only
                    // skips that statement. Afterwards no Estado_Motivo in these tables is longer
                    // than 50 characters; a 63-character reason keeps its first 50.
                    try
                    {
                        upcommand.CommandText = "Update HistoricoGuias Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update ImpostosMovProduto Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update ImpostosMovTerceiro Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovBanco Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovCaixa Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovCliente Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovEnc Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovEncLin Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    try
                    {
                        upcommand.CommandText = "Update MovProduto Set Estado_Motivo=Substr(Estado_Motivo,1,50) Where Length(Estado_Motivo) > 50";
                        upcommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }

                    // Brings older files up to the column set the export reads. SQLite rejects ADD
                    // COLUMN for a column that already exists, so on an up-to-date file these
                    // statements fail. Each one is a separate call to ExecSQLiteStatement_NoError.
                    // MovCliente gains a fifth and sixth group of value, discount, VAT value, VAT
                    // rate, VAT table, IvaIntra and exemption-reason columns, fourteen in all.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column IvaIntra5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column TabIva5MotivoIse text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column Tabiva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column IvaIntra6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCliente Add Column TabIva6MotivoIse text null COLLATE NOCASE");
                    // The new columns are nullable and have no default. These updates therefore
                    // replace NULL with 0 for numbers and '' for text. Afterwards every MovCliente
                    // row carries a value in each of the fourteen columns when it is exported,
                    // whether it existed before the ALTERs or not.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set IvaIntra5=0 Where IvaIntra5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set TabIva5MotivoIse='' Where TabIva5MotivoIse is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set Tabiva6='' Where Tabiva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set IvaIntra6=0 Where IvaIntra6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCliente Set TabIva6MotivoIse='' Where TabIva6MotivoIse is Null");

                    // MovEnc gets the same fifth and sixth groups as MovCliente except IvaIntra,
                    // so twelve columns. The same NULL-to-zero or empty-text fill follows.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TabIva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TabIva5MotivoIse text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TabIva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovEnc Add Column TabIva6MotivoIse text null COLLATE NOCASE");


                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TabIva5='' Where TabIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TabIva5MotivoIse='' Where TabIva5MotivoIse is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TabIva6='' Where TabIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovEnc Set TabIva6MotivoIse='' Where TabIva6MotivoIse is Null");


                    // MovCaixa gets twelve columns: both groups with IvaIntra but without the
                    // exemption-reason text columns. The fill below covers exactly those twelve.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column IvaIntra5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column Tabiva6 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovCaixa Add Column IvaIntra6 real null");

                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set IvaIntra5=0 Where IvaIntra5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set Tabiva6='' Where Tabiva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovCaixa Set IvaIntra6=0 Where IvaIntra6 is Null");

                    // MovBanco gets only ten columns, with neither IvaIntra nor exemption-reason
                    // columns. The fill below covers the same ten.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Valor5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Desconto5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column ValIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column TaxIva5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Tabiva5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Valor6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Desconto6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column ValIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column TaxIva6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table MovBanco Add Column Tabiva6 text null COLLATE NOCASE");

                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Valor5=0 Where Valor5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Desconto5=0 Where Desconto5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set ValIva5=0 Where ValIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set TaxIva5=0 Where TaxIva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Tabiva5='' Where Tabiva5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Valor6=0 Where Valor6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Desconto6=0 Where Desconto6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set ValIva6=0 Where ValIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set TaxIva6=0 Where TaxIva6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update MovBanco Set Tabiva6='' Where Tabiva6 is Null");


                    // ImpostosMovTerceiro names its two new VAT groups differently: incidence,
                    // value, rate and table, four columns per group, each filled with 0 or ''
                    // afterwards.
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column IncidIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column ValIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column TaxaIVA5 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column TabIVA5 text null COLLATE NOCASE");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column IncidIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column ValIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column TaxaIVA6 real null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Alter Table ImpostosMovTerceiro Add Column TabIVA6 text null COLLATE NOCASE");

                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set IncidIVA5=0 Where IncidIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set ValIVA5=0 Where ValIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set TaxaIVA5=0 Where TaxaIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set TabIVA5='' Where TabIVA5 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set IncidIVA6=0 Where IncidIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set ValIVA6=0 Where ValIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set TaxaIVA6=0 Where TaxaIVA6 is Null");
                    MainMod.ExecSQLiteStatement_NoError(upcommand, "Update ImpostosMovTerceiro Set TabIVA6='' Where TabIVA6 is Null");




                    upcommand.Dispose();

                    // Company-wide settings are read once from the server's ParamGeral, first row
                    // only. If the table is empty the defaults hold. ZerarClientes stays 0, so
                    // generated customer codes are not passed to Zerar. ContribuinteEmpresa stays
                    // empty and reaches HashRegisto_Gera that way.
                    int ZerarClientes = 0;
                    string ContribuinteEmpresa = "";
                    System.Data.SqlClient.SqlCommand sc110 = new System.Data.SqlClient.SqlCommand();
                    sc110.CommandText = "Select ZerarClientes, ContribuinteEmpresa from ParamGeral";
                    sc110.Connection = sql;
                    System.Data.SqlClient.SqlDataReader sq100 = sc110.ExecuteReader();
                    if (sq100.Read())
                    {
                        ZerarClientes = MainMod.drint(sq100["ZerarClientes"]);
                        ContribuinteEmpresa = sq100["ContribuinteEmpresa"].ToString();
                    }
                    sq100.Close();
                    sq100.Dispose();
                    sc110.Dispose();

                    // Everything from here to the commits runs under two transactions: tr on the
                    // SQLite file and str on sql. The server side is committed first. Any
                    // exception before the commits lands in the outer catch, which rolls back
                    // both.
                    System.Data.SQLite.SQLiteTransaction tr = cnn.BeginTransaction();

                    System.Data.SqlClient.SqlTransaction str = sql.BeginTransaction();

                    //MovEnc || MovCliente - Clientes
                    try
                    {
                        #region clientes alterados
                        // nomes will hold the codes of customers that the device had flagged as
                        // already on the server (RegistoServer 1) but that the server does not
                        // have. Those customers keep their own code when re-sent instead of
                        // receiving a new one.
                        System.Collections.Generic.List<string> nomes = new System.Collections.Generic.List<string>();
                        System.Data.SQLite.SQLiteCommand c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        c1.Transaction = tr;
                        StringBuilder sb = new StringBuilder();
                        // Selects each customer referenced by a MovCliente or MovEnc row not yet
                        // sent, together with the customer's local flag. UNION also removes rows
                        // repeated between the two halves, so a customer used in both tables is
                        // checked once.
                        sb.AppendLine(" Select Distinct Clientes.NumRegisto as NumRegisto,MovCliente.Codigo as Codigo, IfNull(Clientes.RegistoServer,0) as RegistoServer ");
                        sb.AppendLine(" from MovCliente ");
                        sb.AppendLine(" Inner Join Clientes on Clientes.Codigo=MovCliente.Codigo ");
                        sb.AppendLine(" Where ifnull(MovCliente.RegistoServer,0)=0 ");
                        sb.AppendLine(" UNION ");
                        sb.AppendLine(" Select Distinct Clientes.NumRegisto as NumRegisto,MovEnc.Codigo as Codigo, IfNull(Clientes.RegistoServer,0) as RegistoServer  ");
                        sb.AppendLine(" from MovEnc ");
                        sb.AppendLine(" Inner Join Clientes on Clientes.Codigo=MovEnc.Codigo ");
                        sb.AppendLine(" Where ifnull(MovEnc.RegistoServer,0)=0 ");
                        sb.AppendLine(" Order By Clientes.NumRegisto");

                        c1.CommandText = sb.ToString();
                        System.Data.SQLite.SQLiteDataAdapter da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                        System.Data.DataTable dt1 = new System.Data.DataTable();
                        da1.Fill(dt1);
                        if (dt1.Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow row in dt1.Rows)
                            {
                                string codCliente = row["Codigo"].ToString();
                                int numReg = MainMod.drint(row["NumRegisto"]);
                                int registoServer = MainMod.drint(row["RegistoServer"]);
                                System.Data.SqlClient.SqlCommand sc1 = new System.Data.SqlClient.SqlCommand();
                                sc1.CommandTimeout = MainMod.cmdTimeout;
                                sc1.CommandText = "Select Codigo from Clientes Where Codigo=@codigo";
                                sc1.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 10).Value = codCliente;
                                sc1.Connection = sql;
                                sc1.Transaction = str;
                                System.Data.SqlClient.SqlDataReader sq1 = sc1.ExecuteReader();
                                // Only a customer the server lacks is acted on. Customers the
                                // server already holds are left alone, and their local flag is not
                                // changed.
                                if (sq1.Read() == false)
                                {
                                    // Only a customer the device believed to be on the server goes
                                    // into nomes. One whose flag was already 0 is an ordinary new
                                    // customer and will get a generated code.
                                    if (registoServer == 1)
                                    {
                                        nomes.Add(codCliente);
                                    }
                                    System.Data.SQLite.SQLiteCommand c2 = new System.Data.SQLite.SQLiteCommand();
                                    // Resetting RegistoServer to 0 makes this customer match the
                                    // next query, so it is re-sent together with the new
                                    // customers.
                                    c2.CommandText = "Update Clientes Set RegistoServer=0 Where NumRegisto=@numreg";
                                    c2.Parameters.Add("@numreg", System.Data.DbType.Int32).Value = numReg;
                                    c2.Transaction = tr;
                                    c2.ExecuteNonQuery();
                                    c2.Dispose();
                                }
                                sq1.Close();
                            }
                        }
                        da1.Dispose();
                        c1.Dispose();


                        c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        c1.Transaction = tr;
                        // Loads every local customer still flagged 0, that is new ones plus any
                        // reset just above, with all their columns.
                        c1.CommandText = "Select * from Clientes Where IFNull(RegistoServer,0)=0 ";
                        da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                        dt1 = new System.Data.DataTable();
                        da1.Fill(dt1);
                        // NumRegisto and RegistoServer are local bookkeeping columns and are
                        // dropped before mapping. Each removal has its own catch, so a file
                        // without one of them still proceeds.
                        try { dt1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        try { dt1.Columns.Remove("RegistoServer"); }
                        catch { }
                        // The bulk copy writes through sql inside str. It maps each remaining
                        // column to a server column of the same name, so every column left in dt1
                        // must exist in the server Clientes table.
                        System.Data.SqlClient.SqlBulkCopy bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dt1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Clientes";
                        if (dt1.Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow row in dt1.Rows)
                            {
                                string codcliente = row["Codigo"].ToString();
                                string proxCodigo = "";

                                // Codes in nomes are reused unchanged. Every other customer takes
                                // the next server code from GetProximoCodigo, which runs on sql1.
                                if (nomes.Contains(codcliente) == false)
                                {
                                    proxCodigo = CVerba.GetProximoCodigo(sql1, "Clientes", "Codigo", "");
                                    // With ZerarClientes equal to 1, the generated code is trimmed
                                    // and passed to Zerar with width 10 and fill character "0".
                                    // Any other value keeps the code as GetProximoCodigo returned
                                    // it.
                                    if (ZerarClientes == 1)
                                    {
                                        proxCodigo = MainMod.Zerar(proxCodigo.Trim(), 10, "0");
                                    }
                                }
                                else
                                {
                                    proxCodigo = codcliente;
                                }

                                int i = 0;
                                string proxC = "";
                                int j = 0;
                                // Repeats until proxCodigo is unused on the server. Each pass
                                // first cuts the candidate to 10 characters, the width used for
                                // the customer code parameter (VarChar 10) elsewhere in this
                                // method.
                                while (true)
                                {
                                    if (proxCodigo.Length > 10)
                                    {
                                        proxCodigo = proxCodigo.Substring(0, 10);
                                    }
                                    // The count runs on sql1 with nolock. It does not wait on
                                    // locks, and it also sees rows written through str but not yet
                                    // committed. A code given to an earlier customer in this same
                                    // loop therefore counts as taken.
                                    if (MainMod.drint(MainMod.GetFieldValue(sql1, string.Format("Select Count(NumRegisto) as contagem from Clientes with (nolock) where Codigo='{0}'", proxCodigo.Replace("'", "''")))) == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // When the candidate is taken, letter prefixes are tried
                                        // in order. With proxC empty and i 0 the prefix is "A". If
                                        // the largest server code starting with "A" is
                                        // "A000000041", its suffix gives 41, the next number is
                                        // 42, and the candidate becomes "A" plus 42 filled by
                                        // Zerar to 9 characters. i then advances, so if that is
                                        // also taken the next pass tries "B".
                                        string letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                                        if (i < letras.Length)
                                        {
                                            string letraN = proxC + letras.Substring(i, 1);
                                            string proxA = MainMod.GetFieldValue(sql1, string.Format("Select Max(Codigo) from Clientes with (nolock) Where Substring(Codigo,1,{0})='{1}'", letraN.Length.ToString(), letraN)).ToString();
                                            int proxNumero = 0;
                                            // When no server code starts with the prefix, the
                                            // lookup text is empty and numbering starts from 1.
                                            if (proxA.Length > 0)
                                            {
                                                proxNumero = MainMod.drint(proxA.Substring(letraN.Length));
                                            }
                                            ++proxNumero;
                                            proxCodigo = letraN + MainMod.Zerar(proxNumero.ToString(), 10 - letraN.Length, "0");
                                            i++;
                                            continue;
                                        }

                                        if (j < letras.Length)
                                        {
                                            i++;
                                        }
                                        else
                                        {
                                            i = 0;
                                            j += 1;
                                        }

                                        proxC += letras.Substring(j, 1);
                                        j++;
                                    }
                                }


                                // The row's code is replaced before writing, and only this one row
                                // is sent. The chosen code is therefore on the server, inside str,
                                // before the next customer's candidate is counted.
                                row["Codigo"] = proxCodigo;
                                System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                                dtr1[0] = row;
                                bc.WriteToServer(dtr1);

                                System.Data.SQLite.SQLiteCommand c2 = new System.Data.SQLite.SQLiteCommand(cnn);
                                c2.Transaction = tr;

                                // The old-to-new rename is applied to every local table that
                                // refers to the customer, inside tr, so the movement rows exported
                                // later carry the server code. Clientes and MovCliente match on
                                // code alone. The other tables also require Clifor 'C', so a
                                // supplier with the same code is left untouched.
                                c2.CommandText = "Update Clientes Set Codigo=@NewCodigo Where Codigo=@CodigoAnt";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update Atribui Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update DadosTransporte Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update HistoricoGuias Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update ImpostosMovProduto Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update ImpostosMovTerceiro Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update MovBanco Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update MovCliente Set Codigo=@NewCodigo Where Codigo=@CodigoAnt";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update MovEnc Set Codigo=@NewCodigo Where Codigo=@CodigoAnt and CliFor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update MovEncLin Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and CliFor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();

                                c2.CommandText = "Update MovProduto Set Terceiro=@NewCodigo Where Terceiro=@CodigoAnt and Clifor='C' ";
                                c2.Parameters.Add("@NewCodigo", System.Data.DbType.String).Value = proxCodigo;
                                c2.Parameters.Add("@CodigoAnt", System.Data.DbType.String).Value = codcliente;
                                c2.ExecuteNonQuery();


                                c2.Dispose();

                                // Only real changes are recorded. A customer "C12" that became
                                // "0000000057" adds "C12,0000000057;". A code reused from nomes,
                                // or a generated code equal to the old one, adds nothing.
                                if (!codcliente.Equals(proxCodigo))
                                {
                                    sbCA.Append(codcliente);
                                    sbCA.Append(",");
                                    sbCA.Append(proxCodigo);
                                    sbCA.Append(";");
                                }

                            }

                        }
                        da1.Dispose();
                        c1.Dispose();
                        // Mudar Codigos

                        System.Data.SqlClient.SqlCommand sc2 = new System.Data.SqlClient.SqlCommand();
                        // Sets a value for every server customer whose NaoAssinaPDF is NULL, not
                        // only the ones sent now. A failure of this statement is swallowed, and
                        // the export continues.
                        sc2.CommandText = "Update Clientes SET NaoAssinaPDF = 0 Where NaoAssinaPDF is NULL";
                        sc2.Connection = sql;
                        sc2.Transaction = str;
                        try
                        {
                            sc2.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                        }
                        sc2.Dispose();



                        #endregion //FIM DE CLIENTES ALTERADOS

                        // tratar dos produtos
                        List<string> nomesp = new List<string>();
                        // Products differ from customers: their codes are never changed, and a
                        // product is only added when the server lacks it. This query gathers each
                        // product referenced by an unsent MovProduto or MovEncLin row, with UNION
                        // removing repeats.
                        c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        c1.Transaction = tr;
                        sb = new StringBuilder();
                        sb.AppendLine("Select Distinct MovProduto.Codigo as Codigo, Produtos.NumRegisto as NumRegisto ");
                        sb.AppendLine(" from MovProduto ");
                        sb.AppendLine(" Inner Join Produtos on Produtos.Codigo=MovProduto.Codigo ");
                        sb.AppendLine(" Where ifnull(MovProduto.RegistoServer,0)=0 ");
                        sb.AppendLine(" UNION ");
                        sb.AppendLine(" Select distinct MovEncLin.Codigo as Codigo,Produtos.NumRegisto as NumRegisto ");
                        sb.AppendLine(" From MovEncLin ");
                        sb.AppendLine(" Inner Join Produtos on Produtos.Codigo=MovEncLin.Codigo ");
                        sb.AppendLine(" Where ifnull(MovEncLin.RegistoServer,0)=0 ");
                        sb.AppendLine(" Order by Produtos.NumRegisto ");

                        c1.CommandText = sb.ToString();
                        da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                        dt1 = new System.Data.DataTable();
                        da1.Fill(dt1);

                        if (dt1.Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow row in dt1.Rows)
                            {
                                string codigoPro = row["Codigo"].ToString();
                                System.Data.SqlClient.SqlCommand sc1 = new System.Data.SqlClient.SqlCommand();
                                sc1.CommandTimeout = MainMod.cmdTimeout;
                                sc1.CommandText = "Select Codigo from Produtos Where Codigo=@codigo";
                                sc1.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = codigoPro;
                                sc1.Connection = sql;
                                sc1.Transaction = str;
                                System.Data.SqlClient.SqlDataReader sq1 = sc1.ExecuteReader();
                                // The reader is closed before the next command. SqlClient refuses
                                // a new command on a connection that still has an open reader
                                // unless multiple active result sets are enabled.
                                bool existepro = sq1.Read();
                                sq1.Close();
                                if (existepro == false)
                                {
                                    nomesp.Add(codigoPro);
                                }
                            }
                        }
                        da1.Dispose();
                        c1.Dispose();
                        // When every referenced product already exists, nothing below runs.
                        // Otherwise the whole local product table is loaded in NumRegisto order
                        // and filtered against nomesp while writing.
                        if (nomesp.Count > 0)
                        {

                            c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                            c1.Transaction = tr;
                            c1.CommandText = "Select * from Produtos Order by NumRegisto";
                            da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                            dt1 = new System.Data.DataTable();
                            da1.Fill(dt1);
                            if (dt1.Rows.Count > 0)
                            {
                                // Local-only columns are dropped, including the image columns Img
                                // and ImgHi and PoeCaption, so they are neither mapped nor sent.
                                // Each removal tolerates a column the file does not have.
                                try { dt1.Columns.Remove("NumRegisto"); }
                                catch (Exception ex) { }
                                try { dt1.Columns.Remove("RegistoServer"); }
                                catch { }
                                try { dt1.Columns.Remove("Img"); }
                                catch { }
                                try { dt1.Columns.Remove("ImgHi"); }
                                catch { }
                                try { dt1.Columns.Remove("PoeCaption"); }
                                catch { }
                                System.Data.SqlClient.SqlBulkCopy bc1 = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                                foreach (object oc in dt1.Columns)
                                {
                                    bc1.ColumnMappings.Add(oc.ToString(), oc.ToString());
                                }
                                bc1.DestinationTableName = "Produtos";
                                foreach (System.Data.DataRow row in dt1.Rows)
                                {
                                    string codigoPro = row["Codigo"].ToString();
                                    if (nomesp.Contains(codigoPro))
                                    {
                                        System.Data.SqlClient.SqlCommand sc1 = new System.Data.SqlClient.SqlCommand();
                                        sc1.CommandTimeout = MainMod.cmdTimeout;
                                        sc1.CommandText = "Select Codigo from Produtos Where Codigo=@codigo";
                                        sc1.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = codigoPro;
                                        sc1.Connection = sql;
                                        sc1.Transaction = str;
                                        System.Data.SqlClient.SqlDataReader sq1 = sc1.ExecuteReader();
                                        bool existepro = sq1.Read();
                                        sq1.Close();
                                        // Existence is checked again on sql inside str just before
                                        // each write. That read sees rows this loop has already
                                        // written, so a code that appears twice in the local table
                                        // is sent once.
                                        if (existepro == false)
                                        {
                                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                                            dtr1[0] = row;
                                            bc1.WriteToServer(dtr1);
                                        }
                                    }
                                }
                            }
                            da1.Dispose();
                            c1.Dispose();
                        }

                        //Final de tratar produtos

                        #region clientes novos

                        // ver tipos movimento
                        List<string> tiposm = new List<string>();
                        // Movement types follow the product pattern. The query gathers the
                        // distinct Tipo values used by unsent MovCliente or MovEnc rows. Any that
                        // the server's TabTipoMov lacks are then copied from the local table with
                        // their codes unchanged, again rechecked before each single-row write.
                        c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        c1.Transaction = tr;
                        sb = new StringBuilder();
                        sb.AppendLine("Select Distinct MovCliente.Tipo as Tipo from MovCliente Where ifnull(MovCliente.RegistoServer,0)=0 ");
                        sb.AppendLine(" UNION ");
                        sb.AppendLine("Select Distinct MovEnc.Tipo as Tipo from MovEnc Where ifnull(MovEnc.RegistoServer,0)=0 ");

                        c1.CommandText = sb.ToString();
                        da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                        dt1 = new System.Data.DataTable();
                        da1.Fill(dt1);
                        if (dt1.Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow row in dt1.Rows)
                            {
                                string codTipo = row["Tipo"].ToString();
                                System.Data.SqlClient.SqlCommand sc1 = new System.Data.SqlClient.SqlCommand();
                                sc1.CommandTimeout = MainMod.cmdTimeout;
                                sc1.CommandText = "Select Codigo from TabTipoMov Where Codigo=@codigo";
                                sc1.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 3).Value = codTipo;
                                sc1.Connection = sql;
                                sc1.Transaction = str;
                                System.Data.SqlClient.SqlDataReader sq1 = sc1.ExecuteReader();
                                bool existe = sq1.Read();
                                sq1.Close();
                                if (existe == false)
                                {
                                    tiposm.Add(codTipo);
                                }
                            }
                        }
                        da1.Dispose();
                        c1.Dispose();
                        if (tiposm.Count > 0)
                        {

                            c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                            c1.Transaction = tr;
                            c1.CommandText = "Select * from TabTipoMov Order by NumRegisto";
                            da1 = new System.Data.SQLite.SQLiteDataAdapter(c1);
                            dt1 = new System.Data.DataTable();
                            da1.Fill(dt1);
                            if (dt1.Rows.Count > 0)
                            {
                                try { dt1.Columns.Remove("NumRegisto"); }
                                catch (Exception ex) { }
                                System.Data.SqlClient.SqlBulkCopy bc1 = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                                foreach (object oc in dt1.Columns)
                                {
                                    bc1.ColumnMappings.Add(oc.ToString(), oc.ToString());
                                }
                                bc1.DestinationTableName = "TabTipoMov";
                                foreach (System.Data.DataRow row in dt1.Rows)
                                {
                                    string codTipo = row["Codigo"].ToString();
                                    if (tiposm.Contains(codTipo))
                                    {
                                        System.Data.SqlClient.SqlCommand sc1 = new System.Data.SqlClient.SqlCommand();
                                        sc1.CommandTimeout = MainMod.cmdTimeout;
                                        sc1.CommandText = "Select Codigo from TabTipoMov Where Codigo=@codigo";
                                        sc1.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 3).Value = codTipo;
                                        sc1.Connection = sql;
                                        sc1.Transaction = str;
                                        System.Data.SqlClient.SqlDataReader sq1 = sc1.ExecuteReader();
                                        bool existe = sq1.Read();
                                        sq1.Close();
                                        if (existe == false)
                                        {
                                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                                            dtr1[0] = row;
                                            bc1.WriteToServer(dtr1);
                                        }
                                    }
                                }
                            }
                            da1.Dispose();
                            c1.Dispose();
                        }

                        //chaves
                        System.Data.DataTable dtchaves = new System.Data.DataTable();

                        // Builds the document keys of this upload. It takes Tipo, Numero and Ano
                        // of each unsent MovCliente row with that row's Modulo, and of each unsent
                        // MovEnc row with Modulo fixed to 'EC'.
                        c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        sb = new StringBuilder();
                        sb.Append("select Codigo,Tipo,Numero,Ano, Modulo from MovCliente Where ifnull(RegistoServer,0)=0");
                        sb.Append(" union ");
                        sb.Append("select Codigo,Tipo,Numero,Ano,'EC' as Modulo from MovEnc Where ifnull(RegistoServer,0)=0");
                        c1.CommandText = sb.ToString();
                        System.Data.SQLite.SQLiteDataAdapter da = new System.Data.SQLite.SQLiteDataAdapter(c1);
                        da.Fill(dtchaves);

                        System.Data.SqlClient.SqlCommand scInsChaves = new System.Data.SqlClient.SqlCommand();
                        scInsChaves.CommandTimeout = MainMod.cmdTimeout;
                        scInsChaves.Connection = sql;
                        scInsChaves.CommandText = "Insert Into ChavesAVVendedor (Tipo,Numero,Ano,Modulo,Identifica) VALUES (@Tipo,@Numero,@Ano,@Modulo,@Identifica)";
                        scInsChaves.Transaction = str;

                        // A fresh GUID string of 36 characters tags every key row of this upload
                        // in ChavesAVVendedor. All later server queries join on it to find exactly
                        // this upload's documents, and the tagged rows are deleted again before
                        // the commit.
                        string identifica = Guid.NewGuid().ToString();
                        foreach (System.Data.DataRow row in dtchaves.Rows)
                        {
                            scInsChaves.Parameters.Clear();
                            scInsChaves.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = row["Tipo"];
                            scInsChaves.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = row["Numero"];
                            scInsChaves.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = row["Ano"];
                            scInsChaves.Parameters.Add("@Modulo", System.Data.SqlDbType.VarChar, 2).Value = row["Modulo"];
                            scInsChaves.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                            scInsChaves.ExecuteNonQuery();
                        }

                        da.Dispose();
                        c1.Dispose();
                        // definir saldos

                        c1 = new System.Data.SQLite.SQLiteCommand(cnn);
                        // Runs before MovCliente is read for export, so exported documents carry
                        // an open balance equal to their total. Documents with Afecta 'S+' or 'S-'
                        // keep whatever SaldoDoc the device gave them.
                        c1.CommandText = "Update MovCliente Set SaldoDoc=TotalDoc Where ifnull(RegistoServer,0)=0 and Afecta<>'S+' and Afecta<>'S-' ";
                        c1.Transaction = tr;
                        c1.ExecuteNonQuery();
                        c1.Dispose();

                        #endregion

                        System.Data.DataTable dtpostal = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cintpostal = new System.Data.SQLite.SQLiteCommand();
                        cintpostal.Connection = cnn;
                        cintpostal.Transaction = tr;
                        cintpostal.CommandText = "Select * from TabPostal Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter dapostal = new System.Data.SQLite.SQLiteDataAdapter(cintpostal);
                        dapostal.Fill(dtpostal);
                        // From here on, each table's unsent rows are read from the SQLite file
                        // after the customer renames. They are handed to
                        // InsertDataTableToSQL_AVVendedor together with sql and str, the server
                        // transaction. Postal codes go first.
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtpostal, "TabPostal");
                        dapostal.Dispose();
                        cintpostal.Dispose();

                        System.Data.DataTable dtMovCliente = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cMovCliente = new System.Data.SQLite.SQLiteCommand();
                        cMovCliente.Connection = cnn;
                        cMovCliente.Transaction = tr;
                        // The renames above ran in tr on this same connection, so these rows
                        // already carry the server customer codes and the balances set just above.
                        cMovCliente.CommandText = "Select * from MovCliente Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter daMovCliente = new System.Data.SQLite.SQLiteDataAdapter(cMovCliente);
                        daMovCliente.Fill(dtMovCliente);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtMovCliente, "MovCliente");
                        daMovCliente.Dispose();
                        cMovCliente.Dispose();

                        System.Data.DataTable dtMovProduto = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cMovProduto = new System.Data.SQLite.SQLiteCommand();
                        cMovProduto.Connection = cnn;
                        cMovProduto.Transaction = tr;
                        // Movement lines are read and handed over in NumRegisto order, the order
                        // in which the device numbered them.
                        cMovProduto.CommandText = "Select MovProduto.* from MovProduto Where IFNull(MovProduto.RegistoServer,0)=0 Order By NumRegisto";
                        System.Data.SQLite.SQLiteDataAdapter daMovProduto = new System.Data.SQLite.SQLiteDataAdapter(cMovProduto);
                        daMovProduto.Fill(dtMovProduto);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtMovProduto, "MovProduto");
                        daMovProduto.Dispose();
                        cMovProduto.Dispose();

                        System.Data.DataTable dtMovProdutoOutrosDados = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cMovProdutoOutrosDados = new System.Data.SQLite.SQLiteCommand();
                        cMovProdutoOutrosDados.Connection = cnn;
                        cMovProdutoOutrosDados.Transaction = tr;
                        cMovProdutoOutrosDados.CommandText = "Select MovProdutoOutrosDados.* from MovProdutoOutrosDados Where IFNull(MovProdutoOutrosDados.RegistoServer,0)=0 Order By NumRegisto";
                        System.Data.SQLite.SQLiteDataAdapter daMovProdutoOutrosDados = new System.Data.SQLite.SQLiteDataAdapter(cMovProdutoOutrosDados);
                        daMovProdutoOutrosDados.Fill(dtMovProdutoOutrosDados);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtMovProdutoOutrosDados, "MovProdutoOutrosDados");
                        daMovProdutoOutrosDados.Dispose();
                        cMovProdutoOutrosDados.Dispose();

                        System.Data.DataTable dtdadostr = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cdadostr = new System.Data.SQLite.SQLiteCommand();
                        cdadostr.Connection = cnn;
                        cdadostr.Transaction = tr;
                        cdadostr.CommandText = "Select * from DadosTransporte Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter dadadostr = new System.Data.SQLite.SQLiteDataAdapter(cdadostr);
                        dadadostr.Fill(dtdadostr);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtdadostr, "DadosTransporte");
                        dadadostr.Dispose();
                        cdadostr.Dispose();

                        System.Data.DataTable dthg = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand chg = new System.Data.SQLite.SQLiteCommand();
                        chg.Connection = cnn;
                        chg.Transaction = tr;
                        chg.CommandText = "Select * from HistoricoGuias Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter dahg = new System.Data.SQLite.SQLiteDataAdapter(chg);
                        dahg.Fill(dthg);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dthg, "HistoricoGuias");
                        dahg.Dispose();
                        chg.Dispose();


                        System.Data.DataTable dtimpmp = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cimpmp = new System.Data.SQLite.SQLiteCommand();
                        cimpmp.Connection = cnn;
                        cimpmp.Transaction = tr;
                        cimpmp.CommandText = "Select * from ImpostosMovProduto Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter daimpmp = new System.Data.SQLite.SQLiteDataAdapter(cimpmp);
                        daimpmp.Fill(dtimpmp);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtimpmp, "ImpostosMovProduto");
                        daimpmp.Dispose();
                        cimpmp.Dispose();

                        System.Data.DataTable dtimpmt = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cimpmt = new System.Data.SQLite.SQLiteCommand();
                        cimpmt.Connection = cnn;
                        cimpmt.Transaction = tr;
                        cimpmt.CommandText = "Select * from ImpostosMovTerceiro Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter daimpmt = new System.Data.SQLite.SQLiteDataAdapter(cimpmt);
                        daimpmt.Fill(dtimpmt);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtimpmt, "ImpostosMovTerceiro");
                        daimpmt.Dispose();
                        cimpmt.Dispose();


                        System.Data.DataTable dtmovb = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cmovb = new System.Data.SQLite.SQLiteCommand();
                        cmovb.Connection = cnn;
                        cmovb.Transaction = tr;
                        cmovb.CommandText = "Select * from MovBanco Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter damovb = new System.Data.SQLite.SQLiteDataAdapter(cmovb);
                        damovb.Fill(dtmovb);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtmovb, "MovBanco");

                        damovb.Dispose();
                        cmovb.Dispose();

                        System.Data.DataTable dtmovc = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cmovc = new System.Data.SQLite.SQLiteCommand();
                        cmovc.Connection = cnn;
                        cmovc.Transaction = tr;
                        cmovc.CommandText = "Select * from MovCaixa Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter damovc = new System.Data.SQLite.SQLiteDataAdapter(cmovc);
                        damovc.Fill(dtmovc);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtmovc, "MovCaixa");

                        damovc.Dispose();
                        cmovc.Dispose();

                        System.Data.DataTable dtmove = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cmove = new System.Data.SQLite.SQLiteCommand();
                        cmove.Connection = cnn;
                        cmove.Transaction = tr;
                        cmove.CommandText = "Select * from MovEnc Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter damove = new System.Data.SQLite.SQLiteDataAdapter(cmove);
                        damove.Fill(dtmove);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtmove, "MovEnc");

                        damove.Dispose();
                        cmove.Dispose();

                        System.Data.DataTable dtmovel = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cmovel = new System.Data.SQLite.SQLiteCommand();
                        cmovel.Connection = cnn;
                        cmovel.Transaction = tr;
                        cmovel.CommandText = "Select * from MovEncLin Where IFNull(RegistoServer,0)=0 ";
                        System.Data.SQLite.SQLiteDataAdapter damovel = new System.Data.SQLite.SQLiteDataAdapter(cmovel);
                        damovel.Fill(dtmovel);
                        CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql, str, dtmovel, "MovEncLin");

                        damovel.Dispose();
                        cmovel.Dispose();

                        System.Data.DataTable dtmovtbc = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteCommand cmovtbc = new System.Data.SQLite.SQLiteCommand();
                        cmovtbc.Connection = cnn;
                        cmovtbc.Transaction = tr;
                        // Tbc_Movimentos is also read in NumRegisto order. It goes through
                        // InsertDataTableToSQL_AWVendedor, a different method from the one used
                        // for every other table here.
                        cmovtbc.CommandText = "Select * from Tbc_Movimentos Where IFNull(RegistoServer,0)=0  Order by NumRegisto";
                        System.Data.SQLite.SQLiteDataAdapter damovtbc = new System.Data.SQLite.SQLiteDataAdapter(cmovtbc);
                        damovtbc.Fill(dtmovtbc);
                        CSQLSQLite.InsertDataTableToSQL_AWVendedor(sql, str, dtmovtbc, "Tbc_Movimentos");

                        damovtbc.Dispose();
                        cmovtbc.Dispose();

                        // criar registo dos docs para assinaturas e preenche em MovCliente e MovEnc
                        System.Data.DataTable dtchaves1 = new System.Data.DataTable();
                        // First pass over this upload's customer documents. Each server MovCliente
                        // row whose Tipo, Numero and Ano match a key of this batch is returned
                        // with its movement type's GuiaTransp flag. A NULL VersaoApp is read as
                        // ''.
                        System.Data.SqlClient.SqlCommand scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;

                        StringBuilder sbchaves = new StringBuilder();
                        // CLIENTES

                        sbchaves.Append(" Select isnull(MovCliente.VersaoApp,'') as VersaoApp, ChavesAVVendedor.Modulo,ChavesAVVendedor.Tipo,ChavesAVVendedor.Numero,ChavesAVVendedor.Ano, TabTipoMov.GuiaTransp from MovCliente with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovCliente.Tipo and ChavesAVVendedor.Numero=MovCliente.Numero and ChavesAVVendedor.Ano=MovCliente.Ano ");
                        sbchaves.Append(" Inner Join TabTipoMov with (nolock) on TabTipoMov.Codigo = MovCliente.Tipo ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica ");

                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        System.Data.SqlClient.SqlDataAdapter dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            string modulo = row["Modulo"].ToString();
                            string versaoApp = row["VersaoApp"].ToString();
                            int guiaTransporte = MainMod.drint(row["GuiaTransp"]);

                            // GeraHashElsif_ receives the server connection and transaction, the
                            // assembly value given by the caller and the document key. For
                            // customer documents the type's GuiaTransp flag is passed on.
                            CVerba.GeraHashElsif_(sql, str, assembly, modulo, tipo, numero, ano, true, versaoApp, guiaTransporte, false);

                            //hash registo campos

                            System.Data.SqlClient.SqlCommand squpd = new System.Data.SqlClient.SqlCommand();
                            squpd.Connection = sql;
                            squpd.Transaction = str;
                            squpd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            squpd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            squpd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            // Registo is then overwritten with HashRegisto_Gera. Its inputs are
                            // the key, the app version and the ContribuinteEmpresa read from
                            // ParamGeral, which is '' when that table had no row.
                            squpd.Parameters.Add("@reg", System.Data.SqlDbType.Text).Value = CVerba.HashRegisto_Gera(tipo, numero, ano, versaoApp, ContribuinteEmpresa);
                            squpd.CommandText = "Update MovCliente set Registo=@reg Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                            squpd.ExecuteNonQuery();
                            squpd.Dispose();

                            // GuardaContraChave runs only for customer documents. The MovEnc pass
                            // below has no such call.
                            MainMod.GuardaContraChave(sql, str, tipo, numero, ano);
                        }

                        dachaves.Dispose();
                        scchaves.Dispose();

                        // APENAS EM CONSIGNAÇÕES E GR'S

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;

                        sbchaves = new StringBuilder();

                        // Second pass, for MovEnc documents of the batch. There is no join to
                        // TabTipoMov here.
                        sbchaves.Append(" Select isnull(MovEnc.VersaoApp,'') as VersaoApp, ChavesAVVendedor.Modulo,ChavesAVVendedor.Tipo,ChavesAVVendedor.Numero,ChavesAVVendedor.Ano from MovEnc with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovEnc.Tipo and ChavesAVVendedor.Numero=MovEnc.Numero and ChavesAVVendedor.Ano=MovEnc.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica ");

                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            string modulo = row["Modulo"].ToString();
                            string versaoApp = row["VersaoApp"].ToString();

                            // For MovEnc documents GeraHashElsif_ always receives 0 for the
                            // transport-guide argument.
                            CVerba.GeraHashElsif_(sql, str, assembly, modulo, tipo, numero, ano, true, versaoApp, 0, false);
                            System.Data.SqlClient.SqlCommand squpd = new System.Data.SqlClient.SqlCommand();
                            squpd.Connection = sql;
                            squpd.Transaction = str;
                            squpd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            squpd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            squpd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            squpd.Parameters.Add("@reg", System.Data.SqlDbType.Text).Value = CVerba.HashRegisto_Gera(tipo, numero, ano, versaoApp, ContribuinteEmpresa);
                            squpd.CommandText = "Update MovEnc set Registo=@reg Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                            squpd.ExecuteNonQuery();
                            squpd.Dispose();

                        }

                        dachaves.Dispose();
                        scchaves.Dispose();


                        // *MovCliente

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        // Cancelled documents (Estado 'A') of this batch are handled per table in
                        // two steps. First the full row is copied to the matching Log_ table, then
                        // the live row is blanked. The copy comes first so the log keeps the
                        // values as they were before blanking.
                        sbchaves.Append("Select MovCliente.* from MovCliente with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovCliente.Tipo and ChavesAVVendedor.Numero=MovCliente.Numero and ChavesAVVendedor.Ano=MovCliente.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovCliente.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        // NumRegisto is dropped, so the log row takes no NumRegisto from the live
                        // row. Every other column maps by name to Log_MovCliente.
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovCliente";

                        // GetListaCamposZerar_Eliminacao runs on sql1. Its text is placed verbatim
                        // into the SET clause ahead of the fixed assignments, so it has to be a
                        // comma-separated list of assignments.
                        string zeracampos = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovCliente", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            // For MovCliente the blanking also writes 'Doc. Anulado' into both
                            // observation fields and sets Afecta to 'NA'. The update covers every
                            // row sharing the key.
                            scupdanu.CommandText = string.Format("Update MovCliente set ObservaExt='Doc. Anulado', Observa='Doc. Anulado', {0}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos);
                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();
                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *MovProduto

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select MovProduto.* from MovProduto with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovProduto.Tipo and ChavesAVVendedor.Numero=MovProduto.Numero and ChavesAVVendedor.Ano=MovProduto.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovProduto.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovProduto";
                        string zeracampos2 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovProduto", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            // row["identifica"] is the line's own column, not the batch GUID.
                            // MovProduto lines are matched on it as well as on the key, so each
                            // update blanks only the line that was just logged.
                            string identificaa = row["identifica"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            // Besides the listed fields, Caixa and the three Afecta flags are set
                            // to 'NA'.
                            scupdanu.CommandText = string.Format("Update MovProduto set {0}, Caixa='NA', AfectaCli='NA', AfectaFor='NA', AfectaStk='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano and identifica=@identifica", zeracampos2);
                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identificaa;
                            scupdanu.ExecuteNonQuery();

                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *HistoricoGuias

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select HistoricoGuias.* from HistoricoGuias with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=HistoricoGuias.Tipo and ChavesAVVendedor.Numero=HistoricoGuias.Numero and ChavesAVVendedor.Ano=HistoricoGuias.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and HistoricoGuias.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_HistoricoGuias";
                        // HistoricoGuias follows the MovProduto pattern: log each cancelled line,
                        // then blank it by key plus its own identifica, setting the same four
                        // flags to 'NA'.
                        string zeracampos3 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "HistoricoGuias", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            string identificaa = row["identifica"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update HistoricoGuias set {0}, Caixa='NA', AfectaCli='NA', AfectaFor='NA', AfectaStk='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano and identifica=@identifica", zeracampos3);
                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identificaa;
                            scupdanu.ExecuteNonQuery();

                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *ImpostosMovProduto


                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select ImpostosMovProduto.* from ImpostosMovProduto with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=ImpostosMovProduto.Tipo and ChavesAVVendedor.Numero=ImpostosMovProduto.Numero and ChavesAVVendedor.Ano=ImpostosMovProduto.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and ImpostosMovProduto.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_ImpostosMovProduto";
                        // ImpostosMovProduto rows are logged one by one but blanked by key alone.
                        // With three tax rows for one cancelled document the same update runs
                        // three times, and each run touches all three rows.
                        string zeracampos4 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "ImpostosMovProduto", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update ImpostosMovProduto set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos4);

                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();

                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *ImpostosMovTerceiro

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select ImpostosMovTerceiro.* from ImpostosMovTerceiro with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=ImpostosMovTerceiro.Tipo and ChavesAVVendedor.Numero=ImpostosMovTerceiro.Numero and ChavesAVVendedor.Ano=ImpostosMovTerceiro.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and ImpostosMovTerceiro.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_ImpostosMovTerceiro";
                        // ImpostosMovTerceiro is handled like ImpostosMovProduto: one log row per
                        // tax row, blanked by key alone, with no extra flags.
                        string zeracampos5 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "ImpostosMovTerceiro", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update ImpostosMovTerceiro set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos5);
                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();
                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *MovEnc

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select MovEnc.* from MovEnc with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovEnc.Tipo and ChavesAVVendedor.Numero=MovEnc.Numero and ChavesAVVendedor.Ano=MovEnc.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovEnc.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovEnc";
                        // MovEnc cancellations are logged and then blanked by key with no further
                        // fixed assignments.
                        string zeracampos6 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovEnc", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update MovEnc set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos6);
                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();

                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *MovEncLin

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select MovEncLin.* from MovEncLin with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovEncLin.Tipo and ChavesAVVendedor.Numero=MovEncLin.Numero and ChavesAVVendedor.Ano=MovEncLin.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovEncLin.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovEncLin";
                        // MovEncLin passes "Sinal;" as the third argument, the only call here with
                        // a non-empty value. Every other table passes ''.
                        string zeracampos7 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovEncLin", "Sinal;");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            string identificaa = row["identifica"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update MovEncLin set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano and identifica=@identifica", zeracampos7);

                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identificaa;
                            scupdanu.ExecuteNonQuery();
                        }
                        dachaves.Dispose();
                        scchaves.Dispose();

                        // *MovCaixa

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select MovCaixa.* from MovCaixa with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovCaixa.Tipo and ChavesAVVendedor.Numero=MovCaixa.Numero and ChavesAVVendedor.Ano=MovCaixa.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovCaixa.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovCaixa";
                        string zeracampos8 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovCaixa", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            // MovCaixa adds Afecta 'NA' to the blanked fields, and MovBanco below
                            // does the same.
                            scupdanu.CommandText = string.Format("Update MovCaixa set {0}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos8);

                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();

                        }
                        dachaves.Dispose();
                        scchaves.Dispose();
                        //*MovBanco

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        sbchaves.Append("Select MovBanco.* from MovBanco with(nolock) ");
                        sbchaves.Append(" Inner Join ChavesAVVendedor with(nolock) on ChavesAVVendedor.Tipo=MovBanco.Tipo and ChavesAVVendedor.Numero=MovBanco.Numero and ChavesAVVendedor.Ano=MovBanco.Ano ");
                        sbchaves.Append(" Where ChavesAVVendedor.Identifica=@identifica and MovBanco.Estado='A' ");
                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        try { dtchaves1.Columns.Remove("NumRegisto"); }
                        catch (Exception ex) { }
                        bc = new System.Data.SqlClient.SqlBulkCopy(sql, System.Data.SqlClient.SqlBulkCopyOptions.Default, str);
                        foreach (object oc in dtchaves1.Columns)
                        {
                            bc.ColumnMappings.Add(oc.ToString(), oc.ToString());
                        }
                        bc.DestinationTableName = "Log_MovBanco";
                        string zeracampos9 = CVerba.GetListaCamposZerar_Eliminacao(sql1, "MovBanco", "");
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            System.Data.DataRow[] dtr1 = new System.Data.DataRow[1];
                            dtr1[0] = row;
                            bc.WriteToServer(dtr1);
                            System.Data.SqlClient.SqlCommand scupdanu = new System.Data.SqlClient.SqlCommand();
                            scupdanu.CommandTimeout = MainMod.cmdTimeout;
                            scupdanu.Connection = sql;
                            scupdanu.Transaction = str;
                            scupdanu.CommandText = string.Format("Update MovBanco set {0}, Afecta='NA' Where Tipo=@tipo and Numero=@numero and Ano=@ano", zeracampos9);

                            scupdanu.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                            scupdanu.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
                            scupdanu.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
                            scupdanu.ExecuteNonQuery();
                        }
                        dachaves.Dispose();
                        scchaves.Dispose();


                        // Validar os documentos assinados

                        dtchaves1 = new System.Data.DataTable();
                        scchaves = new System.Data.SqlClient.SqlCommand();
                        scchaves.CommandTimeout = MainMod.cmdTimeout;
                        scchaves.Connection = sql;
                        scchaves.Transaction = str;
                        sbchaves = new StringBuilder();
                        // Runs GeraHashElsif_ again for the cancelled documents of both tables
                        // after their fields have been blanked. Here MovEnc rows also get Modulo
                        // and GuiaTransp from TabTipoMov. UNION removes repeated keys.
                        sbchaves.AppendLine("Select 'MovCliente' as Tabela, MovCliente.Tipo, MovCliente.Numero, MovCliente.Ano, MovCliente.VersaoApp, TabTipoMov.Modulo, TabTipoMov.GuiaTransp ");
                        sbchaves.AppendLine("from MovCliente ");
                        sbchaves.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovCliente.Tipo ");
                        sbchaves.AppendLine("Inner Join ChavesAVVendedor on ChavesAVVendedor.Tipo = MovCliente.Tipo and ChavesAVVendedor.Numero = MovCliente.Numero and ChavesAVVendedor.Ano = MovCliente.Ano  ");
                        sbchaves.AppendLine("Where ChavesAVVendedor.Identifica = @Identifica ");
                        sbchaves.AppendLine("and MovCliente.Estado='A' ");
                        sbchaves.AppendLine("Union ");
                        sbchaves.AppendLine("Select 'MovEnc' as Tabela, MovEnc.Tipo, MovEnc.Numero, MovEnc.Ano, MovEnc.VersaoApp, TabTipoMov.Modulo, TabTipoMov.GuiaTransp ");
                        sbchaves.AppendLine("from MovEnc ");
                        sbchaves.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovEnc.Tipo");
                        sbchaves.AppendLine("Inner Join ChavesAVVendedor on ChavesAVVendedor.Tipo = MovEnc.Tipo and ChavesAVVendedor.Numero = MovEnc.Numero and ChavesAVVendedor.Ano = MovEnc.Ano ");
                        sbchaves.AppendLine("Where ChavesAVVendedor.Identifica = @Identifica");
                        sbchaves.AppendLine("and MovEnc.Estado='A'");

                        scchaves.CommandText = sbchaves.ToString();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        dachaves = new System.Data.SqlClient.SqlDataAdapter(scchaves);
                        dachaves.Fill(dtchaves1);
                        foreach (System.Data.DataRow row in dtchaves1.Rows)
                        {
                            string tipo = row["Tipo"].ToString();
                            string numero = row["Numero"].ToString();
                            string ano = row["Ano"].ToString();
                            string modulo = row["Modulo"].ToString();
                            int guiaTransporte = MainMod.drint(row["GuiaTransp"]);
                            string versaoApp = row["VersaoApp"].ToString();
                            string nTabela = row["Tabela"].ToString();
                            CVerba.GeraHashElsif_(sql, str, assembly, modulo, tipo, numero, ano, true, versaoApp, guiaTransporte, false);
                        }
                        scchaves.Parameters.Clear();
                        scchaves.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                        // Removes this upload's keys while str is still open. After the commit no
                        // ChavesAVVendedor row of this batch remains, and after a rollback their
                        // insert is undone as well.
                        scchaves.CommandText = " Delete from ChavesAVVendedor Where Identifica=@identifica ";
                        scchaves.ExecuteNonQuery();

                        // RGPD dos clientes
                        System.Data.SQLite.SQLiteCommand cRGPD = new System.Data.SQLite.SQLiteCommand();
                        cRGPD.Connection = cnn;
                        cRGPD.Transaction = tr;
                        System.Data.SqlClient.SqlCommand sRGPD = new System.Data.SqlClient.SqlCommand();
                        sRGPD.CommandTimeout = MainMod.cmdTimeout;
                        sRGPD.Connection = sql;
                        sRGPD.Transaction = str;
                        sRGPD.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 10);
                        sRGPD.Parameters.Add("@RGPD", System.Data.SqlDbType.SmallInt);
                        // Pushes customer consent values. Each local customer with a non-zero RGPD
                        // is looked up on the server by code. The local read runs in tr after the
                        // renames, so its codes are the server's.
                        cRGPD.CommandText = "Select Codigo, RGPD from Clientes Where RGPD <> 0";
                        System.Data.SQLite.SQLiteDataReader drRGPD = cRGPD.ExecuteReader();
                        while (drRGPD.Read())
                        {
                            sRGPD.Parameters["@Codigo"].Value = drRGPD["Codigo"].ToString();
                            sRGPD.Parameters["@RGPD"].Value = 0;
                            sRGPD.CommandText = "Select RGPD from Clientes Where Codigo=@Codigo and RGPD=0";
                            // -100 stays in place when the lookup throws or finds no row. In that case
                            // the server row is not touched.
                            int rgpdServidor = -100;
                            try
                            {
                                rgpdServidor = MainMod.drint(sRGPD.ExecuteScalar() ?? -100);
                            }
                            catch (Exception)
                            {
                            }
                            // Only a server row whose RGPD is currently 0 is updated to the local
                            // value. A server customer that already has a non-zero RGPD is never
                            // overwritten, and a local 0 is never sent.
                            if (rgpdServidor == 0)
                            {
                                sRGPD.Parameters["@RGPD"].Value = MainMod.drint(drRGPD["RGPD"]);
                                sRGPD.CommandText = "Update Clientes Set RGPD=@RGPD Where Codigo=@Codigo";
                                sRGPD.ExecuteNonQuery();
                            }
                        }
                        drRGPD.Close();
                        drRGPD.Dispose();
                        cRGPD.Dispose();

                        System.Data.SqlClient.SqlCommand scATCUD = new System.Data.SqlClient.SqlCommand();
                        scATCUD.Connection = sql;
                        scATCUD.Transaction = str;
                        // Applies to every server row with a NULL ATCUD, not only this upload's:
                        // MovCliente, MovEnc and both Log_ copies get '' instead.
                        scATCUD.CommandText = "Update MovCliente Set ATCUD='' Where ATCUD Is Null";
                        scATCUD.ExecuteNonQuery();
                        scATCUD.CommandText = "Update Log_MovCliente Set ATCUD='' Where ATCUD Is Null";
                        scATCUD.ExecuteNonQuery();
                        scATCUD.CommandText = "Update MovEnc Set ATCUD='' Where ATCUD Is Null";
                        scATCUD.ExecuteNonQuery();
                        scATCUD.CommandText = "Update Log_MovEnc Set ATCUD='' Where ATCUD Is Null";
                        scATCUD.ExecuteNonQuery();

                        dachaves.Dispose();
                        scchaves.Dispose();
                        //FINALIZAR
                        str.Commit();
                        // The server commit comes just before the local one. Every step after this
                        // line works outside both transactions.
                        tr.Commit();

                        // Copia Dados da tabela "ECU4_EPagamentos_Transactions"
                        System.Data.SQLite.SQLiteCommand c_ECU4Transactions = new System.Data.SQLite.SQLiteCommand();
                        c_ECU4Transactions.Connection = cnn;
                        // Links the rows of ECU4_EPagamentos_Transactions on the server to
                        // documents, outside any transaction. A server row receives Tipo, Numero
                        // and Ano only while all three are still blank, so a transaction that is
                        // already linked is never relinked.
                        c_ECU4Transactions.CommandText = "Select * from ECU4_EPagamentos_Transactions Order By NumRegisto";
                        System.Data.DataTable dt_ECU4Transactions = new System.Data.DataTable();
                        System.Data.SQLite.SQLiteDataAdapter da_ECU4Transactions = new System.Data.SQLite.SQLiteDataAdapter(c_ECU4Transactions);
                        da_ECU4Transactions.Fill(dt_ECU4Transactions);

                        System.Data.SqlClient.SqlCommand s_upd = new System.Data.SqlClient.SqlCommand();
                        s_upd.Connection = sql;

                        s_upd.CommandText = "Update ECU4_EPagamentos_Transactions set Tipo=@tipo, Numero=@numero, Ano=@ano Where TransactionID=@transactionid and len(isnull(Tipo,''))=0 and len(isnull(Numero,''))=0 and len(isnull(Ano,''))=0";
                        s_upd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3);
                        s_upd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8);
                        s_upd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4);
                        s_upd.Parameters.Add("@transactionid", System.Data.SqlDbType.VarChar, 50);

                        foreach (System.Data.DataRow dr in dt_ECU4Transactions.Rows)
                        {
                            string transactionID = dr["transactionID"].ToString();
                            string tipo = dr["Tipo"].ToString();
                            string numero = dr["Numero"].ToString();
                            string ano = dr["Ano"].ToString();

                            s_upd.Parameters["@tipo"].Value = tipo;
                            s_upd.Parameters["@numero"].Value = numero;
                            s_upd.Parameters["@ano"].Value = ano;
                            s_upd.Parameters["@transactionid"].Value = transactionID;
                            // Local rows with a blank transaction id or a blank Tipo are skipped;
                            // their parameter values are set but never executed.
                            if (transactionID.Trim().Length > 0)
                            {
                                if (tipo.Trim().Length > 0)
                                {
                                    s_upd.ExecuteNonQuery();
                                }
                            }
                        }
                        s_upd.Dispose();
                        c_ECU4Transactions.Dispose();

                        #region novos recibos
                        //enviar só os recibos com estado não A
                        System.Data.SqlClient.SqlConnection sql2 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));

                        // Receipts use their own connection sql2 and a separate server transaction
                        // per receipt. A receipt that fails is rolled back alone, while the main
                        // export, already committed, stays in place.
                        System.Data.SqlClient.SqlTransaction tr2 = null;

                        try
                        {
                            sql2.Open();

                            sb = new StringBuilder();
                            // Yields one row per receipt header (Tipo0, Num0, Ano0, Data0,
                            // Utilizador) among unsent allocation lines that are not cancelled, in
                            // NumRegisto order.
                            sb.Append("Select distinct Tipo0,Num0,Ano0,Data0, Utilizador from Atribui Where ifnull(RegistoServer,0)=0 and ifnull(estado,'')<>'A' order by NumRegisto");
                            System.Data.SQLite.SQLiteCommand c2 = new System.Data.SQLite.SQLiteCommand();
                            c2.Connection = cnn;
                            c2.CommandText = sb.ToString();
                            System.Data.DataTable dt2 = new System.Data.DataTable();
                            System.Data.SQLite.SQLiteDataAdapter da2 = new System.Data.SQLite.SQLiteDataAdapter(c2);
                            da2.Fill(dt2);
                            foreach (System.Data.DataRow row in dt2.Rows)
                            {
                                string tipo0 = row["Tipo0"].ToString();
                                string num0 = row["Num0"].ToString();
                                string ano0 = row["Ano0"].ToString();
                                string data0 = row["Data0"].ToString();
                                string utilizador = row["Utilizador"].ToString();


                                sb = new StringBuilder();
                                // Loads every non-cancelled allocation line of this receipt,
                                // ordered by target document, with no filter on RegistoServer.
                                sb.Append("Select * from Atribui Where Tipo0=@tipo0 and num0=@num0 and Ano0=@ano0 and Data0=@data0 and ifnull(Estado,'')<>'A' Order by Tipo1,Num1,Ano1,Data1");
                                c2.Dispose();
                                c2 = new System.Data.SQLite.SQLiteCommand();
                                c2.Connection = cnn;
                                c2.CommandText = sb.ToString();
                                c2.Parameters.Clear();
                                c2.Parameters.Add("@tipo0", System.Data.DbType.String).Value = tipo0;
                                c2.Parameters.Add("@num0", System.Data.DbType.String).Value = num0;
                                c2.Parameters.Add("@ano0", System.Data.DbType.String).Value = ano0;
                                c2.Parameters.Add("@data0", System.Data.DbType.String).Value = data0;
                                System.Data.DataTable dt3 = new System.Data.DataTable();
                                da2 = new System.Data.SQLite.SQLiteDataAdapter(c2);
                                da2.Fill(dt3);
                                // A new tr2 starts for each receipt. It is committed or rolled
                                // back at the end of the same iteration, before the next receipt
                                // begins.
                                tr2 = sql2.BeginTransaction();
                                System.Data.SqlClient.SqlCommand sql4 = new System.Data.SqlClient.SqlCommand();
                                sql4.CommandTimeout = MainMod.cmdTimeout;
                                sql4.Connection = sql2;
                                sql4.Transaction = tr2;
                                // continuar stays true only when every target was locked and every
                                // line allocated without error. It decides between commit and
                                // rollback below.
                                bool continuar = true;
                                foreach (System.Data.DataRow row3 in dt3.Rows)
                                {
                                    string tipo1 = row3["Tipo1"].ToString();
                                    string num1 = row3["Num1"].ToString();
                                    string ano1 = row3["Ano1"].ToString();

                                    // Every target document is locked through sql4 before any
                                    // change is made. If one cannot be locked, the receipt is
                                    // skipped with a message, and nothing has been written for it
                                    // yet.
                                    if (CVerba.LockDocsMovCliente(sql4, tipo1, num1, ano1) == false)
                                    {
                                        sbAtrib.AppendFormat("Impossível obter exclusividade do documento {0} {1}/{2};", tipo1, ano1, num1);
                                        continuar = false;
                                        break;
                                    }
                                }

                                if (continuar == true)
                                {
                                    foreach (System.Data.DataRow row3 in dt3.Rows)
                                    {
                                        string tipo1 = row3["Tipo1"].ToString();
                                        string num1 = row3["Num1"].ToString();
                                        string ano1 = row3["Ano1"].ToString();
                                        string data1 = "";
                                        decimal avalor = MainMod.drdecimal(row3["Avalor"]);
                                        string terceiro = row3["Terceiro"].ToString();

                                        // CheckCabimentoAtribuicao decides whether the amount fits
                                        // and fills data1 through ref. A result of 0 means go
                                        // ahead. Codes -2, 2 and 4 produce the messages below. Any
                                        // other non-zero code also stops the receipt, but with no
                                        // message.
                                        int erroatr = CVerba.CheckCabimentoAtribuicao(sql4, tipo0, num0, ano0, tipo1, num1, ano1, avalor, ref data1);


                                        if (erroatr == 0)  //Pagamento
                                        {
                                            try
                                            {
                                                // On 0 the allocation row is inserted with CliFor
                                                // 'C', DocManual 0 and an empty Identifica, and with
                                                // the device's DataSys kept as is.
                                                sql4.CommandText = "INSERT INTO atribui (Tipo0, Ano0, Num0, Data0, Tipo1, Ano1, Num1, Data1, Avalor, CliFor, Terceiro, Utilizador, DataSys, DocManual, Identifica) VALUES " +
                                                    "( @Tipo0, @Ano0, @Num0, @Data0, @Tipo1, @Ano1, @Num1, @Data1, @Avalor, @CliFor, @Terceiro, @Utilizador, @DataSys, @DocManual, @Identifica)";
                                                sql4.Parameters.Clear();
                                                sql4.Parameters.Add("@Tipo0", System.Data.SqlDbType.VarChar, 3).Value = tipo0;
                                                sql4.Parameters.Add("@Ano0", System.Data.SqlDbType.VarChar, 4).Value = ano0;
                                                sql4.Parameters.Add("@Num0", System.Data.SqlDbType.VarChar, 8).Value = num0;
                                                sql4.Parameters.Add("@Data0", System.Data.SqlDbType.VarChar, 10).Value = data0;
                                                sql4.Parameters.Add("@Tipo1", System.Data.SqlDbType.VarChar, 3).Value = tipo1;
                                                sql4.Parameters.Add("@Ano1", System.Data.SqlDbType.VarChar, 4).Value = ano1;
                                                sql4.Parameters.Add("@Num1", System.Data.SqlDbType.VarChar, 8).Value = num1;
                                                sql4.Parameters.Add("@Data1", System.Data.SqlDbType.VarChar, 10).Value = data1;
                                                sql4.Parameters.Add("@Avalor", System.Data.SqlDbType.Money).Value = avalor;
                                                sql4.Parameters.Add("@CliFor", System.Data.SqlDbType.VarChar, 1).Value = "C";
                                                sql4.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = terceiro;
                                                sql4.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;
                                                sql4.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = row3["DataSys"];
                                                sql4.Parameters.Add("@DocManual", System.Data.SqlDbType.SmallInt).Value = 0;
                                                sql4.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = "";
                                                sql4.ExecuteNonQuery();

                                                // The amount comes off the open balance of the
                                                // target document here and of the receipt in the
                                                // next update. With avalor 30, a target balance of
                                                // 100 and a receipt balance of 50, they become 70
                                                // and 20.
                                                sql4.CommandText = "Update MovCliente Set SaldoDoc=SaldoDoc-@avalor Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                                                sql4.Parameters.Clear();
                                                sql4.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo1;
                                                sql4.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano1;
                                                sql4.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = num1;
                                                sql4.Parameters.Add("@avalor", System.Data.SqlDbType.Money).Value = avalor;
                                                sql4.ExecuteNonQuery();

                                                sql4.CommandText = "Update MovCliente Set SaldoDoc=SaldoDoc-@avalor Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                                                sql4.Parameters.Clear();
                                                sql4.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo0;
                                                sql4.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano0;
                                                sql4.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = num0;
                                                sql4.Parameters.Add("@avalor", System.Data.SqlDbType.Money).Value = avalor;
                                                sql4.ExecuteNonQuery();


                                            }
                                            catch (Exception ex)
                                            {
                                                // A database error here ends the receipt without a
                                                // message. With continuar false, tr2 is rolled back,
                                                // which undoes the lines already inserted for this
                                                // receipt.
                                                continuar = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (erroatr == -2)
                                            {
                                                sbAtrib.AppendFormat("Recibo {0} {1}/{2} sem saldo suficiente para atribuir ao documento {3} {4}/{5};", tipo0, ano0, num0, tipo1, ano1, num1);
                                            }
                                            if (erroatr == 2)
                                            {
                                                sbAtrib.AppendFormat("Documento {0} {1}/{2} sem saldo suficiente para atribuir ao documento {3} {4}/{5};", tipo1, ano1, num1, tipo0, ano0, num0);
                                            }
                                            if (erroatr == 4)
                                            {
                                                sbAtrib.AppendFormat("Documento {0} {1}/{2} inserido em Recibo Aberto (Verba) , documento {3} {4}/{5} ;", tipo1, ano1, num1, tipo0, ano0, num0);
                                            }
                                            // Any non-zero code ends the receipt, and lines
                                            // already allocated in this iteration roll back with
                                            // tr2. Take a receipt with three lines whose second
                                            // returns -2: nothing of the first line survives, and
                                            // one 'sem saldo' message is recorded.
                                            continuar = false;
                                            break;
                                        }
                                    }


                                    if (continuar == true)
                                    {
                                        System.Data.SQLite.SQLiteCommand c3 = new System.Data.SQLite.SQLiteCommand();
                                        c3.Connection = cnn;
                                        // LinRec and AtribuiPP are copied only when the uploaded
                                        // file contains those tables, which is checked through
                                        // sqlite_master. Files without them still import their
                                        // receipts.
                                        c3.CommandText = "Select Count(*)  from sqlite_master where name='LinRec'";
                                        int existe = MainMod.drint(c3.ExecuteScalar());
                                        c3.Dispose();
                                        if (existe > 0)
                                        {
                                            System.Data.DataTable dtlinrec = new System.Data.DataTable();
                                            System.Data.SQLite.SQLiteCommand cinlirec = new System.Data.SQLite.SQLiteCommand();
                                            cinlirec.Connection = cnn;
                                            // Only this receipt's unsent LinRec rows are copied.
                                            // They go inside tr2, so they commit or roll back with
                                            // its allocations.
                                            cinlirec.CommandText = "Select * from LinRec Where TipoRec=@tiporec and NumRec=@numrec and AnoRec=@anorec and  IFNull(RegistoServer,0)=0 ";
                                            cinlirec.Parameters.Add("@tiporec", System.Data.DbType.String).Value = tipo0;
                                            cinlirec.Parameters.Add("@numrec", System.Data.DbType.String).Value = num0;
                                            cinlirec.Parameters.Add("@anorec", System.Data.DbType.String).Value = ano0;
                                            System.Data.SQLite.SQLiteDataAdapter dalinrec = new System.Data.SQLite.SQLiteDataAdapter(cinlirec);
                                            dalinrec.Fill(dtlinrec);
                                            CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql2, tr2, dtlinrec, "LinRec");
                                            dalinrec.Dispose();
                                            cinlirec.Dispose();
                                        }
                                        c3 = new System.Data.SQLite.SQLiteCommand();
                                        c3.Connection = cnn;
                                        c3.CommandText = "Select Count(*)  from sqlite_master where name='AtribuiPP'";
                                        existe = MainMod.drint(c3.ExecuteScalar());
                                        c3.Dispose();
                                        if (existe > 0)
                                        {
                                            System.Data.DataTable dtatribuipp = new System.Data.DataTable();
                                            System.Data.SQLite.SQLiteCommand cinatribuipp = new System.Data.SQLite.SQLiteCommand();
                                            cinatribuipp.Connection = cnn;
                                            // AtribuiPP rows are matched by their Rec_ key columns
                                            // to this receipt and copied inside tr2 in the same
                                            // way.
                                            cinatribuipp.CommandText = "Select * from AtribuiPP Where Rec_Tipo=@rectipo and Rec_Num=@recnum and Rec_Ano=@recano and IFNull(RegistoServer,0)=0 ";
                                            cinatribuipp.Parameters.Add("@rectipo", System.Data.DbType.String).Value = tipo0;
                                            cinatribuipp.Parameters.Add("@recnum", System.Data.DbType.String).Value = num0;
                                            cinatribuipp.Parameters.Add("@recano", System.Data.DbType.String).Value = ano0;
                                            System.Data.SQLite.SQLiteDataAdapter daatribuipp = new System.Data.SQLite.SQLiteDataAdapter(cinatribuipp);
                                            daatribuipp.Fill(dtatribuipp);
                                            CSQLSQLite.InsertDataTableToSQL_AVVendedor(sql2, tr2, dtatribuipp, "AtribuiPP");
                                            daatribuipp.Dispose();
                                            cinatribuipp.Dispose();
                                        }

                                    }
                                }

                                // Each receipt is committed on its own. A rollback here leaves
                                // earlier receipts committed and the loop moves on to the next
                                // receipt.
                                if (continuar == true)
                                {
                                    tr2.Commit();
                                }
                                else
                                {
                                    tr2.Rollback();
                                }



                            }
                            da2.Dispose();
                            c2.Dispose();
                            sql2.Close();
                            sql2.Dispose();


                        }
                        catch (System.Exception ex2)
                        {
                            // An exception in the receipt stage is recorded in sbAtrib and ends
                            // the remaining receipts, while receipts committed earlier stay
                            // committed. The current tr2 is rolled back while the connection is
                            // still open.
                            sbAtrib.AppendFormat("{0};", ex2.Message);
                            if (sql2 != null)
                            {
                                if (sql2.State == System.Data.ConnectionState.Open)
                                {
                                    try {if (tr2 != null) {tr2.Rollback();}}
                                    catch { }
                                    sql2.Close();
                                    sql2.Dispose();
                                }
                            }
                        }

                        #endregion

                    }
                    catch (System.Exception ex2)
                    {
                        // Each rollback has its own catch, so a failure of one does not prevent
                        // the other.
                        try
                        {
                            tr.Rollback();
                        }
                        catch
                        { }

                        try
                        {
                            str.Rollback();
                            // sbCA is emptied only when the server rollback succeeds, since only
                            // then were the renamed customers not saved.
                            sbCA.Length = 0;
                        }
                        catch
                        { }
                        // The failure message is returned without the "exp_" prefix. It is
                        // replaced below only if renumbered customers were already committed.
                        resultado = ex2.Message;
                    }

                    // Reached after success and failure alike. All three connections are closed
                    // before the file is removed, since an open SQLite connection can keep the
                    // file locked.
                    cnn.Close();
                    sql.Close();
                    cnn.Dispose();
                    sql.Dispose();
                    sql1.Close();
                    sql1.Dispose();

                    try
                    {
                        // The uploaded file is deleted after every run that got past the
                        // movement-type check, whether the export worked or not. The SQLite
                        // updates above, such as renames and balances, therefore matter only to
                        // reads within this run. A failed delete is ignored.
                        System.IO.File.Delete(db_name);
                    }
                    catch
                    { }
                }



                // sbCA becomes "clientes" followed by the Base64 of its text in Encoding.Default,
                // so the reader has to decode with the same encoding. This replaces "ok" or an
                // error message.
                if (sbCA.Length > 0)
                {
                    resultado = String.Format("clientes{0}", Convert.ToBase64String(Encoding.Default.GetBytes(sbCA.ToString())));
                }
                if (sbAtrib.Length > 0)
                {
                    // When there are allocation messages, any "ok" or error text is dropped unless
                    // customer pairs came first. The result is either "atribuic<base64>" alone or
                    // "clientes<base64>atribuic<base64>".
                    if (sbCA.Length == 0) resultado = "";
                    resultado = String.Format("{0}atribuic{1}", resultado, Convert.ToBase64String(Encoding.Default.GetBytes(sbAtrib.ToString())));
                }
            }
            return resultado;
        }

        /// <summary>
        /// Returns true only when caminho resolves to a path strictly inside pasta. Both are made
        /// absolute with GetFullPath, which collapses ".." segments, and compared ignoring case.
        /// Any exception from an invalid path yields false.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string caminho)
        {
            try
            {
                // The trailing backslash makes the prefix test match whole folder names. With
                // pasta C:\srv, a file in C:\srv2 does not start with "C:\srv\" and is refused.
                string basePath = System.IO.Path.GetFullPath(string.Format(@"{0}\", pasta));
                string fullPath = System.IO.Path.GetFullPath(caminho);
                // The length test rejects the folder itself: a caminho of C:\srv\ equals basePath
                // and is refused.
                return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }





    }
}
