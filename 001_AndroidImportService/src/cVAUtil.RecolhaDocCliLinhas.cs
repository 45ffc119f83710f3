/*
 * Server-side handlers that act on a SQL Server database: adding and deleting lines of a
 * customer's open documents, exporting locations as a SQLite file, and importing an uploaded
 * SQLite file of compositions. Each public method that takes pp returns an empty string unless pp
 * equals one fixed value. The three document handlers then check the contract expiry through
 * CVerbaLic before passing the call to a private method ending in 0 that does the work. Results
 * are strings: empty or a value from CVerba on success, and a message prefixed with exp_ (exx_ for
 * an exception while writing a line) on failure.
 */
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using System;
using System.Net.Mail;
using HtmlAgilityPack;
using System.Drawing.Printing;
using System.Xml.XPath;
using System.Data.OleDb;

namespace AndroidImportService
{
  public partial class cVAUtil
  {
		/// <summary>
		/// Argument bundle whose string fields default to empty and int fields to zero; db_filename
		/// has no initializer, so it starts as null.
		/// </summary>
		private class bgwArgs_VAUTIL_CriaDB
		{
			public string db_filename;
			public string i_pp = "";
			public string i_ser = "";
			public string i_db = "";
			public string i_l = "";
			public string i_p = "";
			public int UC = 0;
			public int UT = 0;
			public int UI = 0;
			public int UFF = 0;
			public int UFC = 0;
			public int UOB = 0;
			public int IMG = 0;
			public int UETIQ = 0;
			public string listalocalizacoes = "";
			public string connstrLite = "";
		}

		/// <summary>
		/// Same pattern as the class above: strings default to empty, and db_filename starts as
		/// null.
		/// </summary>
		private class bgwArgs_VAUTIL_ContagemExist
		{
			public string db_filename;
			public string i_pp = "";
			public string i_ser = "";
			public string i_db = "";
			public string i_l = "";
			public string i_p = "";
			public string utilizador = "";
			public string deviceid = "";
			public string i_lser = "";
			public string i_ll = "";
			public string i_lp = "";
			public string fornecedor = "";
			public string grupo = "";
			public string familia = "";
			public string subfamilia = "";
			public string situacao = "";
			public string connstrLite = "";
		}

