/*
 * Builds a seller's SQLite package for an Android device from a SQL Server company database.
 * SQLToSQLite_Reforco checks its inputs and reserves a temporary SQLite file through
 * Cria_TempTables. It then starts a BackgroundWorker and returns at once with the path the
 * finished file will have. SQLToSQLite_Reforco0 does the export: licence and device checks,
 * transport guide generation, then copying the seller configuration, stock and the last guide's
 * rows into SQLite, and finally renaming the temporary file to that path. PodeImportar separately
 * checks that the seller exists and is bound to the calling device, and two private helpers quote
 * SQL literals and keep file names inside the server folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {

        /// <summary>
        /// Method SQLToSQLite_Reforco
        /// </summary>
        /// <param name="i_pp">Password da consola de exportação</param>
        /// <param name="i_ser">Servidor SQL (MainMod.servidor)</param>
        /// <param name="i_db">Base de dados SQL(MainMod.basedados)</param>
        /// <param name="i_l">Utilizador SQL(MainMod.user)</param>
        /// <param name="i_p">Password SQL(MainMod.password)</param>
        /// <param name="vendedor">Código do vendedor</param>
        /// <param name="deviceid">Identificador do dispositivo</param>
        /// <param name="dbvendasname">Nome do ficheiro SQLite de vendas</param>
        /// <returns>Caminho do ficheiro final: sucesso, exp_invalid: password inválida</returns>
        public string SQLToSQLite_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string vendedor, string deviceid, string dbvendasname)
        {
            
            // Any console password other than the fixed value stops here with "exp_invalid",
            // before any file or database is touched.
            if (i_pp!="142536")
                return "exp_invalid";

            // The sales file name comes from the caller, so it is joined to the server base folder
            // and checked with IsInsideFolder; a name such as "..\\x.db" resolves outside the
            // folder and returns an exp_ message instead.
            string basePath = MainMod.GetServerBasePath();
            string dbVendasFileName = $"{basePath}\\{dbvendasname}";
            if (!IsInsideFolder(basePath, dbVendasFileName))
                return $"exp_Nome de ficheiro inválido ( {dbvendasname} )!";
            DateTime tempo_inicio = DateTime.Now;
            string db_filename;
            string connstrLite;
            // Cria_TempTables fills db_filename by reference and returns either a SQLite
            // connection string or an exp_ error. Only the exact result "exp_exists" (compared in
            // lower case) resets db_filename and calls it again, so success or any other error
            // leaves the loop.
            while (true)
            {
                db_filename = "";
                connstrLite = Cria_TempTables(i_db, i_l, ref db_filename, i_ser, i_db, i_l, i_p);
                if (connstrLite.StartsWith("exp_") && connstrLite.ToLower()=="exp_exists")
                    continue;  //Problemas de concorrencia, para ja "fujao"!!!
                break;
            }
            // Every other exp_ result from Cria_TempTables is passed back to the caller unchanged.
            if (connstrLite.StartsWith("exp_"))
                return connstrLite;

            // The worker argument carries everything the export needs, including the full checked
            // path of the sales file rather than the raw name; its fields line up with the
            // parameters of SQLToSQLite_Reforco0.
            bgwArgs_AVVendedor_CriaDB arg = new bgwArgs_AVVendedor_CriaDB();
            arg.connstrLite = connstrLite;
            arg.i_db = i_db;
            arg.i_l = i_l;
            arg.i_p = i_p;
            arg.i_pp=i_pp;
            arg.i_ser = i_ser;
            arg.db_filename = db_filename;
            arg.vendedor = vendedor;
            arg.deviceid = deviceid;
            arg.dbvendasfilename = dbVendasFileName;
            // A new BackgroundWorker is created on each call and stored in the bgwLoadDB field, so
            // the export runs off the calling thread and this method returns without waiting for
            // it.
            bgwLoadDB = new System.ComponentModel.BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwLoadDB_DoWork_Reforco);
            bgwLoadDB.RunWorkerAsync(arg);

            // The shared error dictionary in MainMod is created here if no earlier call has
            // created it.
            if (MainMod.preparedb_erros == null)
                MainMod.preparedb_erros = new Dictionary<string, string>();

            // The returned path is db_filename minus its last three characters, the same
            // truncation the final File.Move in SQLToSQLite_Reforco0 uses, so the caller learns
            // the name the finished file will have; db_filename must be at least three characters
            // long or Substring throws.
            string fileSuccess = db_filename.Substring(0, db_filename.Length - 3);
            return fileSuccess; //Devolver o caminho do ficheiro de nome provisorio (sucess) para que o cliente saiba qual é o ficheiro final...
        }


        /// <summary>
        /// Runs the whole export synchronously and returns "" on success or an error string, mostly
        /// prefixed with exp_. The package at db_filename is written under its temporary name and
        /// only renamed once every step has succeeded.
        /// </summary>
        private string SQLToSQLite_Reforco0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string vendedor, string deviceid, string dbVendasFileName)
        {

            // The initial true is overwritten by GeraGuiaTransporte before it is read.
            bool foiSQLiteBulkInsert = true;
            CVerba obj = new CVerba();

            //Verificar a licença se é dentro do prazo, se é valida.
            string tempcontaerr = "";
            try
            {
                // The contract and device checks run only when LicInfo returns true; when it
                // returns false the export continues past them. Any exception here is returned
                // together with the text LicInfo collected in tempcontaerr.
                CVerbaLic lic = new CVerbaLic();
                // The expiry date is compared with today as strings in yyyy-MM-dd form, which
                // orders correctly only when getDataExpiraContrato uses the same format. An
                // earlier date, or a device that ExisteImeiApp does not find, returns an exp_
                // message.
                if (lic.LicInfo(i_ser, i_l, i_p, i_db, ref tempcontaerr) == true)
                {
                    //Contrato expirado?
                    if (lic.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                        return $"exp_Contrato Expirado a {lic.getDataExpiraContrato()}";

                    //Equipamento valido
                    if (!lic.ExisteImeiApp("0", deviceid))
                        return $"exp_Equipamento não registado ( {deviceid} )!";

                }
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}\r\n{tempcontaerr}";
            }



            //Abrir todas as ligações e preparar os comandos....
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            // conn stays open for all SQL Server work in this method through cmd.
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}";
            }


            // conn_rdr is opened and closed at once, acting only as a second connectivity test
            // with the same credentials.
            SqlConnection conn_rdr = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                conn_rdr.Open();
                conn_rdr.Close();
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}";
            }



            // cmd is shared by every later SQL Server step, so its Parameters collection carries
            // over from one command to the next unless cleared.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandTimeout = MainMod.cmdTimeout;


            // connLite points at the temporary package file.
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            try
            {
                connLite.Open();
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}";

            }

            // connLiteInsert1 points at the sales file in the server folder; it is passed to
            // AVVendedor_GeraGTR and the file is deleted at the end.
            SQLiteConnection connLiteInsert1 = new SQLiteConnection($"Data Source={dbVendasFileName};");
            try
            {
                connLiteInsert1.Open();
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}";
            }

            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;
            try
            {
                // Turning off the rollback journal and synchronous writes speeds up the many bulk
                // inserts into the package. Because the file keeps its temporary name until the
                // last step, a half-written file never carries the final name.
                cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "PRAGMA synchronous = 0";
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                connLiteInsert1.Close();
                connLiteInsert1.Dispose();
                return $"exp_{ex.Message}";
            }

            // The boolean from GeraGuiaTransporte picks the branch below; on false, both SQLite
            // files are deleted and the caller is told that no reinforcement transfer was made for
            // the seller.
            foiSQLiteBulkInsert = CVerba.GeraGuiaTransporte(cmd, vendedor);


            string erroMsg = "";
            string foiGeradoGuiaT = "";

            string trMovCliente_Tipo = "";
            string trMovCliente_Numero = "";
            string trMovCliente_Ano = "";
            string trMovCliente_ErroAT = "";
            string dataaltiva = "";


            if (foiSQLiteBulkInsert == true)
            {
                // A non-empty message from AVVendedor_VerificaProdutosReforco ends the export and
                // is returned to the caller as it comes.
                erroMsg = obj.AVVendedor_VerificaProdutosReforco(cmd, vendedor);

                if (erroMsg.Trim().Length > 0)//Artigos por Zoner com artigos que impostos nao estão a zero.... se tem impostos nao entra no sqlite...
                {
                    return erroMsg;
                }

                //Gerar Guia de transporte
                //GT//Activar Geração da Guia de Transferência
                foiGeradoGuiaT=obj.AVVendedor_GeraGTR(i_ser, i_db, i_l, i_p, vendedor, connLiteInsert1);
            }
            else
            {
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                connLiteInsert1.Close();
                connLiteInsert1.Dispose();
                // Both files are removed, so neither the temporary package nor the sales file is
                // left for this request.
                File.Delete(dbVendasFileName);
                File.Delete(db_filename);
                return string.Format("exp_{0}\n{1}", "Configuração de Vendedor", "Não foi efetuada nenhuma transferência de reforço para este vendedor!");
            }


            // These are the values the seller fields keep when no ConfiguraExportVendedores row is
            // copied: empty strings and zero.
            string localizacao1 = "";
            int numDiasMovCli = 0;
            string utilAssoc = "";
            string listaGrupoCli = "";
            string listaFamCli = "";
            string listaSubFamCli = "";
            int filtraCliVendedor = 0;
            string rua = "";
            string policia = "";
            string morada = "";
            string localidade = "";
            string codPost = "";
            string distrito = "";
            string saftIvaIseRegiao = "";
            string cargaArmazemDescricao = "";
            string cargaLocalizacao = "";

            //INICIO
            /* CONFIGURA VENDEDORES */
            bool res = false;

            // The seller must exist in TabVendedor; the reader only tests for a row, and a missing
            // seller closes everything and returns an exp_ configuration error.
            cmd.CommandText = "Select NumRegisto from TabVendedor Where Codigo=@Codigo";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = vendedor;
            SqlDataReader rdr = cmd.ExecuteReader();
            res = rdr.Read();
            rdr.Close();
            if (res == false)
            {
                rdr.Close();
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                connLiteInsert1.Close();
                connLiteInsert1.Dispose();
                return string.Format("exp_{0} {1}", "Configuração de Vendedor", "O vendedor configurado na criação da empresa no dispositivo não existe na empresa selecionada!");
            }



            // The device id stored here for the seller is what PodeImportar later compares
            // against, returning ex1_ when a different device asks.
            cmd.CommandText = "Update ConfiguraExportVendedores Set ChaveEquipamento=@deviceid where Vendedor=@vendedor";
            cmd.Parameters.Add("@deviceid", SqlDbType.VarChar, 40).Value = deviceid;
            cmd.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmd.ExecuteNonQuery();


            //Atribuir a erro da geração a ultima guia como erro pra ficar guardado no log
            if (foiGeradoGuiaT.Trim().Length > 0)
            {
                // Text returned by AVVendedor_GeraGTR is treated as an error. The last guide type,
                // number and year are blanked, and the text, minus any exp_ prefix, is stored in
                // LastGuiaATDocCodeID. The blank fields then add up to length 0, so the guide copy
                // further down is skipped.
                StringBuilder sqlAtualizaErro = new StringBuilder();
                sqlAtualizaErro.AppendLine("Update ConfiguraExportVendedores Set ");
                sqlAtualizaErro.AppendLine("LastGuiaTipo = '', ");
                sqlAtualizaErro.AppendLine("LastGuiaNum = '', ");
                sqlAtualizaErro.AppendLine("LastGuiaAno = '', ");
                sqlAtualizaErro.AppendLine("LastGuiaATDocCodeID=@Erro ");
                sqlAtualizaErro.AppendLine("Where Vendedor=@Vendedor ");
                // Parameters are cleared first because cmd still holds those of the earlier
                // commands.
                cmd.Parameters.Clear();
                cmd.CommandText = sqlAtualizaErro.ToString();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                cmd.Parameters.Add("@Erro", SqlDbType.Text).Value = foiGeradoGuiaT.Replace("exp_","");
                cmd.ExecuteNonQuery();
            }

            try
            {
                // The date and time of this export and the date from GetDataAltIva are added as
                // extra columns to the copied row.
                string dataActual = DateTime.Now.ToString("yyyy-MM-dd");
                string horaActual = DateTime.Now.ToString("HH:mm:ss");
                dataaltiva = CVerba.GetDataAltIva(cmd);
                // The seller code goes into the SELECT as a quoted literal through
                // EscapeSqlLiteral. The extra column list and value list both start with a comma
                // and pair DataUltExport, HoraUltExport and dataAltIva with the three values in
                // the same order.
                CSQLSQLite.SQLiteBulkInsert(conn, connLite, string.Format("Select * from ConfiguraExportVendedores with (nolock) Where Vendedor='{0}'", EscapeSqlLiteral(vendedor)), "ConfiguraExportVendedores", ",DataUltExport,HoraUltExport, dataAltIva", string.Format(",'{0}', '{1}', '{2}'", dataActual, horaActual, dataaltiva));

                //Buscar informat vendedor...
                cmdLite.CommandText = string.Format("Select * from ConfiguraExportVendedores Where Vendedor=@vendedor", vendedor);
                // The row is read back from the SQLite copy rather than from SQL Server, so the
                // values used below are the ones the package carries, including LastGuia fields
                // blanked above. With no row, every variable keeps its default.
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@vendedor", System.Data.DbType.String).Value = vendedor;
                SQLiteDataReader rdrLite = cmdLite.ExecuteReader();
                if (rdrLite.Read())
                {
                    localizacao1 = rdrLite["Localizacao"].ToString();
                    numDiasMovCli = MainMod.drint(rdrLite["NumDiasMovCli"]);
                    utilAssoc = rdrLite["UtilAssoc"].ToString();
                    listaGrupoCli = rdrLite["ListaGrupoCli"].ToString();
                    listaFamCli = rdrLite["ListaFamCli"].ToString();
                    listaSubFamCli = rdrLite["ListaSubFamCli"].ToString();
                    filtraCliVendedor = MainMod.drint(rdrLite["FiltraCliVendedor"]);
                    rua = rdrLite["Rua"].ToString();
                    policia = rdrLite["Policia"].ToString();
                    morada = rdrLite["Morada"].ToString();
                    localidade = rdrLite["Localidade"].ToString();
                    codPost = rdrLite["CodPost"].ToString();
                    distrito = rdrLite["Distrito"].ToString();
                    saftIvaIseRegiao = rdrLite["Saft_IvaIseRegiao"].ToString();
                    cargaArmazemDescricao = rdrLite["Carga_ArmazemDescricao"].ToString();
                    cargaLocalizacao = rdrLite["Carga_Localizacao"].ToString();

                    trMovCliente_Tipo = rdrLite["LastGuiaTipo"].ToString();
                    trMovCliente_Numero = rdrLite["LastGuiaNum"].ToString();
                    trMovCliente_Ano = rdrLite["LastGuiaAno"].ToString();
                    trMovCliente_ErroAT = rdrLite["LastGuiaAtDocCodeID"].ToString();
                }
                rdrLite.Close();
                rdrLite.Dispose();

            }
            catch (Exception ex5)
            {
                // Any failure while copying or reading the configuration closes the handles and
                // returns an exp_ message naming ConfiguraExportVendedores.
                rdr.Close();
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                connLiteInsert1.Close();
                connLiteInsert1.Dispose();
                return string.Format("exp_{0} {1}", "ConfiguraExportVendedores", ex5.Message);
            }

            // Products and stock are loaded for the seller's Localizacao; a non-empty result
            // already carries the exp_ prefix and is returned after the handles are closed.
            String erroProdutosStocks =
                CVerba.LoadProdutosExistenciasToSQLite(cmd, cmdLite, MainMod.cmdTimeout, localizacao1, vendedor, true);

            if (erroProdutosStocks.Trim().Length > 0)
            {
                //Terminar e devolver erro que ja vem no formato exp_...
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                connLiteInsert1.Close();
                connLiteInsert1.Dispose();
                return erroProdutosStocks;
            }


            /* Guias de Transporte */
            //Informação: MovCliente, MovProduto, DadosTransporte, MovProdutoOutrosDados, ImpostosMovProduto, ImpostosMovTerceiro

            if (trMovCliente_Tipo.Trim().Length + trMovCliente_Numero.Trim().Length + trMovCliente_Ano.Trim().Length == 15)
            {

                // The guide rows are copied only when the trimmed lengths of type, number and year
                // add up to exactly 15, for example 3 + 8 + 4; blanked fields give 0 and skip all
                // six copies. Each copy filters on the same three values, each quoted through
                // EscapeSqlLiteral, and sets RegistoServer to 1 on every copied row.
                StringBuilder sql = new StringBuilder();
                sql.Append("Select MovCliente.* ");
                sql.Append(" From MovCliente with (nolock) ");
                sql.AppendFormat(" Where MovCliente.Tipo='{0}' and MovCliente.Numero='{1}' and MovCliente.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    // The MovCliente copy also sets SoParaAtrib to 0 and passes an extra argument
                    // naming SoParaAtrib to SQLiteBulkInsert.
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "MovCliente", ", RegistoServer, SoParaAtrib", ", 1, 0", "SoParaAtrib;");
                }
                catch (Exception ex)
                {
                    // Each failed copy closes all handles and returns an exp_ message naming the
                    // table, so the temporary file is never renamed.
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "MovCliente", ex.Message);
                }


                // MovProduto lines are limited to Aplic='FC', the same filter used when joining
                // MovProdutoOutrosDados below.
                sql = new StringBuilder();
                sql.Append("Select MovProduto.* ");
                sql.Append(" From MovProduto with (nolock) ");
                sql.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "MovProduto", ", RegistoServer", ", 1");
                }
                catch (Exception ex)
                {
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "MovProduto", ex.Message);
                }


                sql = new StringBuilder();
                sql.Append("Select DadosTransporte.* ");
                sql.Append(" From DadosTransporte with (nolock) ");
                sql.AppendFormat(" Where DadosTransporte.Tipo='{0}' and DadosTransporte.Numero='{1}' and DadosTransporte.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "DadosTransporte", ", RegistoServer", ", 1");
                }
                catch (Exception ex)
                {
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "DadosTransporte", ex.Message);
                }


                // MovProdutoOutrosDados is reached through MovProduto.Identifica = IdentificaMP,
                // so it is filtered by the guide's type, number and year held on MovProduto.
                sql = new StringBuilder();
                sql.Append("Select MovProdutoOutrosDados.* ");
                sql.Append(" From MovProdutoOutrosDados with (nolock) ");
                sql.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
                sql.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "MovProdutoOutrosDados", ", RegistoServer", ", 1");

                }
                catch (Exception ex)
                {
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "MovProdutoOutrosDados", ex.Message);
                }


                sql = new StringBuilder();
                sql.Append("Select ImpostosMovProduto.* ");
                sql.Append(" From ImpostosMovProduto with (nolock) ");
                sql.AppendFormat(" Where  ImpostosMovProduto.Tipo='{0}' and ImpostosMovProduto.Numero='{1}' and ImpostosMovProduto.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "ImpostosMovProduto", ", RegistoServer", ", 1");
                }
                catch (Exception ex)
                {
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "ImpostosMovProduto", ex.Message);
                }

                sql = new StringBuilder();
                sql.Append("Select ImpostosMovTerceiro.* ");
                sql.Append(" From ImpostosMovTerceiro with (nolock) ");
                sql.AppendFormat(" Where ImpostosMovTerceiro.Tipo='{0}' and ImpostosMovTerceiro.Numero='{1}' and ImpostosMovTerceiro.Ano = '{2}'", EscapeSqlLiteral(trMovCliente_Tipo), EscapeSqlLiteral(trMovCliente_Numero), EscapeSqlLiteral(trMovCliente_Ano));
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(conn, connLite, sql.ToString(), "ImpostosMovTerceiro", ", RegistoServer", ", 1");
                }
                catch (Exception ex)
                {
                    rdr.Close();
                    cmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connLiteInsert1.Close();
                    connLiteInsert1.Dispose();
                    return string.Format("exp_{0} {1}", "ImpostosMovTerceiro", ex.Message);
                }
            }

            // On success the handles are closed before the file operations, so neither SQLite file
            // is held open. The sales file is then deleted and the temporary file is renamed by
            // dropping its last three characters, which matches the path SQLToSQLite_Reforco
            // already returned.
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            cmd.Dispose();
            conn.Close();
            conn.Dispose();
            connLiteInsert1.Close();
            connLiteInsert1.Dispose();
            File.Delete(dbVendasFileName);
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            // An empty string tells the caller the export succeeded.
            return "";
            /* FIM*/

        }


        /// <summary>
        /// Determinar se o agente tem acesso ao aplicativo..
        /// </summary>
        /// <param name="s">Servidor SQL</param>
        /// <param name="db">Base de dados SQL</param>
        /// <param name="u">User</param>
        /// <param name="p">Password</param>
        /// <param name="vendedor">Vendedor a verificar</param>
        /// <param name="deviceid">Identificador do dispositivo</param>
        /// <returns>"0": Se tudo OK, exp_/ex0_/ex1_: Senão string de erro</returns>
        public string PodeImportar(string s, string db, string u, string p, string vendedor, string deviceid)
        {
            // vzero starts as "0", the success value. ex0_ marks a seller that is missing or not
            // configured, ex1_ marks a device mismatch, and exp_ is used when the connection fails
            // to open.
            string vzero = "0";

            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return $"exp_{ex.Message}";
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandTimeout = MainMod.cmdTimeout;

            //Validar Vendedor
            SqlDataReader rdrSQL;
            bool retval = false;
            // The seller must first exist in TabVendedor; if it does not, ex0_ is returned without
            // reading the export configuration.
            cmd.CommandText = "Select NumRegisto from TabVendedor Where Codigo=@Codigo";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = vendedor;
            rdrSQL = cmd.ExecuteReader();
            retval = rdrSQL.Read();
            rdrSQL.Close();
            if (retval == false)
            {
                rdrSQL.Close();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                vzero = string.Format("ex0_{0}", "O vendedor configurado na criação da empresa no dispositivo não existe na empresa selecionada!");
                return vzero;
            }

            cmd.CommandText = "Select ChaveEquipamento from ConfiguraExportVendedores Where Vendedor=@Vendedor";
            cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            rdrSQL = cmd.ExecuteReader();
            // With a configuration row, an empty ChaveEquipamento accepts any device, while a
            // stored key must equal deviceid exactly (ordinal, case-sensitive) or ex1_ is
            // returned. No row at all yields ex0_ naming the seller. This method only reads the
            // key; SQLToSQLite_Reforco0 writes it.
            if (rdrSQL.Read())
            {
                if (rdrSQL["ChaveEquipamento"].ToString().Length>0)
                {
                    if (!rdrSQL["ChaveEquipamento"].ToString().Equals(deviceid))
                    {
                        vzero = string.Format("ex1_{0}", "Está a utilizar um equipamento diferente do último utilizado para importação dos dados deste vendedor!");
                    }

                }

            }
            else
            {
                vzero = string.Format("ex0_O vendedor ({0}) não está configurado na empresa para utilização deste aplicativo ! ",vendedor);
            }
            rdrSQL.Close();
            cmd.Dispose();
            conn.Close();
            conn.Dispose();
            return vzero;

        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// "a'b" becomes "a''b", and null is returned as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Resolves both paths and accepts filePath only if it lies strictly below baseFolder,
        /// comparing without regard to case. The added trailing backslash keeps a sibling such as
        /// "C:\\srv2\\f" from matching base "C:\\srv", and the length test rejects the folder
        /// itself, as with an empty name. Any exception from GetFullPath, for example on invalid
        /// characters, counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                string baseFull = Path.GetFullPath($"{baseFolder}\\");
                string fileFull = Path.GetFullPath(filePath);
                return fileFull.Length > baseFull.Length && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
