/*
 * Creates a SQLite database through CriaDatabase and then runs SQLToSQLite_WEncoMovel0 on a
 * BackgroundWorker, so the public method returns before that work finishes. The caller gets the
 * database file name minus its last three characters. The worker uses that same shortened name as
 * the key in MainMod.preparedb_erros to record any failure, so a caller can look up errors with
 * the value it was returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace AndroidImportService {
    public partial class cWEncoMovel {

        public string SQLToSQLite_WEncoMovel(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p,
            string devid, string ilic_s, string ilic_l, string ilic_p,
            string appversion, string androidversion) {
            // Calls whose i_pp does not match a fixed value are rejected before any database is
            // created.
            if (i_pp != "142536")
                return "exp_invalid";

            DateTime dtini = DateTime.Now;

            string db_filename = "";

            string connstrLite = "";
            // Retries while CriaDatabase reports exp_exists, clearing db_filename each time; any
            // other exp_ result is returned to the caller.
            do {
                db_filename = "";
                connstrLite = CriaDatabase(Vendedor, i_ser, i_db, ref db_filename, i_l, i_p);
            } while (connstrLite.StartsWith("exp_") && connstrLite.ToLower() == "exp_exists");
            if (connstrLite.StartsWith("exp_"))
                return connstrLite;

            bgwArgs_WEncoMovel_CriaDB argsbgw = new bgwArgs_WEncoMovel_CriaDB();
            argsbgw.connstrLite = connstrLite;
            argsbgw.i_db = i_db;
            argsbgw.i_l = i_l;
            argsbgw.i_p = i_p;
            argsbgw.i_pp = i_pp;
            argsbgw.i_ser = i_ser;
            argsbgw.i_pp = i_pp;
            argsbgw.cecnvendedor = cecnVend;
            argsbgw.vendedor = Vendedor;
            argsbgw.db_filename = db_filename;

            argsbgw.devid = devid;
            argsbgw.i_licsrv = ilic_s;
            argsbgw.i_liclogin = ilic_l;
            argsbgw.i_licpwd = ilic_p;

            argsbgw.appversion = appversion;
            argsbgw.androidversion = androidversion;

            bgwLoadDB = new System.ComponentModel.BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwLoadDB_DoWork_WEncoMovel);
            bgwLoadDB.RunWorkerAsync(argsbgw);

            if (MainMod.preparedb_erros == null) {
                MainMod.preparedb_erros = new Dictionary<string, string>();
            }

            // Drops the last three characters, so a 10-character name yields its first 7.
            string ret = db_filename.Substring(0, db_filename.Length - 3);

            return ret;
        }
        private void bgwLoadDB_DoWork_WEncoMovel(object sender, System.ComponentModel.DoWorkEventArgs e) {
            bgwArgs_WEncoMovel_CriaDB arg = (bgwArgs_WEncoMovel_CriaDB)e.Argument;

            try {
                string ret = SQLToSQLite_WEncoMovel0(arg.i_pp, arg.vendedor, arg.cecnvendedor, arg.i_ser, arg.i_db, arg.i_l, arg.i_p, arg.connstrLite, arg.db_filename,
                    arg.devid, arg.i_licsrv, arg.i_liclogin, arg.i_licpwd, arg.appversion, arg.androidversion);
                // Success means the inner call returned an empty or whitespace-only string; any
                // other text is stored as the error.
                e.Result = ret.Trim().Length == 0;

                if ((bool)e.Result == false) {
                    string db_filename = arg.db_filename.Substring(0, arg.db_filename.Length - 3);
                    MainMod.preparedb_erros[db_filename] = ret;
                }
            } catch (Exception ex) {
                // Exceptions are recorded with an exp_ prefix, matching the other error strings.
                e.Result = false;
                MainMod.preparedb_erros[arg.db_filename.Substring(0, arg.db_filename.Length - 3)] = string.Format("exp_{0}", ex.Message);
            }
        }
    }
}
