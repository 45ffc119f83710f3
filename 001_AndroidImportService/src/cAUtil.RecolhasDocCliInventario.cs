/*
 * Imports handheld collection data into SQL Server staging tables. The device uploads it as a
 * SQLite database file. Each public entry point checks a fixed pass value and a licence, then
 * hands over to its _AposLicenca method. That method writes the uploaded bytes under the server
 * base path and reads rows from the SQLite file. It copies them into PDA_ tables inside one
 * transaction on a second SQL Server connection, while the first connection only looks up rows
 * already stored. Results come back as strings: "0" on success, "inf_" for summaries, "exp_" plus
 * a message on failure, and "" for a wrong pass value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using HtmlAgilityPack;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Decides whether fileName, resolved against basePath, lands strictly inside basePath.
        /// Both paths go through Path.GetFullPath, so segments such as ".." are resolved before the
        /// comparison. Example: basePath "C:\srv" and fileName "..\x.db" give fileFull "C:\x.db",
        /// which does not start with "C:\srv\", so the result is false.
        /// </summary>
        private static bool AUtil_FicheiroNaPastaBase(string basePath, string fileName)
        {
            // A null or empty name is refused before any path work, so it never resolves to the
            // base folder itself.
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            // Any exception from GetFullPath, for example from characters it cannot accept, is
            // treated as a name outside the base folder.
            try
            {
                string baseFull = Path.GetFullPath(string.Format("{0}\\", basePath));
                string fileFull = Path.GetFullPath(string.Format("{0}\\{1}", basePath, fileName));
                // The trailing backslash on baseFull stops a sibling folder such as "C:\srv2\x"
                // from passing the prefix test against "C:\srv". The length test rejects a name
                // such as "." that resolves to the base folder itself. Case is ignored in the
                // comparison.
                return fileFull.Length > baseFull.Length && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Entry point for the client-document upload. Validation happens in order: pass value,
        /// then licence, then the import. The first failing step returns at once, and no file is
        /// written until both checks pass.
        /// </summary>
        public string AUtil_RecolhasDocCli(int pp, string Data, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string res = "";

            // A wrong pass value yields an empty string rather than an "exp_" message, so the
            // caller sees neither success nor an error text.
            if (pp != 451263)
            {
                return "";
            }

            try
            {
                FenraTroLic ca0 = new FenraTroLic();
                // The licence is built from sl, ul and pl. The application entry "GES123" must
                // exist in it for the import to go on.
                LicencasMan.Licenca_File las = ca0.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao la0 = null;

                la0 = las.Lic.GetAplicacao("GES123");
                if (la0 != null)
                {
                    // This is a string comparison against today formatted as yyyy-MM-dd. It orders
                    // like a date only when DataFimContrato uses the same layout. An end date
                    // earlier than today returns the expiry message carrying that end date.
                    if (la0.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return "exp_Contrato Expirado a " + la0.DataFimContrato;
                    }
                }
                else
                {
                    // The licence loaded but has no entry for this application.
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception e)
            {
                // Failures while reading the licence end up here, including a null las or las.Lic,
                // which shows as a NullReferenceException message.
                return "exp_" + e.Message;
            }
            // Reached only with a non-expired licence entry. The import result string is returned
            // unchanged.
            return AUtil_RecolhasDocCli_AposLicenca(s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// The work of AUtil_RecolhasDocCli once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_RecolhasDocCli_AposLicenca(string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            // Stays "" only until the outer try assigns "0" or an "exp_" message.
            string res = "";

            string basepath = MainMod.GetServerBasePath();
            // The name is checked before anything is written, so an upload cannot create or
            // overwrite a file outside the base folder.
            if (!AUtil_FicheiroNaPastaBase(basepath, db_filename))
            {
                return "exp_Nome de ficheiro inválido!";
            }
            // Built with the same format as inside AUtil_FicheiroNaPastaBase, so the checked path
            // is the one written.
            string localfilename = string.Format("{0}\\{1}", basepath, db_filename);

            try
            {
                byte[] data = db_data;
                try
                {
                    // FileMode.Create overwrites any earlier upload with the same name. On a write
                    // error the import stops and the message is returned as an "exp_" error.
                    FileStream r = new FileStream(localfilename, FileMode.Create);
                    r.Write(data, 0, data.Length);
                    r.Close();
                }
                catch (Exception e)
                {
                    return "exp_" + e.Message;
                }

                // Runs after the upload is fully written and before the SQLite connection opens.
                MainMod.LimpaPlicasInSQLiteDB(localfilename, "", "");

                SQLiteConnection locdb0 = new SQLiteConnection(MainMod.ConnStrDB(localfilename));
                locdb0.Open();

                SQLiteCommand cmd0 = new SQLiteCommand(locdb0);
                // The order set here is the order in which rows are inserted into PDA_DocCli.
                cmd0.CommandText = "Select * from DocCli Order by Tipo,Cliente, NumRegisto";
                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd0);
                DataTable dtDocCli = new DataTable();
                // The whole DocCli table is held in memory. locdb0 stays open because Configura
                // and MVO_Movimentos are read from it later.
                da.Fill(dtDocCli);

                DateTime datasys = DateTime.Now;

                // cn serves only the lookups of existing rows. cn2 carries the transaction for all
                // writes. A second connection lets cmdProcessado run without being enlisted in sqltr.
                SqlConnection cn = new SqlConnection();
                // Both connections are built from the same s, db, u and p, so they reach the same
                // database.
                cn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cn.Open();

                SqlConnection cn2 = new SqlConnection();
                cn2.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cn2.Open();

                // Adds the Agrupamento column on each call. Any error, such as the column already
                // existing, is swallowed so later imports continue. This runs before sqltr begins,
                // so a later rollback does not undo it.
                SqlCommand sqlc1 = new SqlCommand();
                try
                {
                    sqlc1.Connection = cn2;
                    StringBuilder sqlc1cmd = new StringBuilder();
                    sqlc1cmd.AppendLine("Alter Table PDA_DocCli ADD Agrupamento varchar(20) NULL ");
                    sqlc1.CommandText = sqlc1cmd.ToString();
                    sqlc1.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                }

                string prefixoPDA = "";
                string comandoPDA = "";
                string prefixoServidor = "";
                string comandoServidor = "";

                SQLiteCommand cmdComando = new SQLiteCommand();
                cmdComando.CommandText = "Select Comando from Configura";
                cmdComando.Connection = locdb0;
                SQLiteDataReader drComando = cmdComando.ExecuteReader();
                // Only the first Configura row is read. prefixoPDA is the text before the first ';' and comandoPDA
                // is the whole command text.
                if (drComando.Read())
                {
                    comandoPDA = drComando["Comando"].ToString();
                    if (comandoPDA.Trim().Length > 0)
                    {
                        string[] descricao = comandoPDA.Split(';');
                        prefixoPDA = descricao[0];
                    }
                }
                drComando.Close();
                SqlCommand cmd2 = new SqlCommand();
                cmd2.Connection = cn2;
                cmd2.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drServico = cmd2.ExecuteReader();
                // The server's stored command is read the same way. If PDA_Servico is empty,
                // prefixoServidor stays "".
                if (drServico.Read())
                {
                    comandoServidor = drServico["Comando"].ToString();
                    if (comandoServidor.Trim().Length > 0)
                    {
                        string[] descricao = comandoServidor.Split(';');
                        prefixoServidor = descricao[0];
                    }
                }
                drServico.Close();
                drServico.Dispose();
                // CompareTo compares the prefixes as text, not as numbers, so "10" sorts before
                // "9". An empty server prefix is beaten by any non-empty device prefix, so the
                // first command is stored.
                if (prefixoPDA.CompareTo(prefixoServidor) > 0)
                {
                    if (comandoPDA.Trim().Length > 0)
                    {
                        // The delete followed by the insert leaves exactly one PDA_Servico row.
                        // Both run on cn2 before sqltr begins, so they commit on their own and
                        // stay even if the import later rolls back.
                        cmd2.CommandText = "Delete from PDA_Servico";
                        cmd2.ExecuteNonQuery();
                        cmd2.Parameters.Add("@Comando", SqlDbType.Text).Value = comandoPDA;
                        cmd2.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                        cmd2.ExecuteNonQuery();
                    }
                }
                cmd2.Dispose();

                // Collects the identifica of every DocCli row, already processed or not. It later
                // selects which MVO_Movimentos rows to copy.
                List<string> lst0 = new List<string>();

                SqlCommand cmd3 = new SqlCommand();
                cmd3.Connection = cn2;
                // From here all writes through cmd3 share sqltr. Either every document row and
                // movement of this upload is stored, or none is.
                SqlTransaction sqltr = cn2.BeginTransaction();
                cmd3.Transaction = sqltr;
                try
                {
                    // One 14-character timestamp marks every row of this upload, so all rows
                    // inserted by one call share the same Agrupamento.
                    string dataagrupamento = DateTime.Now.ToString("yyyyMMddHHmmss");

                    SqlCommand cmdProcessado = new SqlCommand();
                    cmdProcessado.Connection = cn;
                    // The nolock hint keeps this read on cn from waiting on locks that sqltr holds
                    // on rows written earlier in the loop. It can therefore see those uncommitted
                    // rows, so a repeated identifica in the same file finds the row just inserted.
                    cmdProcessado.CommandText = "Select NumRegisto,Processado from PDA_DocCli with (nolock) Where identifica=@identifica";
                    cmdProcessado.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow dr in dtDocCli.Rows)
                    {
                        string Utilizador = dr["Utilizador"].ToString();
                        string Vendedor = dr["Vendedor"].ToString();
                        string Cliente = dr["Cliente"].ToString();
                        string Tipo = dr["Tipo"].ToString();
                        string Armazem = dr["Armazem"].ToString();
                        string Localizacao = dr["Localizacao"].ToString();
                        string Produto = dr["Produto"].ToString();
                        string Descricao = dr["Descricao"].ToString();
                        decimal Quantidade = MainMod.drdecimal(dr["Quantidade"].ToString());
                        string Lote = dr["LoteC"].ToString();
                        string LoteD = dr["LoteD"].ToString();
                        string LoteDataFabrico = dr["LoteDataFabrico"].ToString();
                        string LoteDataValidade = dr["LoteDataValidade"].ToString();
                        string Estacao = dr["EstacaoC"].ToString();
                        string EstacaoD = dr["EstacaoD"].ToString();
                        string Sexo = dr["SexoC"].ToString();
                        string SexoD = dr["SexoD"].ToString();
                        string Referencia = dr["ReferenciaC"].ToString();
                        string ReferenciaD = dr["ReferenciaD"].ToString();
                        string Modelo = dr["ModeloC"].ToString();
                        string ModeloD = dr["ModeloD"].ToString();
                        string Cor = dr["CorC"].ToString();
                        string CorD = dr["CorD"].ToString();
                        string Tamanho = dr["TamanhoC"].ToString();
                        string TamanhoD = dr["TamanhoD"].ToString();
                        string Comprimento = dr["ComprimentoC"].ToString();
                        string ComprimentoD = dr["ComprimentoD"].ToString();
                        string Fornc = dr["Fornecedor"].ToString();
                        string Identifica = dr["identifica"].ToString();
                        string Saft_SerialNumber = dr["SAFT_SerialNumber"].ToString();
                        string UDI = dr["UDI"].ToString();

                        cmdProcessado.Parameters["@identifica"].Value = Identifica;
                        // Added before the lookup, so movements are copied even for documents that
                        // are skipped as already processed.
                        lst0.Add(Identifica);

                        string processado = "";
                        SqlDataReader drProcessado = cmdProcessado.ExecuteReader();

                        // Three outcomes follow. No row gives "N" (insert). A row with Processado
                        // 'N' gives "A" (replace). Any other Processado gives "" (skip). Only the
                        // first matching row is read.
                        if (drProcessado.Read())
                        {
                            if (drProcessado["Processado"].ToString().Equals("N")) { processado = "A"; }
                        }
                        else
                        {
                            processado = "N";
                        }
                        drProcessado.Close();


                        // A replace deletes every row with this identifica, then switches to "N"
                        // so the insert below runs.
                        if (processado.Equals("A"))
                        {
                            cmd3.CommandText = "Delete from pda_doccli where identifica=@identifica";
                            cmd3.Parameters.Clear();
                            cmd3.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmd3.ExecuteNonQuery();
                            processado = "N";
                        }

                        StringBuilder sqlcmd = new StringBuilder();
                        if (processado.Equals("N"))
                        {
                            // New rows always start with Processado 'N', so a later upload of the
                            // same identifica replaces them until something else changes that
                            // flag.
                            sqlcmd.Append(@"Insert into PDA_Doccli (Agrupamento, Utilizador,Vendedor,Cliente,Tipo,Armazem,Localizacao,Produto,Descricao,Quantidade,Lote,LoteDataFabrico,LoteDataValidade,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho,Comprimento,Identifica,Fornecedor,Processado, Saft_SerialNumber, UDI) ");
                            sqlcmd.Append(@" VALUES (@Agrupamento, @Utilizador,@Vendedor,@Cliente,@Tipo,@Armazem,@Localizacao,@Produto,@Descricao,@Quantidade,@Lote,@LoteDataFabrico,@LoteDataValidade,@Estacao,@Sexo,@Referencia,@Modelo,@Cor,@Tamanho,@Comprimento,@Identifica,@Fornecedor,'N', @Saft_SerialNumber, @UDI)");
                            cmd3.CommandText = sqlcmd.ToString();
                            // cmd3 is shared with the delete above and with the movement writes,
                            // so its parameters are cleared before each new statement.
                            cmd3.Parameters.Clear();

                            cmd3.Parameters.Add("@Agrupamento", SqlDbType.VarChar, 20).Value = dataagrupamento;
                            cmd3.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                            cmd3.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmd3.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                            cmd3.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                            cmd3.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;
                            cmd3.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                            cmd3.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                            cmd3.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
                            // Quantidade is sent as Money, after MainMod.drdecimal has parsed the
                            // text read from SQLite.
                            cmd3.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;
                            cmd3.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = Lote;
                            cmd3.Parameters.Add("@LoteDataFabrico", SqlDbType.VarChar, 10).Value = LoteDataFabrico;
                            cmd3.Parameters.Add("@LoteDataValidade", SqlDbType.VarChar, 10).Value = LoteDataValidade;
                            cmd3.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = Estacao;
                            cmd3.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = Sexo;
                            cmd3.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = Referencia;
                            cmd3.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = Modelo;
                            cmd3.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = Cor;
                            cmd3.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = Tamanho;
                            cmd3.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = Comprimento;
                            cmd3.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = Fornc;
                            cmd3.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmd3.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text).Value = Saft_SerialNumber;
                            cmd3.Parameters.Add("@UDI", SqlDbType.Text).Value = UDI;

                            cmd3.ExecuteNonQuery();
                        }

                    }

                    // cmd0 is reused for the movement query. Its first query took no parameters,
                    // so clearing leaves it empty for the Id parameters.
                    cmd0.Parameters.Clear();
                    StringBuilder commando = new StringBuilder();
                    // The always-true NumRegisto condition lets the OR group be appended with a
                    // plain " and (...)".
                    commando.Append("Select * from MVO_Movimentos Where NumRegisto >= 0 ");
                    StringBuilder strb0 = new StringBuilder();
                    // Parameter names use the list index, so skipped empty ids leave gaps.
                    // Example: ids "a", "", "b" give "IdentificaOrigem=@Id0 Or
                    // IdentificaOrigem=@Id2".
                    for (int i = 0; i < lst0.Count; i++)
                    {
                        if (lst0[i].Length > 0)
                        {
                            if (strb0.Length > 0) { strb0.Append(" Or "); }
                            strb0.AppendFormat("IdentificaOrigem=@Id{0}", i.ToString());
                            cmd0.Parameters.Add(string.Format("Id{0}", i.ToString()), DbType.String).Value = lst0[i];
                        }
                    }
                    // When every identifica is empty, or there were no DocCli rows, no movement
                    // query runs and only the document rows are committed.
                    if (strb0.Length > 0)
                    {
                        StringBuilder strb = new StringBuilder();
                        strb.Append(commando.ToString());
                        strb.AppendFormat(" and ({0}) ", strb0.ToString());
                        cmd0.CommandText = strb.ToString();
                        SQLiteDataAdapter da0 = new SQLiteDataAdapter(cmd0);
                        DataTable dt0 = new DataTable();
                        da0.Fill(dt0);

                        foreach (DataRow dr in dt0.Rows)
                        {
                            string IdentificaOrigem = dr["IdentificaOrigem"].ToString();
                            string Acao = dr["Acao"].ToString();
                            string TipoCodigo = dr["TipoCodigo"].ToString();
                            string ProdutoWelraNor = dr["ProdutoWelraNor"].ToString();
                            string Produto = dr["Produto"].ToString();
                            string NumeroSerie = dr["NumeroSerie"].ToString();
                            string Lote = dr["Lote"].ToString();
                            string DataValidade = dr["DataValidade"].ToString();
                            string NumeroNacional = dr["NumeroNacional"].ToString();
                            string Processado = dr["Processado"].ToString();
                            string Utilizador = dr["Utilizador"].ToString();

                            // Deleting the row with the same origin, product, lot and serial
                            // number first makes a re-upload replace a movement instead of
                            // duplicating it.
                            cmd3.Parameters.Clear();
                            cmd3.Parameters.Add("@IdentificaOrigem", SqlDbType.VarChar, 40).Value = IdentificaOrigem;
                            cmd3.Parameters.Add("@ProdutoWelraNor", SqlDbType.VarChar, 15).Value = ProdutoWelraNor;
                            cmd3.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = Lote;
                            cmd3.Parameters.Add("@NumeroSerie", SqlDbType.VarChar, 20).Value = NumeroSerie;
                            cmd3.CommandText = "Delete from PDA_MVO_Movimentos Where IdentificaOrigem=@IdentificaOrigem and ProdutoWelraNor=@ProdutoWelraNor and Lote=@Lote and NumeroSerie=@NumeroSerie";
                            cmd3.ExecuteNonQuery();

                            // The four parameters from the delete are not cleared, so the insert
                            // reuses them alongside these additions.
                            cmd3.Parameters.Add("@Acao", SqlDbType.VarChar, 5).Value = Acao;
                            cmd3.Parameters.Add("@TipoCodigo", SqlDbType.VarChar, 5).Value = TipoCodigo;
                            cmd3.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                            cmd3.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = DataValidade;
                            cmd3.Parameters.Add("@NumeroNacional", SqlDbType.VarChar, 20).Value = NumeroNacional;
                            cmd3.Parameters.Add("@Processado", SqlDbType.VarChar, 1).Value = Processado;
                            cmd3.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                            StringBuilder strb2 = new StringBuilder();
                            strb2.AppendLine("Insert Into PDA_MVO_Movimentos (");
                            strb2.AppendLine("IdentificaOrigem, Acao, TipoCodigo, ProdutoWelraNor, Produto, NumeroSerie, Lote, DataValidade, NumeroNacional, Processado, Utilizador, DataSys ");
                            strb2.AppendLine(") values (");
                            // DataSys comes from the server's getDate(), not from the datasys
                            // captured earlier.
                            strb2.AppendLine("@IdentificaOrigem, @Acao, @TipoCodigo, @ProdutoWelraNor, @Produto, @NumeroSerie, @Lote, @DataValidade, @NumeroNacional, @Processado, @Utilizador, getDate() ");
                            strb2.AppendLine(") ");
                            cmd3.CommandText = strb2.ToString();
                            cmd3.ExecuteNonQuery();
                        }
                        da0.Dispose();
                        dt0.Dispose();
                    }

                    // "0" is set before Commit. If Commit throws, the catch below replaces it.
                    res = "0";
                    sqltr.Commit();
                }
                catch (Exception e)
                {
                    res = "exp_" + e.Message;
                    try
                    {
                        // Rollback sits in try/finally so the connections are closed even if the
                        // rollback itself fails. In that case the rollback's exception propagates
                        // instead of the original one.
                        sqltr.Rollback();
                    }
                    finally
                    {
                        cn2.Close();
                        cn2.Dispose();

                        cn.Close();
                        cn.Dispose();

                        locdb0.Close();
                        locdb0.Dispose();
                    }
                    // Rethrowing skips the connection closing below, so the connections are
                    // closed here, and the outer catch becomes the only place that sets the final
                    // message.
                    throw;
                }

                // Normal path: the transaction is committed, so closing cn2 loses nothing.
                cn2.Close();
                cn2.Dispose();

                cn.Close();
                cn.Dispose();

                locdb0.Close();
                locdb0.Dispose();
            }
            catch (Exception e)
            {
                // Besides rethrown import errors, this also catches failures in opening the SQLite
                // file, reading DocCli, opening the connections and syncing PDA_Servico.
                res = "exp_" + e.Message;
            }

            return res;
        }

        /// <summary>
        /// Entry point for the inventory upload, with the same pass value and licence checks as the
        /// document import. Utilizador and Vendedor come from the caller rather than from the file.
        /// </summary>
        public string AUtil_RecolhasInventario(int pp, string Utilizador, string Vendedor, string AssemblyKeyp, string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl)
        {
            string res = "";

            // As in the document import, a wrong pass value yields an empty string.
            if (pp != 451263)
            {
                return "";
            }

            try
            {
                FenraTroLic ca0 = new FenraTroLic();
                LicencasMan.Licenca_File las = ca0.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao la0 = null;

                la0 = las.Lic.GetAplicacao("GES123");
                if (la0 != null)
                {
                    // Same string-based expiry check as the document import.
                    if (la0.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return "exp_Contrato Expirado a " + la0.DataFimContrato;
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception e)
            {
                return "exp_" + e.Message;
            }
            // Vendedor is passed on and written into every inserted inventory row.
            return AUtil_RecolhasInventario_AposLicenca(Utilizador, Vendedor, s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// The work of AUtil_RecolhasInventario once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_RecolhasInventario_AposLicenca(string Utilizador, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string res = "";

            string basepath = MainMod.GetServerBasePath();
            // Same path check as the document import, before any bytes are written.
            if (!AUtil_FicheiroNaPastaBase(basepath, db_filename))
            {
                return "exp_Nome de ficheiro inválido!";
            }
            string localfilename = string.Format("{0}\\{1}", basepath, db_filename);

            try
            {
                byte[] data = db_data;
                try
                {
                    // FileMode.Create overwrites an earlier upload of the same name. A write error
                    // returns at once as an "exp_" message.
                    FileStream r = new FileStream(localfilename, FileMode.Create);
                    r.Write(data, 0, data.Length);
                    r.Close();
                }
                catch (Exception e)
                {
                    return "exp_" + e.Message;
                }

                // Runs on the written file before it is opened.
                MainMod.LimpaPlicasInSQLiteDB(localfilename, "", "");

                SQLiteConnection locdb0 = new SQLiteConnection(MainMod.ConnStrDB(localfilename));
                locdb0.Open();

                SQLiteCommand cmd0 = new SQLiteCommand(locdb0);
                // Rows are handled warehouse by warehouse, which is also the order of the
                // PDA_InventarioArmLoc updates below.
                cmd0.CommandText = "Select * from ProdutosInventario Order by Armazem, Localizacao, Lote";
                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd0);
                DataTable dtInventario = new DataTable();
                da.Fill(dtInventario);

                DateTime datasys = DateTime.Now;

                SqlConnection cn = new SqlConnection();
                cn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cn.Open();

                SqlConnection cn2 = new SqlConnection();
                cn2.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cn2.Open();

                // Same Configura-versus-PDA_Servico command sync as the document import. It also
                // runs outside the transaction and is kept if the import fails.
                string prefixoPDA = "";
                string comandoPDA = "";
                string prefixoServidor = "";
                string comandoServidor = "";
                SQLiteCommand cmdComando = new SQLiteCommand();
                cmdComando.CommandText = "Select Comando from Configura";
                cmdComando.Connection = locdb0;
                SQLiteDataReader drComando = cmdComando.ExecuteReader();
                if (drComando.Read())
                {
                    comandoPDA = drComando["Comando"].ToString();
                    if (comandoPDA.Trim().Length > 0)
                    {
                        string[] descricao = comandoPDA.Split(';');
                        prefixoPDA = descricao[0];
                    }
                }
                drComando.Close();
                SqlCommand cmd2 = new SqlCommand();
                cmd2.Connection = cn2;
                cmd2.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drServico = cmd2.ExecuteReader();
                if (drServico.Read())
                {
                    comandoServidor = drServico["Comando"].ToString();
                    if (comandoServidor.Trim().Length > 0)
                    {
                        string[] descricao = comandoServidor.Split(';');
                        prefixoServidor = descricao[0];
                    }
                }
                drServico.Close();
                drServico.Dispose();
                // Text comparison of the prefixes: the device's command replaces the server's only
                // when its prefix sorts after it.
                if (prefixoPDA.CompareTo(prefixoServidor) > 0)
                {
                    if (comandoPDA.Trim().Length > 0)
                    {
                        cmd2.CommandText = "Delete from PDA_Servico";
                        cmd2.ExecuteNonQuery();
                        cmd2.Parameters.Add("@Comando", SqlDbType.Text).Value = comandoPDA;
                        cmd2.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                        cmd2.ExecuteNonQuery();
                    }
                }
                cmd2.Dispose();

                SqlCommand cmd3 = new SqlCommand();
                cmd3.Connection = cn2;

                // All inventory writes and the PDA_InventarioArmLoc updates share sqltr.
                SqlTransaction sqltr = cn2.BeginTransaction();
                cmd3.Transaction = sqltr;

                // n1 counts rows inserted or updated. n2 counts rows skipped because their stored
                // Processado is 'S'. A stored row with any other value is skipped without being
                // counted.
                int n1 = 0;
                int n2 = 0;

                try
                {
                    SqlCommand cmdProcessado = new SqlCommand();
                    cmdProcessado.Connection = cn;
                    // As in the document import, nolock keeps this lookup on cn from waiting on
                    // locks held by sqltr.
                    cmdProcessado.CommandText = "Select Processado from PDA_ProdutosInventarioRecolha with (nolock) Where identifica=@identifica";
                    cmdProcessado.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow dr in dtInventario.Rows)
                    {
                        string Armazem = dr["Armazem"].ToString();
                        string Codigo = dr["Codigo"].ToString();
                        string Localizacao = dr["Localizacao"].ToString();
                        string Lote = dr["Lote"].ToString();
                        string Estacao = dr["Estacao"].ToString();
                        string Sexo = dr["Sexo"].ToString();
                        string Referencia = dr["Referencia"].ToString();
                        string Modelo = dr["Modelo"].ToString();
                        string Cor = dr["Cor"].ToString();
                        string Tamanho = dr["Tamanho"].ToString();
                        string Comprimento = dr["Comprimento"].ToString();
                        string Fornecedor = dr["Fornecedor"].ToString();
                        decimal Quantidade = MainMod.drdecimal(dr["Quantidade"].ToString());
                        string Identifica = dr["identifica"].ToString();
                        string SAFT_SerialNumber = dr["SAFT_SerialNumber"].ToString();
                        string UDI = dr["UDI"].ToString();
                        cmdProcessado.Parameters["@identifica"].Value = Identifica;

                        string processado = "";
                        SqlDataReader drProcessado = cmdProcessado.ExecuteReader();

                        // No stored row gives "N" (insert). Stored 'N' gives "A" (update in
                        // place). Stored 'S' is counted in n2 and left untouched.
                        if (drProcessado.Read())
                        {
                            if (drProcessado["Processado"].ToString().Equals("N")) { processado = "A"; }
                            else if (drProcessado["Processado"].ToString().Equals("S"))
                            {
                                n2++;
                            }
                        }
                        else
                        {
                            processado = "N";
                        }
                        drProcessado.Close();

                        StringBuilder sqlcmd = new StringBuilder();
                        if (processado.Equals("N"))
                        {
                            n1++;

                            // Processado starts as 'N', so a resend of the same identifica updates
                            // this row until its flag changes.
                            sqlcmd.Append(@"Insert into PDA_ProdutosInventarioRecolha (Vendedor,Produto,Armazem,Localizacao,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho,Comprimento,Fornecedor,Quantidade,Processado,Identifica, UDI, SAFT_SerialNumber) ");
                            sqlcmd.Append(@" VALUES (@Vendedor,@Produto,@Armazem,@Localizacao,@Lote,@Estacao,@Sexo,@Referencia,@Modelo,@Cor,@Tamanho,@Comprimento,@Fornecedor,@Quantidade,'N',@identifica, @UDI, @SAFT_SerialNumber)");
                            cmd3.CommandText = sqlcmd.ToString();
                            cmd3.Parameters.Clear();

                            // Vendedor comes from the method argument, and Produto comes from the
                            // row's Codigo column.
                            cmd3.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmd3.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Codigo;
                            cmd3.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;
                            cmd3.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                            cmd3.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = Lote;
                            cmd3.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = Estacao;
                            cmd3.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = Sexo;
                            cmd3.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = Referencia;
                            cmd3.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = Modelo;
                            cmd3.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = Cor;
                            cmd3.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = Tamanho;
                            cmd3.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = Comprimento;
                            cmd3.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = Fornecedor;
                            cmd3.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;
                            cmd3.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmd3.Parameters.Add("@UDI", SqlDbType.Text).Value = UDI;
                            cmd3.Parameters.Add("@SAFT_SerialNumber", SqlDbType.Text).Value = SAFT_SerialNumber;

                            cmd3.ExecuteNonQuery();
                        }
                        else if (processado.Equals("A"))
                        {
                            n1++;

                            // An update overwrites only Quantidade, UDI and SAFT_SerialNumber, so
                            // the resent quantity replaces the stored one. Example: stored 5 and
                            // resent 7 leave 7, not 12.
                            sqlcmd.Append(@"Update PDA_ProdutosInventarioRecolha Set Quantidade=@Quantidade, UDI=@UDI, SAFT_SerialNumber=@SAFT_SerialNumber Where Identifica=@identifica");
                            cmd3.CommandText = sqlcmd.ToString();
                            cmd3.Parameters.Clear();
                            cmd3.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;
                            cmd3.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmd3.Parameters.Add("@UDI", SqlDbType.Text).Value = UDI;
                            cmd3.Parameters.Add("@SAFT_SerialNumber", SqlDbType.Text).Value = SAFT_SerialNumber;

                            cmd3.ExecuteNonQuery();
                        }

                        cmd3.Parameters.Clear();
                        // Runs for every row, skipped ones included. It marks the Vendedor's open
                        // entries for that warehouse as processed, and a NULL Processado counts as
                        // open. Later rows in the same warehouse find nothing left to update.
                        cmd3.CommandText = "Update PDA_InventarioArmLoc SET Processado='S' WHERE Vendedor=@vend and Armazem=@arm and ISNULL(Processado,'N')='N' ";
                        cmd3.Parameters.Add("@vend", SqlDbType.VarChar, 2).Value = Vendedor;
                        cmd3.Parameters.Add("@arm", SqlDbType.VarChar, 3).Value = Armazem;
                        cmd3.ExecuteNonQuery();

                    }



                    // "0" stays the result unless rows were skipped as processed.
                    res = "0";
                    sqltr.Commit();
                }
                catch (Exception e)
                {
                    res = "exp_" + e.Message;
                    // As in the document import, the connections close even if the rollback fails,
                    // and the rethrow hands the message to the outer catch.
                    try
                    {
                        sqltr.Rollback();
                    }
                    finally
                    {
                        cn2.Close();
                        cn2.Dispose();

                        cn.Close();
                        cn.Dispose();

                        locdb0.Close();
                        locdb0.Dispose();
                    }
                    throw;
                }
                // Example: n2 = 3 and n1 = 5 give the mixed message reporting 3 ignored and 5
                // processed. n2 = 4 and n1 = 0 give the all-ignored message. With n2 = 0,
                // including an empty upload, the result stays "0".
                if (n2 > 0 && n1 > 0)
                {
                    res = string.Format("inf_Existem {0} registos já processados da recolha enviada que foram ignorados.\nOs restantes {1} foram processados com sucesso.", n2, n1);
                }
                else if (n2 > 0 && n1 == 0)
                {
                    res = string.Format("inf_Os {0} registos enviados foram ignorados porque já foram processados!", n2);
                }

                // The summary is set after the commit, so an "inf_" result always means the
                // written rows were saved.
                cn2.Close();
                cn2.Dispose();

                cn.Close();
                cn.Dispose();

                locdb0.Close();
                locdb0.Dispose();
            }
            catch (Exception e)
            {
                // Reached for rethrown import errors and for failures before the transaction
                // began.
                res = "exp_" + e.Message;
            }

            // Returns "0", an "inf_" summary or an "exp_" message.
            return res;
        }

    }
}
