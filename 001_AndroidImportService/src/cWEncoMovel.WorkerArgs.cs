/*
 * Declares part of a class with an empty public constructor and a private nested class that only
 * groups string settings, with no behaviour of its own.
 */
using System;
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

using System.Web.Script.Serialization;

using System.Net.Http;



using System.Data.Sql;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using SearchOption = System.IO.SearchOption;

using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ServiceModel;




namespace AndroidImportService {
    public partial class cWEncoMovel {

        public cWEncoMovel() {
        }

        /// <summary>
        /// Nested without an access modifier, so it is private and usable only inside the enclosing
        /// class; every field except one starts as an empty string.
        /// </summary>
        class bgwArgs_WEncoMovel_CriaDB {
            public String i_pp = "";
            public String i_ser = "";
            public String i_db = "";
            public String i_l = "";
            public String i_p = "";
            public String vendedor = "";
            public String cecnvendedor = "";
            /// <summary>
            /// Unlike the other fields, this one has no initializer, so it stays null until
            /// assigned; readers must handle null rather than an empty string.
            /// </summary>
            public String db_filename;
            public String connstrLite = "";
            public String devid = "";

            public String i_licsrv = "";
            public String i_liclogin = "";
            public String i_licpwd = "";

            public String appversion = "";
            public String androidversion = "";
        }
    }
}
