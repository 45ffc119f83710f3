/*
 * Exercises the device-facing WeFatLine operations of the service against a seeded SQL Server
 * company database. WeFatLineTestBase seeds one company, replaces MainMod.assembly with a test key
 * for the life of each test, and encrypts the SQL password with that key. Call then invokes any
 * service or CWeFatLine method by reflection. It fills each parameter by name with the
 * credentials, the pass phrase or a blank default, and overrides only the named arguments a test
 * gives. Job, Behind, Eq, Has, Between and Log wrap that call and its checks. The session tests
 * share the static MainMod.dic_locks and settings, so most lock tests release their keys in
 * finally blocks, and a failing test does not leave a key held for later tests.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;
using Svc = AndroidImportService.AndroidImport;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The WeFatLine classes set MainMod.assembly (all to the same key): they run one after another.</summary>
    [CollectionDefinition("WeFatLine")]
    public class WeFatLineCollection { }

    /// <summary>
    /// What the WeFatLine job tests share: a database of the stand-in with one company (user 01, warehouse A01,
    /// VAT tables 23 and 00, invoice type FAC (a sale: stock out), customers C1 and CD, product P1), the devices' key in
    /// MainMod.assembly (put back after each test) and the SQL password encrypted with it, as a device sends it.
    /// </summary>
    public abstract class WeFatLineTestBase : JobTestBase
    {
        /// <summary>
        /// The key the service decrypts device passwords with while a test runs. The constructor
        /// installs it in the shared MainMod.assembly, which is why the classes using it must not
        /// run in parallel.
        /// </summary>
        protected const string Key = "wefatline-test-key";
        /// <summary>
        /// The pass phrase Call passes to a pp parameter declared as string;
        /// WrongPassPhrase_IsRefused shows that other values get exp_invalid or a blank answer.
        /// </summary>
        protected const string PP = "142536";
        /// <summary>
        /// Passed instead of PP when a method declares pp as int; the string and int forms are not
        /// interchangeable.
        /// </summary>
        protected const int PPW = 451263;
        /// <summary>The SQL password as a device sends it.</summary>
        protected new readonly string P;
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body overwrites
        /// MainMod.assembly, so Dispose can put back whatever value was there before this test.
        /// </summary>
        readonly string savedKey = MainMod.assembly;

        /// <summary>
        /// Besides the rows in the summary, the Clientes UPDATE sets every decimals column to 2 on
        /// both customers, which is what answers such as 2.50 rest on. CondPag 30 on C1 is what
        /// CriaCli copies from its template.
        /// </summary>
        protected WeFatLineTestBase(SqlServerFixture fx, string dbName) : base(fx, dbName,
            "INSERT INTO ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant, CliDiversos, Ano) VALUES ('Loja WFL', 2, 4, 3, 'CD', '2026');" +
            "INSERT INTO ParamGeral_OutrosDados (QRCode_AnoIniQRCode) VALUES ('2021');" +
            "INSERT INTO Utilizador (Codigo, Login, Password) VALUES ('01', 'ana', '');" +
            "INSERT INTO UtilConfGeral (Utilizador, Armazem, Caixa) VALUES ('01', 'A01', 'CX');" +
            "INSERT INTO Armazens (Codigo, Descricao) VALUES ('A01', 'Central');" +
            "INSERT INTO TabIva (Codigo, Taxa, Incluido, MotivoIseIva, Descricao) VALUES ('23', 23, '0', '', 'Normal'), ('00', 0, '0', 'M07', 'Isento');" +
            "INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, AfectaCli, AfectaStk, UltNumero, Situacao) VALUES ('FAC', 'Fatura', 'FC', 'FT', 'D+', 'S+', '00000000', 'A');" +
            "INSERT INTO Clientes (Codigo, Descricao, Contribuinte, Pais, Morada, Local, CodPost, CondPag, PagaComo) VALUES " +
            "('C1', 'Cliente Um', '', 'PT', 'Rua 1', 'Lisboa', '1000-001', 30, 'N'), ('CD', 'Consumidor Final', '', 'PT', '', '', '', 0, 'N');" +
            "UPDATE Clientes SET DecValor=2, DecDesc=2, DecIva=2, DecMerLin=2, DecDescLin=2, DecIvaLin=2, DecMerGeral=2, DecDescGeral=2, DecIvaGeral=2, DecTotalGeral=2;" +
            "INSERT INTO Produtos (Codigo, Descricao, Grupo, Familia, SubFamilia, UnidadeVenda, IvaTabVenda, PrecoVenda1) VALUES ('P1', 'Parafuso', 'G1', 'F1', 'S1', 'UN', '23', 2.5);")
        {
            // Set before encrypting, so P is encrypted with the same key the service later
            // decrypts it with.
            MainMod.assembly = Key;
            // Service calls take this encrypted P; direct CLock or CWeFatLine construction
            // elsewhere uses the plain password instead.
            P = MainMod.BlowfishEncrypt(SqlServerFixture.Password, Key);
        }

        public override void Dispose()
        {
            // Restored before base disposal, so later classes see the original key even when a
            // test failed.
            MainMod.assembly = savedKey;
            base.Dispose();
        }

        /// <summary>
        /// A new service object on each access; the state the tests check lives in static MainMod
        /// members, not in the instance.
        /// </summary>
        protected static Svc Svc => new Svc();

        /// <summary>
        /// Calls a method by name with the named arguments given; the others take "", 0 or false, and the
        /// credentials (pp, s/db/u/p or sqlServer/dbName/uid/pwd) those of this class's database.
        /// </summary>
        protected object Call(object target, string method, params (string, object)[] args)
        {
            // Only instance methods, public or not, are searched. A name that matches none gives
            // null and the next line throws, while an overloaded name throws an ambiguity error.
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            ParameterInfo[] ps = m.GetParameters();
            object[] vals = new object[ps.Length];
            // Both spellings of the credential parameters are covered. p and pwd get the encrypted
            // P only when the target is the service, because other targets take the plain
            // password.
            var cred = new System.Collections.Generic.Dictionary<string, object> {
                { "s", S }, { "db", db }, { "u", U }, { "p", target is Svc ? P : SqlServerFixture.Password },
                { "sqlServer", S }, { "dbName", db }, { "uid", U }, { "pwd", target is Svc ? P : SqlServerFixture.Password } };
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                // pp takes its value by declared type: an int pp gets 451263, a string pp gets
                // "142536".
                if (ps[i].Name == "pp") vals[i] = t == typeof(int) ? (object)PPW : PP;
                else if (cred.ContainsKey(ps[i].Name)) vals[i] = cred[ps[i].Name];
                else vals[i] = t == typeof(string) ? "" : Activator.CreateInstance(t);
            }
            // Named arguments override defaults and credentials alike, so a test can send a wrong
            // pp or other licence credentials. A misspelt name fails the test instead of being
            // silently ignored.
            foreach (var (name, value) in args)
            {
                int i = Array.FindIndex(ps, x => x.Name == name);
                Assert.True(i >= 0, method + " has no parameter " + name);
                vals[i] = value;
            }
            // The inner exception is rethrown with its original stack, so a failure shows the
            // operation's own exception rather than TargetInvocationException. The bare throw
            // after it is never reached but lets the catch block end in a throw.
            try { return m.Invoke(target, vals); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Runs the part of a licensed operation of the module that stands behind its licence check (the
        /// licence always refuses here): CWeFatLine's method of that name + "_Licenciado" (see Call).
        /// </summary>
        protected string Behind(string method, params (string, object)[] args) => Convert.ToString(Call(new CWeFatLine(), method + "_Licenciado", args));

        /// <summary>Calls a service operation (see Call).</summary>
        protected string Job(string method, params (string, object)[] args) => (string)Call(Svc, method, args);

        /// <summary>Assert.Equal for text answers, with the whole answer in the message.</summary>
        protected static void Eq(string expected, object actual)
        {
            // Going through Convert.ToString lets a DataRow cell or any object be checked against
            // text; a null or DBNull actual compares as "".
            Assert.True(expected == Convert.ToString(actual), "expected: " + expected + "\n  actual: " + actual);
        }

        /// <summary>The user's rows of the general log (LogGeral, written by the ERP procedure MeteNoLogGeral): "Accao|Observa;" in order.</summary>
        protected string Log(string util)
        {
            // Empty when the user has no log rows; otherwise the rows are joined in NumRegisto
            // order with no separator beyond each row's own ';'.
            var t = new DataTable();
            using (var c = new SqlConnection(fx.ConnectionString(db)))
                new SqlDataAdapter("Select Accao + '|' + Convert(varchar(100), Observa) + ';' from LogGeral Where Utilizador='" + util + "' Order By NumRegisto", c).Fill(t);
            string r = "";
            foreach (DataRow row in t.Rows) r += row[0];
            return r;
        }

        /// <summary>Asserts that the answer holds every part (the whole answer shows when one is missing).</summary>
        protected static void Has(string r, params string[] parts)
        {
            // Checks the parts one at a time, so the message names the first missing one; with no
            // parts it always passes.
            foreach (string part in parts) Assert.True(r.Contains(part), "missing " + part + " in: " + r);
        }

        /// <summary>The text of s between the first start and the next end.</summary>
        protected static string Between(string s, string start, string end)
        {
            // Fails the test, showing the whole text, when start does not occur.
            int i = s.IndexOf(start);
            Assert.True(i >= 0, s);
            i += start.Length;
            // The search for end begins after start, so an earlier end is ignored. With no end
            // after it, the rest of the string is returned. For example, Between on
            // {"Continua":1,...} with "Continua": and "," gives 1.
            int j = s.IndexOf(end, i);
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

    }

    /// <summary>
    /// Login, locks and licence seat, the device's own SQL, master data, server information. These set the
    /// service's settings (MainMod.FilePath, JalridorURL) and hold MainMod.dic_locks: they run with the other
    /// classes that touch the settings.
    /// </summary>
    [Collection("Settings file")]
    public class WeFatLineSessaoTests : WeFatLineTestBase
    {
        public WeFatLineSessaoTests(SqlServerFixture fx) : base(fx, "wfl_sessao") { }

        [Fact]
        public void Get_SQL_Data_XML_AnswersTheTablesOfTheBatch()
        {
            // A two-statement batch comes back as two tables in order; Rows[1] of the first is CD
            // because C1 sorts before CD.
            DataSet ds = Svc.Get_SQL_Data_XML(PP, S, db, U, P, "Select Codigo, Descricao from Clientes Order By Codigo; Select Codigo from Produtos");
            Assert.Equal(2, ds.Tables.Count);
            Eq("Consumidor Final", ds.Tables[0].Rows[1]["Descricao"]);
            Eq("P1", ds.Tables[1].Rows[0]["Codigo"]);
        }

        [Fact]
        public void Get_SQL_Data_DB3_WritesTheResultIntoASQLiteFile()
        {
            // The answer is a path under basePath. WaitExport waits for the export result, whose
            // text starts with that path relative to basePath and a pipe.
            string r = Svc.Get_SQL_Data_DB3(PP, S, db, U, P, "dev1", "Select Codigo, PrecoVenda1 from Produtos");
            Assert.StartsWith(r.Substring(basePath.Length + 1) + "|", WaitExport(r));
            // The SQLite file holds the query result in a table named Tabela.
            Eq("P1", One(r, "Select Codigo from Tabela"));
        }

        [Fact]
        public void GetStringFieldValue_AnswersTheFirstField()
        {
            Eq("Loja WFL", Svc.WeFatLine_GetStringFieldValue(PP, S, db, U, P, "Select NomeEmpresa from ParamGeral"));
        }

        [Fact]
        public void GetDecimalFieldValue_FormatsWithADotAndKeepsTheSign()
        {
            // The price 2.5 with 2 decimals gives 2.50. The second query checks that a negative
            // keeps its minus and gets no thousands separator.
            Eq("2.50", Svc.WeFatLine_GetDecimalFieldValue(PP, S, db, U, P, "Select PrecoVenda1 from Produtos Where Codigo='P1'", 2));
            Eq("-1234.50", Svc.WeFatLine_GetDecimalFieldValue(PP, S, db, U, P, "Select -1234.5", 2));
        }

        [Fact]
        public void GetIntFieldlValue_AnswersTheRoundedValue()
        {
            // 2.5 comes back as 3, so halves are not rounded to even here.
            Assert.Equal(3m, Svc.WeFatLine_GetIntFieldlValue(PP, S, db, U, P, "Select PrecoVenda1 from Produtos Where Codigo='P1'"));
        }

        [Fact]
        public void CriaCodPostal_CreatesTheCheckedCode()
        {
            // Seven digits sent without a dash come back as 1000-001, and the TabPostal row keeps
            // the locality, street and creating user.
            DataSet ds = Svc.WeFatLine_CriaCodPostal(PP, S, db, U, P, "01", "1000001", "Lisboa", "Rua A", "Lisboa");
            Eq("1000-001", ds.Tables["CodPostal"].Rows[0]["Codigo"]);
            Eq("Lisboa|Rua A|01", Scalar("Select Descricao + '|' + Rua + '|' + Utilizador from TabPostal Where Codigo='1000-001'"));
        }

        [Fact]
        public void Utilizador_IsAlive_AnswersBlank()
        {
            Eq("", Svc.WeFatLine_Utilizador_IsAlive("01"));
        }

        [Fact]
        public void Lock_Create_HoldsTheKeyTableForTheDevice()
        {
            // A blank answer means success; the lock is held in the static dic_locks under its
            // key, with device and user.
            Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, "WFL_LOCK_A", "01", "DEV-A"));
            try
            {
                Eq("DEV-A", MainMod.dic_locks["WFL_LOCK_A"].Device_ID);
                Eq("01", MainMod.dic_locks["WFL_LOCK_A"].Utilizador);
            }
            finally { Svc.WeFatLine_Lock_Delete("WFL_LOCK_A", "DEV-A"); }
        }

        [Fact]
        public void Lock_Delete_ReleasesTheKeyOfItsOwnDeviceOnly()
        {
            Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, "WFL_LOCK_B", "01", "DEV-B"));
            // A delete from another device also answers blank, so only the dictionary shows that
            // the key is still held.
            Eq("", Svc.WeFatLine_Lock_Delete("WFL_LOCK_B", "OTHER"));
            Assert.True(MainMod.dic_locks.ContainsKey("WFL_LOCK_B"));
            Eq("", Svc.WeFatLine_Lock_Delete("WFL_LOCK_B", "DEV-B"));
            Assert.False(MainMod.dic_locks.ContainsKey("WFL_LOCK_B"));
            // the key is free again
            Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, "WFL_LOCK_B", "01", "DEV-C"));
            Svc.WeFatLine_Lock_Delete("WFL_LOCK_B", "DEV-C");
        }

        // A licence seat (a "#" key, held with the licence from login on) is released by CLock.Lock_Delete, which first
        // logs the device's exit (MeteNoLogGeral), then gives the seat back to the licence. The licence always refuses
        // here, so the seat is made as login makes it, with a licence object that holds no seat: giving back a seat it
        // never held stops at FenraTroLic.Disconnect, and the key stays registered.
        [Fact]
        public void Lock_Delete_LogsTheExitOfALicenceSeat()
        {
            var seat = new CLock(S, db, U, SqlServerFixture.Password, "01", S, U, SqlServerFixture.Password, "1", "DEV-S", "1.0", "13", "ana", "_sessao");
            Assert.True(seat.Lock_Create("#WFLSEAT", true));
            try
            {
                seat.LIC = new FenraTroLic();
                Eq("", Svc.WeFatLine_Lock_Delete("#WFLSEAT", "DEV-S"));
                // The exit is logged under module MN as action M, with the device in Observa.
                Eq("01|M|Menu do WeFatLine (DEV-S)|Saida do WeFatLine", Scalar("Select Utilizador + '|' + Accao + '|' + Convert(varchar(100), Observa) + '|' + Descricao from LogGeral Where Modulo='MN'"));
            }
            finally { MainMod.dic_locks.Remove("#WFLSEAT"); seat.SQLConn?.Dispose(); }
        }

        [Fact]
        public void Lock_KeepAlive_RefreshesTheDevicesLock()
        {
            Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, "WFL_LOCK_K", "01", "DEV-K"));
            try
            {
                // Back-dating the check-in by an hour makes the refresh visible to the assertion
                // below.
                MainMod.dic_locks["WFL_LOCK_K"].ultimo_Checkin = DateTime.Now.AddHours(-1);
                // The lock of DEV-K is refreshed even though the device ID is sent as dev-k and
                // the seat key differs.
                Eq("ok", Svc.WeFatLine_Lock_KeepAlive(S, U, P, db, S, U, P, "01", "dev-k", "1.0", "13", "ana", "#WFLK"));
                Assert.True(MainMod.dic_locks["WFL_LOCK_K"].ultimo_Checkin > DateTime.Now.AddMinutes(-1));
            }
            finally { Svc.WeFatLine_Lock_Delete("WFL_LOCK_K", "DEV-K"); }
        }

        [Fact]
        public void Login_ChecksTheUserBeforeTheLicenceSeat()
        {
            // A wrong password encrypted with the right key gets the same message as an unknown
            // login, so the answer does not tell which of the two was wrong.
            string pw = MainMod.BlowfishEncrypt("x", Key);
            Eq("exp_Utilizador ou palavra-passe inválidos!", Job("WeFatLine_Login", ("login", "ana"), ("password", pw), ("pre_chave_locks", "#WFL01"),
                ("s_l", S), ("u_l", U), ("p_l", P), ("device_id", "DEV-L")));
            Eq("exp_Utilizador ou palavra-passe inválidos!", Job("WeFatLine_Login", ("login", "zz"), ("pre_chave_locks", "#WFL01"), ("device_id", "DEV-L")));
            // the right user reaches the licence seat, which the licence refuses
            Assert.StartsWith("ex1_", Job("WeFatLine_Login", ("login", "01"), ("pre_chave_locks", "#WFL01"), ("s_l", S), ("u_l", U), ("p_l", P), ("device_id", "DEV-L")));
            // A refused login leaves no lock for the device in dic_locks.
            Assert.DoesNotContain(MainMod.dic_locks.Values, l => l.Device_ID == "DEV-L");
        }

        [Fact]
        public void Validacoes_RunsTheChecksAsked()
        {
            // Continua 1 means the asked checks passed.
            Eq("1", Between(Job("WeFatLine_Validacoes", ("titulo", "T"), ("utilizador", "01"),
                ("tipo", "FAC"), ("cliente", "C1"), ("numero", "12"), ("opcoes_a_validar", "TIPOMOV;NUMERO")), "\"Continua\":", ","));
            // A number holding a dash fails the NUMERO check, with Continua 0 and a message about
            // digits.
            string r = Job("WeFatLine_Validacoes", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "1-2"), ("opcoes_a_validar", "NUMERO"));
            Eq("0", Between(r, "\"Continua\":", ","));
            Assert.Contains("apenas pode conter algarismos", r);
        }

        [Fact]
        public void CriaCli_CreatesTheCustomerTheDeviceSent()
        {
            // The device file has a column, NaoExiste, with no counterpart in SQL, and the import
            // still creates the customer.
            DeviceFile("novo_cli.db3", "CREATE TABLE Clientes (Descricao TEXT, Contribuinte TEXT, Local TEXT, NaoExiste TEXT); " +
                "INSERT INTO Clientes VALUES ('Novo Cliente', '501964843', 'Porto', 'x')");
            // The created code comes back as the answer, and the customer takes CondPag 30 from
            // template C1.
            string cod = Job("WeFatLine_CriaCli", ("utilizador", "01"), ("filename", "novo_cli.db3"), ("codigo", "full"), ("modo", "BL"), ("cliTemplate", "C1"));
            Assert.False(cod.StartsWith("exp_"), cod);
            Eq("Novo Cliente|Porto|30", Scalar("Select Descricao + '|' + Local + '|' + Convert(varchar(5), CondPag) from Clientes Where Codigo='" + cod + "'"));
        }

        [Fact]
        public void GetEstadoCliDiv_CountsTheUsersOpenLines()
        {
            // Two open lines for CD, one from user 01 and one from 02; only the first counts,
            // giving LinhasAbertas 1.
            Sql("INSERT INTO MovProduto (Codigo, Tipo, Terceiro, CliFor, Utilizador, Fechado) VALUES ('P1', 'FAC', 'CD', 'C', '01', 'N'), ('P1', 'FAC', 'CD', 'C', '02', 'N')");
            string r = Job("WeFatLine_GetEstadoCliDiv", ("utilizador", "01"));
            Eq("{\"Codigo\":\"CD\",\"Descricao\":\"Consumidor Final\",\"LinhasAbertas\":1}", r);
        }

        [Fact]
        public void GetListaActualizacoes_ComparesWithTheServersVersion()
        {
            // The stored version 202600020003 shows up in the answer as 2026.2.3.
            Sql("DELETE FROM Actualiza; INSERT INTO Actualiza (Versao) VALUES ('202600020003')");
            // CreateDirectory returns the packages folder, so Parent is the upd folder served
            // below. The package file is named in lower case, while the request sends PT.WFL.App.
            string data = Directory.CreateDirectory(Path.Combine(basePath, "upd", "packages")).Parent.FullName;
            File.WriteAllText(Path.Combine(data, "packages", "pt.wfl.app.txt"), "PackageVersion=2.0\nParent=WelraNor\nParentVersion=2026.1.1\nMinSrvVersion=1\n");
            // The update server serves that folder at url and is killed in finally.
            using (var upd = StandIn.UpdateServer(data, out string url))
            {
                try
                {
                    // JalridorURL is global settings state, so it is reset to null in finally.
                    MainMod.JalridorURL = url;
                    Assert.StartsWith("1<@>pt.wfl.app<@>2.0<@>WelraNor<@>2026.1.1<@>2026.2.3<@>1<@>", Svc.WeFatLine_GetListaActualizacoes(S, db, U, P, "PT.WFL.App", "1.0"));
                }
                finally { MainMod.JalridorURL = null; upd.Kill(); }
            }
        }

        /// <summary>
        /// The licence always refuses here: logging in and keeping a new device alive get no seat, and every
        /// operation that checks the licence credentials (posting lines, closing documents, the till) refuses
        /// before touching the database.
        /// </summary>
        [Fact]
        public void LicenceGates_Refuse()
        {
            LicenceServer(empty: true); // with no EuroUpdates every unpooled licence check waits out its connect timeout
            // A device with no lock is refused with ex1_ and gets no entry in dic_locks.
            Assert.StartsWith("ex1_", Svc.WeFatLine_Lock_KeepAlive(S, U, P, db, S, U, P, "01", "DEV-NEW", "1.0", "13", "ana", "#WFLNEW"));
            Assert.DoesNotContain(MainMod.dic_locks.Values, l => l.Device_ID == "DEV-NEW");
            // The licence credential parameters are named differently per operation, so only the
            // names an operation declares are kept from this list.
            var lic = new (string, object)[] { ("lic_s", S), ("lic_u", U), ("lic_p", P), ("sl", S), ("ul", U), ("pl", P), ("ls", S), ("lu", U), ("lp", P) };
            foreach (string op in new[] { "WeFatLine_FaturaCli1_Ins_GravaLinha", "WeFatLine_EncCli1_Ins_GravaLinha", "WeFatLine_FaturaCli1_FechoDoc",
                "WeFatLine_EncCli1_FechoDoc", "WeFatLine_Recibos_FechoDoc", "WeFatLine_FtTouch_GeraTalao" })
            {
                var args = new System.Collections.Generic.List<(string, object)>(Array.FindAll(lic, a => Array.Exists(typeof(Svc).GetMethod(op).GetParameters(), x => x.Name == a.Item1)));
                args.AddRange(new (string, object)[] { ("utilizador", "01"), ("cliente", "C1"), ("produto", "P1"), ("tipo", "FAC"), ("tipomov", "FAC"), ("tipoft", "FAC"), ("quantidade", "1"), ("totaldocumento", "5"), ("numeroencomenda", "E1"), ("numenc", "E1") });
                // Dropping the names an operation lacks keeps Call from failing its parameter
                // check, which would hide the refusal under test.
                args.RemoveAll(a => !Array.Exists(typeof(Svc).GetMethod(op).GetParameters(), x => x.Name == a.Item1));
                Assert.StartsWith("exp_", Job(op, args.ToArray()));
            }
            // a document lock (no seat) held by the device does not stand for the seat at login
            Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, "WFL_NOSEAT", "01", "DEV-NS"));
            try { Assert.StartsWith("ex1_", Job("WeFatLine_Login", ("login", "01"), ("pre_chave_locks", "#WFLNS"), ("s_l", S), ("u_l", U), ("p_l", P), ("device_id", "DEV-NS"))); }
            finally { Svc.WeFatLine_Lock_Delete("WFL_NOSEAT", "DEV-NS"); }
            // This operation answers a DataSet, with its refusal in the Msg column of an Erro
            // table.
            DataSet ds = (DataSet)Call(Svc, "WeFatLine_FtTouch_GravaLinha", ("sl", S), ("ul", U), ("pl", P), ("utilizador", "01"), ("tipomov", "FAC"), ("cliente", "C1"), ("produto", "P1"), ("quantidade", "1"));
            Assert.StartsWith("exp_", (string)ds.Tables["Erro"].Rows[0]["Msg"]);
            // One sum over sales lines, order lines and customer movements shows that no operation
            // wrote anything before refusing.
            Assert.Equal(0, Convert.ToInt32(Scalar("Select (Select Count(*) from MovProduto Where Terceiro='C1') + (Select Count(*) from CliLinEnc Where NumEnc='E1') + (Select Count(*) from MovCliente Where Codigo='C1')")));
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void Lock_Create_RefusesAKeyHeldByAnotherDevice()
        {
            // Both a seat key and a document key are tried.
            foreach (string key in new[] { "#WFLHELD", "WFL_HELD" })
            {
                Eq("", Svc.WeFatLine_Lock_Create(S, db, U, P, key, "01", "DEV-H1"));
                try
                {
                    // A second device is refused, even for another user, and the first device
                    // keeps the key.
                    Eq("exp_Não foi possível criar exclusividade!", Svc.WeFatLine_Lock_Create(S, db, U, P, key, "02", "DEV-H2"));
                    Eq("DEV-H1", MainMod.dic_locks[key].Device_ID);
                }
                finally { Svc.WeFatLine_Lock_Delete(key, "DEV-H1"); Svc.WeFatLine_Lock_Delete(key, "DEV-H2"); }
            }
        }

        [Fact]
        public void FileNamesOutsideTheFolder_AndTakenTaxNumbers_AreRefused()
        {
            // A real file exists one level above the folder, so the refusal comes from the name
            // check; the answer still reads as a missing file.
            string fora = Path.Combine(Path.GetTempPath(), "wfl_fora.db3");
            File.Delete(fora);
            LiteExec(fora, "CREATE TABLE Clientes (Descricao TEXT); INSERT INTO Clientes VALUES ('Fora')");
            Eq("exp_Ficheiro inexistente!", Job("WeFatLine_CriaCli", ("utilizador", "01"), ("filename", "../wfl_fora.db3"), ("codigo", "full"), ("modo", "BP")));
            File.Delete(fora);
            // Get_SQL_Data_DB3 refuses a device name that leaves the folder, before running the
            // query.
            Eq("exp_Nome de ficheiro inválido!", Svc.Get_SQL_Data_DB3(PP, S, db, U, P, "../fora", "Select 1"));
            // NIF1 already holds the tax number the device file sends: mode BL refuses the
            // duplicate, and mode BP creates the customer anyway.
            Sql("INSERT INTO Clientes (Codigo, Descricao, Contribuinte) VALUES ('NIF1', 'Já existe', '999999990')");
            DeviceFile("dup_cli.db3", "CREATE TABLE Clientes (Descricao TEXT, Contribuinte TEXT); INSERT INTO Clientes VALUES ('Outro', '999999990')");
            Eq("exp_Já existe o cliente NIF1 com o contribuinte 999999990!", Job("WeFatLine_CriaCli", ("utilizador", "01"), ("filename", "dup_cli.db3"), ("codigo", "full"), ("modo", "BL")));
            Assert.False(Job("WeFatLine_CriaCli", ("utilizador", "01"), ("filename", "dup_cli.db3"), ("codigo", "full"), ("modo", "BP")).StartsWith("exp_"));
        }

        [Fact]
        public void Get_SQL_Data_DB3_KeepsTheErrorOfAFailingBatch()
        {
            // A failing batch writes its SQL error as the export result and leaves no file at the
            // returned path.
            string r = Svc.Get_SQL_Data_DB3(PP, S, db, U, P, "dev2", "Select Nada from NaoExiste");
            Assert.StartsWith("exp_Invalid object name 'NaoExiste'", WaitExport(r));
            Assert.False(File.Exists(r));
        }

        [Fact]
        public void WrongPassPhrase_IsRefused()
        {
            // With a wrong pass phrase this read answers blank rather than an error.
            Eq("", Svc.WeFatLine_GetStringFieldValue("1", S, db, U, P, "Select 1"));
            Eq("exp_invalid", Job("WeFatLine_FaturaCli0_Ini", ("pp", "1"), ("utilizador", "01")));
            // CriaCli declares pp as int, so 142536 in that form is wrong; GetTotaisDS takes the
            // string form, where "451263" is wrong.
            Eq("exp_invalid", Job("WeFatLine_CriaCli", ("pp", 142536), ("filename", "x.db3")));
            Eq("exp_invalid", (string)((DataSet)Call(Svc, "WeFatLine_GetTotaisDS", ("pp", "451263"))).Tables["Erro"].Rows[0]["Msg"]);
        }

        [Fact]
        public void CheckSrv_GetNomeEmpresa_ReadsWithTheDevicePassword()
        {
            // Takes the encrypted P, as a device sends it.
            Eq("Loja WFL", Svc.WeFatLine_CheckSrv_GetNomeEmpresa(S, db, U, P));
        }
    }
}
