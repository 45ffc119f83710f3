/*
 * Copies one job's stock movements from SQL Server into a new SQLite file and returns that file as
 * a Base64 string; a second method reads a client's situation flag. AUTIL_Obras_Mov_OL opens the
 * SQL Server connection and asks CriaDBAutil_OL_Tables for a SQLite connection string and, through
 * a ref argument, the file path. It then streams every MovObra row for the job into the SQLite
 * MovObra table, and finally reads the file and deletes it. Failures come back as strings starting
 * with "exp_" instead of exceptions, so callers must test the prefix before treating the result as
 * Base64 data.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Web.Services; //Service
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Security.Cryptography;


namespace AndroidImportService
{
	public partial class cAUtil
	{
		/// <summary>
		/// Returns the Base64 content of the SQLite file on success, or "exp_" followed by the
		/// error text. The s, db, u and p values build the SQL Server connection string through
		/// MainMod.ConnStrManual.
		/// </summary>
		public string AUTIL_Obras_Mov_OL(string s, string db, string u, string p, string sl, string ul, string pl, string numobra, string utilizador, string vendedor )
		{
			string RetStr = "";

            SqlConnection Cnn2 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // If the server cannot be reached, the method returns before any SQLite file is
            // created.
            try {
                Cnn2.Open();
            }
            catch (Exception exp) {
                RetStr = string.Format("exp_{0}", exp.Message);
                return RetStr;
            }

            // The loop gives one exit point: each break leads to the single return below. A
            // continue restarts file creation when CriaDBAutil_OL_Tables reports "exp_exists",
            // compared case-insensitively.
            while (true) {
                //Cria DB com dados da obra


                String EstStr = "";
                String FilePath = "";


                // On success EstStr holds the SQLite connection string rather than a status, and
                // FilePath is filled in for the read-back step further down.
                EstStr = CriaDBAutil_OL_Tables(Cnn2, "recolha_obras_mov_ol", db, u, ref FilePath);
                if (EstStr.StartsWith("exp_")) {
                    if (EstStr.ToLower() == "exp_exists") continue;
                    Cnn2.Close();
                    Cnn2.Dispose();
                    return EstStr;
                }

                SqlCommand SC01 = new SqlCommand();
                SC01.Connection = Cnn2;

                SQLiteConnection SL_CN = new SQLiteConnection(EstStr);
                try {
                    SL_CN.Open();
                }
                catch (Exception exp) {
                    RetStr = string.Format("exp_{0}", exp.Message);
                    break;
                }
                SQLiteCommand SL_Cmd = new SQLiteCommand();
                SL_Cmd.Connection = SL_CN;

                try {
                    // Turning off the journal and synchronous writes speeds up the row-by-row
                    // inserts. Durability is given up, but the file is rebuilt on each call and
                    // deleted after it is read.
                    SL_Cmd.CommandText = "PRAGMA journal_mode = OFF";
                    SL_Cmd.ExecuteNonQuery();
                    SL_Cmd.CommandText = "PRAGMA synchronous = 0";
                    SL_Cmd.ExecuteNonQuery();
                }
                catch (Exception exp) {
                    SL_Cmd.Dispose();
                    SL_CN.Close();
                    SL_CN.Dispose();

                    SC01.Dispose();
                    Cnn2.Close();
                    Cnn2.Dispose();

                    RetStr = string.Format("exp_{0}", exp.Message);
                    break;
                }

                StringBuilder SQLQueryBd = new StringBuilder();
                StringBuilder SQLQueryBdIns = new StringBuilder();

                // The left joins keep movements that have no MovProduto or serial-number row, and
                // isnull turns those gaps into '' and '0'. The inner join on Produtos drops any
                // movement whose product code is missing from Produtos. Rows come newest first, by
                // NumRegisto.
                SQLQueryBd.Append("Select isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, MovObra.*, Produtos.Descricao, Produtos.UnidadeVenda, isnull(MovProduto.Localizacao,'0') as Localizacao ");
                SQLQueryBd.Append(" from MovObra ");
                SQLQueryBd.Append(" Left Outer Join MovProduto on MovProduto.identifica=MovObra.identifica");
                SQLQueryBd.Append(" Inner Join Produtos on Produtos.Codigo=MovObra.Produto");
                SQLQueryBd.Append(" Left Outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica ");
                SQLQueryBd.Append(" where movobra.numobra=@numobra");
                SQLQueryBd.Append(" Order by MovObra.NumRegisto Desc ");

                SC01.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
                SC01.CommandText = SQLQueryBd.ToString();
                SC01.CommandTimeout = MainMod.cmdTimeout;

                // The parameter set is defined once here. Each row below only reassigns values
                // before the same prepared insert text runs again.
                SL_Cmd.Parameters.Clear();

                SQLQueryBdIns.Append("Insert into MovObra (Obra,Utilizador,TipoLancamento,Data,Armazem,Localizacao,Produto,Descricao,Quantidade,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho,Comprimento,Fornecedor,Seccao,Fase,Auto,Observacoes,UnidadeVenda,Identifica, SAFT_SerialNumber, Extra) ");
                SQLQueryBdIns.Append(" VALUES (");
                SQLQueryBdIns.Append(" @Obra,@Utilizador,@TipoLancamento,@Data,@Armazem,@Localizacao,@Produto,@Descricao,@Quantidade,@Lote,@Estacao,@Sexo,@Referencia,@Modelo,@Cor,@Tamanho,@Comprimento,@Fornecedor,@Seccao,@Fase,@Auto,@Observacoes,@UnidadeVenda, @Identifica, @Saft_SerialNumber, @Extra ) ");

                SL_Cmd.Parameters.Add("@Obra", DbType.String);
                SL_Cmd.Parameters.Add("@Utilizador", DbType.String);
                SL_Cmd.Parameters.Add("@TipoLancamento", DbType.String);
                SL_Cmd.Parameters.Add("@Data", DbType.String);
                SL_Cmd.Parameters.Add("@Armazem", DbType.String);
                SL_Cmd.Parameters.Add("@Localizacao", DbType.String);
                SL_Cmd.Parameters.Add("@Produto", DbType.String);
                SL_Cmd.Parameters.Add("@Descricao", DbType.String);
                // This is the only numeric parameter; every other column is passed to SQLite as
                // text.
                SL_Cmd.Parameters.Add("@Quantidade", DbType.Double);
                SL_Cmd.Parameters.Add("@Lote", DbType.String);
                SL_Cmd.Parameters.Add("@Estacao", DbType.String);
                SL_Cmd.Parameters.Add("@Sexo", DbType.String);
                SL_Cmd.Parameters.Add("@Referencia", DbType.String);
                SL_Cmd.Parameters.Add("@Modelo", DbType.String);
                SL_Cmd.Parameters.Add("@Cor", DbType.String);
                SL_Cmd.Parameters.Add("@Tamanho", DbType.String);
                SL_Cmd.Parameters.Add("@Comprimento", DbType.String);
                SL_Cmd.Parameters.Add("@Fornecedor", DbType.String);
                SL_Cmd.Parameters.Add("@Seccao", DbType.String);
                SL_Cmd.Parameters.Add("@Fase", DbType.String);
                SL_Cmd.Parameters.Add("@Auto", DbType.String);
                SL_Cmd.Parameters.Add("@Observacoes", DbType.String);
                SL_Cmd.Parameters.Add("@UnidadeVenda", DbType.String);
                SL_Cmd.Parameters.Add("@Identifica", DbType.String);
                SL_Cmd.Parameters.Add("@Saft_SerialNumber", DbType.String);
                SL_Cmd.Parameters.Add("@Extra", DbType.String);

                SL_Cmd.CommandText = SQLQueryBdIns.ToString();

                try {
                    // Rows are inserted while the reader is still open, so only one source row is
                    // held in memory at a time.
                    SqlDataReader DR01 = SC01.ExecuteReader();
                    while (DR01.Read()) {
                        try {
                            SL_Cmd.Parameters["@Obra"].Value = DR01["NumObra"];
                            SL_Cmd.Parameters["@Utilizador"].Value = DR01["Utilizador"];
                            // Sinal maps to a one-letter type: 1 gives "S" and any other value
                            // gives "D". For example, a Sinal of -1 or 0 yields "D".
                            if (MainMod.drint(DR01["Sinal"]) == 1) {
                                SL_Cmd.Parameters["@TipoLancamento"].Value = "S";
                            }
                            else {
                                SL_Cmd.Parameters["@TipoLancamento"].Value = "D";
                            }
                            SL_Cmd.Parameters["@Data"].Value = DR01["Data"];
                            SL_Cmd.Parameters["@Armazem"].Value = DR01["Armazem"];
                            SL_Cmd.Parameters["@Localizacao"].Value = DR01["Localizacao"];
                            SL_Cmd.Parameters["@Produto"].Value = DR01["Produto"];
                            SL_Cmd.Parameters["@Descricao"].Value = DR01["Descricao"];
                            SL_Cmd.Parameters["@Quantidade"].Value = DR01["Quantidade"];
                            SL_Cmd.Parameters["@Lote"].Value = DR01["Lote"];
                            SL_Cmd.Parameters["@Estacao"].Value = DR01["Estacao"];
                            SL_Cmd.Parameters["@Sexo"].Value = DR01["Sexo"];
                            SL_Cmd.Parameters["@Referencia"].Value = DR01["Referencia"];
                            SL_Cmd.Parameters["@Modelo"].Value = DR01["Modelo"];
                            SL_Cmd.Parameters["@Cor"].Value = DR01["Cor"];
                            SL_Cmd.Parameters["@Tamanho"].Value = DR01["Tamanho"];
                            SL_Cmd.Parameters["@Comprimento"].Value = DR01["Comprimento"];
                            SL_Cmd.Parameters["@Fornecedor"].Value = DR01["Fornecedor"];
                            SL_Cmd.Parameters["@Seccao"].Value = DR01["Seccao"];
                            SL_Cmd.Parameters["@Fase"].Value = DR01["Fase"];
                            SL_Cmd.Parameters["@Auto"].Value = DR01["Auto"];
                            // The source column is named Observa, while the SQLite column is
                            // Observacoes.
                            SL_Cmd.Parameters["@Observacoes"].Value = DR01["Observa"];
                            SL_Cmd.Parameters["@UnidadeVenda"].Value = DR01["UnidadeVenda"];
                            SL_Cmd.Parameters["@Identifica"].Value = DR01["Identifica"];
                            SL_Cmd.Parameters["@Saft_SerialNumber"].Value = DR01["Saft_SerialNumber"];
                            SL_Cmd.Parameters["@Extra"].Value = DR01["Extra"];
                            SL_Cmd.ExecuteNonQuery();
                        }
                        catch (Exception exp) {
                            // A failure on a single row abandons the whole export and releases
                            // both connections.
                            DR01.Close();
                            SL_Cmd.Dispose();
                            SL_CN.Close();
                            SL_CN.Dispose();

                            SC01.Dispose();
                            Cnn2.Close();
                            Cnn2.Dispose();
                            // The table name is added to the message. For example, a constraint
                            // error becomes "exp_MovObra " followed by the driver's text.
                            RetStr = string.Format("exp_{0} {1}", "MovObra", exp.Message);
                            // A goto is used because a break here would leave only the reader
                            // loop. Execution would then fall through to the success path on
                            // resources that are already disposed.
                            goto finish;
                        }
                    }
                    DR01.Close();
                }
                catch (Exception exp) {

                    // This handler covers failures of ExecuteReader itself and of the reader loop,
                    // outside the per-row handler.
                    SL_Cmd.Dispose();
                    SL_CN.Close();
                    SL_CN.Dispose();

                    SC01.Dispose();
                    Cnn2.Close();
                    Cnn2.Dispose();

                    RetStr = string.Format("exp_{0} {1}", "MovObra", exp.Message);
                    break;
                }


                // Both connections are closed before the file is opened, so the SQLite connection
                // no longer holds the file when it is read and deleted.
                Cnn2.Close();
                Cnn2.Dispose();

                SL_Cmd.Dispose();
                SL_CN.Close();
                SL_CN.Dispose();

                string base64String = "";

                // The whole file is loaded into memory, and Base64 grows it by about a third; a
                // 3,000-byte file becomes 4,000 characters.
                FileStream fs = File.Open(FilePath, FileMode.Open);
                byte[] filebytes = new byte[fs.Length];
                // Convert.ToInt32 throws OverflowException for a length above Int32.MaxValue,
                // which limits the file size that can be returned.
                fs.Read(filebytes, 0, System.Convert.ToInt32(fs.Length));
                base64String = Convert.ToBase64String(filebytes);
                fs.Close();
                // A failed delete is ignored, and the Base64 result is still returned.
                try {
                    File.Delete(FilePath);                    
                }
                catch (Exception) {
                    
                }



                RetStr = base64String;
                break;
            }      
            
            // Only the per-row goto reaches this label directly; by then RetStr already holds the
            // "exp_MovObra" message.
            finish:;

            return RetStr;
		}
		
		/// <summary>
		/// Returns the Movimenta value from TabSituacao for the client's Situacao code. The default
		/// "0" is returned when no client matches the code.
		/// </summary>
		public string AUTIL_CheckCliente(string s, string db, string u, string p, string sl, string ul, string pl, string cliente)
		{
			string Result = "0";
			

            SqlConnection Cnn02 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try {
                Cnn02.Open();
            }
            catch (Exception exp) {
                // A connection failure is reported as an "exp_" string. Failures in the query
                // below are not caught and reach the caller as exceptions.
                return string.Format("exp_{0}", exp.Message);
            }
            SqlCommand SC02 = new SqlCommand();
            SC02.Connection = Cnn02;
            SC02.CommandText = "Select TabSituacao.Movimenta from Clientes Left Outer Join TabSituacao on TabSituacao.Codigo=Clientes.Situacao Where Clientes.Codigo=@cliente";
            SC02.Parameters.Add("@cliente", SqlDbType.VarChar,10).Value = cliente;
            SqlDataReader DR02 = SC02.ExecuteReader();
            if (DR02.Read()) {
            	// A client whose Situacao has no TabSituacao row gives DBNull here, and its
            	// ToString is an empty string rather than "0".
            	Result = DR02["Movimenta"].ToString();
            }
            DR02.Close();
            Cnn02.Close();
            Cnn02.Dispose();

            return Result;
		}
		

		
	}
}
