using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Ports;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Diagnostics.Contracts;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Timers;
using SQLite = System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        // Repeat: the built declaration of tmrCheck_AUTIL_LockProcesso is in cAUtil_Mar.cs.
#if ORIGINAL_DUPLICATE
        System.Timers.Timer tmrCheck_AUTIL_LockProcesso;
#endif

        public string AUtil_OL_LockProcesso(string sqlServer, string dbName, string uid, string pwd
            , string opcao, string chaveProcesso)
        {
            string semerro = "";
            bool jalock = false;
            try
            {
                using (SqlConnection connSQL = new SqlConnection())
                {
                    connSQL.ConnectionString = MainMod.ConnStrManual(sqlServer, "TempDB", uid, pwd);
                    connSQL.Open();

                    // The count and the creation below run under one lock, so two calls cannot both
                    // see a count of zero and both take the process.
                    lock (MainMod.m_lista_AUtil_LocksProcessos)
                    {
                        string abbrevdb = dbName.Substring(dbName.Length - 4, 4);
                        string tablename = String.Format("#WELRANOR_{0}_{1}_{2}", abbrevdb, opcao, chaveProcesso);

                        SqlCommand sqlcmd = new SqlCommand();
                        sqlcmd.CommandText = "Select MConta=IsNull(count(*),0) from SysObjects With (NoLock) Where name like @NomeTabela + '[_]%'";
                        sqlcmd.Parameters.AddWithValue("@NomeTabela", tablename);
                        sqlcmd.Connection = connSQL;
                        SqlDataReader sdr = sqlcmd.ExecuteReader();
                        if (sdr.Read())
                        {
                            if (MainMod.drint(sdr["MConta"]) > 0)
                                jalock = true;
                        }
                        sdr.Close();
                        connSQL.Close();
                        if (jalock)
                        {
                            semerro = "exp_Processo em Uso";
                        }
                        else
                        {
                            semerro = "";
                            SqlConnection connSQL2 = new SqlConnection();
                            connSQL2.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                            connSQL2.Open();
                            MainMod.AUtil_UserLocks lockado = new MainMod.AUtil_UserLocks(connSQL2, chaveProcesso, tablename);
                            MainMod.m_lista_AUtil_LocksProcessos.Add(lockado);

                            sqlcmd = new SqlCommand();
                            sqlcmd.Connection = connSQL2;
                            sqlcmd.CommandText = String.Format("CREATE TABLE [{0}] (  [NumRegisto] [numeric](18, 0) NOT NULL )", tablename.Replace("]", "]]"));
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = String.Format("INSERT INTO [{0}] (NumRegisto) VALUES (1) ", tablename.Replace("]", "]]"));
                            sqlcmd.ExecuteNonQuery();

                            System.Diagnostics.Debug.Print("Lock Ok");

                            if (tmrCheck_AUTIL_LockProcesso == null)
                            {
                                tmrCheck_AUTIL_LockProcesso = new System.Timers.Timer(10000);
                                tmrCheck_AUTIL_LockProcesso.Elapsed += new System.Timers.ElapsedEventHandler(tmrCheck_AUTIL_LockProcesso_Elapsed);
                                tmrCheck_AUTIL_LockProcesso.Start();
                            }
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                semerro = String.Format("exp_{0}", e1.Message);
            }
            return semerro;
        }

        private void tmrCheck_AUTIL_LockProcesso_Elapsed(object sender, ElapsedEventArgs e)
        {
            tmrCheck_AUTIL_LockProcesso.Stop();
            for (int i = MainMod.m_lista_AUtil_LocksProcessos.Count - 1; i >= 0; i--)
            {
                try
                {
                    MainMod.AUtil_UserLocks loc = MainMod.m_lista_AUtil_LocksProcessos[i];
                    if ((DateTime.Now - loc.lastCheckin).TotalSeconds > MainMod.Timeout_AUTIL_LockProcessos)
                    {
                        System.Diagnostics.Debug.WriteLine(("Mata proc por timeout " + loc.tablename));
                        AUtil_OL_KillLockProcesso(loc);
                        MainMod.m_lista_AUtil_LocksProcessos.RemoveAt(i);
                    }
                }
                catch (Exception e1)
                {
                    String msg = e1.Message;
                }
            }
            tmrCheck_AUTIL_LockProcesso.Start();
        }

        private void AUtil_OL_KillLockProcesso(MainMod.AUtil_UserLocks loc)
        {
            SqlConnection connSQL = loc.conn;
            SqlCommand sqlcmd5 = new SqlCommand();
            sqlcmd5.Connection = connSQL;
            sqlcmd5.CommandText = String.Format("DROP TABLE [{0}] ", loc.tablename.Replace("]", "]]"));
            sqlcmd5.ExecuteNonQuery();
            connSQL.Close();
            connSQL.Dispose();
        }

        public string AUtil_OL_UnlockProcesso(string sqlServer, string dbName, string uid, string pwd
    , string opcao, string chaveProcesso)
        {
            string semerro = "";
            try
            {
                string abbrevdb = dbName.Substring(dbName.Length - 4, 4);
                string tablename = String.Format("#WELRANOR_{0}_{1}_{2}", abbrevdb, opcao, chaveProcesso);

                for (int i = MainMod.m_lista_AUtil_LocksProcessos.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        MainMod.AUtil_UserLocks loc = MainMod.m_lista_AUtil_LocksProcessos[i];
                        if (loc.tablename.Equals(tablename))
                        {
                            System.Diagnostics.Debug.WriteLine(("Mata proc por ordem " + loc.tablename));
                            AUtil_OL_KillLockProcesso(loc);
                            MainMod.m_lista_AUtil_LocksProcessos.RemoveAt(i);
                        }
                    }
                    catch (Exception e1)
                    {
                        semerro = String.Format("exp_{0}", e1.Message);
                    }
                }
            }
            catch (Exception e1)
            {
                semerro = String.Format("exp_{0}", e1.Message);
            }

            return semerro;
        }

        public string AUtil_OL_LockProcessoCheckIn(string sqlServer, string dbName, string uid, string pwd
, string opcao, string chaveProcesso)
        {
            string semerro = "";

            string abbrevdb = dbName.Substring(dbName.Length - 4, 4);
            string tablename = String.Format("#WELRANOR_{0}_{1}_{2}", abbrevdb, opcao, chaveProcesso);

            for (int i = MainMod.m_lista_AUtil_LocksProcessos.Count - 1; i >= 0; i--)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("try CheckIn");
                    MainMod.AUtil_UserLocks loc = MainMod.m_lista_AUtil_LocksProcessos[i];
                    if (loc.tablename.Equals(tablename))
                    {
                        loc.lastCheckin = DateTime.Now;
                        System.Diagnostics.Debug.WriteLine("CheckIn Update");
                    }
                }
                catch (Exception e1)
                {
                    semerro = String.Format("exp_{0}", e1.Message);
                    System.Diagnostics.Debug.WriteLine("CheckIn Exception: " + e1.Message);
                }
            }
            return semerro;

        }

        public string AUtil_ConfDocCli_SetZonaSep(string i_pp, string i_ser, string i_db, string i_l, string i_p
            , string prefac_tipo, string prefac_numero, string prefac_ano
            , string zonasep)
        {
            string semerro = "";

            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            SqlCommand sqlCommand1 = new SqlCommand();
            try
            {
                conn.Open();

                sqlCommand1.Connection = conn;
                StringBuilder ssql = new StringBuilder("");
                ssql.AppendLine("Select MovCliente.Codigo, MovConferencia.ZonaSeparacao ");
                ssql.AppendLine("From MovConferencia With (NoLock) ");
                ssql.AppendLine("Inner Join MovCliente With (NoLock) on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                ssql.AppendLine("Where MovConferencia.PreFac_Tipo=@Tipo and MovConferencia.PreFac_Numero = @Numero and MovConferencia.PreFac_Ano = @Ano");
                sqlCommand1.CommandText = ssql.ToString();
                sqlCommand1.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = prefac_tipo;
                sqlCommand1.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = prefac_numero;
                sqlCommand1.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = prefac_ano;

                string cliente = "";
                string zonaActual = "";
                SqlDataReader sqlReader = sqlCommand1.ExecuteReader();
                if (sqlReader.Read())
                {
                    cliente = sqlReader["Codigo"].ToString();
                    zonaActual = sqlReader["ZonaSeparacao"].ToString();
                }
                sqlReader.Close();

                // Verificar se a zona já está atribuida a outra encomenda
                if (zonaActual.Equals(zonasep))
                {
                    return "";
                }

                int res = -1;
                ssql = new StringBuilder("");
                ssql.AppendLine("Select count(MovConferencia.numregisto) as contagem ");
                ssql.AppendLine("from MovConferencia ");
                ssql.AppendLine("Inner Join MovCliente on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                ssql.AppendLine("Where MovConferencia.ZonaSeparacao=@ZonaSeparacao and MovConferencia.Estado <> 'T' and MovCliente.Codigo <> @Cliente ");
                sqlCommand1.CommandText = ssql.ToString();
                sqlCommand1.Parameters.Add("@ZonaSeparacao", SqlDbType.VarChar, 50).Value = zonasep;
                sqlCommand1.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                try
                {
                    res = MainMod.drint(sqlCommand1.ExecuteScalar());

                }
                catch { };
                if (res > 0)
                {
                    semerro = "exp_A zona de separação indicada encontra-se atribuída a outros documentos pendentes!";
                    return semerro;
                }

                // Verificar se o a zona está encerrada
                res = -1;
                ssql = new StringBuilder("");
                ssql.AppendLine("Select count(MovConferencia.numregisto) as contagem ");
                ssql.AppendLine("from MovConferencia ");
                ssql.AppendLine("Inner Join MovCliente on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                ssql.AppendLine("Where MovConferencia.ZonaSeparacao=@ZonaSeparacao and (MovConferencia.Estado = 'F')  and MovCliente.Codigo = @Cliente ");
                sqlCommand1.CommandText = ssql.ToString();
                try
                {
                    res = MainMod.drint(sqlCommand1.ExecuteScalar());

                }
                catch { };
                if (res > 0)
                {
                    semerro = "exp_A zona de separação já se encontra encerrada!";
                    return semerro;
                }

                sqlCommand1.CommandText = "Update MovConferencia Set ZonaSeparacao=@ZonaSep Where PreFac_Tipo = @Tipo and PreFac_Numero = @Numero and PreFac_Ano = @Ano";
                sqlCommand1.Parameters.Add("@ZonaSep", SqlDbType.VarChar, 50).Value = zonasep;
                sqlCommand1.ExecuteNonQuery();
            }
            catch (Exception e1)
            {
                semerro = String.Format("exp_{0}", e1.Message);
            }
            finally
            {
                sqlCommand1.Dispose();
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
            return semerro;
        }

        #region Criar BaseDados Manual

        public void CriaDBAUtil_ListaTabelas(SqlConnection connSQL, SQLite.SQLiteConnection connLite, string listatab)
        {
            SQLite.SQLiteCommand comd = new SQLite.SQLiteCommand();
            comd.Connection = connLite;

            if (listatab.Contains(";transferenciasabertas;"))
            {
                comd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TransferenciasAbertas", "", "");
                comd.ExecuteNonQuery();
            }

            if (listatab.Contains(";formovenc;"))
            {
                comd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ForMovEnc", ", ContaRecsPendentes integer null", "");
                comd.ExecuteNonQuery();
            }
            
            if (listatab.Contains(";fornece;"))
            {
                new cAUtil().Fornece_CriaTab(comd);
            }
            
            if (listatab.Contains(";forlinenc;"))
            {
                comd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ForLinEnc", "", "");
                comd.ExecuteNonQuery();
            }

            if (listatab.Contains(";configenc;"))
            {
                comd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ConfigEnc", "", "");
                comd.ExecuteNonQuery();
            }
            
            comd.Dispose();
        }

        public void bgOL_GetTabelasLista_DoWork(SqlConnection connSQL, SQLite.SQLiteConnection connSQLite, bgPars_GetTabelasLista pars, string[] split, string[] listainner, string[] listawhere)
        {
            string whereinner = "";
            string wherewhere = "";

            StringBuilder sSQL;

            if (pars.listatab.Contains(";transferenciasabertas;"))
            {
                whereinner = cAUtil.getWhereInnersFromPars(listainner, "transferenciasabertas");
                wherewhere = cAUtil.getWhereInnersFromPars(listawhere, "transferenciasabertas");

                sSQL = new StringBuilder("");
                sSQL.AppendLine("Select TransferenciasAbertas.* ");
                sSQL.AppendLine("From TransferenciasAbertas");
                sSQL.AppendLine(whereinner);
                sSQL.AppendLine(wherewhere);

                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sSQL.ToString(), "TransferenciasAbertas", "", "");
            }

            if (pars.listatab.Contains(";formovenc;"))
            {
                whereinner = cAUtil.getWhereInnersFromPars(listainner, "formovenc");
                wherewhere = cAUtil.getWhereInnersFromPars(listawhere, "formovenc");

                sSQL = new StringBuilder("");
                sSQL.AppendLine("Select ForMovEnc.*, (Select count(numregisto) from PDA_DocFor with (nolock) where PDA_DocFor.NumEnc = ForMovEnc.NumEnc and PDA_DocFor.Processado='N') as ContaRecsPendentes ");
                sSQL.AppendLine("From ForMovEnc ");
                sSQL.AppendLine(whereinner);
                sSQL.AppendLine(wherewhere);

                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sSQL.ToString(), "ForMovEnc", "", "");
            }

            if (pars.listatab.Contains(";fornece;"))
            {
                whereinner = cAUtil.getWhereInnersFromPars(listainner, "fornece");
                wherewhere = cAUtil.getWhereInnersFromPars(listawhere, "fornece");
                new cAUtil().Fornece_InsertRegistos(connSQL, connSQLite, wherewhere, whereinner);
            }

            if (pars.listatab.Contains(";forlinenc;"))
            {
                whereinner = cAUtil.getWhereInnersFromPars(listainner, "forlinenc");
                wherewhere = cAUtil.getWhereInnersFromPars(listawhere, "forlinenc");

                sSQL = new StringBuilder("");
                sSQL.AppendLine("Select forlinenc.* ");
                sSQL.AppendLine("From forlinenc ");
                sSQL.AppendLine(whereinner);
                sSQL.AppendLine(wherewhere);

                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sSQL.ToString(), "forlinenc", "", "");
            }

            if (pars.listatab.Contains(";configenc;"))
            {
                whereinner = cAUtil.getWhereInnersFromPars(listainner, "configenc");
                wherewhere = cAUtil.getWhereInnersFromPars(listawhere, "configenc");

                sSQL = new StringBuilder("");
                sSQL.AppendLine("Select configenc.* ");
                sSQL.AppendLine("From configenc ");
                sSQL.AppendLine(whereinner);
                sSQL.AppendLine(wherewhere);

                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sSQL.ToString(), "configenc", "", "");
            }
        }

        #endregion Criar BaseDados Manual

        #region CONFIRMAR TRANSFERENCIA MOVIMETOS ARMAZENS

        public string AUtil_ConfTransfArm_FechaProcesso(string i_pp, string i_ser, string i_db, string i_l, string i_p, string sl, string ul, string pl
            , string util, string agrup, string armori, string db_filename, byte[] db_data)
        {
            if (!i_pp.Equals("142536"))
            {
                return "exp_Aplicação não suportada";
            }

            FenraTroLic WELic;
            LicencasMan.Licenca_File L_File;
            LicencasMan.Aplicacao L_Aplic;

            try
            {
                WELic = new FenraTroLic();
                L_File = WELic.LicInfo(154826, sl, ul, pl);
                L_Aplic = null;
                L_Aplic = L_File.Lic.GetAplicacao("GES123");
                if(L_Aplic != null)
                {
                    if (L_Aplic.DataFimContrato.CompareTo( DateTime.Now.ToString("yyyy-MM-dd") ) <0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", L_Aplic.DataFimContrato );
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception exc)
            {
                return String.Format("exp_{0}", exc.Message);
            }
            return AUtil_ConfTransfArm_FechaProcesso0(i_ser, i_db, i_l, i_p, util, agrup, armori, db_filename, db_data);
        }

        /// <summary>
        /// What AUtil_ConfTransfArm_FechaProcesso does once the licence check above lets it through.
        /// </summary>
        private string AUtil_ConfTransfArm_FechaProcesso0(string i_ser, string i_db, string i_l, string i_p, string util, string agrup, string armori, string db_filename, byte[] db_data)
        {
            string semerro = "";

            string pb_db = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);

            SQLite.SQLiteConnection lite_conn = null;
            SQLite.SQLiteCommand lite_cmd = new SQLite.SQLiteCommand();
            SqlConnection ssql_conn = new SqlConnection(pb_db);
            SqlCommand ssql_cmd = new SqlCommand();
            SqlTransaction ssql_trans = null;

            StringBuilder ssql;

            string sfiledbpath = String.Format("{0}\\{1}", MainMod.GetServerBasePath(), db_filename);

            try
            {
                byte[] data = db_data;
                string pastabase = Path.GetFullPath(String.Format("{0}\\", MainMod.GetServerBasePath()));
                if (!pastabase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    pastabase += Path.DirectorySeparatorChar;
                }
                string caminhocompleto = Path.GetFullPath(sfiledbpath);
                if (!caminhocompleto.StartsWith(pastabase, StringComparison.OrdinalIgnoreCase) || caminhocompleto.Length == pastabase.Length)
                {
                    throw new ArgumentException("Nome de ficheiro inválido", "db_filename");
                }
                try
                {
                    System.IO.FileStream fs = new System.IO.FileStream(sfiledbpath, System.IO.FileMode.Create);
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                    fs.Dispose();
                }
                catch (Exception exc1)
                {
                    semerro = exc1.Message;
                }
                MainMod.LimpaPlicasInSQLiteDB(sfiledbpath, "", "");

                lite_conn = new SQLite.SQLiteConnection(MainMod.ConnStrDB(sfiledbpath));
                lite_conn.Open();

                ssql = new StringBuilder("");
                ssql.AppendLine("Update TransferenciasAbertas Set Quantidade = @QuantUpdate, AUtil_Memo = @AUtil_Memo Where Identifica=@Identifica");
                StringBuilder ssql_cmd_insert = new StringBuilder("");
                ssql_cmd_insert.AppendLine("INSERT INTO TransferenciasAbertas( ");
                ssql_cmd_insert.AppendLine("Tipo, Ano, Utilizador, ArmazemOrigem, ArmazemDestino, Produto, Descricao, Quantidade,");
                ssql_cmd_insert.AppendLine("Preco, LocalizacaoOrigem, LocalizacaoDestino, Lote, ");
                ssql_cmd_insert.AppendLine("Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, OutUniCod, OutUniQuant,");
                ssql_cmd_insert.AppendLine("Identifica, Agrupamento, ObservaGeral, AUtil_Memo, AUtil_Utilizador, AUtil_IdentificaDescontou, RegistaMVO, Saft_SerialNumber, UDI ");
                ssql_cmd_insert.AppendLine(") values (");
                ssql_cmd_insert.AppendLine("@Tipo, @Ano, @Utilizador, @ArmazemOrigem, @ArmazemDestino, @Produto, @Descricao, @Quantidade,");
                ssql_cmd_insert.AppendLine("@Preco, @LocalizacaoOrigem, @LocalizacaoDestino, @Lote, ");
                ssql_cmd_insert.AppendLine("@Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece, @OutUniCod, @OutUniQuant,");
                ssql_cmd_insert.AppendLine("@Identifica, @Agrupamento, @ObservaGeral, @AUtil_Memo, @AUtil_Utilizador, @AUtil_IdentificaDescontou, @RegistaMVO, @Saft_SerialNumber, @UDI");
                ssql_cmd_insert.AppendLine(") ");

                lite_cmd.Connection = lite_conn;
                lite_cmd.CommandText = "Select * from TransferenciasAbertas Order By NumRegisto";

                ssql_conn.Open();
                ssql_trans = ssql_conn.BeginTransaction();

                ssql_cmd.Connection = ssql_conn;
                ssql_cmd.Transaction = ssql_trans;

                ssql_cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3);
                ssql_cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4);
                ssql_cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);
                ssql_cmd.Parameters.Add("@ArmazemOrigem", SqlDbType.VarChar, 3);
                ssql_cmd.Parameters.Add("@ArmazemDestino", SqlDbType.VarChar, 3);
                ssql_cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                ssql_cmd.Parameters.Add("@Descricao", SqlDbType.VarChar, 50);
                ssql_cmd.Parameters.Add("@Quantidade", SqlDbType.Money);
                ssql_cmd.Parameters.Add("@Preco", SqlDbType.Money);
                ssql_cmd.Parameters.Add("@LocalizacaoOrigem", SqlDbType.VarChar, 5);
                ssql_cmd.Parameters.Add("@LocalizacaoDestino", SqlDbType.VarChar, 5);
                ssql_cmd.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
                ssql_cmd.Parameters.Add("@Estacao", SqlDbType.VarChar, 1);
                ssql_cmd.Parameters.Add("@Sexo", SqlDbType.VarChar, 1);
                ssql_cmd.Parameters.Add("@Referencia", SqlDbType.VarChar, 20);
                ssql_cmd.Parameters.Add("@Modelo", SqlDbType.VarChar, 10);
                ssql_cmd.Parameters.Add("@Cor", SqlDbType.VarChar, 10);
                ssql_cmd.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5);
                ssql_cmd.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5);
                ssql_cmd.Parameters.Add("@Fornece", SqlDbType.VarChar, 10);
                ssql_cmd.Parameters.Add("@OutUniCod", SqlDbType.VarChar, 3);
                ssql_cmd.Parameters.Add("@OutUniQuant", SqlDbType.Money);

                ssql_cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40);
                ssql_cmd.Parameters.Add("@Agrupamento", SqlDbType.VarChar, 20);
                ssql_cmd.Parameters.Add("@ObservaGeral", SqlDbType.Text);
                ssql_cmd.Parameters.Add("@AUtil_Memo", SqlDbType.Text);
                ssql_cmd.Parameters.Add("@AUtil_Utilizador", SqlDbType.VarChar, 2);
                ssql_cmd.Parameters.Add("@AUtil_IdentificaDescontou", SqlDbType.VarChar, 40);
                ssql_cmd.Parameters.Add("@RegistaMVO", SqlDbType.SmallInt);
                ssql_cmd.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text);
                ssql_cmd.Parameters.Add("@UDI", SqlDbType.Text);

                ssql_cmd.Parameters.Add("@QuantUpdate", SqlDbType.Money);

                StringBuilder regrasvalidacao = new StringBuilder("");

                using (SQLite.SQLiteDataReader sdr = lite_cmd.ExecuteReader())
                {
                    while (sdr.Read())
                    {
                        ssql_cmd.Parameters["@Tipo"].Value = sdr["Tipo"].ToString();
                        ssql_cmd.Parameters["@Ano"].Value = sdr["Ano"].ToString();
                        ssql_cmd.Parameters["@Utilizador"].Value = sdr["Utilizador"].ToString();
                        ssql_cmd.Parameters["@ArmazemOrigem"].Value = sdr["ArmazemOrigem"].ToString();
                        ssql_cmd.Parameters["@ArmazemDestino"].Value = sdr["ArmazemDestino"].ToString();
                        ssql_cmd.Parameters["@Produto"].Value = sdr["Produto"].ToString();
                        ssql_cmd.Parameters["@Descricao"].Value = sdr["Descricao"].ToString();
                        ssql_cmd.Parameters["@Quantidade"].Value = MainMod.drdecimal(sdr["Quantidade"]);
                        ssql_cmd.Parameters["@Preco"].Value = MainMod.drdecimal(sdr["Preco"]);
                        ssql_cmd.Parameters["@LocalizacaoOrigem"].Value = sdr["LocalizacaoOrigem"].ToString();
                        ssql_cmd.Parameters["@LocalizacaoDestino"].Value = sdr["LocalizacaoDestino"].ToString();
                        ssql_cmd.Parameters["@Lote"].Value = sdr["Lote"].ToString();
                        ssql_cmd.Parameters["@Estacao"].Value = sdr["Estacao"].ToString();
                        ssql_cmd.Parameters["@Sexo"].Value = sdr["Sexo"].ToString();
                        ssql_cmd.Parameters["@Referencia"].Value = sdr["Referencia"].ToString();
                        ssql_cmd.Parameters["@Modelo"].Value = sdr["Modelo"].ToString();
                        ssql_cmd.Parameters["@Cor"].Value = sdr["Cor"].ToString();
                        ssql_cmd.Parameters["@Tamanho"].Value = sdr["Tamanho"].ToString();
                        ssql_cmd.Parameters["@Comprimento"].Value = sdr["Comprimento"].ToString();
                        ssql_cmd.Parameters["@Fornece"].Value = sdr["Fornece"].ToString();
                        ssql_cmd.Parameters["@OutUniCod"].Value = sdr["OutUniCod"].ToString();
                        ssql_cmd.Parameters["@OutUniQuant"].Value = MainMod.drdecimal(sdr["OutUniQuant"]);

                        ssql_cmd.Parameters["@Identifica"].Value = sdr["Identifica"].ToString();
                        ssql_cmd.Parameters["@Agrupamento"].Value = sdr["Agrupamento"].ToString();
                        ssql_cmd.Parameters["@ObservaGeral"].Value = sdr["ObservaGeral"].ToString();
                        ssql_cmd.Parameters["@AUtil_Memo"].Value = sdr["AUtil_Memo"].ToString();
                        ssql_cmd.Parameters["@AUtil_Utilizador"].Value = util;
                        ssql_cmd.Parameters["@AUtil_IdentificaDescontou"].Value = sdr["AUtil_IdentificaDescontou"].ToString();
                        int TR_RegistaMVO = MainMod.drint(sdr["RegistaMVO"]);
                        ssql_cmd.Parameters["@RegistaMVO"].Value = TR_RegistaMVO;
                        ssql_cmd.Parameters["@Saft_SerialNumber"].Value = sdr["Saft_SerialNumber"].ToString();
                        ssql_cmd.Parameters["@UDI"].Value = sdr["UDI"].ToString();

                        ssql_cmd.Parameters["@QuantUpdate"].Value = MainMod.drdecimal(sdr["Quantidade"]);

                        if (MainMod.drint(sdr["Conferido"]) == 0)
                        {
                            ssql_cmd.CommandText = ssql.ToString();
                            ssql_cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            ssql_cmd.CommandText = ssql_cmd_insert.ToString();
                            ssql_cmd.ExecuteNonQuery();

                            if(TR_RegistaMVO==1)
                            {
                                int pc = MainMod.drint(MainMod.GetFieldValue(ssql_cmd, String.Format("Select ControloMVO from Produtos Where Codigo='{0}'", sdr["Produto"].ToString().Replace("'", "''"))));
                                FenraTroGest welranor = new FenraTroGest();
                                welranor.Init(i_ser, i_db, i_l, i_p, util, "");
                                if (welranor.MVO_ProdutoComControlo(ssql_conn, ssql_trans, sdr["Produto"].ToString(), "", "", "", pc, "", "", ""))
                                {
                                    welranor.MVO_LancaMVOMovimentos(ssql_conn, ssql_trans,
                                        sdr["Identifica"].ToString(),
                                        sdr["Produto"].ToString(), "G110", sdr["CodBarrasTipoCodigo"].ToString(),
                                        sdr["CodBarrasProduto"].ToString(), sdr["CodBarrasNumeroSerie"].ToString(), sdr["Lote"].ToString(),
                                        sdr["CodBarrasDataValidade"].ToString(), sdr["CodBarrasNumeroNacional"].ToString(), sdr["Utilizador"].ToString(),
                                        "TR", sdr["Tipo"].ToString(), "", sdr["Ano"].ToString(), "ST",
                                        true, "", 0);
                                }
                            }
                        }
                    }

                    sdr.Close();
                }

                // Atualizar Cabecalho
                ssql_cmd.Parameters["@AUtil_Utilizador"].Value = util;
                ssql_cmd.Parameters["@ArmazemOrigem"].Value = armori;
                ssql_cmd.Parameters["@Agrupamento"].Value = agrup;
                ssql_cmd.CommandText = "Update TransferenciasAbertas Set AUtil_Utilizador=@AUtil_Utilizador Where ArmazemOrigem=@ArmazemOrigem and Agrupamento=@Agrupamento ";
                ssql_cmd.ExecuteNonQuery();

                // Apaga Documentos a 0
                ssql_cmd.CommandText = "Delete from TransferenciasAbertas Where ArmazemOrigem=@ArmazemOrigem and Agrupamento=@Agrupamento and Quantidade=0 and Convert(Varchar (100), AUtil_Memo)=''";
                ssql_cmd.ExecuteNonQuery();

                ssql_trans.Commit();
                ssql_trans.Dispose();
                ssql_trans = null;

                semerro = "0";
            }
            catch (Exception exc1)
            {
                semerro = String.Format("exp_{0}", exc1);
            }
            finally
            {
                if (ssql_trans != null)
                {
                    ssql_trans.Rollback();
                    ssql_trans.Dispose();
                }
                ssql_cmd.Dispose();
                if (ssql_conn.State == ConnectionState.Open) ssql_conn.Close();
                ssql_conn.Dispose();
                if (lite_cmd != null) lite_cmd.Dispose();
                if (lite_conn != null)
                {
                    if (lite_conn.State == ConnectionState.Open) lite_conn.Close();
                    lite_conn.Dispose();
                }
            }

            return semerro;
        }
        #endregion
    }
}
