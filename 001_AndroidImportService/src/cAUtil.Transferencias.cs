using LicencasMan;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        // Repeat: the built declaration of bgwLoadDB is in cAUtil.cs.
#if ORIGINAL_DUPLICATE
        private BackgroundWorker bgwLoadDB;
#endif

        public string AUtil_Transferencias(int pp, string Data, string Utilizador, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl, int ctrlexist)
        {
            string res = "";

            if (pp != 451263)
            {
                return "";
            }

            //Valida Licenca
            try
            {
                FenraTroLic lic = new FenraTroLic();
                Licenca_File licFile = lic.LicInfo(154826, sl, ul, pl);
                Aplicacao app = licFile.Lic.GetAplicacao("GES123");
                if (app == null)
                {
                    return "exp_Aplicação não suportada!";
                }
                if (app.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                {
                    return string.Format("exp_Contrato Expirado a {0}", app.DataFimContrato);
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            return AUtil_Transferencias_AposLicenca(Data, Utilizador, AssemblyKeyp, s, db, u, p, db_filename, db_data, ctrlexist);
        }

        /// <summary>
        /// The work of AUtil_Transferencias once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_Transferencias_AposLicenca(string Data, string Utilizador, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, int ctrlexist)
        {
            string res = "";

            string basePath = MainMod.GetServerBasePath();
            string dbPath = string.Format("{0}\\{1}", basePath, db_filename);

            if (!IsInsideFolder(basePath, dbPath))
            {
                return "exp_invalid";
            }

            try
            {
                //Grava a db recebida
                try
                {
                    FileStream fs = new FileStream(dbPath, FileMode.Create);
                    fs.Write(db_data, 0, db_data.Length);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    res = ex.Message;
                }

                MainMod.LimpaPlicasInSQLiteDB(dbPath, "", "");

                FenraTroGest gest = new FenraTroGest();
                if (gest.Init(s, db, u, p, Utilizador, AssemblyKeyp))
                {
                    SQLiteConnection connLite = new SQLiteConnection(MainMod.ConnStrDB(dbPath));
                    connLite.Open();

                    string versaoLite = "";
                    string comandoLite = "";
                    string versaoSrv = "";
                    string comandoSrv = "";

                    SQLiteCommand cmdLite = new SQLiteCommand();
                    cmdLite.CommandText = "Select Comando from Configura";
                    cmdLite.Connection = connLite;
                    SQLiteDataReader rdrLite = cmdLite.ExecuteReader();
                    if (rdrLite.Read())
                    {
                        comandoLite = rdrLite["Comando"].ToString();
                        if (comandoLite.Trim().Length != 0)
                        {
                            versaoLite = comandoLite.Split(new char[] { ';' })[0];
                        }
                    }
                    rdrLite.Close();

                    SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "Select Comando from PDA_Servico";
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        comandoSrv = rdr["Comando"].ToString();
                        if (comandoSrv.Trim().Length != 0)
                        {
                            versaoSrv = comandoSrv.Split(new char[] { ';' })[0];
                        }
                    }
                    rdr.Close();
                    rdr.Dispose();

                    //Atualiza o comando no servidor se o do terminal for mais recente
                    if (versaoLite.CompareTo(versaoSrv) > 0)
                    {
                        if (comandoLite.Trim().Length != 0)
                        {
                            cmd.CommandText = "Delete from PDA_Servico";
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Add("@Comando", SqlDbType.Text).Value = comandoLite;
                            cmd.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();

                    SQLiteCommand cmdTransf = new SQLiteCommand(connLite);
                    cmdTransf.CommandText = "Select Distinct ArmOri,ArmDest,Observacoes from TransferenciasArmazens order by ArmOri,ArmDest";
                    SQLiteDataAdapter da = new SQLiteDataAdapter(cmdTransf);
                    DataTable dt = new DataTable();
                    da.Fill(dt);

                    DateTime t1 = DateTime.Now;
                    StringBuilder erros = new StringBuilder();
                    foreach (DataRow row in dt.Rows)
                    {
                        string armOri = row["ArmOri"].ToString();
                        string armDest = row["ArmDest"].ToString();
                        string obs = row["Observacoes"].ToString();

                        res = gest.ProcessaTransferenciasArmazem(connLite, armOri, armDest, Data, obs, ctrlexist);
                        if (res.Trim() != "0")
                        {
                            erros.Append(armOri);
                            erros.Append(armDest);
                            erros.Append(res);
                            erros.Append("<#@#>");
                        }
                    }

                    if (erros.Length > 0)
                    {
                        res = string.Format("exp_<#@#>{0}", erros.ToString());
                    }
                    else
                    {
                        res = "0";
                    }

                    connLite.Close();
                    connLite.Dispose();
                }
            }
            catch (Exception ex)
            {
                res = string.Format("exx_{0}", ex.Message);
            }

            try
            {
                File.Delete(dbPath);
            }
            catch (Exception)
            {
            }

            return res;
        }

        public string SQLToSQLite_AUtil(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string listaarmazens, int UETIQ, string appversion, string androidversion, string ls, string ll, string lp, string vendedor, string did, int prodbloq)
        {
            //Valida Serial
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            //Regista o acesso
            try
            {
                FenraTroLic lic = new FenraTroLic();
                Licenca_File licFile = lic.LicInfo(154826, ls, ll, lp);
                if (licFile.Lic.LogAcessoAtivo == 1)
                {
                    InfoAddPregos info = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, vendedor);
                    lic.LogAcesso(ls, ll, lp, licFile.Lic.HaspId, "UTL543", appversion, did, androidversion, info.vendedor_desc, info.empresa_codigo, licFile.Lic.Contribuinte, info.vendedor_desc, "Importação");
                }
            }
            catch (Exception)
            {
            }

            //----------------------------------------
            System.DateTime t1 = System.DateTime.Now;
            //----------------------------------------
            System.Data.SqlClient.SqlConnection conn;
            //Cria Conexao
            conn = new System.Data.SqlClient.SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            conn.Open();

            string connstrLite;
            string db_filename;
            while (true)
            {
                db_filename = "";
                connstrLite = CriaDBAutil(conn, i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                    {
                        //db existe e esta a ser utilizada -> tenta outra vez
                        continue;
                    }
                }
                break;
            }
            conn.Close();
            conn.Dispose();

            bgwArgs_AUTIL_CriaDB args = new bgwArgs_AUTIL_CriaDB();
            args.connstrLite = connstrLite;
            args.i_db = i_db;
            args.i_l = i_l;
            args.i_p = i_p;
            args.i_pp = i_pp;
            args.i_ser = i_ser;
            args.UC = UC;
            args.UFC = UFC;
            args.UFF = UFF;
            args.UI = UI;
            args.UT = UT;
            args.UOB = UOB;
            args.IMG = IMG;
            args.UETIQ = UETIQ;
            args.db_filename = db_filename;
            args.listaarmazens = listaarmazens;
            args.prodbloq = prodbloq;

            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += new DoWorkEventHandler(bgwLoadDB_DoWork_AUTIL);
            bgwLoadDB.RunWorkerAsync(args);

            if (MainMod.preparedb_erros == null)
            {
                MainMod.preparedb_erros = new Dictionary<string, string>();
            }

            string retval = db_filename.Substring(0, db_filename.Length - 3);

            return retval;
        }

        private static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath((basePath ?? "").TrimEnd('\\', '/') + "\\");
                string full = Path.GetFullPath(path);
                return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void bgwLoadDB_DoWork_AUTIL(object sender, DoWorkEventArgs e)
        {
            bgwArgs_AUTIL_CriaDB args = (bgwArgs_AUTIL_CriaDB)e.Argument;
            try
            {
                string res = SQLToSQLite_AUtil0(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.UC, args.UT, args.UI, args.UFF, args.UFC, args.UOB, args.IMG, args.connstrLite, args.db_filename, args.listaarmazens, args.UETIQ, args.prodbloq);

                e.Result = res.Trim().Length == 0;

                if (!(bool)e.Result)
                {
                    string dbname = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[dbname] = res;
                }
            }
            catch (Exception)
            {
            }
        }

        private void bgwLoadDB_DoWork_AUTILContagemExist(object sender, DoWorkEventArgs e)
        {
            bgwArgs_AUTIL_ContagemExist args = (bgwArgs_AUTIL_ContagemExist)e.Argument;
            try
            {
                string res = AUTIL_ContagemExistencias2Dev0(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.i_lser, args.i_ll, args.i_lp, args.connstrLite, args.db_filename, args.utilizador, args.deviceid, args.fornecedor, args.grupo, args.familia, args.subfamilia, args.situacao);

                e.Result = res.Trim().Length == 0;

                if (!(bool)e.Result)
                {
                    string dbname = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[dbname] = res;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
