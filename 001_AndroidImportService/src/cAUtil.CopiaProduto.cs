/*
 * Copies the product whose code is given from the SQL Server Produtos table, together with the VAT
 * data of its sales tax code, into the Produto table of a SQLite database. A parameterised select
 * is read row by row, and each row fills a prepared SQLite insert whose parameters are declared
 * once and overwritten per row. Photos larger than 50000 bytes are scaled to 320 by 320 before
 * being stored. Success returns an empty string and leaves both connections open; any exception
 * returns a message and also closes and disposes both connections, so the caller must not reuse
 * them after a non-empty result.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.Drawing;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region CopiaProdutoAUtil
        /// <summary>
        /// Both connections must already be open, since the reader and the insert run on them
        /// directly; Produto is the product code matched exactly against Produtos.Codigo.
        /// </summary>
        private String CopiaProdutoAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, String Produto)
        {
            StringBuilder sqlStrSql = new StringBuilder();
            SqlCommand sqlCmd = new SqlCommand();
            StringBuilder sqlStrSQLite = new StringBuilder();
            SQLiteCommand cmdSQLite = new SQLiteCommand();

            // The left outer join keeps a product that has no matching TabIva row, in which case
            // Incluido and Taxa come back as DBNull and are handed as such to MainMod.drint and
            // MainMod.drdecimal.
            sqlStrSql.Append(" Select Produtos.Foto,Produtos.Observa, Produtos.Codigo,Produtos.Descricao, Produtos.DescricaoAgeMar,Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4, ");
            sqlStrSql.Append(" Produtos.PrecoVenda5, Produtos.PrecoVenda6, Produtos.PrecoVenda7, Produtos.Lote, Produtos.Referencia, TabIva.Incluido, TabIva.Taxa, Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, Produtos.UnidadeVenda ");
            sqlStrSql.Append(", Produtos.UltPrecoCompra, Produtos.UltPrecoCusto, Produtos.PrecoMedioCusto ");
            sqlStrSql.Append(" From Produtos with (nolock)  Left outer join TabIva on TabIva.Codigo=Produtos.IvaTabVenda  where Produtos.Codigo=@Produto ");
            sqlCmd.Connection = connSQL;
            // The code travels as a VarChar(15) parameter, so it is never spliced into the SQL
            // text.
            sqlCmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            sqlCmd.CommandText = sqlStrSql.ToString();

            cmdSQLite.Connection = connSQLite;
            // Parameters are declared once with their types here and only their values change
            // inside the read loop, so the same insert command serves every row.
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Codigo", DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", DbType.String);
            cmdSQLite.Parameters.Add("@DescricaoAgeMar", DbType.String);
            cmdSQLite.Parameters.Add("@PrecoVenda1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda4", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda5", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda6", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda7", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Lote", DbType.Int32);
            cmdSQLite.Parameters.Add("@Referencia", DbType.String);
            cmdSQLite.Parameters.Add("@IvaIncluido", DbType.Int32);
            cmdSQLite.Parameters.Add("@TaxaIva", DbType.Decimal);
            cmdSQLite.Parameters.Add("@UnidadeVenda", DbType.String);
            cmdSQLite.Parameters.Add("@FormulaLote", DbType.Int32);
            cmdSQLite.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
            cmdSQLite.Parameters.Add("@Foto", DbType.Object);
            cmdSQLite.Parameters.Add("@Observa", DbType.String);
            cmdSQLite.Parameters.Add("@UltPrecoCompra", DbType.Decimal);
            cmdSQLite.Parameters.Add("@UltPrecoCusto", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoMedioCusto", DbType.Decimal);

            // Parameters are bound by name, so the column list and the values list must name the
            // same fields, while the order of the Add calls above does not matter.
            sqlStrSQLite.Append("Insert Into Produto (");
            sqlStrSQLite.Append(" Codigo, Descricao,DescricaoAgeMar, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, UnidadeVenda, Lote, Referencia, IvaIncluido, TaxaIva, FormulaLote, ControlaDataValidade_Fabrico, Foto, Observa, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto");
            sqlStrSQLite.Append(") Values (");
            sqlStrSQLite.Append(" @Codigo, @Descricao,@DescricaoAgeMar, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @UnidadeVenda, @Lote, @Referencia, @IvaIncluido, @TaxaIva, @FormulaLote, @ControlaDataValidade_Fabrico, @Foto, @Observa, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto ");
            sqlStrSQLite.Append(")");
            cmdSQLite.CommandText = sqlStrSQLite.ToString();
            try
            {

                // If no product matches, the loop body never runs and the method still returns an
                // empty string; if the insert fails for a row, for example on a key clash in
                // Produto, the exception jumps to the catch below.
                SqlDataReader drdSQL = sqlCmd.ExecuteReader();
                while (drdSQL.Read())
                {
                    // DBNull.ToString() gives an empty string, so a null text column here is
                    // stored as "" rather than as null.
                    cmdSQLite.Parameters["@Codigo"].Value = drdSQL["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = drdSQL["Descricao"].ToString();
                    cmdSQLite.Parameters["@DescricaoAgeMar"].Value = drdSQL["DescricaoAgeMar"].ToString();
                    cmdSQLite.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(drdSQL["PrecoVenda1"]);
                    cmdSQLite.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(drdSQL["PrecoVenda2"]);
                    cmdSQLite.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(drdSQL["PrecoVenda3"]);
                    cmdSQLite.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(drdSQL["PrecoVenda4"]);
                    cmdSQLite.Parameters["@PrecoVenda5"].Value = MainMod.drdecimal(drdSQL["PrecoVenda5"]);
                    cmdSQLite.Parameters["@PrecoVenda6"].Value = MainMod.drdecimal(drdSQL["PrecoVenda6"]);
                    cmdSQLite.Parameters["@PrecoVenda7"].Value = MainMod.drdecimal(drdSQL["PrecoVenda7"]);
                    // Unlike the text fields above, UnidadeVenda is passed as read, so a DBNull
                    // stays null in SQLite.
                    cmdSQLite.Parameters["@UnidadeVenda"].Value = drdSQL["UnidadeVenda"];
                    cmdSQLite.Parameters["@Lote"].Value = MainMod.drint(drdSQL["Lote"]);
                    cmdSQLite.Parameters["@IvaIncluido"].Value = MainMod.drint(drdSQL["Incluido"]);
                    cmdSQLite.Parameters["@Referencia"].Value = drdSQL["Referencia"].ToString();
                    cmdSQLite.Parameters["@TaxaIva"].Value = MainMod.drdecimal(drdSQL["Taxa"]);
                    cmdSQLite.Parameters["@FormulaLote"].Value = MainMod.drint(drdSQL["FormulaLote"]);
                    cmdSQLite.Parameters["@ControlaDataValidade_Fabrico"].Value = MainMod.drint(drdSQL["ControlaDataValidade_Fabrico"]);
                    cmdSQLite.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(drdSQL["UltPrecoCompra"]);
                    cmdSQLite.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(drdSQL["UltPrecoCusto"]);
                    cmdSQLite.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(drdSQL["PrecoMedioCusto"]);
                    //Efectua o resize da foto

                    byte[] binaryFoto = MainMod.ObjectToByteArray(drdSQL["Foto"]);
                    // The test is on the stored byte size, not on pixel size: an 80000-byte photo
                    // is decoded, scaled to 320 by 320 and re-encoded, while a 30000-byte one is
                    // copied unchanged.
                    if (binaryFoto.Length > 50000)
                    {
                        Image photoResized = MainMod.ScaleImage(MainMod.BlobToImage(drdSQL["Foto"]), 320,320);
                        cmdSQLite.Parameters["@Foto"].Value =MainMod.ImageToDB(photoResized);
                        // The scaled Image is disposed once ImageToDB has produced the value for
                        // the parameter.
                        photoResized.Dispose();
                    }
                    else
                    {
                        cmdSQLite.Parameters["@Foto"].Value = drdSQL["Foto"];
                    }
                    // Observa, like UnidadeVenda, keeps DBNull when the source is null.
                    cmdSQLite.Parameters["@Observa"].Value = drdSQL["Observa"];
                    cmdSQLite.ExecuteNonQuery();
                }
                drdSQL.Close();
                drdSQL.Dispose();
            }
            catch (Exception Ex)
            {
                // The error path tears down the commands and also closes and disposes the caller's
                // connections.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                sqlCmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // The result has the form "exp_Lotes " followed by the exception message, such as
                // "exp_Lotes Timeout expired".
                return String.Format("exp_{0} {1}", "Lotes", Ex.Message);
            }
            // On success only the commands are disposed, and both connections stay open for the
            // caller.
            cmdSQLite.Dispose();
            sqlCmd.Dispose();
            return "";
        }
        #endregion
    }
}
