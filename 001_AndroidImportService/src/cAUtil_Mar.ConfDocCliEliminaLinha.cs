/*
 * Deletes one product line, and any line tied to it, from a document linked to a pre-invoice
 * conference record, all within a single SQL transaction. It reads the position document's type,
 * number and year from MovConferencia, then deletes the related line and the line itself from
 * MovProduto and three dependent tables. If the position document has no lines left afterwards, it
 * resets the conference record. One SqlCommand is reused throughout, so its parameters build up
 * and are cleared once before the main deletion. It returns "identificaneg:" plus the related
 * identifier on success, or "exp_" plus the error message after a rollback.
 */
using System;
using System.Linq;

using System.Xml.XPath;
using System.Xml.Xsl;

using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using System.Data;

namespace AndroidImportService {
    public partial class cAUtil_Mar {
        public string AUtil_ConfDocCli_EliminaLinha(string i_pp, string i_ser, string i_db, string i_l, string i_p, string util, string prefac_tipo, string prefac_numero, string prefac_ano, string identifica) {
            string result = "";
            // Any other value returns "exp_invalid" before a connection is opened.
            if (i_pp != "142536") {
                result = "exp_invalid";
                return result;
            }

            SqlConnection ligacao = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            SqlCommand sqlc = new SqlCommand();
            SqlTransaction myTrans = null;
            sqlc.Connection = ligacao;
            try {
                ligacao.Open();
                // Every statement below runs on this transaction, so the deletions and the reset
                // either all commit or all roll back.
                myTrans = ligacao.BeginTransaction();
                sqlc.Transaction = myTrans;

                string docTipo = "";
                string docNumero = "";
                string docAno = "";

                sqlc.CommandText = "Select Pos_Tipo, Pos_Numero, Pos_Ano from MovConferencia Where PreFac_Tipo=@PreFac_Tipo and PreFac_Numero=@PreFac_Numero and PreFac_Ano = @PreFac_Ano ";
                sqlc.Parameters.Add("@PreFac_Tipo", System.Data.SqlDbType.VarChar, 3).Value = prefac_tipo;
                sqlc.Parameters.Add("@PreFac_Numero", System.Data.SqlDbType.VarChar, 8).Value = prefac_numero;
                sqlc.Parameters.Add("@PreFac_Ano", System.Data.SqlDbType.VarChar, 4).Value = prefac_ano;
                SqlDataReader rs = sqlc.ExecuteReader();
                // Only the first matching row is used. If there is none, the three values stay
                // empty and the check below throws.
                if (rs.Read()) {
                    docTipo = rs["Pos_Tipo"].ToString();
                    docNumero = rs["Pos_Numero"].ToString();
                    docAno = rs["Pos_Ano"].ToString();
                }
                rs.Close();
                // The thrown message reaches the caller as, for example, "exp_Documento de
                // pré-fatura não encontrado!".
                if (docTipo.Length == 0 || docNumero.Length == 0 || docAno.Length == 0) {
                    throw new Exception("Documento de pré-fatura não encontrado!");
                }

                string identificaneg = "";

                // apaga o movimento de desconto, se tiver um
                sqlc.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                sqlc.CommandText = "Select Identifica from MovProduto Where IdentificaRelacionado=@Identifica";
                try {
                    // When no row has IdentificaRelacionado equal to identifica, ExecuteScalar
                    // returns null and ToString throws. The swallowed exception leaves
                    // identificaneg empty, so the related deletion is skipped.
                    identificaneg = sqlc.ExecuteScalar().ToString();
                } catch (Exception) {
                }
                // The related line is removed from the same four tables, keyed on the same
                // columns, as the line itself below.
                if (identificaneg.Trim().Length > 0) {
                    sqlc.Parameters["@Identifica"].Value = identificaneg;
                    sqlc.CommandText = "Delete from MovProduto Where Identifica=@Identifica";
                    sqlc.ExecuteNonQuery();
                    sqlc.CommandText = "Delete from ImpostosMovProduto Where Identifica = @Identifica";
                    sqlc.ExecuteNonQuery();
                    sqlc.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP = @Identifica";
                    sqlc.ExecuteNonQuery();
                    sqlc.CommandText = "Delete from MVO_Movimentos Where IdentificaGrupo = @Identifica";
                    sqlc.ExecuteNonQuery();
                }

                // apaga a factura pres.
                sqlc.Parameters.Clear();
                sqlc.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;
                sqlc.CommandText = "Delete from MovProduto Where Identifica=@Identifica";
                sqlc.ExecuteNonQuery();
                sqlc.CommandText = "Delete from ImpostosMovProduto Where Identifica = @Identifica";
                sqlc.ExecuteNonQuery();
                sqlc.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP = @Identifica";
                sqlc.ExecuteNonQuery();
                sqlc.CommandText = "Delete from MVO_Movimentos Where IdentificaGrupo = @Identifica";
                sqlc.ExecuteNonQuery();


                // With no related line this is just "identificaneg:".
                result = String.Format("identificaneg:{0}", identificaneg);
                int count = -1;
                sqlc.Parameters.Add("@Pos_Tipo", System.Data.SqlDbType.VarChar, 3).Value = docTipo;
                sqlc.Parameters.Add("@Pos_Numero", System.Data.SqlDbType.VarChar, 8).Value = docNumero;
                sqlc.Parameters.Add("@Pos_Ano", System.Data.SqlDbType.VarChar, 4).Value = docAno;
                sqlc.CommandText = "Select count(numregisto) from MovProduto with (nolock) Where Tipo=@Pos_Tipo and Numero=@Pos_Numero and Ano=@Pos_Ano";
                try {
                    // If the query or the conversion throws, count stays -1, which is not 0, so
                    // the reset is skipped but the deletions still commit.
                    count = MainMod.drint(sqlc.ExecuteScalar());
                } catch {
                }
                // The conference record is reset only when the position document has no MovProduto
                // rows left after the deletions.
                if (count == 0) {
                    sqlc.Parameters.Add("@PreFac_Tipo", System.Data.SqlDbType.VarChar, 3).Value = prefac_tipo;
                    sqlc.Parameters.Add("@PreFac_Numero", System.Data.SqlDbType.VarChar, 8).Value = prefac_numero;
                    sqlc.Parameters.Add("@PreFac_Ano", System.Data.SqlDbType.VarChar, 4).Value = prefac_ano;
                    sqlc.CommandText = "Update MovConferencia Set UtilizadorAutil='', Estado='P' " +
                        "Where PreFac_Tipo = @PreFac_Tipo and PreFac_Numero = @PreFac_Numero and PreFac_Ano = @PreFac_Ano";
                    sqlc.ExecuteNonQuery();
                }
                myTrans.Commit();
                // Setting this to null stops the finally block from rolling back a committed
                // transaction.
                myTrans = null;
            }
            catch (Exception ex) {
                // Even though this returns early, the finally block still runs, rolls back the
                // uncommitted transaction and releases the command and connection.
                result = String.Format("exp_{0}", ex.Message);
                return result;
            }
            finally {
                if (myTrans != null) {
                    myTrans.Rollback();
                    myTrans.Dispose();
                }
                sqlc.Dispose();
                if (ligacao.State == System.Data.ConnectionState.Open) {
                    ligacao.Close();
                }
                ligacao.Dispose();
            }
            return result;

        }
    }
}
