/*
 * Starts building a device SQLite database from a SQL Server company database in the background,
 * and checks whether a user may import. The public entry points first test i_pp (and, in
 * SQLToSQLite, the licence), then retry the database-creation helper, pack their inputs into a
 * bgwArgs_AWVendedor_CriaDB and start a BackgroundWorker. They return at once with the new file
 * name minus its last three characters. The worker later records any failure in the shared
 * MainMod.preparedb_erros under that same key. PodeImportar separately checks the user's
 * configuration and last device in UtilConfGeral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.ComponentModel;
using System.IO;


using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {
        /// <summary>
        /// Returns a string starting with "exp_" for any refusal or exception; otherwise it returns
        /// whatever SQLToSQLite0 returns, which is the key a caller can later look up in
        /// MainMod.preparedb_erros.
        /// </summary>
        public string SQLToSQLite(string i_pp,string i_ser, string i_db,string i_l,string i_p,string utilizador,string  deviceid, string ls,string lu,string lp,int img, int imgSize,int fontSize,string appversion,string androidversion)
        {
            // Any other value is refused before any licence or database work is done.
            if (i_pp != "142536") return "exp_invalid";
            {
                int servicos = 0;
                try
                {
                    FenraTroLic CWL=new FenraTroLic();
                    LicencasMan.Licenca_File LicF = CWL.LicInfo(154826, ls, lu, lp);
                    // Read before the application checks so that it can be passed on to
                    // SQLToSQLite0 and from there to the worker.
                    servicos = LicF.Lic.Servicos;
                    LicencasMan.Aplicacao App = null;
                    App = LicF.Lic.GetAplicacao("AWV963");

                    if (App != null)
                    {
                        // The comparison is textual, so it follows date order only while
                        // DataFimContrato uses the same yyyy-MM-dd layout; a date earlier than
                        // today gives a negative result and the contract is reported expired.
                        if (App.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                            return String.Format("exp_Contrato Expirado a {0}", App.DataFimContrato);
                    }
                    else
                        return "exp_Aplicação não suportada!";

                    // The device id must be registered for this application in the licence, or the
                    // import is refused with the id shown in the message.
                    if (!LicF.Lic.ExisteImeiApp("AWV963", deviceid))
                        return String.Format("exp_Equipamento não registado ( {0} )!", deviceid);


                    // The access log is written only when the licence enables it, and it needs the
                    // user's details fetched from the company database first.
                    if (LicF.Lic.LogAcessoAtivo == 1)
                    {
                        InfoAddPregos add = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, utilizador);
                        CWL.LogAcesso(ls, lu, lp, LicF.Lic.HaspId, "AWV963", appversion, deviceid,
                                androidversion, add.vendedor_desc, add.empresa_codigo, LicF.Lic.Contribuinte, add.vendedor_desc, "Importação");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the licence lookup, the user lookup or the access log all
                    // become an "exp_" message instead of propagating.
                    return String.Format("exp_{0}", ex.Message);
                }
                return SQLToSQLite0(i_pp, i_ser, i_db, i_l, i_p, utilizador, deviceid, ls, lu, lp, img, imgSize, fontSize, servicos);
            }
        }

        /// <summary>
        /// What SQLToSQLite does once the licence check above lets it through.
        /// </summary>
        private string SQLToSQLite0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string ls, string lu, string lp, int img, int imgSize, int fontSize, int servicos)
        {
            {

                DateTime timeStart = DateTime.Now;

                string filename;
                string connstrLite;
                
                // CriaDBAWVendedor is called again while it answers "exp_exists" in any letter
                // case, each time with filename reset. Every other result leaves the loop,
                // including other "exp_" values.
                while(true)
                {
                    filename = "";
                    connstrLite = CriaDBAWVendedor(i_db, i_l, ref filename ,i_ser,i_db,i_l,i_p);
                    if (connstrLite.StartsWith("exp_"))
                    {
                        if (connstrLite.ToLower() == "exp_exists")
                            continue;
                    }
                    break;
                }
                
                bgwArgs_AWVendedor_CriaDB bgwArgs = new bgwArgs_AWVendedor_CriaDB();
                bgwArgs.connstrLite = connstrLite;
                bgwArgs.i_db = i_db;
                bgwArgs.i_l = i_l;
                bgwArgs.i_p = i_p;
                bgwArgs.i_pp = i_pp;
                bgwArgs.i_ser = i_ser;
                bgwArgs.db_filename = filename;
                bgwArgs.utilizador = utilizador;
                bgwArgs.deviceid = deviceid;
                bgwArgs.img = img;
                bgwArgs.imgSize = imgSize;
                bgwArgs.ftSize = fontSize;
                bgwArgs.servicos = servicos;
                bgwArgs.licsrv = ls;
                bgwArgs.licuid = lu;
                bgwArgs.licpwd = lp;

                // Replaces the bgwLoadDB field with a new worker on each call, so the field only
                // ever refers to the most recent import.
                bgwLoadDB = new BackgroundWorker();
                bgwLoadDB.DoWork += new DoWorkEventHandler(this.bgwLoadDB_DoWork_AWVendedor);

                // The work runs on another thread; this method does not wait for it and cannot see
                // its result.
                bgwLoadDB.RunWorkerAsync(bgwArgs);
                
                // Created here if missing because the worker stores its errors in this shared
                // dictionary.
                if (MainMod.preparedb_erros == null)
                    MainMod.preparedb_erros = new Dictionary<string, string>();
                
                // Drops the last three characters, so "base.db" becomes "base". A filename shorter
                // than three characters would make Substring throw.
                string retfilename = filename.Substring(0, filename.Length - 3);  // sem extensão
                return retfilename;
            }
        }
        
        /// <summary>
        /// Follows the same flow as SQLToSQLite0 but skips the licence checks, builds the database
        /// with CriaDBAWVendedor_TempTables and also passes the path of an existing sales database
        /// to the worker.
        /// </summary>
        public string SQLToSQLite_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string dbvendasname, string licsrv, string licuid, string licpwd)
        {
            if (i_pp != "142536") return "exp_invalid";
            {
                string servloc = MainMod.GetServerBasePath();
                
                string dbvendaspath = string.Format("{0}\\{1}", servloc, dbvendasname);
                try
                {
                    // Both paths are normalised with GetFullPath before the prefix test, so a name
                    // such as "..\\other.db" resolves outside the server base folder and is
                    // answered with "exp_invalid".
                    string basefull = Path.GetFullPath(string.Format("{0}\\", servloc));
                    string dbvendasfull = Path.GetFullPath(dbvendaspath);
                    if (!dbvendasfull.StartsWith(basefull, StringComparison.OrdinalIgnoreCase))
                        return "exp_invalid";
                }
                catch (Exception ex)
                {
                    return String.Format("exp_{0}", ex.Message);
                }

                DateTime timeStart = DateTime.Now;

                string filename;
                string connstrLite;

                while (true)
                {
                    filename = "";
                    connstrLite = CriaDBAWVendedor_TempTables(i_db, i_l, ref filename, i_ser, i_db, i_l, i_p);
                    if (connstrLite.StartsWith("exp_"))
                    {
                        if (connstrLite.ToLower() == "exp_exists")
                            continue;
                    }
                    break;
                }

                bgwArgs_AWVendedor_CriaDB bgwArgs = new bgwArgs_AWVendedor_CriaDB();
                bgwArgs.connstrLite = connstrLite;
                bgwArgs.i_db = i_db;
                bgwArgs.i_l = i_l;
                bgwArgs.i_p = i_p;
                bgwArgs.i_pp = i_pp;
                bgwArgs.i_ser = i_ser;
                bgwArgs.db_filename = filename;
                bgwArgs.utilizador = utilizador;
                bgwArgs.deviceid = deviceid;
                // The full path under the server base folder goes to the worker, not the bare
                // dbvendasname.
                bgwArgs.dbvendasfilename = dbvendaspath;
                bgwArgs.licsrv = licsrv;
                bgwArgs.licuid = licuid;
                bgwArgs.licpwd = licpwd;
                

                bgwLoadDB = new BackgroundWorker();
                bgwLoadDB.DoWork += new DoWorkEventHandler(this.bgwLoadDB_DoWork_AWVendedor_Reforco);

                bgwLoadDB.RunWorkerAsync(bgwArgs);

                if (MainMod.preparedb_erros == null)
                    MainMod.preparedb_erros = new Dictionary<string, string>();

                string retfilename = filename.Substring(0, filename.Length - 3);  // sem extensão
                return retfilename;
            }
        }
        /// <summary>
        /// Runs on the worker thread. An empty or whitespace-only message from
        /// SQLToSQLite_AWVendedor0 means success and sets e.Result to true. Any other message, or
        /// an exception text prefixed with "exp_", is stored in MainMod.preparedb_erros under the
        /// same trimmed file name that the caller returned.
        /// </summary>
        private void bgwLoadDB_DoWork_AWVendedor(object sender, DoWorkEventArgs e)
        {
            bgwArgs_AWVendedor_CriaDB margs = (bgwArgs_AWVendedor_CriaDB)e.Argument;
            try
            {
                string msg = SQLToSQLite_AWVendedor0(margs.i_pp, margs.i_ser, margs.i_db, margs.i_l, margs.i_p, margs.connstrLite, margs.db_filename, margs.utilizador, margs.deviceid, margs.img, margs.ftSize, margs.imgSize, margs.servicos,margs.licsrv, margs.licuid, margs.licpwd);
                e.Result = msg.Trim().Length == 0;
                if (!(Boolean) e.Result)
                {
                    string filename = margs.db_filename.Substring(0, margs.db_filename.Length - 3);  // sem extensão
                    MainMod.preparedb_erros[filename] = msg;
                }
            }
            catch (Exception ex)
            {
                // e.Result is left unset on this path, so the dictionary entry is the only record
                // of the failure.
                string filename2 = margs.db_filename.Substring(0, margs.db_filename.Length - 3);  // sem extensão
                MainMod.preparedb_erros[filename2] = String.Format("exp_{0}", ex.Message);
            }

        }
        /// <summary>
        /// Same success and error handling as bgwLoadDB_DoWork_AWVendedor, but it calls the
        /// reinforcement builder with the sales database path.
        /// </summary>
        private void bgwLoadDB_DoWork_AWVendedor_Reforco(object sender, DoWorkEventArgs e)
        {
            bgwArgs_AWVendedor_CriaDB margs = (bgwArgs_AWVendedor_CriaDB)e.Argument;
            try
            {
                string msg = SQLToSQLite_AWVendedor_Reforco0(margs.i_pp, margs.i_ser, margs.i_db, margs.i_l, margs.i_p, margs.connstrLite, margs.db_filename, margs.utilizador, margs.deviceid, margs.dbvendasfilename, margs.licsrv, margs.licuid, margs.licpwd);
                e.Result = msg.Trim().Length == 0;
                if (!(Boolean) e.Result)
                {
                    string filename = margs.db_filename.Substring(0, margs.db_filename.Length - 3);  // sem extensão
                    MainMod.preparedb_erros[filename] = msg;
                }
            }
            catch (Exception ex)
            {
                string filename2 = margs.db_filename.Substring(0, margs.db_filename.Length - 3);  // sem extensão
                MainMod.preparedb_erros[filename2] = String.Format("exp_{0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns "0" when the import may go ahead, "ex0_" plus text when the user is not usable,
        /// "ex1_" plus text when the device differs from the last one recorded, and "exp_" plus the
        /// message when the connection cannot be opened.
        /// </summary>
        public string PodeImportar(string s, string db, string u, string p, string utilizador, string deviceid)
        {
            string tipo = "0";
            SqlConnection ligaSql = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                ligaSql.Open();
            }
            catch (Exception ex)
            {
                return String.Format("exp_{0}", ex.Message);
            }
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = ligaSql;
            cmd.CommandTimeout = MainMod.cmdTimeout;
            SqlDataReader myreader;
            bool dri = false;
            // A match needs VendDef 'U' and non-empty Armazem and ArmazemVendedor; only whether a
            // row exists matters, not the NumRegisto read.
            cmd.CommandText = "Select NumRegisto from UtilConfGeral Where Utilizador=@Utilizador and VendDef='U' and len(ArmazemVendedor)>0 and len(Armazem)>0";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            myreader = cmd.ExecuteReader();
            dri = myreader.Read();
            myreader.Close();
            // No matching row means the user is missing or incompletely configured, so the
            // connection is closed and "ex0_" is returned before the device check.
            if (!dri)
            {
                // Utilizador inválido
                myreader.Close();
                cmd.Dispose();
                ligaSql.Close();
                ligaSql.Dispose();
                tipo = String.Format("ex0_{0}", "O utilizador introduzido na criação da empresa no dispositivo não existe ou não está configurado na empresa selecionada!");
                return tipo;
            }

            cmd.Parameters.Clear();
            // Only the first row is read. A stored AWvendedor_Deviceid that is empty lets any
            // device through with "0".
            cmd.CommandText = "Select AWvendedor_Deviceid from UtilConfGeral Where Utilizador=@utilizador";
            cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            myreader = cmd.ExecuteReader();
            if (myreader.Read())
            {
                if (myreader["AWvendedor_Deviceid"].ToString().Length>0)
                {
                    // The comparison is exact and case-sensitive, and the result is only a warning
                    // ("ex1_") rather than the "ex0_" refusal.
                    if (!myreader["AWvendedor_Deviceid"].ToString().Equals(deviceid))
                        tipo = String.Format("ex1_{0}", "Está a utilizar um equipamento diferente do último utilizado para importação dos dados deste utilizador!");
                }
            }
            else
                tipo = String.Format("ex0_O Utilizador ({0}) não está configurado na empresa para utilização deste aplicativo ! ", utilizador);

            myreader.Close();
            cmd.Dispose();
            ligaSql.Close();
            ligaSql.Dispose();
            
            // tipo is still "0" unless one of the checks above replaced it.
            return tipo;
        }


        
    }
}
