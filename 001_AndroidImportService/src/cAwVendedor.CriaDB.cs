/*
 * Builds a new SQLite database file on the server for one db and uid pair and fills it with empty
 * tables, indexes and views. It returns either the file's connection string or an error text that
 * starts with "exp_". Most tables are copied from the SQL Server schema. For each one, a
 * SqlConnection is opened, CSQLSQLite.SQLTable_To_SQLiteCreateScript turns the server table into a
 * SQLite CREATE script, the connection is closed, and the script runs on the one SQLite command
 * that stays open for the whole build. The remaining tables and all the views are written out by
 * hand. Steps run strictly in sequence, so a failure that aborts the build leaves every later
 * object uncreated.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {
        /// <summary>
        /// The db and uid parameters only shape the file name. sqlserver, sqldb, sqluid and sqlpwd
        /// go to MainMod.ConnStrManual to reach the source server. On success the result is the
        /// SQLite connection string "Data Source=&lt;path&gt;;". On failure it is a text starting
        /// with "exp_", such as "exp_exists" or "exp_" plus an exception message, so callers tell
        /// the two apart by that prefix. filecreated receives the path once the name is known to be
        /// free. Nothing here deletes the file after a later failure, so filecreated may point at a
        /// half-built file.
        /// </summary>
        private string CriaDBAWVendedor(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {
            string BDPath_Server, BDPath_Cli, StrConn;
            string sql;
            BDPath_Server = MainMod.GetServerBasePath();
            // The name joins db, uid and the current local time down to milliseconds, then the
            // ".db3___" ending. With db "EMP" and uid "7" the path is
            // <base>\EMP_7_yyyy_MM_dd_HH_mm_ss_fff.db3___, with each pattern field filled from
            // DateTime.Now. Two calls therefore only clash when both pairs match within the same
            // millisecond.
            BDPath_Cli = BDPath_Server + "\\" + db + "_" + uid + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".db3___";
            // A clash is reported, not overwritten. The method calls MainMod.Espera with 1000 and
            // returns "exp_exists" without touching filecreated, so the caller's variable keeps
            // whatever it held before the call. A later call builds a fresh timestamp and so a new
            // name.
            if (File.Exists(BDPath_Cli))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set before the file exists. If CreateFile or any later step throws,
            // the caller's variable already names the file that may be left behind.
            filecreated = BDPath_Cli;
            StrConn = "Data Source=" + BDPath_Cli + ";";
            // CreateFile, the SQLite connection and its Open sit outside any try. An exception
            // from them leaves the method instead of becoming an "exp_" result, and Cnn has not
            // been created yet at that point.
            SQLiteConnection.CreateFile(BDPath_Cli);
            SQLiteConnection CnnSQLite = new SQLiteConnection(StrConn);
            CnnSQLite.Open();
            // This single command is reused for every statement in the build, and each new
            // CommandText replaces the previous one. Every path that aborts disposes the command
            // and then closes and disposes the SQLite connection before returning, in that order.
            SQLiteCommand CmdSQLite = new SQLiteCommand(CnnSQLite);
            // journal_mode OFF drops the rollback journal, and synchronous 0 stops SQLite from
            // waiting for writes to reach the disk. Both make the long run of CREATE statements
            // faster. In exchange, a crash mid-build can leave a damaged file. These settings
            // belong to this connection; whoever later opens the file through StrConn gets
            // SQLite's defaults unless it sets them again.
            CmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
            CmdSQLite.ExecuteNonQuery();
            CmdSQLite.CommandText = "PRAGMA synchronous = 0";
            CmdSQLite.ExecuteNonQuery();

            // One SqlConnection object serves the whole build. Each block opens it just before
            // reading a schema and closes it right after, so the server link is held only during
            // reads and never while SQLite executes.
            SqlConnection Cnn = new SqlConnection();
            Cnn.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);

            #region Inicio
            // Before any schema is read, the server's UtilConfGeral gets the
            // AWVendedor_ApenasProComExist column. Because UtilConfGeral is copied later, the new
            // SQLite table then carries that column too. Every failure here is swallowed. If the
            // server cannot be opened, nothing is reported, and the first copy block below runs
            // into the same problem and returns its own "exp_" message.
            try
            {
                Cnn.Open();
                SqlCommand CmdTemp = new SqlCommand();
                CmdTemp.Connection = Cnn;

                // The ALTER and the UPDATE each sit in their own try. An ALTER that fails, for
                // example because the column already exists, still lets the UPDATE run.
                try
                {
                    CmdTemp.CommandText = "Alter Table UtilConfGeral Add AWVendedor_ApenasProComExist smallint null";
                    CmdTemp.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    // NULLs in the new column become 0, for example in rows that existed before
                    // the column was added. Rows already holding a value keep it, so after this
                    // step the column holds no NULL unless the UPDATE itself failed.
                    CmdTemp.CommandText = "Update UtilConfGeral Set AWVendedor_ApenasProComExist = 0 Where AWVendedor_ApenasProComExist Is Null";
                    CmdTemp.ExecuteNonQuery();
                }
                catch { }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The State check matters because the next block calls Open again, and
                // SqlConnection.Open on a connection that is already open throws
                // InvalidOperationException. Closing only when open also copes with an Open that
                // never succeeded.
                if (Cnn.State == ConnectionState.Open)
                    Cnn.Close();
            }
            #endregion Inicio

            #region Actualiza
            // Each copy block follows the same steps: open the server connection, ask
            // SQLTable_To_SQLiteCreateScript for a CREATE script of the named server table, close
            // the connection, then run the script. The second argument names the table on both
            // sides. The third holds extra column definitions for the SQLite table (empty here).
            // The fourth is a comma-ended list of names that pairs with them. Any exception, from
            // the server or from SQLite, disposes the SQLite objects and returns "exp_" plus its
            // message.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Actualiza", "", "");
                Cnn.Close();
                // Cnn is already closed when the script runs, so a SQLite failure on the next line
                // does not leave the server connection open.
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Actualiza

            #region ParamGeral
            // ParamGeral, ParamGeral_OutrosDados and the later ParamGeral_IvaCaixa and
            // ParamGeral_LimRetFonte are plain copies with no extra columns. With empty third and
            // fourth arguments, the SQLite table gets only what the helper derives from the server
            // table.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ParamGeral", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ParamGeral

            #region ParamGeral_OutrosDados
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ParamGeral_OutrosDados", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ParamGeral_OutrosDados

            #region TabTipoMov
            // TabTipoMov is the table that v_TipoMovVendedor later joins on Codigo against the
            // fourteen document type columns of ConfiguraExportVendedores. The view can only be
            // created after both exist.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabTipoMov", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabTipoMov

            #region TabTipoMovSeriesAT
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabTipoMovSeriesAT", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabTipoMovSeriesAT

            #region Clientes
            // Clientes gets one local column, RegistoServer integer null, on top of the copied
            // ones; many movement tables below get the same extra. Clientes is also the driving
            // table of the v_ClientesImgUsar view near the end.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Clientes", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // Index creation has its own try blocks that catch only SQLiteException and keep the
            // error in ExSQLite without acting on it, so a failed index never stops the build.
            // Other exception types are not caught and would leave the method. Being unique,
            // idx_Clientes0 makes any later insert of a second client with an existing Codigo
            // fail.
            StringBuilder SB;
            SB = new StringBuilder();
            SB.Append("CREATE UNIQUE INDEX idx_Clientes0 ON Clientes (Codigo)");
            CmdSQLite.CommandText = SB.ToString();
            SQLiteException ExSQLite;
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            // idx_Clientes1 is not unique, so repeated names are allowed. It exists only to help
            // lookups and ordering by Descricao.
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_Clientes1 ON Clientes (Descricao)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            #endregion Clientes

            #region SubClientes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "SubClientes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion SubClientes

            #region ClientesMoradas
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ClientesMoradas", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ClientesMoradas

            #region TabCobradores
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabCobradores", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabCobradores

            #region TabGrupoCli
            // TabGrupoCli, like TabFamCli after it, is copied plain here. Its two blob columns,
            // Img and ImgHi, are added by ALTER TABLE in the block near the end that handles older
            // tables, not through the third argument.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabGrupoCli", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabGrupoCli

            #region TabFamCli
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabFamCli", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabFamCli

            #region TabSubFamCli
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabSubFamCli", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabSubFamCli

            #region Produtos
            // Produtos gets five local columns: OutUniCod as text, and OutUniQuant,
            // Armazem_UPCompra, Armazem_UPCusto and Armazem_PMCusto as real. Unlike
            // ImpostosMovProduto, its fourth argument is empty, so none of these names is passed
            // in that list.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Produtos", ", OutUniCod text null, OutUniQuant real null, Armazem_UPCompra real null, Armazem_UPCusto real null, Armazem_PMCusto real null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // Produtos uses the same non-fatal index pattern as Clientes: idx_Produtos0 is unique
            // on Codigo and idx_Produtos1 is plain on Descricao. Three more plain indexes, on
            // Grupo, on Familia and on both, plus the Img, ImgHi and PoeCaption columns, come in
            // the block near the end.
            SB = new StringBuilder();
            SB.Append("CREATE UNIQUE INDEX idx_Produtos0 ON Produtos (Codigo)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_Produtos1 ON Produtos (Descricao)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            #endregion Produtos

            #region TabGrupoPro
            // TabGrupoPro later gets a unique index on Codigo, IX_GrupoCod, and the Img and ImgHi
            // blob columns. Those steps sit in a shared try that swallows failures, so this block
            // is the only part of TabGrupoPro whose failure aborts the build.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabGrupoPro", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabGrupoPro

            #region TabFamPro
            // Like TabGrupoPro, TabFamPro is copied plain now and later receives IX_FamCod, unique
            // on Codigo, together with the two blob columns.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabFamPro", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabFamPro

            #region TabSubFamPro
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabSubFamPro", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabSubFamPro

            #region TabIva
            // TabIva is copied plain. Its unique index on Codigo, IX_IvaCod, is created near the
            // end in the shared try, not here.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabIva", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabIva

            #region TabPostal
            // TabPostal gets RegistoServer and two plain indexes, neither of them unique. One
            // Codigo may have several rows, which is why V_TabPostal below picks a single
            // Descricao per code.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabPostal", ", RegistoServer integer null", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // idx_TabPostal1 on Codigo can serve the correlated subquery in V_TabPostal, which
            // looks up TabPostal rows by Codigo once per distinct code. Like the other index
            // steps, a failure here is recorded and skipped.
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_TabPostal1 ON TabPostal (Codigo)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_TabPostal2 ON TabPostal (Descricao)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            #endregion TabPostal

            #region TabUnidades
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabUnidades", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabUnidades

            #region TabVendedor
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabVendedor", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabVendedor

            #region HistoricoObs
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "HistoricoObs", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion HistoricoObs

            #region Cambios
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Cambios", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Cambios

            #region UtilConfGeral
            // UtilConfGeral is copied after the opening step, so if that ALTER worked on the
            // server, the SQLite table carries AWVendedor_ApenasProComExist as well. If the ALTER
            // failed because the column was already there, the copy includes it anyway.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "UtilConfGeral", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion UtilConfGeral

            #region ImpostosConfig
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ImpostosConfig", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ImpostosConfig

            #region TabMotivosIseIva
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabMotivosIseIva", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabMotivosIseIva

            #region ClientesTabIVA
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ClientesTabIVA", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ClientesTabIVA

            #region Composicao
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Composicao", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Composicao

            #region ConfigEnc
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ConfigEnc", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion

            #region ConfigSIBS
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ConfigSIBS", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ConfigSIBS

            #region DadosTransporte
            // DadosTransporte, HistoricoGuias, MovBanco, MovCaixa, LinRec and AtribuiPP each get
            // the same single extra column, RegistoServer integer null, with an empty fourth
            // argument.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "DadosTransporte", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion DadosTransporte

            #region DocTranspATRet
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "DocTranspATRet", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion DocTranspATRet

            #region HistoricoGuias
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "HistoricoGuias", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion HistoricoGuias

            #region ImpostosMovProduto
            try
            {
                Cnn.Open();
                // Both tax movement tables get RegistoServer plus the Estado group of columns, the
                // same group used in MovEnc and MovEncLin.
                // A server that already has the Estado group keeps it out of the copied columns, so
                // it is not declared twice.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ImpostosMovProduto", ",RegistoServer integer null, Estado text null, Estado_DataSys datetime null,Estado_Motivo text null, Estado_Utilizador text null  ", "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ImpostosMovProduto

            #region ImpostosMovTerceiro
            try
            {
                Cnn.Open();
                // ImpostosMovTerceiro repeats the ImpostosMovProduto call with the same extra
                // columns and the same fourth-argument list; only spacing differs. Keeping the two
                // strings matched keeps both tax movement tables alike.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ImpostosMovTerceiro", ",RegistoServer integer null, Estado text null, Estado_DataSys datetime null,Estado_Motivo text null, Estado_Utilizador text null ", "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ImpostosMovTerceiro

            #region Localizacao
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Localizacao", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Localizacao

            #region MovBanco
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovBanco", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion MovBanco

            #region MovCaixa
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovCaixa", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // CreateIndex runs after the table exists and outside any try. Whatever it throws is
            // not caught here and leaves the method instead of producing an "exp_" result. The key
            // is Tipo, Numero, Ano and PagaComo. All four CreateIndex calls in this build pass
            // true as the last argument.
            CSQLSQLite.CreateIndex(CmdSQLite, "MovCaixa", "IX_MovCaixaTpNumAnoPg", "Tipo, Numero, Ano, PagaComo", true);
            #endregion MovCaixa

            #region MovCliente
            try
            {
                Cnn.Open();
                // MovCliente gets RegistoServer and SoParaAtrib, but only SoParaAtrib appears in
                // the fourth argument. This follows the ImpostosMovProduto pattern for that one
                // column.
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovCliente", ",RegistoServer integer null, SoParaAtrib integer null  ", "SoParaAtrib,");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // This index over Tipo, Numero and Ano matches the key used for MovEnc. Like the
            // MovCaixa call, it runs outside any try.
            CSQLSQLite.CreateIndex(CmdSQLite, "MovCliente", "IX_MovClienteTpNumAno", "Tipo, Numero, Ano", true);
            #endregion MovCliente

            #region LinRec
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "LinRec", ",RegistoServer integer null", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion LinRec

            #region AtribuiPP
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "AtribuiPP", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion AtribuiPP

            #region MovEnc
            // MovEnc is written out column by column instead of copied, so its layout does not
            // follow the server table and must be edited here when fields change. "integer primary
            // key autoincrement" makes NumRegisto the rowid, and AUTOINCREMENT stops deleted
            // numbers from being handed out again. decimal(18,4) and datetime get NUMERIC
            // affinity, so size and scale are not enforced: 1.23456 is stored as given, not
            // rounded to four places.
            SB = new StringBuilder();
            SB.Append("Create Table MovEnc (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(",IDEnc text null COLLATE NOCASE ");
            SB.Append(",CliFor text null COLLATE NOCASE ");
            SB.Append(",Codigo text null COLLATE NOCASE ");
            SB.Append(",Descricao text null COLLATE NOCASE ");
            SB.Append(",Morada text null COLLATE NOCASE ");
            SB.Append(",Local text null COLLATE NOCASE ");
            SB.Append(",CodPostal text null COLLATE NOCASE ");
            SB.Append(",Deferencia text null COLLATE NOCASE ");
            SB.Append(",Contribuinte text null COLLATE NOCASE ");
            SB.Append(",Pais text null COLLATE NOCASE ");
            SB.Append(",Telefone text null COLLATE NOCASE ");
            SB.Append(",Telemovel text null COLLATE NOCASE ");
            SB.Append(",Tipo text null COLLATE NOCASE ");
            SB.Append(",Numero text null COLLATE NOCASE ");
            SB.Append(",Ano text null COLLATE NOCASE ");
            SB.Append(",Data text null COLLATE NOCASE ");
            SB.Append(",Valor decimal(18,4) null ");
            SB.Append(",Desconto decimal(18,4) null ");
            SB.Append(",Iva decimal(18,4) null ");
            SB.Append(",TotalDoc decimal(18,4) null ");
            // Six VAT slots follow. Each has a code, rate, exemption reason, base value, discount
            // and VAT value. A document with more than six distinct rates has no seventh slot to
            // use.
            SB.Append(",TabIva1 text null COLLATE NOCASE ");
            SB.Append(",TaxIva1 decimal(18,4) null ");
            SB.Append(",TabIva1MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor1 decimal(18,4) null ");
            SB.Append(",Desconto1 decimal(18,4) null ");
            SB.Append(",ValIva1 decimal(18,4) null ");
            SB.Append(",TabIva2 text null COLLATE NOCASE ");
            SB.Append(",TaxIva2 decimal(18,4) null ");
            SB.Append(",TabIva2MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor2 decimal(18,4) null ");
            SB.Append(",Desconto2 decimal(18,4) null ");
            SB.Append(",ValIva2 decimal(18,4) null ");
            SB.Append(",TabIva3 text null COLLATE NOCASE ");
            SB.Append(",TaxIva3 decimal(18,4) null ");
            SB.Append(",TabIva3MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor3 decimal(18,4) null ");
            SB.Append(",Desconto3 decimal(18,4) null ");
            SB.Append(",ValIva3 decimal(18,4) null ");
            SB.Append(",TabIva4 text null COLLATE NOCASE ");
            SB.Append(",TaxIva4 decimal(18,4) null ");
            SB.Append(",TabIva4MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor4 decimal(18,4) null ");
            SB.Append(",Desconto4 decimal(18,4) null ");
            SB.Append(",ValIva4 decimal(18,4) null ");
            SB.Append(",TabIva5 text null COLLATE NOCASE ");
            SB.Append(",TaxIva5 decimal(18,4) null ");
            SB.Append(",TabIva5MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor5 decimal(18,4) null ");
            SB.Append(",Desconto5 decimal(18,4) null ");
            SB.Append(",ValIva5 decimal(18,4) null ");
            SB.Append(",TabIva6 text null COLLATE NOCASE ");
            SB.Append(",TaxIva6 decimal(18,4) null ");
            SB.Append(",TabIva6MotivoIse text null COLLATE NOCASE ");
            SB.Append(",Valor6 decimal(18,4) null ");
            SB.Append(",Desconto6 decimal(18,4) null ");
            SB.Append(",ValIva6 decimal(18,4) null ");
            SB.Append(",Observa text null COLLATE NOCASE ");
            SB.Append(",ObservaInt text null COLLATE NOCASE ");
            SB.Append(",Cambio text null COLLATE NOCASE ");
            SB.Append(",ValCambio decimal(18,4) null ");
            SB.Append(",TipoRetencao text null COLLATE NOCASE ");
            SB.Append(",MotivoRetencao text null COLLATE NOCASE ");
            SB.Append(",IncidIRS decimal(18,4) null ");
            SB.Append(",ValorIRS decimal(18,4) null ");
            SB.Append(",Expedicao text null COLLATE NOCASE ");
            SB.Append(",Hash text null COLLATE NOCASE ");
            SB.Append(",HashControl integer null ");
            SB.Append(",NotaCertificacao text null COLLATE NOCASE ");
            SB.Append(",VersaoApp text null COLLATE NOCASE "); 
            SB.Append(",CtrlTFS integer null ");
            // Estado, Estado_DataSys, Estado_Utilizador and Estado_Motivo form the same group that
            // MovEncLin and the two tax movement tables carry. Atribui and AtribuiIvaCaixa have
            // all of them except Estado_Motivo.
            SB.Append(",Estado text null COLLATE NOCASE ");
            SB.Append(",Estado_DataSys datetime null ");
            SB.Append(",Estado_Utilizador text null COLLATE NOCASE ");
            SB.Append(",Estado_Motivo text null COLLATE NOCASE ");
            SB.Append(",HoraPedido text null COLLATE NOCASE ");
            SB.Append(",DataPrevEntrega text null COLLATE NOCASE ");
            SB.Append(",HoraPrevEntrega text null COLLATE NOCASE ");
            SB.Append(",PagaComo text null COLLATE NOCASE ");
            SB.Append(",Entregar decimal(18,4) null ");
            SB.Append(",Tecnico text null COLLATE NOCASE ");
            SB.Append(",ATDocCodeID text null COLLATE NOCASE ");
            SB.Append(",AT_Enviou integer null ");
            SB.Append(",Vendedor text null COLLATE NOCASE ");
            SB.Append(",DataSys datetime null ");
            SB.Append(",Utilizador text null COLLATE NOCASE ");
            SB.Append(",Exportou integer null ");
            SB.Append(",SujeitoPassivo integer null ");
            SB.Append(",PodeMandarCozinha integer null ");
            SB.Append(",Hash_Elsif text null COLLATE NOCASE ");
            SB.Append(",Modulo text null COLLATE NOCASE ");
            SB.Append(",CustomerID text null COLLATE NOCASE ");
            SB.Append(",Saft_IvaIseRegiao text null COLLATE NOCASE ");
            SB.Append(",CAE text null COLLATE NOCASE ");
            SB.Append(",Situacao text null COLLATE NOCASE ");
            SB.Append(",Armazem text null COLLATE NOCASE ");
            // Because MovEnc is not copied, RegistoServer goes straight into the column list,
            // whereas copied tables receive it through the third argument.
            SB.Append(",RegistoServer integer null ");
            SB.Append(",TipoMovClassifica text null COLLATE NOCASE ");
            SB.Append(",QrCode text null COLLATE NOCASE ");
            SB.Append(",NumDocAT text null COLLATE NOCASE ");
            SB.Append(",ATCUD text null COLLATE NOCASE ");
            // Every text column here is declared COLLATE NOCASE, so comparisons in WHERE clauses
            // and in indexes on these columns ignore ASCII case: 'ft' equals 'FT'.
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            // Here a SQLiteException ends the build with "exp_" plus its message. Other exception
            // types are not caught and leave the method.
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            // The Tipo, Numero, Ano index is created only after the table statement succeeded,
            // because the catch above returns first on failure.
            CSQLSQLite.CreateIndex(CmdSQLite, "MovEnc", "IX_MovEncTpNumAno", "Tipo, Numero, Ano", true);
            #endregion MovEnc

            #region MovEncLin
            // MovEncLin lines link to their header through IDEnc and through Tipo, Numero and Ano.
            // Nothing here enforces that link, because no foreign keys are declared.
            SB = new StringBuilder();
            SB.Append("Create Table MovEncLin (");
            SB.Append("NumRegisto integer primary key autoincrement");
            // NumOrdem is text, so ordering by it compares strings: '10' sorts before '2'. Code
            // that needs numeric line order has to cast it.
            SB.Append(",NumOrdem text null COLLATE NOCASE ");
            SB.Append(",IDEnc text null COLLATE NOCASE ");
            SB.Append(",Codigo text null COLLATE NOCASE ");
            SB.Append(",Descricao text null COLLATE NOCASE ");
            SB.Append(",Tipo text null COLLATE NOCASE ");
            SB.Append(",Numero text null COLLATE NOCASE ");
            SB.Append(",Ano text null COLLATE NOCASE ");
            SB.Append(",Data text null COLLATE NOCASE ");
            SB.Append(",Preco decimal(18,4) null ");
            SB.Append(",QuantNormal decimal(18,4) null ");
            SB.Append(",IvaTabela text null COLLATE NOCASE ");
            SB.Append(",IvaTaxa decimal(18,4) null ");
            SB.Append(",ValorIva decimal(18,4) null ");
            SB.Append(",DescontoPer1 decimal(18,4) null ");
            SB.Append(",DescontoPer2 decimal(18,4) null ");
            SB.Append(",DescontoPer3 decimal(18,4) null ");
            SB.Append(",DescontoPerGeral decimal(18,4) null ");
            SB.Append(",ValDescontoGeral decimal(18,4) null ");
            SB.Append(",ValDesconto1 decimal(18,4) null ");
            SB.Append(",ValDesconto2 decimal(18,4) null ");
            SB.Append(",ValDesconto3 decimal(18,4) null ");
            SB.Append(",TotalDesconto decimal(18,4) null ");
            SB.Append(",PVPAplicado text null COLLATE NOCASE ");
            SB.Append(",PrecoAplicado decimal(18,4) null ");
            SB.Append(",Terceiro text null COLLATE NOCASE ");
            SB.Append(",CliFor text null COLLATE NOCASE ");
            SB.Append(",Unidade text null COLLATE NOCASE ");
            SB.Append(",Vendedor text null COLLATE NOCASE ");
            SB.Append(",ProdDiversos text null COLLATE NOCASE ");
            SB.Append(",Cambio text null COLLATE NOCASE ");
            SB.Append(",ValCambio decimal(18,4) null ");
            SB.Append(",ValorIliq decimal(18,4) null ");
            SB.Append(",TaxaIRS decimal(18,4) null ");
            SB.Append(",IncidIRS decimal(18,4) null ");
            SB.Append(",ValorIRS decimal(18,4) null ");
            SB.Append(",Identifica text null COLLATE NOCASE ");
            SB.Append(",IdentificaRelacionado text null COLLATE NOCASE ");
            SB.Append(",CodObsLinha text null COLLATE NOCASE ");
            SB.Append(",Promocao text null COLLATE NOCASE ");
            SB.Append(",Promocao_DescValUnitario decimal(18,4) null ");
            SB.Append(",RestNumeroPedido text null COLLATE NOCASE ");
            SB.Append(",Armazem text null COLLATE NOCASE ");
            SB.Append(",Localizacao text null COLLATE NOCASE ");
            SB.Append(",Estacao text null COLLATE NOCASE ");
            SB.Append(",Sexo text null COLLATE NOCASE ");
            SB.Append(",Referencia text null COLLATE NOCASE ");
            SB.Append(",Modelo text null COLLATE NOCASE ");
            SB.Append(",Cor text null COLLATE NOCASE ");
            SB.Append(",Tamanho text null COLLATE NOCASE ");
            SB.Append(",Comprimento text null COLLATE NOCASE ");
            SB.Append(",Fornece text null COLLATE NOCASE ");
            SB.Append(",Chave text null COLLATE NOCASE ");
            SB.Append(",QuantCubicagem decimal(18,4) null ");
            // QuantConvert is the only column declared with ten decimal places. Under NUMERIC
            // affinity, a fractional value is still stored as a double with about 15 to 17
            // significant digits, so the declared 19 digits are not all kept.
            SB.Append(",QuantConvert decimal(19,10) null ");
            SB.Append(",Cubicagem1 decimal(18,4) null ");
            SB.Append(",Cubicagem2 decimal(18,4) null ");
            SB.Append(",Cubicagem3 decimal(18,4) null ");
            SB.Append(",Paletes decimal(18,4) null ");
            SB.Append(",Pecas decimal(18,4) null ");
            SB.Append(",SelecFecha integer null ");
            SB.Append(",PrecoFixo integer null ");
            SB.Append(",UPCusto decimal(18,4) null ");
            SB.Append(",PMC decimal(18,4) null ");
            SB.Append(",IvaTabCompra text null COLLATE NOCASE ");
            SB.Append(",IvaTaxaCompra decimal(18,4) null ");
            SB.Append(",DataParaEntrega text null COLLATE NOCASE ");
            SB.Append(",Sinal integer null ");
            SB.Append(",FTipo text null COLLATE NOCASE ");
            SB.Append(",FNumero text null COLLATE NOCASE ");
            SB.Append(",FAno text null COLLATE NOCASE ");
            SB.Append(",FIdentifica text null COLLATE NOCASE ");
            SB.Append(",ObsLinha text null COLLATE NOCASE ");
            SB.Append(",ObsLinhaInt text null COLLATE NOCASE ");
            SB.Append(",Cancelada integer null ");
            SB.Append(",DataSys datetime null ");
            SB.Append(",Utilizador text null COLLATE NOCASE ");
            SB.Append(",Exportou integer null ");
            SB.Append(",Estado text null COLLATE NOCASE ");
            SB.Append(",Estado_DataSys datetime null ");
            SB.Append(",Estado_Utilizador text null COLLATE NOCASE ");
            SB.Append(",Estado_Motivo text null COLLATE NOCASE ");
            SB.Append(",RegistoServer integer null ");
            SB.Append(",NumObra text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            // As with MovEnc, only a SQLiteException turns into an "exp_" result. MovEncLin gets
            // no index in this build.
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion MovEncLin

            #region MovProduto
            // MovProduto gets RegistoServer. It is read twice by v_ClientesImgUsar, once directly
            // and once as DocConf, and receives the plain IX_MProTerc index on Terceiro near the
            // end.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovProduto", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion MovProduto

            #region MovProduto_Ligacoes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovProduto_Ligacoes", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion MovProduto_Ligacoes

            #region OutUnidades
            // OutUnidades and OutUnidadesConverte are plain copies. Produtos and MovObras hold
            // OutUniCod and OutUniQuant columns of their own.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "OutUnidades", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion OutUnidades

            #region OutUnidadesConverte
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "OutUnidadesConverte", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion OutUnidadesConverte

            #region PagaComo
            // PagaComo is copied plain. MovEnc keeps a PagaComo text column, and the MovCaixa
            // index uses PagaComo as its fourth key column.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "PagaComo", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion PagaComo

            #region ParamGeral_IvaCaixa
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ParamGeral_IvaCaixa", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ParamGeral_IvaCaixa

            #region ProdutosCodigosBarras
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ProdutosCodigosBarras", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ProdutosCodigosBarras

            #region ProdutosEquivalentes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ProdutosEquivalentes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ProdutosEquivalentes

            #region ProdutosImpostos
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ProdutosImpostos", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ProdutosImpostos

            #region TabDescontos
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabDescontos", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabDescontos

            #region TabDescontosTabelados
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabDescontosTabelados", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabDescontosTabelados

            #region TabExpedicoes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabExpedicoes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabExpedicoes

            #region TabIva_Alteracoes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabIva_Alteracoes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabIva_Alteracoes

            #region TabPais
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabPais", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabPais

            #region TabSituacao
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabSituacao", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabSituacao

            #region TabTipBanConta
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabTipBanConta", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabTipBanConta

            #region TabVendedorProduto
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabVendedorProduto", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabVendedorProduto

            #region TabVendedorTipos
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabVendedorTipos", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabVendedorTipos

            #region Utilizador
            // Utilizador is the last copied table before a run of hand-built ones: from
            // ProdutosExistencias through TipoMovHash, every table is written out in full.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Utilizador", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Utilizador

            #region ProdutosExistencias
            // The index is created in a nested try inside the table's try. A failed index is only
            // recorded, while a failed table returns "exp_". If the table statement throws, the
            // index is never attempted.
            SB = new StringBuilder();
            SB.Append("Create Table ProdutosExistencias (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", CodigoBarras text null COLLATE NOCASE");
            SB.Append(", TipoProduto text null COLLATE NOCASE");
            SB.Append(", Armazem text null COLLATE NOCASE");
            SB.Append(", Localizacao text null COLLATE NOCASE");
            SB.Append(", Lote text null COLLATE NOCASE");
            SB.Append(", Estacao text null COLLATE NOCASE");
            SB.Append(", Sexo text null COLLATE NOCASE");
            SB.Append(", Referencia text null COLLATE NOCASE");
            SB.Append(", Modelo text null COLLATE NOCASE");
            SB.Append(", Cor text null COLLATE NOCASE");
            SB.Append(", Tamanho text null COLLATE NOCASE");
            SB.Append(", Comprimento text null COLLATE NOCASE");
            SB.Append(", Fornece text null COLLATE NOCASE");
            // QuantExiste and QuantIni are real, which means binary floating point, so sums can
            // drift: 0.1 + 0.2 comes out as 0.30000000000000004, not 0.3.
            SB.Append(", QuantExiste real null");
            SB.Append(", QuantIni real null");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                SB = new StringBuilder();
                SB.Append("CREATE INDEX idx_ProdutosExistencias0 ON ProdutosExistencias (Codigo)");
                CmdSQLite.CommandText = SB.ToString();
                try
                {
                    CmdSQLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    ExSQLite = ex;
                }
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion ProdutosExistencias

            #region ProdutosLocalizacoes
            // ProdutosLocalizacoes holds only a product code and a location. Its index on Codigo
            // is not unique, so one product can have several locations, and a failed index is
            // recorded and skipped as for ProdutosExistencias.
            SB = new StringBuilder();
            SB.Append("Create Table ProdutosLocalizacoes (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Localizacao text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                SB = new StringBuilder();
                SB.Append("CREATE INDEX ProdutosLocalizacoes0 ON ProdutosLocalizacoes (Codigo)");
                CmdSQLite.CommandText = SB.ToString();
                try
                {
                    CmdSQLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    ExSQLite = ex;
                }
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion ProdutosLocalizacoes

            #region ConfiguraExportVendedores
            // ConfiguraExportVendedores is hand-built. Its fourteen document type columns, from
            // VendaPronto to VendedorDVCreditoLoja, are the ones v_TipoMovVendedor joins against
            // TabTipoMov.Codigo. A column left NULL matches no type there, since NULL = x is never
            // true.
            SB = new StringBuilder();
            SB.Append("Create Table ConfiguraExportVendedores (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(",Vendedor text null COLLATE NOCASE ");
            SB.Append(",Armazem text null COLLATE NOCASE ");
            SB.Append(",VendaPronto text null COLLATE NOCASE ");
            SB.Append(",VendaProntoB text null COLLATE NOCASE ");
            SB.Append(",VendaCredito text null COLLATE NOCASE ");
            SB.Append(",VendaCreditoB text null COLLATE NOCASE ");
            SB.Append(",DVendaPronto text null COLLATE NOCASE ");
            SB.Append(",DVendaProntoB text null COLLATE NOCASE ");
            SB.Append(",DVendaCredito text null COLLATE NOCASE ");
            SB.Append(",DVendaCreditoB text null COLLATE NOCASE ");
            SB.Append(",VendedorVCreditoLoja text null COLLATE NOCASE ");
            SB.Append(",VendedorVCreditoLojaR text null COLLATE NOCASE ");
            SB.Append(",VendedorDVCreditoLoja text null COLLATE NOCASE ");
            SB.Append(",Encomenda text null COLLATE NOCASE ");
            SB.Append(",CredCli text null COLLATE NOCASE ");
            SB.Append(",CredCliB text null COLLATE NOCASE ");
            // Columns typed int get INTEGER affinity, the same as integer. Unlike text columns,
            // they carry no NOCASE collation.
            SB.Append(",NumDiasMovCli int null");
            SB.Append(",UtilAssoc text null COLLATE NOCASE");
            SB.Append(",BloqMovDepoisTransf int null");
            SB.Append(",LastGuiaTipo text null COLLATE NOCASE ");
            SB.Append(",LastGuiaNum text null COLLATE NOCASE ");
            SB.Append(",LastGuiaAno text null COLLATE NOCASE ");
            SB.Append(",LastGuiaATDocCodeID text null COLLATE NOCASE ");
            SB.Append(",DataUltExport text null COLLATE NOCASE ");
            SB.Append(",HoraUltExport text null COLLATE NOCASE ");
            SB.Append(",DataAltIva text null COLLATE NOCASE ");
            SB.Append(",FiltraCliVendedor int null");
            SB.Append(",ChaveEquipamento text null COLLATE NOCASE ");
            SB.Append(",VendedorDocConfere text null COLLATE NOCASE ");
            SB.Append(",EliFacturas int null ");
            SB.Append(",EliRecibos int null ");
            SB.Append(",EliEncomendas int null ");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion ConfiguraExportVendedores

            #region TipoMovHash
            // TipoMovHash is hand-built with one row per document type and year, holding the last
            // hash, date and number. The unique index created next enforces that pairing.
            SB = new StringBuilder();
            SB.Append("Create Table TipoMovHash (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(",Tipo text null COLLATE NOCASE ");
            SB.Append(",Ano text null COLLATE NOCASE ");
            SB.Append(",UltHash text null COLLATE NOCASE ");
            SB.Append(",UltData text null COLLATE NOCASE ");
            SB.Append(",UltNum text null COLLATE NOCASE ");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                SB = new StringBuilder();
                // The unique index is on (Tipo, Ano) and uses the columns' NOCASE collation. A
                // second row with Tipo 'ft' and the Ano of an existing 'FT' row is rejected as a
                // duplicate. If only this index fails, the error is kept and the build goes on.
                SB.Append("CREATE UNIQUE INDEX idx_TipoMovHash0 ON TipoMovHash (Tipo,Ano)");
                CmdSQLite.CommandText = SB.ToString();
                try
                {
                    CmdSQLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    ExSQLite = ex;
                }
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TipoMovHash

            #region Atribui
            // Atribui gets RegistoServer plus Estado, Estado_DataSys and Estado_Utilizador, the
            // two text ones with COLLATE NOCASE, and no Estado_Motivo. The fourth argument is
            // empty. v_Atribui near the end reads this table.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Atribui", ",RegistoServer integer null, Estado text null COLLATE NOCASE, Estado_DataSys datetime null, Estado_Utilizador text null COLLATE NOCASE ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Atribui

            #region AtribuiIvaCaixa
            // AtribuiIvaCaixa gets the same extra columns as Atribui. V_AtribuiIvaCaixa_Resumo
            // later groups its rows.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "AtribuiIvaCaixa", ",RegistoServer integer null, Estado text null COLLATE NOCASE, Estado_DataSys datetime null, Estado_Utilizador text null COLLATE NOCASE ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion AtribuiIvaCaixa

            #region ImpDocImpostosMovProduto
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ImpDocImpostosMovProduto", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ImpDocImpostosMovProduto

            #region TabDescontosCliMax
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabDescontosCliMax", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabDescontosCliMax

            #region Armazens
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Armazens", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Armazens

            #region TabLotes
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabLotes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabLotes

            #region TabProdutoLotePreco
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabProdutoLotePreco", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabProdutoLotePreco

            #region TabMedidas
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabMedidas", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabMedidas

            #region TabBonus
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabBonus", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabBonus

            #region TabBonusPatamares
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabBonusPatamares", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabBonusPatamares

            #region ProdutosCliente
            // The table and its index share one try. Unlike ProdutosExistencias, a failed index
            // here ends the build with "exp_". The index is on (Cliente, Produto) and is not
            // unique.
            SB = new StringBuilder();
            SB.Append("Create Table ProdutosCliente (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Cliente text null COLLATE NOCASE");
            SB.Append(", Produto text null COLLATE NOCASE");
            SB.Append(", Grupo text null COLLATE NOCASE");
            SB.Append(", Familia text null COLLATE NOCASE");
            SB.Append(", SubFamilia text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion ProdutosCliente

            #region Tbc_Config
            // The Tbc_ tables form their own group. Tbc_Config, Tbc_TabTipoMov, Tbc_EventType,
            // Tbc_RegistosEO and Tbc_RegistosInst are plain copies, while Tbc_Movimentos also gets
            // RegistoServer and an index.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_Config", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Tbc_Config

            #region Tbc_TabTipoMov
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_TabTipoMov", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Tbc_TabTipoMov

            #region Tbc_EventType
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_EventType", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Tbc_EventType

            #region Tbc_Movimentos
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_Movimentos", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            // The column list "Evento,Code,NumSerie,Palete " is passed to CreateIndex exactly as
            // written, trailing space included. Like the other CreateIndex calls, it runs outside
            // any try.
            CSQLSQLite.CreateIndex(CmdSQLite, "Tbc_Movimentos", "IX_Tbc_Movimentos1", "Evento,Code,NumSerie,Palete ", true);
            #endregion Tbc_Movimentos

            #region Tbc_RegistosEO
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_RegistosEO", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Tbc_RegistosEO

            #region Tbc_RegistosInst
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Tbc_RegistosInst", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Tbc_RegistosInst

            #region TabCAE
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabCAE", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabCAE

            #region v_TabPostal
            // V_TabPostal returns one row per distinct Codigo, with the Descricao of that code's
            // lowest NumRegisto. For rows (1,'4000','X'), (2,'4000','Y') and (3,'4100','Z'), the
            // view returns ('4000','X') and ('4100','Z').
            SB = new StringBuilder();
            SB.AppendLine("Create View V_TabPostal ");
            SB.AppendLine("as ");
            SB.AppendLine(" Select Distinct Codigo,(Select TPC.Descricao from TabPostal as TPC Where TPC.Codigo=TabPostal.Codigo order by NumRegisto Limit 1) as Descricao from TabPostal ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion v_TabPostal

            #region V_AtribuiIvaCaixa_Resumo
            // V_AtribuiIvaCaixa_Resumo groups AtribuiIvaCaixa by document (Tipo0, Num0, Ano0) and
            // by VAT code and rate. IfNull turns an all-NULL sum into 0. For two rows of one
            // document at one rate with Incidencia 100 and 50 and Montante NULL in both, the view
            // gives Incidencia 150 and Montante 0.
            SB = new StringBuilder();
            SB.AppendLine("Create View V_AtribuiIvaCaixa_Resumo ");
            SB.AppendLine("as ");
            SB.AppendLine(" SELECT  Tipo0, Num0, Ano0, TabIva, TaxIva, IfNull(SUM(Incidencia), 0) AS Incidencia, IfNull(SUM(Montante), 0) AS Montante, IfNull(SUM(DescontoPP), 0) AS DescontoPP, IfNull(SUM(OutImpostosSemIva), 0) AS OutImpostosSemIva, IfNull(SUM(DescontoFinanceiro), 0) AS DescontoFinanceiro, IfNull(SUM(ValorIRS), 0) AS ValorIRS FROM  AtribuiIvaCaixa GROUP BY Tipo0, Num0, Ano0, TabIva, TaxIva ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion V_AtribuiIvaCaixa_Resumo

            #region v_Atribui
            // v_Atribui shows each Atribui row from both ends. The first half reads side 0 as the
            // document and side 1 as the linked one; the second half swaps them. A row linking
            // ('X','10','A') to ('Y','3','A') appears as Tipo X with AtribTipo Y and as Tipo Y
            // with AtribTipo X, both with the same NumRegisto and Valor. Because UNION drops
            // duplicates, a row whose two sides are identical appears once.
            SB = new StringBuilder();
            SB.AppendLine("Create View v_Atribui ");
            SB.AppendLine("as ");
            SB.AppendLine("Select NumRegisto, CliFor, Terceiro, ");
            SB.AppendLine("Tipo0 as Tipo, Num0 as Numero, Ano0 As Ano, Tipo1 as AtribTipo, Num1 as AtribNum, Ano1 as AtribAno, AValor As Valor, Utilizador, DataSys ");
            SB.AppendLine("From Atribui ");
            SB.AppendLine("Union ");
            SB.AppendLine("Select NumRegisto, CliFor, Terceiro, ");
            SB.AppendLine("Tipo1 as Tipo, Num1 as Numero, Ano1 As Ano, Tipo0 as AtribTipo, Num0 as AtribNum, Ano0 as AtribAno, AValor As Valor, Utilizador, DataSys ");
            SB.AppendLine("From Atribui ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion v_Atribui

            #region IX's tabela antigas
            // All statements in this block share one try whose catch swallows every exception. The
            // first failing statement skips everything after it, including the ALTERs, without any
            // report, and the build continues either way.
            try
            {
                // The file is still empty here, so a unique index cannot fail on duplicate data.
                // It can only fail when the table or column is missing or the index name is
                // already taken. Afterwards it rejects duplicate codes on every insert.
                CmdSQLite.CommandText = "Create Unique Index IX_GrupoCod on TabGrupoPro (Codigo)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Unique Index IX_FamCod on TabFamPro (Codigo)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_ProGrup on Produtos (Grupo)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_ProFam on Produtos (Familia)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_ProGrpFam on Produtos (Grupo, Familia)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Unique Index IX_IvaCod on TabIva (Codigo)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_MProTerc on MovProduto (Terceiro)";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Unique Index IX_CliCod on Clientes (Codigo)";
                CmdSQLite.ExecuteNonQuery();

                #region Inicio Imagens - Meter aqui para criar Imagens em tabelas antigas
                // ALTER TABLE ADD appends columns to tables that were already copied: Img and
                // ImgHi as BLOB, and PoeCaption as Integer on Produtos. If a copied table already
                // has such a column, SQLite raises a duplicate column error, and because of the
                // shared try every later ALTER in the list is skipped.
                CmdSQLite.CommandText = "Alter Table TabGrupoCli Add Img Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabGrupoCli Add ImgHi Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabFamCli Add Img Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabFamCli Add ImgHi Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabGrupoPro Add Img Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabGrupoPro Add ImgHi Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabFamPro Add Img Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table TabFamPro Add ImgHi Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table Produtos Add Img Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table Produtos Add ImgHi Blob Null";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Alter Table Produtos Add PoeCaption Integer Null";
                CmdSQLite.ExecuteNonQuery();
                #endregion Final Imagens
            }
            catch { }
            #endregion IX's tabela antigas

            #region ImgAux
            // ImgAux holds blobs keyed by Chave. The table and its unique index share one try, so
            // a failure of either ends the build. Because Chave is NOCASE, 'k1' and 'K1' count as
            // the same key.
            SB = new StringBuilder();
            SB.Append("Create Table ImgAux (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Chave text null COLLATE NOCASE");
            SB.Append(", Img BLOB NULL");
            SB.Append(", ImgHi BLOB NULL");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX ImgAux0 ON ImgAux (Chave)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion

            #region v_TipoMovVendedor
            // v_TipoMovVendedor lists every TabTipoMov code that some ConfiguraExportVendedores
            // row uses in one of fourteen roles, tagged with a role number in Ordem. UNION merges
            // identical (Codigo, Ordem) pairs. If sellers A and B both use 'FS' as VendaPronto,
            // one row ('FS', 1) results; if 'FS' is also B's Encomenda, ('FS', 13) appears as
            // well.
            SB = new StringBuilder();
            SB.AppendLine("Create view v_TipoMovVendedor ");
            SB.AppendLine("as ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 1 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaPronto = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 2 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaProntoB = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 3 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaCredito = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 4 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendaCreditoB = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 5 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaPronto = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 6 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaProntoB = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 7 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaCredito = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 8 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendedorVCreditoLoja = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 9 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendedorVCreditoLojaR = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            // Ordem numbers follow the order of the SELECTs, not the column order of
            // ConfiguraExportVendedores. For example, 10 belongs to DVendaCreditoB, which is
            // declared before VendedorVCreditoLoja.
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 10 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.DVendaCreditoB = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 11 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.CredCli = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 12 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.CredCliB = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 13 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.Encomenda = TabTipoMov.Codigo  ");
            SB.AppendLine("Union  ");
            SB.AppendLine("Select TabTipoMov.Codigo as Codigo, 14 as Ordem  ");
            SB.AppendLine("from TabTipoMov  ");
            SB.AppendLine("Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.VendedorDVCreditoLoja = TabTipoMov.Codigo ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion v_TipoMovVendedor

            #region v_ClientesImgUsar
            // v_ClientesImgUsar gives each client an ImgUse code. It first counts the client's
            // MovProduto rows (CliFor 'C', Terceiro = Codigo, empty Numero) whose Tipo appears in
            // v_TipoMovVendedor. A count of 0 gives 'ML'. Rows with NULL Numero are not counted,
            // because only '' matches.
            SB = new StringBuilder();
            SB.AppendLine("Create view v_ClientesImgUsar ");
            SB.AppendLine("as ");
            SB.AppendLine("Select Clientes.Codigo as Cliente, ");
            SB.AppendLine("(Case ");
            SB.AppendLine("(Select Count(MovProduto.NumRegisto)  ");
            SB.AppendLine("  from MovProduto ");
            SB.AppendLine("  Inner Join v_TipoMovVendedor on v_TipoMovVendedor.Codigo = MovProduto.Tipo ");
            SB.AppendLine("  Where MovProduto.CliFor='C' and MovProduto.Terceiro=Clientes.Codigo and MovProduto.Numero ='' ) ");
            SB.AppendLine(" ");
            SB.AppendLine("When 0 Then 'ML' ");
            SB.AppendLine(" ");
            SB.AppendLine("else  ");
            SB.AppendLine("     (Case  ");
            // When such rows exist, the inner count looks for other MovProduto rows whose
            // IdentificaRelacionado equals one of those rows' Identifica. None gives 'MO', and at
            // least one gives 'MOC'. A type listed under several Ordem values repeats join rows
            // and raises the counts, but each count is only compared with 0, so the result does
            // not change.
            SB.AppendLine("           (Select Count(DocConf.NumRegisto)  ");
            SB.AppendLine("                from MovProduto as MovPro ");
            SB.AppendLine("                Inner Join v_TipoMovVendedor on v_TipoMovVendedor.Codigo = MovPro.Tipo  ");
            SB.AppendLine("                Inner Join MovProduto as DocConf  on DocConf.IdentificaRelacionado = MovPro.Identifica  ");
            SB.AppendLine("                Where MovPro.CliFor='C' and MovPro.Terceiro=Clientes.Codigo ");
            SB.AppendLine("                and MovPro.Numero='') ");
            SB.AppendLine("           When 0 Then 'MO' ");
            SB.AppendLine("           else 'MOC' ");
            SB.AppendLine("     End) ");
            SB.AppendLine("End) as ImgUse ");
            SB.AppendLine("from Clientes ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion v_ClientesImgUsar

            #region UtilConfGeralCliDiv
            // UtilConfGeralCliDiv gets a unique index on (Utilizador, Cliente), so a user can list
            // a client only once. The index shares the table's try, so its failure aborts the
            // build.
            SB = new StringBuilder();
            SB.Append("Create Table UtilConfGeralCliDiv (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(",Utilizador text null COLLATE NOCASE");
            SB.Append(",Cliente text null COLLATE NOCASE");
            SB.Append(",Ordem integer null");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE Unique INDEX IX_UtilConfGeralCliDiv ON UtilConfGeralCliDiv (Utilizador, Cliente) ";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion UtilConfGeralCliDiv

            #region MovProdutoOutrosDados
            // MovProdutoOutrosDados gets RegistoServer and two plain indexes, one on IdentificaMP
            // and one on Tipo, Numero, Ano and IdentificaMP. The indexes sit in the same catch-all
            // try as the copy, so a failed index ends the build with "exp_".
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "MovProdutoOutrosDados", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_IdentificaMP on MovProdutoOutrosDados(IdentificaMP) ";
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Index IX_TpNumAnoIdMP on MovProdutoOutrosDados(Tipo, Numero, Ano, IdentificaMP) ";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion MovProdutoOutrosDados

            #region ClienteProdutoValores
            // ClienteProdutoValores gets a unique index on (Cliente, Produto), allowing one row
            // per client and product pair. It shares the copy's try, so an index failure aborts.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ClienteProdutoValores", ",RegistoServer integer null ", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "Create Unique Index IX_ClienteProduto on ClienteProdutoValores (Cliente, Produto) ";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ClienteProdutoValores

            #region TabDescProQuant
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabDescProQuant", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabDescProQuant

            #region ECU4_EPagamentos_Configura
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ECU4_EPagamentos_Configura", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ECU4_EPagamentos_Configura

            #region MovProdutoHistProCli
            // MovProdutoHistProCli is hand-built, with real columns for price, quantity and the
            // three discount percentages. Only the table statement can abort the build. The index
            // on (Data, Codigo, Terceiro) just below is non-fatal.
            SB = new StringBuilder();
            SB.Append("Create Table MovProdutoHistProCli (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(",Data text null COLLATE NOCASE");
            SB.Append(",Tipo text null COLLATE NOCASE");
            SB.Append(",Numero text null COLLATE NOCASE");
            SB.Append(",Codigo text null COLLATE NOCASE");
            SB.Append(",Descricao text null COLLATE NOCASE");
            SB.Append(",Terceiro text null COLLATE NOCASE");
            SB.Append(",Preco real null");
            SB.Append(",QuantNormal real null");
            SB.Append(",DescontoPer1 real null");
            SB.Append(",DescontoPer2 real null");
            SB.Append(",DescontoPer3 real null");
            SB.Append(",AfectaStk text null COLLATE NOCASE");
            SB.Append(",CliFor text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            // This index leads with Data, a text column, so range searches on it compare strings.
            // Dates sort correctly only if they are stored in a fixed-width, year-first form.
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_MovProdutoHistProCli ON MovProdutoHistProCli (Data,Codigo,Terceiro)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
            }
            #endregion MovProdutoHistProCli

            #region Obras
            // Obras is copied from the server. The related tables that follow, from ObrasServicos
            // to TabResponsaveis, are hand-built, except ConfigObras, which is copied.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "Obras", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion Obras

            #region ObrasServicos
            // ObrasServicos keeps every field as text apart from AguardarRequisicao. DataInicio,
            // DataPrevista and DataFim therefore compare as strings.
            SB = new StringBuilder();
            SB.Append("Create Table ObrasServicos (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", id text null COLLATE NOCASE");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", NumeroDoc text null COLLATE NOCASE");
            SB.Append(", AnoDoc text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(", Cliente text null COLLATE NOCASE");
            SB.Append(", ClienteTransp text null COLLATE NOCASE");
            SB.Append(", DesCliente text null COLLATE NOCASE");
            SB.Append(", DataInicio text null COLLATE NOCASE");
            SB.Append(", Vendedor text null COLLATE NOCASE");
            SB.Append(", TipoObra text null COLLATE NOCASE");
            SB.Append(", Maquina text null COLLATE NOCASE");
            SB.Append(", MaquinaAno text null COLLATE NOCASE");
            SB.Append(", Observacoes text null COLLATE NOCASE");
            SB.Append(", DataPrevista text null COLLATE NOCASE");
            SB.Append(", NumRequisicao text null COLLATE NOCASE");
            SB.Append(", AguardarRequisicao integer null");
            SB.Append(", SyncStatus text null COLLATE NOCASE");
            SB.Append(", Extra text null COLLATE NOCASE");
            SB.Append(", Estado text null COLLATE NOCASE");
            SB.Append(", DataFim text null COLLATE NOCASE");
            SB.Append(", Responsavel text null COLLATE NOCASE");
            SB.Append(", Zona text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            SB = new StringBuilder();
            // Both statements here catch every SQLiteException and discard it, without even
            // storing it in ExSQLite, so neither can stop the build or leave any trace of failing.
            SB.Append("CREATE UNIQUE INDEX Obras1 ON ObrasServicos (NumRegisto)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException) { }
            SB = new StringBuilder();
            SB.Append("CREATE INDEX idx_Fornecedores1 ON Fornecedores (Descricao)");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException) { }
            #endregion ObrasServicos

            #region ConfigObras
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ConfigObras", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ConfigObras

            #region MovOrcamentoProdutos
            // MovOrcamentoProdutos declares COLLATE NOCASE even on the real and integer columns.
            // The collation only affects comparisons when a text value is stored in them. The
            // table and its index share one try, so either failure aborts.
            SB = new StringBuilder();
            SB.Append("Create Table MovOrcamentoProdutos (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", NumeroDoc text null COLLATE NOCASE");
            SB.Append(", AnoDoc text null COLLATE NOCASE");
            SB.Append(", Produto text null COLLATE NOCASE");
            SB.Append(", Quantidade real null COLLATE NOCASE");
            SB.Append(", CtrlQty integer null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX MovOrcamentoProdutos1 ON MovOrcamentoProdutos (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion MovOrcamentoProdutos

            #region MovObras
            // MovObras is hand-built. Its index statement shares the table's try, so a failure of
            // either ends the build with "exp_".
            SB = new StringBuilder();
            SB.Append("Create Table MovObras (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", id text null COLLATE NOCASE");
            SB.Append(", Obra text null COLLATE NOCASE");
            SB.Append(", Armazem text null COLLATE NOCASE");
            SB.Append(", Localizacao text null COLLATE NOCASE");
            SB.Append(", TipoLancamento text null COLLATE NOCASE");
            SB.Append(", Data text null COLLATE NOCASE");
            SB.Append(", Produto text null COLLATE NOCASE");
            SB.Append(", Lote text null COLLATE NOCASE");
            SB.Append(", Estacao text null COLLATE NOCASE");
            SB.Append(", Sexo text null COLLATE NOCASE");
            SB.Append(", Referencia text null COLLATE NOCASE");
            SB.Append(", Modelo text null COLLATE NOCASE");
            SB.Append(", Cor text null COLLATE NOCASE");
            SB.Append(", Tamanho text null COLLATE NOCASE");
            SB.Append(", Comprimento text null COLLATE NOCASE");
            SB.Append(", Fornecedor text null COLLATE NOCASE");
            SB.Append(", Quantidade real null ");
            SB.Append(", Fase text null COLLATE NOCASE");
            SB.Append(", Auto text null COLLATE NOCASE");
            SB.Append(", Seccao text null COLLATE NOCASE");
            SB.Append(", Observacoes text null COLLATE NOCASE");
            // Columns declared without NULL, such as AutoFechado, still accept NULL, since only
            // NOT NULL forbids it.
            SB.Append(", AutoFechado integer ");
            SB.Append(", Vendedor text null COLLATE NOCASE");
            SB.Append(", Utilizador text null COLLATE NOCASE");
            SB.Append(", SyncStatus text null COLLATE NOCASE");
            SB.Append(", recid text null COLLATE NOCASE");
            SB.Append(", RComposicao integer ");
            SB.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
            SB.Append(", Preco real null ");
            SB.Append(", OutUniCod text null COLLATE NOCASE");
            SB.Append(", OutUniQuant real null ");
            SB.Append(", UPCompra real null ");
            SB.Append(", UPCusto real null ");
            SB.Append(", PVendaDiv real null ");
            SB.Append(", ActualizaCustosDiversos integer ");
            SB.Append(", PDiversos integer ");
            SB.Append(", PRequisitado integer ");
            SB.Append(", POutUni integer ");
            SB.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            SB.Append(", Extra text null COLLATE NOCASE");
            SB.Append(", Enviado integer ");
            SB.Append(", pbase_recid text null COLLATE NOCASE");
            SB.Append(", RegistoLocal integer ");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion MovObras

            #region TabTipoObra
            // TabTipoObra, TabMaquinas, TabFasesObra, TabAutos and TabSeccoesObra each get a
            // unique index on NumRegisto in the same try as the table, so a failure of either
            // statement aborts.
            SB = new StringBuilder();
            SB.Append("Create Table TabTipoObra (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(", Precario text null COLLATE NOCASE");
            SB.Append(", TipoSaida text null COLLATE NOCASE");
            SB.Append(", TipoDev text null COLLATE NOCASE");
            SB.Append(", TipoPrevisto text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX TabTipoObra1 ON TabTipoObra (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabTipoObra

            #region TabMaquinas
            // Ano, Peso and Cilindrada are text, so they sort and compare as strings: '900' sorts
            // after '1200'.
            SB = new StringBuilder();
            SB.Append("Create Table TabMaquinas (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(", Ano text null COLLATE NOCASE");
            SB.Append(", Motor text null COLLATE NOCASE");
            SB.Append(", Carrocaria text null COLLATE NOCASE");
            SB.Append(", Peso text null COLLATE NOCASE");
            SB.Append(", Pneumaticos text null COLLATE NOCASE");
            SB.Append(", Cilindrada text null COLLATE NOCASE");
            SB.Append(", Marca text null COLLATE NOCASE");
            SB.Append(", Modelo text null COLLATE NOCASE");
            SB.Append(", Cor text null COLLATE NOCASE");
            SB.Append(", Situacao text null COLLATE NOCASE");
            SB.Append(", SituacaoObserva text null COLLATE NOCASE");
            SB.Append(", TipoMaquina text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX TabMaquinas1 ON TabMaquinas (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabMaquinas

            #region TabFasesObra
            SB = new StringBuilder();
            SB.Append("Create Table TabFasesObra (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX TabFasesObra1 ON TabFasesObra (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabFasesObra

            #region TabAutos
            SB = new StringBuilder();
            SB.Append("Create Table TabAutos (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX TabAutos1 ON TabAutos (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabAutos

            #region TabSeccoesObra
            SB = new StringBuilder();
            SB.Append("Create Table TabSeccoesObra (");
            SB.Append("NumRegisto integer primary key autoincrement");
            SB.Append(", Codigo text null COLLATE NOCASE");
            SB.Append(", Descricao text null COLLATE NOCASE");
            SB.Append(", Facturavel text null COLLATE NOCASE");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE UNIQUE INDEX TabSeccoesObra1 ON TabSeccoesObra (NumRegisto)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabSeccoesObra

            #region TabEstadosObras
            // TabEstadosObras gets a plain, non-unique index on Codigo, so the same code may
            // appear in several rows, for example with a different Aplicacao.
            SB = new StringBuilder();
            SB.Append("Create Table TabEstadosObras (");
            SB.Append("  NumRegisto integer primary key autoincrement");
            SB.Append(",Codigo text null COLLATE NOCASE ");
            SB.Append(",Descricao text null COLLATE NOCASE ");
            SB.Append(",Aplicacao text null COLLATE NOCASE ");
            SB.Append(")");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
                CmdSQLite.CommandText = "CREATE INDEX TabEstadosObras1 ON TabEstadosObras (Codigo)";
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabEstadosObras

            #region TabResponsaveis
            // TabResponsaveis is created without any index. Only its table statement can abort the
            // build.
            SB = new StringBuilder();
            SB.Append("CREATE TABLE TabResponsaveis( ");
            SB.Append("NumRegisto  integer primary key autoincrement ");
            SB.Append(",Codigo text null COLLATE NOCASE ");
            SB.Append(",Descricao text null COLLATE NOCASE ");
            SB.Append(",Categoria text null COLLATE NOCASE ");
            SB.Append(",Contactos text null COLLATE NOCASE ");
            SB.Append(",Observacao text null COLLATE NOCASE ");
            SB.Append(")  ");
            CmdSQLite.CommandText = SB.ToString();
            try
            {
                CmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                ExSQLite = ex;
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ExSQLite.Message;
            }
            #endregion TabResponsaveis

            #region TabAcoes
            // TabAcoes and TabZonas are plain copies with the usual open, read, close and execute
            // steps.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabAcoes", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabAcoes

            #region TabZonas
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "TabZonas", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion TabZonas

            #region AndroidImportIDCtrl
            // MainMod.CriaAndroidImportIDCtrl_Table runs on the open server connection before the
            // schema is read. Whatever it changes on the server is therefore what gets copied into
            // the file. Its failure, like the copy's, returns "exp_" plus the message.
            try
            {
                Cnn.Open();
                MainMod.CriaAndroidImportIDCtrl_Table(Cnn);
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "AndroidImportIDCtrl", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion AndroidImportIDCtrl

            #region ParamGeral_LimRetFonte
            // ParamGeral_LimRetFonte is the last object created. After it only the cleanup and the
            // return remain.
            try
            {
                Cnn.Open();
                sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(Cnn, "ParamGeral_LimRetFonte", "", "");
                Cnn.Close();
                CmdSQLite.CommandText = sql;
                CmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CmdSQLite.Dispose();
                CnnSQLite.Close();
                CnnSQLite.Dispose();
                return "exp_" + ex.Message;
            }
            #endregion ParamGeral_LimRetFonte


            // Reaching this point means no step aborted. Index failures that were only recorded do
            // not show up in the result. The SQLite objects are released in the same order as on
            // the error paths.
            CmdSQLite.Dispose();
            CnnSQLite.Close();
            CnnSQLite.Dispose();

            // The returned value is the same "Data Source=<path>;" string used to open the file,
            // so the caller can open it directly. It never starts with "exp_", because the path
            // begins with the server base path.
            return StrConn;
        }
    }
}
