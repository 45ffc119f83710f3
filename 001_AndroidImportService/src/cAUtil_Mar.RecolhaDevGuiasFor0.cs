/*
 * Builds a temporary SQLite file of supplier movement lookup data taken from SQL Server, and
 * returns the whole file as a base64 string, or an "exp_"-prefixed error message. The first SQL
 * Server connection stays open for the whole export. The second is only test-opened at the start
 * and is reopened later to compute document totals. CriaDBAutil_OL_Tables creates the SQLite file
 * and returns its connection string, and its ref argument receives the file path. Three tables are
 * filled in order: TabTipoMov, DocAbertos and TabTipoMovUtilizador. All connections are then
 * closed, and the file is read, encoded and deleted.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.IO;
using System.Data.SQLite;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Resources;
using System.Net.Mail;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {

        /// <summary>
        /// recolher guias de fornecedor não facturadas
        /// para realizar quando se finaliza um documento do tipo guia, para poder vincular a guia do fornecedor na guia criada pela aplicacao
        /// </summary>
        public String AUtil_OL_RecolhaDevGuiasFor_0(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            // Holds either the base64 content of the SQLite file or an error text starting with
            // "exp_", so callers tell success from failure by that prefix.
            string result = "";

            cAUtil objUws = new cAUtil();

            // Both SQL Server connections share this string, built from the caller's server,
            // database and credentials.
            string sqlCOnnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            SqlConnection sqlConnection = new SqlConnection(sqlCOnnectionString);

            try
            {
                // If the server cannot be reached, the exception message is returned at once and
                // no SQLite file is created.
                sqlConnection.Open();
            }
            catch (Exception ex)
            {
                result = String.Format("exp_{0}", ex.Message);

                return result;
            }

            // A second connection is needed because the DocAbertos totals are computed while a
            // data reader is still open on the first connection. A SqlConnection cannot run
            // another command while one of its readers is open unless multiple active result sets
            // are enabled.
            SqlConnection sqlConnection1 = new SqlConnection(sqlCOnnectionString);

            try
            {
                //Connection...
                sqlConnection1.Open();
                // This open and close only checks that the second connection can be made; it is
                // opened again just before the DocAbertos query.
                sqlConnection1.Close();
            }
            catch (Exception ex)
            {
                result = String.Format("exp_{0}", ex.Message);

                return result;
            }



            // The loop body runs once in normal use. Every exit uses break or the exittable jump,
            // and only the "exp_exists" answer makes it run again.
            while (true)
            {

                //Construir novo ficheiro dados
                string dbfilename = "";

                string newSQLiteFile = "";
                // The returned value is used as the SQLite connection string, and dbfilename
                // receives the path that is read and deleted at the end.
                newSQLiteFile = objUws.CriaDBAutil_OL_Tables(sqlConnection, "recolhadevguiafor", dbName, uid, ref dbfilename);

                if (newSQLiteFile.StartsWith("exp_"))
                {
                    // An "exp_exists" answer, compared without case, calls the creator again. Any
                    // other "exp_" answer closes the SQL Server connection and is returned
                    // unchanged.
                    if (newSQLiteFile.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    else
                    {
                        sqlConnection.Close(); sqlConnection.Dispose();
                        result = newSQLiteFile;
                        break;
                    }
                }

                SqlCommand sqlQuery = new SqlCommand();
                sqlQuery.Connection = sqlConnection;


                SQLiteConnection sqlLiteConn = new SQLiteConnection(newSQLiteFile);
                try
                {
                    sqlLiteConn.Open();
                }
                catch (Exception ex)
                {
                    // If the new SQLite file cannot be opened, the message is returned and the
                    // loop ends.
                    result = String.Format("exp_{0}", ex.Message);
                    break;
                }

                SQLiteCommand lteQry = new SQLiteCommand();
                lteQry.Connection = sqlLiteConn;

                try
                {
                    // Switching off the journal and synchronous writes makes the many single-row
                    // inserts faster. The file is only written here, then read once and deleted,
                    // so crash durability is given up for speed.
                    lteQry.CommandText = "PRAGMA journal_mode = OFF"; //speedup
                    lteQry.ExecuteNonQuery();
                    lteQry.CommandText = "PRAGMA synchronous = 0";  //speedup
                    lteQry.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                    sqlQuery.Dispose();
                    sqlConnection.Close(); sqlConnection.Dispose();
                    result = String.Format("exp_{0}", ex.Message);
                    break;
                }

                //tabtipomov
                StringBuilder sb = new StringBuilder();
                // For each table, sb holds the SQL Server select and sbSQLite holds the matching
                // parameterised SQLite insert.
                StringBuilder sbSQLite = new StringBuilder();

                //Carregar tabime
                sb.Append("Select TabTipoMov.Codigo,TabTipoMov.Descricao,TabTipoMov.Modulo,TabTipoMov.AfectaCli,TabTipoMov.AfectaFor,TabTipoMov.AfectaStk, TabTipoMov.ControloHash, TabTipoMov.GuiaTransp ");
                sb.Append(" From TabTipoMov with (nolock) ");
                sb.Append(" Inner Join TabSituacao on TabSituacao.Codigo=TabTipoMov.Situacao ");
                // Only movement types are kept that have Modulo 'FF', are not copies of an
                // original, have a status that moves stock, reduce stock ('E-'), do not affect the
                // supplier account ('NA') and are not transport guides. The DocAbertos query
                // repeats this filter, so its types match these rows.
                sb.Append(" Where TabTipoMov.Modulo='FF' and TabTipoMov.CopiaDocumentoOriginal=0 and TabSituacao.Movimenta=1 ");
                sb.Append(" and TabTipoMov.Afectastk='E-' and TabTipoMov.afectaFor='NA' and TabTipoMov.GuiaTransp<>'1' ");
                sqlQuery.CommandText = sb.ToString();
                sqlQuery.CommandTimeout = MainMod.cmdTimeout;

                // The parameters are declared once per table and only their values change per row,
                // so one insert command serves every row.
                lteQry.Parameters.Clear();
                lteQry.Parameters.Add("@Codigo", DbType.String);
                lteQry.Parameters.Add("@Descricao", DbType.String);
                lteQry.Parameters.Add("@Modulo", DbType.String);
                lteQry.Parameters.Add("@AfectaCli", DbType.String);
                lteQry.Parameters.Add("@AfectaFor", DbType.String);
                lteQry.Parameters.Add("@AfectaStk", DbType.String);
                lteQry.Parameters.Add("@ControloHash", DbType.Int32);
                lteQry.Parameters.Add("@GuiaTransp", DbType.Int32);

                sbSQLite.Append("Insert Into TabTipoMov (");
                sbSQLite.Append("Codigo, Descricao,Modulo, AfectaCli, AfectaFor, AfectaStk,ControloHash,GuiaTransp ");
                sbSQLite.Append(") Values (");
                sbSQLite.Append("@Codigo, @Descricao,@Modulo, @AfectaCli, @AfectaFor, @AfectaStk, @ControloHash, @GuiaTransp ");
                sbSQLite.Append(")");

                lteQry.CommandText = sbSQLite.ToString();


                try
                {

                    SqlDataReader sqlReader = sqlQuery.ExecuteReader();

                    while (sqlReader.Read())
                    {
                        try
                        {
                            //edit
                            lteQry.Parameters["@Codigo"].Value = sqlReader["Codigo"];
                            lteQry.Parameters["@Descricao"].Value = sqlReader["Descricao"];
                            lteQry.Parameters["@Modulo"].Value = sqlReader["Modulo"];
                            lteQry.Parameters["@AfectaCli"].Value = sqlReader["AfectaCli"];
                            lteQry.Parameters["@AfectaFor"].Value = sqlReader["AfectaFor"];
                            lteQry.Parameters["@AfectaStk"].Value = sqlReader["AfectaStk"];
                            lteQry.Parameters["@ControloHash"].Value = sqlReader["ControloHash"];
                            lteQry.Parameters["@GuiaTransp"].Value = sqlReader["GuiaTransp"];

                            lteQry.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A failed insert closes the reader and every connection, then jumps
                            // straight to exittable. A break here would only leave the reader
                            // loop, and the code after it would then use disposed objects.
                            sqlReader.Close();
                            //close avuilto!
                            lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                            sqlQuery.Dispose();
                            sqlConnection.Close(); sqlConnection.Dispose();

                            result = String.Format("exp_{0} {1}", "TabTipoMov", ex.Message);
                            goto exittable;
                        }
                    }
                    sqlReader.Close();


                }
                catch (Exception ex)
                {
                    //close avuilto!
                    lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                    // This catch handles failures of ExecuteReader or Read themselves. The message
                    // names the table being exported so the caller can tell which step failed.
                    sqlQuery.Dispose();
                    sqlConnection.Close(); sqlConnection.Dispose();

                    result = String.Format("exp_{0} {1}", "TabTipoMov", ex.Message);
                    break;
                }




                //Abertos
                sqlConnection1.Open();

                sb = new StringBuilder();
                sbSQLite = new StringBuilder();

                //Carregar tabime
                sb.Append("select distinct MovProduto.Tipo,MovProduto.Terceiro, Fornece.Descricao ");
                sb.Append(" from movproduto with (nolock) ");
                sb.Append(" Inner Join Fornece on Fornece.Codigo=MovProduto.Terceiro ");
                sb.Append(" Inner Join TabTipoMov on TabTipoMov.Codigo=MovProduto.Tipo ");
                // Selects supplier movements ('F') that are not closed, have no number yet and
                // belong to the given user. Distinct yields one row per type and supplier pair, so
                // DocAbertos gets one row per pair.
                sb.Append(" where MovProduto.Clifor='F' and MovProduto.Fechado<>'S' and MovProduto.Numero=''");
                sb.Append(" and MovProduto.Utilizador=@Utilizador ");
                sb.Append(" and TabTipoMov.Afectastk='E-' and TabTipoMov.afectaFor='NA' and TabTipoMov.GuiaTransp<>'1'  ");
                sqlQuery.CommandText = sb.ToString();
                sqlQuery.CommandTimeout = MainMod.cmdTimeout;

                // This parameter stays on sqlQuery until it is cleared before the
                // TabTipoMovUtilizador query, which does not use it.
                sqlQuery.Parameters.Add("@Utilizador", SqlDbType.VarChar).Value = utilizador;


                lteQry.Parameters.Clear();
                lteQry.Parameters.Add("@Tipo", DbType.String);
                lteQry.Parameters.Add("@Fornece", DbType.String);
                lteQry.Parameters.Add("@Descricao", DbType.String);
                lteQry.Parameters.Add("@TotalMerc", DbType.Decimal);
                lteQry.Parameters.Add("@TotalDesc", DbType.Decimal);
                lteQry.Parameters.Add("@TotalIva", DbType.Decimal);
                lteQry.Parameters.Add("@TotalDoc", DbType.Decimal);

                sbSQLite.Append("Insert Into DocAbertos (");
                sbSQLite.Append("Tipo, Fornece,Descricao,TotalMerc,TotalDesc,TotalIva,TotalDoc ");
                sbSQLite.Append(") Values (");
                sbSQLite.Append("@Tipo, @Fornece,@Descricao,@TotalMerc,@TotalDesc,@TotalIva,@TotalDoc ");
                sbSQLite.Append(")");

                lteQry.CommandText = sbSQLite.ToString();


                try
                {
                    // FenraTroGest is set up with the same credentials and user. Its
                    // TotaisDocumentosAbertos fills four totals through ref parameters.
                    FenraTroGest objDALTorderia = new FenraTroGest();
                    objDALTorderia.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                    SqlDataReader sqlReader = sqlQuery.ExecuteReader();

                    while (sqlReader.Read())
                    {
                        try
                        {
                            // The totals start at zero for every row, so values from the previous
                            // supplier are never carried over.
                            decimal TotalMerc = 0, TotalDesc = 0, TotalIva = 0, TotalDoc = 0;

                            // Runs on sqlConnection1 because sqlConnection is busy with the open
                            // reader. It receives "F", the supplier code, the movement type and
                            // the user.
                            objDALTorderia.TotaisDocumentosAbertos(sqlConnection1, "F", sqlReader["Terceiro"].ToString(), sqlReader["Tipo"].ToString(), utilizador, ref TotalMerc, ref TotalDesc, ref TotalIva, ref TotalDoc);


                            lteQry.Parameters["@Tipo"].Value = sqlReader["Tipo"].ToString();
                            lteQry.Parameters["@Fornece"].Value = sqlReader["Terceiro"].ToString();
                            lteQry.Parameters["@Descricao"].Value = sqlReader["Descricao"].ToString();
                            lteQry.Parameters["@TotalMerc"].Value = TotalMerc;
                            lteQry.Parameters["@TotalDesc"].Value = TotalDesc;
                            lteQry.Parameters["@TotalIva"].Value = TotalIva;
                            lteQry.Parameters["@TotalDoc"].Value = TotalDoc;

                            lteQry.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            sqlReader.Close();
                            //close avuilto!
                            lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                            sqlQuery.Dispose();
                            sqlConnection.Close(); sqlConnection.Dispose();

                            // On this path the second connection is also released, since it is
                            // open only during the DocAbertos step.
                            sqlConnection1.Close(); sqlConnection1.Dispose();

                            result = String.Format("exp_{0} {1}", "DocAbertos", ex.Message);
                            goto exittable;
                        }
                    }
                    sqlReader.Close();


                }
                catch (Exception ex)
                {
                    //close avuilto!
                    lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                    sqlQuery.Dispose();
                    sqlConnection.Close(); sqlConnection.Dispose();

                    sqlConnection1.Close(); sqlConnection1.Dispose();

                    result = String.Format("exp_{0} {1}", "DocAbertos", ex.Message);
                    break;
                }

                // The second connection is not needed after the totals, so it is closed before the
                // last table.
                sqlConnection1.Close(); sqlConnection1.Dispose();


                //tabtipomovutilizador
                sb = new StringBuilder();
                sbSQLite = new StringBuilder();

                //Carregar tabime
                sb.Append("Select Tipo, Util, Utilizador ");
                sb.Append("From TabTipoMovUtilizador with (nolock) ");
                // Every user's rows with a positive NumRegisto are exported, without filtering by
                // the given user.
                sb.Append("Where NumRegisto>0 ");
                // Removes @Utilizador left from the DocAbertos query.
                sqlQuery.Parameters.Clear();
                sqlQuery.CommandText = sb.ToString();
                sqlQuery.CommandTimeout = MainMod.cmdTimeout;

                lteQry.Parameters.Clear();
                lteQry.Parameters.Add("@Tipo", DbType.String);
                lteQry.Parameters.Add("@Util", DbType.String);
                lteQry.Parameters.Add("@Utilizador", DbType.String);


                sbSQLite.Append("Insert Into TabTipoMovUtilizador (");
                sbSQLite.Append("Tipo, Util, Utilizador");
                sbSQLite.Append(") Values (");
                sbSQLite.Append("@Tipo, @Util, @Utilizador ");
                sbSQLite.Append(")");

                lteQry.CommandText = sbSQLite.ToString();


                try
                {

                    SqlDataReader sqlReader = sqlQuery.ExecuteReader();

                    while (sqlReader.Read())
                    {
                        try
                        {
                            //edit
                            lteQry.Parameters["@Tipo"].Value = sqlReader["Tipo"].ToString();
                            lteQry.Parameters["@Util"].Value = sqlReader["Util"].ToString();
                            lteQry.Parameters["@Utilizador"].Value = sqlReader["Utilizador"].ToString();

                            lteQry.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            sqlReader.Close();
                            //close avuilto!
                            lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                            sqlQuery.Dispose();
                            sqlConnection.Close(); sqlConnection.Dispose();

                            result = String.Format("exp_{0} {1}", "TabTipoMovUtilizador", ex.Message);
                            goto exittable;
                        }
                    }
                    sqlReader.Close();


                }
                catch (Exception ex)
                {
                    //close avuilto!
                    lteQry.Dispose(); sqlLiteConn.Close(); sqlLiteConn.Dispose();
                    sqlQuery.Dispose();
                    sqlConnection.Close(); sqlConnection.Dispose();

                    result = String.Format("exp_{0} {1}", "TabTipoMovUtilizador", ex.Message);
                    break;
                }

                // Everything is closed before the file is read, so all inserts are finished and
                // the SQLite connection no longer holds the file.
                sqlConnection.Close(); 
                sqlConnection.Dispose();
                //liberta dependencias do SqlDataReader
                lteQry.Dispose();
                //close SqlLite
                sqlLiteConn.Close();
                sqlLiteConn.Dispose();

                //Verificar se passa para base64

                String base64String = "";

                // The whole file is loaded into one array sized by its length.
                var file = System.IO.File.Open(dbfilename, System.IO.FileMode.Open);

                byte[] bytes = new byte[file.Length];

                file.Read(bytes, 0, (int)file.Length);

                //Turn your byte array into a base64 string
                base64String = Convert.ToBase64String(bytes);

                // The stream is closed before the delete, because an open handle on the file would
                // make the delete fail.
                file.Close();

                //Apagar ficheiro SQLite
                try
                {
                    // A failed delete is ignored, so the export still succeeds and the file stays
                    // on disk.
                    System.IO.File.Delete(dbfilename);

                }
                catch (Exception)
                {

                }


                // Base64 turns every 3 bytes into 4 characters, so for example a 3000-byte file
                // becomes 4000 characters.
                result = base64String;

                break;
            }

        // Row-level insert failures jump here past the loop. Every break path also ends here with
        // result already set.
        exittable:


            return result;

        }


    }
}
