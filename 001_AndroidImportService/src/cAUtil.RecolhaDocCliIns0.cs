/*
 * Builds a per-user SQLite snapshot of reference data from a SQL Server database and returns it as
 * a Base64 string. The single method opens SQL Server and asks CriaDBAutil_OL_Tables for a new
 * SQLite file and its connection string. It then fills that file in a fixed order: the user's
 * UtilConfGeral row merged with ParamGeral, then the Armazens rows, then the TabTipoMov rows.
 * After both connections are closed, the file is read whole, encoded and deleted. The failures it
 * catches yield a string starting with "exp_" instead, and callers tell the outcomes apart by that
 * prefix.
 */
using System;
using System.Text;
using System.IO;
using System.Data;
using AndroidImportService; //MainMod
using System.Data.SqlClient; //SqlConnection, SqlCommand
using System.Web;
using System.Net.Http.Headers;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns either the Base64 text of the filled SQLite file or an "exp_"-prefixed error
        /// message. The SQL Server credentials arrive as separate parts and are joined by
        /// MainMod.ConnStrManual. The utilizador value selects which UtilConfGeral row supplies the
        /// defaults written into ParamGeral.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_Ins_0(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            // Stays empty until a step sets it. Whatever it holds when the loop is left by break
            // or goto becomes the return value.
            string myRet = "";

            SqlConnection cnnX = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cnnX.Open();
            }
            catch (Exception ex)
            {
                // Failure to open SQL Server returns at once. No SQLite file has been created yet,
                // so nothing else needs cleaning up.
                return "exp_" + ex.Message;
            }

            // The loop is a breakable block rather than real iteration. Each error path sets myRet
            // and breaks, the success path breaks at the end, and only an "exp_exists" answer from
            // CriaDBAutil_OL_Tables starts another pass.
            while (true)
            {
                string sqliteFile = "";
                string mySqLite = "";
                // Creates the SQLite file and its tables for the "recolhadoccli_ins_0" layout. It
                // writes the file's path into sqliteFile through the ref parameter and returns
                // either the SQLite connection string or an "exp_" message. The path is needed
                // later to read and delete the file.
                mySqLite = CriaDBAutil_OL_Tables(cnnX, "recolhadoccli_ins_0", dbName, uid, ref sqliteFile);
                if (mySqLite.StartsWith("exp_"))
                {
                    // The comparison is lower-cased, so "EXP_EXISTS" also retries. The call is
                    // repeated for as long as it keeps giving this answer. Any other error closes
                    // SQL Server and is returned unchanged.
                    if(mySqLite.ToLower()== "exp_exists") { continue; }
                    cnnX.Close();
                    cnnX.Dispose();
                    return mySqLite;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnnX;

                //Connection to SQLite BD
                System.Data.SQLite.SQLiteConnection cnn = new System.Data.SQLite.SQLiteConnection(mySqLite);
                try
                {
                    cnn.Open();
                }
                catch (Exception ex)
                {
                    // The error text is kept and the block is left, so none of the copy steps run.
                    myRet = "exp_" + ex.Message;
                    break;
                }

                System.Data.SQLite.SQLiteCommand cmdLite = new System.Data.SQLite.SQLiteCommand();
                cmdLite.Connection = cnn;

                try
                {
                    // Without a rollback journal and without waiting for disk syncs, SQLite writes
                    // the many single-row inserts below much faster. The file is only an
                    // intermediate product that is encoded and then deleted at the end.
                    cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdLite.ExecuteNonQuery();
                    cmdLite.CommandText = "PRAGMA synchronous = 0";
                    cmdLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    cmd.Dispose();
                    cnnX.Close();
                    cnnX.Dispose();
                    myRet = "exp_" + ex.Message;
                    break;
                }

                #region Buscar Parametros  UtilConfGeral

                DataTable dtUtilConfGeral = new DataTable();
                SqlCommand cmdConfUtilizador = new SqlCommand();
                cmdConfUtilizador.Connection = cnnX;
                cmdConfUtilizador.CommandText = "Select  * from UtilConfGeral Where utilizador=@utilizador";
                // The parameter is declared as VarChar of size 2, so a longer utilizador value is
                // cut to its first two characters before it reaches the server.
                cmdConfUtilizador.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataAdapter da = new SqlDataAdapter(cmdConfUtilizador);
                da.Fill(dtUtilConfGeral);

                // Without a settings row there are no values for ArmazemDef, QuantDef and the Para
                // flags written into ParamGeral, so the method stops with a fixed error message.
                if (dtUtilConfGeral.Rows.Count == 0)
                {
                    cmdLite.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    cmd.Dispose();
                    cnnX.Close();
                    cnnX.Dispose();
                    myRet = string.Format("exp_Utilizador sem configurações definidas!");
                    break;
                }
                #endregion

                #region ParamGeral
                // SqlX holds the SQL Server query and SqlLite holds the matching SQLite insert.
                // Both builders are replaced with new ones before each later section, so no text
                // carries over.
                StringBuilder SqlX = new StringBuilder();
                StringBuilder SqlLite = new StringBuilder();
                SqlX.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                SqlX.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.NomeEstacao,ParamGeral.NomeSexo, ");
                SqlX.Append("ParamGeral.NomeReferencia,ParamGeral.NomeModelo, ParamGeral.NomeCor,ParamGeral.NomeTamanho,ParamGeral.NomeComprimento ");
                SqlX.Append("From ParamGeral with (nolock) ");
                // This query runs with the SqlCommand's default timeout. MainMod.cmdTimeout is set
                // only from the Armazens section on, and it stays on the reused cmd for the later
                // queries.
                cmd.CommandText = SqlX.ToString();
                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    // Only the first ParamGeral row is used. If the table is empty, no row is
                    // written to SQLite and the method carries on without an error.
                    if (dr.Read())
                    {
                        cmdLite.Parameters.Clear();
                        // Numeric settings pass through MainMod.drint, and the name columns pass
                        // through ToString, which turns a NULL column into an empty string.
                        cmdLite.Parameters.Add("@ZerarProduto", DbType.Int16).Value = MainMod.drint(dr["ZerarProduto"]);
                        cmdLite.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(dr["CasaDec"]);
                        cmdLite.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(dr["CasaDecPreco"]);
                        cmdLite.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(dr["CasaDecQuant"]);
                        cmdLite.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                        cmdLite.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                        cmdLite.Parameters.Add("@NomeEstacao", DbType.String).Value = dr["NomeEstacao"].ToString();
                        cmdLite.Parameters.Add("@NomeSexo", DbType.String).Value = dr["NomeSexo"].ToString();
                        cmdLite.Parameters.Add("@NomeReferencia", DbType.String).Value = dr["NomeReferencia"].ToString();
                        cmdLite.Parameters.Add("@NomeModelo", DbType.String).Value = dr["NomeModelo"].ToString();
                        cmdLite.Parameters.Add("@NomeCor", DbType.String).Value = dr["NomeCor"].ToString();
                        cmdLite.Parameters.Add("@NomeTamanho", DbType.String).Value = dr["NomeTamanho"].ToString();
                        cmdLite.Parameters.Add("@NomeComprimento", DbType.String).Value = dr["NomeComprimento"].ToString();
                        // The remaining values come straight from the first UtilConfGeral row. One
                        // SQLite ParamGeral row therefore merges company-wide parameters with this
                        // user's defaults, and any further matching settings rows are ignored.
                        cmdLite.Parameters.Add("@ArmazemDef", DbType.String).Value = dtUtilConfGeral.Rows[0]["Armazem"];
                        cmdLite.Parameters.Add("@QuantDef", DbType.Decimal).Value = dtUtilConfGeral.Rows[0]["QuantDef"];
                        cmdLite.Parameters.Add("@AltArmazem", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["AltArmazem"];
                        cmdLite.Parameters.Add("@ParaQuant", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaQuant"];
                        cmdLite.Parameters.Add("@ParaPreco", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaPreco"];
                        cmdLite.Parameters.Add("@ParaDesc1", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaDesc1"];
                        cmdLite.Parameters.Add("@ParaDesc2", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaDesc2"];
                        cmdLite.Parameters.Add("@ParaDesc3", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaDesc3"];
                        cmdLite.Parameters.Add("@ParaObsLin", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["ParaObsLin"];
                        cmdLite.Parameters.Add("@PermiteDefPrecoDescCliPro", DbType.Int16).Value = dtUtilConfGeral.Rows[0]["PermiteDefPrecoDescCliPro"];

                        SqlLite.Append("Insert Into ParamGeral (");
                        SqlLite.Append("ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                        SqlLite.Append("ContribuinteEmpresa, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento, ");
                        SqlLite.Append("ArmazemDef, QuantDef, AltArmazem, ParaQuant, ParaPreco, ParaDesc1, ParaDesc2, ParaDesc3, ParaObsLin, PermiteDefPrecoDescCliPro ");
                        SqlLite.Append(") values (");
                        SqlLite.Append("@ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                        SqlLite.Append("@ContribuinteEmpresa, @NomeEstacao, @NomeSexo, @NomeReferencia, @NomeModelo, @NomeCor, @NomeTamanho, @NomeComprimento, ");
                        SqlLite.Append("@ArmazemDef, @QuantDef, @AltArmazem, @ParaQuant, @ParaPreco, @ParaDesc1, @ParaDesc2, @ParaDesc3, @ParaObsLin, @PermiteDefPrecoDescCliPro ");
                        SqlLite.Append(")");

                        cmdLite.CommandText = SqlLite.ToString();
                        try
                        {
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // The reader is closed here because the break below skips the dr.Close
                            // that follows this block.
                            dr.Close();
                            cmdLite.Dispose();
                            cnn.Close();
                            cnn.Dispose();
                            cmd.Dispose();
                            cnnX.Close();
                            cnnX.Dispose();
                            myRet = string.Format("exp_{0} {1}", "ParamGeral", ex.Message);
                            // No loop lies between this break and the while(true), so it leaves
                            // the outer block directly with the "ParamGeral" error text.
                            break;
                        }
                        
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    cmd.Dispose();
                    cnnX.Close();
                    cnnX.Dispose();
                    myRet = string.Format("exp_{0} {1}", "ParamGeral", ex.Message);
                    break;
                }
                #endregion
                
                #region Armazens
                SqlX = new StringBuilder();
                SqlLite = new StringBuilder();
                SqlX.Append("Select Codigo, Descricao ");
                SqlX.Append("From Armazens with (nolock) ");
                // Only warehouses with a positive NumRegisto are copied.
                SqlX.Append("Where NumRegisto>0 ");
                cmd.CommandText = SqlX.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                // The insert parameters are declared once, and only their values change per row.
                // One command and one command text therefore serve every Armazens row.
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Codigo", DbType.String);
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                SqlLite.Append("Insert Into Armazens (");
                SqlLite.Append("Codigo, Descricao ");
                SqlLite.Append(") Values (");
                SqlLite.Append("@Codigo, @Descricao ");
                SqlLite.Append(")");
                cmdLite.CommandText = SqlLite.ToString();

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // ToString turns a NULL column into an empty string, so SQLite
                            // receives "" rather than NULL for these two fields.
                            cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            cmdLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dr.Close();
                            cmdLite.Dispose();
                            cnn.Close();
                            cnn.Dispose();
                            cmd.Dispose();
                            cnnX.Close();
                            cnnX.Dispose();
                            myRet = string.Format("exp_{0} {1}", "Armazens", ex.Message);
                            // A break here would leave only the inner while(dr.Read()) and carry
                            // on with the next section. The goto instead jumps past the outer loop
                            // straight to the return with the error text.
                            goto forExit;
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    cmd.Dispose();
                    cnnX.Close();
                    cnnX.Dispose();
                    myRet = string.Format("exp_{0} {1}", "Armazens", ex.Message);
                    break;
                }

                #endregion

                #region TabTipoMov
                SqlX = new StringBuilder();
                SqlLite = new StringBuilder();
                SqlX.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                SqlX.Append(" From TabTipoMov with (nolock) ");
                SqlX.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                // Only movement types with module 'FC' that are not marked CopiaDocumentoOriginal
                // and whose TabSituacao row has Movimenta=1 are copied. The inner join also drops
                // types whose Situacao matches no TabSituacao row.
                SqlX.Append(" Where TabTipoMov.Modulo='FC' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                cmd.CommandText = SqlX.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Codigo", DbType.String);
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                cmdLite.Parameters.Add("@Modulo", DbType.String);
                cmdLite.Parameters.Add("@AfectaCli", DbType.String);
                cmdLite.Parameters.Add("@AfectaFor", DbType.String);
                cmdLite.Parameters.Add("@AfectaStk", DbType.String);
                cmdLite.Parameters.Add("@ControloHash", DbType.Int32);
                cmdLite.Parameters.Add("@GuiaTransp", DbType.Int32);
                SqlLite.Append("Insert Into TabTipoMov (");
                SqlLite.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp ");
                SqlLite.Append(") Values (");
                SqlLite.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp ");
                SqlLite.Append(")");
                cmdLite.CommandText = SqlLite.ToString();

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // Unlike in Armazens, the column values are passed as read, without
                            // ToString. Their original types, including DBNull, are handed to the
                            // SQLite provider unchanged.
                            cmdLite.Parameters["@Codigo"].Value = dr["Codigo"];
                            cmdLite.Parameters["@Descricao"].Value = dr["Descricao"];
                            cmdLite.Parameters["@Modulo"].Value = dr["Modulo"];
                            cmdLite.Parameters["@AfectaCli"].Value = dr["AfectaCli"];
                            cmdLite.Parameters["@AfectaFor"].Value = dr["AfectaFor"];
                            cmdLite.Parameters["@AfectaStk"].Value = dr["AfectaStk"];
                            cmdLite.Parameters["@ControloHash"].Value = dr["ControloHash"];
                            cmdLite.Parameters["@GuiaTransp"].Value = dr["GuiaTransp"];
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dr.Close();
                            cmdLite.Dispose();
                            cnn.Close();
                            cnn.Dispose();
                            cmd.Dispose();
                            cnnX.Close();
                            cnnX.Dispose();
                            myRet = string.Format("exp_{0} {1}", "TabTipoMov", ex.Message);
                            // As in Armazens, goto leaves both the row loop and the outer block at
                            // once.
                            goto forExit;
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    cmd.Dispose();
                    cnnX.Close();
                    cnnX.Dispose();
                    myRet = string.Format("exp_{0} {1}", "TabTipoMov", ex.Message);
                    break;
                }

                #endregion
                            
                // All writes are finished and both connections are closed before the SQLite file
                // is opened for reading.
                cnnX.Close();
                cnnX.Dispose();
                cmdLite.Dispose();
                cnn.Close();
                cnn.Dispose();

                #region Ler Ficheiro SQLite SQLite
                string sqliteGzip = "";
                // The whole file is read into one buffer sized to its length.
                FileStream fs = File.Open(sqliteFile, FileMode.Open);
                byte[] Buffer = new byte[fs.Length];
                fs.Read(Buffer, 0, (int)fs.Length);
                // The raw file bytes are Base64-encoded without compression. Every 3 bytes become
                // 4 characters, so a 3,000-byte file yields a 4,000-character string. Base64 never
                // uses '_', so a successful result cannot start with "exp_".
                sqliteGzip = System.Convert.ToBase64String(Buffer);
                fs.Close();
                try
                {
                    // A failed delete is ignored. The encoded content is already in memory and is
                    // returned anyway.
                    File.Delete(sqliteFile);    // Limpar o ficheiro da base do SQLite
                }
                catch (Exception ex)
                {

                }
                #endregion
                
                myRet = sqliteGzip;

                // The success path also breaks out; it is the only way a pass ends without an
                // error.
                break;
            }//While

            // Reached by the goto from the row-copy loops, and by falling out of the while(true)
            // after any break.
            forExit:

            return myRet;
        }

    }

}
