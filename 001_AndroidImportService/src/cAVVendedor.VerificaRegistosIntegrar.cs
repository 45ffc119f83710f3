/*
 * Reconciles a device SQLite database with a SQL Server database by marking device documents that
 * the server already holds unchanged. Each device document still unflagged is looked up on the
 * server by tipo, numero and ano, and its Hash is compared with the server's. When the two match,
 * RegistoServer is set to 1 on that document's rows in several related SQLite tables, inside one
 * transaction. The work runs in two passes, first over MovCliente documents and then over MovEnc
 * documents. The server is only read; every write goes to the device database.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web;


namespace AndroidImportService
{
    public partial class cAVVendedor
    {
        /// <summary>
        /// Documents with no server row, or with a different hash, are left unflagged, so a later
        /// call sees them again. A failure while flagging one document rolls back only that
        /// document and the loop moves on. Errors from the server lookup are not caught and end the
        /// whole call.
        /// </summary>
        private void VerificaRegistosIntegrar(SqlConnection connSQL, SQLiteConnection connPDA)
        {
            // One command serves every update in both passes. Its parameters are rebuilt for each
            // document, and only CommandText changes from table to table.
            SQLiteCommand sqlcmd = new SQLiteCommand();
            sqlcmd.Connection = connPDA;

            SqlCommand cmdSQLIntegrar = new SqlCommand();
            cmdSQLIntegrar.Connection = connSQL;
            // The timeout applies to each server lookup, which runs once per pending device
            // document.
            cmdSQLIntegrar.CommandTimeout = MainMod.cmdTimeout;

            SQLiteCommand cmdSQLIntegrarPDA = new SQLiteCommand();
            cmdSQLIntegrarPDA.Connection = connPDA;
            // ifnull makes a NULL RegistoServer count as 0, so rows that were never flagged are
            // included.
            cmdSQLIntegrarPDA.CommandText = "Select tipo,Numero,Ano,Hash from MovCliente Where ifnull(RegistoServer,0)=0 ";
            SQLiteDataAdapter daIntegrarPDA = new SQLiteDataAdapter(cmdSQLIntegrarPDA);
            DataTable dtIntegrarPDA = new DataTable();
            // Fill reads every pending row and ends its read before the loop starts. Because of
            // that, no reader is left open on connPDA while the transactions below run.
            daIntegrarPDA.Fill(dtIntegrarPDA);
            foreach (DataRow rowIntegrarPDA in dtIntegrarPDA.Rows)
            {
                String TipoIntegrar = rowIntegrarPDA["tipo"].ToString();
                // DataRow lookup by name falls back to a case-insensitive match, so "numero" finds
                // the selected column Numero.
                String NumIntegrar = rowIntegrarPDA["numero"].ToString();
                String AnoIntegrar = rowIntegrarPDA["ano"].ToString();
                String HashIntegrar = rowIntegrarPDA["hash"].ToString();

                // The same server command is reused for every row, so its old parameters must be
                // cleared before the three are added again.
                cmdSQLIntegrar.Parameters.Clear();
                cmdSQLIntegrar.CommandText = "Select Hash from MovCliente Where tipo=@tipo and numero=@numero and ano=@ano";
                cmdSQLIntegrar.Parameters.Add("@tipo", SqlDbType.VarChar).Value = TipoIntegrar;
                cmdSQLIntegrar.Parameters.Add("@numero", SqlDbType.VarChar).Value = NumIntegrar;
                cmdSQLIntegrar.Parameters.Add("@ano", SqlDbType.VarChar).Value = AnoIntegrar;
                // This reader stays open on connSQL until it is closed below, which must happen
                // before the next ExecuteReader on the same command.
                SqlDataReader readerIntegrar = cmdSQLIntegrar.ExecuteReader();
                // Only the first server row is compared. If there is none, the document is not on
                // the server yet and stays pending.
                if (readerIntegrar.Read())
                {
                    // The comparison is an exact, case-sensitive string match of the two hash
                    // texts.
                    if (readerIntegrar["Hash"].ToString().Equals(HashIntegrar) == true)
                    {
                        sqlcmd.Parameters.Clear();
                        sqlcmd.Parameters.Add("@tipo", DbType.String).Value = TipoIntegrar;
                        sqlcmd.Parameters.Add("@numero", DbType.String).Value = NumIntegrar;
                        sqlcmd.Parameters.Add("@ano", DbType.String).Value = AnoIntegrar;

                        // One transaction per document makes all related tables flip to 1
                        // together, or none of them.
                        SQLiteTransaction myTrans = connPDA.BeginTransaction();
                        try
                        {
                            sqlcmd.Transaction = myTrans;

                            // Every update uses the same three-part key. A table with no rows for
                            // the document simply updates zero rows and raises no error.
                            sqlcmd.CommandText = "Update MovCliente set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovBanco set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovCaixa set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovProdutoOutrosDados set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update DadosTransporte set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update HistoricoGuias set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            //Impostos de Cliente
                            sqlcmd.CommandText = "Update ImpostosMovTerceiro set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            //Impostos da Linha de documento
                            sqlcmd.CommandText = "Update ImpostosMovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update Tbc_Movimentos set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            // Atribui keys its rows by Tipo0, Num0 and Ano0, so the same
                            // parameters are bound against those columns.
                            sqlcmd.CommandText = "Update Atribui set RegistoServer=1 Where Tipo0=@tipo and Num0=@numero and Ano0=@ano";
                            sqlcmd.ExecuteNonQuery();

                            // The commit happens only after all eleven updates have succeeded.
                            myTrans.Commit();

                        }
                        catch (Exception)
                        {
                            // The exception is swallowed after rollback, so every flag for this
                            // document stays 0 and it is retried on the next call.
                            myTrans.Rollback();
                        }
                    }
                }
                // The reader is closed whether or not a row was found or the hashes matched. This
                // frees the connection for the next lookup.
                readerIntegrar.Close();

            }
            // The first adapter is disposed before its variable is reused for the second pass.
            daIntegrarPDA.Dispose();


            // The second pass repeats the same lookup, compare and flag steps for documents
            // pending in MovEnc.
            cmdSQLIntegrarPDA = new SQLiteCommand();
            cmdSQLIntegrarPDA.Connection = connPDA;
            cmdSQLIntegrarPDA.CommandText = "Select tipo,Numero,Ano,Hash from MovEnc Where ifnull(RegistoServer,0)=0";
            daIntegrarPDA = new SQLiteDataAdapter(cmdSQLIntegrarPDA);
            dtIntegrarPDA = new DataTable();
            daIntegrarPDA.Fill(dtIntegrarPDA);
            foreach (DataRow rowIntegrarPDA in dtIntegrarPDA.Rows)
            {
                String TipoIntegrar = rowIntegrarPDA["tipo"].ToString();
                String NumIntegrar = rowIntegrarPDA["numero"].ToString();
                String AnoIntegrar = rowIntegrarPDA["ano"].ToString();
                String HashIntegrar = rowIntegrarPDA["hash"].ToString();

                cmdSQLIntegrar.Parameters.Clear();
                cmdSQLIntegrar.CommandText = "Select Hash from MovEnc Where tipo=@tipo and numero=@numero and ano=@ano";
                cmdSQLIntegrar.Parameters.Add("@tipo", SqlDbType.VarChar).Value = TipoIntegrar;
                cmdSQLIntegrar.Parameters.Add("@numero", SqlDbType.VarChar).Value = NumIntegrar;
                cmdSQLIntegrar.Parameters.Add("@ano", SqlDbType.VarChar).Value = AnoIntegrar;
                SqlDataReader readerIntegrar = cmdSQLIntegrar.ExecuteReader();
                if (readerIntegrar.Read())
                {
                    // As in the first pass, only an identical hash string leads to flagging.
                    if (readerIntegrar["Hash"].ToString().Equals(HashIntegrar) == true)
                    {

                        // The device command is reused again, so its parameters from the previous
                        // document are cleared first.
                        sqlcmd.Parameters.Clear();
                        sqlcmd.Parameters.Add("@tipo", DbType.String).Value = TipoIntegrar;
                        sqlcmd.Parameters.Add("@numero", DbType.String).Value = NumIntegrar;
                        sqlcmd.Parameters.Add("@ano", DbType.String).Value = AnoIntegrar;

                        // A separate transaction is opened for each MovEnc document, so a failure
                        // affects only that document.
                        SQLiteTransaction myTrans = connPDA.BeginTransaction();
                        try
                        {
                            sqlcmd.Transaction = myTrans;

                            // Besides the tables flagged in the first pass, this pass also flags
                            // MovEnc and its lines in MovEncLin.
                            sqlcmd.CommandText = "Update MovEnc set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovEncLin set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            // MovCliente rows sharing this key are flagged here too. If the first
                            // pass already set them to 1, this update changes nothing visible.
                            sqlcmd.CommandText = "Update MovCliente set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovBanco set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovCaixa set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update MovProdutoOutrosDados set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update DadosTransporte set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update HistoricoGuias set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            //Impostos de Cliente
                            sqlcmd.CommandText = "Update ImpostosMovTerceiro set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            //Impostos da Linha de documento
                            sqlcmd.CommandText = "Update ImpostosMovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update Tbc_Movimentos set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            sqlcmd.ExecuteNonQuery();

                            sqlcmd.CommandText = "Update Atribui set RegistoServer=1 Where Tipo0=@tipo and Num0=@numero and Ano0=@ano";
                            sqlcmd.ExecuteNonQuery();

                            myTrans.Commit();

                        }
                        catch (Exception)
                        {
                            // Rollback leaves this document's flags at 0, and the loop continues
                            // with the next MovEnc row.
                            myTrans.Rollback();
                        }
                    }
                }
                readerIntegrar.Close();
            }
            // Only the device-side adapter and commands are disposed here. Neither connection is
            // closed, so both stay with the caller.
            daIntegrarPDA.Dispose();
            sqlcmd.Dispose();
            cmdSQLIntegrarPDA.Dispose();
        }
    }
}
