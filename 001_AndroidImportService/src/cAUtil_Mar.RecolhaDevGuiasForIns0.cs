/*
 * Builds a SQLite database file for one user from SQL Server data and returns the whole file as a
 * base64 string. It opens the SQL Server connection and asks cAUtil.CriaDBAutil_OL_Tables for a
 * SQLite connection string, with the file path coming back through database1. It then fills SQLite
 * tables in a fixed order: one ParamGeral row that merges company settings with the user's
 * UtilConfGeral row, then Armazens, Localizacao and a filtered set of TabTipoMov. After closing
 * both connections it reads the file, encodes it and deletes it. Failures come back as a string
 * starting with "exp_", so callers tell success from error by that prefix.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.SQLite;
namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        
        /// <summary>
        /// Returns either the base64 content of the generated SQLite file or an "exp_" message. The
        /// first four arguments go to MainMod.ConnStrManual to build the SQL Server connection
        /// string, and utilizador selects the user's configuration row.
        /// </summary>
        public string AUtil_OL_RecolhaDevGuiasFor_Ins_0(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            // Every path sets this to either the base64 text or an "exp_" message before leaving
            // the method.
            string functionReturnValue = "";
            SqlConnection cn = new SqlConnection(AndroidImportService.MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                // Nothing else has been created yet, so the method can return at once with the
                // connection error.
                functionReturnValue = "exp_" + ex.Message;
                return functionReturnValue;
            }

            // The loop runs once and serves as a block that break can leave with the result
            // already set. Only the "exp_exists" answer goes round again, which repeats the
            // table-creation call.
            while (true)
            {
                string database1 = "";
                string conn = "";
                // The result is a SQLite connection string, or a message starting with "exp_". On
                // success, database1 receives the path of the file that is read and deleted at the
                // end.
                conn = new cAUtil().CriaDBAutil_OL_Tables(cn, "recolhadevguiasfor_ins_0", dbName, uid, ref database1);
                if (conn.StartsWith("exp_"))
                {
                    // "exp_exists" is matched without regard to case and makes the call run again.
                    // Any other "exp_" result closes the SQL Server connection and is returned
                    // unchanged.
                    if (conn.ToLower() == "exp_exists")
                        continue;
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = conn;
                    break;
                }
                SqlCommand cmdSql = new SqlCommand();
                cmdSql.Connection = cn;
                SQLiteConnection cnLite = new SQLiteConnection(conn);
                try
                {
                    cnLite.Open();
                }
                catch (Exception ex)
                {
                    functionReturnValue = "exp_" + ex.Message;
                    break;
                }
                SQLiteCommand cmdLite = new SQLiteCommand();
                cmdLite.Connection = cnLite;
                try
                {
                    // Turning off the rollback journal and synchronous writes makes the bulk
                    // inserts below faster. The file is only used after its connection is closed,
                    // so a crash mid-build just produces an "exp_" result.
                    cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdLite.ExecuteNonQuery();
                    cmdLite.CommandText = "PRAGMA synchronous = 0";
                    cmdLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_" + ex.Message;
                    break;
                }
                DataTable dtTable = new DataTable();
                SqlCommand cmdSql4 = new SqlCommand();
                cmdSql4.Connection = cn;
                // UtilConfGeral supplies the per-user defaults that are copied into the ParamGeral
                // insert further down.
                cmdSql4.CommandText = "Select  * from UtilConfGeral Where utilizador=@utilizador";
                // The parameter is declared as varchar with size 2, so only the first two
                // characters of utilizador are sent in the filter.
                cmdSql4.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataAdapter sa = new SqlDataAdapter(cmdSql4);
                sa.Fill(dtTable);
                // With no configuration row there is nothing to merge into ParamGeral, so the
                // build stops with a fixed message instead of the file.
                if (dtTable.Rows.Count == 0)
                {
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_Utilizador sem configurações definidas!";
                    break;
                }
                StringBuilder sqlString = new StringBuilder();
                StringBuilder sqlString2 = new StringBuilder();
                // Company-wide display and rounding settings. The with (nolock) hint lets the read
                // go ahead without waiting on locks held by other sessions.
                sqlString.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                sqlString.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.NomeEstacao,ParamGeral.NomeSexo, ");
                sqlString.Append("ParamGeral.NomeReferencia,ParamGeral.NomeModelo, ParamGeral.NomeCor,ParamGeral.NomeTamanho,ParamGeral.NomeComprimento ");
                sqlString.Append("From ParamGeral with (nolock) ");
                cmdSql.CommandText = sqlString.ToString();
                try
                {
                    SqlDataReader dr;
                    dr = cmdSql.ExecuteReader();
                    // Only the first ParamGeral row is used. If there is none, the SQLite
                    // ParamGeral table is left empty and the build carries on with the other
                    // tables.
                    if (dr.Read() == true)
                    {
                        cmdLite.Parameters.Clear();
                        // Integer settings go through MainMod.drint before they are bound as
                        // Int16. The text columns below use ToString, so a NULL becomes an empty
                        // string.
                        cmdLite.Parameters.Add("@ZerarProduto", DbType.Int16).Value = AndroidImportService.MainMod.drint(dr["ZerarProduto"]);
                        cmdLite.Parameters.Add("@CasaDec", DbType.Int16).Value = AndroidImportService.MainMod.drint(dr["CasaDec"]);
                        cmdLite.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = AndroidImportService.MainMod.drint(dr["CasaDecPreco"]);
                        cmdLite.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = AndroidImportService.MainMod.drint(dr["CasaDecQuant"]);
                        cmdLite.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                        cmdLite.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                        cmdLite.Parameters.Add("@NomeEstacao", DbType.String).Value = dr["NomeEstacao"].ToString();
                        cmdLite.Parameters.Add("@NomeSexo", DbType.String).Value = dr["NomeSexo"].ToString();
                        cmdLite.Parameters.Add("@NomeReferencia", DbType.String).Value = dr["NomeReferencia"].ToString();
                        cmdLite.Parameters.Add("@NomeModelo", DbType.String).Value = dr["NomeModelo"].ToString();
                        cmdLite.Parameters.Add("@NomeCor", DbType.String).Value = dr["NomeCor"].ToString();
                        cmdLite.Parameters.Add("@NomeTamanho", DbType.String).Value = dr["NomeTamanho"].ToString();
                        cmdLite.Parameters.Add("@NomeComprimento", DbType.String).Value = dr["NomeComprimento"].ToString();
                        // These nine values come from the user's UtilConfGeral row rather than
                        // from ParamGeral. This makes the single SQLite ParamGeral row combine
                        // company settings with this user's defaults, passed as the raw column
                        // values.
                        cmdLite.Parameters.Add("@ArmazemDef", DbType.String).Value = dtTable.Rows[0]["Armazem"];
                        cmdLite.Parameters.Add("@QuantDef", DbType.Decimal).Value = dtTable.Rows[0]["QuantDef"];
                        cmdLite.Parameters.Add("@AltArmazem", DbType.Int16).Value =dtTable.Rows[0]["AltArmazem"];
                        cmdLite.Parameters.Add("@ParaQuant", DbType.Int16).Value = dtTable.Rows[0]["ParaQuant"];
                        cmdLite.Parameters.Add("@ParaPreco", DbType.Int16).Value = dtTable.Rows[0]["ParaPreco"];
                        cmdLite.Parameters.Add("@ParaDesc1", DbType.Int16).Value = dtTable.Rows[0]["ParaDesc1"];
                        cmdLite.Parameters.Add("@ParaDesc2", DbType.Int16).Value = dtTable.Rows[0]["ParaDesc2"];
                        cmdLite.Parameters.Add("@ParaDesc3", DbType.Int16).Value = dtTable.Rows[0]["ParaDesc3"];
                        cmdLite.Parameters.Add("@ParaObsLin", DbType.Int16).Value = dtTable.Rows[0]["ParaObsLin"];
                        sqlString2.Append("Insert Into ParamGeral (");
                        sqlString2.Append("ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                        sqlString2.Append("ContribuinteEmpresa, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento, ");
                        sqlString2.Append("ArmazemDef, QuantDef, AltArmazem, ParaQuant, ParaPreco, ParaDesc1, ParaDesc2, ParaDesc3, ParaObsLin ");
                        sqlString2.Append(") values (");
                        sqlString2.Append("@ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                        sqlString2.Append("@ContribuinteEmpresa, @NomeEstacao, @NomeSexo, @NomeReferencia, @NomeModelo, @NomeCor, @NomeTamanho, @NomeComprimento, ");
                        sqlString2.Append("@ArmazemDef, @QuantDef, @AltArmazem, @ParaQuant, @ParaPreco, @ParaDesc1, @ParaDesc2, @ParaDesc3, @ParaObsLin ");
                        sqlString2.Append(")");
                        cmdLite.CommandText = sqlString2.ToString();
                        try
                        {
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dr.Close();
                            cmdLite.Dispose();
                            cnLite.Close();
                            cnLite.Dispose();
                            cmdSql.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // This break sits inside the reader's try block but still leaves the
                            // outer while loop, so the method returns this message.
                            functionReturnValue = "exp_" + "ParamGeral" + " " + ex.Message;
                            break;
                        }
                    }
                    // The reader must be closed before cmdSql runs the next query on the same SQL
                    // Server connection.
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_" + "ParamGeral" + " " + ex.Message;
                    break;
                }


                //ARMAZEM
                sqlString = new StringBuilder();
                sqlString2 = new StringBuilder();
                // Copies the Armazens rows whose NumRegisto is greater than zero. Parameters are
                // created once and only their values change per row, so a single insert command is
                // reused for every row.
                sqlString.Append("Select Codigo, Descricao ");
                sqlString.Append("From Armazens with (nolock) ");
                sqlString.Append("Where NumRegisto>0 ");
                cmdSql.CommandText = sqlString.ToString();
                // The timeout from MainMod.cmdTimeout applies to this query and to the later ones,
                // while the ParamGeral query above ran with the default timeout.
                cmdSql.CommandTimeout = AndroidImportService.MainMod.cmdTimeout;
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Codigo", DbType.String);
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                sqlString2.Append("Insert Into Armazens (");
                sqlString2.Append("Codigo, Descricao ");
                sqlString2.Append(") Values (");
                sqlString2.Append("@Codigo, @Descricao ");
                sqlString2.Append(")");
                cmdLite.CommandText = sqlString2.ToString();
                try
                {
                    SqlDataReader dr;
                    dr = cmdSql.ExecuteReader();
                    while (dr.Read() == true)
                    {
                        try
                        {
                            // ToString turns a NULL Codigo or Descricao into an empty string
                            // before the insert.
                            cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            cmdLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dr.Close();
                            cmdLite.Dispose();
                            cnLite.Close();
                            cnLite.Dispose();
                            cmdSql.Dispose();
                            cn.Close();
                            cn.Dispose();
                            functionReturnValue = "exp_" + "Armazens" + " " + ex.Message;
                            // Returning here gives the same result as break, because the value
                            // returned after the loop is this same variable.
                            return functionReturnValue;
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    // Reached when the Armazens query itself fails, before or between reads,
                    // rather than a single insert.
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_" + "Armazens" + " " + ex.Message;
                    break;
                }

                // LOCALIZACAO
                sqlString = new StringBuilder();
                sqlString2 = new StringBuilder();
                // Localizacao is copied the same way as Armazens: rows with NumRegisto above zero,
                // Codigo and Descricao as text.
                sqlString.Append("Select Codigo, Descricao ");
                sqlString.Append("From Localizacao with (nolock) ");
                sqlString.Append("Where NumRegisto>0 ");
                cmdSql.CommandText = sqlString.ToString();
                cmdSql.CommandTimeout = AndroidImportService.MainMod.cmdTimeout;
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Codigo", DbType.String);
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                sqlString2.Append("Insert Into Localizacao (");
                sqlString2.Append("Codigo, Descricao ");
                sqlString2.Append(") Values (");
                sqlString2.Append("@Codigo, @Descricao ");
                sqlString2.Append(")");
                cmdLite.CommandText = sqlString2.ToString();
                try
                {
                    SqlDataReader dr;
                    dr = cmdSql.ExecuteReader();
                    while (dr.Read() == true)
                    {
                        try
                        {
                            cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            cmdLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dr.Close();
                            cmdLite.Dispose();
                            cnLite.Close();
                            cnLite.Dispose();
                            cmdSql.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // The message names the table being copied, so the caller can see
                            // which stage failed.
                            functionReturnValue = "exp_" + "Localizacao" + " " + ex.Message;
                            return functionReturnValue;
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_" + "Localizacao" + " " + ex.Message;
                    break;
                }

                //TIPO DOCS
                sqlString = new StringBuilder();
                sqlString2 = new StringBuilder();
                // Only document types that meet all of these are copied: Modulo 'FF',
                // CopiaDocumentoOriginal 0, a TabSituacao row with Movimenta 1, AfectaStk 'E-',
                // AfectaFor 'NA' and GuiaTransp other than '1'. The inner join also drops types
                // whose Situacao has no matching TabSituacao row.
                sqlString.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                sqlString.Append(" From TabTipoMov with (nolock) ");
                sqlString.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                sqlString.Append(" Where TabTipoMov.Modulo='FF' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                sqlString.Append(" and TabTipoMov.Afectastk='E-' and TabTipoMov.afectaFor='NA' and TabTipoMov.GuiaTransp<>'1' ");
                cmdSql.CommandText = sqlString.ToString();
                cmdSql.CommandTimeout = AndroidImportService.MainMod.cmdTimeout;
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Codigo", DbType.String);
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                cmdLite.Parameters.Add("@Modulo", DbType.String);
                cmdLite.Parameters.Add("@AfectaCli", DbType.String);
                cmdLite.Parameters.Add("@AfectaFor", DbType.String);
                cmdLite.Parameters.Add("@AfectaStk", DbType.String);
                // ControloHash and GuiaTransp are bound as Int32, while the other columns are
                // bound as text.
                cmdLite.Parameters.Add("@ControloHash", DbType.Int32);
                cmdLite.Parameters.Add("@GuiaTransp", DbType.Int32);
                sqlString2.Append("Insert Into TabTipoMov (");
                sqlString2.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp ");
                sqlString2.Append(") Values (");
                sqlString2.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp ");
                sqlString2.Append(")");
                cmdLite.CommandText = sqlString2.ToString();
                try
                {
                    SqlDataReader dr;
                    dr = cmdSql.ExecuteReader();
                    while (dr.Read() == true)
                    {
                        try
                        {
                            // Unlike the earlier tables, the values are passed as read without
                            // ToString, so a NULL in SQL Server reaches SQLite as NULL rather than
                            // an empty string.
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
                            cnLite.Close();
                            cnLite.Dispose();
                            cmdSql.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // An insert failure stops the build at the row that failed. Rows
                            // already inserted stay in the file, which is never returned on this
                            // path.
                            functionReturnValue = "exp_" + "TabTipoMov" + " " + ex.Message;
                            return functionReturnValue;
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    cmdLite.Dispose();
                    cnLite.Close();
                    cnLite.Dispose();
                    cmdSql.Dispose();
                    cn.Close();
                    cn.Dispose();
                    functionReturnValue = "exp_" + "TabTipoMov" + " " + ex.Message;
                    break;
                }




                // Both connections are closed before the file is read, so every inserted row has
                // been written to it.
                cn.Close();
                cn.Dispose();
                cmdLite.Dispose();
                cnLite.Close();
                cnLite.Dispose();

                //OPEN FS AND CONVERT IT TO BASE64

                string strBase64 = "";
                // The whole file is loaded into memory with a single Read call. The length is cast
                // to int, so the size must fit in an int for the buffer and the read.
                FileStream stream2 = System.IO.File.Open(database1, FileMode.Open);
                byte[] array = new byte[stream2.Length];
                stream2.Read(array, 0, (int)stream2.Length);
                // Base64 keeps the binary SQLite file safe to return as a string. For example, a
                // 3-byte file becomes 4 characters.
                strBase64 = System.Convert.ToBase64String(array);
                stream2.Close();
                try
                {
                    // Any error while deleting the file is ignored, and the encoded content is
                    // still returned.
                    System.IO.File.Delete(database1);
                }
                catch (Exception)
                {
                }
                // This break ends the single pass with the base64 text as the result.
                functionReturnValue = strBase64;
                break;
            }



            // Callers check for the "exp_" prefix to tell an error message from the encoded file.
            return functionReturnValue;
        }


    }
}
