/*
 * Builds small SQLite database files from SQL Server data and returns each one as a Base64 string,
 * or returns a string starting with "exp_" that carries an error message. AUtil_OL_PesquisaResult
 * runs a filtered lookup over one table chosen by name and copies the rows into TabelaResult.
 * AUtil_OL_RecolhaDocCli copies document types, their per-user links and per-client totals of open
 * documents into three tables. Both get a new file from CriaDBAutil_OL_Tables, open it with SQLite
 * journaling and sync turned off, and fill it row by row through one reused parameterised insert.
 * They then close every connection, read the file into memory and try to delete it.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.IO;

namespace AndroidImportService
{
    //classe para as tabelas mais auxiliares
    public partial class cAUtil
    {
        /// <summary>
        /// Returns the Base64 contents of a SQLite file holding the rows of tabela whose
        /// description starts with letra and that pass every non-blank filter, or
        /// "exp_&lt;message&gt;" on failure. Callers tell the two apart only by the "exp_" prefix.
        /// </summary>
        public string AUtil_OL_PesquisaResult(string sqlServer, string dbName, string uid, string pwd, string tabela, string letra, string cod, string desc, string gru, string fam, string sub, string contrib, string utilizador, string obrascli)
        {
            string result = "";
            // This one SQL Server connection serves both the lookup query and the extra filter
            // built by FenraTroGest.sqlSituacoesPesquisa.
            SqlConnection sqlConnObjs = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception exp;
            string DataSource = "";
            string DataSourceFile = "";

            SqlCommand sqlCmdObjs;
            SQLiteConnection sqliteConn;
            SQLiteCommand sqliteCmdexec;
            StringBuilder sb;
            SqlDataReader reader;

            try
            {
                sqlConnObjs.Open();
            }
            catch (Exception efd)
            {
                exp = efd;
                // If SQL Server can't be reached, the method returns here, before any SQLite file
                // is created.
                return string.Format("exp_{0}", exp.Message);
            }

            // The loop runs once per file: continue asks CriaDBAutil_OL_Tables for a new file, and
            // every break leaves with result already set.
            while (true)
            {
                DataSource = "";
                DataSourceFile = "";
                // The return value is used as the SQLite connection string, and DataSource is
                // filled through ref with the path of the file that is later read and deleted.
                DataSourceFile = CriaDBAutil_OL_Tables(sqlConnObjs, "pesq2", dbName, uid, ref DataSource);
                if (DataSourceFile.StartsWith("exp_"))
                {
                    // "exp_exists" (any case) makes the loop request another file. No retry count
                    // is kept, so the loop repeats for as long as that answer comes back.
                    if (DataSourceFile.ToLower() == "exp_exists")
                        continue;
                    sqlConnObjs.Close();
                    sqlConnObjs.Dispose();
                    return DataSourceFile;
                }
                sqlCmdObjs = new SqlCommand();
                sqlCmdObjs.Connection = sqlConnObjs;

                // The SQL Server connection stays open here; it is needed for the query and is
                // only closed after all rows are copied.
                sqliteConn = new SQLiteConnection(DataSourceFile);
                try
                {
                    sqliteConn.Open();
                }
                catch (Exception e)
                {
                    exp = e;
                    result = string.Format("exp_{0}", exp.Message);
                    break;
                }
                sqliteCmdexec = new SQLiteCommand();
                sqliteCmdexec.Connection = sqliteConn;
                try
                {
                    sqliteCmdexec.CommandText = "PRAGMA journal_mode = OFF";
                    sqliteCmdexec.ExecuteNonQuery();
                    sqliteCmdexec.CommandText = "PRAGMA synchronous = 0";
                    sqliteCmdexec.ExecuteNonQuery();

                }
                catch (Exception exept)
                {
                    exp = exept;
                    sqliteCmdexec.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    sqlCmdObjs.Dispose();
                    sqlConnObjs.Close();
                    sqlConnObjs.Dispose();
                    result = string.Format("exp_{0}", exp.Message);
                    break;
                }
                // One insert command is prepared once and re-run for each source row, with only
                // the parameter values changed.
                sqliteCmdexec.CommandText = "Insert into TabelaResult (Codigo,Descricao,DescricaoAgeMar,Observa, TipoCli,TipoFor, Diversos,Contribuinte,Movimenta,IvaCaixa,Grupo,Familia,Subfamilia) Values (@Codigo,@Descricao,@DescricaoWelmenia, @Observa, @TipoCli,@TipoFor, @Diversos,@Contribuinte,@Movimenta,@IvaCaixa,@Grupo,@Familia,@Subfamilia)";
                sqliteCmdexec.Parameters.Add("@Codigo", DbType.String);
                sqliteCmdexec.Parameters.Add("@Descricao", DbType.String);
                // The name differs in case from "@DescricaoWelmenia" in the insert text. Lookups
                // into this parameter collection use "@DescricaoWelmeNia", so that spelling must
                // match the name added here.
                sqliteCmdexec.Parameters.Add("@DescricaoWelmeNia", DbType.String);
                sqliteCmdexec.Parameters.Add("@Observa", DbType.String);
                sqliteCmdexec.Parameters.Add("@TipoCli", DbType.String);

                sqliteCmdexec.Parameters.Add("@TipoFor", DbType.String);
                sqliteCmdexec.Parameters.Add("@Diversos", DbType.Int32);
                sqliteCmdexec.Parameters.Add("@Contribuinte", DbType.String);
                sqliteCmdexec.Parameters.Add("@Movimenta", DbType.Int32);
                sqliteCmdexec.Parameters.Add("@IvaCaixa", DbType.Int32);
                // @letra is always set and its value is not trimmed, while the substring length in
                // each WHERE clause uses the trimmed length.
                sqlCmdObjs.Parameters.Add("@letra", System.Data.SqlDbType.VarChar).Value = letra;
                sqliteCmdexec.Parameters.Add("@Grupo", DbType.String);
                sqliteCmdexec.Parameters.Add("@Familia", DbType.String);
                sqliteCmdexec.Parameters.Add("@Subfamilia", DbType.String);
                sb = new StringBuilder();
                // The branch is picked by the upper-cased name without trimming, so " Clientes"
                // would fall through to the generic branch. The "produtos" checks below trim
                // first.
                if (tabela.ToUpper() == "CLIENTES")
                {
                    // The table name is put in brackets with any "]" doubled, so it is read as one
                    // quoted identifier. For letra "AB" the clause becomes
                    // substring(Clientes.descricao,1,2)=@letra with @letra = "AB". The left outer
                    // join keeps clients that have no matching TabSituacao row, and their
                    // Movimenta comes back NULL.
                    sb.AppendFormat("select Clientes.Grupo,Clientes.Familia,Clientes.Subfamilia, Clientes.IvaCaixa, Clientes.Observa, Clientes.codigo,Clientes.descricao,Clientes.TipoCli,Clientes.Diversos,Clientes.Contribuinte, TabSituacao.Movimenta from [{0}] left outer join TabSituacao on TabSituacao.codigo=Clientes.Situacao Where substring(Clientes.descricao,1,{1})=@letra ", tabela.Trim().Replace("]", "]]"), letra.Trim().Length);
                    // Each filter is added only when its trimmed value is non-empty. Text filters
                    // become contains-searches, so cod "12" is sent as "%12%".
                    if (cod.Trim().Length > 0)
                    {
                        sb.Append(" and Clientes.Codigo Like @Codigo ");
                        sqlCmdObjs.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                    }
                    if (desc.Trim().Length > 0)
                    {
                        sb.Append(" and Clientes.Descricao Like @Descricao ");
                        sqlCmdObjs.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                    }
                    if (gru.Trim().Length > 0)
                    {
                        sb.Append(" and Clientes.Grupo=@Grupo ");
                        sqlCmdObjs.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;
                    }
                    if (fam.Trim().Length > 0)
                    {
                        sb.Append(" and Clientes.Familia=@Familia ");
                        sqlCmdObjs.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam;
                    }
                    if (sub.Trim().Length > 0)
                    {
                        sb.Append(" and Clientes.SubFamilia=@SubFamilia ");
                        sqlCmdObjs.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub;
                    }
                    // Adds whatever situation condition FenraTroGest.sqlSituacoesPesquisa returns
                    // for this user, applied to the Clientes.Situacao column.
                    sb.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnObjs, utilizador, "Clientes.Situacao"));
                }
                else
                    if (tabela.ToUpper() == "FORNECE")
                    {
                        // Suppliers have no Diversos column, so the query supplies a constant 0
                        // under that name. This lets the copy loop read reader["Diversos"] the
                        // same way for both tables.
                        sb.AppendFormat("select Fornece.Grupo,Fornece.Familia,Fornece.Subfamilia,Fornece.IvaCaixa, Fornece.Observa, Fornece.codigo,Fornece.descricao,Fornece.TipoFor,0 as Diversos,Fornece.Contribuinte, TabSituacao.Movimenta from [{0}] left outer join TabSituacao on TabSituacao.codigo=Fornece.Situacao Where substring(Fornece.descricao,1,{1})=@letra ", tabela.Trim().Replace("]", "]]"), letra.Trim().Length);
                        if (cod.Trim().Length > 0)
                        {
                            sb.Append(" and Fornece.Codigo Like @Codigo ");
                            sqlCmdObjs.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                        }
                        if (desc.Trim().Length > 0)
                        {
                            sb.Append(" and Fornece.Descricao Like @Descricao ");
                            sqlCmdObjs.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                        if (gru.Trim().Length > 0)
                        {
                            sb.Append(" and Fornece.Grupo=@Grupo ");
                            sqlCmdObjs.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;
                        }
                        if (fam.Trim().Length > 0)
                        {
                            sb.Append(" and Fornece.Familia=@Familia ");
                            sqlCmdObjs.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam;
                        }
                        if (sub.Trim().Length > 0)
                        {
                            sb.Append(" and Fornece.SubFamilia=@SubFamilia ");
                            sqlCmdObjs.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub;
                        }
                        sb.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnObjs, utilizador, "Fornece.Situacao"));
                    }
                    else
                        if (tabela.ToUpper().Equals("OBRAS"))
                        {
                            // The Obras query renames numobra to codigo, so the copy loop and
                            // "Order By Codigo" can use the same column name. Only the code and
                            // client filters apply in this branch.
                            sb.AppendFormat("select numobra as codigo, descricao from obras Where substring(descricao,1,{0})=@letra ", letra.Trim().Length);
                            if (cod.Trim().Length > 0)
                            {
                                sb.Append(" and Obras.NumObra Like @NumObra ");
                                sqlCmdObjs.Parameters.Add("@NumObra", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                            }
                            if (obrascli.Trim().Length > 0)
                            {
                                // The SQL text names @cliente and the parameter is added as
                                // @Cliente with a 10-character size.
                                sb.AppendFormat("and obras.cliente=@cliente ");
                                sqlCmdObjs.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = obrascli;
                            }


                        }
                        else
                        {
                            // Only "produtos" also selects descricaoagemar. The copy loop reads
                            // that column only for this table name.
                            if (tabela.ToLower().Trim().Equals("produtos"))
                                sb.AppendFormat("select codigo,descricao, descricaoagemar from [{0}] Where substring(descricao,1,{1})=@letra ", tabela.Trim().Replace("]", "]]"), letra.Trim().Length);
                            else
                                sb.AppendFormat("select codigo,descricao from [{0}] Where substring(descricao,1,{1})=@letra ", tabela.Trim().Replace("]", "]]"), letra.Trim().Length);
                            if (cod.Trim().Length > 0)
                            {
                                sb.Append(" and Codigo Like @Codigo ");
                                sqlCmdObjs.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                            }
                            if (desc.Trim().Length > 0)
                            {
                                // For produtos, the description filter matches either description
                                // column and binds the same @Descricao value to both.
                                if (tabela.ToLower().Trim().Equals("produtos"))
                                    sb.Append(" and (Descricao Like @Descricao OR DescricaoAgeMar Like @Descricao )");
                                else
                                    sb.Append(" and Descricao Like @Descricao ");
                                sqlCmdObjs.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                            }
                            if (gru.Trim().Length > 0)
                            {
                                sb.Append(" and Grupo=@Grupo ");
                                sqlCmdObjs.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;
                            }
                            if (fam.Trim().Length > 0)
                            {
                                sb.Append(" and Familia=@Familia ");
                                sqlCmdObjs.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam;
                            }
                            if (sub.Trim().Length > 0)
                            {
                                sb.Append(" and SubFamilia=@SubFamilia ");
                                sqlCmdObjs.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub;
                            }
                            // Here the situation filter is applied to an unqualified Situacao
                            // column of the chosen table.
                            sb.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnObjs, utilizador, "Situacao"));
                        }

                // The contributor filter is added after the table-specific text and before ORDER
                // BY, using an unqualified Contribuinte column whatever the table.
                if (contrib.Trim().Length > 0)
                {
                    sb.Append(" and Contribuinte Like @Contribuinte ");
                    sqlCmdObjs.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", contrib);
                }
                // Clientes and Fornece sort by their qualified Codigo, because the joined
                // TabSituacao also has a codigo column. Every other table sorts by Codigo or its
                // alias.
                if (tabela.ToUpper() == "CLIENTES")
                {
                    sb.Append(" Order By Clientes.Codigo ");
                }
                else
                    if (tabela.ToUpper() == "FORNECE")
                    {
                        sb.Append(" Order By Fornece.Codigo ");
                    }
                    else
                    {
                        sb.Append(" Order By Codigo ");
                    }
                sqlCmdObjs.CommandText = sb.ToString();
                // All rows are read on the same connection that sqlSituacoesPesquisa used earlier
                // while building the query text.
                reader = sqlCmdObjs.ExecuteReader();
                while (reader.Read())
                {
                    // These four get default values on every row. They are overwritten below for
                    // Clientes or Fornece and stay at the defaults for other tables.
                    sqliteCmdexec.Parameters["@TipoCli"].Value = "";
                    sqliteCmdexec.Parameters["@TipoFor"].Value = "";
                    sqliteCmdexec.Parameters["@Diversos"].Value = 0;
                    sqliteCmdexec.Parameters["@Contribuinte"].Value = "";
                    sqliteCmdexec.Parameters["@Codigo"].Value = reader["Codigo"];
                    sqliteCmdexec.Parameters["@Descricao"].Value = reader["Descricao"];
                    // The lookup key "@DescricaoWelmeNia" must match the parameter name as added
                    // above.
                    if (tabela.Trim().ToLower().Equals("produtos"))
                    {
                        sqliteCmdexec.Parameters["@DescricaoWelmeNia"].Value = reader["DescricaoAgeMar"];
                    }
                    if (tabela.ToUpper().Equals("CLIENTES"))
                    {
                        sqliteCmdexec.Parameters["@TipoCli"].Value = reader["TipoCli"];
                        sqliteCmdexec.Parameters["@Observa"].Value = reader["Observa"];
                        sqliteCmdexec.Parameters["@Diversos"].Value = reader["Diversos"];
                        sqliteCmdexec.Parameters["@Contribuinte"].Value = reader["Contribuinte"];
                        sqliteCmdexec.Parameters["@Movimenta"].Value = reader["Movimenta"];
                        sqliteCmdexec.Parameters["@IvaCaixa"].Value = reader["IvaCaixa"];
                        sqliteCmdexec.Parameters["@Grupo"].Value = reader["Grupo"];
                        sqliteCmdexec.Parameters["@Familia"].Value = reader["Familia"];
                        sqliteCmdexec.Parameters["@Subfamilia"].Value = reader["Subfamilia"];

                    }
                    if (tabela.ToUpper().Equals("FORNECE"))
                    {
                        sqliteCmdexec.Parameters["@TipoFor"].Value = reader["TipoFor"];
                        sqliteCmdexec.Parameters["@Observa"].Value = reader["Observa"];
                        sqliteCmdexec.Parameters["@Diversos"].Value = reader["Diversos"];
                        sqliteCmdexec.Parameters["@Contribuinte"].Value = reader["Contribuinte"];
                        sqliteCmdexec.Parameters["@Movimenta"].Value = reader["Movimenta"];
                        sqliteCmdexec.Parameters["@IvaCaixa"].Value = reader["IvaCaixa"];

                        sqliteCmdexec.Parameters["@Grupo"].Value = reader["Grupo"];
                        sqliteCmdexec.Parameters["@Familia"].Value = reader["Familia"];
                        sqliteCmdexec.Parameters["@Subfamilia"].Value = reader["Subfamilia"];

                    }
                    // Each source row becomes one insert into TabelaResult. An error here is not
                    // caught inside this method.
                    sqliteCmdexec.ExecuteNonQuery();
                }
                // Both connections are closed before the file is opened, so the SQLite connection
                // no longer holds the file that is about to be read and deleted.
                reader.Close();
                sqlConnObjs.Close();
                sqlConnObjs.Dispose();
                sqliteCmdexec.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();
                string BinaryFile = "";
                // The whole database file is loaded into one byte array and returned as Base64
                // text.
                System.IO.FileStream fs = System.IO.File.Open(DataSource, FileMode.Open);
                Byte[] DataBytes = new Byte[fs.Length];
                fs.Read(DataBytes, 0, (int)fs.Length);
                BinaryFile = Convert.ToBase64String(DataBytes);
                fs.Close();
                try
                {
                    // A failed delete is caught and ignored, and the Base64 result is still
                    // returned.
                    File.Delete(DataSource);
                }
                catch (Exception e)
                {
                    exp = e;
                }
                result = BinaryFile;
                break;
            }
            return result;
        }
        /// <summary>
        /// Returns the Base64 contents of a SQLite file holding FC document types, their user links
        /// and this user's open client documents with totals, or "exp_..." on failure. Errors while
        /// copying a table give "exp_&lt;table name&gt; &lt;message&gt;", for example
        /// "exp_TabTipoMov timeout".
        /// </summary>
        public string AUtil_OL_RecolhaDocCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string lsRes = "";

            SqlConnection cnnControlo = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception eAux;
            SqlConnection cnnAux;
            try
            {
                cnnControlo.Open();
            }

            catch (Exception e)
            {
                eAux = e;
                return string.Format("exp_{0}", eAux.Message);
            }
            // A second connection is opened and closed right away so that bad settings fail here.
            // It is reopened later for the totals lookup.
            cnnAux = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cnnAux.Open();
                cnnAux.Close();
            }

            catch (Exception e)
            {
                eAux = e;
                return string.Format("exp_{0}", eAux.Message);
            }


            // The loop works as in AUtil_OL_PesquisaResult: continue requests a new file after
            // "exp_exists", and break leaves with lsRes.
            while (true)
            {

                string FileName = "";
                string DataSource = "";
                // Here the return value, stored in DataSource, is the SQLite connection string,
                // and the ref argument FileName gets the file path. This is the reverse of the
                // variable names used in AUtil_OL_PesquisaResult.
                DataSource = CriaDBAutil_OL_Tables(cnnControlo, "recolhadoccli",dbName,uid, ref FileName);

                if (DataSource.StartsWith("exp_"))
                {
                    if (DataSource.ToLower() == "exp_exists")
                        continue;
                    cnnControlo.Close();
                    cnnControlo.Dispose();
                    return DataSource;

                }

                SqlCommand cmdQuery = new SqlCommand();
                cmdQuery.Connection = cnnControlo;
                SQLiteConnection connSQLite = new SQLiteConnection(DataSource);
                try
                {
                    connSQLite.Open();
                }

                catch (Exception e)
                {
                    eAux = e;
                    lsRes = string.Format("exp_{0}", eAux.Message);
                    break;
                }
                SQLiteCommand cmdExec = new SQLiteCommand();
                cmdExec.Connection = connSQLite;

                try
                {
                    // The same speed settings as in the lookup method. A failure releases
                    // everything opened so far and ends the call.
                    cmdExec.CommandText = "PRAGMA journal_mode = OFF";
                    cmdExec.ExecuteNonQuery();
                    cmdExec.CommandText = "PRAGMA synchronous = 0";
                    cmdExec.ExecuteNonQuery();

                }
                catch (Exception excepti)
                {
                    eAux = excepti;
                    cmdExec.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdQuery.Dispose();
                    cnnControlo.Close();
                    cnnControlo.Dispose();
                    lsRes = string.Format("exp_{0}", eAux.Message);
                    break;
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.Text.StringBuilder sbIns = new System.Text.StringBuilder();

                // Copies only document types of module 'FC' that are not original-document copies
                // and whose situation has Movimenta = 1. "with (nolock)" reads TabTipoMov without
                // waiting on locks held by other transactions.
                sb.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                sb.Append(" From TabTipoMov with (nolock) ");
                sb.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                sb.Append(" Where TabTipoMov.Modulo='FC' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                cmdQuery.CommandText = sb.ToString();
                cmdQuery.CommandTimeout = MainMod.cmdTimeout;

                // The single insert command is reused for all three target tables, so its
                // parameters are cleared and rebuilt before each copy.
                cmdExec.Parameters.Clear();
                cmdExec.Parameters.Add("@Codigo", DbType.String);
                cmdExec.Parameters.Add("@Descricao", DbType.String);
                cmdExec.Parameters.Add("@Modulo", DbType.String);
                cmdExec.Parameters.Add("@AfectaCli", DbType.String);
                cmdExec.Parameters.Add("@AfectaFor", DbType.String);
                cmdExec.Parameters.Add("@AfectaStk", DbType.String);
                cmdExec.Parameters.Add("@ControloHash", DbType.Int32);
                cmdExec.Parameters.Add("@GuiaTransp", DbType.Int32);
                sbIns.Append("Insert Into TabTipoMov (");
                sbIns.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp ");
                sbIns.Append(") Values (");
                sbIns.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp ");
                sbIns.Append(")");
                cmdExec.CommandText = sbIns.ToString();
                try
                {
                    System.Data.SqlClient.SqlDataReader sqlRy = cmdQuery.ExecuteReader();
                    while (sqlRy.Read())
                    {
                        try
                        {
                            // Values are copied as read, so database nulls are passed to SQLite
                            // unchanged, unlike the ToString copies in the next two steps.
                            cmdExec.Parameters["@Codigo"].Value = sqlRy["Codigo"];
                            cmdExec.Parameters["@Descricao"].Value = sqlRy["Descricao"];
                            cmdExec.Parameters["@Modulo"].Value = sqlRy["Modulo"];
                            cmdExec.Parameters["@AfectaCli"].Value = sqlRy["AfectaCli"];
                            cmdExec.Parameters["@AfectaFor"].Value = sqlRy["AfectaFor"];
                            cmdExec.Parameters["@AfectaStk"].Value = sqlRy["AfectaStk"];
                            cmdExec.Parameters["@ControloHash"].Value = sqlRy["ControloHash"];
                            cmdExec.Parameters["@GuiaTransp"].Value = sqlRy["GuiaTransp"];
                            cmdExec.ExecuteNonQuery();
                        }
                        catch (Exception erro)
                        {
                            // A failure on one row closes everything and returns at once with the
                            // table name in the message.
                            eAux = erro;
                            sqlRy.Close();
                            cmdExec.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdQuery.Dispose();
                            cnnControlo.Close();
                            cnnControlo.Dispose();
                            lsRes = string.Format("exp_{0} {1}", "TabTipoMov", eAux.Message);
                            return lsRes;
                        }


                    }
                    sqlRy.Close();
                }
                catch (Exception erro)
                {
                    // Errors outside the row loop, such as ExecuteReader failing, land here and
                    // leave through break with the same message format.
                    eAux = erro;
                    cmdExec.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdQuery.Dispose();
                    cnnControlo.Close();
                    cnnControlo.Dispose();
                    lsRes = string.Format("exp_{0} {1}", "TabTipoMov", eAux.Message);
                    break;
                }




                sb = new System.Text.StringBuilder();
                sbIns = new System.Text.StringBuilder();
                // Copies every user link whose NumRegisto is above zero, with no filter on the
                // current user.
                sb.Append("Select Tipo, Util, Utilizador ");
                sb.Append("From TabTipoMovUtilizador with (nolock) ");
                sb.Append("Where NumRegisto>0 ");
                // Clearing the query parameters keeps the query command reusable. Here the next
                // query needs none, and the third query adds only @Utilizador.
                cmdQuery.Parameters.Clear();
                cmdQuery.CommandText = sb.ToString();
                cmdQuery.CommandTimeout = MainMod.cmdTimeout;

                cmdExec.Parameters.Clear();
                cmdExec.Parameters.Add("@Tipo", DbType.String);
                cmdExec.Parameters.Add("@Util", DbType.String);
                cmdExec.Parameters.Add("@Utilizador", DbType.String);
                sbIns.Append("Insert Into TabTipoMovUtilizador (");
                sbIns.Append("Tipo, Util, Utilizador");
                sbIns.Append(") Values (");
                sbIns.Append("@Tipo, @Util, @Utilizador ");
                sbIns.Append(")");
                cmdExec.CommandText = sbIns.ToString();
                try
                {
                    System.Data.SqlClient.SqlDataReader sqlRy = cmdQuery.ExecuteReader();
                    while (sqlRy.Read())
                    {
                        try
                        {
                            // ToString turns database nulls into empty strings before they are
                            // stored.
                            cmdExec.Parameters["@Tipo"].Value = sqlRy["Tipo"].ToString();
                            cmdExec.Parameters["@Util"].Value = sqlRy["Util"].ToString();
                            cmdExec.Parameters["@Utilizador"].Value = sqlRy["Utilizador"].ToString();
                            cmdExec.ExecuteNonQuery();
                        }
                        catch (Exception erro)
                        {
                            eAux = erro;
                            sqlRy.Close();
                            cmdExec.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdQuery.Dispose();
                            cnnControlo.Close();
                            cnnControlo.Dispose();
                            lsRes = string.Format("exp_{0} {1}", "TabTipoMovUtilizador", eAux.Message);
                            return lsRes;
                        }


                    }
                    sqlRy.Close();
                }
                catch (Exception erro)
                {
                    eAux = erro;
                    cmdExec.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdQuery.Dispose();
                    cnnControlo.Close();
                    cnnControlo.Dispose();
                    lsRes = string.Format("exp_{0} {1}", "TabTipoMovUtilizador", eAux.Message);
                    break;

                }
                // cnnAux is used for the per-row totals while cmdQuery's reader is still open on
                // cnnControlo. Without MARS in the connection string, a SqlConnection allows only
                // one open reader at a time.
                cnnAux.Open();
                sb = new System.Text.StringBuilder();
                sbIns = new System.Text.StringBuilder();
                // Lists each distinct document type and client pair among this user's client
                // movements that are not closed (Fechado <> 'S') and have an empty Numero.
                sb.Append("select distinct MovProduto.Tipo,MovProduto.Terceiro, Clientes.Descricao ");
                sb.Append(" from movproduto with (nolock) ");
                sb.Append(" Inner Join Clientes on Clientes.Codigo=MovProduto.Terceiro ");
                sb.Append(" where MovProduto.Clifor='C' and MovProduto.Fechado<>'S' and MovProduto.Numero=''");
                sb.Append(" and MovProduto.Utilizador=@Utilizador ");

                cmdQuery.CommandText = sb.ToString();
                cmdQuery.CommandTimeout = MainMod.cmdTimeout;
                cmdQuery.Parameters.Add("@Utilizador", SqlDbType.VarChar).Value = utilizador;
                cmdExec.Parameters.Clear();
                cmdExec.Parameters.Add("@Tipo", DbType.String);
                cmdExec.Parameters.Add("@Cliente", DbType.String);
                cmdExec.Parameters.Add("@Descricao", DbType.String);
                cmdExec.Parameters.Add("@TotalMerc", DbType.Decimal);
                cmdExec.Parameters.Add("@TotalDesc", DbType.Decimal);
                cmdExec.Parameters.Add("@TotalIva", DbType.Decimal);
                cmdExec.Parameters.Add("@TotalDoc", DbType.Decimal);
                sbIns.Append("Insert Into DocAbertos (");
                sbIns.Append("Tipo, Cliente,Descricao,TotalMerc,TotalDesc,TotalIva,TotalDoc ");
                sbIns.Append(") Values (");
                sbIns.Append("@Tipo, @Cliente,@Descricao,@TotalMerc,@TotalDesc,@TotalIva,@TotalDoc ");
                sbIns.Append(")");
                cmdExec.CommandText = sbIns.ToString();
                try
                {
                    // The totals helper is set up once with the same connection details and user,
                    // then called for every row.
                    FenraTroGest objGest = new FenraTroGest();
                    objGest.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                    System.Data.SqlClient.SqlDataReader sqlRy = cmdQuery.ExecuteReader();
                    while (sqlRy.Read())
                    {
                        try
                        {
                            // The totals start at 0 for each row, so any total that
                            // TotaisDocumentosAbertos leaves unchanged is stored as 0.
                            Decimal nTotalMerc = 0;
                            Decimal nTotalDesc = 0;
                            Decimal nTotalIva = 0;
                            Decimal nTotalDoc = 0;

                            // Fills the four totals by ref for client "C", this client code and
                            // document type, using the second connection.
                            objGest.TotaisDocumentosAbertos(cnnAux, "C", sqlRy["Terceiro"].ToString(), sqlRy["Tipo"].ToString(), utilizador, ref nTotalMerc, ref nTotalDesc, ref nTotalIva, ref nTotalDoc);
                            cmdExec.Parameters["@Tipo"].Value = sqlRy["Tipo"].ToString();
                            cmdExec.Parameters["@Cliente"].Value = sqlRy["Terceiro"].ToString();
                            cmdExec.Parameters["@Descricao"].Value = sqlRy["Descricao"].ToString();
                            cmdExec.Parameters["@TotalMerc"].Value = nTotalMerc;
                            cmdExec.Parameters["@TotalDesc"].Value = nTotalDesc;
                            cmdExec.Parameters["@TotalIva"].Value = nTotalIva;
                            cmdExec.Parameters["@TotalDoc"].Value = nTotalDoc;
                            cmdExec.ExecuteNonQuery();
                        }
                        catch (Exception erro)
                        {
                            eAux = erro;
                            sqlRy.Close();
                            cmdExec.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdQuery.Dispose();
                            cnnControlo.Close();
                            cnnControlo.Dispose();
                            cnnAux.Close();
                            cnnAux.Dispose();
                            // In this step, cleanup also closes cnnAux, because it was reopened
                            // for the totals.
                            lsRes = string.Format("exp_{0} {1}", "DocAbertos", eAux.Message);
                            return lsRes;
                        }


                    }
                    sqlRy.Close();
                }
                catch (Exception erro)
                {
                    eAux = erro;
                    cmdExec.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdQuery.Dispose();
                    cnnControlo.Close();
                    cnnControlo.Dispose();
                    cnnAux.Close();
                    cnnAux.Dispose();
                    lsRes = string.Format("exp_{0} {1}", "DocAbertos", eAux.Message);
                    break;

                }

                // Every connection is closed before the file is read, as in the lookup method.
                cnnAux.Close();
                cnnAux.Dispose();
                cnnControlo.Close();
                cnnControlo.Dispose();

                cmdExec.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();

                string BinaryFile = "";
                // FileName holds the path set by CriaDBAutil_OL_Tables. The whole file is read
                // into memory and returned as Base64.
                System.IO.FileStream fs = System.IO.File.Open(FileName, FileMode.Open);
                Byte[] DataBytes = new Byte[fs.Length];
                fs.Read(DataBytes, 0, (int)fs.Length);

                BinaryFile = Convert.ToBase64String(DataBytes);

                fs.Close();

                try
                {
                    // A failed delete is ignored, and the data that was read is still returned.
                    File.Delete(FileName);
                }
                catch (Exception e)
                {
                    eAux = e;
                }
                lsRes = BinaryFile;
                break;
            }

            return lsRes;

        }
    }
}
