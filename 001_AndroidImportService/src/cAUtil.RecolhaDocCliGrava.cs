/*
 * Holds the service entry points for collecting client document lines, for removing one line or
 * all open lines of a client document, for sending warehouse and other SQLite snapshots back as
 * Base64, and for receiving an uploaded SQLite file with product compositions. Each public entry
 * point that takes pp first compares it with a fixed number, then reads the licence through
 * FenraTroLic and checks the contract end date, and only then calls its internal _AposLicenca
 * counterpart. Database writes go through FenraTroGest, which must be given the server, database,
 * credentials and user through Init before use. Failures come back as strings: "exp_" plus a
 * message, or "exx_" when the insert of a line throws.
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
using System.Data;
using System.IO;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Entry point for inserting one line into an open client document: it runs the number and
        /// licence gate and hands every remaining argument unchanged to
        /// AUtil_OL_RecolhaDocCli_Ins_GravaLinha_AposLicenca, returning that result.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_Ins_GravaLinha(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl, string identifica, string tipomov, string cliente, string produto, string armazem, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, string observacoes, string localizacao, string lote, string loteDataValidade, string loteDataFabrico, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornecedor, string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod, decimal outuniquant, string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor, string saft_serialnumber, string udi, decimal mc_arm_perc, decimal mc_arm_valor, decimal mc_farm_perc, decimal mc_farm_valor, decimal mc_farm_fee, decimal mc_farm_inf, decimal mc_port1041, decimal mc_precobase, decimal mc_valormargem, string mc_escalao, decimal mc_pvp, string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional, bool cliproval_fixapreco, bool cliproval_fixadesc)
        {
            string RetVal = "";
            // When pp is not this exact number the call returns an empty string, with no licence
            // or database work and no error text.
            if (pp != 451263)
                return "";

            try
            {
                FenraTroLic lc = new FenraTroLic();
                // sl, ul and pl are passed to LicInfo together with a fixed number; an exception
                // from reading the licence is caught below and returned with the "exp_" prefix.
                LicencasMan.Licenca_File LicDoc = lc.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao v = null;
                v = LicDoc.Lic.GetAplicacao("GES123");
                if (v != null)
                {
                    // Compares two strings, not two dates, so the check orders correctly only when
                    // DataFimContrato also has the yyyy-MM-dd layout; an end date equal to today
                    // compares as zero and still passes, and only a strictly earlier one reports
                    // the contract as expired.
                    if (v.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        return string.Format("exp_Contrato Expirado a {0}", v.DataFimContrato);
                }
                else
                {
                    // A licence with no "GES123" application is refused with its own message
                    // rather than treated as expired.
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // Reached only when the licence has an application entry whose end date is not before
            // today.
            return AUtil_OL_RecolhaDocCli_Ins_GravaLinha_AposLicenca(sqlServer, dbName, uid, pwd, identifica, tipomov, cliente, produto, armazem, quantidade, preco, d1, d2, d3, observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor, saft_serialnumber, udi, mc_arm_perc, mc_arm_valor, mc_farm_perc, mc_farm_valor, mc_farm_fee, mc_farm_inf, mc_port1041, mc_precobase, mc_valormargem, mc_escalao, mc_pvp, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, cliproval_fixapreco, cliproval_fixadesc);
        }

        /// <summary>
        /// The work of AUtil_OL_RecolhaDocCli_Ins_GravaLinha once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_OL_RecolhaDocCli_Ins_GravaLinha_AposLicenca(string sqlServer, string dbName, string uid, string pwd, string identifica, string tipomov, string cliente, string produto, string armazem, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, string observacoes, string localizacao, string lote, string loteDataValidade, string loteDataFabrico, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornecedor, string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod, decimal outuniquant, string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor, string saft_serialnumber, string udi, decimal mc_arm_perc, decimal mc_arm_valor, decimal mc_farm_perc, decimal mc_farm_valor, decimal mc_farm_fee, decimal mc_farm_inf, decimal mc_port1041, decimal mc_precobase, decimal mc_valormargem, string mc_escalao, decimal mc_pvp, string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional, bool cliproval_fixapreco, bool cliproval_fixadesc)
        {
            string RetVal = "";

            // The checks run in this order and the first one that fails is returned, so a request
            // missing both warehouse and client reports only the warehouse. Text made only of
            // spaces counts as empty. These checks sit outside the try block, so a null argument
            // here throws to the caller instead of coming back as an "exp_" string.
            if (armazem.Trim().Length == 0)
                return string.Format("exp_{0}", "Não selecionou o armazém!");
            if (cliente.Trim().Length == 0)
                return string.Format("exp_{0}", "Cliente não preenchido!");
            if (tipomov.Trim().Length == 0)
                return string.Format("exp_{0}", "Tipo de Movimento não preenchido!");
            if (produto.Trim().Length == 0)
                return string.Format("exp_{0}", "Produto não preenchido!");
            if (tabiva.Trim().Length == 0)
                return string.Format("exp_{0}", "Não definiu o IVA!");
            if (vendedor.Trim().Length == 0)
                return string.Format("exp_{0}", "Não definiu o Vendedor!");
            if (unidadevenda.Trim().Length == 0)
                return string.Format("exp_{0}", "Unidade de Venda não definida!");
            // Zero and negative quantities are both refused; a positive quantity passes whatever
            // its price or discounts.
            if (quantidade <= 0)
                return string.Format("exp_{0}", "A Quantidade nao pode ser igual ou inferior a zero!");

            try
            {
                FenraTroGest gest = new FenraTroGest();

                // Init must succeed before LancaLinhaFaturasAberto is called; when it returns
                // false the method answers with a fixed connection message instead.
                if (gest.Init(sqlServer, dbName, uid, pwd, utilizador, ""))
                {
                    // The returned string is whatever LancaLinhaFaturasAberto gives back, so
                    // success and failure texts for the insert are decided there.
                    RetVal = gest.LancaLinhaFaturasAberto(identifica, tipomov, cliente, produto, armazem, quantidade, preco, d1, d2, d3, observacoes,
                        localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor,
                        utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs,
                        clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor, saft_serialnumber, udi, mc_arm_perc, mc_arm_valor, mc_farm_perc, mc_farm_valor,
                        mc_farm_fee, mc_farm_inf, mc_port1041, mc_precobase, mc_valormargem, mc_escalao, mc_pvp,
                        codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional);

                    // Runs whatever LancaLinhaFaturasAberto returned. Only an exactly empty
                    // produtoempromocao stores the price and the three discounts for this client
                    // and product through SetClienteProdutoValores; any other value, even a single
                    // space, skips it.
                    if (produtoempromocao.Equals(""))
                        gest.SetClienteProdutoValores(utilizador, cliente, produto, cliproval_fixapreco, cliproval_fixadesc, preco, d1, d2, d3);
                }
                else
                {
                    RetVal = string.Format("exp_{0}", "Não foi possível inicializar a ligação à base de dados!");
                }
            }
            catch (Exception e)
            {
                // Exceptions here use the "exx_" prefix, unlike the validation and Init failures
                // above, which use "exp_".
                RetVal = string.Format("exx_{0}", e.Message);
            }

            return RetVal;
        }

        /// <summary>
        /// Entry point for deleting one collected line: the same number and licence gate as the
        /// insert, then AUtil_OL_RecolhaDocCli_DelLin_AposLicenca does the work.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_DelLin(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl, string utilizador, string identifica)
        {
            string RetVal = "";
            int a_lin = 0;

            if (pp != 451263)
                return "";

            try
            {
                FenraTroLic lc = new FenraTroLic();
                LicencasMan.Licenca_File LicDoc = lc.LicInfo(154826, sl, ul, pl);

                LicencasMan.Aplicacao v = null;
                v = LicDoc.Lic.GetAplicacao("GES123");
                if (v != null)
                {
                    if (v.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        return string.Format("exp_Contrato Expirado a {0}", v.DataFimContrato);
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // Only reached once the licence gate has passed.
            return AUtil_OL_RecolhaDocCli_DelLin_AposLicenca(sqlServer, dbName, uid, pwd, utilizador, identifica);
        }

        /// <summary>
        /// The work of AUtil_OL_RecolhaDocCli_DelLin once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_OL_RecolhaDocCli_DelLin_AposLicenca(string sqlServer, string dbName, string uid, string pwd, string utilizador, string identifica)
        {
            string RetVal = "";
            int a_lin = 0;

            try
            {
                // A direct SQL Server connection is opened here only to find the line; the
                // deletion itself goes through FenraTroGest.
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                conn.Open();

                SqlCommand cmd = new SqlCommand();
                bool existe = false;

                // An empty or blank identifica skips the lookup, leaves existe false and so ends
                // in the "no longer exists" message.
                if (identifica.Trim().Length > 0)
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "Select NumRegisto from MovProduto Where identifica=@identifica and utilizador=@utilizador";
                    // The lookup needs both identifica and utilizador to match, so a line
                    // belonging to another user is reported exactly like a missing one. The
                    // parameter sizes are 50 and 2 characters.
                    cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
                    cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                    SqlDataReader dr_l = cmd.ExecuteReader();
                    // Only the first matching row is read; if several rows share identifica and
                    // utilizador, only that one row's NumRegisto is deleted.
                    if (dr_l.Read())
                    {
                        a_lin = MainMod.drint(dr_l["NumRegisto"]);
                        existe = true;
                    }
                    dr_l.Close();
                }

                if (!existe)
                {
                    conn.Close();
                    return string.Format("exp_{0}", "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.");
                }

                FenraTroGest gest = new FenraTroGest();
                // EliminaLinhaProdutoFactura receives the NumRegisto found above, so Init is
                // called before it as FenraTroGest needs.
                gest.Init(sqlServer, dbName, uid, pwd, utilizador, "");
                gest.EliminaLinhaProdutoFactura(a_lin);

                conn.Close();
                conn.Dispose();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // On success the result is an empty string; every failure carries the "exp_" prefix.
            return RetVal;
        }

        /// <summary>
        /// Entry point for deleting every open line of one client document: the same number and
        /// licence gate, then AUtil_OL_RecolhaDocCli_DelDoc_AposLicenca.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_DelDoc(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl, string utilizador, string cliente, string tipo)
        {
            string RetVal = "";

            if (pp != 451263)
                return "";

            try
            {
                FenraTroLic lc = new FenraTroLic();
                LicencasMan.Licenca_File LicDoc = lc.LicInfo(154826, sl, ul, pl);

                LicencasMan.Aplicacao v = null;
                v = LicDoc.Lic.GetAplicacao("GES123");
                if (v != null)
                {
                    if (v.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        return string.Format("exp_Contrato Expirado a {0}", v.DataFimContrato);
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            return AUtil_OL_RecolhaDocCli_DelDoc_AposLicenca(sqlServer, dbName, uid, pwd, utilizador, cliente, tipo);
        }

        /// <summary>
        /// The work of AUtil_OL_RecolhaDocCli_DelDoc once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_OL_RecolhaDocCli_DelDoc_AposLicenca(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente, string tipo)
        {
            string RetVal = "";

            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                conn.Open();

                SqlCommand cmd = new SqlCommand();
                bool existe = false;

                cmd.Connection = conn;
                // An open collected line is one of this type, client and user with an empty
                // numero, clifor 'C' and fechado 'N'; the count decides whether there is anything
                // to delete. Parameter sizes are 3, 10 and 2 characters.
                cmd.CommandText = "Select isnull(count(*),0) as conta from MovProduto Where Tipo=@tipo and numero='' and terceiro=@cliente and clifor='C' and fechado='N' and utilizador=@utilizador ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader dr_l = cmd.ExecuteReader();
                if (dr_l.Read())
                {
                    if (MainMod.drint(dr_l["conta"]) > 0)
                        existe = true;
                }
                dr_l.Close();

                // A count of zero returns the same message as a missing single line.
                if (!existe)
                {
                    conn.Close();
                    return string.Format("exp_{0}", "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.");
                }

                FenraTroGest gest = new FenraTroGest();
                gest.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                DataTable t = new DataTable();
                cmd = new SqlCommand();
                cmd.Connection = conn;
                // Same filter as the count above, now fetching each NumRegisto to delete.
                cmd.CommandText = "Select NumRegisto from MovProduto Where Tipo=@tipo and numero='' and Terceiro=@cliente and clifor='C' and fechado='N' and utilizador=@utilizador ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                // The whole result set is loaded into the DataTable before any deletion, so no
                // reader is open on the connection while the loop deletes.
                da.Fill(t);

                // Lines are deleted one at a time through FenraTroGest; an exception part way
                // stops the loop, leaving the lines already deleted gone and the rest in place.
                foreach (DataRow r in t.Rows)
                {
                    gest.EliminaLinhaProdutoFactura(MainMod.drint(r["NumRegisto"]));
                }

                conn.Close();
                conn.Dispose();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            return RetVal;
        }

        /// <summary>
        /// Builds a new SQLite file, copies the code and description of every warehouse with
        /// NumRegisto above zero into it, and returns the whole file as a Base64 string; errors
        /// come back with the "exp_" prefix.
        /// </summary>
        public string AUtil_OL_Armazens(string sqlServer, string dbName, string uid, string pwd)
        {
            string RetVal = "";

            SqlConnection conn_srv = new SqlConnection();
            conn_srv.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            string conn;
            string s_db_full;

            try
            {
                conn_srv.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }

            // The loop runs as a block that can be left with break; every path ends with break or
            // return after one pass, except the "exp_exists" answer, which starts the pass again.
            while (true)
            {
                s_db_full = "";
                // CriaDBAutil_OL_Tables returns either a SQLite connection string or an "exp_"
                // message, and fills s_db_full with the path of the file it made, which is read
                // and deleted at the end.
                conn = CriaDBAutil_OL_Tables(conn_srv, "importadados", dbName, uid, ref s_db_full);

                if (conn.StartsWith("exp_"))
                {
                    // The comparison is made in lower case, so "EXP_EXISTS" also triggers a new
                    // attempt; any other "exp_" message closes the server connection and is
                    // returned as is.
                    if (conn.ToLower() == "exp_exists")
                        continue;
                    conn_srv.Close();
                    conn_srv.Dispose();
                    return conn;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn_srv;
                SQLiteConnection dest_conn = new SQLiteConnection(conn);
                try
                {
                    dest_conn.Open();
                }
                catch (Exception e)
                {
                    RetVal = string.Format("exp_{0}", e.Message);
                    break;
                }

                SQLiteCommand dest_cmd = new SQLiteCommand();
                dest_cmd.Connection = dest_conn;
                try
                {
                    // Turning off the rollback journal and the synchronous flushes speeds up the
                    // many single-row inserts below; the file is only read back whole afterwards.
                    dest_cmd.CommandText = "PRAGMA journal_mode = OFF";
                    dest_cmd.ExecuteNonQuery();
                    dest_cmd.CommandText = "PRAGMA synchronous = 0";
                    dest_cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    dest_cmd.Dispose();
                    dest_conn.Close();
                    dest_conn.Dispose();
                    cmd.Dispose();
                    conn_srv.Close();
                    conn_srv.Dispose();
                    RetVal = string.Format("exp_{0}", e.Message);
                    break;
                }

                StringBuilder sb = new StringBuilder();
                StringBuilder sbd = new StringBuilder();

                // The nolock hint reads the Armazens rows without waiting on locks held by other
                // sessions.
                sb.Append("Select Codigo, Descricao ");
                sb.Append("From Armazens with (nolock) ");
                sb.Append("Where NumRegisto>0 ");
                cmd.CommandText = sb.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                // The two parameters are created once and only their values change for each row.
                dest_cmd.Parameters.Clear();
                dest_cmd.Parameters.Add("@Codigo", DbType.String);
                dest_cmd.Parameters.Add("@Descricao", DbType.String);

                sbd.Append("Insert Into Armazens (");
                sbd.Append("Codigo, Descricao ");
                sbd.Append(") Values (");
                sbd.Append("@Codigo, @Descricao ");
                sbd.Append(")");
                dest_cmd.CommandText = sbd.ToString();

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    // Each server row becomes one SQLite insert, with both columns converted to
                    // text.
                    while (dr.Read())
                    {
                        try
                        {
                            dest_cmd.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            dest_cmd.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            dest_cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            // A failing insert closes the reader and all connections and returns
                            // at once with the table name in the message, without reaching the
                            // file step.
                            dr.Close();
                            dest_cmd.Dispose();
                            dest_conn.Close();
                            dest_conn.Dispose();
                            cmd.Dispose();
                            conn_srv.Close();
                            conn_srv.Dispose();
                            return string.Format("exp_{0} {1}", "Armazens", e.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception e)
                {
                    dest_cmd.Dispose();
                    dest_conn.Close();
                    dest_conn.Dispose();
                    cmd.Dispose();
                    conn_srv.Close();
                    conn_srv.Dispose();
                    RetVal = string.Format("exp_{0} {1}", "Armazens", e.Message);
                    break;
                }


                // Both connections are closed before the file is opened, so SQLite no longer holds
                // it while it is read and deleted.
                conn_srv.Close();
                conn_srv.Dispose();

                dest_cmd.Dispose();
                dest_conn.Close();
                dest_conn.Dispose();

                string b64file = "";
                // The file is read in a single Read call into a buffer of its full length, and the
                // bytes are converted to Base64.
                FileStream gfile = File.Open(s_db_full, FileMode.Open);
                Byte[] filecontent = new Byte[gfile.Length];

                gfile.Read(filecontent, 0, (int)gfile.Length);
                b64file = System.Convert.ToBase64String(filecontent);
                gfile.Close();
                try
                {
                    // A failure to delete the temporary file is ignored and does not change the
                    // result.
                    File.Delete(s_db_full);
                }
                catch (Exception)
                { }

                // The successful result is the Base64 text itself, with no prefix, which is how
                // callers tell it apart from "exp_" messages.
                RetVal = b64file;
                break;
            }
            return RetVal;
        }

        /// <summary>
        /// Receives a SQLite file as bytes, saves it under the server base path, reads its
        /// Composicao table and passes the rows to GravaComposicaoProdutos on a SQL Server
        /// connection, returning that method's result.
        /// </summary>
        public string AUtil_OL_Composicao2Srv(int pp, string s, string db, string u, string p, string db_filename, Byte[] db_data, string utilizador, string vendedor, string tipo, string cliente, decimal quantidade, string armazem, int clienteirs)
        {
            string RetVal = "";

            if (pp != 451263)
                return "";

            // The file name comes from the caller and is joined to the base path with a backslash;
            // FicheiroDentroDaPasta checks the result before anything is written.
            string fn = string.Format("{0}\\{1}",
                MainMod.GetServerBasePath(), db_filename);

            try
            {
                // A name that resolves outside the base folder, for example one starting with
                // "..\", is refused before the file is created.
                if (!FicheiroDentroDaPasta(MainMod.GetServerBasePath(), fn))
                    return string.Format("exp_{0}", "Nome de ficheiro inválido!");

                Byte[] b = db_data;
                try
                {
                    // FileMode.Create overwrites an existing file of the same name.
                    FileStream f = new FileStream(fn, FileMode.Create);
                    f.Write(b, 0, b.Length);
                    f.Close();
                }
                catch (Exception e)
                {
                    RetVal = e.Message;
                }

                // The saved file is processed by LimpaPlicasInSQLiteDB before its tables are read.
                MainMod.LimpaPlicasInSQLiteDB(fn, "", "");

                FenraTroGest gest = new FenraTroGest();

                gest.Init(s, db, u, p, utilizador, "");

                SQLiteConnection conn = new SQLiteConnection(MainMod.ConnStrDB(fn));
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // All Composicao rows are loaded into t_comp at once and handed to
                // GravaComposicaoProdutos as a DataTable.
                cmd.CommandText = "Select * from Composicao ";

                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                DataTable t_comp = new DataTable();
                da.Fill(t_comp);

                DateTime RefDate = DateTime.Now;

                SqlConnection dest_conn_leitura = new SqlConnection();
                dest_conn_leitura.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                dest_conn_leitura.Open();

                SqlConnection dest_conn_escrita = new SqlConnection();
                dest_conn_escrita.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                dest_conn_escrita.Open();
                SqlCommand dest_cmd = new SqlCommand();
                dest_cmd.Connection = dest_conn_escrita;

                // The write connection is passed in, so GravaComposicaoProdutos works on a
                // connection opened here with the same credentials given to Init.
                RetVal = gest.GravaComposicaoProdutos(dest_conn_escrita, t_comp, utilizador, vendedor, armazem, cliente, tipo, quantidade, clienteirs);

                dest_conn_escrita.Close();
                dest_conn_escrita.Dispose();

                dest_conn_leitura.Close();
                dest_conn_leitura.Dispose();

                conn.Close();
                conn.Dispose();

            }
            catch (Exception e)
            {
                RetVal = string.Format("exp_{0}", e.Message);
            }

            // Holds GravaComposicaoProdutos's answer on success, or "exp_" plus the message of any
            // exception.
            return RetVal;
        }

        /// <summary>
        /// Tells whether a path resolves to a location strictly inside a base folder, comparing
        /// full paths without regard to case.
        /// </summary>
        private static bool FicheiroDentroDaPasta(string pastaBase, string ficheiro)
        {
            // GetFullPath resolves "." and ".." segments, so the check is made on the real target
            // rather than on the text that was sent.
            string pasta = Path.GetFullPath(string.Format("{0}\\", pastaBase));
            // The trailing separator makes a sibling folder whose name only starts with the base
            // name fail the prefix test: with base "dados", a file in "dados2" does not start with
            // "dados\".
            if (!pasta.EndsWith(Path.DirectorySeparatorChar.ToString()))
                pasta += Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(ficheiro);
            // The length test refuses the base folder itself, whose full path equals pasta
            // exactly.
            return completo.Length > pasta.Length && completo.StartsWith(pasta, StringComparison.OrdinalIgnoreCase);
        }

        public string AUtil_Obras_Sync0(string sqlServer, string dbName, string uid, string pwd)
        {
            string RetVal = "";

            SqlConnection conn_srv = new SqlConnection();
            conn_srv.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            string conn;
            string s_db_full;

            try
            {
                conn_srv.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }

            while (true)
            {
                s_db_full = "";
                // Unlike the warehouse export, the creator is not given the server connection, and
                // no rows are copied from SQL Server below, so the file holds only what
                // CriaDBAutil_Obras_Sync_Tables writes into it.
                conn = CriaDBAutil_Obras_Sync_Tables(dbName, uid, ref s_db_full);

                if (conn.StartsWith("exp_"))
                {
                    if (conn.ToLower() == "exp_exists")
                        continue;
                    conn_srv.Close();
                    conn_srv.Dispose();
                    return conn;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn_srv;
                SQLiteConnection dest_conn = new SQLiteConnection(conn);
                try
                {
                    dest_conn.Open();
                }
                catch (Exception e)
                {
                    RetVal = string.Format("exp_{0}", e.Message);
                    break;
                }

                SQLiteCommand dest_cmd = new SQLiteCommand();
                dest_cmd.Connection = dest_conn;
                try
                {
                    dest_cmd.CommandText = "PRAGMA journal_mode = OFF";
                    dest_cmd.ExecuteNonQuery();
                    dest_cmd.CommandText = "PRAGMA synchronous = 0";
                    dest_cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    dest_cmd.Dispose();
                    dest_conn.Close();
                    dest_conn.Dispose();
                    cmd.Dispose();
                    conn_srv.Close();
                    conn_srv.Dispose();
                    RetVal = string.Format("exp_{0}", e.Message);
                    break;
                }

                // The server connection is opened and checked but carries no query before it is
                // closed here.
                conn_srv.Close();
                conn_srv.Dispose();

                dest_cmd.Dispose();
                dest_conn.Close();
                dest_conn.Dispose();

                string b64file = "";
                FileStream gfile = File.Open(s_db_full, FileMode.Open);
                Byte[] filecontent = new Byte[gfile.Length];

                gfile.Read(filecontent, 0, (int)gfile.Length);
                b64file = System.Convert.ToBase64String(filecontent);
                gfile.Close();
                try
                {
                    File.Delete(s_db_full);
                }
                catch (Exception)
                { }

                // As in the warehouse export, success returns the Base64 text without a prefix.
                RetVal = b64file;
                break;
            }
            return RetVal;
        }
    }
}
