/*
 * Builds a per-vendor SQLite database in the background. SQLToSQLite checks a passcode and gets a
 * connection string and file name from CriaDB. It then starts a BackgroundWorker whose handler
 * runs SQLToSQLite0. It returns the file name minus its last three characters without waiting;
 * that string is also the key under which the worker stores any error text in
 * MainMod.preparedb_erros.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;




using System.Data.SQLite;

using Ionic.Zip;

using HtmlAgilityPack;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {
        /// <summary>
        /// Recreated on every SQLToSQLite call; only a DoWork handler is attached, with no
        /// completion handler.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgwLoadDB;

        private void bgwLoadDB_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            bgwArgs_AVVendedor_CriaDB args = (bgwArgs_AVVendedor_CriaDB)e.Argument;
            
            try
            {
                String ret = this.SQLToSQLite0(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.connstrLite, args.db_filename, args.vendedor, args.deviceid, args.img, args.ftSize, args.imgSize, args.appversion, args.androidversion);
                
                // An empty or whitespace-only return counts as success; any other text is kept as
                // the error message.
                e.Result = (ret.Trim().Length == 0);

                if (!((Boolean)e.Result))
                {
                    // Drops the last three characters, so "abc.db" becomes "abc", the same key
                    // SQLToSQLite returns.
                    string db_filename_wo_sqlite = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[db_filename_wo_sqlite] = ret;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same flow as bgwLoadDB_DoWork, but it calls SQLToSQLite_Reforco0, which also takes
        /// dbvendasfilename.
        /// </summary>
        private void bgwLoadDB_DoWork_Reforco(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            bgwArgs_AVVendedor_CriaDB args = (bgwArgs_AVVendedor_CriaDB)e.Argument;

            try
            {
                String ret = this.SQLToSQLite_Reforco0(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.connstrLite, args.db_filename, args.vendedor, args.deviceid, args.dbvendasfilename);
                
                e.Result = (ret.Trim().Length == 0);

                if (!((Boolean)e.Result))
                {
                    string db_filename_wo_sqlite = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[db_filename_wo_sqlite] = ret;
                }
            }
            catch (Exception)
            {
            }
        }


        public String SQLToSQLite(String i_pp, String i_ser, String i_db, String i_l, String i_p, String vendedor, String deviceid, int img, Int32 imgSize, Int32 ftSize, String appversion, String androidversion)
        {
            // Any other value returns the "exp_invalid" code before any database is created.
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            DateTime dt_ini = DateTime.Now;

            String db_filename;
            String connstrLite;
            // Retries CriaDB while it reports "exp_exists", compared case-insensitively, clearing
            // db_filename each time; any other result, including other "exp_" codes, ends the loop
            // and goes to the worker.
            while (true)
            {                
                db_filename = "";
                connstrLite = this.CriaDB(i_db, i_l, ref db_filename, i_ser, i_db, i_l, i_p, img);
                
                if(connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                }
                break;
            }

            bgwArgs_AVVendedor_CriaDB bgw_args = new bgwArgs_AVVendedor_CriaDB();
            bgw_args.connstrLite = connstrLite; bgw_args.i_db = i_db; bgw_args.i_l = i_l; bgw_args.i_p = i_p;bgw_args.i_pp = i_pp;bgw_args.i_ser = i_ser;
            bgw_args.db_filename = db_filename; bgw_args.vendedor = vendedor; bgw_args.deviceid = deviceid; bgw_args.img = img; bgw_args.imgSize = imgSize; bgw_args.ftSize = ftSize;
            bgw_args.appversion = appversion; bgw_args.androidversion = androidversion;

            bgwLoadDB = new System.ComponentModel.BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwLoadDB_DoWork);
            // The method returns before the database is filled, so callers read the error
            // dictionary later.
            bgwLoadDB.RunWorkerAsync(bgw_args);


            if (MainMod.preparedb_erros == null)
            {
                MainMod.preparedb_erros = new Dictionary<string, string>();
            }

            string db_filename_wo_sqlite = db_filename.Substring(0, db_filename.Length - 3);

            return db_filename_wo_sqlite;
        }        
    }
}
