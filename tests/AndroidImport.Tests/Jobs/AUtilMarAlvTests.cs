/*
 * Exercises the service's AUtil jobs against a SQL Server database shared per fixture: process
 * locks, agenda events, supplier returns against delivery guias, incremental product sync,
 * transfer and pre-invoice checking, pharmacy returns and exchanges, and the licence and
 * pass-phrase gates. AUtilMarJobBase gives every test class on the same fixture one database name,
 * and each class constructor empties the tables it lists and then seeds its own rows, so each test
 * starts from known data. Jobs whose public entry refuses at the licence check are reached through
 * Behind, which calls the inner method by name. Results are read back from the database, from
 * tempdb, from the service's static lock list, or from the SQLite files the jobs return as base64
 * or write under basePath.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The job tests of these regions: one database per fixture whose tables each test clears, and the work behind a licence check of cAUtil_Mar.</summary>
    public abstract class AUtilMarJobBase : JobTestBase
    {
        /// <summary>
        /// Maps each fixture to its database name. The field is static because xUnit builds a new
        /// class instance for every test, and all those instances, across every class deriving from
        /// this base, must reuse one database per fixture.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<SqlServerFixture, string> dbs = new System.Collections.Generic.Dictionary<SqlServerFixture, string>();

        /// <summary>
        /// Returns the cached name for this fixture, or creates one on the first call, for example
        /// "AUM" followed by the first 12 hex digits of a new Guid.
        /// </summary>
        static string NameFor(SqlServerFixture sql)
        {
            // The lock is needed because test classes in different collections can run in
            // parallel, and Dictionary is not safe for concurrent writes.
            lock (dbs)
            {
                // The "N" format gives 32 hex digits with no hyphens; only 12 are kept. The lock
                // tests build their temp table name from the last four characters of this name.
                if (!dbs.TryGetValue(sql, out string name)) dbs[sql] = name = "AUM" + Guid.NewGuid().ToString("N").Substring(0, 12);
                return name;
            }
        }

        /// <summary>
        /// Runs the base constructor with the shared database name, then deletes every row of each
        /// listed table in the given order, so rows left by earlier tests in this class or in
        /// another class on the same database can't leak in.
        /// </summary>
        protected AUtilMarJobBase(SqlServerFixture sql, params string[] clear) : base(sql, NameFor(sql))
        {
            // Each name is pasted straight into the statement, so callers pass plain table names
            // only.
            foreach (string t in clear) Exec("delete from " + t);
        }

        protected SqlServerFixture sql => fx;
        protected string Db => db;

        /// <summary>
        /// Passes the statement to the base class's Sql.
        /// </summary>
        protected void Exec(string q) => Sql(q);

        /// <summary>
        /// Converts the first value a query returns with Convert.ToInt32. It also serves to read a
        /// single NumRegisto, not only counts. Passing "tempdb" as db runs the query there instead
        /// of the test database.
        /// </summary>
        protected int Count(string q, string db = null) => Convert.ToInt32(Scalar(q, db));

        /// <summary>Runs the part of a cAUtil_Mar job that stands behind its licence check (that check always refuses here).</summary>
        protected static string Behind(string method, params object[] args) => (string)Invoke(new cAUtil_Mar(), method, args);
    }

    /// <summary>Region "AUtil Mar New": process locks held through a session temp table.</summary>
    public class AUtilMarLockTests : AUtilMarJobBase
    {
        /// <summary>
        /// Clears no tables: the locks live in session temp tables and in MainMod's static list,
        /// not in this database.
        /// </summary>
        public AUtilMarLockTests(SqlServerFixture sql) : base(sql) { }

        /// <summary>
        /// The temp table name the lock job is expected to create: a fixed prefix, the last four
        /// characters of the database name, then the process type and code. For a database ending
        /// in "1a2b" and process CONF/FT-7 this gives "#WELRANOR_1a2b_CONF_FT-7".
        /// </summary>
        string Table => "#WELRANOR_" + Db.Substring(Db.Length - 4) + "_CONF_FT-7";

        [Fact]
        public void AUtil_OL_LockProcesso_refuses_while_held()
        {
            // An empty answer means the lock was taken. SQL Server pads a local temp table's name
            // in tempdb's sysobjects with a suffix, which is why the count uses LIKE with a
            // trailing '%'.
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.Equal(1, Count("select count(*) from sysobjects where name like '" + Table + "%'", "tempdb"));
            // A second lock on the same process is refused with the "exp_" message, while FT-8
            // gets a table of its own name and is granted.
            Assert.Equal("exp_Processo em Uso", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-8"));
            // Both locks are released so that later tests on the shared database and the static
            // list start without these names.
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-8");
        }

        [Fact]
        public void AUtil_OL_UnlockProcesso_frees_the_process()
        {
            svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            Assert.Equal("", svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            // Unlocking drops the temp table and removes the entry from
            // MainMod.m_lista_AUtil_LocksProcessos, so the same process can be locked again at
            // once.
            Assert.Equal(0, Count("select count(*) from sysobjects where name like '" + Table + "%'", "tempdb"));
            Assert.DoesNotContain(MainMod.m_lista_AUtil_LocksProcessos, l => l.tablename == Table);
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
        }

        [Fact]
        public void AUtil_OL_LockProcessoCheckIn_renews_the_lock()
        {
            svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            // The test relies on Find returning the same object the service keeps in its list, so
            // changing lastCheckin here ages the real lock and the later read sees the service's
            // update.
            var held = MainMod.m_lista_AUtil_LocksProcessos.Find(l => l.tablename == Table);
            held.lastCheckin = DateTime.Now.AddMinutes(-4);
            // After the lock is aged by four minutes, a check-in must set lastCheckin back to the
            // present time; the five-second margin allows for the time the call takes.
            Assert.Equal("", svc.AUtil_OL_LockProcessoCheckIn(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.True((DateTime.Now - held.lastCheckin).TotalSeconds < 5);
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
        }

        [Fact]
        public void A_lock_without_check_in_for_longer_than_the_timeout_is_dropped_by_the_timer()
        {
            // FT-9 is used so this lock never shares a table name with the other tests in this
            // class.
            svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-9");
            string table = "#WELRANOR_" + Db.Substring(Db.Length - 4) + "_CONF_FT-9";
            // Backdates the last check-in to 60 seconds beyond
            // MainMod.Timeout_AUTIL_LockProcessos, a count of seconds as AddSeconds treats it, so
            // the next run of the service's timer counts the lock as expired.
            MainMod.m_lista_AUtil_LocksProcessos.Find(l => l.tablename == table).lastCheckin = DateTime.Now.AddSeconds(-MainMod.Timeout_AUTIL_LockProcessos - 60);
            // The timer runs on its own thread, so the test polls every 200 ms for up to 30
            // seconds until the entry leaves the list; if it is still there after that, the checks
            // below fail.
            var end = DateTime.Now.AddSeconds(30);
            while (MainMod.m_lista_AUtil_LocksProcessos.Exists(l => l.tablename == table) && DateTime.Now < end) System.Threading.Thread.Sleep(200);
            // Dropping the lock must also remove the temp table, after which the process can be
            // locked again.
            Assert.Equal(0, Count("select count(*) from sysobjects where name like '" + table + "%'", "tempdb"));
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-9"));
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-9");
        }
    }

    /// <summary>Region "AUtil - Pendentes": agenda events.</summary>
    public class AUtilMarEventosTests : AUtilMarJobBase
    {
        /// <summary>
        /// Empties TabEventos and ConfigEventos, so agenda control is off unless a test inserts a
        /// ConfigEventos row.
        /// </summary>
        public AUtilMarEventosTests(SqlServerFixture sql) : base(sql, "TabEventos", "ConfigEventos") { }

        /// <summary>
        /// Saves an event for user AB with the job's pass-phrase and client C001 on a fixed day. A
        /// numRegisto of 0 inserts a new event and any other value edits that row; hora is the
        /// start time, utilaviso lists the users to alert, each ending in ';', and check asks for
        /// the agenda overlap test.
        /// </summary>
        string Grava(int numRegisto, string assunto, string hora, string utilaviso, bool check) =>
            svc.AUTIL_GravaEvento(142536, sql.Server, Db, "sa", "sa", "AB", numRegisto, assunto, "desc", "C001", "", "P1", "", "2026-12-01",
                "2026-12-10", hora, "2026-12-10", "08:00", "N", "N", "", utilaviso, 1m, check);

        [Fact]
        public void AUTIL_GravaEvento_inserts_then_edits()
        {
            // Two inserts in a row show that Codigo is a running number padded with zeros to ten
            // digits, the second event getting "0000000002".
            Assert.Equal("", Grava(0, "Visita", "10:00", "AB;", false));
            Assert.Equal("", Grava(0, "Outra", "15:00", "AB;", false));
            Assert.Equal("0000000002", Scalar("select Codigo from TabEventos where Assunto='Outra'"));
            // The entity type is stored as 'C' next to the client code.
            Assert.Equal("C", Scalar("select CliFor from TabEventos where Assunto='Visita'"));
            Assert.Equal("C001", Scalar("select Entidade from TabEventos where Assunto='Visita'"));
            int nr = Count("select NumRegisto from TabEventos where Assunto='Visita'");
            // Editing by NumRegisto only changes the start time and adds no row, so two events
            // remain.
            Assert.Equal("", Grava(nr, "Visita2", "11:00", "AB;", false));
            Assert.Equal("11:00", Scalar("select HoraEvento from TabEventos where NumRegisto=" + nr));
            Assert.Equal(2, Count("select count(*) from TabEventos"));
        }

        [Fact]
        public void GravaEvento_with_agenda_control_refuses_an_overlap_for_the_same_user_unless_told_not_to_check()
        {
            // With ControloAgenda '1', an overlap for the same user is answered with an "exm_"
            // message naming the event it collides with, and nothing is written.
            Exec("insert into ConfigEventos (ControloAgenda) values ('1')");
            Assert.Equal("", Grava(0, "Visita", "10:00", "AB;", true));
            Assert.StartsWith("exm_O evento \"Reuniao\" (10:30-11:30) coincide com o evento 0000000001 \"Visita\"", Grava(0, "Reuniao", "10:30", "AB;", true));
            // User CD's event at the same time is not an overlap, since only events of the same
            // user are compared.
            Assert.Equal("", Grava(0, "Outro", "10:30", "CD;", true));
            int nr = Count("select NumRegisto from TabEventos where Assunto='Visita'");
            // Moving Visita to 10:15 is accepted because an event is not compared with itself;
            // passing false for check then writes Reuniao in spite of the overlap, giving three
            // events.
            Assert.Equal("", Grava(nr, "Visita", "10:15", "AB;", true));
            Assert.Equal("", Grava(0, "Reuniao", "10:30", "AB;", false));
            Assert.Equal(3, Count("select count(*) from TabEventos"));
        }

        [Fact]
        public void GravaEvento_with_agenda_control_2_writes_a_free_event_and_refuses_an_overlap_as_an_error()
        {
            // Mode '2' answers the same overlap with an "exp_" prefix, and only the first event is
            // written.
            Exec("insert into ConfigEventos (ControloAgenda) values ('2')");
            Assert.Equal("", Grava(0, "Visita", "10:00", "AB;", true));
            Assert.StartsWith("exp_O evento \"Reuniao\" (10:30-11:30) coincide com o evento 0000000001 \"Visita\"", Grava(0, "Reuniao", "10:30", "AB;", true));
            Assert.Equal(1, Count("select count(*) from TabEventos"));
        }

        [Fact]
        public void AUTIL_CheckEventos_returns_newest_pending_for_user()
        {
            // Four events: 1 alerts AB and CD, 2 alerts CD only, 3 alerts AB but is already done
            // ('S'), and 4 alerts no one and is pending; their DataSys values increase in the
            // order 1, 4, 2, 3.
            Exec("insert into TabEventos (Codigo, Assunto, UtilizadorAviso, Executado, DataSys) values " +
                 "('1','a','AB;CD;','N','2026-12-01 10:00:00'), ('2','b','CD;','N','2026-12-03 10:00:00'), " +
                 "('3','c','AB;','S','2026-12-04 10:00:00'), ('4','d','','N','2026-12-02 09:30:00')");
            // For AB with no last-seen time, event 3 is skipped as done and event 4's empty user
            // list counts for everyone, so its DataSys is the newest that applies; it comes back
            // as yyyy-MM-dd HH:mm:ss.fff.
            Assert.Equal("2026-12-02 09:30:00.000", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "AB", ""));
            // For CD, events 1, 2 and 4 apply, and event 2 has the newest DataSys.
            Assert.Equal("2026-12-03 10:00:00.000", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "CD", "0001-01-01 00:00:00.000"));
            // Nothing for AB is newer than the last-seen value, so the answer is empty.
            Assert.Equal("", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "AB", "2026-12-02 09:30:00.000"));
            Exec("update TabEventos set UtilizadorAviso='X;' where Codigo='4'");
            // Once event 4 names only X, user A gets nothing: a user named A must not match the
            // entry AB; in event 1's list.
            Assert.Equal("", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "A", ""));
        }

        [Fact]
        public void AUTIL_DeleteEvento_deletes_by_numregisto()
        {
            // Only the event with the given NumRegisto is deleted; the other, Codigo '2', stays.
            Exec("insert into TabEventos (Codigo, Assunto) values ('1','a'), ('2','b')");
            int nr = Count("select NumRegisto from TabEventos where Codigo='1'");
            Assert.Equal("", svc.AUTIL_DeleteEvento(142536, sql.Server, Db, "sa", "sa", "AB", nr));
            Assert.Equal("2", Scalar("select Codigo from TabEventos"));
        }
    }

    /// <summary>Region "AUtil OL": returning goods to a supplier against the supplier's delivery notes (guias).</summary>
    [Collection("Settings file")]
    public class AUtilOLDevGuiasForTests : AUtilMarJobBase
    {
        /// <summary>
        /// Empties twelve tables, then seeds supplier F01, warehouse A1, location L1, a situation
        /// that moves stock, product P1 without lot or reference and with no stock control, the
        /// entry guia type GRF (E+) and return type DVF (E-), U1's settings, the decimal places,
        /// guia GRF 7 in HistoricoGuias with 10 units, and its MovProduto line GUIA-LINE-1 at a
        /// price of 2. The "Settings file" collection keeps this class from running in parallel
        /// with the other classes in that collection.
        /// </summary>
        public AUtilOLDevGuiasForTests(SqlServerFixture sql)
            : base(sql, "Fornece", "Armazens", "Localizacao", "TabSituacao", "Produtos", "TabTipoMov", "UtilConfGeral", "ParamGeral", "HistoricoGuias", "MovProduto", "MovProdutoOutrosDados", "LogGeral")
        {
            Exec("insert into Fornece (Codigo, Descricao) values ('F01', 'Fornecedor Um');" +
                 "insert into Armazens (Codigo, Descricao) values ('A1', 'Armazem 1');" +
                 "insert into Localizacao (Codigo, Descricao) values ('L1', 'Loc 1');" +
                 "insert into TabSituacao (Codigo, Movimenta) values ('A', 1);" +
                 "insert into Produtos (Codigo, Descricao, Lote, Referencia, Situacao, IvaTabCompra, IvaTaxaCompra, CtrlExistencia) values ('P1', 'Produto Um', 0, 0, 'A', '1', 23, 0);" +
                 "insert into TabTipoMov (Codigo, Descricao, Modulo, AfectaCli, AfectaFor, AfectaStk, AfectaCaixa, GuiaTransp, CopiaDocumentoOriginal, Situacao, ControloHash) values " +
                 "('GRF', 'Guia Remessa Forn', 'FF', 'NA', 'NA', 'E+', 'NA', 1, 0, 'A', 0), ('DVF', 'Devolucao Forn', 'FF', 'NA', 'NA', 'E-', 'NA', 0, 0, 'A', 0);" +
                 "insert into UtilConfGeral (Utilizador, Armazem, QuantDef, AltArmazem, ParaQuant, ParaPreco, ParaDesc1, ParaDesc2, ParaDesc3, ParaObsLin) values ('U1', 'A1', 1, 1, 1, 0, 0, 0, 0, 0);" +
                 "insert into ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) values ('Empresa', 2, 3, 2);" +
                 "insert into HistoricoGuias (Tipo, Numero, Ano, Data, Codigo, NumOrdemGuias, Aplic, AfectaStk, Terceiro, QuantNormal, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece) values " +
                 "('GRF', '7', '2026', '2026-11-02', 'P1', '1', 'FF', 'E+', 'F01', 10, '', '', '', '', '', '', '', '', '');" +
                 "insert into MovProduto (Tipo, Numero, Ano, Data, Hora, Codigo, Descricao, NumOrdemGuias, Aplic, AfectaCli, AfectaFor, AfectaStk, Caixa, Terceiro, CliFor, QuantNormal, Preco, IvaTabela, IvaTaxa, " +
                 "Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Identifica, Fechado, Utilizador, Sinal, TipoGuia, NumGuia, DataGuia, NumEncomenda, DataSys) values " +
                 "('GRF', '7', '2026', '2026-11-02', '10:00', 'P1', 'Produto Um', '1', 'FF', 'NA', 'NA', 'E+', 'NA', 'F01', 'F', 10, 2, '1', 23, " +
                 "'A1', 'L1', '', '', '', '', '', '', '', '', '', 'GUIA-LINE-1', 'S', 'U0', 1, '', '', '', '', '2026-11-02')");
        }

        /// <summary>
        /// Posts a return line of P1 to supplier F01 through the inner job, since the public entry
        /// refuses at its licence check. An empty identifica posts a new line, and U1 is the user.
        /// </summary>
        string Grava(decimal quant, string identifica = "") => Behind("AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha0", sql.Server, Db, "sa", "sa", identifica, "DVF", "F01", "P1", "A1", quant, "L1",
            "", "", "", "", "", "", "", "", "", "", "", "U1", "", 0m, "", "", "", "", "", "", "");

        [Fact]
        public void AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha_posts_a_return_line_against_the_guia()
        {
            // The posted line is an open document with no number yet (Numero '' and Fechado 'N'),
            // belongs to U1, points at guia GRF 7 through TipoGuia and NumGuia, takes E- from DVF,
            // and gets an Identifica of its own.
            Assert.Equal("", Grava(4));
            var t = new DataTable();
            using (var c = new SqlConnection(sql.ConnectionString(Db)))
                new SqlDataAdapter("select * from MovProduto where Tipo='DVF'", c).Fill(t);
            Assert.Equal(1, t.Rows.Count);
            var r = t.Rows[0];
            Assert.Equal("", r["Numero"]);
            Assert.Equal("N", r["Fechado"]);
            Assert.Equal("U1", r["Utilizador"]);
            Assert.Equal("GRF", r["TipoGuia"]);
            Assert.Equal("7", r["NumGuia"]);
            Assert.Equal("E-", r["AfectaStk"]);
            Assert.Equal(4m, Convert.ToDecimal(r["QuantNormal"]));
            Assert.NotEqual("GUIA-LINE-1", r["Identifica"]);
        }

        [Fact]
        public void GravaLinha_of_a_stock_controlled_product_refuses_more_than_the_stock_its_own_lines_leave()
        {
            Exec("update Produtos set CtrlExistencia=1;" +
                 "insert into MovProduto (Tipo, Codigo, Armazem, Localizacao, Lote, AfectaStk, QuantNormal) values ('FAC', 'P1', 'A1', 'L1', '', 'S+', 3), ('FAC', 'P1', 'A2', 'L1', '', 'E+', 9)");
            // The stock is the movements' sum at the warehouse and location (SaldoProduto_ProArmLoc): in 10, out 3, then
            // the returned 4 out; the guia still has 6 to return.
            Assert.Equal("", Grava(4));
            // After the first 4, the stock at A1/L1 is 10 − 3 − 4 = 3, so 5 is refused and 3 still
            // fits; the 9 units entered at A2 don't count, since the sum is taken per warehouse
            // and location.
            Assert.Equal("exp_Não tem quantidade disponível para lançar este produto!", Grava(5));
            Assert.Equal("", Grava(3));
            Assert.Equal(2, Count("select count(*) from MovProduto where Tipo='DVF'"));
        }

        [Fact]
        public void GravaLinha_spreads_the_quantity_over_the_oldest_guias_and_rolls_back_what_it_cannot_place()
        {
            // Guia 7's pending quantity is cut to 3, and a later guia 8 with 10 units is added;
            // the insert-select copies guia 7's MovProduto line under number 8 with a new
            // Identifica, so each guia has its own line.
            Exec("update HistoricoGuias set QuantNormal=3;" +
                 "insert into HistoricoGuias (Tipo, Numero, Ano, Data, Codigo, NumOrdemGuias, Aplic, AfectaStk, Terceiro, QuantNormal, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece) values " +
                 "('GRF', '8', '2026', '2026-11-05', 'P1', '1', 'FF', 'E+', 'F01', 10, '', '', '', '', '', '', '', '', '');" +
                 "insert into MovProduto (Tipo, Numero, Ano, Data, Hora, Codigo, Descricao, NumOrdemGuias, Aplic, AfectaCli, AfectaFor, AfectaStk, Caixa, Terceiro, CliFor, QuantNormal, Preco, IvaTabela, IvaTaxa, " +
                 "Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Identifica, Fechado, Utilizador, Sinal, TipoGuia, NumGuia, DataGuia, NumEncomenda, DataSys) " +
                 "select Tipo, '8', Ano, '2026-11-05', Hora, Codigo, Descricao, NumOrdemGuias, Aplic, AfectaCli, AfectaFor, AfectaStk, Caixa, Terceiro, CliFor, 10, Preco, IvaTabela, IvaTaxa, " +
                 "Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, 'GUIA-LINE-2', Fechado, Utilizador, Sinal, TipoGuia, NumGuia, DataGuia, NumEncomenda, DataSys from MovProduto where Identifica='GUIA-LINE-1'");
            // Five units are split oldest guia first: 3 go against guia 7, which empties it, and
            // the other 2 against guia 8, giving one return line per guia.
            Assert.Equal("", Grava(5));
            Assert.Equal(3m, Convert.ToDecimal(Scalar("select QuantNormal from MovProduto where Tipo='DVF' and NumGuia='7'")));
            Assert.Equal(2m, Convert.ToDecimal(Scalar("select QuantNormal from MovProduto where Tipo='DVF' and NumGuia='8'")));
            // 9 are left on the guias: 10 can't be placed, and the lines posted on the way are rolled back
            Assert.Equal("exp_Não foi possível enquadrar o produto em nenhuma guia de remessa!", Grava(10));
            // The failed call leaves only the two lines from the first call.
            Assert.Equal(2, Count("select count(*) from MovProduto where Tipo='DVF'"));
        }

        [Fact]
        public void GravaLinha_sent_again_with_its_identifier_replaces_the_line()
        {
            // Sending a line again with the same Identifica replaces its quantity instead of
            // adding a second line.
            Assert.Equal("", Grava(4, "DEV-1"));
            Assert.Equal("", Grava(3, "DEV-1"));
            Assert.Equal(3m, Convert.ToDecimal(Scalar("select QuantNormal from MovProduto where Tipo='DVF' and Identifica='DEV-1'")));
            Assert.Equal(1, Count("select count(*) from MovProduto where Tipo='DVF'"));
        }

        [Fact]
        public void AUtil_OL_RecolhaDevGuiasFor_0_lists_the_open_return_documents()
        {
            Assert.Equal("", Grava(4));
            // The answer is a base64 SQLite file, which Lite64 opens in order to run a query on
            // it.
            string b64 = svc.AUtil_OL_RecolhaDevGuiasFor_0(sql.Server, Db, "sa", "sa", "U1");
            var docs = Lite64(b64, "select * from DocAbertos");
            Assert.Equal(1, docs.Rows.Count);
            Assert.Equal("DVF", docs.Rows[0]["Tipo"]);
            Assert.Equal("F01", docs.Rows[0]["Fornece"]);
            Assert.Equal("Fornecedor Um", docs.Rows[0]["Descricao"]);
            // TotalMerc is 4 units at the guia line's price of 2, which makes 8.
            Assert.Equal(8m, Convert.ToDecimal(docs.Rows[0]["TotalMerc"]));
            Assert.Equal("DVF", Lite64(b64, "select Codigo from TabTipoMov").Rows[0][0]);
            // Open documents are listed per user, so U2 gets an empty DocAbertos.
            Assert.Equal(0, Lite64(svc.AUtil_OL_RecolhaDevGuiasFor_0(sql.Server, Db, "sa", "sa", "U2"), "select * from DocAbertos").Rows.Count);
        }

        [Fact]
        public void AUtil_OL_RecolhaDevGuiasFor_Ins_0_gives_the_entry_context()
        {
            // The entry context carries the company name, the warehouses, the locations and the
            // DVF movement type; a user with no UtilConfGeral row, U9 here, is refused.
            string b64 = svc.AUtil_OL_RecolhaDevGuiasFor_Ins_0(sql.Server, Db, "sa", "sa", "U1");
            Assert.Equal("Empresa", Lite64(b64, "select NomeEmpresa from ParamGeral").Rows[0][0]);
            Assert.Equal("A1", Lite64(b64, "select Codigo from Armazens").Rows[0][0]);
            Assert.Equal("L1", Lite64(b64, "select Codigo from Localizacao").Rows[0][0]);
            Assert.Equal("DVF", Lite64(b64, "select Codigo from TabTipoMov").Rows[0][0]);
            Assert.Equal("exp_Utilizador sem configurações definidas!", svc.AUtil_OL_RecolhaDevGuiasFor_Ins_0(sql.Server, Db, "sa", "sa", "U9"));
        }

        [Fact]
        public void AUtil_OL_RecolhaDevGuiasFor_Ins_1_gives_the_pending_quantity_of_the_product()
        {
            // With guia 7 still pending, the file holds the product row; once every HistoricoGuias
            // quantity is set to zero the job refuses with its "nothing pending" message.
            string b64 = svc.AUtil_OL_RecolhaDevGuiasFor_Ins_1(sql.Server, Db, "sa", "sa", "DVF", "F01", "P1", "A1", "L1", "U1", "");
            Assert.Equal("Produto Um", Lite64(b64, "select Descricao from Produto").Rows[0][0]);
            Exec("update HistoricoGuias set QuantNormal=0");
            Assert.Equal("exp_Não existe quantidade pendente para o produto selecionado",
                svc.AUtil_OL_RecolhaDevGuiasFor_Ins_1(sql.Server, Db, "sa", "sa", "DVF", "F01", "P1", "A1", "L1", "U1", ""));
        }

        [Fact]
        public void AUtil_OL_DevGuiasFor_Editar_returns_the_lines()
        {
            Assert.Equal("", Grava(3));
            // Lines are listed per user and supplier: U1 sees the one posted line, its QuantNormal
            // given as Quantidade and its Identifica as stored, while U2 sees none.
            var lines = Lite64(svc.AUtil_OL_DevGuiasFor_Editar(sql.Server, Db, "sa", "sa", "DVF", "F01", "U1"), "select * from Linhas");
            Assert.Equal(1, lines.Rows.Count);
            Assert.Equal("P1", lines.Rows[0]["Codigo"]);
            Assert.Equal(3m, Convert.ToDecimal(lines.Rows[0]["Quantidade"]));
            Assert.Equal(Scalar("select Identifica from MovProduto where Tipo='DVF'"), lines.Rows[0]["Identifica"]);
            Assert.Equal(0, Lite64(svc.AUtil_OL_DevGuiasFor_Editar(sql.Server, Db, "sa", "sa", "DVF", "F01", "U2"), "select * from Linhas").Rows.Count);
        }

        // Deleting a line goes through FenraTroGest.EliminaLinhaMovPro, which logs the deletion with the ERP's stored
        // procedure MeteNoLogGeral.
        [Fact]
        public void AUtil_OL_DevGuiasFor_DelLin_refuses_a_line_of_another_user_and_deletes_and_logs_the_owners()
        {
            Assert.Equal("", Grava(3));
            string id = (string)Scalar("select Identifica from MovProduto where Tipo='DVF'");
            // A line is matched by its Identifica together with the user, so U2 is refused even
            // though the line exists.
            Assert.Equal("exp_A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.",
                Behind("AUtil_OL_DevGuiasFor_DelLin0", sql.Server, Db, "sa", "sa", "U2", id));
            Assert.Equal("", Behind("AUtil_OL_DevGuiasFor_DelLin0", sql.Server, Db, "sa", "sa", "U1", id));
            Assert.Equal(0, Count("select count(*) from MovProduto where Tipo='DVF'"));
            // The owner's delete removes the line and leaves one LogGeral row with Accao 'E' for
            // the DVF type, the product and the supplier.
            Assert.Equal(1, Count("select count(*) from LogGeral where Tipo='DVF' and Produto='P1' and Terceiro='F01' and Accao='E'"));
        }

        [Fact]
        public void AUtil_OL_DevGuiasFor_DelDoc_refuses_a_missing_document_and_deletes_the_open_one()
        {
            // With no open DVF document for U1 and F01 the job refuses; once a line is posted, the
            // same call deletes every line of that document.
            Assert.Equal("exp_A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.",
                Behind("AUtil_OL_DevGuiasFor_DelDoc0", sql.Server, Db, "sa", "sa", "U1", "F01", "DVF"));
            Assert.Equal("", Grava(3));
            Assert.Equal("", Behind("AUtil_OL_DevGuiasFor_DelDoc0", sql.Server, Db, "sa", "sa", "U1", "F01", "DVF"));
            Assert.Equal(0, Count("select count(*) from MovProduto where Tipo='DVF'"));
        }
    }

    /// <summary>Region "AUtil OL": incremental product sync (a background export).</summary>
    [Collection("Settings file")]
    public class AUtilOLSyncTests : AUtilMarJobBase
    {
        /// <summary>
        /// Empties the four tables the sync reads, so only the rows seeded below are found.
        /// </summary>
        public AUtilOLSyncTests(SqlServerFixture sql) : base(sql, "Produtos", "TabLotes", "ProdutosCodigosBarras", "MovProduto") { }

        [Fact]
        public void AUtil_SincronizaDadosPro_exports_the_products_changed_since_the_last_sync()
        {
            // P1 changed after the cutoff given to the job and P2 before it; P2's lot L9 has no
            // DataSys at all.
            Exec("insert into Produtos (Codigo, Descricao, DataSys) values ('P1', 'Novo', '2026-12-01 10:00:00'), ('P2', 'Antigo', '2026-10-01 10:00:00');" +
                 "insert into TabLotes (Produto, Codigo, DataSys) values ('P2', 'L9', null)");
            // The job answers with the path of a file that is exported in the background;
            // WaitExport waits for it, and its text starts with the file's name followed by "|".
            string path = svc.AUtil_SincronizaDadosPro(142536, sql.Server, Db, "sa", "sa", "2026-11-30 00:00:00", "A1", "DEV1");
            Assert.StartsWith(Path.GetFileName(path) + "|", WaitExport(path));
            Assert.Equal("P1", One(path, "select group_concat(Codigo) from Produtos"));
            // The lot with no DataSys is exported even though its product is not.
            Assert.Equal("L9", One(path, "select group_concat(Codigo) from TabLotes"));
            // the lot without a DataSys is stamped, so the next sync finds nothing new
            Assert.Equal(0, Count("select count(*) from TabLotes where DataSys is null"));
            // A cutoff later than every DataSys, including the one just stamped on L9, finds
            // nothing, and the job answers with its "exi_" message.
            Assert.Equal("exi_Nada para sincronizar", svc.AUtil_SincronizaDadosPro(142536, sql.Server, Db, "sa", "sa", "2099-01-01 00:00:00", "A1", "DEV1"));
        }
    }

    /// <summary>Region "AUtil Mar New": checking a warehouse transfer and the picking zone of a pre-invoice.</summary>
    [Collection("Settings file")]
    public class AUtilMarConferenciaTests : AUtilMarJobBase
    {
        /// <summary>
        /// Empties the transfer, conference and client document tables; the settings-file
        /// collection keeps these tests from running alongside the other classes in that
        /// collection.
        /// </summary>
        public AUtilMarConferenciaTests(SqlServerFixture sql) : base(sql, "TransferenciasAbertas", "MovConferencia", "MovCliente") { }

        /// <summary>The device's file: its TransferenciasAbertas rows, Conferido 0 = a server line it counted, 1 = a line it added.</summary>
        static byte[] DeviceFile(params string[] rows) => Device("create table TransferenciasAbertas (NumRegisto integer primary key, Tipo text, Ano text, Utilizador text, ArmazemOrigem text, ArmazemDestino text, " +
            "Produto text, Descricao text, Quantidade numeric, Preco numeric, LocalizacaoOrigem text, LocalizacaoDestino text, Lote text, Estacao text, Sexo text, Referencia text, " +
            "Modelo text, Cor text, Tamanho text, Comprimento text, Fornece text, OutUniCod text, OutUniQuant numeric, Identifica text, Agrupamento text, ObservaGeral text, " +
            "AUtil_Memo text, AUtil_IdentificaDescontou text, RegistaMVO integer, Saft_SerialNumber text, UDI text, Conferido integer);" + string.Concat(Array.ConvertAll(rows, r =>
            "insert into TransferenciasAbertas (Tipo, Ano, Utilizador, ArmazemOrigem, ArmazemDestino, Produto, Quantidade, Identifica, Agrupamento, AUtil_Memo, RegistaMVO, Conferido) values (" + r + ");")));

        [Fact]
        public void AUtil_ConfTransfArm_FechaProcesso_posts_the_counted_transfer()
        {
            // The server holds two lines of group G1, T1 with 5 units and T2 with 3.
            Exec("insert into TransferenciasAbertas (Tipo, Ano, ArmazemOrigem, ArmazemDestino, Produto, Quantidade, Identifica, Agrupamento, AUtil_Memo) values " +
                 "('TRA', '2026', 'A1', 'A2', 'P1', 5, 'T1', 'G1', ''), ('TRA', '2026', 'A1', 'A2', 'P2', 3, 'T2', 'G1', '')");
            // The device counted T1 as 4 with a memo and T2 as 0, and added T3 with 2 units,
            // marked with Conferido 1.
            byte[] dev = DeviceFile("'TRA', '2026', 'U1', 'A1', 'A2', 'P1', 4, 'T1', 'G1', 'faltou 1', 0, 0",
                                    "'TRA', '2026', 'U1', 'A1', 'A2', 'P2', 0, 'T2', 'G1', '', 0, 0",
                                    "'TRA', '2026', 'U1', 'A1', 'A2', 'P3', 2, 'T3', 'G1', '', 0, 1");
            // The inner job answers "0". T1 takes the counted 4 and the memo, T2 is removed
            // because it was counted as zero, T3 is added, and every remaining line is stamped
            // with U1 as AUtil_Utilizador.
            Assert.Equal("0", Behind("AUtil_ConfTransfArm_FechaProcesso0", sql.Server, Db, "sa", "sa", "U1", "G1", "A1", "transf.db3", dev));
            Assert.Equal(4m, Convert.ToDecimal(Scalar("select Quantidade from TransferenciasAbertas where Identifica='T1'")));
            Assert.Equal("faltou 1", Scalar("select convert(varchar(100), AUtil_Memo) from TransferenciasAbertas where Identifica='T1'"));
            Assert.Equal(0, Count("select count(*) from TransferenciasAbertas where Identifica='T2'"));
            Assert.Equal(2m, Convert.ToDecimal(Scalar("select Quantidade from TransferenciasAbertas where Identifica='T3'")));
            Assert.Equal(0, Count("select count(*) from TransferenciasAbertas where isnull(AUtil_Utilizador,'')<>'U1'"));
            // The device's file is kept under basePath with the name the device sent.
            Assert.True(File.Exists(Path.Combine(basePath, "transf.db3")));
        }

        [Fact]
        public void AUtil_ConfTransfArm_FechaProcesso_refuses_a_file_name_outside_the_base_folder()
        {
            Exec("insert into TransferenciasAbertas (Identifica, Quantidade, ArmazemOrigem, Agrupamento) values ('T1', 5, 'A1', 'G1')");
            byte[] dev = DeviceFile("'TRA', '2026', 'U1', 'A1', 'A2', 'P1', 4, 'T1', 'G1', '', 0, 0");
            // A name that climbs out of the base folder is refused with an ArgumentException
            // reported after "exp_"; no file appears in the parent folder, and T1 keeps its 5
            // units, showing the check comes before any change.
            string r = Behind("AUtil_ConfTransfArm_FechaProcesso0", sql.Server, Db, "sa", "sa", "U1", "G1", "A1", "../escape.db3", dev);
            Assert.StartsWith("exp_System.ArgumentException: Nome de ficheiro inválido", r);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(basePath), "escape.db3")));
            Assert.Equal(5m, Convert.ToDecimal(Scalar("select Quantidade from TransferenciasAbertas where Identifica='T1'")));
        }

        [Fact]
        public void AUtil_ConfDocCli_SetZonaSep_assigns_a_free_zone_only()
        {
            // Pre-invoice 1 has an open check with no zone, pre-invoice 2 is open in zone Z2, and
            // pre-invoice 3 is closed ('F') in zone Z3.
            Exec("insert into MovCliente (Tipo, Numero, Ano, Codigo) values ('PF', '1', '2026', 'C1'), ('PF', '2', '2026', 'C2'), ('PF', '3', '2026', 'C1');" +
                 "insert into MovConferencia (PreFac_Tipo, PreFac_Numero, PreFac_Ano, Estado, ZonaSeparacao) values ('PF', '1', '2026', 'A', ''), ('PF', '2', '2026', 'A', 'Z2'), ('PF', '3', '2026', 'F', 'Z3')");
            // A zone no other document uses is assigned; Z2 is refused because an open document
            // holds it, and Z3 is refused because its document is closed.
            Assert.Equal("", svc.AUtil_ConfDocCli_SetZonaSep("142536", sql.Server, Db, "sa", "sa", "PF", "1", "2026", "Z1"));
            Assert.Equal("Z1", Scalar("select ZonaSeparacao from MovConferencia where PreFac_Numero='1'"));
            Assert.Equal("exp_A zona de separação indicada encontra-se atribuída a outros documentos pendentes!",
                svc.AUtil_ConfDocCli_SetZonaSep("142536", sql.Server, Db, "sa", "sa", "PF", "1", "2026", "Z2"));
            Assert.Equal("exp_A zona de separação já se encontra encerrada!", svc.AUtil_ConfDocCli_SetZonaSep("142536", sql.Server, Db, "sa", "sa", "PF", "1", "2026", "Z3"));
            // The refusals leave pre-invoice 1 in zone Z1.
            Assert.Equal("Z1", Scalar("select ZonaSeparacao from MovConferencia where PreFac_Numero='1'"));
        }
    }

    /// <summary>Region "AUtil Mar New": checking (picking) a pre-invoice line by line; the checked quantity goes to a
    /// positive document (Pos) and leaves a negative one (Neg), both named in MovConferencia.</summary>
    public class AUtilMarConfDocCliTests : AUtilMarJobBase
    {
        /// <summary>
        /// Seeds pre-invoice PF 1 for client C1 with one line PF-L1 of 5 units of P1 at A01/L1, the
        /// SP (S+) and SN (S-) movement types, and a check in state 'P' that names SN 1 as the
        /// negative document and SP 1 as the positive one.
        /// </summary>
        public AUtilMarConfDocCliTests(SqlServerFixture sql)
            : base(sql, "ParamGeral", "Clientes", "Produtos", "TabIva", "MovCliente", "MovConferencia", "MovProduto", "MovProdutoOutrosDados", "ImpostosMovProduto", "TabTipoMov")
        {
            Exec("insert into ParamGeral (NomeEmpresa, ProdDiversos, ProdDiversos2, CasaDec, CasaDecPreco, CasaDecQuant) values ('Empresa', 'D', 'DIV2', 2, 3, 2);" +
                 "insert into Clientes (Codigo, Descricao, ClienteIRS) values ('C1', 'Cliente Um', 0);" +
                 "insert into Produtos (Codigo, Descricao, Lote, Referencia, Servico, DispositivoMedic, DispositivoMedicRepeteSerie) values ('P1', 'Produto Um', 0, 0, 0, 0, 0);" +
                 "insert into TabIva (Codigo, Taxa, Incluido) values ('1', 23, 0);" +
                 "insert into TabTipoMov (Codigo, Descricao, Modulo, AfectaCli, AfectaFor, AfectaStk, AfectaCaixa) values ('PF', 'Pre-fatura', 'FC', 'NA', 'NA', 'NA', 'NA'), " +
                 "('SP', 'Separado +', 'FC', 'NA', 'NA', 'S+', 'NA'), ('SN', 'Separado -', 'FC', 'NA', 'NA', 'S-', 'NA');" +
                 "insert into MovCliente (Tipo, Numero, Ano, Codigo) values ('PF', '1', '2026', 'C1');" +
                 "insert into MovConferencia (PreFac_Tipo, PreFac_Numero, PreFac_Ano, Estado, Neg_Tipo, Neg_Numero, Neg_Ano, Pos_Tipo, Pos_Numero, Pos_Ano) values ('PF', '1', '2026', 'P', 'SN', '1', '2026', 'SP', '1', '2026');" +
                 "insert into MovProduto (Tipo, Numero, Ano, Data, Codigo, Descricao, QuantNormal, Preco, PrecoAplicado, IvaTabela, IvaTaxa, Terceiro, CliFor, Armazem, Localizacao, Lote, " +
                 "Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Identifica, Unidade, Vendedor, Fechado, Utilizador) values " +
                 "('PF', '1', '2026', '2026-12-01', 'P1', 'Produto Um', 5, 2, 2, '1', 23, 'C1', 'C', 'A01', 'L1', '', '', '', '', '', '', '', '', '', 'PF-L1', 'UN', '01', 'S', 'U0')");
        }

        /// <summary>
        /// Checks quant units of P1 on pre-invoice PF 1 as U1. The last argument, mult, is the
        /// batch size: the test of undoing earlier batches uses batches of 2.
        /// </summary>
        string Regista(decimal quant, decimal mult = 0) => svc.AUtil_ConfDocCli_RegistaLinha("142536", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "A01", "L1", "P1", quant,
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", mult);

        /// <summary>A checked line as RegistaLinha leaves it: the Pos line tied to the pre-invoice line, the Neg line tied to the Pos line.</summary>
        void Checked(string id, decimal quant) =>
            Exec("insert into MovProduto (Tipo, Numero, Ano, Data, Codigo, Descricao, QuantNormal, Preco, PrecoAplicado, IvaTabela, IvaTaxa, Terceiro, CliFor, Armazem, Localizacao, Lote, " +
                 "Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Identifica, IdentificaRelacionado, Unidade, Vendedor, Fechado, Utilizador, DescontoPer1, DescontoPer2, DescontoPer3, OutUniCod, TaxaIRS, ObsLinha) values " +
                 "('SP', '1', '2026', '2026-12-01', 'P1', 'Produto Um', " + quant + ", 2, 2, '1', 23, 'C1', 'C', 'A01', 'L1', '', '', '', '', '', '', '', '', '', '" + id + "', 'PF-L1', 'UN', '01', 'N', 'U1', 0, 0, 0, '', 0, ''), " +
                 "('SN', '1', '2026', '2026-12-01', 'P1', 'Produto Um', " + quant + ", 2, 2, '1', 23, 'C1', 'C', 'A01', 'L1', '', '', '', '', '', '', '', '', '', 'N-" + id + "', '" + id + "', 'UN', '01', 'N', 'U1', 0, 0, 0, '', 0, '');" +
                 "update MovConferencia set Estado='U', UtilizadorAutil='U1'");

        // RegistaLinha posts both lines through FenraTroGest.LancaLinhaMovProComCalc, which inserts MovProduto with the
        // ERP's stored procedure MeteNoMovPro; it answers the Pos line's number and key.
        [Fact]
        public void AUtil_ConfDocCli_RegistaLinha_posts_the_checked_line_and_its_counterpart()
        {
            // The answer has the form "NumRegisto:Identifica" of the Pos line, with trailing
            // whitespace that TrimEnd removes before the split.
            string[] r = Regista(3).TrimEnd().Split(':');
            Assert.Equal(r[1], Scalar("select Identifica from MovProduto where Tipo='SP' and NumRegisto=" + int.Parse(r[0]) + " and IdentificaRelacionado='PF-L1' and QuantNormal=3"));
            Assert.Equal(3m, Scalar("select QuantNormal from MovProduto where Tipo='SN' and IdentificaRelacionado='" + r[1] + "'"));
            // Once a line is checked, the check's state moves from 'P' to 'U'.
            Assert.Equal("U", Scalar("select Estado from MovConferencia"));
        }

        [Fact]
        public void AUtil_ConfDocCli_RegistaLinha_refuses_more_than_is_left_to_check()
        {
            // With 4 of 5 checked, 2 is refused. The expected text appends the decimal 1.0000m, so
            // its four decimals and the culture's separator must match the way the job prints the
            // remaining quantity.
            Checked("ID-1", 4);
            Assert.Equal("exp_A quantidade recolhida excede a quantidade a conferir.\nTem " + 1.0000m + " unidades para recolher!", Regista(2));
            Checked("ID-2", 1);
            // With all 5 checked, any further quantity gets the "no more units" form of the
            // message.
            Assert.Equal("exp_A quantidade recolhida excede a quantidade a conferir.\nNão tem mais unidades para recolher!", Regista(1));
            // A product that is not on the pre-invoice and a pre-invoice that doesn't exist are
            // each refused with their own message.
            Assert.Equal("exp_O Produto não foi encontrado na pré-fatura!", svc.AUtil_ConfDocCli_RegistaLinha("142536", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "A01", "L1", "P9", 1,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0));
            Assert.Equal("exp_Documento de Pré-Fatura não encontrado!", svc.AUtil_ConfDocCli_RegistaLinha("142536", sql.Server, Db, "sa", "sa", "U1", "PF", "2", "2026", "A01", "L1", "P1", 1,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0));
        }

        // Batches of 2 out of 9 with 5 left: the third batch is refused, and the two recorded before it are undone
        // by the keys in the results gathered so far (one per line, whatever the platform's new line).
        [Fact]
        public void AUtil_ConfDocCli_RegistaLinha_undoes_the_earlier_batches_when_one_is_refused()
        {
            // Batches of 2 at a time: 2 and 2 leave 1, so the third batch is refused, and the rows
            // of the first two are undone, leaving no SP or SN lines.
            Assert.Equal("exp_A quantidade recolhida excede a quantidade a conferir.\nTem " + 1.0000m + " unidades para recolher!", Regista(9, 2));
            Assert.Equal(0, Count("select count(*) from MovProduto where Tipo in ('SP', 'SN')"));
        }

        [Fact]
        public void AUtil_ConfDocCli_EliminaLinha_undoes_a_checked_line()
        {
            Checked("ID-1", 3);
            // Deleting by the Pos Identifica answers "identificaneg:" followed by the Neg line's
            // Identifica, removes both lines, and puts the check back in state 'P'.
            Assert.Equal("identificaneg:N-ID-1", svc.AUtil_ConfDocCli_EliminaLinha("142536", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "ID-1"));
            Assert.Equal(0, Count("select count(*) from MovProduto where Tipo in ('SP', 'SN')"));
            Assert.Equal("P", Scalar("select Estado from MovConferencia"));
        }

        [Fact]
        public void AUtil_ConfDocCli_FechaProcesso_closes_the_check_and_the_zone_when_nothing_else_is_pending()
        {
            // Pre-invoice 1 is fully checked in zone Z1, while pre-invoice 2 in the same zone is
            // still in progress ('U').
            Checked("ID-1", 5);
            Exec("update MovConferencia set ZonaSeparacao='Z1';" +
                 "insert into MovCliente (Tipo, Numero, Ano, Codigo) values ('PF', '2', '2026', 'C1');" +
                 "insert into MovConferencia (PreFac_Tipo, PreFac_Numero, PreFac_Ano, Estado, ZonaSeparacao) values ('PF', '2', '2026', 'U', 'Z1')");
            // Closing pre-invoice 1 as 'F' while another document in its zone is pending sets it
            // to 'Z' with an "inf_" notice and records U1; the pass-phrase passed here is the one
            // FechaProcesso takes.
            Assert.Equal("inf_A zona não foi encerrada por ainda existirem processos pendentes",
                svc.AUtil_ConfDocCli_FechaProcesso("ACCESS_CODE_PLACEHOLDER", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "F"));
            Assert.Equal("Z", Scalar("select Estado from MovConferencia where PreFac_Numero='1'"));
            Assert.Equal("U1", Scalar("select UtilizadorAutil from MovConferencia where PreFac_Numero='1'"));
            // Once pre-invoice 2 has moved to 'T', closing again closes the zone as well and sets
            // state 'F'.
            Exec("update MovConferencia set Estado='T' where PreFac_Numero='2'");
            Assert.Equal("", svc.AUtil_ConfDocCli_FechaProcesso("ACCESS_CODE_PLACEHOLDER", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "F"));
            Assert.Equal("F", Scalar("select Estado from MovConferencia where PreFac_Numero='1'"));
        }

        [Fact]
        public void AUtil_ConfDocCli_FechaProcesso_closing_the_zone_clears_the_checked_lines_relations()
        {
            Checked("ID-1", 5);
            Exec("update MovConferencia set ZonaSeparacao='Z1'");
            // With no other document in the zone, closing clears IdentificaRelacionado on the Pos
            // lines, cutting their tie to the pre-invoice line.
            Assert.Equal("", svc.AUtil_ConfDocCli_FechaProcesso("ACCESS_CODE_PLACEHOLDER", sql.Server, Db, "sa", "sa", "U1", "PF", "1", "2026", "F"));
            Assert.Equal(0, Count("select count(*) from MovProduto where Tipo='SP' and IdentificaRelacionado<>''"));
        }
    }

    /// <summary>Region "AUtil Alv New": returns to suppliers and exchanges (pharmacy).</summary>
    [Collection("Settings file")]
    public class AUtilAlvDevolucoesTests : AUtilMarJobBase
    {
        /// <summary>
        /// Seeds a pharmacy: client C1 and client CC, which ConfigTrocas makes the exchange client;
        /// VAT tables 1 (23%) and 2 (6%), none with VAT included; product P1 with lots, sale price
        /// 10 and external supplier F01; lot L1; and two supplier invoice lines for L1, VFA 10 at 4
        /// and the later VFA 12 at 4.5, whose MovFornece rows carry the supplier's invoice numbers.
        /// </summary>
        public AUtilAlvDevolucoesTests(SqlServerFixture sql)
            : base(sql, "ParamGeral", "Clientes", "Fornece", "Produtos", "TabIva", "TabLotes", "ConfigTrocas", "MovProduto", "MovFornece", "MovTrocas", "MovProdutoOutrosDados", "MVO_Movimentos", "MVO_Config")
        {
            Exec("insert into ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) values ('Farmacia', 2, 2, 2);" +
                 "insert into Clientes (Codigo, Descricao) values ('C1', 'Cliente Um'), ('CC', 'Cliente Casa');" +
                 "insert into ConfigTrocas (Cliente) values ('CC');" +
                 "insert into Fornece (Codigo, Descricao) values ('F01', 'Fornecedor Um');" +
                 "insert into TabIva (Codigo, Taxa, Incluido) values ('1', 23, 0), ('2', 6, 0);" +
                 "insert into Produtos (Codigo, Descricao, Lote, Referencia, IvaTabVenda, IvaTaxaVenda, IvaTabCompra, IvaTaxaCompra, PrecoVenda1, ForneceExterno, UnidadeVenda) values ('P1', 'Medicamento', 1, 0, '2', 6, '2', 6, 10, 'F01', 'UN');" +
                 "insert into TabLotes (Codigo, Produto, DataValidade, DataFabrico, Bloqueado) values ('L1', 'P1', '2027-12-31', '2025-01-01', 0);" +
                 "insert into MovProduto (Tipo, Numero, Ano, Data, Codigo, Terceiro, CliFor, AfectaStk, Aplic, Lote, QuantNormal, Preco, Identifica) values " +
                 "('VFA', '10', '2026', '2026-03-01', 'P1', 'F01', 'F', 'E+', 'FF', 'L1', 5, 4, 'E1'), ('VFA', '12', '2026', '2026-05-01', 'P1', 'F01', 'F', 'E+', 'FF', 'L1', 5, 4.5, 'E2');" +
                 "insert into MovFornece (Tipo, Numero, Data, NumeroFor, DataFor) values ('VFA', '10', '2026-03-01', 'FT 100', '2026-02-28'), ('VFA', '12', '2026-05-01', 'FT 120', '2026-04-30')");
        }

        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_UltObs_quotes_the_last_supplier_invoice()
        {
            // The answer is base64 text decoded with Encoding.Default; it quotes the supplier
            // invoice of the newer purchase, VFA 12, with its date formatted by MainMod.GData. A
            // supplier with no purchases gets the text "VAZIO".
            string r = Encoding.Default.GetString(Convert.FromBase64String(svc.AUtil_OL_DevolucoesFornecedores_UltObs(sql.Server, Db, "sa", "sa", "P1", "F01", "L1", "U1")));
            Assert.Equal("De acordo com a V/ Factura  Nr. FT 120 de " + MainMod.GData("2026-04-30"), r);
            Assert.Equal("VAZIO", Encoding.Default.GetString(Convert.FromBase64String(svc.AUtil_OL_DevolucoesFornecedores_UltObs(sql.Server, Db, "sa", "sa", "P1", "F02", "", "U1"))));
        }

        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_CalcularPreco_gives_the_price_without_VAT_with_a_dot()
        {
            // 12.3 with VAT table 1 at 23% gives 12.3 / 1.23 = 10, printed with two decimals and a
            // dot.
            Assert.Equal("10.00", svc.AUtil_OL_DevolucoesFornecedores_CalcularPreco(sql.Server, Db, "sa", "sa", "P1", "1", 12.3m, "U1"));
        }

        // The last-movement query of this job puts TOP 1 ... ORDER BY in each UNION operand inside its OUTER APPLY, which
        // SQL Server takes in a derived table but this stand-in rejects, so here the job answers the device with its own
        // "exp_" error for that table. The file it has built so far stays in the service's folder: its product row
        // carries the product's IRS rate.
        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_1_answers_the_servers_error_on_its_last_movement_query()
        {
            // P1 carries an IRS rate of 25 and C1 is marked as an IRS client, so the product row
            // of the file should carry 25 as ClienteIRSTaxa.
            Exec("update Produtos set TaxaIRS=25; update Clientes set ClienteIRS=1 where Codigo='C1'");
            string r = svc.AUtil_OL_DevolucoesFornecedores_1(sql.Server, Db, "sa", "sa", "C1", "P1", "A01", "U1", "PDA1");
            Assert.StartsWith("exp_", r);
            Assert.Contains("UNION", r);
            // The job's file is looked up in basePath by the database name prefix, and the first
            // match is read.
            Assert.Equal(25.0, One(Directory.GetFiles(basePath, Db + "_*.db3")[0], "select ClienteIRSTaxa from Produtos where Codigo='P1'"));
        }

        // Here the job ends on that same error path (see above): the connections it opened must all be closed.
        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_1_leaves_no_connection_open_when_it_fails()
        {
            // Takes the session count before the call and checks that, after the failing call, it
            // settles back to that same value.
            int before = StandInSessions.Settled(sql);
            Assert.StartsWith("exp_", svc.AUtil_OL_DevolucoesFornecedores_1(sql.Server, Db, "sa", "sa", "C1", "P1", "A01", "U1", "PDA1"));
            Assert.Equal(before, StandInSessions.Settled(sql, before));
        }

        // A VAT table whose prices already hold VAT (TabIva.Incluido=1) keeps the sale price as read, and says so.
        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_1_adds_no_VAT_to_a_price_that_includes_it()
        {
            // The user's price list 'D' takes the sale price from PrecoVenda1 (10).
            Exec("update TabIva set Incluido=1 where Codigo='2'; delete from UtilConfGeral where Utilizador='U1'; insert into UtilConfGeral (Utilizador, Precario) values ('U1', 'D')");
            // UtilConfGeral is not in this class's cleared tables, so U1's row is removed in
            // finally even if the job throws, keeping price list 'D' from reaching other tests.
            try
            {
                svc.AUtil_OL_DevolucoesFornecedores_1(sql.Server, Db, "sa", "sa", "C1", "P1", "A01", "U1", "PDA1");
            }
            finally
            {
                Exec("delete from UtilConfGeral where Utilizador='U1'");
            }
            string file = Directory.GetFiles(basePath, Db + "_*.db3")[0];
            // The file keeps the price as read (10) and sets IvaIncluido to 1.
            Assert.Equal(10m, Convert.ToDecimal(One(file, "select PVP from Produtos where Codigo='P1'")));
            Assert.Equal(1, Convert.ToInt32(One(file, "select IvaIncluido from Produtos where Codigo='P1'")));
        }

        // With MVO pre-verification on and no MVO service configured (MVO_Config.ServidorPedidos), the job queues the
        // pack in MVO_Movimentos and reports that the service can't be reached; with it off, nothing needs checking.
        [Fact]
        public void AUtil_OL_DevolucoesVerificaMVO_queues_the_pack_and_reports_the_service_answer()
        {
            // MVO control is on for every movement, the return moves stock, and P1 is MVO
            // controlled, but pre-verification starts off and no service is configured.
            Exec("insert into MVO_Config (PreVerificacao, ServidorPedidos, ServidorPedidosPorta) values (0, '', 0);" +
                 "update ParamGeral set AplicaControloMVO=1, AplicaControloMVOTodosMov=1; update ConfigTrocas set RecolhaAfectaSTK='S'; update Produtos set ControloMVO=1");
            // With pre-verification off the answer is a single space and nothing is queued.
            Assert.Equal(" ", svc.AUtil_OL_DevolucoesVerificaMVO(sql.Server, Db, "sa", "sa", "CC", "F01", "P1", "L1", "", "", 0, "GS1", "05601234567890", "SN123", "271231", "", "U1"));
            Assert.Equal(0, Count("select count(*) from MVO_Movimentos"));
            Exec("update MVO_Config set PreVerificacao=1");
            Assert.Equal("exi_MVO - Verificação\nNão tem as credenciais para comunicação com o serviço MVO!",
                svc.AUtil_OL_DevolucoesVerificaMVO(sql.Server, Db, "sa", "sa", "CC", "F01", "P1", "L1", "", "", 0, "GS1", "05601234567890", "SN123", "271231", "", "U1"));
            // With it on, one pack is queued with Web_Estado 1, the product, the lot and the
            // serial, under a group key that starts with 'v'.
            Assert.Equal(1, Count("select count(*) from MVO_Movimentos where Web_Estado=1 and ProdutoWelraNor='P1' and Lote='L1' and NumeroSerie='SN123' and IdentificaGrupo like 'v%'"));
        }

        /// <summary>
        /// Saves a return of P1 from supplier F01 to warehouse A01, lot L1, with VAT table '2', the
        /// given client, quantity and serial, user U1 and device PDA1; every other amount is fixed.
        /// </summary>
        string Save(string cliente, decimal quant, string numserie) => svc.AUtil_OL_DevolucoesFornecedores_Save(sql.Server, Db, "sa", "sa", cliente, "F01", "P1", "A01", "", "L1", "", "",
            quant, 0, 0m, 0m, 0m, 10m, 12m, 4.5m, 0m, 0m, 0m, "2", "obs", "",
            0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "", 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "", 0m, 0m, 0m,
            "GS1", "05601234567890", numserie, "271231", "", "", "U1", "PDA1", 0m, 0, 0);

        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_Save_records_the_exchange()
        {
            // The answer is a base64 file of the open exchanges; its row shows 2 units of lot L1
            // with the lot's expiry from TabLotes.
            var open = Lite64(Save("C1", 2, ""), "select * from MovTrocas");
            Assert.Equal(1, open.Rows.Count);
            Assert.Equal("P1", open.Rows[0]["Codigo"]);
            Assert.Equal(2m, Convert.ToDecimal(open.Rows[0]["QuantNormal"]));
            Assert.Equal("L1", open.Rows[0]["Lote"]);
            Assert.Equal("2027-12-31", open.Rows[0]["DataValidade"]);
            Assert.Equal(1, Count("select count(*) from MovTrocas where Codigo='P1' and Fechado='N' and Fornece='F01' and Lote='L1'"));
            // Only the two seeded invoice lines are in MovProduto: with RecolhaAfectaSTK unset, an
            // exchange posts no stock line.
            Assert.Equal(2, Count("select count(*) from MovProduto"));
        }

        // When the return moves stock (ConfigTrocas.RecolhaAfectaSTK='S') its lines are posted by FenraTroGest.LancLinhasMovPro,
        // which reads the balance and inserts MovProduto with the ERP's stored procedures (SaldoProduto_ProArm, MeteNoMovPro).
        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_Save_moving_stock_posts_the_return_out_of_the_warehouse()
        {
            Exec("update ConfigTrocas set RecolhaAfectaSTK='S', TipoSTKDev='DVF'; update Produtos set CtrlExistencia=1;" +
                 "insert into MovProduto (Tipo, Codigo, Armazem, Lote, AfectaStk, QuantNormal) values ('VFA', 'P1', 'A01', 'L1', 'E+', 5)");
            // The 5 units entered at A01/L1 cover the 1 returned, so an E- line of type DVF is
            // posted.
            Assert.Equal("P1", Lite64(Save("CC", 1, ""), "select Codigo from MovTrocas").Rows[0][0]);
            Assert.Equal(1, Count("select count(*) from MovTrocas"));
            Assert.Equal(1, Count("select count(*) from MovProduto where Tipo='DVF' and AfectaStk='E-' and Armazem='A01' and Lote='L1' and QuantNormal=1"));
        }

        // An open process of the supplier whose number the device gave (Cli_Numero) but whose Numero is still empty
        // lends its number to the next line.
        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_Save_takes_the_number_of_an_open_process_with_only_a_device_number()
        {
            Exec("update ConfigTrocas set RecolhaAfectaSTK='S', TipoSTKDev='DVF'; update Produtos set CtrlExistencia=1;" +
                 "insert into MovProduto (Tipo, Codigo, Armazem, Lote, AfectaStk, QuantNormal) values ('VFA', 'P1', 'A01', 'L1', 'E+', 5);" +
                 "insert into MovTrocas (Codigo, Fornece, Processo, Numero, Cli_Numero, Fechado) values ('P1', 'F01', 1, '', '00000077', 'N')");
            Save("CC", 1, "");
            // The stock line takes the open process's device number 00000077 as its Numero.
            Assert.Equal(1, Count("select count(*) from MovProduto where Tipo='DVF' and Numero='00000077'"));
        }

        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_Save_refuses_a_serial_already_open_and_a_product_without_stock()
        {
            // Serial SN1 belongs to group G1 of an open exchange, while SN2's group v2 matches
            // none.
            Exec("insert into MovTrocas (Codigo, Fechado, IdentificaMP) values ('P1', 'N', 'G1');" +
                 "insert into MVO_Movimentos (IdentificaGrupo, NumeroSerie) values ('G1', 'SN1'), ('v2', 'SN2')");
            // SN1 is refused before any stock check.
            Assert.Equal("ex1_Este número de série já existe nos processos em aberto!", Save("C1", 1, "SN1"));
            Exec("update Produtos set CtrlExistencia=1");
            // SN2 passes the serial check, but with stock control on and no movement at warehouse
            // A01 the exchange client's return finds no stock; the single seeded exchange is still
            // the only one.
            Assert.Equal("ex1_Produto sem existência!", Save("CC", 1, "SN2"));
            Assert.Equal(1, Count("select count(*) from MovTrocas"));
        }

        [Fact]
        public void AUtil_OL_DevolucoesFornecedores_DelTrocas_deletes_the_exchange_and_its_stock_lines()
        {
            // Exchange MP1 is tied by IdentificaMp to its stock line, its MovProdutoOutrosDados
            // row and its MVO movement; MVO control is on.
            Exec("update ParamGeral set AplicaControloMVO=1;" +
                 "insert into MovTrocas (Tipo, Numero, Ano, Data, Codigo, IdentificaMp, CLI_AfectaStk, Fechado) values ('DVF', '5', '2026', '2026-12-01', 'P1', 'MP1', '', 'N');" +
                 "insert into MovProduto (Tipo, Numero, Ano, Data, Codigo, Identifica, QuantNormal, CliFor, Terceiro, AfectaStk) values ('DVF', '5', '2026', '2026-12-01', 'P1', 'MP1', 1, 'F', 'F01', 'E-');" +
                 "insert into MovProdutoOutrosDados (IdentificaMP, Tipo, Numero) values ('MP1', 'DVF', '5');" +
                 "insert into MVO_Movimentos (Tipo, Numero, IdentificaGrupo) values ('DVF', '5', 'MP1')");
            int nr = Count("select NumRegisto from MovTrocas");
            // Deleting by NumRegisto removes the exchange and every row tied to it, while the two
            // seeded invoice lines stay.
            Assert.Equal("", svc.AUtil_OL_DevolucoesFornecedores_DelTrocas(sql.Server, Db, "sa", "sa", nr, "U1", "PDA1", 1));
            Assert.Equal(0, Count("select count(*) from MovTrocas"));
            Assert.Equal(0, Count("select count(*) from MovProduto where Identifica='MP1'"));
            Assert.Equal(0, Count("select count(*) from MovProdutoOutrosDados"));
            Assert.Equal(0, Count("select count(*) from MVO_Movimentos"));
            Assert.Equal(2, Count("select count(*) from MovProduto"));
        }
    }

    /// <summary>The gates of this area: the licence check (GES123 on the licence server sl/ul/pl, always refused here)
    /// and the pass-phrases, which refuse before anything is read or written.</summary>
    public class AUtilMarGateTests : AUtilMarJobBase
    {
        /// <summary>
        /// Calls LicenceServer, then seeds one row in each of three tables so NothingChanged can
        /// see any write.
        /// </summary>
        public AUtilMarGateTests(SqlServerFixture sql) : base(sql, "MovProduto", "TransferenciasAbertas", "TabEventos", "MovConferencia")
        {
            LicenceServer();
            Exec("insert into MovProduto (Tipo, Numero, Terceiro, CliFor, Fechado, Utilizador, Identifica, Codigo) values ('DVF', '', 'F01', 'F', 'N', 'U1', 'ID1', 'P1');" +
                 "insert into TransferenciasAbertas (Identifica, Quantidade, ArmazemOrigem, Agrupamento) values ('T1', 5, 'A01', 'G1');" +
                 "insert into TabEventos (Codigo, Assunto) values ('1', 'a')");
        }

        /// <summary>
        /// Checks that the seeded rows are untouched: one DVF line, transfer T1 still at 5, and one
        /// event.
        /// </summary>
        void NothingChanged()
        {
            Assert.Equal(1, Count("select count(*) from MovProduto"));
            Assert.Equal(5m, Convert.ToDecimal(Scalar("select Quantidade from TransferenciasAbertas")));
            Assert.Equal(1, Count("select count(*) from TabEventos"));
        }

        [Fact]
        public void The_licence_check_refuses_the_gated_jobs_before_they_touch_anything()
        {
            string S = sql.Server;
            // The public gated jobs take the licence server's address and credentials after the
            // database ones; each answers "exp_" when its check refuses.
            Assert.StartsWith("exp_", svc.AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(451263, S, Db, "sa", "sa", S, "sa", "sa", "", "DVF", "F01", "P1", "A01", 1m, "L1",
                "", "", "", "", "", "", "", "", "", "", "", "U1", "", 0m, "", "", "", "", "", "", ""));
            Assert.StartsWith("exp_", svc.AUtil_OL_DevGuiasFor_DelLin(451263, S, Db, "sa", "sa", S, "sa", "sa", "U1", "ID1"));
            Assert.StartsWith("exp_", svc.AUtil_OL_DevGuiasFor_DelDoc(451263, S, Db, "sa", "sa", S, "sa", "sa", "U1", "F01", "DVF"));
            Assert.StartsWith("exp_", svc.AUtil_ConfTransfArm_FechaProcesso("142536", S, Db, "sa", "sa", S, "sa", "sa", "U1", "G1", "A01", "gate.db3", new byte[] { 1 }));
            NothingChanged();
        }

        [Fact]
        public void A_wrong_pass_phrase_is_refused_before_anything_is_read_or_written()
        {
            string S = sql.Server;
            // RegistaLinha, EliminaLinha and SetZonaSep answer a wrong pass-phrase with
            // "exp_invalid".
            Assert.Equal("exp_invalid", svc.AUtil_ConfDocCli_RegistaLinha("1", S, Db, "sa", "sa", "U1", "PF", "1", "2026", "A01", "L1", "P1", 1m,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0m));
            Assert.Equal("exp_invalid", svc.AUtil_ConfDocCli_EliminaLinha("1", S, Db, "sa", "sa", "U1", "PF", "1", "2026", "ID1"));
            Assert.Equal("exp_invalid", svc.AUtil_ConfDocCli_SetZonaSep("1", S, Db, "sa", "sa", "PF", "1", "2026", "Z1"));
            // FechaProcesso's pass-phrase is the literal written in its code, not its siblings' 142536.
            Assert.Equal("exp_invalid", svc.AUtil_ConfDocCli_FechaProcesso("142536", S, Db, "sa", "sa", "U1", "PF", "1", "2026", "F"));
            // The transfer job answers a wrong pass-phrase with "exp_Aplicação não suportada"
            // instead.
            Assert.Equal("exp_Aplicação não suportada", svc.AUtil_ConfTransfArm_FechaProcesso("1", S, Db, "sa", "sa", S, "sa", "sa", "U1", "G1", "A01", "gate.db3", new byte[] { 1 }));
            // These three answer as if they had succeeded.
            Assert.Equal("", svc.AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(1, S, Db, "sa", "sa", S, "sa", "sa", "", "DVF", "F01", "P1", "A01", 1m, "L1",
                "", "", "", "", "", "", "", "", "", "", "", "U1", "", 0m, "", "", "", "", "", "", ""));
            Assert.Equal("", svc.AUtil_OL_DevGuiasFor_DelLin(1, S, Db, "sa", "sa", S, "sa", "sa", "U1", "ID1"));
            Assert.Equal("", svc.AUtil_OL_DevGuiasFor_DelDoc(1, S, Db, "sa", "sa", S, "sa", "sa", "U1", "F01", "DVF"));
            // The sync and the two event jobs answer with the same "not supported" message, and
            // NothingChanged then shows that none of these calls wrote anything.
            Assert.Equal("exp_Aplicação não suportada", svc.AUtil_SincronizaDadosPro(1, S, Db, "sa", "sa", "2026-01-01 00:00:00", "A01", "D1"));
            Assert.Equal("exp_Aplicação não suportada", svc.AUTIL_GravaEvento(1, S, Db, "sa", "sa", "U1", 0, "a", "", "", "", "", "", "", "", "", "", "", "N", "N", "", "", 0m, false));
            Assert.Equal("exp_Aplicação não suportada", svc.AUTIL_DeleteEvento(1, S, Db, "sa", "sa", "U1", 1));
            NothingChanged();
        }
    }
}
