/*
 * Exports label-printing data from a SQL Server database into a new SQLite file on the server, and
 * returns the file's relative path and size. SQLToSQLite_AUtil_Etiquetas_OL checks a fixed pass
 * value and the licence's contract end date, then hands off to
 * SQLToSQLite_AUtil_Etiquetas_OL_AposLicenca. That method opens the SQL Server connection and asks
 * CriaDBAUtilEtiquetas for a fresh timestamped file with its tables. It then fills the file
 * through Etiquetas_InsertValues and ProdutosInventario_InsertRegistos and closes everything.
 * Results travel as strings: text starting with "exp_" is an error message, an empty string means
 * a step succeeded, and the final success value is the relative path and length joined by "|".
 */
#region Using_Directives

using System;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.ServiceModel;

using LicencasMan;

#endregion

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region Etiquetas
        /// <summary>
        /// Entry point: i_pp must match a fixed value or the call ends with "exp_invalid". The
        /// licence is then read with sl, ul and pl, and only an unexpired contract for application
        /// "GES123" lets the export run. The remaining arguments pass unchanged to
        /// SQLToSQLite_AUtil_Etiquetas_OL_AposLicenca.
        /// </summary>
        public string SQLToSQLite_AUtil_Etiquetas_OL(string i_pp, string i_ser, string i_db, string i_l, string i_p, string armazem, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred, string sl, string ul, string pl)
        {
            string retorno = "";
            if (i_pp != "142536")
            {
                retorno = "exp_invalid";
            }
            else
            {
                FenraTroLic ewlic = null;
                Licenca_File licF = null;

                FenraTroGest eGest = null;

                try
                {
                    ewlic = new FenraTroLic();
                    // The licence lookup takes a fixed numeric argument plus sl, ul and pl. Any
                    // exception from it or from GetAplicacao is caught below and returned as
                    // "exp_" plus its message.
                    licF = ewlic.LicInfo(154826, sl, ul, pl);
                    LicencasMan.Aplicacao aplicacao = null;
                    aplicacao = licF.Lic.GetAplicacao("GES123");
                    if (aplicacao != null)
                    {
                        // The end date is compared as text against today in yyyy-MM-dd form, so
                        // the order holds only while DataFimContrato uses that same layout. An end
                        // date that sorts before today means the contract has expired.
                        if (aplicacao.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        {
                            retorno = "exp_Contrato Expirado a " + aplicacao.DataFimContrato;
                            return retorno;
                        }
                    }
                    else
                    {
                        // A licence that lacks this application is refused, not treated as
                        // unlimited.
                        retorno = "exp_Aplicação não suportada!";
                        return retorno;
                    }
                }
                catch (System.Exception ex)
                {
                    retorno = "exp_" + ex.Message;
                    return retorno;
                }
                // Reached only when the application exists and its end date is today or later.
                retorno = SQLToSQLite_AUtil_Etiquetas_OL_AposLicenca(i_ser, i_db, i_l, i_p, armazem, localizacao, grupo, familia, subfamilia, produto, clientearred);
            }
            return retorno;
        }

        /// <summary>
        /// The work of SQLToSQLite_AUtil_Etiquetas_OL once the pass-phrase and the licence have passed.
        /// </summary>
        internal string SQLToSQLite_AUtil_Etiquetas_OL_AposLicenca(string i_ser, string i_db, string i_l, string i_p, string armazem, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred)
        {
            string retorno = "";
            {
                FenraTroGest eGest = null;

                string f = "";

                // This SQL Server connection serves the whole export: schema copying, inserts and
                // product lookups all read from it. It is closed on the file-creation error
                // branch, in the catch below, and at the end of the success path.
                SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p)); //cria novo objecto sqlconnection
                try
                {
                    connSQL.Open();
                }
                catch (Exception exsql)
                {
                    // If the server can't be reached, nothing has been created yet, so the message
                    // is returned directly.
                    retorno = "exp_" + exsql.Message;
                    return retorno;
                }

                DateTime dtTimeOut = DateTime.Now;
                // The loop body runs again only when the timestamped file name is already taken.
                // In that case CriaDBAUtilEtiquetas has already waited a second, so continue asks
                // again and the next attempt gets a later time stamp.
                while (true)
                {
                    f = "";
                    string PathSQLiteDB = "";
                    // On success s is a SQLite connection string to the new file, which already
                    // holds all its tables, and PathSQLiteDB receives the full path. Otherwise s
                    // is an error.
                    string s = CriaDBAUtilEtiquetas(connSQL, i_db, i_l, ref PathSQLiteDB);
                    if (s.StartsWith("exp_"))
                    {
                        if (s.ToLower() == "exp_exists")
                        {
                            continue;
                        }
                        else
                        {
                            // Any other file-creation error ends the export with that message,
                            // after the server connection is released.
                            connSQL.Close();
                            connSQL.Dispose();
                            retorno = s;
                            break;
                        }
                    }
                    else
                    {
                        // CriaDBAUtilEtiquetas closed the file after building its schema, so it is
                        // opened again here to fill it.
                        SQLiteConnection connSQLite = new SQLiteConnection(s);
                        try
                        {
                            connSQLite.Open();
                        }
                        catch (Exception exsqlite)
                        {
                            retorno = "exp_" + exsqlite.Message;
                            break;
                        }
                        SQLiteCommand comSQLite = new SQLiteCommand();
                        comSQLite.Connection = connSQLite;

                        try
                        {
                            // eGest is set up against the same SQL Server database under the
                            // "SUPERVISOR" user, and only ProdutosInventario_InsertRegistos uses
                            // it.
                            eGest = new FenraTroGest();
                            eGest.Init(i_ser, i_db, i_l, i_p, "SUPERVISOR", "");
                            // The rollback journal is switched off before the bulk inserts, so
                            // they run without writing a journal file beside the database.
                            comSQLite.CommandText = "PRAGMA journal_mode = OFF";
                            comSQLite.ExecuteNonQuery();

                            // Each insert step returns an empty string on success. Any other text
                            // ends the loop and becomes the method's result as it stands.
                            retorno = Etiquetas_InsertValues(ref connSQL, ref connSQLite, armazem, localizacao, grupo, familia, subfamilia, produto, clientearred, true, true);
                            if (retorno.Trim().Length != 0) { break; }

                            // Product inventory rows are added after the label data and are
                            // filtered by the same warehouse, location, group, family, subfamily
                            // and product arguments.
                            retorno = ProdutosInventario_InsertRegistos(connSQL, connSQLite, eGest, armazem, localizacao, grupo, familia, subfamilia, produto);
                            if (retorno.Trim().Length != 0) { break; }
                            comSQLite.CommandText = "PRAGMA synchronous = 0";
                            comSQLite.ExecuteNonQuery();
                        }
                        catch (Exception extrans)
                        {
                            // An exception during setup or filling releases the SQLite command and
                            // both connections before its message is returned with the "exp_"
                            // prefix.
                            comSQLite.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            retorno = "exp_" + extrans.Message;
                            break;
                        }


                        // On success every handle is released before the file length is read, so
                        // the size is that of the finished file.
                        comSQLite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();

                        // Cuts off the server base path and the separator after it. For example,
                        // with a base path of 10 characters, the substring starts at index 11,
                        // leaving the name relative to that base.
                        f = PathSQLiteDB.Substring(MainMod.GetServerBasePath().Length + 1);
                        // The success value is the relative path and the file length joined by a
                        // vertical bar.
                        retorno = f + "|" + MainMod.GetFileLength(PathSQLiteDB);
                    }
                    break;
                }
            }
            return retorno;
        }

        /// <summary>
        /// Creates an empty SQLite file named db_uid_yyyy_MM_dd_HH_mm_ss_etiq.db3 under the server
        /// base path, builds every table in it and returns its connection string. filecreated is
        /// set only after the name is accepted. Two calls for the same db and user in the same
        /// second would produce the same name, and then an existing file yields "exp_exists" after
        /// a one-second wait.
        /// </summary>
        private string CriaDBAUtilEtiquetas(SqlConnection connSql, string db, string uid, ref string filecreated)
        {
            string commonpath = MainMod.GetServerBasePath();
            string dbPath = commonpath + "\\" + db + "_" + uid + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_etiq" + ".db3";

            // db and uid become part of the file name, so the path is resolved and must still lie
            // inside the base folder. A name that would climb out with .. or point at another root
            // is refused before anything touches the disk.
            string fullBase = Path.GetFullPath(commonpath + "\\");
            string fullDbPath = Path.GetFullPath(dbPath);
            if (!fullDbPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                return "exp_Nome de ficheiro inválido";
            }

            // The wait happens here, so the caller's retry builds a name with a later seconds
            // field.
            if (File.Exists(dbPath) == true)
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = dbPath;
            string cs = "Data Source=" + dbPath + ";";
            // CreateFile makes the empty database file, and the connection below opens it for the
            // schema statements.
            SQLiteConnection.CreateFile(dbPath);
            SQLiteConnection connSQLite = new SQLiteConnection(cs);
            connSQLite.Open();
            // Label tables are built first. The product inventory tables follow only if the first
            // step returned an empty string.
            string r = Etiquetas_CriaEstruturas(ref connSql, ref connSQLite, true, true);
            if (r.Trim().Length == 0) { r = ProdutosInventario_CriaEstruturas(ref connSQLite); }
            // The connection is closed whatever the outcome, so the caller reopens the file with
            // the returned string.
            connSQLite.Close();
            connSQLite.Dispose();
            if (r.Trim().Length == 0)
            {
                return cs;
            }
            else
            {
                return r;
            }
        }

        /// <summary>
        /// Copies the layout of each needed SQL Server table into the SQLite database and indexes
        /// it, with one try block per table. The first failure disposes the command and returns
        /// "exp_" with SQLite's message, leaving earlier tables in place. Only SQLiteException is
        /// caught here, so other errors reach the caller. The two flags add TabLotes and Clientes
        /// at the end, and an empty string comes back when every table was made.
        /// </summary>
        private string Etiquetas_CriaEstruturas(ref SqlConnection connSQL, ref SQLiteConnection conn, bool criaClientes, bool criaLotes)
        {

            SQLiteCommand com = new SQLiteCommand();
            com.Connection = conn;
            try
            {
                // The three-argument form copies a table under its own name. Etiq gets a unique
                // index on Codigo, so a later insert with a duplicate code fails.
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Etiq", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE Unique INDEX IX_Etiq ON Etiq (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "EtiqCampos", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_EtiqCampos ON EtiqCampos (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                // This overload takes the layout of Produtos but creates it as EtiqProdutos. Four
                // more nullable columns are then added to that copy before its unique Codigo index
                // is made.
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Produtos", "", "", "EtiqProdutos", false);
                com.ExecuteNonQuery();
                com.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp real null";
                com.ExecuteNonQuery();
                com.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp_SemIva real null";
                com.ExecuteNonQuery();
                com.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp_ValorIva real null";
                com.ExecuteNonQuery();
                com.CommandText = "Alter Table EtiqProdutos Add DescricaoOutrosImpostos text null";
                com.ExecuteNonQuery();
                com.CommandText = "CREATE Unique INDEX IX_Produtos ON EtiqProdutos (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }
            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabIva", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE Unique INDEX IX_TabIva ON TabIva (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }
            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Fornece", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE Unique INDEX IX_Fornece ON Fornece (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }
            try
            {
                // ChavesEtiquetas is not read from SQL Server, so its columns are written out
                // here. NumRegisto autoincrements, and every text column compares without regard
                // to case.
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table ChavesEtiquetas (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", CodigoBarras text null COLLATE NOCASE");
                sb.Append(", Armazem text null COLLATE NOCASE");
                sb.Append(", Localizacao text null COLLATE NOCASE");
                sb.Append(", Estacao text null COLLATE NOCASE");
                sb.Append(", Sexo text null COLLATE NOCASE");
                sb.Append(", Referencia text null COLLATE NOCASE");
                sb.Append(", Modelo text null COLLATE NOCASE");
                sb.Append(", Cor text null COLLATE NOCASE");
                sb.Append(", Tamanho text null COLLATE NOCASE");
                sb.Append(", Comprimento text null COLLATE NOCASE");
                sb.Append(", Fornece text null COLLATE NOCASE");
                sb.Append(", Lote text text null COLLATE NOCASE");
                sb.Append(", Quantidade real null");
                sb.Append(")");
                com.CommandText = sb.ToString();
                com.ExecuteNonQuery();
                // The unique index spans all the text key columns and is case-insensitive through
                // their NOCASE collation. SQLite treats NULLs as distinct in unique indexes, so
                // rows that differ only by having a null key column do not conflict.
                com.CommandText = "CREATE Unique INDEX IX_ChavesEtiquetas ON ChavesEtiquetas (Codigo, CodigoBarras, Armazem, Localizacao, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Lote )";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabProdutoLotePreco", "", "");
                com.ExecuteNonQuery();
                // Not unique, so several rows can share a product and lot; the index serves
                // lookups on both columns together.
                com.CommandText = "CREATE INDEX IX_TabProdutoLotePreco ON TabProdutoLotePreco (Produto, Lote)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                // From here on, the lookup tables get plain, non-unique indexes on Codigo, so
                // repeated codes are accepted.
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabEstacao", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_TabEstacao ON TabEstacao (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabSexo", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_TabSexo ON TabSexo (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Referencias", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_Referencias ON Referencias (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Modelos", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_Modelos ON Modelos (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Cores ", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_Cores  ON Cores  (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Tamanhos", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_Tamanhos ON Tamanhos (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            try
            {
                com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Comprimentos", "", "");
                com.ExecuteNonQuery();
                com.CommandText = "CREATE INDEX IX_Comprimentos ON Comprimentos (Codigo)";
                com.ExecuteNonQuery();
            }
            catch (SQLiteException exsqlite)
            {
                com.Dispose();
                return "exp_" + exsqlite.Message;
            }

            // Built only when criaLotes is true; the flag has no other effect here.
            if (criaLotes)
            {
                try
                {
                    com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabLotes", "", "");
                    com.ExecuteNonQuery();
                    com.CommandText = "CREATE INDEX IX_TabLotes ON TabLotes (Codigo)";
                    com.ExecuteNonQuery();
                }
                catch (SQLiteException exsqlite)
                {
                    com.Dispose();
                    return "exp_" + exsqlite.Message;
                }
            }
            // Clientes, when requested, gets a unique index on Codigo like the main tables.
            if (criaClientes)
            {
                try
                {
                    com.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Clientes", "", "");
                    com.ExecuteNonQuery();
                    com.CommandText = "CREATE Unique INDEX IX_Cientes ON Clientes (Codigo)";
                    com.ExecuteNonQuery();
                }
                catch (SQLiteException exsqlite)
                {
                    com.Dispose();
                    return "exp_" + exsqlite.Message;
                }
            }
            // The empty string tells CriaDBAUtilEtiquetas that every table now exists.
            com.Dispose();
            return "";
        }
        #endregion

    }
}
