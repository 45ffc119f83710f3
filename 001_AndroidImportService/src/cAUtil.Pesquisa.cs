/*
 * Answers search requests by copying rows from a SQL Server database into a temporary SQLite file
 * and returning that file as one Base64 string. AUtil_OL_PesquisaInit fills the file with the
 * distinct 1-, 2- and 3-character uppercase prefixes of "descricao" in the chosen table, narrowed
 * by the caller's filters. AUtil_OL_PesquisaFiltros fills it with the code/description pairs of
 * groups, families and subfamilies, plus warehouses and locations for products. Both call
 * CriaDBAutil_OL_Tables to get the empty file and its connection string, then tune SQLite for bulk
 * inserts, copy rows, close both connections, read and delete the file. Failures come back as
 * strings starting with "exp_" instead of exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Timers;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Xml.Serialization;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SQLite;
using Ionic.Zip;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns a Base64 SQLite file holding the distinct description prefixes that match the
        /// filters, or an "exp_" message. Every filter string must be non-null because each one is
        /// trimmed before it is tested; a blank or all-space filter adds no condition.
        /// </summary>
        public string AUtil_OL_PesquisaInit(string sqlServer, string dbName, string uid, string pwd, string tabela, string cod, string desc, string gru, string fam, string sub, string contrib, string utilizador, string obrascli)
        {
            // Set on every exit from the loop below: either the Base64 file content or an "exp_"
            // message.
            string vsRetorno = "";
            // The table name is put into the SQL text with string formatting, not as a parameter,
            // so it must look like an identifier. It must start with a letter or underscore and
            // may contain only letters, digits, underscores and dots: "dbo.Produtos" passes,
            // "Produtos x" fails.
            if (tabela == null || !System.Text.RegularExpressions.Regex.IsMatch(tabela.Trim(), @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {
                // Returned before any connection is opened, so nothing needs closing.
                return "exp_Tabela invalida";
            }
            // Opened once and shared by all three prefix queries and by the situation clause
            // lookup.
            SqlConnection cliSQLO = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cliSQLO.Open();
            }
            catch (Exception e)
            {
                // The connection error text is passed back with the same "exp_" prefix the callers
                // test for.
                return string.Format("exp_{0}", e.Message);
            }
            // Runs until a break; only the "exp_exists" answer from the file creator makes it go
            // round again, and each pass asks for a new file.
            while (true)
            {
                string dbFile = "";
                // The "pesq0" argument selects which set of tables is created; on success the
                // return value is the SQLite connection string and dbFile receives the path of the
                // new file.
                string dbCon = CriaDBAutil_OL_Tables(cliSQLO, "pesq0", dbName, uid, ref dbFile);
                if (dbCon.StartsWith("exp_"))
                {
                    // Compared after ToLower, so any casing of "exists" leads to another attempt,
                    // while the "exp_" prefix test above is case-sensitive.
                    if (dbCon.ToLower() == "exp_exists")
                    {
                        continue;
                    }

                    // Any other creation error ends the method with the SQL connection closed and
                    // the error text as the result.
                    cliSQLO.Close();
                    cliSQLO.Dispose();
                    vsRetorno = dbCon;
                    break;
                }
                else
                {
                    SqlCommand cmdSQLOLcon = new SqlCommand();
                    cmdSQLOLcon.Connection = cliSQLO;

                    SQLiteConnection cliSQLi = new SQLiteConnection(dbCon);
                    try
                    {
                        cliSQLi.Open();
                    }
                    catch (Exception e)
                    {
                        vsRetorno = string.Format("exp_{0}", e.Message);
                        break;
                    }
                    SQLiteCommand cmdSQLi = new SQLiteCommand();
                    cmdSQLi.Connection = cliSQLi;

                    try
                    {
                        // Turning off the rollback journal and the sync to disk speeds up the many
                        // single-row inserts; the file is a throwaway copy that is deleted once
                        // read.
                        cmdSQLi.CommandText = @"PRAGMA journal_mode = OFF";
                        cmdSQLi.ExecuteNonQuery();
                        cmdSQLi.CommandText = @"PRAGMA synchronous = 0";
                        cmdSQLi.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        cmdSQLi.Dispose();
                        cliSQLi.Close();
                        cliSQLi.Dispose();
                        cmdSQLOLcon.Dispose();
                        cliSQLO.Close();
                        cliSQLO.Dispose();
                        vsRetorno = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    /*
                    **  Letra1
                    */
                    cmdSQLOLcon.Parameters.Clear();
                    // One command and one parameter object are reused for every inserted row; only
                    // the parameter value changes inside the read loop.
                    cmdSQLi.CommandText = "Insert into AZ (Letra) Values (@Letra)";
                    cmdSQLi.Parameters.Add("@Letra", System.Data.DbType.String);

                    StringBuilder strSQLOL = new StringBuilder();
                    // "Where 1=1" lets each optional filter below be appended with a leading "and"
                    // whether or not another filter came before it.
                    strSQLOL.AppendFormat("Select Distinct Upper(substring(descricao,1,1)) as Letra from {0} Where 1=1 ", tabela);
                    // The code filter matches anywhere in the value: cod "12" becomes the pattern
                    // "%12%". For the "obras" table the compared column is NumObra instead of
                    // Codigo.
                    if (cod.Trim().Length > 0)
                    {
                        if (!tabela.ToLower().Trim().Equals("obras"))
                        {
                            strSQLOL.Append(" and Codigo Like @Codigo ");
                            cmdSQLOLcon.Parameters.Add("@Codigo", SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                        }
                        else
                        {
                            strSQLOL.Append(" and NumObra Like @Codigo ");
                            cmdSQLOLcon.Parameters.Add("@Codigo", SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                        }
                    }
                    // Unlike the Like filters, the client filter is an exact match, and its
                    // parameter is declared with a length of 10.
                    if (obrascli.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Cliente = @Cliente ");
                        cmdSQLOLcon.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = string.Format("{0}", obrascli);
                    }
                    // For "produtos" the same @Descricao parameter is tested against two columns,
                    // so a row matches when either description contains the text.
                    if (desc.Trim().Length > 0)
                    {
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQLOL.Append(" and (Descricao Like @Descricao  OR DescricaoAgeMar Like @Descricao )");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                        else
                        {
                            strSQLOL.Append(" and Descricao Like @Descricao ");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                    }
                    // Group, family and subfamily are exact matches, with no wildcards added.
                    if (gru.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Grupo=@Grupo ");
                        cmdSQLOLcon.Parameters.Add("@Grupo", SqlDbType.VarChar).Value = gru;
                    }
                    if (fam.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Familia=@Familia ");
                        cmdSQLOLcon.Parameters.Add("@Familia", SqlDbType.VarChar).Value = fam;
                    }
                    if (sub.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and SubFamilia=@SubFamilia ");
                        cmdSQLOLcon.Parameters.Add("@SubFamilia", SqlDbType.VarChar).Value = sub;
                    }
                    if (contrib.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Contribuinte Like @Contribuinte ");
                        cmdSQLOLcon.Parameters.Add("@Contribuinte", SqlDbType.VarChar).Value = string.Format("%{0}%", contrib);
                    }
                    // The text returned for this user is placed after the filters and before the
                    // Order By, on the same shared connection.
                    strSQLOL.Append(FenraTroGest.sqlSituacoesPesquisa(cliSQLO, utilizador, "Situacao"));
                    // With Distinct, SQL Server only allows ordering by an expression that is in
                    // the select list, so the Order By repeats the exact prefix expression.
                    strSQLOL.Append(" Order By Upper(substring(descricao,1,1))");

                    cmdSQLOLcon.CommandText = strSQLOL.ToString();
                    SqlDataReader datRdrgen = cmdSQLOLcon.ExecuteReader();
                    // Each distinct prefix becomes one row in AZ; descriptions "parafuso" and
                    // "porca" give the two rows "P" only once, since Distinct merges them.
                    while (datRdrgen.Read())
                    {
                        cmdSQLi.Parameters["@Letra"].Value = datRdrgen["Letra"];
                        cmdSQLi.ExecuteNonQuery();
                    }
                    datRdrgen.Close();


                    /*
                    **  Letra2
                    */
                    cmdSQLi.CommandText = "Insert into AAZZ (Letra) Values (@Letra)";
                    // The insert command is reused, so its parameter list is rebuilt for the new
                    // statement.
                    cmdSQLi.Parameters.Clear();
                    cmdSQLi.Parameters.Add("@Letra", System.Data.DbType.String);

                    // The same SqlCommand is reused; clearing its parameters lets this pass add
                    // only the names its own clauses use without adding any name a second time.
                    cmdSQLOLcon.Parameters.Clear();
                    strSQLOL = new StringBuilder();
                    // Two-character prefixes go to AAZZ: "parafuso" gives "PA". A one-character
                    // description yields a one-character value here, since substring stops at the
                    // end of the text.
                    strSQLOL.AppendFormat("Select Distinct Upper(substring(descricao,1,2)) as Letra from {0} Where 1=1 ", tabela);
                    if (cod.Trim().Length > 0)
                    {
                        // Same column choice as the first pass, written as a conditional
                        // expression.
                        strSQLOL.Append(tabela.ToLower().Trim().Equals("obras") ? " and NumObra Like @Codigo " : " and Codigo Like @Codigo ");
                        cmdSQLOLcon.Parameters.Add("@Codigo", SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                    }
                    if (desc.Trim().Length > 0)
                    {
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQLOL.Append(" and (Descricao Like @Descricao  OR DescricaoAgeMar Like @Descricao )");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                        else
                        {
                            strSQLOL.Append(" and Descricao Like @Descricao ");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                    }
                    if (gru.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Grupo=@Grupo ");
                        cmdSQLOLcon.Parameters.Add("@Grupo", SqlDbType.VarChar).Value = gru;
                    }
                    if (fam.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Familia=@Familia ");
                        cmdSQLOLcon.Parameters.Add("@Familia", SqlDbType.VarChar).Value = fam;
                    }
                    if (sub.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and SubFamilia=@SubFamilia ");
                        cmdSQLOLcon.Parameters.Add("@SubFamilia", SqlDbType.VarChar).Value = sub;
                    }
                    if (contrib.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Contribuinte Like @Contribuinte ");
                        cmdSQLOLcon.Parameters.Add("@Contribuinte", SqlDbType.VarChar).Value = string.Format("%{0}%", contrib);
                    }
                    // The filters are appended in a different order than in the first pass;
                    // because parameters are bound by name, the result is the same set of rows.
                    if (obrascli.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Cliente = @Cliente ");
                        cmdSQLOLcon.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = string.Format("{0}", obrascli);
                    }

                    strSQLOL.Append(FenraTroGest.sqlSituacoesPesquisa(cliSQLO, utilizador, "Situacao"));
                    strSQLOL.Append(" Order By Upper(substring(descricao,1,2))");

                    cmdSQLOLcon.CommandText = strSQLOL.ToString();
                    datRdrgen = cmdSQLOLcon.ExecuteReader();
                    while (datRdrgen.Read())
                    {
                        cmdSQLi.Parameters["@Letra"].Value = datRdrgen["Letra"];
                        cmdSQLi.ExecuteNonQuery();
                    }
                    datRdrgen.Close();

                    /*
                    **  Letra3
                    */
                    cmdSQLi.CommandText = "Insert into AAAZZZ (Letra) Values (@Letra)";
                    cmdSQLi.Parameters.Clear();
                    cmdSQLi.Parameters.Add("@Letra", System.Data.DbType.String);

                    cmdSQLOLcon.Parameters.Clear();
                    strSQLOL = new StringBuilder();
                    // Three-character prefixes go to AAAZZZ: "parafuso" gives "PAR". The filters
                    // are the same as in the two passes above.
                    strSQLOL.AppendFormat("Select Distinct Upper(substring(descricao,1,3)) as Letra from {0} Where 1=1 ", tabela);
                    if (cod.Trim().Length > 0)
                    {
                        strSQLOL.Append(tabela.ToLower().Trim().Equals("obras") ? " and NumObra Like @Codigo " : " and Codigo Like @Codigo ");
                        cmdSQLOLcon.Parameters.Add("@Codigo", SqlDbType.VarChar).Value = string.Format("%{0}%", cod);
                    }
                    if (desc.Trim().Length > 0)
                    {
                        if (tabela.ToLower().Trim().Equals("produtos"))
                        {
                            strSQLOL.Append(" and (Descricao Like @Descricao  OR DescricaoAgeMar Like @Descricao )");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                        else
                        {
                            strSQLOL.Append(" and Descricao Like @Descricao ");
                            cmdSQLOLcon.Parameters.Add("@Descricao", SqlDbType.VarChar).Value = string.Format("%{0}%", desc);
                        }
                    }
                    if (gru.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Grupo=@Grupo ");
                        cmdSQLOLcon.Parameters.Add("@Grupo", SqlDbType.VarChar).Value = gru;
                    }
                    if (fam.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Familia=@Familia ");
                        cmdSQLOLcon.Parameters.Add("@Familia", SqlDbType.VarChar).Value = fam;
                    }
                    if (sub.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and SubFamilia=@SubFamilia ");
                        cmdSQLOLcon.Parameters.Add("@SubFamilia", SqlDbType.VarChar).Value = sub;
                    }
                    if (contrib.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Contribuinte Like @Contribuinte ");
                        cmdSQLOLcon.Parameters.Add("@Contribuinte", SqlDbType.VarChar).Value = string.Format("%{0}%", contrib);
                    }
                    if (obrascli.Trim().Length > 0)
                    {
                        strSQLOL.Append(" and Cliente = @Cliente ");
                        cmdSQLOLcon.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = string.Format("{0}", obrascli);
                    }
                    strSQLOL.Append(FenraTroGest.sqlSituacoesPesquisa(cliSQLO, utilizador, "Situacao"));
                    strSQLOL.Append(" Order By Upper(substring(descricao,1,3))");

                    cmdSQLOLcon.CommandText = strSQLOL.ToString();
                    datRdrgen = cmdSQLOLcon.ExecuteReader();
                    // Any exception thrown by these reads or inserts is not turned into an "exp_"
                    // string and leaves the method.
                    while (datRdrgen.Read())
                    {
                        cmdSQLi.Parameters["@Letra"].Value = datRdrgen["Letra"];
                        cmdSQLi.ExecuteNonQuery();
                    }
                    datRdrgen.Close();

                    // The SQL Server work is finished once the third reader is closed, so the
                    // connection is released before the file is handled.
                    cliSQLO.Close();
                    cliSQLO.Dispose();

                    // The SQLite connection is closed before the file is opened, so the read sees
                    // the finished database.
                    cmdSQLi.Dispose();
                    cliSQLi.Close();
                    cliSQLi.Dispose();

                    string fileb64 = "";

                    FileStream fS;
                    // The whole file is loaded into memory. Base64 turns every 3 bytes into 4
                    // characters, so a 30,000-byte file becomes a 40,000-character result.
                    fS = File.Open(dbFile, FileMode.Open);
                    // Create a byte array of file with size of filestream length.
                    byte[] b = new byte[fS.Length];
                    //Read fileStream into byte array.
                    fS.Read(b, 0, (int)fS.Length);
                    //Convert byte array to Base64 string.
                    fileb64 = Convert.ToBase64String(b);
                    fS.Close();

                    try
                    {
                        // A failed delete is ignored: the caller still gets the content, and the
                        // file may stay on disk.
                        File.Delete(dbFile);
                    }
                    catch (Exception erre)
                    {

                    }

                    // The standard Base64 alphabet has no underscore, so a successful result can
                    // never begin with "exp_" and be mistaken for an error.
                    vsRetorno = fileb64;
                    break;
                }
            }
            return vsRetorno;
        }

        /// <summary>
        /// Returns a Base64 SQLite file holding the filter lists for a table, or an "exp_" message.
        /// The table name is only compared here and never placed in SQL text. The comparisons are
        /// case-insensitive but expect no surrounding spaces.
        /// </summary>
        public string AUtil_OL_PesquisaFiltros(string sqlServer, string dbName, string uid, string pwd, string tabela)
        {
            string vsRetorno = "";
            SqlConnection cliSQLO = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cliSQLO.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            while (true)
            {
                string dbFile = "";
                // "pesq1" asks the creator for the filter-list tables; the retry on "exp_exists"
                // works as in AUtil_OL_PesquisaInit.
                string dbCon = CriaDBAutil_OL_Tables(cliSQLO, "pesq1", dbName, uid, ref dbFile);
                if (dbCon.StartsWith("exp_"))
                {
                    if (dbCon.ToLower() == "exp_exists")
                    {
                        continue;
                    }

                    cliSQLO.Close();
                    cliSQLO.Dispose();
                    vsRetorno = dbCon;
                    break;
                }
                else
                {
                    SqlCommand cmdSQLOLcon = new SqlCommand();
                    cmdSQLOLcon.Connection = cliSQLO;

                    SQLiteConnection cliSQLi = new SQLiteConnection(dbCon);
                    try
                    {
                        cliSQLi.Open();
                    }
                    catch (Exception e)
                    {
                        vsRetorno = string.Format("exp_{0}", e.Message);
                        break;
                    }
                    SQLiteCommand cmdSQLi = new SQLiteCommand();
                    cmdSQLi.Connection = cliSQLi;

                    try
                    {
                        cmdSQLi.CommandText = @"PRAGMA journal_mode = OFF";
                        cmdSQLi.ExecuteNonQuery();
                        cmdSQLi.CommandText = @"PRAGMA synchronous = 0";
                        cmdSQLi.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        cmdSQLi.Dispose();
                        cliSQLi.Close();
                        cliSQLi.Dispose();
                        cmdSQLOLcon.Dispose();
                        cliSQLO.Close();
                        cliSQLO.Dispose();
                        vsRetorno = string.Format("exp_{0}", e.Message);
                        break;
                    }

                    //Grupos
                    if (!tabela.ToLower().Equals("obras"))
                    {
                        // Both parameters are created once and their values are overwritten for
                        // each copied row.
                        cmdSQLi.CommandText = "Insert into Grupos (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        cmdSQLi.Parameters.Add("@Codigo", System.Data.DbType.String);
                        cmdSQLi.Parameters.Add("@Descricao", System.Data.DbType.String);
                        if (tabela.ToLower().Equals("clientes"))
                        {
                            // The inner join keeps only group codes that have a row in the
                            // description table, and Distinct leaves one row per code. The
                            // with(nolock) hints read without taking shared locks, so rows being
                            // changed by other sessions can be seen.
                            cmdSQLOLcon.CommandText = "select distinct clientes.Grupo as Codigo, TabGrupoCli.Descricao as Descricao from Cl" +
                                "ientes with(nolock) inner join TabGrupoCli with(nolock) on TabGrupoCli.Codigo=Clientes.Grupo Order by Clientes.Gru" +
                                "po";
                        }
                        else if (tabela.ToLower().Equals("fornece"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Fornece.Grupo as Codigo, TabGrupoFor.Descricao as Descricao from Fornec" +
                                "e with(nolock) inner join TabGrupoFor with(nolock) on TabGrupoFor.Codigo=Fornece.Grupo Order by Fornece.Grupo";
                        }
                        else if (tabela.ToLower().Equals("produtos"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Produtos.Grupo as Codigo, TabGrupoPro.Descricao as Descricao from Prod" +
                                "utos with(nolock) inner join TabGrupoPro with(nolock) on TabGrupoPro.Codigo=Produtos.Grupo Order by Produtos.Gru" +
                                "po";
                        }
                        // Copies every code and description pair into the SQLite Grupos table one
                        // insert at a time, in code order.
                        SqlDataReader gruSQLREader = cmdSQLOLcon.ExecuteReader();
                        while (gruSQLREader.Read())
                        {
                            cmdSQLi.Parameters["@Codigo"].Value = gruSQLREader["Codigo"];
                            cmdSQLi.Parameters["@Descricao"].Value = gruSQLREader["Descricao"];
                            cmdSQLi.ExecuteNonQuery();
                        }
                        gruSQLREader.Close();

                        //Familias
                        cmdSQLi.CommandText = "Insert into Familias (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        cmdSQLi.Parameters.Clear();
                        cmdSQLi.Parameters.Add("@Codigo", System.Data.DbType.String);
                        cmdSQLi.Parameters.Add("@Descricao", System.Data.DbType.String);
                        if (tabela.ToLower().Equals("clientes"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct clientes.Familia as Codigo, TabFamCli.Descricao as Descricao from " +
                                "Clientes with(nolock) inner join TabFamCli with(nolock) on TabFamCli.Codigo=Clientes.Familia Order by Clientes" +
                                ".Familia";
                        }
                        else if (tabela.ToLower().Equals("fornece"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Fornece.Familia as Codigo, TabFamFor.Descricao as Descricao from For" +
                                "nece with(nolock) inner join TabFamFor with(nolock) on TabFamFor.Codigo=Fornece.Familia Order by Fornece.Famil" +
                                "ia";
                        }
                        else if (tabela.ToLower().Equals("produtos"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Produtos.Familia as Codigo, TabFamPro.Descricao as Descricao from Pr" +
                                "odutos with(nolock) inner join TabFamPro with(nolock) on TabFamPro.Codigo=Produtos.Familia Order by Produtos.Fa" +
                                "milia";
                        }
                        gruSQLREader = cmdSQLOLcon.ExecuteReader();
                        while (gruSQLREader.Read())
                        {
                            cmdSQLi.Parameters["@Codigo"].Value = gruSQLREader["Codigo"];
                            cmdSQLi.Parameters["@Descricao"].Value = gruSQLREader["Descricao"];
                            cmdSQLi.ExecuteNonQuery();
                        }
                        gruSQLREader.Close();

                        //SubFamilias
                        cmdSQLi.CommandText = "Insert into SubFamilias (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        cmdSQLi.Parameters.Clear();
                        cmdSQLi.Parameters.Add("@Codigo", System.Data.DbType.String);
                        cmdSQLi.Parameters.Add("@Descricao", System.Data.DbType.String);
                        if (tabela.ToLower().Equals("clientes"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct clientes.SubFamilia as Codigo, TabSubFamCli.Descricao as Descricao fr" +
                                "om Clientes with(nolock) inner join TabSubFamCli with(nolock) on TabSubFamCli.Codigo=Clientes.SubFamilia Order" +
                                " by Clientes.SubFamilia";
                        }
                        else if (tabela.ToLower().Equals("fornece"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Fornece.SubFamilia as Codigo, TabSubFamFor.Descricao as Descricao fr" +
                                "om Fornece with(nolock) inner join TabSubFamFor with(nolock) on TabSubFamFor.Codigo=Fornece.SubFamilia Order by" +
                                " Fornece.SubFamilia";
                        }
                        else if (tabela.ToLower().Equals("produtos"))
                        {
                            cmdSQLOLcon.CommandText = "select distinct Produtos.SubFamilia as Codigo, TabSubFamPro.Descricao as Descricao f" +
                                "rom Produtos with(nolock) inner join TabSubFamPro with(nolock) on TabSubFamPro.Codigo=Produtos.SubFamilia Order" +
                                " by Produtos.SubFamilia";
                        }
                        gruSQLREader = cmdSQLOLcon.ExecuteReader();
                        while (gruSQLREader.Read())
                        {
                            cmdSQLi.Parameters["@Codigo"].Value = gruSQLREader["Codigo"];
                            cmdSQLi.Parameters["@Descricao"].Value = gruSQLREader["Descricao"];
                            cmdSQLi.ExecuteNonQuery();
                        }
                        gruSQLREader.Close();
                    }

                    // Only for products, the warehouse and location tables are copied in full,
                    // with no filter and no join.
                    if (tabela.ToLower().Equals("produtos"))
                    {
                        cmdSQLi.CommandText = "Insert into Armazens (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        cmdSQLi.Parameters.Clear();
                        cmdSQLi.Parameters.Add("@Codigo", System.Data.DbType.String);
                        cmdSQLi.Parameters.Add("@Descricao", System.Data.DbType.String);
                        cmdSQLOLcon.CommandText = "select Codigo, Descricao from Armazens Order by Codigo";
                        // A new reader variable is declared here because the one above belongs to
                        // the block that products also pass through.
                        SqlDataReader gruSQLREader = cmdSQLOLcon.ExecuteReader();
                        while (gruSQLREader.Read())
                        {
                            cmdSQLi.Parameters["@Codigo"].Value = gruSQLREader["Codigo"];
                            cmdSQLi.Parameters["@Descricao"].Value = gruSQLREader["Descricao"];
                            cmdSQLi.ExecuteNonQuery();
                        }
                        gruSQLREader.Close();

                        cmdSQLi.CommandText = "Insert into Localizacao (Codigo,Descricao) Values (@Codigo,@Descricao)";
                        cmdSQLi.Parameters.Clear();
                        cmdSQLi.Parameters.Add("@Codigo", System.Data.DbType.String);
                        cmdSQLi.Parameters.Add("@Descricao", System.Data.DbType.String);
                        cmdSQLOLcon.CommandText = "select Codigo, Descricao from Localizacao Order by Codigo";
                        gruSQLREader = cmdSQLOLcon.ExecuteReader();
                        while (gruSQLREader.Read())
                        {
                            cmdSQLi.Parameters["@Codigo"].Value = gruSQLREader["Codigo"];
                            cmdSQLi.Parameters["@Descricao"].Value = gruSQLREader["Descricao"];
                            cmdSQLi.ExecuteNonQuery();
                        }
                        gruSQLREader.Close();
                    }

                    // Both connections are closed before the file is read, as in
                    // AUtil_OL_PesquisaInit; the read, Base64 conversion and delete below work the
                    // same way.
                    cliSQLO.Close();
                    cliSQLO.Dispose();

                    cmdSQLi.Dispose();
                    cliSQLi.Close();
                    cliSQLi.Dispose();

                    string fileb64 = "";

                    FileStream fS;
                    fS = File.Open(dbFile, FileMode.Open);
                    // Create a byte array of file with size of filestream length.
                    byte[] b = new byte[fS.Length];
                    //Read fileStream into byte array.
                    fS.Read(b, 0, (int)fS.Length);
                    //Convert byte array to Base64 string.
                    fileb64 = Convert.ToBase64String(b);
                    fS.Close();

                    try
                    {
                        // As above, a failed delete does not change the returned result.
                        File.Delete(dbFile);
                    }
                    catch (Exception erre)
                    {

                    }

                    // For "obras" the returned file holds only the empty tables that
                    // CriaDBAutil_OL_Tables created.
                    vsRetorno = fileb64;
                    break;
                }
            }
            return vsRetorno;
        }
    }
}
