/*
 * Loads a file that the device uploaded into the server base folder, then deletes it and hands its
 * bytes to DeviceToSQL for the merge into the client database. Before the file is opened, the
 * requested name is resolved and rejected unless it lies inside that folder.
 * VerificaRegistosIntegrar compares each document held in the device SQLite database with
 * Vet_movcliente in SQL Server. Where a document was already integrated with the same Hash, it
 * removes that document's MovCliente and MovProduto rows from the device. Both connections must
 * already be open.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows.Forms;

using HtmlAgilityPack;


using System.ServiceModel;
using System.ServiceModel.Description;

using System.Data.SqlTypes;
using System.Data.Common;


using System.Xml.Serialization;


using System.Net.Http;
using System.ServiceModel.Channels;
using AndroidImportService;

namespace AndroidImportService
{
    public partial class cMobilVet
    {

        /// <SUMARY>
        /// Método que lê o ficheiro enviado pelo Android e apaga-o. 
        /// De seguida executa método que faz o merge na BD do cliente dos documentos enviados e do inventario enviado
        /// </SUMARY>
        /// <RETURNS>string</RETURNS>
        public string DeviceToSQL_new(int pp,
                                    string Vendedor,
                                    string s, string db, string u, string p,
                                    string db_filename,
                                    string licSrv, string licUid, string licPwd)
        {
            string basePath = MainMod.GetServerBasePath();
            string fullPath_ficheiro_enviado = string.Format("{0}\\{1}", basePath, db_filename);
            string result = "";

            // The base is normalised to end with a separator so that a sibling folder whose name
            // merely begins with the same text cannot pass the prefix test.
            string fullBase = Path.GetFullPath(string.Format("{0}\\", basePath));
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullFile = Path.GetFullPath(fullPath_ficheiro_enviado);
            // The file must resolve strictly below the base. For example, a name of "..\x.db"
            // resolves to the parent folder and fails the prefix test. An empty name resolves to
            // the base itself and fails the length test.
            if (fullFile.Length <= fullBase.Length ||
                !fullFile.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid file name.", "db_filename");
            }


            // The whole file is read into memory so that it can be removed from disk before the
            // merge starts.
            FileStream reader = File.Open(fullPath_ficheiro_enviado, FileMode.Open);
            Byte[] binary = new Byte[reader.Length];
            reader.Read(binary, 0, (int)reader.Length);
            reader.Close();
            // The upload is deleted before DeviceToSQL runs, so the merge works only from the
            // in-memory bytes.
            System.IO.File.Delete(fullPath_ficheiro_enviado);

            result = DeviceToSQL(pp, Vendedor, s, db, u, p, db_filename, binary, licSrv, licUid, licPwd);

            return result;
        }


        /// <SUMARY>
        /// se encomendas jà integradas, elimina-as do Android
        /// </SUMARY>
        /// <RETURNS>void</RETURNS>
        private void VerificaRegistosIntegrar(SqlConnection connSQL, SQLiteConnection connPDA)
        {
            
            SQLiteCommand SqlCommand = new SQLiteCommand();
            SqlCommand.Connection = connPDA;

            SqlCommand Command_V = new SqlCommand();
            Command_V.Connection = connSQL;

            SQLiteCommand Command_A = new SQLiteCommand();
            Command_A.Connection = connPDA;

            // Every device document is copied into a disconnected DataTable first, so the deletes
            // below do not disturb the loop over its rows.
            Command_A.CommandText = "Select Tipo,Numero,Ano,Hash from MovCliente ";
            SQLiteDataAdapter daMovCliente = new SQLiteDataAdapter(Command_A);
            DataTable dtMovCliente = new DataTable();
            daMovCliente.Fill(dtMovCliente);
            foreach (DataRow drA in dtMovCliente.Rows)
            {
                String _Tipo = drA["Tipo"].ToString();
                String _Numero = drA["Numero"].ToString();
                String _Ano = drA["Ano"].ToString();
                String _Hash = drA["Hash"].ToString();

                //verificar se encomenda já foi integrada
                Command_V.Parameters.Clear();
                // The same command is reused for each row, which is why its parameters are cleared
                // first.
                Command_V.CommandText = "Select Hash from Vet_movcliente Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                Command_V.Parameters.Add("@tipo", SqlDbType.VarChar).Value = _Tipo;
                Command_V.Parameters.Add("@numero", SqlDbType.VarChar).Value = _Numero;
                Command_V.Parameters.Add("@ano", SqlDbType.VarChar).Value = _Ano;
                SqlDataReader Dr_V = Command_V.ExecuteReader();
                if (Dr_V.Read())
                {
                    // Deletion happens only when the stored Hash matches exactly. A device
                    // document that changed after integration, or one with no server row, stays on
                    // the device.
                    if (Dr_V["Hash"].ToString().Equals(_Hash))
                    {
                        //apagar encomenda já integrada no Android
                        SqlCommand.Parameters.Clear();
                        SqlCommand.Parameters.Add("@tipo", System.Data.DbType.String).Value = _Tipo;
                        SqlCommand.Parameters.Add("@numero", System.Data.DbType.String).Value = _Numero;
                        SqlCommand.Parameters.Add("@ano", System.Data.DbType.String).Value = _Ano;

                        // The header and its product lines are removed together. If either delete
                        // throws, both are rolled back, the error is swallowed and the loop moves
                        // to the next document.
                        var transaction1 = connPDA.BeginTransaction();
                        try
                        {
                            SqlCommand.Transaction = transaction1;
                            SqlCommand.CommandText = "Delete from Movcliente Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            SqlCommand.ExecuteNonQuery();
                            SqlCommand.CommandText = "Delete from MovProduto Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            SqlCommand.ExecuteNonQuery();

                            transaction1.Commit(); 
                        }
                        catch (Exception)
                        {
                            transaction1.Rollback();
                        }
                        transaction1.Dispose();
                    }
                }
                // The reader is closed on each pass because the next ExecuteReader on the same
                // SqlConnection cannot start while a reader is still open.
                Dr_V.Close(); 
            }
            daMovCliente.Dispose();
            SqlCommand.Dispose();
            Command_A.Dispose();
        }

    }
}
