/*
 * Copies SQL Server data into SQLite files and returns each file as Base64 text. Each public
 * method opens a SQL Server connection, gets a new SQLite file and its connection string from
 * CriaDBVAutil_OL_Tables (asking again while it answers exp_exists), fills the file, closes both
 * connections, then reads and deletes the file and returns its encoded bytes.
 * VAUtil_OL_PesquisaInit stores description prefixes, VAUtil_OL_PesquisaFiltros the group, family,
 * subfamily and location lists, and VAUtil_OL_PesquisaResult the rows under one prefix. Errors
 * come back as text starting with exp_, which Base64 output never does because its alphabet has no
 * underscore.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Data.SQLite;
using System.ServiceModel;


namespace AndroidImportService
{
    public partial class cVAUtil
    {
        //
        // Nome da tabela delimitado para uso seguro no SQL
        //
        private static string TabelaSql(string tabela)
        {
            // Wraps the name in square brackets so it enters the SQL text as one identifier,
            // doubling each ] inside: "a]b" becomes "[a]]b]", so the name cannot close the bracket
            // early. A null name gives "[]". Only the table name goes through here, because
            // identifiers cannot be passed as parameters. Every filter value in this file goes in
            // as a parameter instead.
            return "[" + (tabela ?? "").Replace("]", "]]") + "]";
        }

        //
        // *** Listagens OL s/ favoritos ***
        //
        public string VAUtil_OL_PesquisaInit(string sqlServer, string dbName, string uid, string pwd, string tabela, string cod, string desc, string gru, string fam, string sub, string contrib, string utilizador)
        {
            // Builds a SQLite file holding the distinct uppercase first one, two and three
            // characters of descricao for the rows of tabela that pass the filters. For example,
            // "Parafuso" gives P in AZ, PA in AAZZ and PAR in AAAZZZ. A filter applies only when
            // its argument still has text after Trim, but the untrimmed value goes into the
            // pattern, so " ab" searches for "% ab%". Every filter argument must be non-null
            // because Trim is called on it. Returns the Base64 file, or exp_ followed by a
            // message.
            string sReturn = "";
            //
            //Conexão ao SqlServer
            //
            SqlConnection sqlConnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // If the SQL Server connection cannot be opened, the method returns before any SQLite
            // file is requested.
            try
            {
                sqlConnSQL.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }

            // In the normal case the loop body runs once. Every path ends in break or return
            // except the exp_exists answer, which restarts the body to ask CriaDBVAutil_OL_Tables
            // again, with no limit on the number of attempts.
            while (true)
            {
                //
                //Obter o Path completo da BD e criá-la, caso já não exista
                //
                string strConnSQLite = "";
                string tmpPath = "";
                // Returns the SQLite connection string and sets tmpPath to the file that the later
                // steps fill, read and delete. On failure it returns text beginning with exp_.
                // Each search method passes its own tag here (pesq0, pesq1 or pesq2). The inserts
                // below expect tables AZ, AAZZ and AAAZZZ to exist in the new file.
                strConnSQLite = CriaDBVAutil_OL_Tables(sqlConnSQL, "pesq0", dbName, uid, ref tmpPath);
                if (strConnSQLite.StartsWith("exp_"))
                {
                    // The lower-case comparison means EXP_EXISTS also triggers another attempt.
                    // Any other exp_ text is handed back unchanged after the SQL Server connection
                    // is released.
                    if (strConnSQLite.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        //Para motivos vários
                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        // The break at the end of the loop follows, so this text becomes the
                        // method result.
                        sReturn = strConnSQLite;
                    }
                }
                else
                {
                    //
                    // Conexão SqlServer p/ obter os dados a transportar.
                    //
                    SqlCommand sqlCmdSQL = new SqlCommand();
                    sqlCmdSQL.Connection = sqlConnSQL;
                    //
                    // Conexão SQLite
                    //
                    SQLiteConnection sqlConnSQLite = new SQLiteConnection(strConnSQLite);
                    try
                    {
                        sqlConnSQLite.Open();
                    }
                    catch (Exception e)
                    {
                        // The break skips the copy and the file read, so this message is the
                        // result.
                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    SQLiteCommand sqlCmdSQLite = new SQLiteCommand();
                    sqlCmdSQLite.Connection = sqlConnSQLite;

                    try
                    {
                        // These two settings switch off the rollback journal and the disk syncs,
                        // which makes the many single-row inserts below cheaper. The file is read
                        // once and deleted at the end of this method.
                        sqlCmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                        sqlCmdSQLite.ExecuteNonQuery();
                        //----------------------------------------------
                        //So siga para a frente, caso der erro atraves !
                        //----------------------------------------------
                        sqlCmdSQLite.CommandText = "PRAGMA synchronous = 0";
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        //Para motivos vários
                        sqlCmdSQLite.Dispose();
                        // Everything opened so far is released here, because the break skips the
                        // normal cleanup further down.
                        sqlConnSQLite.Close();
                        sqlConnSQLite.Dispose();

                        sqlCmdSQL.Dispose();

                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    //
                    //Obter 1as Letras
                    //
                    sqlCmdSQLite.CommandText = "Insert into AZ (Letra) Values (@Letra)";
                    // One insert command serves every row: the parameter is added once and only
                    // its value changes per row.
                    sqlCmdSQLite.Parameters.Add("@Letra", System.Data.DbType.String);
                    //
                    //
                    //
                    sqlCmdSQL.Parameters.Clear();
                    StringBuilder strSQL = new StringBuilder();
                    // Where 1=1 lets each optional filter below begin with " and", whichever
                    // subset of filters is present. The parameters were cleared just above, so
                    // this query carries only the values added here.
                    strSQL.AppendFormat("Select Distinct Upper(substring(descricao,1,1)) as Letra from {0} Where 1=1 ", TabelaSql(tabela));
                    // Code and contributor are substring matches (%value%). Any % or _ inside the
                    // user's text still acts as a LIKE wildcard.
                    if (cod.Trim().Length > 0) { strSQL.Append(" and Codigo Like @Codigo "); sqlCmdSQL.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",cod);}
                    if (desc.Trim().Length > 0)
                    {
                        // For products, the description filter also matches DescricaoWelmeNia. The
                        // single @Descricao parameter is used on both sides of the OR and is added
                        // only once.
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQL.Append(" and (Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                            strSQL.Append(" OR ");
                            strSQL.Append("DescricaoWelmeNia Like @Descricao )");
                        }
                        else
                        {
                            strSQL.Append(" and Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",desc);
                        }

                    }
                    // Group, family and subfamily must match exactly. The value is passed as
                    // given, neither trimmed nor wrapped in %.
                    if (gru.Trim().Length > 0) { strSQL.Append(" and Grupo=@Grupo "); sqlCmdSQL.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;}
                    if (fam.Trim().Length > 0) { strSQL.Append(" and Familia=@Familia "); sqlCmdSQL.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam; }
                    if (sub.Trim().Length > 0) { strSQL.Append(" and SubFamilia=@SubFamilia "); sqlCmdSQL.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub; }
                    if (contrib.Trim().Length > 0) { strSQL.Append(" and Contribuinte Like @Contribuinte "); sqlCmdSQL.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",contrib);}
                    //
                    // A 26/09/2013 foi detectado que no primeiro nivel não ha filtro na situação ... !
                    // Deve ficar d/tda
                    //
                    //Situação
                    strSQL.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnSQL, utilizador, "Situacao"));

                    // The text from FenraTroGest.sqlSituacoesPesquisa, called with the open
                    // connection, the user and the column name Situacao, was appended just above.
                    // It sits after the filters and before this ORDER BY, so it must read as a
                    // continuation of the WHERE clause.
                    strSQL.Append(" Order By Upper(substring(descricao,1,1))");

                    sqlCmdSQL.CommandText = strSQL.ToString();
                    // Each distinct prefix is written to SQLite while the SQL Server reader is
                    // still open. This works because the two sides use separate connections.
                    SqlDataReader sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        // The value goes in as read, so rows whose descricao is NULL add one NULL
                        // entry, since DISTINCT keeps a single NULL.
                        sqlCmdSQLite.Parameters["@Letra"].Value = sqlReaderSQL["Letra"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    // The reader is closed here because the same command and connection run the
                    // next query.
                    sqlReaderSQL.Close();
                    //
                    //Obter 2as Letras e inserir
                    //
                    sqlCmdSQLite.CommandText = "Insert into AAZZ (Letra) Values (@Letra)";
                    // The parameters are cleared and re-added so the command keeps exactly one
                    // @Letra while its text now targets AAZZ.
                    sqlCmdSQLite.Parameters.Clear();
                    sqlCmdSQLite.Parameters.Add("@Letra", System.Data.DbType.String);
                    //
                    //
                    //
                    sqlCmdSQL.Parameters.Clear();
                    // The second pass repeats the same filters with a substring length of 2. A
                    // description shorter than two characters contributes its whole text, so "a"
                    // is stored as "A". The SQL parameters were cleared just above, so each filter
                    // parameter is added only once for this query.
                    strSQL = new StringBuilder();
                    strSQL.AppendFormat("Select Distinct Upper(substring(descricao,1,2)) as Letra from {0} Where 1=1 ", TabelaSql(tabela));
                    if (cod.Trim().Length > 0) { strSQL.Append(" and Codigo Like @Codigo "); sqlCmdSQL.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod); }
                    if (desc.Trim().Length > 0)
                    {
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQL.Append(" and (Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                            strSQL.Append(" OR ");
                            strSQL.Append("DescricaoWelmeNia Like @Descricao )");
                        }
                        else
                        {
                            strSQL.Append(" and Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }

                    }
                    if (gru.Trim().Length > 0) { strSQL.Append(" and Grupo=@Grupo "); sqlCmdSQL.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru; }
                    if (fam.Trim().Length > 0) { strSQL.Append(" and Familia=@Familia "); sqlCmdSQL.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam; }
                    if (sub.Trim().Length > 0) { strSQL.Append(" and SubFamilia=@SubFamilia "); sqlCmdSQL.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub; }
                    if (contrib.Trim().Length > 0) { strSQL.Append(" and Contribuinte Like @Contribuinte "); sqlCmdSQL.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", contrib); }
                    //
                    // A 26/09/2013 foi detectado que no primeiro nivel não ha filtro na situação ... !
                    // Deve ficar d/tda
                    //
                    //Situação
                    strSQL.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnSQL, utilizador, "Situacao"));

                    strSQL.Append(" Order By Upper(substring(descricao,1,2))");

                    sqlCmdSQL.CommandText = strSQL.ToString();
                    // This reader reuses the same SqlCommand, which is why the previous reader had
                    // to be closed first.
                    sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Letra"].Value = sqlReaderSQL["Letra"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    //Obter 3as Letras e inserir
                    //
                    sqlCmdSQLite.CommandText = "Insert into AAAZZZ (Letra) Values (@Letra)";
                    sqlCmdSQLite.Parameters.Clear();
                    sqlCmdSQLite.Parameters.Add("@Letra", System.Data.DbType.String);
                    //
                    //
                    //
                    sqlCmdSQL.Parameters.Clear();
                    strSQL = new StringBuilder();
                    // Third pass, length 3. "Parafuso" gives PAR, while "Pa" still gives PA, so
                    // AAAZZZ can hold entries shorter than three characters.
                    strSQL.AppendFormat("Select Distinct Upper(substring(descricao,1,3)) as Letra from {0} Where 1=1 ", TabelaSql(tabela));
                    if (cod.Trim().Length > 0) { strSQL.Append(" and Codigo Like @Codigo "); sqlCmdSQL.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", cod); }
                    if (desc.Trim().Length > 0)
                    {
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQL.Append(" and (Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                            strSQL.Append(" OR ");
                            strSQL.Append("DescricaoWelmeNia Like @Descricao )");
                        }
                        else
                        {
                            strSQL.Append(" and Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }

                    }
                    if (gru.Trim().Length > 0) { strSQL.Append(" and Grupo=@Grupo "); sqlCmdSQL.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru; }
                    if (fam.Trim().Length > 0) { strSQL.Append(" and Familia=@Familia "); sqlCmdSQL.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam; }
                    if (sub.Trim().Length > 0) { strSQL.Append(" and SubFamilia=@SubFamilia "); sqlCmdSQL.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub; }
                    if (contrib.Trim().Length > 0) { strSQL.Append(" and Contribuinte Like @Contribuinte "); sqlCmdSQL.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", contrib); }
                    //
                    // A 26/09/2013 foi detectado que no primeiro nivel não ha filtro na situação ... !
                    // Deve ficar d/tda
                    //
                    //Situação
                    strSQL.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnSQL, utilizador, "Situacao"));

                    strSQL.Append(" Order By Upper(substring(descricao,1,3))");

                    sqlCmdSQL.CommandText = strSQL.ToString();
                    sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Letra"].Value = sqlReaderSQL["Letra"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    //Concluído passagem para a BD SQLite
                    //
                    sqlConnSQL.Close();
                    // Both connections are closed before the file is opened, so SQLite no longer
                    // holds it when it is read and then deleted.
                    sqlConnSQL.Dispose();
                    //
                    sqlCmdSQLite.Dispose();
                    sqlConnSQLite.Close();
                    sqlConnSQLite.Dispose();
                    //
                    // Passar o arquivo para string
                    //
                    string retVal = "";
                    // The whole file is read into one array and returned as a single Base64
                    // string, about a third larger than the file. For example, 3000 bytes become
                    // 4000 characters.
                    System.IO.FileStream fs = System.IO.File.Open(tmpPath, System.IO.FileMode.Open);
                    byte[] btFs = new byte[fs.Length];
                    fs.Read(btFs, 0, (int)fs.Length);
                    retVal = System.Convert.ToBase64String(btFs);
                    fs.Close();
                    //
                    // Apagar a bd temporaria do tablet
                    //
                    try { System.IO.File.Delete(tmpPath); }
                    catch (Exception exc) {; }
                    // A failed delete is ignored, so the Base64 text is returned even if the
                    // temporary file remains on disk.
                    sReturn = retVal;
                }
                break;
            }

            return sReturn;
        }

        public string VAUtil_OL_PesquisaFiltros(string sqlServer, string dbName, string uid, string pwd, string tabela)
        {
            // Builds a SQLite file with the distinct group, family and subfamily codes in use,
            // each with its description, plus the whole Localizacao list when tabela is produtos.
            // Only clientes, fornece and produtos are recognised, compared in lower case without
            // trimming. For any other value the command text stays empty and the first
            // ExecuteReader throws, so an exception leaves the method instead of exp_ text.
            // Connecting, retrying, encoding and deleting work as in VAUtil_OL_PesquisaInit.
            string sReturn = "";
            //
            //Conexão ao SqlServer
            //
            SqlConnection sqlConnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                sqlConnSQL.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }

            while (true)
            {
                //
                //Obter o Path completo da BD e criá-la, caso já não exista
                //
                string strConnSQLite = "";
                string tmpPath = "";
                // The tag pesq1 is used here. The inserts below expect Grupos, Familias,
                // SubFamilias and Localizacao to exist in the new file.
                strConnSQLite = CriaDBVAutil_OL_Tables(sqlConnSQL, "pesq1", dbName, uid, ref tmpPath);
                if (strConnSQLite.StartsWith("exp_"))
                {
                    if (strConnSQLite.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        //Para motivos vários
                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        sReturn = strConnSQLite;
                    }
                }
                else
                {
                    //
                    // Conexão SqlServer p/ obter os dados a transportar.
                    //
                    SqlCommand sqlCmdSQL = new SqlCommand();
                    sqlCmdSQL.Connection = sqlConnSQL;
                    //
                    // Conexão SQLite
                    //
                    SQLiteConnection sqlConnSQLite = new SQLiteConnection(strConnSQLite);
                    try
                    {
                        sqlConnSQLite.Open();
                    }
                    catch (Exception e)
                    {
                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    SQLiteCommand sqlCmdSQLite = new SQLiteCommand();
                    sqlCmdSQLite.Connection = sqlConnSQLite;

                    try
                    {
                        // As in the other searches, there is no rollback journal and no disk sync.
                        // The file exists only until it is encoded and deleted below.
                        sqlCmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                        sqlCmdSQLite.ExecuteNonQuery();
                        //----------------------------------------------
                        //So siga para a frente, caso der erro atraves !
                        //----------------------------------------------
                        sqlCmdSQLite.CommandText = "PRAGMA synchronous = 0";
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        //Para motivos vários
                        sqlCmdSQLite.Dispose();
                        // This releases both connections and commands, because the break skips the
                        // cleanup after the copy.
                        sqlConnSQLite.Close();
                        sqlConnSQLite.Dispose();

                        sqlCmdSQL.Dispose();

                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }
                    //
                    // Grupos
                    //
                    sqlCmdSQLite.CommandText = "Insert into Grupos (Codigo,Descricao) Values (@Codigo,@Descricao)";
                    // The two-parameter insert is reused for all rows of one list. Before each
                    // later list, the parameters are cleared and re-added along with the new
                    // insert text.
                    sqlCmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                    if (tabela.ToLower().Equals("clientes"))
                    {
                        // The inner join keeps only codes that have a row in the matching lookup
                        // table, so a client group missing from TabGrupoCli is not listed.
                        // with(nolock) reads without waiting on locks, so data from uncommitted
                        // work can appear. Unlike PesquisaInit, no filter or situation clause
                        // limits these lists.
                        sqlCmdSQL.CommandText = "select distinct clientes.Grupo as Codigo, TabGrupoCli.Descricao as Descricao from Clientes with(nolock) inner join TabGrupoCli with(nolock) on TabGrupoCli.Codigo=Clientes.Grupo Order by Clientes.Grupo";
                    }
                    else if (tabela.ToLower().Equals("fornece"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Fornece.Grupo as Codigo, TabGrupoFor.Descricao as Descricao from Fornece with(nolock) inner join TabGrupoFor with(nolock) on TabGrupoFor.Codigo=Fornece.Grupo Order by Fornece.Grupo";
                    }
                    else if (tabela.ToLower().Equals("produtos"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Produtos.Grupo as Codigo, TabGrupoPro.Descricao as Descricao from Produtos with(nolock) inner join TabGrupoPro with(nolock) on TabGrupoPro.Codigo=Produtos.Grupo Order by Produtos.Grupo";
                    }

                    // Rows are copied in code order, straight from the reader into the Grupos
                    // insert.
                    SqlDataReader sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Codigo"].Value = sqlReaderSQL["Codigo"];
                        sqlCmdSQLite.Parameters["@Descricao"].Value = sqlReaderSQL["Descricao"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    // Famiilias
                    //
                    sqlCmdSQLite.CommandText = "Insert into Familias (Codigo,Descricao) Values (@Codigo,@Descricao)";
                    sqlCmdSQLite.Parameters.Clear();
                    sqlCmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                    if (tabela.ToLower().Equals("clientes"))
                    {
                        // Families follow the same pattern, joined to TabFamCli, TabFamFor or
                        // TabFamPro depending on tabela.
                        sqlCmdSQL.CommandText = "select distinct clientes.Familia as Codigo, TabFamCli.Descricao as Descricao from Clientes with(nolock) inner join TabFamCli with(nolock) on TabFamCli.Codigo=Clientes.Familia Order by Clientes.Familia";
                    }
                    else if (tabela.ToLower().Equals("fornece"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Fornece.Familia as Codigo, TabFamFor.Descricao as Descricao from Fornece with(nolock) inner join TabFamFor with(nolock) on TabFamFor.Codigo=Fornece.Familia Order by Fornece.Familia";
                    }
                    else if (tabela.ToLower().Equals("produtos"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Produtos.Familia as Codigo, TabFamPro.Descricao as Descricao from Produtos with(nolock) inner join TabFamPro with(nolock) on TabFamPro.Codigo=Produtos.Familia Order by Produtos.Familia";
                    }

                    sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Codigo"].Value = sqlReaderSQL["Codigo"];
                        sqlCmdSQLite.Parameters["@Descricao"].Value = sqlReaderSQL["Descricao"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    // Sub Familias
                    //
                    sqlCmdSQLite.CommandText = "Insert into SubFamilias (Codigo,Descricao) Values (@Codigo,@Descricao)";
                    sqlCmdSQLite.Parameters.Clear();
                    sqlCmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                    if (tabela.ToLower().Equals("clientes"))
                    {
                        // Subfamilies follow the same pattern with the TabSubFam lookup tables.
                        sqlCmdSQL.CommandText = "select distinct clientes.SubFamilia as Codigo, TabSubFamCli.Descricao as Descricao from Clientes with(nolock) inner join TabSubFamCli with(nolock) on TabSubFamCli.Codigo=Clientes.SubFamilia Order by Clientes.SubFamilia";
                    }
                    else if (tabela.ToLower().Equals("fornece"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Fornece.SubFamilia as Codigo, TabSubFamFor.Descricao as Descricao from Fornece with(nolock) inner join TabSubFamFor with(nolock) on TabSubFamFor.Codigo=Fornece.SubFamilia Order by Fornece.SubFamilia";
                    }
                    else if (tabela.ToLower().Equals("produtos"))
                    {
                        sqlCmdSQL.CommandText = "select distinct Produtos.SubFamilia as Codigo, TabSubFamPro.Descricao as Descricao from Produtos with(nolock) inner join TabSubFamPro with(nolock) on TabSubFamPro.Codigo=Produtos.SubFamilia Order by Produtos.SubFamilia";
                    }

                    sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Codigo"].Value = sqlReaderSQL["Codigo"];
                        sqlCmdSQLite.Parameters["@Descricao"].Value = sqlReaderSQL["Descricao"];
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    // Localizaçãoo quando for produtos
                    //
                    if (tabela.ToLower().Equals("produtos"))
                    {
                        // Only for products: copies every Localizacao row, with no join to
                        // Produtos and no filter, so locations not used by any product are
                        // included.
                        sqlCmdSQLite.CommandText = "Insert into Localizacao (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        sqlCmdSQLite.Parameters.Clear();
                        sqlCmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                        sqlCmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);

                        sqlCmdSQL.CommandText = "select Codigo, Descricao from Localizacao Order by Codigo";
                        sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                        while (sqlReaderSQL.Read())
                        {
                            sqlCmdSQLite.Parameters["@Codigo"].Value = sqlReaderSQL["Codigo"];
                            sqlCmdSQLite.Parameters["@Descricao"].Value = sqlReaderSQL["Descricao"];
                            sqlCmdSQLite.ExecuteNonQuery();
                        }
                        sqlReaderSQL.Close();
                    }
                    //
                    //Concluído passagem para a BD SQLite
                    //
                    sqlConnSQL.Close();
                    // Both connections are closed before the file is opened for reading and
                    // deleted.
                    sqlConnSQL.Dispose();
                    //
                    sqlCmdSQLite.Dispose();
                    sqlConnSQLite.Close();
                    sqlConnSQLite.Dispose();
                    //
                    // Passar o arquivo para string
                    //
                    string retVal = "";
                    // The finished file is read whole and encoded as one Base64 string.
                    System.IO.FileStream fs = System.IO.File.Open(tmpPath, System.IO.FileMode.Open);
                    byte[] btFs = new byte[fs.Length];
                    fs.Read(btFs, 0, (int)fs.Length);
                    retVal = System.Convert.ToBase64String(btFs);
                    fs.Close();
                    //
                    // Apagar a bd temporaria do tablet
                    //
                    try { System.IO.File.Delete(tmpPath); }
                    catch (Exception exc) {; }
                    // Deletion errors are swallowed, so the encoded data is still returned.
                    sReturn = retVal;
                }
                break;
            }

            return sReturn;
        }

        public string VAUtil_OL_PesquisaResult(string sqlServer, string dbName, string uid, string pwd, string tabela, string letra, string cod, string desc, string gru, string fam, string sub, string contrib, string utilizador)
        {
            // Builds a SQLite file with one TabelaResult row for each row of tabela whose
            // description starts with letra, ordered by code. The prefix length comes from letra,
            // so entries from the AZ, AAZZ or AAAZZZ lists of VAUtil_OL_PesquisaInit fit directly.
            // Clients bring type, Diversos, contributor and Movimenta values, while other tables
            // get defaults for those columns. letra and every filter argument must be non-null.
            string sReturn = "";
            //
            //Conexão ao SqlServer
            //
            SqlConnection sqlConnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                sqlConnSQL.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }

            while (true)
            {
                //
                //Obter o Path completo da BD e criá-la, caso já não exista
                //
                string strConnSQLite = "";
                string tmpPath = "";
                // The tag pesq2 is used here. The insert below expects TabelaResult to exist in
                // the new file.
                strConnSQLite = CriaDBVAutil_OL_Tables(sqlConnSQL, "pesq2", dbName, uid, ref tmpPath);
                if (strConnSQLite.StartsWith("exp_"))
                {
                    if (strConnSQLite.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        //Para motivos vários
                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        sReturn = strConnSQLite;
                    }
                }
                else
                {
                    //
                    // Conexão SqlServer p/ obter os dados a transportar.
                    //
                    SqlCommand sqlCmdSQL = new SqlCommand();
                    sqlCmdSQL.Connection = sqlConnSQL;
                    //
                    // Conexão SQLite
                    //
                    SQLiteConnection sqlConnSQLite = new SQLiteConnection(strConnSQLite);
                    try
                    {
                        sqlConnSQLite.Open();
                    }
                    catch (Exception e)
                    {
                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    SQLiteCommand sqlCmdSQLite = new SQLiteCommand();
                    sqlCmdSQLite.Connection = sqlConnSQLite;

                    try
                    {
                        // As in the other searches, there is no rollback journal and no sync for
                        // this temporary file.
                        sqlCmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                        sqlCmdSQLite.ExecuteNonQuery();
                        //----------------------------------------------
                        //So siga para a frente, caso der erro atraves !
                        //----------------------------------------------
                        sqlCmdSQLite.CommandText = "PRAGMA synchronous = 0";
                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        //Para motivos vários
                        sqlCmdSQLite.Dispose();
                        // Everything opened so far is released here, because the break skips the
                        // cleanup after the copy.
                        sqlConnSQLite.Close();
                        sqlConnSQLite.Dispose();

                        sqlCmdSQL.Dispose();

                        sqlConnSQL.Close();
                        sqlConnSQL.Dispose();

                        sReturn = string.Format("exp_{0}", e.Message);
                        break;
                    }
                    
                    // TabelaResult gets seven columns for every table. The parameter named
                    // @DescricaoWelmeNia fills the column DescricaoAgeMar.
                    sqlCmdSQLite.CommandText = "Insert into TabelaResult (Codigo,Descricao,DescricaoAgeMar,TipoCli,Diversos,Contribuinte,Movimenta) Values (@Codigo,@Descricao,@DescricaoWelmeNia,@TipoCli,@Diversos,@Contribuinte,@Movimenta)";
                    sqlCmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@DescricaoWelmeNia", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@TipoCli", System.Data.DbType.String);
                    // Diversos and Movimenta are bound as integers, the rest as strings.
                    sqlCmdSQLite.Parameters.Add("@Diversos", System.Data.DbType.Int32);
                    sqlCmdSQLite.Parameters.Add("@Contribuinte", System.Data.DbType.String);
                    sqlCmdSQLite.Parameters.Add("@Movimenta", System.Data.DbType.Int32);

                    // @letra takes letra as given, while the substring length below uses its
                    // trimmed length. For example, "PA" compares substring(descricao,1,2) with
                    // "PA". Whether case is ignored depends on the column's collation.
                    sqlCmdSQL.Parameters.Add("@letra", System.Data.SqlDbType.VarChar).Value = letra;
                    StringBuilder strSQL = new StringBuilder();
                    //
                    // 07/04/2013
                    //
                    if (tabela.ToUpper() == "CLIENTES")
                    {
                        // For clients, TabSituacao is joined to fetch Movimenta for the client's
                        // Situacao. The left outer join keeps clients whose Situacao has no
                        // TabSituacao row, with a null Movimenta. Columns carry the Clientes
                        // prefix because TabSituacao also has a codigo column.
                        strSQL.AppendFormat("select Clientes.codigo,Clientes.descricao,Clientes.TipoCli,Clientes.Diversos,Clientes.Contribuinte, TabSituacao.Movimenta from {0} left outer join TabSituacao on TabSituacao.codigo=Clientes.Situacao Where substring(Clientes.descricao,1,{1})=@letra ", TabelaSql(tabela), letra.Trim().Length);
                        if (cod.Trim().Length > 0) { strSQL.Append(" and Clientes.Codigo Like @Codigo "); sqlCmdSQL.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",cod);}
                        // For clients the description filter looks only at Clientes.Descricao.
                        if (desc.Trim().Length > 0) { strSQL.Append(" and Clientes.Descricao Like @Descricao "); sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",desc);}
                        if (gru.Trim().Length > 0) { strSQL.Append(" and Clientes.Grupo=@Grupo "); sqlCmdSQL.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;}
                        if (fam.Trim().Length > 0) { strSQL.Append(" and Clientes.Familia=@Familia "); sqlCmdSQL.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam; }
                        if (sub.Trim().Length > 0) { strSQL.Append(" and Clientes.SubFamilia=@SubFamilia "); sqlCmdSQL.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub; }
                        //
                        // 22/10/2013 --> Passar para o default (antes era xxx.%)
                        //            --> Alguns convívio começavam por %.
                        //
                        //Situação
                        strSQL.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnSQL, utilizador, "Clientes.Situacao"));
                    }
                    else
                    {
                        // Products also select descricaoagemar, which the row loop copies into
                        // TabelaResult. Other tables select only code and description.
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQL.AppendFormat("select codigo,descricao, descricaoagemar from {0} Where substring(descricao,1,{1})=@letra ", TabelaSql(tabela), letra.Trim().Length);
                        }
                        else
                        {
                            strSQL.AppendFormat("select codigo,descricao from {0} Where substring(descricao,1,{1})=@letra ", TabelaSql(tabela), letra.Trim().Length);
                        }
                        if (cod.Trim().Length > 0) { strSQL.Append(" and Codigo Like @Codigo "); sqlCmdSQL.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",cod);}
                        if (desc.Trim().Length > 0) 
                        {
                            if (tabela.ToLower().Trim().Equals("produtos"))
                            {
                                strSQL.Append(" and (Descricao Like @Descricao ");
                                strSQL.Append(" OR ");
                                strSQL.Append("DescricaoWelmeNia Like @Descricao )");
                            }
                            else
                            {
                                strSQL.Append(" and Descricao Like @Descricao ");
                            }
                            // @Descricao is added once after either branch, since the products
                            // clause refers to it twice.
                            sqlCmdSQL.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%", desc); 
                        }
                        if (gru.Trim().Length > 0) { strSQL.Append(" and Grupo=@Grupo "); sqlCmdSQL.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar).Value = gru;}
                        if (fam.Trim().Length > 0) { strSQL.Append(" and Familia=@Familia "); sqlCmdSQL.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar).Value = fam; }
                        if (sub.Trim().Length > 0) { strSQL.Append(" and SubFamilia=@SubFamilia "); sqlCmdSQL.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar).Value = sub; }

                        //
                        // 22/10/2013 --> Passar para o default (antes era xxx.%)
                        //            --> Alguns convívio começavam por %.
                        //
                        //Situação
                        strSQL.Append(FenraTroGest.sqlSituacoesPesquisa(sqlConnSQL, utilizador, "Situacao"));
                    }

                    // The contributor filter comes after both branches, so it applies to every
                    // table and carries no Clientes prefix.
                    if (contrib.Trim().Length > 0) { strSQL.Append(" and Contribuinte Like @Contribuinte "); sqlCmdSQL.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar).Value = string.Format("%{0}%",contrib);}

                    // CLIENTES is matched with ToUpper and no Trim, so " clientes" falls into the
                    // general branch. The products checks in this method trim first.
                    if (tabela.ToUpper() == "CLIENTES") strSQL.Append(" Order By Clientes.Codigo ");
                    else strSQL.Append(" Order By Codigo ");


                    sqlCmdSQL.CommandText = strSQL.ToString();
                    SqlDataReader sqlReaderSQL = sqlCmdSQL.ExecuteReader();
                    while (sqlReaderSQL.Read())
                    {
                        sqlCmdSQLite.Parameters["@Codigo"].Value = sqlReaderSQL["Codigo"];
                        sqlCmdSQLite.Parameters["@Descricao"].Value = sqlReaderSQL["Descricao"];
                        // @DescricaoWelmeNia is set only for products, from DescricaoAgeMar. For
                        // other tables it is never assigned.
                        if (tabela.Trim().ToLower().Equals("produtos"))
                        {
                            sqlCmdSQLite.Parameters["@DescricaoWelmeNia"].Value = sqlReaderSQL["DescricaoAgeMar"];
                        }

                        // Clients copy TipoCli, Diversos, Contribuinte and Movimenta from the row
                        // as read, including a null Movimenta from the outer join.
                        if (tabela.ToUpper() == "CLIENTES")
                        {
                            //
                            // 07/04/2013
                            //
                            sqlCmdSQLite.Parameters["@TipoCli"].Value = sqlReaderSQL["TipoCli"];
                            sqlCmdSQLite.Parameters["@Diversos"].Value = sqlReaderSQL["Diversos"];
                            sqlCmdSQLite.Parameters["@Contribuinte"].Value = sqlReaderSQL["Contribuinte"];
                            sqlCmdSQLite.Parameters["@Movimenta"].Value = sqlReaderSQL["Movimenta"];
                        }
                        else
                        {
                            // Other tables store an empty TipoCli and Contribuinte and a Diversos
                            // of 0. @Movimenta is not assigned on this path.
                            sqlCmdSQLite.Parameters["@TipoCli"].Value = "";
                            sqlCmdSQLite.Parameters["@Diversos"].Value = 0;
                            sqlCmdSQLite.Parameters["@Contribuinte"].Value = "";
                        }


                        sqlCmdSQLite.ExecuteNonQuery();
                    }
                    sqlReaderSQL.Close();
                    //
                    //Concluído passagem para a BD SQLite
                    //
                    sqlConnSQL.Close();
                    // The SQL Server connection is released before the SQLite one, and both are
                    // closed before the file is read.
                    sqlConnSQL.Dispose();
                    //
                    sqlCmdSQLite.Dispose();
                    sqlConnSQLite.Close();
                    sqlConnSQLite.Dispose();
                    //
                    // Passar o arquivo para string
                    //
                    string retVal = "";
                    // The finished file is read whole and encoded as a single Base64 string.
                    System.IO.FileStream fs = System.IO.File.Open(tmpPath, System.IO.FileMode.Open);
                    byte[] btFs = new byte[fs.Length];
                    fs.Read(btFs, 0, (int)fs.Length);
                    retVal = System.Convert.ToBase64String(btFs);
                    fs.Close();
                    //
                    // Apagar a bd temporaria do tablet
                    //
                    try { System.IO.File.Delete(tmpPath); }
                    catch (Exception exc) {; }
                    // A failed delete is ignored, so the encoded rows are still returned.
                    sReturn = retVal;
                }
                break;
            }

            return sReturn;
        }
    }
}
