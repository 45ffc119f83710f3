/*
 * Imports DocFor and DocCli rows from an uploaded SQLite database into the SQL Server tables
 * PDA_DocFor and PDA_DocCli, and copies a single product from SQL Server into a SQLite Produto
 * table. Each public entry point first rejects calls whose pp does not match and checks the
 * licence contract date. It then hands off to a private worker that writes the uploaded bytes to a
 * file under the server base path, reads the rows, and inserts them in one transaction keyed by
 * identifica. Replies are plain strings: "exp_" for errors, "inf_" for counts, and "0" or ""
 * otherwise.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Data.Odbc;
using System.Web.UI.WebControls;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        /// <summary>
        /// Returns true only when caminho resolves to a path strictly inside baseDir. Both paths go
        /// through Path.GetFullPath and are compared case-insensitively, so ".." segments are
        /// resolved before the test. Example: with base C:\Srv, the path C:\Srv\..\x.db resolves to
        /// C:\x.db and fails, while C:\Srv\a.db passes. A path equal to the base itself fails the
        /// length test, and any exception from GetFullPath (bad characters, empty input) yields
        /// false.
        /// </summary>
        private static bool CaminhoDentroDaBase(string baseDir, string caminho)
        {
            try
            {
                // Appending a backslash before resolving makes the base end in a separator, so a
                // sibling such as C:\SrvOld does not pass the StartsWith test against C:\Srv.
                string baseFull = Path.GetFullPath(String.Format("{0}\\", baseDir));
                // Guarantees the trailing separator whatever form GetFullPath returns, because the
                // prefix test below depends on it.
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(caminho);
                return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the SQL Server product whose Codigo equals Produto into the SQLite Produto table,
        /// taking the VAT flag and rate from TabIva. One insert runs per matching row, so a code
        /// with no match inserts nothing and still returns "". On success both connections stay
        /// open for the caller. On any exception both are closed and disposed here, and the reply
        /// is "exp_CopiaProdutoVAUtil " followed by the message, so the caller must not reuse them
        /// after a failure.
        /// </summary>
        string CopiaProdutoVAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            StringBuilder inssql = new StringBuilder();

            StringBuilder sb = new StringBuilder();

            sb.Append(" Select Produtos.Foto,Produtos.Observa, Produtos.Codigo,Produtos.Descricao,Produtos.DescricaoAgeMar, Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4, ");
            sb.Append(" Produtos.ControloRef, TabIva.Incluido, TabIva.Taxa, Produtos.ControloRef_DtValidade, Produtos.UnidadeVenda, Produtos.UltPrecoCompra, Produtos.UltPrecoCusto, Produtos.PrecoMedioCusto ");
            // The left outer join keeps products whose IvaTabVenda has no TabIva row; their
            // Incluido and Taxa come back as database nulls and are passed through MainMod.drint
            // and MainMod.drdecimal.
            sb.Append(" From Produtos with (nolock)  Left outer join TabIva on TabIva.Codigo=Produtos.IvaTabVenda  where Produtos.Codigo=@Produto ");
            SqlCommand comm = new SqlCommand();
            comm.Connection = connSQL;
            // SqlClient sends at most 15 characters of Produto for this VarChar size.
            comm.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = Produto;
            comm.CommandText = sb.ToString();

            // The insert command and its parameter set are built once; only the parameter values
            // change for each row read.
            SQLiteCommand SQLcomm = new SQLiteCommand();
            SQLcomm.Connection = connSQLite;
            SQLcomm.Parameters.Clear();
            SQLcomm.Parameters.Add("@Codigo", DbType.String);
            SQLcomm.Parameters.Add("@Descricao", DbType.String);
            SQLcomm.Parameters.Add("@DescricaoAgeMar", DbType.String);
            SQLcomm.Parameters.Add("@PrecoVenda1", DbType.Decimal);
            SQLcomm.Parameters.Add("@PrecoVenda2", DbType.Decimal);
            SQLcomm.Parameters.Add("@PrecoVenda3", DbType.Decimal);
            SQLcomm.Parameters.Add("@PrecoVenda4", DbType.Decimal);
            SQLcomm.Parameters.Add("@ControloRef", DbType.Int32);
            SQLcomm.Parameters.Add("@IvaIncluido", DbType.Int32);
            SQLcomm.Parameters.Add("@TaxaIva", DbType.Decimal);
            SQLcomm.Parameters.Add("@UnidadeVenda", DbType.String);
            SQLcomm.Parameters.Add("@ControloRef_DtValidade", DbType.Int32);
            SQLcomm.Parameters.Add("@Foto", DbType.Object);
            SQLcomm.Parameters.Add("@Observa", DbType.String);
            SQLcomm.Parameters.Add("@UltPrecoCompra", DbType.Decimal);
            SQLcomm.Parameters.Add("@UltPrecoCusto", DbType.Decimal);
            SQLcomm.Parameters.Add("@PrecoMedioCusto", DbType.Decimal);

            // The column list and VALUES list are in the same order, and parameters bind by name,
            // so the order of the Add calls above does not have to match.
            inssql.Append("Insert Into Produto (");
            inssql.Append(" Codigo, Descricao, DescricaoAgeMar, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, UnidadeVenda, ControloRef, IvaIncluido, TaxaIva, ControloRef_DtValidade, Foto, Observa, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto ");
            inssql.Append(") Values (");
            inssql.Append(" @Codigo, @Descricao, @DescricaoAgeMar, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4,@UnidadeVenda, @ControloRef, @IvaIncluido, @TaxaIva, @ControloRef_DtValidade, @Foto, @Observa, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto ");
            inssql.Append(")");

            SQLcomm.CommandText = inssql.ToString();

            try
            {
                SqlDataReader DRoutro = comm.ExecuteReader();
                while (DRoutro.Read())
                {
                    SQLcomm.Parameters["@Codigo"].Value = DRoutro["Codigo"].ToString();
                    SQLcomm.Parameters["@Descricao"].Value = DRoutro["Descricao"].ToString();
                    SQLcomm.Parameters["@DescricaoAgeMar"].Value = DRoutro["DescricaoAgeMar"].ToString();
                    SQLcomm.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(DRoutro["PrecoVenda1"]);
                    SQLcomm.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(DRoutro["PrecoVenda2"]);
                    SQLcomm.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(DRoutro["PrecoVenda3"]);
                    SQLcomm.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(DRoutro["PrecoVenda4"]);
                    SQLcomm.Parameters["@UnidadeVenda"].Value = DRoutro["UnidadeVenda"];
                    SQLcomm.Parameters["@IvaIncluido"].Value = MainMod.drint(DRoutro["Incluido"]);
                    SQLcomm.Parameters["@ControloRef"].Value = DRoutro["ControloRef"].ToString();
                    SQLcomm.Parameters["@TaxaIva"].Value = MainMod.drdecimal(DRoutro["Taxa"]);
                    SQLcomm.Parameters["@ControloRef_DtValidade"].Value = MainMod.drint(DRoutro["ControloRef_DtValidade"]);
                    SQLcomm.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(DRoutro["UltPrecoCompra"]);
                    SQLcomm.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(DRoutro["UltPrecoCusto"]);
                    SQLcomm.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(DRoutro["PrecoMedioCusto"]);

                    // Photos larger than 50000 bytes are decoded, scaled through
                    // MainMod.ScaleImage with 320 by 320 as the target, and re-encoded before
                    // storing; smaller ones are stored as read. The scaled Image is disposed right
                    // after encoding.
                    byte[] imgFile = MainMod.ObjectToByteArray(DRoutro["Foto"]);
                    if (imgFile.Length > 50000)
                    {
                        System.Drawing.Image ImageRed = MainMod.ScaleImage(MainMod.BlobToImage(DRoutro["Foto"]), 320, 320);
                        SQLcomm.Parameters["@Foto"].Value = MainMod.ImageToDB(ImageRed);
                        ImageRed.Dispose();
                    }
                    else
                    {
                        SQLcomm.Parameters["@Foto"].Value = DRoutro["Foto"];
                    }
                    SQLcomm.Parameters["@Observa"].Value = DRoutro["Observa"];

                    // Each row read produces one Produto insert; nothing here checks for an
                    // existing Produto row with the same Codigo first.
                    SQLcomm.ExecuteNonQuery();
                }
                DRoutro.Close();
                DRoutro.Dispose();

            }
            catch (Exception exc)
            {
                // On the error path, the command is disposed and both caller-supplied connections
                // are closed and disposed before the exp_ reply is returned.
                SQLcomm.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                comm.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return String.Format("exp_{0} {1}", "CopiaProdutoVAUtil", exc.Message);
            }
            // The success path disposes only the two commands; both connections remain open.
            SQLcomm.Dispose();
            comm.Dispose();
            return "";
        }


        /// <summary>
        /// Public entry point for a DocFor upload. It returns "" at once unless pp is exactly
        /// 451263. When CVerbaLic.LicInfo succeeds for the given server, user, password and
        /// database, it refuses with "exp_Contrato Expirado a" and the expiry date if that date is
        /// before today. If LicInfo returns false, the import still goes ahead in
        /// VAUtil_RecolhasDocFor0.
        /// </summary>
        public string VAUtil_RecolhasDocFor(int pp, string Data, string AssemblyKeyp, string s, string db, string u, string p,
                 string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string ret = "";
            if (pp != 451263) return "";

            CVerba VerbaUtil = new CVerba();
            string SevUrl = "";
            try
            {
                CVerbaLic verbaLic = new CVerbaLic();

                if (verbaLic.LicInfo(s, u, p, db, ref SevUrl))
                {
                    // The expiry date is compared as a string with today in yyyy-MM-dd form; this
                    // orders correctly as dates only when getDataExpiraContrato returns the same
                    // zero-padded layout.
                    if (verbaLic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", (verbaLic.getDataExpiraContrato()));
                    }
                }

            }
            catch (Exception exc)
            {
                // Any exception during the licence lookup ends the call with exp_, the message, a
                // line break, and whatever SevUrl LicInfo had set by then (empty if it was never
                // set).
                return String.Format("exp_{0}\r\n{1}", exc.Message, SevUrl);
            }
            return VAUtil_RecolhasDocFor0(Data, AssemblyKeyp, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// What VAUtil_RecolhasDocFor does once the licence check above lets it through.
        /// </summary>
        private string VAUtil_RecolhasDocFor0(string Data, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string ret = "";
            CVerba VerbaUtil = new CVerba();

            // The file path joins the server base path with the client-supplied db_filename, so
            // the name is checked against the base before anything is written. A name such as
            // ..\x.db is refused with "exp_Nome de ficheiro inválido".
            string sDBlite = String.Format("{0}\\{1}", MainMod.GetServerBasePath(), db_filename);
            if (!CaminhoDentroDaBase(MainMod.GetServerBasePath(), sDBlite))
            {
                return String.Format("exp_{0}", "Nome de ficheiro inválido");
            }
            // iProcessados counts rows inserted into PDA_DocFor, whether new or replacing an
            // unprocessed one. iExistentes counts rows skipped because the server already marks
            // them processed. Both feed the inf_ reply at the end.
            int iProcessados = 0;
            int iExistentes = 0;

            try
            {
                byte[] binHeader = db_data;

                try
                {
                    // FileMode.Create replaces any earlier upload with the same name. A write
                    // failure ends the import with an "exp_" reply.
                    FileStream fs = new FileStream(sDBlite, System.IO.FileMode.Create);
                    fs.Write(binHeader, 0, binHeader.Length);
                    fs.Close();

                }
                catch (Exception exc)
                {
                    return String.Format("exp_{0}", exc.Message);
                }


                // Runs MainMod.LimpaPlicasInSQLiteDB on the saved file before the file is opened
                // here for reading.
                MainMod.LimpaPlicasInSQLiteDB(sDBlite);

                SQLiteConnection SQLconn = new SQLiteConnection(MainMod.ConnStrDB(sDBlite));
                SQLconn.Open();


                // Obter Tabela DocFor
                SQLiteCommand SQLcomm = new SQLiteCommand(SQLconn);
                try
                {
                    SQLcomm.Connection = SQLconn;
                    StringBuilder inssql = new StringBuilder();
                    // Older uploads may lack DocFor.DescricaoAgeMar. Adding it lets the Select *
                    // below always return that column; the error raised when the column already
                    // exists is ignored.
                    inssql.AppendLine("Alter Table DocFor ADD DescricaoAgeMar text null COLLATE NOCASE ");
                    SQLcomm.CommandText = inssql.ToString();
                    SQLcomm.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer simplesmente o campo já existe
                }

                try
                {
                    // Replaces nulls with empty strings, so rows from files that only just got the
                    // column carry '' into PDA_DocFor.
                    SQLcomm.CommandText = "Update DocFor set DescricaoAgeMar='' Where DescricaoAgeMar is null";
                    SQLcomm.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer
                }

                // Rows are read into memory ordered by Tipo, Fornecedor and NumRegisto, which is
                // also the order they are inserted in. The SQLite command and adapter are disposed
                // right after, while the connection stays open until the end.
                SQLcomm.CommandText = "Select * from DocFor Order by Tipo,Fornecedor, NumRegisto ";

                SQLiteDataAdapter SQLda = new SQLiteDataAdapter(SQLcomm);
                DataTable dt = new DataTable();
                SQLda.Fill(dt);

                SQLcomm.Dispose();
                SQLda.Dispose();

                DateTime agora = DateTime.Now;

                // VERBA CONNECTION

                SqlConnection Verba_Trans_conn = new SqlConnection();
                // Two connections to the same SQL Server database are used. Verba_Trans_conn runs
                // the per-row existence lookups outside the transaction. insVerba_Trans_conn runs
                // the schema changes and then carries the transaction for deletes and inserts. A
                // command on a connection with a pending local transaction must be given that
                // transaction, which the lookup command is not.
                Verba_Trans_conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                Verba_Trans_conn.Open();

                SqlConnection insVerba_Trans_conn = new SqlConnection();
                insVerba_Trans_conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                insVerba_Trans_conn.Open();


                // VERIFICAR SE OS CAMPOS EXISTEM E CASO CONTRARIO CRIA-OS

                SqlCommand cmdPDADocFor = new SqlCommand();

                try
                {
                    cmdPDADocFor.Connection = insVerba_Trans_conn;
                    StringBuilder inssql = new StringBuilder();
                    // Each Alter Table adds a PDA_DocFor column the inserts below need, and the
                    // error is ignored when the column already exists. These run before
                    // BeginTransaction, so added columns remain even if the import is later rolled
                    // back.
                    inssql.AppendLine("Alter Table PDA_DocFor ADD Agrupamento varchar(20) NULL ");
                    cmdPDADocFor.CommandText = inssql.ToString();
                    cmdPDADocFor.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer simplesmente o campo já existe
                }

                try
                { 
                    cmdPDADocFor.Connection = insVerba_Trans_conn;
                    StringBuilder inssql = new StringBuilder();
                    inssql.AppendLine("Alter Table PDA_DocFor ADD Preco money NULL ");
                    cmdPDADocFor.CommandText = inssql.ToString();
                    cmdPDADocFor.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer simplesmente o campo já existe
                }

                try
                { 
                    cmdPDADocFor.Connection = insVerba_Trans_conn;
                    StringBuilder inssql = new StringBuilder();
                    inssql.AppendLine("Alter Table PDA_DocFor ADD PrecoAlterado smallint NULL ");
                    cmdPDADocFor.CommandText = inssql.ToString();
                    cmdPDADocFor.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer simplesmente o campo já existe
                }
                // ----------------------------------------------

                SqlCommand inscomm = new SqlCommand();
                inscomm.Connection = insVerba_Trans_conn;
                // Every delete and insert from here to Commit belongs to one transaction, so a
                // single failing row rolls back the whole upload.
                SqlTransaction trans = insVerba_Trans_conn.BeginTransaction();
                inscomm.Transaction = trans;

                try
                {

                    // All rows of one upload share this 14-digit local timestamp as Agrupamento,
                    // which fits the varchar(20) column; two uploads within the same second get
                    // the same value.
                    string SQLAgrupamento = DateTime.Now.ToString("yyyyMMddHHmmss");


                    SqlCommand SqlcommExiste = new SqlCommand();
                    SqlcommExiste.Connection = Verba_Trans_conn;
                    // Looks up an earlier copy of the row by identifica, read with nolock on the
                    // lookup connection; only the first returned row is examined.
                    SqlcommExiste.CommandText = "Select NumRegisto,Processado from PDA_DocFor with (nolock) Where identifica=@identifica";
                    SqlcommExiste.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow row in dt.Rows)
                    {
                        string Sigla = row["Utilizador"].ToString();
                        string Vendedor = row["Vendedor"].ToString();
                        string Fornecedor = row["Fornecedor"].ToString();
                        string DocumentoCompra = row["Tipo"].ToString();
                        string Localizacao = row["Localizacao"].ToString();

                        string Produto = row["Produto"].ToString();
                        string Descricao = row["Descricao"].ToString();
                        string DescricaoAgeMar = row["DescricaoAgeMar"].ToString();
                        decimal Quantidade = MainMod.drdecimal(row["Quantidade"].ToString());

                        string REF0 = row["Ref0C"].ToString();
                        string REF1 = row["Ref1C"].ToString();
                        string RefDtValidade = row["RefDtValidade"].ToString();
                        string Identifica = row["identifica"].ToString();
                        string SAFT_Serialnumber = row["SAFT_SerialNumber"].ToString();
                        int PrecoAlterado = MainMod.drint(row["PrecoAlterado"]);
                        decimal Preco = MainMod.drdecimal(row["Preco"]);

                        SqlcommExiste.Parameters["@identifica"].Value = Identifica;

                        String lProcessado = "";
                        SqlDataReader drVerba1 = SqlcommExiste.ExecuteReader();

                        // Decides per row. No server row gives N, meaning insert. A row with
                        // Processado N gives A, meaning delete then insert. Processado S counts as
                        // existing and is skipped. Any other Processado value leaves lProcessado
                        // empty, so the row is skipped without being counted.
                        if (drVerba1.Read())
                        {
                            if (drVerba1["Processado"].ToString().Equals("N"))
                            {
                                // Já existe mas nao está processado -> Nova Recolha
                                lProcessado = "A";
                            }
                            else if (drVerba1["Processado"].ToString().Equals("S"))
                            {
                                iExistentes++;
                            }
                        }
                        else
                        {
                            lProcessado = "N";
                        }

                        // The reader must be closed on each pass: the same command and connection
                        // are reused for the next row, and an open SqlDataReader blocks further
                        // commands on its connection unless MARS is enabled.
                        drVerba1.Close();


                        // The delete runs inside the transaction, so if a later row fails the old
                        // server row is restored by the rollback.
                        if (lProcessado.Equals("A"))
                        {
                            // Se ja existe, apaga-a
                            inscomm.CommandText = "Delete from pda_docfor where identifica=@identifica";
                            inscomm.Parameters.Clear();
                            inscomm.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            inscomm.ExecuteNonQuery();
                            lProcessado = "N";
                        }

                        StringBuilder inssql = new StringBuilder();
                        if (lProcessado.Equals("N"))
                        {
                            // Replaced rows are counted here too, so iProcessados includes both
                            // new rows and re-sent unprocessed ones.
                            iProcessados++;
                            inssql.Append("Insert into PDA_DocFor (Agrupamento,Utilizador,Vendedor,Fornecedor,Tipo,Localizacao,Produto,Descricao,DescricaoAgemar, Quantidade,Ref0,Ref1,RefDtValidade,Identifica,Processado, Saft_SerialNumber, Preco, PrecoAlterado) ");
                            // Processado is written as the literal 'N', so every inserted row
                            // starts unprocessed whatever its state in the uploaded file.
                            inssql.Append(" VALUES (@Agrupamento,@Utilizador,@Vendedor,@Fornecedor,@Tipo,@Localizacao,@Produto,@Descricao,@DescricaoAgemar, @Quantidade,@Ref0,@Ref1,@RefDtValidade, @Identifica,'N', @Saft_SerialNumber, @Preco, @PrecoAlterado)");

                            inscomm.CommandText = inssql.ToString();
                            inscomm.Parameters.Clear();
                            // For sized VarChar parameters, SqlClient sends at most that many
                            // characters. Longer values are cut; for example, a three-character
                            // Utilizador is stored as its first two.
                            inscomm.Parameters.Add("@Agrupamento", SqlDbType.VarChar, 20).Value = SQLAgrupamento;
                            inscomm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Sigla;
                            inscomm.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            inscomm.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = Fornecedor;
                            inscomm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = DocumentoCompra;
                            inscomm.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                            inscomm.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                            inscomm.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
                            inscomm.Parameters.Add("@DescricaoAgeMar", SqlDbType.VarChar, 50).Value = DescricaoAgeMar;
                            inscomm.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;
                            inscomm.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = REF0;
                            inscomm.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = REF1;
                            inscomm.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = RefDtValidade;
                            inscomm.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            inscomm.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text).Value = SAFT_Serialnumber;
                            inscomm.Parameters.Add("@Preco", SqlDbType.Money).Value = Preco;
                            inscomm.Parameters.Add("@PrecoAlterado", SqlDbType.SmallInt).Value = PrecoAlterado;

                            inscomm.ExecuteNonQuery();
                        }

                    }


                    // Preenche resposta de transferencia
                    ret = "0";
                    // ret becomes 0 only after the loop finishes. If Commit then throws, the catch
                    // replaces ret with an exp_ message and attempts a rollback.
                    trans.Commit();

                }
                catch (Exception exc)
                {
                    // After a rollback, execution falls through to the normal connection closes
                    // below. Only a Rollback that itself throws, or a failure outside this block,
                    // reaches the outer catch.
                    ret = String.Format("exp_{0}", exc.Message);
                    trans.Rollback();
                }
                insVerba_Trans_conn.Close();
                insVerba_Trans_conn.Dispose();

                Verba_Trans_conn.Close();
                Verba_Trans_conn.Dispose();
                // FECHAR Base de DADOS VERBA

                SQLconn.Close();
                SQLconn.Dispose();
            }
            catch (Exception exc)
            {
                ret = String.Format("exp_{0}", exc.Message);
            }

            // The inf_ replies replace 0 only when something was counted. Example: 3 rows already
            // processed and 5 inserted give the first message with 3 and 5. 4 processed and none
            // inserted give the second. 0 and 0 leave the reply as 0.
            if (ret.ToLower().StartsWith("exp_"))
            {
                return ret;
            }
            else
            {
                if (iExistentes > 0 && iProcessados > 0)
                {
                    ret = String.Format("inf_Existem {0} produtos já processados da recolha enviada que foram ignorados.\nOs restantes {1} foram processados com sucesso.", iExistentes, iProcessados);
                }
                else if (iExistentes > 0 && iProcessados == 0)
                {
                    ret = String.Format("inf_{0} produtos enviados foram ignorados porque já foram processados!", iExistentes);
                }
                else if (iProcessados > 0)
                {
                    ret = String.Format("inf_{0} produtos enviados e processados com sucesso !", iProcessados);
                }
            }


            return ret;
        }

        /// <summary>
        /// Public entry point for a DocCli upload, with the same pp gate and licence expiry check
        /// as VAUtil_RecolhasDocFor. If LicInfo returns false, the check is skipped and the import
        /// goes ahead in VAUtil_RecolhasDocCli0.
        /// </summary>
        public string VAUtil_RecolhasDocCli(int pp, string Data, string AssemblyKeyp, string s, string db, string u, string p,
            string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string ret = "";
            if (pp != 451263) return "";

            CVerba VerbaUtil = new CVerba();
            string SevUrl = "";

            try
            {
                CVerbaLic verbaLic = new CVerbaLic();

                if (verbaLic.LicInfo(s, u, p, db, ref SevUrl))
                {
                    if (verbaLic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", (verbaLic.getDataExpiraContrato()));
                    }
                }


            }
            catch (Exception exc)
            {
                return String.Format("exp_{0}\r\n{1}", exc.Message, SevUrl);

            }
            return VAUtil_RecolhasDocCli0(Data, AssemblyKeyp, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// What VAUtil_RecolhasDocCli does once the licence check above lets it through.
        /// </summary>
        private string VAUtil_RecolhasDocCli0(string Data, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string ret = "";
            CVerba VerbaUtil = new CVerba();

            // Applies the same containment check on db_filename as the DocFor import, before the
            // file is written.
            string sDBlite = String.Format("{0}\\{1}", MainMod.GetServerBasePath(), db_filename);
            if (!CaminhoDentroDaBase(MainMod.GetServerBasePath(), sDBlite))
            {
                return String.Format("exp_{0}", "Nome de ficheiro inválido");
            }

            try
            {
                byte[] binHeader = db_data;

                try
                {
                    // FileMode.Create replaces any earlier upload with the same name.
                    FileStream fs = new FileStream(sDBlite, System.IO.FileMode.Create);
                    fs.Write(binHeader, 0, binHeader.Length);
                    fs.Close();

                }
                catch (Exception exc)
                {
                    return String.Format("exp_{0}", exc.Message);
                }

                // Runs on the saved file before it is opened below.
                MainMod.LimpaPlicasInSQLiteDB(sDBlite);


                SQLiteConnection SQLconn = new SQLiteConnection(MainMod.ConnStrDB(sDBlite));
                SQLconn.Open();


                // Obter Tabela DocCli
                SQLiteCommand SQLcomm = new SQLiteCommand(SQLconn);

                // Unlike the DocFor import, no columns are added to the SQLite file, so DocCli
                // must already have every column read below.
                SQLcomm.CommandText = "Select * from DocCli Order by Tipo,Cliente, NumRegisto";

                SQLiteDataAdapter SQLda = new SQLiteDataAdapter(SQLcomm);
                DataTable dt = new DataTable();
                SQLda.Fill(dt);

                SQLcomm.Dispose();
                SQLda.Dispose();

                DateTime agora = DateTime.Now;

                // VERBA CONNECTION

                SqlConnection Verba_Trans_conn = new SqlConnection();
                Verba_Trans_conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                Verba_Trans_conn.Open();

                SqlConnection insVerba_Trans_conn = new SqlConnection();
                insVerba_Trans_conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                insVerba_Trans_conn.Open();


                // VERIFICAR SE OS CAMPOS EXISTEM E CASO CONTRARIO CRIA-OS

                SqlCommand cmdPDADocCli = new SqlCommand();

                // Only Agrupamento is added to PDA_DocCli, before the transaction starts; the
                // error when it already exists is ignored.
                try
                {
                    cmdPDADocCli.Connection = insVerba_Trans_conn;
                    StringBuilder inssql = new StringBuilder();
                    inssql.AppendLine("Alter Table PDA_DocCli ADD Agrupamento varchar(20) NULL ");
                    cmdPDADocCli.CommandText = inssql.ToString();
                    cmdPDADocCli.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    // Nada a faer simplesmente o campo já existe
                }

                SqlCommand inscomm = new SqlCommand();
                inscomm.Connection = insVerba_Trans_conn;
                SqlTransaction trans = insVerba_Trans_conn.BeginTransaction();
                inscomm.Transaction = trans;

                try
                {
                    
                    // Every row of this upload shares this 14-digit timestamp, as in the DocFor
                    // import.
                    string SQLAgrupamento = DateTime.Now.ToString("yyyyMMddHHmmss");

                    SqlCommand SqlcommExiste = new SqlCommand();
                    SqlcommExiste.Connection = Verba_Trans_conn;
                    SqlcommExiste.CommandText = "Select NumRegisto,Processado from PDA_DocCli with (nolock) Where identifica=@identifica";
                    SqlcommExiste.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow row in dt.Rows)
                    {
                        string Sigla = row["Utilizador"].ToString();
                        string Vendedor = row["Vendedor"].ToString();
                        // The Cliente column is read into Fornecedor and sent as @Cliente.
                        string Fornecedor = row["Cliente"].ToString();
                        string DocumentoCompra = row["Tipo"].ToString();
                        string Localizacao = row["Localizacao"].ToString();

                        string Produto = row["Produto"].ToString();
                        string Descricao = row["Descricao"].ToString();
                        decimal Quantidade = MainMod.drdecimal(row["Quantidade"].ToString());

                        string REF0 = row["Ref0C"].ToString();
                        string REF1 = row["Ref1C"].ToString();
                        string RefDtValidade = row["RefDtValidade"].ToString();
                        string Identifica = row["identifica"].ToString();
                        string SAFT_Serialnumber = row["SAFT_SerialNumber"].ToString();

                        SqlcommExiste.Parameters["@identifica"].Value = Identifica;

                        String lProcessado = "";
                        SqlDataReader drVerba1 = SqlcommExiste.ExecuteReader();

                        // A row is inserted when identifica is new, deleted and reinserted when
                        // the server copy has Processado N, and skipped otherwise. No counts are
                        // kept, so the reply on success is 0.
                        if (drVerba1.Read())
                        {
                            if (drVerba1["Processado"].ToString().Equals("N"))
                            {
                                // Já existe mas nao está processado -> Nova Recolha
                                lProcessado = "A";
                            }
                        }
                        else
                        {
                            lProcessado = "N";
                        }

                        // Closed on each pass because the lookup command and its connection are
                        // reused for the next row.
                        drVerba1.Close();


                        if (lProcessado.Equals("A"))
                        {
                            // Se ja existe, apaga-a
                            inscomm.CommandText = "Delete from pda_doccli where identifica=@identifica";
                            inscomm.Parameters.Clear();
                            inscomm.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            inscomm.ExecuteNonQuery();
                            lProcessado = "N";
                        }

                        StringBuilder inssql = new StringBuilder();
                        // Processado is written as 'N'. Unlike PDA_DocFor, no DescricaoAgeMar,
                        // Preco or PrecoAlterado values are sent.
                        if (lProcessado.Equals("N"))
                        {
                            inssql.Append("Insert into PDA_Doccli (" +
                              "Agrupamento, Utilizador,Vendedor,Cliente,Tipo,Localizacao,Produto,Descricao,Quantidade,Ref0,Ref1,RefDtValidade,Identifica,Processado, Saft_SerialNumber" +
                              ") VALUES (" +
                              "@Agrupamento, @Utilizador,@Vendedor,@Cliente,@Tipo,@Localizacao,@Produto,@Descricao,@Quantidade,@Ref0,@Ref1,@RefDtValidade,@Identifica,'N', @Saft_SerialNumber" +
                              ")"
                            );

                            inscomm.CommandText = inssql.ToString();
                            inscomm.Parameters.Clear();
                            inscomm.Parameters.Add("@Agrupamento", SqlDbType.VarChar, 20).Value = SQLAgrupamento;
                            inscomm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Sigla;
                            inscomm.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            inscomm.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Fornecedor;
                            inscomm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = DocumentoCompra;
                            inscomm.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                            inscomm.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                            inscomm.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
                            inscomm.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;
                            inscomm.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = REF0;
                            inscomm.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = REF1;
                            inscomm.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = RefDtValidade;
                            inscomm.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            inscomm.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text).Value = SAFT_Serialnumber;

                            inscomm.ExecuteNonQuery();
                        }

                    }

                    // Preenche resposta de transferencia
                    ret = "0";
                    // Commit runs only after every row has succeeded; a failure anywhere in the
                    // loop, or in Commit itself, goes to the catch below.
                    trans.Commit();

                }
                catch (Exception exc)
                {
                    ret = String.Format("exp_{0}", exc.Message);
                    trans.Rollback();
                    // Rethrowing sends control to the outer catch, which sets the returned "exp_"
                    // message. The connection closes below are not reached on this path, so the
                    // connections are closed here first.
                    insVerba_Trans_conn.Close();
                    insVerba_Trans_conn.Dispose();
                    Verba_Trans_conn.Close();
                    Verba_Trans_conn.Dispose();
                    SQLconn.Close();
                    SQLconn.Dispose();
                    throw;
                }

                // On the normal path, both SQL Server connections and the SQLite connection are
                // closed; the uploaded file stays on disk.
                insVerba_Trans_conn.Close();
                insVerba_Trans_conn.Dispose();

                Verba_Trans_conn.Close();
                Verba_Trans_conn.Dispose();


                // FECHAR Base de DADOS VERBA
                SQLconn.Close();
                SQLconn.Dispose();
            }
            catch (Exception exc)
            {
                // Reached through the rethrow above or through any earlier failure, such as
                // opening the SQLite file, reading it, or opening a connection; the reply is exp_
                // followed by the message.
                ret = String.Format("exp_{0}", exc.Message);
            }

            // The reply is 0 on success; failures start with exp_.
            return ret;
        }

    }
}
