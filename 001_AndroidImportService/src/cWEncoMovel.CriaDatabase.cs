/*
 * Builds a fresh SQLite file for one request and returns its connection string, or a text starting
 * with "exp_" when a guarded step fails. CriaDatabase names the file from the local clock, dbemp
 * and server, and hands that path back through filecreated before anything is written. It then
 * opens a single SQLiteConnection and reuses one SQLiteCommand for every statement. The first part
 * runs hand-built CREATE TABLE and CREATE INDEX text. The second asks
 * CSQLSQLite.SQLTable_To_SQLiteCreateScript to turn named SQL Server tables into SQLite DDL, over
 * a SqlConnection that is opened and closed around each table.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SQLite;


namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// server is used only in the file name. serverdbs, dbemp, username and password go to
        /// MainMod.ConnStrManual to reach the SQL Server source, and dbemp also goes into the file
        /// name. filecreated receives the full path before the file is created, so the caller has
        /// the path on every exit, including the "exp_" returns and any exception that escapes. A
        /// successful result starts with "Data Source=" and a guarded failure starts with "exp_",
        /// so the caller can tell the two apart by prefix alone.
        /// </summary>
        string CriaDatabase(string server, string serverdbs, string dbemp, ref string filecreated, string username, string password)
        {
            // The file goes directly under the base path from MainMod, joined with a single
            // backslash. Nothing in this method creates that folder.
            string serverpath = MainMod.GetServerBasePath();
            // The name is the local time as year_month_day_hour_minute_second, then dbemp, then
            // server, joined by underscores, with .db3 as the extension. The timestamp has
            // one-second resolution, so two calls in the same second with the same dbemp and
            // server compute the same path. dbemp and server are inserted as given, with no
            // escaping.
            string pathbasedados = serverpath + "\\" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_" + dbemp + "_" + server + ".db3";
            // Assigned before CreateFile and before any DDL, so the path reaches the caller even
            // when a later step throws or returns "exp_" and leaves a partly built file behind.
            filecreated = pathbasedados;
            //cada pedido cria uma database sqlite
            string dataSource = "Data Source=" + pathbasedados + ";";
            // CreateFile makes an empty file at the chosen path. Every table below is added to
            // this one file through the connection opened next.
            SQLiteConnection.CreateFile(pathbasedados);

            // One SQLiteConnection serves the whole build. The three release lines before the
            // final return, and before each "exp_" return, close and dispose it.
            SQLiteConnection sqlite = new SQLiteConnection(dataSource);
            // The SqlConnection only gets its connection string here and is opened later, inside
            // each copy block. The hand-built tables therefore do not need SQL Server to be
            // reachable.
            SqlConnection connSQL = new SqlConnection();
            connSQL.ConnectionString = MainMod.ConnStrManual(serverdbs, dbemp, username, password);
            // From here until the final Close, every statement runs on this one open connection.
            sqlite.Open();

            // The same command object runs every statement and only CommandText changes between
            // steps. Each step must therefore set CommandText before calling ExecuteNonQuery, or
            // the previous statement would run again.
            SQLiteCommand cmdsqlite = new SQLiteCommand(sqlite);
            // With journal_mode OFF, SQLite writes no rollback journal for this connection. The
            // long run of DDL statements goes faster, but a statement that fails partway cannot be
            // rolled back through a journal.
            cmdsqlite.CommandText = "PRAGMA journal_mode = OFF";
            cmdsqlite.ExecuteNonQuery();
            cmdsqlite.CommandText = "PRAGMA synchronous = 0";
            cmdsqlite.ExecuteNonQuery();

            // Each table is written in a fresh StringBuilder from small fragments. In this block
            // every column fragment except the last ends in a comma, and the closing parenthesis
            // is appended on its own. A column added at the end must keep that comma rule, or the
            // CREATE statement fails.
            StringBuilder str = new StringBuilder();
            str.Append(" create table Clientes ");
            str.Append("(");
            // integer primary key makes NumRegisto an alias for the rowid. AUTOINCREMENT stops
            // SQLite from reusing a number after the highest row is deleted, and it makes SQLite
            // keep the counter in its internal sqlite_sequence table. Every hand-written table in
            // this method starts with this same column.
            str.Append("NumRegisto integer primary key autoincrement,");
            //Clientes
            str.Append("Codigo text null COLLATE NOCASE ,");
            str.Append("Descricao text null COLLATE NOCASE ,");
            str.Append("Deferencia text null COLLATE NOCASE ,");
            str.Append("Morada text null COLLATE NOCASE ,");
            str.Append("Localidade text null COLLATE NOCASE,");
            str.Append("CodigoPostal text null COLLATE NOCASE,");
            str.Append("Grupo text null COLLATE NOCASE,");
            str.Append("Familia text null COLLATE NOCASE,");
            str.Append("SubFamilia text null COLLATE NOCASE,");
            str.Append("Contribuinte text null COLLATE NOCASE,");
            str.Append("Situacao text null COLLATE NOCASE,");
            str.Append("Telefone text null COLLATE NOCASE,");
            str.Append("Telemovel text null COLLATE NOCASE,");
            str.Append("Fax text null COLLATE NOCASE,");
            str.Append("Email text null COLLATE NOCASE,");
            // decimal(18,4) is not a native SQLite type; a declared type like this gets NUMERIC
            // affinity. Precision and scale are not enforced, so 1.23456 is stored with all its
            // digits rather than rounded to four places.
            str.Append("LimiteCredito decimal(18,4) null,");
            str.Append("Desconto1 decimal(18,4) null,");
            str.Append("Desconto2 decimal(18,4) null,");
            str.Append("Desconto3 decimal(18,4) null,");
            str.Append("Precario text null COLLATE NOCASE,");
            str.Append("Saldo decimal(18,4) null,");
            // integer gives INTEGER affinity, so a value supplied as the text "2" is stored as the
            // number 2, and text that is not a number stays text.
            str.Append("DecValor integer null,");
            str.Append("DecDesc integer null,");
            str.Append("DecIva integer null,");  //deprecated
            str.Append("DecMerLin integer null,");
            str.Append("DecDescLin integer null,");
            str.Append("DecIvaLin integer null,");
            str.Append("DecMerGeral integer null,");
            str.Append("DecDescGeral integer null,");
            str.Append("DecIvaGeral integer null,");
            str.Append("DecTotalGeral integer null,");
            str.Append("ArreValor integer null,");
            str.Append("ArreDesc integer null,");
            str.Append("ArreIva integer null,");  //deprecated
            str.Append("ArreMerLin integer null,");
            str.Append("ArreDescLin integer null,");
            str.Append("ArreIvaLin integer null,");
            str.Append("ArreMerGeral integer null,");
            str.Append("ArreDescGeral integer null,");
            str.Append("ArreIvaGeral integer null,");
            str.Append("ArreTotalGeral integer null,");
            str.Append("FormulaIva integer null,");
            str.Append("Local text null COLLATE NOCASE,");
            str.Append("Pais text null COLLATE NOCASE,");
            str.Append("TipoRetencao text null COLLATE NOCASE,");
            str.Append("MotivoRetencao text null COLLATE NOCASE,");
            str.Append("ClienteIRS integer null,");
            str.Append("SujeitoPassivo integer null,"); //deprecated
            str.Append("CodPost text null COLLATE NOCASE,");
            str.Append("Impostos text null COLLATE NOCASE,");
            str.Append("Distrito text null COLLATE NOCASE,");
            str.Append("Rua text null COLLATE NOCASE,");
            str.Append("Policia text null COLLATE NOCASE,");
            str.Append("DocVencRecebeAviso integer null,");
            // This is the last Clientes column, so its fragment has no trailing comma before the
            // parenthesis appended next.
            str.Append("DocVencDiasControlo integer null");  
            str.Append(");");

            // An error while creating Clientes is not caught here. It propagates to the caller
            // instead of becoming an "exp_" result, and the same holds for every hand-built CREATE
            // TABLE that is outside a try block.
            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // All three CREATE INDEX statements go into one CommandText. System.Data.SQLite runs
            // them one after another, so when one of them fails, the statements after it in the
            // same text are not reached.
            str.Append("CREATE UNIQUE INDEX idx_clientes0 ON Clientes (NumRegisto);");
            // The unique index uses the column's NOCASE collation, so the codes "a10" and "A10"
            // cannot both be inserted. Any number of rows with a null Codigo are allowed, because
            // SQLite treats nulls as distinct in a unique index.
            str.Append("CREATE UNIQUE INDEX idx_clientes1 ON Clientes (Codigo);");
            str.Append("CREATE INDEX idx_clientes2 ON Clientes (Descricao);");

            cmdsqlite.CommandText = str.ToString();
            // An index failure is caught and ignored. The table then exists without some of its
            // indexes, queries still work but cannot use the missing ones, and the build goes on.
            // Most index batches below follow this pattern.
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // Produtos uses the same fragment rules as Clientes, a trailing comma on every column
            // but the last. A failure creating it also propagates to the caller.
            str.Append("create table Produtos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Produtos
            str.Append("Codigo text null COLLATE NOCASE,");
            str.Append("Descricao text null COLLATE NOCASE,");
            str.Append("Situacao text null COLLATE NOCASE,");
            str.Append("Grupo text null COLLATE NOCASE,");
            str.Append("Familia text null COLLATE NOCASE,");
            str.Append("SubFamilia text null COLLATE NOCASE,");
            str.Append("Unidade text null COLLATE NOCASE,");
            str.Append("Servico text null COLLATE NOCASE,");
            // TaxaIRS and the other decimal(18,4) columns below share the NUMERIC affinity
            // described for Clientes, so values keep whatever digits they are given.
            str.Append("TaxaIRS decimal(18,4) null,");
            str.Append("IvaIncluido text null COLLATE NOCASE,");   //"signifca se preco e iva incluido em venda
            str.Append("TabIva text null COLLATE NOCASE,");
            str.Append("TaxaIva decimal(18,4) null,");
            str.Append("PrecoVenda1 decimal(18,4) null,");
            str.Append("PrecoVenda2 decimal(18,4) null,");
            str.Append("PrecoVenda3 decimal(18,4) null,");
            str.Append("PrecoVenda4 decimal(18,4) null,");
            str.Append("PrecoVenda5 decimal(18,4) null,");
            str.Append("PrecoVenda6 decimal(18,4) null,");
            str.Append("PrecoVenda7 decimal(18,4) null,");
            str.Append("UltPrecoCompra decimal(18,4) null,");
            str.Append("UltPrecoCusto decimal(18,4) null,");
            str.Append("PrecoMedioCusto decimal(18,4) null,");
            str.Append("Desconto1 decimal(18,4) null,");
            str.Append("Desconto2 decimal(18,4) null,");
            str.Append("Desconto3 decimal(18,4) null,");
            str.Append("Lote text null COLLATE NOCASE,");
            str.Append("QtyConverteEtiquetas decimal(18,4) null,");
            // Existencia is NUMERIC, so sums and comparisons on it are numeric as long as writers
            // store numbers or numeric-looking text.
            str.Append("Existencia decimal(18,4) null,");
            str.Append("ValorImposto decimal(18,4) null,");
            str.Append("IvaTaxaCompra decimal(18,4) null,");
            str.Append("IvaTabCompra text null COLLATE NOCASE,");
            str.Append("OutUnidades text null COLLATE NOCASE,");
            str.Append("OutUniCod text null COLLATE NOCASE,");
            str.Append("OutUniQuant decimal(18,4) null,");
            str.Append("ParaCriar integer null,");
            str.Append("Template integer null, ");  //leva um oninsert
            str.Append("TemplateDescricao text null COLLATE NOCASE");
            str.Append(");");

            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Codigo is unique without regard to case, as in Clientes. Grupo, Familia and
            // Subfamilia each get a single-column index, so a filter on any one of them can use
            // its own index.
            str.Append("CREATE UNIQUE INDEX idx_produtos0 ON Produtos (NumRegisto);");
            str.Append("CREATE UNIQUE INDEX idx_produtos1 ON Produtos (Codigo);");
            str.Append("CREATE INDEX idx_produtos2 ON Produtos (Descricao);");
            str.Append("CREATE INDEX idx_produtos3 ON Produtos (Grupo);");
            str.Append("CREATE INDEX idx_produtos4 ON Produtos (Familia);");
            // Subfamilia here resolves to the column declared as SubFamilia, because SQLite column
            // names are not case-sensitive.
            str.Append("CREATE INDEX idx_produtos5 ON Produtos (Subfamilia);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // Movimentos uses the same trailing-comma layout. Its unique index below makes it hold
            // at most one row per Cliente and Produto.
            str.Append("create table Movimentos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Movimentos
            str.Append("Proveniencia integer null,"); //teclado=0  Barras=1 Custom=2
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            // Data and Hora are text, so ordering and range tests compare them as strings. They
            // sort in time order only if the stored text has a fixed width with the most
            // significant part first.
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Hora text null COLLATE NOCASE,");
            // Quantidade and Preco are NUMERIC, so arithmetic on them in SQL works on numbers, not
            // on text.
            str.Append("Quantidade decimal(18,4) null,");
            str.Append("Preco decimal(18,4) null,");
            str.Append("Desconto1 decimal(18,4) null,");
            str.Append("Desconto2 decimal(18,4) null,");
            str.Append("Desconto3 decimal(18,4) null,");
            str.Append("Promo text null COLLATE NOCASE,");//N - Normal  A - Promocao
            str.Append("Obs text null COLLATE NOCASE,"); //OBS de linha
            str.Append("ObsGeral text null COLLATE NOCASE,");  //OBS Gera
            str.Append("EnviadoECN text null COLLATE NOCASE,");
            str.Append("UnidadePos integer null,");
            str.Append("Unidade text null COLLATE NOCASE,");
            str.Append("DataEntrega text null COLLATE NOCASE,");
            str.Append("Promocao text null COLLATE NOCASE");
            str.Append(");");

            //Promocao indica se é normal ou se foi uma promocao/cest, etc

            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            str.Append("CREATE UNIQUE INDEX idx_movimentos0 ON Movimentos (NumRegisto);");
            // Only one row may exist for each Cliente and Produto pair, compared without case.
            // After "c1","p1" is stored, inserting "C1","P1" is rejected. Rows where either value
            // is null are not blocked, since nulls count as distinct.
            str.Append("CREATE UNIQUE INDEX idx_movimentos1 ON Movimentos (Cliente, Produto);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }


            str = new StringBuilder();
            // Recibos uses the same trailing-comma layout, and its creation is not guarded either.
            str.Append("create table Recibos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Recibos
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Hora text null COLLATE NOCASE,");
            str.Append("Tipo text null COLLATE NOCASE,");
            str.Append("Numero text null COLLATE NOCASE,");
            // Valor is NUMERIC, so totals over receipts can be summed directly in SQL.
            str.Append("Valor decimal(18,4) null,");
            str.Append("PagaComo text null COLLATE NOCASE,");
            str.Append("EnviadoECN text null COLLATE NOCASE,");
            str.Append("EnviadoSQL text null COLLATE NOCASE,");
            str.Append("Observacoes text null COLLATE NOCASE,");
            str.Append("Hash text null COLLATE NOCASE,");
            // HashControl is an integer column, while the Hash next to it is text with NOCASE
            // collation, so comparisons on Hash ignore ASCII case.
            str.Append("HashControl integer null,");
            str.Append("NotaCertificacao text null COLLATE NOCASE,");
            str.Append("Estado text null COLLATE NOCASE,");
            // DataSys is declared datetime, which SQLite also maps to NUMERIC affinity. The NOCASE
            // collation on it matters only when a text value is stored there.
            str.Append("DataSys datetime null COLLATE NOCASE,");
            str.Append("NumDocAT text null COLLATE NOCASE,");
            str.Append("QRCode text null COLLATE NOCASE,");
            str.Append("ATCUD text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            str.Append("CREATE UNIQUE INDEX idx_recibos0 ON Recibos (NumRegisto);");
            // Cliente gets a plain, non-unique index, so a Cliente can have any number of
            // receipts.
            str.Append("CREATE INDEX idx_recibos1 ON Recibos (Cliente);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // RecibosLin has no unique key apart from NumRegisto, so the same ReciboTipo and
            // ReciboNum can appear on many rows.
            str.Append("create table RecibosLin (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //RecibosLin
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("ReciboTipo text null COLLATE NOCASE,");
            str.Append("ReciboNum text null COLLATE NOCASE,");
            str.Append("DocTipo text null COLLATE NOCASE,");
            str.Append("DocNum text null COLLATE NOCASE,");
            str.Append("DocData text null COLLATE NOCASE,");
            // DocValor is NUMERIC, while the document and credit numbers around it are text.
            str.Append("DocValor decimal(18,4) null,");
            str.Append("CreditoTipo text null COLLATE NOCASE,");
            str.Append("CreditoNum text null COLLATE NOCASE,");
            str.Append("CreditoData text null COLLATE NOCASE,");
            str.Append("Estado text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            str.Append("CREATE UNIQUE INDEX idx_reciboslin0 ON RecibosLin (NumRegisto);");
            // This composite index serves lookups by ReciboTipo alone or by ReciboTipo and
            // ReciboNum together. A lookup by ReciboNum alone cannot use it, because ReciboNum is
            // not the leading column.
            str.Append("CREATE INDEX idx_reciboslin1 ON RecibosLin (ReciboTipo,ReciboNum);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }



            str = new StringBuilder();
            // TabDescontos keeps dates as text, like the other tables, so DataInicial and
            // DataFinal range tests are string comparisons.
            str.Append("create table TabDescontos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //TabDescontos
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Armazem text null COLLATE NOCASE,");
            str.Append("DataInicial text null COLLATE NOCASE,");
            str.Append("DataFinal text null COLLATE NOCASE,");
            str.Append("PrecoDesc text null COLLATE NOCASE,"); // # PRECO=PREÇODIGITADO # D1=DESC1DIGITADO #D2=DESC2DIGITADO #D3=DESC3DIGITADO
            // The four Digit columns are NUMERIC, while PrecoDesc next to them is text.
            str.Append("PrecoDigit decimal(18,4) null,");
            str.Append("Desc1Digit decimal(18,4) null,");
            str.Append("Desc2Digit decimal(18,4) null,");
            str.Append("Desc3Digit decimal(18,4) null,");
            //DadosAdicionais
            str.Append("DescCli text null COLLATE NOCASE,");
            str.Append("DescPro text null COLLATE NOCASE,");
            // This is the last column, so its fragment ends without a comma before the appended
            // parenthesis.
            str.Append("PrecoPro text null COLLATE NOCASE"); // Pn=PreçoNovo Pa=PercentagemAdicional
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Both indexes are non-unique, so several rows for the same Cliente, Produto and
            // Armazem can coexist. idx_tabdescontos0 leads with Cliente and idx_tabdescontos1 with
            // the two dates, so SQLite can pick whichever one matches the leading columns a query
            // filters on.
            str.Append("CREATE INDEX idx_tabdescontos0 ON TabDescontos (Cliente,Produto,Armazem);");
            str.Append("CREATE INDEX idx_tabdescontos1 ON TabDescontos (DataInicial,DataFinal,Cliente,Produto,Armazem);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }




            str = new StringBuilder();
            // Bonus uses the same layout. The two formula columns are text with NOCASE collation.
            str.Append("create table Bonus (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Bonus
            str.Append("Codigo text null COLLATE NOCASE,");
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Armazem text null COLLATE NOCASE,");
            str.Append("DataInicial text null COLLATE NOCASE,");
            str.Append("DataFinal text null COLLATE NOCASE,");
            str.Append("FormulaAcumulativa text null COLLATE NOCASE,");
            str.Append("FormulaPatamar text null COLLATE NOCASE"); //acresce à formula global
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // A single five-column index leading with Cliente. It is not unique, so overlapping
            // date ranges for the same Cliente, Produto and Armazem are accepted.
            str.Append("CREATE INDEX idx_bonus0 ON Bonus (Cliente,Produto,Armazem,DataInicial,DataFinal);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            str.Append("create table BonusPatamares (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //BonusPatamares
            str.Append("Codigo text null COLLATE NOCASE,"); //inclui os mesmos como table BonusPatamarla (NumRegisto,Codigo,Cliente,Produto,Armazem,DataInicial,DataFinal);
            // LimiteMinimo and LimiteMaximo are NUMERIC. Numeric-looking text is converted on
            // insert, so a test such as LimiteMinimo <= 15 compares numbers, not strings.
            str.Append("LimiteMinimo decimal(18,4) null,");
            str.Append("LimiteMaximo decimal(18,4) null,");
            str.Append("BonusQuantidade decimal(18,4) null"); //soma à formula acresce
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // The index leads with Codigo and then the two limits, so the rows for one Codigo can
            // be read from it ordered by LimiteMinimo.
            str.Append("CREATE INDEX idx_bonuspatamares0 ON BonusPatamares (Codigo,LimiteMinimo,LimiteMaximo);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // MovProduto holds text keys and dates plus NUMERIC quantity, price, discount and
            // Bonus columns.
            str.Append("create table MovProduto (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //MovProduto
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Tipo text null COLLATE NOCASE,");
            str.Append("Numero text null COLLATE NOCASE,");
            str.Append("AfectaStk text null COLLATE NOCASE,");
            str.Append("AfectaCli text null COLLATE NOCASE,");
            str.Append("Quantidade decimal(18,4) null,");
            str.Append("Preco decimal(18,4) null,");
            str.Append("Desconto1 decimal(18,4) null,");
            str.Append("Desconto2 decimal(18,4) null,");
            str.Append("Desconto3 decimal(18,4) null,");
            // Bonus is the last column, so it carries no trailing comma.
            str.Append("Bonus decimal(18,4) null");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // A non-unique index on Cliente, Produto and Data. One Cliente and Produto pair can
            // have many rows, which the index returns ordered by Data.
            str.Append("CREATE INDEX idx_movproduto0 ON MovProduto (Cliente,Produto,Data);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // MovCliente uses the same layout. TotalDoc and SaldoDoc are NUMERIC, and the
            // AT-related columns are text.
            str.Append("create table MovCliente (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //MovCliente
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("DataVenc text null COLLATE NOCASE,");
            str.Append("Tipo text null COLLATE NOCASE,");
            str.Append("Numero text null COLLATE NOCASE,");
            str.Append("Afecta text null COLLATE NOCASE,");
            // TotalDoc and SaldoDoc are NUMERIC, so balances can be summed in SQL.
            str.Append("TotalDoc decimal(18,4) null,");
            str.Append("SaldoDoc decimal(18,4) null,");
            str.Append("NumDocAT text null COLLATE NOCASE,");
            str.Append("QRCode text null COLLATE NOCASE,");
            str.Append("ATCUD text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Two non-unique indexes, both leading with Cliente. One continues with Data and the
            // other with Afecta and Tipo, so either can serve a filter on Cliente alone.
            str.Append("CREATE INDEX idx_movcliente0 ON MovCliente (Cliente,Data);");
            str.Append("CREATE INDEX idx_movcliente1 ON MovCliente (Cliente,Afecta,Tipo);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }


            str = new StringBuilder();
            // ArmazensExistencia keeps one row per stock line. Nothing makes Produto, Armazem and
            // Lote unique, so repeated combinations are allowed.
            str.Append("create table ArmazensExistencia (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Armazens
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Armazem text null COLLATE NOCASE,");
            str.Append("Localizacao text null COLLATE NOCASE,");
            str.Append("Lote text null COLLATE NOCASE,");
            str.Append("DataFabrico text null COLLATE NOCASE,");
            str.Append("DataValidade text null COLLATE NOCASE,");
            // Existencia is NUMERIC and is the last column, so it has no comma.
            str.Append("Existencia decimal(18,4) null");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // A non-unique index on Produto then Armazem, which also serves lookups by Produto
            // alone.
            str.Append("CREATE INDEX idx_armazensexistencia0 ON ArmazensExistencia (Produto,Armazem);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // Config gets no index. Its Desconto1 to Desconto3 columns are text, unlike the
            // decimal Desconto columns in other tables, while the Decimais columns are integers.
            str.Append("create table Config (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Config
            str.Append("NomeEmpresa text null COLLATE NOCASE,");
            str.Append("Armazem text null COLLATE NOCASE,");
            str.Append("VendedorNome text null COLLATE NOCASE,");
            str.Append("Fornecedor_Contribuinte text null COLLATE NOCASE,");
            str.Append("Fornecedor_CodigoECN text null COLLATE NOCASE,");
            str.Append("TabDescontosMandaDataVazia text null COLLATE NOCASE,");
            str.Append("TipoPreco text null COLLATE NOCASE,");
            str.Append("Preco text null COLLATE NOCASE,");
            str.Append("TipoDesconto text null COLLATE NOCASE,");
            str.Append("Desconto1 text null COLLATE NOCASE,");
            str.Append("Desconto2 text null COLLATE NOCASE,");
            str.Append("Desconto3 text null COLLATE NOCASE,");
            // Integer affinity here means a value sent as the text "2" is stored as the number 2.
            str.Append("DecimaisPreco integer null,");
            str.Append("DecimaisQuantidade integer null,");
            str.Append("DecimaisGeral integer null,");
            str.Append("AlteraPrecos text null COLLATE NOCASE,");
            str.Append("AlteraDescontos text null COLLATE NOCASE,");
            str.Append("TipoRec text null COLLATE NOCASE,");
            str.Append("TipoRec1 text null COLLATE NOCASE,");
            str.Append("UltNumeroRec text null COLLATE NOCASE,");
            str.Append("UltNumeroRec1 text null COLLATE NOCASE,");
            str.Append("UltHashRec text null COLLATE NOCASE,");
            str.Append("UltHashRec1 text null COLLATE NOCASE,");
            str.Append("UltDataRec text null COLLATE NOCASE,");
            str.Append("UltDataRec1 text null COLLATE NOCASE,");
            // ControloHash and ControloHash1 are integers, while the matching UltHashRec columns
            // above are text.
            str.Append("ControloHash integer null,");
            str.Append("ControloHash1 integer null,");
            str.Append("TipoEnc text null COLLATE NOCASE,");
            str.Append("DataAltIva text null COLLATE NOCASE,");
            //AlterPreço 
            str.Append("MovimentaClientesBloqueados text null COLLATE NOCASE,");
            //cabecalhos
            str.Append("EmpresaCab1 text null COLLATE NOCASE,");
            str.Append("EmpresaCab2 text null COLLATE NOCASE,");
            str.Append("EmpresaCab3 text null COLLATE NOCASE,");
            str.Append("EmpresaCab4 text null COLLATE NOCASE,");
            str.Append("EmpresaCab5 text null COLLATE NOCASE,");
            str.Append("EmpresaCab6 text null COLLATE NOCASE,");
            str.Append("EmpresaCab7 text null COLLATE NOCASE,");
            str.Append("EliminaRecibos text null COLLATE NOCASE,");  //serve para o cobrador eliminar recibos Pendentes que ainda nao foram exportados
            str.Append("AlteraNumerosRecibos text null COLLATE NOCASE,");//serve para o cobrador nao permitir alterar numeros recibos, recibos sao numerados pelo servidor
            str.Append("UltimaImportacao text null COLLATE NOCASE,");
            str.Append("UltimaExportacao text null COLLATE NOCASE,");
            str.Append("UltimaImportacaoECN text null COLLATE NOCASE, ");
            str.Append("Comando text null COLLATE NOCASE,");

            // Several fragments in this stretch end in a comma followed by a space. The extra
            // space is harmless inside the column list.
            str.Append("VerExistenciasInv integer null, ");
            str.Append("AcessoFichaCliente integer null,");
            str.Append("Utilizador text null COLLATE NOCASE, ");

            str.Append("QRCode_AnoIniValidaSeries text null COLLATE NOCASE, ");
            str.Append("QRCode_AnoIniQRCode text null COLLATE NOCASE, ");

            // ContribuinteEmpresa is the last column, so its fragment has no comma. The blank
            // lines before the closing parenthesis add nothing to the statement.
            str.Append("ContribuinteEmpresa text null COLLATE NOCASE");
            


            // Closes the Config column list. Creating Config is not guarded, so an error here also
            // propagates to the caller.
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();


            str = new StringBuilder();
            //ProdutosCliente
            //ver as queries que exigem o codigo do cliente no SalesEntities
            
            str.Append("Create Table ProdutosCliente (");
            // From here on, the comma leads each column fragment instead of trailing it. A new
            // column is added as ", Name type", and the last column needs no special handling.
            str.Append("NumRegisto integer primary key autoincrement");
            str.Append(", Cliente text null COLLATE NOCASE");
            str.Append(", Produto text null COLLATE NOCASE");
            str.Append(", Grupo text null COLLATE NOCASE");
            str.Append(", Familia text null COLLATE NOCASE");
            str.Append(", SubFamilia text null COLLATE NOCASE");
            // No semicolon follows the parenthesis, since this text is a single statement.
            str.Append(")");
            


            // Unlike the earlier tables, ProdutosCliente and its index share one guarded block. If
            // either statement fails, the SQLite objects are released and the method returns
            // "exp_" with the message, leaving every table created so far in the file.
            try
            {
                cmdsqlite.CommandText = str.ToString();
                cmdsqlite.ExecuteNonQuery();
                // If the CREATE TABLE above throws, this index is never attempted, because control
                // jumps straight to the catch.
                cmdsqlite.CommandText = "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)";
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException exp)
            {
                // The command is disposed first, then the connection is closed and disposed. This
                // same three-step release comes before every "exp_" return in the method.
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                // The SQLite error message follows the four-character "exp_" prefix unchanged, so
                // removing that prefix gives back the original message.
                return string.Format("exp_{0}", exp.Message);
            }

            str = new StringBuilder();
            // TabObjectivos gets no index, and it goes back to the trailing-comma style.
            str.Append("create table TabObjectivos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //TabObjectivos
            str.Append("DataInicial text null COLLATE NOCASE,");
            str.Append("DataFinal text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            // Quantidade is the last column and is NUMERIC.
            str.Append("Quantidade decimal(18,4) null");
            str.Append(");");

            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();
            // HistObjectivos keeps one dated quantity per row, and nothing stops repeated Data and
            // Produto pairs.
            str.Append("create table HistObjectivos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //HistObjectivos
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Quantidade decimal(18,4) null");
            str.Append(");");

            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // With Produto first and Data second, this index can return one Produto's rows already
            // ordered by Data, without a separate sort.
            str.Append("CREATE INDEX idx_histobjectivos0 ON HistObjectivos (Produto,Data);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }




            str = new StringBuilder();
            // Observacoes has only Tipo and Obs after NumRegisto.
            str.Append("create table Observacoes (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Observacoes
            str.Append("Tipo text null COLLATE NOCASE,");
            str.Append("Obs text null COLLATE NOCASE"); //Xlinha = tiposuscepvivel do produto, se for nulo, manda e pode acontecer erro de aplicacao,Obs=tipo de suscep (aguardente,etc etc
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // A non-unique index over both columns, so the same Tipo and Obs pair may be stored
            // more than once.
            str.Append("CREATE INDEX idx_observacoes0 ON Observacoes (Tipo,Obs);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // PagaComo is a plain code and description list with no index. Its Codigo is not
            // unique here, unlike Codigo in Clientes and Produtos.
            str.Append("create table PagaComo (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //PagaComo
            str.Append("Codigo text null COLLATE NOCASE,");
            str.Append("Descricao text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();


            str = new StringBuilder();
            // Concorrencia has no index. Preco is its only NUMERIC column.
            str.Append("create table Concorrencia (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Concorrencia
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE,");
            str.Append("Concorrente text null COLLATE NOCASE,");
            str.Append("Preco decimal(18,4) null,");
            str.Append("Observa text null COLLATE NOCASE,");
            str.Append("EnviadoECN text null COLLATE NOCASE,");
            // guid is text with NOCASE collation, so comparing two identifiers that differ only in
            // letter case treats them as equal.
            str.Append("guid text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();
            // ConcorrenciaObs keeps a single text column, which the unique index below makes a set
            // of distinct values.
            str.Append("create table ConcorrenciaObs (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //ConcorrenciaObs
            str.Append("Observa text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Unique with NOCASE, so "Preço alto" and "PREÇO ALTO" count as the same value. The
            // ASCII letters fold, and the Ç appears in upper case in both strings, so it matches
            // as well. A second insert of an existing value raises a constraint error.
            str.Append("CREATE UNIQUE INDEX idx_concorrenciaobs0 ON ConcorrenciaObs (Observa);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // ConcorrenciaConc has the same shape as ConcorrenciaObs, with one text column made
            // distinct by its unique index.
            str.Append("create table ConcorrenciaConc (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Concorrencia
            str.Append("Concorrente text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Same rule as for Observa: each Concorrente can be stored once, regardless of ASCII
            // case.
            str.Append("CREATE UNIQUE INDEX idx_concorrenciaconc0 ON ConcorrenciaConc (Concorrente);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            // ClienteProdutos is a separate table from ProdutosCliente above. It holds only the
            // Cliente and Produto pair.
            str.Append("create table ClienteProdutos (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Concorrencia
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Produto text null COLLATE NOCASE"); 
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Indexed on Cliente alone and not unique, so the same Cliente and Produto pair can be
            // inserted more than once.
            str.Append("CREATE INDEX idx_clientesprodutos0 ON ClienteProdutos (Cliente);");

            cmdsqlite.CommandText = str.ToString();
            try
            {
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }


            str = new StringBuilder();
            // Visitas has no index, and Data and Hora are stored as text like the other date
            // columns.
            str.Append("create table Visitas (");
            str.Append("NumRegisto integer primary key autoincrement,");
            //Concorrencia
            str.Append("Data text null COLLATE NOCASE,");
            str.Append("Hora text null COLLATE NOCASE,");
            str.Append("Vendedor text null COLLATE NOCASE,");
            str.Append("Cliente text null COLLATE NOCASE,");
            str.Append("Guid text null COLLATE NOCASE,");
            str.Append("EnviadoECN text null COLLATE NOCASE");
            str.Append(");");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();





            str = new StringBuilder();
            // MovEnc uses the leading-comma layout. Each fragment also ends with a space, so
            // columns stay separated even if a comma were dropped in the middle of the list.
            str.Append("Create Table MovEnc (");
            str.Append("NumRegisto integer primary key autoincrement");
            str.Append(",IDEnc text null COLLATE NOCASE ");
            str.Append(",CliFor text null COLLATE NOCASE ");
            str.Append(",Codigo text null COLLATE NOCASE ");
            str.Append(",Descricao text null COLLATE NOCASE ");
            str.Append(",Morada text null COLLATE NOCASE ");
            str.Append(",Local text null COLLATE NOCASE ");
            str.Append(",CodPostal text null COLLATE NOCASE ");

            str.Append(",Deferencia text null COLLATE NOCASE ");
            str.Append(",Contribuinte text null COLLATE NOCASE ");
            str.Append(",Pais text null COLLATE NOCASE ");
            str.Append(",Telefone text null COLLATE NOCASE ");
            str.Append(",Telemovel text null COLLATE NOCASE ");
            str.Append(",Tipo text null COLLATE NOCASE ");
            str.Append(",Numero text null COLLATE NOCASE ");
            str.Append(",Ano text null COLLATE NOCASE ");
            str.Append(",Data text null COLLATE NOCASE ");
            // Valor, Desconto, Iva and TotalDoc are NUMERIC. Nothing in the table checks that
            // TotalDoc matches the other three.
            str.Append(",Valor decimal(18,4) null ");
            str.Append(",Desconto decimal(18,4) null ");
            str.Append(",Iva decimal(18,4) null ");
            str.Append(",TotalDoc decimal(18,4) null ");
            // The tax breakdown repeats in six numbered groups, each with TabIva, TaxIva,
            // TabIvaMotivoIse, Valor, Desconto and ValIva. A seventh group would need all six
            // columns added in the same form.
            str.Append(",TabIva1 text null COLLATE NOCASE ");
            str.Append(",TaxIva1 decimal(18,4) null ");
            str.Append(",TabIva1MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor1 decimal(18,4) null ");
            str.Append(",Desconto1 decimal(18,4) null ");
            
            str.Append(",ValIva1 decimal(18,4) null ");
            str.Append(",TabIva2 text null COLLATE NOCASE ");
            str.Append(",TaxIva2 decimal(18,4) null ");
            str.Append(",TabIva2MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor2 decimal(18,4) null ");
            str.Append(",Desconto2 decimal(18,4) null ");

            str.Append(",ValIva2 decimal(18,4) null ");
            str.Append(",TabIva3 text null COLLATE NOCASE ");
            str.Append(",TaxIva3 decimal(18,4) null ");
            str.Append(",TabIva3MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor3 decimal(18,4) null ");
            str.Append(",Desconto3 decimal(18,4) null ");

            str.Append(",ValIva3 decimal(18,4) null ");
            str.Append(",TabIva4 text null COLLATE NOCASE ");
            str.Append(",TaxIva4 decimal(18,4) null ");
            str.Append(",TabIva4MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor4 decimal(18,4) null ");
            str.Append(",Desconto4 decimal(18,4) null ");

            str.Append(",ValIva4 decimal(18,4) null ");
            str.Append(",TabIva5 text null COLLATE NOCASE ");
            str.Append(",TaxIva5 decimal(18,4) null ");
            str.Append(",TabIva5MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor5 decimal(18,4) null ");
            str.Append(",Desconto5 decimal(18,4) null ");

            str.Append(",ValIva5 decimal(18,4) null ");
            str.Append(",TabIva6 text null COLLATE NOCASE ");
            str.Append(",TaxIva6 decimal(18,4) null ");
            str.Append(",TabIva6MotivoIse text null COLLATE NOCASE ");
            str.Append(",Valor6 decimal(18,4) null ");
            str.Append(",Desconto6 decimal(18,4) null ");

            str.Append(",ValIva6 decimal(18,4) null ");
            str.Append(",Observa text null COLLATE NOCASE ");
            str.Append(",ObservaInt text null COLLATE NOCASE ");
            str.Append(",Cambio text null COLLATE NOCASE ");
            str.Append(",ValCambio decimal(18,4) null ");
            str.Append(",TipoRetencao text null COLLATE NOCASE ");
            str.Append(",MotivoRetencao text null COLLATE NOCASE ");
            str.Append(",IncidIRS decimal(18,4) null ");
            str.Append(",ValorIRS decimal(18,4) null ");
            str.Append(",Expedicao text null COLLATE NOCASE ");
            str.Append(",Hash text null COLLATE NOCASE ");
            // HashControl is an integer, while Hash and NotaCertificacao around it are text.
            str.Append(",HashControl integer null ");
            str.Append(",NotaCertificacao text null COLLATE NOCASE ");
            str.Append(",VersaoApp text null COLLATE NOCASE ");
            str.Append(",CtrlTFS integer null ");
            str.Append(",Estado text null COLLATE NOCASE "); //V-> Venda I->Invalida A->Anulado
            str.Append(",Estado_DataSys datetime null "); //V-> Venda I->Invalida A->Anulado
            str.Append(",Estado_Utilizador text null COLLATE NOCASE ");
            str.Append(",Estado_Motivo text null COLLATE NOCASE ");

            str.Append(",HoraPedido text null COLLATE NOCASE ");
            str.Append(",DataPrevEntrega text null COLLATE NOCASE ");
            str.Append(",HoraPrevEntrega text null COLLATE NOCASE ");
            str.Append(",PagaComo text null COLLATE NOCASE ");
            str.Append(",Entregar decimal(18,4) null ");

            str.Append(",Tecnico text null COLLATE NOCASE ");
            str.Append(",ATDocCodeID text null COLLATE NOCASE ");
            // AT_Enviou, Exportou, CtrlTFS and the other integer flags in this table take integer
            // affinity, so a value sent as "1" is stored as the number 1.
            str.Append(",AT_Enviou integer null ");
            str.Append(",Vendedor text null COLLATE NOCASE ");
            // DataSys is datetime and therefore NUMERIC, unlike Data, which is text.
            str.Append(",DataSys datetime null ");
            str.Append(",Utilizador text null COLLATE NOCASE ");
            str.Append(",Exportou integer null ");

            str.Append(",SujeitoPassivo integer null ");
            str.Append(",PodeMandarCozinha integer null ");
            str.Append(",Hash_Elsif text null COLLATE NOCASE ");
            str.Append(",Modulo text null COLLATE NOCASE ");
            str.Append(",CustomerID text null COLLATE NOCASE ");
            str.Append(",Saft_IvaIseRegiao text null COLLATE NOCASE ");
            str.Append(",CAE text null COLLATE NOCASE ");
            str.Append(",Situacao text null COLLATE NOCASE ");
            str.Append(",Armazem text null COLLATE NOCASE ");
            // RegistoServer also appears on MovEncLin, and the copy blocks below add it to
            // DadosTransporte, ImpostosMovProduto and ImpostosMovTerceiro through their
            // extra-column argument.
            str.Append(",RegistoServer integer null ");

            str.Append(",QRCode text null COLLATE NOCASE ");
            str.Append(",NumDocAT text null COLLATE NOCASE ");
            str.Append(",ATCUD text null COLLATE NOCASE ");

            // The list closes without a semicolon, and creating MovEnc is not guarded, so an error
            // propagates to the caller.
            str.Append(")");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();

            // Tipo, Numero and Ano together are unique, compared as text without case. Because
            // Numero is text, "7" and "07" count as different numbers.
            str.Append("CREATE UNIQUE INDEX idx_MovEnc0 ON MovEnc (Tipo,Numero,Ano);");

            cmdsqlite.CommandText = str.ToString();
            try
            { 
                cmdsqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
            }

            str = new StringBuilder();
            str.Append("Create Table MovEncLin (");
            str.Append("NumRegisto integer primary key autoincrement");
            // NumOrdem is text, so ordering lines by it puts "10" before "9". A numeric order
            // needs a CAST in the query.
            str.Append(",NumOrdem text null COLLATE NOCASE ");
            str.Append(",IDEnc text null COLLATE NOCASE ");
            str.Append(",Codigo text null COLLATE NOCASE ");
            str.Append(",Descricao text null COLLATE NOCASE ");
            str.Append(",Tipo text null COLLATE NOCASE ");
            str.Append(",Numero text null COLLATE NOCASE ");
            str.Append(",Ano text null COLLATE NOCASE ");
            str.Append(",Data text null COLLATE NOCASE ");
            str.Append(",Preco decimal(18,4) null ");
            // QuantNormal and Preco are NUMERIC, so line totals can be computed in SQL from them.
            str.Append(",QuantNormal decimal(18,4) null ");
            str.Append(",IvaTabela text null COLLATE NOCASE ");
            str.Append(",IvaTaxa decimal(18,4) null ");
            str.Append(",ValorIva decimal(18,4) null ");
            str.Append(",DescontoPer1 decimal(18,4) null ");

            str.Append(",DescontoPer2 decimal(18,4) null ");
            
            str.Append(",DescontoPer3 decimal(18,4) null ");
            str.Append(",DescontoPerGeral decimal(18,4) null ");
            str.Append(",ValDescontoGeral decimal(18,4) null ");
            str.Append(",ValDesconto1 decimal(18,4) null ");
            str.Append(",ValDesconto2 decimal(18,4) null ");
            str.Append(",ValDesconto3 decimal(18,4) null ");
            str.Append(",TotalDesconto decimal(18,4) null ");
            str.Append(",PVPAplicado text null COLLATE NOCASE ");
            str.Append(",PrecoAplicado decimal(18,4) null ");
            str.Append(",Terceiro text null COLLATE NOCASE ");
            str.Append(",CliFor text null COLLATE NOCASE ");
            str.Append(",Unidade text null COLLATE NOCASE ");
            str.Append(",Vendedor text null COLLATE NOCASE ");
            str.Append(",ProdDiversos text null COLLATE NOCASE ");
            str.Append(",Cambio text null COLLATE NOCASE ");
            str.Append(",ValCambio decimal(18,4) null ");
            str.Append(",ValorIliq decimal(18,4) null ");
            str.Append(",TaxaIRS decimal(18,4) null ");
            str.Append(",IncidIRS decimal(18,4) null ");
            str.Append(",ValorIRS decimal(18,4) null ");
            str.Append(",Identifica text null COLLATE NOCASE ");
            str.Append(",IdentificaRelacionado text null COLLATE NOCASE ");
            str.Append(",CodObsLinha text null COLLATE NOCASE ");
            str.Append(",Promocao text null COLLATE NOCASE ");
            str.Append(",Promocao_DescValUnitario decimal(18,4) null ");
            // Only the column definition matters to SQLite here; the comment to its right is
            // ordinary C# and adds nothing to the statement.
            str.Append(",RestNumeroPedido text null COLLATE NOCASE "); //String (MovEnc.Numero e MovEncLin.Numero no formato "* 25 0000" - facilita as queries ) juntando o Tipo, Ano e Numero
            str.Append(",Armazem text null COLLATE NOCASE ");
            str.Append(",Localizacao text null COLLATE NOCASE ");
            str.Append(",Estacao text null COLLATE NOCASE ");
            str.Append(",Sexo text null COLLATE NOCASE ");
            str.Append(",Referencia text null COLLATE NOCASE ");
            str.Append(",Modelo text null COLLATE NOCASE ");
            str.Append(",Cor text null COLLATE NOCASE ");
            str.Append(",Tamanho text null COLLATE NOCASE ");
            str.Append(",Comprimento text null COLLATE NOCASE ");
            str.Append(",Fornece text null COLLATE NOCASE ");
            str.Append(",Chave text null COLLATE NOCASE ");
            str.Append(",QuantCubicagem decimal(18,4) null ");
            // QuantConvert is the only column declared with scale 10. It still gets NUMERIC
            // affinity, so the declared scale is not enforced either way.
            str.Append(",QuantConvert decimal(19,10) null ");
            str.Append(",Cubicagem1 decimal(18,4) null ");
            str.Append(",Cubicagem2 decimal(18,4) null ");
            str.Append(",Cubicagem3 decimal(18,4) null ");
            str.Append(",Paletes decimal(18,4) null ");
            str.Append(",Pecas decimal(18,4) null ");
            str.Append(",SelecFecha integer null ");
            str.Append(",PrecoFixo integer null ");
            str.Append(",UPCusto decimal(18,4) null ");
            str.Append(",PMC decimal(18,4) null ");
            str.Append(",IvaTabCompra text null COLLATE NOCASE ");
            str.Append(",IvaTaxaCompra decimal(18,4) null ");
            str.Append(",DataParaEntrega text null COLLATE NOCASE ");
            str.Append(",Sinal integer null ");
            str.Append(",FTipo text null COLLATE NOCASE ");
            str.Append(",FNumero text null COLLATE NOCASE ");
            str.Append(",FAno text null COLLATE NOCASE ");
            str.Append(",FIdentifica text null COLLATE NOCASE ");
            str.Append(",ObsLinha text null COLLATE NOCASE ");
            str.Append(",ObsLinhaInt text null COLLATE NOCASE ");
            // Cancelada, SelecFecha, PrecoFixo and Sinal are integer columns.
            str.Append(",Cancelada integer null ");
            str.Append(",DataSys datetime null ");
            str.Append(",Utilizador text null COLLATE NOCASE ");
            str.Append(",Exportou integer null ");
            str.Append(",Estado text null COLLATE NOCASE ");
            str.Append(",Estado_DataSys datetime null ");
            str.Append(",Estado_Utilizador text null COLLATE NOCASE ");
            str.Append(",Estado_Motivo text null COLLATE NOCASE ");
            str.Append(",RegistoServer integer null ");


            // The column list closes without a semicolon. No index is created for MovEncLin in
            // this method.
            str.Append(")");


            cmdsqlite.CommandText = str.ToString();
            // Creating MovEncLin is outside a try block, so an error here propagates to the
            // caller.
            cmdsqlite.ExecuteNonQuery();

            str = new StringBuilder();
            // ImpDocImpostosMovProduto uses the leading-comma layout and gets no index.
            str.Append("Create Table ImpDocImpostosMovProduto (");
            str.Append("NumRegisto integer primary key autoincrement");

            // Tipo, Numero, Ano and Identifica repeat the key columns of MovEnc and MovEncLin as
            // text, with no constraint tying them to those tables.
            str.Append(",Tipo text null COLLATE NOCASE ");
            str.Append(",Numero text null COLLATE NOCASE ");
            str.Append(",Ano text null COLLATE NOCASE ");
            str.Append(",Identifica text null COLLATE NOCASE ");

            str.Append(",CodigoImposto text null COLLATE NOCASE ");    
            str.Append(",DescricaoImposto text null COLLATE NOCASE "); 

            // ValorImposto, ValorIva and ValorImpostoIva are declared text, so a number written to
            // them is stored as text. Comparisons and ORDER BY then treat them as strings, where
            // "10" sorts before "9".
            str.Append(",ValorImposto text null COLLATE NOCASE ");    
            str.Append(",ValorIva text null COLLATE NOCASE ");      

            str.Append(",ValorImpostoIva text null COLLATE NOCASE ");


            str.Append(",StringImprime text null COLLATE NOCASE "); 
            str.Append(",StringImprimeTal text null COLLATE NOCASE ");

            str.Append(")");


            cmdsqlite.CommandText = str.ToString();
            cmdsqlite.ExecuteNonQuery();


            // res holds the SQLite CREATE script returned for each copied table. It is reassigned
            // in every block below.
            string res;
            // From here on, each block opens connSQL, asks
            // CSQLSQLite.SQLTable_To_SQLiteCreateScript for a script built from the named SQL
            // Server table, closes connSQL, and runs the script on the SQLite file. catch
            // (Exception) covers errors from both databases, and any of them ends the build with
            // an "exp_" result.
            try
            {
                // Each block opens and closes connSQL around its own table. SqlClient pools
                // connections by default unless the connection string disables pooling, so the
                // repeated opens can reuse one physical connection.
                connSQL.Open();
                // The last two arguments are empty strings for this table. DadosTransporte,
                // ImpostosMovProduto and ImpostosMovTerceiro are the only calls that pass values
                // in them.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ImpostosConfig", "", "");
                connSQL.Close();
                // The script runs exactly as returned. If it is not valid SQLite, ExecuteNonQuery
                // throws and the catch returns "exp_".
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                connSQL.Open();
                // Same pattern for ParamGeral. Each block returns as soon as it fails, so the
                // order of these copies decides which tables the file holds after a failure.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ParamGeral", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                connSQL.Open();
                // Actualiza is copied with empty extra arguments, like the blocks around it.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Actualiza", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            
            try
            {
                connSQL.Open();
                // TabTipoMov is copied before TabIva. A failure here returns before TabIva and
                // every later table are created.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabTipoMov", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // TabIva is copied from its SQL Server structure with no added columns.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabIva", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }



            try
            {
                connSQL.Open();
                // ProdutosImpostos follows the same open, script, close, execute order.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ProdutosImpostos", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                connSQL.Open();
                // UtilConfGeral is copied the same way, with empty extra arguments.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "UtilConfGeral", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                connSQL.Open();
                // TabMotivosIseIva is the last copy before the ones that add columns.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabMotivosIseIva", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // The third argument adds a RegistoServer column. It is written in the same
                // leading-comma form as the hand-built MovEnc fragments, so the added text begins
                // with a comma.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "DadosTransporte", ",RegistoServer integer null ", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // ImpostosMovProduto gains RegistoServer and the Estado group of columns, matching
                // the same columns on MovEnc and MovEncLin; a server that already has the Estado group
                // keeps it out of the copied columns, so it is not declared twice.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ImpostosMovProduto", ",RegistoServer integer null, Estado text null, Estado_DataSys datetime null,Estado_Motivo text null, Estado_Utilizador text null  ", "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,"); 
                // connSQL is closed before the SQLite script runs, so the SQL Server connection is
                // not held while SQLite executes it.
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // ImpostosMovTerceiro gets the same added columns and the same fourth argument as
                // ImpostosMovProduto above. The two third arguments differ only in trailing
                // spaces, so keep both calls in step when the Estado columns change.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ImpostosMovTerceiro", ",RegistoServer integer null, Estado text null, Estado_DataSys datetime null,Estado_Motivo text null, Estado_Utilizador text null ", "Estado,Estado_DataSys,Estado_Motivo,Estado_Utilizador,");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            str = new StringBuilder();
            // TipoMovHash is hand-built again, in the leading-comma layout, after the copied
            // tables.
            str.Append("Create Table TipoMovHash (");
            str.Append("NumRegisto integer primary key autoincrement");
            str.Append(",Tipo text null COLLATE NOCASE ");
            str.Append(",Ano text null COLLATE NOCASE ");
            str.Append(",UltHash text null COLLATE NOCASE ");
            str.Append(",UltData text null COLLATE NOCASE ");
            str.Append(",UltNum text null COLLATE NOCASE ");
            str.Append(")");

            // The outer try guards only the CREATE TABLE. A failure there releases the SQLite
            // objects and returns "exp_".
            try
            {
                cmdsqlite.CommandText = str.ToString();
                cmdsqlite.ExecuteNonQuery();
                str = new StringBuilder();

                //"idx de tipo e ano, devido à possibilidade de a ultima venda ter eliminada/anulada e o utilizador enviar para certificação. o unico a indexar é Tipo e Ano "
                str.Append("CREATE UNIQUE INDEX idx_TipoMovHash0 ON TipoMovHash (Tipo,Ano)");
                cmdsqlite.CommandText = str.ToString();
                // The inner catch ignores an index failure. Only a failure to create the table
                // itself reaches the outer catch, and the build then stops.
                try
                {
                    cmdsqlite.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                }
            }
            catch (SQLiteException ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                connSQL.Open();
                // Armazens is copied after TipoMovHash, so a SQL Server or SQLite error here
                // leaves TipoMovHash and every earlier table in the file.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Armazens", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // TabTipoMovSeriesAT is copied with empty extra arguments.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabTipoMovSeriesAT", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                connSQL.Open();
                // TabCAE follows the same pattern, and its failure also ends the build with
                // "exp_".
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabCAE", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                connSQL.Open();
                // TabDescProQuant is the last table created. Once it succeeds, the build reaches
                // the normal release below.
                res = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabDescProQuant", "", "");
                connSQL.Close();
                cmdsqlite.CommandText = res;
                cmdsqlite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdsqlite.Dispose();
                sqlite.Close();
                sqlite.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }


            // On the normal path, the command and connection are released before returning, so
            // this connection no longer holds the file when the caller opens it through the
            // returned string.
            cmdsqlite.Dispose();
            sqlite.Close();
            sqlite.Dispose();

            // Returns the connection string built at the start, not the bare path. The bare path
            // is already in filecreated.
            return dataSource;
        }
    }
}
