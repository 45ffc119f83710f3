/*
 * Handles the device's login and licence seat, field checks before a document is saved, running
 * SQL the device sends, and creating customers and postal codes. Each public method passes its
 * database work as a lambda to Executa, ExecutaDS or ExecutaCom, and answers a string, JSON or
 * DataSet, with refusals as "exp_" text. Login reads and updates the shared MainMod.dic_locks, so
 * a device that already holds a seat is refreshed rather than given a second one. Get_SQL_Data_DB3
 * answers a file name before the file exists. Its background worker either moves the finished file
 * to that name or records an error under it in MainMod.preparedb_erros.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;

namespace AndroidImportService
{
    /// <summary>
    /// Login and licence seat, validations, the device's own SQL, and master data (customers).
    /// </summary>
    public partial class CWeFatLine
    {
        #region Login

        /// <summary>
        /// Checks the user and password against Utilizador (the stored password is decrypted the
        /// way the business class does it), then holds the user's lock and licence seat through
        /// CLock (Init_ConfigManual of the licence class, with APP_ID). A device that already holds a seat is
        /// refreshed. Answers the JSON of the user, or "exp_"/"ex1_" refusals.
        /// </summary>
        public string WeFatLine_Login(string pp, string s, string db, string u, string p, string login, string password, string pre_chave_locks,
            string s_l, string u_l, string p_l, string serviceVersion, string device_id, string appversion, string androidversion)
        {
            // These are set inside the lambda only when the credentials match, and they are read
            // after Executa returns.
            string codigo = "";
            string nome = "";
            // A non-empty answer ends the login before any lock or licence seat is touched.
            string erro = Executa(pp, s, db, u, p, conn =>
            {
                // Either the code or the login may identify the user. The Order By puts an exact
                // code match first, so when one user's code equals another user's login, the user
                // with that code is the one checked.
                DataTable dt = LeTabela(conn, null, "Select Codigo, Login, Password from Utilizador with (nolock) Where Codigo=@login or Login=@login Order By Case When Codigo=@login Then 0 Else 1 End",
                    Par("@login", SqlDbType.VarChar, 128, login));
                if (dt.Rows.Count == 0)
                {
                    // Unknown user and wrong password get the same message, so the answer does not
                    // tell which of the two failed.
                    return "exp_Utilizador ou palavra-passe inválidos!";
                }
                string guardada = dt.Rows[0]["Password"].ToString();
                // A blank stored password is not decrypted. It compares as "", so such a user gets
                // in with an empty or null password, since null becomes "" below.
                string decifrada = guardada.Trim().Length == 0 ? "" : new CSSL().Decrypt(guardada, MainMod.assembly);
                if (!decifrada.Equals(password ?? ""))
                {
                    return "exp_Utilizador ou palavra-passe inválidos!";
                }
                codigo = dt.Rows[0]["Codigo"].ToString();
                nome = dt.Rows[0]["Login"].ToString();
                return "";
            });
            if (erro.Length > 0)
            {
                return erro;
            }

            string dataFim = "";
            bool jaexiste = false;
            if (MainMod.dic_locks != null)
            {
                // Every seat lock of this device gets its check-in time set to now. If more than
                // one matches, dataFim ends as the last one's end date.
                foreach (KeyValuePair<string, CLock> item in MainMod.dic_locks)
                {
                    // only a lock that holds the licence seat counts (WeFatLine_Lock_Create's locks hold none)
                    if (item.Value.LIC != null && item.Value.Device_ID.Trim().ToUpper().Equals((device_id ?? "").Trim().ToUpper()))
                    {
                        item.Value.ultimo_Checkin = DateTime.Now;
                        dataFim = item.Value.LIC_DataFim;
                        jaexiste = true;
                    }
                }
            }

            if (!jaexiste)
            {
                // The company is the last four characters of the database name: "GEST0001" gives
                // "0001". A name shorter than four characters is used whole.
                string empresa = db.Length >= 4 ? db.Substring(db.Length - 4) : db;
                CLock lock1 = new CLock(s, db, u, p, codigo, s_l, u_l, p_l, serviceVersion, device_id, appversion, androidversion, nome, empresa);
                // On failure, the licence's own login message is answered. The generic refusal is
                // used only when that message is blank.
                if (!lock1.Lock_Create(pre_chave_locks, true, true))
                {
                    return lock1.m_msg_init_lic_login.Trim().Length > 0 ? lock1.m_msg_init_lic_login : "exp_Não foi possível criar exclusividade!";
                }
                dataFim = lock1.LIC_DataFim;
            }

            Dictionary<string, object> res = new Dictionary<string, object>();
            res["Codigo"] = codigo;
            res["Login"] = nome;
            res["DataFimContrato"] = dataFim;
            // The key is echoed exactly as the device sent it.
            res["Chave"] = pre_chave_locks;
            return ParaJson(res);
        }

        #endregion

        #region Validacoes

        /// <summary>
        /// Runs the business class's checks that the given fields allow, in document order, and
        /// answers the JSON of a Validacoes: Continua 1 when all pass, otherwise Msg of the first
        /// refusal. opcoes_a_validar, when given, is the ";" list of the checks to run (TIPOMOV,
        /// UTILIZADOR, CLIENTE, ARMAZEM, DATA, NUMERO, CONTRIBUINTE, CAE, MOTIVOISE, UNIDADE,
        /// PRECO, LIMITE); empty runs every check whose fields are filled.
        /// </summary>
        public string WeFatLine_Validacoes(string pp, string s, string db, string u, string p, string db3_name, string titulo, string utilizador,
            string tipo, string numero, string armazem, string cliente, string data, string valordoc, string tipodev, string numerodev, string anodev,
            string produto, string quantidade, string preco, string d1, string d2, string d3, string lote, string unidade, string contribuinte, string pais,
            string guia_tipo_t, string guia_numero_t, string guia_ano_t, string opcoes_a_validar, string descfin, string promocaoprecovalor, string cae,
            string motise1, string motise2, string motise3, string motise4, string motise5, string motise6, string fs_tipofatura, string fs_tiporecibo,
            int numregisto, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornece, string numenc)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                // The list is uppercased, stripped of spaces and wrapped in semicolons: "
                // cliente;data" becomes ";CLIENTE;DATA;". The Contains test in corre then matches
                // whole names only.
                string opcoes = string.Format(";{0};", (opcoes_a_validar ?? "").ToUpper().Replace(" ", ""));
                // A null or blank list runs every check whose fields are filled.
                bool todas = (opcoes_a_validar ?? "").Trim().Length == 0;
                Func<string, bool> corre = nome => todas || opcoes.Contains(";" + nome + ";");

                // Each check runs only while msg is still empty, so the order of these lines
                // decides which refusal is reported, and later checks are skipped.
                string msg = "";
                if (msg.Length == 0 && tipo.Trim().Length > 0 && corre("TIPOMOV")) msg = MsgVal(eg.Ver_TipoMovimento(conn, tipo));
                if (msg.Length == 0 && tipo.Trim().Length > 0 && corre("UTILIZADOR")) msg = MsgVal(eg.TipoMov_Utilizador(conn, tipo, utilizador, true));
                if (msg.Length == 0 && tipo.Trim().Length > 0 && cliente.Trim().Length > 0 && corre("CLIENTE")) msg = MsgVal(eg.ValidaTipoCliente(conn, tipo, cliente, false, false));
                // The warehouse check needs both the warehouse and the customer filled; tipo is
                // passed even when blank.
                if (msg.Length == 0 && armazem.Trim().Length > 0 && cliente.Trim().Length > 0 && corre("ARMAZEM")) msg = MsgVal(eg.Valida_Armazem_Cliente(conn, tipo, cliente, armazem));
                if (msg.Length == 0 && data.Trim().Length > 0 && corre("DATA"))
                {
                    // VerDatas answers plain text, not a prefixed message, so a non-blank answer
                    // is turned into "exp_" here. The day-count check for the type runs only after
                    // the dates pass.
                    string r = eg.VerDatas(MainMod.PData(data), armazem, conn);
                    msg = (r ?? "").Trim().Length > 0 ? string.Format("exp_{0}", r) : "";
                    if (msg.Length == 0 && tipo.Trim().Length > 0) msg = MsgVal(eg.Controlo_DiasData(conn, tipo, MainMod.PData(data)));
                }
                if (msg.Length == 0 && numero.Trim().Length > 0 && corre("NUMERO")) msg = MsgVal(eg.ValidaNumeroDoc(numero));
                if (msg.Length == 0 && contribuinte.Trim().Length > 0 && corre("CONTRIBUINTE")) msg = MsgVal(eg.ValidaContribuinte(conn, pais, contribuinte, "C", cliente));
                if (msg.Length == 0 && cae.Trim().Length > 0 && corre("CAE")) msg = MsgVal(eg.ValidaCAE(conn, cae));
                // All six exemption codes go through the same msg guard: blank codes are skipped,
                // and the first refused code stops the rest.
                if (corre("MOTIVOISE"))
                {
                    foreach (string mot in new string[] { motise1, motise2, motise3, motise4, motise5, motise6 })
                    {
                        if (msg.Length == 0 && (mot ?? "").Trim().Length > 0) msg = MsgVal(eg.ValidaCodigoMotivoIse(conn, mot, MainMod.PData(data)));
                    }
                }
                if (msg.Length == 0 && produto.Trim().Length > 0 && unidade.Trim().Length > 0 && corre("UNIDADE"))
                {
                    // The quantity is parsed with drdecimal before the unit decides whether a
                    // non-unit quantity is allowed.
                    if (!eg.ControlaUnidades(conn, unidade, MainMod.drdecimal(quantidade), produto, "", "", false))
                    {
                        msg = "exp_Esta Unidade apenas permite a movimentação de quantidades unitárias.";
                    }
                }
                if (msg.Length == 0 && produto.Trim().Length > 0 && preco.Trim().Length > 0 && corre("PRECO"))
                {
                    // The price is checked together with the three discounts, the type, the
                    // customer and the warehouse.
                    if (!eg.VerificaPrecos_bln(conn, produto, MainMod.drdecimal(preco), MainMod.drdecimal(d1), MainMod.drdecimal(d2), MainMod.drdecimal(d3), tipo, cliente, armazem))
                    {
                        msg = "exp_O preço indicado está abaixo da margem de controlo.";
                    }
                }
                // The credit limit is checked against the whole document value passed by the
                // device.
                if (msg.Length == 0 && cliente.Trim().Length > 0 && valordoc.Trim().Length > 0 && corre("LIMITE")) msg = MsgVal(eg.LimiteDebito_Cliente(conn, cliente, tipo, MainMod.drdecimal(valordoc)));

                Validacoes v = new Validacoes();
                v.Titulo = titulo ?? "";
                if (msg.Length == 0)
                {
                    v.Continua = 1;
                }
                else
                {
                    v.Continua = 0;
                    // Only the "exp_" prefix is stripped: "exp_O preço indicado…" becomes "O preço
                    // indicado…". Any other prefix stays in Msg.
                    v.Msg = msg.StartsWith("exp_") ? msg.Substring(4) : msg;
                }
                return ParaJson(v);
            });
        }

        #endregion

        #region SQL do dispositivo

        /// <summary>First column of the first row of the device's SQL, or null.</summary>
        public object WeFatLine_GetFieldValue(string pp, string s, string db, string u, string p, string SQL)
        {
            return ExecutaCom<object>(pp, s, db, u, p, conn =>
            {
                // DBNull is mapped to null, so an empty field and no row reach the device the same
                // way.
                object o = LeValor(conn, null, SQL);
                return o == DBNull.Value ? null : o;
            }, msg => null, ex => string.Format("exp_{0}", ex.Message));
        }

        /// <summary>The result tables of the device's SQL batch, or a DataSet with table "Erro".</summary>
        public DataSet Get_SQL_Data_XML(string pp, string s, string db, string u, string p, string sql_cmds)
        {
            // The result tables take their names from "Table".
            return ExecutaDS(pp, s, db, u, p, conn => LeDataSet(conn, sql_cmds, "Table"));
        }

        /// <summary>
        /// Writes the result tables of the device's SQL batch into a new SQLite file of the server
        /// folder, in the background, as the other exports do: the file is built as
        /// "&lt;prefix&gt;_&lt;stamp&gt;.db3___", renamed without the last three characters when full, and
        /// that final name is answered at once; an error goes to MainMod.preparedb_erros under it.
        /// </summary>
        public string Get_SQL_Data_DB3(string pp, string s, string db, string u, string p, string db3_prefix, string sql_cmds)
        {
            if (!PassaPP(pp))
            {
                return "exp_invalid";
            }

            // The name joins the prefix, a timestamp to the millisecond and six hex characters of
            // a new Guid. Two requests in the same millisecond therefore still get different
            // files.
            string nome = string.Format("{0}_{1}_{2}.db3___", db3_prefix, DateTime.Now.ToString("yyyyMMddHHmmssfff"), Guid.NewGuid().ToString("N").Substring(0, 6));
            // A name that FicheiroNaPasta refuses comes back as null and is answered as invalid.
            string ficheiro = FicheiroNaPasta(nome);
            if (ficheiro == null)
            {
                return "exp_Nome de ficheiro inválido!";
            }

            // Everything the worker needs is copied into args, because the worker runs after this
            // method has returned.
            bgwArgs_WeFatLine_CriaDB args = new bgwArgs_WeFatLine_CriaDB();
            args.pp = pp;
            args.s = s;
            args.db = db;
            args.u = u;
            args.p = p;
            args.db3_prefix = db3_prefix;
            args.db3_filename = ficheiro;
            args.sql_cmds = sql_cmds;

            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler(this.bgwLoadDB_DoWork_WeFatLine_SQL);
            // The worker is started without waiting. The device only learns the outcome from the
            // final file appearing or from an error recorded under its name.
            bgw.RunWorkerAsync(args);

            // The trailing "___" is dropped, so the device gets the ".db3" name, which exists only
            // once the worker has moved the file.
            return ficheiro.Substring(0, ficheiro.Length - 3);
        }

        private void bgwLoadDB_DoWork_WeFatLine_SQL(object sender, DoWorkEventArgs e)
        {
            bgwArgs_WeFatLine_CriaDB arg = (bgwArgs_WeFatLine_CriaDB)e.Argument;
            // This is the same trimming as the name answered to the device, so an error is filed
            // under exactly that name.
            string finalName = arg.db3_filename.Substring(0, arg.db3_filename.Length - 3);
            // The pp in arg is not used here; the worker passes PP_LEITURA.
            string erro = Executa(PP_LEITURA, arg.s, arg.db, arg.u, arg.p, conn =>
            {
                // SQLite refuses a table named Table (a keyword): the result tables are Tabela, Tabela1, ...
                DataSet ds = LeDataSet(conn, arg.sql_cmds, "Tabela");
                // The file is created and filled under the temporary name. The move comes last, so
                // the final name never shows a half-written file.
                SQLiteConnection.CreateFile(arg.db3_filename);
                CSQLSQLite.ConvertDataSetToSQLite(ds, arg.db3_filename);
                File.Move(arg.db3_filename, finalName);
                return "";
            });
            if (erro.Length > 0)
            {
                // The error is kept under the final name, the one the device was given.
                MainMod.AddPrepDbError(finalName, erro);
            }
        }

        #endregion

        #region Clientes

        /// <summary>
        /// Creates a customer from the SQLite file the device sent to the server folder (table
        /// Clientes, first row). "CF" makes a final consumer; any other codigo a normal customer.
        /// modo "BL" refuses a taxpayer number that another customer already has, "BP" allows it.
        /// The new row starts as a copy of the template customer (cliTemplate) when given, takes
        /// the next free code, and then every column the device sent that Clientes has. Answers
        /// the new code or "exp_".
        /// </summary>
        public string WeFatLine_CriaCli(int pp, string sqlServer, string dbName, string uid, string pwd, string utilizador, string filename,
            string codigo, string modo, string cliTemplate)
        {
            if (!PassaPP(pp))
            {
                return "exp_invalid";
            }

            // The file name is resolved inside the server folder. A refused name and a missing
            // file give the same answer.
            string ficheiro = FicheiroNaPasta(filename);
            if (ficheiro == null || !File.Exists(ficheiro))
            {
                return "exp_Ficheiro inexistente!";
            }

            // The whole Clientes table of the device file is read, but only its first row is used.
            DataTable dtDev = new DataTable();
            try
            {
                using (SQLiteConnection lite = new SQLiteConnection(string.Format("Data Source={0};Version=3;", ficheiro)))
                {
                    lite.Open();
                    SQLiteDataAdapter lda = new SQLiteDataAdapter("Select * from Clientes", lite);
                    lda.Fill(dtDev);
                    lda.Dispose();
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            if (dtDev.Rows.Count == 0)
            {
                return "exp_Sem dados do cliente!";
            }
            DataRow rDev = dtDev.Rows[0];

            // PP_LEITURA is passed because pp was already checked at the start of this method.
            return Executa(PP_LEITURA, sqlServer, dbName, uid, pwd, utilizador, (conn, eg) =>
            {
                // A device table without a Contribuinte column counts as having no taxpayer
                // number, which skips the duplicate check.
                string contribuinte = dtDev.Columns.Contains("Contribuinte") ? rDev["Contribuinte"].ToString().Trim() : "";
                bool consumidorFinal = (codigo ?? "").Trim().ToUpper().Equals("CF");
                // Only modo "BL" refuses a duplicate taxpayer number; any other modo, empty
                // included, lets it through. A final consumer and a blank number are never
                // checked.
                if (!consumidorFinal && contribuinte.Length > 0 && (modo ?? "").Trim().ToUpper().Equals("BL"))
                {
                    object ja = LeValor(conn, null, "Select Top 1 Codigo from Clientes with (nolock) Where Contribuinte=@contribuinte",
                        Par("@contribuinte", SqlDbType.VarChar, 15, contribuinte));
                    if (ja != null && ja != DBNull.Value)
                    {
                        return string.Format("exp_Já existe o cliente {0} com o contribuinte {1}!", ja, contribuinte);
                    }
                }

                // Column names are lowercased so that device columns match regardless of case.
                DataTable dtCols = LeTabela(conn, null, "Select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS Where TABLE_NAME='Clientes'");
                List<string> colunas = new List<string>();
                foreach (DataRow rc in dtCols.Rows)
                {
                    colunas.Add(rc[0].ToString().ToLower());
                }

                // Taking the next code, copying or inserting the row, and the update all run on
                // the one transaction, which is committed at the end of the lambda.
                return EmTransacao(conn, trans =>
                {
                    // The next free code is taken inside the transaction, before the row that uses
                    // it is written.
                    string novo = eg.GetProximoCodigo(conn, "Clientes", "Codigo", "", trans);

                    // -1 marks "no row yet" until the template copy or the plain insert gives a
                    // NumRegisto.
                    int numReg = -1;
                    if ((cliTemplate ?? "").Trim().Length > 0)
                    {
                        // When the template code is not found, or DuplicateRecord answers 0 or
                        // less, numReg stays at or below 0 and a plain row is inserted instead.
                        object nrTemplate = LeValor(conn, trans, "Select NumRegisto from Clientes Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 10, cliTemplate));
                        if (nrTemplate != null && nrTemplate != DBNull.Value)
                        {
                            SqlCommand cmdDup = Comando(conn, trans, "");
                            numReg = FenraTroGest.DuplicateRecord(cmdDup, Convert.ToInt64(nrTemplate), "Clientes", "");
                            cmdDup.Dispose();
                        }
                    }
                    if (numReg <= 0)
                    {
                        // Output Inserted.NumRegisto answers the new row's number in the same
                        // statement as the insert.
                        object nr = LeValor(conn, trans, "Insert Into Clientes (Codigo) Output Inserted.NumRegisto Values (@codigo)", Par("@codigo", SqlDbType.VarChar, 10, novo));
                        numReg = MainMod.drint(nr);
                    }

                    SqlCommand cmd = Comando(conn, trans, "");
                    List<string> sets = new List<string>();
                    // Codigo is always set to the new code, replacing the code copied from the
                    // template.
                    sets.Add("[Codigo]=@p_codigo");
                    cmd.Parameters.Add("@p_codigo", SqlDbType.VarChar, 10).Value = novo;
                    int i = 0;
                    foreach (DataColumn dc in dtDev.Columns)
                    {
                        string nomeCol = dc.ColumnName;
                        // The device's codigo and numregisto are ignored, as is any column that
                        // Clientes lacks: a device column "Notas" is dropped if Clientes has no
                        // Notas.
                        if (nomeCol.ToLower().Equals("codigo") || nomeCol.ToLower().Equals("numregisto") || !colunas.Contains(nomeCol.ToLower()))
                        {
                            continue;
                        }
                        // Parameters are numbered only over the kept columns: @p0, @p1, and so on.
                        string par = string.Format("@p{0}", i++);
                        // The column name is bracketed with any "]" doubled, so it is always read
                        // as one identifier.
                        sets.Add(string.Format("[{0}]={1}", nomeCol.Replace("]", "]]"), par));
                        cmd.Parameters.AddWithValue(par, rDev[dc] ?? DBNull.Value);
                    }
                    // All the kept columns are written by one Update on the row found by
                    // NumRegisto, whether it came from the copy or the insert.
                    cmd.CommandText = string.Format("Update Clientes Set {0} Where NumRegisto=@p_numreg", string.Join(", ", sets.ToArray()));
                    cmd.Parameters.Add("@p_numreg", SqlDbType.Int).Value = numReg;
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();

                    trans.Commit();
                    return novo;
                });
            });
        }

        /// <summary>
        /// Checks the postal code with MainMod.ValidaCodPost43 and creates it in the ERP's postal codes
        /// (TabPostal) when it is not there yet; answers its row in table "CodPostal" (Codigo,
        /// Descricao, Rua, Distrito).
        /// </summary>
        public DataSet WeFatLine_CriaCodPostal(string pp, string s, string db, string u, string p, string utilizador, string codigo, string descricao, string rua, string distrito)
        {
            if (!PassaPP(pp))
            {
                return DataSetErro("exp_invalid");
            }
            // The code is normalised by ValidaCodPost43, and a blank result is refused before any
            // database work.
            string cod = MainMod.ValidaCodPost43(codigo ?? "");
            if (cod.Trim().Length == 0)
            {
                return DataSetErro("exp_Código postal inválido!");
            }
            return ExecutaDS(pp, s, db, u, p, conn =>
            {
                // The insert happens only when the code is absent. An existing row keeps its
                // description, street and district even when the device sent others.
                ExecutaSQL(conn, null, "If Not Exists (Select Codigo from TabPostal Where Codigo=@codigo) " +
                    "Insert Into TabPostal (Codigo, Descricao, Rua, Distrito, DataSys, Utilizador) Values (@codigo, @descricao, @rua, @distrito, getdate(), @utilizador)",
                    Par("@codigo", SqlDbType.VarChar, 15, cod), Par("@descricao", SqlDbType.VarChar, 50, descricao), Par("@rua", SqlDbType.VarChar, 50, rua),
                    Par("@distrito", SqlDbType.VarChar, 50, distrito), Par("@utilizador", SqlDbType.VarChar, 2, utilizador));
                // The row is read back whether it was just inserted or already there, so the
                // answer always reflects the stored values.
                DataTable dt = LeTabela(conn, null, "Select Codigo, Descricao, Rua, Distrito from TabPostal with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 15, cod));
                dt.TableName = "CodPostal";
                DataSet ds = new DataSet("WeFatLine");
                ds.Tables.Add(dt);
                return ds;
            });
        }

        /// <summary>
        /// State of the walk-in customer (ParamGeral.CliDiversos): its code and name, and how many
        /// open lines this user has on it. Answers JSON.
        /// </summary>
        public string WeFatLine_GetEstadoCliDiv(string pp, string s, string db, string u, string p, string utilizador)
        {
            return Executa(pp, s, db, u, p, conn =>
            {
                // Convert.ToString turns a missing row or a NULL into "", and the queries below
                // then run with an empty code.
                string cliDiv = Convert.ToString(LeValor(conn, null, "Select Top 1 CliDiversos from ParamGeral with (nolock)"));
                DataTable dt = LeTabela(conn, null, "Select Codigo, Descricao from Clientes with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 10, cliDiv));
                // This counts the open customer lines (Fechado 'N') that this user has on the
                // walk-in customer.
                int linhas = MainMod.drint(LeValor(conn, null, "Select Count(*) from MovProduto with (nolock) Where Terceiro=@cliente and CliFor='C' and Utilizador=@util and Fechado='N'",
                    Par("@cliente", SqlDbType.VarChar, 10, cliDiv), Par("@util", SqlDbType.VarChar, 2, utilizador)));
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["Codigo"] = cliDiv;
                // Descricao is "" when the walk-in code has no customer row.
                res["Descricao"] = dt.Rows.Count > 0 ? dt.Rows[0]["Descricao"].ToString() : "";
                res["LinhasAbertas"] = linhas;
                return ParaJson(res);
            });
        }

        #endregion
    }
}
