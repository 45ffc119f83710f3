/*
 * Moves QR-code collection records into SQL Server and tracks workstations through TempDB global
 * temporary tables named ##WEP followed by a workstation id. IntegraRecolhasOffline_QRecPoc copies
 * every row of a local SQLite RecolhaQR table into the server's RecolhaQR table inside one
 * transaction, skipping duplicates. The other three methods check whether one workstation table
 * exists, list all of them, or store a decoded QR string in one. Errors caught inside each
 * method's try block come back as strings beginning with exp_ instead of exceptions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    public class CQRecPoc
    {

        /// <summary>
        /// Returns an empty string once the copy commits. Each local row is read in NumRegisto
        /// order and inserted on the server with Integrou set to 0.
        /// </summary>
        public String IntegraRecolhasOffline_QRecPoc( string dbname, string i_ser, string i_l, string i_p)
        {
            string ret = "";
            // dbname is joined to the base folder with a backslash, so a value containing .. could
            // point outside it; the check below rejects that before either connection is opened.
            string filepath = string.Format("{0}\\{1}", MainMod.GetServerBasePath(), dbname);
            //estabelece ligação servidor, bd cliente
            SqlConnection ConnServ = new SqlConnection(MainMod.ConnStrManual(i_ser, "EuroPocConfig", i_l, i_p));
            SQLiteConnection ConnLite = new SQLiteConnection(MainMod.ConnStrDB(filepath));
            SqlTransaction MyTrans = null;
            try
            {
                // Example: base C:\srv and dbname ..\other.db resolve to C:\other.db, which is
                // outside C:\srv\, so the ArgumentException is caught below and returned as an
                // exp_ string.
                if (!IsInsideFolder(MainMod.GetServerBasePath(), filepath))
                    throw new ArgumentException("Nome de base de dados inválido: " + dbname);
                ConnServ.Open();
                ConnLite.Open();
                // The transaction makes the server inserts all-or-nothing: any error that is not a
                // duplicate rolls back every row inserted so far.
                MyTrans = ConnServ.BeginTransaction();
                //obtem informação das cobranças recebidas na BD local e envia para a BD servidor
                {
                    SQLiteCommand MyCommand = new SQLiteCommand();
                    MyCommand.Connection = ConnLite;
                    MyCommand.CommandText = "Select * from RecolhaQR order by NumRegisto";
                    SQLiteDataReader reader = MyCommand.ExecuteReader();
                    // insert data
                    SqlCommand MyCommand2 = new SqlCommand();
                    MyCommand2.Connection = ConnServ;
                    MyCommand2.Transaction = MyTrans;
                    MyCommand2.CommandText = "INSERT INTO RecolhaQR (NIFEmpresa, QRCode, NifEmitente, NifAdquirente, PaisAdquirente, TipoDoc, IDDoc, DataDoc, Integrou) " +
                                             "VALUES (@NIFEmpresa, @QRCode, @NifEmitente, @NifAdquirente, @PaisAdquirente, @TipoDoc, @IDDoc, @DataDoc, @Integrou) ";
                    // The parameters are declared once and reused; only their values change for
                    // each row read.
                    MyCommand2.Parameters.Add("@NIFEmpresa", SqlDbType.VarChar, 30);
                    MyCommand2.Parameters.Add("@QRCode", SqlDbType.Text);
                    MyCommand2.Parameters.Add("@NifEmitente", SqlDbType.VarChar, 30);
                    MyCommand2.Parameters.Add("@NifAdquirente", SqlDbType.VarChar, 30);
                    MyCommand2.Parameters.Add("@PaisAdquirente", SqlDbType.VarChar, 10);
                    MyCommand2.Parameters.Add("@TipoDoc", SqlDbType.VarChar, 2);
                    MyCommand2.Parameters.Add("@IDDoc", SqlDbType.VarChar, 40);
                    MyCommand2.Parameters.Add("@Integrou", SqlDbType.SmallInt);
                    MyCommand2.Parameters.Add("@DataDoc", SqlDbType.VarChar, 10);
                    

                    while (reader.Read())
                    {
                        //inserir registo
                        MyCommand2.Parameters["@NIFEmpresa"].Value = reader["NIFEmpresa"];
                        MyCommand2.Parameters["@QRCode"].Value = reader["QRCode"];
                        MyCommand2.Parameters["@NifEmitente"].Value = reader["NifEmitente"];
                        MyCommand2.Parameters["@NifAdquirente"].Value = reader["NifAdquirente"];
                        MyCommand2.Parameters["@PaisAdquirente"].Value = reader["PaisAdquirente"];
                        MyCommand2.Parameters["@TipoDoc"].Value = reader["TipoDoc"];
                        MyCommand2.Parameters["@IDDoc"].Value = reader["IDDoc"];
                        // Integrou is always written as 0, whatever value the local row holds.
                        MyCommand2.Parameters["@Integrou"].Value = 0;
                        MyCommand2.Parameters["@DataDoc"].Value = reader["DataDoc"];
                        try
                        {
                            MyCommand2.ExecuteNonQuery();
                        }
                        catch (Exception exj)
                        {
                            // A duplicate-key error skips that row and lets the loop continue. Any
                            // other error leaves the loop and reaches the rollback in the outer
                            // catch.
                            if (!exj.Message.ToLower().Contains("duplicate"))
                                throw exj;
                        }
                    }

                    // The commit happens only after every local row has been processed. The local
                    // SQLite rows are not removed or changed here.
                    MyTrans.Commit();
                    MyCommand2.Dispose();
                    MyCommand.Dispose();
                    reader.Close();
                    reader.Dispose();
                }

            }
            catch (Exception exp)
            {
                // MyTrans is still null when the failure happens before BeginTransaction, such as
                // an invalid path or an open that fails, so there is nothing to roll back.
                if (MyTrans != null)
                    MyTrans.Rollback();
                ret = string.Format("exp_{0}", exp.Message);
            }
            finally
            {
                // Both connections are closed and disposed whether the copy succeeded or failed.
                ConnServ.Close();
                ConnLite.Close();

                ConnServ.Dispose();
                ConnLite.Dispose();
            }


            return ret;
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and the base is given a trailing separator
        /// so that C:\srv does not match C:\srv2\a.db. The path must be strictly longer than the
        /// base, so the base folder itself is rejected. Case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(string.Format("{0}\\", baseFolder));
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decodes the Base64 UTF-8 QR payload and writes it to the workstation's ##WEP table only
        /// when that table is empty. It returns an empty string both when it inserts and when a row
        /// is already there.
        /// </summary>
        public string RegistaRecolha_QRecPoc(string i_ser, string i_l, string i_p, string i_posto, string qr_data)
        {
            string retVal = "";
            SqlConnection Conn = null;
            try
            {
                //converter QR Code para string

                byte[] qrbtstr = Convert.FromBase64String(qr_data);
                // Invalid Base64 throws a FormatException, which the catch below turns into an
                // exp_ string.
                string qr_str = Encoding.UTF8.GetString(qrbtstr);
                //Posto de trabalho
                string tb_posto = String.Format("[##WEP{0}]", (i_posto ?? "").Replace("]", "]]"));

                //Gravar para a tabela de recolha
                Conn = new SqlConnection();
                Conn.ConnectionString = MainMod.ConnStrManual(i_ser, "TempDB", i_l, i_p);
                Conn.Open();
                // If the workstation's table does not exist, this query fails and the error comes
                // back as an exp_ string.
                int dbcount = MainMod.drint((new SqlCommand()
                {
                    Connection = Conn,
                    CommandText = String.Format("Select count(*) from {0} with(nolock) ", tb_posto)
                }).ExecuteScalar());

                // A pending row is left untouched, so this method keeps at most one QR code in the
                // table at a time.
                if (dbcount <= 0)
                {
                    SqlCommand MyCommand = new SqlCommand();
                    MyCommand.CommandText = String.Format("INSERT INTO {0} (QRCode) VALUES (@QRCode)", tb_posto);
                    MyCommand.Parameters.Add("@QRCode", SqlDbType.VarChar, 1700).Value = qr_str;
                    MyCommand.Connection = Conn;
                    MyCommand.ExecuteNonQuery();
                } 
            }
            catch (Exception exp)
            {
                // A violation of a unique index is reported with a fixed message meaning the code
                // has already been collected. Every other error passes its own message through.
                if (exp.Message.StartsWith("Cannot insert duplicate key row"))
                {
                    retVal = "exp_Este código já foi recolhido!";
                }
                else
                {
                    retVal = string.Format("exp_{0}", exp.Message);
                }
            }
            finally
            {
                // Closed on success and on failure alike (a missing workstation table or a failed insert).
                if (Conn != null)
                {
                    Conn.Close();
                    Conn.Dispose();
                }
            }
            return retVal;
        }
        
        /// <summary>
        /// Returns an empty string when TempDB's sysobjects holds a name matching ##WEP plus the
        /// posto id. The id is used as a LIKE pattern, so % or _ in it act as wildcards.
        /// </summary>
        public string CheckPostoOnline_QRecPoc(string i_ser, string i_l, string i_p, string i_posto)
        {
            string retVal = "";
            try
            {
                SqlConnection Conn = new SqlConnection();
                Conn.ConnectionString = MainMod.ConnStrManual(i_ser, "TempDB", i_l, i_p);
                Conn.Open();
                SqlCommand MyCommand2= new SqlCommand();
                MyCommand2.CommandText = "Select name from Sysobjects With (NoLock)  Where name like @NomePosto ";
                MyCommand2.Parameters.Add("@NomePosto", SqlDbType.VarChar, 256).Value = String.Format("##WEP{0}", i_posto);
                MyCommand2.Connection = Conn;
                DataTable postosOnline = new DataTable();
                SqlDataAdapter Adapter = new SqlDataAdapter(MyCommand2);
                Adapter.Fill(postosOnline);
                Conn.Close();
                Conn.Dispose();
                // No matching table means the workstation is reported as not connected.
                if (postosOnline.Rows.Count == 0)
                {
                    retVal = string.Format("exp_O posto ({0}) não se encontra ligado!", i_posto);
                }
            }
            catch (Exception exp)
            {
                retVal = string.Format("exp_{0}", exp.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Lists every TempDB object whose name starts with ##WEP, joins the names with semicolons
        /// and returns them as Base64 UTF-8 text. Example: tables ##WEP01 and ##WEP2 give
        /// ##WEP01;##WEP2 before encoding. The names keep their ##WEP prefix.
        /// </summary>
        public String GetPostosOnline_QRecPoc(string i_ser, string i_l, string i_p)
        {
            string retVal = "";
            try
            {
                SqlConnection Conn = new SqlConnection();
                Conn.ConnectionString = MainMod.ConnStrManual(i_ser, "TempDB", i_l, i_p);
                Conn.Open();
                SqlCommand MyCommand2 = new SqlCommand();
                MyCommand2.CommandText = String.Format("Select name from Sysobjects with (nolock) Where name like '##WEP%' order by name "
                    );//usa like pois nao se sabe se posto é numerico, ex: 01, 02, 2
                MyCommand2.Connection = Conn;
                DataTable postosOnline = new DataTable();
                SqlDataAdapter Adapter = new SqlDataAdapter(MyCommand2);
                Adapter.Fill(postosOnline);
                Conn.Close();
                Conn.Dispose();
                StringBuilder sb = new StringBuilder();
                foreach (DataRow dr in postosOnline.Rows)
                {
                    // The separator goes before every name except the first, so the list has no
                    // leading or trailing semicolon.
                    if (sb.Length > 0)
                        sb.Append(";");
                    string pname = dr["name"].ToString();
                    sb.Append(pname);
                }
                // An empty list is returned as an exp_ message, not as an empty Base64 string.
                if (sb.Length > 0)
                {
                    byte[] txtbyt = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    retVal = Convert.ToBase64String(txtbyt);
                }
                else
                {
                    retVal = "exp_Não existem postos configurados para Recolha de QRCode's com Login Efectuado!";
                }
            }
            catch (Exception exp)
            {
                retVal = string.Format("exp_{0}", exp.Message);
            }
            return retVal;
        }
    }
}
