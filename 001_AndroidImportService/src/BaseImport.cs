/*
 * Declares two plain data holders with public fields and default values. InfoAddPregos carries two
 * strings, and bgwArgs_AWVendedor_CriaDB bundles connection, user, device, licence, image and
 * service settings into one argument object.
 */
using System.Data.SQLite;

namespace AndroidImportService
{
    public class InfoAddPregos
    {
        public string vendedor_desc = "";
        public string empresa_codigo = "";
    }

    class bgwArgs_AWVendedor_CriaDB
    {
        /// <summary>
        /// db_filename is the only field without an initializer, so it starts as null while every
        /// other string field starts empty.
        /// </summary>
        public string db_filename;
        public string i_pp = "";
        public string i_ser = "";
        public string i_db = "";
        public string i_l = "";
        public string i_p = "";

        public string utilizador = "";
        public string deviceid = "";
        public string connstrLite = "";
        public string dbvendasfilename = "";

        public int img = 0;
        public int imgSize = 120;
        public int ftSize = 1;

        public int servicos = 0;

        public string maquina = "";
        public string licsrv = "";
        public string licuid = "";
        public string licpwd = "";
    }
}
