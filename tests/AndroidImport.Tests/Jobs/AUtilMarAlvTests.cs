using System;
using System.Data;
using System.Data.SqlClient;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;
using Service = AndroidImportService.AndroidImport;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Each test gets its own ERP database on the class's SQL Server stand-in.</summary>
    public abstract class AUtilMarJobBase : IClassFixture<SqlServerFixture>
    {
        protected readonly SqlServerFixture sql;
        protected readonly string Db;
        protected readonly Service svc = new Service();

        protected AUtilMarJobBase(SqlServerFixture sql)
        {
            this.sql = sql;
            Db = "AUM" + Guid.NewGuid().ToString("N").Substring(0, 12);
            sql.CreateDatabase(Db);
        }

        protected void Exec(string q) => sql.Execute(Db, q);

        protected object Scalar(string q, string db = null)
        {
            using (var conn = new SqlConnection(sql.ConnectionString(db ?? Db)))
            {
                conn.Open();
                return new SqlCommand(q, conn).ExecuteScalar();
            }
        }

        protected int Count(string q, string db = null) => Convert.ToInt32(Scalar(q, db));
    }

    /// <summary>Region "AUtil Mar New": process locks held through a session temp table.</summary>
    public class AUtilMarLockTests : AUtilMarJobBase
    {
        public AUtilMarLockTests(SqlServerFixture sql) : base(sql) { }

        string Table => "#WELRANOR_" + Db.Substring(Db.Length - 4) + "_CONF_FT-7";

        [Fact]
        public void AUtil_OL_LockProcesso_refuses_while_held()
        {
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.Equal(1, Count("select count(*) from sysobjects where name like '" + Table + "%'", "tempdb"));
            Assert.Equal("exp_Processo em Uso", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-8"));
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-8");
        }

        [Fact]
        public void AUtil_OL_UnlockProcesso_frees_the_process()
        {
            svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            Assert.Equal("", svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.Equal(0, Count("select count(*) from sysobjects where name like '" + Table + "%'", "tempdb"));
            Assert.DoesNotContain(MainMod.m_lista_AUtil_LocksProcessos, l => l.tablename == Table);
            Assert.Equal("", svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
        }

        [Fact]
        public void AUtil_OL_LockProcessoCheckIn_renews_the_lock()
        {
            svc.AUtil_OL_LockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
            var held = MainMod.m_lista_AUtil_LocksProcessos.Find(l => l.tablename == Table);
            held.lastCheckin = DateTime.Now.AddMinutes(-4);
            Assert.Equal("", svc.AUtil_OL_LockProcessoCheckIn(sql.Server, Db, "sa", "sa", "CONF", "FT-7"));
            Assert.True((DateTime.Now - held.lastCheckin).TotalSeconds < 5);
            svc.AUtil_OL_UnlockProcesso(sql.Server, Db, "sa", "sa", "CONF", "FT-7");
        }
    }

    /// <summary>Region "AUtil - Pendentes": agenda events.</summary>
    public class AUtilMarEventosTests : AUtilMarJobBase
    {
        public AUtilMarEventosTests(SqlServerFixture sql) : base(sql) { }

        string Grava(int numRegisto, string assunto, string hora, string utilaviso, bool check) =>
            svc.AUTIL_GravaEvento(142536, sql.Server, Db, "sa", "sa", "AB", numRegisto, assunto, "desc", "C001", "", "P1", "", "2026-12-01",
                "2026-12-10", hora, "2026-12-10", "08:00", "N", "N", "", utilaviso, 1m, check);

        [Fact]
        public void AUTIL_GravaEvento_inserts_then_edits()
        {
            Assert.Equal("", Grava(0, "Visita", "10:00", "AB;", false));
            Assert.Equal("", Grava(0, "Outra", "15:00", "AB;", false));
            Assert.Equal("0000000002", Scalar("select Codigo from TabEventos where Assunto='Outra'"));
            Assert.Equal("C", Scalar("select CliFor from TabEventos where Assunto='Visita'"));
            Assert.Equal("C001", Scalar("select Entidade from TabEventos where Assunto='Visita'"));
            int nr = Count("select NumRegisto from TabEventos where Assunto='Visita'");
            Assert.Equal("", Grava(nr, "Visita2", "11:00", "AB;", false));
            Assert.Equal("11:00", Scalar("select HoraEvento from TabEventos where NumRegisto=" + nr));
            Assert.Equal(2, Count("select count(*) from TabEventos"));
        }

        [Fact]
        public void AUTIL_CheckEventos_returns_newest_pending_for_user()
        {
            Exec("insert into TabEventos (Codigo, Assunto, UtilizadorAviso, Executado, DataSys) values " +
                 "('1','a','AB;CD;','N','2026-12-01 10:00:00'), ('2','b','CD;','N','2026-12-03 10:00:00'), " +
                 "('3','c','AB;','S','2026-12-04 10:00:00'), ('4','d','','N','2026-12-02 09:30:00')");
            Assert.Equal("2026-12-02 09:30:00.000", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "AB", ""));
            Assert.Equal("2026-12-03 10:00:00.000", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "CD", "0001-01-01 00:00:00.000"));
            Assert.Equal("", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "AB", "2026-12-02 09:30:00.000"));
            Assert.Equal("", svc.AUTIL_CheckEventos(0, sql.Server, Db, "sa", "sa", "A", ""));
        }

        [Fact]
        public void AUTIL_DeleteEvento_deletes_by_numregisto()
        {
            Exec("insert into TabEventos (Codigo, Assunto) values ('1','a'), ('2','b')");
            int nr = Count("select NumRegisto from TabEventos where Codigo='1'");
            Assert.Equal("", svc.AUTIL_DeleteEvento(142536, sql.Server, Db, "sa", "sa", "AB", nr));
            Assert.Equal("2", Scalar("select Codigo from TabEventos"));
        }
    }
}
