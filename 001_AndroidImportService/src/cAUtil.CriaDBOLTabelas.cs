using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;



namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Gives back either the SQLite connection string or an error string, and the caller tells
        /// them apart by prefix: success starts with "Data Source=", and failures start with "exp_"
        /// followed by "exists" or an exception message. The filecreated argument is written only
        /// once the name is known to be free, so on the exp_exists path it keeps whatever the
        /// caller passed in. The connSQL argument is used only by the option blocks that call
        /// CSQLSQLite.SQLTable_To_SQLiteCreateScript. The db and uid arguments go into the file
        /// name and nowhere else.
        /// </summary>
        public string CriaDBAutil_OL_Tables(SqlConnection connSQL, string opcao, string db, string uid, ref string filecreated)
        {
            // The text of each statement is held in strSQL (built locally) or in sqlScript
            // (returned by CSQLSQLite) and is then handed to the single cmd object. Nothing here
            // is shared across calls: every call opens and closes its own file and connection.
            string basePath, fileSQL;
            string connSQLite;
            SQLiteConnection sqliteConn;
            SQLiteCommand cmd;
            StringBuilder strSQL;
            string sqlScript;

            // The directory comes from MainMod.GetServerBasePath, and this method adds a backslash
            // between it and the file name. The result is therefore a Windows-style path under
            // that base directory.
            basePath = MainMod.GetServerBasePath();
            // The file name is the database name, the user id and the local time down to the
            // second, joined by underscores, with a .db3 extension. For db "Loja" and uid "7" the
            // name is Loja_7_ followed by year, month, day, hour, minute and second (each
            // zero-padded and separated by underscores), then .db3. Two calls with the same db and
            // uid in the same second therefore compute the same path.
            fileSQL = string.Format("{0}\\{1}_{2}_{3}.db3", basePath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            //Se o ficheiro existe----------------
            if (File.Exists(fileSQL))
            {
                // A clash is reported without touching the existing file, and no connection is
                // opened on this path. Because the name has one-second resolution, a call made
                // after this pause computes a later timestamp and therefore a different name.
                MainMod.Espera(1000); //1segundos
                // A caller that checks only for the "exp_" prefix treats this case the same as a
                // schema failure. A caller that needs to retry must compare against the full
                // "exp_exists" text.
                return ("exp_exists");
            }


            // The path is handed back before the file is made, so from here on the caller knows
            // which file to look at or remove. On every later failure exit the file stays on disk,
            // holding whatever tables had already been created.
            filecreated = fileSQL;
            // This same string is both the value used to open the connection and the success
            // return value. The caller can therefore open the new database with exactly what it
            // receives.
            connSQLite = string.Format("Data Source={0};", fileSQL);

            // Create sqlite ficheiro
            SQLiteConnection.CreateFile(fileSQL);
            // Create & open SQLite database
            sqliteConn = new SQLiteConnection(connSQLite);
            sqliteConn.Open();

            // A single command object is reused for every statement by replacing its CommandText.
            // Each failure exit and the success exit dispose it before closing the connection.
            cmd = new SQLiteCommand(sqliteConn);

            // Acelera o processamento;
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            // With the rollback journal off, SQLite keeps no undo record of changes. A statement
            // that fails part-way cannot be rolled back, and an interrupted write can leave the
            // file inconsistent. Each call builds a brand-new file, so only this file's own schema
            // is exposed to that risk.
            cmd.ExecuteNonQuery();
            // Setting synchronous to 0 (OFF) makes SQLite pass writes to the operating system
            // without waiting for them to reach disk. This speeds up the many DDL statements that
            // follow, at the cost of durability if the machine stops mid-write.
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();




            // Each option is matched with string.Equals, which is ordinal and case-sensitive, so
            // "Pesq0" or a trailing space matches no block. The blocks are separate if statements,
            // but all 21 literals differ, so at most one block runs per call. A null opcao throws
            // a NullReferenceException here, after the file has already been created and opened.
            if (opcao.Equals("recolha_obras_ol"))
            {
                // Each column fragment after the first starts with ", ", so the builder yields one
                // statement such as "Create Table Obras (NumRegisto integer primary key
                // autoincrement, Codigo text null COLLATE NOCASE, ...)". A new column must keep
                // that leading comma, and the closing parenthesis must stay last.
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Obras (");
                // An INTEGER PRIMARY KEY column is the table's rowid, so NumRegisto is filled
                // automatically when an insert leaves it out. AUTOINCREMENT makes SQLite never
                // reuse a value, even after the highest row is deleted, and keeps the counter in
                // the sqlite_sequence table. This key pattern is repeated in every table built in
                // this method.
                strSQL.Append("NumRegisto integer primary key autoincrement");
                // COLLATE NOCASE makes equality, ORDER BY and any index on the column ignore ASCII
                // letter case, so 'abc' matches 'ABC'. Accented letters outside ASCII are still
                // compared as different, so 'É' does not match 'é'.
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Cliente text null COLLATE NOCASE");
                strSQL.Append(", DescCliente text null COLLATE NOCASE");
                // The dates and times are stored as text, so comparisons and sorting work on
                // characters. Range queries give correct results only if the stored format sorts
                // the same way as the date it represents.
                strSQL.Append(", DataInicio text null COLLATE NOCASE");
                strSQL.Append(", HoraInicio text null COLLATE NOCASE");
                strSQL.Append(", DataPrevista text null COLLATE NOCASE");
                strSQL.Append(", HoraPrevista text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", VendedorDesc text null COLLATE NOCASE");
                strSQL.Append(", TipoObra text null COLLATE NOCASE");
                strSQL.Append(", TipoObraDesc text null COLLATE NOCASE");
                strSQL.Append(", Maquina text null COLLATE NOCASE");
                strSQL.Append(", MaquinaDesc text null COLLATE NOCASE");
                strSQL.Append(", MaquinaAno text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", NumRequisicao text null COLLATE NOCASE");
                strSQL.Append(", Extra text null COLLATE NOCASE");
                // These integer flags can hold NULL as well as numbers. Reading code therefore has
                // to handle three states per flag: NULL, zero and non-zero.
                strSQL.Append(", AguardarRequisicao integer null ");
                strSQL.Append(", ClienteMovimenta integer null ");
                strSQL.Append(", VerObservaCliente integer null ");
                strSQL.Append(", ClienteObs text null COLLATE NOCASE");
                strSQL.Append(", Estado text null COLLATE NOCASE");
                strSQL.Append(", MostraTipoCli integer null ");
                strSQL.Append(", Responsavel text null COLLATE NOCASE");
                // Obras gets no index beyond its rowid key, so lookups by Codigo scan the whole
                // table. Adding a CREATE INDEX here, inside the same try, would keep the same
                // failure handling.
                strSQL.Append(")");

                // Only SQLiteException is caught. On a catch the message is returned as "exp_"
                // plus the exception text, so the caller receives the reason directly from SQLite.
                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    // Cleanup runs in a fixed order: command first, then Close and Dispose on the
                    // connection. This releases the file handle, and the partly built file stays
                    // at the path already given in filecreated.
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }
            }

            // This MovObras layout has no Descricao, UnidadeVenda or identifica columns, unlike
            // the MovObras built for recolha_obras_mov_ins_ol. Code that reads MovObras must match
            // the option that created the file, since each option gets its own file.
            if (opcao.Equals("recolha_obras_ol1"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table MovObras (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", id text null COLLATE NOCASE");
                strSQL.Append(", Obra text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", TipoLancamento text null COLLATE NOCASE");
                strSQL.Append(", Data text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                // REAL affinity stores numbers as floating point, so an inserted 2 reads back as
                // 2.0. Fractional quantities are kept approximately, not as exact decimals.
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Fase text null COLLATE NOCASE");
                strSQL.Append(", Auto text null COLLATE NOCASE");
                strSQL.Append(", Seccao text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                // A column declared without NULL or NOT NULL is still nullable in SQLite.
                // AutoFechado, RComposicao and the later flag columns therefore accept NULL just
                // like the columns marked null.
                strSQL.Append(", AutoFechado integer ");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(", SyncStatus text null COLLATE NOCASE");
                strSQL.Append(", recid text null COLLATE NOCASE");
                strSQL.Append(", RComposicao integer ");

                strSQL.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", OutUniCod text null COLLATE NOCASE");
                strSQL.Append(", OutUniQuant real null ");
                strSQL.Append(", UPCompra real null ");
                strSQL.Append(", UPCusto real null ");
                strSQL.Append(", PVendaDiv real null ");
                strSQL.Append(", ActualizaCustosDiversos integer ");
                strSQL.Append(", PDiversos integer ");
                strSQL.Append(", PRequisitado integer ");
                strSQL.Append(", POutUni integer ");
                strSQL.Append(", Enviado integer ");
                // pbase_recid and recid are text and compared without regard to ASCII case, so
                // values differing only in letter case match each other.
                strSQL.Append(", pbase_recid text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", Extra text null COLLATE NOCASE");

                // RegistoLocal closes the column list. New columns added after it need their own
                // leading comma, and the closing parenthesis must remain the last fragment.
                strSQL.Append(", RegistoLocal integer ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // The unique index runs in the same try as the CREATE TABLE, so it executes
                    // only after the table exists. If the index statement fails, the table has
                    // already been created, and the method still returns the exp_ message.
                    cmd.CommandText = "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }
            }
           

            // This option builds five tables in order: ProdutosInventarioTabelas, TabTipoObra,
            // TabMaquinas, TabEstadosObras and TabResponsaveis. Errors in the first table and its
            // two indexes are ignored. Errors in the later four tables end the call with an exp_
            // string.
            if (opcao.Equals("frmRecolhaObras_Adicionar_OL0"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("create table ProdutosInventarioTabelas (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(",Tabela text null COLLATE NOCASE");
                strSQL.Append(",Codigo text null COLLATE NOCASE");
                strSQL.Append(",Descricao text null COLLATE NOCASE");
                strSQL.Append(")");
                // CommandText is set outside the try, so only the execution is guarded. Assigning
                // the text cannot raise a SQLiteException.
                cmd.CommandText = strSQL.ToString();

                try
                {
                    // A failure creating this table is silently ignored and the method moves on.
                    // If the table was not created, both index statements that follow fail as
                    // well, are also ignored, and processing continues with TabTipoObra.
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException)
                {
                }
                strSQL = new StringBuilder();
                // A composite index on (Tabela, Codigo) serves searches that filter on Tabela, or
                // on Tabela and Codigo together. A search on Codigo alone cannot use it, because
                // Codigo is not the leading column.
                strSQL.Append("CREATE INDEX idx_ProdutosInventarioTabelas0 ON ProdutosInventarioTabelas (Tabela, Codigo)");
                cmd.CommandText = strSQL.ToString();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException)
                {
                }
                strSQL = new StringBuilder();
                // SQLite identifiers are case-insensitive, so the lowercase descricao here refers
                // to the Descricao column. The index serves filters on Tabela combined with a
                // description match or sort.
                strSQL.Append("CREATE INDEX idx_ProdutosInventarioTabelas1 ON ProdutosInventarioTabelas (Tabela,descricao)");
                cmd.CommandText = strSQL.ToString();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException)
                {
                }


                // From this table on, failures are no longer ignored. Any SQLite error aborts the
                // option, and the shared tables at the end of the method are then not created.
                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabTipoObra (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Precario text null COLLATE NOCASE");
                strSQL.Append(", TipoSaida text null COLLATE NOCASE");
                strSQL.Append(", TipoDev text null COLLATE NOCASE");
                strSQL.Append(", TipoPrevisto text null COLLATE NOCASE");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Both statements share one catch. If the table is created but the index
                    // fails, the exp_ message is returned while TabTipoObra already exists in the
                    // file.
                    cmd.CommandText = "CREATE UNIQUE INDEX TabTipoObra1 ON TabTipoObra (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }


                strSQL = new StringBuilder();
                // Every TabMaquinas column is text, including Ano, Peso and Cilindrada. Sorting or
                // comparing them is therefore character-based: "900" sorts after "1200" because
                // '9' > '1'.
                strSQL.Append("Create Table TabMaquinas (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Ano text null COLLATE NOCASE");
                strSQL.Append(", Motor text null COLLATE NOCASE");
                strSQL.Append(", Carrocaria text null COLLATE NOCASE");
                strSQL.Append(", Peso text null COLLATE NOCASE");
                strSQL.Append(", Pneumaticos text null COLLATE NOCASE");
                strSQL.Append(", Cilindrada text null COLLATE NOCASE");
                strSQL.Append(", Marca text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Situacao text null COLLATE NOCASE");
                strSQL.Append(", SituacaoObserva text null COLLATE NOCASE");
                strSQL.Append(", TipoMaquina text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // The unique index on NumRegisto covers the rowid key, whose values are
                    // already unique. Creating it cannot fail on data, since the table is empty at
                    // this point.
                    cmd.CommandText = "CREATE UNIQUE INDEX TabMaquinas1 ON TabMaquinas (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // The leading spaces and trailing spaces inside the fragments are harmless to
                // SQLite. The statement parses the same as the compact form used elsewhere.
                strSQL.Append("Create Table TabEstadosObras (");
                strSQL.Append("  NumRegisto integer primary key autoincrement");
                strSQL.Append(",Codigo text null COLLATE NOCASE ");
                strSQL.Append(",Descricao text null COLLATE NOCASE ");
                strSQL.Append(",Aplicacao text null COLLATE NOCASE ");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // This index is not unique, so several TabEstadosObras rows may share a
                    // Codigo. NOCASE also makes codes that differ only in ASCII case land together
                    // in index lookups.
                    cmd.CommandText = "CREATE INDEX TabEstadosObras1 ON TabEstadosObras (Codigo)";
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // TabResponsaveis is the last table of this option and has no index beyond its
                // rowid key. If it fails, the four earlier tables remain in the file.
                strSQL.Append("CREATE TABLE TabResponsaveis( ");
                strSQL.Append("NumRegisto  integer primary key autoincrement ");
                strSQL.Append(",Codigo text null COLLATE NOCASE ");
                strSQL.Append(",Descricao text null COLLATE NOCASE ");
                strSQL.Append(",Categoria text null COLLATE NOCASE ");
                strSQL.Append(",Contactos text null COLLATE NOCASE ");
                strSQL.Append(",Observacao text null COLLATE NOCASE ");
                strSQL.Append(")  ");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }


            }

            // This option creates a single table, MovObra (singular), which has a different layout
            // from the MovObras tables built by other options. The names differ by one letter, so
            // queries must spell the table exactly.
            if (opcao.Equals("recolha_obras_mov_ol"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table MovObra (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Obra text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(", TipoLancamento text null COLLATE NOCASE");
                strSQL.Append(", Data text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Seccao text null COLLATE NOCASE");
                strSQL.Append(", Fase text null COLLATE NOCASE");
                strSQL.Append(", Auto text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                // RComposicao is explicitly nullable here. In the MovObras layouts it is declared
                // without the null keyword, which SQLite treats the same way.
                strSQL.Append(", RComposicao integer null ");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", Extra text null COLLATE NOCASE");
                // Identifica is the last MovObra column and uses NOCASE. In the Armazens, Linhas
                // and RegistoLancado tables built by other options, Identifica has no collation.
                strSQL.Append(", Identifica text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }
            }

            // This option builds seven tables in order: ParamGeral, UtilConfGeral, Armazens,
            // TabFasesObra, TabAutos, TabSeccoesObra and MovObras. The first failure returns exp_
            // and stops, so every later table in this list is left uncreated.
            if (opcao.Equals("recolha_obras_mov_ins_ol"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table ParamGeral (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                // The numeric settings columns (ZerarProduto, CasaDec and the rest) are plain
                // integer columns and accept NULL. Missing settings read back as NULL, not zero.
                strSQL.Append(", ZerarProduto integer");
                strSQL.Append(", CasaDec integer");
                strSQL.Append(", CasaDecPreco integer");
                strSQL.Append(", CasaDecQuant integer");
                strSQL.Append(", NomeEmpresa text null COLLATE NOCASE");
                strSQL.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
                strSQL.Append(", NomeEstacao text null COLLATE NOCASE");
                strSQL.Append(", NomeSexo text null COLLATE NOCASE");
                strSQL.Append(", NomeReferencia text null COLLATE NOCASE");
                strSQL.Append(", NomeModelo text null COLLATE NOCASE");
                strSQL.Append(", NomeCor text null COLLATE NOCASE");
                strSQL.Append(", NomeTamanho text null COLLATE NOCASE");
                strSQL.Append(", NomeComprimento text null COLLATE NOCASE");
                // This ParamGeral layout differs from the ones built for recolhadoccli_ins_0 and
                // recolhadevguiasfor_ins_0. It has Comando, the Obrigatorio flags, ControlaDevol
                // and the Diversos/Requisitado product codes instead of ArmazemDef, QuantDef and
                // the Para flags.
                strSQL.Append(", Comando text null COLLATE NOCASE");
                strSQL.Append(", MaquinaObrigatorio integer");
                strSQL.Append(", SeccaoObrigatorio integer");

                strSQL.Append(", ControlaDevol integer");

                strSQL.Append(", ProdutoDiversos1 text null COLLATE NOCASE");
                strSQL.Append(", ProdutoDiversos2 text null COLLATE NOCASE");
                strSQL.Append(", ProdutoRequisitado1 text null COLLATE NOCASE");
                strSQL.Append(", ProdutoRequisitado2 text null COLLATE NOCASE");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Unique index on the rowid key of ParamGeral; this mirrors the pattern used
                    // for TabTipoObra, TabMaquinas and the MovObras tables.
                    cmd.CommandText = "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // UtilConfGeral keeps per-user values: login details, warehouse choices, the last
                // warehouses used, and a Vendedor code.
                strSQL.Append("Create Table UtilConfGeral (");
                strSQL.Append("NumRegisto integer primary key autoincrement");

                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(", Login text null COLLATE NOCASE");
                strSQL.Append(", Password text null COLLATE NOCASE");

                strSQL.Append(", AltArmazem integer null ");
                strSQL.Append(", ArmazemOrigem text null COLLATE NOCASE");
                strSQL.Append(", ArmazemDestino text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", LastArmazemOrigem text null COLLATE NOCASE");
                strSQL.Append(", LastArmazemDestino text null COLLATE NOCASE");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Because Utilizador uses NOCASE, this unique index treats 'Ana' and 'ANA' as
                    // the same user, and the second insert fails. NULL values never conflict with
                    // each other, so several rows may have no Utilizador.
                    cmd.CommandText = "CREATE UNIQUE INDEX UtilConfGeral0 ON UtilConfGeral (Utilizador)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table Armazens (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Armazens0 makes Codigo unique without regard to ASCII case, while Armazens1
                    // lets several warehouses share a Descricao. Both index statements share the
                    // table's try, so a failure in either returns exp_ after the table exists.
                    cmd.CommandText = "CREATE UNIQUE INDEX Armazens0 ON Armazens (Codigo)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX Armazens1 ON Armazens (Descricao)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // TabFasesObra, TabAutos and TabSeccoesObra share the Codigo/Descricao shape.
                // TabSeccoesObra adds a Facturavel text column, and each gets a unique index on
                // NumRegisto.
                strSQL.Append("Create Table TabFasesObra (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE UNIQUE INDEX TabFasesObra1 ON TabFasesObra (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabAutos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE UNIQUE INDEX TabAutos1 ON TabAutos (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabSeccoesObra (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                // Facturavel is text, not an integer flag. Comparisons against it are string
                // comparisons that ignore ASCII case.
                strSQL.Append(", Facturavel text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE UNIQUE INDEX TabSeccoesObra1 ON TabSeccoesObra (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // This MovObras is the widest of the three MovObras layouts. It adds Descricao and
                // UnidadeVenda after Produto and an identifica column near the end.
                strSQL.Append("Create Table MovObras (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", id text null COLLATE NOCASE");
                strSQL.Append(", Obra text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", TipoLancamento text null COLLATE NOCASE");
                strSQL.Append(", Data text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Fase text null COLLATE NOCASE");
                strSQL.Append(", Auto text null COLLATE NOCASE");
                strSQL.Append(", Seccao text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", AutoFechado integer ");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(", SyncStatus text null COLLATE NOCASE");
                strSQL.Append(", recid text null COLLATE NOCASE");
                strSQL.Append(", RComposicao integer ");

                strSQL.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", OutUniCod text null COLLATE NOCASE");
                strSQL.Append(", OutUniQuant real null ");
                strSQL.Append(", UPCompra real null ");
                strSQL.Append(", UPCusto real null ");
                strSQL.Append(", PVendaDiv real null ");
                strSQL.Append(", ActualizaCustosDiversos integer ");
                strSQL.Append(", PDiversos integer ");
                strSQL.Append(", PRequisitado integer ");
                strSQL.Append(", POutUni integer ");
                strSQL.Append(", Enviado integer ");
                strSQL.Append(", pbase_recid text null COLLATE NOCASE");
                strSQL.Append(", identifica null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", Extra text null COLLATE NOCASE");


                strSQL.Append(", RegistoLocal integer ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // This option's last statement; MovObras1 reuses the same index name as in the
                    // other two MovObras blocks, which is allowed because each call writes a
                    // separate file.
                    cmd.CommandText = "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)"; cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }
            }

            // This option builds six tables in order: ProdutosInventario, Produtos, Composicao,
            // TabLotes, MovObras and OutUnidades. The first failure returns exp_ and skips the
            // remaining tables and the shared ones.
            if (opcao.Equals("recolha_obras_mov_ins1_ol"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table ProdutosInventario (");
                strSQL.Append("NumRegisto integer primary key autoincrement");

                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", CodigoBarras text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaTabCompra text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", TipoProduto text null COLLATE NOCASE");
                strSQL.Append(", Grupo text null COLLATE NOCASE");
                strSQL.Append(", Familia text null COLLATE NOCASE");
                strSQL.Append(", Subfamilia text null COLLATE NOCASE");

                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Existencia real null ");
                strSQL.Append(", Inventariado integer null ");
                strSQL.Append(", CtrlExist integer null ");
                strSQL.Append(", OutUnidades integer NULL");
                strSQL.Append(", OutUniCod text null COLLATE NOCASE");
                // Identifica here uses NOCASE. DataSys is stored as text, so any ordering by it is
                // character-based.
                strSQL.Append(", Identifica text null COLLATE NOCASE");
                strSQL.Append(", DataSys text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Five non-unique single-column indexes follow, so the same Codigo can appear
                    // in several rows. Any filter on one of Codigo, Armazem, Grupo, Familia or
                    // Subfamilia can use its own index. All five run in one try, so a failure
                    // part-way leaves the earlier indexes in place.
                    cmd.CommandText = "CREATE INDEX ProdutosInventario0 ON ProdutosInventario (Codigo)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX ProdutosInventario1 ON ProdutosInventario (Armazem)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX ProdutosInventario2 ON ProdutosInventario (Grupo)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX ProdutosInventario3 ON ProdutosInventario (Familia)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX ProdutosInventario4 ON ProdutosInventario (Subfamilia)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table Produtos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Situacao text null COLLATE NOCASE");
                strSQL.Append(", Grupo text null COLLATE NOCASE");
                strSQL.Append(", Familia text null COLLATE NOCASE");
                strSQL.Append(", SubFamilia text null COLLATE NOCASE");
                strSQL.Append(", UnidadeCompra text null COLLATE NOCASE");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", PrecoVenda1 real NULL");
                strSQL.Append(", PrecoVenda2 real NULL");
                strSQL.Append(", PrecoVenda3 real NULL");
                strSQL.Append(", PrecoVenda4 real NULL");
                strSQL.Append(", PrecoVenda5 real NULL");
                strSQL.Append(", PrecoVenda6 real NULL");
                strSQL.Append(", PrecoVenda7 real NULL");
                strSQL.Append(", IvaTaxaVenda real NULL");
                strSQL.Append(", IvaIncluido integer NULL");
                strSQL.Append(", FormulaLote integer NULL");
                strSQL.Append(", ControlaDataValidade_Fabrico integer NULL");
                strSQL.Append(", IvaTaxaCompra real NULL");
                strSQL.Append(", Lote integer NULL");
                strSQL.Append(", Referencia integer NULL");
                strSQL.Append(", Medic integer NULL");
                // Foto is a BLOB column with no collation, so image bytes are stored exactly as
                // bound. The bytes are read back unchanged.
                strSQL.Append(", Foto BLOB null  ");
                strSQL.Append(", ListaCtrlExistencia text null COLLATE NOCASE");
                strSQL.Append(", CodigoProForneceExterno text null COLLATE NOCASE");
                strSQL.Append(", CodigoProForneceLocal text null COLLATE NOCASE");
                strSQL.Append(", Observa text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
                strSQL.Append(", Movimenta integer NULL");
                strSQL.Append(", CodBarras_ActivaQuant integer null ");
                strSQL.Append(", CodBarras_Quant real null ");

                // UltPrecoCompra, UltPrecoCusto and PrecoMedioCusto close the Produtos column
                // list. The final ")" must stay after them.
                strSQL.Append(", UltPrecoCompra real null");
                strSQL.Append(", UltPrecoCusto real null");
                strSQL.Append(", PrecoMedioCusto real null");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Produtos0 makes Codigo unique without regard to ASCII case. Inserting 'ab12'
                    // after 'AB12' fails with a constraint error, so the loading code has to avoid
                    // case-only duplicates.
                    cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // This Composicao keeps Preco as text and PrecoValor as real. The Composicao built
                // for recolhadoccli_ins_1_composicao has a different column set with a real Preco.
                strSQL.Append("Create Table Composicao (");
                strSQL.Append("  NumRegisto integer primary key autoincrement");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", ProdutoComp text null COLLATE NOCASE");
                strSQL.Append(", FormulaLote integer null ");
                strSQL.Append(", ControlaDataValidade_Fabrico integer null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Preco text null COLLATE NOCASE");
                strSQL.Append(", PrecoValor real null ");
                strSQL.Append(", ValorFinal real null ");
                strSQL.Append(", Controla text null COLLATE NOCASE");
                strSQL.Append(", Observa text null COLLATE NOCASE");
                strSQL.Append(", PrecoVigora integer null ");
                strSQL.Append(", InibirMensagemAviso integer null ");
                strSQL.Append(", PrecoVigora_Comp integer null ");
                strSQL.Append(", ArmazensConsiderar text null COLLATE NOCASE");
                strSQL.Append(", DataInicial text null COLLATE NOCASE");
                strSQL.Append(", DataFinal text null COLLATE NOCASE");
                strSQL.Append(", QtyCtrl real null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    // Non-unique index on the rowid key; creation cannot fail on data here because
                    // the table was just created empty.
                    cmd.CommandText = "CREATE INDEX Composicao1 ON Composicao (NumRegisto)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // TabLotes links each lot to a product through the Produto column but has no index
                // on it. Lot searches by product scan the whole table.
                strSQL.Append("Create Table TabLotes (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", DataValidade text null COLLATE NOCASE");
                strSQL.Append(", DataFabrico text null COLLATE NOCASE");
                strSQL.Append(", Observa text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // Same column list as the MovObras built for recolha_obras_ol1, without Descricao,
                // UnidadeVenda or identifica.
                strSQL.Append("Create Table MovObras (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", id text null COLLATE NOCASE");
                strSQL.Append(", Obra text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", TipoLancamento text null COLLATE NOCASE");
                strSQL.Append(", Data text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Fase text null COLLATE NOCASE");
                strSQL.Append(", Auto text null COLLATE NOCASE");
                strSQL.Append(", Seccao text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", AutoFechado integer ");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(", SyncStatus text null COLLATE NOCASE");
                strSQL.Append(", recid text null COLLATE NOCASE");
                strSQL.Append(", RComposicao integer ");

                strSQL.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", OutUniCod text null COLLATE NOCASE");
                strSQL.Append(", OutUniQuant real null ");
                strSQL.Append(", UPCompra real null ");
                strSQL.Append(", UPCusto real null ");
                strSQL.Append(", PVendaDiv real null ");
                strSQL.Append(", ActualizaCustosDiversos integer ");
                strSQL.Append(", PDiversos integer ");
                strSQL.Append(", PRequisitado integer ");
                strSQL.Append(", POutUni integer ");
                strSQL.Append(", Enviado integer ");
                strSQL.Append(", pbase_recid text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", Extra text null COLLATE NOCASE");

                strSQL.Append(", RegistoLocal integer ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)"; cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                strSQL = new StringBuilder();
                // OutUnidades is the last table of this option and has only Codigo and Descricao.
                // No index is created, so codes can repeat.
                strSQL.Append("Create Table OutUnidades (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return string.Format("exp_{0}", sliteEx1.Message);
                }

                
            }

            // This option builds AZ, AAZZ and AAAZZZ. All three have the same two columns and
            // differ only in name. A failure on one leaves the earlier ones in the file and
            // returns exp_.
            if (opcao.Equals("pesq0"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table AZ (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                // Letra is text with NOCASE, so a lookup of 'a' matches a stored 'A'.
                strSQL.Append(", Letra text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table AAZZ (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Letra text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table AAAZZZ (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Letra text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

            }

            // This option builds five two-column Codigo/Descricao tables in order: Grupos,
            // Familias, SubFamilias, Armazens and Localizacao. None of them gets an index, so
            // codes may repeat.
            if (opcao.Equals("pesq1"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Grupos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table Familias (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table SubFamilias (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                // Unlike the Armazens built for recolha_obras_mov_ins_ol, this one has no unique
                // index on Codigo. Duplicate warehouse codes are accepted here.
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Armazens (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table Localizacao (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }


            }

            // TabelaResult is the only table for pesq2. It has both TipoCli and TipoFor plus
            // Grupo, Familia and SubFamilia, so one layout serves rows of either kind.
            if (opcao.Equals("pesq2"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabelaResult (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", DescricaoAgeMar text null COLLATE NOCASE");
                strSQL.Append(", Observa text null COLLATE NOCASE");
                strSQL.Append(", TipoCli text null COLLATE NOCASE");
                strSQL.Append(", TipoFor text null COLLATE NOCASE");
                strSQL.Append(", Contribuinte text null COLLATE NOCASE");
                // Diversos, Movimenta and IvaCaixa are nullable integer flags. Reading code must
                // handle NULL as a separate state from zero.
                strSQL.Append(", Diversos integer null ");
                strSQL.Append(", Movimenta integer null ");
                //-- colocado em todas as tabelas de apoio nas consultas
                strSQL.Append(", IvaCaixa integer null ");

                strSQL.Append(", Grupo text null COLLATE NOCASE");
                strSQL.Append(", Familia text null COLLATE NOCASE");
                strSQL.Append(", SubFamilia text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option builds three tables in order: TabTipoMov, DocAbertos and
            // TabTipoMovUtilizador. The same three names are built by recolhadevguiafor, but that
            // option's DocAbertos has Fornece where this one has Cliente.
            if (opcao.Equals("recolhadoccli"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabTipoMov (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Modulo text null COLLATE NOCASE");
                // AfectaCli, AfectaFor and AfectaStk are text columns, not integers. Their values
                // are compared as strings that ignore ASCII case.
                strSQL.Append(", AfectaCli text null COLLATE NOCASE");
                strSQL.Append(", AfectaFor text null COLLATE NOCASE");
                strSQL.Append(", AfectaStk text null COLLATE NOCASE");
                strSQL.Append(", GuiaTransp integer null ");
                strSQL.Append(", ControloHash integer null ");
                strSQL.Append(", IvaCaixa integer null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table DocAbertos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Tipo text null COLLATE NOCASE");
                strSQL.Append(", Cliente text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                // The four totals are REAL columns, so amounts are stored as binary floating
                // point, not exact decimals.
                strSQL.Append(", TotalMerc real null ");
                strSQL.Append(", TotalDesc real null ");
                strSQL.Append(", TotalIva real null ");
                strSQL.Append(", TotalDoc real null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // TabTipoMovUtilizador has three text columns (Tipo, Util, Utilizador) and no
                // index. Duplicate pairs are accepted.
                strSQL.Append("Create Table TabTipoMovUtilizador (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Tipo text null COLLATE NOCASE");
                strSQL.Append(", Util text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option creates only Armazens, with an extra Identifica column. That column has
            // no COLLATE clause, so comparisons on it are exact and case-sensitive.
            if (opcao.Equals("importadados"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Armazens (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                // Without a collation, Identifica uses SQLite's BINARY comparison: 'X1' and 'x1'
                // are different values.
                strSQL.Append(", Identifica text null ");

                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

            }

            // Linhas for this option carries Preco, PVPAplicado and three discount columns. The
            // Linhas built for recolhadevguiafor_editar has Quantidade but none of those pricing
            // columns.
            if (opcao.Equals("recolhadoccli_editar"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Linhas (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Identifica text null ");

                // NumRegistoMP is a plain nullable integer with no foreign-key clause. SQLite does
                // not check that it points to any existing row.
                strSQL.Append(", NumRegistoMP integer null ");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", IvaTabela text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxa real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", PVPAplicado text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option builds three tables in order: Armazens, ParamGeral and TabTipoMov. The
            // ParamGeral here holds the default warehouse and quantity plus the Para flags.
            if (opcao.Equals("recolhadoccli_ins_0"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Armazens (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table ParamGeral (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", ZerarProduto integer");
                strSQL.Append(", CasaDec integer");
                strSQL.Append(", CasaDecPreco integer");
                strSQL.Append(", CasaDecQuant integer");
                strSQL.Append(", NomeEmpresa text null COLLATE NOCASE");
                strSQL.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
                strSQL.Append(", NomeEstacao text null COLLATE NOCASE");
                strSQL.Append(", NomeSexo text null COLLATE NOCASE");
                strSQL.Append(", NomeReferencia text null COLLATE NOCASE");
                strSQL.Append(", NomeModelo text null COLLATE NOCASE");
                strSQL.Append(", NomeCor text null COLLATE NOCASE");
                strSQL.Append(", NomeTamanho text null COLLATE NOCASE");
                strSQL.Append(", NomeComprimento text null COLLATE NOCASE");
                strSQL.Append(", ArmazemDef text null COLLATE NOCASE");
                // QuantDef is REAL, so a default quantity such as 1 reads back as 1.0.
                strSQL.Append(", QuantDef real null ");
                strSQL.Append(", AltArmazem integer");
                strSQL.Append(", ParaQuant integer");
                strSQL.Append(", ParaPreco integer");
                strSQL.Append(", ParaDesc1 integer");
                strSQL.Append(", ParaDesc2 integer");
                strSQL.Append(", ParaDesc3 integer");
                strSQL.Append(", ParaObsLin integer");
                // Campo que define se o preco e desconto do produto sao alterados a cada artigo de acordo com a tabela
                strSQL.Append(", PermiteDefPrecoDescCliPro integer");


                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // This TabTipoMov matches the layout built for recolhadoccli and the
                // recolhadevguia options, so code reading it can use the same column list for all
                // four.
                strSQL.Append("Create Table TabTipoMov (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Modulo text null COLLATE NOCASE");
                strSQL.Append(", AfectaCli text null COLLATE NOCASE");
                strSQL.Append(", AfectaFor text null COLLATE NOCASE");
                strSQL.Append(", AfectaStk text null COLLATE NOCASE");
                strSQL.Append(", GuiaTransp integer null ");
                strSQL.Append(", ControloHash integer null ");
                //-- colocado em todas as tabelas de apoio nas consultas
                strSQL.Append(", IvaCaixa integer null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option mixes tables defined here (Produto, RegistoLancado, OutUnidades,
            // ClienteProdutoValores) with two copied from SQL Server (TabDescProQuant and
            // Clientes). The copies run in that order between OutUnidades and
            // ClienteProdutoValores.
            if (opcao.Equals("recolhadoccli_ins_1"))
            {
                strSQL = new StringBuilder();
                // Produto (singular) is a wide per-line product snapshot. It includes prices 1 to
                // 7, discount limits, promotion markers, stock control, IRS and medication flags.
                strSQL.Append("Create Table Produto (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaVenda real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", TipoProduto text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Existencia real null ");
                strSQL.Append(", PrecoVenda real null ");
                strSQL.Append(", PrecoVendaSemIva real null ");
                strSQL.Append(", PrecoVenda1 real null ");
                strSQL.Append(", PrecoVenda2 real null ");
                strSQL.Append(", PrecoVenda3 real null ");
                strSQL.Append(", PrecoVenda4 real null ");
                strSQL.Append(", PrecoVenda5 real null ");
                strSQL.Append(", PrecoVenda6 real null ");
                strSQL.Append(", PrecoVenda7 real null ");
                strSQL.Append(", PrecoLote real null ");
                strSQL.Append(", PrecoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", MaxDesconto1 real null ");
                strSQL.Append(", MaxDesconto2 real null ");
                strSQL.Append(", MaxDesconto3 real null ");
                strSQL.Append(", DescontoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", DescontoPromocaoValor real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", CtrlExistencia integer null ");
                // LoteDataFabrico and LoteDataValidade have no collation, so date text is compared
                // case-sensitively and character by character.
                strSQL.Append(", LoteDataFabrico text null ");
                strSQL.Append(", LoteDataValidade text null ");
                strSQL.Append(", ProdutoDiversos integer null ");
                strSQL.Append(", ProdutoOutUni integer null ");
                strSQL.Append(", OutUniDefault text null COLLATE NOCASE");
                strSQL.Append(", ProdutoServicos integer null ");
                strSQL.Append(", ClienteIRS integer null ");
                strSQL.Append(", ClienteIRSTaxa real null ");
                strSQL.Append(", PrecoCompra real null ");
                strSQL.Append(", PrecoCusto real null ");
                strSQL.Append(", ProdutoComposicao integer null ");
                strSQL.Append(", ProdutoPreco integer null ");
                strSQL.Append(", InibirMensagemAviso integer null ");
                strSQL.Append(", FormulaLote integer null ");
                strSQL.Append(", ControlaDataValidade_Fabrico integer null ");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
                strSQL.Append(", Movimenta integer null ");
                strSQL.Append(", Movimenta_ClienteProdutos integer null ");
                strSQL.Append(", CodBarras_ActivaQuant integer null ");
                strSQL.Append(", CodBarras_Quant real null ");
                strSQL.Append(", Medic integer NULL");
                strSQL.Append(", DispositivoMedic integer NULL");
                strSQL.Append(", DispositivoMedicRepeteSerie integer NULL");
                strSQL.Append(", Medic_AplicaMC integer null");
                strSQL.Append(", Medic_AplicaMCF integer null");
                strSQL.Append(", Medic_Guarda_MCF integer null");
                strSQL.Append(", PrecoVendaArm real NULL");
                strSQL.Append(", PrecoVendaArmPVP real NULL");
                strSQL.Append(", PrecoVendaArmPVPMax real NULL");
                strSQL.Append(", MedicComparticipado text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaCompra real null");
                strSQL.Append(", ProdutoReferencias integer null");
                strSQL.Append(", MultiplosUnidade real null");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // RegistoLancado has no Descricao or Quantidade columns. Its Identifica column has
                // no collation, so it is compared exactly.
                strSQL.Append("Create Table RegistoLancado (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Identifica text null ");

                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaVenda real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", PVPAplicado text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table OutUnidades (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                // Each copied table has its own try, so a failure names only that table's error.
                // This catch takes any Exception, so errors raised while reading the SQL Server
                // layout also come back as exp_ strings and do not propagate.
                try
                {
                    // The returned text is executed exactly as received. The SQLite table's name
                    // and columns are whatever CSQLSQLite builds from connSQL for TabDescProQuant,
                    // and that is the only use of connSQL in this option besides the Clientes
                    // copy.
                    sqlScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabDescProQuant", "", "");
                    cmd.CommandText = sqlScript;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", Ex.Message));
                }

                try
                {
                    // Clientes is copied from SQL Server here. The devolucoesfornecedores_1 option
                    // defines its own Clientes with six columns instead.
                    sqlScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Clientes", "", "");
                    cmd.CommandText = sqlScript;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", Ex.Message));
                }

                strSQL = new StringBuilder();
                // ClienteProdutoValores pairs a Cliente and a Produto with a Condicao, a price and
                // three discounts. It has no index, so several rows may exist for the same pair.
                strSQL.Append("Create Table ClienteProdutoValores (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Cliente text null COLLATE NOCASE");
                strSQL.Append(", Produto text null COLLATE NOCASE");
                strSQL.Append(", Condicao text null COLLATE NOCASE");
                strSQL.Append(", Preco real null");
                strSQL.Append(", Desc1 real null");
                strSQL.Append(", Desc2 real null");
                strSQL.Append(", Desc3 real null");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option builds seven tables in order: Produtos, TabLotes (copied from SQL
            // Server), Clientes, Fornecedores and MovProduto. The unique indexes on Clientes and
            // Fornecedores are created in their own try blocks, and any failure returns exp_.
            if (opcao.Equals("devolucoesfornecedores_1"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Produtos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");

                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                // This Produtos layout carries purchase-side columns (IvaTabCompra, Precario,
                // DescontoCompra1 to 3, ForneceExterno) on top of the sale columns found in
                // Produto. It also adds Medic_Guarda_MC, the PromoCli values and
                // Medic_RetiraIvaCompras.
                strSQL.Append(", IvaTabCompra text null COLLATE NOCASE");
                strSQL.Append(", IvaTabCompraDesc text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", TipoProduto text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Precario text null COLLATE NOCASE");
                strSQL.Append(", DescontoCompra1 real null ");
                strSQL.Append(", DescontoCompra2 real null ");
                strSQL.Append(", DescontoCompra3 real null ");
                strSQL.Append(", ForneceExterno text null COLLATE NOCASE");
                strSQL.Append(", ForneceExternoDescricao text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", PVP real null ");
                strSQL.Append(", PrecoVenda real null ");
                strSQL.Append(", PrecoVendaSemIva real null ");
                strSQL.Append(", PrecoVenda1 real null ");
                strSQL.Append(", PrecoVenda2 real null ");
                strSQL.Append(", PrecoVenda3 real null ");
                strSQL.Append(", PrecoVenda4 real null ");
                strSQL.Append(", PrecoVenda5 real null ");
                strSQL.Append(", PrecoVenda6 real null ");
                strSQL.Append(", PrecoVenda7 real null ");
                strSQL.Append(", PrecoLote real null ");
                strSQL.Append(", PrecoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", MaxDesconto1 real null ");
                strSQL.Append(", MaxDesconto2 real null ");
                strSQL.Append(", MaxDesconto3 real null ");
                strSQL.Append(", DescontoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", DescontoPromocaoValor real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", CtrlExistencia integer null ");
                strSQL.Append(", LoteDataFabrico text null ");
                strSQL.Append(", LoteDataValidade text null ");
                strSQL.Append(", ProdutoDiversos integer null ");
                strSQL.Append(", ProdutoOutUni integer null ");
                strSQL.Append(", OutUniDefault text null COLLATE NOCASE");
                strSQL.Append(", ProdutoServicos integer null ");
                strSQL.Append(", ClienteIRS integer null ");
                strSQL.Append(", ClienteIRSTaxa real null ");
                strSQL.Append(", PrecoCompra real null ");
                strSQL.Append(", PrecoCusto real null ");
                strSQL.Append(", ProdutoComposicao integer null ");
                strSQL.Append(", ProdutoPreco integer null ");
                strSQL.Append(", InibirMensagemAviso integer null ");
                strSQL.Append(", FormulaLote integer null ");
                strSQL.Append(", ControlaDataValidade_Fabrico integer null ");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
                strSQL.Append(", Movimenta integer null ");
                strSQL.Append(", Movimenta_ClienteProdutos integer null ");
                strSQL.Append(", CodBarras_ActivaQuant integer null ");
                strSQL.Append(", CodBarras_Quant real null ");
                strSQL.Append(", Medic integer NULL");
                strSQL.Append(", DispositivoMedic integer NULL");
                strSQL.Append(", DispositivoMedicRepeteSerie integer NULL");
                strSQL.Append(", Medic_AplicaMC integer null");
                strSQL.Append(", Medic_AplicaMCF integer null");
                strSQL.Append(", Medic_Guarda_MC integer null");
                strSQL.Append(", Medic_Guarda_MCF integer null");
                strSQL.Append(", PrecoVendaArm real NULL");
                strSQL.Append(", PrecoVendaArmPVP real NULL");
                strSQL.Append(", PrecoVendaArmPVPMax real NULL");
                strSQL.Append(", MedicComparticipado text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaCompra real null");
                strSQL.Append(", IvaTaxaVenda real null");
                strSQL.Append(", ProdutoReferencias integer null");
                strSQL.Append(", MultiplosUnidade real null");
                //-- Desconto 1 Promocao Cliente
                strSQL.Append(", Desconto1PromoCli real null ");
                strSQL.Append(", Desconto2PromoCli real null ");
                strSQL.Append(", Desconto3PromoCli real null ");
                strSQL.Append(", PrecoPromoCli real null ");
                // Campo que diz se o fornecedor vende medicamentos sem iva e produto associado.
                strSQL.Append(", Medic_RetiraIvaCompras integer null");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                try
                {
                    // Here the catch takes only SQLiteException, unlike the Clientes and
                    // TabDescProQuant copies, which catch Exception. Any other exception type
                    // raised while getting the TabLotes script passes out of the method to the
                    // caller.
                    sqlScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabLotes", "", "");
                    cmd.CommandText = sqlScript;
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {

                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // This Clientes has only code, name and classification columns. Its unique index
                // is created in a separate try block right after.
                strSQL.Append("Create Table Clientes (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Grupo text null COLLATE NOCASE");
                strSQL.Append(", Familia text null COLLATE NOCASE");
                strSQL.Append(", SubFamilia text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                try
                {
                    // Unique on Codigo with NOCASE, so two client codes that differ only in ASCII
                    // letter case cannot both be inserted. If the index fails, the Clientes table
                    // still exists and the exp_ message is returned.
                    cmd.CommandText = "CREATE Unique INDEX Clientes_1 ON Clientes (Codigo)";
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // Fornecedores has the same six columns as Clientes and a matching unique Codigo
                // index.
                strSQL.Append("Create Table Fornecedores (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Grupo text null COLLATE NOCASE");
                strSQL.Append(", Familia text null COLLATE NOCASE");
                strSQL.Append(", SubFamilia text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                try
                {
                    cmd.CommandText = "CREATE Unique INDEX Fornecedores_1 ON Fornecedores (Codigo)";
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // MovProduto has no index. Preco and the three DescontoPer columns are followed by
                // the MC_ values and Preco_Medic, all REAL except MC_Escalao.
                strSQL.Append("Create Table MovProduto (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", AfectaSTK text null COLLATE NOCASE");
                strSQL.Append(", Terceiro text null COLLATE NOCASE");
                strSQL.Append(", Preco real null");
                strSQL.Append(", DescontoPer1 real null");
                strSQL.Append(", DescontoPer2 real null");
                strSQL.Append(", DescontoPer3 real null");
                // Campos de calculo para os medicamentos
                strSQL.Append(", MC_Arm_Perc real null");
                strSQL.Append(", MC_Arm_Valor real null");
                strSQL.Append(", MC_Farm_Perc real null");
                strSQL.Append(", MC_Farm_Valor real null");
                strSQL.Append(", MC_Farm_Fee real null");
                strSQL.Append(", MC_Farm_INF real null");
                strSQL.Append(", MC_PrecoBase real null");
                strSQL.Append(", MC_ValorMargem real null");
                strSQL.Append(", MC_Escalao text null COLLATE NOCASE");
                strSQL.Append(", MC_PVP real null");
                strSQL.Append(", MC_Port1041 real null");
                strSQL.Append(", MC_PVPMax real null");
                strSQL.Append(", MC_PVA real null");
                strSQL.Append(", MC_IvaTaxaCompra real null");
                strSQL.Append(", Preco_Medic real null");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option copies MovTrocas from SQL Server and then builds RespostaMVO. The copy's
            // catch takes only SQLiteException, so other exception types from the script call
            // leave the method.
            if (opcao.Equals("devolucoesfornecedores_2"))
            {
                try
                {
                    sqlScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "MovTrocas", "", "");
                    cmd.CommandText = sqlScript;
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // RespostaMVO stores a Chave and a Msg text and has no index. Several rows may
                // share the same Chave.
                strSQL.Append("Create Table RespostaMVO (");
                strSQL.Append("  NumRegisto integer primary key autoincrement");
                strSQL.Append(", Chave text null COLLATE NOCASE");
                strSQL.Append(", Msg text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option creates one Composicao table. Its layout is not the Composicao from
            // recolha_obras_mov_ins1_ol: it keeps per-component lot, stock and date columns, and
            // Preco is REAL.
            if (opcao.Equals("recolhadoccli_ins_1_composicao"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Composicao (");
                strSQL.Append("  NumRegisto integer primary key autoincrement");
                strSQL.Append(", NumRegistoMP integer null ");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", CtrlLote text null COLLATE NOCASE");
                strSQL.Append(", Existencia real null ");
                // DataFabrico and DataValidade are text with NOCASE, so any date ordering depends
                // on the stored format sorting correctly as characters.
                strSQL.Append(", DataFabrico text null COLLATE NOCASE");
                strSQL.Append(", DataValidade text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // Grelha de pesquisa ligada aos fornecedores.
            strSQL = new StringBuilder();
            // This table and TabMargensEntidade are built for every call that gets past the option
            // blocks, including an opcao that matched no block. For recolhadevguiafor and the two
            // recolhadevguiasfor options, both are created before that option's own tables.
            strSQL.Append("Create Table MVO_TabFornecePro (");
            strSQL.Append("  NumRegisto integer primary key autoincrement");
            strSQL.Append(",Fornecedor text null COLLATE NOCASE ");
            strSQL.Append(",Produto text null COLLATE NOCASE ");
            strSQL.Append(",Grupo text null COLLATE NOCASE ");
            strSQL.Append(",Familia text null COLLATE NOCASE ");
            strSQL.Append(",SubFamilia text null COLLATE NOCASE ");
            strSQL.Append(")");

            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // The unique index covers all five columns under NOCASE, so the same Fornecedor,
                // Produto, Grupo, Familia and SubFamilia tuple cannot be inserted twice. NULLs
                // never match each other here, so ('F1','P1',NULL,NULL,NULL) can be inserted twice
                // without error.
                cmd.CommandText = "CREATE Unique INDEX MVO_TabFornecePro1 ON MVO_TabFornecePro (Fornecedor, Produto, Grupo, Familia, SubFamilia)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sliteEx1)
            {
                cmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();
                return (string.Format("exp_{0}", sliteEx1.Message));
            }

            // Tabela de margens dos medicamentos
            strSQL = new StringBuilder();
            // Unlike the other builders, these fragments put the comma at the end of each column.
            // A new column must end the previous fragment with a comma, and the last column must
            // have none.
            strSQL.Append("CREATE TABLE TabMargensEntidade( ");
            strSQL.Append("NumRegisto integer primary key autoincrement, ");
            strSQL.Append("CliFor text null COLLATE NOCASE, ");
            strSQL.Append("Terceiro text null COLLATE NOCASE, ");
            strSQL.Append("Grupo text null COLLATE NOCASE, ");
            strSQL.Append("Familia text null COLLATE NOCASE, ");
            strSQL.Append("SubFamilia text null COLLATE NOCASE, ");
            strSQL.Append("Escalao text null COLLATE NOCASE, ");
            // LimiteMinimo and LimiteMaximo are nullable REAL values. Any range check against them
            // must treat NULL as its own case.
            strSQL.Append("LimiteMinimo real NULL, ");
            strSQL.Append("LimiteMaximo real NULL, ");
            strSQL.Append("Arm_Perc real NULL, ");
            strSQL.Append("Arm_Valor real NULL, ");
            strSQL.Append("Farm_Perc real NULL, ");
            strSQL.Append("Farm_Valor real NULL, ");
            strSQL.Append("Farm_Fee real NULL, ");
            strSQL.Append("Farm_INF real NULL, ");
            strSQL.Append("Port1041 real NULL, ");
            strSQL.Append("Modo text null COLLATE NOCASE, ");

            // The ModoPVF_ and ModoPVA_ columns close the table. The last one has no trailing
            // comma, which keeps the statement valid.
            strSQL.Append("ModoPVF_AplicaPort1041Fee integer NULL, ");
            strSQL.Append("ModoPVF_PVPMaximoPort1041 real NULL, ");
            strSQL.Append("ModoPVF_MetodoEnquadramento text null COLLATE NOCASE, ");

            strSQL.Append("ModoPVA_INFxPVPsIVA integer NULL ");
            strSQL.Append(") ");

            try
            {
                // A failure here returns exp_ after MVO_TabFornecePro and all of the option's
                // tables were made. For the four options tested below, their tables are never
                // created in that case.
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

            }
            catch (SQLiteException sliteEx1)
            {
                cmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();
                return (string.Format("exp_{0}", sliteEx1.Message));
            }

            // This option builds the same three tables as recolhadoccli. The difference is that
            // DocAbertos has a Fornece column instead of Cliente.
            if (opcao.Equals("recolhadevguiafor"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabTipoMov (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Modulo text null COLLATE NOCASE");
                strSQL.Append(", AfectaCli text null COLLATE NOCASE");
                strSQL.Append(", AfectaFor text null COLLATE NOCASE");
                strSQL.Append(", AfectaStk text null COLLATE NOCASE");
                strSQL.Append(", GuiaTransp integer null ");
                strSQL.Append(", ControloHash integer null ");
                strSQL.Append(", IvaCaixa integer null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table DocAbertos (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Tipo text null COLLATE NOCASE");
                // Fornece replaces the Cliente column of the recolhadoccli DocAbertos, and the
                // other columns match. Code shared between the two options must pick the right
                // column name.
                strSQL.Append(", Fornece text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", TotalMerc real null ");
                strSQL.Append(", TotalDesc real null ");
                strSQL.Append(", TotalIva real null ");
                strSQL.Append(", TotalDoc real null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table TabTipoMovUtilizador (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Tipo text null COLLATE NOCASE");
                strSQL.Append(", Util text null COLLATE NOCASE");
                strSQL.Append(", Utilizador text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option's literal is spelled recolhadevguiasfor, with "guias", while
            // recolhadevguiafor and recolhadevguiafor_editar use "guia". Callers must pass the
            // exact spelling. It builds four tables in order: Armazens, Localizacao, ParamGeral
            // and TabTipoMov.
            if (opcao.Equals("recolhadevguiasfor_ins_0"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Armazens (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table Localizacao (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // This ParamGeral matches the recolhadoccli_ins_0 layout except that it has no
                // PermiteDefPrecoDescCliPro column. Queries naming that column fail against a file
                // built by this option.
                strSQL.Append("Create Table ParamGeral (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", ZerarProduto integer");
                strSQL.Append(", CasaDec integer");
                strSQL.Append(", CasaDecPreco integer");
                strSQL.Append(", CasaDecQuant integer");
                strSQL.Append(", NomeEmpresa text null COLLATE NOCASE");
                strSQL.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
                strSQL.Append(", NomeEstacao text null COLLATE NOCASE");
                strSQL.Append(", NomeSexo text null COLLATE NOCASE");
                strSQL.Append(", NomeReferencia text null COLLATE NOCASE");
                strSQL.Append(", NomeModelo text null COLLATE NOCASE");
                strSQL.Append(", NomeCor text null COLLATE NOCASE");
                strSQL.Append(", NomeTamanho text null COLLATE NOCASE");
                strSQL.Append(", NomeComprimento text null COLLATE NOCASE");
                strSQL.Append(", ArmazemDef text null COLLATE NOCASE");
                strSQL.Append(", QuantDef real null ");
                strSQL.Append(", AltArmazem integer");
                strSQL.Append(", ParaQuant integer");
                strSQL.Append(", ParaPreco integer");
                strSQL.Append(", ParaDesc1 integer");
                strSQL.Append(", ParaDesc2 integer");
                strSQL.Append(", ParaDesc3 integer");
                strSQL.Append(", ParaObsLin integer");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                // Same TabTipoMov columns as in the other three options that build it. It is the
                // last table of this option.
                strSQL.Append("Create Table TabTipoMov (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", Modulo text null COLLATE NOCASE");
                strSQL.Append(", AfectaCli text null COLLATE NOCASE");
                strSQL.Append(", AfectaFor text null COLLATE NOCASE");
                strSQL.Append(", AfectaStk text null COLLATE NOCASE");
                strSQL.Append(", GuiaTransp integer null ");
                strSQL.Append(", ControloHash integer null ");
                strSQL.Append(", IvaCaixa integer null ");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // This option builds Produto, RegistoLancado and OutUnidades with the same column
            // lists as recolhadoccli_ins_1, then copies Fornece from SQL Server. It does not
            // create the TabDescProQuant, Clientes or ClienteProdutoValores tables built by
            // recolhadoccli_ins_1.
            if (opcao.Equals("recolhadevguiasfor_ins_1"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Produto (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaVenda real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", TipoProduto text null COLLATE NOCASE");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Existencia real null ");
                strSQL.Append(", PrecoVenda real null ");
                strSQL.Append(", PrecoVendaSemIva real null ");
                strSQL.Append(", PrecoVenda1 real null ");
                strSQL.Append(", PrecoVenda2 real null ");
                strSQL.Append(", PrecoVenda3 real null ");
                strSQL.Append(", PrecoVenda4 real null ");
                strSQL.Append(", PrecoVenda5 real null ");
                strSQL.Append(", PrecoVenda6 real null ");
                strSQL.Append(", PrecoVenda7 real null ");
                strSQL.Append(", PrecoLote real null ");
                strSQL.Append(", PrecoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", MaxDesconto1 real null ");
                strSQL.Append(", MaxDesconto2 real null ");
                strSQL.Append(", MaxDesconto3 real null ");
                strSQL.Append(", DescontoEmPromocao text null COLLATE NOCASE");
                strSQL.Append(", DescontoPromocaoValor real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", CtrlExistencia integer null ");
                strSQL.Append(", LoteDataFabrico text null ");
                strSQL.Append(", LoteDataValidade text null ");
                strSQL.Append(", ProdutoDiversos integer null ");
                strSQL.Append(", ProdutoOutUni integer null ");
                strSQL.Append(", OutUniDefault text null COLLATE NOCASE");
                strSQL.Append(", ProdutoServicos integer null ");
                strSQL.Append(", ClienteIRS integer null ");
                strSQL.Append(", ClienteIRSTaxa real null ");
                strSQL.Append(", PrecoCompra real null ");
                strSQL.Append(", PrecoCusto real null ");
                strSQL.Append(", ProdutoComposicao integer null ");
                strSQL.Append(", ProdutoPreco integer null ");
                strSQL.Append(", InibirMensagemAviso integer null ");
                strSQL.Append(", FormulaLote integer null ");
                strSQL.Append(", ControlaDataValidade_Fabrico integer null ");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
                strSQL.Append(", Movimenta integer null ");
                strSQL.Append(", Movimenta_ClienteProdutos integer null ");
                strSQL.Append(", CodBarras_ActivaQuant integer null ");
                strSQL.Append(", CodBarras_Quant real null ");
                strSQL.Append(", Medic integer NULL");
                strSQL.Append(", DispositivoMedic integer NULL");
                strSQL.Append(", DispositivoMedicRepeteSerie integer NULL");
                strSQL.Append(", Medic_AplicaMC integer null");
                strSQL.Append(", Medic_AplicaMCF integer null");
                strSQL.Append(", Medic_Guarda_MCF integer null");
                strSQL.Append(", PrecoVendaArm real NULL");
                strSQL.Append(", PrecoVendaArmPVP real NULL");
                strSQL.Append(", PrecoVendaArmPVPMax real NULL");
                strSQL.Append(", MedicComparticipado text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaCompra real null");
                strSQL.Append(", ProdutoReferencias integer null");
                strSQL.Append(", MultiplosUnidade real null");

                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table RegistoLancado (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Identifica text null ");

                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", IvaTabVenda text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxaVenda real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Preco real null ");
                strSQL.Append(", PVPAplicado text null COLLATE NOCASE");
                strSQL.Append(", Desconto1 real null ");
                strSQL.Append(", Desconto2 real null ");
                strSQL.Append(", Desconto3 real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                strSQL = new StringBuilder();
                strSQL.Append("Create Table OutUnidades (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }

                try
                {
                    // Fornece is copied from SQL Server through connSQL. The broad Exception catch
                    // turns any failure in the copy into an exp_ string.
                    sqlScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Fornece", "", "");
                    cmd.CommandText = sqlScript;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", Ex.Message));
                }
            }

            // This Linhas keeps Quantidade but has no Preco, PVPAplicado or discount columns. Code
            // written for the recolhadoccli_editar Linhas cannot read these columns here.
            if (opcao.Equals("recolhadevguiafor_editar"))
            {
                strSQL = new StringBuilder();
                strSQL.Append("Create Table Linhas (");
                strSQL.Append("NumRegisto integer primary key autoincrement");
                strSQL.Append(", Identifica text null ");

                strSQL.Append(", NumRegistoMP integer null ");
                strSQL.Append(", Codigo text null COLLATE NOCASE");
                strSQL.Append(", Descricao text null COLLATE NOCASE");
                strSQL.Append(", IvaTabela text null COLLATE NOCASE");
                strSQL.Append(", IvaTaxa real null ");
                strSQL.Append(", IvaIncluido integer null ");
                strSQL.Append(", Armazem text null COLLATE NOCASE");
                strSQL.Append(", Localizacao text null COLLATE NOCASE");
                strSQL.Append(", Lote text null COLLATE NOCASE");
                strSQL.Append(", Estacao text null COLLATE NOCASE");
                strSQL.Append(", Sexo text null COLLATE NOCASE");
                strSQL.Append(", Referencia text null COLLATE NOCASE");
                strSQL.Append(", Modelo text null COLLATE NOCASE");
                strSQL.Append(", Cor text null COLLATE NOCASE");
                strSQL.Append(", Tamanho text null COLLATE NOCASE");
                strSQL.Append(", Comprimento text null COLLATE NOCASE");
                strSQL.Append(", Fornecedor text null COLLATE NOCASE");
                strSQL.Append(", Quantidade real null ");
                strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
                strSQL.Append(", Vendedor text null COLLATE NOCASE");
                strSQL.Append(", Observacoes text null COLLATE NOCASE");
                strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                strSQL.Append(")");

                try
                {
                    cmd.CommandText = strSQL.ToString();
                    cmd.ExecuteNonQuery();

                }
                catch (SQLiteException sliteEx1)
                {
                    cmd.Dispose();
                    sqliteConn.Close();
                    sqliteConn.Dispose();
                    return (string.Format("exp_{0}", sliteEx1.Message));
                }
            }

            // Success is reached only when every statement that was not ignored has run. The
            // command and connection are released so the file is free for the caller to open with
            // the returned string.
            cmd.Dispose();
            sqliteConn.Close();
            sqliteConn.Dispose();
            // The success value has no exp_ prefix. It is exactly the connection string built from
            // the file path, so the caller can use it directly as a SQLiteConnection connection
            // string.
            return connSQLite;

        }

    }
}