    /// <summary>
    /// Adds one line to a customer's open document, after a pp gate and a licence expiry check; the
    /// parameters sl, ul and pl are accepted but not passed on.
    /// </summary>
    public string VAUtil_OL_RecolhaDocCli_Ins_GravaLinha(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
		  string identifica, string tipomov, string cliente, string produto, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, string observacoes, string localizacao, string ref0, string ref1, string refdtvalidade,
			string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda,
			int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod, decimal outuniquant,
			string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor,
			string saft_serialnumber, bool cliproval_fixapreco, bool cliproval_fixadesc)
    {
			string resultado = "";

			// Any pp other than this exact value gets an empty string, before any database access.
			if (pp != 451263)
			{
				// ponto de partida
				return "";
			}

			string lb_erro = "";
			try
			{
				CVerbaLic license = new CVerbaLic();
				// When LicInfo returns false, the expiry test is skipped and the call goes on to
				// the work method.
				if (license.LicInfo(sqlServer, uid, pwd, dbName, ref lb_erro))
				{
					// Ordinal-style string comparison of two dates; it orders correctly only when
					// the licence date is also zero-padded yyyy-MM-dd, because then text order
					// equals date order.
					if (license.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
					{
						return string.Format("exp_{0} {1}", "Contrato Expirado a", license.getDataExpiraContrato());
					}
				}
			}
			catch (System.Exception excep)
			{
				// lb_erro is passed by ref to LicInfo, so any text it set before throwing is
				// appended after the exception message.
				return string.Format("exp_{0}\r\n{1}", excep.Message, lb_erro);
			}
			return VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0(sqlServer, dbName, uid, pwd, identifica, tipomov, cliente, produto, quantidade, preco, d1, d2, d3, observacoes, localizacao, ref0, ref1, refdtvalidade, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor, saft_serialnumber, cliproval_fixapreco, cliproval_fixadesc);
		}

		/// <summary>
		/// What VAUtil_OL_RecolhaDocCli_Ins_GravaLinha does once the licence check above lets it through.
		/// </summary>
		private string VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0(string sqlServer, string dbName, string uid, string pwd,
		  string identifica, string tipomov, string cliente, string produto, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, string observacoes, string localizacao, string ref0, string ref1, string refdtvalidade,
			string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda,
			int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod, decimal outuniquant,
			string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor,
			string saft_serialnumber, bool cliproval_fixapreco, bool cliproval_fixadesc)
		{
			string resultado = "";

			// Checks run in this order and the first failure is returned, so a call missing both
			// location and customer reports only the location. Trim makes a whitespace-only value
			// count as empty.
			if (localizacao.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Não selecionou a localização!");
			}

			if (cliente.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Cliente não preenchido!");
			}

			if (tipomov.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Tipo de Movimento não preenchido!");
			}

			if (produto.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Produto não preenchido!");
			}

			if (tabiva.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Não definiu o IVA!");
			}

			if (unidadevenda.Trim().Length == 0)
			{
				return string.Format("exp_{0}", "Unidade de Venda não definida!");
			}

			// Zero and negative quantities are rejected; price and discounts are not range-checked
			// here.
			if (quantidade <= 0)
			{
				return string.Format("exp_{0}", "A Quantidade nao pode ser igual ou inferior a zero!");
			}

			try
			{
				CVerba lib_doc = new CVerba();

				// Init must succeed before the line is written; on failure the caller gets an exp_
				// message instead of CVerba's result.
				if (lib_doc.Init(sqlServer, dbName, uid, pwd, utilizador, ""))
				{
					resultado = lib_doc.LancaLinhaFaturasAberto(identifica, tipomov, cliente, produto, quantidade, preco, d1, d2, d3, observacoes, localizacao, ref0, ref1, refdtvalidade,
					utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda,
					produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant,
					strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor,
					saft_serialnumber);

					// The customer/product price and discount values are stored only when the
					// product is not flagged as on promotion (empty string), and this runs
					// whatever LancaLinhaFaturasAberto returned.
					if (produtoempromocao.Equals(""))
					{
						lib_doc.SetClienteProdutoValores(utilizador, cliente, produto, cliproval_fixapreco, cliproval_fixadesc, preco, d1, d2, d3);
					}
				}
				else
				{
					resultado = string.Format("exp_{0}", "Não foi possível inicializar a ligação à base de dados!");
				}
			}
			catch (System.Exception excep)
			{
				// The exx_ prefix separates exceptions thrown while writing from the exp_
				// validation and connection messages.
				resultado = string.Format("exx_{0}", excep.Message);
			}

			return resultado;
    }

		/// <summary>
		/// Licence-gated entry point for deleting a single document line identified by identifica.
		/// </summary>
		public string VAUtil_OL_RecolhaDocCli_DelLin(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
			string utilizador, string identifica)
    {
			string resultado = "";
			int numreg = 0;

			if (pp != 451263)
			{
				// ponto de partida
				return "";
			}

			string lb_erro = "";
			try
			{
				CVerbaLic license = new CVerbaLic();
				if (license.LicInfo(sqlServer, uid, pwd, dbName, ref lb_erro))
				{
					if (license.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
					{
						return string.Format("exp_{0} {1}", "Contrato Expirado a", license.getDataExpiraContrato());
					}
				}
			}
			catch (System.Exception excep)
			{
				return string.Format("exp_{0}\r\n{1}", excep.Message, lb_erro);
			}
			// sl, ul and pl are dropped here; only the connection data, user and identifica reach
			// the work method.
			return VAUtil_OL_RecolhaDocCli_DelLin0(sqlServer, dbName, uid, pwd, utilizador, identifica);
		}

		/// <summary>
		/// What VAUtil_OL_RecolhaDocCli_DelLin does once the licence check above lets it through.
		/// </summary>
		private string VAUtil_OL_RecolhaDocCli_DelLin0(string sqlServer, string dbName, string uid, string pwd, string utilizador, string identifica)
		{
			string resultado = "";
			int numreg = 0;

			try
			{
				SqlConnection ligacao = new SqlConnection();
				ligacao.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
				ligacao.Open();
				SqlCommand cmd = new SqlCommand();
				bool encontrou = false;

				// A blank identifica skips the lookup, so encontrou stays false and the caller
				// gets the not-found message.
				if (identifica.Trim().Length > 0)
				{
					cmd.Connection = ligacao;
					// Filtering on utilizador as well means a line belonging to another user is
					// reported as missing rather than deleted; only the first matching row is
					// used.
					cmd.CommandText = "Select NumRegisto from MovProduto Where identifica=@identifica and utilizador=@utilizador";
					cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
					cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
					SqlDataReader SqlDtrd1 = cmd.ExecuteReader();
					if (SqlDtrd1.Read())
					{
						numreg = MainMod.drint(SqlDtrd1["NumRegisto"]);
						encontrou = true;
					}
					SqlDtrd1.Close();
				}

				if (!encontrou)
				{
					ligacao.Close();
					return string.Format("exp_{0}", "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.");
				}

				CVerba lib_doc = new CVerba();
				lib_doc.Init(sqlServer, dbName, uid, pwd, utilizador, "");
				// The deletion itself goes through CVerba by registration number, not through this
				// connection.
				lib_doc.EliminaLinhaProdutoFactura(numreg);

				ligacao.Close();
				ligacao.Dispose();
			}
			catch (System.Exception excep)
			{
				return string.Format("exp_{0}", excep.Message);
			}

			// An empty string signals a successful delete.
			return resultado;
		}

		/// <summary>
		/// Licence-gated entry point that deletes every open line of one document type for one
		/// customer and user.
		/// </summary>
		public string VAUtil_OL_RecolhaDocCli_DelDoc(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
			string utilizador, string cliente, string tipo)
		{
			string resultado = "";

			if (pp != 451263)
			{
				// ponto de partida
				return "";
			}

			string lb_erro = "";
			try
			{
				CVerbaLic license = new CVerbaLic();
				if (license.LicInfo(sqlServer, uid, pwd, dbName, ref lb_erro))
				{
					if (license.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
					{
						return string.Format("exp_{0} {1}", "Contrato Expirado a", license.getDataExpiraContrato());
					}
				}
			}
			catch (System.Exception excep)
			{
				return string.Format("exp_{0}\r\n{1}", excep.Message, lb_erro);
			}
			return VAUtil_OL_RecolhaDocCli_DelDoc0(sqlServer, dbName, uid, pwd, utilizador, cliente, tipo);
		}

		/// <summary>
		/// What VAUtil_OL_RecolhaDocCli_DelDoc does once the licence check above lets it through.
		/// </summary>
		private string VAUtil_OL_RecolhaDocCli_DelDoc0(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente, string tipo)
		{
			string resultado = "";

			try
			{
				SqlConnection ligacao = new SqlConnection();
				ligacao.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
				ligacao.Open();
				SqlCommand cmd = new SqlCommand();
				bool encontrou = false;

				cmd.Connection = ligacao;
				// Open unnumbered lines are those with numero empty, clifor 'C' and fechado 'N';
				// this count only decides whether there is anything to delete.
				cmd.CommandText = "Select isnull(count(*),0) as conta from MovProduto Where Tipo=@tipo and numero='' and terceiro=@cliente " +
					"and clifor='C' and fechado='N' and utilizador=@utilizador ";
				cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
				cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
				cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
				SqlDataReader SqlDtrd1 = cmd.ExecuteReader();
				if (SqlDtrd1.Read())
				{
					if (MainMod.drint(SqlDtrd1["conta"]) > 0)
					{
						encontrou = true;
					}
				}
				SqlDtrd1.Close();

				if (!encontrou)
				{
					ligacao.Close();
					return string.Format("exp_{0}", "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.");
				}

				CVerba lib_doc = new CVerba();
				lib_doc.Init(sqlServer, dbName, uid, pwd, utilizador, "");

				// Fill reads every matching row before the loop begins, so the deletions work
				// through a fixed list rather than a live reader.
				DataTable table1 = new DataTable();
				cmd = new SqlCommand();
				cmd.Connection = ligacao;
				// Same filter as the count above, so the rows deleted are the rows that were
				// counted.
				cmd.CommandText = "Select NumRegisto from MovProduto Where Tipo=@tipo and numero='' and Terceiro=@cliente and clifor='C' and fechado='N' and utilizador=@utilizador ";
				cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
				cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
				cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
				SqlDataAdapter SqlDtda1 = new SqlDataAdapter(cmd);
				SqlDtda1.Fill(table1);

				foreach (DataRow SqlDtRow1 in table1.Rows)
				{
					lib_doc.EliminaLinhaProdutoFactura(MainMod.drint(SqlDtRow1["NumRegisto"]));
				}

				ligacao.Close();
				ligacao.Dispose();
			}
			catch (System.Exception excep)
			{
				return string.Format("exp_{0}", excep.Message);
			}

			// Empty string means all matching lines were passed to EliminaLinhaProdutoFactura
			// without an exception.
			return resultado;
		}

		/// <summary>
		/// Exports the Localizacao table as a base64 SQLite database file; unlike the other entry
		/// points, it has no pp gate or licence check.
		/// </summary>
		public string VAUtil_OL_Localizacoes(string sqlServer, string dbName, string uid, string pwd)
    {
			SqlConnection ligacaoSql = new SqlConnection();
			ligacaoSql.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
			
			try
			{
				ligacaoSql.Open();
			}
			catch (System.Exception excep)
			{
				return string.Format("exp_{0}", excep.Message);
			}

			while (true)
			{
				string db_filename = "";
				string lb_erro = "";

				// On success the returned string is the SQLite connection string, and db_filename
				// is set through ref to the file that was created.
				lb_erro = CriaDBVAutil_OL_Tables(ligacaoSql, "importadados", dbName, uid, ref db_filename);

				if (lb_erro.StartsWith("exp_"))
				{
					// exp_exists (compared case-insensitively) makes the loop call the table
					// builder again; any other exp_ message ends the call.
					if (lb_erro.ToLower() == "exp_exists")
					{
						continue;
					}
					ligacaoSql.Close();
					ligacaoSql.Dispose();
					return lb_erro;
				}

				SqlCommand cmdSql = new SqlCommand();
				cmdSql.Connection = ligacaoSql;

				SQLiteConnection ligacao = new SQLiteConnection(lb_erro);
				
				try
				{
					ligacao.Open();
				}
				catch (System.Exception excep)
				{
					return string.Format("exp_{0}", excep.Message);
				}

				SQLiteCommand cmd = new SQLiteCommand();
				cmd.Connection = ligacao;

				try
				{
					// The SQLite file exists only to be read and deleted, so the rollback journal
					// and disk syncs are turned off to speed up the bulk inserts.
					cmd.CommandText = "PRAGMA journal_mode = OFF";
					cmd.ExecuteNonQuery();
					cmd.CommandText = "PRAGMA synchronous = 0";
					cmd.ExecuteNonQuery();
				}
				catch (System.Exception excep)
				{
					cmd.Dispose();
					ligacao.Close();
					ligacao.Dispose();
					cmdSql.Dispose();
					ligacaoSql.Close();
					ligacaoSql.Dispose();
					return string.Format("exp_{0}", excep.Message);
				}

				StringBuilder sqlSel1 = new StringBuilder();
				StringBuilder TmpStr = new StringBuilder();

				sqlSel1.Append("Select Codigo, Descricao ");
				sqlSel1.Append("From Localizacao with (nolock) ");
				// with (nolock) reads without taking shared locks, so rows still being written by
				// other sessions can be included.
				sqlSel1.Append("Where NumRegisto>0 ");
				cmdSql.CommandText = sqlSel1.ToString();
				cmdSql.CommandTimeout = MainMod.cmdTimeout;

				// The insert command and its parameters are built once, and only the values change
				// for each source row.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@Codigo", DbType.String);
				cmd.Parameters.Add("@Descricao", DbType.String);

				TmpStr.Append("Insert Into Localizacoes (");
				TmpStr.Append("Codigo, Descricao ");
				TmpStr.Append(") Values (");
				TmpStr.Append("@Codigo, @Descricao ");
				TmpStr.Append(")");
				cmd.CommandText = TmpStr.ToString();

				try
				{
					SqlDataReader SqlDtrd1 = cmdSql.ExecuteReader();
					while (SqlDtrd1.Read())
					{
						try
						{
							// ToString turns a DBNull column into an empty string, so null codes
							// or descriptions are stored as empty text.
							cmd.Parameters["@Codigo"].Value = SqlDtrd1["Codigo"].ToString();
							cmd.Parameters["@Descricao"].Value = SqlDtrd1["Descricao"].ToString();
							cmd.ExecuteNonQuery();
						}
						catch (System.Exception excep)
						{
							SqlDtrd1.Close();
							cmd.Dispose();
							ligacao.Close();
							ligacao.Dispose();
							cmdSql.Dispose();
							ligacaoSql.Close();
							ligacaoSql.Dispose();
							return string.Format("exp_{0} {1}", "Localizacoes", excep.Message);
						}
					}
					SqlDtrd1.Close();
				}
				catch (System.Exception excep)
				{
					cmd.Dispose();
					ligacao.Close();
					ligacao.Dispose();
					cmdSql.Dispose();
					ligacaoSql.Close();
					ligacaoSql.Dispose();
					return string.Format("exp_{0} {1}", "Localizacoes", excep.Message);
				}

				// Both connections are closed before the file is opened, so SQLite has released it
				// when it is read.
				ligacaoSql.Close();
				ligacaoSql.Dispose();
				cmd.Dispose();
				ligacao.Close();
				ligacao.Dispose();

				String file;

				// The whole file is read in one call and base64-encoded; for example, a 3-byte
				// file becomes 4 characters.
				FileStream oOpenFileFileStream = File.Open(db_filename, FileMode.Open);
				byte[] arrFileBytesBuffer = new byte[oOpenFileFileStream.Length];
				oOpenFileFileStream.Read(arrFileBytesBuffer, 0, (int)oOpenFileFileStream.Length);
				file = Convert.ToBase64String(arrFileBytesBuffer);
				oOpenFileFileStream.Close();

				try
				{
					// A failed delete is ignored, so the caller still receives the data even if
					// the temporary file stays behind.
					System.IO.File.Delete(db_filename);
				}
				catch (System.Exception)
				{

				}

				return file;
			}
    }

		/// <summary>
		/// Imports an uploaded SQLite file of compositions: saves it under the server base folder,
		/// loads its Composicao table and passes the rows to GravaComposicaoProdutos.
		/// </summary>
		public string VAUtil_OL_Composicao2Srv(int pp, string s, string db, string u, string p, string db_filename, byte[] db_data, string utilizador, string vendedor,
			string tipo, string cliente, decimal quantidade, string armazem, int clienteirs)
		{
			string resultado = "";

			if (pp != 451263)
			{
				// ponto de partida
				return "";
			}

			string serverBasePath = MainMod.GetServerBasePath();
			// The caller-supplied file name is joined to the base folder, so it is checked below
			// before anything is written.
			string SQLiteDBFilename = string.Format(@"{0}\{1}", serverBasePath, db_filename);

			try
			{
				if (!FicheiroDentroDaPasta(serverBasePath, SQLiteDBFilename))
				{
					return string.Format("exp_{0}", "Nome de ficheiro inválido!");
				}

				byte[] m = db_data;

				try
				{
					// FileMode.Create replaces any existing file with the same name; a write error
					// is kept in resultado, and processing continues.
					FileStream s1 = new FileStream(SQLiteDBFilename, FileMode.Create);
					s1.Write(m, 0, m.Length);
					s1.Close();
				}
				catch (System.Exception caught)
				{
					resultado = caught.Message;
				}

				MainMod.LimpaPlicasInSQLiteDB(SQLiteDBFilename, "", "");

				FenraTroGest lib_doc = new FenraTroGest();
				lib_doc.Init(s, db, u, p, utilizador, "");
				
				SQLiteConnection Ligacao = new SQLiteConnection();
				Ligacao.ConnectionString = MainMod.ConnStrDB(SQLiteDBFilename);
				Ligacao.Open();

				SQLiteCommand cmd = new SQLiteCommand(Ligacao);
				// Every column of Composicao is loaded into memory, and the whole table is handed
				// over in one call.
				cmd.CommandText = "Select * from Composicao ";
				SQLiteDataAdapter SQLiteDtda = new SQLiteDataAdapter(cmd);
				DataTable table1 = new DataTable();
				SQLiteDtda.Fill(table1);

				SqlConnection Ligacao1 = new SqlConnection();
				Ligacao1.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
				Ligacao1.Open();
				SqlConnection Ligacao2 = new SqlConnection();
				Ligacao2.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
				Ligacao2.Open();

				// GravaComposicaoProdutos' return value becomes the method result and replaces any
				// earlier write-error text.
				resultado = lib_doc.GravaComposicaoProdutos(Ligacao2, table1, utilizador, vendedor, armazem, cliente, tipo, quantidade, clienteirs);

				Ligacao2.Close();
				Ligacao2.Dispose();
				Ligacao1.Close();
				Ligacao1.Dispose();

				SQLiteDtda.Dispose();
				cmd.Dispose();
				Ligacao.Close();
				Ligacao.Dispose();
			}
			catch (System.Exception excep)
			{
				// Any exception, including opening the SQLite file or SQL Server, ends as an exp_
				// message.
				resultado = string.Format("exp_{0}", excep.Message);
			}

			return resultado;
		}

		/// <summary>
		/// True only when the resolved file path lies strictly inside the resolved folder; for
		/// example, base X:\srv with file X:\srv\..\a.db resolves to X:\a.db and fails.
		/// </summary>
		private static bool FicheiroDentroDaPasta(string pastaBase, string ficheiro)
		{
			// Adding a trailing separator before resolving stops a sibling such as X:\srv2\a.db
			// from matching the prefix X:\srv.
			string pastaCompleta = Path.GetFullPath(string.Format(@"{0}\", pastaBase));
			string ficheiroCompleto = Path.GetFullPath(ficheiro);
			// The length test rejects a path that names the folder itself, and the prefix test
			// ignores case.
			return ficheiroCompleto.Length > pastaCompleta.Length &&
				ficheiroCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
		}

	}
}
