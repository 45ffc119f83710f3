using System;

namespace AndroidImportService
{
    /// <summary>
    /// Argument of cAluSer's BackgroundWorker (BackDoWork): the SQL Server connection, the technician,
    /// the SQLite file being prepared and the licence server credentials.
    /// </summary>
    class BackParameters
    {
        private string mSQLServer = "";
        private string mDBName = "";
        private string mLogin = "";
        private string mPwd = "";
        private string mTec = "";
        private string mSqLiteDB = "";

        public BackParameters(string sqlServer, string dbName, string login, string pwd, string tec, string sqliteDb)
        {
            mSQLServer = sqlServer;
            mDBName = dbName;
            mLogin = login;
            mPwd = pwd;
            mTec = tec;
            mSqLiteDB = sqliteDb;
        }

        public string SQLServer
        {
            get { return mSQLServer; }
        }

        public string DBName
        {
            get { return mDBName; }
        }

        public string Login
        {
            get { return mLogin; }
        }

        public string Pwd
        {
            get { return mPwd; }
        }

        public string Tec
        {
            get { return mTec; }
        }

        public string SqLiteDB
        {
            get { return mSqLiteDB; }
        }

        public string LicSrv { get; set; } = "";

        public string LicUid { get; set; } = "";

        public string LicPwd { get; set; } = "";
    }
}
