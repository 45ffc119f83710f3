using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data.SQLite;
using System;
using System.ComponentModel;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        // Repeat: the built declaration of bgwLoadDB is in cMobilVet.cs.
#if ORIGINAL_DUPLICATE
        private BackgroundWorker bgwLoadDB;
#endif

        public string SQLToDevice_new(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p, string appversion, string androidversion, string ls, string ll, string lp, string did)
        {
            #region licenca

            // Any failure in license logging is swallowed, so the import continues whatever the
            // license service does.
            try
            {
                FenraTroLic lic = new FenraTroLic();
                LicencasMan.Licenca_File licenca = lic.LicInfo(154826, ls, ll, lp);
                if (licenca.Lic.LogAcessoAtivo == 1)
                {
                    InfoAddPregos infoadd = MainMod.getInfoAdd(s, u, p, db, Vendedor);
                    lic.LogAcesso(ls, ll, lp, licenca.Lic.HaspId, "WMV999", appversion, did, androidversion, infoadd.vendedor_desc, infoadd.empresa_codigo, licenca.Lic.Contribuinte, infoadd.vendedor_desc, "Importação");
                }
            }
            catch (Exception)
            {

            }
            #endregion licenca

            //test server connection
            SqlConnection oSqlConnection = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                oSqlConnection.Open();
            }
            catch (Exception ex)
            {
                // A server that can't be reached is reported by a returned string starting with
                // "exp_", not by an exception, so callers must check for that prefix.
                return String.Format("exp_{0}", ex.Message);
            }
            DateTime dbd = DateTime.Now;
            oSqlConnection.Close();
            oSqlConnection.Dispose();

            string db_filename = "";
            string connstrLite = CriaDatabaseMobilVet(Vendedor, s, db, ref db_filename);
            if (connstrLite.StartsWith("exp_"))
                return connstrLite;

            // The shared error dictionary is created only once, on first use, and reused by every
            // later call.
            if (MainMod.preparedb_erros == null)
            {
                MainMod.preparedb_erros = new Dictionary<string, string>();
            }

            bgwArgs_MobVet_CriaDB bgwArgsSync = new bgwArgs_MobVet_CriaDB();
            bgwArgsSync.s = s;
            bgwArgsSync.db = db;
            bgwArgsSync.u = u;
            bgwArgsSync.p = p;
            bgwArgsSync.vendedor = Vendedor;
            bgwArgsSync.connstrLite = connstrLite;
            bgwArgsSync.db_filename = db_filename;
            bgwArgsSync.licsrv = ls;
            bgwArgsSync.licuid = ll;
            bgwArgsSync.licpwd = lp;
            // The worker fills the database after this method has returned, so the caller gets the
            // file name before the data is complete; any failures have to be looked up later,
            // outside this method.
            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += MobilVet_DoWork;
            bgwLoadDB.RunWorkerAsync(bgwArgsSync);

            // Drops the last three characters of the name CriaDatabaseMobilVet filled in, so a
            // name like "vend01.db" comes back as "vend01"; a name shorter than three characters
            // would throw here.
            db_filename = db_filename.Substring(0, (db_filename.Length - 3));
            return db_filename;
        }
    }
}
