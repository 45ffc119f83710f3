/*
 * Builds a throwaway SQLite database for each request, fills it with rows read from SQL Server,
 * and returns the whole file as a Base64 string. Any failure is returned as a string that starts
 * with "exp_" instead of Base64. Both methods follow the same order: open SQL Server, have
 * CriaDBVAutil_OL_Tables create the SQLite file (it hands back a connection string and, by ref,
 * the file path), switch off journaling, insert the rows, close every connection, read and delete
 * the file. One method expands a product into scaled component lines; the other copies the lines
 * of a client's open, unnumbered document.
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
     
 
        /// <summary>
        /// Fills the Composicao table with the component lines of one product, each scaled by a
        /// multiplier taken from the requested quantidade and the composition's QtyCtrl, then
        /// returns the file as Base64 or an "exp_" message.
        /// </summary>
        public string VAUtil_OL_RecolhaDocCli_Ins_1_Composicao(string sqlServer, string dbName, string uid, string pwd, string utilizador, string produto, decimal quantidade, string armazem, string cliente, string tipo)
        {

            string strmRetorno = "";
            SqlConnection cnnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                cnnSQL.Open();
            }
            catch (Exception ex)
            {

                string res = string.Format("exp_{0}", ex.Message);
                return res;
            }
            // The loop runs again only when table creation reports "exp_exists" (compared
            // case-insensitively), and it ends at the break after one successful pass. Every other
            // outcome returns from inside the loop.
            while (true)
            {

                string dbVaUtilLocation = "";
                string resVerDB = "";
                // On success the returned string is used directly as the SQLite connection string,
                // and dbVaUtilLocation receives the file path that is read and deleted at the end.
                // A result starting with "exp_" is an error.
                resVerDB = CriaDBVAutil_OL_Tables(cnnSQL, "recolhadoccli_ins_1_composicao", dbName, uid, ref dbVaUtilLocation);
                if (resVerDB.StartsWith("exp_"))
                {
                    if (resVerDB.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    return resVerDB;
                }
                var cmdSQL = new SqlCommand();
                cmdSQL.Connection = cnnSQL;
                var ctp = new SQLiteConnection(resVerDB);
                try
                {
                    ctp.Open();
                }
                catch (Exception ex)
                {

                    string res = string.Format("exp_{0}", ex.Message);
                    return res;
                }

                var cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = ctp;
      
                try
                {
                    // With journaling and synchronous writes turned off, the inserts into this
                    // short-lived file run faster. The file is discarded after it is encoded, so
                    // its durability does not matter.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();

                }
                catch (Exception ex)
                {

                    cmdSQLite.Dispose();
                    ctp.Close();
                    ctp.Dispose();
                    cmdSQL.Dispose();

                    cnnSQL.Close();
                    cnnSQL.Dispose(); string res = string.Format("exp_{0}", ex.Message);
                    return res;
                }


                // CVerba is used below to find the open document's date range, the component
                // descriptions, the storage location and the stock balance.
                CVerba vrb = new CVerba();
                vrb.Init(sqlServer, dbName, uid, pwd, utilizador, "");



                string DtDocAbertoIni = "";
                string DtDocAbertoFim = "";
                // Fills both dates by ref. Only DtDocAbertoIni is used afterwards, as @DataIni in
                // the composition date filter.
                vrb.GetDataHoraDocAberto(cnnSQL, cliente, tipo, utilizador, ref DtDocAbertoIni, ref DtDocAbertoFim);

                var strcSQL = new StringBuilder();
                var strcSQLite = new StringBuilder();




                strcSQL.Append("Select Codigo, Descricao ");
                strcSQL.Append("From Armazens with (nolock) ");
                strcSQL.Append("Where NumRegisto>0 ");

                cmdSQL.CommandText = strcSQL.ToString();
                cmdSQL.CommandTimeout = MainMod.cmdTimeout;

                // The SQLite parameters are declared once and their values are overwritten for
                // every inserted row, so each name here must match a placeholder in the insert
                // text.
                cmdSQLite.Parameters.Clear();
            
                cmdSQLite.Parameters.Add("@NumRegistoMP", DbType.Int32);
                cmdSQLite.Parameters.Add("@Codigo", DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", DbType.String);
                cmdSQLite.Parameters.Add("@Quantidade", DbType.Decimal);
                cmdSQLite.Parameters.Add("@Preco", DbType.Decimal);
                cmdSQLite.Parameters.Add("@Localizacao", DbType.String);
                cmdSQLite.Parameters.Add("@Existencia", DbType.Decimal);
       

                strcSQLite.Append("Insert Into Composicao (");
                strcSQLite.Append("NumRegistoMP,Codigo, Descricao, Quantidade, Preco, Localizacao, Existencia");
                strcSQLite.Append(") Values (");
                strcSQLite.Append("@NumRegistoMP,@Codigo, @Descricao, @Quantidade, @Preco, @Localizacao, @Existencia ");
                //parametros, adiciona as colunas mais os parametros correspondentes a seguir.
                strcSQLite.Append(")");

                cmdSQLite.CommandText = strcSQLite.ToString();
                try
                {


                    //dados
                    decimal vQtdVALOR = 0;


                    string wLocal = "";

                    vQtdVALOR = quantidade;
                    // A composition row qualifies when the open document's start date falls
                    // between DataInicial and Datafinal, or when both bounds are empty strings,
                    // which means it has no date limit.
                    wLocal = " and ((DataInicial<=@DataIni and Datafinal>=@DataIni) or (DataInicial='' and Datafinal=''))";

                    DataTable dtEnc = new DataTable();
                    SqlCommand sscmdEnc = new SqlCommand();
                    sscmdEnc.CommandText = String.Format("select *  from composicao With (NoLock) where produto=@Produto {0}", wLocal);
                    // A null product or date is sent as an empty string, so the query still runs
                    // and simply matches nothing or only the undated rows.
                    sscmdEnc.Parameters.AddWithValue("@Produto", (object)produto ?? "");
                    sscmdEnc.Parameters.AddWithValue("@DataIni", (object)DtDocAbertoIni ?? "");
                    sscmdEnc.Connection = cnnSQL;

                    SqlDataAdapter da5 = new SqlDataAdapter(sscmdEnc);
                    da5.Fill(dtEnc);

                    if (dtEnc.Rows.Count > 0)
                    {
                        // QtyCtrl is read from the first matching row only and is applied to every
                        // component row.
                        decimal qtyctrl = MainMod.drdecimal(dtEnc.Rows[0]["QtyCtrl"]);
                        // A positive QtyCtrl larger than the requested quantity inserts nothing.
                        // For example, QtyCtrl 6 and quantidade 4 leave Composicao empty.
                        if (!(qtyctrl > 0 && qtyctrl > quantidade))
                        {
                            if (qtyctrl > 0 && quantidade >= qtyctrl)
                            {
                                // The multiplier is the number of whole QtyCtrl batches. For
                                // example, quantidade 14 with QtyCtrl 6 gives Truncate(2.33) = 2.
                                // A QtyCtrl of 0 or less falls to the else branch and uses
                                // quantidade unchanged.
                                vQtdVALOR = Math.Truncate(quantidade / qtyctrl);
                            }
                            else
                            {
                                vQtdVALOR = quantidade;
                            }
                            // Each component code (ProdutoComp) is looked up in Produtos. A
                            // component with no product row is skipped, and each matching product
                            // row produces one insert.
                            foreach (DataRow rr in dtEnc.Rows)
                            {
                                DataTable dtBI = new DataTable();
                                SqlCommand sscmdBI = new SqlCommand();
                                sscmdBI.Connection = cnnSQL;
                                sscmdBI.CommandText = "Select * from Produtos With (NoLock) where codigo=@Codigo";
                                sscmdBI.Parameters.AddWithValue("@Codigo", rr["ProdutoComp"].ToString());

                                SqlDataAdapter da3 = new SqlDataAdapter(sscmdBI);
                                da3.Fill(dtBI);
                                if (dtBI.Rows.Count > 0)
                                {
                                    foreach (DataRow rr2 in dtBI.Rows)
                                    {
                                        cmdSQLite.Parameters["@NumRegistoMP"].Value = rr["NumRegisto"];     //mais um
                                        cmdSQLite.Parameters["@Codigo"].Value = rr["ProdutoComp"];
                                        cmdSQLite.Parameters["@Descricao"].Value = vrb.ResultaCampo("produtos", "descricao", "codigo", rr["ProdutoComp"].ToString(), "", cnnSQL);
                                        // The component's quantity per unit times the multiplier.
                                        // For example, 3 per unit with a multiplier of 2 stores 6.
                                        cmdSQLite.Parameters["@Quantidade"].Value = (MainMod.drdecimal(rr["quantidade"]) * vQtdVALOR);
                                        // When PrecoVigora_Comp is 1, the price is read from the
                                        // product row, in the column named by the composition's
                                        // Preco value. For example, Preco 2 reads PrecoVenda2.
                                        // Otherwise the composition's own PrecoValor is stored.
                                        if (MainMod.drint(rr["PrecoVigora_Comp"]) == 1)
                                        {
                                            string fadd = string.Format("PrecoVenda{0}", rr["Preco"]);
                                            cmdSQLite.Parameters["@Preco"].Value = rr2[fadd];
                                        }
                                        else
                                        {
                                            cmdSQLite.Parameters["@Preco"].Value = rr["PrecoValor"];
                                        }

                                        // The location is resolved for the parent product passed
                                        // in, not for the component. That location is then used to
                                        // compute the component's stock balance below.
                                        string wLoc= vrb.VerLocalizacao(produto, "",false,true,cnnSQL);
                                        cmdSQLite.Parameters["@Localizacao"].Value = wLoc;

                                        decimal vExist = vrb.SaldoProduto_STR_PRC(rr["ProdutoComp"].ToString(), wLoc, "", "", "");
                                        cmdSQLite.Parameters["@Existencia"].Value = vExist;

 

                               
                                        // One Composicao row is written for each (composition row,
                                        // product row) pair.
                                        cmdSQLite.ExecuteNonQuery();

                                    }
                                }


                            }
                        }


                    }

                }
                catch (Exception ex)
                {

                    cmdSQLite.Dispose();
                    ctp.Close();
                    ctp.Dispose();
                    cmdSQL.Dispose();

                    cnnSQL.Close();
                    cnnSQL.Dispose(); 
                    // The error text names this method, so the caller can tell which export
                    // failed.
                    string res = string.Format("exp_{0} {1}", "VAUtil_OL_RecolhaDocCli_Ins_1_Composicao", ex.Message);
                    return res;
                }

                //composicao


                cnnSQL.Close();
                // Both connections are closed before the file is opened. This releases SQLite's
                // handle on the file so File.Open can read it.
                cnnSQL.Dispose();


                cmdSQLite.Dispose();
                ctp.Close();
                ctp.Dispose();

                string stroutput = "";

                // The whole database file is read into memory and encoded as Base64. That text is
                // the method's successful return value.
                FileStream FSt = File.Open(dbVaUtilLocation, FileMode.Open);
                byte[] bytes = new byte[FSt.Length];
                FSt.Read(bytes, 0, (int)FSt.Length);
                stroutput = Convert.ToBase64String(bytes);
                FSt.Close();
                try
                {
                    // If the delete fails, the error is ignored and the Base64 content is still
                    // returned.
                    File.Delete(dbVaUtilLocation);
                }
                catch (Exception ex)
                {

                }
                strmRetorno = stroutput;

                // Leaves the retry loop after the single successful pass.
                break;
            }
            return strmRetorno;





        }

        /// <summary>
        /// Copies the lines of the client's open document of the given type, created by the given
        /// user, into the SQLite Linhas table and returns the file as Base64 or an "exp_" message.
        /// </summary>
        public string VAUtil_OL_RecolhaDocCli_Editar(string sqlServer, string dbName, string uid, string pwd, string tipo, string cliente, string utilizador)
        {

            string strmRetorno = "";
            SqlConnection cnnSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                cnnSQL.Open();
            }
            catch (Exception ex)
            {

                string res = string.Format("exp_{0}", ex.Message);
                return res;
            }
            while (true)
            {

                string dbVaUtilLocation = "";
                string resVerDB = "";
                // The same creation step as the composition export, but for the table set named
                // "recolhadoccli_editar". "exp_exists" again sends the loop round for another
                // attempt.
                resVerDB = CriaDBVAutil_OL_Tables(cnnSQL, "recolhadoccli_editar", dbName, uid, ref dbVaUtilLocation);
                if (resVerDB.StartsWith("exp_"))
                {
                    if (resVerDB.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    cnnSQL.Close();
                    cnnSQL.Dispose();
                    return resVerDB;
                }
                var cmdSQL = new SqlCommand();
                cmdSQL.Connection = cnnSQL;
                var ctp = new SQLiteConnection(resVerDB);
                try
                {
                    ctp.Open();
                }
                catch (Exception ex)
                {

                    string res = string.Format("exp_{0}", ex.Message);
                    return res;
                }
                var cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = ctp;
                try
                {
                    // Journaling and synchronous writes are turned off for the temporary file,
                    // exactly as in the composition export.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();

                }
                catch (Exception ex)
                {

                    cmdSQLite.Dispose();
                    ctp.Close();
                    ctp.Dispose();
                    cmdSQL.Dispose();

                    cnnSQL.Close();
                    cnnSQL.Dispose(); string res = string.Format("exp_{0}", ex.Message);
                    return res;
                }
                var strcSQL = new StringBuilder();
                var strcSQLite = new StringBuilder();

                // The inner join on Produtos drops document lines whose code has no product row.
                // The left join keeps lines without extra data, and their serial number becomes an
                // empty string through isnull.
                strcSQL.Append("Select isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, Produtos.ControloRef as ProdRef,MovProduto.* ");
                strcSQL.Append(" From MovProduto with (nolock) ");
                strcSQL.Append(" inner join produtos on produtos.codigo=movproduto.Codigo ");
                strcSQL.Append(" left outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica ");
                strcSQL.Append(" Where MovProduto.NumRegisto>0 ");
                // A line belongs to the open document only when it has no document number yet, is
                // not closed (fechado 'N'), is a client movement (clifor 'C'), and matches the
                // given type, client and user.
                strcSQL.Append(" and MovProduto.tipo=@tipo and MovProduto.terceiro=@cliente and MovProduto.clifor='C' and len(isnull(MovProduto.numero,''))=0 and MovProduto.fechado='N'   and MovProduto.utilizador=@utilizador ");
                // Ordering by NumRegisto inserts the lines in the order they were recorded.
                strcSQL.Append(" Order by MovProduto.NumRegisto ");

                cmdSQL.CommandText = strcSQL.ToString();
                cmdSQL.CommandTimeout = MainMod.cmdTimeout;
                //ler dados sql
                cmdSQL.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmdSQL.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                cmdSQL.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                cmdSQLite.Parameters.Clear();
              
                // Twenty columns are filled per line. Each placeholder must have a parameter of
                // the same name declared below.
                strcSQLite.Append("Insert into Linhas (NumRegistoMP, Identifica,Codigo,Descricao,IvaTabela,IvaTaxa, Localizacao,Ref0,Ref1,RefDtValidade, Preco, Quantidade, PVPAplicado, Desconto1,Desconto2, Desconto3, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber) ");
                strcSQLite.Append(" VALUES (");
                strcSQLite.Append(" @NumRegistoMP, @Identifica, @Codigo, @Descricao, @IvaTabela, @IvaTaxa, @Localizacao, @Ref0, @Ref1, @RefDtValidade, @Preco, @Quantidade, @PVPAplicado, @Desconto1, @Desconto2, @Desconto3, @UnidadeVenda, @Vendedor, @Observacoes, @Saft_SerialNumber) ");


                //parametros, adiciona as colunas mais os parametros correspondentes a seguir.
                cmdSQLite.Parameters.Add("@Identifica", DbType.String);
                cmdSQLite.Parameters.Add("@NumRegistoMP", DbType.Int32);
                cmdSQLite.Parameters.Add("@Codigo", DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", DbType.String);
                cmdSQLite.Parameters.Add("@IvaTabela", DbType.String);
                cmdSQLite.Parameters.Add("@IvaTaxa", DbType.Decimal);
                cmdSQLite.Parameters.Add("@IvaIncluido", DbType.Int32);

                cmdSQLite.Parameters.Add("@Localizacao", DbType.String);

                cmdSQLite.Parameters.Add("@Ref0", DbType.String);
                cmdSQLite.Parameters.Add("@Ref1", DbType.String);
                cmdSQLite.Parameters.Add("@RefDtValidade", DbType.String);

                cmdSQLite.Parameters.Add("@Preco", DbType.Decimal);
                cmdSQLite.Parameters.Add("@Quantidade", DbType.Decimal);

                cmdSQLite.Parameters.Add("@PVPAplicado", DbType.String);

                cmdSQLite.Parameters.Add("@Desconto1", DbType.Decimal);
                cmdSQLite.Parameters.Add("@Desconto2", DbType.Decimal);
                cmdSQLite.Parameters.Add("@Desconto3", DbType.Decimal);

                cmdSQLite.Parameters.Add("@UnidadeVenda", DbType.String);
                cmdSQLite.Parameters.Add("@Vendedor", DbType.String);
                cmdSQLite.Parameters.Add("@Observacoes", DbType.String);
                cmdSQLite.Parameters.Add("@Saft_SerialNumber", DbType.String);
                
                cmdSQLite.CommandText = strcSQLite.ToString();
                try
                {
                    // Rows are streamed with a reader and inserted one at a time, so only the
                    // current row is held in memory.
                    SqlDataReader reader = cmdSQL.ExecuteReader();

                    while (reader.Read())
                    {
                        try
                        {
                            //update da mini bd se n der erro do vabackoffice .


                            cmdSQLite.Parameters["@Identifica"].Value = reader["Identifica"];     //mais um
                            cmdSQLite.Parameters["@NumRegistoMP"].Value = reader["NumRegisto"];     //mais um
                            cmdSQLite.Parameters["@Codigo"].Value = reader["Codigo"];
                            cmdSQLite.Parameters["@Descricao"].Value = reader["Descricao"];
                            cmdSQLite.Parameters["@IvaTabela"].Value = reader["IvaTabela"];
                            cmdSQLite.Parameters["@IvaTaxa"].Value = reader["IvaTaxa"];

                            cmdSQLite.Parameters["@Localizacao"].Value = reader["Localizacao"];

                            cmdSQLite.Parameters["@Ref0"].Value = reader["Ref0"];
                            cmdSQLite.Parameters["@Ref1"].Value = reader["Ref1"];
                            cmdSQLite.Parameters["@RefDtValidade"].Value = reader["RefDtValidade"];

                            // Several source columns are stored under different names:
                            // PrecoAplicado becomes Preco, QuantNormal becomes Quantidade,
                            // DescontoPer1 to 3 become Desconto1 to 3, Unidade becomes
                            // UnidadeVenda and ObsLinha becomes Observacoes.
                            cmdSQLite.Parameters["@Preco"].Value = reader["PrecoAplicado"];
                            cmdSQLite.Parameters["@Quantidade"].Value = reader["QuantNormal"];

                            cmdSQLite.Parameters["@PVPAplicado"].Value = reader["PVPAplicado"];

                            cmdSQLite.Parameters["@Desconto1"].Value = reader["DescontoPer1"];
                            cmdSQLite.Parameters["@Desconto2"].Value = reader["DescontoPer2"];
                            cmdSQLite.Parameters["@Desconto3"].Value = reader["DescontoPer3"];

                            cmdSQLite.Parameters["@UnidadeVenda"].Value = reader["Unidade"];
                            cmdSQLite.Parameters["@Vendedor"].Value = reader["Vendedor"];
                            cmdSQLite.Parameters["@Observacoes"].Value = reader["ObsLinha"];

                            // This comes from the left-joined extra data, so it is an empty string
                            // for lines that have none.
                            cmdSQLite.Parameters["@Saft_SerialNumber"].Value = reader["Saft_SerialNumber"];
                         
                            cmdSQLite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A failure on any single row stops the whole copy. The reader and
                            // both connections are closed, and "exp_Linhas" with the error message
                            // is returned instead of any file content.
                            reader.Close();

                            cmdSQLite.Dispose();
                            ctp.Close();
                            ctp.Dispose();
                            cmdSQL.Dispose();

                            cnnSQL.Close();
                            cnnSQL.Dispose(); string res = string.Format("exp_{0} {1}", "Linhas", ex.Message);
                            return res;
                        }


                    }
                    // Closing the reader frees the SQL Server connection before it is closed
                    // below.
                    reader.Close();
                }
                catch (Exception ex)
                {

                    // Catches failures that happen outside the per-row block, such as
                    // ExecuteReader itself, and returns the same "exp_Linhas" form.
                    cmdSQLite.Dispose();
                    ctp.Close();
                    ctp.Dispose();
                    cmdSQL.Dispose();

                    cnnSQL.Close();
                    cnnSQL.Dispose(); 
                    string res = string.Format("exp_{0} {1}", "Linhas", ex.Message);
                    return res;
                }



                // Every connection is closed before the file is read, so SQLite no longer holds
                // the file.
                cnnSQL.Close();
                cnnSQL.Dispose();


                cmdSQLite.Dispose();
                ctp.Close();
                ctp.Dispose();

                string stroutput = "";

                // The finished database is read in full and encoded as Base64 for the return
                // value.
                FileStream FSt = File.Open(dbVaUtilLocation, FileMode.Open);
                byte[] bytes = new byte[FSt.Length];
                FSt.Read(bytes, 0, (int)FSt.Length);
                stroutput = Convert.ToBase64String(bytes);
                FSt.Close();
                try
                {
                    // Errors while deleting the temporary file are ignored, and the encoded
                    // content is still returned.
                    File.Delete(dbVaUtilLocation);
                }
                catch (Exception ex)
                {

                }
                strmRetorno = stroutput;

                // Ends the retry loop after the one successful pass.
                break;
            }
            return strmRetorno;





        }
    }
}
