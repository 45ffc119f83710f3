/*
 * Checks a caller code and the licence of the matching application, resolves the SQL Server
 * credentials, and then pushes the pending records of one SQLite file from a device into the
 * company's SQL Server database in two phases. The first phase updates both schemas outside any
 * transaction. Then, under one SQLite and one SQL Server transaction, it creates missing products
 * from templates and copies orders, their lines and their taxes into climovenc, clilinenc and the
 * MovProcessos tables. Each order is tagged in ChavesAWVendedor with a per-run GUID, so that
 * FenraTroGest.GeraHashElsif_AntesWeFatLine is called only for this run's documents. The second
 * phase uses the same open transactions to copy competitor prices, visits and receipts, skipping
 * rows already on the server, and then commits both sides. A second SqlConnection with no
 * transaction carries the duplicate checks and the next-number call, because every command on the
 * main connection must join its transaction once it begins.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;

namespace AndroidImportService
{
	public partial class cWEncoMovel
	{
		/// <summary>
		/// Moves one device's SQLite file into the SQL Server company database. Returns "0" on
		/// success, or "exp_" followed by a message on any rejection or error. The device file is
		/// deleted only if the whole run succeeds.
		/// </summary>
		public string WEncoMovel_DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p,
			int DiasHistObjectivos, string db_filename, string licSrv, string licUid, string licPwd, string assembly)
		{
			#region

			// Only the second-phase catch changes resposta. Every earlier rejection or error
			// returns its own string directly and never reaches the cleanup at the end, so this
			// variable matters only for runs that get past the first phase.
			string resposta = "0";
			// The licence connection falls back to the caller's s, u and p. These defaults run
			// before the blank-database branch below replaces those variables. So when db or u is
			// blank, a null licSrv becomes the welranorservers key that was passed in s, not the
			// resolved server name.
			if (licSrv == null)
				licSrv = s;
			if (licUid == null)
				licUid = u;
			if (licPwd == null)
				licPwd = p;

			WelraNorServer server;

			// A zero pp is refused before any licence or database work. Any other value that is
			// not one of the two codes tested below passes this check. It is then rejected a few
			// lines later with "exp_Aplicação não suportada!".
			if (pp == 0)
				return "exp_Não Autorizado";

			// VALIDAR DB E USERNAME
			if (db.Trim().Length == 0 || u.Trim().Length == 0)
			{
				// With a blank database or user, s is first used as the key into welranorservers
				// and only then replaced by the real server name, so this order must stay.
				server = MainMod.welranorservers[s];
				s = server.Server;
				// The database name is "EuroGest" followed by the server entry's CodEmpresa. For
				// example, a CodEmpresa of "01" gives "EuroGest01". Login and password also come
				// from the same entry, replacing whatever the caller passed.
				db = "EuroGest" + server.CodEmpresa;
				u = server.Login;
				p = server.Pwd;
				// Only the Pwd read from the server entry goes through MainMod.DecryptData, with
				// MainMod.P as the second argument. A p passed in by the caller, in the non-blank
				// case, reaches the connection string as given.
				p = MainMod.DecryptData(p, MainMod.P.ToString());
			}

			// TESTAR O CONTRATO

			FenraTroLic lic;
			LicencasMan.Licenca_File licFile;
			LicencasMan.Aplicacao app;
			try
			{
				// The licence is read with licSrv, licUid and licPwd, which may have been
				// defaulted above, not with the resolved company server, so licence data and
				// company data can come from different servers. Any exception from the lookup,
				// including a failed connection, becomes "exp_" plus its message.
				lic = new FenraTroLic();
				licFile = lic.LicInfo(154826, licSrv, licUid, licPwd);
				app = null;

				// Only these two pp codes map to an application code in the licence. Any other
				// value leaves app null and falls into the unsupported-application return below.
				if (pp == 451263)
					app = licFile.Lic.GetAplicacao("WEC543");
				else if (pp == 784512)
					app = licFile.Lic.GetAplicacao("ENC123");

				if (app != null)
				{
					// The contract end is compared with today's date formatted as yyyy-MM-dd. When
					// both sides use that layout, string order matches calendar order. An end date
					// earlier than today is rejected, and an end date equal to today still passes
					// because CompareTo returns 0.
					if (app.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
					{
						return "exp_Contrato Expirado a " + app.DataFimContrato;
					}
				}
				else
				{
					return "exp_Aplicação não suportada!";
				}
			}
			catch (Exception ex)
			{
				return "exp_" + ex.Message;
			}

			// The path joins the server base folder and the file name supplied by the caller.
			// FicheiroDentroDaPasta checks it before anything opens the file. A name such as
			// "..\x.db", which resolves outside the base folder, ends the call with "exp_Ficheiro
			// inválido" and no connection is created.
			string db_file = MainMod.GetServerBasePath() + "\\" +
				db_filename;
			if (!FicheiroDentroDaPasta(MainMod.GetServerBasePath(), db_file))
				return "exp_Ficheiro inválido";
			// MainMod.LimpaPlicasInSQLiteDB runs on the validated file before the SQLite
			// connection below is created.
			MainMod.LimpaPlicasInSQLiteDB(db_file, "", "");

			// PREPARAR AS CONEXOES
			SqlConnection conSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
			SqlConnection conSQLAux = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

			SQLiteConnection conSQLite = new SQLiteConnection(MainMod.ConnStrDB(db_file));

			DateTime SyncTimeBegin = DateTime.Now;

			#endregion

			// Organizar
			if (pp == 451263 || pp == 784512)
			{
				#region

				// All three connections open outside any try. A failure to reach either server or
				// to open the file throws out of the method instead of producing an "exp_" reply.
				conSQL.Open();
				conSQLite.Open();
				conSQLAux.Open();

				string txtArmazem = "", txtVersao = "", txtComando = "", txtSqlVersao = "", txtSqlComando = "";

				SQLiteCommand cmdSQLite = new SQLiteCommand();
				// Only the first Config row is read. Its Comando is split on ';' and the first
				// piece is taken as the device's version, so "7;abc" gives txtVersao "7". An empty
				// Config table or a blank Comando leaves txtVersao empty.
				cmdSQLite.CommandText = "Select * from Config";
				cmdSQLite.Connection = conSQLite;
				SQLiteDataReader drSQLite = cmdSQLite.ExecuteReader();

				if (drSQLite.Read())
				{
					txtArmazem = drSQLite["armazem"].ToString();
					txtComando = drSQLite["Comando"].ToString();
					if (txtComando.Trim().Length != 0)
					{
						string[] sp;
						sp = txtComando.Split(new char[] { ';' });
						txtVersao = sp[0];
					}
				}

				drSQLite.Close();
				drSQLite.Dispose();
				cmdSQLite.Dispose();

				// GARANTIR AS COISAS DA NOVA ESTRUTURA

				// GARANTIR COLUNA PARACRIAR NOS PRODUTOS
				SQLiteCommand cmdSQLite1 = new SQLiteCommand();
				cmdSQLite1.Connection = conSQLite;
				// SQLite rejects ADD for a column that already exists. The exception is swallowed
				// so the step can repeat on files that already have ParaCriar. Like the other
				// schema steps, this runs before transSQLite begins, so it stays in the file even
				// if the import later rolls back.
				cmdSQLite1.CommandText = "Alter table Produtos add ParaCriar integer null";
				try
				{
					cmdSQLite1.ExecuteNonQuery();
				}
				catch (Exception ex)
				{ }

				// Rows without a value get ParaCriar 0 instead of null. Only rows the device
				// explicitly marked with 1 are then picked up by the product creation step.
				cmdSQLite1.CommandText = "Update Produtos set ParaCriar=0 Where ParaCriar is null";
				try
				{
					cmdSQLite1.ExecuteNonQuery();
				}
				catch (Exception ex)
				{ }
				cmdSQLite1.Dispose();

				// GARANTIR TABELAS E COLUNAS NO SQLSERVER
				StringBuilder sb;

				sb = new StringBuilder();
				// Creates PDA_ProdutosEnviar on SQL Server. Where the table already exists the
				// CREATE fails and the error is ignored. The same applies to the primary key and
				// Vendedor column steps that follow. Each step is tried on every run, so an older
				// database gains whatever it lacks.
				sb.AppendLine("Create Table PDA_ProdutosEnviar (");
				sb.AppendLine("NumRegisto numeric (18,0) identity (1,1),");
				sb.AppendLine("Vendedor varchar (2) null ,");
				sb.AppendLine("Codigo varchar(15) null, ");
				sb.AppendLine("Descricao varchar(50) null,");
				sb.AppendLine("Situacao varchar(1) null,");
				sb.AppendLine("Grupo varchar(35) null,");
				sb.AppendLine("Familia varchar(35) null,");
				sb.AppendLine("SubFamilia varchar(35) null,");
				sb.AppendLine("Unidade varchar(3) null,");
				sb.AppendLine("IvaIncluido varchar(1) null,");
				sb.AppendLine("TaxaIva money null,");
				sb.AppendLine("PrecoVenda1 money null,");
				sb.AppendLine("PrecoVenda2 money null,");
				sb.AppendLine("PrecoVenda3 money null,");
				sb.AppendLine("PrecoVenda4 money null,");
				sb.AppendLine("PrecoVenda5 money null,");
				sb.AppendLine("PrecoVenda6 money null,");
				sb.AppendLine("PrecoVenda7 money null,");
				sb.AppendLine("UltPrecoCompra money null,");
				sb.AppendLine("UltPrecoCusto money null,");
				sb.AppendLine("PrecoMedioCusto money null,");
				sb.AppendLine("Desconto1 money null,");
				sb.AppendLine("Desconto2 money null,");
				sb.AppendLine("Desconto3 money null,");
				sb.AppendLine("Lote varchar(1) null,");
				sb.AppendLine("QtyConverteEtiquetas money null,");
				sb.AppendLine("Existencia money null,");
				sb.AppendLine("ValorImposto money null,");
				sb.AppendLine("ParaCriar smallint null,");
				sb.AppendLine("DataSys datetime null,");
				sb.AppendLine("Utilizador varchar (128) null)");

				// cmdSQL runs on conSQL with no Transaction set, because no transaction has begun
				// yet. Each statement commits on its own.
				SqlCommand cmdSQL = new SqlCommand();
				cmdSQL.Connection = conSQL;
				cmdSQL.CommandText = sb.ToString();

				try
				{
					cmdSQL.ExecuteNonQuery();
				}
				catch (Exception ex)
				{ }

				sb = new StringBuilder();
				sb.AppendLine("Alter Table PDA_ProdutosEnviar ");
				// Adding a primary key to a table that already has one fails and is ignored. This
				// statement therefore takes effect only on a table created without one.
				sb.AppendLine("add constraint PK_PDA_ProdutosEnviar primary key clustered (NumRegisto) ");

				cmdSQL.CommandText = sb.ToString();
				try
				{
					cmdSQL.ExecuteNonQuery();
				}
				catch (Exception ex)
				{ }

				sb = new StringBuilder();
				// Adds Vendedor to a PDA_ProdutosEnviar created without that column. When the
				// column exists, the error is swallowed.
				sb.AppendLine("Alter Table PDA_ProdutosEnviar add Vendedor varchar (2) null");

				cmdSQL.CommandText = sb.ToString();
				try
				{
					cmdSQL.ExecuteNonQuery();
				}
				catch (Exception ex)
				{ }
				cmdSQL.Dispose();


				SqlCommand cmdSQLVersao = new SqlCommand();
				cmdSQLVersao.Connection = conSQL;
				// These PDA_Servico steps also run before any transaction starts. Their changes
				// are committed at once and are not undone if the import later rolls back.
				cmdSQLVersao.CommandText = "Select Comando from PDA_Servico";
				SqlDataReader drSQLVersao = cmdSQLVersao.ExecuteReader();
				// Only the first PDA_Servico row counts. Its Comando is split on ';' the same way
				// as the device's, giving txtSqlVersao.
				if (drSQLVersao.Read())
				{
					txtSqlComando = drSQLVersao["Comando"].ToString();
					if (txtSqlComando.Trim().Length != 0)
					{
						string[] sp;
						sp = txtSqlComando.Split(new char[] { ';' });
						txtSqlVersao = sp[0];
					}
				}
				drSQLVersao.Close();
				drSQLVersao.Dispose();
				// The versions are compared as strings, not as numbers. With device "5" and server
				// "4", "5" sorts after "4", so the server row is replaced by the device's full
				// Comando. Equal versions, or a device version that sorts lower, leave PDA_Servico
				// as it is.
				if (txtVersao.CompareTo(txtSqlVersao) > 0)
				{
					if (txtComando.Trim().Length != 0)
					{
						// The whole table is cleared and a single row is inserted, so PDA_Servico
						// holds one row after a replacement.
						cmdSQLVersao.CommandText = "Delete from PDA_Servico";
						cmdSQLVersao.ExecuteNonQuery();
						// The new Comando goes in as a Text parameter rather than being spliced
						// into the SQL. Semicolons and quotes inside it therefore need no
						// escaping.
						cmdSQLVersao.Parameters.Add("@Comando", SqlDbType.Text).Value = txtComando;
						cmdSQLVersao.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
						cmdSQLVersao.ExecuteNonQuery();
					}
				}
				cmdSQLVersao.Dispose();

				// GARANTIR COLUNAS NECESSARIAS EM ENCOMENDAS
				SQLiteCommand cmdSQLiteEncLin = new SQLiteCommand();
				cmdSQLiteEncLin.Connection = conSQLite;


				// MovEnc gains VAT slots 5 and 6 because the MovProcessos insert later reads
				// Valor5 through TabIva6MotivoIse from a Select * of MovEnc. Without these
				// columns, those lookups by name would throw. Each statement goes through
				// ExecSQLiteStatement_NoError, so an existing column does not stop the run.
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column Valor5 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column Desconto5 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column ValIva5 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TaxIva5 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TabIva5 text null COLLATE NOCASE");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TabIva5MotivoIse text null COLLATE NOCASE");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column Valor6 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column Desconto6 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column ValIva6 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TaxIva6 real null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TabIva6 text null COLLATE NOCASE");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Alter Table MovEnc Add Column TabIva6MotivoIse text null COLLATE NOCASE");

				// Nulls in the new columns become 0 or empty strings. Rows written before the
				// columns existed then carry values instead of DBNull into the money and varchar
				// parameters of MovProcessos.
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set Valor5=0 Where Valor5 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set Desconto5=0 Where Desconto5 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set ValIva5=0 Where ValIva5 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TaxIva5=0 Where TaxIva5 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TabIva5='' Where TabIva5 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TabIva5MotivoIse='' Where TabIva5MotivoIse is Null");

				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set Valor6=0 Where Valor6 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set Desconto6=0 Where Desconto6 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set ValIva6=0 Where ValIva6 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TaxIva6=0 Where TaxIva6 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TabIva6='' Where TabIva6 is Null");
				MainMod.ExecSQLiteStatement_NoError(cmdSQLiteEncLin, "Update MovEnc Set TabIva6MotivoIse='' Where TabIva6MotivoIse is Null");


				cmdSQLiteEncLin.Dispose();

				// garantir chaves para encomendas
				// garantir chaves de lançamentos
				VerificaRegistosIntegrar(conSQL, conSQLite);

				FenraTroGest.CriaTabelaChavesAWVendedores(conSQL);

				// From here on, SQLite and SQL Server changes commit or roll back together. Every
				// later command on conSQL sets Transaction to transSQL. Commands on conSQLite run
				// inside transSQLite whether or not they set it, because a SQLite transaction
				// covers the whole connection.
				SQLiteTransaction transSQLite = conSQLite.BeginTransaction();
				SqlTransaction transSQL = conSQL.BeginTransaction();
				// eg supplies the next server order number inside the order loop.
				FenraTroGest eg = new FenraTroGest();
				System.Data.DataTable dtChaves;

				// GERAR CHAVES DE ENCOMENDAS NO SQL SERVER
				dtChaves = new System.Data.DataTable();
				// This command sets no Transaction but still reads inside transSQLite, since the
				// SQLite transaction covers every statement on the connection.
				SQLiteCommand cmdSQLiteIdentifica = new SQLiteCommand(conSQLite);
				StringBuilder sbChaves = new StringBuilder();
				// Lists every MovEnc header still pending (RegistoServer null or 0) with module
				// 'EC'. The order query further down uses the same condition, so each copied order
				// has a matching key row here.
				sbChaves.Append("select Codigo,Tipo,Numero,Ano,'EC' as Modulo from MovEnc Where ifnull(RegistoServer,0)=0");
				cmdSQLiteIdentifica.CommandText = sbChaves.ToString();
				SQLiteDataAdapter daSQLiteGeraChaves = new SQLiteDataAdapter(cmdSQLiteIdentifica);
				daSQLiteGeraChaves.Fill(dtChaves);
				SqlCommand cmdSQLGeraChaves = new SqlCommand();
				cmdSQLGeraChaves.Connection = conSQL;
				cmdSQLGeraChaves.CommandText = "Insert Into ChavesAWVendedor (Tipo,Numero,Ano,Modulo,Identifica) VALUES (@Tipo,@Numero,@Ano,@Modulo,@Identifica)";
				cmdSQLGeraChaves.Transaction = transSQL;
				// One GUID marks every key row written in this run. After the documents are
				// inserted, ChavesAWVendedor is joined to MovProcessos on Tipo, Numero and Ano,
				// filtered by this GUID, to find exactly this run's documents. Guid.ToString gives
				// 36 characters, which fits both the 50-character parameter here and the
				// 40-character one used later.
				string identifica = Guid.NewGuid().ToString();
				// These key inserts run inside transSQL but before the try that follows. An error
				// here skips that try's rollback handler and propagates out of the method.
				foreach (DataRow drGeraChaves in dtChaves.Rows)
				{
					// Parameters are cleared and added again for each row. Numero is the device's
					// own number, not the number assigned on the server, which is why the later
					// join to MovProcessos matches: MovProcessos is also keyed by the device's
					// number.
					cmdSQLGeraChaves.Parameters.Clear();
					cmdSQLGeraChaves.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = drGeraChaves["Tipo"];
					cmdSQLGeraChaves.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = drGeraChaves["Numero"];
					cmdSQLGeraChaves.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = drGeraChaves["Ano"];
					cmdSQLGeraChaves.Parameters.Add("@Modulo", SqlDbType.VarChar, 2).Value = drGeraChaves["Modulo"];
					cmdSQLGeraChaves.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = identifica;
					cmdSQLGeraChaves.ExecuteNonQuery();
				}
				daSQLiteGeraChaves.Dispose();
				cmdSQLiteIdentifica.Dispose();

				try
				{
					SQLiteCommand cmdSQLiteProdutos = new SQLiteCommand();
					cmdSQLiteProdutos.Transaction = transSQLite;
					cmdSQLiteProdutos.Connection = conSQLite;
					// Reads the products the device marked with ParaCriar = 1, inside transSQLite.
					cmdSQLiteProdutos.CommandText = "Select * from Produtos Where ParaCriar = 1 ";
					DataTable dtProdutosCriar = new DataTable();
					SQLiteDataAdapter daProdutosCriar = new SQLiteDataAdapter(cmdSQLiteProdutos);
					daProdutosCriar.Fill(dtProdutosCriar);
					daProdutosCriar.Dispose();
					cmdSQLiteProdutos.Dispose();

					StringBuilder sbColunasProduto = new StringBuilder();
					foreach (DataRow drProdutoCriar in dtProdutosCriar.Rows)
					{
						// Each product gets a new command bound to transSQL. That command is then
						// reused for the count, the column read, the copy and the update, with its
						// parameters cleared between uses.
						SqlCommand cmdSQLProdutos = new SqlCommand();
						cmdSQLProdutos.Transaction = transSQL;
						cmdSQLProdutos.Connection = conSQL;
						cmdSQLProdutos.CommandText = "Select Count(NumRegisto) as Contagem from Produtos Where Codigo=@Codigo";
						cmdSQLProdutos.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = drProdutoCriar["Codigo"].ToString();
						// A product exists if any server Produtos row has the same Codigo.
						// Existing products are left untouched, so sending the same file again
						// does not duplicate them.
						int contagem = MainMod.drint(cmdSQLProdutos.ExecuteScalar());
						// se nao existe vai criar copiado do template todos os campos excepto a informacao de produto
						if (contagem==0)
						{
							// buscar o nome das colunas da tabela Produtos uma vez
							if (sbColunasProduto.Length == 0)
							{
								// The column list is built only once per run, on the first missing
								// product, and reused for the rest. Select Top 1 still returns the
								// column names when Produtos is empty, because FieldCount and
								// GetName come from the result's schema.
								cmdSQLProdutos.Parameters.Clear();
								cmdSQLProdutos.CommandText = "Select Top 1 * from Produtos";
								SqlDataReader drProdutos = cmdSQLProdutos.ExecuteReader();
								for (int i = 0; i < drProdutos.FieldCount; i++)
								{
									// NumRegisto and Codigo are left out of the list; the name
									// test ignores case. With columns NumRegisto, Codigo,
									// Descricao and Grupo, the list becomes "Descricao, Grupo".
									if (!drProdutos.GetName(i).ToLower().Equals("numregisto"))
										if (!drProdutos.GetName(i).ToLower().Equals("codigo"))
										{
											if (sbColunasProduto.Length != 0)
												sbColunasProduto.Append(", ");
											sbColunasProduto.Append(drProdutos.GetName(i));
										}
								}
								drProdutos.Close();
								drProdutos.Dispose();
							}

							cmdSQLProdutos.Parameters.Clear();
							// The new product is a copy of the template row whose Codigo equals
							// the device's TemplateDescricao, with only Codigo replaced. With the
							// list "Descricao, Grupo" the statement reads Insert Into Produtos
							// (Codigo, Descricao, Grupo) (Select @Codigo, Descricao, Grupo From
							// Produtos Where Codigo=@Template). If no template row matches,
							// nothing is inserted and the update below changes no rows.
							cmdSQLProdutos.Parameters.Add("@Template", SqlDbType.VarChar, 15).Value = drProdutoCriar["TemplateDescricao"].ToString();
							cmdSQLProdutos.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = drProdutoCriar["Codigo"].ToString();
							StringBuilder sbCriaProdutoCompleto = new StringBuilder();
							sbCriaProdutoCompleto.Append("Insert Into Produtos ");
							sbCriaProdutoCompleto.Append("(Codigo, ");
							sbCriaProdutoCompleto.Append(sbColunasProduto.ToString());
							sbCriaProdutoCompleto.Append(") (");
							sbCriaProdutoCompleto.Append("Select ");
							sbCriaProdutoCompleto.Append("@Codigo, ");
							sbCriaProdutoCompleto.Append(sbColunasProduto.ToString());
							sbCriaProdutoCompleto.Append(" From Produtos Where Codigo=@Template ");
							sbCriaProdutoCompleto.Append(")");
							cmdSQLProdutos.CommandText = sbCriaProdutoCompleto.ToString();
							cmdSQLProdutos.ExecuteNonQuery();

							// actualizar informacao de produto e valores nos campos georeferenciados
							cmdSQLProdutos.Parameters.Clear();
							// The copied row is then overwritten with the device's description,
							// classification, prices and discounts. The device's single Unidade
							// fills both the purchase and sale units, and the product's own code
							// fills both supplier code fields. Cost fields, last purchase and sale
							// dates and ValorImposto are zeroed or emptied, and the template
							// fields are cleared.
							cmdSQLProdutos.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = drProdutoCriar["Codigo"].ToString();
							cmdSQLProdutos.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = drProdutoCriar["Descricao"].ToString();
							cmdSQLProdutos.Parameters.Add("@Grupo", SqlDbType.VarChar, 3).Value = drProdutoCriar["Grupo"].ToString();
							cmdSQLProdutos.Parameters.Add("@Familia", SqlDbType.VarChar, 3).Value = drProdutoCriar["Familia"].ToString();
							cmdSQLProdutos.Parameters.Add("@SubFamilia", SqlDbType.VarChar, 3).Value = drProdutoCriar["SubFamilia"].ToString();
							cmdSQLProdutos.Parameters.Add("@UnidadeCompra", SqlDbType.VarChar, 3).Value = drProdutoCriar["Unidade"].ToString();
							cmdSQLProdutos.Parameters.Add("@UnidadeVenda", SqlDbType.VarChar, 3).Value = drProdutoCriar["Unidade"].ToString();
							cmdSQLProdutos.Parameters.Add("@CodigoProForneceLocal", SqlDbType.VarChar, 15).Value = drProdutoCriar["Codigo"].ToString();
							cmdSQLProdutos.Parameters.Add("@CodigoProForneceExterno", SqlDbType.VarChar, 15).Value = drProdutoCriar["Codigo"].ToString();
							cmdSQLProdutos.Parameters.Add("@PrecoVenda1", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda1"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda2", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda2"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda3", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda3"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda4", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda4"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda5", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda5"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda6", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda6"];
							cmdSQLProdutos.Parameters.Add("@PrecoVenda7", SqlDbType.Money).Value = drProdutoCriar["PrecoVenda7"];
							cmdSQLProdutos.Parameters.Add("@DescontoVenda1", SqlDbType.Money).Value = drProdutoCriar["Desconto1"];
							cmdSQLProdutos.Parameters.Add("@DescontoVenda2", SqlDbType.Money).Value = drProdutoCriar["Desconto2"];
							cmdSQLProdutos.Parameters.Add("@DescontoVenda3", SqlDbType.Money).Value = drProdutoCriar["Desconto3"];
							cmdSQLProdutos.Parameters.Add("@Utilizador", SqlDbType.VarChar, 10).Value = "00";
							// DataCriacao takes today's date as formatted by MainMod.PData on this
							// machine. DataSys, written by the update, uses the database server's
							// clock through getDate().
							cmdSQLProdutos.Parameters.Add("@DataCriacao", SqlDbType.VarChar, 10).Value = MainMod.PData(DateTime.Now); // data criacao
							sbCriaProdutoCompleto = new StringBuilder();
							sbCriaProdutoCompleto.AppendLine("Update Produtos Set ");
							sbCriaProdutoCompleto.AppendLine("Descricao = @Descricao");
							sbCriaProdutoCompleto.AppendLine(", Grupo = @Grupo");
							sbCriaProdutoCompleto.AppendLine(", Familia = @Familia");
							sbCriaProdutoCompleto.AppendLine(", SubFamilia = @SubFamilia");
							sbCriaProdutoCompleto.AppendLine(", UnidadeCompra = @UnidadeCompra");
							sbCriaProdutoCompleto.AppendLine(", UnidadeVenda = @UnidadeVenda");
							sbCriaProdutoCompleto.AppendLine(", CodigoProForneceLocal = @CodigoProForneceLocal");
							sbCriaProdutoCompleto.AppendLine(", CodigoProForneceExterno = @CodigoProForneceExterno");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda1 = @PrecoVenda1");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda2 = @PrecoVenda2");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda3 = @PrecoVenda3");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda4 = @PrecoVenda4");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda5 = @PrecoVenda5");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda6 = @PrecoVenda6");
							sbCriaProdutoCompleto.AppendLine(", PrecoVenda7 = @PrecoVenda7");
							sbCriaProdutoCompleto.AppendLine(", DescontoVenda1 = @DescontoVenda1");
							sbCriaProdutoCompleto.AppendLine(", DescontoVenda2 = @DescontoVenda2");
							sbCriaProdutoCompleto.AppendLine(", DescontoVenda3 = @DescontoVenda3");
							sbCriaProdutoCompleto.AppendLine(", UltPrecoCompra = 0 ");
							sbCriaProdutoCompleto.AppendLine(", UltPrecoCusto = 0 ");
							sbCriaProdutoCompleto.AppendLine(", PrecoMedioCusto = 0 ");
							sbCriaProdutoCompleto.AppendLine(", DataSys = getDate() ");
							sbCriaProdutoCompleto.AppendLine(", Utilizador = @Utilizador ");
							sbCriaProdutoCompleto.AppendLine(", EncPendCasa = 0 ");
							sbCriaProdutoCompleto.AppendLine(", DataUltCompra = '' ");
							sbCriaProdutoCompleto.AppendLine(", DataUltVenda = '' ");
							sbCriaProdutoCompleto.AppendLine(", DataCriacao = @DataCriacao ");
							sbCriaProdutoCompleto.AppendLine(", TemplateDescricao = '' ");
							sbCriaProdutoCompleto.AppendLine(", Template = 0 ");
							sbCriaProdutoCompleto.AppendLine(", ValorImposto = 0 ");
							sbCriaProdutoCompleto.AppendLine("Where Codigo=@Codigo ");
							cmdSQLProdutos.CommandText = sbCriaProdutoCompleto.ToString();
							cmdSQLProdutos.ExecuteNonQuery();
						}
					}

				// ENCOMENDAS
				System.Data.DataTable dtEncomendas = new System.Data.DataTable();
				SQLiteCommand cmdSQLiteEnc = new SQLiteCommand();
				cmdSQLiteEnc.Connection = conSQLite;
				cmdSQLiteEnc.Transaction = transSQLite;
				StringBuilder sbSQLiteEnc = new StringBuilder();
				// Pending MovEnc headers are read with their columns renamed to the climovenc
				// names. The empty and zero literals fill climovenc columns the device does not
				// have. The NumEnc alias here still holds the device's own number.
				sbSQLiteEnc.Append("Select Estado, Tipo, Ano, Numero as NumEnc, Codigo as CodCliente, Descricao as Descricao, Morada as Morada,");
				sbSQLiteEnc.Append(" Local as Local, CodPostal as CodPostal, Deferencia as Deferencia, Contribuinte as Contribuinte,");
				sbSQLiteEnc.Append(" Data as DataPedido, DataPrevEntrega as DataPrevista, Situacao as Situacao, Armazem as Armazem,");
				sbSQLiteEnc.Append(" Observa as Observa, Utilizador as Utilizador, DataSys as DataSys, 0 as ConfPassa, '' as CodigoFornecedor_EDI,");
				sbSQLiteEnc.Append(" '' as NumEncCliente_EDI, '' as NumEncCliente_ECN, '' as Maquina, HoraPedido as HoraPedido, '' as Concurso,");
				sbSQLiteEnc.Append(" '' as Serie, '' as NumEncoECN, Vendedor as Vendedor, '' as Origem, '' as Vista, '' as EliminadosFAC, ");
				sbSQLiteEnc.Append(" '' as EAN_Facturar_EDI, '' as OrigemData, '' as OrigemNumero, MovEnc.NumDocAT, MovEnc.QRCode, MovEnc.ATCUD ");
				sbSQLiteEnc.Append(" from MovEnc Where IFNull(RegistoServer,0)=0 ");
				cmdSQLiteEnc.CommandText = sbSQLiteEnc.ToString();
				SQLiteDataAdapter daSQLiteEnc = new SQLiteDataAdapter(cmdSQLiteEnc);
				daSQLiteEnc.Fill(dtEncomendas);
				// The command and adapter are disposed right after Fill. The rows live on in
				// dtEncomendas, which the loop below walks without reading from SQLite again.
				cmdSQLiteEnc.Dispose();
				daSQLiteEnc.Dispose();

				// Passar encomendas
				foreach (DataRow drEnc in dtEncomendas.Rows)
				{

					// Insere na Tabela das encomendas
					SqlCommand cmdSQLEnc = new SqlCommand();
					cmdSQLEnc.Transaction = transSQL;
					cmdSQLEnc.Connection = conSQL;

					// A new server order number is fetched for every pending header, on conSQLAux
					// outside transSQL, before it is known whether the header will be inserted.
					// This number becomes climovenc.NumEnc, the NumEnc of each of its lines and
					// MovProcessos.OrigemNumero.
					string NumEnc = eg.ProximoNumeroEncomenda(conSQLAux);

					cmdSQLEnc.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = drEnc["Tipo"];
					cmdSQLEnc.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = NumEnc;
					cmdSQLEnc.Parameters.Add("@CodCliente", SqlDbType.VarChar, 10).Value = drEnc["CodCliente"];
					cmdSQLEnc.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = drEnc["Descricao"];
					cmdSQLEnc.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = drEnc["Deferencia"];
					cmdSQLEnc.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = drEnc["Morada"];
					cmdSQLEnc.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = drEnc["Local"];
					cmdSQLEnc.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = drEnc["CodPostal"];
					cmdSQLEnc.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = drEnc["Contribuinte"];
					// Dates travel as strings of up to 10 characters, exactly as the device stored
					// them.
					cmdSQLEnc.Parameters.Add("@DataPedido", SqlDbType.VarChar, 10).Value = drEnc["DataPedido"];
					cmdSQLEnc.Parameters.Add("@DataPrevista", SqlDbType.VarChar, 10).Value = drEnc["DataPrevista"];
					cmdSQLEnc.Parameters.Add("@Situacao", SqlDbType.VarChar, 1).Value = drEnc["Situacao"];
					cmdSQLEnc.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = drEnc["Armazem"];
					cmdSQLEnc.Parameters.Add("@Observa", SqlDbType.Text).Value = drEnc["Observa"];
					cmdSQLEnc.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = drEnc["Utilizador"];
					cmdSQLEnc.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drEnc["DataSys"];
					cmdSQLEnc.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = drEnc["ConfPassa"];
					cmdSQLEnc.Parameters.Add("@CodigoFornecedor_EDI", SqlDbType.VarChar, 20).Value = drEnc["CodigoFornecedor_EDI"];
					cmdSQLEnc.Parameters.Add("@NumEncCliente_EDI", SqlDbType.VarChar, 35).Value = drEnc["NumEncCliente_EDI"];
					cmdSQLEnc.Parameters.Add("@NumEncCliente_ECN", SqlDbType.VarChar, 14).Value = drEnc["NumEncCliente_ECN"];
					cmdSQLEnc.Parameters.Add("@Maquina", SqlDbType.VarChar, 12).Value = drEnc["Maquina"];
					cmdSQLEnc.Parameters.Add("@HoraPedido", SqlDbType.VarChar, 8).Value = drEnc["HoraPedido"];
					cmdSQLEnc.Parameters.Add("@Concurso", SqlDbType.VarChar, 15).Value = drEnc["Concurso"];
					cmdSQLEnc.Parameters.Add("@Serie", SqlDbType.VarChar, 1).Value = drEnc["Serie"];
					cmdSQLEnc.Parameters.Add("@NumEncoECN", SqlDbType.VarChar, 10).Value = drEnc["NumEncoECN"];
					cmdSQLEnc.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = drEnc["Vendedor"];
					// A blank device Vendedor is replaced by the method's Vendedor argument.
					// DBNull turns into an empty string through ToString, so a null value is
					// replaced as well.
					if (drEnc["Vendedor"].ToString().Length == 0)
						cmdSQLEnc.Parameters["@Vendedor"].Value = Vendedor;
					// Origem is fixed to "PDA". OrigemNumero and OrigemData keep the device's own
					// number and date, so the server order can be traced back to the device
					// document.
					cmdSQLEnc.Parameters.Add("@Origem", SqlDbType.VarChar, 10).Value = "PDA";
					cmdSQLEnc.Parameters.Add("@Vista", SqlDbType.VarChar, 1).Value = drEnc["Vista"];
					cmdSQLEnc.Parameters.Add("@EliminadosFAC", SqlDbType.VarChar, 1).Value = drEnc["EliminadosFAC"];
					cmdSQLEnc.Parameters.Add("@EAN_Facturar_EDI", SqlDbType.VarChar, 20).Value = drEnc["EAN_Facturar_EDI"];
					cmdSQLEnc.Parameters.Add("@OrigemNumero", SqlDbType.VarChar, 20).Value = drEnc["NumEnc"];
					cmdSQLEnc.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = drEnc["DataPedido"];
					cmdSQLEnc.CommandText = " INSERT INTO climovenc (Tipo, NumEnc, CodCliente, Descricao, Deferencia, Morada, Local, CodPostal, Contribuinte, DataPedido, DataPrevista, Situacao, Armazem, Observa, Utilizador, DataSys, ConfPassa, CodigoFornecedor_EDI, NumEncCliente_EDI, NumEncCliente_ECN, Maquina, HoraPedido, Concurso, Serie, NumEncoECN, Vendedor, Origem, Vista, EliminadosFAC, EAN_Facturar_EDI, OrigemNumero, OrigemData) VALUES (@Tipo, @NumEnc, @CodCliente, @Descricao, @Deferencia, @Morada, @Local, @CodPostal, @Contribuinte, @DataPedido, @DataPrevista, @Situacao, @Armazem, @Observa, @Utilizador, @DataSys, @ConfPassa, @CodigoFornecedor_EDI, @NumEncCliente_EDI, @NumEncCliente_ECN, @Maquina, @HoraPedido, @Concurso, @Serie, @NumEncoECN, @Vendedor, @Origem, @Vista, @EliminadosFAC, @EAN_Facturar_EDI, @OrigemNumero, @OrigemData)";
					// Only headers with Estado "N" become climovenc rows. Headers in any other
					// state are not inserted here, but their lines still reach MovProcessosLinhas
					// and the header still reaches MovProcessos below.
					if (drEnc["Estado"].ToString().Equals("N"))
						cmdSQLEnc.ExecuteNonQuery();

					// Vai buscar as linhas das encomendas a SQLite
					DataTable dtEncLin = new DataTable();
					SQLiteCommand cmdSQLiteLinEnc = new SQLiteCommand();
					cmdSQLiteLinEnc.Connection = conSQLite;
					cmdSQLiteLinEnc.Transaction = transSQLite;
					StringBuilder sbSQLiteEncLin = new StringBuilder();
					sbSQLiteEncLin.Append("Select TaxaIRS, IncidIRS, ValorIRS, Identifica,ValDesconto1, ValDesconto2, ValDesconto3, Numero as NumEnc, NumOrdem as NumOrdem, Codigo as CodProduto, Descricao as Descricao, Preco as PrecoVenda,");
					// Three correlated subqueries sum this line's ImpostosMovProduto rows, matched
					// on Tipo, Numero, Ano and Identifica. Taxes with a TabIVA give OutrosImpostos
					// (sum of Imposto) and OutrosImpostos_Iva (sum of ValorIva). Taxes with an
					// empty TabIVA give OutrosImpostos_SemIva. A tax of 1.50 with VAT 0.35 plus
					// one of 0.20 without TabIVA yields 1.50, 0.35 and 0.20; ifnull makes a line
					// with no taxes give 0.
					sbSQLiteEncLin.Append("0.0000+(Select ifnull(sum(Imposto),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]<>'' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica) as OutrosImpostos,");
					sbSQLiteEncLin.Append("0.0000+(Select ifnull(sum(ValorIva),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]<>'' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica) as OutrosImpostos_Iva,");
					sbSQLiteEncLin.Append("0.0000+(Select ifnull(sum(Imposto),0) from ImpostosMovProduto Where ImpostosMovProduto.Tipo=MovEncLin.Tipo and ImpostosMovProduto.Numero=MovEncLin.Numero and ImpostosMovProduto.Ano=MovEncLin.Ano and ImpostosMovProduto.[TabIVA]='' and  ImpostosMovProduto.Identifica=MovEncLin.Identifica ) as OutrosImpostos_SemIva,");
					sbSQLiteEncLin.Append(" PrecoFixo as PrecoFixo, UPCusto as UPCusto, PMC as PMC, DescontoPer1 as Desc1 , DescontoPer2 as Desc2, DescontoPer3 as Desc3, ");
					sbSQLiteEncLin.Append(" IvaTabela as IvaTabVenda, IvaTaxa as IvaTaxaVenda,  IvaTabCompra as IvaTabCompra, IvaTaxaCompra as IvaTaxaCompra, ");
					sbSQLiteEncLin.Append(" QuantNormal as Quantidade, 'P' as TipoMov, Data as DataMov, Unidade as UnidadeVenda, ");
					sbSQLiteEncLin.Append(" Estacao as Estacao, Sexo as Sexo, Referencia as Referencia, Modelo as Modelo, Cor as Cor, Tamanho as Tamanho, Comprimento as Comprimento,");
					sbSQLiteEncLin.Append(" Fornece as Fornece, Chave as Chave, '' as TipoFac, 0 as NumRegi, '' as NumEncFor, Utilizador as Utilizador, DataSys as DataSys, ");
					sbSQLiteEncLin.Append(" 0 as ConfPassa, 0 as Forcada, PrecoAplicado as PrecoAplic, Vendedor as Vendedor, ifnull(ObsLinha,'') as ObsLinha, 0 as Ordem_EDI, 0 as QuantidadeEmbalagem,");
					sbSQLiteEncLin.Append(" '' as TipoEmbalagem, 0 as Preco_EDI, 0 as DescontoP1_EDI, 0 as DescontoP2_EDI, 0 as DescontoP3_EDI, QuantConvert as QuantConvert,");
					sbSQLiteEncLin.Append(" Cubicagem1 as Cubicagem1, Cubicagem2 as Cubicagem2, Cubicagem3 as Cubicagem3, QuantCubicagem as QuantCubicagem, Pecas as Pecas, ");
					sbSQLiteEncLin.Append(" Paletes as Paletes, 0 as QtyBonus_WEB, DataParaEntrega as DataParaEntrega, 0 as Estado_PDA, '' as NumControlo, '' as Rotura, ");
					sbSQLiteEncLin.Append(" Promocao as Promocao, '' as OutUniCod, 0 as OutUniQuant, 0 as QtyPacks, '' as Departamento, '' as NumObra, Armazem as Armazem,");
					sbSQLiteEncLin.Append(" ValorIliq as TotalIliquido, TotalDesconto as TotalDesconto, ValorIva as TotalIva,SelecFecha as SelecFecha, 0 as QuantidadeProcessar, ");
					sbSQLiteEncLin.Append(" '' as FornecedorForcado, 0 as MC_Arm_Perc, 0 as MC_Arm_Valor, 0 as MC_Farm_Perc, 0 as MC_Farm_Valor, 0 as MC_Farm_Fee, ");
					sbSQLiteEncLin.Append(" 0 as MC_Farm_INF, 0 as MC_PrecoBase, 0 as MC_ValorMargem, '' as MC_Escalao, 0 as MC_PVP, 0 as MC_Port1041 ");
					// Lines are taken only when not yet sent, when they belong to the current
					// header, and when Codigo is non-blank after trimming. Lines without a product
					// code are never copied.
					sbSQLiteEncLin.Append(" from MovEncLin Where IFNull(RegistoServer,0)=0 and Tipo=@tipo and Numero=@numero and Ano=@ano and RTrim(LTrim(IfNull(MovEncLin.Codigo,''))) <> '' ");
					cmdSQLiteLinEnc.CommandText = sbSQLiteEncLin.ToString();
					// The three keys are bound as strings taken from the header row, so they match
					// the values the device stored in MovEncLin.
					cmdSQLiteLinEnc.Parameters.Add("@tipo", DbType.String).Value = drEnc["Tipo"];
					cmdSQLiteLinEnc.Parameters.Add("@numero", DbType.String).Value = drEnc["NumEnc"];
					cmdSQLiteLinEnc.Parameters.Add("@ano", DbType.String).Value = drEnc["Ano"];
					SQLiteDataAdapter daSQLiteEncLin = new SQLiteDataAdapter(cmdSQLiteLinEnc);
					daSQLiteEncLin.Fill(dtEncLin);
					cmdSQLiteLinEnc.Dispose();
					daSQLiteEncLin.Dispose();

					// Passa linhas para o SQL
					foreach (DataRow drEncLin in dtEncLin.Rows)
					{
						// Vai buscar os custos
						SqlCommand cmdSQLCusto = new SqlCommand();
						cmdSQLCusto.Connection = conSQL;
						cmdSQLCusto.Transaction = transSQL;
						// Costs come from the server's Produtos row for the line's product. The
						// product may have been created earlier in this same transaction.
						cmdSQLCusto.CommandText = "Select UltPrecoCusto, PrecoMedioCusto from Produtos Where Codigo=@codpro ";
						cmdSQLCusto.Parameters.Add("@codpro", SqlDbType.VarChar, 15).Value = drEncLin["CodProduto"];
						System.Data.DataTable dtCusto = new DataTable();
						SqlDataAdapter daSQLCusto = new SqlDataAdapter(cmdSQLCusto);
						daSQLCusto.Fill(dtCusto);
						// Insere as linhas da Encomenda no SQL
						SqlCommand cmdSQLEncLin = new SqlCommand();
						cmdSQLEncLin.Transaction = transSQL;
						cmdSQLEncLin.Connection = conSQL;
						cmdSQLEncLin.CommandText = "INSERT INTO clilinenc ( NumEnc, NumOrdem, CodProduto, Descricao, PrecoVenda, PrecoFixo, UPCusto, PMC, Desc1, Desc2, Desc3, IvaTabVenda, IvaTaxaVenda, IvaTabCompra, IvaTaxaCompra, Quantidade, TipoMov, DataMov, UnidadeVenda, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Chave, TipoFac, NumRegi, NumEncFor, Utilizador, DataSys, ConfPassa, Forcada, PrecoAplic, Vendedor, ObsLinha, Ordem_EDI, QuantidadeEmbalagem, TipoEmbalagem, Preco_EDI, DescontoP1_EDI, DescontoP2_EDI, DescontoP3_EDI, QuantConvert, Cubicagem1, Cubicagem2, Cubicagem3, QuantCubicagem, Paletes, Pecas, QtyBonus_WEB, DataParaEntrega, Estado_PDA, NumControlo, Rotura, Promocao, OutUniCod, OutUniQuant, QtyPacks, Departamento, NumObra, Armazem, TotalIliquido, TotalDesconto, TotalIva, SelecFecha, QuantidadeProcessar, FornecedorForcado, MC_Arm_Perc, MC_Arm_Valor, MC_Farm_Perc, MC_Farm_Valor, MC_Farm_Fee, MC_Farm_INF, MC_PrecoBase, MC_ValorMargem, MC_Escalao, MC_PVP, MC_Port1041, OutrosImpostos, OutrosImpostos_IVA, OutrosImpostos_SemIVA) VALUES (@NumEnc, @NumOrdem, @CodProduto, @Descricao, @PrecoVenda, @PrecoFixo, @UPCusto, @PMC, @Desc1, @Desc2, @Desc3, @IvaTabVenda, @IvaTaxaVenda, @IvaTabCompra, @IvaTaxaCompra, @Quantidade, @TipoMov, @DataMov, @UnidadeVenda, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece, @Chave, @TipoFac, @NumRegi, @NumEncFor, @Utilizador, @DataSys, @ConfPassa, @Forcada, @PrecoAplic, @Vendedor, @ObsLinha, @Ordem_EDI, @QuantidadeEmbalagem, @TipoEmbalagem, @Preco_EDI, @DescontoP1_EDI, @DescontoP2_EDI, @DescontoP3_EDI, @QuantConvert, @Cubicagem1, @Cubicagem2, @Cubicagem3, @QuantCubicagem, @Paletes, @Pecas, @QtyBonus_WEB, @DataParaEntrega, @Estado_PDA, @NumControlo, @Rotura, @Promocao, @OutUniCod, @OutUniQuant, @QtyPacks, @Departamento, @NumObra, @Armazem, @TotalIliquido, @TotalDesconto, @TotalIva, @SelecFecha, @QuantidadeProcessar, @FornecedorForcado, @MC_Arm_Perc, @MC_Arm_Valor, @MC_Farm_Perc, @MC_Farm_Valor, @MC_Farm_Fee, @MC_Farm_INF, @MC_PrecoBase, @MC_ValorMargem, @MC_Escalao, @MC_PVP, @MC_Port1041, @OutrosImpostos, @OutrosImpostos_IVA, @OutrosImpostos_SemIVA)";
						// Each line is linked to the new server number assigned above, not to the
						// device's number.
						cmdSQLEncLin.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = NumEnc;
						cmdSQLEncLin.Parameters.Add("@NumOrdem", SqlDbType.VarChar, 6).Value = drEncLin["NumOrdem"];
						cmdSQLEncLin.Parameters.Add("@CodProduto", SqlDbType.VarChar, 15).Value = drEncLin["CodProduto"];
						cmdSQLEncLin.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = drEncLin["Descricao"];
						cmdSQLEncLin.Parameters.Add("@PrecoVenda", SqlDbType.Money).Value = drEncLin["PrecoVenda"];
						cmdSQLEncLin.Parameters.Add("@PrecoFixo", SqlDbType.VarChar, 1).Value = drEncLin["PrecoFixo"];
						// dtCusto has rows only when the product exists on the server, and its
						// first row is used. A product missing there gives zero for both UPCusto
						// and PMC.
						if (dtCusto.Rows.Count > 0)
						{
							cmdSQLEncLin.Parameters.Add("@UPCusto", SqlDbType.Money).Value = dtCusto.Rows[0]["UltPrecoCusto"];
							cmdSQLEncLin.Parameters.Add("@PMC", SqlDbType.Money).Value = dtCusto.Rows[0]["PrecoMedioCusto"];
						}
						else
						{
							cmdSQLEncLin.Parameters.Add("@UPCusto", SqlDbType.Money).Value = 0;
							cmdSQLEncLin.Parameters.Add("@PMC", SqlDbType.Money).Value = 0;
						}
						cmdSQLEncLin.Parameters.Add("@Desc1", SqlDbType.Money).Value = drEncLin["Desc1"];
						cmdSQLEncLin.Parameters.Add("@Desc2", SqlDbType.Money).Value = drEncLin["Desc2"];
						cmdSQLEncLin.Parameters.Add("@Desc3", SqlDbType.Money).Value = drEncLin["Desc3"];
						cmdSQLEncLin.Parameters.Add("@IvaTabVenda", SqlDbType.VarChar, 2).Value = drEncLin["IvaTabVenda"];
						cmdSQLEncLin.Parameters.Add("@IvaTaxaVenda", SqlDbType.Money).Value = drEncLin["IvaTaxaVenda"];
						cmdSQLEncLin.Parameters.Add("@IvaTabCompra", SqlDbType.VarChar, 2).Value = drEncLin["IvaTabCompra"];
						cmdSQLEncLin.Parameters.Add("@IvaTaxaCompra", SqlDbType.Money).Value = drEncLin["IvaTaxaCompra"];
						cmdSQLEncLin.Parameters.Add("@Quantidade", SqlDbType.Money).Value = drEncLin["Quantidade"];
						cmdSQLEncLin.Parameters.Add("@TipoMov", SqlDbType.VarChar, 2).Value = drEncLin["TipoMov"];
						cmdSQLEncLin.Parameters.Add("@DataMov", SqlDbType.VarChar, 10).Value = drEncLin["DataMov"];
						cmdSQLEncLin.Parameters.Add("@UnidadeVenda", SqlDbType.VarChar, 3).Value = drEncLin["UnidadeVenda"];
						cmdSQLEncLin.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = drEncLin["Estacao"];
						cmdSQLEncLin.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = drEncLin["Sexo"];
						cmdSQLEncLin.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = drEncLin["Referencia"];
						cmdSQLEncLin.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = drEncLin["Modelo"];
						cmdSQLEncLin.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = drEncLin["Cor"];
						cmdSQLEncLin.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = drEncLin["Tamanho"];
						cmdSQLEncLin.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = drEncLin["Comprimento"];
						cmdSQLEncLin.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = drEncLin["Fornece"];
						cmdSQLEncLin.Parameters.Add("@Chave", SqlDbType.VarChar, 150).Value = drEncLin["Chave"];
						cmdSQLEncLin.Parameters.Add("@TipoFac", SqlDbType.VarChar, 3).Value = drEncLin["TipoFac"];
						cmdSQLEncLin.Parameters.Add("@NumRegi", SqlDbType.Decimal).Value = drEncLin["NumRegi"];
						// NumRegi is sent as decimal(18,0) and QuantConvert as decimal(19,10).
						// Precision and scale are set explicitly on these two parameters.
						cmdSQLEncLin.Parameters["@NumRegi"].Precision = 18;
						cmdSQLEncLin.Parameters["@NumRegi"].Scale = 0;
						cmdSQLEncLin.Parameters.Add("@NumEncFor", SqlDbType.VarChar, 10).Value = drEncLin["NumEncFor"];
						cmdSQLEncLin.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = drEncLin["Utilizador"];
						cmdSQLEncLin.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drEncLin["DataSys"];
						cmdSQLEncLin.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = drEncLin["ConfPassa"];
						cmdSQLEncLin.Parameters.Add("@Forcada", SqlDbType.SmallInt).Value = drEncLin["Forcada"];
						cmdSQLEncLin.Parameters.Add("@PrecoAplic", SqlDbType.Money).Value = drEncLin["PrecoAplic"];
						cmdSQLEncLin.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = drEncLin["Vendedor"];
						cmdSQLEncLin.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = drEncLin["ObsLinha"];
						cmdSQLEncLin.Parameters.Add("@Ordem_EDI", SqlDbType.SmallInt).Value = drEncLin["Ordem_EDI"];
						cmdSQLEncLin.Parameters.Add("@QuantidadeEmbalagem", SqlDbType.Money).Value = drEncLin["QuantidadeEmbalagem"];
						cmdSQLEncLin.Parameters.Add("@TipoEmbalagem", SqlDbType.VarChar, 10).Value = drEncLin["TipoEmbalagem"];
						cmdSQLEncLin.Parameters.Add("@Preco_EDI", SqlDbType.Money).Value = drEncLin["Preco_EDI"];
						cmdSQLEncLin.Parameters.Add("@DescontoP1_EDI", SqlDbType.Money).Value = drEncLin["DescontoP1_EDI"];
						cmdSQLEncLin.Parameters.Add("@DescontoP2_EDI", SqlDbType.Money).Value = drEncLin["DescontoP2_EDI"];
						cmdSQLEncLin.Parameters.Add("@DescontoP3_EDI", SqlDbType.Money).Value = drEncLin["DescontoP3_EDI"];
						cmdSQLEncLin.Parameters.Add("@QuantConvert", SqlDbType.Decimal).Value = drEncLin["QuantConvert"];
						cmdSQLEncLin.Parameters["@QuantConvert"].Precision = 19;
						cmdSQLEncLin.Parameters["@QuantConvert"].Scale = 10;
						cmdSQLEncLin.Parameters.Add("@Cubicagem1", SqlDbType.Money).Value = drEncLin["Cubicagem1"];
						cmdSQLEncLin.Parameters.Add("@Cubicagem2", SqlDbType.Money).Value = drEncLin["Cubicagem2"];
						cmdSQLEncLin.Parameters.Add("@Cubicagem3", SqlDbType.Money).Value = drEncLin["Cubicagem3"];
						cmdSQLEncLin.Parameters.Add("@QuantCubicagem", SqlDbType.Money).Value = drEncLin["QuantCubicagem"];
						cmdSQLEncLin.Parameters.Add("@Paletes", SqlDbType.Money).Value = drEncLin["Paletes"];
						cmdSQLEncLin.Parameters.Add("@Pecas", SqlDbType.Money).Value = drEncLin["Pecas"];
						cmdSQLEncLin.Parameters.Add("@QtyBonus_WEB", SqlDbType.Money).Value = drEncLin["QtyBonus_WEB"];
						cmdSQLEncLin.Parameters.Add("@DataParaEntrega", SqlDbType.VarChar, 10).Value = drEncLin["DataParaEntrega"];
						cmdSQLEncLin.Parameters.Add("@Estado_PDA", SqlDbType.SmallInt).Value = drEncLin["Estado_PDA"];
						cmdSQLEncLin.Parameters.Add("@NumControlo", SqlDbType.VarChar, 8).Value = drEncLin["NumControlo"];
						cmdSQLEncLin.Parameters.Add("@Rotura", SqlDbType.VarChar, 4).Value = drEncLin["Rotura"];
						cmdSQLEncLin.Parameters.Add("@Promocao", SqlDbType.VarChar, 2).Value = drEncLin["Promocao"];
						cmdSQLEncLin.Parameters.Add("@OutUniCod", SqlDbType.VarChar, 3).Value = drEncLin["OutUniCod"];
						cmdSQLEncLin.Parameters.Add("@OutUniQuant", SqlDbType.Money).Value = drEncLin["OutUniQuant"];
						cmdSQLEncLin.Parameters.Add("@QtyPacks", SqlDbType.Money).Value = drEncLin["QtyPacks"];
						cmdSQLEncLin.Parameters.Add("@Departamento", SqlDbType.VarChar, 20).Value = drEncLin["Departamento"];
						cmdSQLEncLin.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = drEncLin["NumObra"];
						cmdSQLEncLin.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = drEncLin["Armazem"];
						cmdSQLEncLin.Parameters.Add("@TotalIliquido", SqlDbType.Money).Value = drEncLin["TotalIliquido"];
						cmdSQLEncLin.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = drEncLin["TotalDesconto"];
						cmdSQLEncLin.Parameters.Add("@TotalIva", SqlDbType.Money).Value = drEncLin["TotalIva"];
						cmdSQLEncLin.Parameters.Add("@SelecFecha", SqlDbType.VarChar, 1).Value = drEncLin["SelecFecha"];
						cmdSQLEncLin.Parameters.Add("@QuantidadeProcessar", SqlDbType.Money).Value = drEncLin["QuantidadeProcessar"];
						cmdSQLEncLin.Parameters.Add("@FornecedorForcado", SqlDbType.VarChar, 10).Value = drEncLin["FornecedorForcado"];
						cmdSQLEncLin.Parameters.Add("@MC_Arm_Perc", SqlDbType.Money).Value = drEncLin["MC_Arm_Perc"];
						cmdSQLEncLin.Parameters.Add("@MC_Arm_Valor", SqlDbType.Money).Value = drEncLin["MC_Arm_Valor"];
						cmdSQLEncLin.Parameters.Add("@MC_Farm_Perc", SqlDbType.Money).Value = drEncLin["MC_Farm_Perc"];
						cmdSQLEncLin.Parameters.Add("@MC_Farm_Valor", SqlDbType.Money).Value = drEncLin["MC_Farm_Valor"];
						cmdSQLEncLin.Parameters.Add("@MC_Farm_Fee", SqlDbType.Money).Value = drEncLin["MC_Farm_Fee"];
						cmdSQLEncLin.Parameters.Add("@MC_Farm_INF", SqlDbType.Money).Value = drEncLin["MC_Farm_INF"];
						cmdSQLEncLin.Parameters.Add("@MC_PrecoBase", SqlDbType.Money).Value = drEncLin["MC_PrecoBase"];
						cmdSQLEncLin.Parameters.Add("@MC_ValorMargem", SqlDbType.Money).Value = drEncLin["MC_ValorMargem"];
						cmdSQLEncLin.Parameters.Add("@MC_Escalao", SqlDbType.VarChar, 2).Value = drEncLin["MC_Escalao"];
						cmdSQLEncLin.Parameters.Add("@MC_PVP", SqlDbType.Money).Value = drEncLin["MC_PVP"];
						cmdSQLEncLin.Parameters.Add("@MC_Port1041", SqlDbType.Money).Value = drEncLin["MC_Port1041"];
						// The device aliases end in _Iva and _SemIva, while these lookups use _IVA
						// and _SemIVA. This works because a DataTable matches column names without
						// regard to case by default.
						cmdSQLEncLin.Parameters.Add("@OutrosImpostos", SqlDbType.Money).Value = drEncLin["OutrosImpostos"];
						cmdSQLEncLin.Parameters.Add("@OutrosImpostos_IVA", SqlDbType.Money).Value = drEncLin["OutrosImpostos_IVA"];
						cmdSQLEncLin.Parameters.Add("@OutrosImpostos_SemIVA", SqlDbType.Money).Value = drEncLin["OutrosImpostos_SemIVA"];
						// The clilinenc row follows the header's Estado, so lines of a header that
						// is not "N" are skipped here, just like the header.
						if (drEnc["Estado"].ToString().Equals("N"))
							cmdSQLEncLin.ExecuteNonQuery();

						// Insere o movimento de venda

						SqlCommand cmdSQLWEFaturaLin = new SqlCommand();
						cmdSQLWEFaturaLin.Transaction = transSQL;
						cmdSQLWEFaturaLin.Connection = conSQL;
						// Every selected line becomes a MovProcessosLinhas row regardless of
						// Estado. The row is keyed by the device's Tipo, Numero and Ano plus the
						// line's Identifica, the same four fields that key the
						// MovProcessosImpostos rows copied later.
						cmdSQLWEFaturaLin.CommandText = "INSERT INTO MovProcessosLinhas (Tipo, Numero, Ano, Identifica, Produto, Descricao, Unidade, ObsLinha, Preco, Quantidade, ValorIliquido, ValorDesconto, ValorIva, TabIva, TaxaIva, DescontoPer1, DescontoPer2, DescontoPer3, ValDesconto1, ValDesconto2, ValDesconto3, TaxaIRS, IncidIRS, ValorIRS, OrigemData, OrigemSeccao, Referencias, ImpostoSujeitoIVA, ImpostoIVA, ImpostoNaoSujeitoIVA, Imagem, CampoAuxiliar1, CampoAuxiliar2, CampoAuxiliar3) VALUES (@Tipo, @Numero, @Ano, @Identifica, @Produto, @Descricao, @Unidade, @ObsLinha, @Preco, @Quantidade, @ValorIliquido, @ValorDesconto, @ValorIva, @TabIva, @TaxaIva, @DescontoPer1, @DescontoPer2, @DescontoPer3, @ValDesconto1, @ValDesconto2, @ValDesconto3, @TaxaIRS, @IncidIRS, @ValorIRS, @OrigemData, @OrigemSeccao, @Referencias, @ImpostoSujeitoIVA, @ImpostoIVA, @ImpostoNaoSujeitoIVA, @Imagem, @CampoAuxiliar1, @CampoAuxiliar2, @CampoAuxiliar3) ";
						cmdSQLWEFaturaLin.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = drEnc["Tipo"];
						cmdSQLWEFaturaLin.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = drEnc["NumEnc"];
						cmdSQLWEFaturaLin.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = drEnc["Ano"];
						cmdSQLWEFaturaLin.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = drEncLin["Identifica"];
						cmdSQLWEFaturaLin.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = drEncLin["CodProduto"];
						cmdSQLWEFaturaLin.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = drEncLin["Descricao"];
						cmdSQLWEFaturaLin.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = drEncLin["UnidadeVenda"];
						cmdSQLWEFaturaLin.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = drEncLin["ObsLinha"];
						cmdSQLWEFaturaLin.Parameters.Add("@Preco", SqlDbType.Money).Value = drEncLin["PrecoVenda"];
						cmdSQLWEFaturaLin.Parameters.Add("@Quantidade", SqlDbType.Money).Value = drEncLin["Quantidade"];
						// ValorIliquido and ValorIva pass through MainMod.drdecimal. The other
						// amounts go in exactly as read from SQLite.
						cmdSQLWEFaturaLin.Parameters.Add("@ValorIliquido", SqlDbType.Money).Value = MainMod.drdecimal(drEncLin["TotalIliquido"]);
						cmdSQLWEFaturaLin.Parameters.Add("@ValorDesconto", SqlDbType.Money).Value = drEncLin["TotalDesconto"];
						cmdSQLWEFaturaLin.Parameters.Add("@ValorIva", SqlDbType.Money).Value = MainMod.drdecimal(drEncLin["TotalIva"]);
						cmdSQLWEFaturaLin.Parameters.Add("@TabIva", SqlDbType.VarChar, 10).Value = drEncLin["IvaTabVenda"];
						cmdSQLWEFaturaLin.Parameters.Add("@TaxaIva", SqlDbType.Money).Value = drEncLin["IvaTaxaVenda"];
						cmdSQLWEFaturaLin.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = drEncLin["Desc1"];
						cmdSQLWEFaturaLin.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = drEncLin["Desc2"];
						cmdSQLWEFaturaLin.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = drEncLin["Desc3"];
						cmdSQLWEFaturaLin.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = drEncLin["ValDesconto1"];
						cmdSQLWEFaturaLin.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = drEncLin["ValDesconto2"];
						cmdSQLWEFaturaLin.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = drEncLin["ValDesconto3"];
						cmdSQLWEFaturaLin.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = drEncLin["TaxaIRS"];
						cmdSQLWEFaturaLin.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = drEncLin["IncidIRS"];
						cmdSQLWEFaturaLin.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = drEncLin["ValorIRS"];
						cmdSQLWEFaturaLin.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = drEncLin["DataMov"];
						cmdSQLWEFaturaLin.Parameters.Add("@OrigemSeccao", SqlDbType.VarChar, 4).Value = "";
						cmdSQLWEFaturaLin.Parameters.Add("@Referencias", SqlDbType.Text).Value = "";
						cmdSQLWEFaturaLin.Parameters.Add("@ImpostoSujeitoIVA", SqlDbType.Money).Value = drEncLin["OutrosImpostos"];
						cmdSQLWEFaturaLin.Parameters.Add("@ImpostoIVA", SqlDbType.Money).Value = drEncLin["OutrosImpostos_IVA"];
						cmdSQLWEFaturaLin.Parameters.Add("@ImpostoNaoSujeitoIVA", SqlDbType.Money).Value = drEncLin["OutrosImpostos_SemIVA"];
						// Imagem gets an empty byte array and the three auxiliary text fields get
						// empty strings, so these columns receive empty values rather than NULL.
						cmdSQLWEFaturaLin.Parameters.Add("@Imagem", SqlDbType.Image).Value = new byte[] { };
						cmdSQLWEFaturaLin.Parameters.Add("@CampoAuxiliar1", SqlDbType.Text).Value = "";
						cmdSQLWEFaturaLin.Parameters.Add("@CampoAuxiliar2", SqlDbType.Text).Value = "";
						cmdSQLWEFaturaLin.Parameters.Add("@CampoAuxiliar3", SqlDbType.Text).Value = "";
						cmdSQLWEFaturaLin.ExecuteNonQuery();
					}

					// Insere o cabecalho do movimento de venda
					System.Data.DataTable dtMovEnc = new DataTable();
					SQLiteCommand cmdSQLiteEncCab = new SQLiteCommand();
					cmdSQLiteEncCab.Connection = conSQLite;
					cmdSQLiteEncCab.Transaction = transSQLite;
					StringBuilder sbSQLiteEncCab = new StringBuilder();
					// The header is read again with Select * because MovProcessos needs columns
					// the first query did not alias, such as the six VAT slots, Hash and CAE. If
					// no row comes back, no MovProcessos header is written and this order gets no
					// GeraHashElsif call.
					sbSQLiteEncCab.Append("Select *  ");
					sbSQLiteEncCab.Append(" from MovEnc Where IFNull(RegistoServer,0)=0 and Tipo=@tipo and Numero=@numero and Ano=@ano ");
					cmdSQLiteEncCab.CommandText = sbSQLiteEncCab.ToString();
					cmdSQLiteEncCab.Parameters.Add("@tipo", DbType.String).Value = drEnc["Tipo"];
					cmdSQLiteEncCab.Parameters.Add("@numero", DbType.String).Value = drEnc["NumEnc"];
					cmdSQLiteEncCab.Parameters.Add("@ano", DbType.String).Value = drEnc["Ano"];
					SQLiteDataAdapter daSQLiteEncCab = new SQLiteDataAdapter(cmdSQLiteEncCab);
					daSQLiteEncCab.Fill(dtMovEnc);
					if (dtMovEnc.Rows.Count > 0)
					{
						DataRow drEncCab = dtMovEnc.Rows[0];
						SqlCommand cmdSQLWEFatCab = new SqlCommand();
						cmdSQLWEFatCab.Transaction = transSQL;
						cmdSQLWEFatCab.Connection = conSQL;

						DataTable dtCliInfo = new DataTable();
						SqlCommand cmdSQLcliInfo = new SqlCommand();
						cmdSQLcliInfo.Connection = conSQL;
						cmdSQLcliInfo.Transaction = transSQL;
						// The client's fiscal data comes from the server's Clientes table, read
						// with nolock. A failed Fill is swallowed. If no row is returned, the
						// Rows[0] reads below throw, which reaches the outer catch and rolls back
						// the whole run.
						cmdSQLcliInfo.CommandText = "Select SujeitoPassivo,TipoRetencao,MotivoRetencao from Clientes with (nolock) Where Codigo=@cod";
						cmdSQLcliInfo.Parameters.Add("@cod", SqlDbType.VarChar, 10).Value = drEncCab["Codigo"];
						SqlDataAdapter daSQLCliInfo = new SqlDataAdapter(cmdSQLcliInfo);
						try
						{
							daSQLCliInfo.Fill(dtCliInfo);
						}
						catch (Exception)
						{
						}

						// TipoMovClassifica is written as the literal 'NE'. OrigemNumero links
						// this document to the climovenc number assigned above, even when no
						// climovenc row was written because Estado was not "N".
						cmdSQLWEFatCab.CommandText = "INSERT INTO MovProcessos (Tipo, Numero, Ano, Data, OrigemData, OrigemNumero, CustomerID, Entidade, Descricao, Morada, Localidade, CodPostal, Pais, Deferencia, Contribuinte, Valor, IVA, Desconto, IncidIRS, ValorIRS, TotalDoc, Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, Observa, ObservaExt, Utilizador, DataSys, Armazem, Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, SujeitoPassivo, TipoRetencao, MotivoRetencao, CAEEmpresa, CtrlTFS, Estado, Estado_DataSys, Estado_Motivo, Estado_Utilizador, Vendedor, Adjudicado, OrigemAuto, TipoMovClassifica, NumDocAT, QRCode, ATCUD) VALUES ( @Tipo, @Numero, @Ano, @Data, @OrigemData, @OrigemNumero, @CustomerID, @Entidade, @Descricao, @Morada, @Localidade, @CodPostal, @Pais, @Deferencia, @Contribuinte, @Valor, @IVA, @Desconto, @IncidIRS, @ValorIRS, @TotalDoc, @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, @Observa, @ObservaExt, @Utilizador, @DataSys, @Armazem, @Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @SujeitoPassivo, @TipoRetencao, @MotivoRetencao, @CAEEmpresa, @CtrlTFS, @Estado, @Estado_DataSys, @Estado_Motivo, @Estado_Utilizador, @Vendedor, @Adjudicado, @OrigemAuto, 'NE', @NumDocAT, @QRCode, @ATCUD) ";
						cmdSQLWEFatCab.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = drEncCab["Tipo"];
						cmdSQLWEFatCab.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = drEncCab["Numero"];
						cmdSQLWEFatCab.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = drEncCab["Ano"];
						cmdSQLWEFatCab.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = drEncCab["Data"];
						// OrigemData comes from the first query's DataPedido alias and Data from
						// the reread row. Both are MovEnc.Data, so they hold the same value.
						cmdSQLWEFatCab.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = drEnc["DataPedido"];
						cmdSQLWEFatCab.Parameters.Add("@OrigemNumero", SqlDbType.VarChar, 20).Value = NumEnc;
						cmdSQLWEFatCab.Parameters.Add("@CustomerID", SqlDbType.VarChar, 30).Value = "";
						cmdSQLWEFatCab.Parameters.Add("@Entidade", SqlDbType.VarChar, 10).Value = drEncCab["Codigo"];
						cmdSQLWEFatCab.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = drEncCab["Descricao"];
						cmdSQLWEFatCab.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = drEncCab["Morada"];
						cmdSQLWEFatCab.Parameters.Add("@Localidade", SqlDbType.VarChar, 50).Value = drEncCab["Local"];
						cmdSQLWEFatCab.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = drEncCab["CodPostal"];
						cmdSQLWEFatCab.Parameters.Add("@Pais", SqlDbType.VarChar, 5).Value = drEncCab["Pais"];
						cmdSQLWEFatCab.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = drEncCab["Deferencia"];
						cmdSQLWEFatCab.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = drEncCab["Contribuinte"];
						cmdSQLWEFatCab.Parameters.Add("@Valor", SqlDbType.Money).Value = drEncCab["Valor"];
						cmdSQLWEFatCab.Parameters.Add("@IVA", SqlDbType.Money).Value = drEncCab["Iva"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto", SqlDbType.Money).Value = drEncCab["Desconto"];
						cmdSQLWEFatCab.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = drEncCab["IncidIRS"];
						cmdSQLWEFatCab.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = drEncCab["ValorIRS"];
						cmdSQLWEFatCab.Parameters.Add("@TotalDoc", SqlDbType.Money).Value = drEncCab["TotalDoc"];
						cmdSQLWEFatCab.Parameters.Add("@Valor1", SqlDbType.Money).Value = drEncCab["Valor1"];
						cmdSQLWEFatCab.Parameters.Add("@Valor2", SqlDbType.Money).Value = drEncCab["Valor2"];
						cmdSQLWEFatCab.Parameters.Add("@Valor3", SqlDbType.Money).Value = drEncCab["Valor3"];
						cmdSQLWEFatCab.Parameters.Add("@Valor4", SqlDbType.Money).Value = drEncCab["Valor4"];
						cmdSQLWEFatCab.Parameters.Add("@Valor5", SqlDbType.Money).Value = drEncCab["Valor5"];
						cmdSQLWEFatCab.Parameters.Add("@Valor6", SqlDbType.Money).Value = drEncCab["Valor6"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto1", SqlDbType.Money).Value = drEncCab["Desconto1"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto2", SqlDbType.Money).Value = drEncCab["Desconto2"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto3", SqlDbType.Money).Value = drEncCab["Desconto3"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto4", SqlDbType.Money).Value = drEncCab["Desconto4"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto5", SqlDbType.Money).Value = drEncCab["Desconto5"];
						cmdSQLWEFatCab.Parameters.Add("@Desconto6", SqlDbType.Money).Value = drEncCab["Desconto6"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva1", SqlDbType.Money).Value = drEncCab["ValIva1"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva2", SqlDbType.Money).Value = drEncCab["ValIva2"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva3", SqlDbType.Money).Value = drEncCab["ValIva3"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva4", SqlDbType.Money).Value = drEncCab["ValIva4"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva5", SqlDbType.Money).Value = drEncCab["ValIva5"];
						cmdSQLWEFatCab.Parameters.Add("@ValIva6", SqlDbType.Money).Value = drEncCab["ValIva6"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = drEncCab["TaxIva1"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = drEncCab["TaxIva2"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = drEncCab["TaxIva3"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = drEncCab["TaxIva4"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva5", SqlDbType.Money).Value = drEncCab["TaxIva5"];
						cmdSQLWEFatCab.Parameters.Add("@TaxIva6", SqlDbType.Money).Value = drEncCab["TaxIva6"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva1", SqlDbType.VarChar, 2).Value = drEncCab["TabIva1"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva2", SqlDbType.VarChar, 2).Value = drEncCab["TabIva2"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva3", SqlDbType.VarChar, 2).Value = drEncCab["TabIva3"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva4", SqlDbType.VarChar, 2).Value = drEncCab["TabIva4"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva5", SqlDbType.VarChar, 2).Value = drEncCab["TabIva5"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva6", SqlDbType.VarChar, 2).Value = drEncCab["TabIva6"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva1MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva1MotivoIse"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva2MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva2MotivoIse"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva3MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva3MotivoIse"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva4MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva4MotivoIse"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva5MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva5MotivoIse"];
						cmdSQLWEFatCab.Parameters.Add("@TabIva6MotivoIse", SqlDbType.VarChar, 3).Value = drEncCab["TabIva6MotivoIse"];

						cmdSQLWEFatCab.Parameters.Add("@Observa", SqlDbType.Text).Value = drEncCab["Observa"];
						cmdSQLWEFatCab.Parameters.Add("@ObservaExt", SqlDbType.VarChar, 30).Value = "";
						cmdSQLWEFatCab.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = drEncCab["Utilizador"];
						cmdSQLWEFatCab.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drEncCab["DataSys"];
						cmdSQLWEFatCab.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = drEncCab["Armazem"];
						cmdSQLWEFatCab.Parameters.Add("@Hash", SqlDbType.Text).Value = drEncCab["Hash"];
						cmdSQLWEFatCab.Parameters.Add("@HashControl", SqlDbType.SmallInt).Value = drEncCab["HashControl"];
						cmdSQLWEFatCab.Parameters.Add("@NotaCertificacao", SqlDbType.VarChar, 110).Value = drEncCab["NotaCertificacao"];
						cmdSQLWEFatCab.Parameters.Add("@VersaoApp", SqlDbType.VarChar, 50).Value = drEncCab["VersaoApp"];
						// Hash_Elsif starts empty. After all inserts,
						// FenraTroGest.GeraHashElsif_AntesWeFatLine is called for each document of
						// this run.
						cmdSQLWEFatCab.Parameters.Add("@Hash_Elsif", SqlDbType.Text).Value = "";
						cmdSQLWEFatCab.Parameters.Add("@SujeitoPassivo", SqlDbType.SmallInt).Value = dtCliInfo.Rows[0]["SujeitoPassivo"];
						cmdSQLWEFatCab.Parameters.Add("@TipoRetencao", SqlDbType.VarChar, 3).Value = dtCliInfo.Rows[0]["TipoRetencao"];
						cmdSQLWEFatCab.Parameters.Add("@MotivoRetencao", SqlDbType.VarChar, 60).Value = dtCliInfo.Rows[0]["MotivoRetencao"];
						// Columns such as Pais, Hash, CAE, CtrlTFS and the Estado fields must
						// exist in the device's MovEnc. A missing one makes the lookup by name
						// throw, and the whole run rolls back.
						cmdSQLWEFatCab.Parameters.Add("@CAEEmpresa", SqlDbType.VarChar, 5).Value = drEncCab["CAE"];
						cmdSQLWEFatCab.Parameters.Add("@CtrlTFS", SqlDbType.SmallInt).Value = drEncCab["CtrlTFS"];
						cmdSQLWEFatCab.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = drEncCab["Estado"];
						cmdSQLWEFatCab.Parameters.Add("@Estado_DataSys", SqlDbType.DateTime).Value = drEncCab["Estado_DataSys"];
						cmdSQLWEFatCab.Parameters.Add("@Estado_Motivo", SqlDbType.VarChar, 50).Value = drEncCab["Estado_Motivo"];
						cmdSQLWEFatCab.Parameters.Add("@Estado_Utilizador", SqlDbType.VarChar, 2).Value = drEncCab["Estado_Utilizador"];
						cmdSQLWEFatCab.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = drEncCab["Vendedor"];
						cmdSQLWEFatCab.Parameters.Add("@Adjudicado", SqlDbType.SmallInt).Value = 0;
						cmdSQLWEFatCab.Parameters.Add("@OrigemAuto", SqlDbType.VarChar, 4).Value = "";
						cmdSQLWEFatCab.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = drEncCab["NumDocAT"];
						cmdSQLWEFatCab.Parameters.Add("@QRCode", SqlDbType.Text).Value = drEncCab["QRCode"];
						cmdSQLWEFatCab.Parameters.Add("@ATCUD", SqlDbType.Text).Value = drEncCab["ATCUD"];
						cmdSQLWEFatCab.ExecuteNonQuery();

					}
					daSQLiteEncCab.Dispose();
					cmdSQLiteEncCab.Dispose();
				}

				// passar impostos movProdutos
				System.Data.DataTable dtMovProdutosImpostos = new DataTable();
				SQLiteCommand cmdSQLiteMovProdutosImpostos = new SQLiteCommand();
				cmdSQLiteMovProdutosImpostos.Connection = conSQLite;
				cmdSQLiteMovProdutosImpostos.Transaction = transSQLite;
				// All pending tax rows are copied in one pass, not per header. Only rows whose
				// Tipo is longer than three characters and whose Numero is not empty are taken, so
				// a three-character Tipo is skipped. string.Format has no placeholders here and
				// returns the text unchanged.
				cmdSQLiteMovProdutosImpostos.CommandText = string.Format("Select Tipo,Numero,Ano,Identifica,CodigoImposto,ValorUnitario,Imposto,TabIVA,ValorIva,TaxaIva,ifnull(MotivoIseIva,'') as MotivoIseIva from ImpostosMovProduto Where IFNull(RegistoServer,0)=0 and length(Tipo)>3 and length(Numero)>0 ");
				SQLiteDataAdapter daSQLiteMovProdutosImpostos = new SQLiteDataAdapter(cmdSQLiteMovProdutosImpostos);
				daSQLiteMovProdutosImpostos.Fill(dtMovProdutosImpostos);
				daSQLiteMovProdutosImpostos.Dispose();
				cmdSQLiteMovProdutosImpostos.Dispose();
				StringBuilder sbInserirImposto = new StringBuilder();
				sbInserirImposto.Append("INSERT INTO MovProcessosImpostos (Tipo, Numero, Ano, Identifica, CodigoImposto, ValorUnitario, Imposto, TabIVA, ValorIva, TaxaIva, MotivoIseIva) ");
				sbInserirImposto.Append("VALUES (@Tipo, @Numero, @Ano, @Identifica, @CodigoImposto, @ValorUnitario, @Imposto, @TabIVA, @ValorIva, @TaxaIva, @MotivoIseIva)");
				SqlCommand cmdSQLMovProdutosImpostos = new SqlCommand();
				// The parameters are created once with their types and sizes; only their values
				// change for each row.
				cmdSQLMovProdutosImpostos.Parameters.Add("@Tipo", SqlDbType.VarChar, 10);
				cmdSQLMovProdutosImpostos.Parameters.Add("@Numero", SqlDbType.VarChar, 10);
				cmdSQLMovProdutosImpostos.Parameters.Add("@Ano", SqlDbType.VarChar, 4);
				cmdSQLMovProdutosImpostos.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
				cmdSQLMovProdutosImpostos.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 10);
				cmdSQLMovProdutosImpostos.Parameters.Add("@ValorUnitario", SqlDbType.Money);
				cmdSQLMovProdutosImpostos.Parameters.Add("@Imposto", SqlDbType.Money);
				cmdSQLMovProdutosImpostos.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2);
				cmdSQLMovProdutosImpostos.Parameters.Add("@ValorIva", SqlDbType.Money);
				cmdSQLMovProdutosImpostos.Parameters.Add("@TaxaIva", SqlDbType.Money);
				cmdSQLMovProdutosImpostos.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3);
				cmdSQLMovProdutosImpostos.Connection = conSQL;
				cmdSQLMovProdutosImpostos.Transaction = transSQL;
				cmdSQLMovProdutosImpostos.CommandText = sbInserirImposto.ToString();
				foreach (DataRow drImp in dtMovProdutosImpostos.Rows)
				{
					cmdSQLMovProdutosImpostos.Parameters["@Tipo"].Value = drImp["Tipo"];
					cmdSQLMovProdutosImpostos.Parameters["@Numero"].Value = drImp["Numero"];
					cmdSQLMovProdutosImpostos.Parameters["@Ano"].Value = drImp["Ano"];
					cmdSQLMovProdutosImpostos.Parameters["@Identifica"].Value = drImp["Identifica"];
					cmdSQLMovProdutosImpostos.Parameters["@CodigoImposto"].Value = drImp["CodigoImposto"];
					cmdSQLMovProdutosImpostos.Parameters["@ValorUnitario"].Value = drImp["ValorUnitario"];
					cmdSQLMovProdutosImpostos.Parameters["@Imposto"].Value = drImp["Imposto"];
					cmdSQLMovProdutosImpostos.Parameters["@TabIVA"].Value = drImp["TabIVA"];
					cmdSQLMovProdutosImpostos.Parameters["@ValorIva"].Value = drImp["ValorIva"];
					cmdSQLMovProdutosImpostos.Parameters["@TaxaIva"].Value = drImp["TaxaIva"];
					cmdSQLMovProdutosImpostos.Parameters["@MotivoIseIva"].Value = drImp["MotivoIseIva"];
					cmdSQLMovProdutosImpostos.ExecuteNonQuery();
				}

				System.Data.DataTable dtMovPro = new DataTable();
				SqlCommand cmdSQLMovPro = new SqlCommand();
				cmdSQLMovPro.Connection = conSQL;
				cmdSQLMovPro.Transaction = transSQL;
				StringBuilder sbSQLMovPro = new StringBuilder();
				// Joins MovProcessos to this run's key rows. A key whose document was never
				// inserted, for example when the header reread found nothing, has no match and
				// gets no call.
				sbSQLMovPro.Append("Select MovProcessos.VersaoApp, ChavesAWVendedor.Modulo,ChavesAWVendedor.Tipo,ChavesAWVendedor.Numero,ChavesAWVendedor.Ano from MovProcessos with(nolock) ");
				sbSQLMovPro.Append(" Inner Join ChavesAWVendedor with(nolock) on ChavesAWVendedor.Tipo=MovProcessos.Tipo and ChavesAWVendedor.Numero=MovProcessos.Numero and ChavesAWVendedor.Ano=MovProcessos.Ano ");
				sbSQLMovPro.Append(" Where ChavesAWVendedor.Identifica=@identifica ");
				cmdSQLMovPro.CommandText = sbSQLMovPro.ToString();
				// The parameter is 40 characters wide, which holds the 36-character GUID string.
				cmdSQLMovPro.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = identifica;
				SqlDataAdapter daSQLMovPro = new SqlDataAdapter(cmdSQLMovPro);
				daSQLMovPro.Fill(dtMovPro);
				foreach (DataRow drMovPro in dtMovPro.Rows)
				{
					string tipo, numero, ano, modulo, versaoapp;
					tipo = drMovPro["Tipo"].ToString(); numero = drMovPro["Numero"].ToString(); ano = drMovPro["Ano"].ToString(); modulo = drMovPro["Modulo"].ToString(); versaoapp = drMovPro["VersaoApp"].ToString();
					// Each document found is passed with its Modulo, Tipo, Numero, Ano and
					// VersaoApp to FenraTroGest.GeraHashElsif_AntesWeFatLine. The call runs on
					// conSQL inside transSQL and also receives this method's assembly argument.
					FenraTroGest.GeraHashElsif_AntesWeFatLine(conSQL, transSQL, assembly, modulo, tipo, numero, ano, true, 0, versaoapp);
				}
				cmdSQLMovPro.Parameters.Clear();
				cmdSQLMovPro.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = identifica;
				// Both the key inserts and this delete run in transSQL, so the key rows never
				// outlive the run, whether it commits or rolls back.
				cmdSQLMovPro.CommandText = " Delete from ChavesAWVendedor Where Identifica=@identifica ";
				cmdSQLMovPro.ExecuteNonQuery();
				#endregion
				}
				catch (Exception ex1)
				{
					#region Erro

					// Any exception in the product, order, tax or key steps ends here. Both
					// transactions are rolled back, all three connections are closed and the
					// message is returned with "exp_". The device file is not deleted on this
					// path.
					cmdSQLite.Dispose();
					transSQL.Rollback();
					transSQLite.Rollback();
					transSQLite.Dispose();
					transSQL.Dispose();
					conSQL.Close();
					conSQLite.Close();
					conSQLAux.Close();
					return "exp_" + ex1.Message;

					#endregion
				}
			// The second phase continues on the same open transactions. A failure here therefore
			// also undoes everything the first phase wrote on both sides.
			try
			{
				#region FORMULARIO DE COMUNICAÇÃO AO PDA
				// Sincroniza tabela de Form
				SQLiteCommand cmdSQLiteElsifFormCom = new SQLiteCommand();
				cmdSQLiteElsifFormCom.Connection = conSQLite;
				SQLiteCommand cmdSQLiteOpen = new SQLiteCommand();
				cmdSQLiteOpen.Connection = conSQLite;
				StringBuilder sbquery = new StringBuilder();
				sbquery.Append(" Select * from concorrencia ");
				cmdSQLiteOpen.CommandText = sbquery.ToString();
				cmdSQLiteOpen.Connection = conSQLite;
				DataTable dt = new DataTable();
				SQLiteDataAdapter da = new SQLiteDataAdapter(cmdSQLiteOpen);
				da.Fill(dt);
				da.Dispose();
				// Each competitor-price row is checked against PDA_Concorrencia by Vendedor, Data,
				// Produto and Guid on conSQLAux. It is inserted on conSQL only when no match
				// exists. With (NoLock) lets the check read without waiting on locks held by
				// transSQL.
				foreach (DataRow dr in dt.Rows)
				{
					SqlCommand cmdSQL1 = new SqlCommand();
					cmdSQL1.Connection = conSQLAux;
					cmdSQL1.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
					// Values are trimmed for both the check and the insert, so the stored values
					// are the ones compared on the next run.
					cmdSQL1.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = dr["data"].ToString().Trim();
					cmdSQL1.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = dr["produto"].ToString().Trim();
					cmdSQL1.Parameters.Add("@guid", SqlDbType.VarChar, 40).Value = dr["guid"].ToString().Trim();
					StringBuilder sb1 = new StringBuilder();
					sb1.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Concorrencia With (NoLock) ");
					sb1.Append("Where Vendedor=@Vendedor ");
					sb1.Append("And Data=@Data ");
					sb1.Append("And Produto=@Produto ");
					sb1.Append("And Guid=@guid");
					cmdSQL1.CommandText = sb1.ToString();
					int contagem = MainMod.drint(cmdSQL1.ExecuteScalar());
					cmdSQL1.Dispose();
					if (contagem == 0)
					{
						SqlCommand cmdSQLInsere = new SqlCommand();
						cmdSQLInsere.Connection = conSQL;
						cmdSQLInsere.Transaction = transSQL;
						StringBuilder sbInsere = new StringBuilder();
						sbInsere.Append("INSERT INTO PDA_concorrencia ");
						sbInsere.Append("(vendedor,data,produto,concorrente,preco,observa,guid,utilizador,datasys)");
						// Utilizador is fixed to '00' and DataSys takes the database server's
						// time.
						sbInsere.Append("VALUES (@vendedor,@data,@produto,@concorrente,@preco,@observa,@guid,'00',getdate())");
						cmdSQLInsere.CommandText = sbInsere.ToString();
						cmdSQLInsere.Parameters.Clear();
						cmdSQLInsere.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
						cmdSQLInsere.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = dr["data"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = dr["produto"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@concorrente", SqlDbType.VarChar, 50).Value = dr["concorrente"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@preco", SqlDbType.Money).Value = dr["preco"];
						cmdSQLInsere.Parameters.Add("@observa", SqlDbType.VarChar, 50).Value = dr["observa"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@guid", SqlDbType.VarChar, 40).Value = dr["guid"].ToString().Trim();
						// A failed insert is ignored. Its source row is still cleared from the
						// device by the delete after the loop.
						try
						{
							cmdSQLInsere.ExecuteNonQuery();
						}
						catch { }
					}
				}
				// The device table is emptied inside transSQLite after the loop. On rollback its
				// rows come back and are offered again on the next run, when the duplicate check
				// skips any already on the server.
				cmdSQLiteElsifFormCom.CommandText = "Delete from concorrencia";
				cmdSQLiteElsifFormCom.ExecuteNonQuery();
				sbquery = new StringBuilder();
				sbquery.Append(" Select * from visitas ");
				cmdSQLiteOpen.CommandText = sbquery.ToString();
				cmdSQLiteOpen.Connection = conSQLite;
				dt = new System.Data.DataTable();
				da.Dispose();
				da = new SQLiteDataAdapter(cmdSQLiteOpen);
				da.Fill(dt);
				da.Dispose();
				cmdSQLiteOpen.Dispose();
				// Visits follow the same steps: duplicates are judged by Vendedor, Cliente, Data
				// and Hora, inserts go through transSQL, and the device table is emptied
				// afterwards.
				foreach (DataRow dr in dt.Rows)
				{
					SqlCommand cmdSQL1 = new SqlCommand();
					cmdSQL1.Connection = conSQLAux;
					cmdSQL1.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
					cmdSQL1.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = dr["Cliente"].ToString().Trim();
					cmdSQL1.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = dr["data"].ToString().Trim();
					cmdSQL1.Parameters.Add("@Hora", SqlDbType.VarChar, 10).Value = dr["Hora"].ToString().Trim();
					StringBuilder sb1 = new StringBuilder();
					sb1.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Visitas With (NoLock) ");
					sb1.Append("Where Vendedor=@Vendedor ");
					sb1.Append("And Cliente=@Cliente ");
					sb1.Append("And Data=@Data ");
					sb1.Append("And Hora=@Hora ");
					cmdSQL1.CommandText = sb1.ToString();
					int contagem = MainMod.drint(cmdSQL1.ExecuteScalar());
					cmdSQL1.Dispose();
					if (contagem == 0)
					{
						SqlCommand cmdSQLInsere = new SqlCommand();
						cmdSQLInsere.Connection = conSQL;
						cmdSQLInsere.Transaction = transSQL;
						StringBuilder sbInsere = new StringBuilder();
						sbInsere.Append("INSERT INTO PDA_visitas ");
						sbInsere.Append("(vendedor,cliente,data,hora,utilizador,datasys)");
						sbInsere.Append("VALUES (@vendedor,@cliente,@data,@hora,'00',getdate()) ");
						cmdSQLInsere.CommandText = sbInsere.ToString();
						cmdSQLInsere.Parameters.Clear();
						cmdSQLInsere.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
						cmdSQLInsere.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = dr["cliente"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = dr["data"].ToString().Trim();
						cmdSQLInsere.Parameters.Add("@hora", SqlDbType.VarChar, 5).Value = dr["hora"].ToString().Trim();
						try
						{
							cmdSQLInsere.ExecuteNonQuery();
						}
						catch { }
					}
				}
				cmdSQLiteElsifFormCom.CommandText = "Delete from visitas";
				cmdSQLiteElsifFormCom.ExecuteNonQuery();
				cmdSQLiteElsifFormCom.Dispose();
				#endregion

				#region RECIBOS
				// SINCRONIZAR RECIBOS
				SQLiteCommand cmdSQLiteRecibos = new SQLiteCommand();
				StringBuilder sbqRecibos = new StringBuilder();
				// Returns one row per receipt line, joined to its receipt and the client's name,
				// for receipts whose EnviadoSQL is 'N', ordered by date and client. A receipt with
				// two lines produces two rows.
				sbqRecibos.Append(" Select reciboslin.*,Recibos.DataSys,Recibos.NotaCertificacao,Recibos.Hash,Recibos.HashControl,Recibos.Estado as RecEstado, Recibos.Tipo,Recibos.Numero,Recibos.PagaComo,Recibos.EnviadoECN,Recibos.Cliente,Recibos.Data,clientes.Descricao as NomeCliente, Recibos.QRCode, Recibos.NumDocAT, Recibos.ATCUD ");
				sbqRecibos.Append(" from reciboslin");
				sbqRecibos.Append(" inner join Recibos on Reciboslin.Cliente=Recibos.Cliente and RecibosLin.ReciboTipo=Recibos.Tipo and RecibosLin.ReciboNum=Recibos.Numero ");
				sbqRecibos.Append(" inner join clientes on Recibos.cliente=clientes.codigo");
				sbqRecibos.Append(" Where Recibos.EnviadoSQL='N' ");
				sbqRecibos.Append(" order by recibos.data,recibos.cliente");

				cmdSQLiteRecibos.CommandText = sbqRecibos.ToString();
				cmdSQLiteRecibos.Connection = conSQLite;
				DataTable dtRecibos = new DataTable();
				SQLiteDataAdapter daSQLiteRecibos = new SQLiteDataAdapter(cmdSQLiteRecibos);
				daSQLiteRecibos.Fill(dtRecibos);
				foreach (DataRow drRecibos in dtRecibos.Rows)
				{
					// numregisto must be present and convertible to an int. Otherwise
					// Convert.ToInt32 throws and the whole run rolls back.
					int rec_numregisto = Convert.ToInt32(drRecibos["numregisto"]);
					string rec_enviar = drRecibos["enviadoecn"].ToString().Trim();
					string rec_cliente = drRecibos["cliente"].ToString().Trim();
					string rec_cliente_nome = drRecibos["NomeCliente"].ToString().Trim();
					// Client, date and state fields are trimmed, while receipt and document
					// numbers are used as stored. The same values feed both the duplicate check
					// and the insert, so the two stay consistent.
					string rec_data = drRecibos["data"].ToString().Trim();
					string rec_tipo = drRecibos["Tipo"].ToString();
					string rec_numero = drRecibos["Numero"].ToString();
					string rec_doctipo = drRecibos["doctipo"].ToString();
					string rec_docnum = drRecibos["docnum"].ToString();
					string rec_docdata = drRecibos["docdata"].ToString();
					decimal rec_docvalor = MainMod.drdecimal(drRecibos["docvalor"]);
					string rec_pagacomo = drRecibos["pagacomo"].ToString();
					string rec_estado = drRecibos["RecEstado"].ToString().Trim();
					string rec_creditotipo = drRecibos["creditotipo"].ToString().Trim();
					string rec_creditonum = drRecibos["creditonum"].ToString().Trim();
					string rec_creditodata = drRecibos["creditodata"].ToString().Trim();
					string rec_hash = drRecibos["Hash"].ToString();
					int rec_hashcontrol = MainMod.drint(drRecibos["HashControl"]);
					string rec_notacertificacao = drRecibos["NotaCertificacao"].ToString();
					string Qrcode = drRecibos["QRCode"].ToString();
					string NumDocAT = drRecibos["NumDocAT"].ToString();
					string AtCud = drRecibos["ATCUD"].ToString();
					// The duplicate check runs on conSQLAux against PDA_Recibos. It uses the
					// receipt key plus the settled document and credit document keys, so each
					// receipt line is matched on its own.
					SqlCommand cmdSQLVendedor = new SqlCommand();
					cmdSQLVendedor.Connection = conSQLAux;
					cmdSQLVendedor.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = rec_tipo;
					cmdSQLVendedor.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = rec_numero;
					cmdSQLVendedor.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = rec_data;
					cmdSQLVendedor.Parameters.Add("@DocTipo", SqlDbType.VarChar, 3).Value = rec_doctipo;
					cmdSQLVendedor.Parameters.Add("@DocNumero", SqlDbType.VarChar, 8).Value = rec_docnum;
					cmdSQLVendedor.Parameters.Add("@DocData", SqlDbType.VarChar, 10).Value = rec_docdata;
					cmdSQLVendedor.Parameters.Add("@CreditoTipo", SqlDbType.VarChar, 3).Value = rec_creditotipo;
					cmdSQLVendedor.Parameters.Add("@CreditoNumero", SqlDbType.VarChar, 8).Value = rec_creditonum;
					cmdSQLVendedor.Parameters.Add("@CreditoData", SqlDbType.VarChar, 10).Value = rec_creditodata;
					StringBuilder sbVendedor = new StringBuilder();
					sbVendedor.Append("Select IsNull(Count(NumRegisto),0) as Contagem from PDA_Recibos With (NoLock) ");
					sbVendedor.Append("Where RecTipo=@Tipo ");
					sbVendedor.Append("and RecNumero=@Numero ");
					sbVendedor.Append("and RecData=@Data ");
					sbVendedor.Append("and DocTipo=@DocTipo ");
					sbVendedor.Append("and DocNumero=@DocNumero ");
					sbVendedor.Append("and DocData=@DocData ");
					sbVendedor.Append("and CreditoTipo=@CreditoTipo ");
					sbVendedor.Append("and CreditoNumero=@CreditoNumero ");
					sbVendedor.Append("and CreditoData=@CreditoData ");
					cmdSQLVendedor.CommandText = sbVendedor.ToString();
					int contagem = MainMod.drint(cmdSQLVendedor.ExecuteScalar());
					cmdSQLVendedor.Dispose();
					if (contagem == 0)
					{
						SqlCommand cmdSQLRecibo = new SqlCommand();
						cmdSQLRecibo.Connection = conSQL;
						cmdSQLRecibo.Transaction = transSQL;
						StringBuilder sbRecibo = new StringBuilder();
						sbRecibo.Append("INSERT INTO PDA_Recibos ");
						sbRecibo.Append("(Hash,HashControl,NotaCertificacao,DataSys,estado,enviadoecn,vendedor,cliente,rectipo,recnumero,recdata,doctipo,docnumero,docdata,docvalor,pagacomo,creditotipo,creditonumero,creditodata, QRCode, NumDocAT, ATCUD)");
						sbRecibo.Append("VALUES (@Hash,@HashControl,@NotaCertificacao,@DataSys,@estado,@enviadoecn,@vendedor,@cliente,@rectipo,@recnumero,@recdata,@doctipo,@docnumero,@docdata,@docvalor,@pagacomo,@creditotipo,@creditonumero,@creditodata, @QRCode, @NumDocAT, @ATCUD)");
						cmdSQLRecibo.CommandText = sbRecibo.ToString();
						cmdSQLRecibo.Parameters.Clear();
						cmdSQLRecibo.Parameters.Add("@estado", SqlDbType.VarChar, 1).Value = rec_estado;
						cmdSQLRecibo.Parameters.Add("@enviadoecn", SqlDbType.VarChar, 1).Value = rec_enviar;
						// The receipt's vendedor comes from the method's Vendedor argument, not
						// from the device row.
						cmdSQLRecibo.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
						cmdSQLRecibo.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = rec_cliente;
						cmdSQLRecibo.Parameters.Add("@rectipo", SqlDbType.VarChar, 3).Value = rec_tipo;
						cmdSQLRecibo.Parameters.Add("@recnumero", SqlDbType.VarChar, 8).Value = rec_numero;
						cmdSQLRecibo.Parameters.Add("@recdata", SqlDbType.VarChar, 10).Value = rec_data;
						cmdSQLRecibo.Parameters.Add("@doctipo", SqlDbType.VarChar, 3).Value = rec_doctipo;
						cmdSQLRecibo.Parameters.Add("@docnumero", SqlDbType.VarChar, 8).Value = rec_docnum;
						cmdSQLRecibo.Parameters.Add("@docdata", SqlDbType.VarChar, 10).Value = rec_docdata;
						cmdSQLRecibo.Parameters.Add("@docvalor", SqlDbType.Money).Value = rec_docvalor;
						cmdSQLRecibo.Parameters.Add("@pagacomo", SqlDbType.VarChar, 1).Value = rec_pagacomo;
						cmdSQLRecibo.Parameters.Add("@creditotipo", SqlDbType.VarChar, 3).Value = rec_creditotipo;
						cmdSQLRecibo.Parameters.Add("@creditonumero", SqlDbType.VarChar, 8).Value = rec_creditonum;
						cmdSQLRecibo.Parameters.Add("@creditodata", SqlDbType.VarChar, 10).Value = rec_creditodata;
						cmdSQLRecibo.Parameters.Add("@Hash", SqlDbType.Text).Value = rec_hash;
						cmdSQLRecibo.Parameters.Add("@HashControl", SqlDbType.Int).Value = rec_hashcontrol;
						cmdSQLRecibo.Parameters.Add("@NotaCertificacao", SqlDbType.VarChar, 100).Value = rec_notacertificacao;
						cmdSQLRecibo.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = drRecibos["DataSys"];
						cmdSQLRecibo.Parameters.Add("@QRCode", SqlDbType.Text).Value = Qrcode;
						cmdSQLRecibo.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = NumDocAT;
						cmdSQLRecibo.Parameters.Add("@ATCUD", SqlDbType.VarChar, 30).Value = AtCud;
						cmdSQLRecibo.ExecuteNonQuery();
						cmdSQLRecibo.Dispose();
						// The sent mark is written in transSQLite. On rollback the receipt keeps
						// EnviadoSQL 'N' and is offered again on the next run.
						SQLiteCommand cmdSQLupdelete = new SQLiteCommand();
						cmdSQLupdelete.Connection = conSQLite;
						cmdSQLupdelete.Parameters.Clear();
						cmdSQLupdelete.Transaction = transSQLite;
						cmdSQLupdelete.Parameters.Add("@cliente", DbType.String).Value = rec_cliente;
						cmdSQLupdelete.Parameters.Add("@rectipo", DbType.String).Value = rec_tipo;
						cmdSQLupdelete.Parameters.Add("@recnumero", DbType.String).Value = rec_numero;
						// The whole receipt is marked sent after each inserted line. For a
						// two-line receipt, the first line marks it 'S', but the second line is
						// already in dtRecibos, so it is still checked and inserted.
						cmdSQLupdelete.CommandText = "Update Recibos Set EnviadoSQL='S' Where tipo=@rectipo and numero=@recnumero and cliente=@cliente";
						cmdSQLupdelete.ExecuteNonQuery();
						cmdSQLupdelete.Dispose();
						sbRecibo = null;
					}
				}
				// SQL Server commits first, then SQLite. resposta stays "0" only if both commits
				// finish without an exception.
				transSQL.Commit();
				transSQLite.Commit();
				da.Dispose();
				daSQLiteRecibos.Dispose();
				cmdSQLiteRecibos.Dispose();

				#endregion
			}
			catch (Exception ex)
			{
				// A failure in this phase rolls back both sides but does not return. Cleanup still
				// runs, the device file is kept, and the error text is returned at the end.
				transSQLite.Rollback();
				transSQL.Rollback();
				resposta = "exp_" + ex.Message;
			}
			
			// FECHAR O WE-SQL
			conSQLite.Close();
			conSQL.Close();
			transSQL.Dispose();
			transSQLite.Dispose();
			daSQLiteGeraChaves.Dispose();
			conSQLite.Dispose();
			conSQL.Dispose();
			conSQLAux.Close();
			conSQLAux.Dispose();

			// ELIMINAR
			try
			{
				// The device file is removed only when the whole run succeeded, so a rolled back
				// file can be sent again. A failed delete is ignored.
				if (resposta == "0")
					System.IO.File.Delete(db_file);
			}
			catch { }
			}

			// Returns "0" after a full success, or "exp_" with the second-phase error. Every other
			// outcome returned earlier.
			return resposta;
			
		}

		/// <summary>
		/// Decides whether ficheiro resolves to a path strictly inside pasta. Both are turned into
		/// full paths, which resolves "." and ".." parts, and the base gets a trailing separator so
		/// a sibling folder sharing the prefix does not match. With pasta "C:\Base", "C:\Base\a.db"
		/// passes, while "C:\Base2\a.db", "C:\Base\..\a.db" and "C:\Base" itself fail.
		/// </summary>
		private static bool FicheiroDentroDaPasta(string pasta, string ficheiro)
		{
			try
			{
				// Appending the separator before resolving makes "C:\Base" and "C:\Base\" give the
				// same base. The check below adds the platform's separator if the resolved base
				// still lacks one.
				string basePath = System.IO.Path.GetFullPath(pasta + "\\");
				if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					basePath += System.IO.Path.DirectorySeparatorChar;
				string fullPath = System.IO.Path.GetFullPath(ficheiro);
				// The length test rejects the base folder itself, and the prefix test ignores
				// case.
				return fullPath.Length > basePath.Length &&
					fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// Any exception from resolving either path, such as invalid characters in the
				// name, is treated as a file outside the folder.
				return false;
			}
		}

	}
}
