/*
 * Copies the records in a SQLite database uploaded from a device into SQL Server for one
 * salesperson (Vendedor), and returns a status string. The caller's SQL Server settings and
 * licence settings are resolved first. The licence and the application's contract date are
 * checked. The uploaded bytes are then written to a temporary file under the server base path, and
 * that file is opened with SQLite. Schema upkeep on both databases and the command-list sync run
 * outside any transaction. Orders, competitor prices, visits, receipts and new products are then
 * copied inside a pair of transactions that commit or roll back together. Each row is checked by a
 * duplicate count first. The reply is "0" on success. Authorisation, licence and file-name
 * failures return text prefixed with "exp_", and write or import errors return the bare message.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.ServiceModel;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// s, db, u and p are the SQL Server server, database, login and password. licSrv, licUid
        /// and licPwd are the licence server credentials. db_data holds the raw bytes of the device
        /// database, saved under db_filename. Vendedor is stamped on every inserted row and is part
        /// of most duplicate checks.
        /// </summary>
        public string DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, int DiasHistObjectivos, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd)
        {
            // Stays "0" unless the temporary file write or the transactional import fails. In
            // those cases it carries the exception message.
            string resposta = "0";
            bool ls = false;
            bool lu = false;
            // Null licence settings fall back to the SQL Server ones. ls and lu record whether the
            // server or the login was defaulted, so the licence settings can be refreshed once s
            // and u are resolved below. The password has no flag of its own.
            if (licSrv == null) { licSrv = s; ls = true; };
            if (licUid == null) { licUid = u; lu = true; };
            if (licPwd == null) licPwd = p;
            // A pp of 0 is rejected before any lookup, licence check or file write.
            if (pp == 0)
                return "exp_Não Autorizado";

            // With no database or login given, s is used as the key into MainMod.welranorservers
            // and is then replaced by that entry's server. The database name comes from the
            // company code, e.g. CodEmpresa 7 gives "AlreRo7". This block is outside any try, so
            // a failure here reaches the caller as an exception rather than as an "exp_" reply.
            if (db.Trim().Length == 0 || u.Trim().Length == 0)
            {
                WelraNorServer we = MainMod.welranorservers[s];
                s = we.Server;
                db = string.Format("AlreRo{0}", we.CodEmpresa);
                u = we.Login;
                p = we.Pwd;
                // The stored password is decrypted, with MainMod.P's string form as the key,
                // before it is used in any connection string.
                p = MainMod.DecryptData(p, MainMod.P.ToString());
                // When either the licence server or the licence login was defaulted, all three
                // licence settings take the resolved values. This includes a licPwd that the
                // caller did pass.
                if (ls || lu)
                {
                    licSrv = s;
                    licUid = u;
                    licPwd = p;
                }
            }            

            // ------------------------------------------
            // BEGIN
            // ------------------------------------------
            try
            {
                FenraTroLic euroLic = new FenraTroLic();
                // The licence is read with the licence credentials, not the SQL Server ones. Any
                // exception in this block becomes "exp_" followed by its message.
                LicencasMan.Licenca_File licf = euroLic.LicInfo(154826, licSrv, licUid, licPwd);
                LicencasMan.Aplicacao aplw = null;
                // pp selects the application code to look up. Any other non-zero pp leaves aplw
                // null and ends at the "não suportada" reply.
                if (pp == 451263)
                    aplw = licf.Lic.GetAplicacao("WEC543");
                else if (pp == 784512)
                    aplw = licf.Lic.GetAplicacao("ENC123");
                
                if (aplw != null)
                {
                    // This compares two strings, not two dates: the end date is compared with
                    // today formatted as "yyyy-MM-dd". The order matches date order only when
                    // DataFimContrato uses the same zero-padded layout. An end date equal to today
                    // compares as 0, so it is still accepted.
                    if (aplw.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0) return string.Format("exp_Contrato Expirado a {0}", aplw.DataFimContrato);
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            byte[] dbData = db_data;
            string serverBasePath = MainMod.GetServerBasePath();
            // The name comes from the caller and is joined to the base path with a backslash.
            // Nothing is written until the containment check below passes.
            string tmpDBfile = string.Format("{0}\\{1}", serverBasePath, db_filename);
            // A name such as "..\other.db", or an absolute path, resolves outside the base folder
            // and is refused here.
            if (!IsInsideFolder(serverBasePath, tmpDBfile))
                return "exp_Nome de ficheiro inválido";
            try
            {
                // FileMode.Create overwrites an existing file of the same name. A failure here is
                // returned as the reply and the import does not run.
                FileStream fs = new FileStream(tmpDBfile, FileMode.Create);
                // The whole byte array is written. A null db_data throws inside this try, and its
                // message is returned.
                fs.Write(dbData, 0, dbData.Length);
                fs.Close();
            }
            catch (Exception ex) { resposta = ex.Message; return resposta; }


            // Two connections to the same database are needed. After BeginTransaction, SqlClient
            // requires every command on sqlCn to carry trsql. The duplicate counts therefore run
            // on sqlCn2, outside that transaction.
            SqlConnection sqlCn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SqlConnection sqlCn2 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // Opens the temporary file written above, so every local read and update below works
            // on the uploaded copy.
            SQLiteConnection cn = new SQLiteConnection(MainMod.ConnStrDB(tmpDBfile));
            DateTime dt = DateTime.Now;
            // Any other pp has already returned at the application check, so this branch runs for
            // every call that reaches it.
            if (pp == 451263 || pp == 784512)
            {
                // These opens sit outside any try. A connection failure reaches the caller as an
                // exception, not as a reply string.
                sqlCn.Open();
                cn.Open();
                sqlCn2.Open();

                // Definições da BD local
                string armazem = "";

                // Definições da BD das PDA
                string sComando = "";
                string prefixoPDA = "";
                string lComando = "";
                string prefixoServidor = "";
                string[] wsptr;

                // Config supplies the warehouse passed to the bonus calculation and the device's
                // own command list.
                SQLiteCommand cmd = new SQLiteCommand();
                cmd.CommandText = "Select * from Config";
                cmd.Connection = cn;
                SQLiteDataReader dr = cmd.ExecuteReader();
                // Only the first Config row is read. With no row, armazem and prefixoPDA stay "",
                // and the server command is never replaced.
                if (dr.Read())
                {
                    armazem = dr["armazem"].ToString();
                    lComando = dr["Comando"].ToString();
                    if (lComando.Trim().Length != 0)
                    {
                        // Only the first ';' field is kept for comparison. For example, "0012;A;B"
                        // gives prefixoPDA "0012", while lComando keeps the whole text.
                        wsptr = lComando.Split(';');
                        prefixoPDA = wsptr[0];
                    }
                }
                dr.Close();
                cmd.Dispose();



                // 2 - Aplicar nova estrutura no produtos
                SQLiteCommand cmdlocal = new SQLiteCommand();
                cmdlocal.Connection = cn;
                // Fails when the column already exists. The error is ignored, so importing a
                // database that already has ParaCriar still proceeds.
                cmdlocal.CommandText = "Alter table Produtos add ParaCriar integer null";
                try
                { cmdlocal.ExecuteNonQuery(); }
                catch (Exception ex1)
                { }

                // Nulls become 0 so that rows the device did not mark are not caught by the later
                // "paracriar=1" selection.
                cmdlocal.CommandText = "Update Produtos set ParaCriar=0 Where ParaCriar is null";
                try
                { cmdlocal.ExecuteNonQuery(); }
                catch (Exception ex1)
                { }

                cmdlocal.Dispose();


                // 3 - Criar a tabela nova
                StringBuilder strSql = new StringBuilder();
                // Runs on every import. If the table already exists the error is swallowed. There
                // is no transaction yet, so this and the two statements after it are never undone
                // by the later rollback.
                strSql.AppendLine("Create Table PDA_ProdutosEnviar (");
                strSql.AppendLine("NumRegisto numeric (18,0) identity (1,1),");
                strSql.AppendLine("Vendedor varchar (2) null ,");
                strSql.AppendLine("Codigo varchar(15) null, ");
                strSql.AppendLine("Descricao varchar(50) null,");
                strSql.AppendLine("Situacao varchar(1) null,");
                strSql.AppendLine("Grupo varchar(35) null,");
                strSql.AppendLine("Familia varchar(35) null,");
                strSql.AppendLine("SubFamilia varchar(35) null,");
                strSql.AppendLine("Unidade varchar(3) null,");
                strSql.AppendLine("IvaIncluido varchar(1) null,");
                strSql.AppendLine("TaxaIva money null,");
                strSql.AppendLine("PrecoVenda1 money null,");
                strSql.AppendLine("PrecoVenda2 money null,");
                strSql.AppendLine("PrecoVenda3 money null,");
                strSql.AppendLine("PrecoVenda4 money null,");
                strSql.AppendLine("PrecoVenda5 money null,");
                strSql.AppendLine("PrecoVenda6 money null,");
                strSql.AppendLine("PrecoVenda7 money null,");
                strSql.AppendLine("UltPrecoCompra money null,");
                strSql.AppendLine("UltPrecoCusto money null,");
                strSql.AppendLine("PrecoMedioCusto money null,");
                strSql.AppendLine("Desconto1 money null,");
                strSql.AppendLine("Desconto2 money null,");
                strSql.AppendLine("Desconto3 money null,");
                strSql.AppendLine("Lote varchar(1) null,");
                strSql.AppendLine("QtyConverteEtiquetas money null,");
                strSql.AppendLine("Existencia money null,");
                strSql.AppendLine("ValorImposto money null,");
                strSql.AppendLine("ParaCriar smallint null,");
                strSql.AppendLine("DataSys datetime null,");
                strSql.AppendLine("Utilizador varchar (128) null)");
                SqlCommand cmdskcrt = new SqlCommand();
                cmdskcrt.Connection = sqlCn;
                cmdskcrt.CommandText = strSql.ToString();
                try
                { cmdskcrt.ExecuteNonQuery(); }
                catch (Exception ex1)
                { }

                strSql = new StringBuilder();
                strSql.AppendLine("Alter Table PDA_ProdutosEnviar ");
                // Makes the identity column the clustered key. On later runs it fails because the
                // constraint exists, and the failure is ignored.
                strSql.AppendLine("add constraint PK_PDA_ProdutosEnviar primary key clustered (NumRegisto) ");
                cmdskcrt.CommandText = strSql.ToString();
                try
                { cmdskcrt.ExecuteNonQuery(); }
                catch (Exception ex1)
                { }

                strSql = new StringBuilder();
                // Adds Vendedor to a staging table that lacks it. Where the column is present, the
                // failure is ignored.
                strSql.AppendLine("Alter Table PDA_ProdutosEnviar add Vendedor varchar (2) null");
                cmdskcrt.CommandText = strSql.ToString();
                try
                { cmdskcrt.ExecuteNonQuery(); }
                catch (Exception ex1)
                { }
                cmdskcrt.Dispose();





                // 1 - Verificar se existe informação na tabela PDA_Servico e atualizar atravez da BD local
                SqlCommand cmdserv = new SqlCommand();
                cmdserv.Connection = sqlCn;
                // Only the first row is read. With no row, or an empty Comando, prefixoServidor
                // stays "".
                cmdserv.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader readerserv = cmdserv.ExecuteReader();
                if (readerserv.Read())
                {
                    sComando = readerserv["Comando"].ToString();
                    if (sComando.Trim().Length != 0)
                    {
                        wsptr = sComando.Split(';');
                        prefixoServidor = wsptr[0];
                    }
                }
                readerserv.Close();
                readerserv.Dispose();

                // This is a culture-aware string comparison, not a numeric one. The device's
                // command list replaces the server's only when its first ';' field sorts after the
                // server's, e.g. "0012" after "0011", but also "9" after "10". With no server row
                // prefixoServidor is "", so any non-empty device field wins, and an empty device field never
                // does.
                if (prefixoPDA.CompareTo(prefixoServidor) > 0)
                {
                    if (lComando.Trim().Length != 0)
                    {
                        // The server's list is replaced by a single row holding the device's full
                        // command text. This runs before the transactions begin, so it stays even
                        // if the import later rolls back.
                        cmdserv.CommandText = "Delete from PDA_Servico";
                        cmdserv.ExecuteNonQuery();

                        cmdserv.Parameters.Add("@Comando", SqlDbType.Text).Value = lComando;
                        cmdserv.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                        cmdserv.ExecuteNonQuery();
                    }
                }
                cmdserv.Dispose();


                // 2.1 - Atualizar encomendas...
                SQLiteTransaction tr = cn.BeginTransaction();
                SqlTransaction trsql = sqlCn.BeginTransaction();

                try
                {
                    string sql = "";
                    SQLiteCommand cmdmov = new SQLiteCommand();
                    // The inner joins drop movements whose client or product has no local row.
                    // Zero-quantity lines are skipped, and the rest are read in date-then-client
                    // order.
                    sql = " Select movimentos.*,clientes.Descricao as NomeCliente,produtos.Descricao as NomeProduto";
                    sql = sql + " from movimentos";
                    sql = sql + " inner join clientes on movimentos.cliente=clientes.codigo";
                    sql = sql + " inner join produtos on movimentos.produto=produtos.codigo";
                    sql = sql + " Where movimentos.quantidade<>0 ";
                    sql = sql + " order by movimentos.data,movimentos.cliente";
                    cmdmov.CommandText = sql;
                    cmdmov.Connection = cn;

                    DataTable dtmov = new DataTable();
                    SQLiteDataAdapter TableAdp = new SQLiteDataAdapter(cmdmov);
                    TableAdp.Fill(dtmov);

                    foreach (DataRow row in dtmov.Rows)
                    {
                        // The value sent as enviadoecn is taken from the local enviadoecn column.
                        string numregisto = row["enviadoecn"].ToString().Trim();
                        string cliente = row["cliente"].ToString().Trim();
                        string produto = row["produto"].ToString().Trim();
                        string nomecliente = row["NomeCliente"].ToString().Trim();
                        string nomeproduto = row["NomeProduto"].ToString().Trim();
                        string data = row["data"].ToString().Trim();
                        string hora = row["hora"].ToString().Trim();
                        string obs = row["obs"].ToString().Trim();
                        string unidade = row["unidade"].ToString().Trim();
                        string obsgeral = row["obsgeral"].ToString().Trim();
                        // MainMod.drdecimal turns each numeric cell into a decimal before it is
                        // bound as Money.
                        decimal quantidade = MainMod.drdecimal(row["quantidade"]);
                        decimal preco = MainMod.drdecimal(row["preco"]);
                        decimal desconto1 = MainMod.drdecimal(row["desconto1"]);
                        decimal desconto2 = MainMod.drdecimal(row["desconto2"]);
                        decimal desconto3 = MainMod.drdecimal(row["desconto3"]);
                        string dataentrega = row["dataentrega"].ToString();
                        string promocao = row["promocao"].ToString();

                        // The unit prefixes the line note. For example, unidade "UN" and obs
                        // "urgente" give "UN urgente", and an empty obs gives "UN " with a
                        // trailing space.
                        obs = string.Format("{0} {1}", unidade.Trim(), obs.Trim());

                        SqlCommand cmdContagem = new SqlCommand();
                        cmdContagem.Connection = sqlCn2;
                        // A line counts as a duplicate when salesperson, client, product, date and
                        // order time all match. With (NoLock) lets this count see rows already
                        // inserted by this same uncommitted transaction, so repeated lines within
                        // one upload are caught.
                        cmdContagem.CommandText = "Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Encomendas With (NoLock) Where Vendedor=@Vendedor and Cliente=@Cliente and Produto=@Produto and Data=@Data and HoraPedido=@Hora";
                        cmdContagem.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                        cmdContagem.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                        cmdContagem.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                        cmdContagem.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                        cmdContagem.Parameters.Add("@Hora", SqlDbType.VarChar, 8).Value = hora;
                        // Only a zero count leads to an insert. Matches are skipped silently.
                        // Local movimentos rows are neither deleted nor flagged, so re-sending the
                        // same database relies on this check.
                        Int32 econt = MainMod.drint(cmdContagem.ExecuteScalar());
                        cmdContagem.Dispose();
                        if (econt == 0)
                        {
                            // Obter bonus "calculado"
                            string mobjetivos = "";
                            // GetBonus works against the local database, using the Config
                            // warehouse. Its result is stored as quantidadebonus on the inserted
                            // line.
                            decimal BonusDec = GetBonus(cn, cliente, produto, armazem, data, quantidade, ref mobjetivos);

                            // Atualizar registo ECN
                            SqlCommand cmdIns = new SqlCommand();
                            cmdIns.Connection = sqlCn;
                            cmdIns.Transaction = trsql;
                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("INSERT INTO PDA_Encomendas ");
                            sqlInsert.Append("(enviadoecn,vendedor,data,horapedido,cliente,produto,produtodescricao,quantidade,preco,desconto1,desconto2,desconto3,quantidadebonus,obslinha,obsgeral,dataparaentrega,promocao)");
                            sqlInsert.Append("VALUES (@enviadoecn,@vendedor,@data,@hora,@cliente,@produto,@produtodescricao,@quantidade,@preco,@desconto1,@desconto2,@desconto3,@quantidadebonus,@obslinha,@obsgeral,@dataparaentrega,@promocao)");
                            cmdIns.CommandText = sqlInsert.ToString();
                            cmdIns.Parameters.Clear();
                            // When a VarChar parameter has a size, SqlClient sends at most that
                            // many characters. Here only the first character of numregisto reaches
                            // enviadoecn.
                            cmdIns.Parameters.Add("@enviadoecn", SqlDbType.VarChar, 1).Value = numregisto;
                            cmdIns.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmdIns.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = data;
                            cmdIns.Parameters.Add("@hora", SqlDbType.VarChar, 8).Value = hora;
                            cmdIns.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                            cmdIns.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                            cmdIns.Parameters.Add("@produtodescricao", SqlDbType.VarChar, 50).Value = nomeproduto;
                            cmdIns.Parameters.Add("@quantidade", SqlDbType.Money).Value = quantidade;
                            cmdIns.Parameters.Add("@preco", SqlDbType.Money).Value = preco;
                            cmdIns.Parameters.Add("@desconto1", SqlDbType.Money).Value = desconto1;
                            cmdIns.Parameters.Add("@desconto2", SqlDbType.Money).Value = desconto2;
                            cmdIns.Parameters.Add("@desconto3", SqlDbType.Money).Value = desconto3;
                            cmdIns.Parameters.Add("@quantidadebonus", SqlDbType.Money).Value = BonusDec;
                            cmdIns.Parameters.Add("@obslinha", SqlDbType.Text).Value = obs;
                            cmdIns.Parameters.Add("@obsgeral", SqlDbType.Text).Value = obsgeral;
                            cmdIns.Parameters.Add("@dataparaentrega", SqlDbType.VarChar, 10).Value = dataentrega;
                            cmdIns.Parameters.Add("@promocao", SqlDbType.VarChar, 2).Value = promocao.Trim();
                            cmdIns.ExecuteNonQuery();
                        }
                    }




                    // cm is the one local command reused for the deletes from concorrencia,
                    // visitas and Produtos below.
                    SQLiteCommand cm = new SQLiteCommand();
                    cm.Connection = cn;
                    sql = " Select * from concorrencia ";
                    // cmdmov, dtmov and TableAdp are reused for each later local table. The
                    // previous adapter and table are disposed before the new ones are built.
                    cmdmov.CommandText = sql;
                    cmdmov.Connection = cn;
                    dtmov.Dispose();
                    dtmov = new DataTable();
                    TableAdp.Dispose();
                    TableAdp = new SQLiteDataAdapter(cmdmov);
                    TableAdp.Fill(dtmov);
                    foreach (DataRow row in dtmov.Rows)
                    {
                        SqlCommand cmdContagem = new SqlCommand();
                        cmdContagem.Connection = sqlCn2;
                        cmdContagem.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                        cmdContagem.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = row["data"].ToString().Trim();
                        cmdContagem.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = row["produto"].ToString().Trim();
                        // guid is part of the key. Two prices for the same product on the same day
                        // are both kept when their guids differ.
                        cmdContagem.Parameters.Add("@guid", SqlDbType.VarChar, 40).Value = row["guid"].ToString().Trim();
                        StringBuilder fsql = new StringBuilder();
                        fsql.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Concorrencia With (NoLock) ");
                        fsql.Append("Where Vendedor=@Vendedor ");
                        fsql.Append("And Data=@Data ");
                        fsql.Append("And Produto=@Produto ");
                        fsql.Append("And Guid=@guid");
                        cmdContagem.CommandText = fsql.ToString();
                        Int32 econt = MainMod.drint(cmdContagem.ExecuteScalar());
                        cmdContagem.Dispose();
                        if (econt == 0)
                        {
                            SqlCommand cmdIns = new SqlCommand();
                            cmdIns.Connection = sqlCn;
                            cmdIns.Transaction = trsql;
                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("INSERT INTO PDA_concorrencia ");
                            sqlInsert.Append("(vendedor,data,produto,concorrente,preco,observa,guid,utilizador,datasys)");
                            // utilizador is fixed as '00' and datasys takes the SQL Server clock,
                            // not the device's.
                            sqlInsert.Append("VALUES (@vendedor,@data,@produto,@concorrente,@preco,@observa,@guid,'00',getdate())");
                            cmdIns.CommandText = sqlInsert.ToString();
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmdIns.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = row["data"].ToString().Trim();
                            cmdIns.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = row["produto"].ToString().Trim();
                            cmdIns.Parameters.Add("@concorrente", SqlDbType.VarChar, 50).Value = row["concorrente"].ToString().Trim();
                            // The raw cell value is bound unconverted, unlike the decimal
                            // conversions used for orders and products.
                            cmdIns.Parameters.Add("@preco", SqlDbType.Money).Value = row["preco"];
                            cmdIns.Parameters.Add("@observa", SqlDbType.VarChar, 50).Value = row["observa"].ToString().Trim();
                            cmdIns.Parameters.Add("@guid", SqlDbType.VarChar, 40).Value = row["guid"].ToString().Trim();
                            // An insert error is passed on, so the whole import rolls back.
                            try
                            {
                                cmdIns.ExecuteNonQuery();
                            }
                            catch
                            {
                                throw;

                            }
                        }
                    }
                    // The local table is emptied after the loop, including rows whose insert was
                    // skipped.
                    cm.CommandText = "Delete from concorrencia";
                    cm.ExecuteNonQuery();

                    sql = " Select * from visitas ";
                    cmdmov.CommandText = sql;
                    cmdmov.Connection = cn;
                    dtmov.Dispose();
                    dtmov = new DataTable();
                    TableAdp.Dispose();
                    TableAdp = new SQLiteDataAdapter(cmdmov);
                    TableAdp.Fill(dtmov);
                    foreach (DataRow row in dtmov.Rows)
                    {
                        SqlCommand cmdContagem = new SqlCommand();
                        cmdContagem.Connection = sqlCn2;
                        cmdContagem.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                        cmdContagem.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = row["Cliente"].ToString().Trim();
                        cmdContagem.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = row["data"].ToString().Trim();
                        // A visit is a duplicate when salesperson, client, date and time match.
                        cmdContagem.Parameters.Add("@Hora", SqlDbType.VarChar, 10).Value = row["Hora"].ToString().Trim();
                        StringBuilder fsql = new StringBuilder();
                        fsql.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Visitas With (NoLock) ");
                        fsql.Append("Where Vendedor=@Vendedor ");
                        fsql.Append("And Cliente=@Cliente ");
                        fsql.Append("And Data=@Data ");
                        fsql.Append("And Hora=@Hora ");
                        cmdContagem.CommandText = fsql.ToString();
                        Int32 econt = MainMod.drint(cmdContagem.ExecuteScalar());
                        cmdContagem.Dispose();
                        if (econt == 0)
                        {
                            SqlCommand cmdIns = new SqlCommand();
                            cmdIns.Connection = sqlCn;
                            cmdIns.Transaction = trsql;
                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("INSERT INTO PDA_visitas ");
                            sqlInsert.Append("(vendedor,cliente,data,hora,utilizador,datasys)");
                            // As with competitor prices, the user is '00' and the timestamp comes
                            // from getdate().
                            sqlInsert.Append("VALUES (@vendedor,@cliente,@data,@hora,'00',getdate()) ");
                            cmdIns.CommandText = sqlInsert.ToString();
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmdIns.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = row["cliente"].ToString().Trim();
                            cmdIns.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = row["data"].ToString().Trim();
                            cmdIns.Parameters.Add("@hora", SqlDbType.VarChar, 5).Value = row["hora"].ToString().Trim();
                            try
                            {
                                cmdIns.ExecuteNonQuery();
                            }
                            catch
                            {
                                throw;

                            }
                        }
                    }
                    // Local visits are emptied after the loop, including rows already on the server.
                    cm.CommandText = "Delete from visitas";
                    cm.ExecuteNonQuery();




                    SQLiteCommand cmdrec = new SQLiteCommand();
                    // Each receipt line is joined to its header and client. Only headers still
                    // marked EnviadoSQL='N' are taken.
                    sql = " Select reciboslin.*,Recibos.Tipo,Recibos.Numero,Recibos.PagaComo,Recibos.EnviadoECN,Recibos.Cliente,Recibos.Data,clientes.Descricao as NomeCliente ";
                    sql = sql + " from reciboslin";
                    sql = sql + " inner join Recibos on Reciboslin.Cliente=Recibos.Cliente and RecibosLin.ReciboTipo=Recibos.Tipo and RecibosLin.ReciboNum=Recibos.Numero ";
                    sql = sql + " inner join clientes on Recibos.cliente=clientes.codigo";
                    sql = sql + " Where Recibos.EnviadoSQL='N' ";
                    sql = sql + " order by recibos.data,recibos.cliente";
                    cmdrec.CommandText = sql;
                    cmdrec.Connection = cn;

                    DataTable dtrec = new DataTable();
                    SQLiteDataAdapter RecAdp = new SQLiteDataAdapter(cmdrec);
                    // All lines are loaded into memory before the loop. Flagging a header 'S'
                    // during the loop therefore does not drop its remaining lines.
                    RecAdp.Fill(dtrec);

                    foreach (DataRow row in dtrec.Rows)
                    {
                        // Convert.ToInt32 throws on a null numregisto, which sends control to the
                        // catch and rolls back everything.
                        Int32 numregisto = Convert.ToInt32(row["numregisto"]);
                        string enviadoecn = row["enviadoecn"].ToString().Trim();
                        string cliente = row["cliente"].ToString().Trim();
                        string nomecliente = row["NomeCliente"].ToString().Trim();
                        string data = row["data"].ToString().Trim();
                        string tipo = row["Tipo"].ToString();
                        string numero = row["Numero"].ToString();
                        string doctipo = row["doctipo"].ToString();
                        string docnumero = row["docnum"].ToString();
                        string docdata = row["docdata"].ToString();
                        decimal docvalor = MainMod.drdecimal(row["docvalor"]);
                        string pagacomo = row["pagacomo"].ToString();
                        string credotipo = row["creditotipo"].ToString().Trim();
                        string credonum = row["creditonum"].ToString().Trim();
                        string credodata = row["creditodata"].ToString().Trim();
                        string QRCode = row["QRCode"].ToString();
                        string NumDocAT = row["NumDocAT"].ToString();
                        string ATCUD = row["ATCUD"].ToString();


                        // A receipt line is a duplicate when its receipt, settled document and
                        // credit document (type, number and date each) all match. The salesperson
                        // is not part of this key.
                        SqlCommand cmdContagem = new SqlCommand();
                        cmdContagem.Connection = sqlCn2;
                        cmdContagem.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                        cmdContagem.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                        cmdContagem.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                        cmdContagem.Parameters.Add("@DocTipo", SqlDbType.VarChar, 3).Value = doctipo;
                        cmdContagem.Parameters.Add("@DocNumero", SqlDbType.VarChar, 8).Value = docnumero;
                        cmdContagem.Parameters.Add("@DocData", SqlDbType.VarChar, 10).Value = docdata;
                        cmdContagem.Parameters.Add("@CreditoTipo", SqlDbType.VarChar, 3).Value = credotipo;
                        cmdContagem.Parameters.Add("@CreditoNumero", SqlDbType.VarChar, 8).Value = credonum;
                        cmdContagem.Parameters.Add("@CreditoData", SqlDbType.VarChar, 10).Value = credodata;
                        StringBuilder fsql = new StringBuilder();
                        fsql.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Recibos With (NoLock) ");
                        fsql.Append("Where RecTipo=@Tipo ");
                        fsql.Append("and RecNumero=@Numero ");
                        fsql.Append("and RecData=@Data ");
                        fsql.Append("and DocTipo=@DocTipo ");
                        fsql.Append("and DocNumero=@DocNumero ");
                        fsql.Append("and DocData=@DocData ");
                        fsql.Append("and CreditoTipo=@CreditoTipo ");
                        fsql.Append("and CreditoNumero=@CreditoNumero ");
                        fsql.Append("and CreditoData=@CreditoData ");
                        cmdContagem.CommandText = fsql.ToString();
                        Int32 econt = MainMod.drint(cmdContagem.ExecuteScalar());
                        cmdContagem.Dispose();
                        if (econt == 0)
                        {
                            SqlCommand cmdIns = new SqlCommand();
                            cmdIns.Connection = sqlCn;
                            cmdIns.Transaction = trsql;
                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("INSERT INTO PDA_Recibos ");
                            sqlInsert.Append("(enviadoecn,vendedor,cliente,rectipo,recnumero,recdata,doctipo,docnumero,docdata,docvalor,pagacomo,creditotipo,creditonumero,creditodata, NumDocAT, QRCode, ATCUD)");
                            sqlInsert.Append("VALUES (@enviadoecn,@vendedor,@cliente,@rectipo,@recnumero,@recdata,@doctipo,@docnumero,@docdata,@docvalor,@pagacomo,@creditotipo,@creditonumero,@creditodata, @NumDocAT, @QRCode, @ATCUD)");
                            cmdIns.CommandText = sqlInsert.ToString();
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.Add("@enviadoecn", SqlDbType.VarChar, 1).Value = enviadoecn;
                            cmdIns.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmdIns.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                            cmdIns.Parameters.Add("@rectipo", SqlDbType.VarChar, 3).Value = tipo;
                            cmdIns.Parameters.Add("@recnumero", SqlDbType.VarChar, 8).Value = numero;
                            cmdIns.Parameters.Add("@recdata", SqlDbType.VarChar, 10).Value = data;
                            cmdIns.Parameters.Add("@doctipo", SqlDbType.VarChar, 3).Value = doctipo;
                            cmdIns.Parameters.Add("@docnumero", SqlDbType.VarChar, 8).Value = docnumero;
                            cmdIns.Parameters.Add("@docdata", SqlDbType.VarChar, 10).Value = docdata;
                            cmdIns.Parameters.Add("@docvalor", SqlDbType.Money).Value = docvalor;
                            cmdIns.Parameters.Add("@pagacomo", SqlDbType.VarChar, 1).Value = pagacomo;
                            cmdIns.Parameters.Add("@creditotipo", SqlDbType.VarChar, 3).Value = credotipo;
                            cmdIns.Parameters.Add("@creditonumero", SqlDbType.VarChar, 8).Value = credonum;
                            cmdIns.Parameters.Add("@creditodata", SqlDbType.VarChar, 10).Value = credodata;
                            cmdIns.Parameters.Add("@QRCode", SqlDbType.Text).Value = QRCode;
                            cmdIns.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = NumDocAT;
                            cmdIns.Parameters.Add("@ATCUD", SqlDbType.Text).Value = ATCUD;
                            // cmdIns is disposed after each receipt insert, unlike the other
                            // sections.
                            cmdIns.ExecuteNonQuery();
                            cmdIns.Dispose();

                            SQLiteCommand cmdrec2 = new SQLiteCommand();
                            cmdrec2.Connection = cn;
                            cmdrec2.Parameters.Clear();
                            cmdrec2.Transaction = tr;
                            cmdrec2.Parameters.Add("@cliente", DbType.String).Value = cliente;
                            cmdrec2.Parameters.Add("@rectipo", DbType.String).Value = tipo;
                            cmdrec2.Parameters.Add("@recnumero", DbType.String).Value = numero;
                            // The whole receipt header is flagged inside tr. After a commit it is
                            // not selected again; after a rollback it stays 'N' and is resent next
                            // time. Lines already found on the server leave the header unflagged.
                            cmdrec2.CommandText = "Update Recibos Set EnviadoSQL='S' Where tipo=@rectipo and numero=@recnumero and cliente=@cliente";
                            cmdrec2.ExecuteNonQuery();
                            cmdrec2.Dispose();

                            sqlInsert = null;
                        }
                    }




                    #region Criar produto na lista de produtos
                    string msql = "";
                    // Only device-created products are taken. Thanks to the earlier backfill, old
                    // rows with a null ParaCriar are not included.
                    msql = " Select * from produtos where paracriar=1 ";
                    SQLiteCommand cmdprod = new SQLiteCommand();
                    cmdprod.CommandText = msql;
                    cmdprod.Connection = cn;

                    DataTable dtprod = new DataTable();
                    SQLiteDataAdapter dtAdp = new SQLiteDataAdapter(cmdprod);
                    dtAdp.Fill(dtprod);

                    foreach (DataRow row in dtprod.Rows)
                    {
                        SqlCommand cmdIns = new SqlCommand();
                        cmdIns.Connection = sqlCn;
                        cmdIns.Transaction = trsql;

                        SqlCommand cmdContagem = new SqlCommand();
                        cmdContagem.Connection = sqlCn2;
                        cmdContagem.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                        cmdContagem.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = row["Codigo"].ToString().Trim();
                        // A product code is skipped only if it is already staged for this
                        // salesperson with ParaCriar=1.
                        cmdContagem.CommandText = "Select IsNull(Count(NumRegisto),0) as Contagem from PDA_ProdutosEnviar with (NoLock) Where Vendedor=@Vendedor and Codigo=@Codigo and ParaCriar=1";
                        Int32 econt = MainMod.drint(cmdContagem.ExecuteScalar());
                        cmdContagem.Dispose();
                        if (econt == 0)
                        {

                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("INSERT INTO PDA_ProdutosEnviar ");
                            sqlInsert.Append("(Codigo, Descricao, Situacao, Grupo, Familia, SubFamilia, Unidade, IvaIncluido, TaxaIva, PrecoVenda1, ");
                            sqlInsert.Append("PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, UltPrecoCompra, UltPrecoCusto, ");
                            sqlInsert.Append("PrecoMedioCusto, Desconto1, Desconto2, Desconto3, Lote, QtyConverteEtiquetas, Existencia, ValorImposto, ");
                            sqlInsert.Append("ParaCriar, DataSys, Utilizador, Vendedor) ");
                            sqlInsert.Append("VALUES ");
                            sqlInsert.Append("(@Codigo, @Descricao, @Situacao, @Grupo, @Familia, @SubFamilia, @Unidade, @IvaIncluido, @TaxaIva, @PrecoVenda1, ");
                            sqlInsert.Append("@PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @UltPrecoCompra, @UltPrecoCusto, ");
                            sqlInsert.Append("@PrecoMedioCusto, @Desconto1, @Desconto2, @Desconto3, @Lote, @QtyConverteEtiquetas, @Existencia, @ValorImposto, ");
                            // DataSys comes from the server clock and Utilizador is left empty.
                            sqlInsert.Append("@ParaCriar, getDate(), '', @Vendedor) ");
                            cmdIns.CommandText = sqlInsert.ToString();
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = row["Codigo"].ToString().Trim();
                            cmdIns.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = row["Descricao"].ToString().Trim();
                            cmdIns.Parameters.Add("@Situacao", SqlDbType.VarChar, 1).Value = row["Situacao"].ToString().Trim();
                            cmdIns.Parameters.Add("@Grupo", SqlDbType.VarChar, 35).Value = row["Grupo"].ToString().Trim();
                            cmdIns.Parameters.Add("@Familia", SqlDbType.VarChar, 35).Value = row["Familia"].ToString().Trim();
                            cmdIns.Parameters.Add("@SubFamilia", SqlDbType.VarChar, 35).Value = row["SubFamilia"].ToString().Trim();
                            cmdIns.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = row["Unidade"].ToString().Trim();
                            cmdIns.Parameters.Add("@IvaIncluido", SqlDbType.VarChar, 1).Value = row["IvaIncluido"].ToString().Trim();
                            cmdIns.Parameters.Add("@TaxaIva", SqlDbType.Money).Value = MainMod.drdecimal(row["TaxaIva"]);
                            cmdIns.Parameters.Add("@PrecoVenda1", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda1"]);
                            cmdIns.Parameters.Add("@PrecoVenda2", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda2"]);
                            cmdIns.Parameters.Add("@PrecoVenda3", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda3"]);
                            cmdIns.Parameters.Add("@PrecoVenda4", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda4"]);
                            cmdIns.Parameters.Add("@PrecoVenda5", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda5"]);
                            cmdIns.Parameters.Add("@PrecoVenda6", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda6"]);
                            cmdIns.Parameters.Add("@PrecoVenda7", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoVenda7"]);
                            cmdIns.Parameters.Add("@UltPrecoCompra", SqlDbType.Money).Value = MainMod.drdecimal(row["UltPrecoCompra"]);
                            cmdIns.Parameters.Add("@UltPrecoCusto", SqlDbType.Money).Value = MainMod.drdecimal(row["UltPrecoCusto"]);
                            cmdIns.Parameters.Add("@PrecoMedioCusto", SqlDbType.Money).Value = MainMod.drdecimal(row["PrecoMedioCusto"]);
                            cmdIns.Parameters.Add("@Desconto1", SqlDbType.Money).Value = MainMod.drdecimal(row["Desconto1"]);
                            cmdIns.Parameters.Add("@Desconto2", SqlDbType.Money).Value = MainMod.drdecimal(row["Desconto2"]);
                            cmdIns.Parameters.Add("@Desconto3", SqlDbType.Money).Value = MainMod.drdecimal(row["Desconto3"]);
                            cmdIns.Parameters.Add("@Lote", SqlDbType.VarChar, 1).Value = row["Lote"].ToString().Trim();
                            cmdIns.Parameters.Add("@QtyConverteEtiquetas", SqlDbType.Money).Value = MainMod.drdecimal(row["QtyConverteEtiquetas"]);
                            cmdIns.Parameters.Add("@Existencia", SqlDbType.Money).Value = MainMod.drdecimal(row["Existencia"]);
                            cmdIns.Parameters.Add("@ValorImposto", SqlDbType.Money).Value = MainMod.drdecimal(row["ValorImposto"]);
                            // The decimal from drdecimal is bound to a SmallInt parameter,
                            // matching the staging column's type.
                            cmdIns.Parameters.Add("@ParaCriar", SqlDbType.SmallInt).Value = MainMod.drdecimal(row["ParaCriar"]);
                            cmdIns.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            try
                            {
                                cmdIns.ExecuteNonQuery();
                            }
                            catch
                            {
                                throw;

                            }
                        }

                    }
                    // Products marked for creation are removed locally after the loop, including
                    // those already staged on the server.
                    cm.CommandText = "Delete from Produtos Where ParaCriar=1";
                    cm.ExecuteNonQuery();
                    #endregion	


                    // These updates cover every row in both tables, not just this salesperson's.
                    // They run inside trsql, so a rollback undoes them too.
                    SqlCommand cmUpdate = new SqlCommand();
                    cmUpdate.Connection = sqlCn;
                    cmUpdate.Transaction = trsql;
                    cmUpdate.CommandText = "Update movProcessos Set ATCUD='' Where ATCUD is Null";
                    cmUpdate.ExecuteNonQuery();
                    cmUpdate.CommandText = "Update PDA_Recibos Set ATCUD='' Where ATCUD is Null";
                    cmUpdate.ExecuteNonQuery();


                    // 5 Commit
                    trsql.Commit();
                    tr.Commit();

                    TableAdp.Dispose();
                    RecAdp.Dispose();
                    cmdmov.Dispose();

                    TableAdp.Dispose();
                    dtAdp.Dispose();

                    cm.Dispose();
                    cmdprod.Dispose();
                    cmdrec.Dispose();
                }
                catch (Exception ex)
                {
                    // Both transactions are rolled back. The exception message becomes the reply,
                    // with no "exp_" prefix.
                    tr.Rollback();
                    trsql.Rollback();
                    resposta = ex.Message;
                }
                tr.Dispose();
                trsql.Dispose();

                cmd.Dispose();
                cmdlocal.Dispose();

                // Connections are closed and disposed on both the success path and the rollback
                // path.
                cn.Close();
                sqlCn.Close();
                sqlCn2.Close();
                cn.Dispose();
                sqlCn.Dispose();
                sqlCn2.Dispose();

                try
                {
                    // The temporary database is removed after every import that reached this
                    // branch. A delete error is ignored and does not change the reply.
                    File.Delete(tmpDBfile);
                }
                catch { }
            }
            // Returns "0" when nothing failed; otherwise it returns the message stored from the
            // rollback path.
            return string.Format("{0}", resposta);
        }

        /// <summary>
        /// Returns true only when filePath resolves to something strictly inside basePath. The
        /// comparison is on full paths, ignoring case. Any path error counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string filePath)
        {
            try
            {
                // A single trailing separator is forced onto the base. Then "C:\base" becomes
                // "C:\base\", and "C:\base2\x.db" no longer matches by prefix.
                string baseFull = Path.GetFullPath((basePath ?? "").TrimEnd('\\', '/') + "\\");
                string fileFull = Path.GetFullPath(filePath);
                // The length test refuses the base folder itself. For example, "C:\base\" resolved
                // from "C:\base\." is equal in length, not longer, so it returns false.
                return fileFull.Length > baseFull.Length && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths, such as illegal characters, and such
                // names are refused rather than allowed through.
                return false;
            }
        }
    }
}
