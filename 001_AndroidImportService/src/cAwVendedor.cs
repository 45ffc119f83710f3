/*
 * Marks locally stored SQLite documents as registered once SQL Server holds an identical copy.
 * VerificaRegistosIntegrar runs two passes, one over MovCliente and one over MovEnc. Each pass
 * reads the unflagged rows, looks up the same tipo/numero/ano key on the server, and compares the
 * Hash column. When the hashes match, it sets RegistoServer=1 on that document's rows across the
 * related SQLite tables inside one transaction. Both connections must already be open; the method
 * reuses one server command and one SQLite update command across both passes.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {
        #region BackGroundWorkers

#region SQL Server to PDA

        private System.ComponentModel.BackgroundWorker bgwLoadDB;
        #endregion

        #endregion

        #region Métodos Gerais

        #region Recuperação

        /// <summary>
        /// Rows with no server match or a different hash are left unflagged, so a later call checks
        /// them again. For example, a local Hash of abc against a server Hash of abc flags the
        /// document, while abd against abc does not.
        /// </summary>
        private void VerificaRegistosIntegrar(SqlConnection connSQL, SQLiteConnection connPDA)
        {
            SQLiteCommand cmdPDA = new SQLiteCommand();
            cmdPDA.Connection = connPDA;
            SqlCommand cmdServer = new SqlCommand();
            cmdServer.Connection = connSQL;

            SQLiteCommand cmdPDA2 = new SQLiteCommand();
            cmdPDA2.Connection = connPDA;
            // ifnull treats a NULL RegistoServer as 0, so rows that were never flagged are
            // included.
            cmdPDA2.CommandText = "Select tipo,Numero,Ano,Hash from MovCliente Where ifnull(RegistoServer,0)=0 ";
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmdPDA2);
            DataTable dt = new DataTable();
            // Fill loads every pending row before any update runs, so no SQLite reader is left
            // open while the same rows are changed.
            da.Fill(dt);
            foreach (DataRow dr in dt.Rows)
            {
                string tipo = dr["tipo"].ToString();
                // The query returns Numero and Hash, but the code reads numero and hash; DataTable
                // column lookup ignores case, so both names resolve.
                string numero = dr["numero"].ToString();
                string ano = dr["ano"].ToString();
                string hash = dr["hash"].ToString();
                // The same server command is reused for every row, so its old parameters are
                // removed before three new ones are added.
                cmdServer.Parameters.Clear();
                // The server copy of a MovCliente document is looked up in the server's MovCliente
                // table by the same three key values.
                cmdServer.CommandText = "Select Hash from MovCliente Where tipo=@tipo and numero=@numero and ano=@ano";
                cmdServer.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmdServer.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                cmdServer.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                // The reader is closed at the end of each iteration, because a SqlConnection
                // without multiple active result sets allows only one open reader at a time.
                var dtr = cmdServer.ExecuteReader();
                if (dtr.Read())
                {
                    // Equals is an ordinal, case-sensitive string comparison of the two hash
                    // texts.
                    if (dtr["Hash"].ToString().Equals(hash))
                    {
                        cmdPDA.Parameters.Clear();
                        cmdPDA.Parameters.Add("@tipo", DbType.String).Value = tipo;
                        cmdPDA.Parameters.Add("@numero", DbType.String).Value = numero;
                        cmdPDA.Parameters.Add("@ano", DbType.String).Value = ano;
                        // One transaction per document means that either every related table is
                        // flagged or, after a rollback, none are, and the document is retried on
                        // the next call.
                        SQLiteTransaction tr = connPDA.BeginTransaction();
                        try
                        {
                            // The command must be bound to the transaction before it executes on a
                            // connection that has an active transaction.
                            cmdPDA.Transaction = tr;
                            cmdPDA.CommandText = "Update MovCliente set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovBanco set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovCaixa set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovProdutoOutrosDados set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update DadosTransporte set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update HistoricoGuias set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update ImpostosMovTerceiro set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update ImpostosMovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update Tbc_Movimentos set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            // Atribui stores the document key in Tipo0, Num0 and Ano0, so its
                            // filter uses those columns and not Tipo, Numero and Ano.
                            cmdPDA.CommandText = "Update Atribui set RegistoServer=1 Where Tipo0=@tipo and Num0=@numero and Ano0=@ano";
                            cmdPDA.ExecuteNonQuery();
                            tr.Commit();
                        }
                        catch (Exception ex)
                        {
                            // After the rollback the loop moves on to the next document, and the
                            // exception is not passed to the caller.
                            tr.Rollback();
                        }
                    }
                }
                // Closing the reader here, outside the hash checks, frees the connection whether
                // or not a server row was found.
                dtr.Close();
            }
            // The first pass's command and adapter are replaced for the second pass; cmdPDA and
            // cmdServer are kept and reused.
            cmdPDA2.Dispose();
            da.Dispose();
            cmdPDA2 = new SQLiteCommand();
            cmdPDA2.Connection = connPDA;
            // The second pass works on MovEnc rows that have not been flagged yet.
            cmdPDA2.CommandText = "Select tipo,Numero,Ano,Hash from MovEnc Where ifnull(RegistoServer,0)=0";
            da = new SQLiteDataAdapter(cmdPDA2);
            dt = new DataTable();
            da.Fill(dt);
            foreach (DataRow dr in dt.Rows)
            {
                string tipo = dr["tipo"].ToString();
                string numero = dr["numero"].ToString();
                string ano = dr["ano"].ToString();
                string hash = dr["hash"].ToString();
                cmdServer.Parameters.Clear();
                // On the server, MovEnc documents are checked against MovProcessos, not a table
                // with the same name.
                cmdServer.CommandText = "Select Hash from MovProcessos Where tipo=@tipo and numero=@numero and ano=@ano";
                cmdServer.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmdServer.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                cmdServer.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                var dtr = cmdServer.ExecuteReader();
                if (dtr.Read())
                {
                    if (dtr["Hash"].ToString().Equals(hash))
                    {
                        cmdPDA.Parameters.Clear();
                        cmdPDA.Parameters.Add("@tipo", DbType.String).Value = tipo;
                        cmdPDA.Parameters.Add("@numero", DbType.String).Value = numero;
                        cmdPDA.Parameters.Add("@ano", DbType.String).Value = ano;
                        // In this pass the transaction also flags MovEnc and MovEncLin, along with
                        // every table updated in the first pass. A document key that matched in
                        // the first pass can be updated again here without harm.
                        SQLiteTransaction tr = connPDA.BeginTransaction();
                        try
                        {
                            cmdPDA.Transaction = tr;
                            // MovEnc is updated first; if any later update fails, the rollback
                            // also undoes this change.
                            cmdPDA.CommandText = "Update MovEnc set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovEncLin set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovCliente set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovBanco set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovCaixa set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update MovProdutoOutrosDados set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update DadosTransporte set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update HistoricoGuias set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update ImpostosMovTerceiro set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update ImpostosMovProduto set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update Tbc_Movimentos set RegistoServer=1 Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                            cmdPDA.ExecuteNonQuery();
                            cmdPDA.CommandText = "Update Atribui set RegistoServer=1 Where Tipo0=@tipo and Num0=@numero and Ano0=@ano";
                            cmdPDA.ExecuteNonQuery();
                            tr.Commit();
                        }
                        catch (Exception ex)
                        {
                            tr.Rollback();
                        }

                    }
                }
                // As in the first pass, this frees the server connection before the next row's
                // lookup.
                dtr.Close();
            }
            // Only the SQLite commands created here are disposed; the connections stay open and
            // remain the caller's to close.
            cmdPDA.Dispose();
            cmdPDA2.Dispose();
        }

        #endregion

        #endregion

    }
}
