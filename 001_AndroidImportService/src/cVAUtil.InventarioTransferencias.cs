using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.ComponentModel;
using System.ServiceModel;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Data.Common;
using System.Timers;


namespace AndroidImportService
{
    public partial class cVAUtil
    {
        //******************************
        // Repeat: the built declaration of bgwLoadDB is in cVAUtil.cs.
#if ORIGINAL_DUPLICATE
        private BackgroundWorker bgwLoadDB;
#endif
        //******************************

        private static string CaminhoDBLocal(string db_filename)
        {
            string basePath = MainMod.GetServerBasePath() + "\\";
            string dbLocal = basePath + db_filename;
            try
            {
                // GetFullPath throws on illegal characters or malformed names; the catch turns
                // that into the same null result as an escaping path.
                string baseFull = Path.GetFullPath(basePath);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(dbLocal);
                // The joined path must sit strictly inside the base folder; "..\" segments or a
                // rooted db_filename resolve elsewhere and are rejected, and a name resolving to
                // the base folder itself fails the length test.
                if (full.Length <= baseFull.Length || !full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
            // Returns the unresolved joined path, not the normalised one; callers only rely on it
            // pointing inside the base folder.
            return dbLocal;
        }

        public string VAUtil_RecolhasInventario(int pp, string Utilizador, string Vendedor, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string msg = "";

            // Any other value returns an empty string, which callers cannot tell apart from a
            // silent no-op.
            if (pp != 451263)
            {
                return "";
            }
            CVerba CVBas = new CVerba();

            //*************************************************************
            string licinfo = "";
            try
            {
                CVerbaLic vlic = new CVerbaLic();
                // When LicInfo returns false the import carries on without an expiry check; only
                // an exception stops it here.
                if (vlic.LicInfo(s, u, p, db, ref licinfo))
                {
                    // Dates compare as "yyyy-MM-dd" strings, so ordinal order matches calendar
                    // order; a contract expiring today still passes because only strictly earlier
                    // dates are rejected.
                    if (vlic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", vlic.getDataExpiraContrato());
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}\r\n{1}", ex.Message, licinfo);
            }
            return VAUtil_RecolhasInventario0(Utilizador, Vendedor, AssemblyKeyp, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// What VAUtil_RecolhasInventario does once the licence check above lets it through.
        /// </summary>
        private string VAUtil_RecolhasInventario0(string Utilizador, string Vendedor, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string msg = "";
            CVerba CVBas = new CVerba();
            //*************************************************************


            //Cria SQLite
            string dbLocal = CaminhoDBLocal(db_filename);
            // A null path means db_filename escapes the server base folder or cannot be resolved,
            // so nothing is written.
            if (dbLocal == null)
            {
                return string.Format("exp_Nome de ficheiro inválido: {0}", db_filename);
            }

            try
            {
                byte[] buffer = db_data;
                try
                {
                    // FileMode.Create overwrites an earlier upload of the same name. A write
                    // failure is only recorded in msg and processing continues against whatever
                    // file is on disk.
                    FileStream fsNewFile = new FileStream(dbLocal, FileMode.Create);
                    fsNewFile.Write(buffer, 0, buffer.Length);
                    fsNewFile.Close();
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }

                MainMod.LimpaPlicasInSQLiteDB(dbLocal, "", "");

                SQLiteConnection connLite = new SQLiteConnection(MainMod.ConnStrDB(dbLocal));
                connLite.Open();

                //Leitura da tabela de inventario
                SQLiteCommand cmdL = new SQLiteCommand(connLite);
                cmdL.CommandText = "Select * from ProdutosInventario Order by Localizacao";
                SQLiteDataAdapter daL = new SQLiteDataAdapter(cmdL);
                DataTable dtPO = new DataTable();
                daL.Fill(dtPO);
                daL.Dispose();
                cmdL.Dispose();
                //*************************************************************

                SqlConnection mConnection = new SqlConnection();
                mConnection.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                mConnection.Open();

                // A second connection holds the transaction so the per-row lookup on mConnection
                // can run with nolock outside it while inserts and updates are pending.
                SqlConnection mConnectionTransacao = new SqlConnection();
                mConnectionTransacao.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                mConnectionTransacao.Open();

                SqlCommand cmdTransacao = new SqlCommand();
                cmdTransacao.Connection = mConnectionTransacao;
                SqlTransaction mytransacao = mConnectionTransacao.BeginTransaction();
                cmdTransacao.Transaction = mytransacao;


                int commitou = 0;
                int prociguais = 0;
                try
                {
                    SqlCommand cmdSTR = new SqlCommand();
                    cmdSTR.Connection = mConnection;
                    // The lookup runs outside the transaction, so a row inserted earlier in this
                    // same batch is not seen; two uploaded rows with the same identifica both take
                    // the insert path.
                    cmdSTR.CommandText = "Select Processado from PDA_ProdutosInventarioRecolha with (nolock) Where identifica=@identifica";
                    cmdSTR.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow drow in dtPO.Rows)
                    {
                        string dcodigo = drow["Codigo"].ToString();
                        string dlocalizacao = drow["Localizacao"].ToString();
                        string dref0 = drow["Ref0"].ToString();
                        string dref1 = drow["Ref1"].ToString();
                        string dvalidade = drow["RefDtValidade"].ToString();
                        decimal dquant = MainMod.drdecimal(drow["Quantidade"].ToString());
                        string dIdentifica = drow["identifica"].ToString();

                        cmdSTR.Parameters["@identifica"].Value = dIdentifica;
                        string acao = "";
                        SqlDataReader strdr = cmdSTR.ExecuteReader();
                        // Processado "N" means the count has not been applied yet, so its quantity
                        // is overwritten. "S" means it was already processed and the row is
                        // skipped and counted. Any other value leaves acao empty and the row is
                        // skipped without being counted.
                        if (strdr.Read())
                        {
                            if (strdr["Processado"].ToString().Equals("N"))
                            {
                                acao = "A";
                            }
                            else if (strdr["Processado"].ToString().Equals("S"))
                            {
                                prociguais++;
                            }
                        }
                        else
                        {
                            acao = "N";
                        }
                        strdr.Close();

                        StringBuilder sSQL1 = new StringBuilder();

                        if (acao.Equals("N"))
                        {

                            // commitou counts rows inserted or updated and feeds the summary
                            // message after commit.
                            commitou++;

                            sSQL1.Append("Insert into PDA_ProdutosInventarioRecolha (Utilizador,Produto,Localizacao,Ref0,Ref1,RefDtValidade,Quantidade,Processado,Identifica) ");
                            sSQL1.Append(" VALUES (@Utilizador,@Produto,@Localizacao,@Ref0,@Ref1,@RefDtValidade,@Quantidade,'N',@identifica)");

                            cmdTransacao.CommandText = sSQL1.ToString();
                            cmdTransacao.Parameters.Clear();
                            // Values longer than the declared sizes cause SqlClient to truncate or
                            // the server to reject them, so these lengths have to track the table
                            // columns.
                            cmdTransacao.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                            cmdTransacao.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = dcodigo;
                            cmdTransacao.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = dlocalizacao;
                            cmdTransacao.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = dref0;
                            cmdTransacao.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = dref1;
                            cmdTransacao.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = dvalidade;
                            cmdTransacao.Parameters.Add("@Quantidade", SqlDbType.Money).Value = dquant;
                            cmdTransacao.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = dIdentifica;
                            cmdTransacao.ExecuteNonQuery();
                        }
                        else if (acao.Equals("A"))
                        {
                            commitou++;

                            sSQL1.Append("Update PDA_ProdutosInventarioRecolha Set Quantidade=@Quantidade Where Identifica=@identifica");

                            cmdTransacao.CommandText = sSQL1.ToString();
                            cmdTransacao.Parameters.Clear();
                            cmdTransacao.Parameters.Add("@Quantidade", SqlDbType.Money).Value = dquant;
                            cmdTransacao.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = dIdentifica;
                            cmdTransacao.ExecuteNonQuery();
                        }
                    }

                    // "0" is the success code returned to the device; the inf_ messages below
                    // replace it only when some rows were ignored.
                    msg = "0";
                    mytransacao.Commit();
                }
                catch (Exception ex)
                {
                    msg = string.Format("exp_{0}", ex.Message);
                    mytransacao.Rollback();
                    // Rethrown after rollback so the outer catch builds the returned message; the
                    // connections are then left open because the Close calls below are skipped.
                    throw;
                }

                // For example 3 already-processed rows and 7 applied rows give the "3 ignored, 7
                // processed" message; with 0 ignored the plain "0" stays.
                if (prociguais > 0 && commitou > 0)
                {
                    msg = string.Format("inf_Existem {0} registos já processados da recolha enviada que foram ignorados.\nOs restantes {1} foram processados com sucesso.", prociguais, commitou);
                }
                else if (prociguais > 0 && commitou == 0)
                {
                    msg = string.Format("inf_Os {0} registos enviados foram ignorados porque já foram processados!", prociguais);
                }

                mConnectionTransacao.Close();
                mConnectionTransacao.Dispose();

                mConnection.Close();
                mConnection.Dispose();

                connLite.Close();
                connLite.Dispose();
            }
            catch (Exception ex)
            {
                msg = string.Format("exp_{0}", ex.Message);
            }


            return msg;
        }

        public string VAUtil_Transferencias(int pp, string Data, string Utilizador, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string msg = "";

            if (pp != 451263)
            {
                return "";
            }

            //*************************************************************
            string licinfo = "";
            try
            {
                CVerbaLic vlic = new CVerbaLic();
                if (vlic.LicInfo(s, u, p, db, ref licinfo))
                {
                    if (vlic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", vlic.getDataExpiraContrato());
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}\r\n{1}", ex.Message, licinfo);
            }
            return VAUtil_Transferencias0(Data, Utilizador, AssemblyKeyp, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// What VAUtil_Transferencias does once the licence check above lets it through.
        /// </summary>
        private string VAUtil_Transferencias0(string Data, string Utilizador, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string msg = "";
            //*************************************************************

            //Cria SQLite
            string dbLocal = CaminhoDBLocal(db_filename);
            if (dbLocal == null)
            {
                return string.Format("exp_Nome de ficheiro inválido: {0}", db_filename);
            }

            try
            {
                byte[] buffer = db_data;
                try
                {
                    FileStream fsNewFile = new FileStream(dbLocal, FileMode.Create);
                    fsNewFile.Write(buffer, 0, buffer.Length);
                    fsNewFile.Close();
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }

                MainMod.LimpaPlicasInSQLiteDB(dbLocal, "", "");


                CVerba CVBas = new CVerba();
                // If Init fails, msg keeps whatever the file write left, usually an empty string,
                // and no transfers are filed.
                if (CVBas.Init(s, db, u, p, Utilizador, AssemblyKeyp))
                {
                    SQLiteConnection connLite = new SQLiteConnection(MainMod.ConnStrDB(dbLocal));
                    connLite.Open();

                    //Leitura da tabela de transferencias
                    SQLiteCommand cmdL = new SQLiteCommand(connLite);
                    // Distinct on origin, destination and notes yields one transfer per location
                    // pair and note, whatever the number of product rows uploaded for that pair.
                    cmdL.CommandText = "Select Distinct LocalizacaoOri,LocalizacaoDest,Observacoes from TransferenciasLocalizacao order by LocalizacaoOri,LocalizacaoDest";
                    SQLiteDataAdapter daL = new SQLiteDataAdapter(cmdL);
                    DataTable dtPO = new DataTable();
                    daL.Fill(dtPO);
                    daL.Dispose();
                    cmdL.Dispose();

                    //*************************************************************

                    StringBuilder sSQLerrored = new StringBuilder();

                    foreach (DataRow drow in dtPO.Rows)
                    {
                        string locaori = drow["LocalizacaoOri"].ToString();
                        string locadest = drow["LocalizacaoDest"].ToString();
                        string observacoes = drow["Observacoes"].ToString();

                        msg = CVBas.ProcessaTransferenciasLocalizacao(connLite, locaori, locadest, Data, observacoes, 1);

                        // A result longer than one character counts as an error for that pair;
                        // other pairs still run, so one bad pair does not stop the rest.
                        if (msg.Trim().Length > 1)
                        {
                            sSQLerrored.Append(locaori);
                            sSQLerrored.Append(locadest);
                            sSQLerrored.Append(msg);
                            // "<#@#>" separates the per-pair entries; the returned text also
                            // starts with it after the exp_ prefix.
                            sSQLerrored.Append("<#@#>");
                        }
                    }

                    if (sSQLerrored.Length > 0)
                    {
                        msg = string.Format("exp_<#@#>{0}", sSQLerrored.ToString());
                    }
                    else
                    {
                        msg = "0";

                    }

                    connLite.Close();
                    connLite.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The "exx_" prefix sets unexpected failures apart from the per-pair "exp_"
                // errors.
                msg = string.Format("exx_{0}", ex.Message);
            }

            try
            {
                // The uploaded copy is removed whatever the outcome; a failed delete is ignored so
                // it never changes the returned message.
                System.IO.File.Delete(dbLocal);
            }
            catch (Exception)
            {

            }
            return msg;
        }

        public string SQLToSQLite_VAUtil(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string listalocalizacoes, int UET, string appversion, string androidversion, string ls, string ll, string lp, string vendedor, string did)
        {
            string msg = "";
            string connstrLite;

            // This entry point takes its check value as a string and reports "exp_invalid", unlike
            // the import methods.
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            // Licence lookup and access logging are best effort here: any failure is swallowed and
            // the download database is still built.
            try
            {
                CVerbaLic vlic = new CVerbaLic();
                if (vlic.LicInfo(i_ser, i_l, i_p, i_db, ref msg))
                {
                    if (vlic.LogAcessoAtivo() == 1)
                    {
                        InfoAddPregos iap = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, vendedor);
                        vlic.LogAcesso("VTL543", appversion, did, androidversion, iap.vendedor_desc, iap.empresa_codigo, vlic.getContribuinte(), iap.vendedor_desc, "Importação");
                    }
                }
            }
            catch (Exception)
            {
            }

            SqlConnection mConnection = new SqlConnection();
            mConnection.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            mConnection.Open();

            string db_filename = "";
            // "exp_exists" means the generated file name is already taken, so creation is retried
            // with a fresh name; any other result, including other exp_ errors, ends the loop.
            while (true)
            {
                db_filename = "";
                connstrLite = CriaDBVAutil(mConnection, i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                }
                break;
            }
            mConnection.Close();
            mConnection.Dispose();

            //*************************************************
            bgwArgs_VAUTIL_CriaDB arg = new bgwArgs_VAUTIL_CriaDB();
            arg.connstrLite = connstrLite;
            arg.i_db = i_db;
            arg.i_l = i_l;
            arg.i_p = i_p;
            arg.i_pp = i_pp;
            arg.i_ser = i_ser;
            arg.UC = UC;
            arg.UFC = UFC;
            arg.UFF = UFF;
            arg.UI = UI;
            arg.UT = UT;
            arg.UOB = UOB;
            arg.IMG = IMG;
            arg.UETIQ = UET;
            arg.db_filename = db_filename;
            arg.listalocalizacoes = listalocalizacoes;
            // The database is filled on a background worker, so this method returns before the
            // file is complete; the returned name lets the device ask for the result later.
            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += new DoWorkEventHandler(bgwLoadDB_DoWork_VAUTIL);
            bgwLoadDB.RunWorkerAsync(arg);
            //*************************************************
            if (MainMod.preparedb_erros == null)
            {
                MainMod.preparedb_erros = new Dictionary<string, string>();
            }

            // Drops the last three characters of the file name; this assumes db_filename has at
            // least three, or Substring throws.
            string db_ret_operacao = db_filename.Substring(0, db_filename.Length - 3);

            return db_ret_operacao;
        }

        private void bgwLoadDB_DoWork_VAUTIL(object sender, DoWorkEventArgs e)
        {
            bgwArgs_VAUTIL_CriaDB args = (bgwArgs_VAUTIL_CriaDB)e.Argument;
            try
            {
                string r = SQLToSQLite_VAUtil0(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.UC, args.UT, args.UI, args.UFF, args.UFC, args.UOB, args.IMG, args.connstrLite, args.db_filename, args.listalocalizacoes, args.UETIQ);

                // An empty result from SQLToSQLite_VAUtil0 means success; anything else is stored
                // as the error text for this database.
                e.Result = r.Trim().Length == 0;
                if (!(bool)e.Result)
                {
                    // The key is built the same way as the name returned to the device, so both
                    // refer to the same entry.
                    string db_ret_operacao = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[db_ret_operacao] = r;
                }
            }
            catch (Exception)
            {
            }

        }

    }
}
