/*
 * Reconciles records still pending in the local SQLite database with the SQL Server database. It
 * covers document headers in MovEnc not yet flagged as registered, and receipts in Recibos not yet
 * sent. Each pending row's key is looked up on the server, and the local row is marked done only
 * when the server's Hash equals the local Hash. Each pass loads all pending rows into a DataTable
 * first, then reuses one SqlCommand for lookups and one SQLite command for updates. Rows with no
 * server match or a differing hash stay pending for a later run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        private void VerificaRegistosIntegrar(SqlConnection connSQL, SQLiteConnection connPDA)
        {
            SQLiteCommand cmdSQLitePDA = new SQLiteCommand();
            cmdSQLitePDA.Connection = connPDA;

            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = connSQL;

            SQLiteCommand cmdQuery = new SQLiteCommand();
            cmdQuery.Connection = connPDA;
            // ifnull makes rows whose RegistoServer was never set (NULL) count as pending, the
            // same as 0.
            cmdQuery.CommandText = "Select tipo,Numero,Ano,Hash from MovEnc Where ifnull(RegistoServer,0)=0";
            SQLiteDataAdapter sqlDa = new SQLiteDataAdapter(cmdQuery);
            DataTable dtbRegistos = new DataTable();
            // All pending rows are loaded before any update runs, so the loop's updates never
            // touch a table that is still being read.
            sqlDa.Fill(dtbRegistos);

            string tipo;
            string numero;
            string ano;
            string hash;
            foreach (DataRow drwRegisto in dtbRegistos.Rows)
            {
                tipo = drwRegisto["tipo"].ToString();
                numero = drwRegisto["numero"].ToString();
                ano = drwRegisto["ano"].ToString();
                hash = drwRegisto["hash"].ToString();

                
                // Both commands are reused for every row, so the parameters must be cleared first;
                // otherwise Add would append duplicate names.
                cmdSql.Parameters.Clear();
                cmdSql.CommandText = "Select Hash from MovProcessos Where tipo=@tipo and numero=@numero and ano=@ano";
                cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmdSql.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                cmdSql.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                SqlDataReader rdr = cmdSql.ExecuteReader();
                // Only the first server row is checked; if the key is absent, nothing changes
                // locally.
                if (rdr.Read())
                {
                    // This is an exact, case-sensitive string comparison, so "ab" against "AB"
                    // leaves the row pending.
                    if (rdr["Hash"].ToString().Equals(hash))
                    {
                        cmdSQLitePDA.Parameters.Clear();
                        cmdSQLitePDA.Parameters.Add("@tipo", DbType.String).Value = tipo;
                        cmdSQLitePDA.Parameters.Add("@numero", DbType.String).Value = numero; ;
                        cmdSQLitePDA.Parameters.Add("@ano", DbType.String).Value = ano;
                        cmdSQLitePDA.CommandText = "Update MovEnc set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                        cmdSQLitePDA.ExecuteNonQuery();
                        // The header's lines reuse the same three parameters, so the header and
                        // its lines are flagged together.
                        cmdSQLitePDA.CommandText = "Update MovEncLin set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                        cmdSQLitePDA.ExecuteNonQuery();
                    }
                }
                // The reader must be closed before the next ExecuteReader on the same connection.
                rdr.Close();
            }


            //Verifica Recibos
            cmdQuery.Dispose();
            cmdQuery = new SQLiteCommand();
            cmdQuery.Connection = connPDA;
            // 'N' marks an unsent receipt; a matching receipt is switched to 'S' further down.
            cmdQuery.CommandText = "Select tipo,Numero,Data,Hash from Recibos Where EnviadoSQL='N'";
            sqlDa.Dispose();
            sqlDa = new SQLiteDataAdapter(cmdQuery);
            dtbRegistos = new DataTable();
            sqlDa.Fill(dtbRegistos);
            string data = "";
            foreach (DataRow drwRegisto in dtbRegistos.Rows)
            {
                tipo = drwRegisto["tipo"].ToString();
                numero = drwRegisto["numero"].ToString();
                data = drwRegisto["data"].ToString();
                hash = drwRegisto["hash"].ToString();

                cmdSql.Parameters.Clear();
                // The server names its key columns differently (rectipo, recnumero, recdata) but
                // receives the same values.
                cmdSql.CommandText = "Select Hash from PDA_Recibos Where rectipo=@tipo and recnumero=@numero and recdata=@data";
                cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmdSql.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                // Data travels as its DataRow string form, so it matches only if the server stores
                // the same text.
                cmdSql.Parameters.Add("@data", SqlDbType.VarChar).Value = data;
                SqlDataReader rdr = cmdSql.ExecuteReader();
                if (rdr.Read())
                {
                    if (rdr["Hash"].ToString().Equals(hash))
                    {
                        cmdSQLitePDA.Parameters.Clear();
                        cmdSQLitePDA.Parameters.Add("@tipo", DbType.String).Value = tipo;
                        cmdSQLitePDA.Parameters.Add("@numero", DbType.String).Value = numero; ;
                        cmdSQLitePDA.Parameters.Add("@data", DbType.String).Value = data;
                        cmdSQLitePDA.CommandText = "Update Recibos set EnviadoSQL='S' Where Tipo=@tipo and Numero=@numero and data=@data";
                        cmdSQLitePDA.ExecuteNonQuery();
                    }
                }
                rdr.Close();
            }


            sqlDa.Dispose();
            cmdQuery.Dispose();
            cmdSQLitePDA.Dispose();
            cmdSql.Dispose();
        }



    }
}
