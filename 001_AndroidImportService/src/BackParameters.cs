using System;

namespace AndroidImportService
{
    /// <summary>
    /// Argument of cAluSer's BackgroundWorker (BackDoWork): the SQL Server connection, the technician,
    /// the SQLite file being prepared and the licence server credentials.
    /// </summary>
    class BackParameters
    {
        public BackParameters(string sqlServer, string dbName, string login, string pwd, string tec, string sqliteDb)
        {
            SQLServer = sqlServer;
            DBName = dbName;
            Login = login;
            Pwd = pwd;
            Tec = tec;
            SqLiteDB = sqliteDb;
        }

        public string SQLServer { get; }

        public string DBName { get; }

        public string Login { get; }

        public string Pwd { get; }

        public string Tec { get; }

        public string SqLiteDB { get; }

        public string LicSrv { get; set; } = "";

        public string LicUid { get; set; } = "";

        public string LicPwd { get; set; } = "";
    }
}
