/*
 * Builds a new SQLite database file for export by copying table definitions from a SQL Server
 * database and adding local tables, indexes and views of its own. CriaDB keeps one SQLite
 * connection and one command for the whole run. The SQL Server connection cnBS is opened and
 * closed around each call to CSQLSQLite.SQLTable_To_SQLiteCreateScript, and the DDL that call
 * returns is executed on the SQLite side. Statements run in a fixed order, so each view is created
 * after the tables and views it reads. The result is a string: the SQLite connection string on
 * success, 'exp_exists' when the target file name is taken, or 'exp_' followed by an exception
 * message when a step that aborts the build fails.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {

        /// <summary>
        /// db and uid only shape the file name. sqlserver, sqldb, sqluid and sqlpwd are handed to
        /// MainMod.ConnStrManual to reach the source database. filecreated is written only after
        /// the name check passes, so on 'exp_exists' it keeps whatever value the caller passed in.
        /// Once it is written, it names the file on disk for every later return, success or 'exp_'.
        /// Callers can tell success from failure by the 'exp_' prefix, since a successful result
        /// starts with 'Data Source='.
        /// </summary>
        private string CriaDB(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd, int img)
        {
            string basePath = MainMod.GetServerBasePath();
            // The name is basePath, a backslash, then db, uid and a local timestamp in the pattern
            // yyyy_MM_dd_HH_mm_ss_fff, joined by underscores, with the extension '.db3___'.
            // Because the stamp goes down to milliseconds, two calls with the same db and uid
            // produce the same name only within one millisecond.
            string fName = string.Format(@"{0}\{1}_{2}_{3}.db3___", basePath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));

            // A clash is not retried here. The method calls MainMod.Espera(1000) and returns
            // 'exp_exists' without creating or opening anything, leaving the caller to call again
            // and so get a fresh stamp.
            if (File.Exists(fName))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }

            // Set before the file is created. From this point every return, including each 'exp_'
            // error return below, leaves the caller holding the path of a file that exists on
            // disk. The error branches close the SQLite connection but do not remove the file.
            filecreated = fName;
            string sqliteconn = string.Format("Data Source={0};", fName);
            // CreateFile makes an empty SQLite database at fName. The connection opened next
            // reaches the same file through the Data Source string built just above.
            SQLiteConnection.CreateFile(fName);
            SQLiteConnection m_dbConnection = new SQLiteConnection(sqliteconn);
            m_dbConnection.Open();
            // This single command object is reused for every SQLite statement in the method by
            // replacing CommandText. Each error exit disposes it before closing and disposing
            // m_dbConnection, and the normal exit at the end does the same.
            SQLiteCommand c = new SQLiteCommand(m_dbConnection);

            // With journal_mode OFF, SQLite keeps no rollback journal. Statements write straight
            // into the database file and cannot be rolled back, and no journal file is created
            // beside the .db3___ file.
            c.CommandText = "PRAGMA journal_mode = OFF";
            c.ExecuteNonQuery();

            c.CommandText = "PRAGMA synchronous = 0";
            c.ExecuteNonQuery();

            // cnBS is one SqlConnection object reused for the whole method. ADO.NET allows a
            // closed SqlConnection to be opened again, and every copied-table region below relies
            // on that by calling Open and Close in turn.
            SqlConnection cnBS = new SqlConnection();
            cnBS.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);
            try
            {
                // Everything in this first block is best effort. A failed Open is swallowed by the
                // outer catch, failed statements by their own empty catches, and CriaDB moves on
                // to the table copies either way. If the server cannot be reached, the first copy
                // region below fails and returns 'exp_'.
                cnBS.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandTimeout = MainMod.cmdTimeout;
                cmd.Connection = cnBS;

                //alteracoes_4.0.2 --> adicionado campo SoProComExistencia a tabela ConfiguraExportVendedores
                try
                {
                    // This changes the SQL Server table itself, not the SQLite file. The later
                    // copy of ConfiguraExportVendedores therefore includes SoProComExistencia once
                    // this has succeeded. When the column already exists, SQL Server rejects the
                    // ALTER and the empty catch ignores the error.
                    cmd.CommandText = "Alter Table ConfiguraExportVendedores Add SoProComExistencia smallint null";
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                }

                try
                {
                    // Back-fills 0 into rows where SoProComExistencia is NULL, so rows that
                    // existed before the column read 0. It runs even if the ALTER above failed,
                    // and a failure here is ignored as well.
                    cmd.CommandText = "Update ConfiguraExportVendedores Set SoProComExistencia = 0 Where SoProComExistencia Is Null";
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                }

            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Closing here matters because every later region calls cnBS.Open(), and calling
                // Open on a SqlConnection that is already open throws InvalidOperationException.
                if (cnBS.State == ConnectionState.Open)
                {
                    cnBS.Close();
                }
            }



            #region Actualiza
            // sql holds the CREATE script for the table currently being copied. Each region
            // assigns it before running it, so no value carries over between regions.
            string sql;
            try
            {

                // This is the pattern every copied table follows. Open cnBS, ask
                // CSQLSQLite.SQLTable_To_SQLiteCreateScript for a SQLite statement built from the
                // named SQL Server table, close cnBS, then run that statement on the SQLite
                // command. For Actualiza, both trailing arguments are empty strings.
                cnBS.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Actualiza", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // Any exception here, whether from SQL Server or SQLite, ends CriaDB. The SQLite
                // command and connection are released and 'exp_' plus the message is returned, so
                // no later table is created. For example, a message M becomes 'exp_M'.
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }


            #endregion

            #region ParamGeral
            try
            {

                // ParamGeral is copied with no extra arguments. If this step fails, the file keeps
                // only Actualiza, because each region depends on every earlier region having
                // succeeded.
                cnBS.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ParamGeral", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }


            #endregion

            #region TabTipoMov
            try
            {
                // TabTipoMov is the table that the v_TipoMovVendedor view joins against near the
                // end of the method. That view can only be created after this copy has succeeded.
                cnBS.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabTipoMov", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabTipoMovSeriesAT
            try
            {
                // TabTipoMovSeriesAT is copied unchanged, using the same open, script, close and
                // execute sequence and the same error return.
                cnBS.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabTipoMovSeriesAT", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region Clientes
            try
            {
                // Unlike the regions above, Clientes passes the column-definition text
                // ',RegistoServer integer null ' as the third argument. The same text recurs for
                // most movement tables below. Atribui, AtribuiIvaCaixa and MovCliente pass longer
                // lists of the same form.
                cnBS.Open();

                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Clientes", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // Index statements that follow a table sit outside that table's try block, and each
            // has its own catch of SQLiteException. A failed index is ignored and the build
            // continues, whereas a failed table ends it.
            StringBuilder sb = new StringBuilder();
            // Unique key on Clientes.Codigo. The table is still empty, so creation cannot fail on
            // duplicate data. Once the index exists, a second insert with an equal Codigo is
            // rejected by SQLite.
            sb.Append("CREATE UNIQUE INDEX idx_Clientes0 ON Clientes (Codigo)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            sb = new StringBuilder();
            // Non-unique index on Descricao. Several clients may share a description; the index
            // only speeds lookups and sorting by that column.
            sb.Append("CREATE INDEX idx_Clientes1 ON Clientes (Descricao)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }


            #endregion

            #region ClientesMoradas
            try
            {
                cnBS.Open();

                // ClientesMoradas is copied without extra columns or indexes. It and the client
                // lookup tables that follow are created before Produtos, but no foreign keys are
                // declared in this method.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ClientesMoradas", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabGrupoCli
            try
            {
                cnBS.Open();

                // TabGrupoCli is created here. It receives Img and ImgHi blob columns later, in
                // the index-and-picture block near the end.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabGrupoCli", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion


            #region TabFamCli
            try
            {
                cnBS.Open();

                // TabFamCli, like TabGrupoCli, gets Img and ImgHi added later by ALTER TABLE. Its
                // copy here uses empty trailing arguments.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabFamCli", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabSubFamCli
            try
            {
                cnBS.Open();

                // TabSubFamCli is copied as is. Unlike the group and family tables, it gets no
                // picture columns anywhere in this method.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabSubFamCli", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region Produtos
            try
            {
                cnBS.Open();

                // Produtos passes 'foto,' as the fourth argument. This is a comma-terminated name
                // list in the same form as the 'SoParaAtrib,' given for MovCliente. Most other
                // copied tables pass an empty string in that position.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Produtos", @"", "foto,");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();
            // Unique key on Produtos.Codigo, paired with the non-unique Descricao index below.
            // Both are created on an empty table, and a failure of either is ignored.
            sb.Append("CREATE UNIQUE INDEX idx_Produtos0 ON Produtos (Codigo)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            sb = new StringBuilder();
            sb.Append("CREATE INDEX idx_Produtos1 ON Produtos (Descricao)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            #endregion

            #region TabGrupoPro
            try
            {
                cnBS.Open();

                // TabGrupoPro is later given the unique index IX_GrupoCod on Codigo and the Img
                // and ImgHi picture columns.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabGrupoPro", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion


            #region TabFamPro
            try
            {
                cnBS.Open();

                // TabFamPro is later given the unique index IX_FamCod on Codigo and the same
                // picture columns as TabGrupoPro.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabFamPro", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabSubFamPro
            try
            {
                cnBS.Open();

                // TabSubFamPro is copied without any later index or ALTER in this method.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabSubFamPro", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabIva
            try
            {
                cnBS.Open();

                // TabIva is copied here and later receives the unique index IX_IvaCod on Codigo in
                // the block near the end.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabIva", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabPostal
            try
            {
                cnBS.Open();

                // TabPostal carries the RegistoServer column. Its Codigo index below is not
                // unique: several rows may share one code, and the V_TabPostal view later reduces
                // them to one row per code.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabPostal", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();
            sb.Append("CREATE INDEX idx_TabPostal1 ON TabPostal (Codigo)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            sb = new StringBuilder();
            // Second non-unique TabPostal index, on Descricao. As with the Codigo index, a failure
            // is swallowed.
            sb.Append("CREATE INDEX idx_TabPostal2 ON TabPostal (Descricao)");
            c.CommandText = sb.ToString();
            try
            {
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            #endregion

            #region TabUnidades
            try
            {
                cnBS.Open();

                // TabUnidades is copied as is. The unit tables OutUnidades and OutUnidadesConverte
                // follow later in the list.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabUnidades", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabVendedor
            try
            {
                cnBS.Open();

                // TabVendedor is copied without changes. The per-seller export settings live in
                // ConfiguraExportVendedores, which is copied further down.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabVendedor", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region HistoricoObs
            try
            {
                cnBS.Open();

                // HistoricoObs is copied without extras. Its product counterpart HistoricoObsPro
                // is created much later, in its own region.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "HistoricoObs", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region Cambios
            try
            {
                cnBS.Open();
                // Cambios is copied unchanged. Any failure here releases the SQLite objects and
                // returns 'exp_' with the message.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Cambios", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region UtilConfGeral
            try
            {
                cnBS.Open();
                // UtilConfGeral is copied with empty trailing arguments. The local table
                // UtilConfGeralCliDiv, defined near the end, is not copied from the server.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "UtilConfGeral", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ImpostosConfig
            try
            {
                cnBS.Open();

                // ImpostosConfig is copied first. The movement-level tables ImpostosMovProduto and
                // ImpostosMovTerceiro follow a few regions later with RegistoServer added.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ImpostosConfig", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabMotivosIseIva
            try
            {
                cnBS.Open();

                // TabMotivosIseIva is copied unchanged, using the same sequence and error return
                // as the neighbouring regions.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabMotivosIseIva", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ClientesTabIVA
            try
            {
                cnBS.Open();

                // ClientesTabIVA is copied without extras.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ClientesTabIVA", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region Composicao
            try
            {
                cnBS.Open();

                // Composicao is copied without extras.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Composicao", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ConfigEnc
            try
            {
                cnBS.Open();

                // ConfigEnc is the first of four Config tables copied in sequence, all with empty
                // trailing arguments; any one failing stops the rest.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfigEnc", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ConfigEncBloqCli
            try
            {
                cnBS.Open();

                // ConfigEncBloqCli is copied the same way as ConfigEnc.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfigEncBloqCli", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ConfigEncModelos
            try
            {
                cnBS.Open();

                // ConfigEncModelos is copied the same way as ConfigEnc.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfigEncModelos", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ConfigEncUtil
            try
            {
                cnBS.Open();

                // ConfigEncUtil is the last of the four ConfigEnc tables copied in sequence.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfigEncUtil", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ConfigSIBS
            try
            {
                cnBS.Open();

                // ConfigSIBS is copied unchanged.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfigSIBS", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region DadosTransporte
            try
            {
                cnBS.Open();

                // DadosTransporte carries the ',RegistoServer integer null ' fragment, like the
                // other movement-style tables from here on.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "DadosTransporte", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region DocTranspATRet
            try
            {
                cnBS.Open();

                // DocTranspATRet is copied without the RegistoServer fragment, unlike
                // DadosTransporte just above.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "DocTranspATRet", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region HistoricoGuias
            try
            {
                cnBS.Open();

                // HistoricoGuias carries RegistoServer.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "HistoricoGuias", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ImpostosMovProduto
            try
            {
                cnBS.Open();

                // ImpostosMovProduto carries RegistoServer. The same fragment is passed for
                // ImpostosMovTerceiro in the next region.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ImpostosMovProduto", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ImpostosMovTerceiro
            try
            {
                cnBS.Open();

                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ImpostosMovTerceiro", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region Localizacao
            try
            {
                cnBS.Open();

                // Localizacao is copied plain, while its neighbours MovBanco and MovCaixa carry
                // RegistoServer.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Localizacao", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region MovBanco
            try
            {
                cnBS.Open();

                // MovBanco carries RegistoServer and has no index of its own in this method.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovBanco", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region MovCaixa
            try
            {
                cnBS.Open();

                // MovCaixa carries RegistoServer and gets the four-column index created just after
                // this try.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovCaixa", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // From here, some indexes go through CSQLSQLite.CreateIndex. It receives the SQLite
            // command, the table, the index name, the column list and a final true. The call sits
            // outside the try, so the empty catch used for the earlier inline index statements
            // does not wrap it.
            CSQLSQLite.CreateIndex(c, "MovCaixa", "IX_MovCaixaTpNumAnoPg", "Tipo, Numero, Ano, PagaComo", true);
            #endregion

            #region MovCliente
            try
            {
                cnBS.Open();

                // MovCliente gets two added columns, RegistoServer and SoParaAtrib, and
                // 'SoParaAtrib,' as the fourth argument. The same name therefore appears both in
                // the added column text and in that list.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovCliente", @",RegistoServer integer null, SoParaAtrib integer null  ", "SoParaAtrib,");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // Index on the document key Tipo, Numero, Ano for MovCliente, created through the same
            // helper with the same final true as MovCaixa.
            CSQLSQLite.CreateIndex(c, "MovCliente", "IX_MovClienteTpNumAno", "Tipo, Numero, Ano", true);
            #endregion

            #region LinRec
            try
            {
                cnBS.Open();

                // LinRec passes ',RegistoServer integer null' without the trailing space used
                // elsewhere. The column text is otherwise identical.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "LinRec", @",RegistoServer integer null", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region AtribuiPP
            try
            {
                cnBS.Open();

                // AtribuiPP carries RegistoServer and gets no index here.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "AtribuiPP", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region MovEnc
            try
            {
                cnBS.Open();

                // MovEnc carries RegistoServer. It is one of the two tables, with MovEncLin, that
                // the order-status views below read.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovEnc", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            // MovEnc is indexed on Tipo, Numero, Ano, the same key used for MovCliente.
            CSQLSQLite.CreateIndex(c, "MovEnc", "IX_MovEnc_TpNumAno", "Tipo, Numero, Ano", true);
            #endregion

            #region MovEncLin
            try
            {
                cnBS.Open();

                // MovEncLin carries RegistoServer. The v_EncQuantFact view reads its Identifica,
                // Sinal, QuantNormal, Cancelada and IDEnc columns, so the copied table must
                // contain them for that view to be usable.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovEncLin", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region MovProduto
            try
            {
                cnBS.Open();

                // MovProduto carries RegistoServer. It is read by v_ProdutosLocExistencia and
                // v_ClientesImgUsar, and later gets the IX_MProTerc index on Terceiro.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovProduto", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region MovProduto_Ligacoes
            try
            {
                cnBS.Open();

                // MovProduto_Ligacoes carries RegistoServer and gets no index here.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovProduto_Ligacoes", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region OutUnidades
            try
            {
                cnBS.Open();

                // OutUnidades is copied plain, followed by OutUnidadesConverte.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "OutUnidades", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region OutUnidadesConverte
            try
            {
                cnBS.Open();

                // OutUnidadesConverte is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "OutUnidadesConverte", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region PagaComo
            try
            {
                cnBS.Open();

                // PagaComo is copied plain. Its name also appears as a column in the MovCaixa
                // index created above.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "PagaComo", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ParamGeral_IvaCaixa
            try
            {
                cnBS.Open();

                // ParamGeral_IvaCaixa is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ParamGeral_IvaCaixa", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ParamGeralDiv
            try
            {
                cnBS.Open();

                // ParamGeralDiv is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ParamGeralDiv", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ProdutosCodigosBarras
            try
            {
                cnBS.Open();

                // ProdutosCodigosBarras is copied plain, with no index created for it here.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ProdutosCodigosBarras", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ProdutosEquivalentes
            try
            {
                cnBS.Open();

                // ProdutosEquivalentes is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ProdutosEquivalentes", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ProdutosImpostos
            try
            {
                cnBS.Open();

                // ProdutosImpostos is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ProdutosImpostos", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabDescontos
            try
            {
                cnBS.Open();

                // TabDescontos is copied plain. TabDescontosTabelados follows, and TabDescProQuant
                // comes near the end.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabDescontos", @"", "");
                cnBS.Close();

                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabDescontosTabelados
            try
            {
                cnBS.Open();

                // TabDescontosTabelados is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabDescontosTabelados", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TabExpedicoes
            try
            {
                cnBS.Open();

                // TabExpedicoes is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabExpedicoes", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabIva_Alteracoes
            try
            {
                cnBS.Open();

                // TabIva_Alteracoes is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabIva_Alteracoes", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabPais
            try
            {
                cnBS.Open();

                // TabPais is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabPais", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabSituacao
            try
            {
                cnBS.Open();

                // TabSituacao is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabSituacao", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabTipBanConta
            try
            {
                cnBS.Open();

                // TabTipBanConta is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabTipBanConta", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabVendedorProduto
            try
            {
                cnBS.Open();

                // TabVendedorProduto is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabVendedorProduto", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region TabVendedorTipos
            try
            {
                cnBS.Open();

                // TabVendedorTipos is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabVendedorTipos", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region Utilizador
            try
            {
                cnBS.Open();

                // Utilizador is the last table in this straight run of server copies. The next
                // regions define local tables by hand.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Utilizador", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ProdutosExistencias
            // This table is not copied from SQL Server; it is written out column by column here.
            // NumRegisto is INTEGER PRIMARY KEY AUTOINCREMENT, so SQLite assigns increasing row
            // ids that are not reused after deletes. Every text column uses COLLATE NOCASE, so
            // comparisons and index lookups treat ASCII letters without regard to case.
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosExistencias (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",ControloRef integer null ");
            sb.Append(",ControloRef_DtValidade integer null ");
            sb.Append(",Localizacao text null COLLATE NOCASE ");
            sb.Append(",Ref0 text null COLLATE NOCASE ");
            sb.Append(",Ref1 text null COLLATE NOCASE ");
            sb.Append(",RefDtValidade text null COLLATE NOCASE ");
            // QuantExiste and QuantIni are REAL columns, stored as floating point, so fractional
            // quantities are kept.
            sb.Append(",QuantExiste real null");
            sb.Append(",QuantIni real null");
            sb.Append(")");
            // Only SQLiteException is caught around this hand-built table. A failing CREATE TABLE
            // returns 'exp_'. The two index statements inside have their own catches, so their
            // failures never reach this outer handler.
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();

                sb = new StringBuilder();
                sb.Append("CREATE INDEX idx_ProdutosExistencias0 ON ProdutosExistencias (Codigo)");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }

                sb = new StringBuilder();
                // The unique key spans Codigo, Localizacao, Ref0, Ref1 and RefDtValidade together,
                // using each column's NOCASE collation. Two rows 'P1','L1','A','B','X' and
                // 'p1','l1','a','b','x' therefore clash. Because SQLite treats NULLs as distinct
                // in a unique index, two rows 'P1','L1',NULL,NULL,NULL are both accepted.
                sb.Append("CREATE UNIQUE INDEX idx_ProdutosExistencias1 ON ProdutosExistencias (Codigo, Localizacao, Ref0, Ref1, RefDtValidade )");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }

            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region ProdutosChaves
            // Same layout as ProdutosExistencias without the quantity columns, plus CodigoAlt.
            // Three indexes follow: Codigo, CodigoAlt, and a unique key over all reference
            // columns.
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosChaves (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",CodigoAlt text null COLLATE NOCASE ");
            sb.Append(",ControloRef integer null ");
            sb.Append(",ControloRef_DtValidade integer null ");
            sb.Append(",Localizacao text null COLLATE NOCASE ");
            sb.Append(",Ref0 text null COLLATE NOCASE ");
            sb.Append(",Ref1 text null COLLATE NOCASE ");
            sb.Append(",RefDtValidade text null COLLATE NOCASE ");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();

                sb = new StringBuilder();
                sb.Append("CREATE INDEX idx_ProdutosChaves0 ON ProdutosChaves (Codigo)");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }

                sb = new StringBuilder();
                // Non-unique index on CodigoAlt, so rows can be found from the alternative code as
                // well as from Codigo.
                sb.Append("CREATE INDEX idx_ProdutosChaves1 ON ProdutosChaves (CodigoAlt)");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }

                sb = new StringBuilder();
                // Unique key like the one on ProdutosExistencias with CodigoAlt added. Two rows
                // that differ only in CodigoAlt are both allowed, and the same NULL rule applies.
                sb.Append("CREATE UNIQUE INDEX idx_ProdutosChaves2 ON ProdutosChaves (Codigo, CodigoAlt, Localizacao, Ref0, Ref1, RefDtValidade )");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }

            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region alterações a table infoVendedores

            // adicionados campos DataUltExport, HoraUltExport e DataAltIva

            try
            {
                cnBS.Open();

                // Copied after the ALTER at the start of the method, so if that ALTER succeeded
                // the SQLite table includes SoProComExistencia. DataUltExport, HoraUltExport and
                // DataAltIva are added through the third argument, as NOCASE text, not on the
                // server.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ConfiguraExportVendedores", ", DataUltExport text null COLLATE NOCASE, HoraUltExport text null COLLATE NOCASE, DataAltIva text null COLLATE NOCASE", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            #endregion

            #region TipoMovHash
            // Hand-built table in which the unique index below allows at most one row per Tipo and
            // Ano. That row holds UltHash, UltData and UltNum. All five data columns, Ano
            // included, are NOCASE text.
            sb = new StringBuilder();
            sb.Append("Create Table TipoMovHash (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Tipo text null COLLATE NOCASE ");
            sb.Append(",Ano text null COLLATE NOCASE ");
            sb.Append(",UltHash text null COLLATE NOCASE ");
            sb.Append(",UltData text null COLLATE NOCASE ");
            sb.Append(",UltNum text null COLLATE NOCASE ");
            sb.Append(")");

            #region TipoMovHash

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();

                
                sb = new StringBuilder();
                // With NOCASE on both columns, a row with Tipo 'ab' clashes with an existing 'AB'
                // of the same Ano. If this index fails, the error is swallowed and the table is
                // left without the one-row-per-key rule.
                sb.Append("CREATE UNIQUE INDEX idx_TipoMovHash0 ON TipoMovHash (Tipo,Ano)");
                c.CommandText = sb.ToString();
                try
                {
                    c.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion
            #endregion

            #region tabela Atribui alterada 4.5.3 --> documentos pagos e estados

            try
            {
                cnBS.Open();

                // Atribui gets RegistoServer plus three status columns. Estado_DataSys is declared
                // datetime, which SQLite maps to NUMERIC affinity, so it holds whatever text or
                // number is inserted. Estado and Estado_Utilizador are NOCASE text.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Atribui", @",RegistoServer integer null, Estado text null COLLATE NOCASE, Estado_DataSys datetime null, Estado_Utilizador text null COLLATE NOCASE ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            #endregion

            #region tabela AtribuiIvaCaixa alterada 4.5.3 --> documentos pagos e estados

            try
            {
                cnBS.Open();

                // AtribuiIvaCaixa receives exactly the same added column text as Atribui.
                // V_AtribuiIvaCaixa_Resumo below groups this table by document and rate.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "AtribuiIvaCaixa", @",RegistoServer integer null, Estado text null COLLATE NOCASE, Estado_DataSys datetime null, Estado_Utilizador text null COLLATE NOCASE ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            #endregion

            #region tabela ImpDocImpostosMovProduto criada na 4.5.3 -->  linhas documentos IvaCaixa

            try
            {
                cnBS.Open();

                // ImpDocImpostosMovProduto is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ImpDocImpostosMovProduto", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            #endregion

            #region view v_ProdutosLocExistencia criada na 4.5.3 -->

            // For each distinct Codigo and Localizacao pair in MovProduto, QuantExiste is the sum
            // of QuantNormal*Sinal over 'E' rows minus the same sum over 'S' rows. IfNull turns a
            // missing side into 0. For example, E rows 10 and 5 and an S row 4, all with Sinal 1,
            // give 15-4=11. With only the S row, the result is 0-4=-4.
            sb = new StringBuilder();
            sb.AppendLine("Create View v_ProdutosLocExistencia ");
            sb.AppendLine("as  ");
            sb.AppendLine("Select Distinct MovProduto.Codigo, MovProduto.Localizacao, ");
            sb.AppendLine("IfNull( ");
            sb.AppendLine("(Select Sum(MPro.QuantNormal * MPro.Sinal) ");
            sb.AppendLine("From MovProduto as MPro  ");
            sb.AppendLine("   Where MPro.Codigo = MovProduto.Codigo ");
            sb.AppendLine("   and MPro.Localizacao = MovProduto.Localizacao ");
            sb.AppendLine("   and MPro.EntradaSaida='E'),0) - ");
            sb.AppendLine("IfNull( ");
            sb.AppendLine("(Select Sum(MPro.QuantNormal * MPro.Sinal) ");
            sb.AppendLine("From MovProduto as MPro  ");
            sb.AppendLine("   Where MPro.Codigo = MovProduto.Codigo ");
            sb.AppendLine("   and MPro.Localizacao = MovProduto.Localizacao ");
            sb.AppendLine("   and Mpro.EntradaSaida='S'),0) as QuantExiste ");
            sb.AppendLine("from MovProduto  ");

            try
            {
                // Views are created with the same abort rule as tables: only SQLiteException is
                // caught, and it returns 'exp_' after releasing the SQLite objects.
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region view Estado Encomenda criada na 4.5.3 -->

            sb = new StringBuilder();
            // Lists each MovEncLin row with Sinal = 1 alongside two sums over rows with Sinal = -1
            // that share its Identifica. QuantFT adds all of their QuantNormal values, and
            // QuantCancelada adds only those with Cancelada=1. For example, a line of 10 with
            // matching -1 rows of 4 (not cancelled) and 2 (cancelled) gives QuantFT 6 and
            // QuantCancelada 2.
            sb.AppendLine("Create View v_EncQuantFact ");
            sb.AppendLine("as ");
            sb.AppendLine(" Select MovEncLin.IDEnc, MovEncLin.Identifica, MovEncLin.QuantNormal,");
            sb.AppendLine(" IfNull((Select Sum(EncFT.QuantNormal)");
            sb.AppendLine(" from MovEncLin as EncFT ");
            sb.AppendLine(" Where EncFT.Identifica = MovEncLin.Identifica and  EncFT.Sinal = -1),0) as QuantFT,");
            sb.AppendLine(" IfNull((Select Sum(EncFT.QuantNormal)");
            sb.AppendLine(" from MovEncLin as EncFT ");
            sb.AppendLine(" Where EncFT.Identifica = MovEncLin.Identifica and  EncFT.Sinal = -1 and EncFT.Cancelada=1),0) as QuantCancelada");
            sb.AppendLine(" From MovEncLin ");
            sb.AppendLine(" Where Sinal = 1");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();
            // Gives one status per MovEnc.IdEnc. Estado 'A' gives 3. Otherwise, an empty Numero
            // gives -1. Otherwise, any cancelled quantity gives 3, zero billed quantity gives 0,
            // ordered more than billed gives 1, and anything else gives 2. For an ordered total of
            // 10: billed 0 gives 0, billed 4 gives 1, billed 10 or 12 gives 2. A NULL Numero does
            // not match '' and falls through to the quantity tests.
            sb.AppendLine("Create View v_EstadoEncomenda ");
            sb.AppendLine("as ");
            sb.AppendLine(" Select distinct MovEnc.IdEnc,");
            sb.AppendLine(" (Case MovEnc.Estado");
            sb.AppendLine(" When 'A' Then 3");
            sb.AppendLine(" Else");
            sb.AppendLine("   (Case MovEnc.Numero");
            sb.AppendLine("     When '' Then -1 --em aberto");
            sb.AppendLine("     Else");
            sb.AppendLine("         (case");
            sb.AppendLine("           when (ifnull(sum(v_encQuantFact.QuantCancelada),0)) > 0 then 3 -- Cancelada");
            sb.AppendLine("           when (ifnull(sum(v_encQuantFact.QuantFt),0)) = 0 then 0 -- não processada");
            sb.AppendLine("           When (ifnull(sum(v_encQuantFact.QuantNormal),0) > ifnull(sum(v_encQuantFact.QuantFt),0)) then 1 -- processada parcialmente");
            sb.AppendLine("           else  2 --totalmente processada");
            sb.AppendLine("           end)");
            sb.AppendLine("      End)");
            sb.AppendLine(" End)");
            sb.AppendLine(" as EstadoEnc");
            sb.AppendLine("from MovEnc ");
            // The view is named here in lower case. SQLite resolves identifiers without regard to
            // case, so this refers to v_EncQuantFact created just above. The left join keeps
            // orders with no lines, and their sums become 0 through IfNull, giving status 0.
            sb.AppendLine(" left Outer Join v_encQuantFact on v_EncQuantFact.IDEnc = MovEnc.IDEnc");
            // Grouping by IDEnc, Numero and Estado makes the sums cover all lines of one order.
            // Estado and Numero are included so the outer CASE can read them in a grouped query.
            sb.AppendLine(" Group By MovEnc.IDEnc, MovEnc.Numero, MovEnc.Estado");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region view V_TabPostal criada na 4.5.3 --> porque unia localidades ao codigo postal nos clientes...

            sb = new StringBuilder();
            sb.AppendLine("Create View V_TabPostal ");
            sb.AppendLine("as ");
            // Returns one row per distinct TabPostal.Codigo. The description comes from that
            // code's row with the lowest NumRegisto. For example, rows 5 'X' and 9 'Y' for one
            // code yield that code with 'X'.
            sb.AppendLine(" Select Distinct Codigo,(Select TPC.Descricao from TabPostal as TPC Where TPC.Codigo=TabPostal.Codigo order by NumRegisto Limit 1) as Descricao from TabPostal ");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region view V_AtribuiIvaCaixa_Resumo criada na versão 4.5.5x

            sb = new StringBuilder();
            sb.AppendLine("Create View V_AtribuiIvaCaixa_Resumo ");
            sb.AppendLine("as ");
            // Totals AtribuiIvaCaixa per document (Tipo0, Num0, Ano0) and per tax code and rate.
            // IfNull makes a group whose values are all NULL read 0. Two rows for one document and
            // rate with Incidencia 100 and 50 give 150.
            sb.AppendLine(" Select Tipo0,Num0,Ano0,TabIva,TaxIva,IfNull(Sum(Incidencia),0) as Incidencia,IfNull(Sum(Montante),0) as Montante, IfNull(Sum(OutImpSemIva),0) as OutImpSemIva, IfNull(Sum(ValorIRS),0) as ValorIRS, IfNull(Sum(DescontoPP),0) as DescontoPP from AtribuiIvaCaixa Group by Tipo0,Num0,Ano0,TabIva,TaxIva ");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region view v_Atribui criada na versão 4.5.5J ( usada para aparecer no histórico do cliente + atribuições bidireccionais )

            sb = new StringBuilder();
            // Shows each Atribui link from both ends. A row linking document A to document B
            // appears once with A as Tipo/Numero/Ano and B as the Atrib columns, and once the
            // other way round. UNION, unlike UNION ALL, removes identical result rows.
            sb.AppendLine("Create View v_Atribui ");
            sb.AppendLine("as ");
            sb.AppendLine("Select NumRegisto, CliFor, Terceiro, ");
            sb.AppendLine("Tipo0 as Tipo, Num0 as Numero, Ano0 As Ano, Tipo1 as AtribTipo, Num1 as AtribNum, Ano1 as AtribAno, AValor As Valor, Utilizador, DataSys ");
            sb.AppendLine("From Atribui ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select NumRegisto, CliFor, Terceiro, ");
            sb.AppendLine("Tipo1 as Tipo, Num1 as Numero, Ano1 As Ano, Tipo0 as AtribTipo, Num0 as AtribNum, Ano0 as AtribAno, AValor As Valor, Utilizador, DataSys ");
            sb.AppendLine("From Atribui ");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #region Nova tabela TabFuncionarios --> para saber o nome dos Funcionarios de acordo com o codigo dos utilizadores --> O Codigo dos Funcionarios no BS/PHC é sempre nulo...
            sb = new StringBuilder();
            // Hand-built table with only NumRegisto and a NOCASE Descricao. It is created inside
            // the v_Atribui region, and a failure returns 'exp_' like the other hand-built tables.
            sb.Append("Create Table TabFuncionarios (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Descricao text null COLLATE NOCASE ");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();

            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #endregion

            #region view v_TipoMovVendedor criada na versão 4.5.5K ( encontrar os Tipos que podem ser exportados para o device, de acordo com o vendedor e personalização )

            sb = new StringBuilder();
            // Collects the movement-type codes named in twelve ConfiguraExportVendedores columns,
            // each tagged with a fixed Ordem from 1 to 12. Because of the inner joins, a column
            // that is NULL or holds a code absent from TabTipoMov adds no row. A code used in two
            // columns, such as VendaPronto and GuiaRemessa, appears twice, with Ordem 1 and 9. The
            // view has no per-seller filter, so it covers every configuration row.
            sb.AppendLine("Create view v_TipoMovVendedor ");
            sb.AppendLine("as");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 1 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaPronto = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 2 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaProntoB = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 3 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaCredito = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 4 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaCreditoB = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 5 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaPronto = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 6 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaCredito = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 7 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaProntoB = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 8 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaCreditoB = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 9 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.GuiaRemessa = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 10 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.CredCli = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 11 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.CredCliB = TabTipoMov.Codigo ");
            sb.AppendLine("Union ");
            sb.AppendLine("Select TabTipoMov.Codigo as Codigo, 12 as Ordem ");
            sb.AppendLine("from TabTipoMov ");
            sb.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.Encomenda = TabTipoMov.Codigo ");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region view v_ClienteImgUsar criada na versão 4.5.5K ( para saber qual a imagem a usar no cliente ( Em Movimentos (MO), em Consulta Histórico ( MOH ) , ou nenhuma ( ML ) )
            sb = new StringBuilder();
            // Gives each client an ImgUse value. 'ML' means the client has no MovProduto rows with
            // an empty Numero and a type listed in v_TipoMovVendedor. 'MO' means such rows exist
            // but no MovProduto row points back to them through IdentificaRelacionado. 'MOC' means
            // at least one row does. The view reads v_TipoMovVendedor, so it must be created after
            // that view.
            sb.AppendLine("Create view v_ClientesImgUsar ");
            sb.AppendLine("as ");
            sb.AppendLine("Select Clientes.Codigo as Cliente, ");
            sb.AppendLine("(Case ");
            sb.AppendLine("(Select Count(MovProduto.NumRegisto)  ");
            sb.AppendLine("  from MovProduto ");
            // v_TipoMovVendedor can list one code under several Ordem values, so this join may
            // count a MovProduto row more than once. Only zero versus non-zero matters to the
            // CASE, so the chosen value is the same.
            sb.AppendLine("  Inner Join v_TipoMovVendedor on v_TipoMovVendedor.Codigo = MovProduto.Tipo ");
            sb.AppendLine("  Where MovProduto.CliFor='C' and MovProduto.Terceiro=Clientes.Codigo and MovProduto.Numero ='' ) ");
            sb.AppendLine(" ");
            sb.AppendLine("When 0 Then 'ML' ");
            sb.AppendLine(" ");
            sb.AppendLine("else  ");
            sb.AppendLine("     (Case  ");
            sb.AppendLine("           (Select Count(DocConf.NumRegisto)  ");
            sb.AppendLine("                from MovProduto as MovPro ");
            sb.AppendLine("                Inner Join v_TipoMovVendedor on v_TipoMovVendedor.Codigo = MovPro.Tipo  ");
            // The self-join counts rows whose IdentificaRelacionado equals the Identifica of one
            // of the client's rows with an empty Numero. A count of 0 gives 'MO', and any other
            // count gives 'MOC'.
            sb.AppendLine("                Inner Join MovProduto as DocConf  on DocConf.IdentificaRelacionado = MovPro.Identifica  ");
            sb.AppendLine("                Where MovPro.CliFor='C' and MovPro.Terceiro=Clientes.Codigo ");
            sb.AppendLine("                and MovPro.Numero='') ");
            sb.AppendLine("           When 0 Then 'MO' ");
            sb.AppendLine("           else 'MOC' ");
            sb.AppendLine("     End) ");
            sb.AppendLine("End) as ImgUse ");
            sb.AppendLine("from Clientes ");

            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region tabela ProdutosDia
            try
            {
                cnBS.Open();

                // ProdutosDia is copied from the server, while the POS favourites table
                // Config_POSProdutosFAV is defined by hand below.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ProdutosDia", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela ProdutosFav
            try
            {
                cnBS.Open();

                // ProdutosFav is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ProdutosFav", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region indices e campos Foto/FotoHi Cliente e produto 4553H
            try
            {
                // All indexes and ALTERs in this block share one try whose catch is empty. The
                // first statement that throws skips every later one in the block, ImgAux included,
                // and CriaDB carries on without an error return. For instance, an ALTER adding Img
                // to a copied table that already has an Img column would stop the block at that
                // point.
                c.CommandText = "Create Unique Index IX_GrupoCod on TabGrupoPro (Codigo)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Unique Index IX_FamCod on TabFamPro (Codigo)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Index IX_ProGrup on Produtos (Grupo)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Index IX_ProFam on Produtos (Familia)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Index IX_ProGrpFam on Produtos (Grupo, Familia)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Unique Index IX_IvaCod on TabIva (Codigo)";
                c.ExecuteNonQuery();
                c.CommandText = "Create Index IX_MProTerc on MovProduto (Terceiro)";
                c.ExecuteNonQuery();
                // IX_CliCod is a second unique index on Clientes.Codigo, alongside idx_Clientes0.
                // The different names let both exist. If idx_Clientes0 failed because the column
                // is missing, this statement fails too and ends the block.
                c.CommandText = "Create Unique Index IX_CliCod on Clientes (Codigo)";
                c.ExecuteNonQuery();

                // SQLite's ALTER TABLE ADD COLUMN appends the column with NULL in existing rows.
                // Each group, family and product table gets a pair, Img and ImgHi.
                c.CommandText = "Alter Table TabGrupoCli Add Img Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabGrupoCli Add ImgHi Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabFamCli Add Img Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabFamCli Add ImgHi Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabGrupoPro Add Img Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabGrupoPro Add ImgHi Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabFamPro Add Img Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table TabFamPro Add ImgHi Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table Produtos Add Img Blob Null";
                c.ExecuteNonQuery();
                c.CommandText = "Alter Table Produtos Add ImgHi Blob Null";
                c.ExecuteNonQuery();

                // PoeCaption is added to Produtos as a nullable integer, after the picture
                // columns.
                c.CommandText = "Alter Table Produtos Add PoeCaption Integer Null";
                c.ExecuteNonQuery();


                sb = new StringBuilder();
                sb.Append("Create Table ImgAux (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Chave text null COLLATE NOCASE");
                sb.Append(", Img BLOB NULL");
                sb.Append(", ImgHi BLOB NULL");
                sb.Append(")");
                // ImgAux has its own inner catch of SQLiteException that returns 'exp_'. So,
                // unlike the other statements in this block, a failure in creating ImgAux or its
                // unique index on Chave ends CriaDB instead of being swallowed.
                try
                {
                    c.CommandText = sb.ToString();
                    c.ExecuteNonQuery();

                    c.CommandText = "CREATE UNIQUE INDEX ImgAux0 ON ImgAux (Chave)";
                    c.ExecuteNonQuery();

                }
                catch (SQLiteException ex)
                {
                    c.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return string.Format("exp_{0}", ex.Message);
                }

            }
            catch
            {
            }
            #endregion

            #region tabela Config_POSProdutosSYVELIN
            // Table and unique index share one try. A failing index therefore ends CriaDB, unlike
            // the separately caught index statements near the start. The key on Codigo, ChaveTab
            // and ChaveCodigo is NOCASE on all three columns.
            sb = new StringBuilder();
            sb.Append("Create Table Config_POSProdutosSYVELIN (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE");
            sb.Append(",ChaveTab text null COLLATE NOCASE");
            sb.Append(",ChaveCodigo text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
                c.CommandText = "CREATE Unique INDEX IX_Config_POSProdutosSYVELIN ON Config_POSProdutosSYVELIN (Codigo, ChaveTab, ChaveCodigo) ";
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela Config_POSProdutosFAV
            // The unique key is Codigo and Produto only, so one product cannot appear twice under
            // the same Codigo even with different Ordem values.
            sb = new StringBuilder();
            sb.Append("Create Table Config_POSProdutosFAV (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE");
            sb.Append(",Produto text null COLLATE NOCASE");
            sb.Append(",Ordem integer null");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
                c.CommandText = "CREATE Unique INDEX IX_Config_POSProdutosFAV ON Config_POSProdutosFAV (Codigo, Produto) ";
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela HistoricoObsPro
            try
            {
                cnBS.Open();

                // HistoricoObsPro is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "HistoricoObsPro", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region tabela UtilConfGeralCliDiv

            // Hand-built table with a unique key on Utilizador and Cliente. Each user can list a
            // client once, and Ordem is not part of the key.
            sb = new StringBuilder();
            sb.Append("Create Table UtilConfGeralCliDiv (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Utilizador text null COLLATE NOCASE");
            sb.Append(",Cliente text null COLLATE NOCASE");
            sb.Append(",Ordem integer null");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
                c.CommandText = "CREATE Unique INDEX IX_UtilConfGeralCliDiv ON UtilConfGeralCliDiv (Utilizador, Cliente) ";
                c.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela MovProdutoOutrosDados
            try
            {
                cnBS.Open();

                // Both MovProdutoOutrosDados indexes are created inside this try, so a failure in
                // either returns 'exp_'. One index covers IdentificaMP alone and the other Tipo,
                // Numero, Ano, IdentificaMP.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "MovProdutoOutrosDados", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

                c.CommandText = "Create Index IX_IdentificaMP on MovProdutoOutrosDados(IdentificaMP) ";
                c.ExecuteNonQuery();
                c.CommandText = "Create Index IX_TpNumAnoIdMP on MovProdutoOutrosDados(Tipo, Numero, Ano, IdentificaMP) ";
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region tabela ProdutosCliente


            // Hand-built table with a non-unique index on Cliente and Produto, so repeated pairs
            // are allowed. Grupo, Familia and SubFamilia are stored but not indexed.
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosCliente (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                c.CommandText = sb.ToString();
                c.ExecuteNonQuery();
                c.CommandText = "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)";
                c.ExecuteNonQuery();

            }
            catch (SQLiteException ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela CliienteProdutoValores

            try
            {
                cnBS.Open();

                // ClienteProdutoValores carries RegistoServer. Its unique Cliente and Produto key
                // is created inside the same try, so an index failure ends CriaDB.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ClienteProdutoValores", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();
                c.CommandText = "Create Unique Index IX_ClienteProduto on ClienteProdutoValores (Cliente, Produto) ";
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion


            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_Config is the first of several Tbc_ tables copied plain from the server.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_Config", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion


            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_TabTipoMov is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_TabTipoMov", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_EventType is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_EventType", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_Movimentos is the only Tbc_ table that receives RegistoServer.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_Movimentos", @",RegistoServer integer null ", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // Index on Evento, Code, NumSerie and Palete, created through the same CreateIndex
            // helper with a final true as MovCaixa and MovEnc.
            CSQLSQLite.CreateIndex(c, "Tbc_Movimentos", "IX_Tbc_Movimentos1", "Evento,Code,NumSerie,Palete ", true);
            #endregion

            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_RegistosEO is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_RegistosEO", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TBC
            try
            {
                cnBS.Open();

                // Tbc_RegistosInst is copied plain.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "Tbc_RegistosInst", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            #endregion

            #region TBC TabNaturezaAT 4.5.5y

            try
            {
                cnBS.Open();

                // This region copies the server table TabCAE.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabCAE", @"", "");
                cnBS.Close();
                c.CommandText = sql;
                c.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region tabela TabDescProQuant 4.5.5y
            try
            {
                cnBS.Open();

                // TabDescProQuant is copied plain, using the same abort-on-error handling as the
                // other copies.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "TabDescProQuant", @"", "");
                cnBS.Close();

                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            #endregion

            #region ECU4_EPagamentos_Configura e ParamGeral_LimRetFonte 4.5.5y
            try
            {
                cnBS.Open();

                // ECU4_EPagamentos_Configura and ParamGeral_LimRetFonte are copied in two separate
                // tries within one region; either failing returns 'exp_'.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ECU4_EPagamentos_Configura", @"", "");
                cnBS.Close();

                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }


            try
            {
                cnBS.Open();

                // ParamGeral_LimRetFonte is the last table created before the method returns.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(cnBS, "ParamGeral_LimRetFonte", @"", "");
                cnBS.Close();

                c.CommandText = sql;
                c.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                c.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }

            #endregion

            // Normal exit. cnBS was already closed by the last region, so only the SQLite command
            // and connection are released. The returned string is the 'Data Source=<path>;' text
            // used to open the file, which never starts with 'exp_'.
            c.Dispose();
            m_dbConnection.Close();
            m_dbConnection.Dispose();
            return sqliteconn;
        }

    }
}
