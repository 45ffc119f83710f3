/*
 * Builds a SQLite file for one product or for a product search from SQL Server data, and returns
 * the whole file as base64 text. Each public method first runs a licence check and then hands off
 * to a private worker. The worker opens SQL Server, asks CriaDBVAUtilTransf for a fresh SQLite
 * file (retrying while it reports "exp_exists"), turns off SQLite journaling, copies rows table by
 * table, closes both connections, reads and encodes the file, and deletes it. The copy helpers
 * share the caller's two open connections, and on failure they close both themselves. Every error
 * goes back as an "exp_" string instead of an exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Web;
using System.Drawing.Imaging;
using HtmlAgilityPack;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.Odbc;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        /// <summary>
        /// Copies one product's rows from SQL Server into a new SQLite file and returns that file
        /// as base64. Any failure comes back as text starting with "exp_", so callers must check
        /// the prefix before decoding.
        /// </summary>
        public string GetVAUtilDadosProduto(string sqlServer, string dbName, string uid, string pwd, string Produto)
        {
            String value = "";
            CVerba verba = new CVerba();
            try
            {
                // LicInfo gets the same server, credentials and database that the copy will use.
                // Its bool result decides whether the expiry date is looked at at all.
                CVerbaLic CVerbaLic = new CVerbaLic();
                String ErrorMessage = "";
                if (CVerbaLic.LicInfo(sqlServer, uid, pwd, dbName, ref ErrorMessage))
                {
                    // The dates are compared as "yyyy-MM-dd" strings, which sort in calendar
                    // order, so a lower string means an earlier date. The expiry check runs only
                    // when LicInfo returns true; if it returns false, the request goes on
                    // unchecked.
                    if (CVerbaLic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        // The date text is placed after the "exp_" prefix exactly as
                        // getDataExpiraContrato returns it, so the caller sees the same string
                        // that was compared.
                        return string.Format("exp_Contrato Expirado a {0}", CVerbaLic.getDataExpiraContrato());
                    }
                }
            }
            catch (Exception ex)
            {
                // Exception messages from the licence check are returned with the "exp_" prefix
                // instead of being thrown.
                return string.Format("exp_{0}", ex.Message);
            }
            // This line is reached when the contract date is today or later, or when LicInfo
            // returned false. The worker receives the same five arguments.
            return GetVAUtilDadosProduto0(sqlServer, dbName, uid, pwd, Produto);
        }

        /// <summary>
        /// What GetVAUtilDadosProduto does once the licence check above lets it through.
        /// </summary>
        private string GetVAUtilDadosProduto0(string sqlServer, string dbName, string uid, string pwd, string Produto)
        {
            String value = "";
            CVerba verba = new CVerba();
            //
            SqlConnection cnnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // If the open fails, nothing else has been created yet, so there is nothing to release
            // before returning.
            try { cnnSQL.Open(); }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            //            
            while (true)
            {
                // dbFilename starts empty on each pass and is filled only through the ref
                // argument. After a retry it names the new file, not the one from the earlier
                // attempt.
                string dbFilename = "";
                // On success this returns the SQLite connection string and sets dbFilename to the
                // path of the file. On failure it returns an "exp_" message.
                string strConnSQLite = CriaDBVAUtilTransf(dbName, uid, ref dbFilename);
                // StartsWith is case-sensitive, so only a lowercase "exp_" prefix counts as an
                // error. The ToLower below then makes the "exists" part match in any case, so
                // "exp_Exists" is retried too.
                if (strConnSQLite.StartsWith("exp_") == true)
                {
                    // "exp_exists" is the one error that is retried. The loop calls
                    // CriaDBVAUtilTransf again for a new file, and every other "exp_" result ends
                    // the request.
                    if (strConnSQLite.ToLower() == "exp_exists") continue;
                    //
                    cnnSQL.Close();
                    // At this point the SQL Server connection is the only open resource, so
                    // closing it is all the cleanup this path needs.
                    cnnSQL.Dispose();
                    // The creation error text goes back unchanged, with its "exp_" prefix already
                    // in place.
                    return strConnSQLite;
                }
                //              
                SqlCommand cmdSQL = new SqlCommand();
                // This command shares the single SQL Server connection. The ProdutosImpostos query
                // further down reuses it after the helpers have run on the same connection.
                cmdSQL.Connection = cnnSQL;
                //
                //
                SQLiteConnection cnnSQLite = new SQLiteConnection(strConnSQLite);
                // The SQLite file was created just before this, so a failure here ends the request
                // with an "exp_" message.
                try { cnnSQLite.Open(); }
                catch (Exception ex)
                {
                    return string.Format("exp_{0}", ex.Message);
                }
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = cnnSQLite;
                try
                {
                    // The file is thrown away after it is encoded, so journaling and syncing are
                    // turned off to speed up the inserts.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Both connections are released before returning, because the caller only gets
                    // a string and has no way to close them.
                    cmdSQLite.Dispose();
                    cnnSQLite.Close();
                    cnnSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    //
                    return string.Format("exp_{0}", ex.Message);
                }
                //
                //Copia Produtos
                value = CopiaProdutoVAUtil(cnnSQL, cnnSQLite, Produto);

                // Each copy helper returns "" on success. Otherwise it returns an "exp_" message
                // after it has already closed and disposed both connections.
                if (value.Trim() != "")
                {
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    cnnSQLite.Close();
                    cmdSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQLite.Dispose();
                    return value;
                }


                //Copia Localizacoes
                value = CopiaLocalizacoesVAUtil(cnnSQL, cnnSQLite, Produto);

                // Locations are copied only after the product copy has returned an empty string.
                // If a helper fails, the later tables are never written and the file is not
                // returned.
                if (value.Trim() != "")
                {
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    cnnSQLite.Close();
                    cmdSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQLite.Dispose();
                    return value;
                }

                //Copia Referencias
                value = CopiaReferenciasVAUtil(cnnSQL, cnnSQLite, Produto);

                // Batch references come third. Their helper uses the same two connections, which
                // are still open because the earlier helpers succeeded.
                if (value.Trim() != "")
                {
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    cnnSQLite.Close();
                    cmdSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQLite.Dispose();
                    return value;
                }

                //Copia ProdutoImpostos
                StringBuilder sb = new StringBuilder();
                // sb holds the SQL Server select and sb1 the SQLite insert. The insert text is
                // built once and runs for every row, with only the parameter values changing.
                StringBuilder sb1 = new StringBuilder();
                sb.Append("Select * ");
                // The with (nolock) hint reads without taking shared locks, so rows that other
                // sessions have not yet committed can be read.
                sb.Append("From ProdutosImpostos with (nolock) ");
                // Only rows with NumRegisto above 0 are copied.
                sb.Append("Where NumRegisto>0 and Produto=@produto ");
                //
                cmdSQL.Parameters.Clear();
                // A size of 15 limits the product code parameter to 15 characters.
                cmdSQL.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = Produto;
                cmdSQL.CommandText = sb.ToString();
                // The configured timeout is set only on this query. The helper queries and the
                // product list query keep the SqlCommand default of 30 seconds.
                cmdSQL.CommandTimeout = MainMod.cmdTimeout;
                //
                cmdSQLite.Parameters.Clear();

                // Each parameter is declared once with its type and then reused for every row. The
                // names must match the placeholders in sb1, and all 17 are filled before each
                // insert.
                cmdSQLite.Parameters.Add("@Produto", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@ValorUnitario", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@Factor1", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@Factor2", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@Factor3", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@Incid_Iliquido", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@Incid_Desconto", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@ValorResulSujeitoIVA", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@Utilizador", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@DataSys", System.Data.DbType.DateTime);
                cmdSQLite.Parameters.Add("@CalculaPrecoZero", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@ConvertePV1", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@ConvertePV2", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@ConvertePV3", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@ConvertePV4", System.Data.DbType.Double);
                cmdSQLite.Parameters.Add("@MotivoIseIva", System.Data.DbType.String);

                // The column list and the value list line up one to one, in the same order, with
                // 17 entries each. Adding a column means adding it in both lists and as a
                // parameter.
                sb1.Append("Insert Into ProdutosImpostos (");
                sb1.Append("Produto, Codigo, ValorUnitario, Factor1, Factor2, Factor3, Incid_Iliquido, Incid_Desconto, ValorResulSujeitoIVA, Utilizador, DataSys, CalculaPrecoZero, ConvertePV1, ConvertePV2, ConvertePV3, ConvertePV4, MotivoIseIva ");
                sb1.Append(") Values (");
                sb1.Append(" @Produto, @Codigo, @ValorUnitario, @Factor1, @Factor2, @Factor3, @Incid_Iliquido, @Incid_Desconto, @ValorResulSujeitoIVA, @Utilizador, @DataSys, @CalculaPrecoZero, @ConvertePV1, @ConvertePV2, @ConvertePV3, @ConvertePV4, @MotivoIseIva ");
                sb1.Append(")");
                //
                cmdSQLite.CommandText = sb1.ToString();
                try
                {
                    // The reader keeps the SQL Server connection busy until it is closed. Each row
                    // is written through the separate SQLite connection, so reading and inserting
                    // do not interfere.
                    SqlDataReader dr = cmdSQL.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // Values are passed as read. A DBNull column is written as NULL in
                            // SQLite.
                            cmdSQLite.Parameters["@Produto"].Value = dr["Produto"];
                            cmdSQLite.Parameters["@Codigo"].Value = dr["Codigo"];
                            cmdSQLite.Parameters["@ValorUnitario"].Value = dr["ValorUnitario"];
                            cmdSQLite.Parameters["@Factor1"].Value = dr["Factor1"];
                            cmdSQLite.Parameters["@Factor2"].Value = dr["Factor2"];
                            cmdSQLite.Parameters["@Factor3"].Value = dr["Factor3"];
                            cmdSQLite.Parameters["@Incid_Iliquido"].Value = dr["Incid_Iliquido"];
                            cmdSQLite.Parameters["@Incid_Desconto"].Value = dr["Incid_Desconto"];
                            cmdSQLite.Parameters["@ValorResulSujeitoIVA"].Value = dr["ValorResulSujeitoIVA"];
                            cmdSQLite.Parameters["@Utilizador"].Value = dr["Utilizador"];
                            cmdSQLite.Parameters["@DataSys"].Value = dr["DataSys"];
                            cmdSQLite.Parameters["@CalculaPrecoZero"].Value = dr["CalculaPrecoZero"];
                            cmdSQLite.Parameters["@ConvertePV1"].Value = dr["ConvertePV1"];
                            cmdSQLite.Parameters["@ConvertePV2"].Value = dr["ConvertePV2"];
                            cmdSQLite.Parameters["@ConvertePV3"].Value = dr["ConvertePV3"];
                            cmdSQLite.Parameters["@ConvertePV4"].Value = dr["ConvertePV4"];
                            cmdSQLite.Parameters["@MotivoIseIva"].Value = dr["MotivoIseIva"];
                            //
                            cmdSQLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // The reader is closed first, while its connection is still open, and
                            // then the commands and both connections are released.
                            dr.Close();
                            cmdSQLite.Dispose();
                            cnnSQLite.Close();
                            cnnSQLite.Dispose();
                            cmdSQL.Dispose();
                            cnnSQL.Close();
                            cnnSQL.Dispose();
                            // The first failing row stops the copy. Rows already inserted stay in
                            // the file, but the file is not returned.
                            return string.Format("exp_{0} {1}", "ProdutosImpostos", ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                    // This outer catch handles a failing ExecuteReader or Read. Errors from single
                    // rows are caught inside the loop and never reach it.
                    cmdSQLite.Dispose();
                    cnnSQLite.Close();
                    cnnSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    return string.Format("exp_{0} {1}", "ProdutosImpostos", ex.Message);
                }
                //
                cnnSQL.Close();
                cnnSQL.Dispose();
                cmdSQLite.Dispose();
                cnnSQLite.Close();
                cnnSQLite.Dispose();
                //
                string valueb64 = "";
                // The whole file is read into memory and encoded in one piece. Base64 makes the
                // text about 4/3 of the file size, so a 3,000-byte file becomes 4,000 characters.
                System.IO.FileStream fs = System.IO.File.Open(dbFilename, System.IO.FileMode.Open);
                // The buffer is sized from the file length, cast to int. This assumes the file is
                // smaller than 2 GB.
                byte[] bt = new byte[fs.Length];
                fs.Read(bt, 0, (int)fs.Length);
                // The encoded text is the only successful result. The caller has to tell it apart
                // from errors by the "exp_" prefix, which does not appear at the start of base64
                // output because "_" is not in the base64 alphabet.
                valueb64 = Convert.ToBase64String(bt);
                fs.Close();

                //tirar ficheiro!!
                try
                {
                    // A failed delete is ignored, and the encoded file is still returned.
                    System.IO.File.Delete(dbFilename);
                }
                catch (Exception ex)
                { }
                //
                return valueb64;
            }
        }
        //
        public string GetVAUtilListaProdutos(string sqlServer, string dbName, string uid, string pwd, string Codigo, string Descricao, string sl, string ul, string pl, string utilizador)
        {
            String value = "";
            String ErrorMessage = "";
            CVerba verba = new CVerba();
            try
            {
                CVerbaLic CVerbaLic = new CVerbaLic();
                // This is the same check as in GetVAUtilDadosProduto: the dates are compared as
                // "yyyy-MM-dd" text, and only when LicInfo returns true.
                if (CVerbaLic.LicInfo(sqlServer, uid, pwd, dbName, ref ErrorMessage))
                {
                    if (CVerbaLic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", CVerbaLic.getDataExpiraContrato());
                    }
                }
            }
            catch (Exception ex)
            {
                // ErrorMessage carries any text LicInfo set before the exception.
                return string.Format("exp_{0}\r\n{1}", ex.Message,ErrorMessage);
            }
            return GetVAUtilListaProdutos0(sqlServer, dbName, uid, pwd, Codigo, Descricao, utilizador);
        }

        /// <summary>
        /// What GetVAUtilListaProdutos does once the licence check above lets it through.
        /// </summary>
        private string GetVAUtilListaProdutos0(string sqlServer, string dbName, string uid, string pwd, string Codigo, string Descricao, string utilizador)
        {
            String value = "";
            CVerba verba = new CVerba();
            //
            SqlConnection cnnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // As in the other worker, a failed open returns before any other resource exists.
            try { cnnSQL.Open(); }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            //
            while (true)
            {
                string dbFilename = "";
                // This is the same file-creation contract: on success it returns a connection
                // string and the path by ref, on failure an "exp_" message, and "exp_exists" means
                // try again.
                string strConnSQLite = CriaDBVAUtilTransf(dbName, uid, ref dbFilename);
                if (strConnSQLite.StartsWith("exp_") == true)
                {
                    // The retry loop only goes round again for the "exists" case. Every other path
                    // leaves the method on this pass.
                    if (strConnSQLite.ToLower() == "exp_exists") continue;
                    //
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    return strConnSQLite;
                }
                //              
                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = cnnSQL;
                //
                //
                SQLiteConnection cnnSQLite = new SQLiteConnection(strConnSQLite);
                // The list is written to a freshly created file, so the Produtos table it fills
                // starts empty.
                try { cnnSQLite.Open(); }
                catch (Exception ex)
                {
                    return string.Format("exp_{0}", ex.Message);
                }
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = cnnSQLite;
                try
                {
                    // Journaling and syncing are turned off here too, because the file is encoded
                    // and deleted straight after the inserts.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdSQLite.Dispose();
                    cnnSQLite.Close();
                    cnnSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    //
                    return string.Format("exp_{0}", ex.Message);
                }
                //              
                if (Codigo.Trim().Length > 0)
                {
                    // These locals only receive the ref outputs of the conversion call.
                    decimal dImp = 0;
                    string numLote = "", referenc1 = "", dataValidadeRef = "";
                    int nUnidCon = 0;
                    bool bPeso = false;
                    // A scanned or composite code is turned into the product code before the
                    // search. The ref outputs are filled by the call.
                    Codigo = CVerba.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, Codigo, ref numLote, ref referenc1, ref dataValidadeRef, ref bPeso, ref nUnidCon, ref dImp);
                }
                //
                StringBuilder sb = new StringBuilder();
                StringBuilder sb1 = new StringBuilder();
                //
                sb.Append(" Select Produtos.Codigo,Produtos.Descricao, Produtos.DescricaoAgeMar, Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4, ");
                sb.Append(" Produtos.ControloRef, Produtos.ControloRef_DtValidade, TabIva.Incluido, TabIva.Taxa, Produtos.UltPrecoCompra, Produtos.UltPrecoCusto, Produtos.PrecoMedioCusto  ");
                // "where 1=1" lets each optional filter below start with " and", whether or not
                // another filter came before it.
                sb.Append(" From Produtos with (nolock)  Left outer join TabIva on TabIva.Codigo=Produtos.IvaTabVenda  where 1=1 ");
                //
                cmdSQL = new SqlCommand();
                // A new command on the same connection starts with an empty parameter list, so
                // only the filters added below are sent.
                cmdSQL.Connection = cnnSQL;

                if (Codigo.Trim().Length > 0)
                {
                    // The code is wrapped in wildcards, so "ABC" is sent as "%ABC%". A size of 17
                    // gives a 15-character code plus the two "%" signs.
                    cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 17).Value = "%" + Codigo + "%";
                    // LIKE with "%" on both sides matches the code anywhere inside
                    // Produtos.Codigo. For example, "12" matches "A123" and "912".
                    sb.Append(" and Produtos.Codigo like @Codigo ");
                }
                if (Descricao.Trim().Length > 0)
                {
                    // Size 52 limits the whole pattern, both "%" signs included. A longer
                    // description is cut to 52 characters before it is sent.
                    cmdSQL.Parameters.Add("@Descricao", SqlDbType.VarChar, 52).Value = "%" + Descricao + "%";
                    // The same parameter is compared with both description columns, so a product
                    // matches if either column contains the text.
                    sb.Append(" and (Produtos.Descricao like @Descricao OR Produtos.DescricaoAgeMar like @Descricao) ");
                    //
                    sb.Append(CVerba.sqlSituacoesPesquisa(cnnSQL, utilizador, "Produtos.Situacao"));
                }

                // The situation filter is added only for a description search, not for a code-only
                // search. With neither filter, the query keeps just "where 1=1" and returns every
                // product.
                cmdSQL.CommandText = sb.ToString();
                //
                cmdSQLite.Dispose();
                cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = cnnSQLite;

                //
                cmdSQLite.Parameters.Clear();
                cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@DescricaoAgeMar", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@PrecoVenda1", System.Data.DbType.Decimal);
                cmdSQLite.Parameters.Add("@PrecoVenda2", System.Data.DbType.Decimal);
                cmdSQLite.Parameters.Add("@PrecoVenda3", System.Data.DbType.Decimal);
                cmdSQLite.Parameters.Add("@PrecoVenda4", System.Data.DbType.Decimal);
                cmdSQLite.Parameters.Add("@ControloRef", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@ControloRef_DtValidade", System.Data.DbType.String);
                cmdSQLite.Parameters.Add("@IvaIncluido", System.Data.DbType.Int32);
                cmdSQLite.Parameters.Add("@TaxaIva", System.Data.DbType.Decimal);
                cmdSQLite.Parameters.Add("@UltPrecoCompra", System.Data.DbType.Currency);
                cmdSQLite.Parameters.Add("@UltPrecoCusto", System.Data.DbType.Currency);
                cmdSQLite.Parameters.Add("@PrecoMedioCusto", System.Data.DbType.Currency);

                // The insert names 12 columns, and each placeholder here has a parameter with the
                // same name declared above.
                sb1.Append("Insert Into Produtos (");
                sb1.Append(" Codigo, Descricao, DescricaoAgeMar, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, ControloRef, ControloRef_DtValidade, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto ");
                sb1.Append(") Values (");
                sb1.Append(" @Codigo, @Descricao, @DescricaoAgeMar, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @ControloRef, @ControloRef_DtValidade, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto");
                sb1.Append(")");
                //                              
                cmdSQLite.CommandText = sb1.ToString();
                //                
                try
                {
                    // Each product row is inserted as soon as it is read, so the SQLite table ends
                    // up in the order the rows come back from SQL Server.
                    SqlDataReader dr = cmdSQL.ExecuteReader();
                    while (dr.Read())
                    {
                        // ToString turns a DBNull into "", so these text columns get empty strings
                        // instead of NULL.
                        cmdSQLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        cmdSQLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                        cmdSQLite.Parameters["@DescricaoAgeMar"].Value = dr["DescricaoAgeMar"].ToString();
                        // Prices go through MainMod.drdecimal instead of being passed as raw
                        // reader values.
                        cmdSQLite.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(dr["PrecoVenda1"]);
                        cmdSQLite.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(dr["PrecoVenda2"]);
                        cmdSQLite.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(dr["PrecoVenda3"]);
                        cmdSQLite.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(dr["PrecoVenda4"]);
                        // ControloRef is passed as read, so a DBNull becomes NULL in SQLite. The
                        // text columns around it become "" instead.
                        cmdSQLite.Parameters["@ControloRef"].Value = dr["ControloRef"];
                        // The validity column is stored as text. ToString gives its text form, and
                        // a DBNull becomes "".
                        cmdSQLite.Parameters["@ControloRef_DtValidade"].Value = dr["ControloRef_DtValidade"].ToString();
                        cmdSQLite.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(dr["UltPrecoCompra"]);
                        cmdSQLite.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(dr["UltPrecoCusto"]);
                        cmdSQLite.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(dr["PrecoMedioCusto"]);
                        //
                        cmdSQLite.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ex)
                {
                    // This loop has no catch per row, so a failing ExecuteReader, Read or insert
                    // all land here, and the first failure ends the request.
                    cmdSQLite.Dispose();
                    cnnSQLite.Close();
                    cnnSQLite.Dispose();
                    cmdSQL.Dispose();
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    // The error text is labelled "Lotes" even though this step copies Produtos.
                    return string.Format("exp_{0} {1}", "Lotes", ex.Message);
                }

                // Both connections are closed before the file is opened, for the same reason as in
                // the single-product path: File.Open needs the file free of other handles.
                cmdSQLite.Dispose();
                cmdSQL.Dispose();
                cnnSQL.Close();
                cnnSQL.Dispose();
                cnnSQLite.Close();
                cnnSQLite.Dispose();

                //
                //
                string valueb64 = "";
                // The whole file is read into one buffer sized from its length and encoded in one
                // piece.
                System.IO.FileStream fs = System.IO.File.Open(dbFilename, System.IO.FileMode.Open);
                byte[] bt = new byte[fs.Length];
                fs.Read(bt, 0, (int)fs.Length);
                valueb64 = Convert.ToBase64String(bt);
                fs.Close();

                //tirar ficheiro!!
                try
                {
                    // As above, the result is returned even if the file cannot be deleted.
                    System.IO.File.Delete(dbFilename);
                }
                catch (Exception ex)
                {
                }
                // An empty search result still returns an encoded file, with an empty Produtos
                // table.
                return valueb64;
            }
        }
        //
        private string CopiaLocalizacoesVAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            // Fills the Localizacoes table with one row per location where the product has
            // movements, with that location's stock. It works on connections the caller opened and
            // leaves them open on success.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            // Distinct collapses the many movements at one location into one row. This works
            // because Existencia depends only on the product and the location, so repeated
            // movements give identical rows.
            sb.Append("select Distinct Movproduto.Localizacao,Localizacao.Descricao");
            // Stock per location is the sum of the E+ and S- movements minus the sum of the E- and
            // S+ movements. For example, E+ 10 and S- 2 against E- 3 give 10 + 2 - 3 = 9. IsNull
            // turns a side with no rows into 0.
            sb.Append(",Existencia=IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo and Mp.Localizacao=Movproduto.Localizacao and (Mp.AfectaStk='E+' or Mp.AfectaStk='S-')),0)");
            sb.Append("-IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo  and Mp.Localizacao=Movproduto.Localizacao and (Mp.AfectaStk='E-' or Mp.AfectaStk='S+')),0)");
            sb.Append(" from Movproduto With (NoLock) ");
            // The left join keeps a location that has no Localizacao row. Its Descricao is NULL,
            // which ToString below turns into "".
            sb.Append(" Left Outer Join Localizacao on Localizacao.Codigo=MovProduto.Localizacao ");
            // Movements with no location are left out, so they never get a Localizacoes row.
            sb.Append(" where Movproduto.codigo=@Produto and len(Movproduto.Localizacao)>0 ");
            sb.Append(" order by MovProduto.Localizacao ");
            //
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // This is the same 15-character product code parameter as the ProdutosImpostos query.
            // The query has no CommandTimeout set, so it uses the default.
            cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            cmdSQL.CommandText = sb.ToString();
            //
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            //
            cmdSQLite.Parameters.Clear();
            // There are four parameters, one per column in the insert below, reused for every row.
            cmdSQLite.Parameters.Add("@NumRegisto", System.Data.DbType.Int32);
            cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", System.Data.DbType.Decimal);
            sb1.Append("Insert Into Localizacoes (");
            sb1.Append(" NumRegisto,Codigo, Descricao, Existencia ");
            sb1.Append(") Values (");
            sb1.Append("@NumRegisto, @Codigo, @Descricao, @Existencia ");
            sb1.Append(")");
            //                              
            cmdSQLite.CommandText = sb1.ToString();
            try
            {
                // Numbers the rows 1, 2, 3, … in location order, because the query sorts by
                // Localizacao.
                int NumRegisto = 1;
                // Every row read is inserted straight away through the same command, with the
                // parameter values replaced each time.
                SqlDataReader dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    cmdSQLite.Parameters["@NumRegisto"].Value = NumRegisto;
                    cmdSQLite.Parameters["@Codigo"].Value = dr["Localizacao"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                    // drdecimal receives the raw Existencia value, which the SQL already makes
                    // non-NULL through IsNull.
                    cmdSQLite.Parameters["@Existencia"].Value = MainMod.drdecimal(dr["Existencia"]);
                    //
                    cmdSQLite.ExecuteNonQuery();
                    NumRegisto++;
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // On failure the helper closes the caller's connections too, so the caller must
                // not use them after an "exp_" result.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // The message names the table, so the caller can tell which step failed.
                return string.Format("exp_{0} {1}", "Localizações", ex.Message);
            }
            // On success only the helper's own commands are disposed. Both connections stay open
            // for the next copy step.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }
        //
        private string CopiaReferenciasVAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            // Fills the Referencias table with one row per location and batch of the product, each
            // with its stock. It uses the caller's open connections and leaves them open on
            // success.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            // Distinct over location, Ref0, Ref1 and RefDtValidade gives one row per batch per
            // location. Unlike the locations query, this one does not drop movements with an empty
            // location.
            sb.Append(" select Distinct MovProduto.Localizacao,Movproduto.Ref0,Movproduto.Ref1,Movproduto.RefDtValidade  ");
            // The same stock formula, also matched on Ref0, Ref1 and RefDtValidade. Because these
            // are "=" comparisons, a row whose ref columns are NULL matches nothing, and its
            // Existencia comes out as 0.
            sb.Append(",Existencia=IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo and Mp.Localizacao=Movproduto.Localizacao and (Mp.AfectaStk='E+' or Mp.AfectaStk='S-')  and MP.Ref0=Movproduto.Ref0 and MP.Ref1=Movproduto.Ref1 and MP.RefDtValidade=Movproduto.RefDtValidade ),0)  ");
            sb.Append("-IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo  and Mp.Localizacao=Movproduto.Localizacao and (Mp.AfectaStk='E-' or Mp.AfectaStk='S+') and MP.Ref0=Movproduto.Ref0 and MP.Ref1=Movproduto.Ref1 and MP.RefDtValidade=Movproduto.RefDtValidade  ),0) ");
            sb.Append(" from Movproduto With (NoLock) ");
            // Only products with ControloRef='1' have batches. Any other product yields no rows,
            // and the Referencias table stays empty.
            sb.Append(" inner join Produtos on (Produtos.Codigo=MovProduto.Codigo and produtos.ControloRef='1') ");
            // The same product code parameter limits the rows to this product. The inner join
            // above further limits them to products that use batch control.
            sb.Append(" where Movproduto.codigo=@Produto ");
            // Sorting by location and then by the three ref columns groups each location's batches
            // together in the inserted rows.
            sb.Append(" order by MovProduto.Localizacao,Movproduto.Ref0,Movproduto.Ref1,Movproduto.RefDtValidade   ");
            //
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            cmdSQL.CommandText = sb.ToString();
            //
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            //
            cmdSQLite.Parameters.Clear();
            // There are five parameters, one for each Referencias column named in the insert.
            cmdSQLite.Parameters.Add("@Localizacao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref0", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref1", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@RefDtValidade", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", System.Data.DbType.Decimal);
            //
            sb1.Append("Insert Into Referencias (");
            sb1.Append(" Localizacao, Ref0, Ref1, RefDtValidade, Existencia");
            sb1.Append(") Values (");
            sb1.Append(" @Localizacao, @Ref0, @Ref1, @RefDtValidade, @Existencia ");
            sb1.Append(")");
            //                              
            cmdSQLite.CommandText = sb1.ToString();
            try
            {
                // One insert per distinct location and batch row, in the query's order.
                SqlDataReader dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    // ToString turns a DBNull into "", so Referencias stores empty strings where
                    // MovProduto had NULL in these columns.
                    cmdSQLite.Parameters["@Localizacao"].Value = dr["Localizacao"].ToString();
                    cmdSQLite.Parameters["@Ref0"].Value = dr["Ref0"].ToString();
                    cmdSQLite.Parameters["@Ref1"].Value = dr["Ref1"].ToString();
                    cmdSQLite.Parameters["@RefDtValidade"].Value = dr["RefDtValidade"].ToString();
                    cmdSQLite.Parameters["@Existencia"].Value = MainMod.drdecimal(dr["Existencia"]);
                    //
                    cmdSQLite.ExecuteNonQuery();
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // As with locations, a failure closes the caller's connections as well as this
                // helper's commands.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // This message is labelled with the method name, not the table name.
                return string.Format("exp_{0} {1}", "CopiaReferenciasVAUtil", ex.Message);
            }
            // On success only this helper's commands are disposed. The caller still owns both open
            // connections.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }
    }
}
